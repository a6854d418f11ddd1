// Stand-in for the host's BepInEx configuration file: only what src/ calls, in BepInEx's plain .cfg format.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Logging;

namespace BepInEx.Configuration
{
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
        private static readonly ManualLogSource s_log = new ManualLogSource("BepInEx");

        private readonly object m_ioLock = new object();
        // Bound entries in bind order, and file values no code has bound yet (kept when saving).
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> m_entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly List<ConfigDefinition> m_order = new List<ConfigDefinition>();
        private readonly Dictionary<ConfigDefinition, string> m_orphans = new Dictionary<ConfigDefinition, string>();
        private readonly BepInPlugin m_owner;
        private bool m_loading;
        private bool m_binding;

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null)
        {
        }

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = configPath ?? throw new ArgumentNullException(nameof(configPath));
            m_owner = ownerMetadata;
            if (File.Exists(ConfigFilePath))
                Reload();
            else if (saveOnInit)
                Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) =>
            Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!ValueText.CanConvert(typeof(T)))
                throw new ArgumentException("Type " + typeof(T) + " is not supported by the config system.");
            lock (m_ioLock)
            {
                // Binding a key again as another type throws InvalidOperationException here;
                // BepInEx casts the existing entry instead and fails with InvalidCastException.
                if (m_entries.TryGetValue(configDefinition, out ConfigEntryBase existing))
                    return existing as ConfigEntry<T>
                        ?? throw new InvalidOperationException("The setting " + configDefinition + " is already bound as " + existing.SettingType);

                ConfigEntry<T> entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
                m_entries[configDefinition] = entry;
                m_order.Add(configDefinition);
                if (m_orphans.TryGetValue(configDefinition, out string text))
                {
                    m_orphans.Remove(configDefinition);
                    m_binding = true;
                    try { Load(entry, text); } finally { m_binding = false; }
                }
                if (SaveOnConfigSet)
                    Save();
                return entry;
            }
        }

        /// <summary>
        /// BepInEx raises a ConfigReloaded event after reading the file; this stub has no such
        /// event.
        /// </summary>
        public void Reload()
        {
            lock (m_ioLock)
            {
                m_orphans.Clear();
                string section = "";
                foreach (string raw in File.ReadAllLines(ConfigFilePath))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#"))
                        continue;
                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        section = line.Substring(1, line.Length - 2);
                        continue;
                    }
                    int eq = line.IndexOf('=');
                    if (eq < 0)
                        continue;
                    ConfigDefinition def = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                    string text = line.Substring(eq + 1).Trim();
                    if (m_entries.TryGetValue(def, out ConfigEntryBase entry))
                        Load(entry, text);
                    else
                        m_orphans[def] = text;
                }
            }
        }

        public void Save()
        {
            lock (m_ioLock)
            {
                string dir = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(dir))
                    Directory.CreateDirectory(dir);

                StringBuilder sb = new StringBuilder();
                if (m_owner != null)
                {
                    sb.AppendLine("## Settings file was created by plugin " + m_owner.Name + " v" + m_owner.Version);
                    sb.AppendLine("## Plugin GUID: " + m_owner.GUID);
                    sb.AppendLine();
                }

                IEnumerable<string> sections = m_order.Select(d => d.Section).Concat(m_orphans.Keys.Select(d => d.Section))
                    .Distinct().OrderBy(s => s, StringComparer.Ordinal);
                foreach (string section in sections)
                {
                    sb.AppendLine("[" + section + "]");
                    foreach (ConfigDefinition def in m_order.Where(d => d.Section == section))
                    {
                        ConfigEntryBase entry = m_entries[def];
                        sb.AppendLine();
                        if (entry.Description.Description.Length > 0)
                            foreach (string line in entry.Description.Description.Split('\n'))
                                sb.AppendLine("## " + line.TrimEnd('\r'));
                        sb.AppendLine("# Setting type: " + entry.SettingType.Name);
                        sb.AppendLine("# Default value: " + ValueText.ToText(entry.DefaultValue, entry.SettingType));
                        if (entry.Description.AcceptableValues != null)
                            sb.AppendLine(entry.Description.AcceptableValues.ToDescriptionString());
                        else if (entry.SettingType.IsEnum)
                            sb.AppendLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(entry.SettingType)));
                        sb.AppendLine(def.Key + " = " + entry.GetSerializedValue());
                    }
                    foreach (KeyValuePair<ConfigDefinition, string> orphan in m_orphans.Where(o => o.Key.Section == section))
                    {
                        sb.AppendLine();
                        sb.AppendLine(orphan.Key.Key + " = " + orphan.Value);
                    }
                    sb.AppendLine();
                }
                File.WriteAllText(ConfigFilePath, sb.ToString(), new UTF8Encoding(false));
            }
        }

        internal void OnSettingChanged(object sender, ConfigEntryBase changed)
        {
            if (!m_binding)
                SettingChanged?.Invoke(sender, new SettingChangedEventArgs(changed));
            if (SaveOnConfigSet && !m_loading)
                Save();
        }

        // Sets a bound entry from its text in the file, without saving back; a bad value keeps the current one.
        private void Load(ConfigEntryBase entry, string text)
        {
            m_loading = true;
            try
            {
                entry.SetSerializedValue(text);
            }
            catch (Exception e)
            {
                s_log.LogWarning("Config value of setting \"" + entry.Definition + "\" could not be parsed and will be ignored: " + e.Message);
            }
            finally
            {
                m_loading = false;
            }
        }
    }
}
