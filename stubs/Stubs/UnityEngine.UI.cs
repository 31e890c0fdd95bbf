// Stand-in for Unity's UI and TextMeshPro (UnityEngine.UI, UnityEngine.Events, TMPro): components that hold what they are given.
using UnityEngine;

namespace UnityEngine.Events
{
    public class UnityEvent<T0>
    {
        private Action<T0> _calls;
        public void AddListener(Action<T0> call) => _calls += call;
        public void Invoke(T0 arg) => _calls?.Invoke(arg);
    }
}

namespace UnityEngine.UI
{
    public class Image : MonoBehaviour
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public enum FillMethod { Horizontal, Vertical, Radial90, Radial180, Radial360 }
        public Color color { get; set; } = Color.white;
        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public FillMethod fillMethod { get; set; }
        public float fillAmount { get; set; } = 1f;
    }

    public class CanvasScaler : MonoBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; }
        public float m_MatchWidthOrHeight;
    }
}

namespace TMPro
{
    [Flags]
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32, Strikethrough = 64 }
    public enum TextAlignmentOptions { TopLeft, Top, TopRight, Left, Center, Right, MidlineLeft, Midline, MidlineRight, BottomLeft, Bottom, BottomRight }
    public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate }

    /// <summary>
    /// Holds nothing in this stub, whereas a TextMeshPro font asset carries the font's glyph data
    /// and atlas textures.
    /// </summary>
    public class TMP_FontAsset : UnityEngine.Object { }

    public class TMP_Text : MonoBehaviour
    {
        public string text { get; set; } = "";
        public void SetText(string sourceText) => text = sourceText;
        public Color color { get; set; } = Color.white;
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; }
        public float fontSize { get; set; } = 36;
        public float fontSizeMax { get; set; } = 72;
        public bool enableAutoSizing { get; set; }
        public TextOverflowModes overflowMode { get; set; }
        public TMP_FontAsset font { get; set; }
        public Material fontSharedMaterial { get; set; }
        public float m_maxFontSize;
        public float m_minFontSize;
        /// <summary>Text lives on a RectTransform, which it gets when it has none.</summary>
        public RectTransform rectTransform => transform as RectTransform ?? gameObject.AddComponent<RectTransform>();
    }

    public class TextMeshPro : TMP_Text { }
    public class TextMeshProUGUI : TMP_Text { }
}
