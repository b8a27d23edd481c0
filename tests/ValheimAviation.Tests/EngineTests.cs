/*
 * Drives a booted host session through console-style command lines (spawn, move, look, interact,
 * wait) and checks the aircraft engine's lifecycle in two ways: by matching log lines in the
 * returned output, and by inspecting the aircraft's audio sources, exhaust particles and vibration
 * transform. Each test starts its own session in a using block, so the session is disposed even
 * when an assertion fails. Process-wide switches such as the fuel override are put back in a
 * finally block, because the tests share the "Boot" collection and later ones would otherwise
 * inherit the setting. Presentation turns expected flags and live scene state into the same text,
 * so one Assert.Equal compares all three effects and shows which one differs.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace ValheimAviation.Tests
{
    /// <summary>Starting and stopping the engine, its sound, smoke and shake, and its fuel.</summary>
    [Collection("Boot")]
    public class EngineTests
    {
        /// <summary>
        /// Reuses the shared four-step start sequence; Take(3) below drops its trailing
        /// three-second wait so a test can choose its own timing.
        /// </summary>
        private static readonly string[] StartEngine = FlightTests.StartEngine;

        [Fact]
        public void TheEngineStartsRunsAndStopsWithItsSoundSmokeAndShake()
        {
            using (HostSession session = HostSession.Start())
            {
                session.Run(FlightTests.Spawn);
                // Single() also asserts that the spawn produced exactly one live aircraft; a
                // second instance would make it throw.
                AviationController aircraft = AviationController.LiveInstances.Single();
                // A full tank, should fuel be on in this process.
                aircraft.DebugSetFuelUnits(AviationConfig.FuelCapacityUnits);
                // Before any interaction the engine must be fully quiet: no playing loop, no smoke
                // particles and no offset vibration part.
                Assert.Equal(Presentation(false, false, false), Presentation(aircraft));

                // Standing beside the engine and looking at its interaction point, one interact
                // begins the kickstart; half a second later the start is still under way.
                string output = session.Run("move 0 32 5", "look EngineInteractionPoint", "interact EngineInteractionPoint", "wait 0.5");
                Assert.Contains("AVIATION_ENGINE_STATE: engineStarting - manual kickstart", output);
                // During the start the one-shot (non-looping) source plays; Single() fails if the
                // engine audio holds more than one non-looping source.
                Assert.True(aircraft.transform.Find("EngineAudio").GetComponents<AudioSource>().Single(a => !a.loop).isPlaying);
                // Another 2.5 s brings the total to three seconds, the same wait the shared start
                // sequence uses, and by then the start has finished.
                output = session.Run("wait 2.5");
                Assert.Contains("AVIATION_ENGINE_STATE: engineRunning - start sequence complete, idling", output);
                // Once the engine runs, the same point's hover offers to stop it, so the next
                // interact shuts the engine down rather than restarting it.
                Assert.Contains("HUD hover: Aircraft engine | [<color=yellow><b>E</b></color>] Stop engine", output);
                Assert.Equal(Presentation(true, true, true), Presentation(aircraft));

                // Four seconds cover both the shutdown and the coast-down, so the stopping and
                // stopped log lines both appear in one output.
                output = session.Run("interact EngineInteractionPoint", "wait 4");
                Assert.Contains("AVIATION_ENGINE_STATE: engineStopping - manual shutdown", output);
                Assert.Contains("AVIATION_ENGINE_STATE: engineStopped - coasted to a stop", output);
                Assert.Equal(AviationMath.EngineLifecycleState.Stopped, aircraft.EngineState);
                Assert.Equal(Presentation(false, false, false), Presentation(aircraft));
            }
        }

        [Fact]
        public void FuelBurnsWhileTheEngineRunsAndAnEmptyTankStopsItAndRefusesTheStart()
        {
            using (HostSession session = HostSession.Start())
            {
                // Fuel is switched on for this test only; the finally block resets the override so
                // other tests in the collection are unaffected.
                AviationConfig.DebugFuelEnabledOverride = true;
                try
                {
                    session.Run(FlightTests.Spawn);
                    AviationController aircraft = AviationController.LiveInstances.Single();
                    // With fuel on and nothing in the tank, the start attempt is refused with a
                    // message and the engine never leaves Stopped.
                    string output = session.Run(StartEngine.Take(3).ToArray());
                    Assert.Contains("MESSAGE: Fuel tank empty - refuel at the tank behind the seat.", output);
                    Assert.Equal(AviationMath.EngineLifecycleState.Stopped, aircraft.EngineState);

                    // A few seconds of fuel at idle.
                    aircraft.DebugSetFuelUnits(0.05f);
                    // Half a second settles the refused attempt before a new start. Three seconds
                    // later the engine runs and has burnt some but not all of the 0.05 units,
                    // which the 0.001 to 0.04 range checks.
                    output = session.Run("wait 0.5", "interact EngineInteractionPoint", "wait 3");
                    Assert.Contains("engineRunning", output);
                    Assert.InRange(aircraft.FuelUnits, 0.001f, 0.04f);
                    // Five more seconds at idle use up the remainder, so the depletion shutdown is
                    // logged and fuel reads exactly zero, not a negative amount.
                    output = session.Run("wait 5");
                    Assert.Contains("AVIATION_ENGINE_STATE: engineFuelDepleted - fuel tank empty - shutdown", output);
                    Assert.Equal(0f, aircraft.FuelUnits);
                    Assert.Equal(AviationMath.EngineLifecycleState.Stopped, aircraft.EngineState);

                    // Once the propeller has coasted to rest, a start is refused again.
                    output = session.Run("wait 6", "interact EngineInteractionPoint", "wait 1");
                    Assert.Contains("MESSAGE: Fuel tank empty - refuel at the tank behind the seat.", output);
                    Assert.Equal(AviationMath.EngineLifecycleState.Stopped, aircraft.EngineState);
                }
                finally
                {
                    // Restores the default null in every case, including a failed assertion,
                    // because the override is static and outlives this session.
                    AviationConfig.DebugFuelEnabledOverride = null;
                }
            }
        }

        // An aircraft with an ignition switch that is off: the hand crank swings the propeller half a turn, with its
        // failed-crank sound, and the engine does not start until the switch is on.
        [Fact]
        public void WithTheIgnitionOffTheCrankTurnsThePropellerButTheStartFails()
        {
            using (HostSession session = HostSession.Start())
            {
                session.Run(FlightTests.Spawn);
                AviationController aircraft = AviationController.LiveInstances.Single();
                aircraft.DebugSetFuelUnits(AviationConfig.FuelCapacityUnits);
                // Fits this aircraft with an ignition switch and turns it off, so the start point
                // cranks the propeller instead of starting the engine.
                aircraft.DebugSetIgnitionSwitchPresent(true);
                aircraft.DebugSetIgnition(false);
                Transform propeller = aircraft.transform.Find("Propeller_Assembly_Root");
                // Stores the propeller's rest rotation so the swing can be measured as an angle
                // from it.
                Quaternion rest = propeller.localRotation;

                // The three start steps plus half a second, so the failed-crank sound is checked
                // while its stroke is still going.
                string output = session.Run(StartEngine.Take(3).Concat(new[] { "wait 0.5" }).ToArray());
                Assert.Contains("AVIATION_ENGINE_INTERACT: [Casing] ignition off - crank attempt failed", output);
                Assert.True(aircraft.transform.Find("EngineAudio/EngineCrankFailAudio").GetComponent<AudioSource>().isPlaying);
                session.Run("wait 1");
                // A further second later the stroke has ended at half a turn: Quaternion.Angle
                // gives 180 degrees to one decimal place, and the engine is still Stopped.
                Assert.Equal(180f, Quaternion.Angle(rest, propeller.localRotation), 1);
                Assert.Equal(AviationMath.EngineLifecycleState.Stopped, aircraft.EngineState);

                aircraft.DebugSetIgnition(true);
                // With ignition on, the same interaction point now starts the engine normally.
                output = session.Run("interact EngineInteractionPoint", "wait 3");
                Assert.Contains("engineRunning", output);
            }
        }

        // The preview aircraft comes from a config setting, read once a process: the host program runs with it on.
        // Ignition off, a start at the hub swings the propeller round (its hover says so a moment later) and fails;
        // ignition on, it starts; ignition off again, it stops.
        [Fact]
        public void ThePreviewAircraftStartsAtItsPropellerHubAndItsIgnitionSwitchCutsIt()
        {
            // Runs a separate host process with the preview config, because the setting is read
            // once per process; the five interactions alternate between the cut-off switch and the
            // propeller hub.
            string output = FlightTests.RunWithConfig("[Preview]\nNativeMaterialPreview = true\n",
                FlightTests.Spawn.Concat(new[]
                {
                    "move 1 32 9", "look EngineStopSwitchPoint", "interact EngineStopSwitchPoint", "wait 1",
                    "move 0 32 4.5", "look EngineStartHubPoint", "interact EngineStartHubPoint", "wait 0.1", "wait 2",
                    "move 1 32 9", "look EngineStopSwitchPoint", "interact EngineStopSwitchPoint", "wait 1",
                    "move 0 32 4.5", "look EngineStartHubPoint", "interact EngineStartHubPoint", "wait 3",
                    "move 1 32 9", "look EngineStopSwitchPoint", "interact EngineStopSwitchPoint", "wait 4",
                }).ToArray());

            Assert.Contains("cut-off lever 'Wing_CabaneStopLever' animates between its two authored poses (50.0 degrees apart", output);
            // The preview aircraft has no engine casing point at all; starting goes through the
            // hub instead.
            Assert.DoesNotContain("EngineInteractionPoint", output);
            // Splitting on the text before each interact command gives slice 0 for everything
            // before the first, then slices 1 to 5 for the five interactions in order.
            string[] steps = output.Split("> interact ");
            Assert.Contains("[CutOffSwitch] ignition off", steps[1]);
            Assert.Contains("[PropellerHub] ignition off - crank attempt failed", steps[2]);
            // During the failed crank, the hub's hover reports the propeller still turning, and no
            // engine state line appears, so the failure never entered the lifecycle.
            Assert.Contains("HUD hover: Propeller hub | <color=#ffaa33>Propeller still turning</color>", steps[2]);
            Assert.DoesNotContain("AVIATION_ENGINE_STATE", steps[2]);
            Assert.Contains("[CutOffSwitch] ignition on", steps[3]);
            Assert.Contains("AVIATION_ENGINE_STATE: engineRunning", steps[4]);
            // Switching ignition off while running stops the engine, and the shutdown reason names
            // the switch rather than a manual stop.
            Assert.Contains("AVIATION_ENGINE_STATE: engineStopping - ignition switched off", steps[5]);
            Assert.Contains("AVIATION_ENGINE_STATE: engineStopped", steps[5]);
        }

        /// <summary>
        /// Builds from expected flags the same text that the aircraft overload builds from the
        /// scene, so the two can be compared with one Assert.Equal.
        /// </summary>
        private static string Presentation(bool sound, bool smoke, bool shake)
        {
            return "sound " + sound + ", smoke " + smoke + ", shake " + shake;
        }

        // What the player hears and sees of the engine: a loop playing, exhaust particles, the engine parts offset.
        private static string Presentation(AviationController aircraft)
        {
            // Only a looping source that is playing at non-zero volume counts as engine sound; a
            // muted or one-shot source does not.
            bool sound = aircraft.transform.Find("EngineAudio").GetComponents<AudioSource>().Any(a => a.loop && a.isPlaying && a.volume > 0f);
            bool smoke = aircraft.transform.Find("EngineExhaust").GetComponent<ParticleSystem>().particleCount > 0;
            // The vibration part counts as shaking only when it is displaced from zero local
            // position; a part exactly at rest reads as no shake.
            bool shake = aircraft.GetComponentsInChildren<Transform>().Any(t => t.name == "EngineVibrationVisual" && t.localPosition != Vector3.zero);
            return Presentation(sound, smoke, shake);
        }
    }
}
