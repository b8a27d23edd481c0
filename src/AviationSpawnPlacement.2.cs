using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValheimAviation;

/// <summary>
/// Helpers for bounded aircraft placement and for validating a restored aircraft pose.
///
/// Callers inject a ground-height query, so the decision can be exercised with fixed-height
/// fakes as well as with the real world.
/// </summary>
internal static class AviationSpawnPlacement
{
    /// <summary>
    /// Ordered fallback candidate offsets in meters from the anchor.
    /// Tried in order until one satisfies every placement constraint.
    /// </summary>
    internal static readonly Vector3[] FallbackOffsetsMeters = new[]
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
    /// Upper bound on collider-bottom sample points collected per terrain-sink measurement.
    /// </summary>
    internal const int MaxSinkProbePoints = 256;

    /// <summary>
    /// Result of a placement attempt, with enough detail that failures can be logged.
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
            Success = success;
            FinalPosition = finalPosition;
            FailureReason = failureReason;
            Attempts = attempts;
        }
    }

    /// <summary>
    /// Per-candidate trace entry: why a specific candidate was rejected (no ground, blocked
    /// footprint) or where it was placed.
    /// </summary>
    internal readonly struct CandidateOutcome
    {
        internal readonly Vector3 CandidateXZ;
        internal readonly bool GroundFound;
        internal readonly float MaxFootprintGroundY;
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
            CandidateXZ = candidateXZ;
            GroundFound = groundFound;
            MaxFootprintGroundY = maxFootprintGroundY;
            FootprintClear = footprintClear;
            BlockingDescription = blockingDescription;
            ResolvedPosition = resolvedPosition;
            Success = success;
        }

        public override string ToString()
        {
            return $"xz={CandidateXZ.x:F1},{CandidateXZ.z:F1} " +
                   $"groundFound={GroundFound} " +
                   $"maxFootprintGroundY={(GroundFound ? MaxFootprintGroundY.ToString("F2") : "n/a")} " +
                   $"footprintClear={FootprintClear}" +
                   (FootprintClear ? "" : " blockedBy=" + BlockingDescription) +
                   $" success={Success}";
        }
    }

    /// <summary>
    /// Ground height at a sample point; false when no ground was found there.
    /// </summary>
    internal delegate bool GroundHeightQuery(Vector3 sampleAboveXZ, out float groundY);

    /// <summary>
    /// Try to place an instantiated aircraft so its collider footprint rests on solid ground
    /// with no obstructions, within the bounded fallback ring around the requested anchor.
    /// </summary>
    /// <param name="instance">
    /// The instantiated aircraft. Caller is responsible for activating/destroying it on
    /// failure - this helper only reads its colliders and writes its position.
    /// </param>
    /// <param name="primaryCandidateXZ">
    /// World-space anchor for every fallback offset.
    /// </param>
    /// <param name="groundQuery">
    /// Ground height query at a sample point above the candidate XZ.
    /// </param>
    /// <param name="groundClearanceMeters">
    /// Gap to leave between the highest sampled ground point and the aircraft's collider bottom.
    /// </param>
    /// <param name="footprintSampleCount">
    /// 1 or less samples only the candidate point; otherwise the footprint's corners and centre.
    /// </param>
    internal static PlacementResult TryPlace(
        GameObject instance,
        Vector3 primaryCandidateXZ,
        GroundHeightQuery groundQuery,
        float groundClearanceMeters,
        int footprintSampleCount)
    {
        Collider[] ownColliders = instance.GetComponentsInChildren<Collider>(true)
            .Where(c => !c.isTrigger && c.enabled && c.gameObject.activeInHierarchy)
            .ToArray();
        if (ownColliders.Length == 0)
        {
            return new PlacementResult(false, instance.transform.position,
                                       "instance has no non-trigger colliders",
                                       Array.Empty<CandidateOutcome>());
        }

        var attempts = new List<CandidateOutcome>();
        foreach (Vector3 offset in FallbackOffsetsMeters)
        {
            Vector3 candidate = primaryCandidateXZ + offset;
            // The instance is lifted 200 m above the anchor height before its bounds are read, so
            // the footprint is measured clear of the terrain at the candidate.
            instance.transform.position = new Vector3(candidate.x, primaryCandidateXZ.y + 200f, candidate.z);
            // Collider bounds and overlap queries only see a moved transform after a sync.
            Physics.SyncTransforms();

            // Starting from the first collider's bounds, rather than an empty Bounds at the
            // origin, keeps the origin from being pulled into the footprint.
            Bounds footprint = ownColliders[0].bounds;
            foreach (Collider c in ownColliders)
            {
                footprint.Encapsulate(c.bounds);
            }

            // Samples with 2 or more use the four corners plus the centre of the footprint; the
            // count is not otherwise used.
            Vector3[] samples = footprintSampleCount <= 1
                ? new[] { new Vector3(candidate.x, 0f, candidate.z) }
                : new[]
                {
                    new Vector3(footprint.min.x, 0f, footprint.min.z),
                    new Vector3(footprint.min.x, 0f, footprint.max.z),
                    new Vector3(footprint.max.x, 0f, footprint.min.z),
                    new Vector3(footprint.max.x, 0f, footprint.max.z),
                    new Vector3(footprint.center.x, 0f, footprint.center.z)
                };

            bool groundFound = false;
            float maxGroundY = float.NegativeInfinity;
            foreach (Vector3 sample in samples)
            {
                // The query is made 200 m above the anchor height, so ground up to that height can
                // be found.
                if (groundQuery(new Vector3(sample.x, candidate.y + 200f, sample.z), out float groundY))
                {
                    groundFound = true;
                    // The highest ground among the samples is used, so on a slope the aircraft
                    // rests on the highest point and no sampled point is left below ground.
                    maxGroundY = Mathf.Max(maxGroundY, groundY);
                }
            }

            if (!groundFound)
            {
                // When nothing is found, the recorded position is the lifted test pose, not a
                // placement.
                attempts.Add(new CandidateOutcome(candidate, false, 0f, false, "no solid ground found",
                                                  instance.transform.position, false));
                continue;
            }

            float targetBottomY = maxGroundY + groundClearanceMeters;
            // The whole instance is shifted so the lowest point of its bounds lands at the highest
            // ground plus the clearance; e.g. a bottom at 250, ground at 40 and clearance 0.2
            // gives a move of -209.8.
            instance.transform.position += Vector3.up * (targetBottomY - footprint.min.y);
            Physics.SyncTransforms();

            if (!IsFootprintClear(instance, ownColliders, out string blocking))
            {
                attempts.Add(new CandidateOutcome(candidate, true, maxGroundY, false, blocking,
                                                  instance.transform.position, false));
                continue;
            }

            attempts.Add(new CandidateOutcome(candidate, true, maxGroundY, true, null,
                                              instance.transform.position, true));
            return new PlacementResult(true, instance.transform.position, null, attempts);
        }

        // On failure the instance is left at the last tested pose, which may be lifted or resting
        // on ground; the caller decides what to do with it.
        return new PlacementResult(false, instance.transform.position,
                                   "no suitable placement found within the bounded fallback ring - every candidate was either off solid ground or obstructed",
                                   attempts);
    }

    /// <summary>
    /// How far the instance's lowest collider points lie below sampled ground (negative while
    /// floating). Returns NaN when no sample point found ground.
    /// </summary>
    internal static float MeasureTerrainSink(
        GameObject instance,
        GroundHeightQuery groundQuery,
        int maxPoints,
        out int groundPoints,
        out Vector3 worstPoint)
    {
        groundPoints = 0;
        worstPoint = instance.transform.position;
        // A single collider can add up to 4 points after the cap check, so the list may end up
        // slightly above maxPoints.
        var points = new List<Vector3>(maxPoints);

        foreach (Collider c in instance.GetComponentsInChildren<Collider>(true))
        {
            if (c.isTrigger || !c.enabled) continue;
            Transform t = c.transform;
            Vector3 s = t.lossyScale;
            // Using the largest absolute axis scale gives the biggest extent, so a non-uniformly
            // scaled sphere or capsule is treated as its widest reach.
            float scale = Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z)));
            if (c is BoxCollider bc)
            {
                Vector3 half = bc.size * 0.5f;
                var corners = new Vector3[8];
                for (int i = 0; i < 8; i++)
                {
                    corners[i] = t.TransformPoint(bc.center + new Vector3(
                        (i & 1) == 0 ? -half.x : half.x,
                        (i & 2) == 0 ? -half.y : half.y,
                        (i & 4) == 0 ? -half.z : half.z));
                }
                // The four lowest corners.
                Array.Sort(corners, (a, b) => a.y.CompareTo(b.y));
                for (int i = 0; i < 4; i++)
                {
                    points.Add(corners[i]);
                }
            }
            else if (c is SphereCollider sc)
            {
                points.Add(t.TransformPoint(sc.center) + Vector3.down * (sc.radius * scale));
            }
            else if (c is CapsuleCollider cc)
            {
                Vector3 axis = cc.direction == 0 ? Vector3.right
                             : cc.direction == 1 ? Vector3.up : Vector3.forward;
                // Half the height minus the radius is the distance from the capsule's centre to
                // each end sphere's centre, clamped to 0 for a capsule that is all sphere.
                float seg = Mathf.Max(0f, cc.height * 0.5f - cc.radius);
                foreach (float sign in new[] { -1f, 1f })
                {
                    // The height offset is in local units, taken through TransformPoint, while the
                    // radius is applied in world units using the largest scale.
                    points.Add(t.TransformPoint(cc.center + axis * (seg * sign)) + Vector3.down * (cc.radius * scale));
                }
            }
            else
            {
                // Other collider types fall back to the bottom centre of their world bounds.
                Bounds bounds = c.bounds;
                points.Add(new Vector3(bounds.center.x, bounds.min.y, bounds.center.z));
            }

            if (points.Count >= maxPoints) break;
        }

        float worst = float.NegativeInfinity;
        foreach (Vector3 p in points)
        {
            if (groundQuery(p, out float groundY))
            {
                groundPoints++;
                // The sink is positive when the point is below ground; e.g. ground at 10.0 and a
                // point at 9.7 gives 0.3.
                float sink = groundY - p.y;
                if (sink > worst)
                {
                    worst = sink;
                    worstPoint = p;
                }
            }
        }
        // NaN tells the caller no point had ground, as opposed to a real depth.
        return groundPoints != 0 ? worst : float.NaN;
    }

    /// <summary>
    /// Evaluate a restored or freshly computed aircraft pose against this machine's loaded
    /// world. Rejects a pose that sinks more than <paramref name="maxTerrainSinkMeters"/> into
    /// the ground or penetrates other geometry by more than <paramref name="maxPenetrationMeters"/>.
    /// </summary>
    internal static bool IsRestorePoseValid(
        GameObject instance,
        GroundHeightQuery groundQuery,
        float maxTerrainSinkMeters,
        float maxPenetrationMeters,
        out string reason)
    {
        return IsRestorePoseValid(instance, groundQuery, maxTerrainSinkMeters,
                                  maxPenetrationMeters, out reason, out _);
    }

    /// <summary>
    /// As above, but also reports the terrain sink of the pose - how far its lowest collider
    /// point lies below solid ground (negative while floating, NaN when not measured).
    /// </summary>
    internal static bool IsRestorePoseValid(
        GameObject instance,
        GroundHeightQuery groundQuery,
        float maxTerrainSinkMeters,
        float maxPenetrationMeters,
        out string reason,
        out float terrainSink)
    {
        return IsRestorePoseValid(instance, groundQuery, maxTerrainSinkMeters,
                                  maxPenetrationMeters, out reason, out terrainSink, null);
    }

    /// <summary>
    /// As above, with one additional, stricter obstruction test against colliders for which
    /// <paramref name="strictObstacle"/> returns true (null disables it): the aircraft's
    /// colliders, shrunk by <paramref name="maxPenetrationMeters"/>, must not touch any of them.
    /// </summary>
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
        // The pose may have just been written, so transforms are synced before any bounds or
        // overlap query reads them.
        Physics.SyncTransforms();

        var own = new List<Collider>();
        foreach (Collider c in instance.GetComponentsInChildren<Collider>(true))
        {
            if (c.isTrigger || !c.enabled) continue;
            own.Add(c);
        }
        if (own.Count == 0)
        {
            reason = "no colliders";
            return false;
        }

        // Signed depth below sampled ground for the instance's lowest collider points.
        if (groundQuery != null)
        {
            terrainSink = MeasureTerrainSink(instance, groundQuery, MaxSinkProbePoints,
                                             out int groundPoints, out Vector3 worstPoint);
            if (groundPoints == 0)
            {
                reason = "no ground found under the saved pose";
                return false;
            }
            if (terrainSink > maxTerrainSinkMeters)
            {
                reason = string.Format("saved pose sits {0:F2}m into the terrain at {1} (limit {2:F2}m)",
                                       terrainSink, worstPoint, maxTerrainSinkMeters);
                return false;
            }
        }

        Transform selfRoot = instance.transform;

        foreach (Collider mc in own)
        {
            Bounds myBounds = mc.bounds;
            Collider[] hits = Physics.OverlapBox(myBounds.center, myBounds.extents,
                                                 Quaternion.identity, PlacementMask,
                                                 QueryTriggerInteraction.Ignore);
            foreach (Collider oc in hits)
            {
                // Colliders under the same root transform are the aircraft's own.
                if (oc.transform.root == selfRoot || oc.isTrigger || IsWaterQueryVolume(oc))
                {
                    continue;
                }
                // OverlapBox over world bounds only finds candidates; ComputePenetration gives the
                // real depth, so shallow contacts within the limit pass.
                if (Physics.ComputePenetration(
                        mc, mc.transform.position, mc.transform.rotation,
                        oc, oc.transform.position, oc.transform.rotation, out _, out float d) &&
                    d > maxPenetrationMeters)
                {
                    reason = string.Format("overlaps '{0}' by {1:F2}m (limit {2:F2}m)",
                                           oc.name, d, maxPenetrationMeters);
                    return false;
                }
            }
        }

        if (strictObstacle != null && StrictObstruction(own, selfRoot, maxPenetrationMeters,
                                                        strictObstacle, out string blocker))
        {
            reason = string.Format("'{0}' cuts into the aircraft by more than {1:F2}m",
                                   blocker, maxPenetrationMeters);
            return false;
        }
        return true;
    }

    /// <summary>
    /// Every layer except "effect".
    /// </summary>
    private static int PlacementMask => ~LayerMask.GetMask("effect");

    /// <summary>
    /// Water volumes are not obstructions: matched by component as well as by the
    /// Water and WaterVolume layers.
    /// </summary>
    private static bool IsWaterQueryVolume(Collider collider)
    {
        return collider.GetComponent<WaterVolume>() != null ||
               collider.gameObject.layer == LayerMask.NameToLayer("WaterVolume") ||
               collider.gameObject.layer == LayerMask.NameToLayer("Water");
    }

    /// <summary>
    /// True when any own collider, shrunk by <paramref name="margin"/>, touches a static,
    /// non-trigger, non-water collider of another root for which
    /// <paramref name="strictObstacle"/> returns true.
    /// </summary>
    private static bool StrictObstruction(List<Collider> own, Transform selfRoot, float margin, Func<Collider, bool> strictObstacle, out string blocker)
    {
        blocker = null;
        foreach (Collider mc in own)
        {
            Transform t = mc.transform;
            Vector3 s = t.lossyScale;
            Collider[] hits;
            if (mc is BoxCollider bc)
            {
                Vector3 half = bc.size * 0.5f;
                Vector3 scaled = Vector3.Scale(half, new Vector3(
                    Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z)));
                // Shrink no more than 40% of the smallest face so a tiny prefab cannot be
                // measured on its own outline.
                float k = Mathf.Min(margin, 0.4f * Mathf.Min(scaled.x, Mathf.Min(scaled.y, scaled.z)));
                // A box whose shrink would be 5 mm or less is skipped rather than tested at almost
                // its full size.
                if (k <= 0.005f) continue;
                Vector3 ext = scaled - Vector3.one * k;
                // A layer mask of -1 checks every layer, unlike the placement mask used elsewhere.
                hits = Physics.OverlapBox(t.TransformPoint(bc.center), ext, t.rotation,
                                          -1, QueryTriggerInteraction.Ignore);
            }
            else if (mc is SphereCollider sc)
            {
                // The sphere or capsule radius is shrunk by the full margin with no 40% cap, and
                // is skipped once 2 cm or less remains.
                float r = sc.radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z))) - margin;
                if (r <= 0.02f) continue;
                hits = Physics.OverlapSphere(t.TransformPoint(sc.center), r,
                                             -1, QueryTriggerInteraction.Ignore);
            }
            else if (mc is CapsuleCollider cc)
            {
                float scale = Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z)));
                float r = cc.radius * scale - margin;
                if (r <= 0.02f) continue;
                Vector3 axis = cc.direction == 0 ? Vector3.right
                             : cc.direction == 1 ? Vector3.up : Vector3.forward;
                float seg = Mathf.Max(0, cc.height * 0.5f - cc.radius);
                hits = Physics.OverlapCapsule(t.TransformPoint(cc.center - axis * seg),
                                              t.TransformPoint(cc.center + axis * seg), r,
                                              -1, QueryTriggerInteraction.Ignore);
            }
            else
            {
                continue;
            }

            foreach (Collider oc in hits)
            {
                // Colliders with a rigidbody are skipped, so only static geometry can be a strict
                // obstruction.
                if (oc == null || oc.isTrigger || oc.attachedRigidbody != null) continue;
                if (oc.transform.root == selfRoot) continue; // own colliders
                if (IsWaterQueryVolume(oc)) continue;
                if (!strictObstacle.Invoke(oc)) continue;
                blocker = oc.name;
                return true;
            }
        }
        return false;
    }

    private static bool IsFootprintClear(GameObject instance, Collider[] ownColliders, out string blockingDescription)
    {
        blockingDescription = null;
        Transform instanceRoot = instance.transform;
        // OverlapBox over each own collider's bounds, excluding the instance itself; any other
        // collider is a blocker.
        foreach (Collider own in ownColliders)
        {
            Bounds ownBounds = own.bounds;
            Collider[] overlaps = Physics.OverlapBox(ownBounds.center, ownBounds.extents,
                                                     Quaternion.identity, PlacementMask,
                                                     QueryTriggerInteraction.Ignore);
            foreach (Collider other in overlaps)
            {
                // Triggers are already excluded by the query; anything under another root blocks,
                // including water volumes, unlike the restore check.
                if (other.transform.root == instanceRoot) continue;
                blockingDescription = other.name + " (layer " + LayerMask.LayerToName(other.gameObject.layer) + ")";
                return false;
            }
        }
        return true;
    }
}
