// Stand-in for the BepInEx loader: a config file of settings, kept on disk in the loader's text format.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    /// <summary>
    /// The settings bound in one file. The file is read when this is made and by Reload, and
    /// written on each Bind and each change of a value. Entries the file holds that nothing has
    /// bound (yet) are kept and written back, so a later Bind, or another version of the plug-in,
    /// still finds them.
    /// </summary>
    public class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
    {
        private readonly BepInPlugin _owner;
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        // Bound order, which is the order the file enumerates in.
        private readonly List<ConfigEntryBase> _bound = new List<ConfigEntryBase>();
        // Read from the file and not bound: definition → the text after " = ".
        private Dictionary<ConfigDefinition, string> _orphans = new Dictionary<ConfigDefinition, string>();

        public string ConfigFilePath { get; }

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null)
        {
        }

        /// <summary>With an owner, the file starts with a header that names the plug-in.</summary>
        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            _owner = ownerMetadata;
            if (File.Exists(ConfigFilePath))
                _orphans = ReadFile();
            else if (saveOnInit)
                Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        /// <summary>
        /// The entry for section and key, made with the value the file holds for it (brought into
        /// the acceptable values) or else the default. Binding it again returns the same entry.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var definition = new ConfigDefinition(section, key);
            if (_entries.TryGetValue(definition, out ConfigEntryBase existing))
            {
                if (existing is ConfigEntry<T> same)
                    return same;
                throw new InvalidOperationException($"The setting {definition} is already bound as {existing.SettingType.Name}, not {typeof(T).Name}.");
            }
            if (!ConfigText.Supports(typeof(T)))
                throw new ArgumentException($"A config file cannot hold a {typeof(T).Name} ({definition}).");
            AcceptableValueBase acceptable = configDescription?.AcceptableValues;
            if (acceptable != null && acceptable.ValueType != typeof(T))
                throw new ArgumentException($"The acceptable values of {definition} are {acceptable.ValueType.Name}, the setting is {typeof(T).Name}.");

            var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription ?? new ConfigDescription(""));
            if (_orphans.TryGetValue(definition, out string text))
            {
                _orphans.Remove(definition);
                if (ConfigText.TryRead(text, typeof(T), out object read))
                    entry.Apply(read);
            }
            _entries.Add(definition, entry);
            _bound.Add(entry);
            Save();
            return entry;
        }

        /// <summary>
        /// Reads the file again: each bound entry it holds takes that value, and SettingChanged is
        /// raised for each that changed, once all of them are set.
        /// </summary>
        public void Reload()
        {
            Dictionary<ConfigDefinition, string> values = File.Exists(ConfigFilePath)
                ? ReadFile()
                : new Dictionary<ConfigDefinition, string>();
            var changed = new List<ConfigEntryBase>();
            foreach (ConfigEntryBase entry in _bound)
            {
                if (!values.TryGetValue(entry.Definition, out string text))
                    continue;
                values.Remove(entry.Definition);
                if (ConfigText.TryRead(text, entry.SettingType, out object read) && entry.Apply(read))
                    changed.Add(entry);
            }
            _orphans = values;
            foreach (ConfigEntryBase entry in changed)
                entry.RaiseSettingChanged();
        }

        /// <summary>Writes every entry, bound and orphaned, sorted by section and then key.</summary>
        public void Save()
        {
            var text = new StringBuilder();
            if (_owner != null)
            {
                text.AppendLine($"## Settings file was created by plugin {_owner.Name} v{_owner.Version}");
                text.AppendLine($"## Plugin GUID: {_owner.GUID}");
                text.AppendLine();
            }

            IEnumerable<ConfigDefinition> all = _entries.Keys.Concat(_orphans.Keys);
            foreach (IGrouping<string, ConfigDefinition> section in all.GroupBy(d => d.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                text.AppendLine("[" + section.Key + "]");
                text.AppendLine();
                foreach (ConfigDefinition definition in section.OrderBy(d => d.Key, StringComparer.Ordinal))
                {
                    if (_entries.TryGetValue(definition, out ConfigEntryBase entry))
                    {
                        if (entry.Description.Description.Length > 0)
                            foreach (string line in entry.Description.Description.Split('\n'))
                                text.AppendLine("## " + line.TrimEnd('\r'));
                        text.AppendLine("# Setting type: " + entry.SettingType.Name);
                        text.AppendLine("# Default value: " + ConfigText.Write(entry.DefaultValue, entry.SettingType));
                        if (entry.Description.AcceptableValues != null)
                            text.AppendLine(entry.Description.AcceptableValues.ToDescriptionString());
                        text.AppendLine(definition.Key + " = " + entry.Text);
                    }
                    else
                        text.AppendLine(definition.Key + " = " + _orphans[definition]);
                    text.AppendLine();
                }
            }

            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString(), new UTF8Encoding(false));
        }

        /// <summary>Every "key = value" line under a "[section]" line; comments and anything else are skipped.</summary>
        private Dictionary<ConfigDefinition, string> ReadFile()
        {
            var values = new Dictionary<ConfigDefinition, string>();
            string section = null;
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                    continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int equals = line.IndexOf('=');
                if (section == null || equals < 0)
                    continue;
                try
                {
                    values[new ConfigDefinition(section, line.Substring(0, equals).Trim())] = line.Substring(equals + 1).Trim();
                }
                catch (ArgumentException)
                {
                    // A name no setting can have (an empty key, say) is left out.
                }
            }
            return values;
        }

        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator()
        {
            return _bound.Select(e => new KeyValuePair<ConfigDefinition, ConfigEntryBase>(e.Definition, e)).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
