// Stand-in for the game (not available here): building — pieces and their tables, crafting stations and
// extensions, structure health (WearNTear), seats, ward areas, the fermenter, item stands and boats.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>A buildable piece: name, category, station, cost and placement rules.</summary>
public class Piece : StaticTarget
{
    public enum PieceCategory
    {
        Misc = 0,
        Crafting = 1,
        BuildingWorkbench = 2,
        Furniture = 4,
        Max = 8,
        All = 100
    }

    [Flags]
    public enum UsageTagFlags
    {
        None = 0,
        Crafting = 1
    }

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;

        /// <summary>The amount for a quality level (level 1 and below: the base amount).</summary>
        public int GetAmount(int qualityLevel)
        {
            return qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
        }
    }

    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public bool m_enabled = true;
    public PieceCategory m_category;
    public UsageTagFlags m_usage;
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = new Requirement[0];
    public EffectList m_placeEffect = new EffectList();
    public int m_comfort;
    public bool m_canBeRemoved = true;
    public bool m_canRotate = true;
    public bool m_noInWater;
    public bool m_notOnWood;
    public bool m_noClipping;
    public bool m_allowedInDungeons;
    public bool m_repairPiece;

    private ZNetView m_nview;
    private long m_creator;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid())
        {
            m_creator = m_nview.GetZDO().GetLong(ZDOVars.s_creator, 0L);
        }
    }

    /// <summary>The global key that makes this piece free to build.</summary>
    public GlobalKeys FreeBuildKey() => GlobalKeys.NoBuildCost;

    public void SetCreator(long uid)
    {
        m_creator = uid;
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.GetZDO().Set(ZDOVars.s_creator, uid);
        }
    }

    public long GetCreator() => m_creator;

    /// <summary>Drops the recoverable resources at the piece (when it is removed).</summary>
    public void DropResources()
    {
        foreach (Requirement requirement in m_resources)
        {
            if (requirement?.m_resItem == null || !requirement.m_recover || requirement.m_amount <= 0)
            {
                continue;
            }
            ItemDrop.ItemData item = requirement.m_resItem.m_itemData.Clone();
            item.m_dropPrefab = requirement.m_resItem.gameObject;
            ItemDrop.DropItem(item, requirement.m_amount, transform.position + Vector3.up * 0.5f, Quaternion.identity);
        }
    }
}

/// <summary>The pieces a build tool offers, by category, and the selection.</summary>
public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
    public List<Piece> m_enabledPieces = new List<Piece>();
    public List<Piece> m_availablePieces = new List<Piece>();

    private List<List<Piece>> m_availablePiecesByCategory = new List<List<Piece>>();
    private Piece.PieceCategory m_selectedCategory = Piece.PieceCategory.Misc;
    private Piece m_selectedPiece;

    /// <summary>Refreshes the enabled and available lists for a player's knowledge.</summary>
    public void UpdateAvailable(HashSet<string> knownRecipies, Player player, bool hideUnavailable, bool noPlacementCost)
    {
        m_enabledPieces.Clear();
        m_availablePieces.Clear();
        m_availablePiecesByCategory = new List<List<Piece>>();
        for (int i = 0; i < (int)Piece.PieceCategory.Max; i++)
        {
            m_availablePiecesByCategory.Add(new List<Piece>());
        }
        bool allUnlocked = ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.AllPiecesUnlocked);
        foreach (GameObject go in m_pieces)
        {
            Piece piece = go != null ? go.GetComponent<Piece>() : null;
            if (piece == null || !piece.m_enabled)
            {
                continue;
            }
            m_enabledPieces.Add(piece);
            if (!noPlacementCost && !allUnlocked && !knownRecipies.Contains(piece.m_name))
            {
                continue;
            }
            m_availablePieces.Add(piece);
            int category = piece.m_category == Piece.PieceCategory.All ? 0 : (int)piece.m_category;
            if (category >= 0 && category < m_availablePiecesByCategory.Count)
            {
                m_availablePiecesByCategory[category].Add(piece);
            }
        }
    }

    public Piece.PieceCategory GetSelectedCategory() => m_selectedCategory;
    public Piece GetSelectedPiece() => m_selectedPiece;

    /// <summary>Stand-in only: selects an available piece of this table by prefab name (the build menu's click).</summary>
    public bool SelectPiece(string prefabName)
    {
        Piece piece = m_availablePieces.FirstOrDefault(p => p != null && p.gameObject.name == prefabName);
        if (piece == null)
        {
            return false;
        }
        m_selectedCategory = piece.m_category;
        m_selectedPiece = piece;
        return true;
    }
}

