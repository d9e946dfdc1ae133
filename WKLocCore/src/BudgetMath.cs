using System;

namespace WKLoc.Core
{
    /// <summary>The per-frame budget (ms) from the rolling frame-time window.
    /// Warm-up samples return BootstrapMs.</summary>
    public static class BudgetMath
    {
        private const float BootstrapMs = 1f;     // возвращается до MinSamples
        private const int MinSamples = 5;
        private const double AbsFloorMs = 0.5;    // нижняя граница бюджета
        private const double FloorFraction = 0.05; // минимальный запас — доля от среднего кадра
        private const double CeilingFraction = 0.5;

        /// <summary>The larger of 1σ (population) and 5% of the mean frame over the first `count` entries,
        /// clamped to [0.5 ms, 50% of the mean frame] — the cap keeps a single hitch from poisoning the
        /// window on its own.</summary>
        public static float ComputeBudgetMs(float[] frameMs, int count)
        {
            if (count < MinSamples) return BootstrapMs;
            double sum = 0, sumSq = 0;
            for (int i = 0; i < count; i++) { float v = frameMs[i]; sum += v; sumSq += (double)v * v; }
            double mean = sum / count;
            // E[x²] − mean² can come out slightly negative from rounding, hence the guard below.
            double variance = sumSq / count - mean * mean;
            double sigma = variance > 0 ? Math.Sqrt(variance) : 0;

            // Example: five frames of 16 ms give σ 0, a floor of 0.8 ms and a ceiling of 8 ms, so
            // the budget is 0.8 ms.
            double floor = mean * FloorFraction;
            double margin = sigma > floor ? sigma : floor;
            double ceiling = mean * CeilingFraction;
            // The absolute floor is checked before the ceiling. When the mean is under 1 ms, the
            // result is 0.5 ms even though that exceeds half a frame.
            if (margin < AbsFloorMs) return (float)AbsFloorMs;
            return (float)(margin > ceiling ? ceiling : margin);
        }
    }
}
