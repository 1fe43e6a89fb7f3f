using BepInEx.Configuration;

namespace LucanaMod.Modules
{
    public static class Config
    {
        // The plug-in's config file, set in the plug-in's Awake.
        public static ConfigFile MyConfig;

        public static ConfigEntry<T> BindAndOptions<T>(string section, string name, T defaultValue, string description = "", bool restartRequired = false)
        {
            return MyConfig.Bind(section, name, defaultValue, new ConfigDescription(Describe(description, restartRequired)));
        }

        // A float bound to the range [min, max].
        public static ConfigEntry<float> BindAndOptions(string section, string name, float defaultValue, float min, float max, string description = "", bool restartRequired = false)
        {
            return MyConfig.Bind(section, name, defaultValue,
                new ConfigDescription(Describe(description, restartRequired), new AcceptableValueRange<float>(min, max)));
        }

        private static string Describe(string description, bool restartRequired)
        {
            return restartRequired ? description + " (restart required)" : description;
        }
    }
}
