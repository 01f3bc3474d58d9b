using System;
using System.Collections.Generic;
using UnityEngine;

namespace CalneVio.Features.Inscriptions
{
    /// <summary>
    /// Rune light for worn gear, layered on the piece's own look -- never a wholesale retint.
    ///
    /// The renderer keeps its shader and texture; only a PRIVATE clone of its material receives
    /// colour-and-intensity emission, keeping the existing emission MAP when present. The original
    /// shared materials are restored on Undress.
    ///
    /// Ordinary gear gets emission on every emissive material. Class armour is the only exception:
    /// only the class-authored glyph materials are cloned and lit, so the rest of the suit stays as is.
    /// No shader, texture, mesh, transform or layer is changed.
    ///
    /// Headless: nothing is attached.
    /// </summary>
    internal sealed class ArmorGlow : MonoBehaviour
    {
        // Class cosmetics are the only authored glyph graph we can promote structurally: class pieces are
        // recognised by their transform name and their glyph materials by their material name.
        private const string ClassPiecePrefix = "RunicArmor_";
        private const string GlyphMaterialPrefix = "Runic_Armor_Glyph_";
        // Fallback peak when a glyph material's own emission colour is black; a nonblack value of the
        // material remains authoritative.
        private const float DefaultPeak = 2.4f;

        private readonly List<Renderer> _renderers = new List<Renderer>();
        private readonly List<Material[]> _originals = new List<Material[]>();
        private readonly List<Material> _clones = new List<Material>();
        private readonly List<float> _peak = new List<float>();
        private bool _class;
        private bool _undressed;

        /// <summary>True when this wearer received class-glyph promotion; false means ordinary emission.</summary>
        internal bool IsClassPiece { get { return _class; } }

        // Last Apply() inputs: the inscription's render cadence calls repeatedly even on a
        // stable spell, so an unchanged request must not reach the renderer every pass.
        private float _kLevel = -1f;
        private float _kFlare = -1f;
        private float _kGain = -1f;
        private int _kRgb = -1;

        /// <summary>
        /// Attaches a glow to the instance's renderers, or null when there is nothing
        /// to glow (the broken case degrades to a bare item with its inscription still present).
        /// </summary>
        internal static ArmorGlow Dress(GameObject instance, Color colour, float level, float flare)
        {
            if (instance == null || InscriptionGlow.Headless) return null;
            // Restore the previous glow first, so Build snapshots the real shared materials and
            // not the old clones. Its deferred Destroy finds _undressed set and does nothing more.
            // Every one is undone: an earlier one undone this frame still waits for its Destroy.
            foreach (var previous in instance.GetComponents<ArmorGlow>()) previous.Undress();
            var glow = instance.AddComponent<ArmorGlow>();
            try
            {
                glow.Build(instance);
                // Nothing emissive anywhere: remove the component rather than leave an empty glow
                // attached.
                if (glow._clones.Count == 0)
                {
                    glow.Undress();
                    return null;
                }
                glow.Apply(colour, level, flare, true);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Runic: armor glow on '" + instance.name + "' failed (visuals only): " + e.Message);
                // Undress also destroys clones made before the failure; renderers not yet swapped
                // still hold their originals.
                glow.Undress(); // degrade to a bare worn item
                return null;
            }
            return glow;
        }

        /// <summary>
        /// Class clothing names its transforms "RunicArmor_*". A matching transform anywhere under the
        /// instance (inactive ones included) therefore identifies a class-owned wearer; other gear keeps
        /// the ordinary path.
        /// </summary>
        private static bool HasClassPiece(GameObject instance)
        {
            var transforms = instance.GetComponentsInChildren<Transform>(true);
            foreach (var piece in transforms)
            {
                if (piece == null || !piece.name.StartsWith(ClassPiecePrefix, StringComparison.Ordinal)) continue;
                return true;
            }
            return false;
        }

