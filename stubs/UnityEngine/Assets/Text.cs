// Stand-in for TextMesh Pro (not the real one): a text component holds its text and style and renders nothing.
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    [System.Flags]
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4 }
    public enum TextAlignmentOptions { Left = 4097, Center = 4098, Right = 4100 }
    public enum TextWrappingModes { NoWrap, Normal, PreserveWhitespace, PreserveWhitespaceNoWrap }
    public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate }

    public class TMP_FontAsset : Object { }

    public class TMP_Text : MaskableGraphic
    {
        public string text { get; set; }
        public TMP_FontAsset font { get; set; }
        public Material fontSharedMaterial { get; set; }
        public float fontSize { get; set; } = 36f;
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.Left;
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode { get; set; }
        /// <summary>
        /// enableAutoSizing only stores the flag in this stub and fontSize never changes, while
        /// TextMesh Pro resizes the text between its minimum and maximum sizes.
        /// </summary>
        public bool enableAutoSizing { get; set; }
        public bool richText { get; set; } = true;
    }

    public class TextMeshProUGUI : TMP_Text { }
}
