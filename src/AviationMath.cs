/*
 * Collects the game's flight, engine, damage, weather and particle formulas as static functions
 * over plain numbers, plus the constants, enums and read-only profile structs they exchange. The
 * class keeps no mutable state: timers, rpm, flood fraction, lever position and already-charged
 * impact speeds are passed in by the caller and handed back, so each frame feeds the previous
 * result into the next call. Several chains share pieces. Dynamic pressure scales lift, drag and
 * every torque. Lift feeds the drag coefficient. StormRampFraction01 gates gusts and bonus wind
 * alike. The engine state and rpm from the lifecycle functions drive fuel burn, audio, noise
 * radius, exhaust puffs and propeller spool. PropellerStrikeFactor underlies all three propeller
 * damage functions.
 */
using System;

namespace ValheimAviation
{
    // Pure flight-control formulas, kept free of Unity and game types so they are
    // trivially unit-testable.
    public static class AviationMath
    {
        public static float Clamp01(float v)
        {
            // A NaN input fails both comparisons and comes back as NaN.
            return v < 0f ? 0f : (v > 1f ? 1f : v);
        }

        public static float Clamp(float v, float min, float max)
        {
            // The lower bound is tested first, so if min exceeds max, a value below min returns
            // min.
            return v < min ? min : (v > max ? max : v);
        }

        public static float ApplyGas(float current01, bool held, float rampPercentPerSecond, float dt)
        {
            // The ramp is in percent of full travel per second: a rate of 50 with dt 0.1 adds 0.05
            // while held and removes 0.05 when released, clamped to 0..1.
            return Clamp01(current01 + (held ? 1f : -1f) * rampPercentPerSecond / 100f * dt);
        }

        // Hold-to-dismount timer, shared by both control schemes. Returns the updated
        // timer (reset while any game menu owns input) and whether the hold completed.
        public static (float timer, bool fired) UpdateDismountHold(bool held, bool uiBlocked, float timer, float dt, float holdSeconds)
        {
            // Releasing for a single frame, or any menu taking input, restarts the count from
            // zero.
            if (uiBlocked || !held)
            {
                return (0f, false);
            }

            timer += dt;
            // On completion the timer resets, so a hold kept past the threshold fires again after
            // another holdSeconds. Example: holdSeconds 1 and dt 0.4 fire on the third frame
            // (timer 1.2).
            return timer >= holdSeconds ? (0f, true) : (timer, false);
        }

        public static bool IsSafeToDismount(bool grounded, float linearSpeedMps, float angularSpeedRadPerSec, float speedThresholdMps, float angularThresholdRadPerSec)
        {
            // All three conditions are required, and both comparisons are strict: a speed exactly
            // at its threshold counts as unsafe.
            return grounded && linearSpeedMps < speedThresholdMps && angularSpeedRadPerSec < angularThresholdRadPerSec;
        }

        public static float ElevatorDeg(float pitch01, float maxDeg)
        {
            // The input is not clamped here, so a pitch beyond ±1 gives a deflection beyond
            // maxDeg.
            return pitch01 * maxDeg;
        }

        public static float AileronDeg(float turn01, float maxDeg, bool leftSide)
        {
            // The two sides get opposite signs: turn 0.5 with maxDeg 20 gives +10 on the left
            // surface and -10 on the right.
            return (leftSide ? turn01 : -turn01) * maxDeg;
        }

        public static float RudderDeg(float turn01, float maxDeg)
        {
            // The rudder deflects opposite to the sign of the turn input.
            return -turn01 * maxDeg;
        }

        public static float StickRollDeg(float turn01, float maxDeg)
        {
            // Roll follows the turn input with the same sign, unlike the rudder above.
            return turn01 * maxDeg;
        }

        public static float StickPitchDeg(float pitch01, float maxDeg)
        {
            // Pitch is negated, the reverse of ElevatorDeg for the same input.
            return -pitch01 * maxDeg;
        }

        // Thrust falls off linearly to zero at the falloff speed.
        public static float EnginePowerFraction(float throttle01)
        {
            var t = Clamp01(throttle01);
            // A blend of 75% linear and 25% fourth-power response, so 0 and 1 map to themselves.
            // Half throttle gives 0.375 + 0.25 × 0.0625 = 0.390625.
            return 0.75f * t + 0.25f * t * t * t * t;
        }

        public static float ThrustNewtons(float throttle01, float airspeedMps, float maxThrustNewtons, float thrustFalloffSpeedMps)
        {
            // Negative airspeed counts as zero, so reversing never adds thrust. Example: throttle
            // 0.5, max 2000 N, falloff 50 m/s and airspeed 25 give 0.5 × 2000 × 0.5 = 500 N.
            // Throttle is not clamped here.
            return throttle01 * maxThrustNewtons * Clamp01(1f - Math.Max(airspeedMps, 0f) / thrustFalloffSpeedMps);
        }

        public static float LowSpeedThrustEfficiency01(float airspeedMps, float floor01, float dipStartSpeedMps, float dipEndSpeedMps)
        {
            // An empty or inverted band turns the dip off entirely.
            if (dipEndSpeedMps <= dipStartSpeedMps)
            {
                return 1f;
            }

            var speed = Math.Max(airspeedMps, 0f);
            // Outside the open band (start, end), efficiency stays at full.
            if (speed <= dipStartSpeedMps || speed >= dipEndSpeedMps)
            {
                return 1f;
            }

            var center = (dipStartSpeedMps + dipEndSpeedMps) / 2f;
            var halfWidth = (dipEndSpeedMps - dipStartSpeedMps) / 2f;
            // The weight forms a triangle: 1 at the band centre, falling to 0 at both edges.
            // Example: start 5, end 15, floor 0.6 at speed 10 gives weight 1 and efficiency 0.6;
            // at 12.5 the weight is 0.5 and efficiency 1 − 0.4 × 0.5 = 0.8.
            var weight = 1f - Math.Abs(speed - center) / halfWidth;
            return 1f - (1f - floor01) * weight;
        }

        // Angle of attack from local body-frame velocity components: zero in
        // level flight, positive when the nose is above the flight path.
        public static float AngleOfAttackRad(float forwardComponentMps, float upComponentMps)
        {
            // Negating the up component makes air arriving from below read as positive. Forward 10
            // and up −1 give atan2(1, 10) ≈ 0.0997 rad. Moving backwards gives an angle near ±π.
            return (float)Math.Atan2(-upComponentMps, forwardComponentMps);
        }

        public static float DynamicPressurePascals(float airspeedMps, float airDensityKgPerCubicMeter)
        {
            // Half density times speed squared. Density 1.2 at 50 m/s gives 0.5 × 1.2 × 2500 =
            // 1500 Pa.
            return 0.5f * airDensityKgPerCubicMeter * airspeedMps * airspeedMps;
        }

        // Linear lift up to the stall angle, then easing down to 40% of the
        // peak over one more stall angle; the sign follows alpha.
        public static float LiftCoefficient(float aoaRad, float stallAoaRad, float liftSlopePerRad)
        {
            var magnitude = Math.Abs(aoaRad);
            if (magnitude <= stallAoaRad)
            {
                // Below the stall, the sign comes straight from aoaRad.
                return liftSlopePerRad * aoaRad;
            }

            var sign = aoaRad < 0f ? -1f : 1f;
            var peak = liftSlopePerRad * stallAoaRad;
            // The easing amount runs from 0 at the stall angle to 1 at twice the stall angle and
            // is smoothstepped. Example: slope 5 and stall 0.25 give a peak of 1.25. At 0.375 rad
            // the amount and easing are both 0.5, so CL = 1.25 × 0.7 = 0.875. From 0.5 rad upward
            // it stays at 0.5.
            var amount = Clamp01((magnitude - stallAoaRad) / stallAoaRad);
            var easing = amount * amount * (3f - 2f * amount);
            return sign * peak * (1f - 0.6f * easing);
        }

        public static float DragCoefficient(float liftCoefficient, float zeroLiftDragCoefficient, float inducedDragFactor)
        {
            // A parabolic polar: zero-lift 0.03, factor 0.05 and CL 1 give 0.08. With a
            // non-negative factor, the result never falls below the zero-lift value.
            return zeroLiftDragCoefficient + inducedDragFactor * liftCoefficient * liftCoefficient;
        }

        public static float AerodynamicForceNewtons(float dynamicPressurePascals, float wingAreaSquareMeters, float coefficient)
        {
            // Pressure × area × coefficient serves both lift and drag. A pressure of 1500 Pa, 10
            // m² and coefficient 0.5 give 7500 N.
            return dynamicPressurePascals * wingAreaSquareMeters * coefficient;
        }

        // Torque from an aero control surface; the input is clamped to [-1, 1].
        public static float ControlTorqueNewtonMeters(float dynamicPressurePascals, float input01, float authorityCoefficient)
        {
            // Authority scales with dynamic pressure, so the controls go limp at low airspeed. An
            // input of 2 is treated as 1: with 1500 Pa and coefficient 0.01 the torque is 15.
            return dynamicPressurePascals * Clamp(input01, -1f, 1f) * authorityCoefficient;
        }

