// Stand-in for Unity's UnityEngine (not the real engine): rigidbodies and colliders hold their data;
// Physics queries test the live enabled colliders with plain geometry. There is no simulation.
using System.Collections.Generic;

namespace UnityEngine
{

    public class Rigidbody : Component
    {
        /// <summary>
        /// Reads and writes the transform directly, so a new value shows at once. In Unity, setting
        /// Rigidbody.position reaches the transform only after the next physics step.
        /// </summary>
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        public Vector3 linearVelocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public bool isKinematic { get; set; }
        public float mass { get; set; } = 1f;
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;

        /// <summary>World-space box around the collider.</summary>
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
        /// <summary>The point of the collider nearest to position (position itself when inside).</summary>
        public virtual Vector3 ClosestPoint(Vector3 position) => bounds.ClosestPoint(position);

        /// <summary>World bounds of a local box under this transform.</summary>
        internal Bounds WorldBox(Vector3 center, Vector3 size)
        {
            Matrix4x4 m = transform.localToWorldMatrix;
            Vector3 e = size * 0.5f, c = m.MultiplyPoint3x4(center);
            var w = new Vector3(
                Mathf.Abs(m.m00) * e.x + Mathf.Abs(m.m01) * e.y + Mathf.Abs(m.m02) * e.z,
                Mathf.Abs(m.m10) * e.x + Mathf.Abs(m.m11) * e.y + Mathf.Abs(m.m12) * e.z,
                Mathf.Abs(m.m20) * e.x + Mathf.Abs(m.m21) * e.y + Mathf.Abs(m.m22) * e.z);
            return new Bounds(c, w * 2f);
        }

        internal static Vector3 Round(Vector3 position, Vector3 core, float radius)
        {
            Vector3 d = position - core;
            return d.sqrMagnitude <= radius * radius ? position : core + d.normalized * radius;
        }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;

        float WorldRadius { get { Vector3 s = transform.lossyScale; return radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z))); } }
        public override Bounds bounds => new Bounds(transform.TransformPoint(center), Vector3.one * (2f * WorldRadius));
        public override Vector3 ClosestPoint(Vector3 position) => Round(position, transform.TransformPoint(center), WorldRadius);
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        /// <summary>The capsule's axis: 0 x, 1 y, 2 z.</summary>
        public int direction { get; set; } = 1;

        void Segment(out Vector3 a, out Vector3 b, out float r)
        {
            Vector3 s = transform.lossyScale, axis = Vector3.zero;
            axis[direction] = 1f;
            float across = direction == 0 ? Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z))
                : direction == 1 ? Mathf.Max(Mathf.Abs(s.x), Mathf.Abs(s.z)) : Mathf.Max(Mathf.Abs(s.x), Mathf.Abs(s.y));
            r = radius * across;
            float half = Mathf.Max(height * Mathf.Abs(s[direction]) * 0.5f - r, 0f);
            Vector3 c = transform.TransformPoint(center), dir = transform.TransformDirection(axis);
            a = c - dir * half;
            b = c + dir * half;
        }

        public override Bounds bounds
        {
            get
            {
                Segment(out var a, out var b, out var r);
                var box = new Bounds(a, Vector3.one * (2f * r));
                box.Encapsulate(new Bounds(b, Vector3.one * (2f * r)));
                return box;
            }
        }

        public override Vector3 ClosestPoint(Vector3 position)
        {
            Segment(out var a, out var b, out var r);
            Vector3 ab = b - a;
            float t = ab.sqrMagnitude > 0f ? Mathf.Clamp01(Vector3.Dot(position - a, ab) / ab.sqrMagnitude) : 0f;
            return Round(position, a + ab * t, r);
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        public override Bounds bounds => WorldBox(center, size);
        public override Vector3 ClosestPoint(Vector3 position)
        {
            Vector3 local = transform.InverseTransformPoint(position), e = size * 0.5f;
            return transform.TransformPoint(Vector3.Min(Vector3.Max(local, center - e), center + e));
        }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }

        /// <summary>The mesh's bounds stand for the mesh.</summary>
        public override Bounds bounds => sharedMesh != null ? WorldBox(sharedMesh.bounds.center, sharedMesh.bounds.size) : base.bounds;
    }

    public static class Physics
    {
        public const int AllLayers = -1, DefaultRaycastLayers = ~4;
        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
        internal static readonly HashSet<(Collider, Collider)> s_ignored = new HashSet<(Collider, Collider)>();

        /// <summary>Every live enabled collider (triggers too) within radius of position.</summary>
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers)
        {
            var hits = new List<Collider>();
            foreach (var go in GameObject.s_live)
            {
                if (go.m_destroyed || !go.m_activeInHierarchy || (layerMask & (1 << go.layer)) == 0) continue;
                foreach (var c in go.m_components)
                    if (c is Collider col && col.enabled && (col.ClosestPoint(position) - position).sqrMagnitude <= radius * radius)
                        hits.Add(col);
            }
            return hits.ToArray();
        }

        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers)
            => OverlapSphere(position, radius, layerMask).Length > 0;

        /// <summary>Records the pair; there is no simulation for it to act on.</summary>
        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            if (ignore) { s_ignored.Add((collider1, collider2)); s_ignored.Add((collider2, collider1)); }
            else { s_ignored.Remove((collider1, collider2)); s_ignored.Remove((collider2, collider1)); }
        }
    }
}
