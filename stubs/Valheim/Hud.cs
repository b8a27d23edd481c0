// Stand-in for the game (not available here): the screens — the HUD (hover text, build info, piece health),
// the crafting panel, the game camera and the keyboard settings tab.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>The in-game HUD: crosshair hover text, the build panel and the aimed piece's health bar.</summary>
public class Hud : MonoBehaviour
{
    public static Hud instance;

    public TMP_Text m_hoverName;
    public GameObject m_buildHud;
    public TMP_Text m_buildSelection;
    public TMP_Text m_pieceDescription;
    public GameObject[] m_requirementItems = new GameObject[0];
    public RectTransform m_pieceHealthRoot;
    public GameObject m_pieceSelectionWindow;

    private GuiBar m_pieceHealthBar;
    private GameObject m_actionBarRoot;
    private Piece m_lastPieceInfo;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    /// <summary>Stand-in only: the widgets the game's HUD prefab carries, set by the world builder.</summary>
    public void SetWidgets(GuiBar pieceHealthBar, GameObject actionBarRoot)
    {
        m_pieceHealthBar = pieceHealthBar;
        m_actionBarRoot = actionBarRoot;
    }

    public static bool IsPieceSelectionVisible() => instance != null && instance.m_pieceSelectionWindow != null && instance.m_pieceSelectionWindow.activeSelf;

    private void Update()
    {
        Player player = Player.m_localPlayer;
        if (player == null)
        {
            return;
        }
        // The bow-draw argument is always 0 here, and UpdateCrosshair never reads it. In the game,
        // that value drives the crosshair's bow-draw indicator.
        UpdateCrosshair(player, 0f);
        UpdateBuild(player, false);
    }

    /// <summary>Hover text of what the player looks at, and the health bar of the aimed piece in build mode.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateCrosshair(Player player, float bowDrawPercentage)
    {
        GameObject hover = player.GetHoverObject();
        Hoverable hoverable = hover != null ? hover.GetComponentInParent<Hoverable>() : null;
        if (m_hoverName != null)
        {
            string text = hoverable != null ? hoverable.GetHoverText() : "";
            m_hoverName.text = Localization.instance != null ? Localization.instance.Localize(text) : text;
        }
        if (m_pieceHealthRoot == null)
        {
            return;
        }
        Piece piece = player.GetHoveringPiece();
        WearNTear wear = piece != null ? piece.GetComponent<WearNTear>() : null;
        if (wear != null)
        {
            m_pieceHealthRoot.gameObject.SetActive(true);
            m_pieceHealthBar?.SetValue(wear.GetHealthPercentage());
        }
        else
        {
            m_pieceHealthRoot.gameObject.SetActive(false);
        }
    }

    /// <summary>Shows the selected piece's info while in build mode.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateBuild(Player player, bool forceUpdateAllBuildStatuses)
    {
        bool building = player.InPlaceMode();
        if (m_buildHud != null)
        {
            m_buildHud.SetActive(building);
        }
        if (!building)
        {
            m_lastPieceInfo = null;
            return;
        }
        Piece selected = player.GetBuildTool()?.GetSelectedPiece();
        // The force flag only re-stores the selected piece in this stub. Nothing else depends on
        // it, and SetupPieceInfo runs every frame either way.
        if (selected != m_lastPieceInfo || forceUpdateAllBuildStatuses)
        {
            m_lastPieceInfo = selected;
        }
        SetupPieceInfo(selected);
    }

    /// <summary>Fills the build panel: name, description and one tile per requirement (have/need).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetupPieceInfo(Piece piece)
    {
        Localization loc = Localization.instance;
        if (piece == null)
        {
            if (m_buildSelection != null) m_buildSelection.text = "";
            if (m_pieceDescription != null) m_pieceDescription.text = "";
            foreach (GameObject tile in m_requirementItems)
            {
                tile?.SetActive(false);
            }
            return;
        }
        if (m_buildSelection != null) m_buildSelection.text = loc.Localize(piece.m_name);
        if (m_pieceDescription != null) m_pieceDescription.text = loc.Localize(piece.m_description);
        Player player = Player.m_localPlayer;
        for (int i = 0; i < m_requirementItems.Length; i++)
        {
            GameObject tile = m_requirementItems[i];
            if (tile == null)
            {
                continue;
            }
            if (i < piece.m_resources.Length && piece.m_resources[i]?.m_resItem != null)
            {
                tile.SetActive(true);
                InventoryGui.SetupRequirement(tile.transform, piece.m_resources[i], player, false, 0, 1);
            }
            else
            {
                tile.SetActive(false);
            }
        }
    }
}

