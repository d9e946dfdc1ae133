using System;

namespace WKLoc.Core
{
    /// <summary>
    /// The output last assigned to one text component, stamped with the translation generation it
    /// was assigned under.
    /// </summary>
    public sealed class VersionedTextValue
    {
        private string _text;
        private string _canonicalKey;
        private int _generation;

        public void Set(string text, string canonicalKey, int generation)
        {
            _text = text;
            _canonicalKey = canonicalKey;
            _generation = generation;
        }

        /// <summary>
        /// A component may hand its text back with normalized line breaks, so an equal canonical
        /// key also counts as the assigned text.
        /// </summary>
        public bool Matches(string text, int generation)
        {
            if (generation != _generation || text == null || _text == null) return false;
            return string.Equals(text, _text, StringComparison.Ordinal)
                || string.Equals(TextNormalizer.CanonicalKey(text), _canonicalKey, StringComparison.Ordinal);
        }
    }
}
