/*
 * Replaces the build HUD's native requirement tiles with a strip of cloned tiles while an assembly
 * piece is selected, and puts the native panel back otherwise. A Harmony postfix on
 * Hud.SetupPieceInfo calls Show for assembly pieces, and a postfix on Hud.UpdateBuild calls
 * Restore once the player leaves place mode. Show grows the info panel by one row through Expand,
 * clones tiles from the first native slot, and fills them from the runtime's requirement rows plus
 * a crafting-station tile. All layout state is static and tied to one Hud instance id. Restore
 * undoes the size and help-position change, and DestroyAllForPluginUnload removes the cloned
 * objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimAviation
{
// Clones the native Hud.m_requirementItems template into a requirement strip for assembly pieces.
// The first three resources share the first row with the crafting-station tile; further resources
// go into a second row.
internal static class AviationRequirementsHud
{
    /// <summary>
    /// Harmony binds __instance and piece by parameter name, and the body only forwards so the
    /// logic can also be called directly.
    /// </summary>
    private static void SetupPieceInfoPostfix(Hud __instance, Piece piece)
    {
        AfterSetupPieceInfo(__instance, piece);
    }

    private static void UpdateBuildPostfix(Player player)
    {
        AfterUpdateBuild(player);
    }

    /// <summary>
    /// These hold the labels of hooks that were patched or failed in the latest ApplyHooks. Both
    /// are cleared at its start, so a repeated call reports only its own results.
    /// </summary>
    private static readonly List<string> s_applied = new List<string>();
    private static readonly List<string> s_failed = new List<string>();

    internal static IReadOnlyList<string> Applied { get { return s_applied; } }
    internal static IReadOnlyList<string> Failed { get { return s_failed; } }

    /// <summary>
    /// Each target is patched on its own through Patch, so one missing method does not stop the
    /// others. The two Hud hooks are postfixes from this class, and the two Player hooks take their
    /// prefix and postfix from AviationRequirementsFeedback.
    /// </summary>
    internal static void ApplyHooks(Harmony harmony)
    {
        s_applied.Clear();
        s_failed.Clear();

        Patch(harmony, "Hud.SetupPieceInfo",
            () => AccessTools.Method(typeof(Hud), "SetupPieceInfo", new[] { typeof(Piece) }),
            null, new HarmonyMethod(typeof(AviationRequirementsHud), "SetupPieceInfoPostfix"));

        Patch(harmony, "Hud.UpdateBuild",
            () => AccessTools.Method(typeof(Hud), "UpdateBuild",
                new[] { typeof(Player), typeof(bool) }),
            null, new HarmonyMethod(typeof(AviationRequirementsHud), "UpdateBuildPostfix"));

        Patch(harmony, "Player.UpdatePlacement",
            () => AccessTools.Method(typeof(Player), "UpdatePlacement",
                new[] { typeof(bool), typeof(float) }),
            new HarmonyMethod(typeof(AviationRequirementsFeedback), "PlacementPrefix"),
            new HarmonyMethod(typeof(AviationRequirementsFeedback), "PlacementPostfix"));

        Patch(harmony, "Player.Message",
            () => AccessTools.Method(typeof(Player), "Message", new[]
            {
                typeof(MessageHud.MessageType),
                typeof(string),
                typeof(int),
                typeof(UnityEngine.Sprite),
                typeof(bool)
            }),
            new HarmonyMethod(typeof(AviationRequirementsFeedback), "MessagePrefix"), null);

        // The summary line appears only when every hook succeeded, because each failure has
        // already logged its own warning.
        if (s_failed.Count == 0)
            UnityEngine.Debug.Log("AVIATION_ASSEMBLY: requirement list and failure feedback hooks applied (" +
                                  string.Join(", ", s_applied) + ").");
    }

    /// <summary>
    /// The target is passed as a factory, so an exception thrown by the AccessTools lookup is
    /// caught as well. A null lookup is turned into MissingMethodException so that it is recorded
    /// in s_failed.
    /// </summary>
    private static void Patch(Harmony harmony, string label,
                              Func<MethodBase> target,
                              HarmonyMethod prefix = null,
                              HarmonyMethod postfix = null)
    {
        try
        {
            var method = target();
            if (method == null) throw new MissingMethodException(label);
            harmony.Patch(method, prefix: prefix, postfix: postfix);
            s_applied.Add(label);
        }
        catch (Exception ex)
        {
            s_failed.Add(label);
            UnityEngine.Debug.LogWarning("AVIATION_ASSEMBLY: patching " + label + " failed (" + ex.Message +
                                         ") - the Biplane requirement list / failure feedback is reduced to " +
                                         "the native panel and message.");
        }
    }

    /// <summary>
    /// s_hudId is the instance id of the Hud that s_root was built under, and a different id forces
    /// a rebuild. s_info is the native info panel that s_root and the cloned tiles hang under.
    /// </summary>
    private static int s_hudId;
    private static GameObject s_root;
    private static RectTransform s_info;

    // The info panel grows by one 66 px row upward; build_menu_help moves up with it.
    private static RectTransform s_help;
    /// <summary>
    /// These are the size and help position captured before expansion, which Restore writes back.
    /// s_expanded stops the one-row offset from being applied twice.
    /// </summary>
    private static Vector2 s_infoSize, s_helpPos;
    private static bool s_expanded;

    // Trailing slots are disabled rather than shown as blanks, so tile spacing stays fixed.
    private sealed class Tile
    {
        public GameObject Go;
        public RectTransform Rect;
        public Image Icon;
        public TMP_Text Name, Amount;
        public UITooltip Tip;
        /// <summary>
        /// These hold the last text written by SetText for each label.
        /// </summary>
        public string LastName, LastAmount;
    }
    /// <summary>
    /// Tiles are reused by index across pieces. The list only grows in EnsureTiles and is emptied
    /// only on a rebuild, on unload or by DebugReset.
    /// </summary>
    private static readonly List<Tile> s_tiles = new List<Tile>();
    /// <summary>
    /// Only the first exception is logged, because SetupPieceInfo can run again and again and would
    /// otherwise flood the log.
    /// </summary>
    private static bool s_failureLogged;

    internal static void AfterSetupPieceInfo(Hud hud, Piece piece)
    {
        try
        {
            if (hud == null || piece == null || !AviationAssemblyPieces.IsAssemblyPiece(piece))
            {
                Restore();
                return;
            }
            Show(hud, piece);
        }
        catch (Exception ex)
        {
            // The native panel is restored before logging, so a failure in Show never leaves the
            // panel half-expanded.
            Restore();
            if (!s_failureLogged)
            {
                s_failureLogged = true;
                UnityEngine.Debug.LogWarning("AVIATION_ASSEMBLY: the Biplane requirement list could not be " +
                                             "shown (the native panel is restored; the build itself is " +
                                             "unaffected): " + ex);
            }
        }
    }

    internal static void AfterUpdateBuild(Player player)
    {
        // This runs on every build update. When nothing is expanded, Restore only deactivates the
        // root.
        if (player == null || !player.InPlaceMode()) Restore();
    }

    internal static void Show(Hud hud, Piece piece)
    {
        // native[0] is both the template for the clones and the anchor for the layout in Expand,
        // so without it there is nothing to show.
        var native = hud.m_requirementItems;
        if (native == null || native.Length == 0 || native[0] == null)
        {
            Restore();
            return;
        }

        var player = Player.m_localPlayer;
        var inv = AviationRequirementsFeedback.InventoryOf(player);
        if (inv == null)
        {
            Restore();
            return;
        }

        var rows = AviationAssemblyRuntime.RequirementRows(inv, out var footnote);
        if (rows == null || rows.Count == 0)
        {
            Restore();
            return;
        }

        // Expands the native host upward by exactly one native requirement row.
        Expand(hud);

        bool freeBuild = AviationRequirementsFeedback.FreeBuild(piece);
        bool noCostCheat = AviationRequirementsFeedback.NoCostCheat(player);
        // noBlink follows free build only. The no-cost cheat changes nothing but the mode note.
        bool noBlink = freeBuild;

        CraftingStation station = piece.m_craftingStation;
        // For example, five resource rows plus a station give six tiles.
        int total = rows.Count + (station != null ? 1 : 0);
        EnsureTiles(native[0], total);
        foreach (var slot in native)
            if (slot != null) slot.SetActive(false);
        s_root.SetActive(true);

        for (int i = 0; i < rows.Count; i++)
        {
            var row = rows[i];
            var tile = s_tiles[i];
            tile.Go.SetActive(true);
            int line = i >= ComponentCount ? 1 : 0;
            int col = i < ComponentCount ? i : i - ComponentCount;
            tile.Rect.anchoredPosition = new Vector2(col * PitchPixels, -line * RowPixels);

            var sprite = IconFor(row.Prefab);
            // Children of the template may be inactive in the cloned copy, so they are switched on
            // before use.
            if (!tile.Icon.gameObject.activeSelf) tile.Icon.gameObject.SetActive(true);
            if (!tile.Name.gameObject.activeSelf) tile.Name.gameObject.SetActive(true);
            if (!tile.Amount.gameObject.activeSelf) tile.Amount.gameObject.SetActive(true);
            // A null sprite leaves the tile's previous icon in place.
            if (sprite != null && tile.Icon.sprite != sprite) tile.Icon.sprite = sprite;
            Color c = Color.white;
            if (tile.Icon.color != c) tile.Icon.color = c;

            SetText(tile.Name, ref tile.LastName, row.Label);
            SetText(tile.Amount, ref tile.LastAmount, AviationRequirementReport.Amount(row));
            // An unmet amount shows red during the positive half of BlinkRed's sine, unless free
            // build is on.
            c = !row.Met && !noBlink && BlinkRed() ? Color.red : Color.white;
            if (tile.Amount.color != c) tile.Amount.color = c;
            // This builds a tooltip such as "Label (any colour): 2 of 5".
            if (tile.Tip != null)
                tile.Tip.m_text = row.Label + (row.RandomChoice ? " (any colour)" : "") + ": " +
                    row.Have + " of " + row.Need;
        }

        // The station tile takes slot rows.Count, just after the resource tiles.
        if (station != null) ShowStation(s_tiles[rows.Count], piece, player, noBlink, rows.Count);

        // Disable, rather than blank, trailing slots.
        for (int i = total; i < s_tiles.Count; i++) s_tiles[i].Go.SetActive(false);
        // The note is appended as yellow rich text, and when ModeNote returns null the description
        // is left as it is.
        string note = AviationRequirementReport.ModeNote(noCostCheat, freeBuild);
        if (note != null && hud.m_pieceDescription != null)
            hud.m_pieceDescription.text = hud.m_pieceDescription.text + "\n<color=yellow>" + note + "</color>";
    }

    private static void ShowStation(Tile tile, Piece piece, Player player,
                                    bool craftFree, int rowCount)
    {
        var station = piece.m_craftingStation;
        tile.Go.SetActive(true);
        // The station sits on the first row to the right of the three resource columns, at x = 3 ×
        // 66 + 30 = 228.
        tile.Rect.anchoredPosition = new Vector2(ComponentCount * PitchPixels + StationGapPixels, 0f);
        if (!tile.Icon.gameObject.activeSelf) tile.Icon.gameObject.SetActive(true);
        if (!tile.Name.gameObject.activeSelf) tile.Name.gameObject.SetActive(true);
        if (!tile.Amount.gameObject.activeSelf) tile.Amount.gameObject.SetActive(true);
        if (station.m_icon != null) tile.Icon.sprite = station.m_icon;
        SetText(tile.Name, ref tile.LastName,
            AviationRequirementsFeedback.LocalizedOrSelf(station.m_name));
        if (tile.Tip != null) tile.Tip.m_text = station.m_name;

        string unused;
        // The reason text is not used here. Only the missing flag picks the tile's look.
        bool missing = AviationRequirementsFeedback.StationMissing(player, piece, out unused);
        if (!missing)
        {
            tile.Icon.color = Color.white;
            SetText(tile.Amount, ref tile.LastAmount, "");
            tile.Amount.color = Color.white;
            // Shows the area marker of the station in range.
            if (AviationRequirementsFeedback.DebugStationInRangeOverride == null &&
                player != null)
                try
                {
                    CraftingStation.HaveBuildStationInRange(station.m_name,
                        player.transform.position)?.ShowAreaMarker();
                }
                catch {}
        }
        else
        {
            // A missing station shows a gray icon and "None", which blinks red unless crafting is
            // free.
            tile.Icon.color = Color.gray;
            SetText(tile.Amount, ref tile.LastAmount, NoneText());
            tile.Amount.color = !craftFree && BlinkRed() ? Color.red : Color.white;
        }
    }

    // Writes the text only when it differs from the tile's retained value.
    private static void SetText(TMP_Text text, ref string last, string value)
    {
        // Because the cache sits on the tile, text written to the TMP_Text by anything else is not
        // seen here.
        if (value == last) return;
        last = value;
        text.text = value;
    }

    // Localized "$menu_none", falling back to plain text.
    private static string NoneText()
    {
        // "None" is returned when Localization is absent or Localize throws.
        try { return Localization.instance != null ?
            Localization.instance.Localize("$menu_none") : "None"; }
        catch { return "None"; }
    }

    private static bool BlinkRed()
    {
        if (DebugBlinkRedOverride.HasValue) return DebugBlinkRedOverride.Value;
        // sin(10·t) is positive half the time, with a period of about 0.63 s, so the colour flips
        // about every 0.31 s.
        return Mathf.Sin(Time.time * 10f) > 0f;
    }

    private static Sprite IconFor(string prefab)
    {
        // A test hook replaces the ObjectDB lookup entirely.
        if (DebugIconOverride != null) return DebugIconOverride(prefab);
        try
        {
            // The result is null when ObjectDB, the prefab, the ItemDrop or its item data is
            // missing, and any exception also becomes null.
            var go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            var item = go != null ? go.GetComponent<ItemDrop>() : null;
            return item != null && item.m_itemData != null ? item.m_itemData.GetIcon() : null;
        }
        catch { return null; }
    }

    private static void Expand(Hud hud)
    {
        // host is the parent of the native tiles and info is the panel above it. The exception
        // thrown here is caught by AfterSetupPieceInfo, which restores the panel.
        var host = hud.m_requirementItems[0].transform.parent as RectTransform;
        var info = host != null ? host.parent as RectTransform : null;
        if (host == null || info == null)
            throw new InvalidOperationException(
                "the native requirement tiles are not where the game's HUD layout puts them");

        // A rebuild also happens when the cached objects compare equal to null, as destroyed Unity
        // objects do. The old tiles lived under the old root, so the list is emptied.
        if (s_hudId != hud.GetInstanceID() || s_info == null || s_root == null)
        {
            s_hudId = hud.GetInstanceID();
            s_info = s_help = null;
            s_root = null;
            s_expanded = false;
            s_tiles.Clear();
            CreateRoot(host, info);
        }
        // Returning here keeps s_infoSize from being recaptured with the extra row already added.
        if (s_expanded) return;

        s_infoSize = info.sizeDelta;
        s_help = info.Find("build_menu_help") as RectTransform;
        s_helpPos = s_help != null ? s_help.anchoredPosition : Vector2.zero;
        // For example, a panel 200 px high becomes 266 px.
        info.sizeDelta = new Vector2(s_infoSize.x, s_infoSize.y + RowPixels);
        if (s_help != null) s_help.anchoredPosition = s_helpPos + new Vector2(0f, RowPixels);
        s_expanded = true;
    }

    private static void CreateRoot(RectTransform requirements, RectTransform info)
    {
        s_info = info;
        s_root = new GameObject("AviationRequirements", typeof(RectTransform));
        var rect = (RectTransform)s_root.transform;
        rect.SetParent(info, false);
        // The root is placed just after the native requirements host in sibling order.
        rect.SetSiblingIndex(requirements.GetSiblingIndex() + 1);
        rect.anchorMin = requirements.anchorMin;
        rect.anchorMax = requirements.anchorMax;
        // The root's bottom edge is put on the native host's bottom edge, computed as y minus
        // height times pivot y. For example, y 40, height 70 and pivot 0.5 give a bottom of 5.
        rect.pivot = new Vector2(0.5f, 0f);
        float bottom = requirements.anchoredPosition.y - requirements.sizeDelta.y * requirements.pivot.y;
        rect.anchoredPosition = new Vector2(requirements.anchoredPosition.x, bottom);
        // A height of 64 + 66 = 130 holds two rows.
        rect.sizeDelta = new Vector2(requirements.sizeDelta.x, TilePixels + RowPixels);
        // The root stays hidden until Show activates it.
        s_root.SetActive(false);
    }

    private static void EnsureTiles(GameObject template, int count)
    {
        while (s_tiles.Count < count)
        {
            // Children are found by name, so a template without res_icon, res_name or res_amount
            // throws here, and the caller catches it.
            var go = UnityEngine.Object.Instantiate(template, s_root.transform, false);
            go.name = "AviationRequirement_" + s_tiles.Count;
            var tile = new Tile
            {
                Go = go,
                Rect = (RectTransform)go.transform,
                Icon = go.transform.Find("res_icon").GetComponent<Image>(),
                Name = go.transform.Find("res_name").GetComponent<TMP_Text>(),
                Amount = go.transform.Find("res_amount").GetComponent<TMP_Text>(),
                Tip = go.GetComponent<UITooltip>()
            };
            // The top-left anchor and pivot make Show's (col × 66, −line × 66) offsets count from
            // the root's top-left corner.
            tile.Rect.anchorMin = new Vector2(0f, 1f);
            tile.Rect.anchorMax = new Vector2(0f, 1f);
            tile.Rect.pivot = new Vector2(0f, 1f);
            s_tiles.Add(tile);
        }
    }

    internal static void Restore()
    {
        if (s_root != null) s_root.SetActive(false);
        // Sizes are written back only after an expansion, so values that were never captured are
        // never applied.
        if (!s_expanded) return;

        s_expanded = false;
        if (s_info != null) s_info.sizeDelta = s_infoSize;
        if (s_help != null) s_help.anchoredPosition = s_helpPos;
    }

    internal static void DestroyAllForPluginUnload()
    {
        Restore();
        // Destroying the root also removes the cloned tiles under it.
        if (s_root != null) UnityEngine.Object.Destroy(s_root);
        s_root = null;
        s_tiles.Clear();
        s_expanded = false;
    }

    /// <summary>
    /// A 64 px tile on a 66 px pitch leaves a 2 px gap. The layout is built from these
    /// constants.
    /// </summary>
    internal const float TilePixels = 64f;
    /// <summary>
    /// The row height equals the pitch, so the second row sits 2 px below the first, the same as
    /// the column gap.
    /// </summary>
    internal const float PitchPixels = 66f;
    internal const float RowPixels = 66f;
    internal const float StationGapPixels = 30f;
    internal const int ComponentCount = 3;

    internal static Func<string, Sprite> DebugIconOverride;
    internal static bool? DebugBlinkRedOverride;
    internal static bool DebugExpanded { get { return s_expanded; } }
    internal static GameObject DebugRoot { get { return s_root; } }
    /// <summary>
    /// This counts cloned tiles that are active, or returns 0 before any root exists.
    /// </summary>
    internal static int DebugActiveTiles
    {
        get
        {
            return s_root == null ? 0 :
                s_tiles.Count(t => t.Go != null && t.Go.activeSelf);
        }
    }
    internal const int HookCount = 4;

    /// <summary>
    /// This drops every reference without destroying objects or restoring panel sizes. Clearing
    /// s_hudId makes the next Expand rebuild.
    /// </summary>
    internal static void DebugReset()
    {
        s_hudId = 0;
        s_root = null;
        s_info = null;
        s_help = null;
        s_expanded = false;
        s_tiles.Clear();
        s_failureLogged = false;
        DebugIconOverride = null;
        DebugBlinkRedOverride = null;
    }
}
}
