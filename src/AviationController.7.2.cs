using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using ValheimAviation.BlackBox;
using Random = UnityEngine.Random;

namespace ValheimAviation
{
    public partial class AviationController : MonoBehaviour, IDestructible
    {
        private void ApplyWaterPhysics()
        {
            float weight = _rb.mass * Mathf.Abs(Physics.gravity.y) * AviationConfig.WaterBuoyancyCapacityMultiplier;
            float dt = Time.fixedDeltaTime;
            float speed = _rb.linearVelocity.magnitude;
            float angularSpeed = _rb.angularVelocity.magnitude;
            // Drag must oppose motion, so the direction is the negated velocity; below 0.01 m/s
            // normalising is skipped and the direction stays zero, so a resting airframe gets no
            // drag.
            Vector3 forwardDir = speed > 0.01f ? -_rb.linearVelocity.normalized : Vector3.zero;
            Vector3 angularDir = angularSpeed > 0.01f ? -_rb.angularVelocity.normalized : Vector3.zero;

            Vector3 totalBuoyancy = Vector3.zero;
            Vector3 linearDrag = Vector3.zero;
            Vector3 angularDrag = Vector3.zero;
            float overallImmersion = 0f;
            float gearContactCapacity = 0f;

            // Each sample point is evaluated independently: buoyancy is applied at the point
            // itself, drag is summed across all points and applied once below.
            var lastWaterSampleDetails = new List<WaterSampleDetail>(_waterSampleParts.Length);
            for (int partIndex = 0; partIndex < _waterSampleParts.Length; partIndex++)
            {
                ref readonly WaterSamplePart part = ref _waterSampleParts[partIndex];
                Vector3 worldPos = LowestWorldPointForSample(in part);
                float waterLevel = SampleWaterLevel(worldPos);
                float depth = waterLevel - worldPos.y;
                float immersion = AviationMath.ImmersionFraction01(depth, AviationConfig.WaterReferenceDepthMeters);
                overallImmersion += immersion * part.CapacityFraction;
                // The sample is classified only to add up the capacity of unavailable points; the
                // immersion computed above is used for buoyancy and drag either way.
                if (ClassifyWaterSample(worldPos, waterLevel) == WaterSampleState.Unavailable)
                {
                    // A point whose water could not be sampled still counts its capacity
                    // toward the wreck-decay assessment below.
                    gearContactCapacity += part.CapacityFraction;
                }

                Vector3 pointBuoyancy = Vector3.zero;
                if (immersion > 0f)
                {
                    // Each point can lift at most its own fraction of the weight, scaled by the
                    // config multiplier; the flooded fraction passed next lowers that lift as the
                    // airframe fills.
                    float pointCapacityNewtons = weight * part.CapacityFraction;
                    float buoyancy = AviationMath.BuoyancyForceNewtons(immersion, pointCapacityNewtons, _floodedFraction);
                    pointBuoyancy = Vector3.up * buoyancy;
                    // A non-finite force is reported and dropped instead of being passed to the
                    // rigidbody. The point then records zero buoyancy and adds nothing to the
                    // total.
                    if (!IsFinite(pointBuoyancy))
                    {
                        ReportInvalidState(
                            $"water buoyancy force (mag={buoyancy}, point={worldPos})");
                        pointBuoyancy = Vector3.zero;
                    }
                    else
                    {
                        _rb.AddForceAtPosition(pointBuoyancy, worldPos);
                        totalBuoyancy += pointBuoyancy;
                    }

                    if (speed > 0.01f)
                    {
                        // The drag is sized against this point's share of the mass, weighted by
                        // immersion, so drag cannot do more than stop that share within one step.
                        float linearMag = AviationMath.MomentumSafeDragMagnitude(speed,
                            AviationConfig.WaterDragCoefficient * part.CapacityFraction, immersion,
                            _rb.mass * part.CapacityFraction * immersion, dt);
                        linearDrag += forwardDir * linearMag;
                    }
                    if (angularSpeed > 0.01f)
                    {
                        // Angular drag is applied below as an acceleration, so no inertia term is
                        // used here; the effective mass is just capacity times immersion.
                        float angularMag = AviationMath.MomentumSafeDragMagnitude(angularSpeed,
                            AviationConfig.WaterAngularDragCoefficient * part.CapacityFraction, immersion,
                            part.CapacityFraction * immersion, dt);
                        angularDrag += angularDir * angularMag;
                    }
                }

                lastWaterSampleDetails.Add(new WaterSampleDetail(part.Label, worldPos, waterLevel, immersion, pointBuoyancy,
                    part.CapacityFraction, part.IsGearContact));
            }

            // Drag taper: drag scales smoothly from a small floor at shallow immersion up to
            // full strength once half of the total capacity is immersed.
            float t = Mathf.Clamp01(overallImmersion / 0.5f);
            // Smoothstep on t. Example: overallImmersion 0.25 gives t = 0.5 and a smoothstep of
            // 0.5, so drag is scaled by Lerp(0.02, 1, 0.5) = 0.51. At 0.5 or more the scale is 1,
            // and at zero it is the 0.02 floor.
            float waterDragScale = Mathf.Lerp(0.02f, 1f, t * t * (3f - 2f * t));
            linearDrag *= waterDragScale;
            angularDrag *= waterDragScale;

            LastWaterImmersion01 = overallImmersion;
            // The second argument assumes that points with no water reading may be submerged,
            // capped at 1. Example: immersion 0.4 plus 0.7 of unavailable capacity gives 1.0, not
            // 1.1.
            AssessWreckDecay(overallImmersion, Mathf.Min(1f, overallImmersion + gearContactCapacity));
            // AssessWreckDecay can destroy the airframe, so nothing after it may touch the
            // rigidbody; the per-point buoyancy already added this step stays applied.
            if (_destroyed) return;
            _lastWaterSampleDetails = lastWaterSampleDetails.ToArray();

            // Drag and angular drag are applied once each from the per-point sums; buoyancy was
            // already applied per point above and is only recorded here.
            if (totalBuoyancy != Vector3.zero) RecordForce("waterBuoyancy", false, ForceMode.Force, totalBuoyancy);
            if (linearDrag != Vector3.zero)
            {
                if (IsFinite(linearDrag))
                {
                    _rb.AddForce(linearDrag);
                    RecordForce("waterDrag", false, ForceMode.Force, linearDrag);
                }
                else
                {
                    ReportInvalidState(
                        $"water linear drag force (sum={linearDrag})");
                    linearDrag = Vector3.zero;
                }
            }
            if (angularDrag != Vector3.zero)
            {
                if (IsFinite(angularDrag))
                {
                    // ForceMode.Acceleration ignores the inertia tensor, so the angular drag
                    // coefficient gives the same damping whatever the airframe's mass
                    // distribution.
                    _rb.AddTorque(angularDrag, ForceMode.Acceleration);
                    RecordForce("waterAngularDrag", true, ForceMode.Acceleration, angularDrag);
                }
                else
                {
                    ReportInvalidState(
                        $"water angular drag torque (sum={angularDrag})");
                    angularDrag = Vector3.zero;
                }
            }

            // Presentation runs only after every force above has been applied, so a presenter
            // failure cannot interrupt the physics step.
            if (_waterEffects != null)
            {
                try
                {
                    var pointsSnapshot = new WaterContactPoint[lastWaterSampleDetails.Count];
                    for (int i = 0; i < lastWaterSampleDetails.Count; i++)
                    {
                        var sample = lastWaterSampleDetails[i];
                        pointsSnapshot[i] = new WaterContactPoint(sample.Label, sample.Position,
                            sample.WaterLevel, sample.Immersion01, sample.IsGearContact,
                            _rb.GetPointVelocity(sample.Position));
                    }
                    foreach (WaterEffectDispatch dispatch in _waterEffects.OnWaterPhysicsStep(
                        pointsSnapshot, overallImmersion, _rb.linearVelocity, _recorderElapsedSeconds))
                    {
                        // The elapsed time is captured before the lambda runs, so the logged time
                        // is the dispatch time even if the recorder call is deferred.
                        double elapsed = _recorderElapsedSeconds;
                        SafeRecorderCall(() =>
                        {
                            var payload = new FlightRecorder.WaterEffectDispatchPayload(
                                dispatch.Kind,
                                dispatch.PanelSurface.ToString(),
                                dispatch.PanelRawValue,
                                dispatch.PanelDeltaValue,
                                dispatch.PanelSecondarySurface?.ToString(),
                                dispatch.PanelSecondaryRawValue,
                                dispatch.PanelSecondaryDeltaValue,
                                dispatch.FlightRunId,
                                dispatch.FlightStateSequence,
                                dispatch.SoundId.ToString(),
                                dispatch.SoundIsLooping,
                                dispatch.SoundVolume01,
                                dispatch.VisualEffectId.ToString(),
                                dispatch.SplashIntensity01,
                                dispatch.WakeIntensity01,
                                dispatch.PrimaryPoint.Position,
                                dispatch.PrimaryPoint.RelativeVelocity,
                                dispatch.PrimaryPoint.Immersion01,
                                dispatch.PrimaryPoint.IsGearContact,
                                dispatch.ReferenceWaterLevel,
                                dispatch.SmoothedEngineMotionSpeedMps,
                                dispatch.FrameDeltaTimeSeconds,
                                dispatch.WakeAgitation01);
                            _recorder.LogWaterEffectDispatch(elapsed, payload);
                        });
                    }
                }
                catch (Exception pipelineException)
                {
                    // A presenter failure disables water-effect presentation for the rest of
                    // the flight; the forces above have already been applied.
                    Debug.LogWarning(
                        $"AVIATION_WATER_EFFECTS: presentation integration threw an unexpected exception - disabling water-effect presentation for the rest of this flight (physics/gameplay unaffected). {pipelineException}");
                    // Dropping the presenter reference is what stops this block from running
                    // again; each later step skips it through the null check.
                    _waterEffects = null;
                }
            }

            // The previous flag is read before the flooded fraction is updated, so the
            // fullyFlooded transition is logged only on the step that reaches 1. The flag is never
            // reset here, so it is logged at most once.
            bool wasFullyFlooded = _wasFullyFloodedForTransition;
            _floodedFraction = AviationMath.UpdateFloodedFraction(_floodedFraction, overallImmersion,
                AviationConfig.WaterFloodRatePerSecondAtFullImmersion, Time.fixedDeltaTime);
            if (!wasFullyFlooded && _floodedFraction >= 1f)
            {
                _wasFullyFloodedForTransition = true;
                LogWaterStateTransition("fullyFlooded",
                    $"floodedFraction reached 1.0 after sustained immersion (overallImmersion01={overallImmersion:F2})");
            }

            // Entry and exit are logged only when the immersed state changes, not on every step
            // spent in water.
            bool immersedNow = overallImmersion > 0f;
            if (immersedNow != _wasImmersedForTransition)
            {
                LogWaterStateTransition(immersedNow ? "waterEntry" : "waterExit",
                    $"overallImmersion01={overallImmersion:F2}, floodedFraction={_floodedFraction:F2}");
                _wasImmersedForTransition = immersedNow;
            }

            Vector3 enginePosition = _propellerRoot != null ? _propellerRoot.position : transform.position;
            float engineWaterLevel = SampleWaterLevel(enginePosition);
            // The engine counts as drowned only when the water stands more than the margin above
            // the engine point. The flag is latched and never cleared here.
            if (!_engineDrowned && engineWaterLevel > enginePosition.y + AviationConfig.WaterEngineSubmergeMarginMeters)
            {
                _engineDrowned = true;
                LogWaterStateTransition("engineShutdown",
                    $"engine submerged at {enginePosition:F2}, waterLevel={engineWaterLevel:F2}");
            }

            // Water detail is written to the recorder at most once every 2 seconds of recorder
            // time, and only while some sample is immersed.
            if (overallImmersion > 0f && _recorderElapsedSeconds - _waterDetailLastFlushElapsed >= 2.0)
            {
                _waterDetailLastFlushElapsed = _recorderElapsedSeconds;
                double detailElapsed = _recorderElapsedSeconds;
                // The JSON is built outside the lambda so the recorder receives this step's sample
                // list.
                string pointsJson = BuildWaterPointsJson(lastWaterSampleDetails);
                SafeRecorderCall(() => _recorder.LogWaterDetail(detailElapsed, overallImmersion,
                    _floodedFraction, pointsJson));
            }
        }

