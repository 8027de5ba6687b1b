// Stand-in for the Unity engine: coroutines and yield instructions (simulated time).
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour m_Owner;
        internal IEnumerator m_Root;
        internal string m_MethodName;
        internal readonly Stack<IEnumerator> m_Stack = new Stack<IEnumerator>();
        internal bool m_Done;
        internal CoroutineScheduler.Wait m_Wait;
        internal int m_ReadyFrame;
        internal double m_ReadyTime;
        internal object m_WaitObject;
        internal Coroutine() { }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }
    public sealed class WaitForFixedUpdate : YieldInstruction { }
    public sealed class WaitForEndOfFrame : YieldInstruction { }

    /// <summary>Runs every coroutine at the frame stages where Unity resumes them.</summary>
    internal static class CoroutineScheduler
    {
        internal enum Wait { NextFrame, Seconds, FixedUpdate, EndOfFrame, Coroutine, AsyncOperation }
        private static readonly List<Coroutine> s_All = new List<Coroutine>();

        internal static void Reset() { foreach (var c in s_All) c.m_Done = true; s_All.Clear(); }

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine, string methodName)
        {
            var co = new Coroutine { m_Owner = owner, m_Root = routine, m_MethodName = methodName };
            co.m_Stack.Push(routine);
            owner.m_Coroutines ??= new List<Coroutine>();
            owner.m_Coroutines.Add(co);
            s_All.Add(co);
            Step(co);
            return co;
        }

        internal static void Stop(MonoBehaviour owner, Predicate<Coroutine> match)
        {
            if (owner.m_Coroutines == null) return;
            foreach (var co in owner.m_Coroutines.ToArray())
                if (match(co)) Finish(co);
        }

        private static void Finish(Coroutine co)
        {
            co.m_Done = true;
            co.m_Stack.Clear();
            co.m_Owner?.m_Coroutines?.Remove(co);
            s_All.Remove(co);
        }

        private static void Step(Coroutine co)
        {
            while (!co.m_Done)
            {
                if (co.m_Stack.Count == 0) { Finish(co); return; }
                IEnumerator top = co.m_Stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e, co.m_Owner); Finish(co); return; }
                if (co.m_Done) return;
                if (!moved) { co.m_Stack.Pop(); continue; }
                object y = top.Current;
                switch (y)
                {
                    case null: SetNextFrame(co); return;
                    case WaitForSeconds ws: co.m_Wait = Wait.Seconds; co.m_ReadyTime = Time.s_Time + ws.m_Seconds; co.m_ReadyFrame = NextFrame(); return;
                    case WaitForFixedUpdate _: co.m_Wait = Wait.FixedUpdate; co.m_ReadyFrame = 0; return;
                    case WaitForEndOfFrame _: co.m_Wait = Wait.EndOfFrame; co.m_ReadyFrame = Engine_FrameCountForEndOfFrame(); return;
                    case Coroutine other:
                        if (other.m_Done) { SetNextFrame(co); return; }
                        co.m_Wait = Wait.Coroutine; co.m_WaitObject = other; return;
                    case AsyncOperation op:
                        co.m_Wait = Wait.AsyncOperation; co.m_WaitObject = op; return;
                    case IEnumerator nested: co.m_Stack.Push(nested); continue;
                    default: SetNextFrame(co); return;
                }
            }
        }
        private static int NextFrame() => Time.s_FrameCount + 1;
        private static int Engine_FrameCountForEndOfFrame() => StandIn.Engine.InFrame ? Time.s_FrameCount : Time.s_FrameCount + 1;
        private static void SetNextFrame(Coroutine co) { co.m_Wait = Wait.NextFrame; co.m_ReadyFrame = NextFrame(); }

        private static bool OwnerRunning(Coroutine co)
        {
            var b = co.m_Owner;
            return b != null && !b.m_Destroyed && b.m_GameObject != null && b.m_GameObject.activeInHierarchy;
        }

        /// <summary>Resumes the coroutines waiting on the given stage.</summary>
        internal static void Run(Wait stage)
        {
            if (s_All.Count == 0) return;
            foreach (var co in s_All.ToArray())
            {
                if (co.m_Done) continue;
                if (!OwnerRunning(co)) { Finish(co); continue; }
                bool ready;
                switch (co.m_Wait)
                {
                    case Wait.NextFrame: ready = stage == Wait.NextFrame && co.m_ReadyFrame <= Time.s_FrameCount; break;
                    case Wait.Seconds: ready = stage == Wait.NextFrame && co.m_ReadyFrame <= Time.s_FrameCount && Time.s_Time + 1e-9 >= co.m_ReadyTime; break;
                    case Wait.FixedUpdate: ready = stage == Wait.FixedUpdate; break;
                    case Wait.EndOfFrame: ready = stage == Wait.EndOfFrame && co.m_ReadyFrame <= Time.s_FrameCount; break;
                    case Wait.Coroutine: ready = stage == Wait.NextFrame && ((Coroutine)co.m_WaitObject).m_Done; break;
                    case Wait.AsyncOperation: ready = stage == Wait.NextFrame && ((AsyncOperation)co.m_WaitObject).isDone; break;
                    default: ready = false; break;
                }
                if (ready) Step(co);
            }
        }
    }
}
