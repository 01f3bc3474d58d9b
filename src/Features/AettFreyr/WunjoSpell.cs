using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;
using CalneVio.Core;
using CalneVio.Core.Authority;
using CalneVio.Core.Spells;

namespace CalneVio.Features.AettFreyr
{
    /// <summary>
    /// Wunjo, joy: a radiant invocation for allies.
    ///
    /// It gives you and every ally within Radius the short Runic_SE_Wunjo "Joy" buff and cleanses a configurable
    /// list of ailments.
    ///
    /// Cleansing a remote ally is server-authoritative: the Server checks the cast, the caster, the targets and
    /// their distance before anything is sent. Cleansing reaches a remote ally through the server-to-client Core
    /// RPC "Runic_AettFreyr_WunjoCleansed", addressed only to the session that owns that ally, because one client
    /// cannot reliably remove another client's status effects.
    /// </summary>
    internal sealed class WunjoSpell : FreyrSpellBase
    {
        /// <summary>
        /// Registered under this name in ItemStage and hashed from it in Cast, so both must keep
        /// using this one string.
        /// </summary>
        public const string EffectName = "Runic_SE_Wunjo";

        // The client -> server half of the cleanse, and the server -> client half of it.
        public const string RequestName = "Runic_AettFreyr_WunjoCleanse";
        public const string CleansedName = "Runic_AettFreyr_WunjoCleansed";

        /// <summary>
        /// Also used by ParsedHashes while the config entry is still unbound, so a cleanse works
        /// before Bind has run.
        /// </summary>
        private const string DefaultCleanse =
            "Burning,Frost,Lightning,Poison,Spirit,Smoked,Tared,Wet,Harpooned,Immobilized,Slimed";

        // At most this many allies are cleansed by one cast; the server holds the same bound.
        private const int MaxTargets = 16;

        // An ally that moved since the cast gets this much leeway rather than being missed outright.
        private const float RangeSlack = 8f;

        /// <summary>
        /// The server honours a cleanse request only when it holds a cast of this rune by the
        /// sender within this many seconds.
        /// </summary>
        private const float CastWindowSeconds = 5f;

        private static ConfigEntry<string> _cleanseList;
        private static string _parsedFrom;           // config string the cached hashes came from
        private static readonly List<int> CleanseHashes = new List<int>();
        /// <summary>
        /// Only ZDOs of this prefab may be named as cleanse targets.
        /// </summary>
        private static readonly int PlayerPrefab = "Player".GetStableHashCode();

        private static bool _rpcRegistered;           // once per session: never register a handler twice

        private ScaledStats _se;

        private ConfigEntry<float> _radius, _duration;
        private ConfigEntry<float> _damage, _healthRegen, _staminaRegen, _speed;
        public override string RuneId => "Wunjo";

        protected override void Bind()
        {
            _radius = Cfg("Radius", 20f, "Players within this many metres are cleansed and receive Joy (Paladin set: x1.5).");
            _duration = Cfg("Duration", 60f, "Seconds Joy's buff lasts.");
            _damage = Cfg("Damage Bonus", 0.15f, "Damage bonus, 0.15 = +15%, before skill and Mage scaling.");
            _healthRegen = Cfg("Health Regen Bonus", 1f, "Extra health regeneration, 1 = +100%, before scaling.");
            _staminaRegen = Cfg("Stamina Regen Bonus", 1f, "Extra stamina regeneration, 1 = +100%, before scaling.");
            _speed = Cfg("Move Speed Bonus", 0.05f, "Movement speed bonus, before scaling.");
            _cleanseList = Cfg("Cleansed Effects", DefaultCleanse, "Comma-separated status effect names (the effect's .name) that Joy removes. Unknown names are ignored.");
            RunicWords.Add(Tok + "_se", "Joy");
            RunicWords.Add(Tok + "_se_tip", "Wunjo's joy: harm washed away, strength and breath renewed.");
            RunicWords.Add(Tok + "_cleansed", "Joy washes your afflictions away.");

            // Bind runs per instance, but the flag is static, so a second instance never adds a
            // second pair of handlers.
            if (!_rpcRegistered)
            {
                _rpcRegistered = true;
                RunicRpc.RegisterToServer(RequestName, OnCleanseRequest);
                RunicRpc.RegisterToClient(CleansedName, OnCleansed);
            }
        }

