using System.Collections.Generic;

namespace ValheimAviation
{
    /// <summary>One line of a construction receipt: how many of which item, and its colour variant.</summary>
    internal readonly struct AviationReceiptLine
    {
        public string Prefab { get; }
        public int Amount { get; }
        public int Variant { get; }

        public AviationReceiptLine(string prefab, int amount, int variant)
        {
            Prefab = prefab;
            Amount = amount;
            Variant = variant;
        }
    }

    /// <summary>
    /// Checks and the JSON form of a receipt (the items paid for an aircraft, returned as salvage when it
    /// is destroyed).
    /// </summary>
    internal static class AviationReceipt
    {
        /// <summary>True when the receipt would return anything: at least one line names an item and a
        /// positive amount.</summary>
        internal static bool HasContent(AviationReceiptLine[] receipt)
        {
            if (receipt == null) return false;
            foreach (AviationReceiptLine line in receipt)
            {
                if (!string.IsNullOrEmpty(line.Prefab) && line.Amount > 0) return true;
            }
            return false;
        }

        /// <summary>
        /// Structural check of every line: an item name, amount above 0, variant 0 or more. An empty
        /// receipt is valid (it returns nothing); a null one is not.
        /// </summary>
        internal static bool IsValid(AviationReceiptLine[] receipt, out string why)
        {
            why = null;
            if (receipt == null)
            {
                why = "no receipt";
                return false;
            }
            for (int i = 0; i < receipt.Length; i++)
            {
                AviationReceiptLine line = receipt[i];
                if (string.IsNullOrEmpty(line.Prefab)) why = "receipt line " + i + " names no item";
                else if (line.Amount <= 0) why = "receipt line " + i + " (" + line.Prefab + ") has amount " + line.Amount;
                else if (line.Variant < 0) why = "receipt line " + i + " (" + line.Prefab + ") has variant " + line.Variant;
                if (why != null) return false;
            }
            return true;
        }

        internal static List<object> ToNode(AviationReceiptLine[] receipt)
        {
            var list = new List<object>();
            foreach (AviationReceiptLine line in receipt)
            {
                list.Add(new Dictionary<string, object>
                {
                    { "prefab", line.Prefab },
                    { "amount", (double)line.Amount },
                    { "variant", (double)line.Variant },
                });
            }
            return list;
        }

        /// <summary>Reads the shape only (an array of {prefab, amount, variant}); <see cref="IsValid"/>
        /// judges the values.</summary>
        internal static bool TryParse(object node, out AviationReceiptLine[] receipt)
        {
            receipt = null;
            if (!(node is List<object> list)) return false;
            var lines = new AviationReceiptLine[list.Count];
            for (int i = 0; i < list.Count; i++)
            {
                if (!(list[i] is Dictionary<string, object> line)
                    || !line.TryGetValue("prefab", out object prefab) || !(prefab is string name))
                    return false;
                string missing = null;
                int amount = AviationRecordFormat.ReadInt(line, "amount", ref missing);
                int variant = AviationRecordFormat.ReadInt(line, "variant", ref missing);
                if (missing != null) return false;
                lines[i] = new AviationReceiptLine(name, amount, variant);
            }
            receipt = lines;
            return true;
        }
    }
}
