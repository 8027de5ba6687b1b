// Stand-in for the Unity Input System package: Key, Keyboard, Mouse and their controls, driven by UnityEngine.StandIn.InputHost.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None = 0, Space = 1, Enter = 2, Tab = 3, Backquote = 4, Quote = 5, Semicolon = 6, Comma = 7, Period = 8,
        Slash = 9, Backslash = 10, LeftBracket = 11, RightBracket = 12, Minus = 13, Equals = 14,
        A = 15, B = 16, C = 17, D = 18, E = 19, F = 20, G = 21, H = 22, I = 23, J = 24, K = 25, L = 26, M = 27,
        N = 28, O = 29, P = 30, Q = 31, R = 32, S = 33, T = 34, U = 35, V = 36, W = 37, X = 38, Y = 39, Z = 40,
        Digit1 = 41, Digit2 = 42, Digit3 = 43, Digit4 = 44, Digit5 = 45, Digit6 = 46, Digit7 = 47, Digit8 = 48, Digit9 = 49, Digit0 = 50,
        LeftShift = 51, RightShift = 52, LeftAlt = 53, RightAlt = 54, LeftCtrl = 55, RightCtrl = 56, LeftMeta = 57, RightMeta = 58,
        ContextMenu = 59, Escape = 60, LeftArrow = 61, RightArrow = 62, UpArrow = 63, DownArrow = 64, Backspace = 65,
        PageDown = 66, PageUp = 67, Home = 68, End = 69, Insert = 70, Delete = 71, CapsLock = 72, NumLock = 73,
        PrintScreen = 74, ScrollLock = 75, Pause = 76, NumpadEnter = 77, NumpadDivide = 78, NumpadMultiply = 79,
        NumpadPlus = 80, NumpadMinus = 81, NumpadPeriod = 82, NumpadEquals = 83,
        Numpad0 = 84, Numpad1 = 85, Numpad2 = 86, Numpad3 = 87, Numpad4 = 88, Numpad5 = 89, Numpad6 = 90, Numpad7 = 91, Numpad8 = 92, Numpad9 = 93,
        F1 = 94, F2 = 95, F3 = 96, F4 = 97, F5 = 98, F6 = 99, F7 = 100, F8 = 101, F9 = 102, F10 = 103, F11 = 104, F12 = 105,
        OEM1 = 106, OEM2 = 107, OEM3 = 108, OEM4 = 109, OEM5 = 110, IMESelected = 111
    }

    public abstract class InputControl
    {
        public string name { get; internal set; }
        public string displayName { get; internal set; }
        public string path => "/" + (device?.name ?? "") + "/" + name;
        public InputDevice device { get; internal set; }
        public abstract object ReadValueAsObject();
        public override string ToString() => GetType().Name + ":" + path;
    }
    public abstract class InputControl<TValue> : InputControl where TValue : struct
    {
        public abstract TValue ReadValue();
        public TValue value => ReadValue();
        public override object ReadValueAsObject() => ReadValue();
    }

    public abstract class InputDevice
    {
        public string name { get; internal set; }
        public string displayName => name;
        public bool enabled => true;
        public bool added => true;
        public int deviceId { get; internal set; }
        public double lastUpdateTime => Time.realtimeSinceStartupAsDouble;
        public void MakeCurrent() { }
    }

    public class Keyboard : InputDevice
    {
        private static Keyboard s_Current = new Keyboard();
        public static Keyboard current => s_Current;
        private readonly KeyControl[] m_Keys;
        public const int KeyCount = 111;

        internal Keyboard()
        {
            name = "Keyboard"; deviceId = 1;
            m_Keys = new KeyControl[KeyCount];
            for (int i = 1; i <= KeyCount; i++)
            {
                var k = (Key)i;
                m_Keys[i - 1] = new KeyControl(k) { device = this, name = KeyName(k), displayName = k.ToString() };
            }
            anyKey = new AnyKeyControl(this) { device = this, name = "anyKey", displayName = "Any Key" };
        }
        internal static void ResetDevice() { s_Current = new Keyboard(); }
        private static string KeyName(Key k)
        {
            string s = k.ToString();
            return char.ToLowerInvariant(s[0]) + s.Substring(1);
        }

        public KeyControl this[Key key]
        {
            get
            {
                int i = (int)key;
                if (i <= 0 || i > KeyCount) throw new ArgumentOutOfRangeException(nameof(key));
                return m_Keys[i - 1];
            }
        }
        public IReadOnlyList<KeyControl> allKeys => m_Keys;
        public AnyKeyControl anyKey { get; }
        public event Action<char> onTextInput;
        internal void RaiseText(char c) => onTextInput?.Invoke(c);

        public KeyControl spaceKey => this[Key.Space];
        public KeyControl enterKey => this[Key.Enter];
        public KeyControl tabKey => this[Key.Tab];
        public KeyControl backquoteKey => this[Key.Backquote];
        public KeyControl quoteKey => this[Key.Quote];
        public KeyControl semicolonKey => this[Key.Semicolon];
        public KeyControl commaKey => this[Key.Comma];
        public KeyControl periodKey => this[Key.Period];
        public KeyControl slashKey => this[Key.Slash];
        public KeyControl backslashKey => this[Key.Backslash];
        public KeyControl leftBracketKey => this[Key.LeftBracket];
        public KeyControl rightBracketKey => this[Key.RightBracket];
        public KeyControl minusKey => this[Key.Minus];
        public KeyControl equalsKey => this[Key.Equals];
        public KeyControl aKey => this[Key.A]; public KeyControl bKey => this[Key.B]; public KeyControl cKey => this[Key.C];
        public KeyControl dKey => this[Key.D]; public KeyControl eKey => this[Key.E]; public KeyControl fKey => this[Key.F];
        public KeyControl gKey => this[Key.G]; public KeyControl hKey => this[Key.H]; public KeyControl iKey => this[Key.I];
        public KeyControl jKey => this[Key.J]; public KeyControl kKey => this[Key.K]; public KeyControl lKey => this[Key.L];
        public KeyControl mKey => this[Key.M]; public KeyControl nKey => this[Key.N]; public KeyControl oKey => this[Key.O];
        public KeyControl pKey => this[Key.P]; public KeyControl qKey => this[Key.Q]; public KeyControl rKey => this[Key.R];
        public KeyControl sKey => this[Key.S]; public KeyControl tKey => this[Key.T]; public KeyControl uKey => this[Key.U];
        public KeyControl vKey => this[Key.V]; public KeyControl wKey => this[Key.W]; public KeyControl xKey => this[Key.X];
        public KeyControl yKey => this[Key.Y]; public KeyControl zKey => this[Key.Z];
        public KeyControl digit1Key => this[Key.Digit1]; public KeyControl digit2Key => this[Key.Digit2]; public KeyControl digit3Key => this[Key.Digit3];
        public KeyControl digit4Key => this[Key.Digit4]; public KeyControl digit5Key => this[Key.Digit5]; public KeyControl digit6Key => this[Key.Digit6];
        public KeyControl digit7Key => this[Key.Digit7]; public KeyControl digit8Key => this[Key.Digit8]; public KeyControl digit9Key => this[Key.Digit9];
        public KeyControl digit0Key => this[Key.Digit0];
        public KeyControl leftShiftKey => this[Key.LeftShift]; public KeyControl rightShiftKey => this[Key.RightShift];
        public KeyControl leftAltKey => this[Key.LeftAlt]; public KeyControl rightAltKey => this[Key.RightAlt];
        public KeyControl leftCtrlKey => this[Key.LeftCtrl]; public KeyControl rightCtrlKey => this[Key.RightCtrl];
        public KeyControl leftMetaKey => this[Key.LeftMeta]; public KeyControl rightMetaKey => this[Key.RightMeta];
        public KeyControl contextMenuKey => this[Key.ContextMenu];
        public KeyControl escapeKey => this[Key.Escape];
        public KeyControl leftArrowKey => this[Key.LeftArrow]; public KeyControl rightArrowKey => this[Key.RightArrow];
        public KeyControl upArrowKey => this[Key.UpArrow]; public KeyControl downArrowKey => this[Key.DownArrow];
        public KeyControl backspaceKey => this[Key.Backspace];
        public KeyControl pageDownKey => this[Key.PageDown]; public KeyControl pageUpKey => this[Key.PageUp];
        public KeyControl homeKey => this[Key.Home]; public KeyControl endKey => this[Key.End];
        public KeyControl insertKey => this[Key.Insert]; public KeyControl deleteKey => this[Key.Delete];
        public KeyControl capsLockKey => this[Key.CapsLock]; public KeyControl numLockKey => this[Key.NumLock];
        public KeyControl printScreenKey => this[Key.PrintScreen]; public KeyControl scrollLockKey => this[Key.ScrollLock];
        public KeyControl pauseKey => this[Key.Pause];
        public KeyControl numpadEnterKey => this[Key.NumpadEnter]; public KeyControl numpadDivideKey => this[Key.NumpadDivide];
        public KeyControl numpadMultiplyKey => this[Key.NumpadMultiply]; public KeyControl numpadPlusKey => this[Key.NumpadPlus];
        public KeyControl numpadMinusKey => this[Key.NumpadMinus]; public KeyControl numpadPeriodKey => this[Key.NumpadPeriod];
        public KeyControl numpadEqualsKey => this[Key.NumpadEquals];
        public KeyControl numpad0Key => this[Key.Numpad0]; public KeyControl numpad1Key => this[Key.Numpad1]; public KeyControl numpad2Key => this[Key.Numpad2];
        public KeyControl numpad3Key => this[Key.Numpad3]; public KeyControl numpad4Key => this[Key.Numpad4]; public KeyControl numpad5Key => this[Key.Numpad5];
        public KeyControl numpad6Key => this[Key.Numpad6]; public KeyControl numpad7Key => this[Key.Numpad7]; public KeyControl numpad8Key => this[Key.Numpad8];
        public KeyControl numpad9Key => this[Key.Numpad9];
        public KeyControl f1Key => this[Key.F1]; public KeyControl f2Key => this[Key.F2]; public KeyControl f3Key => this[Key.F3];
        public KeyControl f4Key => this[Key.F4]; public KeyControl f5Key => this[Key.F5]; public KeyControl f6Key => this[Key.F6];
        public KeyControl f7Key => this[Key.F7]; public KeyControl f8Key => this[Key.F8]; public KeyControl f9Key => this[Key.F9];
        public KeyControl f10Key => this[Key.F10]; public KeyControl f11Key => this[Key.F11]; public KeyControl f12Key => this[Key.F12];
        public ButtonControl shiftKey => new ModifierControl(this, Key.LeftShift, Key.RightShift, "shift");
        public ButtonControl ctrlKey => new ModifierControl(this, Key.LeftCtrl, Key.RightCtrl, "ctrl");
        public ButtonControl altKey => new ModifierControl(this, Key.LeftAlt, Key.RightAlt, "alt");

        private sealed class ModifierControl : ButtonControl
        {
            private readonly Keyboard m_K; private readonly Key m_A, m_B;
            public ModifierControl(Keyboard k, Key a, Key b, string n) { m_K = k; m_A = a; m_B = b; name = n; displayName = n; device = k; }
            internal override bool Pressed => m_K[m_A].isPressed || m_K[m_B].isPressed;
            internal override bool Down => m_K[m_A].wasPressedThisFrame || m_K[m_B].wasPressedThisFrame;
            internal override bool Up => m_K[m_A].wasReleasedThisFrame || m_K[m_B].wasReleasedThisFrame;
        }
    }

    public class Mouse : InputDevice
    {
        private static Mouse s_Current = new Mouse();
        public static Mouse current => s_Current;
        internal readonly StateButton[] m_Buttons;
        internal Mouse()
        {
            name = "Mouse"; deviceId = 2;
            m_Buttons = new[] { new StateButton("leftButton", this), new StateButton("rightButton", this), new StateButton("middleButton", this),
                new StateButton("forwardButton", this), new StateButton("backButton", this) };
            position = new Vector2Control(() => StandIn.InputHost.MousePosition) { name = "position", device = this };
            scroll = new Vector2Control(() => StandIn.InputHost.s_ScrollThisFrame) { name = "scroll", device = this };
            delta = new Vector2Control(() => StandIn.InputHost.s_MouseDelta) { name = "delta", device = this };
        }
        internal static void ResetDevice() { s_Current = new Mouse(); }
        public ButtonControl leftButton => m_Buttons[0];
        public ButtonControl rightButton => m_Buttons[1];
        public ButtonControl middleButton => m_Buttons[2];
        public ButtonControl forwardButton => m_Buttons[3];
        public ButtonControl backButton => m_Buttons[4];
        public Vector2Control position { get; }
        public Vector2Control scroll { get; }
        public Vector2Control delta { get; }
        public void WarpCursorPosition(Vector2 position) => StandIn.InputHost.MousePosition = position;
    }

    /// <summary>A button whose state the host drives (used for keys and mouse buttons).</summary>
    internal sealed class StateButton : ButtonControl
    {
        internal bool m_Pressed, m_Down, m_Up;
        public StateButton(string n, InputDevice d) { name = n; displayName = n; device = d; }
        internal override bool Pressed => m_Pressed;
        internal override bool Down => m_Down;
        internal override bool Up => m_Up;
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl : InputControl<float>
    {
        public float pressPoint = -1f;
        public static float s_GlobalDefaultButtonPressPoint = 0.5f;
        internal virtual bool Pressed => false;
        internal virtual bool Down => false;
        internal virtual bool Up => false;
        public bool isPressed => Pressed;
        public bool wasPressedThisFrame => Down;
        public bool wasReleasedThisFrame => Up;
        public bool wasPerformedThisFrame => Down;
        public bool wasReleasedThisDynamicUpdate => Up;
        public bool IsPressed(float buttonPressPoint = 0) => Pressed;
        public override float ReadValue() => Pressed ? 1f : 0f;
    }

    public class KeyControl : ButtonControl
    {
        internal bool m_Pressed, m_Down, m_Up;
        public KeyControl() { }
        internal KeyControl(Key key) { keyCode = key; }
        public Key keyCode { get; set; }
        public int scanCode => (int)keyCode;
        internal override bool Pressed => m_Pressed;
        internal override bool Down => m_Down;
        internal override bool Up => m_Up;
    }

    public class AnyKeyControl : ButtonControl
    {
        private readonly Keyboard m_Keyboard;
        internal AnyKeyControl(Keyboard k) { m_Keyboard = k; }
        internal override bool Pressed => m_Keyboard.allKeys.Any(k => k.isPressed);
        internal override bool Down => m_Keyboard.allKeys.Any(k => k.wasPressedThisFrame);
        internal override bool Up => m_Keyboard.allKeys.Any(k => k.wasReleasedThisFrame);
    }

    public class Vector2Control : InputControl<Vector2>
    {
        private readonly Func<Vector2> m_Read;
        public Vector2Control() { m_Read = () => Vector2.zero; }
        internal Vector2Control(Func<Vector2> read) { m_Read = read; }
        public override Vector2 ReadValue() => m_Read();
        public AxisControl x => new AxisControl(() => m_Read().x) { name = "x", device = device };
        public AxisControl y => new AxisControl(() => m_Read().y) { name = "y", device = device };
    }

    public class AxisControl : InputControl<float>
    {
        private readonly Func<float> m_Read;
        public AxisControl() { m_Read = () => 0f; }
        internal AxisControl(Func<float> read) { m_Read = read; }
        public override float ReadValue() => m_Read();
    }
}

