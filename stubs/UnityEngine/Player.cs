// Stand-in for the Unity engine's player loop, time, screen and log (UnityEngine.dll); not the real engine.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public static class Player
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<Object> pending = new List<Object>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        static MethodInfo Message(Type type, string name)
        {
            if (messages.TryGetValue((type, name), out MethodInfo found)) return found;
            for (Type t = type; found == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                found = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return messages[(type, name)] = found;
        }

        internal static object Send(MonoBehaviour b, string name)
        {
            MethodInfo m = Message(b.GetType(), name);
            if (m == null) return null;
            try { return m.Invoke(b, null); }
            catch (TargetInvocationException e) { LogException(e.InnerException ?? e); }
            return null;
        }

        internal static void LogException(Exception e) => Application.Raise(e.GetType().Name + ": " + e.Message, e.StackTrace ?? "", LogType.Exception);

        static List<MonoBehaviour> Live()
        {
            var list = new List<MonoBehaviour>();
            foreach (GameObject go in objects.ToArray())
                foreach (Component c in go.components)
                    if (c is MonoBehaviour b) list.Add(b);
            return list;
        }

        static bool Running(MonoBehaviour b) => !b.destroyed && b.enabled && b.gameObject.activeInHierarchy;

        static void Each(List<MonoBehaviour> list, string name) { foreach (MonoBehaviour b in list) if (Running(b) && b.started) Send(b, name); }

        public static void Frame()
        {
            foreach (MonoBehaviour b in Live())
                if (Running(b) && b.awoken && !b.started)
                {
                    b.started = true;
                    if (Send(b, "Start") is IEnumerator routine) b.StartCoroutine(routine);
                }
            List<MonoBehaviour> live = Live();
            // FixedUpdate runs exactly once per frame, just before Update, unlike Unity, where the
            // fixed timestep can run it zero or several times in a frame.
            Each(live, "FixedUpdate");
            Each(live, "Update");
            foreach (Coroutine c in coroutines.ToArray())
            {
                if (c.done || c.frame == Time.frameCount || !coroutines.Contains(c)) continue;
                c.Step();
            }
            coroutines.RemoveAll(c => c.done);
            Each(Live(), "LateUpdate");
            foreach (GameObject go in objects.ToArray())
                foreach (Component c in go.components.ToArray())
                    if (c is Camera cam && cam.enabled && go.activeInHierarchy && !cam.destroyed) cam.Render();
            GUIRecorder.Frame(() => { foreach (MonoBehaviour b in Live()) if (Running(b)) Send(b, "OnGUI"); });
            while (pending.Count > 0)
            {
                Object[] batch = pending.ToArray();
                pending.Clear();
                foreach (Object o in batch) Object.DestroyImmediate(o);
            }
            Time.frameCount++;
            Time.unscaledTime += Time.deltaTime;
        }

        public static void LoadScene()
        {
            foreach (GameObject go in objects.ToArray())
                if (go && go.transform.parent == null && !go.keep) Object.DestroyImmediate(go);
        }
    }

    public static class Time
    {
        public static int frameCount { get; internal set; }
        public static float unscaledTime { get; internal set; }
        /// <summary>
        /// Every frame counts as exactly 1/60 s, unlike Unity, which measures the real time between
        /// frames.
        /// </summary>
        public static float deltaTime => 1f / 60f;
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    /// <summary>
    /// Unlike Unity's LogType, this stub has no Assert member, which is 1 in Unity.
    /// </summary>
    public enum LogType { Error = 0, Warning = 2, Log = 3, Exception = 4 }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;

        internal static void Raise(string condition, string stackTrace, LogType type)
        {
            LogCallback handler = logMessageReceived;
            if (handler == null) Console.WriteLine(condition);
            else handler(condition, stackTrace ?? new System.Diagnostics.StackTrace(2, false).ToString(), type);
        }
    }

    public static class Debug
    {
        static string Text(object message) => message?.ToString() ?? "Null";
        public static void Log(object message) => Application.Raise(Text(message), null, LogType.Log);
        public static void LogWarning(object message) => Application.Raise(Text(message), null, LogType.Warning);
        public static void LogError(object message) => Application.Raise(Text(message), null, LogType.Error);
    }
}
