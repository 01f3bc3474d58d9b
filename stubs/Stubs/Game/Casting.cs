// Stand-in for the game's own code as casting reads it: the player's hotbar and load, the states that block a cast, the HUD's radial menu, the camera.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Player
{
    // Alpha1..8 use the hotbar item of that number (the first inventory row).
    void UpdateHotbarInput()
    {
        for (int i = 1; i <= 8; i++)
            if (Input.GetKeyDown(KeyCode.Alpha0 + i)) UseHotbarItem(i);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UseHotbarItem(int index) => HostLog.Print("[hotbar] " + GetPlayerName() + " uses hotbar slot " + index);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Load(ZPackage pkg) { }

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
