// Stand-in for Unity's automatic IMGUI layout: GUILayout, GUILayoutUtility and a small deterministic layout engine
// (the Layout pass records entries and groups; after it, sizes are computed; later passes read the rects back).
using System;
using System.Collections.Generic;
using UnityEngine.StandIn;

namespace UnityEngine
{
    internal class LayoutEntry
    {
        internal float minW, maxW, minH, maxH;
        internal bool stretchW, stretchH;
        internal bool capW, capH;
        internal float capWValue, capHValue;
        internal int mL, mR, mT, mB;
        internal Rect rect = new Rect(0, 0, 1, 1);
        internal GUIStyle style;
        internal GUIContent content;
        internal bool wrap;
        internal GUILayoutOption[] options;

        internal LayoutEntry(GUIStyle style, GUILayoutOption[] options)
        {
            this.style = style ?? GUIStyle.none;
            this.options = options;
            RectOffset m = this.style.margin;
            mL = m.left; mR = m.right; mT = m.top; mB = m.bottom;
        }

        internal static LayoutEntry ForContent(GUIContent content, GUIStyle style, GUILayoutOption[] options)
        {
            var e = new LayoutEntry(style, options) { content = content ?? GUIContent.none };
            style = e.style;
            Vector2 size = style.CalcSize(e.content);
            e.wrap = style.wordWrap && style.fixedHeight == 0;
            if (e.wrap) { style.CalcMinMaxWidth(e.content, out e.minW, out e.maxW); }
            else e.minW = e.maxW = size.x;
            e.minH = e.maxH = size.y;
            e.stretchW = style.stretchWidth; e.stretchH = style.stretchHeight;
            e.ApplyStyleFixedWidth(); e.ApplyStyleFixedHeight();
            e.ApplyWidthOptions(); e.ApplyHeightOptions();
            return e;
        }

        internal static LayoutEntry ForSize(float minWidth, float maxWidth, float minHeight, float maxHeight, GUIStyle style, GUILayoutOption[] options)
        {
            var e = new LayoutEntry(style, options) { minW = minWidth, maxW = Math.Max(minWidth, maxWidth), minH = minHeight, maxH = Math.Max(minHeight, maxHeight) };
            e.stretchW = e.style.stretchWidth; e.stretchH = e.style.stretchHeight;
            e.ApplyStyleFixedWidth(); e.ApplyStyleFixedHeight();
            e.ApplyWidthOptions(); e.ApplyHeightOptions();
            return e;
        }

        internal void ApplyStyleFixedWidth() { if (style.fixedWidth > 0) { minW = maxW = style.fixedWidth; stretchW = false; } }
        internal void ApplyStyleFixedHeight() { if (style.fixedHeight > 0) { minH = maxH = style.fixedHeight; stretchH = false; } }

        internal void ApplyWidthOptions()
        {
            if (options == null) return;
            foreach (GUILayoutOption o in options)
            {
                if (o == null) continue;
                switch (o.type)
                {
                    case GUILayoutOption.Type.fixedWidth: minW = maxW = o.value; stretchW = false; break;
                    case GUILayoutOption.Type.minWidth: minW = o.value; if (maxW < minW) maxW = minW; break;
                    case GUILayoutOption.Type.maxWidth: capW = true; capWValue = o.value; maxW = Math.Min(maxW, o.value); minW = Math.Min(minW, o.value); break;
                    case GUILayoutOption.Type.stretchWidth: stretchW = o.value != 0; break;
                }
            }
        }

        internal void ApplyHeightOptions()
        {
            if (options == null) return;
            foreach (GUILayoutOption o in options)
            {
                if (o == null) continue;
                switch (o.type)
                {
                    case GUILayoutOption.Type.fixedHeight: minH = maxH = o.value; stretchH = false; break;
                    case GUILayoutOption.Type.minHeight: minH = o.value; if (maxH < minH) maxH = minH; break;
                    case GUILayoutOption.Type.maxHeight: capH = true; capHValue = o.value; maxH = Math.Min(maxH, o.value); minH = Math.Min(minH, o.value); break;
                    case GUILayoutOption.Type.stretchHeight: stretchH = o.value != 0; break;
                }
            }
        }