        private static string BuildWaterPointsJson(List<WaterSampleDetail> points)
        {
            var sb = new System.Text.StringBuilder();
            sb.Append('[');
            for (int i = 0; i < points.Count; i++)
            {
                if (i > 0) sb.Append(',');
                var p = points[i];
                var writer = new JsonObjectWriter()
                    .Field("label", p.Label)
                    .Field("posX", p.Position.x).Field("posY", p.Position.y).Field("posZ", p.Position.z)
                    .Field("waterLevel", p.WaterLevel)
                    .Field("immersion01", p.Immersion01)
                    .Field("buoyancyX", p.BuoyancyForce.x).Field("buoyancyY", p.BuoyancyForce.y)
                    .Field("buoyancyZ", p.BuoyancyForce.z)
                    .Field("capacityFraction", p.CapacityFraction)
                    .Field("isGearContact", p.IsGearContact);
                sb.Append(writer.ToString());
            }
            sb.Append(']');
            return sb.ToString();
        }

        private void LogWaterStateTransition(string kind, string detail)
        {
            if (_recorder != null)
            {
                double elapsed = _recorderElapsedSeconds;
                SafeRecorderCall(() => _recorder.LogWaterStateTransition(elapsed, kind, detail));
            }
            Debug.Log("AVIATION_WATER_STATE: " + kind + " - " + detail);
        }

