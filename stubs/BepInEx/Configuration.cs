// Stand-in for BepInEx's config file and entries (a plain .cfg text file); not BepInEx.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace BepInEx.Configuration
{
    // File layout: "[Section]" headers; per entry "## description" lines, "# Setting type" and
    // "# Default value" comments, then "Key = value" (invariant culture). '#' lines are ignored on read.
    public class ConfigFile
    {
        readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        // Values read from the file; kept (and written back) until an entry is bound to them.
        readonly Dictionary<(string, string), string> saved = new Dictionary<(string, string), string>();

        public string ConfigFilePath { get; }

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
                    if (line[0] == '[' && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                    int eq = line.IndexOf('=');
                    if (eq > 0) saved[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
                }
            }
            if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description = null)
        {
            var existing = entries.FirstOrDefault(e => e.Section == section && e.Key == key);
            if (existing != null) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
            if (saved.TryGetValue((section, key), out string text))
            {
                try { entry.value = (T)Parse(text, typeof(T)); }
                catch (Exception e) when (e is FormatException || e is OverflowException || e is ArgumentException || e is InvalidCastException) { } // unreadable: the default stays
            }
            entries.Add(entry);
            Save();
            return entry;
        }

        public void Save()
        {
            // No header is written here, whereas BepInEx starts the file with lines naming the
            // owning plug-in and its GUID.
            var sb = new StringBuilder();
            var sections = entries.Select(e => e.Section).Concat(saved.Keys.Select(k => k.Item1)).Distinct();
            foreach (string section in sections)
            {
                sb.Append('[').Append(section).Append("]\n");
                foreach (var e in entries.Where(x => x.Section == section))
                {
                    sb.Append('\n');
                    foreach (string d in (e.Description ?? "").Split('\n'))
                        if (d.Trim().Length > 0) sb.Append("## ").Append(d.TrimEnd('\r')).Append('\n');
                    sb.Append("# Setting type: ").Append(e.SettingType.Name).Append('\n');
                    sb.Append("# Default value: ").Append(Format(e.DefaultBoxed)).Append('\n');
                    sb.Append(e.Key).Append(" = ").Append(Format(e.Boxed)).Append('\n');
                }
                foreach (var kv in saved.Where(kv => kv.Key.Item1 == section && !entries.Any(x => x.Section == section && x.Key == kv.Key.Item2)))
                    sb.Append('\n').Append(kv.Key.Item2).Append(" = ").Append(kv.Value).Append('\n');
                sb.Append('\n');
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }

        static string Format(object v) => v is bool b ? (b ? "true" : "false") : Convert.ToString(v, CultureInfo.InvariantCulture);

        static object Parse(string s, Type t) => t.IsEnum ? Enum.Parse(t, s, true) : Convert.ChangeType(s, t, CultureInfo.InvariantCulture);
    }

    public abstract class ConfigEntryBase
    {
        internal ConfigEntryBase(ConfigFile owner, string section, string key, string description)
        {
            Owner = owner; Section = section; Key = key; Description = description;
        }
        internal readonly ConfigFile Owner;
        internal readonly string Section, Key, Description;
        internal abstract object Boxed { get; }
        internal abstract object DefaultBoxed { get; }
        internal abstract Type SettingType { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        internal T value;
        readonly T defaultValue;

        internal ConfigEntry(ConfigFile owner, string section, string key, T defaultValue, string description)
            : base(owner, section, key, description)
        {
            value = this.defaultValue = defaultValue;
        }

        public T Value
        {
            get => value;
            // Setting a value here only stores it and rewrites the file. BepInEx also clamps it to
            // the entry's acceptable values and raises SettingChanged.
            set { this.value = value; Owner.Save(); }
        }

        internal override object Boxed => value;
        internal override object DefaultBoxed => defaultValue;
        internal override Type SettingType => typeof(T);
    }

    // The plug-in only reads a shortcut; nothing makes one, so it is always the empty default.
    public struct KeyboardShortcut
    {
        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers => Array.Empty<KeyCode>();
    }
}