        internal virtual void CalcWidth() { }
        internal virtual void SetHorizontal(float x, float width) { rect.x = x; rect.width = width; }
        internal virtual void CalcHeight()
        {
            if (!wrap) return;
            minH = maxH = style.CalcHeight(content, rect.width);
            stretchH = style.stretchHeight;
            ApplyHeightOptions();
        }
        internal virtual void SetVertical(float y, float height) { rect.y = y; rect.height = height; }

        // The size a child gets along the cross axis of its group.
        internal static float CrossSize(float avail, float min, float max, bool stretch, bool cap, float capValue)
        {
            float s = stretch ? Math.Max(avail, min) : Math.Max(min, Math.Min(avail, max));
            if (cap) s = Math.Min(s, Math.Max(capValue, 0));
            return s;
        }
    }

    internal class LayoutGroup : LayoutEntry
    {
        internal readonly bool vertical;
        internal readonly List<LayoutEntry> entries = new List<LayoutEntry>();
        internal int cursor;
        internal int pL, pR, pT, pB;
        internal bool absolute;       // areas and windows: a fixed rect, laid out on its own
        internal float areaW, areaH;

        internal LayoutGroup(bool vertical, GUIStyle style, GUILayoutOption[] options) : base(style, options)
        {
            this.vertical = vertical;
            RectOffset p = this.style.padding;
            pL = p.left; pR = p.right; pT = p.top; pB = p.bottom;
        }

        internal static bool IsAbsolute(LayoutEntry e) => e is LayoutGroup g && g.absolute;

        List<LayoutEntry> Flow()
        {
            var list = new List<LayoutEntry>(entries.Count);
            foreach (LayoutEntry e in entries) if (!IsAbsolute(e)) list.Add(e);
            return list;
        }

        internal void LayoutAsRoot(float width, float height)
        {
            CalcWidth(); SetHorizontal(0, width); CalcHeight(); SetVertical(0, height);
        }

        protected void NaturalWidth(out float min, out float max)
        {
            List<LayoutEntry> flow = Flow();
            foreach (LayoutEntry e in flow) e.CalcWidth();
            min = 0; max = 0;
            if (vertical)
                foreach (LayoutEntry e in flow) { min = Math.Max(min, e.minW + e.mL + e.mR); max = Math.Max(max, e.maxW + e.mL + e.mR); }
            else
            {
                float prev = 0;
                for (int i = 0; i < flow.Count; i++)
                {
                    LayoutEntry e = flow[i];
                    float gap = i == 0 ? e.mL : Math.Max(prev, e.mL);
                    min += gap + e.minW; max += gap + e.maxW; prev = e.mR;
                }
                min += prev; max += prev;
            }
            min += pL + pR; max += pL + pR;
        }

        protected void NaturalHeight(out float min, out float max, out bool anyStretch)
        {
            List<LayoutEntry> flow = Flow();
            foreach (LayoutEntry e in flow) e.CalcHeight();
            min = 0; max = 0; anyStretch = false;
            if (!vertical)
                foreach (LayoutEntry e in flow) { min = Math.Max(min, e.minH + e.mT + e.mB); max = Math.Max(max, e.maxH + e.mT + e.mB); anyStretch |= e.stretchH; }
            else
            {
                float prev = 0;
                for (int i = 0; i < flow.Count; i++)
                {
                    LayoutEntry e = flow[i];
                    float gap = i == 0 ? e.mT : Math.Max(prev, e.mT);
                    min += gap + e.minH; max += gap + e.maxH; prev = e.mB; anyStretch |= e.stretchH;
                }
                min += prev; max += prev;
            }
            min += pT + pB; max += pT + pB;
        }

        internal override void CalcWidth()
        {
            NaturalWidth(out minW, out maxW);
            stretchW = style.stretchWidth;
            capW = false;
            ApplyStyleFixedWidth();
            ApplyWidthOptions();
        }

        internal override void SetHorizontal(float x, float width)
        {
            rect.x = x; rect.width = width;
            LayoutChildrenH(x + pL, width - pL - pR);
        }