        /// <summary>
        /// Classifies one point's water reading: a non-finite level is unavailable, a level
        /// above <see cref="WaterLevelSentinelMax"/> is an answer, and a level at or below the
        /// sentinel counts as confirmed dry only where the point's zone is loaded.
        /// </summary>
        private WaterSampleState ClassifyWaterSample(Vector3 point, float level)
        {
            // A non-finite level is unavailable; neither "in water" nor "dry" can be concluded
            // from it.
            if (float.IsNaN(level) || float.IsInfinity(level)) return WaterSampleState.Unavailable;
            if (level > WaterLevelSentinelMax) return WaterSampleState.Answered;
            // A "dry below" reading is only trusted where the zone at this point is loaded;
            // an unloaded zone reports nothing there for no real geometric reason.
            bool regionReady;
            if (DebugWaterRegionReadyOverride != null)
            {
                regionReady = DebugWaterRegionReadyOverride(point);
            }
            else
            {
                var zoneSystem = ZoneSystem.instance;
                regionReady = zoneSystem != null && zoneSystem.IsZoneLoaded(point);
            }
            // A sentinel-level reading in an unloaded or unknown zone is treated as unavailable
            // rather than as dry.
            return regionReady ? WaterSampleState.DryConfirmed : WaterSampleState.Unavailable;
        }