        // Weathervane torque opposing the angle to the relative wind.
        public static float StabilityTorqueNewtonMeters(float dynamicPressurePascals, float angleRad, float stabilityCoefficient)
        {
            // The torque grows with both airspeed and misalignment. Its negative sign turns the
            // body back toward zero angle.
            return -dynamicPressurePascals * angleRad * stabilityCoefficient;
        }

        // Damping torque opposing the angular rate.
        public static float RateDampingTorqueNewtonMeters(float dynamicPressurePascals, float angularVelocityRadPerSec, float dampingCoefficient)
        {
            // Scaling by dynamic pressure means rotation is barely damped at low speed.
            return -dynamicPressurePascals * angularVelocityRadPerSec * dampingCoefficient;
        }

        public static float KineticBrakeForceNewtons(float speedMps, float staticThresholdMps, float maxBrakeForceNewtons)
        {
            // The brake applies its full force whenever speed exceeds the threshold and none at or
            // below it. At or below the threshold, StaticHoldForceNewtons takes over.
            return speedMps > staticThresholdMps ? maxBrakeForceNewtons : 0f;
        }

        public static float StaticHoldForceNewtons(float tangentialForceMagnitude, float maxBrakeForceNewtons)
        {
            // A held body cancels tangential force up to the brake limit. Any excess beyond
            // maxBrakeForce is left unopposed.
            return tangentialForceMagnitude < maxBrakeForceNewtons ? tangentialForceMagnitude : maxBrakeForceNewtons;
        }

        public static float ContactWeight(float distanceBeyondRestMeters, float probeRangeMeters)
        {
            // Weight falls linearly with distance past rest: range 0.5 with 0.1 beyond rest gives
            // 0.8. Negative distances clamp to 1, and a non-positive range gives 0.
            return !(probeRangeMeters <= 0f) ? Clamp01(1f - distanceBeyondRestMeters / probeRangeMeters) : 0f;
        }

        // Moves current toward target by at most maxDelta.
        public static float EaseTowards(float current, float target, float maxDelta)
        {
            // The step size is expected to be non-negative. Example: current 0.2, target 1 and
            // maxDelta 0.3 give 0.5, and no step ever passes the target.
            if (current < target)
            {
                return current + maxDelta > target ? target : current + maxDelta;
            }

            if (current > target)
            {
                return current - maxDelta < target ? target : current - maxDelta;
            }

            return current;
        }

        // Ground steering torque about the vertical axis. Full grip requires
        // forward speed: there is no static steering.
        public static float SteerTorque(float turn01, float forwardSpeedAbsMps, float maxTorqueNm, float steerRampSpeedMps)
        {
            // Grip grows linearly up to the ramp speed: a ramp of 5 m/s at 2.5 m/s gives half
            // torque. Turn input is not clamped.
            return turn01 * maxTorqueNm * Clamp01(forwardSpeedAbsMps / steerRampSpeedMps);
        }

        // Speed-ramped force opposing forward motion; zero near standstill.
        public static float RollingResistanceForceNewtons(float forwardSpeedSignedMps, float weightNewtons, float groundFraction, float coefficient, float rampSpeedMps)
        {
            // A 0.01 m/s dead zone keeps the force from flipping sign on jitter at rest.
            if (Math.Abs(forwardSpeedSignedMps) <= 0.01f)
            {
                return 0f;
            }

            var ramp = Clamp01(Math.Abs(forwardSpeedSignedMps) / rampSpeedMps);
            var magnitude = coefficient * weightNewtons * groundFraction * ramp;
            // The returned force is opposite in sign to the motion. Coefficient 0.02, weight 10000
            // N, full ground contact, ramp 2 m/s and speed 1 m/s give 100 N, returned as −100.
            return forwardSpeedSignedMps < 0f ? magnitude : -magnitude;
        }

        // Low-frequency signed noise in [-1, 1] from three seeded sine octaves.
        public static float SmoothSignedNoise(double t, int seed, int channel)
        {
            // The int products wrap in the default unchecked context. The cast keeps the bit
            // pattern, so every seed and channel pair yields a fixed hash.
            uint h = (uint)(seed * 374761393 + channel * 668265263);
            h = (h ^ (h >> 13)) * 1274126177u;
            h = h ^ (h >> 16);

            float sum = 0f;
            // Three unit-amplitude sines divided by three keep the result within [−1, 1].
            for (int i = 0; i < 3; i++)
            {
                float freq = NoiseFreq(h, i);
                float phase = NoisePhase(h, i);
                sum += Mathf_Sin((float)(6.2831854820251465 * freq * t) + phase);
            }

            return sum / 3f;
        }

        /// <summary>
        /// Octave i gets a base of 0.08 + 0.05i plus up to 0.05 more from six hash bits. Octave 0
        /// thus lies in 0.08..0.13 cycles per unit of t, octave 1 in 0.13..0.18 and octave 2 in
        /// 0.18..0.23, so the octaves never overlap.
        /// </summary>
        private static float NoiseFreq(uint h, int i)
        {
            return 0.08f + 0.05f * i + ((h >> (i * 6)) & 63u) / 63f * 0.05f;
        }

        /// <summary>
        /// Eight hash bits, starting at bit 3 + 5i, are scaled linearly into a phase offset for
        /// octave i.
        /// </summary>
        private static float NoisePhase(uint h, int i)
        {
            return ((h >> (i * 5 + 3)) & 255u) / 255f * 6.2831855f;
        }

        private static float Mathf_Sin(float x)
        {
            // Computes in double and narrows the result to float.
            return (float)Math.Sin(x);
        }

        // Signed vertical/lateral gust velocity with the intensity ramp applied.
        public static void GustVelocityComponents(double t, int seed, int channel, float rawIntensity, float peakVerticalMps, float peakLateralMps, out float verticalMps, out float lateralMps)
        {
            // Below the storm threshold the fraction is zero, and both outputs are zeroed without
            // sampling noise.
            float fraction = StormRampFraction01(rawIntensity);
            if (fraction <= 0f)
            {
                verticalMps = 0f;
                lateralMps = 0f;
                return;
            }

            // Channel c uses noise streams 2c and 2c + 1, so vertical and lateral gusts of one
            // channel are independent.
            verticalMps = SmoothSignedNoise(t, seed, channel * 2) * peakVerticalMps * fraction;
            lateralMps = SmoothSignedNoise(t, seed, channel * 2 + 1) * peakLateralMps * fraction;
        }

        // Position-aware gust field with two octaves pinned to world space: a
        // broad front plus a faster octave that blends in only as storm
        // intensity passes 0.6 (up to a 50% mix at 1.0).
        public static void SpatialGustVelocityComponents(
            double t, int seed, float worldX, float worldZ,
            float rawIntensity, float peakVerticalMps, float peakLateralMps,
            out float verticalMps, out float lateralMps)
        {
            float fraction = StormRampFraction01(rawIntensity);
            // Position shifts the time sampled, so the field is frozen in world space and varies
            // as the aircraft crosses it: 40 m along X advances the vertical sample by one unit of
            // t. Vertical and lateral use different axis weights and signs so their fronts run in
            // different directions.
            verticalMps = SmoothSignedNoise(t + worldX / 40.0 + worldZ / 60.0, seed, 0) * peakVerticalMps * fraction;
            lateralMps = SmoothSignedNoise(t - worldX / 60.0 + worldZ / 40.0, seed, 1) * peakLateralMps * fraction;

            // Intensity 0.6 gives 0 and 1.0 gives 1. Halving the smoothstep caps the mix at 0.5;
            // intensity 0.8 gives ramp 0.5 and mix 0.25.
            float ramp = Clamp01((rawIntensity - 0.6f) / 0.4f);
            float mix = 0.5f * ramp * ramp * (3f - 2f * ramp);
            if (mix > 0f)
            {
                // The fine octave has five times the spatial frequency of the broad one and uses
                // streams 2 and 3.
                float v2 = SmoothSignedNoise(t + worldX / 8.0 + worldZ / 12.0, seed, 2) * peakVerticalMps * fraction;
                float l2 = SmoothSignedNoise(t - worldX / 12.0 + worldZ / 8.0, seed, 3) * peakLateralMps * fraction;
                // Linear blend from the broad value toward the fine one by mix.
                verticalMps = verticalMps + mix * (v2 - verticalMps);
                lateralMps = lateralMps + mix * (l2 - lateralMps);
            }
        }

        // Gusts fade out with ground contact and water immersion.
        public static float GustAirborneGate01(float groundFraction, float waterImmersion01)
        {
            // Ground contact 0.3 and immersion 0.5 give 0.7 × 0.5 = 0.35. A ground fraction of 1
            // or more removes gusts entirely.
            return Clamp01(1f - groundFraction) * Clamp01(1f - waterImmersion01);
        }

