using System;
using System.Collections.Generic;
using System.Globalization;

namespace ValheimAviation
{
    /// <summary>
    /// The JSON form of one aircraft record. A record that cannot be read is kept as it was read
    /// (Invalid, with a reason) so a save never loses it; numbers are written as doubles.
    /// </summary>
    internal static class AviationRecordFormat
    {
        /// <summary>
        /// Ids come from <c>Guid.NewGuid().ToString("N")</c>: exactly 32 lower-case hex digits. Upper case is
        /// refused too, so one aircraft can never stand in the file under two spellings of its id.
        /// </summary>
        internal static bool IsValidId(string id)
        {
            if (id == null || id.Length != 32) return false;
            foreach (char c in id)
            {
                if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'))) return false;
            }
            return true;
        }

        internal static AircraftRecord NewRecord(string id, AviationAircraftState s) =>
            new AircraftRecord { Id = id, Status = RecordStatus.Valid, State = s };

        /// <summary>
        /// Never null. A node that is not a well-formed record comes back Invalid with its reason; an
        /// unreadable decay node only resets the decay history (DecayNote says so).
        /// </summary>
        internal static AircraftRecord ParseRecord(object node, float maxHealth, float fuelCapacity)
        {
            var record = new AircraftRecord { Status = RecordStatus.Invalid, Raw = node };
            if (!(node is Dictionary<string, object> dict))
            {
                record.StatusReason = "the record is not a JSON object";
                return record;
            }
            if (!dict.TryGetValue("id", out object idNode) || !(idNode is string id) || !IsValidId(id))
            {
                record.StatusReason = "missing or malformed id";
                return record;
            }
            record.Id = id;

            string missing = null;
            var s = new AviationAircraftState
            {
                X = ReadFloat(dict, "x", ref missing),
                Y = ReadFloat(dict, "y", ref missing),
                Z = ReadFloat(dict, "z", ref missing),
                Qx = ReadFloat(dict, "qx", ref missing),
                Qy = ReadFloat(dict, "qy", ref missing),
                Qz = ReadFloat(dict, "qz", ref missing),
                Qw = ReadFloat(dict, "qw", ref missing),
                Health = ReadFloat(dict, "health", ref missing),
                FuelUnits = ReadFloat(dict, "fuelUnits", ref missing),
                FloodedFraction01 = ReadFloat(dict, "floodedFraction", ref missing),
                EngineDrowned = ReadBool(dict, "engineDrowned", ref missing),
                IgnitionOff = ReadBool(dict, "ignitionOff", ref missing),
                PropellerVariant = ReadInt(dict, "propellerVariant", ref missing),
                VariantUnreadable = ReadBool(dict, "variantUnreadable", ref missing),
            };
            if (missing != null)
            {
                record.StatusReason = "missing or malformed '" + missing + "'";
                return record;
            }
            // No receipt key means the receipt was already released (null).
            if (dict.TryGetValue("receipt", out object receiptNode) && !AviationReceipt.TryParse(receiptNode, out s.Receipt))
            {
                record.StatusReason = "malformed receipt";
                return record;
            }
            // No decay key means no decay history yet.
            string decayNote = null;
            if (dict.TryGetValue("decay", out object decayNode) && !AviationWreckDecay.TryParse(decayNode, out s.Decay))
            {
                decayNote = "the saved decay state is unreadable";
            }
            if (!TryValidateState(ref s, maxHealth, fuelCapacity, out string why))
            {
                record.StatusReason = why;
                return record;
            }
            record.Status = RecordStatus.Valid;
            record.State = s;
            record.DecayNote = decayNote;
            return record;
        }

