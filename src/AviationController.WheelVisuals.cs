/*
 * Declares the value types the aircraft controller uses for ground probes, dust and prop-wash
 * samples, water sampling and diagnostics, plus the per-instance state those features keep between
 * steps. It also holds three pieces of per-frame behaviour. UpdateWheelVisuals spins each wheel
 * mesh from ground contact, or lets it coast down when airborne. SetHinge poses a transform about
 * one local axis. OnGUI draws the pilot's one-line readout of throttle, exit-hold progress and
 * stall warnings.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ValheimAviation
{
    public partial class AviationController : MonoBehaviour, IDestructible
    {
        /// <summary>
        /// Immutable outcome of one ground probe: whether it hit, the clearance, a contact weight,
        /// and the contact point, normal and collider.
        /// </summary>
        private readonly struct ProbeHitResult
        {
            public readonly bool Hit;
            public readonly float ClearanceMeters;
            public readonly float Weight;
            public readonly Vector3 Point;
            public readonly Vector3 Normal;
            public readonly Collider Collider;

            public ProbeHitResult(bool hit, float clearanceMeters, float weight, Vector3 point, Vector3 normal, Collider collider)
            {
                Hit = hit;
                ClearanceMeters = clearanceMeters;
                Weight = weight;
                Point = point;
                Normal = normal;
                Collider = collider;
            }
        }
        /// <summary>
        /// Per-emitter dust contact sample. Either constructor leaves DustEligible equal to Surface
        /// != None, so the flag and the surface can never disagree.
        /// </summary>
        public readonly struct GroundDustContactSample
        {
            public readonly bool Touching;
            public readonly bool DustEligible;
            public readonly Vector3 Point;
            public readonly Vector3 Normal;
            public readonly float RollSpeedMps;
            public readonly float SlipSpeedMps;
            public readonly float ClosingSpeedMps;
            public readonly AviationMath.DustSurface Surface;

            /// <summary>
            /// The bool form maps true to DustSurface.Ground and false to DustSurface.None.
            /// DustEligible then ends up equal to the flag that was passed.
            /// </summary>
            public GroundDustContactSample(bool touching, bool dustEligible, Vector3 point, Vector3 normal,
                float rollSpeedMps, float slipSpeedMps, float closingSpeedMps)
                : this(touching, dustEligible ? AviationMath.DustSurface.Ground : AviationMath.DustSurface.None,
                    point, normal, rollSpeedMps, slipSpeedMps, closingSpeedMps)
            {
            }

            public GroundDustContactSample(bool touching, AviationMath.DustSurface surface, Vector3 point, Vector3 normal,
                float rollSpeedMps, float slipSpeedMps, float closingSpeedMps)
            {
                Touching = touching;
                Surface = surface;
                // Derived rather than passed in, which keeps the eligibility flag consistent with
                // Surface.
                DustEligible = surface != AviationMath.DustSurface.None;
                Point = point;
                Normal = normal;
                RollSpeedMps = rollSpeedMps;
                SlipSpeedMps = slipSpeedMps;
                ClosingSpeedMps = closingSpeedMps;
            }
        }

        /// <summary>
        /// Both sample arrays have one slot per emitter
        /// (AviationGroundContactPresentation.EmitterCount) and are allocated once for the
        /// controller's lifetime.
        /// </summary>
        private readonly GroundDustContactSample[] _groundDustSamples = new GroundDustContactSample[AviationGroundContactPresentation.EmitterCount];
        private readonly GroundDustContactSample[] _groundDustNoSamples = new GroundDustContactSample[AviationGroundContactPresentation.EmitterCount];
        /// <summary>
        /// Four labels in wheel-left, wheel-right, skid-left, skid-right order. Indexing them by
        /// emitter slot requires EmitterCount to be no more than four.
        /// </summary>
        private static readonly string[] GroundDustEmitterLabels = { "WheelL", "WheelR", "SkidL", "SkidR" };
        private readonly GroundDustDiagnosticInfo[] _groundDustDiagnostics = new GroundDustDiagnosticInfo[AviationGroundContactPresentation.EmitterCount];
        private readonly StormPointDiagnostic[] _lastStormPointDiagnostics = new StormPointDiagnostic[3];

        /// <summary>
        /// Per-emitter diagnostic snapshot: the probe clearance, the names of the hit collider and
        /// its type, the surface label and the water level.
        /// </summary>
        private readonly struct GroundDustDiagnosticInfo
        {
            public readonly float ClearanceMeters;
            public readonly string HitColliderName;
            public readonly string HitColliderTypeName;
            public readonly string SurfaceLabel;
            public readonly float WaterLevel;

            public GroundDustDiagnosticInfo(float clearanceMeters, string hitColliderName, string hitColliderTypeName, string surfaceLabel, float waterLevel)
            {
                ClearanceMeters = clearanceMeters;
                HitColliderName = hitColliderName;
                HitColliderTypeName = hitColliderTypeName;
                SurfaceLabel = surfaceLabel;
                WaterLevel = waterLevel;
            }
        }
        private UnityEngine.Quaternion _propellerBaseLocalRotation = UnityEngine.Quaternion.identity;

        private UnityEngine.Quaternion _rotorPrevParentRot = UnityEngine.Quaternion.identity;
        /// <summary>
        /// Rotor hit bookkeeping: a double timestamp per int key, plus a reusable collider list.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<int, double> _rotorLastHitAt = new System.Collections.Generic.Dictionary<int, double>();
        private readonly System.Collections.Generic.List<Collider> _rotorHits = new System.Collections.Generic.List<Collider>();
        public string DebugLastRotorTarget { get; private set; } = "";

        /// <summary>
        /// Static, so it is shared by every controller in the process. RunSessionId is generated
        /// once per type initialisation as 32 hex digits with no hyphens ("N" format).
        /// </summary>
        private static readonly List<AviationController> s_instances = new List<AviationController>();
        private static readonly string RunSessionId = Guid.NewGuid().ToString("N");


        private UnityEngine.Quaternion _stickPivotBaseLocalRotation = UnityEngine.Quaternion.identity;
        /// <summary>
        /// NegativeInfinity means no damage recorded yet, so now minus this value is +infinity and
        /// any "damaged recently" check fails.
        /// </summary>
        public double LastDamagedRealtime { get; private set; } = double.NegativeInfinity;
        /// <summary>
        /// -1 marks that no physics step has been counted yet.
        /// </summary>
        private long _stepIndex = -1;
        private readonly Dictionary<int, CollisionStaySummary> _collisionStays = new Dictionary<int, CollisionStaySummary>();
        /// <summary>
        /// Aggregates repeated stay callbacks for one other collider (keyed by int). It records the
        /// start time, the last flush time, a count, and the other collider's name and layer.
        /// </summary>
        private struct CollisionStaySummary
        {
            public double StartElapsed;
            public double LastFlushElapsed;
            public int StayCount;
            public string OtherName;
            public string OtherLayer;
        }

        private bool _recorderEnabledLastFixedUpdate = true;

        private bool _ignitionOn = true;
        /// <summary>
        /// Starting at NegativeInfinity makes any elapsed-time check against these timestamps see
        /// an infinite gap, so the first interaction of each kind passes a cooldown.
        /// </summary>
        private double _lastIgnitionToggleAccepted = double.NegativeInfinity;
        private double _lastEngineInteractionAccepted = double.NegativeInfinity;
        private double _lastFuelInteractionAccepted = double.NegativeInfinity;
        private readonly AviationHandCrank _handCrank = new AviationHandCrank();
        /// <summary>
        /// NaN marks "not captured yet". Every comparison with NaN is false, so tests must use
        /// float.IsNaN.
        /// </summary>
        private float _settleDiagnosticInitialTiltFromUpDeg = float.NaN;

        /// <summary>
        /// ImpactEpisodeState is a class that does not override Equals. Pending candidates are
        /// therefore keyed by the identity of the episode object, not by its field values.
        /// </summary>
        private readonly Dictionary<object, ImpactEpisodeState> _impactEpisodes = new Dictionary<object, ImpactEpisodeState>();
        private readonly Dictionary<ImpactEpisodeState, PendingImpactCandidate> _pendingImpactCandidatesThisStep = new Dictionary<ImpactEpisodeState, PendingImpactCandidate>();

        /// <summary>
        /// -1 lies outside any count, so the first real value always differs from these last-logged
        /// values.
        /// </summary>
        private int _lastLoggedNoiseEligible = -1;
        private int _lastLoggedNoiseReacting = -1;
        /// <summary>
        /// Event tuples buffered until the next flight consumes them.
        /// </summary>
        private readonly List<ValueTuple<string, string, float, float, float, float>> _pendingDamageEventsForNextFlight = new List<ValueTuple<string, string, float, float, float, float>>();
        private readonly List<ValueTuple<string, string, float>> _pendingFuelEventsForNextFlight = new List<ValueTuple<string, string, float>>();

        public int LiveryVariant { get; private set; } = AviationLiveries.Unpainted;


        private readonly RaycastHit[] _propWashHits = new RaycastHit[16];

        /// <summary>
        /// One prop-wash lobe. Point and Normal are meaningful only when Valid is true.
        /// </summary>
        public readonly struct PropWashLobe
        {
            public readonly bool Valid;
            public readonly Vector3 Point;
            public readonly Vector3 Normal;
            public PropWashLobe(bool valid, Vector3 point, Vector3 normal)
            {
                Valid = valid; Point = point; Normal = normal;
            }
        }

        /// <summary>
        /// Prop-wash ground sample: activity, contact point and normal, a strength, a distance, the
        /// surface kind, and up to two lobes.
        /// </summary>
        public readonly struct PropWashSample
        {
            public readonly bool Active;
            public readonly Vector3 Point;
            public readonly Vector3 Normal;
            public readonly float Strength01;
            public readonly float DistanceMeters;
            public readonly AviationMath.DustSurface Surface;
            public readonly PropWashLobe Lobe0;
            public readonly PropWashLobe Lobe1;
            public PropWashSample(bool active, Vector3 point, Vector3 normal, float strength01, float distanceMeters,
                AviationMath.DustSurface surface, PropWashLobe lobe0, PropWashLobe lobe1)
            {
                Active = active;
                Point = point;
                Normal = normal;
                Strength01 = strength01;
                DistanceMeters = distanceMeters;
                Surface = surface;
                Lobe0 = lobe0;
                Lobe1 = lobe1;
            }
        }


        private double _waterDetailLastFlushElapsed = double.NegativeInfinity;
        private WaterSampleDetail[] _lastWaterSampleDetails = Array.Empty<WaterSampleDetail>();
        /// <summary>
        /// Static description of one buoyancy sample point. It holds two local-space candidate
        /// positions, the share of capacity it carries, and whether it is a gear contact.
        /// </summary>
        private readonly struct WaterSamplePart
        {
            internal readonly string Label;
            internal readonly Vector3 CandidateALocal;
            internal readonly Vector3 CandidateBLocal;
            internal readonly float CapacityFraction;
            internal readonly bool IsGearContact;

            internal WaterSamplePart(string label, Vector3 candidateALocal, Vector3 candidateBLocal,
                float capacityFraction, bool isGearContact)
            {
                Label = label;
                CandidateALocal = candidateALocal;
                CandidateBLocal = candidateBLocal;
                CapacityFraction = capacityFraction;
                IsGearContact = isGearContact;
            }
        }
        /// <summary>
        /// Per-sample result recorded for diagnostics: position, water level, immersion, the
        /// buoyancy force applied, and the copied part flags.
        /// </summary>
        private readonly struct WaterSampleDetail
        {
            internal readonly string Label;
            internal readonly Vector3 Position;
            internal readonly float WaterLevel;
            internal readonly float Immersion01;
            internal readonly Vector3 BuoyancyForce;
            internal readonly float CapacityFraction;
            internal readonly bool IsGearContact;

            internal WaterSampleDetail(string label, Vector3 position, float waterLevel,
                float immersion01, Vector3 buoyancyForce, float capacityFraction, bool isGearContact)
            {
                Label = label;
                Position = position;
                WaterLevel = waterLevel;
                Immersion01 = immersion01;
                BuoyancyForce = buoyancyForce;
                CapacityFraction = capacityFraction;
                IsGearContact = isGearContact;
            }
        }

        /// <summary>
        /// Yields the eight corners of a box enclosing the collider, in the collider's local space
        /// for box, sphere and capsule colliders. Other collider types use the world-space bounds
        /// extents centred on the local origin.
        /// </summary>
        private static IEnumerable<Vector3> ColliderLocalCorners(Collider collider)
        {
            Vector3 center;
            Vector3 extents;
            if (collider is BoxCollider box)
            {
                center = box.center;
                extents = box.size * 0.5f;
            }
            else if (collider is SphereCollider sphere)
            {
                center = sphere.center;
                extents = Vector3.one * sphere.radius;
            }
            else if (collider is CapsuleCollider capsule)
            {
                center = capsule.center;
                // A capsule never extends less than its radius along its axis. With height 1 and
                // radius 0.6, halfLength is 0.6, not 0.5.
                var halfLength = Mathf.Max(capsule.height * 0.5f, capsule.radius);
                // Unity's capsule direction 0 is the X axis and 2 is Z. Any other value is treated
                // as Y.
                extents = capsule.direction == 0
                    ? new Vector3(halfLength, capsule.radius, capsule.radius)
                    : capsule.direction == 2
                        ? new Vector3(capsule.radius, capsule.radius, halfLength)
                        : new Vector3(capsule.radius, halfLength, capsule.radius);
            }
            else
            {
                center = Vector3.zero;
                extents = collider.bounds.extents;
            }

            // x varies slowest and z fastest, so corner index = x*4 + y*2 + z, where 0 selects the
            // negative extent.
            for (int x = 0; x < 2; x++)
                for (int y = 0; y < 2; y++)
                    for (int z = 0; z < 2; z++)
                        yield return center + new Vector3(
                            x == 0 ? -extents.x : extents.x,
                            y == 0 ? -extents.y : extents.y,
                            z == 0 ? -extents.z : extents.z);
        }

        /// <summary>
        /// A class rather than a struct, so the instance stored in _impactEpisodes can be mutated
        /// in place and also serve as a reference key.
        /// </summary>
        private sealed class ImpactEpisodeState
        {
            public int ActiveContactCount;
            public float ChargedNormalSpeedMps;
            public int LastActiveStep;
        }

        private readonly WreckDecayTracker _wreckDecay = new WreckDecayTracker();
        internal float DebugRainExposedShare { get; private set; } = 1f;

        private readonly AviationUnloadedWorldHold _worldHold = new AviationUnloadedWorldHold();
        private readonly List<GearProbeDetail> _gearProbeDetailForRecorder = new List<GearProbeDetail>();
        private readonly AviationParkedTiltMonitor _parkedTilt = new AviationParkedTiltMonitor();
        /// <summary>
        /// -1 means the realtime has not been recorded yet.
        /// </summary>
        private float _spawnRealtime = -1f;
        private float _restoredRealtime = -1f;
        private readonly List<GearProbeDetail> _parkedSupportDetail = new List<GearProbeDetail>();
        internal readonly List<string> DebugParkedTiltLines = new List<string>();

        /// <summary>
        /// Returns early only when both wheel visuals are missing. Otherwise each side performs its
        /// own null and radius checks, so a single wheel still animates.
        /// </summary>
        private void UpdateWheelVisuals(float dt) {
            if(_wheelVisualL==null&&_wheelVisualR==null){ return; } UpdateOneWheelVisual(_wheelRootL,_wheelVisualL,_wheelColliderL,_wheelRadiusL,dt,ref _wheelAngularSpeedRadL); UpdateOneWheelVisual(_wheelRootR,_wheelVisualR,_wheelColliderR,_wheelRadiusR,dt,ref _wheelAngularSpeedRadR);
        }

        /// <summary>
        /// Spins one wheel mesh. When the probe hits with weight above the grounded threshold, the
        /// wheel root's velocity relative to the contacted body's point velocity (zero for
        /// colliders without a rigidbody) is projected onto the aircraft's forward direction
        /// flattened onto the ground, then divided by the radius. For example, 6 m/s on a 0.3 m
        /// wheel gives 20 rad/s, about 22.9 degrees per 0.02 s frame. Rolling backwards yields a
        /// negative speed and reverse spin. When airborne, the speed decays linearly toward zero
        /// without overshooting.
        /// </summary>
        private void UpdateOneWheelVisual(Transform wheelRoot, Transform wheelVisual, Collider wheelCollider, float radius, float dt, ref float angularSpeedRad) {
            // Normalising a zero vector returns zero in Unity. The sqrMagnitude check catches
            // forward being parallel to the ground normal and falls back to unprojected forward.
            if(wheelVisual==null||wheelRoot==null||wheelCollider==null||radius<=0f){ return; } var hit=ProbeGroundContact(wheelCollider); if(hit.Hit&&hit.Weight>WheelVisualGroundedWeightThreshold) { var forwardOnGround=Vector3.ProjectOnPlane(transform.forward,hit.Normal).normalized; if(forwardOnGround.sqrMagnitude<1e-4f) { forwardOnGround=transform.forward; } var rootVel=_rb.GetPointVelocity(wheelRoot.position); var hitBody=hit.Collider!=null?hit.Collider.attachedRigidbody:null; var pointVel=hitBody!=null?hitBody.GetPointVelocity(hit.Point):Vector3.zero; var rollSpeed=Vector3.Dot(rootVel-pointVel,forwardOnGround); angularSpeedRad=rollSpeed/radius; } else { angularSpeedRad=Mathf.MoveTowards(angularSpeedRad,0f,AirborneWheelSpinDownRadPerSecondSquared*dt); } wheelVisual.Rotate(Vector3.forward,angularSpeedRad*Mathf.Rad2Deg*dt,Space.Self);
        }

        /// <summary>
        /// Sets an absolute local rotation of deg about localAxis, replacing any previous local
        /// rotation. A null hinge is a no-op.
        /// </summary>
        private static void SetHinge(Transform hinge, Vector3 localAxis, float deg) {
            if(hinge==null){ return; } hinge.localRotation=Quaternion.AngleAxis(deg,localAxis);
        }

        /// <summary>
        /// Drawn only for the local pilot. A fresh GUIStyle is built on each call and the label
        /// sits 50 px above the screen bottom. Throttle and stall text require
        /// ShowPilotDiagnostics. The stall text also needs ground contact fraction below 0.1 and
        /// airspeed above 2 m/s. With a 16 degree stall angle, "Near stall" appears from 14 degrees
        /// of |AoA| and "STALL" from 16. The exit prompt falls back to "Aircraft exit" when no key
        /// binding string is available.
        /// </summary>
        private void OnGUI() {
            if(!IsPilotedByLocalPlayer()){ return; } var style=new GUIStyle(GUI.skin.label){ fontSize=16, normal={ textColor=Color.white } }; var text=AviationConfig.ShowPilotDiagnostics?$"Throttle {(Throttle01*100f):F0}%":string.Empty; if(_dismountHeld&&DismountHoldProgress01>0f) { var dismount=ZInput.instance!=null ? ZInput.instance.GetBoundKeyString(AviationInput.Name("Dismount"),true) : null; if(string.IsNullOrEmpty(dismount)){ dismount="Aircraft exit"; } text+=$"    Hold [{dismount}] to exit: {(DismountHoldProgress01*100f):F0}%"; } if(AviationConfig.ShowPilotDiagnostics&&LastGroundContactFraction<0.1f&&LastAirspeedMps>2f&&Mathf.Abs(LastAngleOfAttackDeg)>=AviationConfig.StallAngleDeg*0.875f) { text+=Mathf.Abs(LastAngleOfAttackDeg)>=AviationConfig.StallAngleDeg?"    STALL - ease pitch toward level flight":"    Near stall - ease pitch input"; } GUI.Label(new Rect(20,Screen.height-50,900,30),text,style);
        }
    }
}
