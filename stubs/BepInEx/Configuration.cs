// Stand-in for BepInEx.Configuration: a plug-in's settings file (BepInEx/config/<GUID>.cfg), read when the
// plug-in is made and written again on every Bind and every changed value; values out of their acceptable
// range are clamped. Only the members BingBongAI calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    /// <summary>
    /// Reads the .cfg file once into (section, key) text pairs. Bind makes an entry, applies any
    /// stored text to it, adds it and rewrites the whole file, and every changed Value rewrites the
    /// file again. Save writes each section's bound entries with their descriptions, then the read
    /// pairs no entry claims, so keys that are not bound survive.
    /// </summary>
    public class ConfigFile
    {
        private readonly string _path;
        private readonly BepInPlugin _owner;
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        // Every "key = value" the file held, by section and key; kept for entries not (yet) bound.
        private readonly Dictionary<(string, string), string> _read = new Dictionary<(string, string), string>();

        public ConfigFile(string path, BepInPlugin owner)
        {
            _path = path;
            _owner = owner;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) _read[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description, null));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            // Binding the same section and key twice adds a second entry in this stub, so both
            // entries are written. BepInEx instead returns the entry already bound.
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
            if (_read.TryGetValue((section, key), out string text)) entry.Parse(text);
            lock (_entries) _entries.Add(entry);
            Save();
            return entry;
        }

        internal void Save()
        {
            var sb = new StringBuilder();
            sb.Append("## Settings file was created by plugin ").Append(_owner?.Name).Append(" v").Append(_owner?.Version).AppendLine();
            sb.Append("## Plugin GUID: ").Append(_owner?.GUID).AppendLine();
            lock (_entries)
            {
                var bound = new HashSet<(string, string)>(_entries.Select(e => (e.Section, e.Key)));
                var kept = _read.Where(r => !bound.Contains(r.Key)).ToList();
                foreach (string section in _entries.Select(e => e.Section).Concat(kept.Select(k => k.Key.Item1)).Distinct())
                {
                    sb.AppendLine().Append('[').Append(section).Append(']').AppendLine();
                    foreach (ConfigEntryBase e in _entries.Where(e => e.Section == section))
                    {
                        sb.AppendLine();
                        if (!string.IsNullOrEmpty(e.Description.Description))
                            sb.Append("## ").Append(e.Description.Description.Replace("\n", "\n## ")).AppendLine();
                        sb.Append("# Setting type: ").Append(e.SettingType.Name).AppendLine();
                        sb.Append("# Default value: ").Append(ConfigEntryBase.Write(e.DefaultValue)).AppendLine();
                        if (e.Description.AcceptableValues != null) sb.Append("# ").Append(e.Description.AcceptableValues.Describe()).AppendLine();
                        sb.Append(e.Key).Append(" = ").Append(ConfigEntryBase.Write(e.BoxedValue)).AppendLine();
                    }
                    foreach (var k in kept.Where(k => k.Key.Item1 == section))
                        sb.AppendLine().Append(k.Key.Item2).Append(" = ").Append(k.Value).AppendLine();
                }
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path)));
                File.WriteAllText(_path, sb.ToString());
            }
        }
    }

    public abstract class ConfigEntryBase
    {
        internal ConfigEntryBase(ConfigFile file, string section, string key, ConfigDescription description)
        {
            ConfigFile = file; Section = section; Key = key; Description = description;
        }

        internal ConfigFile ConfigFile { get; }
        internal string Section { get; }
        internal string Key { get; }
        internal ConfigDescription Description { get; }
        internal abstract Type SettingType { get; }
        internal abstract object DefaultValue { get; }
        internal abstract object BoxedValue { get; }

        // One line per value: line breaks cannot stand in a "key = value" line.
        internal static string Write(object value)
            => Convert.ToString(value, CultureInfo.InvariantCulture)?.Replace("\r", "").Replace("\n", " ") ?? "";
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly T _default;
        private T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
            : base(file, section, key, description)
        {
            _default = defaultValue;
            _value = Clamp(defaultValue);
        }

        public T Value
        {
            get => _value;
            set
            {
                T clamped = Clamp(value);
                if (Equals(clamped, _value)) return;
                _value = clamped;
                ConfigFile.Save();
            }
        }

        internal override Type SettingType => typeof(T);
        internal override object DefaultValue => _default;
        internal override object BoxedValue => _value;

        // A value the file holds but that does not read as T keeps the default.
        internal void Parse(string text)
        {
            // Convert.ChangeType cannot turn text into an enum, so an enum setting keeps its
            // default in this stub. BepInEx, unlike this stub, parses enum names.
            try { _value = Clamp((T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture)); }
            catch (Exception e) when (e is FormatException || e is InvalidCastException || e is OverflowException) { }
        }

        private T Clamp(T value) => Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        internal string Description { get; }
        internal AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        internal abstract object Clamp(object value);
        internal abstract string Describe();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        internal T MinValue { get; }
        internal T MaxValue { get; }

        internal override object Clamp(object value)
            => MaxValue.CompareTo(value) < 0 ? MaxValue : MinValue.CompareTo(value) > 0 ? MinValue : value;

        internal override string Describe()
            => string.Format(CultureInfo.InvariantCulture, "Acceptable value range: From {0} to {1}", MinValue, MaxValue);
    }
}
