// Stand-in for the Unity engine (not available here): the shape math behind colliders, scene queries and
// contacts. Three kinds of world shape: an oriented box (box and mesh colliders), a capsule (a sphere is a
// capsule of zero length) and the ground of a terrain collider. Plain approximations: box sweeps use the box
// grown by the radius, capsule sweeps sample spheres along the capsule, terrain tests are vertical.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    internal enum PhysicsShapeKind { Box, Capsule, Ground }

    /// <summary>A point where two shapes touch or nearly do: Normal points from the second shape towards
    /// the first, Separation is negative when they overlap.</summary>
    internal struct PhysicsContact
    {
        internal Vector3 Point;
        internal Vector3 Normal;
        internal float Separation;
        internal int Feature;   // which corner or sample of which shape, the same from step to step
    }

    internal struct PhysicsShape
    {
        internal PhysicsShapeKind Kind;
        // Box
        internal Vector3 Center;
        internal Quaternion Rotation;
        internal Quaternion InverseRotation;
        internal Vector3 Half;
        // Capsule: segment A-B and radius
        internal Vector3 A;
        internal Vector3 B;
        internal float Radius;
        // Ground
        internal Func<float, float, float> Height;
        internal float FlatHeight;

        private const float TerrainExtent = 100000f;
        private const float LongestCast = 100000f;

        internal static PhysicsShape Box(Vector3 center, Quaternion rotation, Vector3 half)
        {
            return new PhysicsShape
            {
                Kind = PhysicsShapeKind.Box,
                Center = center,
                Rotation = rotation,
                InverseRotation = Quaternion.Inverse(rotation),
                Half = half,
            };
        }

        internal static PhysicsShape Capsule(Vector3 a, Vector3 b, float radius)
        {
            return new PhysicsShape { Kind = PhysicsShapeKind.Capsule, A = a, B = b, Radius = radius, Center = (a + b) * 0.5f };
        }

        internal static PhysicsShape Ground(TerrainCollider terrain, float flatHeight)
        {
            return new PhysicsShape { Kind = PhysicsShapeKind.Ground, Height = terrain.HeightAt, FlatHeight = flatHeight };
        }

        internal float GroundHeight(float x, float z)
        {
            return Height != null ? Height(x, z) : FlatHeight;
        }

        internal Vector3 GroundNormal(float x, float z)
        {
            if (Height == null) return Vector3.up;
            const float e = 0.1f;
            float dx = (Height(x + e, z) - Height(x - e, z)) / (2f * e);
            float dz = (Height(x, z + e) - Height(x, z - e)) / (2f * e);
            return new Vector3(-dx, 1f, -dz).normalized;
        }

        internal Bounds GetBounds()
        {
            switch (Kind)
            {
                case PhysicsShapeKind.Box:
                {
                    Vector3 ax = Rotation * Vector3.right, ay = Rotation * Vector3.up, az = Rotation * Vector3.forward;
                    Vector3 extents = Abs(ax) * Half.x + Abs(ay) * Half.y + Abs(az) * Half.z;
                    return new Bounds(Center, extents * 2f);
                }
                case PhysicsShapeKind.Capsule:
                {
                    Vector3 min = Vector3.Min(A, B) - Vector3.one * Radius;
                    Vector3 max = Vector3.Max(A, B) + Vector3.one * Radius;
                    return new Bounds((min + max) * 0.5f, max - min);
                }
                default:
                    return new Bounds(new Vector3(0f, FlatHeight, 0f), new Vector3(TerrainExtent, TerrainExtent, TerrainExtent) * 2f);
            }
        }

        /// <summary>Signed distance from p to the surface (negative inside) and the outward surface normal
        /// nearest to p.</summary>
        internal float Distance(Vector3 p, out Vector3 normal)
        {
            switch (Kind)
            {
                case PhysicsShapeKind.Box:
                {
                    Vector3 q = InverseRotation * (p - Center);
                    float dx = Math.Abs(q.x) - Half.x, dy = Math.Abs(q.y) - Half.y, dz = Math.Abs(q.z) - Half.z;
                    if (dx <= 0f && dy <= 0f && dz <= 0f)
                    {
                        // Inside: out through the nearest face.
                        Vector3 local;
                        float d;
                        if (dx >= dy && dx >= dz) { local = new Vector3(Math.Sign(q.x) >= 0 ? 1f : -1f, 0f, 0f); d = dx; }
                        else if (dy >= dz) { local = new Vector3(0f, Math.Sign(q.y) >= 0 ? 1f : -1f, 0f); d = dy; }
                        else { local = new Vector3(0f, 0f, Math.Sign(q.z) >= 0 ? 1f : -1f); d = dz; }
                        normal = Rotation * local;
                        return d;
                    }
                    Vector3 clamped = new Vector3(Clamp(q.x, Half.x), Clamp(q.y, Half.y), Clamp(q.z, Half.z));
                    Vector3 diff = q - clamped;
                    float length = diff.magnitude;
                    normal = Rotation * (diff / length);
                    return length;
                }
                case PhysicsShapeKind.Capsule:
                {
                    Vector3 diff = p - ClosestOnSegment(A, B, p);
                    float length = diff.magnitude;
                    normal = length > 1e-6f ? diff / length : Vector3.up;
                    return length - Radius;
                }
                default:
                {
                    normal = GroundNormal(p.x, p.z);
                    return (p.y - GroundHeight(p.x, p.z)) * normal.y;
                }
            }
        }

        internal Vector3 ClosestPoint(Vector3 p)
        {
            float d = Distance(p, out Vector3 normal);
            return d > 0f ? p - normal * d : p;
        }

        /// <summary>Where a ray from origin along the unit direction first meets the shape grown by radius,
        /// within maxDistance. A ray starting inside the grown shape finds nothing.</summary>
        internal bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, float radius, out float distance, out Vector3 normal)
        {
            distance = 0f;
            normal = Vector3.zero;
            switch (Kind)
            {
                case PhysicsShapeKind.Box:
                    return RaycastBox(origin, direction, maxDistance, radius, out distance, out normal);
                case PhysicsShapeKind.Capsule:
                    return RaycastCapsule(origin, direction, maxDistance, radius, out distance, out normal);
                default:
                    return RaycastGround(origin, direction, maxDistance, radius, out distance, out normal);
            }
        }

        private bool RaycastBox(Vector3 origin, Vector3 direction, float maxDistance, float radius, out float distance, out Vector3 normal)
        {
            distance = 0f;
            normal = Vector3.zero;
            Vector3 o = InverseRotation * (origin - Center);
            Vector3 d = InverseRotation * direction;
            float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
            int enterAxis = -1;
            for (int axis = 0; axis < 3; axis++)
            {
                float h = Get(Half, axis) + radius, oa = Get(o, axis), da = Get(d, axis);
                if (Math.Abs(da) < 1e-9f)
                {
                    if (oa < -h || oa > h) return false;
                    continue;
                }
                float t1 = (-h - oa) / da, t2 = (h - oa) / da;
                if (t1 > t2) { float swap = t1; t1 = t2; t2 = swap; }
                if (t1 > enter) { enter = t1; enterAxis = axis; }
                if (t2 < exit) exit = t2;
                if (enter > exit) return false;
            }
            if (enterAxis < 0 || enter < 0f || enter > maxDistance) return false;
            float sign = Get(d, enterAxis) > 0f ? -1f : 1f;
            Vector3 local = enterAxis == 0 ? new Vector3(sign, 0f, 0f) : enterAxis == 1 ? new Vector3(0f, sign, 0f) : new Vector3(0f, 0f, sign);
            distance = enter;
            normal = Rotation * local;
            return true;
        }

        private bool RaycastCapsule(Vector3 origin, Vector3 direction, float maxDistance, float radius, out float distance, out Vector3 normal)
        {
            distance = 0f;
            normal = Vector3.zero;
            float r = Radius + radius;
            float best = float.PositiveInfinity;
            Vector3 ba = B - A;
            float baba = Vector3.Dot(ba, ba);
            if (baba > 1e-10f)
            {
                // Side of the cylinder between the two end spheres.
                Vector3 oa = origin - A;
                float bard = Vector3.Dot(ba, direction), baoa = Vector3.Dot(ba, oa);
                float rdoa = Vector3.Dot(direction, oa), oaoa = Vector3.Dot(oa, oa);
                float a = baba - bard * bard;
                float b = baba * rdoa - baoa * bard;
                float c = baba * oaoa - baoa * baoa - r * r * baba;
                float h = b * b - a * c;
                if (a > 1e-10f && h >= 0f)
                {
                    float t = (-b - (float)Math.Sqrt(h)) / a;
                    float y = baoa + t * bard;
                    if (t >= 0f && y > 0f && y < baba) best = t;
                }
            }
            foreach (Vector3 end in baba > 1e-10f ? new[] { A, B } : new[] { A })
            {
                Vector3 oc = origin - end;
                float b = Vector3.Dot(oc, direction);
                float c = Vector3.Dot(oc, oc) - r * r;
                float h = b * b - c;
                if (c > 0f && h >= 0f)
                {
                    float t = -b - (float)Math.Sqrt(h);
                    if (t >= 0f && t < best) best = t;
                }
            }
            if (float.IsPositiveInfinity(best) || best > maxDistance) return false;
            // A start inside the grown capsule is not a hit.
            if (best == 0f || (origin - ClosestOnSegment(A, B, origin)).sqrMagnitude < r * r) return false;
            Vector3 point = origin + direction * best;
            Vector3 outward = point - ClosestOnSegment(A, B, point);
            distance = best;
            normal = outward.sqrMagnitude > 1e-12f ? outward.normalized : -direction;
            return true;
        }

        // Steps along the ray until its vertical clearance (less the radius) turns negative, then halves
        // the last step down to a millimetre-scale answer.
        private bool RaycastGround(Vector3 origin, Vector3 direction, float maxDistance, float radius, out float distance, out Vector3 normal)
        {
            distance = 0f;
            normal = Vector3.zero;
            // Ground casts stop at LongestCast even when maxDistance is larger, for example
            // Mathf.Infinity, so ground farther along the ray is missed, whereas Unity's raycasts
            // have no such limit.
            float limit = Math.Min(maxDistance, LongestCast);
            float previousT = 0f;
            float clearance = Clearance(origin, radius);
            if (clearance <= 0f) return false;
            float t = 0f;
            while (t < limit)
            {
                previousT = t;
                t = Math.Min(limit, t + Math.Max(0.02f, Math.Min(clearance * 0.5f, 25f)));
                clearance = Clearance(origin + direction * t, radius);
                if (clearance <= 0f)
                {
                    float low = previousT, high = t;
                    for (int i = 0; i < 24; i++)
                    {
                        float mid = (low + high) * 0.5f;
                        if (Clearance(origin + direction * mid, radius) > 0f) low = mid; else high = mid;
                    }
                    Vector3 at = origin + direction * high;
                    distance = high;
                    normal = GroundNormal(at.x, at.z);
                    return true;
                }
                if (t >= limit) break;
            }
            return false;
        }

        private float Clearance(Vector3 p, float radius)
        {
            return p.y - GroundHeight(p.x, p.z) - radius;
        }

        /// <summary>Sweeps a capsule (a to b, radius; a sphere or ray when a equals b) along the unit
        /// direction. A start already touching gives distance 0 and a zero point.</summary>
        internal bool Sweep(Vector3 a, Vector3 b, float radius, Vector3 direction, float maxDistance,
            out float distance, out Vector3 point, out Vector3 normal)
        {
            distance = 0f;
            point = Vector3.zero;
            normal = Vector3.zero;
            if (radius > 0f && Overlaps(this, Capsule(a, b, radius)))
            {
                normal = -direction;
                return true;
            }
            float best = float.PositiveInfinity;
            float segment = (b - a).magnitude;
            int samples = segment < 1e-6f ? 1 : Math.Min(16, (int)Math.Ceiling(segment / Math.Max(radius, 0.05f)) + 1);
            for (int i = 0; i < samples; i++)
            {
                Vector3 start = samples == 1 ? a : a + (b - a) * (i / (float)(samples - 1));
                if (Raycast(start, direction, maxDistance, radius, out float t, out Vector3 n) && t < best)
                {
                    best = t;
                    normal = n;
                    point = start + direction * t - n * radius;
                }
            }
            distance = best;
            return !float.IsPositiveInfinity(best);
        }

        /// <summary>Where shape a touches or comes within margin of shape b. Sample points of each (box
        /// corners, capsule ends and the capsule point nearest the other) are measured against the other; two
        /// boxes are measured along their separating axis instead, so that faces lying flush stay apart.</summary>
        internal static void Contacts(in PhysicsShape a, in PhysicsShape b, float margin, List<PhysicsContact> into)
        {
            if (a.Kind == PhysicsShapeKind.Box && b.Kind == PhysicsShapeKind.Box)
            {
                BoxContacts(a, b, margin, into);
                return;
            }
            SampleAgainst(a, b, margin, false, into);
            SampleAgainst(b, a, margin, true, into);
        }

        // Two boxes: the face of one across the separating axis (the reference face) and the face of the
        // other turned most against it (the incident face); the incident face, clipped to the reference
        // face's edges, gives the contact points. Boxes meeting edge to edge get one point.
        private static void BoxContacts(in PhysicsShape a, in PhysicsShape b, float margin, List<PhysicsContact> into)
        {
            int axisIndex = BoxAxis(a, b, out Vector3 n, out float overlap);
            if (-overlap >= margin) return;
            if (axisIndex >= 6)
            {
                if (overlap > 0f)
                {
                    into.Add(new PhysicsContact
                    {
                        Point = (b.ClosestPoint(a.Center) + a.ClosestPoint(b.Center)) * 0.5f,
                        Normal = n,
                        Separation = -overlap,
                        Feature = 32,
                    });
                }
                return;
            }
            bool referenceIsB = axisIndex >= 3;
            PhysicsShape reference = referenceIsB ? b : a, incident = referenceIsB ? a : b;
            Vector3 faceNormal = referenceIsB ? n : -n;   // the reference face looks towards the other box
            int k = axisIndex % 3;
            Vector3 faceCenter = reference.Center + faceNormal * Get(reference.Half, k);
            Vector3 u = reference.Rotation * Unit((k + 1) % 3), v = reference.Rotation * Unit((k + 2) % 3);
            float hu = Get(reference.Half, (k + 1) % 3), hv = Get(reference.Half, (k + 2) % 3);

            // The incident face: the one whose outward normal points most against the reference face's.
            int best = 0;
            float bestDot = float.PositiveInfinity;
            for (int i = 0; i < 6; i++)
            {
                float d = Vector3.Dot(incident.Rotation * (Unit(i % 3) * (i < 3 ? 1f : -1f)), faceNormal);
                if (d < bestDot) { bestDot = d; best = i; }
            }
            int ik = best % 3;
            float sign = best < 3 ? 1f : -1f;
            Vector3 ic = incident.Center + incident.Rotation * (Unit(ik) * (sign * Get(incident.Half, ik)));
            Vector3 iu = incident.Rotation * (Unit((ik + 1) % 3) * Get(incident.Half, (ik + 1) % 3));
            Vector3 iv = incident.Rotation * (Unit((ik + 2) % 3) * Get(incident.Half, (ik + 2) % 3));
            var polygon = new List<Vector3> { ic + iu + iv, ic - iu + iv, ic - iu - iv, ic + iu - iv };
            polygon = Clip(polygon, u, Vector3.Dot(u, faceCenter) + hu);
            polygon = Clip(polygon, -u, -Vector3.Dot(u, faceCenter) + hu);
            polygon = Clip(polygon, v, Vector3.Dot(v, faceCenter) + hv);
            polygon = Clip(polygon, -v, -Vector3.Dot(v, faceCenter) + hv);
            for (int i = 0; i < polygon.Count; i++)
            {
                float separation = Vector3.Dot(polygon[i] - faceCenter, faceNormal);
                if (separation >= margin) continue;
                into.Add(new PhysicsContact
                {
                    Point = polygon[i] - faceNormal * (separation * 0.5f),
                    Normal = n,
                    Separation = separation,
                    Feature = (referenceIsB ? 0 : 16) + i,
                });
            }
        }

        // The part of the polygon on the inner side of the plane dot(normal, p) = offset.
        private static List<Vector3> Clip(List<Vector3> polygon, Vector3 normal, float offset)
        {
            var kept = new List<Vector3>(polygon.Count + 4);
            for (int i = 0; i < polygon.Count; i++)
            {
                Vector3 p = polygon[i], q = polygon[(i + 1) % polygon.Count];
                float dp = Vector3.Dot(normal, p) - offset, dq = Vector3.Dot(normal, q) - offset;
                if (dp <= 0f) kept.Add(p);
                if ((dp < 0f && dq > 0f) || (dp > 0f && dq < 0f)) kept.Add(p + (q - p) * (dp / (dp - dq)));
            }
            return kept;
        }

        private static Vector3 Unit(int axis)
        {
            return axis == 0 ? Vector3.right : axis == 1 ? Vector3.up : Vector3.forward;
        }

        private static Vector3 Corner(in PhysicsShape box, int i)
        {
            return box.Center + box.Rotation * new Vector3(
                (i & 1) == 0 ? -box.Half.x : box.Half.x,
                (i & 2) == 0 ? -box.Half.y : box.Half.y,
                (i & 4) == 0 ? -box.Half.z : box.Half.z);
        }

        // Half the box's thickness across the unit direction.
        private static float Extent(in PhysicsShape box, Vector3 n)
        {
            return box.Half.x * Math.Abs(Vector3.Dot(box.Rotation * Vector3.right, n))
                + box.Half.y * Math.Abs(Vector3.Dot(box.Rotation * Vector3.up, n))
                + box.Half.z * Math.Abs(Vector3.Dot(box.Rotation * Vector3.forward, n));
        }

        private static void SampleAgainst(in PhysicsShape from, in PhysicsShape against, float margin, bool reversed, List<PhysicsContact> into)
        {
            switch (from.Kind)
            {
                case PhysicsShapeKind.Box:
                    for (int i = 0; i < 8; i++) AddSample(Corner(from, i), 0f, against, margin, reversed, i, into);
                    break;
                case PhysicsShapeKind.Capsule:
                    AddSample(from.A, from.Radius, against, margin, reversed, 8, into);
                    if ((from.B - from.A).sqrMagnitude > 1e-10f)
                    {
                        AddSample(from.B, from.Radius, against, margin, reversed, 9, into);
                        if (against.Kind != PhysicsShapeKind.Ground)
                        {
                            float s = NearestOnSegment(from.A, from.B, against);
                            if (s > 0.02f && s < 0.98f)
                                AddSample(from.A + (from.B - from.A) * s, from.Radius, against, margin, reversed, 10, into);
                        }
                    }
                    break;
            }
        }

        private static void AddSample(Vector3 p, float radius, in PhysicsShape against, float margin, bool reversed, int feature, List<PhysicsContact> into)
        {
            float d = against.Distance(p, out Vector3 n);
            float separation = d - radius;
            if (separation >= margin) return;
            into.Add(new PhysicsContact
            {
                // Halfway between the sample's surface point and the other shape's surface point.
                Point = p - n * ((d + radius) * 0.5f),
                Normal = reversed ? -n : n,
                Separation = separation,
                Feature = reversed ? feature + 16 : feature,
            });
        }

        // Segment parameter (0..1) where the distance to a convex shape is least: that distance is convex
        // along the segment, so a golden-section search finds it.
        private static float NearestOnSegment(Vector3 a, Vector3 b, in PhysicsShape against)
        {
            float low = 0f, high = 1f;
            const float g = 0.618034f;
            float x1 = high - g * (high - low), x2 = low + g * (high - low);
            float f1 = against.Distance(a + (b - a) * x1, out _), f2 = against.Distance(a + (b - a) * x2, out _);
            for (int i = 0; i < 30; i++)
            {
                if (f1 < f2)
                {
                    high = x2; x2 = x1; f2 = f1;
                    x1 = high - g * (high - low);
                    f1 = against.Distance(a + (b - a) * x1, out _);
                }
                else
                {
                    low = x1; x1 = x2; f1 = f2;
                    x2 = low + g * (high - low);
                    f2 = against.Distance(a + (b - a) * x2, out _);
                }
            }
            return (low + high) * 0.5f;
        }

        internal static bool Overlaps(in PhysicsShape a, in PhysicsShape b)
        {
            if (a.Kind == PhysicsShapeKind.Box && b.Kind == PhysicsShapeKind.Box) return BoxesOverlap(a, b, out _, out _);
            var found = new List<PhysicsContact>();
            Contacts(a, b, 0f, found);
            return found.Count > 0;
        }

        /// <summary>The deepest overlap of a with b: the unit direction moving a out, and how far.</summary>
        internal static bool Penetration(in PhysicsShape a, in PhysicsShape b, out Vector3 direction, out float distance)
        {
            direction = Vector3.zero;
            distance = 0f;
            if (a.Kind == PhysicsShapeKind.Box && b.Kind == PhysicsShapeKind.Box)
            {
                BoxAxis(a, b, out direction, out distance);
                return distance > 0f;
            }
            var found = new List<PhysicsContact>();
            Contacts(a, b, 0f, found);
            foreach (PhysicsContact contact in found)
            {
                if (-contact.Separation > distance)
                {
                    distance = -contact.Separation;
                    direction = contact.Normal;
                }
            }
            return distance > 0f;
        }

        private static bool BoxesOverlap(in PhysicsShape a, in PhysicsShape b, out Vector3 axis, out float depth)
        {
            BoxAxis(a, b, out axis, out depth);
            return depth >= 0f;
        }

        // Separating-axis test of two boxes: the axis (pointing from b to a) along which they overlap least,
        // and by how much (negative: the gap), and which it is (0-2 a's faces, 3-5 b's, then edge pairs). Face
        // axes win ties over edge-by-edge axes.
        private static int BoxAxis(in PhysicsShape a, in PhysicsShape b, out Vector3 axis, out float overlap)
        {
            int found = 0;
            axis = Vector3.up;
            overlap = float.PositiveInfinity;
            Vector3[] axesA = { a.Rotation * Vector3.right, a.Rotation * Vector3.up, a.Rotation * Vector3.forward };
            Vector3[] axesB = { b.Rotation * Vector3.right, b.Rotation * Vector3.up, b.Rotation * Vector3.forward };
            Vector3 between = a.Center - b.Center;
            var candidates = new List<Vector3>(15);
            candidates.AddRange(axesA);
            candidates.AddRange(axesB);
            foreach (Vector3 ea in axesA)
                foreach (Vector3 eb in axesB)
                    candidates.Add(Vector3.Cross(ea, eb));
            for (int i = 0; i < candidates.Count; i++)
            {
                float length = candidates[i].magnitude;
                if (length < 1e-3f) continue;
                Vector3 l = candidates[i] / length;
                float gap = Vector3.Dot(between, l);
                float o = Extent(a, l) + Extent(b, l) - Math.Abs(gap);
                if (i < 6 ? o < overlap : o < overlap - 0.01f)
                {
                    overlap = o;
                    axis = gap >= 0f ? l : -l;
                    found = i;
                }
            }
            return found;
        }

        internal static Vector3 ClosestOnSegment(Vector3 a, Vector3 b, Vector3 p)
        {
            Vector3 ab = b - a;
            float lengthSquared = Vector3.Dot(ab, ab);
            if (lengthSquared < 1e-12f) return a;
            float s = Vector3.Dot(p - a, ab) / lengthSquared;
            return a + ab * (s < 0f ? 0f : s > 1f ? 1f : s);
        }

        private static float Clamp(float v, float h)
        {
            return v < -h ? -h : v > h ? h : v;
        }

        private static float Get(Vector3 v, int axis)
        {
            return axis == 0 ? v.x : axis == 1 ? v.y : v.z;
        }

        private static Vector3 Abs(Vector3 v)
        {
            return new Vector3(Math.Abs(v.x), Math.Abs(v.y), Math.Abs(v.z));
        }
    }

    /// <summary>Scene queries over the live colliders.</summary>
    internal static class PhysicsQueries
    {
        /// <summary>Enabled colliders on active objects that have a shape, with that shape.</summary>
        internal static List<KeyValuePair<Collider, PhysicsShape>> LiveShapes()
        {
            var live = new List<KeyValuePair<Collider, PhysicsShape>>();
            foreach (Collider collider in Object.FindObjectsOfType<Collider>(false))
            {
                if (!collider.enabled || !collider.gameObject.activeInHierarchy) continue;
                Transform t = collider.transform;
                if (collider.TryGetShape(t.position, t.rotation, out PhysicsShape shape))
                    live.Add(new KeyValuePair<Collider, PhysicsShape>(collider, shape));
            }
            return live;
        }

        private static bool Accepts(Collider collider, int layerMask, QueryTriggerInteraction triggers)
        {
            if ((layerMask & (1 << collider.gameObject.layer)) == 0) return false;
            if (!collider.isTrigger) return true;
            return triggers == QueryTriggerInteraction.Collide
                || (triggers == QueryTriggerInteraction.UseGlobal && Physics.queriesHitTriggers);
        }

        internal static List<RaycastHit> Cast(Vector3 a, Vector3 b, float radius, Vector3 direction, float maxDistance,
            int layerMask, QueryTriggerInteraction triggers)
        {
            var hits = new List<RaycastHit>();
            float length = direction.magnitude;
            if (length < 1e-9f) return hits;
            Vector3 unit = direction / length;
            foreach (KeyValuePair<Collider, PhysicsShape> entry in LiveShapes())
            {
                if (!Accepts(entry.Key, layerMask, triggers)) continue;
                if (entry.Value.Sweep(a, b, radius, unit, maxDistance, out float distance, out Vector3 point, out Vector3 normal))
                {
                    hits.Add(new RaycastHit { m_Collider = entry.Key, m_Distance = distance, m_Point = point, m_Normal = normal });
                }
            }
            return hits;
        }

        internal static List<Collider> Overlap(PhysicsShape query, int layerMask, QueryTriggerInteraction triggers)
        {
            var found = new List<Collider>();
            Bounds queryBounds = query.GetBounds();
            foreach (KeyValuePair<Collider, PhysicsShape> entry in LiveShapes())
            {
                if (!Accepts(entry.Key, layerMask, triggers)) continue;
                if (!entry.Value.GetBounds().Intersects(queryBounds)) continue;
                if (PhysicsShape.Overlaps(query, entry.Value)) found.Add(entry.Key);
            }
            return found;
        }
    }
}