        protected void LayoutChildrenH(float x0, float avail)
        {
            List<LayoutEntry> flow = Flow();
            if (vertical)
                foreach (LayoutEntry e in flow)
                    e.SetHorizontal(x0 + e.mL, CrossSize(avail - e.mL - e.mR, e.minW, e.maxW, e.stretchW, e.capW, e.capWValue));
            else
                PlaceAlong(flow, x0, avail, true);
            foreach (LayoutEntry e in entries)
                if (e is LayoutGroup g && g.absolute) g.LayoutAsRoot(g.areaW, g.areaH);
        }

        internal override void CalcHeight()
        {
            NaturalHeight(out minH, out maxH, out bool anyStretch);
            stretchH = style.stretchHeight || anyStretch;
            capH = false;
            ApplyStyleFixedHeight();
            ApplyHeightOptions();
        }

        internal override void SetVertical(float y, float height)
        {
            rect.y = y; rect.height = height;
            LayoutChildrenV(y + pT, height - pT - pB);
        }

        protected void LayoutChildrenV(float y0, float avail)
        {
            List<LayoutEntry> flow = Flow();
            if (!vertical)
                foreach (LayoutEntry e in flow)
                    e.SetVertical(y0 + e.mT, CrossSize(avail - e.mT - e.mB, e.minH, e.maxH, e.stretchH, e.capH, e.capHValue));
            else
                PlaceAlong(flow, y0, avail, false);
        }

        // Main-axis placement: minimum sizes, then grow toward maximum sizes, then share what is left among stretchers.
        static void PlaceAlong(List<LayoutEntry> flow, float start, float avail, bool horizontal)
        {
            int n = flow.Count;
            if (n == 0) return;
            float gaps = 0, prev = 0;
            for (int i = 0; i < n; i++)
            {
                LayoutEntry e = flow[i];
                float before = horizontal ? e.mL : e.mT;
                gaps += i == 0 ? before : Math.Max(prev, before);
                prev = horizontal ? e.mR : e.mB;
            }
            gaps += prev;
            float room = avail - gaps;
            var size = new float[n];
            float sumMin = 0, range = 0;
            for (int i = 0; i < n; i++)
            {
                LayoutEntry e = flow[i];
                float min = horizontal ? e.minW : e.minH, max = horizontal ? e.maxW : e.maxH;
                size[i] = min; sumMin += min; range += Math.Max(0, max - min);
            }
            float extra = room - sumMin;
            if (extra > 0 && range > 0)
            {
                float t = Math.Min(1f, extra / range);
                for (int i = 0; i < n; i++)
                {
                    LayoutEntry e = flow[i];
                    float min = horizontal ? e.minW : e.minH, max = horizontal ? e.maxW : e.maxH;
                    size[i] += t * Math.Max(0, max - min);
                }
                extra -= t * range;
            }
            var open = new bool[n];
            int count = 0;
            for (int i = 0; i < n; i++) { open[i] = horizontal ? flow[i].stretchW : flow[i].stretchH; if (open[i]) count++; }
            for (int round = 0; round < 8 && extra > 0.01f && count > 0; round++)
            {
                float share = extra / count;
                extra = 0; int next = 0;
                for (int i = 0; i < n; i++)
                {
                    if (!open[i]) continue;
                    LayoutEntry e = flow[i];
                    bool cap = horizontal ? e.capW : e.capH;
                    float limit = cap ? (horizontal ? e.capWValue : e.capHValue) - size[i] : float.MaxValue;
                    float add = Math.Max(0, Math.Min(share, limit));
                    size[i] += add; extra += share - add;
                    if (limit > add + 0.001f) next++; else open[i] = false;
                }
                count = next;
            }
            float pos = start; prev = 0;
            for (int i = 0; i < n; i++)
            {
                LayoutEntry e = flow[i];
                float before = horizontal ? e.mL : e.mT;
                pos += i == 0 ? before : Math.Max(prev, before);
                if (horizontal) e.SetHorizontal(pos, size[i]); else e.SetVertical(pos, size[i]);
                pos += size[i];
                prev = horizontal ? e.mR : e.mB;
            }
        }
    }

