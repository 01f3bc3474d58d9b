// Stand-in for the game's own code as the spell bar and the spellbook window read it: the HUD's root and its hiding, the map,
// the inventory screen's animator, the game's input and cursor wrappers, and the screens that hold the keyboard.
using TMPro;
using UnityEngine;

public partial class Hud
{
    public GameObject m_rootObject;
    public TMP_Text m_hoverName;
    bool m_userHidden;

    // Ctrl+F3 hides and shows the HUD.
    public void Update()
    {
        if ((Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl)) && Input.GetKeyDown(KeyCode.F3)) m_userHidden = !m_userHidden;
    }

    public static bool IsUserHidden() => instance != null && instance.m_userHidden;
}

// The large map, opened and closed with M.
public partial class Minimap : MonoBehaviour
{
    public static Minimap instance;
    bool m_largeOpen;

    public void Awake() => instance = this;
    public void OnDestroy() { if (instance == this) instance = null; }
    public void Update() { if (Input.GetKeyDown(KeyCode.M)) m_largeOpen = !m_largeOpen; }
    public static bool IsOpen() => instance != null && instance.m_largeOpen;
}

public partial class InventoryGui
{
    public Animator m_animator;
    // The item being dragged in the grid (the stand-in's player moves no items by hand).
    public GameObject m_dragGo;
}

public static partial class ZInput
{
    // The stand-in's game buttons are read straight off the keys: no press is latched for a later read to take.
    public static void ResetButtonStatus(string name) { }
    // The player plays with mouse and keyboard.
    public static bool IsMouseActive() => true;
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => Input.GetKeyDown(key);
}

public static partial class ZCursor
{
    public static CursorLockMode LockState { get => Cursor.lockState; set => Cursor.lockState = value; }
    public static void Show() => Cursor.visible = true;
}

// The stand-in has no chat field, pause menu, trader or text dialog: none of them holds the keyboard.
public partial class Chat : MonoBehaviour
{
    public static Chat instance;
    public bool HasFocus() => false;
}

public partial class Menu : MonoBehaviour
{
    public static bool IsVisible() => false;
}

public partial class StoreGui : MonoBehaviour
{
    public static StoreGui instance;
    public GameObject m_rootPanel;
}

public partial class TextInput : MonoBehaviour
{
    public static bool IsVisible() => false;
}

public partial class Console
{
    // The host types each line and sends it at once: the console is never left open.
    public static bool IsVisible() => false;
}

