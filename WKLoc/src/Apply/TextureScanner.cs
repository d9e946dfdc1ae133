using System;
using UnityEngine;
using WKLoc.Collect;
using WKLoc.Core;

namespace WKLoc.Apply
{
    /// <summary>
    /// The texture dump's budgeted renderer scan, shaped as RendererNet: while TextureCollector is
    /// enabled, the active scene's renderers are handed to it in batches of 100 per tick, and
    /// gathered again LatencySeconds after a pass ends, so renderers made after the scene loaded
    /// are dumped too.
    /// </summary>
    public static class TextureScanner
    {
        private const int BatchSize = 100;
        private static float _lastRefresh;
        private static Renderer[] _rend;
        private static readonly BatchCursor _cursor = new BatchCursor();

        public static float LatencySeconds = 3f;

        /// <summary>Drops the gathered list, so the next tick gathers the new scene's renderers.</summary>
        public static void OnSceneChange()
        {
            _rend = null;
            _cursor.Reset(0);
        }

        public static void Tick(float budgetMs)
        {
            if (!TextureCollector.Enabled) return;
            float now = Time.realtimeSinceStartup;

            if (_rend == null || (!_cursor.HasRemaining && ScanInterval.ShouldRefresh(now, _lastRefresh, LatencySeconds)))
            {
                if (FrameBudget.Exceeded(budgetMs)) return;
                _rend = UnityEngine.Object.FindObjectsOfType<Renderer>();
                _cursor.Reset(_rend.Length);
                _lastRefresh = now;
            }

            if (!_cursor.HasRemaining || FrameBudget.Exceeded(budgetMs)) return;
            // The interval counts from the end of a pass.
            if (_cursor.Step(BatchSize, out int start, out int end)) _lastRefresh = now;
            for (int idx = start; idx < end; idx++)
            {
                var r = _rend[idx];
                if (r == null) continue;
                try
                {
                    if (r is SpriteRenderer sr) { if (sr.sprite != null) TextureCollector.DumpSprite(sr.sprite); }
                    else TextureCollector.DumpRendererMaterials(r);
                }
                catch (Exception ex) { Diagnostics.WarnOnce("texture-scan", "Texture scan failed: " + ex.Message); }
            }
        }
    }
}
