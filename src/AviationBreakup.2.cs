using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValheimAviation
{
    /// <summary>
    /// Breakup debris. A handful of independently simulated copies of the hull's own meshes are spawned, one per named
    /// region, and thrown the way that piece was moving: each takes the hull's velocity plus its angular arm (v + ω×r),
    /// a little separation speed, and then behaves as a rigidbody.
    ///
    ///  - Only meshes grouped into named aircraft regions become chunks.
    ///  - <see cref="MaxChunksPerAircraft"/> and <see cref="MaxActiveChunks"/> bound the cost; oldest chunks are evicted
    ///    to make room, and if nothing can be evicted no debris is created.
    ///  - Every chunk dies between <see cref="MinLifetimeSeconds"/> and <see cref="MaxLifetimeSeconds"/> s.
    ///  - Chunks use the "effect" layer, falling back to the Default layer where it is not registered.
    ///  - Collisions are ignored between the fresh chunks, against other live chunks, nearby aircraft and characters.
    ///  - <see cref="DestroyAll"/> removes every chunk.
    /// </summary>
    internal static class AviationBreakup
    {
        /// <summary>Per-aircraft cap: at most this many chunks from one breakup (one per named region).</summary>
        internal const int MaxChunksPerAircraft = 10;

        /// <summary>Mod-wide cap on simultaneously live chunks, including those of earlier breakups.</summary>
        internal const int MaxActiveChunks = 48;

        /// <summary>Breakups per frame beyond this are skipped.</summary>
        internal const int MaxBreakupsPerFrame = 3;

        internal const float MinLifetimeSeconds = 15f;
        internal const float MaxLifetimeSeconds = 20f;

        /// <summary>Full velocity inheritance while the velocity is at most this old, fading to none a second later.</summary>
        internal const float VelocityGraceSeconds = 0.5f;

        /// <summary>Upper bound of the separation speed added along the piece's arm from the centre of mass.</summary>
        internal const float MaxSeparationSpeed = 2.2f;

        /// <summary>Most extra speed a chunk may have above the aircraft's own.</summary>
        internal const float MaxExtraSpeed = 6f;

        internal const float MaxTumbleRadPerSec = 2f;

        /// <summary>Collision exclusion radius around each breakup for nearby aircraft and characters.</summary>
        internal const float NearbyAircraftRadius = 80f;
        internal const float NearbyCharacterRadius = 40f;
        internal const int MaxNearbyAircraft = 8;
        internal const int MaxNearbyCharacters = 24;

        private static bool s_unloaded;
        private static int s_spawnsThisFrame;

        internal const string ChunkNamePrefix = "AVIATION_BREAKUP_CHUNK_";

        private sealed class Chunk
        {
            public GameObject Go;
            public Rigidbody Body;
            public Collider[] Colliders;
            public float DieAt;
            public string Group;
            public int Serial;
        }

        private static readonly List<Chunk> s_chunks = new List<Chunk>();
        private static int s_serial;
        private static bool s_layerNoted;

        /// <summary>Allows spawning outside play mode; set it in editor tests, clear it again afterwards.</summary>
        internal static bool AllowInEditMode;
        /// <summary>
        /// Prunes before counting, so chunks destroyed elsewhere are not reported as active.
        /// </summary>
        internal static int ActiveChunkCount { get { Prune(); return s_chunks.Count; } }
        internal static IEnumerable<GameObject> DebugActiveChunks
        {
            get { return s_chunks.Where(c => c.Go != null).Select(c => c.Go); }
        }

        /// <summary>Test clock seam. Production reads Time.time and Time.frameCount.</summary>
        internal static Func<float> DebugNow;
        internal static Func<int> DebugFrame;
        private static int s_frame = -1;

        internal static int DebugSpawnCount;
        internal static int DebugSkippedByFrameBudget;
        internal static int DebugEvictions;
        internal static int DebugIgnoredPairs;
        internal static int DebugLastChunkCount;
        internal static string DebugLastReport = "";
        internal static readonly string[] GroupNames =
        {
            "UpperWing", "LowerWing", "Frame", "Gear", "WheelL", "WheelR", "Tail", "Engine", "Propeller"
        };

        private static float Now() { return DebugNow != null ? DebugNow() : Time.time; }
        private static int Frame() { return DebugFrame != null ? DebugFrame() : Time.frameCount; }

        /// <summary>Which named aircraft region a source mesh belongs to. Pure and name-driven; a name that matches no
        /// region becomes generic "Frame" debris.</summary>
        internal static string GroupOf(string rendererName, string parentName)
        {
            // Wheels are sided by their parent's name suffix; a wheel with no parent, or an
            // unsided one, falls into Gear.
            if (rendererName == "WheelVisual")
            {
                return parentName != null && parentName.EndsWith("_L", StringComparison.Ordinal) ? "WheelL"
                    : parentName != null && parentName.EndsWith("_R", StringComparison.Ordinal) ? "WheelR"
                    : "Gear";
            }

            // Order matters: Frame_EngineCradle must match Engine before anything else, and
            // Gear_TailSkid must reach Tail before the general Gear_ prefix does.
            if (rendererName.StartsWith("Propeller_", StringComparison.Ordinal)) return "Propeller";
            if (rendererName.StartsWith("Engine_", StringComparison.Ordinal)
                || rendererName.StartsWith("Frame_EngineCradle", StringComparison.Ordinal)) return "Engine";
            if (rendererName.StartsWith("Wing_Upper_", StringComparison.Ordinal)
                || rendererName.StartsWith("Wing_Cabane", StringComparison.Ordinal)
                || rendererName.StartsWith("Wing_Interplane", StringComparison.Ordinal)
                || rendererName.StartsWith("Rigging_Wing", StringComparison.Ordinal)) return "UpperWing";
            if (rendererName.StartsWith("Wing_Lower_", StringComparison.Ordinal)) return "LowerWing";
            if (rendererName.StartsWith("Tail_", StringComparison.Ordinal)
                || rendererName.StartsWith("Gear_TailSkid", StringComparison.Ordinal)
                || rendererName.StartsWith("Rigging_Tail", StringComparison.Ordinal)
                || rendererName.StartsWith("Rigging_Boom", StringComparison.Ordinal)
                || rendererName.StartsWith("Frame_Boom", StringComparison.Ordinal)) return "Tail";
            if (rendererName.StartsWith("Gear_", StringComparison.Ordinal)) return "Gear";
            return "Frame";
        }

        /// <summary>Resolved at spawn rather than cached: the "effect" layer may not be registered (Editor), in which
        /// case the Default layer is used and the miss is logged once.</summary>
        private static int Layer()
        {
            int id = LayerMask.NameToLayer("effect");
            if (id >= 0) return id;
            if (!s_layerNoted)
            {
                s_layerNoted = true;
                Debug.Log("AVIATION_BREAKUP: the native 'effect' layer is not available here (Editor): debris uses"
                    + " the Default layer with explicit per-collider ignore pairs only.");
            }

            // Layer 0 is Default; the Spawn report uses 0 to label the fallback.
            return 0;
        }

        private static void Prune()
        {
            for (int i = s_chunks.Count - 1; i >= 0; i--)
            {
                if (s_chunks[i].Go == null) s_chunks.RemoveAt(i);
            }
        }

        private static void Kill(Chunk c)
        {
            if (c.Go == null) return;
            // Destroy is deferred and only allowed in play mode; edit-mode tests need
            // DestroyImmediate.
            if (Application.isPlaying) UnityEngine.Object.Destroy(c.Go);
            else UnityEngine.Object.DestroyImmediate(c.Go);
            // Clearing the reference makes a second Kill, and Prune, treat the chunk as gone.
            c.Go = null;
        }

        /// <summary>Reaps chunks whose lifetime has run out.</summary>
        internal static void Tick()
        {
            if (s_chunks.Count == 0) return;
            float now = Now();
            // Iterates backwards so RemoveAt does not shift entries that are still to be visited.
            for (int i = s_chunks.Count - 1; i >= 0; i--)
            {
                var c = s_chunks[i];
                if (c.Go == null) { s_chunks.RemoveAt(i); continue; }
                if (now < c.DieAt) continue;
                Kill(c);
                s_chunks.RemoveAt(i);
            }
        }

        /// <summary>Destroy every chunk. <paramref name="permanent"/> additionally refuses any later spawn.</summary>
        internal static void DestroyAll(bool permanent)
        {
            foreach (var c in s_chunks) Kill(c);
            s_chunks.Clear();
            // Only DebugReset clears this flag, so after a permanent call Spawn always returns 0.
            if (permanent) s_unloaded = true;
        }

        /// <summary>Editor-test seam: production never calls this.</summary>
        internal static void DebugReset()
        {
            DestroyAll(permanent: false);
            s_unloaded = false;
            AllowInEditMode = false;
            s_frame = -1;
            s_spawnsThisFrame = 0;
            s_serial = 0;
            s_layerNoted = false;
            DebugNow = null;
            DebugFrame = null;
            DebugSpawnCount = DebugSkippedByFrameBudget = DebugEvictions = DebugIgnoredPairs = DebugLastChunkCount = 0;
            DebugLastReport = "";
        }

        /// <summary>Copies the hull's current meshes into independent chunks. Returns the number of chunks created.
        /// No-op outside play mode unless a test opts in.</summary>
        internal static int Spawn(Transform hullRoot, Vector3 com, Vector3 linearVelocity, Vector3 angularVelocity,
            float velocityAgeSeconds, string label)
        {
            if (s_unloaded || hullRoot == null) return 0;
            if (!Application.isPlaying && !AllowInEditMode) return 0;
            // Prune and Tick run first so that dead or expired chunks don't count against the cap
            // or trigger needless evictions.
            Prune();
            Tick();

            int frame = Frame();
            // The per-frame counter resets on the first spawn of each new frame, and it only
            // counts breakups that produced at least one chunk.
            if (frame != s_frame) { s_frame = frame; s_spawnsThisFrame = 0; }
            if (s_spawnsThisFrame >= MaxBreakupsPerFrame) { DebugSkippedByFrameBudget++; return 0; }

            var groups = new Dictionary<string, List<MeshRenderer>>();
            foreach (var r in hullRoot.GetComponentsInChildren<MeshRenderer>(false))
            {
                if (r == null || !r.enabled || !r.gameObject.activeInHierarchy) continue;
                // Skips meshes that are already breakup copies, so a chunk parented under a hull
                // is never copied again.
                if (r.name.StartsWith(ChunkNamePrefix, StringComparison.Ordinal)) continue;
                var mf = r.GetComponent<MeshFilter>();
                if (mf == null || mf.sharedMesh == null) continue;
                string name = GroupOf(r.name, r.transform.parent != null ? r.transform.parent.name : null);
                if (!groups.TryGetValue(name, out var list)) groups[name] = list = new List<MeshRenderer>();
                list.Add(r);
            }

            if (groups.Count == 0) return 0;

            int wanted = Math.Min(groups.Count, MaxChunksPerAircraft);
            // Oldest first: index 0 is the earliest tracked chunk, because new chunks are always
            // appended with AddRange.
            while (s_chunks.Count + wanted > MaxActiveChunks && s_chunks.Count > 0)
            {
                Kill(s_chunks[0]);
                s_chunks.RemoveAt(0);
                DebugEvictions++;
            }

            // Eviction stops once the list is empty, so this only fires when wanted alone exceeds
            // MaxActiveChunks.
            if (s_chunks.Count + wanted > MaxActiveChunks) return 0; // cap with nothing evictable: new debris never appears

            int layer = Layer();
            // Velocity no older than 0.5 s is inherited in full, then it fades linearly over one
            // second: age 1.0 s gives 0.5, and 1.5 s or more gives 0.
            float fade = velocityAgeSeconds <= VelocityGraceSeconds
                ? 1f
                : Mathf.Clamp01(1f - ((velocityAgeSeconds - VelocityGraceSeconds) / 1f));

            var baseVelocity = linearVelocity * fade;
            var baseAngular = angularVelocity * fade;
            float now = Now();
            var fresh = new List<Chunk>();

            // Walk the canonical order rather than the hull's mesh order, so the chunk cap drops the same kind of piece
            // run to run.
            foreach (string name in GroupNames.Where(groups.ContainsKey).Concat(groups.Keys.Where(k => !GroupNames.Contains(k))).Take(MaxChunksPerAircraft))
            {
                try
                {
                    var chunk = BuildChunk(name, groups[name], hullRoot.rotation, com, baseVelocity, baseAngular, layer, now);
                    if (chunk != null) fresh.Add(chunk);
                }
                catch (Exception ex) { Debug.LogWarning("AVIATION_BREAKUP: chunk '" + name + "' skipped (" + ex.Message + ")"); }
            }

            // When every region failed, nothing is tracked and the frame budget is not spent.
            if (fresh.Count == 0) return 0;

            // Pairs are ignored before the new chunks are added to s_chunks, so the loop over
            // existing chunks only sees earlier debris.
            ApplyIgnorePairs(fresh, hullRoot);
            s_chunks.AddRange(fresh);
            s_spawnsThisFrame++;
            DebugSpawnCount++;
            DebugLastChunkCount = fresh.Count;
            DebugLastReport = $"AVIATION_BREAKUP: '{label}' broke into {fresh.Count} chunks"
                + $" [{string.Join(", ", fresh.Select(c => c.Group))}] layer={(layer == 0 ? "Default(fallback)" : LayerMask.LayerToName(layer))},"
                + $" active debris {s_chunks.Count}/{MaxActiveChunks}, lifetime {MinLifetimeSeconds:F0}-{MaxLifetimeSeconds:F0} s,"
                + $" inherited velocity x{fade:F2}.";
            Debug.Log(DebugLastReport);
            return fresh.Count;
        }

        private static Chunk BuildChunk(string groupName, List<MeshRenderer> sources, Quaternion hullRotation,
            Vector3 com, Vector3 baseVelocity, Vector3 baseAngular, int layer, float now)
        {
            // Starts from the first member's bounds, since an empty Bounds would wrongly
            // encapsulate the origin.
            var bounds = sources[0].bounds;
            foreach (var r in sources) bounds.Encapsulate(r.bounds);

            // One root carries the whole region: copies keep their placement under the chunk, so the region holds its
            // shape together without joints.
            var go = new GameObject(ChunkNamePrefix + groupName) { layer = layer };
            try
            {
            // The root sits at the region's world-space centre with the hull's rotation, so the
            // box below lines up with the hull's axes.
            go.transform.SetPositionAndRotation(bounds.center, hullRotation);
            foreach (var r in sources)
            {
                var mf = r.GetComponent<MeshFilter>();
                var fx = new GameObject(r.name) { layer = layer };
                fx.transform.SetParent(go.transform, false);
                fx.transform.SetPositionAndRotation(r.transform.position, r.transform.rotation);
                // lossyScale can only approximate a skewed parent scale, but under this unscaled
                // root it reproduces the source's world size.
                fx.transform.localScale = r.transform.lossyScale; // baked, so the copy keeps its placement under the new root
                fx.AddComponent<MeshFilter>().sharedMesh = mf.sharedMesh;
                var mr = fx.AddComponent<MeshRenderer>();
                mr.sharedMaterials = r.sharedMaterials;
                mr.shadowCastingMode = r.shadowCastingMode;
                mr.receiveShadows = r.receiveShadows;
            }

            // One box over the region, in chunk-local space: corners of every member mesh transformed the same way the
            // copies were, so the collider matches what was placed.
            var local = new Bounds(go.transform.InverseTransformPoint(bounds.center), Vector3.zero);
            bool first = true;
            foreach (var r in sources)
            {
                var m = r.GetComponent<MeshFilter>().sharedMesh.bounds;
                foreach (float sx in new[] { -1f, 1f }) foreach (float sy in new[] { -1f, 1f }) foreach (float sz in new[] { -1f, 1f })
                {
                    // All eight corners of each mesh's local bounds go into chunk space, so a
                    // rotated member still fits inside the box.
                    var p = go.transform.InverseTransformPoint(r.transform.TransformPoint(m.center + Vector3.Scale(m.extents, new Vector3(sx, sy, sz))));
                    if (first) { local = new Bounds(p, Vector3.zero); first = false; } else local.Encapsulate(p);
                }
            }

            var box = go.AddComponent<BoxCollider>();
            box.center = local.center;
            // Each side is at least 0.12 so flat pieces still get a usable collider.
            box.size = new Vector3(Mathf.Max(0.12f, local.size.x), Mathf.Max(0.12f, local.size.y), Mathf.Max(0.12f, local.size.z));

            var body = go.AddComponent<Rigidbody>();
            // Mass goes with box volume: a 1×0.5×0.2 box gives 5 + 0.1·40 = 9; it is clamped to
            // between 5 and 40.
            body.mass = Mathf.Clamp(5f + (box.size.x * box.size.y * box.size.z * 40f), 5f, 40f);
            body.linearDamping = 0.05f;
            body.angularDamping = 0.25f;
            body.maxAngularVelocity = 8f;
            body.interpolation = RigidbodyInterpolation.None;

            var arm = bounds.center - com;
            // With the arm almost zero (the chunk centre on the centre of mass), a random
            // direction is used so the separation is never zero; a small upward kick is always
            // added.
            var separation = (arm.sqrMagnitude > 0.0001f ? arm.normalized : UnityEngine.Random.onUnitSphere)
                * UnityEngine.Random.Range(0.8f, MaxSeparationSpeed) + Vector3.up * UnityEngine.Random.Range(0.5f, 1.5f);
            float ceiling = baseVelocity.magnitude + MaxExtraSpeed;
            var velocity = baseVelocity + Vector3.Cross(baseAngular, arm) + separation;
            // This caps the speed at the inherited speed plus 6, so the spin term (ω×r) cannot
            // fling long arms too fast.
            if (velocity.magnitude > ceiling) velocity = velocity.normalized * ceiling;
            body.linearVelocity = velocity;
            body.angularVelocity = baseAngular + UnityEngine.Random.onUnitSphere * UnityEngine.Random.Range(0.5f, MaxTumbleRadPerSec);
            // Fast chunks use continuous detection so they don't pass through thin geometry within
            // one step.
            body.collisionDetectionMode = velocity.magnitude > 8f ? CollisionDetectionMode.ContinuousDynamic : CollisionDetectionMode.Discrete;

            return new Chunk
            {
                Go = go,
                Body = body,
                Colliders = new Collider[] { box },
                DieAt = now + UnityEngine.Random.Range(MinLifetimeSeconds, MaxLifetimeSeconds),
                Group = groupName,
                Serial = ++s_serial
            };
            }
            catch
            {
                // The chunk is not tracked yet, so Tick() and DestroyAll() cannot see it: remove it here.
                go.SetActive(false);
                // The chunk is deactivated first so a deferred Destroy doesn't leave it visible or
                // colliding for the rest of the frame.
                if (UnityEngine.Application.isPlaying) UnityEngine.Object.Destroy(go);
                else UnityEngine.Object.DestroyImmediate(go);
                throw;
            }
        }

        /// <summary>Fresh colliders are ignored pairwise and against every other live chunk, nearby aircraft, the
        /// local player and nearby characters.</summary>
        private static void ApplyIgnorePairs(List<Chunk> fresh, Transform hullRoot)
        {
            var freshColliders = fresh.SelectMany(c => c.Colliders).Where(c => c != null).ToList();

            void Ignore(Collider a, Collider b)
            {
                if (a == null || b == null || a == b) return;
                Physics.IgnoreCollision(a, b, true);
                DebugIgnoredPairs++;
            }

            for (int i = 0; i < freshColliders.Count; i++)
            for (int j = i + 1; j < freshColliders.Count; j++) Ignore(freshColliders[i], freshColliders[j]);

            foreach (var existing in s_chunks)
            {
                if (existing.Go == null) continue;
                // Every fresh collider is paired with every earlier one, so the cost is fresh ×
                // existing, bounded by the chunk caps.
                foreach (var c in existing.Colliders) foreach (var f in freshColliders) Ignore(f, c);
            }

            var here = hullRoot.position;
            int nearAircraft = 0;
            foreach (var aircraft in AviationController.LiveInstances)
            {
                // The breaking hull itself is skipped by comparing transforms.
                if (aircraft == null || aircraft.transform == hullRoot) continue;
                if ((aircraft.transform.position - here).sqrMagnitude > NearbyAircraftRadius * NearbyAircraftRadius) continue;
                // The post-increment lets the first MaxNearbyAircraft aircraft in range through;
                // the next one in range ends the loop.
                if (nearAircraft++ >= MaxNearbyAircraft) break;
                foreach (var c in aircraft.GetComponentsInChildren<Collider>(true))
                    foreach (var f in freshColliders) Ignore(f, c);
            }

            try
            {
                var player = Player.m_localPlayer;
                if (player != null)
                    foreach (var c in player.GetComponentsInChildren<Collider>(true))
                        foreach (var f in freshColliders) Ignore(f, c);

                var everyone = Character.GetAllCharacters();
                if (everyone != null)
                {
                    int near = 0;
                    foreach (var character in everyone)
                    {
                        if (character == null) continue;
                        if ((character.transform.position - here).sqrMagnitude > NearbyCharacterRadius * NearbyCharacterRadius) continue;
                        if (near++ >= MaxNearbyCharacters) break;
                        foreach (var c in character.GetComponentsInChildren<Collider>(true))
                            foreach (var f in freshColliders) Ignore(f, c);
                    }
                }
            }
            catch (Exception)
            {
                // A failure here skips the character pass rather than failing the breakup.
            }
        }
    }
}