        /// <summary>
        /// Queries the water level at a point on every call, through the debug override when
        /// one is set.
        /// </summary>
        private float SampleWaterLevel(Vector3 worldPosition)
        {
            return _debugWaterLevelQueryOverride != null
                ? _debugWaterLevelQueryOverride(worldPosition)
                : RealWaterLevelQuery(worldPosition);
        }

        /// <summary>
        /// The water volume that was hit is discarded; only the level is used.
        /// </summary>
        private static float RealWaterLevelQuery(Vector3 worldPosition)
        {
            WaterVolume hitVolume = null;
            return Floating.GetWaterLevel(worldPosition, ref hitVolume);
        }

        /// <summary>
        /// Builds the water samples: nose, tail, centre and both wingtips share the non-gear
        /// capacity equally, and each ground-sample collider gets an equal share of the gear
        /// capacity.
        /// </summary>
        private WaterSamplePart[] BuildWaterSampleParts()
        {
            var nose = FindByName("Frame_NosePost_L")?.GetComponent<Collider>();
            var tail = FindByName("Tail_Stabilizer")?.GetComponent<Collider>();
            var centre = FindByName("Frame_FuelTank_Copper")?.GetComponent<Collider>();
            var wingL = FindByName("Wing_Lower_Main")?.GetComponent<Collider>();
            var wingU = FindByName("Wing_Upper_Main")?.GetComponent<Collider>();

            var parts = new List<(string label, Vector3 a, Vector3 b)>();
            if (nose != null)
            {
                var (lower, higher) = LowestAndHighestRootLocalCorners(nose);
                parts.Add(("nose", lower, higher));
            }
            if (tail != null)
            {
                var (lower, higher) = LowestAndHighestRootLocalCorners(tail);
                parts.Add(("tail", lower, higher));
            }
            if (centre != null)
            {
                var (lower, higher) = LowestAndHighestRootLocalCorners(centre);
                parts.Add(("centre", lower, higher));
            }
            // With only one wing collider present, that wing supplies both candidate corners of
            // each wingtip sample.
            if (wingL != null || wingU != null)
            {
                var primary = wingL != null ? wingL : wingU;
                var secondary = wingU != null ? wingU : wingL;
                // Each wingtip sample has the extreme corner of the lower and of the upper wing as
                // its candidates, so the lower of the two in the world is sampled.
                parts.Add(("leftWingtip", ExtremeRootXCorner(primary, false), ExtremeRootXCorner(secondary, false)));
                parts.Add(("rightWingtip", ExtremeRootXCorner(primary, true), ExtremeRootXCorner(secondary, true)));
            }

            // Every gear collider gets two candidate points (its lowest and highest
            // root-local corners).
            float gearContactFraction = _groundSampleColliders.Length > 0
                ? AviationConfig.WaterGearContactCapacityFraction
                : 0f;
            // Gear capacity is split evenly between colliders. Example: a gear fraction of 0.2
            // over 4 colliders gives 0.05 each.
            float perGearFraction = _groundSampleColliders.Length > 0
                ? gearContactFraction / _groundSampleColliders.Length
                : 0f;
            // Non-gear samples split the remaining capacity (1 - gear total) equally, so the
            // capacity fractions of all samples still sum to 1.
            float remainingCapacity = 1f - gearContactFraction;
            // With no non-gear parts the remaining capacity is not given to any sample, so the
            // fractions then sum to the gear total only.
            float perNonGearFraction = parts.Count > 0
                ? remainingCapacity / parts.Count
                : 0f;

            var samples = new List<WaterSamplePart>(parts.Count + _groundSampleColliders.Length);
            foreach (var (label, a, b) in parts)
            {
                samples.Add(new WaterSamplePart(label, a, b, perNonGearFraction, false));
            }
            for (int i = 0; i < _groundSampleColliders.Length; i++)
            {
                var (lower, higher) = LowestAndHighestRootLocalCorners(_groundSampleColliders[i]);
                // Gear samples are labelled by the matching ground sample point's name, so the two
                // arrays must be the same length and in the same order.
                samples.Add(new WaterSamplePart(_groundSamplePoints[i].name, lower, higher, perGearFraction, true));
            }
            return samples.ToArray();
        }

