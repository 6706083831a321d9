// Stand-in for TextMesh Pro (TMPro): text components that keep their text and settings; nothing is rendered.
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum FontStyles { Normal, Bold }
    public enum TextWrappingModes { NoWrap, Normal }
    public enum TextOverflowModes { Overflow, Ellipsis }
    public enum TextAlignmentOptions { MidlineLeft, Center, Right }

    public sealed class TMP_FontAsset : ScriptableObject { }
    public static class TMP_Settings { public static TMP_FontAsset defaultFontAsset; }

    public class TMP_Text : MaskableGraphic
    {
        /// <summary>
        /// text is a plain field here. In TextMesh Pro it is a property whose setter marks the text
        /// for new layout and rendering, which never happens in this stub.
        /// </summary>
        public string text;
        public TMP_FontAsset font;
        public float fontSize;
        public FontStyles fontStyle;
        public bool richText = true;
        public TextWrappingModes textWrappingMode;
        public TextOverflowModes overflowMode;
        public TextAlignmentOptions alignment;
    }
    public sealed class TextMeshProUGUI : TMP_Text { }
}