        private void Build(GameObject instance)
        {
            _class = HasClassPiece(instance);
            foreach (var r in instance.GetComponentsInChildren<Renderer>(true))
            {
                // Particle, line and trail renderers are skipped, so the spark systems GearFx
                // parents under a wearer keep the shared rune material.
                if (r == null || r is ParticleSystemRenderer || r is LineRenderer || r is TrailRenderer) continue;
                var originals = r.sharedMaterials;
                if (originals == null || originals.Length == 0) continue;
                var mats = new Material[originals.Length];
                var changed = false;
                for (var i = 0; i < originals.Length; i++)
                {
                    var src = originals[i];
                    mats[i] = src;
                    // Slots failing these checks keep the source material; a renderer with no
                    // qualifying slot is never swapped.
                    if (src == null || src.shader == null || src.shader.name == "Hidden/InternalErrorShader" || !src.HasProperty(InscriptionGlow.EmissionColorId)) continue;
                    if (_class)
                    {
                        // Minimal class path: change only the authored glyph material. A material
                        // that is no glyph is outside this rune-owned effect, not a reason to
                        // recolour the whole figure.
                        if (!src.name.StartsWith(GlyphMaterialPrefix, StringComparison.Ordinal)) continue;
                        var baseColor = src.GetVector(InscriptionGlow.EmissionColorId);
                        // The brightest authored channel is the glyph's peak. Example: emission
                        // (0, 1.8, 3.0) gives 3.0; black gives DefaultPeak.
                        var peakColor = Mathf.Max(baseColor.x, Mathf.Max(baseColor.y, baseColor.z));
                        // Private per-wearer clone -- never mutates the shared suit material. Source
                        // shader/texture untouched.
                        var c = new Material(src) { name = src.name + "_Worn" };
                        mats[i] = c;
                        // _clones and _peak stay index-aligned; Apply scales _clones[i] by
                        // _peak[i].
                        _clones.Add(c); _peak.Add(peakColor > 0.01f ? peakColor : DefaultPeak);
                        changed = true;
                        continue;
                    }
                    // Private per-wearer clone, keeping the renderer's OWN shader and texture, and its
                    // existing emission MAP when it has one.
                    var m = new Material(src) { name = src.name + "_RunicArmor" };
                    var hasMap = m.HasProperty(InscriptionGlow.EmissionMapId) && m.GetTexture(InscriptionGlow.EmissionMapId) != null;
                    var shaderName = m.shader == null ? "" : m.shader.name;
                    var isCreature = shaderName.StartsWith("Custom/Creature", StringComparison.Ordinal);
                    // Creature-shader materials are left without the emission keyword; all others enable it.
                    if (!isCreature) { m.EnableKeyword("_EMISSION"); m.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive; }
                    mats[i] = m;
                    // With an emission map the base is 1.4, without one a low flat 0.22.
                    _clones.Add(m); _peak.Add(hasMap ? 1.4f : 0.22f);
                    changed = true;
                }
                if (!changed) continue; // nothing emissive: the renderer keeps its shared material untouched
                // _renderers and _originals stay index-aligned for Undress. The swap happens only
                // after every slot of this renderer is built.
                _renderers.Add(r); _originals.Add(originals); r.sharedMaterials = mats;
            }
        }

        /// <summary>Recolour/retune the private clones in place; cheap to call on a self-stopping cadence.</summary>
        internal void Apply(Color colour, float level, float flare, bool force = false)
        {
            // After Undress the clone lists are empty, so this also stops late calls from the
            // render cadence.
            if (_undressed) return;
            // A missing setting counts as full strength; negative values clamp to 0, which leaves
            // the clones black.
            var gain = Mathf.Max(0f, InscriptionsFeature.GlowIntensity != null ? InscriptionsFeature.GlowIntensity.Value : 1f);
            // 5% steps stay below any visible threshold while turning a slider drag into a few brief
            // states, not a per-percentage retune round trip.
            level = Mathf.Round(Mathf.Clamp01(level) * 20f) / 20f;
            flare = Mathf.Round(Mathf.Clamp01(flare) * 10f) / 10f;
            var c32 = (Color32)colour;
            // Packs the colour into one 24-bit key for change detection, alpha ignored. Example:
            // Color32(255, 128, 0) gives 255 | 128 << 8 = 33023.
            var rgb = c32.r | c32.g << 8 | c32.b << 16;
            // The -1 sentinels can never equal a clamped level, flare, non-negative gain or packed
            // colour, so the first call always writes even without force.
            if (!force && Mathf.Approximately(level, _kLevel) && Mathf.Approximately(flare, _kFlare)
                && Mathf.Approximately(gain, _kGain) && rgb == _kRgb) return;
            _kLevel = level; _kFlare = flare; _kGain = gain; _kRgb = rgb;

            var c = colour.linear;
            // Class turns up the authored glyph light itself; ordinary clones scale from a low base.
            // Flare adds a short skill cue.
            var mult = _class ? (Mathf.Lerp(0.4f, 1f, level) + 1.3f * flare) * gain
                              : (0.12f + 0.88f * level) * gain * (1f + 1.2f * flare);
            for (var i = 0; i < _clones.Count; i++)
            {
                var m = _clones[i];
                if (m == null) continue;
                var g = _peak[i] * mult;
                m.SetVector(InscriptionGlow.EmissionColorId, new Vector4(c.r * g, c.g * g, c.b * g, 1f));
            }
        }

