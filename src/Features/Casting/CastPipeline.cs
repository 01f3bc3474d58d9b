using System;
using System.Globalization;
using CalneVio.Core;
using CalneVio.Core.Authority;
using CalneVio.Core.Spells;
using UnityEngine;

namespace CalneVio.Features.Casting
{
    /// Client side of a cast: validate locally, ask the server, then perform.
    /// <para>The cooldown gate runs on the server, per
    /// <see cref="CalneVio.Core.Authority.RunicAuthority"/>; the spell itself
    /// fires here, on the caster, once the verdict is delivered.</para>
    internal static class CastPipeline
    {
        /// <summary>
        /// Zero means the mask has not been built yet, so RayMask builds it on first read.
        /// </summary>
        private static int _rayMask;

        /// If no verdict has landed this long after sending, the request is
        /// given up and a new cast is allowed.
        private const float InFlightGiveUp = 10f;
        /// <summary>
        /// A negative value means no request is waiting for a verdict.
        /// </summary>
        private static float _inFlightSince = -1f;
        /// <summary>
        /// Raised once per sent request and captured by its callback. Only the verdict for the
        /// latest request clears the in-flight state.
        /// </summary>
        private static int _inFlightToken;
        /// <summary>
        /// The sender is kept so that a request sent for a different local player stops blocking
        /// casts once the local player changes.
        /// </summary>
        private static Player _inFlightFor;

        private static int RayMask
        {
            get
            {
                if (_rayMask == 0)
                    _rayMask = LayerMask.GetMask(
                        "Default", "static_solid", "Default_small", "piece", "terrain",
                        "vehicle", "character", "character_net", "character_ghost", "hitbox",
                        "character_noenv");
                return _rayMask;
            }
        }

        /// <summary>
        /// Reading this also clears a stale request. For example, a request sent at 100.0s still
        /// blocks at 109.9s, but at 110.0s it reads false and the state is reset.
        /// </summary>
        internal static bool RequestInFlight
        {
            get
            {
                if (_inFlightSince < 0f)
                    return false;
                if (_inFlightFor == Player.m_localPlayer &&
                    Time.realtimeSinceStartup - _inFlightSince < InFlightGiveUp)
                    return true;
                _inFlightSince = -1f;
                _inFlightFor = null;
                return false;
            }
        }

        /// <summary>Cast the rune in a quick slot.</summary>
        internal static bool TryCast(Player player, int slot)
        {
            // There are four quick slots, 0 to 3. A new cast is refused while an earlier request
            // awaits its verdict.
            if (player == null || slot < 0 || slot >= ItemRunes.LoadoutSlots || RequestInFlight)
                return false;

            /// One local gate, then the cast is one message out and one back.
            if (!Alive(player))
                return false;

            ItemDrop.ItemData book = ItemRunes.EquippedSpellbook(player);
            if (book == null) return Fail(player, "$runic_msg_no_book");

            string[] runes = ItemRunes.GetLoadout(book);
            RuneDef rune = RuneCatalog.Get(runes[slot]);
            // The player sees slots numbered from 1.
            if (rune == null) return Fail(player, "$runic_msg_empty_slot " + (slot + 1));

            return Cast(player, rune, slot);
        }

        /// <summary>Cast a rune directly, for example from a gem set on armor.
        /// The caller supplies the rune, so it still goes through the
        /// authority gate.</summary>
        internal static bool TryCastRune(Player player, string runeId)
        {
            if (player == null || string.IsNullOrEmpty(runeId) || RequestInFlight)
                return false;

            if (!Alive(player))
                return false;
            if (ItemRunes.EquippedSpellbook(player) == null)
                return Fail(player, "$runic_msg_no_book");
            RuneDef rune = RuneCatalog.Get(runeId);
            // An unknown or unavailable rune is refused without a message.
            if (rune == null || !RuneCatalog.Available(rune)) return false;

            // Slot -1 marks a cast that did not come from a quick slot. The debug log reports it
            // as "from the book".
            return Cast(player, rune, -1);
        }

        /// The gate the cast begins behind.
        private static bool Alive(Player player)
        {
            return !player.IsDead() && !player.IsTeleporting() && !player.InCutscene() &&
                   !player.InIntro();
        }

