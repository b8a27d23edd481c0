/*
 * Holds the pure rules for the two mash buckets: the eligible ingredient table, choosing which
 * carried items fill one bucket of ten, gating the craft, building tooltip and row text, and
 * scaling fermentation time. Plan asks a caller-supplied counter for each ingredient's shared name
 * and returns a MashPlan. Gate, Tooltip, Rows and AmountText then read that plan, and the text
 * builders accept an optional native-name resolver. Besides each new MashPlan, the only state is
 * the static tables, which Validate checks for consistency.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ValheimAviation
{
    /// <summary>
    /// One eligible ingredient. Find matches it by Id, Plan counts it by SharedName, and NameOf
    /// falls back to Display.
    /// </summary>
    internal sealed class MashIngredient
    {
        public string Id;
        public string SharedName;
        public string Display;
    }

    /// <summary>
    /// An ordered list of (id, count) lines that Plan fills, plus Carried, which counts every
    /// eligible item carried, whether or not the plan uses it.
    /// </summary>
    internal sealed class MashPlan
    {
        /// <summary>All eligible items carried, not only those the plan uses.</summary>
        internal int Carried;

        /// <summary>
        /// Lines stay in insertion order and Add does not merge equal ids; Plan adds each
        /// ingredient at most once.
        /// </summary>
        readonly List<KeyValuePair<string, int>> _lines = new List<KeyValuePair<string, int>>();
        internal IEnumerable<KeyValuePair<string, int>> Lines() { return _lines; }

        /// <summary>
        /// Recomputed on every read by summing the lines.
        /// </summary>
        internal int Total { get { int t = 0; foreach (KeyValuePair<string, int> l in _lines) t += l.Value; return t; } }

        /// <summary>
        /// Returns the count of the first line with this id, or 0 when no line has it.
        /// </summary>
        internal int Count(string id)
        {
            foreach (KeyValuePair<string, int> l in _lines) if (l.Key == id) return l.Value;
            return 0;
        }

        /// <summary>
        /// Plan never takes more than ItemsPerBucket, so complete means exactly filled.
        /// </summary>
        internal bool IsComplete { get { return Total == AviationMoonshineMash.ItemsPerBucket; } }

        // Missing never goes below zero.
        internal int Missing { get { return Math.Max(0, AviationMoonshineMash.ItemsPerBucket - Carried); } }

        /// <summary>
        /// Zero or negative counts are dropped, so no plan holds an empty line.
        /// </summary>
        internal void Add(string id, int n) { if (n > 0) _lines.Add(new KeyValuePair<string, int>(id, n)); }

        /// <summary>
        /// Yields text such as "6 Raspberries, 4 Carrots"; an id missing from the table is shown as
        /// the raw id.
        /// </summary>
        internal string Describe(Func<MashIngredient, string> nativeName = null)
        {
            List<string> parts = new List<string>();
            foreach (KeyValuePair<string, int> l in _lines)
            {
                MashIngredient ing = AviationMoonshineMash.Find(l.Key);
                parts.Add(l.Value + " " + (ing != null ? AviationMoonshineMash.NameOf(ing, nativeName) : l.Key));
            }
            return string.Join(", ", parts);
        }
    }

    /// <summary>
    /// Pure rules for the two mash buckets, kept free of Unity.
    /// </summary>
    internal static class AviationMoonshineMash
    {
        // The ingredient's native display name when one resolves, else its stated
        // display name. Resolution is the caller's job; this layer never touches
        // the localiser.
        internal static string NameOf(MashIngredient ingredient, Func<MashIngredient, string> nativeName)
        {
            string name = null;
            if (nativeName != null)
            {
                // A resolver that throws is treated the same as one that returns nothing.
                try { name = nativeName(ingredient); } catch (Exception) { name = null; }
            }
            // A result starting with '$' or '[' counts as unresolved, so a resolver returning
            // "$item_carrot" yields the stated name "Carrots".
            if (!string.IsNullOrEmpty(name) && name[0] != '$' && name[0] != '[') return name;
            return ingredient.Display;
        }

        internal static string EligibleNames(Func<MashIngredient, string> nativeName = null)
        {
            // Lists names in the table's order, comma-separated.
            return string.Join(", ", Ingredients.Select(i => NameOf(i, nativeName)));
        }

        /// <summary>
        /// Caps Plan's fill, defines IsComplete and Missing, and appears in every count text.
        /// </summary>
        internal const int ItemsPerBucket = 10;

        internal sealed class RowView
        {
            public string Id;
            public string Amount;
            public string Tooltip;
        }

        internal const string MashPrefab = "AviationMoonshineMash";
        internal const string FermentedPrefab = "AviationMoonshineMashFermented";
        internal const string MashName = "Moonshine Mash";
        internal const string FermentedName = "Fermented Moonshine Mash";
        internal const string RecipeName = "Recipe_AviationMoonshineMash";

        internal const string Station = "piece_cauldron";
        internal const string StationSharedName = "$piece_cauldron";
        internal const int MinStationLevel = 1;

        internal const string FermenterPrefab = "fermenter";
        internal const string InfrastructureDonor = "Resin";
        internal const double FallbackDayLengthSeconds = 1800d;

        // Onion and Kale are deliberately absent.
        internal static readonly MashIngredient[] Ingredients = new[]
        {
            new MashIngredient { Id = "Raspberry",  SharedName = "$item_raspberries", Display = "Raspberries" },
            new MashIngredient { Id = "Blueberries", SharedName = "$item_blueberries",   Display = "Blueberries" },
            new MashIngredient { Id = "Cloudberry", SharedName = "$item_cloudberries",   Display = "Cloudberries" },
            new MashIngredient { Id = "Lingonberry", SharedName = "$item_lingonberries",  Display = "Lingonberries" },
            new MashIngredient { Id = "Vineberry",  SharedName = "$item_vineberry",     Display = "Vineberries" },
            new MashIngredient { Id = "Carrot",     SharedName = "$item_carrot",        Display = "Carrots" },
            new MashIngredient { Id = "Turnip",     SharedName = "$item_turnip",        Display = "Turnips" },
            new MashIngredient { Id = "Poteitr",    SharedName = "$item_poteitr",       Display = "Poteitr" },
        };

        /// <summary>
        /// Rows builds one counter per entry here; Validate requires exactly four distinct eligible
        /// ids.
        /// </summary>
        internal static readonly string[] DisplayIcons =
            { "Raspberry", "Blueberries", "Cloudberry", "Carrot" };

        internal const int ProducedBucketsPerBatch = 1;

        internal const string AnyName = "Any fruit or vegetables";

        internal static readonly float[] HoopHeights = new[] { 0.2f, 0.74f };
        internal static readonly float[] MashColour = new[] { 0.38f, 0.17f, 0.12f };
        internal static readonly float[] FermentedColour = new[] { 0.60f, 0.55f, 0.36f };
        internal static readonly float[] FoamColour = new[] { 0.67f, 0.62f, 0.44f };

        // The shared bucket silhouette, metres.
        internal const float BucketHeight = 0.30f;
        internal const float BucketTopRadius = 0.17f;
        internal const float BucketBottomRadius = 0.13f;
        internal const float BucketWall = 0.012f;
        internal const float ContentLevel = 0.78f;
        internal const float HandleRadius = 0.175f;
        internal const float HandleThickness = 0.009f;

        internal const float MashGlossiness = 0.15f;
        internal const float FermentedGlossiness = 0f;
        internal const float FermentedFoamGlossiness = 0f;

        internal enum GateResult { Ok, WrongStation, MultiCraft, Short, Cheat }

        /// <summary>Membership by ingredient id.</summary>
        internal static MashIngredient Find(string id)
        {
            // Linear scan with exact string equality; null when no ingredient has the id.
            foreach (MashIngredient i in Ingredients) if (i.Id == id) return i;
            return null;
        }

        internal static bool IsEligible(string id) { return Find(id) != null; }

        internal static string Describe()
        {
            // Gives text such as "Raspberry ($item_raspberries), Blueberries ($item_blueberries),
            // ...".
            return string.Join(", ", Ingredients.Select(i => i.Id + " (" + i.SharedName + ")"));
        }

        /// <summary>
        /// Checks the ingredient table and the displayed icons; null when sound,
        /// else what is wrong.
        /// </summary>
        internal static string Validate()
        {
            // The checks run in order and the first failure's message is returned.
            if (Ingredients.Select(i => i.Id).Distinct().Count() != Ingredients.Length)
                return "duplicate ingredient id";
            if (Ingredients.Select(i => i.SharedName).Distinct().Count() != Ingredients.Length)
                return "duplicate ingredient shared name";
            if (Ingredients.Any(i => string.IsNullOrEmpty(i.Id) || string.IsNullOrEmpty(i.Display)
                    || i.SharedName == null || !i.SharedName.StartsWith("$item_", StringComparison.Ordinal)))
                return "an ingredient has no id / display name / $item_ key";
            if (new[] { MashPrefab, FermentedPrefab }.Distinct().Count() != 2)
                return "the two bucket prefabs share an id";
            // This also keeps Rows safe, since it dereferences Find(id) for each displayed icon
            // without a null check.
            if (DisplayIcons.Length != 4 || DisplayIcons.Distinct().Count() != 4 || DisplayIcons.Any(d => !IsEligible(d)))
                return "the four displayed icons must be four distinct eligible ingredients";
            if (IsEligible("Onion") || IsEligible("Kale"))
                return "Onion and Kale are not eligible";
            return null;
        }

        /// <summary>
        /// Which eligible ingredients are carried, and how many. A shared name that
        /// resolves to nothing counts zero.
        /// </summary>
        internal static MashPlan Plan(Func<string, int> countBySharedName)
        {
            MashPlan plan = new MashPlan();
            List<KeyValuePair<int, int>> carried = new List<KeyValuePair<int, int>>();
            for (int i = 0; i < Ingredients.Length; i++)
            {
                // Negative counts from the callback are clamped to zero.
                int n = Math.Max(0, countBySharedName(Ingredients[i].SharedName));
                if (n > 0) { carried.Add(new KeyValuePair<int, int>(i, n)); plan.Carried += n; }
            }

            // Most plentiful first, the table's order on ties.
            carried.Sort((a, b) => a.Value != b.Value ? b.Value.CompareTo(a.Value) : a.Key.CompareTo(b.Key));
            // With nothing carried, the plan is empty, Carried is 0 and IsComplete is false.
            if (carried.Count == 0) return plan;

            // A single stack that covers it is the whole bucket, one line, no split.
            if (carried[0].Value >= ItemsPerBucket)
            {
                // For example, 12 carrots and 3 turnips give the single line Carrot 10, while
                // Carried stays 15.
                plan.Add(Ingredients[carried[0].Key].Id, ItemsPerBucket);
                return plan;
            }

            // Otherwise fill greedily in sorted order: carrying 6 raspberries, 3 turnips and 2
            // carrots takes 6, then 3, then min(2, 1) = 1, for 10. If everything carried sums to
            // under ten, all of it is taken and the plan stays incomplete.
            foreach (KeyValuePair<int, int> c in carried)
            {
                int take = Math.Min(c.Value, ItemsPerBucket - plan.Total);
                // Stops once the bucket is full, so the remaining kinds get no line.
                if (take <= 0) break;
                plan.Add(Ingredients[c.Key].Id, take);
            }
            return plan;
        }

        internal static GateResult Gate(MashPlan plan, int amount, bool stationIsCauldron, bool cheat)
        {
            // The order sets precedence: a wrong station fails even for cheats, cheat mode skips
            // the amount and shortage checks, and a multi-craft is reported before a shortage.
            if (!stationIsCauldron) return GateResult.WrongStation;
            if (cheat) return GateResult.Cheat;
            if (amount != 1) return GateResult.MultiCraft;
            if (plan == null || !plan.IsComplete) return GateResult.Short;
            return GateResult.Ok;
        }

        /// <summary>
        /// Only Ok and Cheat let the craft proceed.
        /// </summary>
        internal static bool CanCraft(GateResult r) { return r == GateResult.Ok || r == GateResult.Cheat; }

        internal static string AmountText(MashPlan plan)
        {
            // Counts everything carried, capped at 999 for display, e.g. "7/10"; Carried can
            // exceed ten, as in "15/10".
            return Math.Min(plan.Carried, 999) + "/" + ItemsPerBucket;
        }

        internal static string Tooltip(MashPlan plan, Func<MashIngredient, string> nativeName = null)
        {
            string pick = "Any fruit or vegetables: any combination of " + EligibleNames(nativeName)
                         + " totalling " + ItemsPerBucket + " (not " + ItemsPerBucket
                         + " of each).";
            // A complete plan lists the lines it will use. Otherwise the text shows what is
            // carried and the shortfall, e.g. Carried 7 gives "Missing 3".
            if (plan.IsComplete) return pick + " Ready (" + Math.Min(plan.Carried, 999) + "/" + ItemsPerBucket + "): uses " + plan.Describe(nativeName) + ".";
            return pick + " Carrying " + AmountText(plan) + (plan.Carried > 0 ? " (" + plan.Describe(nativeName) + ")" : "") + ". Missing " + plan.Missing + ".";
        }

        /// <summary>
        /// The dialog's mirror of one plan, as plain view data: one counter per
        /// displayed icon, with the whole plan in its tooltip.
        /// </summary>
        internal static RowView[] Rows(MashPlan plan, Func<string, int> countBySharedName, Func<MashIngredient, string> nativeName = null)
        {
            // Built once, so every row shares the same whole-plan tooltip.
            string tip = Tooltip(plan, nativeName);
            // Each row shows the raw carried count of its icon's ingredient, clamped to 0..999,
            // independent of what the plan takes.
            return DisplayIcons.Select(id => new RowView
            {
                Id = id,
                Amount = Math.Min(Math.Max(0, countBySharedName(Find(id).SharedName)), 999).ToString(),
                Tooltip = tip,
            }).ToArray();
        }

        /// <summary>
        /// The environment's day length when it is usable, else the fallback.
        /// </summary>
        internal static double DayLengthSeconds(double envManDayLength)
        {
            // The value must exceed one second and be finite; NaN fails the comparison and also
            // falls back to 1800.
            return envManDayLength > 1d && !double.IsInfinity(envManDayLength)
                ? envManDayLength : FallbackDayLengthSeconds;
        }

        internal static double ScaledElapsed(double elapsed, double nativeDuration, double ownDuration)
        {
            // Negative elapsed time or non-positive durations pass through unscaled. Otherwise
            // elapsed is stretched by native/own, so native 1800 and own 900 turn 600 elapsed into
            // 1200.
            return elapsed < 0d || nativeDuration <= 0d || ownDuration <= 0d
                ? elapsed : elapsed * (nativeDuration / ownDuration);
        }

        /// <summary>
        /// Only the mash runs on the scaled clock; anything else keeps its elapsed
        /// time as it is.
        /// </summary>
        internal static double ElapsedFor(bool isMash, double elapsed, double nativeDuration, double ownDuration)
        {
            // Non-mash items get elapsed back unchanged.
            return isMash ? ScaledElapsed(elapsed, nativeDuration, ownDuration) : elapsed;
        }

        internal static bool IsReady(double elapsed, double nativeDuration, double ownDuration)
        {
            // Strictly greater: with native 1800 and own 900, readiness needs more than 900 real
            // elapsed. When a duration is non-positive, raw elapsed is compared with
            // nativeDuration.
            return ScaledElapsed(elapsed, nativeDuration, ownDuration) > nativeDuration;
        }

        /// <summary>
        /// The inspect text for either bucket.
        /// </summary>
        internal static string ItemDescription(bool fermented, Func<MashIngredient, string> nativeName = null)
        {
            // The fermented text is fixed and ignores nativeName; only the unfermented text lists
            // the resolved ingredient names.
            return fermented
                ? "A bucket of Moonshine Mash that has fermented for a day. It waits for the still. Not food."
                : "A bucket of mash made from any ten of these, in any combination totalling ten (not ten of each): "
                    + EligibleNames(nativeName)
                    + ". The choice is automatic: ten of the most plentiful kind you carry, else the most plentiful kinds first. Put it in a fermenter"
                    + " under a roof for a day. Not food.";
        }
    }
}