/// <summary>A piece that raises a crafting station's level while near it.</summary>
public class StationExtension : MonoBehaviour
{
    private static readonly List<StationExtension> s_extensions = new List<StationExtension>();

    public CraftingStation m_craftingStation;
    public float m_maxStationDistance = 5f;

    private void Awake()
    {
        if (!ZNetView.m_forceDisableInit)
        {
            s_extensions.Add(this);
        }
    }

    private void OnDestroy() => s_extensions.Remove(this);

    public static List<StationExtension> GetAll() => s_extensions;
}

/// <summary>A crafting station: its level (with extensions), its build range and its crafting panel.</summary>
public class CraftingStation : MonoBehaviour, Hoverable, Interactable
{
    private static readonly List<CraftingStation> s_allStations = new List<CraftingStation>();

    public string m_name = "";
    public Sprite m_icon;
    public float m_discoverRange = 4f;
    public float m_rangeBuild = 10f;
    public int m_useAnimation;
    public GameObject m_areaMarker;

    private void Awake()
    {
        if (!ZNetView.m_forceDisableInit)
        {
            s_allStations.Add(this);
        }
    }

    private void OnDestroy() => s_allStations.Remove(this);

    public static List<CraftingStation> GetAllStations() => s_allStations;

    /// <summary>A station of that name whose build range covers the point, or null.</summary>
    public static CraftingStation HaveBuildStationInRange(string name, Vector3 point)
    {
        foreach (CraftingStation station in s_allStations)
        {
            if (station != null && station.m_name == name && Vector3.Distance(station.transform.position, point) < station.GetStationBuildRange())
            {
                return station;
            }
        }
        return null;
    }

    public float GetStationBuildRange() => m_rangeBuild;

    /// <summary>1 plus one for each different extension piece within its reach.</summary>
    public int GetLevel(bool checkExtensions = true)
    {
        HashSet<string> kinds = new HashSet<string>();
        foreach (StationExtension extension in StationExtension.GetAll())
        {
            if (extension != null && extension.m_craftingStation != null && extension.m_craftingStation.m_name == m_name
                && Vector3.Distance(extension.transform.position, transform.position) <= extension.m_maxStationDistance)
            {
                kinds.Add(ZNetScene.PrefabNameOf(extension.gameObject));
            }
        }
        return 1 + kinds.Count;
    }

    public bool InUseDistance(Humanoid human) => human != null && Vector3.Distance(human.transform.position, transform.position) < m_discoverRange;

    public void ShowAreaMarker()
    {
        if (m_areaMarker != null)
        {
            m_areaMarker.SetActive(true);
        }
    }

    public string GetHoverText() => m_name + " ( $msg_stationlevel " + GetLevel() + " )\n[<color=yellow><b>$KEY_Use</b></color>] $piece_use";

