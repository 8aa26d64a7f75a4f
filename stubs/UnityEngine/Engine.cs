// Stand-in for the Unity engine's player loop, time, input and screen (not the real engine): the host
// calls Engine.Frame() once a frame; behaviours get FixedUpdate, physics, Start, Update, LateUpdate,
// OnGUI for each input event, then pending destroys run.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Engine
    {
        public const float Step = 0.02f;
        public static readonly List<GameObject> Objects = new List<GameObject>();
        internal static readonly List<Object> PendingDestroys = new List<Object>();
        private static readonly List<Event> Events = new List<Event>();
        private static readonly Dictionary<(Type, string), MethodInfo> Methods = new Dictionary<(Type, string), MethodInfo>();
        private static GameObject _holder;

        // Prefabs live under this inactive object, so their Awake never runs.
        public static GameObject Holder
        {
            get
            {
                if (!_holder)
                {
                    _holder = new GameObject("PrefabHolder");
                    _holder.SetActive(false);
                }
                return _holder;
            }
        }

        // A fresh, empty world at time 100 s; prefabs, like assets, stay.
        public static void Reset()
        {
            foreach (var go in Objects.ToArray())
                if (go && go.transform.parent == null && go != _holder)
                    go.DestroyNow();
            PendingDestroys.Clear();
            Events.Clear();
            Time.time = 100f;
            Time.deltaTime = Step;
            Input.Clear();
        }

        public static void QueueEvent(Event e) => Events.Add(e);

        public static void Frame()
        {
            Time.time += Step;
            Time.deltaTime = Step;
            // Exactly one FixedUpdate pass runs per frame, and a new behaviour gets its first
            // FixedUpdate before its Start, while Unity runs zero or several fixed steps per frame
            // and calls Start first.
            foreach (var b in Live())
                Call(b, "FixedUpdate");
            foreach (var body in Live<Rigidbody>())
                body.Integrate(Step);
            foreach (var b in Live())
            {
                if (!b.started && b)
                {
                    b.started = true;
                    Call(b, "Start");
                }
            }
            foreach (var b in Live())
                Call(b, "Update");
            foreach (var b in Live())
                Call(b, "LateUpdate");
            var events = Events.ToList();
            Events.Clear();
            foreach (var e in events)
            {
                GuiPass(new Event { type = EventType.Layout, mousePosition = e.mousePosition });
                GuiPass(e);
            }
            GuiPass(new Event { type = EventType.Layout });
            GuiPass(new Event { type = EventType.Repaint });
            var destroys = PendingDestroys.ToList();
            PendingDestroys.Clear();
            foreach (var obj in destroys)
                Object.DestroyImmediate(obj);
            Input.EndFrame();
        }

        private static void GuiPass(Event e)
        {
            GUI.BeginPass(e);
            foreach (var b in Live())
                Call(b, "OnGUI");
            GUI.EndPass();
        }

        private static IEnumerable<MonoBehaviour> Live() => Live<MonoBehaviour>().Where(b => b.enabled);

        private static List<T> Live<T>() where T : Component
        {
            var list = new List<T>();
            foreach (var go in Objects.ToArray())
                if (go && go.activeInHierarchy)
                    foreach (var c in go.components.ToArray())
                        if (c is T t && c.awoken)
                            list.Add(t);
            return list;
        }

        internal static void AwakeHierarchy(GameObject go)
        {
            if (!go || !go.activeInHierarchy)
                return;
            foreach (var c in go.components.ToArray())
            {
                if (c.awoken || !c)
                    continue;
                c.awoken = true;
                Call(c, "Awake");
            }
            foreach (var child in go.transform.children.ToArray())
                AwakeHierarchy(child.gameObject);
        }

        // Calls a message method by name, private too, on a live component.
        internal static void Call(Component c, string method)
        {
            if (method != "OnDestroy" && (!c || (c is Behaviour b && !b.enabled && method != "Awake")))
                return;
            var key = (c.GetType(), method);
            if (!Methods.TryGetValue(key, out var info))
            {
                for (var t = c.GetType(); t != null && info == null; t = t.BaseType)
                    info = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                        null, Type.EmptyTypes, null);
                Methods[key] = info;
            }
            info?.Invoke(c, null);
        }
    }

    public static class Time
    {
        /// <summary>
        /// Starts at 100 seconds here and again after Engine.Reset, while Unity's time starts at 0.
        /// </summary>
        public static float time { get; internal set; } = 100f;
        public static float deltaTime { get; internal set; } = Engine.Step;
        /// <summary>
        /// Always 0.02 and read-only, unlike Unity, where fixedDeltaTime can be set.
        /// </summary>
        public static float fixedDeltaTime => Engine.Step;
        /// <summary>
        /// There is no time scale here, so the unscaled values always equal the scaled ones, which
        /// Unity keeps apart when timeScale is not 1.
        /// </summary>
        public static float unscaledTime => time;
        public static float unscaledDeltaTime => deltaTime;
    }

    public static class Screen
    {
        /// <summary>
        /// A fixed 1920 by 1080 whatever the host's window is, while Unity reports the real size.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    // Keys pressed this frame and held; mouse buttons are KeyCode Mouse0..Mouse2.
    public static class Input
    {
        private static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> Tapped = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> Up = new HashSet<KeyCode>();

        // The wheel's turn this frame, set by the host.
        public static float scrollWheel { get; set; }

        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);
        public static bool GetKey(KeyCode key) => Held.Contains(key);
        public static bool GetKeyUp(KeyCode key) => Up.Contains(key);

        // Down for the next frame and held until Release (tap: released after that frame).
        public static void Press(KeyCode key, bool tap)
        {
            Down.Add(key);
            Held.Add(key);
            if (tap)
                Tapped.Add(key);
            if (key < KeyCode.Mouse0)
                Engine.QueueEvent(new Event { type = EventType.KeyDown, keyCode = key });
        }

        public static void Release(KeyCode key)
        {
            if (Held.Remove(key))
                Up.Add(key);
        }

        internal static void EndFrame()
        {
            Down.Clear();
            Up.Clear();
            scrollWheel = 0f;
            foreach (var key in Tapped)
                Release(key);
            Tapped.Clear();
        }

        internal static void Clear()
        {
            EndFrame();
            Held.Clear();
            Up.Clear();
        }
    }
}