/// <summary>The inventory and crafting panel at a station.</summary>
public class InventoryGui : MonoBehaviour
{
    /// <summary>A recipe row of the crafting list.</summary>
    public struct RecipeDataPair
    {
        public RecipeDataPair(Recipe recipe, ItemDrop.ItemData data, bool canCraft)
        {
            Recipe = recipe;
            ItemData = data;
            CanCraft = canCraft;
        }

        public Recipe Recipe { get; }
        public ItemDrop.ItemData ItemData { get; }
        public bool CanCraft { get; }
    }

    public static InventoryGui instance;

    public GameObject[] m_recipeRequirementList = new GameObject[0];
    public float m_craftDuration = 1.5f;
    public int m_multiCraftAmount = 2;

    private bool m_visible;
    private RecipeDataPair m_selectedRecipe;
    private int m_selectedVariant;
    private bool m_multiCrafting;
    private Recipe m_craftRecipe;
    private int m_craftVariant;
    private float m_craftTimer = -1f;
    private readonly List<RecipeDataPair> m_availableRecipes = new List<RecipeDataPair>();

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public static bool IsVisible() => instance != null && instance.m_visible;

    public void SetSelectedVariant(int variant) => m_selectedVariant = variant;

    /// <summary>Opens the panel; at a station it lists that station's recipes.</summary>
    public void Show(CraftingStation station)
    {
        Player player = Player.m_localPlayer;
        if (player == null)
        {
            return;
        }
        player.SetCraftingStation(station);
        m_visible = true;
        UpdateRecipeList(player);
        if (m_availableRecipes.Count > 0)
        {
            SetRecipe(0, false);
        }
    }

    public void Hide()
    {
        m_visible = false;
        m_craftRecipe = null;
        Player.m_localPlayer?.SetCraftingStation(null);
    }

