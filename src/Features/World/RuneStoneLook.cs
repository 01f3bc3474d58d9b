/*
 * The rune stone prefab gets three shared materials cloned from a vanilla rock: plain stone, a
 * darkened groove and a darkened panel. Each placed stone then gets its groove slot swapped for an
 * emissive copy tinted by its aett, plus a child quad that shows the rune's cell from a glyph
 * atlas. DressPrefab has to give the prefab its three slots first, because Apply only swaps slot 1
 * when exactly three are present. Materials, glyph materials and glyph meshes sit in static caches
 * shared by all stones, and the panel geometry is measured once per model mesh. When
 * RuneVisuals.Headless is set, both entry points report success without touching any renderer.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using CalneVio.Core;
using CalneVio.Core.Vfx;

namespace CalneVio.Features.World
{
    // The rune stone's look: rock materials cloned from a vanilla donor, a groove tinted per aett and a glyph quad on the panel.
    internal static class RuneStoneLook
    {
        // The glyph lives on a child so that taking it off never takes the stone with it.
        internal const string GlyphChild = "Runic_Glyph";

        // Rock sources, in the order preferred.
        private static readonly string[] RockDonors =
            { "Rock_3", "Rock_4", "Rock_7", "rock4_forest", "rock1_mountain", "rock2_heath", "rock3_mountain", "rock4_coast", "RockFinger", "Rock_destructible",
               "BossStone_TheElder", "BossStone_Eikthyr" };

        /// <summary>
        /// Per-aett groove copies are cloned from _grooveIdle, so Release destroys and clears them
        /// whenever the base clones are rebuilt.
        /// </summary>
        private static readonly Dictionary<Aett, Material> Groove = new Dictionary<Aett, Material>();
        private static readonly Dictionary<Aett, Material> GlyphMats = new Dictionary<Aett, Material>();
        /// <summary>
        /// Keyed by atlas cell only, so each mesh is built from the panel measurements in force
        /// when it was first made.
        /// </summary>
        private static readonly Dictionary<int, Mesh> GlyphMeshes = new Dictionary<int, Mesh>();

        /// <summary>
        /// The material the current clones came from; comparing against it lets EnsureMaterials
        /// skip cloning again.
        /// </summary>
        private static Material _donorSource;
        private static Material _stone;
        private static Material _panel;
        private static Material _grooveIdle;

        /// <summary>
        /// The model the five panel fields below were measured for; they hold for that mesh only.
        /// </summary>
        private static Mesh _frameMesh;
        private static Vector3 _panelCentre;
        private static Vector3 _panelNormal;
        private static Vector3 _panelUp;
        private static Vector3 _panelRight;
        private static Vector2 _panelSize;

        /// <summary>
        /// The cast to object tests for a real null reference, while Unity's overloaded != also
        /// reports destroyed objects as null, so both missing and destroyed assets count as dead.
        /// </summary>
        private static bool IsAlive(UnityEngine.Object o)
        {
            return (object)o != null && o != null;
        }

        /// <summary>
        /// Returns true in headless mode without touching the prefab, and false when the prefab has
        /// no MeshRenderer or no material could be built.
        /// </summary>
        internal static bool DressPrefab(GameObject prefab)
        {
            if (RuneVisuals.Headless) return true;
            MeshRenderer renderer = prefab != null ? prefab.GetComponent<MeshRenderer>() : null;
            if (renderer == null) return false;
            if (!EnsureMaterials()) return false;
            // The slot order is stone, groove, panel. Apply relies on slot 1 being the groove, and
            // MeasurePanel treats submesh 2 as the panel.
            renderer.sharedMaterials = new[] { _stone, _grooveIdle, _panel };
            renderer.shadowCastingMode = ShadowCastingMode.On;
            renderer.receiveShadows = true;
            return true;
        }

        private static bool EnsureMaterials()
        {
            // The donor is looked up on every call, so a different donor found later triggers a
            // rebuild.
            Material donor = FindRockMaterial(out string from);
            if (donor == null)
            {
                // With no donor in reach, clones made earlier are still good enough to use.
                if (IsAlive(_stone)) return true;
                Plugin.Log.LogWarning("Runic: no vanilla rock material found for the rune stone - using the cloned vanilla stone instead.");
                return false;
            }

            if (donor == _donorSource && IsAlive(_stone) && IsAlive(_panel) && IsAlive(_grooveIdle)) return true;

            // Release must run before cloning: the per-aett grooves were copied from the old idle
            // groove and would otherwise outlive it.
            Release();
            _donorSource = donor;
            // Only the stone clone logs, so each rebuild writes one debug line.
            _stone = CloneRock(donor, "Runic_RuneStone_Stone", from, true);
            _panel = CloneRock(donor, "Runic_RuneStone_Panel", from, false);
            if (_panel.HasProperty("_Color"))
            {
                // Color times float scales all four channels, alpha included, so an opaque white
                // tint becomes (0.72, 0.72, 0.72, 0.72).
                _panel.SetColor("_Color", _panel.GetColor("_Color") * 0.72f);
            }
            _grooveIdle = CloneRock(donor, "Runic_RuneStone_Groove", from, false);
            if (_grooveIdle.HasProperty("_Color"))
            {
                // The groove is darker than the panel, at 0.6 against 0.72.
                _grooveIdle.SetColor("_Color", _grooveIdle.GetColor("_Color") * 0.6f);
            }
            return true;
        }

        /// <summary>
        /// _donorSource is left as it is here because EnsureMaterials overwrites it right after
        /// calling this.
        /// </summary>
        private static void Release()
        {
            foreach (Material m in new[] { _stone, _panel, _grooveIdle })
            {
                if (IsAlive(m)) UnityEngine.Object.Destroy(m);
            }
            foreach (Material m in Groove.Values)
            {
                if (IsAlive(m)) UnityEngine.Object.Destroy(m);
            }
            Groove.Clear();
            _grooveIdle = null;
            _panel = null;
            _stone = null;
        }

        // A rock-named shader wins at once; otherwise the first Custom/ or Standard material with a texture is the fallback.
        private static Material FindRockMaterial(out string from)
        {
            from = null;
            ZNetScene scene = ZNetScene.instance;
            // Without a ZNetScene no prefab can be looked up, so EnsureMaterials falls back to any
            // surviving clones or fails.
            if (scene == null) return null;

            Material fallback = null;
            string fallbackFrom = null;
            foreach (string donorName in RockDonors)
            {
                GameObject prefab = scene.GetPrefab(donorName);
                if (prefab == null) continue;
                foreach (MeshRenderer renderer in prefab.GetComponentsInChildren<MeshRenderer>(true))
                {
                    foreach (Material m in renderer.sharedMaterials)
                    {
                        if (!IsAlive(m) || !IsAlive(m.shader)) continue;
                        string shaderName = m.shader.name;
                        // Snow shaders and untextured materials are never used, not even as the
                        // fallback.
                        if (shaderName.IndexOf("Snow", StringComparison.OrdinalIgnoreCase) >= 0 || m.mainTexture == null) continue;
                        if (shaderName.IndexOf("Rock", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            from = donorName + "/" + renderer.name;
                            return m;
                        }
                        // The fallback is the first qualifying material in donor order and is
                        // never replaced by a later one.
                        if (fallback == null && (shaderName.StartsWith("Custom/") || shaderName == "Standard"))
                        {
                            fallback = m;
                            fallbackFrom = donorName + "/" + renderer.name;
                        }
                    }
                }
            }

            from = fallbackFrom;
            return fallback;
        }

        private static Material CloneRock(Material donor, string name, string from, bool log)
        {
            // HideAndDontSave keeps the clone out of the hierarchy and out of saving, so it lives
            // until Release destroys it.
            Material clone = new Material(donor) { name = name, hideFlags = HideFlags.HideAndDontSave };
            List<string> reset = new List<string>();
            // Tiling and offset are reset to identity so each map covers the model's own UVs once;
            // any non-identity values are recorded only for the log.
            foreach (string prop in new[] { "_MainTex", "_BumpMap", "_EmissionMap", "_MetallicGlossMap", "_MetallicTex" })
            {
                if (!clone.HasProperty(prop)) continue;
                Vector2 scale = clone.GetTextureScale(prop);
                Vector2 offset = clone.GetTextureOffset(prop);
                if (scale != Vector2.one || offset != Vector2.zero)
                {
                    reset.Add(string.Format("{0} scale {1} offset {2}", prop, scale, offset));
                }
                clone.SetTextureScale(prop, Vector2.one);
                clone.SetTextureOffset(prop, Vector2.zero);
            }

            // Emission is switched off so the base rock never glows; only the per-aett groove
            // copies turn it back on.
            if (clone.HasProperty("_EmissionColor"))
            {
                clone.SetColor("_EmissionColor", Color.black);
            }
            clone.DisableKeyword("_EMISSION");
            clone.globalIlluminationFlags = MaterialGlobalIlluminationFlags.EmissiveIsBlack;

            if (log)
            {
                RunicConfig.LogDebug("World: rune stone material from '" + from + "': '" + donor.name + "', shader '" + donor.shader.name
                                     + "', _MainTex '" + (donor.mainTexture != null ? donor.mainTexture.name : "none")
                                     + "', emission " + (clone.HasProperty("_EmissionColor") ? "yes" : "NO")
                                     + ", donor ST [" + (reset.Count == 0 ? "identity" : string.Join("; ", reset.ToArray())) + "] reset.");
            }
            return clone;
        }

        private static Material GrooveFor(Aett aett)
        {
            if (Groove.TryGetValue(aett, out Material cached) && IsAlive(cached)) return cached;
            // Returns null when no idle groove exists; Apply then leaves the renderer's slots as
            // they are.
            if (!IsAlive(_grooveIdle)) return null;

            Color primary = RuneVisuals.Primary(aett);
            Material m = new Material(_grooveIdle) { name = "Runic_RuneStone_Groove_" + aett, hideFlags = HideFlags.HideAndDontSave };
            if (m.HasProperty("_EmissionColor"))
            {
                if (m.HasProperty("_EmissionMap"))
                {
                    // A white emission map keeps whatever map the donor carried from masking the
                    // emission colour.
                    m.SetTexture("_EmissionMap", Texture2D.whiteTexture);
                }
                m.EnableKeyword("_EMISSION");
                // The 1.6 factor can push channels past 1; a primary of (0.5, 0.25, 1) gives an
                // emission of (0.8, 0.4, 1.6).
                m.SetColor("_EmissionColor", primary * 1.6f);
                m.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;
            }
            if (m.HasProperty("_Color"))
            {
                // Moves the darkened colour 60% of the way to the aett colour: a grey of 0.6
                // towards pure red gives r = 0.6 + 0.4 × 0.6 = 0.84 and g = 0.6 − 0.6 × 0.6 =
                // 0.24.
                m.SetColor("_Color", Color.Lerp(m.GetColor("_Color"), primary, 0.6f));
            }
            Groove[aett] = m;
            return m;
        }

        // False when the stone does not carry the bundled model, so the caller can fall back to a plain tint.
        internal static bool Apply(Component stone, RuneDef rune)
        {
            if (stone == null || rune == null) return false;

            MeshFilter filter = stone.GetComponent<MeshFilter>();
            MeshRenderer renderer = stone.GetComponent<MeshRenderer>();
            GameObject model = RuneStoneBundle.Model;
            Mesh modelMesh = model != null ? model.GetComponent<MeshFilter>().sharedMesh : null;
            // Only a stone whose mesh is the bundle model's very mesh qualifies; any other mesh
            // returns false so the caller can tint instead.
            if (filter == null || renderer == null || modelMesh == null || filter.sharedMesh != modelMesh) return false;

            // The headless check comes after the model check, so headless bundle stones still
            // return true and skip the fallback tint.
            if (RuneVisuals.Headless) return true;

            Material groove = GrooveFor(rune.Aett);
            Material[] mats = renderer.sharedMaterials;
            // Expects the three slots DressPrefab sets up; the inequality test avoids reassigning
            // the array when the groove is already in place.
            if (groove != null && mats.Length == 3 && mats[1] != groove)
            {
                mats[1] = groove;
                renderer.sharedMaterials = mats;
            }

            Transform old = stone.transform.Find(GlyphChild);
            // Any earlier glyph is removed so that applying again does not stack quads.
            if (old != null) UnityEngine.Object.Destroy(old.gameObject);

            Mesh glyphMesh = GlyphMesh(modelMesh, RuneGlyphs.IndexOf(rune.Id));
            Material glyphMat = GlyphMaterialFor(rune.Aett);
            // With no glyph mesh or material the stone keeps its tinted groove and still counts as
            // handled.
            if (glyphMesh == null || glyphMat == null) return true;

            GameObject glyph = new GameObject(GlyphChild) { layer = stone.gameObject.layer };
            // With worldPositionStays set to false, the child keeps an identity local transform,
            // so quad vertices given in model space line up with the panel.
            glyph.transform.SetParent(stone.transform, false);
            glyph.AddComponent<MeshFilter>().sharedMesh = glyphMesh;
            MeshRenderer glyphRenderer = glyph.AddComponent<MeshRenderer>();
            glyphRenderer.sharedMaterial = glyphMat;
            glyphRenderer.shadowCastingMode = ShadowCastingMode.Off;
            glyphRenderer.receiveShadows = false;
            return true;
        }

        private static Material GlyphMaterialFor(Aett aett)
        {
            if (GlyphMats.TryGetValue(aett, out Material cached) && IsAlive(cached)) return cached;

            Shader shader = Shader.Find("Sprites/Default");
            if (!IsAlive(shader)) return RuneMaterials.Get(RuneVisuals.Primary(aett));

            Color primary = RuneVisuals.Primary(aett);
            // Brightens each channel and caps it at 1: 0.5 becomes 0.5 × 1.35 + 0.08 = 0.755,
            // while 0.8 would give 1.16 and is capped to 1.
            Color bright = new Color(Mathf.Min(1f, primary.r * 1.35f + 0.08f),
                                     Mathf.Min(1f, primary.g * 1.35f + 0.08f),
                                     Mathf.Min(1f, primary.b * 1.35f + 0.08f), 1f);
            Material m = new Material(shader)
            {
                name = "Runic_StoneGlyph_" + aett,
                hideFlags = HideFlags.HideAndDontSave,
                mainTexture = RuneMaterials.Atlas,
                color = bright,
                renderQueue = 3000
            };
            GlyphMats[aett] = m;
            return m;
        }

        // One quad per atlas cell, laid just proud of the panel; the atlas is a 6 x 6 grid.
        private static Mesh GlyphMesh(Mesh model, int cell)
        {
            // RuneGlyphs.IndexOf returning −1, or any index out of range, yields no mesh.
            if (cell < 0 || cell >= RuneGlyphs.Count) return null;
            if (!MeasurePanel(model)) return null;
            // The cache is checked only after measuring, so the panel fields are valid before any
            // new mesh is built.
            if (GlyphMeshes.TryGetValue(cell, out Mesh cached) && IsAlive(cached)) return cached;

            // With 6 columns, each atlas cell spans 1/6 of the texture in u and v.
            const float step = 1f / RuneRaster.Columns;
            // Half the square's side is the lesser of 1.25 × width and 0.9 × height, halved; a 0.4
            // × 0.6 m panel gives min(0.5, 0.54) = 0.5, so the quad is 0.5 m square.
            float half = Mathf.Min(_panelSize.x * 1.25f, _panelSize.y * 0.9f) * 0.5f;
            // Lifted 8 mm along the normal so the quad does not z-fight the panel surface.
            Vector3 centre = _panelCentre + _panelNormal * 0.008f;
            Vector3 right = _panelRight * half;
            Vector3 up = _panelUp * half;
            float u = cell % RuneRaster.Columns * step;
            // Rows count down from the top of the texture: with 6 columns, cell 7 is column 1, row
            // 1, giving u = 1/6 and v = 1 − 2/6 = 2/3.
            float v = 1f - (cell / RuneRaster.Columns + 1) * step;

            Mesh mesh = new Mesh { name = "Runic_StoneGlyph_" + RuneGlyphs.Order[cell], hideFlags = HideFlags.HideAndDontSave };
            // The vertices run bottom-left, top-left, top-right, bottom-right. Seen from outside
            // the panel the triangles wind clockwise, which is Unity's front face.
            mesh.vertices = new[] { centre - right - up, centre - right + up, centre + right + up, centre + right - up };
            mesh.uv = new[] { new Vector2(u, v), new Vector2(u, v + step), new Vector2(u + step, v + step), new Vector2(u + step, v) };
            mesh.normals = new[] { _panelNormal, _panelNormal, _panelNormal, _panelNormal };
            // White vertex colours leave the material colour as the only tint.
            mesh.colors = new[] { Color.white, Color.white, Color.white, Color.white };
            mesh.triangles = new[] { 0, 1, 2, 0, 2, 3 };
            mesh.RecalculateBounds();
            GlyphMeshes[cell] = mesh;
            return mesh;
        }

        // The panel is the model's third submesh: its centre, outward normal, axes and extent are measured once per model.
        private static bool MeasurePanel(Mesh model)
        {
            // The measurement is cached by model reference; a failed measurement is not cached and
            // is retried on the next call.
            if (_frameMesh == model) return true;
            if (model == null || !model.isReadable || model.subMeshCount < 3) return false;

            Vector3[] vertices = model.vertices;
            Vector3[] normals = model.normals;
            // Submesh 2 is the panel, matching the third material slot DressPrefab assigns.
            int[] triangles = model.GetTriangles(2);
            if (triangles.Length == 0 || normals == null || normals.Length != vertices.Length) return false;

            // The set removes duplicates so each vertex shared by several triangles counts once in
            // the averages.
            HashSet<int> used = new HashSet<int>(triangles);
            Vector3 centre = Vector3.zero;
            Vector3 normal = Vector3.zero;
            foreach (int i in used)
            {
                centre += vertices[i];
                normal += normals[i];
            }
            centre /= used.Count;
            normal = normal.sqrMagnitude > 1e-08f ? normal.normalized : Vector3.forward;
            // Flips the normal so it points away from the model's bounds centre, that is, outward.
            if (Vector3.Dot(normal, centre - model.bounds.center) < 0f)
            {
                normal = -normal;
            }

            // Up is world up laid into the panel plane, so the glyph stands upright. A panel
            // facing straight up or down falls back to world forward, which lies in its plane.
            Vector3 up = Vector3.ProjectOnPlane(Vector3.up, normal).normalized;
            if (up.sqrMagnitude < 1e-06f)
            {
                up = Vector3.forward;
            }
            // For up (0, 1, 0) and a normal of (0, 0, −1), this gives (1, 0, 0), the viewer's
            // right when looking at the face.
            Vector3 right = Vector3.Cross(up, -normal).normalized;

            float minX = float.MaxValue;
            float maxX = float.MinValue;
            float minY = float.MaxValue;
            float maxY = float.MinValue;
            float maxDepth = float.MinValue;
            foreach (int i in used)
            {
                Vector3 d = vertices[i] - centre;
                float x = Vector3.Dot(d, right);
                float y = Vector3.Dot(d, up);
                minX = Mathf.Min(minX, x);
                maxX = Mathf.Max(maxX, x);
                minY = Mathf.Min(minY, y);
                maxY = Mathf.Max(maxY, y);
                maxDepth = Mathf.Max(maxDepth, Vector3.Dot(d, normal));
            }

            // Re-centres on the middle of the panel's bounding rectangle in its own axes, then
            // lifts the centre to the outermost vertex along the normal so the glyph rests on the
            // panel's proudest point.
            centre += right * (minX + maxX) * 0.5f + up * (minY + maxY) * 0.5f;
            if (maxDepth > float.MinValue)
            {
                centre += normal * maxDepth;
            }

            _panelCentre = centre;
            _panelNormal = normal;
            _panelUp = up;
            _panelRight = right;
            _panelSize = new Vector2(maxX - minX, maxY - minY);
            _frameMesh = model;
            RunicConfig.LogDebug(string.Format("World: rune stone panel centre {0:F3}, normal {1:F2}, size {2:F2} x {3:F2} m.",
                                               centre, normal, _panelSize.x, _panelSize.y));
            return true;
        }
    }
}
