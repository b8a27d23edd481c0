/*
 * Builds a plain-text status report of the aircraft build pipeline and returns it as a list of
 * lines. Describe runs the checks from the mod-wide ones to the world-wide ones to the player's
 * own: Jotunn compatibility, hook state, persistence capacity, the registered pieces, the build
 * menu, cheat flags, an inventory plan and the live aircraft. It returns early when ObjectDB or
 * the local player is missing, so later sections only appear once a world is loaded and a player
 * exists. DescribeBuildMenu adds the per-character menu detail, and Report sends every line to
 * both the Unity log and the console. Private game fields are read by reflection, and when they
 * are absent the report says so rather than failing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace ValheimAviation
{
    /// <summary>
    /// The complete state of the placement-assembly pipeline in one report.
    /// Mismatches are reported, never swallowed.
    /// </summary>
    internal static class AviationAssemblyDiagnostics
    {
        // The field is private; reflection reads it.
        private static readonly FieldInfo s_byCategoryField = typeof(PieceTable)
            .GetField("m_availablePiecesByCategory",
                BindingFlags.NonPublic | BindingFlags.Instance);

        internal static List<string> Describe()
        {
            var lines = new List<string>();
            // Calling Evaluate only when no result is cached means the first report may itself
            // trigger the compatibility check; later reports just reuse its Detail text.
            lines.Add("Jotunn compatibility: " + (AviationJotunnCompat.Evaluated
                ? AviationJotunnCompat.Detail
                : AviationJotunnCompat.Evaluate() + ": " + AviationJotunnCompat.Detail));

            // Hook state is read on every call, never latched.
            lines.Add("Hooks: " + (AviationAssemblyPatches.Ready
                ? "all 4 applied (" + string.Join(", ", AviationAssemblyPatches.Applied) + ")"
                : "NOT READY - applied [" + string.Join(", ", AviationAssemblyPatches.Applied)
                    + "], failed [" + string.Join(", ", AviationAssemblyPatches.Failed) + "]"));
            // The result is REDUCED if any hook failed or fewer than HookCount applied, so partial
            // application is reported even with an empty failure list.
            lines.Add("Requirement list / failure feedback hooks: "
                + (AviationRequirementsHud.Failed.Count == 0
                    && AviationRequirementsHud.Applied.Count == AviationRequirementsHud.HookCount
                    ? "all " + AviationRequirementsHud.Applied.Count
                        + " applied (" + string.Join(", ", AviationRequirementsHud.Applied) + ")"
                    : "REDUCED - applied ["
                        + string.Join(", ", AviationRequirementsHud.Applied) + "], failed ["
                        + string.Join(", ", AviationRequirementsHud.Failed)
                        + "] (the native panel and the generic message are used)"));

            // The player is read here but only checked further down, so the piece section below
            // still prints when no local player exists.
            Player player = Player.m_localPlayer;
            // The persistence check runs before the ObjectDB check, so it is reported even outside
            // a loaded world.
            lines.Add(AviationPersistenceRuntime.CanAcceptNewAircraft(out string receivingBlock)
                ? "Persistence: single-player scope, sidecar writable, room for another aircraft."
                : "Persistence: a new aircraft would be REFUSED - " + receivingBlock);

            if (ObjectDB.instance == null)
            {
                lines.Add("ObjectDB is not ready (load a world first).");
                return lines;
            }

            // Each step of this chain can yield null, and a null table is tolerated below:
            // membership reads False and DescribeBuildMenu reports the table as missing.
            PieceTable hammerTable = ObjectDB.instance.GetItemPrefab("Hammer")
                ?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_buildPieces;
            foreach (GameObject piece in AviationAssemblyPieces.DebugPieces)
            {
                Piece p = piece.GetComponent<Piece>();
                if (p == null)
                {
                    lines.Add("Piece " + piece.name + ": no Piece component!");
                    continue;
                }
                // Each resource appears as "6x RoundLog"; an unresolved item prints UNRESOLVED,
                // and a resource with m_recover set is flagged.
                string cost = string.Join(", ", p.m_resources.Select(r =>
                    r.m_amount + "x " + (r.m_resItem != null ? r.m_resItem.gameObject.name : "UNRESOLVED")
                    + (r.m_recover ? " (recover!)" : "")));
                // Passing true includes inactive children, and the type names are deduplicated and
                // sorted so the list is stable between runs.
                var components = piece.GetComponentsInChildren<Component>(true)
                    .Where(c => c != null).Select(c => c.GetType().Name).Distinct().OrderBy(n => n).ToList();
                string supportDescription = AviationAssemblyPieces.DescribePlacementSupport(piece, out bool onlyIntendedCollider);
                lines.Add($"Piece {piece.name} '{p.m_name}': in hammer table {(hammerTable != null && hammerTable.m_pieces.Contains(piece))}, "
                    + $"category {p.m_category}, station {(p.m_craftingStation != null ? p.m_craftingStation.gameObject.name : "NONE")}, "
                    + $"cost [{cost}], icon {(p.m_icon != null ? p.m_icon.name : "NONE")}, "
                    + $"ghost inert (no root cube / renderer, no rigidbody / ZNetView, ONLY the intended placement-support slab as collider) {onlyIntendedCollider} [{supportDescription}] (components: {string.Join(", ", components)})");

            }
            // This is printed after the loop as an extra line, based on the registration counter
            // rather than on the pieces just listed.
            if (AviationAssemblyPieces.DebugRegisteredCount == 0)
            {
                lines.Add("No aircraft build piece is registered.");
            }

            if (player == null)
            {
                lines.Add("No local player.");
                return lines;
            }

            lines.AddRange(DescribeBuildMenu(player, hammerTable));

            // The cheat and the world's NoBuildCost key are separate flags, so both are printed;
            // the key reads false while ZoneSystem is not up.
            lines.Add("No-cost cheat: " + player.NoCostCheat()
                + " | native free-build key (NoBuildCost): "
                + (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoBuildCost)));

            // Read-only: no choice is made here (the propeller is chosen at construction, one
            // carried stack at random) and nothing is debited.
            AssemblyPlan plan = AviationAssemblyRuntime.PlanFor(
                player.GetInventory(), true, true, true, null, out string problem);
            // A propeller is any item whose shared name equals the key resolved for
            // AviationPropellerItem; each carried stack adds one entry, named by its variant.
            List<string> carriedPropellers = player.GetInventory().GetAllItems()
                .Where(i => i.m_shared != null
                    && AviationAssemblyRuntime.KeyOf("AviationPropellerItem") == i.m_shared.m_name)
                .Select(i => AviationPropellerStyles.NameOf(i.m_variant)).ToList();
            // A null plan prints the problem as the reason it is unavailable.
            lines.Add("Plan against your inventory (diagnostic only: no random choice is made "
                + "here; at construction ONE carried propeller is chosen at random): "
                + (plan == null ? "unavailable (" + problem + ")"
                    : plan.Ok ? "affordable - would consume " + string.Join(", ",
                        plan.Takes.Select(t => t.Amount + "x " + t.Label))
                    : "NOT affordable - " + plan.Message)
                + "; propellers carried: "
                + (carriedPropellers.Count > 0 ? string.Join(", ", carriedPropellers) : "none"));

            // Only loaded controller instances are found, and destroyed ones that compare equal to
            // null are filtered out.
            var flying = UnityEngine.Object.FindObjectsOfType<AviationController>()
                .Where(c => c != null).ToList();
            // Each aircraft prints as id:propeller, fuel N.N, with "no id" when PersistentId is
            // null.
            lines.Add("Live aircraft: " + flying.Count
                + (flying.Count > 0 ? " [" + string.Join(", ", flying.Select(c =>
                    (c.PersistentId ?? "no id") + ":"
                    + AviationPropellerStyles.NameOf(c.PropellerVariant)
                    + ", fuel " + c.FuelUnits.ToString("F1"))) + "]" : ""));
            return lines;
        }

        /// <summary>
        /// Reports what the placement menu sees for this character: the state of the
        /// per-category availability lists, and every condition that gates each aircraft piece
        /// (known recipe, known station, known materials, workbench in range, affordability).
        /// </summary>
        internal static List<string> DescribeBuildMenu(Player player, PieceTable hammerTable)
        {
            var lines = new List<string>();

            // This is the tool currently in hand and is only reported; the checks below use the
            // ObjectDB hammer table passed in.
            PieceTable buildTool = player.GetBuildTool();
            lines.Add("Build tool in hand: " + (buildTool != null ? buildTool.name : "none (equip the hammer for the menu state)"));
            if (hammerTable == null)
            {
                lines.Add("Hammer piece table not found in the ObjectDB.");
                return lines;
            }

            // The as-cast yields null when the field is missing or of another type, and the report
            // then says the field was not found instead of throwing.
            var byCategory = s_byCategoryField != null
                ? s_byCategoryField.GetValue(hammerTable) as List<List<Piece>>
                : null;
            lines.Add($"Hammer table: {hammerTable.m_pieces.Count} pieces, {hammerTable.m_enabledPieces.Count} enabled, {hammerTable.m_availablePieces.Count} available for this character, per-category list sizes [{(byCategory != null ? string.Join(", ", byCategory.Select(c => c.Count)) : "m_availablePiecesByCategory not found")}], selected category {hammerTable.GetSelectedCategory()}");

            // When this private field cannot be read, knownStations stays null and every station
            // is reported as never used.
            Dictionary<string, int> knownStations = typeof(Player)
                .GetField("m_knownStations", BindingFlags.NonPublic | BindingFlags.Instance)
                ?.GetValue(player) as Dictionary<string, int>;

            foreach (GameObject piece in AviationAssemblyPieces.DebugPieces)
            {
                Piece p = piece.GetComponent<Piece>();
                if (p == null) continue;

                bool known = player.IsRecipeKnown(p.m_name);
                var unmet = new List<string>();
                // Unmet conditions are only gathered for unknown recipes, so a known piece never
                // lists them.
                if (!known)
                {
                    // A piece without a crafting station adds no station condition.
                    if (p.m_craftingStation != null
                        && (knownStations == null || !knownStations.ContainsKey(p.m_craftingStation.m_name)))
                    {
                        unmet.Add("the " + p.m_craftingStation.m_name + " has not been used yet");
                    }
                    foreach (Piece.Requirement resource in p.m_resources)
                    {
                        // Resources whose item is unresolved are skipped rather than reported as
                        // unknown materials.
                        if (resource.m_resItem != null
                            && !player.IsMaterialKnown(resource.m_resItem.m_itemData.m_shared.m_name))
                        {
                            unmet.Add(resource.m_resItem.gameObject.name + " never picked up");
                        }
                    }
                }
                // The station is looked up by name around the player's current position; null
                // means no such station is in range.
                var station = p.m_craftingStation != null
                    ? CraftingStation.HaveBuildStationInRange(p.m_craftingStation.m_name, player.transform.position)
                    : null;

                // The affordability flag is one inventory-wide check, so it reads the same for
                // every listed piece.
                lines.Add($"  {piece.name}: known {known}" + (unmet.Count > 0 ? $" (not yet: {string.Join("; ", unmet)})" : "")
                    + $", available in the table {hammerTable.m_availablePieces.Contains(p)}, category {p.m_category}, usage tag {p.m_usage}, workbench in range {station != null}, affordable {AviationAssemblyRuntime.CanAfford(player.GetInventory())}");
            }
            return lines;
        }

        /// <summary>
        /// Console report: logs and prints everything above.
        /// </summary>
        internal static void Report(Terminal.ConsoleEventArgs args)
        {
            // The full report is rebuilt on each call, so it always shows the current state.
            foreach (string line in Describe())
            {
                UnityEngine.Debug.Log("AVIATION_ASSEMBLY_STATUS: " + line);
                // With null args or context the line only goes to the Unity log.
                args?.Context?.AddString(line);
            }
        }
    }
}
