// Stand-in for the game (not available here): the screens the stand-in world builder makes — the HUD (hover text,
// build panel with requirement tiles, piece health bar, action bar), the crafting panel's requirement rows, and the
// settings window with its keyboard tab.
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Valheim.SettingsGui;

/// <summary>Stand-in only: builds the game's screens for GameWorld.</summary>
public static class GameWorldScreens
{
    private static RectTransform Ui(Transform parent, string name, Vector2 size, Vector2 anchoredPosition)
    {
        GameObject go = new GameObject(name, typeof(RectTransform));
        go.layer = LayerMask.NameToLayer("UI");
        RectTransform rect = (RectTransform)go.transform;
        rect.SetParent(parent, false);
        rect.sizeDelta = size;
        rect.anchoredPosition = anchoredPosition;
        return rect;
    }

    private static TMP_Text Text(Transform parent, string name, string text, Vector2 size, Vector2 position)
    {
        TextMeshProUGUI label = Ui(parent, name, size, position).gameObject.AddComponent<TextMeshProUGUI>();
        label.text = text;
        return label;
    }

    /// <summary>A requirement tile: icon, name and amount with a tooltip, as the game's HUD and crafting panel use.</summary>
    private static GameObject RequirementTile(Transform parent, string name, Vector2 position)
    {
        RectTransform tile = Ui(parent, name, new Vector2(64f, 64f), position);
        tile.gameObject.AddComponent<UITooltip>();
        Ui(tile, "res_bkg", new Vector2(64f, 64f), Vector2.zero).gameObject.AddComponent<Image>();
        Ui(tile, "res_icon", new Vector2(48f, 48f), new Vector2(0f, 6f)).gameObject.AddComponent<Image>();
        Text(tile, "res_name", "", new Vector2(64f, 16f), new Vector2(0f, -24f));
        Text(tile, "res_amount", "", new Vector2(64f, 16f), new Vector2(0f, -8f));
        return tile.gameObject;
    }

    private static GuiBar Bar(Transform parent, string name, Vector2 size, Vector2 position, out RectTransform root)
    {
        root = Ui(parent, name, size, position);
        RectTransform bar = Ui(root, "bar", size, Vector2.zero);
        bar.gameObject.AddComponent<Image>();
        GuiBar guiBar = root.gameObject.AddComponent<GuiBar>();
        guiBar.m_bar = bar;
        return guiBar;
    }

    /// <summary>The HUD canvas.</summary>
    public static Hud BuildHud(GameObject root)
    {
        GameObject canvasObject = new GameObject("hudroot", typeof(RectTransform));
        canvasObject.transform.SetParent(root.transform, false);
        canvasObject.AddComponent<Canvas>();
        RectTransform canvas = (RectTransform)canvasObject.transform;
        canvas.sizeDelta = new Vector2(1920f, 1080f);

        Hud hud = canvasObject.AddComponent<Hud>();
        hud.m_hoverName = Text(canvas, "HoverName", "", new Vector2(600f, 60f), new Vector2(0f, -60f));

        RectTransform buildHud = Ui(canvas, "BuildHud", new Vector2(1920f, 1080f), Vector2.zero);
        hud.m_buildHud = buildHud.gameObject;
        RectTransform info = Ui(buildHud, "SelectedInfo", new Vector2(400f, 200f), new Vector2(0f, -400f));
        hud.m_buildSelection = Text(info, "selected_piece", "", new Vector2(380f, 30f), new Vector2(0f, 80f));
        hud.m_pieceDescription = Text(info, "piece_description", "", new Vector2(380f, 60f), new Vector2(0f, 40f));
        RectTransform requirements = Ui(info, "requirements", new Vector2(400f, 64f), new Vector2(0f, -30f));
        hud.m_requirementItems = Enumerable.Range(0, 6)
            .Select(i => RequirementTile(requirements, "res" + i, new Vector2(-165f + i * 66f, 0f))).ToArray();
        Ui(info, "build_menu_help", new Vector2(400f, 30f), new Vector2(0f, 110f));
        buildHud.gameObject.SetActive(false);

        RectTransform selection = Ui(canvas, "PieceSelection", new Vector2(800f, 500f), Vector2.zero);
        selection.gameObject.SetActive(false);
        hud.m_pieceSelectionWindow = selection.gameObject;

        GuiBar health = Bar(canvas, "PieceHealthRoot", new Vector2(200f, 12f), new Vector2(0f, -100f), out RectTransform healthRoot);
        hud.m_pieceHealthRoot = healthRoot;
        healthRoot.gameObject.SetActive(false);

        GuiBar action = Bar(canvas, "ActionBar", new Vector2(300f, 20f), new Vector2(0f, -200f), out RectTransform actionRoot);
        Text(actionRoot, "Text", "", new Vector2(300f, 20f), Vector2.zero);
        actionRoot.gameObject.SetActive(false);
        hud.SetWidgets(health, actionRoot.gameObject);
        return hud;
    }