    /// <summary>Opens the crafting panel at this station.</summary>
    public bool Interact(Humanoid user, bool repeat, bool alt)
    {
        if (repeat)
        {
            return false;
        }
        // Unlike the game's crafting station, this stub opens the panel without checking for a
        // roof or a nearby fire.
        Player player = user as Player;
        if (player == null || !InUseDistance(user))
        {
            return false;
        }
        player.AddKnownStation(this);
        if (InventoryGui.instance != null)
        {
            InventoryGui.instance.Show(this);
        }
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

/// <summary>A structure's health: hits wear it down, a hammer repairs it, at zero it breaks.</summary>
public class WearNTear : MonoBehaviour, IDestructible
{
    public enum MaterialType
    {
        Wood,
        Iron
    }

    public float m_health = 100f;
    public bool m_noRoofWear = true;
    public bool m_noSupportWear = true;
    public bool m_supports = true;
    public bool m_burnable = true;
    public MaterialType m_materialType = MaterialType.Wood;
    public EffectList m_destroyedEffect = new EffectList();
    public EffectList m_hitEffect = new EffectList();
    public EffectList m_switchEffect = new EffectList();

    /// <summary>Called when the structure is destroyed or removed.</summary>
    public Action m_onDestroyed;

    private ZNetView m_nview;
    private float m_currentHealth = -1f;
    private bool m_destroyed;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_currentHealth = m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) : m_health;
    }

    public float GetHealthPercentage() => m_health > 0f ? Mathf.Clamp01(m_currentHealth / m_health) : 0f;

    private void SaveHealth()
    {
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.GetZDO().Set(ZDOVars.s_health, m_currentHealth);
        }
    }

    /// <summary>
    /// Damage here subtracts the raw total with no damage modifiers, unlike the game's WearNTear,
    /// which applies its resistances before reducing health.
    /// </summary>
    public void Damage(HitData hit)
    {
        if (m_destroyed || hit == null)
        {
            return;
        }
        float total = hit.m_damage.GetTotalDamage();
        if (total <= 0f)
        {
            return;
        }
        m_hitEffect?.Create(hit.m_point, Quaternion.identity, transform);
        m_currentHealth -= total;
        SaveHealth();
        if (m_currentHealth <= 0f)
        {
            Destroy();
        }
    }

    public DestructibleType GetDestructibleType() => DestructibleType.Default;

    /// <summary>Back to full health; false when nothing was missing.</summary>
    public bool Repair()
    {
        if (m_currentHealth >= m_health)
        {
            return false;
        }
        m_currentHealth = m_health;
        SaveHealth();
        return true;
    }

    /// <summary>Broken by damage: the destroyed effect plays and the piece leaves the world.</summary>
    public void Destroy()
    {
        if (m_destroyed)
        {
            return;
        }
        m_destroyed = true;
        m_onDestroyed?.Invoke();
        m_destroyedEffect?.Create(transform.position, transform.rotation, transform);
        if (ZNetScene.instance != null && m_nview != null)
        {
            ZNetScene.instance.Destroy(gameObject);
        }
        else
        {
            UnityEngine.Object.Destroy(gameObject);
        }
    }

    /// <summary>Removed with a build tool: resources come back, then it goes like a destroyed piece.</summary>
    public void Remove()
    {
        if (m_destroyed)
        {
            return;
        }
        GetComponent<Piece>()?.DropResources();
        Destroy();
    }
}

