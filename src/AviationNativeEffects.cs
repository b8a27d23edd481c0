/*
 * Finds effect content on the game's own loaded prefabs, clones it into inactive local templates,
 * and spawns or drives copies of those templates for the aircraft. EnsureResolved is the entry
 * point and is called repeatedly with the current realtime. It runs the TryResolve* methods, which
 * look prefabs up, pick candidate effect entries and send each one through PrepareLocalTemplate,
 * the shared gate that clones, strips and rejects. The resulting EffectSets and single templates
 * live in static fields shared by every caller, and the Spawn*, Play* and Create*Emitter methods
 * return zero or null until those fields are filled. ApplyDirtTrail, ApplyDirtBillow and
 * ApplyDispersion reshape particle modules, and DestroyAllForPluginUnload and the Debug* members
 * tear this shared state down or seed it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;

namespace ValheimAviation
{
    /// <summary>
    /// Native-content effects for the wheeled Cart flight deck: every effect is taken from this game's own
    /// shipped prefabs that are actually LOADED in the running game, cloned as aviation-owned local templates.
    ///     hit        : WearNTear.m_hitEffect from the wood prefabs (Karve -> Raft -> VikingShip -> wood_floor
    ///                  -> woodwall).
    ///     destroy    : WearNTear.m_destroyedEffect from the same wood prefabs.
    ///     repair     : Piece.m_placeEffect from the wood piece/ship prefabs.
    ///     ground dust: a dust-named ParticleSystem under the `Cart` prefab if one exists, otherwise the
    ///                  best-scoring FootStep dust entry of the `Cart` or `Player` prefab.
    ///     propeller wash: the largest billboard-particle Piece.m_placeEffect entry of the boat/wood piece
    ///                  prefabs, cloned as a particle-only template.
    ///     refuel liquid sound: audio-only templates from the fermenter's tap/added effects.
    ///
    /// Resolution is lazy and bounded: it waits for the scene to be ready and retries only a handful of
    /// times. Until then every effect API no-ops safely.
    ///
    /// Templates live under a hidden, inactive root; ZNetView, CamShaker, TimedDestruction and
    /// ParticleIntensityScaler are stripped from each clone and any other non-cosmetic component rejects
    /// it, so the shipped prefabs are never mutated. Spawned instances are pooled per set with a
    /// concurrency cap and a safety-net destroy.
    /// </summary>
    internal static class AviationNativeEffects
    {
        /// <summary>
        /// Prefab names are passed to LookupPrefab exactly as written, so they must match the
        /// registered prefab names, including case.
        /// </summary>
        private const string CartPrefabName = "Cart";
        private const string PlayerPrefabName = "Player";
        private const string FermenterPrefabName = "fermenter";

        /// <summary>
        /// Caps the number of attempts that actually run a pass, not the number of EnsureResolved
        /// calls. Calls made before the retry interval has elapsed, or while the scene is not
        /// ready, do not count.
        /// </summary>
        private const int MaxResolutionAttempts = 10;
        /// <summary>
        /// Minimum realtime gap between two counted passes. When EnsureResolved is called every
        /// frame on a ready scene, pass 1 runs at t=0 and pass 10 at t=18 s, and the resolver gives
        /// up after that.
        /// </summary>
        private const double ResolutionRetryIntervalSeconds = 2.0;

        /// <summary>
        /// These caps apply per EffectSet. Spawn counts the live instances of one set against its
        /// own cap and ignores the other sets.
        /// </summary>
        internal const int MaxConcurrentHitEffectInstances = 6;
        internal const int MaxConcurrentDestroyEffectInstances = 4;
        /// <summary>
        /// Safety-net lifetimes are passed to Object.Destroy as a delay. The native effect may end
        /// sooner on its own, and PruneAndCount then drops the destroyed instance from the pool.
        /// </summary>
        internal const float HitEffectSafetyLifetimeSeconds = 6f;
        internal const float DestroyEffectSafetyLifetimeSeconds = 10f;
        /// <summary>
        /// The liquid cap is enforced before spawning by retiring the oldest instances, rather than
        /// by skipping the new sound as Spawn does.
        /// </summary>
        internal const int MaxConcurrentLiquidSoundInstances = 2;
        internal const float LiquidSoundSafetyLifetimeSeconds = 8f;

        // Wood-structure native sources, tried in order. The first one that both instantiates and
        // actually carries the relevant effect data (WearNTear.m_hitEffect/m_destroyedEffect) wins.
        // Everything past the first is a fallback for the case where a particular piece prefab is
        // absent - never the primary intended source.
        private static readonly string[] WoodEffectSourcePrefabs = { "Karve", "Raft", "VikingShip", "wood_floor", "woodwall" };

        /// <summary>
        /// Each set is built once by its TryResolve* method and replaced only by test seeding.
        /// DestroyAllForPluginUnload and DebugResetAllStateForTests clear them.
        /// </summary>
        private static EffectSet s_hit;
        private static EffectSet s_destroy;
        private static EffectSet s_repair;
        private static EffectSet s_liquid;
        /// <summary>
        /// Single templates, not sets. The dust template is consumed by CreateCartDustEmitter and
        /// the wash template by CreateWashCloudEmitter.
        /// </summary>
        private static GameObject s_cartDustTemplate;
        private static GameObject s_washCloudTemplate;
        private static string s_washCloudDescription;
        private static string s_cartDustDescription;
        /// <summary>
        /// Fallback emission rate. It stays 20 until AdoptGroundDustTemplate derives a clamped
        /// value from the native system, and the test reset restores it.
        /// </summary>
        private static float s_cartDustAuthoredRatePerSecond = 20f;
        /// <summary>
        /// Lazily created by HiddenRoot. Every template made by PrepareLocalTemplate is a child of
        /// this object, so destroying it also destroys those templates.
        /// </summary>
        private static GameObject s_templateRoot;
        /// <summary>
        /// Once set, every *Ready property reads false and EnsureResolved returns at once. Only
        /// DebugResetAllStateForTests clears it again.
        /// </summary>
        private static bool s_pluginUnloaded;
        private static bool s_resolutionGivenUp;
        private static int s_resolutionAttempts;
        /// <summary>
        /// Realtime before which EnsureResolved will not start another pass. Starting at 0 lets the
        /// first call on a ready scene run immediately.
        /// </summary>
        private static double s_nextAttemptRealtime;
        private static bool s_diagnosticsLogged;
        /// <summary>
        /// Keys already logged by LogOnce. Keys embed source and prefab names, so each distinct
        /// rejection or table is printed once per session even though resolution is retried.
        /// </summary>
        private static readonly HashSet<string> s_onceKeys = new HashSet<string>();

        /// <summary>
        /// Returns the same string as CartDustDescription: the chosen dust source with its clamped
        /// rate, "test-installed", or null while unresolved.
        /// </summary>
        internal static string DebugGroundDustSource { get { return s_cartDustDescription; } }

        /// <summary>
        /// A set counts as ready only when it exists, holds at least one template and the plugin
        /// has not been unloaded. The Spawn* methods use these properties as their first guard.
        /// </summary>
        internal static bool HitReady { get { return s_hit != null && s_hit.Templates.Count > 0 && !s_pluginUnloaded; } }
        internal static bool DestroyReady { get { return s_destroy != null && s_destroy.Templates.Count > 0 && !s_pluginUnloaded; } }
        internal static bool RepairReady { get { return s_repair != null && s_repair.Templates.Count > 0 && !s_pluginUnloaded; } }
        /// <summary>
        /// Null until the repair set is resolved or installed. The other *Source properties follow
        /// the same rule.
        /// </summary>
        internal static string RepairSource { get { return s_repair?.SourceName; } }
        internal static bool LiquidSoundReady { get { return s_liquid != null && s_liquid.Templates.Count > 0 && !s_pluginUnloaded; } }
        internal static string LiquidSoundSource { get { return s_liquid?.SourceName; } }
        /// <summary>
        /// Counts only refuel calls that spawned at least one instance. Calls made while the liquid
        /// sound is unavailable, or that spawned nothing, leave it unchanged.
        /// </summary>
        internal static int DebugLiquidDispatchCount { get; private set; }
        internal static bool WashCloudReady { get { return s_washCloudTemplate != null && !s_pluginUnloaded; } }
        internal static string WashCloudDescription { get { return s_washCloudDescription; } }
        internal static bool CartDustReady { get { return s_cartDustTemplate != null && !s_pluginUnloaded; } }
        internal static string HitSource { get { return s_hit?.SourceName; } }
        internal static string DestroySource { get { return s_destroy?.SourceName; } }
        internal static string CartDustDescription { get { return s_cartDustDescription; } }
        internal static float CartDustMaxRatePerSecond { get { return s_cartDustAuthoredRatePerSecond; } }
        /// <summary>
        /// Reading the instance count goes through PruneAndCount, so it also removes destroyed
        /// instances from the pool as a side effect.
        /// </summary>
        internal static int HitActiveInstances { get { return s_hit?.ActiveInstanceCount ?? 0; } }
        internal static int DestroyActiveInstances { get { return s_destroy?.ActiveInstanceCount ?? 0; } }

        /// <summary>
        /// Lets the tests substitute a prefab registry without a real world scene.
        /// </summary>
        internal static Func<string, GameObject> PrefabLookupOverride;

        /// <summary>
        /// When set, this replaces the ZNetScene check entirely, so tests can mark the scene ready
        /// without a ZNetScene.
        /// </summary>
        internal static Func<bool> SceneReadyOverride;

        private static bool SceneReady()
        {
            // In the game, "ready" only means a ZNetScene instance exists. Whether a given prefab
            // is registered is checked separately in each TryResolve* pass.
            return SceneReadyOverride != null ? SceneReadyOverride() : ZNetScene.instance != null;
        }

        /// <summary>
        /// A non-null override is used for every name, and its result is returned even when it is
        /// null. Nothing falls back to ZNetScene in that case.
        /// </summary>
        private static GameObject LookupPrefab(string name)
        {
            if (PrefabLookupOverride != null) return PrefabLookupOverride(name);
            return ZNetScene.instance == null ? null : ZNetScene.instance.GetPrefab(name);
        }

        /// <summary>
        /// These four component types are removed from a clone instead of causing a rejection. Any
        /// other type outside CosmeticComponentTypes makes PrepareLocalTemplate discard the clone.
        /// </summary>
        private static bool IsStrippableHelper(Component c)
        {
            return c is ZNetView || c is CamShaker || c is TimedDestruction || c is ParticleIntensityScaler;
        }

        private static void LogOnce(string key, string message, bool warning = false)
        {
            // HashSet.Add returns false for a key that is already present. A repeated key is
            // therefore silent even if its message text differs from the first one.
            if (!s_onceKeys.Add(key)) return;
            if (warning)
            {
                Debug.LogWarning(message);
                return;
            }
            Debug.Log(message);
        }

        /// <summary>
        /// Bounded idempotent resolution. Safe to call every frame: after one fully successful
        /// pass, or once the retry budget is exhausted, this becomes a cheap flag check (never a
        /// per-frame prefab search). A partial result resolves whatever it can and retries
        /// only the missing pieces on the next attempt, so a `Karve`-present / `Cart`-yet-missing
        /// session still lights up the wood effects immediately and picks the dust up later.
        /// </summary>
        internal static void EnsureResolved(double nowRealtime)
        {
            // The order of these guards keeps the per-frame cost to flag checks. The scene lookup
            // runs only once the interval has elapsed.
            if (s_pluginUnloaded || s_resolutionGivenUp) return;
            // Completion depends only on hit, destroy and cart dust. Once these three are ready, a
            // missing repair, wash-cloud or liquid result is no longer retried.
            if (HitReady && DestroyReady && CartDustReady) return;
            if (nowRealtime < s_nextAttemptRealtime) return;
            if (!SceneReady()) return;

            // The attempt is counted and the next slot scheduled before the work runs, so a pass
            // that throws still uses up one attempt and one interval.
            s_resolutionAttempts++;
            s_nextAttemptRealtime = nowRealtime + ResolutionRetryIntervalSeconds;

            try
            {
                // Each resolver runs only for what is still missing, so templates already built
                // are not cloned again or replaced on later passes.
                if (!HitReady || !DestroyReady) TryResolveWoodEffects();
                if (!RepairReady) TryResolveRepairEffect();
                if (!WashCloudReady) TryResolveWashCloud();
                if (!LiquidSoundReady) TryResolveLiquidSound();
                if (!CartDustReady) TryResolveCartDust();
            }
            catch (Exception e)
            {
                // Defensive: an unexpected shape in some modded prefab tree must never break gameplay.
                // Anything not resolved this attempt is simply retried within the bounded budget.
                Debug.LogWarning("AVIATION_NATIVE_EFFECTS: resolution threw - native effects stay unavailable for this attempt (gameplay unaffected). " + e);
            }

            // On success the give-up flag stays false. The completion check at the top of the
            // method is what stops further passes.
            if (HitReady && DestroyReady && CartDustReady)
            {
                LogSummaryOnce();
            }
            else if (s_resolutionAttempts >= MaxResolutionAttempts)
            {
                s_resolutionGivenUp = true;
                LogSummaryOnce();
            }
        }

        /// <summary>
        /// Logs the summary under its own flag, separate from the keyed LogOnce, so it prints at
        /// most once per session.
        /// </summary>
        private static void LogSummaryOnce()
        {
            // This flag is separate from s_onceKeys, so clearing one does not re-enable the other.
            // The test reset clears both.
            if (s_diagnosticsLogged) return;
            s_diagnosticsLogged = true;
            // The summary reports only hit, destroy and cart dust. Repair, wash cloud and liquid
            // sound have their own chosen/none log lines.
            Debug.Log(
                $"AVIATION_NATIVE_EFFECTS: resolution finished after {s_resolutionAttempts} attempt(s) - " +
                $"hit={(HitReady ? s_hit.SourceName + " [" + string.Join("; ", s_hit.TemplateDescriptions) + "]" : "UNAVAILABLE")} " +
                $"destroy={(DestroyReady ? s_destroy.SourceName + " [" + string.Join("; ", s_destroy.TemplateDescriptions) + "]" : "UNAVAILABLE")} " +
                $"cartDust={(CartDustReady ? s_cartDustDescription : "UNAVAILABLE")}. " +
                "UNVERIFIED in this project's Editor harness: real native visuals/audio are only " +
                "confirmed by a live game session.");
        }

        /// <summary>
        /// Sources are tried in this order, and the first one whose root Piece yields at least one
        /// accepted template supplies the repair effect.
        /// </summary>
        private static readonly string[] RepairEffectSourcePrefabs = { "wood_floor", "woodwall", "Raft", "Karve" };

        /// <summary>
        /// Walks WoodEffectSourcePrefabs in order. Hit and destroy are filled independently, so
        /// they may come from different prefabs; for example, hit from Karve and destroy from Raft
        /// if Karve's destroyed-effect entries are all rejected.
        /// </summary>
        private static void TryResolveWoodEffects()
        {
            foreach (var prefabName in WoodEffectSourcePrefabs)
            {
                var source = LookupPrefab(prefabName);
                if (source == null) continue;
                // Look on the prefab root too (these are directly WearNTear holders).
                var wnt = source.GetComponentInChildren<WearNTear>(true);
                if (wnt == null) continue;

                // The readiness checks come first, so a set resolved by an earlier prefab in the
                // list is never overwritten by a later one.
                if (!HitReady && TryBuildSet(wnt.m_hitEffect, prefabName + ".WearNTear.m_hitEffect", out var hit)) s_hit = hit;
                if (!DestroyReady && TryBuildSet(wnt.m_destroyedEffect, prefabName + ".WearNTear.m_destroyedEffect", out var destroy)) s_destroy = destroy;
                // Stops as soon as both sets are ready, which avoids cloning templates from the
                // remaining fallback prefabs.
                if (HitReady && DestroyReady) break;
            }
        }

        /// <summary>
        /// Repair reuses the native structure-placement puff from the shipped
        /// `Piece.m_placeEffect` - the closest native content to "this hull/deck got
        /// (re)built". Tries every registered source independently so a missing optional piece
        /// never blocks a build-piece prefab that actually ships the effect.
        /// </summary>
        private static void TryResolveRepairEffect()
        {
            foreach (var prefabName in RepairEffectSourcePrefabs)
            {
                var source = LookupPrefab(prefabName);
                if (source == null) continue;
                // Unlike the wood lookup, this reads Piece only from the prefab root and not from
                // its children.
                var piece = source.GetComponent<Piece>();
                if (piece == null) continue;
                // Any one accepted template is enough to finish. A prefab whose entries are all
                // rejected leaves the loop to try the next name.
                if (TryBuildSet(piece.m_placeEffect, prefabName + ".Piece.m_placeEffect", out var repair))
                {
                    s_repair = repair;
                    return;
                }
            }
        }

        /// <summary>
        /// Builds an independent set of local templates from every enabled entry of an EffectList
        /// that passes the shared preparation gate (<see cref="PrepareLocalTemplate"/>). Rejected
        /// entries are counted and logged; returns false (leaving the caller's next source to try)
        /// when no entry survives.
        /// </summary>
        internal static bool TryBuildSet(EffectList list, string sourceName, out EffectSet set)
        {
            set = null;
            // Fails fast on a missing list, a missing entry array, or a list that HasEffects
            // reports as empty, before any clone is made.
            if (list == null || list.m_effectPrefabs == null || !list.HasEffects()) return false;

            var built = new EffectSet { SourceName = sourceName };
            foreach (var data in list.m_effectPrefabs)
            {
                // Disabled or prefab-less entries are skipped silently. They are not counted in
                // Rejected, which counts only entries that failed PrepareLocalTemplate.
                if (data == null || !data.m_enabled || data.m_prefab == null) continue;
                var template = PrepareLocalTemplate(data.m_prefab, out var description, out var rejection);
                if (template == null)
                {
                    built.Rejected++;
                    // The key combines source and prefab name, so the same rejection seen again on
                    // a later retry is not logged twice.
                    LogOnce("reject-" + sourceName + "-" + data.m_prefab.name,
                        "AVIATION_NATIVE_EFFECTS: '" + sourceName + "' entry '" + data.m_prefab.name + "' rejected: " + rejection, warning: true);
                    continue;
                }
                built.Templates.Add(template);
                built.TemplateDescriptions.Add(description);
            }

            // When every entry was rejected, PrepareLocalTemplate has already destroyed those
            // clones, so returning false leaves nothing behind under the hidden root.
            if (built.Templates.Count == 0) return false;
            set = built;
            return true;
        }

        /// <summary>
        /// Both prefabs are looked up on every attempt, but only the missing dust is resolved. The
        /// cart's own sources are tried before the player's FootStep.
        /// </summary>
        private static void TryResolveCartDust()
        {
            var cart = LookupPrefab(CartPrefabName);
            var player = LookupPrefab(PlayerPrefabName);
            // With neither prefab available, the method returns without a result, and
            // EnsureResolved retries within its attempt budget.
            if (cart == null && player == null)
            {
                LogOnce("dust-no-prefabs", "AVIATION_NATIVE_EFFECTS: ground dust: neither the 'Cart' nor the 'Player' prefab is available (yet) - retrying within the bounded attempts.");
                return;
            }

            if (cart != null)
            {
                // The component scan in this report runs on every attempt that reaches it. Only
                // the resulting log line is limited to once.
                ReportCartStructureOnce(cart);
                // Order matters: a NAMED native 'dust' particle system under the cart first (if this
                // build's Cart prefab has one), THEN the shipped FootStep ground-surface dust.
                if (TryUseDustNamedSystem(cart)) return;
                if (TryUseFootStepDust(cart, CartPrefabName)) return;
            }
            // The player's FootStep is consulted only when the cart is missing or neither cart
            // route produced a template.
            if (player != null && TryUseFootStepDust(player, PlayerPrefabName)) return;

            // Logged once per session as a warning, even though this path can run on several
            // attempts.
            LogOnce("dust-unresolved",
                "AVIATION_NATIVE_EFFECTS: no native ground dust could be resolved (cart=" + (cart != null ? "present" : "missing") +
                ", player=" + (player != null ? "present" : "missing") +
                ": no dust-named ParticleSystem, no usable FootStep dust entry - see the structure lines above). The bounded custom dust fallback is used for wheels AND propeller wash.",
                warning: true);
        }

        /// <summary>
        /// One-time bounded structure report for the Cart prefab: particle-system count, up to a capped
        /// number of distinct component type names, the FootStep count and the deep-snow object
        /// reference, plus a short summary of the first particle systems. Purely diagnostic - never
        /// affects spawning.
        /// </summary>
        private static void ReportCartStructureOnce(GameObject cart)
        {
            // Both scans include inactive children, so a disabled particle system or component
            // still appears in the report.
            var particleSystems = cart.GetComponentsInChildren<ParticleSystem>(true);
            var types = new Dictionary<string, int>();
            foreach (var c in cart.GetComponentsInChildren<Component>(true))
            {
                if (c == null) continue;
                var name = c.GetType().Name;
                // Counts instances per type name. For example, two ParticleSystem components give
                // "ParticleSystemx2" in the line built below.
                types[name] = types.TryGetValue(name, out var n) ? n + 1 : 1;
            }

            var footSteps = cart.GetComponentsInChildren<FootStep>(true);
            var sb = new StringBuilder();
            sb.Append($"AVIATION_NATIVE_EFFECTS: '{CartPrefabName}' prefab has {particleSystems.Length} ParticleSystem(s); ");
            // Take(24) caps the listed type names. Which names are kept depends on the
            // dictionary's enumeration order.
            sb.Append("component types=[" + string.Join(", ", types.Take(24).Select(kv => kv.Key + "x" + kv.Value)) + "]; ");
            sb.Append($"FootStep components={footSteps.Length}; ");
            var cartVagon = cart.GetComponent<Vagon>();
            // The deep-snow object is reported by name only and is never used as a dust source.
            sb.Append($"Vagon.m_deepSnowWalkObj={(cartVagon != null && cartVagon.m_deepSnowWalkObj != null ? "'" + cartVagon.m_deepSnowWalkObj.name + "' (snow tracks, not dust)" : "none")}.");
            // Only the first twelve systems are described. The values shown are the curves'
            // constant or constantMax fields.
            foreach (var ps in particleSystems.Take(12))
            {
                var main = ps.main;
                var emission = ps.emission;
                sb.Append($" [{PathOf(ps.transform, cart.transform)} space={main.simulationSpace} max={main.maxParticles} rate={emission.rateOverTime.constant:F1}/dist={emission.rateOverDistance.constant:F1} life={main.startLifetime.constantMax:F2} size={main.startSize.constantMax:F2}]");
            }
            // The key is fixed, so only the first report of the session is printed even if the
            // cart prefab changes between attempts.
            LogOnce("cart-structure", sb.ToString());
        }

        /// <summary>
        /// Name-based native 'dust' ParticleSystem detection under the Cart prefab. When none exists
        /// the FootStep dust template (<see cref="TryUseFootStepDust"/>) is used instead.
        /// </summary>
        private static bool TryUseDustNamedSystem(GameObject cart)
        {
            // Returns false when no match is found or the match is rejected, which lets
            // TryResolveCartDust fall through to the FootStep sources.
            ParticleSystem dust = null;
            foreach (var ps in cart.GetComponentsInChildren<ParticleSystem>(true))
            {
                // Walks from each system up through its ancestors to the cart root, inclusive. A
                // system at "wheel/Dust/puff" matches because its ancestor "Dust" contains "dust"
                // in any letter case.
                for (var t = ps.transform; t != null && t != cart.transform.parent; t = t.parent)
                {
                    if (t.name.IndexOf("dust", StringComparison.OrdinalIgnoreCase) >= 0) { dust = ps; break; }
                    // Stops at the cart root so the walk never reads names above the prefab.
                    if (t == cart.transform) break;
                }
                // The first matching system in GetComponentsInChildren order wins, and later
                // matches are ignored.
                if (dust != null) break;
            }
            if (dust == null) return false;

            // Only the matched system's own GameObject and its children are cloned, not the whole
            // cart. The gate then rejects it if that subtree carries non-cosmetic components.
            var template = PrepareLocalTemplate(dust.gameObject, out var dustDescription, out var dustRejection);
            if (template == null)
            {
                LogOnce("cart-dust-rejected", "AVIATION_NATIVE_EFFECTS: cart dust candidate '" + PathOf(dust.transform, cart.transform) + "' rejected: " + dustRejection, warning: true);
                return false;
            }
            // The description records the path relative to the cart root. For example, a match at
            // wheel/Dust is described as "Cart/wheel/Dust".
            AdoptGroundDustTemplate(template, dust, "Cart/" + PathOf(dust.transform, cart.transform) + " " + dustDescription);
            return true;
        }

        /// <summary>
        /// Resolves the vanilla footstep dust from a prefab's FootStep: enumerates every
        /// <see cref="FootStep.m_effects"/> entry's prefab particle counts into a bounded log line,
        /// scores each entry, and registers the best-scoring entry whose prefab carries particle
        /// systems and passes the shared preparation gate.
        /// </summary>
        private static bool TryUseFootStepDust(GameObject prefab, string label)
        {
            // Every FootStep under the prefab, including inactive ones, contributes entries. Their
            // indices restart at 0 for each component.
            var footSteps = prefab.GetComponentsInChildren<FootStep>(true);
            if (footSteps.Length == 0)
            {
                LogOnce("footstep-none-" + label, "AVIATION_NATIVE_EFFECTS: '" + label + "' prefab has no FootStep component.");
                return false;
            }

            // Each candidate keeps its score, its index within its FootStep, the entry itself and
            // the first particle-bearing prefab of that entry.
            var candidates = new List<(float score, int index, FootStep.StepEffect effect, GameObject prefab)>();
            var sb = new StringBuilder($"AVIATION_NATIVE_EFFECTS: '{label}' FootStep.m_effects ({footSteps.Length} component(s)):");
            // Counts logged entries across all FootStep components, so the table and its
            // per-prefab parts stop growing after 24 entries while scoring continues.
            int entryIndex = 0;
            foreach (var footStep in footSteps)
            {
                if (footStep.m_effects == null) continue;
                for (int i = 0; i < footStep.m_effects.Count; i++)
                {
                    var effect = footStep.m_effects[i];
                    if (effect == null) continue;

                    GameObject bestPrefab = null;
                    var parts = new StringBuilder();
                    if (effect.m_effectPrefabs != null)
                    {
                        foreach (var ep in effect.m_effectPrefabs)
                        {
                            if (ep == null) continue;
                            // Counting includes inactive children. The count is used only to
                            // choose the prefab and to fill the log.
                            int particleSystems = ep.GetComponentsInChildren<ParticleSystem>(true).Length;
                            if (entryIndex < 24) parts.Append(ep.name + ":" + particleSystems + " ");
                            // The first prefab in the entry that has any particle system is taken.
                            // Later prefabs of the same entry are only logged.
                            if (particleSystems > 0 && bestPrefab == null) bestPrefab = ep;
                        }
                    }

                    // Whether a particle prefab was found is passed to the scorer as a flag, and
                    // the enum values are passed as ints.
                    float score = AviationMath.ScoreFootStepDustEntry((int)effect.m_motionType, (int)effect.m_material, bestPrefab != null);
                    if (entryIndex < 24)
                    {
                        sb.Append($" [{i} '{effect.m_name}' motion={effect.m_motionType} material={effect.m_material} prefabs={parts}score={score:F1}]");
                        entryIndex++;
                    }
                    // Only entries scoring above zero become candidates, so an entry scored 0 is
                    // logged but never cloned.
                    if (score > 0) candidates.Add((score, i, effect, bestPrefab));
                }
            }
            LogOnce("footstep-table-" + label, sb.ToString());

            // Sorted by descending score. List.Sort is not stable, so candidates with equal scores
            // have no guaranteed order.
            candidates.Sort((a, b) => b.score.CompareTo(a.score));
            foreach (var candidate in candidates)
            {
                // Candidates are tried in score order. A rejected one is logged and the next lower
                // score is tried.
                var template = PrepareLocalTemplate(candidate.prefab, out var description, out var rejection);
                if (template == null)
                {
                    LogOnce("footstep-reject-" + label + "-" + candidate.prefab.name,
                        $"AVIATION_NATIVE_EFFECTS: '{label}' FootStep entry {candidate.index} '{candidate.effect.m_name}' prefab '{candidate.prefab.name}' rejected: {rejection}", warning: true);
                    continue;
                }
                // The rate is read from the clone, which carries the native system's authored
                // emission values.
                var authoredPs = template.GetComponentInChildren<ParticleSystem>(true);
                AdoptGroundDustTemplate(template, authoredPs,
                    $"{label}.FootStep.m_effects[{candidate.index}] '{candidate.effect.m_name}' (motion={candidate.effect.m_motionType}, material={candidate.effect.m_material}) prefab '{candidate.prefab.name}': {description}");
                return true;
            }
            // Reached when the candidate list is empty or every candidate was rejected. The key
            // includes the label, so cart and player each log this once.
            LogOnce("footstep-unusable-" + label, "AVIATION_NATIVE_EFFECTS: '" + label + "' FootStep has no usable dust entry (none with particles on a dry-ground material and a moving/landing motion, or every candidate was rejected).");
            return false;
        }

        /// <summary>
        /// Stores the dust template and derives the emitter rate that the caller reads through
        /// CartDustMaxRatePerSecond.
        /// </summary>
        private static void AdoptGroundDustTemplate(GameObject template, ParticleSystem authored, string description)
        {
            s_cartDustTemplate = template;
            // A default module stands in when there is no system. The rate expression below does
            // not read it in that case.
            var emission = authored != null ? authored.emission : default(ParticleSystem.EmissionModule);
            // Uses the time rate if it is positive, otherwise four times the distance rate. For
            // example, a rate over time of 0 and a rate over distance of 3 give 12.
            var authoredRate = authored == null ? 0f : (emission.rateOverTime.constantMax > 0f ? emission.rateOverTime.constantMax : emission.rateOverDistance.constantMax * 4f);
            // A zero result falls back to 20, and every result is clamped to 6–40. For example, 50
            // becomes 40, 3 becomes 6, and 12 stays 12.
            s_cartDustAuthoredRatePerSecond = Mathf.Clamp(authoredRate > 0f ? authoredRate : 20f, 6f, 40f);
            s_cartDustDescription = $"{description} authoredRate~{s_cartDustAuthoredRatePerSecond:F1}/s";
        }

        // Boat/wood piece prefabs whose place effect may supply the propeller-wash cloud.
        private static readonly string[] WashCloudSourcePrefabs = { "Karve", "Raft", "VikingShip", "wood_floor", "woodwall" };

        /// <summary>
        /// Looks for a propeller-wash cloud source: among the enabled Piece.m_placeEffect entries, the
        /// one with particle systems that do not render as meshes and the largest total particle
        /// volume (size x lifetime). If found, it is cloned particle-only as its own template;
        /// otherwise the caller falls back to the ground-dust template or its custom dirt. The
        /// candidates are logged.
        /// </summary>
        private static void TryResolveWashCloud()
        {
            foreach (var prefabName in WashCloudSourcePrefabs)
            {
                var source = LookupPrefab(prefabName);
                // Any missing link (prefab, root Piece or list) skips the prefab rather than
                // failing.
                var piece = source != null ? source.GetComponent<Piece>() : null;
                var list = piece != null ? piece.m_placeEffect : null;
                if (list == null || list.m_effectPrefabs == null) continue;

                GameObject best = null;
                // Starting at zero means an entry needs a volume strictly above zero to be chosen.
                float bestScore = 0f;
                var candidates = new StringBuilder("AVIATION_NATIVE_EFFECTS: '" + prefabName + "' Piece.m_placeEffect entries:");
                int logged = 0;
                foreach (var entryData in list.m_effectPrefabs)
                {
                    if (entryData == null || !entryData.m_enabled || entryData.m_prefab == null) continue;
                    var particleSystems = entryData.m_prefab.GetComponentsInChildren<ParticleSystem>(true);
                    bool meshRender = false;
                    float volume = 0f;
                    foreach (var ps in particleSystems)
                    {
                        var r = ps.GetComponent<ParticleSystemRenderer>();
                        // A single mesh-rendered system disqualifies the whole entry, even when
                        // its other systems are billboards.
                        if (r != null && r.renderMode == ParticleSystemRenderMode.Mesh) meshRender = true;
                        // Volume sums size times lifetime over all systems. For example, systems
                        // of 2×3 and 1×1.5 give 7.5.
                        volume += ps.main.startSize.constantMax * ps.main.startLifetime.constantMax;
                    }
                    // The audio count is only logged here. The particle-only clone made below
                    // drops that audio anyway.
                    int audio = entryData.m_prefab.GetComponentsInChildren<AudioSource>(true).Length + entryData.m_prefab.GetComponentsInChildren<ZSFX>(true).Length;
                    bool particleBacked = particleSystems.Length > 0 && !meshRender;
                    // The log holds the first twelve enabled entries. The counter keeps rising, so
                    // later entries are still scored but not listed.
                    if (logged++ < 12) candidates.Append($" ['{entryData.m_prefab.name}' particleSystems={particleSystems.Length} mesh={meshRender} audio={audio} volume={volume:F2} qualifies={particleBacked}]");
                    // The comparison is strict, so among entries with equal volume the first one
                    // listed is kept.
                    if (particleBacked && volume > bestScore) { best = entryData.m_prefab; bestScore = volume; }
                }
                LogOnce("washcloud-table-" + prefabName, candidates.ToString());
                // When nothing in this prefab qualifies, the search moves on to the next prefab.
                if (best == null) continue;

                // With particleOnly, audio is removed before the component gate, so an entry
                // carrying sound is not rejected for it.
                var template = PrepareLocalTemplate(best, out var description, out var rejection, particleOnly: true);
                if (template == null)
                {
                    // The key is the prefab name joined to the entry name with no separator, so
                    // each pair is logged once.
                    LogOnce("washcloud-reject-" + prefabName + best.name, "AVIATION_NATIVE_EFFECTS: dirt wash cloud candidate '" + best.name + "' from '" + prefabName + "' rejected: " + rejection, warning: true);
                    continue;
                }
                // The choice is the best entry of the first prefab that yields an accepted
                // template, not the best across all listed prefabs.
                s_washCloudTemplate = template;
                s_washCloudDescription = prefabName + ".Piece.m_placeEffect '" + best.name + "' (particle-only): " + description;
                LogOnce("washcloud-chosen", "AVIATION_NATIVE_EFFECTS: dirt propwash cloud source = " + s_washCloudDescription);
                return;
            }
            LogOnce("washcloud-none", "AVIATION_NATIVE_EFFECTS: no billboard-particle place effect found on the boat/wood piece prefabs - dirt propwash uses the ground-dust template (or the custom fallback) with the stronger dirt profile.");
        }

        /// <summary>
        /// Resolves the refuel liquid sound from the fermenter's tap effects, then its added effects:
        /// every enabled entry carrying audio is cloned as an audio-only template. The first list
        /// yielding at least one template wins.
        /// </summary>
        private static void TryResolveLiquidSound()
        {
            var source = LookupPrefab(FermenterPrefabName);
            // The Fermenter may sit on the root or on an inactive child of the fermenter prefab.
            var fermenter = source != null ? source.GetComponentInChildren<Fermenter>(true) : null;
            if (fermenter == null)
            {
                LogOnce("liquid-no-fermenter", "AVIATION_NATIVE_EFFECTS: refuel liquid sound: the 'fermenter' prefab/Fermenter component is not available (yet) - retrying within the bounded attempts; refuelling works silently meanwhile.");
                return;
            }

            // The tap effects are tried before the added effects, and the first list that yields
            // any template is used.
            foreach (var (listName, list) in new[] { ("m_tapEffects", fermenter.m_tapEffects), ("m_addedEffects", fermenter.m_addedEffects) })
            {
                if (list == null || list.m_effectPrefabs == null) continue;

                var built = new EffectSet { SourceName = "fermenter.Fermenter." + listName };
                var table = new StringBuilder("AVIATION_NATIVE_EFFECTS: 'fermenter' Fermenter." + listName + " entries:");
                foreach (var data in list.m_effectPrefabs)
                {
                    if (data == null || !data.m_enabled || data.m_prefab == null) continue;
                    // Audio is counted as ZSFX plus AudioSource components, including those on
                    // inactive children.
                    int audio = data.m_prefab.GetComponentsInChildren<ZSFX>(true).Length + data.m_prefab.GetComponentsInChildren<AudioSource>(true).Length;
                    int particleSystems = data.m_prefab.GetComponentsInChildren<ParticleSystem>(true).Length;
                    table.Append($" ['{data.m_prefab.name}' audio={audio} particleSystems={particleSystems}]");
                    // Entries with no audio are listed in the table but skipped without counting
                    // as rejected.
                    if (audio == 0) continue;

                    var template = PrepareAudioOnlyTemplate(data.m_prefab, out var description, out var rejection);
                    if (template == null)
                    {
                        built.Rejected++;
                        LogOnce("liquid-reject-" + listName + "-" + data.m_prefab.name,
                            "AVIATION_NATIVE_EFFECTS: liquid sound entry '" + data.m_prefab.name + "' rejected: " + rejection, warning: true);
                        continue;
                    }
                    built.Templates.Add(template);
                    built.TemplateDescriptions.Add(description);
                }
                // The table is logged once per list name, after all of that list's entries have
                // been examined.
                LogOnce("liquid-table-" + listName, table.ToString());

                // Every accepted template of this list becomes part of the set, so one refuel
                // plays all of them, up to the concurrency cap.
                if (built.Templates.Count > 0)
                {
                    s_liquid = built;
                    LogOnce("liquid-chosen",
                        $"AVIATION_NATIVE_EFFECTS: refuel liquid sound source = {built.SourceName} ({built.Templates.Count} audio-only template(s): {string.Join("; ", built.TemplateDescriptions)})");
                    return;
                }
            }
            // Reached when neither list yields a template, including when both lists are missing.
            LogOnce("liquid-none", "AVIATION_NATIVE_EFFECTS: no usable audio found in the fermenter tap/added effects - refuelling stays silent (it is never blocked).", warning: true);
        }

        /// <summary>
        /// Prepares a local template and strips every visual (renderers, particle systems, lights,
        /// mesh filters, LOD groups) from it. Rejected when no audio is left.
        /// </summary>
        internal static GameObject PrepareAudioOnlyTemplate(GameObject prefab, out string description, out string rejection)
        {
            // The component gate runs first, so a prefab with non-cosmetic components is rejected
            // before any visual is removed.
            var template = PrepareLocalTemplate(prefab, out description, out rejection);
            if (template == null) return null;

            // Renderers, which include ParticleSystemRenderer and MeshRenderer, are removed before
            // the ParticleSystem and MeshFilter components they render.
            foreach (var r in template.GetComponentsInChildren<Renderer>(true))
                if (r != null) DestroyNow(r);
            foreach (var ps in template.GetComponentsInChildren<ParticleSystem>(true))
                if (ps != null) DestroyNow(ps);
            foreach (var l in template.GetComponentsInChildren<Light>(true))
                if (l != null) DestroyNow(l);
            foreach (var mf in template.GetComponentsInChildren<MeshFilter>(true))
                if (mf != null) DestroyNow(mf);
            foreach (var lod in template.GetComponentsInChildren<LODGroup>(true))
                if (lod != null) DestroyNow(lod);

            // The immediate destroys above mean these counts see only what remains. A prefab whose
            // only audio was removed as a visual ends up with zero.
            if (template.GetComponentsInChildren<ZSFX>(true).Length + template.GetComponentsInChildren<AudioSource>(true).Length == 0)
            {
                rejection = "no audio left after removing visuals";
                DestroyNow(template);
                return null;
            }
            // The suffix marks audio-only clones in the summary and chosen-source log lines.
            description = description + " [audio-only]";
            return template;
        }

        /// <summary>
        /// Plays the native refuel liquid sound at <paramref name="position"/>. The oldest playing
        /// instances are retired first so the new ones always fit under the concurrency cap.
        /// </summary>
        internal static int PlayRefuelLiquidSound(Vector3 position)
        {
            // When the sound is unavailable, the method returns zero and logs once. The caller's
            // refuel is not affected.
            if (!LiquidSoundReady)
            {
                LogOnce("liquid-unavailable-at-refuel", "AVIATION_NATIVE_EFFECTS: refuelled without the liquid sound - the native fermenter audio is not resolved (see the earlier resolution lines). Refuelling is unaffected.");
                return 0;
            }

            // At most two instances are ever needed. With a single template, needed is 1.
            int needed = Mathf.Min(s_liquid.Templates.Count, MaxConcurrentLiquidSoundInstances);
            // Retires instances until the new ones fit. For example, with 2 live and needed 1,
            // 2+1>2 removes the oldest, then 1+1=2 stops the loop.
            while (PruneAndCount(s_liquid._instances) + needed > MaxConcurrentLiquidSoundInstances)
            {
                // Spawn appends new instances at the end of the list, so index 0 is the oldest
                // one.
                var oldest = s_liquid._instances[0];
                s_liquid._instances.RemoveAt(0);
                if (oldest != null)
                {
                    // Deactivating first silences the instance in the current frame, since Destroy
                    // in play mode takes effect only later.
                    oldest.SetActive(false);
                    DestroyMaybeImmediate(oldest);
                }
            }

            // Spawn checks the same cap again, so a template added beyond it would be skipped
            // rather than overflowing.
            int spawned = Spawn(s_liquid, position, Quaternion.identity, 1f, MaxConcurrentLiquidSoundInstances, LiquidSoundSafetyLifetimeSeconds);
            if (spawned > 0) DebugLiquidDispatchCount++;
            return spawned;
        }

        /// <summary>
        /// Spawns every hit template at the point, facing along the surface normal, with particle
        /// size scaled by severity.
        /// </summary>
        internal static int SpawnHit(Vector3 position, Vector3 normal, float severity01)
        {
            if (!HitReady) return 0;
            // LookRotation points the effect's forward axis along the normal. A normal shorter
            // than 0.01 falls back to identity.
            var rotation = normal.sqrMagnitude > 0.0001f ? Quaternion.LookRotation(normal.normalized) : Quaternion.identity;
            // Severity is clamped to 0–1 and mapped to a size scale of 0.9–1.4. For example, 0.5
            // gives 1.15, 2 gives 1.4 and -1 gives 0.9.
            return Spawn(s_hit, position, rotation, Mathf.Lerp(0.9f, 1.4f, Mathf.Clamp01(severity01)),
                MaxConcurrentHitEffectInstances, HitEffectSafetyLifetimeSeconds);
        }

        /// <summary>
        /// Repair uses a cap of three and borrows the hit effect's six-second safety lifetime.
        /// </summary>
        internal static int SpawnRepair(Vector3 position)
        {
            if (!RepairReady) return 0;
            return Spawn(s_repair, position, Quaternion.identity, 1f, 3, HitEffectSafetyLifetimeSeconds);
        }

        /// <summary>
        /// Destruction always spawns at 1.5 times the authored particle size, using the caller's
        /// rotation as given.
        /// </summary>
        internal static int SpawnDestruction(Vector3 position, Quaternion rotation)
        {
            if (!DestroyReady) return 0;
            return Spawn(s_destroy, position, rotation, 1.5f, MaxConcurrentDestroyEffectInstances, DestroyEffectSafetyLifetimeSeconds);
        }

        /// <summary>
        /// Clones every template of <paramref name="set"/> at the given pose up to the pool's
        /// concurrent cap and schedules a safety-net destroy per instance. Only the clones are
        /// scaled and activated - the shared templates are never touched.
        /// </summary>
        internal static int Spawn(EffectSet set, Vector3 position, Quaternion rotation, float sizeScale,
            int maxConcurrent, float safetyLifetimeSeconds)
        {
            // This guard repeats the readiness rule, so callers that pass a set directly, such as
            // tests, get zero after unload or for an empty set.
            if (set == null || set.Templates.Count == 0 || s_pluginUnloaded) return 0;
            int spawned = 0;
            foreach (var template in set.Templates)
            {
                if (template == null) continue;
                // The cap is checked before each template. With 3 templates, a cap of 6 and 5 live
                // instances, only the first template is spawned.
                if (PruneAndCount(set._instances) >= maxConcurrent) break;

                GameObject instance;
                try
                {
                    // The template is inactive, so the clone starts inactive, and it is created at
                    // scene root rather than under the hidden root.
                    instance = UnityEngine.Object.Instantiate(template, position, rotation);
                    instance.name = template.name.Replace(" (aviation local template)", " (aviation native effect)");
                    // Scaling happens before activation, so the clone's first visible frame
                    // already uses the scaled sizes.
                    ScaleParticles(instance, sizeScale);
                    instance.SetActive(true);
                }
                catch (Exception e)
                {
                    Debug.LogWarning("AVIATION_NATIVE_EFFECTS: spawning a native effect instance threw - skipped (gameplay unaffected). " + e.Message);
                    continue;
                }
                // The safety-net timer is set only in play mode. In edit mode, instances stay in
                // the pool until they are cleared or destroyed some other way.
                if (Application.isPlaying) UnityEngine.Object.Destroy(instance, safetyLifetimeSeconds);
                set._instances.Add(instance);
                spawned++;
            }
            return spawned;
        }

        /// <summary>
        /// Multiplies every particle system's `startSize` on the CLONE, applying the requested
        /// impact severity without ever mutating the shared template.
        /// </summary>
        private static void ScaleParticles(GameObject instance, float scale)
        {
            // A scale of 1 skips the component walk entirely.
            if (Mathf.Approximately(scale, 1f)) return;
            foreach (var ps in instance.GetComponentsInChildren<ParticleSystem>(true))
            {
                var main = ps.main;
                // The multiplier compounds with the authored value. For example, an authored
                // multiplier of 0.5 scaled by 1.4 becomes 0.7.
                main.startSizeMultiplier *= scale;
            }
        }

        /// <summary>
        /// With the default dispersion argument, ApplyDispersion is not run, and on-screen particle
        /// size is capped at 12% of the viewport.
        /// </summary>
        internal static ParticleSystem CreateCartDustEmitter(Transform parent, string name, int maxParticles, DispersionProfile dispersion = default)
        {
            return CreateEmitterFrom(s_cartDustTemplate, CartDustReady, parent, name, maxParticles, dispersion, 0.12f);
        }

        /// <summary>
        /// Returns null until the wash template is resolved or installed, so callers need their own
        /// fallback.
        /// </summary>
        internal static ParticleSystem CreateWashCloudEmitter(Transform parent, string name, int maxParticles, DispersionProfile dispersion, float viewportFraction)
        {
            return CreateEmitterFrom(s_washCloudTemplate, WashCloudReady, parent, name, maxParticles, dispersion, viewportFraction);
        }

        /// <summary>
        /// Clones a template as an aircraft-owned world-space emitter under <paramref name="parent"/>:
        /// every particle system gets its emission zeroed (the caller drives it), its particle cap
        /// bounded and its on-screen particle size limited; the main system loops and plays.
        /// </summary>
        private static ParticleSystem CreateEmitterFrom(GameObject template, bool ready, Transform parent, string name, int maxParticles,
            DispersionProfile dispersion, float viewportFraction)
        {
            // Returns null while not ready. Each call otherwise makes a new clone that the caller
            // owns and must dispose of.
            if (!ready || template == null) return null;

            // Parented with worldPositionStays false, so the clone keeps the template's local pose
            // relative to the new parent.
            var instance = UnityEngine.Object.Instantiate(template, parent, false);
            instance.name = name;
            // The template's values are read only for the pool log line. The root system is
            // preferred over the first child system.
            var templatePs = template.GetComponent<ParticleSystem>() ?? template.GetComponentInChildren<ParticleSystem>(true);
            int templateCap = templatePs != null ? templatePs.main.maxParticles : -1;
            float templateLifetime = templatePs != null ? templatePs.main.startLifetime.constantMax : -1f;

            foreach (var ps in instance.GetComponentsInChildren<ParticleSystem>(true))
            {
                var main = ps.main;
                // World space leaves emitted particles where they were born while the parent
                // moves.
                main.simulationSpace = ParticleSystemSimulationSpace.World;
                // Child systems keep the smaller of their own cap and the requested one.
                main.maxParticles = Mathf.Min(main.maxParticles, maxParticles);
                main.playOnAwake = false;
                var emission = ps.emission;
                // All emission is zeroed, so nothing is emitted until the caller sets a rate or
                // emits particles itself.
                emission.rateOverDistance = new ParticleSystem.MinMaxCurve(0f);
                emission.rateOverTime = new ParticleSystem.MinMaxCurve(0f);
                emission.burstCount = 0;
                var renderer = ps.GetComponent<ParticleSystemRenderer>();
                // maxParticleSize is a fraction of the viewport, and the authored limit is only
                // ever lowered here.
                if (renderer != null) renderer.maxParticleSize = Mathf.Min(renderer.maxParticleSize, viewportFraction);
            }
            // Activation comes after configuration. playOnAwake was set false above, so the
            // systems do not start with their native settings.
            instance.SetActive(true);

            var emitter = instance.GetComponent<ParticleSystem>() ?? instance.GetComponentInChildren<ParticleSystem>(true);
            if (emitter != null)
            {
                var main = emitter.main;
                // The main emitter's cap is set to the requested value outright, which can raise
                // it above what the template authored, unlike the child systems.
                main.maxParticles = maxParticles;
                // The key includes the template name and the cap, so each distinct pool size is
                // logged once.
                LogOnce("pool-" + template.name + "-" + maxParticles,
                    $"AVIATION_GROUND_DUST: aircraft-owned pool for '{template.name}' = {maxParticles} (native template cap {templateCap}, template lifetime {templateLifetime:F2}s); the template itself is not modified.");
                main.loop = true;
                var emission = emitter.emission;
                // Emission is enabled with zero rates, so the module is ready for the caller to
                // drive.
                emission.enabled = true;
                if (dispersion.Enabled) ApplyDispersion(emitter, dispersion, true);
                emitter.Play();
            }
            // Returns null when the clone contains no particle system, and the clone then stays
            // under the parent.
            return emitter;
        }

        /// <summary>
        /// Configures a looping, world-space low dirt trail from <paramref name="p"/>: box-shaped source,
        /// lateral spread and bounded rise, limited velocity with drag, noise, growth and an
        /// alpha fade in/out. Unused modules are switched off.
        /// </summary>
        internal static void ApplyDirtTrail(ParticleSystem ps, AviationMath.DirtTrailProfile p)
        {
            // ApplyDirtTrail rewrites the system's main, shape and motion modules to the trail
            // profile, leaving the rate over time to the caller.
            if (ps == null) return;

            var main = ps.main;
            // Looping, with no prewarm and no delay, so the system produces particles only while
            // the caller's rate is above zero.
            main.loop = true;
            main.playOnAwake = false;
            main.prewarm = false;
            main.startDelay = 0f;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.gravityModifier = 0f;
            main.startLifetime = new ParticleSystem.MinMaxCurve(p.LifeMin, p.LifeMax);
            main.startSize = new ParticleSystem.MinMaxCurve(p.StartSizeMin, p.StartSizeMax);
            main.startSpeed = new ParticleSystem.MinMaxCurve(p.StartSpeedMin, p.StartSpeedMax);
            // Start rotation is random across a full turn of 2π radians.
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, 6.2831855f);

            var shape = ps.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Box;
            shape.position = Vector3.zero;
            shape.rotation = Vector3.zero;
            // The box is sized by the profile in the system's local axes, centred on the system.
            shape.scale = new Vector3(p.SourceWidth, p.SourceHeight, p.SourceDepth);
            shape.alignToDirection = false;
            // A small random share of direction, so particles leave the box mostly along the
            // shape's direction.
            shape.randomDirectionAmount = 0.15f;
            shape.sphericalDirectionAmount = 0f;
            shape.randomPositionAmount = 0f;

            var velocity = ps.velocityOverLifetime;
            velocity.enabled = true;
            velocity.space = ParticleSystemSimulationSpace.Local;
            // Random between the two curves: zero at birth, reaching between -LateralSpreadMps and
            // +LateralSpreadMps at the end of life. With a spread of 2, that range is -1 to +1 at
            // half life.
            velocity.x = new ParticleSystem.MinMaxCurve(p.LateralSpreadMps,
                new AnimationCurve(new Keyframe(0f, 0f), new Keyframe(1f, -1f)),
                new AnimationCurve(new Keyframe(0f, 0f), new Keyframe(1f, 1f)));
            // Curve mode like x, but held flat over life; it is a random rise between 0 and UpMaxMps.
            velocity.y = new ParticleSystem.MinMaxCurve(p.UpMaxMps,
                new AnimationCurve(new Keyframe(0f, 0f), new Keyframe(1f, 0f)),
                new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(1f, 1f)));
            // Both curves are zero, so this axis adds no velocity. Curve mode is kept so all three
            // axes use the same mode.
            velocity.z = new ParticleSystem.MinMaxCurve(1f,
                new AnimationCurve(new Keyframe(0f, 0f), new Keyframe(1f, 0f)),
                new AnimationCurve(new Keyframe(0f, 0f), new Keyframe(1f, 0f)));

            // Modules that could add motion, light or extra particles are switched off so native
            // settings cannot alter the trail.
            var force = ps.forceOverLifetime;
            force.enabled = false;
            var inherit = ps.inheritVelocity;
            inherit.enabled = false;
            var lifetimeBySpeed = ps.lifetimeByEmitterSpeed;
            lifetimeBySpeed.enabled = false;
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

            var limit = ps.limitVelocityOverLifetime;
            limit.enabled = true;
            limit.separateAxes = true;
            limit.space = ParticleSystemSimulationSpace.World;
            // Horizontal axes share one limit and vertical motion has its own. The limits are
            // measured in world space.
            limit.limitX = new ParticleSystem.MinMaxCurve(p.HorizontalLimitMps);
            limit.limitY = new ParticleSystem.MinMaxCurve(p.VerticalLimitMps);
            limit.limitZ = new ParticleSystem.MinMaxCurve(p.HorizontalLimitMps);
            // Dampen reduces the part of the speed above the limit, and drag slows particles
            // independently of it.
            limit.dampen = 0.1f;
            limit.drag = new ParticleSystem.MinMaxCurve(p.Drag);

            var noise = ps.noise;
            noise.enabled = true;
            noise.separateAxes = true;
            // Noise moves only position. Rotation and size noise amounts are zero.
            noise.strengthX = new ParticleSystem.MinMaxCurve(p.NoiseX);
            noise.strengthY = new ParticleSystem.MinMaxCurve(p.NoiseY);
            noise.strengthZ = new ParticleSystem.MinMaxCurve(p.NoiseZ);
            noise.frequency = 0.45f;
            noise.scrollSpeed = new ParticleSystem.MinMaxCurve(0.2f);
            noise.damping = true;
            noise.quality = ParticleSystemNoiseQuality.Low;
            noise.positionAmount = new ParticleSystem.MinMaxCurve(1f);
            noise.rotationAmount = new ParticleSystem.MinMaxCurve(0f);
            noise.sizeAmount = new ParticleSystem.MinMaxCurve(0f);

            var size = ps.sizeOverLifetime;
            size.enabled = true;
            size.separateAxes = false;
            // Random between the two curves. At the end of life, size lies between 1.8 and
            // GrowthEnd times the start size.
            var sizeMin = new AnimationCurve(new Keyframe(0f, 0.7f), new Keyframe(0.4f, 1.2f), new Keyframe(1f, 1.8f));
            var sizeMax = new AnimationCurve(new Keyframe(0f, 0.9f), new Keyframe(0.4f, 1.6f), new Keyframe(1f, p.GrowthEnd));
            size.size = new ParticleSystem.MinMaxCurve(1f, sizeMin, sizeMax);

            var color = ps.colorOverLifetime;
            color.enabled = true;
            var gradient = new Gradient();
            // Alpha fades in from 0 to AlphaPeak at 10% of life, holds at 75% of the peak at half
            // life, then fades to 0. With a peak of 0.4, that is 0.3 at half life.
            gradient.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(p.AlphaPeak, 0.1f), new GradientAlphaKey(p.AlphaPeak * 0.75f, 0.5f), new GradientAlphaKey(0f, 1f) });
            color.color = new ParticleSystem.MinMaxGradient(gradient);

            var rotation = ps.rotationOverLifetime;
            rotation.enabled = true;
            rotation.separateAxes = false;
            // Random spin between -0.35 and 0.35 radians per second.
            rotation.z = new ParticleSystem.MinMaxCurve(-0.35f, 0.35f);

            var emission = ps.emission;
            emission.enabled = true;
            emission.burstCount = 0;
            // Only distance emission and bursts are cleared. The rate over time is left for the
            // caller to set.
            emission.rateOverDistance = new ParticleSystem.MinMaxCurve(0f);
        }

        /// <summary>
        /// Applies the dirt trail first, then overrides it with the billow profile: longer, bigger
        /// particles that lift late in their life and grow more.
        /// </summary>
        internal static void ApplyDirtBillow(ParticleSystem ps, AviationMath.DirtBillowProfile b, AviationMath.DirtTrailProfile trail)
        {
            // ApplyDirtBillow depends on the trail pass for every module it does not override,
            // including the disabled modules and the X/Z limits.
            if (ps == null) return;
            // The trail pass must come first, because the settings below overwrite part of what it
            // sets.
            ApplyDirtTrail(ps, trail);

            var main = ps.main;
            main.startLifetime = new ParticleSystem.MinMaxCurve(b.LifeMin, b.LifeMax);
            main.startSize = new ParticleSystem.MinMaxCurve(b.StartSizeMin, b.StartSizeMax);
            main.startSpeed = new ParticleSystem.MinMaxCurve(b.StartSpeedMin, b.StartSpeedMax);

            var velocity = ps.velocityOverLifetime;
            velocity.enabled = true;
            velocity.space = ParticleSystemSimulationSpace.Local;
            velocity.x = new ParticleSystem.MinMaxCurve(b.LateralSpreadMps,
                new AnimationCurve(new Keyframe(0f, 0f), new Keyframe(1f, -1f)),
                new AnimationCurve(new Keyframe(0f, 0f), new Keyframe(1f, 1f)));
            // Vertical velocity stays zero until LiftStartFraction, then rises to between 0.45 and
            // 1 times LateLiftMps. With a lift of 2 m/s, particles end between 0.9 and 2 m/s
            // upward.
            velocity.y = new ParticleSystem.MinMaxCurve(b.LateLiftMps,
                new AnimationCurve(new Keyframe(0f, 0f), new Keyframe(b.LiftStartFraction, 0f), new Keyframe(1f, 0.45f)),
                new AnimationCurve(new Keyframe(0f, 0f), new Keyframe(b.LiftStartFraction, 0.05f), new Keyframe(1f, 1f)));
            var flat = new AnimationCurve(new Keyframe(0f, 0f), new Keyframe(1f, 0f));
            velocity.z = new ParticleSystem.MinMaxCurve(1f, flat, flat);

            var limit = ps.limitVelocityOverLifetime;
            // Only the vertical limit changes. Horizontal limits, dampen and drag stay as the
            // trail pass set them.
            limit.limitY = new ParticleSystem.MinMaxCurve(b.VerticalLimitMps);

            var noise = ps.noise;
            // A fixed, weaker vertical noise replaces the profile's NoiseY from the trail pass.
            noise.strengthY = new ParticleSystem.MinMaxCurve(0.1f);

            var size = ps.sizeOverLifetime;
            size.enabled = true;
            size.separateAxes = false;
            // Growth is flat until GrowthStartFraction, then reaches between 0.7 and 1 times
            // GrowthEnd at the end of life.
            var sizeMin = new AnimationCurve(new Keyframe(0f, 0.8f), new Keyframe(b.GrowthStartFraction, 1f), new Keyframe(1f, b.GrowthEnd * 0.7f));
            var sizeMax = new AnimationCurve(new Keyframe(0f, 0.9f), new Keyframe(b.GrowthStartFraction, 1.15f), new Keyframe(1f, b.GrowthEnd));
            size.size = new ParticleSystem.MinMaxCurve(1f, sizeMin, sizeMax);

            var color = ps.colorOverLifetime;
            color.enabled = true;
            var gradient = new Gradient();
            gradient.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(b.AlphaPeak, 0.15f), new GradientAlphaKey(b.AlphaPeak * 0.8f, 0.6f), new GradientAlphaKey(0f, 1f) });
            color.color = new ParticleSystem.MinMaxGradient(gradient);
        }

        /// <summary>
        /// Spreads a native emitter out: a plume gets a cone shape and its own start speeds; otherwise
        /// an existing cone is only widened. Size growth, velocity limit, noise (and for a plume,
        /// rotation) are added only where the emitter does not already author them.
        /// </summary>
        internal static void ApplyDispersion(ParticleSystem ps, DispersionProfile profile, bool native)
        {
            // A default DispersionProfile has Enabled false, so passing default makes this method
            // a no-op.
            if (ps == null || !profile.Enabled) return;

            var shape = ps.shape;
            // A plume replaces any authored shape with a cone. Its angle is set outright, while
            // the radius is only raised.
            if (profile.IsPlume)
            {
                shape.enabled = true;
                shape.shapeType = ParticleSystemShapeType.Cone;
                shape.angle = profile.MinConeAngleDegrees;
                shape.radius = Mathf.Max(shape.radius, profile.MinShapeRadiusMeters);
                var main = ps.main;
                main.startSpeed = new ParticleSystem.MinMaxCurve(profile.PlumeSpeedMin, profile.PlumeSpeedMax);
                main.startRotation = new ParticleSystem.MinMaxCurve(0f, 6.2831855f);
            }
            else if (shape.enabled)
            {
                if (shape.shapeType == ParticleSystemShapeType.Cone || shape.shapeType == ParticleSystemShapeType.ConeVolume)
                {
                    shape.angle = Mathf.Max(shape.angle, profile.MinConeAngleDegrees);
                    shape.radius = Mathf.Max(shape.radius, profile.MinShapeRadiusMeters);
                }
            }

            var size = ps.sizeOverLifetime;
            // Every module below is added only when the emitter does not already enable it, so
            // authored native settings win.
            if (!size.enabled)
            {
                size.enabled = true;
                if (profile.IsPlume)
                {
                    // Plume size is random between the curves. With the Plume profile, particles
                    // start at 0.4–0.65 of the start size and end at 0.98–1.68.
                    var sizeMin = new AnimationCurve(new Keyframe(0f, profile.GrowthStart * 0.8f), new Keyframe(0.4f, 0.8f), new Keyframe(1f, profile.GrowthEnd * 0.7f));
                    var sizeMax = new AnimationCurve(new Keyframe(0f, profile.GrowthStart * 1.3f), new Keyframe(0.4f, 1.2f), new Keyframe(1f, profile.GrowthEnd * 1.2f));
                    size.size = new ParticleSystem.MinMaxCurve(1f, sizeMin, sizeMax);
                }
                else
                {
                    // With the Wheel profile this curve runs 0.65 at birth, 1 at 40% of life, and
                    // 1.35 at the end.
                    var growth = new AnimationCurve(new Keyframe(0f, profile.GrowthStart), new Keyframe(0.4f, 1f), new Keyframe(1f, profile.GrowthEnd));
                    size.size = new ParticleSystem.MinMaxCurve(1f, growth);
                }
            }

            var limit = ps.limitVelocityOverLifetime;
            if (!limit.enabled)
            {
                limit.enabled = true;
                if (profile.IsPlume)
                {
                    // A plume limits horizontal and vertical speed separately in world space.
                    // Otherwise a single limit applies to the whole speed.
                    limit.separateAxes = true;
                    limit.space = ParticleSystemSimulationSpace.World;
                    limit.limitX = new ParticleSystem.MinMaxCurve(profile.VelocityLimitMps);
                    limit.limitY = new ParticleSystem.MinMaxCurve(profile.VerticalLimitMps);
                    limit.limitZ = new ParticleSystem.MinMaxCurve(profile.VelocityLimitMps);
                }
                else
                {
                    limit.limit = new ParticleSystem.MinMaxCurve(profile.VelocityLimitMps);
                }
                limit.dampen = profile.VelocityDampen;
            }

            var noise = ps.noise;
            if (!noise.enabled)
            {
                noise.enabled = true;
                // Noise strength and frequency come from the profile, with a fixed scroll speed
                // and damping on.
                noise.strength = new ParticleSystem.MinMaxCurve(profile.NoiseStrength);
                noise.frequency = profile.NoiseFrequency;
                noise.scrollSpeed = new ParticleSystem.MinMaxCurve(0.25f);
                noise.damping = true;
            }

            if (profile.IsPlume)
            {
                var rotation = ps.rotationOverLifetime;
                if (!rotation.enabled)
                {
                    rotation.enabled = true;
                    // Random spin between -0.8 and 0.8 radians per second, added only when the
                    // plume has no authored rotation.
                    rotation.z = new ParticleSystem.MinMaxCurve(-0.8f, 0.8f);
                }
            }
        }

        /// <summary>
        /// Unity's overloaded equality treats destroyed objects as null. This removes instances the
        /// safety timer or an effect has already destroyed, and returns the number still alive.
        /// </summary>
        private static int PruneAndCount(List<GameObject> list)
        {
            list.RemoveAll(g => g == null);
            return list.Count;
        }

        /// <summary>
        /// Destroys spawned instances and the template root, then sets the unload flag. Every
        /// readiness check fails from then on until the test reset runs.
        /// </summary>
        internal static void DestroyAllForPluginUnload()
        {
            foreach (var set in new[] { s_hit, s_destroy, s_repair, s_liquid })
            {
                if (set == null) continue;
                // Instances live at scene root, outside the hidden root, so they are destroyed one
                // by one here.
                foreach (var go in set._instances)
                    if (go != null) DestroyMaybeImmediate(go);
                set._instances.Clear();
                // The template objects themselves are children of the hidden root and are
                // destroyed with it below.
                set.Templates.Clear();
            }
            s_liquid = null;
            s_repair = null;
            s_destroy = null;
            s_hit = null;
            s_cartDustTemplate = null;
            s_washCloudTemplate = null;
            if (s_templateRoot != null) DestroyMaybeImmediate(s_templateRoot);
            s_templateRoot = null;
            // Setting the flag last means every *Ready property and each Spawn call returns false
            // or zero afterwards.
            s_pluginUnloaded = true;
        }

        // -----------------------------------------------------------------
        //  Shared helpers (tests use these directly too - DO NOT rename)
        // -----------------------------------------------------------------
        internal sealed class EffectSet
        {
            /// <summary>
            /// Inactive clones under the hidden root. Spawn clones each of them once per call, in
            /// list order.
            /// </summary>
            public readonly List<GameObject> Templates = new List<GameObject>();
            /// <summary>
            /// Kept index-aligned with Templates and joined into the summary log.
            /// </summary>
            public readonly List<string> TemplateDescriptions = new List<string>();
            public string SourceName;
            public int Rejected;
            /// <summary>
            /// Live spawned instances, oldest first. PlayRefuelLiquidSound relies on that order
            /// when it retires instances.
            /// </summary>
            internal readonly List<GameObject> _instances = new List<GameObject>();
            /// <summary>
            /// Prunes destroyed instances as a side effect of being read.
            /// </summary>
            public int ActiveInstanceCount { get { return PruneAndCount(_instances); } }
        }

        /// <summary>
        /// The default value has Enabled false. Only the constructor sets it true, which is what
        /// ApplyDispersion checks.
        /// </summary>
        internal readonly struct DispersionProfile
        {
            public readonly bool Enabled;
            public readonly float MinConeAngleDegrees;
            public readonly float MinShapeRadiusMeters;
            public readonly float GrowthStart;
            public readonly float GrowthEnd;
            public readonly float VelocityLimitMps;
            public readonly float VelocityDampen;
            public readonly float NoiseStrength;
            public readonly float NoiseFrequency;
            public readonly bool IsPlume;
            public readonly float PlumeSpeedMin;
            public readonly float PlumeSpeedMax;
            public readonly float VerticalLimitMps;

            public DispersionProfile(float coneAngle, float radius, float growthStart, float growthEnd, float velocityLimit, float dampen,
                float noiseStrength, float noiseFrequency, bool plume = false, float plumeSpeedMin = 0f, float plumeSpeedMax = 0f, float verticalLimit = 0f)
            {
                Enabled = true;
                MinConeAngleDegrees = coneAngle;
                MinShapeRadiusMeters = radius;
                GrowthStart = growthStart;
                GrowthEnd = growthEnd;
                VelocityLimitMps = velocityLimit;
                VelocityDampen = dampen;
                NoiseStrength = noiseStrength;
                NoiseFrequency = noiseFrequency;
                IsPlume = plume;
                PlumeSpeedMin = plumeSpeedMin;
                PlumeSpeedMax = plumeSpeedMax;
                VerticalLimitMps = verticalLimit;
            }

            internal static DispersionProfile Wheel
            {
                // Wheel: cone at least 40° with radius 0.12, growth 0.65→1.35, speed limit 1.6
                // with dampen 0.12, noise 0.3 at frequency 0.5, not a plume.
                get { return new DispersionProfile(40f, 0.12f, 0.65f, 1.35f, 1.6f, 0.12f, 0.3f, 0.5f); }
            }

            internal static DispersionProfile Plume
            {
                // Plume: cone of 22° with radius 0.25, growth 0.5→1.4, horizontal limit 3.5 and
                // vertical limit 0.5, dampen 0.1, noise 0.6 at 0.6, start speed 1.4–3.
                get { return new DispersionProfile(22f, 0.25f, 0.5f, 1.4f, 3.5f, 0.1f, 0.6f, 0.6f, true, 1.4f, 3f, 0.5f); }
            }
        }

        /// <summary>
        /// Matched by exact GetType, so a subclass of a listed type that is not itself listed is
        /// rejected. The strippable helpers are removed before this check runs.
        /// </summary>
        private static readonly HashSet<Type> CosmeticComponentTypes = new HashSet<Type>
        {
            typeof(Transform), typeof(ParticleSystem), typeof(ParticleSystemRenderer),
            typeof(AudioSource), typeof(Light), typeof(TrailRenderer), typeof(LineRenderer),
            typeof(MeshRenderer), typeof(MeshFilter), typeof(SkinnedMeshRenderer), typeof(LODGroup),
            typeof(ZSFX),
        };

        /// <summary>
        /// Builds the slash-separated path from root down to t, excluding root. For example, a
        /// system at Cart/wheel/Dust gives "wheel/Dust". If t is the root itself, the result is
        /// root's own name.
        /// </summary>
        private static string PathOf(Transform t, Transform root)
        {
            var parts = new List<string>();
            for (var cur = t; cur != null && cur != root; cur = cur.parent) parts.Add(cur.name);
            parts.Reverse();
            return parts.Count == 0 ? root.name : string.Join("/", parts);
        }

        /// <summary>
        /// Created on first use and created again if it has been destroyed, because a destroyed
        /// object compares equal to null.
        /// </summary>
        private static GameObject HiddenRoot()
        {
            if (s_templateRoot == null)
            {
                s_templateRoot = new GameObject("Aviation native effect templates");
                // The root is inactive, so clones parented under it stay inactive in the
                // hierarchy, and their components' Awake does not run.
                s_templateRoot.SetActive(false);
                // DontDestroyOnLoad applies only in play mode, so the templates survive scene
                // loads there.
                if (Application.isPlaying) UnityEngine.Object.DontDestroyOnLoad(s_templateRoot);
            }
            return s_templateRoot;
        }

        /// <summary>
        /// Clones <paramref name="prefab"/> as an inactive local template under the hidden root.
        /// With <paramref name="particleOnly"/> all audio is removed first. ZNetView, CamShaker,
        /// TimedDestruction and ParticleIntensityScaler are stripped; a missing script or any other
        /// non-cosmetic component rejects the clone (it is destroyed and null returned).
        /// </summary>
        internal static GameObject PrepareLocalTemplate(GameObject prefab, out string description, out string rejection, bool particleOnly = false)
        {
            // Both out values start as null, so a caller gets either a description or a rejection
            // reason.
            description = null;
            rejection = null;
            if (prefab == null)
            {
                rejection = "null prefab";
                return null;
            }

            // The clone is instantiated directly under the inactive root, so its scripts do not
            // initialise while it is being inspected and stripped.
            var template = UnityEngine.Object.Instantiate(prefab, HiddenRoot().transform, false);
            template.name = prefab.name + " (aviation local template)";
            // The clone itself is made inactive too, so copies made later from it elsewhere, such
            // as by Spawn, start inactive.
            template.SetActive(false);

            if (particleOnly)
            {
                // Audio is removed before the gate, so ZSFX and AudioSource never appear among the
                // clone's checked components.
                foreach (var sfx in template.GetComponentsInChildren<ZSFX>(true))
                    if (sfx != null) DestroyNow(sfx);
                foreach (var source in template.GetComponentsInChildren<AudioSource>(true))
                    if (source != null) DestroyNow(source);
            }

            var stripped = new List<string>();
            // The helpers are destroyed immediately, so the validation pass below no longer sees
            // them.
            foreach (var c in template.GetComponentsInChildren<Component>(true))
            {
                if (c == null || !IsStrippableHelper(c)) continue;
                stripped.Add(c.GetType().Name);
                DestroyNow(c);
            }

            // A null entry from GetComponentsInChildren means a missing script. It and any
            // unlisted type cause the whole clone to be discarded.
            foreach (var c in template.GetComponentsInChildren<Component>(true))
            {
                if (c == null)
                {
                    rejection = "missing/broken script reference";
                    DestroyNow(template);
                    return null;
                }
                if (!CosmeticComponentTypes.Contains(c.GetType()))
                {
                    rejection = "non-cosmetic component " + c.GetType().Name;
                    DestroyNow(template);
                    return null;
                }
            }

            int particleSystems = template.GetComponentsInChildren<ParticleSystem>(true).Length;
            var audioSources = template.GetComponentsInChildren<AudioSource>(true);
            // Clips are counted as AudioSources with a clip plus every ZSFX clip entry, for the
            // description only.
            int clips = audioSources.Count(a => a.clip != null)
                + template.GetComponentsInChildren<ZSFX>(true).Sum(z => z.m_audioClips != null ? z.m_audioClips.Length : 0);
            // Stripped type names are de-duplicated, so several ZNetViews show up once.
            description = $"{prefab.name}: particles={particleSystems}, audioSources={audioSources.Length}, clips={clips}, stripped=[{string.Join(",", stripped.Distinct())}]";
            return template;
        }

        /// <summary>
        /// Uses deferred Destroy in play mode and DestroyImmediate otherwise, since deferred
        /// Destroy cannot be used outside play mode.
        /// </summary>
        private static void DestroyMaybeImmediate(UnityEngine.Object o)
        {
            if (o == null) return;
            if (Application.isPlaying)
            {
                UnityEngine.Object.Destroy(o);
                return;
            }
            UnityEngine.Object.DestroyImmediate(o);
        }

        /// <summary>
        /// Always immediate, so the next GetComponentsInChildren call in the same method no longer
        /// returns the removed object.
        /// </summary>
        private static void DestroyNow(UnityEngine.Object o)
        {
            if (o == null) return;
            UnityEngine.Object.DestroyImmediate(o);
        }

        /// <summary>
        /// Returns everything to its initial state so a test's spawned effects never outlive it:
        /// destroys every pool's instances and templates, the dust/wash templates, the hidden
        /// template root, and clears every cached/given-up resolution flag and override.
        /// </summary>
        internal static void DebugResetAllStateForTests()
        {
            foreach (var set in new[] { s_hit, s_destroy, s_repair, s_liquid })
            {
                if (set == null) continue;
                // DestroyImmediate is used here even in play mode, so nothing survives into the
                // next test.
                foreach (var go in set._instances)
                    if (go != null) UnityEngine.Object.DestroyImmediate(go);
                set._instances.Clear();
                foreach (var go in set.Templates)
                    if (go != null) UnityEngine.Object.DestroyImmediate(go);
                set.Templates.Clear();
            }
            if (s_cartDustTemplate != null) UnityEngine.Object.DestroyImmediate(s_cartDustTemplate);
            if (s_washCloudTemplate != null) UnityEngine.Object.DestroyImmediate(s_washCloudTemplate);
            s_washCloudTemplate = null;
            s_washCloudDescription = null;
            // Destroying the root also removes any templates still parented under it.
            if (s_templateRoot != null) UnityEngine.Object.DestroyImmediate(s_templateRoot);
            s_liquid = null;
            s_repair = null;
            s_destroy = null;
            s_hit = null;
            DebugLiquidDispatchCount = 0;
            s_cartDustTemplate = null;
            s_cartDustDescription = null;
            // Restores the fallback rate that applies before any dust has been adopted.
            s_cartDustAuthoredRatePerSecond = 20f;
            s_templateRoot = null;
            s_pluginUnloaded = false;
            s_resolutionGivenUp = false;
            s_resolutionAttempts = 0;
            // A zero next-attempt time lets the first EnsureResolved call after the reset run a
            // pass immediately.
            s_nextAttemptRealtime = 0;
            s_diagnosticsLogged = false;
            s_onceKeys.Clear();
            PrefabLookupOverride = null;
            SceneReadyOverride = null;
        }

        /// <summary>
        /// Test-only seeding path: installs already-prepared templates directly, without running
        /// the real resolution.
        /// </summary>
        internal static void DebugInstall(EffectSet hit, EffectSet destroy, GameObject cartDustTemplate)
        {
            // Null arguments leave the current sets in place. The unload flag is untouched, so
            // installed sets stay unready after an unload until the reset.
            if (hit != null) s_hit = hit;
            if (destroy != null) s_destroy = destroy;
            if (cartDustTemplate != null)
            {
                s_cartDustTemplate = cartDustTemplate;
                s_cartDustDescription = "test-installed";
            }
        }

        /// <summary>Test-only: installs a repair set without touching real resolution.</summary>
        internal static void DebugInstallRepair(EffectSet repair)
        {
            // Installs the repair set as given. A null argument leaves the current set in place.
            if (repair != null) s_repair = repair;
        }

        /// <summary>Test-only: installs a liquid sound set without touching real resolution.</summary>
        internal static void DebugInstallLiquid(EffectSet liquid)
        {
            // Installs the liquid sound set as given. A null argument leaves the current set in
            // place.
            if (liquid != null) s_liquid = liquid;
        }

        /// <summary>Test-only: installs a dirt-wash template (no emitter/transform created).</summary>
        internal static void DebugInstallWashCloud(GameObject template)
        {
            if (template != null)
            {
                // Only the template and description are set, so WashCloudReady becomes true when
                // the plugin is not unloaded.
                s_washCloudTemplate = template;
                s_washCloudDescription = "test-installed";
            }
        }

        /// <summary>
        /// Reports the number of counted resolution passes and whether the resolver has given up.
        /// </summary>
        internal static int DebugResolutionAttempts { get { return s_resolutionAttempts; } }
        internal static bool DebugGivenUp { get { return s_resolutionGivenUp; } }
    }
}
