/*
 * Tests boarding, flying and leaving the aircraft by running scripted command lines through a host
 * session, then checking player attachment, camera distance and log lines. The shared Spawn,
 * StartEngine and Board sequences are reused by the engine tests too. RunWithConfig starts a
 * separate host process on a fresh root with a given config file, for settings that are read once
 * per process. The exit tests compare the hold-to-exit outcome on open ground with the outcome
 * when solid colliders box the hull in.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace ValheimAviation.Tests
{
    /// <summary>Boarding the aircraft, flying it and leaving it.</summary>
    [Collection("Boot")]
    public class FlightTests
    {
        // The aircraft is spawned 8 m ahead of the player and rests there tail-down; these spots are beside its
        // engine and beside its seat.
        internal static readonly string[] Spawn = { "devcommands", "aviation_spawn", "wait 3" };
        /// <summary>
        /// Stands beside the engine, looks at its interaction point and presses it, then waits
        /// three seconds for the start sequence to finish.
        /// </summary>
        internal static readonly string[] StartEngine = { "move 0 32 5", "look EngineInteractionPoint", "interact EngineInteractionPoint", "wait 3" };
        /// <summary>
        /// Walks beside the seat, looks at it and sits down, then waits half a second.
        /// </summary>
        internal static readonly string[] Board = { "move -1.5 32 9", "look Seat", "interact Seat", "wait 0.5" };

        [Fact]
        public void TheSeatSeatsThePilotWithTheAircraftCameraAndWalkingAndUseAreBlocked()
        {
            using (HostSession session = HostSession.Start())
            {
                session.Run(Spawn);
                AviationController aircraft = AviationController.LiveInstances.Single();
                Player player = Player.m_localPlayer;
                session.Run(Board);
                // The player's attach point is the aircraft's own Seat transform, and the camera's
                // maximum distance is raised to the aircraft setting.
                Assert.Same(aircraft.transform.Find("Seat"), player.GetAttachPoint());
                Assert.Equal(AviationConfig.CameraMaxDistanceMeters, GameCamera.instance.m_maxDistance);

                // Walking keys fly the aircraft instead, and E on the engine is not the pilot's to press.
                string output = session.Run("key W down", "key A down", "key Q down", "key RightControl down", "wait 3",
                    "key W up", "key A up", "key Q up", "key RightControl up", "interact EngineInteractionPoint", "wait 0.5");
                // The pilot is still seated and held exactly at the seat, with the camera distance
                // matching the aircraft setting to two places.
                Assert.True(player.IsAttached());
                Assert.Equal(aircraft.transform.Find("Seat").position, player.transform.position);
                // Traverse reads the camera's m_distance field by name through reflection.
                Assert.Equal(AviationConfig.CameraDistanceMeters, (float)Traverse.Create(GameCamera.instance).Field("m_distance").GetValue(), 2);
                // W gives pitch 1, A gives roll -1, Q gives rudder -1 and right control sets the
                // brake, all shown in one flight trace line.
                Assert.Matches("AVIATION_FLIGHT_TRACE .* pitchInput=1.00 rollInput=-1.00 rudderInput=-1.00 .* brake=True ", output);
                // An engine interact from the seat does nothing: no engine log line appears and
                // the engine stays Stopped.
                Assert.DoesNotContain("AVIATION_ENGINE", output);
                Assert.Equal(AviationMath.EngineLifecycleState.Stopped, aircraft.EngineState);
            }
        }

        // The pilot's readouts are a config setting, read once a process: the host program runs with it on.
        [Fact]
        public void FullThrottleAndPitchUpLiftTheAircraftOffAndClimbWithThePilotReadouts()
        {
            // Holds full throttle (left shift) and pitch input -1 (S) for fifteen seconds, then
            // reads status; after S is released, another five seconds must add more height.
            string output = RunWithConfig("[Development]\nShowPilotDiagnostics = true\n",
                Spawn.Concat(StartEngine).Concat(Board)
                    .Concat(new[] { "key LeftShift down", "key S down", "wait 15", "aviation_status", "key S up", "wait 5", "aviation_status" }).ToArray());

            Assert.Contains("HUD labels: Throttle 0%", output);
            Assert.Contains("HUD labels: Throttle 100%    Near stall - ease pitch input", output);
            // An early trace shows full throttle and pitch held at -1, with no support yet.
            Assert.Matches("AVIATION_FLIGHT_TRACE throttle=1.00 speed=[5-9].* support=0.00 pitchInput=-1.00 ", output);
            // Captures, from each of the first aircraft's status lines, the height and forward
            // distance of its position, the grounded flag and the throttle percentage.
            MatchCollection status = Regex.Matches(output, @"AVIATION_STATUS \[0\] .* pos=\([-\d.]+, ([\d.]+), ([\d.]+)\) .* grounded=(\w+) throttle=(\d+)%");
            Assert.Equal(2, status.Count);
            float height = float.Parse(status[0].Groups[1].Value), distance = float.Parse(status[0].Groups[2].Value);
            // After fifteen seconds the aircraft must be above 40 m and beyond 60 m forward,
            // airborne and still at full throttle.
            Assert.True(height > 40f && distance > 60f, status[0].Value);
            Assert.Equal("False", status[0].Groups[3].Value);
            Assert.Equal("100", status[0].Groups[4].Value);
            // The second status, five seconds after pitch is released, must be more than five
            // metres higher than the first.
            Assert.True(float.Parse(status[1].Groups[1].Value) > height + 5f, status[1].Value);
        }

        [Fact]
        public void HoldingExitSetsThePilotDownBesideTheAircraft()
        {
            using (HostSession session = HostSession.Start())
            {
                session.Run(Spawn.Concat(Board).ToArray());
                AviationController aircraft = AviationController.LiveInstances.Single();
                Player player = Player.m_localPlayer;

                string output = session.Run("key X down", "wait 0.5");
                // Half a second into the hold the exit label reads 50%, so the full hold takes one
                // second and the pilot is still seated.
                Assert.Contains("HUD labels:     Hold [X] to exit: 50%", output);
                Assert.True(player.IsAttached());
                // Another 0.6 s passes the one-second mark before the key is released.
                output = session.Run("wait 0.6", "key X up", "wait 2");

                // (AVIATION_EXIT_DIAGNOSTIC is rate-limited on a clock that restarts with each boot of this process.)
                Assert.Contains("AVIATION_EXIT_PLACEMENT clear", output);
                Assert.False(player.IsAttached());
                // Leaving restores the camera's maximum distance to 6.
                Assert.Equal(6f, GameCamera.instance.m_maxDistance);
                // On the ground, clear of the hull.
                Assert.Equal(32f, player.transform.position.y, 1);
                Vector3 feet = player.transform.position;
                // A capsule roughly the size of the player's body, placed at the feet, must touch
                // no collider of the aircraft, and the player must stay within 3 m of the seat.
                Assert.DoesNotContain(Physics.OverlapCapsule(feet + Vector3.up * 0.4f, feet + Vector3.up * 1.4f, 0.4f), c => c.transform.root == aircraft.transform);
                Assert.True(Vector3.Distance(player.transform.position, aircraft.transform.Find("Seat").position) < 3f);
            }
        }

        [Fact]
        public void AnObstructedExitKeepsThePilotSeated()
        {
            using (HostSession session = HostSession.Start())
            {
                session.Run(Spawn.Concat(Board).ToArray());
                AviationController aircraft = AviationController.LiveInstances.Single();
                // Rock on every side and overhead, a hand's breadth off the hull.
                Bounds hull = aircraft.GetComponentsInChildren<Collider>().Where(c => !c.isTrigger)
                    .Select(c => c.bounds).Aggregate((a, b) => { a.Encapsulate(b); return a; });
                // Places five slabs, one per side and one overhead. Each sits 1.7 m beyond the
                // hull's extent on its own axis and is 3 m thick along it; across the other two
                // axes it is the hull's size plus 8 m. For the left side, the size is (3, hull
                // height + 8, hull length + 8), which leaves no gaps at the edges.
                foreach (Vector3 side in new[] { Vector3.left, Vector3.right, Vector3.back, Vector3.forward, Vector3.up })
                {
                    BoxCollider rock = new GameObject("Rock").AddComponent<BoxCollider>();
                    rock.transform.position = hull.center + Vector3.Scale(side, hull.extents + Vector3.one * 1.7f);
                    rock.size = Vector3.Scale(Vector3.one - Abs(side), hull.size + Vector3.one * 8f) + Abs(side) * 3f;
                }

                // The 1.1 s hold passes the one-second exit time, so placement is attempted and
                // then refused.
                string output = session.Run("key X down", "wait 1.1", "key X up");

                Assert.Contains("MESSAGE: No room to exit: the nearby space is obstructed.", output);
                Assert.Contains("AVIATION_EXIT_PLACEMENT blocked", output);
                Assert.True(Player.m_localPlayer.IsAttached());
                // A refused exit keeps the aircraft's camera limit.
                Assert.Equal(AviationConfig.CameraMaxDistanceMeters, GameCamera.instance.m_maxDistance);
            }
        }

        /// <summary>
        /// Turns a signed side direction into a positive axis mask for the slab sizes.
        /// </summary>
        private static Vector3 Abs(Vector3 v)
        {
            return new Vector3(Mathf.Abs(v.x), Mathf.Abs(v.y), Mathf.Abs(v.z));
        }

        /// <summary>Runs the host program on a fresh loader root whose config file holds <paramref name="config"/>.</summary>
        internal static string RunWithConfig(string config, params string[] lines)
        {
            // A fresh root for each call, always deleted afterwards, so runs never see each
            // other's config or output.
            string root = HostSession.NewRoot();
            try
            {
                Directory.CreateDirectory(Path.Combine(root, "config"));
                File.WriteAllText(Path.Combine(root, "config", ValheimAviationPlugin.PluginGuid + ".cfg"), config);
                return HostSession.RunProcess(root, lines);
            }
            finally
            {
                HostSession.DeleteRoot(root);
            }
        }
    }
}