/// <summary>A seat: using it sits the player at its attach point.</summary>
public class Chair : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Chair";
    public float m_useDistance = 2f;
    public Transform m_attachPoint;
    public Vector3 m_detachOffset = new Vector3(0f, 0.5f, 0f);
    public string m_attachAnimation = "attach_chair";
    public bool m_inShip;

    /// <summary>True while a player sits here.</summary>
    public bool IsInUse()
    {
        return m_attachPoint != null && Player.GetAllPlayers().Exists(p => p != null && p.IsAttached() && p.GetAttachPoint() == m_attachPoint);
    }

    public string GetHoverText()
    {
        return InUseDistance(Player.m_localPlayer)
            ? m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_use"
            : m_name + "\n$piece_toofar";
    }

    private bool InUseDistance(Humanoid human)
    {
        return human != null && m_attachPoint != null && Vector3.Distance(human.transform.position, m_attachPoint.position) < m_useDistance;
    }

    public bool Interact(Humanoid human, bool hold, bool alt)
    {
        if (hold)
        {
            return false;
        }
        Player player = human as Player;
        if (player == null || !InUseDistance(player) || player.IsAttached())
        {
            return false;
        }
        player.AttachStart(m_attachPoint, null, false, false, m_inShip, m_attachAnimation, m_detachOffset, null);
        return false;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

/// <summary>A ward: inside its radius only permitted players may build, repair or open things.</summary>
public class PrivateArea : MonoBehaviour
{
    private static readonly List<PrivateArea> s_allAreas = new List<PrivateArea>();

    public float m_radius = 32f;
    public bool m_enabledByDefault = true;

    private void Awake()
    {
        if (!ZNetView.m_forceDisableInit)
        {
            s_allAreas.Add(this);
        }
    }

    private void OnDestroy() => s_allAreas.Remove(this);

    public bool IsEnabled() => m_enabledByDefault;
    public bool IsInside(Vector3 point, float radius) => Vector3.Distance(transform.position, point) < m_radius + radius;

    /// <summary>The ward's builder has access (nobody is added to a ward's permitted list here).</summary>
    public bool HaveLocalAccess()
    {
        Piece piece = GetComponent<Piece>();
        long owner = piece != null ? piece.GetCreator() : 0L;
        return owner == ZNet.GetUID();
    }

    /// <summary>True unless an enabled ward the local player has no access to covers the point.</summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        foreach (PrivateArea area in s_allAreas)
        {
            if (area != null && area.IsEnabled() && area.IsInside(point, radius) && !area.HaveLocalAccess())
            {
                if (flash && Player.m_localPlayer != null)
                {
                    Player.m_localPlayer.Message(MessageHud.MessageType.Center, "$msg_privatezone");
                }
                return false;
            }
        }
        return true;
    }
}

