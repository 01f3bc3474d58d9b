using System.Collections.Generic;
using UnityEngine;
using CalneVio.Core.Authority;
using CalneVio.Core.Vfx;

namespace CalneVio.Core.Spells
{
    /// <summary>
    /// Authored VFX for the spell layer, built from prefabs Valheim already ships.
    ///
    /// Every instance is self-timing: <see cref="SpellFx.Spawn"/> guarantees a <see cref="TimedDestruction"/> on a
    /// networked clone, and a local clone destroys itself after its lifetime. A Runic effect therefore cannot strand
    /// in the world whatever the caller does afterwards.
    /// </summary>
    public static class SpellFx
    {
        /// <summary>The lifetime every spawner here defaults to.</summary>
        public const float DefaultLifetime = 6f;

        /// <summary>
        /// Keys are the "/"-joined name set from FindPrefab, or "prefab/childPath" from
        /// CloneLocalChild. Each warns once per session.
        /// </summary>
        private static readonly HashSet<string> MissingWarned = new HashSet<string>();

        /// <summary>True when nothing should draw at all: no local player to see it, or a dedicated server.</summary>
        public static bool Headless
        {
            get { return RuneVisuals.Headless || Player.m_localPlayer == null || (ZNet.instance != null && ZNet.instance.IsDedicated()); }
        }

        /// <summary>First prefab any of <paramref name="names"/> resolves to, or <c>null</c>. Logs once per missing set.</summary>
        public static GameObject FindPrefab(params string[] names)
        {
            if (ZNetScene.instance == null || names == null || names.Length == 0) return null;
            foreach (var name in names)
            {
                if (string.IsNullOrEmpty(name)) continue;
                GameObject prefab = ZNetScene.instance.GetPrefab(name);
                if (prefab != null) return prefab;
            }
            // The names are joined in order, so the same ordered fallback set shares one warning
            // key.
            string key = string.Join("/", names);
            if (MissingWarned.Add(key))
                Plugin.Log.LogWarning("Runic: none of the effect prefabs [" + string.Join(", ", names) + "] exist; that visual is skipped this session.");
            return null;
        }

        /// <summary>A random yaw about up, for effects whose orientation should not repeat.</summary>
        public static Quaternion RandomYaw() { return Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f); }

        /// <summary>Spawn a named effect at a point. No-op when the prefab is unavailable.</summary>
        public static void Play(Vector3 pos, Quaternion rot, params string[] names) { Spawn(pos, rot, DefaultLifetime, 1f, names); }

        /// <summary>Spawn a named effect using its authored zero rotation. No-op when the prefab is unavailable.</summary>
        public static void Play(Vector3 pos, params string[] names) { Spawn(pos, Quaternion.identity, DefaultLifetime, 1f, names); }