    // The recipes made at the current station (or by hand without one) that the player knows.
    private void UpdateRecipeList(Player player)
    {
        m_availableRecipes.Clear();
        if (ObjectDB.instance == null)
        {
            return;
        }
        CraftingStation station = player.GetCurrentCraftingStation();
        bool allKnown = player.NoCostCheat() || (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.AllRecipesUnlocked));
        foreach (Recipe recipe in ObjectDB.instance.m_recipes)
        {
            if (recipe == null || !recipe.m_enabled || recipe.m_item == null)
            {
                continue;
            }
            bool stationMatches = recipe.m_craftingStation == null ? station == null
                : station != null && station.m_name == recipe.m_craftingStation.m_name;
            if (!stationMatches || (!allKnown && !player.IsRecipeKnown(recipe.m_item.m_itemData.m_shared.m_name)))
            {
                continue;
            }
            m_availableRecipes.Add(new RecipeDataPair(recipe, null, player.HaveRequirements(recipe, false, 1, 1)));
        }
    }

    /// <summary>Stand-in only: the list index of the recipe that makes the named item prefab, or -1.</summary>
    public int IndexOfRecipe(string itemPrefabName)
    {
        return m_availableRecipes.FindIndex(p => p.Recipe.m_item != null && p.Recipe.m_item.gameObject.name == itemPrefabName);
    }

    /// <summary>Selects a recipe row; another recipe starts at style variant 0, the same one keeps its variant; the requirement slots are rebuilt.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetRecipe(int index, bool center)
    {
        RecipeDataPair selected = index >= 0 && index < m_availableRecipes.Count ? m_availableRecipes[index] : default;
        if (selected.Recipe != m_selectedRecipe.Recipe || selected.ItemData != m_selectedRecipe.ItemData)
        {
            m_selectedVariant = 0;
        }
        m_selectedRecipe = selected;
        Player player = Player.m_localPlayer;
        if (player != null)
        {
            SetupRequirementList(1, player, false, 0);
        }
    }

    /// <summary>Fills the requirement slots of the selected recipe.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetupRequirementList(int qualityLevel, Player player, bool hold, int tabIndex)
    {
        Recipe recipe = m_selectedRecipe.Recipe;
        int amount = m_multiCrafting ? m_multiCraftAmount : 1;
        for (int i = 0; i < m_recipeRequirementList.Length; i++)
        {
            GameObject row = m_recipeRequirementList[i];
            if (row == null)
            {
                continue;
            }
            Piece.Requirement requirement = recipe != null && i < recipe.m_resources.Length ? recipe.m_resources[i] : null;
            if (requirement?.m_resItem != null)
            {
                SetupRequirement(row.transform, requirement, player, true, qualityLevel, amount);
            }
            else
            {
                ClearRequirement(row.transform);
            }
        }
    }

    /// <summary>One requirement slot: icon, name, "have/need" (red when short) and a tooltip.</summary>
    public static bool SetupRequirement(Transform elementRoot, Piece.Requirement req, Player player, bool craft, int quality, int craftMultiplier = 1)
    {
        Image icon = elementRoot.Find("res_icon")?.GetComponent<Image>();
        TMP_Text name = elementRoot.Find("res_name")?.GetComponent<TMP_Text>();
        TMP_Text amountText = elementRoot.Find("res_amount")?.GetComponent<TMP_Text>();
        UITooltip tooltip = elementRoot.GetComponent<UITooltip>();
        Localization loc = Localization.instance;
        string itemName = req.m_resItem.m_itemData.m_shared.m_name;
        if (icon != null)
        {
            icon.gameObject.SetActive(true);
            icon.sprite = req.m_resItem.m_itemData.GetIcon();
            icon.color = Color.white;
        }
        if (name != null)
        {
            name.gameObject.SetActive(true);
            name.text = loc.Localize(itemName);
        }
        if (tooltip != null)
        {
            tooltip.m_text = loc.Localize(itemName);
        }
        int need = (craft ? req.GetAmount(quality) : req.m_amount) * craftMultiplier;
        int have = player != null ? player.GetInventory().CountItems(itemName) : 0;
        if (amountText != null)
        {
            amountText.gameObject.SetActive(true);
            amountText.text = have + "/" + need;
            amountText.color = have < need ? Color.red : Color.white;
        }
        // This stub always returns true and always shows the slot. A need of 0 shows as "have/0".
        // In the game, a needed amount of zero or less hides the slot and returns false.
        return true;
    }

    private static void ClearRequirement(Transform elementRoot)
    {
        elementRoot.Find("res_icon")?.gameObject.SetActive(false);
        elementRoot.Find("res_name")?.gameObject.SetActive(false);
        elementRoot.Find("res_amount")?.gameObject.SetActive(false);
        UITooltip tooltip = elementRoot.GetComponent<UITooltip>();
        if (tooltip != null)
        {
            tooltip.m_text = "";
        }
    }

    /// <summary>The craft button: the selected recipe is crafted when the craft time has passed.</summary>
    public void OnCraftPressed()
    {
        if (m_selectedRecipe.Recipe == null || m_craftRecipe != null)
        {
            return;
        }
        m_craftRecipe = m_selectedRecipe.Recipe;
        m_craftVariant = m_selectedVariant;
        m_craftTimer = 0f;
    }

    private void Update()
    {
        if (m_craftRecipe == null)
        {
            return;
        }
        m_craftTimer += Time.deltaTime;
        if (m_craftTimer < m_craftDuration)
        {
            return;
        }
        Player player = Player.m_localPlayer;
        if (player != null)
        {
            DoCrafting(player);
        }
        m_craftRecipe = null;
        if (player != null && m_visible)
        {
            UpdateRecipeList(player);
            SetupRequirementList(1, player, false, 0);
        }
    }

    /// <summary>Crafts the recipe being crafted: checks the requirements, adds the item, takes the resources.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DoCrafting(Player player)
    {
        Recipe recipe = m_craftRecipe;
        if (recipe == null || recipe.m_item == null)
        {
            return;
        }
        int amount = m_multiCrafting ? m_multiCraftAmount : 1;
        if (!player.HaveRequirements(recipe, false, 1, amount))
        {
            player.Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
            return;
        }
        ItemDrop.ItemData template = recipe.m_item.m_itemData;
        if (!player.GetInventory().CanAddItem(recipe.m_item.gameObject, recipe.m_amount * amount))
        {
            player.Message(MessageHud.MessageType.Center, "$msg_inventoryfull");
            return;
        }
        int variant = template.m_shared.m_variants > 0 ? Mathf.Clamp(m_craftVariant, 0, template.m_shared.m_variants - 1) : 0;
        for (int i = 0; i < amount; i++)
        {
            player.GetInventory().AddItem(recipe.m_item.gameObject.name, recipe.m_amount, 1, variant, player.GetPlayerID(), player.GetPlayerName(), false, Game.m_worldLevel);
        }
        bool free = player.NoCostCheat() || (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoCraftCost));
        if (!free)
        {
            player.ConsumeResources(recipe.m_resources, 1, -1, amount);
        }
        player.Message(MessageHud.MessageType.TopLeft, "$msg_added " + template.m_shared.m_name, recipe.m_amount * amount, template.GetIcon());
    }
}

