// Stand-in for Unity's IMGUI runtime: the per-frame OnGUI event loop, control identity, focus, clipping and the
// scriptable host (GuiHost: clicks, typing, sliders, hover, and a record of what the last Repaint pass drew).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;

namespace UnityEngine.StandIn
{
    /// <summary>One control or text drawn in the last recorded Repaint pass.</summary>
    public sealed class GuiControl
    {
        public string Kind;          // Button, RepeatButton, Toggle, Toolbar, SelectionGrid, TextField, TextArea, PasswordField, Slider, Label, Box, Window, Draw
        public string Text;
        public string Tooltip;
        public Rect ScreenRect;      // GUI screen space (origin top-left, y down)
        public bool Enabled;
        public string Name;          // SetNextControlName given to the control, or null
        public int Index;            // cell index for Toolbar/SelectionGrid cells, else 0
        public bool On;              // toggle state, selected cell, or focused text field
        public float Value;          // slider value
        public bool Clipped;         // entirely outside the visible area of its groups/scroll views
        internal bool Clickable;
        internal string Key;
        internal int Occurrence;
        internal int Id;
        internal Vector2 Center => ScreenRect.center;

        public override string ToString()
        {
            var sb = new StringBuilder();
            sb.Append('[').Append(Kind).Append("] ").Append(Text);
            if (!string.IsNullOrEmpty(Tooltip)) sb.Append(" (").Append(Tooltip).Append(')');
            if (Kind == "Slider") sb.Append(" =").Append(Value.ToString("0.###", CultureInfo.InvariantCulture));
            if (On) sb.Append(" {on}");
            if (!Enabled) sb.Append(" {disabled}");
            if (!string.IsNullOrEmpty(Name)) sb.Append(" #").Append(Name);
            return sb.ToString();
        }
    }

    public static class GuiHost
    {
        // ------------------------------------------------------------------ host API

        static List<GuiControl> s_LastControls = new List<GuiControl>();
        static List<string> s_LastText = new List<string>();

        /// <summary>Non-empty texts drawn in the last Repaint pass, in draw order.</summary>
        public static IReadOnlyList<string> ScreenText => s_LastText;
        /// <summary>Controls and texts drawn in the last Repaint pass, in draw order.</summary>
        public static IReadOnlyList<GuiControl> Controls => s_LastControls;
        static List<KeyValuePair<Texture, Rect>> s_LastTextures = new List<KeyValuePair<Texture, Rect>>(), s_FrameTextures;
        /// <summary>Textures drawn (GUI.DrawTexture, DrawTextureWithTexCoords) in the last Repaint pass, in draw order, with their screen rects.</summary>
        public static IReadOnlyList<KeyValuePair<Texture, Rect>> Textures => s_LastTextures;
        internal static void RecordTexture(Texture image, Rect local)
        { if (Recording && s_FrameTextures != null && image != null) s_FrameTextures.Add(new KeyValuePair<Texture, Rect>(image, LocalToScreenRect(local))); }
        /// <summary>"" when the last queued click found and clicked its control, else the reason it did not.</summary>
        public static string LastClickResult { get; private set; } = "";
        /// <summary>"" when the last Type reached a text field, else the reason it did not.</summary>
        public static string LastTypeResult { get; private set; } = "";
        /// <summary>"" when the last Slide reached a slider, else the reason it did not.</summary>
        public static string LastSlideResult { get; private set; } = "";

        sealed class QueuedClick { public string Text; public int Occurrence; }
        sealed class QueuedSlide { public string Near; public float Value; public int Occurrence; }
        static QueuedClick s_QueuedClick;
        static string s_QueuedType;
        static readonly List<QueuedSlide> s_QueuedSlides = new List<QueuedSlide>();
        static string s_HoverText;

        /// <summary>In the next frame the occurrence-th enabled clickable control whose text equals `text` (then: tooltip
        /// equals; a label with that text inside a clickable; text contains, case-insensitive; finally any text drawn
        /// there, clicked by position only) gets clicked.</summary>
        public static void Click(string text, int occurrence = 0)
        {
            s_QueuedClick = new QueuedClick { Text = text ?? "", Occurrence = Math.Max(0, occurrence) };
            LastClickResult = "";
        }

        /// <summary>In the next frame the focused text field returns `text` (cut to its maxLength). Without a focused
        /// field, the first text field drawn in the last frame takes focus and the text.</summary>
        public static void Type(string text) { s_QueuedType = text ?? ""; LastTypeResult = ""; }

