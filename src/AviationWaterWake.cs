/*
 * Turns native ship wake and splash particle hierarchies into cosmetic templates, then builds
 * per-contact groups of cloned particle systems that are emitted by hand. EnsureResolved paces
 * resolution attempts by realtime and gives up after a fixed budget. TryResolve walks the
 * candidate ship prefabs, prepares clones and runs SelectRoles to pick foam and spray systems.
 * BuildGroup supplies SkimGroup instances from a static list with a process-wide cap, reclaiming
 * an idle, empty group once the cap is reached, and SkimGroup.Create repeats role selection on its
 * own copy, re-authors the chosen systems and silences the rest. Callers drive each wet step
 * through SkimGroup.Emit and advance the shared tick with AdvanceTick, which the reclaim window
 * reads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;

namespace ValheimAviation
{
    /// <summary>
    /// Water skimming trail built from native ship effects. The Karve/Raft/VikingShip ShipEffects speed wake and
    /// splash sources are cloned once as cosmetic templates. They are re-authored for a shorter life and a smaller
    /// area, then emitted by hand at the aircraft's water contact. Groups are pooled per owner under a fixed global
    /// cap. Reclaim only takes groups that have no live particles and are either idle or stale.
    /// </summary>
    internal static class AviationWaterWake
    {
        /// <summary>
        /// Cosmetic clone of a ship's speed-wake hierarchy; its presence alone makes FoamReady
        /// true, and each new group instantiates from it.
        /// </summary>
        private static GameObject s_wakeTemplate;
        /// <summary>
        /// Clone of a ship's splash hierarchy; it is only looked for while no spray role is ready,
        /// including one found inside the wake template.
        /// </summary>
        private static GameObject s_sprayTemplate;
        /// <summary>
        /// Advanced only by AdvanceTick and reset only by DebugReset; LastTouchTick values and the
        /// stale check compare against it.
        /// </summary>
        private static long s_tick;

        // Resolution retry budget.
        internal const int MaxResolutionAttempts = 10;
        /// <summary>
        /// With 10 attempts spaced at least 2 seconds apart, the last attempt comes no earlier than
        /// 18 seconds of realtime after the first.
        /// </summary>
        internal const double ResolutionRetryIntervalSeconds = 2.0;
        // Global skim-group cap and per-group limits.
        internal const int MaxGroupsGlobal = 16;
        /// <summary>
        /// Caps the foam systems taken from one wake clone and the slow systems picked by the
        /// SelectRoles fallback.
        /// </summary>
        internal const int MaxSystemsPerRole = 2;
        /// <summary>
        /// A gap between consecutive wet steps larger than this restarts the foam line at the new
        /// anchor instead of filling the gap with births.
        /// </summary>
        internal const float MaxJumpMeters = 12f;
        // Bounded reclaim: a group is reclaimable once it has no live particles and is either no longer Emitting
        // or its last Emit call is older than StaleTicks ticks.
        internal const long StaleTicks = 60L;
        /// <summary>
        /// Counts every EnsureResolved pass that got past the pacing check, including passes where
        /// the scene was not ready and nothing was looked up.
        /// </summary>
        private static int s_attempts;
        /// <summary>
        /// Earliest realtime for the next attempt; it is booked before the attempt runs, so a
        /// throwing attempt still waits out the interval.
        /// </summary>
        private static double s_nextAttempt;
        /// <summary>
        /// Once set, EnsureResolved stops trying until DebugReset clears it; whatever resolved so
        /// far stays in use.
        /// </summary>
        private static bool s_givenUp;
        /// <summary>
        /// Set by the unload sweep; blocks both resolution and BuildGroup afterwards.
        /// </summary>
        private static bool s_unloaded;

        /// <summary>
        /// Searched in this order; the first ship that yields a usable clone fills that role, and a
        /// later ship can still fill a role left missing.
        /// </summary>
        private static readonly string[] CandidateShipNames = new[] { "Karve", "Raft", "VikingShip" };
        /// <summary>
        /// Keys already logged by LogOnce; LogStructure also adds to it directly for its
        /// once-per-ship dump.
        /// </summary>
        private static readonly HashSet<string> s_logged = new HashSet<string>();
        internal static bool FoamReady => s_wakeTemplate != null;
        /// <summary>
        /// Spray counts as ready either from a splash template or from a spray child found inside
        /// the wake template, so a wake with its own spray child stops the splash lookup.
        /// </summary>
        internal static bool SprayReady => s_sprayTemplate != null || s_wakeSprayRole;
        /// <summary>
        /// Ready lets groups be built with just one role present; Complete demands both.
        /// </summary>
        internal static bool Ready => FoamReady || SprayReady;
        // Both roles resolved.
        internal static bool Complete => FoamReady && SprayReady;

        // ------------------------------------------------------------------ frame tick (reclaim window)

        /// <summary>
        /// Monotonic tick counter used by the reclaim window instead of realtime.
        /// </summary>
        internal static void AdvanceTick() => s_tick++;

        /// <summary>
        /// Read by BuildGroup's reclaim scan and stamped into LastTouchTick by Rebind, BreakTrail
        /// and Emit.
        /// </summary>
        internal static long Tick => s_tick;

        // ------------------------------------------------------------------ pure-engine test interface

        internal static GameObject DebugWakeTemplate => s_wakeTemplate;

        internal static GameObject DebugSprayTemplate => s_sprayTemplate;

        /// <summary>Hosts owning live skim groups (test/diagnostic).</summary>
        internal static List<(int Owner, string Label, bool Emitting, int LiveParticleCount)> DebugGroupBindings()
        {
            // Prune destroyed entries first.
            s_groups.RemoveAll(g => g.Group == null || !g.Group.IsAlive);
            // Dead entries are pruned first, so the projection never reads properties of a
            // destroyed group.
            return s_groups.Select(g => (g.Group.OwnerId, g.Group.Label, g.Group.Emitting, g.Group.LiveParticleCount)).ToList();
        }

        internal static string SourceDescription => s_sourceDescription;

        internal static int DebugResolutionAttempts => s_attempts;

        internal static bool DebugGivenUp => s_givenUp;

        /// <summary>
        /// Counts rebinds of existing groups at the cap, not fresh builds.
        /// </summary>
        internal static int DebugReclaimCount => s_reclaims;

        /// <summary>Live (non-destroyed) skim groups; destroyed entries are pruned first.</summary>
        internal static int LiveGroupCount
        {
            get
            {
                // A group whose root was destroyed along with its parent stays in the list until
                // pruned here, so the count that BuildGroup compares with the cap covers live
                // groups only.
                s_groups.RemoveAll(g => g.Group == null || !g.Group.IsAlive);
                return s_groups.Count;
            }
        }

        /// <summary>
        /// Logs a message only the first time its key is seen; keys embed names or attempt numbers,
        /// which controls how often a message can repeat.
        /// </summary>
        private static void LogOnce(string key, string message, bool warning = false)
        {
            // HashSet.Add returns false for a key already present, which is what suppresses
            // repeats.
            if (!s_logged.Add(key))
            {
                return;
            }
            if (warning)
            {
                Debug.LogWarning(message);
            }
            else
            {
                Debug.Log(message);
            }
        }

        /// <summary>Bounded, backoff-paced resolution of the native templates and the water sound.</summary>
        internal static void EnsureResolved(double realtimeNow)
        {
            // Work is finished only when both particle roles and the water sound have resolved; a
            // partial result keeps retrying.
            if (Complete && AviationWaterSound.Resolved)
            {
                return;
            }
            // No further attempts after giving up or after the unload sweep.
            if (s_givenUp || s_unloaded)
            {
                return;
            }
            // Calls arriving before the booked time return at once, so a caller invoking this
            // every frame costs almost nothing.
            if (realtimeNow < s_nextAttempt)
            {
                return;
            }

            // The attempt is counted and the next slot booked before TryResolve, so a throwing
            // attempt still uses up budget.
            s_attempts++;
            s_nextAttempt = realtimeNow + ResolutionRetryIntervalSeconds;

            try
            {
                TryResolve();
            }
            catch (Exception ex)
            {
                // The attempt number in the key gives each failed attempt its own warning, not
                // only the first.
                LogOnce("resolve-threw-" + s_attempts,
                    "AVIATION_WATER_WAKE: native wake resolution threw (skimming trail stays off, impact effects unaffected): " + ex.Message, true);
            }

            if (Complete && AviationWaterSound.Resolved)
            {
                return;
            }
            // Reached only while something is still missing; the 10th unfinished attempt ends the
            // search.
            if (s_attempts >= MaxResolutionAttempts)
            {
                s_givenUp = true;
                // Three outcomes get separate messages: both particle roles without sound, one
                // role only, or nothing at all.
                if (Complete)
                {
                    LogOnce("giveup-audio", string.Format(
                        "AVIATION_WATER_WAKE: the particle wake resolved but no native skim audio loop did after {0} bounded attempts - " +
                        "continuous skim audio stays off (see the AVIATION_WATER_AUDIO lines); contact one-shots and the impact splash still play.",
                        s_attempts));
                }
                else if (Ready)
                {
                    LogOnce("giveup-partial", string.Format(
                        "AVIATION_WATER_WAKE: after {0} bounded attempts only part of the native wake resolved ({1}); " +
                        "the missing role ({2}) stays off for this session. Groups built from here on use what exists.",
                        s_attempts, s_sourceDescription, FoamReady ? "spray from m_splashEffects" : "foam from m_speedWakeRoot"), true);
                }
                else
                {
                    LogOnce("giveup", string.Format(
                        "AVIATION_WATER_WAKE: no usable native ship wake/spray resolved from [{0}] ShipEffects.m_speedWakeRoot / m_splashEffects after {1} bounded attempts - " +
                        "continuous skim foam/spray is OFF for this session; the impact splash/sound presentation is unaffected.",
                        string.Join(", ", CandidateShipNames), s_attempts), true);
                }
            }
        }

        /// <summary>
        /// Walks the candidate ships for one attempt, filling whichever of foam, spray and sound is
        /// still missing.
        /// </summary>
        private static void TryResolve()
        {
            // DebugPrefabLookup lets pure tests inject a lookup.
            if (DebugPrefabLookup == null && (DebugSceneReady != null ? !DebugSceneReady() : ZNetScene.instance == null))
            {
                // Without a scene there is nothing to look up; this attempt still counts toward
                // the budget.
                return;
            }

            foreach (var name in CandidateShipNames)
            {
                // Stops once everything has resolved, so later candidates are not inspected or
                // cloned.
                if (Complete && AviationWaterSound.Resolved)
                {
                    break;
                }
                GameObject prefab;
                try
                {
                    // An injected lookup replaces ZNetScene entirely.
                    prefab = DebugPrefabLookup != null ? DebugPrefabLookup(name) : ZNetScene.instance.GetPrefab(name);
                }
                catch (Exception ex)
                {
                    // A throwing lookup skips only this ship; the remaining candidates are still
                    // tried.
                    LogOnce("lookup-" + name, "AVIATION_WATER_WAKE: prefab lookup '" + name + "' threw: " + ex.Message, true);
                    continue;
                }
                if (prefab == null)
                {
                    continue;
                }
                // Searches children too, including inactive ones, since the component may sit
                // below the prefab root.
                var fx = prefab.GetComponentInChildren<ShipEffects>(true);
                if (fx == null)
                {
                    LogOnce("noeffects-" + name, "AVIATION_WATER_WAKE: prefab '" + name + "' has no ShipEffects component - skipped.");
                    continue;
                }

                // Dumps the native hierarchy once per ship, before any cloning, as a reference for
                // what selection sees.
                LogStructure(name, fx);

                // Water sound is independent of which particle roles resolve.
                if (!AviationWaterSound.Resolved)
                {
                    // Tried for each candidate until the sound resolves, even when both particle
                    // roles are already filled.
                    AviationWaterSound.TryResolveFromShip(name, fx);
                }

                // Records whether this ship filled any role; only then is the resolved-sources
                // line logged.
                bool built = false;

                // The native water trail is the ship's m_speedWakeRoot; the native splash is ShipEffects.m_splashEffects.
                // Both are validated separately and missing-safe.
                if (!FoamReady)
                {
                    // Prepare returns null for an unassigned, rejected or particle-less root,
                    // leaving foam for the next ship or attempt.
                    var foam = Prepare(fx.m_speedWakeRoot, name + ".ShipEffects.m_speedWakeRoot");
                    if (foam != null)
                    {
                        s_wakeTemplate = foam;
                        s_foamSource = name + ".ShipEffects.m_speedWakeRoot";
                        built = true;

                        // Role selection runs on the validated clone: foam systems = horizontal renderers, spray =
                        // a fast non-horizontal child. Each group repeats the selection on its own instance.
                        var systems = foam.GetComponentsInChildren<ParticleSystem>(true);
                        var picked = new List<ParticleSystem>();
                        var spray = new List<ParticleSystem>();
                        // This pass only decides whether the wake has a spray child and feeds the
                        // log; the template keeps all its systems.
                        SelectRoles(systems, picked, spray, out var roleReason);
                        // Setting this flag makes SprayReady true, so the m_splashEffects block
                        // below is skipped for this and every later ship.
                        s_wakeSprayRole = spray.Count > 0;
                        // The wake names the spray source only when no splash template has claimed
                        // it already.
                        if (s_wakeSprayRole && s_spraySource == "none")
                        {
                            s_spraySource = name + ".ShipEffects.m_speedWakeRoot (splash particle children)";
                        }
                        UnityEngine.Debug.Log("AVIATION_WATER_WAKE: roles selected from " + s_foamSource + ": foam=[" +
                            string.Join(", ", picked.Select(f => Describe(f, foam.transform))) + "] spray=[" +
                            string.Join(", ", spray.Select(f => Describe(f, foam.transform))) + "] (" + roleReason + "). Unselected systems are disabled on every clone; native materials/colours are kept.");
                    }
                }
                // The splash source is only consulted when the trail named no spray roles.
                if (!SprayReady)
                {
                    // Reached when the wake template is missing or has no fast non-flat child.
                    var splash = Prepare(fx.m_splashEffects, name + ".ShipEffects.m_splashEffects");
                    if (splash != null)
                    {
                        s_sprayTemplate = splash;
                        s_spraySource = name + ".ShipEffects.m_splashEffects";
                        built = true;
                    }
                }
                if (built)
                {
                    // Rebuilt after each ship that filled a role, so it can show foam from one
                    // ship and spray from another.
                    s_sourceDescription =
                        "foam=" + (FoamReady ? s_foamSource : "unavailable") + ", spray=" + (SprayReady ? s_spraySource : "unavailable");
                    UnityEngine.Debug.Log("AVIATION_WATER_WAKE: native sources resolved so far: " + s_sourceDescription +
                        (Complete ? "" : " (partial - still retrying the missing role within the bounded attempts)") +
                        ". Cosmetic clones only (inactive, helpers stripped, sound removed, shared prefab untouched); motion is re-authored per contact.");
                }
            }
        }

        /// <summary>
        /// Clones a source hierarchy as a cosmetic template through AviationNativeEffects.PrepareLocalTemplate and
        /// requires at least one ParticleSystem in it. Missing-safe.
        /// </summary>
        private static GameObject Prepare(GameObject root, string label)
        {
            // An unassigned field is logged once per label and treated as unavailable, not as an
            // error.
            if (root == null)
            {
                LogOnce("null-" + label, "AVIATION_WATER_WAKE: " + label + " is not assigned on the prefab.");
                return null;
            }
            var clone = AviationNativeEffects.PrepareLocalTemplate(root, out var log, out var rejection, true);
            // A null clone means PrepareLocalTemplate refused the hierarchy; its rejection text
            // goes into the warning.
            if (clone == null)
            {
                LogOnce("rej-" + label, "AVIATION_WATER_WAKE: " + label + " rejected as non-cosmetic/unusable: " + rejection, true);
                return null;
            }

            // Require at least one ParticleSystem.
            if (clone.GetComponentsInChildren<ParticleSystem>(true).Length == 0)
            {
                // DestroyImmediate removes the useless clone at once so it does not linger as a
                // stray object.
                UnityEngine.Object.DestroyImmediate(clone);
                LogOnce("nops-" + label, "AVIATION_WATER_WAKE: " + label + " contains no ParticleSystem - skipped.");
                return null;
            }

            LogOnce("prep-" + label, "AVIATION_WATER_WAKE: " + label + " prepared: " + log, false);
            return clone;
        }

        /// <summary>
        /// Builds a one-off diagnostic line per ship describing both native roots: up to 8 particle
        /// systems with main, emission and renderer settings, and up to 10 distinct other component
        /// types.
        /// </summary>
        private static void LogStructure(string shipName, ShipEffects fx)
        {
            string Describe(GameObject root)
            {
                if (root == null)
                {
                    return "unassigned";
                }
                var systems = root.GetComponentsInChildren<ParticleSystem>(true);
                var lines = new List<string>();
                // Take(8) bounds the line length for roots with many systems.
                foreach (var ps in systems.Take(8))
                {
                    var main = ps.main;
                    var renderer = ps.GetComponent<ParticleSystemRenderer>();
                    // constantMax reports the upper bound of each curve, so a random-between range
                    // shows its larger value.
                    lines.Add(string.Format("[{0} max={1} life={2:F2} size={3:F2} speed={4:F2} space={5} rate={6:F1}/dist={7:F1} render={8} material={9}]",
                        PathOf(ps.transform, root.transform), main.maxParticles, main.startLifetime.constantMax, main.startSize.constantMax,
                        main.startSpeed.constantMax, main.simulationSpace, ps.emission.rateOverTime.constant, ps.emission.rateOverDistance.constant,
                        renderer != null ? renderer.renderMode.ToString() : "none",
                        renderer != null && renderer.sharedMaterial != null ? renderer.sharedMaterial.name + "/" + (renderer.sharedMaterial.shader != null ? renderer.sharedMaterial.shader.name : "?") : "none"));
                }
                // Everything besides transforms and particle parts is listed by type name, showing
                // what else the native root carries.
                var other = root.GetComponentsInChildren<Component>(true)
                    .Where(c => c != null && !(c is Transform) && !(c is ParticleSystem) && !(c is ParticleSystemRenderer))
                    .Select(c => c.GetType().Name).Distinct().Take(10);
                return root.name + ": " + string.Join(" ", lines) + " otherComponents=[" + string.Join(",", other) + "]";
            }
            // Adding the key doubles as the once-per-ship check, so the local function only runs
            // the first time.
            if (s_logged.Add("structure-" + shipName))
            {
                UnityEngine.Debug.Log("AVIATION_WATER_WAKE: '" + shipName + "' ShipEffects structure - m_speedWakeRoot => " +
                    Describe(fx.m_speedWakeRoot) + " | m_splashEffects => " + Describe(fx.m_splashEffects));
            }
        }

        /// <summary>
        /// Builds a slash-separated path from below root down to t, excluding root itself.
        /// </summary>
        private static string PathOf(Transform t, Transform root)
        {
            var parts = new List<string>();
            // Walks upward until root; if root is not an ancestor, the walk runs to the scene root
            // and the path becomes absolute.
            for (var cur = t; cur != null && cur != root; cur = cur.parent)
            {
                parts.Add(cur.name);
            }
            parts.Reverse();
            // When t is root, no segment is collected and the root's own name is returned.
            return parts.Count == 0 ? root.name : string.Join("/", parts);
        }

        // ------------------------------------------------------------------ native role selection

        private static ParticleSystemRenderer RendererOf(ParticleSystem ps) =>
            ps != null ? ps.GetComponent<ParticleSystemRenderer>() : null;

        /// <summary>
        /// A system counts as flat only with a renderer in HorizontalBillboard mode; a system
        /// without a renderer is never flat.
        /// </summary>
        private static bool IsHorizontal(ParticleSystem ps)
        {
            var r = RendererOf(ps);
            return r != null && r.renderMode == ParticleSystemRenderMode.HorizontalBillboard;
        }

        private static bool IsWaterSurface(ParticleSystem ps)
        {
            var r = RendererOf(ps);
            // A missing renderer or material yields an empty material name, leaving only the
            // object name to match.
            var material = r != null && r.sharedMaterial != null ? r.sharedMaterial.name : "";
            var name = ps.name.ToLowerInvariant();
            // The material test ignores case and the name was lowered first, so "Trail" and
            // "TRAIL" both match.
            return material.IndexOf("water_surface", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   name.Contains("trail") || name.Contains("water_surface");
        }

        /// <summary>
        /// Compact log description: path, render mode, material name and upper start speed.
        /// </summary>
        private static string Describe(ParticleSystem ps, Transform root)
        {
            var r = RendererOf(ps);
            return string.Format("{0}({1}, material={2}, speed={3:F1})",
                PathOf(ps.transform, root), r != null ? r.renderMode.ToString() : "no-renderer",
                r != null && r.sharedMaterial != null ? r.sharedMaterial.name : "none", ps.main.startSpeed.constantMax);
        }

        /// <summary>
        /// Pure native-role selection over a prepared trail root's systems: foam = horizontal renderers (primary =
        /// water_surface material/Trail name preferred, optional second), spray = one non-horizontal system with a
        /// start speed of at least 1 (first with "splash" in its name, else first). Everything else falls to the
        /// caller's disable pass. Reports a human-readable reason.
        /// </summary>
        internal static void SelectRoles(ParticleSystem[] systems, List<ParticleSystem> foam, List<ParticleSystem> spray,
            out string reason)
        {
            // Both output lists are cleared, so callers can pass reused lists.
            foam.Clear();
            spray.Clear();
            var horizontal = systems.Where(IsHorizontal).ToList();
            // Example: flat systems [Foam, Trail] pick Trail as primary because its name matches,
            // and Foam becomes the second one.
            var primary = horizontal.FirstOrDefault(IsWaterSurface) ?? horizontal.FirstOrDefault();
            if (primary != null)
            {
                foam.Add(primary);
                // Optional second foam system when present.
                var wide = horizontal.FirstOrDefault(h => h != primary);
                // The flat branch yields at most two foam systems, the primary and the first other
                // flat system; further flat systems stay unselected.
                if (wide != null)
                {
                    foam.Add(wide);
                }
                reason = string.Format("foam by renderer: {0} flat system(s), primary {1}", horizontal.Count,
                    IsWaterSurface(primary) ? "has a water_surface material/Trail name" : "is the first flat one");
            }
            else
            {
                // No flat renderer: fall back to the slow systems.
                foreach (var trail in systems.Where(x => x.main.startSpeed.constantMax < 1.0f).Take(MaxSystemsPerRole))
                {
                    // In the fallback, up to MaxSystemsPerRole systems whose upper start speed is
                    // under 1 become foam, in array order.
                    foam.Add(trail);
                }
                if (foam.Count == 0)
                {
                    if (systems.Length > 0)
                    {
                        // With no slow system, the first system becomes foam whatever its speed,
                        // which also removes it from the spray candidates.
                        foam.Add(systems[0]);
                    }
                }
                reason = "fallback foam: no flat system, slowest/first systems";
            }

            // Spray candidates exclude foam picks and flat systems and need an upper start speed
            // of at least 1; the fallback's below-1 rule and this rule split systems without
            // overlap.
            var rest = systems.Where(x => !foam.Contains(x) && !IsHorizontal(x) && x.main.startSpeed.constantMax >= 1.0f).ToList();
            // The name match is case-insensitive through lowering; example: candidates [Drops,
            // BigSplash] pick BigSplash. The spray list receives at most one system.
            var splash = rest.FirstOrDefault(c => c.name.ToLowerInvariant().Contains("splash")) ?? rest.FirstOrDefault();
            if (splash != null)
            {
                spray.Add(splash);
            }
        }

        /// <summary>
        /// Activates the selected system together with every inactive ancestor up to the clone root.
        /// </summary>
        private static void ActivateChain(Transform t, Transform stopAt)
        {
            // Walks up from t, enabling each inactive object and stopping after stopAt itself; if
            // stopAt is not an ancestor, the walk runs to the scene root.
            for (var cur = t; cur != null; cur = cur.parent)
            {
                if (!cur.gameObject.activeSelf)
                {
                    cur.gameObject.SetActive(true);
                }
                if (cur == stopAt)
                {
                    break;
                }
            }
        }

        private static void PrepareChosen(ParticleSystem ps, Transform cloneRoot)
        {
            // An inactive ancestor would keep the system inactive in the hierarchy, so it would
            // neither simulate nor render.
            ActivateChain(ps.transform, cloneRoot);
            // Own node: local identity transform, always simulated, local scaling.
            ps.transform.localPosition = Vector3.zero;
            // With the local transform reset, the system sits on its parent's origin inside the
            // clone.
            ps.transform.localRotation = Quaternion.identity;
            ps.transform.localScale = Vector3.one;
            var main = ps.main;
            // AlwaysSimulate keeps lifetimes running while off screen, so a group can drain to
            // zero live particles and become reclaimable.
            main.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;
            // Local scaling means the hierarchy's scale above the system does not change particle
            // size.
            main.scalingMode = ParticleSystemScalingMode.Local;
            var renderer = RendererOf(ps);
            if (renderer != null)
            {
                renderer.enabled = true;
                renderer.allowOcclusionWhenDynamic = false; // the anchor moves, so occlusion-query bounds go stale
            }
        }

        /// <summary>
        /// Keeps an unselected system from ever producing particles: no autoplay, no loop, emission
        /// off with zero rates and bursts, renderer off.
        /// </summary>
        private static void SilenceUnused(ParticleSystem ps)
        {
            var main = ps.main;
            main.playOnAwake = false;
            main.loop = false;
            var emission = ps.emission;
            emission.enabled = false;
            emission.rateOverTime = new ParticleSystem.MinMaxCurve(0f);
            emission.rateOverDistance = new ParticleSystem.MinMaxCurve(0f);
            emission.burstCount = 0;
            var renderer = RendererOf(ps);
            if (renderer != null)
            {
                renderer.enabled = false; // never rendered
            }
        }

        /// <summary>Alpha fade to 0 over the lifetime that keeps the colour keys of the system's own Color over
        /// Lifetime gradient (white when it has none).</summary>
        private static Gradient FadeKeepingNativeTint(ParticleSystem ps, float peak, float mid)
        {
            // White keys are used when the native colour over lifetime is off, not a single
            // gradient, or has no keys.
            var keys = new GradientColorKey[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
            var colorOverLifetime = ps.colorOverLifetime;
            // Only Gradient mode is read; modes such as two gradients or random colour fall back
            // to white.
            if (colorOverLifetime.enabled && colorOverLifetime.color.mode == ParticleSystemGradientMode.Gradient && colorOverLifetime.color.gradient != null &&
                colorOverLifetime.color.gradient.colorKeys.Length > 0)
            {
                keys = colorOverLifetime.color.gradient.colorKeys;
            }
            var gradient = new Gradient();
            // Alpha rises from 0 to peak by 8% of life, eases to mid by 55% and reaches 0 at
            // death; the primary foam's peak of 0.85 gives a mid of 0.51.
            gradient.SetKeys(keys, new[]
            {
                new GradientAlphaKey(0f, 0f),
                new GradientAlphaKey(peak, 0.08f),
                new GradientAlphaKey(mid, 0.55f),
                new GradientAlphaKey(0f, 1f)
            });
            return gradient;
        }

        // ------------------------------------------------------------------ skim groups

        /// <summary>Plugin unload sweep: groups + templates + the water wake sound.</summary>
        internal static void DestroyAllForPluginUnload()
        {
            // Destroy defers removal to frame end; the fields are nulled right away so nothing
            // reads the dying templates.
            foreach (var g in s_groups)
            {
                g.Group?.Destroy();
            }
            s_groups.Clear();
            if (s_wakeTemplate != null)
            {
                UnityEngine.Object.Destroy(s_wakeTemplate);
            }
            if (s_sprayTemplate != null)
            {
                UnityEngine.Object.Destroy(s_sprayTemplate);
            }
            s_sprayTemplate = null;
            s_wakeTemplate = null;
            s_wakeSprayRole = false;
            AviationWaterSound.DestroyAllForPluginUnload();
            // Attempts, give-up state and log keys are left as they are; the unload flag alone
            // blocks later resolution and group builds.
            s_unloaded = true;
        }

        /// <summary>Test hook: back to pristine state (destroys templates/groups immediately, drops injections).</summary>
        internal static void DebugReset()
        {
            foreach (var g in s_groups)
            {
                g.Group?.Destroy();
            }
            s_groups.Clear();
            if (s_wakeTemplate != null)
            {
                // DestroyImmediate removes the templates at once, unlike the deferred Destroy of
                // the unload sweep, so they are gone before the next test step.
                UnityEngine.Object.DestroyImmediate(s_wakeTemplate);
            }
            if (s_sprayTemplate != null)
            {
                UnityEngine.Object.DestroyImmediate(s_sprayTemplate);
            }
            s_sprayTemplate = null;
            s_wakeTemplate = null;
            s_sourceDescription = "none";
            s_foamSource = s_spraySource = "none";
            s_tick = 0;
            s_reclaims = 0;
            s_reports = 0;
            s_wakeSprayRole = false;
            s_attempts = 0;
            s_nextAttempt = 0;
            s_givenUp = false;
            s_unloaded = false;
            // Clearing the log keys lets once-only messages appear again in the next test.
            s_logged.Clear();
            DebugPrefabLookup = null;
            DebugSceneReady = null;
            AviationWaterSound.DebugReset();
        }

        /// <summary>Test hook: install prepared template clones directly (bypasses prefab resolution).</summary>
        internal static void DebugInstallTemplates(GameObject wake, GameObject spray)
        {
            // Either argument may be null; Ready and Complete follow from which ones are set,
            // while the wake-spray flag and the resolution counters stay unchanged.
            s_wakeTemplate = wake;
            s_sprayTemplate = spray;
            s_sourceDescription = "test-installed";
        }

        /// <summary>
        /// Pairs an owner id with its group; DestroyGroupsOf matches on this id, and several
        /// entries may share one owner.
        /// </summary>
        private static readonly List<(int Owner, SkimGroup Group)> s_groups = new List<(int, SkimGroup)>();
        /// <summary>
        /// When set, TryResolve skips the scene check and asks this function for each candidate
        /// name.
        /// </summary>
        internal static Func<string, GameObject> DebugPrefabLookup;
        /// <summary>
        /// Replaces the ZNetScene readiness check when no lookup is injected.
        /// </summary>
        internal static Func<bool> DebugSceneReady;
        private static string s_foamSource = "none";
        private static string s_spraySource = "none";
        private static string s_sourceDescription = "none";
        /// <summary>
        /// True when the wake template contained a fast non-flat system; it lets SprayReady hold
        /// without a splash template.
        /// </summary>
        private static bool s_wakeSprayRole;
        /// <summary>
        /// Process-wide count of group reports; Report stops after two.
        /// </summary>
        private static int s_reports;
        /// <summary>
        /// Incremented per reclaim in BuildGroup and exposed through DebugReclaimCount.
        /// </summary>
        private static int s_reclaims;

        /// <summary>Destroys the groups owned by one host (the host died before the wake faded). Released immediately.</summary>
        internal static void DestroyGroupsOf(int ownerId)
        {
            // Iterates backward so RemoveAt does not shift entries still to be visited.
            for (int i = s_groups.Count - 1; i >= 0; i--)
            {
                if (s_groups[i].Owner == ownerId)
                {
                    // Destroyed even while particles are live; those particles disappear with the
                    // root.
                    s_groups[i].Group?.Destroy();
                    s_groups.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Group supply: below the global cap a fresh group is built; at the cap the oldest reclaimable group is
        /// rebound to the new owner; otherwise none (the contact retries on its next step).
        /// </summary>
        internal static SkimGroup BuildGroup(Transform parent, int ownerId, string label)
        {
            // Callers get null whenever nothing can be supplied and must ask again on a later
            // step.
            if (s_unloaded || !Ready)
            {
                return null;
            }
            // LiveGroupCount prunes dead entries first, so destroyed groups free their slots
            // before the cap test.
            if (LiveGroupCount >= MaxGroupsGlobal)
            {
                int slot = -1;
                long oldest = long.MaxValue;
                for (int i = 0; i < s_groups.Count; i++)
                {
                    var g = s_groups[i].Group;
                    // Picks the reclaimable group with the smallest LastTouchTick; with strict
                    // less-than, the earliest index wins ties.
                    if (g != null && g.IsReclaimable(s_tick) && g.LastTouchTick < oldest)
                    {
                        slot = i;
                        oldest = g.LastTouchTick;
                    }
                }
                if (slot < 0)
                {
                    // The key is fixed, so only the first wait at the cap is logged; later waits
                    // are silent.
                    LogOnce("group-cap", string.Format("AVIATION_WATER_WAKE: all {0} global skim groups are actively emitting or still fading - this contact waits (retried every step) until one drains.", MaxGroupsGlobal), true);
                    return null;
                }
                var reclaimed = s_groups[slot].Group;
                // The reclaimed group keeps its particle systems and authored settings; Rebind
                // moves its root under the new parent and clears its per-contact state.
                reclaimed.Rebind(parent, ownerId, label);
                // The entry is rewritten so its owner id matches the new host for DestroyGroupsOf.
                s_groups[slot] = (ownerId, reclaimed);
                s_reclaims++;
                return reclaimed;
            }
            // Create returns null when neither template yields a selected system; no slot is taken
            // then.
            var fresh = SkimGroup.Create(parent, label, s_wakeTemplate, s_sprayTemplate);
            if (fresh == null)
            {
                return null;
            }
            // Stamps owner, label and LastTouchTick from the current tick; Create has already
            // parented the root.
            fresh.Rebind(parent, ownerId, label);
            s_groups.Add((ownerId, fresh));
            LogOnce("group-built", string.Format(
                "AVIATION_WATER_WAKE: first pooled skim group built for contact '{0}' from {1}: {2} foam system(s) + {3} spray system(s), pool {4} particles (further groups are built silently, at most {5} process-wide).",
                label, s_sourceDescription, fresh.DebugFoamSystems.Length, (fresh.DebugSpraySystem != null) ? 1 : 0, fresh.TotalPool, MaxGroupsGlobal));
            return fresh;
        }

        /// <summary>
        /// Disables the inherited motion modules, shape and native emission rates so the clone only shows
        /// particles emitted by hand, simulated in world space.
        /// </summary>
        private static void ResetInheritedModules(ParticleSystem ps)
        {
            // Each motion, spawning and light module is switched off, so movement comes only from
            // the velocity passed to Emit.
            var force = ps.forceOverLifetime;
            force.enabled = false;
            var velocity = ps.velocityOverLifetime;
            velocity.enabled = false;
            var inherit = ps.inheritVelocity;
            inherit.enabled = false;
            var lifetime = ps.lifetimeByEmitterSpeed;
            lifetime.enabled = false;
            var subEmitters = ps.subEmitters;
            subEmitters.enabled = false;
            var collision = ps.collision;
            collision.enabled = false;
            var trails = ps.trails;
            trails.enabled = false;
            var lights = ps.lights;
            lights.enabled = false;
            var sizeBySpeed = ps.sizeBySpeed;
            sizeBySpeed.enabled = false;
            var colorBySpeed = ps.colorBySpeed;
            colorBySpeed.enabled = false;
            var rotationBySpeed = ps.rotationBySpeed;
            rotationBySpeed.enabled = false;
            var limitVelocity = ps.limitVelocityOverLifetime;
            limitVelocity.enabled = false;
            var noise = ps.noise;
            noise.enabled = false;
            // Shape is off, matching Emit's applyShapeToPosition = false; positions come entirely
            // from EmitParams.
            var shape = ps.shape;
            shape.enabled = false;
            var emission = ps.emission;
            // Emission stays enabled but with zero rates and no bursts, so the playing system
            // makes nothing on its own and only Emit calls add particles.
            emission.enabled = true;
            emission.burstCount = 0;
            emission.rateOverDistance = new ParticleSystem.MinMaxCurve(0f);
            emission.rateOverTime = new ParticleSystem.MinMaxCurve(0f);
            var main = ps.main;
            // Looping keeps the system playing instead of stopping after its duration.
            main.loop = true;
            main.playOnAwake = false;
            main.prewarm = false;
            main.startDelay = 0f;
            // World simulation space leaves particles where they were born while the anchor moves,
            // which draws the trail behind the contact.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startSize3D = false;
            main.startRotation3D = false;
            main.flipRotation = 0f;
            var renderer = ps.GetComponent<ParticleSystemRenderer>();
            if (renderer != null)
            {
                // Zero minimum size, pivot and flip keep native renderer settings from enlarging,
                // offsetting or mirroring hand-emitted particles.
                renderer.minParticleSize = 0f;
                renderer.pivot = Vector3.zero;
                renderer.flip = Vector3.zero;
            }
        }

        /// <summary>
        /// Re-authors a cloned native trail system into short-lived foam for manual emission: its own pool, no
        /// inherited gravity or motion, a fade that keeps the native tint, growth and a gentle spin over the
        /// lifetime, and a flat billboard in place of camera-facing modes.
        /// </summary>
        internal static void AuthorFoam(ParticleSystem ps, AviationMath.WaterSkimProfile p, int pool, float alphaPeak, float sizeScale)
        {
            // Runs first so the settings below override anything the reset left in place.
            ResetInheritedModules(ps);

            var main = ps.main;
            // The pool caps live particles in this system; while it is full, further births here
            // are not added.
            main.maxParticles = pool;
            main.gravityModifier = 0f;
            // Emit sets lifetime and size for every particle it makes, so these ranges are
            // defaults for values EmitParams leaves unset.
            main.startLifetime = new ParticleSystem.MinMaxCurve(p.FoamLifeMin, p.FoamLifeMax);
            main.startSize = new ParticleSystem.MinMaxCurve(p.FoamSizeMin * sizeScale, p.FoamSizeMax * sizeScale);
            // Zero start speed: movement comes from the per-particle velocity given in Emit.
            main.startSpeed = new ParticleSystem.MinMaxCurve(0f);
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.Deg2Rad * 360f); // random start angle

            // Expand over life (0.7x -> 1.2x -> 2.2x): foam spreads as it fades.
            var sizeOverLifetime = ps.sizeOverLifetime;
            sizeOverLifetime.enabled = true;
            sizeOverLifetime.separateAxes = false;
            // The constant 1 multiplies the curve; a particle born at 0.3 m shows 0.21 m at birth,
            // 0.36 m at 35% of life and 0.66 m at death.
            sizeOverLifetime.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
                new Keyframe(0f, 0.7f), new Keyframe(0.35f, 1.2f), new Keyframe(1f, 2.2f)));

            // Fade kept native tint peaking fast, full exit.
            var fade = FadeKeepingNativeTint(ps, alphaPeak, alphaPeak * 0.6f);
            var colorOverLifetime = ps.colorOverLifetime;
            colorOverLifetime.enabled = true;
            // Replaces any native colour over lifetime; its colour keys carry over through
            // FadeKeepingNativeTint, its alpha does not.
            colorOverLifetime.color = new ParticleSystem.MinMaxGradient(fade);

            // Gentle per-particle rotation over the lifetime, both directions.
            var rotationOverLifetime = ps.rotationOverLifetime;
            rotationOverLifetime.enabled = true;
            rotationOverLifetime.separateAxes = false;
            // Values are radians per second, so ±0.3 is about ±17 degrees per second, drawn per
            // particle.
            rotationOverLifetime.z = new ParticleSystem.MinMaxCurve(-0.3f, 0.3f);

            // Camera-facing billboards are laid flat on the water instead.
            var renderer = ps.GetComponent<ParticleSystemRenderer>();
            if (renderer != null)
            {
                // Billboard and vertical billboard face the camera and are laid flat; other modes
                // such as mesh or stretched are left as they are.
                if (renderer.renderMode == ParticleSystemRenderMode.Billboard || renderer.renderMode == ParticleSystemRenderMode.VerticalBillboard)
                {
                    renderer.renderMode = ParticleSystemRenderMode.HorizontalBillboard;
                }
                // maxParticleSize is a fraction of the viewport; capping it at 0.2 limits
                // on-screen size when the camera is close, and a smaller native value is kept.
                renderer.maxParticleSize = Mathf.Min(renderer.maxParticleSize, 0.2f);
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                renderer.receiveShadows = false;
            }
        }

        /// <summary>
        /// Re-authors a cloned native splash system into droplets for manual emission around the contact; the
        /// native material and texture are kept.
        /// </summary>
        internal static void AuthorSpray(ParticleSystem ps, AviationMath.WaterSkimProfile p, int pool, float sizeScale)
        {
            ResetInheritedModules(ps);

            var main = ps.main;
            main.maxParticles = pool;
            // Unlike foam, spray keeps a gravity modifier, which Emit also reads to bound droplet
            // lifetimes.
            main.gravityModifier = AviationMath.WaterSkimSprayGravityModifier; // droplets fall back after the throw
            main.startLifetime = new ParticleSystem.MinMaxCurve(p.SprayLifeMin, p.SprayLifeMax);
            main.startSize = new ParticleSystem.MinMaxCurve(p.SpraySizeMin * sizeScale, p.SpraySizeMax * sizeScale);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0f);
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.Deg2Rad * 360f); // random start angle

            var sizeOverLifetime = ps.sizeOverLifetime;
            sizeOverLifetime.enabled = true;
            sizeOverLifetime.separateAxes = false;
            // Droplets swell to 1.1x by 40% of life and shrink to 0.6x at death.
            sizeOverLifetime.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
                new Keyframe(0f, 0.8f), new Keyframe(0.4f, 1.1f), new Keyframe(1f, 0.6f)));

            // Fade that keeps the native tint.
            var fade = FadeKeepingNativeTint(ps, 0.9f, 0.6f);
            var colorOverLifetime = ps.colorOverLifetime;
            colorOverLifetime.enabled = true;
            colorOverLifetime.color = new ParticleSystem.MinMaxGradient(fade);

            var renderer = ps.GetComponent<ParticleSystemRenderer>();
            if (renderer != null)
            {
                // Capped at 0.1 of the viewport, half the foam cap.
                renderer.maxParticleSize = Mathf.Min(renderer.maxParticleSize, 0.1f);
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                renderer.receiveShadows = false;
            }
        }

        /// <summary>
        /// One pooled skim presentation under a contact: up to two foam systems and one spray system cloned
        /// from the templates, emitted by hand on every wet step.
        /// </summary>
        internal sealed class SkimGroup
        {
            /// <summary>
            /// Every system of the group lives below this object, so destroying it frees the whole
            /// group; null once destroyed.
            /// </summary>
            private GameObject _root;
            /// <summary>
            /// Index 0 is the primary foam system and index 1 the optional wide one fed on every
            /// third primary birth.
            /// </summary>
            private ParticleSystem[] _foam = new ParticleSystem[0];
            /// <summary>
            /// At most one spray system, taken from the wake clone or from the splash clone.
            /// </summary>
            private ParticleSystem _spray;
            /// <summary>
            /// Silenced systems kept in the hierarchy; only their count appears in the report.
            /// </summary>
            private ParticleSystem[] _unused = new ParticleSystem[0];
            private string _roleSummary = "";
            /// <summary>
            /// Position of the previous wet step; read only while _hasLast is true.
            /// </summary>
            private Vector3 _lastPosition;
            private bool _hasLast;
            /// <summary>
            /// Fractional spray births carried between steps, so a low rate still emits across
            /// several steps.
            /// </summary>
            private float _sprayCarry;
            /// <summary>
            /// Primary foam births since Rebind; it spans steps, so the wide system's every-third
            /// rhythm continues across steps.
            /// </summary>
            private int _wideTick;
            /// <summary>
            /// Emit calls since Rebind; drives the report on call 12 and the visibility check on
            /// calls 20 to 80.
            /// </summary>
            private int _emitCalls;
            /// <summary>
            /// Set once a visibility warning fired, which ends further checks for this binding.
            /// </summary>
            private bool _deadChecked;
            internal int DebugFoamBirths;
            internal int DebugSprayBirths;
            internal int DebugBursts;

            internal int OwnerId { get; private set; }

            internal string Label { get; private set; }

            /// <summary>
            /// True from an Emit until the next Rebind or BreakTrail; reclaim treats a true flag as
            /// busy until StaleTicks pass.
            /// </summary>
            internal bool Emitting { get; private set; }

            internal long LastTouchTick { get; private set; }

            /// <summary>
            /// Unity's overloaded null check makes this false once the root is destroyed, even when
            /// destroyed together with its parent.
            /// </summary>
            internal bool IsAlive => _root != null;

            internal ParticleSystem[] DebugFoamSystems => _foam;

            internal ParticleSystem DebugSpraySystem => _spray;

            /// <summary>
            /// Example: no live particles and Emitting false is reclaimable at once; Emitting true
            /// and last touched 40 ticks ago is not yet.
            /// </summary>
            internal bool IsReclaimable(long nowTick) =>
                IsAlive && LiveParticleCount == 0 && (!Emitting || nowTick - LastTouchTick > StaleTicks);

            /// <summary>
            /// Shared by fresh and reclaimed groups; particle systems, pools and authored modules
            /// are left untouched.
            /// </summary>
            internal void Rebind(Transform parent, int ownerId, string label)
            {
                OwnerId = ownerId;
                Label = label;
                Emitting = false;
                LastTouchTick = s_tick;
                if (_root != null)
                {
                    // worldPositionStays false keeps the root's local pose under the new parent.
                    _root.transform.SetParent(parent, false);
                    _root.name = "WaterSkim_" + label;
                }
                // Clearing _hasLast makes the first Emit for the new owner start foam at its
                // anchor instead of drawing from the old owner's last position.
                _hasLast = false;
                _sprayCarry = 0f;
                _wideTick = 0;
                _emitCalls = 0;
                _deadChecked = false;
                DebugFoamBirths = 0;
                DebugSprayBirths = 0;
                DebugBursts = 0;
            }

            /// <summary>
            /// Sums particleCount over the foam and spray systems; silenced systems are not
            /// counted.
            /// </summary>
            internal int LiveParticleCount
            {
                get
                {
                    int count = 0;
                    foreach (var ps in _foam)
                    {
                        if (ps != null)
                        {
                            count += ps.particleCount;
                        }
                    }
                    if (_spray != null)
                    {
                        count += _spray.particleCount;
                    }
                    return count;
                }
            }

            /// <summary>
            /// Sum of maxParticles over the selected systems, shown in the first group-built log
            /// line.
            /// </summary>
            internal int TotalPool
            {
                get
                {
                    int pool = 0;
                    foreach (var ps in _foam)
                    {
                        if (ps != null)
                        {
                            pool += ps.main.maxParticles;
                        }
                    }
                    if (_spray != null)
                    {
                        pool += _spray.main.maxParticles;
                    }
                    return pool;
                }
            }

            /// <summary>
            /// Builds a group root under parent, then instantiates, re-authors and activates the
            /// wake and splash clones below it; null when nothing usable is selected.
            /// </summary>
            internal static SkimGroup Create(Transform parent, string label, GameObject wakeTemplate, GameObject sprayTemplate)
            {
                var group = new SkimGroup();
                // One profile supplies pools, lifetimes and sizes for every system authored here.
                var profile = AviationMath.WaterSkim();
                group._root = new GameObject("WaterSkim_" + label);
                group._root.transform.SetParent(parent, false);
                var foam = new List<ParticleSystem>();
                var spray = new List<ParticleSystem>();
                var unused = new List<ParticleSystem>();
                var roles = new List<string>();

                if (wakeTemplate != null)
                {
                    // Instantiated in local space so the clone sits at the group root.
                    var wake = UnityEngine.Object.Instantiate(wakeTemplate, group._root.transform, false);
                    wake.name = "Wake";
                    var systems = wake.GetComponentsInChildren<ParticleSystem>(true);
                    var pickedFoam = new List<ParticleSystem>();
                    var pickedSpray = new List<ParticleSystem>();
                    // Selection reruns on this copy because the template's system references do
                    // not point into the new instance.
                    SelectRoles(systems, pickedFoam, pickedSpray, out _);
                    foreach (var ps in systems)
                    {
                        // Systems that were not picked are silenced and kept, so they stay in the
                        // hierarchy but neither emit nor render.
                        if (!pickedFoam.Contains(ps) && !pickedSpray.Contains(ps))
                        {
                            SilenceUnused(ps);
                            unused.Add(ps);
                        }
                    }
                    // The primary foam gets FoamPool, alpha peak 0.85 and size scale 1; the second
                    // gets FoamWidePool, 0.55 and 1.6, making it larger and fainter.
                    for (int i = 0; i < pickedFoam.Count && i < MaxSystemsPerRole; i++)
                    {
                        var ps = pickedFoam[i];
                        AuthorFoam(ps, profile, i == 0 ? profile.FoamPool : profile.FoamWidePool, i == 0 ? 0.85f : 0.55f, i == 0 ? 1f : 1.6f);
                        PrepareChosen(ps, wake.transform);
                        foam.Add(ps);
                        roles.Add("foam:" + ps.name);
                    }
                    // The wake's own spray child is used only when there is no splash template.
                    if (sprayTemplate == null)
                    {
                        // Only the first spray pick can be taken, and SelectRoles picks at most
                        // one.
                        foreach (var ps in pickedSpray.Take(1))
                        {
                            AuthorSpray(ps, profile, profile.SprayPool, 1f);
                            PrepareChosen(ps, wake.transform);
                            spray.Add(ps);
                            roles.Add("spray:" + ps.name);
                        }
                    }
                    else
                    {
                        // With a splash template present, the wake's spray child is silenced so
                        // that spray comes from the splash clone.
                        foreach (var ps in pickedSpray)
                        {
                            SilenceUnused(ps);
                            unused.Add(ps);
                        }
                    }
                    // Activated only after every system below it has been authored or silenced.
                    wake.SetActive(true);
                }

                // The splash clone is skipped when the wake already supplied spray.
                if (sprayTemplate != null && spray.Count == 0)
                {
                    var splash = UnityEngine.Object.Instantiate(sprayTemplate, group._root.transform, false);
                    splash.name = "Spray";
                    var systems = splash.GetComponentsInChildren<ParticleSystem>(true);
                    for (int i = 0; i < systems.Length; i++)
                    {
                        // Only the first system of the splash clone becomes spray; the others are
                        // silenced.
                        if (i == 0)
                        {
                            AuthorSpray(systems[i], profile, profile.SprayPool, 1f);
                            PrepareChosen(systems[i], splash.transform);
                            spray.Add(systems[i]);
                            roles.Add("spray:" + systems[i].name);
                        }
                        else
                        {
                            SilenceUnused(systems[i]);
                            unused.Add(systems[i]);
                        }
                    }
                    splash.SetActive(true);
                }

                group._foam = foam.ToArray();
                group._spray = spray.Count > 0 ? spray[0] : null;
                group._unused = unused.ToArray();
                group._roleSummary = string.Join(",", roles);
                // A group without any selected system is discarded, and BuildGroup then returns
                // null.
                if (group._foam.Length == 0 && group._spray == null)
                {
                    UnityEngine.Object.Destroy(group._root);
                    return null;
                }
                group._root.SetActive(true);

                // A selected system on a layer the main camera does not render moves onto the aircraft's layer.
                var camera = Camera.main;
                if (camera != null)
                {
                    // Each selected system on a layer excluded from the main camera's culling mask
                    // moves to the parent's layer, along with its ancestors up to but not
                    // including the group root.
                    foreach (var ps in group._foam.Concat(group._spray != null ? new[] { group._spray } : new ParticleSystem[0]))
                    {
                        int layer = ps.gameObject.layer;
                        // Bit test: for layer 8 the mask is checked at 1 << 8 = 256.
                        if ((camera.cullingMask & (1 << layer)) == 0)
                        {
                            var layerName = LayerMask.LayerToName(layer);
                            LogOnce("layer-" + layerName, "AVIATION_WATER_WAKE: native layer '" + layerName +
                                "' is not rendered by the main camera - the skim systems use the aircraft's layer '" +
                                LayerMask.LayerToName(parent.gameObject.layer) + "' instead.");
                            // GetComponentsInParent includes the system's own transform and then
                            // its ancestors; the loop stops at the group root.
                            foreach (var t in ps.GetComponentsInParent<Transform>(true))
                            {
                                if (t == group._root.transform)
                                {
                                    break;
                                }
                                t.gameObject.layer = parent.gameObject.layer;
                            }
                            ps.gameObject.layer = parent.gameObject.layer;
                        }
                    }
                }

                foreach (var ps in group._foam)
                {
                    // Play(true) also plays child systems; with zero emission rates nothing
                    // appears until Emit.
                    ps.Play(true);
                }
                if (group._spray != null)
                {
                    group._spray.Play(true);
                }
                return group;
            }

            /// <summary>
            /// Warns once per session when a step emitted particles yet the count right afterwards
            /// is zero, which points to a system that is not running.
            /// </summary>
            private void CheckJustEmitted(bool foamJustBorn, bool sprayJustBorn)
            {
                int foamLive = 0;
                foreach (var ps in _foam)
                {
                    if (ps != null)
                    {
                        foamLive += ps.particleCount;
                    }
                }
                int sprayLive = _spray != null ? _spray.particleCount : 0;
                if (foamJustBorn && foamLive == 0)
                {
                    _deadChecked = true;
                    LogOnce("emitted-but-dead-foam", "AVIATION_WATER_WAKE: WARNING group '" + Label +
                        "' just emitted foam but has NO live foam particles - the foam systems are inactive, paused, culled or their renderer is off (see the group report line); dispatch counts alone do not prove visibility.", true);
                }
                if (sprayJustBorn && sprayLive == 0)
                {
                    _deadChecked = true;
                    LogOnce("emitted-but-dead-spray", "AVIATION_WATER_WAKE: WARNING group '" + Label +
                        "' just emitted spray but has NO live spray particle - the spray system is inactive, paused, culled or its renderer is off (naturally expired spray does not trigger this).", true);
                }
            }

            /// <summary>
            /// Logs a detailed per-system state line; at most two reports per session, each
            /// triggered by a group's 12th Emit call.
            /// </summary>
            private void Report()
            {
                if (s_reports >= 2)
                {
                    return;
                }
                s_reports++;
                var details = new StringBuilder();
                foreach (var ps in _foam.Concat(_spray != null ? new[] { _spray } : new ParticleSystem[0]))
                {
                    var renderer = RendererOf(ps);
                    var camera = Camera.main;
                    var main = ps.main;
                    int layer = ps.gameObject.layer;
                    details.Append(string.Format("[{0} role={1} activeInHierarchy={2} playing={3} paused={4} live={5}/{6} layer={7} cameraSeesLayer={8} space={9} culling={10} rendererEnabled={11} mode={12} material={13} boundsExtents={14} startColor={15}] ",
                        ps.name, ReferenceEquals(ps, _spray) ? "spray" : "foam", ps.gameObject.activeInHierarchy, ps.isPlaying, ps.isPaused,
                        ps.particleCount, main.maxParticles, LayerMask.LayerToName(layer),
                        camera == null ? "no-main-camera" : ((camera.cullingMask & (1 << layer)) != 0).ToString(),
                        main.simulationSpace, main.cullingMode, renderer != null && renderer.enabled,
                        renderer != null ? renderer.renderMode.ToString() : "none",
                        renderer != null && renderer.sharedMaterial != null ? renderer.sharedMaterial.name + "/" + (renderer.sharedMaterial.shader != null ? renderer.sharedMaterial.shader.name : "?") : "none",
                        renderer != null ? renderer.bounds.extents.ToString("F2") : "n/a",
                        main.startColor.mode));
                }
                UnityEngine.Debug.Log(string.Format("AVIATION_WATER_WAKE: group report for '{0}' after {1} wet steps - births foam={2} spray={3} bursts={4}; unused systems silenced={5}; selected {6}: {7}",
                    Label, _emitCalls, DebugFoamBirths, DebugSprayBirths, DebugBursts, _unused.Length, _roleSummary, details));
            }

            /// <summary>
            /// In play mode the root is removed at frame end; outside play mode DestroyImmediate is
            /// used, since Destroy is not allowed in edit mode.
            /// </summary>
            internal void Destroy()
            {
                if (_root != null)
                {
                    if (Application.isPlaying)
                    {
                        UnityEngine.Object.Destroy(_root);
                    }
                    else
                    {
                        UnityEngine.Object.DestroyImmediate(_root);
                    }
                }
                // Nulling _root makes IsAlive false at once, even before a deferred destroy
                // completes, so pruning drops the entry.
                _root = null;
            }

            /// <summary>
            /// Ends the current run: the next Emit starts foam at its anchor, the leftover spray
            /// fraction is dropped, and the group becomes reclaimable once its particles expire.
            /// </summary>
            internal void BreakTrail()
            {
                _hasLast = false;
                _sprayCarry = 0f;
                Emitting = false;
                LastTouchTick = s_tick;
            }

            /// <summary>
            /// Emits one wet step at the contact: foam along the path since the last step (a start or a jump over
            /// MaxJumpMeters restarts at the anchor) and spray at a rate per second plus a start burst.
            /// Returns how many of the foam, wide foam and spray systems emitted.
            /// </summary>
            internal int Emit(Vector3 anchor, Vector3 horizontalVelocity, float strength01, float dt, bool start, float broadening01, float sizeScale)
            {
                // A destroyed group emits nothing and returns 0.
                if (_root == null)
                {
                    return 0;
                }
                var profile = AviationMath.WaterSkim();
                float speed = horizontalVelocity.magnitude;
                // Below 0.01 m/s the heading is undefined, so world forward is used; side then
                // points along world X.
                var forward = speed > 0.01f ? horizontalVelocity / speed : Vector3.forward;
                // Perpendicular to travel in the water plane; for travel along +Z it points along
                // +X.
                var side = Vector3.Cross(Vector3.up, forward);
                // broadening01 of 0 leaves widths unchanged and 1 widens them by 1.8x.
                float broaden = 1f + 0.8f * broadening01;
                bool foamBorn = false;
                bool wideBorn = false;
                bool sprayBorn = false;
                // Shape is not applied, so each particle starts exactly at the position set below.
                var emitParams = new ParticleSystem.EmitParams { applyShapeToPosition = false };
                // Marks the group busy and stamps the tick before any emission, so the stale
                // window counts from this step.
                Emitting = true;
                LastTouchTick = s_tick;
                _emitCalls++;
                // Fires on the 12th step since Rebind; s_reports limits it to two per session.
                if (_emitCalls == 12)
                {
                    Report();
                }

                if (_foam.Length > 0)
                {
                    // Foam continues from the previous step's position unless this is a start,
                    // there was no previous step, or the anchor jumped more than 12 m.
                    var from = _hasLast && !start && Vector3.Distance(_lastPosition, anchor) <= MaxJumpMeters ? _lastPosition : anchor;
                    float distance = Vector3.Distance(from, anchor);
                    float birthsPerMeter = AviationMath.WaterSkimFoamBirthsPerMeter(speed, strength01, profile);
                    // Example: 3 m travelled at 4 births per metre gives ceil(12) = 12 births,
                    // clamped between 1 and MaxEmitPerStep; a step without movement gives none
                    // unless it is a start. After a jump the distance is zero, so a non-start step
                    // emits no foam.
                    int births = distance < 0.001f
                        ? (start ? 1 : 0)
                        : Mathf.Clamp(Mathf.CeilToInt(distance * birthsPerMeter), 1, profile.MaxEmitPerStep);
                    if (start)
                    {
                        // A start lays down at least 12 foam particles, even when stationary.
                        births = Mathf.Max(births, 12);
                    }
                    for (int i = 1; i <= births; i++)
                    {
                        // Births sit at i/births along the segment, so the last lands on the
                        // anchor and the previous anchor, covered by the prior step, is skipped; a
                        // single birth sits at the anchor.
                        float t = births == 1 ? 1f : (float)i / births;
                        emitParams.position = Vector3.Lerp(from, anchor, t) +
                            (start ? side * UnityEngine.Random.Range(-0.25f, 0.25f) * broaden : Vector3.zero);
                        // Random lateral spread plus a forward drift of up to half of
                        // FoamSpeedMax.
                        emitParams.velocity = side * UnityEngine.Random.Range(-1f, 1f) * profile.FoamLateralMps * broaden +
                            forward * UnityEngine.Random.Range(0f, profile.FoamSpeedMax) * 0.5f;
                        emitParams.startSize = UnityEngine.Random.Range(profile.FoamSizeMin, profile.FoamSizeMax) * sizeScale * broaden;
                        emitParams.startLifetime = UnityEngine.Random.Range(profile.FoamLifeMin, profile.FoamLifeMax);
                        emitParams.rotation = UnityEngine.Random.Range(0f, 360f);
                        _foam[0].Emit(emitParams, 1);
                        foamBorn = true;
                        DebugFoamBirths++;
                        // Every third birth also feeds the wider second foam system.
                        if (_foam.Length > 1 && ++_wideTick % 3 == 0)
                        {
                            // The wide particle reuses the position and velocity of the current
                            // primary birth, 1.6 times larger.
                            emitParams.startSize = UnityEngine.Random.Range(profile.FoamSizeMin, profile.FoamSizeMax) * sizeScale * broaden * 1.6f;
                            _foam[1].Emit(emitParams, 1);
                            wideBorn = true;
                            DebugFoamBirths++;
                        }
                    }
                }

                if (_spray != null)
                {
                    // Example: 30 per second at dt 0.02 adds 0.6 per step, so steps emit 0, 1, 0,
                    // 1 with carry 0.6, 0.2, 0.8, 0.4.
                    _sprayCarry += AviationMath.WaterSkimSprayPerSecond(speed, strength01, profile) * dt;
                    int count = Mathf.Min(Mathf.FloorToInt(_sprayCarry), profile.MaxEmitPerStep);
                    // Only the fraction is kept; whole births cut by the MaxEmitPerStep cap are
                    // dropped, not deferred.
                    _sprayCarry -= Mathf.Floor(_sprayCarry);
                    // The start burst is added on top of the capped rate count, so a start step
                    // can exceed MaxEmitPerStep.
                    int burst = start ? AviationMath.WaterSkimStartBurstCount(speed, strength01, profile) : 0;
                    count += burst;
                    if (burst > 0)
                    {
                        DebugBursts++;
                    }
                    for (int i = 0; i < count; i++)
                    {
                        // The first burst indices get 15% more upward speed; rate births follow
                        // them in the same loop.
                        float lift = i < burst ? 1.15f : 1f;
                        // Strength 0 scales throw speeds to 0.6 of their range, strength 1 to
                        // full.
                        float strengthScale = 0.6f + 0.4f * strength01;
                        float up = UnityEngine.Random.Range(profile.SprayUpMin, profile.SprayUpMax) * lift * strengthScale;
                        // Random side sign, with at least 45% of the maximal sideways speed.
                        float sideways = (UnityEngine.Random.value < 0.5f ? -1f : 1f) * UnityEngine.Random.Range(0.45f, 1f) *
                            profile.SpraySideMps * broaden * strengthScale;
                        // Spray starts within ±0.06 m of the anchor, times broaden, not along the
                        // travelled path.
                        emitParams.position = anchor + side * UnityEngine.Random.Range(-0.06f, 0.06f) * broaden;
                        // A quarter of the horizontal velocity is inherited, minus a backward push
                        // of up to 1.2 m/s.
                        emitParams.velocity = horizontalVelocity * 0.25f + Vector3.up * up + side * sideways -
                            forward * UnityEngine.Random.Range(0f, 1.2f);
                        emitParams.startSize = UnityEngine.Random.Range(profile.SpraySizeMin, profile.SpraySizeMax) * sizeScale * broaden;
                        // Droplets do not outlive their arc back down to the water.
                        float flightTime = 2f * up / Mathf.Max(1f, Mathf.Abs(Physics.gravity.y) * Mathf.Max(0.1f, _spray.main.gravityModifier.constant));
                        // flightTime is twice the rise time of the vertical throw: up 3 m/s with
                        // gravity 9.81 and modifier 0.5 gives 6 / 4.905 ≈ 1.22 s, so a drawn life
                        // of 1.5 s becomes 1.22 s; lifetimes stay at least 0.12 s, and the divisor
                        // is at least 1 with a modifier of at least 0.1.
                        emitParams.startLifetime = Mathf.Max(0.12f, Mathf.Min(UnityEngine.Random.Range(profile.SprayLifeMin, profile.SprayLifeMax), flightTime));
                        emitParams.rotation = UnityEngine.Random.Range(0f, 360f);
                        _spray.Emit(emitParams, 1);
                        sprayBorn = true;
                        DebugSprayBirths++;
                    }
                }

                // The anchor becomes the next step's foam start, whether or not foam systems
                // exist.
                _lastPosition = anchor;
                _hasLast = true;
                // Visibility is checked from the 20th to the 80th step, stopping early once a
                // warning fires.
                if (_emitCalls >= 20 && _emitCalls <= 80 && !_deadChecked)
                {
                    CheckJustEmitted(foamBorn, sprayBorn);
                }
                // Returns 0 to 3, one for each system kind that received at least one particle
                // this step.
                return (foamBorn ? 1 : 0) + (wideBorn ? 1 : 0) + (sprayBorn ? 1 : 0);
            }
        }
    }
}