        /// <summary>
        /// A true result means the request was sent, not that the spell fired. Each check that
        /// fails shows its own message and sends nothing.
        /// </summary>
        private static bool Cast(Player player, RuneDef rune, int slot)
        {
            /// No known state means the server cannot gate the cast, so none is sent.
            if (!RunicAuthority.HasState)
                return Fail(player, "$runic_refuse_not_ready");

            /// Cheap reads, so checked here before asking the server.
            if (!PlayerRunes.IsLearned(player, rune.Id))
                return Fail(player, rune.NameToken + ": $runic_msg_not_learned");
            if (!AettSkills.CanUse(player, rune))
                return Fail(player, SkillLowText(rune));
            if (!SpellCooldowns.IsReady(rune.Id))
                return Fail(player, CooldownText(rune, SpellCooldowns.Get(rune.Id)));
            if (SpellRegistry.Get(rune.Id) == null)
                return Fail(player, rune.NameToken + " $runic_msg_no_spell");
            if (!CanCastNow(player)) return Fail(player, "$runic_msg_cannot_cast");

            // The aim is captured at the moment of casting. After the verdict only the heading
            // toward this same point is recomputed.
            SpellContext ctx = BuildContext(player, rune);
            // The token is captured by the callback so its verdict can tell whether it is still
            // the latest request.
            int token = ++_inFlightToken;
            _inFlightSince = Time.realtimeSinceStartup;
            _inFlightFor = player;
            RunicAuthority.RequestCast(rune.Id, verdict => OnVerdict(token, player, rune, slot, ctx, verdict));
            return true;
        }

        /// <summary>The server's answer. Null means no answer.</summary>
        private static void OnVerdict(int token, Player player, RuneDef rune, int slot,
            SpellContext ctx, CastVerdict verdict)
        {
            // A verdict for an earlier, given-up request leaves a newer request in flight.
            if (token == _inFlightToken)
            {
                _inFlightSince = -1f;
                _inFlightFor = null;
            }
            // With no answer nothing fires and no message is shown.
            if (verdict == null) return;

            // The local player can change or die while the verdict is on its way.
            bool alive = player != null && player == Player.m_localPlayer && !player.IsDead();

            if (!verdict.Approved)
            {
                // Refusals are always logged, but only shown to a caster who is still present and
                // alive.
                if (alive)
                    Fail(player, RefusalText(rune, verdict));
                RunicConfig.LogDebug("Runic: cast " + rune.Id + " refused: " + verdict.Reason + ".");
                return;
            }

            /// Approved => the cooldown is already running, server side. A
            /// caster who is gone or dead does not get the spell, and the
            /// cast is voided.
            if (!alive)
            {
                RunicAuthority.VoidCast(verdict.Seq);
                return;
            }

            // The spell and the blocking states are read again because the caster may have started
            // swimming, sitting and so on during the wait. Those cases also void the cast.
            ISpell spell = SpellRegistry.Get(rune.Id);
            if (spell == null || !CanCastNow(player))
            {
                RunicAuthority.VoidCast(verdict.Seq);
                Fail(player, "$runic_msg_cannot_cast");
                return;
            }

            // This replaces the zero placeholder set in BuildContext.
            ctx.SkillFactor = verdict.SkillFactor;
            RefreshAim(player, ctx);

            bool fired;
            // An exception from a spell is caught and the cast voided, so a failing spell does not
            // spend the cooldown.
            try
            {
                fired = spell.Cast(ctx);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("Runic: spell " + rune.Id + " threw while casting: " + ex);
                RunicAuthority.VoidCast(verdict.Seq);
                Fail(player, rune.NameToken + " $runic_msg_fizzled");
                return;
            }

            /// A spell that declines to fire after the server has started the
            /// cooldown gets its cast voided.
            if (!fired)
            {
                RunicAuthority.VoidCast(verdict.Seq);
                RunicConfig.LogDebug("Runic: " + rune.Id + " did not fire (spell declined); cooldown voided.");
                return;
            }

            RunicConfig.LogDebug("Runic: cast " + rune.Id + " (" + (slot >= 0 ? "slot " + (slot + 1) : "from the book") +
                      "), server cooldown " + verdict.Cooldown.ToString("0.#") + "s.");
        }

        private static string RefusalText(RuneDef rune, CastVerdict verdict)
        {
            // An empty reason is reported as a timeout.
            string reason = string.IsNullOrEmpty(verdict.Reason) ? "timeout" : verdict.Reason;

            /// The server says HOW long the cooldown still runs.
            if (reason == "cooldown" && verdict.Cooldown > 0f)
                return CooldownText(rune, verdict.Cooldown);
            if (reason == "skill_low")
                return SkillLowText(rune);

            // Any other reason becomes the token "$runic_refuse_<reason>", so each reason the
            // server sends needs a matching word.
            return rune.NameToken + ": $runic_refuse_" + reason;
        }

        private static string SkillLowText(RuneDef rune)
        {
            return rune.NameToken + " $runic_msg_skill_low " +
                   RunicIds.SkillToken(rune.Aett) + " " + AettSkills.RequiredLevel(rune.Tier);
        }

        private static string CooldownText(RuneDef rune, float seconds)
        {
            return rune.NameToken + " $runic_msg_cooldown " + FormatSeconds(seconds);
        }

