// Stand-in for the BepInEx mod loader's plugin API (BepInEx, BepInEx.Configuration, BepInEx.Logging):
// a plugin's settings file under BepInEx/config and a logger that prints to the console.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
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
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"), info);
        }

        protected ManualLogSource Logger { get; }

        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        /// <summary>
        /// Writes straight to the console in this stub, unlike BepInEx, which hands the message to
        /// its log listeners, such as the console and the log file.
        /// </summary>
        public void LogInfo(object data) => Console.WriteLine($"[Info   :{SourceName}] {data}");

        public void LogWarning(object data) => Console.WriteLine($"[Warning:{SourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    /// <summary>
    /// A settings file: Bind reads the value a user saved under [section], else the default; the file is
    /// rewritten with every bound entry, its description, default and range.
    /// </summary>
    public class ConfigFile
    {
        private readonly string _path;
        private readonly BepInPlugin _owner;
        private readonly Dictionary<string, string> _saved = new Dictionary<string, string>();
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

        public ConfigFile(string configPath, BepInPlugin ownerMetadata)
        {
            _path = configPath;
            _owner = ownerMetadata;
            if (!File.Exists(_path)) return;

            string section = "";
            foreach (string raw in File.ReadAllLines(_path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains("="))
                {
                    int split = line.IndexOf('=');
                    _saved[section + "\n" + line.Substring(0, split).Trim()] = line.Substring(split + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        /// <summary>
        /// Binding a section and key that are already bound adds a second entry in this stub,
        /// unlike BepInEx, which returns the entry bound first.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription ?? new ConfigDescription(""));
            _entries.Add(entry);
            if (_saved.TryGetValue(section + "\n" + key, out string text) && ConfigEntryBase.TryParse(text, typeof(T), out object value))
            {
                entry.Value = (T)value;
            }
            else
            {
                Save();
            }
            return entry;
        }

        internal void Save()
        {
            var text = new StringBuilder();
            text.AppendLine($"## Settings file was created by plugin {_owner.Name} v{_owner.Version}");
            text.AppendLine($"## Plugin GUID: {_owner.GUID}");
            foreach (var section in _entries.GroupBy(e => e.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                text.AppendLine().AppendLine($"[{section.Key}]");
                foreach (var entry in section)
                {
                    text.AppendLine().AppendLine($"## {entry.Description.Description}");
                    text.AppendLine($"# Setting type: {entry.SettingType.Name}");
                    text.AppendLine($"# Default value: {ConfigEntryBase.Write(entry.DefaultValue)}");
                    if (entry.Description.AcceptableValues != null) text.AppendLine($"# {entry.Description.AcceptableValues}");
                    text.AppendLine($"{entry.Key} = {ConfigEntryBase.Write(entry.BoxedValue)}");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllText(_path, text.ToString());
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, string section, string key, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file;
            Section = section;
            Key = key;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description;
        }

        internal ConfigFile ConfigFile { get; }
        internal string Section { get; }
        internal string Key { get; }
        internal Type SettingType { get; }
        internal object DefaultValue { get; }
        internal ConfigDescription Description { get; }
        internal abstract object BoxedValue { get; }

        internal static string Write(object value) => Convert.ToString(value, CultureInfo.InvariantCulture);

        internal static bool TryParse(string text, Type type, out object value)
        {
            try
            {
                value = type.IsEnum ? Enum.Parse(type, text, true) : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception ex) when (ex is FormatException || ex is ArgumentException || ex is OverflowException)
            {
                value = null;
                return false;
            }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
            : base(file, section, key, typeof(T), defaultValue, description)
        {
            _value = Clamp(defaultValue);
        }

        /// <summary>Setting a value keeps it within the entry's range and saves the file.</summary>
        public T Value
        {
            get => _value;
            set
            {
                _value = Clamp(value);
                ConfigFile.Save();
            }
        }

        internal override object BoxedValue => _value;

        private T Clamp(T value) => Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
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

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// A minimum that is not below the maximum is accepted in this stub, unlike BepInEx, which
        /// throws ArgumentException.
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
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        public override string ToString() => $"Acceptable value range: From {ConfigEntryBase.Write(MinValue)} to {ConfigEntryBase.Write(MaxValue)}";
    }
}
