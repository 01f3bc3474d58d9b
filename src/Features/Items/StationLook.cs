/*
 * Gives a Runic station clone its own model from the asset bundle, driven by a JSON spec embedded
 * in the assembly. Dress is the entry point. It first runs Prepare, which loads the spec through
 * LoadSpec and checks the bundled prefab and the slot donors before anything changes. Then Strip
 * switches off or removes the clone's borrowed visual, AddVisual attaches the new mesh, and
 * MovePoints relocates the connection and roof-check points. Materials come from BuildSlot, which
 * copies materials found on ZNetScene prefabs. The parsed spec, the built materials, texture
 * copies, scanned textures and the glyph ramp sit in static caches shared by every call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Experimental.Rendering;
using CalneVio.Core;
using CalneVio.Core.Vfx;

namespace CalneVio.Features.Items
{
    // Gives a Runic station clone the model from the asset bundle. The clone's borrowed
    // visual is switched off or removed (renderers, LODGroups, solid colliders, FX, fragment
    // roots), its gameplay parts stay, and the model is dressed in materials copied from
    // existing prefabs as described by the embedded JSON.
    using CraftingStation = global::CraftingStation;
    using RuneVisuals     = CalneVio.Core.Vfx.RuneVisuals;

    /// <summary>
    /// All state is static, so every cache and failure record below is shared by every clone
    /// dressed while the assembly is loaded.
    /// </summary>
    internal static class StationLook
    {
        /// <summary>
        /// Dress both creates and looks up the child by this name, and treats its presence as
        /// "already dressed", so the name must stay the same in both places.
        /// </summary>
        internal const string VisualChild = "Runic_StationVisual";
        /// <summary>
        /// Manifest resource name read by LoadSpec; if it is absent, every station keeps the donor
        /// look.
        /// </summary>
        internal const string JsonResource = "Runic.Data.station_materials.json";
        /// <summary>
        /// Non-texture donor materials must use this shader unless Headless is set;
        /// ProbeColourSpace also instantiates it.
        /// </summary>
        internal const string PieceShader  = "Custom/Piece";
        /// <summary>
        /// Materials with this shader are skipped by FindMaterial even when their name matches.
        /// </summary>
        private  const string SnowShader   = "Valheim/Snow Mesh";

        // The visual's only LOD is culled below this screen height.
        private const float CullHeight = 0.03f;

        // --- the spec: parsed once, from the JSON embedded in this assembly ------------------

        private static readonly Dictionary<string, Material[]> Materials = new Dictionary<string, Material[]>();
        /// <summary>
        /// Maps a source texture to its bilinear copy, or to itself when copying failed, so a
        /// failed copy is neither retried nor re-warned.
        /// </summary>
        private static readonly Dictionary<Texture, Texture> Bilinears = new Dictionary<Texture, Texture>();
        /// <summary>
        /// Model names that Prepare refused; Dress returns false for them at once instead of
        /// retrying and logging again.
        /// </summary>
        private static readonly HashSet<string> Failed = new HashSet<string>();
        /// <summary>
        /// Keys already passed to WarnOnce.
        /// </summary>
        private static readonly HashSet<string> Warned = new HashSet<string>();

        // Renderer paths may end in ' (MeshRenderer)' or ' (SkinnedMeshRenderer)'.
        private static readonly Regex RendererSuffix = new Regex(@"\s*\((Skinned)?MeshRenderer\)\s*$");
        /// <summary>
        /// Texture name to the texture found and a description of where it was found; only hits are
        /// stored, so a miss scans all prefabs again on the next call.
        /// </summary>
        private static readonly Dictionary<string, KeyValuePair<Texture, string>> Scanned = new Dictionary<string, KeyValuePair<Texture, string>>();

        /// <summary>
        /// Set before parsing starts, so a failed load is not retried; later calls just report
        /// whether _models was filled.
        /// </summary>
        private static bool _specTried;
        /// <summary>
        /// Model name to its slots in JSON order; slot i renders submesh i and gets material i.
        /// </summary>
        private static Dictionary<string, List<SlotSpec>> _models;
        /// <summary>
        /// Read by RampTexture without a check; RampTexture is only reached through MaterialsFor,
        /// which has already required LoadSpec to succeed.
        /// </summary>
        private static RampSpec _ramp;
        private static Texture2D _rampTex;
        /// <summary>
        /// Set before the try, so the probe runs at most once even if it throws.
        /// </summary>
        private static bool _probed;   // the colour-space probe ran

        /// <summary>
        /// The reference check catches a true null and Unity's overloaded != catches destroyed
        /// objects, so cached materials or textures that were destroyed count as gone and get
        /// rebuilt.
        /// </summary>
        private static bool IsAlive(UnityEngine.Object o) => (object)o != null && o != null;

        private static bool Headless => RuneVisuals.Headless;

        /// <summary>
        /// HashSet.Add returns false for a repeated key, so each key logs at most once; callers
        /// prefix keys ("nrm:", "path:", "mips:") to keep different kinds of warning apart.
        /// </summary>
        private static void WarnOnce(string key, string message)
        {
            if (Warned.Add(key)) Plugin.Log.LogWarning(message);
        }

        // --- the visual ----------------------------------------------------------------------

        // Dresses the clone once. Returns false when the piece cannot wear its own look; the
        // clone then keeps its donor rendering, colliders, fragments and FX.
        internal static bool Dress(GameObject clone)
        {
            // A null or destroyed clone is left alone.
            if (!IsAlive(clone)) return false;
            // The clone's name is the key for both the JSON "models" entry and the bundle asset
            // "<name>_Model".
            string model = clone.name;

            // A child with this name means an earlier call dressed the clone, so stripping and
            // building are not repeated.
            Transform existing = clone.transform.Find(VisualChild);
            if (existing != null)
            {
                if (!Headless)
                {
                    MeshRenderer r = existing.GetComponent<MeshRenderer>();
                    // If the cached materials were destroyed, MaterialsFor builds new ones.
                    // SequenceEqual compares references, so the renderer is only reassigned when
                    // the set changed. A null result leaves the renderer as it is.
                    Material[] want = MaterialsFor(model, out string _);
                    if (r != null && want != null && !r.sharedMaterials.SequenceEqual(want)) r.sharedMaterials = want;
                }
                return true;
            }
            // Checked after the child lookup, so an already dressed clone still reports true.
            if (Failed.Contains(model)) return false;   // reported once; the donor look stays

            // Every refusal happens here, before the clone is touched, so a refused clone keeps
            // all its donor parts.
            string why = Prepare(model, out GameObject prefab, out Material[] materials);
            if (why != null)
            {
                Failed.Add(model);
                Plugin.Log.LogWarning("Runic: '" + model + "' keeps the vanilla donor look: " + why + ".");
                return false;
            }

            // Prepare has already confirmed that both components and both meshes exist.
            Mesh mesh = prefab.GetComponent<MeshFilter>().sharedMesh;
            Mesh hull = prefab.GetComponent<MeshCollider>().sharedMesh;
            // Strip runs before AddVisual so the new renderer and collider are not switched off or
            // destroyed with the donor ones.
            int layer = Strip(clone, out string donorPart);
            Transform visual = AddVisual(clone, mesh, hull, materials, layer);
            // MovePoints uses mesh-space positions as clone-local positions. This holds because
            // AddVisual parents the visual with an identity local transform.
            string points = MovePoints(clone, mesh, _models[model]);
            Plugin.Log.LogInfo($"Runic: '{model}' wears its own model ({mesh.name}: {mesh.vertexCount} verts, {mesh.subMeshCount} slots" +
                (Headless ? ", headless: no materials" : "") + $"); donor {donorPart}; {points}.");
            return visual != null;
        }

        // Everything that can refuse, before anything is built.
        private static string Prepare(string model, out GameObject prefab, out Material[] materials)
        {
            // Both outs are set up front so that every early refusal returns with them defined.
            prefab = null; materials = null;

            if (!LoadSpec()) return "'" + JsonResource + "' is missing or unreadable";
            if (!_models.TryGetValue(model, out List<SlotSpec> slots)) return $"no '{model}' in {JsonResource}";

            if (RunicBundle.Bundle == null) return "the bundle 'Runic.Bundles.runic_assets' is not available";
            prefab = RunicBundle.Get<GameObject>(model + "_Model");
            if (prefab == null) return "no '" + model + "_Model' in the bundle";
            MeshFilter mf = prefab.GetComponent<MeshFilter>();
            MeshCollider mc = prefab.GetComponent<MeshCollider>();
            if (mf == null || mf.sharedMesh == null) return "the bundled model has no mesh";
            // GlyphCentre reads vertices, normals and triangles on the CPU, which needs a readable
            // mesh.
            if (!mf.sharedMesh.isReadable) return "the bundled mesh is not readable";
            // Material i draws submesh i, so the counts must match exactly; for example, 3
            // submeshes against 4 JSON slots is refused.
            if (mf.sharedMesh.subMeshCount != slots.Count)
                return $"the bundled mesh has {mf.sharedMesh.subMeshCount} submeshes, the JSON {slots.Count} slots";
            if (mc == null || mc.sharedMesh == null) return "the bundled model has no collider hull";

            // Headless: no materials are built and the array holds one null per slot, but a
            // missing donor still refuses the model.
            if (Headless)
            {
                // Headless: only check that every donor material is there.
                foreach (SlotSpec s in slots)
                {
                    // Checks the base donor for texture-from donors and skips the shader check.
                    string missing = DonorsPresent(s.Donor);
                    if (missing != null) return "slot " + s.Name + ": " + missing;
                }
                materials = new Material[slots.Count];
                return null;
            }
            // MaterialsFor destroys a partial build itself, so a refusal here leaves no materials
            // behind.
            materials = MaterialsFor(model, out string why);
            return materials != null ? null : why;
        }

        // Switches off every renderer and FX object, removes the LODGroups and the solid
        // colliders and clears the fragment roots; the area marker, triggers and effect area
        // are kept. Returns the layer the new collider takes.
        private static int Strip(GameObject clone, out string summary)
        {
            // Renderers, FX and colliders under the station's area marker are exempt from
            // stripping; Kept tests whether a transform is the marker or lies under it.
            CraftingStation station = clone.GetComponent<CraftingStation>();
            Transform marker = station != null && station.m_areaMarker != null ? station.m_areaMarker.transform : null;
            bool Kept(Transform t) => marker != null && (t == marker || t.IsChildOf(marker));

            int renderers = 0;
            foreach (Renderer r in clone.GetComponentsInChildren<Renderer>(true))
            {
                // Particle renderers are left to the FX pass below, and only renderers that were
                // enabled are counted.
                if (r is ParticleSystemRenderer || Kept(r.transform)) continue;
                if (r.enabled) renderers++;
                r.enabled = false;
            }

            int lods = 0;
            // LODGroups are destroyed with no marker exception; DestroyImmediate removes them at
            // once rather than at frame end.
            foreach (LODGroup lod in clone.GetComponentsInChildren<LODGroup>(true))
            {
                UnityEngine.Object.DestroyImmediate(lod); lods++;
            }

            // Objects with a particle system, light or audio source outside the marker; the set
            // handles an object with several of these only once.
            HashSet<GameObject> fx = new HashSet<GameObject>(
                clone.GetComponentsInChildren<ParticleSystem>(true).Cast<Component>()
                     .Concat(clone.GetComponentsInChildren<Light>(true))
                     .Concat(clone.GetComponentsInChildren<AudioSource>(true))
                     .Where(c => c != null && !Kept(c.transform))
                     .Select(c => c.gameObject));
            int fxOff = 0;
            foreach (GameObject go in fx)
            {
                // An object other than the root that holds nothing but FX-type components is
                // deactivated whole. Any other object only has its lights, audio and particle
                // emission turned off, so its remaining components keep working.
                if (go != clone && go.GetComponents<Component>().All(
                        c => c is Transform || c is ParticleSystem || c is ParticleSystemRenderer || c is Light || c is AudioSource
                             || c is LightLod || c is LightFlicker || c is ZSFX))
                {
                    if (go.activeSelf) fxOff++;
                    go.SetActive(false);
                }
                else
                {
                    foreach (Light l in go.GetComponents<Light>()) l.enabled = false;
                    foreach (AudioSource a in go.GetComponents<AudioSource>()) a.enabled = false;
                    foreach (ParticleSystem ps in go.GetComponents<ParticleSystem>())
                    {
                        // Emission is switched off through the module copy; writing through the
                        // struct applies to the particle system.
                        ParticleSystem.EmissionModule emission = ps.emission;
                        emission.enabled = false;
                    }
                    // Mixed objects are counted even if everything on them was already off.
                    fxOff++;
                }
            }

            // Solid colliders go; the first one's layer is kept for the new hull.
            int layer = -1;
            int colliders = 0;
            foreach (Collider c in clone.GetComponentsInChildren<Collider>(true))
            {
                // Triggers, marker colliders, the station's effect area collider and colliders
                // with an EffectArea are kept; only solid donor colliders go.
                if (c.isTrigger || Kept(c.transform) || c == (station != null ? station.m_effectAreaCollider : null)
                    || c.GetComponent<EffectArea>() != null) continue;
                if (layer < 0) layer = c.gameObject.layer;
                UnityEngine.Object.DestroyImmediate(c); colliders++;
            }
            // NameToLayer returns -1 when no layer has that name, which falls through to the
            // clone's own layer.
            if (layer < 0) layer = LayerMask.NameToLayer("piece");
            if (layer < 0) layer = clone.layer;

            WearNTear wnt = clone.GetComponent<WearNTear>();
            int fragments = wnt != null && wnt.m_fragmentRoots != null ? wnt.m_fragmentRoots.Length : 0;
            // Clearing the array leaves WearNTear with no donor fragment roots; the summary still
            // reports how many there were.
            if (wnt != null) wnt.m_fragmentRoots = null;

            summary = $"{renderers} renderers off, {lods} LODGroups and {colliders} solid colliders removed, {fxOff} FX objects off, " +
                      $"{fragments} fragment roots cleared, collider layer {LayerMask.LayerToName(layer)}";
            return layer;
        }

        // The station's own model, as a child: one MeshRenderer with one material per slot,
        // a convex hull for collisions, and a single-level LODGroup.
        private static Transform AddVisual(GameObject clone, Mesh mesh, Mesh hull, Material[] materials, int layer)
        {
            // The new collider takes the layer of the first removed solid collider, so it collides
            // the way the donor's did.
            GameObject visual = new GameObject(VisualChild) { layer = layer };
            // worldPositionStays false gives the child an identity local transform, so mesh
            // coordinates equal clone-local coordinates, which MovePoints relies on.
            visual.transform.SetParent(clone.transform, false);
            visual.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer r = visual.AddComponent<MeshRenderer>();
            // One material per submesh in slot order; in headless mode these are nulls.
            r.sharedMaterials = materials;
            r.shadowCastingMode = ShadowCastingMode.On;
            r.receiveShadows = true;
            MeshCollider meshCollider = visual.AddComponent<MeshCollider>();
            meshCollider.sharedMesh = hull;
            // The separate hull mesh is used as a convex collider, not the render mesh.
            meshCollider.convex = true;

            LODGroup lod = visual.AddComponent<LODGroup>();
            Bounds b = mesh.bounds;
            lod.localReferencePoint = b.center;
            // The LODGroup size is the largest bounds extent; for example, bounds of 1.2 × 2.0 ×
            // 0.8 give 2.0.
            lod.size = Mathf.Max(b.size.x, Mathf.Max(b.size.y, b.size.z));
            // A single level, so the renderer is shown until its screen-relative height drops
            // below CullHeight and is then culled, with no lower-detail mesh.
            lod.SetLODs(new[] { new LOD(CullHeight, new Renderer[] { r }) });
            return visual.transform;
        }

        // Moves the connection point and the extension's offset to the glyph centre, raised a
        // little along its normal, and the roof check above the model's top.
        private static string MovePoints(GameObject clone, Mesh mesh, List<SlotSpec> slots)
        {
            Transform piece = clone.transform;
            Bounds b = mesh.bounds;
            // The centre and normal are in mesh space, which equals clone-local space here.
            Vector3 glyphCentre = GlyphCentre(mesh, slots, out Vector3 normal);
            List<string> moved = new List<string>();

            CraftingStation station = clone.GetComponent<CraftingStation>();
            if (station != null)
            {
                if (station.m_connectionPoint != null)
                {
                    Vector3 was = piece.InverseTransformPoint(station.m_connectionPoint.position);
                    // The point is placed 0.08 out from the glyph along its normal; for example, a
                    // centre of (0, 1.5, 0.3) with normal (0, 0, 1) gives local (0, 1.5, 0.38),
                    // which is then turned into a world position.
                    station.m_connectionPoint.position = piece.TransformPoint(glyphCentre + normal * 0.08f);
                    moved.Add($"connection point {F(was)} -> {F(glyphCentre + normal * 0.08f)}");
                }
                if (station.m_roofCheckPoint != null)
                {
                    Vector3 was = piece.InverseTransformPoint(station.m_roofCheckPoint.position);
                    // The point is centred over the mesh bounds and 0.10 above their top; a bounds
                    // max.y of 2.0 puts it at y 2.1.
                    Vector3 now = new Vector3(b.center.x, b.max.y + 0.10f, b.center.z);
                    station.m_roofCheckPoint.position = piece.TransformPoint(now);
                    moved.Add($"roof check {F(was)} -> {F(now)}");
                }
            }

            StationExtension ext = clone.GetComponent<StationExtension>();
            if (ext != null)
            {
                Vector3 was = ext.m_connectionOffset;
                // The offset is stored as a clone-local vector, with no world conversion, and sits
                // 0.05 out along the normal.
                ext.m_connectionOffset = glyphCentre + normal * 0.05f;
                moved.Add($"connection offset {F(was)} -> {F(ext.m_connectionOffset)}");
            }
            // Empty when the clone has neither component, which Dress logs as is.
            return string.Join(", ", moved.ToArray());
        }

        private static string F(Vector3 v) => v.ToString("F2");

        // The centroid of the glyph slots' vertices and their averaged horizontal normal;
        // when the JSON marks no glyph slot, a point at three quarters of the model's height.
        private static Vector3 GlyphCentre(Mesh mesh, List<SlotSpec> slots, out Vector3 normal)
        {
            Vector3[] verts = mesh.vertices;
            Vector3[] normals = mesh.normals;
            Vector3 sum = Vector3.zero, n = Vector3.zero;
            int count = 0;
            // Slot i corresponds to submesh i, and both counts bound the loop.
            for (int i = 0; i < slots.Count && i < mesh.subMeshCount; i++)
            {
                if (!slots[i].Glyph) continue;
                // Deduplicating the indices counts a vertex shared by several triangles once per
                // submesh.
                foreach (int v in new HashSet<int>(mesh.GetTriangles(i)))
                {
                    sum += verts[v];
                    // Normals are summed only when there is one per vertex; otherwise the normal
                    // falls back to forward below.
                    if (normals != null && normals.Length == verts.Length) n += normals[v];
                    count++;
                }
            }
            // The fallback puts y at 0.75 × bounds max.y (max.y 2.0 gives 1.5), at the bounds
            // centre in x and z, facing forward.
            if (count == 0) { normal = Vector3.forward; return new Vector3(mesh.bounds.center.x, mesh.bounds.max.y * 0.75f, mesh.bounds.center.z); }
            // Dropping y keeps the normal horizontal; a sum of (0.2, 0.9, 2.0) becomes (0.2, 0,
            // 2.0), which normalises to about (0.1, 0, 0.995).
            n.y = 0f;
            // A near-zero sum, where opposite normals cancel, falls back to forward.
            normal = n.sqrMagnitude > 1e-6f ? n.normalized : Vector3.forward;
            return sum / count;
        }

        // --- materials ----------------------------------------------------------------------

        private static Material[] MaterialsFor(string model, out string why)
        {
            // The cache is only used if every material is still alive; otherwise the whole set is
            // rebuilt.
            if (Materials.TryGetValue(model, out Material[] cached) && cached.All(IsAlive)) { why = null; return cached; }
            if (!LoadSpec() || !_models.TryGetValue(model, out List<SlotSpec> slots)) { why = "no material spec"; return null; }
            ProbeColourSpace();

            Material[] built = new Material[slots.Count];
            for (int i = 0; i < slots.Count; i++)
            {
                built[i] = BuildSlot(model, slots[i], out why);
                if (built[i] == null)
                {
                    // A failed slot destroys the slots already built, and nothing is cached, so
                    // the next call tries again from scratch.
                    foreach (Material m in built) if (IsAlive(m)) UnityEngine.Object.Destroy(m);
                    why = "slot " + slots[i].Name + ": " + why;
                    return null;
                }
            }
            Materials[model] = built; why = null; return built;
        }

        // One slot: a copy of the donor material, optionally with albedo and normal map taken
        // from a texture donor, the JSON's floats, tint and ST, the glyph ramp as emission for
        // glyph slots, and bilinear copies of its maps.
        private static Material BuildSlot(string model, SlotSpec s, out string why)
        {
            // For texture-from donors, the base donor supplies the material and its shader, and
            // the texture donor only supplies maps.
            DonorSpec d = s.Donor.HasTextureFrom ? s.Donor.Base : s.Donor;   // albedo family
            Material donor = FindMaterial(d.Prefab, d.Renderer, d.Material, pieceShader: true, out why);
            if (donor == null) { why = "donor '" + d.Key + "' " + why; return null; }

            // The copy is edited while the donor prefab's material stays untouched;
            // HideAndDontSave keeps it out of scene saving and unloading.
            Material m = new Material(donor) { name = "Runic_" + model + "_" + s.Name, hideFlags = HideFlags.HideAndDontSave };
            string was = $"{m.GetTextureScale("_MainTex")}/{m.GetTextureOffset("_MainTex")}";

            if (s.Donor.HasTextureFrom)
            {
                Material tex = FindMaterial(s.Donor.FromPrefab, s.Donor.FromRenderer, s.Donor.FromMaterial, pieceShader: false, out string texWhy);
                // Albedo lookup order: the named texture on the material, then that material's
                // main texture.
                Texture a = tex != null ? (FindTexture(tex, s.Donor.FromAlbedo) ?? tex.mainTexture) : null;
                Texture n = tex != null && s.Donor.FromNormal != null ? FindTexture(tex, s.Donor.FromNormal) : null;
                if (a == null)
                {
                    // No albedo on the named material: look for a texture of that name on
                    // any ZNetScene prefab.
                    Texture scanned = ScanForTexture(s.Donor.FromAlbedo, out string scanWhere);
                    if (scanned == null)
                    {
                        UnityEngine.Object.Destroy(m);
                        why = "texture donor '" + s.Donor.Key + "': " + (texWhy ?? "no albedo") +
                              ", and no ZNetScene prefab carries '" + s.Donor.FromAlbedo + "'";
                        return null;
                    }
                    a = scanned;
                    // The normal map is only rescanned when the albedo itself had to be scanned
                    // for.
                    if (s.Donor.FromNormal != null) n = ScanForTexture(s.Donor.FromNormal, out _);
                    Plugin.Log.LogInfo("Runic: station texture '" + s.Donor.Key + "': " + (texWhy ?? "no albedo there") +
                                       "; using '" + s.Donor.FromAlbedo + "' from " + scanWhere + " (the same texture).");
                }
                if (s.Donor.FromNormal != null && n == null)
                    WarnOnce("nrm:" + s.Donor.Key, "Runic: station texture donor '" + s.Donor.Key + "': normal map '" +
                                                  s.Donor.FromNormal + "' not found, using a flat normal.");
                m.SetTexture("_MainTex", a);
                // A null normal map clears the donor's bump map, which is the flat normal the
                // warning mentions.
                m.SetTexture("_BumpMap", n);
                SetFloat(m, "_Glossiness", s.Donor.Glossiness);
                SetFloat(m, "_Metallic", s.Donor.Metallic);
                SetFloat(m, "_BumpScale", s.Donor.BumpScale);
                SetFloat(m, "_ValueNoise", s.Donor.ValueNoise);
            }

            // The "set" overrides apply to every donor kind and run after the named floats, so
            // they win.
            foreach (KeyValuePair<string, float> kv in s.Donor.Set)
                if (m.HasProperty(kv.Key)) m.SetFloat(kv.Key, kv.Value);

            // The albedo takes the slot's ST; the other maps are reset to no tiling.
            m.SetTextureScale("_MainTex", s.ST);
            m.SetTextureOffset("_MainTex", Vector2.zero);
            foreach (string prop in new[] { "_BumpMap", "_EmissionMap", "_MetallicTex" })
                if (m.HasProperty(prop)) { m.SetTextureScale(prop, Vector2.one); m.SetTextureOffset(prop, Vector2.zero); }
            // SetVector writes the raw values with no colour-space conversion, unlike SetColor;
            // the probe below logs the difference.
            m.SetVector("_Color", s.Tint);

            if (s.Glyph)
            {
                m.SetTexture("_EmissionMap", RampTexture());
                // For example, colour (0.2, 0.6, 1.0) at intensity 3 gives emission (0.6, 1.8,
                // 3.0), which the ramp texture then shapes.
                Vector3 e = s.Emission * s.Intensity;
                m.SetVector("_EmissionColor", new Vector4(e.x, e.y, e.z, 1f));
                m.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;
            }
            else if (m.HasProperty("_EmissionColor"))
            {
                // Non-glyph slots clear any emission the donor had.
                m.SetVector("_EmissionColor", new Vector4(0f, 0f, 0f, 1f));
                m.globalIlluminationFlags = MaterialGlobalIlluminationFlags.EmissiveIsBlack;
            }

            // Every map, ours and the donor's: bilinear.
            foreach (string prop in new[] { "_MainTex", "_BumpMap", "_MetallicTex" })
                if (m.HasProperty(prop) && m.GetTexture(prop) is Texture tex && tex != null) m.SetTexture(prop, Bilinear(tex));

            RunicConfig.LogDebug($"Items: {m.name} from '{d.Prefab}/{d.Renderer}/{donor.name}' ({donor.shader.name}), donor ST {was} -> {s.ST}; " +
                              $"_MainTex {TexName(m, "_MainTex")}, _BumpMap {TexName(m, "_BumpMap")}, _MetallicTex {TexName(m, "_MetallicTex")}, " +
                              $"_EmissionMap {TexName(m, "_EmissionMap")}, _Color {m.GetVector("_Color")}, _EmissionColor {m.GetVector("_EmissionColor")}, " +
                              $"gloss {Get(m, "_Glossiness")}, metallic {Get(m, "_Metallic")}, bump {Get(m, "_BumpScale")}, noise {Get(m, "_ValueNoise")}" +
                              (s.Donor.Set.Count > 0 ? ", set " + string.Join(" ", s.Donor.Set.Select(kv => kv.Key + "=" + kv.Value).ToArray()) : ""));
            why = null; return m;
        }

        /// <summary>
        /// Null means the JSON left the value out, so the donor's value stays.
        /// </summary>
        private static void SetFloat(Material m, string prop, float? value)
        { if (value != null && m.HasProperty(prop)) m.SetFloat(prop, (float)value); }

        private static string Get(Material m, string prop) => m.HasProperty(prop) ? m.GetFloat(prop).ToString("0.###") : "-";
        private static string TexName(Material m, string prop)
        { if (!m.HasProperty(prop)) return "-"; Texture t = m.GetTexture(prop); return t != null ? $"{t.name}({t.width}x{t.height} {t.filterMode})" : "null"; }

        // Logs the project's colour space and how a SetColor(0.5) round-trips on the piece
        // shader. Once.
        private static void ProbeColourSpace()
        {
            // Diagnostic only: whatever happens, it runs once and any exception is swallowed.
            if (_probed) return;
            _probed = true;
            try
            {
                Shader piece = Shader.Find(PieceShader);
                if (piece == null) return;
                Material probe = new Material(piece) { hideFlags = HideFlags.HideAndDontSave };
                probe.SetColor("_Color", new Color(0.5f, 0.5f, 0.5f, 1f));
                float stored = probe.GetVector("_Color").x;
                UnityEngine.Object.Destroy(probe);
                RunicConfig.LogDebug($"Items: colour space {QualitySettings.activeColorSpace}; SetColor(0.5) is stored as {stored:0.###} " +
                                  "(station tints and glows go in raw with SetVector).");
            }
            catch { }
        }

        // --- donor materials and textures ----------------------------------------------------

        private static Material FindMaterial(string prefabName, string path, string materialName, bool pieceShader, out string why)
        {
            why = null;
            // A missing ZNetScene counts as the prefab not being found.
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabName) : null;
            if (!IsAlive(prefab)) { why = "prefab '" + prefabName + "' not in ZNetScene"; return null; }

            // Removes a trailing renderer-type tag; for example, "Base/Top (MeshRenderer)" becomes
            // "Base/Top".
            string rel = RendererSuffix.Replace(path ?? "", "");
            // An empty path means the prefab root.
            Transform expected = string.IsNullOrEmpty(rel) ? prefab.transform : prefab.transform.Find(rel);
            List<Renderer> renderers = new List<Renderer>();
            // The renderer at the named path is searched first, then every renderer in the prefab
            // (the named one again included), so a same-named material elsewhere is the fallback.
            if (expected != null && expected.GetComponent<Renderer>() != null) renderers.Add(expected.GetComponent<Renderer>());
            renderers.AddRange(prefab.GetComponentsInChildren<Renderer>(true));

            foreach (Renderer r in renderers)
                foreach (Material m in r.sharedMaterials)
                {
                    if (!IsAlive(m) || m.name != materialName) continue;
                    string shader = IsAlive(m.shader) ? m.shader.name : "";
                    if (shader == SnowShader) continue;
                    // A name match with the wrong shader records why and keeps searching, so a
                    // later match with the piece shader still wins.
                    if (pieceShader && !Headless && shader != PieceShader)
                        why = "material '" + materialName + "' has shader '" + shader + "', not " + PieceShader;
                    else
                    {
                        // A match from any renderer other than the named one works but warns once
                        // per prefab and path.
                        if (expected == null || r.transform != expected)
                            WarnOnce("path:" + prefabName + rel,
                                     "Runic: station donor '" + prefabName + "': no renderer at '" + (rel ?? "") + "', using '" + materialName + "' from '" + r.name + "'.");
                        return m;
                    }
                }
            // The shader reason, when one was recorded, is kept over the generic not-found
            // message.
            why = why ?? "material '" + materialName + "' not found on '" + prefabName + "/" + (rel ?? "") + "'";
            return null;
        }

        // Null when the donor's material (or its base's) can be found, else the reason.
        private static string DonorsPresent(DonorSpec d)
        {
            DonorSpec src = d.HasTextureFrom ? d.Base : d;
            // No shader requirement here, since headless builds no materials.
            if (FindMaterial(src.Prefab, src.Renderer, src.Material, false, out string why) != null) return null;
            return why;
        }

        // The first texture of that name on any ZNetScene prefab's materials, cached.
        private static Texture ScanForTexture(string name, out string where)
        {
            where = null;
            if (string.IsNullOrEmpty(name) || ZNetScene.instance == null) return null;
            if (Scanned.TryGetValue(name, out KeyValuePair<Texture, string> cached) && IsAlive(cached.Key))
            { where = cached.Value; return cached.Key; }

            // Scans prefabs in ZNetScene order and returns the first material carrying the
            // texture.
            foreach (GameObject go in ZNetScene.instance.m_prefabs)
            {
                if (!IsAlive(go)) continue;
                foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
                    foreach (Material m in r.sharedMaterials)
                    {
                        if (!IsAlive(m)) continue;
                        Texture tex = FindTexture(m, name);
                        if (tex == null) continue;
                        where = "'" + go.name + "/" + r.name + "' material '" + m.name + "'";
                        Scanned[name] = new KeyValuePair<Texture, string>(tex, where);
                        return tex;
                    }
            }
            return null;
        }

        private static Texture FindTexture(Material m, string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            // Every texture property is checked, and the texture's own name must match, not the
            // property name.
            foreach (string prop in m.GetTexturePropertyNames())
            {
                Texture tex = m.GetTexture(prop);
                if (tex != null && tex.name == name) return tex;
            }
            return null;
        }

        // Bilinear twin of a 2D texture, cached: a GPU copy with the same format and mip chain,
        // its filter mode set after the copy. Falls back to the source when it cannot be copied.
        private static Texture Bilinear(Texture src)
        {
            if (src == null) return null;
            // A cached entry may be the source itself, recorded after a failed copy.
            if (Bilinears.TryGetValue(src, out Texture cached) && IsAlive(cached)) return cached;

            Texture result = src;
            try
            {
                if (src is Texture2D t2d && SystemInfo.copyTextureSupport != CopyTextureSupport.None)
                {
                    int mips = t2d.mipmapCount;
                    // Same size, graphics format and mip count as the source, so CopyTexture can
                    // copy every level.
                    Texture2D copy = new Texture2D(t2d.width, t2d.height, t2d.graphicsFormat, mips,
                        mips > 1 ? TextureCreationFlags.MipChain : TextureCreationFlags.None)
                    { name = t2d.name + "_RunicBilinear", hideFlags = HideFlags.HideAndDontSave };
                    copy.wrapMode = t2d.wrapMode;
                    copy.anisoLevel = t2d.anisoLevel;
                    // If the created mip count differs, the copy could not match the source, so
                    // the source is used as it is.
                    if (copy.mipmapCount != mips)
                    {
                        UnityEngine.Object.Destroy(copy);
                        WarnOnce("mips:" + t2d.name, "Runic: cannot copy '" + t2d.name + "' (" + mips + " mips): the station uses it point-filtered.");
                    }
                    else
                    {
                        // A GPU-side copy, which also works for non-readable sources; the copy has
                        // no CPU-side pixel data.
                        Graphics.CopyTexture(t2d, copy);
                        // The filter is set on the copy only; the source keeps its own filter
                        // mode.
                        copy.filterMode = FilterMode.Bilinear;
                        result = copy;
                    }
                }
                else if (!(src is Texture2D))
                    WarnOnce("type:" + src.name, "Runic: '" + src.name + "' is not a Texture2D: the station uses it as it is.");
                else
                    WarnOnce("nocopy", "Runic: this GPU cannot copy textures: the station's textures stay point-filtered.");
            }
            catch (Exception e)
            {
                WarnOnce("copy:" + src.name, "Runic: copying '" + src.name + "' failed, the station uses it point-filtered. " + e.Message);
                result = src;
            }
            // Every outcome is cached, including falling back to the source, so each texture is
            // tried and warned about once.
            Bilinears[src] = result;
            return result;
        }

        // --- the glyph ramp ------------------------------------------------------------------

        // A grey ramp along U, built once from the JSON's glyph_ramp: a rim smoothstep times
        // a wall level blended up to full by a powered edge smoothstep.
        private static Texture2D RampTexture()
        {
            float Smooth(float edge0, float edge1, float x)
            {
                float t = Mathf.Clamp01((x - edge0) / (edge1 - edge0));
                // Hermite smoothstep: 0 at edge0, 1 at edge1, with t clamped to [0, 1].
                return t * t * (3f - 2f * t);
            }

            if (IsAlive(_rampTex)) return _rampTex;
            RampSpec spec = _ramp;
            Color32[] pixels = new Color32[spec.W * spec.H];
            for (int y = 0; y < spec.H; y++)
                for (int x = 0; x < spec.W; x++)
                {
                    // U is sampled at pixel centres; with W = 4 that gives 0.125, 0.375, 0.625 and
                    // 0.875.
                    float u = (x + 0.5f) / spec.W;
                    // Worked case: rim 0–0.2, wall 0.4, edge 0.6–1, power 2 at u = 0.875. The rim
                    // term is 1, the edge smoothstep is about 0.768 and squared 0.590, so 0.4 +
                    // 0.6 × 0.590 ≈ 0.754, times 255 gives 192. Every row is the same.
                    byte v = (byte)Mathf.Clamp(Mathf.RoundToInt(Smooth(spec.Rim0, spec.Rim1, u) *
                        (spec.Wall + (1f - spec.Wall) * Mathf.Pow(Smooth(spec.Edge0, spec.Edge1, u), spec.Power)) * 255f), 0, 255);
                    pixels[y * spec.W + x] = new Color32(v, v, v, 255);
                }
            // No mips; the final false makes it an sRGB texture.
            Texture2D ramp = new Texture2D(spec.W, spec.H, TextureFormat.RGBA32, false, false)
            { name = "Runic_GlyphRamp", hideFlags = HideFlags.HideAndDontSave };
            // Clamp keeps the two ends of U from bleeding into each other under bilinear
            // filtering.
            ramp.wrapMode = TextureWrapMode.Clamp;
            ramp.filterMode = FilterMode.Bilinear;
            _rampTex = ramp;
            _rampTex.SetPixels32(pixels);
            // Uploads the pixels and frees the CPU copy, so the ramp cannot be read or edited
            // afterwards.
            _rampTex.Apply(false, true);
            return _rampTex;
        }

        // --- the spec ------------------------------------------------------------------------

        private static bool LoadSpec()
        {
            // After the first attempt, success is read from _models, which is only set once
            // everything has parsed.
            if (_specTried) return _models != null;
            _specTried = true;
            try
            {
                string json;
                using (var s = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(JsonResource))
                {
                    if (s == null) { Plugin.Log.LogWarning("Runic: no embedded '" + JsonResource + "': the Runic station keeps the vanilla look."); return false; }
                    using (var rd = new System.IO.StreamReader(s)) json = rd.ReadToEnd();
                }
                JObject root = JObject.Parse(json);
                Dictionary<string, DonorSpec> donors = new Dictionary<string, DonorSpec>();
                // All donors are parsed before slots so that slots and base references can point
                // at any donor by key.
                foreach (JProperty p in ((JObject)root["donors"]).Properties())
                {
                    JObject d = (JObject)p.Value;
                    var spec = new DonorSpec
                    {
                        Key = p.Name, Prefab = (string)d["prefab"], Renderer = (string)d["renderer"], Material = (string)d["material"],
                        BaseKey = (string)d["base"], Glossiness = (float?)d["glossiness"], Metallic = (float?)d["metallic"],
                        BumpScale = (float?)d["bump_scale"], ValueNoise = (float?)d["value_noise"],
                    };
                    if (d["texture_from"] is JObject tf)
                    {
                        spec.HasTextureFrom = true;
                        spec.FromPrefab = (string)tf["prefab"]; spec.FromRenderer = (string)tf["renderer"];
                        spec.FromMaterial = (string)tf["material"]; spec.FromAlbedo = (string)tf["albedo"];
                        // A missing or non-string "normal" means no normal map.
                        spec.FromNormal = tf["normal"] != null && tf["normal"].Type == JTokenType.String ? (string)tf["normal"] : null;
                    }
                    if (d["set"] is JObject set) foreach (JProperty kv in set.Properties()) spec.Set[kv.Name] = (float)kv.Value;
                    donors[p.Name] = spec;
                }
                foreach (DonorSpec d in donors.Values)
                {
                    if (d.HasTextureFrom)
                    {
                        // A base must exist and must not itself be a texture-from donor, so there
                        // is only ever one level of indirection.
                        if (d.BaseKey == null || !donors.TryGetValue(d.BaseKey, out d.Base) || d.Base.HasTextureFrom)
                            throw new System.IO.InvalidDataException("donor '" + d.Key + "' needs a Custom/Piece 'base' donor");
                    }
                    // Plain donors need a prefab and a material; the renderer path may be left
                    // out, which means the prefab root.
                    if (!d.HasTextureFrom && (d.Prefab == null || d.Material == null)) throw new System.IO.InvalidDataException("donor '" + d.Key + "' has no prefab/material");
                }

                Dictionary<string, List<SlotSpec>> models = new Dictionary<string, List<SlotSpec>>();
                foreach (JProperty p in ((JObject)root["models"]).Properties())
                {
                    List<SlotSpec> slots = new List<SlotSpec>();
                    // Slot order is the JSON property order, which must match the submesh order.
                    foreach (JProperty sp in ((JObject)p.Value).Properties())
                    {
                        JObject s = (JObject)sp.Value;
                        string donorKey = (string)s["donor"];
                        if (donorKey == null || !donors.TryGetValue(donorKey, out DonorSpec donor)) throw new System.IO.InvalidDataException(p.Name + "." + sp.Name + ": unknown donor '" + donorKey + "'");
                        JArray tint = (JArray)s["tint"], st = (JArray)s["ST"];
                        // The tint takes 3 or 4 numbers, with alpha defaulting to 1; ST takes
                        // exactly two.
                        var slot = new SlotSpec { Name = sp.Name, Donor = donor, Tint = new Vector4((float)tint[0], (float)tint[1], (float)tint[2], tint.Count > 3 ? (float)tint[3] : 1f), ST = new Vector2((float)st[0], (float)st[1]) };
                        // An "emission" object is what makes a slot a glyph slot.
                        if (s["emission"] is JObject em)
                        {
                            JArray c = (JArray)em["colour"];
                            slot.Glyph = true;
                            slot.Emission = new Vector3((float)c[0], (float)c[1], (float)c[2]);
                            slot.Intensity = (float)em["intensity"];
                        }
                        slots.Add(slot);
                    }
                    models[p.Name] = slots;
                }

                JObject ramp = (JObject)root["glyph_ramp"];
                JArray rsz = (JArray)ramp["size"];
                _ramp = new RampSpec { W = (int)rsz[0], H = (int)rsz[1], Rim0 = (float)ramp["rim0"], Rim1 = (float)ramp["rim1"],
                    Wall = (float)ramp["wall"], Edge0 = (float)ramp["edge0"], Edge1 = (float)ramp["edge1"], Power = (float)ramp["power"] };
                // The ramp needs at least 2 columns and 1 row.
                if (_ramp.W < 2 || _ramp.H < 1) throw new System.IO.InvalidDataException("glyph_ramp size");

                // Assigned last, so any throw above leaves _models null and the spec unusable.
                _models = models;
                RunicConfig.LogDebug($"Items: {JsonResource} v{(int?)root["version"]}: {donors.Count} donors, {models.Count} models " +
                    "(" + string.Join(", ", models.Select(kv => kv.Key + ":" + kv.Value.Count).ToArray()) + ").");
                return true;
            }
            catch (Exception e)
            {
                // Any parse or cast error, such as a missing key or a wrong token type, ends up
                // here.
                Plugin.Log.LogWarning("Runic: '" + JsonResource + "' could not be read - the Runic station keeps the vanilla look. " + e.Message);
                _models = null;
                return false;
            }
        }

        /// <summary>
        /// One entry under "donors"; Base is filled only for texture-from donors.
        /// </summary>
        private sealed class DonorSpec
        {
            public string Key, Prefab, Renderer, Material, BaseKey;
            public DonorSpec Base;   // resolved after every donor is parsed
            public string FromPrefab, FromRenderer, FromMaterial, FromAlbedo, FromNormal;
            public bool HasTextureFrom;
            public float? Glossiness, Metallic, BumpScale, ValueNoise;
            public readonly Dictionary<string, float> Set = new Dictionary<string, float>();
        }

        /// <summary>
        /// One submesh's material recipe; Emission and Intensity are only set when Glyph is true.
        /// </summary>
        private sealed class SlotSpec
        {
            public string Name;
            public DonorSpec Donor;
            public Vector4 Tint;
            public Vector2 ST;
            public bool Glyph;
            public Vector3 Emission;
            public float Intensity;
        }

        /// <summary>
        /// Pixel size and smoothstep edges for RampTexture.
        /// </summary>
        private sealed class RampSpec
        {
            public int W, H;
            public float Rim0, Rim1, Wall, Edge0, Edge1, Power;
        }
    }
}
