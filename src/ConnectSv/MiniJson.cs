/*
 * Converts between JSON text and plain .NET values with a recursive-descent parser. Parse starts
 * value at index 0, which picks obj, arr, str, num or a literal by the first non-space character.
 * Every reader shares one index by ref and leaves it just past what it read, and obj and arr call
 * value for each member. Malformed text throws, and Parse turns those exceptions into null.
 * EscapeString goes the other way, quoting one string for output.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace ConnectSv
{
    // JSON toi gian: object -> Dictionary<string, object>, array -> List<object>,
    // so nguyen -> long, so thuc -> double, true/false -> bool, null -> null.
    public static class MiniJson
    {
        // Chuoi sai cu phap -> null (khong throw), caller kiem tra bang "as".
        public static object Parse(string json)
        {
            if (json == null) return null;
            int i = 0;
            try
            {
                // Trailing text fails the whole parse: for "1 2", value stops at i = 1 and
                // skipSpace moves i to 2. That is not the length 3, so the result is null.
                object v = value(json, ref i);
                skipSpace(json, ref i);
                return i == json.Length ? v : null;
            }
            catch (FormatException) { return null; }
            catch (IndexOutOfRangeException) { return null; }
        }

        // Tra ve chuoi JSON co ca dau ngoac kep.
        public static string EscapeString(string s)
        {
            // Null becomes the bare JSON literal, without quotes.
            if (s == null) return "null";
            var sb = new StringBuilder(s.Length + 2).Append('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    case '\b': sb.Append("\\b"); break;
                    case '\f': sb.Append("\\f"); break;
                    default:
                        if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            }
            return sb.Append('"').ToString();
        }

        static void skipSpace(string s, ref int i)
        {
            while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
        }

        static object value(string s, ref int i)
        {
            skipSpace(s, ref i);
            // Empty or all-whitespace input fails here with IndexOutOfRangeException, which Parse
            // maps to null.
            char c = s[i];
            if (c == '{') return obj(s, ref i);
            if (c == '[') return arr(s, ref i);
            if (c == '"') return str(s, ref i);
            if (c == '-' || char.IsDigit(c)) return num(s, ref i);
            // word moves i only on a match, so each failed test leaves i at the literal's start
            // for the next test.
            if (word(s, ref i, "true")) return true;
            if (word(s, ref i, "false")) return false;
            if (word(s, ref i, "null")) return null;
            throw new FormatException();
        }

        static bool word(string s, ref int i, string w)
        {
            if (string.CompareOrdinal(s, i, w, 0, w.Length) != 0) return false;
            i += w.Length;
            return true;
        }

        static Dictionary<string, object> obj(string s, ref int i)
        {
            var d = new Dictionary<string, object>();
            i++;
            skipSpace(s, ref i);
            // The opening brace is skipped, so "{ }" returns an empty dictionary at once.
            if (s[i] == '}') { i++; return d; }
            while (true)
            {
                skipSpace(s, ref i);
                if (s[i] != '"') throw new FormatException();
                string key = str(s, ref i);
                skipSpace(s, ref i);
                if (s[i++] != ':') throw new FormatException();
                // A repeated key keeps its last value, since the indexer overwrites.
                d[key] = value(s, ref i);
                skipSpace(s, ref i);
                char c = s[i++];
                if (c == '}') return d;
                // Only '}' or ',' may follow a member, and after ',' a key must come, so
                // "{"a":1,}" throws.
                if (c != ',') throw new FormatException();
            }
        }

        static List<object> arr(string s, ref int i)
        {
            var list = new List<object>();
            i++;
            skipSpace(s, ref i);
            if (s[i] == ']') { i++; return list; }
            while (true)
            {
                list.Add(value(s, ref i));
                skipSpace(s, ref i);
                char c = s[i++];
                if (c == ']') return list;
                // As with objects, a trailing comma fails: "[1,]" makes value see ']' and throw.
                if (c != ',') throw new FormatException();
            }
        }

        static string str(string s, ref int i)
        {
            var sb = new StringBuilder();
            i++;
            while (true)
            {
                // An unterminated string runs off the end and throws IndexOutOfRangeException.
                char c = s[i++];
                if (c == '"') return sb.ToString();
                if (c != '\\') { sb.Append(c); continue; }
                c = s[i++];
                switch (c)
                {
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'u':
                        sb.Append((char)int.Parse(s.Substring(i, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
                        i += 4;
                        break;
                    default: sb.Append(c); break;   // \" \\ \/
                }
            }
        }

        static object num(string s, ref int i)
        {
            int start = i;
            while (i < s.Length && "+-0123456789.eE".IndexOf(s[i]) >= 0) i++;
            string n = s.Substring(start, i - start);
            long l;
            // The scan does not check character order, so the parse decides. "12" gives 12L, while
            // "1.5" and "1e3" fail as long and give 1.5 and 1000.0. "1-2" fails both and throws
            // FormatException.
            if (long.TryParse(n, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out l)) return l;
            return double.Parse(n, NumberStyles.Float, CultureInfo.InvariantCulture);
        }
    }
}
