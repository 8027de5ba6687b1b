// Stand-in for Unity's immediate-mode GUI: GUI, GUIUtility, TextEditor and ExitGUIException.
using System;
using System.Collections.Generic;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public sealed class ExitGUIException : Exception
    {
        public ExitGUIException() { }
    }

    public class GUI
    {
        public delegate void WindowFunction(int id);

        internal static GUISkin s_Skin;
        static Matrix4x4 s_Matrix = Matrix4x4.identity;
        static string s_Tooltip = "";

        public static GUISkin skin
        {
            get => s_Skin != null ? s_Skin : GuiHost.DefaultSkin;
            set => s_Skin = value;
        }
        public static Matrix4x4 matrix { get => s_Matrix; set => s_Matrix = value; }
        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static bool changed { get; set; }
        public static int depth { get; set; }
        public static string tooltip { get => s_Tooltip; set => s_Tooltip = value ?? ""; }

        // Unity starts every OnGUI call with this state.
        internal static void ResetState()
        {
            s_Matrix = Matrix4x4.identity; color = Color.white; backgroundColor = Color.white; contentColor = Color.white;
            enabled = true; changed = false; depth = 0; s_Tooltip = ""; s_Skin = null;
        }

        // ---------------------------------------------------------------- labels

        public static void Label(Rect position, string text, GUIStyle style) => Label(position, GUIContent.Temp(text), style);
        /// <summary>
        /// The style is ignored: the content is only recorded, not measured or drawn with it. Unity
        /// lays out and renders the label with the given style.
        /// </summary>
        public static void Label(Rect position, GUIContent content, GUIStyle style) => GuiHost.RecordDraw("Label", position, content, false);

        // ---------------------------------------------------------------- buttons

        public static bool Button(Rect position, GUIContent content, GUIStyle style) => DoButton("Button", position, content);

        static string Key(string kind, GUIContent content) => kind + "|" + (content?.text ?? "") + "|" + (content?.tooltip ?? "");

        /// <summary>
        /// Button styles never reach this method, so a style's padding, margins and look have no
        /// effect on the result. Unity draws the button with its style.
        /// </summary>
        static bool DoButton(string kind, Rect position, GUIContent content)
        {
            int id = GUIUtility.GetControlID(FocusType.Passive, position);
            if (!GuiHost.InPass) return false;
            content = content ?? GUIContent.none;
            string key = Key(kind, content);
            int occurrence = GuiHost.NextOccurrence(key);
            bool on = enabled;
            GuiHost.CheckTooltip(position, content.tooltip);
            GuiHost.Record(kind, content.text, content.tooltip, position, on, id, true, key, occurrence);
            if (GuiHost.Interact(key, occurrence, on, id) != GuiHost.Phase.Up) return false;
            changed = true;
            return true;
        }

        // ---------------------------------------------------------------- selection grids

        public static int SelectionGrid(Rect position, int selected, GUIContent[] contents, int xCount, GUIStyle style)
            => DoGrid("SelectionGrid", position, selected, contents, xCount, style);

        internal static Rect GridCell(Rect position, int index, int count, int xCount, GUIStyle style)
        {
            xCount = Math.Max(1, xCount);
            int rows = (count + xCount - 1) / xCount;
            style = style ?? GUIStyle.none;
            float hSpace = Math.Max(style.margin.left, style.margin.right), vSpace = Math.Max(style.margin.top, style.margin.bottom);
            float w = (position.width - hSpace * (xCount - 1)) / xCount, h = (position.height - vSpace * (rows - 1)) / Math.Max(1, rows);
            if (style.fixedWidth > 0) w = style.fixedWidth;
            if (style.fixedHeight > 0) h = style.fixedHeight;
            int col = index % xCount, row = index / xCount;
            return new Rect(position.x + col * (w + hSpace), position.y + row * (h + vSpace), w, h);
        }

        static int DoGrid(string kind, Rect position, int selected, GUIContent[] contents, int xCount, GUIStyle style)
        {
            int id = GUIUtility.GetControlID(FocusType.Passive, position);
            if (!GuiHost.InPass || contents == null || contents.Length == 0) return selected;
            bool on = enabled;
            int result = selected;
            for (int i = 0; i < contents.Length; i++)
            {
                GUIContent content = contents[i] ?? GUIContent.none;
                Rect cell = GridCell(position, i, contents.Length, xCount, style);
                string key = Key(kind, content);
                int occurrence = GuiHost.NextOccurrence(key);
                GuiHost.CheckTooltip(cell, content.tooltip);
                GuiHost.Record(kind, content.text, content.tooltip, cell, on, id, true, key, occurrence, i, i == selected);
                if (GuiHost.Interact(key, occurrence, on, id) == GuiHost.Phase.Up) { if (result != i) changed = true; result = i; }
            }
            return result;
        }

        // ---------------------------------------------------------------- text fields

        public static string TextField(Rect position, string text, int maxLength) => TextField(position, text, maxLength, skin.textField);
        /// <summary>
        /// The style argument is dropped here, so it changes nothing about the field. Unity draws
        /// and measures the field with that style.
        /// </summary>
        public static string TextField(Rect position, string text, int maxLength, GUIStyle style) => DoTextField("TextField", position, text, maxLength, false, '\0');

        static string Cut(string text, int maxLength) => maxLength > 0 && text.Length > maxLength ? text.Substring(0, maxLength) : text;

        internal static string DoTextField(string kind, Rect position, string text, int maxLength, bool multiline, char mask)
        {
            int id = GUIUtility.GetControlID(FocusType.Keyboard, position);
            text = text ?? "";
            if (!GuiHost.InPass) return text;
            string name = GuiHost.NameOf(id);
            string key = kind + "|" + name;
            int occurrence = GuiHost.NextOccurrence(key);
            bool on = enabled;
            if (on) GuiHost.TakeTypeFocus(key, occurrence, id);
            bool clicked = GuiHost.Interact(key, occurrence, on, id) == GuiHost.Phase.Down;
            if (clicked) GUIUtility.s_KeyboardControl = id;
            bool focused = on && GUIUtility.s_KeyboardControl == id;
            if (!focused && GUIUtility.QueryStateObject(typeof(TextEditor), id) is TextEditor old) old.m_HasFocus = false;
            if (focused)
            {
                var editor = (TextEditor)GUIUtility.GetStateObject(typeof(TextEditor), id);
                editor.position = position; editor.multiline = multiline; editor.isPasswordField = mask != '\0';
                if (clicked) { editor.text = text; editor.MoveTextEnd(); editor.m_HasFocus = true; }
                else if (!editor.m_HasFocus)
                {
                    // Focus gained by FocusControl/keyboardControl: like Unity, a single-line field selects all its text.
                    editor.text = text;
                    if (multiline) editor.MoveTextStart(); else editor.SelectAll();
                    editor.m_HasFocus = true;
                }
                else if (editor.text != text) { editor.text = text; editor.MoveTextEnd(); }
                if (GuiHost.TypedText != null)
                {
                    string typed = Cut(GuiHost.TypedText, maxLength);
                    if (typed != text) changed = true;
                    text = typed; editor.text = typed; editor.MoveTextEnd();
                    GuiHost.TypedTextApplied();
                }
                Event e = Event.current;
                if (e != null && e.type == EventType.KeyDown && editor.HandleKey(e, maxLength))
                {
                    e.Use();
                    if (editor.text != text) { text = editor.text; changed = true; }
                }
            }
            string shown = mask != '\0' ? new string(mask, text.Length) : text;
            GuiHost.Record(kind, shown, "", position, on, id, true, key, occurrence, 0, focused);
            return text;
        }

        // ---------------------------------------------------------------- sliders and scrollbars

        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue)
            => HorizontalSlider(position, value, leftValue, rightValue, skin.horizontalSlider, skin.horizontalSliderThumb);
        /// <summary>
        /// The slider and thumb styles are never passed on and have no effect here. Unity sizes and
        /// draws the track and thumb from them.
        /// </summary>
        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue, GUIStyle slider, GUIStyle thumb)
            => DoSlider(position, value, leftValue, rightValue);

        static float DoSlider(Rect position, float value, float start, float end)
        {
            int id = GUIUtility.GetControlID(FocusType.Passive, position);
            if (!GuiHost.InPass) return value;
            string key = "Slider|" + GuiHost.NameOf(id);
            int occurrence = GuiHost.NextOccurrence(key);
            bool on = enabled;
            if (on && GuiHost.SlideValue(key, occurrence, out float wanted))
            {
                float clamped = Mathf.Clamp(wanted, Math.Min(start, end), Math.Max(start, end));
                if (clamped != value) changed = true;
                value = clamped;
            }
            GuiHost.Record("Slider", "", "", position, on, id, false, key, occurrence, 0, false, value);
            return value;
        }

        // ---------------------------------------------------------------- textures

        public static void DrawTexture(Rect position, Texture image) => DrawTexture(position, image, ScaleMode.StretchToFill, true, 0f);
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) => DrawTexture(position, image, scaleMode, alphaBlend, 0f);
        /// <summary>
        /// Only the image and position are recorded. The scale mode, alpha blending and aspect
        /// ratio are ignored, whereas Unity uses them to fit and blend the texture inside the
        /// rectangle.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect)
        {
            if (image == null && Event.current != null && Event.current.type == EventType.Repaint) Debug.LogError("Texture is null");
            GuiHost.RecordTexture(image, position);
        }
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) => DrawTextureWithTexCoords(position, image, texCoords, true);
        /// <summary>
        /// The texture coordinates and alpha flag are ignored, so nothing marks which part of the
        /// texture is shown. Unity draws only the given sub-area of the texture.
        /// </summary>
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords, bool alphaBlend)
        {
            if (image == null && Event.current != null && Event.current.type == EventType.Repaint) Debug.LogError("Texture is null");
            GuiHost.RecordTexture(image, position);
        }

        // ---------------------------------------------------------------- groups and scroll views

        public static void BeginGroup(Rect position) => BeginGroup(position, GUIContent.none, GUIStyle.none);
        public static void BeginGroup(Rect position, GUIContent content, GUIStyle style)
        {
            GUIUtility.GetControlID(FocusType.Passive);
            if (content != null && content != GUIContent.none) GuiHost.RecordDraw("Box", position, content, false);
            GuiHost.PushClip(position, Vector2.zero);
        }
        public static void EndGroup() => GuiHost.PopClip();

        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect)
            => BeginScrollView(position, scrollPosition, viewRect, false, false, skin.horizontalScrollbar, skin.verticalScrollbar, skin.scrollView);
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, bool alwaysShowHorizontal, bool alwaysShowVertical)
            => BeginScrollView(position, scrollPosition, viewRect, alwaysShowHorizontal, alwaysShowVertical, skin.horizontalScrollbar, skin.verticalScrollbar, skin.scrollView);
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, bool alwaysShowHorizontal, bool alwaysShowVertical, GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar)
            => BeginScrollView(position, scrollPosition, viewRect, alwaysShowHorizontal, alwaysShowVertical, horizontalScrollbar, verticalScrollbar, skin.scrollView);
        /// <summary>
        /// The scroll wheel is handled here, before the view's own controls run, and no scrollbars
        /// are drawn or clickable. Unity handles the wheel in EndScrollView, only when asked to,
        /// and draws scrollbars it lets the user drag.
        /// </summary>
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, bool alwaysShowHorizontal, bool alwaysShowVertical,
            GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar, GUIStyle background)
        {
            GUIUtility.GetControlID(FocusType.Passive);
            float vBar = ScrollbarWidth(verticalScrollbar, true), hBar = ScrollbarWidth(horizontalScrollbar, false);
            bool needV = alwaysShowVertical || viewRect.height > position.height;
            bool needH = alwaysShowHorizontal || viewRect.width > position.width - (needV ? vBar : 0);
            if (needH && !needV && viewRect.height > position.height - hBar) needV = true;
            Rect clip = new Rect(position.x, position.y, Math.Max(0, position.width - (needV ? vBar : 0)), Math.Max(0, position.height - (needH ? hBar : 0)));
            Event e = Event.current;
            if (e != null && e.type == EventType.ScrollWheel && position.Contains(e.mousePosition))
            {
                scrollPosition.x += e.delta.x * 20f; scrollPosition.y += e.delta.y * 20f;
                e.Use();
            }
            scrollPosition.x = Mathf.Clamp(scrollPosition.x, 0, Math.Max(0, viewRect.width - clip.width));
            scrollPosition.y = Mathf.Clamp(scrollPosition.y, 0, Math.Max(0, viewRect.height - clip.height));
            GuiHost.s_ScrollStack.Add(new GuiHost.ScrollState { Position = position, Clip = clip, View = viewRect, Scroll = scrollPosition, ClipDepth = GuiHost.ClipDepth });
            GuiHost.PushClip(clip, new Vector2(-scrollPosition.x - viewRect.x, -scrollPosition.y - viewRect.y));
            return scrollPosition;
        }

        internal static float ScrollbarWidth(GUIStyle style, bool vertical)
        {
            if (style == null) return 0;
            float size = vertical ? style.fixedWidth : style.fixedHeight;
            if (size <= 0) size = 15f;
            return size + (vertical ? style.margin.left : style.margin.top);
        }

        public static void EndScrollView() => EndScrollView(true);
        /// <summary>
        /// The handleScrollWheel argument is ignored, because the wheel was already applied in
        /// BeginScrollView. In Unity, this flag decides whether the wheel scrolls the view at all.
        /// </summary>
        public static void EndScrollView(bool handleScrollWheel)
        {
            var stack = GuiHost.s_ScrollStack;
            if (stack.Count == 0) { GuiHost.PopClip(); return; }
            GuiHost.PopClipsTo(stack[stack.Count - 1].ClipDepth);
            stack.RemoveAt(stack.Count - 1);
        }

        // ---------------------------------------------------------------- windows

        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text, GUIStyle style) => Window(id, clientRect, func, GUIContent.Temp(text), style);

        // The window function runs right away, inside the window's clip region and its own layout root.
        public static Rect Window(int id, Rect clientRect, WindowFunction func, GUIContent title, GUIStyle style)
        {
            if (func == null) throw new ArgumentNullException(nameof(func));
            title = title ?? GUIContent.none;
            int controlId = GUIUtility.GetControlID(FocusType.Passive);
            if (GuiHost.InPass)
            {
                string key = "Window|" + id + "|" + title.text + "|" + title.tooltip;
                int occurrence = GuiHost.NextOccurrence(key);
                GuiHost.CheckTooltip(clientRect, title.tooltip);
                GuiHost.Record("Window", title.text, title.tooltip, clientRect, enabled, controlId, true, key, occurrence);
                GuiHost.Interact(key, occurrence, enabled, controlId);
            }
            int clipDepth = GuiHost.ClipDepth, scrollDepth = GuiHost.s_ScrollStack.Count;
            GuiHost.PushClip(clientRect, Vector2.zero);
            GUILayoutUtility.BeginWindow(id, clientRect, style);
            try { func(id); }
            finally
            {
                GUILayoutUtility.EndWindow();
                GuiHost.PopClipsTo(clipDepth);
                while (GuiHost.s_ScrollStack.Count > scrollDepth) GuiHost.s_ScrollStack.RemoveAt(GuiHost.s_ScrollStack.Count - 1);
            }
            // The rectangle comes back exactly as given, since DragWindow does nothing here. Unity
            // returns the window's rectangle after any drag the user made.
            return clientRect;
        }

        /// <summary>
        /// The body is empty, so a window can never be moved in this stub. In Unity, dragging
        /// inside the given area moves the window.
        /// </summary>
        public static void DragWindow(Rect position) { }

        // ---------------------------------------------------------------- focus

        public static void SetNextControlName(string name) => GuiHost.NextControlName = name;
        public static string GetNameOfFocusedControl() => GuiHost.FocusedName();
        public static void FocusControl(string name) => GuiHost.FocusControl(name);
    }

    public class GUIUtility
    {
        internal static int s_HotControl, s_KeyboardControl;

        public static int keyboardControl { get => s_KeyboardControl; set => s_KeyboardControl = value; }

        public static int GetControlID(FocusType focus) => GuiHost.NewControlId(0, focus);
        public static int GetControlID(FocusType focus, Rect position) => GuiHost.NewControlId(0, focus);
        public static int GetControlID(int hint, FocusType focus, Rect position) => GuiHost.NewControlId(hint, focus);

        public static object GetStateObject(Type t, int controlID) => GuiHost.StateObject(t, controlID, true);
        public static object QueryStateObject(Type t, int controlID) => GuiHost.StateObject(t, controlID, false);

        public static void ExitGUI() => throw new ExitGUIException();

        public static Vector2 ScreenToGUIPoint(Vector2 screenPoint) => GuiHost.ScreenToLocal(screenPoint);

        public static void RotateAroundPivot(float angle, Vector2 pivotPoint)
        {
            Vector2 p = GuiHost.Unclip(pivotPoint);
            Matrix4x4 around = Matrix4x4.TRS(new Vector3(p.x, p.y, 0f), Quaternion.Euler(0f, 0f, angle), Vector3.one)
                * Matrix4x4.TRS(new Vector3(-p.x, -p.y, 0f), Quaternion.identity, Vector3.one);
            GUI.matrix = around * GUI.matrix;
        }
    }

    /// <summary>Editing state of a focused text field (one per control id).</summary>
    public class TextEditor
    {
        string m_Text = "";
        public string text { get => m_Text; set { m_Text = value ?? ""; ClampIndexes(); } }
        public int cursorIndex { get; set; }
        public int selectIndex { get; set; }
        public int controlID;
        public Rect position { get; set; }
        public bool multiline;
        public bool isPasswordField;
        internal bool m_HasFocus;

        public bool hasSelection => cursorIndex != selectIndex;
        public string SelectedText
        {
            get
            {
                int a = Math.Min(cursorIndex, selectIndex), b = Math.Max(cursorIndex, selectIndex);
                return b > a ? m_Text.Substring(a, b - a) : "";
            }
        }

        void ClampIndexes()
        {
            cursorIndex = Math.Max(0, Math.Min(cursorIndex, m_Text.Length));
            selectIndex = Math.Max(0, Math.Min(selectIndex, m_Text.Length));
        }

        public void SelectAll() { selectIndex = 0; cursorIndex = m_Text.Length; }
        public void MoveTextEnd() { cursorIndex = selectIndex = m_Text.Length; }
        public void MoveTextStart() { cursorIndex = selectIndex = 0; }
        public void MoveLeft() { if (hasSelection) cursorIndex = selectIndex = Math.Min(cursorIndex, selectIndex); else if (cursorIndex > 0) cursorIndex = selectIndex = cursorIndex - 1; }
        public void MoveRight() { if (hasSelection) cursorIndex = selectIndex = Math.Max(cursorIndex, selectIndex); else if (cursorIndex < m_Text.Length) cursorIndex = selectIndex = cursorIndex + 1; }

        public bool DeleteSelection()
        {
            if (!hasSelection) return false;
            int a = Math.Min(cursorIndex, selectIndex), b = Math.Max(cursorIndex, selectIndex);
            m_Text = m_Text.Remove(a, b - a);
            cursorIndex = selectIndex = a;
            return true;
        }

        public void ReplaceSelection(string replace)
        {
            DeleteSelection();
            replace = replace ?? "";
            m_Text = m_Text.Insert(cursorIndex, replace);
            cursorIndex = selectIndex = cursorIndex + replace.Length;
        }

        public void Insert(char c) => ReplaceSelection(c.ToString());

        public bool Backspace()
        {
            if (DeleteSelection()) return true;
            if (cursorIndex == 0) return false;
            m_Text = m_Text.Remove(cursorIndex - 1, 1);
            cursorIndex = selectIndex = cursorIndex - 1;
            return true;
        }

        public bool Delete()
        {
            if (DeleteSelection()) return true;
            if (cursorIndex >= m_Text.Length) return false;
            m_Text = m_Text.Remove(cursorIndex, 1);
            return true;
        }

        // Edits the text for a KeyDown event; true when the event was handled.
        internal bool HandleKey(Event e, int maxLength)
        {
            // Only these six keys and plain printable characters are handled. Shift selection, Up
            // and Down, and clipboard shortcuts are not, unlike Unity's text editing, which
            // supports them.
            switch (e.keyCode)
            {
                case KeyCode.Backspace: Backspace(); return true;
                case KeyCode.Delete: Delete(); return true;
                case KeyCode.LeftArrow: MoveLeft(); return true;
                case KeyCode.RightArrow: MoveRight(); return true;
                case KeyCode.Home: MoveTextStart(); return true;
                case KeyCode.End: MoveTextEnd(); return true;
            }
            char c = e.character;
            if (c == '\n' || c == '\r') { if (!multiline) return false; c = '\n'; }
            else if (c == '\t' || c < ' ') return false;
            int room = maxLength > 0 ? maxLength - (m_Text.Length - SelectedText.Length) : int.MaxValue;
            if (room <= 0) return true;
            Insert(c);
            return true;
        }
    }
}
