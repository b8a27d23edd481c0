// Stand-in for the game (not available here): items — item data and drops, inventories, the item and recipe
// database, recipes and status effects.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;

/// <summary>A timed effect on a character (only its identity is used here).</summary>
public class StatusEffect : ScriptableObject
{
}

/// <summary>A weapon or tool swing's settings.</summary>
[Serializable]
public class Attack
{
    public string m_attackAnimation = "";
    public float m_attackStamina = 20f;
    public float m_attackEitr;
}

/// <summary>A world item: a prefab carrying one item's data; picked up by interacting with it.</summary>
public class ItemDrop : MonoBehaviour, Hoverable, Interactable
{
    public ItemData m_itemData = new ItemData();

    private void Awake()
    {
        if (m_itemData == null)
        {
            m_itemData = new ItemData();
        }
        // A world item's data points back at the prefab it was made from.
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(ZNetScene.PrefabNameOf(gameObject)) : null;
        if (prefab != null)
        {
            m_itemData.m_dropPrefab = prefab;
        }
    }

    /// <summary>Spawns the item's prefab in the world carrying a copy of the item with the given amount.</summary>
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        if (item == null || item.m_dropPrefab == null)
        {
            return null;
        }
        GameObject go = UnityEngine.Object.Instantiate(item.m_dropPrefab, position, rotation);
        ItemDrop drop = go.GetComponent<ItemDrop>();
        if (drop == null)
        {
            UnityEngine.Object.Destroy(go);
            return null;
        }
        drop.m_itemData = item.Clone();
        if (amount > 0)
        {
            drop.m_itemData.m_stack = amount;
        }
        drop.m_itemData.m_equipped = false;
        return drop;
    }


    public string GetHoverText()
    {
        string name = Localization.instance != null ? Localization.instance.Localize(m_itemData.m_shared.m_name) : m_itemData.m_shared.m_name;
        return (m_itemData.m_stack > 1 ? name + " x" + m_itemData.m_stack : name) + "\n[<color=yellow><b>$KEY_Use</b></color>] $inventory_pickup";
    }

    /// <summary>Picking up: the item goes into the user's inventory and the drop leaves the world.</summary>
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || user == null)
        {
            return false;
        }
        return user.Pickup(gameObject);
    }

    public bool UseItem(Humanoid user, ItemData item) => false;

    /// <summary>An item: amount, wear, variant and custom data of one stack, with the shared type data.</summary>
    [Serializable]
    public class ItemData
    {
        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public bool m_equipped;
        public Vector2i m_gridPos;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public SharedData m_shared = new SharedData();

        [NonSerialized]
        public GameObject m_dropPrefab;

        /// <summary>
        /// Only some of the game's item types are listed; the game also has kinds such as Ammo and
        /// Trophy, which this enum lacks.
        /// </summary>
        public enum ItemType
        {
            None = 0,
            Material = 1,
            Consumable = 2,
            OneHandedWeapon = 3,
            Bow = 4,
            Shield = 5,
            Helmet = 6,
            Chest = 7,
            Legs = 11,
            TwoHandedWeapon = 14,
            Torch = 15,
            Misc = 16,
            Shoulder = 17,
            Utility = 18,
            Tool = 19,
            TwoHandedWeaponLeft = 22,
            Trinket = 24
        }

        public enum HelmetHairType
        {
            Default,
            Hidden,
            HiddenHat
        }

        [Serializable]
        public class HelmetHairSettings
        {
        }

        /// <summary>What every item of one type shares.</summary>
        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Misc;
            public Sprite[] m_icons = new Sprite[0];
            public int m_maxStackSize = 1;
            public bool m_autoStack = true;
            public int m_maxQuality = 1;
            public float m_scaleByQuality;
            public float m_weight = 1f;
            public float m_scaleWeightByQuality;
            public int m_value;
            public bool m_teleportable = true;
            public bool m_questItem;
            public int m_variants;
            public float m_armor;
            public float m_armorPerLevel = 1f;
            public List<HitData.DamageModPair> m_damageModifiers = new List<HitData.DamageModPair>();
            public float m_movementModifier;
            public float m_eitrRegenModifier;
            public float m_homeItemsStaminaModifier;
            public float m_heatResistanceModifier;
            public float m_jumpStaminaModifier;
            public float m_attackStaminaModifier;
            public float m_blockStaminaModifier;
            public float m_dodgeStaminaModifier;
            public float m_swimStaminaModifier;
            public float m_sneakStaminaModifier;
            public float m_runStaminaModifier;
            public StatusEffect m_equipStatusEffect;
            public StatusEffect m_setStatusEffect;
            public StatusEffect m_consumeStatusEffect;
            public string m_setName = "";
            public int m_setSize;
            public bool m_useDurability;
            public float m_useDurabilityDrain = 1f;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public bool m_canBeReparied = true;
            public bool m_destroyBroken = true;
            public float m_food;
            public float m_foodStamina;
            public float m_foodEitr;
            public float m_foodBurnTime;
            public HelmetHairType m_helmetHideHair;
            public HelmetHairType m_helmetHideBeard;
            public List<HelmetHairSettings> m_helmetHairSettings = new List<HelmetHairSettings>();
            public List<HelmetHairSettings> m_helmetBeardSettings = new List<HelmetHairSettings>();
            public List<ItemStand.OrientationSettings> m_itemStandOffsets = new List<ItemStand.OrientationSettings>();
            public PieceTable m_buildPieces;
            public Attack m_attack = new Attack();
        }

        /// <summary>A copy of this item with its own custom data (the shared data stays shared).</summary>
        public ItemData Clone()
        {
            ItemData copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        public Sprite GetIcon()
        {
            Sprite[] icons = m_shared.m_icons;
            if (icons == null || icons.Length == 0)
            {
                return null;
            }
            return icons[Mathf.Clamp(m_variant, 0, icons.Length - 1)];
        }

        public float GetMaxDurability() => GetMaxDurability(m_quality);
        public float GetMaxDurability(int quality) => m_shared.m_maxDurability + Mathf.Max(0, quality - 1) * m_shared.m_durabilityPerLevel;

        public bool IsEquipable()
        {
            ItemType t = m_shared.m_itemType;
            return t == ItemType.Tool || t == ItemType.OneHandedWeapon || t == ItemType.TwoHandedWeapon || t == ItemType.TwoHandedWeaponLeft
                || t == ItemType.Bow || t == ItemType.Shield || t == ItemType.Helmet || t == ItemType.Chest || t == ItemType.Legs
                || t == ItemType.Shoulder || t == ItemType.Utility || t == ItemType.Torch || t == ItemType.Trinket;
        }

        public string GetTooltip(int stackOverride = -1) => GetTooltip(this, m_quality, false, Game.m_worldLevel, stackOverride, false);

        /// <summary>The item's tooltip text (description, weight, durability, armour).</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride, bool showAll)
        {
            // worldLevel and showAll are ignored, and only description, stack, weight, quality,
            // durability, armour and food health are written. The game's tooltip also shows
            // damage, blocking and other stats.
            StringBuilder text = new StringBuilder();
            text.Append(item.m_shared.m_description);
            text.Append("\n");
            int stack = stackOverride >= 0 ? stackOverride : item.m_stack;
            if (item.m_shared.m_maxStackSize > 1)
            {
                text.AppendFormat("\n$item_stack: <color=orange>{0}/{1}</color>", stack, item.m_shared.m_maxStackSize);
            }
            text.AppendFormat("\n$item_weight: <color=orange>{0:0.0}</color>", item.m_shared.m_weight * Mathf.Max(1, stack));
            if (item.m_shared.m_maxQuality > 1)
            {
                text.AppendFormat("\n$item_quality: <color=orange>{0}</color>", qualityLevel);
            }
            if (item.m_shared.m_useDurability)
            {
                float max = item.GetMaxDurability(qualityLevel);
                float current = crafting ? max : item.m_durability;
                text.AppendFormat("\n$item_durability: <color=orange>{0:0}%</color> <color=yellow>({1:0}/{2:0})</color>",
                    max > 0f ? current / max * 100f : 0f, current, max);
            }
            if (item.m_shared.m_armor > 0f)
            {
                text.AppendFormat("\n$item_armor: <color=orange>{0:0}</color>", item.m_shared.m_armor + Mathf.Max(0, qualityLevel - 1) * item.m_shared.m_armorPerLevel);
            }
            if (item.m_shared.m_food > 0f)
            {
                text.AppendFormat("\n$item_food_health: <color=orange>{0:0}</color>", item.m_shared.m_food);
            }
            return text.ToString();
        }
    }
}

