// Stand-in for BepInEx.Configuration: a config file of sections and "Key = Value" settings, with
// typed entries, acceptable ranges and change events.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace BepInEx.Configuration
{
    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }

        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public bool Equals(ConfigDefinition other)
        {
            return other != null && Section == other.Section && Key == other.Key;
        }

        public override bool Equals(object obj) { return Equals(obj as ConfigDefinition); }
        public override int GetHashCode() { return (Section + "\n" + Key).GetHashCode(); }
        public override string ToString() { return Section + "." + Key; }
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }

        /// <summary>
        /// A null description becomes an empty string here, while BepInEx's ConfigDescription
        /// throws ArgumentNullException for a null description.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
            Tags = tags ?? new object[0];
        }

        public static ConfigDescription Empty { get; } = new ConfigDescription("");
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
            if (maxValue.CompareTo(minValue) < 0)
            {
                throw new ArgumentException("minValue must be lower than maxValue");
            }
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        public override string ToDescriptionString()
        {
            return "# Acceptable value range: From " + TomlTypeConverter.ConvertToString(MinValue, typeof(T))
                + " to " + TomlTypeConverter.ConvertToString(MaxValue, typeof(T));
        }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType,
            object defaultValue, ConfigDescription configDescription)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            Description = configDescription ?? ConfigDescription.Empty;
            DefaultValue = defaultValue;
        }

        public string GetSerializedValue()
        {
            return TomlTypeConverter.ConvertToString(BoxedValue, SettingType);
        }

        /// <summary>
        /// A value that fails to parse throws here, so one bad line stops Reload. BepInEx catches
        /// the failure, logs a warning and keeps the old value.
        /// </summary>
        public void SetSerializedValue(string value)
        {
            BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType);
        }

        protected object ClampValue(object value)
        {
            return Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(value) : value;
        }

        protected void OnSettingChanged(object sender)
        {
            ConfigFile.OnSettingChanged(sender, this);
        }

        public void WriteDescription(TextWriter writer)
        {
            foreach (string line in Description.Description.Split('\n'))
            {
                writer.WriteLine("## " + line.TrimEnd('\r'));
            }
            writer.WriteLine("# Setting type: " + SettingType.Name);
            writer.WriteLine("# Default value: " + TomlTypeConverter.ConvertToString(DefaultValue, SettingType));
            if (Description.AcceptableValues != null)
            {
                writer.WriteLine(Description.AcceptableValues.ToDescriptionString());
            }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T _typedValue;

        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
            : base(configFile, definition, typeof(T), defaultValue, configDescription)
        {
            _typedValue = (T)ClampValue(defaultValue);
        }

        public T Value
        {
            get { return _typedValue; }
            set
            {
                value = (T)ClampValue(value);
                if (Equals(_typedValue, value))
                {
                    return;
                }
                _typedValue = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                OnSettingChanged(this);
            }
        }

        public override object BoxedValue
        {
            get { return Value; }
            set { Value = (T)value; }
        }
    }

    public class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
    {
        readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        // Values read from the file for keys that nothing has bound yet; written back on save.
        readonly Dictionary<ConfigDefinition, string> _orphans = new Dictionary<ConfigDefinition, string>();

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        /// <summary>
        /// ownerMetadata is ignored here. In BepInEx, a non-null owner puts a header naming the
        /// plugin at the top of the saved file.
        /// </summary>
        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            if (File.Exists(ConfigFilePath))
            {
                Reload();
            }
            else if (saveOnInit)
            {
                Save();
            }
        }

        public ConfigEntryBase this[ConfigDefinition key] { get { return _entries[key]; } }
        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator() { return _entries.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }

        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (_entries.TryGetValue(configDefinition, out var existing))
            {
                // The same definition bound again gives the entry already bound.
                return (ConfigEntry<T>)existing;
            }
            var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
            _entries[configDefinition] = entry;
            if (_orphans.TryGetValue(configDefinition, out string stored))
            {
                // A value in the file wins over the default; one that can't be read leaves the default.
                try
                {
                    entry.SetSerializedValue(stored);
                }
                catch (Exception)
                {
                }
                _orphans.Remove(configDefinition);
            }
            if (SaveOnConfigSet)
            {
                Save();
            }
            return entry;
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            return Bind(new ConfigDefinition(section, key), defaultValue, configDescription);
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));
        }

        public bool TryGetEntry<T>(ConfigDefinition key, out ConfigEntry<T> entry)
        {
            entry = _entries.TryGetValue(key, out var found) ? found as ConfigEntry<T> : null;
            return entry != null;
        }

        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry)
        {
            return TryGetEntry(new ConfigDefinition(section, key), out entry);
        }

        // Reads the file again: bound entries take its values, the rest are kept for later binds.
        public void Reload()
        {
            // Orphans from an earlier read are kept and no reload event is raised here. BepInEx's
            // Reload clears its orphaned entries first and afterwards raises ConfigReloaded.
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                {
                    continue;
                }
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2);
                    continue;
                }
                int equals = line.IndexOf('=');
                if (equals <= 0)
                {
                    continue;
                }
                var definition = new ConfigDefinition(section, line.Substring(0, equals).Trim());
                string value = line.Substring(equals + 1).Trim();
                if (_entries.TryGetValue(definition, out var entry))
                {
                    entry.SetSerializedValue(value);
                }
                else
                {
                    _orphans[definition] = value;
                }
            }
        }

        // Writes the sections in alphabetical order, each setting as its description, then "Key = Value".
        public void Save()
        {
            var all = _entries.Values.Select(e => (e.Definition, (ConfigEntryBase)e, e.GetSerializedValue()))
                .Concat(_orphans.Select(o => (o.Key, (ConfigEntryBase)null, o.Value)));
            var text = new StringWriter();
            foreach (var section in all.GroupBy(s => s.Item1.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                text.WriteLine("[" + section.Key + "]");
                text.WriteLine();
                foreach (var (definition, entry, value) in section)
                {
                    entry?.WriteDescription(text);
                    text.WriteLine(definition.Key + " = " + value);
                    text.WriteLine();
                }
            }
            string directory = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }
            File.WriteAllText(ConfigFilePath, text.ToString(), new UTF8Encoding(false));
        }

        /// <summary>
        /// This only saves. BepInEx's ConfigFile also raises its own SettingChanged event carrying
        /// the changed entry.
        /// </summary>
        internal void OnSettingChanged(object sender, ConfigEntryBase changedEntry)
        {
            if (SaveOnConfigSet)
            {
                Save();
            }
        }
    }

    // Turns setting values into the text of the file and back.
    public static class TomlTypeConverter
    {
        static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

        public static string ConvertToString(object value, Type valueType)
        {
            switch (value)
            {
                case bool b: return b ? "true" : "false";
                case float f: return f.ToString("R", Invariant);
                case double d: return d.ToString("R", Invariant);
                case Enum e: return e.ToString();
                case Color c:
                    return ((int)Mathf.Round(c.r * 255)).ToString("X2") + ((int)Mathf.Round(c.g * 255)).ToString("X2")
                        + ((int)Mathf.Round(c.b * 255)).ToString("X2") + ((int)Mathf.Round(c.a * 255)).ToString("X2");
                // A Vector3 is written here as three comma-separated numbers. BepInEx stores it
                // through Unity's JsonUtility as a JSON object.
                case Vector3 v:
                    return string.Join(", ", new[] { v.x, v.y, v.z }.Select(n => n.ToString("R", Invariant)));
                case IFormattable formattable: return formattable.ToString(null, Invariant);
                default: return value == null ? "" : value.ToString().Replace("\n", "\\n");
            }
        }

        public static object ConvertToValue(string value, Type valueType)
        {
            value = value.Trim();
            // Strings here only escape and unescape \n. BepInEx's string converter also escapes
            // backslashes, quotes, tabs and other control characters.
            if (valueType == typeof(string)) return value.Replace("\\n", "\n");
            if (valueType == typeof(bool)) return bool.Parse(value);
            if (valueType == typeof(int)) return int.Parse(value, Invariant);
            if (valueType == typeof(float)) return float.Parse(value, NumberStyles.Float, Invariant);
            if (valueType == typeof(double)) return double.Parse(value, NumberStyles.Float, Invariant);
            if (valueType.IsEnum) return Enum.Parse(valueType, value, true);
            if (valueType == typeof(Color))
            {
                string hex = value.TrimStart('#');
                if (hex.Length != 6 && hex.Length != 8) throw new FormatException("Not a colour: " + value);
                float Channel(int i) { return int.Parse(hex.Substring(i * 2, 2), NumberStyles.HexNumber) / 255f; }
                return new Color(Channel(0), Channel(1), Channel(2), hex.Length == 8 ? Channel(3) : 1f);
            }
            if (valueType == typeof(Vector3))
            {
                var parts = value.Split(',').Select(p => float.Parse(p, NumberStyles.Float, Invariant)).ToArray();
                if (parts.Length != 3) throw new FormatException("Not a vector: " + value);
                return new Vector3(parts[0], parts[1], parts[2]);
            }
            // Types without a branch above, such as long, byte, decimal, Vector2 or Quaternion,
            // throw here, while BepInEx ships converters for them.
            throw new NotSupportedException("No converter for " + valueType.Name);
        }
    }
}
