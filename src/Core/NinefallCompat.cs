using System;
using System.Reflection;
using BepInEx.Bootstrap;

namespace CalneVio.Core
{
    /// <summary>
    /// The seam between Runic and Ninefall. Runic's rules that depend on Ninefall's realm tiers and realm bosses
    /// ask this one place. Off the supported Ninefall API's terms - the Ninefall plugin absent, its API version not
    /// the supported one, or a member missing - every rule here answers 0, and Runic behaves exactly as it did
    /// before Ninefall existed. The API is reached by reflection, so Runic never hard-depends on Ninefall.
    /// </summary>
    public static class NinefallCompat
    {
        public const string PluginGuid = "weldevex.ninefall.core";
        public const int SupportedApi = 1;

        // The type the supported API lives in, bound by name, never by a compile reference.
        internal const string ApiTypeName = "Ninefall.Core.NinefallApi, Ninefall.Core";

        private static bool? _installed;
        private static bool _linkTried;
        private static Func<Heightmap.Biome, int> _realmTier;
        private static Func<int, int> _bossTierByHash;

        /// <summary>True when the Ninefall plugin is loaded. Cheap - re-read only until the game is up.</summary>
        public static bool Installed
        {
            get
            {
                if (_installed.HasValue)
                {
                    return _installed.Value;
                }

                // Before the game is up the answer is not cached, so a plugin that loads later in
                // chainloading is still seen.
                bool found = Chainloader.PluginInfos != null && Chainloader.PluginInfos.ContainsKey(PluginGuid);
                // Cached only once the game is up: chainloading is over, so a miss is final.
                if (ZNet.instance != null || ObjectDB.instance != null)
                {
                    _installed = found;
                }

                return found;
            }
        }

        /// <summary>True once the API's delegates are bound.</summary>
        public static bool Linked => _realmTier != null && _bossTierByHash != null;

        /// <summary>The realm tier of a biome, or 0 when Ninefall is off its terms or gives none.</summary>
        public static int RealmTier(Heightmap.Biome biome)
        {
            if (!Installed)
            {
                return 0;
            }

            EnsureLinked();
            try
            {
                // An unlinked delegate answers 0.
                return _realmTier?.Invoke(biome) ?? 0;
            }
            catch
            {
                return 0; // a failing partner call counts as no tier, not a Runic fault
            }
        }

        /// <summary>The tier of a Ninefall boss by its prefab hash. 0 when Ninefall is off its terms
        /// or the prefab is unknown.</summary>
        public static int BossTierByHash(int prefabHash)
        {
            if (!Installed)
            {
                return 0;
            }

            EnsureLinked();
            try
            {
                return _bossTierByHash?.Invoke(prefabHash) ?? 0;
            }
            catch
            {
                return 0;
            }
        }

        private static void EnsureLinked()
        {
            // Linking is attempted once per session. A failed link stays off until restart.
            if (_linkTried)
            {
                return;
            }

            // Wait until the game is up rather than linking during chainloading.
            if (ZNet.instance == null && ObjectDB.instance == null)
            {
                return;
            }

            // This is set before Link runs, so a link that throws is never retried.
            _linkTried = true;
            if (Link(FindApiType(), out _realmTier, out _bossTierByHash))
            {
                Plugin.Log.LogInfo($"Runic: linked to Ninefall's API v{SupportedApi} (realm tiers and realm bosses).");
            }
        }

        private static Type FindApiType()
        {
            try
            {
                // The assembly-qualified name resolves only if that assembly is already findable.
                // Otherwise the type is looked up in the loaded plugin's own assembly.
                Type t = Type.GetType(ApiTypeName, throwOnError: false);
                if (t != null)
                {
                    return t;
                }

                if (Chainloader.PluginInfos != null && Chainloader.PluginInfos.TryGetValue(PluginGuid, out var info) && info.Instance != null)
                {
                    return info.Instance.GetType().Assembly.GetType("Ninefall.Core.NinefallApi", false);
                }
            }
            catch
            {
            }

            return null;
        }

        // What the API type offers, bound once or not at all - a missing piece must turn the whole link off,
        // never leave a half-linked build guessing vanilla for what the API could have answered.
        internal static bool Link(Type api, out Func<Heightmap.Biome, int> realmTier, out Func<int, int> bossTierByHash)
        {
            realmTier = null;
            bossTierByHash = null;
            try
            {
                if (api == null)
                {
                    Plugin.Log.LogWarning("Runic: Ninefall is loaded but its API type was not found; partner realms and Ninefall bosses keep the vanilla rules.");
                    return false;
                }

                FieldInfo field = api.GetField("ApiVersion", BindingFlags.Static | BindingFlags.Public);
                // Only a const field counts. A static readonly ApiVersion has no raw constant
                // value and reads as missing.
                var version = field != null && field.IsLiteral ? field.GetRawConstantValue() : null;
                if (!(version is int v) || v != SupportedApi)
                {
                    Plugin.Log.LogWarning($"Runic: Ninefall API version {version ?? "missing"} is not the supported version {SupportedApi}; the Ninefall link is off.");
                    return false;
                }

                // The exact parameter types are required. Overloads with other signatures are not
                // bound.
                var mRealm = api.GetMethod("RealmTier", BindingFlags.Static | BindingFlags.Public, null, new[] { typeof(Heightmap.Biome) }, null);
                var mBoss = api.GetMethod("BossTierByHash", BindingFlags.Static | BindingFlags.Public, null, new[] { typeof(int) }, null);
                if (mRealm == null || mBoss == null || mRealm.ReturnType != typeof(int) || mBoss.ReturnType != typeof(int))
                {
                    Plugin.Log.LogWarning("Runic: Ninefall's API is missing RealmTier or BossTierByHash; the Ninefall link is off.");
                    return false;
                }

                // CreateDelegate throws on any signature mismatch, which the catch below turns
                // into an unlinked state.
                realmTier = (Func<Heightmap.Biome, int>)Delegate.CreateDelegate(typeof(Func<Heightmap.Biome, int>), mRealm);
                bossTierByHash = (Func<int, int>)Delegate.CreateDelegate(typeof(Func<int, int>), mBoss);
                return true;
            }
            catch (Exception ex)
            {
                // Both are reset, so a throw after one delegate was created never leaves a half
                // link.
                realmTier = null;
                bossTierByHash = null;
                Plugin.Log.LogWarning($"Runic: could not link to Ninefall's API: {ex.Message}");
                return false;
            }
        }
    }
}
