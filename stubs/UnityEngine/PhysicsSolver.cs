// Stand-in for the Unity engine (not available here): the plain rigid-body step run after each round of
// FixedUpdate. Semi-implicit Euler for gravity, forces, torques and damping; contacts of each moving body's
// colliders with the terrain and with every other collider, solved by sequential impulses (no bounce,
// friction) with a separate push-out so that resting bodies neither sink nor hop; then the collision messages.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Advances every rigidbody by one fixed step and then delivers the collision messages. Step
    /// first builds one Body per rigidbody, with its mass properties, world centre of mass and
    /// velocities, and one Entry per live non-trigger collider. Integrate then applies gravity and
    /// the queued forces. FindContacts pairs each moving body's colliders with all others, and
    /// Solve turns those contacts into velocity and push-out impulses. Move writes the new poses
    /// and puts slow, touching bodies to sleep, and SendMessages compares this step's touching
    /// pairs with the last step's. Impulses and touching pairs persist in static fields between
    /// calls, so Step must run once per physics step, in order, for warm starting and
    /// Enter/Stay/Exit to come out right.
    /// </summary>
    internal static class PhysicsSolver
    {
        private const float ContactOffset = 0.01f;     // closer than this counts as touching
        private const float PenetrationSlop = 0.005f;  // overlap left alone, so resting contacts stay put
        private const float PushOutRate = 0.2f;        // share of the overlap removed per step
        private const float DefaultFriction = 0.6f;
        private const float SleepLinearSpeed = 0.05f;
        private const float SleepAngularSpeed = 0.05f;
        private const float SleepDelaySeconds = 0.5f;

        private sealed class Body
        {
            internal Rigidbody Rigidbody;
            internal bool Dynamic;      // moves this step
            internal float InverseMass;
            internal Matrix3 InverseInertia;
            internal Vector3 LocalCenter;
            internal Vector3 Center;
            internal Vector3 Velocity, AngularVelocity;
            internal Vector3 PushVelocity, PushAngularVelocity;
            internal Vector3 VelocityBeforeContacts;
            internal float Reach;       // how far its colliders reach from the centre of mass
            internal bool Touching;
        }

        private sealed class Entry
        {
            internal Collider Collider;
            internal PhysicsShape Shape;
            internal Bounds Bounds;
            internal Body Body;         // null for a collider without rigidbody
            internal bool Done;         // its pairs with every other collider are taken
        }

        private sealed class Contact
        {
            internal Entry A, B;        // A belongs to a moving body; the normal points from B to A
            internal Vector3 Point, Normal, Tangent1, Tangent2;
            internal Vector3 ArmA, ArmB;
            internal float Separation;
            internal int Feature;
            internal float NormalMass, TangentMass1, TangentMass2;
            internal float Friction;
            internal float NormalImpulse, TangentImpulse1, TangentImpulse2, PushImpulse;
            internal float Target, PushTarget;
        }

        private sealed class Touch
        {
            internal Entry A, B;
            internal readonly List<Contact> Contacts = new List<Contact>();
        }

        private static readonly Body s_static = new Body();
        // Each contact's impulses of the last step, to start this step's solve from (a resting contact then
        // needs few iterations and does not creep).
        private static Dictionary<ContactKey, KeyValuePair<float, Vector3>> s_lastImpulses = new Dictionary<ContactKey, KeyValuePair<float, Vector3>>();
        private static Dictionary<PhysicsPair, Touch> s_touching = new Dictionary<PhysicsPair, Touch>();

        internal static void Step(float dt)
        {
            if (dt <= 0f) return;
            var bodies = new Dictionary<Rigidbody, Body>();
            var entries = new List<Entry>();
            foreach (KeyValuePair<Collider, PhysicsShape> live in PhysicsQueries.LiveShapes())
            {
                if (live.Key.isTrigger) continue;
                Rigidbody rigidbody = live.Key.attachedRigidbody;
                entries.Add(new Entry
                {
                    Collider = live.Key,
                    Shape = live.Value,
                    Bounds = live.Value.GetBounds(),
                    Body = rigidbody != null ? GetBody(bodies, rigidbody) : null,
                });
            }
            foreach (Rigidbody rigidbody in Object.FindObjectsOfType<Rigidbody>(false))
            {
                GetBody(bodies, rigidbody);
            }

            foreach (Body body in bodies.Values)
            {
                Integrate(body, dt);
            }
            foreach (Entry entry in entries)
            {
                if (entry.Body != null)
                    entry.Body.Reach = Math.Max(entry.Body.Reach, (entry.Bounds.center - entry.Body.Center).magnitude + entry.Bounds.extents.magnitude);
            }

            List<Contact> contacts = FindContacts(entries, dt);
            foreach (Body body in bodies.Values)
            {
                body.VelocityBeforeContacts = body.Velocity;
            }
            Solve(contacts, bodies.Values, dt);
            Dictionary<PhysicsPair, Touch> touching = CollectTouches(contacts);

            foreach (Body body in bodies.Values)
            {
                if (body.Dynamic) Move(body, dt);
            }
            SendMessages(touching, entries);
        }

        private static Body GetBody(Dictionary<Rigidbody, Body> bodies, Rigidbody rigidbody)
        {
            if (bodies.TryGetValue(rigidbody, out Body body)) return body;
            body = new Body { Rigidbody = rigidbody };
            ComputeMassProperties(rigidbody, out Vector3 localCenter, out Vector3 inertia);
            if (rigidbody.HasOwnCenterOfMass) localCenter = rigidbody.centerOfMass;
            if (rigidbody.HasOwnInertiaTensor) inertia = rigidbody.inertiaTensor;
            Transform t = rigidbody.transform;
            if (rigidbody.m_Sleeping && (t.position != rigidbody.m_SleepPosition || t.rotation != rigidbody.m_SleepRotation))
                rigidbody.WakeUp();
            body.LocalCenter = localCenter;
            body.Center = t.position + t.rotation * localCenter;
            body.Dynamic = !rigidbody.isKinematic && !rigidbody.m_Sleeping;
            if (!rigidbody.isKinematic)
            {
                body.InverseMass = 1f / rigidbody.mass;
                body.InverseInertia = Matrix3.InverseInertia(t.rotation * rigidbody.inertiaTensorRotation, inertia);
                body.Velocity = rigidbody.linearVelocity;
                body.AngularVelocity = rigidbody.angularVelocity;
            }
            bodies.Add(rigidbody, body);
            return body;
        }

        /// <summary>Centre of mass and diagonal inertia of a body from its solid colliders' bounds, measured in
        /// the body's unscaled frame: each collider a solid box with a share of the mass by volume.</summary>
        internal static void ComputeMassProperties(Rigidbody rigidbody, out Vector3 center, out Vector3 inertia)
        {
            Transform t = rigidbody.transform;
            Quaternion toLocal = Quaternion.Inverse(t.rotation);
            var boxes = new List<KeyValuePair<Vector3, Vector3>>();
            var volumes = new List<float>();
            float totalVolume = 0f;
            Vector3 weighted = Vector3.zero;
            foreach (Collider collider in rigidbody.GetComponentsInChildren<Collider>(false))
            {
                if (!collider.enabled || collider.isTrigger || collider.attachedRigidbody != rigidbody) continue;
                if (!collider.TryGetShape(collider.transform.position, collider.transform.rotation, out PhysicsShape shape)) continue;
                Vector3 min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
                Vector3 max = -min;
                // Each collider counts as the box that bounds its shape: its eight corners for a
                // box, or only the two corners of its world bounds for any other shape. A sphere
                // or capsule therefore gets a box's centre and inertia, unlike Unity, which
                // derives the tensor from the collider's real shape.
                foreach (Vector3 corner in OuterCorners(shape))
                {
                    Vector3 local = toLocal * (corner - t.position);
                    min = Vector3.Min(min, local);
                    max = Vector3.Max(max, local);
                }
                Vector3 size = max - min;
                float volume = Math.Max(size.x * size.y * size.z, 1e-6f);
                boxes.Add(new KeyValuePair<Vector3, Vector3>((min + max) * 0.5f, size));
                volumes.Add(volume);
                totalVolume += volume;
                weighted += (min + max) * 0.5f * volume;
            }
            float mass = rigidbody.mass;
            if (boxes.Count == 0)
            {
                center = Vector3.zero;
                inertia = new Vector3(1f, 1f, 1f);
                return;
            }
            center = weighted / totalVolume;
            inertia = Vector3.zero;
            for (int i = 0; i < boxes.Count; i++)
            {
                float m = mass * volumes[i] / totalVolume;
                Vector3 s = boxes[i].Value;
                Vector3 d = boxes[i].Key - center;
                inertia += new Vector3(
                    m * ((s.y * s.y + s.z * s.z) / 12f + d.y * d.y + d.z * d.z),
                    m * ((s.x * s.x + s.z * s.z) / 12f + d.x * d.x + d.z * d.z),
                    m * ((s.x * s.x + s.y * s.y) / 12f + d.x * d.x + d.y * d.y));
            }
            float floor = mass * 1e-4f;
            inertia = new Vector3(Math.Max(inertia.x, floor), Math.Max(inertia.y, floor), Math.Max(inertia.z, floor));
        }

        private static IEnumerable<Vector3> OuterCorners(PhysicsShape shape)
        {
            if (shape.Kind == PhysicsShapeKind.Box)
            {
                for (int i = 0; i < 8; i++)
                {
                    yield return shape.Center + shape.Rotation * new Vector3(
                        (i & 1) == 0 ? -shape.Half.x : shape.Half.x,
                        (i & 2) == 0 ? -shape.Half.y : shape.Half.y,
                        (i & 4) == 0 ? -shape.Half.z : shape.Half.z);
                }
                yield break;
            }
            Bounds bounds = shape.GetBounds();
            yield return bounds.min;
            yield return bounds.max;
        }

        // Gravity, the gathered forces and damping change the velocities; the gathered forces are used up.
        private static void Integrate(Body body, float dt)
        {
            Rigidbody rb = body.Rigidbody;
            if (body.Dynamic)
            {
                Vector3 linear = body.Velocity;
                if (rb.useGravity) linear += Physics.gravity * dt;
                linear += (rb.m_ForceSum * body.InverseMass + rb.m_AccelerationSum) * dt
                    + rb.m_ImpulseSum * body.InverseMass + rb.m_VelocityChangeSum;
                Vector3 angular = body.AngularVelocity
                    + (body.InverseInertia * rb.m_TorqueSum + rb.m_AngularAccelerationSum) * dt
                    + body.InverseInertia * rb.m_AngularImpulseSum + rb.m_AngularVelocityChangeSum;
                linear *= Math.Max(0f, 1f - rb.linearDamping * dt);
                angular *= Math.Max(0f, 1f - rb.angularDamping * dt);
                float spin = angular.magnitude;
                if (spin > rb.maxAngularVelocity && spin > 0f) angular *= rb.maxAngularVelocity / spin;
                body.Velocity = linear;
                body.AngularVelocity = angular;
            }
            rb.m_ForceSum = rb.m_AccelerationSum = rb.m_ImpulseSum = rb.m_VelocityChangeSum = Vector3.zero;
            rb.m_TorqueSum = rb.m_AngularAccelerationSum = rb.m_AngularImpulseSum = rb.m_AngularVelocityChangeSum = Vector3.zero;
        }

        // Each moving body's colliders against every collider of something else, near enough to be met
        // within this step (the margin grows with speed, so a fast body is caught before it passes through).
        private static List<Contact> FindContacts(List<Entry> entries, float dt)
        {
            var contacts = new List<Contact>();
            var found = new List<PhysicsContact>();
            for (int i = 0; i < entries.Count; i++)
            {
                Entry a = entries[i];
                if (a.Body == null || !a.Body.Dynamic) continue;
                a.Done = true;
                for (int j = 0; j < entries.Count; j++)
                {
                    Entry b = entries[j];
                    if (i == j || b.Body == a.Body) continue;
                    bool otherMoves = b.Body != null && b.Body.Dynamic;
                    if (otherMoves && b.Done) continue; // that pair was taken from the other side
                    if (Physics.GetIgnoreCollision(a.Collider, b.Collider)) continue;
                    float margin = ContactOffset + (Speed(a.Body) + (b.Body != null ? Speed(b.Body) : 0f)) * dt;
                    Bounds grown = a.Bounds;
                    grown.Expand(margin * 2f);
                    if (!grown.Intersects(b.Bounds)) continue;
                    found.Clear();
                    PhysicsShape.Contacts(a.Shape, b.Shape, margin, found);
                    if (found.Count == 0) continue;
                    if (b.Body != null && !b.Body.Dynamic && !b.Body.Rigidbody.isKinematic)
                    {
                        // A sleeping body that is reached wakes and takes part from now on.
                        b.Body.Rigidbody.WakeUp();
                        b.Body.Dynamic = true;
                    }
                    float friction = Friction(a.Collider.sharedMaterial, b.Collider.sharedMaterial);
                    foreach (PhysicsContact c in found)
                    {
                        contacts.Add(new Contact
                        {
                            A = a,
                            B = b,
                            Point = c.Point,
                            Normal = c.Normal,
                            Separation = c.Separation,
                            Feature = c.Feature,
                            Friction = friction,
                        });
                    }
                }
            }
            return contacts;
        }

        private static float Speed(Body body)
        {
            return body.Dynamic ? body.Velocity.magnitude + body.AngularVelocity.magnitude * body.Reach : 0f;
        }

        private static float Friction(PhysicsMaterial a, PhysicsMaterial b)
        {
            // Only dynamicFriction is read, so a resting contact holds with the same coefficient
            // as a sliding one. Unity instead applies staticFriction while the surfaces do not
            // slide.
            float fa = a != null ? a.dynamicFriction : DefaultFriction, fb = b != null ? b.dynamicFriction : DefaultFriction;
            PhysicsMaterialCombine ca = a != null ? a.frictionCombine : PhysicsMaterialCombine.Average;
            PhysicsMaterialCombine cb = b != null ? b.frictionCombine : PhysicsMaterialCombine.Average;
            PhysicsMaterialCombine mode = Priority(ca) >= Priority(cb) ? ca : cb;
            switch (mode)
            {
                case PhysicsMaterialCombine.Minimum: return Math.Min(fa, fb);
                case PhysicsMaterialCombine.Multiply: return fa * fb;
                case PhysicsMaterialCombine.Maximum: return Math.Max(fa, fb);
                default: return (fa + fb) * 0.5f;
            }
        }

        private static int Priority(PhysicsMaterialCombine mode)
        {
            return mode == PhysicsMaterialCombine.Average ? 0 : mode == PhysicsMaterialCombine.Minimum ? 1
                : mode == PhysicsMaterialCombine.Multiply ? 2 : 3;
        }

        private static Body BodyOf(Entry entry)
        {
            return entry.Body ?? s_static;
        }

        private static void Solve(List<Contact> contacts, IEnumerable<Body> bodies, float dt)
        {
            int iterations = Physics.defaultSolverIterations;
            foreach (Contact c in contacts)
            {
                Body a = BodyOf(c.A), b = BodyOf(c.B);
                iterations = Math.Max(iterations, Math.Max(a.Dynamic ? a.Rigidbody.solverIterations : 0, b.Dynamic ? b.Rigidbody.solverIterations : 0));
                c.ArmA = c.Point - a.Center;
                c.ArmB = c.Point - b.Center;
                Vector3 helper = Math.Abs(c.Normal.y) < 0.9f ? Vector3.up : Vector3.right;
                c.Tangent1 = Vector3.Cross(c.Normal, helper).normalized;
                c.Tangent2 = Vector3.Cross(c.Normal, c.Tangent1);
                c.NormalMass = EffectiveMass(a, b, c.ArmA, c.ArmB, c.Normal);
                c.TangentMass1 = EffectiveMass(a, b, c.ArmA, c.ArmB, c.Tangent1);
                c.TangentMass2 = EffectiveMass(a, b, c.ArmA, c.ArmB, c.Tangent2);
                // A gap may close within this step, no more; an overlap may not deepen.
                c.Target = c.Separation > 0f ? -c.Separation / dt : 0f;
                float depth = -c.Separation - PenetrationSlop;
                float cap = Math.Min(a.Dynamic ? a.Rigidbody.maxDepenetrationVelocity : float.MaxValue,
                    b.Dynamic ? b.Rigidbody.maxDepenetrationVelocity : float.MaxValue);
                c.PushTarget = depth > 0f ? Math.Min(PushOutRate * depth / dt, cap) : 0f;

                if (s_lastImpulses.TryGetValue(new ContactKey(c), out KeyValuePair<float, Vector3> last))
                {
                    c.NormalImpulse = last.Key;
                    float limit = c.Friction * c.NormalImpulse;
                    c.TangentImpulse1 = Clamp(Vector3.Dot(last.Value, c.Tangent1), limit);
                    c.TangentImpulse2 = Clamp(Vector3.Dot(last.Value, c.Tangent2), limit);
                    ApplyImpulse(a, b, c, c.Normal * c.NormalImpulse + c.Tangent1 * c.TangentImpulse1 + c.Tangent2 * c.TangentImpulse2);
                }
            }

            for (int iteration = 0; iteration < iterations; iteration++)
            {
                foreach (Contact c in contacts)
                {
                    Body a = BodyOf(c.A), b = BodyOf(c.B);
                    Vector3 relative = PointVelocity(a, c.ArmA) - PointVelocity(b, c.ArmB);
                    float change = c.NormalMass * (c.Target - Vector3.Dot(relative, c.Normal));
                    float total = Math.Max(0f, c.NormalImpulse + change);
                    ApplyImpulse(a, b, c, c.Normal * (total - c.NormalImpulse));
                    c.NormalImpulse = total;

                    float limit = c.Friction * c.NormalImpulse;
                    relative = PointVelocity(a, c.ArmA) - PointVelocity(b, c.ArmB);
                    float t1 = Clamp(c.TangentImpulse1 - c.TangentMass1 * Vector3.Dot(relative, c.Tangent1), limit);
                    ApplyImpulse(a, b, c, c.Tangent1 * (t1 - c.TangentImpulse1));
                    c.TangentImpulse1 = t1;
                    relative = PointVelocity(a, c.ArmA) - PointVelocity(b, c.ArmB);
                    float t2 = Clamp(c.TangentImpulse2 - c.TangentMass2 * Vector3.Dot(relative, c.Tangent2), limit);
                    ApplyImpulse(a, b, c, c.Tangent2 * (t2 - c.TangentImpulse2));
                    c.TangentImpulse2 = t2;

                    if (c.PushTarget > 0f)
                    {
                        // Push-out moves the bodies apart but leaves no velocity behind.
                        Vector3 push = (a.PushVelocity + Vector3.Cross(a.PushAngularVelocity, c.ArmA))
                            - (b.PushVelocity + Vector3.Cross(b.PushAngularVelocity, c.ArmB));
                        float pushChange = c.NormalMass * (c.PushTarget - Vector3.Dot(push, c.Normal));
                        float pushTotal = Math.Max(0f, c.PushImpulse + pushChange);
                        Vector3 p = c.Normal * (pushTotal - c.PushImpulse);
                        c.PushImpulse = pushTotal;
                        if (a.Dynamic)
                        {
                            a.PushVelocity += p * a.InverseMass;
                            a.PushAngularVelocity += a.InverseInertia * Vector3.Cross(c.ArmA, p);
                        }
                        if (b.Dynamic)
                        {
                            b.PushVelocity -= p * b.InverseMass;
                            b.PushAngularVelocity -= b.InverseInertia * Vector3.Cross(c.ArmB, p);
                        }
                    }
                }
            }

            var impulses = new Dictionary<ContactKey, KeyValuePair<float, Vector3>>();
            foreach (Contact c in contacts)
            {
                impulses[new ContactKey(c)] = new KeyValuePair<float, Vector3>(c.NormalImpulse, c.Tangent1 * c.TangentImpulse1 + c.Tangent2 * c.TangentImpulse2);
            }
            s_lastImpulses = impulses;
        }

        private readonly struct ContactKey : IEquatable<ContactKey>
        {
            private readonly Collider m_A;
            private readonly Collider m_B;
            private readonly int m_Feature;

            internal ContactKey(Contact c)
            {
                m_A = c.A.Collider;
                m_B = c.B.Collider;
                m_Feature = c.Feature;
            }

            public bool Equals(ContactKey other)
            {
                return ReferenceEquals(m_A, other.m_A) && ReferenceEquals(m_B, other.m_B) && m_Feature == other.m_Feature;
            }

            public override bool Equals(object obj)
            {
                return obj is ContactKey other && Equals(other);
            }

            public override int GetHashCode()
            {
                return (System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(m_A) * 31
                    + System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(m_B)) * 31 + m_Feature;
            }
        }

        private static float EffectiveMass(Body a, Body b, Vector3 armA, Vector3 armB, Vector3 direction)
        {
            float k = 0f;
            if (a.Dynamic)
                k += a.InverseMass + Vector3.Dot(direction, Vector3.Cross(a.InverseInertia * Vector3.Cross(armA, direction), armA));
            if (b.Dynamic)
                k += b.InverseMass + Vector3.Dot(direction, Vector3.Cross(b.InverseInertia * Vector3.Cross(armB, direction), armB));
            return k > 1e-12f ? 1f / k : 0f;
        }

        private static Vector3 PointVelocity(Body body, Vector3 arm)
        {
            return body.Dynamic ? body.Velocity + Vector3.Cross(body.AngularVelocity, arm) : Vector3.zero;
        }

        private static void ApplyImpulse(Body a, Body b, Contact c, Vector3 impulse)
        {
            if (a.Dynamic)
            {
                a.Velocity += impulse * a.InverseMass;
                a.AngularVelocity += a.InverseInertia * Vector3.Cross(c.ArmA, impulse);
            }
            if (b.Dynamic)
            {
                b.Velocity -= impulse * b.InverseMass;
                b.AngularVelocity -= b.InverseInertia * Vector3.Cross(c.ArmB, impulse);
            }
        }

        private static float Clamp(float value, float limit)
        {
            return value < -limit ? -limit : value > limit ? limit : value;
        }

        // Moves the centre of mass and turns the body about it, then writes the pose to the transform.
        private static void Move(Body body, float dt)
        {
            Rigidbody rb = body.Rigidbody;
            Transform t = rb.transform;
            Vector3 center = body.Center + (body.Velocity + body.PushVelocity) * dt;
            Vector3 turn = (body.AngularVelocity + body.PushAngularVelocity) * dt;
            Quaternion rotation = t.rotation;
            float angle = turn.magnitude;
            if (angle > 1e-9f)
            {
                Vector3 axis = turn / angle;
                float s = (float)Math.Sin(angle * 0.5f);
                Quaternion delta = new Quaternion(axis.x * s, axis.y * s, axis.z * s, (float)Math.Cos(angle * 0.5f));
                rotation = Normalize(delta * rotation);
            }
            t.position = center - rotation * body.LocalCenter;
            t.rotation = rotation;
            rb.SetVelocities(body.Velocity, body.AngularVelocity);

            // A body that has rested slowly on something for a while goes to sleep.
            if (body.Touching && body.Velocity.magnitude < SleepLinearSpeed && body.AngularVelocity.magnitude < SleepAngularSpeed)
            {
                rb.m_SlowSeconds += dt;
                if (rb.m_SlowSeconds >= SleepDelaySeconds)
                {
                    rb.m_Sleeping = true;
                    rb.m_SleepPosition = t.position;
                    rb.m_SleepRotation = t.rotation;
                    rb.SetVelocities(Vector3.zero, Vector3.zero);
                }
            }
            else
            {
                rb.m_SlowSeconds = 0f;
            }
        }

        private static Quaternion Normalize(Quaternion q)
        {
            float length = (float)Math.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
            return new Quaternion(q.x / length, q.y / length, q.z / length, q.w / length);
        }

        // Pairs of colliders that touch: a contact closer than the contact offset, or one that pushed.
        private static Dictionary<PhysicsPair, Touch> CollectTouches(List<Contact> contacts)
        {
            var touching = new Dictionary<PhysicsPair, Touch>();
            foreach (Contact c in contacts)
            {
                if (c.Separation > ContactOffset && c.NormalImpulse <= 0f) continue;
                var key = new PhysicsPair(c.A.Collider, c.B.Collider);
                if (!touching.TryGetValue(key, out Touch touch))
                {
                    touch = new Touch { A = c.A, B = c.B };
                    touching.Add(key, touch);
                }
                touch.Contacts.Add(c);
                if (c.A.Body != null) c.A.Body.Touching = true;
                if (c.B.Body != null) c.B.Body.Touching = true;
            }
            return touching;
        }

        // OnCollisionEnter/Stay/Exit to both sides of each pair of colliders that touch (or stopped
        // touching), on the colliders' objects and on their bodies' objects. A pair resting with a sleeping
        // body stays touching, silently, until the body wakes.
        private static void SendMessages(Dictionary<PhysicsPair, Touch> touching, List<Entry> entries)
        {
            Dictionary<PhysicsPair, Touch> previous = s_touching;
            s_touching = touching;
            var live = new HashSet<Collider>();
            foreach (Entry entry in entries) live.Add(entry.Collider);

            var messages = new List<KeyValuePair<Collider, KeyValuePair<string, Collision>>>();
            foreach (KeyValuePair<PhysicsPair, Touch> pair in touching)
            {
                string message = previous.ContainsKey(pair.Key) ? "OnCollisionStay" : "OnCollisionEnter";
                Touch touch = pair.Value;
                Vector3 velocityA = BodyOf(touch.A).VelocityBeforeContacts, velocityB = BodyOf(touch.B).VelocityBeforeContacts;
                Vector3 impulse = Vector3.zero;
                var forA = new ContactPoint[touch.Contacts.Count];
                var forB = new ContactPoint[touch.Contacts.Count];
                for (int i = 0; i < touch.Contacts.Count; i++)
                {
                    Contact c = touch.Contacts[i];
                    impulse += c.Normal * c.NormalImpulse + c.Tangent1 * c.TangentImpulse1 + c.Tangent2 * c.TangentImpulse2;
                    forA[i] = new ContactPoint { m_Point = c.Point, m_Normal = c.Normal, m_ThisCollider = touch.A.Collider, m_OtherCollider = touch.B.Collider };
                    forB[i] = new ContactPoint { m_Point = c.Point, m_Normal = -c.Normal, m_ThisCollider = touch.B.Collider, m_OtherCollider = touch.A.Collider };
                }
                Add(messages, touch.A.Collider, message, new Collision { m_Collider = touch.B.Collider, m_RelativeVelocity = velocityB - velocityA, m_Impulse = impulse, m_Contacts = forA });
                Add(messages, touch.B.Collider, message, new Collision { m_Collider = touch.A.Collider, m_RelativeVelocity = velocityA - velocityB, m_Impulse = -impulse, m_Contacts = forB });
            }
            foreach (KeyValuePair<PhysicsPair, Touch> pair in previous)
            {
                if (touching.ContainsKey(pair.Key)) continue;
                Collider a = pair.Value.A.Collider, b = pair.Value.B.Collider;
                bool bothLive = live.Contains(a) && live.Contains(b);
                if (bothLive && (Asleep(a) || Asleep(b)))
                {
                    touching.Add(pair.Key, pair.Value);
                    continue;
                }
                // A sleeper loses what it rested on (or leaves it): it wakes to fall.
                if (a != null && Asleep(a)) a.attachedRigidbody.WakeUp();
                if (b != null && Asleep(b)) b.attachedRigidbody.WakeUp();
                Vector3 velocityA = Velocity(a), velocityB = Velocity(b);
                Add(messages, a, "OnCollisionExit", new Collision { m_Collider = b, m_RelativeVelocity = velocityB - velocityA });
                Add(messages, b, "OnCollisionExit", new Collision { m_Collider = a, m_RelativeVelocity = velocityA - velocityB });
            }
            foreach (KeyValuePair<Collider, KeyValuePair<string, Collision>> m in messages)
            {
                Send(m.Key, m.Value.Key, m.Value.Value);
            }
        }

        private static void Add(List<KeyValuePair<Collider, KeyValuePair<string, Collision>>> messages, Collider receiver, string message, Collision collision)
        {
            messages.Add(new KeyValuePair<Collider, KeyValuePair<string, Collision>>(receiver, new KeyValuePair<string, Collision>(message, collision)));
        }

        private static bool Asleep(Collider collider)
        {
            Rigidbody body = collider.attachedRigidbody;
            return body != null && body.IsSleeping();
        }

        private static Vector3 Velocity(Collider collider)
        {
            Rigidbody body = collider != null ? collider.attachedRigidbody : null;
            return body != null ? body.linearVelocity : Vector3.zero;
        }

        private static void Send(Collider receiver, string message, Collision collision)
        {
            if (receiver == null) return;
            GameObject own = receiver.gameObject;
            own.SendToBehaviours(message, collision);
            Rigidbody body = receiver.attachedRigidbody;
            if (body != null && body.gameObject != own) body.gameObject.SendToBehaviours(message, collision);
        }
    }

    /// <summary>A 3×3 matrix, enough for world-space inverse inertia.</summary>
    internal struct Matrix3
    {
        private float m00, m01, m02, m10, m11, m12, m20, m21, m22;

        /// <summary>R · diag(1 / inertia) · Rᵀ for the body's principal axes turned by rotation.</summary>
        internal static Matrix3 InverseInertia(Quaternion rotation, Vector3 inertia)
        {
            Vector3 c0 = rotation * Vector3.right, c1 = rotation * Vector3.up, c2 = rotation * Vector3.forward;
            float i0 = 1f / inertia.x, i1 = 1f / inertia.y, i2 = 1f / inertia.z;
            return new Matrix3
            {
                m00 = c0.x * c0.x * i0 + c1.x * c1.x * i1 + c2.x * c2.x * i2,
                m01 = c0.x * c0.y * i0 + c1.x * c1.y * i1 + c2.x * c2.y * i2,
                m02 = c0.x * c0.z * i0 + c1.x * c1.z * i1 + c2.x * c2.z * i2,
                m10 = c0.y * c0.x * i0 + c1.y * c1.x * i1 + c2.y * c2.x * i2,
                m11 = c0.y * c0.y * i0 + c1.y * c1.y * i1 + c2.y * c2.y * i2,
                m12 = c0.y * c0.z * i0 + c1.y * c1.z * i1 + c2.y * c2.z * i2,
                m20 = c0.z * c0.x * i0 + c1.z * c1.x * i1 + c2.z * c2.x * i2,
                m21 = c0.z * c0.y * i0 + c1.z * c1.y * i1 + c2.z * c2.y * i2,
                m22 = c0.z * c0.z * i0 + c1.z * c1.z * i1 + c2.z * c2.z * i2,
            };
        }

        public static Vector3 operator *(Matrix3 m, Vector3 v)
        {
            return new Vector3(
                m.m00 * v.x + m.m01 * v.y + m.m02 * v.z,
                m.m10 * v.x + m.m11 * v.y + m.m12 * v.z,
                m.m20 * v.x + m.m21 * v.y + m.m22 * v.z);
        }
    }
}
