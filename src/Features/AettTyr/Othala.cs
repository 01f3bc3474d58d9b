/*
 * Channels a recall to the player's bed. Cast validates the request and applies the SE_TyrRecall
 * status, which checks on each update for attacking, mounting or horizontal movement past a limit,
 * and cancels on any damaging hit. If the player holds still through the channel, the status calls
 * Othala.Complete, which validates again and teleports. A cancel or a failed completion requests a
 * cancel refund through RunicAuthority. Those callbacks are static, so they reach the rune id
 * through a static instance field. DeclareCancelRule registers the reduced cooldown with
 * ServerRules.
 */
using BepInEx.Configuration;
using CalneVio.Core;
using CalneVio.Core.Authority;
using CalneVio.Core.Spells;
using UnityEngine;

namespace CalneVio.Features.AettTyr
{
    /// <summary>
    /// ᛟ — Othala, your inheritance. Stand still a few seconds and you are carried
    /// home to your bed. Moving, attacking or being hit cancels the channel, which
    /// leaves a shorter cooldown instead of the full one.
    /// </summary>
    public sealed class Othala : TyrSpell
    {
        /// <summary>Self status that runs the channel.</summary>
        public const string ChannelName = "Runic_SE_Othala";

        /// <summary>
        /// Set in the constructor so the static Complete, Cancelled and Refund can reach RuneId.
        /// The last constructed instance wins, and Refund does nothing while the field is null.
        /// </summary>
        private static Othala _instance;

        private readonly ConfigEntry<float> _channel;
        private readonly ConfigEntry<float> _maxMove;
        private readonly ConfigEntry<float> _cancelCooldown;

        public Othala() : base("Othala")
        {
            _instance = this;
            _channel = Cfg("Channel Seconds", 5f, "Seconds to stand still before the recall.");
            _maxMove = Cfg("Max Move Distance", 2f, "Moving farther than this (metres) from where the channel began cancels it.");
            _cancelCooldown = Cfg("Cancelled Cooldown", 20f, "Cooldown left after a cancelled or failed recall, instead of the full one.");
        }

        /// <summary>
        /// Floored at 0.5 s. The same value drives the status duration, the aura and the effect's
        /// m_channel.
        /// </summary>
        private float ChannelSeconds => Mathf.Max(0.5f, _channel.Value);

        internal void DeclareCancelRule()
        {
            // Both values are delegates, so they are read whenever they are invoked. The second
            // returns the channel time plus 3 s, which is 8 s for the default 5.
            ServerRules.DeclareCancelCooldown(RuneId, () => _cancelCooldown.Value, () => ChannelSeconds + 3f);
        }

        internal override void BuildEffects()
        {
            SpellEffects.Ensure<SE_TyrRecall>(ChannelName, se =>
            {
                se.m_name = "$runic_se_othala";
                se.m_tooltip = "$runic_se_othala_tip";
                se.m_channel = ChannelSeconds;
                // The move limit is floored at 0.25 m. The TTL is one second longer than the
                // channel, so the status still exists on the update where m_time reaches
                // m_channel.
                se.m_maxMove = Mathf.Max(0.25f, _maxMove.Value);
                se.m_ttl = se.m_channel + 1f;
                SpellEffects.BorrowIcon(se, "Rested", "Resting", "GP_TheElder");
            });
        }

        public override bool Cast(SpellContext ctx)
        {
            var p = ctx.Caster;
            int eff = SpellEffects.Hash(ChannelName);
            // A recall already channelling cannot be stacked.
            if (p.GetSEMan().HaveStatusEffect(eff)) return false;
            if (p.IsTeleporting() || p.IsDead()) return false;
            // Checked now so the player hears the reason at once. Complete checks again because
            // conditions can change during the channel.
            if (!CanRecall(p, out _, out string why))
            {
                SpellMessages.Tell(p, why);
                return false;
            }

            // The value is 0 because the channel status carries no stat bonus.
            SpellStatus.Apply(p, eff, ChannelSeconds, 0f, true);
            SpellFx.PlayTinted(p.transform.position, CalneVio.Core.Aett.Tyr, "fx_GP_Activation", "vfx_Place_bed");
            SpellRunes.CastGlyph(p, RuneId);
            SpellRunes.Aura(p, RuneId, ChannelSeconds, 1f);
            return true;
        }

        public override void Burst(BurstContext ctx)
        {
        }

