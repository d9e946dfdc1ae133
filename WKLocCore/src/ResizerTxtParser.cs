using System.Collections.Generic;

namespace WKLoc.Core
{
    /// <summary>Parser for sprite/texture rename lists (`resizer.txt`). Format: each line `OriginalName = OutputName`
    /// (no `r:` prefix, no quoting — just `=` separator). Trim whitespace around both sides.
    /// Stop-comments (`#`, `//`) are NOT supported — every line is data; keys containing `#` would otherwise be truncated.</summary>
    public static class ResizerTxtParser
    {
        public static Dictionary<string, string> Parse(IEnumerable<string> lines)
        {
            var result = new Dictionary<string, string>(System.StringComparer.Ordinal);
            foreach (var raw in lines)
            {
                if (string.IsNullOrEmpty(raw)) continue;
                var line = raw.TrimEnd('\r', '\n');
                int idx = line.IndexOf('=');
                // Skips lines with no '=' or starting with it. Only the first '=' splits, so the
                // output name may itself contain '='.
                if (idx <= 0) continue;
                var key = line.Substring(0, idx).Trim();
                var value = line.Substring(idx + 1).Trim();
                if (key.Length == 0 || value.Length == 0) continue;
                // A repeated original name keeps the value from its last line.
                result[key] = value;
            }
            return result;
        }
    }
}
