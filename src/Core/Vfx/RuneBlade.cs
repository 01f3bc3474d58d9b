/*
 * Hangs a looping rune-glyph particle system along a weapon's blade, with emission scaled by a
 * charge level from 0 to 1. Apply adds or reuses the component and calls Set, which rebuilds the
 * system when the rune changes and re-scales emission when the charge moves by more than 0.01.
 * Rebuild finds the largest mesh and takes the blade line from its bounding box, or from the
 * weapon trail's base and tip. It then creates the system through RunePs, styles it by the rune's
 * BladeStyle and records the emission that ApplyCharge scales. The particle object lives as a
 * child and is destroyed together with the component.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace CalneVio.Core.Vfx;

// Rune particles along a weapon's blade, scaled by the fused socket's charge.

public sealed class RuneBlade : MonoBehaviour
{
    // Attaches the rune particles to a spawned copy of the weapon.
    // `charge01` is the fused socket's hit-drain level.
    public static void Apply(GameObject itemInstance, string runeId, float charge01)
    {
        // Does nothing without an instance, on a headless build, or for a rune the catalog does
        // not know.
        if (!itemInstance || RuneVisuals.Headless || RuneCatalog.Get(runeId) == null)
            return;

        // Reusing an existing component keeps repeated calls from stacking particle systems.
        var blade = itemInstance.GetComponent<RuneBlade>();
        if (!blade)
            blade = itemInstance.AddComponent<RuneBlade>();
        blade.Set(runeId, charge01);
    }

    public static void Remove(GameObject itemInstance)
    {
        // Destroying the component runs OnDestroy, which also removes the particle object.
        var blade = itemInstance ? itemInstance.GetComponent<RuneBlade>() : null;
        if (blade)
            Object.Destroy(blade);
    }

    private string _rune;
    private ParticleSystem _ps;
    /// <summary>
    /// -1 lies outside 0..1, so the first Set always applies the charge.
    /// </summary>
    private float _charge = -1f;

    private BladeStyle _style;
    // Emission as built, before charge scaling.
    private float _baseRate;
    private float _baseDistanceRate;
    private short _baseBurst;

    private void Set(string runeId, float charge01)
    {
        if (_rune != runeId)
        {
            _rune = runeId;
            Rebuild();
            // Rebuild leaves emission at full, uncharged rates, so the reset forces the current
            // charge onto the new system.
            _charge = -1f;
        }

        charge01 = Mathf.Clamp01(charge01);
        if (Mathf.Abs(charge01 - _charge) > 0.01f)
            ApplyCharge(charge01);
    }

    private void OnDestroy()
    {
        if (_ps)
            Object.Destroy(_ps.gameObject);
    }

    private void Rebuild()
    {
        if (_ps)
            Object.Destroy(_ps.gameObject);
        _ps = null;

        // Span the blade's long axis; width is the second-largest mesh dimension.
        var mesh = LargestMesh();
        if (!mesh)
            return;

        // Maps the mesh's local space into this object's space, so every point below is relative
        // to the item root.
        var local = transform.worldToLocalMatrix * mesh.transform.localToWorldMatrix;
        var b = mesh.sharedMesh.bounds;
        int main = LongestAxis(b.size);
        var pivot = local.MultiplyPoint3x4(b.center);
        var axis = Axis(main);
        var ext = local.MultiplyVector(axis * b.extents[main]);
        var a = pivot + ext;
        var c = pivot - ext;
        // The end nearer this object's origin becomes the start. Example: pivot (0,0.5,0) with
        // extent (0,0.4,0) gives ends at y 0.9 and 0.1, so the origin is at 0.1 and dir is
        // (0,0.8,0).
        bool forward = a.sqrMagnitude <= c.sqrMagnitude;
        var origin = forward ? a : c;
        var dir = (forward ? c : a) - origin;
        if (dir.sqrMagnitude < 1e-8f)
            return;
        int span = SecondAxis(b.size, main);
        const float bladeMinWidth = 0.02f;                 // metres: floor for paper-thin meshes
        var width = local.MultiplyVector(Axis(span) * b.size[span]);
        float bladeWidth = Mathf.Max(bladeMinWidth, width.magnitude);

        // When the model carries the equip trail's base and tip, run the rune along that line
        // instead of the bounding box. Otherwise the box start is moved forward by the skipped span.
        float skip = 0.32f;
        var trail = GetComponentInChildren<MeleeWeaponTrail>(true);
        if (trail && trail._base && trail._tip)
        {
            var baseLocal = transform.InverseTransformPoint(trail._base.position);
            var tipLocal = transform.InverseTransformPoint(trail._tip.position);
            // The trail line is used only when base and tip are more than 0.1 m apart.
            if ((tipLocal - baseLocal).sqrMagnitude > 0.01f)
            {
                origin = baseLocal;
                dir = tipLocal - origin;
                skip = 0f;
            }
        }

        var color = RuneVisuals.Primary(_rune);
        _ps = RunePs.Create(transform, "Runic_RuneBlade", color, out _);
        if (!_ps)
            return;

        // Example: with skip 0.32 and a 1 m line, the box is 0.68 m long and centred at 0.66 m
        // along dir.
        float length = dir.magnitude * (1f - skip);
        var tr = _ps.transform;
        tr.localPosition = origin + dir * (skip + (1f - skip) * 0.5f);
        // The box's long axis is local up (shape.scale.y = length), so up is turned onto the blade
        // line.
        tr.localRotation = Quaternion.FromToRotation(Vector3.up, dir.normalized);

        _style = RuneVisuals.StyleOf(_rune);
        // Example: a 0.1 m wide blade gives 0.055 m glyphs; the result is clamped to 0.03..0.14.
        float particleSize = Mathf.Clamp(bladeWidth * 0.55f, 0.03f, 0.14f);
        ConfigureStyle(_ps, _style, particleSize, bladeWidth, length);
        RunePs.FadeInOut(_ps, _style == BladeStyle.Crackle ? 0.05f : 0.12f);

        var em = _ps.emission;
        // Read after ConfigureStyle, so ApplyCharge scales the style's own rates and only the
        // first burst.
        _baseRate = em.rateOverTimeMultiplier;
        _baseDistanceRate = em.rateOverDistanceMultiplier;
        _baseBurst = em.burstCount > 0 ? em.GetBurst(0).maxCount : (short)0;
        _ps.Play();
    }

    // One distinct look per blade style.
    private static void ConfigureStyle(ParticleSystem ps, BladeStyle style, float particleSize, float width, float length)
    {
        // Sets the shared box shape and size range, then lets each style override emission and
        // motion; the default case keeps only these shared settings.
        var main = ps.main;
        var em = ps.emission;
        var shape = ps.shape;
        // A box along the blade: `length` on its long axis, `width` across.
        shape.enabled = true;
        shape.shapeType = ParticleSystemShapeType.Box;
        shape.scale = new Vector3(width * 0.55f, length, width * 0.55f);
        main.loop = true;
        main.maxParticles = 90;
        main.startSize = new ParticleSystem.MinMaxCurve(particleSize * 0.6f, particleSize * 1.4f);

        switch (style)
        {
            default:
                break;

            // Motes that fall off the blade.
            case BladeStyle.Drip:
                main.simulationSpace = ParticleSystemSimulationSpace.World;
                main.startLifetime = new ParticleSystem.MinMaxCurve(0.8f, 1.9f);
                main.startSpeed = new ParticleSystem.MinMaxCurve(0f, 0.12f);
                main.gravityModifier = 0.35f;
                em.rateOverTime = 9f;
                em.rateOverDistance = 7f;
                break;

            // Lit motes that drift up.
            case BladeStyle.Rise:
                main.simulationSpace = ParticleSystemSimulationSpace.World;
                main.startLifetime = new ParticleSystem.MinMaxCurve(1f, 2.2f);
                main.startSpeed = new ParticleSystem.MinMaxCurve(0.02f, 0.15f);
                main.gravityModifier = -0.12f;
                em.rateOverTime = 8f;
                em.rateOverDistance = 4f;
                var riseNoise = ps.noise;
                riseNoise.enabled = true;
                riseNoise.strength = 0.15f;
                riseNoise.frequency = 0.8f;
                break;

            // Glyphs that orbit the blade.
            case BladeStyle.Swirl:
                // Local space keeps the orbiting glyphs attached to the blade as it moves.
                main.simulationSpace = ParticleSystemSimulationSpace.Local;
                main.startLifetime = new ParticleSystem.MinMaxCurve(1.2f, 2f);
                main.startSpeed = 0f;
                main.gravityModifier = 0f;
                // A wider box than the other styles, so the orbits circle outside the blade.
                shape.scale = new Vector3(width * 1.6f, length, width * 1.6f);
                em.rateOverTime = 12f;
                var orbit = ps.velocityOverLifetime;
                orbit.enabled = true;
                orbit.space = ParticleSystemSimulationSpace.Local;
                orbit.orbitalY = new ParticleSystem.MinMaxCurve(2.5f, 4f);
                orbit.y = new ParticleSystem.MinMaxCurve(-0.04f, 0.04f);
                orbit.radial = new ParticleSystem.MinMaxCurve(0.02f);
                break;

            // Sparks thrown off the weapon as it moves.
            case BladeStyle.FlyOff:
                main.simulationSpace = ParticleSystemSimulationSpace.World;
                main.startLifetime = new ParticleSystem.MinMaxCurve(0.35f, 0.8f);
                main.startSpeed = new ParticleSystem.MinMaxCurve(1.2f, 2.8f);
                main.gravityModifier = 0f;
                shape.randomDirectionAmount = 1f;
                em.rateOverTime = 4f;
                em.rateOverDistance = 16f;
                var inherit = ps.inheritVelocity;
                inherit.enabled = true;
                inherit.mode = ParticleSystemInheritVelocityMode.Initial;
                inherit.curve = new ParticleSystem.MinMaxCurve(0.5f);
                var limit = ps.limitVelocityOverLifetime;
                limit.enabled = true;
                limit.drag = new ParticleSystem.MinMaxCurve(2.5f);
                break;

            // A short-lived, jittering discharge down the blade.
            case BladeStyle.Crackle:
                main.simulationSpace = ParticleSystemSimulationSpace.World;
                main.startLifetime = new ParticleSystem.MinMaxCurve(0.08f, 0.25f);
                main.startSpeed = new ParticleSystem.MinMaxCurve(0.2f, 0.9f);
                main.gravityModifier = 0f;
                shape.randomDirectionAmount = 1f;
                em.rateOverTime = 2f;
                // Every 0.35 s, with 80% probability, 3 to 8 sparks burst out.
                em.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)3, (short)8, -1, 0.35f) { probability = 0.8f } });
                var crackleNoise = ps.noise;
                crackleNoise.enabled = true;
                crackleNoise.strength = 1.2f;
                crackleNoise.frequency = 6f;
                crackleNoise.scrollSpeed = 3f;
                break;

            // Regular bursts that swell outwards.
            case BladeStyle.Pulse:
                main.simulationSpace = ParticleSystemSimulationSpace.World;
                main.startLifetime = new ParticleSystem.MinMaxCurve(0.6f, 0.9f);
                main.startSpeed = new ParticleSystem.MinMaxCurve(0.5f, 0.9f);
                main.gravityModifier = 0f;
                shape.randomDirectionAmount = 1f;
                em.rateOverTime = 1.5f;
                // A burst of 8 to 12 every 1.25 s, each glyph growing from 0.6 to 1.5 times its
                // start size.
                em.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)8, (short)12, -1, 1.25f) });
                var grow = ps.sizeOverLifetime;
                grow.enabled = true;
                grow.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0.6f, 1f, 1.5f));
                break;
        }
    }

    // Re-derives the emission rates from the current charge on an existing system.
    private void ApplyCharge(float c)
    {
        _charge = c;
        if (!_ps)
            return;

        // Maps charge 0..1 to 0.6..2.0 times the base rates. Example: charge 0.5 gives 1.3.
        float mult = 0.6f + 1.4f * c;
        var em = _ps.emission;
        em.rateOverTimeMultiplier = _baseRate * mult;
        em.rateOverDistanceMultiplier = _baseDistanceRate * mult;
        if (em.burstCount > 0 && _baseBurst > 0)
        {
            var burst = em.GetBurst(0);
            // Rounding never drops a burst below one particle.
            burst.maxCount = (short)Mathf.Max(1, Mathf.RoundToInt(_baseBurst * mult));
            em.SetBurst(0, burst);
        }

        // Fade the sprite colour so the light visibly thins as the rune is consumed.
        var main = _ps.main;
        main.startColor = new Color(1f, 1f, 1f, 0.55f + 0.45f * c);
    }

    /// <summary>
    /// Picks the mesh with the longest bounding-box diagonal, ignoring meshes that have no shared
    /// mesh or sit under any particle system, this component's own included; ties keep the first
    /// found.
    /// </summary>
    private MeshFilter LargestMesh()
    {
        MeshFilter best = null;
        float bestSize = 0f;
        foreach (var mf in GetComponentsInChildren<MeshFilter>(true))
        {
            if (!mf.sharedMesh)
                continue;
            if (mf.GetComponentInParent<ParticleSystem>())
                continue;                   // skip particle geometry
            float s = mf.sharedMesh.bounds.size.magnitude;
            if (s > bestSize)
            {
                bestSize = s;
                best = mf;
            }
        }
        return best;
    }

    private static int LongestAxis(Vector3 s) =>
        s.x >= s.y && s.x >= s.z ? 0 : (s.y >= s.z ? 1 : 2);

    private static int SecondAxis(Vector3 s, int main)
    {
        int a = (main + 1) % 3, b = (main + 2) % 3;
        // The larger of the two remaining axes; a tie picks the one after main.
        return s[a] >= s[b] ? a : b;
    }

    private static Vector3 Axis(int i) =>
        i == 0 ? Vector3.right : (i == 1 ? Vector3.up : Vector3.forward);
}