        /// <summary>Whether a recall could be honoured right now, and why not.</summary>
        private static bool CanRecall(Player p, out Vector3 destination, out string why)
        {
            destination = Vector3.zero;
            why = null;
            // The checks run in order: the no-portals world key, a teleportable inventory, a
            // custom spawn point on the profile, and, if the area is loaded, whether the bed still
            // exists. The first failure sets why and returns false.
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoPortals))
            {
                why = "$runic_msg_othala_noportals";
                return false;
            }
            if (!p.IsTeleportable())
            {
                why = "$runic_msg_othala_items";
                return false;
            }
            var profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
            if (profile == null || !profile.HaveCustomSpawnPoint())
            {
                why = "$runic_msg_othala_nobed";
                return false;
            }
            destination = profile.GetCustomSpawnPoint();
            // When the bed's area is loaded, make sure the bed still exists and use its spawn point.
            if (ZNetScene.instance != null && ZNetScene.instance.IsAreaReady(destination))
            {
                var bed = FindCurrentBed();
                if (bed == null)
                {
                    why = "$runic_msg_othala_nobed";
                    return false;
                }
                destination = bed.GetSpawnPoint();
            }
            return true;
        }

        private static Bed FindCurrentBed()
        {
            // Scans every Bed in the loaded scene and returns the first one whose IsCurrent is
            // true.
            foreach (var bed in Object.FindObjectsByType<Bed>(FindObjectsSortMode.None))
                if (bed != null && bed.IsCurrent()) return bed;
            return null;
        }

        /// <summary>Called when the channel holds: re-validate and carry the player home.</summary>
        internal static void Complete(Player p)
        {
            // Runs only for the local, living player, because the recall reads the local profile
            // and teleports that player.
            if (p == null || p != Player.m_localPlayer || p.IsDead()) return;
            if (!CanRecall(p, out var destination, out var why))
            {
                SpellMessages.Tell(p, why);
                Refund();
                return;
            }
            var start = p.transform.position;
            // The start position is captured before teleporting, and departure effects play there
            // only once TeleportTo has accepted the move.
            if (!p.TeleportTo(destination, p.transform.rotation, true))
            {
                SpellMessages.Tell(p, "$runic_msg_othala_failed");
                Refund();
                return;
            }
            SpellFx.PlayTinted(start, CalneVio.Core.Aett.Tyr, "vfx_odin_despawn", "fx_GP_Activation");
            SpellRunes.Glyph(start + Vector3.up * 2.4f, "Othala", 1.2f);
            SpellRunes.Burst(start + Vector3.up * 1f, "Othala", 1.4f);
        }

        /// <summary>Called when the channel is broken: say why, and request the cancel refund.</summary>
        internal static void Cancelled(Player p, string why)
        {
            if (p == null || p != Player.m_localPlayer) return;
            SpellMessages.Tell(p, why);
            Refund();
        }

        private static void Refund()
        {
            if (_instance == null) return;
            RunicAuthority.RequestCancelRefund(_instance.RuneId);
        }
    }

    /// <summary>
    /// Channel status for <see cref="Othala"/>: counts up while the caster stays
    /// planted, cancels on movement, mounting, attack or hit, and completes at the end.
    /// </summary>
    public class SE_TyrRecall : StatusEffect
    {
        /// <summary>
        /// Defaults that the BuildEffects template overwrites; SetLevel may rescale the channel
        /// again later.
        /// </summary>
        internal float m_channel = 5f;
        internal float m_maxMove = 2f;

        /// <summary>
        /// Captured in Setup. Movement is measured horizontally from this point.
        /// </summary>
        private Vector3 _start;
        /// <summary>
        /// A latch so Complete or Cancelled runs at most once per status. IsDone then reports true
        /// so the status can end.
        /// </summary>
        private bool _finished;

        public override void Setup(Character character)
        {
            base.Setup(character);
            _start = character.transform.position;
            _finished = false;
        }

        public override void SetLevel(int itemLevel, float skillLevel)
        {
            // The channel is rescaled by item level, and the TTL is reset to stay one second
            // longer than the channel before the base call runs.
            m_channel = SpellStatus.DurationOf(itemLevel, m_channel, 0f);
            m_ttl = m_channel + 1f;
            base.SetLevel(itemLevel, skillLevel);
        }

        public override void OnDamaged(HitData hit, Character attacker)
        {
            base.OnDamaged(hit, attacker);
            // Only hits with positive total damage cancel the channel. Zero-damage hits, and any
            // hit after the latch is set, are ignored.
            if (_finished || hit == null || hit.GetTotalDamage() <= 0f) return;
            Cancel("$runic_msg_othala_hit");
        }

        public override void UpdateStatusEffect(float dt)
        {
            base.UpdateStatusEffect(dt);
            if (_finished) return;
            var p = m_character as Player;
            // On non-owners, or when the player is missing or dead, the channel finishes silently
            // with no refund. Only the owning client drives completion.
            if (p == null || p.m_nview == null || !p.m_nview.IsOwner() || p.IsDead())
            {
                _finished = true;
                return;
            }
            if (p.InAttack())
            {
                Cancel("$runic_msg_othala_attack");
                return;
            }
            if (p.IsAttached())
            {
                Cancel("$runic_msg_othala_moved");
                return;
            }
            // Height is ignored, so falling or jumping does not cancel. With a 2 m limit, moving
            // 1.5 m sideways while dropping 3 m keeps the channel alive.
            var moved = p.transform.position - _start;
            moved.y = 0f;
            if (moved.magnitude > m_maxMove)
            {
                Cancel("$runic_msg_othala_moved");
                return;
            }
            // m_time is the status's elapsed time. Reaching the channel length latches first, then
            // calls Complete.
            if (m_time >= m_channel)
            {
                _finished = true;
                Othala.Complete(p);
            }
        }

        public override bool IsDone()
        {
            // Reports done as soon as the latch is set, so the status ends right after a cancel or
            // completion instead of waiting out its TTL.
            return _finished || base.IsDone();
        }

        private void Cancel(string why)
        {
            _finished = true;
            Othala.Cancelled(m_character as Player, why);
        }
    }
}
