/*
 * Converts between JSON text and plain .NET values. Parsing runs a Reader whose single cursor _pos
 * is shared by all its read methods and advanced by each of them. ReadValue picks a branch from
 * the first non-blank character and counts open containers against MaxDepth. Every fault is thrown
 * as a FormatException carrying the cursor position, and only TryParse catches it, turning it into
 * false and a message. Writing walks the same shapes recursively in WriteValue, indenting two
 * spaces per level. It hands string escaping to BlackBox.JsonObjectWriter.WriteJsonString and
 * numbers to WriteNumber.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace ValheimAviation
{
    /// <summary>
    /// The small JSON codec of the persistence sidecar. Objects read as Dictionary&lt;string, object&gt;,
    /// arrays as List&lt;object&gt;, every number as double, plus string, bool and null; Write takes the same
    /// shapes, so what it writes reads back to equal values.
    /// </summary>
    internal static class AviationJson
    {
        /// <summary>
        /// Deeper nesting is refused rather than recursed into until the stack overflows, which no catch
        /// survives. The sidecar itself nests five levels.
        /// </summary>
        internal const int MaxDepth = 64;

        /// <summary>
        /// Returns false with value left null on any fault. Only whitespace may follow the value:
        /// for "1 2", the reader takes 1, skips to character 2 and fails with "unexpected text
        /// after the value at character 2". Empty or all-blank text fails with "unexpected end of
        /// text at character 0".
        /// </summary>
        internal static bool TryParse(string text, out object value, out string error)
        {
            value = null;
            error = null;
            if (text == null)
            {
                error = "no text";
                return false;
            }
            var reader = new Reader(text);
            try
            {
                object parsed = reader.ReadValue(0);
                reader.SkipWhitespace();
                if (!reader.AtEnd) throw reader.Fail("unexpected text after the value");
                value = parsed;
                return true;
            }
            catch (FormatException e)
            {
                error = e.Message;
                return false;
            }
        }

        /// <summary>Indented JSON with a final newline. A value of any other type, or a NaN or infinite
        /// number (JSON has no form for them), throws ArgumentException.</summary>
        internal static string Write(Dictionary<string, object> root)
        {
            var sb = new StringBuilder();
            WriteValue(sb, root, 0);
            sb.Append('\n');
            return sb.ToString();
        }

        /// <summary>
        /// indent is the nesting level of the line the value starts on: members get (indent + 1) *
        /// 2 spaces and the closing bracket indent * 2. For example, {"a": [1.0]} gives five lines:
        /// {, then two spaces and "a": [, then four spaces and 1, then two spaces and ], then }.
        /// </summary>
        private static void WriteValue(StringBuilder sb, object value, int indent)
        {
            switch (value)
            {
                case null:
                    sb.Append("null");
                    break;
                case string s:
                    BlackBox.JsonObjectWriter.WriteJsonString(sb, s);
                    break;
                case bool b:
                    sb.Append(b ? "true" : "false");
                    break;
                case double d:
                    WriteNumber(sb, d);
                    break;
                case Dictionary<string, object> obj:
                    // Keeps an empty container on one line; the loop below starts every member
                    // with a newline, so without this an empty object would span two lines.
                    if (obj.Count == 0)
                    {
                        sb.Append("{}");
                        break;
                    }
                    sb.Append('{');
                    bool firstKey = true;
                    foreach (var kv in obj)
                    {
                        sb.Append(firstKey ? "\n" : ",\n");
                        firstKey = false;
                        sb.Append(' ', (indent + 1) * 2);
                        BlackBox.JsonObjectWriter.WriteJsonString(sb, kv.Key);
                        sb.Append(": ");
                        WriteValue(sb, kv.Value, indent + 1);
                    }
                    sb.Append('\n').Append(' ', indent * 2).Append('}');
                    break;
                case List<object> list:
                    if (list.Count == 0)
                    {
                        sb.Append("[]");
                        break;
                    }
                    sb.Append('[');
                    for (int i = 0; i < list.Count; i++)
                    {
                        sb.Append(i == 0 ? "\n" : ",\n");
                        sb.Append(' ', (indent + 1) * 2);
                        WriteValue(sb, list[i], indent + 1);
                    }
                    sb.Append('\n').Append(' ', indent * 2).Append(']');
                    break;
                // Numbers must already be double: an int, long or float reaches this branch and
                // throws. So does a Dictionary<string, string>, since only Dictionary<string,
                // object> and List<object> match above.
                default:
                    throw new ArgumentException("a " + value.GetType().Name + " cannot be written as JSON");
            }
        }

        private static void WriteNumber(StringBuilder sb, double d)
        {
            if (double.IsNaN(d) || double.IsInfinity(d))
                throw new ArgumentException("JSON has no form for the number " + d.ToString(CultureInfo.InvariantCulture));
            // "R" is the short form; some runtimes' "R" does not always read back the same double, and
            // "G17" always does.
            string text = d.ToString("R", CultureInfo.InvariantCulture);
            if (double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture) != d)
                text = d.ToString("G17", CultureInfo.InvariantCulture);
            sb.Append(text);
        }

        /// <summary>Recursive-descent reader over RFC 8259 JSON; any fault throws FormatException with its
        /// position.</summary>
        private sealed class Reader
        {
            private readonly string _text;
            private int _pos;

            internal Reader(string text)
            {
                _text = text;
            }

            internal bool AtEnd => _pos >= _text.Length;

            /// <summary>
            /// Past the end, Peek yields '\0', which equals none of the characters the reader tests
            /// for. A check at the end therefore fails with a position instead of an index error,
            /// and a real NUL outside a string is refused the same way.
            /// </summary>
            private char Peek => _pos < _text.Length ? _text[_pos] : '\0';

            internal FormatException Fail(string what) =>
                new FormatException(what + " at character " + _pos);

            /// <summary>
            /// Only these four characters count as whitespace; a form feed or non-breaking space
            /// between tokens is refused as an unexpected character.
            /// </summary>
            internal void SkipWhitespace()
            {
                while (!AtEnd && (Peek == ' ' || Peek == '\t' || Peek == '\n' || Peek == '\r')) _pos++;
            }

            /// <summary>
            /// depth is the number of containers already open around this value. The check comes
            /// before entering one, so for nested arrays the nth bracket is seen at depth n - 1: 64
            /// levels parse and the 65th bracket, seen at depth 64, fails.
            /// </summary>
            internal object ReadValue(int depth)
            {
                SkipWhitespace();
                if (AtEnd) throw Fail("unexpected end of text");
                char c = Peek;
                if (c == '{' || c == '[')
                {
                    if (depth >= MaxDepth) throw Fail("nesting deeper than " + MaxDepth);
                    return c == '{' ? ReadObject(depth + 1) : (object)ReadArray(depth + 1);
                }
                if (c == '"') return ReadString();
                if (c == '-' || (c >= '0' && c <= '9')) return ReadNumber();
                if (ReadLiteral("true")) return true;
                if (ReadLiteral("false")) return false;
                if (ReadLiteral("null")) return null;
                throw Fail("unexpected character '" + c + "'");
            }

            /// <summary>
            /// Matches only as a prefix, and ordinally. "trueish" reads true and then fails in the
            /// caller as trailing text or a missing separator, while "True" matches nothing.
            /// </summary>
            private bool ReadLiteral(string word)
            {
                if (string.CompareOrdinal(_text, _pos, word, 0, word.Length) != 0) return false;
                _pos += word.Length;
                return true;
            }

            private Dictionary<string, object> ReadObject(int depth)
            {
                _pos++;
                var obj = new Dictionary<string, object>();
                SkipWhitespace();
                if (Peek == '}')
                {
                    _pos++;
                    return obj;
                }
                while (true)
                {
                    SkipWhitespace();
                    if (Peek != '"') throw Fail("expected a key");
                    string key = ReadString();
                    // A repeated key has no single meaning, so the file is refused rather than half-read.
                    if (obj.ContainsKey(key)) throw Fail("duplicate key '" + key + "'");
                    SkipWhitespace();
                    if (Peek != ':') throw Fail("expected ':'");
                    _pos++;
                    // The member's value keeps this object's depth; ReadValue adds one only if the
                    // value opens a container itself.
                    obj[key] = ReadValue(depth);
                    SkipWhitespace();
                    char c = Peek;
                    // The separator is consumed before it is checked, so a wrong one is reported
                    // at the character after it.
                    _pos++;
                    if (c == '}') return obj;
                    if (c != ',') throw Fail("expected ',' or '}'");
                }
            }

            /// <summary>
            /// Entered with the cursor on '['. In [1,] the next ReadValue meets ']' and reports it
            /// as an unexpected character.
            /// </summary>
            private List<object> ReadArray(int depth)
            {
                _pos++;
                var list = new List<object>();
                SkipWhitespace();
                if (Peek == ']')
                {
                    _pos++;
                    return list;
                }
                while (true)
                {
                    list.Add(ReadValue(depth));
                    SkipWhitespace();
                    char c = Peek;
                    _pos++;
                    if (c == ']') return list;
                    if (c != ',') throw Fail("expected ',' or ']'");
                }
            }

            private string ReadString()
            {
                _pos++;
                var sb = new StringBuilder();
                while (true)
                {
                    if (AtEnd) throw Fail("unterminated string");
                    char c = _text[_pos++];
                    if (c == '"') return sb.ToString();
                    if (c < ' ') throw Fail("control character in a string");
                    if (c != '\\')
                    {
                        sb.Append(c);
                        continue;
                    }
                    if (AtEnd) throw Fail("unterminated string");
                    char e = _text[_pos++];
                    switch (e)
                    {
                        case '"': sb.Append('"'); break;
                        case '\\': sb.Append('\\'); break;
                        case '/': sb.Append('/'); break;
                        case 'b': sb.Append('\b'); break;
                        case 'f': sb.Append('\f'); break;
                        case 'n': sb.Append('\n'); break;
                        case 'r': sb.Append('\r'); break;
                        case 't': sb.Append('\t'); break;
                        case 'u':
                            // AllowHexSpecifier accepts no sign or blank, so all four characters
                            // must be hex digits; an escape cut short by the end of the text is
                            // refused too.
                            if (_pos + 4 > _text.Length
                                || !int.TryParse(_text.Substring(_pos, 4), NumberStyles.AllowHexSpecifier,
                                    CultureInfo.InvariantCulture, out int code))
                                throw Fail("malformed \\u escape");
                            sb.Append((char)code);
                            _pos += 4;
                            break;
                        default:
                            throw Fail("unknown escape '\\" + e + "'");
                    }
                }
            }

            /// <summary>
            /// A lone 0 ends the integer part, so "01" reads 0 and the 1 then fails as trailing
            /// text. "-", "1." and "1e+" fail as malformed because each part needs a digit. The
            /// slice is parsed with the invariant culture, so a comma is never taken as a decimal
            /// point.
            /// </summary>
            private double ReadNumber()
            {
                int start = _pos;
                if (Peek == '-') _pos++;
                if (Peek == '0') _pos++;
                else if (!SkipDigits()) throw Fail("malformed number");
                if (Peek == '.')
                {
                    _pos++;
                    if (!SkipDigits()) throw Fail("malformed number");
                }
                if (Peek == 'e' || Peek == 'E')
                {
                    _pos++;
                    if (Peek == '+' || Peek == '-') _pos++;
                    if (!SkipDigits()) throw Fail("malformed number");
                }
                // Older runtimes report overflow as a failed parse, newer ones as infinity; both are refused.
                if (!double.TryParse(_text.Substring(start, _pos - start), NumberStyles.Float,
                        CultureInfo.InvariantCulture, out double d) || double.IsInfinity(d))
                    throw Fail("number out of range");
                return d;
            }

            /// <summary>
            /// Returns whether at least one digit was consumed; callers reject an empty part on
            /// false.
            /// </summary>
            private bool SkipDigits()
            {
                int start = _pos;
                while (Peek >= '0' && Peek <= '9') _pos++;
                return _pos > start;
            }
        }
    }
}