namespace UnityEngine.StandIn
{
    using UnityEngine.InputSystem;

    /// <summary>Keyboard and mouse driven by the host between frames.</summary>
    public static class InputHost
    {
        private struct KeyEvent { public Key Key; public bool Down; }
        private static readonly List<KeyEvent> s_KeyEvents = new List<KeyEvent>();
        private static readonly List<Key> s_AutoRelease = new List<Key>();
        private static readonly List<Key> s_ReleaseAfterNextFrame = new List<Key>();
        private static readonly List<(int Button, bool Down)> s_MouseEvents = new List<(int, bool)>();
        private static readonly List<int> s_MouseAutoRelease = new List<int>();
        private static readonly List<int> s_MouseReleaseAfterNextFrame = new List<int>();
        private static readonly List<Key> s_KeysDown = new List<Key>();
        private static Vector2 s_MousePosition, s_LastMousePosition, s_PendingScroll;
        internal static Vector2 s_ScrollThisFrame, s_MouseDelta;

        /// <summary>Key held from the next frame: wasPressedThisFrame is true in that frame.</summary>
        public static void Press(Key key) { if (key != Key.None) s_KeyEvents.Add(new KeyEvent { Key = key, Down = true }); }
        /// <summary>Key released: wasReleasedThisFrame is true in the next frame.</summary>
        public static void Release(Key key) { if (key != Key.None) s_KeyEvents.Add(new KeyEvent { Key = key, Down = false }); }
        /// <summary>Press now, released automatically after the next frame.</summary>
        public static void Tap(Key key) { Press(key); if (key != Key.None) s_AutoRelease.Add(key); }
        public static bool IsHeld(Key key) => key != Key.None && Keyboard.current[key].isPressed;

