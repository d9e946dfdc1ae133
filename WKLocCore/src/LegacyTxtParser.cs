/*
 * Reads a line-based translation file into a TranslationData. Lines starting with # are level
 * directives, sr:" and r:" lines add splitter and regex entries, and any other line with an
 * unescaped = becomes an exact key/value pair. Directives only change a running level set. The
 * first stored entry copies that set into Levels, so any #set or #unset after it has no effect on
 * the result. Lines without = and lines that give an empty key are skipped.
 */
using System.Collections.Generic;

namespace WKLoc.Core
{
    public static class LegacyTxtParser
    {
        private static readonly string RegexPrefix = "r:\"";
        private static readonly string SplitPrefix = "sr:\"";
        private static readonly string QuoteEq = "\"=";
        private static readonly string EscapedEq = @"\=";
        private const char Backslash = '\\';
        private const char Quote = '"';

        public static TranslationData Parse(IEnumerable<string> lines)
        {
            var data = new TranslationData();
            var levels = new HashSet<int>();
            bool levelsCaptured = false;

            foreach (var raw in lines)
            {
                if (string.IsNullOrEmpty(raw)) continue;
                // Trailing CR/LF are removed so input that keeps line ends still parses; a line
                // made only of them is then skipped.
                var line = raw.TrimEnd('\r', '\n');
                if (line.Length == 0) continue;

                if (line[0] == '#')
                {
                    ApplyDirective(line, levels);
                    continue;
                }

                if (line.StartsWith(SplitPrefix))
                {
                    ParseRegex(line, SplitPrefix, data.SplitterRegex);
                    CaptureLevels(levels, data, ref levelsCaptured);
                    continue;
                }

                if (line.StartsWith(RegexPrefix))
                {
                    ParseRegex(line, RegexPrefix, data.Regex);
                    CaptureLevels(levels, data, ref levelsCaptured);
                    continue;
                }

                var idx = IndexOfUnescapedEquals(line);
                if (idx >= 0)
                {
                    var key = Unescape(line.Substring(0, idx));
                    var value = Unescape(line.Substring(idx + 1));
                    if (key.Length > 0)
                    {
                        data.Exact[key] = value;
                        CaptureLevels(levels, data, ref levelsCaptured);
                    }
                }
            }

            return data;
        }

        private static void ApplyDirective(string line, HashSet<int> levels)
        {
            var words = line.Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
            // A directive needs a command, the word level and at least one number list; "#set
            // level 1,2 3" adds 1, 2 and 3, and non-numeric parts or unknown commands change
            // nothing.
            if (words.Length < 3) return;
            var cmd = words[0].ToLowerInvariant();
            if (words[1].ToLowerInvariant() != "level") return;
            for (int i = 2; i < words.Length; i++)
            {
                foreach (var part in words[i].Split(','))
                {
                    if (!int.TryParse(part, out var n)) continue;
                    if (cmd == "#set") levels.Add(n);
                    else if (cmd == "#unset") levels.Remove(n);
                }
            }
        }

        private static void CaptureLevels(HashSet<int> levels, TranslationData data, ref bool captured)
        {
            if (captured) return;
            captured = true;
            // An empty set leaves Levels at its empty default.
            if (levels.Count > 0) data.Levels = new List<int>(levels).ToArray();
        }

        private static void ParseRegex(string line, string prefix, Dictionary<string, string> target)
        {
            // pattern runs from prefix up to the first "\"=" ; value follows, optionally quoted
            var idx = line.IndexOf(QuoteEq, prefix.Length);
            if (idx < 0) return;
            // For r:"a\d+"="b" the pattern is a\d+ and rest is "b", which becomes b once its
            // quotes are stripped.
            var pattern = Unescape(line.Substring(prefix.Length, idx - prefix.Length));
            var rest = line.Substring(idx + QuoteEq.Length);
            // strip the surrounding quotes when both are present
            if (rest.Length >= 2 && rest[0] == Quote && rest[rest.Length - 1] == Quote)
            {
                rest = rest.Substring(1, rest.Length - 2);
            }
            var value = Unescape(rest);
            if (pattern.Length == 0) return;
            target[pattern] = value;
        }

        private static int IndexOfUnescapedEquals(string s)
        {
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] == '=')
                {
                    // An = in the first position still counts as the separator; the key is then
                    // empty and Parse skips the line.
                    if (i == 0) return i;
                    // An = with a backslash before it is treated as escaped, and Unescape later
                    // turns it back into a plain =.
                    if (s[i - 1] != Backslash) return i;
                }
            }
            return -1;
        }

        private static string Unescape(string s)
        {
            // Only \= is unescaped; other backslashes stay as written, so regex escapes such as \d
            // pass through.
            return s.Replace(EscapedEq, "=");
        }
    }
}
