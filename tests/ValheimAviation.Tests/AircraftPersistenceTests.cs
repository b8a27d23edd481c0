/*
 * Checks that aircraft are written to a per-world JSON file and brought back when the host starts
 * again on that world. Tests drive a HostSession or a separate host process on a loader root. They
 * then read the file through a fresh AviationPersistenceSession opened on the same folder and
 * world uid, so assertions see what is on disk rather than the running plug-in's memory. Tests
 * spanning two starts make their own root with NewRoot and delete it in finally. Damage and fuel
 * overrides are set before starting and cleared afterwards.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace ValheimAviation.Tests
{
    /// <summary>
    /// Aircraft saved with the world (BepInEx/ValheimAviation/persistence/world-&lt;uid&gt;.json) and restored when
    /// the host starts again on the same world.
    /// </summary>
    [Collection("Boot")]
    public class AircraftPersistenceTests
    {
        /// <summary>
        /// The world uid the hosted session's file name carries; every session opened here must be
        /// given the same uid, or a different file would be read.
        /// </summary>
        private const string WorldUid = "1234567890";

        /// <summary>
        /// Folder and file below a loader root, ending in
        /// ValheimAviation/persistence/world-1234567890.json.
        /// </summary>
        private static string Folder(string root) => Path.Combine(root, "ValheimAviation", "persistence");

        private static string FileOf(string root) => Path.Combine(Folder(root), "world-" + WorldUid + ".json");

        // The file as the plug-in itself reads it back.
        private static AircraftRecord[] Saved(string root)
        {
            // Opens the file anew on every call, so each assertion reads the latest write.
            return new AviationPersistenceSession(Folder(root), WorldUid, AviationConfig.MaxHealth, AviationConfig.FuelCapacityUnits).Records.ToArray();
        }

        [Fact]
        public void AnAircraftIsSavedWhenRegisteredAtTheWorldSaveOnTheAutosaveAndWhenRemoved()
        {
            AviationConfig.DebugDamageEnabledOverride = true;
            try
            {
                using (HostSession session = HostSession.Start())
                {
                    string root = session.Boot.BepInExRoot;
                    // A spawn is saved at once, before it settles, so the record holds the spawn
                    // height of 32.35.
                    Assert.Contains("AVIATION_PERSISTENCE: saved (new aircraft) - 1 record(s).", session.Run("devcommands", "aviation_spawn"));
                    AviationController aircraft = AviationController.LiveInstances.Single();
                    AircraftRecord record = Assert.Single(Saved(root));
                    Assert.Equal(aircraft.PersistentId, record.Id);
                    Assert.Equal(32.35f, record.State.Y, 2);

                    // Settled, then saved with the world where it rests.
                    Assert.Contains("AVIATION_PERSISTENCE: saved (world save) - 1 record(s).", session.Run("wait 3", "save"));
                    // After settling, the world save writes where the rigid body now rests,
                    // matched to three decimals.
                    Assert.Equal(aircraft.GetComponent<Rigidbody>().position.y, Saved(root).Single().State.Y, 3);

                    HostSession.CreatureHit(aircraft, 30f);
                    // The 118-second wait runs past an autosave, which writes the 70 health left
                    // by the 30-point hit.
                    Assert.Contains("AVIATION_PERSISTENCE: saved (autosave) - 1 record(s).", session.Run("wait 118"));
                    Assert.Equal(70f, Saved(root).Single().State.Health);

                    session.Run("aviation_remove");
                    // Removal rewrites the file without the record, leaving no records.
                    Assert.Empty(Saved(root));
                }
            }
            finally
            {
                AviationConfig.DebugDamageEnabledOverride = null;
            }
        }

        // A built aircraft's record (its propeller style and receipt) is written with the plug-in's own format, as
        // building has its own test.
        [Fact]
        public void AfterARestartEachSavedAircraftStandsWhereItStoodWithItsStateEngineOffAndARemovedOneDoesNot()
        {
            // A root of its own, because the saved file must outlive the first session and be read
            // by the restarted host.
            string root = HostSession.NewRoot();
            AviationConfig.DebugDamageEnabledOverride = true;
            AviationConfig.DebugFuelEnabledOverride = true;
            try
            {
                string removedId;
                using (HostSession session = HostSession.Start(root))
                {
                    // The player moves beside the fuel tank and holds interact for four seconds
                    // with the given spirits, filling the tank before the hit and the engine
                    // start.
                    session.Run("devcommands", "aviation_spawn", "wait 2", "aviation_fuel_give", "move 1 32 6.6", "interact FuelTankInteractionPoint hold 4");
                    AviationController aircraft = AviationController.LiveInstances.Single();
                    HostSession.CreatureHit(aircraft, 30f);
                    aircraft.DebugStartEngine();
                    session.Run("move 15 32 0", "aviation_spawn", "wait 1");
                    // The newest aircraft is the one aviation_remove takes, so its id is kept to
                    // prove it never comes back.
                    removedId = AviationController.LiveInstances.Last().PersistentId;
                    session.Run("aviation_remove", "save");
                    // The engine is still running at the save, so the restore message showing it
                    // off comes from the restore itself.
                    Assert.Equal(AviationMath.EngineLifecycleState.Running, aircraft.EngineState);
                }
                // Only the kept aircraft is on disk, with 70 health; its fuel must lie between 2
                // and just under one item's worth, so some was burnt.
                AircraftRecord kept = Assert.Single(Saved(root));
                Assert.Equal(70f, kept.State.Health);
                // The bottle's fuel, less what the running engine burnt before the save.
                Assert.InRange(kept.State.FuelUnits, 2f, AviationConfig.FuelUnitsPerItem - 0.001f);

                const string builtId = "0123456789abcdef0123456789abcdef";
                // A receipt with two lines, which must come back unchanged after the restart.
                AviationReceiptLine[] receipt = { new AviationReceiptLine("AviationPropellerItem", 1, 3), new AviationReceiptLine("FineWood", 20, 0) };
                // A second record is written straight into the file: 15 m to the side, at full
                // health, with no fuel, style 3 and this receipt; both the update and the save
                // must succeed.
                AviationAircraftState built = kept.State;
                built.X += 15f;
                built.Health = AviationConfig.MaxHealth;
                built.FuelUnits = 0f;
                built.PropellerVariant = 3;
                built.Receipt = receipt;
                var file = new AviationPersistenceSession(Folder(root), WorldUid, AviationConfig.MaxHealth, AviationConfig.FuelCapacityUnits);
                Assert.True(file.UpdateRecordState(builtId, built) && file.Save());

                // RunProcess starts a new host program on the root; after the wait, the player
                // looks at the engine so the hover text shows whether it is off.
                string output = HostSession.RunProcess(root, "wait 3", "devcommands", "aviation_status", "move 1 32 5", "look EngineInteractionPoint", "wait 0.1", "save");
                Vector3 at = new Vector3(kept.State.X, kept.State.Y, kept.State.Z);
                // The kept aircraft must come back at its saved coordinates with its health and
                // its fuel to two places, and with the engine off.
                Assert.Contains($"AVIATION_PERSISTENCE: restored aircraft {kept.Id} at {at} (health 70, fuel {kept.State.FuelUnits:F2}, drowned=False, flooded 0.00); engine off.", output);
                Assert.Contains($"AVIATION_PERSISTENCE: restored aircraft {builtId} at ", output);
                Assert.DoesNotContain(removedId, output);
                // Both restored aircraft appear in status with the throttle at 0 percent, and the
                // removed id appears nowhere.
                Assert.Equal(2, Regex.Matches(output, @"AVIATION_STATUS \[\d\] .* throttle=0%").Count);
                // The hover offers Start engine, confirming the engine came back off.
                Assert.Matches(@"HUD hover: Aircraft engine \| \[.*\] Start engine", output);

                // Saved again from the restored aircraft: each kept what its record held.
                AircraftRecord[] again = Saved(root);
                Assert.Equal(2, again.Length);
                AviationAircraftState first = again.Single(r => r.Id == kept.Id).State;
                AviationAircraftState second = again.Single(r => r.Id == builtId).State;
                // The first aircraft keeps health 70, its fuel and style 0; the written one keeps
                // style 3 and its receipt.
                Assert.Equal((70f, kept.State.FuelUnits, 0), (first.Health, first.FuelUnits, first.PropellerVariant));
                Assert.Equal(3, second.PropellerVariant);
                Assert.Equal(receipt, second.Receipt);
            }
            finally
            {
                AviationConfig.DebugDamageEnabledOverride = null;
                AviationConfig.DebugFuelEnabledOverride = null;
                HostSession.DeleteRoot(root);
            }
        }

        [Fact]
        public void ACorruptFileIsKeptAsFoundAndNoAircraftIsSavedOverIt()
        {
            string root = HostSession.NewRoot();
            try
            {
                Directory.CreateDirectory(Folder(root));
                // Writes JSON that stops inside the aircraft array, so the file cannot be parsed.
                File.WriteAllText(FileOf(root), "{\"schemaVersion\": 1, \"worldUid\": \"" + WorldUid + "\", \"aircraft\": [");
                // Bytes captured to prove afterwards that the file was left untouched.
                byte[] before = File.ReadAllBytes(FileOf(root));
                using (HostSession session = HostSession.Start(root))
                {
                    // aviation_assembly prints the persistence state, including that a new
                    // aircraft would be refused.
                    string output = session.Run("devcommands", "aviation_assembly", "aviation_spawn", "wait 1", "save");
                    Assert.Contains("status=Corrupt (unparseable JSON", output);
                    Assert.Contains("it is left exactly as found and NOT overwritten", output);
                    Assert.Contains("Persistence: a new aircraft would be REFUSED - the aircraft file of this world is Corrupt", output);
                    // No save message appears, either for the spawn or for the world save.
                    Assert.DoesNotContain("AVIATION_PERSISTENCE: saved", output);
                }
                Assert.Equal(before, File.ReadAllBytes(FileOf(root)));
                // The folder holds only the original file, so nothing was written beside it
                // either.
                Assert.Equal(new[] { FileOf(root) }, Directory.GetFiles(Folder(root)));
            }
            finally
            {
                HostSession.DeleteRoot(root);
            }
        }

        [Fact]
        public void AWorldHoldingSixtyFourAircraftTakesNo65th()
        {
            string root = HostSession.NewRoot();
            try
            {
                // 64 aircraft parked far away, in zones not loaded.
                var file = new AviationPersistenceSession(Folder(root), WorldUid, AviationConfig.MaxHealth, AviationConfig.FuelCapacityUnits);
                // Fills the file to MaxRecords, 64; i.ToString("x32") gives 32 lowercase hex
                // digits, so i 10 becomes thirty-one zeros followed by "a".
                for (int i = 0; i < AviationPersistenceStore.MaxRecords; i++)
                {
                    // Aircraft 20 m apart from x 5000, each with Qw 1 and the other rotation parts
                    // left at zero, which is the identity rotation.
                    var state = new AviationAircraftState { X = 5000f + 20f * i, Y = 32f, Z = 5000f, Qw = 1f, Health = 100f };
                    Assert.True(file.UpdateRecordState(i.ToString("x32"), state));
                }
                // The save must succeed before the host starts on this root.
                Assert.True(file.Save());

                using (HostSession session = HostSession.Start(root))
                {
                    // The spawn still takes place; only its saving is refused.
                    string output = session.Run("devcommands", "aviation_assembly", "aviation_spawn");
                    Assert.Contains("records=64 restorable", output);
                    Assert.Contains("Persistence: a new aircraft would be REFUSED - this world already holds the most aircraft that can be saved (64)", output);
                    string id = AviationController.LiveInstances.Single().PersistentId;
                    // The warning names the live aircraft that cannot be saved.
                    Assert.Contains($"file is AT CAPACITY (64): 1 live aircraft are NOT saved and will be lost on reload: {id}.", output);
                    AircraftRecord[] saved = Saved(root);
                    Assert.Equal(64, saved.Length);
                    // The file still holds exactly the 64 records and not the new one.
                    Assert.DoesNotContain(saved, r => r.Id == id);
                }
            }
            finally
            {
                HostSession.DeleteRoot(root);
            }
        }
    }
}