/// <summary>A barrel that turns one input item into output items after its fermentation time.</summary>
public class Fermenter : MonoBehaviour, Hoverable, Interactable
{
    /// <summary>
    /// The game's fermenter also has an Exposed status for a barrel without cover over it, while
    /// this stub never checks cover and so never reports it.
    /// </summary>
    public enum Status
    {
        Empty,
        Fermenting,
        Ready
    }

    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public int m_producedItems = 4;
    }

    public string m_name = "Fermenter";
    public float m_fermentationDuration = 2400f;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public Transform m_outputPoint;
    public EffectList m_addedEffects = new EffectList();
    public EffectList m_tapEffects = new EffectList();

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    /// <summary>The stable hash of the content item's prefab name; 0 when empty.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int GetContent()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetInt(ZDOVars.s_content, 0) : 0;
    }

    /// <summary>World seconds since the content went in; negative when empty.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public double GetFermentationTime()
    {
        if (m_nview == null || !m_nview.IsValid() || ZNet.instance == null)
        {
            return -1d;
        }
        // The start is kept as world-time ticks (100 ns), as precise as the clock itself.
        long start = m_nview.GetZDO().GetLong(ZDOVars.s_startTime, -1L);
        if (start < 0L || GetContent() == 0)
        {
            return -1d;
        }
        return ZNet.instance.GetTimeSeconds() - start / (double)TimeSpan.TicksPerSecond;
    }

    public Status GetStatus()
    {
        if (GetContent() == 0)
        {
            return Status.Empty;
        }
        return GetFermentationTime() > m_fermentationDuration ? Status.Ready : Status.Fermenting;
    }

    private ItemConversion GetConversion(string prefabName)
    {
        return m_conversion.FirstOrDefault(c => c.m_from != null && c.m_from.gameObject.name == prefabName);
    }

    private ItemConversion GetConversion(int contentHash)
    {
        return m_conversion.FirstOrDefault(c => c.m_from != null && c.m_from.gameObject.name.GetStableHashCode() == contentHash);
    }

    public string GetHoverText()
    {
        switch (GetStatus())
        {
            case Status.Ready:
                return m_name + " ( $piece_fermenter_ready )\n[<color=yellow><b>$KEY_Use</b></color>] $piece_fermenter_tap";
            case Status.Fermenting:
                return m_name + " ( $piece_fermenter_fermenting )";
            default:
                return m_name + " ( $piece_container_empty )\n[<color=yellow><b>$KEY_Use</b></color>] $piece_fermenter_add";
        }
    }

    /// <summary>Taps a ready barrel; an empty barrel takes the first convertible item the user carries.</summary>
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || user == null)
        {
            return false;
        }
        Status status = GetStatus();
        if (status == Status.Ready)
        {
            Tap();
            return true;
        }
        if (status == Status.Empty)
        {
            ItemDrop.ItemData item = user.GetInventory().GetAllItems().FirstOrDefault(i => i.m_dropPrefab != null && GetConversion(i.m_dropPrefab.name) != null);
            if (item == null)
            {
                user.Message(MessageHud.MessageType.Center, "$msg_noprocessableitems");
                return false;
            }
            return AddItem(user, item);
        }
        return false;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return item != null && AddItem(user, item);
    }

    private bool AddItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (GetStatus() != Status.Empty || item.m_dropPrefab == null || GetConversion(item.m_dropPrefab.name) == null || !m_nview.IsValid())
        {
            return false;
        }
        user.GetInventory().RemoveOneItem(item);
        m_nview.GetZDO().Set(ZDOVars.s_content, item.m_dropPrefab.name.GetStableHashCode());
        m_nview.GetZDO().Set(ZDOVars.s_startTime, (long)(ZNet.instance.GetTimeSeconds() * TimeSpan.TicksPerSecond));
        m_addedEffects?.Create(transform.position, transform.rotation);
        user.Message(MessageHud.MessageType.Center, "$msg_added " + item.m_shared.m_name);
        return true;
    }

    private void Tap()
    {
        ItemConversion conversion = GetConversion(GetContent());
        m_nview.GetZDO().Set(ZDOVars.s_content, 0);
        m_nview.GetZDO().Set(ZDOVars.s_startTime, -1L);
        m_tapEffects?.Create(transform.position, transform.rotation);
        if (conversion == null || conversion.m_to == null)
        {
            return;
        }
        Vector3 at = m_outputPoint != null ? m_outputPoint.position : transform.position + transform.forward + Vector3.up * 0.5f;
        for (int i = 0; i < conversion.m_producedItems; i++)
        {
            ItemDrop.ItemData item = conversion.m_to.m_itemData.Clone();
            item.m_dropPrefab = conversion.m_to.gameObject;
            item.m_worldLevel = Game.m_worldLevel;
            ItemDrop.DropItem(item, 1, at + Vector3.up * 0.3f * i, Quaternion.identity);
        }
    }
}

/// <summary>A stand that shows one item.</summary>
public class ItemStand : MonoBehaviour, Hoverable, Interactable
{
    public enum Orientation
    {
        Horisontal,
        Vertical
    }

    [Serializable]
    public class OrientationSettings
    {
        public Vector3 m_position;
        public Vector3 m_rotation;
        public Vector3 m_scale = Vector3.one;
        public Orientation m_orientations;
    }

    public string m_name = "Item stand";
    public Transform m_attachOther;
    public Orientation m_orientation;