        public static float AppliedWindMagnitudeMps(float rawIntensity, float scaleMps, float bonusMps, bool stormExtrasEnabled)
        {
            // Base wind is linear in raw intensity. Example: scale 10 and bonus 5 at intensity
            // 0.675 give 6.75 + 5 × 0.5 = 9.25.
            float magnitude = rawIntensity * scaleMps;
            if (!stormExtrasEnabled || bonusMps == 0f)
            {
                return magnitude;
            }

            return magnitude + bonusMps * StormRampFraction01(rawIntensity);
        }

        /// <summary>
        /// Both the gust functions and AppliedWindMagnitudeMps use this ramp, so changing it moves
        /// where storm gusts and the wind bonus begin together.
        /// </summary>
        public static float StormRampFraction01(float rawIntensity)
        {
            // This maps raw intensity 0.35..1 to 0..1 with smoothstep. Example: 0.675 gives t =
            // 0.5, which gives 0.5.
            float t = Clamp01((rawIntensity - StormRawIntensityThreshold) / 0.65f);
            return t * t * (3f - 2f * t);
        }

        // Immersion is 0..1 across a reference depth below the water surface.
        public static float ImmersionFraction01(float depthBelowSurfaceMeters, float referenceDepthMeters)
        {
            // A positive reference depth gives a linear fraction: half the reference depth gives
            // 0.5. A non-positive reference turns this into a step at the surface.
            if (!(referenceDepthMeters <= 0f))
            {
                return Clamp01(depthBelowSurfaceMeters / referenceDepthMeters);
            }

            return depthBelowSurfaceMeters > 0f ? 1f : 0f;
        }

        // Buoyancy shrinks as the hull floods.
        public static float BuoyancyForceNewtons(float immersion01, float capacityShareNewtons, float floodedFraction01)
        {
            // Immersion 0.5, a 1000 N share and 20% flooding give 0.5 × 1000 × 0.8 = 400 N.
            return Clamp01(immersion01) * capacityShareNewtons * (1f - Clamp01(floodedFraction01));
        }

        // Extra slowdown cap so drag can never reverse a moving body's velocity
        // within the sub-step it is applied in: drag <= mass*v/dt.
        public static float MomentumSafeDragMagnitude(float relativeSpeedMps, float dragCoefficient, float immersion01, float effectiveMass, float dt)
        {
            // These guards avoid dividing by a non-positive dt and return no drag for a body that
            // is not moving relative to the water.
            if (relativeSpeedMps <= 0f || dt <= 0f || effectiveMass <= 0f)
            {
                return 0f;
            }

            float requested = dragCoefficient * relativeSpeedMps * relativeSpeedMps * Clamp01(immersion01);
            // Example: coefficient 50, speed 4 and full immersion request 800. With mass 10 and dt
            // 0.02 the cap is 2000, so 800 stands. With mass 2 the cap is 400 and wins.
            float momentumCap = effectiveMass * relativeSpeedMps / dt;
            return requested < momentumCap ? requested : momentumCap;
        }

        public static float UpdateFloodedFraction(float currentFraction01, float overallImmersion01, float floodRatePerSecondAtFullImmersion, float dt)
        {
            // With a non-negative rate the fraction only rises, and nothing here drains it.
            // Current 0.1, immersion 0.5, rate 0.2 and dt 1 give 0.2.
            return Clamp01(currentFraction01 + Clamp01(overallImmersion01) * floodRatePerSecondAtFullImmersion * dt);
        }

        // Engine lifecycle and sound math. Rpm is the normalized 0..1 engine rpm.
        public const float EngineIdleRpm01 = 0.12f;
        public const float EngineStartSeconds = 2.5f;
        public const float EngineStopCoastSeconds = 3.0f;

        /// <summary>
        /// StepPropellerSpeed01 builds its idle spool from this ratio to PropellerFullRpm, as a
        /// literal.
        /// </summary>
        public const float PropellerIdleRpm = 1500f;
        /// <summary>
        /// Divides rpm into 0..1 spool for PropellerSpeed01FromRpm and PropellerStrikeFactor.
        /// </summary>
        public const float PropellerFullRpm = 2600f;
        /// <summary>
        /// At or below this rpm, roughly 0.0115 spool, a propeller strike deals no damage.
        /// </summary>
        public const float PropellerContactStoppedRpm = 30f;
        /// <summary>
        /// Scaled by the strike factor in PropellerTargetDamage.
        /// </summary>
        public const float PropellerMaxTargetDamage = 30f;
        /// <summary>
        /// Share of the aircraft's max health lost to a full-spool strike on a built obstacle.
        /// </summary>
        public const float PropellerObstacleAirframeFraction = 0.3f;
        public const float PropellerContactIntervalSeconds = 0.35f;

        public const float WaterSkimSprayGravityModifier = 0.35f;
        public const float WaterSkimGapClearanceMeters = 0.12f;
        public const int WaterSkimGapMaxSteps = 3;

        /// <summary>
        /// DryDustFactor01 divides by a literal 0.4, the gap between this and WetDustFullBelow.
        /// Changing either constant alone leaves the ramp width unchanged.
        /// </summary>
        public const float WetDustSuppressedAt = 0.5f;
        public const float WetDustFullBelow = 0.1f;

        /// <summary>
        /// SanitizeRefuelSeconds substitutes this for invalid input, and the min and max below
        /// bound valid input.
        /// </summary>
        public const float RefuelDefaultSeconds = 3f;
        public const float RefuelMinSeconds = 0.5f;
        public const float RefuelMaxSeconds = 30f;
        /// <summary>
        /// RefuelStageIndex splits the tank into this many equal stages.
        /// </summary>
        public const int RefuelStageCount = 4;

        // Propeller wash dust.
        public const float PropWashMinRpm01 = 0.2f;

        /// <summary>
        /// StormRampFraction01 divides by a literal 0.65, which is 1 minus this value.
        /// </summary>
        public const float StormRawIntensityThreshold = 0.35f;

        private const float Mathf_PI = 3.1415927f;

        /// <summary>
        /// One entry per refuel stage, four to match RefuelStageCount, with the last two stages
        /// both set to 2.
        /// </summary>
        public static readonly int[] RefuelStageFallbackClip = { 0, 1, 2, 2 };

        /// <summary>
        /// The explicit numeric values fix each state's integer value. CanStartEngine needs Stopped
        /// and CanStopEngine needs Running, and Starting and Stopping block both.
        /// </summary>
        public enum EngineLifecycleState
        {
            Stopped = 0,
            Starting = 1,
            Running = 2,
            Stopping = 3
        }

        /// <summary>What the player asked of the engine: the E toggle, the hub start or the cut-off switch.</summary>
        public enum EngineRequestIntent
        {
            Toggle,
            StartOnly,
            StopOnly
        }

        /// <summary>
        /// The single action DecideEngineRequest resolves a request to.
        /// </summary>
        public enum EngineRequestAction
        {
            None,
            Start,
            Stop,
            CancelStart
        }

        /// <summary>
        /// The reason DecideEngineRequest reports when a start-only or stop-only request yields no
        /// action.
        /// </summary>
        public enum EngineRequestRefusal
        {
            None,
            AlreadyRunning,
            AlreadyStopped,
            PropellerStillTurning
        }

        /// <summary>
        /// Result of HubStartAccess.
        /// </summary>
        public enum HubAccess
        {
            Ok,
            TooFar,
            NotAllowed
        }

        public static bool CanStartEngine(EngineLifecycleState state, bool drowned)
        {
            // A drowned engine cannot start from Stopped.
            return state == EngineLifecycleState.Stopped && !drowned;
        }

        public static bool CanStopEngine(EngineLifecycleState state)
        {
            return state == EngineLifecycleState.Running;
        }

        // Propeller speed above which a start is refused: 30 rpm, i.e. 180 deg/s, the same line
        // the hub's hover text draws for "Propeller still turning".
        private const double StartMaxPropellerRpm = 30d;

        // The hub's reach, the same 3 m as AviationEngineInteractable.MaxUseDistanceMeters; kept
        // here so this class stays free of game types.
        private const float HubReachMeters = 3.0f;

