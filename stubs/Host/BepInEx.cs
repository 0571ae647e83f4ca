/*
 * Stand-in for BepInEx 6 IL2CPP: the plug-in attributes, BasePlugin, the chainloader's list of loaded plug-ins, a log
 * source printing to the console, and config files (sections of "key = value" lines) whose entries are clamped by
 * their acceptable values and saved whenever a value is set.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        /// <summary>
        /// The version argument is dropped in this stub; BepInEx keeps it as the attribute's
        /// Version.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; }
        public string GUID { get; }
        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        /// <summary>
        /// Both arguments are ignored here, while BepInEx stores the dependency's GUID and flags
        /// and checks them when loading.
        /// </summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { }
    }

    public sealed class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public object Instance { get; internal set; }
    }

    public static class Paths
    {
        /// <summary>BepInEx/config under the working folder.</summary>
        public static string ConfigPath => Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;
        public string SourceName { get; }
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
        void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        static GameObject _manager;

        /// <summary>The log source and config file are named after the plug-in's BepInPlugin attribute.</summary>
        protected BasePlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            Log = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), false);
        }

        public ManualLogSource Log { get; }
        public ConfigFile Config { get; }
        public abstract void Load();

        /// <summary>Adds the component to the one manager object that BepInEx keeps for all plug-ins.</summary>
        public T AddComponent<T>() where T : Il2CppObjectBase
            => (T)(object)(_manager ??= new GameObject("BepInEx_Manager")).AddComponent(typeof(T));
    }

    public sealed class IL2CPPChainloader
    {
        public static IL2CPPChainloader Instance { get; } = new();
        public Dictionary<string, PluginInfo> Plugins { get; } = new();

        /// <summary>What the chainloader does for each plug-in it finds: create it, list it, then call Load.</summary>
        public BasePlugin LoadPlugin(Type type)
        {
            var plugin = (BasePlugin)Activator.CreateInstance(type);
            var meta = type.GetCustomAttribute<BepInPlugin>();
            Plugins[meta.GUID] = new PluginInfo { Metadata = meta, Instance = plugin };
            plugin.Load();
            return plugin;
        }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDescription
    {
        /// <summary>
        /// The tags are dropped in this stub; BepInEx keeps them in the description's Tags.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// No check of the bounds here, whereas BepInEx throws when the minimum is not lower than
        /// the maximum.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public T MinValue { get; }
        public T MaxValue { get; }
        public override object Clamp(object value)
            => MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, string section, string key, Type type, object defaultValue,
            ConfigDescription description)
        {
            ConfigFile = file;
            Section = section;
            Key = key;
            SettingType = type;
            DefaultValue = defaultValue;
            Description = description;
        }
        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; set; }

        internal string Serialized => BoxedValue is bool b ? (b ? "true" : "false")
            : Convert.ToString(BoxedValue, CultureInfo.InvariantCulture);
        internal void Deserialize(string text) => BoxedValue = Convert.ChangeType(text, SettingType, CultureInfo.InvariantCulture);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T _value;
        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
            : base(file, section, key, typeof(T), defaultValue, description) => _value = defaultValue;

        /// <summary>A value outside the acceptable values is clamped into them; a change saves the file.</summary>
        public T Value
        {
            get => _value;
            // Clamps and saves as BepInEx does, but this stub raises no SettingChanged event, so
            // nothing can listen for changes.
            set
            {
                if (Description?.AcceptableValues != null) value = (T)Description.AcceptableValues.Clamp(value);
                if (Equals(_value, value)) return;
                _value = value;
                if (ConfigFile.SaveOnConfigSet) ConfigFile.Save();
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public sealed class ConfigFile
    {
        readonly List<ConfigEntryBase> _entries = new();
        /// <summary>Values read from the file, by section and key, for entries bound now or later.</summary>
        readonly Dictionary<(string, string), string> _saved = new();
        bool _loading;

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        /// <summary>
        /// Always true here; in BepInEx it can be set, and false stops the save on each change.
        /// </summary>
        public bool SaveOnConfigSet { get; } = true;

        /// <summary>Returns the entry with the saved value when the file holds one, else with the default.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            if (_entries.Find(e => e.Section == section && e.Key == key) is ConfigEntry<T> bound) return bound;
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
            _entries.Add(entry);
            if (_saved.TryGetValue((section, key), out var text)) Load(entry, text);
            if (SaveOnConfigSet) Save();
            return entry;
        }

        /// <summary>
        /// Writes only sections, descriptions and values; BepInEx also writes a header and each
        /// entry's setting type and default value.
        /// </summary>
        public void Save()
        {
            if (_loading) return;
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            using var w = new StreamWriter(ConfigFilePath);
            foreach (var section in _entries.GroupBy(e => e.Section))
            {
                w.WriteLine($"[{section.Key}]");
                foreach (var e in section)
                {
                    w.WriteLine();
                    if (!string.IsNullOrEmpty(e.Description?.Description)) w.WriteLine($"## {e.Description.Description}");
                    w.WriteLine($"{e.Key} = {e.Serialized}");
                }
                w.WriteLine();
            }
        }

        public void Reload()
        {
            _saved.Clear();
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line[1..^1];
                else if (!line.StartsWith("#") && line.IndexOf('=') is var eq and > 0)
                    _saved[(section, line[..eq].Trim())] = line[(eq + 1)..].Trim();
            }
            foreach (var e in _entries)
                if (_saved.TryGetValue((e.Section, e.Key), out var text)) Load(e, text);
        }

        void Load(ConfigEntryBase entry, string text)
        {
            _loading = true;
            try { entry.Deserialize(text); }
            catch (FormatException) { }
            finally { _loading = false; }
        }
    }
}
