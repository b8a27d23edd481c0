/*
 * Works out where to place the player when they leave an aircraft: beside it, on top of it, or in
 * the water around it. The voluntary and destruction entry points share one nearest-first search
 * over generated positions. TryFindExit first rejects a craft that is moving or has no support,
 * then tries the given seat positions and a ground-snapped grid. TryFindWaterExit tries one point
 * off each side, spaced by drift. All of them use the same helpers: a capsule overlap under
 * SolidExitMask, a straight-line route ray, an upward sweep towards the water surface, and
 * downward support probes. The class keeps no state between calls; every answer comes from physics
 * queries against the current scene.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace ValheimAviation
{
    internal static class AviationExitPlacement
    {
        /// <summary>
        /// Serves as the rejection threshold in IsPredictedClearOfSweep and as the drift-to-metres
        /// factor in GetWaterExitMargin, so a 2 m/s drift adds 1.5 m of margin.
        /// </summary>
        private const float MinimumSafeClearanceSeconds = 0.75f;
        /// <summary>
        /// Caps the upward sweep; when the water surface is more than 10 m above a point, the
        /// ascent can only be reported as PartialUnverified.
        /// </summary>
        private const float AscentCheckMaxMeters = 10f;
        /// <summary>
        /// With the base and top offsets below, the fixed avatar capsule spans from 0.05 m (0.4 -
        /// 0.35) to 1.75 m (1.4 + 0.35) above the foot point.
        /// </summary>
        private const float AvatarCapsuleRadiusMeters = 0.35f;
        private const float AvatarCapsuleBaseOffsetMeters = 0.4f;
        private const float AvatarCapsuleTopOffsetMeters = 1.4f;
        /// <summary>
        /// Both route endpoints are raised by this amount, so the ray runs at about mid-body height
        /// rather than along the ground.
        /// </summary>
        private const float RouteCheckHeightMeters = 0.9f;

        /// <summary>
        /// Bitwise complement of the Water and effect layers, so every other layer counts as solid
        /// for overlaps, routes, sweeps and support probes.
        /// </summary>
        private static int SolidExitMask
        {
            get { return ~LayerMask.GetMask("Water", "effect"); }
        }

        /// <summary>
        /// NaN for the water surface means the search runs as a land search: it adds no ascent
        /// rings and runs no ascent check.
        /// </summary>
        internal static bool TryFindVoluntaryExit(Rigidbody aircraftBody, Vector3 origin, Component selfExclude, out Vector3 destination)
        {
            return FindVoluntaryExit(aircraftBody, origin, selfExclude, float.NaN, destruction: false, out destination);
        }

        /// <summary>
        /// A real surface height switches on the underwater candidate rings and the upward ascent
        /// check for every candidate.
        /// </summary>
        internal static bool TryFindVoluntaryWaterExit(Rigidbody aircraftBody, Vector3 origin, Component selfExclude, float waterSurfaceY, out Vector3 destination)
        {
            return FindVoluntaryExit(aircraftBody, origin, selfExclude, waterSurfaceY, destruction: false, out destination);
        }

        /// <summary>
        /// Destruction mode lets candidates overlap the aircraft's own hull and adds the origin
        /// itself as the last fallback.
        /// </summary>
        internal static bool TryFindDestructionExit(
            Rigidbody aircraftBody,
            Vector3 origin,
            Component selfExclude,
            float waterSurfaceY,
            out Vector3 destination,
            out bool keptCurrentPosition)
        {
            bool success = FindVoluntaryExit(aircraftBody, origin, selfExclude, waterSurfaceY, destruction: true, out destination);
            // True only when the chosen point lies within 1 mm of the origin (squared distance
            // below 1e-6), which in practice means the origin fallback won.
            keptCurrentPosition = success && (destination - origin).sqrMagnitude < 0.000001f;
            return success;
        }

        /// <summary>
        /// A collider belongs to the hull if its attached rigidbody is the aircraft body or it
        /// shares the aircraft's transform root; the result is false when either argument is null.
        /// </summary>
        private static bool IsOwnHull(Collider hit, Rigidbody aircraftBody)
        {
            return aircraftBody != null && hit != null
                && (hit.attachedRigidbody == aircraftBody || hit.transform.root == aircraftBody.transform.root);
        }

        /// <summary>
        /// Collects candidate points around the aircraft, sorts them by distance from the origin,
        /// and returns the first one whose enlarged player capsule fits, whose straight route from
        /// the origin is clear and, underwater, whose ascent is not blocked.
        /// </summary>
        private static bool FindVoluntaryExit(
            Rigidbody aircraftBody,
            Vector3 origin,
            Component selfExclude,
            float waterSurfaceY,
            bool destruction,
            out Vector3 destination)
        {
            // On failure the out value stays at the origin.
            destination = origin;
            bool underwater = !float.IsNaN(waterSurfaceY);

            // The test volume is sized from the player's own CapsuleCollider when there is one.
            // Otherwise it falls back to a radius of 0.5 and a height of 1.85.
            CapsuleCollider sourceCapsule = selfExclude != null ? selfExclude.GetComponent<CapsuleCollider>() : null;
            Vector3 scale = sourceCapsule != null ? sourceCapsule.transform.lossyScale : Vector3.one;
            // Radius scales by the larger horizontal scale axis, so a scale of (1, 1, 1.2) with a
            // radius of 0.4 gives 0.48.
            float capsuleRadius = sourceCapsule != null
                ? sourceCapsule.radius * Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.z))
                : 0.5f;
            float capsuleHeight = sourceCapsule != null
                ? sourceCapsule.height * Mathf.Abs(scale.y)
                : 1.85f;

            // Validate the same volume Valheim will occupy after adding a small
            // spawn skin, rather than the visual bounds of the whole wreck.
            const float playerSpawnSkinMeters = 0.05f;
            const float playerOverlapSafetyMeters = 0.05f;
            // Worked example with the fallback size: the radius becomes 0.55 and the height
            // becomes max(1.85 + 0.1, 1.1) = 1.95.
            capsuleRadius += playerSpawnSkinMeters;
            capsuleHeight = Mathf.Max(capsuleHeight + playerOverlapSafetyMeters * 2f, capsuleRadius * 2f);
            // Without a source capsule, the centre sits half a height above the candidate, so the
            // capsule's base rests on the candidate point.
            Vector3 localCenter = sourceCapsule != null
                ? Vector3.Scale(sourceCapsule.center, scale)
                : Vector3.up * (capsuleHeight * 0.5f);
            // Only the player's yaw is applied, so the offset centre turns with the player's
            // heading, but the tested capsule always stays upright.
            Vector3 rotatedCenterOffset = Quaternion.Euler(0f, selfExclude != null ? selfExclude.transform.eulerAngles.y : 0f, 0f) * localCenter;
            // This is the distance from the capsule centre to each end-sphere centre: 1.95 / 2 -
            // 0.55 = 0.425 for the fallback size.
            float cylinderHalfHeight = Mathf.Max(0f, capsuleHeight * 0.5f - capsuleRadius);
            // Gives how far beyond the hull bounds the side samples sit. On land this is max(0.8,
            // r + 0.3), which is 0.85 for r = 0.55. Underwater it is r + 1.25, which is 1.8.
            float samplingMarginMeters = underwater ? capsuleRadius + 1.25f : Mathf.Max(0.8f, capsuleRadius + 0.3f);

            // Only enabled, non-trigger colliders shape the bounds. With none, the search fails
            // before any physics test.
            Collider[] aircraftColliders = aircraftBody.GetComponentsInChildren<Collider>()
                .Where(c => c.enabled && !c.isTrigger).ToArray();
            if (aircraftColliders.Length == 0)
            {
                return false;
            }

            // The union is a world-axis box, so the "sides" below are world x and z sides, not the
            // aircraft's own left and right.
            Bounds bounds = aircraftColliders[0].bounds;
            foreach (Collider collider in aircraftColliders)
            {
                bounds.Encapsulate(collider.bounds);
            }

            // On land there are 3 layers × (2 sides × 4 z samples + 2 fore/aft) = 30 points plus
            // the top rescue point. Underwater adds 5 heights × (1 + 3 radii × 8) = 125 more, and
            // destruction adds the origin.
            List<Vector3> candidates = new List<Vector3>();

            // Probe multiple player-height layers beside the hull on both lateral
            // sides, including its corners, and also the compact fore/aft
            // silhouette.
            float[] verticalLayers = { 0.1f, 0.7f, AvatarCapsuleTopOffsetMeters };
            float[] lateralOffsets = { bounds.min.x - samplingMarginMeters, bounds.max.x + samplingMarginMeters };
            // The first sample keeps the player abreast of their own position by clamping the
            // origin's z into the hull's z range. The others are the hull's middle and points just
            // past each end.
            float[] zSamples =
            {
                Mathf.Clamp(origin.z, bounds.min.z, bounds.max.z),
                bounds.center.z,
                bounds.min.z - samplingMarginMeters,
                bounds.max.z + samplingMarginMeters
            };

            foreach (float verticalLayer in verticalLayers)
            {
                foreach (float side in lateralOffsets)
                {
                    foreach (float z in zSamples)
                    {
                        candidates.Add(new Vector3(side, origin.y + verticalLayer, z));
                    }
                }
                // Fore and aft points use the origin's x clamped into the hull's x range, so they
                // sit straight ahead of or behind the player.
                foreach (float side in new[] { bounds.min.z - samplingMarginMeters, bounds.max.z + samplingMarginMeters })
                {
                    candidates.Add(new Vector3(
                        Mathf.Clamp(origin.x, bounds.min.x, bounds.max.x),
                        origin.y + verticalLayer,
                        side));
                }
            }

            // A submerged and self-sheltering cockpit can be unreachable by a
            // horizontal exit from player-height layers. Only in that underwater
            // case, also try ascent candidates above and around the origin.
            if (underwater)
            {
                foreach (float height in new[] { 0.2f, 0.8f, 1.5f, 2.3f, 3.2f })
                {
                    candidates.Add(origin + Vector3.up * height);
                    foreach (float radius in new[] { 1.2f, 2f, 3f })
                    {
                        for (int i = 0; i < 8; i++)
                        {
                            // Steps of π/4 give eight 45° directions. For example, i = 2 gives
                            // 90°, which puts the point straight along +z at the given radius.
                            float angle = i * Mathf.PI * 0.25f;
                            candidates.Add(origin + new Vector3(Mathf.Cos(angle) * radius, height, Mathf.Sin(angle) * radius));
                        }
                    }
                }
            }

            // Rescue point on top of the aircraft.
            candidates.Add(new Vector3(origin.x, Mathf.Max(origin.y, bounds.max.y) + 0.5f, origin.z));
            if (destruction)
            {
                // If the remains are permanently squashed in place, retaining the
                // correctly positioned source rig is safer than denying destruction.
                candidates.Add(origin);
            }

            // The two counters and the last blocker name only feed the log lines below.
            int rejectedDestination = 0;
            int rejectedRoute = 0;
            string lastBlocker = null;
            // Candidates are tried nearest first, so the first that passes every check is the
            // closest valid exit; origin itself, when added, is kept as the last fallback.
            foreach (Vector3 candidate in candidates.OrderBy(p => destruction && p == origin ? float.MaxValue : (p - origin).sqrMagnitude))
            {
                // These are the end-sphere centres of the enlarged capsule. With the fallback size
                // they sit 0.975 ± 0.425 m above the candidate.
                Vector3 point0 = candidate + rotatedCenterOffset - Vector3.up * cylinderHalfHeight;
                Vector3 point1 = candidate + rotatedCenterOffset + Vector3.up * cylinderHalfHeight;
                // The player's own root is always ignored. The aircraft's hull blocks a
                // destination except in destruction mode, where it is skipped so that wreck pieces
                // do not block every candidate.
                Collider hit = Physics.OverlapCapsule(point0, point1, capsuleRadius, SolidExitMask, QueryTriggerInteraction.Ignore)
                    .FirstOrDefault(c => (selfExclude == null || c.transform.root != selfExclude.transform.root)
                        && (!destruction || !IsOwnHull(c, aircraftBody)));
                if (hit != null)
                {
                    rejectedDestination++;
                    lastBlocker = hit.name;
                    continue;
                }

                // The route ray ignores the aircraft's own root in both modes, so a path through
                // the hull can still pass while the destination itself must be free.
                if (!IsRouteClear(origin, candidate, selfExclude, aircraftBody, out string routeBlocker))
                {
                    rejectedRoute++;
                    lastBlocker = routeBlocker;
                    continue;
                }

                // The ascent sweep reuses the enlarged capsule's endpoints and radius. Only
                // Blocked rejects a candidate; PartialUnverified is accepted.
                if (underwater)
                {
                    if (GetAscentClearance(candidate, waterSurfaceY, selfExclude, out string ascentBlocker, point0, point1, capsuleRadius,
                        ignoreBody: destruction ? aircraftBody : null) == AscentClearance.Blocked)
                    {
                        rejectedDestination++;
                        lastBlocker = ascentBlocker ?? "aircraft overhead";
                        continue;
                    }
                }

                // Because the candidates are sorted, the first survivor is the closest valid exit.
                destination = candidate;
                Debug.Log("AVIATION_EXIT_PLACEMENT clear"
                    + $" destruction={destruction} underwater={underwater} origin={origin} selected={candidate}"
                    + $" radius={capsuleRadius:F2} height={capsuleHeight:F2}"
                    + $" rejectedDestination={rejectedDestination} rejectedRoute={rejectedRoute}");
                return true;
            }

            Debug.Log("AVIATION_EXIT_PLACEMENT blocked"
                + $" destruction={destruction} underwater={underwater} origin={origin}"
                + $" radius={capsuleRadius:F2} height={capsuleHeight:F2}"
                + $" rejectedDestination={rejectedDestination} rejectedRoute={rejectedRoute} lastBlocker={lastBlocker}");
            return false;
        }

        /// <summary>
        /// Records which stage of TryFindExit stopped the attempt. None is used only on success.
        /// </summary>
        internal enum RejectionReason
        {
            None,
            MovingOrRotating,
            NoGenuineSupport,
            NoHullColliders,
            AllCandidatesObstructedOrUngrounded,
        }

        /// <summary>
        /// Holds one trace entry per land candidate. The flags record how far the candidate got;
        /// checks that never ran are left false.
        /// </summary>
        internal readonly struct CandidateOutcome
        {
            internal readonly string Label;
            internal readonly Vector3 WorldPosition;
            internal readonly bool GroundFound;
            internal readonly float GroundY;
            internal readonly bool NearGroundLevel;
            internal readonly bool DestinationClear;
            internal readonly bool RouteClear;
            internal readonly string BlockingDescription;
            internal readonly bool Success;

            internal CandidateOutcome(string label, Vector3 worldPosition, bool groundFound, float groundY, bool nearGroundLevel, bool destinationClear, bool routeClear, string blockingDescription, bool success)
            {
                Label = label;
                WorldPosition = worldPosition;
                GroundFound = groundFound;
                GroundY = groundY;
                NearGroundLevel = nearGroundLevel;
                DestinationClear = destinationClear;
                RouteClear = routeClear;
                BlockingDescription = blockingDescription;
                Success = success;
            }

            /// <summary>
            /// The ground height and near-ground flag are printed only when ground was found, since
            /// GroundY is 0 otherwise.
            /// </summary>
            public override string ToString()
            {
                return $"{Label}: groundFound={GroundFound}"
                    + (GroundFound ? $" groundY={GroundY:F2} nearGround={NearGroundLevel}" : "")
                    + $" destinationClear={DestinationClear} routeClear={RouteClear}"
                    + (BlockingDescription != null ? $" blockedBy={BlockingDescription}" : "")
                    + $" success={Success}";
            }
        }

        /// <summary>
        /// ExitWorldPosition is Vector3.zero on failure. Candidates lists every point tried, in
        /// order, and is empty when the craft was rejected before any candidate ran.
        /// </summary>
        internal readonly struct ExitAttemptResult
        {
            internal readonly bool Success;
            internal readonly Vector3 ExitWorldPosition;
            internal readonly RejectionReason Rejection;
            internal readonly IReadOnlyList<CandidateOutcome> Candidates;

            internal ExitAttemptResult(bool success, Vector3 exitWorldPosition, RejectionReason rejection, IReadOnlyList<CandidateOutcome> candidates)
            {
                Success = success;
                ExitWorldPosition = exitWorldPosition;
                Rejection = rejection;
                Candidates = candidates;
            }
        }

        /// <summary>
        /// When the overlap or route check fails first, AscentClear is stored as Blocked even
        /// though the ascent sweep never ran.
        /// </summary>
        internal readonly struct WaterCandidateOutcome
        {
            internal readonly string Label;
            internal readonly Vector3 WorldPosition;
            internal readonly bool DestinationClear;
            internal readonly bool RouteClear;
            internal readonly AscentClearance AscentClear;
            internal readonly string BlockingDescription;
            internal readonly bool Success;

            internal WaterCandidateOutcome(
                string label,
                Vector3 worldPosition,
                bool destinationClear,
                bool routeClear,
                AscentClearance ascentClear,
                string blockingDescription,
                bool success)
            {
                Label = label;
                WorldPosition = worldPosition;
                DestinationClear = destinationClear;
                RouteClear = routeClear;
                AscentClear = ascentClear;
                BlockingDescription = blockingDescription;
                Success = success;
            }

            public override string ToString()
            {
                return $"{Label}: destinationClear={DestinationClear} routeClear={RouteClear} ascentClear={AscentClear}"
                    + (BlockingDescription != null ? $" blockedBy={BlockingDescription}" : "")
                    + $" success={Success}";
            }
        }

        /// <summary>
        /// Has no rejection reason, unlike the land result: a failure is explained only by the
        /// per-side trace.
        /// </summary>
        internal readonly struct WaterExitAttemptResult
        {
            internal readonly bool Success;
            internal readonly Vector3 ExitWorldPosition;
            internal readonly IReadOnlyList<WaterCandidateOutcome> Candidates;

            internal WaterExitAttemptResult(bool success, Vector3 exitWorldPosition, IReadOnlyList<WaterCandidateOutcome> candidates)
            {
                Success = success;
                ExitWorldPosition = exitWorldPosition;
                Candidates = candidates;
            }
        }

        /// <summary>
        /// Rejects moving/rotating or unsupported craft, then tries the authored
        /// seat candidates and finally a world-vertical grid over the aircraft's
        /// footprint. Each candidate must have ground near its height, be clear
        /// of obstructions and be reachable by an unobstructed straight line
        /// from the player's original position.
        /// </summary>
        internal static ExitAttemptResult TryFindExit(
            Rigidbody aircraftBody,
            IReadOnlyList<(string Label, Vector3 WorldPosition)> authoredCandidates,
            Vector3 originPosition,
            Component selfExclude,
            float linearSpeed,
            float angularSpeed,
            float safeSpeedThresholdMps,
            float safeAngularThresholdRadPerSec,
            float supportClearanceMeters,
            AviationSpawnPlacement.GroundHeightQuery groundQuery)
        {
            // The trace is returned on every path, including the early rejections, so callers can
            // always log it.
            List<CandidateOutcome> trace = new List<CandidateOutcome>();

            // The comparisons are inclusive, so a speed exactly at either threshold is already
            // treated as moving.
            if (linearSpeed >= safeSpeedThresholdMps || angularSpeed >= safeAngularThresholdRadPerSec)
            {
                return new ExitAttemptResult(false, Vector3.zero, RejectionReason.MovingOrRotating, trace);
            }

            // The measured clearance is discarded here; only the pass or fail result matters for
            // exiting.
            if (!HasNearbyHullSupport(aircraftBody, supportClearanceMeters, out _))
            {
                return new ExitAttemptResult(false, Vector3.zero, RejectionReason.NoGenuineSupport, trace);
            }

            // First pass: the authored spawn anchors beside this seat, preferred
            // over the generic bounds-derived grid below.
            foreach (var (label, worldPos) in authoredCandidates)
            {
                // Seat candidates run in the caller's order, and the first success ends the search
                // with that candidate's ground-adjusted position.
                CandidateOutcome outcome = TryOneCandidate(label, worldPos, originPosition, aircraftBody, selfExclude, groundQuery);
                trace.Add(outcome);
                if (outcome.Success)
                {
                    return new ExitAttemptResult(true, outcome.WorldPosition, RejectionReason.None, trace);
                }
            }

            // Fallback: bounds-derived grid points, for vessels whose authored
            // seat anchors are obstructed while another part of the hull has
            // clear ground (for example a tipped craft).
            Collider[] aircraftColliders = aircraftBody.GetComponentsInChildren<Collider>()
                .Where(c => !c.isTrigger).ToArray();
            // This rejection can only occur after every seat candidate has failed.
            if (aircraftColliders.Length == 0)
            {
                return new ExitAttemptResult(false, Vector3.zero, RejectionReason.NoHullColliders, trace);
            }

            Bounds bounds = aircraftColliders[0].bounds;
            foreach (Collider collider in aircraftColliders)
            {
                bounds.Encapsulate(collider.bounds);
            }

            const float clearanceMeters = 0.7f;

            // World-vertical grid over the aircraft's footprint as a rigid
            // direction-independent fallback. Still must pass the same
            // ground-level, capsule and straight-line-route checks.
            int gridIndex = 0;
            // Builds a 3×3 grid of 9 points, labelled 1 to 9 with z varying fastest, so index 5 is
            // the bounds centre under the hull. Each point starts at the hull's lowest y, and
            // TryOneCandidate snaps it to ground within 1.2 m.
            foreach (float xx in new[] { bounds.min.x - clearanceMeters, bounds.center.x, bounds.max.x + clearanceMeters })
            {
                foreach (float zz in new[] { bounds.min.z - clearanceMeters, bounds.center.z, bounds.max.z + clearanceMeters })
                {
                    gridIndex++;
                    Vector3 worldPos = new Vector3(xx, bounds.min.y, zz);
                    CandidateOutcome outcome = TryOneCandidate($"world-upright-grid[{gridIndex}]", worldPos, originPosition, aircraftBody, selfExclude, groundQuery);
                    trace.Add(outcome);
                    if (outcome.Success)
                    {
                        return new ExitAttemptResult(true, outcome.WorldPosition, RejectionReason.None, trace);
                    }
                }
            }

            return new ExitAttemptResult(false, Vector3.zero, RejectionReason.AllCandidatesObstructedOrUngrounded, trace);
        }

        /// <summary>
        /// Tries one point beside each of the four sides of the aircraft's
        /// bounds, pushed further out on the sides the craft is drifting
        /// towards, starting with the sides it is moving away from. Each point
        /// must be free, reachable, not blocked on the way up and not about to
        /// be swept by the moving hull.
        /// </summary>
        internal static WaterExitAttemptResult TryFindWaterExit(Rigidbody aircraftBody, Vector3 playerPosition, Component selfExclude, float waterSurfaceY)
        {
            // Bounds come from all non-trigger colliders; with none, the result is a failure with
            // an empty trace.
            List<WaterCandidateOutcome> trace = new List<WaterCandidateOutcome>();
            Collider[] aircraftColliders = aircraftBody.GetComponentsInChildren<Collider>()
                .Where(c => !c.isTrigger).ToArray();
            if (aircraftColliders.Length == 0)
            {
                return new WaterExitAttemptResult(false, Vector3.zero, trace);
            }

            Bounds bounds = aircraftColliders[0].bounds;
            foreach (Collider collider in aircraftColliders)
            {
                bounds.Encapsulate(collider.bounds);
            }

            // Only horizontal drift affects the margins and the side order; vertical velocity is
            // ignored.
            Vector2 velocityXZ = new Vector2(aircraftBody.linearVelocity.x, aircraftBody.linearVelocity.z);
            // Each side's margin uses the velocity component pointing towards that side. A +x
            // velocity of 2 m/s gives maxXMargin = 2.3 and minXMargin = 0.8.
            float minXMargin = GetWaterExitMargin(-velocityXZ.x);
            float maxXMargin = GetWaterExitMargin(velocityXZ.x);
            float minZMargin = GetWaterExitMargin(-velocityXZ.y);
            float maxZMargin = GetWaterExitMargin(velocityXZ.y);

            (float X, float Z, Vector2 Outward)[] sides =
            {
                (bounds.min.x - minXMargin, bounds.center.z, new Vector2(-1f, 0f)),
                (bounds.max.x + maxXMargin, bounds.center.z, new Vector2(1f, 0f)),
                (bounds.center.x, bounds.min.z - minZMargin, new Vector2(0f, -1f)),
                (bounds.center.x, bounds.max.z + maxZMargin, new Vector2(0f, 1f)),
            };

            // Sides are sorted by drift along their outward direction, so the side the craft moves
            // away from comes first. For a velocity of (2, 0) the order is -x, -z, +z, +x, because
            // the stable sort keeps the tied z sides in array order.
            foreach (var (x, z, outward) in sides.OrderBy(side => Vector2.Dot(velocityXZ, side.Outward)))
            {
                string label = $"water[{x:F1},{z:F1}]";
                // The candidate keeps the player's depth, plus 0.1 m, and is not snapped to ground
                // or seabed.
                Vector3 candidate = new Vector3(x, playerPosition.y + 0.1f, z);
                // Uses the fixed avatar capsule, not the player's collider. IsRealObstruction
                // excludes only the player's root, so the aircraft's own hull still blocks a
                // point.
                Collider overlapped = Physics.OverlapCapsule(
                        candidate + Vector3.up * AvatarCapsuleBaseOffsetMeters,
                        candidate + Vector3.up * AvatarCapsuleTopOffsetMeters,
                        AvatarCapsuleRadiusMeters,
                        SolidExitMask,
                        QueryTriggerInteraction.Ignore)
                    .FirstOrDefault(hit => IsRealObstruction(hit, selfExclude, aircraftBody));
                if (overlapped != null)
                {
                    trace.Add(new WaterCandidateOutcome(label, candidate, false, false, AscentClearance.Blocked,
                        overlapped.name + " (layer " + LayerMask.LayerToName(overlapped.gameObject.layer) + ")", false));
                    continue;
                }

                if (!IsRouteClear(playerPosition, candidate, selfExclude, aircraftBody, out string routeBlocker))
                {
                    trace.Add(new WaterCandidateOutcome(label, candidate, true, false, AscentClearance.Blocked, routeBlocker, false));
                    continue;
                }

                // Uses the default avatar capsule and ignores no body, so the hull overhead blocks
                // the ascent here.
                AscentClearance ascent = GetAscentClearance(candidate, waterSurfaceY, selfExclude, out string ascentBlocker);
                if (ascent == AscentClearance.Blocked)
                {
                    trace.Add(new WaterCandidateOutcome(label, candidate, true, true, ascent, ascentBlocker, false));
                    continue;
                }

                // The check runs last, so only points that passed every static test are judged
                // against the hull's predicted motion.
                if (!IsPredictedClearOfSweep(candidate, outward, x, z, bounds, aircraftBody, out string sweepBlocker))
                {
                    trace.Add(new WaterCandidateOutcome(label, candidate, true, true, ascent, sweepBlocker, false));
                    continue;
                }

                trace.Add(new WaterCandidateOutcome(label, candidate, true, true, ascent, null, true));
                return new WaterExitAttemptResult(true, candidate, trace);
            }

            return new WaterExitAttemptResult(false, Vector3.zero, trace);
        }

        /// <summary>
        /// Estimates how soon the hull edge on the candidate's side would reach
        /// the candidate, from the aircraft's linear and angular velocity at
        /// that point, and rejects it when that is sooner than
        /// <see cref="MinimumSafeClearanceSeconds"/>.
        /// </summary>
        private static bool IsPredictedClearOfSweep(Vector3 point, Vector2 outward, float candidateX, float candidateZ, Bounds bounds, Rigidbody aircraftBody, out string blockingDescription)
        {
            blockingDescription = null;
            // This is the rigid-body velocity at the candidate, linear plus ω × r from the centre
            // of mass. Rotation can therefore make a point on a non-drifting craft approach or
            // recede.
            Vector3 centerOfMass = aircraftBody.worldCenterOfMass;
            Vector3 lever = point - centerOfMass;
            Vector3 pointVelocity = aircraftBody.linearVelocity + Vector3.Cross(aircraftBody.angularVelocity, lever);
            // A positive value means the hull at that point moves outward towards the candidate;
            // 0.01 m/s or less is treated as not approaching.
            float closingSpeed = Vector2.Dot(new Vector2(pointVelocity.x, pointVelocity.z), outward.normalized);
            if (closingSpeed <= 0.01f)
            {
                return true;
            }

            // The gap is the distance from the candidate to the bounds face on its own side. For
            // pure drift v ≤ 4 m/s, the margin 0.8 + 0.75v gives 0.8/v + 0.75 seconds, which
            // always passes. At 6 m/s the capped margin of 3.8 gives 0.63 s, which fails.
            float gap = outward.x != 0f
                ? Mathf.Abs(candidateX - (outward.x > 0f ? bounds.max.x : bounds.min.x))
                : Mathf.Abs(candidateZ - (outward.y > 0f ? bounds.max.z : bounds.min.z));
            float secondsToContact = gap / closingSpeed;
            if (secondsToContact >= MinimumSafeClearanceSeconds)
            {
                return true;
            }

            blockingDescription = $"predicted hull contact in {secondsToContact:F2}s (< {MinimumSafeClearanceSeconds:F2}s required, closingSpeed={closingSpeed:F2}m/s)";
            return false;
        }

        /// <summary>
        /// Clear means the sweep reached the surface. PartialUnverified means it found nothing
        /// within its capped length but could not reach a known surface.
        /// </summary>
        internal enum AscentClearance
        {
            Blocked,
            Clear,
            PartialUnverified,
        }

        /// <summary>
        /// Sweeps the avatar capsule upward towards the water surface, at most
        /// <see cref="AscentCheckMaxMeters"/>, and reports whether anything
        /// solid blocks the ascent.
        /// </summary>
        private static AscentClearance GetAscentClearance(
            Vector3 point,
            float waterSurfaceY,
            Component selfExclude,
            out string blockingDescription,
            Vector3? sweepBottom = null,
            Vector3? sweepTop = null,
            float sweepRadius = AvatarCapsuleRadiusMeters,
            Rigidbody ignoreBody = null)
        {
            blockingDescription = null;
            // NaN or infinite heights count as no surface, which makes the headroom infinite.
            bool hasWaterSurface = !float.IsNaN(waterSurfaceY) && !float.IsInfinity(waterSurfaceY);
            float waterHeadroom = hasWaterSurface ? waterSurfaceY - point.y : float.PositiveInfinity;
            // A point already within 0.05 m of the surface, or above it, needs no sweep.
            if (hasWaterSurface && waterHeadroom <= 0.05f)
            {
                return AscentClearance.Clear;
            }

            // The sweep length is the headroom capped at 10 m. With no surface it is always the
            // full 10 m.
            float checkHeight = Mathf.Min(waterHeadroom, AscentCheckMaxMeters);
            // Callers can pass their own capsule endpoints and radius; FindVoluntaryExit passes
            // its enlarged player capsule here.
            Vector3 sweepBase = sweepBottom ?? (point + Vector3.up * AvatarCapsuleBaseOffsetMeters);
            Vector3 sweepEnd = sweepTop ?? (point + Vector3.up * AvatarCapsuleTopOffsetMeters);
            RaycastHit[] hits = Physics.CapsuleCastAll(
                sweepBase,
                sweepEnd,
                sweepRadius,
                Vector3.up,
                checkHeight,
                SolidExitMask,
                QueryTriggerInteraction.Ignore);
            // The first hit in the returned array that is neither the player's root nor the
            // ignored hull decides the result.
            foreach (RaycastHit exactHit in hits)
            {
                if (selfExclude != null && exactHit.transform.root == selfExclude.transform.root)
                {
                    continue;
                }
                if (ignoreBody != null && IsOwnHull(exactHit.collider, ignoreBody))
                {
                    continue;
                }
                blockingDescription = exactHit.collider.name + " (layer "
                    + LayerMask.LayerToName(exactHit.collider.gameObject.layer) + ")";
                return AscentClearance.Blocked;
            }

            // Only a sweep that reached the water surface proves clearance.
            if (hasWaterSurface && waterHeadroom <= AscentCheckMaxMeters)
            {
                return AscentClearance.Clear;
            }
            return AscentClearance.PartialUnverified;
        }

        /// <summary>
        /// Casts down from the corners and center of the aircraft's footprint and
        /// checks whether something other than the aircraft's own hull lies
        /// within <paramref name="clearanceMeters"/> metres below it.
        /// </summary>
        internal static bool HasNearbyHullSupport(Rigidbody aircraftBody, float clearanceMeters, out float measuredClearanceMeters)
        {
            // Stays infinite when no probe hits anything except the aircraft itself.
            measuredClearanceMeters = float.PositiveInfinity;
            Collider[] aircraftColliders = aircraftBody.GetComponentsInChildren<Collider>()
                .Where(c => !c.isTrigger).ToArray();
            if (aircraftColliders.Length == 0)
            {
                return false;
            }

            Bounds bounds = aircraftColliders[0].bounds;
            foreach (Collider collider in aircraftColliders)
            {
                bounds.Encapsulate(collider.bounds);
            }

            // The five probes are the four footprint corners and the centre; their y is replaced
            // by the ray start below.
            Vector3[] probeOrigins =
            {
                new Vector3(bounds.min.x, 0f, bounds.min.z),
                new Vector3(bounds.min.x, 0f, bounds.max.z),
                new Vector3(bounds.max.x, 0f, bounds.min.z),
                new Vector3(bounds.max.x, 0f, bounds.max.z),
                new Vector3(bounds.center.x, 0f, bounds.center.z),
            };

            // Rays start 0.15 m above the hull's lowest point and reach clearanceMeters below it.
            // With a clearance of 0.5, a hit at a ray distance of 0.4 measures 0.25; hits inside
            // the 0.15 m band measure negative.
            float maxProbeDistance = clearanceMeters + 0.15f;
            bool foundGenuineSupport = false;
            foreach (Vector3 probe in probeOrigins)
            {
                RaycastHit[] hits = Physics.RaycastAll(
                    new Vector3(probe.x, bounds.min.y + 0.15f, probe.z),
                    Vector3.down,
                    maxProbeDistance,
                    SolidExitMask,
                    QueryTriggerInteraction.Ignore);
                foreach (RaycastHit hit in hits)
                {
                    // Anything rigidly part of this aircraft's own hull (same parent
                    // rigidbody) does not count as "support" by itself.
                    if (hit.collider.GetComponentInParent<Rigidbody>() == aircraftBody)
                    {
                        continue;
                    }

                    float distance = hit.distance - 0.15f;
                    if (distance < measuredClearanceMeters)
                    {
                        measuredClearanceMeters = distance;
                    }
                    foundGenuineSupport = true;
                }
            }

            // The rays are limited to maxProbeDistance, so any genuine hit already measures at
            // most clearanceMeters.
            return foundGenuineSupport && measuredClearanceMeters <= clearanceMeters;
        }

        /// <summary>
        /// Only the player's own root is excluded, so the aircraft's hull counts as a real
        /// obstruction for water candidates.
        /// </summary>
        private static bool IsRealObstruction(Collider hit, Component selfExclude, Rigidbody aircraftBody)
        {
            if (selfExclude != null && hit.transform.root == selfExclude.transform.root)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Prove that the player can physically reach the destination from
        /// their original position without the straight-line path crossing any
        /// solid geometry (only the <c>Water</c> and <c>effect</c> layers are
        /// excluded). A point can be perfectly clear while the ray to it passes
        /// through a placed piece, for example a cooking station built
        /// alongside the aircraft. Uses the same layer mask as candidate
        /// selection so "reachable" means the same thing as "valid destination".
        /// </summary>
        private static bool IsRouteClear(Vector3 origin, Vector3 destination, Component selfExclude, Rigidbody aircraftBody, out string blockingDescription)
        {
            blockingDescription = null;
            Vector3 start = origin + Vector3.up * RouteCheckHeightMeters;
            Vector3 end = destination + Vector3.up * RouteCheckHeightMeters;
            Vector3 delta = end - start;
            float distance = delta.magnitude;
            // Endpoints under 5 cm apart, such as the origin fallback in destruction mode, count
            // as reachable without a cast.
            if (distance < 0.05f)
            {
                return true;
            }

            // The direction is normalised by the distance, and the cast covers exactly the segment
            // between the raised endpoints.
            RaycastHit[] hits = Physics.RaycastAll(start, delta / distance, distance, SolidExitMask, QueryTriggerInteraction.Ignore);
            foreach (RaycastHit hit in hits)
            {
                // The player's own colliders are not an obstruction.
                if (selfExclude != null && hit.transform.root == selfExclude.transform.root)
                {
                    continue;
                }
                // Geometry under the aircraft's own root is the vehicle itself,
                // not a separate obstruction.
                if (aircraftBody != null && hit.transform.root == aircraftBody.transform.root)
                {
                    continue;
                }

                blockingDescription = hit.collider.name + " (layer " + LayerMask.LayerToName(hit.collider.gameObject.layer) + ")";
                return false;
            }

            return true;
        }

        private static CandidateOutcome TryOneCandidate(
            string label,
            Vector3 worldPos,
            Vector3 originPosition,
            Rigidbody aircraftBody,
            Component selfExclude,
            AviationSpawnPlacement.GroundHeightQuery groundQuery)
        {
            // The ground query starts 2 m above the candidate. Without a result, the candidate
            // fails and GroundY is recorded as 0.
            if (!groundQuery(worldPos + Vector3.up * 2f, out float groundY))
            {
                return new CandidateOutcome(label, worldPos, groundFound: false, 0f, false, false, false, null, success: false);
            }

            // Ground must lie within 1.2 m of the candidate's height. A grid point at y 10 over
            // ground at 8.5 is rejected.
            if (Mathf.Abs(groundY - worldPos.y) > 1.2f)
            {
                return new CandidateOutcome(label, worldPos, groundFound: true, groundY, false, false, false, null, success: false);
            }

            // The capsule is placed on the found ground height rather than at the candidate's y,
            // so it tests the space the player would actually stand in.
            Vector3 point0 = new Vector3(worldPos.x, groundY + AvatarCapsuleBaseOffsetMeters, worldPos.z);
            Vector3 point1 = new Vector3(worldPos.x, groundY + AvatarCapsuleTopOffsetMeters, worldPos.z);
            Collider overlapped = Physics.OverlapCapsule(point0, point1, AvatarCapsuleRadiusMeters, SolidExitMask, QueryTriggerInteraction.Ignore)
                .FirstOrDefault(c => selfExclude == null || c.transform.root != selfExclude.transform.root);
            if (overlapped != null)
            {
                return new CandidateOutcome(label, worldPos, groundFound: true, groundY, true, destinationClear: false, false, overlapped.name + " (layer " + LayerMask.LayerToName(overlapped.gameObject.layer) + ")", success: false);
            }

            const float playerSpawnSkinMeters = 0.05f;
            // The reported position is the ground height plus a 5 cm skin. Route-failed and
            // successful outcomes carry this adjusted point rather than the raw candidate.
            Vector3 adjustedDestination = new Vector3(
                worldPos.x,
                groundY + playerSpawnSkinMeters,
                worldPos.z);

            if (!IsRouteClear(originPosition, adjustedDestination, selfExclude, aircraftBody, out string routeBlocker))
            {
                return new CandidateOutcome(label, adjustedDestination, groundFound: true, groundY, true, destinationClear: true, false, routeBlocker, success: false);
            }

            return new CandidateOutcome(label, adjustedDestination, groundFound: true, groundY, true, destinationClear: true, routeClear: true, null, success: true);
        }

        /// <summary>
        /// Returns 0.8 m plus 0.75 s of drift towards that side, with the drift part capped at 3 m.
        /// For example, 2 m/s gives 2.3 m, a negative component gives 0.8 m, and 6 m/s gives 3.8 m.
        /// </summary>
        internal static float GetWaterExitMargin(float towardVelocityComponent)
        {
            float drift = Mathf.Max(0f, towardVelocityComponent) * MinimumSafeClearanceSeconds;
            return 0.8f + Mathf.Min(drift, 3f);
        }
    }
}
