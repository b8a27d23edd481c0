/*
 * Holds the aircraft controller's state fields and its setup, teardown and ground-contact sensing.
 * Awake calls Initialize, which runs only once. Initialize finds the hinge, wheel and gear
 * transforms by name, tunes the rigidbody, registers the controller with the flight recorder
 * registry and the static instance list, and finally enters the unattended safe state.
 * ProbeGroundContact casts one downward ray per gear collider. GroundContactFraction combines
 * those probes into a contact fraction, a weighted ground normal and two wheel-contact flags, and
 * IsGrounded compares that fraction with one half. Ground-dust sampling reuses the same probe.
 * OnDestroy reverses the registration.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using ValheimAviation.BlackBox;

namespace ValheimAviation
{
    public partial class AviationController : MonoBehaviour, IDestructible
    {
        // Control-surface and stick travel at full -1..1 command.
        public const float AileronMaxDeg = 25f;
        public const float ElevatorMaxDeg = 25f;
        public const float RudderMaxDeg = 25f;
        public const float StickMaxDeg = 6f;
        /// <summary>
        /// Looked up only among the direct children of each wheel root by Transform.Find. A wheel
        /// root without such a child leaves its visual null.
        /// </summary>
        private const string WheelVisualChildName = "WheelVisual";

        /// <summary>
        /// Fetched from the same GameObject in Initialize. The ground probes compare hit bodies
        /// against it to skip the aircraft's own colliders, and IsPilotedByLocalPlayer compares the
        /// player's attach point against it.
        /// </summary>
        private Rigidbody _rb;
        /// <summary>
        /// Each hinge, pivot and root below is found by exact name in Initialize. Each one stays
        /// null when the prefab has no object of that name.
        /// </summary>
        private Transform _aileronUpperL;
        private Transform _aileronUpperR;
        private Transform _aileronLowerL;
        private Transform _aileronLowerR;
        private Transform _elevatorL;
        private Transform _elevatorR;
        /// <summary>
        /// Holds the left rudder hinge when one exists, and otherwise the right one.
        /// </summary>
        private Transform _rudderHinge;
        private Transform _stickPivot;
        private Transform _propellerRoot;
        private Transform _wheelRootL;
        private Transform _wheelRootR;
        private Transform _wheelVisualL;
        private Transform _wheelVisualR;
        /// <summary>
        /// Read from the wheel's SphereCollider radius, which is in the collider's local units. It
        /// is 0 when the wheel root has no SphereCollider.
        /// </summary>
        private float _wheelRadiusL;
        private float _wheelRadiusR;
        /// <summary>
        /// Set only when the wheel root carries a SphereCollider. A wheel with any other collider
        /// type leaves this null.
        /// </summary>
        private Collider _wheelColliderL;
        private Collider _wheelColliderR;
        /// <summary>
        /// Unlike the wheels, the tail skids accept any Collider type.
        /// </summary>
        private Collider _tailSkidColliderL;
        private Collider _tailSkidColliderR;
        private float _wheelAngularSpeedRadL;
        private float _wheelAngularSpeedRadR;
        /// <summary>
        /// These two arrays are parallel: index i of _groundSampleColliders is the collider on
        /// _groundSamplePoints[i]. Both are built once in Initialize and hold between zero and four
        /// entries.
        /// </summary>
        private Transform[] _groundSamplePoints;
        private Collider[] _groundSampleColliders;
        /// <summary>
        /// Reset at the start of every GroundContactFraction call. It then turns true when any
        /// wheel probe reports a hit with positive weight, so it reflects only the latest call.
        /// </summary>
        private bool _wheelGroundContact;
        /// <summary>
        /// True only when a wheel probe both has weight and sits within
        /// WheelBrakeContactClearanceMeters of the ground. It implies _wheelGroundContact.
        /// </summary>
        private bool _wheelBrakeContact;
        /// <summary>
        /// For example, a wheel probe at 0.03 m clearance sets brake contact, while one at 0.08 m
        /// sets only ground contact.
        /// </summary>
        private const float WheelBrakeContactClearanceMeters = 0.05f;
        private float _lastLiftAlongNormalNewtons;
        private WaterSamplePart[] _waterSampleParts;
        private AviationWaterEffects _waterEffects;
        private AviationDamagePresentation _damagePresentation;
        private AviationGroundContactPresentation _groundContactPresentation;
        private AviationNoiseStaticTarget _noiseStaticTarget;
        /// <summary>
        /// Read by EffectiveThrottle01. While it is true, the effective throttle reads 0 whatever
        /// the pilot commands.
        /// </summary>
        private bool _engineDrowned;
        private float _floodedFraction;
        private bool _wasFullyFloodedForTransition;
        private bool _wasImmersedForTransition;
        private WaterLevelQuery _debugWaterLevelQueryOverride;
        public Func<Vector3, bool> DebugWaterRegionReadyOverride;

        internal const float WaterLevelSentinelMax = -9999f;

        /// <summary>
        /// Initialize sets the started flag and records the initial tilt.
        /// </summary>
        private bool _settleDiagnosticLogged;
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
        private Vector3? _debugWindOverride;
        private float? _debugStormRawIntensityOverride;
        private Vector3? _debugStormMappingWindDirOverride;
        private bool _debugAerodynamicsDisabled;
        /// <summary>
        /// The pilot's raw throttle. Consumers that should respect engine state use
        /// EffectiveThrottle01 instead.
        /// </summary>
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
        private float _dismountHoldTimer;
        private float _pitchVisual01;
        private float _turnVisual01;
        private float _health;
        private float _spawnDamageGraceRemainingSeconds;
        private bool _destroyed;
        private bool _removalPending;
        private bool _releaseGaveUp;
        /// <summary>
        /// _debugAttachment is filled only by DebugSetPilotAttachment.
        /// </summary>
        private AviationPilotRelease.Attachment _lastAttachment;
        private AviationPilotRelease.Outcome _pilotReleaseOutcome;
        private AviationPilotRelease.Attachment _debugAttachment;
        private bool _initialized;
        /// <summary>
        /// Static, so one counter is shared by every controller in the process.
        /// </summary>
        private static int _nextFlightSequence;
        /// <summary>
        /// Assigned in Initialize as a new GUID in "N" format: 32 hex digits with no hyphens. Every
        /// initialized instance gets a different id.
        /// </summary>
        private string _aircraftId;
        private FlightRecorder _recorder;
        private bool _wasPilotedLastFixedUpdate;
        private double _recorderElapsedSeconds;
        private double _flightRealtimeStart;
        /// <summary>
        /// These nullable flags start as null. That keeps "no value recorded yet" distinct from a
        /// recorded false.
        /// </summary>
        private bool? _lastGroundedForRecorder;
        private bool? _lastStalledForRecorder;
        private bool? _lastSubmergedForRecorder;
        private bool? _lastInvalidForRecorder;
        private const double CollisionStaySummaryIntervalSeconds = 2d;
        /// <summary>
        /// The last linear and angular velocity. _hasLastVelocityForAccel tells whether this pair
        /// holds a real sample yet.
        /// </summary>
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

        /// <summary>
        /// These test properties read null when no noise-static component was found in Initialize.
        /// </summary>
        public bool? DebugNoiseStaticTargetRandomTarget => _noiseStaticTarget != null ? (bool?)_noiseStaticTarget.m_randomTarget : null;
        public bool? DebugNoiseStaticTargetPrimaryTarget => _noiseStaticTarget != null ? (bool?)_noiseStaticTarget.m_primaryTarget : null;
        public int? DebugNoiseListenerCount => _noiseStaticTarget?.DebugListenerCount;

        /// <summary>
        /// Test-only hook: adds the noise-static component to an instance with
        /// both target flags cleared. Production code must not call this.
        /// </summary>
        public static AviationNoiseStaticTarget DebugAttachStaticTargetBeforeController(GameObject instance)
        {
            // Initialize picks this component up once with GetComponent. It therefore must be
            // added before the controller initializes, or the controller never sees it.
            AviationNoiseStaticTarget component = instance.AddComponent<AviationNoiseStaticTarget>();
            component.m_primaryTarget = false;
            component.m_randomTarget = false;
            return component;
        }

        /// <summary>Last computed water immersion ratio in 0..1.</summary>
        public float LastWaterImmersion01 { get; private set; }

        /// <summary>Flood-weighted submerged fraction of the whole hull (0..1).</summary>
        public float LastWaterFloodedFraction => _floodedFraction;

        /// <summary>Whether the engine is drowned by saltwater.</summary>
        public bool IsEngineDrowned => _engineDrowned;

        /// <summary>Test-only hook: installs a fixed water-level query in place
        /// of the sampled water level.</summary>
        public void DebugSetWaterLevelQueryOverride(WaterLevelQuery query) => _debugWaterLevelQueryOverride = query;

        /// <summary>
        /// Progress of the held dismount input. It is 0 whenever the input is not held.
        /// </summary>
        public float DismountHoldProgress01
        {
            get
            {
                if (!_dismountHeld) return 0f;
                // For example, a timer of 0.5 s against a hold time of 2 s gives 0.25. The clamp
                // caps the value at 1 once the timer passes the hold time.
                return Mathf.Clamp01(_dismountHoldTimer / AviationConfig.DismountHoldSeconds);
            }
        }

        public float Throttle01 => _throttle01;
        public AviationMath.EngineLifecycleState EngineState => _engineState;
        public float EngineRpm01 => _engineRpm01;

        /// <summary>Throttle as commanded by the pilot, gated by the engine state:
        /// reads 0 unless the engine is running, not drowned and the aircraft
        /// is not structurally disabled.</summary>
        private float EffectiveThrottle01 =>
            _engineState == AviationMath.EngineLifecycleState.Running && !_engineDrowned && !IsStructurallyDisabled
                ? _throttle01
                : 0f;

        /// <summary>
        /// The propeller root, or the controller's own transform if the prefab
        /// lacks that marker.
        /// </summary>
        public Transform EngineAnchor => _propellerRoot != null ? _propellerRoot : transform;

        public float FuelUnits => _fuelUnits;
        public float FuelCapacityUnits => AviationConfig.FuelCapacityUnits;
        public float FuelUnitsPerItem => AviationConfig.FuelUnitsPerItem;
        public float Health => _health;
        public float MaxHealthUnits => AviationConfig.MaxHealth;
        /// <summary>
        /// Returns false whenever damage is disabled in config, even for a destroyed hull or one at
        /// zero health.
        /// </summary>
        public bool IsStructurallyDisabled => AviationConfig.DamageEnabled && (_destroyed || _health <= 0f);
        public bool IsDestroyed => _destroyed;
        /// <summary>
        /// For example, 30 health out of 120 gives 0.25, and negative health clamps to 0. A
        /// non-positive max health returns 0 instead of dividing by it.
        /// </summary>
        public float Health01 => AviationConfig.MaxHealth > 0f
            ? Mathf.Clamp01(_health / AviationConfig.MaxHealth)
            : 0f;

        /// <summary>Test-only: how many times the destruction owner has run on
        /// this controller.</summary>
        public int DebugDestructionCount { get; private set; }
        /// <summary>Test-only: which cause triggered the most recent
        /// destruction, or null if it has never run.</summary>
        public string DebugDestructionSource { get; private set; }
        /// <summary>Test-only: how many native destruction effect instances
        /// this controller has detonated.</summary>
        public int DebugNativeDestructionEffectInstances { get; private set; }

        /// <summary>Test-only: the outcome of the most recent pilot-release
        /// attempt.</summary>
        public string DebugPilotReleaseOutcome => _pilotReleaseOutcome.ToString();

        /// <summary>Test-only: how many release+verify attempts the most recent
        /// pilot-release run made.</summary>
        public int DebugPilotReleaseAttempts { get; private set; }

        /// <summary>Test-only detail for the most recent pilot-release run.</summary>
        public string DebugPilotReleaseDetail { get; private set; }

        /// <summary>Test-only: whether the most recent pilot-release run
        /// exhausted its retry budget.</summary>
        public bool DebugPilotReleaseExhausted { get; private set; }

        /// <summary>Test-only: whether the most recent pilot-release run's
        /// cleanup sequence failed.</summary>
        public bool DebugPilotCleanupFailed { get; private set; }

        /// <summary>Test-only: whether the hull is currently retained after
        /// the pilot release gave up.</summary>
        public bool DebugHullRetainedFailClosed => _removalPending && _releaseGaveUp;

        /// <summary>Test-only: how many observations have run while the hull
        /// was retained.</summary>
        public int DebugRetainedObservationCount { get; private set; }

        /// <summary>Test-only: how many own colliders this controller's
        /// release-failure handling has disabled.</summary>
        public int DebugOwnCollidersDisabled { get; private set; }

        /// <summary>Test-only: replaces the default pilot-attachment closures
        /// with a scripted fake.</summary>
        public void DebugSetPilotAttachment(Func<bool> isAttached, Action normalDetach, Action forceClear, Action cleanup)
        {
            // Each call replaces any earlier fake attachment as a whole. There is no way to
            // override only one of the four closures.
            _debugAttachment = new AviationPilotRelease.Attachment
            {
                IsAttached = isAttached,
                NormalDetach = normalDetach,
                ForceClear = forceClear,
                Cleanup = cleanup
            };
        }

        /// <summary>
        /// Every live aviation controller, enumerated without FindObjectOfType,
        /// pruning destroyed or missing entries.
        /// </summary>
        internal static IReadOnlyList<AviationController> LiveInstances
        {
            get
            {
                // Pruning runs on every read. The cast makes the comparison use Unity's overloaded
                // equality, so native objects that were destroyed but still referenced are removed
                // too. The caller receives the live list, not a copy, so later Add or Remove calls
                // show through it.
                s_instances.RemoveAll(c => c == (UnityEngine.Object)null || c._destroyed);
                return s_instances;
            }
        }

        public float? LastSideslipDeg { get; private set; }
        public Vector3 LastWindVelocity { get; private set; }

        /// <summary>
        /// Static, so the override applies to every flight recorder, not just this aircraft's.
        /// </summary>
        public static void DebugSetStorageRootOverride(string path) => FlightRecorder.DebugStorageRootOverride = path;

        /// <summary>
        /// Initialize is public and guarded, so a caller may run it earlier and the call from Awake
        /// then does nothing.
        /// </summary>
        private void Awake()
            => Initialize();

        /// <summary>
        /// Initialize runs only once per instance, so re-enabling the object does not create a new
        /// vegetation contact tracker.
        /// </summary>
        private void OnDisable()
            => _vegetationContacts?.Dispose();

        public void Initialize()
        {
            // The flag is set before any work. A nested or repeated call therefore returns at
            // once, even if setup fails partway.
            if (_initialized) return;
            _initialized = true;

            _rb = GetComponent<Rigidbody>();
            _vegetationContacts = new AviationVegetationContacts(_rb);
            // Caps the speed at which overlaps are pushed apart at 2 m/s. It also raises the
            // solver iteration counts for this body only.
            _rb.maxDepenetrationVelocity = 2f;
            _rb.solverIterations = 12;
            _rb.solverVelocityIterations = 8;
            // The id is newly generated on every Initialize. Nothing shown carries it across a
            // reload.
            _aircraftId = Guid.NewGuid().ToString("N");
            // Registration happens before any parts are looked up, so the registry holds this
            // controller even if later lookups leave fields null.
            FlightRecorderRegistry.Register(this);

            // Each FindByName call scans the whole hierarchy again, including inactive children.
            _aileronUpperL = FindByName("Wing_Upper_AileronHinge_L");
            _aileronUpperR = FindByName("Wing_Upper_AileronHinge_R");
            _aileronLowerL = FindByName("Wing_Lower_AileronHinge_L");
            _aileronLowerR = FindByName("Wing_Lower_AileronHinge_R");
            // Runs after the four aileron hinges have been assigned.
            CacheStormWingCentres();
            _elevatorL = FindByName("Tail_ElevatorHinge_L");
            _elevatorR = FindByName("Tail_ElevatorHinge_R");
            // The ?? operator is reliable here because FirstOrDefault returns a true null when no
            // name matches.
            _rudderHinge = FindByName("Tail_RudderHinge_L") ?? FindByName("Tail_RudderHinge_R");
            _stickPivot = FindByName("Control_Stick_Pivot");
            _propellerRoot = FindByName("Propeller_Assembly_Root");
            // The rest rotations are captured only when the part exists. Otherwise they keep their
            // default value.
            if (_propellerRoot != null)
            {
                _propellerBaseLocalRotation = _propellerRoot.localRotation;
            }
            if (_stickPivot != null)
            {
                _stickPivotBaseLocalRotation = _stickPivot.localRotation;
            }
            _wheelRootL = FindByName("Gear_Wheel_L");
            _wheelRootR = FindByName("Gear_Wheel_R");
            _wheelVisualL = _wheelRootL != null ? _wheelRootL.Find(WheelVisualChildName) : null;
            _wheelVisualR = _wheelRootR != null ? _wheelRootR.Find(WheelVisualChildName) : null;
            // Only a SphereCollider is accepted, so a wheel with another collider type gets a null
            // collider and a radius of 0.
            _wheelColliderL = _wheelRootL != null && _wheelRootL.TryGetComponent<SphereCollider>(out var wheelL) ? wheelL : null;
            _wheelColliderR = _wheelRootR != null && _wheelRootR.TryGetComponent<SphereCollider>(out var wheelR) ? wheelR : null;
            _wheelRadiusL = (_wheelColliderL as SphereCollider)?.radius ?? 0f;
            _wheelRadiusR = (_wheelColliderR as SphereCollider)?.radius ?? 0f;
            _tailSkidColliderL = FindByName("Gear_TailSkid_L")?.GetComponent<Collider>();
            _tailSkidColliderR = FindByName("Gear_TailSkid_R")?.GetComponent<Collider>();
            // Wheels and skids with no Collider are dropped. As a result, GroundContactFraction
            // divides by however many remain, not by a fixed four.
            _groundSamplePoints = new[]
            {
                FindByName("Gear_Wheel_L"),
                FindByName("Gear_Wheel_R"),
                FindByName("Gear_TailSkid_L"),
                FindByName("Gear_TailSkid_R"),
            }.Where(t => t != null && t.GetComponent<Collider>() != null).ToArray();
            // Built from the filtered points in the same order, which keeps the two arrays aligned
            // by index.
            _groundSampleColliders = _groundSamplePoints.Select(t => t.GetComponent<Collider>()).ToArray();
            // Each presentation component is optional and is initialized only when present on the
            // same GameObject.
            _waterSampleParts = BuildWaterSampleParts();
            _waterEffects = GetComponent<AviationWaterEffects>();
            _waterEffects?.Initialize();
            _damagePresentation = GetComponent<AviationDamagePresentation>();
            _damagePresentation?.Initialize();
            _groundContactPresentation = GetComponent<AviationGroundContactPresentation>();
            _groundContactPresentation?.Initialize();
            _noiseStaticTarget = GetComponent<AviationNoiseStaticTarget>();

            // Release-readiness diagnostic: logs whether the presentation
            // components resolved on this spawn.
            UnityEngine.Debug.Log(
                "AVIATION_PRESENTATION_SPAWN_DIAGNOSTIC: " +
                $"damageEnabled={AviationConfig.DamageEnabled} " +
                $"groundDustEnabled={AviationConfig.GroundDustEnabled} " +
                $"| damagePresentation=[{(_damagePresentation != null ? _damagePresentation.DescribeRuntimeStateForDiagnostics() : "component-missing")}] " +
                $"| groundDustPresentation=[{(_groundContactPresentation != null ? _groundContactPresentation.DescribeRuntimeStateForDiagnostics() : "component-missing")}]");

            _settleDiagnosticStarted = true;
            // The angle from world up in degrees. For example, an upright spawn gives 0 and a hull
            // on its side gives 90.
            _settleDiagnosticInitialTiltFromUpDeg = Vector3.Angle(transform.up, Vector3.up);
            // Every spawn starts at full health with a fresh damage grace period.
            _health = AviationConfig.MaxHealth;
            _spawnDamageGraceRemainingSeconds = AviationConfig.SpawnDamageGraceSeconds;
            // Guarded so the instance appears in the static list only once.
            if (!s_instances.Contains(this))
            {
                s_instances.Add(this);
            }
            // Runs last, after every part and component above has been cached.
            EnterUnattendedSafeState();
        }

        private void OnDestroy()
        {
            // Leaving the static list first keeps LiveInstances from returning this controller
            // while the rest of teardown runs.
            s_instances.Remove(this);
            _vegetationContacts?.Dispose();
            AviationPatches.OnAircraftDestroyed(_rb);
            // The recorder is closed with the reason "destroyed" before the controller leaves the
            // registry.
            CloseRecorder("destroyed");
            FlightRecorderRegistry.Unregister(this);
        }

        public void CloseRecorderForPluginUnload() => CloseRecorder("pluginUnload");

        /// <summary>
        /// Includes inactive children and returns the first match in hierarchy order. Later objects
        /// with the same name are ignored, and null is returned when none match.
        /// </summary>
        private Transform FindByName(string objectName)
            => GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == objectName);

        /// <summary>
        /// Walks the player's attach point and checks whether it sits inside
        /// this aircraft's rigidbody. Returns false when no player is present
        /// or when the player is attached somewhere unrelated.
        /// </summary>
        public bool IsPilotedByLocalPlayer()
        {
            // When the test override is set, it decides the answer alone and the player is never
            // inspected.
            if (DebugPilotedOverride != null) return DebugPilotedOverride();

            var localPlayer = Player.m_localPlayer;
            if (localPlayer == null) return false;

            var attach = localPlayer.GetAttachPoint();
            if (attach == null) return false;

            // GetComponentInParent returns the nearest rigidbody above the attach point. The check
            // is therefore true only when that nearest body is this aircraft's.
            return attach.GetComponentInParent<Rigidbody>() == _rb;
        }

        /// <summary>
        /// Whether an open menu, text field or an unfocused window should keep
        /// flight input from reaching the aircraft.
        /// </summary>
        internal static bool IsUiBlockingInput()
        {
            // Any single condition blocks flight input. An unfocused application window is checked
            // first.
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

        /// <summary>
        /// Grounded when the weighted gear contact fraction reaches one half.
        /// </summary>
        public bool IsGrounded()
            => IsGrounded(out _);

        /// <summary>Grounded when the weighted gear contact fraction reaches one
        /// half, plus the contact-weighted average gear-contact normal (up where
        /// there is no contact).</summary>
        public bool IsGrounded(out Vector3 averageGroundNormal)
            => GroundContactFraction(out averageGroundNormal) >= 0.5f;

        /// <summary>
        /// Passes no detail list, so no per-probe records are built.
        /// </summary>
        public float GroundContactFraction(out Vector3 averageGroundNormal)
            => GroundContactFraction(out averageGroundNormal, null);

        private ProbeHitResult ProbeGroundContact(Collider sampleCollider)
        {
            // The ray starts 0.15 m above the collider's lowest point and is 0.15 m longer than
            // the grounded length. It therefore reaches exactly the grounded length below the
            // collider's bottom.
            float groundedRayLength = AviationConfig.GroundedRayLengthMeters;
            float maxRayLength = groundedRayLength + 0.15f;
            Bounds bounds = sampleCollider.bounds;
            var origin = new Vector3(
                bounds.center.x,
                bounds.min.y + 0.15f,
                bounds.center.z);
            float bestDistance = float.PositiveInfinity;
            var bestNormal = Vector3.zero;
            var bestPoint = Vector3.zero;
            Collider bestCollider = null;

            // Every layer is tested and trigger colliders are ignored. RaycastAll returns hits in
            // no guaranteed order, which is why the loop keeps the nearest one itself.
            foreach (var hit in Physics.RaycastAll(
                origin,
                Vector3.down,
                maxRayLength,
                ~0,
                QueryTriggerInteraction.Ignore))
            {
                var hitRb = hit.collider.GetComponentInParent<Rigidbody>();
                // Hits are skipped when they belong to this aircraft, to any player, or to soft
                // vegetation. Surfaces whose normal has a y below 0.3 are also skipped, which
                // rejects slopes steeper than about 72.5 degrees.
                if (hitRb == _rb) continue;
                if (hit.collider.GetComponentInParent<Player>() != null) continue;
                if (AviationVegetationContacts.IsSoftVegetation(hit.collider)) continue;
                if (hit.normal.y < 0.3f) continue;
                if (hit.distance >= bestDistance) continue;

                bestDistance = hit.distance;
                bestNormal = hit.normal;
                bestPoint = hit.point;
                bestCollider = hit.collider;
            }

            bool hitResult = !float.IsPositiveInfinity(bestDistance);
            // Clearance is measured from the collider's bottom. For example, a hit at 0.20 m gives
            // 0.05 m, and a hit at 0.10 m gives -0.05 m because the ground sits above the
            // collider's bottom.
            float verticalClearance = hitResult
                ? bestDistance - 0.15f
                : 0f;
            // With no hit, both clearance and weight are 0. Callers must check Hit, since a
            // clearance of 0 would otherwise look like touching.
            float weight = hitResult
                ? AviationMath.ContactWeight(verticalClearance, groundedRayLength)
                : 0f;
            return new ProbeHitResult(hitResult, verticalClearance, weight, bestPoint, bestNormal, bestCollider);
        }

        public float GroundContactFraction(out Vector3 averageGroundNormal, List<GearProbeDetail> probeDetail)
        {
            // The flags and the normal reset on every call. With no contact, the normal stays
            // world up.
            averageGroundNormal = Vector3.up;
            _wheelGroundContact = false;
            _wheelBrakeContact = false;
            probeDetail?.Clear();
            // This needs Initialize to have run, which fills _groundSamplePoints. With no sample
            // points the result is 0.
            if (_groundSamplePoints.Length == 0) return 0f;
            float contactWeightSum = 0f;
            var weightedNormal = Vector3.zero;

            for(int i = 0; i < _groundSamplePoints.Length; ++i)
            {
                var samplePoint = _groundSamplePoints[i];
                var sampleCollider = _groundSampleColliders[i];
                var reading = ProbeGroundContact(sampleCollider);

                if (reading.Hit && reading.Weight > 0f)
                {
                    // Only the wheels, identified by name prefix, set the wheel flags. Tail skids
                    // add weight and a normal but never set either flag.
                    if (samplePoint.name.StartsWith("Gear_Wheel_"))
                    {
                        _wheelGroundContact = true;
                        if (reading.ClearanceMeters <= WheelBrakeContactClearanceMeters)
                        {
                            _wheelBrakeContact = true;
                        }
                    }
                    contactWeightSum += reading.Weight;
                    // Each hit normal counts in proportion to its contact weight, so firmer
                    // contacts tilt the average more.
                    weightedNormal += reading.Normal * reading.Weight;
                }

                // When a detail list is supplied, it gets one entry per sample point, including
                // points that missed, in array order.
                if (probeDetail != null)
                {
                    probeDetail.Add(new GearProbeDetail
                    {
                        Name = samplePoint.name,
                        Hit = reading.Hit,
                        ClearanceMeters = reading.Hit ? (float?)reading.ClearanceMeters : null,
                        Weight = reading.Weight,
                        HitColliderName = reading.Hit && reading.Collider != null ? reading.Collider.name : null,
                        HitLayerName = reading.Hit && reading.Collider != null ? LayerMask.LayerToName(reading.Collider.gameObject.layer) : null,
                        HitNormal = reading.Hit ? (Vector3?)reading.Normal : null,
                    });
                }
            }

            if (contactWeightSum > 0f)
            {
                averageGroundNormal = weightedNormal.normalized;
            }
            // For example, with four sample points, two wheels at weight 1 and both skids at 0
            // give 2/4 = 0.5, which counts as grounded. With only two sample points, a single
            // wheel at weight 1 also gives 0.5.
            return Mathf.Clamp01(contactWeightSum / _groundSamplePoints.Length);
        }

        private GroundDustContactSample SampleGroundContactForPresentation(Collider probeCollider)
            => SampleGroundContactForPresentation(probeCollider, out _);

        private GroundDustContactSample SampleGroundContactForPresentation(
            Collider probeCollider, out GroundDustDiagnosticInfo diagnostic)
        {
            // A missing collider yields an empty sample with infinite clearance and the reason
            // "no-probe-collider".
            if (probeCollider == null)
            {
                diagnostic = new GroundDustDiagnosticInfo(
                    float.PositiveInfinity, null, null, "no-probe-collider", float.NaN);
                return new GroundDustContactSample();
            }

            var reading = ProbeGroundContact(probeCollider);
            string diagnosticHitColliderName = reading.Hit && reading.Collider != null ? reading.Collider.name : null;
            string diagnosticHitColliderType = reading.Hit && reading.Collider != null ? reading.Collider.GetType().Name : null;
            // A probe counts as touching only when it hit within 0.05 m. Anything farther, or a
            // miss, returns an empty sample.
            if (!reading.Hit || reading.ClearanceMeters > GroundDustVerifiedContactClearanceMeters)
            {
                diagnostic = new GroundDustDiagnosticInfo(
                    reading.Hit ? reading.ClearanceMeters : float.PositiveInfinity,
                    diagnosticHitColliderName, diagnosticHitColliderType,
                    reading.Hit ? "not-touching" : "no-hit", float.NaN);
                return new GroundDustContactSample();
            }

            // The probe's velocity is taken relative to the surface's own rigidbody, so a moving
            // surface is measured against its own motion.
            var relativeVelocity = _rb.GetPointVelocity(probeCollider.transform.position);
            var surfaceBody = reading.Collider != null ? reading.Collider.attachedRigidbody : null;
            var surfaceVelocity = surfaceBody != null ? surfaceBody.GetPointVelocity(reading.Point) : Vector3.zero;
            var relative = relativeVelocity - surfaceVelocity;
            // The nose direction is flattened onto the ground plane. If the nose points almost
            // straight along the normal, with a projected length under 0.01, the raw forward is
            // used instead.
            var aircraftForward = Vector3.ProjectOnPlane(transform.forward, reading.Normal).normalized;
            if (aircraftForward.sqrMagnitude < 0.0001f) aircraftForward = transform.forward;
            // Cross(normal, forward) points to the aircraft's right on the ground in Unity's
            // left-handed axes. For example, up × forward gives +x.
            var travelRightward = Vector3.Cross(reading.Normal, aircraftForward);
            float speedForwardOnGround = Vector3.Dot(relative, aircraftForward);
            float speedLateralOnGround = Vector3.Dot(relative, travelRightward);
            // Only motion into the ground counts as sink. For example, -2 m/s along the normal
            // gives 2, while moving away gives 0.
            float sinkOntoGround = Mathf.Max(0f, -Vector3.Dot(relative, reading.Normal));
            // A contact point below the water surface raises no dust.
            float sampleWaterLevel = SampleWaterLevel(reading.Point);
            bool submergedSamplePoint = sampleWaterLevel > reading.Point.y;
            string sampleDiagnosticBranch;
            var surface = SampleDustSurface(reading.Point, reading.Collider, out sampleDiagnosticBranch);
            // The surface is still sampled, but a point below the water level has its dust surface
            // forced to None and its diagnostic reason set to "submerged". The returned sample
            // still reports contact.
            if (submergedSamplePoint) surface = AviationMath.DustSurface.None;
            diagnostic = new GroundDustDiagnosticInfo(
                reading.ClearanceMeters, diagnosticHitColliderName, diagnosticHitColliderType,
                submergedSamplePoint ? "submerged" : sampleDiagnosticBranch,
                sampleWaterLevel);
            return new GroundDustContactSample(
                true, surface, reading.Point, reading.Normal,
                speedForwardOnGround, speedLateralOnGround, sinkOntoGround);
        }

        /// <summary>
        /// Test-only hook: replaces the local-player piloting check.
        /// </summary>
        public Func<bool> DebugPilotedOverride;

        // Maximum probe clearance at which a gear counts as touching for ground dust.
        private const float GroundDustVerifiedContactClearanceMeters = 0.05f;

        /// <summary>
        /// Test-only hook: replaces the ground material query used for the
        /// ground-dust presentation. null (the default) keeps the shipping
        /// query path.
        /// </summary>
        private GroundMaterialQuery _debugGroundMaterialQueryOverride;

        private Func<Vector3, int> _debugGroundSurfaceQueryOverride;

        private float _lastFuelBurnUnitsPerSecond;

        public const string EmptyTankStartMessage = "Fuel tank empty - refuel at the tank behind the seat.";
        public const string AircraftDisabledStartMessage = "Aircraft is structurally disabled - repair required before starting.";
        private Vector3 _breakupLinearVelocity;
        private Vector3 _breakupAngularVelocity;
        private float _breakupCapturedAt;
        internal Func<float> DebugBreakupClock;

        private const float MaxPlausibleFeedbackDistanceMeters = 20f;
        private bool _debugFirstImpactCaptured;
        private const int MaxTrackedImpactEpisodes = 24;
        private int _impactEpisodeStepCounter;
        private float _noisePulseTimer;
        public static List<NoiseCandidate> DebugNoiseCandidatesOverride;
        public static Func<BaseAI, bool> DebugRecheckNoiseEligibilityOverride;
        private bool _lastLoggedNoiseActive;
        private bool _hasLoggedNoiseOnce;
        private const int MaxPendingDamageEvents = 16;
        public const string FuelItemName = "Strong Spirits";
        public const string FuelItemPrefabName = "AviationStrongSpirits";
        public const string TankFullMessage = "Not enough room for a full bottle of spirits.";
        public const string NoFuelItemMessage = "You need Strong Spirits to refuel.";
        private bool _wreckDecayThrewLogged;
        /// <summary>
        /// Static log counters such as this one are shared by every aircraft in the process, not
        /// counted per hull.
        /// </summary>
        private static int s_wreckDecayLogs;
        private float _decayGroundFraction;
        private bool _decayStepPiloted;
        private AviationRainShelter _rainShelter;
        private bool _wreckDecaySamplesWereUnavailable;
        private static int s_wreckDecayUnavailableLogs;
        private const int MaxPendingFuelEvents = 16;
        public static bool? DebugFlightRecorderEnabledOverride;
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
    }
}
