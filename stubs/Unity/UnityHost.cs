// Stand-in for the Unity engine's player loop (UnityHost is the stand-in's own host-facing class; Unity has none)
// and for CoreModule's Time, Debug, Application and Cursor. The host calls UnityHost.Frame(deltaSeconds) once per
// frame: it advances Time, runs pending Start, Update, the main-thread queue (await continuations, Invoke),
// coroutines and LateUpdate of active enabled behaviours, then carries out pending Destroy (OnDisable/OnDestroy).
// Main thread: the first thread that touches the engine (creates an Object or calls UnityHost) becomes it, and
// then whichever thread calls Frame/Pump; a single-threaded SynchronizationContext is installed as current there,
// so `await` in the plug-in resumes on the main thread, run when Frame (or Pump) pumps it.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    public static class UnityHost
    {
        static MainThreadContext s_context;
        static Thread s_main;
        static readonly List<Behaviour> s_behaviours = new List<Behaviour>();
        static readonly List<Object> s_destroy = new List<Object>();
        static readonly List<(MonoBehaviour target, string method, float at)> s_later = new List<(MonoBehaviour, string, float)>();
        static readonly ConcurrentDictionary<(Type, string), MethodInfo> s_messages = new ConcurrentDictionary<(Type, string), MethodInfo>();

        internal static bool IsMainThread => s_main == Thread.CurrentThread;

        internal static void EnsureStarted()
        {
            if (s_context != null) return;
            lock (s_messages)
            {
                if (s_context != null) return;
                s_main = Thread.CurrentThread;
                s_context = new MainThreadContext();
                SynchronizationContext.SetSynchronizationContext(s_context);
            }
        }

        // One engine frame of deltaSeconds game time.
        public static void Frame(float deltaSeconds)
        {
            Adopt();
            Time.Advance(deltaSeconds);
            InputSystem.Keyboard.current.BeginFrame();

            foreach (var b in Live()) if (!b.started && b.isActiveAndEnabled) Start(b);
            foreach (var b in Live()) if (b.started && b.isActiveAndEnabled) b.Send("Update");
            RunDue();
            s_context.Pump();
            foreach (var b in Live()) if (b is MonoBehaviour mb && mb.coroutines.Count > 0) mb.TickCoroutines();
            foreach (var b in Live()) if (b.started && b.isActiveAndEnabled) b.Send("LateUpdate");
            FinishDestroy();
            s_context.Pump();

            InputSystem.Keyboard.current.EndFrame();
        }

        // The thread that runs the loop (Frame) is the main thread, with the main context as its current one.
        static void Adopt()
        {
            EnsureStarted();
            if (s_main == Thread.CurrentThread) return;
            s_main = Thread.CurrentThread;
            SynchronizationContext.SetSynchronizationContext(s_context);
        }

        // Presses (true) or releases (false) a key; seen by Keyboard.current from the next Frame.
        public static void SetKey(InputSystem.Key key, bool down) => InputSystem.Keyboard.current.Set(key, down);


        // Loads a scene by name: destroys the objects not kept by DontDestroyOnLoad and raises SceneManager.sceneLoaded.
        public static void LoadScene(string sceneName) => SceneManagement.SceneManager.LoadScene(sceneName);

        // Raised when an AudioSource starts a clip: what the player would hear (the host may save it as WAV).
        public static event Action<AudioSource, AudioClip> AudioPlayed;
        internal static void OnAudioPlayed(AudioSource source, AudioClip clip) => AudioPlayed?.Invoke(source, clip);

        static Behaviour[] Live() => s_behaviours.Where(b => !b.destroyed).ToArray();

        static void Start(Behaviour b)
        {
            b.started = true;
            if (b.Send("Start") is System.Collections.IEnumerator routine && b is MonoBehaviour mb) mb.StartCoroutine(routine);
        }

        internal static void Register(Behaviour b) => s_behaviours.Add(b);

        // Runs the action now when on the main thread, else queues it for the next Frame.
        internal static void RunOnMain(Action action)
        {
            EnsureStarted();
            if (IsMainThread) action();
            else s_context.Post(_ => action(), null);
        }

        // The message method (Awake, Start, Update …) that Unity would call on this type, whatever its access.
        internal static MethodInfo Message(Type type, string name) => s_messages.GetOrAdd((type, name), key =>
        {
            for (var t = key.Item1; t != null && t != typeof(Behaviour); t = t.BaseType)
            {
                var m = t.GetMethod(key.Item2, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                                    null, Type.EmptyTypes, null);
                if (m != null) return m;
            }
            return null;
        });

        internal static void Later(MonoBehaviour target, string method, float delay) => s_later.Add((target, method, Time.time + delay));

        static void RunDue()
        {
            foreach (var due in s_later.Where(l => l.at <= Time.time).ToArray())
            {
                s_later.Remove(due);
                if (due.target == null || !due.target.isActiveAndEnabled) continue;
                var m = Message(due.target.GetType(), due.method);
                try { m?.Invoke(due.target, null); }
                catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            }
        }

        internal static void ScheduleDestroy(Object obj)
        {
            if (obj is null || obj.destroyed) return;
            s_destroy.Add(obj);
        }

        static void FinishDestroy()
        {
            var due = s_destroy.ToArray();
            s_destroy.Clear();
            foreach (var obj in due) DestroyNow(obj);
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj is null || obj.destroyed) return;
            switch (obj)
            {
                case GameObject go:
                    foreach (var child in go.transform.children.ToArray()) DestroyNow(child.gameObject);
                    foreach (var c in go.components.Skip(1).ToArray()) DestroyNow(c);
                    go.transform.parentT?.children.Remove(go.transform);
                    go.transform.parentT = null;
                    go.transform.destroyed = true;
                    go.destroyed = true;
                    GameObject.s_all.Remove(go);
                    break;
                case Transform t:
                    DestroyNow(t.gameObject);
                    break;
                case Component c:
                    if (c is Behaviour b)
                    {
                        b.Deactivate();
                        if (b.awoken) b.Send("OnDestroy");
                        s_behaviours.Remove(b);
                    }
                    c.destroyed = true;
                    c.owner?.components.Remove(c);
                    break;
                default:
                    obj.destroyed = true;
                    break;
            }
        }

        // Single-threaded context: work posted from any thread runs on the main thread when Frame (or Pump) runs.
        sealed class MainThreadContext : SynchronizationContext
        {
            readonly ConcurrentQueue<(SendOrPostCallback, object)> _queue = new ConcurrentQueue<(SendOrPostCallback, object)>();

            public override void Post(SendOrPostCallback d, object state) => _queue.Enqueue((d, state));

            public override void Send(SendOrPostCallback d, object state)
            {
                if (IsMainThread) { d(state); return; }
                using var done = new ManualResetEventSlim();
                Post(s => { try { d(s); } finally { done.Set(); } }, state);
                done.Wait();
            }

            public override SynchronizationContext CreateCopy() => this;

            internal void Pump()
            {
                // Only what is queued now; work queued while running waits for the next pump.
                for (int n = _queue.Count; n > 0 && _queue.TryDequeue(out var work); n--)
                {
                    try { work.Item1(work.Item2); }
                    catch (Exception e) { Debug.LogException(e); }
                }
            }
        }
    }

    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static int frameCount { get; private set; }

        internal static void Advance(float seconds)
        {
            frameCount++;
            unscaledTime += seconds;
            deltaTime = seconds;
            time += seconds;
        }
    }

    public static class Debug
    {
        // An exception thrown by a Unity message or coroutine: logged, and the loop goes on.
        public static void LogException(Exception exception) => Console.Error.WriteLine("Exception: " + exception);
    }

    public static class Application
    {
        // No browser here: the URL the player would see opened is printed.
        public static void OpenURL(string url) => Console.WriteLine("[Application.OpenURL] " + url);
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
    }
}
