// Stand-in for BepInEx 5 (the mod loader that hosts the plug-in in the game; it can't be had here): the plug-in
// attribute and base class, the config file with its entries, log sources writing each line to the console, and
// the chain loader that loads a plug-in from its DLL.
using System;
using System.Collections.Generic;
using System.Globalization;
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
        public BepInPlugin Metadata { get; internal set; }
        public string Location { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public static class Paths
    {
        /// <summary>Where config files go; BepInEx/config beside the game. The host sets it.</summary>
        public static string ConfigPath { get; set; } = Path.Combine(Path.GetTempPath(), "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
        public PluginInfo Info { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin meta = GetType().GetCustomAttribute<BepInPlugin>();
            Info = new PluginInfo { Metadata = meta, Location = GetType().Assembly.Location, Instance = this };
            Logger = BepInEx.Logging.Logger.CreateLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), true);
        }
    }
}

namespace BepInEx.Bootstrap
{
    /// <summary>Loads plug-ins the way BepInEx's chain loader does: from a DLL, every BaseUnityPlugin with a
    /// BepInPlugin attribute, added to one manager object that survives scene loads.</summary>
    public static class Chainloader
    {
        public static readonly Dictionary<string, PluginInfo> PluginInfos = new Dictionary<string, PluginInfo>();
        public static GameObject ManagerObject { get; private set; }

        public static List<BaseUnityPlugin> LoadPlugins(string dllPath)
        {
            Assembly assembly = Assembly.LoadFrom(Path.GetFullPath(dllPath));
            if (!ManagerObject)
            {
                ManagerObject = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
            }
            var loaded = new List<BaseUnityPlugin>();
            foreach (Type type in assembly.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract))
            {
                BepInPlugin meta = type.GetCustomAttribute<BepInPlugin>();
                if (meta == null) continue;
                Logger.Sources[0].LogInfo($"Loading [{meta.Name} {meta.Version}]");
                var plugin = (BaseUnityPlugin)ManagerObject.AddComponent(type);
                PluginInfos[meta.GUID] = plugin.Info;
                loaded.Add(plugin);
            }
            return loaded;
        }
    }
}

namespace BepInEx.Logging
{
    /// <summary>
    /// BepInEx's LogLevel also has Fatal (1) and Message (8). This stub leaves both out, so All =
    /// 63 covers bits that no member here names, and ManualLogSource has no LogFatal or LogMessage.
    /// </summary>
    public enum LogLevel { None = 0, Error = 2, Warning = 4, Info = 16, Debug = 32, All = 63 }

    public static class Logger
    {
        public static readonly List<ManualLogSource> Sources = new List<ManualLogSource> { new ManualLogSource("BepInEx") };

        /// <summary>Every line written by any source, for whoever wants to read the log back.</summary>
        public static event Action<LogLevel, string, string> LogWritten;

        /// <summary>The lowest level printed to the console.</summary>
        public static LogLevel ConsoleLevel { get; set; } = LogLevel.All;

        public static ManualLogSource CreateLogSource(string name)
        {
            var source = new ManualLogSource(name);
            Sources.Add(source);
            return source;
        }

        internal static void Write(LogLevel level, string source, object data)
        {
            string text = Convert.ToString(data, CultureInfo.InvariantCulture);
            if ((ConsoleLevel & level) != 0) Console.WriteLine($"[{level,-7}:{source,10}] {text}");
            LogWritten?.Invoke(level, source, text);
        }
    }

    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public void Log(LogLevel level, object data) => Logger.Write(level, SourceName, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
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

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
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

    public class ConfigDefinition
    {
        public string Section { get; }
        public string Key { get; }

        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public override string ToString() => Section + "." + Key;
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }
        public Type SettingType { get; }

        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type type, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file;
            Definition = definition;
            SettingType = type;
            DefaultValue = defaultValue;
            Description = description;
        }

        public string GetSerializedValue() => Convert.ToString(BoxedValue, CultureInfo.InvariantCulture);

        public void SetSerializedValue(string value)
        {
            object parsed = SettingType.IsEnum
                ? Enum.Parse(SettingType, value, true)
                : Convert.ChangeType(value, SettingType, CultureInfo.InvariantCulture);
            BoxedValue = parsed;
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), defaultValue, description) => value = defaultValue;

        public T Value
        {
            get => value;
            set
            {
                // In BepInEx, the setter returns early when the clamped value equals the current
                // one, and otherwise raises SettingChanged. This stub stores and saves on every
                // set, even an unchanged value, and has no SettingChanged event.
                this.value = Description?.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
                ConfigFile.OnChanged();
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }
    }

    /// <summary>A BepInEx .cfg file: [Section] headers, "## description" comments and "Key = value" lines. A value
    /// already in the file wins over the default at Bind; a changed entry is written back at once.</summary>
    public class ConfigFile
    {
        private readonly Dictionary<string, string> fromFile = new Dictionary<string, string>();
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        private bool loading;

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public IEnumerable<ConfigEntryBase> Entries => entries;

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Read();
            if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            // In BepInEx, binding a key that is already bound returns the existing entry. This
            // stub makes and adds a new entry each time, so a key bound twice is written twice to
            // the file.
            var entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, configDescription);
            entries.Add(entry);
            loading = true;
            try
            {
                if (fromFile.TryGetValue(section + "." + key, out string text)) entry.SetSerializedValue(text);
            }
            catch (Exception) { }
            finally { loading = false; }
            // This stub saves after every Bind even when SaveOnConfigSet is false, unlike BepInEx,
            // which saves here only when SaveOnConfigSet is true.
            Save();
            return entry;
        }

        internal void OnChanged()
        {
            if (!loading && SaveOnConfigSet) Save();
        }

        private void Read()
        {
            fromFile.Clear();
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains('='))
                {
                    int eq = line.IndexOf('=');
                    fromFile[section + "." + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
            }
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            using var w = new StreamWriter(ConfigFilePath);
            // BepInEx also writes back values read from the file for keys that were never bound,
            // and it adds setting-type and acceptable-value lines. This stub writes only bound
            // entries, so an unbound key in the file is dropped at the next save.
            foreach (IGrouping<string, ConfigEntryBase> section in entries.GroupBy(e => e.Definition.Section))
            {
                w.WriteLine($"[{section.Key}]");
                w.WriteLine();
                foreach (ConfigEntryBase e in section)
                {
                    if (!string.IsNullOrEmpty(e.Description?.Description)) w.WriteLine("## " + e.Description.Description);
                    w.WriteLine($"# Default value: {Convert.ToString(e.DefaultValue, CultureInfo.InvariantCulture)}");
                    w.WriteLine($"{e.Definition.Key} = {e.GetSerializedValue()}");
                    w.WriteLine();
                }
            }
        }
    }
}
