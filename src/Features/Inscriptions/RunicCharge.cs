/*
 * Counts the local player's qualifying hits and blocks with an inscribed weapon or shield and
 * fires the inscription's spell burst when the count reaches a threshold. Attack and projectile
 * prefixes record what is in flight in static fields, so the Damage prefix, which runs inside
 * those calls, can tie a hit to a weapon; finalizers clear the fields even when the call throws.
 * Blocks follow the same pattern across the BlockAttack prefix, the AddStaggerDamage postfix and
 * the BlockAttack postfix. AddCharge keeps the count on the player's ZDO, resets it at the
 * threshold and calls Burst, which keeps its own damage from counting and then reports skill xp.
 */
using System;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using CalneVio.Core;
using CalneVio.Core.Authority;

namespace CalneVio.Features.Inscriptions
{
    // Inscribed weapons and shields build a charge. Every N qualifying non-armor landed hits
    // (or held blocks) progress the charge; reaching the threshold fires the inscription's burst.
    [HarmonyPatch]
    public static class RunicCharge
    {
        // The charge count lives on the local player's ZDO.
        private static Attack _attack;           // set by the melee and area attack prefixes, cleared by their finalizers
        /// <summary>
        /// Holds only one projectile at a time and is null outside an OnHit call.
        /// </summary>
        private static Projectile _projectile;   // set by the Projectile.OnHit prefix, cleared by its finalizer
        /// <summary>
        /// Reset by every OnHit prefix, so each projectile hit starts uncounted.
        /// </summary>
        private static bool _projectileCounted;  // this projectile already landed a counted hit
        /// <summary>
        /// True only while a spell's Burst runs; Damage and block hooks ignore everything in that
        /// window.
        /// </summary>
        private static bool _inBurst;            // burst-damage re-entrancy guard
        /// <summary>
        /// Limits the missing-spell warning to one per session, whichever rune caused it.
        /// </summary>
        private static bool _missingSpellLogged;

        // While the local player blocks, the AddStaggerDamage postfix records whether the block
        // left the guard intact; BlockAttack_Postfix falls back to stamina and the stagger bar
        // when no stagger damage was reported. The finalizer clears the state.
        private static Humanoid _blocking;
        /// <summary>
        /// True once the first stagger report for the current block has arrived; later reports are
        /// ignored.
        /// </summary>
        private static bool _guardKnown;
        /// <summary>
        /// Read only when _guardKnown is true.
        /// </summary>
        private static bool _guardHeld;
        /// <summary>
        /// Uses the config value, or 5 when it is unset, minus the class reduction, with a floor of
        /// 1. A reduction of 2 gives 3, and a reduction of 7 still gives 1.
        /// </summary>
        internal static int HitsNeeded(Humanoid h)
        {
            int base_ = RunicConfig.ChargeHitsToBurst != null ? RunicConfig.ChargeHitsToBurst.Value : 5;
            return Mathf.Max(1, base_ - ClassBonuses.ChargeHitReduction(h));
        }

        /// <summary>
        /// Returns 0 when the character has no valid network view or ZDO.
        /// </summary>
        internal static int ReadCharge(Character c)
        {
            ZDO zdo = (c != null && c.m_nview != null && c.m_nview.IsValid()) ? c.m_nview.GetZDO() : null;
            if (zdo == null) return 0;
            return zdo.GetInt(InscriptionSync.ChargeHash, 0);
        }

        // ---- hit attribution. The attack or projectile in flight owns the Damage call it makes;
        // each projectile counts at most once. ----

        [HarmonyPatch(typeof(Attack), nameof(Attack.DoMeleeAttack))]
        [HarmonyPrefix]
        private static void DoMeleeAttack_Prefix(Attack __instance) { _attack = __instance; }

        /// <summary>
        /// Returns the exception unchanged, so it only clears state and never hides an error.
        /// </summary>
        [HarmonyPatch(typeof(Attack), nameof(Attack.DoMeleeAttack))]
        [HarmonyFinalizer]
        private static Exception DoMeleeAttack_Finalizer(Exception __exception) { _attack = null; return __exception; }

        [HarmonyPatch(typeof(Attack), nameof(Attack.DoAreaAttack))]
        [HarmonyPrefix]
        private static void DoAreaAttack_Prefix(Attack __instance) { _attack = __instance; }

        [HarmonyPatch(typeof(Attack), nameof(Attack.DoAreaAttack))]
        [HarmonyFinalizer]
        private static Exception DoAreaAttack_Finalizer(Exception __exception) { _attack = null; return __exception; }

