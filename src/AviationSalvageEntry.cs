using System.Collections.Generic;

namespace ValheimAviation
{
    /// <summary>
    /// A pending salvage: the full receipt of an aircraft being broken up and where it was, kept in the
    /// sidecar until the items have been returned.
    /// </summary>
    internal sealed class SalvageEntry
    {
        public string Id;
        public AviationReceiptLine[] Receipt;
        public float X, Y, Z;
        /// <summary>True once a save holding this entry succeeded; an entry read from the file already was.</summary>
        public bool Persisted;
    }

    /// <summary>The JSON form of a <see cref="SalvageEntry"/>.</summary>
    internal static class AviationSalvageFormat
    {
        /// <summary>Accepts only what <c>BeginSalvage</c> would accept: a well-formed id, a finite position
        /// and a valid receipt with content.</summary>
        internal static bool TryParse(object node, out SalvageEntry entry)
        {
            entry = null;
            if (!(node is Dictionary<string, object> dict)
                || !dict.TryGetValue("id", out object idNode) || !(idNode is string id)
                || !AviationRecordFormat.IsValidId(id))
                return false;
            string missing = null;
            float x = AviationRecordFormat.ReadFloat(dict, "x", ref missing);
            float y = AviationRecordFormat.ReadFloat(dict, "y", ref missing);
            float z = AviationRecordFormat.ReadFloat(dict, "z", ref missing);
            if (missing != null || float.IsInfinity(x) || float.IsInfinity(y) || float.IsInfinity(z)) return false;
            if (!dict.TryGetValue("receipt", out object receiptNode)
                || !AviationReceipt.TryParse(receiptNode, out AviationReceiptLine[] receipt)
                || !AviationReceipt.HasContent(receipt) || !AviationReceipt.IsValid(receipt, out _))
                return false;
            entry = new SalvageEntry { Id = id, Receipt = receipt, X = x, Y = y, Z = z, Persisted = true };
            return true;
        }

        internal static object ToNode(SalvageEntry entry) => new Dictionary<string, object>
        {
            { "id", entry.Id },
            { "x", AviationRecordFormat.Num(entry.X) },
            { "y", AviationRecordFormat.Num(entry.Y) },
            { "z", AviationRecordFormat.Num(entry.Z) },
            { "receipt", AviationReceipt.ToNode(entry.Receipt) },
        };
    }
}
