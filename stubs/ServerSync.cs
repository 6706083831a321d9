// Stand-in for ServerSync, the library that syncs settings from the game's server. There is no server here:
// ConfigSync only keeps the version, the locking entry and the entries that it is given.
using System.Collections.Generic;
using BepInEx.Configuration;

namespace ServerSync
{
    public sealed class ConfigSync
    {
        public readonly string Name;
        public string DisplayName, CurrentVersion, MinimumRequiredVersion;
        public ConfigEntryBase LockingConfig;
        public readonly List<OwnConfigEntryBase> Entries = new List<OwnConfigEntryBase>();
        public ConfigSync(string name) => Name = name;
        public void AddLockingConfigEntry<T>(ConfigEntry<T> lockingConfig) => LockingConfig = lockingConfig;
        public OwnConfigEntryBase AddConfigEntry<T>(ConfigEntry<T> configEntry)
        {
            var entry = new OwnConfigEntryBase { BaseConfig = configEntry };
            Entries.Add(entry);
            return entry;
        }
    }

    public sealed class OwnConfigEntryBase
    {
        public ConfigEntryBase BaseConfig;
        public bool SynchronizedConfig;
    }
}
