/*
 * Writes object graphs as JSON text and parses JSON text back into Dictionary<string, object>,
 * List<object>, string, bool, long, double and null. Both directions enforce fixed caps on total
 * length, string length, collection size, nesting depth, number length and value count. Serialize
 * recurses with one shared value counter and checks the output length after each value and string.
 * Parse hands the text to a single-use Parser that moves one index forward through it. The Get
 * helpers read typed members from parsed objects, returning a default for a missing key and
 * throwing on a wrong type.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;

namespace KeyPress {
internal static class Json {
    public const int MaxInputLength = 1048576;
    public const int MaxStringLength = 65536;
    public const int MaxCollectionLength = 4096;
    public const int MaxDepth = 32;
    public const int MaxNumberLength = 128;
    public const int MaxValueCount = 16384;

    /// <summary>
    /// Serialise an object to a JSON string. Supports IDictionary/IEnumerable/
    /// string/bool/char/all primitive numerics/null. Other types are
    /// serialized by their public readable fields and properties. Throws
    /// JsonException on invalid structure, non-finite numbers or pathological size.
    /// </summary>
    public static string Serialize(object value) {
        // Every exception raised while writing, including the specific JsonException codes below
        // and errors from reflected getters, reaches the caller only as json-serialization-failed.
        try {
            StringBuilder sb = new StringBuilder();
            int values = 0;
            WriteValue(sb, value, 0, ref values);
            return sb.ToString();
        } catch (Exception) {
            throw new JsonException("json-serialization-failed");
        }
    }

    private static void WriteValue(StringBuilder sb, object v, int depth, ref int values) {
        // The counter is passed by ref through the whole graph, so it caps values in total rather
        // than per collection.
        if (++values > MaxValueCount) throw new JsonException("json-value-limit");
        if (v == null) { sb.Append("null"); }
        else if (v is bool) { sb.Append((bool)v ? "true" : "false"); }
        else if (v is string) { WriteString(sb, (string)v); }
        else if (v is char) { WriteString(sb, v.ToString()); }
        else if (v is double || v is float || v is int || v is long || v is short
                 || v is sbyte || v is uint || v is ulong || v is ushort || v is byte
                 || v is decimal) {
            if ((v is double && (double.IsNaN((double)v) || double.IsInfinity((double)v)))
                || (v is float && (float.IsNaN((float)v) || float.IsInfinity((float)v)))) {
                throw new JsonException("json-nonfinite-number");
            }
            // Doubles and floats use the round-trip format, so parsing the text gives back the
            // same value. Integers and decimals use their default invariant form; for example,
            // 1.5m is written as 1.5.
            sb.Append(((IFormattable)v).ToString(v is double || v is float ? "R" : null,
                CultureInfo.InvariantCulture));
        }
        else if (v is System.Collections.IDictionary) {
            // Depth is checked only for containers, so a scalar inside the deepest allowed
            // container is still written.
            if (depth >= MaxDepth) throw new JsonException("json-depth-limit");
            sb.Append('{');
            bool first = true;
            int count = 0;
            HashSet<string> names = new HashSet<string>(StringComparer.Ordinal);
            // Keys must be strings and unique under ordinal comparison; a non-string key or a
            // repeated key fails the whole call.
            foreach (System.Collections.DictionaryEntry e in (System.Collections.IDictionary)v) {
                string key = e.Key as string;
                if (key == null || !names.Add(key)) throw new JsonException("json-invalid-object-key");
                // The limit is hit on the 4097th entry, before that entry is written.
                if (++count > MaxCollectionLength) throw new JsonException("json-collection-limit");
                if (!first) sb.Append(',');
                first = false;
                WriteString(sb, key);
                sb.Append(':');
                WriteValue(sb, e.Value, depth + 1, ref values);
            }
            sb.Append('}');
        }
        else if (v is System.Collections.IEnumerable) {
            if (depth >= MaxDepth) throw new JsonException("json-depth-limit");
            sb.Append('[');
            bool first = true;
            int count = 0;
            foreach (object e in (System.Collections.IEnumerable)v) {
                if (++count > MaxCollectionLength) throw new JsonException("json-collection-limit");
                if (!first) sb.Append(',');
                first = false;
                WriteValue(sb, e, depth + 1, ref values);
            }
            sb.Append(']');
        } else {
            if (depth >= MaxDepth) throw new JsonException("json-depth-limit");
            // Serialize other objects by exposed state, never by
            // emitting their type name as the representation.
            sb.Append('{');
            // Fields are written before properties and share one name set, so a property with the
            // same name as a field throws.
            HashSet<string> names = new HashSet<string>(StringComparer.Ordinal);
            foreach (FieldInfo f in v.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance)) {
                if (!names.Add(f.Name)) throw new JsonException("json-invalid-object-key");
                if (names.Count > MaxCollectionLength) throw new JsonException("json-collection-limit");
                // The name was already added, so a count above one means an earlier member was
                // written and a comma is needed.
                if (names.Count > 1) sb.Append(',');
                WriteString(sb, f.Name);
                sb.Append(':');
                WriteValue(sb, f.GetValue(v), depth + 1, ref values);
            }
            foreach (PropertyInfo p in v.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)) {
                // Write-only properties and indexers are skipped, since they cannot be read
                // without arguments.
                if (p.GetGetMethod() == null || p.GetIndexParameters().Length > 0) continue;
                if (!names.Add(p.Name)) throw new JsonException("json-invalid-object-key");
                if (names.Count > MaxCollectionLength) throw new JsonException("json-collection-limit");
                if (names.Count > 1) sb.Append(',');
                WriteString(sb, p.Name);
                sb.Append(':');
                WriteValue(sb, p.GetValue(v, null), depth + 1, ref values);
            }
            sb.Append('}');
        }
        // Checked after each value, so an oversized result fails as soon as it passes the limit,
        // not after the whole graph is written.
        CheckOutput(sb);
    }

    private static void CheckOutput(StringBuilder sb) {
        if (sb.Length > MaxInputLength) throw new JsonException("json-output-limit");
    }

    private static void WriteString(StringBuilder sb, string s) {
        // The limit applies to the unescaped length. Escaping can make the written text up to six
        // times longer, and CheckOutput then bounds that.
        if (s.Length > MaxStringLength) throw new JsonException("json-string-limit");
        sb.Append('"');
        foreach (char c in s) {
            switch (c) {
                case '"': sb.Append("\\\""); break;
                case '\\': sb.Append("\\\\"); break;
                case '\b': sb.Append("\\b"); break;
                case '\f': sb.Append("\\f"); break;
                case '\n': sb.Append("\\n"); break;
                case '\r': sb.Append("\\r"); break;
                case '\t': sb.Append("\\t"); break;
                default:
                    if (c < 0x20 || char.IsSurrogate(c)) {
                        sb.Append("\\u");
                        sb.Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                    } else {
                        sb.Append(c);
                    }
                    break;
            }
        }
        sb.Append('"');
        CheckOutput(sb);
    }

    /// <summary>
    /// Parse a JSON string into a dictionary (string keys) / list / primitives.
    /// Throws JsonException on malformed or oversized input.
    /// </summary>
    public static object Parse(string json) {
        if (json == null) throw new JsonException("json-null-input");
        // The length limit is checked on the raw text before any parsing work begins.
        if (json.Length > MaxInputLength) throw new JsonException("json-input-limit");
        return new Parser(json).Parse();
    }

    /// <summary>
    /// Helper for dict access - throws JsonException unless the value is a
    /// parsed object.
    /// </summary>
    public static Dictionary<string, object> GetDict(object o) {
        // Parse builds every JSON object as a Dictionary<string, object>, so this accepts any
        // parsed object and rejects arrays, scalars and null.
        Dictionary<string, object> dict = o as Dictionary<string, object>;
        if (dict == null) throw new JsonException("json-expected-object");
        return dict;
    }

    public static List<object> GetList(object o) {
        List<object> list = o as List<object>;
        if (list == null) throw new JsonException("json-expected-array");
        return list;
    }

    public static string GetString(object o, string key, string def) {
        Dictionary<string, object> dict = GetDict(o);
        object value;
        if (!dict.TryGetValue(key, out value)) return def;
        // A JSON null under the key is not a string, so it throws instead of returning the
        // default.
        if (!(value is string)) throw new JsonException("json-expected-string");
        return (string)value;
    }

    public static int GetInt(object o, string key, int def) {
        Dictionary<string, object> dict = GetDict(o);
        object value;
        if (!dict.TryGetValue(key, out value)) return def;
        // Parsed integers arrive as long. A value written with a fraction or exponent, such as
        // 1.0, arrives as a double and is rejected.
        if (!(value is long || value is int)) throw new JsonException("json-expected-integer");
        long result = value is long ? (long)value : (int)value;
        if (result < int.MinValue || result > int.MaxValue) throw new JsonException("json-integer-range");
        return (int)result;
    }

    public static bool GetBool(object o, string key, bool def) {
        Dictionary<string, object> dict = GetDict(o);
        object value;
        if (!dict.TryGetValue(key, out value)) return def;
        if (!(value is bool)) throw new JsonException("json-expected-boolean");
        return (bool)value;
    }

    internal class JsonException : Exception {
        public JsonException(string msg) : base(msg) {}
    }

    /// <summary>
    /// Holds the source text and one forward-only index; each instance serves a single parse.
    /// </summary>
    private class Parser {
        private readonly string s;
        private int i;
        /// <summary>
        /// Counts the values parsed so far across all nesting levels; it is checked against
        /// MaxValueCount.
        /// </summary>
        private int values;
        public Parser(string src) { s = src; i = 0; }

        public object Parse() {
            SkipWs();
            object v = ParseValue(0);
            SkipWs();
            // Anything left after the value and its trailing whitespace, such as a second value,
            // is an error.
            if (i < s.Length) throw new JsonException("json-trailing-input");
            return v;
        }

        private void SkipWs() {
            while (i < s.Length) {
                char c = s[i];
                // Only these four characters count as whitespace, as in the JSON grammar.
                if (c == ' ' || c == '\t' || c == '\n' || c == '\r') i++;
                else break;
            }
        }

        private object ParseValue(int depth) {
            SkipWs();
            if (++values > MaxValueCount) throw new JsonException("json-value-limit");
            if (i >= s.Length) throw new JsonException("json-unexpected-end");
            char c = s[i];
            if (c == '{' || c == '[') {
                // The root is at depth 0, so at most 32 nested containers are allowed; a 33rd
                // opening bracket throws.
                if (depth >= MaxDepth) throw new JsonException("json-depth-limit");
                return c == '{' ? (object)ParseObject(depth) : ParseArray(depth);
            }
            if (c == '"') return ParseString();
            if (c == 't') { ExpectWord("true"); return true; }
            if (c == 'f') { ExpectWord("false"); return false; }
            if (c == 'n') { ExpectWord("null"); return null; }
            if (c == '-' || IsDigit(c)) return ParseNumber();
            throw new JsonException("json-invalid-value");
        }

        private void ExpectWord(string w) {
            // Only the literal itself is matched. Text joined to it, as in truex, fails later as
            // trailing input or a missing separator.
            if (s.Length - i < w.Length || string.CompareOrdinal(s, i, w, 0, w.Length) != 0) {
                throw new JsonException("json-invalid-literal");
            }
            i += w.Length;
        }

        private object ParseObject(int depth) {
            Dictionary<string, object> d = new Dictionary<string, object>(StringComparer.Ordinal);
            i++; // consume {
            SkipWs();
            if (i < s.Length && s[i] == '}') { i++; return d; }
            while (true) {
                SkipWs();
                if (i >= s.Length || s[i] != '"') throw new JsonException("json-expected-key");
                string key = ParseString();
                if (d.ContainsKey(key)) throw new JsonException("json-duplicate-key");
                // The count is checked before the new key is stored, so the 4097th distinct key
                // throws.
                if (d.Count >= MaxCollectionLength) throw new JsonException("json-collection-limit");
                SkipWs();
                if (i >= s.Length || s[i] != ':') throw new JsonException("json-expected-colon");
                i++; // consume :
                object value = ParseValue(depth + 1);
                d[key] = value;
                SkipWs();
                if (i >= s.Length) throw new JsonException("json-unclosed-object");
                // After a comma the loop demands another key, so a trailing comma before } fails
                // as json-expected-key.
                if (s[i] == ',') { i++; continue; }
                else if (s[i] == '}') { i++; return d; }
                else throw new JsonException("json-expected-object-separator");
            }
        }

        private object ParseArray(int depth) {
            List<object> list = new List<object>();
            i++; // consume [
            SkipWs();
            if (i < s.Length && s[i] == ']') { i++; return list; }
            while (true) {
                if (list.Count >= MaxCollectionLength) throw new JsonException("json-collection-limit");
                object v = ParseValue(depth + 1);
                list.Add(v);
                SkipWs();
                if (i >= s.Length) throw new JsonException("json-unclosed-array");
                // A comma loops back to ParseValue, so a trailing comma before ] fails there as
                // json-invalid-value.
                if (s[i] == ',') { i++; continue; }
                else if (s[i] == ']') { i++; return list; }
                else throw new JsonException("json-expected-array-separator");
            }
        }

        private string ParseString() {
            StringBuilder sb = new StringBuilder();
            i++; // consume opening "
            while (i < s.Length) {
                char c = s[i];
                if (c == '"') { i++; return sb.ToString(); }
                if (c == '\\') {
                    i++;
                    if (i >= s.Length) throw new JsonException("json-unclosed-escape");
                    char esc = s[i];
                    switch (esc) {
                        case '"': sb.Append('"'); i++; break;
                        case '\\': sb.Append('\\'); i++; break;
                        case '/': sb.Append('/'); i++; break;
                        case 'b': sb.Append('\b'); i++; break;
                        case 'f': sb.Append('\f'); i++; break;
                        case 'n': sb.Append('\n'); i++; break;
                        case 'r': sb.Append('\r'); i++; break;
                        case 't': sb.Append('\t'); i++; break;
                        case 'u':
                            // i points at the u, so the four hex digits sit at i+1 to i+4 and must
                            // all lie inside the text.
                            if (i + 4 >= s.Length) throw new JsonException("json-invalid-unicode-escape");
                            int hex = 0;
                            for (int k = 0; k < 4; k++) {
                                char hc = s[i + 1 + k];
                                int nib;
                                if (hc >= '0' && hc <= '9') nib = hc - '0';
                                else if (hc >= 'a' && hc <= 'f') nib = hc - 'a' + 10;
                                else if (hc >= 'A' && hc <= 'F') nib = hc - 'A' + 10;
                                else throw new JsonException("json-invalid-unicode-escape");
                                hex = hex * 16 + nib;
                            }
                            // Each escape yields one UTF-16 unit as is. A pair of escapes for a
                            // surrogate pair becomes two chars, and a lone half is kept without
                            // any check.
                            sb.Append((char)hex);
                            // Skips the u and its four digits.
                            i += 5;
                            break;
                        default: throw new JsonException("json-invalid-escape");
                    }
                    if (sb.Length > MaxStringLength) {
                        throw new JsonException("json-string-limit");
                    }
                } else {
                    // Raw control characters below 0x20 must be escaped. Other characters,
                    // including unpaired surrogates, are copied as they are.
                    if (c < 0x20) throw new JsonException("json-unescaped-control");
                    sb.Append(c);
                    if (sb.Length > MaxStringLength) {
                        throw new JsonException("json-string-limit");
                    }
                    i++;
                }
            }
            throw new JsonException("json-unclosed-string");
        }

        private object ParseNumber() {
            int start = i;
            bool hasDot = false;
            if (s[i] == '-') i++;
            if (i >= s.Length || !IsDigit(s[i])) throw new JsonException("json-invalid-number");
            // A leading zero may not be followed by another digit, so 0 and 0.5 pass but 012
            // throws.
            if (s[i] == '0') { i++; if (i < s.Length && IsDigit(s[i])) throw new JsonException("json-invalid-number"); }
            else while (i < s.Length && IsDigit(s[i])) i++;
            if (i < s.Length && s[i] == '.') {
                hasDot = true;
                i++;
                int fractionStart = i;
                while (i < s.Length && IsDigit(s[i])) i++;
                if (i == fractionStart) throw new JsonException("json-invalid-number");
            }
            if (i < s.Length && (s[i] == 'e' || s[i] == 'E')) {
                // An exponent also sends the number to double parsing, so 1e2 gives the double
                // 100, not a long.
                hasDot = true;
                i++;
                if (i < s.Length && (s[i] == '+' || s[i] == '-')) i++;
                int exponentStart = i;
                while (i < s.Length && IsDigit(s[i])) i++;
                if (i == exponentStart) throw new JsonException("json-invalid-number");
            }
            // Length is checked after scanning; up to 128 characters, counting the sign, dot and
            // exponent, are allowed.
            if (i - start > MaxNumberLength) throw new JsonException("json-number-limit");
            string sub = s.Substring(start, i - start);
            long l;
            // An integer too large for long falls through to double: 9223372036854775808 becomes
            // about 9.22e18 and loses its exact value.
            if (!hasDot && long.TryParse(sub, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out l)) {
                return l;
            }
            double dbl;
            // A number outside the double range, such as 1e400, either fails to parse or becomes
            // infinity, and both cases are rejected.
            if (!double.TryParse(sub, NumberStyles.Float, CultureInfo.InvariantCulture, out dbl) || double.IsInfinity(dbl) || double.IsNaN(dbl)) {
                throw new JsonException("json-invalid-number");
            }
            return dbl;
        }

        private static bool IsDigit(char c) { return c >= '0' && c <= '9'; }
    }
}
}
