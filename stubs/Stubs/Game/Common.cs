// Stand-in for the game's own code: the player's screen as stdout lines, the stable string hash, Utils, FileHelpers, Game, GlobalKeys, Heightmap, BaseAI.
using UnityEngine;

public static partial class HostLog
{
    // Everything a player would see goes through here as one line ("[center] ...", "[console] ...", ...).
    public static void Print(string line) => System.Console.Out.WriteLine(line.Replace("\r", "").Replace("\n", "\\n"));
}

public static partial class StringExtensionMethods
{
    // A fixed hash of the text (FNV-1a), the same in every run and process.
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int hash = (int)2166136261;
            foreach (char c in str) hash = (hash ^ c) * 16777619;
            return hash;
        }
    }
}

public static partial class Utils
{
    static string m_saveDataOverride;

    // The game's -savedir launch option; without it the save folder is the working directory.
    public static void SetSaveDataPath(string path) => m_saveDataOverride = path;
    public static string GetSaveDataPath(FileHelpers.FileSource fileSource) => m_saveDataOverride ?? System.Environment.CurrentDirectory;

    public static long GenerateUID() => UnityEngine.Random.Range(1, int.MaxValue);

    public static float DistanceSqr(Vector3 v0, Vector3 v1)
    {
        float x = v1.x - v0.x, y = v1.y - v0.y, z = v1.z - v0.z;
        return x * x + y * y + z * z;
    }

    public static string GetPrefabName(GameObject gameObject)
    {
        string name = gameObject.name;
        int i = name.IndexOfAny(new[] { '(', ' ' });
        return i < 0 ? name : name.Remove(i);
    }
}

public static partial class FileHelpers
{
    public enum FileSource { Local = 1 }
}

public partial class Game : MonoBehaviour
{
    public static float m_skillGainRate = 1f;
    public static float m_skillReductionRate = 1f;
}

public enum GlobalKeys { DeathSkillsReset = 22, NoPortals }

public partial class Heightmap : MonoBehaviour
{
    [System.Flags]
    public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512 }
}

public partial class BaseAI : MonoBehaviour
{
    // Same faction: friends. The player side (players and what they spawned) fights every other faction but the
    // neutral Dverger; the other factions fight each other, except with a boss.
    public static bool IsEnemy(Character a, Character b)
    {
        if (a == null || b == null || a == b || a.m_faction == b.m_faction) return false;
        bool playerSideA = a.m_faction == Character.Faction.Players || a.m_faction == Character.Faction.PlayerSpawned;
        bool playerSideB = b.m_faction == Character.Faction.Players || b.m_faction == Character.Faction.PlayerSpawned;
        if (playerSideA && playerSideB) return false;
        if (a.m_faction == Character.Faction.Dverger || b.m_faction == Character.Faction.Dverger) return false;
        return playerSideA || playerSideB || (a.m_faction != Character.Faction.Boss && b.m_faction != Character.Faction.Boss);
    }
}
