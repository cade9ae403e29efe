// Stand-in for BepInEx.Configuration: the .cfg file, its entries, descriptions and value ranges.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
            Tags = tags ?? Array.Empty<object>();
        }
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
                throw new ArgumentException("maxValue must be greater than minValue");
            }
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0)
            {
                return MinValue;
            }
            return MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        }

        public override string ToDescriptionString() => "# Acceptable value range: From " + ConfigFile.ToText(MinValue) + " to " + ConfigFile.ToText(MaxValue);
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }
        public event EventHandler SettingChanged;

        protected ConfigEntryBase(ConfigFile file, string section, string key, Type type, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file;
            Section = section;
            Key = key;
            SettingType = type;
            DefaultValue = defaultValue;
            Description = description ?? new ConfigDescription("");
        }

        public string GetSerializedValue() => ConfigFile.ToText(BoxedValue);

        /// <summary>
        /// Returns false on unparsable text and keeps the old value; BepInEx's SetSerializedValue
        /// returns nothing and logs a warning instead.
        /// </summary>
        public bool SetSerializedValue(string text)
        {
            if (!ConfigFile.TryParse(text, SettingType, out object value))
            {
                return false;
            }
            BoxedValue = value;
            return true;
        }

        protected object ClampValue(object value) => Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(value) : value;

        protected void OnSettingChanged()
        {
            if (ConfigFile.SaveOnConfigSet)
            {
                ConfigFile.Save();
            }
            // Only the entry's own event fires here; BepInEx also raises a SettingChanged event on
            // the ConfigFile itself.
            SettingChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        public ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
            : base(file, section, key, typeof(T), defaultValue, description)
        {
            _value = (T)ClampValue(defaultValue);
        }

        public T Value
        {
            get { return _value; }
            set
            {
                T clamped = (T)ClampValue(value);
                if (EqualityComparer<T>.Default.Equals(clamped, _value))
                {
                    return;
                }
                _value = clamped;
                OnSettingChanged();
            }
        }

        public override object BoxedValue
        {
            get { return Value; }
            set { Value = (T)value; }
        }

        internal void Load(string text)
        {
            if (ConfigFile.TryParse(text, typeof(T), out object value))
            {
                _value = (T)ClampValue(value);
            }
        }
    }

    public class ConfigFile
    {
        private readonly Dictionary<(string, string), string> _orphans = new Dictionary<(string, string), string>();
        private readonly BepInPlugin _owner;
        private DateTime _stamp;

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public List<ConfigEntryBase> Entries { get; } = new List<ConfigEntryBase>();

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin owner = null)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            _owner = owner;
            if (File.Exists(ConfigFilePath))
            {
                foreach (var pair in Read())
                {
                    _orphans[pair.Key] = pair.Value;
                }
            }
            else if (saveOnInit)
            {
                Save();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            // Section and key go unchecked here, while BepInEx rejects ones that hold characters
            // such as '=', square brackets or line breaks.
            ConfigEntryBase existing = Entries.FirstOrDefault(e => e.Section == section && e.Key == key);
            if (existing != null)
            {
                return existing as ConfigEntry<T> ?? throw new ArgumentException("Setting " + section + "." + key + " is already bound with type " + existing.SettingType.Name);
            }
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
            if (_orphans.Remove((section, key), out string text))
            {
                entry.Load(text);
            }
            Entries.Add(entry);
            if (SaveOnConfigSet)
            {
                Save();
            }
            return entry;
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        // Reads the file again when it changed on disk since it was last read or written; changed values go
        // through the setters, so SettingChanged fires for them.
        public void Reload()
        {
            // The write-time check turns an unchanged file into a no-op here; BepInEx's Reload
            // reads the file every time and then raises ConfigReloaded, an event this stub lacks.
            if (!File.Exists(ConfigFilePath) || File.GetLastWriteTimeUtc(ConfigFilePath) == _stamp)
            {
                return;
            }
            Dictionary<(string, string), string> values = Read();
            var changed = new List<(ConfigEntryBase, string)>();
            foreach (var pair in values)
            {
                ConfigEntryBase entry = Entries.FirstOrDefault(e => e.Section == pair.Key.Item1 && e.Key == pair.Key.Item2);
                if (entry == null)
                {
                    _orphans[pair.Key] = pair.Value;
                }
                else if (entry.GetSerializedValue() != pair.Value)
                {
                    changed.Add((entry, pair.Value));
                }
            }
            foreach (var (entry, text) in changed)
            {
                entry.SetSerializedValue(text);
            }
        }

        public void Save()
        {
            var text = new StringBuilder();
            if (_owner != null)
            {
                text.AppendLine("## Settings file was created by plugin " + _owner.Name + " v" + _owner.Version);
                text.AppendLine("## Plugin GUID: " + _owner.GUID);
                text.AppendLine();
            }
            var sections = Entries.Select(e => e.Section).Concat(_orphans.Keys.Select(k => k.Item1)).Distinct().OrderBy(s => s, StringComparer.Ordinal);
            foreach (string section in sections)
            {
                text.AppendLine("[" + section + "]").AppendLine();
                foreach (ConfigEntryBase entry in Entries.Where(e => e.Section == section).OrderBy(e => e.Key, StringComparer.Ordinal))
                {
                    foreach (string line in entry.Description.Description.Split('\n').Where(l => l.Length > 0))
                    {
                        text.AppendLine("## " + line.TrimEnd('\r'));
                    }
                    text.AppendLine("# Setting type: " + entry.SettingType.Name);
                    text.AppendLine("# Default value: " + ToText(entry.DefaultValue));
                    if (entry.Description.AcceptableValues != null)
                    {
                        text.AppendLine(entry.Description.AcceptableValues.ToDescriptionString());
                    }
                    text.AppendLine(entry.Key + " = " + entry.GetSerializedValue()).AppendLine();
                }
                foreach (var orphan in _orphans.Where(o => o.Key.Item1 == section).OrderBy(o => o.Key.Item2, StringComparer.Ordinal))
                {
                    text.AppendLine(orphan.Key.Item2 + " = " + orphan.Value).AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
            _stamp = File.GetLastWriteTimeUtc(ConfigFilePath);
        }

        private Dictionary<(string, string), string> Read()
        {
            var values = new Dictionary<(string, string), string>();
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                }
                else if (line.Length > 0 && !line.StartsWith("#") && line.IndexOf('=') > 0)
                {
                    int split = line.IndexOf('=');
                    values[(section, line.Substring(0, split).Trim())] = line.Substring(split + 1).Trim();
                }
            }
            _stamp = File.GetLastWriteTimeUtc(ConfigFilePath);
            return values;
        }

        public static string ToText(object value)
        {
            switch (value)
            {
                case null: return "";
                case bool b: return b ? "true" : "false";
                case IFormattable f: return f.ToString(null, CultureInfo.InvariantCulture);
                default: return value.ToString();
            }
        }

        public static bool TryParse(string text, Type type, out object value)
        {
            try
            {
                // Only strings, enums and IConvertible types parse here, through
                // Convert.ChangeType with the invariant culture; BepInEx's TomlTypeConverter also
                // covers Unity types such as Color and Vector3.
                value = type == typeof(string) ? text
                    : type.IsEnum ? Enum.Parse(type, text, true)
                    : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception)
            {
                value = null;
                return false;
            }
        }
    }
}
