// Stand-in for BepInEx 6 (IL2CPP): the plug-in attribute, BasePlugin, the log source and the
// config file. The chainloader's part is played by example/.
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
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public static class Paths
    {
        public static string GameRootPath { get; private set; } = Directory.GetCurrentDirectory();
        public static string ConfigPath => Path.Combine(GameRootPath, "BepInEx", "config");
        public static void SetGameRootPath(string path) { GameRootPath = Path.GetFullPath(path); }
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        private static GameObject _manager;

        protected BasePlugin()
        {
            BepInPlugin meta = GetType().GetCustomAttribute<BepInPlugin>();
            Log = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), false);
        }

        public ManualLogSource Log { get; }
        public ConfigFile Config { get; }

        public abstract void Load();

        // Behaviours live on one kept manager object.
        public T AddComponent<T>() where T : MonoBehaviour
        {
            Il2CppInterop.Runtime.Injection.ClassInjector.RegisterTypeInIl2Cpp<T>();
            if (_manager == null) _manager = new GameObject("BepInEx_Manager");
            return _manager.AddComponent<T>();
        }
    }
}

namespace BepInEx.Logging
{
    public static class Logger
    {
        // Where every log line goes; the host may point it elsewhere.
        public static TextWriter Output { get; set; } = Console.Out;
    }

    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        private void Write(string level, object data)
        {
            lock (typeof(Logger)) { Logger.Output.WriteLine($"[{level,-7}:{SourceName,10}] {data}"); Logger.Output.Flush(); }
        }
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, string section, string key, string description)
        {
            ConfigFile = file; Section = section; Key = key; Description = description;
        }
        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public string Description { get; }
        internal abstract Type SettingType { get; }
        internal abstract string SerializedValue { get; }
        internal abstract string SerializedDefault { get; }
        internal abstract void SetSerializedValue(string text);

        internal static string Serialize(object v) => v switch
        {
            bool b => b ? "true" : "false",
            float f => f.ToString(CultureInfo.InvariantCulture),
            _ => Convert.ToString(v, CultureInfo.InvariantCulture) ?? "",
        };
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, string description)
            : base(file, section, key, description) { DefaultValue = defaultValue; _value = defaultValue; }

        public T DefaultValue { get; }
        public T Value
        {
            get => _value;
            // Unlike BepInEx, whose setter returns early when the new value equals the old one,
            // this stub calls OnSettingChanged on every set. With SaveOnConfigSet, every
            // assignment therefore rewrites the file.
            set { _value = value; ConfigFile.OnSettingChanged(); }
        }

        internal override Type SettingType => typeof(T);
        internal override string SerializedValue => Serialize(_value);
        internal override string SerializedDefault => Serialize(DefaultValue);
        /// <summary>
        /// BepInEx catches any exception here and logs a warning naming the setting. This stub
        /// catches only FormatException and logs nothing, so an OverflowException or
        /// InvalidCastException from Convert.ChangeType reaches Bind or Reload.
        /// </summary>
        internal override void SetSerializedValue(string text)
        {
            // A value that does not parse leaves the default in place.
            try
            {
                if (typeof(T) == typeof(bool)) _value = (T)(object)bool.Parse(text);
                else if (typeof(T) == typeof(float)) _value = (T)(object)float.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
                else if (typeof(T) == typeof(string)) _value = (T)(object)text;
                else _value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            }
            catch (FormatException) { }
        }
    }

    // A settings file in BepInEx's text format: [Section], "## description" lines, the setting's
    // type and default, then "Key = value". Values already in the file win over defaults, and
    // values not bound (yet) are kept and written back.
    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        private readonly Dictionary<(string, string), string> _unbound = new Dictionary<(string, string), string>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        /// <summary>
        /// BepInEx throws ArgumentException when asked to bind a type its TOML converter cannot
        /// handle. This stub binds any T and reads it through Convert.ChangeType.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var existing = _entries.FirstOrDefault(e => e.Section == section && e.Key == key);
            if (existing != null) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
            if (_unbound.Remove((section, key), out string text)) entry.SetSerializedValue(text);
            _entries.Add(entry);
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public void Reload()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                string key = line.Substring(0, eq).Trim(), value = line.Substring(eq + 1).Trim();
                var entry = _entries.FirstOrDefault(e => e.Section == section && e.Key == key);
                if (entry != null) entry.SetSerializedValue(value);
                else _unbound[(section, key)] = value;
            }
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            using var w = new StreamWriter(ConfigFilePath, false);
            var sections = _entries.Select(e => e.Section).Concat(_unbound.Keys.Select(k => k.Item1)).Distinct().OrderBy(s => s, StringComparer.Ordinal);
            foreach (string section in sections)
            {
                w.WriteLine("[" + section + "]");
                foreach (ConfigEntryBase e in _entries.Where(e => e.Section == section))
                {
                    w.WriteLine();
                    foreach (string d in (e.Description ?? "").Split('\n')) w.WriteLine("## " + d.TrimEnd('\r'));
                    w.WriteLine("# Setting type: " + e.SettingType.Name);
                    w.WriteLine("# Default value: " + e.SerializedDefault);
                    w.WriteLine(e.Key + " = " + e.SerializedValue);
                }
                foreach (var kv in _unbound.Where(kv => kv.Key.Item1 == section))
                {
                    w.WriteLine();
                    w.WriteLine(kv.Key.Item2 + " = " + kv.Value);
                }
                w.WriteLine();
            }
        }

        internal void OnSettingChanged() { if (SaveOnConfigSet) Save(); }
    }
}