/// <summary>The third-person camera behind the local player's eye, kept out of walls by a block mask.</summary>
public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;

    public float m_minDistance = 1f;
    public float m_maxDistance = 6f;
    public float m_maxDistanceBoat = 6f;
    public float m_zoomSens = 10f;
    public bool m_smoothYTilt;
    public float m_tiltSmoothnessShipMin = 0.1f;
    public float m_tiltSmoothnessShipMax = 0.5f;
    public int m_blockCameraMask;
    public Vector3 m_offset = new Vector3(0f, 0.3f, 0f);

    private float m_distance = 4f;
    private Vector3 m_smoothedCameraUp = Vector3.up;
    private Vector3 m_smoothedCameraUpVel = Vector3.zero;
    private float m_shake;

    private void Awake()
    {
        instance = this;
        if (m_blockCameraMask == 0)
        {
            m_blockCameraMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
        }
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    /// <summary>Nothing turns on the free-fly camera here.</summary>
    public static bool InFreeFly() => false;

    public void AddShake(Vector3 point, float range, float strength)
    {
        float distance = Vector3.Distance(point, transform.position);
        if (distance < range)
        {
            m_shake = Mathf.Max(m_shake, strength * (1f - distance / range));
        }
    }

    private void LateUpdate()
    {
        GetCameraPosition(Time.deltaTime, out Vector3 pos, out Quaternion rot);
        transform.position = pos;
        transform.rotation = rot;
        m_shake = Mathf.Max(0f, m_shake - Time.deltaTime);
    }

    /// <summary>Where the camera goes: behind the player's eye along the look direction, zoomed by the wheel.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void GetCameraPosition(float dt, out Vector3 pos, out Quaternion rot)
    {
        Player player = Player.m_localPlayer;
        if (player == null)
        {
            pos = transform.position;
            rot = transform.rotation;
            return;
        }
        m_distance = Mathf.Clamp(m_distance - ZInput.GetMouseScrollWheel() * m_zoomSens * 0.1f, m_minDistance, m_maxDistance);
        // On a ship the camera's up follows the seat's tilt (smoothed); elsewhere it is world up.
        Vector3 targetUp = Vector3.up;
        if (m_smoothYTilt && player.IsAttachedToShip() && player.GetAttachPoint() != null)
        {
            targetUp = player.GetAttachPoint().up;
        }
        float zoom = Mathf.Clamp01((m_distance - m_minDistance) / Mathf.Max(0.01f, m_maxDistanceBoat - m_minDistance));
        float smoothTime = Mathf.Lerp(m_tiltSmoothnessShipMin, m_tiltSmoothnessShipMax, zoom * zoom);
        m_smoothedCameraUp = Vector3.SmoothDamp(m_smoothedCameraUp, targetUp, ref m_smoothedCameraUpVel, smoothTime, 99f, dt);
        Vector3 eye = player.GetEyePoint();
        Vector3 look = player.m_eye != null ? player.m_eye.forward : player.GetLookDir();
        rot = Quaternion.LookRotation(look, m_smoothedCameraUp);
        Vector3 back = rot * Vector3.back;
        float distance = m_distance;
        if (Physics.Raycast(eye, back, out RaycastHit hit, m_distance + 0.3f, m_blockCameraMask, QueryTriggerInteraction.Ignore))
        {
            distance = Mathf.Max(0f, hit.distance - 0.3f);
        }
        pos = eye + back * distance + rot * m_offset;
    }
}

/// <summary>The settings window (open while an instance exists).</summary>
public class Settings : MonoBehaviour
{
    public static Settings instance;