        /// <summary>
        /// Picks whichever of a sample's two candidate points (both in ROOT-local space) is
        /// currently lower in the world, since rolling the airframe can move either corner to
        /// the bottom.
        /// </summary>
        private Vector3 LowestWorldPointForSample(in WaterSamplePart part)
        {
            Vector3 a = transform.TransformPoint(part.CandidateALocal);
            Vector3 b = transform.TransformPoint(part.CandidateBLocal);
            // On a tie the first candidate is used.
            return a.y <= b.y ? a : b;
        }

        /// <summary>All eight of <paramref name="collider"/>'s own local-bounds corners, each
        /// transformed into THIS controller's own ROOT-local space.</summary>
        private IEnumerable<Vector3> ColliderRootLocalCorners(Collider collider)
        {
            foreach (Vector3 corner in ColliderLocalCorners(collider))
            {
                yield return transform.InverseTransformPoint(
                    collider.transform.TransformPoint(corner));
            }
        }

        /// <summary>A collider's two candidate corners, both in ROOT-local space: the lowest
        /// and the highest by root-local y, ties broken by x then z.</summary>
        private (Vector3 lower, Vector3 higher) LowestAndHighestRootLocalCorners(Collider collider)
        {
            // The sort keys from CornerSortKey are used only for ordering; the unrounded corner is
            // returned. The fixed tie-break order keeps the chosen corner stable between corners
            // of nearly equal height.
            var lower = ColliderRootLocalCorners(collider)
                .Select(c => (c, x: CornerSortKey(c.x), y: CornerSortKey(c.y), z: CornerSortKey(c.z)))
                .OrderBy(v => v.y).ThenBy(v => v.x).ThenBy(v => v.z)
                .First().c;
            // Ties are broken the same way as for the lower corner, so both picks stay stable from
            // one build to the next.
            var higher = ColliderRootLocalCorners(collider)
                .Select(c => (c, x: CornerSortKey(c.x), y: CornerSortKey(c.y), z: CornerSortKey(c.z)))
                .OrderByDescending(v => v.y).ThenBy(v => v.x).ThenBy(v => v.z)
                .First().c;
            return (lower, higher);
        }

