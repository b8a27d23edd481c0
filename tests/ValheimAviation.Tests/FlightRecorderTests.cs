/*
 * Checks the flight recorder end to end. One test flies a real host session and reads back the
 * single JSON-lines file written under the loader root; the other starts a separate host process
 * with a per-flight byte cap in its config file. Records parses each line with AviationJson and
 * fails on the first line that does not parse. Kind reduces a record to "type" or "type/kind", so
 * record sequences can be compared as short strings. The fuel and damage overrides are static, so
 * they are reset in finally blocks, and the separate process's temporary root is always deleted.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace ValheimAviation.Tests
{
    /// <summary>The flight recorder: one BepInEx/ValheimAviationBlackBox/flights/&lt;utc&gt;_&lt;id&gt;.jsonl file per flight.</summary>
    [Collection("Boot")]
    public class FlightRecorderTests
    {
        /// <summary>
        /// The directory of flight files under a given loader root; both tests expect exactly one
        /// file there.
        /// </summary>
        private static string Flights(string root) => Path.Combine(root, "ValheimAviationBlackBox", "flights");

        private static List<Dictionary<string, object>> Records(string file)
        {
            return File.ReadAllLines(file).Select(line =>
            {
                // The parse error is passed as the assertion message, so a bad line shows why it
                // failed.
                Assert.True(AviationJson.TryParse(line, out object record, out string error), error);
                // Each line must be a JSON object; the cast throws if a line holds any other JSON
                // value.
                return (Dictionary<string, object>)record;
            }).ToList();
        }

        private static string Kind(Dictionary<string, object> record)
        {
            // A record without a kind field gives just its type, such as "header" or "sample",
            // while an event with a kind gives a string such as "event/mount".
            return (string)record["type"] + (record.TryGetValue("kind", out object kind) ? "/" + kind : "");
        }

        // In the shallows beyond the shore: the aircraft stands on the sea floor in a metre of water.
        [Fact]
        public void AFlightIsRecordedFromTheStartToTheEndWhenThePilotLeaves()
        {
            // Both overrides are turned on so that refuelling and the creature hit can show up as
            // fuel and damage events; the finally block resets them.
            AviationConfig.DebugFuelEnabledOverride = true;
            AviationConfig.DebugDamageEnabledOverride = true;
            try
            {
                using (HostSession session = HostSession.Start())
                {
                    // Spawns in shallow water, gives a fuel item and holds interact on the tank
                    // for four seconds to pour it in.
                    session.Run("devcommands", "move 0 32 201", "aviation_spawn", "wait 3", "aviation_fuel_give",
                        "move 1 29.72 207.6", "wait 0.5", "interact FuelTankInteractionPoint hold 4");
                    AviationController aircraft = AviationController.LiveInstances.Single();
                    // Exactly one item's worth of fuel shows that the hold completed a single
                    // refuel.
                    Assert.Equal(AviationConfig.FuelUnitsPerItem, aircraft.FuelUnits);

                    session.Run("move 1 28.85 210.5", "interact Seat", "wait 1");
                    Assert.True(Player.m_localPlayer.IsAttached());
                    // A creature's hit, then a drop of a metre and a half onto the sea floor.
                    HostSession.CreatureHit(aircraft, 20f);
                    // Raising the aircraft one and a half metres makes it fall back, which
                    // produces the terrain collision and water entry checked below.
                    aircraft.transform.position += Vector3.up * 1.5f;
                    // After three seconds seated, X held for three seconds exits the seat, and
                    // leaving the seat ends the flight.
                    session.Run("wait 3", "key X down", "wait 3", "key X up", "wait 1");
                    Assert.False(Player.m_localPlayer.IsAttached());

                    string file = Assert.Single(Directory.GetFiles(Flights(session.Boot.BepInExRoot)));
                    // The file name is a compact UTC timestamp with fractional seconds, followed
                    // by an eight-digit hex id.
                    Assert.Matches(@"[\\/]\d{8}T\d{6}\.\d+Z_[0-9a-f]{8}\.jsonl$", file);
                    List<Dictionary<string, object>> records = Records(file);
                    string[] kinds = records.Select(Kind).ToArray();
                    // The file opens with the header and the mount event, and closes with an end
                    // record that gives the detach reason and no truncation.
                    Assert.Equal(new[] { "header", "event/mount" }, kinds.Take(2));
                    Assert.Equal("end", kinds.Last());
                    Assert.Equal("pilotDetached", records.Last()["reason"]);
                    Assert.Equal(false, records.Last()["truncated"]);
                    // The seated time must yield 30 to 60 regular samples, which bounds the sample
                    // rate from both sides.
                    Assert.InRange(kinds.Count(k => k == "sample"), 30, 60);
                    // At least one step record must list the forces applied.
                    Assert.Contains(records, r => Kind(r) == "step" && ((List<object>)r["forces"]).Count > 0);
                    Assert.Contains(records, r => Kind(r) == "event/collisionEnter" && (string)r["otherName"] == "Terrain");
                    Assert.Contains(records, r => Kind(r) == "event/fuelRefuelled" && (double)r["fuelUnits"] == AviationConfig.FuelUnitsPerItem);
                    Assert.Contains(records, r => Kind(r) == "event/aircraftDamaged" && (double)r["appliedDamage"] == 20d);
                    Assert.Contains("event/waterEntry", kinds);
                    Assert.Contains("water", kinds);
                    // The exit placement outcome is recorded as an event too.
                    Assert.Contains(records, r => Kind(r) == "event/exitAttempt" && (string)r["outcome"] == "clear");
                    // Standing in the water unpiloted, before and after, it records nothing and reports no recorder error.
                    Assert.DoesNotContain("AVIATION_BLACKBOX_ERROR", session.Output);
                }
            }
            finally
            {
                AviationConfig.DebugFuelEnabledOverride = null;
                AviationConfig.DebugDamageEnabledOverride = null;
            }
        }

        // The per-flight cap is a setting of the config file, read once a process: the host program is started on it.
        [Fact]
        public void AFlightOverItsByteCapStopsWithATruncationMarkerAndStillEnds()
        {
            // A fresh root for this run; the finally block deletes it whatever the outcome.
            string root = HostSession.NewRoot();
            try
            {
                Directory.CreateDirectory(Path.Combine(root, "config"));
                // A 60000-byte cap is small enough that a few seconds of seated recording exceed
                // it.
                File.WriteAllText(Path.Combine(root, "config", ValheimAviationPlugin.PluginGuid + ".cfg"), "[FlightRecorder]\nMaxBytesPerFlight = 60000\n");
                string output = HostSession.RunProcess(root, "devcommands", "aviation_spawn", "wait 2", "move 1 32 8.5", "interact Seat", "wait 3",
                    "key X down", "wait 3", "key X up");
                Assert.Contains("reached its per-flight byte budget - recording stopped for this flight (gameplay unaffected).", output);

                string file = Assert.Single(Directory.GetFiles(Flights(root)));
                List<Dictionary<string, object>> records = Records(file);
                Assert.Equal("header", Kind(records[0]));
                // The truncation event sits just before the end record. The end record is written
                // anyway, with truncated set to true and a positive drop count.
                Assert.Equal("event/truncated", Kind(records[records.Count - 2]));
                Dictionary<string, object> end = records.Last();
                Assert.Equal(("end", "pilotDetached", true), (Kind(end), end["reason"], end["truncated"]));
                Assert.True((double)end["droppedRecordCount"] > 0);
                // The file ends between 50000 and 60000 bytes, close to the cap, and stays within
                // the cap even with the closing records included.
                Assert.InRange(new FileInfo(file).Length, 50000, 60000);
            }
            finally
            {
                HostSession.DeleteRoot(root);
            }
        }
    }
}
