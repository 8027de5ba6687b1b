// Stand-in for TextMesh Pro: TMP_Text, TextMeshProUGUI, TMP_FontAsset and the text option enums.
using System;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    [Flags]
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32, Strikethrough = 64, Superscript = 128, Subscript = 256, Highlight = 512 }
    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260, TopJustified = 264, TopFlush = 272, TopGeoAligned = 288,
        Left = 513, Center = 514, Right = 516, Justified = 520, Flush = 528, CenterGeoAligned = 544,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028, BottomJustified = 1032, BottomFlush = 1040, BottomGeoAligned = 1056,
        BaselineLeft = 2049, Baseline = 2050, BaselineRight = 2052, BaselineJustified = 2056, BaselineFlush = 2064, BaselineGeoAligned = 2080,
        MidlineLeft = 4097, Midline = 4098, MidlineRight = 4100, MidlineJustified = 4104, MidlineFlush = 4112, MidlineGeoAligned = 4128,
        CaplineLeft = 8193, Capline = 8194, CaplineRight = 8196, CaplineJustified = 8200, CaplineFlush = 8208, CaplineGeoAligned = 8224, Converted = 65535
    }
    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1, Masking = 2, Truncate = 3, ScrollRect = 4, Page = 5, Linked = 6 }
    public enum TextWrappingModes { NoWrap = 0, Normal = 1, PreserveWhitespace = 2, PreserveWhitespaceNoWrap = 3 }

    public class TMP_Asset : ScriptableObject
    {
        public Material material;
    }

    public class TMP_FontAsset : TMP_Asset
    {
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        private string m_Text = "";
        private TMP_FontAsset m_Font;
        private Material m_SharedMaterial;
        private TextWrappingModes m_Wrapping = TextWrappingModes.Normal;

        public virtual string text { get => m_Text; set { m_Text = value ?? ""; havePropertiesChanged = true; } }
        public TMP_FontAsset font { get => m_Font; set { m_Font = value; if (value != null && m_SharedMaterial == null) m_SharedMaterial = value.material; } }
        public virtual Material fontSharedMaterial { get => m_SharedMaterial ?? m_Font?.material; set => m_SharedMaterial = value; }
        public FontStyles fontStyle { get; set; }
        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        public bool enableAutoSizing { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public TextOverflowModes overflowMode { get; set; } = TextOverflowModes.Overflow;
        public TextWrappingModes textWrappingMode { get => m_Wrapping; set => m_Wrapping = value; }
        public bool havePropertiesChanged { get; set; }
        /// <summary>
        /// Removes every angle-bracketed span, including ones TextMesh Pro would not treat as tags
        /// and would leave in the text.
        /// </summary>
        public string GetParsedText() => System.Text.RegularExpressions.Regex.Replace(m_Text, "<[^>]*>", "");
        /// <summary>
        /// This is an estimate, not a measurement from font glyphs as in TextMesh Pro: "Hello" at
        /// size 36 gives 5 × 36 × 0.5 = 90.
        /// </summary>
        public virtual float preferredWidth => GetParsedText().Length * fontSize * 0.5f;
        public virtual float preferredHeight => Math.Max(1, GetParsedText().Split('\n').Length) * fontSize * 1.2f;
    }

    public class TextMeshProUGUI : TMP_Text, ILayoutElement
    {
        public virtual void CalculateLayoutInputHorizontal() { }
        public virtual void CalculateLayoutInputVertical() { }
        public virtual float minWidth => 0f;
        public virtual float flexibleWidth => -1f;
        public virtual float minHeight => 0f;
        public virtual float flexibleHeight => -1f;
        public virtual int layoutPriority => 0;
    }
}