        /// <summary>In the next frame, the occurrence-th slider drawn after the first control whose text contains
        /// `nearText` returns `value` (clamped to its range).</summary>
        public static void Slide(string nearText, float value, int occurrence = 0)
        {
            s_QueuedSlides.Add(new QueuedSlide { Near = nearText ?? "", Value = value, Occurrence = Math.Max(0, occurrence) });
            LastSlideResult = "";
        }

        /// <summary>Keeps the mouse over the control with that text (same matching as Click) from the next frame on,
        /// until Hover(null).</summary>
        public static void Hover(string text) { s_HoverText = string.IsNullOrEmpty(text) ? null : text; }

        /// <summary>The last frame's controls, one per line: "[Kind] text (tooltip)" plus {on}/{disabled}/#name marks.</summary>
        public static string Dump()
        {
            var sb = new StringBuilder();
            foreach (GuiControl c in s_LastControls) sb.Append(c).Append('\n');
            return sb.ToString();
        }

        /// <summary>Clears queued actions, focus, records and all IMGUI state.</summary>
        public static void Reset()
        {
            s_QueuedClick = null; s_QueuedType = null; s_QueuedSlides.Clear(); s_HoverText = null;
            s_LastControls = new List<GuiControl>(); s_LastText = new List<string>();
            s_LastTextures = new List<KeyValuePair<Texture, Rect>>(); s_FrameTextures = null;
            LastClickResult = LastTypeResult = LastSlideResult = "";
            s_Click = null; s_TypeText = null; s_TypeFocusKey = null; s_Slides.Clear();
            s_Frame = null; InPass = false; Recording = false;
            s_Clips.Clear(); s_ScrollStack.Clear();
            s_KeyCounts.Clear(); s_PassNames.Clear(); s_PassIdNames.Clear(); s_PrevIdNames.Clear();
            NextControlName = null; s_PendingFocusName = null; s_NextId = 0;
            s_StateObjects.Clear();
            GUIUtility.s_HotControl = 0; GUIUtility.s_KeyboardControl = 0;
            GUI.ResetState();
            GUI.s_Skin = null;
            s_DefaultSkin = null;
            GUILayoutUtility.ResetAll();
            Event.current = null;
        }

        // ------------------------------------------------------------------ frame loop

        sealed class ClickTarget
        {
            public string Key; public int Occurrence; public Vector2 Screen; public bool PositionOnly; public bool TextField;
            public string Description; public bool Armed, Fired, SawDisabled, SawConsumed;
        }
        sealed class SlideTarget { public string Key; public int Occurrence; public float Value; public bool Applied; public string Description; }

        static ClickTarget s_Click;
        static string s_TypeText;
        static bool s_TypeApplied;
        static string s_TypeFocusKey;
        static int s_TypeFocusOccurrence;
        static readonly List<SlideTarget> s_Slides = new List<SlideTarget>();
        static Vector2? s_HoverScreen;
        static List<GuiControl> s_Frame;

        internal static bool InPass;
        internal static bool Recording;
        internal static EventType PassType;

