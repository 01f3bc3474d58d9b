/*
 * Kenaz tuning is bound into config entries during Setup, and the later stages read them.
 * SceneStage clones the donor bolt on first use, then rewrites its Projectile settings and rune
 * trail on every refresh. Cast spawns a copy of that prefab and hands it a HitData built from the
 * current config. Setup has to run before SceneStage or Cast, since both read the entries that
 * Bind fills. Burst does not use the bolt and deals its fire damage directly.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;
using CalneVio.Core;
using CalneVio.Core.Spells;
using CalneVio.Core.Vfx;

namespace CalneVio.Features.AettFreyr
{
    // Kenaz, the torch: a fire bolt cloned from staff_fireball_projectile (or
    // Imp_fireball_projectile when that is missing). The clone's cinder spawners
    // and on-hit spawns are removed, it never hits its owner or friendlies, and
    // its splash, gravity and lifetime come from config. The burst deals fire
    // damage to the burst target.
    internal sealed class KenazSpell : FreyrSpellBase
    {
        public const string BoltPrefab = "Runic_Kenaz_Bolt";

        private const string Donor = "staff_fireball_projectile";
        private const string FallbackDonor = "Imp_fireball_projectile";

        private ConfigEntry<float> _damage;
        private ConfigEntry<float> _speed;
        private ConfigEntry<float> _gravity;
        private ConfigEntry<float> _aoe;
        private ConfigEntry<float> _push;
        private ConfigEntry<float> _xpPerHit;
        private ConfigEntry<float> _burstShare;

        // The missing-bolt warning is logged once per session.
        private bool _missingWarned;

        public override string RuneId { get { return "Kenaz"; } }

        protected override void Bind()
        {
            _damage = Cfg("Fire Damage", 45f, "Fire damage of the bolt (applied as vanilla Burning), before skill and Mage scaling.");
            _speed = Cfg("Speed", 35f, "Bolt speed in metres per second.");
            _gravity = Cfg("Gravity", 1.5f, "Downward pull on the bolt. 0 = a perfectly straight shot.");
            _aoe = Cfg("Splash Radius", 1.5f, "Radius of the bolt's splash on impact. 0 = single target.");
            _push = Cfg("Push Force", 10f, "Knockback of the bolt.");
            _xpPerHit = Cfg("Skill XP Per Hit", 0.5f, "Freyr's Aett experience the caster gains each time the bolt hits a creature.");
            _burstShare = Cfg("Burst Share", 0.3f, "Burst fire damage as a share of the inscribed item's power.");

            RunicWords.Add(Tok + "_nobolt", "The torch will not kindle.");
        }

        public override void SceneStage()
        {
            GameObject bolt = PrefabCloner.Get(BoltPrefab);
            if (bolt == null)
            {
                // The primary donor is used when ZNetScene knows it, otherwise the fallback name
                // is tried. If cloning fails, no bolt exists and Cast reports the missing bolt.
                bolt = PrefabCloner.CloneScenePrefab(
                    ZNetScene.instance.GetPrefab(Donor) != null ? Donor : FallbackDonor, BoltPrefab);
                if (bolt == null) return;
                // Cinder spawners are stripped only from a fresh clone, because a prefab found
                // through PrefabCloner.Get already had them removed when it was created.
                foreach (CinderSpawner cinder in bolt.GetComponentsInChildren<CinderSpawner>(true))
                    Object.DestroyImmediate(cinder);
            }

            // Re-applied every refresh, clone or not, so the tuning reaches the bolt.
            Projectile projectile = bolt.GetComponent<Projectile>();
            if (projectile == null)
            {
                Plugin.Log.LogError("Runic: '" + BoltPrefab + "' has no Projectile component; Kenaz is disabled.");
                return;
            }
            projectile.m_aoe = Mathf.Max(0f, _aoe.Value);
            projectile.m_gravity = Mathf.Max(0f, _gravity.Value);
            projectile.m_hitOwner = false;
            projectile.m_hitFriendly = false;
            // An empty name leaves the projectile with no status effect of its own, so the fire
            // damage in the HitData is the bolt's only payload.
            projectile.m_statusEffect = "";
            projectile.m_spawnOnHit = null;
            projectile.m_spawnOnTtl = false;
            projectile.m_respawnItemOnHit = false;
            projectile.m_onlySpawnedProjectilesDealDamage = false;
            // The list is created when null so that Clear always has something to act on.
            if (projectile.m_randomSpawnOnHit == null) projectile.m_randomSpawnOnHit = new List<GameObject>();
            projectile.m_randomSpawnOnHit.Clear();
            // The lifetime is the time to cover about 60 m, clamped. At speed 35 it is 60/35 ≈
            // 1.71 s. At speed 60 it is 1 s, raised to 1.5 s. Any speed of 10 or less gives the 6
            // s ceiling.
            projectile.m_ttl = Mathf.Clamp(60f / Mathf.Max(5f, _speed.Value), 1.5f, 6f);

            RuneTrail trail = bolt.GetComponent<RuneTrail>();
            // The trail is added once and then re-tuned on every refresh.
            if (trail == null) trail = bolt.AddComponent<RuneTrail>();
            trail.RuneId = RuneId;
            trail.Size = 0.16f;
            trail.PerMetre = 8f;

            PrefabCloner.RegisterInZNetScene(bolt);
        }

        public override bool Cast(SpellContext ctx)
        {
            Player caster = ctx.Caster;
            if (caster == null) return false;
            GameObject prefab = PrefabCloner.Get(BoltPrefab);
            if (prefab == null)
            {
                // Only the log warning is limited to one per session; the caster gets the message
                // on every failed cast.
                if (!_missingWarned) Plugin.Log.LogWarning("Runic: 'Runic_Kenaz_Bolt' was never built; Kenaz cannot fire this session.");
                _missingWarned = true;
                SpellMessages.Tell(caster, Tok + "_nobolt");
                return false;
            }

            // A near-zero aim vector falls back to the caster's facing so the bolt always has a
            // direction.
            Vector3 direction = ctx.AimDirection.sqrMagnitude > 0.001f ? ctx.AimDirection.normalized : caster.transform.forward;
            // The bolt starts just below and ahead of the eye and, when the aim
            // point is more than a metre away, heads straight for it.
            Vector3 eye = caster.GetEyePoint();
            // The spawn point is 0.25 m under the eye and 0.8 m along the aim.
            Vector3 spawnPoint = eye + Vector3.down * 0.25f + direction * 0.8f;
            Vector3 toTarget = ctx.AimPoint - spawnPoint;
            // Because the bolt starts off the eye line, it is re-aimed at the aim point to hit
            // what the crosshair shows. That only happens when the point is more than 1 m away
            // (squared distance over 1); otherwise the original direction is kept.
            if (toTarget.sqrMagnitude > 1f) direction = toTarget.normalized;
            // The speed has a floor of 5 m/s, the same floor used when the lifetime is computed.
            Vector3 velocity = direction * Mathf.Max(5f, _speed.Value);

            GameObject bolt = Object.Instantiate(prefab, spawnPoint, Quaternion.LookRotation(direction));
            IProjectile projectile = bolt.GetComponent<IProjectile>();
            // A copy without IProjectile cannot be launched, so it is destroyed through ZNetScene
            // and the cast fails.
            if (projectile == null)
            {
                ZNetScene.instance.Destroy(bolt);
                return false;
            }

            // The fire damage is the config value times spell power: 45 × 1.2 gives 54 fire.
            HitData.DamageTypes damage = new HitData.DamageTypes { m_fire = Mathf.Max(0f, _damage.Value) * SpellScaling.SpellPower(ctx) };
            HitData hit = SpellHits.Make(caster, null, Aett.Freyr, direction, damage, _push.Value);
            hit.m_dodgeable = true;
            hit.m_blockable = true;
            // Skill XP is granted per creature hit, with negative config values floored at 0.
            hit.m_skillRaiseAmount = Mathf.Max(0f, _xpPerHit.Value);

            projectile.Setup(caster, velocity, -1f, hit, null, null);
            SpellFx.Play(spawnPoint, Quaternion.LookRotation(direction), "sfx_imp_fireball_launch", "sfx_GoblinShaman_fireball_launch");
            SpellRunes.CastGlyph(caster, RuneId, 0.7f, direction);
            return true;
        }

        public override void Burst(BurstContext ctx)
        {
            Character target = SpellTargets.BurstTarget(ctx, 5f);
            if (target == null || ctx.Owner == null) return;
            float amount = SpellScaling.BurstAmount(ctx, _burstShare.Value);
            // A zero or negative amount, for example from a Burst Share of 0, skips the hit and
            // its effects.
            if (amount <= 0f) return;

            Vector3 point = target.GetCenterPoint();
            HitData.DamageTypes damage = new HitData.DamageTypes { m_fire = amount };
            // The burst applies no knockback, and the hit direction runs from the owner toward the
            // target's centre.
            SpellHits.Deal(ctx.Owner, target, Aett.Freyr, damage, 0f, point - ctx.Owner.transform.position);
            SpellFx.Play(point, Quaternion.identity, "vfx_FireballHit", "fx_fireball_staff_explosion");
            SpellRunes.Proc(ctx, RuneId, target);
        }
    }
}
