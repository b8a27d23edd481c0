using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValheimAviation
{
    /// <summary>
    /// Pure helpers behind spawning an aircraft on the ground.
    /// </summary>
    internal static class AviationSpawnPlacement
    {
        /// <summary>
        /// Finds terrain under a point.  The returned height is later lined up with the bottom
        /// of the aircraft's collider bounds rather than with the root's Y origin.
        /// </summary>
        internal delegate bool GroundHeightQuery(Vector3 sampleAboveXZ, out float groundY);

        /// <summary>
        /// Fallback candidates tried in order around the aimed spot: the spot itself, then the
        /// four axis offsets, then the four diagonals.
        /// </summary>
        internal static readonly Vector3[] FallbackOffsetsMeters =
        {
            Vector3.zero,
            new Vector3(3f, 0f, 0f),
            new Vector3(-3f, 0f, 0f),
            new Vector3(0f, 0f, 3f),
            new Vector3(0f, 0f, -3f),
            new Vector3(3f, 0f, 3f),
            new Vector3(-3f, 0f, 3f),
            new Vector3(3f, 0f, -3f),
            new Vector3(-3f, 0f, -3f)
        };

        /// <summary>
        /// Record of one candidate attempt, kept for diagnostics.
        /// </summary>
        internal readonly struct CandidateOutcome
        {
            internal readonly Vector3 CandidateXZ;
            internal readonly bool GroundFound;
            /// <summary>Highest ground contact found across the footprint (when <see cref="GroundFound"/>).</summary>
            internal readonly float MaxFootprintGroundY;
            /// <summary>Set only after lifting the instance to the clamped height and running the footprint-clear check.</summary>
            internal readonly bool FootprintClear;
            internal readonly string BlockingDescription;
            internal readonly Vector3 ResolvedPosition;
            internal readonly bool Success;

            internal CandidateOutcome(
                Vector3 candidateXZ,
                bool groundFound,
                float maxFootprintGroundY,
                bool footprintClear,
                string blockingDescription,
                Vector3 resolvedPosition,
                bool success)
            {
                this.CandidateXZ = candidateXZ;
                this.GroundFound = groundFound;
                this.MaxFootprintGroundY = maxFootprintGroundY;
                this.FootprintClear = footprintClear;
                this.BlockingDescription = blockingDescription;
                this.ResolvedPosition = resolvedPosition;
                this.Success = success;
            }

            /// <summary>
            /// One-line summary for logs. The blocker is shown only when the footprint was not
            /// clear.
            /// </summary>
            public override string ToString()
            {
                string ground = this.GroundFound
                    ? this.MaxFootprintGroundY.ToString("F2")
                    : "n/a";
                string clear = this.FootprintClear
                    ? ""
                    : " blockedBy=" + this.BlockingDescription;
                return string.Format(
                    "xz={0:F1},{1:F1} groundFound={2} maxFootprintGroundY={3} ",
                    this.CandidateXZ.x,
                    this.CandidateXZ.z,
                    this.GroundFound,
                    ground) + string.Format(
                    "footprintClear={0}{1} success={2}",
                    this.FootprintClear,
                    clear,
                    this.Success);
            }
        }

        /// <summary>
        /// Outcome of a whole placement call. FailureReason is null on success, and Attempts is
        /// empty when the instance had no solid colliders.
        /// </summary>
        internal readonly struct PlacementResult
        {
            internal readonly bool Success;
            internal readonly Vector3 FinalPosition;
            internal readonly string FailureReason;
            internal readonly IReadOnlyList<CandidateOutcome> Attempts;

            internal PlacementResult(
                bool success,
                Vector3 finalPosition,
                string failureReason,
                IReadOnlyList<CandidateOutcome> attempts)
            {
                this.Success = success;
                this.FinalPosition = finalPosition;
                this.FailureReason = failureReason;
                this.Attempts = attempts;
            }
        }

        /// <summary>
        /// Places one instantiated aircraft on the ground, trying the aimed spot first and then
        /// each fallback offset in turn.
        ///
        /// Contract:
        ///  - The collider footprint bottom is lifted to
        ///    <c>max(footprint ground) + groundClearanceMeters</c>.
        ///  - The footprint-clear check ignores the instance's own transform root, the
        ///    <c>effect</c> layer and the <c>ghost</c> layer.
        /// </summary>
        internal static PlacementResult TryPlace(
            GameObject instance,
            Vector3 primaryCandidateXZ,
            GroundHeightQuery groundQuery,
            float groundClearanceMeters,
            int footprintSampleCount)
        {
            return TryPlaceCore(
                instance,
                primaryCandidateXZ,
                groundQuery,
                groundClearanceMeters,
                footprintSampleCount,
                primaryOnly: false);
        }

        /// <summary>
        /// Spawn variant that tries ONLY the aimed spot: no fallback-offset search, so one
        /// call makes one attempt, and a rejected spot reports a reason instead of silently
        /// trying somewhere else.
        /// </summary>
        internal static PlacementResult TryPlaceAtCandidate(
            GameObject instance,
            Vector3 primaryCandidateXZ,
            GroundHeightQuery groundQuery,
            float groundClearanceMeters,
            int footprintSampleCount)
        {
            return TryPlaceCore(
                instance,
                primaryCandidateXZ,
                groundQuery,
                groundClearanceMeters,
                footprintSampleCount,
                primaryOnly: true);
        }

        /// <summary>
        /// Moves the instance during the search. Each candidate is parked, measured and lifted from
        /// scratch, so attempts do not depend on one another.
        /// </summary>
        private static PlacementResult TryPlaceCore(
            GameObject instance,
            Vector3 primaryCandidateXZ,
            GroundHeightQuery groundQuery,
            float groundClearanceMeters,
            int footprintSampleCount,
            bool primaryOnly)
        {
            // Triggers, disabled colliders and colliders on inactive children are dropped: they
            // have no physical extent to rest on ground, and their empty bounds sit at the origin.
            Collider[] ownColliders = instance.GetComponentsInChildren<Collider>(true)
                .Where(c => !c.isTrigger && c.enabled && c.gameObject.activeInHierarchy)
                .ToArray();
            // Without solid colliders there is no footprint to measure. The instance is left where
            // it is and no attempt is recorded.
            if (ownColliders.Length == 0)
            {
                return new PlacementResult(
                    false,
                    instance.transform.position,
                    "instance has no non-trigger colliders",
                    Array.Empty<CandidateOutcome>());
            }

            // Every tried candidate is recorded in order, failed or not, so a caller can log why
            // each was rejected.
            var attempts = new List<CandidateOutcome>();
            int candidatesToTry = primaryOnly ? 1 : FallbackOffsetsMeters.Length;
            for (int ci = 0; ci < candidatesToTry; ci++)
            {
                // Index 0 is the zero offset, so the first attempt is always the aimed spot
                // itself.
                Vector3 offset = FallbackOffsetsMeters[ci];
                Vector3 candidateXZ = primaryCandidateXZ + offset;

                // Park the root well above the intended surface so the collider bounds do not
                // depend on the previous pose.
                instance.transform.position = new Vector3(
                    candidateXZ.x,
                    primaryCandidateXZ.y + 200f,
                    candidateXZ.z);
                // Collider bounds follow the new transform only after a sync. Without it the
                // footprint below would reflect the previous pose.
                Physics.SyncTransforms();

                // Footprint = union AABB of every non-trigger collider's world bounds.
                Bounds footprint = ownColliders[0].bounds;
                foreach (Collider c in ownColliders)
                {
                    footprint.Encapsulate(c.bounds);
                }

                // A count of 1 or less gives one sample at the candidate's XZ. Any larger count
                // gives the same five points: the four footprint corners and the centre.
                Vector3[] samples = footprintSampleCount <= 1
                    ? new[] { new Vector3(candidateXZ.x, 0f, candidateXZ.z) }
                    : new[]
                    {
                        new Vector3(footprint.min.x, 0f, footprint.min.z),
                        new Vector3(footprint.min.x, 0f, footprint.max.z),
                        new Vector3(footprint.max.x, 0f, footprint.min.z),
                        new Vector3(footprint.max.x, 0f, footprint.max.z),
                        new Vector3(footprint.center.x, 0f, footprint.center.z)
                    };

                bool anyGroundFound = false;
                // Only the highest hit counts, so on a slope the whole footprint clears the
                // tallest ground under it.
                float maxGroundY = float.NegativeInfinity;
                foreach (Vector3 sample in samples)
                {
                    // Single-spot placement probes from the candidate's own height, so ground
                    // above that height is not found. The fallback search probes from 200 m
                    // higher.
                    float probeHeight = primaryOnly
                        ? candidateXZ.y
                        : candidateXZ.y + 200f;
                    if (groundQuery(
                            new Vector3(sample.x, probeHeight, sample.z),
                            out float sampleGroundY))
                    {
                        anyGroundFound = true;
                        maxGroundY = Mathf.Max(maxGroundY, sampleGroundY);
                    }
                }

                // The instance still sits at the parked height here, and that is the position
                // recorded for this attempt.
                if (!anyGroundFound)
                {
                    attempts.Add(new CandidateOutcome(
                        candidateXZ,
                        groundFound: false,
                        maxFootprintGroundY: 0f,
                        footprintClear: false,
                        blockingDescription: "no solid ground found",
                        resolvedPosition: instance.transform.position,
                        success: false));
                    continue;
                }

                // Lift the root so the footprint bottom sits at the highest ground plus the
                // requested clearance.
                float clampedY = maxGroundY + groundClearanceMeters;
                // The root moves by the gap between the parked footprint bottom and the target
                // height. With max ground 10, clearance 0.1 and a parked footprint bottom of
                // 205.3, the root moves down 195.2 m. The footprint was measured at the parked
                // pose, so no other move may come between.
                instance.transform.position += Vector3.up * (clampedY - footprint.min.y);
                Physics.SyncTransforms();

                // Overlaps are checked after the lift, since they depend on the final height.
                if (!IsFootprintClear(instance, ownColliders, out string blockingDescription))
                {
                    attempts.Add(new CandidateOutcome(
                        candidateXZ,
                        groundFound: true,
                        maxFootprintGroundY: maxGroundY,
                        footprintClear: false,
                        blockingDescription: blockingDescription,
                        resolvedPosition: instance.transform.position,
                        success: false));
                    continue;
                }

                attempts.Add(new CandidateOutcome(
                    candidateXZ,
                    groundFound: true,
                    maxFootprintGroundY: maxGroundY,
                    footprintClear: true,
                    blockingDescription: null,
                    resolvedPosition: instance.transform.position,
                    success: true));

                // The first clear candidate wins and later offsets are not tried.
                return new PlacementResult(
                    true,
                    instance.transform.position,
                    null,
                    attempts);
            }

            // The instance stays wherever the last attempt left it, and that is reported as the
            // final position.
            return new PlacementResult(
                false,
                instance.transform.position,
                primaryOnly
                    ? "the aimed position is either off solid ground or obstructed"
                    : "no suitable placement found within the bounded fallback ring - "
                        + "every candidate was either off solid ground or obstructed",
                attempts);
        }

        /// <summary>Layers ignored when asking "is something else here?" because they belong to visual effects.</summary>
        private static int PlacementMask => ~LayerMask.GetMask("effect");

        /// <summary>
        /// NameToLayer returns -1 when no layer has that name, and then no collider is skipped as
        /// ghost.
        /// </summary>
        private static readonly int GhostLayer = LayerMask.NameToLayer("ghost");

        /// <summary>
        /// How many collider sample points a terrain-sink measurement uses at most.
        /// </summary>
        internal const int MaxSinkProbePoints = 256;

        /// <summary>
        /// How far the aircraft's lowest collider sample point lies below the ground under it.
        /// Boxes contribute their four lowest corners, spheres and capsules their downward
        /// surface points, other colliders the bottom centre of their world bounds.
        /// Returns NaN when no sample point found ground.
        /// </summary>
        internal static float MeasureTerrainSink(
            GameObject instance,
            GroundHeightQuery groundQuery,
            int maxPoints,
            out int groundPoints,
            out Vector3 worstPoint)
        {
            groundPoints = 0;
            // This is reported as the worst point when no sample finds ground.
            worstPoint = instance.transform.position;

            // Solid, enabled colliders only, mirroring the overlap tests: a disabled collider or
            // a trigger has no physical footprint to sink.
            var samples = new List<Vector3>(maxPoints);
            foreach (Collider collider in instance.GetComponentsInChildren<Collider>(true))
            {
                if (collider.isTrigger || !collider.enabled)
                {
                    continue;
                }

                Transform t = collider.transform;
                Vector3 s = t.lossyScale;
                // Only the largest axis can stand in for a sphere/capsule's world radius under a
                // non-uniform lossy scale.
                float maxScale = Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z)));

                if (collider is BoxCollider box)
                {
                    Vector3 half = box.size * 0.5f;
                    var corners = new Vector3[8];
                    for (int i = 0; i < 8; i++)
                    {
                        // Bits 0, 1 and 2 of i pick the sign on x, y and z, giving each of the
                        // eight corners once.
                        corners[i] = t.TransformPoint(box.center + new Vector3(
                            (i & 1) == 0 ? -half.x : half.x,
                            (i & 2) == 0 ? -half.y : half.y,
                            (i & 4) == 0 ? -half.z : half.z));
                    }

                    // Sorting by world height keeps the four lowest corners whatever the box's
                    // rotation.
                    Array.Sort(corners, (a, b) => a.y.CompareTo(b.y));
                    for (int i = 0; i < 4; i++)
                    {
                        samples.Add(corners[i]);
                    }
                }
                else if (collider is SphereCollider sphere)
                {
                    // The surface point facing straight down.
                    samples.Add(t.TransformPoint(sphere.center) + Vector3.down * (sphere.radius * maxScale));
                }
                else if (collider is CapsuleCollider capsule)
                {
                    // The two ends of the axis, each pushed down by the cap radius.
                    Vector3 axis = capsule.direction == 0 ? Vector3.right :
                        capsule.direction == 1 ? Vector3.up : Vector3.forward;
                    // Half the straight part between the cap centres, in local units: height 2 and
                    // radius 0.5 give 0.5. A capsule no taller than its diameter collapses to its
                    // centre.
                    float segment = Mathf.Max(0f, (capsule.height * 0.5f) - capsule.radius);
                    foreach (float signed in new[] { -1f, 1f })
                    {
                        Vector3 end = capsule.center + axis * (segment * signed);
                        // TransformPoint applies the full scale to the ends, while the radius uses
                        // the largest axis.
                        samples.Add(t.TransformPoint(end) + Vector3.down * (capsule.radius * maxScale));
                    }
                }
                else
                {
                    // A MeshCollider or anything else with no closed-form shape to read: its
                    // world AABB bottom stands in for its underside.
                    Bounds b = collider.bounds;
                    samples.Add(new Vector3(b.center.x, b.min.y, b.center.z));
                }

                // Checked once per collider, after that collider's points are added.
                if (samples.Count >= maxPoints)
                {
                    break;
                }
            }

            // Starts below any real value so the first sample that finds ground becomes the worst.
            float worstMeasuredSink = float.NegativeInfinity;
            foreach (Vector3 sample in samples)
            {
                float groundY;
                if (!groundQuery(sample, out groundY))
                {
                    continue;
                }

                groundPoints++;
                // Positive means below ground. Ground at 10 and a sample at 9.7 give a sink of 0.3
                // m, and samples above ground give negative values.
                float sink = groundY - sample.y;
                if (sink > worstMeasuredSink)
                {
                    worstMeasuredSink = sink;
                    worstPoint = sample;
                }
            }

            // NaN rather than a number lets callers tell "no ground" apart from "above ground".
            return groundPoints > 0 ? worstMeasuredSink : float.NaN;
        }

        /// <summary>
        /// Whether a saved position is one this aircraft can rest at - and, when it is not, why.
        ///
        /// Checked in order:
        /// 1. the aircraft has solid, enabled colliders;
        /// 2. when a ground query is given, ground is found under the collider samples and the
        ///    deepest sample does not sink further than <paramref name="maxTerrainSinkMeters"/>;
        /// 3. no collider penetrates another object (outside the aircraft, triggers and water
        ///    volumes) by more than <paramref name="maxPenetrationMeters"/>;
        /// 4. when <paramref name="strictObstacle"/> is given, no matching static obstacle cuts
        ///    into a shrunk copy of any collider.
        ///
        /// <paramref name="terrainSink"/> is NaN when no ground query ran or no ground was found.
        /// </summary>
        internal static bool IsRestorePoseValid(
            GameObject instance,
            GroundHeightQuery groundQuery,
            float maxTerrainSinkMeters,
            float maxPenetrationMeters,
            out string reason)
        {
            // Shorthand that discards the sink value.
            return IsRestorePoseValid(instance, groundQuery, maxTerrainSinkMeters, maxPenetrationMeters,
                out reason, out _);
        }

        internal static bool IsRestorePoseValid(
            GameObject instance,
            GroundHeightQuery groundQuery,
            float maxTerrainSinkMeters,
            float maxPenetrationMeters,
            out string reason,
            out float terrainSink)
        {
            // Shorthand without the strict-obstacle pass.
            return IsRestorePoseValid(instance, groundQuery, maxTerrainSinkMeters, maxPenetrationMeters,
                out reason, out terrainSink, strictObstacle: null);
        }

        internal static bool IsRestorePoseValid(
            GameObject instance,
            GroundHeightQuery groundQuery,
            float maxTerrainSinkMeters,
            float maxPenetrationMeters,
            out string reason,
            out float terrainSink,
            Func<Collider, bool> strictObstacle)
        {
            reason = null;
            terrainSink = float.NaN;

            // Every collider in the tree, not just the root's own.
            Physics.SyncTransforms();
            var own = new List<Collider>();
            foreach (Collider collider in instance.GetComponentsInChildren<Collider>(true))
            {
                if (!collider.isTrigger && collider.enabled)
                {
                    own.Add(collider);
                }
            }

            if (own.Count == 0)
            {
                reason = "no colliders";
                return false;
            }

            if (groundQuery != null)
            {
                // Replaces the NaN set above only when a ground query was supplied.
                terrainSink = MeasureTerrainSink(instance, groundQuery, MaxSinkProbePoints,
                    out int groundPoints, out Vector3 lowestPoint);
                if (groundPoints == 0)
                {
                    reason = "no ground found under the saved pose";
                    return false;
                }

                // groundPoints above 0 guarantees a real number here. A sink at or below the limit
                // passes, so a pose resting slightly into terrain is accepted.
                if (terrainSink > maxTerrainSinkMeters)
                {
                    reason = string.Format(
                        "saved pose sits {0:F2}m into the terrain at {1} (limit {2:F2}m)",
                        terrainSink,
                        lowestPoint,
                        maxTerrainSinkMeters);
                    return false;
                }
            }

            Transform selfRoot = instance.transform;
            foreach (Collider collider in own)
            {
                Bounds bounds = collider.bounds;
                // The world AABB at identity rotation only gathers candidates. ComputePenetration
                // below measures the real depth between the two shapes.
                Collider[] overlaps = Physics.OverlapBox(
                    bounds.center,
                    bounds.extents,
                    Quaternion.identity,
                    PlacementMask,
                    QueryTriggerInteraction.Ignore);

                foreach (Collider other in overlaps)
                {
                    // Own colliders, triggers and water volumes never block. Unlike the spawn
                    // check, ghost-layer colliders are not skipped here.
                    if (other.transform.root == selfRoot || other.isTrigger || IsWaterQueryVolume(other))
                    {
                        continue;
                    }

                    // ComputePenetration returns false when the shapes do not touch. Penetration
                    // up to the limit is tolerated.
                    if (Physics.ComputePenetration(
                            collider,
                            collider.transform.position,
                            collider.transform.rotation,
                            other,
                            other.transform.position,
                            other.transform.rotation,
                            out _,
                            out float penetration)
                        && penetration > maxPenetrationMeters)
                    {
                        reason = string.Format(
                            "overlaps '{0}' by {1:F2}m (limit {2:F2}m)",
                            other.name,
                            penetration,
                            maxPenetrationMeters);
                        return false;
                    }
                }
            }

            // This runs only after the looser penetration test has passed, and only when a filter
            // is supplied.
            if (strictObstacle != null
                && StrictObstruction(own, selfRoot, maxPenetrationMeters, strictObstacle, out string blocker))
            {
                reason = string.Format(
                    "'{0}' cuts into the aircraft by more than {1:F2}m",
                    blocker,
                    maxPenetrationMeters);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Layers are looked up by name on each call. A missing name gives -1, which matches no
        /// object's layer.
        /// </summary>
        private static bool IsWaterQueryVolume(Collider collider)
        {
            // Water volumes only answer water queries; overlapping them is not an obstruction.
            return collider.GetComponent<WaterVolume>() != null
                || collider.gameObject.layer == LayerMask.NameToLayer("WaterVolume")
                || collider.gameObject.layer == LayerMask.NameToLayer("Water");
        }

        /// <summary>
        /// Overlap test against a copy of each collider shrunk by <paramref name="margin"/>.
        /// Boxes are inset by at most 40% of their smallest world half-extent and skipped when
        /// that inset is negligible; spheres and capsules lose the margin from their world
        /// radius and are skipped when too little remains.  Other collider shapes are skipped.
        /// Triggers, rigidbody-attached colliders, the aircraft itself and water volumes never
        /// count as obstacles.
        /// </summary>
        private static bool StrictObstruction(
            List<Collider> own,
            Transform selfRoot,
            float margin,
            Func<Collider, bool> strictObstacle,
            out string blocker)
        {
            blocker = null;
            foreach (Collider collider in own)
            {
                Transform t = collider.transform;
                Vector3 s = t.lossyScale;
                Collider[] hits;

                if (collider is BoxCollider box)
                {
                    // Local half size times absolute scale gives world half extents, used with the
                    // collider's own rotation.
                    Vector3 half = Vector3.Scale(box.size * 0.5f, new Vector3(
                        Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z)));
                    // The inset is capped at 40% of the smallest half-extent so thin boxes keep
                    // some volume. Half extents 1, 0.5 and 0.2 with margin 0.1 give min(0.1, 0.08)
                    // = 0.08.
                    float inset = Mathf.Min(margin, 0.4f * Mathf.Min(half.x,
                        Mathf.Min(half.y, half.z)));
                    if (inset <= 0.005f)
                    {
                        continue;
                    }

                    Vector3 reduced = half - Vector3.one * inset;
                    // All layers are queried here, the effect layer included. Filtering is left to
                    // the loop below and the caller's predicate.
                    hits = Physics.OverlapBox(
                        t.TransformPoint(box.center), reduced, t.rotation, ~0,
                        QueryTriggerInteraction.Ignore);
                }
                else if (collider is SphereCollider sphere)
                {
                    float world = sphere.radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Max(
                        Mathf.Abs(s.y), Mathf.Abs(s.z)));
                    // Radius 0.5 at scale 2 gives a world radius of 1, and margin 0.1 leaves 0.9.
                    float reduced = world - margin;
                    if (reduced <= 0.02f)
                    {
                        continue;
                    }

                    hits = Physics.OverlapSphere(
                        t.TransformPoint(sphere.center), reduced, ~0,
                        QueryTriggerInteraction.Ignore);
                }
                else if (collider is CapsuleCollider capsule)
                {
                    float maxScale = Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y),
                        Mathf.Abs(s.z)));
                    float reducedRadius = capsule.radius * maxScale - margin;
                    if (reducedRadius <= 0.02f)
                    {
                        continue;
                    }

                    Vector3 axis = capsule.direction == 0 ? Vector3.right :
                        capsule.direction == 1 ? Vector3.up : Vector3.forward;
                    float segment = Mathf.Max(0f, (capsule.height * 0.5f) - capsule.radius);
                    // The endpoints are the cap centres in world space, with the shrunk radius
                    // around them.
                    hits = Physics.OverlapCapsule(
                        t.TransformPoint(capsule.center - axis * segment),
                        t.TransformPoint(capsule.center + axis * segment),
                        reducedRadius, ~0, QueryTriggerInteraction.Ignore);
                }
                else
                {
                    continue;
                }

                foreach (Collider other in hits)
                {
                    // Destroyed colliders compare equal to null under Unity's equality.
                    if (other == null)
                    {
                        continue;
                    }

                    // Only rigidbody-less geometry counts; dynamic bodies are left to ordinary
                    // moving collision.
                    if (other.isTrigger || other.attachedRigidbody != null
                        || other.transform.root == selfRoot || IsWaterQueryVolume(other))
                    {
                        continue;
                    }

                    // The first match ends the search and its name is reported.
                    if (strictObstacle(other))
                    {
                        blocker = other.name;
                        return true;
                    }
                }
            }

            return false;
        }

        private static bool IsFootprintClear(
            GameObject instance,
            Collider[] ownColliders,
            out string blockingDescription)
        {
            blockingDescription = null;
            Transform instanceRoot = instance.transform;
            foreach (Collider collider in ownColliders)
            {
                Bounds bounds = collider.bounds;
                // Each collider is tested by its world AABB, so a rotated collider is tested with
                // a box larger than its shape.
                Collider[] overlaps = Physics.OverlapBox(
                    bounds.center,
                    bounds.extents,
                    Quaternion.identity,
                    PlacementMask,
                    QueryTriggerInteraction.Ignore);

                foreach (Collider other in overlaps)
                {
                    // Colliders under the instance's own root and ghost-layer colliders do not
                    // block placement.
                    if (other.transform.root != instanceRoot
                        && other.gameObject.layer != GhostLayer)
                    {
                        // The first blocker found ends the check, and its layer name is included
                        // for logs.
                        blockingDescription = other.name + " (layer "
                            + LayerMask.LayerToName(other.gameObject.layer) + ")";
                        return false;
                    }
                }
            }

            return true;
        }
    }
}