        /// <summary>For a wingtip sample use the extreme ROOT-local x corner on the relevant side
        /// instead of a min-y pick, so the sample stays at the tip at every pitch and roll.</summary>
        private Vector3 ExtremeRootXCorner(Collider collider, bool wantMaxX)
        {
            IEnumerable<(Vector3 c, float x, float y, float z)> projected = ColliderRootLocalCorners(collider)
                .Select(c => (c, x: WingtipCornerSortKey(c.x), y: WingtipCornerSortKey(c.y), z: WingtipCornerSortKey(c.z)));
            return wantMaxX
                ? projected.OrderByDescending(v => v.x).ThenBy(v => v.y).ThenBy(v => v.z).First().c
                : projected.OrderBy(v => v.x).ThenBy(v => v.y).ThenBy(v => v.z).First().c;
        }

        /// <summary>All eight of <paramref name="collider"/>'s own local-bounds corners, in its
        /// own local (never world) space.</summary>
        private static IEnumerable<Vector3> ColliderLocalCorners(Collider collider)
        {
            // These are the world-space bounds. Converting their corners back through the
            // collider's transform gives a box that is larger than the collider's own local box
            // when the collider is rotated.
            Vector3 extents = collider.bounds.extents;
            Vector3 center = collider.bounds.center;
            // Collider.bounds is a world-space AABB - convert each corner back through the
            // collider's own transform so callers get true local-space corners again.
            var worldCorners = new[]
            {
                center + Vector3.Scale(new Vector3(1, 1, 1), extents),
                center + Vector3.Scale(new Vector3(1, 1, -1), extents),
                center + Vector3.Scale(new Vector3(1, -1, 1), extents),
                center + Vector3.Scale(new Vector3(1, -1, -1), extents),
                center + Vector3.Scale(new Vector3(-1, 1, 1), extents),
                center + Vector3.Scale(new Vector3(-1, 1, -1), extents),
                center + Vector3.Scale(new Vector3(-1, -1, 1), extents),
                center - extents,
            };
            foreach (Vector3 corner in worldCorners)
            {
                yield return collider.transform.InverseTransformPoint(corner);
            }
        }

        /// <summary>Debug-only accessor: the current world position of the water sample with
        /// the given label.</summary>
        public Vector3 DebugGetWaterSampleWorldPosition(string label)
        {
            // An unknown label gives a default part, whose candidate points are both zero, so the
            // root position is returned.
            var part = System.Array.Find(_waterSampleParts, p => p.Label == label);
            return LowestWorldPointForSample(in part);
        }


        /// <summary>Returns the label of every sample <see cref="BuildWaterSampleParts"/> built
        /// (nose, tail, centre, both wingtips, and every gear point).</summary>
        public string[] DebugGetWaterSampleLabels()
        {
            return _waterSampleParts.Select(p => p.Label).ToArray();
        }

        /// <summary>The last computed immersion fraction (0..1) for a single water sample by its
        /// label, read from <see cref="_lastWaterSampleDetails"/>. Returns <c>-1</c> for a label
        /// that was not sampled.</summary>
        public float DebugGetWaterSamplePointImmersion01(string label)
        {
            foreach (var detail in _lastWaterSampleDetails)
            {
                if (detail.Label == label) return detail.Immersion01;
            }
            return -1f;
        }

        /// <summary>Like <see cref="DebugGetWaterSamplePointImmersion01"/> but the point's
        /// applied buoyancy force magnitude (N) - <c>0</c> for any label that was not
        /// sampled.</summary>
        public float DebugGetWaterSamplePointBuoyancyNewtons(string label)
        {
            foreach (var detail in _lastWaterSampleDetails)
            {
                if (detail.Label == label) return detail.BuoyancyForce.magnitude;
            }
            return 0f;
        }