        /// <summary>
        /// Resolves an engine request to one action. A Toggle that resolves to no action gets no
        /// refusal; the start-only and stop-only requests name why nothing happened, except while
        /// Stopping or drowned, which the caller reports as busy or drowned.
        /// </summary>
        public static EngineRequestAction DecideEngineRequest(EngineRequestIntent intent, EngineLifecycleState state, bool drowned, double propellerRpm, out EngineRequestRefusal refusal)
        {
            // Every path that does not set a reason reports None.
            refusal = EngineRequestRefusal.None;
            switch (state)
            {
                case EngineLifecycleState.Stopped:
                    // Checked before drowned, so a stop-only request on a stopped, drowned engine
                    // still reports AlreadyStopped.
                    if (intent == EngineRequestIntent.StopOnly)
                    {
                        refusal = EngineRequestRefusal.AlreadyStopped;
                        return EngineRequestAction.None;
                    }
                    if (drowned)
                    {
                        return EngineRequestAction.None;
                    }
                    // A propeller still coasting (or being turned by hand) cannot be started
                    // against.
                    if (propellerRpm > StartMaxPropellerRpm)
                    {
                        // Exactly 30 rpm still allows a start. At 31, a start-only request is
                        // refused as PropellerStillTurning, while a toggle silently does nothing.
                        if (intent == EngineRequestIntent.StartOnly)
                        {
                            refusal = EngineRequestRefusal.PropellerStillTurning;
                        }
                        return EngineRequestAction.None;
                    }
                    return EngineRequestAction.Start;
                case EngineLifecycleState.Running:
                    if (intent == EngineRequestIntent.StartOnly)
                    {
                        refusal = EngineRequestRefusal.AlreadyRunning;
                        return EngineRequestAction.None;
                    }
                    // Toggle and stop-only both stop a running engine.
                    return EngineRequestAction.Stop;
                case EngineLifecycleState.Starting:
                    // Only the cut-off switch cancels a start; the toggle and the hub wait for it,
                    // as the toggle always did.
                    return intent == EngineRequestIntent.StopOnly ? EngineRequestAction.CancelStart : EngineRequestAction.None;
                // This is reached only from Stopping: every intent yields no action and no
                // refusal.
                default:
                    return EngineRequestAction.None;
            }
        }

        /// <summary>
        /// Propeller-hub reach, measured from the eye: never from the seat or while dead.
        /// </summary>
        public static HubAccess HubStartAccess(bool attached, bool dead, float eyeToHubDistance)
        {
            // Seat and death checks come before distance. A distance of exactly 3 m is still Ok.
            if (attached || dead)
            {
                return HubAccess.NotAllowed;
            }

            return eyeToHubDistance > HubReachMeters ? HubAccess.TooFar : HubAccess.Ok;
        }

        // The ignition lever rests fully on (1) with the ignition on and fully off (0) otherwise.
        public static double IgnitionLeverTarget01(bool ignitionOn)
        {
            return ignitionOn ? 1d : 0d;
        }

        // Moves the lever toward its target at 1/travelSeconds per second, landing exactly on the
        // target instead of overshooting. A non-positive travel time snaps.
        public static double StepLever01(double position, double target, double dt, double travelSeconds)
        {
            if (travelSeconds <= 0d)
            {
                return target;
            }

            // A negative dt counts as zero. Example: position 0, target 1, dt 0.1 and travel 0.5
            // step 0.2 per frame; from 0.9 the remaining 0.1 fits within one step, so the lever
            // lands exactly on 1.
            double maxStep = Math.Max(0d, dt) / travelSeconds;
            double delta = target - position;
            return Math.Abs(delta) <= maxStep ? target : position + Math.Sign(delta) * maxStep;
        }

        public static double SmoothStep01(double t)
        {
            // A double version of the smoothstep written inline elsewhere in this class, clamped
            // first. 0.25 gives 0.0625 × 2.5 = 0.15625.
            t = t < 0d ? 0d : (t > 1d ? 1d : t);
            return t * t * (3d - 2d * t);
        }

        // Debounce for the start/stop interaction: hold events are never
        // accepted, and presses need a minimum interval.
        public static bool InteractionAccepted(bool hold, double now, double lastAcceptedTime, double minIntervalSeconds)
        {
            if (hold)
            {
                return false;
            }

            // Keeps no state: the caller must store now as lastAcceptedTime when this returns
            // true. With an interval of 0.3 and a last accepted press at 10.0, a press at 10.25 is
            // rejected and one at 10.3 is accepted.
            return now - lastAcceptedTime >= minIntervalSeconds;
        }

        // Fuel burn rises from zero to the idle rate up to the idle point, then
        // linearly to the full rate; none while stopped or stopping.
        public static float FuelBurnUnitsPerSecond(EngineLifecycleState state, float rpm01, float idleRpm01, float idleUnitsPerMinute, float fullUnitsPerMinute)
        {
            // Starting does burn fuel, and only Stopped and Stopping burn none.
            if (state == EngineLifecycleState.Stopped || state == EngineLifecycleState.Stopping)
            {
                return 0f;
            }

            var rpm = Clamp01(rpm01);
            float unitsPerMinute;
            // With no idle point, burn is simply proportional to rpm up to the full rate.
            if (idleRpm01 <= 0f)
            {
                unitsPerMinute = fullUnitsPerMinute * rpm;
            }
            else if (rpm <= idleRpm01)
            {
                unitsPerMinute = idleUnitsPerMinute * (rpm / idleRpm01);
            }
            else
            {
                // Example: idle 0.12 at 1 unit per minute, full 6, rpm 0.56 gives 1 + 5 × (0.44 /
                // 0.88) = 3.5 per minute, which is about 0.058 per second after dividing by 60
                // below.
                unitsPerMinute = idleUnitsPerMinute + (fullUnitsPerMinute - idleUnitsPerMinute) * ((rpm - idleRpm01) / (1f - idleRpm01));
            }

            return Math.Max(0f, unitsPerMinute) / 60f;
        }

        public static string FuelLevelLabel(float units, float capacity)
        {
            // Non-positive amounts or capacities read Empty before any division.
            if (units <= 0f || capacity <= 0f)
            {
                return "Empty";
            }

            if (units >= capacity)
            {
                return "Full";
            }

            // Each lower bound is inclusive: 30 of 40 (0.75) reads Three-quarter, and 9 of 40
            // (0.225) reads Low.
            float fraction = units / capacity;
            if (fraction >= 0.75f)
            {
                return "Three-quarter";
            }

            if (fraction >= 0.5f)
            {
                return "Half";
            }

            if (fraction >= 0.25f)
            {
                return "Quarter";
            }

            return "Low";
        }

        // Impact damage: only the closing speed above the threshold produces damage.
        public static float ImpactDamage(float normalClosingSpeedMps, float thresholdMps, float damagePerMpsAboveThreshold)
        {
            // Threshold 5 m/s at 10 damage per m/s with closing speed 8 gives 30.
            var excess = normalClosingSpeedMps - thresholdMps;
            // The comparison is false for a NaN excess, which goes to the zero branch too.
            return excess > 0f ? excess * damagePerMpsAboveThreshold : 0f;
        }

        // Repeated samples of one sustained slam charge only the increase in the
        // strongest hit, never the sum.
        public static float IncrementalImpactDamage(float currentNormalClosingSpeedMps, float alreadyChargedNormalClosingSpeedMps, float thresholdMps, float damagePerMpsAboveThreshold)
        {
            // The caller should raise the charged speed to the current one after charging.
            // Example: charged 7, current 9, threshold 5 and rate 10 give 40 − 20 = 20. Speeds
            // below the threshold make both terms zero.
            if (currentNormalClosingSpeedMps <= alreadyChargedNormalClosingSpeedMps)
            {
                return 0f;
            }

            return ImpactDamage(currentNormalClosingSpeedMps, thresholdMps, damagePerMpsAboveThreshold)
                - ImpactDamage(alreadyChargedNormalClosingSpeedMps, thresholdMps, damagePerMpsAboveThreshold);
        }

        public static float DamageFeedbackSeverity01(float actualHealthLoss, float maxHealth)
        {
            // Guards the division. A loss of 25 on 200 max gives 0.125, and a loss larger than max
            // health clamps to 1.
            if (maxHealth <= 0f)
            {
                return 0f;
            }

            return Clamp01(actualHealthLoss / maxHealth);
        }

        public static bool ShouldShowHammerHealthBar(bool damageEnabled, bool destroyed, bool hammerHeld, bool aimedAtThisAircraft)
        {
            // All four conditions must hold.
            return damageEnabled && !destroyed && hammerHeld && aimedAtThisAircraft;
        }

        /// <summary>
        /// Result of DecideHammerRepair.
        /// </summary>
        public enum HammerRepairDecision
        {
            Repair,
            AlreadyFull,
            Destroyed,
            DamageDisabled
        }

        public static HammerRepairDecision DecideHammerRepair(bool damageEnabled, bool destroyed, float health, float maxHealth)
        {
            // Destruction or zero health wins even with damage disabled.
            if (destroyed || health <= 0f)
            {
                return HammerRepairDecision.Destroyed;
            }

            // With damage on, a non-positive max health also reports AlreadyFull. With damage off,
            // a living aircraft always reports DamageDisabled.
            if (!damageEnabled || maxHealth <= 0f || health >= maxHealth)
            {
                return damageEnabled ? HammerRepairDecision.AlreadyFull : HammerRepairDecision.DamageDisabled;
            }

            return HammerRepairDecision.Repair;
        }

        // The Starting phase spools rpm up over startSeconds with smoothstep
        // easing so the idle engine sound and particles ramp in gradually.
        public static float StartingRpm01(float secondsIntoStart, float startSeconds, float idleRpm01)
        {
            // A non-positive start time jumps straight to idle.
            if (startSeconds <= 0f)
            {
                return idleRpm01;
            }

            // Halfway through the start, t is 0.5 and smoothstep gives 0.5, so with idle 0.12 the
            // rpm is 0.06.
            var t = Clamp01(secondsIntoStart / startSeconds);
            return idleRpm01 * t * t * (3f - 2f * t);
        }