    private ZNetView m_nview;
    private GameObject m_visualItem;
    private string m_visualName = "";
    private int m_visualVariant;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_attachOther == null)
        {
            m_attachOther = transform;
        }
    }

    private void Update()
    {
        if (m_nview == null || !m_nview.IsValid())
        {
            return;
        }
        string item = m_nview.GetZDO().GetString(ZDOVars.s_item, "");
        int variant = m_nview.GetZDO().GetInt(ZDOVars.s_variant, 0);
        if (item != m_visualName || variant != m_visualVariant)
        {
            SetVisualItem(item, variant);
        }
    }

    public bool HaveAttachment() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetString(ZDOVars.s_item, "").Length > 0;

    // Shows the item's "attach" model (or the whole prefab) on the stand, placed by the item's
    // stand offsets for this orientation.
    private void SetVisualItem(string itemName, int variant)
    {
        if (m_visualItem != null)
        {
            Destroy(m_visualItem);
            m_visualItem = null;
        }
        m_visualName = itemName;
        m_visualVariant = variant;
        if (itemName.Length == 0 || ObjectDB.instance == null)
        {
            return;
        }
        GameObject prefab = ObjectDB.instance.GetItemPrefab(itemName);
        if (prefab == null)
        {
            return;
        }
        Transform attach = prefab.transform.Find("attach");
        GameObject source = attach != null ? attach.gameObject : prefab;
        m_visualItem = Instantiate(source, m_attachOther, false);
        foreach (Rigidbody body in m_visualItem.GetComponentsInChildren<Rigidbody>(true))
        {
            Destroy(body);
        }
        foreach (Collider collider in m_visualItem.GetComponentsInChildren<Collider>(true))
        {
            collider.enabled = false;
        }
        ItemDrop drop = prefab.GetComponent<ItemDrop>();
        OrientationSettings offset = drop != null ? drop.m_itemData.m_shared.m_itemStandOffsets.FirstOrDefault(o => o.m_orientations == m_orientation) : null;
        if (offset != null)
        {
            m_visualItem.transform.localPosition = offset.m_position;
            m_visualItem.transform.localRotation = Quaternion.Euler(offset.m_rotation);
            m_visualItem.transform.localScale = offset.m_scale;
        }
    }

    public string GetHoverText()
    {
        return HaveAttachment()
            ? m_name + " ( " + m_visualName + " )\n[<color=yellow><b>$KEY_Use</b></color>] $piece_itemstand_take"
            : m_name + " ( $piece_itemstand_empty )";
    }

    /// <summary>Takes the shown item back.</summary>
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !HaveAttachment() || ObjectDB.instance == null)
        {
            return false;
        }
        string itemName = m_nview.GetZDO().GetString(ZDOVars.s_item, "");
        GameObject prefab = ObjectDB.instance.GetItemPrefab(itemName);
        ItemDrop.ItemData item = user.GetInventory().AddItem(itemName, 1, 1, m_nview.GetZDO().GetInt(ZDOVars.s_variant, 0), 0L, "");
        if (prefab == null || item == null)
        {
            return false;
        }
        m_nview.GetZDO().Set(ZDOVars.s_item, "");
        m_nview.GetZDO().Set(ZDOVars.s_variant, 0);
        return true;
    }

    /// <summary>Puts a carried item on the empty stand.</summary>
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        // Any item with a drop prefab is accepted here, whereas the game's item stand only takes
        // the item types it supports.
        if (item == null || HaveAttachment() || item.m_dropPrefab == null
            || m_nview == null || !m_nview.IsValid())
        {
            return false;
        }
        if (item.m_equipped)
        {
            user.UnequipItem(item);
        }
        user.GetInventory().RemoveOneItem(item);
        m_nview.GetZDO().Set(ZDOVars.s_item, item.m_dropPrefab.name);
        m_nview.GetZDO().Set(ZDOVars.s_variant, item.m_variant);
        return true;
    }
}

/// <summary>An area effect (fire, heat, a ward's base) defined by the trigger collider beside it.</summary>
public class EffectArea : MonoBehaviour
{
    [Flags]
    public enum Type
    {
        None = 0,
        Heat = 1,
        Fire = 2,
        Burning = 8
    }

    private static readonly List<EffectArea> s_allAreas = new List<EffectArea>();

    public Type m_type = Type.None;

    private Collider m_collider;

    private void Awake()
    {
        m_collider = GetComponent<Collider>();
        if (!ZNetView.m_forceDisableInit)
        {
            s_allAreas.Add(this);
        }
    }

    private void OnDestroy() => s_allAreas.Remove(this);

