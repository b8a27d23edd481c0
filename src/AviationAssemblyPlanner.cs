using System;
using System.Collections.Generic;

namespace ValheimAviation
{
    /// <summary>One inventory item carrying exactly one managed assembly key.</summary>
    internal sealed class AssemblyItem
    {
        /// <summary>
        /// Handle is opaque to the planner and is passed through to the takes unchanged.
        /// </summary>
        public object Handle;
        public string Key;
        public int Stack;
        public int Variant;
        public AssemblyItem(object handle, string key, int stack, int variant = 0)
        {
            Handle = handle;
            Key = key;
            Stack = stack;
            Variant = variant;
        }
    }

    /// <summary>One requirement line of the paid assembly plan, identified by its stored key.</summary>
    internal sealed class AssemblyLine
    {
        public string Key;
        public string Label;
        public int Amount;
        public bool RandomChoice;
        public string Prefab;
        public AssemblyLine(string key, string label, int amount, bool randomChoice = false,
            string prefab = null)
        {
            Key = key;
            Label = label;
            Amount = amount;
            RandomChoice = randomChoice;
            // Prefab defaults to the label when none is given.
            Prefab = prefab ?? label;
        }
    }

    /// <summary>One withdrawal: which item, how many, and the label for diagnostics.</summary>
    internal sealed class AssemblyTake
    {
        public object Handle;
        public int Amount;
        public string Label;
        public string Prefab;
        public int Variant;
        public AssemblyTake(object handle, int amount, string label, string prefab = null,
            int variant = 0)
        {
            Handle = handle;
            Amount = amount;
            Label = label;
            Prefab = prefab ?? label;
            Variant = variant;
        }
    }

    /// <summary>
    /// Result of planning one assembly against an inventory. When requireAll held and a line
    /// could not be fully covered, nothing is staged: the plan fails as a whole, the placement
    /// is refused and the message names what is missing. On success ChosenPropeller is the
    /// one item the random choice picked (null for lines without a choice).
    /// </summary>
    internal sealed class AssemblyPlan
    {
        public bool Ok;
        public AssemblyFailure Failure;
        public string Message;
        public string MissingLabel;
        /// <summary>The unmet rows when the plan failed.</summary>
        public List<RequirementRow> Shortages = new List<RequirementRow>();
        public List<AssemblyTake> Takes = new List<AssemblyTake>();
        public object ChosenPropeller;
        /// <summary>
        /// The propeller variant this exact plan consumed (-1 when no colour line was
        /// consumed): captured at planning time, never re-derived afterwards.
        /// </summary>
        public int ConsumedPropellerVariant = -1;
        /// <summary>
        /// No consumed colour (-1) falls back to DefaultPropellerVariant, 2.
        /// </summary>
        public int AircraftVariant => ConsumedPropellerVariant < 0
            ? AviationCraftPolicy.DefaultPropellerVariant
            : ConsumedPropellerVariant;
    }

