// Stand-in for Unity's IMGUI content types: GUIContent, RectOffset and GUILayoutOption.
namespace UnityEngine
{
    public class GUIContent
    {
        public static readonly GUIContent none = new GUIContent("");

        string m_Text = "", m_Tooltip = "";
        public string text { get => m_Text; set => m_Text = value ?? ""; }
        public string tooltip { get => m_Tooltip; set => m_Tooltip = value ?? ""; }
        public Texture image { get; set; }

        public GUIContent() { }
        public GUIContent(string text) { this.text = text; }
        public GUIContent(string text, string tooltip) { this.text = text; this.tooltip = tooltip; }

        /// <summary>
        /// Each call builds a new GUIContent in this stub, unlike Unity, which refills and returns
        /// one shared static instance.
        /// </summary>
        internal static GUIContent Temp(string t) => new GUIContent(t);
        internal static GUIContent[] Temp(string[] texts)
        {
            var result = new GUIContent[texts == null ? 0 : texts.Length];
            for (int i = 0; i < result.Length; i++) result[i] = new GUIContent(texts[i]);
            return result;
        }

        public override string ToString() => text;
    }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
        internal void CopyFrom(RectOffset other)
        {
            if (other == null) { left = right = top = bottom = 0; return; }
            left = other.left; right = other.right; top = other.top; bottom = other.bottom;
        }
        public override string ToString() => "RectOffset (l:" + left + " r:" + right + " t:" + top + " b:" + bottom + ")";
    }

    public sealed class GUILayoutOption
    {
        internal enum Type { fixedWidth, fixedHeight, minWidth, maxWidth, minHeight, maxHeight, stretchWidth, stretchHeight }
        internal readonly Type type;
        internal readonly float value;
        internal GUILayoutOption(Type type, float value) { this.type = type; this.value = value; }
    }
}
