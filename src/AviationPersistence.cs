using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

namespace ValheimAviation
{
    /// <summary>
    /// Per-world aircraft state persistence.
    ///
    /// One JSON file per world UID. The two halves are deliberately pure: <see cref="AviationPersistenceStore"/>
    /// is filesystem-only (load and save) and has no idea what an aircraft is, and
    /// <see cref="AviationPersistenceSession"/> is the policy — it decides what is saved, what gets adopted, and
    /// what happens when the file cannot be trusted.
    /// </summary>
    internal static class AviationPersistenceStore
    {
        /// <summary>
        /// Files with any other schemaVersion are refused as UnsupportedSchema. The version is
        /// written as a double because JSON numbers parse back as double.
        /// </summary>
        internal const int SchemaVersion = 1;
        internal const int MaxFileBytes = 512 * 1024;
        /// <summary>
        /// One cap applied separately to the aircraft list and to the pending salvage array, on
        /// load and on save alike, so a saved file never exceeds what the loader accepts.
        /// </summary>
        internal const int MaxRecords = 64;
        internal const string ModName = "ValheimAviation";

        /// <summary>Debug/test seams (release builds leave them null). They let tests exercise the two failure
        /// paths that otherwise cannot be reached on demand: the staged snapshot being altered after it was
        /// serialised but before the replace publishes it, and the staging write failing outright.</summary>
        internal static Action<string> DebugBeforeReplaceHook;

        /// <summary>
        /// Throws before the temp file is created, so a simulated failure never touches the live
        /// file.
        /// </summary>
        internal static Func<bool> DebugFailWrite;

        /// <summary>
        /// For example, world "abc" gives dir/world-abc.json, with the temp file world-abc.json.tmp
        /// and the backup world-abc.json.bak beside it.
        /// </summary>
        internal static string PathFor(string dir, string worldUid) =>
            Path.Combine(dir, "world-" + worldUid + ".json");

        // ---------------------------------------------------------------- load

