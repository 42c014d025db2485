// Stand-in for the Unity player loop: MonoBehaviour messages, coroutines, deferred destruction,
// Time, Debug (stdout and KSP.log) and Application. The host stand-in (stubs/Host) calls
// Player.Frame once per frame and Player.Quit at the end.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Player
    {
        private static readonly HashSet<Object> live = new HashSet<Object>();
        private static readonly List<(Object target, float time)> pendingDestroy = new List<(Object, float)>();
        private static readonly List<Coroutine> routines = new List<Coroutine>();
        private static readonly List<(MonoBehaviour owner, string method, float time)> invokes = new List<(MonoBehaviour, string, float)>();
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        private static TextWriter log;

        public static IEnumerable<Object> Live => live.Where(o => !o.destroyed).ToList();
        public static bool Quitting { get; private set; }

        /// <summary>Opens KSP.log; Debug lines go to stdout and to this file.</summary>
        public static void OpenLog(string path)
        {
            log?.Dispose();
            log = new StreamWriter(path, false) { AutoFlush = true };
        }

        internal static void Write(string kind, string message)
        {
            string line = "[" + kind + " " + DateTime.Now.ToString("HH:mm:ss.fff") + "] " + message;
            lock (live) {
                Console.WriteLine(line);
                log?.WriteLine(line);
            }
            Application.Raise(message, kind);
        }

        internal static void Register(Object o) { lock (live) live.Add(o); }
        internal static void Unregister(Object o) { lock (live) live.Remove(o); }

        internal static void QueueDestroy(Object target, float delay) =>
            pendingDestroy.Add((target, Time.time + delay));

        internal static MethodInfo Message(Type type, string name)
        {
            lock (messages) {
                if (messages.TryGetValue((type, name), out MethodInfo found)) return found;
                for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType) {
                    found = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic |
                        BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                    if (found != null) break;
                }
                messages[(type, name)] = found;
                return found;
            }
        }

        /// <summary>Calls a message such as Awake or Update; an exception is logged as Unity does.</summary>
        public static object Send(Behaviour target, string name)
        {
            MethodInfo method = Message(target.GetType(), name);
            if (method == null) return null;
            try {
                return method.Invoke(target, null);
            } catch (TargetInvocationException error) {
                Debug.LogException(error.InnerException);
            }
            return null;
        }

        internal static void Activate(Behaviour behaviour)
        {
            if (!behaviour.gameObject.activeInHierarchy) return;
            if (!behaviour.awoken) {
                behaviour.awoken = true;
                Send(behaviour, "Awake");
            }
            if (behaviour.enabled && !behaviour.destroyed) Send(behaviour, "OnEnable");
        }

        private static List<MonoBehaviour> Running() =>
            live.OfType<MonoBehaviour>().Where(b => b.awoken && b.isActiveAndEnabled).ToList();

        private static void Each(string message)
        {
            foreach (MonoBehaviour behaviour in Running())
                if (behaviour.isActiveAndEnabled) Send(behaviour, message);
        }

        /// <summary>One frame: Start, FixedUpdate, Update, coroutines, LateUpdate, OnGUI, destroys.</summary>
        public static void Frame()
        {
            foreach (MonoBehaviour behaviour in Running()) {
                if (behaviour.started || !behaviour.isActiveAndEnabled) continue;
                behaviour.started = true;
                if (Send(behaviour, "Start") is IEnumerator routine) behaviour.StartCoroutine(routine);
            }
            // This runs exactly one FixedUpdate per frame, whatever the elapsed time, whereas
            // Unity runs zero or more fixed steps per frame to keep pace with fixedDeltaTime.
            Each("FixedUpdate");
            Resume(typeof(WaitForFixedUpdate));
            Each("Update");
            foreach (var call in invokes.Where(i => i.time <= Time.time).ToList()) {
                invokes.Remove(call);
                if (call.owner != null) call.owner.GetType().GetMethod(call.method, BindingFlags.Instance |
                    BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(call.owner, null);
            }
            Resume(null);
            Each("LateUpdate");
            GUI.RunFrame(Running());
            Resume(typeof(WaitForEndOfFrame));
            FlushDestroyed(false);
            Time.Advance();
        }

        public static void FlushDestroyed(bool all)
        {
            foreach (var entry in pendingDestroy.ToList()) {
                if (!all && entry.time > Time.time) continue;
                pendingDestroy.Remove(entry);
                entry.target.DestroyNow();
            }
        }

        /// <summary>Destroys every object not marked DontDestroyOnLoad, as a scene load does.</summary>
        public static void UnloadScene()
        {
            foreach (GameObject gameObject in live.OfType<GameObject>().Where(g => !g.destroyed &&
                    g.transform.parent == null && !g.dontDestroyOnLoad).ToList())
                gameObject.DestroyNow();
            FlushDestroyed(true);
        }

        /// <summary>The quit sequence: OnApplicationQuit, Application.quitting, then OnDestroy of all.</summary>
        public static void Quit()
        {
            Quitting = true;
            foreach (MonoBehaviour behaviour in live.OfType<MonoBehaviour>().Where(b => b.awoken && !b.destroyed).ToList())
                Send(behaviour, "OnApplicationQuit");
            Application.RaiseQuitting();
            foreach (GameObject gameObject in live.OfType<GameObject>().Where(g => !g.destroyed && g.transform.parent == null).ToList())
                gameObject.DestroyNow();
            FlushDestroyed(true);
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var coroutine = new Coroutine(owner, routine);
            routines.Add(coroutine);
            coroutine.Step();
            return coroutine;
        }

        internal static void StopCoroutine(Coroutine routine) { if (routine != null) routine.Finished = true; }
        internal static void StopCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            foreach (Coroutine c in routines.Where(c => c.Owner == owner && c.Root == routine)) c.Finished = true;
        }
        internal static void StopAllCoroutines(MonoBehaviour owner)
        {
            foreach (Coroutine c in routines.Where(c => c.Owner == owner)) c.Finished = true;
        }
        internal static void Invoke(MonoBehaviour owner, string method, float time) => invokes.Add((owner, method, Time.time + time));
        internal static void CancelInvoke(MonoBehaviour owner) => invokes.RemoveAll(i => i.owner == owner);

        private static void Resume(Type phase)
        {
            foreach (Coroutine coroutine in routines.ToList()) {
                if (coroutine.Finished || (object)coroutine.Owner != null && (coroutine.Owner.destroyed ||
                        !coroutine.Owner.gameObject.activeInHierarchy)) {
                    routines.Remove(coroutine);
                    coroutine.Finished = true;
                    continue;
                }
                if (coroutine.Ready(phase)) coroutine.Step();
            }
            routines.RemoveAll(c => c.Finished);
        }

        /// <summary>Runs coroutines started outside a frame (tests) until they finish or frames run out.</summary>
        public static bool RunUntil(Func<bool> done, int frames = 1000)
        {
            for (int i = 0; i < frames && !done(); i++) Frame();
            return done();
        }
    }

    public class YieldInstruction { }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForFixedUpdate : YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }
    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private readonly float until;
        public WaitForSecondsRealtime(float time) { until = Time.realtimeSinceStartup + time; }
        public override bool keepWaiting => Time.realtimeSinceStartup < until;
    }
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public void Reset() { }
    }
    public sealed class WaitUntil : CustomYieldInstruction
    {
        private readonly Func<bool> predicate;
        public WaitUntil(Func<bool> predicate) { this.predicate = predicate; }
        public override bool keepWaiting => !predicate();
    }
    public sealed class WaitWhile : CustomYieldInstruction
    {
        private readonly Func<bool> predicate;
        public WaitWhile(Func<bool> predicate) { this.predicate = predicate; }
        public override bool keepWaiting => predicate();
    }

    public partial class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; protected internal set; } = true;
        public float progress => isDone ? 1f : 0f;
        public int priority { get; set; }
        public bool allowSceneActivation { get; set; } = true;
        public event Action<AsyncOperation> completed;
        protected internal void Complete() { isDone = true; completed?.Invoke(this); }
    }

    public sealed class Coroutine : YieldInstruction
    {
        private readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        private object waitingOn;
        private float resumeAt;
        internal readonly MonoBehaviour Owner;
        internal readonly IEnumerator Root;
        internal bool Finished;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            Owner = owner;
            Root = routine;
            stack.Push(routine);
        }

        internal bool Ready(Type phase)
        {
            switch (waitingOn) {
            case WaitForFixedUpdate _: return phase == typeof(WaitForFixedUpdate);
            case WaitForEndOfFrame _: return phase == typeof(WaitForEndOfFrame);
            case WaitForSeconds _: return phase == null && Time.time >= resumeAt;
            case Coroutine other: return phase == null && other.Finished;
            case AsyncOperation operation: return phase == null && operation.isDone;
            default: return phase == null;
            }
        }

        internal void Step()
        {
            waitingOn = null;
            while (stack.Count > 0) {
                IEnumerator top = stack.Peek();
                bool more;
                try {
                    more = top.MoveNext();
                } catch (Exception error) {
                    Debug.LogException(error);
                    Finished = true;
                    return;
                }
                if (!more) { stack.Pop(); continue; }
                object current = top.Current;
                if (current is IEnumerator nested && !(current is CustomYieldInstruction waiting && !waiting.keepWaiting)) {
                    stack.Push(nested);
                    continue;
                }
                if (current is CustomYieldInstruction) continue;
                waitingOn = current;
                if (current is WaitForSeconds seconds) resumeAt = Time.time + seconds.seconds;
                return;
            }
            Finished = true;
        }
    }

    public static partial class Time
    {
        private static readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
        public static float deltaTime { get; internal set; } = 0.02f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float unscaledDeltaTime => deltaTime;
        public static float time { get; private set; }
        public static double timeAsDouble => time;
        public static float unscaledTime => time;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; private set; }
        public static float realtimeSinceStartup => (float)clock.Elapsed.TotalSeconds;
        public static double realtimeSinceStartupAsDouble => clock.Elapsed.TotalSeconds;
        /// <summary>
        /// Time moves by a fixed deltaTime each frame, not by the real time elapsed. timeScale is
        /// never applied, so scaled and unscaled time are the same here, unlike Unity.
        /// </summary>
        internal static void Advance() { frameCount++; time += deltaTime; }
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static partial class Debug
    {
        public static void Log(object message) => Player.Write("LOG", message?.ToString() ?? "Null");
        public static void Log(object message, Object context) => Log(message);
        public static void LogWarning(object message) => Player.Write("WRN", message?.ToString() ?? "Null");
        public static void LogWarning(object message, Object context) => LogWarning(message);
        public static void LogError(object message) => Player.Write("ERR", message?.ToString() ?? "Null");
        public static void LogError(object message, Object context) => LogError(message);
        public static void LogException(Exception exception) => Player.Write("EXC", exception.GetType().FullName + ": " + exception);
        public static void LogException(Exception exception, Object context) => LogException(exception);
        public static void LogFormat(string format, params object[] args) => Log(string.Format(format, args));
        public static void LogWarningFormat(string format, params object[] args) => LogWarning(string.Format(format, args));
        public static void LogErrorFormat(string format, params object[] args) => LogError(string.Format(format, args));
        public static bool isDebugBuild => false;
    }

    public enum RuntimePlatform { OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, LinuxPlayer = 13, LinuxEditor = 16 }

    public static partial class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        public static event Action quitting;
        public static event Func<bool> wantsToQuit;
        // Measured against the Windows player.
        public static RuntimePlatform platform => RuntimePlatform.WindowsPlayer;
        public static bool isPlaying => true;
        public static bool isEditor => false;
        public static bool isBatchMode => true;
        public static bool runInBackground { get; set; }
        public static int targetFrameRate { get; set; } = -1;
        public static string dataPath { get; set; } = "";
        public static string persistentDataPath { get; set; } = "";
        public static string streamingAssetsPath => Path.Combine(dataPath, "StreamingAssets");
        public static string temporaryCachePath => Path.GetTempPath();
        public static string version => "1.12.5";
        public static string unityVersion => "2019.4.18f1";
        public static string productName => "Kerbal Space Program";
        public static void Quit() => Player.Quit();

        internal static void Raise(string message, string kind)
        {
            LogType type = kind == "WRN" ? LogType.Warning : kind == "ERR" ? LogType.Error :
                kind == "EXC" ? LogType.Exception : LogType.Log;
            // The stack trace is always passed empty, whereas Unity fills it in for errors and
            // exceptions.
            logMessageReceived?.Invoke(message, "", type);
        }

        internal static void RaiseQuitting()
        {
            // The result of wantsToQuit is ignored, so no handler can cancel the quit, whereas in
            // Unity a handler returning false cancels it.
            wantsToQuit?.Invoke();
            if (quitting == null) return;
            foreach (Action handler in quitting.GetInvocationList()) {
                try { handler(); } catch (Exception error) { Debug.LogException(error); }
            }
        }
    }
}
