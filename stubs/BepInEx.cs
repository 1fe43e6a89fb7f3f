// Stand-in for the BepInEx plug-in loader: plug-in attributes, a console logger, real .cfg config files, and the host's start of plug-ins.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = new Version(Version);
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    public class PluginInfo
    {
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public static class Paths
    {
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>();
            if (Chainloader.PluginInfos.TryGetValue(metadata.GUID, out PluginInfo info))
                info.Instance = this;
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false);
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        public static GameObject ManagerObject { get; private set; }

        static Chainloader()
        {
            EngineLoop.onReset += PluginInfos.Clear;
        }

        // The host's start, as BepInEx does it: each [BepInPlugin] class after the given ones it
        // depends on, as a component of the manager object (so its Awake runs), recorded in PluginInfos.
        public static void Start(params Type[] pluginTypes)
        {
            // Unlike BepInEx, a plug-in whose hard dependency is not among the given types is
            // still started here. BepInEx skips such a plug-in and logs an error.
            var pending = pluginTypes.ToList();
            while (pending.Count > 0)
            {
                Type next = pending.FirstOrDefault(t => !t.GetCustomAttributes<BepInDependency>()
                    .Any(d => pending.Any(p => p.GetCustomAttribute<BepInPlugin>().GUID == d.DependencyGUID))) ?? pending[0];
                pending.Remove(next);
                BepInPlugin metadata = next.GetCustomAttribute<BepInPlugin>();
                PluginInfos[metadata.GUID] = new PluginInfo();
                if (!ManagerObject)
                    ManagerObject = new GameObject("BepInEx_Manager");
                ManagerObject.AddComponent(next);
            }
        }
    }
}

namespace BepInEx.Logging
{
    // Writes "[Level  :Source] message" lines to the console.
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        /// <summary>
        /// This prints straight to the console. In BepInEx a log source passes each event to the
        /// registered listeners, such as the console and the log file.
        /// </summary>
        private void Write(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName}] {data}");

        public void LogError(object data) => Write("Error", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogInfo(object data) => Write("Info", data);
        public void LogDebug(object data) => Write("Debug", data);
    }
}

namespace BepInEx.Configuration
{
    public class ConfigDefinition
    {
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; }
        public string Key { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// BepInEx throws an ArgumentException here when minValue is not lower than maxValue, but
        /// this stub accepts any pair.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0)
                return MinValue;
            return MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        }
    }

    public class ConfigDescription
    {
        /// <summary>
        /// The tags are dropped here, whereas BepInEx keeps them in a Tags property.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigDefinition Definition { get; internal set; }
        public ConfigDescription Description { get; internal set; }
        public ConfigFile ConfigFile { get; internal set; }
        public abstract object BoxedValue { get; set; }
        public abstract object DefaultBoxedValue { get; }

        internal string Text(object value)
            => value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);

        // An unreadable saved value leaves the entry as it is.
        internal void SetText(string text)
        {
            Type type = DefaultBoxedValue.GetType();
            // Only FormatException is caught, so an unknown enum name (ArgumentException) or an
            // out-of-range number (OverflowException) propagates. BepInEx catches any parse
            // failure and logs a warning.
            try
            {
                BoxedValue = type.IsEnum ? Enum.Parse(type, text, true) : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
            }
            catch (FormatException)
            {
            }
        }
    }

    // Setting the value clamps it to the acceptable values, saves the file and raises SettingChanged.
    public class ConfigEntry<T> : ConfigEntryBase
    {
        internal T value;

        public T DefaultValue { get; internal set; }
        public event EventHandler SettingChanged;

        public T Value
        {
            get => value;
            set
            {
                if (Description?.AcceptableValues != null)
                    value = (T)Description.AcceptableValues.Clamp(value);
                if (Equals(this.value, value))
                    return;
                this.value = value;
                ConfigFile.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }

        public override object DefaultBoxedValue => DefaultValue;
    }

    // A BepInEx .cfg file: "[Section]" headers and "Key = value" lines, with comments.
    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        private readonly Dictionary<(string, string), string> saved = new Dictionary<(string, string), string>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            Reload();
            if (saveOnInit)
                Save();
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            foreach (ConfigEntryBase existing in entries)
                if (existing.Definition.Section == section && existing.Definition.Key == key)
                    return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>
            {
                Definition = new ConfigDefinition(section, key),
                Description = configDescription,
                ConfigFile = this,
                DefaultValue = defaultValue,
                value = defaultValue
            };
            entries.Add(entry);
            if (saved.TryGetValue((section, key), out string text))
                entry.SetText(text);
            Save();
            return entry;
        }

        // Reads the file again; a bound entry whose saved value differs takes it (raising SettingChanged).
        public void Reload()
        {
            if (!File.Exists(ConfigFilePath))
                return;
            var read = new Dictionary<(string, string), string>();
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                    section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains('='))
                    read[(section, line.Substring(0, line.IndexOf('=')).Trim())] = line.Substring(line.IndexOf('=') + 1).Trim();
            }
            foreach (var pair in read)
                saved[pair.Key] = pair.Value;
            foreach (ConfigEntryBase entry in entries)
                if (read.TryGetValue((entry.Definition.Section, entry.Definition.Key), out string text))
                    entry.SetText(text);
        }

        public void Save()
        {
            foreach (ConfigEntryBase entry in entries)
                saved[(entry.Definition.Section, entry.Definition.Key)] = entry.Text(entry.BoxedValue);
            var lines = new List<string>();
            foreach (var group in saved.GroupBy(pair => pair.Key.Item1))
            {
                lines.Add("[" + group.Key + "]");
                lines.Add("");
                foreach (var pair in group)
                {
                    ConfigEntryBase entry = entries.Find(e => e.Definition.Section == group.Key && e.Definition.Key == pair.Key.Item2);
                    if (entry != null)
                    {
                        if (!string.IsNullOrEmpty(entry.Description?.Description))
                            lines.Add("## " + entry.Description.Description);
                        // BepInEx also writes a setting-type line and, where a range is set, an
                        // acceptable-range line. This stub writes only the description and the
                        // default.
                        lines.Add("# Default value: " + entry.Text(entry.DefaultBoxedValue));
                    }
                    lines.Add(pair.Key.Item2 + " = " + pair.Value);
                    lines.Add("");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            File.WriteAllLines(ConfigFilePath, lines);
        }
    }
}