    // GUILayout.BeginScrollView: a stretchy view whose children are laid out in their own content space from (0,0).
    internal sealed class ScrollGroup : LayoutGroup
    {
        internal readonly bool alwaysH, alwaysV;
        internal readonly GUIStyle hStyle, vStyle;
        readonly float vBar, hBar;
        bool needV;
        float contentMinW, contentPrefH;
        internal float contentW, contentH;

        internal ScrollGroup(bool alwaysH, bool alwaysV, GUIStyle hStyle, GUIStyle vStyle, GUIStyle background, GUILayoutOption[] options)
            : base(true, background, options)
        {
            this.alwaysH = alwaysH; this.alwaysV = alwaysV; this.hStyle = hStyle; this.vStyle = vStyle;
            vBar = GUI.ScrollbarWidth(vStyle, true); hBar = GUI.ScrollbarWidth(hStyle, false);
        }

        internal override void CalcWidth()
        {
            NaturalWidth(out float min, out float max);
            contentMinW = min;
            minW = alwaysV ? vBar : 0; maxW = max + (alwaysV ? vBar : 0);
            stretchW = true; capW = false;
            ApplyWidthOptions();
        }

        internal override void SetHorizontal(float x, float width)
        {
            rect.x = x; rect.width = width;
            needV = alwaysV;
            LayoutContentH();
        }

        void LayoutContentH()
        {
            contentW = Math.Max(rect.width - (needV ? vBar : 0), contentMinW);
            LayoutChildrenH(pL, contentW - pL - pR);
        }

        internal override void CalcHeight()
        {
            NaturalHeight(out float min, out float max, out _);
            contentPrefH = max;
            minH = alwaysH ? hBar : 0; maxH = contentPrefH + (alwaysH ? hBar : 0);
            stretchH = true; capH = false;
            ApplyHeightOptions();
        }

        internal override void SetVertical(float y, float height)
        {
            rect.y = y; rect.height = height;
            if (!needV && contentPrefH > height + 0.5f)
            {
                needV = true;
                LayoutContentH();
                NaturalHeight(out _, out contentPrefH, out _);
            }
            contentH = contentPrefH;
            LayoutChildrenV(pT, contentPrefH - pT - pB);
        }
    }

    public class GUILayoutUtility
    {
        static readonly Rect DummyRect = new Rect(0, 0, 1, 1);
        static readonly Dictionary<int, LayoutGroup> s_Roots = new Dictionary<int, LayoutGroup>();
        static readonly List<LayoutGroup> s_Stack = new List<LayoutGroup>();
        static LayoutGroup s_Current;
        static bool s_Layout;
        static Rect s_LastRect = DummyRect;

        internal static void ResetAll() { s_Roots.Clear(); s_Stack.Clear(); s_Current = null; s_Layout = false; s_LastRect = DummyRect; }

        internal static void BeginBehaviour(int index, bool layout)
        {
            s_Layout = layout; s_Stack.Clear(); s_LastRect = DummyRect;
            LayoutGroup root;
            if (layout || !s_Roots.TryGetValue(index, out root))
            {
                root = new LayoutGroup(true, GUIStyle.none, null);
                s_Roots[index] = root;
                if (!layout) root.LayoutAsRoot(Screen.width, Screen.height);
            }
            root.cursor = 0;
            s_Current = root;
        }

        internal static void EndBehaviour(int index, bool layout)
        {
            if (layout && s_Roots.TryGetValue(index, out LayoutGroup root)) root.LayoutAsRoot(Screen.width, Screen.height);
            s_Stack.Clear(); s_Current = null; s_Layout = false;
        }

        // Outside an OnGUI pass layout calls still work, against a throwaway root.
        static LayoutGroup Current
        {
            get
            {
                if (s_Current == null) { s_Current = new LayoutGroup(true, GUIStyle.none, null); s_Current.LayoutAsRoot(Screen.width, Screen.height); }
                return s_Current;
            }
        }

        internal static bool IsVertical => Current.vertical;

