using System;
using System.Reflection;
using HarmonyLib;

namespace ValheimAviation;

/// <summary>
/// Defaults the crafting panel's propeller style to the Unpainted variant.
///
/// A Harmony prefix/postfix pair around InventoryGui.SetRecipe snapshots the resolved recipe and
/// item data before the call and, when the panel has advanced to a different recipe, lets
/// <see cref="AviationCraftPolicy.ShouldApplyDefault"/> decide whether the selected variant is
/// set to the default.
///
/// If the game build no longer matches the members used here, the hook is not installed and the
/// native preselection stays.
/// </summary>
internal static class AviationCraftDefaults
{
    /// <summary>
    /// Variant index written into m_selectedVariant when the policy accepts.
    /// </summary>
    internal const int DefaultPropellerVariant = AviationCraftPolicy.DefaultPropellerVariant;

    private static FieldInfo? s_selectedRecipe;
    private static FieldInfo? s_selectedVariant;
    private static PropertyInfo? s_pairRecipe;
    private static PropertyInfo? s_pairItemData;

    /// <summary>True after <see cref="Apply"/> installed the hook on a matching game build.</summary>
    internal static bool Applied { get; private set; }

    internal static void Apply(Harmony harmony)
    {
        try
        {
            var guiType = typeof(InventoryGui);
            var setRecipe = AccessTools.Method(guiType, "SetRecipe", new[] { typeof(int), typeof(bool) });
            s_selectedRecipe = AccessTools.Field(guiType, "m_selectedRecipe");
            s_selectedVariant = AccessTools.Field(guiType, "m_selectedVariant");
            // The type is checked because SetValue later writes a boxed int.
            if (setRecipe == null || s_selectedRecipe == null || s_selectedVariant == null || s_selectedVariant.FieldType != typeof(int))
                throw new MissingMemberException("InventoryGui.SetRecipe / m_selectedRecipe / m_selectedVariant");
            // The pair type comes from the field, so its members are resolved by reflection.
            var pairType = s_selectedRecipe.FieldType;
            s_pairRecipe = pairType.GetProperty("Recipe", BindingFlags.Instance | BindingFlags.Public);
            s_pairItemData = pairType.GetProperty("ItemData", BindingFlags.Instance | BindingFlags.Public);
            if (s_pairRecipe == null || s_pairItemData == null)
                throw new MissingMemberException("RecipeDataPair.Recipe / ItemData");

            // Harmony passes the prefix's __state to the postfix for the same call.
            harmony.Patch(setRecipe,
                prefix: new HarmonyMethod(typeof(AviationCraftDefaults), nameof(SetRecipePrefix)),
                postfix: new HarmonyMethod(typeof(AviationCraftDefaults), nameof(SetRecipePostfix)));
            Applied = true;
            UnityEngine.Debug.Log("AVIATION_CRAFT_DEFAULTS: new propellers preselect the Unpainted style (InventoryGui.SetRecipe hook applied; existing items and saves are not reinterpreted).");
        }
        catch (Exception exception)
        {
            Applied = false;
            UnityEngine.Debug.LogWarning("AVIATION_CRAFT_DEFAULTS: the crafting preselection hook could not be applied (" + exception.Message + "); crafting keeps the native default style. Nothing else is affected.");
        }
    }

    /// <summary>Reads the currently resolved recipe/ItemData off the panel.</summary>
    private static void Read(InventoryGui gui, out object? recipe, out object? itemData)
    {
        var pair = s_selectedRecipe!.GetValue(gui);
        recipe = s_pairRecipe!.GetValue(pair, null);
        itemData = s_pairItemData!.GetValue(pair, null);
    }

    private struct Before
    {
        public object? Recipe;
        public object? ItemData;
    }

    /// <summary>Snapshot the resolved recipe/ItemData BEFORE SetRecipe resolves the new ones.</summary>
    /// <param name="__instance">The inventory gui (passed by the patched method).</param>
    private static void SetRecipePrefix(InventoryGui __instance, out Before __state)
    {
        // If reading fails, the snapshot stays null. Any recipe resolved afterwards then counts as
        // advanced.
        __state = default;
        try
        {
            Read(__instance, out var recipe, out var itemData);
            __state = new Before { Recipe = recipe, ItemData = itemData };
        }
        catch
        {
            // Never let a guard read throw into the native panel.
        }
    }

    /// <summary>
    /// After SetRecipe, writes the Unpainted default when the panel advanced to another selection
    /// and the policy accepts the recipe's base item.
    /// </summary>
    /// <param name="__instance">The inventory gui (passed by the patched method).</param>
    /// <param name="__state">Snapshot captured by <see cref="SetRecipePrefix"/>.</param>
    private static void SetRecipePostfix(InventoryGui __instance, Before __state)
    {
        try
        {
            Read(__instance, out var recipe, out var itemData);
            // Reference comparison, so reselecting the same recipe and item keeps the player's
            // chosen variant.
            bool advanced = !ReferenceEquals(recipe, __state.Recipe) || !ReferenceEquals(itemData, __state.ItemData);
            // The policy decides on the name of the recipe's base item prefab.
            string? basePrefab = recipe is Recipe craftRecipe && craftRecipe.m_item != null ? craftRecipe.m_item.gameObject.name : null;
            // The second argument tells the policy that no ItemData is resolved.
            if (AviationCraftPolicy.ShouldApplyDefault(advanced, itemData == null, basePrefab))
                s_selectedVariant!.SetValue(__instance, DefaultPropellerVariant);
        }
        catch (Exception exception)
        {
            // A failure here only skips the default. SetRecipe has already completed.
            UnityEngine.Debug.LogWarning("AVIATION_CRAFT_DEFAULTS: the preselection threw (the native default stays): " + exception.Message);
        }
    }
}
