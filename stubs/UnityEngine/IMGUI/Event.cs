// Stand-in for Unity's IMGUI event: Event (the event of the current OnGUI pass).
using UnityEngine.StandIn;

namespace UnityEngine
{
    public sealed class Event
    {
        public static Event current { get; set; }

        EventType m_Type;
        Vector2 m_LocalMouse;
        // Host events carry the mouse in GUI screen space; mousePosition then reads it in the
        // current local GUI coordinates (inverse of GUI.matrix, groups, scroll views and windows).
        internal bool hostPositioned;
        internal Vector2 screenMouse;

        public Event() { }
        public Event(int displayIndex) { this.displayIndex = displayIndex; }
        public Event(Event other)
        {
            if (other == null) return;
            m_Type = other.m_Type; rawType = other.rawType; m_LocalMouse = other.m_LocalMouse; hostPositioned = other.hostPositioned;
            screenMouse = other.screenMouse; delta = other.delta; button = other.button; keyCode = other.keyCode; character = other.character;
            modifiers = other.modifiers; clickCount = other.clickCount; pressure = other.pressure; commandName = other.commandName;
            displayIndex = other.displayIndex;
        }

        internal Event(EventType type) { m_Type = type; rawType = type; }

        public EventType type { get => m_Type; set => m_Type = value; }
        public EventType rawType { get; private set; }
        public Vector2 mousePosition
        {
            get => hostPositioned ? GUIUtility.ScreenToGUIPoint(screenMouse) : m_LocalMouse;
            set { hostPositioned = false; m_LocalMouse = value; }
        }
        public Vector2 delta { get; set; }
        public int button { get; set; }
        public KeyCode keyCode { get; set; }
        public char character { get; set; }
        public EventModifiers modifiers { get; set; }
        public int clickCount { get; set; }
        public float pressure { get; set; }
        public string commandName { get; set; } = "";
        public int displayIndex { get; set; }

        public bool shift { get => Has(EventModifiers.Shift); set => Set(EventModifiers.Shift, value); }
        public bool control { get => Has(EventModifiers.Control); set => Set(EventModifiers.Control, value); }
        public bool alt { get => Has(EventModifiers.Alt); set => Set(EventModifiers.Alt, value); }
        public bool command { get => Has(EventModifiers.Command); set => Set(EventModifiers.Command, value); }
        public bool capsLock { get => Has(EventModifiers.CapsLock); set => Set(EventModifiers.CapsLock, value); }
        public bool numeric { get => Has(EventModifiers.Numeric); set => Set(EventModifiers.Numeric, value); }
        public bool functionKey => Has(EventModifiers.FunctionKey);

        public bool isKey => m_Type == EventType.KeyDown || m_Type == EventType.KeyUp;
        public bool isMouse => m_Type == EventType.MouseDown || m_Type == EventType.MouseUp || m_Type == EventType.MouseMove
            || m_Type == EventType.MouseDrag || m_Type == EventType.ContextClick;
        public bool isScrollWheel => m_Type == EventType.ScrollWheel;

        bool Has(EventModifiers m) => (modifiers & m) != 0;
        void Set(EventModifiers m, bool on) { if (on) modifiers |= m; else modifiers &= ~m; }

        public EventType GetTypeForControl(int controlID)
        {
            // Like Unity: while a control is hot, mouse events belong to it only.
            if (GUIUtility.hotControl == 0 || !isMouse) return m_Type;
            if (m_Type == EventType.MouseDown) return m_Type;
            return GUIUtility.hotControl == controlID ? m_Type : EventType.Ignore;
        }

        public void Use()
        {
            if (m_Type == EventType.Repaint || m_Type == EventType.Layout)
            {
                Debug.LogWarning("Event.Use() should not be called for events of type " + m_Type);
                return;
            }
            m_Type = EventType.Used;
        }

        public static Event KeyboardEvent(string key)
        {
            var e = new Event(EventType.KeyDown);
            if (string.IsNullOrEmpty(key)) return e;
            string k = key;
            while (k.Length > 1 && "^%#&".IndexOf(k[0]) >= 0)
            {
                if (k[0] == '^') e.control = true; else if (k[0] == '%') e.command = true; else if (k[0] == '#') e.shift = true; else e.alt = true;
                k = k.Substring(1);
            }
            if (k.Length == 1) { e.character = k[0]; char c = char.ToLowerInvariant(k[0]); if (c >= 'a' && c <= 'z') e.keyCode = (KeyCode)c; else if (c >= '0' && c <= '9') e.keyCode = (KeyCode)c; }
            else if (System.Enum.TryParse(k, true, out KeyCode code)) e.keyCode = code;
            return e;
        }

        public override string ToString() => "Event:" + m_Type + " mouse " + mousePosition + " key " + keyCode;
    }
}