        public static void MousePress(int button) => s_MouseEvents.Add((button, true));
        public static void MouseRelease(int button) => s_MouseEvents.Add((button, false));
        public static void MouseClick(int button) { MousePress(button); s_MouseAutoRelease.Add(button); }
        /// <summary>Screen pixels, origin bottom-left like Unity.</summary>
        public static Vector2 MousePosition { get => s_MousePosition; set => s_MousePosition = value; }
        /// <summary>Scroll delta delivered in the next frame (then reset to zero).</summary>
        public static Vector2 Scroll { get => s_PendingScroll; set => s_PendingScroll = value; }
        /// <summary>Keys whose wasPressedThisFrame is true in the current (last run) frame, in press order.</summary>
        public static IReadOnlyList<Key> KeysDownThisFrame => s_KeysDown;

        internal static void Reset()
        {
            s_KeyEvents.Clear(); s_AutoRelease.Clear(); s_ReleaseAfterNextFrame.Clear();
            s_MouseEvents.Clear(); s_MouseAutoRelease.Clear(); s_MouseReleaseAfterNextFrame.Clear(); s_KeysDown.Clear();
            s_MousePosition = s_LastMousePosition = s_PendingScroll = s_ScrollThisFrame = s_MouseDelta = Vector2.zero;
            Keyboard.ResetDevice(); Mouse.ResetDevice();
        }

