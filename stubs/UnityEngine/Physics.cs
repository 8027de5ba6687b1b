// Stand-in for the Unity engine: colliders, Rigidbody, LayerMask and Physics queries over collider bounds, with a simple physics step.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }
    public enum ForceMode { Force = 0, Acceleration = 5, Impulse = 1, VelocityChange = 2 }
    [Flags]
    public enum RigidbodyConstraints
    {
        None = 0, FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8, FreezeRotationX = 16, FreezeRotationY = 32, FreezeRotationZ = 64,
        FreezePosition = 14, FreezeRotation = 112, FreezeAll = 126
    }

    public struct LayerMask
    {
        private int m_Mask;
        public int value { get => m_Mask; set => m_Mask = value; }
        public static implicit operator int(LayerMask mask) => mask.m_Mask;
        public static implicit operator LayerMask(int intVal) => new LayerMask { m_Mask = intVal };

        internal static readonly string[] s_Names = new string[32];
        static LayerMask() { ResetNames(); }
        internal static void ResetNames()
        {
            Array.Clear(s_Names, 0, 32);
            // Layer names come from this fixed table, not from the project's layer settings that
            // Unity reads, so NameToLayer gives -1 for any name not listed here.
            s_Names[0] = "Default"; s_Names[1] = "TransparentFX"; s_Names[2] = "Ignore Raycast"; s_Names[4] = "Water"; s_Names[5] = "UI";
            s_Names[8] = "PlayerVisualsLocal";
        }
        public static int NameToLayer(string layerName)
        {
            for (int i = 0; i < 32; i++) if (s_Names[i] != null && s_Names[i] == layerName) return i;
            return -1;
        }
        public override string ToString() => m_Mask.ToString();
    }

    public struct RaycastHit
    {
        internal Collider m_Collider;
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider => m_Collider;
    }

    /// <summary>
    /// Holds only the other collider and the relative velocity, in internal fields. Unlike Unity's
    /// Collision, it has no public collider, gameObject, relativeVelocity or contact points for
    /// handlers to read.
    /// </summary>
    public class Collision
    {
        internal Collider m_Collider; internal Vector3 m_RelativeVelocity; 
    }

    public class Collider : Component
    {
        private bool m_Enabled = true;
        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody => m_GameObject ? m_GameObject.GetComponentInParent<Rigidbody>(true) : null;

        internal override void OnRegistered() => Physics.s_Colliders.Add(this);
        internal override void OnUnregistered() => Physics.s_Colliders.Remove(this);

        internal bool Live => !m_Destroyed && m_Enabled && m_GameObject != null && !m_GameObject.m_IsAsset && m_GameObject.activeInHierarchy;
        /// <summary>Shape bounds in the transform's local space.</summary>
        internal virtual Bounds LocalShape => new Bounds(Vector3.zero, Vector3.one);
        /// <summary>World AABB of the shape at the given pose.</summary>
        internal virtual Bounds WorldBoundsAt(Vector3 position, Quaternion rotation, Vector3 scale)
            => Physics.TransformBounds(LocalShape, Matrix4x4.TRS(position, rotation, scale));
        internal Bounds WorldBounds => WorldBoundsAt(transform.position, transform.rotation, transform.lossyScale);
        public Bounds bounds => Live ? WorldBounds : new Bounds(Vector3.zero, Vector3.zero);

        /// <summary>Ray test against the shape; distance along the (normalised) direction.</summary>
        internal virtual bool RayTest(Vector3 origin, Vector3 dir, float maxDistance, out float distance, out Vector3 normal)
        {
            distance = 0f; normal = Vector3.zero;
            Matrix4x4 toLocal = transform.worldToLocalMatrix;
            Vector3 lo = toLocal.MultiplyPoint3x4(origin), ld = toLocal.MultiplyVector(dir);
            Bounds b = LocalShape;
            if (b.Contains(lo)) return false;
            if (!Bounds.RayAabb(lo, ld, b.min, b.max, out float t, out _, out int axis) || t < 0f || t > maxDistance) return false;
            Vector3 n = Vector3.zero; n[axis] = ld[axis] > 0 ? -1f : 1f;
            normal = transform.TransformDirection(n).normalized;
            distance = t;
            return true;
        }
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            if (!Live || !RayTest(ray.origin, ray.direction, maxDistance, out float d, out Vector3 n)) return false;
            hitInfo = new RaycastHit { m_Collider = this, distance = d, point = ray.GetPoint(d), normal = n };
            return true;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public Vector3 size { get; set; } = Vector3.one;
        internal override Bounds LocalShape => new Bounds(center, new Vector3(Mathf.Abs(size.x), Mathf.Abs(size.y), Mathf.Abs(size.z)));
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public float radius { get; set; } = 0.5f;
        internal override Bounds LocalShape => new Bounds(center, Vector3.one * (radius * 2f));
        private static float MaxAbs(Vector3 s) => Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z)));
        internal override Bounds WorldBoundsAt(Vector3 position, Quaternion rotation, Vector3 scale)
        {
            Vector3 c = Matrix4x4.TRS(position, rotation, scale).MultiplyPoint3x4(center);
            return new Bounds(c, Vector3.one * (2f * radius * MaxAbs(scale)));
        }
        internal override bool RayTest(Vector3 origin, Vector3 dir, float maxDistance, out float distance, out Vector3 normal)
        {
            distance = 0f; normal = Vector3.zero;
            Vector3 c = transform.TransformPoint(center);
            float r = radius * MaxAbs(transform.lossyScale);
            Vector3 m = origin - c;
            float b = Vector3.Dot(m, dir), cc = Vector3.Dot(m, m) - r * r;
            if (cc <= 0f) return false; // starts inside
            if (b > 0f) return false;
            float disc = b * b - cc;
            if (disc < 0f) return false;
            float t = -b - Mathf.Sqrt(disc);
            if (t < 0f || t > maxDistance) return false;
            distance = t;
            normal = (origin + dir * t - c).normalized;
            return true;
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;
        /// <summary>
        /// Rays, overlaps, sweeps and contacts treat the capsule as this box, so its rounded ends
        /// act as solid corners, unlike Unity's exact capsule shape.
        /// </summary>
        internal override Bounds LocalShape
        {
            get
            {
                Vector3 size = Vector3.one * (radius * 2f);
                int axis = Mathf.Clamp(direction, 0, 2);
                size[axis] = Mathf.Max(height, radius * 2f);
                return new Bounds(center, size);
            }
        }
    }

    public class Rigidbody : Component
    {
        private float m_Mass = 1f;
        private Vector3 m_Velocity, m_AngularVelocity, m_CenterOfMass;
        private bool m_CenterOfMassSet;
        internal Vector3 m_AccumulatedAcceleration, m_AccumulatedVelocityChange, m_AccumulatedAngularAcceleration, m_AccumulatedAngularChange;
        internal bool m_HasMovePosition, m_HasMoveRotation, m_Sleeping;
        internal Vector3 m_MovePosition; internal Quaternion m_MoveRotation;
        internal readonly HashSet<Collider> m_Contacts = new HashSet<Collider>();

        internal override void OnRegistered() => Physics.s_Bodies.Add(this);
        internal override void OnUnregistered() => Physics.s_Bodies.Remove(this);
        internal override void OnClonedInternal()
        {
            m_AccumulatedAcceleration = m_AccumulatedVelocityChange = m_AccumulatedAngularAcceleration = m_AccumulatedAngularChange = Vector3.zero;
            m_HasMovePosition = m_HasMoveRotation = false;
        }
        internal bool Live => !m_Destroyed && m_GameObject != null && !m_GameObject.m_IsAsset && m_GameObject.activeInHierarchy;

        public float mass { get => m_Mass; set => m_Mass = Mathf.Max(1e-7f, value); }
        public Vector3 linearVelocity { get => m_Velocity; set { m_Velocity = value; m_Sleeping = false; } }
        public Vector3 angularVelocity { get => m_AngularVelocity; set { m_AngularVelocity = value; m_Sleeping = false; } }
        public float linearDamping { get; set; }
        public float angularDamping { get; set; } = 0.05f;
        public bool useGravity { get; set; } = true;
        public bool isKinematic { get; set; }
        public bool detectCollisions { get; set; } = true;
        public RigidbodyConstraints constraints { get; set; }
        public float maxAngularVelocity { get; set; } = 7f;
        public float maxLinearVelocity { get; set; } = 1e16f;
        public Vector3 centerOfMass
        {
            get
            {
                if (m_CenterOfMassSet) return m_CenterOfMass;
                // Without an explicit value, the centre of mass is the centre of the box enclosing
                // the body's non-trigger colliders, not the shape-based centre that Unity
                // computes.
                var cols = ownColliders();
                if (cols.Count == 0) return Vector3.zero;
                Bounds b = cols[0].WorldBounds;
                foreach (var c in cols) b.Encapsulate(c.WorldBounds);
                return transform.InverseTransformPoint(b.center);
            }
            set { m_CenterOfMass = value; m_CenterOfMassSet = true; }
        }
        public Vector3 worldCenterOfMass => transform.TransformPoint(centerOfMass);
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        internal List<Collider> ownColliders()
            => m_GameObject.GetComponentsInChildren<Collider>(false).Where(c => c.Live && !c.isTrigger && ReferenceEquals(c.attachedRigidbody, this)).ToList();

        public void MoveRotation(Quaternion rot) { m_MoveRotation = rot; m_HasMoveRotation = true; }

        private void Accumulate(Vector3 force, ForceMode mode, bool angular)
        {
            if (isKinematic) return;
            m_Sleeping = false;
            switch (mode)
            {
                case ForceMode.Force: if (angular) m_AccumulatedAngularAcceleration += force / m_Mass; else m_AccumulatedAcceleration += force / m_Mass; break;
                case ForceMode.Acceleration: if (angular) m_AccumulatedAngularAcceleration += force; else m_AccumulatedAcceleration += force; break;
                case ForceMode.Impulse: if (angular) m_AccumulatedAngularChange += force / m_Mass; else m_AccumulatedVelocityChange += force / m_Mass; break;
                case ForceMode.VelocityChange: if (angular) m_AccumulatedAngularChange += force; else m_AccumulatedVelocityChange += force; break;
            }
        }
        public void AddForce(Vector3 force) => Accumulate(force, ForceMode.Force, false);
        public void AddForce(Vector3 force, ForceMode mode) => Accumulate(force, mode, false);
        public void AddForce(float x, float y, float z) => Accumulate(new Vector3(x, y, z), ForceMode.Force, false);
        public void AddForce(float x, float y, float z, ForceMode mode) => Accumulate(new Vector3(x, y, z), mode, false);
        public void AddRelativeForce(Vector3 force) => Accumulate(transform.TransformDirection(force), ForceMode.Force, false);
        public void AddRelativeForce(Vector3 force, ForceMode mode) => Accumulate(transform.TransformDirection(force), mode, false);
        public void AddRelativeForce(float x, float y, float z) => AddRelativeForce(new Vector3(x, y, z));
        public void AddRelativeForce(float x, float y, float z, ForceMode mode) => AddRelativeForce(new Vector3(x, y, z), mode);
    }

    public class Physics
    {
        public const int IgnoreRaycastLayer = 1 << 2;
        public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;
        public const int AllLayers = ~0;

        internal static readonly List<Collider> s_Colliders = new List<Collider>();
        internal static readonly List<Rigidbody> s_Bodies = new List<Rigidbody>();
        private static readonly bool[,] s_IgnoreLayers = new bool[32, 32];
        private static readonly HashSet<(Collider, Collider)> s_IgnorePairs = new HashSet<(Collider, Collider)>();
        private static readonly HashSet<(Collider, Collider)> s_TriggerPairs = new HashSet<(Collider, Collider)>();

        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
        public static bool queriesHitTriggers { get; set; } = true;

        internal static void ResetState()
        {
            s_Colliders.Clear(); s_Bodies.Clear(); s_IgnorePairs.Clear(); s_TriggerPairs.Clear();
            Array.Clear(s_IgnoreLayers, 0, s_IgnoreLayers.Length);
            gravity = new Vector3(0f, -9.81f, 0f);
            queriesHitTriggers = true;
        }

        public static bool GetIgnoreLayerCollision(int layer1, int layer2) => layer1 >= 0 && layer1 <= 31 && layer2 >= 0 && layer2 <= 31 && s_IgnoreLayers[layer1, layer2];
        public static bool GetIgnoreCollision(Collider collider1, Collider collider2) => collider1 && collider2 && s_IgnorePairs.Contains(Pair(collider1, collider2));
        private static (Collider, Collider) Pair(Collider a, Collider b) => a.GetInstanceID() < b.GetInstanceID() ? (a, b) : (b, a);

        // ---------------- helpers ----------------
        internal static Bounds TransformBounds(Bounds local, Matrix4x4 m)
        {
            Vector3 c = m.MultiplyPoint3x4(local.center), e = local.extents;
            Vector3 ax = m.MultiplyVector(new Vector3(e.x, 0, 0)), ay = m.MultiplyVector(new Vector3(0, e.y, 0)), az = m.MultiplyVector(new Vector3(0, 0, e.z));
            Vector3 ext = new Vector3(Mathf.Abs(ax.x) + Mathf.Abs(ay.x) + Mathf.Abs(az.x), Mathf.Abs(ax.y) + Mathf.Abs(ay.y) + Mathf.Abs(az.y), Mathf.Abs(ax.z) + Mathf.Abs(ay.z) + Mathf.Abs(az.z));
            return new Bounds(c, ext * 2f);
        }
        private static bool Accept(Collider c, int layerMask, QueryTriggerInteraction q)
        {
            if (!c.Live) return false;
            if ((layerMask & (1 << c.gameObject.layer)) == 0) return false;
            if (c.isTrigger && (q == QueryTriggerInteraction.Ignore || (q == QueryTriggerInteraction.UseGlobal && !queriesHitTriggers))) return false;
            return true;
        }
        private static IEnumerable<Collider> Candidates(int layerMask, QueryTriggerInteraction q)
        {
            foreach (var c in s_Colliders.ToArray()) if (Accept(c, layerMask, q)) yield return c;
        }

        // ---------------- raycasts ----------------
        internal static List<RaycastHit> RayAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            var hits = new List<RaycastHit>();
            if (direction.sqrMagnitude < 1e-12f) return hits;
            Vector3 dir = direction.normalized;
            if (float.IsNaN(maxDistance) || maxDistance < 0f) return hits;
            foreach (var c in Candidates(layerMask, q))
                if (c.RayTest(origin, dir, maxDistance, out float d, out Vector3 n))
                    hits.Add(new RaycastHit { m_Collider = c, distance = d, point = origin + dir * d, normal = n });
            // Hits are sorted nearest first, so hits[0] is the closest and NonAlloc keeps the
            // nearest ones. Unity gives RaycastAll and RaycastNonAlloc results in no guaranteed
            // order.
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction) => RayAll(origin, direction, float.PositiveInfinity, DefaultRaycastLayers, QueryTriggerInteraction.UseGlobal).Count > 0;
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance) => RayAll(origin, direction, maxDistance, DefaultRaycastLayers, QueryTriggerInteraction.UseGlobal).Count > 0;
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask) => RayAll(origin, direction, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal).Count > 0;
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) => RayAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction).Count > 0;
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo) => Raycast(origin, direction, out hitInfo, float.PositiveInfinity, DefaultRaycastLayers, QueryTriggerInteraction.UseGlobal);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance) => Raycast(origin, direction, out hitInfo, maxDistance, DefaultRaycastLayers, QueryTriggerInteraction.UseGlobal);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask) => Raycast(origin, direction, out hitInfo, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var hits = RayAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }
        public static bool Raycast(Ray ray) => Raycast(ray.origin, ray.direction);
        public static bool Raycast(Ray ray, float maxDistance) => Raycast(ray.origin, ray.direction, maxDistance);
        public static bool Raycast(Ray ray, float maxDistance, int layerMask) => Raycast(ray.origin, ray.direction, maxDistance, layerMask);
        public static bool Raycast(Ray ray, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) => Raycast(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction);
        public static bool Raycast(Ray ray, out RaycastHit hitInfo) => Raycast(ray.origin, ray.direction, out hitInfo);
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance) => Raycast(ray.origin, ray.direction, out hitInfo, maxDistance);
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask) => Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask);
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) => Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layermask, QueryTriggerInteraction queryTriggerInteraction) => RayAll(origin, direction, maxDistance, layermask, queryTriggerInteraction).ToArray();
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) => RaycastAll(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction);

        private static int Fill(List<RaycastHit> hits, RaycastHit[] results)
        {
            if (results == null) return 0;
            int n = Math.Min(hits.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = hits[i];
            return n;
        }
        public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) => Fill(RayAll(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction), results);
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) => Fill(RayAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction), results);

        // ---------------- sphere / box casts (Minkowski-expanded AABBs) ----------------
        internal static List<RaycastHit> BoxSweep(Bounds moving, Vector3 dir, float maxDistance, int layerMask, QueryTriggerInteraction q, ICollection<Collider> exclude = null)
        {
            var hits = new List<RaycastHit>();
            if (dir.sqrMagnitude < 1e-12f) return hits;
            dir = dir.normalized;
            Vector3 origin = moving.center, ext = moving.extents;
            foreach (var c in Candidates(layerMask, q))
            {
                if (exclude != null && exclude.Contains(c)) continue;
                Bounds b = c.WorldBounds;
                Vector3 mn = b.min - ext, mx = b.max + ext;
                if (origin.x >= mn.x && origin.x <= mx.x && origin.y >= mn.y && origin.y <= mx.y && origin.z >= mn.z && origin.z <= mx.z)
                {
                    // A collider already overlapping at the start gets distance 0 and a normal
                    // opposite the sweep, as in Unity. The point here is the sweep origin, while
                    // Unity reports the zero vector.
                    hits.Add(new RaycastHit { m_Collider = c, distance = 0f, point = origin, normal = -dir });
                    continue;
                }
                if (!Bounds.RayAabb(origin, dir, mn, mx, out float t, out _, out int axis) || t < 0f || t > maxDistance) continue;
                Vector3 n = Vector3.zero; n[axis] = dir[axis] > 0 ? -1f : 1f;
                Vector3 centerAtHit = origin + dir * t;
                hits.Add(new RaycastHit { m_Collider = c, distance = t, point = b.ClosestPoint(centerAtHit), normal = n });
            }
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }
        /// <summary>
        /// A sphere cast sweeps an axis-aligned cube of side 2 × radius against each collider's
        /// world box. Near corners it can report hits that Unity's true sphere cast would miss or
        /// place farther away.
        /// </summary>
        private static List<RaycastHit> SphereSweep(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q)
            => BoxSweep(new Bounds(origin, Vector3.one * (2f * radius)), direction, maxDistance, layerMask, q);

        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) => SphereSweep(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction).ToArray();
        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) => Fill(SphereSweep(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction), results);

        // ---------------- overlaps ----------------
        internal static List<Collider> OverlapBounds(Bounds box, int layerMask, QueryTriggerInteraction q)
            => Candidates(layerMask, q).Where(c => c.WorldBounds.Intersects(box)).ToList();
        /// <summary>
        /// A collider counts when the sphere reaches its world box, so rotated or rounded shapes
        /// match over a larger region than in Unity's exact overlap test.
        /// </summary>
        private static List<Collider> SphereOverlap(Vector3 position, float radius, int layerMask, QueryTriggerInteraction q)
            => Candidates(layerMask, q).Where(c => c.WorldBounds.SqrDistance(position) <= radius * radius).ToList();
        private static int Fill(List<Collider> cols, Collider[] results)
        {
            if (results == null) return 0;
            int n = Math.Min(cols.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = cols[i];
            return n;
        }
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction) => SphereOverlap(position, radius, layerMask, queryTriggerInteraction).ToArray();
        /// <summary>
        /// The oriented query box is widened to the world-axis box around it, so OverlapBox with a
        /// rotation catches more colliders than Unity's exact oriented test.
        /// </summary>
        private static Bounds OrientedBox(Vector3 center, Vector3 halfExtents, Quaternion orientation) => TransformBounds(new Bounds(Vector3.zero, halfExtents * 2f), Matrix4x4.TRS(center, orientation, Vector3.one));
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask, QueryTriggerInteraction queryTriggerInteraction) => OverlapBounds(OrientedBox(center, halfExtents, orientation), layerMask, queryTriggerInteraction).ToArray();
        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation, int mask, QueryTriggerInteraction queryTriggerInteraction) => Fill(OverlapBounds(OrientedBox(center, halfExtents, orientation), mask, queryTriggerInteraction), results);

        /// <summary>Minimum translation separating the two colliders' AABBs at the given poses.</summary>
        public static bool ComputePenetration(Collider colliderA, Vector3 positionA, Quaternion rotationA, Collider colliderB, Vector3 positionB, Quaternion rotationB, out Vector3 direction, out float distance)
        {
            direction = Vector3.zero; distance = 0f;
            if (!colliderA || !colliderB) return false;
            // Works on the two colliders' world boxes at the given poses, so the direction
            // returned is always along a world axis. Unity computes the exact separation between
            // the shapes.
            Bounds a = colliderA.WorldBoundsAt(positionA, rotationA, colliderA.transform.lossyScale);
            Bounds b = colliderB.WorldBoundsAt(positionB, rotationB, colliderB.transform.lossyScale);
            return Penetration(a, b, out direction, out distance);
        }
        internal static bool Penetration(Bounds a, Bounds b, out Vector3 direction, out float distance)
        {
            direction = Vector3.zero; distance = 0f;
            if (!a.Intersects(b)) return false;
            float best = float.PositiveInfinity; int bestAxis = -1; float bestSign = 1f;
            for (int i = 0; i < 3; i++)
            {
                float pushPos = b.max[i] - a.min[i]; // move A in +axis
                float pushNeg = a.max[i] - b.min[i]; // move A in -axis
                if (pushPos < best) { best = pushPos; bestAxis = i; bestSign = 1f; }
                if (pushNeg < best) { best = pushNeg; bestAxis = i; bestSign = -1f; }
            }
            if (best <= 0f) return false;
            direction = Vector3.zero; direction[bestAxis] = bestSign;
            distance = best;
            return true;
        }

        // ---------------- simulation ----------------
        private static bool Collides(Collider a, Collider b)
        {
            if (GetIgnoreLayerCollision(a.gameObject.layer, b.gameObject.layer)) return false;
            if (GetIgnoreCollision(a, b)) return false;
            return true;
        }

        /// <summary>Per-step snapshot: live colliders, the body each belongs to, and static colliders with their bounds.</summary>
        private sealed class StepCache
        {
            public readonly List<Collider> Live = new List<Collider>();
            public readonly Dictionary<Collider, Rigidbody> Body = new Dictionary<Collider, Rigidbody>();
            public readonly Dictionary<Rigidbody, List<Collider>> Own = new Dictionary<Rigidbody, List<Collider>>();
            public readonly List<(Collider Col, Bounds B)> Statics = new List<(Collider, Bounds)>();
        }

        /// <summary>One physics step: integrates rigidbodies, resolves them against static colliders, raises trigger messages.</summary>
        internal static void Step(float dt)
        {
            var bodies = s_Bodies.Where(b => b.Live).ToList();
            foreach (var rb in bodies)
            {
                if (rb.m_HasMovePosition) { rb.transform.position = rb.m_MovePosition; rb.m_HasMovePosition = false; }
                if (rb.m_HasMoveRotation) { rb.transform.rotation = rb.m_MoveRotation; rb.m_HasMoveRotation = false; }
            }
            var cache = new StepCache();
            foreach (var c in s_Colliders)
            {
                if (!c.Live) continue;
                cache.Live.Add(c);
                var body = c.attachedRigidbody;
                cache.Body[c] = body;
                if (body != null && !c.isTrigger)
                {
                    if (!cache.Own.TryGetValue(body, out var list)) cache.Own[body] = list = new List<Collider>();
                    list.Add(c);
                }
                // Only colliders without a body, or on kinematic bodies, become obstacles. Two
                // non-kinematic rigidbodies therefore pass through each other here, where Unity
                // makes them collide.
                if (!c.isTrigger && (body == null || body.isKinematic)) cache.Statics.Add((c, c.WorldBounds));
            }
            foreach (var rb in bodies)
            {
                if (rb.isKinematic || rb.m_Sleeping)
                {
                    rb.m_AccumulatedAcceleration = rb.m_AccumulatedVelocityChange = rb.m_AccumulatedAngularAcceleration = rb.m_AccumulatedAngularChange = Vector3.zero;
                    continue;
                }
                Vector3 v = rb.linearVelocity;
                if (rb.useGravity) v += gravity * dt;
                v += rb.m_AccumulatedAcceleration * dt + rb.m_AccumulatedVelocityChange;
                v *= 1f / (1f + dt * Mathf.Max(0f, rb.linearDamping));
                if (v.magnitude > rb.maxLinearVelocity) v = v.normalized * rb.maxLinearVelocity;
                Vector3 w = rb.angularVelocity + rb.m_AccumulatedAngularAcceleration * dt + rb.m_AccumulatedAngularChange;
                w *= 1f / (1f + dt * Mathf.Max(0f, rb.angularDamping));
                if (w.magnitude > rb.maxAngularVelocity) w = w.normalized * rb.maxAngularVelocity;
                var cons = rb.constraints;
                if ((cons & RigidbodyConstraints.FreezePositionX) != 0) v.x = 0;
                if ((cons & RigidbodyConstraints.FreezePositionY) != 0) v.y = 0;
                if ((cons & RigidbodyConstraints.FreezePositionZ) != 0) v.z = 0;
                if ((cons & RigidbodyConstraints.FreezeRotationX) != 0) w.x = 0;
                if ((cons & RigidbodyConstraints.FreezeRotationY) != 0) w.y = 0;
                if ((cons & RigidbodyConstraints.FreezeRotationZ) != 0) w.z = 0;
                rb.m_AccumulatedAcceleration = rb.m_AccumulatedVelocityChange = rb.m_AccumulatedAngularAcceleration = rb.m_AccumulatedAngularChange = Vector3.zero;

                Transform t = rb.transform;
                Vector3 oldPos = t.position;
                t.position = oldPos + v * dt;
                // The rotation turns the body about its transform pivot, while Unity rotates a
                // rigidbody about its centre of mass.
                if (w.sqrMagnitude > 1e-12f) t.rotation = Quaternion.AngleAxis(w.magnitude * dt * Mathf.Rad2Deg, w) * t.rotation;
                if (rb.detectCollisions) v = Resolve(rb, oldPos, v, cache);
                rb.linearVelocity = v;
                rb.angularVelocity = w;
            }
            UpdateTriggers(cache);
        }

        private static Vector3 Resolve(Rigidbody rb, Vector3 oldPos, Vector3 v, StepCache cache)
        {
            cache.Own.TryGetValue(rb, out var own);
            var touching = new HashSet<Collider>();
            // A body with no non-trigger colliders is stopped by a ray cast along its move, as if
            // it were a point. In Unity a rigidbody without colliders collides with nothing.
            if (own == null || own.Count == 0)
            {
                Vector3 newPos = rb.transform.position, delta = newPos - oldPos;
                if (delta.sqrMagnitude < 1e-12f) { RaiseContacts(rb, touching, v, own); return v; }
                foreach (var hit in RayAll(oldPos, delta, delta.magnitude, AllLayers, QueryTriggerInteraction.Ignore))
                {
                    var c = hit.collider;
                    cache.Body.TryGetValue(c, out var body);
                    if (body != null && !body.isKinematic) continue;
                    if (c.transform.IsChildOf(rb.transform)) continue;
                    if (GetIgnoreLayerCollision(rb.gameObject.layer, c.gameObject.layer)) continue;
                    rb.transform.position = hit.point;
                    float into = Vector3.Dot(v, hit.normal);
                    if (into < 0f) v -= hit.normal * into;
                    touching.Add(c);
                    break;
                }
                RaiseContacts(rb, touching, v, own);
                return v;
            }
            for (int iteration = 0; iteration < 4; iteration++)
            {
                bool moved = false;
                foreach (var mine in own)
                {
                    Bounds mb = mine.WorldBounds;
                    foreach (var (other, ob) in cache.Statics)
                    {
                        if (cache.Body.TryGetValue(other, out var otherBody) && ReferenceEquals(otherBody, rb)) continue;
                        if (!mb.Intersects(ob) || !Collides(mine, other)) continue;
                        if (!Penetration(mb, ob, out Vector3 dir, out float dist)) continue;
                        touching.Add(other);
                        if (dist < 1e-5f) continue;
                        rb.transform.position += dir * dist;
                        mb = mine.WorldBounds;
                        // Only the velocity component into the surface is removed, with no bounce
                        // or friction. Unity applies friction and bounciness from the colliders'
                        // physic materials.
                        float into = Vector3.Dot(v, dir);
                        if (into < 0f) v -= dir * into;
                        moved = true;
                    }
                }
                if (!moved) break;
            }
            RaiseContacts(rb, touching, v, own);
            return v;
        }

        private static void RaiseContacts(Rigidbody rb, HashSet<Collider> touching, Vector3 v, List<Collider> own)
        {
            if (touching.Count == 0 && rb.m_Contacts.Count == 0) return;
            foreach (var c in touching)
            {
                bool isNew = !rb.m_Contacts.Contains(c);
                var other = new Collision { m_Collider = c, m_RelativeVelocity = v };
                SendToBody(rb.gameObject, isNew ? "OnCollisionEnter" : "OnCollisionStay", other);
                var mine = own != null && own.Count > 0 ? own[0] : null;
                if (mine != null) SendToBody(c.gameObject, isNew ? "OnCollisionEnter" : "OnCollisionStay", new Collision { m_Collider = mine, m_RelativeVelocity = -v });
            }
            foreach (var c in rb.m_Contacts.ToArray())
                if (!touching.Contains(c))
                {
                    // OnCollisionExit goes only to the body's object, while Unity also sends it to
                    // the other collider's object.
                    if (c) SendToBody(rb.gameObject, "OnCollisionExit", new Collision { m_Collider = c });
                }
            rb.m_Contacts.Clear();
            foreach (var c in touching) rb.m_Contacts.Add(c);
        }

        private static void SendToBody(GameObject go, string message, object arg)
        {
            if (!go) return;
            foreach (var c in go.m_Components.ToArray())
                if (c is MonoBehaviour mb && !mb.m_Destroyed && mb.m_EnabledCalled && Messages.FindAnyArity(mb.GetType(), message, arg) != null)
                    Messages.SendWithArgument(mb, message, arg);
        }

        private static void UpdateTriggers(StepCache cache)
        {
            var current = new HashSet<(Collider, Collider)>();
            var triggers = cache.Live.Where(c => c.isTrigger && c.Live).ToList();
            if (triggers.Count > 0)
            {
                var bounds = new Dictionary<Collider, Bounds>();
                foreach (var c in cache.Live) if (c.Live) bounds[c] = c.WorldBounds;
                foreach (var trig in triggers)
                {
                    Bounds tb = bounds[trig];
                    cache.Body.TryGetValue(trig, out var trigBody);
                    foreach (var kv in bounds)
                    {
                        var other = kv.Key;
                        if (ReferenceEquals(other, trig)) continue;
                        cache.Body.TryGetValue(other, out var otherBody);
                        if (trigBody == null && otherBody == null) continue;
                        if (trigBody != null && ReferenceEquals(trigBody, otherBody)) continue;
                        if (!tb.Intersects(kv.Value) || !Collides(trig, other)) continue;
                        if (other.isTrigger && current.Contains((other, trig))) continue;
                        current.Add((trig, other));
                    }
                }
            }
            foreach (var pair in current)
            {
                string msg = s_TriggerPairs.Contains(pair) ? "OnTriggerStay" : "OnTriggerEnter";
                SendTrigger(pair.Item1, pair.Item2, msg);
            }
            foreach (var pair in s_TriggerPairs)
                if (!current.Contains(pair) && pair.Item1 && pair.Item2) SendTrigger(pair.Item1, pair.Item2, "OnTriggerExit");
            s_TriggerPairs.Clear();
            foreach (var p in current) s_TriggerPairs.Add(p);
        }
        private static void SendTrigger(Collider trigger, Collider other, string message)
        {
            SendToBody(trigger.gameObject, message, other);
            SendToBody((other.attachedRigidbody ? other.attachedRigidbody.gameObject : other.gameObject), message, trigger);
        }
    }
}

namespace UnityEngine.StandIn
{
}