        static LayoutEntry Next()
        {
            LayoutGroup g = Current;
            // When a group is asked for more entries than the Layout pass recorded, this stub
            // makes up a rect instead of throwing, unlike Unity, which throws an ArgumentException
            // for that case.
            if (g.cursor < g.entries.Count) return g.entries[g.cursor++];
            // More entries than the Layout pass saw (the GUI changed mid-frame): a plausible rect below the group.
            int extra = g.cursor++ - g.entries.Count;
            var e = new LayoutEntry(GUIStyle.none, null);
            e.rect = new Rect(g.rect.x, g.rect.y + g.rect.height + extra * 20f, Math.Max(1f, g.rect.width), 20f);
            return e;
        }

        internal static Rect DoGetRect(Func<LayoutEntry> make)
        {
            if (s_Layout) { Current.entries.Add(make()); s_LastRect = DummyRect; return DummyRect; }
            s_LastRect = Next().rect;
            return s_LastRect;
        }

        internal static LayoutGroup BeginGroup(Func<LayoutGroup> make)
        {
            LayoutGroup g;
            if (s_Layout) { g = make(); Current.entries.Add(g); }
            else
            {
                LayoutEntry e = Next();
                g = e as LayoutGroup;
                LayoutGroup wanted = null;
                // A type mismatch here makes a fresh group at the entry's rect in this stub,
                // unlike Unity, which throws an ArgumentException about a mismatched LayoutGroup
                // when the next entry is not the expected group type.
                if (g == null || g.GetType() != (wanted = make()).GetType() || g.absolute != wanted.absolute)
                {
                    g = wanted ?? make();
                    g.rect = e.rect;
                    if (g.absolute) g.LayoutAsRoot(g.areaW, g.areaH);
                }
                g.cursor = 0;
            }
            s_Stack.Add(Current);
            s_Current = g;
            return g;
        }

        internal static LayoutGroup EndGroup()
        {
            LayoutGroup ended = s_Current;
            // An EndGroup with nothing to pop returns the current group silently in this stub,
            // unlike Unity, which logs an error that BeginLayoutGroup must be called first.
            if (s_Stack.Count == 0) return ended;
            s_Current = s_Stack[s_Stack.Count - 1];
            s_Stack.RemoveAt(s_Stack.Count - 1);
            if (ended != null) s_LastRect = s_Layout ? DummyRect : ended.rect;
            return ended;
        }

        internal static bool InLayoutPass => s_Layout;

        internal static void BeginArea(float width, float height, GUIStyle style)
            => BeginGroup(() => new LayoutGroup(true, style, null) { absolute = true, areaW = width, areaH = height });

        internal static void BeginWindow(int id, Rect rect, GUIStyle style)
            => BeginGroup(() => new LayoutGroup(true, style, null) { absolute = true, areaW = rect.width, areaH = rect.height });

        internal static void EndWindow() => EndGroup();

        // ---------------------------------------------------------------- public API

        public static Rect GetRect(GUIContent content, GUIStyle style, params GUILayoutOption[] options)
            => DoGetRect(() => LayoutEntry.ForContent(content, style, options));
        public static Rect GetRect(float width, float height, params GUILayoutOption[] options) => GetRect(width, width, height, height, GUIStyle.none, options);
        public static Rect GetRect(float minWidth, float maxWidth, float minHeight, float maxHeight, GUIStyle style, params GUILayoutOption[] options)
            => DoGetRect(() => LayoutEntry.ForSize(minWidth, maxWidth, minHeight, maxHeight, style, options));
    }

    public class GUILayout
    {
        // ---------------------------------------------------------------- options

        public static GUILayoutOption Width(float width) => new GUILayoutOption(GUILayoutOption.Type.fixedWidth, width);
        public static GUILayoutOption Height(float height) => new GUILayoutOption(GUILayoutOption.Type.fixedHeight, height);
        public static GUILayoutOption MinWidth(float minWidth) => new GUILayoutOption(GUILayoutOption.Type.minWidth, minWidth);
        public static GUILayoutOption MinHeight(float minHeight) => new GUILayoutOption(GUILayoutOption.Type.minHeight, minHeight);
        public static GUILayoutOption MaxHeight(float maxHeight) => new GUILayoutOption(GUILayoutOption.Type.maxHeight, maxHeight);
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption(GUILayoutOption.Type.stretchWidth, expand ? 1 : 0);

