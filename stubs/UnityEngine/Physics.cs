// Stand-in for UnityEngine's physics: not the real engine. Colliders are axis-aligned boxes (their
// world bounds); rays, casts and overlaps are tested against them, with layer masks. Rigidbodies
// hold their values; AddForce changes the velocity.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Colliders become world boxes taken from their bounds, and casts, checks and overlaps test
    /// those boxes against the layer mask. Rigidbodies only store their values, and no simulation
    /// step moves them.
    /// </summary>
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }
    public enum RigidbodyConstraints { None = 0, FreezeRotation = 112, FreezeAll = 126 }
    public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic, ContinuousSpeculative }
    public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }

    public struct LayerMask
    {
        static readonly List<string> _names = new() { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "" };
        public int value;
        public static implicit operator int(LayerMask m) => m.value;
        public static implicit operator LayerMask(int v) => new() { value = v };
        public static int NameToLayer(string name)
        {
            int i = _names.IndexOf(name);
            // An unknown name is added here as a new layer, unlike Unity, which returns -1 for a
            // layer name the project does not define.
            if (i < 0 && !string.IsNullOrEmpty(name) && _names.Count < 32) { _names.Add(name); i = _names.Count - 1; }
            return i;
        }
        public static int GetMask(params string[] names) => names.Select(NameToLayer).Where(i => i >= 0).Aggregate(0, (m, i) => m | (1 << i));
    }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider { get; internal set; }
        public Rigidbody rigidbody => collider?.attachedRigidbody;
        public Transform transform => collider?.transform;
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        internal virtual Vector3 LocalSize => Vector3.one;
        internal virtual Vector3 LocalCenter => Vector3.zero;
        /// <summary>
        /// These bounds ignore rotation and the real shape, so spheres, capsules and mesh colliders
        /// all become boxes. Unity's bounds enclose the rotated shape, and its queries and
        /// ClosestPoint test the shape itself.
        /// </summary>
        public Bounds bounds => new(transform.TransformPoint(LocalCenter), Vector3.Scale(Abs(transform.lossyScale), LocalSize));
        static Vector3 Abs(Vector3 v) => new(MathF.Abs(v.x), MathF.Abs(v.y), MathF.Abs(v.z));
        public Vector3 ClosestPoint(Vector3 p) { Bounds b = bounds; return Vector3.Max(b.min, Vector3.Min(b.max, p)); }
    }
    public class BoxCollider : Collider { public Vector3 size { get; set; } = Vector3.one; public Vector3 center { get; set; } internal override Vector3 LocalSize => size; internal override Vector3 LocalCenter => center; }
    public class SphereCollider : Collider { public float radius { get; set; } = 0.5f; public Vector3 center { get; set; } internal override Vector3 LocalSize => Vector3.one * radius * 2f; internal override Vector3 LocalCenter => center; }
    public class CapsuleCollider : Collider
    {
        public float radius { get; set; } = 0.5f; public float height { get; set; } = 2f; public Vector3 center { get; set; } public int direction { get; set; } = 1;
        internal override Vector3 LocalSize => new(radius * 2f, MathF.Max(height, radius * 2f), radius * 2f);
        internal override Vector3 LocalCenter => center;
    }
    public class MeshCollider : Collider { public Mesh sharedMesh { get; set; } public bool convex { get; set; } }

    public class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public float mass { get; set; } = 1f;
        public float drag { get; set; }
        public float angularDrag { get; set; } = 0.05f;
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public bool detectCollisions { get; set; } = true;
        public RigidbodyConstraints constraints { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        public RigidbodyInterpolation interpolation { get; set; }
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        public void MovePosition(Vector3 p) => transform.position = p;
        public void MoveRotation(Quaternion q) => transform.rotation = q;
        public void AddForce(Vector3 f) => AddForce(f, ForceMode.Force);
        /// <summary>
        /// The velocity changes at once here, whereas Unity applies an added force during the next
        /// physics step.
        /// </summary>
        public void AddForce(Vector3 f, ForceMode mode) => velocity += mode switch
        {
            ForceMode.Force => f * Time.fixedDeltaTime / mass,
            ForceMode.Impulse => f / mass,
            ForceMode.Acceleration => f * Time.fixedDeltaTime,
            _ => f
        };
        /// <summary>
        /// Torque is ignored here, unlike Unity, which applies it to the angular velocity.
        /// </summary>
        public void AddTorque(Vector3 t, ForceMode mode = ForceMode.Force) { }
        public bool IsSleeping() => velocity.sqrMagnitude < 1e-6f;
        public void WakeUp() { }
    }

    public static class Physics
    {
        public const int IgnoreRaycastLayer = 4;
        public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;
        public const int AllLayers = -1;
        public static Vector3 gravity { get; set; } = new(0f, -9.81f, 0f);

        static IEnumerable<Collider> Colliders(int mask, QueryTriggerInteraction q) =>
            Object.FindObjectsOfType<Collider>().Where(c => c.enabled && (mask & (1 << c.gameObject.layer)) != 0 && !(c.isTrigger && q == QueryTriggerInteraction.Ignore));

        static bool RayBox(Vector3 o, Vector3 d, Bounds b, float max, out float dist, out Vector3 normal)
        {
            dist = 0f; normal = Vector3.zero; float tmin = 0f, tmax = max;
            for (int i = 0; i < 3; i++)
            {
                float lo = b.min[i], hi = b.max[i];
                if (MathF.Abs(d[i]) < 1e-8f) { if (o[i] < lo || o[i] > hi) return false; continue; }
                float t1 = (lo - o[i]) / d[i], t2 = (hi - o[i]) / d[i];
                Vector3 n = Vector3.zero; n[i] = t1 < t2 ? -1f : 1f;
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > tmin) { tmin = t1; normal = n; }
                tmax = MathF.Min(tmax, t2);
                if (tmin > tmax) return false;
            }
            dist = tmin; return true;
        }

        static List<RaycastHit> Cast(Vector3 origin, float radius, Vector3 dir, float max, int mask, QueryTriggerInteraction q)
        {
            dir = dir.normalized; var hits = new List<RaycastHit>();
            if (float.IsInfinity(max)) max = 1e6f;
            foreach (Collider c in Colliders(mask, q))
            {
                Bounds b = c.bounds; b.extents += Vector3.one * radius;
                if (b.Contains(origin)) continue; // a ray or sphere does not hit a collider it starts inside
                if (RayBox(origin, dir, b, max, out float d, out Vector3 n))
                    hits.Add(new RaycastHit { collider = c, distance = d, normal = n, point = origin + dir * d - n * radius });
            }
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }

        public static bool Raycast(Vector3 origin, Vector3 dir, out RaycastHit hit, float max = float.PositiveInfinity, int mask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        { hit = Cast(origin, 0f, dir, max, mask, q).FirstOrDefault(); return hit.collider != null; }
        public static bool Raycast(Vector3 origin, Vector3 dir, float max = float.PositiveInfinity, int mask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Raycast(origin, dir, out _, max, mask, q);
        public static bool Raycast(Ray ray, out RaycastHit hit, float max = float.PositiveInfinity, int mask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Raycast(ray.origin, ray.direction, out hit, max, mask, q);
        public static int RaycastNonAlloc(Vector3 origin, Vector3 dir, RaycastHit[] results, float max = float.PositiveInfinity, int mask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Fill(Cast(origin, 0f, dir, max, mask, q), results);
        public static bool Linecast(Vector3 a, Vector3 b, int mask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Raycast(a, b - a, out _, (b - a).magnitude, mask, q);
        public static bool Linecast(Vector3 a, Vector3 b, out RaycastHit hit, int mask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Raycast(a, b - a, out hit, (b - a).magnitude, mask, q);
        public static bool SphereCast(Vector3 origin, float radius, Vector3 dir, out RaycastHit hit, float max = float.PositiveInfinity, int mask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        { hit = Cast(origin, radius, dir, max, mask, q).FirstOrDefault(); return hit.collider != null; }
        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 dir, RaycastHit[] results, float max = float.PositiveInfinity, int mask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Fill(Cast(origin, radius, dir, max, mask, q), results);
        /// <summary>
        /// A capsule cast is three sphere casts here, from each end and the middle, keeping each
        /// collider's nearest hit. Unity sweeps the whole capsule instead.
        /// </summary>
        public static int CapsuleCastNonAlloc(Vector3 p1, Vector3 p2, float radius, Vector3 dir, RaycastHit[] results, float max = float.PositiveInfinity, int mask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var hits = Cast(p1, radius, dir, max, mask, q).Concat(Cast(p2, radius, dir, max, mask, q)).Concat(Cast((p1 + p2) * 0.5f, radius, dir, max, mask, q))
                .GroupBy(h => h.collider).Select(g => g.OrderBy(h => h.distance).First()).OrderBy(h => h.distance).ToList();
            return Fill(hits, results);
        }
        static int Fill(List<RaycastHit> hits, RaycastHit[] results) { int n = Math.Min(hits.Count, results.Length); hits.CopyTo(0, results, 0, n); return n; }

        static bool Overlaps(Bounds a, Bounds b) => a.min.x <= b.max.x && a.max.x >= b.min.x && a.min.y <= b.max.y && a.max.y >= b.min.y && a.min.z <= b.max.z && a.max.z >= b.min.z;
        static IEnumerable<Collider> Overlap(Bounds box, int mask, QueryTriggerInteraction q) => Colliders(mask, q).Where(c => Overlaps(c.bounds, box));
        /// <summary>
        /// The orientation argument is ignored by these box queries, unlike Unity, which rotates
        /// the box.
        /// </summary>
        public static bool CheckBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int mask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Overlap(new Bounds(center, halfExtents * 2f), mask, q).Any();
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int mask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Overlap(new Bounds(center, halfExtents * 2f), mask, q).ToArray();
        public static bool CheckSphere(Vector3 center, float radius, int mask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Colliders(mask, q).Any(c => (c.ClosestPoint(center) - center).sqrMagnitude <= radius * radius);
        public static int OverlapCapsuleNonAlloc(Vector3 p1, Vector3 p2, float radius, Collider[] results, int mask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            // The capsule is widened here to the box around it, so colliders near its rounded ends
            // are reported where Unity's exact capsule test would miss them.
            var box = new Bounds((p1 + p2) * 0.5f, Vector3.zero); box.Encapsulate(p1); box.Encapsulate(p2); box.extents += Vector3.one * radius;
            var found = Overlap(box, mask, q).ToList(); int n = Math.Min(found.Count, results.Length); found.CopyTo(0, results, 0, n); return n;
        }
        public static Collider[] OverlapSphere(Vector3 center, float radius, int mask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Colliders(mask, q).Where(c => (c.ClosestPoint(center) - center).sqrMagnitude <= radius * radius).ToArray();
    }
}
