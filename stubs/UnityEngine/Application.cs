// Stand-in for the Unity engine: Application, Debug, Screen, Cursor, Resources, exceptions and attributes.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public enum LogType { Error = 0, Assert = 1, Warning = 2, Log = 3, Exception = 4 }
    public enum CursorLockMode { None = 0, Locked = 1, Confined = 2 }

    public class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        public static event LogCallback logMessageReceivedThreaded;
        public static event Action<bool> focusChanged;

        public static string persistentDataPath => Engine.PersistentDataPath;
        /// <summary>
        /// Unlike Unity, where Application.version is read-only and comes from the build settings,
        /// this property can be set and starts as "0.0.0".
        /// </summary>
        public static string version { get; set; } = "0.0.0";
        public static bool isFocused => Engine.Focused;
        internal static void RaiseFocus(bool f) => focusChanged?.Invoke(f);

        internal static void Dispatch(string condition, string stackTrace, LogType type)
        {
            // Both events are always invoked synchronously on the thread that logged. In Unity,
            // logMessageReceived is raised only on the main thread.
            var h = logMessageReceived;
            if (h != null)
                foreach (LogCallback cb in h.GetInvocationList())
                    try { cb(condition, stackTrace, type); } catch { /* a failing log listener must not recurse */ }
            var t = logMessageReceivedThreaded;
            if (t != null)
                foreach (LogCallback cb in t.GetInvocationList())
                    try { cb(condition, stackTrace, type); } catch { }
        }
    }

    public class Debug
    {
        internal static void Write(LogType type, string message, string stackTrace)
        {
            if (Engine.EchoLog)
            {
                string tag = type == LogType.Log ? "Log" : type == LogType.Warning ? "Warning" : type == LogType.Exception ? "Error" : type == LogType.Assert ? "Error" : "Error";
                try { Console.Out.WriteLine("[Unity:" + tag + "] " + message); } catch { }
            }
            Application.Dispatch(message, stackTrace ?? "", type);
        }
        private static string Text(object message) => message == null ? "Null" : message.ToString();

        /// <summary>
        /// The trace handed to listeners is Environment.StackTrace, so it uses .NET formatting and
        /// includes this stub's own frames, unlike Unity's log stack traces.
        /// </summary>
        public static void Log(object message) => Write(LogType.Log, Text(message), Environment.StackTrace);
        public static void LogWarning(object message) => Write(LogType.Warning, Text(message), Environment.StackTrace);
        public static void LogError(object message) => Write(LogType.Error, Text(message), Environment.StackTrace);
        public static void LogException(Exception exception) => LogException(exception, null);
        /// <summary>
        /// The context argument is ignored here, whereas Unity uses it to link the console entry to
        /// that object.
        /// </summary>
        public static void LogException(Exception exception, Object context)
        {
            if (exception == null) return;
            Write(LogType.Exception, exception.GetType().FullName + ": " + exception.Message, exception.StackTrace ?? "");
            if (Engine.EchoLog) try { Console.Out.WriteLine(exception.ToString()); } catch { }
        }
    }

    public sealed class Screen
    {
        /// <summary>
        /// The screen size is fixed at 1920×1080 instead of reflecting a real window as in Unity.
        /// </summary>
        internal static int s_Width = 1920, s_Height = 1080;
        public static int width => s_Width;
        public static int height => s_Height;
    }

    public class Cursor
    {
        private static bool s_Visible = true;
        private static CursorLockMode s_LockState = CursorLockMode.None;
        /// <summary>
        /// Setting these only stores the value; no system cursor is shown, hidden or locked as in
        /// Unity.
        /// </summary>
        public static bool visible { get => s_Visible; set => s_Visible = value; }
        public static CursorLockMode lockState { get => s_LockState; set => s_LockState = value; }
        internal static void ResetState() { s_Visible = true; s_LockState = CursorLockMode.None; }
    }

    public static class Resources
    {
        public static T Load<T>(string path) where T : Object => Load(path, typeof(T)) as T;
        public static Object Load(string path, Type systemTypeInstance)
        {
            var asset = ResourcesHost.Find(path);
            if (asset == null) return null;
            if (systemTypeInstance.IsInstanceOfType(asset)) return asset;
            if (asset is GameObject go && typeof(Component).IsAssignableFrom(systemTypeInstance)) return go.GetComponent(systemTypeInstance);
            return null;
        }
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => ObjectRegistry.FindAll(typeof(T)).Cast<T>().ToArray();
    }

    public class UnityException : Exception
    {
        public UnityException() : base("A Unity Runtime error occurred!") { }
        public UnityException(string message) : base(message) { }
    }
    public class MissingReferenceException : Exception
    {
        public MissingReferenceException() { }
        public MissingReferenceException(string message) : base(message) { }
    }

    public interface ISerializationCallbackReceiver
    {
        void OnBeforeSerialize();
        void OnAfterDeserialize();
    }
}

namespace UnityEngine.StandIn
{
    /// <summary>Assets reachable through Resources.Load; a registered GameObject hierarchy becomes an asset (not in any scene, never ticked).</summary>
    public static class ResourcesHost
    {
        private static readonly Dictionary<string, Object> s_Assets = new Dictionary<string, Object>(StringComparer.OrdinalIgnoreCase);

        public static void Register(string path, Object asset)
        {
            if (path == null || asset == null) throw new ArgumentNullException(path == null ? nameof(path) : nameof(asset));
            s_Assets[Normalize(path)] = asset;
            MakeAsset(asset);
        }
        /// <summary>Marks an object (and a GameObject's hierarchy) as an asset without giving it a path.</summary>
        public static void MakeAsset(Object asset)
        {
            ObjectRegistry.Assets.Add(asset);
            GameObject go = asset as GameObject ?? (asset as Component)?.gameObject;
            if (go != null)
            {
                Transform root = go.transform;
                if (root.parent != null) root.SetParentNoLifecycle(null, true);
                var behaviours = go.GetComponentsInChildren<MonoBehaviour>(true);
                foreach (var b in behaviours)
                    if (b.m_EnabledCalled) { b.m_EnabledCalled = false; Messages.Send(b, "OnDisable"); }
                root.SetSceneRecursive(default, true);
                foreach (var b in behaviours) CoroutineScheduler.Stop(b, c => true);
            }
        }
        internal static Object Find(string path) => path != null && s_Assets.TryGetValue(Normalize(path), out var a) && a ? a : null;
        internal static void Clear() => s_Assets.Clear();
        private static string Normalize(string p) => p.Replace('\\', '/').Trim('/');
    }
}
