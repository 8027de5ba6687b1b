// Stand-in for Unity's IMGUI styles: GUIStyleState and GUIStyle (with simple text metrics).
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public sealed class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; } = Color.black;
        public Texture2D[] scaledBackgrounds { get; set; } = new Texture2D[0];

        public GUIStyleState() { }
        internal void CopyFrom(GUIStyleState other)
        {
            if (other == null) { background = null; textColor = Color.black; scaledBackgrounds = new Texture2D[0]; return; }
            background = other.background; textColor = other.textColor;
            scaledBackgrounds = other.scaledBackgrounds == null ? new Texture2D[0] : (Texture2D[])other.scaledBackgrounds.Clone();
        }
    }

    public sealed class GUIStyle
    {
        // Text metrics of the stand-in: each character is fontSize * 0.55 wide, each line fontSize * 1.25 tall.
        internal const float CharWidthFactor = 0.55f, LineHeightFactor = 1.25f, DefaultFontSize = 13f;

        static GUIStyle s_None;
        public static GUIStyle none => s_None ?? (s_None = new GUIStyle { name = "none" });

        readonly GUIStyleState m_Normal = new GUIStyleState(), m_Hover = new GUIStyleState(), m_Active = new GUIStyleState(), m_Focused = new GUIStyleState(),
            m_OnNormal = new GUIStyleState(), m_OnHover = new GUIStyleState(), m_OnActive = new GUIStyleState(), m_OnFocused = new GUIStyleState();
        readonly RectOffset m_Border = new RectOffset(), m_Margin = new RectOffset(), m_Padding = new RectOffset(), m_Overflow = new RectOffset();

        public string name { get; set; } = "";
        public GUIStyleState normal { get => m_Normal; set => m_Normal.CopyFrom(value); }
        public GUIStyleState hover { get => m_Hover; set => m_Hover.CopyFrom(value); }
        public GUIStyleState active { get => m_Active; set => m_Active.CopyFrom(value); }
        public GUIStyleState focused { get => m_Focused; set => m_Focused.CopyFrom(value); }
        public GUIStyleState onNormal { get => m_OnNormal; set => m_OnNormal.CopyFrom(value); }
        public GUIStyleState onHover { get => m_OnHover; set => m_OnHover.CopyFrom(value); }
        public GUIStyleState onActive { get => m_OnActive; set => m_OnActive.CopyFrom(value); }
        public GUIStyleState onFocused { get => m_OnFocused; set => m_OnFocused.CopyFrom(value); }
        public RectOffset border { get => m_Border; set => m_Border.CopyFrom(value); }
        public RectOffset margin { get => m_Margin; set => m_Margin.CopyFrom(value); }
        public RectOffset padding { get => m_Padding; set => m_Padding.CopyFrom(value); }
        public RectOffset overflow { get => m_Overflow; set => m_Overflow.CopyFrom(value); }
        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; } = true;
        public TextClipping clipping { get; set; }
        public ImagePosition imagePosition { get; set; }
        public Vector2 contentOffset { get; set; }
        public float fixedWidth { get; set; }
        public float fixedHeight { get; set; }
        public bool stretchWidth { get; set; } = true;
        public bool stretchHeight { get; set; }
        public float lineHeight => EffectiveFontSize * LineHeightFactor;

        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            // A null source gives a default style here, with no message. Unity instead logs an
            // error and copies its not-found style.
            if (other == null) return;
            name = other.name;
            normal = other.normal; hover = other.hover; active = other.active; focused = other.focused;
            onNormal = other.onNormal; onHover = other.onHover; onActive = other.onActive; onFocused = other.onFocused;
            border = other.border; margin = other.margin; padding = other.padding; overflow = other.overflow;
            font = other.font; fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment;
            wordWrap = other.wordWrap; richText = other.richText; clipping = other.clipping; imagePosition = other.imagePosition;
            contentOffset = other.contentOffset; fixedWidth = other.fixedWidth; fixedHeight = other.fixedHeight;
            stretchWidth = other.stretchWidth; stretchHeight = other.stretchHeight;
        }

        // Unity lets a style be named by a string: the style of that name in the current skin.
        public static implicit operator GUIStyle(string str) => GUI.skin.GetStyle(str);

        internal float EffectiveFontSize => fontSize > 0 ? fontSize : DefaultFontSize;
        float CharWidth => EffectiveFontSize * CharWidthFactor;

        internal string VisibleText(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            if (!richText || text.IndexOf('<') < 0) return text;
            var sb = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] == '<')
                {
                    int close = text.IndexOf('>', i + 1);
                    if (close > i && IsTag(text.Substring(i + 1, close - i - 1))) { i = close; continue; }
                }
                sb.Append(text[i]);
            }
            return sb.ToString();
        }

        static bool IsTag(string inner)
        {
            string t = inner.TrimStart('/').ToLowerInvariant();
            return t == "b" || t == "i" || t.StartsWith("size", StringComparison.Ordinal) || t.StartsWith("color", StringComparison.Ordinal)
                || t.StartsWith("material", StringComparison.Ordinal) || t.StartsWith("quad", StringComparison.Ordinal);
        }

        Vector2 ImageSize(GUIContent content)
        {
            if (content == null || content.image == null || imagePosition == ImagePosition.TextOnly) return Vector2.zero;
            return new Vector2(content.image.width, content.image.height);
        }

        Vector2 TextSize(string text)
        {
            string[] lines = text.Split('\n');
            int chars = 0;
            foreach (string line in lines) chars = Math.Max(chars, line.TrimEnd('\r').Length);
            return new Vector2(chars * CharWidth, lines.Length * lineHeight);
        }

        Vector2 Combine(Vector2 textSize, Vector2 imageSize, bool hasText)
        {
            if (imageSize == Vector2.zero) return textSize;
            if (!hasText || imagePosition == ImagePosition.ImageOnly) return imageSize;
            if (imagePosition == ImagePosition.ImageAbove) return new Vector2(Math.Max(textSize.x, imageSize.x), textSize.y + imageSize.y);
            return new Vector2(textSize.x + imageSize.x, Math.Max(textSize.y, imageSize.y));
        }

        /// <summary>
        /// The font and fontStyle properties never affect these sizes, because only the fixed
        /// per-character factors are used. Unity measures with the glyphs of the style's font.
        /// </summary>
        public Vector2 CalcSize(GUIContent content)
        {
            string text = VisibleText(content?.text);
            Vector2 size = Combine(TextSize(text), ImageSize(content), text.Length > 0);
            return new Vector2(size.x + padding.horizontal, size.y + padding.vertical);
        }

        public float CalcHeight(GUIContent content, float width)
        {
            if (!wordWrap) return CalcSize(content).y;
            string text = VisibleText(content?.text);
            Vector2 image = ImageSize(content);
            float textWidth = width - padding.horizontal;
            if (imagePosition == ImagePosition.ImageLeft && text.Length > 0) textWidth -= image.x;
            int lines = WrappedLineCount(text, textWidth);
            Vector2 size = Combine(new Vector2(0, lines * lineHeight), image, text.Length > 0);
            return size.y + padding.vertical;
        }

        public void CalcMinMaxWidth(GUIContent content, out float minWidth, out float maxWidth)
        {
            maxWidth = CalcSize(content).x;
            if (!wordWrap) { minWidth = maxWidth; return; }
            string text = VisibleText(content?.text);
            int longest = 0;
            foreach (string word in text.Split(new[] { ' ', '\n', '\t' }, StringSplitOptions.RemoveEmptyEntries)) longest = Math.Max(longest, word.TrimEnd('\r').Length);
            minWidth = Math.Min(maxWidth, longest * CharWidth + padding.horizontal + ImageSize(content).x);
        }

        // Greedy word wrap: how many lines the text takes in the given width.
        internal int WrappedLineCount(string text, float width)
        {
            if (string.IsNullOrEmpty(text)) return 1;
            int perLine = Math.Max(1, (int)Math.Floor((width + 0.001f) / CharWidth));
            int lines = 0;
            foreach (string raw in text.Split('\n'))
            {
                string paragraph = raw.TrimEnd('\r');
                int used = 0, count = 1;
                foreach (string word in paragraph.Split(' '))
                {
                    int length = word.Length;
                    if (used == 0) used = length;
                    else if (used + 1 + length <= perLine) used += 1 + length;
                    else { count++; used = length; }
                    while (used > perLine) { count++; used -= perLine; }
                }
                lines += count;
            }
            return lines;
        }

        /// <summary>
        /// Nothing is rendered here: the call only passes the rectangle, the content and the on
        /// flag to GuiHost.RecordDraw, and it ignores isHover, isActive and hasKeyboardFocus. Unity
        /// draws the background of the matching state and then the content.
        /// </summary>
        public void Draw(Rect position, GUIContent content, bool isHover, bool isActive, bool on, bool hasKeyboardFocus)
            => GuiHost.RecordDraw("Draw", position, content, on);

        public override string ToString() => "GUIStyle '" + name + "'";
    }
}
