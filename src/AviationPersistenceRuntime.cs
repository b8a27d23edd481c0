/*
 * Keeps player-built aircraft across single-player world reloads by pairing each live aircraft
 * controller with a record in a per-world persistence session, and writing that session on world
 * saves, autosaves, new builds, stream-outs and removals. Tick drives the work: it checks
 * single-player scope, opens or replaces the session when the world UID or ZNet instance changes,
 * then on separate intervals watches live aircraft, restores pending records and autosaves. The
 * watch step probes the ground under each live aircraft and sorts it three ways: a safe pose is
 * remembered in s_lastSafe, a buried-and-falling pose is ignored, and an aircraft over unloaded
 * ground is suspended back to a pending record and destroyed. Saves use the last safe pose in
 * place of an unsafe one. Restores spawn the prefab kinematic, validate placement with at most one
 * bounded vertical lift, and hand the state to RestoreState. The per-id dictionaries belong to one
 * session, and EndSession clears them.
 */
using BepInEx;
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace ValheimAviation
{
    /// Single-player aircraft persistence session runtime. Owns the one
    /// aircraft persistence session, the timer/world-save detection, the
    /// restore scan and the stream-out classification. Every unexpected
    /// failure is caught and logged so gameplay is unaffected.
    ///
    /// Restore passes the saved state through RestoreState; the engine is off
    /// after a restore.
    internal static class AviationPersistenceRuntime
    {
        /// <summary>
        /// Seconds between restore passes. Each pass walks every pending record once, so a record
        /// that stays blocked with no backoff is retried about once a second.
        /// </summary>
        internal const double RestoreIntervalSeconds = 1.0;
        /// <summary>
        /// Seconds between autosaves. The first time Tick reaches the autosave check it only
        /// schedules the next one, so the first autosave comes at least this long after the session
        /// starts.
        /// </summary>
        internal const double AutosaveIntervalSeconds = 120.0;
        /// <summary>
        /// Watch interval. At 0.25 s, WatchLive runs at most four times per second of Tick time
        /// while a local player is present.
        /// </summary>
        internal const double WatchIntervalSeconds = 0.25;
        /// <summary>
        /// After a stream-out, TryRestore refuses the record until s_clock passes the stream-out
        /// time plus this value. A stream-out at t=100 cannot restore before t=103.
        /// </summary>
        internal const double StreamBackCooldownSeconds = 3.0;

        /// BuriedMarginMeters: an aircraft whose point is further than this
        /// BELOW loaded ground AND still falling fast is not being saved.
        /// Falling slowly at a terrain-clipped point is the wreck-on-the-ground
        /// case and is still checked as a normal snapshot.
        internal const float BuriedMarginMeters = 1.0f;
        /// <summary>
        /// Paired with BuriedMarginMeters, and both limits must be strictly exceeded. A point 1.5 m
        /// under the ground moving at 2 m/s is not buried-and-falling.
        /// </summary>
        internal const float BuriedSpeedMetersPerSecond = 3.0f;
        /// <summary>
        /// Probe heights are clamped to [-200, 600] before a ray starts 1000 m above them and runs
        /// 2000 m down. Every ray therefore starts between 800 and 1600 and ends between -1200 and
        /// -400, so it always spans at least -400 to 800.
        /// </summary>
        internal const float ProbeMinY = -200f;
        internal const float ProbeMaxY = 600f;
        /// <summary>
        /// Caps only the informational stream-out log line. EndSession resets the count, and
        /// stream-outs past the cap still happen without being logged.
        /// </summary>
        internal const int MaxStreamOutLogsPerSession = 10;
        /// <summary>
        /// Upper bound on the single restore lift. Because the sink plus LiftClearanceMeters must
        /// be at most 1.0, only sinks above 0.3 m and up to 0.97 m are lifted.
        /// </summary>
        internal const float MaxRestoreLiftMeters = 1.0f;
        /// <summary>
        /// Added on top of the measured sink, so a 0.5 m sink lifts the aircraft by 0.53 m.
        /// </summary>
        internal const float LiftClearanceMeters = 0.03f;
        /// <summary>
        /// Position and angle tolerances for SamePose. A pose that moves less than both is treated
        /// as unchanged, and its earlier sink result is reused.
        /// </summary>
        internal const float StationaryPositionEpsilon = 0.02f;
        internal const float StationaryAngleEpsilonDeg = 0.5f;
        /// <summary>
        /// After this many failed placements, TryRestore waits SlowRetryIntervalSeconds between
        /// attempts. A warning is logged when the count first reaches it.
        /// </summary>
        internal const int SlowRetryAfterAttempts = 20;
        internal const double SlowRetryIntervalSeconds = 30.0;
        internal const int MaxPlacementAttempts = 20;
        /// <summary>
        /// Sink limit used both when a live snapshot is accepted as safe and when a restore pose is
        /// validated. A sink of exactly 0.3 m is accepted.
        /// </summary>
        internal const float MaxTerrainSinkMeters = 0.3f;
        internal const float MaxPenetrationMeters = 0.15f;

        /// <summary>
        /// Supplies the aircraft prefab. While it is unset or returns null, TryRestore leaves every
        /// record pending and logs the fact once.
        /// </summary>
        internal static Func<GameObject> PrefabProvider;
        /// <summary>
        /// Called with the new GameObject after each successful restore, once the controller is
        /// already in s_live.
        /// </summary>
        internal static Action<GameObject> OnRestored;
        /// <summary>
        /// Test seam. When set, it replaces the BepInEx-rooted directory that BaseDir returns.
        /// </summary>
        internal static Func<string> DebugBaseDirOverride;
        /// <summary>
        /// Test seam. When set, it replaces the ZNet checks in CurrentScope completely, including
        /// the exception handling.
        /// </summary>
        internal static Func<ScopeInfo> DebugScopeOverride;
        internal static Func<bool> DebugLocalPlayerPresentOverride;
        /// <summary>
        /// Test seam. When set, Probe asks it instead of ZoneSystem whether a point is loaded, and
        /// a false answer ends the probe.
        /// </summary>
        internal static Func<Vector3, bool> DebugTerrainReadyOverride;
        /// <summary>
        /// Test seam. When set, Probe and GroundQuery both use it in place of the raycast support
        /// query.
        /// </summary>
        internal static AviationSpawnPlacement.GroundHeightQuery DebugGroundQueryOverride;

        /// <summary>
        /// Live aircraft keyed by persistent id; an entry means this session holds the live claim.
        /// A destroyed Unity object compares equal to null, and WatchLive prunes such entries.
        /// </summary>
        private static readonly Dictionary<string, AviationController> s_live =
            new Dictionary<string, AviationController>();
        /// <summary>
        /// Keys already used by LogOnce. DebugWasSnapshotRejected also reads it for "sunk-" keys.
        /// EndSession does not clear it, so a once-only message stays silent in later sessions
        /// until DebugReset.
        /// </summary>
        private static readonly HashSet<string> s_logged = new HashSet<string>();
        /// <summary>
        /// Failed placement count per id. TryRestore uses it to choose the retry delay, and a
        /// successful restore or a removal deletes the entry.
        /// </summary>
        private static readonly Dictionary<string, int> s_placementAttempts = new Dictionary<string, int>();
        /// <summary>
        /// Ids whose restore failed in RestoreState or threw. TryRestore skips them until
        /// EndSession or DebugReset clears the set.
        /// </summary>
        private static readonly HashSet<string> s_gaveUp = new HashSet<string>();
        /// Latest safe pose per id (terrain loaded, ground at-or-below the
        /// aircraft). A stream-out or a save of an unsafe moment persists this
        /// pose instead.
        private static readonly Dictionary<string, AviationAircraftState> s_lastSafe =
            new Dictionary<string, AviationAircraftState>();
        /// After a stream-out the live object is gone; this throttles the
        /// stream-back so it is never an instant suspend-resume loop.
        private static readonly Dictionary<string, double> s_notBefore = new Dictionary<string, double>();
        /// Last pose per id whose terrain sink was measured and accepted.
        private static readonly Dictionary<string, AviationAircraftState> s_sinkChecked =
            new Dictionary<string, AviationAircraftState>();
        /// <summary>
        /// Cached layer mask, with -1 meaning not yet computed. SurfaceMask fills it on first use
        /// and DebugReset clears it.
        /// </summary>
        private static int s_surfaceMask = -1;

        private static AviationPersistenceSession s_session;
        /// <summary>
        /// World UID of the current session, kept for the end-of-session log.
        /// </summary>
        private static long s_sessionUid;
        /// <summary>
        /// GetInstanceID of the ZNet object when the session started. A new ZNet object with the
        /// same world UID yields a different token, so EnsureSession opens a fresh session.
        /// </summary>
        private static int s_sessionToken;
        /// <summary>
        /// Next due times on Tick's clock. Zero makes the first Tick run each check at once, and it
        /// also marks the autosave as not yet scheduled.
        /// </summary>
        private static double s_nextRestoreAt;
        private static double s_nextAutosaveAt;
        private static double s_nextWatchAt;
        /// <summary>
        /// Time of the latest Tick that passed the player and timeScale gates. TryRestore compares
        /// cooldowns against it, not against live time.
        /// </summary>
        private static double s_clock;
        private static int s_streamOutLogs;
        /// <summary>
        /// Guards Install so the world-save handler is subscribed at most once.
        /// </summary>
        private static bool s_installed;

        /// <summary>
        /// Result of CurrentScope: either Ok with the world Uid and SessionToken, or Ok false with
        /// a Reason that callers log or pass on.
        /// </summary>
        internal struct ScopeInfo
        {
            public bool Ok;
            public long Uid;
            public int SessionToken;
            public string Reason;
        }

        internal static AviationPersistenceSession DebugSession
        {
            get { return s_session; }
        }

        /// <summary>
        /// Number of successful restores since DebugReset. EndSession does not reset it.
        /// </summary>
        internal static int DebugRestoredCount { get; private set; }

        internal static int DebugLiveCount
        {
            get { return s_live.Count; }
        }

        internal static int DebugStreamOutCount { get; private set; }

        internal static bool DebugHasLastSafe(string id)
        {
            return s_lastSafe.ContainsKey(id);
        }

        /// <summary>
        /// Returns 0 when no failed placement is counted for the id.
        /// </summary>
        internal static int DebugPlacementAttempts(string id)
        {
            int attempts;
            if (!s_placementAttempts.TryGetValue(id, out attempts))
            {
                return 0;
            }
            return attempts;
        }

        internal static int DebugAdjustedRestoreCount { get; private set; }

        internal static int DebugSinkMeasureCount { get; private set; }

        internal static IReadOnlyDictionary<string, AviationController> DebugLive
        {
            get { return s_live; }
        }

        /// <summary>
        /// True only while a session exists, the id has a live claim in s_live, and the session has
        /// not marked the id removed.
        /// </summary>
        internal static bool IsLiveTracked(string id)
        {
            return s_session != null && !string.IsNullOrEmpty(id) && s_live.ContainsKey(id) && !s_session.IsRemoved(id);
        }

        internal static int DebugDecayExpiredCount { get; private set; }

        internal static string NewAircraftId()
        {
            // The "N" format gives 32 hex digits with no hyphens.
            return Guid.NewGuid().ToString("N");
        }

        /// <summary>
        /// Only the first call with a given key logs; later calls are dropped. Callers build keys
        /// from ids, world UIDs, counts or health bands so that each distinct condition logs once.
        /// </summary>
        private static void LogOnce(string key, string message, bool warning = false)
        {
            if (!s_logged.Add(key))
            {
                return;
            }
            if (warning)
            {
                Debug.LogWarning(message);
                return;
            }
            Debug.Log(message);
        }

        internal static string BaseDir()
        {
            if (DebugBaseDirOverride != null)
            {
                return DebugBaseDirOverride();
            }
            // With no override this is <BepInEx root>/ValheimAviation/persistence.
            return Path.Combine(Paths.BepInExRootPath, "ValheimAviation", "persistence");
        }

        private static ScopeInfo CurrentScope()
        {
            if (DebugScopeOverride != null)
            {
                return DebugScopeOverride();
            }
            // Any exception during detection becomes a not-Ok scope with its message, so Tick ends
            // the session instead of failing.
            try
            {
                var net = ZNet.instance;
                if (net == null)
                {
                    return new ScopeInfo { Reason = "no ZNet instance (not in a world)" };
                }
                // The single-player test runs before the dedicated test, so a multiplayer server
                // is reported as not single-player.
                if (!ZNet.IsSinglePlayer)
                {
                    return new ScopeInfo { Reason = "not a single-player session (client, dedicated server or hosted multiplayer) - aircraft persistence is single-player only" };
                }
                if (net.IsDedicated())
                {
                    return new ScopeInfo { Reason = "dedicated server" };
                }
                var world = ZNet.World;
                // A missing world or a zero UID counts as unavailable, so no session opens for it.
                if (world == null || world.m_uid == 0L)
                {
                    return new ScopeInfo { Reason = "world identity (UID) is unavailable" };
                }
                // The token is the ZNet component's instance id; EnsureSession compares it
                // together with the UID.
                return new ScopeInfo { Ok = true, Uid = world.m_uid, SessionToken = net.GetInstanceID() };
            }
            catch (Exception e)
            {
                return new ScopeInfo { Reason = "scope detection threw: " + e.Message };
            }
        }

        private static bool LocalPlayerPresent()
        {
            if (DebugLocalPlayerPresentOverride != null)
            {
                return DebugLocalPlayerPresentOverride();
            }
            // Tick does no watching, restoring or autosaving while this is false.
            return Player.m_localPlayer != null;
        }

        internal static void DebugSetSurfaceClassifier(Func<Collider, int> classifier)
        {
            DebugSurfaceClassifier = classifier;
        }

        /// <summary>
        /// Only the sink rejection in IsSafeSnapshot logs under a "sunk-" key, so its presence
        /// marks a rejected snapshot for that id.
        /// </summary>
        internal static bool DebugWasSnapshotRejected(string id)
        {
            return s_logged.Contains("sunk-" + id);
        }

        /// Surface classification by ACTUAL collider ownership:
        ///   Ignore  - triggers and colliders attached to a rigidbody.
        ///   Terrain - a Heightmap belongs to the collider's object.
        ///   Built   - any other static collider: room floor, hull slab,
        ///             foundation.
        internal const int SurfaceIgnore = 0;
        internal const int SurfaceTerrain = 1;
        internal const int SurfaceBuilt = 2;

        /// How far a built-support point may sit ABOVE the requested position and
        /// still count as support.
        internal const float BuiltSupportOvershootMeters = 1.0f;

        /// Test seam: when set, replaces the collider classification (built
        /// colliders cannot be fabricated in a static fixture).
        internal static System.Func<Collider, int> DebugSurfaceClassifier;

        /// Classify a hit collider by real ownership (see Surface* above).
        internal static int ClassifySurface(Collider c)
        {
            // Triggers and rigidbody colliders are dropped before the test classifier is
            // consulted, so the seam can never turn a moving body into ground.
            if (c == null || c.isTrigger || c.attachedRigidbody != null)
            {
                return SurfaceIgnore;
            }
            if (DebugSurfaceClassifier != null)
            {
                return DebugSurfaceClassifier(c);
            }
            // A static collider that has a Heightmap is terrain; every other static collider
            // counts as built.
            return c.GetComponent<Heightmap>() != null ? SurfaceTerrain : SurfaceBuilt;
        }

        private static int SurfaceMask()
        {
            // Computed once and then reused by every TrySupportHeight call until DebugReset.
            if (s_surfaceMask < 0)
            {
                s_surfaceMask = LayerMask.GetMask(new[]
                {
                    "Default", "static_solid", "Default_small", "piece", "terrain"
                });
            }
            return s_surfaceMask;
        }

        /// Highest support surface at `point`: the higher of the highest terrain
        /// hit and the highest built hit no more than BuiltSupportOvershootMeters
        /// above the point. Returns false when no terrain is hit.
        internal static bool TrySupportHeight(Vector3 point, out float supportY)
        {
            supportY = float.NegativeInfinity;
            float terrainY = float.NegativeInfinity;
            float builtY = float.NegativeInfinity;
            // The ray starts 1000 m above the clamped point, so surfaces above the aircraft are
            // hit too. Terrain hits have no height cap, which means terrain above a buried
            // aircraft still reports its height.
            var start = new Vector3(point.x, Mathf.Clamp(point.y, ProbeMinY, ProbeMaxY) + 1000f, point.z);
            var hits = Physics.RaycastAll(start, Vector3.down, 2000f, SurfaceMask(), QueryTriggerInteraction.Ignore);
            foreach (var h in hits)
            {
                // RaycastAll returns hits in no set order, so a running maximum is kept for each
                // class.
                int cls = ClassifySurface(h.collider);
                if (cls == SurfaceTerrain)
                {
                    terrainY = Mathf.Max(terrainY, h.point.y);
                }
                else if (cls == SurfaceBuilt && h.point.y <= point.y + BuiltSupportOvershootMeters)
                {
                    // Built hits more than 1 m above the point are skipped, so a roof over the
                    // aircraft is not support. Example: point y=10, terrain 8, a floor at 10.8 and
                    // a roof at 14 give builtY=10.8 and supportY=10.8.
                    builtY = Mathf.Max(builtY, h.point.y);
                }
            }
            // Built hits alone are not enough. With no terrain under the ray, the result is false
            // even over a floor.
            if (float.IsNegativeInfinity(terrainY))
            {
                return false;
            }
            supportY = Mathf.Max(terrainY, builtY);
            return true;
        }

        /// True ONLY when the streamed area is loaded (ZoneSystem zone or the
        /// debug terrain seam) AND a support height is found. A raycast miss or
        /// unloaded terrain returns false.
        private static bool Probe(Vector3 pos, out float groundY)
        {
            groundY = 0f;
            // The zone check and the seams receive the clamped point. The raycast receives the
            // original point, and TrySupportHeight applies the same clamp itself.
            var checkPos = new Vector3(pos.x, Mathf.Clamp(pos.y, ProbeMinY, ProbeMaxY), pos.z);
            // A false answer from the terrain seam wins before anything else.
            if (DebugTerrainReadyOverride != null && !DebugTerrainReadyOverride(checkPos))
            {
                return false;
            }
            // The ground seam replaces both the zone check and the raycast. By this point only the
            // terrain seam can have rejected the point.
            if (DebugGroundQueryOverride != null)
            {
                return DebugGroundQueryOverride(checkPos, out groundY);
            }
            // The real ZoneSystem check runs only when no terrain seam is set; a missing
            // ZoneSystem counts as not loaded.
            if (DebugTerrainReadyOverride == null)
            {
                var zs = ZoneSystem.instance;
                if (zs == null || !zs.IsZoneLoaded(checkPos))
                {
                    return false;
                }
            }
            return TrySupportHeight(pos, out groundY);
        }

        /// True only when a terrain surface is actually present and loaded.
        private static bool TerrainReady(Vector3 pos)
        {
            // Same answer as Probe with the height discarded, so TryRestore also treats missing
            // ground as not ready.
            float unused;
            return Probe(pos, out unused);
        }

        /// Production ground query for the restore gate and the sink check:
        /// terrain or built support via TrySupportHeight.
        private static AviationSpawnPlacement.GroundHeightQuery GroundQuery()
        {
            // The seam is checked on every call. Otherwise one lambda is created on first use and
            // cached in _groundQuery for reuse.
            return DebugGroundQueryOverride
                ?? _groundQuery
                ?? (_groundQuery = (Vector3 p, out float y) =>
                {
                    return TrySupportHeight(p, out y);
                });
        }

        private static AviationSpawnPlacement.GroundHeightQuery _groundQuery;

        /// The same ground query, for the placement check of a newly assembled aircraft.
        internal static AviationSpawnPlacement.GroundHeightQuery PlacementGroundQuery() => GroundQuery();

        /// Highest STATIC collider point at or below `pos` (terrain + pieces).
        /// Rigidbody props/creature colliders are ignored - a standing NPC
        /// under a wreck must not count as ground.
        internal static bool TryStaticGround(Vector3 pos, out float groundY)
        {
            // Unlike TrySupportHeight, there is no terrain/built split and no overshoot cap, and
            // the layer mask is rebuilt on each call. The result is the highest non-rigidbody hit
            // anywhere on the ray.
            groundY = float.NegativeInfinity;
            var start = new Vector3(pos.x, Mathf.Clamp(pos.y, ProbeMinY, ProbeMaxY) + 1000f, pos.z);
            int mask = LayerMask.GetMask(new[]
            {
                "Default", "static_solid", "Default_small", "piece", "terrain"
            });
            var hits = Physics.RaycastAll(start, Vector3.down, 2000f, mask, QueryTriggerInteraction.Ignore);
            foreach (var h in hits)
            {
                if (h.collider.attachedRigidbody != null)
                {
                    continue;
                }
                groundY = Mathf.Max(groundY, h.point.y);
            }
            return !float.IsNegativeInfinity(groundY);
        }

        /// Below loaded ground by more than the margin AND still falling fast.
        private static bool IsBuriedAndFalling(Vector3 pos, float groundY, float speed)
        {
            // Both comparisons are strict. Ground at 5, y=3.9 and speed 4 is buried-and-falling;
            // y=4.0 is not, because it is not below 5 - 1.
            return pos.y < groundY - BuriedMarginMeters && speed > BuriedSpeedMetersPerSecond;
        }

        private static float SpeedOf(AviationController c)
        {
            // A null controller or one without a Rigidbody gives speed 0, so it can never be
            // buried-and-falling.
            var rb = c != null ? c.GetComponent<Rigidbody>() : null;
            return rb != null ? rb.linearVelocity.magnitude : 0f;
        }

        /// True when the snapshot is safe to keep as the latest saved pose: the
        /// aircraft is not buried and falling, and it is not sunk into the
        /// terrain deeper than MaxTerrainSinkMeters.
        private static bool IsSafeSnapshot(string id, AviationController c, AviationAircraftState s, float groundY)
        {
            // Checks run from cheap to expensive: buried-and-falling, then height above ground,
            // then the cached pose, and only then a sink measurement.
            var pos = new Vector3(s.X, s.Y, s.Z);
            if (IsBuriedAndFalling(pos, groundY, SpeedOf(c)))
            {
                return false;
            }
            // Well above the ground no sink measurement is needed. Bounded: the
            // sink measurement runs once per pose change, not per tick.
            if (pos.y > groundY + 4f)
            {
                // More than 4 m above the support height, the pose is accepted without measuring,
                // and nothing is cached.
                return true;
            }
            AviationAircraftState measured;
            // The cached result is reused only when the new pose is within the SamePose tolerances
            // of the last accepted one, so a parked aircraft is measured once.
            if (s_sinkChecked.TryGetValue(id, out measured) && SamePose(measured, s))
            {
                return true;
            }
            DebugSinkMeasureCount++;
            int samples;
            Vector3 sinkPoint;
            // The measurement runs on the aircraft's own object against the same ground query that
            // the restore gate uses.
            float sink = AviationSpawnPlacement.MeasureTerrainSink(c.gameObject, GroundQuery(), AviationSpawnPlacement.MaxSinkProbePoints, out samples, out sinkPoint);
            // When no sample was taken, the pose is accepted. Only a measured sink above 0.3 m
            // rejects it.
            if (samples > 0 && sink > MaxTerrainSinkMeters)
            {
                LogOnce("sunk-" + id,
                        $"AVIATION_PERSISTENCE: aircraft {id} is {sink:F2} m into the terrain at {sinkPoint} " +
                        $"(limit {MaxTerrainSinkMeters:F2} m) - this pose is NOT recorded as safe; the previous safe pose is kept.", true);
                return false;
            }
            // Only accepted poses are cached. A rejected pose is measured again on each check,
            // although the warning appears once per id.
            s_sinkChecked[id] = s;
            return true;
        }

        private static bool SamePose(AviationAircraftState a, AviationAircraftState b)
        {
            // Both must hold: positions within 2 cm and rotations within 0.5 degrees.
            return Vector3.Distance(new Vector3(a.X, a.Y, a.Z), new Vector3(b.X, b.Y, b.Z))
                   < StationaryPositionEpsilon
                && Quaternion.Angle(
                       new Quaternion(a.Qx, a.Qy, a.Qz, a.Qw),
                       new Quaternion(b.Qx, b.Qy, b.Qz, b.Qw)) < StationaryAngleEpsilonDeg;
        }

        internal static void Install()
        {
            // A repeated Install is a no-op, so the handler is never added twice.
            if (s_installed)
            {
                return;
            }
            s_installed = true;
            ZNet.WorldSaveStarted += OnWorldSaveStarted;
        }

        internal static void Uninstall()
        {
            // Unsubscribes only what Install added, and swallows any exception from the removal so
            // that EndSession still runs.
            if (s_installed)
            {
                try
                {
                    ZNet.WorldSaveStarted -= OnWorldSaveStarted;
                }
                catch
                {
                }
            }
            s_installed = false;
            // Plugin unload: no final save is made here; the last successful
            // write stands.
            EndSession("plugin unload");
        }

        /// Session end (scene change / world switch / plugin unload). Drops
        /// every live claim and all session-local memory; nothing is written.
        internal static void EndSession(string why)
        {
            // Runs even when there is no session, so every Uninstall and every lost scope calls
            // AviationBreakup.DestroyAll.
            AviationBreakup.DestroyAll(false);
            if (s_session != null)
            {
                Debug.Log($"AVIATION_PERSISTENCE: session for world {s_sessionUid} ended ({why}); nothing was written or erased.");
            }
            // The LogOnce keys, world UID, token and debug counters are left as they are; only
            // live claims, per-id memory and timers are cleared.
            s_session = null;
            s_live.Clear();
            s_lastSafe.Clear();
            s_notBefore.Clear();
            s_sinkChecked.Clear();
            s_placementAttempts.Clear();
            s_gaveUp.Clear();
            s_nextRestoreAt = 0.0;
            s_nextAutosaveAt = 0.0;
            s_nextWatchAt = 0.0;
            s_streamOutLogs = 0;
        }

        private static void OnWorldSaveStarted()
        {
            try
            {
                var scope = CurrentScope();
                // Only a save of the same world and the same ZNet instance as the open session
                // triggers a write. Before the first Tick opens a session, world saves do nothing
                // here.
                if (!scope.Ok || s_session == null
                    || s_session.WorldUid != scope.Uid.ToString() || s_sessionToken != scope.SessionToken)
                {
                    return;
                }
                SaveNow("world save");
            }
            catch (Exception e)
            {
                Debug.LogWarning("AVIATION_PERSISTENCE: world-save hook threw (gameplay unaffected): " + e.Message);
            }
        }

        private static AviationPersistenceSession EnsureSession(ScopeInfo scope)
        {
            var uid = scope.Uid.ToString();
            // Reuse needs both the UID and the token to match; otherwise the old session is ended
            // before a new one is created.
            if (s_session != null && s_session.WorldUid == uid && s_sessionToken == scope.SessionToken)
            {
                return s_session;
            }
            if (s_session != null)
            {
                EndSession("world/session changed");
            }
            s_sessionUid = scope.Uid;
            s_sessionToken = scope.SessionToken;
            // Creating the session loads this world's sidecar. Setting LiveCaptureProvider to
            // CaptureLive makes every later save collect the live aircraft states through this
            // class.
            s_session = new AviationPersistenceSession(BaseDir(), uid,
                AviationConfig.MaxHealth, AviationConfig.FuelCapacityUnits)
            {
                LiveCaptureProvider = CaptureLive
            };
            var load = s_session.Loaded;
            // Records with Valid status count as restorable and all others as preserved-only. For
            // example, 3 valid records and 1 of another status log "3 restorable + 1
            // preserved-only".
            int restorable = 0, preserved = 0;
            foreach (var r in s_session.Records)
            {
                if (r.Status == RecordStatus.Valid)
                {
                    restorable++;
                }
                else
                {
                    preserved++;
                }
                // A decay note does not drop the record; it is only reported as a warning per
                // record.
                if (r.DecayNote != null)
                {
                    Debug.LogWarning($"AVIATION_DECAY: record {r.Id}: {r.DecayNote}. The aircraft is kept; its decay history starts from zero.");
                }
            }
            Debug.Log($"AVIATION_PERSISTENCE: session started for world {uid} (single-player). " +
                      $"sidecar='{AviationPersistenceStore.PathFor(s_session.Dir, uid)}' status={load.Status}" +
                      $"{(load.Detail != null ? " (" + load.Detail + ")" : "")} " +
                      $"records={restorable} restorable + {preserved} preserved-only.");
            // When the sidecar is save-blocked, the session still opens and pending records can
            // still be restored, but saves are refused.
            if (s_session.SaveBlocked)
            {
                Debug.LogWarning($"AVIATION_PERSISTENCE: the sidecar for this world is {load.Status}; it is left exactly as found and NOT " +
                                 $"overwritten - aircraft will not be saved this session. Fix or move the file " +
                                 $"(a .bak of the previous good save may sit beside it; it is never loaded automatically).");
            }
            return s_session;
        }

        /// Capture of the live aircraft for a save: a safe snapshot is kept as
        /// is and remembered as the latest safe pose; an unsafe one gets the
        /// latest safe pose, or null when there is none. A controller without
        /// a captured state yields null.
        private static IEnumerable<KeyValuePair<string, AviationAircraftState?>> CaptureLive()
        {
            // An iterator, so nothing runs until the session enumerates it during a save. Each
            // live aircraft yields one entry, and the entry is null when no usable pose exists.
            foreach (var kv in s_live)
            {
                if (kv.Value == null)
                {
                    continue;
                }
                var captured = kv.Value.CaptureState();
                if (!captured.HasValue)
                {
                    yield return new KeyValuePair<string, AviationAircraftState?>(kv.Key, null);
                    continue;
                }
                var state = captured.Value;
                float groundY;
                // A failed probe, such as over unloaded terrain, takes the same path as an unsafe
                // snapshot and falls back to the last safe pose.
                bool probed = Probe(new Vector3(state.X, state.Y, state.Z), out groundY);
                if (probed && IsSafeSnapshot(kv.Key, kv.Value, state, groundY))
                {
                    s_lastSafe[kv.Key] = state;
                }
                else
                {
                    AviationAircraftState last;
                    if (s_lastSafe.TryGetValue(kv.Key, out last))
                    {
                        // Only position and rotation are replaced, so health, fuel and the other
                        // fields keep their current captured values.
                        SetPose(ref state, last);
                    }
                    else
                    {
                        yield return new KeyValuePair<string, AviationAircraftState?>(kv.Key, null);
                        continue;
                    }
                }
                yield return new KeyValuePair<string, AviationAircraftState?>(kv.Key, state);
            }
        }

        private static void SetPose(ref AviationAircraftState target, AviationAircraftState from)
        {
            target.X = from.X;
            target.Y = from.Y;
            target.Z = from.Z;
            target.Qx = from.Qx;
            target.Qy = from.Qy;
            target.Qz = from.Qz;
            target.Qw = from.Qw;
        }

        private static void SaveNow(string why)
        {
            // With no session there is nothing to write, and the call returns silently.
            if (s_session == null)
            {
                return;
            }
            if (s_session.Save())
            {
                // A successful save with UnsavedIds means the file hit MaxRecords. The log key
                // includes the count, so a change in how many are left out logs again.
                if (s_session.UnsavedIds.Count > 0)
                {
                    LogOnce("capacity-" + s_session.WorldUid + "-" + s_session.UnsavedIds.Count,
                            $"AVIATION_PERSISTENCE: saved ({why}) - {s_session.Records.Count} record(s) but the " +
                            $"file is AT CAPACITY ({AviationPersistenceStore.MaxRecords}): {s_session.UnsavedIds.Count} live aircraft " +
                            $"are NOT saved and will be lost on reload: {string.Join(", ", s_session.UnsavedIds)}. " +
                            $"Existing records were not overwritten.", true);
                }
                else
                {
                    Debug.Log($"AVIATION_PERSISTENCE: saved ({why}) - {s_session.Records.Count} record(s).");
                }
                return;
            }
            // A blocked sidecar is a STANDING condition - say why exactly once
            // per world instead of on every save.
            if (s_session.SaveBlocked)
            {
                LogOnce("blocked-save-" + s_session.WorldUid, "AVIATION_PERSISTENCE: " + s_session.LastSaveError, true);
                return;
            }
            Debug.LogWarning($"AVIATION_PERSISTENCE: save FAILED ({why}) - {s_session.LastSaveError}. " +
                             $"Previous file untouched; gameplay unaffected; will retry at the next save.");
        }

        /// Called right after a player-built aircraft is accepted: remembers
        /// the new live claim and writes immediately. True only when that
        /// write succeeded with this aircraft's record in it.
        internal static bool RegisterNew(AviationController controller)
        {
            // The order matters. The controller joins s_live, its first capture seeds s_lastSafe
            // without a probe, and the session registers the claim before the save, so that first
            // save already carries a pose.
            try
            {
                if (controller == null || string.IsNullOrEmpty(controller.PersistentId))
                {
                    return false;
                }
                var scope = CurrentScope();
                if (!scope.Ok)
                {
                    return false;
                }
                var session = EnsureSession(scope);
                s_live[controller.PersistentId] = controller;
                var captured = controller.CaptureState();
                if (captured.HasValue)
                {
                    s_lastSafe[controller.PersistentId] = captured.Value;
                }
                session.RegisterLive(controller.PersistentId);
                // The immediate write puts the new aircraft on disk before any autosave.
                SaveNow("new aircraft");
                // A successful save wrote exactly Records, so the aircraft is saved when its record is
                // there (it is not when the file was at capacity or its state was refused).
                return session.LastSaveOk && session.Records.Exists(r => r.Id == controller.PersistentId);
            }
            catch (Exception e)
            {
                Debug.LogWarning("AVIATION_PERSISTENCE: register threw (gameplay unaffected): " + e.Message);
                return false;
            }
        }

        /// Whether a newly built aircraft could be saved now: single-player
        /// scope, a sidecar that may be written, and room in it for one more
        /// record.
        internal static bool CanAcceptNewAircraft(out string problem)
        {
            // Calling this opens or replaces the session as a side effect, because EnsureSession
            // runs before the checks.
            problem = null;
            try
            {
                var scope = CurrentScope();
                if (!scope.Ok)
                {
                    problem = scope.Reason;
                    return false;
                }
                var session = EnsureSession(scope);
                if (session.SaveBlocked)
                {
                    problem = $"the aircraft file of this world is {session.Loaded.Status} and is kept as found, so no aircraft can be saved";
                    return false;
                }
                // Uses >=, so at exactly MaxRecords stored records a new aircraft is refused.
                if (session.Records.Count >= AviationPersistenceStore.MaxRecords)
                {
                    problem = $"this world already holds the most aircraft that can be saved ({AviationPersistenceStore.MaxRecords})";
                    return false;
                }
                return true;
            }
            catch (Exception e)
            {
                problem = "the persistence check threw: " + e.Message;
                return false;
            }
        }

        /// Destruction of an aircraft with a paid receipt. The record removal
        /// and a pending salvage entry go into one save; only once that save
        /// holds are the items dropped and the entry retired, so a reload can
        /// never bring back both the aircraft and its items.
        internal static AviationPersistenceSession.SalvageBegin RetireWithSalvage(string id, AviationReceiptLine[] receipt, Vector3 centre, string source, out int drops)
        {
            // Returns Refused and drops nothing when there is no session or no id.
            drops = 0;
            try
            {
                if (s_session == null || string.IsNullOrEmpty(id))
                {
                    Debug.LogWarning($"AVIATION_SALVAGE: aircraft {id} destroyed ({source}) outside a persistence session - its items are not returned.");
                    return AviationPersistenceSession.SalvageBegin.Refused;
                }
                // The same session-local cleanup as RecordRemoval.
                s_live.Remove(id);
                // Per-id memory is dropped before BeginSalvage, so watch and restore passes no
                // longer touch this id whatever the salvage outcome. s_gaveUp is not changed.
                s_lastSafe.Remove(id);
                s_notBefore.Remove(id);
                s_sinkChecked.Remove(id);
                s_placementAttempts.Remove(id);
                var begin = s_session.BeginSalvage(id, receipt, centre.x, centre.y, centre.z, out string error);
                switch (begin)
                {
                    // The items are released only after the removal and pending entry are saved. A
                    // failed retire leaves the entry in the file and logs a warning.
                    case AviationPersistenceSession.SalvageBegin.Persisted:
                        drops = AviationSalvage.Release(receipt, centre, id, source);
                        if (!s_session.TryRetireSalvage(id, out _, out string retireError))
                        {
                            Debug.LogWarning($"AVIATION_SALVAGE: aircraft {id}: the items were returned but the pending entry could not be retired ({retireError}); it stays in the file.");
                        }
                        break;
                    // The save failed, so the salvage stays pending and nothing is dropped in this
                    // call.
                    case AviationPersistenceSession.SalvageBegin.Held:
                        Debug.LogWarning($"AVIATION_SALVAGE: aircraft {id} destroyed ({source}) but the save failed ({error}); its salvage is held pending and nothing is dropped now.");
                        break;
                    case AviationPersistenceSession.SalvageBegin.Refused:
                        // The aircraft is gone either way; its record must not bring it back after a reload.
                        Debug.LogWarning($"AVIATION_SALVAGE: aircraft {id} destroyed ({source}); salvage refused ({error}) - its items are not returned.");
                        // With salvage refused, an ordinary removal is recorded so the record
                        // cannot restore the aircraft after a reload.
                        RecordRemoval(id, "destroyed; salvage refused");
                        break;
                    // Any other outcome is logged as already handled and drops nothing.
                    default:
                        Debug.Log($"AVIATION_SALVAGE: aircraft {id} destroyed ({source}); its salvage was already handled.");
                        break;
                }
                return begin;
            }
            catch (Exception e)
            {
                Debug.LogWarning("AVIATION_SALVAGE: filing the salvage threw (gameplay unaffected): " + e.Message);
                return AviationPersistenceSession.SalvageBegin.Refused;
            }
        }

        /// Removal is durable: a genuinely removed aircraft must not silently
        /// return after reload.
        internal static void RecordRemoval(string id, string why)
        {
            // Per-id memory is cleared first, then the session records the removal; the log
            // reports whether that write succeeded.
            try
            {
                if (s_session == null || string.IsNullOrEmpty(id))
                {
                    return;
                }
                s_live.Remove(id);
                s_lastSafe.Remove(id);
                s_notBefore.Remove(id);
                s_sinkChecked.Remove(id);
                s_placementAttempts.Remove(id);
                bool ok = s_session.RecordRemoval(id);
                Debug.Log($"AVIATION_PERSISTENCE: aircraft {id} removed from the sidecar ({why}); write {(ok ? "succeeded" : "FAILED (" + s_session.LastSaveError + ") - it stays removed for this session")}.");
            }
            catch (Exception e)
            {
                Debug.LogWarning("AVIATION_PERSISTENCE: removal record threw (gameplay unaffected): " + e.Message);
            }
        }

        /// Periodic tick: watches live aircraft, runs the restore pass and the
        /// autosave on their own intervals while a local player is present and
        /// time is running.
        internal static void Tick(double now)
        {
            // Every exception is caught and logged, so a failure in any pass leaves the game loop
            // running.
            try
            {
                var scope = CurrentScope();
                if (!scope.Ok)
                {
                    // Losing scope, for example leaving the world, ends the session with the
                    // scope's reason.
                    if (s_session != null)
                    {
                        EndSession(scope.Reason ?? "scope lost");
                    }
                    return;
                }
                // The session opens before the player and timeScale gate, so it exists even while
                // paused or before the player spawns.
                var session = EnsureSession(scope);
                // A paused game (timeScale 0) or no local player skips every timed pass and leaves
                // s_clock unchanged.
                if (!LocalPlayerPresent() || Time.timeScale <= 0f)
                {
                    return;
                }
                s_clock = now;
                if (now >= s_nextWatchAt)
                {
                    // The next due time is now plus the interval, not the previous due time plus
                    // the interval, so a long gap never triggers a burst of catch-up runs.
                    s_nextWatchAt = now + WatchIntervalSeconds;
                    WatchLive(session, now);
                }
                if (now >= s_nextRestoreAt)
                {
                    s_nextRestoreAt = now + RestoreIntervalSeconds;
                    RestorePass(session);
                }
                if (now >= s_nextAutosaveAt)
                {
                    // The first autosave check only schedules, and no save happens while no
                    // aircraft is live.
                    if (s_nextAutosaveAt > 0 && s_live.Count > 0)
                    {
                        SaveNow("autosave");
                    }
                    s_nextAutosaveAt = now + AutosaveIntervalSeconds;
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning("AVIATION_PERSISTENCE: tick threw (gameplay unaffected): " + e.Message);
            }
        }

        internal static void WatchLive(AviationPersistenceSession session, double now)
        {
            // Both lists are created only when needed, and changes to s_live wait until the loop
            // ends because a Dictionary cannot change while it is enumerated.
            List<string> toStream = null;
            List<string> destroyedLive = null;
            foreach (var kv in s_live)
            {
                var c = kv.Value;
                // A Unity-destroyed controller compares equal to null here, and its id is
                // collected for claim release.
                if (c == null)
                {
                    (destroyedLive = destroyedLive ?? new List<string>()).Add(kv.Key);
                    continue;
                }
                // An aircraft marked destroyed is skipped with no change to any state.
                if (c.IsDestroyed)
                {
                    continue;
                }
                var captured = c.CaptureState();
                if (!captured.HasValue)
                {
                    continue;
                }
                var state = captured.Value;
                var pos = new Vector3(state.X, state.Y, state.Z);
                float groundY;
                // With ground found, the pose is classified. With no ground found, the aircraft is
                // streamed out, unless the local player is piloting it; such an aircraft is never
                // suspended.
                bool probed = Probe(pos, out groundY);
                if (probed)
                {
                    // Terrain loaded: a BURIED, still-falling point is logged and
                    // the previous safe pose is kept.
                    if (IsBuriedAndFalling(pos, groundY, SpeedOf(c)))
                    {
                        LogOnce("buried-" + kv.Key,
                                $"AVIATION_PERSISTENCE: aircraft {kv.Key} is below the surface and falling at " +
                                $"{pos} - that pose is NOT saved; the latest safe pose is kept.", true);
                    }
                    else if (IsSafeSnapshot(kv.Key, c, state, groundY))
                    {
                        s_lastSafe[kv.Key] = state;
                    }
                }
                else if (!c.IsPilotedByLocalPlayer())
                {
                    // Ground absent and not piloted by the local player: stream out.
                    (toStream = toStream ?? new List<string>()).Add(kv.Key);
                }
            }
            if (destroyedLive != null)
            {
                foreach (var id in destroyedLive)
                {
                    s_live.Remove(id);
                    s_lastSafe.Remove(id);
                    s_sinkChecked.Remove(id);
                    // Releasing the claim without recording a removal lets RestorePass bring the
                    // saved record back later.
                    session.ReleaseClaim(id);
                    Debug.Log($"AVIATION_PERSISTENCE: aircraft {id} lost its scene object unexpectedly; released stale live claim for normal saved-state recovery (not a removal).");
                }
            }
            if (toStream != null)
            {
                foreach (var id in toStream)
                {
                    // Each stream-out saves and destroys its own aircraft, which is why this runs
                    // after the enumeration has finished.
                    StreamOut(session, id, now);
                }
            }
        }

        private static void StreamOut(AviationPersistenceSession session, string id, double now)
        {
            AviationController c;
            // The id may already be gone from s_live, and then nothing is done.
            if (!s_live.TryGetValue(id, out c) || c == null)
            {
                return;
            }
            var captured = c.CaptureState();
            if (!captured.HasValue)
            {
                return;
            }
            var state = captured.Value;
            AviationAircraftState last;
            if (s_lastSafe.TryGetValue(id, out last))
            {
                // The last safe pose replaces the current one. With no last safe pose, the current
                // pose is written.
                SetPose(ref state, last);
            }
            // When the record cannot be updated, the aircraft stays live and this is logged once
            // per id. The next watch will try again if the ground is still missing.
            if (!session.UpdateRecordState(id, state))
            {
                // The record could not be updated: the live object STAYS.
                LogOnce("streamout-failed-" + id,
                        $"AVIATION_PERSISTENCE: aircraft {id} could not be suspended (state rejected, no capacity or removed); it stays live.", true);
                return;
            }
            // Claim release, memory cleanup and the cooldown come before the object is destroyed,
            // so a later pass sees a pending record that is not restored during the cooldown.
            session.ReleaseClaim(id);
            s_live.Remove(id);
            s_lastSafe.Remove(id);
            s_sinkChecked.Remove(id);
            s_notBefore[id] = now + StreamBackCooldownSeconds;
            DebugStreamOutCount++;
            // Post-increment means the first ten stream-outs of a session log, with counts 0 to 9.
            if (s_streamOutLogs++ < MaxStreamOutLogsPerSession)
            {
                Debug.Log($"AVIATION_PERSISTENCE: aircraft {id} left loaded terrain - suspended as a pending record at its latest safe pose ({state.X:F1}, {state.Y:F1}, {state.Z:F1}), health {state.Health:F0}, fuel {state.FuelUnits:F2}; it will be restored once, when the terrain is ready and the placement is valid. (not removed)");
            }
            // Destroy the whole object.
            DestroyNow(c.gameObject);
            // The save runs after the object is destroyed, and the session already holds the
            // updated record state.
            SaveNow("stream-out");
        }

        /// One restore pass over pending records: unloaded decay first, then
        /// the restore attempt.
        internal static void RestorePass(AviationPersistenceSession session)
        {
            // The pending records are copied into a list first, because removals and claims made
            // during the pass change the session's collections.
            var pending = new List<AircraftRecord>(session.PendingRestorable());
            // ONE settings fetch and ONE elapsed-seconds value per restore pass
            // (never per record), so every pending aircraft advances against the
            // SAME window.
            AviationWreckDecayClock.Gate clockGate = AviationWreckDecayClock.Evaluate(out double worldNow,
                out WreckDecaySettings decaySettings);
            foreach (var rec in pending)
            {
                // Decay advances only when the clock gate is Active. If AdvanceUnloadedDecay
                // removed the record, the short-circuit skips the restore attempt for it.
                if (clockGate != AviationWreckDecayClock.Gate.Active || !AdvanceUnloadedDecay(rec, worldNow, decaySettings))
                {
                    if (clockGate == AviationWreckDecayClock.Gate.Disabled)
                    {
                        // Disabled decay rebases the record's decay state to now.
                        var disabledDecay = rec.State.Decay;
                        // Rebasing writes the decay state back into rec.State before TryRestore
                        // reads it.
                        AviationWreckDecay.Rebase(ref disabledDecay, worldNow);
                        rec.State.Decay = disabledDecay;
                    }
                    TryRestore(session, rec);
                }
            }
        }

        /// Advances the decay of ONE pending record while its area is not
        /// loaded. Returns true when the record decayed to zero and was removed.
        private static bool AdvanceUnloadedDecay(AircraftRecord rec, double worldNow, WreckDecaySettings settings)
        {
            // Health and decay are copied out, advanced by reference, and then stored back into
            // the record.
            float health = rec.State.Health;
            var state = rec.State.Decay;
            var outcome = AviationWreckDecay.AdvanceUnloaded(ref health, ref state, worldNow, settings);
            rec.State.Health = health;
            rec.State.Decay = state;
            if (outcome == WreckDecayOutcome.Expired)
            {
                DebugDecayExpiredCount++;
                Debug.Log($"AVIATION_DECAY: unloaded aircraft {rec.Id} decayed to zero health after {state.ExposureSeconds:F0} world seconds of confirmed submersion - record removed without effects (area not loaded).");
                // Expiry records a removal, so the record is gone from the sidecar and no object
                // is spawned.
                RecordRemoval(rec.Id, "decayed to zero while unloaded");
                return true;
            }
            if (outcome == WreckDecayOutcome.Damaged)
            {
                // The key includes health/10 rounded down, so one message logs per 10-HP band. At
                // 87 HP the band is 8, and the next message appears below 80.
                LogOnce("decay-unloaded-" + rec.Id + "-" + (int)(health / 10f),
                        $"AVIATION_DECAY: unloaded aircraft {rec.Id} (confirmed submerged when last seen) now at {health:F0} HP, {state.DamageApplied:F0} HP of decay applied so far.");
            }
            return false;
        }

        private static void DestroyNow(GameObject go)
        {
            if (go == null)
            {
                return;
            }
            // In play mode Destroy removes the object at the end of the frame; outside play mode
            // DestroyImmediate removes it at once.
            if (Application.isPlaying)
            {
                UnityEngine.Object.Destroy(go);
            }
            else
            {
                UnityEngine.Object.DestroyImmediate(go);
            }
        }

        private static bool TryRestore(AviationPersistenceSession session, AircraftRecord rec)
        {
            // Gates run cheapest first: given-up ids, the cooldown, the prefab, terrain readiness,
            // and only then the session claim.
            if (s_gaveUp.Contains(rec.Id))
            {
                return false; // already logged once this session; preserved untouched
            }
            double notBefore;
            // The cooldown is compared with s_clock, the time of the latest gated Tick.
            if (s_notBefore.TryGetValue(rec.Id, out notBefore) && s_clock < notBefore)
            {
                return false;
            }
            var prefab = PrefabProvider != null ? PrefabProvider() : null;
            if (prefab == null)
            {
                LogOnce("prefab-missing", "AVIATION_PERSISTENCE: the aircraft prefab is not loaded - saved aircraft stay pending (preserved on every save).", true);
                return false;
            }
            var pos = new Vector3(rec.State.X, rec.State.Y, rec.State.Z);
            // Terrain readiness is checked before the claim, so an unloaded area leaves the record
            // untouched.
            if (!TerrainReady(pos))
            {
                return false; // healthy not-ready is silent and cheap
            }
            // A refused claim returns silently and nothing is spawned.
            if (!session.TryClaimRestore(rec.Id))
            {
                return false;
            }
            GameObject copy = null;
            try
            {
                var rot = new Quaternion(rec.State.Qx, rec.State.Qy, rec.State.Qz, rec.State.Qw);
                // Spawned at the saved pose without any lift; the record's rotation is used as
                // stored.
                copy = UnityEngine.Object.Instantiate(prefab, pos, rot);
                // Kinematic during placement: no fall-through while the
                // placement test runs; flipped non-kinematic on adoption.
                var placementBody = copy.GetComponent<Rigidbody>();
                if (placementBody != null)
                {
                    placementBody.isKinematic = true;
                }
                // Assembled with the record's id, so the live controller keeps the same persistent
                // id.
                var controller = AviationAircraftFactory.Assemble(copy, rec.Id);
                controller.Initialize();
                // The state is copied into a local. A lift changes only the copy, and the record
                // keeps its saved Y until a later save.
                var adjusted = rec.State;
                var restoreQuery = GroundQuery();
                // Built static surfaces count as acceptable support during pose validation.
                bool Support(Collider col)
                {
                    return ClassifySurface(col) == SurfaceBuilt;
                }
                bool valid = AviationSpawnPlacement.IsRestorePoseValid(
                    copy, restoreQuery, MaxTerrainSinkMeters, MaxPenetrationMeters,
                    out string invalidReason, out float measuredSink,
                    Support);
                // One bounded vertical step: a restore whose intended pose sinks
                // more than MaxTerrainSinkMeters lifts straight up by the sink plus
                // LiftClearanceMeters - never beyond MaxRestoreLiftMeters, never a
                // horizontal move - and is re-validated whole.
                float lifted = 0f;
                if (!valid && !float.IsNaN(measuredSink) && measuredSink > MaxTerrainSinkMeters
                    && measuredSink + LiftClearanceMeters <= MaxRestoreLiftMeters)
                {
                    // Example: a measured sink of 0.6 m gives a 0.63 m lift, which is within the
                    // 1.0 m bound, and the whole pose is then validated again.
                    lifted = measuredSink + LiftClearanceMeters;
                    var target = copy.transform.position + Vector3.up * lifted;
                    // Both the transform and the kinematic body are moved, so the re-validation
                    // sees the lifted position.
                    copy.transform.position = target;
                    if (placementBody != null)
                    {
                        placementBody.position = target;
                    }
                    valid = AviationSpawnPlacement.IsRestorePoseValid(
                        copy, restoreQuery, MaxTerrainSinkMeters, MaxPenetrationMeters,
                        out invalidReason, out measuredSink,
                        Support);
                    if (valid)
                    {
                        // Only a lift that passes re-validation is added to the state that will be
                        // restored.
                        adjusted.Y += lifted;
                    }
                    else
                    {
                        // A failed lift is reset to zero, and the copy is destroyed in the invalid
                        // branch below.
                        lifted = 0f;
                    }
                }
                if (!valid)
                {
                    DestroyNow(copy);
                    session.ReleaseClaim(rec.Id);
                    // The claim is released and the failure counted. Attempts 1 to 4 retry on the
                    // next pass, attempts 5 to 19 wait 5 s, and from 20 onward the wait is 30 s.
                    int held;
                    s_placementAttempts.TryGetValue(rec.Id, out held);
                    held++;
                    s_placementAttempts[rec.Id] = held;
                    // Retries slow down after repeated failures.
                    s_notBefore[rec.Id] = s_clock + (held >= SlowRetryAfterAttempts ? SlowRetryIntervalSeconds : held >= 5 ? 5.0 : 0.0);
                    LogOnce("blocked-" + rec.Id,
                            $"AVIATION_PERSISTENCE: aircraft {rec.Id} is HELD PENDING - its " +
                            $"saved pose is not valid now ({invalidReason}); it is not " +
                            $"teleported beyond a bounded {MaxRestoreLiftMeters:F1} m lift and the record is kept. Retrying (bounded).", true);
                    // The slow-retry warning fires only when the count equals the threshold, so it
                    // logs once per id.
                    if (held == SlowRetryAfterAttempts)
                    {
                        Debug.LogWarning($"AVIATION_PERSISTENCE: aircraft {rec.Id} is still blocked after {held} attempts; retrying only every {SlowRetryIntervalSeconds:F0} s now. The record is preserved.");
                    }
                    return false;
                }
                // When RestoreState refuses the state, the copy is destroyed and the id joins
                // s_gaveUp, so later passes skip it until the session ends.
                if (!controller.RestoreState(adjusted, out var reason))
                {
                    // Unusable state: destroy and keep the record preserved,
                    // logged once, permanently skipped this session.
                    DestroyNow(copy);
                    s_gaveUp.Add(rec.Id);
                    Debug.LogWarning($"AVIATION_PERSISTENCE: aircraft {rec.Id} could not be restored ({reason}); the record is preserved untouched.");
                    return false;
                }
                if (placementBody != null)
                {
                    // The body leaves kinematic mode only after placement and state have both
                    // succeeded.
                    placementBody.isKinematic = false;
                }
                AviationAircraftFactory.AttachCollisionForwarder(copy);
                // Joining s_live makes the aircraft watched and saved again, and its cooldown and
                // failure count are cleared.
                s_live[rec.Id] = controller;
                s_notBefore.Remove(rec.Id);
                s_placementAttempts.Remove(rec.Id);
                if (lifted > 0f)
                {
                    DebugAdjustedRestoreCount++;
                    Debug.LogWarning($"AVIATION_PERSISTENCE: aircraft {rec.Id} was saved {measuredSink + lifted:F2} m into the terrain; restored {lifted:F2} m higher (vertical only, within the {MaxRestoreLiftMeters:F1} m bound) after the whole aircraft cleared the ground. Health/fuel/drowned/flooding unchanged.");
                }
                var restoredState = controller.CaptureState();
                if (restoredState.HasValue)
                {
                    // The restored pose seeds s_lastSafe, so an early save or stream-out has a
                    // pose without waiting for a watch pass.
                    s_lastSafe[rec.Id] = restoredState.Value;
                }
                DebugRestoredCount++;
                if (OnRestored != null)
                {
                    OnRestored(copy);
                }
                // The logged position is the saved one, without any lift.
                Debug.Log($"AVIATION_PERSISTENCE: restored aircraft {rec.Id} at {pos} (health {rec.State.Health:F0}, fuel {rec.State.FuelUnits:F2}, drowned={rec.State.EngineDrowned}, flooded {rec.State.FloodedFraction01:F2}); engine off.");
                return true;
            }
            catch (Exception e)
            {
                // Any exception destroys a partly built copy, releases the claim and blocks
                // further tries this session.
                DestroyNow(copy);
                session.ReleaseClaim(rec.Id);
                s_gaveUp.Add(rec.Id);
                Debug.LogWarning($"AVIATION_PERSISTENCE: restoring aircraft {rec.Id} threw ({e.Message}); the record is preserved and will not be retried this session.");
                return false;
            }
        }

        internal static void DebugSetBaseDir(string dir)
        {
            // The lambda captures dir, so every later BaseDir call returns that value.
            DebugBaseDirOverride = () => dir;
        }

        internal static void DebugSetScope(bool ok, long uid, int sessionToken)
        {
            // Reason is set only for a not-Ok scope, as CurrentScope does.
            DebugScopeOverride = () => new ScopeInfo { Ok = ok, Uid = uid, SessionToken = sessionToken,
                Reason = ok ? null : "test: not single-player" };
        }

        internal static void DebugSetPrefab(GameObject prefab)
        {
            PrefabProvider = () => prefab;
        }

        internal static void DebugSetLocalPlayerPresent(bool present)
        {
            // Fixes the answer used by Tick's local-player gate.
            DebugLocalPlayerPresentOverride = () => present;
        }

        internal static void DebugSetTerrainReady(System.Func<Vector3, bool> ready)
        {
            // Passing null restores the ZoneSystem check in Probe.
            DebugTerrainReadyOverride = ready;
        }

        /// Fixture ground query: a flat surface at groundY (or none).
        internal static void DebugSetGroundPlane(float? groundY)
        {
            // A null groundY means no surface anywhere; y is then 0 and the query returns false.
            DebugGroundQueryOverride =
                (Vector3 p, out float y) =>
                {
                    y = groundY ?? 0f;
                    return groundY.HasValue;
                };
        }

        /// Point-dependent fixture ground query: f(pt) returns the surface top
        /// at `pt`, or null for no surface.
        internal static void DebugSetGroundFunc(System.Func<Vector3, float?> surface)
        {
            // The function runs for each queried point, so each probe and sink sample can get a
            // different height.
            DebugGroundQueryOverride =
                (Vector3 p, out float y) =>
                {
                    float? surfaceY = surface(p);
                    y = surfaceY ?? 0f;
                    return surfaceY.HasValue;
                };
        }

        internal static void DebugSetRestoredCallback(System.Action<GameObject> cb)
        {
            // Same effect as setting OnRestored directly.
            OnRestored = cb;
        }

        internal static void DebugReset()
        {
            // Unlike EndSession, this also clears the LogOnce keys, counters, seams, the prefab
            // provider and the store's test hooks. It neither calls AviationBreakup nor changes
            // the world-save subscription.
            s_session = null;
            s_live.Clear();
            s_lastSafe.Clear();
            s_notBefore.Clear();
            s_sinkChecked.Clear();
            DebugSurfaceClassifier = null;
            s_surfaceMask = -1;
            DebugAdjustedRestoreCount = 0;
            DebugSinkMeasureCount = 0;
            s_nextWatchAt = 0.0;
            s_clock = 0.0;
            s_streamOutLogs = 0;
            DebugStreamOutCount = 0;
            s_logged.Clear();
            s_placementAttempts.Clear();
            s_gaveUp.Clear();
            s_nextRestoreAt = 0.0;
            s_nextAutosaveAt = 0.0;
            DebugRestoredCount = 0;
            s_sessionUid = 0;
            s_sessionToken = 0;
            PrefabProvider = null;
            OnRestored = null;
            DebugDecayExpiredCount = 0;
            AviationWreckDecayClock.DebugReset();
            DebugBaseDirOverride = null;
            DebugScopeOverride = null;
            DebugLocalPlayerPresentOverride = null;
            DebugTerrainReadyOverride = null;
            DebugGroundQueryOverride = null;
            AviationPersistenceStore.DebugBeforeReplaceHook = null;
            AviationPersistenceStore.DebugFailWrite = null;
        }
    }
}
