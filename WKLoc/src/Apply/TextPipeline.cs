/*
 * Replaces text assigned to Unity UI Text, TextMeshPro text and both kinds of input field with
 * translations from WkLocPlugin.Store. Setter hooks call Transform with the incoming string.
 * Transform records that string as the component's source in weak tables, resolves a translation,
 * swaps the font, fits the size once, and stages size directives in thread-static fields.
 * TranslateInPlace and TranslateInput then consume those directives through PostTransform or
 * PostInputChanged. Reapply later rebuilds the display from the remembered source after a language
 * or rule change. SuppressSetterHooks lets the pipeline's own writes pass through the hooks
 * untouched.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using WKLoc.Assets;
using WKLoc.Collect;
using WKLoc.Core;
using WKLoc.Layout;

namespace WKLoc.Apply
{
    // Single place where live UI text becomes its translation.
    public static class TextPipeline
    {
        /// <summary>
        /// When false, Transform only remembers the game's text as the source, ResizeOnce does
        /// nothing, and Reapply writes back the remembered sources.
        /// </summary>
        public static bool Enabled = true;

        // Set while the transform itself writes text back, so the resulting setter call is
        // not treated as a new original to translate.
        [ThreadStatic] public static bool SuppressSetterHooks;

        [ThreadStatic] public static int HookSuppressionDepth;
        // Remembers which original string each text component is showing, so that a runtime
        // language switch can refresh everything from the original strings. Weak keys.
        static readonly ConditionalWeakTable<object, string> _sourceByComponent = new ConditionalWeakTable<object, string>();

        // Previously assigned output. Weak keys avoid retaining every UI component in the
        // process.
        static readonly ConditionalWeakTable<object, VersionedTextValue> _assigned =
            new ConditionalWeakTable<object, VersionedTextValue>();

        /// <summary>
        /// Per-component resize bookkeeping under weak keys; ResizeOnce creates an entry on a
        /// component's first fit.
        /// </summary>
        static readonly ConditionalWeakTable<object, ResizeComponentState> _resized =
            new ConditionalWeakTable<object, ResizeComponentState>();

        /// <summary>
        /// Keeps the game's own alignment apart from the one UiResizer leaves behind, so a later
        /// fit starts from the authored alignment rather than from an earlier result.
        /// </summary>
        sealed class ResizeComponentState
        {
            /// <summary>
            /// Tracks the resize generation this component was last fitted for; BeginApply is given
            /// the current font size and returns the size UiResizer.Apply works from, and
            /// CompleteApply records the size it left.
            /// </summary>
            public readonly ReloadableScaleState Scale = new ReloadableScaleState();
            public bool AlignmentInitialized;
            public int BaseAlignment;
            public int LastAppliedAlignment;
        }

        /// <summary>
        /// Stamped on every value SetAssigned stores and passed to Matches in IsAssigned;
        /// InvalidateTranslationContext bumps it so outputs recorded under an earlier generation
        /// can be told apart from current ones.
        /// </summary>
        static int _translationGeneration;
        /// <summary>
        /// Passed to Scale.NeedsApply and BeginApply; InvalidateResizeRules bumps it so ResizeOnce
        /// fits each component again after the resize rules change.
        /// </summary>
        static int _resizeGeneration;

        public static void InvalidateTranslationContext() => _translationGeneration++;

        public static void InvalidateResizeRules() => _resizeGeneration++;

        /// <summary>
        /// True when the text matches, under the current translation generation, what the pipeline
        /// last recorded as c's output; Transform uses this to ignore reads of its own result.
        /// </summary>
        static bool IsAssigned(object c, string text)
        {
            VersionedTextValue assigned;
            return _assigned.TryGetValue(c, out assigned)
                && assigned.Matches(text, _translationGeneration);
        }

        static void SetAssigned(object c, string text)
        {
            // An empty result drops the entry, so empty text is never treated as already assigned.
            if (string.IsNullOrEmpty(text)) _assigned.Remove(c);
            else _assigned.GetOrCreateValue(c).Set(
                text, TextNormalizer.CanonicalKey(text), _translationGeneration);
        }

        /// <summary>
        /// Gate for collection and debug logging: only strings with at least one Latin or Cyrillic
        /// letter are captured, so pure numbers and symbols are not reported as untranslated.
        /// </summary>
        static readonly Regex _hasLetters = new Regex(@"[a-zA-Zа-яА-ЯёЁ]", RegexOptions.Compiled);

        // Each <size=N%> is rewritten to the absolute size the percentage of the component's
        // fontSize produces.
        static readonly Regex _sizePct = new Regex(
            @"<size=(\d+(?:\.\d+)?)%>",
            RegexOptions.Compiled | RegexOptions.IgnoreCase);

        /// <summary>
        /// Rewrites percentage size tags against the Text's fontSize. With fontSize 20,
        /// "&lt;size=150%&gt;" becomes 20*150/100 = 30, giving "&lt;size=30&gt;". A tiny percentage
        /// such as 1% gives 0.2, which rounds to 0 and is raised to the minimum of 1.
        /// </summary>
        public static string AdaptLegacyRichText(Text t, string s)
        {
            // Quick exit: a null component, empty text, or text without "%>" is returned unchanged
            // without running the regex.
            if (t == null || string.IsNullOrEmpty(s) || s.IndexOf("%>", StringComparison.Ordinal) < 0) return s;
            float baseSize = t.fontSize;
            return _sizePct.Replace(s, m =>
            {
                float pct;
                // The invariant culture makes '.' the decimal separator whatever the player's
                // locale; a number that fails to parse leaves its tag as it was.
                return float.TryParse(m.Groups[1].Value, NumberStyles.Float,
                           CultureInfo.InvariantCulture, out pct)
                    ? "<size=" + Mathf.Max(1, Mathf.RoundToInt(baseSize * pct / 100f)) + ">"
                    : m.Value;
            });
        }

        /// <summary>
        /// Turns on rich text for the field's inner Text and adapts percentage sizes against that
        /// component's font size; a field with no text component leaves the text untouched.
        /// </summary>
        public static void PrepareInputRichText(InputField input, ref string text)
        {
            if (input == null || input.textComponent == null) return;
            input.textComponent.supportRichText = true;
            text = AdaptLegacyRichText(input.textComponent, text);
        }

        // The original source the component was last assigned, or the current text when none
        // is known.
        public static string RecallSourceText(object c, string current)
        {
            string source;
            // A null component, or one with no remembered source, falls back to the current text.
            return c != null && _sourceByComponent.TryGetValue(c, out source) ? source : current;
        }

        // Re-apply the current platform font to an already-translated component.
        public static void ApplyFont(object component)
        {
            // The font is looked up by the remembered source, not by the translation on screen, so
            // mapping stays keyed on the game's original string.
            if (component == null) return;
            var tmp = component as TMP_Text;
            string vanilla = tmp != null ? tmp.text : (component as Text)?.text;
            // Components that are neither TMP_Text nor Text yield null here and are left alone.
            if (vanilla == null) return;
            var font = WkLocPlugin.Store.GetFont(RecallSourceText(component, vanilla));
            if (tmp != null) FontProvider.TryApply(tmp, FontProvider.GetTmp(font));
            else if (component is Text legacy) FontProvider.TryApply(legacy, FontProvider.GetLegacy(font));
        }

        // Entry used from the setter prefixes.
        public static void ApplyAll(object component)
        {
            // Dispatch for a single component. TMP text is resized before its font is set, while
            // legacy Text gets its font first. Scrawl, text-animator and input-child text skip
            // translation, but TMP text is still resized. Input fields go through TranslateInput.
            if (component == null) return;
            // The command console is never resized, re-fonted or translated.
            if (component is Component comp && TextGuards.IsCommandConsole(comp)) return;
            switch (component)
            {
                case TMP_Text t:
                    ResizeOnce(t);
                    bool scrawl = TextGuards.HasScrawl(t);
                    if (Enabled && !scrawl) ApplyFont(t);
                    if (scrawl) break;   // hand-drawn font: protected from the font swap
                    if (TextGuards.IsTAnim(t)) break;  // text animator owns this text
                    if (TextGuards.IsInputChild(t)) break;  // the InputField owns the text
                    TranslateInPlace(t);
                    break;
                case Text t:
                    if (Enabled && !TextGuards.HasScrawl(t)) ApplyFont(t);
                    ResizeOnce(t);
                    if (TextGuards.HasScrawl(t)) break;  // hand-drawn font: protected from the font swap
                    if (TextGuards.IsInputChild(t)) break;
                    TranslateInPlace(t);
                    break;
                case InputField input: TranslateInput(input); break;
                case TMP_InputField input: TranslateInput(input); break;
            }
        }

        // One-shot population of every live control under a root.
        public static void ApplyAllInChildren(Component root, bool includeInactive = true, bool force = false)
        {
            // Four passes by component type, each routed through the force-aware overload. An
            // exception in any pass silently abandons the passes that remain.
            if (root == null) return;
            try
            {
                foreach (var text in root.GetComponentsInChildren<TMP_Text>(includeInactive))
                    ApplyAll(text, text.text, force);
                foreach (var text in root.GetComponentsInChildren<Text>(includeInactive))
                    ApplyAll(text, text.text, force);
                foreach (var input in root.GetComponentsInChildren<InputField>(includeInactive))
                    ApplyAll(input, input.text, force);
                foreach (var input in root.GetComponentsInChildren<TMP_InputField>(includeInactive))
                    ApplyAll(input, input.text, force);
            }
            catch
            {
            }
        }

        // With force, text already showing its assigned translation is re-applied from its
        // remembered source, as ForceRefresh does, instead of being skipped.
        static void ApplyAll(Component c, string current, bool force)
        {
            // Without force, or when the current text is not the recorded output, this is the
            // normal ApplyAll path. With force, already-translated text is rebuilt from its
            // source, text-animator components are skipped, and scrawl text keeps its font because
            // applyFont is false.
            if (!force || !IsAssigned(c, current)) ApplyAll(c);
            else if (!TextGuards.IsTAnim(c)) Reapply(c, !TextGuards.HasScrawl(c));
        }

        /// <summary>
        /// Reads the displayed text, runs Transform on a copy, and writes back only when the result
        /// differs.
        /// </summary>
        static void TranslateInPlace(object component)
        {
            string vanilla = component is TMP_Text tm ? tm.text : (component as Text)?.text;
            if (vanilla == null) return;

            string text = vanilla;
            Transform(component, ref text);
            if (text != vanilla)
            {
                // With the flag set, the setter hook's Transform call returns at once, so the
                // written translation is not recorded as a new source.
                SuppressSetterHooks = true;
                try
                {
                    if (component is TMP_Text tmp) tmp.text = text;
                    else if (component is Text legacy) legacy.text = text;
                }
                finally
                {
                    SuppressSetterHooks = false;
                }
            }
            // Runs even when the text did not change, because Transform also stages directives on
            // its no-match path.
            PostTransform(component);
        }

        /// <summary>
        /// Same flow as TranslateInPlace for InputField and TMP_InputField, finished by
        /// PostInputChanged instead of PostTransform.
        /// </summary>
        static void TranslateInput(object component)
        {
            string vanilla = component is InputField inp ? inp.text
                             : component is TMP_InputField tinp ? tinp.text
                             : null;
            if (vanilla == null) return;

            string text = vanilla;
            Transform(component, ref text);
            if (text != vanilla)
            {
                SuppressSetterHooks = true;
                try
                {
                    if (component is InputField legacy) legacy.text = text;
                    else if (component is TMP_InputField tmp) tmp.text = text;
                }
                finally
                {
                    SuppressSetterHooks = false;
                }
            }
            PostInputChanged(component);
        }
        /// <summary>
        /// Log helper: shows "&lt;empty&gt;" for null or empty strings, and cuts anything longer
        /// than 40 characters to its first 40 plus "...".
        /// </summary>
        static string Trunc(string s) => string.IsNullOrEmpty(s) ? "<empty>" : (s.Length > 40 ? s.Substring(0, 40) + "..." : s);

        /// <summary>
        /// Log helper listing the decimal UTF-16 code units separated by spaces; for example, "Hi"
        /// becomes "72 105".
        /// </summary>
        static string CharCodes(string s)
        {
            var sb = new StringBuilder();
            foreach (char c in s) { sb.Append((int)c); sb.Append(' '); }
            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// ConditionalWeakTable.Add throws on an existing key, hence Remove first. A null or empty
        /// original leaves the component with no source.
        /// </summary>
        public static void RememberSourceText(object component, string original)
        {
            // A null component is ignored; an existing source is removed before Add.
            if (component == null) return;
            _sourceByComponent.Remove(component);
            if (string.IsNullOrEmpty(original)) return;
            _sourceByComponent.Add(component, original);
            // Recomputes the component's cached size directives from the new source, so a later
            // ConsumeTextDirectives with nothing pending falls back to them.
            CacheTextDirectives(component, original);
        }
        public static void Transform(object component, ref string text)
        {
            // Returns before any bookkeeping when the pipeline itself is writing.
            if (SuppressSetterHooks || component == null) return;
            // A text that the game clears has no source any more.
            if (string.IsNullOrWhiteSpace(text)) { RememberSourceText(component, text); return; }
            // The whitespace check above runs first, so even console text cleared by the game
            // loses its remembered source.
            if (component is Component cmp && TextGuards.IsCommandConsole(cmp)) return;

            // Already the current translated output: its reads must not be re-interpreted
            // as a new original (reads through the properties return translated text).
            if (IsAssigned(component, text)) return;

            // A new text from the game, translated or not, is the component's source from then
            // on, also while translation is off.
            RememberSourceText(component, text);
            // Master switch ON: translate as usual.
            if (!Enabled) return;
            // Resolve yields null, or the same string, when the store has no translation; both are
            // handled as no match.
            string orig = text;
            string resolved = WkLocPlugin.Store.Resolve(orig);
            if (resolved == null || resolved == text)
            {
                // No translation: the original renders as is and is collected.
                SetPendingTextDirectives(component, orig);
                // Legacy Text has rich text forced on only when it was off or the string contained
                // percentage tags; in either case the adapted string replaces the text.
                if (component is Text legacyText)
                {
                    string adapted = AdaptLegacyRichText(legacyText, text);
                    if (!legacyText.supportRichText || adapted != text)
                    {
                        legacyText.supportRichText = true;
                        text = adapted;
                    }
                }
                else if (component is InputField input) PrepareInputRichText(input, ref text);
                if (WkLocPlugin.Cfg.DebugLog.Value)
                {
                    if (component is Text t) UnityEngine.Debug.Log("[WKLoc] Process Text NO-MATCH '" + t.gameObject.name + "' orig='" + Trunc(orig) + "'");
                    else if (component is TMP_Text tm && _hasLetters.IsMatch(orig)) UnityEngine.Debug.Log("[WKLoc] Process TMP NO-MATCH '" + tm.gameObject.name + "' orig=[" + orig + "] len=" + orig.Length + " codes=" + (orig.Length <= 40 ? CharCodes(orig) : "(long)"));
                }
                // Only strings containing letters are handed to the collector.
                if (_hasLetters.IsMatch(orig))
                    TextCollector.Capture(orig);
                // The untranslated output is recorded too, so reading it back does not restart the
                // pipeline.
                SetAssigned(component, text);
                return;
            }
            if (WkLocPlugin.Cfg.DebugLog.Value)
            {
                string kind = component is TMP_Text ? "TMP" : "Text";
                string nm = component is TMP_Text tmpText ? tmpText.gameObject.name : (component is Text legacyText ? legacyText.gameObject.name : "?");
                UnityEngine.Debug.Log("[WKLoc] Process " + kind + " HIT '" + nm + "' orig='" + Trunc(orig) + "' -> '" + Trunc(resolved) + "'");
            }
            // From here on, text is the translation; for legacy Text and InputField it also has
            // its percentage sizes adapted.
            text = resolved;
            if (component is Text legacy) { legacy.supportRichText = true; text = AdaptLegacyRichText(legacy, text); }
            else if (component is InputField inputField) PrepareInputRichText(inputField, ref text);
            // Records the exact string that will be displayed, after adaptation, so the setter's
            // read-back matches in IsAssigned.
            SetAssigned(component, text);

            // Apply (or clear) the font mapped for the original; scrawl text keeps its hand-drawn font.
            var platformFont = WkLocPlugin.Store.GetFont(orig);
            // Only TMP_Text and Text are re-fonted here; input fields are handled through their
            // inner components.
            if (component is TMP_Text tmp && !TextGuards.HasScrawl(tmp)) FontProvider.TryApply(tmp, FontProvider.GetTmp(platformFont));
            else if (component is Text legacy2 && !TextGuards.HasScrawl(legacy2)) FontProvider.TryApply(legacy2, FontProvider.GetLegacy(platformFont));

            // Size fit once per component, then queue the size directives for the original.
            ResizeOnce(component);
            // Directives are staged only in thread-static fields; they take effect when
            // PostTransform or PostInputChanged runs next on this thread.
            SetPendingTextDirectives(component, orig);
        }

        // Translates a string that is not bound to a component: no font swap, no resize and
        // nothing marked as assigned.
        public static void TransformDetached(ref string text)
        {
            // No source is remembered, no output is recorded and no directives are staged, so
            // nothing here touches the per-component tables.
            if (SuppressSetterHooks || string.IsNullOrWhiteSpace(text)) return;
            if (!Enabled) return;   // master switch OFF: detached text passes through untranslated
            string orig = text;
            string resolved = WkLocPlugin.Store.Resolve(orig);
            if (resolved == null || resolved == text)
            {
                if (_hasLetters.IsMatch(orig)) TextCollector.Capture(orig);
                return;
            }
            text = resolved;
        }

        // Re-translate an already-live component in place after a translation update, with no new
        // assignment from the game: translating again, or restoring the original when the target
        // language has no entry. applyFont=false leaves the font untouched.
        public static void Reapply(object component, bool applyFont = true)
        {
            // Used after a translation change, where no new text comes from the game, so
            // Transform's IsAssigned check would otherwise skip the component.
            if (component == null) return;
            if (component is Component cmp && TextGuards.IsCommandConsole(cmp)) return;

            string current = component switch
            {
                TMP_Text tmp => tmp.text,
                Text text => text.text,
                InputField input => input.text,
                TMP_InputField input => input.text,
                _ => null,
            };
            if (current == null) return;

            // Without a remembered source, the current text itself is treated as the source.
            string source = RecallSourceText(component, current);
            // When disabled, the target is the source, which puts the game's original back. When
            // enabled and the store has no entry, Resolve's null also falls back to the source.
            string target = Enabled
                ? (WkLocPlugin.Store.Resolve(source) ?? source)
                : source;
            if (component is Text legacyTarget)
            {
                legacyTarget.supportRichText = true;
                target = AdaptLegacyRichText(legacyTarget, target);
            }
            else if (component is InputField inputTarget) PrepareInputRichText(inputTarget, ref target);

            // Logs only for legacy Text and the two input types; TMP_Text reapplies are not
            // logged.
            if (WkLocPlugin.Cfg.DebugLog.Value && component is Component cmp2 &&
                (component is Text || component is InputField || component is TMP_InputField))
            {
                bool isInput = component is InputField || component is TMP_InputField;
                UnityEngine.Debug.Log($"[WKLoc] Reapply {(isInput ? "Input" : "Text")} '{cmp2.gameObject.name}' enabled={Enabled} change={current != target} cur='{Trunc(current)}' orig='{Trunc(source)}' tgt='{Trunc(target)}'");
            }
            // The write happens only on a real change, under hook suppression, so it is not
            // recorded as a new source.
            if (current != target)
            {
                SuppressSetterHooks = true;
                try
                {
                    if (component is TMP_Text tmp) tmp.text = target;
                    else if (component is Text legacy) legacy.text = target;
                    else if (component is InputField input) input.text = target;
                    else if (component is TMP_InputField inputField) inputField.text = target;
                }
                finally { SuppressSetterHooks = false; }
            }
            // Recorded even when unchanged, so the displayed text counts as assigned under the
            // current translation generation.
            SetAssigned(component, target);
            // Refreshes the cached directives from the source without staging them; staging
            // happens only on the applyFont path below.
            CacheTextDirectives(component, source);

            // With translation off, none of the resizing, font, backplate or size steps run; only
            // the text is restored.
            if (Enabled)
            {
                // Sizes the text and puts the mapped font in place (cleared when there is none).
                if (component is TMP_Text || component is Text)
                {
                    ResizeOnce(component);
                }
                else if (component is InputField inner && inner.textComponent != null)
                {
                    // ResizeOnce handles only TMP_Text and Text, so input fields are resized
                    // through their inner text components.
                    ResizeOnce(inner.textComponent);
                }
                else if (component is TMP_InputField innerTmp && innerTmp.textComponent != null)
                {
                    ResizeOnce(innerTmp.textComponent);
                }
                // The font is chosen by the source and applied only when applyFont is set and the
                // component is itself TMP_Text or Text; input fields are not re-fonted here.
                string platformFont = WkLocPlugin.Store.GetFont(source);
                if (applyFont && component is Text compatibilityText) FontProvider.TryApply(compatibilityText, FontProvider.GetLegacy(platformFont));
                else if (applyFont && component is TMP_Text nativeText) FontProvider.TryApply(nativeText, FontProvider.GetTmp(platformFont));

                // Queue a rebuild of the enclosing OS_File's backplate after the text change.
                if (component is InputField oi)
                    OsFileBackplateRefresher.Queue(oi.GetComponentInParent<OS_File>(), 2);
                else if (component is TMP_InputField oti)
                    OsFileBackplateRefresher.Queue(oti.GetComponentInParent<OS_File>(), 2);

                // Full callers also apply the size directives of the source.
                if (applyFont) { SetPendingTextDirectives(component, source); PostTransform(component); }
            }
        }

        /// <summary>
        /// Pending explicit size staged by SetPendingTextDirectives for the next PostTransform or
        /// PostInputChanged on this thread; ConsumeTextDirectives clears it.
        /// </summary>
        [ThreadStatic] static float? _explicitTextSize;

        /// <summary>
        /// The directives last computed from each component's source; this is the fallback when
        /// nothing is pending.
        /// </summary>
        static readonly ConditionalWeakTable<object, TextDirectives> _directivesByComponent =
            new ConditionalWeakTable<object, TextDirectives>();

        /// <summary>
        /// CacheTextDirectives sets NeedsAutoSize only when there is no explicit TextSize, so at
        /// most one of the two is ever active.
        /// </summary>
        sealed class TextDirectives
        {
            public float? TextSize;
            public bool NeedsAutoSize;
        }

        /// <summary>
        /// Replaces any earlier entry for the component, since ConditionalWeakTable.Add throws on
        /// an existing key; RequiresAutoSize is asked only when no explicit size is mapped.
        /// </summary>
        static TextDirectives CacheTextDirectives(object component, string original)
        {
            float? size = WkLocPlugin.Store.GetTextSize(original);
            bool autoSize = size == null && WkLocPlugin.Store.RequiresAutoSize(original);
            _directivesByComponent.Remove(component);
            var directives = new TextDirectives
            {
                TextSize = size,
                NeedsAutoSize = autoSize,
            };
            _directivesByComponent.Add(component, directives);
            return directives;
        }

        /// <summary>
        /// The pending values are not tied to a component. They go to whichever component the next
        /// consumer on this thread handles, so PostTransform must follow its own Transform
        /// directly.
        /// </summary>
        static (float? Size, bool NeedsAutoSize) ConsumeTextDirectives(object component)
        {
            // The pending per-thread directive wins; the per-component cache is only read
            // when nothing is pending.
            float? size = _explicitTextSize;
            bool needsAutoSize = _needsAutoSize;
            _explicitTextSize = null;
            _needsAutoSize = false;
            // The pending state is cleared even when the component is null.
            if (size.HasValue || needsAutoSize || component == null) return (size, needsAutoSize);

            TextDirectives directives;
            if (_directivesByComponent.TryGetValue(component, out directives))
            {
                size = directives.TextSize;
                needsAutoSize = directives.NeedsAutoSize;
            }
            return (size, needsAutoSize);
        }

        /// <summary>
        /// Caches the directives for the component and also stages them as pending for the
        /// immediate post step.
        /// </summary>
        static void SetPendingTextDirectives(object component, string original)
        {
            TextDirectives directives = CacheTextDirectives(component, original);
            _explicitTextSize = directives.TextSize;
            _needsAutoSize = directives.NeedsAutoSize;
        }

        [ThreadStatic] static bool _needsAutoSize;

        /// <summary>
        /// Stops a ContentSizeFitter from widening the rect horizontally, switches TMP to
        /// auto-sizing within a bounded range, and rebuilds the mesh; any exception is swallowed.
        /// </summary>
        public static void ApplyTmpAutoSize(TMP_Text t)
        {
            if (t == null) return;
            try
            {
                DisableHorizontalFitter(t);
                ConfigureTmpSizing(t);
                t.ForceMeshUpdate(true, false);
            }
            catch { }
        }

        /// <summary>
        /// Sizes of zero or less are ignored. TMP takes the float size directly, while legacy sizes
        /// are rounded with a minimum of 1, so 13.6 becomes 14 and 0.3 becomes 1. Auto-sizing and
        /// Best Fit are turned off so the explicit size holds.
        /// </summary>
        static void ApplyExplicitTextSize(object component, float size)
        {
            if (size <= 0f) return;
            try
            {
                switch (component)
                {
                    case TMP_Text tmp:
                        tmp.enableAutoSizing = false;
                        tmp.fontSize = size;
                        tmp.ForceMeshUpdate(true, false);
                        break;
                    case Text legacy:
                        legacy.resizeTextForBestFit = false;
                        legacy.fontSize = Mathf.Max(1, Mathf.RoundToInt(size));
                        legacy.FontTextureChanged();
                        break;
                    case InputField input when input.textComponent != null:
                        // Leaving Best Fit enabled would immediately discard the directive.
                        input.textComponent.resizeTextForBestFit = false;
                        input.textComponent.fontSize = Mathf.Max(1, Mathf.RoundToInt(size));
                        input.textComponent.FontTextureChanged();
                        break;
                    case TMP_InputField input when input.textComponent != null:
                        input.textComponent.enableAutoSizing = false;
                        input.textComponent.fontSize = size;
                        input.textComponent.ForceMeshUpdate(true, false);
                        break;
                }
            }
            catch { }
        }

        // Best Fit that can only shrink below the authored size.
        static void ApplyLegacyBestFit(Text t)
        {
            if (t == null) return;
            try
            {
                // Text wraps horizontally and truncates vertically, so shrinking is the only way
                // it can fit.
                DisableHorizontalFitter(t);
                t.horizontalOverflow = HorizontalWrapMode.Wrap;
                t.verticalOverflow = VerticalWrapMode.Truncate;
                // Best Fit that is already on keeps its existing range. Otherwise the range runs
                // from 40% of the authored size up to that size: fontSize 30 gives 12 to 30, and
                // fontSize 2 gives 0.8, which rounds to 1.
                if (!t.resizeTextForBestFit)
                {
                    int baseSize = t.fontSize;
                    t.resizeTextMinSize = Mathf.Max(1, Mathf.RoundToInt(baseSize * 0.4f));
                    t.resizeTextMaxSize = baseSize;
                    t.resizeTextForBestFit = true;
                }
            }
            catch { }
        }

        /// <summary>
        /// Only the horizontal fit is released; vertical fitting is left as authored.
        /// </summary>
        static void DisableHorizontalFitter(Component component)
        {
            var fit = component.GetComponent<ContentSizeFitter>();
            if (fit != null) fit.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
        }
        /// <summary>
        /// Turns off wrapping and lets text overflow, so only auto-sizing keeps long text inside
        /// the box.
        /// </summary>
        static void ConfigureTmpSizing(TMP_Text text)
        {
            text.enableWordWrapping = false;
            text.overflowMode = TextOverflowModes.Overflow;

            // Auto-sizing that is already enabled keeps its existing range.
            if (text.enableAutoSizing) return;

            float baseSize = text.fontSize;
            text.fontSizeMax = baseSize;
            // Same 40% floor as the legacy path above.
            text.fontSizeMin = Mathf.Max(4f, baseSize * 0.4f);
            text.enableAutoSizing = true;
        }

        /// <summary>
        /// Fits a TMP_Text or Text at most once per resize generation, and only while translation
        /// is enabled. The previous suppression flag is saved and restored, so a call nested inside
        /// another suppressed write leaves the flag set.
        /// </summary>
        public static void ResizeOnce(object component)
        {
            if (!Enabled || component == null) return;
            if (!(component is TMP_Text) && !(component is Text)) return;

            var state = _resized.GetOrCreateValue(component);
            if (!state.Scale.NeedsApply(_resizeGeneration)) return;
            bool previousSuppress = SuppressSetterHooks;
            SuppressSetterHooks = true;
            try
            {
                if (component is TMP_Text tmp)
                {
                    int current = (int)tmp.alignment;
                    // The current alignment becomes the base on first use, or when the game
                    // changed it since the last fit. Otherwise UiResizer's earlier result is
                    // discarded. For example, if the game sets Left and UiResizer sets Center, the
                    // next fit sees Center, which equals LastAppliedAlignment, so Left is restored
                    // before fitting again.
                    if (!state.AlignmentInitialized || current != state.LastAppliedAlignment)
                        state.BaseAlignment = current;
                    tmp.alignment = (TextAlignmentOptions)state.BaseAlignment;
                    // The font size is passed to the scale state before UiResizer changes it, and
                    // the size UiResizer leaves is recorded afterwards.
                    float baseSize = state.Scale.BeginApply(_resizeGeneration, tmp.fontSize);
                    UiResizer.Apply(tmp, baseSize);
                    state.Scale.CompleteApply(tmp.fontSize);
                    state.LastAppliedAlignment = (int)tmp.alignment;
                    state.AlignmentInitialized = true;
                }
                else if (component is Text legacy)
                {
                    int current = (int)legacy.alignment;
                    if (!state.AlignmentInitialized || current != state.LastAppliedAlignment)
                        state.BaseAlignment = current;
                    // Same alignment rule as the TMP branch, cast through TextAnchor.
                    legacy.alignment = (TextAnchor)state.BaseAlignment;
                    float baseSize = state.Scale.BeginApply(_resizeGeneration, legacy.fontSize);
                    UiResizer.Apply(legacy, baseSize);
                    state.Scale.CompleteApply(legacy.fontSize);
                    state.LastAppliedAlignment = (int)legacy.alignment;
                    state.AlignmentInitialized = true;
                }
            }
            finally
            {
                SuppressSetterHooks = previousSuppress;
            }
        }

        // Call right after a Transform; consumes the pending directive.
        public static void PostTransform(object component)
        {
            if (component == null) return;
            // Consumes the pending directives, or the component's cached ones if nothing is
            // pending.
            var directives = ConsumeTextDirectives(component);
            float? size = directives.Size;
            bool needsAutoSize = directives.NeedsAutoSize;
            if (!size.HasValue && !needsAutoSize) return;
            bool previousSuppress = SuppressSetterHooks;
            try
            {
                SuppressSetterHooks = true;
                // An explicit size wins and ends the step; auto-sizing is used only when no
                // explicit size is mapped.
                if (size.HasValue)
                {
                    ApplyExplicitTextSize(component, size.Value);
                    return;
                }
                // TMP text auto-sizes unless a text animator drives it; legacy Text gets Best Fit.
                if (needsAutoSize && component is TMP_Text t && t != null
                    && t.GetComponent<Febucci.UI.Core.TAnimCore>() == null)
                    ApplyTmpAutoSize(t);
                else if (needsAutoSize && component is Text legacy)
                    ApplyLegacyBestFit(legacy);
            }
            finally
            {
                SuppressSetterHooks = previousSuppress;
            }
        }

        // Applies the pending size directive to an input field's text and refreshes the
        // enclosing OS_File.
        public static void PostInputChanged(object component)
        {
            if (component == null) return;
            var directives = ConsumeTextDirectives(component);
            float? size = directives.Size;
            try
            {
                switch (component)
                {
                    case InputField inputField:
                        if (size.HasValue) ApplyExplicitTextSize(inputField, size.Value);
                        if (inputField.textComponent != null)
                        {
                            inputField.textComponent.supportRichText = true;
                            inputField.textComponent.FontTextureChanged();
                        }
                        var os1 = inputField.GetComponentInParent<OS_File>();
                        if (os1 != null)
                        {
                            // The backer width is reset before the backplate refresh is queued;
                            // exceptions anywhere in this step are swallowed.
                            os1.ResetBackerWidth();
                            OsFileBackplateRefresher.Queue(os1, 2);
                        }
                        break;
                    case TMP_InputField input:
                        if (size.HasValue) ApplyExplicitTextSize(input, size.Value);
                        if (input.textComponent != null)
                        {
                            input.textComponent.richText = true;
                            input.textComponent.ForceMeshUpdate(true, false);
                        }
                        var os2 = input.GetComponentInParent<OS_File>();
                        if (os2 != null)
                        {
                            os2.ResetBackerWidth();
                            OsFileBackplateRefresher.Queue(os2, 2);
                        }
                        break;
                }
            }
            catch { }
        }
    }
}