        internal static object ToNode(AircraftRecord record)
        {
            // A record that did not load is written back exactly as it was read.
            if (record.Status != RecordStatus.Valid) return record.Raw;
            AviationAircraftState s = record.State;
            var node = new Dictionary<string, object>
            {
                { "id", record.Id },
                { "x", Num(s.X) },
                { "y", Num(s.Y) },
                { "z", Num(s.Z) },
                { "qx", Num(s.Qx) },
                { "qy", Num(s.Qy) },
                { "qz", Num(s.Qz) },
                { "qw", Num(s.Qw) },
                { "health", Num(s.Health) },
                { "fuelUnits", Num(s.FuelUnits) },
                { "floodedFraction", Num(s.FloodedFraction01) },
                { "engineDrowned", s.EngineDrowned },
                { "ignitionOff", s.IgnitionOff },
                { "propellerVariant", (double)s.PropellerVariant },
                { "variantUnreadable", s.VariantUnreadable },
            };
            if (s.Receipt != null) node["receipt"] = AviationReceipt.ToNode(s.Receipt);
            if (AviationWreckDecay.HasContent(in s.Decay)) node["decay"] = AviationWreckDecay.ToNode(in s.Decay);
            return node;
        }

        /// <summary>
        /// Refuses a state that cannot be placed (non-finite pose, a rotation of zero length, non-finite
        /// health, fuel or flooding, a malformed receipt) and clamps the rest in place: health to
        /// 0..maxHealth, fuel to 0..fuelCapacity, flooding to 0..1, decay through Sanitize. Health 0
        /// passes; callers refuse it themselves.
        /// </summary>
        internal static bool TryValidateState(ref AviationAircraftState s, float maxHealth, float fuelCapacity, out string why)
        {
            why = null;
            if (!Finite(s.X) || !Finite(s.Y) || !Finite(s.Z))
            {
                why = "non-finite position";
                return false;
            }
            if (!Finite(s.Qx) || !Finite(s.Qy) || !Finite(s.Qz) || !Finite(s.Qw))
            {
                why = "non-finite rotation";
                return false;
            }
            if (s.Qx * s.Qx + s.Qy * s.Qy + s.Qz * s.Qz + s.Qw * s.Qw < 1e-6f)
            {
                why = "zero-length rotation";
                return false;
            }
            if (!Finite(s.Health) || !Finite(s.FuelUnits) || !Finite(s.FloodedFraction01))
            {
                why = "non-finite health, fuel or flooding";
                return false;
            }
            if (s.Receipt != null && !AviationReceipt.IsValid(s.Receipt, out why)) return false;
            s.Health = Math.Max(0f, Math.Min(maxHealth, s.Health));
            s.FuelUnits = Math.Max(0f, Math.Min(fuelCapacity, s.FuelUnits));
            s.FloodedFraction01 = Math.Max(0f, Math.Min(1f, s.FloodedFraction01));
            AviationWreckDecay.Sanitize(ref s.Decay);
            return true;
        }

        private static bool Finite(float v) => !float.IsNaN(v) && !float.IsInfinity(v);

        /// <summary>
        /// The float's shortest text read as a double, so 0.1f is saved as 0.1 and not 0.100000001490116;
        /// the exact widening is used when that text would not read back to the same float.
        /// </summary>
        internal static double Num(float f)
        {
            if (double.TryParse(f.ToString("R", CultureInfo.InvariantCulture), NumberStyles.Float,
                    CultureInfo.InvariantCulture, out double d) && (float)d == f)
                return d;
            return f;
        }

        // Readers for one key of a node: on a missing or mistyped value they name the key in `missing`
        // (the first one only) and return a default.
        internal static float ReadFloat(Dictionary<string, object> node, string key, ref string missing)
        {
            if (node.TryGetValue(key, out object o) && o is double d) return (float)d;
            missing = missing ?? key;
            return 0f;
        }

        /// <summary>Only whole numbers inside the int range count.</summary>
        internal static int ReadInt(Dictionary<string, object> node, string key, ref string missing)
        {
            if (node.TryGetValue(key, out object o) && o is double d && d == Math.Floor(d)
                && d >= int.MinValue && d <= int.MaxValue)
                return (int)d;
            missing = missing ?? key;
            return 0;
        }

        internal static bool ReadBool(Dictionary<string, object> node, string key, ref string missing)
        {
            if (node.TryGetValue(key, out object o) && o is bool b) return b;
            missing = missing ?? key;
            return false;
        }
    }
}
