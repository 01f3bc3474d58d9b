// Stand-in for the Unity engine: Physics queries answered from the stand-in's colliders and a ground, LayerMask, colliders, Rigidbody.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Answers raycasts by sphere tracing. Cast keeps live, enabled, active colliders whose layer
    /// is in the mask, honoring the trigger setting. It skips colliders whose bounding sphere the
    /// ray misses and marches the signed distance of each one left in Trace. If the ground layer is
    /// in the mask, Ground adds a height-field hit. All hits are then sorted by distance. The host
    /// sets groundHeight, groundLayer and groundCollider.
    /// </summary>
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public partial struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider { get; internal set; }
        /// <summary>
        /// This is always the collider's transform here, whereas Unity returns the attached
        /// Rigidbody's transform when the collider has one.
        /// </summary>
        public Transform transform => collider ? collider.transform : null;
    }

    public partial struct LayerMask
    {
        // The game's layer table.
        static readonly string[] names =
        {
            "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "effect", "character", "piece", "terrain",
            "item", "ghost", "character_trigger", "static_solid", "piece_nonsolid", "character_ghost", "hitbox", "skybox",
            "Default_small", "WaterVolume", "weapon", "blocker", "pathblocker", "viewblock", "character_net", "character_noenv",
            "vehicle", "", "", "smoke",
        };
        public int value;
        public static implicit operator int(LayerMask m) => m.value;
        public static implicit operator LayerMask(int v) => new LayerMask { value = v };
        public static int NameToLayer(string layerName) => string.IsNullOrEmpty(layerName) ? -1 : Array.IndexOf(names, layerName);
        public static string LayerToName(int layer) => layer >= 0 && layer < names.Length ? names[layer] : "";
        public static int GetMask(params string[] layerNames)
        {
            int m = 0;
            foreach (var n in layerNames) { int l = NameToLayer(n); if (l >= 0) m |= 1 << l; }
            return m;
        }
    }

    // A collider answers queries through its signed distance in world space.
    public abstract partial class Collider : Component
    {
        [SerializeField] bool _enabled = true;
        public bool enabled { get => _enabled; set => _enabled = value; }
        public bool isTrigger;
        internal abstract float Distance(Vector3 p);
        internal abstract (Vector3 c, float r) BoundingSphere { get; }
        internal float MaxScale { get { var s = transform.lossyScale; return Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z))); } }
    }

    public partial class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        internal override float Distance(Vector3 p) => (p - transform.TransformPoint(center)).magnitude - radius * MaxScale;
        internal override (Vector3, float) BoundingSphere => (transform.TransformPoint(center), radius * MaxScale);
    }

    public partial class BoxCollider : Collider
    {
        public Vector3 center, size = Vector3.one;
        internal override float Distance(Vector3 p)
        {
            Vector3 s = transform.lossyScale, l = Quaternion.Inverse(transform.rotation) * (p - transform.TransformPoint(center));
            Vector3 q = new Vector3(Math.Abs(l.x) - size.x * Math.Abs(s.x) / 2, Math.Abs(l.y) - size.y * Math.Abs(s.y) / 2, Math.Abs(l.z) - size.z * Math.Abs(s.z) / 2);
            var o = new Vector3(Math.Max(q.x, 0), Math.Max(q.y, 0), Math.Max(q.z, 0));
            return o.magnitude + Math.Min(Math.Max(q.x, Math.Max(q.y, q.z)), 0f);
        }
        internal override (Vector3, float) BoundingSphere => (transform.TransformPoint(center), size.magnitude / 2 * MaxScale);
    }

    // Upright along the local Y axis.
    public partial class CapsuleCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f, height = 2f;
        internal override float Distance(Vector3 p)
        {
            float r = radius * MaxScale, half = Math.Max(0f, height * MaxScale / 2 - r);
            Vector3 c = transform.TransformPoint(center), axis = transform.up;
            float t = Mathf.Clamp(Vector3.Dot(p - c, axis), -half, half);
            return (p - (c + axis * t)).magnitude - r;
        }
        internal override (Vector3, float) BoundingSphere => (transform.TransformPoint(center), Math.Max(radius, height / 2) * MaxScale);
    }

    public partial class Rigidbody : Component { }

    public static partial class Physics
    {
        public const int DefaultRaycastLayers = ~4;
        // Host-facing: the ground answers queries on its layer at the height this gives for (x, z); null means no ground.
        public static Func<float, float, float> groundHeight = (x, z) => 0f;
        public static int groundLayer = 11;
        public static Collider groundCollider;

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            var hits = Cast(origin, direction, 0f, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal);
            hitInfo = hits.FirstOrDefault();
            return hits.Count > 0;
        }
        /// <summary>
        /// Hits arrive nearest first and are cut to the array's length, so the nearest ones are
        /// kept, whereas Unity fills the array in no guaranteed order.
        /// </summary>
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var hits = Cast(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction);
            int n = Math.Min(hits.Count, results.Length);
            hits.CopyTo(0, results, 0, n);
            return n;
        }

        static IEnumerable<Collider> Colliders(int mask, QueryTriggerInteraction q) =>
            Object.Live<Collider>().Where(c => c.enabled && c.gameObject.activeInHierarchy && (mask & (1 << c.gameObject.layer)) != 0
                && !(c.isTrigger && q == QueryTriggerInteraction.Ignore));

        // Sphere tracing against each collider's distance (and the ground); the hits come back nearest first.
        static List<RaycastHit> Cast(Vector3 origin, Vector3 direction, float radius, float maxDistance, int mask, QueryTriggerInteraction q)
        {
            var hits = new List<RaycastHit>();
            Vector3 dir = direction.normalized;
            if (dir == Vector3.zero) return hits;
            foreach (var c in Colliders(mask, q))
            {
                var (bc, br) = c.BoundingSphere;
                float along = Mathf.Clamp(Vector3.Dot(bc - origin, dir), 0f, maxDistance);
                if ((origin + dir * along - bc).magnitude > br + radius + 1e-3f) continue;
                Trace(c.Distance, c, origin, dir, radius, maxDistance, hits);
            }
            if (groundHeight != null && (mask & (1 << groundLayer)) != 0) Ground(origin, dir, radius, maxDistance, hits);
            return hits.OrderBy(h => h.distance).ToList();
        }

        // The ground is a height field: the first crossing along the ray in 0.25 m steps, then refined by false position.
        static void Ground(Vector3 origin, Vector3 dir, float radius, float maxDistance, List<RaycastHit> hits)
        {
            float F(float t) { Vector3 p = origin + dir * t; return p.y - radius - groundHeight(p.x, p.z); }
            float a = 0f, fa = F(0f);
            if (fa < 0f) return;
            for (float b = Math.Min(0.25f, maxDistance); ; b = Math.Min(b + 0.25f, maxDistance))
            {
                float fb = F(b);
                if (fb <= 0f)
                {
                    for (int i = 0; i < 8 && fa != fb; i++)
                    {
                        float m = a - fa * (b - a) / (fb - fa), fm = F(m);
                        if (fm > 0f) { a = m; fa = fm; } else { b = m; fb = fm; }
                        if (Math.Abs(fm) < 1e-6f) break;
                    }
                    float t = fb == 0f || Math.Abs(fb) < Math.Abs(fa) ? b : a;
                    Vector3 p = origin + dir * t;
                    const float e = 0.01f;
                    var n = new Vector3(groundHeight(p.x - e, p.z) - groundHeight(p.x + e, p.z), 2 * e, groundHeight(p.x, p.z - e) - groundHeight(p.x, p.z + e)).normalized;
                    // With groundCollider left null, a ground hit carries no collider and its
                    // transform is null even though Raycast returns true; in Unity a hit always
                    // has a collider.
                    hits.Add(new RaycastHit { point = p - Vector3.up * radius, normal = n, distance = t, collider = groundCollider });
                    return;
                }
                if (b >= maxDistance) return;
                a = b; fa = fb;
            }
        }

        static void Trace(Func<Vector3, float> sdf, Collider c, Vector3 origin, Vector3 dir, float radius, float maxDistance, List<RaycastHit> hits)
        {
            float t = 0f;
            for (int i = 0; i < 512 && t <= maxDistance; i++)
            {
                Vector3 p = origin + dir * t;
                float d = sdf(p) - radius;
                if (i == 0 && d < -1e-4f) return; // Unity does not hit a collider the ray starts inside
                if (d < 1e-5f)
                {
                    const float e = 1e-3f;
                    var n = new Vector3(sdf(p + Vector3.right * e) - sdf(p - Vector3.right * e), sdf(p + Vector3.up * e) - sdf(p - Vector3.up * e),
                        sdf(p + Vector3.forward * e) - sdf(p - Vector3.forward * e)).normalized;
                    hits.Add(new RaycastHit { point = p - n * radius, normal = n, distance = t, collider = c });
                    return;
                }
                t += d;
            }
        }
    }
}
