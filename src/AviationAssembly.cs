/*
 * Turns inventory materials into a persisted aircraft and connects that to the game's hammer
 * placement. AviationAssemblyPatches hooks four Player methods. HaveRequirements narrows
 * affordability for aircraft pieces through CanAfford, PlacePiece is replaced for aircraft pieces
 * by a call to TryAssemble, and ConsumeResources is skipped for their requirements.
 * TryPlacePiece's prefix and postfix carry PlacePiece's verdict through the static
 * s_lastPlacementOk. AviationAssemblyRuntime resolves the cost lines, snapshots the inventory and
 * asks the planner for a plan; only after placement and the world record succeed does it take the
 * planned stacks, with rollback on failure. Requirement lines resolved for the requirements
 * display are cached for five seconds in static fields shared by every caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using JetBrains.Annotations;
using UnityEngine;

namespace ValheimAviation
{
    /// <summary>
    /// Each value names the stage of TryAssemble that stopped the build, so callers can tell a
    /// missing cost from a placement or save failure; only Assembled means an aircraft exists.
    /// </summary>
    public enum AssemblyOutcome
    {
        Assembled,
        /// <summary>
        /// Also returned when the cost lines cannot be resolved at all (PlanFor gives null), not
        /// only when the inventory falls short.
        /// </summary>
        MissingItems,
        ScopeRefused,
        NoPrefab,
        PlacementFailed,
        /// <summary>
        /// The world record could not be registered; the instantiated aircraft is destroyed and its
        /// id recorded as removed.
        /// </summary>
        PersistFailed,
        /// <summary>
        /// The record was saved but taking the cost failed; Consume has already put back what it
        /// removed.
        /// </summary>
        ConsumeFailed,
        /// <summary>
        /// Any exception thrown inside TryAssemble; the player message carries no detail, the log
        /// does.
        /// </summary>
        Error
    }

    /// <summary>
    /// Filled by TryAssemble. Failure results set only Outcome, Message and, from the planning
    /// stage on, Plan; Aircraft, Controller and PersistentId are set only for Assembled.
    /// </summary>
    internal class AssemblyResult
    {
        public AssemblyOutcome Outcome;
        public string Message;
        public GameObject Aircraft;
        public AviationController Controller;
        public AssemblyPlan Plan;
        public string PersistentId;
    }

    internal static class AviationAssemblyRuntime
    {
        // Clearance kept between the aircraft's colliders and the ground when it is placed.
        internal const float GroundClearanceMeters = 0.1f;

        /// <summary>
        /// Invoked with the finished aircraft after the cost was taken; an exception from a
        /// subscriber is logged as a warning and does not undo the build.
        /// </summary>
        internal static Action<GameObject> OnAssembled;

        /// <summary>
        /// Null until RequirementRows first resolves lines without a test key map.
        /// </summary>
        private static List<AssemblyLine> s_cachedLines;

        /// <summary>
        /// Draw in 0..n-1 handed to the planner by TryAssemble; UnityEngine.Random.Range with int
        /// arguments excludes n, so n = 3 yields 0, 1 or 2. RandomPick replaces it when set.
        /// </summary>
        internal static int Pick(int n)
        {
            return AviationAssemblyRuntime.RandomPick == null ? UnityEngine.Random.Range(0, n) : AviationAssemblyRuntime.RandomPick(n);
        }

        // Catalogue key for a cost entry: the game item's shared name, or null when the game
        // cannot name the item yet. Tests supply their own map through ItemKeyOverride.
        [CanBeNull]
        internal static string KeyOf(string prefab)
        {
            if (AviationAssemblyRuntime.ItemKeyOverride != null)
            {
                return AviationAssemblyRuntime.ItemKeyOverride(prefab);
            }
            // Null comes back when ObjectDB is not up yet, the prefab name is unknown, or the
            // prefab has no ItemDrop with shared data.
            GameObject itemPrefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            ItemDrop itemDrop = itemPrefab != null ? itemPrefab.GetComponent<ItemDrop>() : null;
            return (itemDrop != null && itemDrop.m_itemData != null && itemDrop.m_itemData.m_shared != null) ? itemDrop.m_itemData.m_shared.m_name : null;
        }

        [NotNull]
        internal static string LabelOf(string prefab)
        {
            // Any exception while reading the game's item data falls through to the fixed labels
            // below rather than failing the caller.
            try
            {
                GameObject itemPrefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
                string name = (itemPrefab != null ? itemPrefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_name : null);
                if (!string.IsNullOrEmpty(name))
                {
                    return AviationRequirementsFeedback.LocalizedOrSelf(name);
                }
            }
            catch
            {
            }
            // Professional fallback - never leak our prefab-name identifiers into player text.
            switch (prefab)
            {
                case "AviationEngineItem": return "Aircraft Engine";
                case "AviationFuelTankItem": return "Aircraft Fuel Tank";
                case "AviationPropellerItem": return "Aircraft Propeller";
                case "RoundLog": return "Core Wood";
                case "FineWood": return "Fine Wood";
                case "DeerHide": return "Deer Hide";
                case "LeatherScraps": return "Leather Scraps";
                case "BronzeNails": return "Bronze Nails";
                // An unlisted prefab with no game name is shown as the raw prefab string.
                default: return prefab;
            }
        }

        /// <summary>
        /// Copies the inventory into planner items carrying the live ItemData as a handle, which
        /// Consume later casts back. Null or shared-less entries, empty stacks and any item whose
        /// m_worldLevel is below Game.m_worldLevel are dropped. gridOrder picks
        /// GetAllItemsInGridOrder over GetAllItems, changing the order in which the planner sees
        /// stacks.
        /// </summary>
        private static List<AssemblyItem> Snapshot([CanBeNull] Inventory inventory, bool gridOrder)
        {
            List<AssemblyItem> items = new List<AssemblyItem>();
            foreach (ItemDrop.ItemData itemData in (gridOrder ? inventory.GetAllItemsInGridOrder() : inventory.GetAllItems()))
            {
                if (itemData != null && itemData.m_shared != null && itemData.m_stack > 0 && itemData.m_worldLevel >= Game.m_worldLevel)
                {
                    items.Add(new AssemblyItem(itemData, itemData.m_shared.m_name, itemData.m_stack, itemData.m_variant));
                }
            }
            return items;
        }

        /// <summary>
        /// Null when the cost lines cannot be resolved, with problem explaining why; otherwise the
        /// planner's verdict, which may still be not Ok. Lines are resolved afresh on every call,
        /// unlike in RequirementRows.
        /// </summary>
        [CanBeNull]
        internal static AssemblyPlan PlanFor([NotNull] Inventory inventory, bool requireAll, bool consume, bool gridOrder, [CanBeNull] Func<int, int> pick, [NotNull] out string problem)
        {
            List<AssemblyLine> lines = AviationAssemblyPlanner.ResolveLines(new Func<string, string>(AviationAssemblyRuntime.KeyOf), new Func<string, string>(AviationAssemblyRuntime.LabelOf), out problem);
            return (lines == null) ? null : AviationAssemblyPlanner.Plan(AviationAssemblyRuntime.Snapshot(inventory, gridOrder), lines, requireAll, consume, pick);
        }

        // Per-component requirement rows measured against the inventory's current contents. The
        // resolved lines are reused for five seconds unless a test key map is in place.
        [CanBeNull]
        internal static List<RequirementRow> RequirementRows([CanBeNull] Inventory inventory, [NotNull] out string problem)
        {
            problem = null;
            if (inventory == null)
            {
                problem = "no inventory";
                return null;
            }
            List<AssemblyLine> lines;
            // s_cachedAt starts at -100, so the first call always misses: at unscaledTime 0 the
            // gap is 100 seconds. Lines cached at 10.0 are reused up to just before 15.0 and
            // re-resolved from 15.0 on. A key override skips the cache for both reading and
            // writing.
            if (AviationAssemblyRuntime.ItemKeyOverride == null && AviationAssemblyRuntime.s_cachedLines != null && Time.unscaledTime - AviationAssemblyRuntime.s_cachedAt < 5f)
            {
                lines = AviationAssemblyRuntime.s_cachedLines;
            }
            else
            {
                lines = AviationAssemblyPlanner.ResolveLines(new Func<string, string>(AviationAssemblyRuntime.KeyOf), new Func<string, string>(AviationAssemblyRuntime.LabelOf), out problem);
                // A failed resolve leaves the previous cache untouched and returns null with
                // problem set.
                if (lines == null)
                {
                    return null;
                }
                // Lines built from a test key map are never cached, so they cannot leak into later
                // real lookups.
                if (AviationAssemblyRuntime.ItemKeyOverride == null)
                {
                    AviationAssemblyRuntime.s_cachedLines = lines;
                    AviationAssemblyRuntime.s_cachedAt = Time.unscaledTime;
                }
            }
            return AviationRequirementReport.Rows(AviationAssemblyRuntime.Snapshot(inventory, gridOrder: false), lines);
        }

        /// <summary>
        /// Applies the rules TryAssemble enforces without cheats, with every line required and
        /// consumption on, but with no random pick and the unordered item list.
        /// </summary>
        internal static bool CanAfford([NotNull] Inventory inventory)
        {
            string problem;
            AssemblyPlan plan = AviationAssemblyRuntime.PlanFor(inventory, requireAll: true, consume: true, gridOrder: false, null, out problem);
            return plan != null && plan.Ok;
        }

        // Inventory.Changed() is not public, so it is invoked by reflection to refresh the UI
        // after a stack is topped up again. Failure only leaves a stale count on screen.
        private readonly static MethodInfo s_changed = AccessTools.Method(typeof(Inventory), "Changed", null, null);

        /// <summary>
        /// Refreshes listeners after Consume's rollback raises m_stack directly. Two false
        /// arguments are passed; a null s_changed makes this a no-op, and any invoke error is
        /// swallowed.
        /// </summary>
        private static void NotifyChanged(Inventory inventory)
        {
            try
            {
                AviationAssemblyRuntime.s_changed?.Invoke(inventory, new object[] { false, false });
            }
            catch
            {
            }
        }

        // Removes exactly the planned stacks: whole stacks via RemoveItem(item), partial amounts
        // via RemoveItem(item, amount).
        [NotNull]
        internal static bool Consume([NotNull] Inventory inventory, [NotNull] AssemblyPlan plan, out string error)
        {
            error = null;
            // Each successful removal is logged here (item, amount, whether the whole stack went)
            // so the catch block can undo exactly this call's work.
            List<ValueTuple<ItemDrop.ItemData, int, bool>> removed = new List<ValueTuple<ItemDrop.ItemData, int, bool>>();
            try
            {
                foreach (AssemblyTake take in plan.Takes)
                {
                    ItemDrop.ItemData item = (ItemDrop.ItemData)take.Handle;
                    // Rechecks each take against the live inventory, since the plan was built from
                    // a snapshot; a missing item or a stack now smaller than the take aborts and
                    // rolls back.
                    if (item == null || !inventory.ContainsItem(item) || item.m_stack < take.Amount)
                    {
                        throw new InvalidOperationException("the inventory changed: " + take.Label + " is no longer there");
                    }
                    // Given the check above, whole is true only when the take equals the stack.
                    // Stack 10, take 10: the ItemData is removed outright and a rollback restores
                    // it with AddItem. Stack 10, take 4: RemoveItem(item, 4) leaves 6, and a
                    // rollback adds 4 back to m_stack.
                    bool whole = take.Amount >= item.m_stack;
                    if (whole)
                    {
                        if (!inventory.RemoveItem(item))
                        {
                            throw new InvalidOperationException("could not remove " + take.Label);
                        }
                    }
                    else if (!inventory.RemoveItem(item, take.Amount))
                    {
                        throw new InvalidOperationException("could not remove " + take.Label);
                    }
                    removed.Add(new ValueTuple<ItemDrop.ItemData, int, bool>(item, take.Amount, whole));
                }
                return true;
            }
            catch (Exception e)
            {
                error = e.Message;
                // All-or-nothing: put back exactly what this call removed, newest first.
                for (int i = removed.Count - 1; i >= 0; i--)
                {
                    var entry = removed[i];
                    ItemDrop.ItemData item = entry.Item1;
                    int amount = entry.Item2;
                    bool whole = entry.Item3;
                    try
                    {
                        if (whole)
                        {
                            inventory.AddItem(item);
                        }
                        else
                        {
                            item.m_stack += amount;
                            AviationAssemblyRuntime.NotifyChanged(inventory);
                        }
                    }
                    catch (Exception restoreError)
                    {
                        // A restore failure is only logged; the loop continues with the older
                        // removals.
                        Debug.LogError("AVIATION_ASSEMBLY: could not restore a removed item after a failed consumption: " + restoreError.Message);
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// In play mode Destroy defers removal to the end of the frame; outside play mode Unity
        /// requires DestroyImmediate. Null is ignored.
        /// </summary>
        private static void DestroyNow(GameObject go)
        {
            if (go == null)
            {
                return;
            }
            if (Application.isPlaying)
            {
                UnityEngine.Object.Destroy(go);
                return;
            }
            UnityEngine.Object.DestroyImmediate(go);
        }

        /// <summary>
        /// Builds a failure result; Aircraft, Controller and PersistentId stay null.
        /// </summary>
        private static AssemblyResult Fail(AssemblyOutcome outcome, [NotNull] string message, [CanBeNull] AssemblyPlan plan = null)
        {
            return new AssemblyResult
            {
                Outcome = outcome,
                Message = message,
                Plan = plan
            };
        }

        // The one assembly pipeline, in order: (1) the persistence scope must accept a new
        // aircraft; (2) the prefab is loaded; (3) the inventory covers the cost (the free-build key
        // skips it); (4) the model is instantiated 200 m above the spot, assembled and checked for
        // solid colliders; (5) a placement check confirms the body has room; (6) the collision
        // forwarder is attached before registration; (7) the aircraft is saved to its world record -
        // if that fails the assembly is rolled back and nothing is consumed; (8) the ingredients are
        // removed exactly once, only after the record succeeded.
        [NotNull]
        internal static AssemblyResult TryAssemble([CanBeNull] Inventory inventory, bool noCostCheat, bool freeBuildKey, Vector3 position, Quaternion rotation)
        {
            // Declared outside the try so the catch can destroy a half-built aircraft, and roll
            // back its record only if registration had happened.
            GameObject go = null;
            string persistentId = null;
            bool registered = false;
            try
            {
                string scopeProblem;
                if (!AviationPersistenceRuntime.CanAcceptNewAircraft(out scopeProblem))
                {
                    return AviationAssemblyRuntime.Fail(AssemblyOutcome.ScopeRefused, scopeProblem);
                }
                // A missing provider counts the same as a provider returning null.
                GameObject prefab = ((AviationPersistenceRuntime.PrefabProvider != null) ? AviationPersistenceRuntime.PrefabProvider() : null);
                if (prefab == null)
                {
                    return AviationAssemblyRuntime.Fail(AssemblyOutcome.NoPrefab, "The aircraft model is not loaded. Nothing was used.");
                }
                string problem;
                // The free-build key turns off both the full-cost requirement and consumption. The
                // no-cost cheat turns off only the requirement and leaves consume as
                // !freeBuildKey. Grid order and the random pick are used only here.
                AssemblyPlan plan = AviationAssemblyRuntime.PlanFor(inventory, requireAll: !noCostCheat && !freeBuildKey, consume: !freeBuildKey, gridOrder: true, new Func<int, int>(AviationAssemblyRuntime.Pick), out problem);
                if (plan == null)
                {
                    return AviationAssemblyRuntime.Fail(AssemblyOutcome.MissingItems, "Aircraft assembly is unavailable: " + problem + ". Nothing was used.");
                }
                if (!plan.Ok)
                {
                    return AviationAssemblyRuntime.Fail(AssemblyOutcome.MissingItems, plan.Message + " Nothing was used.", plan);
                }
                // The body is created 200 m above the requested point, and placement is later
                // given the requested point itself.
                Vector3 above = new Vector3(position.x, position.y + 200f, position.z);
                go = UnityEngine.Object.Instantiate<GameObject>(prefab, above, rotation);
                // The id is created before assembly so Assemble, the record and any rollback all
                // use the same value.
                persistentId = AviationPersistenceRuntime.NewAircraftId();
                AviationReceiptLine[] receipt = AviationAssemblyPlanner.BuildReceipt(plan);
                AviationController controller = AviationAircraftFactory.Assemble(go, persistentId, plan.AircraftVariant, receipt, int.MinValue);
                controller.Initialize();
                // All over an empty array is true, so a model with no colliders at all is refused
                // just like one whose colliders are all triggers.
                if (go.GetComponentsInChildren<Collider>(includeInactive: true).All((Collider c) => c.isTrigger))
                {
                    AviationAssemblyRuntime.DestroyNow(go);
                    return AviationAssemblyRuntime.Fail(AssemblyOutcome.PlacementFailed, "The aircraft has no solid colliders. Nothing was used.", plan);
                }
                // Placement receives the original position, the ground query, the 0.1 m clearance
                // and 5; its attempt log is written whether or not it succeeds.
                AviationSpawnPlacement.PlacementResult placement = AviationSpawnPlacement.TryPlaceAtCandidate(go, position, AviationPersistenceRuntime.PlacementGroundQuery(), AviationAssemblyRuntime.GroundClearanceMeters, 5);
                Debug.Log("AVIATION_ASSEMBLY: placement check - " + string.Join(" | ", placement.Attempts));
                if (!placement.Success)
                {
                    AviationAssemblyRuntime.DestroyNow(go);
                    return AviationAssemblyRuntime.Fail(AssemblyOutcome.PlacementFailed, "There is no room for an aircraft here (it needs open, solid ground). Nothing was used.", plan);
                }
                // Attached after placement succeeded and before RegisterNew, so the registered
                // aircraft already carries it.
                AviationAircraftFactory.AttachCollisionForwarder(go);
                registered = AviationPersistenceRuntime.RegisterNew(controller);
                if (!registered)
                {
                    AviationAssemblyRuntime.DestroyNow(go);
                    AviationPersistenceRuntime.RecordRemoval(persistentId, "assembly rolled back (the record could not be saved)");
                    return AviationAssemblyRuntime.Fail(AssemblyOutcome.PersistFailed, "The aircraft could not be saved to the world, so it was not built. Nothing was used.", plan);
                }
                string consumeError;
                // Consume runs only after the record exists. On failure the aircraft is destroyed
                // and the record marked removed, while Consume itself returns the items it took.
                if (!AviationAssemblyRuntime.Consume(inventory, plan, out consumeError))
                {
                    AviationAssemblyRuntime.DestroyNow(go);
                    AviationPersistenceRuntime.RecordRemoval(persistentId, "assembly rolled back (the cost could not be taken)");
                    Debug.LogError("AVIATION_ASSEMBLY: consuming the cost failed (" + consumeError + "); the aircraft was removed and every item already taken was restored.");
                    return AviationAssemblyRuntime.Fail(AssemblyOutcome.ConsumeFailed, "The materials could not be taken, so the aircraft was not built. Nothing was used.", plan);
                }
                // Guarded on its own because the cost is spent and the record saved by now; an
                // exception reaching the outer catch would destroy the paid-for aircraft.
                try
                {
                    AviationAssemblyRuntime.OnAssembled?.Invoke(go);
                }
                catch (Exception notifyError)
                {
                    Debug.LogWarning("AVIATION_ASSEMBLY: aircraft committed; notification failed: " + notifyError.Message);
                }
                Debug.Log(string.Format("AVIATION_ASSEMBLY: assembled aircraft {0} at {1} with {2} propeller tips; consumed {3} stack removal(s) [{4}] (no-cost cheat {5}, free-build key {6}); fuel {7:F2} (empty tank, nothing granted).", persistentId, go.transform.position, AviationPropellerStyles.NameOf(plan.AircraftVariant), plan.Takes.Count, string.Join(", ", from t in plan.Takes select t.Amount + "x " + t.Label), noCostCheat, freeBuildKey, controller.FuelUnits));
                return new AssemblyResult
                {
                    Outcome = AssemblyOutcome.Assembled,
                    Aircraft = go,
                    Controller = controller,
                    Plan = plan,
                    PersistentId = persistentId,
                    Message = "Biplane built (" + AviationPropellerStyles.NameOf(plan.AircraftVariant) + " propeller tips)."
                };
            }
            catch (Exception e)
            {
                // Items are never taken before Consume, and Consume restores its own removals when
                // it fails, so this catch only has to remove the object and, when registered, the
                // record.
                Debug.LogError("AVIATION_ASSEMBLY: assembly threw (" + e + "); nothing was consumed and the partly built aircraft was removed.");
                try
                {
                    if (go != null)
                    {
                        AviationAssemblyRuntime.DestroyNow(go);
                    }
                    // Without registration there is no record to mark removed.
                    if (registered && persistentId != null)
                    {
                        AviationPersistenceRuntime.RecordRemoval(persistentId, "assembly threw");
                    }
                }
                catch
                {
                }
                return AviationAssemblyRuntime.Fail(AssemblyOutcome.Error, "The aircraft could not be assembled. Nothing was used.");
            }
        }

        // Test hook: pin the catalogue key per prefab (production: ItemDrop.m_itemData.m_shared.m_name).
        internal static Func<string, string> ItemKeyOverride;

        // Test hook: pin the planner's 0..N-1 draw (production: UnityEngine.Random.Range).
        internal static Func<int, int> RandomPick;

        // When the requirement lines were last resolved for the cache.
        private static float s_cachedAt = -100f;
    }

    internal static class AviationAssemblyPatches
    {
        /// <summary>
        /// Labels of hooks patched by the last Apply; s_failed holds the ones that were not.
        /// </summary>
        private readonly static List<string> s_applied = new List<string>();

        private readonly static List<string> s_failed = new List<string>();

        /// <summary>
        /// True only when all four hooks in Apply patched and none failed; the requirements HUD
        /// hooks are not counted.
        /// </summary>
        internal static bool Ready
        {
            get
            {
                return AviationAssemblyPatches.s_failed.Count == 0 && AviationAssemblyPatches.s_applied.Count == 4;
            }
        }

        [NotNull]
        internal static IReadOnlyList<string> Applied
        {
            get
            {
                return AviationAssemblyPatches.s_applied;
            }
        }

        [NotNull]
        internal static IReadOnlyList<string> Failed
        {
            get
            {
                return AviationAssemblyPatches.s_failed;
            }
        }

        /// <summary>
        /// A lookup that returns null becomes a MissingMethodException so it lands in s_failed with
        /// its label. A failure never stops the remaining patches.
        /// </summary>
        private static void TryPatch(Harmony harmony, string label, Func<MethodBase> target, HarmonyMethod prefix = null, HarmonyMethod postfix = null)
        {
            try
            {
                MethodBase original = target();
                if (original == null)
                {
                    throw new MissingMethodException(label);
                }
                harmony.Patch(original, prefix, postfix, null, null, null);
                AviationAssemblyPatches.s_applied.Add(label);
            }
            catch (Exception e)
            {
                AviationAssemblyPatches.s_failed.Add(label);
                Debug.LogError("AVIATION_ASSEMBLY: patching " + label + " failed (" + e.Message + ") - the hammer aircraft pieces will NOT be registered.");
            }
        }

        internal static void Apply(Harmony harmony)
        {
            // Cleared first so a repeated Apply counts only its own results toward Ready.
            AviationAssemblyPatches.s_applied.Clear();
            AviationAssemblyPatches.s_failed.Clear();
            AviationAssemblyPatches.TryPatch(harmony, "Player.PlacePiece", () => AccessTools.Method(typeof(Player), "PlacePiece", new Type[]
            {
                typeof(Piece),
                typeof(Vector3),
                typeof(Quaternion),
                typeof(bool),
                typeof(bool)
            }), new HarmonyMethod(typeof(AviationAssemblyPatches), "PlacePiecePrefix", null), null);
            AviationAssemblyPatches.TryPatch(harmony, "Player.TryPlacePiece", () => AccessTools.Method(typeof(Player), "TryPlacePiece", new Type[] { typeof(Piece) }), new HarmonyMethod(typeof(AviationAssemblyPatches), "TryPlacePiecePrefix", null), new HarmonyMethod(typeof(AviationAssemblyPatches), "TryPlacePiecePostfix", null));
            AviationAssemblyPatches.TryPatch(harmony, "Player.ConsumeResources", () => AccessTools.Method(typeof(Player), "ConsumeResources", new Type[]
            {
                typeof(Piece.Requirement[]),
                typeof(int),
                typeof(int),
                typeof(int)
            }), new HarmonyMethod(typeof(AviationAssemblyPatches), "ConsumeResourcesPrefix", null), null);
            AviationAssemblyPatches.TryPatch(harmony, "Player.HaveRequirements(Piece)", () => AccessTools.Method(typeof(Player), "HaveRequirements", new Type[]
            {
                typeof(Piece),
                typeof(Player.RequirementMode)
            }), null, new HarmonyMethod(typeof(AviationAssemblyPatches), "HaveRequirementsPostfix", null));
            if (AviationAssemblyPatches.Ready)
            {
                Debug.Log("AVIATION_ASSEMBLY: placement hooks applied (" + string.Join(", ", AviationAssemblyPatches.s_applied) + ").");
            }
            // Called whether or not the placement hooks succeeded.
            AviationRequirementsHud.ApplyHooks(harmony);
        }

        /// <summary>
        /// No ZoneSystem, or any exception, yields false, so the cost check applies.
        /// </summary>
        private static bool FreeBuild(Piece piece)
        {
            try
            {
                return ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(piece.FreeBuildKey());
            }
            catch
            {
                return false;
            }
        }

        // In CanBuild mode an aircraft piece is affordable only when the shared planner
        // (AviationAssemblyRuntime.CanAfford) finds the cost in the inventory; with the free-build
        // key the native verdict stands. A refusal is reported to the requirements feedback.
        private static void HaveRequirementsPostfix(Player __instance, Piece piece, Player.RequirementMode mode, ref bool __result)
        {
            try
            {
                // Other requirement modes and non-aircraft pieces keep the native result
                // unchanged.
                if (mode != Player.RequirementMode.CanBuild || !AviationAssemblyPieces.IsAssemblyPiece(piece))
                {
                    return;
                }
                // This only ever turns true into false; a native refusal is never overridden to
                // affordable.
                if (__result && !AviationAssemblyPatches.FreeBuild(piece))
                {
                    __result = AviationAssemblyRuntime.CanAfford(__instance.GetInventory());
                }
                if (!__result)
                {
                    AviationRequirementsFeedback.NoteBlockedAttempt(__instance, piece);
                }
            }
            catch (Exception e)
            {
                // An error here blocks the build rather than allowing it.
                __result = false;
                Debug.LogWarning("AVIATION_ASSEMBLY: requirement check threw (treated as not affordable): " + e.Message);
            }
        }

        // Result side-channel between the gate and PlacePiece's own return: TryPlacePiece delegates
        // its result to PlacePiece, so overriding the carried outcome needs the value ferried
        // out. Null means the gate never ran for the attempt.
        private static bool? s_lastPlacementOk;

        /// <summary>
        /// Cleared at the start of every attempt so a verdict from an earlier attempt cannot affect
        /// this one.
        /// </summary>
        private static void TryPlacePiecePrefix(global::Piece piece)
        {
            AviationAssemblyPatches.s_lastPlacementOk = null;
        }

        // Only when our gate ran for an aircraft piece and did not assemble is a true result
        // overridden to false; any other outcome keeps the placement's own verdict.
        private static void TryPlacePiecePostfix(global::Piece piece, ref bool __result)
        {
            // Example: the planner reports missing items, PlacePiecePrefix records false, and a
            // true from TryPlacePiece becomes false. For a non-aircraft piece the field stays null
            // and nothing changes.
            if (__result)
            {
                // Matches only when the gate ran and recorded false; null (the gate never ran)
                // does not match.
                if (AviationAssemblyPatches.s_lastPlacementOk == false && AviationAssemblyPieces.IsAssemblyPiece(piece))
                {
                    __result = false;
                }
            }
            // Reset after reading so the value never outlives its attempt.
            AviationAssemblyPatches.s_lastPlacementOk = null;
        }

        /// <summary>
        /// Returning false makes Harmony skip the native ConsumeResources when the requirements
        /// belong to an aircraft piece, so Consume is where their cost is taken.
        /// </summary>
        private static bool ConsumeResourcesPrefix(global::Piece.Requirement[] requirements)
        {
            return !AviationAssemblyPieces.OwnsRequirements(requirements);
        }

        // Aircraft pieces are assembled here instead of being placed natively. Every verdict,
        // including a crash inside our code, ends the native placement (return false): doing
        // nothing is always safe; consuming or placing without a validated aircraft is not.
        private static bool PlacePiecePrefix(Player __instance, Piece piece, Vector3 pos, Quaternion rot, bool doAttack, ZSyncAnimation ___m_zanim)
        {
            // Non-aircraft pieces return true and go through the native placement untouched.
            if (!AviationAssemblyPieces.IsAssemblyPiece(piece))
            {
                return true;
            }
            try
            {
                // The no-cost cheat and the free-build global key are read from the game at
                // placement time and forwarded unchanged.
                AssemblyResult result = AviationAssemblyRuntime.TryAssemble(__instance.GetInventory(), __instance.NoCostCheat(), AviationAssemblyPatches.FreeBuild(piece), pos, rot);
                // Recorded before any message or animation so TryPlacePiecePostfix sees the
                // verdict even if later steps throw.
                AviationAssemblyPatches.s_lastPlacementOk = new bool?(result.Outcome == AssemblyOutcome.Assembled);
                if (result.Outcome != AssemblyOutcome.Assembled)
                {
                    __instance.Message(MessageHud.MessageType.Center, result.Message, 0, null);
                    return false;
                }
                // ___m_zanim is the player's private animation field, injected by Harmony by name;
                // with doAttack the held tool's attack animation is triggered.
                if (doAttack)
                {
                    ItemDrop.ItemData itemData = AviationHammerRepair.GetHeldTool(__instance);
                    if (itemData != null)
                    {
                        __instance.FaceLookDirection();
                        ___m_zanim?.SetTrigger(itemData.m_shared.m_attack.m_attackAnimation);
                    }
                }
                AviationNativeEffects.SpawnRepair(result.Aircraft.transform.position);
                __instance.Message(MessageHud.MessageType.TopLeft, result.Message, 0, null);
            }
            catch (Exception e)
            {
                // Marked as not placed so TryPlacePiecePostfix reports failure.
                AviationAssemblyPatches.s_lastPlacementOk = new bool?(false);
                Debug.LogError("AVIATION_ASSEMBLY: the placement hook threw (" + e + "); nothing was placed.");
                try
                {
                    __instance.Message(MessageHud.MessageType.Center, "The aircraft could not be assembled. Nothing was used.", 0, null);
                }
                catch
                {
                }
            }
            // Reached after success too: TryAssemble already built the aircraft, so the native
            // method must not also place the piece.
            return false;
        }
    }
}
