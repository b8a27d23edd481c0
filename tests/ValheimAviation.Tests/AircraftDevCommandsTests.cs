/*
 * Drives the aviation console commands through a hosted game session and checks both the printed
 * output and the live aircraft the commands leave behind. Each test starts a HostSession, feeds it
 * command strings in order, and reads back the text the commands print. The aircraft themselves
 * are read through the controller's static live list, which every test shares. That list and the
 * config overrides are static, so the Boot collection keeps these tests from running in parallel
 * with others in it. Every override set here is cleared in a finally block.
 */
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace ValheimAviation.Tests
{
    /// <summary>The dev commands: aviation_spawn, aviation_status, aviation_fuel_give, aviation_repair, aviation_remove.</summary>
    [Collection("Boot")]
    public class AircraftDevCommandsTests
    {
        /// <summary>
        /// Takes a fresh array from the live list at each access, so indexing and Single see only
        /// the aircraft present at that moment; a stored copy, as in the remove test, keeps the
        /// earlier set for comparison.
        /// </summary>
        private static AviationController[] Aircraft => AviationController.LiveInstances.ToArray();

        [Fact]
        public void SpawnPutsAnAircraftEightMetresAheadAndEachSettlesOnItsWheels()
        {
            using (HostSession session = HostSession.Start())
            {
                // devcommands must come first: without it every aviation command is refused as a
                // cheat, as the last test checks.
                string first = session.Run("devcommands", "aviation_spawn");
                // The one candidate tried lies at x 0, z 8, eight metres ahead of the starting
                // spot; the second spawn, made after moving to x 15, lands at x 15 and still z 8.
                Assert.Contains("AVIATION_SPAWN_DIAGNOSTIC: 1 candidate(s) tried - xz=0.0,8.0 groundFound=True", first);
                Assert.Contains("Spawned aviation test aircraft #1 at (0.00, 32.35, 8.00)", first);
                // A second one beside the first (spawned from the same spot it would stand on the first).
                Assert.Contains("Spawned aviation test aircraft #2 at (15.00, 32.35, 8.00)", session.Run("move 15 32 0", "aviation_spawn"));

                // Four seconds lets both aircraft drop onto their wheels; exactly two settle lines
                // show that each one reported reaching the resting state.
                string settled = session.Run("wait 4");
                Assert.Equal(2, Regex.Matches(settled, @"AVIATION_SPAWN_SETTLE: settled after .*supportState=resting").Count);
                foreach (AviationController aircraft in Aircraft)
                {
                    Assert.True(aircraft.IsGrounded());
                    // Half a metre either side of z 8 allows for the small slide while settling.
                    Assert.InRange(aircraft.transform.position.z, 7.5f, 8.5f);
                }
            }
        }

        [Fact]
        public void StatusPrintsALineForEachAircraftWithItsPositionSpeedSeatGroundAndThrottle()
        {
            using (HostSession session = HostSession.Start())
            {
                // The move puts the player at x 1, z 8.5, beside the first aircraft only, so the
                // seat taken is the first one's; status lines are then expected in the live list's
                // order.
                session.Run("devcommands", "aviation_spawn", "move 15 32 0", "aviation_spawn", "wait 4", "move 1 32 8.5", "interact Seat", "wait 1");
                string status = session.Run("aviation_status");
                // Groups: 1 the index, 2 to 4 the position, 5 the speed, 6 the seat, 7 grounded, 8
                // the throttle percentage.
                MatchCollection lines = Regex.Matches(status,
                    @"AVIATION_STATUS \[(\d)\] AviationConceptD\(Clone\): pos=\((\S+), (\S+), (\S+)\) sleeping=\w+ speed=(\S+)m/s .* seatOccupied=(\w+) grounded=(\w+) throttle=(\d+)%");
                Assert.Equal(2, lines.Count);
                for (int i = 0; i < 2; i++)
                {
                    GroupCollection g = lines[i].Groups;
                    Vector3 position = Aircraft[i].GetComponent<Rigidbody>().position;
                    Assert.Equal(i.ToString(), g[1].Value);
                    // Printed positions are compared with the rigid body, not the transform, to
                    // one decimal place.
                    Assert.Equal(position.x, float.Parse(g[2].Value), 1);
                    Assert.Equal(position.y, float.Parse(g[3].Value), 1);
                    Assert.Equal(position.z, float.Parse(g[4].Value), 1);
                    Assert.InRange(float.Parse(g[5].Value), 0f, 0.5f);
                    // Only index 0 had its seat taken; both aircraft must be grounded with the
                    // throttle at 0 percent.
                    Assert.Equal(i == 0 ? "True" : "False", g[6].Value);
                    Assert.Equal(("True", "0"), (g[7].Value, g[8].Value));
                }
            }
        }

        [Fact]
        public void FuelGivePutsFiveStrongSpiritsIntoTheInventory()
        {
            using (HostSession session = HostSession.Start())
            {
                // The five bottles are counted by display name; the inventory listing shows them
                // under a prefab name starting with AviationStrongSpirits.
                Assert.Contains("AVIATION_FUEL: granted 5x Strong Spirits", session.Run("devcommands", "aviation_fuel_give"));
                Assert.Equal(5, Player.m_localPlayer.GetInventory().CountItems("Strong Spirits"));
                Assert.Contains("INVENTORY: Strong Spirits x5 (AviationStrongSpirits", session.Run("inventory"));
            }
        }

        [Fact]
        public void RepairRestoresTheHealthOfTheAircraftInReach()
        {
            // Damage is forced on so that hits lower health; resetting to null in finally hands
            // the setting back to the config for later tests.
            AviationConfig.DebugDamageEnabledOverride = true;
            try
            {
                using (HostSession session = HostSession.Start())
                {
                    session.Run("devcommands", "aviation_spawn", "wait 2");
                    AviationController aircraft = Aircraft.Single();
                    // A 30-point hit leaves 70, so the repair below must report applied=30.0 and
                    // bring health back to MaxHealth.
                    HostSession.CreatureHit(aircraft, 30f);
                    Assert.Equal(70f, aircraft.Health);

                    string repaired = session.Run("aviation_repair");
                    // The player has not moved and the aircraft rests near z 8, hence a distance
                    // of 8.x metres, inside the 10 m reach.
                    Assert.Matches(@"AVIATION_REPAIR: repaired 'AviationConceptD\(Clone\)' \(8\.\dm away\)", repaired);
                    Assert.Contains("AVIATION_DAMAGE: aircraftRepaired - aviation_repair applied=30.0", repaired);
                    Assert.Equal(AviationConfig.MaxHealth, aircraft.Health);
                }
            }
            finally
            {
                AviationConfig.DebugDamageEnabledOverride = null;
            }
        }

        [Fact]
        public void RemoveTakesTheNewestAircraftAwayAndItsRecordWithIt()
        {
            using (HostSession session = HostSession.Start())
            {
                session.Run("devcommands", "aviation_spawn", "move 15 32 0", "aviation_spawn", "wait 1");
                // Kept before removal so the removed one (index 1, the newest) and the survivor
                // can still be named afterwards.
                AviationController[] both = Aircraft;
                string removed = session.Run("aviation_remove");
                // The record leaves the persistence file along with the object, and the result of
                // the write is reported.
                Assert.Contains($"AVIATION_PERSISTENCE: aircraft {both[1].PersistentId} removed from the sidecar (aviation_remove); write succeeded.", removed);
                Assert.Contains("Removed aviation test aircraft 'AviationConceptD(Clone)'. 1 remaining.", removed);

                // The short wait lets the removal take effect before status counts the aircraft.
                string status = session.Run("wait 0.1", "aviation_status");
                Assert.Single(Regex.Matches(status, @"AVIATION_STATUS \[\d\]"));
                Assert.Equal(new[] { both[0] }, Aircraft);
                // The in-memory session records now hold only the survivor's id.
                Assert.Equal(new[] { both[0].PersistentId }, AviationPersistenceRuntime.DebugSession.Records.Select(r => r.Id));
            }
        }

        [Fact]
        public void TheCommandsAreCheatsAndARepairOutOfReachOrARemoveWithNoneLeftDoesNothing()
        {
            AviationConfig.DebugDamageEnabledOverride = true;
            try
            {
                using (HostSession session = HostSession.Start())
                {
                    // Before devcommands, each command prints the cheat refusal; the two checks
                    // after it show that none of them spawned or gave anything.
                    foreach (string command in new[] { "aviation_spawn", "aviation_status", "aviation_fuel_give", "aviation_repair", "aviation_remove" })
                    {
                        Assert.Contains($"'{command}' is a cheat command - enable cheats with devcommands first", session.Run(command));
                    }
                    Assert.Empty(Aircraft);
                    Assert.Equal(0, Player.m_localPlayer.GetInventory().CountItems("Strong Spirits"));

                    session.Run("devcommands", "aviation_spawn", "wait 2");
                    AviationController aircraft = Aircraft.Single();
                    HostSession.CreatureHit(aircraft, 30f);
                    // Moving to z -3 puts the aircraft, resting near z 8, about 11 m away, past
                    // the 10 m reach, so the repair is refused and health stays at 70.
                    Assert.Contains("AVIATION_REPAIR: no spawned aircraft within 10m to repair.", session.Run("move 0 32 -3", "aviation_repair"));
                    Assert.Equal(70f, aircraft.Health);

                    // The first remove takes the only aircraft; the second then finds none, and
                    // status reports an empty list.
                    session.Run("aviation_remove", "wait 0.1");
                    Assert.Contains("No spawned aviation test aircraft to remove.", session.Run("aviation_remove"));
                    Assert.Contains("AVIATION_STATUS: no spawned aviation test aircraft.", session.Run("aviation_status"));
                }
            }
            finally
            {
                AviationConfig.DebugDamageEnabledOverride = null;
            }
        }
    }
}
