using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace WKLoc.Core
{
    /// <summary>
    /// All loaded translation files merged into lookup tables. Exact keys are kept under
    /// TextNormalizer.CanonicalKey; a file with Levels (and scoping on) applies only while
    /// CurrentLevel is one of them, and its entries are tried before the global ones.
    /// </summary>
    public sealed class TranslationStore
    {
        /// <summary>A {n} placeholder as Regex.Escape leaves it in a key.</summary>
        private static readonly Regex EscapedPlaceholder = new Regex(@"\\\{(\d+)}", RegexOptions.Compiled);
        /// <summary>A {n} placeholder in a template's value.</summary>
        private static readonly Regex TemplatePlaceholder = new Regex(@"\{(\d+)}", RegexOptions.Compiled);
        private static readonly Regex GroupRef = new Regex(@"\$(\d+)", RegexOptions.Compiled);
        private static readonly Regex AbsoluteSize = new Regex(@"^<size=(\d+(?:\.\d+)?)>", RegexOptions.Compiled | RegexOptions.IgnoreCase);
        private static readonly Regex RichTag = new Regex(@"<[^>]*>", RegexOptions.Compiled);

        private readonly Action<string> _log;
        private readonly Scope _global = new Scope();
        private readonly Dictionary<int, Scope> _levels = new Dictionary<int, Scope>();
        /// <summary>Every exact canonical key of any scope, empty values included.</summary>
        private readonly HashSet<string> _known = new HashSet<string>(StringComparer.Ordinal);
        private readonly Dictionary<string, string> _stringFonts = new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>A translation and the FileFontOverride of the file it came from.</summary>
        private sealed class Entry
        {
            public string Value;
            public string Font;
            public Regex Pattern;
            public string Anchor;
        }

        /// <summary>Entries keyed by canonical key (exact, templates) or pattern text.</summary>
        private sealed class Scope
        {
            public readonly Dictionary<string, Entry> Exact = new Dictionary<string, Entry>(StringComparer.Ordinal);
            public readonly Dictionary<string, Entry> Templates = new Dictionary<string, Entry>(StringComparer.Ordinal);
            public readonly Dictionary<string, Entry> Regex = new Dictionary<string, Entry>(StringComparer.Ordinal);
            public readonly Dictionary<string, Entry> Splitters = new Dictionary<string, Entry>(StringComparer.Ordinal);
        }

        public TranslationStore(Action<string> log = null)
        {
            _log = log;
        }

        /// <summary>The active scene's build index.</summary>
        public int CurrentLevel { get; set; }

        public int ExactCount { get; private set; }
        public int RegexCount { get; private set; }

        public void Add(TranslationData data, bool scoping)
        {
            if (data == null) return;
            var scopes = new List<Scope>();
            if (scoping && data.Levels != null && data.Levels.Length > 0)
            {
                foreach (int level in data.Levels)
                {
                    if (!_levels.TryGetValue(level, out Scope s)) _levels[level] = s = new Scope();
                    if (!scopes.Contains(s)) scopes.Add(s);
                }
            }
            else scopes.Add(_global);

            string font = string.IsNullOrWhiteSpace(data.FileFontOverride) ? null : data.FileFontOverride;
            if (data.Exact != null)
            {
                foreach (var kv in data.Exact)
                {
                    string key = TextNormalizer.CanonicalKey(kv.Key);
                    if (key.Length == 0) continue;
                    _known.Add(key);
                    // An empty value is known (not collected again) but translates nothing.
                    if (string.IsNullOrEmpty(kv.Value)) continue;
                    string escaped = Regex.Escape(key);
                    Regex template = EscapedPlaceholder.IsMatch(escaped) ? Compile(EscapedPlaceholder.Replace(escaped, "(?<p$1>.*?)"), kv.Key) : null;
                    foreach (Scope s in scopes)
                    {
                        s.Exact[key] = new Entry { Value = kv.Value, Font = font };
                        if (template != null)
                            s.Templates[key] = new Entry { Value = kv.Value, Font = font, Pattern = template, Anchor = AnchorExtractor.FromTemplateKey(key) };
                    }
                }
            }
            AddPatterns(data.Regex, scopes, s => s.Regex, font);
            AddPatterns(data.SplitterRegex, scopes, s => s.Splitters, font);
            if (data.StringFontOverride != null)
                foreach (var kv in data.StringFontOverride)
                    _stringFonts[TextNormalizer.CanonicalKey(kv.Key)] = kv.Value;
            Recount();
        }

        private void AddPatterns(Dictionary<string, string> patterns, List<Scope> scopes, Func<Scope, Dictionary<string, Entry>> table, string font)
        {
            if (patterns == null) return;
            foreach (var kv in patterns)
            {
                Regex regex = Compile(kv.Key, kv.Key);
                if (regex == null) continue;
                foreach (Scope s in scopes)
                    table(s)[kv.Key] = new Entry { Value = kv.Value ?? "", Font = font, Pattern = regex, Anchor = AnchorExtractor.FromRegex(kv.Key) };
            }
        }

        private Regex Compile(string pattern, string source)
        {
            try { return new Regex(@"\A(?:" + pattern + @")\z", RegexOptions.CultureInvariant); }
            catch (ArgumentException e)
            {
                _log?.Invoke("Skipped invalid pattern '" + source + "': " + e.Message);
                return null;
            }
        }

        private void Recount()
        {
            int exact = 0, regex = 0;
            foreach (Scope s in AllScopes())
            {
                exact += s.Exact.Count;
                regex += s.Regex.Count + s.Splitters.Count;
            }
            ExactCount = exact;
            RegexCount = regex;
        }

        private IEnumerable<Scope> AllScopes()
        {
            yield return _global;
            foreach (Scope s in _levels.Values) yield return s;
        }

        /// <summary>The scope of the current level first, then the global one.</summary>
        private IEnumerable<Scope> ActiveScopes()
        {
            if (_levels.TryGetValue(CurrentLevel, out Scope level)) yield return level;
            yield return _global;
        }

        public bool KnowsCanonical(string key)
        {
            return key != null && _known.Contains(key);
        }

        public string Resolve(string text)
        {
            return Find(text, out _);
        }

        private string Find(string text, out Entry entry)
        {
            entry = null;
            string key = TextNormalizer.CanonicalKey(text);
            if (key.Length == 0) return null;
            foreach (Scope s in ActiveScopes())
                if (s.Exact.TryGetValue(key, out entry)) return Unescape(entry.Value);
            Match m;
            if ((entry = FindMatch(key, s => s.Templates, out m)) != null)
                return Unescape(TemplatePlaceholder.Replace(entry.Value, p =>
                {
                    Group g = m.Groups["p" + p.Groups[1].Value];
                    return g.Success ? g.Value : p.Value;
                }));
            if ((entry = FindMatch(key, s => s.Regex, out m)) != null)
                return Unescape(m.Result(entry.Value));
            if ((entry = FindMatch(key, s => s.Splitters, out m)) != null)
                return Unescape(GroupRef.Replace(entry.Value, g =>
                {
                    int n = int.Parse(g.Groups[1].Value, CultureInfo.InvariantCulture);
                    if (n >= m.Groups.Count) return g.Value;
                    string part = m.Groups[n].Value;
                    // A group spanning the whole text would resolve itself forever.
                    return part == key ? part : (Resolve(part) ?? part);
                }));
            return null;
        }

        /// <summary>
        /// The first entry of the table that matches the whole key, current level first. Only
        /// entries whose anchor occurs in the key are run; an empty anchor always is.
        /// </summary>
        private Entry FindMatch(string key, Func<Scope, Dictionary<string, Entry>> table, out Match match)
        {
            foreach (Scope s in ActiveScopes())
                foreach (Entry e in table(s).Values)
                {
                    if (e.Anchor.Length > 0 && key.IndexOf(e.Anchor, StringComparison.Ordinal) < 0) continue;
                    match = e.Pattern.Match(key);
                    if (match.Success) return e;
                }
            match = null;
            return null;
        }

        /// <summary>Canonical keys write line breaks as backslash + n.</summary>
        private static string Unescape(string value)
        {
            return value.Replace("\\n", "\n");
        }

        public string GetFont(string source)
        {
            if (string.IsNullOrEmpty(source)) return null;
            if (_stringFonts.TryGetValue(TextNormalizer.CanonicalKey(source), out string font)) return font;
            return Find(source, out Entry entry) != null ? entry.Font : null;
        }

        /// <summary>N when the translation opens with an absolute &lt;size=N&gt; tag.</summary>
        public float? GetTextSize(string source)
        {
            string translated = Resolve(source);
            if (translated == null) return null;
            Match m = AbsoluteSize.Match(translated);
            return m.Success ? float.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) : (float?)null;
        }

        /// <summary>True when the translation is longer than the source, rich-text tags not counted.</summary>
        public bool RequiresAutoSize(string source)
        {
            string translated = Resolve(source);
            return translated != null && RichTag.Replace(translated, "").Length > RichTag.Replace(source, "").Length;
        }
    }
}
