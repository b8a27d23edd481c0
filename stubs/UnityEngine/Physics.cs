// Stand-in for the Unity engine (not available here): rigid bodies, colliders, collision reports, layer
// masks and the scene queries of the Physics class. The rigid-body step is in PhysicsSolver.cs and the shape
// math in PhysicsShapes.cs.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }

    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    public enum RigidbodyInterpolation { None = 0, Interpolate = 1 }

    public enum CollisionDetectionMode { Discrete = 0, ContinuousDynamic = 2 }

    /// <summary>How two materials' friction values are combined; the higher-priority mode of the two wins
    /// (Average, then Minimum, then Multiply, then Maximum).</summary>
    public enum PhysicsMaterialCombine { Average = 0, Multiply = 1, Minimum = 2, Maximum = 3 }

    /// <summary>Surface friction of a collider. No material means friction 0.6, combined by average.</summary>
    public class PhysicsMaterial : Object
    {
        public float dynamicFriction { get; set; } = 0.6f;
        public PhysicsMaterialCombine frictionCombine { get; set; } = PhysicsMaterialCombine.Average;
    }

    public struct LayerMask
    {
        private int m_Mask;

        // The game's layer names; unnamed layers answer "" and are not found by name.
        private static readonly string[] s_names =
        {
            "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "",
            "effect", "character", "piece", "terrain", "item", "ghost", "character_trigger", "static_solid",
            "piece_nonsolid", "character_ghost", "hitbox", "character_noenv", "Default_small", "WaterVolume", "weapon", "blocker",
            "pathblocker", "viewblock", "character_net", "skybox", "vehicle", "item_ghost", "", "",
        };

        public int value { get { return m_Mask; } set { m_Mask = value; } }

        public static implicit operator int(LayerMask mask) { return mask.m_Mask; }

        public static implicit operator LayerMask(int intVal) { return new LayerMask { m_Mask = intVal }; }

        public static string LayerToName(int layer)
        {
            return layer >= 0 && layer < 32 ? s_names[layer] : "";
        }

        public static int NameToLayer(string layerName)
        {
            if (string.IsNullOrEmpty(layerName)) return -1;
            return Array.IndexOf(s_names, layerName);
        }

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string layerName in layerNames)
            {
                int layer = NameToLayer(layerName);
                if (layer != -1) mask |= 1 << layer;
            }
            return mask;
        }
    }

    public struct RaycastHit
    {
        internal Collider m_Collider;
        internal Vector3 m_Point;
        internal Vector3 m_Normal;
        internal float m_Distance;

        public Collider collider { get { return m_Collider; } }
        public Vector3 point { get { return m_Point; } }
        public Vector3 normal { get { return m_Normal; } }
        public float distance { get { return m_Distance; } }
        public Rigidbody rigidbody { get { return m_Collider != null ? m_Collider.attachedRigidbody : null; } }

        /// <summary>The hit rigidbody's transform, or the collider's when it has none.</summary>
        public Transform transform
        {
            get
            {
                Rigidbody body = rigidbody;
                if (body != null) return body.transform;
                return m_Collider != null ? m_Collider.transform : null;
            }
        }
    }

    public struct ContactPoint
    {
        internal Vector3 m_Point;
        internal Vector3 m_Normal;
        internal Collider m_ThisCollider;
        internal Collider m_OtherCollider;

        public Vector3 point { get { return m_Point; } }
        /// <summary>Points from the other collider towards this one.</summary>
        public Vector3 normal { get { return m_Normal; } }
        public Collider thisCollider { get { return m_ThisCollider; } }
        public Collider otherCollider { get { return m_OtherCollider; } }
    }

    /// <summary>What a collision message carries, seen from the receiving side: the other collider and
    /// body, the other body's velocity relative to this one, and the impulse this side received.</summary>
    public class Collision
    {
        internal Collider m_Collider;
        internal Vector3 m_RelativeVelocity;
        internal Vector3 m_Impulse;
        internal ContactPoint[] m_Contacts = new ContactPoint[0];

        public Collider collider { get { return m_Collider; } }
        public Rigidbody rigidbody { get { return m_Collider != null ? m_Collider.attachedRigidbody : null; } }

        public Vector3 relativeVelocity { get { return m_RelativeVelocity; } }
        public Vector3 impulse { get { return m_Impulse; } }
        public int contactCount { get { return m_Contacts.Length; } }

        public ContactPoint GetContact(int index)
        {
            return m_Contacts[index];
        }
    }

    /// <summary>Only its type is used here: nothing in the stand-in joins bodies.</summary>
    public class Joint : Component { }

    public class Rigidbody : Component
    {
        private float m_Mass = 1f;
        private bool m_IsKinematic;
        private Vector3 m_Velocity;
        private Vector3 m_AngularVelocity;
        private bool m_HasCenterOfMass;
        private Vector3 m_CenterOfMass;
        private bool m_HasInertiaTensor;
        private Vector3 m_InertiaTensor = new Vector3(1f, 1f, 1f);
        private Quaternion m_InertiaTensorRotation = Quaternion.identity;

        // What AddForce/AddTorque gathered since the last step, sorted by how the step applies it.
        internal Vector3 m_ForceSum;          // newtons, divided by the mass
        internal Vector3 m_AccelerationSum;   // m/s², applied as is
        internal Vector3 m_ImpulseSum;        // N·s, divided by the mass, not by the step
        internal Vector3 m_VelocityChangeSum; // m/s
        internal Vector3 m_TorqueSum;
        internal Vector3 m_AngularAccelerationSum;
        internal Vector3 m_AngularImpulseSum;
        internal Vector3 m_AngularVelocityChangeSum;

        internal bool m_Sleeping;
        internal float m_SlowSeconds;
        internal Vector3 m_SleepPosition;     // where it fell asleep: moved from there, it wakes
        internal Quaternion m_SleepRotation;

        public float mass { get { return m_Mass; } set { m_Mass = Math.Max(value, 1e-7f); } }
        public float linearDamping { get; set; }
        public float angularDamping { get; set; } = 0.05f;
        public bool useGravity { get; set; } = true;

        public bool isKinematic
        {
            get { return m_IsKinematic; }
            set { m_IsKinematic = value; WakeUp(); }
        }

        public Vector3 linearVelocity
        {
            get { return m_Velocity; }
            set { m_Velocity = value; WakeUp(); }
        }

        public Vector3 angularVelocity
        {
            get { return m_AngularVelocity; }
            set { m_AngularVelocity = value; WakeUp(); }
        }

        public float maxAngularVelocity { get; set; } = 7f;
        public float maxDepenetrationVelocity { get; set; } = 1e32f;
        public int solverIterations { get; set; } = Physics.defaultSolverIterations;
        public int solverVelocityIterations { get; set; } = Physics.defaultSolverVelocityIterations;
        public RigidbodyInterpolation interpolation { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }

        /// <summary>The body's pose is its transform's pose: the stand-in keeps no separate copy.</summary>
        public Vector3 position
        {
            get { return transform.position; }
            set { transform.position = value; }
        }

        public Quaternion rotation
        {
            get { return transform.rotation; }
            set { transform.rotation = value; }
        }

        /// <summary>In the body's frame (unscaled), from its origin. Unless set, the volume-weighted centre
        /// of its colliders' bounds.</summary>
        public Vector3 centerOfMass
        {
            get
            {
                if (m_HasCenterOfMass) return m_CenterOfMass;
                PhysicsSolver.ComputeMassProperties(this, out Vector3 center, out _);
                return center;
            }
            set { m_CenterOfMass = value; m_HasCenterOfMass = true; }
        }

        public Vector3 worldCenterOfMass
        {
            get { return transform.position + transform.rotation * centerOfMass; }
        }

        /// <summary>Diagonal inertia around the centre of mass. Unless set, that of its colliders' bounds
        /// taken as solid boxes sharing the mass by volume.</summary>
        public Vector3 inertiaTensor
        {
            get
            {
                if (m_HasInertiaTensor) return m_InertiaTensor;
                PhysicsSolver.ComputeMassProperties(this, out _, out Vector3 inertia);
                return inertia;
            }
            set { m_InertiaTensor = value; m_HasInertiaTensor = true; }
        }

        public Quaternion inertiaTensorRotation
        {
            get { return m_InertiaTensorRotation; }
            set { m_InertiaTensorRotation = value; }
        }

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            switch (mode)
            {
                case ForceMode.Force: m_ForceSum += force; break;
                case ForceMode.Acceleration: m_AccelerationSum += force; break;
                case ForceMode.Impulse: m_ImpulseSum += force; break;
                default: m_VelocityChangeSum += force; break;
            }
            if (force != Vector3.zero) WakeUp();
        }

        public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force)
        {
            switch (mode)
            {
                case ForceMode.Force: m_TorqueSum += torque; break;
                case ForceMode.Acceleration: m_AngularAccelerationSum += torque; break;
                case ForceMode.Impulse: m_AngularImpulseSum += torque; break;
                default: m_AngularVelocityChangeSum += torque; break;
            }
            if (torque != Vector3.zero) WakeUp();
        }

        public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode = ForceMode.Force)
        {
            AddForce(force, mode);
            AddTorque(Vector3.Cross(position - worldCenterOfMass, force), mode);
        }

        /// <summary>Velocity of a world point moving with the body: v + ω × r.</summary>
        public Vector3 GetPointVelocity(Vector3 worldPoint)
        {
            return m_Velocity + Vector3.Cross(m_AngularVelocity, worldPoint - worldCenterOfMass);
        }

        public bool IsSleeping()
        {
            return m_Sleeping;
        }

        public void WakeUp()
        {
            m_Sleeping = false;
            m_SlowSeconds = 0f;
        }

        internal void SetVelocities(Vector3 linear, Vector3 angular)
        {
            m_Velocity = linear;
            m_AngularVelocity = angular;
        }

        internal bool HasOwnCenterOfMass { get { return m_HasCenterOfMass; } }
        internal bool HasOwnInertiaTensor { get { return m_HasInertiaTensor; } }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }

        /// <summary>Stand-in need: lets a prefab give a part its friction (the wheels roll freely).</summary>
        public PhysicsMaterial sharedMaterial { get; set; }

        /// <summary>The nearest Rigidbody on this object or above it.</summary>
        public Rigidbody attachedRigidbody { get { return GetComponentInParent<Rigidbody>(); } }

        /// <summary>World-space box around the collider.</summary>
        public Bounds bounds
        {
            get
            {
                return TryGetShape(transform.position, transform.rotation, out PhysicsShape shape)
                    ? shape.GetBounds()
                    : new Bounds(transform.position, Vector3.zero);
            }
        }

        /// <summary>The point of the collider nearest to position; position itself when inside.</summary>
        public Vector3 ClosestPoint(Vector3 position)
        {
            if (!TryGetShape(transform.position, transform.rotation, out PhysicsShape shape)) return position;
            return shape.ClosestPoint(position);
        }

        /// <summary>The collider's world shape for the given pose of its transform (scale from the
        /// transform). False when it has nothing to collide with, such as a mesh collider without mesh.</summary>
        internal virtual bool TryGetShape(Vector3 position, Quaternion rotation, out PhysicsShape shape)
        {
            shape = default;
            return false;
        }

        internal Vector3 WorldPoint(Vector3 position, Quaternion rotation, Vector3 localPoint)
        {
            return position + rotation * Vector3.Scale(localPoint, transform.lossyScale);
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = new Vector3(1f, 1f, 1f);

        internal override bool TryGetShape(Vector3 position, Quaternion rotation, out PhysicsShape shape)
        {
            Vector3 s = transform.lossyScale;
            Vector3 half = new Vector3(Math.Abs(size.x * s.x), Math.Abs(size.y * s.y), Math.Abs(size.z * s.z)) * 0.5f;
            shape = PhysicsShape.Box(WorldPoint(position, rotation, center), rotation, half);
            return true;
        }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;

        internal override bool TryGetShape(Vector3 position, Quaternion rotation, out PhysicsShape shape)
        {
            Vector3 s = transform.lossyScale;
            float scale = Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z)));
            Vector3 c = WorldPoint(position, rotation, center);
            shape = PhysicsShape.Capsule(c, c, radius * scale);
            return true;
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        /// <summary>Axis of the capsule: 0 = X, 1 = Y, 2 = Z.</summary>
        public int direction { get; set; } = 1;

        internal override bool TryGetShape(Vector3 position, Quaternion rotation, out PhysicsShape shape)
        {
            Vector3 s = transform.lossyScale;
            float ax = Math.Abs(s.x), ay = Math.Abs(s.y), az = Math.Abs(s.z);
            float axial = direction == 0 ? ax : direction == 2 ? az : ay;
            float radial = direction == 0 ? Math.Max(ay, az) : direction == 2 ? Math.Max(ax, ay) : Math.Max(ax, az);
            float r = radius * radial;
            float halfSegment = Math.Max(0f, height * axial * 0.5f - r);
            Vector3 axis = rotation * (direction == 0 ? Vector3.right : direction == 2 ? Vector3.forward : Vector3.up);
            Vector3 c = WorldPoint(position, rotation, center);
            shape = PhysicsShape.Capsule(c - axis * halfSegment, c + axis * halfSegment, r);
            return true;
        }
    }

    /// <summary>Collides as the box of its mesh's bounds.</summary>
    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }

        internal override bool TryGetShape(Vector3 position, Quaternion rotation, out PhysicsShape shape)
        {
            if (sharedMesh == null)
            {
                shape = default;
                return false;
            }
            Bounds local = sharedMesh.bounds;
            Vector3 s = transform.lossyScale;
            Vector3 size = local.size;
            Vector3 half = new Vector3(Math.Abs(size.x * s.x), Math.Abs(size.y * s.y), Math.Abs(size.z * s.z)) * 0.5f;
            shape = PhysicsShape.Box(WorldPoint(position, rotation, local.center), rotation, half);
            return true;
        }
    }

    /// <summary>Ground given by a height function; solid below it.</summary>
    public sealed class TerrainCollider : Collider
    {
        /// <summary>Stand-in only: world height of the ground at world (x, z). Unset, the ground is flat at
        /// the transform's height.</summary>
        public Func<float, float, float> HeightAt;

        internal override bool TryGetShape(Vector3 position, Quaternion rotation, out PhysicsShape shape)
        {
            shape = PhysicsShape.Ground(this, position.y);
            return true;
        }
    }

    public static class Physics
    {
        public const int IgnoreRaycastLayer = 1 << 2;
        public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;
        public const int AllLayers = ~0;

        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
        public static bool queriesHitTriggers { get; set; } = true;
        public static int defaultSolverIterations { get; set; } = 6;
        public static int defaultSolverVelocityIterations { get; set; } = 1;

        private static readonly HashSet<PhysicsPair> s_ignored = new HashSet<PhysicsPair>();

        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            if (ignore) s_ignored.Add(new PhysicsPair(collider1, collider2));
            else s_ignored.Remove(new PhysicsPair(collider1, collider2));
        }

        public static bool GetIgnoreCollision(Collider collider1, Collider collider2)
        {
            return s_ignored.Contains(new PhysicsPair(collider1, collider2));
        }

        /// <summary>Colliders are read from their transforms at each query and step, so there is nothing to
        /// copy.</summary>
        public static void SyncTransforms() { }

        /// <summary>Stand-in hook, called by the frame loop after each round of FixedUpdate.</summary>
        internal static void StepSimulation(float dt)
        {
            PhysicsSolver.Step(dt);
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo,
            float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            bool found = false;
            foreach (RaycastHit hit in PhysicsQueries.Cast(origin, origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction))
            {
                if (!found || hit.m_Distance < hitInfo.m_Distance) hitInfo = hit;
                found = true;
            }
            return found;
        }

        /// <summary>Every collider the ray meets, one hit each, in no set order.</summary>
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction,
            float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return PhysicsQueries.Cast(origin, origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction).ToArray();
        }

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results,
            float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Fill(PhysicsQueries.Cast(origin, origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction), results);
        }

        /// <summary>Colliders already touching the sphere at the start report distance 0, the point zero and
        /// the normal against the direction.</summary>
        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results,
            float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Fill(PhysicsQueries.Cast(origin, origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction), results);
        }

        public static RaycastHit[] CapsuleCastAll(Vector3 point1, Vector3 point2, float radius, Vector3 direction,
            float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return PhysicsQueries.Cast(point1, point2, radius, direction, maxDistance, layerMask, queryTriggerInteraction).ToArray();
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return PhysicsQueries.Overlap(PhysicsShape.Capsule(position, position, radius), layerMask, queryTriggerInteraction).ToArray();
        }

        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return PhysicsQueries.Overlap(PhysicsShape.Capsule(point0, point1, radius), layerMask, queryTriggerInteraction).ToArray();
        }

        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation,
            int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return PhysicsQueries.Overlap(PhysicsShape.Box(center, orientation, halfExtents), layerMask, queryTriggerInteraction).ToArray();
        }

        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation,
            int mask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Fill(PhysicsQueries.Overlap(PhysicsShape.Box(center, orientation, halfExtents), mask, queryTriggerInteraction), results);
        }

        /// <summary>When the two colliders, placed at the given poses, overlap: the direction (unit) and
        /// distance that move the first out of the second.</summary>
        public static bool ComputePenetration(Collider colliderA, Vector3 positionA, Quaternion rotationA,
            Collider colliderB, Vector3 positionB, Quaternion rotationB, out Vector3 direction, out float distance)
        {
            direction = Vector3.zero;
            distance = 0f;
            if (!colliderA.TryGetShape(positionA, rotationA, out PhysicsShape a)
                || !colliderB.TryGetShape(positionB, rotationB, out PhysicsShape b))
            {
                return false;
            }
            return PhysicsShape.Penetration(a, b, out direction, out distance);
        }

        private static int Fill<T>(List<T> found, T[] results)
        {
            int count = Math.Min(found.Count, results.Length);
            for (int i = 0; i < count; i++) results[i] = found[i];
            return count;
        }
    }

    /// <summary>An unordered pair of colliders, compared by reference (a destroyed collider stays itself).</summary>
    internal readonly struct PhysicsPair : IEquatable<PhysicsPair>
    {
        internal readonly Collider First;
        internal readonly Collider Second;

        internal PhysicsPair(Collider first, Collider second)
        {
            First = first;
            Second = second;
        }

        public bool Equals(PhysicsPair other)
        {
            return (ReferenceEquals(First, other.First) && ReferenceEquals(Second, other.Second))
                || (ReferenceEquals(First, other.Second) && ReferenceEquals(Second, other.First));
        }

        public override bool Equals(object obj)
        {
            return obj is PhysicsPair other && Equals(other);
        }

        public override int GetHashCode()
        {
            return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(First)
                ^ System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(Second);
        }
    }
}
