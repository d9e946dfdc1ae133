// Stand-in for Unity UI (UnityEngine.UI): graphics, legacy Text, Image, RawImage, InputField and
// ContentSizeFitter. No renderer: dirtying calls do nothing. Members the plug-in patches are NoInlining.
using System.Runtime.CompilerServices;

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public virtual void SetAllDirty() { }
    }

    public class MaskableGraphic : Graphic
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void OnEnable() { }
    }

    public class Text : MaskableGraphic
    {
        protected string m_Text = "";

        /// <summary>
        /// The setter only stores the string, unlike Unity, where setting the text also marks the
        /// graphic for a rebuild.
        /// </summary>
        public virtual string text { get => m_Text; [MethodImpl(MethodImplOptions.NoInlining)] set => m_Text = value ?? ""; }
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public TextAnchor alignment { get; set; }
        public bool supportRichText { get; set; } = true;
        public bool resizeTextForBestFit { get; set; }
        public int resizeTextMinSize { get; set; } = 10;
        public int resizeTextMaxSize { get; set; } = 40;
        public HorizontalWrapMode horizontalOverflow { get; set; }
        public VerticalWrapMode verticalOverflow { get; set; }
        public TextGenerator cachedTextGenerator { get; } = new TextGenerator();

        public void FontTextureChanged() { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnable() { base.OnEnable(); }
    }

    public class Image : MaskableGraphic
    {
        public Sprite sprite { get; [MethodImpl(MethodImplOptions.NoInlining)] set; }
    }

    public class RawImage : MaskableGraphic
    {
        public Texture texture { get; [MethodImpl(MethodImplOptions.NoInlining)] set; }
    }

    public class InputField : MonoBehaviour
    {
        protected string m_Text = "";

        /// <summary>
        /// The setter only stores the string, unlike Unity's InputField, which also shows the new
        /// text in textComponent.
        /// </summary>
        public virtual string text { get => m_Text; [MethodImpl(MethodImplOptions.NoInlining)] set => m_Text = value ?? ""; }
        public Text textComponent { get; set; }
        public Graphic placeholder { get; set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void OnEnable() { }
    }

    public class ContentSizeFitter : MonoBehaviour
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }
        public FitMode horizontalFit { get; set; }
    }
}
