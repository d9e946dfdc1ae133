namespace WKLoc.Core
{
    /// <summary>Pure math for spritesheet re-fit and sprite size fitting — no Unity dependency.
    /// Covers: pivot normalization, PPU matching to the original footprint, border scaling,
    /// and border clamping.</summary>
    public static class SpriteGeometry
    {
        /// <summary>Original pivot expressed as 0..1 proportions of the source rect; center if the rect is empty.</summary>
        public static (float, float) NormalizedPivot(float pivotPxX, float pivotPxY, float rectW, float rectH)
        {
            if (rectW <= 0f || rectH <= 0f) return (0.5f, 0.5f);
            // Example: pivot (16, 8) in a 32 × 32 rect gives (0.5, 0.25).
            return (pivotPxX / rectW, pivotPxY / rectH);
        }

        /// <summary>PPU that keeps the sprite's world footprint when the texture resolution changes;
        /// falls back to 100 for a degenerate/missing original size.</summary>
        public static float MatchedPpu(float origPpu, float origW, float newW)
        {
            if (origPpu <= 0f || origW <= 0f) return 100f;
            // Example: 100 PPU at width 64, re-fit to width 128, gives 200, which keeps the same
            // world size.
            return origPpu * (newW / origW);
        }

        /// <summary>Scales the slice borders to the new size and clamps left+right ≤ newW, bottom+top ≤ newH
        /// (degenerate borders must never exceed the sprite size).</summary>
        public static (float, float, float, float) ScaleBorder(
            float l, float b, float r, float t,
            float origW, float origH, float newW, float newH)
        {
            // A zero or negative original size yields no borders.
            if (origW <= 0f || origH <= 0f) return (0f, 0f, 0f, 0f);
            float sx = newW / origW, sy = newH / origH;
            float nl = l * sx, nr = r * sx, nb = b * sy, nt = t * sy;
            // The clamp scales both sides by one factor, keeping their ratio. Example: 60 + 40
            // against width 80 gives f = 0.8, so the borders become 48 + 32.
            if (nl + nr > newW && nl + nr > 0f)
            {
                float f = newW / (nl + nr);
                nl *= f; nr *= f;
            }
            if (nb + nt > newH && nb + nt > 0f)
            {
                float f = newH / (nb + nt);
                nb *= f; nt *= f;
            }
            return (nl, nb, nr, nt);
        }
    }
}