        internal static void RunFrame(IReadOnlyList<Action> onGuiCalls)
        {
            IReadOnlyList<Action> calls = onGuiCalls ?? Array.Empty<Action>();
            ResolveQueued();
            s_Frame = new List<GuiControl>();
            s_FrameTextures = new List<KeyValuePair<Texture, Rect>>();
            try
            {
                Vector2 mouse = s_HoverScreen ?? MouseFromInput();
                // Only two Layout passes run each frame: this one, and the one just before
                // Repaint. So the MouseDown, MouseUp, ScrollWheel and KeyDown passes all reuse the
                // layout computed here, unlike Unity, which sends a Layout event to OnGUI before
                // every other event.
                RunPass(calls, EventType.Layout, mouse, KeyCode.None, '\0', false);
                if (s_Click != null)
                {
                    // Clicking anything but a text field takes keyboard focus away from text fields, like Unity.
                    if (!s_Click.TextField) GUIUtility.s_KeyboardControl = 0;
                    RunPass(calls, EventType.MouseDown, s_Click.Screen, KeyCode.None, '\0', false);
                    RunPass(calls, EventType.MouseUp, s_Click.Screen, KeyCode.None, '\0', false);
                    GUIUtility.s_HotControl = 0;
                }
                Vector2 wheel = UnityEngine.InputSystem.Mouse.current != null ? UnityEngine.InputSystem.Mouse.current.scroll.ReadValue() : Vector2.zero;
                if (wheel.x != 0 || wheel.y != 0)
                {
                    // Input System scroll (120 per notch, or 1) becomes IMGUI's wheel delta: 3 lines per notch, +y = down.
                    float scale = Math.Max(Math.Abs(wheel.x), Math.Abs(wheel.y)) >= 10f ? 1f / 40f : 3f;
                    RunPass(calls, EventType.ScrollWheel, mouse, KeyCode.None, '\0', false, new Vector2(wheel.x * scale, -wheel.y * scale));
                }
                foreach (var key in InputHost.KeysDownThisFrame)
                {
                    KeyCode code = KeyMap.ToKeyCode(key.ToString());
                    RunPass(calls, EventType.KeyDown, mouse, code, KeyMap.Character(code), false);
                }
                RunPass(calls, EventType.Layout, mouse, KeyCode.None, '\0', false);
                RunPass(calls, EventType.Repaint, mouse, KeyCode.None, '\0', true);
            }
            finally
            {
                InPass = false; Recording = false;
                Event.current = null;
                s_LastControls = s_Frame;
                var texts = new List<string>();
                foreach (GuiControl c in s_Frame) if (!string.IsNullOrEmpty(c.Text)) texts.Add(c.Text);
                s_LastText = texts;
                s_Frame = null;
                s_LastTextures = s_FrameTextures; s_FrameTextures = null;
                FinishFrame();
            }
        }

        static Vector2 MouseFromInput()
        {
            Vector2 m = InputHost.MousePosition;
            return new Vector2(m.x, Screen.height - m.y);
        }

        static void RunPass(IReadOnlyList<Action> calls, EventType type, Vector2 screenMouse, KeyCode key, char character, bool record, Vector2 delta = default)
        {
            PassType = type; Recording = record; InPass = true;
            s_NextId = 0; s_KeyCounts.Clear();
            s_PrevIdNames = new Dictionary<int, string>(s_PassIdNames);
            s_PassNames.Clear(); s_PassIdNames.Clear(); NextControlName = null;
            // clickCount is always 1 in the MouseDown and MouseUp passes and 0 in every other
            // pass, so a double click never appears. Unity's Event.clickCount counts consecutive
            // clicks, giving 2 for a double click.
            var evt = new Event(type)
            {
                hostPositioned = true, screenMouse = screenMouse, keyCode = key, character = character, delta = delta,
                clickCount = type == EventType.MouseDown || type == EventType.MouseUp ? 1 : 0
            };
            bool layout = type == EventType.Layout;
            for (int i = 0; i < calls.Count; i++)
            {
                GUI.ResetState();
                s_Clips.Clear(); s_ScrollStack.Clear();
                Event.current = evt;
                GUILayoutUtility.BeginBehaviour(i, layout);
                try { calls[i]?.Invoke(); }
                catch (Exception ex)
                {
                    Exception inner = ex;
                    while (inner is TargetInvocationException && inner.InnerException != null) inner = inner.InnerException;
                    if (!(inner is ExitGUIException)) Debug.LogException(inner);
                }
                finally
                {
                    GUILayoutUtility.EndBehaviour(i, layout);
                    s_Clips.Clear(); s_ScrollStack.Clear();
                }
            }
            Event.current = null;
            GUI.ResetState();
        }

        static void FinishFrame()
        {
            if (s_Click != null)
            {
                if (s_Click.PositionOnly || s_Click.Fired) LastClickResult = "";
                else if (s_Click.SawDisabled) LastClickResult = "Click: " + s_Click.Description + " was disabled when the click came.";
                else if (s_Click.Armed) LastClickResult = "Click: " + s_Click.Description + " was pressed but not released (the control was not drawn again).";
                else if (s_Click.SawConsumed) LastClickResult = "Click: " + s_Click.Description + " did not get the click: the event was used before it.";
                else LastClickResult = "Click: " + s_Click.Description + " was not drawn in the click frame.";
            }
            if (s_TypeText != null && !s_TypeApplied)
                LastTypeResult = "Type: no focused text field took the text \"" + s_TypeText + "\".";
            foreach (SlideTarget slide in s_Slides)
                if (!slide.Applied) LastSlideResult = "Slide: " + slide.Description + " was not drawn (or disabled) in the next frame.";
            s_Click = null; s_TypeText = null; s_TypeApplied = false; s_TypeFocusKey = null; s_Slides.Clear();
            if (s_PendingFocusName != null && ++s_PendingFocusAge > 2) s_PendingFocusName = null;
        }