        /// <summary>
        /// Core spawner. A prefab with a <see cref="ZNetView"/> is instantiated here with a guaranteed lifetime; one
        /// without is relayed through <see cref="SpellFxNet"/> so every client draws it locally.
        /// </summary>
        public static GameObject Spawn(Vector3 pos, Quaternion rot, float lifetime, float scale, params string[] names)
        {
            try
            {
                GameObject prefab = FindPrefab(names);
                if (prefab == null) return null;

                // A relayed effect gives the caller no handle. Spawn returns null here even though
                // clients draw it.
                if (prefab.GetComponent<ZNetView>() == null)
                {
                    // No ZDO to replicate. Broadcast to every client so they can all see it.
                    SpellFxNet.Broadcast(prefab, pos, rot, lifetime, scale, false, Color.white, 0f);
                    return null;
                }

                GameObject clone = UnityEngine.Object.Instantiate(prefab, pos, rot);
                // A scale of 1 keeps the prefab's authored scale. Any other value multiplies it,
                // clamped to 0.1–6; for example, 10 becomes 6×.
                if (!Mathf.Approximately(scale, 1f))
                {
                    Vector3 final = prefab.transform.localScale * Mathf.Clamp(scale, 0.1f, 6f);
                    ZNetView nv = clone.GetComponent<ZNetView>();
                    // The scale goes through the net view when that view is valid, and straight
                    // onto the transform otherwise.
                    if (nv != null && nv.IsValid()) nv.SetLocalScale(final); else clone.transform.localScale = final;
                }
                // This runs on every networked clone, so nothing spawned here outlives its timer.
                EnsureLifetime(clone, lifetime);
                return clone;
            }
            catch (System.Exception ex)
            {
                // Failures are swallowed because a missing visual must never interrupt the cast
                // that asked for it.
                RunicConfig.LogDebug("Runic: spell effect failed (visual only): " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Guarantee a clone self-destructs. A prefab that already carries <see cref="TimedDestruction"/> auto-triggers in
        /// Awake and cannot be retimed, so that timer is respected; otherwise one is added and triggered explicitly.
        /// </summary>
        public static void EnsureLifetime(GameObject go, float lifetime = DefaultLifetime)
        {
            if (go == null) return;
            // A lifetime of 0 becomes 0.2 s, and 300 becomes 60 s.
            lifetime = Mathf.Clamp(lifetime, 0.2f, 60f);
            var td = go.GetComponent<TimedDestruction>();
            if (td == null)
            {
                td = go.AddComponent<TimedDestruction>();
                td.m_timeout = lifetime;
                td.Trigger();
                return;
            }
            // A timer that fires on Awake has already started with its own timeout, so only a
            // dormant one is started with this lifetime.
            if (!td.m_triggerOnAwake) td.Trigger(lifetime);
        }

        /// <summary>As <see cref="Play"/>, recolouring every particle system to <paramref name="colour"/> (the Rune's aett colour).</summary>
        public static void PlayTinted(Vector3 pos, Quaternion rot, Color colour, float lifetime, float strength, params string[] names)
        {
            try
            {
                GameObject prefab = FindPrefab(names);
                if (prefab == null) return;
                // Every tinted effect is relayed, even one whose prefab has a ZNetView. Each
                // client then draws a stripped local copy, which is always at scale 1.
                SpellFxNet.Broadcast(prefab, pos, rot, lifetime, 1f, true, colour, strength);
            }
            catch (System.Exception ex)
            {
                RunicConfig.LogDebug("Runic: tinted spell effect failed (visual only): " + ex.Message);
            }
        }

        /// <summary>Tinted by <paramref name="aett"/>'s rune colour.</summary>
        public static void PlayTinted(Vector3 pos, Quaternion rot, Aett aett, params string[] names)
        {
            // A strength of 0.5 moves each colour halfway from its authored value toward the aett
            // colour.
            PlayTinted(pos, rot, RuneVisuals.Primary(aett), DefaultLifetime, 0.5f, names);
        }

        /// <summary>Tinted by <paramref name="aett"/>'s rune colour, with the rig's natural rotation.</summary>
        public static void PlayTinted(Vector3 pos, Aett aett, params string[] names)
        {
            PlayTinted(pos, Quaternion.identity, aett, names);
        }

        /// <summary>
        /// A disposable local visual copied from <paramref name="prefab"/> at <paramref name="pos"/>, with every ZDO and
        /// gameplay component stripped and a destruction after <paramref name="lifetime"/>. Returns <c>null</c> when
        /// nothing should draw or the copy fails.
        /// </summary>
        public static GameObject CloneLocal(GameObject prefab, Vector3 pos, Quaternion rot, float lifetime = DefaultLifetime)
        {
            if (prefab == null || Headless) return null;

            GameObject clone = null;

            // Disable the prefab for the single instantiate so the clone starts inactive and no Awake runs on it;
            // it is restored on every path below.
            bool wasActive = prefab.activeSelf;
            // Both values are captured before either is changed, so the finally block restores
            // exactly what it found.
            bool wasForced = ZNetView.m_forceDisableInit;
            try
            {
                ZNetView.m_forceDisableInit = true;   // a delegate/aura clone carries ZNetViews; none of them may claim a ZDO
                if (wasActive) prefab.SetActive(false);
                clone = UnityEngine.Object.Instantiate(prefab, pos, rot);
            }
            finally
            {
                if (wasActive) prefab.SetActive(true);
                ZNetView.m_forceDisableInit = wasForced;
            }
            // If the instantiate throws, the exception propagates after the finally block has
            // restored the prefab.
            if (clone == null) return null;

            try
            {
                clone.name = "Runic_" + prefab.name;
                // Stripping happens while the clone is still inactive, so no removed component
                // ever gets its Awake or OnEnable.
                StripGameplay(clone, true);
                clone.SetActive(true);                                                  // the first thing that lets the clone run
                UnityEngine.Object.Destroy(clone, Mathf.Clamp(lifetime, 0.2f, 60f));    // the clone's own destructor, not a live prefab's
                return clone;
            }
            catch (System.Exception ex)
            {
                // The half-built clone is removed on failure, so an inactive copy never lingers in
                // the scene.
                UnityEngine.Object.Destroy(clone);
                RunicConfig.LogDebug("Runic: local copy of '" + prefab.name + "' failed (visual only): " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Instantiate a prefab's authored child as a gameplay-free local visual. Returns <c>null</c> and logs once
        /// per missing prefab when the source cannot be resolved.
        /// </summary>
        public static GameObject CloneLocalChild(string prefabName, string childPath, Transform parent)
        {
            if (Headless || parent == null || ObjectDB.instance == null) return null;
            try
            {
                // The item registry is tried first, then the scene prefabs.
                GameObject prefab = ObjectDB.instance.GetItemPrefab(prefabName);
                if (prefab == null) prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabName) : null;
                Transform child = prefab != null ? prefab.transform.Find(childPath) : null;
                if (child == null)
                {
                    string missingKey = prefabName + "/" + childPath;
                    if (MissingWarned.Add(missingKey))
                        Plugin.Log.LogWarning("Runic: effect '" + missingKey + "' not found; that decoration is skipped this session.");
                    return null;
                }

                bool wasForced = ZNetView.m_forceDisableInit;
                GameObject clone;
                ZNetView.m_forceDisableInit = true;
                // With worldPositionStays false, the child keeps its authored local pose relative
                // to the new parent.
                try { clone = UnityEngine.Object.Instantiate(child.gameObject, parent, false); }
                finally { ZNetView.m_forceDisableInit = wasForced; }

                clone.name = "Runic_" + child.name;
                // This is a decoration: sound, camera shake and meshes go along with every
                // gameplay component.
                StripGameplay(clone, false);
                // No timed destruction is attached. The clone lasts until it or its parent is
                // destroyed.
                clone.SetActive(true);
                return clone;
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning("Runic: could not clone '" + prefabName + "/" + childPath + "' (visuals only). Reason: " + ex);
                return null;
            }
        }

        /// <summary>
        /// Remove every state-bearing component from a clone so it is inert presentation: network views, colliders,
        /// bodies, areas, projectiles, spawners, terrain edits and timers. Without <paramref name="keepPresentation"/>
        /// sound, camera shake and meshes go too.
        /// </summary>
        public static void StripGameplay(GameObject go, bool keepPresentation)
        {
            if (go == null) return;
            // includeInactive, so a child that ships disabled is stripped too.
            foreach (Component c in go.GetComponentsInChildren<Component>(true))
            {
                if (c == null) continue;
                if (c is Aoe || c is EffectArea || c is Demister || c is ParticleSystemForceField ||
                    c is Collider || c is Rigidbody || c is TimedDestruction || c is ZSyncTransform ||
                    c is ZNetView || c is Projectile || c is SpawnAbility || c is TerrainOp ||
                    c is TerrainModifier)
                {
                    // DestroyImmediate is used rather than Destroy, so these are gone before the
                    // caller activates the clone in the same frame.
                    UnityEngine.Object.DestroyImmediate(c);
                    continue;
                }
                // A decoration rig keeps only its particles and lights; a presentation clone keeps its sound and meshes.
                if (!keepPresentation && (c is CamShaker || c is ZSFX || c is AudioSource ||
                    c is MeshRenderer || c is MeshFilter))
                    UnityEngine.Object.DestroyImmediate(c);
            }
        }

        /// <summary>
        /// Re-write every particle system and light under <paramref name="root"/> toward <paramref name="colour"/>. <c>strength</c> is
        /// how far each goes toward the full colour (0 leaves the authored colours, 1 forces it).
        /// </summary>
        public static void RecolourParticles(GameObject root, Color colour, float strength = 1f)
        {
            if (root == null) return;
            strength = Mathf.Clamp01(strength);

            foreach (ParticleSystem ps in root.GetComponentsInChildren<ParticleSystem>(true))
            {
                if (ps == null) continue;
                // Module handles are views onto the system, so assigning through them writes to
                // the particle system itself.
                var main = ps.main;
                main.startColor = Recolour(main.startColor, colour, strength);

                var colourOverLifetime = ps.colorOverLifetime;
                // Disabled modules keep their authored colours.
                if (colourOverLifetime.enabled) colourOverLifetime.color = Recolour(colourOverLifetime.color, colour, strength);

                var trails = ps.trails;
                if (trails.enabled)
                {
                    trails.colorOverLifetime = Recolour(trails.colorOverLifetime, colour, strength);
                    trails.colorOverTrail = Recolour(trails.colorOverTrail, colour, strength);
                }
            }

            foreach (Light l in root.GetComponentsInChildren<Light>(true)) if (l != null) l.color = Color.Lerp(l.color, colour, strength);
        }

        /// <summary>Recolour a particle's gradient. Constant keeps its alpha; gradient keys keep theirs, so fades survive.</summary>
        public static ParticleSystem.MinMaxGradient Recolour(ParticleSystem.MinMaxGradient g, Color c, float strength = 1f)
        {
            switch (g.mode)
            {
                case ParticleSystemGradientMode.Color:
                    g.color = Blend(g.color, c, strength);
                    break;
                case ParticleSystemGradientMode.TwoColors:
                    g.colorMin = Blend(g.colorMin, c, strength);
                    g.colorMax = Blend(g.colorMax, c, strength);
                    break;
                case ParticleSystemGradientMode.Gradient:
                case ParticleSystemGradientMode.RandomColor:
                    // RandomColor picks from its gradient, so recolouring the gradient changes its
                    // picks.
                    g.gradient = RecolourGradient(g.gradient, c, strength);
                    break;
                case ParticleSystemGradientMode.TwoGradients:
                    g.gradientMin = RecolourGradient(g.gradientMin, c, strength);
                    g.gradientMax = RecolourGradient(g.gradientMax, c, strength);
                    break;
            }
            return g;
        }

        private static Color Blend(Color original, Color c, float strength)
        {
            Color mixed = Color.Lerp(original, c, strength);
            // The alpha is kept, so fades and transparency are unchanged. For example, (1,0,0,0.3)
            // blended toward (0,0,1,1) at 0.5 gives (0.5,0,0.5,0.3).
            return new Color(mixed.r, mixed.g, mixed.b, original.a);
        }

        private static Gradient RecolourGradient(Gradient g, Color c, float strength)
        {
            if (g == null) return null;
            var keys = g.colorKeys;
            for (int i = 0; i < keys.Length; i++) keys[i].color = Blend(keys[i].color, c, strength);
            // A new Gradient receives the blended colour keys and the original alpha keys. The g
            // passed in is left unmodified.
            var fresh = new Gradient { mode = g.mode };
            fresh.SetKeys(keys, g.alphaKeys);
            return fresh;
        }
    }
}
