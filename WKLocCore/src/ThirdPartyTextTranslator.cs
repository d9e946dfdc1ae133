using System;
using System.Text.RegularExpressions;

namespace WKLoc.Core
{
    /// <summary>Process-and-drop policy for runtime strings from third-party mods.
    /// Pure: the caller supplies the resolve/capture sinks (cache lookup + translation collection).</summary>
    public static class ThirdPartyTextTranslator
    {
        private static readonly Regex Cyrillic = new Regex(@"[\u0400-\u04FF]", RegexOptions.Compiled);

        // Без совпадения пробуется lowercase-ключ: строки, различающиеся только регистром, находят одну запись.
        public static string TranslateOrCapture(string s, Func<string, string> resolve,
            Action<string> capture)
        {
            // Whitespace-only strings, and any string containing a character from the Cyrillic
            // block, pass through untouched.
            if (string.IsNullOrWhiteSpace(s) || Cyrillic.IsMatch(s)) return s;
            string translated = resolve(s);
            if (translated == null)
            {
                string lower = s.ToLowerInvariant();
                // The lookup is retried only when lowercasing changed something, so an
                // all-lowercase miss costs one lookup.
                if (lower != s) translated = resolve(lower);
            }
            if (translated != null) return translated;
            // capture receives the original casing, not the lowercased form.
            capture(s); // collector не режет кириллицу сам — фильтр выше обязателен
            return s;
        }
    }
}
