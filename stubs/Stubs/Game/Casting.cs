// Stand-in for the game's own code as casting reads it: the player's hotbar, the player's data kept in the profile (saved with
// the world, loaded at spawn), the states that block a cast, the HUD's radial menu, the camera.
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Player
{
    // Alpha1..8 use the hotbar item of that number.
    void UpdateHotbarInput()
    {
        for (int i = 1; i <= 8; i++)
            if (Input.GetKeyDown(KeyCode.Alpha0 + i)) UseHotbarItem(i);
    }

    // The hotbar is the inventory's first row: slot N holds the item at column N - 1.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UseHotbarItem(int index)
    {
        ItemDrop.ItemData item = m_inventory.GetItemAt(index - 1, 0);
        if (item != null) UseItem(m_inventory, item, false);
    }

    public void Save(ZPackage pkg)
    {
        pkg.Write(m_customData.Count);
        foreach (KeyValuePair<string, string> kv in m_customData) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        GetSkills().Save(pkg);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Load(ZPackage pkg)
    {
        m_customData.Clear();
        for (int n = pkg.ReadInt(); n > 0; n--) m_customData[pkg.ReadString()] = pkg.ReadString();
        GetSkills().Load(pkg);
    }

    // The stand-in has no menus, chairs, beds to sleep in, build mode or cutscenes: nothing of these takes the player.
    public bool TakeInput() => true;
    public bool IsTeleporting() => false;
    public bool InCutscene() => false;
    public bool InIntro() => false;
    public bool InPlaceMode() => false;
    public bool IsSleeping() => false;
}

public partial class Character
{
    public Transform m_eye;
    public bool IsAttached() => false;
    public bool IsSitting() => false;
    // The stand-in world has no water.
    public bool IsSwimming() => false;
}

public partial class Hud : MonoBehaviour
{
    public static bool InRadial() => false;
}

// Third person: behind the local player's eye, looking where the eye looks.
public partial class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    public float m_distance = 4f;

    public void Awake() => instance = this;
    public void OnDestroy() { if (instance == this) instance = null; }

    public void LateUpdate()
    {
        Player p = Player.m_localPlayer;
        if (p == null) return;
        Transform eye = p.m_eye != null ? p.m_eye : p.transform;
        transform.rotation = eye.rotation;
        transform.position = eye.position - eye.forward * m_distance;
    }
}

public partial class ItemDrop
{
    public partial class ItemData
    {
        public Sprite GetIcon() => m_shared.m_icons.Length > 0 ? m_shared.m_icons[0] : null;
    }
}

public partial class SEMan
{
    public List<StatusEffect> GetStatusEffects() => m_statusEffects;
}

public partial class Game
{
    public static Game instance;
    public static string m_profileFilename = "player";
    PlayerProfile m_playerProfile;

    public void Awake()
    {
        instance = this;
        m_playerProfile = new PlayerProfile(m_profileFilename);
        m_playerProfile.Load();
        ZNet.WorldSaveStarted += SavePlayerProfile;
    }

    public void OnDestroy()
    {
        ZNet.WorldSaveStarted -= SavePlayerProfile;
        if (instance == this) instance = null;
    }

    public PlayerProfile GetPlayerProfile() => m_playerProfile;

    // The player's data goes into the profile, and the profile into its file, whenever the world saves.
    public void SavePlayerProfile()
    {
        if (Player.m_localPlayer != null) m_playerProfile.SavePlayerData(Player.m_localPlayer);
        m_playerProfile.Save();
    }
}

// The character's file: its spawn point and the player's data.
public partial class PlayerProfile
{
    readonly string m_filename;
    byte[] m_playerData;

    public PlayerProfile(string filename) { m_filename = filename; }
    string FilePath => Path.Combine(Utils.GetSaveDataPath(FileHelpers.FileSource.Local), "characters", m_filename + ".fch");

    public void LoadPlayerData(Player player) { if (m_playerData != null) player.Load(new ZPackage(m_playerData)); }

    public void SavePlayerData(Player player)
    {
        var pkg = new ZPackage();
        player.Save(pkg);
        m_playerData = pkg.GetArray();
    }

    public bool Load()
    {
        if (!File.Exists(FilePath)) return false;
        var pkg = new ZPackage(File.ReadAllBytes(FilePath));
        if (pkg.ReadBool()) m_customSpawnPoint = pkg.ReadVector3();
        byte[] data = pkg.ReadByteArray();
        m_playerData = data.Length > 0 ? data : null;
        return true;
    }

    public void Save()
    {
        var pkg = new ZPackage();
        pkg.Write(m_customSpawnPoint.HasValue);
        if (m_customSpawnPoint.HasValue) pkg.Write(m_customSpawnPoint.Value);
        pkg.Write(m_playerData ?? new byte[0]);
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
        File.WriteAllBytes(FilePath, pkg.GetArray());
    }
}
