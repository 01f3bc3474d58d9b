using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

using CalneVio.Core;

namespace CalneVio.Features.Inscriptions;

/// <summary>
/// The glow of an inscribed item: <see cref="Dress"/> adds a <see cref="RuneGlow"/> to an
/// item instance, which clones its renderers' materials and makes them glow in the rune's
/// colour, points the game's upgraded-weapon sheath at that colour, adds a point light to a
/// held item and tints its melee trails. Every change is undone by <see cref="RuneGlow.Undress"/>.
/// </summary>
internal static class InscriptionGlow
{
    /// <summary>
    /// Shader property IDs are resolved once and shared by every glow.
    /// </summary>
    internal static readonly int EmissionColorId = Shader.PropertyToID("_EmissionColor");
    internal static readonly int EmissionMapId = Shader.PropertyToID("_EmissionMap");
    internal static readonly int MetalColorId = Shader.PropertyToID("_MetalColor");
    internal static readonly int ColorId = Shader.PropertyToID("_Color");

    /// <summary>Our subtree's root object name - everything below it is ours and skipped
    /// when dressing the item's renderers.</summary>
    internal const string ChildName = "Runic_InscriptionGlow";

    /// <summary>The child holding the game's upgraded-weapon particle sheath.</summary>
    internal const string SheathNode = "UpgraderGlow";

    /// <summary>Name of the MeshFilter child <see cref="EnsureMeshProxy"/> adds beside a
    /// skinned mesh.</summary>
    internal const string ProxyName = "Runic_RuneBladeMesh";

    /// <summary>Headless (dedicated server, null graphics device) can't have anything glow.</summary>
    internal static bool Headless =>
        SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null ||
        (ZNet.instance != null && ZNet.instance.IsDedicated());

    /// <summary>Attach and dress the glow for <paramref name="rune"/> on an item instance.
    /// On a rebuild the stale component is undone first, so no clones leak. A failed dress
    /// is logged and undone (visuals only), never thrown into the caller.</summary>
    internal static RuneGlow Dress(GameObject instance, RuneDef rune, bool hand,
        int quality, float fraction, Color colour)
    {
        // A headless process gets no component at all.
        if (instance == null || rune == null || Headless) return null;
        // Destroy is deferred, so the stale component lingers beside the new one until the frame
        // ends. Its _undressed flag keeps its OnDestroy from freeing anything twice, and each one
        // is undone, as the live glow may sit behind one undone earlier this frame.
        foreach (var stale in instance.GetComponents<RuneGlow>()) stale.Undress();
        // Nothing to show: the item config turned the surface glow off and this is not
        // a held item.
        if (!hand && !InscriptionsFeature.ItemGlowOn) return null;

        var glow = instance.AddComponent<RuneGlow>();
        glow.Tint = colour;
        glow.Hand = hand;
        glow.Quality = quality;
        try
        {
            glow.Build();
            // Forced so the first pass always applies, with flare 0.
            glow.SetCharge(fraction, colour, 0f, force: true);
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"Runic: inscription glow on '{instance.name}' failed (visuals only): {e.Message}");
            // Undress restores whatever Build had recorded before it threw, then removes the
            // component.
            glow.Undress();
            return null;
        }
        return glow;
    }

    /// <summary>Adds a MeshFilter copy (<see cref="ProxyName"/>) of the biggest skinned mesh
    /// under <paramref name="instance"/>, unless no skinned mesh exists, the proxy is already
    /// there, or a mesh filter (outside particle systems) is at least as big.
    /// Sized by bounds, not vertex count.</summary>
    internal static void EnsureMeshProxy(GameObject instance)
    {
        if (instance == null) return;
        SkinnedMeshRenderer best = null;
        float bestSize = 0f;
        float filterSize = 0f;
        foreach (var child in instance.GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            if (child == null || child.sharedMesh == null) continue;
            // The size is the bounds diagonal, e.g. a 1x1x1 mesh measures about 1.73.
            float size = child.sharedMesh.bounds.size.magnitude;
            if (size > bestSize) { bestSize = size; best = child; }
        }
        if (best == null) return; // no skinned renderer at all
        foreach (var filter in instance.GetComponentsInChildren<MeshFilter>(true))
        {
            if (filter == null || filter.sharedMesh == null ||
                filter.GetComponentInParent<ParticleSystem>() != null) continue;
            // An existing proxy ends the method, so repeated calls add only one.
            if (filter.name == ProxyName) return; // already added
            filterSize = Mathf.Max(filterSize, filter.sharedMesh.bounds.size.magnitude);
        }
        // On a tie the existing mesh filter wins.
        if (filterSize >= bestSize) return; // the model already owns a real mesh filter
        var proxy = new GameObject(ProxyName) { layer = best.gameObject.layer };
        proxy.transform.SetParent(best.transform, false);
        // The proxy is a MeshFilter only, with no renderer, so nothing extra is drawn. It follows
        // the skinned renderer's transform.
        proxy.AddComponent<MeshFilter>().sharedMesh = best.sharedMesh;
    }

    /// <summary>True if <paramref name="t"/> or one of its parents, up to (excluding)
    /// <paramref name="stopAt"/>, is our glow child.</summary>
    internal static bool IsOurs(Transform t, Transform stopAt)
    {
        // The walk stops before stopAt, so a ChildName object above the instance is never counted.
        for (Transform p = t; p != null && p != stopAt; p = p.parent)
        {
            if (p.name == ChildName) return true;
        }
        return false;
    }
}