        // ------------------------------------------------------------------ resolving queued actions

        static void ResolveQueued()
        {
            s_HoverScreen = null;
            if (s_HoverText != null)
            {
                GuiControl hovered = FindAny(s_HoverText, 0);
                if (hovered != null) s_HoverScreen = hovered.Center;
            }

            if (s_QueuedClick != null)
            {
                QueuedClick q = s_QueuedClick; s_QueuedClick = null;
                s_Click = ResolveClick(q.Text, q.Occurrence, out string reason);
                LastClickResult = s_Click == null ? reason : "";
            }

            if (s_QueuedType != null)
            {
                s_TypeText = s_QueuedType; s_QueuedType = null; s_TypeApplied = false;
                bool focusedDrawn = false;
                GuiControl first = null;
                foreach (GuiControl c in s_LastControls)
                {
                    if (!IsTextKind(c.Kind) || !c.Enabled) continue;
                    if (first == null) first = c;
                    if (GUIUtility.s_KeyboardControl != 0 && c.Id == GUIUtility.s_KeyboardControl) focusedDrawn = true;
                }
                if (!focusedDrawn)
                {
                    if (first != null) { s_TypeFocusKey = first.Key; s_TypeFocusOccurrence = first.Occurrence; }
                    else LastTypeResult = "Type: no text field was drawn in the last frame.";
                }
            }

            foreach (QueuedSlide q in s_QueuedSlides)
            {
                int start = -1;
                for (int pass = 0; pass < 2 && start < 0; pass++)
                    for (int i = 0; i < s_LastControls.Count && start < 0; i++)
                    {
                        string t = s_LastControls[i].Text ?? "";
                        if (pass == 0 ? t.Contains(q.Near, StringComparison.Ordinal) : t.Contains(q.Near, StringComparison.OrdinalIgnoreCase)) start = i;
                    }
                if (start < 0) { LastSlideResult = "Slide: no text containing \"" + q.Near + "\" was drawn in the last frame."; continue; }
                int seen = 0; GuiControl slider = null;
                for (int i = start + 1; i < s_LastControls.Count; i++)
                    if (s_LastControls[i].Kind == "Slider" && seen++ == q.Occurrence) { slider = s_LastControls[i]; break; }
                if (slider == null) { LastSlideResult = "Slide: no slider #" + q.Occurrence + " after \"" + q.Near + "\"."; continue; }
                s_Slides.Add(new SlideTarget { Key = slider.Key, Occurrence = slider.Occurrence, Value = q.Value, Description = "the slider after \"" + q.Near + "\"" });
            }
            s_QueuedSlides.Clear();
        }

        internal static bool IsTextKind(string kind) => kind == "TextField" || kind == "TextArea" || kind == "PasswordField";

        static ClickTarget ResolveClick(string text, int occurrence, out string reason)
        {
            reason = "";
            var disabled = new List<GuiControl>();
            bool Exact(GuiControl c) => c.Text == text || (!string.IsNullOrEmpty(c.Name) && c.Name == text);
            bool Tip(GuiControl c) => !string.IsNullOrEmpty(c.Tooltip) && c.Tooltip == text;
            bool Contains(GuiControl c) => text.Length > 0 && (c.Text ?? "").IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0;

            // Levels: clickable text; clickable tooltip; a label with that text over a clickable; clickable text contains;
            // a label containing it over a clickable; finally any drawn text (clicked by position only).
            var levels = new List<Func<List<GuiControl>>>
            {
                () => Clickables(Exact, disabled),
                () => Clickables(Tip, disabled),
                () => LabelOwners(Exact, disabled),
                () => Clickables(Contains, disabled),
                () => LabelOwners(Contains, disabled),
            };
            foreach (var level in levels)
            {
                List<GuiControl> matches = level();
                if (matches.Count > occurrence)
                {
                    GuiControl c = matches[occurrence];
                    return new ClickTarget
                    {
                        Key = c.Key, Occurrence = c.Occurrence, Screen = c.Center, TextField = IsTextKind(c.Kind),
                        Description = "[" + c.Kind + "] \"" + (string.IsNullOrEmpty(c.Text) ? c.Tooltip : c.Text) + "\""
                    };
                }
            }
            foreach (Func<GuiControl, bool> test in new Func<GuiControl, bool>[] { Exact, Contains })
            {
                var plain = new List<GuiControl>();
                foreach (GuiControl c in s_LastControls) if (!c.Clickable && c.Enabled && test(c)) plain.Add(c);
                if (plain.Count > occurrence)
                {
                    GuiControl c = plain[occurrence];
                    return new ClickTarget { PositionOnly = true, Screen = c.Center, Description = "[" + c.Kind + "] \"" + c.Text + "\"" };
                }
            }
            if (disabled.Count > 0) reason = "Click: \"" + text + "\" matches only disabled controls (" + disabled.Count + ").";
            else reason = "Click: no control matches \"" + text + "\"" + (occurrence > 0 ? " (occurrence " + occurrence + ")" : "") + " among " + s_LastControls.Count + " drawn last frame.";
            return null;
        }

