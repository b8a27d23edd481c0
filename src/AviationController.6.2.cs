/*
 * Reads pilot input into the raw and commanded control fields, ramps the throttle, applies
 * propulsion force, and exposes debug accessors for tests. It also runs the propeller contact
 * model. Once per physics step, StepRotor advances the rotor angle and sweeps the blade volume
 * between the previous and current rotor frames. ProcessRotorHits then either stalls the rotor on
 * the nearest fixed blocker through StallRotor, or strikes each new target through
 * DealRotorDamage. The rotor angle, the speed fields and the blocked flag are shared with
 * UpdatePropellerVisual, which turns the model between physics ticks from the same angle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValheimAviation
{
    public partial class AviationController : MonoBehaviour, IDestructible
    {
        /// <summary>
        /// Private setters mean only this class writes these values; outside code reads them as the
        /// results of the last step.
        /// </summary>
        public Vector3 LastStormGustForce { get; private set; }
        public Vector3 LastStormGustTorque { get; private set; }
        public float LastStormRawIntensity01 { get; private set; }

        public bool LastInvalidStateThisStep { get; private set; }
        public float LastAirspeedMps { get; private set; }
        public float LastAngleOfAttackDeg { get; private set; }
        public float LastGroundContactFraction { get; private set; }
        /// <summary>
        /// Unlike the Last* properties above, this reads the live field rather than a stored
        /// snapshot.
        /// </summary>
        public bool LastWheelGroundContact => _wheelGroundContact;

        /// <summary>
        /// Distance from the avatar's capsule to the hull, sampled at the capsule's
        /// bottom, middle and top. Uses the avatar's real CapsuleCollider when there
        /// is one, fallback dimensions otherwise.
        /// </summary>
        private float ClosestCapsuleDistanceToHull(Transform avatarTransform, out float capsuleRadius, out string sourceDescription, out string closestBlockerName)
        {
            // Uses the avatar's own CapsuleCollider when present, so the clearance matches its
            // real collision shape; otherwise fixed fallback offsets are used.
            var capsule = avatarTransform.GetComponent<CapsuleCollider>();
            Vector3 bottom, top;
            if (capsule != null)
            {
                var scale = avatarTransform.lossyScale;
                // The radius is scaled by the larger horizontal scale axis, so a non-uniformly
                // scaled avatar gets the wider radius.
                capsuleRadius = capsule.radius * Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.z));
                var center = avatarTransform.TransformPoint(capsule.center);
                // This is the distance from the capsule centre to each hemisphere centre, scaled
                // by |scale.y|. With height 1.8 and radius 0.4 at unit scale it is 0.5, so the
                // sample points lie 0.5 m above and below the centre; a capsule shorter than two
                // radii collapses to a single point.
                float halfSegment = Mathf.Max(0f, capsule.height / 2f - capsule.radius) * Mathf.Abs(scale.y);
                bottom = center - avatarTransform.up * halfSegment;
                top = center + avatarTransform.up * halfSegment;
                sourceDescription = $"real CapsuleCollider height={capsule.height:F2}m";
            }
            else
            {
                capsuleRadius = FallbackAvatarCapsuleRadiusMeters;
                // The fallback segment runs along world up from the avatar's position, ignoring
                // the avatar's tilt, whereas the collider branch follows avatarTransform.up.
                bottom = avatarTransform.position + Vector3.up * FallbackAvatarCapsuleBaseOffsetMeters;
                top = avatarTransform.position + Vector3.up * FallbackAvatarCapsuleTopOffsetMeters;
                sourceDescription = "fallback dimensions (no CapsuleCollider found)";
            }

            // Three samples along the axis catch hull parts near the feet, waist or head. Between
            // the samples, hull parts may be missed.
            float bottomDistance = ClosestDistanceToHull(bottom, out string bottomName);
            float middleDistance = ClosestDistanceToHull(Vector3.Lerp(bottom, top, 0.5f), out string middleName);
            float topDistance = ClosestDistanceToHull(top, out string topName);

            // On equal distances the earlier sample wins, in the order bottom, middle, top, which
            // sets which blocker name is reported.
            float best = bottomDistance;
            closestBlockerName = bottomName;
            if (middleDistance < best)
            {
                best = middleDistance;
                closestBlockerName = middleName;
            }
            if (topDistance < best)
            {
                best = topDistance;
                closestBlockerName = topName;
            }
            // Subtracting the radius turns an axis distance into a surface gap, clamped so any
            // overlap reads as 0. With an axis distance of 0.3 and a radius of 0.4 the result is
            // 0, not -0.1.
            return Mathf.Max(0f, best - capsuleRadius);
        }

        private void ReadInputs(bool uiBlocked)
        {
            // The "True" fields record the physical keys every step, even when the UI blocks
            // input; only the commanded fields below are gated.
            _pitchTrueRaw = 0f;
            // Pitch down is positive and pitch up negative. Holding both keys cancels to 0, and
            // the same holds for roll and rudder.
            if (AviationInput.Held("PitchDown")) _pitchTrueRaw += 1f;
            if (AviationInput.Held("PitchUp")) _pitchTrueRaw -= 1f;

            _rollTrueRaw = 0f;
            if (AviationInput.Held("RollRight")) _rollTrueRaw += 1f;
            if (AviationInput.Held("RollLeft")) _rollTrueRaw -= 1f;

            bool rudderLeft = AviationInput.Held("RudderLeft");
            bool rudderRight = AviationInput.Held("RudderRight");
            _rudderTrueRaw = (rudderRight ? 1f : 0f) - (rudderLeft ? 1f : 0f);

            _brakeTrueRaw = AviationInput.Held("Brake");
            _gasTrueRaw = AviationInput.Held("Throttle");

            // While the UI is blocked, the commands are zeroed and the throttle winds down through
            // UpdateGas(false). Dismount is also cleared, so a held key does not dismount through
            // an open menu.
            if (uiBlocked)
            {
                _pitchCommand = _pitchInputRaw = _turnInputRaw = _rudderInputRaw = 0f;
                _brakeHeld = false;
                UpdateGas(false);
                _dismountHeld = false;
                return;
            }

            _pitchInputRaw = _pitchTrueRaw;
            _turnInputRaw = _rollTrueRaw;
            _rudderInputRaw = _rudderTrueRaw;
            UpdateGas(_gasTrueRaw);
            _brakeHeld = _brakeTrueRaw;
            _dismountHeld = AviationInput.Held("Dismount");
        }

        /// <summary>
        /// Ramps the throttle up while gas is held on a running, dry engine; otherwise
        /// it runs down over the configured rundown time.
        /// </summary>
        private void UpdateGas(bool held)
        {
            // Gas counts only on a dry engine in the Running state, so a flooded, starting or
            // stopping engine always runs the throttle down.
            bool gas = held && !_engineDrowned && _engineState == AviationMath.EngineLifecycleState.Running;
            // The rundown rate makes a full throttle reach zero in EngineRundownSeconds; for
            // example, 4 s gives 25 percent per second.
            float ratePercentPerSecond = gas ? AviationConfig.ThrottleRampPercentPerSecond : 100f / AviationConfig.EngineRundownSeconds;
            // Uses the fixed timestep, so this must be called once per physics step; calling it
            // from a frame update would mis-scale the ramp.
            _throttle01 = AviationMath.ApplyGas(_throttle01, gas, ratePercentPerSecond, Time.fixedDeltaTime);
        }

        public void DebugUpdateGas(bool held)
        {
            UpdateGas(held);
        }

        public void DebugSetThrottle01(float throttle01)
        {
            // Clamped to 0..1, unlike the control setters below, which store their values as
            // given.
            _throttle01 = Mathf.Clamp01(throttle01);
        }

        public void DebugSetControls(float pitch01, float turn01, bool brakeHeld)
        {
            // One turn value drives both roll and rudder here, while DebugSetFlightControls sets
            // them separately. Both setters write the raw and "True" fields so recorded and
            // commanded input agree.
            _pitchInputRaw = pitch01;
            _turnInputRaw = turn01;
            _rudderInputRaw = turn01;
            _brakeHeld = brakeHeld;
            _pitchTrueRaw = pitch01;
            _rollTrueRaw = turn01;
            _rudderTrueRaw = turn01;
            _brakeTrueRaw = brakeHeld;
        }

        public void DebugSetFlightControls(float pitch01, float roll01, float rudder01, bool brakeHeld)
        {
            _pitchInputRaw = pitch01;
            _turnInputRaw = roll01;
            _rudderInputRaw = rudder01;
            _brakeHeld = brakeHeld;
            _pitchTrueRaw = pitch01;
            _rollTrueRaw = roll01;
            _rudderTrueRaw = rudder01;
            _brakeTrueRaw = brakeHeld;
        }

        public void DebugSetGasHeldRaw(bool held)
        {
            _gasTrueRaw = held;
        }

        public void DebugSetParkingBrake(bool parked)
        {
            _parkingBrake = parked;
        }

        public float? DebugGetWheelVisualRotationDeg(string side)
        {
            Transform wheel;
            switch (side)
            {
                case "L": wheel = _wheelVisualL; break;
                case "R": wheel = _wheelVisualR; break;
                // Only "L" and "R" are accepted; any other string, including lowercase, throws
                // rather than returning a default.
                default: throw new ArgumentException("side must be \"L\" or \"R\", got \"" + side + "\".");
            }
            // Null means the wheel has no visual transform. The returned value is the local Z
            // Euler angle, in the 0..360 range Unity reports.
            if (wheel == null) return null;
            return wheel.localRotation.eulerAngles.z;
        }

        public float DebugGetWheelAngularSpeedRad(string side)
        {
            switch (side)
            {
                case "L": return _wheelAngularSpeedRadL;
                case "R": return _wheelAngularSpeedRadR;
                default: throw new ArgumentException("side must be \"L\" or \"R\", got \"" + side + "\".");
            }
        }

        public float DebugGetWheelRadius(string side)
        {
            switch (side)
            {
                case "L": return _wheelRadiusL;
                case "R": return _wheelRadiusR;
                default: throw new ArgumentException("side must be \"L\" or \"R\", got \"" + side + "\".");
            }
        }

        public void DebugStepWheelVisuals(float dt)
        {
            UpdateWheelVisuals(dt);
        }

        public void DebugSetWindOverride(Vector3? windVelocity)
        {
            _debugWindOverride = windVelocity;
        }

        public void DebugSetStormRawIntensityOverride(float? rawIntensity)
        {
            _debugStormRawIntensityOverride = rawIntensity;
        }

        public void DebugSetStormMappingWindDirOverride(Vector3? direction)
        {
            _debugStormMappingWindDirOverride = direction;
        }

        public void DebugSetAerodynamicsEnabled(bool enabled)
        {
            // The stored flag is the inverse of the argument, so passing true clears the disable
            // flag.
            _debugAerodynamicsDisabled = !enabled;
        }

        // ---- Propeller rotor contacts --------------------------------------
        // The propeller blades are swept between the previous and the current
        // physics step. Struck destructibles take damage; a fixed blocker stops
        // the rotor and shuts the engine down until it is restarted manually.

        public int DebugRotorStrikes { get; private set; }
        /// <summary>
        /// Incremented once per StallRotor call, that is once for each time the rotor is stopped by
        /// a fixed blocker.
        /// </summary>
        public int DebugRotorBlocks { get; private set; }
        public int DebugRotorStartDenials { get; private set; }
        /// <summary>
        /// Overwritten on every strike and stall, so these hold only the most recent contact.
        /// </summary>
        public float DebugLastRotorTargetDamage { get; private set; }
        public float DebugLastRotorAirframeDamage { get; private set; }

        /// <summary>Swept-volume queries run in the last physics step.</summary>
        public int DebugLastRotorQueries => _rotor?.DebugLastQueries ?? 0;
        public double DebugRotorAngleDeg => _rotorAngleDeg;
        public bool DebugRotorBlocked => _rotorBlocked;
        /// <summary>
        /// Reading this forces the one-time geometry setup, so tests can inspect the rotor before
        /// any physics step runs.
        /// </summary>
        internal AviationRotorContact DebugRotor { get { EnsureRotor(); return _rotor; } }
        public void DebugSetRotorSpeed01(float value) { _propellerSpeed01 = Mathf.Clamp01(value); }
        public void DebugResetRotor()
        {
            _rotorAngleDeg = 0.0;
            // Clearing the previous-frame flag makes the next sweep start from the current pose
            // instead of spanning back to a stale position.
            _rotorHasPrev = false;
            _rotorBlocked = false;
            _rotorClearCheckSteps = 0;
            // The per-target strike cooldowns are also dropped, so the next contact with any
            // target strikes at once. _rotorInitTried is kept, so a failed geometry setup is not
            // retried.
            _rotorLastHitAt.Clear();
        }
        public void DebugUpdatePropellerVisual() { UpdatePropellerVisual(); }
        public float DebugPropellerSpeed01 => _propellerSpeed01;

        /// <summary>
        /// Rotor contact is possible only while damage and propeller contacts are
        /// enabled, the aircraft is not destroyed and it has a propeller.
        /// </summary>
        private bool RotorContactActive =>
            AviationConfig.DamageEnabled
            && AviationConfig.PropellerContactEnabled
            && !_destroyed
            && _propellerRoot != null;

        /// <summary>
        /// Resolves the swept-blade geometry once per aircraft from the propeller model.
        /// </summary>
        private void EnsureRotor()
        {
            // Setup is attempted once per aircraft; after a failure _rotor stays null and contacts
            // stay off for this aircraft.
            if (_rotorInitTried) return;
            _rotorInitTried = true;

            _rotor = AviationRotorContact.TryCreate(_propellerRoot, _propellerBaseLocalRotation, out string creationFailure);
            if (_rotor == null)
            {
                Debug.LogWarning($"AVIATION_PROPELLER: no swept-blade geometry ({creationFailure}) - propeller contacts are off for this aircraft.");
                return;
            }
            Debug.Log($"AVIATION_PROPELLER: swept-blade geometry from the real model - {_rotor.BladeCount} blades, {_rotor.Description}; at most {MaxTrackedImpactEpisodes} box queries per physics step.");
        }

        /// <summary>Every layer except water, effects and ghosts.</summary>
        private static int RotorMask()
        {
            // The mask is cached in a static field, with 0 meaning not yet computed. The layer
            // lookup therefore runs once and is shared by every aircraft.
            if (s_rotorMask == 0)
            {
                s_rotorMask = ~LayerMask.GetMask("Water", "WaterVolume", "effect", "ghost", "character_ghost");
            }
            return s_rotorMask;
        }

        private static void RotorLog(string message, bool warning = false)
        {
            // The counter is static and is incremented even when a message is dropped. Together
            // these cap rotor log lines at MaxTrackedImpactEpisodes across all aircraft.
            if (s_rotorLogs++ >= MaxTrackedImpactEpisodes) return;
            if (warning) Debug.LogWarning(message); else Debug.Log(message);
        }

        /// <summary>
        /// Advances the propeller angle on every physics step, then - when contacts
        /// are active and the rotor turns faster than 30 RPM - sweeps the blades from
        /// the previous rotor frame and processes what they hit. While blocked, the
        /// blade volume is re-checked periodically until it is clear.
        /// </summary>
        private void StepRotor(float dt)
        {
            if (_propellerRoot == null) return;

            // The start angle is captured before advancing, so the sweep covers exactly [start,
            // start + step], and a stall can rewind to the start.
            var startAngle = _rotorAngleDeg;
            var angleStep = PropellerVisualDegPerSec * (double)dt;
            // The angle advances even when contacts are inactive, so the propeller visual keeps
            // turning.
            _rotorAngleDeg += angleStep;
            // The angle is a double that grows without bound. Past 1e9 it is wrapped by 360, which
            // leaves the visual angle unchanged because the visual takes the angle mod 360 anyway.
            if (_rotorAngleDeg > 1e9) _rotorAngleDeg %= 360.0;

            try
            {
                if (!RotorContactActive)
                {
                    // Dropping the previous frame while inactive stops the first active sweep from
                    // spanning the whole distance flown while contacts were off.
                    _rotorHasPrev = false;
                    return;
                }
                EnsureRotor();
                if (_rotor == null) return;                 // no blade geometry -> contacts never active

                // The whole rotor frame (hub origin and parent orientation) is
                // swept from the previous step.
                var origin = _propellerRoot.position;
                var parentRot = _propellerRoot.parent != null ? _propellerRoot.parent.rotation : Quaternion.identity;
                // On the first active step the previous frame equals the current one, so the sweep
                // is a pure rotation about a fixed hub.
                var prevOrigin = _rotorHasPrev ? _rotorPrevOrigin : origin;
                var prevParentRot = _rotorHasPrev ? _rotorPrevParentRot : parentRot;
                _rotorPrevOrigin = origin;
                _rotorPrevParentRot = parentRot;
                _rotorHasPrev = true;

                // Degrees per second divided by 6 gives revolutions per minute (360 degrees per
                // revolution, 60 seconds per minute).
                float rpm = PropellerVisualDegPerSec / 6f;

                // While parked, re-check the blade volume every 25 physics steps.
                if (_rotorBlocked && rpm <= 30f)
                {
                    // At a 0.02 s fixed step, 25 steps is one re-check every 0.5 s. Clearing the
                    // flag only allows a restart; it does not start the engine.
                    if (++_rotorClearCheckSteps >= 25)
                    {
                        _rotorClearCheckSteps = 0;
                        if (!IsRotorBlockedNow(out _))
                        {
                            _rotorBlocked = false;
                            RotorLog("AVIATION_PROPELLER: blockage cleared - the engine stays OFF until it is started manually.");
                        }
                    }
                }

                // At 30 RPM or below no sweep runs, so a slow or stopped rotor neither strikes nor
                // blocks.
                if (rpm <= 30f) return;

                _rotor.Query(startAngle, angleStep, prevOrigin, RotorMask(),
                             _rotorHits, prevParentRot);
                // _rotorHits is the output list filled by the query; it is only processed when
                // something overlapped.
                if (_rotorHits.Count > 0) ProcessRotorHits(startAngle, rpm);
            }
            catch (Exception e)
            {
                // Any exception in the contact step is logged under the shared log cap and
                // swallowed, so the rest of the physics step still runs.
                RotorLog("AVIATION_PROPELLER: contact step threw (flight unaffected): " + e.Message, warning: true);
            }
        }

        /// <summary>
        /// Whether a collider must not strike even though the sweep overlapped it:
        /// triggers, our own aircraft parts, the rigidbody we drive, the seated pilot,
        /// and soft vegetation.
        /// </summary>
        private bool RotorIgnores(Collider c, bool seated, Player local)
        {
            // Checks run in order: triggers, this aircraft's own hierarchy, the driven rigidbody,
            // the seated local player, then vegetation.
            if (c == null || c.isTrigger) return true;
            if (c.transform.IsChildOf(transform)) return true;
            if (_rb != null && c.attachedRigidbody == _rb) return true;
            // The local player is exempt only while seated. A dismounted player standing in the
            // prop arc can be struck.
            if (seated && local != null && c.GetComponentInParent<Player>() == local) return true;
            if (AviationVegetationContacts.IsSoftVegetation(c)) return true;
            return false;
        }

        /// <summary>
        /// The exact closest point on convex colliders; for terrain and non-convex
        /// mesh colliders the closest point on their bounds.
        /// </summary>
        private static Vector3 RotorClosestPoint(Collider c, Vector3 from)
        {
            if (c == null) return from;
            var mc = c as MeshCollider;
            // Terrain is matched by type name string. Terrain and concave meshes use their
            // bounding box, which can sit well outside the real surface.
            if (c.GetType().Name == "TerrainCollider" || (mc != null && !mc.convex))
            {
                return c.bounds.ClosestPoint(from);
            }
            return c.ClosestPoint(from);
        }

        private static bool RotorHasExactClosestPoint(Collider c)
        {
            var mc = c as MeshCollider;
            return c.GetType().Name != "TerrainCollider" && (mc == null || mc.convex);
        }

        /// <summary>
        /// A resolved strike target. Solid marks a collider without a character or dynamic
        /// rigidbody; Mass is 0 when there is no attached rigidbody.
        /// </summary>
        private struct RotorTarget
        {
            public Component Comp;
            public IDestructible Destructible;
            public Collider Collider;
            public bool Solid;
            public float Mass;
        }

        /// <summary>
        /// Resolves the hit collider to its destructible: the Character first, then
        /// IDestructible in parents. Null when the hit is not a valid target.
        /// </summary>
        private RotorTarget? RotorTargetOf(Collider c, bool solid)
        {
            var character = c.GetComponentInParent<Character>();
            // A Character is preferred over any other IDestructible in its parents. A destructible
            // that is not a Component is rejected because the caller needs an instance ID and a
            // name.
            IDestructible d = character != null ? (IDestructible)character : c.GetComponentInParent<IDestructible>();
            var comp = d as Component;
            if (d == null || comp == null) return null;
            var type = d.GetDestructibleType();
            // Trees are never rotor targets.
            if (type == DestructibleType.Tree) return null;
            float mass = 0f;
            var crb = c.attachedRigidbody;
            // Mass comes from the hit collider's rigidbody, not the character's root, and feeds
            // the creature airframe-damage formula.
            if (crb != null) mass = crb.mass;
            return new RotorTarget { Comp = comp, Destructible = d, Collider = c, Solid = solid, Mass = mass };
        }

        private void ProcessRotorHits(double startAngle, float rpm)
        {
            float speed01 = AviationMath.PropellerSpeed01FromRpm(rpm);
            // The strike factor is checked before any hit is classified. At speeds where it is
            // zero, overlaps are ignored entirely, and the rotor is not even blocked.
            if (AviationMath.PropellerStrikeFactor(speed01) <= 0f) return;   // no strike force, no damage, no block

            var local = Player.m_localPlayer;
            // The pilot counts as seated either during a piloted step or when the local player is
            // piloting, which controls both the exemption and damage attribution.
            bool seated = _decayStepPiloted || IsPilotedByLocalPlayer();
            var rotorOrigin = _propellerRoot.position;

            var targets = new List<RotorTarget>();
            var seen = new HashSet<int>();

            // The nearest fixed blocker (no character, no dynamic rigidbody) stalls
            // the rotor; all other hits become a deduplicated target list.
            Collider blocker = null;
            var blockerMetric = float.MaxValue;
            foreach (var c in _rotorHits)
            {
                if (RotorIgnores(c, seated, local)) continue;

                var cc = c.GetComponentInParent<Character>();
                var crb = c.attachedRigidbody;
                // A collider counts as a fixed blocker when it has no Character and either no
                // rigidbody or a kinematic one; only a dynamic body gives way.
                bool fixedBlocker = cc == null && (crb == null || crb.isKinematic);
                // Colliders without an exact closest point are ranked behind every
                // collider that has one.
                if (fixedBlocker)
                {
                    bool exactFamily = RotorHasExactClosestPoint(c);
                    float exactDist = (RotorClosestPoint(c, rotorOrigin) - rotorOrigin).sqrMagnitude;
                    // Bounds-only colliders get a 1e6 penalty on their squared distance. An exact
                    // collider at 2 m (metric 4) therefore beats terrain at 0.5 m (metric 1e6 +
                    // 0.25).
                    float metric = exactDist + (exactFamily ? 0f : 1e6f);
                    if (blocker == null || metric < blockerMetric) { blocker = c; blockerMetric = metric; }
                }

                var target = RotorTargetOf(c, solid: fixedBlocker);
                // Deduplicating by component instance ID means a target hit by several of its
                // colliders in one sweep is struck only once.
                if (target is RotorTarget t && seen.Add(t.Comp.GetInstanceID()))
                    targets.Add(t);
            }

            // Any blocker ends processing: only the blocker itself can take target damage, and the
            // other collected targets are not struck this step.
            if (blocker != null)
            {
                StallRotor(blocker, RotorTargetOf(blocker, true), startAngle, speed01, rpm);
                return;
            }

            foreach (var target in targets)
            {
                // Each target is struck at most once per 0.35 s; stale entries are pruned.
                int id = target.Comp.GetInstanceID();
                // The cooldown uses the engine clock. A target struck at 10.00 s is skipped at
                // 10.20 s and struck again at 10.40 s.
                if (_rotorLastHitAt.TryGetValue(id, out double prev) && (_engineClockSeconds - prev) < 0.35f) continue;
                _rotorLastHitAt[id] = _engineClockSeconds;
                // Pruning runs only above 32 entries and drops entries older than 5 s, so the map
                // stays small without losing active cooldowns.
                if (_rotorLastHitAt.Count > 32)
                {
                    foreach (int drop in _rotorLastHitAt.Where(e => (_engineClockSeconds - e.Value) > 5.0).Select(e => e.Key).ToList())
                        _rotorLastHitAt.Remove(drop);
                }

                float targetDamage = DealRotorDamage(target, speed01, seated, local);
                // Airframe damage is computed independently of the target damage and of the
                // target's response to Damage.
                float airframeDamage = AviationMath.PropellerCreatureAirframeDamage(speed01, target.Mass);
                DebugRotorStrikes++;
                DebugLastRotorTarget = target.Comp != null ? target.Comp.name : "?";
                DebugLastRotorTargetDamage = targetDamage;
                DebugLastRotorAirframeDamage = airframeDamage;
                RotorLog($"AVIATION_PROPELLER: blade strike on '{DebugLastRotorTarget}' at {rpm:F0} RPM - outgoing {targetDamage:F1} (before the target armour), airframe {airframeDamage:F1}.");

                var point = RotorClosestPoint(target.Collider, rotorOrigin);
                ApplyDamage(airframeDamage, "propeller",
                    "strike:" + DebugLastRotorTarget, point,
                    (rotorOrigin - point).sqrMagnitude > 1e-4f ? (rotorOrigin - point).normalized : Vector3.up);
                // ApplyDamage can destroy the aircraft; stopping here keeps a wreck from striking
                // the remaining targets.
                if (_destroyed) return;
            }
        }

        /// <summary>
        /// Applies rotor damage to a destructible struck by the spinning propeller:
        /// slash damage, a push force scaled by the strike factor, not dodgeable and
        /// not blockable, attributed to the local player while seated.
        /// Returns the damage dealt.
        /// </summary>
        private float DealRotorDamage(RotorTarget t, float speed01, bool seated, Player local)
        {
            float dmg = AviationMath.PropellerTargetDamage(speed01);
            // At zero speed-derived damage the target receives no HitData at all, and the strike
            // counts as 0 damage.
            if (dmg <= 0f) return 0f;
            var point = RotorClosestPoint(t.Collider, _propellerRoot.position);
            var hit = new HitData();
            hit.m_damage.m_slash = dmg;
            hit.m_point = point;
            var outward = point - _propellerRoot.position;
            // Clamping y to zero or above turns a contact below the hub into a horizontal or
            // upward push, never a downward one.
            outward.y = Mathf.Max(0f, outward.y);   // a hit is never downward-directed
            hit.m_dir = outward.sqrMagnitude > 1e-4f ? outward.normalized : transform.forward;
            // Push force scales with the strike factor, so a slower rotor shoves targets less.
            hit.m_pushForce = MaxPlausibleFeedbackDistanceMeters * AviationMath.PropellerStrikeFactor(speed01);
            hit.m_dodgeable = false;
            hit.m_blockable = false;
            hit.m_ranged = false;
            hit.m_hitCollider = t.Collider;
            hit.m_hitType = HitData.HitType.Undefined;
            // The attacker is set only for the seated local player, with any exception ignored, so
            // an unpiloted rotor hit carries no attacker.
            if (seated && local != null) try { hit.SetAttacker(local); } catch (Exception) { }
            DebugRotorHitObserver?.Invoke(t.Comp, hit);
            // A throwing Damage is logged and ignored. The return value is the pre-armour damage
            // either way, not what the target actually lost.
            try { t.Destructible.Damage(hit); } catch (Exception e) { RotorLog("AVIATION_PROPELLER: target Damage threw (ignored): " + e.Message, warning: true); }
            return dmg;
        }

        /// <summary>
        /// The rotor stops on a fixed blocker: the angle returns to the start of the
        /// sweep, the propeller stops and the engine shuts down (manual restart
        /// needed). A blocker that is itself a destructible takes rotor damage; the
        /// airframe is damaged once per stall.
        /// </summary>
        private void StallRotor(Collider blocker, RotorTarget? blockerTarget, double start, float speed01, float rpm)
        {
            DebugRotorBlocks++;
            _rotorBlocked = true;
            _rotorClearCheckSteps = 0;
            DebugLastRotorTarget = blocker.name;

            // Rewinding to the sweep start leaves the blade at the contact position instead of
            // drawn past the obstacle.
            _rotorAngleDeg = start;
            _propellerSpeed01 = 0f;
            _engineRpm01 = 0f;
            // Only a Running or Starting engine goes through the stopping sequence; in any other
            // state, the throttle is simply zeroed.
            if (_engineState == AviationMath.EngineLifecycleState.Running
                || _engineState == AviationMath.EngineLifecycleState.Starting)
            {
                BeginEngineStopping("propellerObstruction", "propeller blocked by '" + blocker.name + "' - engine stalled, manual restart required once clear");
            }
            else
            {
                _throttle01 = 0f;
            }

            float targetDamage = 0f;
            if (blockerTarget.HasValue && blockerTarget.Value.Comp != null)
            {
                // Attribution is recomputed here from the current seating state, matching the rule
                // used for ordinary strikes.
                targetDamage = DealRotorDamage(blockerTarget.Value, speed01, seated: _decayStepPiloted || IsPilotedByLocalPlayer(), Player.m_localPlayer);
            }

            // Obstacle damage scales with the configured maximum health, unlike creature strikes,
            // which scale with target mass.
            float airframeDamage = AviationMath.PropellerObstacleAirframeDamage(speed01, AviationConfig.MaxHealth);
            DebugLastRotorTargetDamage = targetDamage;
            DebugLastRotorAirframeDamage = airframeDamage;
            RotorLog($"AVIATION_PROPELLER: BLOCKED by '{blocker.name}' at {rpm:F0} RPM - rotor stopped, engine shut down (manual restart needed), outgoing {targetDamage:F1}, airframe {airframeDamage:F1}.");
            var rotorOrigin = _propellerRoot.position;
            var blockPoint = RotorClosestPoint(blocker, rotorOrigin);
            ApplyDamage(airframeDamage, "propeller",
                "obstruction:" + blocker.name, blockPoint,
                (rotorOrigin - blockPoint).sqrMagnitude > 1e-4f ? (rotorOrigin - blockPoint).normalized : Vector3.up);
        }

        /// <summary>
        /// Whether the parked rotor is still on a blocker: an overlap of the blade
        /// volume over the maximum sweep at the current angle, with the same contact
        /// rules as the sweep. Characters and dynamic rigidbodies never count as
        /// persistent blockers. Returns the blocker's name for the log.
        /// </summary>
        private bool IsRotorBlockedNow(out string blocker)
        {
            blocker = null;
            if (!RotorContactActive) return false;
            EnsureRotor();
            if (_rotor == null) return false;

            var hits = new List<Collider>();
            // The check covers the full blade sweep at the current angle and hub position, so a
            // blocker anywhere in the disc keeps the rotor parked.
            _rotor.Query(_rotorAngleDeg, _rotor.MaxBladeSweepDeg, _propellerRoot.position, RotorMask(), hits, null);
            var local = Player.m_localPlayer;
            bool seated = _decayStepPiloted || IsPilotedByLocalPlayer();

            // The first remaining collider is returned, not the nearest, since only whether any
            // blocker exists matters here.
            foreach (var c in hits)
            {
                if (RotorIgnores(c, seated, local)) continue;
                if (c.GetComponentInParent<Character>() != null) continue;  // characters are never persistent blockers
                var crb = c.attachedRigidbody;
                if (crb != null && !crb.isKinematic) continue;              // a non-kinematic rigidbody gives way

                blocker = c.name;
                return true;
            }
            return false;
        }

        // =====================================================================
        // Rotor visuals
        // =====================================================================

        private void UpdatePropellerVisual()
        {
            if (_propellerRoot == null) return;

            // Continue the rotation between physics ticks on top of the captured base
            // local rotation, clamped to one physics step.
            float frameDt = Mathf.Clamp(Time.time - Time.fixedTime, 0f, Time.fixedDeltaTime);

            double continuedAngle = _rotorAngleDeg + PropellerVisualDegPerSec * (double)frameDt;
            // The spin is applied about local X after the captured base rotation, so the model
            // keeps its rest orientation while turning.
            _propellerRoot.localRotation = _propellerBaseLocalRotation
                                         * Quaternion.AngleAxis((float)(continuedAngle % 360.0), Vector3.right);
        }

        /// <summary>
        /// At PropellerMaxDegPerSecond = 3600 and speed01 = 0.5 this gives 0.5 * 2600 * 6 = 7800
        /// deg/s, which StepRotor reads as 1300 RPM.
        /// </summary>
        public float PropellerVisualDegPerSec => _propellerSpeed01 * 2600f * 6f * (AviationConfig.PropellerMaxDegPerSecond / 3600f);

        // =====================================================================
        // Debug seams
        // =====================================================================

        public void DebugFixedStepPiloted()
        {
            RunPhysicsStep(true, true);
        }

        public void DebugFixedStepUnpiloted()
        {
            RunPhysicsStep(false, false);
        }

        public string DebugLastRecorderFilePath { get; private set; }

        public bool DebugHasActiveRecorder => _recorder != null;

        public void DebugStartRecorder()
        {
            StartRecorder();
        }

        public void DebugCloseRecorder(string reason)
        {
            CloseRecorder(reason);
        }

        public void DebugFixedStepWithRecorder(bool piloted, bool uiBlocked)
        {
            // The step index is advanced before the recorded step, so the recorder sees a new
            // index for each debug step.
            _stepIndex++;
            RunOneRecordedPhysicsStep(piloted, uiBlocked);
        }

        private Vector3 ApplyPropulsion(bool controlsActive, float groundFraction, Vector3 groundNormal, float airspeed)
        {
            // A flooded engine gives no thrust regardless of controls or engine state.
            if (_engineDrowned) return Vector3.zero;

            if (!controlsActive || _engineState != AviationMath.EngineLifecycleState.Running || IsStructurallyDisabled)
                return Vector3.zero;

            // Projecting forward onto the ground plane keeps thrust along the surface on slopes.
            // When the nose points along the normal the projection degenerates, and forward is
            // used instead.
            Vector3 groundThrustDir = Vector3.ProjectOnPlane(transform.forward, groundNormal).normalized;
            if (groundThrustDir.sqrMagnitude < 0.0001f) groundThrustDir = transform.forward;

            // Ground contact is raised to a configured exponent to blend between pure forward and
            // ground-aligned thrust. With exponent 2 and half ground contact, the blend is 0.25
            // toward the ground direction.
            float thrustAlignmentFactor = Mathf.Pow(Mathf.Clamp01(groundFraction), AviationConfig.GroundThrustAlignmentExponent);
            Vector3 thrustDir = Vector3.Slerp(transform.forward, groundThrustDir, thrustAlignmentFactor);
            if (thrustDir.sqrMagnitude < 0.0001f) thrustDir = transform.forward;

            float thrust = AviationMath.ThrustNewtons(AviationMath.PropulsionPowerFraction(EffectiveThrottle01, groundFraction, true), airspeed, AviationConfig.MaxThrustNewtons, AviationConfig.ThrustFalloffSpeedMps);
            thrust *= AviationMath.LowSpeedThrustEfficiency01(
                airspeed,
                AviationConfig.LowSpeedThrustEfficiencyFloor,
                AviationConfig.LowSpeedThrustEfficiencyDipStartSpeedMps,
                AviationConfig.LowSpeedThrustEfficiencyDipEndSpeedMps);
            // The taxi bonus is driven by speed along the ground direction, in either sense, and
            // then scaled by ground contact and engine power, so it vanishes once airborne.
            float taxiBonus = GroundThrustBonusFadeShape(Mathf.Abs(Vector3.Dot(_rb.linearVelocity, groundThrustDir)));
            thrust += AviationConfig.GroundThrustBonusNewtons * groundFraction
                      * AviationMath.EnginePowerFraction(EffectiveThrottle01) * taxiBonus;

            Vector3 thrustForce = thrustDir.normalized * thrust;
            // A non-finite force is reported and recorded, and no force is applied that step; the
            // caller receives zero.
            if (!IsFinite(thrustForce))
            {
                ReportInvalidState($"propulsion force (thrust={thrust}, dir={thrustDir}, airspeed={airspeed})");
                RecordInvalidForce("thrust", false, "non-finite propulsion force");
                return Vector3.zero;
            }
            _rb.AddForce(thrustForce, ForceMode.Force);
            RecordForce("thrust", false, ForceMode.Force, thrustForce);
            // The applied force is returned so the caller can include it in its own per-step
            // totals.
            return thrustForce;
        }
    }
}
