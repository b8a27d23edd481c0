/*
 * Holds the aircraft's tunables as BepInEx config entries and exposes each one as a read-only
 * static property that other code reads on demand. Each property resolves in a fixed order. A
 * public debug override comes first where one exists and is non-null, then the bound entry's
 * current value, then a literal fallback that also covers reads made before Bind runs. Bind must
 * be called with the plugin's ConfigFile to create the entries, and repeat calls return
 * immediately. DumpJsonForRecorder snapshots a subset of the resolved values into a JSON object
 * string built with the BlackBox JsonObjectWriter.
 */
using BepInEx.Configuration;
using UnityEngine;
using ValheimAviation.BlackBox;

namespace ValheimAviation {
    /// <summary>
    /// Static and never instantiated, so all state lives in the fields below and is shared
    /// process-wide. The ConfigEntry fields stay null until Bind assigns them. Reading a property
    /// before then is not an error: the null-conditional access yields null and the ?? falls
    /// through to the literal fallback.
    /// </summary>
    internal static class AviationConfig {
        /// <summary>
        /// Rudder key entries, stored as KeyCode enum values. They are bound with plain string
        /// descriptions and no AcceptableValueRange, so any KeyCode member read from the file is
        /// accepted as is.
        /// </summary>
        private static ConfigEntry<KeyCode> _rudderLeftKey;
        private static ConfigEntry<KeyCode> _rudderRightKey;
        // Engine rundown - taxi.
        private static ConfigEntry<float> _engineRundownSeconds;

        /// <summary>
        /// The Q/E fallback applies only while the entry field is null, that is before Bind.
        /// Afterwards the entry's Value is read on every access with no caching here, so a value
        /// changed through the entry is seen on the next read.
        /// </summary>
        internal static KeyCode RudderLeftKey => _rudderLeftKey?.Value ?? KeyCode.Q;
        internal static KeyCode RudderRightKey => _rudderRightKey?.Value ?? KeyCode.E;
        /// <summary>
        /// No debug override exists for this value. Once bound, it is the file value clamped by
        /// BepInEx to the 1..20 range given in Bind. Before binding it is 9 seconds.
        /// </summary>
        internal static float EngineRundownSeconds => _engineRundownSeconds?.Value ?? 9f;
        /// <summary>
        /// The private entry fields from here are grouped by subsystem: taxi and ground handling,
        /// brakes, dismount, camera, aerodynamics, wind and storm, water physics, water effects and
        /// ground dust. The config file's section names come from the Bind calls, not from this
        /// declaration order.
        /// </summary>
        private static ConfigEntry<float> _throttleRampPercentPerSecond;
        private static ConfigEntry<float> _maxThrustNewtons;
        private static ConfigEntry<float> _thrustFalloffSpeedMps;
        private static ConfigEntry<float> _lowSpeedThrustEfficiencyFloor;
        private static ConfigEntry<float> _lowSpeedThrustEfficiencyDipStartSpeedMps;
        private static ConfigEntry<float> _lowSpeedThrustEfficiencyDipEndSpeedMps;
        private static ConfigEntry<float> _steerTorqueNewtonMeters;
        private static ConfigEntry<float> _steerRampSpeedMps;
        private static ConfigEntry<float> _rollingResistanceCoefficient;
        private static ConfigEntry<float> _rollingResistanceRampSpeedMps;
        private static ConfigEntry<float> _groundThrustBonusNewtons;
        private static ConfigEntry<float> _groundThrustBonusFadeSpeedMps;
        private static ConfigEntry<float> _groundThrustBonusRampInSpeedMps;
        private static ConfigEntry<float> _groundDragBonusFraction;
        private static ConfigEntry<float> _groundElevatorTorqueBonusNewtonMeters;
        private static ConfigEntry<float> _groundElevatorTorqueBonusRampInSpeedMps;
        private static ConfigEntry<float> _groundThrustAlignmentExponent;
        private static ConfigEntry<float> _brakeForceNewtons;
        private static ConfigEntry<float> _brakeStaticThresholdMps;
        private static ConfigEntry<float> _dismountHoldSeconds;
        private static ConfigEntry<float> _safeDismountSpeedMps;
        private static ConfigEntry<float> _safeDismountAngularSpeedRadPerSec;
        private static ConfigEntry<float> _groundedRayLengthMeters;
        private static ConfigEntry<float> _controlSurfaceEaseDegPerSecond;
        private static ConfigEntry<float> _propellerMaxDegPerSecond;
        private static ConfigEntry<float> _cameraDistanceMeters;
        private static ConfigEntry<float> _cameraMaxDistanceMeters;
        private static ConfigEntry<float> _cameraPullbackRateMetersPerSecond;
        private static ConfigEntry<float> _cameraPullbackWindowSeconds;
        private static ConfigEntry<float> _wingAreaSquareMeters;
        private static ConfigEntry<float> _airDensityKgPerCubicMeter;
        private static ConfigEntry<float> _stallAngleDeg;
        private static ConfigEntry<float> _liftSlopePerRadian;
        private static ConfigEntry<float> _zeroLiftDragCoefficient;
        private static ConfigEntry<float> _inducedDragFactor;
        private static ConfigEntry<float> _elevatorControlAuthority;
        private static ConfigEntry<float> _aileronControlAuthority;
        private static ConfigEntry<float> _rudderControlAuthority;
        private static ConfigEntry<float> _pitchTrimAoaDeg;
        private static ConfigEntry<float> _pitchStabilityCoefficient;
        private static ConfigEntry<float> _yawStabilityCoefficient;
        private static ConfigEntry<float> _rollStabilityCoefficient;
        private static ConfigEntry<float> _pitchDampingCoefficient;
        private static ConfigEntry<float> _rollDampingCoefficient;
        private static ConfigEntry<float> _yawDampingCoefficient;
        /// <summary>
        /// Wind and storm entries. The two enable flags are bools bound without a range, while the
        /// storm bonus (0..10 m/s) and the two gust peaks (0..5 m/s) are clamped floats.
        /// </summary>
        private static ConfigEntry<bool> _windEnabled;
        private static ConfigEntry<float> _windSpeedScaleMetersPerSecond;
        private static ConfigEntry<bool> _stormExtrasEnabled;
        private static ConfigEntry<float> _stormHighIntensityWindBonusMps;
        private static ConfigEntry<float> _stormGustPeakVerticalMps;
        private static ConfigEntry<float> _stormGustPeakLateralMps;
        /// <summary>
        /// Water-physics entries for buoyancy, drag, flooding, engine submersion and gear contact
        /// share. Each is a float bound with its own range in the Water section.
        /// </summary>
        private static ConfigEntry<float> _waterReferenceDepthMeters;
        private static ConfigEntry<float> _waterBuoyancyCapacityMultiplier;
        private static ConfigEntry<float> _waterDragCoefficient;
        private static ConfigEntry<float> _waterAngularDragCoefficient;
        private static ConfigEntry<float> _waterFloodRatePerSecondAtFullImmersion;
        private static ConfigEntry<float> _waterEngineSubmergeMarginMeters;
        private static ConfigEntry<float> _waterGearContactCapacityFraction;
        /// <summary>
        /// Water-effect entries. MaxConcurrentInstances is the only int here, and its 1..64 range
        /// keeps a zero or negative cap from reaching callers through the file.
        /// </summary>
        private static ConfigEntry<bool> _waterEffectsEnabled;
        private static ConfigEntry<float> _waterEffectsSkimImmersionMax;
        private static ConfigEntry<float> _waterEffectsSkimMinSpeedMps;
        private static ConfigEntry<float> _waterEffectsEntryImmersionThreshold;
        private static ConfigEntry<float> _waterEffectsEntryMinSpeedMps;
        private static ConfigEntry<float> _waterEffectsPerPointCooldownSeconds;
        private static ConfigEntry<int> _waterEffectsMaxConcurrentInstances;
        private static ConfigEntry<float> _waterEffectsMaxAudioDistanceMeters;
        private static ConfigEntry<float> _waterEffectsSkimEffectScale;
        private static ConfigEntry<float> _waterEffectsEntryEffectScale;
        /// <summary>
        /// Ground dust and prop wash toggles. Both have bool debug overrides, so a diagnostic
        /// session can switch either effect regardless of the file.
        /// </summary>
        private static ConfigEntry<bool> _groundDustEnabled;
        private static ConfigEntry<bool> _propWashEnabled;

