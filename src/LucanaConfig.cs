using BepInEx.Configuration;
using LucanaMod.Modules;
using UnityEngine;

namespace LucanaMod.Survivors.Lucana
{
    // if you don't know how configs work in risk of rain, configs let users set up their own client-side preferences
    // the descriptions and(if using risk of options) names are somewhat arbitrary, but should be clear
    public static class LucanaConfig
    {
        public static ConfigEntry<bool> someConfigBool;
        public static ConfigEntry<float> someConfigFloat;
        public static ConfigEntry<float> someConfigFloatWithCustomRange;
        public static ConfigEntry<bool> springBones;
        public static ConfigEntry<bool> debugSpringColliders;
        public static ConfigEntry<bool> debugLogging;
        public static ConfigEntry<float> sfxVolume;

        public static void Init()
        {
            // Section and key strings are what the config file stores; renaming one makes BepInEx
            // treat it as a new entry at its default, dropping the player's saved value.
            string section = "Lucana";

            //example of a bool config as a checkbox in risk of options
            someConfigBool = LucanaMod.Modules.Config.BindAndOptions(section,
                "someConfigBool",
                true,
                "this creates a bool config, and a checkbox option in risk of options",
                false);

            someConfigFloat = LucanaMod.Modules.Config.BindAndOptions(section, "someConfigfloat", 5f, "", false);

            //if a custom range is not passed in, a float will default to a slider with range 0-20. risk of options only has sliders
            someConfigFloatWithCustomRange = LucanaMod.Modules.Config.BindAndOptions(section,
                "someConfigfloat2",
                5f,
                0f,
                50f,
                "if a custom range is not passed in, a float will default to a slider with range 0-20. risk of options only has sliders",
                false);

            springBones = LucanaMod.Modules.Config.BindAndOptions(section,
                "SpringBones",
                true,
                "Ears, braids, cloth, tail, and outer wing chains sway on both skins. Turn off to compare against a rigid pose.",
                false);

            debugSpringColliders = LucanaMod.Modules.Config.BindAndOptions(section,
                "Debug Spring Colliders",
                false,
                "Draw the tail body colliders and log each bone's radius and height.",
                false);

            debugLogging = LucanaMod.Modules.Config.BindAndOptions(section,
                "Debug Logging",
                false,
                "Chakram ghost, volume, and other diagnostic logs. Leave off for a normal game.",
                false);
            // Set once from the saved value at load, then kept in step by the handler below
            // whenever the option changes.
            Log.Verbose = debugLogging.Value;
            debugLogging.SettingChanged += delegate { Log.Verbose = debugLogging.Value; };

            // Range 0 to 2: 0 silences the skill sounds, 2 doubles them.
            sfxVolume = LucanaMod.Modules.Config.BindAndOptions(section,
                "SFX Volume",
                1.0f,
                0f,
                2f,
                "Multiplier on Lucana's skill sounds after the game's sound settings. 1 matches those settings.",
                false);
        }
    }
}