        static List<GuiControl> Clickables(Func<GuiControl, bool> test, List<GuiControl> disabled)
        {
            var result = new List<GuiControl>();
            foreach (GuiControl c in s_LastControls)
            {
                if (!c.Clickable || !test(c)) continue;
                if (c.Enabled) result.Add(c); else if (!disabled.Contains(c)) disabled.Add(c);
            }
            return result;
        }

        // A text drawn over a clickable control with no text of its own (a styled button drawn as box + invisible
        // button + label) stands for that control: the smallest clickable under the text's centre.
        static List<GuiControl> LabelOwners(Func<GuiControl, bool> test, List<GuiControl> disabled)
        {
            var result = new List<GuiControl>();
            foreach (GuiControl label in s_LastControls)
            {
                if (label.Clickable || !test(label)) continue;
                GuiControl owner = null;
                float best = float.MaxValue;
                foreach (GuiControl c in s_LastControls)
                {
                    if (!c.Clickable || !c.ScreenRect.Contains(label.Center)) continue;
                    float area = c.ScreenRect.width * c.ScreenRect.height;
                    if (area < best) { best = area; owner = c; }
                }
                if (owner == null) continue;
                if (!owner.Enabled) { if (!disabled.Contains(owner)) disabled.Add(owner); continue; }
                if (!result.Contains(owner)) result.Add(owner);
            }
            return result;
        }

        static GuiControl FindAny(string text, int occurrence)
        {
            foreach (Func<GuiControl, bool> test in new Func<GuiControl, bool>[]
            {
                c => c.Clickable && c.Text == text, c => c.Clickable && c.Tooltip == text,
                c => c.Text == text, c => c.Tooltip == text, c => (c.Text ?? "").IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0
            })
            {
                int seen = 0;
                foreach (GuiControl c in s_LastControls) if (test(c) && seen++ == occurrence) return c;
            }
            return null;
        }

        // ------------------------------------------------------------------ control identity and interaction

        static int s_NextId;
        static readonly Dictionary<string, int> s_KeyCounts = new Dictionary<string, int>();
        static readonly Dictionary<string, int> s_PassNames = new Dictionary<string, int>();
        static readonly Dictionary<int, string> s_PassIdNames = new Dictionary<int, string>();
        static Dictionary<int, string> s_PrevIdNames = new Dictionary<int, string>();
        static string s_PendingFocusName;
        static int s_PendingFocusAge;
        static readonly Dictionary<(Type, int), object> s_StateObjects = new Dictionary<(Type, int), object>();
        internal static string NextControlName;

        /// <summary>
        /// The hint and focus arguments are ignored. An id is only a counter that restarts at 1 in
        /// each pass, so a control's id depends on how many ids were taken before it in that pass,
        /// unlike Unity's GUIUtility.GetControlID, which uses the hint and focus type.
        /// </summary>
        internal static int NewControlId(int hint, FocusType focus)
        {
            int id = ++s_NextId;
            if (NextControlName != null)
            {
                string name = NextControlName; NextControlName = null;
                s_PassNames[name] = id; s_PassIdNames[id] = name;
                if (s_PendingFocusName == name) { GUIUtility.s_KeyboardControl = id; s_PendingFocusName = null; }
            }
            return id;
        }

