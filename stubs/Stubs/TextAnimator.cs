// Stand-in for Text Animator (Febucci): the animator core, its TMP animator and the typewriter.
// No animation is played: the parsed text is written to the TMP component as it is.
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

namespace Febucci.UI.Core
{
    public abstract class TAnimCore : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ConvertText(string textToParse)
        {
            TMP_Text tmp = GetComponent<TMP_Text>();
            if (tmp != null) tmp.text = textToParse ?? "";
        }
    }

    public class TypewriterCore : MonoBehaviour
    {
        /// <summary>Hands the text to the animator on this object.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ShowText(string text) { GetComponent<TAnimCore>().ConvertText(text); }
    }
}

namespace Febucci.UI
{
    public class TextAnimator_TMP : Core.TAnimCore
    {
        public TMP_Text TMProComponent => GetComponent<TMP_Text>();
        public string text { get => TMProComponent.text; set => ConvertText(value); }
    }
}