        internal static LoadResult Load(string dir, string worldUid, float maxHealth, float fuelCapacity)
        {
            var result = new LoadResult();
            string path = PathFor(dir, worldUid);

            try
            {
                if (!File.Exists(path))
                {
                    result.Status = LoadStatus.Missing;
                    return result;
                }

                FileInfo info = new FileInfo(path);
                // The size is checked before reading, so an oversized file is never loaded into
                // memory. The limit is 524288 bytes.
                if (info.Length > MaxFileBytes)
                {
                    result.Status = LoadStatus.TooLarge;
                    result.Detail = "file is " + info.Length + " bytes (limit " + MaxFileBytes + ")";
                    return result;
                }

                string text = File.ReadAllText(path, Encoding.UTF8);

                if (!AviationJson.TryParse(text, out object parsed, out string parseError))
                {
                    result.Status = LoadStatus.Corrupt;
                    result.Detail = "unparseable JSON: " + parseError;
                    return result;
                }
                if (!(parsed is Dictionary<string, object> root))
                {
                    result.Status = LoadStatus.Corrupt;
                    result.Detail = "unparseable JSON: " + parseError;
                    return result;
                }

                // A fractional version such as 1.5 is refused as corrupt instead of being
                // truncated to 1.
                if (!root.TryGetValue("schemaVersion", out object sv) || !(sv is double svNum) || svNum != Math.Floor(svNum))
                {
                    result.Status = LoadStatus.Corrupt;
                    result.Detail = "missing/malformed schemaVersion";
                    return result;
                }
                if ((int)svNum != SchemaVersion)
                {
                    // A schema this build does not understand must not be overwritten — refuse it like a
                    // corrupt file and keep every byte.
                    result.Status = LoadStatus.UnsupportedSchema;
                    result.Detail = "schemaVersion " + (int)svNum + " (this build understands " + SchemaVersion + ")";
                    return result;
                }

                if (!root.TryGetValue("worldUid", out object wu) || !(wu is string wuStr))
                {
                    result.Status = LoadStatus.Corrupt;
                    result.Detail = "missing worldUid";
                    return result;
                }
                // Ordinal comparison. A file copied from another world is refused, not adopted.
                if (wuStr != worldUid)
                {
                    result.Status = LoadStatus.WorldMismatch;
                    result.Detail = "file claims world '" + wuStr + "' but was opened for '" + worldUid + "'";
                    return result;
                }

                if (!root.TryGetValue("aircraft", out object acObj) || !(acObj is List<object> list))
                {
                    result.Status = LoadStatus.Corrupt;
                    result.Detail = "missing aircraft list";
                    return result;
                }
                // Checked before any record is parsed.
                if (list.Count > MaxRecords)
                {
                    result.Status = LoadStatus.TooLarge;
                    result.Detail = list.Count + " records (limit " + MaxRecords + ")";
                    return result;
                }

                // Root-level unknown keys round-trip verbatim.
                foreach (var kv in root)
                {
                    // Keys that save regenerates itself are excluded, so they are never duplicated
                    // or left stale.
                    if (kv.Key != "schemaVersion" && kv.Key != "worldUid" && kv.Key != "aircraft" && kv.Key != "mod" && kv.Key != "savedUtc" && kv.Key != "pendingSalvage")
                    {
                        result.RootExtra[kv.Key] = kv.Value;
                    }
                }

                // Pending salvage entries that parse are adopted; structurally invalid ones and duplicate ids come
                // back as foreign nodes, unchanged, and cannot be adopted.
                if (root.TryGetValue("pendingSalvage", out object salvObj))
                {
                    if (!(salvObj is List<object> salvage))
                    {
                        result.Status = LoadStatus.Corrupt;
                        result.Detail = "pendingSalvage is not an array";
                        return result;
                    }
                    if (salvage.Count > MaxRecords)
                    {
                        result.Status = LoadStatus.TooLarge;
                        result.Detail = salvage.Count + " pending salvage entries (limit " + MaxRecords + ")";
                        return result;
                    }
                    var seenSalvageIds = new HashSet<string>();
                    foreach (var node in salvage)
                    {
                        // The id set is only touched for entries that parse. The first occurrence
                        // of an id is adopted and later ones go to the foreign list.
                        if (AviationSalvageFormat.TryParse(node, out SalvageEntry entry) && seenSalvageIds.Add(entry.Id))
                        {
                            result.Salvage.Add(entry);
                        }
                        else
                        {
                            result.ForeignSalvage.Add(node);
                        }
                    }
                }

                var seenIds = new HashSet<string>();
                foreach (var node in list)
                {
                    AircraftRecord record = AviationRecordFormat.ParseRecord(node, maxHealth, fuelCapacity);
                    // Only the first record with a given id stays valid. Records with a null id
                    // bypass the duplicate check.
                    if (record.Id != null && !seenIds.Add(record.Id) && record.Status == RecordStatus.Valid)
                    {
                        record.Status = RecordStatus.Invalid;
                        record.StatusReason = "duplicate id in file";
                    }
                    result.Records.Add(record);
                }

                result.Status = LoadStatus.Ok;
                return result;
            }
            catch (Exception e)
            {
                // Any exception, read or parse alike, is reported as IoError and leaves the file
                // unchanged.
                result.Status = LoadStatus.IoError;
                result.Detail = e.GetType().Name + ": " + e.Message;
                return result;
            }
        }

        // ---------------------------------------------------------------- save

        internal static bool TrySave(string dir, string worldUid, LoadResult basis, IList<AircraftRecord> records, out string error) =>
            TrySave(dir, worldUid, basis, records, basis != null ? basis.Salvage : null, basis != null ? basis.ForeignSalvage : null, out error);

