// Stand-in for the Ninefall mod: its plugin and the API Runic reaches by reflection (a realm tier per biome, a boss tier
// per creature). Its realms are lands of their own (biome values past the vanilla ones), each with a tier and a boss.
using BepInEx;

namespace Ninefall.Core
{
    [BepInPlugin("weldevex.ninefall.core", "Ninefall", "1.4.0")]
    public class NinefallPlugin : BaseUnityPlugin { }

    public static class NinefallApi
    {
        public const int ApiVersion = 1;

        public static readonly (string Name, Heightmap.Biome Biome, int Tier, string Boss)[] Realms =
        {
            ("Alfheim", (Heightmap.Biome)4096, 3, "Dainn"),
            ("Jotunheim", (Heightmap.Biome)8192, 5, "Thrym"),
            ("Muspelheim", (Heightmap.Biome)16384, 8, "Surtr"),
        };

        /// <summary>The tier of the realm that biome is, 0 for a land that is no realm.</summary>
        public static int RealmTier(Heightmap.Biome biome)
        {
            foreach (var realm in Realms) if (realm.Biome == biome) return realm.Tier;
            return 0;
        }

        /// <summary>The tier of the realm whose boss that prefab is, 0 for any other creature.</summary>
        public static int BossTierByHash(int prefabHash)
        {
            foreach (var realm in Realms) if (realm.Boss.GetStableHashCode() == prefabHash) return realm.Tier;
            return 0;
        }
    }
}
