/*
 * Extracts single values from JSON text with a regular expression instead of a parser. Value takes
 * the first "key": match found anywhere in the text, and for a quoted string it passes the
 * captured body to Unescape, which turns escape sequences back into characters.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace WaBridge
{
    // ---------- a tiny JSON reader (no System.Web.Extensions dependency) ----------
    internal static class Json
    {
        // Reads one value of a flat JSON object: a string, true/false/null, or a number.
        // The key is escaped so it is matched as literal text, not as a pattern.
        public static string Value(string json, string key)
        {
            if (string.IsNullOrEmpty(json)) return null;
            // Group 1 holds a quoted string's raw body and steps over escaped quotes; group 2
            // holds a bare literal, so "n": -3.5 gives "-3.5".
            string rx = "\"" + Regex.Escape(key) + "\"\\s*:\\s*(?:\"((?:[^\"\\\\]|\\\\.)*)\"|(true|false|null|-?\\d+(?:\\.\\d+)?))";
            Match m = Regex.Match(json, rx);
            if (!m.Success) return null;
            if (m.Groups[1].Success) return Unescape(m.Groups[1].Value);
            string raw = m.Groups[2].Value;
            // A JSON null returns null, the same result as a missing key.
            return raw == "null" ? null : raw;
        }

        private static string Unescape(string s)
        {
            StringBuilder b = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                // A backslash that ends the string is kept as plain text.
                if (c != '\\' || i == s.Length - 1) { b.Append(c); continue; }
                char n = s[++i];
                switch (n)
                {
                    case 'n':  b.Append('\n'); break;
                    case 'r':  b.Append('\r'); break;
                    case 't':  b.Append('\t'); break;
                    case 'b':  b.Append('\b'); break;
                    case 'f':  b.Append('\f'); break;
                    case 'u':
                        int code;
                        if (i + 4 < s.Length && int.TryParse(s.Substring(i + 1, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out code))
                        { b.Append((char)code); i += 4; }
                        else b.Append('u');
                        break;
                    // This covers \", \\ and \/ by keeping the escaped character as it is.
                    default:   b.Append(n); break;
                }
            }
            return b.ToString();
        }
    }
}
