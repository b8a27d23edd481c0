/*
 * Part of the aircraft component on a Unity rigidbody hull: it holds the flight, engine, fuel,
 * damage, water, recorder and debug state, finds the hull's named parts once, and answers
 * ground-contact queries by raycasting down from the landing-gear colliders. Awake calls
 * Initialize, which runs its body once: it tunes the rigidbody solver, registers the instance with
 * the recorder registry and the live-instance list, caches part transforms, builds the
 * ground-sample arrays, starts the optional presentation components, and finally calls
 * EnterUnattendedSafeState. OnDestroy undoes those registrations and closes the recorder.
 * GroundContactFraction probes each sample point through ProbeGroundContact, sums the contact
 * weights and normals, and sets the wheel-contact flags as a side effect; IsGrounded applies a 0.5
 * threshold to that fraction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Debug = UnityEngine.Debug;
using UnityEngine;
using ValheimAviation.BlackBox;

namespace ValheimAviation
{
    public partial class AviationController : MonoBehaviour, IDestructible
    {
        public const float AileronMaxDeg = 25f;
        public const float ElevatorMaxDeg = 25f;
        public const float RudderMaxDeg = 25f;
        public const float StickMaxDeg = 6f;

        /// <summary>
        /// Looked up with Transform.Find directly under each wheel root in Initialize, so the
        /// visual must be an immediate child; if it is absent, the wheel visual stays null.
        /// </summary>
        private const string WheelVisualChildName = "WheelVisual";

        // Cached hull-part refs (Awake -> FindByName).
        private Rigidbody _rb;
        /// <summary>
        /// Any of these stays null when the hierarchy has no child with the looked-up name.
        /// </summary>
        private Transform _aileronUpperL, _aileronUpperR;
        private Transform _aileronLowerL, _aileronLowerR;
        private Transform _elevatorL, _elevatorR;
        private Transform _rudderHinge;
        private Transform _stickPivot;
        private Transform _propellerRoot;
        private Transform _wheelRootL, _wheelRootR;
        private Transform _wheelVisualL, _wheelVisualR;
        /// <summary>
        /// Taken from the wheel root's SphereCollider; it is 0 when the root or a SphereCollider is
        /// missing, because a collider of another shape leaves the wheel collider null.
        /// </summary>
        private float _wheelRadiusL, _wheelRadiusR;
        private Collider _wheelColliderL, _wheelColliderR; // wheel contact colliders
        private Collider _tailSkidColliderL, _tailSkidColliderR; // tail-skid contact colliders
        private float _wheelAngularSpeedRadL, _wheelAngularSpeedRadR;
        // Named ground-sample points (Gear_Wheel_L / Gear_Wheel_R / Gear_TailSkid_L /
        // Gear_TailSkid_R, those that carry a collider). Built once in Initialize and
        // sampled by GroundContactFraction.
        private Transform[] _groundSamplePoints;
        /// <summary>
        /// Parallel to _groundSamplePoints: entry i is the Collider of point i, so both arrays have
        /// the same length and order.
        /// </summary>
        private Collider[] _groundSampleColliders;
        // True when at least one WHEEL (not just the tail) contacted in
        // GroundContactFraction's last call.
        private bool _wheelGroundContact;
        /// <summary>
        /// Set together with _wheelGroundContact in GroundContactFraction, but only when a wheel
        /// probe's clearance is at most WheelBrakeContactClearanceMeters (5 cm), so a wheel can
        /// count as touching without counting for braking.
        /// </summary>
        private bool _wheelBrakeContact;
        private const float WheelBrakeContactClearanceMeters = 0.05f;
        private float _lastLiftAlongNormalNewtons;
        private WaterSamplePart[] _waterSampleParts;
        private AviationWaterEffects _waterEffects;
        private AviationDamagePresentation _damagePresentation;
        private AviationGroundContactPresentation _groundContactPresentation;
        private AviationNoiseStaticTarget _noiseStaticTarget;

        public float LastWaterImmersion01 { get; private set; }
        public float LastWaterFloodedFraction { get { return _floodedFraction; } }
        public bool IsEngineDrowned { get { return _engineDrowned; } }
        private bool _engineDrowned;

        private float _floodedFraction;
        private bool _wasFullyFloodedForTransition;
        private bool _wasImmersedForTransition;

        /// <summary>
        /// Assigned only through DebugSetWaterLevelQueryOverride; passing null clears it.
        /// </summary>
        private WaterLevelQuery _debugWaterLevelQueryOverride;

        public void DebugSetWaterLevelQueryOverride(WaterLevelQuery query)
        {
            _debugWaterLevelQueryOverride = query;
        }

        public Func<Vector3, bool> DebugWaterRegionReadyOverride;
        internal const float WaterLevelSentinelMax = -9999f;
        private bool _settleDiagnosticLogged;
        /// <summary>
        /// Initialize sets this flag and records the spawn tilt, so the settle diagnostic is armed
        /// from the first frame.
        /// </summary>
        private bool _settleDiagnosticStarted;
        private float _settleDiagnosticElapsedSeconds;
        private float _settleDiagnosticMaxSpeed;
        private float _settleDiagnosticMaxAngularSpeed;
        private int _settleDiagnosticSettledStreak;

        private bool _waterEscapeDiagnosticActive;
        private bool _waterEscapeDiagnosticLogged;
        private bool _waterEscapeImmediateLogged;
        private float _waterEscapeDiagnosticElapsedSeconds;
        private Vector3 _waterEscapeSelectedPoint;
        private float _waterEscapeSurfaceY;
        private Transform _waterEscapePlayerTransform;
        private float _waterEscapeMinCapsuleClearanceToHull;
        private string _waterEscapeMinClearanceBlocker;
        private Vector3 _waterEscapeHullVelocityAtDetach;
        private Vector3 _waterEscapeHullPositionAtDetach;

        /// <summary>
        /// Nullable, so an unset override can be told apart from a zero vector, a zero intensity or
        /// a zero direction.
        /// </summary>
        private Vector3? _debugWindOverride;
        private float? _debugStormRawIntensityOverride;
        private Vector3? _debugStormMappingWindDirOverride;
        private bool _debugAerodynamicsDisabled;

        private float _throttle01;
        private AviationMath.EngineLifecycleState _engineState;
        private float _engineStateTimer;
        private float _engineRpm01;
        private float _propellerSpeed01;
        private double _engineClockSeconds;

        private float _fuelUnits;
        private float _nextFlightTrace;

        private bool _parkingBrake;

        private float _pitchCommand;
        private float _pitchInputRaw;
        private float _turnInputRaw;
        private float _rudderInputRaw;
        private float _rudderVisual01;
        private float _steerCommand;

        private bool _brakeHeld;
        private bool _dismountHeld;

        private float _dismountHoldTimer;  // for the hold-to-dismount progress bar

        private float _pitchVisual01;
        private float _turnVisual01;

        /// <summary>
        /// Initialize starts _health at AviationConfig.MaxHealth and the grace timer at
        /// AviationConfig.SpawnDamageGraceSeconds.
        /// </summary>
        private float _health;
        private float _spawnDamageGraceRemainingSeconds;
        private bool _destroyed;

        private bool _removalPending;
        private bool _releaseGaveUp;
        private AviationPilotRelease.Attachment _lastAttachment;
        private AviationPilotRelease.Outcome _pilotReleaseOutcome;
        private AviationPilotRelease.Attachment _debugAttachment; // runtime-test substitute surface
        /// <summary>
        /// Guards Initialize, so its body runs once even when it is called both from outside and
        /// from Awake.
        /// </summary>
        private bool _initialized;

        // --- Black box (crash recorder) state -------------------------------
        private static int _nextFlightSequence;
        /// <summary>
        /// A fresh GUID in "N" format (32 hex digits without hyphens), generated in Initialize, so
        /// each spawned instance gets its own id.
        /// </summary>
        private string _aircraftId;
        private FlightRecorder _recorder;
        private bool _wasPilotedLastFixedUpdate;
        private double _recorderElapsedSeconds;
        private double _flightRealtimeStart;
        /// <summary>
        /// Nullable, so "nothing recorded yet" is a separate state from a recorded false.
        /// </summary>
        private bool? _lastGroundedForRecorder;
        private bool? _lastStalledForRecorder;
        private bool? _lastSubmergedForRecorder;
        private bool? _lastInvalidForRecorder;
        private const double CollisionStaySummaryIntervalSeconds = 2d;
        private Vector3 _lastVelocityForAccel;
        private Vector3 _lastAngularVelocityForAccel;
        private bool _hasLastVelocityForAccel;
        private float _pitchTrueRaw;
        private float _rollTrueRaw;
        private float _rudderTrueRaw;
        private bool _brakeTrueRaw;
        private bool _gasTrueRaw;
        private bool _hasLastControlStateForRecorder;
        private float _lastPitchTrueRawForRecorder;
        private float _lastRollTrueRawForRecorder;
        private float _lastRudderTrueRawForRecorder;
        private bool _lastBrakeTrueRawForRecorder;
        private bool _lastGasTrueRawForRecorder;
        private bool _lastUiBlockedForRecorder;

        private AviationVegetationContacts _vegetationContacts;
        public Func<bool> DebugPilotedOverride;
        private const float GroundDustVerifiedContactClearanceMeters = 0.05f;
        private GroundMaterialQuery _debugGroundMaterialQueryOverride;
        private Func<Vector3, int> _debugGroundSurfaceQueryOverride;
        private float _lastFuelBurnUnitsPerSecond;
        private bool _hasIgnitionSwitch;
        public const float CrankFailSeconds = 1.15f;
        public const string PropellerTurningStartMessage = "The propeller is still turning.";
        public const string EmptyTankStartMessage = "Fuel tank empty - refuel at the tank behind the seat.";
        public const string AircraftDisabledStartMessage = "Aircraft is structurally disabled - repair required before starting.";

        private Vector3 _breakupLinearVelocity;
        private Vector3 _breakupAngularVelocity;
        private float _breakupCapturedAt;
        internal Func<float> DebugBreakupClock;

        #region geometry feedback

        private const float MaxPlausibleFeedbackDistanceMeters = 20f;

        #endregion

        #region impact episodes

        private bool _debugFirstImpactCaptured;

        private const int MaxTrackedImpactEpisodes = 24;

        private int _impactEpisodeStepCounter;

        #endregion

        private float _noisePulseTimer;

        /// <summary>
        /// Static, so one assignment affects every controller instance at once.
        /// </summary>
        public static List<NoiseCandidate> DebugNoiseCandidatesOverride;
        public static Func<BaseAI, bool> DebugRecheckNoiseEligibilityOverride;

        private bool _lastLoggedNoiseActive;
        private bool _hasLoggedNoiseOnce;

        private const int MaxPendingDamageEvents = 16;

        public const string FuelItemName = "Strong Spirits";
        public const string FuelItemPrefabName = "AviationStrongSpirits";

        #region fuel UI

        public const string TankFullMessage = "Not enough room for a full bottle of spirits.";
        public const string NoFuelItemMessage = "You need Strong Spirits to refuel.";

        #endregion

        private bool _variantUnreadable;
        private bool _wreckDecayThrewLogged;
        /// <summary>
        /// Static log counters are shared by all instances, not kept per aircraft.
        /// </summary>
        private static int s_wreckDecayLogs;
        private float _decayGroundFraction;
        private bool _decayStepPiloted;
        private AviationRainShelter _rainShelter;
        private bool _wreckDecaySamplesWereUnavailable;
        private static int s_wreckDecayUnavailableLogs;
        private const int MaxPendingFuelEvents = 16;
        private bool _heldWasKinematic;
        private static int s_worldHoldLogs;
        public Func<bool> DebugInsideActiveAreaOverride;
        public static bool? DebugFlightRecorderEnabledOverride;
        private double _parkedClock;
        private bool _parkedTiltFailureLogged;
        private const float FallbackAvatarCapsuleRadiusMeters = 0.35f;
        private const float FallbackAvatarCapsuleBaseOffsetMeters = 0.4f;
        private const float FallbackAvatarCapsuleTopOffsetMeters = 1.4f;
        public const string PropellerBlockedStartMessage = "Propeller is blocked - clear the obstruction before starting.";

        private AviationRotorContact _rotor;
        private bool _rotorInitTried;
        private double _rotorAngleDeg;
        private Vector3 _rotorPrevOrigin;
        private bool _rotorHasPrev;
        private bool _rotorBlocked;
        private int _rotorClearCheckSteps;
        private static int s_rotorLogs;
        private static int s_rotorMask;
        internal Action<object, HitData> DebugRotorHitObserver;
        internal static bool DebugLegacyRotorSolidRule;
        private const double WaterDetailFlushIntervalSeconds = 2d;

        private const float StormGustWingPointAreaFraction = 0.5f;
        private Vector3 _stormWingCentreL;
        private Vector3 _stormWingCentreR;
        private bool _stormWingCentresValid;
        private const float StormGustTailAreaSquareMeters = 1f;
        private const int StormGustSeed = 20260929;

        private const float PropWashMaxReachMeters = 7f;
        private const float PropWashMaxHeightMeters = 3f;
        private const float PropWashOriginAftMeters = 1f;
        private const float PropWashFaintSurfaceScale = 0.5f;
        private const float PropWashLobeProbeLiftMeters = 0.6f;
        private const float PropWashLobeGroundToleranceMeters = 0.5f;

        private const float GroundDustDiagnosticWindowSeconds = 3f;
        private const float GroundDustDiagnosticRearmAirborneSeconds = 1f;
        private const int GroundDustDiagnosticMaxWindows = 3;
        private bool _groundDustDiagnosticWindowActive;
        private float _groundDustDiagnosticWindowElapsed;
        private float _groundDustDiagnosticAirborneElapsed;
        private int _groundDustDiagnosticWindowsLogged;
        private GroundDustDiagnosticAccumulator[] _groundDustDiagnosticAccumulators;

        private const float AirborneWheelSpinDownRadPerSecondSquared = 10f;
        private const float WheelVisualGroundedWeightThreshold = 0.05f;

        /// <summary>
        /// Null when Initialize found no AviationNoiseStaticTarget on this object; otherwise it is
        /// the component's own flag.
        /// </summary>
        public bool? DebugNoiseStaticTargetRandomTarget
        {
            get { return _noiseStaticTarget != null ? _noiseStaticTarget.m_randomTarget : (bool?)null; }
        }

        public bool? DebugNoiseStaticTargetPrimaryTarget
        {
            get { return _noiseStaticTarget != null ? _noiseStaticTarget.m_primaryTarget : (bool?)null; }
        }

        public int? DebugNoiseListenerCount
        {
            get { return _noiseStaticTarget?.DebugListenerCount; }
        }

        /// <summary>
        /// Adds the component with both targeting flags cleared. Called before the controller's
        /// Initialize runs, the GetComponent call there picks up this instance as
        /// _noiseStaticTarget.
        /// </summary>
        public static AviationNoiseStaticTarget DebugAttachStaticTargetBeforeController(GameObject instance)
        {
            AviationNoiseStaticTarget target = instance.AddComponent<AviationNoiseStaticTarget>();
            target.m_primaryTarget = false;
            target.m_randomTarget = false;
            return target;
        }

        /// <summary>
        /// Reads 0 whenever dismount isn't held; otherwise the held time over the configured hold
        /// time, clamped. For example, 0.6 s held against a 1.5 s hold reads 0.4, and any time past
        /// the hold reads 1.
        /// </summary>
        public float DismountHoldProgress01
        {
            get
            {
                if (!_dismountHeld) return 0f;
                return Mathf.Clamp01(_dismountHoldTimer / AviationConfig.DismountHoldSeconds);
            }
        }

        public float Throttle01 { get { return _throttle01; } }
        public AviationMath.EngineLifecycleState EngineState { get { return _engineState; } }
        public float EngineRpm01 { get { return _engineRpm01; } }

        /// <summary>
        /// Reads 0 unless the engine is Running, not drowned and not structurally disabled. The
        /// stored lever value is left untouched, so it is returned again once all three conditions
        /// clear.
        /// </summary>
        private float EffectiveThrottle01
        {
            get
            {
                if (_engineState != AviationMath.EngineLifecycleState.Running || _engineDrowned || IsStructurallyDisabled)
                    return 0f;
                return _throttle01;
            }
        }

        /// <summary>
        /// Falls back to the hull's own transform when Initialize found no propeller root.
        /// </summary>
        public Transform EngineAnchor
        {
            get { return _propellerRoot != null ? _propellerRoot : transform; }
        }

        public float FuelUnits { get { return _fuelUnits; } }
        public float FuelCapacityUnits { get { return AviationConfig.FuelCapacityUnits; } }
        public float FuelUnitsPerItem { get { return AviationConfig.FuelUnitsPerItem; } }
        public float Health { get { return _health; } }
        public float MaxHealthUnits { get { return AviationConfig.MaxHealth; } }

        /// <summary>
        /// Always false while damage is disabled in config, even for a destroyed hull or zero
        /// health; otherwise true when destroyed or when health is at or below 0.
        /// </summary>
        public bool IsStructurallyDisabled
        {
            get { return AviationConfig.DamageEnabled && (_destroyed || _health <= 0f); }
        }

        public bool IsDestroyed { get { return _destroyed; } }

        /// <summary>
        /// The negated comparison also catches a zero, negative or NaN MaxHealth and returns 0
        /// instead of dividing. For example, health 30 of a 120 maximum gives 0.25.
        /// </summary>
        public float Health01
        {
            get
            {
                if (!(AviationConfig.MaxHealth > 0f)) return 0f;
                return Mathf.Clamp01(_health / AviationConfig.MaxHealth);
            }
        }

        public int DebugDestructionCount { get; private set; }
        public string DebugDestructionSource { get; private set; }
        public int DebugNativeDestructionEffectInstances { get; private set; }
        public string DebugPilotReleaseOutcome { get { return _pilotReleaseOutcome.ToString(); } }
        public int DebugPilotReleaseAttempts { get; private set; }
        public string DebugPilotReleaseDetail { get; private set; }
        public bool DebugPilotReleaseExhausted { get; private set; }
        public bool DebugPilotCleanupFailed { get; private set; }
        /// <summary>
        /// True only when removal is pending and the pilot release was abandoned.
        /// </summary>
        public bool DebugHullRetainedFailClosed { get { return _removalPending && _releaseGaveUp; } }
        public int DebugRetainedObservationCount { get; private set; }
        public int DebugOwnCollidersDisabled { get; private set; }

        /// <summary>
        /// Each call replaces the whole substitute attachment; any delegate passed as null stays
        /// null in it.
        /// </summary>
        public void DebugSetPilotAttachment(Func<bool> isAttached, Action normalDetach, Action forceClear, Action cleanup)
        {
            _debugAttachment = new AviationPilotRelease.Attachment
            {
                IsAttached = isAttached,
                NormalDetach = normalDetach,
                ForceClear = forceClear,
                Cleanup = cleanup,
            };
        }

        /// <summary>
        /// Prunes entries whose Unity object is gone (the == null test uses Unity's overloaded
        /// equality) or that are flagged _destroyed, then returns the shared list itself, so a
        /// caller holding the reference also sees later additions and removals.
        /// </summary>
        internal static IReadOnlyList<AviationController> LiveInstances
        {
            get
            {
                s_instances.RemoveAll(c => c == null || c._destroyed);
                return s_instances;
            }
        }

        public float? LastSideslipDeg { get; private set; }
        public Vector3 LastWindVelocity { get; private set; }

        /// <summary>
        /// Sets a static on FlightRecorder, so the override applies to every aircraft's recorder.
        /// </summary>
        public static void DebugSetStorageRootOverride(string path)
        {
            FlightRecorder.DebugStorageRootOverride = path;
        }

        /// <summary>
        /// Because Initialize is public and guarded, an earlier external call makes this call a
        /// no-op.
        /// </summary>
        private void Awake()
        {
            Initialize();
        }

        /// <summary>
        /// The null-conditional covers a disable that happens before Initialize created the
        /// tracker.
        /// </summary>
        private void OnDisable()
        {
            _vegetationContacts?.Dispose();
        }

        /// <summary>
        /// _initialized is set before any other step, so a second call returns immediately.
        /// </summary>
        public void Initialize()
        {
            if (_initialized) return;
            _initialized = true;

            _rb = GetComponent<Rigidbody>();
            _vegetationContacts = new AviationVegetationContacts(_rb);
            // Caps the speed at which the solver pushes the hull out of overlaps to 2 m/s and
            // raises the iteration counts above Unity's defaults of 6 and 1, trading CPU for more
            // accurate contact resolution.
            _rb.maxDepenetrationVelocity = 2f;
            _rb.solverIterations = 12;
            _rb.solverVelocityIterations = 8;

            _aircraftId = Guid.NewGuid().ToString("N");
            // Paired with the Unregister call in OnDestroy.
            FlightRecorderRegistry.Register(this);

            _aileronUpperL = FindByName("Wing_Upper_AileronHinge_L");
            _aileronUpperR = FindByName("Wing_Upper_AileronHinge_R");
            _aileronLowerL = FindByName("Wing_Lower_AileronHinge_L");
            _aileronLowerR = FindByName("Wing_Lower_AileronHinge_R");
            CacheStormWingCentres();
            _elevatorL = FindByName("Tail_ElevatorHinge_L");
            _elevatorR = FindByName("Tail_ElevatorHinge_R");
            // Takes the left rudder hinge if present, otherwise the right one, otherwise null.
            _rudderHinge = FindByName("Tail_RudderHinge_L") ?? FindByName("Tail_RudderHinge_R");
            _stickPivot = FindByName("Control_Stick_Pivot");
            _propellerRoot = FindByName("Propeller_Assembly_Root");
            // Captures each part's spawn-time local rotation as its rest pose.
            if (_propellerRoot != null)
                _propellerBaseLocalRotation = _propellerRoot.localRotation;
            if (_stickPivot != null)
                _stickPivotBaseLocalRotation = _stickPivot.localRotation;

            _wheelRootL = FindByName("Gear_Wheel_L");
            _wheelRootR = FindByName("Gear_Wheel_R");
            // Transform.Find with a plain name searches only direct children, not deeper
            // descendants.
            _wheelVisualL = _wheelRootL != null ? _wheelRootL.Find(WheelVisualChildName) : null;
            _wheelVisualR = _wheelRootR != null ? _wheelRootR.Find(WheelVisualChildName) : null;
            // Only a SphereCollider counts here. Its radius is in local units and is not scaled by
            // the transform.
            _wheelColliderL = _wheelRootL != null && _wheelRootL.TryGetComponent(out SphereCollider sphereL) ? sphereL : null;
            _wheelColliderR = _wheelRootR != null && _wheelRootR.TryGetComponent(out SphereCollider sphereR) ? sphereR : null;
            _wheelRadiusL = _wheelColliderL is SphereCollider wheelL ? wheelL.radius : 0f;
            _wheelRadiusR = _wheelColliderR is SphereCollider wheelR ? wheelR.radius : 0f;
            // The tail skids accept any Collider type, unlike the wheels.
            _tailSkidColliderL = FindByName("Gear_TailSkid_L")?.GetComponent<Collider>();
            _tailSkidColliderR = FindByName("Gear_TailSkid_R")?.GetComponent<Collider>();

            // Points without a collider are dropped, so the array holds zero to four entries in
            // the listed order. GroundContactFraction divides by this count, so with only the two
            // wheels present each one counts for half.
            _groundSamplePoints = new[]
            {
                FindByName("Gear_Wheel_L"),
                FindByName("Gear_Wheel_R"),
                FindByName("Gear_TailSkid_L"),
                FindByName("Gear_TailSkid_R"),
            }.Where(t => t != null && t.GetComponent<Collider>() != null).ToArray();
            // Built from the already-filtered points, so index i matches in both arrays.
            _groundSampleColliders = _groundSamplePoints.Select(t => t.GetComponent<Collider>()).ToArray();

            _waterSampleParts = BuildWaterSampleParts();
            // Each presentation component is optional; a missing one leaves its field null and its
            // Initialize is skipped.
            _waterEffects = GetComponent<AviationWaterEffects>();
            _waterEffects?.Initialize();
            _damagePresentation = GetComponent<AviationDamagePresentation>();
            _damagePresentation?.Initialize();
            _groundContactPresentation = GetComponent<AviationGroundContactPresentation>();
            _groundContactPresentation?.Initialize();
            _noiseStaticTarget = GetComponent<AviationNoiseStaticTarget>();

            Debug.Log(string.Format(
                "AVIATION_PRESENTATION_SPAWN_DIAGNOSTIC: damageEnabled={0} groundDustEnabled={1} | damagePresentation=[{2}] | groundDustPresentation=[{3}]",
                AviationConfig.DamageEnabled,
                AviationConfig.GroundDustEnabled,
                _damagePresentation != null ? _damagePresentation.DescribeRuntimeStateForDiagnostics() : "component-missing",
                _groundContactPresentation != null ? _groundContactPresentation.DescribeRuntimeStateForDiagnostics() : "component-missing"));

            _settleDiagnosticStarted = true;
            // The angle between the hull's up axis and world up: 0 when upright and 90 when lying
            // on its side.
            _settleDiagnosticInitialTiltFromUpDeg = Vector3.Angle(transform.up, Vector3.up);
            // Realtime is not affected by Time.timeScale or by pauses in the physics clock.
            _spawnRealtime = Time.realtimeSinceStartup;
            _health = AviationConfig.MaxHealth;
            _spawnDamageGraceRemainingSeconds = AviationConfig.SpawnDamageGraceSeconds;
            // The Contains check stops a repeated registration from adding a duplicate to the
            // shared list.
            if (!s_instances.Contains(this))
                s_instances.Add(this);

            // Runs last, after every cache and component above has been set up.
            EnterUnattendedSafeState();
        }

        /// <summary>
        /// Removes the instance from the live list first, then releases the contacts, notifies the
        /// patches with this rigidbody, closes the recorder with reason "destroyed" and leaves the
        /// registry.
        /// </summary>
        private void OnDestroy()
        {
            s_instances.Remove(this);
            _vegetationContacts?.Dispose();
            AviationPatches.OnAircraftDestroyed(_rb);
            CloseRecorder("destroyed");
            FlightRecorderRegistry.Unregister(this);
        }

        public void CloseRecorderForPluginUnload()
        {
            // The same close as in OnDestroy, tagged with the reason "pluginUnload".
            CloseRecorder("pluginUnload");
        }

        /// <summary>
        /// Includes inactive objects and the root itself. With duplicate names, the first match in
        /// GetComponentsInChildren order wins, and each call rescans the whole hierarchy.
        /// </summary>
        private Transform FindByName(string objectName)
        {
            return transform.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == objectName);
        }

        /// <summary>
        /// A debug override short-circuits everything else. Otherwise the local player's attach
        /// point must sit under this hull's rigidbody, and GetComponentInParent returns the nearest
        /// Rigidbody up the chain, so a point under a nested rigidbody does not match.
        /// </summary>
        public bool IsPilotedByLocalPlayer()
        {
            if (DebugPilotedOverride != null)
                return DebugPilotedOverride();

            Player player = Player.m_localPlayer;
            if (player == null) return false;

            Transform attachPoint = player.GetAttachPoint();
            if (attachPoint == null) return false;

            return attachPoint.GetComponentInParent<Rigidbody>() == _rb;
        }

        /// <summary>
        /// Returns true at the first matching check; losing application focus alone is enough to
        /// block input.
        /// </summary>
        internal static bool IsUiBlockingInput()
        {
            if (!Application.isFocused) return true;
            if (Settings.instance != null || AviationInput.CustomGuiBlocked) return true;
            if (GameCamera.InFreeFly()) return true;
            if (Chat.instance != null && Chat.instance.HasFocus()) return true;
            if (Menu.IsVisible()) return true;
            if (Console.IsVisible()) return true;
            if (TextInput.IsVisible()) return true;
            if (Minimap.InTextInput()) return true;
            if (InventoryGui.IsVisible()) return true;
            if (StoreGui.IsVisible()) return true;
            if (Hud.IsPieceSelectionVisible()) return true;
            return false;
        }

        public bool IsGrounded()
        {
            Vector3 averageGroundNormal;
            return IsGrounded(out averageGroundNormal);
        }

        /// <summary>
        /// Also refreshes the wheel-contact flags. For example, with four sample points, two at
        /// full weight give 0.5 and count as grounded, while one full and one half weight give
        /// 0.375 and do not.
        /// </summary>
        public bool IsGrounded(out Vector3 averageGroundNormal)
        {
            return GroundContactFraction(out averageGroundNormal) >= 0.5f;
        }

        /// <summary>
        /// The ray starts 15 cm above the collider's bottom, at its bounds centre, and reaches that
        /// lift plus the configured length, so clearance is measured from the collider's bottom.
        /// Ground above the bottom yields a negative clearance: a hit at 0.10 m gives -0.05.
        /// </summary>
        private ProbeHitResult ProbeGroundContact(Collider sampleCollider)
        {
            const float probeLiftMeters = 0.15f;
            float rayLength = AviationConfig.GroundedRayLengthMeters;
            Bounds bounds = sampleCollider.bounds;
            Vector3 origin = new Vector3(bounds.center.x, bounds.min.y + probeLiftMeters, bounds.center.z);

            float nearestDistance = float.PositiveInfinity;
            Vector3 nearestNormal = Vector3.zero;
            Vector3 nearestPoint = Vector3.zero;
            Collider nearestCollider = null;
            // A mask of -1 covers every layer, and trigger colliders are ignored.
            foreach (RaycastHit hit in Physics.RaycastAll(origin, Vector3.down, rayLength + probeLiftMeters, -1, QueryTriggerInteraction.Ignore))
            {
                // Skips colliders whose nearest rigidbody is this hull, anything belonging to a
                // player, and soft vegetation.
                if (hit.collider.GetComponentInParent<Rigidbody>() == _rb) continue;
                if (hit.collider.GetComponentInParent<Player>() != null) continue;
                if (AviationVegetationContacts.IsSoftVegetation(hit.collider)) continue;
                // Rejects surfaces steeper than about 72.5 degrees (normal.y below 0.3).
                // RaycastAll returns hits unsorted, so the nearest hit is tracked by hand, and the
                // first of any equal distances is kept.
                if (hit.normal.y < 0.3f || hit.distance >= nearestDistance) continue;

                nearestDistance = hit.distance;
                nearestNormal = hit.normal;
                nearestPoint = hit.point;
                nearestCollider = hit.collider;
            }

            bool found = !float.IsPositiveInfinity(nearestDistance);
            // A miss reports 0 clearance and 0 weight; callers must check Hit to tell a miss from
            // real zero-clearance contact.
            float clearance = found ? nearestDistance - probeLiftMeters : 0f;
            float weight = found ? AviationMath.ContactWeight(clearance, rayLength) : 0f;
            return new ProbeHitResult(found, clearance, weight, nearestPoint, nearestNormal, nearestCollider);
        }

        public float GroundContactFraction(out Vector3 averageGroundNormal)
        {
            return GroundContactFraction(out averageGroundNormal, null);
        }

        /// <summary>
        /// Resets the normal and both wheel flags on every call, and fills probeDetail with exactly
        /// one entry per sample point, misses included. For example, with four points where the
        /// wheels weigh 1 and 0.8 and both skids miss, the fraction is 1.8 / 4 = 0.45 and the hull
        /// is not grounded.
        /// </summary>
        public float GroundContactFraction(out Vector3 averageGroundNormal, List<GearProbeDetail> probeDetail)
        {
            averageGroundNormal = Vector3.up;
            _wheelGroundContact = false;
            _wheelBrakeContact = false;
            probeDetail?.Clear();
            // With no sample points, the result is 0 with an up normal and both wheel flags false.
            if (_groundSamplePoints.Length == 0) return 0f;

            float totalWeight = 0f;
            Vector3 weightedNormal = Vector3.zero;
            for (int i = 0; i < _groundSamplePoints.Length; i++)
            {
                Transform point = _groundSamplePoints[i];
                ProbeHitResult probe = ProbeGroundContact(_groundSampleColliders[i]);
                if (probe.Hit && probe.Weight > 0f)
                {
                    // Wheels are recognised by name prefix; tail-skid hits add weight and normal
                    // but never set the wheel flags.
                    if (point.name.StartsWith("Gear_Wheel_"))
                    {
                        _wheelGroundContact = true;
                        if (probe.ClearanceMeters <= WheelBrakeContactClearanceMeters)
                            _wheelBrakeContact = true;
                    }
                    totalWeight += probe.Weight;
                    weightedNormal += probe.Normal * probe.Weight;
                }

                if (probeDetail != null)
                {
                    // The collider and layer names are read only for hits, so a miss reports null
                    // names.
                    bool hasCollider = probe.Hit && probe.Collider != null;
                    probeDetail.Add(new GearProbeDetail
                    {
                        Name = point.name,
                        Hit = probe.Hit,
                        ClearanceMeters = probe.Hit ? probe.ClearanceMeters : (float?)null,
                        Weight = probe.Weight,
                        HitColliderName = hasCollider ? probe.Collider.name : null,
                        HitLayerName = hasCollider ? LayerMask.LayerToName(probe.Collider.gameObject.layer) : null,
                        HitNormal = probe.Hit ? probe.Normal : (Vector3?)null,
                    });
                }
            }

            // With no weighted hit, the normal stays Vector3.up rather than normalising a zero
            // vector.
            if (totalWeight > 0f)
                averageGroundNormal = weightedNormal.normalized;
            return Mathf.Clamp01(totalWeight / _groundSamplePoints.Length);
        }

        /// <summary>
        /// Convenience overload that discards the diagnostic output.
        /// </summary>
        private GroundDustContactSample SampleGroundContactForPresentation(Collider probeCollider)
        {
            GroundDustDiagnosticInfo diagnostic;
            return SampleGroundContactForPresentation(probeCollider, out diagnostic);
        }
    }
}
