using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using CalneVio.Core;
using CalneVio.Core.Authority;

namespace CalneVio.Features.Inscriptions
{
    /// <summary>
    /// Rune armor, the passive half: every N hits taken, the inscribed helmet,
    /// chest and leg pieces of the wearer each discharge their rune's burst,
    /// aimed at the last attacker or, failing that, at the wearer.
    ///
    /// One counter for all three pieces, kept as an int in the player's ZDO
    /// and reset on every discharge.
    ///
    /// One burst per rune identity across all three slots: among pieces with
    /// the same rune, the one with more armor bursts.
    /// </summary>
    [HarmonyPatch]
    public static class ArmorCharge
    {
        /// <summary>
        /// Set while a spell bursts. Any RPC_Damage on this player during that time is not counted.
        /// </summary>
        private static bool _inBurst;
        private static bool _missingSpellLogged;

        /// <summary>
        /// Who last hit this client's player, or null. The burst is aimed at
        /// that attacker; null centres it on the wearer.
        /// </summary>
        private static Character _lastAttacker;

        internal static int HitsNeeded()
        {
            // Falls back to 5 when the setting is absent and is clamped to 1..63. At 1, every
            // counted hit bursts.
            return Mathf.Clamp(InscriptionsFeature.ArmorHitsToBurst != null
                ? InscriptionsFeature.ArmorHitsToBurst.Value : 5, 1, 63);
        }

        [HarmonyPatch(typeof(Character), "RPC_Damage"), HarmonyPrefix]
        private static void RPC_Damage_Prefix(Character __instance, HitData hit, out bool __state)
        {
            // Tells the postfix whether this hit passed every check. The postfix counts only hits
            // with it set.
            __state = false;
            if (_inBurst || hit == null)
            {
                return;
            }
            if (!(__instance is Player owner) || owner != Player.m_localPlayer)
            {
                return;
            }
            try
            {
                // Only the ZDO owner writes the counter, so only one client counts each hit.
                if (owner.m_nview == null || !owner.m_nview.IsValid() || !owner.m_nview.IsOwner())
                {
                    return;
                }
                if (owner.IsDead() || owner.IsTeleporting() || owner.InCutscene())
                {
                    return;
                }
                // A dodgeable hit taken during dodge invincibility doesn't count.
                if (hit.m_dodgeable && owner.IsDodgeInvincible())
                {
                    return;
                }
                Character attacker = hit.GetAttacker();
                if (attacker == null || attacker == owner)
                {
                    return;
                }
                // Hits from other players count only with PvP on or when the hit ignores PvP.
                if (attacker.IsPlayer() && !owner.IsPVPEnabled() && !hit.m_ignorePVP)
                {
                    return;
                }
                // Hits without damage don't count.
                if (hit.GetTotalDamage() <= 0.1f)
                {
                    return;
                }
                // Only a wearer with at least one inscribed armor piece charges.
                if (ItemRunes.GetInscription(owner.m_helmetItem) == null
                    && ItemRunes.GetInscription(owner.m_chestItem) == null
                    && ItemRunes.GetInscription(owner.m_legItem) == null)
                {
                    return;
                }
                __state = true;
                // Recorded in the prefix, but the hit is counted in the postfix once the original
                // method has run.
                _lastAttacker = attacker;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("Runic: armor charge hit check failed (non-fatal): " + ex);
            }
        }

        [HarmonyPatch(typeof(Character), "RPC_Damage"), HarmonyPostfix]
        private static void RPC_Damage_Postfix(Character __instance, HitData hit, bool __state)
        {
            if (!__state)
            {
                return;
            }
            try
            {
                Player owner = __instance as Player;
                // A hit that left the wearer dead or at zero health is not counted.
                if (owner == null || owner.IsDead() || owner.GetHealth() <= 0f)
                {
                    return;
                }
                // Checked again after the original method ran. If the hit now totals 0.1 or less,
                // it doesn't count.
                if (hit.GetTotalDamage() <= 0.1f)
                {
                    return;
                }
                AddHit(owner);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("Runic: armor charge hook failed (non-fatal): " + ex);
            }
        }

        private static void AddHit(Player owner)
        {
            if (owner.m_nview == null || !owner.m_nview.IsValid() || !owner.m_nview.IsOwner())
            {
                return;
            }
            ZDO zdo = owner.m_nview.GetZDO();
            if (zdo == null)
            {
                return;
            }
            // Publish the slot inscriptions before counting the hit.
            InscriptionSync.Publish(owner);
            int goal = HitsNeeded();
            // A negative stored value reads as 0. With a goal of 5, hits 1 to 4 are stored, and
            // the fifth resets to 0 and bursts.
            int next = Mathf.Max(0, zdo.GetInt(InscriptionSync.ArmorChargeHash, 0)) + 1;
            if (next < goal)
            {
                zdo.Set(InscriptionSync.ArmorChargeHash, next);
                return;
            }
            // Reset before bursting, so a burst that throws does not leave the counter at the
            // goal.
            zdo.Set(InscriptionSync.ArmorChargeHash, 0);
            Burst(owner);
        }

