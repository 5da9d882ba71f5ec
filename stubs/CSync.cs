// Stand-in for CSync: a small working replacement of the synced config that the plugin derives
// from. The network is not rebuilt: ConfigManager.SyncToPlayer stands for the host sending its
// synced entries to a player who joins.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using CSync.Lib;

namespace CSync.Lib
{
    public class SyncedConfig2<T> where T : SyncedConfig2<T>
    {
        public SyncedConfig2(string guid)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class SyncedEntryFieldAttribute : Attribute
    {
    }

    public abstract class SyncedEntryBase
    {
        internal abstract void TakeHostValue(SyncedEntryBase host);
    }

    /// <summary>
    /// Value is the bound entry's value, or the host's once the host's config was synced to this one.
    /// </summary>
    public class SyncedEntry<T> : SyncedEntryBase
    {
        private bool synced;
        private T hostValue;

        public SyncedEntry(ConfigEntry<T> entry)
        {
            Entry = entry;
        }

        public ConfigEntry<T> Entry { get; }
        public T Value => synced ? hostValue : Entry.Value;

        internal override void TakeHostValue(SyncedEntryBase host)
        {
            hostValue = ((SyncedEntry<T>)host).Value;
            synced = true;
        }
    }

    public static class ConfigManager
    {
        private static readonly Dictionary<object, List<SyncedEntryBase>> registered = new();

        /// <summary>
        /// Records the config's synced entries: its fields marked [SyncedEntryField].
        /// </summary>
        public static void Register<T>(T config) where T : SyncedConfig2<T>
        {
            registered[config] = typeof(T).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Where(field => field.IsDefined(typeof(SyncedEntryFieldAttribute)))
                .Select(field => (SyncedEntryBase)field.GetValue(config))
                .ToList();
        }

        /// <summary>
        /// Gives the player's synced entries the host's values, as the host does when a player joins.
        /// </summary>
        public static void SyncToPlayer<T>(T host, T player) where T : SyncedConfig2<T>
        {
            var hostEntries = registered[host];
            var playerEntries = registered[player];
            for (var i = 0; i < hostEntries.Count; i++)
                playerEntries[i].TakeHostValue(hostEntries[i]);
        }
    }
}

namespace CSync.Extensions
{
    public static class SyncedBindingExtensions
    {
        public static SyncedEntry<T> BindSyncedEntry<T>(this ConfigFile cfg, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            => new(cfg.Bind(definition, defaultValue, description));
    }
}
