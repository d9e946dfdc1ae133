/*
 * After an OS file's name changes, its rich text is re-enabled, its legacy text generator is
 * invalidated, the canvases are updated, and ResetBackerWidth is called. Requests pass through a
 * DeferredRefreshQueue drained by Tick, so the resize happens a few frames later, and failures are
 * reported once.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using WKLoc.Assets;
using WKLoc.Core;

namespace WKLoc.Apply
{
    /// <summary>
    /// OS file apps swap the name-button background sprite against text width. A deferred
    /// refresh lets translated text settle before the backplate width is reset.
    /// </summary>
    public static class OsFileBackplateRefresher
    {
        private static readonly DeferredRefreshQueue<OS_File> _queue = new DeferredRefreshQueue<OS_File>();
        public static void Queue(OS_File file, int frames = 2)
        {
            if (file == null) return;
            _queue.Enqueue(file, frames);
        }

        public static void Tick()
        {
            _queue.Tick(Refresh);
        }

        public static void Refresh(OS_File file)
        {
            if (file == null) return;
            try
            {
                var input = file.nameText;
                if (input == null || file.nameTextBackplate == null) return;

                if (input.textComponent != null)
                {
                    // The text must be rebuilt before the canvas update, or ResetBackerWidth would
                    // measure the old glyph layout.
                    input.textComponent.supportRichText = true;
                    input.textComponent.cachedTextGenerator.Invalidate();
                    input.textComponent.FontTextureChanged();
                }

                Canvas.ForceUpdateCanvases();
                // ResetBackerWidth runs only after ForceUpdateCanvases, so the width comes from
                // the translated name.
                file.ResetBackerWidth();
            }
            catch (Exception ex)
            {
                Diagnostics.WarnOnce("os-file-refresh", "OS file backplate refresh failed: " + ex.Message);
            }
        }
    }
}
