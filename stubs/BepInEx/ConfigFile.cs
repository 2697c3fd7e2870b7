// Stand-in for BepInEx's ConfigFile: binds entries to a plug-in's .cfg file ([section], key = value, # comments) and writes the file back.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public sealed record ConfigDefinition(string Section, string Key);

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting)
        {
            ChangedSetting = changedSetting;
        }

        public ConfigEntryBase ChangedSetting { get; }
    }

    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        private readonly Dictionary<ConfigDefinition, string> _orphans = new Dictionary<ConfigDefinition, string>();
        private bool _binding;

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath))
            {
                Read(File.ReadAllLines(configPath));
            }
            // This stub saves on init even when the file already exists. BepInEx saves on init
            // only when no file was found.
            if (saveOnInit)
            {
                Save();
            }
        }

        public string ConfigFilePath { get; }
        internal IEnumerable<ConfigEntryBase> Entries => _entries;
        public bool SaveOnConfigSet { get; set; } = true;

        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        internal static event Action<ConfigEntryBase> AnySettingChanged;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            ConfigDefinition definition = new ConfigDefinition(section, key);
            ConfigEntryBase existing = _entries.FirstOrDefault(e => e.Definition == definition);
            if (existing != null)
            {
                // Binding a key again with another type throws ArgumentException here. In BepInEx
                // the cast throws InvalidCastException.
                return existing as ConfigEntry<T>
                    ?? throw new ArgumentException("Setting " + section + "." + key + " is already bound as " + existing.SettingType.Name + ".");
            }

            ConfigEntry<T> entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription ?? ConfigDescription.Empty);
            _entries.Add(entry);
            // After a new bind, BepInEx saves whenever SaveOnConfigSet is on. This stub saves only
            // when no value was read for the key, and it ignores SaveOnConfigSet here.
            if (_orphans.Remove(definition, out string text))
            {
                _binding = true;
                entry.SetSerializedValue(text);
                _binding = false;
            }
            else
            {
                Save();
            }
            return entry;
        }

        public void Save()
        {
            string folder = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(folder))
            {
                Directory.CreateDirectory(folder);
            }

            StringBuilder sb = new StringBuilder();
            IEnumerable<string> sections = _entries.Select(e => e.Definition.Section)
                .Concat(_orphans.Keys.Select(d => d.Section))
                .Distinct()
                .OrderBy(s => s, StringComparer.Ordinal);
            foreach (string section in sections)
            {
                sb.Append('[').Append(section).AppendLine("]").AppendLine();
                foreach (ConfigEntryBase entry in _entries.Where(e => e.Definition.Section == section))
                {
                    entry.WriteTo(sb);
                }
                foreach (KeyValuePair<ConfigDefinition, string> orphan in _orphans.Where(o => o.Key.Section == section))
                {
                    sb.Append(orphan.Key.Key).Append(" = ").AppendLine(orphan.Value).AppendLine();
                }
            }
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }

        internal void OnSettingChanged(ConfigEntryBase entry)
        {
            if (_binding)
            {
                return;
            }
            if (SaveOnConfigSet)
            {
                Save();
            }
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
            AnySettingChanged?.Invoke(entry);
        }

        private void Read(string[] lines)
        {
            string section = "";
            foreach (string line in lines)
            {
                string text = line.Trim();
                if (text.Length == 0 || text.StartsWith('#'))
                {
                    continue;
                }
                if (text.StartsWith('[') && text.EndsWith(']'))
                {
                    section = text.Substring(1, text.Length - 2).Trim();
                    continue;
                }
                int eq = text.IndexOf('=');
                if (eq > 0)
                {
                    _orphans[new ConfigDefinition(section, text.Substring(0, eq).Trim())] = text.Substring(eq + 1).Trim();
                }
            }
        }
    }
}
