/*
 * Harmony patches send every string written to TMP_Text, legacy Text, InputField and
 * TMP_InputField through TextPipeline, so a translation stays in place when the game writes the
 * text again. Each setter prefix records the component with TouchedComponents and rewrites the
 * incoming value by ref, and the matching postfix runs the pipeline's follow-up step once the
 * setter has stored it. Awake and OnEnable postfixes reapply translation to components that
 * already hold text. The nested classes cover the TMP SetText overloads and several game UI types,
 * which force a reapply on their children and queue delayed refreshes. The prefixes share
 * TextPipeline.HookSuppressionDepth, which the scrawl, typewriter and TAnim hooks raise while
 * their own writes run, so those strings are tracked but not rewritten.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using WKLoc.Assets;
using WKLoc.Collect;
using WKLoc.Core;

namespace WKLoc.Apply
{
    /// <summary>
    /// Centralised string-setter hooks. If the game rewrites a text after we already
    /// did, we do it again. Covers TMP_Text.text, UnityEngine.UI.Text.text and
    /// TMP_Text.SetText overloads used by so many custom UIs.
    /// </summary>
    [HarmonyPatch]
    public static class HookSetters
    {
        // --- TMP_Text.text ----------------------------------------------------

        [HarmonyPatch(typeof(TMP_Text), nameof(TMP_Text.text), MethodType.Setter)]
        [HarmonyPrefix]
        public static void BeforeTmpTextSet(TMP_Text __instance, ref string value)
        {
            // Tracking comes before the suppression check, so components written by the internal
            // tools are still recorded.
            TouchedComponents.Track(__instance);

            if (TextPipeline.HookSuppressionDepth > 0)
                return; // internal tools (ScrawlView / TAnim) set text legitimately

            // The setter stores whatever Transform leaves in value, so a translated string
            // replaces the game's string before TMP sees it.
            TextPipeline.Transform(__instance, ref value);
        }

        [HarmonyPatch(typeof(TMP_Text), nameof(TMP_Text.text), MethodType.Setter)]
        [HarmonyPostfix]
        public static void AfterTmpTextSet(TMP_Text __instance)
        {
            // There is no suppression check here, so PostTransform also runs after writes the
            // prefix left untouched.
            TextPipeline.PostTransform(__instance);
        }

        // --- UnityEngine.UI.Text.text ----------------------------------------

        [HarmonyPatch(typeof(Text), nameof(Text.text), MethodType.Setter)]
        [HarmonyPrefix]
        public static void BeforeLegacyTextSet(Text __instance, ref string value, out bool __state)
        {
            TouchedComponents.Track(__instance);

            // The old text has to be read before the setter runs, because afterwards only the new
            // value is visible.
            string old = __instance.text;
            if (TextPipeline.HookSuppressionDepth <= 0)
                TextPipeline.Transform(__instance, ref value);
            // __state compares the old text with the final value. For example, if the old text is
            // "Start" and the incoming "Start" becomes "Старт", the result is true. If nothing is
            // translated and the text is unchanged, it is false and the postfix skips the glyph
            // refresh.
            __state = !string.Equals(old, value, StringComparison.Ordinal);
        }

        [HarmonyPatch(typeof(Text), nameof(Text.text), MethodType.Setter)]
        [HarmonyPostfix]
        public static void AfterLegacyTextSet(Text __instance, bool __state)
        {
            TextPipeline.PostTransform(__instance);
            // The font texture is refreshed only when the stored text really changed, and any
            // exception it throws is swallowed so the game's setter call still completes.
            if (__state)
            {
                try { __instance?.FontTextureChanged(); }
                catch { }
            }
        }

        [HarmonyPatch(typeof(InputField), nameof(InputField.text), MethodType.Setter)]
        [HarmonyPrefix]
        public static void BeforeLegacyInputSet(InputField __instance, ref string value)
        {
            TouchedComponents.Track(__instance);
            if (TextPipeline.HookSuppressionDepth > 0)
                return;
            TextPipeline.Transform(__instance, ref value);
            // Rich-text preparation runs on the already translated value, so Transform must stay
            // first.
            TextPipeline.PrepareInputRichText(__instance, ref value);
        }

        [HarmonyPatch(typeof(InputField), nameof(InputField.text), MethodType.Setter)]
        [HarmonyPostfix]
        public static void AfterLegacyInputSet(InputField __instance)
        {
            // Input fields get PostInputChanged instead of PostTransform.
            TextPipeline.PostInputChanged(__instance);
        }

        [HarmonyPatch(typeof(TMP_InputField), nameof(TMP_InputField.text), MethodType.Setter)]
        [HarmonyPrefix]
        public static void BeforeTmpInputSet(TMP_InputField __instance, ref string value)
        {
            TouchedComponents.Track(__instance);
            if (TextPipeline.HookSuppressionDepth > 0)
                return;
            TextPipeline.Transform(__instance, ref value);
        }

        [HarmonyPatch(typeof(TMP_InputField), nameof(TMP_InputField.text), MethodType.Setter)]
        [HarmonyPostfix]
        public static void AfterTmpInputSet(TMP_InputField __instance)
        {
            TextPipeline.PostInputChanged(__instance);
        }

        // --- Awake-time prime -------------------------------------------------

        [HarmonyPatch(typeof(TextMeshProUGUI), "Awake")]
        [HarmonyPostfix]
        public static void PrimeTmpUiOnAwake(TextMeshProUGUI __instance) { RefreshOne(__instance); }

        /// <summary>
        /// OnEnable is hooked as well as Awake, so a component that is re-enabled with text set
        /// while it was inactive is reapplied too.
        /// </summary>
        [HarmonyPatch(typeof(TextMeshProUGUI), "OnEnable")]
        [HarmonyPostfix]
        public static void PrimeTmpUiOnEnable(TextMeshProUGUI __instance) { RefreshOne(__instance); }

        [HarmonyPatch(typeof(TextMeshPro), "Awake")]
        [HarmonyPostfix]
        public static void PrimeWorldTmpOnAwake(TextMeshPro __instance) { RefreshOne(__instance); }

        [HarmonyPatch(typeof(TextMeshPro), "OnEnable")]
        [HarmonyPostfix]
        public static void PrimeWorldTmpOnEnable(TextMeshPro __instance) { RefreshOne(__instance); }

        /// <summary>
        /// Legacy Text and both input field types are primed only on OnEnable, with no Awake hook.
        /// </summary>
        [HarmonyPatch(typeof(Text), "OnEnable")]
        [HarmonyPostfix]
        public static void PrimeLegacyOnEnable(Text __instance) { RefreshOne(__instance); }

        [HarmonyPatch(typeof(InputField), "OnEnable")]
        [HarmonyPostfix]
        public static void PrimeLegacyInputOnEnable(InputField __instance) { RefreshOne(__instance); }

        [HarmonyPatch(typeof(TMP_InputField), "OnEnable")]
        [HarmonyPostfix]
        public static void PrimeTmpInputOnEnable(TMP_InputField __instance) { RefreshOne(__instance); }

        private static void RefreshOne(Component c)
        {
            // Unity's null check also catches a component that has already been destroyed.
            if (c == null) return;
            TouchedComponents.Track(c);
            // ApplyAll does not consult HookSuppressionDepth, so priming runs even while an
            // internal tool is writing.
            TextPipeline.ApplyAll(c);
        }

        // --- TMP_Text.SetText variants (string path) ------------

        [HarmonyPatch]
        public static class TmpFormattedTextHooks
        {
            /// <summary>
            /// Targets the SetText(string, bool) overload and SetText with a string followed by one
            /// to seven floats, which gives at most eight methods. An overload that the loaded TMP
            /// lacks is skipped instead of failing the patch.
            /// </summary>
            public static IEnumerable<System.Reflection.MethodBase> TargetMethods()
            {
                var method = AccessTools.Method(typeof(TMP_Text), nameof(TMP_Text.SetText), new Type[] { typeof(string), typeof(bool) });
                if (method != null) yield return method;
                for (int floats = 1; floats <= 7; floats++)
                {
                    // For floats = 3 the signature is {string, float, float, float}.
                    var parameters = new Type[1 + floats];
                    parameters[0] = typeof(string);
                    for (int i = 0; i < floats; i++)
                        parameters[1 + i] = typeof(float);
                    method = AccessTools.Method(typeof(TMP_Text), nameof(TMP_Text.SetText), parameters);
                    if (method != null) yield return method;
                }
            }

            /// <summary>
            /// Harmony binds sourceText by parameter name, so every targeted overload must name its
            /// first parameter that way.
            /// </summary>
            [HarmonyPrefix]
            public static void BeforeSetText(TMP_Text __instance, ref string sourceText)
            {
                TouchedComponents.Track(__instance);
                if (TextPipeline.HookSuppressionDepth > 0)
                    return;
                TextPipeline.Transform(__instance, ref sourceText);
            }

            /// <summary>
            /// A text formatted from numbers is remembered as shown, so a refresh never brings back
            /// its raw format.
            /// </summary>
            [HarmonyPostfix]
            public static void AfterSetText(TMP_Text __instance, string sourceText)
            {
                // When the shown text differs from the format string, it is stored as the source.
                // For example, "{0} HP" formatted with 42 shows "42 HP", and a later reapply works
                // from "42 HP", not from "{0} HP".
                if (__instance.text != sourceText) TextPipeline.RememberSourceText(__instance, __instance.text);
                // The source is remembered before PostTransform runs, so PostTransform sees the
                // shown text.
                TextPipeline.PostTransform(__instance);
            }
        }

        [HarmonyPatch]
        public static class ObjectiveViewerHooks
        {
            [HarmonyPatch(typeof(UI_ObjectiveViewer), "Awake")]
            [HarmonyPostfix]
            public static void RefreshObjectiveViewerAfterAwake(UI_ObjectiveViewer __instance)
            {
                // The viewer is registered first so that CreateOrUpdateObjective can reach it
                // later through QueueAll. An immediate forced apply is then followed by a delayed
                // refresh with the default two-frame delay.
                ObjectiveViewerRefresher.Register(__instance);
                TextPipeline.ApplyAllInChildren(__instance, force: true);
                ObjectiveViewerRefresher.Queue(__instance);
            }

            [HarmonyPatch(typeof(UI_ObjectiveViewer), "ShowViewer")]
            [HarmonyPostfix]
            public static void RefreshObjectiveViewerAfterShow(UI_ObjectiveViewer __instance)
            {
                // A shown viewer gets the same register, apply and queue sequence, because its
                // texts may have been rewritten while it was hidden.
                ObjectiveViewerRefresher.Register(__instance);
                TextPipeline.ApplyAllInChildren(__instance, force: true);
                ObjectiveViewerRefresher.Queue(__instance);
            }

            [HarmonyPatch(typeof(UI_ObjectiveViewer), "SetTitle")]
            [HarmonyPrefix]
            public static void TranslateObjectiveViewerTitle(ref string s)
            {
                // The title has no text component yet, so the detached transform rewrites the
                // argument before the game uses it.
                TextPipeline.TransformDetached(ref s);
            }

            /// <summary>
            /// Objective texts are set here as detached strings instead of
            /// through ordinary TMP writes; translate the local value too.
            /// </summary>
            [HarmonyPatch(typeof(UI_ObjectiveViewer), "CreateOrUpdateObjective")]
            [HarmonyPrefix]
            public static void TranslateObjectiveStrings(ref string title, ref string desc)
            {
                // Both strings are rewritten before the method body runs, so any layout the game
                // builds from them already uses the translation.
                TextPipeline.TransformDetached(ref title);
                TextPipeline.TransformDetached(ref desc);
            }

            [HarmonyPatch(typeof(UI_ObjectiveViewer), "CreateOrUpdateObjective")]
            [HarmonyPostfix]
            public static void RefreshObjectiveViewerAfterCreateOrUpdate()
            {
                // This postfix has no instance parameter, so it queues every registered viewer
                // with a one-frame delay.
                ObjectiveViewerRefresher.QueueAll(1);
            }
        }

        [HarmonyPatch]
        public static class ContextMenuHooks
        {
            [HarmonyPatch(typeof(ContextMenu_Manager), "ShowMenu")]
            [HarmonyPostfix]
            public static void RefreshContextMenuOptionsAfterShow(ContextMenu_Manager __instance)
            {
                // Nothing is done while the manager or its contextMenu is missing.
                if (__instance == null || __instance.contextMenu == null) return;
                TextPipeline.ApplyAllInChildren(__instance.contextMenu, force: true);
                // A forced apply now, followed by another one two frames later through
                // ContextMenuRefresher, in case the option texts are filled after ShowMenu
                // returns.
                ContextMenuRefresher.Queue(__instance.contextMenu, 2);
            }
        }

        [HarmonyPatch]
        public static class OsFileHooks
        {
            [HarmonyPatch(typeof(OS_File), "Initialize")]
            [HarmonyPostfix]
            public static void QueueOsFileAfterInitialize(OS_File __instance)
            {
                // Both initialization and a new name queue the backplate resize, so the width is
                // measured after the translated name has settled.
                OsFileBackplateRefresher.Queue(__instance);
            }

            [HarmonyPatch(typeof(OS_File), "SetText")]
            [HarmonyPostfix]
            public static void QueueOsFileAfterSetText(OS_File __instance)
            {
                OsFileBackplateRefresher.Queue(__instance);
            }
        }

        [HarmonyPatch]
        public static class PerkCardHooks
        {
            [HarmonyPatch(typeof(App_PerkPage_Card), "Initialize")]
            [HarmonyPostfix]
            public static void RefreshPerkCardAfterInitialize(App_PerkPage_Card __instance)
            {
                // Card texts are forced through the pipeline again after setup and after a
                // purchase, since both can rewrite the labels.
                TextPipeline.ApplyAllInChildren(__instance, force: true);
            }

            [HarmonyPatch(typeof(App_PerkPage_Card), "BuyCard")]
            [HarmonyPostfix]
            public static void RefreshPerkCardAfterPurchase(App_PerkPage_Card __instance)
            {
                TextPipeline.ApplyAllInChildren(__instance, force: true);
            }
        }

        [HarmonyPatch]
        public static class FacilityCardHooks
        {
            [HarmonyPatch(typeof(App_Facility_Card), "Initialize")]
            [HarmonyPostfix]
            public static void RefreshFacilityCardAfterInitialize(App_Facility_Card __instance)
            {
                // Facility cards get the same forced reapply after setup and after every lock
                // check.
                TextPipeline.ApplyAllInChildren(__instance, force: true);
            }

            [HarmonyPatch(typeof(App_Facility_Card), "CheckLock")]
            [HarmonyPostfix]
            public static void RefreshFacilityCardAfterLockCheck(App_Facility_Card __instance)
            {
                TextPipeline.ApplyAllInChildren(__instance, force: true);
            }
        }
    }
}
