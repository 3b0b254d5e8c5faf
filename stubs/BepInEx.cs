// Stand-in for BepInEx, the plugin loader: plugin attributes, the plugin base class with its
// logger and config file, the paths, and the chainloader's table of loaded plugins.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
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
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2,
        }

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
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public static class Paths
    {
        public static string BepInExRootPath { get; private set; }
        public static string ConfigPath { get; private set; }

        // The loader points both at the game's BepInEx folder.
        public static void SetRoot(string bepInExRoot)
        {
            BepInExRootPath = bepInExRoot;
            ConfigPath = Path.Combine(bepInExRoot, "config");
            Directory.CreateDirectory(ConfigPath);
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        /// <summary>
        /// A class without the BepInPlugin attribute fails here with a NullReferenceException,
        /// where BepInEx throws an InvalidOperationException naming the class. The config file is
        /// also opened with saveOnInit true, so a missing .cfg is written at once, while BepInEx
        /// passes false.
        /// </summary>
        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), true);
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        // What the loader does for each plugin: its metadata goes into PluginInfos, then the
        // plugin is added as a component of the loader's object, which runs its Awake.
        public static BaseUnityPlugin Load(Type pluginType)
        {
            var info = new PluginInfo { Metadata = pluginType.GetCustomAttribute<BepInPlugin>() };
            PluginInfos[info.Metadata.GUID] = info;
            var manager = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(manager);
            info.Instance = (BaseUnityPlugin)manager.AddComponent(pluginType);
            return info.Instance;
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        // Everything every source logged, as "[Level:Source] text", oldest first.
        public static readonly List<string> Lines = new List<string>();

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public string SourceName { get; }

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);

        void Write(string level, object data)
        {
            lock (Lines) Lines.Add($"[{level,-7}:{SourceName}] {data}");
        }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        /// <summary>
        /// Section and key are taken as given, where BepInEx throws an ArgumentException for names
        /// that hold characters such as '=', '[', ']' or a newline.
        /// </summary>
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }

        public string Section { get; }
        public string Key { get; }

        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => (Section, Key).GetHashCode();
        public override string ToString() => Section + "." + Key;
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type settingType, object defaultValue, string description)
        {
            ConfigFile = file;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public string Description { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => Convert.ToString(BoxedValue, System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>
        /// Text that cannot be converted throws out of this method, where BepInEx catches the
        /// error, logs a warning and keeps the current value.
        /// </summary>
        public void SetSerializedValue(string value)
        {
            value = value.Trim();
            BoxedValue = SettingType.IsEnum ? Enum.Parse(SettingType, value, true)
                : Convert.ChangeType(value, SettingType, System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T _value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, string description)
            : base(file, definition, typeof(T), defaultValue, description)
        {
            _value = defaultValue;
        }

        public event EventHandler SettingChanged;

        // A new value is saved to the file and announced.
        public T Value
        {
            get => _value;
            // Every change saves the file here, where BepInEx saves only while the file's
            // SaveOnConfigSet is on. BepInEx also first clamps the value through the entry's
            // AcceptableValues and raises the ConfigFile's own SettingChanged event, and this stub
            // does neither.
            set
            {
                if (Equals(_value, value)) return;
                _value = value;
                ConfigFile.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    // A cfg file of "[Section]" headers, "Key = Value" lines and "#" comments. Entries in the
    // file that nothing has bound are kept as orphans and written back by Save.
    public class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
    {
        readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Read();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }

        Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

        // The file's value wins over the default; the entry is no longer an orphan.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var definition = new ConfigDefinition(section, key);
            if (_entries.TryGetValue(definition, out var bound)) return (ConfigEntry<T>)bound;
            var entry = new ConfigEntry<T>(this, definition, defaultValue, description);
            _entries[definition] = entry;
            if (OrphanedEntries.TryGetValue(definition, out var text))
            {
                OrphanedEntries.Remove(definition);
                try { entry.SetSerializedValue(text); } catch (Exception) { }
            }
            Save();
            return entry;
        }

        void Read()
        {
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) OrphanedEntries[new ConfigDefinition(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        public void Save()
        {
            var lines = new List<string>();
            var values = _entries.ToDictionary(e => e.Key, e => (e.Value.GetSerializedValue(), e.Value));
            foreach (var orphan in OrphanedEntries) values[orphan.Key] = (orphan.Value, null);
            foreach (var group in values.GroupBy(v => v.Key.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                lines.Add("[" + group.Key + "]");
                lines.Add("");
                foreach (var item in group)
                {
                    var entry = item.Value.Item2;
                    if (entry != null)
                    {
                        lines.Add("## " + entry.Description);
                        lines.Add("# Setting type: " + entry.SettingType.Name);
                        lines.Add("# Default value: " + Convert.ToString(entry.DefaultValue, System.Globalization.CultureInfo.InvariantCulture));
                    }
                    lines.Add(item.Key.Key + " = " + item.Value.Item1);
                    lines.Add("");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllLines(ConfigFilePath, lines);
        }

        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator() => _entries.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
