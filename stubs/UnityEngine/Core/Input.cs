// Stand-in for Unity's Input, Screen, Cursor and KeyCode (UnityEngine), fed by the host's queue in Engine.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Screen
    {
        /// <summary>
        /// The size stays 1920 by 1080 unless the host calls Engine.SetScreen, unlike Unity, which
        /// reports the real window or display.
        /// </summary>
        public static int width { get; internal set; } = 1920;
        public static int height { get; internal set; } = 1080;
    }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
    }

    public static class Input
    {
        private static readonly List<(KeyCode key, float seconds)> Queued = new List<(KeyCode, float)>();
        private static readonly Queue<(Vector2 pos, int button)> Clicks = new Queue<(Vector2, int)>();
        // Held keys with the unscaled time of their release (a press releases on the next frame).
        private static readonly Dictionary<KeyCode, float> Held = new Dictionary<KeyCode, float>();
        private static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>(), Up = new HashSet<KeyCode>();
        private static Vector2 _guiMouse;

        // GUI coordinates of the mouse (top-left origin), as Event.mousePosition sees it.
        internal static Vector2 GuiMouse => _guiMouse;

        /// <summary>
        /// Key and mouse state comes only from the host's Engine.PressKey, HoldKey and Click queue,
        /// never from a device as in Unity.
        /// </summary>
        public static bool GetKey(KeyCode key) => Held.ContainsKey(key) || Down.Contains(key);
        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);
        public static bool GetKeyUp(KeyCode key) => Up.Contains(key);

        internal static void Queue(KeyCode key, float seconds) => Queued.Add((key, seconds));
        internal static void QueueClick(Vector2 pos, int button) => Clicks.Enqueue((pos, button));

        // Applies the queue to this frame's key states; returns the IMGUI events of the frame.
        internal static List<Event> BeginFrame()
        {
            var events = new List<Event>();
            Down.Clear();
            Up.Clear();
            foreach (var pair in new List<KeyValuePair<KeyCode, float>>(Held))
                if (Time.unscaledTime >= pair.Value)
                {
                    Held.Remove(pair.Key);
                    Up.Add(pair.Key);
                    if (pair.Key < KeyCode.Mouse0) events.Add(new Event(EventType.KeyUp));
                }
            foreach (var (key, seconds) in Queued)
            {
                if (Held.ContainsKey(key)) continue;
                Held[key] = seconds > 0f ? Time.unscaledTime + seconds : 0f;
                Down.Add(key);
                events.Add(new Event(EventType.KeyDown));
            }
            Queued.Clear();
            if (Clicks.Count > 0)
            {
                var (pos, button) = Clicks.Dequeue();
                _guiMouse = pos;
                KeyCode k = KeyCode.Mouse0 + button;
                Down.Add(k);
                Up.Add(k);
                events.Add(new Event(EventType.MouseDown) { button = button });
                events.Add(new Event(EventType.MouseUp) { button = button });
            }
            return events;
        }

        internal static void Clear()
        {
            Queued.Clear();
            Clicks.Clear();
            Held.Clear();
            Down.Clear();
            Up.Clear();
            _guiMouse = Vector2.zero;
            Cursor.visible = true;
        }
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Quote = 39, Comma = 44, Minus = 45, Period = 46, Slash = 47,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Semicolon = 59, Equals = 61, LeftBracket = 91, Backslash = 92, RightBracket = 93, BackQuote = 96,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod, KeypadDivide, KeypadMultiply, KeypadMinus, KeypadPlus, KeypadEnter, KeypadEquals,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        Numlock = 300, CapsLock, ScrollLock, RightShift, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6
    }
}
