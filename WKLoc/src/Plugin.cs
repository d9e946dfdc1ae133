using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using WKLoc.Apply;
using WKLoc.Collect;
using WKLoc.Core;
using WKLoc.Loc;
using UnityEngine;
using UnityEngine.SceneManagement;
using WKLoc.Assets;
using WKLoc.Layout;

namespace WKLoc
{
    [BepInPlugin("WKLoc", "WKLoc", "1.0.0")]
    public sealed class WkLocPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony instance id in Awake; it matches the id in the BepInPlugin
        /// attribute.
        /// </summary>
        public const string Guid = "WKLoc";
        public static WkLocPlugin Instance;
        /// <summary>Typed config entries. Populated in Awake.</summary>
        public static PluginConfig Cfg;
        public static TranslationStore Store;

        private Harmony _harmony;
        private static bool _applicationQuitting;

        /// <summary>The plugin's logger.</summary>
        public ManualLogSource Log => Logger;

        public string PluginDir => Path.GetDirectoryName(Info.Location);
        /// <summary>
        /// Reads Cfg, so this is only valid once Awake has built PluginConfig; the configured
        /// language code becomes a folder name.
        /// </summary>
        public string LangDir => Path.Combine(PluginDir, "Translation", Cfg.Language.Value);

        private void Awake()
        {
            Instance = this;
            // Everything after this resolves paths through LangDir, which needs Cfg.
            Cfg = new PluginConfig(base.Config);

            // Registered before any watcher, writer or swapper exists, so shutdown is hooked
            // whichever later step is reached.
            Application.quitting += ShutdownApplication;

            // The store must be loaded before patches run; TextCollector.Capture reads
            // WkLocPlugin.Store on every captured string.
            Store = TranslationLoader.ReadAll(LangDir, Logger, Cfg.EnableTranslationScoping.Value);

            // Fonts + texture swap must be ready before any translation is applied (they key off LangDir).
            FontProvider.Init(PluginDir, Cfg.OverrideFontTMP.Value, Cfg.OverrideFontLegacy.Value, Logger);
            TextureSwapper.Init(LangDir, Logger);
            UiResizer.Init(LangDir, Logger);

            // Enabled is set before Init because Init only logs the collection target when Enabled
            // is already true.
            TextCollector.Enabled = Cfg.EnableTextCollection.Value;
            TextCollector.Init(LangDir);
            TextureCollector.Enabled = Cfg.EnableTextureCollection.Value;
            TextureCollector.MaxSize = Cfg.TextureDumpMaxSize.Value;
            TextureCollector.Init(LangDir);

            SceneManager.sceneLoaded += HandleLoadedScene;
            // Seeds the level for the scene that is already active; HandleLoadedScene only covers
            // scenes loaded after this subscription.
            Store.CurrentLevel = SceneManager.GetActiveScene().buildIndex;
            _harmony = new Harmony(Guid);
            // Patched last, after store, fonts, swapper, resizer and collectors exist, so the
            // first hooked call finds them initialised.
            PatchAllIsolated();
            FrameDriver.Install(typeof(WkLocPlugin), Sweeper.Tick);

            // Watch the lang dir for edits. Gated on the hotkey master toggle
            // and the user's explicit auto-reload opt-in.
            if (Cfg.EnableHotkeys.Value && Cfg.EnableAutoReload.Value)
                TranslationWatcher.Install(LangDir);

            // Logs each build index with its scene path, which are the values CurrentLevel takes.
            foreach (string scene in SceneLogFormatter.FormatBuildScenes(GetBuildScenes()))
                Logger.LogInfo(scene);
            Logger.LogInfo("WKLoc loaded. LangDir=" + LangDir);
        }

        /// <summary>
        /// Apply each patch class independently. One failing class (e.g. a missing optional
        /// target) is logged and skipped instead of aborting the whole PatchAll — which would
        /// leave the entire plugin inert as "0 methods patched".
        /// </summary>
        private void PatchAllIsolated()
        {
            // Counts patch classes, not methods; a class whose Patch() returns null or empty
            // without throwing counts as neither ok nor failed.
            var patched = 0; var failed = 0;
            foreach (Type t in AccessTools.GetTypesFromAssembly(Assembly.GetExecutingAssembly()))
            {
                try
                {
                    var applied = _harmony.CreateClassProcessor(t).Patch();
                    if (applied != null && applied.Count > 0) patched++;
                }
                catch (Exception e)
                {
                    failed++;
                    Logger.LogWarning("[WKLoc] Patch class FAILED: " + t.FullName + ": " + e.Message);
                }
            }
            Logger.LogInfo("[WKLoc] Harmony patch classes: " + patched + " ok, " + failed + " failed.");
        }
        private static IEnumerable<(int Index, string Path)> GetBuildScenes()
        {
            for (var i = 0; i < SceneManager.sceneCountInBuildSettings; i++)
                yield return (i, SceneUtility.GetScenePathByBuildIndex(i));
        }

