/*
 * Runs the per-frame work of the localization plugin and the full reload path. Tick starts a frame
 * budget, ticks the refreshers, handles hotkeys and reloads when the translation files change on
 * disk, then, if polling is enabled, spends the budget on renderer and texture scans. ReloadAll
 * replaces the translation store, keeps the current level, reloads textures and resize rules, then
 * reapplies text on loaded components. TextGuards offers component checks that return false on
 * null or on any exception; these decide which components are skipped and what the second Reapply
 * argument is.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using WKLoc.Assets;
using WKLoc.Layout;
using WKLoc.Loc;

namespace WKLoc.Apply
{
    public static class Sweeper
    {
        public static void Tick()
        {
            FrameBudget.StartFrame();
            FontProvider.EnsureFallback();
            OsFileBackplateRefresher.Tick();
            ObjectiveViewerRefresher.Tick();
            ContextMenuRefresher.Tick();
            HandleHotkeys();
            // ConsumePendingReload is called once per tick, so a change on disk causes at most one
            // ReloadAll per tick.
            if (TranslationWatcher.ConsumePendingReload())
            {
                Debug.Log("[WKLoc] Translation files changed on disk - auto-reloading.");
                ReloadAll();
            }

            TextureSwapper.TickCleanup(32);

            // Only the scans below depend on this setting; the refreshers, hotkeys, file-change
            // reload and texture cleanup above run either way.
            if (!WkLocPlugin.Cfg.EnablePolling.Value) return;
            float frameBudget = FrameBudget.BudgetMs();
            // Both scanners take their latency from the same RendererScanSeconds setting, and it
            // is reassigned every tick, so a changed config value applies on the next frame.
            RendererNet.LatencySeconds = WkLocPlugin.Cfg.RendererScanSeconds.Value;
            RendererNet.Tick(frameBudget);

            TextureScanner.LatencySeconds = WkLocPlugin.Cfg.RendererScanSeconds.Value;
            TextureScanner.Tick(frameBudget);
        }

        public static void ReloadAll()
        {
            // ReadAll returns a new store, so the current level is saved here and copied back;
            // without this the new store would not carry the level.
            var lvl = WkLocPlugin.Store.CurrentLevel;
            WkLocPlugin.Store = TranslationLoader.ReadAll(WkLocPlugin.Instance.LangDir,
                WkLocPlugin.Instance.Log, WkLocPlugin.Cfg.EnableTranslationScoping.Value);
            WkLocPlugin.Store.CurrentLevel = lvl;
            // The old translation context and resize rules are invalidated after the new store and
            // rule files are loaded, and scene textures are only replaced while translation is
            // enabled.
            TextPipeline.InvalidateTranslationContext();
            TextureSwapper.Reload(WkLocPlugin.Instance.LangDir, WkLocPlugin.Instance.Log);
            UiResizer.Init(WkLocPlugin.Instance.LangDir, WkLocPlugin.Instance.Log);
            TextPipeline.InvalidateResizeRules();
            if (TextPipeline.Enabled) TextureSwapper.ReplaceAllInScene();
            ForceRefresh();
            Debug.Log("[WKLoc] Reloaded translation, textures and resize rules.");
        }

        static void ForceRefresh()
        {
            // FindObjectsOfTypeAll also returns inactive objects, so only those active in the
            // hierarchy are reapplied; TMP text owned by TextAnimator is skipped, and the second
            // argument is false when a UT_TextScrawl is on the same object.
            foreach (var t in Resources.FindObjectsOfTypeAll<TMP_Text>())
                if (t.gameObject.activeInHierarchy && !TextGuards.IsTAnim(t))
                    TextPipeline.Reapply(t, !TextGuards.HasScrawl(t));
            // A Text that is an input field's text or placeholder is skipped because its
            // InputField is reapplied on its own below.
            foreach (var u in Resources.FindObjectsOfTypeAll<Text>())
                if (u.gameObject.activeInHierarchy && !TextGuards.IsInputChild(u))
                    TextPipeline.Reapply(u, !TextGuards.HasScrawl(u));
            foreach (var i in Resources.FindObjectsOfTypeAll<InputField>())
                if (i.gameObject.activeInHierarchy) TextPipeline.Reapply(i, true);
            foreach (var i in Resources.FindObjectsOfTypeAll<TMP_InputField>())
                if (i.gameObject.activeInHierarchy) TextPipeline.Reapply(i, !TextGuards.HasScrawl(i));
            RefreshTouchedComponents();
        }

        /// <summary>
        /// Targeted refresh of only the components the plugin has touched.
        /// </summary>
        public static void RefreshTouchedComponents()
        {
            // Unlike ForceRefresh, there is no activeInHierarchy or TextAnimator check here, and
            // objects of any other type are ignored.
            foreach (var o in TouchedComponents.Snapshot())
            {
                switch (o)
                {
                    case TMP_Text t:
                        TextPipeline.Reapply(t, !TextGuards.HasScrawl(t));
                        break;
                    case Text u when !TextGuards.IsInputChild(u):
                        TextPipeline.Reapply(u, !TextGuards.HasScrawl(u));
                        break;
                    case InputField i:
                        TextPipeline.Reapply(i, true);
                        break;
                    case TMP_InputField ti:
                        TextPipeline.Reapply(ti, !TextGuards.HasScrawl(ti));
                        break;
                }
            }
        }

        /// <summary>
        /// Set once when the key reads throw and never cleared in this code, so hotkeys stay off
        /// for the rest of the session.
        /// </summary>
        static bool _inputBroken;

        static void HandleHotkeys()
        {
            if (!WkLocPlugin.Cfg.EnableHotkeys.Value) return;
            if (_inputBroken) return;
            // Only the key reads are guarded, so a failing reload or refresh is not taken for
            // missing input.
            bool toggle, reload;
            try
            {
                toggle = Input.GetKeyDown(WkLocPlugin.Cfg.ToggleKey.Value);
                reload = Input.GetKeyDown(WkLocPlugin.Cfg.ReloadKey.Value);
            }
            catch (Exception e)
            {
                // If legacy input is unavailable, Input.GetKeyDown throws every frame.
                // Do not spam it.
                _inputBroken = true;
                Debug.LogWarning("[WKLoc] Legacy Input unavailable, hotkeys disabled: " + e.Message);
                return;
            }
            // If both keys go down in the same frame, the toggle runs before the reload.
            if (toggle)
            {
                TextPipeline.Enabled = !TextPipeline.Enabled;
                if (TextPipeline.Enabled) TextureSwapper.ReplaceAllInScene();
                ForceRefresh();
                Debug.Log("[WKLoc] Translation " + (TextPipeline.Enabled ? "ON" : "OFF"));
            }
            if (reload)
                ReloadAll();
        }
    }

    public static class TextGuards
    {
        public static bool HasScrawl(Component c)
        {
            try { return c != null && c.GetComponent<UT_TextScrawl>() != null; }
            catch { return false; }
        }

        public static bool IsInputChild(Graphic g)
        {
            try
            {
                if (g == null) return false;
                var iu = g.GetComponentInParent<InputField>();
                // Only the input field's own text component or placeholder counts; another Graphic
                // nested under an input field returns false.
                if (iu != null && (iu.textComponent == g || iu.placeholder == g)) return true;
                var ti = g.GetComponentInParent<TMP_InputField>();
                if (ti != null && (ti.textComponent == g || ti.placeholder == g)) return true;
                return false;
            }
            catch { return false; }
        }

        public static bool IsCommandConsole(Component c)
        {
            // Searches the parents as well, so any text under a CommandConsole counts.
            try { return c != null && c.GetComponentInParent<CommandConsole>() != null; }
            catch { return false; }
        }

        /// <summary>TextAnimator owns this TMP text.</summary>
        public static bool IsTAnim(Component c)
        {
            try { return c != null && c.GetComponent<Febucci.UI.Core.TAnimCore>() != null; }
            catch { return false; }
        }
    }
}
