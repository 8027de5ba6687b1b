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
        public override string ToString() => GetType().Name + ":" + path;
    }
    public abstract class InputControl<TValue> : InputControl where TValue : struct
    {
        public abstract TValue ReadValue();
        public TValue value => ReadValue();
    }

    public abstract class InputDevice
    {
        public string name { get; internal set; }
        public int deviceId { get; internal set; }
    }

    public class Keyboard : InputDevice
    {
        private static Keyboard s_Current = new Keyboard();
        /// <summary>
        /// Always gives a keyboard in this stub, unlike the Input System, where Keyboard.current is
        /// null when no keyboard device has been added.
        /// </summary>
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
                // Display names here are the enum names, so Digit1 shows as "Digit1", whereas the
                // Input System takes a key's display name from the active keyboard layout, where
                // Digit1 shows as "1".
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
        public KeyControl enterKey => this[Key.Enter];
        public KeyControl eKey => this[Key.E]; public KeyControl fKey => this[Key.F];
        public KeyControl qKey => this[Key.Q]; public KeyControl rKey => this[Key.R];
        public KeyControl escapeKey => this[Key.Escape];
        public KeyControl pageDownKey => this[Key.PageDown]; public KeyControl pageUpKey => this[Key.PageUp];
        public KeyControl numpadEnterKey => this[Key.NumpadEnter];
        public KeyControl f8Key => this[Key.F8];
    }

    public class Mouse : InputDevice
    {
        private static Mouse s_Current = new Mouse();
        /// <summary>
        /// As with Keyboard.current, this stub never gives null, while the Input System gives null
        /// when there is no mouse.
        /// </summary>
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
        /// <summary>
        /// Only the left and right buttons are exposed here, although m_Buttons holds five; the
        /// Input System's Mouse also has middleButton, forwardButton and backButton properties.
        /// </summary>
        public ButtonControl leftButton => m_Buttons[0];
        public ButtonControl rightButton => m_Buttons[1];
        public Vector2Control position { get; }
        public Vector2Control scroll { get; }
        public Vector2Control delta { get; }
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
        /// <summary>
        /// In this stub a plain ButtonControl reads nothing from a device, so it is never pressed
        /// and ReadValue gives 0; in the Input System the value comes from the device state. Only
        /// StateButton, KeyControl and AnyKeyControl override these.
        /// </summary>
        internal virtual bool Pressed => false;
        internal virtual bool Down => false;
        internal virtual bool Up => false;
        public bool isPressed => Pressed;
        public bool wasPressedThisFrame => Down;
        public bool wasReleasedThisFrame => Up;
        public override float ReadValue() => Pressed ? 1f : 0f;
    }

    public class KeyControl : ButtonControl
    {
        internal bool m_Pressed, m_Down, m_Up;
        public KeyControl() { }
        internal KeyControl(Key key) { keyCode = key; }
        public Key keyCode { get; set; }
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
        /// <summary>
        /// A Vector2Control made with this constructor always reads (0, 0), unlike the Input
        /// System, where the value comes from its x and y child controls.
        /// </summary>
        public Vector2Control() { m_Read = () => Vector2.zero; }
        internal Vector2Control(Func<Vector2> read) { m_Read = read; }
        public override Vector2 ReadValue() => m_Read();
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

        public static void MousePress(int button) => s_MouseEvents.Add((button, true));
        public static void MouseRelease(int button) => s_MouseEvents.Add((button, false));
        public static void MouseClick(int button) { MousePress(button); s_MouseAutoRelease.Add(button); }
        /// <summary>Screen pixels, origin bottom-left like Unity.</summary>
        public static Vector2 MousePosition { get => s_MousePosition; set => s_MousePosition = value; }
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
