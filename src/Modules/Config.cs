using BepInEx.Bootstrap;
using BepInEx.Configuration;
using RiskOfOptions;
using RiskOfOptions.OptionConfigs;
using RiskOfOptions.Options;
using System.Runtime.CompilerServices;

namespace LucanaMod.Modules
{
    public static class Config
    {
        // The plug-in's config file, set in the plug-in's Awake.
        public static ConfigFile MyConfig;

        public static ConfigEntry<T> BindAndOptions<T>(string section, string name, T defaultValue, string description = "", bool restartRequired = false)
        {
            return Options(MyConfig.Bind(section, name, defaultValue, new ConfigDescription(description)), 0f, 20f, restartRequired);
        }

        // A float bound to the range [min, max].
        public static ConfigEntry<float> BindAndOptions(string section, string name, float defaultValue, float min, float max, string description = "", bool restartRequired = false)
        {
            return Options(MyConfig.Bind(section, name, defaultValue,
                new ConfigDescription(description, new AcceptableValueRange<float>(min, max))), min, max, restartRequired);
        }

        // With the Risk of Options add-on loaded, the entry also gets an option in its menu.
        private static ConfigEntry<T> Options<T>(ConfigEntry<T> entry, float min, float max, bool restartRequired)
        {
            if (Chainloader.PluginInfos.ContainsKey("com.rune580.riskofoptions"))
                AddOption(entry, min, max, restartRequired);
            return entry;
        }

        // Kept apart so the add-on's types are only loaded when it is present.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void AddOption<T>(ConfigEntry<T> entry, float min, float max, bool restartRequired)
        {
            if (entry is ConfigEntry<bool> checkbox)
                ModSettingsManager.AddOption(new CheckBoxOption(checkbox, restartRequired));
            else if (entry is ConfigEntry<float> slider)
                ModSettingsManager.AddOption(new SliderOption(slider, new SliderConfig { min = min, max = max, restartRequired = restartRequired }));
        }
    }
}
