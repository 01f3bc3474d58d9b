using System.Collections.Generic;
using UnityEngine;

namespace CalneVio.Core
{
    /// <summary>A rune's spell: cast from the spellbook, burst from an inscription.</summary>
    public interface ISpell
    {
        string RuneId { get; }
        float BaseCooldown { get; }
        bool Cast(SpellContext ctx);
        void Burst(BurstContext ctx);
    }

    /// <summary>One cast: who, which rune, where it is aimed, and the caster's aett skill.</summary>
    public sealed class SpellContext
    {
        public Player Caster;
        public RuneDef Rune;
        public Vector3 AimPoint;
        public Vector3 AimDirection;
        public Character AimTarget;
        public float SkillFactor;
    }

    /// <summary>One inscription burst: the item's owner, what it hit, and the item's power.</summary>
    public sealed class BurstContext
    {
        public Player Owner;
        public Character Target;
        public Vector3 Point;
        public ItemDrop.ItemData Item;
        public RuneDef Rune;
        public float ItemPower;
        public float SkillFactor;
        public bool FromBlock;
        public bool FromArmor;
    }

    /// <summary>The spell of each rune id, as the aett features register them.</summary>
    public static class SpellRegistry
    {
        private static readonly Dictionary<string, ISpell> Spells = new Dictionary<string, ISpell>();

        public static void Register(ISpell spell) => Spells[spell.RuneId] = spell;

        public static ISpell Get(string runeId)
        {
            return runeId != null && Spells.TryGetValue(runeId, out ISpell spell) ? spell : null;
        }

        /// <summary>Base cooldown in seconds of a cooldown class.</summary>
        public static float DefaultCooldown(CooldownClass cooldown)
        {
            return cooldown == CooldownClass.Short ? 10f : cooldown == CooldownClass.Medium ? 30f : 120f;
        }
    }
}