    /// <summary>An active area of the type whose trigger reaches within the radius of the point, or null.</summary>
    public static EffectArea IsPointInsideArea(Vector3 p, Type type, float radius = 0f)
    {
        foreach (EffectArea area in s_allAreas)
        {
            if (area == null || !area.isActiveAndEnabled || (area.m_type & type) == 0 || area.m_collider == null || !area.m_collider.enabled)
            {
                continue;
            }
            Vector3 closest = area.m_collider.ClosestPoint(p);
            if (Vector3.Distance(closest, p) <= radius)
            {
                return area;
            }
        }
        return null;
    }
}

/// <summary>Something that can be picked (a flower, a berry bush).</summary>
public class Pickable : MonoBehaviour, Hoverable, Interactable
{
    public string m_overrideName = "";
    public bool m_hideWhenPicked = true;

    private bool m_picked;

    public string GetHoverText() => m_picked ? "" : m_overrideName + "\n[<color=yellow><b>$KEY_Use</b></color>] $inventory_pickup";

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (m_picked || hold || user == null)
        {
            return false;
        }
        // Picking only sets a local flag and may hide the object here; no item is handed to the
        // user and nothing respawns, unlike the game's Pickable, which drops its item.
        m_picked = true;
        if (m_hideWhenPicked)
        {
            gameObject.SetActive(false);
        }
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

/// <summary>Shared health handling for world objects that break when their health runs out.</summary>
public abstract class WorldDestructible : MonoBehaviour, IDestructible
{
    public float m_health = 50f;
    public int m_minToolTier;
    public HitData.DamageModifiers m_damages;
    public EffectList m_destroyedEffect = new EffectList();
    public EffectList m_hitEffect = new EffectList();

    private float m_currentHealth = -1f;

    public abstract DestructibleType GetDestructibleType();

    public virtual void Damage(HitData hit)
    {
        if (hit == null || hit.m_toolTier < m_minToolTier && GetDestructibleType() != DestructibleType.Default)
        {
            return;
        }
        if (m_currentHealth < 0f)
        {
            m_currentHealth = m_health;
        }
        float total = hit.m_damage.GetTotalDamage();
        if (total <= 0f)
        {
            return;
        }
        m_hitEffect?.Create(hit.m_point, Quaternion.identity);
        m_currentHealth -= total;
        if (m_currentHealth <= 0f)
        {
            m_destroyedEffect?.Create(transform.position, transform.rotation);
            if (ZNetScene.instance != null && GetComponent<ZNetView>() != null)
            {
                ZNetScene.instance.Destroy(gameObject);
            }
            else
            {
                Destroy(gameObject);
            }
        }
    }
}

/// <summary>A breakable world object (bushes, stumps, crates).</summary>
public class Destructible : WorldDestructible
{
    public DestructibleType m_destructibleType = DestructibleType.Default;

    public override DestructibleType GetDestructibleType() => m_destructibleType;
}

/// <summary>A standing tree.</summary>
public class TreeBase : WorldDestructible
{
    public override DestructibleType GetDestructibleType() => DestructibleType.Tree;
}

/// <summary>A felled log.</summary>
public class TreeLog : WorldDestructible
{
    public override DestructibleType GetDestructibleType() => DestructibleType.Tree;
}

/// <summary>A mineable rock.</summary>
public class MineRock : WorldDestructible
{
    public override DestructibleType GetDestructibleType() => DestructibleType.Default;
}

/// <summary>A large mineable rock made of parts.</summary>
public class MineRock5 : WorldDestructible
{
    public override DestructibleType GetDestructibleType() => DestructibleType.Default;
}

/// <summary>A cart.</summary>
public class Vagon : MonoBehaviour
{
    public GameObject m_deepSnowWalkObj;
}

/// <summary>A boat: its water impact effect.</summary>
public class Ship : MonoBehaviour
{
    public EffectList m_waterImpactEffect = new EffectList();
}

/// <summary>A boat's cosmetic effect roots (wake, sounds, splashes).</summary>
public class ShipEffects : MonoBehaviour
{
    public GameObject m_speedWakeRoot;
    public GameObject m_wakeSoundRoot;
    public GameObject m_inWaterSoundRoot;
    public GameObject m_splashEffects;
}