        internal void Undress()
        {
            if (_undressed) return;
            _undressed = true;
            try
            {
                for (var i = 0; i < _renderers.Count; i++)
                {
                    if (_renderers[i] != null) _renderers[i].sharedMaterials = _originals[i];
                }
                // Clones are destroyed only after every renderer is back on its originals.
                foreach (var m in _clones) if (m != null) Destroy(m);
                _renderers.Clear(); _originals.Clear(); _clones.Clear(); _peak.Clear();
            }
            catch (Exception e) { Plugin.Log.LogWarning("Runic: armor glow undo on '" + name + "' failed (visuals only): " + e.Message); }
            // The OnDestroy this triggers returns early because _undressed is already set.
            Destroy(this);
        }

        private void OnDestroy()
        {
            if (_undressed) return;
            _undressed = true;
            // Renderers are not restored on this path; only the private clones are freed.
            foreach (var m in _clones) if (m != null) Destroy(m); // the wearer vanished with us still attached
            _clones.Clear();
        }
    }

    /// <summary>
    /// The parts of the wearer-visibility feature that are about GEAR. All particles are built from
    /// code on the shared rune material with explicit bursts/rates.
    /// </summary>
    internal static class GearFx
    {
        // Sprays further than 120 m from the local player are skipped.
        private const float GlowRadiusSq = 14400f;

