/*
 * Declares the plugin's BepInEx settings and registers most of them with a ServerSync ConfigSync,
 * so the server's values apply to clients. Init must run first, because it stores the ConfigFile
 * that the shorter Synced and Local helpers bind into. Every Synced overload funnels into the
 * ConfigDescription form. That form appends a server tag to the description, keeps any value
 * range, and marks the entry synchronised. DebugLogging and Local entries are bound without
 * ServerSync and stay per machine.
 */
using BepInEx.Configuration;
using ServerSync;

namespace CalneVio
{
    internal static class RunicConfig
    {
        /// <summary>
        /// ModRequired together with MinimumRequiredVersion makes ServerSync expect this plugin, at
        /// no lower version, on connecting peers.
        /// </summary>
        internal static readonly ConfigSync Sync = new ConfigSync(Plugin.Guid)
        {
            DisplayName = Plugin.Name,
            CurrentVersion = "0.3.0",
            MinimumRequiredVersion = "0.3.0",
            ModRequired = true
        };

        internal static ConfigEntry<bool> LockConfiguration;
        internal static ConfigEntry<float> CooldownMultiplier;
        internal static ConfigEntry<int> ChargeHitsToBurst;
        internal static ConfigEntry<bool> DebugLogging;
        internal static ConfigEntry<float> CastVoidWindow;
        internal static ConfigEntry<float> InscribeStationRange;
        internal static ConfigEntry<float> ReportedXpPerMinute;
        internal static ConfigEntry<int> TabletLearnsPerMinute;

        /// <summary>
        /// Set by Init. The Synced and Local overloads without a ConfigFile parameter need Init to
        /// have run first.
        /// </summary>
        internal static ConfigFile File;

        internal static void Init(ConfigFile config)
        {
            File = config;

            LockConfiguration = Synced(config, "0 - Server Sync", "Lock Configuration", true,
                "When on, the server's values override every client's. Only the server can change it.");
            // Makes this entry the lock switch that decides whether synced values are enforced.
            Sync.AddLockingConfigEntry(LockConfiguration);

            // AcceptableValueRange makes BepInEx clamp this value to between 0.1 and 5.
            CooldownMultiplier = Synced(config, "1 - Spells", "Cooldown Multiplier", 1f,
                new ConfigDescription("Scales every spell cooldown. 0.5 = half as long.",
                    new AcceptableValueRange<float>(0.1f, 5f)));

            ChargeHitsToBurst = Synced(config, "2 - Inscriptions", "Charge Hits To Burst", 5,
                new ConfigDescription("Hits with an inscribed item needed to fill Runic Charge and fire the rune's burst.",
                    new AcceptableValueRange<int>(1, 50)));

            // Bound directly rather than through Synced, so each machine keeps its own value.
            DebugLogging = config.Bind("3 - Client", "Debug Logging", false,
                "Extra log lines for troubleshooting. Local only.");

            CastVoidWindow = Synced(config, "4 - Authority", "Cast Void Window", 5f,
                new ConfigDescription("Seconds after the server approves a cast during which the caster may void it (the spell found no target) and get the cooldown back. Cast XP is granted only once this window has passed.",
                    new AcceptableValueRange<float>(1f, 15f)));

            InscribeStationRange = Synced(config, "4 - Authority", "Inscribe Station Range", 6f,
                new ConfigDescription("Metres from the player to a Runic station for the server to approve an inscription.",
                    new AcceptableValueRange<float>(2f, 20f)));

            // The range allows 0, which lets the server accept no reported XP at all.
            ReportedXpPerMinute = Synced(config, "4 - Authority", "Reported XP Per Minute", 6f,
                new ConfigDescription("Most aett skill XP per aett per minute the server accepts from client reports (inscription bursts, spell hits). Casting and learning XP are granted by the server and not capped by this.",
                    new AcceptableValueRange<float>(0f, 100f)));

            TabletLearnsPerMinute = Synced(config, "4 - Authority", "Tablet Learns Per Minute", 6,
                new ConfigDescription("Most tablet-learn requests per player per minute the server accepts (each one is logged).",
                    new AcceptableValueRange<int>(1, 60)));
        }

        /// <summary>
        /// Same as the ConfigFile overload but binds into File, for callers without the ConfigFile.
        /// </summary>
        internal static ConfigEntry<T> Synced<T>(string section, string key, T value, string description)
        {
            return Synced(File, section, key, value, description);
        }

        internal static ConfigEntry<T> Local<T>(string section, string key, T value, string description)
        {
            return File.Bind(section, key, value, description);
        }

        internal static void LogDebug(string message)
        {
            // The null check keeps calls made before Init silent instead of failing.
            if (DebugLogging != null && DebugLogging.Value)
                Plugin.Log.LogInfo(message);
        }

        internal static ConfigEntry<T> Synced<T>(ConfigFile config, string section, string key, T value, string description)
        {
            // A plain text description carries no value range or tags.
            return Synced(config, section, key, value, new ConfigDescription(description, null));
        }

        internal static ConfigEntry<T> Synced<T>(ConfigFile config, string section, string key, T value, ConfigDescription description)
        {
            // A new description is built because the text gains a tag, for example "Scales every
            // spell cooldown. 0.5 = half as long. [Synced with server]". The range and tags of the
            // original description are kept.
            ConfigEntry<T> entry = config.Bind(section, key, value,
                new ConfigDescription(description.Description + " [Synced with server]",
                    description.AcceptableValues, description.Tags));
            // The entry is registered and flagged so that ServerSync sends its value from the
            // server.
            Sync.AddConfigEntry(entry).SynchronizedConfig = true;
            return entry;
        }
    }
}