        /// <summary>The airframe's weight pressing along the ground normal, less the lift last
        /// exported along that normal, never below zero.</summary>
        private float EffectiveNormalLoadNewtons(Vector3 groundNormal, out float weightAlongNormalNewtons)
        {
            // Only the part of the weight that presses into the ground counts. On a normal facing
            // away from gravity the load is clamped to 0.
            weightAlongNormalNewtons = Mathf.Max(0f, -Vector3.Dot(Physics.gravity * _rb.mass, groundNormal));
            return Mathf.Max(0f, weightAlongNormalNewtons - _lastLiftAlongNormalNewtons);
        }

        /// <summary>Ground thrust bonus shape: ramps in up to the ramp-in speed, then fades out
        /// linearly up to the fade speed.</summary>
        private static float GroundThrustBonusFadeShape(float groundSpeedAbs)
        {
            float rampIn = AviationConfig.GroundThrustBonusRampInSpeedMps > 0f
                ? Mathf.Clamp01(groundSpeedAbs / AviationConfig.GroundThrustBonusRampInSpeedMps)
                : 1f;
            // The fade is applied only when the fade speed is above the ramp-in speed. Example:
            // ramp-in 2 and fade 10 at a speed of 6 gives fade 0.5 and a ramp-in of 1, so the
            // shape is 0.5.
            float fade = AviationConfig.GroundThrustBonusFadeSpeedMps > AviationConfig.GroundThrustBonusRampInSpeedMps
                ? Mathf.Clamp01(1f - (groundSpeedAbs - AviationConfig.GroundThrustBonusRampInSpeedMps) /
                    (AviationConfig.GroundThrustBonusFadeSpeedMps - AviationConfig.GroundThrustBonusRampInSpeedMps))
                : 1f;
            return rampIn * fade;
        }