        public override void ItemStage()
        {
            _se = SpellEffects.Ensure<ScaledStats>(EffectName, (se) =>
            {
                se.m_name = Tok + "_se";
                se.m_tooltip = Tok + "_se_tip";
                // At least one second, so a zero or negative config still gives a visible buff.
                // Cast clamps its aura duration the same way; keep the two in step.
                se.m_ttl = Mathf.Max(1f, _duration.Value);
                se.BaseDamageDealt = _damage.Value;
                // The regen bonuses floor at 0. Damage and speed are taken as configured.
                se.BaseHealthRegenBonus = Mathf.Max(0f, _healthRegen.Value);
                se.BaseStaminaRegenBonus = Mathf.Max(0f, _staminaRegen.Value);
                se.BaseSpeed = _speed.Value;
                se.MaxMagnitude = 3f;

                SpellEffects.BorrowIcon(se, "MeadTasty", "MeadStrength", "Honey");
            });
        }

        public override void SceneStage()
        {
            if (_se != null)
            {
                _se.m_startEffects = SpellEffects.NetworkedEffects("vfx_Potion_eitr_minor", "vfx_Potion_health_medium");
            }
        }

        public override bool Cast(SpellContext ctx)
        {
            Player caster = ctx.Caster;
            if (caster == null)
            {
                return false;
            }

            float spellPower = SpellScaling.SpellPower(ctx);
            int hash = SpellEffects.Hash(EffectName);
            // The radius is read from the caster's own armor here. The server recomputes it from
            // the caster's synced ZDO instead of trusting this value.
            float radius = SpellScaling.AllyRadius(caster, _radius.Value);
            float duration = Mathf.Max(1f, _duration.Value);

            List<ZDOID> remote = new List<ZDOID>();

            foreach (Player target in SpellTargets.AlliesInRange(caster, caster.transform.position, radius, true))
            {
                // The local player is cleansed at once, with no server round trip, and is never
                // added to the remote list.
                if (target == Player.m_localPlayer)
                {
                    CleanseLocal();
                }
                else if (remote.Count < MaxTargets && !target.GetZDOID().IsNone())
                {
                    // Ids are kept rather than pre-resolved ZDOs: the server re-resolves them itself.
                    remote.Add(target.GetZDOID());
                }

                // The buff and aura reach every ally in range. Only the remote cleanse is capped
                // at MaxTargets.
                SpellStatus.ApplyBaseDuration(target, hash, spellPower, true);

                SpellRunes.Aura(target, RuneId, duration, 1f);
            }

            // An empty list sends nothing.
            RequestRemoteCleanse(remote);

            // the spell's own declaration: glyph at the aim, a ring at the feet (SpellRunes guards and counts)
            SpellRunes.CastGlyph(caster, RuneId, 1.1f, ctx.AimDirection);
            SpellRunes.Ring(caster.transform.position, RuneId, radius);

            SpellFx.Play(caster.transform.position, Quaternion.identity,
                "vfx_HealthUpgrade", "vfx_offering");
            SpellFx.Play(caster.transform.position, Quaternion.identity,
                "fx_guardstone_activate", "vfx_odin_despawn");
            return true;
        }

        public override void Burst(BurstContext ctx)
        {
            // A burst cleanses only the local player and sends no request, so a burst whose owner
            // is on another machine does nothing here.
            if (!(ctx.Owner is Player owner) || owner != Player.m_localPlayer)
            {
                return;
            }

            CleanseLocal();
            SpellRunes.Proc(ctx, RuneId, ctx.FromArmor ? owner : null);
        }

        // Asks the server to cleanse allies by id.
        private static void RequestRemoteCleanse(List<ZDOID> targets)
        {
            if (targets.Count == 0)
            {
                return;
            }

            // Layout: an int count, then that many ZDOIDs. OnCleanseRequest reads them in the same
            // order.
            ZPackage pkg = new ZPackage();
            pkg.Write(targets.Count);
            foreach (ZDOID target in targets)
            {
                pkg.Write(target);
            }

            if (!RunicRpc.SendToServer(RequestName, pkg))
            {
                RunicConfig.LogDebug("Runic Freyr: Wunjo cleanse request not sent (no server connection).");
            }
        }