        /// <summary>
        /// Precedence is override, then file, then 12.5. With the default 12.5 %/s the throttle
        /// takes 100 / 12.5 = 8 s to go from 0 to 100%; at the bound limits 5 and 200 that becomes
        /// 20 s and 0.5 s. An override never passes through the ConfigEntry, so it is not held to
        /// that 5..200 range.
        /// </summary>
        internal static float ThrottleRampPercentPerSecond => DebugThrottleRampPercentPerSecondOverride ?? (_throttleRampPercentPerSecond?.Value ?? 12.5f);
        /// <summary>
        /// Peak thrust, 3000 N when unbound, clamped to 200..20000 from the file. There is no debug
        /// override for it.
        /// </summary>
        internal static float MaxThrustNewtons => _maxThrustNewtons?.Value ?? 3000f;
        /// <summary>
        /// Fallback 11.4 m/s. Per the bound description, thrust tapers linearly to zero at this
        /// airspeed. At the default 3000 N and 5.7 m/s, about 1500 N would remain before any other
        /// modifier.
        /// </summary>
        internal static float ThrustFalloffSpeedMps => _thrustFalloffSpeedMps?.Value ?? 11.4f;
        /// <summary>
        /// The default floor of 1 means the dip removes nothing. Both dip speeds below also default
        /// to 0, and the description treats an end speed at or below the start speed as disabled.
        /// So the dip is off unless a file value or override changes these values.
        /// </summary>
        internal static float LowSpeedThrustEfficiencyFloor => DebugLowSpeedThrustEfficiencyFloorOverride ?? (_lowSpeedThrustEfficiencyFloor?.Value ?? 1f);
        /// <summary>
        /// Edges of the dip band, each with its own override. Following the description's shape:
        /// with start 2, end 8 and floor 0.6, thrust is full at or below 2 m/s and at or above 8
        /// m/s, and falls to 0.6 at the 5 m/s midpoint.
        /// </summary>
        internal static float LowSpeedThrustEfficiencyDipStartSpeedMps => DebugLowSpeedThrustEfficiencyDipStartSpeedMpsOverride ?? (_lowSpeedThrustEfficiencyDipStartSpeedMps?.Value ?? 0f);
        internal static float LowSpeedThrustEfficiencyDipEndSpeedMps => DebugLowSpeedThrustEfficiencyDipEndSpeedMpsOverride ?? (_lowSpeedThrustEfficiencyDipEndSpeedMps?.Value ?? 0f);
        /// <summary>
        /// Ground yaw torque at full steering input, 4500 N·m when unbound. Per its description,
        /// availability builds from zero at a standstill to full at SteerRampSpeedMps, 1.5 m/s by
        /// default.
        /// </summary>
        internal static float SteerTorqueNewtonMeters => _steerTorqueNewtonMeters?.Value ?? 4500f;
        internal static float SteerRampSpeedMps => _steerRampSpeedMps?.Value ?? 1.5f;
        /// <summary>
        /// Fallback 0.19, clamped to 0..0.6 when bound, and a file value of 0 removes rolling
        /// resistance. The ramp speed on the next line (5 m/s by default) is the ground speed over
        /// which resistance builds in from zero, so a slow breakaway meets only part of it.
        /// </summary>
        internal static float RollingResistanceCoefficient => DebugRollingResistanceCoefficientOverride ?? (_rollingResistanceCoefficient?.Value ?? 0.19f);
        internal static float RollingResistanceRampSpeedMps => DebugRollingResistanceRampSpeedMpsOverride ?? (_rollingResistanceRampSpeedMps?.Value ?? 5f);
        /// <summary>
        /// Extra grounded thrust, 1100 N when unbound, shaped by the two speeds below. Per the
        /// descriptions, it is zero at a standstill, full at the 2 m/s ramp-in speed and gone at
        /// the 9 m/s fade speed. A 0 for either speed disables that half of the shaping.
        /// </summary>
        internal static float GroundThrustBonusNewtons => DebugGroundThrustBonusNewtonsOverride ?? (_groundThrustBonusNewtons?.Value ?? 1100f);
        internal static float GroundThrustBonusFadeSpeedMps => DebugGroundThrustBonusFadeSpeedMpsOverride ?? (_groundThrustBonusFadeSpeedMps?.Value ?? 9f);
        internal static float GroundThrustBonusRampInSpeedMps => DebugGroundThrustBonusRampInSpeedMpsOverride ?? (_groundThrustBonusRampInSpeedMps?.Value ?? 2f);
        /// <summary>
        /// A fraction of the already computed drag added at full ground contact. At 1.4, grounded
        /// drag is 2.4 times the same-airspeed value; scaled by a ground fraction of 0.5 it becomes
        /// 1.7 times. Per the description, the added term is zero once airborne.
        /// </summary>
        internal static float GroundDragBonusFraction => DebugGroundDragBonusFractionOverride ?? (_groundDragBonusFraction?.Value ?? 1.4f);
        /// <summary>
        /// Grounded pitch-assist torque, 2200 N·m when unbound, ramped in by ground speed up to 6.5
        /// m/s. The description limits it to forward pitch input and fades it as the tailskid loses
        /// contact; both values have overrides.
        /// </summary>
        internal static float GroundElevatorTorqueBonusNewtonMeters => DebugGroundElevatorTorqueBonusNewtonMetersOverride ?? (_groundElevatorTorqueBonusNewtonMeters?.Value ?? 2200f);
        internal static float GroundElevatorTorqueBonusRampInSpeedMps => DebugGroundElevatorTorqueBonusRampInSpeedMpsOverride ?? (_groundElevatorTorqueBonusRampInSpeedMps?.Value ?? 6.5f);
        /// <summary>
        /// Exponent applied to the ground fraction before thrust direction is blended. At the
        /// default 0.35, a ground fraction of 0.5 becomes 0.5^0.35 ≈ 0.78, so thrust stays mostly
        /// ground-aligned until contact is largely gone. A value of 1 reproduces a linear blend.
        /// </summary>
        internal static float GroundThrustAlignmentExponent => _groundThrustAlignmentExponent?.Value ?? 0.35f;
        /// <summary>
        /// Constant brake force, 4000 N when unbound, not proportional to speed. Below the 0.15 m/s
        /// threshold on the next line, the brake switches from opposing motion to holding position,
        /// so anything slower than 15 cm/s is handled as stationary.
        /// </summary>
        internal static float BrakeForceNewtons => _brakeForceNewtons?.Value ?? 4000f;
        internal static float BrakeStaticThresholdMps => _brakeStaticThresholdMps?.Value ?? 0.15f;
        /// <summary>
        /// Dismount gates: hold for 1 s, and the aircraft must be slower than 0.5 m/s and turning
        /// slower than 0.3 rad/s (about 17 degrees per second). None of the three has an override.
        /// </summary>
        internal static float DismountHoldSeconds => _dismountHoldSeconds?.Value ?? 1f;
        internal static float SafeDismountSpeedMps => _safeDismountSpeedMps?.Value ?? 0.5f;
        internal static float SafeDismountAngularSpeedRadPerSec => _safeDismountAngularSpeedRadPerSec?.Value ?? 0.3f;
        /// <summary>
        /// Length of each downward contact probe, 0.45 m when unbound. Several descriptions state
        /// that the ground fraction used by ground-only terms is a proximity weight within this
        /// distance. Lengthening it lets those terms act further above terrain.
        /// </summary>
        internal static float GroundedRayLengthMeters => _groundedRayLengthMeters?.Value ?? 0.45f;
        internal static float ControlSurfaceEaseDegPerSecond => _controlSurfaceEaseDegPerSecond?.Value ?? 60f;
        /// <summary>
        /// Visual spin baseline with a debug override. 3600 degrees per second is 10 revolutions
        /// per second, and the bound range allows 0 to 5000.
        /// </summary>
        internal static float PropellerMaxDegPerSecond => DebugPropellerMaxDegPerSecondOverride ?? (_propellerMaxDegPerSecond?.Value ?? 3600f);
        /// <summary>
        /// Camera defaults: 14 m on entry and a 22 m scroll-zoom ceiling. These bind with ranges of
        /// 4..40 and 4..60.
        /// </summary>
        internal static float CameraDistanceMeters => _cameraDistanceMeters?.Value ?? 14f;
        internal static float CameraMaxDistanceMeters => _cameraMaxDistanceMeters?.Value ?? 22f;
        /// <summary>
        /// At 8 m/s for the 3 s window, the camera can glide at most 24 m toward
        /// CameraDistanceMeters before scroll zoom takes over again.
        /// </summary>
        internal static float CameraPullbackRateMetersPerSecond => _cameraPullbackRateMetersPerSecond?.Value ?? 8f;
        internal static float CameraPullbackWindowSeconds => _cameraPullbackWindowSeconds?.Value ?? 3f;

        // Development-only pilot readouts - disabled by default.
        private static ConfigEntry<bool> _showPilotDiagnostics;

        // Water buoyancy/drag/flooding.
        internal static float WaterReferenceDepthMeters => _waterReferenceDepthMeters?.Value ?? 0.6f;
        /// <summary>
        /// Full-submersion buoyant capacity as a multiple of weight, 1.8 by default. Neutral
        /// buoyancy then needs about 1 / 1.8 ≈ 56% of that capacity engaged, which is why the
        /// description says the hull floats mostly at the surface.
        /// </summary>
        internal static float WaterBuoyancyCapacityMultiplier => _waterBuoyancyCapacityMultiplier?.Value ?? 1.8f;
        /// <summary>
        /// Quadratic linear water-drag coefficient, 35000 by default with a range up to 200000. Per
        /// its description, stability at large values comes from a momentum-safe clamp applied
        /// where the drag is computed, not from a cap here.
        /// </summary>
        internal static float WaterDragCoefficient => _waterDragCoefficient?.Value ?? 35000f;
        internal static float WaterAngularDragCoefficient => _waterAngularDragCoefficient?.Value ?? 8f;
        /// <summary>
        /// Flood fill rate at full immersion. At the default 0.07 per second, an empty hull floods
        /// fully in about 1 / 0.07 ≈ 14.3 s when totally immersed. At half immersion, scaled down
        /// as described, it takes about twice as long.
        /// </summary>
        internal static float WaterFloodRatePerSecondAtFullImmersion => _waterFloodRatePerSecondAtFullImmersion?.Value ?? 0.07f;
        /// <summary>
        /// Height of water above the engine position, 0.05 m by default, at which the engine counts
        /// as submerged. The description says thrust stays off for that aircraft instance
        /// afterwards.
        /// </summary>
        internal static float WaterEngineSubmergeMarginMeters => _waterEngineSubmergeMarginMeters?.Value ?? 0.05f;
        /// <summary>
        /// Combined share of buoyancy capacity given to gear and skid points, 0.014 by default,
        /// split evenly among them. With three such points, for example, each gets about 0.0047.
        /// </summary>
        internal static float WaterGearContactCapacityFraction => _waterGearContactCapacityFraction?.Value ?? 0.014f;

        // Water effects bounded presentation.
        internal static bool WaterEffectsEnabled => _waterEffectsEnabled?.Value ?? true;
        /// <summary>
        /// A sample point at or below 0.35 immersion counts as a skim, and a spray fires only above
        /// 0.5 m/s. This per-point threshold is separate from the overall-immersion entry threshold
        /// two lines below.
        /// </summary>
        internal static float WaterEffectsSkimImmersionMax => _waterEffectsSkimImmersionMax?.Value ?? 0.35f;
        internal static float WaterEffectsSkimMinSpeedMps => _waterEffectsSkimMinSpeedMps?.Value ?? 0.5f;
        /// <summary>
        /// A substantial entry fires when overall capacity-weighted immersion rises past 0.2 while
        /// the aircraft moves at 2 m/s or more. Per the description, it fires once per rising edge.
        /// </summary>
        internal static float WaterEffectsEntryImmersionThreshold => _waterEffectsEntryImmersionThreshold?.Value ?? 0.2f;
        internal static float WaterEffectsEntryMinSpeedMps => _waterEffectsEntryMinSpeedMps?.Value ?? 2.0f;
        /// <summary>
        /// Minimum gap between skim sprays from one sample point. At 0.2 s, that allows at most
        /// five sprays per second per point.
        /// </summary>
        internal static float WaterEffectsPerPointCooldownSeconds => _waterEffectsPerPointCooldownSeconds?.Value ?? 0.2f;
        /// <summary>
        /// Cap on live effect instances across all aircraft together, 8 when unbound. The bound
        /// 1..64 range keeps at least one allowed.
        /// </summary>
        internal static int WaterEffectsMaxConcurrentInstances => _waterEffectsMaxConcurrentInstances?.Value ?? 8;
        /// <summary>
        /// Audio culling distance from the active camera, plus the scale values handed to the
        /// effect's Create call for skim and entry effects. Per the descriptions, the scale is
        /// visible only on assets with m_scale enabled.
        /// </summary>
        internal static float WaterEffectsMaxAudioDistanceMeters => _waterEffectsMaxAudioDistanceMeters?.Value ?? 40f;
        internal static float WaterEffectsSkimEffectScale => _waterEffectsSkimEffectScale?.Value ?? 0.35f;
        internal static float WaterEffectsEntryEffectScale => _waterEffectsEntryEffectScale?.Value ?? 1.2f;