/// <summary>A rune's glow on one item instance: the renderers' materials are cloned and
/// glow (or are tinted) in the rune's colour, the game's upgraded-weapon sheath is pointed at
/// that colour, a held item gets a point light and tinted melee trails.</summary>
internal sealed class RuneGlow : MonoBehaviour
{
    /// <summary>The rune's colour.</summary>
    internal Color Tint;
    internal bool Hand;
    internal int Quality;

    /// <summary>Whether the surface glow was on when this was built.</summary>
    internal bool Surface;

    /// <summary>Our child object under the instance; holds the light.</summary>
    private GameObject _root;

    /// <summary>The point light we added for a held item, or null.</summary>
    private Light _light;

    /// <summary>The vanilla scaler that drives the weapon's own sheath. Kept so undressing
    /// can return the glow to its normal upgrade level.</summary>
    private ParticleIntensityScaler _scaler;

    /// <summary>The scaler's native gradient, or null when it had none.</summary>
    private Gradient _scalerGradient;

    /// <summary>Undressing happens once - a second call must stay a no-op.</summary>
    private bool _undressed;

    /// <summary>Each renderer we dressed and the material array it wore BEFORE.</summary>
    private readonly List<Renderer> _renderers = new List<Renderer>();
    private readonly List<Material[]> _originals = new List<Material[]>();

    /// <summary>Every clone: Undress returns the renderers to their originals and destroys these.
    /// <see cref="_cloneGain"/> is an emissive clone's emission factor (0 for a tinted clone),
    /// <see cref="_cloneBase"/> a tinted clone's own colour.</summary>
    private readonly List<Material> _clones = new List<Material>();
    private readonly List<float> _cloneGain = new List<float>();
    private readonly List<Color> _cloneBase = new List<Color>();
    /// <summary>Per clone: TINT its _Color (no emission property) instead of setting its emission.</summary>
    private readonly List<bool> _cloneByColor = new List<bool>();

    /// <summary>The melee weapon trails under the instance, with their own colours, for exact
    /// restoration.</summary>
    private readonly List<MeleeWeaponTrail> _trails = new List<MeleeWeaponTrail>();
    private readonly List<Color[]> _trailColours = new List<Color[]>();

    /// <summary>Last applied inputs of <see cref="SetCharge"/>; unchanged inputs skip the work.</summary>
    private float _kLevel = -1f, _kGain = -1f, _kShare = -1f, _kFlare = -1f;
    /// <summary>
    /// The sentinels are -1, and the clamped inputs and packed RGB are never negative, so the first
    /// call always runs.
    /// </summary>
    private int _kRgb = -1;

    internal void Build()
    {
        _root = new GameObject(InscriptionGlow.ChildName);
        // Parented to the instance (not world), so it moves with the item.
        _root.transform.SetParent(transform, false);
        Color colour = Tint;
        // The setting is captured at build time. A later config change only takes effect through a
        // new Dress.
        Surface = InscriptionsFeature.ItemGlowOn;
        if (Surface)
        {
            CloneMaterials(colour);
            Sheath(colour);
            if (Hand) AddLight(colour);
        }
        // Trails are tinted on held items even when the surface glow is off.
        if (Hand) TintTrails(colour);
    }