/// <summary>A grid of item stacks.</summary>
public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    private readonly int m_width;
    private readonly int m_height;

    /// <summary>Raised after any change.</summary>
    public Action m_onChanged;

    /// <summary>
    /// name and bkg are ignored and only the grid size is kept, whereas the game's inventory keeps
    /// its name and background.
    /// </summary>
    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_width = w;
        m_height = h;
    }


    // Refreshes listeners after the contents changed (the UI, the weight).
    private void Changed(bool rebuildWeight, bool notify)
    {
        // Both flags are ignored and only the listeners run. This inventory keeps no total weight,
        // unlike the game's, which recalculates its weight on a change.
        m_onChanged?.Invoke();
    }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    public List<ItemDrop.ItemData> GetAllItemsInGridOrder()
    {
        return m_inventory.OrderBy(i => i.m_gridPos.y).ThenBy(i => i.m_gridPos.x).ToList();
    }

    public List<ItemDrop.ItemData> GetEquippedItems() => m_inventory.Where(i => i.m_equipped).ToList();

    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);

    /// <summary>How many of an item (by shared name) are held; quality -1 counts every quality.</summary>
    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
    {
        int count = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (item.m_shared.m_name == name && (quality < 0 || item.m_quality == quality)
                && (!matchWorldLevel || item.m_worldLevel >= Game.m_worldLevel))
            {
                count += item.m_stack;
            }
        }
        return count;
    }

    private bool FindEmptySlot(out Vector2i slot)
    {
        for (int y = 0; y < m_height; y++)
        {
            for (int x = 0; x < m_width; x++)
            {
                if (!m_inventory.Any(i => i.m_gridPos.x == x && i.m_gridPos.y == y))
                {
                    slot = new Vector2i(x, y);
                    return true;
                }
            }
        }
        slot = new Vector2i(-1, -1);
        return false;
    }

    public int GetEmptySlots()
    {
        return m_width * m_height - m_inventory.Count;
    }

    private bool Stackable(ItemDrop.ItemData slot, ItemDrop.ItemData item)
    {
        return slot != item && slot.m_shared.m_name == item.m_shared.m_name && slot.m_quality == item.m_quality
            && slot.m_worldLevel == item.m_worldLevel && slot.m_shared.m_maxStackSize > 1
            && slot.m_stack < slot.m_shared.m_maxStackSize && CustomDataEqual(slot, item);
    }

    private static bool CustomDataEqual(ItemDrop.ItemData a, ItemDrop.ItemData b)
    {
        return a.m_customData.Count == b.m_customData.Count
            && a.m_customData.All(kv => b.m_customData.TryGetValue(kv.Key, out string v) && v == kv.Value);
    }

    /// <summary>Free room for this many of the item (stacking onto partial stacks first).</summary>
    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        int amount = stack < 0 ? item.m_stack : stack;
        int room = 0;
        foreach (ItemDrop.ItemData slot in m_inventory)
        {
            if (Stackable(slot, item))
            {
                room += slot.m_shared.m_maxStackSize - slot.m_stack;
            }
        }
        room += GetEmptySlots() * Mathf.Max(1, item.m_shared.m_maxStackSize);
        return room >= amount;
    }

    public bool CanAddItem(GameObject prefab, int stack = -1)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        return drop != null && CanAddItem(drop.m_itemData, stack < 0 ? drop.m_itemData.m_stack : stack);
    }

    /// <summary>Adds the item: tops up matching stacks, then takes empty slots; false (nothing added) without room.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null || !CanAddItem(item))
        {
            return false;
        }
        int left = item.m_stack;
        foreach (ItemDrop.ItemData slot in m_inventory.ToList())
        {
            if (left <= 0)
            {
                break;
            }
            if (Stackable(slot, item))
            {
                int moved = Mathf.Min(left, slot.m_shared.m_maxStackSize - slot.m_stack);
                slot.m_stack += moved;
                left -= moved;
            }
        }
        bool first = true;
        while (left > 0)
        {
            FindEmptySlot(out Vector2i pos);
            ItemDrop.ItemData stack = first ? item : item.Clone();
            first = false;
            stack.m_stack = Mathf.Min(left, Mathf.Max(1, item.m_shared.m_maxStackSize));
            stack.m_gridPos = pos;
            left -= stack.m_stack;
            m_inventory.Add(stack);
        }
        Changed(true, true);
        return true;
    }

    /// <summary>Adds an amount of a prefab's item.</summary>
    public bool AddItem(GameObject prefab, int amount)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null)
        {
            return false;
        }
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = amount;
        item.m_durability = item.GetMaxDurability();
        item.m_worldLevel = Game.m_worldLevel;
        return AddItem(item);
    }

    /// <summary>Adds a new item by prefab name (crafting's path); returns the item or null.</summary>
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName, bool pickedUp = false, int worldLevel = 0)
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null)
        {
            return null;
        }
        // crafterID, crafterName and pickedUp are dropped here because this ItemData has no fields
        // for them. The game records the crafter on the new item.
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = stack;
        item.m_quality = quality;
        item.m_variant = variant;
        item.m_worldLevel = worldLevel;
        item.m_durability = item.GetMaxDurability(quality);
        return AddItem(item) ? item : null;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item))
        {
            return false;
        }
        Changed(true, true);
        return true;
    }

    /// <summary>Removes an amount from one stack; the stack goes when it reaches zero.</summary>
    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item))
        {
            return false;
        }
        item.m_stack -= Mathf.Min(amount, item.m_stack);
        if (item.m_stack <= 0)
        {
            m_inventory.Remove(item);
        }
        Changed(true, true);
        return true;
    }

    public bool RemoveOneItem(ItemDrop.ItemData item) => RemoveItem(item, 1);

    /// <summary>Removes an amount of an item by shared name across stacks (smallest stacks first).</summary>
    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (ItemDrop.ItemData item in m_inventory.Where(i => i.m_shared.m_name == name && (itemQuality < 0 || i.m_quality == itemQuality)
                     && (!worldLevelBased || i.m_worldLevel >= Game.m_worldLevel)).OrderBy(i => i.m_stack).ToList())
        {
            if (amount <= 0)
            {
                break;
            }
            int take = Mathf.Min(amount, item.m_stack);
            item.m_stack -= take;
            amount -= take;
            if (item.m_stack <= 0)
            {
                m_inventory.Remove(item);
            }
        }
        Changed(true, true);
    }
}

