// Stand-in for the BepInEx mod loader, a host program that no registry serves: only the members that
// the plugin and the example call, written from those callers. Chainloader.Load plays the loader's part.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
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

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
    }

    public static class Paths
    {
        public static string ConfigPath { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        /// <summary>
        /// Sets up Info, Config and Logger from the class's own BepInPlugin attribute.
        /// </summary>
        protected BaseUnityPlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Info = new PluginInfo { Metadata = metadata };
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"));
            Logger = new ManualLogSource(metadata.Name);
        }

        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }

    public static class Chainloader
    {
        /// <summary>
        /// Adds the assembly's plugin to a new game object, with its config file in configPath.
        /// </summary>
        public static BaseUnityPlugin Load(Assembly assembly, string configPath)
        {
            Paths.ConfigPath = configPath;
            foreach (var type in assembly.GetTypes())
            {
                if (type.IsSubclassOf(typeof(BaseUnityPlugin)) && type.IsDefined(typeof(BepInPlugin)))
                    return (BaseUnityPlugin)new GameObject().AddComponent(type);
            }
            return null;
        }
    }
}

namespace BepInEx.Configuration
{
    /// <summary>
    /// A `.cfg` text file of `[Section]` headers and `Key = Value` lines; `#` starts a comment.
    /// </summary>
    public class ConfigFile
    {
        private readonly Dictionary<string, ConfigEntryBase> _entries = new Dictionary<string, ConfigEntryBase>();

        public ConfigFile(string path)
        {
            ConfigFilePath = path;
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            var entry = new ConfigEntry<T>(defaultValue, configDescription.AcceptableValues);
            string name = section + "." + key;
            _entries[name] = entry;
            if (ReadFile().TryGetValue(name, out var text))
                entry.SetSerializedValue(text);
            return entry;
        }

        /// <summary>
        /// Re-reads the file; every bound entry whose value changed fires SettingChanged.
        /// </summary>
        public void Reload()
        {
            foreach (var pair in ReadFile())
            {
                if (_entries.TryGetValue(pair.Key, out var entry))
                    entry.SetSerializedValue(pair.Value);
            }
        }

        private Dictionary<string, string> ReadFile()
        {
            var values = new Dictionary<string, string>();
            if (!File.Exists(ConfigFilePath))
                return values;
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                    section = line.Substring(1, line.Length - 2).Trim();
                else if (!line.StartsWith("#") && equals > 0)
                    values[section + "." + line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
            }
            return values;
        }
    }

    public abstract class ConfigEntryBase
    {
        internal abstract void SetSerializedValue(string text);
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly AcceptableValueBase _acceptableValues;
        private T _value;

        internal ConfigEntry(T defaultValue, AcceptableValueBase acceptableValues)
        {
            _value = defaultValue;
            _acceptableValues = acceptableValues;
        }

        public event EventHandler SettingChanged;

        public T Value
        {
            get => _value;
            set
            {
                var accepted = _acceptableValues == null ? value : (T)_acceptableValues.Clamp(value);
                if (EqualityComparer<T>.Default.Equals(accepted, _value))
                    return;
                _value = accepted;
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        internal override void SetSerializedValue(string text)
        {
            // Text that does not convert throws here, whereas BepInEx's entry catches a parse
            // failure, logs a warning and keeps the old value.
            Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
        }
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            // The description text is dropped in this stub, whereas BepInEx's class keeps it as
            // Description.
            AcceptableValues = acceptableValues;
        }

        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        internal abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T _minValue;
        private readonly T _maxValue;

        /// <summary>
        /// No check that minValue is below maxValue here, unlike BepInEx, which throws
        /// ArgumentException.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            _minValue = minValue;
            _maxValue = maxValue;
        }

        internal override object Clamp(object value)
        {
            var given = (T)value;
            if (given.CompareTo(_minValue) < 0)
                return _minValue;
            return given.CompareTo(_maxValue) > 0 ? _maxValue : given;
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string _sourceName;

        public ManualLogSource(string sourceName)
        {
            _sourceName = sourceName;
        }

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);

        private void Log(string level, object data)
        {
            // Writes straight to the console, whereas BepInEx's log source hands each message to
            // its registered log listeners.
            Console.WriteLine($"[{level}:{_sourceName}] {data}");
        }
    }
}