        // Ground dust / propwash bounded presentation.
        internal static bool GroundDustEnabled => DebugGroundDustEnabledOverride ?? (_groundDustEnabled?.Value ?? true);
        internal static bool PropWashEnabled => DebugPropWashEnabledOverride ?? (_propWashEnabled?.Value ?? true);
        /// <summary>
        /// Wing area and air density feed dynamic pressure. With the defaults of 45 m² and 1.2
        /// kg/m³, dynamic pressure at 20 m/s is 0.5 × 1.2 × 20² = 240 Pa. The description states
        /// that density does not change with altitude.
        /// </summary>
        internal static float WingAreaSquareMeters => _wingAreaSquareMeters?.Value ?? 45f;
        internal static float AirDensityKgPerCubicMeter => _airDensityKgPerCubicMeter?.Value ?? 1.2f;
        /// <summary>
        /// Stall at 16 degrees and a lift slope of 6 per radian. 16 degrees is about 0.279 rad, so
        /// the pre-stall lift coefficient peaks near 6 × 0.279 ≈ 1.68.
        /// </summary>
        internal static float StallAngleDeg => _stallAngleDeg?.Value ?? 16f;
        internal static float LiftSlopePerRadian => _liftSlopePerRadian?.Value ?? 6f;
        /// <summary>
        /// Drag polar terms from the description, CD = CD0 + k·CL². With 0.15 and 0.05, CL 1 gives
        /// 0.2, and CL 1.68 gives about 0.15 + 0.05 × 2.81 ≈ 0.29.
        /// </summary>
        internal static float ZeroLiftDragCoefficient => _zeroLiftDragCoefficient?.Value ?? 0.15f;
        internal static float InducedDragFactor => _inducedDragFactor?.Value ?? 0.05f;
        /// <summary>
        /// Elevator authority is the only control authority with a debug override. The default of 5
        /// sits at the lower end of the bound 5..2000 range.
        /// </summary>
        internal static float ElevatorControlAuthority => DebugElevatorControlAuthorityOverride ?? (_elevatorControlAuthority?.Value ?? 5f);
        internal static float AileronControlAuthority => _aileronControlAuthority?.Value ?? 70f;
        internal static float RudderControlAuthority => _rudderControlAuthority?.Value ?? 60f;
        /// <summary>
        /// Trim angle of attack that pitch stability restores toward, 8.25 degrees by default. The
        /// description explains that a zero trim would leave the wing without lift in level cruise.
        /// </summary>
        internal static float PitchTrimAoaDeg => _pitchTrimAoaDeg?.Value ?? 8.25f;
        /// <summary>
        /// Weathervane and dihedral stability coefficients, each bound to 0..300. A 0 from the file
        /// removes that restoring torque.
        /// </summary>
        internal static float PitchStabilityCoefficient => _pitchStabilityCoefficient?.Value ?? 17f;
        internal static float YawStabilityCoefficient => _yawStabilityCoefficient?.Value ?? 25f;
        internal static float RollStabilityCoefficient => _rollStabilityCoefficient?.Value ?? 20f;
        /// <summary>
        /// Rate-damping coefficients. The description for yaw bounds the full-rudder steady yaw
        /// rate to RudderControlAuthority / YawDampingCoefficient; with 60 / 86 that is about 0.70
        /// rad/s, or 40 degrees per second.
        /// </summary>
        internal static float PitchDampingCoefficient => _pitchDampingCoefficient?.Value ?? 30f;
        internal static float RollDampingCoefficient => _rollDampingCoefficient?.Value ?? 60f;
        internal static float YawDampingCoefficient => _yawDampingCoefficient?.Value ?? 86f;
        /// <summary>
        /// Wind sampling is off unless enabled in the file, and this flag has no override. The
        /// scale on the next line can still be overridden and only matters when wind is on.
        /// </summary>
        internal static bool WindEnabled => _windEnabled?.Value ?? false;
        internal static float WindSpeedScaleMetersPerSecond => DebugWindSpeedScaleOverride ?? (_windSpeedScaleMetersPerSecond?.Value ?? 10f);

        // Storm gusts bounded non-deterministic wind - default off
        internal static bool StormExtrasEnabled => DebugStormExtrasEnabledOverride ?? (_stormExtrasEnabled?.Value ?? false);
        internal static float StormHighIntensityWindBonusMps => DebugStormHighIntensityWindBonusMpsOverride ?? (_stormHighIntensityWindBonusMps?.Value ?? 0f);
        /// <summary>
        /// Peak gust velocities at raw wind intensity 1: 0.75 m/s vertical and 0.5 m/s lateral.
        /// Neither has a debug override.
        /// </summary>
        internal static float StormGustPeakVerticalMps => _stormGustPeakVerticalMps?.Value ?? 0.75f;
        internal static float StormGustPeakLateralMps => _stormGustPeakLateralMps?.Value ?? 0.5f;

        // Fuel - default off.
        private static ConfigEntry<bool> _fuelEnabled;
        private static ConfigEntry<float> _fuelCapacityUnits;
        private static ConfigEntry<float> _fuelUnitsPerItem;
        private static ConfigEntry<float> _refuelSeconds;
        private static ConfigEntry<float> _fuelConsumptionFullPerMinute;
        private static ConfigEntry<float> _fuelConsumptionIdlePerMinute;

        /// <summary>
        /// Fuel is off by default. The description states that all fuel paths are skipped while
        /// this is false.
        /// </summary>
        internal static bool FuelEnabled => DebugFuelEnabledOverride ?? (_fuelEnabled?.Value ?? false);
        /// <summary>
        /// Capacity 10 and 2.5 units per item mean an empty tank needs 10 / 2.5 = 4 items to fill.
        /// The units-per-item range starts at 0.01, so a bound file value cannot be zero.
        /// </summary>
        internal static float FuelCapacityUnits => _fuelCapacityUnits?.Value ?? 10f;
        internal static float FuelUnitsPerItem => DebugFuelUnitsPerItemOverride ?? (_fuelUnitsPerItem?.Value ?? 2.5f);
        // Sanitized, not a blindly forwarded value.
        internal static float RefuelSeconds => AviationMath.SanitizeRefuelSeconds(DebugRefuelSecondsOverride ?? (_refuelSeconds?.Value ?? 3f));
        /// <summary>
        /// Burn rates in units per minute. A full 10-unit tank lasts about 10 minutes at full power
        /// and 16 minutes at idle (10 / 0.625), with intermediate rpm interpolated between the two
        /// per the description.
        /// </summary>
        internal static float FuelConsumptionFullPerMinute => _fuelConsumptionFullPerMinute?.Value ?? 1f;
        internal static float FuelConsumptionIdlePerMinute => _fuelConsumptionIdlePerMinute?.Value ?? 0.625f;

        // Damage/health - default off.
        private static ConfigEntry<bool> _damageEnabled;
        private static ConfigEntry<float> _maxHealth;
        private static ConfigEntry<float> _impactDamageThresholdMps;
        private static ConfigEntry<float> _impactDamagePerMpsAboveThreshold;
        private static ConfigEntry<float> _spawnDamageGraceSeconds;

        /// <summary>
        /// Damage is off by default, and the description states that all damage paths are skipped
        /// while it is false.
        /// </summary>
        internal static bool DamageEnabled => DebugDamageEnabledOverride ?? (_damageEnabled?.Value ?? false);
        internal static float MaxHealth => _maxHealth?.Value ?? 100f;

        // Propeller-contact coupling toggle (damage + rotor physics).
        private static ConfigEntry<bool> _propellerContactEnabled;
        internal static bool PropellerContactEnabled => DebugPropellerContactEnabledOverride ?? (_propellerContactEnabled?.Value ?? true);
        /// <summary>
        /// Impact damage per the descriptions is linear above the threshold. A 10 m/s closing speed
        /// gives (10 − 4) × 15 = 90 damage, against a default MaxHealth of 100. At or below 4 m/s
        /// it gives none.
        /// </summary>
        internal static float ImpactDamageThresholdMps => _impactDamageThresholdMps?.Value ?? 4f;
        internal static float ImpactDamagePerMpsAboveThreshold => _impactDamagePerMpsAboveThreshold?.Value ?? 15f;
        /// <summary>
        /// One-time grace window, 3 s of accumulated physics time from spawn, during which impact
        /// damage is suppressed. The description says it does not cover attacks.
        /// </summary>
        internal static float SpawnDamageGraceSeconds => _spawnDamageGraceSeconds?.Value ?? 3f;

        // Wreck decay / environmental weathering - default on.
        private static ConfigEntry<bool> _wreckDecayEnabled;
        private static ConfigEntry<float> _wreckDecayGraceDays;
        private static ConfigEntry<float> _wreckDecayDurationDays;

        /// <summary>
        /// With the defaults, a full-health wreck that stays submerged lasts 1 grace day plus 3
        /// decay days of world time. A damaged one goes sooner, per the description.
        /// </summary>
        internal static bool WreckDecayEnabled => DebugWreckDecayEnabledOverride ?? (_wreckDecayEnabled?.Value ?? true);
        internal static float WreckDecayGraceDays => _wreckDecayGraceDays?.Value ?? 1f;
        internal static float WreckDecayDurationDays => _wreckDecayDurationDays?.Value ?? 3f;

        // Partial/rain weathering (both default ON, sharing
        // WreckDecayGraceDays/WreckDecayDurationDays above).
        private static ConfigEntry<bool> _wreckPartialEnabled;
        /// <summary>
        /// Partial weathering stops at MaxHealth × (1 − fraction). The defaults of 100 and 0.5 give
        /// a floor of 50, and the bound cap of 0.9 keeps the floor at or above 10% of maximum.
        /// </summary>
        private static ConfigEntry<float> _wreckPartialLossFraction;
        internal static bool WreckPartialWeatheringEnabled => DebugWreckPartialEnabledOverride ?? (_wreckPartialEnabled?.Value ?? true);
        internal static float WreckPartialLossFraction => _wreckPartialLossFraction?.Value ?? 0.5f;

        /// <summary>
        /// Rain weathering uses the same floor rule with its own fraction. Both weathering toggles
        /// have bool overrides and default to on.
        /// </summary>
        private static ConfigEntry<bool> _wreckRainEnabled;
        private static ConfigEntry<float> _wreckRainLossFraction;
        internal static bool WreckRainWeatheringEnabled => DebugWreckRainEnabledOverride ?? (_wreckRainEnabled?.Value ?? true);
        internal static float WreckRainLossFraction => _wreckRainLossFraction?.Value ?? 0.5f;

        // Noise-to-creature-aggro - default off.
        private static ConfigEntry<bool> _noiseEnabled;
        private static ConfigEntry<float> _noiseIdleRangeMeters;
        private static ConfigEntry<float> _noiseFullRangeMeters;
        private static ConfigEntry<float> _noisePulseIntervalSeconds;
        private static ConfigEntry<float> _noiseListenerExpirySeconds;

        /// <summary>
        /// Noise attraction is off by default; the ranges and intervals below are read regardless
        /// but matter only when it is on.
        /// </summary>
        internal static bool NoiseEnabled => DebugNoiseEnabledOverride ?? (_noiseEnabled?.Value ?? false);

        // Flight recorder - local diagnostics only.
        private static ConfigEntry<bool> _flightRecorderEnabled;
        private static ConfigEntry<float> _flightRecorderSampleHz;
        private static ConfigEntry<float> _flightRecorderTerrainPollHz;
        private static ConfigEntry<float> _flightRecorderFlushIntervalSeconds;
        private static ConfigEntry<long> _flightRecorderMaxBytesPerFlight;
        private static ConfigEntry<long> _flightRecorderMaxTotalBytes;

        /// <summary>
        /// Recording is on by default and has no override. Only the file can turn it off.
        /// </summary>
        internal static bool FlightRecorderEnabled => _flightRecorderEnabled?.Value ?? true;
        internal static float FlightRecorderSampleHz => _flightRecorderSampleHz?.Value ?? 10f;
        internal static float FlightRecorderTerrainPollHz => _flightRecorderTerrainPollHz?.Value ?? 2f;
        /// <summary>
        /// Flushing every second bounds how much buffered data a hard kill can lose, per the
        /// description.
        /// </summary>
        internal static float FlightRecorderFlushIntervalSeconds => _flightRecorderFlushIntervalSeconds?.Value ?? 1f;
        /// <summary>
        /// 134217728 bytes is 128 × 1024 × 1024 per flight, and 1073741824 is 1024³ in total, so
        /// the total budget holds eight flights that each reach the per-flight limit.
        /// </summary>
        internal static long FlightRecorderMaxBytesPerFlight => _flightRecorderMaxBytesPerFlight?.Value ?? 134217728L;
        internal static long FlightRecorderMaxTotalBytes => _flightRecorderMaxTotalBytes?.Value ?? 1073741824L;
        /// <summary>
        /// Pulse radius grows from 20 m at idle to 40 m at full rpm. Listener expiry (3 s) is kept
        /// longer than the 1 s pulse interval, so a creature stays a listener across at least two
        /// pulses.
        /// </summary>
        internal static float NoiseIdleRangeMeters => _noiseIdleRangeMeters?.Value ?? 20f;
        internal static float NoiseFullRangeMeters => _noiseFullRangeMeters?.Value ?? 40f;
        internal static float NoisePulseIntervalSeconds => _noisePulseIntervalSeconds?.Value ?? 1f;
        internal static float NoiseListenerExpirySeconds => _noiseListenerExpirySeconds?.Value ?? 3f;
        /// <summary>
        /// Development readouts, off unless the file enables them, with no override.
        /// </summary>
        internal static bool ShowPilotDiagnostics => _showPilotDiagnostics?.Value ?? false;

