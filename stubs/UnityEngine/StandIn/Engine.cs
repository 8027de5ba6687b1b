// Stand-in for the Unity engine: the host-facing frame loop (UnityEngine.StandIn.Engine) that drives every simulated system.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine.StandIn
{
    public static class Engine
    {
        private static bool s_InFrame;
        private static double s_FixedAccumulator;
        private static string s_PersistentDataPath;

        static Engine() { ResetState(); }

        /// <summary>Simulated seconds per frame.</summary>
        public static float DeltaTime { get; set; } = 1f / 60f;
        public static event Action BeforeFrame;
        public static event Action AfterFrame;
        /// <summary>True while Frame() runs.</summary>
        public static bool InFrame => s_InFrame;
        private static bool s_Focused = true;
        /// <summary>Application.isFocused; a change raises Application.focusChanged and OnApplicationFocus(bool).</summary>
        public static bool Focused
        {
            get => s_Focused;
            set
            {
                if (s_Focused == value) return;
                s_Focused = value;
                Application.RaiseFocus(value);
                foreach (var b in Behaviours()) if (!b.m_Destroyed && b.m_EnabledCalled) Messages.SendWithArgument(b, "OnApplicationFocus", value);
            }
        }
        /// <summary>Debug.Log* also write "[Unity:Log|Warning|Error] text" to Console.Out.</summary>
        public static bool EchoLog { get; set; } = true;
        /// <summary>Application.persistentDataPath (default: a folder under the temp path).</summary>
        public static string PersistentDataPath
        {
            get
            {
                if (s_PersistentDataPath == null)
                {
                    s_PersistentDataPath = Path.Combine(Path.GetTempPath(), "unity-standin", "persistent");
                    Directory.CreateDirectory(s_PersistentDataPath);
                }
                return s_PersistentDataPath;
            }
            set { s_PersistentDataPath = value; if (!string.IsNullOrEmpty(value)) Directory.CreateDirectory(value); }
        }
        /// <summary>SystemInfo.graphicsDeviceType.</summary>
        public static Rendering.GraphicsDeviceType GraphicsDevice { get; set; } = Rendering.GraphicsDeviceType.Direct3D11;

        /// <summary>Destroys every object, clears scenes, input, GUI, physics and navigation (the clock keeps running, as in one process); then one empty active scene "Main".</summary>
        public static void Reset()
        {
            if (s_InFrame) throw new InvalidOperationException("Engine.Reset cannot run inside a frame.");
            foreach (var go in ObjectRegistry.GameObjects.ToArray())
                if (!go.m_Destroyed && go.m_Transform != null && go.m_Transform.m_Parent == null) Lifecycle.DestroyNow(go);
            foreach (var so in ObjectRegistry.Scriptables.ToArray()) Lifecycle.DestroyNow(so);
            foreach (var a in ObjectRegistry.Assets.ToArray()) if (!a.m_Destroyed) Lifecycle.DestroyNow(a);
            ResetState();
            GuiHost.Reset();
        }

        private static void ResetState()
        {
            ObjectRegistry.Clear();
            Lifecycle.Reset();
            CoroutineScheduler.Reset();
            Time.Reset();
            s_FixedAccumulator = 0;
            InputHost.Reset();
            s_Focused = true;
            Random.Reset();
            ResourcesHost.Clear();
            Physics.ResetState();
            AI.NavMesh.ResetState();
            Cursor.ResetState();
            RenderTexture.s_Active = null;
            Camera.ResetState();
            AudioHost.Clear();
            EventSystems.EventSystem.current = null;
            Localization.Settings.LocalizationSettings.ResetState();
            SceneRegistry.Reset();
        }

        public static void Frames(int count) { for (int i = 0; i < count; i++) Frame(); }

        /// <summary>Runs one frame in Unity's order (see SEAMS.md).</summary>
        public static void Frame()
        {
            if (s_InFrame) throw new InvalidOperationException("Engine.Frame is not re-entrant.");
            s_InFrame = true;
            try
            {
                Safe(BeforeFrame);
                AdvanceTime();
                InputHost.BeginFrame();
                RunStarts();
                RunFixedSteps();
                RunStarts();
                Call("Update");
                AI.NavMeshAgent.TickAll(Time.deltaTime);
                CoroutineScheduler.Run(CoroutineScheduler.Wait.NextFrame);
                Call("LateUpdate");
                Camera.RenderAll();
                RunGui();
                CoroutineScheduler.Run(CoroutineScheduler.Wait.EndOfFrame);
                Lifecycle.ProcessPendingDestroys();
                SceneRegistry.ProcessPending();
                ObjectRegistry.Compact();
                InputHost.EndFrame();
                Safe(AfterFrame);
            }
            finally { s_InFrame = false; }
        }

        private static void Safe(Action a)
        {
            if (a == null) return;
            foreach (Action h in a.GetInvocationList())
                try { h(); } catch (Exception e) { Debug.LogException(e); }
        }

        private static void AdvanceTime()
        {
            float dt = Math.Max(0f, DeltaTime);
            Time.s_FrameCount++;
            Time.s_UnscaledDeltaTime = dt;
            Time.s_DeltaTime = Math.Min(dt, Time.maximumDeltaTime) * Time.timeScale;
            Time.s_Time += Time.s_DeltaTime;
            Time.s_UnscaledTime += dt;
            // Realtime advances by the simulated frame time here, whereas Unity's
            // Time.realtimeSinceStartup follows the wall clock. So here it stays fixed between
            // frames and while code runs within a frame.
            Time.s_Realtime += dt;
            s_FixedAccumulator += Time.s_DeltaTime;
        }

        private static MonoBehaviour[] Behaviours() => ObjectRegistry.Behaviours.ToArray();

        private static void RunStarts()
        {
            foreach (var b in Behaviours())
            {
                if (b.m_Started || b.m_Destroyed || !b.m_EnabledCalled) continue;
                b.m_Started = true;
                Messages.Send(b, "Start");
            }
        }

        private static void Call(string message)
        {
            foreach (var b in Behaviours())
            {
                if (!b.m_Started || b.m_Destroyed || !b.m_EnabledCalled) continue;
                if (!Messages.Has(b.GetType(), message)) continue;
                Messages.Send(b, message);
            }
        }

        private static void RunFixedSteps()
        {
            float fdt = Time.fixedDeltaTime;
            int guard = 0;
            while (s_FixedAccumulator + 1e-7 >= fdt && guard++ < 100)
            {
                s_FixedAccumulator -= fdt;
                Time.s_FixedTime += fdt;
                Time.s_FixedUnscaledTime += fdt;
                Time.s_InFixed = true;
                try
                {
                    Call("FixedUpdate");
                    Physics.Step(fdt);
                    CoroutineScheduler.Run(CoroutineScheduler.Wait.FixedUpdate);
                }
                finally { Time.s_InFixed = false; }
            }
        }

        private static void RunGui()
        {
            var calls = new List<Action>();
            foreach (var b in Behaviours())
            {
                if (b.m_Destroyed || !b.m_EnabledCalled) continue;
                var m = Messages.Find(b.GetType(), "OnGUI");
                if (m == null) continue;
                var target = b;
                calls.Add(() => { if (!target.m_Destroyed && target.m_EnabledCalled) Messages.InvokeRaw(target, m); });
            }
            try { GuiHost.RunFrame(calls); }
            catch (Exception e) { Debug.LogException(e); }
        }
    }
}
