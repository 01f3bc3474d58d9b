// Stand-in for the Unity engine parts the world's objects use: mesh data, box overlap queries, a renderer's own
// materials, the white texture, projecting on a plane.
using System;
using System.Linq;

namespace UnityEngine
{
    public partial class Mesh
    {
        public Vector2[] uv = new Vector2[0];
        public Color[] colors = new Color[0];
        public int[] triangles { get => submeshes.SelectMany(t => t).ToArray(); set { submeshes.Clear(); submeshes.Add(value); } }

        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = default; return; }
            var lo = new Vector3(vertices.Min(v => v.x), vertices.Min(v => v.y), vertices.Min(v => v.z));
            var hi = new Vector3(vertices.Max(v => v.x), vertices.Max(v => v.y), vertices.Max(v => v.z));
            bounds = new Bounds((lo + hi) * 0.5f, hi - lo);
        }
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

    public partial struct Vector3
    {
        public static Vector3 ProjectOnPlane(Vector3 vector, Vector3 planeNormal)
        {
            float sqr = Dot(planeNormal, planeNormal);
            return sqr < Mathf.Epsilon ? vector : vector - planeNormal * (Dot(vector, planeNormal) / sqr);
        }
    }
}