        // Opt-in native material preview and its developer timber diagnostic - both off by default.
        private static ConfigEntry<bool> _nativeMaterialPreview;
        private static ConfigEntry<int> _previewWheelDiagnostic;
        internal static bool NativeMaterialPreview => _nativeMaterialPreview?.Value ?? false;
        internal static int PreviewWheelDiagnostic => _previewWheelDiagnostic?.Value ?? 0;

        /// <summary>
        /// Set on the first Bind call and never cleared. Later calls return before touching any
        /// entry.
        /// </summary>
        private static bool _bound;

        /// <summary>
        /// Creates each entry in the given ConfigFile under its section and key and stores the
        /// returned ConfigEntry, so later property reads use it. Most calls pass the property
        /// itself as the default. Because the entry field is still null at that moment, the default
        /// is the override if set, otherwise the literal fallback. Seven entries pass literal
        /// defaults instead: the rudder keys, EngineRundownSeconds, RefuelSeconds,
        /// ShowPilotDiagnostics and the two preview entries.
        /// </summary>
        internal static void Bind(ConfigFile config) {
            // The flag is set before any entry is bound. A call that fails partway through Bind is
            // not retried by a second call.
            if (_bound) return;
            _bound = true;

            // Entries given a plain string description carry no AcceptableValueRange, so BepInEx
            // stores any parsable value without clamping.
            _rudderLeftKey = config.Bind("Controls", "RudderLeft", KeyCode.Q,
                "Legacy initial rudder key. After first launch, rebind Aircraft controls in Valheim Settings > Controls.");
            _rudderRightKey = config.Bind("Controls", "RudderRight", KeyCode.E,
                "Legacy initial rudder key. After first launch, rebind Aircraft controls in Valheim Settings > Controls.");

            // Literal 9f here matches the property's own fallback. The range of 1..20 seconds
            // clamps any file value.
            _engineRundownSeconds = config.Bind("Taxi", "EngineRundownSeconds", 9f,
                new ConfigDescription("Seconds to spool from full power to zero after releasing gas; does not brake aircraft motion.",
                    new AcceptableValueRange<float>(1f, 20f)));

            // From here, the property getter supplies each default. For properties with an
            // override, a non-null override at Bind time becomes the default written for that
            // entry.
            _throttleRampPercentPerSecond = config.Bind("Taxi", "ThrottleRampPercentPerSecond", ThrottleRampPercentPerSecond,
                new ConfigDescription("Throttle ramp rate while Shift/Ctrl is held, in %/s (0-100% in 100/this seconds).",
                    new AcceptableValueRange<float>(5f, 200f)));
            _maxThrustNewtons = config.Bind("Taxi", "MaxThrustNewtons", MaxThrustNewtons,
                new ConfigDescription("Engine thrust at 100% throttle and zero airspeed, in newtons - applies on the ground AND in the air alike, tapering off with airspeed (see ThrustFalloffSpeedMps) like a real propeller.",
                    new AcceptableValueRange<float>(200f, 20000f)));
            _thrustFalloffSpeedMps = config.Bind("Taxi", "ThrustFalloffSpeedMps", ThrustFalloffSpeedMps,
                new ConfigDescription("Forward airspeed (m/s) at which available thrust has linearly tapered to zero - a simplified real-propeller advance-ratio effect, not an arbitrary cap; the SAME curve applies whether grounded or airborne.",
                    new AcceptableValueRange<float>(2f, 60f)));
            // The three dip entries bind with separate ranges: floor 0.2..1, start 0..10 and end
            // 0..12. A file can therefore set an end below the start, which the description treats
            // as disabling the dip.
            _lowSpeedThrustEfficiencyFloor = config.Bind("Taxi", "LowSpeedThrustEfficiencyFloor", LowSpeedThrustEfficiencyFloor,
                new ConfigDescription("Fraction of available thrust delivered at the DIP'S OWN MIDPOINT speed (1.0 = no reduction, disabled) - full (1.0) thrust at and below LowSpeedThrustEfficiencyDipStartSpeedMps and at and above LowSpeedThrustEfficiencyDipEndSpeedMps, dipping to this floor at the midpoint between them. Applies whether grounded or airborne, like the thrust curve it modifies.",
                    new AcceptableValueRange<float>(0.2f, 1f)));
            _lowSpeedThrustEfficiencyDipStartSpeedMps = config.Bind("Taxi", "LowSpeedThrustEfficiencyDipStartSpeedMps", LowSpeedThrustEfficiencyDipStartSpeedMps,
                new ConfigDescription("Airspeed (m/s) below which LowSpeedThrustEfficiencyFloor's dip applies NO reduction at all - kept above breakaway/walking taxi speed so that thin low-throttle thrust margin is untouched.",
                    new AcceptableValueRange<float>(0f, 10f)));
            _lowSpeedThrustEfficiencyDipEndSpeedMps = config.Bind("Taxi", "LowSpeedThrustEfficiencyDipEndSpeedMps", LowSpeedThrustEfficiencyDipEndSpeedMps,
                new ConfigDescription("Airspeed (m/s) above which LowSpeedThrustEfficiencyFloor's dip applies NO reduction at all - 0 (or at/below DipStartSpeedMps) disables the dip entirely. Kept below the measured climb/cruise operating range so that range is unaffected.",
                    new AcceptableValueRange<float>(0f, 12f)));
            _steerTorqueNewtonMeters = config.Bind("Taxi", "SteerTorqueNewtonMeters", SteerTorqueNewtonMeters,
                new ConfigDescription("Ground steering yaw torque (about world up) at full A/D input and full steer availability, in newton-metres.",
                    new AcceptableValueRange<float>(200f, 40000f)));
            _steerRampSpeedMps = config.Bind("Taxi", "SteerRampSpeedMps", SteerRampSpeedMps,
                new ConfigDescription("Forward speed (m/s) at which full steering torque becomes available - 0 at a dead stop (a stationary taildragger cannot pivot on the spot).",
                    new AcceptableValueRange<float>(0.1f, 10f)));
            // A range of 0..0.6 lets a file value of 0 remove rolling resistance entirely. The
            // ramp speed below must be at least 0.1 m/s.
            _rollingResistanceCoefficient = config.Bind("Taxi", "RollingResistanceCoefficient", RollingResistanceCoefficient,
                new ConfigDescription("Wheel/tailskid rolling resistance opposing ground-relative forward motion, scaled by remaining gear load, ground proximity and the speed ramp. Lower values allow a longer unbraked rollout. This is a game-balance coefficient, not a measured tyre-on-grass friction value. The 30-40m takeoff target is validated separately.",
                    new AcceptableValueRange<float>(0f, 0.6f)));
            _rollingResistanceRampSpeedMps = config.Bind("Taxi", "RollingResistanceRampSpeedMps", RollingResistanceRampSpeedMps,
                new ConfigDescription("Ground speed (m/s) over which rolling resistance ramps in from zero - keeps low-throttle breakaway/walking-speed taxi from being blocked by a constant resistance while still applying full resistance for the great majority of a takeoff ground roll.",
                    new AcceptableValueRange<float>(0.1f, 10f)));
            // Ground thrust bonus ranges: magnitude 0..3000 N, fade speed 0..20 m/s and ramp-in
            // 0..10 m/s. A 0 for either speed disables that half of the shaping, per the
            // descriptions.
            _groundThrustBonusNewtons = config.Bind("Taxi", "GroundThrustBonusNewtons", GroundThrustBonusNewtons,
                new ConfigDescription("Additional engine thrust, in newtons at full throttle and zero ground speed, applied ONLY while grounded (scaled by the same continuous ground-contact fraction and throttle-power curve as the base thrust, and faded out by ground speed - see GroundThrustBonusFadeSpeedMps) - a simplified stand-in for extra low-speed slipstream/ground-effect propulsive efficiency this model previously omitted, giving a second, independent lever alongside RollingResistanceCoefficient so a modest uphill launch and the 30-40m flat/calm ground-roll target can both be met at once. Exactly zero once airborne by construction, so it cannot affect cruise/climb/glide.",
                    new AcceptableValueRange<float>(0f, 3000f)));
            _groundThrustBonusFadeSpeedMps = config.Bind("Taxi", "GroundThrustBonusFadeSpeedMps", GroundThrustBonusFadeSpeedMps,
                new ConfigDescription("Ground speed (m/s) above GroundThrustBonusRampInSpeedMps over which GroundThrustBonusNewtons linearly fades OUT to zero (full bonus at RampInSpeedMps, none at or above this speed) - 0 disables fading out (bonus stays at full magnitude once ramped in). Keeps the bonus targeted at the mid-speed regime where a slope's own equilibrium plateau sits, well under this aircraft's own flat-ground liftoff speed, so flat's own final approach to liftoff stays governed by RollingResistanceCoefficient.",
                    new AcceptableValueRange<float>(0f, 20f)));
            _groundThrustBonusRampInSpeedMps = config.Bind("Taxi", "GroundThrustBonusRampInSpeedMps", GroundThrustBonusRampInSpeedMps,
                new ConfigDescription("Ground speed (m/s) over which GroundThrustBonusNewtons ramps IN from zero (zero at a dead stop, full magnitude at this speed) - 0 disables ramp-in (bonus is at full magnitude from v=0). Keeps the bonus exactly zero at a dead stop, so a taxi brake test holding throttle while braking sees identical behaviour to before this lever existed.",
                    new AcceptableValueRange<float>(0f, 10f)));
            _groundDragBonusFraction = config.Bind("Taxi", "GroundDragBonusFraction", GroundDragBonusFraction,
                new ConfigDescription("Extra aerodynamic drag while fully grounded, as a fraction of the drag this model already computes every step (e.g. 1.0 doubles drag at groundFraction=1) - scaled by the same continuous ground-contact fraction every other ground-only term uses, so it is exactly zero once airborne by construction and cannot affect cruise/climb/glide/stall. A second, independent lever from RollingResistanceCoefficient specifically for lengthening the flat-ground reference roll without touching resistance (and so without touching the uphill/taxi margins resistance itself governs).",
                    new AcceptableValueRange<float>(0f, 5f)));
            _groundElevatorTorqueBonusNewtonMeters = config.Bind("Taxi", "GroundElevatorTorqueBonusNewtonMeters", GroundElevatorTorqueBonusNewtonMeters,
                new ConfigDescription("Additional elevator pitch torque (newton-metres at full pitch input, full throttle, full ground contact, at/above GroundElevatorTorqueBonusRampInSpeedMps and while the tailskid is itself still down) - a bounded GAMEPLAY ASSIST/approximation, not a general physical propwash model, standing in for real propeller-slipstream authority over the tailplane while genuinely grounded (distinct from the free-stream-airspeed-only elevatorControlAuthority term) - see this value's own docstring for the measured ~5500Nm rest-attitude weight moment about the main-wheel line the existing dynamic-pressure-only torque could not begin to overcome. Scales with EnginePowerFraction(throttle), a ground-speed ramp-in (see GroundElevatorTorqueBonusRampInSpeedMps), the same continuous ground-contact RAY-PROXIMITY fraction every other ground-only term uses (this is a proximity weight, not a literal touching boolean - it can still act during near-ground flight within GroundedRayLengthMeters of terrain, not only while physically touching, though normal cruise/climb/glide/stall-recovery flight stays well clear of that band), the pilot's own forward (W) pitch command ONLY (zero at neutral or S, never an automatic/uncommanded torque and never applied for S - a symmetric version measurably pressed the already-grounded tailskid harder into the ground under held S, adding unintended contact-friction drag), and - self-limiting - the tailskid's OWN independent ground-contact weight (fades out as the tail itself genuinely clears, instead of continuing to push at full strength long after its own job is done; a corrected, tightly-measured test exposed a CONSTANT-strength version's razor-thin, unstable margin between too-weak and permanently-stuck).",
                    new AcceptableValueRange<float>(0f, 6000f)));
            _groundElevatorTorqueBonusRampInSpeedMps = config.Bind("Taxi", "GroundElevatorTorqueBonusRampInSpeedMps", GroundElevatorTorqueBonusRampInSpeedMps,
                new ConfigDescription("Ground speed (m/s) over which GroundElevatorTorqueBonusNewtonMeters ramps IN from zero (zero at a dead stop, full magnitude at this speed) - see that value's own docstring for the measured slope-comparison regression this fixes (a purely throttle/time-based bonus reached full strength at different elapsed times depending on how fast a scenario accelerates, inverting the expected uphill/downhill ordering). 0 disables ramp-in (bonus depends only on throttle/pitch/groundFraction).",
                    new AcceptableValueRange<float>(0f, 10f)));
            _groundThrustAlignmentExponent = config.Bind("Taxi", "GroundThrustAlignmentExponent", GroundThrustAlignmentExponent,
                new ConfigDescription("Exponent (<1) applied to groundFraction before blending thrust direction from ground-aligned toward the tilted-up body-forward axis - keeps thrust ground-aligned until substantially (not merely starting to be) unweighted, addressing a hypothesised self-reinforcing early-liftoff cascade a taildragger's own near-stall rest attitude may otherwise produce (measured to contribute under 1m of ground-roll distance on its own - a small, real effect, not confirmed as the dominant cause). 1.0 reproduces the old linear blend exactly. groundFraction is a bounded ray-proximity weight, not a measured wheel load, and is only exactly 0 once every gear probe is out of ray range - ordinary cruise/climb/glide well clear of terrain is unaffected, but low-altitude/transitional flight near terrain can still see a nonzero value here too.",
                    new AcceptableValueRange<float>(0.05f, 1f)));
            // Brake force is clamped to 50..10000 N, and the static threshold to 0.02..2 m/s.
            _brakeForceNewtons = config.Bind("Taxi", "BrakeForceNewtons", BrakeForceNewtons,
                new ConfigDescription("Constant wheel-brake force while Space is held (or automatically while parked/unpiloted), in newtons - a Coulomb/dry-friction model, not a speed-proportional one. See docs/DEVELOPMENT_HANDOVER.md for the stopping-distance/grade-holding derivation.",
                    new AcceptableValueRange<float>(50f, 10000f)));
            _brakeStaticThresholdMps = config.Bind("Taxi", "BrakeStaticThresholdMps", BrakeStaticThresholdMps,
                new ConfigDescription("Speed (m/s) below which the brake switches from kinetic (opposing motion) to static (holding position against e.g. a slope) behaviour.",
                    new AcceptableValueRange<float>(0.02f, 2f)));
            _controlSurfaceEaseDegPerSecond = config.Bind("Taxi", "ControlSurfaceEaseDegPerSecond", ControlSurfaceEaseDegPerSecond,
                new ConfigDescription("Visual return-to-neutral rate for the ailerons/elevator/rudder/stick, in degrees/second of the full deflection range.",
                    new AcceptableValueRange<float>(5f, 500f)));
            _propellerMaxDegPerSecond = config.Bind("Taxi", "PropellerMaxDegPerSecond", PropellerMaxDegPerSecond,
                new ConfigDescription("Visual-only baseline propeller spin rate in degrees/second. Legacy scale: 3600 gives beta rotor 1500 RPM idle / 2600 RPM full; other values scale both proportionally.",
                    new AcceptableValueRange<float>(0f, 5000f)));
            // The Dismount section also holds the ground-probe length. Moving that entry to
            // another section would change its key path in existing config files.
            _dismountHoldSeconds = config.Bind("Dismount", "DismountHoldSeconds", DismountHoldSeconds,
                new ConfigDescription("Seconds to hold the Sit-bound key to exit the seat.",
                    new AcceptableValueRange<float>(0.2f, 5f)));
            _safeDismountSpeedMps = config.Bind("Dismount", "SafeDismountSpeedMps", SafeDismountSpeedMps,
                new ConfigDescription("Maximum linear speed (m/s) the aircraft may be moving for a dismount (hold-exit or aviation_remove) to be allowed.",
                    new AcceptableValueRange<float>(0.05f, 5f)));
            _safeDismountAngularSpeedRadPerSec = config.Bind("Dismount", "SafeDismountAngularSpeedRadPerSec", SafeDismountAngularSpeedRadPerSec,
                new ConfigDescription("Maximum angular speed (rad/s) the aircraft may be rotating for a dismount to be allowed.",
                    new AcceptableValueRange<float>(0.02f, 3f)));
            _groundedRayLengthMeters = config.Bind("Dismount", "GroundedRayLengthMeters", GroundedRayLengthMeters,
                new ConfigDescription("Downward ground-contact probe length (m) from each wheel/skid sample point.",
                    new AcceptableValueRange<float>(0.1f, 2f)));
            // Camera entries, bound to ranges of 4..40 m for the default distance, 4..60 m for the
            // ceiling, 0.5..60 m/s for pullback rate and 0.2..20 s for the window.
            _cameraDistanceMeters = config.Bind("Camera", "CameraDistanceMeters", CameraDistanceMeters,
                new ConfigDescription("Default third-person camera distance while piloting, in metres - wide enough for the 11 m wingspan and ground ahead.",
                    new AcceptableValueRange<float>(4f, 40f)));
            _cameraMaxDistanceMeters = config.Bind("Camera", "CameraMaxDistanceMeters", CameraMaxDistanceMeters,
                new ConfigDescription("Scroll-zoom-out ceiling while piloting, in metres.",
                    new AcceptableValueRange<float>(4f, 60f)));
            _cameraPullbackRateMetersPerSecond = config.Bind("Camera", "CameraPullbackRateMetersPerSecond", CameraPullbackRateMetersPerSecond,
                new ConfigDescription("How fast the camera glides toward CameraDistanceMeters on entry, in m/s.",
                    new AcceptableValueRange<float>(0.5f, 60f)));
            _cameraPullbackWindowSeconds = config.Bind("Camera", "CameraPullbackWindowSeconds", CameraPullbackWindowSeconds,
                new ConfigDescription("How long after entering the seat the camera actively glides toward CameraDistanceMeters, in seconds, before handing control back to the player's own scroll zoom.",
                    new AcceptableValueRange<float>(0.2f, 20f)));

            // Aerodynamic coefficients. Their ranges keep each one positive except the stability
            // and damping terms, which allow 0.
            _wingAreaSquareMeters = config.Bind("Aerodynamics", "WingAreaSquareMeters", WingAreaSquareMeters,
                new ConfigDescription("Combined effective lift/drag area (m^2) used by the simplified single-coefficient wing model - a tuning value, not the wing's real geometric area. Sized together with LiftSlopePerRadian/PitchTrimAoaDeg so the wing can actually generate lift = weight (220 kg) at the cruise target without exceeding StallAngleDeg.",
                    new AcceptableValueRange<float>(1f, 80f)));
            _airDensityKgPerCubicMeter = config.Bind("Aerodynamics", "AirDensityKgPerCubicMeter", AirDensityKgPerCubicMeter,
                new ConfigDescription("Air density (kg/m^3) used for dynamic pressure - a fixed simplified value, no altitude falloff modelled.",
                    new AcceptableValueRange<float>(0.5f, 2f)));
            _stallAngleDeg = config.Bind("Aerodynamics", "StallAngleDeg", StallAngleDeg,
                new ConfigDescription("Angle of attack (degrees) beyond which lift coefficient falls off instead of rising.",
                    new AcceptableValueRange<float>(4f, 30f)));
            _liftSlopePerRadian = config.Bind("Aerodynamics", "LiftSlopePerRadian", LiftSlopePerRadian,
                new ConfigDescription("Lift coefficient slope per radian of angle of attack, pre-stall (thin-airfoil theory's own 2*pi is deliberately not used - tuned down for a controllable prototype).",
                    new AcceptableValueRange<float>(0.5f, 6.5f)));
            _zeroLiftDragCoefficient = config.Bind("Aerodynamics", "ZeroLiftDragCoefficient", ZeroLiftDragCoefficient,
                new ConfigDescription("Parasite (zero-lift) drag coefficient - a strut-braced grey-box biplane is draggy, so this is deliberately higher than a clean monoplane.",
                    new AcceptableValueRange<float>(0.01f, 0.3f)));
            _inducedDragFactor = config.Bind("Aerodynamics", "InducedDragFactor", InducedDragFactor,
                new ConfigDescription("Induced-drag factor (k in CD = CD0 + k*CL^2) - drag added as lift is generated.",
                    new AcceptableValueRange<float>(0.005f, 0.3f)));
            _elevatorControlAuthority = config.Bind("Aerodynamics", "ElevatorControlAuthority", ElevatorControlAuthority,
                new ConfigDescription("Elevator pitch-control torque authority (torque = dynamic pressure * input * this) - W/S, tail elevators only, no wing-surface pitch mixing.",
                    new AcceptableValueRange<float>(5f, 2000f)));
            _aileronControlAuthority = config.Bind("Aerodynamics", "AileronControlAuthority", AileronControlAuthority,
                new ConfigDescription("Aileron roll-control torque authority (torque = dynamic pressure * input * this) - A/D, opposing wing ailerons only.",
                    new AcceptableValueRange<float>(5f, 2000f)));
            _rudderControlAuthority = config.Bind("Aerodynamics", "RudderControlAuthority", RudderControlAuthority,
                new ConfigDescription("Rudder yaw-control torque authority in the air (torque = dynamic pressure * input * this) - Q/E; ground taxi yaw uses the separate SteerTorqueNewtonMeters instead.",
                    new AcceptableValueRange<float>(5f, 2000f)));
            _pitchTrimAoaDeg = config.Bind("Aerodynamics", "PitchTrimAoaDeg", PitchTrimAoaDeg,
                new ConfigDescription("Angle of attack (degrees) the weathervane pitch stability restores TOWARD, not zero - the aircraft's rigging/incidence angle, tuned so the wing still generates lift = weight in level cruise. See PitchTrimAoaDeg's own docstring for why zero would starve the aircraft of lift entirely.",
                    new AcceptableValueRange<float>(0f, 25f)));
            _pitchStabilityCoefficient = config.Bind("Aerodynamics", "PitchStabilityCoefficient", PitchStabilityCoefficient,
                new ConfigDescription("Weathervane pitch-restoring torque authority (torque = -dynamic pressure * (angle of attack - PitchTrimAoaDeg) * this) - the tailplane's own natural stability, independent of pilot input. Pitch/stall response task: lowered from 45 to 17 so continuously holding S can over-pull into a real, recoverable aerodynamic stall instead of asymptotically approaching a safe margin below it forever - see this property's own docstring for the worked equilibrium math and the migration note for already-generated config files.",
                    new AcceptableValueRange<float>(0f, 300f)));
            _yawStabilityCoefficient = config.Bind("Aerodynamics", "YawStabilityCoefficient", YawStabilityCoefficient,
                new ConfigDescription("Weathervane yaw-restoring torque authority (torque = -dynamic pressure * sideslip angle * this) - the fin's own natural stability, independent of pilot input.",
                    new AcceptableValueRange<float>(0f, 300f)));
            _rollStabilityCoefficient = config.Bind("Aerodynamics", "RollStabilityCoefficient", RollStabilityCoefficient,
                new ConfigDescription("Dihedral-effect roll-restoring torque authority (torque = dynamic pressure * sideslip angle * this) - converts sideslip into a wings-levelling roll moment, independent of pilot input.",
                    new AcceptableValueRange<float>(0f, 300f)));
            _pitchDampingCoefficient = config.Bind("Aerodynamics", "PitchDampingCoefficient", PitchDampingCoefficient,
                new ConfigDescription("Aerodynamic pitch-rate damping (torque = -dynamic pressure * pitch angular velocity * this) - lets pitch stability converge instead of oscillating, and bounds full-elevator steady-state pitch rate to ElevatorControlAuthority/this radians/sec (default free pitch-rate ratio ~7.6 deg/s; restoring torque also affects response).",
                    new AcceptableValueRange<float>(0f, 300f)));
            _rollDampingCoefficient = config.Bind("Aerodynamics", "RollDampingCoefficient", RollDampingCoefficient,
                new ConfigDescription("Aerodynamic roll-rate damping (torque = -dynamic pressure * roll angular velocity * this) - resists an unchecked roll rate from building up, and bounds full-aileron steady-state roll rate to AileronControlAuthority/this radians/sec (default ~90 deg/s).",
                    new AcceptableValueRange<float>(0f, 300f)));
            _yawDampingCoefficient = config.Bind("Aerodynamics", "YawDampingCoefficient", YawDampingCoefficient,
                new ConfigDescription("Aerodynamic yaw-rate damping (torque = -dynamic pressure * yaw angular velocity * this) - lets yaw stability converge instead of oscillating, and bounds full-rudder steady-state yaw rate to RudderControlAuthority/this radians/sec (default ~40 deg/s).",
                    new AcceptableValueRange<float>(0f, 300f)));
            // Bool entries are bound with a plain description string and need no range. An
            // unparsable file value is handled by BepInEx, not here.
            _windEnabled = config.Bind("Wind", "WindEnabled", WindEnabled,
                "Sample the game's own EnvMan wind for air-relative velocity. OFF by default - the exact wind-intensity-to-m/s conversion is not independently verified (see AviationConfig's own class docstring for the full investigation); enable only after calibrating WindSpeedScaleMetersPerSecond against observed behaviour.");
            _windSpeedScaleMetersPerSecond = config.Bind("Wind", "WindSpeedScaleMetersPerSecond", WindSpeedScaleMetersPerSecond,
                new ConfigDescription("Unverified conversion factor from EnvMan's 0..1-ish wind intensity to metres/second - only used while WindEnabled is true.",
                    new AcceptableValueRange<float>(0f, 30f)));
            _stormExtrasEnabled = config.Bind("Wind", "StormExtrasEnabled", StormExtrasEnabled,
                "Storm gusts task: enables BOTH the high-intensity mean-wind addition and the turbulence gust field below, ramped in only above raw wind intensity 0.35. OFF by default - with this false, wind response is byte-identical to the pre-storm-task behaviour regardless of the other storm values.");
            // The storm bonus range starts at 0, matching its fallback, so a fresh file adds no
            // mean wind even with storm extras enabled.
            _stormHighIntensityWindBonusMps = config.Bind("Wind", "StormHighIntensityWindBonusMps", StormHighIntensityWindBonusMps,
                new ConfigDescription("Extra mean-wind magnitude (m/s), added along the existing wind direction, fully ramped in by raw intensity 1 - only applied while StormExtrasEnabled is true. Default 0 (no change) until reviewed; the task's own initial candidate is 1 (peak wind 2+1=3 m/s at the installed WindSpeedScaleMetersPerSecond=2).",
                    new AcceptableValueRange<float>(0f, 10f)));
            _stormGustPeakVerticalMps = config.Bind("Wind", "StormGustPeakVerticalMps", StormGustPeakVerticalMps,
                new ConfigDescription("Peak vertical (updraft/downdraft) turbulence gust velocity (m/s) at raw wind intensity 1, per wing/tail point - only applied while StormExtrasEnabled is true and the aircraft is airborne and dry.",
                    new AcceptableValueRange<float>(0f, 5f)));
            _stormGustPeakLateralMps = config.Bind("Wind", "StormGustPeakLateralMps", StormGustPeakLateralMps,
                new ConfigDescription("Peak lateral (crosswind) turbulence gust velocity (m/s) at raw wind intensity 1, per wing/tail point - only applied while StormExtrasEnabled is true and the aircraft is airborne and dry.",
                    new AcceptableValueRange<float>(0f, 5f)));
            // Literal false default under a Development section. Enabling it only changes what the
            // property returns.
            _showPilotDiagnostics = config.Bind("Development", "ShowPilotDiagnostics", false,
                "Show development-only throttle and stall readouts while piloting. Disabled for normal play.");
            _nativeMaterialPreview = config.Bind("Preview", "NativeMaterialPreview", false,
                "Opt-in visual preview: spawn the aircraft from aircraft_material_preview.assetbundle and dress it in materials cloned from the game's own prefabs. Off keeps the accepted aircraft.");
            // Int range 0..2, so a file value of 3 or −1 is clamped by BepInEx to the nearest
            // bound.
            _previewWheelDiagnostic = config.Bind("Preview", "WheelDiagnostic", 0,
                new ConfigDescription("Developer diagnostic for the preview's timber: 0 off, 1 native timber with the donor's vertex ripple, 2 timber textures on the rigid Standard shader.",
                    new AcceptableValueRange<int>(0, 2)));
            // Fuel section. The units-per-item lower bound of 0.01 keeps a bound file value
            // positive.
            _fuelEnabled = config.Bind("Fuel", "FuelEnabled", FuelEnabled,
                "Enables finite fuel: a fresh aircraft starts empty, the engine refuses to start without fuel, and a running engine consumes fuel and shuts down when depleted. OFF by default - with this false every fuel code path is skipped and engine/flight behaviour is byte-identical to before this task.");
            _fuelCapacityUnits = config.Bind("Fuel", "FuelCapacityUnits", FuelCapacityUnits,
                new ConfigDescription("Tank capacity in fuel units - a provisional test-balance value, not final progression.",
                    new AcceptableValueRange<float>(0f, 1000f)));
            _fuelUnitsPerItem = config.Bind("Fuel", "FuelUnitsPerItem", FuelUnitsPerItem,
                new ConfigDescription("Fuel units added per Strong Spirits item consumed at the tank. Review fix: must be positive - RequestRefuel also rejects a <= 0 value at runtime regardless of this bound (e.g. an already-out-of-range value on disk), since accepting an item for zero fuel would otherwise be possible.",
                    new AcceptableValueRange<float>(0.01f, 100f)));
            // Literal 3f default, bound to 0.5..30 s. The property then sanitizes whatever value
            // wins.
            _refuelSeconds = config.Bind("Fuel", "RefuelSeconds", 3f,
                new ConfigDescription("Seconds one bottle of Strong Spirits takes to pour into the tank after a single E press (cancellable; the item and the fuel are only taken when the pour completes).",
                    new AcceptableValueRange<float>(0.5f, 30f)));
            _fuelConsumptionFullPerMinute = config.Bind("Fuel", "FuelConsumptionFullPerMinute", FuelConsumptionFullPerMinute,
                new ConfigDescription("Fuel units/minute burned at full running power (engine rpm01=1).",
                    new AcceptableValueRange<float>(0f, 100f)));
            _fuelConsumptionIdlePerMinute = config.Bind("Fuel", "FuelConsumptionIdlePerMinute", FuelConsumptionIdlePerMinute,
                new ConfigDescription("Fuel units/minute burned at idle running power (engine rpm01=EngineIdleRpm01) - burn rate interpolates smoothly between this and FuelConsumptionFullPerMinute with actual engine rpm.",
                    new AcceptableValueRange<float>(0f, 100f)));
            // Damage section entries. MaxHealth must be at least 1, so a bound file value cannot
            // start an aircraft at zero health.
            _damageEnabled = config.Bind("Damage", "DamageEnabled", DamageEnabled,
                "Enables structural health: native weapon/creature attacks and hard physical impacts reduce health, and the engine shuts down and refuses to (re)start at zero health until repaired. OFF by default - with this false every damage code path is skipped and behaviour is byte-identical to before this task.");
            _propellerContactEnabled = config.Bind("Damage", "PropellerContactEnabled", PropellerContactEnabled,
                "A turning propeller strikes creatures, players and destructibles in its swept blade path (native damage, armour and resistances apply; a stopped or slow-coasting rotor is harmless and idle is forgiving), and a solid obstacle (rock, terrain, tree, structure) stops the rotor, shuts the engine down and costs airframe health; the engine then needs a manual restart once the blockage is clear. Requires DamageEnabled.");
            _maxHealth = config.Bind("Damage", "MaxHealth", MaxHealth,
                new ConfigDescription("Maximum/starting structural health, in the same units HitData/impact damage is measured in - a provisional test-balance value, not final progression.",
                    new AcceptableValueRange<float>(1f, 10000f)));
            _impactDamageThresholdMps = config.Bind("Damage", "ImpactDamageThresholdMps", ImpactDamageThresholdMps,
                new ConfigDescription("Forgiving threshold, in m/s of RELATIVE CLOSING speed along the actual contact normal (not total forward speed - see AviationController.RegisterImpactCandidate) - at/below this, an impact causes zero damage. Chosen above this aircraft's own measured settle-touchdown and taxi-bump normal speeds (see docs/DEVELOPMENT_HANDOVER.md for the exact measured values) so gentle landings/bumps stay undamaged.",
                    new AcceptableValueRange<float>(0f, 100f)));
            _impactDamagePerMpsAboveThreshold = config.Bind("Damage", "ImpactDamagePerMpsAboveThreshold", ImpactDamagePerMpsAboveThreshold,
                new ConfigDescription("Damage per m/s of closing speed ABOVE ImpactDamageThresholdMps - a plain linear (monotonic) excess curve, the smallest defensible shape for this first bounded pass.",
                    new AcceptableValueRange<float>(0f, 500f)));
            // The key "Enabled" also appears under FlightRecorder, GroundDust and WaterEffects.
            // Entries are identified by section plus key, so these are separate settings.
            _wreckDecayEnabled = config.Bind("WreckDecay", "Enabled", WreckDecayEnabled,
                "Abandoned wrecks that sit substantially submerged (most of the airframe under water, confirmed for 10 world seconds, with hysteresis) slowly lose structural health and are removed when it reaches zero. Time is the world's own game time (day length from the game), so it only advances while the world runs and it also counts world time while the wreck's area is unloaded. Requires Damage.DamageEnabled=true (with damage off nothing decays). Brief water contact, skimming, rain and a floating airframe never count.");
            _wreckPartialEnabled = config.Bind("WreckDecay", "PartialWeatheringEnabled", WreckPartialWeatheringEnabled,
                "Sustained PARTIAL immersion (a floating or half-sunk airframe: capacity-weighted immersion of at least 0.30, confirmed for 30 world seconds; a wheel skim or splash never counts) slowly wears the airframe: after GraceDays, PartialLossFraction of maximum health is lost over DecayDays of partially submerged world time, but never below the floor (maximum health x (1 - PartialLossFraction)), never healing and never destroying. Full submersion keeps the destructive Enabled/GraceDays/DecayDays rule; the two never charge the same interval. Requires WreckDecay.Enabled and Damage.DamageEnabled.");
            _wreckPartialLossFraction = config.Bind("WreckDecay", "PartialLossFraction", WreckPartialLossFraction,
                new ConfigDescription("Share of maximum health that partial-submersion weathering can remove (default 0.5 = 50%); the health floor is maximum health x (1 - this value), never below 1 HP.",
                    new AcceptableValueRange<float>(0f, 0.9f)));
            _wreckRainEnabled = config.Bind("WreckDecay", "RainWeatheringEnabled", WreckRainWeatheringEnabled,
                "Exposed PARKED aircraft (ground-supported, practically stationary, unpiloted for 30 world seconds) slowly weather while it rains at their location: after GraceDays of accumulated rain exposure, RainLossFraction of maximum health is lost over DecayDays of rainy exposure, never below the floor (maximum health x (1 - RainLossFraction)), never healing and never destroying. An adequate roof over the airframe (static geometry above the fuselage, the whole wing span and the tailplane - walls alone do nothing, a roof without walls works, the aircraft's own upper wing does not) pauses it; a partial roof scales the exposure. Water weathering takes precedence and rain is never charged for unloaded time. Requires WreckDecay.Enabled and Damage.DamageEnabled.");
            _wreckRainLossFraction = config.Bind("WreckDecay", "RainLossFraction", WreckRainLossFraction,
                new ConfigDescription("Share of maximum health that rain weathering can remove (default 0.5 = 50%); the health floor is maximum health x (1 - this value), never below 1 HP.",
                    new AcceptableValueRange<float>(0f, 0.9f)));
            // Grace ranges 0..365 days. DecayDays has a lower bound of 0.001 days so a full
            // health's worth of damage is never spread over zero time; the description's quick
            // test of 0.02 and 0.03 days is about 24 s and 36 s on a 1200 s day.
            _wreckDecayGraceDays = config.Bind("WreckDecay", "GraceDays", WreckDecayGraceDays,
                new ConfigDescription("World days of confirmed submersion before any decay damage starts (fractions allowed). Exposure only accumulates while submerged and is never reset by lifting the aircraft out or by repairs.",
                    new AcceptableValueRange<float>(0f, 365f)));
            _wreckDecayDurationDays = config.Bind("WreckDecay", "DecayDays", WreckDecayDurationDays,
                new ConfigDescription("Further submerged world days over which ONE maximum-health airframe worth of damage accrues after the grace period (full-health wreck expires after GraceDays + DecayDays; a damaged one sooner). For a quick manual test in a throwaway world use e.g. GraceDays 0.02 and DecayDays 0.03 (about 24 s + 36 s on a 1200 s day), then restore the defaults.",
                    new AcceptableValueRange<float>(0.001f, 365f)));
            // Bound under Damage although written after the WreckDecay entries; only the section
            // name decides where it is grouped.
            _spawnDamageGraceSeconds = config.Bind("Damage", "SpawnDamageGraceSeconds", SpawnDamageGraceSeconds,
                new ConfigDescription("Fixed, one-time, NEVER-renewed window (seconds of accumulated physics time) from spawn during which impact damage is suppressed - covers exactly the initial gravity-settle touchdown, not a general collision immunity (native attacks are NOT covered by this grace at all).",
                    new AcceptableValueRange<float>(0f, 30f)));
            _noiseEnabled = config.Bind("EngineNoise", "NoiseEnabled", NoiseEnabled,
                "Enables engine-noise creature attraction: a bounded periodic pulse alerts nearby eligible hostile creatures (native BaseAI.Alert()) while the engine is running, idle/full-throttle range interpolated. OFF by default - with this false the pulse never runs and behaviour is byte-identical to before this task.");
            _noiseIdleRangeMeters = config.Bind("EngineNoise", "NoiseIdleRangeMeters", NoiseIdleRangeMeters,
                new ConfigDescription("Pulse radius in metres at idle rpm (and throughout Starting) - a provisional test value, not claimed final balance.",
                    new AcceptableValueRange<float>(0f, 500f)));
            _noiseFullRangeMeters = config.Bind("EngineNoise", "NoiseFullRangeMeters", NoiseFullRangeMeters,
                new ConfigDescription("Pulse radius in metres at full running rpm - interpolates smoothly from NoiseIdleRangeMeters with actual engine rpm.",
                    new AcceptableValueRange<float>(0f, 1000f)));
            _noisePulseIntervalSeconds = config.Bind("EngineNoise", "NoisePulseIntervalSeconds", NoisePulseIntervalSeconds,
                new ConfigDescription("Seconds between bounded eligibility scans/pulses - not a per-frame search.",
                    new AcceptableValueRange<float>(0.1f, 10f)));
            _noiseListenerExpirySeconds = config.Bind("EngineNoise", "NoiseListenerExpirySeconds", NoiseListenerExpirySeconds,
                new ConfigDescription("Final noise target-discovery gate: how long a creature that passed this aircraft's own eligibility check remains a valid native-discovery listener afterward - should stay comfortably longer than NoisePulseIntervalSeconds.",
                    new AcceptableValueRange<float>(0.5f, 30f)));
            // Recorder entries. The sample rate is clamped to 0.5..50 Hz and the terrain poll to
            // 0.1..10 Hz, so with the defaults terrain refreshes once per five samples.
            _flightRecorderEnabled = config.Bind("FlightRecorder", "Enabled", FlightRecorderEnabled,
                "Record a local, structured flight log (docs/BLACK_BOX.md) for the aircraft while the local player is piloting it. Purely diagnostic - never affects flight physics.");
            _flightRecorderSampleHz = config.Bind("FlightRecorder", "SampleHz", FlightRecorderSampleHz,
                new ConfigDescription("Regular sample rate in Hz. Short-lived input/event changes are still captured at actual physics-step timing regardless of this rate.",
                    new AcceptableValueRange<float>(0.5f, 50f)));
            _flightRecorderTerrainPollHz = config.Bind("FlightRecorder", "TerrainPollHz", FlightRecorderTerrainPollHz,
                new ConfigDescription("Rate in Hz at which terrain/water/biome queries are refreshed (these are comparatively expensive and do not need per-sample freshness).",
                    new AcceptableValueRange<float>(0.1f, 10f)));
            _flightRecorderFlushIntervalSeconds = config.Bind("FlightRecorder", "FlushIntervalSeconds", FlightRecorderFlushIntervalSeconds,
                new ConfigDescription("How often buffered records are flushed to disk. A hard process kill can still lose the last unflushed buffer.",
                    new AcceptableValueRange<float>(0.2f, 10f)));
            // Both byte budgets take plain string descriptions, so no range applies and any long
            // value from the file is accepted.
            _flightRecorderMaxBytesPerFlight = config.Bind("FlightRecorder", "MaxBytesPerFlight", FlightRecorderMaxBytesPerFlight,
                "Per-flight byte budget. Once reached, a truncation marker is written and that flight's recorder stops (gameplay is never affected).");
            _flightRecorderMaxTotalBytes = config.Bind("FlightRecorder", "MaxTotalBytes", FlightRecorderMaxTotalBytes,
                "Total on-disk byte budget across all stored flights. Past flights are never auto-deleted; once this is reached, new flights are not recorded and a single warning is logged.");

            // Water entries. The flood rate must be at least 0.001 per second, and the gear
            // contact share at most 0.5.
            _waterReferenceDepthMeters = config.Bind("Water", "ReferenceDepthMeters", WaterReferenceDepthMeters,
                new ConfigDescription("Depth (m) at which one hull sample point's own buoyancy ramp saturates to full - a smaller value makes buoyancy respond more sharply right at the waterline.",
                    new AcceptableValueRange<float>(0.05f, 3f)));
            _waterBuoyancyCapacityMultiplier = config.Bind("Water", "BuoyancyCapacityMultiplier", WaterBuoyancyCapacityMultiplier,
                new ConfigDescription("How many times the aircraft's own weight (mass * current Physics.gravity, not a hardcoded Earth value) the fully-submerged hull's own buoyant capacity could support - lets it float mostly at the surface rather than needing to be fully underwater just to stay neutrally buoyant.",
                    new AcceptableValueRange<float>(1f, 10f)));
            _waterDragCoefficient = config.Bind("Water", "DragCoefficient", WaterDragCoefficient,
                new ConfigDescription("Quadratic water-drag coefficient for the whole body's own linear (COM) velocity - opposes relative motion through water, scaled by overall immersion, exactly zero when dry. Large by design (a real terminal SINK speed of only ~0.2-0.5m/s once fully flooded requires a big coefficient, since drag only grows with speed-SQUARED), but protected against overshoot/energy-injection at ANY magnitude by AviationMath.MomentumSafeDragMagnitude's own momentum-safe clamp, not a fixed force cap.",
                    new AcceptableValueRange<float>(0f, 200000f)));
            _waterAngularDragCoefficient = config.Bind("Water", "AngularDragCoefficient", WaterAngularDragCoefficient,
                new ConfigDescription("Quadratic water-drag coefficient for the whole body's own angular velocity (spin) while immersed - real water resists tumbling far more than air. Also protected by the same momentum-safe clamp as the linear coefficient above.",
                    new AcceptableValueRange<float>(0f, 500f)));
            _waterFloodRatePerSecondAtFullImmersion = config.Bind("Water", "FloodRatePerSecondAtFullImmersion", WaterFloodRatePerSecondAtFullImmersion,
                new ConfigDescription("How fast the flooded fraction fills per second at full immersion (scaled down by lower immersion) - tuned toward a roughly 10-20s survivable float window before net buoyancy drops below weight and gradual sinking begins. Flooding never drains on its own once accumulated (no bailout/repair mechanic in this prototype).",
                    new AcceptableValueRange<float>(0.001f, 1f)));
            _waterEngineSubmergeMarginMeters = config.Bind("Water", "EngineSubmergeMarginMeters", WaterEngineSubmergeMarginMeters,
                new ConfigDescription("The engine (propeller assembly) counts as submerged, permanently shutting off thrust for this aircraft instance until respawn, once the sampled water level exceeds the engine's own position by this margin.",
                    new AcceptableValueRange<float>(0f, 1f)));
            _waterGearContactCapacityFraction = config.Bind("Water", "GearContactCapacityFraction", WaterGearContactCapacityFraction,
                new ConfigDescription("Total share (0..1) of buoyancy capacity/drag effective-mass attributed to gear/skid contact points combined (split evenly among however many exist) rather than the broad hull structure points - keeps a brief wheel/skid touch mild and proportionate instead of engaging full wing/body-strength water resistance.",
                    new AcceptableValueRange<float>(0f, 0.5f)));
            // The GroundDust section holds both the contact dust toggle and the propeller wash
            // toggle.
            _groundDustEnabled = config.Bind("GroundDust", "Enabled", GroundDustEnabled,
                "Small bounded dust particles at each wheel/tail-runner contact point while taxiing/rolling/skidding on dry, classifiable dirt/grass terrain. Purely presentational - disabling this never changes taxi/ground physics forces.");
            _propWashEnabled = config.Bind("GroundDust", "PropWashEnabled", PropWashEnabled,
                "Modest dust blown from DRY ground within a few metres behind the rear propeller while the engine is powered (scaled by actual propeller output, never over water or far below the aircraft). Purely presentational - disabling this never changes any force.");
            // WaterEffects section. All of its scales and thresholds have positive lower bounds
            // except the two minimum speeds, which allow 0.
            _waterEffectsEnabled = config.Bind("WaterEffects", "Enabled", WaterEffectsEnabled,
                "Cosmetic splash/spray and spatial water sound on skim/entry contact. Purely presentational - disabling this never changes water physics forces or trajectory.");
            _waterEffectsSkimImmersionMax = config.Bind("WaterEffects", "SkimImmersionMax", WaterEffectsSkimImmersionMax,
                new ConfigDescription("A sample point's own immersion01 at/below this counts as a light skim touch (spray), not a substantial/deep contact.",
                    new AcceptableValueRange<float>(0.01f, 1f)));
            _waterEffectsSkimMinSpeedMps = config.Bind("WaterEffects", "SkimMinSpeedMps", WaterEffectsSkimMinSpeedMps,
                new ConfigDescription("Minimum relative speed (m/s) for a skim spray to fire at all - keeps a stationary or near-stationary bobbing aircraft silent/effect-free.",
                    new AcceptableValueRange<float>(0f, 20f)));
            _waterEffectsEntryImmersionThreshold = config.Bind("WaterEffects", "EntryImmersionThreshold", WaterEffectsEntryImmersionThreshold,
                new ConfigDescription("Overall (capacity-weighted) immersion01 crossing this on a rising edge counts as a substantial water entry - fires the larger one-shot splash/sound exactly once per entry.",
                    new AcceptableValueRange<float>(0.05f, 1f)));
            _waterEffectsEntryMinSpeedMps = config.Bind("WaterEffects", "EntryMinSpeedMps", WaterEffectsEntryMinSpeedMps,
                new ConfigDescription("Minimum aircraft speed (m/s) at the moment of a substantial water entry for the larger one-shot effect to fire - a slow settle does not re-trigger it.",
                    new AcceptableValueRange<float>(0f, 50f)));
            _waterEffectsPerPointCooldownSeconds = config.Bind("WaterEffects", "PerPointCooldownSeconds", WaterEffectsPerPointCooldownSeconds,
                new ConfigDescription("Minimum real time between successive skim-spray dispatches from the same sample point on the same aircraft - also the bounded interval for a sustained moving skim's own intermittent bursts.",
                    new AcceptableValueRange<float>(0.02f, 5f)));
            // Int range 1..64 for the shared live-instance cap.
            _waterEffectsMaxConcurrentInstances = config.Bind("WaterEffects", "MaxConcurrentInstances", WaterEffectsMaxConcurrentInstances,
                new ConfigDescription("Maximum REAL concurrently-alive spawned effect instances across every aircraft at once (renamed from GlobalMaxActiveEffects - now checked against the actual live-tracked instance count, not a dispatch-rate window) - prevents many points/aircraft from spawning excessive particles/sounds together.",
                    new AcceptableValueRange<int>(1, 64)));
            _waterEffectsMaxAudioDistanceMeters = config.Bind("WaterEffects", "MaxAudioDistanceMeters", WaterEffectsMaxAudioDistanceMeters,
                new ConfigDescription("Water-effect audio beyond this distance (m) from the active camera is skipped entirely - a simple culling bound.",
                    new AcceptableValueRange<float>(1f, 500f)));
            _waterEffectsSkimEffectScale = config.Bind("WaterEffects", "SkimEffectScale", WaterEffectsSkimEffectScale,
                new ConfigDescription("Scale passed to the resolved effect's own Create() call for a light skim - visible only for entries with m_scale enabled on the resolved asset.",
                    new AcceptableValueRange<float>(0.05f, 3f)));
            _waterEffectsEntryEffectScale = config.Bind("WaterEffects", "EntryEffectScale", WaterEffectsEntryEffectScale,
                new ConfigDescription("Scale passed to the resolved effect's own Create() call for a substantial one-shot entry - visible only for entries with m_scale enabled on the resolved asset.",
                    new AcceptableValueRange<float>(0.05f, 5f)));
        }

