using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using CalneVio.Core;

namespace CalneVio.Features.Items;

/// <summary>
/// Dresses a runic armour piece's clone in the class armour models, following the recipes in
/// armor_attach.json (see ArmorSpec: pieces, the bones they attach to, their materials and textures).
/// Only the clone's rendering is written. Everything is best-effort: a missing bundle, material, texture
/// or donor keeps the tinted vanilla look and says why, once, at Warning level.
/// </summary>
internal static class ArmorModels
{
    // The helmet mount's bone name.
    internal const string AttachName = "attach";
    internal const string PieceObjectPrefix = "RunicArmor_";

    // Suffix of the pivot a body plate rides on under its mount bone.
    internal const string AnchorSuffix = "_anchor";

    // What the donor's own attach-bone children are renamed to (they stay in place, hidden).
    private const string DonorRename = "runic_donor_";

    internal const string Shader = "Custom/Creature";

    private static Texture2D _black;
    private static Material _donor;
    private static readonly Dictionary<string, Material> Mats = new();
    private static readonly Dictionary<string, Texture2D> Texs = new();
    private static readonly HashSet<string> Warned = new();

    /// <summary>
    /// ReferenceEquals catches a true null, and Unity's overloaded != also catches an object whose
    /// native side is destroyed.
    /// </summary>
    private static bool IsAlive(Object o) => !ReferenceEquals(o, null) && o != null; // Unity's destroyed-check

    private static bool Headless => ArmorLook.Headless;

    private static void WarnOnce(string key, string message)
    {
        // HashSet.Add is false for a known key, so each key logs at most once per session. The
        // shared "bundle" key warns once for all items together.
        if (Warned.Add(key)) Plugin.Log.LogWarning(message);
    }

    /// <summary>
    /// Give the armour clone its class look: helmets swap to a mount on "attach", body armour mounts its
    /// plates on their bones. All prefabs and materials are resolved before the clone is touched. True
    /// only when the clone was dressed: a missing bundle, material or donor keeps the tinted clone and
    /// says why, once, at Warning.
    /// </summary>
    internal static bool Dress(ArmorSets.ArmorDef d, GameObject clone)
    {
        // Nothing is dressed when ArmorLook reports headless, or when the clone is gone.
        if (Headless || !IsAlive(clone)) return false;

        // Any slot other than Helmet or Chest is treated as "legs".
        var slot = d.Slot == ArmorSets.Slot.Helmet ? "helmet" : d.Slot == ArmorSets.Slot.Chest ? "chest" : "legs";
        if (!ArmorSpec.Ready) return false; // the spec's own load warning names the reason
        var planned = ArmorSpec.PiecesFor(d.Class, d.Tier, slot);
        if (planned.Count == 0)
        {
            // Keyed per item prefab, so each unplanned item warns once.
            WarnOnce("none:" + d.Prefab, "Runic: no armour pieces for '" + d.Prefab + "' in armor_attach.json: it keeps the tinted vanilla look.");
            return false;
        }

        // Resolve the whole recipe before touching the clone, one setup issue per piece.
        var geared = new List<(ArmorSpec.Piece p, GameObject prefab, Material[] mats)>();
        foreach (var p in planned)
        {
            var prefab = RunicBundle.Get<GameObject>(p.Prefab);
            if (prefab == null)
            {
                WarnOnce("bundle", "Runic: the class armour models are not in 'Runic.Bundles.runic_assets' (" + p.Prefab + " missing): the armour keeps the tinted vanilla look.");
                return false;
            }
            var mats = MaterialsFor(p, out var why);
            if (mats == null)
            {
                // Keyed per piece name, so a broken piece warns once even when several items use
                // it.
                WarnOnce("mats:" + p.Name, "Runic: armour piece '" + p.Name + "': " + why + ". '" + d.Prefab + "' keeps the tinted vanilla look.");
                return false;
            }
            geared.Add((p, prefab, mats));
        }

        try
        {
            // A helmet wears only the first planned piece, but every planned piece must still
            // resolve or nothing is dressed.
            if (d.Slot == ArmorSets.Slot.Helmet) DressHelmet(clone, geared[0].p, geared[0].prefab, geared[0].mats);
            else foreach (var g in geared) AddPlate(clone, g.p, g.prefab, g.mats);
            RunicConfig.LogDebug("Items: " + d.Prefab + " wears " + string.Join(", ", geared.Select(g => g.p.Name + "@" + g.p.Bone)) + ".");
            return true;
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogWarning("Runic: dressing '" + d.Prefab + "' failed: " + e.Message + ". It keeps the tinted vanilla look.");
            return false;
        }
    }

