/*
 * Stand-in for TextMeshPro: the text component keeps its text and styling in fields; nothing is laid out or drawn.
 */
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions { Right }
    public enum TextWrappingModes { NoWrap }
    public enum TextOverflowModes { Overflow }

    public sealed class TMP_FontAsset : Object
    {
        public Material material { get; set; }
    }

    public class TMP_Text : Graphic
    {
        public string text { get; set; }
        public TMP_FontAsset font { get; set; }
        public Material fontSharedMaterial { get; set; }
        public float fontSize { get; set; }
        public TextAlignmentOptions alignment { get; set; }
        public TextWrappingModes textWrappingMode { get; set; }
        public TextOverflowModes overflowMode { get; set; }
        public float outlineWidth { get; set; }
        public Color32 outlineColor { get; set; }
    }

    public sealed class TextMeshProUGUI : TMP_Text { }
}
