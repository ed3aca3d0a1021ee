/*
 * Stand-in for BepInEx's configuration: a ConfigFile reads `[Section]` / `Key = Value` lines from its
 * .cfg file, Bind returns an entry holding the saved value (else the default) kept within its
 * AcceptableValueRange, setting an entry's Value raises SettingChanged on the entry and on the file
 * and saves, and Reload re-reads the file a user edited. Enums are written by name, flags as "A, B".
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        private Dictionary<(string, string), string> saved = new Dictionary<(string, string), string>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            ReadFile();
            if (saveOnInit)
            {
                Save();
            }
        }

        public string ConfigFilePath { get; }

        public bool SaveOnConfigSet { get; set; } = true;

        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigEntryBase this[string section, string key] => entries.First(e => e.Definition.Section == section && e.Definition.Key == key);

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            ConfigEntry<T> existing = entries.OfType<ConfigEntry<T>>().FirstOrDefault(e => e.Definition.Section == section && e.Definition.Key == key);
            if (existing != null)
            {
                return existing;
            }

            ConfigEntry<T> entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, configDescription);
            if (saved.TryGetValue((section, key), out string text))
            {
                entry.SetSerializedValue(text, false);
            }

            entries.Add(entry);
            if (SaveOnConfigSet)
            {
                Save();
            }

            return entry;
        }

        /// <summary>
        /// Reads the file again and sets every bound entry to the value found there.
        /// </summary>
        public void Reload()
        {
            ReadFile();
            foreach (ConfigEntryBase entry in entries.ToArray())
            {
                if (saved.TryGetValue((entry.Definition.Section, entry.Definition.Key), out string text))
                {
                    entry.SetSerializedValue(text, true);
                }
            }
        }

        /// <summary>
        /// Only bound entries are written, each with just its description line. BepInEx also writes
        /// a plugin header plus type, default and range lines, and it keeps keys that were read
        /// from the file but not yet bound, which this Save drops.
        /// </summary>
        public void Save()
        {
            StringBuilder text = new StringBuilder();
            foreach (IGrouping<string, ConfigEntryBase> section in entries.GroupBy(e => e.Definition.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                text.Append('[').Append(section.Key).AppendLine("]").AppendLine();
                foreach (ConfigEntryBase entry in section)
                {
                    text.Append("## ").AppendLine(entry.Description.Description);
                    text.Append(entry.Definition.Key).Append(" = ").AppendLine(entry.GetSerializedValue()).AppendLine();
                }
            }

            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        private void ReadFile()
        {
            saved = new Dictionary<(string, string), string>();
            if (!File.Exists(ConfigFilePath))
            {
                return;
            }

            string section = string.Empty;
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                }
                else if (line.Length > 0 && !line.StartsWith("#") && line.Contains("="))
                {
                    int split = line.IndexOf('=');
                    saved[(section, line.Substring(0, split).Trim())] = line.Substring(split + 1).Trim();
                }
            }
        }

        internal void OnSettingChanged(ConfigEntryBase entry)
        {
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
            if (SaveOnConfigSet)
            {
                Save();
            }
        }
    }

    public sealed class ConfigDefinition
    {
        /// <summary>
        /// BepInEx throws for a section or key that contains characters such as = or square
        /// brackets, or that has surrounding spaces; this stub stores any text.
        /// </summary>
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; }

        public string Key { get; }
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
        /// BepInEx throws when minValue is not lower than maxValue; this stub accepts any pair.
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
            if (MinValue.CompareTo(value) > 0)
            {
                return MinValue;
            }

            return MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, ConfigDescription description)
        {
            ConfigFile = configFile;
            Definition = definition;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }

        public ConfigDefinition Definition { get; }

        public ConfigDescription Description { get; }

        public abstract object BoxedValue { get; set; }

        public abstract Type SettingType { get; }

        public string GetSerializedValue()
        {
            object value = BoxedValue;
            if (value is bool flag)
            {
                return flag ? "true" : "false";
            }

            return value is IFormattable formattable ? formattable.ToString(null, CultureInfo.InvariantCulture) : value?.ToString() ?? string.Empty;
        }

        /// <summary>
        /// Unreadable text leaves the value as it was.
        /// </summary>
        public void SetSerializedValue(string text, bool notify)
        {
            object value;
            try
            {
                value = SettingType.IsEnum
                    ? Enum.Parse(SettingType, text, true)
                    : Convert.ChangeType(text, SettingType, CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                // This stub ignores unparsable text silently, while BepInEx also logs a warning
                // that the value could not be parsed.
                return;
            }

            if (notify)
            {
                BoxedValue = value;
            }
            else
            {
                SetQuietly(value);
            }
        }

        protected abstract void SetQuietly(object value);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T typedValue;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, description ?? new ConfigDescription(string.Empty))
        {
            DefaultValue = defaultValue;
            typedValue = Clamped(defaultValue);
        }

        public T DefaultValue { get; }

        public event EventHandler SettingChanged;

        public T Value
        {
            get => typedValue;
            set
            {
                T clamped = Clamped(value);
                if (Equals(typedValue, clamped))
                {
                    return;
                }

                typedValue = clamped;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                ConfigFile.OnSettingChanged(this);
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }

        public override Type SettingType => typeof(T);

        protected override void SetQuietly(object value) => typedValue = Clamped((T)value);

        private T Clamped(T value) => Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting)
        {
            ChangedSetting = changedSetting;
        }

        public ConfigEntryBase ChangedSetting { get; }
    }
}
