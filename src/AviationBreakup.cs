/*
 * Turns an aircraft's visible hull into short-lived physics debris. Spawn sorts the hull's enabled
 * mesh renderers into named groups with AviationBreakupGroups. BuildChunk turns each group into
 * one rigid body that holds copies of the meshes and a single box collider, and the body takes on
 * the aircraft's linear and angular velocity. ApplyIgnorePairs then turns off collisions between
 * the new chunks and each other, older chunks, nearby aircraft and nearby characters. Live chunks
 * sit in one static list that Tick expires by time, with budgets per frame, per aircraft and in
 * total.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValheimAviation
{
    internal static class AviationBreakup
    {
        /// <summary>
        /// Upper limit on chunks from one Spawn call; groups past it are dropped in spawn order.
        /// </summary>
        internal const int MaxChunksPerAircraft = 10;
        /// <summary>
        /// Cap on live chunks across all aircraft; Spawn evicts the oldest chunks to stay under it.
        /// </summary>
        internal const int MaxActiveChunks = 48;
        /// <summary>
        /// Counts successful Spawn calls within one frame, not chunks; a refused call is counted in
        /// DebugSkippedByFrameBudget instead.
        /// </summary>
        internal const int MaxBreakupsPerFrame = 3;
        /// <summary>
        /// Each chunk's lifetime is drawn at random between this and MaxLifetimeSeconds, so debris
        /// from one breakup does not vanish all at once.
        /// </summary>
        internal const float MinLifetimeSeconds = 15f;
        internal const float MaxLifetimeSeconds = 20f;
        /// <summary>
        /// A velocity sample up to this age is used at full strength; older samples fade linearly
        /// to zero one second later.
        /// </summary>
        internal const float VelocityGraceSeconds = 0.5f;
        /// <summary>
        /// Upper end of the random outward push, drawn from 0.8 up to this value in m/s.
        /// </summary>
        internal const float MaxSeparationSpeed = 2.2f;
        /// <summary>
        /// Chunk speed is capped at the inherited speed plus this value, so the push and spin
        /// cannot fling debris far faster than the aircraft.
        /// </summary>
        internal const float MaxExtraSpeed = 6f;
        internal const float MaxTumbleRadPerSec = 2f;
        /// <summary>
        /// Aircraft and characters within these radii of the hull root, up to the counts below, get
        /// ignore pairs with new chunks.
        /// </summary>
        internal const float NearbyAircraftRadius = 80f;
        internal const float NearbyCharacterRadius = 40f;
        internal const int MaxNearbyAircraft = 8;
        internal const int MaxNearbyCharacters = 24;

        /// <summary>
        /// Chunk roots are named with this prefix plus the group name, and Spawn skips any renderer
        /// whose name starts with it.
        /// </summary>
        internal const string ChunkNamePrefix = "AVIATION_BREAKUP_CHUNK_";

        /// <summary>
        /// New chunks are appended, so the list runs oldest first and eviction takes index 0.
        /// </summary>
        private static readonly List<Chunk> s_chunks = new List<Chunk>();
        /// <summary>
        /// Set by DestroyAll(true); after that Spawn refuses until DebugReset clears it.
        /// </summary>
        private static bool s_unloaded;
        private static int s_spawnsThisFrame;
        /// <summary>
        /// -1 never matches a real frame count, so the first Spawn always starts a fresh frame
        /// budget.
        /// </summary>
        private static int s_frame = -1;
        /// <summary>
        /// Increases with every chunk built and is reset only by DebugReset.
        /// </summary>
        private static int s_serial;
        /// <summary>
        /// Makes sure the missing-layer notice is logged only once.
        /// </summary>
        private static bool s_layerNoted;

        /// <summary>
        /// Lets Spawn run outside play mode, which it otherwise refuses.
        /// </summary>
        internal static bool AllowInEditMode;
        /// <summary>
        /// When set, these replace Time.time and Time.frameCount so lifetimes and frame budgets can
        /// be driven by hand.
        /// </summary>
        internal static System.Func<float> DebugNow;
        internal static System.Func<int> DebugFrame;

        /// <summary>
        /// Running counters and the last report string, exposed for inspection and cleared by
        /// DebugReset.
        /// </summary>
        internal static int DebugSpawnCount;
        internal static int DebugSkippedByFrameBudget;
        internal static int DebugEvictions;
        internal static int DebugIgnoredPairs;
        internal static int DebugLastChunkCount;
        internal static string DebugLastReport = "";

        private static float Now() => DebugNow != null ? DebugNow() : Time.time;
        private static int Frame() => DebugFrame != null ? DebugFrame() : Time.frameCount;

        internal static string[] GroupNames => AviationBreakupGroups.GroupNames;

        internal static string GroupOf(string rendererName, string parentName) =>
            AviationBreakupGroups.GroupOf(rendererName, parentName);

        /// <summary>
        /// Bookkeeping for one live debris object. DieAt is an absolute time on the Now() clock,
        /// and Go is set to null by Kill.
        /// </summary>
        private sealed class Chunk
        {
            public GameObject Go;
            public Rigidbody Body;
            public Collider[] Colliders;
            public float DieAt;
            public string Group;
            public int Serial;
        }

        /// <summary>
        /// Drops entries whose object was destroyed elsewhere before counting, but does not expire
        /// chunks by time; only Tick does that.
        /// </summary>
        internal static int ActiveChunkCount
        {
            get
            {
                Prune();
                return s_chunks.Count;
            }
        }

        /// <summary>
        /// Reads the list without pruning and filters out entries that are already dead.
        /// </summary>
        internal static IEnumerable<GameObject> DebugActiveChunks =>
            s_chunks.Where(c => c.Go != null).Select(c => c.Go);

        /// <summary>
        /// Uses the project's "effect" layer when it exists. Otherwise it returns Default (0) and
        /// logs that once, and collision separation then rests only on the explicit ignore pairs.
        /// </summary>
        private static int Layer()
        {
            int effect = LayerMask.NameToLayer("effect");
            if (effect >= 0)
            {
                return effect;
            }

            if (!s_layerNoted)
            {
                s_layerNoted = true;
                Debug.Log("AVIATION_BREAKUP: the native 'effect' layer is not available here (Editor): debris uses the " +
                          "Default layer with explicit per-collider ignore pairs only.");
            }

            return 0;
        }

        /// <summary>
        /// Walks backwards so RemoveAt does not shift entries that have not been checked yet.
        /// Unity's == null is also true for objects destroyed elsewhere, so those are removed here
        /// too.
        /// </summary>
        private static void Prune()
        {
            for (int i = s_chunks.Count - 1; i >= 0; i--)
            {
                if (s_chunks[i].Go == null)
                {
                    s_chunks.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Destroy is deferred and only allowed in play mode, so edit mode uses DestroyImmediate.
        /// Clearing Go marks the chunk dead for later passes.
        /// </summary>
        private static void Kill(Chunk c)
        {
            if (c.Go == null)
            {
                return;
            }

            if (Application.isPlaying)
            {
                Object.Destroy(c.Go);
            }
            else
            {
                Object.DestroyImmediate(c.Go);
            }

            c.Go = null;
        }

        /// <summary>
        /// Expires chunks whose DieAt has passed and drops entries already destroyed, iterating
        /// backwards for the same reason as Prune. It is also called from Spawn, so expired chunks
        /// free budget before eviction.
        /// </summary>
        internal static void Tick()
        {
            if (s_chunks.Count == 0)
            {
                return;
            }

            float now = Now();
            for (int i = s_chunks.Count - 1; i >= 0; i--)
            {
                Chunk c = s_chunks[i];
                if (c.Go == null)
                {
                    s_chunks.RemoveAt(i);
                    continue;
                }

                if (now >= c.DieAt)
                {
                    Kill(c);
                    s_chunks.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Kills every chunk and empties the list. With permanent set, it also blocks all later
        /// Spawn calls.
        /// </summary>
        internal static void DestroyAll(bool permanent)
        {
            foreach (Chunk c in s_chunks)
            {
                Kill(c);
            }

            s_chunks.Clear();
            if (permanent)
            {
                s_unloaded = true;
            }
        }

        /// <summary>
        /// Returns all static state to its start values, including clock overrides and counters.
        /// s_tightWarned is not part of this reset.
        /// </summary>
        internal static void DebugReset()
        {
            DestroyAll(false);
            s_unloaded = false;
            AllowInEditMode = false;
            s_frame = -1;
            s_spawnsThisFrame = 0;
            s_serial = 0;
            s_layerNoted = false;
            DebugNow = null;
            DebugFrame = null;
            DebugSpawnCount = DebugSkippedByFrameBudget = DebugEvictions = DebugIgnoredPairs =
                DebugLastChunkCount = 0;
            DebugLastReport = "";
        }

        /// <summary>
        /// Returns how many chunks were built, or 0 when any gate refuses: unloaded, no hull, edit
        /// mode not allowed, frame budget spent, no usable meshes, or no room.
        /// </summary>
        internal static int Spawn(Transform hullRoot, Vector3 com, Vector3 linearVelocity, Vector3 angularVelocity,
            float velocityAgeSeconds, string label)
        {
            if (s_unloaded || hullRoot == null)
            {
                return 0;
            }

            if (!Application.isPlaying && !AllowInEditMode)
            {
                return 0;
            }

            // Prunes and expires before counting, so dead or timed-out chunks do not force
            // evictions of live ones.
            Prune();
            Tick();

            int frame = Frame();
            if (frame != s_frame)
            {
                s_frame = frame;
                s_spawnsThisFrame = 0;
            }

            if (s_spawnsThisFrame >= MaxBreakupsPerFrame)
            {
                DebugSkippedByFrameBudget++;
                return 0;
            }

            // Gathers only active, enabled renderers that have a mesh, keyed by group name.
            Dictionary<string, List<MeshRenderer>> byGroup = new Dictionary<string, List<MeshRenderer>>();
            foreach (MeshRenderer r in hullRoot.GetComponentsInChildren<MeshRenderer>(false))
            {
                if (r == null || !r.enabled || !r.gameObject.activeInHierarchy ||
                    r.name.StartsWith(ChunkNamePrefix, System.StringComparison.Ordinal))
                {
                    continue;
                }

                MeshFilter mf = r.GetComponent<MeshFilter>();
                if (mf == null || mf.sharedMesh == null)
                {
                    continue;
                }

                // The parent name is passed because GroupOf uses it to tell left wheels from right
                // ones.
                string group = GroupOf(r.name, r.transform.parent != null ? r.transform.parent.name : null);
                if (!byGroup.TryGetValue(group, out List<MeshRenderer> list))
                {
                    byGroup[group] = list = new List<MeshRenderer>();
                }

                list.Add(r);
            }

            if (byGroup.Count == 0)
            {
                return 0;
            }

            // Example: with 45 live chunks and 9 groups, wanted is 9, so six of the oldest are
            // evicted to reach 39 + 9 = 48. Eviction happens before any chunk is built.
            int wanted = System.Math.Min(byGroup.Count, MaxChunksPerAircraft);
            while (s_chunks.Count + wanted > MaxActiveChunks && s_chunks.Count > 0)
            {
                Kill(s_chunks[0]);
                s_chunks.RemoveAt(0);
                DebugEvictions++;
            }

            // Reached only when the list is empty and wanted alone exceeds MaxActiveChunks.
            if (s_chunks.Count + wanted > MaxActiveChunks)
            {
                return 0;
            }

            int layer = Layer();
            // Example: an age of 1.2 s gives 1 - (1.2 - 0.5) = 0.3, so debris gets 30% of the
            // sampled velocities. At 1.5 s or more it gets none.
            float fade = velocityAgeSeconds <= VelocityGraceSeconds
                ? 1f
                : Mathf.Clamp01(1f - (velocityAgeSeconds - VelocityGraceSeconds));
            Vector3 baseVelocity = linearVelocity * fade;
            Vector3 baseAngular = angularVelocity * fade;
            float now = Now();

            List<Chunk> fresh = new List<Chunk>();
            // Known groups come first in GroupNames order, followed by any other group names; Take
            // keeps the per-aircraft cap.
            foreach (string group in GroupNames.Where(byGroup.ContainsKey).Concat(
                         byGroup.Keys.Where(k => !GroupNames.Contains(k))).Take(MaxChunksPerAircraft))
            {
                // A failure in one group is logged and skipped, so the other chunks still spawn.
                try
                {
                    Chunk c = BuildChunk(group, byGroup[group], hullRoot, com, baseVelocity, baseAngular, layer, now);
                    if (c != null)
                    {
                        fresh.Add(c);
                    }
                }
                catch (System.Exception e)
                {
                    Debug.LogWarning("AVIATION_BREAKUP: chunk '" + group + "' skipped (" + e.Message + ")");
                }
            }

            // When no chunk was built, the frame budget and counters stay untouched.
            if (fresh.Count == 0)
            {
                return 0;
            }

            // Runs before AddRange, so the loop over s_chunks inside only pairs the new colliders
            // with older chunks. New chunks are paired with each other by their own loop.
            ApplyIgnorePairs(fresh, hullRoot);
            s_chunks.AddRange(fresh);
            s_spawnsThisFrame++;
            DebugSpawnCount++;
            DebugLastChunkCount = fresh.Count;
            DebugLastReport = string.Format(
                "AVIATION_BREAKUP: '{0}' broke into {1} chunks [{2}] layer={3}, active debris {4}/{5}, lifetime " +
                "{6:F0}-{7:F0} s, inherited velocity x{8:F2}.", label, fresh.Count,
                string.Join(", ", fresh.Select(c => c.Group)), layer == 0 ? "Default(fallback)"
                    : LayerMask.LayerToName(layer), s_chunks.Count, MaxActiveChunks, MinLifetimeSeconds,
                MaxLifetimeSeconds, fade);
            Debug.Log(DebugLastReport);
            return fresh.Count;
        }

        // The tight scan box of a part renderer, as eight world-space corners, taken from
        // AviationComponentCatalog. The measured box must fit inside the renderer's mesh
        // bounds (world space), otherwise the model changed after measuring: the mesh bounds are used
        // instead so a maintenance mistake cannot build a wrong box.
        private static IEnumerable<Vector3> PartBoxCorners(MeshRenderer src, Transform hullRoot)
        {
            // Eight corners of the mesh's local bounds, taken to world space through the
            // renderer's transform.
            Bounds mesh = src.GetComponent<MeshFilter>().sharedMesh.bounds;
            List<Vector3> fromMesh = new List<Vector3>(8);
            foreach (float sx in new[] { -1f, 1f })
            {
                foreach (float sy in new[] { -1f, 1f })
                {
                    foreach (float sz in new[] { -1f, 1f })
                    {
                        fromMesh.Add(src.transform.TransformPoint(
                            mesh.center + Vector3.Scale(mesh.extents, new Vector3(sx, sy, sz))));
                    }
                }
            }

            // Without a hull root or a catalog entry under the renderer's name, the mesh corners
            // are the result.
            if (hullRoot == null || !AviationComponentCatalog.TightAircraftBounds.TryGetValue(src.name, out float[] box))
            {
                return fromMesh;
            }

            Bounds meshWorld = new Bounds(fromMesh[0], Vector3.zero);
            foreach (Vector3 v in fromMesh)
            {
                meshWorld.Encapsulate(v);
            }

            List<Vector3> tight = new List<Vector3>(8);
            // The catalog array is read as two triples, indices 0–2 and 3–5, and each corner takes
            // one value per axis from either triple. BlenderToAircraft gives hull-local
            // coordinates, and hullRoot maps them to world space.
            for (int sx = 0; sx < 2; sx++)
            {
                for (int sy = 0; sy < 2; sy++)
                {
                    for (int sz = 0; sz < 2; sz++)
                    {
                        float[] c = AviationComponentCatalog.BlenderToAircraft(box[sx * 3], box[1 + sy * 3],
                            box[2 + sz * 3]);
                        tight.Add(hullRoot.TransformPoint(new Vector3(c[0], c[1], c[2])));
                    }
                }
            }

            Bounds tightWorld = new Bounds(tight[0], Vector3.zero);
            foreach (Vector3 v in tight)
            {
                tightWorld.Encapsulate(v);
            }

            // The tight box may poke out by up to 0.02 units on each side of the mesh box and
            // still count as fitting.
            if (tightWorld.min.x >= meshWorld.min.x - 0.02f && tightWorld.min.y >= meshWorld.min.y - 0.02f &&
                tightWorld.min.z >= meshWorld.min.z - 0.02f && tightWorld.max.x <= meshWorld.max.x + 0.02f &&
                tightWorld.max.y <= meshWorld.max.y + 0.02f && tightWorld.max.z <= meshWorld.max.z + 0.02f)
            {
                return tight;
            }

            // The flag is static, so only the first mismatching part across the whole session is
            // reported.
            if (!s_tightWarned)
            {
                s_tightWarned = true;
                Debug.LogWarning("AVIATION_BREAKUP: the measured tight bounds of '" + src.name +
                    "' do not fit inside its mesh bounds (the model changed?) - using the mesh bounds, so its " +
                    "chunk's collision box may be larger than the part.");
            }

            return fromMesh;
        }

        private static bool s_tightWarned;

        /// <summary>
        /// Builds one chunk for a group and returns it. If anything fails, the partly built object
        /// is destroyed and the exception is passed on to Spawn.
        /// </summary>
        private static Chunk BuildChunk(string group, List<MeshRenderer> sources, Transform hullRoot, Vector3 com,
            Vector3 baseVelocity, Vector3 baseAngular, int layer, float now)
        {
            // The chunk root takes the hull's rotation, so its box collider lines up with the
            // aircraft's axes.
            Quaternion hullRotation = hullRoot.rotation;

            // One group -> one chunk: the group's meshes are copied (world transform preserved) under a
            // single clean part object that carries the part's own box as its collider.
            Bounds worldBounds = sources[0].bounds;
            // A world-space axis-aligned box around all of the group's renderers. Its center
            // places the chunk root and also serves as the lever-arm point for velocity.
            foreach (MeshRenderer r in sources)
            {
                worldBounds.Encapsulate(r.bounds);
            }

            // The root is the only object given a collider and a Rigidbody; the mesh copies below
            // are purely visual children.
            GameObject go = new GameObject(ChunkNamePrefix + group) { layer = layer };
            Chunk chunk;
            try
            {
                go.transform.SetPositionAndRotation(worldBounds.center, hullRotation);
                foreach (MeshRenderer r in sources)
                {
                    MeshFilter mf = r.GetComponent<MeshFilter>();
                    // The root has unit scale, so setting the copy's local scale to the source's
                    // lossyScale reproduces its world size. The mesh and materials are shared by
                    // reference, not duplicated.
                    GameObject part = new GameObject(r.name) { layer = layer };
                    part.transform.SetParent(go.transform, false);
                    part.transform.SetPositionAndRotation(r.transform.position, r.transform.rotation);
                    part.transform.localScale = r.transform.lossyScale;
                    part.AddComponent<MeshFilter>().sharedMesh = mf.sharedMesh;
                    MeshRenderer copy = part.AddComponent<MeshRenderer>();
                    copy.sharedMaterials = r.sharedMaterials;
                    copy.shadowCastingMode = r.shadowCastingMode;
                    copy.receiveShadows = r.receiveShadows;
                }

                // Each part contributes its own tight scan box, not its whole mesh bounds. The mesh bounds
                // are used only as a safety check (PartBoxCorners) - a part whose tight box does not fit
                // inside it falls back to the mesh bounds.
                Bounds local = new Bounds(go.transform.InverseTransformPoint(worldBounds.center), Vector3.zero);
                // The first corner replaces the placeholder bounds, so the root's center point
                // does not stretch the box.
                bool first = true;
                foreach (MeshRenderer r in sources)
                {
                    foreach (Vector3 corner in PartBoxCorners(r, hullRoot))
                    {
                        Vector3 lc = go.transform.InverseTransformPoint(corner);
                        if (first)
                        {
                            local = new Bounds(lc, Vector3.zero);
                            first = false;
                        }
                        else
                        {
                            local.Encapsulate(lc);
                        }
                    }
                }

                BoxCollider box = go.AddComponent<BoxCollider>();
                box.center = local.center;
                // Each axis is at least 0.12 units, so flat parts such as wires or thin panels
                // still get a usable collider.
                box.size = new Vector3(Mathf.Max(0.12f, local.size.x), Mathf.Max(0.12f, local.size.y),
                    Mathf.Max(0.12f, local.size.z));
                Rigidbody body = go.AddComponent<Rigidbody>();
                // Mass grows with box volume. Example: a 1 × 0.5 × 0.2 box is 0.1 cubic units,
                // giving 5 + 4 = 9. Boxes of about 0.875 or more hit the cap of 40.
                body.mass = Mathf.Clamp(5f + box.size.x * box.size.y * box.size.z * 40f, 5f, 40f);
                body.linearDamping = 0.05f;
                body.angularDamping = 0.25f;
                body.maxAngularVelocity = 8f;
                body.interpolation = RigidbodyInterpolation.None;

                // Offset from the aircraft's center of mass to the chunk center, used as the lever
                // arm r.
                Vector3 offset = worldBounds.center - com;
                Vector3 tangential = Vector3.Cross(baseAngular, offset);
                // When the chunk center sits on the center of mass, no direction can be derived,
                // so a random one is used.
                Vector3 outward = offset.sqrMagnitude > 0.0001f ? offset.normalized : UnityEngine.Random.onUnitSphere;

                // Continuity: the chunk inherits the aircraft's velocity plus the rotation's share at the
                // chunk's lever arm (v + omega x r), the catapult is small, then the result is capped.
                Vector3 velocity = baseVelocity + tangential +
                                   outward * UnityEngine.Random.Range(0.8f, MaxSeparationSpeed) +
                                   Vector3.up * UnityEngine.Random.Range(0.5f, 1.5f);
                // Example: an inherited speed of 20 m/s gives a cap of 26, and only the length of
                // the velocity is cut, not its direction.
                float cap = baseVelocity.magnitude + MaxExtraSpeed;
                if (velocity.magnitude > cap)
                {
                    velocity = velocity.normalized * cap;
                }

                body.linearVelocity = velocity;
                // Inherited spin plus a random extra of 0.5–2 rad/s about a random axis; the
                // body's maxAngularVelocity limits it to 8.
                body.angularVelocity = baseAngular + UnityEngine.Random.onUnitSphere *
                                       UnityEngine.Random.Range(0.5f, 2f);
                // Continuous detection only for fast chunks (over 8 m/s), where discrete steps
                // could pass through thin geometry.
                body.collisionDetectionMode = velocity.magnitude > 8f
                    ? CollisionDetectionMode.ContinuousDynamic
                    : CollisionDetectionMode.Discrete;

                chunk = new Chunk
                {
                    Go = go,
                    Body = body,
                    Colliders = new Collider[] { box },
                    DieAt = now + UnityEngine.Random.Range(MinLifetimeSeconds, MaxLifetimeSeconds),
                    Group = group,
                    Serial = ++s_serial
                };
            }
            catch
            {
                go.SetActive(false);
                if (Application.isPlaying)
                {
                    Object.Destroy(go);
                }
                else
                {
                    Object.DestroyImmediate(go);
                }

                throw;
            }

            return chunk;
        }

        /// <summary>
        /// Marks collider pairs that physics should never resolve between new debris and everything
        /// nearby. The pairs stay in place for as long as both colliders exist.
        /// </summary>
        private static void ApplyIgnorePairs(List<Chunk> fresh, Transform hullRoot)
        {
            List<Collider> own = fresh.SelectMany(c => c.Colliders).Where(c => c != null).ToList();

            // Skips null colliders and self-pairs; DebugIgnoredPairs counts each call that sets a
            // pair.
            void Ignore(Collider a, Collider b)
            {
                if (a != null && b != null && a != b)
                {
                    Physics.IgnoreCollision(a, b, true);
                    DebugIgnoredPairs++;
                }
            }

            // Every unordered pair once. Example: 9 chunk colliders give 9 × 8 / 2 = 36 pairs.
            for (int i = 0; i < own.Count; i++)
            {
                for (int j = i + 1; j < own.Count; j++)
                {
                    Ignore(own[i], own[j]);
                }
            }

            // Older chunks, including debris from other aircraft still alive, so debris piles do
            // not push each other around.
            foreach (Chunk c in s_chunks)
            {
                if (c.Go != null)
                {
                    foreach (Collider b in c.Colliders)
                    {
                        foreach (Collider a in own)
                        {
                            Ignore(a, b);
                        }
                    }
                }
            }

            Vector3 origin = hullRoot.position;
            int nearby = 0;
            foreach (AviationController ac in AviationController.LiveInstances)
            {
                // Skips the breaking aircraft itself when its controller sits on the hull root,
                // and anything past the radius.
                if (ac == null || ac.transform == hullRoot || (ac.transform.position - origin).sqrMagnitude >
                    NearbyAircraftRadius * NearbyAircraftRadius)
                {
                    continue;
                }

                // The count increments before the check, so at most MaxNearbyAircraft aircraft are
                // handled; the next one in range stops the loop.
                if (nearby++ >= MaxNearbyAircraft)
                {
                    break;
                }

                // Inactive colliders are included, so parts enabled later still ignore this
                // debris.
                foreach (Collider b in ac.GetComponentsInChildren<Collider>(true))
                {
                    foreach (Collider a in own)
                    {
                        Ignore(a, b);
                    }
                }
            }

            // Characters near the chunk (the local player and whoever else is in range): radius-bounded
            // local queries.
            try
            {
                // The local player is handled whatever the distance, before the radius-bounded
                // scan of all characters.
                Player localPlayer = Player.m_localPlayer;
                if (localPlayer != null)
                {
                    foreach (Collider b in localPlayer.GetComponentsInChildren<Collider>(true))
                    {
                        foreach (Collider a in own)
                        {
                            Ignore(a, b);
                        }
                    }
                }

                int people = 0;
                List<Character> all = Character.GetAllCharacters();
                if (all != null)
                {
                    foreach (Character ch in all)
                    {
                        if (ch == null || (ch.transform.position - origin).sqrMagnitude >
                            NearbyCharacterRadius * NearbyCharacterRadius)
                        {
                            continue;
                        }

                        // Same post-increment cap as for aircraft: at most MaxNearbyCharacters
                        // characters in range are processed.
                        if (people++ >= MaxNearbyCharacters)
                        {
                            break;
                        }

                        foreach (Collider b in ch.GetComponentsInChildren<Collider>(true))
                        {
                            foreach (Collider a in own)
                            {
                                Ignore(a, b);
                            }
                        }
                    }
                }
            }
            catch (System.Exception)
            {
            }
        }
    }

    // Grouping policy as pure data (no Unity calls), so it is checkable without the engine.
    internal static class AviationBreakupGroups
    {
        // The named groups, in intended spawn order.
        internal static readonly string[] GroupNames = new[]
        {
            "UpperWing", "LowerWing", "Frame", "Gear", "WheelL", "WheelR", "Tail", "Engine", "Propeller"
        };

        /// <summary>
        /// Maps a renderer to its debris group by name. Checks run in order and the first match
        /// wins: "Frame_EngineCradle_Mounts" goes to Engine despite its Frame_ prefix. Anything
        /// unmatched falls through to Frame.
        /// </summary>
        internal static string GroupOf(string rendererName, string parentName)
        {
            // Wheel meshes share one name, so the side comes from the parent. Example: a parent
            // named "Axle_L" gives WheelL, "Axle_R" gives WheelR, and no parent or another suffix
            // gives Gear.
            if (rendererName == "WheelVisual")
            {
                return parentName != null && parentName.EndsWith("_L", System.StringComparison.Ordinal)
                    ? "WheelL"
                    : parentName != null && parentName.EndsWith("_R", System.StringComparison.Ordinal)
                        ? "WheelR"
                        : "Gear";
            }

            // Each major named component merges its own child meshes by name prefix.
            if (rendererName.StartsWith("Propeller_", System.StringComparison.Ordinal))
            {
                return "Propeller";
            }

            if (rendererName.StartsWith("Engine_", System.StringComparison.Ordinal) ||
                rendererName == "Frame_EngineCradle_Mounts")
            {
                return "Engine";
            }

            // Cabane struts, interplane struts and wing rigging travel with the upper wing.
            if (rendererName.StartsWith("Wing_Upper_", System.StringComparison.Ordinal) ||
                rendererName.StartsWith("Wing_Cabane", System.StringComparison.Ordinal) ||
                rendererName.StartsWith("Wing_Interplane", System.StringComparison.Ordinal) ||
                rendererName.StartsWith("Rigging_Wing", System.StringComparison.Ordinal))
            {
                return "UpperWing";
            }

            // Only names starting with Wing_Lower_ land here, since the upper-wing prefixes were
            // taken first.
            if (rendererName.StartsWith("Wing_Lower_", System.StringComparison.Ordinal))
            {
                return "LowerWing";
            }

            // Tail before Gear: the tail skid is in Gear_TailSkid and rigging wires in Rigging_Tail*.
            return rendererName.StartsWith("Tail_", System.StringComparison.Ordinal) ||
                   rendererName.StartsWith("Gear_TailSkid", System.StringComparison.Ordinal) ||
                   rendererName.StartsWith("Rigging_Tail", System.StringComparison.Ordinal) ||
                   rendererName.StartsWith("Rigging_Boom", System.StringComparison.Ordinal) ||
                   rendererName.StartsWith("Frame_Boom", System.StringComparison.Ordinal)
                ? "Tail"
                : rendererName.StartsWith("Gear_", System.StringComparison.Ordinal) ? "Gear" : "Frame";
        }
    }
}