        internal static string NameOf(int id) => id != 0 && s_PassIdNames.TryGetValue(id, out string n) ? n : null;

        internal static void FocusControl(string name)
        {
            if (string.IsNullOrEmpty(name)) { GUIUtility.s_KeyboardControl = 0; s_PendingFocusName = null; return; }
            if (s_PassNames.TryGetValue(name, out int id)) { GUIUtility.s_KeyboardControl = id; s_PendingFocusName = null; return; }
            s_PendingFocusName = name; s_PendingFocusAge = 0;
        }

        internal static string FocusedName()
        {
            int id = GUIUtility.s_KeyboardControl;
            if (id == 0) return "";
            if (s_PassIdNames.TryGetValue(id, out string n)) return n;
            return s_PrevIdNames.TryGetValue(id, out n) ? n : "";
        }

        internal static object StateObject(Type t, int id, bool create)
        {
            if (t == null) throw new ArgumentNullException(nameof(t));
            if (s_StateObjects.TryGetValue((t, id), out object o)) return o;
            if (!create) return null;
            o = Activator.CreateInstance(t);
            if (o is TextEditor editor) editor.controlID = id;
            s_StateObjects[(t, id)] = o;
            return o;
        }

        internal static int NextOccurrence(string key)
        {
            s_KeyCounts.TryGetValue(key, out int n);
            s_KeyCounts[key] = n + 1;
            return n;
        }

        internal enum Phase { None, Down, Up }

        // Whether this control (by kind+text+occurrence in draw order) is the queued click's target, and which half
        // of the click it sees in this pass.
        internal static Phase Interact(string key, int occurrence, bool enabled, int id)
        {
            ClickTarget t = s_Click;
            if (t == null || t.PositionOnly || !InPass || t.Key != key || t.Occurrence != occurrence) return Phase.None;
            if (PassType != EventType.MouseDown && PassType != EventType.MouseUp) return Phase.None;
            if (!enabled) { t.SawDisabled = true; return Phase.None; }
            Event e = Event.current;
            if (PassType == EventType.MouseDown)
            {
                if (e.type != EventType.MouseDown) { t.SawConsumed = true; return Phase.None; }
                t.Armed = true; t.SawDisabled = false; GUIUtility.s_HotControl = id; e.Use();
                if (t.TextField) t.Fired = true;
                return Phase.Down;
            }
            if (!t.Armed || t.Fired) return Phase.None;
            if (e.type != EventType.MouseUp) { t.SawConsumed = true; return Phase.None; }
            t.Fired = true; GUIUtility.s_HotControl = 0; e.Use();
            return Phase.Up;
        }

        internal static bool TakeTypeFocus(string key, int occurrence, int id)
        {
            if (s_TypeFocusKey == null || s_TypeFocusKey != key || s_TypeFocusOccurrence != occurrence) return false;
            s_TypeFocusKey = null;
            GUIUtility.s_KeyboardControl = id;
            return true;
        }

        internal static string TypedText => s_TypeText;
        internal static void TypedTextApplied() { s_TypeApplied = true; }

        internal static bool SlideValue(string key, int occurrence, out float value)
        {
            foreach (SlideTarget s in s_Slides)
                if (s.Key == key && s.Occurrence == occurrence) { s.Applied = true; value = s.Value; return true; }
            value = 0; return false;
        }

        internal static void CheckTooltip(Rect rect, string tooltip)
        {
            if (string.IsNullOrEmpty(tooltip) || Event.current == null) return;
            if (rect.Contains(Event.current.mousePosition)) GUI.tooltip = tooltip;
        }

        internal static GuiControl Record(string kind, string text, string tooltip, Rect local, bool enabled, int id,
            bool clickable, string key, int occurrence, int index = 0, bool on = false, float value = 0)
        {
            if (!Recording || s_Frame == null) return null;
            var c = new GuiControl
            {
                Kind = kind, Text = text ?? "", Tooltip = tooltip ?? "", ScreenRect = LocalToScreenRect(local), Enabled = enabled,
                Name = NameOf(id), Index = index, On = on, Value = value, Clipped = IsClipped(local), Clickable = clickable,
                Key = key, Occurrence = occurrence, Id = id
            };
            s_Frame.Add(c);
            return c;
        }