    /// <summary>Recolour everything for the charge <paramref name="fraction"/> and
    /// <paramref name="flare"/> (0 = none, 1 = full). Inputs are rounded (fraction to 5%,
    /// flare to 0.1) and the work is skipped while they, the glow setting and the colour are
    /// unchanged, unless <paramref name="force"/>.</summary>
    internal void SetCharge(float fraction, Color colour, float flare, bool force = false)
    {
        float gain = Mathf.Max(0f, InscriptionsFeature.GlowIntensity?.Value ?? 1f);
        // Rounds to 5% steps, e.g. 0.62 becomes 0.6.
        fraction = Mathf.Round(Mathf.Clamp01(fraction) * 20f) / 20f;
        flare = Mathf.Round(Mathf.Clamp01(flare) * 10f) / 10f;
        // A held item with rune particles on shows the light and sheath at a reduced share.
        float share = Hand && InscriptionsFeature.RuneParticlesOn ? 0.55f : 1f;
        Color32 tintKey = colour;
        // Packs the 8-bit RGB with alpha ignored, e.g. (255,128,0) packs to 33023.
        int tintRgb = tintKey.r | (tintKey.g << 8) | (tintKey.b << 16);
        if (!force && Mathf.Approximately(fraction, _kLevel) && Mathf.Approximately(gain, _kGain)
            && Mathf.Approximately(share, _kShare) && Mathf.Approximately(flare, _kFlare)
            && tintRgb == _kRgb) return;
        _kLevel = fraction; _kGain = gain; _kShare = share; _kFlare = flare; _kRgb = tintRgb;
        // Compared at 8-bit precision without alpha, so only a visible colour change recolours.
        if (!ColourEquals(colour, Tint))
        {
            Tint = colour;
            Recolour(colour);
        }
        float level = Mathf.Max(fraction, flare);
        // Brighter charge washes the colour toward white.
        Color bright = Color.Lerp(colour, Color.white, 0.35f * level);
        // Worked example: at level 0.6, gain 1, not held, flare 0, strength is (0.25+0.45)*0.5 =
        // 0.35. Held with share 1 at level 1 it is 1, and a full flare multiplies that by 2.2.
        float strength = (0.25f + 0.75f * level) * gain * (Hand ? share : 0.5f) * (1f + 1.2f * flare);
        for (int i = 0; i < _clones.Count; i++)
        {
            Material clone = _clones[i];
            if (clone == null) continue;
            if (_cloneByColor[i])
            {
                Color baseColour = _cloneBase[i];
                // The mix reaches at most 0.35 (gain of 1 or more, fraction 1) and is half that at
                // fraction 0.
                float mix = 0.35f * Mathf.Clamp01(gain) * Mathf.Lerp(0.5f, 1f, fraction);
                Color tinted = Color.Lerp(baseColour, bright, mix);
                // Alpha stays the material's own, so transparency is unchanged.
                clone.SetColor(InscriptionGlow.ColorId, new Color(tinted.r, tinted.g, tinted.b, baseColour.a));
            }
            else if (clone.HasProperty(InscriptionGlow.EmissionColorId))
            {
                // Emission is bright scaled by the per-clone factor (1.8 with an emission map, 0.3
                // without) and the shared strength.
                clone.SetColor(InscriptionGlow.EmissionColorId, bright * (_cloneGain[i] * strength));
            }
        }
        if (_scaler != null)
        {
            // A flat gradient: the same colour and full alpha at both ends.
            var gradient = new Gradient();
            gradient.SetKeys(
                new[] { new GradientColorKey(bright, 0f), new GradientColorKey(bright, 1f) },
                new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) });
            _scaler.intensityColorGradient = gradient;
            // Ranges from 0.15 to 1.3 times gain, halved for an item that is not held.
            _scaler.intensity = Mathf.Lerp(0.15f, 1.3f, level) * gain * (Hand ? share : 0.5f);
            _scaler.ApplyIntensity();
        }
        if (_light != null)
        {
            _light.color = bright;
            // Ranges from 0.2 to 1.4, times gain and share. A full flare doubles it, e.g. up to
            // 2.8 at gain 1 and share 1.
            _light.intensity = Mathf.Lerp(0.2f, 1.4f, level) * gain * share * (1f + flare);
        }
    }

    private static bool ColourEquals(Color a, Color b)
    {
        Color32 left = a;
        Color32 right = b;
        return left.r == right.r && left.g == right.g && left.b == right.b;
    }

    /// <summary>A new tint: the creature-shader clones' metal colour and the trails follow it.</summary>
    private void Recolour(Color tint)
    {
        for (int i = 0; i < _clones.Count; i++)
        {
            Material clone = _clones[i];
            // Only creature-shader emissive clones carry the tint in their metal colour. The
            // others follow the colour through SetCharge's emission.
            if (clone == null || _cloneByColor[i] || !clone.HasProperty(InscriptionGlow.MetalColorId)) continue;
            string shader = clone.shader != null ? clone.shader.name ?? "" : "";
            if (shader.StartsWith("Custom/Creature", StringComparison.Ordinal))
                clone.SetColor(InscriptionGlow.MetalColorId, Color.Lerp(Color.white, tint, 0.45f));
        }
        for (int i = 0; i < _trails.Count; i++)
        {
            if (_trails[i] != null)
                _trails[i]._colors = new[] { tint, new Color(tint.r, tint.g, tint.b, 0.5f), new Color(tint.r, tint.g, tint.b, 0f) };
        }
    }

    /// <summary>Clone every material the item's mesh renderers wear: an emissive one gets its
    /// emission switched on (or, on a creature shader, its metal colour tinted), one with only
    /// a _Color gets tinted. Particle, line and trail renderers and our own subtree are skipped.</summary>
    private void CloneMaterials(Color tint)
    {
        foreach (Renderer renderer in GetComponentsInChildren<Renderer>(true))
        {
            if (renderer == null || renderer is ParticleSystemRenderer || renderer is LineRenderer ||
                renderer is TrailRenderer || InscriptionGlow.IsOurs(renderer.transform, transform)) continue;
            Material[] originals = renderer.sharedMaterials;
            if (originals == null || originals.Length == 0) continue;
            var dressed = new Material[originals.Length];
            bool changed = false;
            for (int i = 0; i < originals.Length; i++)
            {
                Material original = originals[i];
                bool emissive = original != null && original.HasProperty(InscriptionGlow.EmissionColorId);
                // Null materials, the error shader and materials with neither property are kept as
                // they are, uncloned.
                if (original == null || original.shader == null || original.shader.name == "Hidden/InternalErrorShader" ||
                    (!emissive && !original.HasProperty(InscriptionGlow.ColorId)))
                {
                    dressed[i] = original;
                    continue;
                }
                // Cloning leaves the shared original untouched for every other item wearing it.
                var clone = new Material(original) { name = original.name + "_RunicInscr" };
                dressed[i] = clone;
                _clones.Add(clone);
                changed = true;
                if (!emissive)
                {
                    // _clones, _cloneGain, _cloneBase and _cloneByColor grow together, so index i
                    // means the same clone in all four.
                    _cloneGain.Add(0f);
                    _cloneBase.Add(clone.GetColor(InscriptionGlow.ColorId));
                    _cloneByColor.Add(true);
                    continue;
                }
                bool hasMap = clone.HasProperty(InscriptionGlow.EmissionMapId) &&
                              clone.GetTexture(InscriptionGlow.EmissionMapId) != null;
                // Creature-shader clones get no _EMISSION keyword, only their metal colour tinted.
                if ((clone.shader.name ?? "").StartsWith("Custom/Creature", StringComparison.Ordinal))
                {
                    if (clone.HasProperty(InscriptionGlow.MetalColorId))
                        clone.SetColor(InscriptionGlow.MetalColorId, Color.Lerp(Color.white, tint, 0.45f));
                }
                else
                {
                    clone.EnableKeyword("_EMISSION");
                    clone.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;
                }
                _cloneGain.Add(hasMap ? 1.8f : 0.3f);
                _cloneBase.Add(Color.white);
                _cloneByColor.Add(false);
            }
            if (changed)
            {
                // Only renderers with at least one clone are recorded. _renderers and _originals
                // stay index-aligned.
                _renderers.Add(renderer);
                _originals.Add(originals);
                // The whole array is assigned, because editing an element of the array read from
                // sharedMaterials would not reach the renderer.
                renderer.sharedMaterials = dressed;
            }
        }
    }

    /// <summary>Take over the game's upgraded-weapon sheath, if the item has one, and start
    /// its particles.</summary>
    private void Sheath(Color tint)
    {
        // Transform.Find with a plain name looks only at direct children.
        Transform node = transform.Find(InscriptionGlow.SheathNode);
        var scaler = node != null ? node.GetComponent<ParticleIntensityScaler>() : null;
        if (scaler == null) return;
        _scaler = scaler;
        // The native gradient is saved before SetCharge overwrites it, so Undress can put it back.
        _scalerGradient = scaler.intensityColorGradient;
        foreach (ParticleSystem system in node.GetComponentsInChildren<ParticleSystem>(true))
        {
            if (system != null && !system.isPlaying) system.Play();
        }
    }

    /// <summary>A point light at the item's centre, unless the sheath already carries one.</summary>
    private void AddLight(Color tint)
    {
        // No second light is added when the sheath already holds one.
        if (_scaler != null && _scaler.GetComponentInChildren<Light>(true) != null) return;
        var host = new GameObject("Runic_InscrLight");
        host.transform.SetParent(_root.transform, false);
        host.transform.localPosition = LocalCentre();
        _light = host.AddComponent<Light>();
        _light.type = LightType.Point;
        _light.color = tint;
        // Shadowless with a short range. LightLod culls the light beyond 25 units.
        _light.range = 2.5f;
        _light.intensity = 0.5f;
        _light.shadows = LightShadows.None;
        var lod = host.AddComponent<LightLod>();
        lod.m_lightLod = true;
        lod.m_lightDistance = 25f;
        lod.m_shadowLod = false;
    }

    /// <summary>The centre of the item's renderers' bounds in local space.</summary>
    private Vector3 LocalCentre()
    {
        bool found = false;
        Bounds bounds = default;
        foreach (Renderer renderer in GetComponentsInChildren<Renderer>(true))
        {
            if (renderer == null || renderer is ParticleSystemRenderer ||
                InscriptionGlow.IsOurs(renderer.transform, transform)) continue;
            if (!found)
            {
                bounds = renderer.bounds;
                found = true;
            }
            else
            {
                bounds.Encapsulate(renderer.bounds);
            }
        }
        // With no usable renderer, the light sits at local (0, 0, 0.4).
        return found ? transform.InverseTransformPoint(bounds.center) : new Vector3(0f, 0f, 0.4f);
    }

    private void TintTrails(Color tint)
    {
        foreach (MeleeWeaponTrail trail in GetComponentsInChildren<MeleeWeaponTrail>(true))
        {
            if (trail == null) continue;
            _trails.Add(trail);
            _trailColours.Add(trail._colors);
            trail._colors = new[] { tint, new Color(tint.r, tint.g, tint.b, 0.5f), new Color(tint.r, tint.g, tint.b, 0f) };
        }
    }

    /// <summary>Back to the item as it was, then remove this behaviour.</summary>
    internal void Undress()
    {
        // A second call returns here, so clones are never destroyed twice.
        if (_undressed) return;
        _undressed = true;
        try
        {
            // The renderers get their original arrays back; only the clones made here are destroyed.
            for (int i = 0; i < _renderers.Count; i++)
            {
                if (_renderers[i] != null) _renderers[i].sharedMaterials = _originals[i];
            }
            foreach (var material in _clones)
            {
                if (material != null) UnityEngine.Object.Destroy(material);
            }
            _renderers.Clear();
            _originals.Clear();
            _clones.Clear();
            _cloneGain.Clear();
            _cloneBase.Clear();
            _cloneByColor.Clear();
            for (int i = 0; i < _trails.Count; i++)
            {
                // The trail's own colours, exactly as captured.
                if (_trails[i] != null) _trails[i]._colors = _trailColours[i];
            }
            _trails.Clear();
            _trailColours.Clear();
            // The vanilla sheath back to its quality-driven intensity.
            if (_scaler != null)
            {
                if (_scalerGradient != null) _scaler.intensityColorGradient = _scalerGradient;
                // Worked example: with maxQuality 2 and a multiplier of 0.5, quality 4 gives 1 +
                // 2*0.5 = 2. Quality at or below maxQuality gives 0.
                _scaler.intensity = Quality > _scaler.maxQuality ? 1f + (Quality - _scaler.maxQuality) * _scaler.itemDropLevelMultiplier : 0f;
                _scaler.ApplyIntensity();
                _scaler = null;
            }
            if (_root != null) UnityEngine.Object.Destroy(_root);
        }
        catch (Exception e)
        {
            // Best-effort: a failed removal must not break the item.
            Plugin.Log.LogWarning($"Runic: inscription glow undo on '{name}' failed (visuals only): {e.Message}");
        }
        // Outside the try, so the component is removed even if restoring threw.
        UnityEngine.Object.Destroy(this);
    }

    // Destroyed without an Undress: at least free the clones.
    private void OnDestroy()
    {
        // After an Undress this returns at once. Otherwise only the clones are freed, and
        // renderers and trails are not restored.
        if (_undressed) return;
        _undressed = true;
        foreach (var material in _clones)
        {
            if (material != null) UnityEngine.Object.Destroy(material);
        }
        _clones.Clear();
    }
}
