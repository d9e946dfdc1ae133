using System;
using System.IO;
using Newtonsoft.Json;
using UnityEngine;
using WKLoc.Core;

namespace WKLoc.Loc
{
    /// <summary>
    /// Auto-reload watcher: events ONLY record a timestamp (never call a pipeline or
    /// Unity API off main). Consumption + the 500 ms quiescence gate live in
    /// <see cref="ReloadDebounce"/>. The actual reload is performed by the caller,
    /// which polls on the Unity main thread.
    /// <para>
    /// The FileSystemWatcher callback performs only the path filter and the timestamp update.
    /// </para>
    /// </summary>
    public static class TranslationWatcher
    {
        /// <summary>Quiet window: a reload fires only once no file event arrived for this long.</summary>
        private const double QuietSeconds = 0.5;

        /// <summary>
        /// Shared between the watcher's event threads, which call NotifyChange, and the main-thread
        /// poll, which calls TryConsume.
        /// </summary>
        private static readonly ReloadDebounce _debounce = new ReloadDebounce();
        private static FileSystemWatcher _fsw;

        /// <summary>
        /// Watch langDir (recursive) for translation file create/change/delete/rename.
        /// Idempotent: a second call is a no-op. If the directory is missing or the platform
        /// rejects the watcher, log a warning and continue without auto-reload (no throw).
        /// </summary>
        public static void Install(string langDir)
        {
            if (_fsw != null) return; // idempotent
            if (!Directory.Exists(langDir))
            {
                Debug.LogWarning("[WKLoc] Auto-reload watcher skipped: lang dir not found: " + langDir);
                return;
            }
            FileSystemWatcher w = null;
            try
            {
                // Recursive, so edits in subfolders also arm a reload. FileName covers create,
                // delete and rename; LastWrite covers content saves.
                w = new FileSystemWatcher(langDir)
                {
                    IncludeSubdirectories = true,
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite,
                };
                w.Changed += HandleEvent;
                w.Created += HandleEvent;
                w.Deleted += HandleEvent;
                w.Renamed += HandleRenamed;
                // Turned on only after all handlers are attached.
                w.EnableRaisingEvents = true;
                // Assigned only on success, so after a failed Install a later call tries again
                // instead of hitting the idempotence guard.
                _fsw = w;
                Debug.Log("[WKLoc] Auto-reload watcher active: " + langDir);
            }
            catch (Exception e)
            {
                Debug.LogWarning("[WKLoc] Auto-reload watcher unavailable: " + e.Message);
                if (w != null) w.Dispose();
                _fsw = null;
            }
        }

        /// <summary>
        /// Main-thread poll: returns true at most once when a debounce burst ends
        /// (quiet since the last event). State lives in <see cref="ReloadDebounce"/>.
        /// Must be called from the Unity main thread.
        /// </summary>
        public static bool ConsumePendingReload()
        {
            return _debounce.TryConsume(NowSeconds(), QuietSeconds);
        }

        // Only paths accepted by the translation watch filter arm a reload.
        private static void HandleEvent(object sender, FileSystemEventArgs e)
        {
            Notify(e.FullPath);
        }

        private static void HandleRenamed(object sender, RenamedEventArgs e)
        {
            // Hook the new path (e.FullPath) — the file that now exists; old path is gone.
            Notify(e.FullPath);
        }

        private static void Notify(string fullPath)
        {
            // Rejected paths leave the debounce untouched, so unrelated writes in the folder never
            // delay or trigger a reload.
            if (!TranslationWatchFilter.ShouldTrigger(fullPath)) return;
            _debounce.NotifyChange(NowSeconds());
        }

        /// <summary>
        /// Stop the watcher and release it. Idempotent and callable from <c>Application.quitting</c>.
        /// Unsubscribes BEFORE Dispose. Never throws.
        /// </summary>
        public static void Shutdown()
        {
            var w = _fsw;  // snapshot so the local handle survives _fsw = null
            // Cleared before teardown, so a repeated Shutdown returns early.
            _fsw = null;
            if (w == null) return;
            try
            {
                // Events are stopped first, so no handler runs while the subscriptions are being
                // removed.
                w.EnableRaisingEvents = false;
                w.Changed -= HandleEvent;
                w.Created -= HandleEvent;
                w.Deleted -= HandleEvent;
                w.Renamed -= HandleRenamed;
                w.Dispose();
            }
            catch (Exception e)
            {
                Debug.LogWarning("[WKLoc] Auto-reload watcher shutdown failed: " + e.Message);
            }
        }

        private static double NowSeconds()
        {
            // UTC ticks are not shifted by local-time changes. One tick is 100 ns, so 5,000,000
            // ticks equal the 0.5 s quiet window.
            return DateTime.UtcNow.Ticks / (double)TimeSpan.TicksPerSecond;
        }
    }
}
