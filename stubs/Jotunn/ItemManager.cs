// Stand-in for the Jotunn modding library (not available here): the item manager (items into ObjectDB, recipes into ObjectDB.m_recipes).
using System;
using System.Collections.Generic;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Managers
{
    /// <summary>Collects items and recipes and puts them into the game's ObjectDB when the host raises the registration.</summary>
    public class ItemManager
    {
        private static ItemManager s_instance;
        private readonly List<CustomItem> _items = new List<CustomItem>();
        private readonly List<CustomRecipe> _recipes = new List<CustomRecipe>();

        public static ItemManager Instance => s_instance ?? (s_instance = new ItemManager());

        /// <summary>Raised after the items and recipes went into the ObjectDB (see RaiseItemsRegistered).</summary>
        public static event Action OnItemsRegistered;

        /// <summary>Adds the item (its prefab also to the PrefabManager); false when an item of that name is already added.</summary>
        public bool AddItem(CustomItem customItem)
        {
            string name = customItem.ItemPrefab.name;
            foreach (CustomItem item in _items)
            {
                if (item.ItemPrefab != null && item.ItemPrefab.name == name)
                {
                    Debug.LogWarning("[Jotunn] Item '" + name + "' is already added - not adding it again.");
                    return false;
                }
            }
            _items.Add(customItem);
            PrefabManager.Instance.AddPrefab(new CustomPrefab(customItem.ItemPrefab, customItem.FixReference));
            return true;
        }

        /// <summary>Adds the recipe; false when a recipe of that name is already added.</summary>
        public bool AddRecipe(CustomRecipe customRecipe)
        {
            if (GetRecipe(customRecipe.Recipe.name) != null)
            {
                Debug.LogWarning("[Jotunn] Recipe '" + customRecipe.Recipe.name + "' is already added - not adding it again.");
                return false;
            }
            _recipes.Add(customRecipe);
            return true;
        }

        public CustomRecipe GetRecipe(string recipeName)
        {
            foreach (CustomRecipe recipe in _recipes)
            {
                if (recipe.Recipe.name == recipeName) return recipe;
            }
            return null;
        }

        /// <summary>
        /// Stand-in only: does what the library does when the game's ObjectDB and ZNetScene wake
        /// in a world, then raises OnItemsRegistered. Added prefabs go into ZNetScene, added items
        /// into ObjectDB.m_items, added recipes (item, station and requirement items looked up by
        /// prefab name now) into ObjectDB.m_recipes. The host calls it after
        /// PrefabManager.RaiseVanillaPrefabsAvailable and before PieceManager.RaisePiecesRegistered.
        /// </summary>
        public static void RaiseItemsRegistered()
        {
            PrefabManager.Instance.RegisterInZNetScene();
            ObjectDB db = ObjectDB.instance;
            if (db != null)
            {
                foreach (CustomItem item in Instance._items)
                {
                    if (item.ItemPrefab != null && !db.m_items.Contains(item.ItemPrefab)) db.m_items.Add(item.ItemPrefab);
                }
                db.UpdateRegisters();
                foreach (CustomRecipe recipe in Instance._recipes)
                {
                    recipe.Resolve();
                    if (!db.m_recipes.Contains(recipe.Recipe)) db.m_recipes.Add(recipe.Recipe);
                }
            }
            OnItemsRegistered?.Invoke();
        }

        internal static void ResetState()
        {
            OnItemsRegistered = null;
            s_instance = null;
        }
    }
}
