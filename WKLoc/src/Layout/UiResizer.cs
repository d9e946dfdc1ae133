/*
 * Resizes and aligns translated TMP and legacy uGUI text from two optional rule files in the
 * language folder. Init loads name rules (sorted longest key first) and path rules, and it must
 * run before Apply can use any rules; until then every lookup finds nothing and text keeps the
 * base size. Each Apply call runs Resolve, which takes the first name rule whose key is a
 * substring of the object name and then lets a matching hierarchy-path rule override its scale and
 * alignment. The result sets the font size from the caller's base size, so calling Apply again
 * gives the same size and does not compound.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using BepInEx.Logging;
using Newtonsoft.Json;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace WKLoc.Layout
{
    /// <summary>Per-name resize rule from resize_rules.json.</summary>
    public sealed class ResizeRule
    {
        public float? scale { get; set; }   // multiplier applied to base font size
        public string align { get; set; }   // TMP alignment name
    }

    /// <summary>
    /// Resizes/aligns text after translation: wildcard name rules (substring match, scale + align)
    /// and optional hierarchy-path rules (path -> "ChangeFontSizeByPercentage(x); TMP_Alignment(y)").
    /// Base font size comes from the caller.
    /// </summary>
    public static class UiResizer
    {
        private static Dictionary<string, ResizeRule> _nameRules = new Dictionary<string, ResizeRule>(StringComparer.Ordinal);
        private static Dictionary<string, string> _pathRules = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Keys of _nameRules in match order. It is rebuilt only when resize_rules.json reads
        /// successfully, so it always mirrors _nameRules.
        /// </summary>
        private static KeyValuePair<string, ResizeRule>[] _orderedNameRules = new KeyValuePair<string, ResizeRule>[0];
        /// <summary>
        /// The captured number is used directly as the multiplier, with no division by 100. For
        /// example, "ChangeFontSizeByPercentage(0.8)" with base 30 gives 24.
        /// </summary>
        private static readonly Regex _pct = new Regex(@"ChangeFontSizeByPercentage\(([\d.]+)\)", RegexOptions.Compiled);
        private static readonly Regex _align = new Regex(@"TMP_Alignment\((\w+)\)", RegexOptions.Compiled);

        public static void Init(string langDir, ManualLogSource log)
        {
            if (TryRead(Path.Combine(langDir, "resize_rules.json"), log, out Dictionary<string, ResizeRule> nameRules))
            {
                _nameRules = nameRules;
                var ordered = new List<KeyValuePair<string, ResizeRule>>(_nameRules);
                // Longer keys sort first, and equal lengths fall back to ordinal order so the
                // result is deterministic. For example, "ButtonLabel" is tried before "Button".
                ordered.Sort((a, b) =>
                {
                    int byLength = b.Key.Length.CompareTo(a.Key.Length);
                    return byLength == 0 ? StringComparer.Ordinal.Compare(a.Key, b.Key) : byLength;
                });
                _orderedNameRules = ordered.ToArray();
            }
            if (TryRead(Path.Combine(langDir, "interface_resizer.json"), log, out Dictionary<string, string> pathRules))
                _pathRules = pathRules;
            log.LogInfo("Resize: " + _nameRules.Count + " name rules, " + _pathRules.Count + " path rules.");
        }

        /// <summary>Missing file means "no rules"; parse failure keeps the previous generation.</summary>
        private static bool TryRead<T>(string path, ManualLogSource log, out T value) where T : class, new()
        {
            // A missing file yields an empty collection, so deleting a rules file clears its rules
            // on the next Init.
            if (!File.Exists(path))
            {
                value = new T();
                return true;
            }
            try
            {
                // A file whose JSON is literally null also becomes an empty collection rather than
                // a null field.
                value = JsonConvert.DeserializeObject<T>(File.ReadAllText(path)) ?? new T();
                return true;
            }
            catch (Exception e)
            {
                value = null;
                log.LogWarning("Resize rules reload kept previous '" + Path.GetFileName(path) + "': " + e.Message);
                return false;
            }
        }

        /// <summary>Returns effective scale multiplier (null => base unchanged) and optional align.</summary>
        private static (float? scale, string align) Resolve(string objName, Transform tr)
        {
            float? scale = null;
            string align = null;
            foreach (var kv in _orderedNameRules)
            {
                // Only the first matching key is used: both branches below break, and a match with
                // no scale leaves scale null without trying shorter keys.
                if (objName.IndexOf(kv.Key, StringComparison.Ordinal) < 0) continue;
                if (kv.Value.scale.HasValue) scale = kv.Value.scale;
                if (string.IsNullOrEmpty(kv.Value.align)) break;
                align = kv.Value.align;
                break; // ordered from most specific key to least specific
            }
            // Path rules override name rules field by field. A path string with only TMP_Alignment
            // keeps the name rule's scale.
            if (_pathRules.TryGetValue(GetPath(tr), out string pr))
            {
                var m = _pct.Match(pr);
                // InvariantCulture makes "0.9" parse the same under any system locale. An
                // unparsable number leaves the earlier scale in place.
                if (m.Success && float.TryParse(m.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out float f)) scale = f;
                var a = _align.Match(pr);
                if (a.Success) align = a.Groups[1].Value;
            }
            return (scale, align);
        }

        public static void Apply(TMP_Text t, float baseSize)
        {
            if (t == null) return;
            try
            {
                var (scale, align) = Resolve(t.gameObject.name, t.transform);
                t.fontSize = scale.HasValue ? baseSize * scale.Value : baseSize;
                // Alignment names that don't parse as TextAlignmentOptions leave the current
                // alignment untouched.
                if (!string.IsNullOrEmpty(align) && Enum.TryParse(align, out TextAlignmentOptions a)) t.alignment = a;
            }
            catch (Exception e) { Diagnostics.WarnOnce("resize-tmp", "TMP resize apply failed: " + e.Message); }
        }

        /// <summary>
        /// Legacy (uGUI Text) variant: integer fontSize + Text.alignment.
        /// TMP_Alignment(TopGeoCenter) etc. map to anchors by vertical-word priority (Top|Upper|CapLine
        /// → Upper* , Bottom|Lower|BaseLine → Lower*, else Middle) + horizontal
        /// (Left→Left, Right→Right, else Center).
        /// </summary>
        public static void Apply(Text t, float baseSize)
        {
            if (t == null) return;
            try
            {
                var (scale, align) = Resolve(t.gameObject.name, t.transform);
                // The clamp stops a tiny scale from producing size 0. For example, base 14 × 0.03
                // = 0.42 rounds to 0 and becomes 1.
                t.fontSize = Mathf.Max(1, Mathf.RoundToInt(scale.HasValue ? baseSize * scale.Value : baseSize));
                if (!string.IsNullOrEmpty(align))
                {
                    var anchor = ToAnchor(align);
                    if (anchor != null) t.alignment = anchor.Value;
                }
            }
            catch (Exception e) { Diagnostics.WarnOnce("resize-legacy", "Legacy resize apply failed: " + e.Message); }
        }

        /// <summary>TMP alignment tag → uGUI anchor (fixed, deterministic priority; word order ignored).</summary>
        private static TextAnchor? ToAnchor(string a)
        {
            var l = a.ToLowerInvariant();
            // Upper wins if both vertical word groups appear. For example, "TopGeoCenter" has
            // "top" and no left/right, giving UpperCenter, while "BaselineLeft" gives LowerLeft.
            string vert = (l.Contains("top") || l.Contains("upper") || l.Contains("capline")) ? "Upper"
                : (l.Contains("bottom") || l.Contains("lower") || l.Contains("baseline")) ? "Lower" : "Middle";
            // Names with neither word, such as "Justified", fall back to Center.
            string horz = l.Contains("left") ? "Left" : (l.Contains("right") ? "Right" : "Center");
            TextAnchor r;
            return Enum.TryParse(vert + horz, out r) ? r : null; // Upper/Middle/Lower* are valid enum names
        }

        private static string GetPath(Transform tr)
        {
            string p = tr.name;
            // Builds a root-first path such as "Canvas/Panel/Title". Path-rule keys must match it
            // exactly, using ordinal comparison.
            while (tr.parent != null) { tr = tr.parent; p = tr.name + "/" + p; }
            return p;
        }
    }
}