        // Text drawn by labels, boxes, GUIStyle.Draw and similar.
        internal static void RecordDraw(string kind, Rect position, GUIContent content, bool on)
        {
            if (!InPass) return;
            CheckTooltip(position, content?.tooltip);
            if (!Recording) return;
            string text = content?.text ?? "";
            string tip = content?.tooltip ?? "";
            if (text.Length == 0 && tip.Length == 0) return;
            Record(kind, text, tip, position, GUI.enabled, 0, false, null, 0, 0, on);
        }

        // ------------------------------------------------------------------ clipping and coordinates

        struct Clip { public Vector2 Offset; public Rect RootClip; }
        static readonly List<Clip> s_Clips = new List<Clip>();
        static readonly Rect Unbounded = new Rect(-1e7f, -1e7f, 2e7f, 2e7f);

        internal sealed class ScrollState { public Rect Position, Clip, View; public Vector2 Scroll; public int ClipDepth; }
        internal static readonly List<ScrollState> s_ScrollStack = new List<ScrollState>();

        internal static Vector2 Offset => s_Clips.Count > 0 ? s_Clips[s_Clips.Count - 1].Offset : Vector2.zero;
        static Rect RootClip => s_Clips.Count > 0 ? s_Clips[s_Clips.Count - 1].RootClip : Unbounded;
        internal static int ClipDepth => s_Clips.Count;

        // Starts a clip region at `rect` (local coordinates); content inside is shifted by `contentShift`.
        internal static void PushClip(Rect rect, Vector2 contentShift)
        {
            Vector2 offset = Offset;
            Rect root = new Rect(rect.x + offset.x, rect.y + offset.y, rect.width, rect.height);
            Rect parent = RootClip;
            float xMin = Math.Max(root.xMin, parent.xMin), yMin = Math.Max(root.yMin, parent.yMin);
            float xMax = Math.Min(root.xMax, parent.xMax), yMax = Math.Min(root.yMax, parent.yMax);
            s_Clips.Add(new Clip
            {
                Offset = new Vector2(offset.x + rect.x + contentShift.x, offset.y + rect.y + contentShift.y),
                RootClip = new Rect(xMin, yMin, Math.Max(0, xMax - xMin), Math.Max(0, yMax - yMin))
            });
        }

        internal static void PopClip() { if (s_Clips.Count > 0) s_Clips.RemoveAt(s_Clips.Count - 1); }
        internal static void PopClipsTo(int depth) { while (s_Clips.Count > depth) s_Clips.RemoveAt(s_Clips.Count - 1); }

        internal static Vector2 Unclip(Vector2 local) => local + Offset;

        internal static Vector2 LocalToScreen(Vector2 local)
        {
            Vector2 root = local + Offset;
            Vector3 s = GUI.matrix.MultiplyPoint3x4(new Vector3(root.x, root.y, 0f));
            return new Vector2(s.x, s.y);
        }

        internal static Vector2 ScreenToLocal(Vector2 screen)
        {
            Vector3 r = GUI.matrix.inverse.MultiplyPoint3x4(new Vector3(screen.x, screen.y, 0f));
            return new Vector2(r.x, r.y) - Offset;
        }

        internal static Rect LocalToScreenRect(Rect local)
        {
            Vector2 a = LocalToScreen(new Vector2(local.xMin, local.yMin)), b = LocalToScreen(new Vector2(local.xMax, local.yMin));
            Vector2 c = LocalToScreen(new Vector2(local.xMin, local.yMax)), d = LocalToScreen(new Vector2(local.xMax, local.yMax));
            float xMin = Math.Min(Math.Min(a.x, b.x), Math.Min(c.x, d.x)), xMax = Math.Max(Math.Max(a.x, b.x), Math.Max(c.x, d.x));
            float yMin = Math.Min(Math.Min(a.y, b.y), Math.Min(c.y, d.y)), yMax = Math.Max(Math.Max(a.y, b.y), Math.Max(c.y, d.y));
            return new Rect(xMin, yMin, xMax - xMin, yMax - yMin);
        }

        static bool IsClipped(Rect local)
        {
            Rect clip = RootClip;
            Vector2 o = Offset;
            float xMin = local.xMin + o.x, yMin = local.yMin + o.y, xMax = local.xMax + o.x, yMax = local.yMax + o.y;
            return xMax <= clip.xMin || xMin >= clip.xMax || yMax <= clip.yMin || yMin >= clip.yMax;
        }

        // ------------------------------------------------------------------ default skin

