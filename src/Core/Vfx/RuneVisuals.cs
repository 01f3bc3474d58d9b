using UnityEngine;

namespace CalneVio.Core.Vfx;

// Code-built particle visuals for the Aett rune magic.
//
// The colour of a rune's effects comes from its Aett.

public static class RuneVisuals
{
    // The Aett's own colour: Freyr gold, Heimdall blue, Tyr crimson.
    public static Color Primary(Aett aett) => aett switch
    {
        Aett.Freyr => new Color(0.78f, 0.66f, 0.20f),
        Aett.Heimdall => new Color(0.40f, 0.66f, 0.95f),
        _ => new Color(0.80f, 0.16f, 0.12f),
    };

    /// <summary>
    /// As in Primary, every Aett other than Freyr and Heimdall takes the last colour.
    /// </summary>
    public static Color Secondary(Aett aett) => aett switch
    {
        Aett.Freyr => new Color(0.30f, 0.70f, 0.22f),
        Aett.Heimdall => new Color(0.80f, 0.86f, 0.92f),
        _ => new Color(0.46f, 0.42f, 0.40f),
    };

    // Colour of a placed rune, by its Aett; an unknown rune falls back to the first Aett.
    public static Color Primary(string runeId)
    {
        // Unknown ids, including null, yield null here, which leads to the fallback.
        var r = RuneCatalog.Get(runeId);
        // The colour therefore follows whichever branch default(Aett) hits in Primary(Aett).
        return Primary(r == null ? default(Aett) : r.Aett);
    }

    // What the rune does to a weapon's trail.
    public static BladeStyle StyleOf(string runeId) => runeId switch
    {
        "Thurisaz" => BladeStyle.Crackle,   // the thorn: a forked discharge down the blade
        "Fehu" => BladeStyle.Rise,          // wealth: gold motes that drift up
        "Kenaz" => BladeStyle.Rise,         // the torch: embers that drift up
        "Uruz" => BladeStyle.FlyOff,        // the aurochs: sparks fly off the weapon
        "Raidho" => BladeStyle.FlyOff,      // the journey
        "Ansuz" => BladeStyle.Pulse,        // the god's command
        "Gebo" => BladeStyle.Swirl,
        "Wunjo" => BladeStyle.Rise,
        "Isa" => BladeStyle.Drip,
        "Eihwaz" => BladeStyle.Swirl,
        "Nauthiz" => BladeStyle.Rise,
        "Hagalaz" => BladeStyle.Drip,
        "Jera" => BladeStyle.Swirl,
        "Perthro" => BladeStyle.Crackle,
        "Algiz" => BladeStyle.Swirl,
        "Sowilo" => BladeStyle.Pulse,
        "Tiwaz" => BladeStyle.FlyOff,
        "Berkano" => BladeStyle.Rise,
        "Laguz" => BladeStyle.Drip,
        "Ehwaz" => BladeStyle.FlyOff,
        "Mannaz" => BladeStyle.Pulse,
        "Ingwaz" => BladeStyle.Pulse,
        "Dagaz" => BladeStyle.Crackle,
        "Othala" => BladeStyle.Swirl,
        _ => BladeStyle.Drip,
    };

    // Headless server builds have no graphics device; skip all visual work there.
    public static bool Headless => SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null;
}
