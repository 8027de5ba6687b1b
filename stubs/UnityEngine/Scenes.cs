// Stand-in for the Unity engine: scenes (SceneHandle, Scene, SceneManager) and AsyncOperation.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class AsyncOperation : YieldInstruction
    {
        internal bool m_IsDone;
        internal float m_Progress;
        private bool m_AllowSceneActivation = true;
        /// <summary>
        /// Unity's AsyncOperation exposes a completed event that fills this list. This stub has no
        /// such event, so Complete always finds it null and raises nothing.
        /// </summary>
        private Action<AsyncOperation> m_Completed;
        public bool isDone => m_IsDone;
        public float progress => m_IsDone ? 1f : m_Progress;
        public bool allowSceneActivation { get => m_AllowSceneActivation; set => m_AllowSceneActivation = value; }
        internal void Complete()
        {
            if (m_IsDone) return;
            m_IsDone = true; m_Progress = 1f;
            var c = m_Completed; m_Completed = null;
            if (c == null) return;
            foreach (Action<AsyncOperation> h in c.GetInvocationList())
                try { h(this); } catch (Exception e) { Debug.LogException(e); }
        }
    }

    /// <summary>Loaded scenes, the active one, and scene loads queued for the end of the frame.</summary>
    internal static class SceneRegistry
    {
        internal sealed class SceneData { public int Handle; public string Name; public int BuildIndex; public bool Loaded; public bool Ddol; }
        private sealed class Request { public string Name; public LoadSceneMode Mode; public AsyncOperation Op; public int NotBeforeFrame; public int BuildIndex = -1; }
        private sealed class UnloadRequest { public int Handle; public AsyncOperation Op; }

        internal static readonly Dictionary<int, SceneData> Scenes = new Dictionary<int, SceneData>();
        private static readonly List<Request> s_Pending = new List<Request>();
        private static readonly List<UnloadRequest> s_PendingUnloads = new List<UnloadRequest>();
        private static readonly Dictionary<string, int> s_BuildIndices = new Dictionary<string, int>();
        private static int s_NextHandle;
        internal static int ActiveHandle;
        internal static int DdolHandle;

        static SceneRegistry() { Reset(); }

        internal static void Reset()
        {
            Scenes.Clear(); s_Pending.Clear(); s_PendingUnloads.Clear(); s_BuildIndices.Clear();
            s_NextHandle = 0;
            var ddol = Create("DontDestroyOnLoad", -1);
            ddol.Ddol = true;
            DdolHandle = ddol.Handle;
            ActiveHandle = Create("Main", BuildIndexOf("Main")).Handle;
        }
        internal static int BuildIndexOf(string name)
        {
            // A name seen for the first time gets the next free index, so any scene name loads
            // here, whereas Unity refuses to load a scene not added to the build settings and logs
            // an error. For example, after Main gets 0, loading "Menu" then "Level" gives them 1
            // and 2.
            if (!s_BuildIndices.TryGetValue(name, out int i)) { i = s_BuildIndices.Count; s_BuildIndices[name] = i; }
            return i;
        }
        private static SceneData Create(string name, int buildIndex)
        {
            s_NextHandle += 2;
            var s = new SceneData { Handle = s_NextHandle, Name = name, BuildIndex = buildIndex, Loaded = true };
            Scenes[s.Handle] = s;
            return s;
        }
        internal static SceneData Get(int handle) => Scenes.TryGetValue(handle, out var s) ? s : null;

        internal static void MoveToDontDestroyOnLoad(GameObject root) => root.m_Transform.SetSceneRecursive(new SceneHandle(DdolHandle), false);

        internal static AsyncOperation Load(string name, LoadSceneMode mode, bool async, int buildIndex = -1)
        {
            // Progress reads 0.9 from the start and jumps to 1 on completion, with none of the
            // gradual values Unity reports while it loads.
            var op = new AsyncOperation { m_Progress = 0.9f };
            var req = new Request { Name = name, Mode = mode, Op = op, BuildIndex = buildIndex };
            if (async) { req.NotBeforeFrame = Time.s_FrameCount + 1; s_Pending.Add(req); }
            else if (StandIn.Engine.InFrame) s_Pending.Add(req);
            else Execute(req);
            return op;
        }

        internal static void ProcessPending()
        {
            foreach (var u in s_PendingUnloads.ToArray()) { s_PendingUnloads.Remove(u); DoUnload(u.Handle); u.Op.Complete(); }
            foreach (var r in s_Pending.ToArray())
            {
                if (r.NotBeforeFrame > Time.s_FrameCount || !r.Op.allowSceneActivation) continue;
                s_Pending.Remove(r);
                Execute(r);
            }
        }

        private static void Execute(Request r)
        {
            if (r.Mode == LoadSceneMode.Single)
            {
                var old = Scenes.Values.Where(s => s.Loaded && !s.Ddol).ToList();
                Scene previousActive = new Scene(new SceneHandle(ActiveHandle));
                foreach (var s in old) DestroySceneObjects(s.Handle);
                foreach (var s in old) { s.Loaded = false; Scenes.Remove(s.Handle); }
                var created = Create(r.Name, r.BuildIndex >= 0 ? r.BuildIndex : BuildIndexOf(r.Name));
                foreach (var s in old) SceneManager.RaiseUnloaded(new Scene(new SceneHandle(s.Handle), s));
                ActiveHandle = created.Handle;
                Time.s_TimeSinceLevelLoadStart = Time.s_Time;
                var scene = new Scene(new SceneHandle(created.Handle));
                SceneManager.RaiseActiveChanged(previousActive, scene);
                r.Op.Complete();
                SceneManager.RaiseLoaded(scene, LoadSceneMode.Single);
            }
            else
            {
                var created = Create(r.Name, r.BuildIndex >= 0 ? r.BuildIndex : BuildIndexOf(r.Name));
                r.Op.Complete();
                SceneManager.RaiseLoaded(new Scene(new SceneHandle(created.Handle)), LoadSceneMode.Additive);
            }
        }

        private static void DoUnload(int handle)
        {
            var s = Get(handle);
            if (s == null || !s.Loaded) return;
            DestroySceneObjects(handle);
            s.Loaded = false;
            Scenes.Remove(handle);
            if (ActiveHandle == handle)
            {
                var next = Scenes.Values.FirstOrDefault(x => x.Loaded && !x.Ddol);
                var prev = new Scene(new SceneHandle(handle), s);
                ActiveHandle = next?.Handle ?? 0;
                if (next != null) SceneManager.RaiseActiveChanged(prev, new Scene(new SceneHandle(next.Handle)));
            }
            SceneManager.RaiseUnloaded(new Scene(new SceneHandle(handle), s));
        }

        private static void DestroySceneObjects(int handle)
        {
            foreach (var g in ObjectRegistry.GameObjects.ToArray())
                if (!g.m_Destroyed && !g.m_IsAsset && g.m_Scene.m_Value == handle && g.m_Transform.m_Parent == null)
                    Lifecycle.DestroyNow(g);
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single = 0, Additive = 1 }

    /// <summary>Opaque scene handle (Unity 6.3 shape: converts to and from int).</summary>
    public struct SceneHandle : IEquatable<SceneHandle>
    {
        internal int m_Value;
        internal SceneHandle(int value) { m_Value = value; }
        public static implicit operator int(SceneHandle handle) => handle.m_Value;
        public static implicit operator SceneHandle(int value) => new SceneHandle(value);
        public static bool operator ==(SceneHandle a, SceneHandle b) => a.m_Value == b.m_Value;
        public static bool operator !=(SceneHandle a, SceneHandle b) => a.m_Value != b.m_Value;
        public bool Equals(SceneHandle other) => m_Value == other.m_Value;
        public override bool Equals(object obj) => obj is SceneHandle h && h.m_Value == m_Value;
        public override int GetHashCode() => m_Value;
        public override string ToString() => m_Value.ToString();
    }

    public struct Scene : IEquatable<Scene>
    {
        private SceneHandle m_Handle;
        private readonly SceneRegistry.SceneData m_Snapshot;
        internal Scene(SceneHandle handle) { m_Handle = handle; m_Snapshot = null; }
        internal Scene(SceneHandle handle, SceneRegistry.SceneData snapshot) { m_Handle = handle; m_Snapshot = snapshot; }
        private SceneRegistry.SceneData Data => SceneRegistry.Get(m_Handle.m_Value) ?? m_Snapshot;

        public SceneHandle handle => m_Handle;
        public bool IsValid() => Data != null;
        public string name => Data?.Name;
        public bool isLoaded => SceneRegistry.Get(m_Handle.m_Value)?.Loaded ?? false;
        public static bool operator ==(Scene lhs, Scene rhs) => lhs.m_Handle == rhs.m_Handle;
        public static bool operator !=(Scene lhs, Scene rhs) => lhs.m_Handle != rhs.m_Handle;
        public bool Equals(Scene other) => m_Handle == other.m_Handle;
        public override bool Equals(object other) => other is Scene s && Equals(s);
        public override int GetHashCode() => m_Handle.m_Value;
        public override string ToString() => name ?? "";
    }

    public class SceneManager
    {
        public static event UnityEngine.Events.UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static event UnityEngine.Events.UnityAction<Scene> sceneUnloaded;
        public static event UnityEngine.Events.UnityAction<Scene, Scene> activeSceneChanged;

        public static Scene GetActiveScene() => new Scene(new SceneHandle(SceneRegistry.ActiveHandle));

        /// <summary>
        /// Unity finishes a LoadScene call on the next frame. Here it runs at once when called
        /// outside Engine.Frame, and otherwise at the end of the current frame, in ProcessPending.
        /// </summary>
        public static void LoadScene(string sceneName) => SceneRegistry.Load(sceneName, LoadSceneMode.Single, false);

        internal static void RaiseLoaded(Scene s, LoadSceneMode m) => Raise(sceneLoaded, h => h(s, m));
        internal static void RaiseUnloaded(Scene s) => Raise(sceneUnloaded, h => h(s));
        internal static void RaiseActiveChanged(Scene a, Scene b) => Raise(activeSceneChanged, h => h(a, b));
        private static void Raise<T>(T handlers, Action<T> call) where T : Delegate
        {
            if (handlers == null) return;
            foreach (T h in handlers.GetInvocationList())
                try { call(h); } catch (Exception e) { Debug.LogException(e); }
        }
    }
}
