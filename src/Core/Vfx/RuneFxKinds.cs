namespace CalneVio.Core.Vfx
{
    /// <summary>Kinds of rune effect, in wire order: RuneFx filters a received kind by this range.</summary>
    public enum RuneFxKind { Burst, Ring, Glyph, Aura }

    /// <summary>How the particles of an inscribed blade move.</summary>
    public enum BladeStyle { Drip, Rise, Swirl, FlyOff, Crackle, Pulse }
}