        // Diagnostics-only runtime overrides (never bound to config files).
        public static float? DebugThrottleRampPercentPerSecondOverride;
        /// <summary>
        /// Public nullable fields, default null, meaning no override. A non-null value wins over
        /// the file value in the matching property, bypasses the entry's range clamp and is never
        /// written to the config file. Setting it back to null restores the file value.
        /// </summary>
        public static float? DebugLowSpeedThrustEfficiencyFloorOverride;
        public static float? DebugLowSpeedThrustEfficiencyDipStartSpeedMpsOverride;
        public static float? DebugLowSpeedThrustEfficiencyDipEndSpeedMpsOverride;
        public static float? DebugRollingResistanceCoefficientOverride;
        public static float? DebugRollingResistanceRampSpeedMpsOverride;
        public static float? DebugGroundThrustBonusNewtonsOverride;
        public static float? DebugGroundThrustBonusFadeSpeedMpsOverride;
        public static float? DebugGroundThrustBonusRampInSpeedMpsOverride;
        public static float? DebugGroundDragBonusFractionOverride;
        public static float? DebugGroundElevatorTorqueBonusNewtonMetersOverride;
        public static float? DebugGroundElevatorTorqueBonusRampInSpeedMpsOverride;
        public static float? DebugPropellerMaxDegPerSecondOverride;
        /// <summary>
        /// Bool overrides can force a feature on or off regardless of the file. Null leaves the
        /// file setting in charge.
        /// </summary>
        public static bool? DebugGroundDustEnabledOverride;
        public static bool? DebugPropWashEnabledOverride;
        public static float? DebugElevatorControlAuthorityOverride;
        public static float? DebugWindSpeedScaleOverride;
        public static bool? DebugStormExtrasEnabledOverride;
        public static float? DebugStormHighIntensityWindBonusMpsOverride;
        /// <summary>
        /// Fuel overrides. The refuel-time override still passes through the property's sanitizer,
        /// unlike the other overrides here.
        /// </summary>
        public static bool? DebugFuelEnabledOverride;
        public static float? DebugFuelUnitsPerItemOverride;
        public static float? DebugRefuelSecondsOverride;
        /// <summary>
        /// Feature-switch overrides for damage, propeller contact, wreck weathering and noise. Each
        /// is read only through its matching property.
        /// </summary>
        public static bool? DebugDamageEnabledOverride;
        public static bool? DebugPropellerContactEnabledOverride;
        public static bool? DebugWreckDecayEnabledOverride;
        public static bool? DebugWreckPartialEnabledOverride;
        public static bool? DebugWreckRainEnabledOverride;
        public static bool? DebugNoiseEnabledOverride;

