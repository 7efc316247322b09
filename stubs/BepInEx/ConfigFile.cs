// Stand-in for BepInEx.Configuration.ConfigFile: binds typed settings and reads/writes the plugin's .cfg file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Logging;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        internal static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        private readonly object _lock = new object();
        private bool _suspendSave;

        public ConfigFile(string configPath, bool saveOnInit)
        {
            if (configPath == null) throw new ArgumentNullException(nameof(configPath));
            ConfigFilePath = Path.GetFullPath(configPath);
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }

        /// <summary>When true, binding a setting or changing a value writes the file immediately.</summary>
        public bool SaveOnConfigSet { get; set; } = true;

        /// <summary>Bound settings.</summary>
        protected Dictionary<ConfigDefinition, ConfigEntryBase> Entries { get; } = new Dictionary<ConfigDefinition, ConfigEntryBase>();

        /// <summary>Values read from the file for settings nobody has bound yet (raw text).</summary>
        public Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigEntryBase this[ConfigDefinition key]
        {
            get { lock (_lock) return Entries[key]; }
        }

        public ConfigEntryBase this[string section, string key] => this[new ConfigDefinition(section, key)];

        public bool ContainsKey(ConfigDefinition key)
        {
            lock (_lock) return Entries.ContainsKey(key);
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description ?? ""));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description = null) =>
            Bind(new ConfigDefinition(section, key), defaultValue, description);

        public ConfigEntry<T> Bind<T>(ConfigDefinition definition, T defaultValue, ConfigDescription description = null)
        {
            if (definition == null) throw new ArgumentNullException(nameof(definition));
            if (!TomlTypeConverter.CanConvert(typeof(T)))
                throw new ArgumentException("Type " + typeof(T) + " is not supported by the config system.", nameof(T));

            lock (_lock)
            {
                if (Entries.TryGetValue(definition, out ConfigEntryBase existing))
                {
                    if (existing is ConfigEntry<T> same) return same;
                    throw new InvalidOperationException("Setting " + definition + " is already bound with type " +
                        existing.SettingType.Name + ", not " + typeof(T).Name + ".");
                }

                var entry = new ConfigEntry<T>(this, definition, defaultValue, description);
                if (OrphanedEntries.TryGetValue(definition, out string saved))
                {
                    // Loads the saved text without change events; BepInEx applies it through
                    // SetSerializedValue, which raises the file's SettingChanged.
                    entry.LoadSerializedValue(saved);
                    OrphanedEntries.Remove(definition);
                }
                Entries[definition] = entry;
                if (SaveOnConfigSet) Save();
                return entry;
            }
        }

        /// <summary>Forgets a setting (bound or orphaned); it is left out of the file from the next Save on.</summary>
        public bool Remove(ConfigDefinition key)
        {
            if (key == null) return false;
            lock (_lock)
            {
                bool removedEntry = Entries.Remove(key);
                bool removedOrphan = OrphanedEntries.Remove(key);
                return removedEntry || removedOrphan;
            }
        }

        /// <summary>Re-reads the file: bound settings take the file's values, unknown keys become orphans.</summary>
        public void Reload()
        {
            // No ConfigReloaded event follows the re-read, unlike BepInEx; only settings whose
            // value actually changes raise their change events.
            lock (_lock)
            {
                bool wasSuspended = _suspendSave;
                _suspendSave = true;
                try
                {
                    OrphanedEntries.Clear();
                    if (File.Exists(ConfigFilePath))
                    {
                        string section = "";
                        foreach (string rawLine in File.ReadAllLines(ConfigFilePath))
                        {
                            string line = rawLine.Trim();
                            if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;
                            if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                            {
                                section = line.Substring(1, line.Length - 2).Trim();
                                continue;
                            }
                            int equals = line.IndexOf('=');
                            if (equals < 0) continue;
                            string key = line.Substring(0, equals).Trim();
                            string value = line.Substring(equals + 1).Trim();
                            ConfigDefinition definition;
                            try { definition = new ConfigDefinition(section, key); }
                            catch (ArgumentException) { continue; }

                            if (Entries.TryGetValue(definition, out ConfigEntryBase entry)) entry.SetSerializedValue(value);
                            else OrphanedEntries[definition] = value;
                        }
                    }
                }
                finally
                {
                    _suspendSave = wasSuspended;
                }
            }
        }

        /// <summary>Writes all bound settings (with descriptions) and all orphaned values, grouped by sorted section.</summary>
        public void Save()
        {
            lock (_lock)
            {
                var sections = new SortedDictionary<string, List<string>>(StringComparer.Ordinal);
                List<string> SectionBlocks(string name)
                {
                    if (!sections.TryGetValue(name, out List<string> blocks)) sections[name] = blocks = new List<string>();
                    return blocks;
                }

                foreach (ConfigEntryBase entry in Entries.Values)
                    SectionBlocks(entry.Definition.Section).Add(DescribeEntry(entry));
                foreach (KeyValuePair<ConfigDefinition, string> orphan in OrphanedEntries)
                    SectionBlocks(orphan.Key.Section).Add(orphan.Key.Key + " = " + orphan.Value + "\n");

                // No header naming the owning plugin and its GUID is written, unlike BepInEx,
                // since this stub keeps no owner metadata.
                var text = new StringBuilder();
                foreach (KeyValuePair<string, List<string>> section in sections)
                {
                    text.Append('[').Append(section.Key).Append("]\n");
                    foreach (string block in section.Value) text.Append('\n').Append(block);
                    text.Append('\n');
                }

                string directory = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
                File.WriteAllText(ConfigFilePath, text.ToString(), new UTF8Encoding(false));
            }
        }

        private static string DescribeEntry(ConfigEntryBase entry)
        {
            var text = new StringBuilder();
            string description = entry.Description.Description;
            if (!string.IsNullOrEmpty(description))
            {
                foreach (string line in description.Replace("\r\n", "\n").Split('\n'))
                    text.Append("## ").Append(line).Append('\n');
            }
            text.Append("# Setting type: ").Append(entry.SettingType.Name).Append('\n');
            text.Append("# Default value: ").Append(TomlTypeConverter.ConvertToString(entry.DefaultValue, entry.SettingType)).Append('\n');
            // Only enum names are listed; BepInEx also prints acceptable ranges or lists from the
            // description and a note for flag enums.
            if (entry.SettingType.IsEnum)
                text.Append("# Acceptable values: ").Append(string.Join(", ", Enum.GetNames(entry.SettingType))).Append('\n');
            text.Append(entry.Definition.Key).Append(" = ").Append(entry.GetSerializedValue()).Append('\n');
            return text.ToString();
        }

        internal void OnEntryChanged(ConfigEntryBase entry)
        {
            if (SaveOnConfigSet && !_suspendSave) Save();
        }

        internal void RaiseSettingChanged(ConfigEntryBase entry) =>
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
    }
}