        static GUISkin s_DefaultSkin;
        internal static GUISkin DefaultSkin
        {
            get
            {
                if (s_DefaultSkin == null) s_DefaultSkin = GUISkin.CreateDefault();
                return s_DefaultSkin;
            }
        }
    }

    // InputSystem key names → IMGUI KeyCode and the character a key types.
    static class KeyMap
    {
        static readonly Dictionary<string, KeyCode> Special = new Dictionary<string, KeyCode>(StringComparer.Ordinal)
        {
            ["Enter"] = KeyCode.Return, ["NumpadEnter"] = KeyCode.KeypadEnter, ["Backquote"] = KeyCode.BackQuote,
            ["LeftCtrl"] = KeyCode.LeftControl, ["RightCtrl"] = KeyCode.RightControl, ["LeftMeta"] = KeyCode.LeftWindows,
            ["RightMeta"] = KeyCode.RightWindows, ["LeftWindows"] = KeyCode.LeftWindows, ["RightWindows"] = KeyCode.RightWindows,
            ["LeftApple"] = KeyCode.LeftApple, ["RightApple"] = KeyCode.RightApple, ["LeftCommand"] = KeyCode.LeftCommand,
            ["RightCommand"] = KeyCode.RightCommand, ["ContextMenu"] = KeyCode.Menu, ["NumLock"] = KeyCode.Numlock,
            ["PrintScreen"] = KeyCode.Print, ["NumpadDivide"] = KeyCode.KeypadDivide, ["NumpadMultiply"] = KeyCode.KeypadMultiply,
            ["NumpadPlus"] = KeyCode.KeypadPlus, ["NumpadMinus"] = KeyCode.KeypadMinus, ["NumpadPeriod"] = KeyCode.KeypadPeriod,
            ["NumpadEquals"] = KeyCode.KeypadEquals, ["AltGr"] = KeyCode.AltGr, ["RightAlt"] = KeyCode.RightAlt,
        };

        internal static KeyCode ToKeyCode(string inputSystemKey)
        {
            if (string.IsNullOrEmpty(inputSystemKey)) return KeyCode.None;
            if (Special.TryGetValue(inputSystemKey, out KeyCode code)) return code;
            if (inputSystemKey.Length == 6 && inputSystemKey.StartsWith("Digit", StringComparison.Ordinal)) return KeyCode.Alpha0 + (inputSystemKey[5] - '0');
            if (inputSystemKey.Length == 7 && inputSystemKey.StartsWith("Numpad", StringComparison.Ordinal) && char.IsDigit(inputSystemKey[6]))
                return KeyCode.Keypad0 + (inputSystemKey[6] - '0');
            return Enum.TryParse(inputSystemKey, false, out code) ? code : KeyCode.None;
        }

        internal static char Character(KeyCode code)
        {
            // The character ignores modifiers. Letters always come out lower case, because
            // KeyCode.A to KeyCode.Z share the values of 'a' to 'z', and Shift never gives upper
            // case or shifted symbols, as real typing into Unity would.
            if (code >= KeyCode.A && code <= KeyCode.Z) return (char)code;
            if (code >= KeyCode.Alpha0 && code <= KeyCode.Alpha9) return (char)code;
            if (code >= KeyCode.Keypad0 && code <= KeyCode.Keypad9) return (char)('0' + (code - KeyCode.Keypad0));
            switch (code)
            {
                case KeyCode.Space: return ' ';
                case KeyCode.Return: case KeyCode.KeypadEnter: return '\n';
                case KeyCode.Tab: return '\t';
                case KeyCode.Minus: case KeyCode.KeypadMinus: return '-';
                case KeyCode.Equals: case KeyCode.KeypadEquals: return '=';
                case KeyCode.Comma: return ',';
                case KeyCode.Period: case KeyCode.KeypadPeriod: return '.';
                case KeyCode.Slash: case KeyCode.KeypadDivide: return '/';
                case KeyCode.Backslash: return '\\';
                case KeyCode.Semicolon: return ';';
                case KeyCode.Quote: return '\'';
                case KeyCode.BackQuote: return '`';
                case KeyCode.LeftBracket: return '[';
                case KeyCode.RightBracket: return ']';
                case KeyCode.KeypadMultiply: return '*';
                case KeyCode.KeypadPlus: return '+';
                default: return '\0';
            }
        }
    }
}