    /// <summary>
    /// Plans the paid withdrawal for one assembly from item identities.
    /// </summary>
    internal static class AviationAssemblyPlanner
    {
        /// <summary>
        /// Builds a plan from item identities. consume=false only checks availability and
        /// stages no takes. The random choice picks one propeller item through the injected
        /// pick (random in the running game).
        /// </summary>
        internal static AssemblyPlan Plan(
            IList<AssemblyItem> inventory,
            IList<AssemblyLine> lines,
            bool requireAll, bool consume,
            Func<int, int> pick = null)
        {
            var plan = new AssemblyPlan();
            // This is a working copy of the stack sizes, keyed by item reference. It is
            // decremented as takes are staged, so a later line cannot reuse units an earlier line
            // claimed.
            var available = new Dictionary<AssemblyItem, int>();
            foreach (AssemblyItem it in inventory)
            {
                if (it != null && it.Stack > 0)
                {
                    // Null and empty stacks never enter the map, so the TryGetValue below skips
                    // them.
                    available[it] = it.Stack;
                }
            }

            foreach (AssemblyLine line in lines)
            {
                int remaining = line.Amount;
                int supply = 0;
                var holders = new List<AssemblyItem>();
                foreach (AssemblyItem it in inventory)
                {
                    if (it == null || it.Key != line.Key) continue;
                    int left;
                    if (!available.TryGetValue(it, out left) || left <= 0) continue;
                    // Supply is what remains across all holders of this key after earlier lines.
                    supply += left;
                    holders.Add(it);
                }

                // When requireAll is false, a short line goes ahead and takes whatever is there.
                if (supply < remaining && requireAll)
                {
                    plan.Ok = false;
                    plan.MissingLabel = line.Label;
                    // A failed plan is never partial: no takes, no chosen propeller, no
                    // colour. The caller refuses the placement, so nothing is consumed.
                    plan.Takes.Clear();
                    plan.ConsumedPropellerVariant = -1;
                    plan.ChosenPropeller = null;
                    plan.Failure = AssemblyFailure.Missing;
                    // Rows counts the raw inventory, not what earlier lines reserved. If no row
                    // comes out unmet, the message falls back to naming this line.
                    plan.Shortages = AviationRequirementReport.Shortages(
                        AviationRequirementReport.Rows(inventory, lines));
                    plan.Message = AviationRequirementReport.FormatShortages(plan.Shortages)
                        ?? "Missing " + line.Label + ".";
                    return plan;
                }
                // With consume false nothing is staged, and an affordable plan returns Ok with no
                // takes.
                if (!consume)
                {
                    continue;
                }
                // Example: need 20 with supply 12 (requireAll false) takes 12.
                int take = Math.Min(remaining, supply);
                if (take <= 0) continue;

                // The choice line always takes exactly 1 unit from one holder, whatever
                // line.Amount says.
                if (line.RandomChoice)
                {
                    if (holders.Count == 0) continue;
                    int n = holders.Count;
                    // Without a pick the first holder is used. An out-of-range pick is clamped:
                    // with n 3, a pick of 5 becomes 2 and -1 becomes 0.
                    int chosen = n == 1 ? 0 : (pick != null ? pick(n) : 0);
                    if (chosen < 0 || chosen >= n) chosen = Math.Max(0, Math.Min(n - 1, chosen));
                    AssemblyItem holder = holders[chosen];
                    // The random choice picks one ITEM, never a pooled amount.
                    int colour = AviationPropellerStyles.Normalize(holder.Variant);
                    plan.Takes.Add(new AssemblyTake(holder.Handle, 1, line.Label,
                        line.Prefab, colour));
                    available[holder] = available[holder] - 1;
                    plan.ChosenPropeller = holder.Handle;
                    plan.ConsumedPropellerVariant = colour;
                    continue;
                }

                // Takes are greedy in inventory order. Example: stacks of 12 and 50 for a need of
                // 20 give takes of 12 and 8.
                foreach (AssemblyItem holder in holders)
                {
                    if (take <= 0) break;
                    int left = available[holder];
                    int part = Math.Min(left, take);
                    plan.Takes.Add(new AssemblyTake(holder.Handle, part, line.Label,
                        line.Prefab, 0));
                    available[holder] = left - part;
                    take -= part;
                }
            }

            plan.Ok = true;
            plan.Failure = AssemblyFailure.None; return plan;
        }

        /// <summary>Per-prefab merge of a plan's takes (the construction receipt shape).</summary>
        internal static AviationReceiptLine[] BuildReceipt(AssemblyPlan plan)
        {
            var lines = new List<AviationReceiptLine>();
            foreach (AssemblyTake take in plan.Takes)
            {
                if (take.Amount <= 0 || string.IsNullOrEmpty(take.Prefab)) continue;
                // Only propellers keep a colour; other prefabs use 0, so all their takes merge.
                int colour = take.Prefab == "AviationPropellerItem"
                    ? AviationPropellerStyles.Normalize(take.Variant)
                    : 0;
                // Takes merge by prefab and colour: 12 + 8 of one prefab become a single line of
                // 20. Propellers of different colours stay separate.
                int index = lines.FindIndex(l =>
                    l.Prefab == take.Prefab && l.Variant == colour);
                if (index >= 0)
                {
                    lines[index] = new AviationReceiptLine(take.Prefab,
                        lines[index].Amount + take.Amount, colour);
                }
                else
                {
                    lines.Add(new AviationReceiptLine(take.Prefab, take.Amount, colour));
                }
            }
            return lines.ToArray();
        }

        /// <summary>Lines from the catalog with resolver-supplied display labels.</summary>
        internal static List<AssemblyLine> ResolveLines(Func<string, string> keyOfPrefab,
            Func<string, string> labelOfPrefab, out string problem)
        {
            problem = null;
            var lines = new List<AssemblyLine>();
            foreach (AssemblyRequirement r in AviationAssemblyCatalog.Requirements)
            {
                string key = keyOfPrefab(r.Prefab);
                // One unregistered prefab fails the whole resolve with null and sets problem.
                // Lines keep catalog order.
                if (string.IsNullOrEmpty(key))
                {
                    problem = "the item '" + r.Prefab + "' is not registered in the game";
                    return null;
                }
                lines.Add(new AssemblyLine(key,
                    labelOfPrefab != null ? labelOfPrefab(r.Prefab) : r.Prefab, r.Amount,
                    r.RandomChoice, r.Prefab));
            }
            return lines;
        }
    }
}
