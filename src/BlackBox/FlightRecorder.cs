/*
 * Writes one JSON-lines file per flight under a shared `flights` folder, where each line is a
 * single JSON object tagged with a schema version and a record type. TryStart checks the folder's
 * total size against the overall budget and derives this flight's byte budget. It then names the
 * file and writes the header line. After that, the caller drives BeginStep, LogForce and EndStep
 * for force records, TryRecordSample for throttled state samples, the Record* methods for events
 * and water snapshots, Tick for periodic flushes, and Close for the end record. Every line passes
 * through FlightRecorderStorage, which holds the budget, truncation, dropped-record and error
 * state that IsActive and the truncation marker depend on.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

namespace ValheimAviation.BlackBox
{
    /// <summary>
    /// Per-flight JSONL writer. Lifecycle: TryStart -> BeginStep .. EndStep (paired with attempted force
    /// logging) / TryRecordSample / RecordEvent -> Close. All files live under one shared
    /// `flights` directory (one `flights/<timestamp>_<shortguid>.jsonl` per flight) so the mod's combined
    /// footprint stays bounded. Storage policy and crash/flush semantics live in
    /// <see cref="FlightRecorderStorage"/>; terrain/water diagnostics are throttled in
    /// <see cref="MaybePollTerrain"/>.
    /// </summary>
    internal sealed class FlightRecorder
    {
        /// <summary>
        /// Stamped as "v" on every record written here: header, step, sample, event, water, end and
        /// the truncation marker. Readers can branch on it.
        /// </summary>
        public const int SchemaVersion = 1;

        /// <summary>
        /// Override for the recorder storage root only. Null in production (the recorder falls back to
        /// <see cref="BepInEx.Paths.BepInExRootPath"/>); tests set this so no test ever writes into the
        /// real game install folder.
        /// </summary>
        internal static string DebugStorageRootOverride = null;

        /// <summary>Reserve kept out of every flight's write budget so the optional final `truncated` marker can always fit.</summary>
        private const long TruncationMarkerReserveBytes = 1024L;

        /// <summary>
        /// Every line is routed through this object. It decides whether a line fits the per-flight
        /// budget and exposes the IsActive, IsTruncated, DroppedRecordCount and LastErrorMessage
        /// state that the rest of the class reads.
        /// </summary>
        private readonly FlightRecorderStorage _storage;
        private readonly string _filePath;

        /// <summary>
        /// These intervals are seconds between emissions, derived from the Hz arguments in the
        /// constructor, and are 0 when the matching rate is not positive.
        /// </summary>
        private readonly float _sampleIntervalSeconds;
        private readonly float _terrainPollIntervalSeconds;
        private readonly float _flushIntervalSeconds;
        /// <summary>
        /// Both timestamps start at negative infinity, so no earlier emission time exists before
        /// the first sample or terrain poll.
        /// </summary>
        private double _lastSampleAtSeconds = double.NegativeInfinity;
        private double _lastTerrainPollAtSeconds = double.NegativeInfinity;
        /// <summary>
        /// Accumulated by Tick and reset to 0 by every Flush, including the flushes that Close and
        /// the truncation path trigger.
        /// </summary>
        private float _timeSinceFlush = 0f;
        private bool _closed;
        /// <summary>
        /// Latches the first budget overrun, so at most one `truncated` marker is written per
        /// flight.
        /// </summary>
        private bool _truncationMarkerWritten;
        /// <summary>
        /// Updated by EndStep, TryRecordSample, RecordEvent and RecordWaterState even while
        /// inactive. AppendLine has no time parameter, so the truncation marker takes its "t" from
        /// here.
        /// </summary>
        private double _lastKnownElapsedSeconds;

        /// <summary>
        /// Holds serialized force objects from LogForce. They are emptied in BeginStep and joined
        /// into the "forces" array of the step record in EndStep.
        /// </summary>
        private readonly List<string> _pendingForceJson = new List<string>();

        // The current fixed-step index (0-based) is captured once in BeginStep. All step-scoped records
        // (sample/event/force) carry it; no UnityEngine.Time reads happen on any recorder write path.
        private long _currentStep = -1;

        /// <summary>
        /// Terrain cache refreshed by MaybePollTerrain and copied into every sample. This flag
        /// turns true after the first poll, even one where the zone was not loaded and every cached
        /// value is null.
        /// </summary>
        private bool _hasTerrainSample;
        private float? _terrainHeight;
        private float? _solidHeight;
        private float? _waterLevel;
        private string _biomeName;
        /// <summary>
        /// Elapsed time of the last terrain poll. A sample reports its terrain age as its own time
        /// minus this value.
        /// </summary>
        private double _terrainSampleAgeAtSeconds;
        /// <summary>
        /// Static, so the total-budget warning is logged once per process across all recorders
        /// rather than once per flight.
        /// </summary>
        private static bool _warnedTotalBudget;

        /// <summary>
        /// Random identifier for this flight, written to the `header` record and used in the file name
        /// and in recorder warnings.
        /// </summary>
        public string FlightId { get; }

        /// <summary>Full path to this flight's JsonL file, for surfacing in UI/warnings.</summary>
        public string FilePath { get => _filePath; }

        /// <summary>True once <see cref="Close"/> has been called.</summary>
        public bool IsClosed { get => _closed; }

        /// <summary>
        /// Most recently cached (terrain-poll-throttled) water surface level for this flight, or null
        /// when never sampled/no water was found.
        /// </summary>
        public float? CachedWaterLevel { get => _waterLevel; }

        /// <summary>True when this flight is open and healthy. A latched error or exhausted budget stops new writes.</summary>
        public bool IsActive { get { return !_closed && _storage.IsActive; } }

        /// <summary>
        /// Private, so instances come only from TryStart. For example, sampleHz 20 gives a 0.05 s
        /// sample interval.
        /// </summary>
        private FlightRecorder(string filePath, float sampleHz, float terrainPollHz, float flushIntervalSeconds, long effectiveMaxBytesPerFlight, string flightId)
        {
            _filePath = filePath;
            _sampleIntervalSeconds = sampleHz > 0f ? (1f / sampleHz) : 0f;
            _terrainPollIntervalSeconds = terrainPollHz > 0f ? (1f / terrainPollHz) : 0f;
            _flushIntervalSeconds = flushIntervalSeconds;
            // The storage receives a delegate that appends each chunk it hands over to this
            // flight's file as UTF-8 text. The delegate captures _filePath, which is already
            // assigned above.
            _storage = new FlightRecorderStorage(
                chunk => System.IO.File.AppendAllText(_filePath, chunk, System.Text.Encoding.UTF8),
                effectiveMaxBytesPerFlight);
            FlightId = flightId;
        }

        /// <summary>
        /// Returns null when the recorder would exceed its total storage budget. Otherwise derives the
        /// per-flight budget, builds the flight path and writes the header. Any failure keeps gameplay
        /// flowing and disables recording for this flight.
        /// </summary>
        public static FlightRecorder TryStart(
            HeaderInfo header,
            float sampleHz,
            float terrainPollHz,
            float flushIntervalSeconds,
            long maxBytesPerFlight,
            long maxTotalBytes)
        {
            // Any exception from directory creation, size scanning, path building or the header
            // write lands in the catch below. The flight then simply has no recorder.
            try
            {
                // An empty override counts as unset, just like null.
                string root = !string.IsNullOrEmpty(DebugStorageRootOverride)
                    ? DebugStorageRootOverride
                    : BepInEx.Paths.BepInExRootPath;
                // The resulting folder is <root>/ValheimAviationBlackBox/flights. It is shared by
                // all flights, and its total size is what the budget check measures.
                string dir = System.IO.Path.Combine(
                    System.IO.Path.Combine(root, "ValheimAviationBlackBox"),
                    "flights");
                System.IO.Directory.CreateDirectory(dir);

                // Sums every file under the folder, subfolders and non-flight files included, so
                // anything placed there counts against the total budget.
                long existingBytes = DirectorySizeBytes(dir);
                // When the budget is already used up, no file is created and the caller gets null,
                // just as on failure.
                if (FlightRecorderMath.TotalBudgetExceeded(existingBytes, maxTotalBytes))
                {
                    WarnOnceTotalBudgetExceeded();
                    return null;
                }

                // The per-flight budget combines the configured per-flight cap, the bytes already
                // on disk, the total cap and the 1024-byte marker reserve, so one flight cannot
                // spend the whole remaining total.
                long effectivePerFlightBudget = FlightRecorderMath.EffectiveMaxBytesPerFlight(
                    maxBytesPerFlight, existingBytes, maxTotalBytes, TruncationMarkerReserveBytes);

                // The "N" format gives 32 hex digits without hyphens. The full value goes into the
                // header, and only the first 8 digits go into the file name.
                string flightId = Guid.NewGuid().ToString("N");
                // Strips colons and hyphens from the ISO start time, because colons are not
                // allowed in Windows file names. A null UtcStartIso throws here and ends up in the
                // catch.
                string stamp = header.UtcStartIso.Replace(":", "").Replace("-", "");
                string fileName = stamp + "_" + flightId.Substring(0, 8) + ".jsonl";

                string filePath = System.IO.Path.Combine(dir, fileName);

                FlightRecorder fr = new FlightRecorder(
                    filePath,
                    sampleHz,
                    terrainPollHz,
                    flushIntervalSeconds,
                    effectivePerFlightBudget,
                    flightId);
                // The header must be the first line of the file. It goes through the same budget
                // path as every other record.
                fr.WriteHeader(header);
                return fr;
            }
            catch (Exception e)
            {
                // Recorder setup never cancels actual load/spawn/flight/crash; disable this flight only.
                UnityEngine.Debug.LogWarning("AVIATION_BLACKBOX_ERROR: could not start flight recorder - recording disabled for this flight. " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Logs once, guarded by the static _warnedTotalBudget flag.
        /// </summary>
        private static void WarnOnceTotalBudgetExceeded()
        {
            if (_warnedTotalBudget) return;
            _warnedTotalBudget = true;
            UnityEngine.Debug.LogWarning("AVIATION_BLACKBOX_ERROR: total flight recorder storage budget exceeded - new flights will not be recorded until old evidence is manually removed (no automatic deletion).");
        }

        /// <summary>
        /// Recursive byte count of the folder. An IOException on a single file only skips that
        /// file, while errors raised by the enumeration itself reach TryStart's catch.
        /// </summary>
        private static long DirectorySizeBytes(string dir)
        {
            long total = 0L;
            foreach (string file in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
            {
                try
                {
                    total += new FileInfo(file).Length;
                }
                catch (IOException)
                {
                    // File disappeared mid-enumeration; ignore.
                }
            }
            return total;
        }

        /// <summary>
        /// Run, build and physics settings are captured once per flight. ConfigSnapshotJson is
        /// inserted verbatim as raw JSON, and null becomes JSON null.
        /// </summary>
        private void WriteHeader(HeaderInfo h)
        {
            JsonObjectWriter o = new JsonObjectWriter();
            o.Field("v", SchemaVersion)
             .Field("type", "header")
             .Field("runSessionId", h.RunSessionId)
             .Field("aircraftId", h.AircraftId)
             .Field("flightId", FlightId)
             .Field("sequence", h.Sequence)
             .Field("utcStartIso", h.UtcStartIso)
             .Field("monotonicStartSeconds", h.MonotonicStartSeconds)
             .Field("pluginVersion", h.PluginVersion)
             .Field("buildFingerprint", h.BuildFingerprint)
             .Field("bundleFingerprint", h.BundleFingerprint)
             .Field("gameVersion", h.GameVersion)
             .Field("unityVersion", h.UnityVersion)
             .Field("gravityY", h.GravityY)
             .Field("fixedDeltaTime", h.FixedDeltaTime)
             .Field("solverIterations", h.SolverIterations)
             .Field("solverVelocityIterations", h.SolverVelocityIterations)
             .Field("sampleHz", h.SampleHz)
             .Field("terrainPollHz", h.TerrainPollHz)
             .Field("maxBytesPerFlight", h.MaxBytesPerFlight)
             .Field("maxTotalBytes", h.MaxTotalBytes)
             .RawField("config", h.ConfigSnapshotJson);
            AppendLine(o.ToString());
        }

        /// <summary>
        /// <paramref name="stepIndex"/> is the enclosing fixed-step counter maintained by the caller -
        /// never read from UnityEngine.Time here.
        /// </summary>
        public void BeginStep(long stepIndex)
        {
            // Ignored once the recorder is closed or storage has stopped, so _currentStep keeps
            // its last value.
            if (!IsActive) return;
            _currentStep = stepIndex;
            // Clearing the queue here means forces logged before BeginStep are discarded rather
            // than attached to the next step.
            _pendingForceJson.Clear();
        }

        /// <summary>Queues one AddForce/AddTorque call for the current step.</summary>
        public void LogForce(string name, bool isTorque, ForceMode mode, Vector3 vector, bool valid, string invalidReason)
        {
            // While inactive, nothing is queued, so a later EndStep finds an empty list and writes
            // nothing.
            if (!IsActive) return;
            JsonObjectWriter o = new JsonObjectWriter();
            o.Field("name", name)
             .Field("isTorque", isTorque)
             .Field("mode", mode.ToString())
             .Field("space", "world");
            // When the caller marks the vector as invalid, all four numbers are written as null
            // instead of its components. Valid vectors with non-finite parts still become null
            // through JsonObjectWriter.
            if (valid)
            {
                o.Field("x", vector.x).Field("y", vector.y).Field("z", vector.z).Field("mag", vector.magnitude);
            }
            else
            {
                o.Field("x", (float?)null).Field("y", (float?)null).Field("z", (float?)null).Field("mag", (float?)null);
            }
            o.Field("valid", valid).Field("invalidReason", invalidReason);
            // The fragment has no "v" or "type" field. It only makes sense inside the step record
            // that EndStep builds.
            _pendingForceJson.Add(o.ToString());
        }

        public void EndStep(double elapsedSeconds)
        {
            // Set before the active check, so the truncation marker's time stays current after
            // recording stops.
            _lastKnownElapsedSeconds = elapsedSeconds;
            if (!IsActive) return;
            // Steps with no logged forces produce no line at all.
            if (_pendingForceJson.Count == 0) return;

            // Built by hand rather than with JsonObjectWriter, because the forces array holds
            // already-serialized objects. For two queued forces the output is
            // "forces":[{...},{...}].
            StringBuilder sb = new StringBuilder();
            sb.Append('{');
            sb.Append("\"v\":").Append(SchemaVersion).Append(',');
            sb.Append("\"type\":\"step\",");
            sb.Append("\"step\":").Append(_currentStep).Append(',');
            // "R" with the invariant culture matches how JsonObjectWriter formats doubles, so "t"
            // reads the same in every record type.
            sb.Append("\"t\":").Append(elapsedSeconds.ToString("R", CultureInfo.InvariantCulture)).Append(',');
            sb.Append("\"forces\":[").Append(string.Join(",", _pendingForceJson)).Append(']');
            sb.Append('}');
            AppendLine(sb.ToString());
        }

        /// <summary>
        /// Writes one regular sample built from <paramref name="s"/> when the sample interval has elapsed.
        /// </summary>
        public bool TryRecordSample(double elapsedSeconds, SampleInput s)
        {
            // Returns true only when a line was built and passed to AppendLine. That does not
            // guarantee it fit the budget.
            _lastKnownElapsedSeconds = elapsedSeconds;
            if (!IsActive) return false;
            // The throttle decision is made by FlightRecorderMath from the current time, the last
            // emission time and the interval. On success the last emission time moves to now.
            if (!FlightRecorderMath.ShouldEmitRegularSample(elapsedSeconds, _lastSampleAtSeconds, _sampleIntervalSeconds)) return false;
            _lastSampleAtSeconds = elapsedSeconds;

            // Terrain is only ever polled from here, so the terrain poll rate can never exceed the
            // sample rate.
            MaybePollTerrain(elapsedSeconds, s.Position);

            JsonObjectWriter o = new JsonObjectWriter();
            // Nullable inputs such as HeadingDeg, BankDeg, SideslipDeg and DebugWindActive are
            // written as JSON null when they have no value. The terrain fields come from the
            // cache, not from the input.
            o.Field("v", SchemaVersion)
             .Field("type", "sample")
             .Field("step", _currentStep)
             .Field("t", elapsedSeconds)
             .Field("posX", s.Position.x).Field("posY", s.Position.y).Field("posZ", s.Position.z)
             .Field("rbPosX", s.RbPosition.x).Field("rbPosY", s.RbPosition.y).Field("rbPosZ", s.RbPosition.z)
             .Field("rotX", s.Rotation.x).Field("rotY", s.Rotation.y).Field("rotZ", s.Rotation.z).Field("rotW", s.Rotation.w)
             .Field("fwdX", s.Forward.x).Field("fwdY", s.Forward.y).Field("fwdZ", s.Forward.z)
             .Field("upX", s.Up.x).Field("upY", s.Up.y).Field("upZ", s.Up.z)
             .Field("headingDeg", s.HeadingDeg)
             .Field("pitchDeg", s.PitchDeg)
             .Field("bankDeg", s.BankDeg)
             .Field("velWorldX", s.VelocityWorld.x).Field("velWorldY", s.VelocityWorld.y).Field("velWorldZ", s.VelocityWorld.z)
             .Field("velLocalX", s.VelocityLocal.x).Field("velLocalY", s.VelocityLocal.y).Field("velLocalZ", s.VelocityLocal.z)
             .Field("angVelWorldX", s.AngularVelocityWorld.x).Field("angVelWorldY", s.AngularVelocityWorld.y).Field("angVelWorldZ", s.AngularVelocityWorld.z)
             .Field("angVelLocalX", s.AngularVelocityLocal.x).Field("angVelLocalY", s.AngularVelocityLocal.y).Field("angVelLocalZ", s.AngularVelocityLocal.z)
             .Field("accelWorldX", s.AccelWorld.x).Field("accelWorldY", s.AccelWorld.y).Field("accelWorldZ", s.AccelWorld.z)
             .Field("angAccelWorldX", s.AngularAccelWorld.x).Field("angAccelWorldY", s.AngularAccelWorld.y).Field("angAccelWorldZ", s.AngularAccelWorld.z)
             .Field("groundSpeedMps", s.GroundSpeedMps)
             .Field("airspeedMps", s.AirspeedMps)
             .Field("verticalSpeedMps", s.VerticalSpeedMps)
             .Field("velocityHeadingDeg", s.VelocityHeadingDeg)
             .Field("aoaDeg", s.AoaDeg)
             .Field("sideslipDeg", s.SideslipDeg)
             .Field("pitchInputRaw", s.PitchInputRaw).Field("pitchInputApplied", s.PitchInputApplied)
             .Field("rollInputRaw", s.RollInputRaw).Field("rollInputApplied", s.RollInputApplied)
             .Field("rudderInputRaw", s.RudderInputRaw).Field("rudderInputApplied", s.RudderInputApplied)
             .Field("gasHeldRaw", s.GasHeldRaw)
             .Field("brakeHeld", s.BrakeHeld)
             .Field("throttle01", s.Throttle01)
             .Field("dismountHoldProgress01", s.DismountHoldProgress01)
             .Field("uiBlocked", s.UiBlocked)
             .Field("windX", s.WindVelocity.x).Field("windY", s.WindVelocity.y).Field("windZ", s.WindVelocity.z)
             .Field("windSource", s.WindSource)
             .Field("windEnabled", s.WindEnabled)
             .Field("ambientWindDirX", s.AmbientWindDir.HasValue ? (float?)s.AmbientWindDir.Value.x : (float?)null)
             .Field("ambientWindDirY", s.AmbientWindDir.HasValue ? (float?)s.AmbientWindDir.Value.y : (float?)null)
             .Field("ambientWindDirZ", s.AmbientWindDir.HasValue ? (float?)s.AmbientWindDir.Value.z : (float?)null)
             .Field("ambientWindIntensityRaw", s.AmbientWindIntensityRaw)
             // StormPointsJson is already complete JSON; a null value is written as JSON null.
             .RawField("stormPoints", s.StormPointsJson)
             .Field("stormExtrasEnabled", s.StormExtrasEnabled)
             .Field("stormRawIntensity01", s.StormRawIntensity01)
             .Field("stormGustForceX", s.StormGustForce.x).Field("stormGustForceY", s.StormGustForce.y).Field("stormGustForceZ", s.StormGustForce.z)
             .Field("stormGustTorqueX", s.StormGustTorque.x).Field("stormGustTorqueY", s.StormGustTorque.y).Field("stormGustTorqueZ", s.StormGustTorque.z)
              .Field("weatherPreset", s.WeatherPreset)
             .Field("debugWindActive", s.DebugWindActive)
             .Field("fuelEnabled", s.FuelEnabled)
             .Field("fuelUnits", s.FuelUnits)
             .Field("fuelCapacityUnits", s.FuelCapacityUnits)
             .Field("fuelBurnRateUnitsPerSecond", s.FuelBurnRateUnitsPerSecond)
             .Field("damageEnabled", s.DamageEnabled)
             .Field("health", s.Health)
             .Field("maxHealth", s.MaxHealth)
              .Field("propellerVisualDegPerSec", s.PropellerVisualDegPerSec)
             .Field("groundContactFraction", s.GroundContactFraction)
             .Field("wheelGroundContact", s.WheelGroundContact)
             // Per-probe ground-contact detail. Already-complete JSON; null maps to an explicit JSON null
             // exactly like stormPoints.
             .RawField("gearProbes", s.GearProbesJson)
             .Field("gravityY", s.GravityY)
             .Field("gravityApplied", s.GravityApplied)
             .Field("rbLinearDamping", s.RbLinearDamping)
             .Field("rbAngularDamping", s.RbAngularDamping)
             .Field("inertiaX", s.InertiaTensor.x)
             .Field("inertiaY", s.InertiaTensor.y)
             .Field("inertiaZ", s.InertiaTensor.z)
             .Field("inertiaRotX", s.InertiaTensorRotation.x)
             .Field("inertiaRotY", s.InertiaTensorRotation.y)
             .Field("inertiaRotZ", s.InertiaTensorRotation.z)
             .Field("inertiaRotW", s.InertiaTensorRotation.w)
             .Field("terrainHeight", _terrainHeight)
             .Field("solidHeight", _solidHeight)
             .Field("waterLevel", _waterLevel)
             .Field("biome", _biomeName)
             .Field("terrainSampleAgeSeconds", _hasTerrainSample ? (double?)(elapsedSeconds - _terrainSampleAgeAtSeconds) : null)
             .Field("waterImmersion01", s.WaterImmersion01)
             .Field("waterFloodedFraction01", s.WaterFloodedFraction01)
             .Field("engineDrowned", s.EngineDrowned)
             .Field("engineState", s.EngineState)
             .Field("engineRpm01", s.EngineRpm01);
            // Goes through the budget check like every other record, so a sample can be dropped
            // after this method has already decided to emit it.
            AppendLine(o.ToString());
            return true;
        }

        /// <summary>
        /// The first call always polls, because _hasTerrainSample is still false. After that, polls
        /// follow the same throttle helper that samples use, with the terrain interval.
        /// </summary>
        private void MaybePollTerrain(double elapsedSeconds, Vector3 worldPosition)
        {
            if (_hasTerrainSample && !FlightRecorderMath.ShouldEmitRegularSample(elapsedSeconds,
                _lastTerrainPollAtSeconds, _terrainPollIntervalSeconds))
            {
                return;
            }
            // The poll time and the age base are updated before the zone check, so an unloaded
            // zone still counts as a poll and waits a full interval before the next try.
            _lastTerrainPollAtSeconds = elapsedSeconds;
            _terrainSampleAgeAtSeconds = elapsedSeconds;
            _hasTerrainSample = true;

            // Without a zone system or a loaded zone at this position, every cached terrain value
            // is cleared to null rather than left stale.
            if (ZoneSystem.instance == null || !ZoneSystem.instance.IsZoneLoaded(worldPosition))
            {
                _terrainHeight = null;
                _solidHeight = null;
                _biomeName = null;
                _waterLevel = null;
                return;
            }

            float ground;
            // Each height query returns a success flag. On failure the cached height becomes null
            // instead of the out value.
            _terrainHeight = ZoneSystem.instance.GetGroundHeight(worldPosition, out ground) ? ground : (float?)null;

            float solid;
            _solidHeight = ZoneSystem.instance.GetSolidHeight(worldPosition, out solid, 1000) ? solid : (float?)null;

            Vector3 groundPoint = worldPosition;
            Vector3 normal;
            Heightmap.Biome biome;
            Heightmap.BiomeArea biomeArea;
            Heightmap heightmap;
            // The biome name is kept only when a heightmap came back. Otherwise it stays null.
            ZoneSystem.instance.GetGroundData(ref groundPoint, out normal, out biome, out biomeArea, out heightmap);
            _biomeName = heightmap != null ? biome.ToString() : null;

            WaterVolume waterVolume = null;
            float water = Floating.GetWaterLevel(worldPosition, ref waterVolume);
            // Water levels at or below -9999 are treated as "no water" and stored as null.
            _waterLevel = water > -9999f ? water : (float?)null;
        }

        /// <summary>
        /// extraFields runs after the standard fields, so it must not reuse the names v, type,
        /// step, t or kind, or the line would contain duplicate keys.
        /// </summary>
        public void RecordEvent(string kind, double elapsedSeconds, Action<JsonObjectWriter> extraFields = null)
        {
            _lastKnownElapsedSeconds = elapsedSeconds;
            if (!IsActive) return;
            JsonObjectWriter o = new JsonObjectWriter();
            o.Field("v", SchemaVersion)
             .Field("type", "event")
             .Field("step", _currentStep)
             .Field("t", elapsedSeconds)
             .Field("kind", kind);
            if (extraFields != null) extraFields(o);
            AppendLine(o.ToString());
        }

        /// <summary>One water effect cue (a splash or skim dispatch) as an event record.</summary>
        public void RecordWaterEffectCue(double elapsedSeconds, string role, string label, bool createdNewChild, bool isSplashBurst,
            float ageSeconds, float splashAmount01, float surfaceSpeed01, float splashCadence01, float yawDelta, string ioThreadLabel)
        {
            // Every argument becomes one field of the event record. ioThreadLabel is written under
            // the key "ioThread".
            RecordEvent("waterEffectCue", elapsedSeconds, w => w
                .Field("role", role)
                .Field("label", label)
                .Field("createdNewChild", createdNewChild)
                .Field("isSplashBurst", isSplashBurst)
                .Field("ageSeconds", ageSeconds)
                .Field("splashAmount01", splashAmount01)
                .Field("surfaceSpeed01", surfaceSpeed01)
                .Field("splashCadence01", splashCadence01)
                .Field("yawDelta", yawDelta)
                .Field("ioThread", ioThreadLabel));
        }

        /// <summary>A water-state snapshot as its own record type, with the per-sample JSON embedded.</summary>
        public void RecordWaterState(RecorderWaterState s)
        {
            // Records time before the active check, like the other write methods, so the
            // truncation marker's time stays current.
            _lastKnownElapsedSeconds = s.Elapsed;
            if (!IsActive) return;
            JsonObjectWriter o = new JsonObjectWriter();
            o.Field("v", SchemaVersion)
             .Field("type", "water")
             .Field("step", _currentStep)
             .Field("t", s.Elapsed)
             .Field("waterPhysicsModel", s.WaterPhysicsModel)
             .Field("overallImmersion01", s.OverallImmersion01)
             .Field("floodedFraction", s.FloodedFraction)
             .Field("engineX", s.EnginePosition.x).Field("engineY", s.EnginePosition.y).Field("engineZ", s.EnginePosition.z)
             .Field("engineWaterLevel", s.EngineWaterLevel)
             .Field("waterLevel", s.WaterLevel)
             .RawField("points", s.PointsJson);
            AppendLine(o.ToString());
        }

        /// <summary>A one-shot water transition (entry, exit, fully flooded, engine drowned) as an event record.</summary>
        public void RecordWaterStateTransition(double elapsedSeconds, string kind, string detail)
        {
            // The transition goes under its own name: "kind" is the event's own field.
            RecordEvent("waterStateTransition", elapsedSeconds, w => w.Field("transition", kind).Field("detail", detail));
        }

        /// <summary>
        /// Writes a final end record and flushes. Idempotent.
        /// </summary>
        public void Close(string reason, double elapsedSeconds)
        {
            // A repeat call returns immediately, so at most one end record is written.
            if (_closed) return;
            // Set before writing, which makes IsActive false, so any later step, sample or event
            // call does nothing.
            _closed = true;
            JsonObjectWriter o = new JsonObjectWriter();
            o.Field("v", SchemaVersion)
             .Field("type", "end")
             .Field("step", _currentStep)
             .Field("t", elapsedSeconds)
             .Field("reason", reason)
             .Field("droppedRecordCount", _storage.DroppedRecordCount)
             .Field("truncated", _storage.IsTruncated);
            // Uses TryAppendFinal rather than AppendLine, so closing never produces a truncation
            // marker. Dropped-record and truncation totals are captured just before this call.
            _storage.TryAppendFinal(o.ToString());
            // Flushes right away, so the end record is not left waiting for Tick.
            Flush();
        }

        /// <summary>Periodic flush so an abrupt kill (crash-unload) loses at most ~flush-interval of data.</summary>
        public void Tick(float dt)
        {
            // Does not check _closed. A Tick after Close still calls the storage flush.
            _timeSinceFlush += dt;
            if (_timeSinceFlush >= _flushIntervalSeconds) Flush();
        }

        private void AppendLine(string json)
        {
            // On rejection, only the first budget overrun writes a marker. Rejections for other
            // reasons add nothing here.
            if (_storage.TryAppend(json)) return;
            if (_storage.IsTruncated && !_truncationMarkerWritten)
            {
                // The latch is set before the marker is written, so a failed marker is never
                // retried.
                _truncationMarkerWritten = true;
                // The marker has no fields beyond these. Its "t" is the last known elapsed time,
                // because the rejected line's own time is not available here.
                string marker = new JsonObjectWriter()
                    .Field("v", SchemaVersion)
                    .Field("type", "event")
                    .Field("kind", "truncated")
                    .Field("step", _currentStep)
                    .Field("t", _lastKnownElapsedSeconds)
                    .ToString();
                _storage.TryAppendFinal(marker);
                // Flushes immediately, so the marker and any earlier data reach the file before
                // recording stops.
                Flush();
                UnityEngine.Debug.LogWarning("AVIATION_BLACKBOX_ERROR: flight " + FlightId + " reached its per-flight byte budget - recording stopped for this flight (gameplay unaffected).");
            }
        }

        private void Flush()
        {
            _timeSinceFlush = 0f;
            // The warning is logged only when this flush moves storage from active to inactive and
            // an error message exists, so a write failure is reported once.
            bool wasActive = _storage.IsActive;
            _storage.Flush();
            if (wasActive && !_storage.IsActive && _storage.LastErrorMessage != null)
            {
                UnityEngine.Debug.LogWarning("AVIATION_BLACKBOX_ERROR: flight recorder write failed - recording disabled for this flight (gameplay unaffected). " + _storage.LastErrorMessage);
            }
        }

        /// <summary>
        /// Mirrors the storage counter. Close writes the same value into the end record.
        /// </summary>
        public int DroppedRecordCount { get { return _storage.DroppedRecordCount; } }

        /// <summary>
        /// Best-effort hex-lowercase SHA256 of the file at <paramref name="path"/>, or null on any I/O
        /// error. Synchronous; meant for cold paths only.
        /// </summary>
        public static string TryComputeFileFingerprint(string path)
        {
            try
            {
                if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
                using (SHA256 sha = SHA256.Create())
                using (FileStream fs = File.OpenRead(path))
                {
                    byte[] hash = sha.ComputeHash(fs);
                    StringBuilder sb = new StringBuilder(hash.Length * 2);
                    for (int i = 0; i < hash.Length; i++) sb.Append(hash[i].ToString("x2"));
                    return sb.ToString();
                }
            }
            catch (IOException)
            {
                return null;
            }
            catch (UnauthorizedAccessException)
            {
                return null;
            }
        }

        /// <summary>
        /// Per-aircraft run/session metadata stamped on every flight's header.
        /// <see cref="Sequence"/> numbers flights within <see cref="RunSessionId"/>.
        /// </summary>
        public sealed class HeaderInfo
        {
            /// <summary>
            /// Copied field by field into the header record. UtcStartIso also supplies the
            /// file-name stamp, so it must not be null.
            /// </summary>
            public string RunSessionId;
            public string AircraftId;
            /// <summary>Index of this flight within this aircraft's <see cref="RunSessionId"/>.</summary>
            public int Sequence;
            public string UtcStartIso;
            public double MonotonicStartSeconds;
            public string PluginVersion;
            public string BuildFingerprint;
            public string BundleFingerprint;
            public string GameVersion;
            public string UnityVersion;
            public float GravityY;
            public float FixedDeltaTime;
            public int SolverIterations;
            public int SolverVelocityIterations;
            public float SampleHz;
            public float TerrainPollHz;
            public long MaxBytesPerFlight;
            public long MaxTotalBytes;
            /// <summary>
            /// Written verbatim as the header's "config" value, so it must already be valid JSON or
            /// null.
            /// </summary>
            public string ConfigSnapshotJson;
        }

        /// <summary>
        /// One sample's values as filled by the caller. Each field maps to one or more keys in
        /// TryRecordSample, and nullable fields become JSON null.
        /// </summary>
        public sealed class SampleInput
        {
            public Vector3 Position;
            public Vector3 RbPosition;
            public Vector3 Forward;
            public Vector3 Up;
            public Vector3 VelocityWorld;
            public Vector3 VelocityLocal;
            public Vector3 AngularVelocityWorld;
            public Vector3 AngularVelocityLocal;
            public Vector3 AccelWorld;
            public Vector3 AngularAccelWorld;
            public Vector3 WindVelocity;
            public Quaternion Rotation;
            public Quaternion InertiaTensorRotation;
            public float? HeadingDeg;
            public float? BankDeg;
            public float PitchDeg;
            public float GroundSpeedMps;
            public float AirspeedMps;
            public float VerticalSpeedMps;
            public float AoaDeg;
            public float GroundContactFraction;
            public float GravityY;
            public float RbLinearDamping;
            public float RbAngularDamping;
            public float? SideslipDeg;
            public Vector3 InertiaTensor;
            public float? VelocityHeadingDeg;
            public float PitchInputRaw;
            public float PitchInputApplied;
            public float RollInputRaw;
            public float RollInputApplied;
            public float RudderInputRaw;
            public float RudderInputApplied;
            public float Throttle01;
            public float DismountHoldProgress01;
            public bool BrakeHeld;
            public bool WheelGroundContact;
            public bool UiBlocked;
            public bool WindEnabled;
            public bool GasHeldRaw;
            public bool GravityApplied;
            public string WindSource;
            /// <summary>
            /// When this has no value, all three ambient wind direction keys are written as null.
            /// </summary>
            public Vector3? AmbientWindDir;
            public float? AmbientWindIntensityRaw;
            public float PropellerVisualDegPerSec;
            /// <summary>
            /// Pre-serialized JSON, inserted verbatim like StormPointsJson. It must be valid JSON
            /// or null.
            /// </summary>
            public string GearProbesJson;
            public float WaterImmersion01;
            public float WaterFloodedFraction01;
            public bool EngineDrowned;
            /// <summary>
            /// Written as a plain JSON number.
            /// </summary>
            public int EngineState;
            public float EngineRpm01;
            public bool StormExtrasEnabled;
            public float StormRawIntensity01;
            public string StormPointsJson;
            public Vector3 StormGustForce;
            public Vector3 StormGustTorque;
            public string WeatherPreset;
            /// <summary>
            /// Nullable, so a missing value is written as JSON null rather than false.
            /// </summary>
            public bool? DebugWindActive;
            public bool FuelEnabled;
            public float FuelUnits;
            public float FuelCapacityUnits;
            public float FuelBurnRateUnitsPerSecond;
            public bool DamageEnabled;
            public float Health;
            public float MaxHealth;
        }
    }
}
