using System;

namespace CalneVio.Core
{
    /// <summary>A unit of the mod that Plugin finds by reflection, initialises and patches.</summary>
    public interface IRunicFeature
    {
        string Name { get; }
        Type[] PatchTypes { get; }
        void Init();
    }

    /// <summary>The three aetts; arrays of per-aett values are indexed by it.</summary>
    public enum Aett { Freyr = 0, Heimdall = 1, Tyr = 2 }

    /// <summary>A class armour set; the names are part of prefab and set names.</summary>
    public enum RunicClass { None, SpellSword, Paladin, Mage }

    public enum CooldownClass { Short, Medium, Long }

    /// <summary>The server's answer to a learn request, sent as an int.</summary>
    public enum LearnOutcome { Learned, Taught, NotReady, UnknownRune, AlreadyKnown, RateLimited, Timeout }
}
