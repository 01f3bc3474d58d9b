// Stand-in for the Unity engine parts the world's objects use: mesh data and mesh colliders, box overlap queries,
// material texture tiling and emission flags, the white texture.
using System;
using System.Linq;

namespace UnityEngine
{
    public enum MaterialGlobalIlluminationFlags { None = 0, RealtimeEmissive = 1, BakedEmissive = 2, EmissiveIsBlack = 4 }

    public partial class Mesh
    {
        public Vector3[] vertices = new Vector3[0], normals = new Vector3[0];
        public Vector2[] uv = new Vector2[0];
        public Color[] colors = new Color[0];
        public bool isReadable = true;
        int[][] submeshes = { new int[0] };

        public int vertexCount => vertices.Length;
        public int subMeshCount { get => submeshes.Length; set => Array.Resize(ref submeshes, Math.Max(1, value)); }
        public int[] triangles { get => submeshes.SelectMany(s => s).ToArray(); set => submeshes = new[] { value ?? new int[0] }; }
        public int[] GetTriangles(int submesh) => (int[])submeshes[submesh].Clone();
        public void SetTriangles(int[] triangles, int submesh) => submeshes[submesh] = (int[])triangles.Clone();

        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = default; return; }
            var lo = new Vector3(vertices.Min(v => v.x), vertices.Min(v => v.y), vertices.Min(v => v.z));
            var hi = new Vector3(vertices.Max(v => v.x), vertices.Max(v => v.y), vertices.Max(v => v.z));
            bounds = new Bounds((lo + hi) * 0.5f, hi - lo);
        }
    }

    // Answers queries as the box of its mesh's bounds; without a mesh it is hit by nothing (the terrain's
    // collider: the ground's height field answers for it).
    public partial class MeshCollider : Collider
    {
        public Mesh sharedMesh;

        internal override float Distance(Vector3 p)
        {
            if (sharedMesh == null) return float.MaxValue;
            Bounds b = sharedMesh.bounds;
            Vector3 s = transform.lossyScale, l = Quaternion.Inverse(transform.rotation) * (p - transform.TransformPoint(b.center));
            var q = new Vector3(Math.Abs(l.x) - b.extents.x * Math.Abs(s.x), Math.Abs(l.y) - b.extents.y * Math.Abs(s.y), Math.Abs(l.z) - b.extents.z * Math.Abs(s.z));
            return new Vector3(Math.Max(q.x, 0), Math.Max(q.y, 0), Math.Max(q.z, 0)).magnitude + Math.Min(Math.Max(q.x, Math.Max(q.y, q.z)), 0f);
        }

        internal override (Vector3 c, float r) BoundingSphere =>
            sharedMesh == null ? (transform.position, 0f) : (transform.TransformPoint(sharedMesh.bounds.center), sharedMesh.bounds.extents.magnitude * MaxScale);
    }

    public static partial class Physics
    {
        // Transforms move their colliders at once in the stand-in.
        public static void SyncTransforms() { }

        // The colliders reaching into the box: each one's distance at the box's corners, centre and own centre.
        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation, int mask, QueryTriggerInteraction queryTriggerInteraction)
        {
            int n = 0;
            foreach (Collider c in Colliders(mask, queryTriggerInteraction))
            {
                if (n >= results.Length) break;
                if (InBox(c.BoundingSphere.c, center, halfExtents, orientation) || c.Distance(center) <= 0f || Corners(center, halfExtents, orientation).Any(p => c.Distance(p) <= 0f))
                    results[n++] = c;
            }
            return n;
        }

        static bool InBox(Vector3 p, Vector3 center, Vector3 half, Quaternion rot)
        {
            Vector3 l = Quaternion.Inverse(rot) * (p - center);
            return Math.Abs(l.x) <= half.x && Math.Abs(l.y) <= half.y && Math.Abs(l.z) <= half.z;
        }

        static Vector3[] Corners(Vector3 c, Vector3 h, Quaternion rot) =>
            Enumerable.Range(0, 8).Select(i => c + rot * new Vector3((i & 1) == 0 ? -h.x : h.x, (i & 2) == 0 ? -h.y : h.y, (i & 4) == 0 ? -h.z : h.z)).ToArray();
    }

    public partial class Material
    {
        public MaterialGlobalIlluminationFlags globalIlluminationFlags;
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Color GetColor(string name) => values.TryGetValue(name, out var v) && v is Color c ? c : default;
        public Vector2 GetTextureScale(string name) => values.TryGetValue(name + "_ST.scale", out var v) ? (Vector2)v : Vector2.one;
        public Vector2 GetTextureOffset(string name) => values.TryGetValue(name + "_ST.offset", out var v) ? (Vector2)v : Vector2.zero;
        public void SetTextureScale(string name, Vector2 value) => values[name + "_ST.scale"] = value;
        public void SetTextureOffset(string name, Vector2 value) => values[name + "_ST.offset"] = value;
    }

    public partial class Renderer
    {
        bool m_ownMaterials;
        // Unity gives the renderer its own copies of all its materials on first read.
        public Material[] materials
        {
            get
            {
                if (!m_ownMaterials) { sharedMaterials = sharedMaterials.Select(m => m ? new Material(m) { name = m.name + " (Instance)" } : m).ToArray(); m_ownMaterials = true; }
                return sharedMaterials;
            }
        }
    }

    public partial class Texture2D
    {
        static Texture2D s_white;
        public static Texture2D whiteTexture
        {
            get
            {
                if (s_white) return s_white;
                s_white = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" };
                s_white.SetPixels32(Enumerable.Repeat(new Color32(255, 255, 255, 255), 16).ToArray());
                return s_white;
            }
        }
    }

    public static partial class Mathf
    {
        public static float Sin(float f) => (float)Math.Sin(f);
    }

    public partial struct Color
    {
        public static Color black => new Color(0, 0, 0, 1);
    }

    public partial struct Vector2
    {
        public static bool operator ==(Vector2 a, Vector2 b) => (a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y) < 9.99999944E-11f;
        public static bool operator !=(Vector2 a, Vector2 b) => !(a == b);
        public override bool Equals(object o) => o is Vector2 v && x == v.x && y == v.y;
        public override int GetHashCode() => HashCode.Combine(x, y);
    }

    public static partial class Random
    {
        public static Vector3 insideUnitSphere { get { Vector3 v; do v = new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f)); while (v.sqrMagnitude > 1f); return v; } }
    }

    public partial struct Vector3
    {
        public static Vector3 ProjectOnPlane(Vector3 vector, Vector3 planeNormal)
        {
            float sqr = Dot(planeNormal, planeNormal);
            return sqr < Mathf.Epsilon ? vector : vector - planeNormal * (Dot(vector, planeNormal) / sqr);
        }
    }
}
