// Stand-in for BepInEx's configuration: a ConfigFile that reads its .cfg when made (keys nothing
// has bound yet wait as orphans), binds entries to the file's values, saves every change with the
// descriptions, and clamps values to their acceptable range.
using System;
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
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; }
        public string Key { get; }
        public bool Equals(ConfigDefinition other) => other != null && other.Section == Section && other.Key == Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => (Section, Key).GetHashCode();
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        /// <summary>
        /// The tags are dropped in this stub; BepInEx's ConfigDescription keeps them in its Tags
        /// property for other plugins to read.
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
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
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

        public override string ToDescriptionString() => $"# Acceptable value range: From {MinValue} to {MaxValue}";
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description ?? new ConfigDescription(string.Empty);
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);

        /// <summary>Sets the value from its text form; text that does not parse is ignored with a warning.</summary>
        public void SetSerializedValue(string value)
        {
            try
            {
                BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType);
            }
            catch (Exception exception) when (exception is FormatException || exception is ArgumentException || exception is OverflowException)
            {
                Logging.Logger.CreateLogSource("BepInEx").LogWarning(
                    $"Config value of setting \"{Definition}\" could not be parsed and will be ignored. Reason: {exception.Message}; Value: {value}");
            }
        }

        protected object ClampValue(object value) => Description.AcceptableValues == null ? value : Description.AcceptableValues.Clamp(value);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description)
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
                if (Equals(_value, value))
                {
                    return;
                }

                _value = value;
                ConfigFile.OnSettingChanged();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }
    }

    public class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly Dictionary<ConfigDefinition, string> _orphanedEntries = new Dictionary<ConfigDefinition, string>();
        private readonly BepInPlugin _ownerMetadata;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = configPath;
            _ownerMetadata = ownerMetadata;
            if (File.Exists(configPath))
            {
                Reload();
            }
            else if (saveOnInit)
            {
                Save();
            }
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public ConfigEntryBase this[string section, string key] => _entries[new ConfigDefinition(section, key)];

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            return Bind(new ConfigDefinition(section, key), defaultValue, configDescription);
        }

        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            // Bind here accepts any T; BepInEx throws ArgumentException at bind time when its
            // TomlTypeConverter has no converter for T, while this stub fails only later, if at
            // all, when a value is converted.
            if (_entries.TryGetValue(configDefinition, out ConfigEntryBase existing))
            {
                return (ConfigEntry<T>)existing;
            }

            var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
            _entries[configDefinition] = entry;
            if (_orphanedEntries.TryGetValue(configDefinition, out string valueFromFile))
            {
                entry.SetSerializedValue(valueFromFile);
                _orphanedEntries.Remove(configDefinition);
            }

            if (SaveOnConfigSet)
            {
                Save();
            }

            return entry;
        }

        public bool Remove(ConfigDefinition key) => _entries.Remove(key);

        public void Reload()
        {
            string section = string.Empty;
            foreach (string rawLine in File.ReadAllLines(ConfigFilePath))
            {
                string line = rawLine.Trim();
                if (line.StartsWith("#"))
                {
                    continue;
                }

                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2);
                    continue;
                }

                int split = line.IndexOf('=');
                if (split < 0)
                {
                    continue;
                }

                var definition = new ConfigDefinition(section, line.Substring(0, split).Trim());
                string value = line.Substring(split + 1).Trim();
                if (_entries.TryGetValue(definition, out ConfigEntryBase entry))
                {
                    entry.SetSerializedValue(value);
                }
                else
                {
                    _orphanedEntries[definition] = value;
                }
            }
        }

        public void Save()
        {
            var text = new StringBuilder();
            if (_ownerMetadata != null)
            {
                text.AppendLine($"## Settings file was created by plugin {_ownerMetadata.Name} v{_ownerMetadata.Version}");
                text.AppendLine($"## Plugin GUID: {_ownerMetadata.GUID}");
                text.AppendLine();
            }

            var settings = _entries.Select(pair => (pair.Key, Entry: pair.Value, Value: pair.Value.GetSerializedValue()))
                .Concat(_orphanedEntries.Select(pair => (pair.Key, Entry: (ConfigEntryBase)null, pair.Value)));
            foreach (var section in settings.GroupBy(setting => setting.Key.Section).OrderBy(group => group.Key, StringComparer.Ordinal))
            {
                text.AppendLine("[" + section.Key + "]");
                text.AppendLine();
                foreach (var setting in section.OrderBy(setting => setting.Key.Key, StringComparer.Ordinal))
                {
                    if (setting.Entry != null)
                    {
                        AppendDescription(text, setting.Entry);
                    }

                    text.AppendLine(setting.Key.Key + " = " + setting.Value);
                    text.AppendLine();
                }
            }

            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        internal void OnSettingChanged()
        {
            if (SaveOnConfigSet)
            {
                Save();
            }
        }

        private static void AppendDescription(StringBuilder text, ConfigEntryBase entry)
        {
            if (!string.IsNullOrEmpty(entry.Description.Description))
            {
                text.AppendLine("## " + entry.Description.Description.Replace("\n", "\n## "));
            }

            text.AppendLine("# Setting type: " + entry.SettingType.Name);
            text.AppendLine("# Default value: " + TomlTypeConverter.ConvertToString(entry.DefaultValue, entry.SettingType));
            if (entry.Description.AcceptableValues != null)
            {
                text.AppendLine(entry.Description.AcceptableValues.ToDescriptionString());
            }
            else if (entry.SettingType.IsEnum)
            {
                // For a [Flags] enum BepInEx also writes a line saying several values may be
                // combined with commas; this stub writes only the names.
                text.AppendLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(entry.SettingType)));
            }
        }
    }

    public static class TomlTypeConverter
    {
        public static string ConvertToString(object value, Type valueType)
        {
            switch (value)
            {
                case bool flag:
                    return flag ? "true" : "false";
                case KeyboardShortcut shortcut:
                    return shortcut.Serialize();
                case IFormattable formattable:
                    return valueType.IsEnum ? value.ToString() : formattable.ToString(null, CultureInfo.InvariantCulture);
                default:
                    return value?.ToString() ?? string.Empty;
            }
        }

        public static object ConvertToValue(string value, Type valueType)
        {
            if (valueType == typeof(KeyboardShortcut))
            {
                return KeyboardShortcut.Deserialize(value);
            }

            if (valueType.IsEnum)
            {
                return Enum.Parse(valueType, value, true);
            }

            // BepInEx unescapes stored strings (backslash sequences such as \n) and throws for a
            // type it has no converter for; this stub returns the text unchanged and hands every
            // other type to Convert.ChangeType, and ConvertToString likewise writes strings
            // without escaping.
            return valueType == typeof(string) ? value : Convert.ChangeType(value, valueType, CultureInfo.InvariantCulture);
        }
    }

    /// <summary>A main key and the modifiers held with it, written "F10 + LeftControl"; "" when empty.</summary>
    public struct KeyboardShortcut
    {
        private readonly KeyCode[] _modifiers;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            _modifiers = modifiers ?? new KeyCode[0];
        }

        public static KeyboardShortcut Empty => new KeyboardShortcut(KeyCode.None);
        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers => _modifiers ?? new KeyCode[0];

        /// <summary>
        /// An unknown key name makes Enum.Parse throw ArgumentException out of this method, whereas
        /// BepInEx catches the error, logs it and returns Empty; reached through
        /// SetSerializedValue, the stub instead logs a warning and keeps the previous shortcut.
        /// </summary>
        public static KeyboardShortcut Deserialize(string value)
        {
            KeyCode[] keys = value.Split(new[] { '+' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(key => (KeyCode)Enum.Parse(typeof(KeyCode), key.Trim(), true))
                .ToArray();
            return keys.Length == 0 ? Empty : new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }

        public string Serialize() => MainKey == KeyCode.None ? string.Empty : string.Join(" + ", Modifiers.Prepend(MainKey));

        /// <summary>True in the frame the main key went down while every modifier is held.</summary>
        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && Modifiers.All(Input.GetKey);

        public override bool Equals(object obj) => obj is KeyboardShortcut other && Serialize() == other.Serialize();
        public override int GetHashCode() => Serialize().GetHashCode();
        public override string ToString() => MainKey == KeyCode.None ? "Not set" : Serialize();
    }
}