    /// <summary>True for a clone that already wears the class look (idempotence across re-dressings).</summary>
    internal static bool IsDressed(GameObject clone) => IsAlive(clone) && clone.GetComponentsInChildren<RunicArmorMount>(true).Length != 0;

    /// <summary>
    /// Helmet: the clone's "attach", "attach_skin" and "equipoffset" children are renamed away and their
    /// renderers hidden; a new "attach" mount, placed first among the children, carries the piece.
    /// </summary>
    private static void DressHelmet(GameObject clone, ArmorSpec.Piece p, GameObject prefab, Material[] mats)
    {
        // The donor children are counted before the new mount exists, so the new "attach" is never
        // renamed away.
        for (var i = 0; i < clone.transform.childCount; i++)
        {
            var child = clone.transform.GetChild(i);
            if (child.name == AttachName || child.name == "attach_skin" || child.name == "equipoffset")
            {
                child.name = DonorRename + child.name;
                foreach (var r in child.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
            }
        }

        // After the renames this is the only child named "attach".
        var mount = new GameObject(AttachName);
        mount.transform.SetParent(clone.transform, false);
        mount.transform.SetSiblingIndex(0);
        mount.AddComponent<RunicArmorMount>();
        Spawn(mount.transform, p, prefab, mats);
    }

    /// <summary>
    /// A body plate: an inactive "attach_&lt;bone&gt;" mount (RunicArmorMount) under the clone, with a
    /// pivot child carrying the piece's position, rotation and scale from the spec.
    /// </summary>
    private static void AddPlate(GameObject clone, ArmorSpec.Piece p, GameObject prefab, Material[] mats)
    {
        var mount = new GameObject("attach_" + p.Bone);
        // Created inactive, so RunicArmorMount's Awake and OnEnable wait until something activates
        // the mount, and the plate stays hidden until then.
        mount.SetActive(false);
        mount.transform.SetParent(clone.transform, false);
        mount.AddComponent<RunicArmorMount>();

        var pivot = new GameObject(PieceObjectPrefix + p.Name + AnchorSuffix);
        pivot.transform.SetParent(mount.transform, false);
        // The spec's offset, rotation and scale live on the pivot, because RunicArmorMount forces
        // the mount's own scale back to one.
        pivot.transform.localPosition = p.Position;
        pivot.transform.localRotation = p.Rotation;
        pivot.transform.localScale = p.Scale;

        Spawn(pivot.transform, p, prefab, mats);
    }

    private static void Spawn(Transform parent, ArmorSpec.Piece p, GameObject prefab, Material[] mats)
    {
        var part = Object.Instantiate(prefab, parent, false);
        part.name = PieceObjectPrefix + p.Name;
        // Reset after instantiating, so the part's placement comes only from its parent and the
        // spec's offset is applied once.
        part.transform.localPosition = Vector3.zero;
        part.transform.localRotation = Quaternion.identity;
        part.transform.localScale = Vector3.one;
        // A prefab without a MeshRenderer throws on the next line, and Dress catches it and
        // reports the failure.
        var meshRenderer = part.GetComponent<MeshRenderer>();
        // One material per mesh slot, in MaterialKeys order.
        meshRenderer.sharedMaterials = mats;
        meshRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
        meshRenderer.receiveShadows = true;
        // The worn model must not collide with anything.
        foreach (var c in part.GetComponentsInChildren<Collider>(true))
            Object.DestroyImmediate(c);
    }

    /// <summary>
    /// All of a piece's mesh slots, resolved as one set: any miss is the whole answer (null), and why
    /// names the first failing slot.
    /// </summary>
    internal static Material[] MaterialsFor(ArmorSpec.Piece p, out string why)
    {
        why = null;
        // A piece with no material keys gets an empty array, not null.
        var mats = new Material[p.MaterialKeys.Length];
        for (var i = 0; i < mats.Length; i++)
        {
            mats[i] = MaterialFor(p.MaterialKeys[i], out why);
            if (mats[i] == null)
            {
                // For example, "slot 1 (k): no such material", where k is the key at index 1.
                why = "slot " + p.Slots[i] + " (" + p.MaterialKeys[i] + "): " + why;
                return null;
            }
        }
        return mats;
    }

    /// <summary>
    /// An already built material of the spec's table, or null: never builds one (MaterialFor does).
    /// </summary>
    internal static Material BuiltMaterial(string key) => Mats.TryGetValue(key, out var m) && IsAlive(m) ? m : null;

    /// <summary>
    /// The cached copy of a spec material: a copy of the donor material with the spec's textures, ST,
    /// colour, metallic and gloss values, and styling, hue/saturation/value and noise glow switched off.
    /// </summary>
    private static Material MaterialFor(string key, out string why)
    {
        why = null;
        // A cached material that Unity has destroyed is rebuilt.
        if (Mats.TryGetValue(key, out var m) && IsAlive(m)) return m;
        if (!ArmorSpec.Materials.TryGetValue(key, out var def))
        {
            why = "no such material";
            return null;
        }

        var donor = DonorMaterial(out why);
        if (donor == null) return null;
        var albedo = Tex(def.Albedo, out why);
        if (albedo == null) return null;
        Texture2D normal = null, gloss = null, emission = null;
        // An optional map that is not named is skipped, but a named map that fails to load fails
        // the whole material.
        if (def.Normal != null && (normal = Tex(def.Normal, out why)) == null) return null;
        if (def.MetalMask != null && (gloss = Tex(def.MetalMask, out why)) == null) return null;
        if (def.EmissionMap != null && (emission = Tex(def.EmissionMap, out why)) == null) return null;

        // The copy keeps the donor's shader and its other properties. HideAndDontSave keeps it out
        // of scene saving and unloading.
        var mat = new Material(donor)
        {
            name = "Runic_Armor_" + key,
            hideFlags = HideFlags.HideAndDontSave,
        };
        mat.SetTexture("_MainTex", albedo);
        mat.SetTextureScale("_MainTex", def.ST);     // scale+offset is its own shader property pair
        // The offset is zeroed, whatever the donor had.
        mat.SetTextureOffset("_MainTex", Vector2.zero);
        mat.SetTexture("_BumpMap", normal);        // null when the material has no normal map
        mat.SetTexture("_MetallicGlossMap", gloss);
        mat.SetVector("_Color", new Vector4(def.Color.x, def.Color.y, def.Color.z, 1f));
        SetF(mat, "_Metallic", def.Metallic);
        SetF(mat, "_Glossiness", def.Glossiness);
        SetF(mat, "_MetalGloss", def.MetalGloss);
        if (mat.HasProperty("_MetalColor")) mat.SetVector("_MetalColor", new Vector4(1f, 1f, 1f, 1f));
        var hasGlossMap = gloss != null;
        // The gloss map branch is switched on only when a metal mask is bound.
        SetF(mat, "_UseGlossmap", hasGlossMap ? 1f : 0f);
        if (hasGlossMap) mat.EnableKeyword("_USEGLOSSMAP_ON");
        else mat.DisableKeyword("_USEGLOSSMAP_ON");
        SetF(mat, "_Hue", 0f);
        SetF(mat, "_Saturation", 0f);
        SetF(mat, "_Value", 0f);
        SetF(mat, "_NoiseGlowEnabled", 0f);
        mat.DisableKeyword("NOISEGLOW");
        SetF(mat, "_UseStyles", 0f);
        // A black map is bound, so the donor's own emission texture never carries over.
        mat.SetTexture("_EmissionMap", emission != null ? emission : Black());
        var e = def.Emission;
        mat.SetVector("_EmissionColor", new Vector4(e.x, e.y, e.z, 1f));
        // For example, an emission of (0,0,0) has a sqrMagnitude of 0 and is marked
        // EmissiveIsBlack.
        mat.globalIlluminationFlags = e.sqrMagnitude > 0f
            ? MaterialGlobalIlluminationFlags.RealtimeEmissive
            : MaterialGlobalIlluminationFlags.EmissiveIsBlack;

        // Only built materials are cached, so a failed key is retried on the next call.
        Mats[key] = mat;
        RunicConfig.LogDebug(
            $"Items: armour material {mat.name} ({mat.shader.name}) from {donor.name}: albedo {def.Albedo} ST {def.ST}, normal {def.Normal ?? "-"}, " +
            $"metal {def.MetalMask ?? "-"}, emission {def.EmissionMap ?? "black"} x {e}, colour {def.Color}, " +
            $"metallic {def.Metallic} gloss {def.Glossiness}/{def.MetalGloss}");
        return mat;
    }

    private static void SetF(Material m, string prop, float v)
    {
        // Properties the donor's shader lacks are skipped, not added.
        if (m.HasProperty(prop)) m.SetFloat(prop, v);
    }

    /// <summary>
    /// The bake source: the first Custom/Creature material found under the "attach" (or "attach_skin")
    /// bone of a few vanilla armour pieces, cached once found.
    /// </summary>
    private static Material DonorMaterial(out string why)
    {
        why = null;
        if (IsAlive(_donor)) return _donor;
        var db = ObjectDB.instance;
        // Not cached, so a later call retries once ObjectDB exists.
        if (db == null) { why = "ObjectDB not ready"; return null; }
        // Tried in this order, and the first matching material wins.
        foreach (var name in new[] { "HelmetBronze", "HelmetIron", "ArmorBronzeChest", "HelmetPadded" })
        {
            var prefab = db.GetItemPrefab(name);
            // "attach" is preferred; "attach_skin" is tried only when a prefab has no "attach"
            // child.
            var bone = prefab == null ? null : prefab.transform.Find(AttachName) ?? prefab.transform.Find("attach_skin");
            if (bone == null) continue;
            foreach (var r in bone.GetComponentsInChildren<Renderer>(true))
                foreach (var m in r.sharedMaterials)
                    if (IsAlive(m) && m.shader != null && m.shader.name == Shader)
                    {
                        _donor = m;
                        RunicConfig.LogDebug("Items: armour donor material '" + m.name + "' from " + name + "/" + bone.name + "/" + r.name + ".");
                        return m;
                    }
        }
        why = "no vanilla Custom/Creature armour material found";
        return null;
    }

    private static Texture2D Black()
    {
        if (IsAlive(_black)) return _black;
        _black = new Texture2D(4, 4, TextureFormat.RGBA32, false, true) { name = "Runic_ArmorBlack", hideFlags = HideFlags.HideAndDontSave };
        var px = new Color32[16];
        for (var i = 0; i < px.Length; i++) px[i] = new Color32(0, 0, 0, 255);
        _black.SetPixels32(px);
        // Uploaded and made non-readable, so the CPU copy of the pixels is released.
        _black.Apply(false, true);
        return _black;
    }

    /// <summary>
    /// A spec texture by name, decoded once from its embedded PNG at native size: normal maps get alpha
    /// forced opaque, non-sRGB textures upload linear, and "_ramp" textures get no mipmaps and clamp.
    /// </summary>
    internal static Texture2D Tex(string name, out string why)
    {
        why = null;
        if (Texs.TryGetValue(name, out var made) && IsAlive(made)) return made;
        if (!ArmorSpec.Textures.TryGetValue(name, out var def)) { why = "texture '" + name + "' not in the table"; return null; }
        // The embedded resource name is "Runic.ArmorTex.<name>.png".
        var px = ArmorRepaint.DecodePng("Runic.ArmorTex." + name + ".png", out var w, out var h);
        if (px == null) { why = "texture '" + name + "' is not embedded"; return null; }
        // Alpha is forced opaque on normal maps before upload.
        if (def.Normal) for (var i = 0; i < px.Length; i++) px[i].a = 255;
        // Ramp textures clamp and skip mipmaps, so lookups at the edges don't wrap or blend with
        // smaller levels.
        var rampName = name.EndsWith("_ramp", System.StringComparison.Ordinal);
        var tex = new Texture2D(w, h, TextureFormat.RGBA32, !rampName, !def.Srgb)
        {
            name = "Runic_Armor_" + name,
            hideFlags = HideFlags.HideAndDontSave,
            filterMode = def.Filter,
            wrapMode = rampName ? TextureWrapMode.Clamp : TextureWrapMode.Repeat,
            anisoLevel = 1
        };
        tex.SetPixels32(px);
        // After this the texture cannot be read back on the CPU.
        tex.Apply(!rampName, true);
        Texs[name] = tex;
        return tex;
    }
}

/// <summary>
/// Marks a runic armour clone's mounts (see ArmorModels) and keeps their local scale at one on
/// Awake/OnEnable/Start/OnTransformParentChanged.
/// </summary>
public sealed class RunicArmorMount : MonoBehaviour
{
    private void Awake() => KeepUnitScale();
    private void OnEnable() => KeepUnitScale();
    private void Start() => KeepUnitScale();
    private void OnTransformParentChanged() => KeepUnitScale();
    private void KeepUnitScale()
    {
        // The scale is compared first to avoid a needless transform write. The four hooks cover
        // creation, enabling and reparenting.
        if (transform.localScale != Vector3.one) transform.localScale = Vector3.one;
    }
}
