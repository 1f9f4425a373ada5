// Stand-in for Unity's IMGUI (UnityEngine): GUI, GUIStyle, Event and friends, recording what the Repaint pass draws.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8, Used = 12 }

    public sealed class Event
    {
        public Event(EventType type) { this.type = type; }
        public static Event current { get; internal set; }
        public EventType type { get; set; }
        public int button { get; set; }
        public KeyCode keyCode { get; set; }
        public void Use() => type = EventType.Used;
    }

    public static class GUI
    {
        private static List<ScreenItem> _record;
        public static int depth { get; set; }
        public static Color color { get; set; } = Color.white;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;

        internal static void BeginCall(Event e, List<ScreenItem> record, int depthNow)
        {
            Event.current = e;
            _record = record;
            depth = depthNow;
            color = Color.white;
            matrix = Matrix4x4.identity;
        }
        internal static void EndCall()
        {
            Event.current = null;
            _record = null;
        }
    }

    public static class GUIUtility
    {
        public static int hotControl { get; set; }
        internal static void Clear() => hotControl = 0;
    }
}
