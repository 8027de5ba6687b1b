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
        public int clickCount { get; set; }

        public void Use()
        {
            if (m_Type == EventType.Repaint || m_Type == EventType.Layout)
            {
                Debug.LogWarning("Event.Use() should not be called for events of type " + m_Type);
                return;
            }
            m_Type = EventType.Used;
        }

        public override string ToString() => "Event:" + m_Type + " mouse " + mousePosition + " key " + keyCode;
    }
}
