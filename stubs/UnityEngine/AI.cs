// Stand-in for the Unity AI navigation module: NavMesh queries over walkable collider tops, NavMeshPath and NavMeshAgent.
//
// Walkable rule: every live (enabled, active, non-asset) non-trigger collider whose attachedRigidbody is null or
// kinematic, on any layer except "Ignore Raycast" (2) and "UI" (5), is walkable on the top face of its world AABB.
// Two surfaces connect when their top rectangles touch or overlap (0.1 margin) and their heights differ by at most 0.5.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.AI
{
    public enum NavMeshPathStatus { PathComplete = 0, PathPartial = 1, PathInvalid = 2 }

    public struct NavMeshHit
    {
        public Vector3 position { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public int mask { get; set; }
        public bool hit { get; set; }
    }

    public sealed class NavMeshPath
    {
        internal List<Vector3> m_Corners = new List<Vector3>();
        internal NavMeshPathStatus m_Status = NavMeshPathStatus.PathInvalid;
        public NavMeshPath() { }
        public Vector3[] corners => m_Corners.ToArray();
        public NavMeshPathStatus status => m_Status;
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;
        public delegate void OnNavMeshPreUpdate();
        public static OnNavMeshPreUpdate onPreUpdate;
        private const float StepHeight = 0.5f, Margin = 0.1f;

        internal static void ResetState() { NavMeshAgent.s_Agents.Clear(); onPreUpdate = null; }

        internal struct Surface { public Collider Collider; public float MinX, MaxX, MinZ, MaxZ, Y; }

        /// <summary>
        /// Surfaces are rebuilt from the current colliders on every query, so moving or adding a
        /// collider changes the walkable area at once. Unity answers from a baked NavMesh that
        /// changes only when it is rebuilt, and it shrinks the walkable area from edges by the
        /// agent radius, which this stub does not do.
        /// </summary>
        internal static List<Surface> Surfaces()
        {
            var list = new List<Surface>();
            foreach (var c in Physics.s_Colliders)
            {
                if (!c.Live || c.isTrigger) continue;
                int layer = c.gameObject.layer;
                if (layer == 2 || layer == 5) continue;
                var rb = c.attachedRigidbody;
                if (rb != null && !rb.isKinematic) continue;
                Bounds b = c.WorldBounds;
                list.Add(new Surface { Collider = c, MinX = b.min.x, MaxX = b.max.x, MinZ = b.min.z, MaxZ = b.max.z, Y = b.max.y });
            }
            return list;
        }
        private static Vector3 Closest(Surface s, Vector3 p) => new Vector3(Mathf.Clamp(p.x, s.MinX, s.MaxX), s.Y, Mathf.Clamp(p.z, s.MinZ, s.MaxZ));
        private static bool Covered(Surface s, List<Surface> all, Vector3 point)
        {
            // A point on a top face is not walkable if another surface's solid volume sits on it.
            foreach (var o in all)
            {
                if (ReferenceEquals(o.Collider, s.Collider)) continue;
                Bounds b = o.Collider.WorldBounds;
                if (point.x > b.min.x + 1e-4f && point.x < b.max.x - 1e-4f && point.z > b.min.z + 1e-4f && point.z < b.max.z - 1e-4f
                    && b.min.y < point.y + 0.05f && b.max.y > point.y + StepHeight) return true;
            }
            return false;
        }

        internal static bool Sample(Vector3 sourcePosition, float maxDistance, out NavMeshHit hit, out int surfaceIndex, List<Surface> surfaces = null)
        {
            surfaces ??= Surfaces();
            hit = new NavMeshHit { position = new Vector3(float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity), distance = float.PositiveInfinity };
            surfaceIndex = -1;
            float best = float.PositiveInfinity;
            for (int i = 0; i < surfaces.Count; i++)
            {
                Vector3 p = Closest(surfaces[i], sourcePosition);
                float d = Vector3.Distance(p, sourcePosition);
                if (d > maxDistance || d >= best) continue;
                if (Covered(surfaces[i], surfaces, p)) continue;
                best = d; surfaceIndex = i;
                hit = new NavMeshHit { position = p, normal = Vector3.up, distance = d, mask = 1, hit = true };
            }
            return surfaceIndex >= 0;
        }

        /// <summary>
        /// areaMask is ignored here, and also by CalculatePath and Raycast, so every surface counts
        /// as walkable. Unity filters the mesh by the area mask.
        /// </summary>
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
            => Sample(sourcePosition, maxDistance, out hit, out _);

        private static bool Connected(Surface a, Surface b)
            => Mathf.Abs(a.Y - b.Y) <= StepHeight && a.MinX <= b.MaxX + Margin && b.MinX <= a.MaxX + Margin && a.MinZ <= b.MaxZ + Margin && b.MinZ <= a.MaxZ + Margin;
        private static Vector3 Crossing(Surface a, Surface b, Vector3 from)
        {
            float x0 = Mathf.Max(a.MinX, b.MinX), x1 = Mathf.Min(a.MaxX, b.MaxX), z0 = Mathf.Max(a.MinZ, b.MinZ), z1 = Mathf.Min(a.MaxZ, b.MaxZ);
            if (x0 > x1) { float m = (x0 + x1) / 2f; x0 = x1 = m; }
            if (z0 > z1) { float m = (z0 + z1) / 2f; z0 = z1 = m; }
            return new Vector3(Mathf.Clamp(from.x, x0, x1), Mathf.Max(a.Y, b.Y), Mathf.Clamp(from.z, z0, z1));
        }

        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
        {
            if (path == null) throw new ArgumentNullException(nameof(path));
            path.m_Corners.Clear();
            path.m_Status = NavMeshPathStatus.PathInvalid;
            var surfaces = Surfaces();
            if (!Sample(sourcePosition, 1f, out NavMeshHit start, out int si, surfaces)) return false;
            if (!Sample(targetPosition, 1f, out NavMeshHit end, out int ti, surfaces))
            {
                // Target off the mesh: Unity still yields a partial path towards the closest reachable point.
                if (!Sample(targetPosition, float.PositiveInfinity, out end, out ti, surfaces)) return false;
            }
            // Breadth-first search over connected surfaces.
            var prev = new int[surfaces.Count];
            for (int i = 0; i < prev.Length; i++) prev[i] = -2;
            var queue = new Queue<int>();
            prev[si] = -1; queue.Enqueue(si);
            while (queue.Count > 0)
            {
                int cur = queue.Dequeue();
                if (cur == ti) break;
                for (int n = 0; n < surfaces.Count; n++)
                    if (prev[n] == -2 && Connected(surfaces[cur], surfaces[n])) { prev[n] = cur; queue.Enqueue(n); }
            }
            bool reached = prev[ti] != -2;
            int goal = ti;
            Vector3 goalPoint = end.position;
            if (!reached)
            {
                float best = float.PositiveInfinity;
                for (int i = 0; i < surfaces.Count; i++)
                {
                    if (prev[i] == -2) continue;
                    Vector3 p = Closest(surfaces[i], targetPosition);
                    float d = Vector3.Distance(p, targetPosition);
                    if (d < best) { best = d; goal = i; goalPoint = p; }
                }
            }
            var chain = new List<int>();
            for (int c = goal; c >= 0; c = prev[c]) chain.Add(c);
            chain.Reverse();
            path.m_Corners.Add(start.position);
            Vector3 last = start.position;
            for (int i = 1; i < chain.Count; i++)
            {
                Vector3 cross = Crossing(surfaces[chain[i - 1]], surfaces[chain[i]], last);
                if ((cross - last).sqrMagnitude > 1e-6f) path.m_Corners.Add(cross);
                last = cross;
            }
            if ((goalPoint - last).sqrMagnitude > 1e-6f || path.m_Corners.Count == 1) path.m_Corners.Add(goalPoint);
            path.m_Status = reached && Vector3.Distance(end.position, targetPosition) <= 1f ? NavMeshPathStatus.PathComplete : NavMeshPathStatus.PathPartial;
            return true;
        }

        public static bool Raycast(Vector3 sourcePosition, Vector3 targetPosition, out NavMeshHit hit, int areaMask)
        {
            // True when the straight line leaves the walkable area; hit is the last walkable point.
            hit = default;
            var surfaces = Surfaces();
            if (!Sample(sourcePosition, 1f, out NavMeshHit start, out _, surfaces)) return true;
            Vector3 a = start.position, b = targetPosition; b.y = a.y;
            int steps = Mathf.Max(1, Mathf.CeilToInt(Vector3.Distance(a, b) / 0.1f));
            Vector3 lastGood = a;
            for (int i = 1; i <= steps; i++)
            {
                Vector3 p = Vector3.Lerp(a, b, i / (float)steps);
                if (!Sample(p, StepHeight, out NavMeshHit h, out _, surfaces) || Mathf.Abs(h.position.x - p.x) > 1e-3f || Mathf.Abs(h.position.z - p.z) > 1e-3f)
                {
                    hit = new NavMeshHit { position = lastGood, normal = Vector3.up, distance = Vector3.Distance(a, lastGood), hit = true, mask = 1 };
                    return true;
                }
                lastGood = h.position; a.y = h.position.y;
            }
            hit = new NavMeshHit { position = lastGood, normal = Vector3.up, distance = Vector3.Distance(start.position, lastGood), hit = false, mask = 1 };
            return false;
        }
    }

    public class NavMeshAgent : Behaviour
    {
        internal static readonly List<NavMeshAgent> s_Agents = new List<NavMeshAgent>();
        private NavMeshPath m_Path = new NavMeshPath();
        private int m_Corner;
        private Vector3 m_Velocity;
        private bool m_HasPath;

        internal override void OnRegistered() => s_Agents.Add(this);
        internal override void OnUnregistered() => s_Agents.Remove(this);
        internal override void OnClonedInternal() { m_Path = new NavMeshPath(); m_HasPath = false; m_Corner = 0; }

        public float speed { get; set; } = 3.5f;
        public float angularSpeed { get; set; } = 120f;
        public float stoppingDistance { get; set; }
        public bool updatePosition { get; set; } = true;
        public bool updateRotation { get; set; } = true;
        public float baseOffset { get; set; }
        public int areaMask { get; set; } = NavMesh.AllAreas;
        public bool isStopped { get; set; }
        public bool Raycast(Vector3 targetPosition, out NavMeshHit hit) => NavMesh.Raycast(transform.position, targetPosition, out hit, areaMask);

        internal static void TickAll(float dt)
        {
            foreach (var a in s_Agents.ToArray()) if (a.isActiveAndEnabled) a.Tick(dt);
        }
        private void Tick(float dt)
        {
            if (!m_HasPath || isStopped || dt <= 0f) { m_Velocity = Vector3.zero; return; }
            // The agent moves at full speed from its first tick and stops dead, with no
            // acceleration and no avoidance of other agents. Unity's NavMeshAgent accelerates and
            // steers around other agents.
            float budget = speed * dt;
            Vector3 pos = transform.position, start = pos;
            while (budget > 0f && m_Corner < m_Path.m_Corners.Count)
            {
                Vector3 target = m_Path.m_Corners[m_Corner] + Vector3.up * baseOffset;
                float d = Vector3.Distance(pos, target);
                bool last = m_Corner == m_Path.m_Corners.Count - 1;
                if (last && remainingDistanceFrom(pos) <= stoppingDistance) break;
                if (d <= budget) { pos = target; budget -= d; m_Corner++; }
                else { pos = Vector3.MoveTowards(pos, target, budget); budget = 0f; }
            }
            m_Velocity = (pos - start) / dt;
            if (updatePosition) transform.position = pos;
            if (updateRotation)
            {
                Vector3 flat = new Vector3(m_Velocity.x, 0f, m_Velocity.z);
                if (flat.sqrMagnitude > 1e-6f) transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(flat), angularSpeed * dt);
            }
            if (m_Corner >= m_Path.m_Corners.Count || remainingDistanceFrom(pos) <= stoppingDistance && m_Corner == m_Path.m_Corners.Count - 1)
            {
                // Arrived: Unity keeps hasPath until the destination is reached, then remainingDistance is ~0.
                m_Corner = m_Path.m_Corners.Count;
                m_HasPath = false;
                m_Velocity = Vector3.zero;
            }
        }
        private float remainingDistanceFrom(Vector3 p)
        {
            float d = 0f;
            for (int i = m_Corner; i < m_Path.m_Corners.Count; i++) { d += Vector3.Distance(p, m_Path.m_Corners[i]); p = m_Path.m_Corners[i]; }
            return d;
        }
    }
}
