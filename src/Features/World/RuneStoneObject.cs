/*
 * A networked rune stone keeps its rune id in its ZDO and builds hover text from the catalog entry
 * and whether the local player has learned that rune. Interaction hands the reading request to
 * StoneReading. Update runs every half second and retries the tint until a rune is known. While
 * the ZDO's snap flag is set, the owner searches for a seat and other clients copy the ZDO
 * position; once the stone is seated and tinted, the component disables itself. Material instances
 * made for the fallback tint are tracked and destroyed with the stone.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using CalneVio.Core;
using CalneVio.Core.Vfx;

namespace CalneVio.Features.World
{
    // The rune stone: carries a rune, shows it on its hover, runs the reading interaction.
    //
    // It snaps to the ground once, after its zone has loaded, because a stone set down mid-load sits where the loader
    // leaves it until there is terrain to sit on.
    public class RuneStoneObject : MonoBehaviour, Hoverable, Interactable
    {
        internal const float DoubleUseSeconds = 5f;

        /// <summary>
        /// One buffer is shared by every stone's raycasts, so any hits past the 16th are dropped.
        /// </summary>
        private static readonly RaycastHit[] Hits = new RaycastHit[16];

        private ZNetView _nview;
        private bool _tinted;
        private float _nextTick;
        /// <summary>
        /// Counts only ticks that got past TrySnap's zone and heightmap checks.
        /// </summary>
        private int _snapAttempts;
        private readonly List<Material> _ownMaterials = new List<Material>();

        private ZDO Zdo => _nview != null && _nview.IsValid() ? _nview.GetZDO() : null;

        /// <summary>
        /// The rune id is read from "calnevio_stone_rune", with an empty string as the default.
        /// </summary>
        internal RuneDef Rune => Zdo is ZDO z ? RuneCatalog.Get(z.GetString("calnevio_stone_rune", "")) : null;

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
        }

        private void Start()
        {
            // The ZDO may not name a rune yet at Start; Update keeps retrying until it does.
            TintForAett();
        }

        // Hoverable -------------------------------------------------------------------------------

        public string GetHoverName() => "$runic_world_stone";

        public float GetHoverOffset() => 0f;

        public string GetHoverText()
        {
            RuneDef d = Rune;
            if (d == null) return "$runic_world_stone";
            string text = "$runic_world_stone\n<color=orange>" + d.Label + "</color>  " + WorldWords.AettToken(d.Aett)
                          + "  $runic_world_tier " + d.Tier + (d.WastesOnly ? " ($runic_world_wastes)" : "");
            Player p = Player.m_localPlayer;
            // A learned rune offers breaking instead of reading.
            if (p != null && PlayerRunes.IsLearned(p, d.Id))
            {
                text += "\n<color=#aaaaaa>$runic_world_known</color>";
                text += "\n[<color=yellow><b>$KEY_Use</b></color>] $runic_world_break";
            }
            else
            {
                text += "\n[<color=yellow><b>$KEY_Use</b></color>] $runic_world_read";
            }
            // Without a Localization instance, the raw $ tokens are returned as they are.
            return Localization.instance == null ? text : Localization.instance.Localize(text);
        }

        // Interactable ----------------------------------------------------------------------------

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Holding the use key never triggers a reading.
            if (hold) return false;
            Player p = user as Player;
            // Only the local player's own interaction is sent.
            if (p == null || p != Player.m_localPlayer) return false;
            ZDO z = Zdo;
            RuneDef rune = Rune;
            if (z == null || rune == null) return false;
            return StoneReading.RequestFromClient(p, z.m_uid, rune);
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

        // Runs twice a second.
        private void Update()
        {
            // Throttles the work to one pass every 0.5 s.
            if (Time.time < _nextTick) return;
            _nextTick = Time.time + 0.5f;

            ZDO z = Zdo;
            if (z == null) return;
            // The tint is retried until the ZDO names a rune.
            if (!_tinted) TintForAett();
            // A ZDO without the key reads 0, so a stone with no flag counts as already seated.
            if (z.GetInt("calnevio_stone_snap", 0) == 0)
            {
                // Already seated: follow the ZDO's position, then stop ticking once the tint is on.
                if ((transform.position - z.GetPosition()).sqrMagnitude > 0.01f)
                {
                    transform.position = z.GetPosition();
                }
                // The component stays enabled while untinted, so the tint keeps being retried.
                enabled = !_tinted;
                return;
            }

            if (!_nview.IsOwner())
            {
                // The owner moves the ZDO and the rest follow. Snapping here too
                // would have two clients fighting over one position.
                if ((transform.position - z.GetPosition()).sqrMagnitude > 0.01f)
                {
                    transform.position = z.GetPosition();
                }
                return;
            }

            // TrySnap exits early until the zone and the heightmap under the stone are ready.
            TrySnap(z);
        }

        // Seats the stone on flat terrain at or around its position; after 40 tries it takes the ground height as it is.
        private void TrySnap(ZDO z)
        {
            ZoneSystem zones = ZoneSystem.instance;
            Vector3 pos = z.GetPosition();
            if (zones == null || !zones.IsZoneLoaded(pos)) return;

            Heightmap heightmap = Heightmap.FindHeightmap(pos);
            if (heightmap == null || heightmap.HaveQueuedRebuild()) return;

            int solidMask = zones.m_solidRayMask;
            int terrainMask = zones.m_terrainRayMask;
            Vector3 seat = Vector3.zero;
            bool found = false;

            // Gives up after 40 seated attempts, about 20 s of ready ticks at two per second.
            if (++_snapAttempts > 40)
            {
                Vector3 fallback = pos;
                // Ground height is preferred; the generator's height is used only when that lookup
                // fails.
                if (zones.GetGroundHeight(fallback, out float height))
                {
                    fallback.y = height;
                }
                else if (WorldGenerator.instance != null)
                {
                    fallback.y = WorldGenerator.instance.GetHeight(fallback.x, fallback.z);
                }
                transform.position = fallback;
                z.SetPosition(fallback);
                z.Set("calnevio_stone_snap", 0);
                return;
            }

            // There are 17 probes: the centre, then 8 points at 3 m and 8 at 6 m, every 45°. For
            // example, i = 3 is at 90° with an offset of (0, 0, 3), and i = 9 is at 360° with an
            // offset of (6, 0, 0).
            for (int i = 0; i < 17 && !found; i++)
            {
                Vector3 probe = pos;
                if (i > 0)
                {
                    float angle = (i - 1) * 45f * Mathf.Deg2Rad;
                    float radius = i <= 8 ? 3f : 6f;
                    probe += new Vector3(Mathf.Cos(angle) * radius, 0f, Mathf.Sin(angle) * radius);
                }
                // A normal with y ≥ 0.8 limits the slope to about 36.9°, and the hit must belong
                // to a Heightmap, which rules out rocks and buildings.
                if (FirstHit(probe, solidMask, out RaycastHit hit) && hit.normal.y >= 0.8f && hit.collider != null
                    && hit.collider.GetComponentInParent<Heightmap>() != null)
                {
                    seat = hit.point;
                    found = true;
                }
            }

            if (!found)
            {
                // With no flat spot found, the stone drops straight onto the terrain below its
                // position; if even that misses, the next tick tries again.
                if (!FirstHit(pos, terrainMask, out RaycastHit ground)) return;
                seat = ground.point;
            }

            // Sinks the stone 5 cm so its base does not float on uneven ground.
            seat.y -= 0.05f;
            transform.position = seat;
            // Writing the ZDO position and clearing the flag ends snapping here and lets
            // non-owners follow.
            z.SetPosition(seat);
            z.Set("calnevio_stone_snap", 0);
            RunicConfig.LogDebug(string.Format("World: rune stone seated at {0}.", seat));
        }

        // The nearest hit straight down from above p that is not part of this stone.
        private bool FirstHit(Vector3 p, int mask, out RaycastHit best)
        {
            best = default(RaycastHit);
            // The ray starts 60 m above the point and reaches 140 m below it, ignoring triggers.
            int count = Physics.RaycastNonAlloc(new Vector3(p.x, p.y + 60f, p.z), Vector3.down, Hits, 200f, mask, QueryTriggerInteraction.Ignore);
            bool any = false;
            for (int i = 0; i < count; i++)
            {
                RaycastHit hit = Hits[i];
                if (hit.collider == null || hit.collider.transform.IsChildOf(transform)) continue;
                // RaycastNonAlloc returns hits in no set order, so the nearest one is picked by
                // distance.
                if (!any || hit.distance < best.distance)
                {
                    best = hit;
                    any = true;
                }
            }
            return any;
        }

        // The bundled model gets its groove and glyph; any other stone falls back to an emission tint per aett.
        private void TintForAett()
        {
            RuneDef rune = Rune;
            if (rune == null) return;
            // Set before the headless check and the attempts, so a failure is not retried on every
            // tick.
            _tinted = true;
            if (RuneVisuals.Headless) return;

            try
            {
                if (RuneStoneLook.Apply(this, rune)) return;
            }
            catch (Exception e)
            {
                RunicConfig.LogDebug("World: stone glyph failed: " + e.Message);
                // After an exception the fallback tint is skipped as well.
                return;
            }

            Color tint;
            switch (rune.Aett)
            {
                case Aett.Freyr:
                    tint = new Color(0.9f, 0.75f, 0.25f);
                    break;
                case Aett.Heimdall:
                    tint = new Color(0.45f, 0.75f, 1f);
                    break;
                // Any aett other than Freyr and Heimdall gets red.
                default:
                    tint = new Color(0.9f, 0.15f, 0.12f);
                    break;
            }

            try
            {
                foreach (Renderer r in GetComponentsInChildren<Renderer>(true))
                {
                    if (r is ParticleSystemRenderer) continue;
                    // Renderer.materials creates per-renderer copies, which is why they are
                    // recorded for destruction.
                    Material[] mats = r.materials;
                    _ownMaterials.AddRange(mats);
                    foreach (Material m in mats)
                    {
                        if (m == null || !m.HasProperty("_EmissionColor")) continue;
                        m.EnableKeyword("_EMISSION");
                        m.SetColor("_EmissionColor", tint * 1.5f);
                    }
                }
            }
            catch (Exception e)
            {
                RunicConfig.LogDebug("World: stone tint failed: " + e.Message);
            }
        }

        private void OnDestroy()
        {
            // The tint's material instances belong to this stone.
            foreach (Material m in _ownMaterials)
            {
                if (m != null) UnityEngine.Object.Destroy(m);
            }

            _ownMaterials.Clear();
        }
    }
}
