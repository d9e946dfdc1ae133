using System.Diagnostics;
using UnityEngine;
using UnityEngine.UI;
using WKLoc.Core;

namespace WKLoc.Apply
{
    /// <summary>
    /// Wall-clock slice per Update so per-frame text work never stalls the game; the budget is
    /// derived from the last 60 frame times.
    /// </summary>
    public static class FrameBudget
    {
        private const int Size = 60;
        private static readonly float[] _frames = new float[Size];
        private static int _idx, _count;
        private static readonly Stopwatch _sw = new Stopwatch();

        public static void StartFrame()
        {
            float dtMs = UnityEngine.Time.unscaledDeltaTime * 1000f;
            // Skips zero deltas and spikes over 1 s, such as load hitches, so they do not skew the
            // budget.
            if (dtMs > 0f && dtMs <= 1000f)
            {
                _frames[_idx] = dtMs;
                // 60-slot ring. _count stops at 60, so only filled slots are used until the ring
                // is full.
                _idx = (_idx + 1) % Size;
                if (_count < Size) _count++;
            }
            // Exceeded measures from here, so this must run before the frame's work.
            _sw.Restart();
        }

        public static float BudgetMs() =>
            BudgetMath.ComputeBudgetMs(_frames, _count);

        public static bool Exceeded(float budgetMs) => _sw.Elapsed.TotalMilliseconds > budgetMs;
    }
}
