// Stand-in for the host's BepInEx.Configuration (not the real BepInEx): a .cfg file of sections and
// "Key = Value" lines, read when bound and written back with every new entry.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        public string Section { get; internal set; }
        public string Key { get; internal set; }
        public string Description { get; internal set; }
        public object DefaultValue { get; internal set; }
        public abstract object BoxedValue { get; set; }
        public Type SettingType { get; internal set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;
        internal ConfigFile File;

        public T Value
        {
            get => _value;
            set { _value = value; File?.Save(); }
        }

        public override object BoxedValue { get => _value; set => Value = (T)value; }
    }

    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> _entries = new();
        private readonly Dictionary<string, string> _read = new();

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; }

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            SaveOnConfigSet = saveOnInit;
            if (!System.IO.File.Exists(configPath)) return;
            string section = "";
            foreach (var raw in System.IO.File.ReadAllLines(configPath))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (line.Length > 0 && !line.StartsWith("#") && line.Contains('='))
                {
                    int eq = line.IndexOf('=');
                    _read[section + "." + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            // This stub reuses an entry only if its type matches, so binding the same section and
            // key with another type adds a second entry. BepInEx throws in that case.
            var existing = _entries.OfType<ConfigEntry<T>>().FirstOrDefault(e => e.Section == section && e.Key == key);
            if (existing != null) return existing;
            var entry = new ConfigEntry<T>
            {
                Section = section, Key = key, Description = description, DefaultValue = defaultValue,
                SettingType = typeof(T),
            };
            entry.BoxedValue = _read.TryGetValue(section + "." + key, out var text) ? Parse(text, defaultValue) : defaultValue;
            entry.File = this;
            _entries.Add(entry);
            Save();
            return entry;
        }

        private static object Parse<T>(string text, T fallback)
        {
            try
            {
                if (typeof(T).IsEnum) return Enum.Parse(typeof(T), text, true);
                return Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            }
            catch (Exception) { return fallback; }
        }

        /// <summary>Writes every bound entry, grouped by section.</summary>
        public void Save()
        {
            // In this stub, an explicit Save writes nothing when SaveOnConfigSet is false. In
            // BepInEx, Save always writes the file.
            if (!SaveOnConfigSet) return;
            var dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            var w = new StringWriter(CultureInfo.InvariantCulture);
            foreach (var group in _entries.GroupBy(e => e.Section))
            {
                w.WriteLine("[" + group.Key + "]");
                w.WriteLine();
                foreach (var e in group)
                {
                    if (!string.IsNullOrEmpty(e.Description)) w.WriteLine("## " + e.Description.Replace("\n", "\n## "));
                    w.WriteLine("# Setting type: " + e.SettingType.Name);
                    w.WriteLine("# Default value: " + Format(e.DefaultValue));
                    w.WriteLine(e.Key + " = " + Format(e.BoxedValue));
                    w.WriteLine();
                }
            }
            System.IO.File.WriteAllText(ConfigFilePath, w.ToString());
        }

        private static string Format(object value) => Convert.ToString(value, CultureInfo.InvariantCulture);
    }
}
