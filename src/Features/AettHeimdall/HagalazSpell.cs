using System.Collections.Generic;
using BepInEx.Configuration;
using CalneVio.Core;
using CalneVio.Core.Spells;
using CalneVio.Core.Vfx;
using UnityEngine;

namespace CalneVio.Features.AettHeimdall
{
    /// <summary>
    /// Hail Storm: a short rain of hailstones over a circle at the aim point. Each
    /// stone is a clone of the ice staff's shard projectile with a configurable
    /// splash, no friendly or owner hits, no adrenaline, no status effect and
    /// none of the donor's spawns on hit, trailed by small runes.
    /// </summary>
    internal sealed class HagalazSpell : HeimdallSpell
    {
        internal const string DonorName = "staff_iceshard_projectile";
        internal const string HailName = "Runic_HagalazHail";

        private ConfigEntry<float> _frost, _pierce, _radius, _seconds, _splash, _burstShare;
        private ConfigEntry<int> _stones;

        public override string RuneId
        {
            get { return "Hagalaz"; }
        }

        public override void Init()
        {
            _frost = RunicConfig.Synced(Section, "Frost Damage Per Stone", 14f,
                "Frost damage of each hailstone before skill/class scaling.");
            _pierce = RunicConfig.Synced(Section, "Pierce Damage Per Stone", 4f,
                "Pierce damage of each hailstone before skill/class scaling.");
            _stones = RunicConfig.Synced(Section, "Hailstones", 16, "Hailstones per cast.");
            _radius = RunicConfig.Synced(Section, "Radius", 5f, "Radius of the hail area.");
            // The default hail duration equals MaxCastPower seconds.
            _seconds = RunicConfig.Synced(Section, "Seconds", MaxCastPower, "How long the hail lasts.");
            _splash = RunicConfig.Synced(Section, "Splash Radius", 1.2f,
                "Each hailstone's splash radius (Projectile.m_aoe).");
            _burstShare = RunicConfig.Synced(Section, "Burst Frost Share", 0.25f,
                "Burst: frost damage = item power × this × skill/class.");

            RunicWords.Add("$runic_spell_hagalaz", "Hailstorm");
            RunicRegistry.AddSceneStage("Heimdall Hagalaz hail", SceneStage);
        }

        /// <summary>Scene-stage clone and tweaks of the hailstone, once per scene load.</summary>
        private void SceneStage()
        {
            // The clone is rebuilt on every scene load. If it fails, Cast finds no prefab and
            // returns false.
            GameObject hail = PrefabCloner.CloneScenePrefab(DonorName, HailName);
            if (hail == null)
                return;
            PrefabCloner.RegisterInZNetScene(hail);

            Projectile shard = hail.GetComponent<Projectile>();
            if (shard == null)
            {
                Plugin.Log.LogError("Runic: Feature Lost - Hagalaz. Donor '" + DonorName +
                    "' has no Projectile component.");
                return;
            }
            // A negative splash setting is floored to no splash.
            shard.m_aoe = Mathf.Max(0f, _splash.Value);
            shard.m_hitOwner = false;          // no friendly hail
            shard.m_hitFriendly = false;
            shard.m_doOwnerRaytest = false;
            shard.m_adrenaline = 0f;
            if (shard.m_ttl < 3f)
                shard.m_ttl = 3f;              // it has to survive the fall
            shard.m_statusEffect = ""; // no status effect from the donor
            // The hail carries no spawn rig of its own: the source's crystal bursts
            // would shatter once per stone.
            shard.m_spawnOnHit = null;
            shard.m_spawnOnTtl = false;
            shard.m_respawnItemOnHit = false;
            shard.m_spawnItem = null;
            shard.m_onlySpawnedProjectilesDealDamage = false;
            shard.m_divideDamageBetweenProjectiles = false;
            shard.m_projectilesInheritHitData = false;
            // Some donors leave this list null, so it is created before it is cleared.
            if (shard.m_randomSpawnOnHit == null)
                shard.m_randomSpawnOnHit = new List<GameObject>();
            shard.m_randomSpawnOnHit.Clear();
            // A fresh, empty list replaces the donor's hit effects.
            shard.m_spawnOnHitEffects = new EffectList();
            // An existing RuneTrail is reused so a second one is never stacked on the clone.
            RuneTrail trail = hail.GetComponent<RuneTrail>() ?? hail.AddComponent<RuneTrail>();
            trail.RuneId = RuneId;
            trail.Size = 0.12f;
            trail.PerMetre = 3f;
        }

