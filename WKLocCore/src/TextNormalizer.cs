using System;
using System.Text;

namespace WKLoc.Core
{
    /// <summary>
    /// Builds the key that both translation-file keys and live text are reduced to before they are
    /// compared.
    /// </summary>
    public static class TextNormalizer
    {
        private static readonly char Cr = '\r';
        private static readonly char Lf = '\n';
        private static readonly char Backslash = '\\';
        private static readonly char Nul = '\0';
        private static readonly char ZeroWidth = '\u200B';
        private static readonly char Nbsp = '\u00A0';

        public static string CanonicalKey(string str)
        {
            if (string.IsNullOrEmpty(str)) return string.Empty;

            var sb = new StringBuilder(str.Length);
            for (int i = 0; i < str.Length; i++)
            {
                char c = str[i];
                // CRLF, a lone CR and LF each become the two characters backslash and n, so
                // "a\r\nb" and "a\nb" give the same key.
                if (c == Cr)
                {
                    if (i + 1 < str.Length && str[i + 1] == Lf) i++;
                    sb.Append(Backslash); sb.Append('n');
                }
                else if (c == Lf)
                {
                    sb.Append(Backslash); sb.Append('n');
                }
                else if (c == Nul || c == ZeroWidth) continue;
                else if (c == Nbsp) sb.Append(' ');
                else sb.Append(c);
            }

            var s = sb.ToString();

            // An empty "<noparse></noparse>" tag pair encodes nothing translatable, but the live text may
            // carry it while the key does not; strip it so key "free <noparse></noparse>" == live "free ".
            return s.Replace("<noparse></noparse>", "").Trim();
        }
    }
}
