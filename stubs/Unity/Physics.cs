// Stand-in for the Unity engine's physics (layers, colliders, rigidbodies and scene queries),
// written from this plug-in's calls; not the real engine. A collider is a plain shape (box,
// sphere, capsule) placed by its transform; queries test the enabled colliders of active objects
// whose layer is in the mask. There is no collision response: a Rigidbody only moves by its
// velocities.

using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>Layer names the plug-in asks for, each with a fixed layer number.</summary>
    public struct LayerMask
    {
        static readonly string[] names = new string[32];
        static LayerMask()
        {
            names[0] = "Default";
            names[9] = "character";
            names[10] = "piece";
            names[11] = "terrain";
            names[13] = "piece_nonsolid";
            names[15] = "static_solid";
            names[20] = "Default_small";
            names[28] = "vehicle";
        }

        public int value;
        public static implicit operator int(LayerMask mask) => mask.value;
        public static implicit operator LayerMask(int bits) => new LayerMask { value = bits };

        /// <summary>The layer number of a name, or -1 for a name not in the table.</summary>
        public static int NameToLayer(string layerName) => layerName == null ? -1 : Array.IndexOf(names, layerName);
        /// <summary>The bits of the named layers; unknown names add nothing.</summary>
        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (var n in layerNames)
            {
                int layer = NameToLayer(n);
                if (layer >= 0) mask |= 1 << layer;
            }
            return mask;
        }
    }

    /// <summary>
    /// A shape on a GameObject. Subclasses give the signed distance from a world point to the
    /// shape's surface (negative inside); every query is answered from it.
    /// </summary>
    public abstract class Collider : Component
    {
        [field: SerializeField] public bool enabled { get; set; } = true;
        /// <summary>The world-space box around the shape.</summary>
        public abstract Bounds bounds { get; }
        internal abstract float Distance(Vector3 point);

        internal Vector3 Scale
        {
            get { var s = transform.lossyScale; return new Vector3(Math.Abs(s.x), Math.Abs(s.y), Math.Abs(s.z)); }
        }
    }

    /// <summary>A box of the given size around center (both in the object's local space).</summary>
    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;

        Vector3 HalfSize => Vector3.Scale(size, Scale) * 0.5f;

        public override Bounds bounds
        {
            get
            {
                var rot = transform.rotation; var h = HalfSize;
                var x = rot * new Vector3(h.x, 0f, 0f); var y = rot * new Vector3(0f, h.y, 0f); var z = rot * new Vector3(0f, 0f, h.z);
                var extents = new Vector3(Math.Abs(x.x) + Math.Abs(y.x) + Math.Abs(z.x), Math.Abs(x.y) + Math.Abs(y.y) + Math.Abs(z.y), Math.Abs(x.z) + Math.Abs(y.z) + Math.Abs(z.z));
                return new Bounds(transform.TransformPoint(center), extents * 2f);
            }
        }

        internal override float Distance(Vector3 point)
        {
            var local = Quaternion.Inverse(transform.rotation) * (point - transform.TransformPoint(center));
            var h = HalfSize;
            var q = new Vector3(Math.Abs(local.x) - h.x, Math.Abs(local.y) - h.y, Math.Abs(local.z) - h.z);
            float outside = Vector3.Max(q, Vector3.zero).magnitude;
            float inside = Math.Min(Math.Max(q.x, Math.Max(q.y, q.z)), 0f);
            return outside + inside;
        }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;

        float WorldRadius { get { var s = Scale; return radius * Math.Max(s.x, Math.Max(s.y, s.z)); } }
        public override Bounds bounds => new Bounds(transform.TransformPoint(center), Vector3.one * (2f * WorldRadius));
        internal override float Distance(Vector3 point) => (point - transform.TransformPoint(center)).magnitude - WorldRadius;
    }

    /// <summary>A capsule along the local axis given by direction (0 x, 1 y, 2 z); height includes the caps.</summary>
    public class CapsuleCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        public float height = 2f;
        public int direction = 1;

        void Segment(out Vector3 a, out Vector3 b, out float r)
        {
            var s = Scale;
            float along = s[direction], across = Math.Max(s[(direction + 1) % 3], s[(direction + 2) % 3]);
            r = radius * across;
            float half = Math.Max(0f, height * along * 0.5f - r);
            var axis = Vector3.zero; axis[direction] = 1f;
            var mid = transform.TransformPoint(center);
            var d = transform.rotation * axis * half;
            a = mid - d; b = mid + d;
        }

        public override Bounds bounds
        {
            get
            {
                Segment(out var a, out var b, out float r);
                var box = new Bounds(a, Vector3.one * (2f * r));
                box.Encapsulate(new Bounds(b, Vector3.one * (2f * r)));
                return box;
            }
        }

        internal override float Distance(Vector3 point)
        {
            Segment(out var a, out var b, out float r);
            return (point - Physics.ClosestOnSegment(point, a, b)).magnitude - r;
        }
    }

    /// <summary>
    /// A body moved by its velocities each FixedUpdate unless kinematic. Position and rotation are
    /// its transform's.
    /// </summary>
    public sealed class Rigidbody : Component
    {
        public Vector3 linearVelocity { get; set; }
        /// <summary>Radians per second about each world axis.</summary>
        public Vector3 angularVelocity { get; set; }
        [field: SerializeField] public Vector3 centerOfMass { get; set; }
        [field: SerializeField] public bool isKinematic { get; set; }
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }

        void FixedUpdate()
        {
            if (isKinematic) return;
            float dt = Time.fixedDeltaTime;
            position += linearVelocity * dt;
            float angle = angularVelocity.magnitude * dt;
            if (angle > 0f) rotation = Quaternion.AngleAxis(angle / Mathf.Deg2Rad, angularVelocity) * rotation;
        }
    }

    /// <summary>Connects its object to another body; the stand-in applies no constraint.</summary>
    public class Joint : Component
    {
        [field: SerializeField] public Rigidbody connectedBody { get; set; }
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public float distance;
        public Collider collider;
    }

    public static class Physics
    {
        public const int AllLayers = ~0;

        public static Collider[] OverlapSphere(Vector3 position, float radius) => OverlapSphere(position, radius, AllLayers);
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask)
            => Colliders(layerMask).Where(c => c.Distance(position) <= radius).ToArray();

        /// <summary>True when any collider comes within radius of the segment start..end.</summary>
        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask)
            => Colliders(layerMask).Any(c => MinDistance(c, start, end) <= radius);

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask)
            => Raycast(origin, direction, out _, maxDistance, layerMask);

        /// <summary>The nearest surface the ray meets within maxDistance.</summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            hitInfo = default;
            var dir = direction.normalized;
            if (dir.sqrMagnitude == 0f) return false;
            bool found = false;
            foreach (var c in Colliders(layerMask))
            {
                if (!March(c, origin, dir, found ? hitInfo.distance : maxDistance, out float t)) continue;
                hitInfo = new RaycastHit { point = origin + dir * t, distance = t, collider = c };
                found = true;
            }
            return found;
        }

        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask)
            => Raycast(start, end - start, out hitInfo, (end - start).magnitude, layerMask);

        static IEnumerable<Collider> Colliders(int layerMask)
            => Object.FindObjectsOfType<Collider>().Where(c => c.enabled && (layerMask & (1 << c.gameObject.layer)) != 0);

        /// <summary>
        /// Sphere tracing: steps along the ray by the distance to the shape until it touches
        /// (within a tolerance that grows with the coordinates, for float precision). A ray that
        /// starts inside or on the shape hits it only when it heads inward.
        /// </summary>
        static bool March(Collider c, Vector3 origin, Vector3 dir, float maxDistance, out float t)
        {
            t = 0f;
            float eps = 1e-4f + 1e-6f * Math.Max(Math.Abs(origin.x), Math.Max(Math.Abs(origin.y), Math.Abs(origin.z)));
            float start = c.Distance(origin);
            if (start < eps) return start > -eps && c.Distance(origin + dir * (10f * eps)) < start - eps;
            for (int i = 0; i < 256 && t <= maxDistance; i++)
            {
                float d = c.Distance(origin + dir * t);
                if (d < eps) return true;
                t += d;
            }
            return false;
        }

        /// <summary>The least distance from the segment to the shape; a shape's distance is convex along a line.</summary>
        static float MinDistance(Collider c, Vector3 a, Vector3 b)
        {
            float lo = 0f, hi = 1f;
            for (int i = 0; i < 60; i++)
            {
                float m1 = lo + (hi - lo) / 3f, m2 = hi - (hi - lo) / 3f;
                if (c.Distance(Vector3.Lerp(a, b, m1)) <= c.Distance(Vector3.Lerp(a, b, m2))) hi = m2; else lo = m1;
            }
            return Math.Min(c.Distance(Vector3.Lerp(a, b, (lo + hi) / 2f)), Math.Min(c.Distance(a), c.Distance(b)));
        }

        internal static Vector3 ClosestOnSegment(Vector3 p, Vector3 a, Vector3 b)
        {
            var ab = b - a; float len = Vector3.Dot(ab, ab);
            if (len < 1e-12f) return a;
            float t = Math.Max(0f, Math.Min(1f, Vector3.Dot(p - a, ab) / len));
            return a + ab * t;
        }
    }
}