        public override bool Cast(SpellContext ctx)
        {
            GameObject prefab = PrefabCloner.Get(HailName);
            if (prefab == null)
                return false;

            float power = SpellScaling.SpellPower(ctx);
            HitData.DamageTypes damage = new HitData.DamageTypes
            {
                m_frost = Mathf.Max(0f, _frost.Value) * power,
                m_pierce = Mathf.Max(0f, _pierce.Value) * power
            };

            Vector3 center = SpellTargets.GroundPoint(ctx.AimPoint);
            float radius = Mathf.Max(0.5f, _radius.Value);
            // The driver lives on its own object and destroys itself once the storm ends.
            GameObject driver = new GameObject("Runic_HailDriver");
            HailDriver hail = driver.AddComponent<HailDriver>();
            // The stone count is clamped to 1..200 and the duration to 0.1 s or more. This keeps
            // the driver's per-stone division away from zero.
            hail.Begin(ctx.Caster, prefab, center, radius, Mathf.Clamp(_stones.Value, 1, 200),
                Mathf.Max(0.1f, _seconds.Value), damage);

            SpellFx.Play(ctx.AimPoint, "fx_fenring_frost_hand_aoestart");
            SpellRunes.CastGlyph(ctx.Caster, RuneId);
            SpellRunes.Ring(center, RuneId, radius);
            return true;
        }

        public override void Burst(BurstContext ctx)
        {
            if (!SpellTargets.IsLiveFoe(ctx.Owner, ctx.Target))
                return;
            float amount = SpellScaling.BurstAmount(ctx, _burstShare.Value);
            if (amount <= 0f)
                return;
            if (!SpellHits.Deal(ctx.Owner, ctx.Target, Aett.Heimdall, new HitData.DamageTypes { m_frost = amount }))
                return;
            SpellFx.Play(ctx.Target.GetCenterPoint(), "fx_iceshard_hit");
            SpellRunes.Proc(ctx, RuneId);
        }
    }

    /// <summary>
    /// Reusable AOE driver: takes point, radius, count and damage and drops the
    /// given projectile prefab at random points inside the circle, evenly spread
    /// over its duration. Each stone starts at a fixed drop height - or just
    /// under whatever roof sits over it - with a little sideways offset, and flies
    /// at constant speed into the ground. Every stone carries the full damage and
    /// an even share of one skill raise. The driver ends when its stones are
    /// spent or the caster is gone or dead.
    /// </summary>
    internal sealed class HailDriver : MonoBehaviour
    {
        private const float DropHeight = 14f;
        private const float DropSpeed = 32f;

        private Player _caster;
        private GameObject _prefab;
        private Vector3 _center;
        private float _radius;
        private int _remaining;
        private float _interval;
        private float _timer;
        private HitData.DamageTypes _damage;
        private float _raisePerStone;

        public void Begin(Player caster, GameObject prefab, Vector3 center, float radius, int stones,
            float seconds, HitData.DamageTypes damage)
        {
            _caster = caster;
            _prefab = prefab;
            _center = center;
            _radius = radius;
            _remaining = stones;
            // Begin expects stones above zero. 16 stones over 4 s drop one every 0.25 s.
            _interval = seconds / stones;
            // Starting the timer at zero drops the first stone on the first Update.
            _timer = 0f;
            _damage = damage;
            // 16 stones give 0.0625 each, so a full storm adds up to one skill raise.
            _raisePerStone = 1f / stones;
        }

        private void Update()
        {
            // Once the caster dies or leaves, stones not yet dropped are dropped no more.
            if (_caster == null || _caster.IsDead() || _prefab == null || _remaining <= 0)
            {
                Destroy(gameObject);
                return;
            }
            _timer -= Time.deltaTime;
            // Several stones can drop in one long frame. Adding the interval back keeps the
            // leftover time, so the count still fits the duration.
            while (_timer <= 0f && _remaining > 0)
            {
                _remaining--;
                _timer += _interval;
                DropOne();
            }
        }

        /// <summary>
        /// One stone: from the drop height (or just shy of a roof over the drop
        /// point) down to the ground, aimed a touch off-vertical and flying at
        /// constant speed.
        /// </summary>
        private void DropOne()
        {
            try
            {
                // The drop point is random anywhere inside the circle, not only on its rim.
                Vector2 flat = UnityEngine.Random.insideUnitCircle*_radius;
                Vector3 ground = _center + new Vector3(flat.x, 0f,     flat.y);
                float height = DropHeight;
                // A roof straight over the drop point shortens the fall.
                if (SpellTargets.HasRoof(ground, DropHeight, out Vector3 roof))
                    height = Mathf.Max(1.5f, roof.y - (ground.y + 0.5f) - 0.3f);
                Vector3 start =
                    ground + Vector3.up*height + new Vector3(UnityEngine.Random.Range(-0.5f, 0.5f), 0f,
                        UnityEngine.Random.Range(-0.5f, 0.5f));
                // The vector's length is the speed. A full 14 m fall at 32 m/s takes about 0.44 s.
                Vector3 dir = (ground - start).normalized*DropSpeed;

                GameObject obj = Object.Instantiate(_prefab, start, Quaternion.LookRotation(dir));
                IProjectile shard = obj.GetComponent<IProjectile>();
                if (shard == null)
                    return;

                HitData hit = SpellHits.Make(_caster, null, Aett.Heimdall, dir, _damage);
                // Hailstones can be blocked and dodged like the donor's shard.
                hit.m_blockable = true;
                hit.m_dodgeable = true;
                hit.m_skillRaiseAmount = _raisePerStone;
                shard.Setup(_caster, dir, -1f, hit, null, null);
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("Runic: Hagalaz hailstone failed. Reason: " + e.Message);
                _remaining = 0; // one broken stone breaks the storm, not the game
            }
        }
    }
}
