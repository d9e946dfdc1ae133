// Stand-in for TextMeshPro (TMPro): TMP_Text and its UI and world components, TMP_InputField, font
// assets and settings. Members the plug-in patches are NoInlining, so Harmony's patches always run.
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public class TMP_FontAsset : Object { }

    public static class TMP_Settings
    {
        public static List<TMP_FontAsset> fallbackFontAssets { get; } = new List<TMP_FontAsset>();
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        protected string m_text = "";

        /// <summary>
        /// The setter here only stores the string, unlike TextMesh Pro, which also marks the text
        /// for parsing and layout again.
        /// </summary>
        public virtual string text { get => m_text; [MethodImpl(MethodImplOptions.NoInlining)] set => m_text = value ?? ""; }
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        public bool enableAutoSizing { get; set; }
        public bool enableWordWrapping { get; set; } = true;
        public TextOverflowModes overflowMode { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public bool richText { get; set; } = true;

        /// <summary>
        /// The body is empty in this stub, unlike TextMesh Pro, which regenerates the text mesh.
        /// </summary>
        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetText(string sourceText, bool syncTextInputBox = true) => m_text = sourceText ?? "";
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetText(string sourceText, float arg0) => Format(sourceText, arg0);
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetText(string sourceText, float arg0, float arg1) => Format(sourceText, arg0, arg1);
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetText(string sourceText, float arg0, float arg1, float arg2) => Format(sourceText, arg0, arg1, arg2);
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetText(string sourceText, float arg0, float arg1, float arg2, float arg3) => Format(sourceText, arg0, arg1, arg2, arg3);
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetText(string sourceText, float arg0, float arg1, float arg2, float arg3, float arg4) => Format(sourceText, arg0, arg1, arg2, arg3, arg4);
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetText(string sourceText, float arg0, float arg1, float arg2, float arg3, float arg4, float arg5) => Format(sourceText, arg0, arg1, arg2, arg3, arg4, arg5);
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetText(string sourceText, float arg0, float arg1, float arg2, float arg3, float arg4, float arg5, float arg6) => Format(sourceText, arg0, arg1, arg2, arg3, arg4, arg5, arg6);

        /// <summary>Numbers go into the {0}…{6} placeholders; the text setter is not used.</summary>
        private void Format(string sourceText, params float[] args)
        {
            // Only bare {n} placeholders are replaced: with args 2.5, "Score {0}" becomes "Score
            // 2.5". A "{0:2}" placeholder is left as it is, unlike TextMesh Pro, which reads the
            // number after the colon as a count of decimals.
            m_text = Regex.Replace(sourceText ?? "", @"\{(\d)}", m =>
            {
                int i = m.Groups[1].Value[0] - '0';
                return i < args.Length ? args[i].ToString(CultureInfo.InvariantCulture) : m.Value;
            });
        }
    }

    public class TextMeshProUGUI : TMP_Text
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void Awake() { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnable() { base.OnEnable(); }
    }

    /// <summary>World-space TMP text.</summary>
    public class TextMeshPro : TMP_Text
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void Awake() { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnable() { base.OnEnable(); }
    }

    public class TMP_InputField : MonoBehaviour
    {
        protected string m_Text = "";

        /// <summary>
        /// The setter only stores the string, unlike TextMesh Pro's input field, which also updates
        /// textComponent's text.
        /// </summary>
        public virtual string text { get => m_Text; [MethodImpl(MethodImplOptions.NoInlining)] set => m_Text = value ?? ""; }
        public TMP_Text textComponent { get; set; }
        public Graphic placeholder { get; set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void OnEnable() { }
    }

    public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate, ScrollRect, Page, Linked }

    public enum TextAlignmentOptions
    {
        TopLeft, Top, TopRight, TopJustified, TopFlush, TopGeoAligned,
        Left, Center, Right, Justified, Flush, CenterGeoAligned,
        BottomLeft, Bottom, BottomRight, BottomJustified, BottomFlush, BottomGeoAligned,
        BaselineLeft, Baseline, BaselineRight, BaselineJustified, BaselineFlush, BaselineGeoAligned,
        MidlineLeft, Midline, MidlineRight, MidlineJustified, MidlineFlush, MidlineGeoAligned,
        CaplineLeft, Capline, CaplineRight, CaplineJustified, CaplineFlush, CaplineGeoAligned,
        Converted,
    }
}