        public static float RunningRpm01(float throttle01, float idleRpm01)
        {
            // Zero throttle holds idle and full throttle reaches 1: throttle 0.5 with idle 0.12
            // gives 0.56.
            return idleRpm01 + (1f - idleRpm01) * Clamp01(throttle01);
        }

        // Visual propeller spool toward the engine rpm target; decel is slower
        // than accel.
        public static float StepPropellerSpeed01(float current, float engineRpm01, float dt)
        {
            var e = Clamp01(engineRpm01);
            // This idle speed equals PropellerIdleRpm / PropellerFullRpm (1500 / 2600), and 0.88
            // is 1 - EngineIdleRpm01. The map sends engine idle to propeller idle and full
            // engine rpm to full propeller speed, piecewise linearly.
            var idleSpeed = 0.5769231f;
            // Engine idle (0.12) maps to ≈0.577 spool. Engine 0.56 gives 0.577 + 0.423 × 0.5 ≈
            // 0.788.
            var target = e <= EngineIdleRpm01
                ? idleSpeed * e / EngineIdleRpm01
                : idleSpeed + (1f - idleSpeed) * (e - EngineIdleRpm01) / 0.88f;
            // The step caps at dt/3 on the way up and dt/9 on the way down, so a full-range climb
            // takes 3 s and a full spin-down 9 s.
            var limit = Math.Max(0f, dt) / (target > current ? 3f : 9f);
            var next = target > current
                ? Math.Min(target, current + limit)
                : Math.Max(target, current - limit);

            return Clamp01(next);
        }

        // Visual rpm as a fraction of the propeller's full range.
        public static float PropellerSpeed01FromRpm(float rpm)
        {
            // Example: 1300 rpm gives 0.5. Negative rpm clamps to 0.
            return Clamp01(rpm / PropellerFullRpm);
        }

        // Strike factor: zero at or below the stopped rpm, quadratic in spool above.
        public static float PropellerStrikeFactor(float speed01)
        {
            // Non-finite input is treated as a stopped propeller.
            if (float.IsNaN(speed01) || float.IsInfinity(speed01))
            {
                return 0f;
            }

            var v = Clamp01(speed01);
            var rpm = v * PropellerFullRpm;
            // Converts spool back to rpm to compare against the stopped threshold.
            if (rpm <= PropellerContactStoppedRpm)
            {
                return 0f;
            }

            // The level starts at spool 0.02, so anything between the stopped threshold and 0.02
            // also scores zero. Spool 0.51 gives level 0.5 and factor 0.25.
            var level = Clamp01((v - 0.02f) / 0.98f);
            return level * level;
        }

        // Up to 30 damage at full spool.
        public static float PropellerTargetDamage(float speed01)
        {
            // Spool 0.51 gives 30 × 0.25 = 7.5 damage.
            return PropellerMaxTargetDamage * PropellerStrikeFactor(speed01);
        }

        // Built structures cost up to 30% of the aircraft's max health.
        public static float PropellerObstacleAirframeDamage(float speed01, float maxHealth)
        {
            // Rejects zero, negative and non-finite max health. Max 1000 at spool 0.51 gives 1000
            // × 0.3 × 0.25 = 75.
            if (!(maxHealth > 0f) || float.IsNaN(maxHealth) || float.IsInfinity(maxHealth))
            {
                return 0f;
            }

            return maxHealth
                * PropellerObstacleAirframeFraction
                * PropellerStrikeFactor(speed01);
        }

        // Creature hit damage to the aircraft, ramped by body mass (capped at 500 kg).
        public static float PropellerCreatureAirframeDamage(float speed01, float targetMassKg)
        {
            // A non-finite mass counts as zero. A 200 kg creature gives 3 × factor; at 500 kg or
            // more, 6 × factor; massless gives 1 × factor.
            var mass = float.IsNaN(targetMassKg) || float.IsInfinity(targetMassKg) ? 0f : Math.Max(0f, Math.Min(500f, targetMassKg));
            return (1f + mass * 0.01f) * PropellerStrikeFactor(speed01);
        }

        public static void PropellerSweepPlan(
            double sweepDeg,
            int bladeCount,
            float maxSliceDeg,
            int maxQueries,
            out int slicesPerBlade,
            out float perBladeSweepDeg)
        {
            // A blade count below 1 counts as one, and a non-finite sweep as none. Each blade only
            // needs to cover up to the gap to the next blade.
            int blades = Math.Max(1, bladeCount);
            double sweep = double.IsNaN(sweepDeg) || double.IsInfinity(sweepDeg) ? 0.0 : Math.Abs(sweepDeg);
            perBladeSweepDeg = (float)Math.Min(sweep, 360.0 / blades);
            // Sweeps under half a degree skip slicing: one query at the current angle.
            if (perBladeSweepDeg < 0.5f)
            {
                perBladeSweepDeg = 0f;
                slicesPerBlade = 1;
                return;
            }

            // Example: 200° with 3 blades caps at 120° per blade. A 10° slice limit wants 12
            // slices, but 30 queries allow 10 per blade, so slicesPerBlade is 10. A slice limit
            // below 1° counts as 1°.
            int sliceCount = (int)Math.Ceiling(perBladeSweepDeg / Math.Max(1f, maxSliceDeg));
            int sliceBudget = Math.Max(1, maxQueries / blades);
            slicesPerBlade = Math.Max(1, Math.Min(sliceCount, sliceBudget));
        }

        public static float PropulsionPowerFraction(float throttle01, float groundFraction, bool running)
        {
            if (!running)
            {
                return 0f;
            }

            var power = EnginePowerFraction(throttle01);
            // Adds a trickle of 3% of the missing power once ground contact drops below 0.1:
            // airborne at zero throttle gives 0.03, and a ground fraction of 0.05 gives 0.015.
            return power + (1f - power) * 0.03f * (1f - Clamp01(groundFraction * 10f));
        }

        public static float StoppingRpm01(float currentRpm01, float coastSeconds, float dt)
        {
            // Coasts down linearly: full rpm reaches zero in coastSeconds, so 0.5 with 3 s takes
            // 1.5 s. A non-positive coast time stops at once.
            return !(coastSeconds <= 0f) ? Clamp01(currentRpm01 - dt / coastSeconds) : 0f;
        }

        // Engine loop crossfade: idle fades in from 0 to the idle point,
        // is full through ~15% of the extra rpm range, then medium fades
        // in and high fades in to full over the top of the range.
        public static void EngineAudioGains(float rpm01, float idleRpm01, out float idleGain, out float mediumGain, out float highGain)
        {
            rpm01 = Clamp01(rpm01);
            idleGain = 0f;
            mediumGain = 0f;
            highGain = 0f;

            // Zero rpm leaves every loop silent.
            if (rpm01 <= 0f)
            {
                return;
            }

            // With idle 0.12, idle holds full until 0.252 and the medium loop is fully in at
            // 0.604.
            var idleEnd = idleRpm01 + (1f - idleRpm01) * 0.15f;
            var mediumEnd = idleRpm01 + (1f - idleRpm01) * 0.55f;

            if (rpm01 <= idleRpm01)
            {
                // A zero idle point never reaches this division, since rpm is already positive
                // here.
                idleGain = rpm01 / idleRpm01;
                return;
            }

            if (rpm01 <= idleEnd)
            {
                idleGain = 1f;
                return;
            }

            if (rpm01 <= mediumEnd)
            {
                var t = (rpm01 - idleEnd) / (mediumEnd - idleEnd);
                // Cosine and sine make an equal-power crossfade, with squared gains summing to 1.
                // At rpm 0.428 (t 0.5) both loops sit at about 0.707.
                idleGain = (float)Math.Cos(t * Math.PI * 0.5);
                mediumGain = (float)Math.Sin(t * Math.PI * 0.5);
                return;
            }

            var highT = (rpm01 - mediumEnd) / (1f - mediumEnd);
            mediumGain = (float)Math.Cos(highT * Math.PI * 0.5);
            // At rpm 1, highT is 1: medium is silent and high is full.
            highGain = (float)Math.Sin(highT * Math.PI * 0.5);
        }

        public static float EngineAudioPitch(float rpm01)
        {
            // Pitch runs from 0.95 at rest to 1.08 at full rpm.
            return 0.95f + 0.13f * Clamp01(rpm01);
        }

        // Exhaust puff emission interval in seconds: infinity unless running;
        // higher rpm gives faster puffs.
        public static float ExhaustPuffIntervalSeconds(EngineLifecycleState state, float rpm01)
        {
            if (state != EngineLifecycleState.Running)
            {
                return float.PositiveInfinity;
            }

            // From 0.5 s between puffs at zero rpm down to 0.14 s at full.
            return 0.5f - 0.36f * Clamp01(rpm01);
        }