        private void ApplyGroundPhysics(bool piloted, bool controlsActive, float groundFraction, Vector3 groundNormal,
            Vector3 driveForce)
        {
            DebugLastBrakeForceNewtons = 0f;
            // With no ground contact nothing below runs, and the brake force stays at the 0 set
            // just above.
            if (groundFraction <= 0f) return;

            float normalSpeed = Vector3.Dot(_rb.linearVelocity, groundNormal);
            // The vertical speed relative to the ground is damped with a gain of 6 per second,
            // capped at one g of weight, so a hard landing is not cancelled in one step.
            Vector3 normalDamping = -groundNormal *
                                    Mathf.Clamp(normalSpeed * _rb.mass * 6f, -_rb.mass * 9.81f, _rb.mass * 9.81f) *
                                    groundFraction;
            _rb.AddForce(normalDamping);
            RecordForce("groundContactDamping", false, ForceMode.Force, normalDamping);
            Vector3 tiltCorrection = -Vector3.ProjectOnPlane(_rb.angularVelocity, groundNormal) * 4f * groundFraction;
            _rb.AddTorque(tiltCorrection, ForceMode.Acceleration);
            RecordForce("groundContactAngularDamping", true, ForceMode.Acceleration, tiltCorrection);

            // Precedence gives (piloted and controls active and brake held) or (not piloted and
            // parking brake on).
            bool wheelBraking = piloted && controlsActive && _brakeHeld || !piloted && _parkingBrake;

            // One tangent along the ground, used by every tangent-acting term below.
            Vector3 wheelForward = Vector3.ProjectOnPlane(transform.forward, groundNormal);
            var tangent = wheelForward.normalized;
            // When the nose points along the normal the projection collapses, so the raw forward
            // vector is used instead.
            if (tangent.sqrMagnitude < 0.0001f) tangent = transform.forward;

            // Steer command slews toward the rudder input, and returns to centre faster once
            // the rudder is released.
            _steerCommand = Mathf.MoveTowards(_steerCommand, controlsActive ? _rudderInputRaw : 0f,
                Time.fixedDeltaTime * (Mathf.Abs(_rudderInputRaw) < 0.01f ? 8f : 3f));

            // Castor steering: yaw rate toward the wheel's own facing, authority rising from 0 at a
            // dead stop to full by walking pace and fading at speed.
            float speedAlong = Mathf.Abs(Vector3.Dot(_rb.linearVelocity, tangent));
            // Below 0.15 m/s there is no steering authority; it ramps up over one capsule radius
            // and is then divided by 1 + v²/9. Example: at 3 m/s the divisor is 2.
            float steerAuthority = Mathf.Clamp01((speedAlong - 0.15f) / FallbackAvatarCapsuleRadiusMeters) /
                                   (1f + speedAlong * speedAlong / 9f);
            float desiredYawRate = _steerCommand * 1.2f * steerAuthority;
            float currentYawRate = Vector3.Dot(_rb.angularVelocity, groundNormal);
            // The yaw-rate error gain is clamped to ±1, so the torque never goes beyond the
            // configured steer torque times the ground fraction.
            float yawTorque = Mathf.Clamp((desiredYawRate - currentYawRate) * 8f, -1f, 1f) *
                              AviationConfig.SteerTorqueNewtonMeters * groundFraction;
            Vector3 steerTorque = groundNormal * yawTorque;
            _rb.AddTorque(steerTorque);
            RecordForce("groundSteerYaw", true, ForceMode.Force, steerTorque);

            // Tyre lateral force: damps side-slide and cancels the sideways pull of gravity,
            // capped at a friction share of the airframe's weight.
            var lateralAxis = Vector3.Cross(groundNormal, tangent);
            float lateralSpeed = Vector3.Dot(_rb.linearVelocity, lateralAxis);
            float lateralLoad = Vector3.Dot(Physics.gravity * _rb.mass, lateralAxis);
            // Side slip is damped at 4 per second, and the sideways part of gravity is cancelled,
            // with the total capped at 0.8 g.
            float lateralForce = Mathf.Clamp(-lateralSpeed * _rb.mass * 4f - lateralLoad,
                -_rb.mass * 9.81f * 0.8f, _rb.mass * 9.81f * 0.8f) * groundFraction;
            var lateralImpulse = lateralAxis * lateralForce;
            _rb.AddForce(lateralImpulse);
            RecordForce("tyreLateralGrip", false, ForceMode.Force, lateralImpulse);

            // Ground-only elevator torque bonus: extra pitch authority while the tail skid is in
            // ground contact, scaled by the pitch command, engine power from the effective
            // throttle, and a ramp-in with ground speed.
            float bonusSpeedRamp = AviationConfig.GroundElevatorTorqueBonusRampInSpeedMps > 0f
                ? Mathf.Clamp01(speedAlong / AviationConfig.GroundElevatorTorqueBonusRampInSpeedMps)
                : 1f;
            // The stronger of the two tail-skid contacts gates the bonus; with no tail contact the
            // bonus is zero.
            float tailProbe = Mathf.Max(
                _tailSkidColliderL != null ? ProbeGroundContact(_tailSkidColliderL).Weight : 0f,
                _tailSkidColliderR != null ? ProbeGroundContact(_tailSkidColliderR).Weight : 0f);
            // Only nose-up pitch commands count, since the pitch command is clamped to 0..1.
            float bonusTorque = AviationConfig.GroundElevatorTorqueBonusNewtonMeters *
                                Mathf.Clamp01(_pitchCommand) * AviationMath.EnginePowerFraction(EffectiveThrottle01) * bonusSpeedRamp * groundFraction * tailProbe;
            if (bonusTorque != 0f)
            {
                var bonusTorqueImpulse = transform.right * bonusTorque;
                _rb.AddTorque(bonusTorqueImpulse);
                RecordForce("groundElevatorTorqueBonus", true, ForceMode.Force, bonusTorqueImpulse);
            }

            // Rolling resistance from the effective normal load (weight along the normal less
            // the lift already carried).
            float avatarNormalLoad = EffectiveNormalLoadNewtons(groundNormal, out float weightAlongNormal);
            float rollingDrag = AviationMath.RollingResistanceForceNewtons(
                Vector3.Dot(_rb.linearVelocity, tangent), avatarNormalLoad, groundFraction,
                AviationConfig.RollingResistanceCoefficient, AviationConfig.RollingResistanceRampSpeedMps);
            if (rollingDrag != 0f)
            {
                var rollingImpulse = rollingDrag * tangent;
                _rb.AddForce(rollingImpulse);
                RecordForce("rollingResistance", false, ForceMode.Force, rollingImpulse);
            }

            // Wheel brakes act only while braking is commanded and the wheels are in contact.
            if (wheelBraking && _wheelBrakeContact)
            {
                ApplyBrake(groundNormal, driveForce);
            }
        }

    }
}
