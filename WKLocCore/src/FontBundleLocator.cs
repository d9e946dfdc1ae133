/*
 * Filters a list of file paths down to possible font bundles by dropping blank entries and any
 * file whose extension is in a fixed exclusion set, then returns the survivors in a stable,
 * case-insensitive order.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace WKLoc.Core
{
    public static class FontBundleLocator
    {
        private static readonly HashSet<string> NonBundleExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".cfg", ".config", ".cs", ".dll", ".exe", ".json", ".md", ".pdb", ".png", ".txt", ".xml"
        };
        public static string[] GetCandidatePaths(IEnumerable<string> files)
        {
            var paths = new List<string>();
            foreach (var file in files)
            {
                if (string.IsNullOrWhiteSpace(file)) continue;
                var extension = Path.GetExtension(file);
                // Files with no extension are kept, and the set ignores case, so ".DLL" is
                // excluded just like ".dll".
                if (extension.Length > 0 && NonBundleExtensions.Contains(extension)) continue;
                paths.Add(file);
            }
            paths.Sort(StringComparer.OrdinalIgnoreCase);
            return paths.ToArray();
        }

    }
}
