// Stand-in for BepInEx 5's configuration (BepInEx.Configuration): a .cfg file of [sections] and
// "Key = value" lines with the descriptions, types, defaults and acceptable values as comments.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public string Section { get; }
        public string Key { get; }
        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => (Section, Key).GetHashCode();
        public override string ToString() => Section + "." + Key;
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue)
        {
            if (minValue.CompareTo(maxValue) >= 0) throw new ArgumentException("minValue has to be lower than maxValue");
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

        public override string ToDescriptionString() => $"# Acceptable value range: From {Format(MinValue)} to {Format(MaxValue)}";
        private static string Format(object v) => Convert.ToString(v, CultureInfo.InvariantCulture);
    }

    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public AcceptableValueList(params T[] acceptableValues)
        {
            if (acceptableValues == null || acceptableValues.Length == 0) throw new ArgumentException("At least one acceptable value is needed");
            AcceptableValues = acceptableValues;
        }

        public T[] AcceptableValues { get; }
        public override object Clamp(object value) => value is T v && AcceptableValues.Any(x => x.Equals(v)) ? value : AcceptableValues[0];
        public override string ToDescriptionString() => "# Acceptable values: " + string.Join(", ", AcceptableValues.Select(x => x.ToString()));
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            // A null description becomes empty text in this stub; BepInEx throws an
            // ArgumentNullException for it, and it also takes tags, which are missing here.
            Description = description ?? string.Empty;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public static ConfigDescription Empty { get; } = new(string.Empty);
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description ?? ConfigDescription.Empty;
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => TomlTypeConverter.ToText(BoxedValue);
        public void SetSerializedValue(string value)
        {
            // A value that cannot be parsed is ignored without a word in this stub; BepInEx also
            // logs a warning that names the setting and the value.
            try { BoxedValue = TomlTypeConverter.FromText(value, SettingType); }
            catch (Exception) { /* A value that cannot be read leaves the setting as it is. */ }
        }

        protected object ClampValue(object value) => Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(value) : value;
        internal abstract void WriteDescription(StringBuilder sb);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), defaultValue, description)
        {
            _value = (T)ClampValue(defaultValue);
        }

        public event EventHandler SettingChanged;

        public T Value
        {
            get => _value;
            set
            {
                value = (T)ClampValue(value);
                if (Equals(_value, value)) return;
                _value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                ConfigFile.OnSettingChanged();
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }

        internal override void WriteDescription(StringBuilder sb)
        {
            if (!string.IsNullOrEmpty(Description.Description)) sb.AppendLine("## " + Description.Description.Replace("\n", "\n## "));
            sb.AppendLine("# Setting type: " + SettingType.Name);
            sb.AppendLine("# Default value: " + TomlTypeConverter.ToText(DefaultValue));
            // For a Flags enum, BepInEx also writes a line saying several values may be set at
            // once, separated by commas; this stub does not write that line.
            if (Description.AcceptableValues != null) sb.AppendLine(Description.AcceptableValues.ToDescriptionString());
            else if (SettingType.IsEnum) sb.AppendLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(SettingType)));
        }
    }

    internal static class TomlTypeConverter
    {
        /// <summary>
        /// Strings are written and read as they are in this stub; BepInEx escapes characters such
        /// as backslashes and line breaks, so a string with a line break here would break the
        /// file's layout.
        /// </summary>
        internal static string ToText(object value) => value switch
        {
            null => string.Empty,
            bool b => b ? "true" : "false",
            string s => s,
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString()
        };

        internal static object FromText(string text, Type type)
        {
            if (type == typeof(string)) return text;
            if (type == typeof(bool)) return bool.Parse(text);
            if (type.IsEnum) return Enum.Parse(type, text, true);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }

    public class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new();
        private readonly object _ioLock = new();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }

        /// <summary>Values read from the file for keys that no Bind has claimed yet.</summary>
        protected Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new();

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) =>
            Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

        /// <summary>
        /// Any type T is accepted in this stub; BepInEx throws an ArgumentException when T has no
        /// registered converter.
        /// </summary>
        public ConfigEntry<T> Bind<T>(ConfigDefinition definition, T defaultValue, ConfigDescription configDescription = null)
        {
            lock (_ioLock)
            {
                if (_entries.TryGetValue(definition, out var existing)) return (ConfigEntry<T>)existing;
                var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
                _entries[definition] = entry;
                if (OrphanedEntries.TryGetValue(definition, out string text))
                {
                    entry.SetSerializedValue(text);
                    OrphanedEntries.Remove(definition);
                }
                Save();
                return entry;
            }
        }

        public void Reload()
        {
            lock (_ioLock)
            {
                OrphanedEntries.Clear();
                string section = string.Empty;
                foreach (string raw in File.ReadAllLines(ConfigFilePath))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                    int eq = line.IndexOf('=');
                    if (eq < 0) continue;
                    var def = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                    string value = line.Substring(eq + 1).Trim();
                    if (_entries.TryGetValue(def, out var entry)) entry.SetSerializedValue(value);
                    else OrphanedEntries[def] = value;
                }
            }
        }

        public void Save()
        {
            lock (_ioLock)
            {
                string dir = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                var sb = new StringBuilder();
                var all = _entries.Select(e => (e.Key, entry: e.Value, text: e.Value.GetSerializedValue()))
                    .Concat(OrphanedEntries.Select(o => (o.Key, entry: (ConfigEntryBase)null, text: o.Value)));
                foreach (var section in all.GroupBy(e => e.Key.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
                {
                    sb.AppendLine($"[{section.Key}]").AppendLine();
                    foreach (var (def, entry, text) in section)
                    {
                        entry?.WriteDescription(sb);
                        sb.AppendLine($"{def.Key} = {text}").AppendLine();
                    }
                }
                File.WriteAllText(ConfigFilePath, sb.ToString());
            }
        }

        /// <summary>
        /// This stub saves on every change; BepInEx saves only while SaveOnConfigSet is on, which
        /// is its default, and also raises the file's SettingChanged event.
        /// </summary>
        internal void OnSettingChanged() => Save();
    }
}

