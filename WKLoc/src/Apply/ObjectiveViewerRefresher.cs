/*
 * Objective texts are refreshed again a few frames after the game changes them. Register keeps
 * weak references to every objective viewer it has seen, and Queue or QueueAll place viewers in a
 * DeferredRefreshQueue that Tick drains into Refresh. Refresh reapplies translation to each TMP
 * and legacy text under the viewer, skipping TAnim texts and input children. It then forces a
 * rebuild of their meshes and canvases. Header texts are reapplied directly, and all other texts
 * go through ApplyAll.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using WKLoc.Assets;
using WKLoc.Core;

namespace WKLoc.Apply
{
    /// <summary>
    /// Objective strings are set from several game paths. A follow-up refresh prevents
    /// the objective viewer from showing half-old, half-new cached text layouts.
    /// </summary>
    public static class ObjectiveViewerRefresher
    {
        private static readonly DeferredRefreshQueue<UI_ObjectiveViewer> _queue = new DeferredRefreshQueue<UI_ObjectiveViewer>();
        /// <summary>
        /// Weak references keep destroyed viewers from being held alive. Entries whose target is
        /// gone are pruned during Register and QueueAll.
        /// </summary>
        private static readonly List<WeakReference<UI_ObjectiveViewer>> _known = new List<WeakReference<UI_ObjectiveViewer>>();
        public static void Register(UI_ObjectiveViewer viewer)
        {
            if (viewer == null) return;
            // The loop walks backwards so that RemoveAt does not skip entries, and an already
            // known viewer returns early without being added twice.
            for (int i = _known.Count - 1; i >= 0; i--)
            {
                if (!_known[i].TryGetTarget(out UI_ObjectiveViewer v) || v == null) _known.RemoveAt(i);
                else if (ReferenceEquals(v, viewer)) return;
            }
            _known.Add(new WeakReference<UI_ObjectiveViewer>(viewer));
        }

        public static void QueueAll(int frames)
        {
            for (int i = _known.Count - 1; i >= 0; i--)
            {
                if (!_known[i].TryGetTarget(out UI_ObjectiveViewer viewer) || viewer == null) _known.RemoveAt(i);
                else Queue(viewer, frames);
            }
        }

        public static void Queue(UI_ObjectiveViewer viewer, int frames = 2)
        {
            if (viewer == null) return;
            _queue.Enqueue(viewer, frames);
        }

        public static void Tick()
        {
            // Queue only records a viewer and a delay, and refreshes happen only when Tick is
            // called.
            _queue.Tick(Refresh);
        }

        public static void Refresh(UI_ObjectiveViewer viewer)
        {
            if (viewer == null) return;
            try
            {
                foreach (var tmp in viewer.GetComponentsInChildren<TMP_Text>(true))
                {
                    // TAnim texts are left to the animator. A text with a scrawl keeps its font
                    // and only its string is reapplied.
                    if (tmp == null || TextGuards.IsTAnim(tmp)) continue;
                    ApplyObjectiveViewerText(tmp, applyFont: !TextGuards.HasScrawl(tmp));
                    // Marking the text dirty and forcing a mesh update rebuilds the glyphs now,
                    // instead of leaving a stale layout until TMP's next update.
                    tmp.SetAllDirty();
                    tmp.ForceMeshUpdate(true, false);
                }

                foreach (var legacy in viewer.GetComponentsInChildren<Text>(true))
                {
                    if (legacy == null || TextGuards.IsInputChild(legacy)) continue;
                    ApplyObjectiveViewerText(legacy, applyFont: !TextGuards.HasScrawl(legacy));
                    // The cached generator is invalidated so the legacy layout is recomputed from
                    // the new string rather than reused.
                    legacy.cachedTextGenerator.Invalidate();
                    legacy.SetAllDirty();
                    legacy.FontTextureChanged();
                }

                // The canvases are updated once, after all texts have been touched.
                Canvas.ForceUpdateCanvases();
            }
            catch (Exception ex)
            {
                Diagnostics.WarnOnce("objective-refresh", "Objective refresh failed: " + ex.Message);
            }
        }

        /// <summary>
        /// The objectives header is reapplied directly; every other text goes through
        /// the ordinary apply path.
        /// </summary>
        private static void ApplyObjectiveViewerText(object component, bool applyFont)
        {
            if (IsObjectiveHeader(component))
                TextPipeline.Reapply(component, applyFont);
            else
                TextPipeline.ApplyAll(component);
        }

        private static bool IsObjectiveHeader(object component)
        {
            // TMP text is tried before legacy text, and any other component gives null, so it is
            // not treated as a header.
            string current = (component as TMP_Text)?.text ?? (component as Text)?.text;
            if (string.IsNullOrEmpty(current)) return false;
            // Both the shown text and its remembered source are tested, so a header matches before
            // and after translation. For example, it matches when "ЗАДАЧИ:" is shown and
            // "OBJECTIVES:" is the source.
            string source = TextPipeline.RecallSourceText(component, current);
            return IsObjectiveHeaderString(current) || IsObjectiveHeaderString(source);
        }

        private static bool IsObjectiveHeaderString(string text)
        {
            string key = TextNormalizer.CanonicalKey(text);
            return key.Contains("OBJECTIVES:") || key.Contains("ЗАДАЧИ:");
        }
    }
}
