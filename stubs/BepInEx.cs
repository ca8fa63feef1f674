// Plain stand-in for the BepInEx mod loader, which these machines lack: the plug-in attributes,
// BaseUnityPlugin (its Logger, Config and Info are ready before Awake, as the loader makes them),
// console logging, and a config file that is really written to BepInEx/config/<GUID>.cfg under the
// working folder and read back at the next start.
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
        public string Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        /// <summary>
        /// The dependency GUID is dropped here. BepInEx keeps it, loads the named plug-in first,
        /// and refuses to load this one when a hard dependency is missing.
        /// </summary>
        public BepInDependency(string DependencyGUID)
        {
        }
    }

    public class PluginInfo
    {
        /// <summary>Path of the plug-in's DLL.</summary>
        public string Location { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin meta = GetType().GetCustomAttribute<BepInPlugin>();
            Info = new PluginInfo { Location = GetType().Assembly.Location };
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", meta.GUID + ".cfg"));
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string _source;

        public ManualLogSource(string sourceName)
        {
            _source = sourceName;
        }

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
        public void LogDebug(object data) => Log("Debug", data);

        private void Log(string level, object data)
        {
            Console.WriteLine($"[{level,-7}:{_source}] {data}");
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly string _path;
        private readonly Dictionary<string, string> _read = new Dictionary<string, string>();
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

        /// <summary>Reads the values of an existing file; the file is (re)written on each Bind.</summary>
        public ConfigFile(string path)
        {
            _path = path;
            if (!File.Exists(path))
                return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                    section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && eq > 0)
                    _read[section + "/" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            object value = defaultValue;
            if (_read.TryGetValue(section + "/" + key, out string text))
            {
                // A value that does not convert keeps the default, as the loader does.
                try { value = Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
                catch (Exception) { }
            }
            AcceptableValueBase range = configDescription?.AcceptableValues;
            ConfigEntry<T> entry = new ConfigEntry<T>
            {
                Section = section,
                Key = key,
                DefaultValue = defaultValue,
                Description = configDescription,
                Value = (T)(range != null ? range.Clamp(value) : value),
            };
            // Each Bind adds a new entry, so binding the same section and key twice writes that
            // key twice. BepInEx instead hands back the entry already bound.
            _entries.Add(entry);
            Save();
            return entry;
        }

        private void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path)));
            using (StreamWriter w = new StreamWriter(_path))
            {
                foreach (IGrouping<string, ConfigEntryBase> section in _entries.GroupBy(e => e.Section))
                {
                    w.WriteLine($"[{section.Key}]");
                    foreach (ConfigEntryBase e in section)
                    {
                        w.WriteLine();
                        w.WriteLine("## " + e.Description?.Description);
                        w.WriteLine("# Default value: " + Format(e.DefaultValue));
                        if (e.Description?.AcceptableValues != null)
                            w.WriteLine("# Acceptable value range: " + e.Description.AcceptableValues);
                        w.WriteLine($"{e.Key} = {Format(e.BoxedValue)}");
                    }
                    w.WriteLine();
                }
            }
        }

        private static string Format(object value)
        {
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }

    public abstract class ConfigEntryBase
    {
        internal string Section;
        internal string Key;
        internal object DefaultValue;
        internal ConfigDescription Description;
        internal abstract object BoxedValue { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        /// <summary>
        /// The setter is internal here. In BepInEx it is public, and setting a new value raises
        /// SettingChanged.
        /// </summary>
        public T Value { get; internal set; }
        internal override object BoxedValue => Value;
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }

        /// <summary>
        /// The tags are ignored here. BepInEx keeps them in a Tags property.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T _min;
        private readonly T _max;

        /// <summary>
        /// There is no order check here. BepInEx throws when minValue is above maxValue.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            _min = minValue;
            _max = maxValue;
        }

        public override object Clamp(object value)
        {
            T v = (T)value;
            return v.CompareTo(_min) < 0 ? _min : (v.CompareTo(_max) > 0 ? _max : v);
        }

        public override string ToString()
        {
            return $"From {Convert.ToString(_min, CultureInfo.InvariantCulture)} to {Convert.ToString(_max, CultureInfo.InvariantCulture)}";
        }
    }
}
