/*
 * Loads TMPro and legacy fonts from the first AssetBundle next to the plugin that adds any new
 * font names, chooses a main font of each kind, and assigns fonts to text components. Init must
 * run first: it fills two name-keyed dictionaries, picks the main fonts, creates an OS font when
 * no legacy font was found, and registers the main TMPro font as a global fallback. GetTmp and
 * GetLegacy look fonts up by name, and TryApply sets either a given font or the main font on a
 * text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Logging;
using UnityEngine;
using WKLoc.Core;
using TMPro;
using LegacyText = UnityEngine.UI.Text;

namespace WKLoc.Assets
{
    /// <summary>
    /// Font resolution for translated text. A legacy <see cref="LegacyText"/> needs a legacy <see cref="Font"/>;
    /// TMPro wants a TMP_FontAsset. The main font is the configured one, else the one named "default", else the first loaded.
    /// </summary>
    public static class FontProvider
    {
        /// <summary>
        /// Keys are trimmed asset names compared case-insensitively, so "Default " and "default"
        /// share one entry, and a later asset with that name overwrites the earlier one.
        /// </summary>
        private static readonly Dictionary<string, TMP_FontAsset> _tmp = new Dictionary<string, TMP_FontAsset>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, Font> _legacy = new Dictionary<string, Font>(StringComparer.OrdinalIgnoreCase);

        private static TMP_FontAsset _mainTmp;
        private static Font _mainLegacy;
        /// <summary>
        /// Becomes true only once the TMP fallback list was actually reached, so EnsureFallback can
        /// be retried until then.
        /// </summary>
        private static bool _fallbackDone;

        public static void Init(string pluginDir, string overrideTmpName, string overrideLegacyName, ManualLogSource log)
        {
            try
            {
                string bundlePath = LoadFirstFontBundle(pluginDir, log);
                if (bundlePath == null)
                    log.LogInfo("No font AssetBundle with TMP/legacy fonts found next to the plugin.");
                else
                    log.LogInfo("Font AssetBundle loaded: " + Path.GetFileName(bundlePath));

                // A null or blank override becomes empty and falls through to "default", as does a
                // name that matches no loaded font.
                string wantedTmp = overrideTmpName?.Trim() ?? "";
                if (wantedTmp.Length > 0 && _tmp.TryGetValue(wantedTmp, out TMP_FontAsset tf))
                    _mainTmp = tf;
                else if (_tmp.TryGetValue("default", out TMP_FontAsset tDef))
                    _mainTmp = tDef;
                else
                    foreach (KeyValuePair<string, TMP_FontAsset> p in _tmp) { _mainTmp = p.Value; break; }

                string wantedLegacy = overrideLegacyName?.Trim() ?? "";
                if (wantedLegacy.Length > 0 && _legacy.TryGetValue(wantedLegacy, out Font lf))
                    _mainLegacy = lf;
                else if (_legacy.TryGetValue("default", out Font lDef))
                    _mainLegacy = lDef;
                else
                    foreach (KeyValuePair<string, Font> p in _legacy) { _mainLegacy = p.Value; break; }

                // No legacy font in any bundle: fall back to a dynamic OS font.
                if (_mainLegacy == null)
                {
                    try
                    {
                        string[] osNames = {
                            "Arial", "Segoe UI", "Tahoma", "Verdana",
                            "Liberation Sans", "DejaVu Sans", "Noto Sans",
                        };
                        // Unity uses the first name in this list that is installed on the machine;
                        // 16 is the size of the dynamic font, and DontDestroyOnLoad keeps it
                        // across scene loads.
                        _mainLegacy = Font.CreateDynamicFontFromOSFont(osNames, 16);
                        if (_mainLegacy != null)
                            UnityEngine.Object.DontDestroyOnLoad(_mainLegacy);
                    }
                    catch (Exception oe)
                    {
                        log.LogWarning("OS legacy font create failed: " + oe.Message);
                    }
                }

                log.LogInfo(
                    $"Bundle fonts: {_tmp.Count} TMP [{string.Join(", ", _tmp.Keys)}], " +
                    $"{_legacy.Count} legacy [{string.Join(", ", _legacy.Keys)}]. " +
                    "MainTMP: " + (_mainTmp != null ? _mainTmp.name : "<none>") +
                    ", MainLegacy: " + (_mainLegacy != null ? _mainLegacy.name : "<none>"));
                EnsureFallback();
            }
            catch (Exception e)
            {
                // The failure is logged and Init returns normally, keeping any fonts that were
                // already stored.
                log.LogError("Font bundle error: " + e.Message);
            }
        }

        private static string LoadFirstFontBundle(string pluginDir, ManualLogSource log)
        {
            if (!Directory.Exists(pluginDir))
                return null;

            // Candidates are tried in the order FontBundleLocator returns them.
            foreach (string file in FontBundleLocator.GetCandidatePaths(Directory.GetFiles(pluginDir)))
            {
                AssetBundle b = null;
                try
                {
                    b = AssetBundle.LoadFromFile(file);
                    if (b == null) continue;
                    int tmpBefore = _tmp.Count;
                    int legacyBefore = _legacy.Count;
                    foreach (TMP_FontAsset tf in b.LoadAllAssets<TMP_FontAsset>())
                        _tmp[tf.name.Trim()] = tf;
                    foreach (Font f in b.LoadAllAssets<Font>())
                        _legacy[f.name.Trim()] = f;
                    // Counts decide, not names: a bundle whose fonts only replace names already
                    // stored raises neither count, so the search goes on to the next candidate.
                    if (_tmp.Count > tmpBefore || _legacy.Count > legacyBefore)
                        return file;
                }
                catch (Exception e)
                {
                    log.LogDebug("Skipped font bundle candidate '" + Path.GetFileName(file) + "': " + e.Message);
                }
                finally
                {
                    // This also runs for the bundle being returned; Unload(false) releases the
                    // bundle but keeps the font assets already loaded from it, which the
                    // dictionaries still reference.
                    b?.Unload(false);
                }
            }
            return null;
        }

        /// <summary>Registers the main TMP font as a global TMP fallback font asset (once).</summary>
        public static void EnsureFallback()
        {
            if (_fallbackDone || _mainTmp == null) return;
            try
            {
                List<TMP_FontAsset> list = TMP_Settings.fallbackFontAssets;
                if (list == null) return;
                // The Contains check keeps the font from appearing twice when the list already
                // holds it.
                if (!list.Contains(_mainTmp))
                    list.Add(_mainTmp);
                _fallbackDone = true;
            }
            catch { }
        }

        public static TMP_FontAsset GetTmp(string name)
        {
            // The name is trimmed before lookup, matching how keys were stored; null or empty
            // returns null.
            return string.IsNullOrEmpty(name)
                || !_tmp.TryGetValue(name.Trim(), out TMP_FontAsset f)
                ? null
                : f;
        }

        public static Font GetLegacy(string name)
        {
            return string.IsNullOrEmpty(name)
                || !_legacy.TryGetValue(name.Trim(), out Font f)
                ? null
                : f;
        }

        public static void TryApply(TMP_Text text) { TryApply(text, null); }

        public static void TryApply(TMP_Text text, TMP_FontAsset font)
        {
            if (text == null) return;
            // An explicit font takes priority over the main one; with neither, the text is left
            // unchanged.
            TMP_FontAsset target = font ?? _mainTmp;
            if (target == null) return;
            // The font is assigned only when it differs, so repeated calls on text that was
            // already patched change nothing.
            if (text.font != target)
                text.font = target;
        }

        public static void TryApply(LegacyText text) { TryApply(text, null); }

        public static void TryApply(LegacyText text, Font font)
        {
            if (text == null) return;
            // This follows the same rule as the TMPro overload: the explicit font, else the main
            // legacy font, else no change.
            Font target = font ?? _mainLegacy;
            if (target == null) return;
            if (text.font != target)
                text.font = target;
        }
    }
}
