// Stand-in for TextMesh Pro: TMP_Text, TextMeshProUGUI, TextMeshPro, TMP_FontAsset and the text option enums.
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    [Flags]
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32, Strikethrough = 64, Superscript = 128, Subscript = 256, Highlight = 512 }
    public enum FontWeight { Thin = 100, ExtraLight = 200, Light = 300, Regular = 400, Medium = 500, SemiBold = 600, Bold = 700, Heavy = 800, Black = 900 }
    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260, TopJustified = 264, TopFlush = 272, TopGeoAligned = 288,
        Left = 513, Center = 514, Right = 516, Justified = 520, Flush = 528, CenterGeoAligned = 544,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028, BottomJustified = 1032, BottomFlush = 1040, BottomGeoAligned = 1056,
        BaselineLeft = 2049, Baseline = 2050, BaselineRight = 2052, BaselineJustified = 2056, BaselineFlush = 2064, BaselineGeoAligned = 2080,
        MidlineLeft = 4097, Midline = 4098, MidlineRight = 4100, MidlineJustified = 4104, MidlineFlush = 4112, MidlineGeoAligned = 4128,
        CaplineLeft = 8193, Capline = 8194, CaplineRight = 8196, CaplineJustified = 8200, CaplineFlush = 8208, CaplineGeoAligned = 8224, Converted = 65535
    }
    public enum HorizontalAlignmentOptions { Left = 1, Center = 2, Right = 4, Justified = 8, Flush = 16, Geometry = 32 }
    public enum VerticalAlignmentOptions { Top = 256, Middle = 512, Bottom = 1024, Baseline = 2048, Geometry = 4096, Capline = 8192 }
    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1, Masking = 2, Truncate = 3, ScrollRect = 4, Page = 5, Linked = 6 }
    public enum TextWrappingModes { NoWrap = 0, Normal = 1, PreserveWhitespace = 2, PreserveWhitespaceNoWrap = 3 }
    public enum TextureMappingOptions { Character = 0, Line = 1, Paragraph = 2, MatchAspect = 3 }

    public class TMP_Asset : ScriptableObject
    {
        public int hashCode;
        public Material material;
    }

    public class TMP_FontAsset : TMP_Asset
    {
        public Font sourceFontFile { get; set; }
        public FaceInfo faceInfo { get; set; } = new FaceInfo { pointSize = 90, lineHeight = 110 };
        public System.Collections.Generic.List<TMP_FontAsset> fallbackFontAssetTable { get; set; } = new System.Collections.Generic.List<TMP_FontAsset>();
        public static TMP_FontAsset CreateFontAsset(Font font)
        {
            if (font == null) return null;
            var asset = CreateInstance<TMP_FontAsset>();
            asset.name = font.name + " SDF"; asset.sourceFontFile = font; asset.material = new Material(Shader.Find("TextMeshPro/Distance Field"));
            return asset;
        }
        public bool HasCharacter(char character) => !char.IsControl(character);
        public bool HasCharacters(string text) { foreach (char c in text ?? "") if (!HasCharacter(c)) return false; return true; }
    }
    public struct FaceInfo
    {
        public float pointSize { get; set; }
        public float lineHeight { get; set; }
        public string familyName { get; set; }
    }

    public class TMP_Settings : ScriptableObject
    {
        public static TMP_FontAsset defaultFontAsset { get; set; }
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        private string m_Text = "";
        private TMP_FontAsset m_Font;
        private Material m_SharedMaterial;
        private TextWrappingModes m_Wrapping = TextWrappingModes.Normal;

        public virtual string text { get => m_Text; set { m_Text = value ?? ""; havePropertiesChanged = true; } }
        public void SetText(string sourceText) => text = sourceText;
        public void SetText(string sourceText, bool syncTextInputBox) => text = sourceText;
        public void SetText(string format, float arg0) => text = FormatTmp(format, arg0);
        public void SetText(string format, float arg0, float arg1) => text = FormatTmp(format, arg0, arg1);
        public void SetText(string format, float arg0, float arg1, float arg2) => text = FormatTmp(format, arg0, arg1, arg2);
        private static string FormatTmp(string format, params float[] args)
        {
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < format.Length; i++)
            {
                if (format[i] == '{')
                {
                    int close = format.IndexOf('}', i);
                    if (close > i)
                    {
                        string spec = format.Substring(i + 1, close - i - 1);
                        string[] parts = spec.Split(':');
                        if (int.TryParse(parts[0], out int idx) && idx < args.Length)
                        {
                            string fmt = "0.##";
                            if (parts.Length > 1)
                            {
                                string p1 = parts[1];
                                int decimals = int.TryParse(p1, out int n) ? n : p1.Contains('.') ? p1.Length - p1.IndexOf('.') - 1 : 0;
                                fmt = "F" + decimals;
                            }
                            sb.Append(args[idx].ToString(fmt, System.Globalization.CultureInfo.InvariantCulture));
                            i = close; continue;
                        }
                    }
                }
                sb.Append(format[i]);
            }
            return sb.ToString();
        }
        public TMP_FontAsset font { get => m_Font; set { m_Font = value; if (value != null && m_SharedMaterial == null) m_SharedMaterial = value.material; } }
        public virtual Material fontSharedMaterial { get => m_SharedMaterial ?? m_Font?.material; set => m_SharedMaterial = value; }
        public virtual Material fontMaterial { get => fontSharedMaterial; set => fontSharedMaterial = value; }
        public virtual Material[] fontSharedMaterials { get => new[] { fontSharedMaterial }; set { if (value != null && value.Length > 0) fontSharedMaterial = value[0]; } }
        public FontStyles fontStyle { get; set; }
        public FontWeight fontWeight { get; set; } = FontWeight.Regular;
        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        public bool enableAutoSizing { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public HorizontalAlignmentOptions horizontalAlignment { get => (HorizontalAlignmentOptions)((int)alignment & 0xFF); set => alignment = (TextAlignmentOptions)(((int)alignment & 0xFF00) | (int)value); }
        public VerticalAlignmentOptions verticalAlignment { get => (VerticalAlignmentOptions)((int)alignment & 0xFF00); set => alignment = (TextAlignmentOptions)(((int)alignment & 0xFF) | (int)value); }
        public TextOverflowModes overflowMode { get; set; } = TextOverflowModes.Overflow;
        public TextWrappingModes textWrappingMode { get => m_Wrapping; set => m_Wrapping = value; }
        [Obsolete("enableWordWrapping is obsolete; use textWrappingMode")]
        public bool enableWordWrapping { get => m_Wrapping == TextWrappingModes.Normal || m_Wrapping == TextWrappingModes.PreserveWhitespace; set => m_Wrapping = value ? TextWrappingModes.Normal : TextWrappingModes.NoWrap; }
        public bool richText { get; set; } = true;
        public bool isRightToLeftText { get; set; }
        public bool enableKerning { get; set; } = true;
        public bool extraPadding { get; set; }
        public bool parseCtrlCharacters { get; set; } = true;
        public bool isOverlay { get; set; }
        public float characterSpacing { get; set; }
        public float wordSpacing { get; set; }
        public float lineSpacing { get; set; }
        public float paragraphSpacing { get; set; }
        public float alpha { get => color.a; set { var c = color; c.a = value; color = c; } }
        public Color32 faceColor { get; set; } = new Color32(255, 255, 255, 255);
        public Color outlineColor { get; set; } = Color.black;
        public float outlineWidth { get; set; }
        public Vector4 margin { get; set; }
        public int maxVisibleCharacters { get; set; } = 99999;
        public int maxVisibleWords { get; set; } = 99999;
        public int maxVisibleLines { get; set; } = 99999;
        public int firstVisibleCharacter { get; set; }
        public int pageToDisplay { get; set; } = 1;
        public bool havePropertiesChanged { get; set; }
        public bool autoSizeTextContainer { get; set; }
        public TMP_Text linkedTextComponent { get; set; }
        public TextureMappingOptions horizontalMapping { get; set; }
        public TextureMappingOptions verticalMapping { get; set; }
        public string GetParsedText() => System.Text.RegularExpressions.Regex.Replace(m_Text, "<[^>]*>", "");
        public bool isTextOverflowing => preferredWidth > (rectTransform != null ? rectTransform.rect.width : float.MaxValue);
        public virtual float preferredWidth => GetParsedText().Length * fontSize * 0.5f;
        public virtual float preferredHeight => Math.Max(1, GetParsedText().Split('\n').Length) * fontSize * 1.2f;
        public float renderedWidth => preferredWidth;
        public float renderedHeight => preferredHeight;
        public Vector2 GetPreferredValues() => new Vector2(preferredWidth, preferredHeight);
        public Vector2 GetPreferredValues(string text) { string old = m_Text; m_Text = text ?? ""; var r = GetPreferredValues(); m_Text = old; return r; }
        public Vector2 GetPreferredValues(float width, float height) => GetPreferredValues();
        public Vector2 GetRenderedValues() => GetPreferredValues();
        public Vector2 GetRenderedValues(bool onlyVisibleCharacters) => GetPreferredValues();
        public virtual void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false) { havePropertiesChanged = false; }
        public virtual void UpdateMeshPadding() { }
        public void ClearMesh() { }
        public TMP_TextInfo textInfo => new TMP_TextInfo { characterCount = GetParsedText().Length, lineCount = Math.Max(1, GetParsedText().Split('\n').Length) };
    }

    public class TMP_TextInfo
    {
        public int characterCount;
        public int spriteCount;
        public int spaceCount;
        public int wordCount;
        public int linkCount;
        public int lineCount;
        public int pageCount = 1;
        public int materialCount = 1;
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

    public class TextMeshPro : TMP_Text
    {
        public int sortingLayerID { get; set; }
        public int sortingOrder { get; set; }
        public Renderer renderer => GetComponent<Renderer>();
    }

    public class TMP_InputField : Selectable
    {
        public enum ContentType { Standard = 0, Autocorrected = 1, IntegerNumber = 2, DecimalNumber = 3, Alphanumeric = 4, Name = 5, EmailAddress = 6, Password = 7, Pin = 8, Custom = 9 }
        [Serializable] public class SubmitEvent : UnityEvent<string> { }
        [Serializable] public class OnChangeEvent : UnityEvent<string> { }
        [Serializable] public class SelectionEvent : UnityEvent<string> { }
        private string m_Text = "";
        public string text { get => m_Text; set { string v = value ?? ""; if (characterLimit > 0 && v.Length > characterLimit) v = v.Substring(0, characterLimit); if (v == m_Text) return; m_Text = v; if (textComponent) textComponent.text = v; onValueChanged.Invoke(v); } }
        public void SetTextWithoutNotify(string input) { m_Text = input ?? ""; if (textComponent) textComponent.text = m_Text; }
        public int characterLimit { get; set; }
        public ContentType contentType { get; set; }
        public TMP_Text textComponent { get; set; }
        public Graphic placeholder { get; set; }
        public bool isFocused { get; private set; }
        public bool readOnly { get; set; }
        public bool richText { get; set; } = true;
        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
        public SubmitEvent onSubmit { get; set; } = new SubmitEvent();
        public SelectionEvent onSelect { get; set; } = new SelectionEvent();
        public SelectionEvent onDeselect { get; set; } = new SelectionEvent();
        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public void ActivateInputField() => isFocused = true;
        public void DeactivateInputField(bool clearSelection = false) { if (isFocused) { isFocused = false; onEndEdit.Invoke(m_Text); } }
        public override void OnSelect(UnityEngine.EventSystems.BaseEventData eventData) { base.OnSelect(eventData); isFocused = true; onSelect.Invoke(m_Text); }
        public override void OnDeselect(UnityEngine.EventSystems.BaseEventData eventData) { DeactivateInputField(); onDeselect.Invoke(m_Text); base.OnDeselect(eventData); }
    }
}
