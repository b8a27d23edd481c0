/*
 * Boots a host session and checks what the world does to a spawned aircraft. The checks read log
 * lines, component state and live instances. The cases are floating and flooding on water, decay
 * of a sunken wreck and rain wear on a parked one, engine noise drawing a creature, propeller
 * strikes, wheel dust and prop wash, the unloaded-world hold, and the parked-tilt report. Damage
 * and noise are switched on through static config overrides. Each override is reset to null in a
 * finally block, so a failed assertion cannot leak the setting into later tests. Spawn and
 * CreatureNearARunningEngine share the console command sequences, and Spawn relies on exactly one
 * live aircraft.
 */
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace ValheimAviation.Tests
{
    /// <summary>
    /// What the world does to an aircraft: water, wreck decay and rain, engine noise drawing creatures,
    /// propeller strikes, ground dust, the world hold and the parked-tilt report. Settings that are off by
    /// default (damage, noise) are turned on through the config's own overrides and restored.
    /// </summary>
    [Collection("Boot")]
    public class WorldInteractionTests
    {
        // Standing beside the engine casing on the side of its interaction point.
        private static readonly string[] StartEngine = { "move 0.6 32 5", "look EngineInteractionPoint", "interact EngineInteractionPoint", "wait 4" };

        /// <summary>
        /// Runs the spawn with dev commands enabled and the optional follow-up commands in one
        /// batch. Single then fails unless exactly one aircraft is live.
        /// </summary>
        private static AviationController Spawn(HostSession session, params string[] after)
        {
            session.Run(new[] { "devcommands", "aviation_spawn", "wait 3" }.Concat(after).ToArray());
            return AviationController.LiveInstances.Single();
        }

        /// <summary>
        /// True only when at least one particle system has the name prefix and every such system
        /// has a positive rate and live particles. With no matching systems it returns false.
        /// </summary>
        private static bool Emitting(AviationController aircraft, string prefix)
        {
            ParticleSystem[] systems = aircraft.GetComponentsInChildren<ParticleSystem>().Where(p => p.name.StartsWith(prefix)).ToArray();
            return systems.Length > 0 && systems.All(p => p.emission.rateOverTime.constant > 0f && p.particleCount > 0);
        }

        [Fact]
        public void OnWaterItFloatsWithWakeSplashAndSoundThenFloodsAndTheDrownedEngineWillNotStart()
        {
            using (HostSession session = HostSession.Start())
            {
                AviationController aircraft = Spawn(session, "move 0 32 200");
                // Set down on the sea past the shore, moving forward and down.
                aircraft.transform.position = new Vector3(0f, 31.5f, 216f);
                // The downward and forward velocity makes it touch the water while moving, which
                // is the entry state checked next.
                aircraft.GetComponent<Rigidbody>().linearVelocity = new Vector3(0f, -2f, 4f);

                // Its wake and the skim sound start at the touch, the splash as it settles in.
                Assert.Contains("AVIATION_WATER_STATE: waterEntry", session.Run("wait 0.5"));
                Assert.Contains(aircraft.GetComponentsInChildren<ParticleSystem>(), p => p.transform.parent.name == "Wake" && p.particleCount > 0);
                Assert.Contains(aircraft.GetComponentsInChildren<AudioSource>(), a => a.transform.parent.name == "WaterSkimAudio" && a.clip.name == "sfx_ship_wake" && a.isPlaying);
                session.Run("wait 2.5");
                // The splash is searched for across the whole scene, not only among the aircraft's
                // children.
                Assert.Contains(Object.FindObjectsOfType<ParticleSystem>(), p => p.name == "vfx_WaterImpact_karve(Clone)");

                // Afloat: its sample points part under water, well above the sea floor.
                Vector3 afloat = aircraft.transform.position;
                // The immersion fraction between 0.3 and 0.7 means it floats partly submerged.
                // Being more than 1.5 m above the terrain height shows it is not resting on the
                // sea floor.
                Assert.InRange(aircraft.LastWaterImmersion01, 0.3f, 0.7f);
                Assert.True(afloat.y > GameWorld.TerrainHeightAt(afloat.x, afloat.z) + 1.5f, "resting at " + afloat);
                Assert.False(aircraft.IsEngineDrowned);

                // Flooding sinks it until the engine goes under.
                string sinking = session.Run("wait 20");
                Assert.Contains("AVIATION_WATER_STATE: engineShutdown - engine submerged", sinking);
                Assert.Contains("AVIATION_WATER_STATE: fullyFlooded", sinking);
                // Having dropped at least 0.2 m below its floating height confirms it sank.
                Assert.True(aircraft.transform.position.y < afloat.y - 0.2f);

                Vector3 point = aircraft.transform.Find("EngineInteractionPoint").position;
                // Stands 1 m to the side of and 0.8 m below the sunken interaction point.
                // Invariant formatting keeps a dot as the decimal separator whatever the machine
                // culture.
                string start = session.Run(System.FormattableString.Invariant($"move {point.x + 1f} {point.y - 0.8f} {point.z}"), "look EngineInteractionPoint",
                    "interact EngineInteractionPoint", "hover EngineInteractionPoint");
                Assert.Contains("AVIATION_ENGINE_INTERACT: [Casing] drowned - respawn required", start);
                Assert.Contains("HOVER: Aircraft engine | Flooded (respawn required)", start);
                // Trying to start a drowned engine leaves it Stopped.
                Assert.Equal(AviationMath.EngineLifecycleState.Stopped, aircraft.EngineState);
                // The whole session output is checked, so a recorder error at any point fails the
                // test.
                Assert.DoesNotContain("AVIATION_BLACKBOX_ERROR", session.Output);
            }
        }

        [Fact]
        public void ASubmergedWreckExpiresAfterGraceAndDecayWhileOneParkedInRainWearsOnlyToItsFloorAndLessUnderARoof()
        {
            AviationConfig.DebugDamageEnabledOverride = true;
            try
            {
                using (HostSession session = HostSession.Start())
                {
                    // One spawned facing the sea (it lands on the sea floor), one parked on the shore.
                    session.Run("devcommands", "move 0 32 240", "aviation_spawn", "move 0 32 180", "aviation_spawn");
                    // The aircraft spawned from z 240 faces the sea and ends further out, so z
                    // above 240 picks it. The other live aircraft is the parked one.
                    AviationController wreck = AviationController.LiveInstances.Single(a => a.transform.position.z > 240f);
                    AviationController parked = AviationController.LiveInstances.Single(a => a != wreck);
                    // A roof over the wing only.
                    Vector3 wing = parked.transform.position;
                    // Four floor pieces 5 m above the aircraft, spread from x -3 to 3, shade part
                    // of the airframe.
                    foreach (float x in new[] { -3f, -1f, 1f, 3f })
                    {
                        GameWorld.Spawn("wood_floor", new Vector3(x, wing.y + 5f, wing.z), Quaternion.identity);
                    }

                    // Rain is turned on and 35 s are waited so that both aircraft get a confirmed
                    // decay assessment.
                    string confirmed = session.Run("env Rain", "wait 35");
                    Assert.Contains($"AVIATION_DECAY: aircraft {wreck.PersistentId} CONFIRMED submerged", confirmed);
                    Match rain = Regex.Match(confirmed, $@"AVIATION_DECAY: aircraft {parked.PersistentId} CONFIRMED parked in rain - .*\(exposed share (\d\.\d\d),");
                    Assert.True(rain.Success, confirmed);
                    // The captured share has two decimals and is parsed invariantly. Being between
                    // 0.1 and 0.5 shows the roof shades part of the airframe.
                    Assert.InRange(float.Parse(rain.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture), 0.1f, 0.5f);

                    // Within the day of grace nothing is lost; half the decay time after it, half the health is
                    // gone. The roof keeps the parked one's rain exposure under its grace.
                    Assert.DoesNotContain("AVIATION_DAMAGE", session.Run("skiptime 1700", "wait 1"));
                    Assert.Contains("AVIATION_DAMAGE: aircraftDamaged - decay:submerged applied=", session.Run("skiptime 2800", "wait 1"));
                    // About half of the wreck's health is gone, matching half the decay time
                    // elapsed past the grace.
                    Assert.InRange(wreck.Health, 45f, 55f);
                    Assert.Equal(100f, parked.Health);

                    // 50000 s more takes the wreck to zero health. It is then destroyed and
                    // dropped from persistence, while rain finally wears the parked one.
                    string expired = session.Run("skiptime 50000", "wait 1");
                    Assert.Contains("AVIATION_DESTRUCTION: aircraft 'AviationConceptD(Clone)' destroyed at zero health (source=decay:submerged exposure)", expired);
                    Assert.Contains($"AVIATION_PERSISTENCE: aircraft {wreck.PersistentId} removed from the sidecar", expired);
                    Assert.Contains("AVIATION_DAMAGE: aircraftDamaged - weathering:rain", expired);
                    // Rain wear stops at its floor of 50 rather than destroying the parked
                    // aircraft.
                    Assert.Equal(50f, parked.Health);
                    Assert.Equal(new[] { parked }, AviationController.LiveInstances);
                }
            }
            finally
            {
                AviationConfig.DebugDamageEnabledOverride = null;
            }
        }

        // The engine started beside the aircraft; a creature put on its far side; the player off out of the
        // creature's own sight.
        private static string CreatureNearARunningEngine(HostSession session, string globalKey)
        {
            // The global key is set before the spawn, so it is in force while the engine is
            // running.
            session.Run("devcommands", "setkey " + globalKey, "aviation_spawn", "wait 3");
            session.Run(StartEngine);
            // The creature is spawned on the far side of the aircraft, then the player moves 25 m
            // the other way. The returned output covers the noise pulses logged during the 3 s
            // wait.
            return session.Run("move 0 32 18", "look 0 32 30", "spawn Greydwarf", "move 0 32 -25", "wait 3");
        }

        [Fact]
        public void ARunningEngineDrawsAHostileCreatureThatAttacksTheAircraftWhateverTheMapKey()
        {
            AviationConfig.DebugNoiseEnabledOverride = true;
            AviationConfig.DebugDamageEnabledOverride = true;
            try
            {
                using (HostSession session = HostSession.Start())
                {
                    string pulses = CreatureNearARunningEngine(session, "NoMap");
                    AviationController aircraft = AviationController.LiveInstances.Single();
                    MonsterAI creature = Object.FindObjectsOfType<MonsterAI>().Single();
                    // One creature was in range and eligible, and it reacted.
                    Assert.Matches(@"AVIATION_ENGINE_NOISE_PULSE: origin=\S+ radiusM=\S+ eligible=1 reacting=1", pulses);
                    Assert.True(creature.IsAlerted());
                    // The alerted creature is aimed at the aircraft's own noise target component,
                    // not at the player.
                    Assert.Same(aircraft.GetComponent<AviationNoiseStaticTarget>(), creature.GetStaticTarget());

                    // Within six more seconds the creature's hits show up as attack damage to the
                    // aircraft.
                    Assert.Contains("AVIATION_DAMAGE: aircraftDamaged - attack:EnemyHit", session.Run("wait 6"));
                }
            }
            finally
            {
                // Both overrides go back to null, meaning the config default applies again.
                AviationConfig.DebugNoiseEnabledOverride = null;
                AviationConfig.DebugDamageEnabledOverride = null;
            }
        }

        [Fact]
        public void WithPassiveMobsTheEngineNoiseMarksNoCreature()
        {
            AviationConfig.DebugNoiseEnabledOverride = true;
            try
            {
                using (HostSession session = HostSession.Start())
                {
                    // Under the PassiveMobs key no pulse reports an eligible creature, so the
                    // creature stays unalerted and has no target.
                    Assert.DoesNotContain("eligible=1", CreatureNearARunningEngine(session, "PassiveMobs"));
                    MonsterAI creature = Object.FindObjectsOfType<MonsterAI>().Single();
                    Assert.False(creature.IsAlerted());
                    Assert.Null(creature.GetStaticTarget());
                }
            }
            finally
            {
                AviationConfig.DebugNoiseEnabledOverride = null;
            }
        }

        [Fact]
        public void ASpinningPropellerCutsABushButATreeStallsItDamagesTheAircraftAndRefusesTheStart()
        {
            AviationConfig.DebugDamageEnabledOverride = true;
            try
            {
                using (HostSession session = HostSession.Start())
                {
                    // The engine is started in the same batch as the spawn, so the rotor is
                    // spinning before anything is placed.
                    AviationController aircraft = Spawn(session, StartEngine);
                    // A bush put in the lower half of the blade disc is struck until it breaks.
                    session.Run("move 0.8 32 4.5", "look 0.8 33 10", "spawn Bush01", "wait 2");
                    // The bush was struck and destroyed while the engine kept running. The
                    // airframe lost a small amount, under 10 health.
                    Assert.True(aircraft.DebugRotorStrikes > 0);
                    Assert.DoesNotContain(Object.FindObjectsOfType<Transform>(), t => t.name == "Bush01(Clone)");
                    Assert.Equal(AviationMath.EngineLifecycleState.Running, aircraft.EngineState);
                    // The health after the bush strikes is kept as the baseline for the tree
                    // damage.
                    float struck = aircraft.Health;
                    Assert.InRange(struck, 90f, 99.9f);

                    // A tree there stops the rotor and the engine and costs the airframe.
                    session.Run("look 0.8 33 10", "spawn Beech1", "wait 2");
                    // The tree counts one block, stops the engine, and costs between 5 and 15
                    // health from that baseline.
                    Assert.Equal(1, aircraft.DebugRotorBlocks);
                    Assert.Equal(AviationMath.EngineLifecycleState.Stopped, aircraft.EngineState);
                    Assert.InRange(aircraft.Health, struck - 15f, struck - 5f);

                    // With the tree still in the disc, a restart is refused with a message. The
                    // denial counter becomes 1 and the engine stays Stopped.
                    Assert.Contains("MESSAGE: Propeller is blocked - clear the obstruction before starting.", session.Run(StartEngine));
                    Assert.Equal(1, aircraft.DebugRotorStartDenials);
                    Assert.Equal(AviationMath.EngineLifecycleState.Stopped, aircraft.EngineState);
                }
            }
            finally
            {
                AviationConfig.DebugDamageEnabledOverride = null;
            }
        }

        [Fact]
        public void RollingWheelsRaiseDustAndTheOpenedThrottleBlowsPropWash()
        {
            using (HostSession session = HostSession.Start())
            {
                AviationController aircraft = Spawn(session, StartEngine);
                // The player takes the seat with the engine already running. No dust or wash is
                // emitted before throttle is applied.
                session.Run("move -1.5 32 9", "look Seat", "interact Seat", "wait 1");
                Assert.False(Emitting(aircraft, "GroundDust_"));
                Assert.False(Emitting(aircraft, "PropWash_"));

                // Holding LeftShift for 3 s logs the wash profile. The aircraft then moves faster
                // than 1 m/s, and both effects emit.
                Assert.Contains("AVIATION_GROUND_DUST: propeller wash profile", session.Run("key LeftShift down", "wait 3", "key LeftShift up"));
                Assert.True(aircraft.GetComponent<Rigidbody>().linearVelocity.magnitude > 1f);
                Assert.True(Emitting(aircraft, "GroundDust_"));
                Assert.True(Emitting(aircraft, "PropWash_"));
            }
        }

        [Fact]
        public void AnUnpilotedAircraftOutsideTheActiveAreaIsFrozenAndThawedOnceTheAreaIsBack()
        {
            using (HostSession session = HostSession.Start())
            {
                AviationController aircraft = Spawn(session);
                Rigidbody body = aircraft.GetComponent<Rigidbody>();
                Vector3 parked = body.position;

                // Three zones away: still loaded, no longer active.
                session.Run("move 0 32 -190", "wait 3");
                // Once held, the body is kinematic and has moved less than 1 mm from where it
                // parked.
                Assert.True(aircraft.IsHeldForUnloadedWorld);
                Assert.True(body.isKinematic);
                Assert.True((body.position - parked).magnitude < 0.001f);

                // Back: released only after the area has stayed back 1.5 s.
                session.Run("move 0 32 0", "wait 1");
                Assert.True(body.isKinematic);
                session.Run("wait 1");
                Assert.False(aircraft.IsHeldForUnloadedWorld);
                Assert.False(body.isKinematic);
            }
        }

        [Fact]
        public void AParkedAircraftThatTiltsIsReported()
        {
            using (HostSession session = HostSession.Start())
            {
                // Two more seconds let it settle, so no tilt has been reported before the push.
                AviationController aircraft = Spawn(session, "wait 2");
                Assert.DoesNotContain("AVIATION_PARKED_TILT", session.Output);

                // A heave under the right wing tip rolls it.
                aircraft.GetComponent<Rigidbody>().AddForceAtPosition(Vector3.up * 600f, aircraft.transform.TransformPoint(new Vector3(3.5f, 0.5f, 0f)), ForceMode.Impulse);
                // The report names this aircraft, counts it as event 1 of kind Roll, and gives the
                // roll change with one decimal.
                Assert.Matches($@"AVIATION_PARKED_TILT: aircraft={aircraft.PersistentId} event=1 kind=Roll dRoll=\d+\.\d", session.Run("wait 1"));
            }
        }
    }
}