        // SERVER. A packet whose sender has not recently cast Wunjo, or has not learned it, is rejected, however
        // plainly its layout reads.
        private void OnCleanseRequest(RunicSender who, ZPackage pkg)
        {
            try
            {
                if (who == null || !RunicAuthority.ServerConsumeRecentCast(who.Uid, RuneId, CastWindowSeconds))
                {
                    return;
                }

                // Resolved live from the sender's entity, never from a cached object the caster might retain.
                if (!who.TryGetPosition(out Vector3 center))
                {
                    return;
                }

                // A dead caster never gets a say.
                ZDO caster = who.Character;
                // Only a valid character ZDO that reports death stops the request. A missing or
                // invalid one does not.
                if (caster != null && caster.IsValid() && caster.GetBool(ZDOVars.s_dead, false))
                {
                    return;
                }

                // The learned check applies only once the server is ready. Before that, the
                // recent-cast check is the only gate.
                if (RunicAuthority.IsServerReady && !RunicAuthority.ServerIsLearned(who.Uid, RuneId))
                {
                    return;
                }

                // A count this server will not walk.
                int count = pkg.ReadInt();
                // The whole packet is dropped when the count is outside 1..MaxTargets. A count of
                // 17 is refused outright, not trimmed.
                if (count <= 0 || count > MaxTargets || ZDOMan.instance == null)
                {
                    return;
                }

                // The same x1.5 Paladin bonus the client applies, read from the caster's synced
                // armor hashes.
                float searchRadius = Mathf.Max(0f, _radius.Value) * (ClassBonuses.WornFromZdo(caster) == RunicClass.Paladin ? 1.5f : 1f);
                // Radius 20 gives reach 28 (reachSq 784). A Paladin gets 30 + 8 = 38 (reachSq
                // 1444).
                float reach = searchRadius + RangeSlack;
                float reachSq = reach * reach;

                // One message per machine, however long the id list.
                HashSet<long> messaged = new HashSet<long>();

                for (int i = 0; i < count; i++)
                {
                    ZDOID targetId = pkg.ReadZDOID();
                    // The caster has already cleansed itself locally in Cast.
                    if (targetId.IsNone() || targetId == who.CharacterId)
                    {
                        continue;
                    }

                    ZDO target = ZDOMan.instance.GetZDO(targetId);

                    // Must be another PLAYER's character: a client's chosen id reaches nothing else.
                    if (target == null || !target.IsValid() || target.GetPrefab() != PlayerPrefab)
                    {
                        continue;
                    }

                    // Range is re-checked from their ZDO, not taken from the caster's "I was near them" claim. The search
                    // centre stays the caster's own ground: measuring both ends against the target is what lets an
                    // attacker extend the reach by the target's distance.
                    if ((target.GetPosition() - center).sqrMagnitude > reachSq)
                    {
                        continue;
                    }

                    // What is removed is their own machine's call, from its own statuses.
                    long owner = target.GetOwner();
                    // Owner 0 means no machine owns the ZDO. Only the first listed character of
                    // each owner is messaged, so every message names exactly one character.
                    if (owner == 0L || !messaged.Add(owner))
                    {
                        continue;
                    }

                    ZPackage noted = new ZPackage();
                    noted.Write(targetId);
                    RunicRpc.SendToClient(owner, CleansedName, noted);
                }
            }
            catch (System.Exception ex)
            {
                // A packet shorter than its count throws on read. Messages already sent for
                // earlier ids stay sent.
                RunicConfig.LogDebug("Runic Freyr: malformed Wunjo cleanse request dropped: " + ex.Message);
            }
        }

        // CLIENT: the ailments of THIS player, and only this player.
        private static void OnCleansed(ZPackage pkg)
        {
            try
            {
                ZDOID whom = pkg.ReadZDOID();

                Player local = Player.m_localPlayer;
                // A machine messaged about a character it no longer controls ignores the message.
                if (local != null && local.GetZDOID() == whom)
                {
                    CleanseLocal();
                }
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning("Runic: Wunjo cleanse failed on this client. Reason: " + ex.Message);
            }
        }

        // The local player's removable ailments.
        private static void CleanseLocal()
        {
            Player player = Player.m_localPlayer;
            // A dead player keeps its effects. A cleanse arriving during death is lost, not
            // queued.
            if (player == null || player.IsDead())
            {
                return;
            }

            SEMan se = player.GetSEMan();
            if (se == null)
            {
                return;
            }

            bool any = false;

            foreach (int hash in ParsedHashes())
            {
                if (se.RemoveStatusEffect(hash, true))
                {
                    any = true;
                }
            }

            // The message and effects play only when at least one listed effect was actually
            // removed.
            if (any)
            {
                player.Message(MessageHud.MessageType.TopLeft, "$runic_freyr_wunjo_cleansed");
                SpellFx.Play(player.GetCenterPoint(), Quaternion.identity,
                    "fx_DvergerMage_Support_hit", "vfx_HealthUpgrade");
            }
        }

        private static List<int> ParsedHashes()
        {
            string raw = _cleanseList != null ? _cleanseList.Value : DefaultCleanse;
            // The list is reparsed only when the config string changes. Before the first parse
            // both values may be null, and the empty list is returned.
            if (raw == _parsedFrom)
            {
                return CleanseHashes;
            }

            _parsedFrom = raw;
            CleanseHashes.Clear();

            foreach (string part in (raw ?? "").Split(','))
            {
                string name = part.Trim();
                if (name.Length > 0)
                {
                    // An unknown name still yields a hash, which simply matches no status effect.
                    CleanseHashes.Add(name.GetStableHashCode());
                }
            }

            return CleanseHashes;
        }
    }
}