        /// <summary>Frame start: events queued since the last frame become this frame's state.</summary>
        internal static void BeginFrame()
        {
            var kb = Keyboard.current;
            foreach (var k in kb.allKeys) { k.m_Down = false; k.m_Up = false; }
            s_KeysDown.Clear();
            foreach (var e in s_KeyEvents)
            {
                var k = kb[e.Key];
                if (e.Down)
                {
                    if (!k.m_Pressed) { k.m_Down = true; s_KeysDown.Add(e.Key); }
                    k.m_Pressed = true;
                }
                else if (k.m_Pressed) { k.m_Pressed = false; k.m_Up = true; }
            }
            s_KeyEvents.Clear();
            s_ReleaseAfterNextFrame.AddRange(s_AutoRelease);
            s_AutoRelease.Clear();

            var mouse = Mouse.current;
            foreach (var b in mouse.m_Buttons) { b.m_Down = false; b.m_Up = false; }
            foreach (var (button, down) in s_MouseEvents)
            {
                if (button < 0 || button >= mouse.m_Buttons.Length) continue;
                var b = mouse.m_Buttons[button];
                if (down) { if (!b.m_Pressed) b.m_Down = true; b.m_Pressed = true; }
                else if (b.m_Pressed) { b.m_Pressed = false; b.m_Up = true; }
            }
            s_MouseEvents.Clear();
            s_MouseReleaseAfterNextFrame.AddRange(s_MouseAutoRelease);
            s_MouseAutoRelease.Clear();

            s_ScrollThisFrame = s_PendingScroll; s_PendingScroll = Vector2.zero;
            s_MouseDelta = s_MousePosition - s_LastMousePosition; s_LastMousePosition = s_MousePosition;
        }

        /// <summary>Frame end: taps/clicks pressed in this frame are released for the next one.</summary>
        internal static void EndFrame()
        {
            foreach (var k in s_ReleaseAfterNextFrame) Release(k);
            s_ReleaseAfterNextFrame.Clear();
            foreach (var b in s_MouseReleaseAfterNextFrame) MouseRelease(b);
            s_MouseReleaseAfterNextFrame.Clear();
        }
    }
}
