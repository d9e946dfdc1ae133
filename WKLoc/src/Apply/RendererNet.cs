/*
 * Renderers in the scene are handed in batches to TextureSwapper. Tick takes a snapshot of all
 * Renderers when a refresh is forced, when no snapshot exists, or when the previous snapshot is
 * finished and LatencySeconds has passed. The snapshot is then processed up to BatchSize entries
 * per call, within the frame budget.
 */
using System;
using UnityEngine;
using WKLoc.Assets;
using WKLoc.Core;

namespace WKLoc.Apply
{
    public static class RendererNet
    {
        private const int BatchSize = 100;
        private static float _lastRefresh;
        private static UnityEngine.Object[] _rend;
        private static readonly BatchCursor _cursor = new BatchCursor();
        private static bool _forceRefresh;

        /// <summary>
        /// This is the minimum time between rescans once a snapshot has been fully processed.
        /// </summary>
        public static float LatencySeconds = 3f;

        public static void OnSceneChange()
        {
            _rend = null;
            _lastRefresh = 0f;
            // The forced flag makes the next Tick rescan at once, before the interval check.
            _forceRefresh = true;
            _cursor.Reset(0);
        }

        public static void Tick(float budgetMs)
        {
            if (!TextPipeline.Enabled) return;
            float now = Time.realtimeSinceStartup;

            if (_forceRefresh || _rend == null
                || (!_cursor.HasRemaining && ScanInterval.ShouldRefresh(now, _lastRefresh, LatencySeconds)))
            {
                // When the budget is already spent, the costly FindObjectsOfType is postponed. The
                // flags are left as they are, so the rescan is retried on the next Tick.
                if (FrameBudget.Exceeded(budgetMs)) return;

                _rend = UnityEngine.Object.FindObjectsOfType<Renderer>();
                _cursor.Reset(_rend.Length);
                _lastRefresh = now;
                _forceRefresh = false;
            }

            ProcessBatch(budgetMs);
        }

        private static void ProcessBatch(float budgetMs)
        {
            if (_rend == null || _rend.Length == 0) return;
            if (!_cursor.HasRemaining) return;
            if (FrameBudget.Exceeded(budgetMs)) return;

            _cursor.Step(BatchSize, out int start, out int end);

            for (int idx = start; idx < end; idx++)
            {
                var obj = _rend[idx];
                // Renderers destroyed since the snapshot compare equal to null and are skipped.
                if (obj == null) continue;
                try
                {
                    // SpriteRenderer is tested first because it is also a Renderer and needs the
                    // sprite swap instead of the material swap.
                    if (obj is SpriteRenderer sr) TextureSwapper.ReplaceSpriteRenderer(sr);
                    else if (obj is Renderer r) TextureSwapper.ReplaceRendererMaterials(r);
                }
                catch (Exception ex) { Diagnostics.WarnOnce("renderer-net", "Renderer scan failed: " + ex.Message); }
            }
        }
    }
}