        /// <summary>
        /// A null records list throws inside the try, which ends in the catch and returns false.
        /// </summary>
        internal static bool TrySave(string dir, string worldUid, LoadResult basis, IList<AircraftRecord> records, IList<SalvageEntry> salvage, IList<object> foreignSalvage, out string error)
        {
            error = null;
            string tmp = null;
            try
            {
                if (records.Count > MaxRecords)
                {
                    error = "too many records (" + records.Count + ")";
                    return false;
                }
                // Adopted and foreign entries share the one cap, because the loader caps the whole
                // array.
                if ((salvage?.Count ?? 0) + (foreignSalvage?.Count ?? 0) > MaxRecords)
                {
                    error = "too many pending salvage entries";
                    return false;
                }

                var root = new Dictionary<string, object>();
                if (basis != null)
                {
                    // Unknown keys are copied first so that the known keys written next always
                    // take precedence.
                    foreach (var kv in basis.RootExtra) root[kv.Key] = kv.Value;
                }
                root["schemaVersion"] = (double)SchemaVersion;
                root["mod"] = ModName;
                root["worldUid"] = worldUid;
                root["savedUtc"] = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);

                var list = new List<object>();
                foreach (AircraftRecord r in records)
                {
                    list.Add(AviationRecordFormat.ToNode(r));
                }
                root["aircraft"] = list;

                // Adopted and foreign pending salvage entries are written back; foreign entries are never looked
                // inside.
                var outSalvage = new List<object>();
                if (salvage != null)
                {
                    foreach (SalvageEntry e in salvage) outSalvage.Add(AviationSalvageFormat.ToNode(e));
                }
                if (foreignSalvage != null)
                {
                    foreach (object o in foreignSalvage) outSalvage.Add(o);
                }
                // An empty list is omitted, and the loader treats a missing key as no salvage.
                if (outSalvage.Count > 0)
                {
                    root["pendingSalvage"] = outSalvage;
                }

                string json = AviationJson.Write(root);
                // No BOM. The limit is measured in encoded bytes, so multi-byte characters count
                // in full.
                byte[] bytes = new UTF8Encoding(false).GetBytes(json);
                if (bytes.Length > MaxFileBytes)
                {
                    error = "serialised file would be " + bytes.Length + " bytes";
                    return false;
                }

                // Round-trip our own output before it can ever replace a good file.
                if (!AviationJson.TryParse(json, out _, out string roundTripError))
                {
                    error = "internal serialisation check failed: " + roundTripError;
                    return false;
                }

                Directory.CreateDirectory(dir);
                string final = PathFor(dir, worldUid);
                tmp = final + ".tmp";

                if (DebugFailWrite != null && DebugFailWrite())
                {
                    throw new IOException("simulated write failure");
                }

                // Write and flush to DISK (not merely to the OS) to the temp file first; the live file is never
                // truncated or partially written.
                using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    fs.Write(bytes, 0, bytes.Length);
                    // Flush(true) pushes the bytes through the OS cache to the disk before the
                    // replace can publish them.
                    fs.Flush(true);
                }

                // Runs on the flushed temp file, before it replaces the live file.
                DebugBeforeReplaceHook?.Invoke(tmp);