        /// <summary>
        /// One piece per distinct inscription, helmet then chest then legs. A
        /// burst is one spell: wearing the same rune twice is not a louder
        /// hit, it's the piece with more armor.
        /// </summary>
        private static List<ItemDrop.ItemData> PiecesToBurst(Player owner)
        {
            Dictionary<string, ItemDrop.ItemData> best =
                new Dictionary<string, ItemDrop.ItemData>();
            // Keeps first-seen order, helmet then chest then legs. On equal armor the earlier
            // piece stays, since the comparison is strict.
            List<string> order = new List<string>(3);
            foreach (ItemDrop.ItemData piece in new[]
            {
                owner.m_helmetItem, owner.m_chestItem, owner.m_legItem
            })
            {
                RuneDef rune = ItemRunes.GetInscription(piece);
                if (rune == null || !rune.ArmorOk
                    || !RuneCatalog.Available(rune) || !ItemRunes.IsArmor(piece))
                {
                    continue;
                }
                if (!best.TryGetValue(rune.Id, out ItemDrop.ItemData held))
                {
                    best[rune.Id] = piece;
                    order.Add(rune.Id);
                }
                else if (piece.GetArmor() > held.GetArmor())
                {
                    best[rune.Id] = piece;
                }
            }
            List<ItemDrop.ItemData> result = new List<ItemDrop.ItemData>(order.Count);
            foreach (string id in order)
            {
                result.Add(best[id]);
            }
            return result;
        }

        private static void Burst(Player owner)
        {
            Character target = _lastAttacker;
            // A dead attacker is dropped, so the burst centres on the wearer instead.
            if (target != null && target.IsDead())
            {
                target = null;
            }
            // Cleared so a later burst never aims at an attacker from an earlier round.
            _lastAttacker = null;
            Vector3 point = target != null
                ? target.GetCenterPoint()
                : owner.GetCenterPoint();

            foreach (ItemDrop.ItemData piece in PiecesToBurst(owner))
            {
                RuneDef rune = ItemRunes.GetInscription(piece);
                ISpell spell = SpellRegistry.Get(rune.Id);
                if (spell == null)
                {
                    if (!_missingSpellLogged)
                    {
                        _missingSpellLogged = true;
                        Plugin.Log.LogWarning(
                            $"Runic: no spell registered for '{rune.Id}'; its armor burst does nothing (logged once).");
                    }
                    continue;
                }
                // ItemPower is the piece's armor, scaled by its forge quality
                // and the wearer's class bonus.
                BurstContext ctx = new BurstContext
                {
                    Owner = owner,
                    Target = target,
                    Point = point,
                    Item = piece,
                    Rune = rune,
                    ItemPower = ArmorPower(owner, piece),
                    SkillFactor = AettSkills.Factor(owner, rune.Aett),
                    FromBlock = false,
                    FromArmor = true,
                };
                // Set per spell and cleared in finally, so a throwing spell cannot leave hit
                // counting switched off.
                _inBurst = true;
                try
                {
                    spell.Burst(ctx);
                    RunicConfig.LogDebug(
                        $"Runic: {rune.Id} armor burst from '{piece.m_shared.m_name}' (power {ctx.ItemPower:0.#}, skill {ctx.SkillFactor:0.##}).");
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogError($"Runic: the {rune.Id} armor burst threw (non-fatal): {ex}");
                }
                finally
                {
                    _inBurst = false;
                }
                // A negative setting counts as 0, and XP is reported once per piece that burst.
                float inscriptionXp = Mathf.Max(0f, InscriptionsFeature.BurstSkillXp.Value);
                if (inscriptionXp > 0f && owner == Player.m_localPlayer)
                {
                    RunicAuthority.ReportXp(rune.Aett, inscriptionXp);
                }
            }
        }

        internal static float ArmorPower(Humanoid owner, ItemDrop.ItemData piece)
        {
            if (piece?.m_shared == null)
            {
                return 0f;
            }
            // Armor at quality 1. Forge upgrades are applied as the separate factor below.
            float armor = piece.GetArmor(1, piece.m_worldLevel);
            // Step per forge upgrade: quality 1 factors to exactly 1. Clamped,
            // so a hand-edited negative can't flip a burst into a cure.
            float perUpgrade = InscriptionsFeature.ArmorBurstPerUpgrade?.Value ?? 0.25f;
            // For example, a step of 0.25 at quality 3 gives 1 + 0.25 * 2 = 1.5, so 20 armor
            // becomes 30 before the class multiplier. Quality 0 or 1 gives a factor of 1.
            float upgrades = 1f + Mathf.Max(0f, perUpgrade) * Mathf.Max(0, piece.m_quality - 1);
            return Mathf.Max(0f, armor * upgrades
                * ClassBonuses.BurstMultiplier(owner));
        }
    }
}
