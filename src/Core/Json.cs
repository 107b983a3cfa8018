/*
 * Reads and writes JSON text. The reader is recursive descent: every Read method shares the
 * position i by ref, starts on its opening character and leaves i just past its closing one.
 * ParseObject requires the whole text to be a single object, and the typed getters (Str, Obj, Arr,
 * StrList, Bool, Int) give back null or a fallback when a key is missing or holds another type.
 * Write walks a value recursively and indents each nesting level by two more spaces.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace WindowsPrivacy.Core
{
    /// <summary>
    /// A small JSON reader and writer, so the program needs no package. Objects come back as
    /// Dictionary&lt;string, object&gt;, arrays as List&lt;object&gt;, numbers as int when they fit, else
    /// long (or double with a fraction).
    /// </summary>
    public static class Json
    {
        // ---------------------------------------------------------------- reading

        /// <summary>Throws FormatException on anything that is not one JSON object.</summary>
        public static Dictionary<string, object> ParseObject(string json)
        {
            // A null text raises the same FormatException as bad text, so one catch covers both.
            if (json == null) throw new FormatException("JSON: no text");
            int i = 0;
            var value = ReadValue(json, ref i);
            SkipSpace(json, ref i);
            // Only whitespace may follow the value: "{} x" fails at position 3.
            if (i < json.Length) throw Bad(json, i, "text after the end");
            var o = value as Dictionary<string, object>;
            // Valid JSON that is not an object, such as "[1]", is rejected.
            if (o == null) throw new FormatException("JSON: not an object");
            return o;
        }

        public static string Str(Dictionary<string, object> o, string key)
        {
            object v;
            if (o == null || !o.TryGetValue(key, out v) || v == null) return null;
            // Other values are converted to text, so 5 becomes "5" and true becomes "True".
            return v as string ?? Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        public static Dictionary<string, object> Obj(Dictionary<string, object> o, string key)
        {
            object v;
            // Null both for a missing key and for a value of another type.
            return o != null && o.TryGetValue(key, out v) ? v as Dictionary<string, object> : null;
        }

        public static List<object> Arr(Dictionary<string, object> o, string key)
        {
            object v;
            return o != null && o.TryGetValue(key, out v) ? v as List<object> : null;
        }

        public static List<string> StrList(Dictionary<string, object> o, string key)
        {
            var a = Arr(o, key);
            // Nulls are dropped and other items converted: [1, "a", null] gives ["1", "a"]. The
            // result is null when the key is absent.
            return a?.Where(x => x != null).Select(x => Convert.ToString(x, CultureInfo.InvariantCulture)).ToList();
        }

        public static bool Bool(Dictionary<string, object> o, string key, bool fallback)
        {
            object v;
            return o != null && o.TryGetValue(key, out v) && v is bool ? (bool)v : fallback;
        }

        public static int Int(Dictionary<string, object> o, string key, int fallback)
        {
            object v;
            // Only an int counts: a number beyond int range (a long) or one written as "3.0" (a
            // double) gives the fallback.
            return o != null && o.TryGetValue(key, out v) && v is int ? (int)v : fallback;
        }

        private static object ReadValue(string s, ref int i)
        {
            SkipSpace(s, ref i);
            if (i >= s.Length) throw Bad(s, i, "unexpected end");
            char c = s[i];
            if (c == '{') return ReadObject(s, ref i);
            if (c == '[') return ReadArray(s, ref i);
            if (c == '"') return ReadString(s, ref i);
            if (Word(s, ref i, "true")) return true;
            if (Word(s, ref i, "false")) return false;
            if (Word(s, ref i, "null")) return null;
            // A number has to start with '-' or a digit, so a leading '+' or '.' is rejected here.
            if (c == '-' || (c >= '0' && c <= '9')) return ReadNumber(s, ref i);
            throw Bad(s, i, "unexpected '" + c + "'");
        }

        private static Dictionary<string, object> ReadObject(string s, ref int i)
        {
            // Names are compared ordinally, and with a duplicate name the last value wins.
            var o = new Dictionary<string, object>(StringComparer.Ordinal);
            i++;
            SkipSpace(s, ref i);
            // The empty object is handled before the loop. A trailing comma such as {"a":1,} fails
            // with "a name expected".
            if (i < s.Length && s[i] == '}') { i++; return o; }
            while (true)
            {
                SkipSpace(s, ref i);
                if (i >= s.Length || s[i] != '"') throw Bad(s, i, "a name expected");
                string key = ReadString(s, ref i);
                SkipSpace(s, ref i);
                if (i >= s.Length || s[i] != ':') throw Bad(s, i, "':' expected");
                i++;
                o[key] = ReadValue(s, ref i);
                SkipSpace(s, ref i);
                if (i < s.Length && s[i] == ',') { i++; continue; }
                if (i < s.Length && s[i] == '}') { i++; return o; }
                throw Bad(s, i, "',' or '}' expected");
            }
        }

        private static List<object> ReadArray(string s, ref int i)
        {
            var a = new List<object>();
            i++;
            SkipSpace(s, ref i);
            // Likewise "[1,]" fails, because ReadValue then meets ']'.
            if (i < s.Length && s[i] == ']') { i++; return a; }
            while (true)
            {
                a.Add(ReadValue(s, ref i));
                SkipSpace(s, ref i);
                if (i < s.Length && s[i] == ',') { i++; continue; }
                if (i < s.Length && s[i] == ']') { i++; return a; }
                throw Bad(s, i, "',' or ']' expected");
            }
        }

        private static string ReadString(string s, ref int i)
        {
            var sb = new StringBuilder();
            i++;
            while (true)
            {
                if (i >= s.Length) throw Bad(s, i, "unterminated string");
                char c = s[i++];
                if (c == '"') return sb.ToString();
                // Raw characters below a space must be escaped; the error points at the character
                // itself.
                if (c < ' ') throw Bad(s, i - 1, "control character in a string");
                if (c != '\\') { sb.Append(c); continue; }
                if (i >= s.Length) throw Bad(s, i, "unterminated string");
                char e = s[i++];
                switch (e)
                {
                    case '"': case '\\': case '/': sb.Append(e); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case 'u':
                        int code;
                        if (i + 4 > s.Length || !int.TryParse(s.Substring(i, 4), NumberStyles.HexNumber,
                                CultureInfo.InvariantCulture, out code))
                            throw Bad(s, i, "bad \\u escape");
                        sb.Append((char)code);
                        i += 4;
                        break;
                    default: throw Bad(s, i - 1, "bad escape");
                }
            }
        }

        private static object ReadNumber(string s, ref int i)
        {
            int start = i;
            while (i < s.Length && "+-0123456789.eE".IndexOf(s[i]) >= 0) i++;
            // The run of number characters is taken greedily and then checked by TryParse, so
            // "1-2" fails as a bad number.
            string t = s.Substring(start, i - start);
            int n; long l; double d;
            // "42" gives an int and "3000000000" a long. "1e3" fails both integer parses (only a
            // sign is allowed) and becomes the double 1000.
            if (int.TryParse(t, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out n)) return n;
            if (long.TryParse(t, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out l)) return l;
            if (double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out d)) return d;
            throw Bad(s, start, "bad number");
        }

        private static bool Word(string s, ref int i, string word)
        {
            // A literal cut short at the end of the text, such as "tru", compares unequal and is
            // not taken as the word.
            if (string.CompareOrdinal(s, i, word, 0, word.Length) != 0) return false;
            i += word.Length;
            return true;
        }

        private static void SkipSpace(string s, ref int i)
        {
            while (i < s.Length && (s[i] == ' ' || s[i] == '\t' || s[i] == '\r' || s[i] == '\n' || s[i] == '\uFEFF')) i++;
        }

        private static FormatException Bad(string s, int i, string what)
        {
            // The position is a character index into the whole text.
            return new FormatException("JSON: " + what + " at position " + i);
        }

        // ---------------------------------------------------------------- writing

        /// <summary>Indented JSON text; dictionaries keep their own order (a sorted one stays sorted).</summary>
        public static string Write(object value)
        {
            var sb = new StringBuilder();
            WriteValue(sb, value, "");
            return sb.ToString();
        }

        private static void WriteValue(StringBuilder sb, object v, string indent)
        {
            // The order of the tests matters: string comes before IEnumerable (a string enumerates
            // chars) and IDictionary comes before IEnumerable. DateTime uses the round-trip "o"
            // format and doubles use "R". Any other type is written as its string.
            if (v == null) sb.Append("null");
            else if (v is string) WriteString(sb, (string)v);
            else if (v is bool) sb.Append((bool)v ? "true" : "false");
            else if (v is DateTime) WriteString(sb, ((DateTime)v).ToString("o", CultureInfo.InvariantCulture));
            else if (v is int || v is long || v is uint || v is short || v is byte)
                sb.Append(Convert.ToString(v, CultureInfo.InvariantCulture));
            else if (v is double || v is float || v is decimal)
                sb.Append(Convert.ToDouble(v).ToString("R", CultureInfo.InvariantCulture));
            else if (v is IDictionary)
            {
                var d = (IDictionary)v;
                // Empty containers are written compactly as {} or [].
                if (d.Count == 0) { sb.Append("{}"); return; }
                string inner = indent + "  ";
                sb.Append("{\n");
                bool first = true;
                foreach (DictionaryEntry kv in d)
                {
                    if (!first) sb.Append(",\n");
                    first = false;
                    sb.Append(inner);
                    // Keys of any type are written as strings.
                    WriteString(sb, Convert.ToString(kv.Key, CultureInfo.InvariantCulture));
                    sb.Append(": ");
                    WriteValue(sb, kv.Value, inner);
                }
                // The closing brace goes on its own line at the parent's indent: {"a":[1]} becomes
                // {, then   "a": [, then     1, then   ], then }.
                sb.Append("\n").Append(indent).Append("}");
            }
            else if (v is IEnumerable)
            {
                // The items are listed first so that the empty case can be found before anything
                // is written.
                var items = ((IEnumerable)v).Cast<object>().ToList();
                if (items.Count == 0) { sb.Append("[]"); return; }
                string inner = indent + "  ";
                sb.Append("[\n");
                for (int k = 0; k < items.Count; k++)
                {
                    if (k > 0) sb.Append(",\n");
                    sb.Append(inner);
                    WriteValue(sb, items[k], inner);
                }
                sb.Append("\n").Append(indent).Append("]");
            }
            else WriteString(sb, Convert.ToString(v, CultureInfo.InvariantCulture));
        }

        private static void WriteString(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }
    }
}