/// <summary>A crafting recipe: the item made, the station and level needed and the resources used.</summary>
public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];

    public int GetRequiredStationLevel(int quality) => Mathf.Max(1, m_minStationLevel) + Mathf.Max(0, quality - 1);

    /// <summary>
    /// quality is ignored and the crafting station is always returned. For quality above 1 with no
    /// crafting station set, the game returns the recipe's repair station instead.
    /// </summary>
    public CraftingStation GetRequiredStation(int quality) => m_craftingStation;
}

/// <summary>The item and recipe database of the running world.</summary>
public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();

    private readonly Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    private void Awake()
    {
        instance = this;
        UpdateRegisters();
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    /// <summary>Rebuilds the name index from m_items.</summary>
    public void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (GameObject item in m_items)
        {
            if (item != null)
            {
                m_itemByHash[item.name.GetStableHashCode()] = item;
            }
        }
    }

    public GameObject GetItemPrefab(string name) => GetItemPrefab(name.GetStableHashCode());

    public GameObject GetItemPrefab(int hash)
    {
        // On a miss this stub goes on to scan m_items. The game's lookup stops at the index and
        // gives null for a prefab it has not registered.
        if (m_itemByHash.TryGetValue(hash, out GameObject item) && item != null)
        {
            return item;
        }
        // Items added straight to the list since the last index build are found as well.
        foreach (GameObject candidate in m_items)
        {
            if (candidate != null && candidate.name.GetStableHashCode() == hash)
            {
                m_itemByHash[hash] = candidate;
                return candidate;
            }
        }
        return null;
    }
}