    /// <summary>The crafting panel with its requirement rows.</summary>
    public static InventoryGui BuildInventoryGui(GameObject root)
    {
        GameObject canvasObject = new GameObject("InventoryGui", typeof(RectTransform));
        canvasObject.transform.SetParent(root.transform, false);
        RectTransform canvas = (RectTransform)canvasObject.transform;
        canvas.sizeDelta = new Vector2(1920f, 1080f);
        InventoryGui gui = canvasObject.AddComponent<InventoryGui>();
        RectTransform crafting = Ui(canvas, "Crafting", new Vector2(600f, 400f), Vector2.zero);
        RectTransform requirements = Ui(crafting, "Requirements", new Vector2(400f, 64f), new Vector2(0f, -120f));
        gui.m_recipeRequirementList = Enumerable.Range(0, 4)
            .Select(i => RequirementTile(requirements, "res" + i, new Vector2(-99f + i * 66f, 0f))).ToArray();
        return gui;
    }

    /// <summary>Opens the settings window on its keyboard tab (one row per rebindable button, two columns).</summary>
    public static Settings OpenSettings()
    {
        if (Settings.instance != null)
        {
            Settings.instance.OpenControlsTab();
            return Settings.instance;
        }
        Transform parent = GameWorld.Root != null ? GameWorld.Root.transform : null;
        GameObject windowObject = new GameObject("Settings", typeof(RectTransform));
        windowObject.transform.SetParent(parent, false);
        RectTransform window = (RectTransform)windowObject.transform;
        window.sizeDelta = new Vector2(1200f, 900f);
        Settings settings = windowObject.AddComponent<Settings>();

        RectTransform tabRect = Ui(window, "KeyboardMouse", new Vector2(1100f, 800f), Vector2.zero);
        RectTransform scrollView = Ui(tabRect, "ScrollView", new Vector2(1000f, 700f), Vector2.zero);
        ScrollRect scroll = scrollView.gameObject.AddComponent<ScrollRect>();
        RectTransform content = Ui(scrollView, "Content", new Vector2(0f, 0f), Vector2.zero);
        content.anchorMin = new Vector2(0f, 1f);
        content.anchorMax = new Vector2(1f, 1f);
        content.pivot = new Vector2(0.5f, 1f);
        scroll.content = content;

        List<ZInput.ButtonDef> buttons = ZInput.instance != null ? ZInput.instance.GetGameButtonDefs().Where(b => b.m_rebindable).ToList() : new List<ZInput.ButtonDef>();
        int rows = (buttons.Count + 1) / 2;
        content.sizeDelta = new Vector2(0f, rows * 44f + 20f);
        KeyboardMouseSettings tab = tabRect.gameObject.AddComponent<KeyboardMouseSettings>();
        List<KeySetting> keys = new List<KeySetting>();
        for (int i = 0; i < buttons.Count; i++)
        {
            int column = i < rows ? 0 : 1;
            int row = column == 0 ? i : i - rows;
            RectTransform rowRect = Ui(content, "Key_" + buttons[i].Name, new Vector2(460f, 32f), Vector2.zero);
            rowRect.anchorMin = rowRect.anchorMax = new Vector2(column == 0 ? 0.25f : 0.75f, 1f);
            rowRect.anchoredPosition = new Vector2(0f, -30f - row * 44f);
            Text(rowRect, "Label", buttons[i].Name + ":", new Vector2(220f, 32f), new Vector2(-110f, 0f));
            RectTransform buttonRect = Ui(rowRect, "Button", new Vector2(200f, 32f), new Vector2(120f, 0f));
            Button button = buttonRect.gameObject.AddComponent<Button>();
            Text(buttonRect, "Text", "", new Vector2(200f, 32f), Vector2.zero);
            KeySetting key = new KeySetting { m_keyName = buttons[i].Name, m_keyTransform = rowRect, m_blockedButtons = new[] { KeyCode.Escape } };
            button.onClick.AddPersistentListener(() => tab.OpenBindDialogFor(key));
            keys.Add(key);
        }
        tab.SetRows(keys, rows);

        RectTransform resetRect = Ui(tabRect, "ResetBindings", new Vector2(200f, 40f), new Vector2(0f, -370f));
        Button reset = resetRect.gameObject.AddComponent<Button>();
        Text(resetRect, "Text", "Reset", new Vector2(200f, 40f), Vector2.zero);
        reset.onClick.AddPersistentListener(tab.ResetBindings);

        settings.m_keyboardMouseSettings = tab;
        settings.m_backButton = Ui(window, "Back", new Vector2(150f, 40f), new Vector2(-100f, -420f)).gameObject.AddComponent<Button>();
        settings.m_okButton = Ui(window, "Ok", new Vector2(150f, 40f), new Vector2(100f, -420f)).gameObject.AddComponent<Button>();
        settings.OpenControlsTab();
        return settings;
    }
}
