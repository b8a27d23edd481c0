/*
 * Replaces the game's generic missing-requirement sentence with a toast naming the shortfall while
 * a build placement is decided. PlacementPrefix and PlacementPostfix open and close a window
 * through InPlacement. NoteBlockedAttempt builds the toast only inside that window, and
 * MessagePrefix swaps it in only for the exact generic sentence, then clears it so it shows once.
 * The helpers read inventory, station range and the free-build and no-workbench keys through the
 * game's own calls, each with a debug override.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ValheimAviation
{
    /// <summary>
    /// Names the missing materials when a placement is refused.
    ///
    /// The native placement path speaks one sentence for every reason a build can fail. What the player
    /// is owed instead is the shortage: which material, how much of it is missing. This class supplies
    /// that, without replacing anything:
    ///   - It never decides whether a placement is allowed. The game does.
    ///   - It only answers when that decision has already been made against the player, by replacing the
    ///     game's generic sentence with the toast. Any other text is passed through untouched.
    /// </summary>
    internal static class AviationRequirementsFeedback
    {
        /// <summary>The game's own placement failure sentence. The only string this class matches on.</summary>
        internal const string GenericMessage = "$msg_missingrequirement";

        /// <summary>
        /// True while a build placement is being decided. Narrows the message rule to the building path
        /// only.
        /// </summary>
        internal static bool InPlacement;

        /// <summary>
        /// The toast waiting for the next generic message; null means the game's text is kept.
        /// </summary>
        private static string s_toast;

        /// <summary>
        /// Counts toasts actually delivered by MessagePrefix.
        /// </summary>
        internal static int DebugToastCount;
        /// <summary>
        /// Debug overrides: when set, each one answers in place of the matching game query below.
        /// </summary>
        internal static Func<Inventory> DebugInventoryOverride;
        internal static Func<Piece, bool> DebugStationInRangeOverride;
        internal static Func<bool> DebugNoCostCheatOverride;
        internal static Func<bool> DebugFreeBuildOverride;
        internal static Func<bool> DebugNoWorkbenchKeyOverride;

        internal static void DebugReset()
        {
            InPlacement = false;
            s_toast = null;
            DebugToastCount = 0;
            DebugInventoryOverride = null;
            DebugStationInRangeOverride = null;
            DebugNoCostCheatOverride = null;
            DebugFreeBuildOverride = null;
            DebugNoWorkbenchKeyOverride = null;
        }

        internal static string DebugPendingToast => s_toast;

        // ------------------------------------------------------------------ the player's view
        //
        // The conditions below are read through the same calls the game uses for its own decision.

        internal static Inventory InventoryOf(Player player)
        {
            if (DebugInventoryOverride != null)
            {
                return DebugInventoryOverride();
            }
            if (player == null)
            {
                return null;
            }
            return player.GetInventory();
        }

        /// <summary>The game's own full-refund toggle. Not this mod's setting, so it is not a config entry.</summary>
        internal static bool NoCostCheat(Player player)
        {
            if (DebugNoCostCheatOverride != null)
            {
                return DebugNoCostCheatOverride();
            }
            return player != null && player.NoCostCheat();
        }

        /// <summary>True when the world grants the piece a free build. Fail closed.</summary>
        internal static bool FreeBuild(Piece piece)
        {
            if (DebugFreeBuildOverride != null)
            {
                return DebugFreeBuildOverride();
            }
            try
            {
                // Reads the global key the piece names for free builds. Any failure counts as not
                // free, so shortages are still listed.
                return piece != null && ZoneSystem.instance != null
                    && ZoneSystem.instance.GetGlobalKey(piece.FreeBuildKey());
            }
            catch
            {
                // A zone that cannot be queried never fails open.
                return false;
            }
        }

        /// <summary>The game's own workbench bypass key.</summary>
        private static bool NoWorkbenchKey()
        {
            if (DebugNoWorkbenchKeyOverride != null)
            {
                return DebugNoWorkbenchKeyOverride();
            }
            try
            {
                return ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoWorkbench);
            }
            catch
            {
                // Never treated as a key that is set.
                return false;
            }
        }

        /// <summary>
        /// True only when the piece needs a crafting station that is not in build range and the
        /// workbench bypass key is not set. False means the station does not block this placement.
        /// </summary>
        internal static bool StationMissing(Player player, Piece piece, out string label)
        {
            label = null;
            CraftingStation station = piece != null ? piece.m_craftingStation : null;
            if (station == null)
            {
                return false;
            }
            // The label is filled whenever the piece names a station, even when that station turns
            // out to be in range.
            label = LocalizedOrSelf(station.m_name);

            if (DebugStationInRangeOverride != null)
            {
                // The override answers whether the station is in range, so its result is inverted.
                return !DebugStationInRangeOverride(piece);
            }
            if (player == null)
            {
                // No player to ask about range. Refuse to invent a station shortage.
                return false;
            }
            // A station counts as missing only when none is found in range and the no-workbench
            // key is unset; the cast reads the lookup result as found or not.
            return !(bool)CraftingStation.HaveBuildStationInRange(station.m_name, player.transform.position)
                && !NoWorkbenchKey();
        }

        /// <summary>
        /// Game text is usually a localization token, and a toast should not show the token. Falls back to
        /// the text without its leading '$' when no localization is available.
        /// </summary>
        internal static string LocalizedOrSelf(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return text;
            }
            try
            {
                // Example without localization: the token $item_x becomes item_x. On a throw, the
                // raw text is returned.
                return Localization.instance != null ? Localization.instance.Localize(text) : text.TrimStart('$');
            }
            catch
            {
                return text;
            }
        }

        /// <summary>
        /// The toast for the player's current standing, or null when there is nothing to say.
        /// A free build lists no material shortages.
        /// </summary>
        internal static string BuildToast(Player player, Piece piece)
        {
            // No requirement rows means there is nothing to report, so the generic message stays.
            List<RequirementRow> requirements = AviationAssemblyRuntime.RequirementRows(InventoryOf(player), out string _);
            if (requirements == null)
            {
                return null;
            }
            bool stationMissing = StationMissing(player, piece, out string stationLabel);
            // A free build lists no material shortages, but the station check still counts.
            List<RequirementRow> shortages = FreeBuild(piece) ? new List<RequirementRow>() : AviationRequirementReport.Shortages(requirements);
            return AviationRequirementReport.FormatToast(shortages, stationMissing, stationLabel);
        }

        /// <summary>
        /// Called from the resource-requirement refusal path. Chooses the toast while a placement is
        /// being decided, before the message prefix sees the generic sentence.
        /// </summary>
        internal static void NoteBlockedAttempt(Player player, Piece piece)
        {
            // Outside the placement window the refusal comes from another path, so no toast is
            // prepared.
            if (!InPlacement)
            {
                return;
            }
            try
            {
                s_toast = BuildToast(player, piece);
            }
            catch (Exception ex)
            {
                s_toast = null;
                Debug.LogWarning($"AVIATION_ASSEMBLY: could not name the missing materials"
                    + $" (the generic message stays): {ex.Message}");
            }
        }

        /// <summary>
        /// The message rule proper: the bare generic sentence becomes the toast. Any other text is passed
        /// through untouched.
        /// </summary>
        internal static void MessagePrefix(ref string msg)
        {
            // Other messages pass through and leave the pending toast in place until the window
            // closes.
            if (s_toast == null || msg != GenericMessage)
            {
                return;
            }
            msg = s_toast;
            // Consumed on use, so one refusal shows the toast once.
            s_toast = null;
            DebugToastCount++;
        }

        // ------------------------------------------------------------------ the placement window

        internal static void PlacementPrefix()
        {
            InPlacement = true;
            // Cleared on entry so a toast from an earlier placement cannot carry over.
            s_toast = null;
        }

        /// <summary>Closes the placement window and drops any toast that was not delivered.</summary>
        internal static void PlacementPostfix()
        {
            InPlacement = false;
            // A toast that was prepared but never matched is dropped here.
            s_toast = null;
        }
    }
}
