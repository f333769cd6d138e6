// Stand-in for the Unity engine's player loop: frames, Unity messages, coroutines, Invoke, and the host's clock and input.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>The host's handle on the engine: Frame runs one frame of every active behaviour.</summary>
    public static class Engine
    {
        internal static readonly List<GameObject> s_roots = new List<GameObject>();
        internal static int s_suspended;
        private static readonly List<CoroutineRun> s_coroutines = new List<CoroutineRun>();
        private static readonly List<(MonoBehaviour target, string method, float time)> s_invokes = new List<(MonoBehaviour, string, float)>();
        private static readonly Dictionary<(Type, string), MethodInfo> s_methods = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>Runs one frame: Start where due, Update, coroutines, Invoke calls; then input edges reset.</summary>
        public static void Frame(float deltaTime)
        {
            // No FixedUpdate or LateUpdate is sent and nothing is rendered; Unity also runs those
            // each frame.
            Time.Advance(deltaTime);
            var behaviours = ActiveBehaviours().ToList();
            foreach (var b in behaviours)
                if (!b.m_started && b.isActiveAndEnabled && b.m_awake) { b.m_started = true; Send(b, "Start"); }
            foreach (var b in behaviours)
                if (b.m_started && b.isActiveAndEnabled) Send(b, "Update");
            foreach (var run in s_coroutines.ToList())
                if (!run.owner || !run.owner.gameObject.activeInHierarchy) s_coroutines.Remove(run);
                else if (run.Ready()) run.Step();
            foreach (var inv in s_invokes.Where(i => i.time <= Time.time).ToList())
            {
                s_invokes.Remove(inv);
                if (inv.target) Send(inv.target, inv.method);
            }
            Input.EndFrame();
        }

        /// <summary>Destroys every object of the scene and forgets pending coroutines and invokes.</summary>
        public static void ClearScene()
        {
            foreach (var root in s_roots.ToList()) Object.Destroy(root);
            s_roots.Clear();
            s_coroutines.Clear();
            s_invokes.Clear();
        }

        internal static IEnumerable<GameObject> SceneRoots() { return s_roots; }

        private static IEnumerable<Behaviour> ActiveBehaviours()
        {
            foreach (var root in s_roots.ToList())
                foreach (var b in root.GetComponentsInChildren<Behaviour>()) yield return b;
        }

        internal static MethodInfo FindMethod(Type type, string name)
        {
            if (!s_methods.TryGetValue((type, name), out var m))
            {
                for (var t = type; t != null && m == null; t = t.BaseType)
                    m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .FirstOrDefault(x => x.Name == name && x.GetParameters().Length <= 1);
                s_methods[(type, name)] = m;
            }
            return m;
        }

        internal static void Send(Component c, string method, object arg = null)
        {
            var m = FindMethod(c.GetType(), method);
            if (m == null) return;
            try
            {
                m.Invoke(c, m.GetParameters().Length == 0 ? null : new[] { arg });
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException);
            }
        }

        internal static void Send(GameObject go, string method, object arg)
        {
            foreach (var c in go.m_components.ToList()) Send(c, method, arg);
        }

        internal static void Awaken(Behaviour b)
        {
            if (s_suspended > 0) return;
            if (!b.m_awake) { b.m_awake = true; Send(b, "Awake"); }
            if (b.enabled && !b.m_onEnabled && b.gameObject.activeInHierarchy) { b.m_onEnabled = true; Send(b, "OnEnable"); }
        }

        internal static void SetEnabled(Behaviour b, bool enabled)
        {
            if (enabled) Awaken(b);
            else if (b.m_onEnabled) { b.m_onEnabled = false; Send(b, "OnDisable"); }
        }

        internal static void HierarchyActivated(GameObject go, bool active)
        {
            if (s_suspended > 0) return;
            foreach (var b in go.GetComponentsInChildren<Behaviour>(true))
            {
                if (active && b.gameObject.activeInHierarchy) Awaken(b);
                else if (!active && b.m_onEnabled) { b.m_onEnabled = false; Send(b, "OnDisable"); }
            }
            if (!active) s_coroutines.RemoveAll(r => !r.owner || !r.owner.gameObject.activeInHierarchy);
        }

        internal static void Retire(Behaviour b)
        {
            if (b.m_onEnabled) { b.m_onEnabled = false; Send(b, "OnDisable"); }
            if (b.m_awake) Send(b, "OnDestroy");
            s_coroutines.RemoveAll(r => r.owner == b);
            s_invokes.RemoveAll(i => i.target == b);
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var run = new CoroutineRun(owner, routine);
            s_coroutines.Add(run);
            run.Step();
            return run.handle;
        }

        internal static void Invoke(MonoBehaviour target, string method, float delay) { s_invokes.Add((target, method, Time.time + delay)); }

        private class CoroutineRun
        {
            public readonly MonoBehaviour owner;
            public readonly Coroutine handle = new Coroutine();
            private readonly Stack<IEnumerator> m_stack = new Stack<IEnumerator>();
            private Func<bool> m_wait;

            public CoroutineRun(MonoBehaviour owner, IEnumerator routine)
            {
                this.owner = owner;
                m_stack.Push(routine);
            }

            public bool Ready() { return m_wait == null || m_wait(); }

            // Advances to the next yield that waits, entering nested enumerators and leaving finished ones.
            // An exception is logged and ends this coroutine, as the engine does.
            public void Step()
            {
                m_wait = null;
                while (m_stack.Count > 0)
                {
                    var top = m_stack.Peek();
                    bool more;
                    try { more = top.MoveNext(); }
                    catch (Exception e) { Debug.LogException(e); m_stack.Clear(); break; }
                    if (!more) { m_stack.Pop(); continue; }
                    var current = top.Current;
                    if (current is IEnumerator nested) { m_stack.Push(nested); continue; }
                    m_wait = WaitFor(current);
                    return;
                }
                handle.done = true;
                s_coroutines.Remove(this);
            }

            private static Func<bool> WaitFor(object current)
            {
                int frame = Time.frameCount;
                switch (current)
                {
                    case Coroutine c: return () => c.done;
                    case CustomYieldInstruction y: return () => !y.keepWaiting;
                    case AsyncOperation op: return () => op.isDone && Time.frameCount > frame;
                    // null, WaitForEndOfFrame and any other object resume in the next frame's
                    // coroutine pass. Unity resumes WaitForEndOfFrame at the end of the current
                    // frame.
                    default: return () => Time.frameCount > frame;
                }
            }
        }
    }

    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal bool done;
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current { get { return null; } }
        public bool MoveNext() { return keepWaiting; }
        public void Reset() { }
    }

    public class AsyncOperation : YieldInstruction
    {
        public virtual bool isDone { get; internal set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine) { return Engine.StartCoroutine(this, routine); }
        public void Invoke(string methodName, float time) { Engine.Invoke(this, methodName, time); }
        public static void print(object message) { Debug.Log(message); }
    }

    public static class Time
    {
        public static float deltaTime { get; private set; }
        public static float time { get; private set; }
        public static float realtimeSinceStartup { get; private set; }
        public static int frameCount { get; private set; }

        internal static void Advance(float dt)
        {
            deltaTime = dt;
            time += dt;
            // Advances by the frame's delta, like time; Unity's realtimeSinceStartup follows the
            // wall clock.
            realtimeSinceStartup += dt;
            frameCount++;
        }
    }

    public enum KeyCode { None = 0, Escape = 27, Mouse0 = 323 }

    /// <summary>Input state that the host sets before a frame; the Down and Up edges last one frame.</summary>
    public static class Input
    {
        private static readonly HashSet<KeyCode> s_held = new HashSet<KeyCode>(), s_last = new HashSet<KeyCode>();

        public static Vector3 mousePosition { get; set; }

        public static void SetKey(KeyCode key, bool down)
        {
            if (down) s_held.Add(key); else s_held.Remove(key);
        }

        public static bool GetKey(KeyCode key) { return s_held.Contains(key); }
        public static bool GetKeyDown(KeyCode key) { return s_held.Contains(key) && !s_last.Contains(key); }
        public static bool GetMouseButton(int button) { return GetKey(KeyCode.Mouse0 + button); }
        public static bool GetMouseButtonDown(int button) { return GetKeyDown(KeyCode.Mouse0 + button); }

        internal static void EndFrame()
        {
            s_last.Clear();
            s_last.UnionWith(s_held);
        }
    }

    public static class SleepTimeout
    {
        public const int NeverSleep = -1;
    }

    public static class Screen
    {
        public static int sleepTimeout { get; set; }
    }

    public enum RuntimePlatform { OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, IPhonePlayer = 8, Android = 11 }

    public enum LogType { Error = 0, Assert = 1, Warning = 2, Log = 3, Exception = 4 }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;

        public static string dataPath { get; set; } = System.IO.Path.GetFullPath("Assets");
        private static string s_streamingAssetsPath;
        public static string streamingAssetsPath { get { return s_streamingAssetsPath ?? dataPath + "/StreamingAssets"; } set { s_streamingAssetsPath = value; } }
        public static string persistentDataPath { get; set; } = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "restaurant-game");
        /// <summary>
        /// Settable, and WindowsEditor by default; Unity's platform is read-only and reports where
        /// the player runs.
        /// </summary>
        public static RuntimePlatform platform { get; set; } = RuntimePlatform.WindowsEditor;
        public static string identifier { get; set; } = "com.example.game";

        internal static void Log(string condition, string stackTrace, LogType type)
        {
            logMessageReceived?.Invoke(condition, stackTrace, type);
        }
    }

    public static class Debug
    {
        public static void Log(object message) { Write(message, LogType.Log); }
        public static void LogWarning(object message) { Write(message, LogType.Warning); }
        public static void LogError(object message) { Write(message, LogType.Error); }
        public static void LogException(Exception exception) { Write(exception, LogType.Exception); }

        private static void Write(object message, LogType type)
        {
            var text = message == null ? "Null" : message.ToString();
            Console.WriteLine(type == LogType.Log ? text : type + ": " + text);
            // Handlers get an empty stack trace, where Unity can pass the call stack.
            Application.Log(text, string.Empty, type);
        }
    }

    public static class SystemInfo
    {
        public static string deviceUniqueIdentifier { get; } = ReadMachineId();

        private static string ReadMachineId()
        {
            foreach (var file in new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" })
                if (System.IO.File.Exists(file)) return System.IO.File.ReadAllText(file).Trim();
            return Environment.MachineName;
        }
    }

    public static class Resources
    {
        public static AsyncOperation UnloadUnusedAssets()
        {
            GC.Collect();
            // Collects at once and returns an operation that is already done; Unity's unloading
            // finishes on a later frame.
            return new AsyncOperation();
        }
    }

    public sealed class Canvas : Behaviour
    {
        /// <summary>
        /// Empty: no canvas layout is rebuilt, unlike Unity's.
        /// </summary>
        public static void ForceUpdateCanvases() { }
    }
}
