using System;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using WKLoc.Assets;
using WKLoc.Collect;
using WKLoc.Core;

namespace WKLoc.Apply
{
    /// <summary>
    /// These hooks handle text shown through scrawl, typewriter and TAnim components. They
    /// translate the string before it is parsed, then suppress the generic setter hooks for the
    /// duration of the call.
    /// </summary>
    public static class HookThirdParty
    {
        /// <summary>
        /// Known strings are resolved from the store, and unknown ones are handed to
        /// TextCollector.Capture.
        /// </summary>
        private static string Translate(string s) =>
            ThirdPartyTextTranslator.TranslateOrCapture(s, WkLocPlugin.Store.Resolve, TextCollector.Capture);

        private static TMPro.TMP_FontAsset ResolveTmpFont(string fullName)
        {
            if (string.IsNullOrWhiteSpace(fullName)) return null;
            string file = WkLocPlugin.Store.GetFont(fullName);
            if (file == null)
            {
                // The lower-case lookup is a fallback, and it is skipped when lowering leaves the
                // name unchanged, to avoid a duplicate lookup.
                string lower = fullName.ToLowerInvariant();
                if (lower != fullName) file = WkLocPlugin.Store.GetFont(lower);
            }
            return FontProvider.GetTmp(file);
        }

        [HarmonyPatch(typeof(UT_TextScrawl), nameof(UT_TextScrawl.ShowText))]
        public static class Scrawl_ShowText
        {
            [HarmonyPrefix]
            public static void BeforeScrawlStarts(UT_TextScrawl __instance, ref string s)
            {
                // The untranslated string is kept, also while translation is off, so later reapply
                // and font lookups can recover the source from the child text component.
                string source = s;
                if (TextPipeline.Enabled) s = Translate(s);
                var tmp = __instance.GetComponentInChildren<TMPro.TMP_Text>(true);
                if (tmp != null)
                    TextPipeline.RememberSourceText(tmp, source);
                else
                {
                    var legacy = __instance.GetComponentInChildren<Text>(true);
                    if (legacy != null)
                        TextPipeline.RememberSourceText(legacy, source);
                }
                // The depth is incremented even when the pipeline is disabled, so the finalizer's
                // unconditional decrement always balances it.
                TextPipeline.HookSuppressionDepth++;
            }

            /// <summary>
            /// As a finalizer, this runs even if ShowText throws, so the suppression depth cannot
            /// stay raised.
            /// </summary>
            [HarmonyFinalizer]
            public static void AfterScrawlAttempt() => TextPipeline.HookSuppressionDepth--;
        }

        [HarmonyPatch(typeof(Febucci.UI.Core.TypewriterCore), nameof(Febucci.UI.Core.TypewriterCore.ShowText), new Type[] { typeof(string) })]
        public static class Typewriter_ShowText
        {
            [HarmonyPrefix]
            public static void BeforeTypewriterStarts(Febucci.UI.Core.TypewriterCore __instance, ref string text)
            {
                // The untranslated string is remembered on the animator's text, also while translation
                // is off, so the TAnim hook that parses the translation next still finds the source
                // and its font.
                var animator = __instance.GetComponent<Febucci.UI.TextAnimator_TMP>();
                if (animator != null && animator.TMProComponent != null)
                    TextPipeline.RememberSourceText(animator.TMProComponent, text);
                if (TextPipeline.Enabled) text = Translate(text);
                TextPipeline.HookSuppressionDepth++;
            }

            [HarmonyFinalizer]
            public static void AfterTypewriterAttempt() => TextPipeline.HookSuppressionDepth--;
        }

        [HarmonyPatch(typeof(Febucci.UI.Core.TAnimCore), nameof(Febucci.UI.Core.TAnimCore.ConvertText))]
        public static class TAnim_ConvertText
        {
            [HarmonyPrefix]
            public static void BeforeAnimatorParse(Febucci.UI.Core.TAnimCore __instance, ref string textToParse)
            {
                // Null becomes empty here, so the comparison and RememberSourceText never
                // receive null.
                string original = textToParse ?? string.Empty;
                var tapTmp = __instance as Febucci.UI.TextAnimator_TMP;
                if (tapTmp != null && tapTmp.TMProComponent != null)
                {
                    // A new string is the source, also while translation is off, unless it is the
                    // translation of the source already remembered, which the typewriter hands on.
                    // That source was collected when it came, so the check captures nothing again.
                    string known = TextPipeline.RecallSourceText(tapTmp.TMProComponent, null);
                    if (known == null || ThirdPartyTextTranslator.TranslateOrCapture(known, WkLocPlugin.Store.Resolve, _ => { }) != original)
                        TextPipeline.RememberSourceText(tapTmp.TMProComponent, original);
                }
                if (TextPipeline.Enabled)
                {
                    if (WkLocPlugin.Cfg.DebugLog.Value)
                    {
                        string src = textToParse ?? "<null>";
                        string res = WkLocPlugin.Store.Resolve(src);
                        bool hit = res != null && res != src;
                        Debug.Log($"[WKLoc] TAnim.ConvertText src=[{src}] len={src.Length} hit={(hit ? "YES" : "NO")}");
                    }

                    textToParse = Translate(textToParse);

                    if (tapTmp != null && tapTmp.TMProComponent != null)
                    {
                        // The font is looked up by the remembered source text, or by original when
                        // none is stored, so the font key stays the untranslated string. Apply (or
                        // clear) it: a string with no mapped font gets the main one.
                        var fixedFont = ResolveTmpFont(TextPipeline.RecallSourceText(tapTmp.TMProComponent, original));
                        FontProvider.TryApply(tapTmp.TMProComponent, fixedFont);

                        if (WkLocPlugin.Cfg.DebugLog.Value)
                            Debug.Log($"[WKLoc] TAnim font now=[{(tapTmp.TMProComponent.font != null ? tapTmp.TMProComponent.font.name : "<null>")}] go='{tapTmp.TMProComponent.gameObject.name}'");
                    }
                }
                TextPipeline.HookSuppressionDepth++;
            }

            [HarmonyFinalizer]
            public static void AfterAnimatorParseAttempt() => TextPipeline.HookSuppressionDepth--;
        }
    }
}
