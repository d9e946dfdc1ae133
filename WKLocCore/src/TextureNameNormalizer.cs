using System.Text.RegularExpressions;

namespace WKLoc.Core
{
    /// <summary>Canonicalizes dumped sprite/texture file names: strips the trailing `-[hex-hex]` / ` [hex-hex]`
    /// hash suffix kept on disk so a repeated dump always resolves to the same name.</summary>
    public static class TextureNameNormalizer
    {
        private static readonly Regex HashSuffix = new Regex(@"\s*-?\[[0-9A-Fa-f]+-[0-9A-Fa-f]+\]$", RegexOptions.Compiled);

        public static string GetOriginalName(string fileNameNoExt)
        {
            if (string.IsNullOrEmpty(fileNameNoExt)) return fileNameNoExt;
            // Example: "icon-[1a2b-3c4d]" and "icon [1a2b-3c4d]" both give "icon". Null or empty
            // input is returned unchanged.
            return HashSuffix.Replace(fileNameNoExt, "").TrimEnd();
        }
    }
}