        private void HandleLoadedScene(Scene scene, LoadSceneMode mode)
        {
            // Set first so the invalidation and refresh below already see the new scene's level.
            Store.CurrentLevel = scene.buildIndex;
            // Same buildIndex after a Unity scene reload can point to new language code/scene content.
            TextPipeline.InvalidateTranslationContext();
            // A newly loaded scene can contain recreated UI Text components the pipeline already
            // knows about, and OnEnable may not fire again; re-run the pipeline on touched components.
            Sweeper.RefreshTouchedComponents();
            // Drop queued renderers that belong to the scene we just left.
            RendererNet.OnSceneChange();
            // Next scan recollects renderers applied for the previous scene.
            TextureScanner.OnSceneChange();

            if (Cfg.DebugLog.Value)
                Logger.LogInfo("[WKLoc] Scene loaded: '" + scene.name + "' buildIndex=" + scene.buildIndex);
            // While translation is toggled off, the new scene keeps its original textures.
            if (TextPipeline.Enabled)
                TextureSwapper.ReplaceAllInScene();
            TextureCollector.CollectScene();            // Texture_Dump mode (no-op unless enabled)
            TextCollector.Flush();                      // Collect mode: flush a scene change immediately
        }

        /// <summary>
        /// Flushes only; disposing the writer happens in ShutdownApplication.
        /// </summary>
        private void OnDestroy()
        {
            // Mod unload: flush pending collected text before we stop being driven.
            TextCollector.Flush();
        }

        private void OnApplicationQuit()
        {
            // Driver destruction may be the ordering edge in some launch/quit paths; keep this idempotent.
            ShutdownApplication();
        }

        private static void ShutdownApplication()
        {
            // Both Application.quitting and OnApplicationQuit call this; the static flag makes
            // every call after the first a no-op, and it is never reset.
            if (_applicationQuitting) return;
            _applicationQuitting = true;
            TextCollector.Shutdown();
            TextureDumpQueue.Shutdown();
            TranslationWatcher.Shutdown();
            TextureSwapper.Shutdown();
        }
    }

    /// <summary>
    /// Section and key names below define the BepInEx config file layout; renaming one creates a
    /// fresh entry with its default value.
    /// </summary>
    public sealed class PluginConfig
    {
        public ConfigEntry<string> Language;
        public ConfigEntry<string> OverrideFontTMP;
        public ConfigEntry<string> OverrideFontLegacy;
        public ConfigEntry<bool> EnableTranslationScoping;
        public ConfigEntry<bool> EnableTextCollection;
        public ConfigEntry<bool> EnableTextureCollection;
        public ConfigEntry<int> TextureDumpMaxSize;
        public ConfigEntry<bool> EnablePolling;
        public ConfigEntry<float> RendererScanSeconds;
        public ConfigEntry<bool> EnableHotkeys;
        public ConfigEntry<KeyCode> ToggleKey;
        public ConfigEntry<KeyCode> ReloadKey;
        public ConfigEntry<bool> EnableAutoReload;
        public ConfigEntry<bool> DebugLog;

        public PluginConfig(ConfigFile cfg)
        {
            Language = cfg.Bind("General", "Language", "ru", "Код языка перевода (папка Translation/<lang>).");
            OverrideFontTMP = cfg.Bind("Fonts", "OverrideFontTMP", "main", "Имя TMP-шрифта из первого font AssetBundle рядом с плагином (пусто = первый/default из бандла).");
            OverrideFontLegacy = cfg.Bind("Fonts", "OverrideFontLegacy", "main-legacy", "Имя legacy-шрифта (uGUI Text) из первого font AssetBundle рядом с плагином (пусто = default/первый).");
            EnableTranslationScoping = cfg.Bind("General", "EnableTranslationScoping", true, "Привязка переводов к сценам (Levels). Выкл = все переводы глобальные.");
            EnableTextCollection = cfg.Bind("Collection", "EnableTextCollection", false, "Собирать непереведённый текст в _AutoGenerated.json на ходу.");
            EnableTextureCollection = cfg.Bind("Collection", "EnableTextureCollection", false, "Дампить невстреченные текстуры в Texture_Dump/ на ходу.");
            // Any value of 0 or less turns the check off, because TextureCollector only applies it
            // when MaxSize is greater than 0.
            TextureDumpMaxSize = cfg.Bind("Collection", "TextureDumpMaxSize", 0, "Макс. сторона текстуры (px) для дампа материалов; 0 = без ограничения.");
            EnablePolling = cfg.Bind("Apply", "EnablePolling", true, "Добор пропущенного текста/текстур бюджетным сканером (мастер-тумблер).");
            RendererScanSeconds = cfg.Bind("Apply", "RendererScanSeconds", 3f,
                "Период active-scene скана 3D-рендереров для динамики (сек). 0 = только при смене сцены. Текст и UI-текстуры ловятся хуками без скана.");
            EnableHotkeys = cfg.Bind("Hotkeys", "EnableHotkeys", false, "Включить горячие клавиши.");
            ToggleKey = cfg.Bind("Hotkeys", "ToggleTranslation", ParseKey("F6"), "Вкл/выкл перевод.");
            ReloadKey = cfg.Bind("Hotkeys", "Reload", ParseKey("F7"), "Перезагрузить перевод.");
            // Only takes effect together with EnableHotkeys; Awake checks both before installing
            // the watcher.
            EnableAutoReload = cfg.Bind("Hotkeys", "AutoReloadOnFileChange", true,
                "Авто-перезагрузка перевода при изменении файлов в папке языка (эквивалент F7; работает только при EnableHotkeys=true).");
            DebugLog = cfg.Bind("Debug", "LogText", false, "Подробный лог перевода/применения (диагностика).");
        }

        /// <summary>
        /// Enum.Parse throws on an unknown name; only literal key names are passed here.
        /// </summary>
        private static KeyCode ParseKey(string key) => (KeyCode)System.Enum.Parse(typeof(KeyCode), key);
    }
}
