// Stand-in for the Jotunn modding library (not available here): the configs that describe recipes, pieces and their requirements.
using UnityEngine;

namespace Jotunn.Configs
{
    /// <summary>One ingredient: an item prefab by name and its amounts.</summary>
    public class RequirementConfig
    {
        public RequirementConfig(string item, int amount, int amountPerLevel, bool recover)
        {
            Item = item;
            Amount = amount;
            AmountPerLevel = amountPerLevel;
            Recover = recover;
        }

        public string Item { get; set; }
        public int Amount { get; set; }
        public int AmountPerLevel { get; set; }
        public bool Recover { get; set; }

        /// <summary>The game's requirement, its item resolved by prefab name (null when unknown).</summary>
        internal Piece.Requirement ToRequirement()
        {
            return new Piece.Requirement { m_resItem = Managers.PrefabManager.ResolveItemDrop(Item), m_amount = Amount, m_amountPerLevel = AmountPerLevel, m_recover = Recover };
        }

        internal static Piece.Requirement[] ToRequirements(RequirementConfig[] configs)
        {
            var result = new Piece.Requirement[configs?.Length ?? 0];
            for (int i = 0; i < result.Length; i++) result[i] = configs[i].ToRequirement();
            return result;
        }
    }

    /// <summary>A recipe: the item made (by prefab name), where and from what. Name defaults to "Recipe_&lt;Item&gt;".</summary>
    public class RecipeConfig
    {
        public string Name { get; set; }
        public string Item { get; set; }
        public int Amount { get; set; } = 1;
        public bool Enabled { get; set; } = true;
        public string CraftingStation { get; set; }
        public int MinStationLevel { get; set; } = 1;
        public RequirementConfig[] Requirements { get; set; } = new RequirementConfig[0];
    }

    /// <summary>A build piece: its text, icon, the piece table (e.g. "Hammer"), the station it needs and its cost.</summary>
    public class PieceConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string PieceTable { get; set; }
        public string CraftingStation { get; set; }
        public bool Enabled { get; set; } = true;
        public bool AllowedInDungeons { get; set; }
        public Sprite Icon { get; set; }
        public RequirementConfig[] Requirements { get; set; } = new RequirementConfig[0];
    }
}