        /// <summary>
        /// Builds a JSON object string from resolved property values. Those values include any
        /// active overrides and, before Bind, the literal fallbacks. Ground thrust bonus, camera,
        /// water-effect, wreck, refuel-time and flight-recorder settings are not written.
        /// </summary>
        internal static string DumpJsonForRecorder() {
            var writer = new JsonObjectWriter();
            // Keys are written in call order with camelCase names. Renaming a key changes the
            // output that readers of the snapshot see.
            writer.Field("elevatorControlAuthority", ElevatorControlAuthority)
                .Field("aileronControlAuthority", AileronControlAuthority)
                .Field("rudderControlAuthority", RudderControlAuthority)
                .Field("pitchDampingCoefficient", PitchDampingCoefficient)
                .Field("rollDampingCoefficient", RollDampingCoefficient)
                .Field("yawDampingCoefficient", YawDampingCoefficient)
                .Field("pitchStabilityCoefficient", PitchStabilityCoefficient)
                .Field("rollStabilityCoefficient", RollStabilityCoefficient)
                .Field("yawStabilityCoefficient", YawStabilityCoefficient)
                .Field("pitchTrimAoaDeg", PitchTrimAoaDeg)
                .Field("stallAngleDeg", StallAngleDeg)
                .Field("liftSlopePerRadian", LiftSlopePerRadian)
                .Field("zeroLiftDragCoefficient", ZeroLiftDragCoefficient)
                .Field("inducedDragFactor", InducedDragFactor)
                .Field("wingAreaSquareMeters", WingAreaSquareMeters)
                .Field("airDensityKgPerCubicMeter", AirDensityKgPerCubicMeter)
                .Field("maxThrustNewtons", MaxThrustNewtons)
                .Field("thrustFalloffSpeedMps", ThrustFalloffSpeedMps)
                .Field("engineRundownSeconds", EngineRundownSeconds)
                .Field("throttleRampPercentPerSecond", ThrottleRampPercentPerSecond)
                .Field("windEnabled", WindEnabled)
                .Field("windSpeedScaleMetersPerSecond", WindSpeedScaleMetersPerSecond)
                .Field("stormExtrasEnabled", StormExtrasEnabled)
                .Field("stormHighIntensityWindBonusMps", StormHighIntensityWindBonusMps)
                .Field("stormGustPeakVerticalMps", StormGustPeakVerticalMps)
                .Field("stormGustPeakLateralMps", StormGustPeakLateralMps)
                .Field("safeDismountSpeedMps", SafeDismountSpeedMps)
                .Field("safeDismountAngularSpeedRadPerSec", SafeDismountAngularSpeedRadPerSec)
                .Field("brakeForceNewtons", BrakeForceNewtons)
                .Field("brakeStaticThresholdMps", BrakeStaticThresholdMps)
                .Field("groundedRayLengthMeters", GroundedRayLengthMeters)
                .Field("steerTorqueNewtonMeters", SteerTorqueNewtonMeters)
                .Field("rollingResistanceCoefficient", RollingResistanceCoefficient)
                .Field("rollingResistanceRampSpeedMps", RollingResistanceRampSpeedMps)
                .Field("groundThrustAlignmentExponent", GroundThrustAlignmentExponent)
                .Field("waterReferenceDepthMeters", WaterReferenceDepthMeters)
                .Field("waterBuoyancyCapacityMultiplier", WaterBuoyancyCapacityMultiplier)
                .Field("waterDragCoefficient", WaterDragCoefficient)
                .Field("waterAngularDragCoefficient", WaterAngularDragCoefficient)
                .Field("waterFloodRatePerSecondAtFullImmersion", WaterFloodRatePerSecondAtFullImmersion)
                .Field("waterEngineSubmergeMarginMeters", WaterEngineSubmergeMarginMeters)
                .Field("waterGearContactCapacityFraction", WaterGearContactCapacityFraction)
                .Field("fuelEnabled", FuelEnabled)
                .Field("fuelCapacityUnits", FuelCapacityUnits)
                .Field("fuelUnitsPerItem", FuelUnitsPerItem)
                .Field("fuelConsumptionFullPerMinute", FuelConsumptionFullPerMinute)
                .Field("fuelConsumptionIdlePerMinute", FuelConsumptionIdlePerMinute)
                .Field("damageEnabled", DamageEnabled)
                .Field("maxHealth", MaxHealth)
                .Field("impactDamageThresholdMps", ImpactDamageThresholdMps)
                .Field("impactDamagePerMpsAboveThreshold", ImpactDamagePerMpsAboveThreshold)
                .Field("spawnDamageGraceSeconds", SpawnDamageGraceSeconds)
                .Field("noiseEnabled", NoiseEnabled)
                .Field("noiseIdleRangeMeters", NoiseIdleRangeMeters)
                .Field("noiseFullRangeMeters", NoiseFullRangeMeters)
                .Field("noisePulseIntervalSeconds", NoisePulseIntervalSeconds)
                .Field("noiseListenerExpirySeconds", NoiseListenerExpirySeconds);
            // The writer's text holds all the fields added by the chain above.
            return writer.ToString();
        }
    }
}
