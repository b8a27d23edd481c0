using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimAviation
{
    /// <summary>
    /// The Moonshine Mash runtime layer. It registers the mash and fermented-mash buckets, their cauldron
    /// recipe and a fermenter conversion. The recipe declares no cost: an automatic plan resolves the
    /// materials at craft time, and the requirement list shows fixed icon slots.
    ///
    /// The patches are on Player.HaveRequirements(Recipe, discover, qualityLevel, amount),
    /// InventoryGui.SetupRequirementList(qualityLevel, player, hold, tabIndex), InventoryGui.DoCrafting(Player)
    /// and Fermenter.GetFermentationTime(). Each acts ONLY on the Moonshine Mash recipe or its content, and
    /// everything else takes the untouched native path.
    /// </summary>
    internal static class AviationMoonshineMashRuntime
    {
        // ------------------------------------------------------------------ fixed mash state
        // Every piece of mutable state is owned here, registered, and destroyed on plugin unload.
        private static readonly List<UnityEngine.Object> s_owned = new List<UnityEngine.Object>();
        private static Fermenter s_barrel;                 // the native fermenter prefab's Fermenter
        /// <summary>
        /// Set only when this layer added the entry, so teardown removes its own conversion and
        /// never one that already existed.
        /// </summary>
        private static Fermenter.ItemConversion s_conversion; // the ONE conversion we added (ours / null)
        private static Harmony s_harmony;
        /// <summary>
        /// Zero before Register and after teardown; the timing postfix does nothing while it is
        /// zero.
        /// </summary>
        private static int s_mashHash;                    // StableHashCode of "AviationMoonshineMash"
        private static bool s_applied;                    // the compatibility hooks were applied by Apply
        private static FieldInfo s_selectedRecipe;        // InventoryGui.m_selectedRecipe (RecipeDataPair)
        private static FieldInfo s_craftRecipe;           // InventoryGui.m_craftRecipe (Recipe)
        private static FieldInfo s_multiCrafting;         // InventoryGui.m_multiCrafting (bool)
        private static FieldInfo s_requirementRows;       // InventoryGui.m_recipeRequirementList (GameObject[])
        private static PropertyInfo s_pairRecipe;         // RecipeDataPair.Recipe
        private static Func<Fermenter, int> s_getContent;  // Fermenter.GetContent
        private static Recipe s_recipe;                   // the resolved Moonshine Mash recipe
        /// <summary>
        /// Non-null only between SetupListPrefix and SetupListFinalizer within a single
        /// SetupRequirementList call.
        /// </summary>
        private static Piece.Requirement[] s_displayReqs; // the fixed icon slots (transient, prefix→postfix)

        internal const string BodyName = "MashBucket_Body";
        internal const string HoopsName = "MashBucket_Hoops";
        internal const string HandleName = "MashBucket_Handle";
        internal const string ContentsName = "MashBucket_Contents";
        internal const string FoamName = "MashBucket_Foam";

        /// <summary>The bucket's named parts and their preview material roles.</summary>
        internal static readonly PreviewPartSpec[] BucketParts =
        {
            new PreviewPartSpec { Path = BodyName, Slots = new PreviewRole[1] },
            new PreviewPartSpec { Path = HoopsName, Slots = new[] { PreviewRole.Iron } },
            new PreviewPartSpec { Path = HandleName, Slots = new[] { PreviewRole.Iron } }
        };

        /// <summary>True once Apply has wired the postfixes in.</summary>
        internal static bool HooksApplied => s_applied;

        /// <summary>
        /// Resolves the InventoryGui, Player and Fermenter members and patches the crafting and
        /// fermentation hooks. Any missing member leaves the hooks unapplied.
        /// </summary>
        internal static void Apply(Harmony harmony)
        {
            s_harmony = harmony;
            try
            {
                Type inventoryGuiType = typeof(InventoryGui);
                s_selectedRecipe = AccessTools.Field(inventoryGuiType, "m_selectedRecipe");
                s_craftRecipe = AccessTools.Field(inventoryGuiType, "m_craftRecipe");
                s_multiCrafting = AccessTools.Field(inventoryGuiType, "m_multiCrafting");
                s_requirementRows = AccessTools.Field(inventoryGuiType, "m_recipeRequirementList");
                // The exact parameter list selects the HaveRequirements overload that takes a
                // Recipe.
                MethodInfo haveRequirements = AccessTools.Method(typeof(Player), "HaveRequirements",
                    new Type[] { typeof(Recipe), typeof(bool), typeof(int), typeof(int) });
                MethodInfo setupList = AccessTools.Method(inventoryGuiType, "SetupRequirementList",
                    new Type[] { typeof(int), typeof(Player), typeof(bool), typeof(int) });
                MethodInfo doCrafting = AccessTools.Method(inventoryGuiType, "DoCrafting", new Type[] { typeof(Player) });
                MethodInfo duration = AccessTools.Method(typeof(Fermenter), "GetFermentationTime", Type.EmptyTypes);
                MethodInfo content = AccessTools.Method(typeof(Fermenter), "GetContent", Type.EmptyTypes);

                // The return types are checked because the delegate cast below needs an int return
                // and the timing postfix binds __result as a double.
                if (s_selectedRecipe == null || s_craftRecipe == null || s_multiCrafting == null ||
                    haveRequirements == null || setupList == null || s_requirementRows == null ||
                    doCrafting == null || duration == null || content == null ||
                    duration.ReturnType != typeof(double) || content.ReturnType != typeof(int))
                {
                    throw new MissingMemberException(
                        "InventoryGui.m_selectedRecipe / m_craftRecipe / m_multiCrafting / m_recipeRequirementList / " +
                        "SetupRequirementList / DoCrafting, Player.HaveRequirements(Recipe...), Fermenter.GetFermentationTime"
                        + " / GetContent");
                }
                // Read from the field's own type, so the pair type needs no compile-time
                // reference.
                s_pairRecipe = s_selectedRecipe.FieldType.GetProperty("Recipe", BindingFlags.Instance | BindingFlags.Public);
                if (s_pairRecipe == null)
                {
                    throw new MissingMemberException("RecipeDataPair.Recipe");
                }
                // An open-instance delegate: the Fermenter argument becomes the instance, so each
                // timing call reaches GetContent without MethodInfo.Invoke.
                s_getContent = (Func<Fermenter, int>)Delegate.CreateDelegate(typeof(Func<Fermenter, int>), content);

                harmony.Patch(haveRequirements,
                    postfix: new HarmonyMethod(typeof(AviationMoonshineMashRuntime),
                        nameof(HaveRequirementsPostfix)));
                harmony.Patch(setupList,
                    prefix: new HarmonyMethod(typeof(AviationMoonshineMashRuntime),
                        nameof(SetupListPrefix)),
                    postfix: new HarmonyMethod(typeof(AviationMoonshineMashRuntime),
                        nameof(SetupListPostfix)),
                    finalizer: new HarmonyMethod(typeof(AviationMoonshineMashRuntime),
                        nameof(SetupListFinalizer)));
                harmony.Patch(doCrafting,
                    prefix: new HarmonyMethod(typeof(AviationMoonshineMashRuntime),
                        nameof(DoCraftingPrefix)),
                    finalizer: new HarmonyMethod(typeof(AviationMoonshineMashRuntime),
                        nameof(DoCraftingFinalizer)));
                harmony.Patch(duration,
                    postfix: new HarmonyMethod(typeof(AviationMoonshineMashRuntime),
                        nameof(FermentationTimePostfix)));
                // Set only after every Patch call has succeeded. A throw from any of them leaves
                // this false, and Register then adds neither the items nor the recipe.
                s_applied = true;
                Debug.Log("AVIATION_MASH: Moonshine Mash hooks applied (" +
                    "Player.HaveRequirements(Recipe), InventoryGui.SetupRequirementList / DoCrafting, " +
                    "Fermenter.GetFermentationTime); each acts on the Moonshine Mash recipe / content only.");
            }
            catch (Exception exception)
            {
                s_applied = false;
                Debug.LogWarning("AVIATION_MASH: the Moonshine Mash hooks could not be applied (" +
                    exception.Message + "); the mash recipe is NOT registered, nothing else is affected.");
            }
        }

        /// <summary>Whether the recipe/bucket is the Moonshine Mash's (the only thing the layer ever touches).</summary>
        private static bool IsOurs(Recipe recipe)
        {
            // Matched by prefab name, so the check holds for whichever Recipe instance ObjectDB
            // hands to the hooks.
            return recipe != null && recipe.m_item != null && recipe.m_item.gameObject != null &&
                recipe.m_item.gameObject.name == "AviationMoonshineMash";
        }

        /// <summary>Whether the player is standing at a cauldron.</summary>
        private static bool AtCauldron(Player player)
        {
            // The station is matched by its m_name token, so any station carrying
            // "$piece_cauldron" counts.
            CraftingStation station = player != null ? player.GetCurrentCraftingStation() : null;
            return station != null && station.m_name == "$piece_cauldron";
        }

        /// <summary>The pantry lookup: how many of an item the player's inventory holds.</summary>
        private static Func<string, int> Counts(Player player)
        {
            Inventory inventory = player.GetInventory();
            // The returned lookup counts the inventory at each call, not at the moment it was
            // created.
            return name => inventory.CountItems(name, -1, true);
        }

        /// <summary>Whether crafting costs nothing (the no-cost cheat or the world's no-craft-cost key).</summary>
        private static bool Cheat(Player player)
        {
            return player.NoCostCheat() ||
                (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoCraftCost));
        }

        /// <summary>The automatic plan for the player's current inventory.</summary>
        internal static MashPlan CurrentPlan(Player player)
        {
            return AviationMoonshineMash.Plan(Counts(player));
        }

        /// <summary>The whole crafting gate for the player and amount.</summary>
        internal static AviationMoonshineMash.GateResult CurrentGate(Player player, int amount = 1)
        {
            return AviationMoonshineMash.Gate(CurrentPlan(player), amount, AtCauldron(player), Cheat(player));
        }

        /// <summary>
        /// Postfix on Player.HaveRequirements(Recipe, discover, qualityLevel, amount). For our recipe it
        /// evaluates the automatic plan and the whole gate (the plan, standing at a cauldron, the no-cost
        /// cheat or world key) and overrides the verdict; every other recipe is untouched, and the hook
        /// fails closed on any error.
        /// </summary>
        private static void HaveRequirementsPostfix(Player __instance, Recipe recipe, bool discover, int amount,
            ref bool __result)
        {
            // Discovery checks keep the native answer, and a native refusal stays refused, so this
            // override can only turn true into false. It never grants a craft the native check
            // denied.
            if (discover || !__result || !IsOurs(recipe))
            {
                return;
            }
            try
            {
                __result = AviationMoonshineMash.CanCraft(CurrentGate(__instance, amount));
            }
            catch (Exception exception)
            {
                __result = false;
                Debug.LogWarning("AVIATION_MASH: the requirement gate threw (the craft is refused): " + exception.Message);
            }
        }

        /// <summary>The recipe currently selected in the crafting panel, or null.</summary>
        private static Recipe SelectedRecipe(InventoryGui gui)
        {
            object pair = s_selectedRecipe.GetValue(gui);
            return pair == null ? null : s_pairRecipe.GetValue(pair) as Recipe;
        }

        /// <summary>The ItemDrop of a vanilla item prefab (an icon donor), or null without it.</summary>
        private static ItemDrop ItemOf(string id)
        {
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(id) : null;
            return prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        }

        /// <summary>The plan's real consumption as requirements (in plan order).</summary>
        private static Piece.Requirement[] RequirementsOf(MashPlan plan)
        {
            List<Piece.Requirement> requirements = new List<Piece.Requirement>();
            foreach (KeyValuePair<string, int> line in plan.Lines())
            {
                ItemDrop donor = ItemOf(line.Key);
                // Only plan lines whose id resolves to an ItemDrop become requirements.
                if (donor != null)
                {
                    requirements.Add(new Piece.Requirement
                    {
                        m_resItem = donor,
                        m_amount = line.Value,
                        m_amountPerLevel = 0,
                        m_recover = false
                    });
                }
            }
            return requirements.ToArray();
        }

        /// <summary>
        /// Prefix on InventoryGui.SetupRequirementList: hands the native slot builder the FIXED display
        /// icon slots instead of the plan's items, so the icons exist with valid Image/status refs. The
        /// recipe stays as it is if none of the icon donors can be resolved.
        /// </summary>
        private static void SetupListPrefix(InventoryGui __instance, Player player)
        {
            try
            {
                Recipe recipe = SelectedRecipe(__instance);
                if (!IsOurs(recipe))
                {
                    return;
                }
                // Kept so the finalizer resets the very recipe it swapped.
                s_recipe = recipe;
                List<Piece.Requirement> slots = new List<Piece.Requirement>();
                foreach (string id in AviationMoonshineMash.DisplayIcons)
                {
                    ItemDrop donor = ItemOf(id);
                    if (donor != null)
                    {
                        slots.Add(new Piece.Requirement
                        {
                            m_resItem = donor,
                            m_amount = 1,
                            m_amountPerLevel = 0,
                            m_recover = false
                        });
                    }
                }
                // With no donor, the recipe keeps its empty list and s_displayReqs stays null, so
                // the postfix does nothing.
                if (slots.Count == 0)
                {
                    return;
                }
                // The swap happens only once at least one donor has resolved. Until the finalizer
                // runs, the recipe carries display-only slots, and a non-null s_displayReqs is
                // what tells the postfix to restyle them.
                s_displayReqs = slots.ToArray();
                recipe.m_resources = s_displayReqs;
            }
            catch (Exception exception)
            {
                Debug.LogWarning("AVIATION_MASH: preparing the requirement slots threw: " + exception.Message);
            }
        }

        /// <summary>Restores the empty display list after the slot builder (the recipe owns no cost).</summary>
        private static Exception SetupListFinalizer(Exception __exception)
        {
            try
            {
                // Runs after the native builder and the postfix, even when either threw, so the
                // display slots never remain as a real cost. It resets to empty whether or not the
                // prefix swapped.
                if (s_recipe != null)
                {
                    s_recipe.m_resources = new Piece.Requirement[0];
                }
                s_displayReqs = null;
            }
            catch
            {
                // Best effort; the native build already ran.
            }
            // Returning the exception unchanged lets a native failure propagate as before;
            // returning null would swallow it.
            return __exception;
        }

        /// <summary>
        /// Postfix on InventoryGui.SetupRequirementList: sets the in-slot amount texts and the item
        /// tooltips from the plan's rows for our recipe.
        /// </summary>
        private static void SetupListPostfix(InventoryGui __instance, Player player)
        {
            // Null means the prefix swapped in no display slots (another recipe, or no donor
            // resolved), so the native slot texts stay as built.
            if (s_displayReqs == null)
            {
                return;
            }
            try
            {
                Recipe recipe = SelectedRecipe(__instance);
                GameObject[] rows = s_requirementRows.GetValue(__instance) as GameObject[];
                if (!IsOurs(recipe) || rows == null)
                {
                    return;
                }
                // ApplySlots expects row i to show shownIds[i], so the ids are taken in the order
                // the prefix placed them into m_resources.
                ApplySlots(rows,
                    s_displayReqs.Select(requirement => requirement.m_resItem.gameObject.name).ToArray(),
                    AviationMoonshineMash.Rows(CurrentPlan(player), Counts(player), NativeName));
            }
            catch (Exception exception)
            {
                Debug.LogWarning("AVIATION_MASH: showing the requirement slots threw (the native slots stay): " +
                    exception.Message);
            }
        }

        /// <summary>
        /// The styling pass over the slot GameObjects: each active icon slot gets its row's amount text
        /// in white, and its tooltip (UITooltip.m_text) becomes the row's own wording. Rows beyond the
        /// shown icons and slots without a matching row are never touched.
        /// </summary>
        internal static void ApplySlots(GameObject[] rows, string[] shownIds, AviationMoonshineMash.RowView[] views)
        {
            // Row i shows shownIds[i] and carries the matching row fact. Matching BY ID — never
            // positionally — so the tooltip can only ever belong to the exact icon shown.
            for (int i = 0; i < views.Length && i < shownIds.Length && i < rows.Length; i++)
            {
                if (rows[i] == null)
                {
                    continue;
                }
                Transform slot = rows[i].transform;
                // A slot whose icon is missing or inactive is not a shown ingredient and keeps its
                // native look.
                Image icon = slot.Find("res_icon")?.GetComponent<Image>();
                if (icon == null || !icon.gameObject.activeSelf)
                {
                    continue;
                }
                // Looked up by id rather than index, so rows arriving in another order still put
                // each tooltip and amount on the icon they belong to. An icon with no row keeps
                // its native text.
                AviationMoonshineMash.RowView view = views.FirstOrDefault(row => row.Id == shownIds[i]);
                if (view == null)
                {
                    continue;
                }
                TMP_Text amount = slot.Find("res_amount")?.GetComponent<TMP_Text>();
                UITooltip tooltip = slot.GetComponent<UITooltip>();
                if (tooltip != null)
                {
                    tooltip.m_text = view.Tooltip;
                }
                if (amount != null)
                {
                    amount.text = view.Amount;
                    // White replaces whatever colour the native builder chose for the placeholder
                    // amount.
                    amount.color = Color.white;
                }
            }
        }

        /// <summary>The translated item name (the native Localization seam, no body-path coupling).</summary>
        internal static string NativeName(MashIngredient ingredient)
        {
            Localization localization = Localization.instance;
            return localization is null || ingredient is null ? null : localization.Localize(ingredient.SharedName);
        }

        /// <summary>
        /// Prefix on InventoryGui.DoCrafting(Player): while our recipe is being crafted, the recipe's declared
        /// cost is swapped for the automatic plan's real consumption, but ONLY after re-validating the
        /// whole gate against the source inventory — a refused craft consumes NOTHING and yields no bucket.
        /// Every other recipe takes the untouched native path.
        /// </summary>
        private static bool DoCraftingPrefix(InventoryGui __instance, Player player)
        {
            try
            {
                Recipe recipe = s_craftRecipe.GetValue(__instance) as Recipe;
                if (!IsOurs(recipe))
                {
                    return true;
                }
                s_recipe = recipe;
                // The gate is evaluated again here against the inventory at completion, not the
                // one the list was drawn from. Multi-crafting asks it for two buckets, a single
                // craft for one.
                bool multiCrafting = (bool)s_multiCrafting.GetValue(__instance);
                MashPlan plan = CurrentPlan(player);
                AviationMoonshineMash.GateResult gate = AviationMoonshineMash.Gate(plan,
                    multiCrafting ? 2 : 1, AtCauldron(player), Cheat(player));
                if (!AviationMoonshineMash.CanCraft(gate))
                {
                    if (player != null)
                    {
                        player.Message(MessageHud.MessageType.Center,
                            gate == AviationMoonshineMash.GateResult.WrongStation
                                ? "$msg_missingstation" : "$msg_missingrequirement");
                    }
                    Debug.Log("AVIATION_MASH: the craft was refused at completion (" + gate.ToString() +
                        "): nothing was consumed, no bucket was made.");
                    // A false prefix skips the native DoCrafting entirely, which is why a refused
                    // craft consumes nothing and yields no bucket.
                    return false;
                }
                // The native DoCrafting consumes m_resources, so for this one call the cost
                // becomes the plan's actual lines. DoCraftingFinalizer puts the empty list back
                // afterwards.
                recipe.m_resources = RequirementsOf(plan);
                return true;
            }
            catch (Exception exception)
            {
                Debug.LogWarning("AVIATION_MASH: the DoCrafting guard threw (the craft is refused): " +
                    exception.Message);
                // Any error refuses the craft by skipping the native method, the same fail-closed
                // rule the requirement postfix keeps.
                return false;
            }
        }

        /// <summary>Restores the displayed-recipe empty list after crafting (display state only).</summary>
        private static Exception DoCraftingFinalizer(Exception __exception)
        {
            // Runs whether the prefix allowed, refused or threw, and whether the native craft
            // threw, so the plan's consumption never outlives the call.
            if (s_recipe != null)
            {
                s_recipe.m_resources = new Piece.Requirement[0];
            }
            return __exception;
        }

        // ------------------------------------------------------------------ fermentation timing
        /// <summary>
        /// Postfix on Fermenter.GetFermentationTime(): for a barrel whose content is the mash, the elapsed
        /// time is rescaled against the barrel's own duration and one in-game day. An absent content
        /// (a negative value) or an unresolved hash leaves the native value unchanged, and the hook
        /// falls back to native timing on any error.
        /// </summary>
        private static void FermentationTimePostfix(Fermenter __instance, ref double __result)
        {
            // A negative value means no content. A zero hash means Register has not run or
            // teardown cleared it, and a null delegate means Apply failed. Each case keeps native
            // timing.
            if (__result < 0d || s_mashHash == 0 || s_getContent == null)
            {
                return;
            }
            try
            {
                // The content is compared with the stable hash of the mash prefab name, so only a
                // barrel holding the mash is rescaled. The status line computes the factor as
                // barrel duration over day length. For example, a 2400 s barrel and an 1800 s day
                // give x1.333, so 1800 s of elapsed time reads as the full 2400 s.
                __result = AviationMoonshineMash.ElapsedFor(s_getContent(__instance) == s_mashHash, __result,
                    __instance.m_fermentationDuration, OwnDuration());
            }
            catch (Exception exception)
            {
                Debug.LogWarning("AVIATION_MASH: the fermentation timing hook threw (native timing is used): " + exception.Message);
            }
        }

        /// <summary>One in-game day in real world seconds (EnvMan.m_dayLengthSec, the native day length).</summary>
        internal static double OwnDuration()
        {
            return AviationMoonshineMash.DayLengthSeconds(EnvMan.instance != null ? EnvMan.instance.m_dayLengthSec : 0);
        }

        // ------------------------------------------------------------------ registration
        /// <summary>Registers the cloned buckets, the recipe and the fermenter conversion. Returns the count.</summary>
        internal static int Register()
        {
            string problem = AviationMoonshineMash.Validate();
            if (problem != null)
            {
                Debug.LogError("AVIATION_MASH: the mash catalog is inconsistent (" + problem + ") - nothing registered.");
                return 0;
            }
            // The recipe declares no cost, so without the hooks nothing would compute or consume
            // the plan.
            if (!s_applied)
            {
                Debug.LogWarning("AVIATION_MASH: the hooks are not applied - the mash items and recipe are not " +
                    "registered (they would be unusable).");
                return 0;
            }
            GameObject vanilla = PrefabManager.Instance.GetPrefab("Resin");
            if (vanilla == null || vanilla.GetComponent<ItemDrop>() == null)
            {
                Debug.LogError("AVIATION_MASH: vanilla prefab 'Resin' (the item infrastructure donor) was not found - " +
                    "nothing registered.");
                return 0;
            }
            // Set before anything is registered. The timing hook stays inert while this is zero,
            // and the name must match the item id cloned below.
            s_mashHash = StringExtensionMethods.GetStableHashCode("AviationMoonshineMash");
            int registered = 0;
            // The plain bucket comes before the fermented one, and both come before
            // AddFermenterConversion, which looks the two prefabs up by id.
            bool[] states = { false, true };
            foreach (bool fermented in states)
            {
                string id = fermented ? "AviationMoonshineMashFermented" : "AviationMoonshineMash";
                // An id already present is skipped rather than cloned twice, and it does not count
                // toward the returned total.
                if (PrefabManager.Instance.GetPrefab(id) != null)
                {
                    Debug.LogWarning("AVIATION_MASH: '" + id + "' is already registered - not registering it again.");
                    continue;
                }
                GameObject bucket = PrefabManager.Instance.CreateClonedPrefab(id, vanilla);
                ConfigureItem(bucket, fermented);
                ItemManager.Instance.AddItem(new CustomItem(bucket, true));
                registered++;
            }
            // The cauldron recipe: no declared cost — the automatic plan resolves the materials inside
            // HaveRequirements/DoCrafting at craft time, at cauldron level 1.
            if (ItemManager.Instance.GetRecipe("Recipe_AviationMoonshineMash") == null)
            {
                ItemManager.Instance.AddRecipe(new CustomRecipe(BuildRecipeConfig()));
                registered++;
            }
            if (AddFermenterConversion())
            {
                registered++;
            }
            Debug.Log("AVIATION_MASH: registered " + registered + " part(s): 'Moonshine Mash' / " +
                "'Fermented Moonshine Mash' buckets, recipe at piece_cauldron level 1 (any 10 of: " +
                AviationMoonshineMash.Describe() + "), fermenter conversion in memory.");
            return registered;
        }

        /// <summary>
        /// The Moonshine Mash recipe's exact registrable shape: no declared requirements (the automatic
        /// plan resolves the materials inside the postfixed HaveRequirements/DoCrafting pair), crafted at
        /// the cauldron (piece_cauldron) level 1.
        /// </summary>
        internal static RecipeConfig BuildRecipeConfig()
        {
            return new RecipeConfig
            {
                Name = "Recipe_AviationMoonshineMash",
                Item = "AviationMoonshineMash",
                Amount = 1,
                Enabled = true,
                CraftingStation = "piece_cauldron",
                MinStationLevel = AviationMoonshineMash.MinStationLevel,
                Requirements = new RequirementConfig[0]
            };
        }

        /// <summary>Resolves the display recipe from the final ObjectDB (the hook prefix/postfixes need it).</summary>
        internal static void ResolveRecipe()
        {
            // Resolved once; later calls keep the cached recipe.
            if (s_recipe != null || ObjectDB.instance == null)
            {
                return;
            }
            foreach (Recipe candidate in ObjectDB.instance.m_recipes)
            {
                if (IsOurs(candidate))
                {
                    s_recipe = candidate;
                    // Keeps the recipe's resting cost an empty list; the hooks fill it only for
                    // the span of one native call.
                    candidate.m_resources = new Piece.Requirement[0];
                    return;
                }
            }
        }

        /// <summary>The ONE conversion: this mash → the fermented mash, on the native 'fermenter' prefab.
        /// Nothing is added if a conversion from the mash already exists.</summary>
        private static bool AddFermenterConversion()
        {
            GameObject prefab = PrefabManager.Instance.GetPrefab("fermenter");
            Fermenter fermenter = prefab != null ? prefab.GetComponent<Fermenter>() : null;
            ItemDrop from = PrefabManager.Instance.GetPrefab("AviationMoonshineMash")
                ?.GetComponent<ItemDrop>();
            ItemDrop to = PrefabManager.Instance.GetPrefab("AviationMoonshineMashFermented")
                ?.GetComponent<ItemDrop>();
            if (fermenter == null || from == null || to == null)
            {
                Debug.LogWarning("AVIATION_MASH: the native fermenter ('fermenter') or a bucket prefab was not " +
                    "found - the mash cannot ferment.");
                return false;
            }
            // Compared by ItemDrop reference. If a conversion from the mash is already present,
            // s_barrel and s_conversion stay null and teardown leaves that entry alone.
            if (fermenter.m_conversion.Any(conversion => conversion.m_from == from))
            {
                return false; // already present
            }
            s_barrel = fermenter;
            s_conversion = new Fermenter.ItemConversion { m_from = from, m_to = to, m_producedItems = AviationMoonshineMash.ProducedBucketsPerBatch };
            fermenter.m_conversion.Add(s_conversion);
            return true;
        }

        /// <summary>
        /// Turns the clone into the wooden mash bucket. Every clone child with a renderer or collider
        /// (and any old "model"/"attach" child) is removed first so no donor mesh can show; the bucket
        /// model is rebuilt under a new "attach" child with a box collider, and the shared item data is
        /// set for a single, non-edible bucket.
        /// </summary>
        private static void ConfigureItem(GameObject item, bool fermented)
        {
            foreach (LODGroup lod in item.GetComponents<LODGroup>())
            {
                UnityEngine.Object.DestroyImmediate(lod);
            }
            // Walks backwards because DestroyImmediate removes the child at once and shifts the
            // later indices.
            for (int index = item.transform.childCount - 1; index >= 0; index--)
            {
                GameObject child = item.transform.GetChild(index).gameObject;
                // The true argument includes inactive descendants, so a hidden renderer or
                // collider on the donor is removed too.
                if (child.GetComponentInChildren<Renderer>(true) != null ||
                    child.GetComponentInChildren<Collider>(true) != null ||
                    child.name == "model" || child.name == "attach")
                {
                    UnityEngine.Object.DestroyImmediate(child);
                }
            }
            if (item.GetComponent<ZNetView>() == null)
            {
                ZNetView netView = item.AddComponent<ZNetView>();
                netView.m_persistent = true;
            }
            if (item.GetComponent<Rigidbody>() == null)
            {
                item.AddComponent<Rigidbody>();
            }
            // The old "attach" child was destroyed above, so this is the only child of that name.
            GameObject attach = new GameObject("attach") { layer = item.layer };
            attach.transform.SetParent(item.transform, false);
            GameObject model = new GameObject("AviationModel") { layer = item.layer };
            model.transform.SetParent(attach.transform, false);
            BuildBucketModel(model.transform, fermented);
            GameObject collider = new GameObject("AviationCollider") { layer = item.layer };
            collider.transform.SetParent(item.transform, false);
            BoxCollider box = collider.AddComponent<BoxCollider>();
            // The box matches the pail: 0.30 m tall with its centre at half that height, and 0.34
            // m across, twice the 0.17 m rim radius.
            box.center = new Vector3(0, 0.15f, 0);
            box.size = new Vector3(0.34f, AviationMoonshineMash.BucketHeight, 0.34f);
            attach.AddComponent<AviationMashBucketVisual>();
            ItemDrop drop = item.GetComponent<ItemDrop>();
            ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
            shared.m_name = fermented ? "Fermented Moonshine Mash" : "Moonshine Mash";
            shared.m_description = AviationMoonshineMash.ItemDescription(fermented, NativeName);
            shared.m_itemType = ItemDrop.ItemData.ItemType.Misc;
            shared.m_weight = 4f;
            // One bucket per stack; the fermenter conversion likewise turns one bucket into one.
            shared.m_maxStackSize = 1;
            shared.m_maxQuality = 1;
            shared.m_scaleByQuality = 0f;
            shared.m_variants = 0;
            shared.m_questItem = false;
            shared.m_value = 0;
            shared.m_teleportable = true;
            shared.m_icons = new[] { MakeIcon(fermented) };
            // Food values and the consume effect are cleared so nothing carried over from the
            // donor makes the bucket edible.
            shared.m_food = 0f;
            shared.m_foodStamina = 0f;
            shared.m_foodEitr = 0f;
            shared.m_foodBurnTime = 0f;
            shared.m_consumeStatusEffect = null;
            drop.m_itemData.m_stack = 1;
            drop.m_itemData.m_quality = 1;
            drop.m_itemData.m_variant = 0;
        }

        /// <summary>The inventory icon of the mash or the fermented mash bucket.</summary>
        private static Sprite MakeIcon(bool fermented)
        {
            return MakeSprite(AviationMashIcons.Render(fermented),
                fermented ? "AviationMashFermentedIcon" : "AviationMashIcon");
        }

        /// <summary>Builds a shared 64x64 icon sprite (wrap clamp, so the transparent border holds).</summary>
        private static Sprite MakeSprite(byte[] data, string name)
        {
            const int size = 64;
            // HideAndDontSave objects are not unloaded with scenes, which is why the texture and
            // the sprite both go into s_owned for teardown.
            Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, false)
            {
                name = name, hideFlags = HideFlags.HideAndDontSave, wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear
            };
            // data must hold 64 x 64 x 4 = 16384 bytes, four per pixel in R, G, B, A order; a
            // shorter array throws here.
            Color32[] pixels = new Color32[size * size];
            for (int index = 0; index < pixels.Length; index++)
            {
                pixels[index] = new Color32(data[index * 4], data[index * 4 + 1], data[index * 4 + 2], data[index * 4 + 3]);
            }
            texture.SetPixels32(pixels);
            // No mipmaps, and the CPU copy is released, so the pixels cannot be read back from
            // this texture afterwards.
            texture.Apply(false, true);
            Sprite sprite = Sprite.Create(texture, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100f);
            sprite.name = texture.name;
            sprite.hideFlags = HideFlags.HideAndDontSave;
            s_owned.Add(texture);
            s_owned.Add(sprite);
            return sprite;
        }

        // ---- the bucket visual: wooden body, iron hoops, iron handle and the contents disc
        private static Material Placeholder(string role, Color colour)
        {
            // Falls back to Sprites/Default when Standard is not found. The HasProperty guards
            // cover a shader that lacks these properties.
            Material material = new Material(Shader.Find("Standard") ?? Shader.Find("Sprites/Default"))
            {
                name = "Preview_" + role, hideFlags = HideFlags.HideAndDontSave
            };
            if (material.HasProperty("_Color")) material.SetColor("_Color", colour);
            s_owned.Add(material);
            return material;
        }

        private static Material Plain(string name, float[] rgb, float glossiness)
        {
            Material material = new Material(Shader.Find("Standard") ?? Shader.Find("Sprites/Default"))
            {
                name = name, hideFlags = HideFlags.HideAndDontSave
            };
            if (material.HasProperty("_Color")) material.SetColor("_Color", new Color(rgb[0], rgb[1], rgb[2], 1f));
            if (material.HasProperty("_Glossiness")) material.SetFloat("_Glossiness", glossiness);
            if (glossiness <= 0f)
            {
                // No specular/reflection highlight either, so the surface reads as dead matte.
                if (material.HasProperty("_SpecularHighlights")) material.SetFloat("_SpecularHighlights", 0f);
                if (material.HasProperty("_GlossyReflections")) material.SetFloat("_GlossyReflections", 0f);
                material.EnableKeyword("_SPECULARHIGHLIGHTS_OFF");
                material.EnableKeyword("_GLOSSYREFLECTIONS_OFF");
            }
            if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", 0f);
            s_owned.Add(material);
            return material;
        }

        private static GameObject Part(Transform parent, string name, Mesh mesh, Material material)
        {
            GameObject part = new GameObject(name) { layer = parent.gameObject.layer };
            part.transform.SetParent(parent, false);
            part.AddComponent<MeshFilter>().sharedMesh = mesh;
            part.AddComponent<MeshRenderer>().sharedMaterial = material;
            // Only the mesh is tracked here. The material is tracked where it is made, and the
            // GameObject lives under the prefab.
            s_owned.Add(mesh);
            return part;
        }

        /// <summary>
        /// Builds the wooden bucket under one transform: a 0.30 m tapering wooden pail, iron hoops, an
        /// iron handle over the rim, and a contents disc coloured as mash or fermented mash (with a foam
        /// disc when fermented). No textures: solid colours on untextured Standard shaders.
        /// </summary>
        internal static void BuildBucketModel(Transform root, bool fermented)
        {
            const int seg = 24;
            const float h = AviationMoonshineMash.BucketHeight, bottomRadius = AviationMoonshineMash.BucketBottomRadius,
                rt = AviationMoonshineMash.BucketTopRadius, wall = AviationMoonshineMash.BucketWall;
            Part(root, BodyName, BuildBody(seg, h, rt, bottomRadius, wall), Placeholder("Timber", new Color(0.30f, 0.20f, 0.11f)));
            // The hoop radius follows the body's taper, lerping from the 0.13 m base to the 0.17 m
            // rim by normalised height.
            Part(root, HoopsName, BuildHoops(seg, h, y01 => Mathf.Lerp(bottomRadius, rt, y01)),
                Placeholder("Iron", new Color(0.10f, 0.10f, 0.11f)));
            // The handle radius is 0.17 + 0.005 = 0.175 m, just outside the rim. BuildHandle lifts
            // its arch by 0.75 of that, so the top sits at about 0.30 + 0.131 = 0.43 m.
            Part(root, HandleName, BuildHandle(h, rt + 0.005f, 0.009f), Placeholder("Iron", new Color(0.10f, 0.10f, 0.11f)));
            const float fill = AviationMoonshineMash.ContentLevel;
            // The surface sits at 78% of the height, inside the wall: 0.13 + 0.04 x 0.78 = 0.1612,
            // minus 0.012 = 0.1492 m radius, at 0.30 x 0.78 = 0.234 m high.
            float surface = Mathf.Lerp(bottomRadius, rt, fill) - wall;
            float[] contentRgb = fermented ? AviationMoonshineMash.FermentedColour : AviationMoonshineMash.MashColour;
            Part(root, ContentsName, BuildDisc(seg, surface, h * fill),
                Plain("AviationMash_Contents", contentRgb, fermented ? AviationMoonshineMash.FermentedGlossiness : AviationMoonshineMash.MashGlossiness));
            // The foam is 93% of the contents radius, about 0.139 m, raised 0.004 m to 0.238 m so
            // it sits above the contents disc.
            if (fermented)
            {
                // A foam layer just above the fermented contents.
                Part(root, FoamName, BuildDisc(seg, surface * 0.93f, h * fill + 0.004f),
                    Plain("AviationMash_Foam", AviationMoonshineMash.FoamColour, AviationMoonshineMash.FermentedFoamGlossiness));
            }
        }

        /// <summary>
        /// A plain tapering wooden bucket (pail): vertex rings swept into a hollow body — outer wall,
        /// inner wall, rim annulus, an inner floor and a base cap. Normals recalculated for shading.
        /// </summary>
        private static Mesh BuildBody(int seg, float h, float rt, float rb, float wall)
        {
            List<Vector3> v = new List<Vector3>();
            List<Vector2> uv = new List<Vector2>();
            List<int> t = new List<int>();
            // Each ring adds seg + 1 vertices; the last repeats the first position with u = 1, so
            // the texture seam has its own vertices.
            void ring(float y, float r, float vv)
            {
                for (int i = 0; i <= seg; i++)
                {
                    float a = i / (float)seg * Mathf.PI * 2f;
                    v.Add(new Vector3(Mathf.Cos(a) * r, y, Mathf.Sin(a) * r));
                    uv.Add(new Vector2(i / (float)seg, vv));
                }
            }
            void quads(int lower, int upper, bool flip)
            {
                for (int i = 0; i < seg; i++)
                {
                    int a = lower + i, b = lower + i + 1, c = upper + i, d = upper + i + 1;
                    if (!flip) { t.Add(a); t.Add(c); t.Add(b); t.Add(b); t.Add(c); t.Add(d); }
                    else { t.Add(a); t.Add(b); t.Add(c); t.Add(b); t.Add(d); t.Add(c); }
                }
            }
            // Outer ring at the base (y=0), outer rim (y=h), inner rim (y=h, r - wall), then the inner
            // wall base ring (y=wall, r = rb - wall): the hollow pail.
            ring(0, rb, 0f);
            ring(h, rt, 1f);
            ring(h, rt - wall, 1f);
            ring(wall, rb - wall, 0.05f);
            // Ring starts are 0 for the outer base, n for the outer rim, 2n for the inner rim and
            // 3n for the inner base; with seg 24, n is 25.
            int n = seg + 1;
            quads(0, n, false);             // outer wall
            // Both rings here are inner ones, and the reversed winding turns these faces toward
            // the hollow, opposite to the outer wall.
            quads(n * 3, n * 2, true);      // inner wall
            quads(n, n * 2, false);         // hollow rim annulus (y = h)
            // Inner floor.
            int c0 = v.Count;
            v.Add(new Vector3(0, wall, 0));
            uv.Add(new Vector2(0.5f, 0.05f));
            for (int i = 0; i < seg; i++) { t.Add(c0); t.Add(n * 3 + i); t.Add(n * 3 + i + 1); }
            // Ground base cap at y=0 so the pail shows solid from below, never see-through.
            int c1 = v.Count;
            v.Add(Vector3.zero);
            uv.Add(new Vector2(0.5f, 0f));
            for (int i = 0; i < seg; i++) { t.Add(c1); t.Add(i + 1); t.Add(i); }
            Mesh mesh = new Mesh { name = "AviationMashBucketBody" };
            mesh.SetVertices(v);
            mesh.SetUVs(0, uv);
            mesh.SetTriangles(t, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>Iron hoops at the catalog's hoop heights: thin iron bands, each hugging the body
        /// profile given by the radius delegate (normalised height → radius).</summary>
        private static Mesh BuildHoops(int seg, float h, System.Func<float, float> radius)
        {
            List<Vector3> v = new List<Vector3>();
            List<Vector2> uv = new List<Vector2>();
            List<int> t = new List<int>();
            foreach (float frac in AviationMoonshineMash.HoopHeights)
            {
                // Hoop fractions are scaled by the body height, so a fraction of 0.5 lands at 0.15
                // m.
                float hoopY = frac * h;
                // Two thin offset rings per hoop form the band.
                int start = v.Count;
                for (int k = 0; k < 2; k++)
                {
                    for (int i = 0; i <= seg; i++)
                    {
                        float a = i / (float)seg * Mathf.PI * 2f;
                        // Each ring takes the profile radius at its own height (0.012 m below or
                        // above the hoop, clamped to the body) plus 0.004 m, so the band sits
                        // outside the wall.
                        float ringRadius = radius(Mathf.Clamp01((hoopY + (k == 0 ? -0.012f : 0.012f)) / h)) + 0.004f;
                        v.Add(new Vector3(Mathf.Cos(a) * ringRadius,
                            hoopY + (k == 0 ? -0.012f : 0.012f), Mathf.Sin(a) * ringRadius));
                        // u runs from 0 to 4 around the hoop, repeating the texture four times.
                        uv.Add(new Vector2(i / (float)seg * 4f, k));
                    }
                }
                int n = seg + 1;
                for (int i = 0; i < seg; i++)
                {
                    int a = start + i;
                    t.Add(a); t.Add(a + n); t.Add(a + 1);
                    t.Add(a + 1); t.Add(a + n); t.Add(a + n + 1);
                }
            }
            Mesh mesh = new Mesh { name = "AviationMashBucketHoops" };
            mesh.SetVertices(v);
            mesh.SetUVs(0, uv);
            mesh.SetTriangles(t, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        private static Mesh BuildHandle(float h, float radius, float thickness)
        {
            List<Vector3> v = new List<Vector3>();
            List<Vector2> uv = new List<Vector2>();
            List<int> t = new List<int>();
            const int seg = 20;
            for (int i = 0; i <= seg; i++)
            {
                // The angle runs from 0 to pi, so the handle is a half arch from +radius to
                // -radius along x.
                float angle = Mathf.PI * i / seg;
                Vector3 center = new Vector3(Mathf.Cos(angle) * radius, h + Mathf.Sin(angle) * radius * 0.75f, 0);
                Vector3 tangent = new Vector3(Mathf.Cos(angle), Mathf.Sin(angle) * 0.75f, 0).normalized;
                Vector3 normal = Vector3.forward;
                // Four corners per step form a square section 2 x thickness wide, which is 0.018 m
                // for the handle built above.
                v.Add(center + tangent * thickness + normal * thickness);
                v.Add(center + tangent * thickness - normal * thickness);
                v.Add(center - tangent * thickness - normal * thickness);
                v.Add(center - tangent * thickness + normal * thickness);
                for (int side = 0; side < 4; side++)
                {
                    uv.Add(new Vector2(i / (float)seg, side * 0.25f));
                }
            }
            for (int i = 0; i < seg; i++)
            {
                for (int side = 0; side < 4; side++)
                {
                    // (side + 1) % 4 joins the fourth face back to the first, closing the tube
                    // along its length.
                    int a = i * 4 + side, b = i * 4 + (side + 1) % 4, c = a + 4, d = b + 4;
                    t.Add(a); t.Add(c); t.Add(b);
                    t.Add(b); t.Add(c); t.Add(d);
                }
            }
            Mesh mesh = new Mesh { name = "AviationMashBucketHandle" };
            mesh.SetVertices(v);
            mesh.SetUVs(0, uv);
            mesh.SetTriangles(t, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>A flat top disc (the mash surface).</summary>
        private static Mesh BuildDisc(int seg, float radius, float y)
        {
            // Vertex 0 is the centre, so rim vertex i is stored at i + 1; the extra rim vertex
            // repeats the first point to close the fan.
            List<Vector3> v = new List<Vector3> { new Vector3(0, y, 0) };
            List<Vector2> uv = new List<Vector2> { new Vector2(0.5f, 0.5f) };
            List<int> t = new List<int>();
            for (int i = 0; i <= seg; i++)
            {
                float a = i / (float)seg * Mathf.PI * 2f;
                v.Add(new Vector3(Mathf.Cos(a) * radius, y, Mathf.Sin(a) * radius));
                uv.Add(new Vector2(0.5f + Mathf.Cos(a) * 0.5f, 0.5f + Mathf.Sin(a) * 0.5f));
            }
            for (int i = 0; i < seg; i++)
            {
                t.Add(0); t.Add(i + 2); t.Add(i + 1);
            }
            Mesh mesh = new Mesh { name = "AviationMashBucketContents" };
            mesh.SetVertices(v);
            mesh.SetUVs(0, uv);
            mesh.SetTriangles(t, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        // ------------------------------------------------------------------ console
        internal static IEnumerable<string> DescribeStatus()
        {
            yield return "hooks applied: " + s_applied + "; automatic plan for the local player: " +
                (Player.m_localPlayer != null ? DescribePlan(CurrentPlan(Player.m_localPlayer)) : "(no player)");
            // Fills s_recipe from ObjectDB if the hooks have not set it yet.
            ResolveRecipe();
            yield return "recipe: " + (s_recipe != null
                ? "'" + s_recipe.name + "' -> " + s_recipe.m_item.gameObject.name + " x" + s_recipe.m_amount +
                    ", station " + (s_recipe.m_craftingStation != null
                        ? s_recipe.m_craftingStation.gameObject.name + " (" + s_recipe.m_craftingStation.m_name + ")"
                        : "none") + " level " + s_recipe.m_minStationLevel +
                    ", fixed requirements " + s_recipe.m_resources.Length +
                    " (the automatic plan supplies the ten items at craft time)"
                : "NOT found in ObjectDB");
            yield return "eligible items (any " + AviationMoonshineMash.ItemsPerBucket + "): " + AviationMoonshineMash.Describe();
            // Contains confirms the entry is still on the prefab, not just that it was once added.
            yield return "fermenter conversion: " + (s_conversion != null && s_barrel != null && s_barrel.m_conversion.Contains(s_conversion)
                ? "present on '" + s_barrel.name + "' (" + s_barrel.m_conversion.Count + " conversions, ours produces " +
                    s_conversion.m_producedItems + ")"
                : "NOT present");
            double duration = OwnDuration();
            yield return "timing: one in-game day = " + duration.ToString("F0") +
                " world seconds (EnvMan.m_dayLengthSec); the barrel's own duration " +
                ((s_barrel != null ? s_barrel.m_fermentationDuration : 0).ToString("F0")) +
                " s is untouched, only the mash's elapsed time is scaled x" +
                ((s_barrel != null && duration > 0 ? s_barrel.m_fermentationDuration / duration : 0).ToString("F3"));
        }

        private static string DescribePlan(MashPlan plan)
        {
            if (!plan.IsComplete)
            {
                return "incomplete, carrying " + plan.Carried + " of " + AviationMoonshineMash.ItemsPerBucket +
                    (plan.Carried > 0 ? " (" + plan.Describe(null) + ")" : "");
            }
            return "uses " + plan.Describe(null);
        }

        internal static void ReportStatus(Terminal.ConsoleEventArgs args)
        {
            foreach (string line in DescribeStatus())
            {
                Debug.Log("AVIATION_MASH_STATUS: " + line);
                args?.Context?.AddString(line);
            }
        }

        // ------------------------------------------------------------------ teardown
        /// <summary>Destroys every registered object and restores the shared instances (plugin unload).</summary>
        internal static void DestroyAllForPluginUnload()
        {
            try
            {
                // Removes only the instance this layer added.
                if (s_barrel != null && s_conversion != null)
                {
                    s_barrel.m_conversion.Remove(s_conversion);
                }
            }
            catch
            {
                // Best effort.
            }
            s_barrel = null;
            s_conversion = null;
            if (s_recipe != null)
            {
                try { s_recipe.m_resources = new Piece.Requirement[0]; }
                catch { }
                s_recipe = null;
            }
            foreach (UnityEngine.Object owned in s_owned)
            {
                if (owned == null) continue;
                // Destroy is deferred and used only in play mode; outside it, objects are
                // destroyed immediately.
                if (Application.isPlaying) UnityEngine.Object.Destroy(owned);
                else UnityEngine.Object.DestroyImmediate(owned);
            }
            s_owned.Clear();
            s_displayReqs = null;
            s_applied = false;
            // Zero makes the timing postfix inert, and with s_applied false, Register refuses to
            // run again.
            s_mashHash = 0;
        }
    }
}
