using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ValheimAviation
{
    /// <summary>One managed requirement, stack-aware against what the player actually holds.</summary>
    internal sealed class RequirementRow
    {
        public string Prefab;
        public string Label;
        public int Have;
        public int Need;
        public bool RandomChoice;

        /// <summary>
        /// A row with Need 0 is always met. Missing never goes below 0.
        /// </summary>
        public bool Met => Have >= Need;
        public int Missing => Math.Max(0, Need - Have);
    }

    /// <summary>
    /// The build-menu shortage feedback, as pure functions.
    /// </summary>
    internal static class AviationRequirementReport
    {
        /// <summary>
        /// How many shortages the message names before summarising the rest.
        /// </summary>
        internal const int MaxNamedShortages = 3;

        /// <summary>
        /// Cap on the displayed inventory count.
        /// </summary>
        internal const int MaxDisplayedHave = 999;

        /// <summary>Inventory holdings of one managed item: stacks summed; empty stacks are skipped.</summary>
        internal static int Count(IList<AssemblyItem> inventory, string key)
        {
            int have = 0;
            foreach (AssemblyItem item in inventory)
            {
                // Null items, items of other keys and empty or negative stacks are ignored. Keys
                // compare ordinally.
                if (item == null || item.Key != key || item.Stack <= 0) continue;
                have += item.Stack;
            }
            return have;
        }

        /// <summary>
        /// Rows keep line order. Each row counts the full holding on its own, with nothing reserved
        /// between rows.
        /// </summary>
        internal static List<RequirementRow> Rows(IList<AssemblyItem> inventory,
            IList<AssemblyLine> lines)
        {
            var rows = new List<RequirementRow>(lines.Count);
            foreach (AssemblyLine l in lines)
            {
                rows.Add(new RequirementRow
                {
                    Prefab = l.Prefab, Label = l.Label, Need = l.Amount,
                    Have = Count(inventory, l.Key), RandomChoice = l.RandomChoice,
                });
            }
            return rows;
        }

        /// <summary>Unmet rows in row order.</summary>
        internal static List<RequirementRow> Shortages(IEnumerable<RequirementRow> rows) =>
            rows.Where(r => !r.Met).ToList();

        /// <summary>The native panel's shape: have clamped to MaxDisplayedHave, need raw ("58/60").</summary>
        internal static string Amount(RequirementRow row) =>
            Math.Min(row.Have, MaxDisplayedHave).ToString(CultureInfo.InvariantCulture)
            + "/" + row.Need.ToString(CultureInfo.InvariantCulture);

        /// <summary>
        /// The first shortages, named, with a count of the rest. null when nothing is missing.
        /// </summary>
        internal static string FormatShortages(IList<RequirementRow> shortages)
        {
            if (shortages == null || shortages.Count == 0)
            {
                return null;
            }
            string rows = string.Join(", ",
                shortages.Take(MaxNamedShortages)
                    .Select(r => r.Label + " " + Amount(r)));
            // Example: 5 shortages name the first 3 and add "(+2 more, see the list)". With 3 or
            // fewer, more is 0 or less and no suffix is added.
            int more = shortages.Count - MaxNamedShortages;
            return "Missing: " + rows
                + (more > 0 ? " (+" + more + " more, see the list)" : "");
        }

        /// <summary>
        /// The hover message: the first shortages, named, then the missing station.
        /// null when there is nothing to report.
        /// </summary>
        internal static string FormatToast(IList<RequirementRow> shortages, bool stationMissing,
            string stationLabel)
        {
            var lines = new List<string>();
            if (shortages != null && shortages.Count > 0)
            {
                // This is the same format as FormatShortages; change both together so the hover
                // and panel texts match.
                string rows = string.Join(", ",
                    shortages.Take(MaxNamedShortages)
                        .Select(r => r.Label + " " + Amount(r)));
                int more = shortages.Count - MaxNamedShortages;
                lines.Add("Missing: " + rows
                    + (more > 0 ? " (+" + more + " more, see the list)" : ""));
            }
            if (stationMissing)
            {
                // An empty or null label falls back to "workbench".
                lines.Add("Needs a " + (string.IsNullOrEmpty(stationLabel) ? "workbench" : stationLabel)
                    + " nearby.");
            }
            // Shortages come first and the station line second, separated by newlines.
            return lines.Count == 0 ? null : string.Join("\n", lines);
        }

        /// <summary>
        /// The panel's second caption, shown in every mode where nothing is actually
        /// withdrawn, so a displayed shortage can never read as a refusal. null when
        /// ordinary native rules hold.
        /// </summary>
        internal static string ModeNote(bool noCostCheat, bool freeBuildKey)
        {
            // The free-build key is checked first, so it wins when both modes are on.
            if (freeBuildKey)
            {
                return "Free build: nothing is required or consumed.";
            }
            if (noCostCheat)
            {
                return "No-cost cheat: shortages do not block building; "
                    + "whatever of the list you carry is still consumed.";
            }
            return null;
        }
    }
}
