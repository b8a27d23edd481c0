using System;
using System.Collections.Generic;

namespace ValheimAviation
{
    // Splits registration planning from item/recipe creation: items that are
    // already registered or already exist are skipped, not created again.
    internal static class AviationComponentRegistration
    {
        // Recipe name is PrefabName-scoped: "Recipe_<PrefabName>".
        internal static string RecipeName(ComponentDefinition def)
        {
            // For example, "AviationEngineItem" gives "Recipe_AviationEngineItem".
            return "Recipe_" + def.PrefabName;
        }

        internal sealed class Plan
        {
            public readonly List<ComponentDefinition> Items = new List<ComponentDefinition>();
            public readonly List<string> Recipes = new List<string>();
            public readonly List<string> SkippedItems = new List<string>();
        }

        /// <summary>
        /// A recipe is planned only for an item that is itself planned, and only when recipeExists
        /// reports no recipe of that name. Recipes can therefore be shorter than Items.
        /// </summary>
        internal static Plan Build(
            ISet<string> registeredByUs,
            Func<string, bool> prefabExists,
            Func<string, bool> recipeExists)
        {
            var plan = new Plan();
            foreach (var d in AviationComponentCatalog.All)
            {
                if (registeredByUs.Contains(d.PrefabName) || prefabExists(d.PrefabName))
                {
                    plan.SkippedItems.Add(d.PrefabName);
                    continue;
                }
                plan.Items.Add(d);
                // Check the recipe independently of the prefab.
                if (!recipeExists(RecipeName(d))) plan.Recipes.Add(RecipeName(d));
            }
            return plan;
        }
    }
}
