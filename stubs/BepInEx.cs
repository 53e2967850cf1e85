// Stand-in for BepInEx, the plug-in loader: the chain loader that lists and starts plug-ins,
// the plug-in base class with its settings file and log, and the settings file itself, kept as an
// INI file through the ini-parser package. Only what Regrove and its host call; not BepInEx's code.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using IniParser;
using IniParser.Model;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = new Version(Version);
        }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata;
        public BaseUnityPlugin Instance;
    }

    public static class Paths
    {
        // Where the settings files are kept: BepInEx/config under the game's folder.
        public static string ConfigPath { get; set; } = Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
    }

    // A plug-in gets its settings file, named after its GUID, and its log, named after it.
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin meta = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"));
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        // The loader's part at game start: every plug-in in the assemblies is listed first, then each
        // becomes a component of the manager object, which the engine wakes and then runs each frame.
        public static void Start(params Assembly[] assemblies)
        {
            var found = assemblies.SelectMany(a => a.GetTypes()).Where(t => t.IsSubclassOf(typeof(BaseUnityPlugin)))
                .Select(t => (type: t, meta: t.GetCustomAttribute<BepInPlugin>())).Where(p => p.meta != null).ToList();
            foreach (var (_, meta) in found) PluginInfos[meta.GUID] = new PluginInfo { Metadata = meta };
            var manager = new GameObject("BepInEx_Manager");
            foreach (var (type, meta) in found)
            {
                Console.WriteLine($"[Info   :   BepInEx] Loading [{meta.Name} {meta.Version}]");
                PluginInfos[meta.GUID].Instance = (BaseUnityPlugin)manager.AddComponent(type);
            }
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        private void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
    }
}

namespace BepInEx.Configuration
{
    // A plug-in's settings: each entry is written under its section with its description, default
    // and range, and takes the value the file holds for it.
    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> m_entries = new List<ConfigEntryBase>();
        private readonly FileIniDataParser m_ini = new FileIniDataParser();
        private IniData m_file;

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        // The file is read now and written as entries are bound.
        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            m_ini.Parser.Configuration.CommentString = "#";
            Directory.CreateDirectory(Path.GetDirectoryName(configPath));
            Reload();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
            m_entries.Add(entry);
            Read(entry);
            if (SaveOnConfigSet) Save();
            return entry;
        }

        // The file read back into the entries.
        public void Reload()
        {
            m_file = File.Exists(ConfigFilePath) ? m_ini.ReadFile(ConfigFilePath) : new IniData();
            foreach (ConfigEntryBase entry in m_entries) Read(entry);
        }

        private void Read(ConfigEntryBase entry)
        {
            if (m_file.TryGetKey(entry.Section + m_file.SectionKeySeparator + entry.Key, out string text))
                entry.SetSerializedValue(text);
        }

        public void Save()
        {
            var data = new IniData();
            data.Configuration.CommentString = "#";
            foreach (ConfigEntryBase entry in m_entries)
            {
                data.Sections.AddSection(entry.Section);
                var key = new KeyData(entry.Key) { Value = entry.GetSerializedValue() };
                key.Comments.Add("# " + entry.Description.Description);
                key.Comments.Add(" Setting type: " + entry.SettingType.Name);
                key.Comments.Add(" Default value: " + ConfigEntryBase.Serialize(entry.DefaultValue));
                if (entry.Description.AcceptableValues != null)
                    key.Comments.Add(" " + entry.Description.AcceptableValues.ToDescriptionString());
                data[entry.Section].AddKey(key);
            }
            m_ini.WriteFile(ConfigFilePath, data, new System.Text.UTF8Encoding(false));
        }

        internal void OnSettingChanged()
        {
            if (SaveOnConfigSet) Save();
        }
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }

        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;

        public override string ToDescriptionString() => $"Acceptable value range: From {MinValue} to {MaxValue}";
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public ConfigDescription Description { get; }
        public object DefaultValue { get; }
        public abstract Type SettingType { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigFile file, string section, string key, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file;
            Section = section;
            Key = key;
            DefaultValue = defaultValue;
            Description = description;
        }

        internal static string Serialize(object value) => Convert.ToString(value, CultureInfo.InvariantCulture);

        internal string GetSerializedValue() => Serialize(BoxedValue);

        // Bools, numbers in invariant culture, strings and enums by name; a value that can't be read
        // is left out, and the entry keeps what it had.
        internal void SetSerializedValue(string text)
        {
            try
            {
                BoxedValue = SettingType.IsEnum
                    ? Enum.Parse(SettingType, text.Trim(), true)
                    : Convert.ChangeType(text.Trim(), SettingType, CultureInfo.InvariantCulture);
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException)
            {
                Console.WriteLine($"[Warning:   BepInEx] {Section}.{Key} = \"{text}\" can't be read and is left out: {e.Message}");
            }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T m_value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
            : base(file, section, key, defaultValue, description)
        {
            m_value = defaultValue;
        }

        // Held inside its range; a change is saved when the file says so.
        public T Value
        {
            get => m_value;
            set
            {
                if (Description.AcceptableValues != null) value = (T)Description.AcceptableValues.Clamp(value);
                if (EqualityComparer<T>.Default.Equals(m_value, value)) return;
                m_value = value;
                ConfigFile.OnSettingChanged();
            }
        }

        public override Type SettingType => typeof(T);
        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }
}
