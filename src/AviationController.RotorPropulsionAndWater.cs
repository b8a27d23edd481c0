/*
 * Handles what the propeller hits, engine thrust and water forces for the aircraft controller.
 * ProcessRotorHits takes the colliders in _rotorHits and picks the nearest static solid one as a
 * blocker. A blocker goes to StallRotor, which stops the rotor and engine; with no blocker, each
 * distinct destructible takes a blade strike, limited by a per-target cooldown. Whether a collider
 * counts as solid comes from RotorObstacleFactsOf and AviationRotorObstacle.Classify.
 * ApplyPropulsion pushes the body while the engine runs. ApplyWaterPhysics applies buoyancy and
 * drag at each water sample, updates flooding and sets the _engineDrowned latch, which
 * ApplyPropulsion reads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;

namespace ValheimAviation
{
    public partial class AviationController : MonoBehaviour, IDestructible
    {
        // Collider.ClosestPoint only supports convex shapes; terrain and concave meshes fall back
        // to their bounds.
        private static Vector3 RotorClosestPoint(Collider collider, Vector3 from)
        {
            // A null collider gives back the query point itself, so callers see a distance of
            // zero.
            if (collider == null)
            {
                return from;
            }

            MeshCollider meshCollider = collider as MeshCollider;
            // Terrain is detected by its runtime type name. Concave mesh colliders are also routed
            // to the bounds fallback, while convex meshes and primitive colliders get the exact
            // query.
            if (collider.GetType().Name == "TerrainCollider" || (meshCollider != null && !meshCollider.convex))
            {
                // Gives the nearest point on the world axis-aligned box. A query point inside the
                // box comes back unchanged, so the result can be much closer than the real
                // surface.
                return collider.bounds.ClosestPoint(from);
            }

            return collider.ClosestPoint(from);
        }

        /// <summary>
        /// Uses the same condition as RotorClosestPoint to say which answer is exact. The two must
        /// stay in step, or blocker ranking in ProcessRotorHits will compare exact and bounds
        /// distances as equals.
        /// </summary>
        private static bool RotorHasExactClosestPoint(Collider collider)
        {
            MeshCollider meshCollider = collider as MeshCollider;
            return collider.GetType().Name != "TerrainCollider" && (meshCollider == null || meshCollider.convex);
        }

        /// <summary>
        /// A Character is preferred, otherwise the nearest IDestructible up the hierarchy. It must
        /// also be a Component, because its instance id drives deduplication and cooldowns and its
        /// name is logged.
        /// </summary>
        private RotorTarget? RotorTargetOf(Collider collider, bool solid)
        {
            Character character = collider.GetComponentInParent<Character>();
            IDestructible destructible = character != null
                ? character
                : collider.GetComponentInParent<IDestructible>();
            Component component = destructible as Component;
            if (destructible == null || component == null)
            {
                return null;
            }

            // Trees never become blade targets here. Their colliders can still act as blockers,
            // because solidity is decided separately in IsRotorSolid.
            if (destructible.GetDestructibleType() == DestructibleType.Tree)
            {
                return null;
            }

            // Static objects with no attached rigidbody report a mass of zero, which feeds
            // PropellerCreatureAirframeDamage.
            Rigidbody body = collider.attachedRigidbody;
            return new RotorTarget
            {
                Comp = component,
                Destructible = destructible,
                Collider = collider,
                Solid = solid,
                Mass = body != null ? body.mass : 0f
            };
        }

        /// <summary>
        /// A hand-crank step still runs the blocker search even when the blades are too slow to
        /// strike, so a crank into an obstacle stalls the rotor. Strikes on targets need a positive
        /// strike factor.
        /// </summary>
        private void ProcessRotorHits(double startAngle, float rpm, bool handCrankStep = false)
        {
            float speed01 = AviationMath.PropellerSpeed01FromRpm(rpm);
            bool striking = AviationMath.PropellerStrikeFactor(speed01) > 0f;
            if (!striking && !handCrankStep)
            {
                return;
            }

            Player localPlayer = Player.m_localPlayer;
            // This flag decides both which colliders RotorIgnores skips and whether the local
            // player is credited as attacker.
            bool seated = _decayStepPiloted || IsPilotedByLocalPlayer();
            Vector3 hub = _propellerRoot.position;
            List<RotorTarget> targets = new List<RotorTarget>();
            // Several colliders can belong to one component, so only the first one seen in this
            // call becomes a target.
            HashSet<int> seenTargets = new HashSet<int>();
            Collider blocker = null;
            float blockerScore = float.MaxValue;
            foreach (Collider hit in _rotorHits)
            {
                if (RotorIgnores(hit, seated, localPlayer))
                {
                    continue;
                }

                Character character = hit.GetComponentInParent<Character>();
                Rigidbody body = hit.attachedRigidbody;
                // A solid obstacle must not belong to a Character and must have no rigidbody or a
                // kinematic one. It must also pass the solidity classification.
                bool solid = character == null && (body == null || body.isKinematic) && IsRotorSolid(hit);
                if (solid)
                {
                    // Bounds-based (inexact) closest points rank behind every exact one.
                    float score = (RotorClosestPoint(hit, hub) - hub).sqrMagnitude
                        + (RotorHasExactClosestPoint(hit) ? 0f : 1e6f);
                    // Example: an exact hit 3 m away scores 9, and a bounds-based one 0.5 m away
                    // scores 0.25 + 1e6, so the exact collider becomes the blocker.
                    if (blocker == null || score < blockerScore)
                    {
                        blocker = hit;
                        blockerScore = score;
                    }
                }

                // Solid colliders can also become targets, but those are never struck in this
                // loop, because any blocker causes an early return below.
                RotorTarget? target = RotorTargetOf(hit, solid);
                if (target.HasValue && seenTargets.Add(target.Value.Comp.GetInstanceID()))
                {
                    targets.Add(target.Value);
                }
            }

            // A single solid collider anywhere in the sweep stalls the rotor, and no creature or
            // other target in the same sweep is struck.
            if (blocker != null)
            {
                // The blocker's own target is looked up again so StallRotor can damage it once,
                // with solid set to true.
                StallRotor(blocker, RotorTargetOf(blocker, true), startAngle, speed01, rpm);
                return;
            }

            // A hand-crank step with no blocker ends here without striking anything.
            if (!striking)
            {
                return;
            }

            foreach (RotorTarget target in targets)
            {
                int targetId = target.Comp.GetInstanceID();
                double lastHitAt;
                // Cooldown per component instance, timed by the engine clock. A target hit again
                // within PropellerContactIntervalSeconds is skipped.
                if (_rotorLastHitAt.TryGetValue(targetId, out lastHitAt) && _engineClockSeconds - lastHitAt < AviationMath.PropellerContactIntervalSeconds)
                {
                    continue;
                }

                _rotorLastHitAt[targetId] = _engineClockSeconds;
                // Once more than 32 ids are stored, entries older than 5 seconds are dropped.
                // ToList copies the keys first, so the dictionary is not changed while it is being
                // enumerated.
                if (_rotorLastHitAt.Count > 32)
                {
                    foreach (int staleId in _rotorLastHitAt
                        .Where(entry => _engineClockSeconds - entry.Value > 5d)
                        .Select(entry => entry.Key)
                        .ToList())
                    {
                        _rotorLastHitAt.Remove(staleId);
                    }
                }

                // Outgoing damage is the nominal slash value before the target's armour. Airframe
                // damage grows with blade speed and target mass.
                float targetDamage = DealRotorDamage(target, speed01, seated, localPlayer);
                float airframeDamage = AviationMath.PropellerCreatureAirframeDamage(speed01, target.Mass);
                DebugRotorStrikes++;
                DebugLastRotorTarget = target.Comp != null ? target.Comp.name : "?";
                DebugLastRotorTargetDamage = targetDamage;
                DebugLastRotorAirframeDamage = airframeDamage;
                RotorLog(string.Format(
                    "AVIATION_PROPELLER: blade strike on '{0}' at {1:F0} RPM - outgoing {2:F1} (before the target armour), airframe {3:F1}.",
                    DebugLastRotorTarget, rpm, targetDamage, airframeDamage), false);
                // The airframe damage points from the contact back toward the hub. If the two
                // points coincide, the direction falls back to world up.
                Vector3 contact = RotorClosestPoint(target.Collider, hub);
                Vector3 away = hub - contact;
                ApplyDamage(
                    airframeDamage,
                    "propeller",
                    "strike:" + DebugLastRotorTarget,
                    contact,
                    away.sqrMagnitude > 0.0001f ? away.normalized : Vector3.up);
                // ApplyDamage can destroy the aircraft, and then no further targets are processed.
                if (_destroyed)
                {
                    return;
                }
            }
        }

        /// <summary>
        /// Sends one slash hit to the target and returns the nominal damage. It returns zero,
        /// without calling Damage, when the speed-based damage is not positive.
        /// </summary>
        private float DealRotorDamage(RotorTarget target, float speed01, bool seated, Player local)
        {
            float damage = AviationMath.PropellerTargetDamage(speed01);
            if (damage <= 0f)
            {
                return 0f;
            }

            HitData hit = new HitData();
            hit.m_damage.m_slash = damage;
            Vector3 hub = _propellerRoot.position;
            Vector3 point = target.Collider != null ? RotorClosestPoint(target.Collider, hub) : hub;
            hit.m_point = point;
            Vector3 direction = point - hub;
            // The vertical part is clamped to zero or more, so the hit direction never points
            // downward.
            direction.y = Mathf.Max(0f, direction.y);
            // If the contact point sits on the hub, the aircraft's forward vector is used as the
            // direction instead.
            hit.m_dir = direction.sqrMagnitude > 0.0001f ? direction.normalized : transform.forward;
            // Push scales with the strike factor. For example, a factor of 0.5 gives a push force
            // of 10.
            hit.m_pushForce = 20f * AviationMath.PropellerStrikeFactor(speed01);
            hit.m_dodgeable = false;
            hit.m_blockable = false;
            hit.m_ranged = false;
            hit.m_hitCollider = target.Collider;
            hit.m_hitType = HitData.HitType.Undefined;
            // The local player is credited only while seated as pilot. Without that, the hit has
            // no attacker.
            if (seated && local != null)
            {
                try
                {
                    hit.SetAttacker(local);
                }
                catch (Exception)
                {
                    // Attribution is best-effort; the hit still lands without an attacker.
                }
            }

            // The observer sees the finished HitData before the target applies it.
            DebugRotorHitObserver?.Invoke(target.Comp, hit);
            // A throwing target is only logged. The nominal damage is still returned and the
            // caller still charges the airframe.
            try
            {
                target.Destructible.Damage(hit);
            }
            catch (Exception exception)
            {
                RotorLog("AVIATION_PROPELLER: target Damage threw (ignored): " + exception.Message, true);
            }

            return damage;
        }

        /// <summary>
        /// Stops the rotor against an obstacle. The angle goes back to the step's start angle, so
        /// the blades do not advance into the blocker. _rotorBlocked is set and
        /// _rotorClearCheckSteps is reset.
        /// </summary>
        private void StallRotor(Collider blocker, RotorTarget? blockerTarget, double start, float speed01, float rpm)
        {
            DebugRotorBlocks++;
            _rotorBlocked = true;
            _rotorClearCheckSteps = 0;
            DebugLastRotorTarget = blocker.name;
            _rotorAngleDeg = start;
            _handCrank.Cancel();
            _propellerSpeed01 = 0f;
            _engineRpm01 = 0f;
            // A running or starting engine goes through BeginEngineStopping. In any other state
            // only the throttle is zeroed.
            if (_engineState == AviationMath.EngineLifecycleState.Running
                || _engineState == AviationMath.EngineLifecycleState.Starting)
            {
                BeginEngineStopping(
                    "propellerObstruction",
                    "propeller blocked by '" + blocker.name + "' - engine stalled, manual restart required once clear");
            }
            else
            {
                _throttle01 = 0f;
            }

            float targetDamage = 0f;
            // Only blockers that resolve to a destructible component take damage. Terrain and
            // plain static geometry take none.
            if (blockerTarget.HasValue && blockerTarget.Value.Comp != null)
            {
                targetDamage += DealRotorDamage(
                    blockerTarget.Value,
                    speed01,
                    _decayStepPiloted || IsPilotedByLocalPlayer(),
                    Player.m_localPlayer);
            }

            // Obstacle airframe damage depends on blade speed and the configured maximum health,
            // not on the blocker's mass.
            float airframeDamage = AviationMath.PropellerObstacleAirframeDamage(speed01, AviationConfig.MaxHealth);
            DebugLastRotorTargetDamage = targetDamage;
            DebugLastRotorAirframeDamage = airframeDamage;
            RotorLog(string.Format(
                "AVIATION_PROPELLER: BLOCKED by '{0}' at {1:F0} RPM - rotor stopped, engine shut down (manual restart needed), outgoing {2:F1}, airframe {3:F1}.",
                blocker.name, rpm, targetDamage, airframeDamage), false);
            Vector3 contact = RotorClosestPoint(blocker, _propellerRoot.position);
            Vector3 away = _propellerRoot.position - contact;
            ApplyDamage(
                airframeDamage,
                "propeller",
                "obstruction:" + blocker.name,
                contact,
                away.sqrMagnitude > 0.0001f ? away.normalized : Vector3.up);
        }

        /// <summary>
        /// Sweeps the blades over their full sweep from the current angle and reports the first
        /// static solid collider found. It takes the first match rather than the nearest, and
        /// ignores characters altogether.
        /// </summary>
        private bool IsRotorBlockedNow(out string blocker)
        {
            blocker = null;
            if (!RotorContactActive)
            {
                return false;
            }

            // EnsureRotor must run before _rotor is read. If the rotor still cannot be built, the
            // rotor counts as not blocked.
            EnsureRotor();
            if (_rotor == null)
            {
                return false;
            }

            List<Collider> hits = new List<Collider>();
            _rotor.Query(_rotorAngleDeg, _rotor.MaxBladeSweepDeg, _propellerRoot.position, RotorMask(), hits, null);
            Player localPlayer = Player.m_localPlayer;
            bool seated = _decayStepPiloted || IsPilotedByLocalPlayer();
            foreach (Collider hit in hits)
            {
                if (RotorIgnores(hit, seated, localPlayer) || hit.GetComponentInParent<Character>() != null)
                {
                    continue;
                }

                Rigidbody body = hit.attachedRigidbody;
                if ((body == null || body.isKinematic) && IsRotorSolid(hit))
                {
                    blocker = hit.name;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// When DebugLegacyRotorSolidRule is set, every collider counts as solid and the classifier
        /// is skipped.
        /// </summary>
        private static bool IsRotorSolid(Collider collider)
        {
            return DebugLegacyRotorSolidRule
                || AviationRotorObstacle.Classify(RotorObstacleFactsOf(collider)) == RotorObstacleClass.Solid;
        }

        /// <summary>
        /// Checks run in a fixed order: terrain, tree, mine rock, structure, destructible,
        /// pickable, and the first match wins. For example, a collider under both a Piece and a
        /// Destructible reports Structure.
        /// </summary>
        private static RotorObstacleFacts RotorObstacleFactsOf(Collider collider)
        {
            RotorObstacleFacts facts = new RotorObstacleFacts
            {
                Native = RotorObstacleNative.Unknown,
                MaxExtentMeters = ColliderMaxExtent(collider)
            };
            // Any exception resets Native to Unknown. The extent and any destructible fields
            // already filled in stay as they are.
            try
            {
                if (collider == null)
                {
                    return facts;
                }

                if (collider.GetType().Name == "TerrainCollider" || collider.GetComponentInParent<Heightmap>() != null)
                {
                    facts.Native = RotorObstacleNative.Terrain;
                    return facts;
                }

                if (collider.GetComponentInParent<TreeBase>() != null || collider.GetComponentInParent<TreeLog>() != null)
                {
                    facts.Native = RotorObstacleNative.Tree;
                    return facts;
                }

                if (collider.GetComponentInParent<MineRock>() != null || collider.GetComponentInParent<MineRock5>() != null)
                {
                    facts.Native = RotorObstacleNative.MineRock;
                    return facts;
                }

                if (collider.GetComponentInParent<WearNTear>() != null || collider.GetComponentInParent<Piece>() != null)
                {
                    facts.Native = RotorObstacleNative.Structure;
                    return facts;
                }

                Destructible destructible = collider.GetComponentInParent<Destructible>();
                if (destructible != null)
                {
                    if (destructible.m_destructibleType == DestructibleType.Tree)
                    {
                        facts.Native = RotorObstacleNative.Tree;
                        return facts;
                    }

                    facts.Native = RotorObstacleNative.Destructible;
                    facts.NativeHealth = destructible.m_health;
                    facts.MinToolTier = destructible.m_minToolTier;
                    HitData.DamageModifier slash = destructible.m_damages.m_slash;
                    // Resistant, VeryResistant, Immune and Ignore all count as resistant to slash.
                    facts.SlashResistant = slash == HitData.DamageModifier.Resistant
                        || slash == HitData.DamageModifier.VeryResistant
                        || slash == HitData.DamageModifier.Immune
                        || slash == HitData.DamageModifier.Ignore;

                    // Multi-collider destructibles are judged by their whole footprint.
                    Collider[] colliders = destructible.GetComponentsInChildren<Collider>(false);
                    // The union starts from the hit collider's bounds and adds every active
                    // non-trigger child. For example, two 1 m cubes with centres 3 m apart give an
                    // extent of 4 m.
                    if (colliders.Length > 1)
                    {
                        Bounds bounds = collider.bounds;
                        foreach (Collider part in colliders)
                        {
                            if (part != null && !part.isTrigger)
                            {
                                bounds.Encapsulate(part.bounds);
                            }
                        }

                        facts.MaxExtentMeters = Mathf.Max(
                            facts.MaxExtentMeters,
                            Mathf.Max(bounds.size.x, Mathf.Max(bounds.size.y, bounds.size.z)));
                    }

                    return facts;
                }

                // Only reached when nothing above matched. Anything that is not a Pickable stays
                // Unknown.
                if (collider.GetComponentInParent<Pickable>() != null)
                {
                    facts.Native = RotorObstacleNative.Pickable;
                }
            }
            catch (Exception)
            {
                facts.Native = RotorObstacleNative.Unknown;
            }

            return facts;
        }

        /// <summary>
        /// Largest side of the world axis-aligned bounding box, or 0 for a null collider.
        /// </summary>
        private static float ColliderMaxExtent(Collider collider)
        {
            if (collider == null)
            {
                return 0f;
            }

            Vector3 size = collider.bounds.size;
            return Mathf.Max(size.x, Mathf.Max(size.y, size.z));
        }

        // Interpolates the blade angle between physics steps so the spin renders smoothly.
        private void UpdatePropellerVisual()
        {
            if (_propellerRoot == null)
            {
                return;
            }

            // Time since the last fixed step, clamped between 0 and one fixed step. The drawn
            // angle therefore never runs more than one step ahead of the physics angle.
            float lookAheadSeconds = Mathf.Clamp(Time.time - Time.fixedTime, 0f, Time.fixedDeltaTime);
            double angleDeg = _rotorAngleDeg
                + (double)PropellerBaseDegPerSec * lookAheadSeconds
                + _handCrank.LookAheadDegrees(lookAheadSeconds);
            // The angle is wrapped to 360 while still a double, before the cast to float, which
            // keeps precision as the angle grows. The spin is about the local x axis, on top of
            // the stored base rotation.
            _propellerRoot.localRotation = _propellerBaseLocalRotation
                * Quaternion.AngleAxis((float)(angleDeg % 360d), Vector3.right);
        }

        public float PropellerVisualDegPerSec
        {
            get
            {
                // Engine spin plus the hand crank's current rate.
                return PropellerBaseDegPerSec + _handCrank.DegPerSecond;
            }
        }

        // The engine's own spin before the hand crank layers on, proportional to the propeller
        // speed fraction.
        private float PropellerBaseDegPerSec
        {
            // Real rotor rate in degrees per second (rpm × 6), scaled so 3600 real degrees per
            // second maps to PropellerMaxDegPerSecond. Example with made-up values: speed 0.5 and
            // 1200 full rpm give 3600, which shows as exactly the configured maximum.
            get { return _propellerSpeed01 * AviationMath.PropellerFullRpm * 6f * (AviationConfig.PropellerMaxDegPerSecond / 3600f); }
        }

        public bool LastInvalidStateThisStep { get; private set; }

        public void DebugFixedStepPiloted()
        {
            RunPhysicsStep(true, true);
        }

        public void DebugFixedStepUnpiloted()
        {
            RunPhysicsStep(false, false);
        }

        public void DebugStartRecorder()
        {
            StartRecorder();
        }

        public void DebugCloseRecorder(string reason)
        {
            CloseRecorder(reason);
        }

        public bool DebugHasActiveRecorder => _recorder != null;

        public string DebugLastRecorderFilePath { get; private set; }

        /// <summary>
        /// Advances _stepIndex before the step, as a recorded step expects.
        /// </summary>
        public void DebugFixedStepWithRecorder(bool piloted, bool uiBlocked)
        {
            _stepIndex++;
            RunOneRecordedPhysicsStep(piloted, uiBlocked);
        }

        /// <summary>
        /// Returns zero without applying anything when the engine is drowned, controls are
        /// inactive, the engine is not Running, or the structure is disabled. Otherwise it applies
        /// the thrust and returns the force.
        /// </summary>
        private UnityEngine.Vector3 ApplyPropulsion(bool controlsActive, float groundFraction, UnityEngine.Vector3 groundNormal, float airspeed)
        {
            if (_engineDrowned)
            {
                return UnityEngine.Vector3.zero;
            }

            if (!controlsActive || _engineState != AviationMath.EngineLifecycleState.Running || IsStructurallyDisabled)
            {
                return UnityEngine.Vector3.zero;
            }

            // Forward is projected onto the ground plane. If forward lies along the normal, the
            // projection has no length and forward is used as is.
            UnityEngine.Vector3 groundDirection = UnityEngine.Vector3.ProjectOnPlane(transform.forward, groundNormal).normalized;
            if (groundDirection.sqrMagnitude < 0.0001f)
            {
                groundDirection = transform.forward;
            }

            // Example: ground fraction 0.5 with an exponent of 2 gives 0.25, so thrust turns a
            // quarter of the way from forward toward the ground direction.
            float alignment = UnityEngine.Mathf.Pow(
                UnityEngine.Mathf.Clamp01(groundFraction),
                AviationConfig.GroundThrustAlignmentExponent);
            UnityEngine.Vector3 thrustDirection = UnityEngine.Vector3.Slerp(transform.forward, groundDirection, alignment);
            if (thrustDirection.sqrMagnitude < 0.0001f)
            {
                thrustDirection = transform.forward;
            }

            float powerFraction = AviationMath.PropulsionPowerFraction(
                EffectiveThrottle01,
                groundFraction,
                controlsActive);
            // Base thrust is multiplied by a low-speed efficiency factor, with floor and dip
            // speeds taken from config.
            float thrust = AviationMath.ThrustNewtons(
                powerFraction,
                airspeed,
                AviationConfig.MaxThrustNewtons,
                AviationConfig.ThrustFalloffSpeedMps) * AviationMath.LowSpeedThrustEfficiency01(
                airspeed,
                AviationConfig.LowSpeedThrustEfficiencyFloor,
                AviationConfig.LowSpeedThrustEfficiencyDipStartSpeedMps,
                AviationConfig.LowSpeedThrustEfficiencyDipEndSpeedMps);
            // The fade uses speed along the ground direction, with its absolute value, so rolling
            // backwards fades the bonus as well.
            float groundBonusFadeShape = GroundThrustBonusFadeShape(
                UnityEngine.Mathf.Abs(UnityEngine.Vector3.Dot(_rb.linearVelocity, groundDirection)));
            // The ground bonus scales with ground fraction and engine power, so it is zero once
            // the aircraft is fully airborne.
            thrust += AviationConfig.GroundThrustBonusNewtons
                * groundFraction
                * AviationMath.EnginePowerFraction(EffectiveThrottle01)
                * groundBonusFadeShape;
            UnityEngine.Vector3 thrustForce = thrustDirection.normalized * thrust;
            // A non-finite force is reported and recorded but not applied, so invalid values never
            // reach the rigidbody.
            if (!IsFinite(thrustForce))
            {
                ReportInvalidState($"propulsion force (thrust={thrust}, dir={thrustDirection}, airspeed={airspeed})");
                RecordInvalidForce("thrust", false, "non-finite propulsion force");
                return UnityEngine.Vector3.zero;
            }

            _rb.AddForce(thrustForce, ForceMode.Force);
            RecordForce("thrust", false, ForceMode.Force, thrustForce);
            return thrustForce;
        }

        private void ApplyWaterPhysics()
        {
            // Total buoyancy capacity in newtons, shared among samples by their CapacityFraction.
            float finalBuoyancyCapacity = _rb.mass * UnityEngine.Mathf.Abs(Physics.gravity.y) * AviationConfig.WaterBuoyancyCapacityMultiplier;
            float deltaTime = Time.fixedDeltaTime;
            float linearSpeed = _rb.linearVelocity.magnitude;
            float angularSpeed = _rb.angularVelocity.magnitude;
            // Drag acts against the motion. Below 0.01 the direction is zero, and the drag blocks
            // below skip it.
            Vector3 linearDragDirection = linearSpeed > 0.01f ? -_rb.linearVelocity.normalized : Vector3.zero;
            Vector3 angularDragDirection = angularSpeed > 0.01f ? -_rb.angularVelocity.normalized : Vector3.zero;

            Vector3 waterBuoyancyForce = Vector3.zero;
            Vector3 linearDragForce = Vector3.zero;
            Vector3 angularDragTorque = Vector3.zero;
            float overallImmersion01 = 0f;
            float waterDragScale = 0f;
            // Capacity of the samples whose water level could not be answered (region not loaded).
            float unavailableCapacity01 = 0f;
            List<WaterSampleDetail> sampleDetails = new List<WaterSampleDetail>(_waterSampleParts.Length);
            for (int partIndex = 0; partIndex < _waterSampleParts.Length; partIndex++)
            {
                WaterSamplePart part = _waterSampleParts[partIndex];
                Vector3 samplePoint = LowestWorldPointForSample(in part);
                float waterLevel = SampleWaterLevel(samplePoint);
                // Immersion comes from how far the sample sits below the water level, relative to
                // the reference depth.
                float immersion01 = AviationMath.ImmersionFraction01(
                    waterLevel - samplePoint.y,
                    AviationConfig.WaterReferenceDepthMeters);
                // Overall immersion is the capacity-weighted sum across all samples.
                overallImmersion01 += immersion01 * part.CapacityFraction;
                // A sample with no answer still adds its immersion above, but its capacity is also
                // counted separately for the wreck check.
                if (ClassifyWaterSample(samplePoint, waterLevel) == WaterSampleState.Unavailable)
                {
                    unavailableCapacity01 += part.CapacityFraction;
                }

                Vector3 pointBuoyancyForce = Vector3.zero;
                if (immersion01 > 0f)
                {
                    float capacityForPart = finalBuoyancyCapacity * part.CapacityFraction;
                    float forceNewtons = AviationMath.BuoyancyForceNewtons(
                        immersion01,
                        capacityForPart,
                        _floodedFraction);
                    pointBuoyancyForce = Vector3.up * forceNewtons;
                    if (IsFinite(pointBuoyancyForce))
                    {
                        // Applied at the sample point, so uneven immersion also produces torque.
                        _rb.AddForceAtPosition(pointBuoyancyForce, samplePoint, ForceMode.Force);
                        waterBuoyancyForce += pointBuoyancyForce;
                    }
                    else
                    {
                        ReportInvalidState($"water buoyancy force (mag={forceNewtons}, point={samplePoint})");
                        pointBuoyancyForce = Vector3.zero;
                    }

                    if (linearSpeed > 0.01f)
                    {
                        // The mass used here is the sample's share of body mass scaled by
                        // immersion, so a lightly wetted sample cannot brake more momentum than
                        // its share holds.
                        float linearDragMagnitude = AviationMath.MomentumSafeDragMagnitude(
                            linearSpeed,
                            AviationConfig.WaterDragCoefficient * part.CapacityFraction,
                            immersion01,
                            _rb.mass * part.CapacityFraction * immersion01,
                            deltaTime);
                        linearDragForce += linearDragDirection * linearDragMagnitude;
                    }

                    if (angularSpeed > 0.01f)
                    {
                        // Angular drag uses the same momentum limit, with capacity fraction times
                        // immersion as its unitless inertia share.
                        float angularDragMagnitude = AviationMath.MomentumSafeDragMagnitude(
                            angularSpeed,
                            AviationConfig.WaterAngularDragCoefficient * part.CapacityFraction,
                            immersion01,
                            part.CapacityFraction * immersion01,
                            deltaTime);
                        angularDragTorque += angularDragDirection * angularDragMagnitude;
                    }
                }

                sampleDetails.Add(new WaterSampleDetail(
                    part.Label,
                    samplePoint,
                    waterLevel,
                    immersion01,
                    pointBuoyancyForce,
                    part.CapacityFraction,
                    part.IsGearContact));
            }

            // The ramp reaches 1 at 50% overall immersion and is smoothed with 3t² − 2t³. Example:
            // immersion 0.25 gives t = 0.5, smoothed to 0.5, for a drag scale of 0.51.
            float immersionRamp = UnityEngine.Mathf.Clamp01(overallImmersion01 / 0.5f);
            waterDragScale = UnityEngine.Mathf.Lerp(0.02f, 1f, immersionRamp * immersionRamp * (3f - 2f * immersionRamp));
            linearDragForce *= waterDragScale;
            angularDragTorque *= waterDragScale;

            LastWaterImmersion01 = overallImmersion01;
            // The second value treats unanswered samples as submerged, capped at 1. The per-sample
            // buoyancy above has already been applied when this runs.
            AssessWreckDecay(overallImmersion01, Mathf.Min(1f, overallImmersion01 + unavailableCapacity01));
            // AssessWreckDecay can destroy the aircraft. Drag, sample details and later updates
            // are then skipped for this step.
            if (_destroyed)
            {
                return;
            }

            _lastWaterSampleDetails = sampleDetails.ToArray();

            if (waterBuoyancyForce != Vector3.zero)
            {
                // Buoyancy was already applied per point, so here it is only recorded.
                RecordForce("waterBuoyancy", false, ForceMode.Force, waterBuoyancyForce);
            }

            if (linearDragForce != Vector3.zero)
            {
                if (IsFinite(linearDragForce))
                {
                    _rb.AddForce(linearDragForce, ForceMode.Force);
                    RecordForce("waterDrag", false, ForceMode.Force, linearDragForce);
                }
                else
                {
                    ReportInvalidState($"water linear drag force (sum={linearDragForce})");
                    linearDragForce = Vector3.zero;
                }
            }

            if (angularDragTorque != Vector3.zero)
            {
                if (IsFinite(angularDragTorque))
                {
                    // Acceleration mode applies the drag torque without regard to the body's
                    // inertia tensor.
                    _rb.AddTorque(angularDragTorque, ForceMode.Acceleration);
                    RecordForce("waterAngularDrag", true, ForceMode.Acceleration, angularDragTorque);
                }
                else
                {
                    ReportInvalidState($"water angular drag torque (sum={angularDragTorque})");
                    angularDragTorque = Vector3.zero;
                }
            }

            if (_waterEffects != null)
            {
                try
                {
                    // Each sample is turned into a contact point with the rigidbody's velocity at
                    // that position.
                    WaterContactPoint[] effectPoints = new WaterContactPoint[sampleDetails.Count];
                    for (int index = 0; index < sampleDetails.Count; index++)
                    {
                        WaterSampleDetail detail = sampleDetails[index];
                        effectPoints[index] = new WaterContactPoint(
                            detail.Label,
                            detail.Position,
                            detail.WaterLevel,
                            detail.Immersion01,
                            detail.IsGearContact,
                            _rb.GetPointVelocity(detail.Position));
                    }

                    List<WaterEffectDispatch> dispatches;
                    dispatches = _waterEffects.OnWaterPhysicsStep(
                        effectPoints,
                        overallImmersion01,
                        _rb.linearVelocity,
                        _recorderElapsedSeconds);
                    foreach (WaterEffectDispatch dispatch in dispatches)
                    {
                        // The elapsed time is read into a local before the lambda that
                        // SafeRecorderCall runs captures it.
                        double elapsed = _recorderElapsedSeconds;
                        SafeRecorderCall(() => _recorder?.RecordWaterEffectCue(
                            elapsed,
                            dispatch.Role,
                            dispatch.Label,
                            dispatch.CreatedNewChild,
                            dispatch.IsSplashBurst,
                            dispatch.AgeSeconds,
                            dispatch.SplashAmount01,
                            dispatch.SurfaceSpeed01,
                            dispatch.SplashCadence01,
                            dispatch.YawDelta,
                            RecorderIoThreadLabel));
                    }
                }
                catch (Exception exception)
                {
                    // Water presentation is best-effort: the force model above already ran.
                    // Presentation is disabled for the rest of this flight rather than throwing
                    // again every water step.
                    Debug.LogWarning("AVIATION_WATER_EFFECTS: presentation integration threw an unexpected exception - "
                        + "disabling water-effect presentation for the rest of this flight (physics/gameplay "
                        + $"unaffected). {exception}");
                    // Clearing the reference makes the null check above skip effects on every
                    // later step.
                    _waterEffects = null;
                }
            }

            // durable flooded-state update + one-shot transitions, after forces are committed.
            bool wasFullyFlooded = _wasFullyFloodedForTransition;
            // The flooded fraction carries over between steps and feeds buoyancy on the next step
            // through BuoyancyForceNewtons.
            _floodedFraction = AviationMath.UpdateFloodedFraction(
                _floodedFraction,
                overallImmersion01,
                AviationConfig.WaterFloodRatePerSecondAtFullImmersion,
                Time.fixedDeltaTime);
            // Logged only once: the flag is set here and never cleared in this method.
            if (!wasFullyFlooded && _floodedFraction >= 1f)
            {
                _wasFullyFloodedForTransition = true;
                LogWaterStateTransition("fullyFlooded", "floodedFraction reached 1.0 after sustained "
                    + $"immersion (overallImmersion01={overallImmersion01:F2})");
            }

            bool isImmersedNow = overallImmersion01 > 0f;
            // Entry and exit are logged only when immersion crosses zero in either direction.
            if (isImmersedNow != _wasImmersedForTransition)
            {
                LogWaterStateTransition(
                    isImmersedNow ? "waterEntry" : "waterExit",
                    $"overallImmersion01={overallImmersion01:F2}, floodedFraction={_floodedFraction:F2}");
                _wasImmersedForTransition = isImmersedNow;
            }

            Vector3 enginePosition;
            if (_propellerRoot != null)
            {
                enginePosition = _propellerRoot.position;
            }
            else
            {
                enginePosition = transform.position;
            }
            float engineWaterLevel = SampleWaterLevel(enginePosition);
            // The engine drowns once the water is higher than the propeller root plus the margin,
            // or the aircraft position if there is no root. This method sets the flag and never
            // clears it, and ApplyPropulsion then returns no thrust.
            if (!_engineDrowned && engineWaterLevel > enginePosition.y + AviationConfig.WaterEngineSubmergeMarginMeters)
            {
                _engineDrowned = true;
                LogWaterStateTransition(
                    "engineShutdown",
                    $"engine submerged at {enginePosition:F2}, waterLevel={engineWaterLevel:F2}");
            }

            // Recorded evidence only: the per-sample JSON is rebuilt at a low fixed cadence while
            // immersed.
            if (overallImmersion01 > 0f
                && _recorderElapsedSeconds - _waterDetailLastFlushElapsed >= 2d)
            {
                // The flush time is stored before recording, so the JSON is rebuilt at most once
                // every 2 seconds of recorder time.
                _waterDetailLastFlushElapsed = _recorderElapsedSeconds;
                double elapsed = _recorderElapsedSeconds;
                string pointsJson = BuildWaterPointsJson(sampleDetails);
                // Only the engine's water level is recorded here. The top-level waterLevel is null
                // because per-sample levels go in pointsJson.
                SafeRecorderCall(() => _recorder?.RecordWaterState(new RecorderWaterState(
                    elapsed,
                    waterPhysicsModel: ValheimBoatBuoyancy.PlannedAuthorityModelTag,
                    overallImmersion01,
                    _floodedFraction,
                    enginePosition,
                    engineWaterLevel,
                    waterLevel: null,
                    pointsJson)));
            }
        }

        /// <summary>
        /// Builds a JSON array with one object per sample, in list order. An empty list gives "[]".
        /// </summary>
        private static string BuildWaterPointsJson(List<WaterSampleDetail> points)
        {
            StringBuilder json = new StringBuilder();
            json.Append('[');
            for (int index = 0; index < points.Count; index++)
            {
                if (index > 0)
                {
                    json.Append(',');
                }

                WaterSampleDetail point = points[index];
                BlackBox.JsonObjectWriter writer = new BlackBox.JsonObjectWriter()
                    .Field("label", point.Label)
                    .Field("posX", point.Position.x)
                    .Field("posY", point.Position.y)
                    .Field("posZ", point.Position.z)
                    .Field("waterLevel", point.WaterLevel)
                    .Field("immersion01", point.Immersion01)
                    .Field("buoyancyX", point.BuoyancyForce.x)
                    .Field("buoyancyY", point.BuoyancyForce.y)
                    .Field("buoyancyZ", point.BuoyancyForce.z)
                    .Field("capacityFraction", point.CapacityFraction)
                    .Field("isGearContact", point.IsGearContact);
                json.Append(writer.ToString());
            }

            json.Append(']');
            return json.ToString();
        }

        /// <summary>
        /// Goes to the recorder when one is active, and always to the Unity log.
        /// </summary>
        private void LogWaterStateTransition(string kind, string detail)
        {
            if (_recorder != null)
            {
                double elapsed = _recorderElapsedSeconds;
                SafeRecorderCall(() => _recorder.RecordWaterStateTransition(elapsed, kind, detail));
            }

            Debug.Log("AVIATION_WATER_STATE: " + kind + " - " + detail);
        }

        // A level at or below the sentinel is no answer: it counts as dry only where the zone is
        // loaded.
        private WaterSampleState ClassifyWaterSample(Vector3 point, float level)
        {
            // NaN or infinite levels are never treated as an answer.
            if (float.IsNaN(level) || float.IsInfinity(level))
            {
                return WaterSampleState.Unavailable;
            }

            // Any level above the sentinel is a real water answer, even if it lies below the
            // sample point.
            if (level > WaterLevelSentinelMax)
            {
                return WaterSampleState.Answered;
            }

            bool regionReady;
            // When the debug override is set, it replaces the zone-loaded check, so tests can mark
            // regions as loaded or not.
            if (DebugWaterRegionReadyOverride != null)
            {
                regionReady = DebugWaterRegionReadyOverride(point);
            }
            else
            {
                ZoneSystem zoneSystem = ZoneSystem.instance;
                regionReady = zoneSystem != null && zoneSystem.IsZoneLoaded(point);
            }

            if (!regionReady)
            {
                return WaterSampleState.Unavailable;
            }

            return WaterSampleState.DryConfirmed;
        }

        private float SampleWaterLevel(Vector3 worldPosition)
        {
            // When the debug override is set, it replaces the game's water query.
            WaterLevelQuery query = _debugWaterLevelQueryOverride;
            if (query == null)
            {
                return RealWaterLevelQuery(worldPosition);
            }

            return query(worldPosition);
        }

        private static float RealWaterLevelQuery(Vector3 worldPosition)
        {
            // A fresh null volume is passed on every call, so no water volume is cached between
            // samples.
            WaterVolume volume = null;
            return Floating.GetWaterLevel(worldPosition, ref volume);
        }
    }
}
