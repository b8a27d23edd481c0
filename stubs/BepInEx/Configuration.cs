// Stand-in for the BepInEx mod loader (not available here): configuration files, entries and their descriptions.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace BepInEx.Configuration
{
    /// <summary>
    /// A .cfg file of "[Section]" headers and "Key = value" lines ('#' starts a comment line). The
    /// file is read when the ConfigFile is made; Bind takes a value found there over the default,
    /// and the whole file is written back after each Bind and each changed value, so a value
    /// edited in the file holds at the next start. Values are written and read invariantly.
    /// </summary>
    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        // Values read from the file whose entry is not bound (yet); written back unchanged.
        private readonly Dictionary<(string Section, string Key), string> _unbound = new Dictionary<(string, string), string>();
        private readonly List<(string Section, string Key)> _unboundOrder = new List<(string, string)>();
        private readonly BepInPlugin _owner;

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null)
        {
        }

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            _owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Read();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        /// <summary>Returns the entry already bound under section/key, or makes it (taking the file's value when it parses).</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            foreach (ConfigEntryBase existing in _entries)
            {
                if (existing.Section == section && existing.Key == key) return (ConfigEntry<T>)existing;
            }

            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription ?? ConfigDescription.Empty);
            _entries.Add(entry);
            if (_unbound.TryGetValue((section, key), out string text))
            {
                _unbound.Remove((section, key));
                _unboundOrder.Remove((section, key));
                // A value that does not parse leaves the default in place (and is overwritten below).
                if (ConfigValueText.TryRead(text, typeof(T), out object value)) entry.SetFromFile((T)value);
            }
            Save();
            return entry;
        }

        /// <summary>Writes every bound entry (with its description, type, default and range as comments) and every unbound value read from the file.</summary>
        public void Save()
        {
            var sections = new List<string>();
            foreach (ConfigEntryBase e in _entries) if (!sections.Contains(e.Section)) sections.Add(e.Section);
            foreach (var k in _unboundOrder) if (!sections.Contains(k.Section)) sections.Add(k.Section);

            var sb = new StringBuilder();
            if (_owner != null) sb.Append("## Settings file of ").Append(_owner.Name).Append(' ').Append(_owner.Version).Append(" (").Append(_owner.GUID).Append(")\n\n");
            foreach (string section in sections)
            {
                sb.Append('[').Append(section).Append("]\n\n");
                foreach (ConfigEntryBase e in _entries)
                {
                    if (e.Section != section) continue;
                    if (!string.IsNullOrEmpty(e.Description.Description))
                    {
                        foreach (string line in e.Description.Description.Split('\n')) sb.Append("## ").Append(line.TrimEnd('\r')).Append('\n');
                    }
                    sb.Append("# Setting type: ").Append(e.SettingType.Name).Append('\n');
                    sb.Append("# Default value: ").Append(ConfigValueText.Write(e.DefaultValueObject, e.SettingType)).Append('\n');
                    if (e.Description.AcceptableValues != null) sb.Append("# ").Append(e.Description.AcceptableValues.ToDescriptionString()).Append('\n');
                    sb.Append(e.Key).Append(" = ").Append(ConfigValueText.Write(e.BoxedValueObject, e.SettingType)).Append("\n\n");
                }
                foreach (var k in _unboundOrder)
                {
                    if (k.Section == section) sb.Append(k.Key).Append(" = ").Append(_unbound[k]).Append("\n\n");
                }
            }

            string dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(ConfigFilePath, sb.ToString(), new UTF8Encoding(false));
        }

        private void Read()
        {
            string section = string.Empty;
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int eq = line.IndexOf('=');
                if (eq <= 0) continue;
                var key = (section, line.Substring(0, eq).Trim());
                if (!_unbound.ContainsKey(key)) _unboundOrder.Add(key);
                _unbound[key] = line.Substring(eq + 1).Trim();
            }
        }

        internal void OnEntryChanged()
        {
            Save();
        }
    }

    /// <summary>The untyped part of a bound setting.</summary>
    public abstract class ConfigEntryBase
    {
        internal ConfigEntryBase(ConfigFile file, string section, string key, ConfigDescription description)
        {
            ConfigFile = file;
            Section = section;
            Key = key;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDescription Description { get; }
        public abstract Type SettingType { get; }

        internal string Section { get; }
        internal string Key { get; }
        internal abstract object DefaultValueObject { get; }
        internal abstract object BoxedValueObject { get; }
    }

    /// <summary>A bound setting. Setting Value clamps it to the acceptable values, raises SettingChanged when it changed and saves the file.</summary>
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

        public event EventHandler SettingChanged;

        public T Value
        {
            get => _value;
            set
            {
                T clamped = Clamp(value);
                if (EqualityComparer<T>.Default.Equals(clamped, _value)) return;
                _value = clamped;
                ConfigFile.OnEntryChanged();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override Type SettingType => typeof(T);
        internal override object DefaultValueObject => _default;
        internal override object BoxedValueObject => _value;

        // A value read from the file at bind time: clamped, no event (nobody listens yet).
        internal void SetFromFile(T value)
        {
            _value = Clamp(value);
        }

        private T Clamp(T value)
        {
            return Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
        }
    }

    /// <summary>The text written above a setting, and the values it may take.</summary>
    public class ConfigDescription
    {
        internal static readonly ConfigDescription Empty = new ConfigDescription(string.Empty);

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description ?? string.Empty;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    /// <summary>Restricts the values a setting may take.</summary>
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);
        public abstract string ToDescriptionString();
    }

    /// <summary>An inclusive range; values outside it are clamped to the nearer end.</summary>
    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue)
        {
            if (maxValue.CompareTo(minValue) < 0) throw new ArgumentException("minValue has to be lower than maxValue");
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

        public override bool IsValid(object value)
        {
            return MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;
        }

        public override string ToDescriptionString()
        {
            return "Acceptable value range: From " + ConfigValueText.Write(MinValue, typeof(T)) + " to " + ConfigValueText.Write(MaxValue, typeof(T));
        }
    }

    /// <summary>Culture-invariant text form of setting values (numbers, bool, enums by name, strings with \ and line breaks escaped).</summary>
    internal static class ConfigValueText
    {
        internal static string Write(object value, Type type)
        {
            if (type == typeof(string)) return ((string)value ?? string.Empty).Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r");
            if (type == typeof(bool)) return (bool)value ? "true" : "false";
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        internal static bool TryRead(string text, Type type, out object value)
        {
            value = null;
            try
            {
                if (type == typeof(string)) value = Unescape(text);
                else if (type.IsEnum) value = Enum.Parse(type, text, true);
                else if (type == typeof(bool)) value = bool.Parse(text);
                else value = Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException || e is InvalidCastException)
            {
                return false;
            }
        }

        private static string Unescape(string text)
        {
            var sb = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c == '\\' && i + 1 < text.Length)
                {
                    char n = text[++i];
                    sb.Append(n == 'n' ? '\n' : n == 'r' ? '\r' : n);
                }
                else sb.Append(c);
            }
            return sb.ToString();
        }
    }
}