        public static float EngineNoiseRadiusMeters(EngineLifecycleState state, float rpm01, bool engineDrowned, bool structurallyDisabled, float idleRangeMeters, float fullRangeMeters)
        {
            // Drowning or structural disablement silences the engine in every state.
            if (engineDrowned || structurallyDisabled)
            {
                return 0f;
            }
            if (state == EngineLifecycleState.Running)
            {
                // Idle range 20 and full range 60 at rpm 0.5 give 40 m. Stopped and Stopping give
                // 0.
                return idleRangeMeters + (fullRangeMeters - idleRangeMeters) * Clamp01(rpm01);
            }
            return state == EngineLifecycleState.Starting ? idleRangeMeters : 0f;
        }

        public static bool IsEligibleNoiseTarget(bool hasAi, bool isDead, bool isPlayer, bool isTamed, bool isHostileFaction, bool hasExistingTarget, bool isAggravatableAndNotYetAggravated, float distanceMeters, float radiusMeters)
        {
            // Any disqualifying trait rejects the creature before distance is checked.
            if ((!hasAi || isDead || isPlayer || isTamed || !isHostileFaction) || hasExistingTarget || isAggravatableAndNotYetAggravated)
            {
                return false;
            }

            // The edge is inclusive, and a non-finite distance or non-positive radius rejects.
            return IsFinite(distanceMeters) && radiusMeters > 0f && distanceMeters <= radiusMeters;
        }

        public static bool IsListenerCurrentlyEligible(double nowSeconds, double expiresAtSeconds)
        {
            // Inclusive: a listener stays eligible at the exact expiry time.
            return nowSeconds <= expiresAtSeconds;
        }

        // Structural damage state tiers.
        public enum AirframeCondition
        {
            Sound = 0,         // healthy
            Worn = 1,          // > 50% hull
            Damaged = 2,       // > 25% hull
            BadlyDamaged = 3, // > 0% hull
            Disabled = 4       // hull at zero
        }

        public static AirframeCondition ClassifyAirframeCondition(float health01)
        {
            // NaN or infinite health counts as Disabled.
            if (!IsFinite(health01) || health01 <= 0f)
            {
                return AirframeCondition.Disabled;
            }
            // Each bound is exclusive below: exactly 0.25 is Damaged, 0.5 is Worn and 0.75 is
            // Sound. Values above 1 are Sound.
            if (health01 < 0.25f)
            {
                return AirframeCondition.BadlyDamaged;
            }
            if (health01 < 0.5f)
            {
                return AirframeCondition.Damaged;
            }
            if (health01 < 0.75f)
            {
                return AirframeCondition.Worn;
            }
            return AirframeCondition.Sound;
        }

