/*
 * Exercises the per-world aircraft sidecar store, using a fresh temp folder for each test.
 * AviationPersistenceSession loads the file when it is constructed, holds aircraft records and
 * pending salvage, and writes the file on Save or when salvage begins. The tests cover a
 * write-and-reload round trip and unreadable records or unknown keys being written back unchanged.
 * They also check that a foreign or unreadable file blocks every write, that receipts, ids and
 * states are validated, and that the JSON codec reads and writes exactly. Of the two floats passed
 * to each session and validation call, the first is the health cap, as the clamping case shows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ValheimAviation;
using Xunit;

namespace ValheimAviation.Tests
{
    /// <summary>
    /// The sidecar's store and format rules, on a temp folder. The class joins the Boot collection only
    /// because the store's static test seams (DebugFailWrite, DebugBeforeReplaceHook) are shared with the
    /// booted tests.
    /// </summary>
    [Collection("Boot")]
    public class PersistenceFormatTests
    {
        /// <summary>
        /// Valid ids are 32 lower-case hex characters, as the id checks below show.
        /// </summary>
        private const string World = "w1";
        private const string IdA = "0123456789abcdef0123456789abcdef";
        private const string IdB = "fedcba9876543210fedcba9876543210";

        /// <summary>
        /// Every field is set away from its default, including a receipt and decay history, so a
        /// round trip that dropped any field would fail the equality check.
        /// </summary>
        private static AviationAircraftState State() => new AviationAircraftState
        {
            X = 1.5f, Y = 30.1f, Z = -7f, Qx = 0f, Qy = 0.7071068f, Qz = 0f, Qw = 0.7071068f,
            Health = 80.3f, FuelUnits = 0.1f, FloodedFraction01 = 0.25f, EngineDrowned = true, IgnitionOff = true,
            PropellerVariant = 3,
            Receipt = new[] { new AviationReceiptLine("FineWood", 20, 0), new AviationReceiptLine("AviationPropellerItem", 1, 3) },
            Decay = new WreckDecayState
            {
                ExposureSeconds = 120.5, DamageApplied = 3, AssessedAt = 5000, HasAssessment = true, Eligible = true,
                RainExposureSeconds = 40, RainDamageApplied = 1,
            },
        };

        /// <summary>
        /// Returns a unique folder that is not created here; the first test relies on the session
        /// creating it when it writes.
        /// </summary>
        private static string NewDir() => Path.Combine(Path.GetTempPath(), "aviation-store-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Fails the test with the codec's own error text if parsing fails; the result is cast to
        /// an object because every file root here is one.
        /// </summary>
        private static Dictionary<string, object> Parse(string text)
        {
            Assert.True(AviationJson.TryParse(text, out object root, out string error), error);
            return (Dictionary<string, object>)root;
        }

        [Fact]
        public void ARecordAndItsSalvageSurviveTheFileRoundTrip()
        {
            string dir = NewDir();
            try
            {
                // The folder does not exist yet, so the load reports Missing and the session
                // starts empty.
                var first = new AviationPersistenceSession(dir, World, 100f, 50f);
                Assert.Equal(LoadStatus.Missing, first.Loaded.Status);
                Assert.True(first.UpdateRecordState(IdA, State()));
                var salvage = new[] { new AviationReceiptLine("Iron", 20, 0) };
                // Persisted means the salvage reached the file, which the second session proves by
                // reading it back.
                Assert.Equal(AviationPersistenceSession.SalvageBegin.Persisted, first.BeginSalvage(IdB, salvage, 4f, 5f, 6f, out _));

                var second = new AviationPersistenceSession(dir, World, 100f, 50f);
                Assert.Equal(LoadStatus.Ok, second.Loaded.Status);
                AircraftRecord record = Assert.Single(second.Records);
                Assert.Equal(RecordStatus.Valid, record.Status);
                Assert.Null(record.DecayNote);
                AviationAircraftState expected = State(), actual = record.State;
                // Receipts are compared line by line first. They are then set to null on both
                // states, so the whole-state comparison checks the remaining fields.
                Assert.Equal(expected.Receipt, actual.Receipt);
                expected.Receipt = actual.Receipt = null;
                Assert.Equal(expected, actual);
                SalvageEntry entry = Assert.Single(second.Salvage);
                Assert.Equal((IdB, 4f, 5f, 6f, true), (entry.Id, entry.X, entry.Y, entry.Z, entry.Persisted));
                Assert.Equal(salvage, entry.Receipt);
            }
            finally
            {
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void RecordsThatDoNotLoadAndUnknownKeysAreWrittenBackAsFound()
        {
            string dir = NewDir();
            Directory.CreateDirectory(dir);
            try
            {
                // Builds a file by hand from one valid node. It adds an upper-case copy of IdA, a
                // copy with IdB and no health, and a copy whose decay node is a string. It also
                // adds a bare string, an unknown top-level key and a salvage entry with an empty
                // receipt.
                var good = (Dictionary<string, object>)AviationRecordFormat.ToNode(AviationRecordFormat.NewRecord(IdA, State()));
                var noHealth = new Dictionary<string, object>(good) { ["id"] = IdB };
                noHealth.Remove("health");
                var badDecay = new Dictionary<string, object>(good) { ["decay"] = "rotten" };
                var root = new Dictionary<string, object>
                {
                    ["schemaVersion"] = 1d, ["worldUid"] = World, ["futureKey"] = new List<object> { "kept" },
                    ["aircraft"] = new List<object>
                    {
                        good,
                        new Dictionary<string, object> { ["id"] = IdA.ToUpperInvariant(), ["x"] = 1d },
                        noHealth,
                        badDecay,
                        "not a record",
                    },
                    ["pendingSalvage"] = new List<object> { new Dictionary<string, object> { ["id"] = IdB, ["receipt"] = new List<object>() } },
                };
                File.WriteAllText(AviationPersistenceStore.PathFor(dir, World), AviationJson.Write(root));

                var session = new AviationPersistenceSession(dir, World, 100f, 50f);
                Assert.Equal(LoadStatus.Ok, session.Loaded.Status);
                // Only the first record loads. badDecay would load on its own, as shown at the
                // end, but it reuses IdA and is refused as a duplicate.
                Assert.Equal(new[] { RecordStatus.Valid, RecordStatus.Invalid, RecordStatus.Invalid, RecordStatus.Invalid, RecordStatus.Invalid },
                    session.Records.Select(r => r.Status));
                Assert.Equal("missing or malformed 'health'", session.Records[2].StatusReason);
                Assert.Equal("duplicate id in file", session.Records[3].StatusReason);
                // The salvage entry with an empty receipt is left out of the session's list, yet
                // it is still written back below.
                Assert.Empty(session.Salvage);
                // noHealth holds IdB; an invalid record is kept as found, so the update returns
                // false.
                Assert.False(session.UpdateRecordState(IdB, State()), "a quarantined record is never updated");

                // Save works because the file itself was readable. Every invalid node is then
                // written back exactly as read, compared through the writer so number and key
                // formatting match.
                Assert.True(session.Save());
                var saved = Parse(File.ReadAllText(AviationPersistenceStore.PathFor(dir, World)));
                var written = (List<object>)saved["aircraft"];
                var read = (List<object>)root["aircraft"];
                // Starts at 1 because the valid record is rewritten from its parsed state rather
                // than copied.
                for (int i = 1; i < read.Count; i++)
                {
                    Assert.Equal(AviationJson.Write(new Dictionary<string, object> { ["n"] = read[i] }),
                        AviationJson.Write(new Dictionary<string, object> { ["n"] = written[i] }));
                }
                Assert.Equal(new List<object> { "kept" }, saved["futureKey"]);
                Assert.Equal(root["pendingSalvage"], saved["pendingSalvage"]);

                // A record whose decay node alone is unreadable still loads, with its decay history reset.
                AircraftRecord decayReset = AviationRecordFormat.ParseRecord(badDecay, 100f, 50f);
                Assert.Equal(RecordStatus.Valid, decayReset.Status);
                Assert.NotNull(decayReset.DecayNote);
                Assert.Equal(default(WreckDecayState), decayReset.State.Decay);
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void AForeignOrUnreadableFileIsKeptAsFoundAndBlocksSaving()
        {
            // Each case must block saving. The cases are a non-object root, a fractional schema
            // version, a higher schema version, another world's id, 65 records, a salvage field
            // that is not a list, and a file padded past MaxFileBytes.
            var cases = new (string text, LoadStatus status)[]
            {
                ("[]", LoadStatus.Corrupt),
                ("{\"schemaVersion\": 1.5, \"worldUid\": \"w1\", \"aircraft\": []}", LoadStatus.Corrupt),
                ("{\"schemaVersion\": 2, \"worldUid\": \"w1\", \"aircraft\": []}", LoadStatus.UnsupportedSchema),
                ("{\"schemaVersion\": 1, \"worldUid\": \"other\", \"aircraft\": []}", LoadStatus.WorldMismatch),
                ("{\"schemaVersion\": 1, \"worldUid\": \"w1\", \"aircraft\": [" + string.Join(",", Enumerable.Repeat("{}", 65)) + "]}", LoadStatus.TooLarge),
                ("{\"schemaVersion\": 1, \"worldUid\": \"w1\", \"aircraft\": [], \"pendingSalvage\": {}}", LoadStatus.Corrupt),
                ("{}" + new string(' ', AviationPersistenceStore.MaxFileBytes), LoadStatus.TooLarge),
            };
            foreach (var (text, status) in cases)
            {
                string dir = NewDir();
                Directory.CreateDirectory(dir);
                try
                {
                    string path = AviationPersistenceStore.PathFor(dir, World);
                    File.WriteAllText(path, text);
                    byte[] before = File.ReadAllBytes(path);
                    // The live capture provider offers a state to write, so a refusal can only
                    // come from the load status.
                    var session = new AviationPersistenceSession(dir, World, 100f, 50f)
                    {
                        LiveCaptureProvider = () => new[] { new KeyValuePair<string, AviationAircraftState?>(IdA, State()) },
                    };
                    Assert.Equal(status, session.Loaded.Status);
                    // SaveBlocked is set, Save returns false and salvage is Held instead of
                    // Persisted. Afterwards the file's bytes are unchanged, and no other file is
                    // left in the folder.
                    Assert.True(session.SaveBlocked, status.ToString());
                    Assert.False(session.Save());
                    Assert.Equal(AviationPersistenceSession.SalvageBegin.Held,
                        session.BeginSalvage(IdB, new[] { new AviationReceiptLine("Iron", 1, 0) }, 0f, 0f, 0f, out _));
                    Assert.Equal(before, File.ReadAllBytes(path));
                    Assert.Equal(new[] { path }, Directory.GetFiles(dir));
                }
                finally
                {
                    Directory.Delete(dir, true);
                }
            }
        }

        [Fact]
        public void ReceiptsAndStatesAreCheckedBeforeTheyAreKept()
        {
            Assert.True(AviationReceipt.IsValid(new AviationReceiptLine[0], out _));
            Assert.False(AviationReceipt.IsValid(null, out _));
            foreach (var bad in new[] { new AviationReceiptLine(null, 1, 0), new AviationReceiptLine("", 1, 0),
                         new AviationReceiptLine("Iron", 0, 0), new AviationReceiptLine("Iron", 1, -1) })
            {
                Assert.False(AviationReceipt.IsValid(new[] { new AviationReceiptLine("Tin", 1, 0), bad }, out string why));
                Assert.StartsWith("receipt line 1", why);
            }
            // HasContent is true only when some line has both a name and a positive amount.
            Assert.False(AviationReceipt.HasContent(null));
            Assert.False(AviationReceipt.HasContent(new[] { new AviationReceiptLine("Iron", 0, 0), new AviationReceiptLine(null, 5, 0) }));
            Assert.True(AviationReceipt.HasContent(new[] { new AviationReceiptLine("Iron", 0, 0), new AviationReceiptLine("Tin", 1, 0) }));

            Assert.True(AviationRecordFormat.IsValidId(IdA));
            // Upper-case ids, 31-character ids and ids with a non-hex character are refused.
            foreach (string id in new[] { null, "", IdA.ToUpperInvariant(), IdA.Substring(1), IdA.Substring(1) + "g" })
            {
                Assert.False(AviationRecordFormat.IsValidId(id), id);
            }

            // Each edit breaks one rule, and the reason text is checked exactly; a bad receipt
            // line is reported with its index, name and amount.
            var refused = new (Func<AviationAircraftState, AviationAircraftState> edit, string why)[]
            {
                (s => { s.Y = float.NaN; return s; }, "non-finite position"),
                (s => { s.Qw = float.PositiveInfinity; return s; }, "non-finite rotation"),
                (s => { s.Qx = s.Qy = s.Qz = s.Qw = 0f; return s; }, "zero-length rotation"),
                (s => { s.FuelUnits = float.NaN; return s; }, "non-finite health, fuel or flooding"),
                (s => { s.Receipt = new[] { new AviationReceiptLine("Iron", -2, 0) }; return s; }, "receipt line 0 (Iron) has amount -2"),
            };
            foreach (var (edit, reason) in refused)
            {
                AviationAircraftState s = edit(State());
                Assert.False(AviationRecordFormat.TryValidateState(ref s, 100f, 50f, out string why));
                Assert.Equal(reason, why);
            }
            // Out-of-range values are clamped, not refused: health 500 becomes 100, fuel -3
            // becomes 0, flooding 2 becomes 1, and PartialEligible is cleared.
            AviationAircraftState clamped = State();
            clamped.Health = 500f;
            clamped.FuelUnits = -3f;
            clamped.FloodedFraction01 = 2f;
            clamped.Decay.PartialEligible = true;
            Assert.True(AviationRecordFormat.TryValidateState(ref clamped, 100f, 50f, out _));
            Assert.Equal((100f, 0f, 1f, false), (clamped.Health, clamped.FuelUnits, clamped.FloodedFraction01, clamped.Decay.PartialEligible));
            // Health 0 passes validation, yet the session refuses to store such a state below.
            AviationAircraftState dead = State();
            dead.Health = 0f;
            Assert.True(AviationRecordFormat.TryValidateState(ref dead, 100f, 50f, out _));

            // Salvage is refused outright (the aircraft untouched) without a usable receipt.
            string dir = NewDir();
            try
            {
                var session = new AviationPersistenceSession(dir, World, 100f, 50f);
                Assert.True(session.UpdateRecordState(IdA, State()));
                Assert.False(session.UpdateRecordState(IdB, dead), "a dead state is never stored");
                // The receipt's only line has amount 0 and so has no content; salvage is Refused,
                // and IdA stays a live record.
                Assert.Equal(AviationPersistenceSession.SalvageBegin.Refused,
                    session.BeginSalvage(IdA, new[] { new AviationReceiptLine("Iron", 0, 0) }, 0f, 0f, 0f, out _));
                Assert.Single(session.Records);
                Assert.False(session.IsRemoved(IdA));
            }
            finally
            {
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void TheJsonCodecReadsBackWhatItWritesAndRefusesWhatHasNoSingleMeaning()
        {
            // Covers quote, backslash and control-character escapes, a surrogate pair, a fraction,
            // a large exponent, negative zero, false, null and empty containers.
            var root = new Dictionary<string, object>
            {
                ["s"] = "q\"\\\n\t\u0001x\U0001F600", ["n"] = 0.1, ["big"] = 1e300, ["neg"] = -0.0, ["b"] = false, ["z"] = null,
                ["list"] = new List<object> { new Dictionary<string, object>(), new List<object>(), 3d },
            };
            var back = Parse(AviationJson.Write(root));
            Assert.Equal(root.Keys, back.Keys);
            // Writing the parsed result again gives identical text, so the output is stable.
            Assert.Equal(AviationJson.Write(root), AviationJson.Write(back));
            Assert.Equal("q\"\\\n\t\u0001x\U0001F600", back["s"]);
            Assert.Equal(0.1, back["n"]);
            // Numbers read back as double.
            Assert.IsType<double>(((List<object>)back["list"])[2]);

            // The refused inputs are a duplicate key, trailing text, a leading zero, a lone minus,
            // a trailing dot and a raw newline in a string. So are an unknown escape, a trailing
            // comma, a partial literal, an exponent that overflows a double, and nesting one level
            // past MaxDepth.
            foreach (string bad in new[] { "{\"a\":1,\"a\":2}", "{\"a\":1} x", "01", "-", "1.", "\"a\nb\"", "\"\\x\"", "[1,]",
                         "tru", "1e999", new string('[', AviationJson.MaxDepth + 1) + new string(']', AviationJson.MaxDepth + 1) })
            {
                Assert.False(AviationJson.TryParse(bad, out _, out string error), bad);
                Assert.NotNull(error);
            }
            // Nesting exactly MaxDepth deep is accepted.
            Assert.True(AviationJson.TryParse(new string('[', AviationJson.MaxDepth) + new string(']', AviationJson.MaxDepth), out _, out _));
            // The writer throws on NaN and on an int, so every number it writes must be a finite
            // double.
            Assert.Throws<ArgumentException>(() => AviationJson.Write(new Dictionary<string, object> { ["n"] = double.NaN }));
            Assert.Throws<ArgumentException>(() => AviationJson.Write(new Dictionary<string, object> { ["n"] = 1 }));
        }
    }
}