        /// Things that should quietly block casting without consuming the cooldown.
        private static bool CanCastNow(Player player)
        {
            if (player.IsAttached() || player.IsSitting()) return false;
            if (player.IsSwimming()) return false;
            if (player.InPlaceMode()) return false;
            if (player.IsSleeping()) return false;
            if (player.IsStaggering()) return false;
            return true;
        }

        private static bool Fail(Player player, string message)
        {
            // Always returns false, so callers can return its result directly.
            player.Message(MessageHud.MessageType.Center, message);
            return false;
        }

        private static string FormatSeconds(float seconds)
        {
            // Rounded up, so 4.1s shows "5s", 59.2s shows "1m 00s" and 125s shows "2m 05s".
            // Invariant culture keeps the digits the same in every locale.
            int s = Mathf.CeilToInt(seconds);
            if (s >= 60) return (s / 60).ToString(CultureInfo.InvariantCulture) + "m " + (s % 60).ToString("00", CultureInfo.InvariantCulture) + "s";
            return s.ToString(CultureInfo.InvariantCulture) + "s";
        }

        internal static SpellContext BuildContext(Player player, RuneDef rune)
        {
            Vector3 point;
            Vector3 direction;
            Character target;
            Aim(player, out point, out direction, out target);
            return new SpellContext
            {
                Caster = player,
                Rune = rune,
                AimPoint = point,
                AimDirection = direction,
                AimTarget = target,
                SkillFactor = 0f /// Overwritten with the server's figure before Cast() is called.
            };
        }

        /// <summary>
        /// The aim point stays fixed. Only the direction is rebuilt from where the eye is now.
        /// </summary>
        private static void RefreshAim(Player player, SpellContext ctx)
        {
            /// Unity objects compare as "missing" after Destroy, so a target that died while we were waiting is dropped here.
            if (ctx.AimTarget == null)
                ctx.AimTarget = null;

            Transform eye = player.m_eye != null ? player.m_eye : player.transform;
            Vector3 toAim = ctx.AimPoint - eye.position;
            // If the eye is within 1cm of the point, the old direction is kept.
            if (toAim.sqrMagnitude > 0.0001f)
                ctx.AimDirection = toAim.normalized;           /// fresh heading toward the same point
        }

        /// What the caster is aiming at, and the ray that found it.
        /// <para>The ray starts on the crosshair, from the camera when there
        /// is one, moved forward to the caster's eye. The point is the
        /// nearest hit that is not the caster, ignoring triggers; with no
        /// hit it is the far end of the ray.</para></summary>
        internal static void Aim(Player player, out Vector3 point, out Vector3 direction, out Character target)
        {
            /// The eye is only the fallback when there is no camera.
            Transform eye = player.m_eye != null ? player.m_eye : player.transform;
            // The range is at least 1m, so a configured 0 still casts 1m ahead.
            float range = Mathf.Max(1f, CastingConfig.MaxRange.Value);

            Vector3 origin;
            Vector3 aim;
            GameCamera camera = GameCamera.instance;
            if (camera != null)
            {
                Transform cam = camera.transform;
                aim = cam.forward;
                // This is the eye's depth along the crosshair line. Starting the ray there skips
                // whatever lies between a third-person camera and the caster. For example, a
                // camera 4m behind the eye starts the ray 4m ahead of the camera. The clamp keeps
                // the origin from moving behind the camera.
                float along = Vector3.Dot(eye.position - cam.position, aim);
                origin = cam.position + aim * Mathf.Max(0f, along);
            }
            else
            {
                origin = eye.position;
                aim = eye.forward;
            }

            target = null;
            // With no accepted hit, the point stays at the far end of the ray.
            point = origin + aim * range;
            // Hits beyond the 32-entry buffer are dropped. The results are not in distance order,
            // so the loop picks the nearest itself.
            int count = Physics.RaycastNonAlloc(origin, aim, Hits, range, RayMask,
                QueryTriggerInteraction.Ignore);

            float nearest = float.MaxValue;
            for (int i = 0; i < count; i++)
            {
                RaycastHit hit = Hits[i];
                if (hit.collider == null || hit.distance >= nearest) continue;

                // World geometry has no Character, so a nearer wall sets the target back to null
                // even if a creature behind it was seen first.
                Character character = hit.collider.GetComponentInParent<Character>();
                // Hits on the caster's own colliders are skipped.
                if (character == player) continue;

                nearest = hit.distance;
                point = hit.point;
                target = character;
            }

            // The direction runs from the eye, not from the ray origin, so spells head out from
            // the caster toward the point.
            direction = point - eye.position;
            direction = direction.sqrMagnitude > 0.0001f ? direction.normalized : aim;
        }

        private static readonly RaycastHit[] Hits = new RaycastHit[32];
    }
}