        // ---------------------------------------------------------------- labels and buttons

        public static void Label(string text, params GUILayoutOption[] options) => Label(GUIContent.Temp(text), GUI.skin.label, options);
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => Label(GUIContent.Temp(text), style, options);
        public static void Label(GUIContent content, GUIStyle style, params GUILayoutOption[] options)
            => GUI.Label(GUILayoutUtility.GetRect(content, style, options), content, style);

        public static bool Button(string text, params GUILayoutOption[] options) => Button(GUIContent.Temp(text), GUI.skin.button, options);
        public static bool Button(GUIContent content, params GUILayoutOption[] options) => Button(content, GUI.skin.button, options);
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => Button(GUIContent.Temp(text), style, options);
        public static bool Button(GUIContent content, GUIStyle style, params GUILayoutOption[] options)
            => GUI.Button(GUILayoutUtility.GetRect(content, style, options), content, style);

        // ---------------------------------------------------------------- text fields

        public static string TextField(string text, int maxLength, params GUILayoutOption[] options) => TextField(text, maxLength, GUI.skin.textField, options);
        public static string TextField(string text, int maxLength, GUIStyle style, params GUILayoutOption[] options)
            => GUI.TextField(GUILayoutUtility.GetRect(GUIContent.Temp(text ?? ""), style, options), text, maxLength, style);

        // ---------------------------------------------------------------- grids

        public static int SelectionGrid(int selected, string[] texts, int xCount, params GUILayoutOption[] options) => SelectionGrid(selected, GUIContent.Temp(texts), xCount, GUI.skin.button, options);
        public static int SelectionGrid(int selected, GUIContent[] contents, int xCount, GUIStyle style, params GUILayoutOption[] options)
        {
            contents = contents ?? new GUIContent[0];
            return GUI.SelectionGrid(GridRect(contents, xCount, style, options), selected, contents, xCount, style);
        }

        static Rect GridRect(GUIContent[] contents, int xCount, GUIStyle style, GUILayoutOption[] options)
        {
            return GUILayoutUtility.DoGetRect(() =>
            {
                GUIStyle s = style ?? GUIStyle.none;
                int columns = Math.Max(1, Math.Min(xCount, Math.Max(1, contents.Length)));
                int rows = Math.Max(1, (contents.Length + Math.Max(1, xCount) - 1) / Math.Max(1, xCount));
                float cellW = 0, cellH = 0;
                foreach (GUIContent c in contents) { Vector2 size = s.CalcSize(c ?? GUIContent.none); cellW = Math.Max(cellW, size.x); cellH = Math.Max(cellH, size.y); }
                if (s.fixedWidth > 0) cellW = s.fixedWidth;
                if (s.fixedHeight > 0) cellH = s.fixedHeight;
                float hSpace = Math.Max(s.margin.left, s.margin.right), vSpace = Math.Max(s.margin.top, s.margin.bottom);
                float w = columns * cellW + (columns - 1) * hSpace, h = rows * cellH + (rows - 1) * vSpace;
                var e = new LayoutEntry(s, options) { minW = w, maxW = w, minH = h, maxH = h, stretchW = s.stretchWidth, stretchH = s.stretchHeight };
                e.ApplyWidthOptions(); e.ApplyHeightOptions();
                return e;
            });
        }

        // ---------------------------------------------------------------- sliders and scrollbars

        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options)
            => HorizontalSlider(value, leftValue, rightValue, GUI.skin.horizontalSlider, GUI.skin.horizontalSliderThumb, options);
        public static float HorizontalSlider(float value, float leftValue, float rightValue, GUIStyle slider, GUIStyle thumb, params GUILayoutOption[] options)
            => GUI.HorizontalSlider(GUILayoutUtility.GetRect(GUIContent.Temp("mmmm"), slider, options), value, leftValue, rightValue, slider, thumb);

        // ---------------------------------------------------------------- spacing

