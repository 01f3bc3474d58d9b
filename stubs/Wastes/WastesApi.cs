// Stand-in for the Wastes add-on: its plugin and the API Runic reaches by reflection: the Wastes, a land of its own
// (a biome value past the vanilla ones), its day by the world's clock, and its heat resistance status effect.
using BepInEx;
using UnityEngine;

namespace Wastes
{
    [BepInPlugin("weldevex.wastes", "The Wastes", "2.1.0")]
    public class WastesPlugin : BaseUnityPlugin { }

    public static class WastesApi
    {
        public const int ApiVersion = 1;
        public const Heightmap.Biome Biome = (Heightmap.Biome)2048;
        /// <summary>A day of the world's clock; the Wastes' day is its middle half, from 0.25 to 0.75.</summary>
        public const float DayLength = 1800f;
        public const string HeatResist = "Wastes_HeatResist";
        public static int HeatResistHash = HeatResist.GetStableHashCode();

        public static bool IsWastes(Heightmap.Biome biome) => biome == Biome;

        public static bool IsWastesAt(Vector3 point) => WorldGenerator.instance != null && IsWastes(WorldGenerator.instance.GetBiome(point));

        public static bool IsWastesDay(Vector3 point)
        {
            if (!IsWastesAt(point) || ZNet.instance == null) return false;
            double time = ZNet.instance.GetTimeSeconds() / DayLength % 1d;
            return time >= 0.25d && time < 0.75d;
        }
    }
}
