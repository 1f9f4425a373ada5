// Stand-in for Unity's player loop (UnityEngine): the host driver Engine, messages, coroutines, Time, Random, Debug, Application.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    // One drawn control of the last frame's Repaint pass (Rect in screen pixels, top-left origin).
    public struct ScreenItem
    {
        public string Kind;
        public Rect Rect;
        public string Text;
        public string Texture;
        public override string ToString() => $"{Kind} {Rect} \"{Text}\"" + (Texture != null ? " [" + Texture + "]" : "");
    }

    // The host's part of the engine (not a Unity API): runs frames, feeds input, keeps the screen record.
    public static class Engine
    {
        internal enum Msg { Awake, OnEnable, Start, FixedUpdate, Update, LateUpdate, OnGUI, OnDisable, OnDestroy, OnApplicationQuit }

        private static readonly Dictionary<Type, MethodInfo[]> Methods = new Dictionary<Type, MethodInfo[]>();
        // Behaviours in [DefaultExecutionOrder] order, then creation order.
        private static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        private static readonly List<Object> PendingDestroy = new List<Object>();
        private static readonly List<(Object obj, float at)> TimedDestroy = new List<(Object, float)>();
        private static List<ScreenItem> _screen = new List<ScreenItem>();

        public static IReadOnlyList<ScreenItem> Screen => _screen;
        public static string PersistentDataPath { get; set; } = Path.Combine(Path.GetTempPath(), "GnomesData");

        public static void SetScreen(int width, int height)
        {
            UnityEngine.Screen.width = width;
            UnityEngine.Screen.height = height;
        }
        public static void PressKey(KeyCode key) => Input.Queue(key, 0f);
        public static void HoldKey(KeyCode key, float seconds) => Input.Queue(key, seconds);
        // screenPoint is in GUI coordinates (top-left origin, like the screen record).
        public static void Click(Vector2 screenPoint, int button) => Input.QueueClick(screenPoint, button);

        // Runs one frame of dt seconds.
        public static void Step(float dt)
        {
            Time.Advance(dt);
            List<Event> events = Input.BeginFrame();

            MonoBehaviour[] list = Behaviours.ToArray();
            foreach (MonoBehaviour mb in list)
                if (!mb.started && mb.isActiveAndEnabled)
                {
                    mb.started = true;
                    Send(mb, Msg.Start);
                }
            while (Time.fixedTime + Time.fixedDeltaTime <= Time.time)
            {
                Time.BeginFixed();
                Run(list, Msg.FixedUpdate);
                Time.EndFixed();
            }
            Run(list, Msg.Update);
            Coroutine.Tick(false);
            Run(list, Msg.LateUpdate);

            var record = new List<ScreenItem>();
            RunGui(list, new Event(EventType.Layout), null);
            foreach (Event e in events) RunGui(list, e, null);
            RunGui(list, new Event(EventType.Repaint), record);
            UIElements.UIDocument.Record(record);
            _screen = record;

            Coroutine.Tick(true);
            for (int i = TimedDestroy.Count - 1; i >= 0; i--)
                if (TimedDestroy[i].at <= Time.time)
                {
                    PendingDestroy.Add(TimedDestroy[i].obj);
                    TimedDestroy.RemoveAt(i);
                }
            DestroyPending();
        }

        // Destroys every object, clears time, input, the screen record and the host's walkable ground.
        public static void Reset()
        {
            foreach (GameObject go in GameObject.All.ToArray())
                if (go.transform.parent == null) go.DestroyNow();
            foreach (Object o in new List<Object>(Object.Live.Values)) o.DestroyNow();
            Behaviours.Clear();
            PendingDestroy.Clear();
            TimedDestroy.Clear();
            Coroutine.Clear();
            Time.Clear();
            Input.Clear();
            GUIUtility.Clear();
            _screen = new List<ScreenItem>();
            AI.NavMesh.RemoveAllNavMeshData();
        }

        // The host's quit: Application.quitting, OnApplicationQuit, then every object is destroyed.
        public static void Quit()
        {
            Application.RaiseQuitting();
            foreach (MonoBehaviour mb in Behaviours.ToArray()) Send(mb, Msg.OnApplicationQuit);
            Reset();
        }

        private static void Run(MonoBehaviour[] list, Msg msg)
        {
            foreach (MonoBehaviour mb in list)
                if (mb.started && mb.isActiveAndEnabled) Send(mb, msg);
        }

        private static void RunGui(MonoBehaviour[] list, Event e, List<ScreenItem> record)
        {
            var guis = new List<MonoBehaviour>();
            foreach (MonoBehaviour mb in list)
                if (Find(mb.GetType())[(int)Msg.OnGUI] != null) guis.Add(mb);
            // Lower GUI.depth is in front: it draws last and sees input events first.
            guis.Sort((a, b) => e.type == EventType.Repaint ? b.guiDepth.CompareTo(a.guiDepth) : a.guiDepth.CompareTo(b.guiDepth));
            foreach (MonoBehaviour mb in guis)
            {
                if (!mb.started || !mb.isActiveAndEnabled) continue;
                GUI.BeginCall(e, record, mb.guiDepth, mb);
                Send(mb, Msg.OnGUI);
                mb.guiDepth = GUI.depth;
                GUI.EndCall();
            }
        }

        private static void DestroyPending()
        {
            while (PendingDestroy.Count > 0)
            {
                Object[] batch = PendingDestroy.ToArray();
                PendingDestroy.Clear();
                foreach (Object o in batch)
                    if (o) o.DestroyNow();
            }
        }

        internal static void QueueDestroy(Object obj, float t)
        {
            if (t > 0f) TimedDestroy.Add((obj, Time.time + t));
            else if (!PendingDestroy.Contains(obj)) PendingDestroy.Add(obj);
        }

        internal static void Add(MonoBehaviour mb)
        {
            var attr = mb.GetType().GetCustomAttribute<DefaultExecutionOrder>(true);
            mb.order = attr?.order ?? 0;
            int i = Behaviours.Count;
            while (i > 0 && Behaviours[i - 1].order > mb.order) i--;
            Behaviours.Insert(i, mb);
        }
        internal static void Remove(MonoBehaviour mb)
        {
            Behaviours.Remove(mb);
            Coroutine.StopAll(mb);
        }

        // Awake (once) and OnEnable of a component whose GameObject is active.
        internal static void Wake(Component c)
        {
            if (!c.awoken)
            {
                c.awoken = true;
                Send(c, Msg.Awake);
            }
            if (c is Behaviour b && b.enabled && !b.destroyed && b.gameObject.activeInHierarchy) Send(b, Msg.OnEnable);
        }

        // Instantiated trees wake once they are complete.
        internal static void Awaken(GameObject go)
        {
            if (go.activeInHierarchy) ActiveChanged(go, true);
        }

        // The tree under go became active or inactive in the hierarchy.
        internal static void ActiveChanged(GameObject go, bool now)
        {
            foreach (Component c in go.components.ToArray())
            {
                if (c.destroyed) continue;
                if (now) Wake(c);
                else if (c is Behaviour b && b.enabled && b.awoken)
                {
                    Send(b, Msg.OnDisable);
                    if (b is MonoBehaviour mb) Coroutine.StopAll(mb);
                }
            }
            Transform t = go.transform;
            for (int i = 0; i < t.childCount; i++)
            {
                GameObject child = t.GetChild(i).gameObject;
                if (child.activeSelf) ActiveChanged(child, now);
            }
        }

        internal static void Send(Object target, Msg msg)
        {
            MethodInfo m = Find(target.GetType())[(int)msg];
            if (m == null) return;
            try
            {
                object r = m.Invoke(target, null);
                if (r is IEnumerator routine && target is MonoBehaviour mb) mb.StartCoroutine(routine);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
            }
        }

        private static MethodInfo[] Find(Type type)
        {
            if (Methods.TryGetValue(type, out MethodInfo[] found)) return found;
            string[] names = Enum.GetNames(typeof(Msg));
            found = new MethodInfo[names.Length];
            for (int i = 0; i < names.Length; i++)
                for (Type t = type; t != null && t.Assembly != typeof(Engine).Assembly && found[i] == null; t = t.BaseType)
                    found[i] = t.GetMethod(names[i], BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                        null, Type.EmptyTypes, null);
            Methods[type] = found;
            return found;
        }
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed class WaitForSecondsRealtime : YieldInstruction
    {
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        private static readonly List<Coroutine> Running = new List<Coroutine>();

        private readonly MonoBehaviour _owner;
        private readonly Stack<IEnumerator> _stack = new Stack<IEnumerator>();
        private float _untilTime = float.NegativeInfinity, _untilRealtime = float.NegativeInfinity;
        private bool _endOfFrame;
        private Coroutine _waitFor;
        internal bool done;

        private Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            _owner = owner;
            _stack.Push(routine);
        }

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine(owner, routine);
            Running.Add(c);
            c.Advance();
            return c;
        }

        internal void Stop()
        {
            done = true;
            Running.Remove(this);
        }
        internal static void StopAll(MonoBehaviour owner)
        {
            foreach (Coroutine c in Running.ToArray())
                if (c._owner == (object)owner) c.Stop();
        }
        internal static void Clear() => Running.Clear();

        // Resumes the coroutines whose wait is over (the end-of-frame ones when endOfFrame).
        internal static void Tick(bool endOfFrame)
        {
            foreach (Coroutine c in Running.ToArray())
            {
                if (c.done || c._endOfFrame != endOfFrame) continue;
                if (c._waitFor != null && !c._waitFor.done) continue;
                if (Time.time < c._untilTime || Time.realtimeSinceStartup < c._untilRealtime) continue;
                c.Advance();
            }
        }

        private void Advance()
        {
            _waitFor = null;
            _endOfFrame = false;
            _untilTime = _untilRealtime = float.NegativeInfinity;
            while (!done)
            {
                if (!_owner || !_owner.gameObject.activeInHierarchy) { Stop(); return; }
                IEnumerator top = _stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    Stop();
                    return;
                }
                if (!more)
                {
                    _stack.Pop();
                    if (_stack.Count == 0) Stop();
                    continue;
                }
                switch (top.Current)
                {
                    case IEnumerator nested: _stack.Push(nested); continue;
                    case Coroutine other: _waitFor = other; break;
                    case WaitForSeconds w: _untilTime = Time.time + w.seconds; break;
                    case WaitForSecondsRealtime w: _untilRealtime = Time.realtimeSinceStartup + w.waitTime; break;
                    case WaitForEndOfFrame _: _endOfFrame = true; break;
                }
                return;
            }
        }
    }

    public static class Time
    {
        private static bool _inFixed;
        private static float _time, _deltaTime;

        public static float time => _inFixed ? fixedTime : _time;
        public static float deltaTime => _inFixed ? fixedDeltaTime : _deltaTime;
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float realtimeSinceStartup { get; private set; }
        public static float fixedTime { get; private set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; private set; }

        internal static void Advance(float dt)
        {
            frameCount++;
            unscaledDeltaTime = dt;
            unscaledTime += dt;
            // realtimeSinceStartup advances by the host's dt for each Step rather than by
            // wall-clock time as in Unity, so a realtime wait lasts exactly the summed dt of the
            // steps it spans.
            realtimeSinceStartup += dt;
            // deltaTime is dt times timeScale with no upper limit, unlike Unity, which caps it at
            // Time.maximumDeltaTime; so one Step of dt 1 at fixedDeltaTime 0.02 runs all 50 fixed
            // updates it covers.
            _deltaTime = dt * timeScale;
            _time += _deltaTime;
        }
        internal static void BeginFixed() { fixedTime += fixedDeltaTime; _inFixed = true; }
        internal static void EndFixed() => _inFixed = false;
        internal static void Clear()
        {
            _time = _deltaTime = unscaledTime = unscaledDeltaTime = realtimeSinceStartup = fixedTime = 0f;
            frameCount = 0;
            timeScale = 1f;
            fixedDeltaTime = 0.02f;
        }
    }

    public static class Random
    {
        // xorshift128 seeded through splitmix32.
        private static uint _a, _b, _c, _d;
        static Random() { InitState(1); }

        public static void InitState(int seed)
        {
            uint s = (uint)seed;
            _a = Mix(ref s); _b = Mix(ref s); _c = Mix(ref s); _d = Mix(ref s);
        }
        private static uint Mix(ref uint s)
        {
            uint z = s += 0x9E3779B9u;
            z = (z ^ (z >> 16)) * 0x85EBCA6Bu;
            z = (z ^ (z >> 13)) * 0xC2B2AE35u;
            return z ^ (z >> 16);
        }
        private static uint Next()
        {
            uint t = _a ^ (_a << 11);
            _a = _b; _b = _c; _c = _d;
            return _d = _d ^ (_d >> 19) ^ t ^ (t >> 8);
        }

        // In [0, 1], both ends included.
        public static float value => (Next() & 0x7FFFFFu) / (float)0x7FFFFF;
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;
        public static int Range(int minInclusive, int maxExclusive)
        {
            if (minInclusive == maxExclusive) return minInclusive;
            if (minInclusive < maxExclusive) return minInclusive + (int)(Next() % (uint)(maxExclusive - minInclusive));
            return minInclusive - (int)(Next() % (uint)(minInclusive - maxExclusive));
        }
        public static Vector3 onUnitSphere
        {
            get
            {
                float z = Range(-1f, 1f), a = Range(0f, 2f * Mathf.PI), r = Mathf.Sqrt(1f - z * z);
                return new Vector3(r * Mathf.Cos(a), r * Mathf.Sin(a), z);
            }
        }
        public static Vector3 insideUnitSphere => onUnitSphere * Mathf.Pow(value, 1f / 3f);
        public static Vector2 insideUnitCircle
        {
            get
            {
                float a = Range(0f, 2f * Mathf.PI), r = Mathf.Sqrt(value);
                return new Vector2(r * Mathf.Cos(a), r * Mathf.Sin(a));
            }
        }
        public static Quaternion rotation
        {
            get
            {
                float u1 = value, u2 = value * 2f * Mathf.PI, u3 = value * 2f * Mathf.PI;
                float s1 = Mathf.Sqrt(1f - u1), s2 = Mathf.Sqrt(u1);
                return new Quaternion(s1 * Mathf.Sin(u2), s1 * Mathf.Cos(u2), s2 * Mathf.Sin(u3), s2 * Mathf.Cos(u3));
            }
        }
    }

    public static class Debug
    {
        /// <summary>
        /// Messages go to standard output with a level prefix rather than to Unity's console and
        /// player log.
        /// </summary>
        public static void Log(object message) => Console.Out.WriteLine("[Info:Unity] " + message);
        public static void LogWarning(object message) => Console.Out.WriteLine("[Warning:Unity] " + message);
        public static void LogError(object message) => Console.Out.WriteLine("[Error:Unity] " + message);
        public static void LogException(Exception exception) => Console.Out.WriteLine("[Error:Unity] " + exception);
    }

    public static class Application
    {
        public static event Action quitting;
        /// <summary>
        /// The path is the host's Engine.PersistentDataPath, a folder under the system temp
        /// directory unless the host sets it, not the platform folder Unity picks.
        /// </summary>
        public static string persistentDataPath => Engine.PersistentDataPath;
        internal static void RaiseQuitting() => quitting?.Invoke();
    }
}
