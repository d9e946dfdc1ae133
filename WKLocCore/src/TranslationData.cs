using System.Collections.Generic;

namespace WKLoc.Core
{
    /// <summary>
    /// The parsed contents of one translation file.
    /// </summary>
    public sealed class TranslationData
    {
        /// <summary>Font override for the whole file.</summary>
        public string FileFontOverride { get; set; }
        /// <summary>Levels this file applies to; an empty/missing array means the file applies in every context.</summary>
        public int[] Levels { get; set; } = new int[0];
        /// <summary>
        /// The default comparer is ordinal and case-sensitive, so keys must match exactly. Regex
        /// and SplitterRegex are keyed by pattern text.
        /// </summary>
        public Dictionary<string, string> Exact { get; set; } = new Dictionary<string, string>();
        public Dictionary<string, string> Regex { get; set; } = new Dictionary<string, string>();
        public Dictionary<string, string> SplitterRegex { get; set; } = new Dictionary<string, string>();
        /// <summary>Per-string override: exact source string -> font name. Lets one rare
        /// string be forced onto a specific font without changing how its neighbours look.</summary>
        public Dictionary<string, string> StringFontOverride { get; set; } = new Dictionary<string, string>();
    }
}
