// Stand-in for ServerSync: the registry of synced config entries. On a listen host the server's values are the local ones.
using System.Collections.Generic;
using BepInEx.Configuration;

namespace ServerSync
{
    public class SyncedConfigEntry<T>
    {
        public ConfigEntry<T> SourceConfig { get; }
        public bool SynchronizedConfig { get; set; } = true;
        public SyncedConfigEntry(ConfigEntry<T> sourceConfig) { SourceConfig = sourceConfig; }
    }

    public class ConfigSync
    {
        public static readonly List<ConfigSync> ConfigSyncs = new List<ConfigSync>();
        public readonly string Name;
        public string DisplayName;
        public string CurrentVersion;
        public string MinimumRequiredVersion;
        public bool ModRequired;
        public readonly List<ConfigEntryBase> SyncedEntries = new List<ConfigEntryBase>();
        public ConfigEntry<bool> LockingEntry;

        public ConfigSync(string name)
        {
            Name = name;
            ConfigSyncs.Add(this);
        }

        /// <summary>
        /// The real ServerSync AddConfigEntry also subscribes to the entry's changes and sends new
        /// values to connected peers; this stub only records the entry, so a changed value goes
        /// nowhere.
        /// </summary>
        public SyncedConfigEntry<T> AddConfigEntry<T>(ConfigEntry<T> configEntry)
        {
            SyncedEntries.Add(configEntry);
            return new SyncedConfigEntry<T>(configEntry);
        }

        public void AddLockingConfigEntry(ConfigEntry<bool> lockingConfig) => LockingEntry = lockingConfig;
    }
}
