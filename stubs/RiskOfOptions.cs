// Stand-in for the Risk of Options add-on (com.rune580.riskofoptions): its plug-in and its options menu, a list of checkboxes and sliders that write their config entries.
using System.Collections.Generic;
using System.Globalization;
using BepInEx;
using BepInEx.Configuration;
using RiskOfOptions.OptionConfigs;
using RiskOfOptions.Options;
using UnityEngine;

namespace RiskOfOptions
{
    [BepInPlugin("com.rune580.riskofoptions", "RiskOfOptions", "1.0.0")]
    public class RiskOfOptionsPlugin : BaseUnityPlugin
    {
    }

    // The mod options menu: the options in the order they were added.
    public static class ModSettingsManager
    {
        public static readonly List<BaseOption> options = new List<BaseOption>();

        static ModSettingsManager()
        {
            EngineLoop.onReset += options.Clear;
        }

        public static void AddOption(BaseOption option) => options.Add(option);
    }
}

namespace RiskOfOptions.OptionConfigs
{
    public class BaseOptionConfig
    {
        public bool restartRequired;
    }

    public class SliderConfig : BaseOptionConfig
    {
        public float min;
        public float max = 100f;
    }
}

namespace RiskOfOptions.Options
{
    public abstract class BaseOption
    {
        public abstract ConfigEntryBase Entry { get; }
        public abstract BaseOptionConfig Config { get; }

        // The player's input in the menu, written to the option's config entry.
        public abstract void Set(string text);
    }

    public class CheckBoxOption : BaseOption
    {
        private readonly ConfigEntry<bool> entry;
        private readonly BaseOptionConfig config;

        public CheckBoxOption(ConfigEntry<bool> configEntry, bool restartRequired)
        {
            entry = configEntry;
            config = new BaseOptionConfig { restartRequired = restartRequired };
        }

        public override ConfigEntryBase Entry => entry;
        public override BaseOptionConfig Config => config;
        public override void Set(string text) => entry.Value = bool.Parse(text);
    }

    // A slider keeps the value within its range.
    public class SliderOption : BaseOption
    {
        private readonly ConfigEntry<float> entry;
        private readonly SliderConfig config;

        public SliderOption(ConfigEntry<float> configEntry, SliderConfig config)
        {
            entry = configEntry;
            this.config = config;
        }

        public override ConfigEntryBase Entry => entry;
        public override SliderConfig Config => config;
        public override void Set(string text) => entry.Value = Mathf.Clamp(float.Parse(text, CultureInfo.InvariantCulture), config.min, config.max);
    }
}