        /// <summary>
        /// The flag is reset here, before the Damage calls this hit makes.
        /// </summary>
        [HarmonyPatch(typeof(Projectile), nameof(Projectile.OnHit))]
        [HarmonyPrefix]
        private static void ProjectileOnHit_Prefix(Projectile __instance) { _projectile = __instance; _projectileCounted = false; }

        [HarmonyPatch(typeof(Projectile), nameof(Projectile.OnHit))]
        [HarmonyFinalizer]
        private static Exception ProjectileOnHit_Finalizer(Exception __exception) { _projectile = null; return __exception; }

        /// <summary>
        /// Bow damage counts only through the bow's own projectiles, and other weapons count only
        /// through melee or area attacks. An area swing that damages three enemies calls this three
        /// times and adds 3 charge, while one projectile adds at most 1.
        /// </summary>
        [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        [HarmonyPrefix]
        private static void Damage_Prefix(Character __instance, HitData hit)
        {
            if (_inBurst || hit == null || __instance == null) return;
            if (_attack == null && _projectile == null) return;
            try
            {
                Player owner = Player.m_localPlayer;
                if (owner == null) return;
                ItemDrop.ItemData item;
                if (_projectile != null)
                {
                    if (_projectileCounted || _projectile.m_owner != owner) return;
                    item = _projectile.m_weapon;
                    if (item == null || item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Bow) return;
                }
                else
                {
                    if (_attack.m_character != owner) return;
                    item = _attack.GetWeapon();
                    if (item == null || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow) return;
                }
                if (ItemRunes.IsArmor(item)) return;
                RuneDef rune = ItemRunes.GetInscription(item);
                if (rune == null || !ValidTarget(owner, __instance)) return;
                // Marked before AddCharge, so a second Damage call from the same projectile hit is
                // skipped at the check above.
                if (_projectile != null) _projectileCounted = true;
                AddCharge(owner, item, rune, 1, __instance, hit.m_point, false);
            }
            catch (Exception e) { Plugin.Log.LogError("Runic: Runic Charge hit hook failed (non-fatal): " + e); }
        }

        /// <summary>
        /// Other players count only when SpellKit allows harming them; any other character must be
        /// an enemy of the owner.
        /// </summary>
        private static bool ValidTarget(Player owner, Character target)
        {
            if (target == owner || target.IsDead()) return false;
            if (target is Player) return SpellKit.CanHarm(owner, target);
            return BaseAI.IsEnemy(owner, target);
        }

        // ---- blocking ----

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.BlockAttack))]
        [HarmonyPrefix]
        private static void BlockAttack_Prefix(Humanoid __instance)
        {
            // Only the local player's blocks are tracked.
            if (_inBurst || !(__instance is Player) || __instance != Player.m_localPlayer) return;
            _blocking = __instance;
            _guardKnown = false;
        }

        [HarmonyPatch(typeof(Character), nameof(Character.AddStaggerDamage))]
        [HarmonyPostfix]
        private static void AddStaggerDamage_Postfix(Character __instance, bool __result)
        {
            if (_blocking == null || _guardKnown || __instance != _blocking) return;
            _guardKnown = true;
            // A true result means the hit staggered the blocker. The guard held only if stamina
            // remains and no stagger occurred.
            _guardHeld = __instance.HaveStamina() && !__result;
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.BlockAttack))]
        [HarmonyPostfix]
        private static void BlockAttack_Postfix(Humanoid __instance, HitData hit, Character attacker, bool __result)
        {
            if (!__result || _inBurst || hit == null) return;
            try
            {
                Player owner = __instance as Player;
                if (owner == null || owner != Player.m_localPlayer) return;
                ItemDrop.ItemData shield = owner.GetCurrentBlocker();
                if (shield == null || shield.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Shield) return;
                if (ItemRunes.IsArmor(shield)) return;
                RuneDef rune = ItemRunes.GetInscription(shield);
                if (rune == null) return;
                // When no stagger damage was reported during this block, the guard counts as held
                // while the player has stamina and the stagger bar is below 99.9%.
                bool held = (_blocking == owner && _guardKnown) ? _guardHeld : owner.HaveStamina() && owner.GetStaggerPercentage() < 0.999f;
                if (!held) return;
                // A parry is a shield with a timed-block bonus above 1 and a block timer between
                // its -1 idle value and 0.25. It adds ParryChargeHits, floored at 1, so a setting
                // of 3 adds 3 instead of 1.
                int hits = shield.m_shared.m_timedBlockBonus > 1f && owner.m_blockTimer != -1f && owner.m_blockTimer < 0.25f
                    ? Mathf.Max(1, InscriptionsFeature.ParryChargeHits.Value) : 1;
                AddCharge(owner, shield, rune, hits, attacker, hit.m_point, true);
            }
            catch (Exception e) { Plugin.Log.LogError("Runic: Runic Charge block hook failed (non-fatal): " + e); }
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.BlockAttack))]
        [HarmonyFinalizer]
        private static Exception BlockAttack_Finalizer(Humanoid __instance, Exception __exception)
        {
            // Clears the block state only when this call is the recorded block.
            if (__instance == _blocking) { _blocking = null; _guardKnown = false; }
            return __exception;
        }

        // ---- the charge itself ----

        private static void AddCharge(Player owner, ItemDrop.ItemData item, RuneDef rune, int amount,
            Character target, Vector3 point, bool fromBlock)
        {
            // Only the ZDO owner writes the count; on other clients the hit adds nothing.
            if (owner.m_nview == null || !owner.m_nview.IsValid() || !owner.m_nview.IsOwner()) return;
            ZDO zdo = owner.m_nview.GetZDO();
            if (zdo == null) return;
            int needed = HitsNeeded(owner);
            // A negative stored value is read as 0. With 5 needed, a stored 4 plus a parry of 3
            // makes 7, so the count resets to 0 and the burst fires; the extra 2 are dropped.
            int count = Mathf.Max(0, zdo.GetInt(InscriptionSync.ChargeHash, 0)) + amount;
            InscriptionSync.Publish(owner);
            if (count < needed) { zdo.Set(InscriptionSync.ChargeHash, count); return; }
            zdo.Set(InscriptionSync.ChargeHash, 0);
            Burst(owner, item, rune, target, point, fromBlock);
        }

        private static void Burst(Player owner, ItemDrop.ItemData item, RuneDef rune,
            Character target, Vector3 point, bool fromBlock)
        {
            // Without a registered spell the count has already reset, no burst happens and no xp
            // is given.
            ISpell spell = SpellRegistry.Get(rune.Id);
            if (spell == null)
            {
                if (!_missingSpellLogged) { _missingSpellLogged = true; Plugin.Log.LogWarning("Runic: no spell registered for '" + rune.Id + "'; its inscription burst does nothing (logged once)."); }
                return;
            }
            BurstContext ctx = new BurstContext
            {
                Owner = owner, Target = target, Point = point, Item = item, Rune = rune,
                ItemPower = ItemPower(owner, item), SkillFactor = AettSkills.Factor(owner, rune.Aett),
                FromBlock = fromBlock
            };
            // Damage and blocks caused by the burst itself must not feed the charge; the finally
            // clears the guard even when the spell throws.
            _inBurst = true;
            try
            {
                spell.Burst(ctx);
                RunicConfig.LogDebug(string.Format("Runic: {0} burst from '{1}' (power {2:0.#}, skill {3:0.##}, block {4}).",
                    rune.Id, item.m_shared.m_name, ctx.ItemPower, ctx.SkillFactor, fromBlock));
            }
            catch (Exception e)
            {
                Plugin.Log.LogError(string.Format("Runic: the {0} burst threw (non-fatal): {1}", rune.Id, e));
            }
            finally { _inBurst = false; }
            // Runs after the catch, so xp is reported even when the burst threw; a negative
            // setting gives none.
            float xp = Mathf.Max(0f, InscriptionsFeature.BurstSkillXp.Value);
            if (xp > 0f && owner == Player.m_localPlayer) RunicAuthority.ReportXp(rune.Aett, xp);
        }

        /// <summary>
        /// A shield uses its base block power times the shield multiplier, and other items use
        /// total damage; both are then scaled by the burst multiplier and floored at 0. For
        /// example, block power 40 times 1.5 times 1.2 gives 72.
        /// </summary>
        internal static float ItemPower(Humanoid owner, ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null) return 0f;
            float basePower = item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield
                ? item.GetBaseBlockPower() * ClassBonuses.ShieldBurstMultiplier(owner)
                : item.GetDamage().GetTotalDamage();
            return Mathf.Max(0f, basePower * ClassBonuses.BurstMultiplier(owner));
        }
    }
}
