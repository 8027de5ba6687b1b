// Stand-in for the Unity engine: Application, Debug, Screen, Cursor, Resources, PlayerPrefs, exceptions and attributes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public enum LogType { Error = 0, Assert = 1, Warning = 2, Log = 3, Exception = 4 }
    public enum RuntimePlatform { WindowsPlayer = 2, WindowsEditor = 7, LinuxPlayer = 13, LinuxEditor = 16, OSXPlayer = 1 }
    public enum CursorLockMode { None = 0, Locked = 1, Confined = 2 }
    public enum FullScreenMode { ExclusiveFullScreen = 0, FullScreenWindow = 1, MaximizedWindow = 2, Windowed = 3 }
    public enum SystemLanguage { English = 10, Portuguese = 28, Spanish = 34, Unknown = 43 }
    public enum ThreadPriority { Low = 0, BelowNormal = 1, Normal = 2, High = 4 }

    public class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        public static event LogCallback logMessageReceivedThreaded;
        public static event Action quitting;
        public static event Func<bool> wantsToQuit;
        public static event Action<bool> focusChanged;

        public static string persistentDataPath => Engine.PersistentDataPath;
        public static string dataPath { get; set; } = Path.Combine(Path.GetTempPath(), "unity-standin", "Game_Data");
        public static string streamingAssetsPath => Path.Combine(dataPath, "StreamingAssets");
        public static string temporaryCachePath => Path.Combine(Path.GetTempPath(), "unity-standin", "cache");
        public static string version { get; set; } = "0.0.0";
        public static string unityVersion => "6000.3.0f1";
        public static string productName { get; set; } = "Game";
        public static string companyName { get; set; } = "Company";
        public static string identifier => "com." + companyName + "." + productName;
        public static bool isFocused => Engine.Focused;
        public static bool isPlaying => true;
        public static bool isEditor => false;
        public static bool isBatchMode => false;
        public static bool runInBackground { get; set; } = true;
        public static int targetFrameRate { get; set; } = -1;
        public static RuntimePlatform platform => RuntimePlatform.WindowsPlayer;
        public static SystemLanguage systemLanguage => SystemLanguage.English;
        public static ThreadPriority backgroundLoadingPriority { get; set; } = ThreadPriority.Normal;
        public static bool isQuitting { get; private set; }
        public static void Quit() => Quit(0);
        public static void Quit(int exitCode)
        {
            if (wantsToQuit != null) foreach (Func<bool> h in wantsToQuit.GetInvocationList()) if (!h()) return;
            Engine.Quit();
        }
        internal static void RaiseQuitting()
        {
            isQuitting = true;
            try { quitting?.Invoke(); } catch (Exception e) { Debug.LogException(e); }
        }
        public static void OpenURL(string url) { LastOpenedUrl = url; }
        internal static string LastOpenedUrl;
        internal static void RaiseFocus(bool f) => focusChanged?.Invoke(f);

        internal static void Dispatch(string condition, string stackTrace, LogType type)
        {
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

    public interface ILogHandler
    {
        void LogFormat(LogType logType, Object context, string format, params object[] args);
        void LogException(Exception exception, Object context);
    }
    public interface ILogger : ILogHandler
    {
        bool logEnabled { get; set; }
        void Log(LogType logType, object message);
    }
    public class Logger : ILogger
    {
        public Logger(ILogHandler logHandler) { this.logHandler = logHandler; }
        public ILogHandler logHandler { get; set; }
        public bool logEnabled { get; set; } = true;
        public LogType filterLogType { get; set; } = LogType.Log;
        public void Log(LogType logType, object message) { if (logEnabled) Debug.Write(logType, message?.ToString() ?? "Null", Environment.StackTrace); }
        public void LogFormat(LogType logType, Object context, string format, params object[] args) => Log(logType, string.Format(format, args));
        public void LogException(Exception exception, Object context) => Debug.LogException(exception, context);
    }

    public class Debug
    {
        private sealed class DefaultHandler : ILogHandler
        {
            public void LogFormat(LogType logType, Object context, string format, params object[] args) => Write(logType, args == null || args.Length == 0 ? format : string.Format(format, args), Environment.StackTrace);
            public void LogException(Exception exception, Object context) => Debug.LogException(exception, context);
        }
        public static ILogger unityLogger { get; } = new Logger(new DefaultHandler());
        public static bool isDebugBuild => false;
        public static bool developerConsoleVisible { get; set; }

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

        public static void Log(object message) => Write(LogType.Log, Text(message), Environment.StackTrace);
        public static void Log(object message, Object context) => Log(message);
        public static void LogFormat(string format, params object[] args) => Log(string.Format(format, args));
        public static void LogFormat(Object context, string format, params object[] args) => Log(string.Format(format, args));
        public static void LogWarning(object message) => Write(LogType.Warning, Text(message), Environment.StackTrace);
        public static void LogWarning(object message, Object context) => LogWarning(message);
        public static void LogWarningFormat(string format, params object[] args) => LogWarning(string.Format(format, args));
        public static void LogWarningFormat(Object context, string format, params object[] args) => LogWarning(string.Format(format, args));
        public static void LogError(object message) => Write(LogType.Error, Text(message), Environment.StackTrace);
        public static void LogError(object message, Object context) => LogError(message);
        public static void LogErrorFormat(string format, params object[] args) => LogError(string.Format(format, args));
        public static void LogErrorFormat(Object context, string format, params object[] args) => LogError(string.Format(format, args));
        public static void LogException(Exception exception) => LogException(exception, null);
        public static void LogException(Exception exception, Object context)
        {
            if (exception == null) return;
            Write(LogType.Exception, exception.GetType().FullName + ": " + exception.Message, exception.StackTrace ?? "");
            if (Engine.EchoLog) try { Console.Out.WriteLine(exception.ToString()); } catch { }
        }
        public static void LogAssertion(object message) => Write(LogType.Assert, Text(message), Environment.StackTrace);
        public static void Assert(bool condition) { if (!condition) LogAssertion("Assertion failed"); }
        public static void Assert(bool condition, object message) { if (!condition) LogAssertion(message); }
        public static void Assert(bool condition, string message) { if (!condition) LogAssertion(message); }
        public static void DrawLine(Vector3 start, Vector3 end) { }
        public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration = 0f, bool depthTest = true) { }
        public static void DrawRay(Vector3 start, Vector3 dir) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color, float duration = 0f, bool depthTest = true) { }
        public static void Break() { }
        public static void ClearDeveloperConsole() { }
    }

    public sealed class Screen
    {
        internal static int s_Width = 1920, s_Height = 1080;
        public static int width => s_Width;
        public static int height => s_Height;
        public static float dpi { get; set; } = 96f;
        public static bool fullScreen { get; set; } = true;
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.FullScreenWindow;
        public static Resolution currentResolution => new Resolution { width = s_Width, height = s_Height, refreshRateRatio = new RefreshRate { numerator = 60, denominator = 1 } };
        public static Resolution[] resolutions => new[] { currentResolution };
        public static Rect safeArea => new Rect(0, 0, s_Width, s_Height);
        public static int sleepTimeout { get; set; }
        public static void SetResolution(int width, int height, bool fullscreen) { s_Width = width; s_Height = height; fullScreen = fullscreen; }
        public static void SetResolution(int width, int height, FullScreenMode mode) { s_Width = width; s_Height = height; fullScreenMode = mode; }
    }
    public struct RefreshRate { public uint numerator, denominator; public double value => denominator == 0 ? 0 : (double)numerator / denominator; }
    public struct Resolution
    {
        public int width, height;
        public RefreshRate refreshRateRatio;
        [Obsolete] public int refreshRate => (int)Math.Round(refreshRateRatio.value);
        public override string ToString() => width + " x " + height + " @ " + refreshRateRatio.value + "Hz";
    }

    public class Cursor
    {
        private static bool s_Visible = true;
        private static CursorLockMode s_LockState = CursorLockMode.None;
        public static bool visible { get => s_Visible; set => s_Visible = value; }
        public static CursorLockMode lockState { get => s_LockState; set => s_LockState = value; }
        public static void SetCursor(Texture2D texture, Vector2 hotspot, CursorMode cursorMode) { }
        internal static void ResetState() { s_Visible = true; s_LockState = CursorLockMode.None; }
    }
    public enum CursorMode { Auto = 0, ForceSoftware = 1 }

    public static class Resources
    {
        public static T Load<T>(string path) where T : Object => Load(path, typeof(T)) as T;
        public static Object Load(string path) => Load(path, typeof(Object));
        public static Object Load(string path, Type systemTypeInstance)
        {
            var asset = ResourcesHost.Find(path);
            if (asset == null) return null;
            if (systemTypeInstance.IsInstanceOfType(asset)) return asset;
            if (asset is GameObject go && typeof(Component).IsAssignableFrom(systemTypeInstance)) return go.GetComponent(systemTypeInstance);
            return null;
        }
        public static ResourceRequest LoadAsync(string path) => LoadAsync(path, typeof(Object));
        public static ResourceRequest LoadAsync<T>(string path) where T : Object => LoadAsync(path, typeof(T));
        public static ResourceRequest LoadAsync(string path, Type type)
        {
            var r = new ResourceRequest { m_Asset = Load(path, type) };
            r.Complete();
            return r;
        }
        public static T[] LoadAll<T>(string path) where T : Object => ResourcesHost.Under(path).OfType<T>().ToArray();
        public static Object[] LoadAll(string path) => ResourcesHost.Under(path).ToArray();
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => ObjectRegistry.FindAll(typeof(T)).Cast<T>().ToArray();
        public static Object[] FindObjectsOfTypeAll(Type type) => ObjectRegistry.FindAll(type).ToArray();
        public static void UnloadAsset(Object assetToUnload) { }
        public static AsyncOperation UnloadUnusedAssets()
        {
            ObjectRegistry.Compact();
            var op = new AsyncOperation();
            op.Complete();
            return op;
        }
    }
    public class ResourceRequest : AsyncOperation
    {
        internal Object m_Asset;
        public Object asset => m_Asset;
    }

    public static class PlayerPrefs
    {
        private static readonly Dictionary<string, object> s_Values = new Dictionary<string, object>();
        public static void SetInt(string key, int value) => s_Values[key] = value;
        public static void SetFloat(string key, float value) => s_Values[key] = value;
        public static void SetString(string key, string value) => s_Values[key] = value;
        public static int GetInt(string key, int defaultValue = 0) => s_Values.TryGetValue(key, out var v) && v is int i ? i : defaultValue;
        public static float GetFloat(string key, float defaultValue = 0f) => s_Values.TryGetValue(key, out var v) && v is float f ? f : defaultValue;
        public static string GetString(string key, string defaultValue = "") => s_Values.TryGetValue(key, out var v) && v is string s ? s : defaultValue;
        public static bool HasKey(string key) => s_Values.ContainsKey(key);
        public static void DeleteKey(string key) => s_Values.Remove(key);
        public static void DeleteAll() => s_Values.Clear();
        public static void Save() { }
    }

    public class UnityException : Exception
    {
        public UnityException() : base("A Unity Runtime error occurred!") { }
        public UnityException(string message) : base(message) { }
        public UnityException(string message, Exception innerException) : base(message, innerException) { }
    }
    public class MissingReferenceException : Exception
    {
        public MissingReferenceException() { }
        public MissingReferenceException(string message) : base(message) { }
    }
    public class MissingComponentException : Exception
    {
        public MissingComponentException() { }
        public MissingComponentException(string message) : base(message) { }
    }
    public class UnassignedReferenceException : Exception
    {
        public UnassignedReferenceException() { }
        public UnassignedReferenceException(string message) : base(message) { }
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
        /// <summary>A new GameObject that is an asset from the start: components added to it get no Awake/OnEnable.</summary>
        public static GameObject NewPrefab(string name)
        {
            ObjectRegistry.CreatingAsset = true;
            try { var go = new GameObject(name); ObjectRegistry.Assets.Add(go); return go; }
            finally { ObjectRegistry.CreatingAsset = false; }
        }
        public static void Unregister(string path) => s_Assets.Remove(Normalize(path));
        public static IReadOnlyDictionary<string, Object> All => s_Assets;
        internal static Object Find(string path) => path != null && s_Assets.TryGetValue(Normalize(path), out var a) && a ? a : null;
        internal static IEnumerable<Object> Under(string folder)
        {
            string f = Normalize(folder ?? "");
            return s_Assets.Where(kv => kv.Value && (f.Length == 0 || kv.Key.Equals(f, StringComparison.OrdinalIgnoreCase) || kv.Key.StartsWith(f + "/", StringComparison.OrdinalIgnoreCase))).Select(kv => kv.Value);
        }
        internal static void Clear() => s_Assets.Clear();
        private static string Normalize(string p) => p.Replace('\\', '/').Trim('/');
    }
}
