using BepInEx.Configuration;
using CalneVio.Core;
using CalneVio.Core.Spells;

namespace CalneVio.Features.AettFreyr
{
    // The shared shape of an Aett Freyr spell: section prefix, rune lookup,
    // config plumbing and the base cooldown. The helpers below are what every
    // spell reaches for, so each spell file is only the idea and its tuning.
    internal abstract class FreyrSpellBase : IFreyrSpell
    {
        public const string SectionPrefix = "AettFreyr - ";

        private ConfigEntry<float> _cooldown;

        public abstract string RuneId { get; }

        // Bind the spell-specific config/words after Setup has added the shared ones.
        protected abstract void Bind();

        public abstract bool Cast(SpellContext ctx);
        public abstract void Burst(BurstContext ctx);

        protected RuneDef Rune { get { return RuneCatalog.Get(RuneId); } }
        /// <summary>
        /// Section and Tok come from RuneId. For example, "Kenaz" gives the section "AettFreyr -
        /// Kenaz" and the token "$runic_freyr_kenaz".
        /// </summary>
        protected string Section { get { return SectionPrefix + RuneId; } }
        protected string Tok { get { return "$runic_freyr_" + RuneId.ToLowerInvariant(); } }

        /// <summary>
        /// Until Setup has bound the entry, the cooldown falls back to the same default the config
        /// entry is created with, so reading it early still gives a sensible value.
        /// </summary>
        public float BaseCooldown { get { return _cooldown == null ? SpellRegistry.DefaultCooldown(Rune.Cooldown) : _cooldown.Value; } }

        // The shared cooldown entry, the rune's words, then the spell-specific bind.
        public void Setup()
        {
            _cooldown = RunicConfig.Synced(Section, "Base Cooldown",
                SpellRegistry.DefaultCooldown(Rune.Cooldown), "Seconds before the global cooldown multiplier and the Mage set bonus.");
            RunicWords.Add(Rune.NameToken + "_desc", Rune.SpellText);
            RunicWords.Add(Rune.NameToken + "_burst", Rune.BurstText);
            // Bind runs last, so a spell's own entries and words are added after the shared
            // cooldown and rune words.
            Bind();
        }

        // Optional stages a spell overrides to build its effects and prefabs.
        public virtual void ItemStage() { }
        public virtual void SceneStage() { }

        // Spell tuning is synced config under the spell's own section.
        protected ConfigEntry<T> Cfg<T>(string key, T value, string description)
        {
            return RunicConfig.Synced(Section, key, value, description);
        }
    }
}
