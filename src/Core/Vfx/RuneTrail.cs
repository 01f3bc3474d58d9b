/*
 * Builds, in Start, a looping world-space trail of rune glyphs tinted by the rune's Aett colour.
 * The component disables itself when the rune is unknown or no system could be created, and Size
 * and PerMetre are read only once, so later changes to them have no effect.
 */
using UnityEngine;

namespace CalneVio.Core.Vfx;

// A trail of rune particles that follows its object.

public sealed class RuneTrail : MonoBehaviour
{
    public string RuneId = "";
    public float Size = 0.16f;
    public float PerMetre = 10f;

    private void Start()
    {
        var rune = RuneCatalog.Get(RuneId);
        if (rune == null)
        {
            enabled = false;
            return;
        }

        var ps = RunePs.Create(transform, "Runic_RuneTrail", RuneVisuals.Primary(rune.Aett),
            out _);
        if (!ps)
        {
            enabled = false;
            return;
        }

        var main = ps.main;
        main.loop = true;
        // World space leaves emitted glyphs behind as the object moves, which draws the trail.
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.startLifetime = new ParticleSystem.MinMaxCurve(0.35f, 0.7f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(0f, 0.3f);
        main.startSize = new ParticleSystem.MinMaxCurve(Size * 0.6f, Size * 1.3f);
        main.maxParticles = 120;

        var em = ps.emission;
        em.rateOverTime = 6f;                        // always shimmering, even at a standstill
        // Adds PerMetre glyphs for each metre travelled.
        em.rateOverDistance = new ParticleSystem.MinMaxCurve(PerMetre);

        var shape = ps.shape;
        shape.enabled = true;
        shape.shapeType = ParticleSystemShapeType.Sphere;
        // Glyphs spawn within a sphere half as wide as Size.
        shape.radius = Size * 0.5f;

        RunePs.FadeInOut(ps, 0.08f);
        ps.Play();
    }
}
