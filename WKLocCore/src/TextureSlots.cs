using System.Collections.Generic;
using System.Linq;

namespace WKLoc.Core
{
    public static class TextureSlots
    {
        public static IReadOnlyList<string> Allowed { get; } = new[] { "_MainTex", "_BaseMap", "_BaseColorMap" };

        /// <summary>Deliberately <= : a texture exactly at the cap is still dumped; maxSize ≤ 0 means no cap.</summary>
        public static bool ShouldDump(int width, int height, int maxSize)
        {
            // Example: ShouldDump(2048, 1024, 2048) is true.
            return maxSize <= 0 || (width <= maxSize && height <= maxSize);
        }

        /// <summary>
        /// The output follows the order of Allowed, not the input, and holds each slot at most
        /// once.
        /// </summary>
        public static IEnumerable<string> FilterSlots(IEnumerable<string> materialPropertyNames)
        {
            var set = new HashSet<string>(materialPropertyNames);
            return Allowed.Where(set.Contains);
        }
    }
}
