/*
 * Base for Tyr spells: the constructor stores the rune id and looks up its catalog entry once,
 * config entries go to an "AettTyr - <id>" section, and BuildEffects does nothing unless a spell
 * overrides it.
 */
using BepInEx.Configuration;
using UnityEngine;
using CalneVio.Core;
using CalneVio.Core.Spells;

namespace CalneVio.Features.AettTyr
{
    /// <summary>Shared shape for the Tyr spells.</summary>
    public abstract class TyrSpell : ISpell
    {
        protected TyrSpell(string runeId)
        {
            RuneId = runeId;
            Rune = RuneCatalog.Get(runeId);
        }

        public string RuneId { get; }

        protected RuneDef Rune { get; }

        protected string Section => "AettTyr - " + RuneId;

        /// <summary>
        /// A rune missing from the catalog uses the Long cooldown class.
        /// </summary>
        public virtual float BaseCooldown => SpellRegistry.DefaultCooldown(Rune != null
            ? Rune.Cooldown : Core.CooldownClass.Long);

        protected ConfigEntry<float> Cfg(string key, float value, string description)
        {
            return RunicConfig.Synced(Section, key, value, description);
        }
        protected ConfigEntry<bool> Cfg(string key, bool value, string description)
        {
            return RunicConfig.Synced(Section, key, value, description);
        }

        internal virtual void BuildEffects() { }

        public abstract bool Cast(SpellContext ctx);

        public abstract void Burst(BurstContext ctx);
    }
}