    public Valheim.SettingsGui.KeyboardMouseSettings m_keyboardMouseSettings;
    public Button m_backButton;
    public Button m_okButton;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    /// <summary>Opens the controls tab.</summary>
    public void OpenControlsTab()
    {
        if (m_keyboardMouseSettings != null)
        {
            m_keyboardMouseSettings.gameObject.SetActive(true);
            m_keyboardMouseSettings.OnTabOpen(m_backButton, m_okButton);
        }
    }

    /// <summary>Closes the window, saving the input bindings.</summary>
    public void Close()
    {
        ZInput.instance?.Save();
        Destroy(gameObject);
    }
}

/// <summary>One row of the keyboard settings: the button it binds and its UI row.</summary>
[Serializable]
public class KeySetting
{
    public string m_keyName = "";
    public RectTransform m_keyTransform;
    public KeyCode[] m_blockedButtons = new KeyCode[0];
}

namespace Valheim.SettingsGui
{
    /// <summary>The keyboard and mouse tab: one row per rebindable button; clicking a row captures the next key.</summary>
    public class KeyboardMouseSettings : MonoBehaviour
    {
        private List<KeySetting> m_keys = new List<KeySetting>();
        private int m_keyRows;
        private KeySetting m_rebinding;

        /// <summary>Stand-in only: the rows the tab prefab carries (the first column holds keyRows rows).</summary>
        public void SetRows(List<KeySetting> keys, int keyRows)
        {
            m_keys = keys;
            m_keyRows = keyRows;
        }

        public List<KeySetting> GetKeys() => m_keys;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnTabOpen(Button backButton, Button okButton)
        {
            UpdateBindings();
            EnableKeys(true);
        }

        /// <summary>Enables or disables the row buttons (off while a bind dialog is open).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void EnableKeys(bool enable)
        {
            foreach (KeySetting key in m_keys)
            {
                Button button = key.m_keyTransform != null ? key.m_keyTransform.GetComponentInChildren<Button>(true) : null;
                if (button != null)
                {
                    button.interactable = enable;
                }
            }
        }

        /// <summary>Writes each row's current key onto its button.</summary>
        private void UpdateBindings()
        {
            foreach (KeySetting key in m_keys)
            {
                Button button = key.m_keyTransform != null ? key.m_keyTransform.GetComponentInChildren<Button>(true) : null;
                TMP_Text text = button != null ? button.GetComponentInChildren<TMP_Text>(true) : null;
                string path = ZInput.instance?.GetButtonDef(key.m_keyName)?.GetActionPath(true) ?? "";
                if (text != null)
                {
                    text.text = path.Length > 0 ? path.Substring(path.LastIndexOf('/') + 1) : "";
                }
            }
        }

        /// <summary>Puts every button back to its default key and saves that.</summary>
        public void ResetBindings()
        {
            if (ZInput.instance == null || ZInput.s_IsRebindActive)
            {
                return;
            }
            ZInput.instance.ResetKBMButtons();
            ZInput.instance.Save();
            UpdateBindings();
        }

        internal void OpenBindDialogFor(KeySetting key) => OpenBindDialog(key);

        /// <summary>Starts capturing the next key for a row.</summary>
        private void OpenBindDialog(KeySetting key)
        {
            if (ZInput.s_IsRebindActive || ZInput.instance?.GetButtonDef(key.m_keyName) == null)
            {
                return;
            }
            m_rebinding = key;
            ZInput.s_IsRebindActive = true;
            EnableKeys(false);
        }

        private void Update()
        {
            if (m_rebinding == null)
            {
                return;
            }
            foreach (KeyCode code in Enum.GetValues(typeof(KeyCode)))
            {
                if (code == KeyCode.None || !Input.GetKeyDown(code))
                {
                    continue;
                }
                if (!m_rebinding.m_blockedButtons.Contains(code))
                {
                    string path = ZInput.KeyCodeToPath(code, false);
                    ZInput.instance?.GetButtonDef(m_rebinding.m_keyName)?.Rebind(path);
                    PlatformPrefs.SetString("kbmBinding_" + m_rebinding.m_keyName, path);
                }
                m_rebinding = null;
                ZInput.s_IsRebindActive = false;
                EnableKeys(true);
                UpdateBindings();
                return;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnDestroy()
        {
            if (m_rebinding != null)
            {
                ZInput.s_IsRebindActive = false;
                m_rebinding = null;
            }
        }
    }
}
