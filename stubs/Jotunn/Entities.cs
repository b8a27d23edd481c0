// Stand-in for the Jotunn modding library (not available here): the registered entities (prefabs, items, recipes, pieces).
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Entities
{
    /// <summary>A prefab to be registered in the game's ZNetScene.</summary>
    public class CustomPrefab
    {
        public CustomPrefab(GameObject prefab, bool fixReference)
        {
            Prefab = prefab;
            FixReference = fixReference;
        }

        public GameObject Prefab { get; }
        /// <summary>Kept for the caller; this stand-in's prefabs hold no placeholder references to fix.</summary>
        public bool FixReference { get; set; }
    }

    /// <summary>An item prefab (with an ItemDrop) to be registered in the ObjectDB.</summary>
    public class CustomItem
    {
        public CustomItem(GameObject itemPrefab, bool fixReference)
        {
            ItemPrefab = itemPrefab;
            FixReference = fixReference;
        }

        public GameObject ItemPrefab { get; }
        public bool FixReference { get; set; }
    }

    /// <summary>
    /// A recipe. Its Recipe is made at once with the config's plain values; the item, station and
    /// requirement items are looked up by prefab name when the recipes are registered.
    /// </summary>
    public class CustomRecipe
    {
        public CustomRecipe(RecipeConfig recipeConfig)
        {
            Config = recipeConfig;
            Recipe = ScriptableObject.CreateInstance<Recipe>();
            Recipe.name = recipeConfig.Name ?? "Recipe_" + recipeConfig.Item;
            Recipe.m_amount = recipeConfig.Amount;
            Recipe.m_enabled = recipeConfig.Enabled;
            Recipe.m_minStationLevel = recipeConfig.MinStationLevel;
        }

        public Recipe Recipe { get; }
        internal RecipeConfig Config { get; }

        internal void Resolve()
        {
            Recipe.m_item = PrefabManager.ResolveItemDrop(Config.Item);
            Recipe.m_craftingStation = PrefabManager.ResolveStation(Config.CraftingStation);
            Recipe.m_resources = RequirementConfig.ToRequirements(Config.Requirements);
        }
    }

    /// <summary>
    /// A build piece. The config's name, description, icon, flags and cost are applied to the
    /// prefab's Piece at once; the station and the requirement items are looked up by prefab name
    /// when the pieces are registered (into the same requirement array).
    /// </summary>
    public class CustomPiece
    {
        /// <summary>Makes a new empty piece prefab (a hidden GameObject with a Piece, and a ZNetView when asked).</summary>
        public CustomPiece(string name, bool addZNetView, PieceConfig pieceConfig)
            : this(PrefabManager.Instance.CreateEmptyPrefab(name, addZNetView), false, pieceConfig)
        {
        }

        public CustomPiece(GameObject piecePrefab, bool fixReference, PieceConfig pieceConfig)
        {
            PiecePrefab = piecePrefab;
            FixReference = fixReference;
            Config = pieceConfig;
            PieceTable = pieceConfig.PieceTable;
            Piece = piecePrefab.GetComponent<Piece>();
            if (Piece == null) Piece = piecePrefab.AddComponent<Piece>();
            if (pieceConfig.Name != null) Piece.m_name = pieceConfig.Name;
            if (pieceConfig.Description != null) Piece.m_description = pieceConfig.Description;
            if (pieceConfig.Icon != null) Piece.m_icon = pieceConfig.Icon;
            Piece.m_enabled = pieceConfig.Enabled;
            Piece.m_allowedInDungeons = pieceConfig.AllowedInDungeons;
            Piece.m_resources = RequirementConfig.ToRequirements(pieceConfig.Requirements);
        }

        public GameObject PiecePrefab { get; }
        public Piece Piece { get; }
        /// <summary>Name of the piece table: an item prefab that builds (e.g. "Hammer") or the table prefab's own name.</summary>
        public string PieceTable { get; set; }
        public bool FixReference { get; set; }
        internal PieceConfig Config { get; }

        internal void Resolve()
        {
            Piece.m_craftingStation = PrefabManager.ResolveStation(Config.CraftingStation);
            RequirementConfig[] configs = Config.Requirements ?? new RequirementConfig[0];
            for (int i = 0; i < configs.Length && i < Piece.m_resources.Length; i++)
            {
                Piece.m_resources[i].m_resItem = PrefabManager.ResolveItemDrop(configs[i].Item);
            }
        }
    }
}