        private static ParticleSystem Create(Transform parent, string name, Color colour)
        {
            if (InscriptionGlow.Headless) return null;
            var mat = CalneVio.Core.Vfx.RuneMaterials.Get(colour);
            if (mat == null) return null;
            var go = new GameObject(name);
            // Matches the wearer's layer so cameras cull the sparks like the wearer; false keeps
            // the local transform.
            if (parent != null) { go.layer = parent.gameObject.layer; go.transform.SetParent(parent, false); }
            var ps = go.AddComponent<ParticleSystem>();
            // AddComponent may start playback; stopping first lets the duration and loop settings
            // below be changed.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.playOnAwake = false;
            main.startColor = Color.white; // the shared material owns the tint
            main.scalingMode = ParticleSystemScalingMode.Hierarchy;
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f); // keep the
            // random spin or every streak lines up facing one compass point
            var tex = ps.textureSheetAnimation;
            tex.enabled = true;
            tex.numTilesX = CalneVio.Core.Vfx.RuneRaster.Columns;
            tex.numTilesY = CalneVio.Core.Vfx.RuneRaster.Rows;
            tex.animation = ParticleSystemAnimationType.WholeSheet;
            tex.timeMode = ParticleSystemAnimationTimeMode.Lifetime;
            // Never scroll; each particle shows one random frame for its whole life.
            tex.frameOverTime = new ParticleSystem.MinMaxCurve(0f);
            // 6 x 6 = 36 tiles, so the start frame is picked at random across the whole sheet.
            tex.startFrame = new ParticleSystem.MinMaxCurve(0f, 36f);
            var pr = go.GetComponent<ParticleSystemRenderer>();
            pr.renderMode = ParticleSystemRenderMode.Billboard;
            pr.sharedMaterial = mat;
            pr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            pr.receiveShadows = false;
            // Each particle blooms in, holds, and fades out over its life (overlapping pops read as shimmer).
            var col = ps.colorOverLifetime;
            col.enabled = true;
            var grad = new Gradient();
            grad.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.12f), new GradientAlphaKey(0.55f, 0.6f), new GradientAlphaKey(0f, 1f) });
            col.color = new ParticleSystem.MinMaxGradient(grad);
            return ps;
        }

        /// <summary>
        /// One light, self-cleaning burst of sparks off the wearer -- the per-strike sign that the
        /// gear's rune fired. World space, owns its own short-lived object. <paramref name="scale"/>
        /// sizes it.
        /// </summary>
        internal static void Spray(Vector3 position, Color colour, float scale = 0.8f)
        {
            try
            {
                // A missing setting still sprays; only an intensity of 0 or below turns sprays
                // off.
                if (InscriptionsFeature.GlowIntensity != null && InscriptionsFeature.GlowIntensity.Value <= 0f) return;
                // Don't build/burst/destroy a spray far away from the local player.
                if (Player.m_localPlayer != null && (Player.m_localPlayer.transform.position - position).sqrMagnitude > GlowRadiusSq) return;
                var ps = Create(null, "Runic_GearSpray", colour);
                if (ps == null) return;
                ps.transform.position = position;
                var main = ps.main;
                main.loop = false;
                main.duration = 0.1f;
                main.simulationSpace = ParticleSystemSimulationSpace.World;
                main.stopAction = ParticleSystemStopAction.Destroy;
                main.startLifetime = new ParticleSystem.MinMaxCurve(0.5f, 1.1f);
                main.startSpeed = new ParticleSystem.MinMaxCurve(1.2f * scale, 3f * scale);
                main.startSize = new ParticleSystem.MinMaxCurve(0.15f * scale, 0.32f * scale);
                main.gravityModifier = -0.1f; // sparks rise a little, like rune light does
                var em = ps.emission;
                em.rateOverTime = 0f;
                // The casts truncate: scale 0.8 gives 11 to 17 sparks, scale 1 gives 14 to 22, and
                // a very small scale gives none.
                em.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)(14f * scale), (short)(22f * scale)) });
                var sh = ps.shape;
                sh.enabled = true;
                sh.shapeType = ParticleSystemShapeType.Sphere;
                sh.radius = 0.2f * scale;
                var lim = ps.limitVelocityOverLifetime;
                lim.enabled = true;
                lim.drag = new ParticleSystem.MinMaxCurve(3f);
                // A backstop beside the Destroy stop action: 3 s outlasts the 0.1 s burst plus the
                // longest 1.1 s lifetime.
                UnityEngine.Object.Destroy(ps.gameObject, 3f);
                ps.Play();
            }
            catch (Exception e) { Plugin.Log.LogWarning("Runic: gear flare failed (cosmetic only): " + e.Message); }
        }

        /// <summary>
        /// The resource on the armour: a sparse swarm of gentle dots drifting around the wearer's
        /// chest while their rune has a resource (parented under their own transform; the
        /// caller owns its lifetime).
        /// </summary>
        internal static ParticleSystem Sparks(Transform wearer, Color colour)
        {
            var ps = Create(wearer, "Runic_ArmorSparks", colour);
            if (ps == null) return null;
            // Chest height, with the emitter's circle laid flat around the wearer.
            ps.transform.localPosition = new Vector3(0f, 0.95f, 0f);
            // Turns the emitter so the Circle shape lies horizontal around the wearer.
            ps.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);
            var main = ps.main;
            main.loop = true;
            main.duration = 1f;
            // World space lets the dots trail behind a moving wearer instead of following every
            // step.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startLifetime = new ParticleSystem.MinMaxCurve(1.6f, 2.6f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.05f, 0.2f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.1f, 0.2f);
            main.gravityModifier = -0.12f;
            // At 4 per second and at most 2.6 s of life, about 10 dots are alive at once, well
            // below this cap.
            main.maxParticles = 40;
            var em = ps.emission;
            em.rateOverTime = 4f;
            var sh = ps.shape;
            sh.enabled = true;
            sh.shapeType = ParticleSystemShapeType.Circle; // a ring around the wearer
            sh.radius = 0.5f;
            // Emits from the outer 30% of the radius, a band from 0.35 to 0.5 m from the centre.
            sh.radiusThickness = 0.3f;
            ps.Play();
            return ps;
        }

        /// <summary>Swap an existing spark engine to the wearer's current colour (state change, not per frame).</summary>
        internal static void SetSparkColour(ParticleSystem ps, Color colour)
        {
            if (ps == null) return;
            var mat = CalneVio.Core.Vfx.RuneMaterials.Get(colour);
            if (mat == null) return;
            var pr = ps.GetComponent<ParticleSystemRenderer>();
            // Assigns only when the material differs, so repeated calls with one colour leave the
            // renderer alone.
            if (pr != null && pr.sharedMaterial != mat) pr.sharedMaterial = mat;
        }
    }
}
