// Stand-in for BepInEx's configuration: Bind, ConfigEntry<T>, descriptions, value ranges.
// The file is plain text: "[Section]" headers, "## description" lines, "Key = value" lines.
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
        readonly Dictionary<(string, string), string> _loaded = new Dictionary<(string, string), string>();
        readonly Dictionary<(string, string), ConfigEntryBase> _entries = new Dictionary<(string, string), ConfigEntryBase>();
        public string ConfigFilePath { get; }

        // Reads the file if it exists; values of keys not bound yet are kept and written back.
        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            if (File.Exists(ConfigFilePath))
            {
                string section = "";
                foreach (string raw in File.ReadAllLines(ConfigFilePath))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line[0] == '#') continue;
                    if (line[0] == '[' && line[^1] == ']') { section = line[1..^1].Trim(); continue; }
                    int eq = line.IndexOf('=');
                    if (eq > 0) _loaded[(section, line[..eq].Trim())] = line[(eq + 1)..].Trim();
                }
            }
            if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>
        /// BepInEx throws ArgumentException when the section or key holds characters it does not
        /// allow, such as '=', '[', ']' or a quote; this stub accepts any text.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            if (_entries.TryGetValue((section, key), out var old)) return (ConfigEntry<T>)old;
            var e = new ConfigEntry<T>(this, section, key, defaultValue, configDescription ?? new ConfigDescription(""));
            if (_loaded.TryGetValue((section, key), out string text) && ConfigEntryBase.TryParse(text, typeof(T), out object v))
                e.Init((T)v);
            _entries[(section, key)] = e;
            Save();
            return e;
        }

        public void Save()
        {
            var sb = new StringBuilder();
            var keys = _entries.Keys.Concat(_loaded.Keys).Distinct().OrderBy(k => k.Item1, StringComparer.Ordinal).ThenBy(k => k.Item2, StringComparer.Ordinal);
            string section = null;
            foreach (var k in keys)
            {
                if (k.Item1 != section) sb.Append(section == null ? "" : "\n").Append('[').Append(k.Item1).Append("]\n");
                section = k.Item1;
                if (_entries.TryGetValue(k, out var e))
                {
                    sb.Append('\n');
                    foreach (string d in e.Description.Description.Split('\n'))
                        if (d.Trim().Length > 0) sb.Append("## ").Append(d.Trim()).Append('\n');
                    // Unlike BepInEx, which writes a "# Setting type:" line naming the value's
                    // type before the default value, this stub writes no type line.
                    sb.Append("# Default value: ").Append(ConfigEntryBase.Write(e.DefaultValue)).Append('\n');
                    if (e.Description.AcceptableValues != null) sb.Append(e.Description.AcceptableValues.ToDescriptionString()).Append('\n');
                    sb.Append(k.Item2).Append(" = ").Append(ConfigEntryBase.Write(e.BoxedValue)).Append('\n');
                }
                else sb.Append(k.Item2).Append(" = ").Append(_loaded[k]).Append('\n');
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public object DefaultValue { get; }
        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; }

        /// <summary>
        /// BepInEx rejects an AcceptableValues whose value type does not fit the entry's type; this
        /// stub makes no such check.
        /// </summary>
        protected ConfigEntryBase(ConfigFile file, string section, string key, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file; Section = section; Key = key; DefaultValue = defaultValue; Description = description;
        }

        protected object Clamp(object v) => Description.AcceptableValues == null ? v : Description.AcceptableValues.Clamp(v);

        internal static string Write(object v)
            => v is bool b ? (b ? "true" : "false") : Convert.ToString(v, CultureInfo.InvariantCulture);

        // bool, numbers (invariant culture), strings and enums by name; false when unparsable.
        internal static bool TryParse(string s, Type t, out object v)
        {
            try { v = t.IsEnum ? Enum.Parse(t, s, true) : Convert.ChangeType(s, t, CultureInfo.InvariantCulture); return true; }
            catch (Exception) { v = null; return false; }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
            : base(file, section, key, defaultValue, description) => _value = (T)Clamp(defaultValue);

        internal void Init(T v) => _value = (T)Clamp(v);

        // A set value is clamped into the range; a change saves the file.
        public T Value
        {
            get => _value;
            set
            {
                value = (T)Clamp(value);
                if (Equals(_value, value)) return;
                _value = value;
                ConfigFile.Save();
            }
        }

        public override object BoxedValue => Value;
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
        /// <summary>
        /// A null description becomes "" in this stub, unlike BepInEx, which throws
        /// ArgumentNullException.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? ""; AcceptableValues = acceptableValues; Tags = tags;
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
        /// <summary>
        /// This stub accepts a minimum that is not below the maximum, and null bounds; BepInEx
        /// throws ArgumentException when minValue is not lower than maxValue, and
        /// ArgumentNullException for a null bound.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        public override string ToDescriptionString()
            => $"# Acceptable value range: From {ConfigEntryBase.Write(MinValue)} to {ConfigEntryBase.Write(MaxValue)}";
    }
}
