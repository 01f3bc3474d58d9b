/*
 * A shared builder for the rune particle systems. Create makes a stopped system on a new child
 * object, using a tinted glyph-sheet material with a random glyph per particle; callers then set
 * emission, shape and lifetime and call Play. FixGlyph pins one glyph, and FadeInOut sets the
 * alpha over each particle's life.
 */
using UnityEngine;

namespace CalneVio.Core.Vfx;

// Builder for the Runic particle systems.

internal static class RunePs
{
    // Creates a particle system on its own renderer, with a material tinted to the node.
    internal static ParticleSystem Create(Transform parent, string name, Color color, out ParticleSystemRenderer renderer)
    {
        renderer = null;
        // Returns null when headless or no material exists; every caller checks for this.
        if (RuneVisuals.Headless)
            return null;
        var mat = RuneMaterials.Get(color);
        if (!mat)
            return null;

        var go = new GameObject(name);
        if (parent)
        {
            // Copies the parent's layer so the same cameras draw the particles.
            go.layer = parent.gameObject.layer;
            go.transform.SetParent(parent, false);
        }

        var ps = go.AddComponent<ParticleSystem>();
        // Keeps the new system idle until the caller has configured it and calls Play.
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

        var main = ps.main;
        main.playOnAwake = false;
        main.startColor = Color.white;              // the material carries the tint
        // Hierarchy scaling lets the parent's scale resize the particles.
        main.scalingMode = ParticleSystemScalingMode.Hierarchy;
        main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
        var uv = ps.textureSheetAnimation;
        uv.enabled = true;
        uv.numTilesX = RuneRaster.Columns;
        uv.numTilesY = RuneRaster.Rows;
        uv.animation = ParticleSystemAnimationType.WholeSheet;
        uv.timeMode = ParticleSystemAnimationTimeMode.Lifetime;
        // A zero frame rate keeps each particle on its start frame, which is drawn at random
        // across the glyph count.
        uv.frameOverTime = new ParticleSystem.MinMaxCurve(0f);
        uv.startFrame = new ParticleSystem.MinMaxCurve(0f, RuneGlyphs.Count);

        renderer = go.GetComponent<ParticleSystemRenderer>();
        renderer.renderMode = ParticleSystemRenderMode.Billboard;
        renderer.material = mat;
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        renderer.receiveShadows = false;

        return ps;
    }

    // Locks a system onto one glyph frame.
    internal static void FixGlyph(ParticleSystem ps, string runeId)
    {
        // An unknown rune leaves the random glyph choice in place.
        int index = RuneGlyphs.IndexOf(runeId);
        if (!ps || index < 0)
            return;
        var uv = ps.textureSheetAnimation;
        uv.startFrame = new ParticleSystem.MinMaxCurve(index);
    }

    // Fade in over the first slice of the life, hold, fade out over the last.
    internal static void FadeInOut(ParticleSystem ps, float peakAt = 0.12f)
    {
        var col = ps.colorOverLifetime;
        col.enabled = true;
        var g = new Gradient();
        // Alpha goes 0 at birth, 1 at peakAt, 0.55 at 60% of life and 0 at death; the colour keys
        // are white, so only alpha changes.
        g.SetKeys(
            new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
            new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, peakAt),
                    new GradientAlphaKey(0.55f, 0.6f), new GradientAlphaKey(0f, 1f) });
        col.color = new ParticleSystem.MinMaxGradient(g);
    }
}