        public static void Space(float pixels)
        {
            bool vertical = GUILayoutUtility.IsVertical;
            GUILayoutUtility.DoGetRect(() => vertical
                ? new LayoutEntry(GUIStyle.none, null) { minH = pixels, maxH = pixels }
                : new LayoutEntry(GUIStyle.none, null) { minW = pixels, maxW = pixels });
        }

        // ---------------------------------------------------------------- groups

        public static void BeginHorizontal(params GUILayoutOption[] options) => BeginHorizontal(GUIContent.none, GUIStyle.none, options);
        public static void BeginHorizontal(GUIContent content, GUIStyle style, params GUILayoutOption[] options) => DoBeginGroup(false, content, style, options);
        public static void EndHorizontal() => GUILayoutUtility.EndGroup();

        public static void BeginVertical(params GUILayoutOption[] options) => BeginVertical(GUIContent.none, GUIStyle.none, options);
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) => BeginVertical(GUIContent.none, style, options);
        public static void BeginVertical(GUIContent content, GUIStyle style, params GUILayoutOption[] options) => DoBeginGroup(true, content, style, options);
        public static void EndVertical() => GUILayoutUtility.EndGroup();

        static void DoBeginGroup(bool vertical, GUIContent content, GUIStyle style, GUILayoutOption[] options)
        {
            LayoutGroup g = GUILayoutUtility.BeginGroup(() => new LayoutGroup(vertical, style, options));
            // The box is recorded only when content is neither null nor GUIContent.none, so a
            // group with a style but no content gets no box here, unlike Unity, which draws
            // GUI.Box when either the style or the content is set.
            if (!GUILayoutUtility.InLayoutPass && content != null && content != GUIContent.none) GuiHost.RecordDraw("Box", g.rect, content, false);
        }

        public static void BeginArea(Rect screenRect) => BeginArea(screenRect, GUIContent.none, GUIStyle.none);
        public static void BeginArea(Rect screenRect, GUIContent content, GUIStyle style)
        {
            GUI.BeginGroup(screenRect, content, style);
            GUILayoutUtility.BeginArea(screenRect.width, screenRect.height, style);
        }
        public static void EndArea()
        {
            GUILayoutUtility.EndGroup();
            GUI.EndGroup();
        }

        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options)
            => BeginScrollView(scrollPosition, false, false, GUI.skin.horizontalScrollbar, GUI.skin.verticalScrollbar, GUI.skin.scrollView, options);
        public static Vector2 BeginScrollView(Vector2 scrollPosition, bool alwaysShowHorizontal, bool alwaysShowVertical, GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar, GUIStyle background, params GUILayoutOption[] options)
        {
            var g = (ScrollGroup)GUILayoutUtility.BeginGroup(() => new ScrollGroup(alwaysShowHorizontal, alwaysShowVertical, horizontalScrollbar, verticalScrollbar, background, options));
            // During Layout this stub skips GUI.BeginScrollView and pushes a 1x1 clip itself,
            // unlike Unity, which calls GUI.BeginScrollView on every event, Layout included.
            if (GUILayoutUtility.InLayoutPass)
            {
                // Sizes are unknown during Layout: keep the clip stack balanced without clamping the scroll position.
                // GUI.BeginScrollView takes a control id in every event; so does Layout, so later ids match across passes.
                GUIUtility.GetControlID(FocusType.Passive);
                GuiHost.s_ScrollStack.Add(new GuiHost.ScrollState { Scroll = scrollPosition, ClipDepth = GuiHost.ClipDepth });
                GuiHost.PushClip(new Rect(0, 0, 1, 1), -scrollPosition);
                return scrollPosition;
            }
            return GUI.BeginScrollView(g.rect, scrollPosition, new Rect(0, 0, g.contentW, g.contentH), alwaysShowHorizontal, alwaysShowVertical,
                horizontalScrollbar, verticalScrollbar, background);
        }

        public static void EndScrollView() => EndScrollView(true);
        internal static void EndScrollView(bool handleScrollWheel)
        {
            GUILayoutUtility.EndGroup();
            GUI.EndScrollView(handleScrollWheel);
        }
    }
}
