using System;
using System.Globalization;
using System.Text;

namespace ValheimAviation.BlackBox
{
    /// <summary>
    /// Minimal streaming JSON object writer for the flight recorder. Values are appended through a single
    /// reused <see cref="StringBuilder"/> rather than allocating an interpolation string per field; the
    /// builder intentionally avoids LINQ/char.ToString() on every call to keep steady-state GC low.
    /// Nulls are emitted for non-finite floats (NaN/Infinity are not valid JSON numbers).
    /// </summary>
    public sealed class JsonObjectWriter
    {
        private readonly StringBuilder _sb = new StringBuilder(512);
        private bool _wroteAnyField = false;
        private bool _closed = false;

        public JsonObjectWriter()
        {
            _sb.Append('{');
        }

        private void BeginField(string name)
        {
            // After ToString has appended the closing brace, adding another field would put text
            // outside the object, so the writer refuses it.
            if (_closed) throw new InvalidOperationException("JsonObjectWriter already closed by ToString().");
            // A comma goes before every field except the first, which keeps the object valid
            // without going back over the builder.
            if (_wroteAnyField) _sb.Append(',');
            _wroteAnyField = true;
            WriteJsonString(_sb, name);
            _sb.Append(':');
        }

        public JsonObjectWriter Field(string name, string value)
        {
            BeginField(name);
            if (value == null) _sb.Append("null");
            else WriteJsonString(_sb, value);
            return this;
        }

        public JsonObjectWriter Field(string name, double? value)
        {
            BeginField(name);
            // NaN and infinities are written as null, because JSON has no way to represent them.
            // The float overload goes through this same check.
            if (value == null || double.IsNaN(value.Value) || double.IsInfinity(value.Value))
            {
                _sb.Append("null");
            }
            else
            {
                // The round-trip format keeps enough digits to read back exactly the same double.
                // Invariant culture makes sure the decimal separator is always a dot.
                _sb.Append(value.Value.ToString("R", CultureInfo.InvariantCulture));
            }
            return this;
        }

        public JsonObjectWriter Field(string name, float? value)
        {
            return Field(name, value == null ? (double?)null : (double?)value.Value);
        }

        public JsonObjectWriter Field(string name, long? value)
        {
            BeginField(name);
            if (value == null) _sb.Append("null");
            else _sb.Append(value.Value.ToString(CultureInfo.InvariantCulture));
            return this;
        }

        public JsonObjectWriter Field(string name, int? value)
        {
            return Field(name, value == null ? (long?)null : value.Value);
        }

        public JsonObjectWriter Field(string name, bool? value)
        {
            BeginField(name);
            _sb.Append(value == null ? "null" : (value.Value ? "true" : "false"));
            return this;
        }

        /// <summary>
        /// Emits a pre-serialized JSON fragment (must already be valid JSON, e.g. an array/object string).
        /// Used only for compact nested sections (header.config, sample.stormPoints, sample.gearProbes)
        /// that are already complete JSON, so full recursive object-field support is unnecessary.
        /// </summary>
        public JsonObjectWriter RawField(string name, string rawJson)
        {
            BeginField(name);
            // The text is copied without any checks. Invalid JSON supplied here makes the whole
            // line invalid.
            _sb.Append(rawJson == null ? "null" : rawJson);
            return this;
        }

        public override string ToString()
        {
            // ToString can be called more than once and always returns the same closed text. The
            // closing brace is added only on the first call.
            if (!_closed)
            {
                _sb.Append('}');
                _closed = true;
            }
            return _sb.ToString();
        }

        internal static void WriteJsonString(StringBuilder sb, string s)
        {
            sb.Append('"');
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\b': sb.Append("\\b"); break;
                    case '\f': sb.Append("\\f"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < 0x20)
                        {
                            sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                        }
                        else
                        {
                            sb.Append(c);
                        }
                        break;
                }
            }
            sb.Append('"');
        }
    }
}
