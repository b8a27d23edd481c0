using System;
using System.Collections.Generic;

namespace ValheimAviation
{
    /// <summary>
    /// Salvage splits a paid part back into inventory-sized stacks. A refund of N must split
    /// into portions no larger than one stack.
    /// </summary>
    internal static class AviationSalvagePolicy
    {
        /// <summary>
        /// Example: 30 with maxStack 20 gives [20, 10]. A maxStack of 0 or less is treated as 1,
        /// and an amount of 0 or less gives an empty list.
        /// </summary>
        internal static List<int> SplitStacks(int amount, int maxStack)
        {
            var parts = new List<int>();
            maxStack = Math.Max(1, maxStack);
            while (amount > 0)
            {
                int take = Math.Min(maxStack, amount);
                parts.Add(take);
                amount -= take;
            }
            return parts;
        }
    }
}
