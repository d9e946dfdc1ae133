/*
 * Re-applies translations and fonts to a menu's root transform after a frame delay, then forces
 * every TMPro and legacy UI text beneath it to rebuild. Queue registers a root with its delay, and
 * Tick, which the caller runs each frame, passes roots that are due to Refresh.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using WKLoc.Core;
using TMPro;

namespace WKLoc.Apply
{
    /// <summary>
    /// Context menus may build their items late. Re-apply translations/fonts to every text under the
    /// menu after a few frames and force the text meshes to rebuild.
    /// </summary>
    public static class ContextMenuRefresher
    {
        private static readonly DeferredRefreshQueue<Transform> _queue = new DeferredRefreshQueue<Transform>();

        /// <summary>
        /// A null root is ignored; the default delay is two frames.
        /// </summary>
        public static void Queue(Transform root, int frames = 2)
        {
            if (root == null)
                return;
            _queue.Enqueue(root, frames);
        }

        public static void Tick()
        {
            _queue.Tick(Refresh);
        }

        private static void Refresh(Transform root)
        {
            if (root == null)
                return;
            try
            {
                TextPipeline.ApplyAllInChildren(root, true);
                // The true argument includes inactive children, so hidden items are rebuilt as
                // well.
                foreach (TMP_Text tmp in root.GetComponentsInChildren<TMP_Text>(true))
                {
                    if (tmp == null)
                        continue;
                    tmp.SetAllDirty();
                    tmp.ForceMeshUpdate(true, false);
                }

                foreach (UnityEngine.UI.Text legacy in root.GetComponentsInChildren<UnityEngine.UI.Text>(true))
                {
                    if (legacy == null)
                        continue;
                    // Invalidating the cached generator drops layout measured with the old font or
                    // string, so the next rebuild measures again.
                    legacy.cachedTextGenerator.Invalidate();
                    legacy.SetAllDirty();
                    legacy.FontTextureChanged();
                }

                Canvas.ForceUpdateCanvases();
            }
            catch (Exception e)
            {
                // The exception is logged once under a fixed key and swallowed, so one broken menu
                // cannot stop later ticks.
                Diagnostics.WarnOnce("context-refresh", "Context menu refresh failed: " + e.Message);
            }
        }
    }
}