                // File.Replace needs an existing destination, so the very first save moves the
                // temp file into place instead.
                if (File.Exists(final))
                {
                    // The previous file is kept as .bak. The final true ignores metadata merge
                    // errors.
                    File.Replace(tmp, final, final + ".bak", true);
                }
                else
                {
                    File.Move(tmp, final);
                }
                // Cleared only after a successful publish, so the catch never deletes a file that
                // has already been moved.
                tmp = null;
                return true;
            }
            catch (Exception e)
            {
                error = e.GetType().Name + ": " + e.Message;
                try
                {
                    // Deletion errors are swallowed so the original write error is the one
                    // reported.
                    if (tmp != null && File.Exists(tmp)) File.Delete(tmp);
                }
                catch { }
                return false;
            }
        }
    }

    /// <summary>
    /// The policy layer: adoption, the mismatch/corrupt refusal, and the id bookkeeping that makes the save loop
    /// safe. Surfaces never touch the filesystem; they ask this object.
    /// </summary>
    internal sealed class AviationPersistenceSession
    {
        public readonly string Dir;
        public readonly string WorldUid;
        public LoadResult Loaded { get; private set; }
        public List<AircraftRecord> Records { get; private set; }

        /// <summary>
        /// While blocked, Save writes nothing and does not fold in live state, so the file stays as
        /// found.
        /// </summary>
        public bool SaveBlocked => Loaded.SaveBlocked;

        public string LastSaveError { get; private set; }
        public bool LastSaveOk { get; private set; }
        public int SaveCount { get; private set; }

        // Pending salvage entries (full storage-contents receipts), one per aircraft being broken up. They share
        // the record file's schema and 64-entry cap, and are retired only after a confirmed write.
        public List<SalvageEntry> Salvage { get; private set; }

        /// <summary>Live provider: returns (aircraftId, state) for every aircraft currently in the world. Set by
        /// the surface. A null state means nothing is written for that aircraft.</summary>
        public Func<IEnumerable<KeyValuePair<string, AviationAircraftState?>>> LiveCaptureProvider;

        private readonly float _maxHealth;
        private readonly float _fuelCapacity;
        private readonly HashSet<string> _claimed = new HashSet<string>();   // live-or-adopted aircraft
        private readonly HashSet<string> _removed = new HashSet<string>();   // ids destroyed/restored this session
        private readonly HashSet<string> _salvageDone = new HashSet<string>(); // ids whose salvage is settled this session

        // Ids that could not be saved because the record cap was reached during the last save.
        public List<string> UnsavedIds { get; } = new List<string>();

        public AviationPersistenceSession(string dir, string worldUid, float maxHealth, float fuelCapacity)
        {
            Dir = dir;
            WorldUid = worldUid;
            _maxHealth = maxHealth;
            _fuelCapacity = fuelCapacity;
            // Loads at construction. Records and Salvage alias the lists held by Loaded, so every
            // change to them is what TrySave writes.
            Loaded = AviationPersistenceStore.Load(dir, worldUid, maxHealth, fuelCapacity);
            Records = Loaded.Records;
            Salvage = Loaded.Salvage;
        }

        /// <summary>Valid, unclaimed records for a surface to try to restore.</summary>
        public IEnumerable<AircraftRecord> PendingRestorable()
        {
            foreach (AircraftRecord r in Records)
            {
                // Valid is tested first because invalid records may carry a null id.
                if (r.Status == RecordStatus.Valid && !_claimed.Contains(r.Id) && !_removed.Contains(r.Id))
                    yield return r;
            }
        }

        /// <summary>
        /// Claim a record for restoration. Returns false when it has already been claimed or was removed, so two
        /// scan passes can never build two rigs for one box. The caller should <see cref="ReleaseClaim"/> when the
        /// rebuild does not complete.
        /// </summary>
        public bool TryClaimRestore(string id)
        {
            // The removed check comes first, so a destroyed id can never be claimed. Add returns
            // false for an id already claimed.
            return !_removed.Contains(id) && _claimed.Add(id);
        }

        public void ReleaseClaim(string id) => _claimed.Remove(id);

        /// <summary>Register a currently-live aircraft by id.</summary>
        public void RegisterLive(string id) => _claimed.Add(id);

        public bool IsRemoved(string id) => _removed.Contains(id);

        // ------------------------------------------------------------- writes

        public bool UpdateRecordState(string id, AviationAircraftState state)
        {
            // Removed ids are never re-added, so a late state update cannot resurrect a destroyed
            // aircraft.
            if (_removed.Contains(id) || !AviationRecordFormat.IsValidId(id)) return false;

            // Never store a state the loader would refuse on the way back in, or health that cannot be restored
            // as a live box (<= 0).
            if (!AviationRecordFormat.TryValidateState(ref state, _maxHealth, _fuelCapacity, out _)
                || state.Health <= 0f)
                return false;

            AircraftRecord existing = Records.Find(r => r.Id == id);
            if (existing != null)
            {
                if (existing.Status != RecordStatus.Valid) return false; // never upgrade a quarantined record
                existing.State = state;
                return true;
            }

            // The existing-record path above still updates at the cap, because it adds nothing.
            if (Records.Count >= AviationPersistenceStore.MaxRecords)
            {
                // Would exceed the cap: refuse rather than save a truncated world.
                return false;
            }
            Records.Add(AviationRecordFormat.NewRecord(id, state));
            return true;
        }

        public bool RecordRemoval(string id)
        {
            // Marked removed before Save so the live fold skips this id. The removal stays in
            // memory even if the save fails, and a later successful save persists it.
            _removed.Add(id);
            Records.RemoveAll(r => r.Id == id);
            return Save();
        }

        /// <summary>Why <see cref="BeginSalvage"/> did not simply begin.</summary>
        internal enum SalvageBegin
        {
            Persisted,
            Held,
            AlreadyHandled,
            Refused,
        }

        /// <summary>
        /// Mark an aircraft as being salvaged: its record is removed for good and a pending salvage entry carrying
        /// the full storage-contents receipt is written in the SAME save that removes the aircraft.
        ///
        /// Holds when that save fails. Refuses outright when the receipt or id is structurally unusable, without
        /// touching the aircraft.
        /// </summary>
        public SalvageBegin BeginSalvage(string id, AviationReceiptLine[] receipt, float x, float y, float z, out string error)
        {
            error = null;
            string whyReceipt = null;
            if (!AviationRecordFormat.IsValidId(id) || !AviationReceipt.HasContent(receipt) || !AviationReceipt.IsValid(receipt, out whyReceipt))
            {
                error = whyReceipt ?? "no usable receipt or id";
                return SalvageBegin.Refused;
            }
            // Covers both entries still pending and ones already retired this session.
            if (_salvageDone.Contains(id) || Salvage.Exists(s => s.Id == id))
                return SalvageBegin.AlreadyHandled;

            // Counts foreign entries too, matching the cap TrySave enforces.
            if (Salvage.Count + Loaded.ForeignSalvage.Count >= AviationPersistenceStore.MaxRecords)
            {
                error = "the pending salvage list is full";
                return SalvageBegin.Refused;
            }

            // The record removal and the new receipt go into one Save, so no successful write
            // contains the aircraft without its receipt or the receipt beside the aircraft. On
            // Held both stay in memory for the next save.
            _removed.Add(id);
            Records.RemoveAll(r => r.Id == id);
            Salvage.Add(new SalvageEntry { Id = id, Receipt = receipt, X = x, Y = y, Z = z });

            bool ok = Save();
            error = ok ? null : LastSaveError;
            return ok ? SalvageBegin.Persisted : SalvageBegin.Held;
        }

        /// <summary>A copy of the pending salvage entries.</summary>
        public List<SalvageEntry> PendingSalvage() => new List<SalvageEntry>(Salvage);

        /// <summary>Retire a pending salvage entry. The removal is only kept when the following save succeeds;
        /// otherwise the entry is put back where it was.</summary>
        public bool TryRetireSalvage(string id, out SalvageEntry entry, out string error)
        {
            error = null;
            entry = Salvage.Find(s => s.Id == id);
            if (entry == null)
            {
                error = "no pending salvage for this id";
                return false;
            }
            // The index is kept so a failed save puts the entry back in its original order.
            int at = Salvage.IndexOf(entry);
            Salvage.RemoveAt(at);
            // Marked done before the save so BeginSalvage cannot start this id again once it is
            // gone from Salvage. The mark is undone on failure.
            _salvageDone.Add(id);

            if (Save())
            {
                return true;
            }
            Salvage.Insert(at, entry);
            _salvageDone.Remove(id);
            error = LastSaveError;
            entry = null;
            return false;
        }

        /// <summary>True while any pending salvage entry has not yet been successfully written to disk.</summary>
        public bool HasUnpersistedSalvage => Salvage.Exists(e => !e.Persisted);

        /// <summary>Write the current in-memory set, folding in the live aircraft states first.</summary>
        public bool Save()
        {
            LastSaveOk = false;
            // Cleared on every call, so it only ever describes the latest save attempt.
            UnsavedIds.Clear();
            if (SaveBlocked)
            {
                LastSaveError = "saving blocked: the existing file is " + Loaded.Status + " (" + Loaded.Detail + ") and is preserved as found";
                return false;
            }

            // Fold the live runtime state in first. Valid records are updated, unknown ids are added while there
            // is room; quarantined records and invalid or dead states are left alone.
            IEnumerable<KeyValuePair<string, AviationAircraftState?>> live = LiveCaptureProvider != null ? LiveCaptureProvider() : null;
            if (live != null)
            {
                foreach (var kv in live)
                {
                    // Destroyed or salvaged ids are never written back from live state.
                    if (_removed.Contains(kv.Key) || !AviationRecordFormat.IsValidId(kv.Key)) continue;

                    AircraftRecord mine = Records.Find(r => r.Id == kv.Key);
                    if (!kv.Value.HasValue) continue;

                    AviationAircraftState state = kv.Value.Value;
                    if (!AviationRecordFormat.TryValidateState(ref state, _maxHealth, _fuelCapacity, out _)) continue;
                    if (state.Health <= 0f) continue; // dead boxes are removed via RecordRemoval, not saved live

                    // A quarantined record (non-null, not Valid) is neither updated nor shadowed
                    // by a new record with the same id.
                    if (mine != null && mine.Status == RecordStatus.Valid)
                    {
                        mine.State = state;
                    }
                    else if (mine == null)
                    {
                        // At the cap the id is skipped and reported instead of evicting an
                        // existing record.
                        if (Records.Count >= AviationPersistenceStore.MaxRecords) { UnsavedIds.Add(kv.Key); continue; }
                        Records.Add(AviationRecordFormat.NewRecord(kv.Key, state));
                    }
                }
            }

            // Loaded is passed as the basis so unknown root keys round-trip.
            bool ok = AviationPersistenceStore.TrySave(Dir, WorldUid, Loaded, Records, Salvage, Loaded.ForeignSalvage, out string err);
            LastSaveOk = ok;
            LastSaveError = ok ? null : err;
            if (ok)
            {
                SaveCount++;
                // Only a successful write marks entries persisted, including ones added since the
                // last save.
                foreach (SalvageEntry e in Salvage) e.Persisted = true;
            }
            // The file now exists, so later saves treat the world as loaded.
            if (ok && Loaded.Status == LoadStatus.Missing)
            {
                Loaded.Status = LoadStatus.Ok;
            }
            return ok;
        }
    }
}