        private static bool IsFinite(float value)
        {
            // Rejects both NaN and either infinity.
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        // Dust surfaces and particle profiles.
        public enum DustSurface
        {
            None = 0,
            Faint = 1,
            Ground = 2,
            Paved = 3,
            Dirt = 4
        }

        public static DustSurface ClassifyTerrainPaint(float r, float g, float b)
        {
            // Each channel counts as set at 0.5 or more.
            bool red = r >= 0.5f;
            bool green = g >= 0.5f;
            bool blue = b >= 0.5f;
            if (red && green && blue)
            {
                return DustSurface.None;
            }
            if (blue && !red && !green)
            {
                return DustSurface.Paved;
            }
            if (red && !green && !blue)
            {
                return DustSurface.Dirt;
            }
            // Every other combination, including all channels low or any mix with green, falls
            // back to Ground.
            return DustSurface.Ground;
        }

        public static DustProfile WheelDustProfile(DustSurface surface)
        {
            // Arguments follow the DustProfile constructor order. Paved and Ground differ only in
            // lifetime scale. None and Faint share the default, whose rate cap is float.MaxValue.
            switch (surface)
            {
                case DustSurface.Dirt:
                    return new DustProfile(7f, 180f, 1.4f, 3f, 0.7f, 4f, 0f, 1.5f);
                case DustSurface.Paved:
                    return new DustProfile(2.5f, 64f, 1.28f, 2.2f, 0.55f, 2f, 0f, 1.5f);
                case DustSurface.Ground:
                    return new DustProfile(2.5f, 64f, 1.6f, 2.2f, 0.55f, 2f, 0f, 1.5f);
                default:
                    return new DustProfile(1f, float.MaxValue, 1f, 1f, 0.55f, 1f, 0f, 1.5f);
            }
        }

        public static DustProfile PropWashProfile(DustSurface surface)
        {
            // Dirt alone has a non-zero spread and the softer 0.5 falloff. Every other surface
            // shares the 30 cap.
            if (surface == DustSurface.Paved)
            {
                return new DustProfile(1f, 45f, 0.8f, 1.4f, 0.55f, 1f, 0f, 1.5f);
            }
            if (surface == DustSurface.Dirt)
            {
                return new DustProfile(1f, 180f, 1.6f, 3.5f, 1f, 1f, 1.3f, 0.5f);
            }
            return new DustProfile(1f, 30f, 1f, 1.4f, 0.55f, 1f, 0f, 1.5f);
        }

        public static DustSurface ClassifyBuiltMaterialDust(string materialName)
        {
            // An exact, case-sensitive match on three names. Any other name, null included, gives
            // None.
            if (materialName == "Stone" || materialName == "Marble" || materialName == "Ashstone")
            {
                return DustSurface.Faint;
            }
            return DustSurface.None;
        }

        // Keeps rate * lifetime within 90% of the particle pool, shortening the
        // lifetime first and then the rate.
        public static void CoherentDustEmission(float desiredRatePerSecond, float desiredLifetimeSeconds, int maxParticles, out float ratePerSecond, out float lifetimeSeconds)
        {
            float rate = Math.Max(0f, desiredRatePerSecond);
            float lifetime = Math.Max(0.01f, desiredLifetimeSeconds);
            // The budget is 90% of the pool, with at least one particle allowed.
            float budget = Math.Max(1, maxParticles) * 0.9f;
            if (rate * lifetime > budget)
            {
                // Lifetime is never cut below 60% of the request, and the rate absorbs the rest.
                // Example with a 200 pool (budget 180): rate 100 at 3 s shortens to 1.8 s and
                // fits. Rate 200 also stops at 1.8 s, so its rate drops to 100.
                lifetime = Math.Max(lifetime * 0.6f, Math.Min(lifetime, budget / Math.Max(0.01f, rate)));
                if (rate * lifetime > budget)
                {
                    rate = budget / lifetime;
                }
            }
            ratePerSecond = rate;
            lifetimeSeconds = lifetime;
        }

        public static float ScoreFootStepDustEntry(int motionFlags, int materialFlags, bool hasParticles)
        {
            // Entries with no particles, or with no bit of the 225 mask set, score zero.
            if (!hasParticles || (materialFlags & 225) == 0)
            {
                return 0f;
            }

            float motionScore;
            // The first matching motion bit in this fixed order sets the score, and no motion bit
            // means zero.
            if ((motionFlags & 2) != 0)
            {
                motionScore = 6f;
            }
            else if ((motionFlags & 1) != 0)
            {
                motionScore = 5f;
            }
            else if ((motionFlags & 64) != 0)
            {
                motionScore = 4f;
            }
            else if ((motionFlags & 32) != 0)
            {
                motionScore = 1f;
            }
            else
            {
                return 0f;
            }

            int dustyMaterials = 0;
            // Counts set bits by clearing the lowest one each pass. The loop below does the same
            // for the second mask.
            for (int bits = materialFlags & 225; bits != 0; bits &= bits - 1)
            {
                dustyMaterials++;
            }

            int otherMaterials = 0;
            for (int bits = materialFlags & 32274; bits != 0; bits &= bits - 1)
            {
                otherMaterials++;
            }

            // Motion dominates through the ×10 weight. Example: motion bit 2 with materialFlags
            // 129 gives 60, plus 2 dusty bits, plus the 128 bonus of 2, with no bits in 32274: a
            // score of 64. The floor keeps every accepted entry above zero.
            float score = motionScore * 10f + dustyMaterials + ((materialFlags & 128) != 0 ? 2f : 0f) - otherMaterials * 2f;
            return Math.Max(0.5f, score);
        }

        public static DustProfile WashCloudProfile()
        {
            // The cloud profile is fixed, with the same spread and falloff as the dirt prop wash.
            return new DustProfile(1f, 80f, 1.8f, 2.5f, 1.6f, 1f, 1.3f, 0.5f);
        }

        public static DirtTrailProfile DirtTrail()
        {
            // Values in constructor order. The functions here read only MaxRateTotal (380) and
            // LifeMax (2.4).
            return new DirtTrailProfile(380f, 0.3f, 0.55f, 1.3f, 2.4f, 1.1f, 0.04f, 0.5f, 1.2f, 2.6f, 1.2f, 0.18f, 3f, 0.3f, 0.25f, 2.3f, 0.65f, 0.28f, 0.05f, 0.15f);
        }

        public static WaterSkimProfile WaterSkim()
        {
            // Values in constructor order. Among those used here: full speed 12, foam 5 per meter,
            // foam life max 1.6, spray minimum speed 3 at up to 140 per second, spray life max 1,
            // pools of 192, 96 and 192, and start bursts of 28 to 56.
            return new WaterSkimProfile(12f, 5f, 1f, 1.6f, 0.35f, 0.7f, 0.35f, 0.3f, 3f, 140f, 0.6f, 1f, 0.15f, 0.33f, 1.8f, 3.6f, 2f, 192, 96, 192, 20, 28, 56);
        }

        public static float WaterSkimStrength01(float horizontalSpeedMps, float immersion01, float minSpeedMps, float fullSpeedMps, float maxImmersion01)
        {
            // The negated comparisons also reject NaN speed or immersion. Skimming needs some
            // water contact but no deeper than maxImmersion01.
            if (!(horizontalSpeedMps >= minSpeedMps) || !(immersion01 > 0f) || !(immersion01 <= maxImmersion01) || maxImmersion01 <= 0f)
            {
                return 0f;
            }

            // The divisor is kept at 0.01 or more, so equal min and full speeds do not divide by
            // zero.
            float speed = Clamp01((horizontalSpeedMps - minSpeedMps) / Math.Max(0.01f, fullSpeedMps - minSpeedMps));
            speed = speed * speed * (3f - 2f * speed);
            float depth = immersion01 / maxImmersion01;
            // Wetness rises over the first 40% of the allowed depth, and the last 30% fades the
            // effect out.
            float wet = Clamp01(depth / 0.4f);
            wet = wet * wet * (3f - 2f * wet);
            float deep = Clamp01((depth - 0.7f) / 0.3f);
            float shallow = 1f - deep * deep * (3f - 2f * deep);
            // Example: min 2, full 12, max immersion 0.5 at speed 7 and immersion 0.1 give speed
            // 0.5, depth 0.2, wet 0.5 and shallow 1, so strength is 0.5 × 0.75 = 0.375.
            return Clamp01(speed * (0.5f + 0.5f * wet) * shallow);
        }

        public static float WaterSkimFoamBirthsPerMeter(float speedMps, float strength01, WaterSkimProfile p)
        {
            if (!(strength01 > 0f))
            {
                return 0f;
            }

            // Births per meter × meters per second × lifetime must fit 90% of the pool. With the
            // default profile at 12 m/s the limit is 0.9 × 192 / 19.2 = 9. Speeds under 1 m/s
            // count as 1.
            float poolLimit = 0.9f * p.FoamPool / Math.Max(0.01f, p.FoamLifeMax * Math.Max(1f, speedMps));
            // Full strength asks for 5 per meter and zero strength still 40% of that.
            return Math.Min(p.FoamMaxBirthsPerMeter * (0.4f + 0.6f * Clamp01(strength01)), poolLimit);
        }

        public static float WaterSkimSprayPerSecond(float speedMps, float strength01, WaterSkimProfile p)
        {
            if (!(speedMps >= p.SprayMinSpeedMps) || !(strength01 > 0f))
            {
                return 0f;
            }

            float ramp = Clamp01((speedMps - p.SprayMinSpeedMps) / Math.Max(0.01f, p.FullSpeedMps - p.SprayMinSpeedMps));
            ramp = ramp * ramp * (3f - 2f * ramp);
            // With the default profile, 7.5 m/s gives ramp 0.5 and 70 per second at full strength,
            // under the pool cap of 0.9 × 192 / 1 = 172.8.
            return Math.Min(p.SprayMaxPerSecond * ramp * Clamp01(strength01), 0.9f * p.SprayPool / Math.Max(0.01f, p.SprayLifeMax));
        }

        public static int WaterSkimStartBurstCount(float speedMps, float strength01, WaterSkimProfile p)
        {
            if (!(speedMps >= 2f) || !(strength01 > 0f))
            {
                return 0;
            }

            // Needs at least 2 m/s. Strength 0.5 gives 28 + 14 = 42, held within the min..max
            // range.
            return Math.Max(p.StartBurstMin, Math.Min(p.StartBurstMax, (int)Math.Round((double)(p.StartBurstMin + (p.StartBurstMax - p.StartBurstMin) * Clamp01(strength01)))));
        }

        public static float WaterSkimBroadening01(float overallImmersion01, int wetPointCount)
        {
            // Immersion 0.15 gives 0.5, and three wet points give (3 − 1) / 4 = 0.5; the larger
            // wins. One wet point adds nothing, and five reach 1.
            return Clamp01(Math.Max(Clamp01(overallImmersion01 / 0.3f), (wetPointCount - 1) / 4f));
        }

        public static float WaterRelativeVerticalSpeed(float pointVelocityY, float waterLevel, float previousWaterLevel, float dt)
        {
            // Subtracts the surface's own vertical speed. A point falling at 2 m/s into water
            // rising 0.1 m in 0.05 s reads −4. A dt at or below 1e-5 ignores surface motion.
            return pointVelocityY - (dt > 1e-05f ? (waterLevel - previousWaterLevel) / dt : 0f);
        }

        public static float WaterEntryScale(float baseScale, float inwardSpeedMps, float overallImmersion01)
        {
            float speed = Clamp01((Math.Max(0f, inwardSpeedMps) - 1f) / 7f);
            float immersion = Clamp01(overallImmersion01 / 0.5f);
            // Spans 0.33 to 1.35 of the base scale. Inward 8 m/s at immersion 0.25 gives 1.35 ×
            // 0.8 = 1.08.
            return baseScale * (0.55f + 0.8f * speed) * (0.6f + 0.4f * immersion);
        }

        public static DirtBillowProfile DirtBillow()
        {
            // Values in constructor order. The rate helper below reads only MaxRateTotal (14) and
            // LifeMax (3.6).
            return new DirtBillowProfile(14f, 0.35f, 0.5f, 2.6f, 3.6f, 1.2f, 2.2f, 1.6f, 1.4f, 0.3f, 1.4f, 3.8f, 0.3f, 0.45f);
        }

        public static float DirtBillowRatePerEmitter(DirtBillowProfile profile, int emitters, int poolPerEmitter)
        {
            float share = Math.Max(0f, profile.MaxRateTotal) / Math.Max(1, emitters);
            float poolLimit = Math.Max(1, poolPerEmitter) * 0.9f / Math.Max(0.01f, profile.LifeMax);
            // Each emitter gets the smaller of its share of the total and what its pool sustains.
            // The billow total of 14 over 4 emitters gives 3.5; a 64 pool at 3.6 s sustains 16, so
            // 3.5 stands.
            return Math.Min(share, poolLimit);
        }

        public static float DirtTrailRatePerEmitter(DirtTrailProfile profile, int emitters, int poolPerEmitter)
        {
            float share = Math.Max(0f, profile.MaxRateTotal) / Math.Max(1, emitters);
            float poolLimit = Math.Max(1, poolPerEmitter) * 0.9f / Math.Max(0.01f, profile.LifeMax);
            // Same rule as for billows: the trail's 380 over 8 emitters gives 47.5, but a 64 pool
            // at 2.4 s sustains only 24.
            return Math.Min(share, poolLimit);
        }

        // Dust fades out between 0.1 and 0.5 wetness and is off in rain.
        public static float DryDustFactor01(float wetness01, bool raining)
        {
            if (raining)
            {
                return 0f;
            }

            if (float.IsNaN(wetness01))
            {
                // Unknown wetness counts as dry, while rain always suppresses dust.
                return 1f;
            }

            // Full dust at 0.1 or below, none at 0.5 or above. Wetness 0.3 gives t 0.5, which
            // smooths to 0.5.
            float t = Clamp01((WetDustSuppressedAt - wetness01) / 0.4f);
            return t * t * (3f - 2f * t);
        }

        public static float SanitizeRefuelSeconds(float seconds)
        {
            // Invalid or non-positive input gives the 3 s default, and valid input is bounded: 45
            // becomes 30 and 0.2 becomes 0.5.
            if (float.IsNaN(seconds) || float.IsInfinity(seconds) || seconds <= 0f)
            {
                return RefuelDefaultSeconds;
            }

            return Clamp(seconds, RefuelMinSeconds, RefuelMaxSeconds);
        }

        public static int RefuelStageIndex(float fuelAfterUnits, float capacityUnits)
        {
            if (float.IsNaN(fuelAfterUnits) || float.IsNaN(capacityUnits) || float.IsInfinity(capacityUnits) || capacityUnits <= 0f)
            {
                return 0;
            }

            // The small subtraction lowers exact quarter boundaries to the stage below. For a 40
            // tank: 10 units gives stage 0, 11 gives 1, full gives 3, and empty gives −1, which
            // clamps to 0.
            int stage = (int)Math.Ceiling(Clamp01(fuelAfterUnits / capacityUnits) * RefuelStageCount - 0.0001) - 1;
            if (stage < 0)
            {
                return 0;
            }

            return stage < RefuelStageCount ? stage : RefuelStageCount - 1;
        }

        public static float RefuelPourStartSeconds(float durationSeconds, float clipLengthSeconds)
        {
            float duration = SanitizeRefuelSeconds(durationSeconds);
            if (float.IsNaN(clipLengthSeconds) || float.IsInfinity(clipLengthSeconds) || clipLengthSeconds < 0f)
            {
                return 0f;
            }

            // Starts the clip so it ends with the refuel: a 3 s refuel with a 1.2 s clip starts at
            // 1.8 s. A clip longer than the refuel starts at once.
            return Math.Max(0f, duration - clipLengthSeconds);
        }

        public static float PropWashStrength01(float rpm01, float groundDistanceMeters, float maxReachMeters)
        {
            // Uses a falloff power of 1.5.
            return PropWashStrength01(rpm01, groundDistanceMeters, maxReachMeters, 1.5f);
        }

        public static float PropWashStrength01(float rpm01, float groundDistanceMeters, float maxReachMeters, float falloffPower)
        {
            if (float.IsNaN(rpm01) || float.IsNaN(groundDistanceMeters) || maxReachMeters <= 0f)
            {
                return 0f;
            }

            // Wash starts only above rpm 0.2 and within the reach. A negative distance gives none.
            if (rpm01 <= PropWashMinRpm01 || groundDistanceMeters < 0f || groundDistanceMeters >= maxReachMeters)
            {
                return 0f;
            }

            // Power runs from 0 at rpm 0.2 to 1 at rpm 1.0. Example: rpm 0.6 gives 0.5, and
            // distance 1 of reach 4 gives 0.75^1.5 ≈ 0.65, for a strength of about 0.32. Powers
            // below 0.1 count as 0.1.
            float power = Clamp01((rpm01 - PropWashMinRpm01) / 0.8f);
            float proximity = 1f - groundDistanceMeters / maxReachMeters;
            return Clamp01(power * (float)Math.Pow(proximity, Math.Max(0.1f, falloffPower)));
        }

        /// <summary>
        /// Immutable per-surface dust settings returned by the profile functions above. The falloff
        /// defaults to 1.5 when omitted.
        /// </summary>
        public readonly struct DustProfile
        {
            public readonly float RateScale;
            public readonly float MaxRate;
            public readonly float LifetimeScale;
            public readonly float SizeScale;
            public readonly float SizeCap;
            public readonly float PuffScale;
            public readonly float SpreadMeters;
            public readonly float FalloffPower;

            public DustProfile(float rateScale, float maxRate, float lifetimeScale, float sizeScale, float sizeCap, float puffScale, float spreadMeters, float falloffPower = 1.5f)
            {
                RateScale = rateScale;
                MaxRate = maxRate;
                LifetimeScale = lifetimeScale;
                SizeScale = sizeScale;
                SizeCap = sizeCap;
                PuffScale = puffScale;
                SpreadMeters = spreadMeters;
                FalloffPower = falloffPower;
            }
        }

        /// <summary>
        /// Immutable trail settings. Only DirtTrail builds one here, and DirtTrailRatePerEmitter
        /// reads its total rate and max lifetime.
        /// </summary>
        public readonly struct DirtTrailProfile
        {
            public readonly float MaxRateTotal;
            public readonly float StartSizeMin;
            public readonly float StartSizeMax;
            public readonly float LifeMin;
            public readonly float LifeMax;
            public readonly float SourceWidth;
            public readonly float SourceHeight;
            public readonly float SourceDepth;
            public readonly float StartSpeedMin;
            public readonly float StartSpeedMax;
            public readonly float LateralSpreadMps;
            public readonly float UpMaxMps;
            public readonly float HorizontalLimitMps;
            public readonly float VerticalLimitMps;
            public readonly float Drag;
            public readonly float GrowthEnd;
            public readonly float AlphaPeak;
            public readonly float NoiseX;
            public readonly float NoiseY;
            public readonly float NoiseZ;

            public DirtTrailProfile(float maxRateTotal, float sizeMin, float sizeMax, float lifeMin, float lifeMax, float sourceWidth, float sourceHeight, float sourceDepth, float speedMin, float speedMax, float lateralSpread, float upMax, float horizontalLimit, float verticalLimit, float drag, float growthEnd, float alphaPeak, float noiseX, float noiseY, float noiseZ)
            {
                MaxRateTotal = maxRateTotal;
                StartSizeMin = sizeMin;
                StartSizeMax = sizeMax;
                LifeMin = lifeMin;
                LifeMax = lifeMax;
                SourceWidth = sourceWidth;
                SourceHeight = sourceHeight;
                SourceDepth = sourceDepth;
                StartSpeedMin = speedMin;
                StartSpeedMax = speedMax;
                LateralSpreadMps = lateralSpread;
                UpMaxMps = upMax;
                HorizontalLimitMps = horizontalLimit;
                VerticalLimitMps = verticalLimit;
                Drag = drag;
                GrowthEnd = growthEnd;
                AlphaPeak = alphaPeak;
                NoiseX = noiseX;
                NoiseY = noiseY;
                NoiseZ = noiseZ;
            }
        }

        /// <summary>
        /// Immutable skim settings. The skim functions read speeds, rates, lifetimes, pool sizes
        /// and burst bounds from it.
        /// </summary>
        public readonly struct WaterSkimProfile
        {
            public readonly float FullSpeedMps;
            public readonly float FoamMaxBirthsPerMeter;
            public readonly float FoamLifeMin;
            public readonly float FoamLifeMax;
            public readonly float FoamSizeMin;
            public readonly float FoamSizeMax;
            public readonly float FoamSpeedMax;
            public readonly float FoamLateralMps;
            public readonly float SprayMinSpeedMps;
            public readonly float SprayMaxPerSecond;
            public readonly float SprayLifeMin;
            public readonly float SprayLifeMax;
            public readonly float SpraySizeMin;
            public readonly float SpraySizeMax;
            public readonly float SprayUpMin;
            public readonly float SprayUpMax;
            public readonly float SpraySideMps;
            public readonly int FoamPool;
            public readonly int FoamWidePool;
            public readonly int SprayPool;
            public readonly int MaxEmitPerStep;
            public readonly int StartBurstMin;
            public readonly int StartBurstMax;

            public WaterSkimProfile(float fullSpeed, float foamPerMeter, float foamLifeMin, float foamLifeMax, float foamSizeMin, float foamSizeMax, float foamSpeedMax, float foamLateral, float sprayMinSpeed, float sprayPerSecond, float sprayLifeMin, float sprayLifeMax, float spraySizeMin, float spraySizeMax, float sprayUpMin, float sprayUpMax, float spraySide, int foamPool, int foamWidePool, int sprayPool, int maxEmitPerStep, int burstMin, int burstMax)
            {
                FullSpeedMps = fullSpeed;
                FoamMaxBirthsPerMeter = foamPerMeter;
                FoamLifeMin = foamLifeMin;
                FoamLifeMax = foamLifeMax;
                FoamSizeMin = foamSizeMin;
                FoamSizeMax = foamSizeMax;
                FoamSpeedMax = foamSpeedMax;
                FoamLateralMps = foamLateral;
                SprayMinSpeedMps = sprayMinSpeed;
                SprayMaxPerSecond = sprayPerSecond;
                SprayLifeMin = sprayLifeMin;
                SprayLifeMax = sprayLifeMax;
                SpraySizeMin = spraySizeMin;
                SpraySizeMax = spraySizeMax;
                SprayUpMin = sprayUpMin;
                SprayUpMax = sprayUpMax;
                SpraySideMps = spraySide;
                FoamPool = foamPool;
                FoamWidePool = foamWidePool;
                SprayPool = sprayPool;
                MaxEmitPerStep = maxEmitPerStep;
                StartBurstMin = burstMin;
                StartBurstMax = burstMax;
            }
        }

        /// <summary>
        /// Immutable billow settings. DirtBillowRatePerEmitter reads its total rate and max
        /// lifetime.
        /// </summary>
        public readonly struct DirtBillowProfile
        {
            public readonly float MaxRateTotal;
            public readonly float StartSizeMin;
            public readonly float StartSizeMax;
            public readonly float LifeMin;
            public readonly float LifeMax;
            public readonly float StartSpeedMin;
            public readonly float StartSpeedMax;
            public readonly float LateralSpreadMps;
            public readonly float LateLiftMps;
            public readonly float LiftStartFraction;
            public readonly float VerticalLimitMps;
            public readonly float GrowthEnd;
            public readonly float GrowthStartFraction;
            public readonly float AlphaPeak;

            public DirtBillowProfile(float maxRateTotal, float sizeMin, float sizeMax, float lifeMin, float lifeMax, float speedMin, float speedMax, float lateralSpread, float lateLift, float liftStart, float verticalLimit, float growthEnd, float growthStart, float alphaPeak)
            {
                MaxRateTotal = maxRateTotal;
                StartSizeMin = sizeMin;
                StartSizeMax = sizeMax;
                LifeMin = lifeMin;
                LifeMax = lifeMax;
                StartSpeedMin = speedMin;
                StartSpeedMax = speedMax;
                LateralSpreadMps = lateralSpread;
                LateLiftMps = lateLift;
                LiftStartFraction = liftStart;
                VerticalLimitMps = verticalLimit;
                GrowthEnd = growthEnd;
                GrowthStartFraction = growthStart;
                AlphaPeak = alphaPeak;
            }
        }
    }
}
