// Stand-in for UnityEngine.AI: not the real engine. The nav mesh is the flat ground plane at
// NavMesh.GroundHeight; agents walk straight toward their destination at their speed each frame.
using System;

namespace UnityEngine.AI
{
    /// <summary>
    /// Treats the whole ground plane as walkable. Sampling drops a point straight onto the plane,
    /// and a path is just its two sampled end points. Frame.Step moves each agent through Step.
    /// </summary>
    public enum NavMeshPathStatus { PathComplete, PathPartial, PathInvalid }

    public struct NavMeshHit { public Vector3 position, normal; public float distance; public bool hit; public int mask; }
    public struct NavMeshQueryFilter { public int agentTypeID { get; set; } public int areaMask { get; set; } }

    public sealed class NavMeshPath
    {
        public Vector3[] corners { get; internal set; } = Array.Empty<Vector3>();
        public NavMeshPathStatus status { get; internal set; } = NavMeshPathStatus.PathInvalid;
        public void ClearCorners() { corners = Array.Empty<Vector3>(); status = NavMeshPathStatus.PathInvalid; }
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;
        /// <summary>Height of the walkable plane (the host program's ground).</summary>
        public static float GroundHeight { get; set; }
        public static bool SamplePosition(Vector3 source, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            float d = MathF.Abs(source.y - GroundHeight);
            hit = d <= maxDistance ? new NavMeshHit { position = new Vector3(source.x, GroundHeight, source.z), normal = Vector3.up, distance = d, hit = true, mask = 1 } : default;
            return hit.hit;
        }
        public static bool SamplePosition(Vector3 source, out NavMeshHit hit, float maxDistance, NavMeshQueryFilter filter) => SamplePosition(source, out hit, maxDistance, filter.areaMask);
        public static bool CalculatePath(Vector3 from, Vector3 to, int areaMask, NavMeshPath path)
        {
            bool ok = SamplePosition(from, out NavMeshHit a, 2f, areaMask) & SamplePosition(to, out NavMeshHit b, 2f, areaMask);
            path.corners = ok ? new[] { a.position, b.position } : Array.Empty<Vector3>();
            path.status = ok ? NavMeshPathStatus.PathComplete : NavMeshPathStatus.PathInvalid;
            return ok;
        }
    }

    public class NavMeshAgent : Behaviour
    {
        Vector3 _destination;
        public bool hasPath { get; private set; }
        /// <summary>
        /// Always false in this stub, unlike Unity, which plans paths asynchronously and can report
        /// true.
        /// </summary>
        public bool pathPending => false;
        public bool isPathStale => false;
        public bool isStopped { get; set; }
        public float speed { get; set; } = 3.5f;
        public float angularSpeed { get; set; } = 120f;
        public float acceleration { get; set; } = 8f;
        public float stoppingDistance { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int agentTypeID { get; set; }
        public int areaMask { get; set; } = NavMesh.AllAreas;
        public bool updatePosition { get; set; } = true;
        public bool updateRotation { get; set; } = true;
        public bool autoBraking { get; set; } = true;
        public Vector3 velocity { get; set; }
        public Vector3 desiredVelocity => hasPath && !isStopped ? (_destination - transform.position).normalized * speed : Vector3.zero;
        public Vector3 nextPosition { get => transform.position; set { } }
        public bool isOnNavMesh => enabled && gameObject.activeInHierarchy && NavMesh.SamplePosition(transform.position, out _, 0.5f, areaMask);
        public Vector3 destination { get => _destination; set => SetDestination(value); }
        public float remainingDistance => hasPath ? Vector3.Distance(Flat(transform.position), Flat(_destination)) : 0f;
        public bool SetDestination(Vector3 target)
        {
            if (!isOnNavMesh || !NavMesh.SamplePosition(target, out NavMeshHit hit, 5f, areaMask)) return false;
            _destination = hit.position; hasPath = true; return true;
        }
        public void ResetPath() { hasPath = false; velocity = Vector3.zero; }
        public bool Warp(Vector3 p) { if (!NavMesh.SamplePosition(p, out NavMeshHit hit, 2f, areaMask)) return false; transform.position = hit.position; hasPath = false; return true; }
        public bool CalculatePath(Vector3 target, NavMeshPath path) => NavMesh.CalculatePath(transform.position, target, areaMask, path);
        public void Move(Vector3 offset) => transform.position += offset;
        static Vector3 Flat(Vector3 v) => new(v.x, 0f, v.z);

        internal void Step(float dt)
        {
            if (!isActiveAndEnabled || !hasPath || isStopped) { velocity = Vector3.zero; return; }
            Vector3 to = Flat(_destination) - Flat(transform.position);
            if (to.magnitude <= Math.Max(stoppingDistance, 0.01f)) { velocity = Vector3.zero; if (stoppingDistance <= 0.01f) hasPath = false; return; }
            Vector3 step = Vector3.ClampMagnitude(to, speed * dt);
            velocity = step / dt;
            if (updatePosition) transform.position += step;
            // The agent faces its goal at once and moves at full speed, ignoring angularSpeed and
            // acceleration, unlike Unity agents, which turn and speed up over time.
            if (updateRotation) transform.rotation = Quaternion.LookRotation(to);
        }
    }
}
