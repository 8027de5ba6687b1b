// Stand-in for the Unity engine: UnityEvent family with persistent (serialized) and runtime listeners.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

    public enum UnityEventCallState { Off = 0, EditorAndRuntime = 1, RuntimeOnly = 2 }
    public enum PersistentListenerMode { EventDefined = 0, Void = 1, Object = 2, Int = 3, Float = 4, String = 5, Bool = 6 }

    [Serializable]
    public abstract class UnityEventBase
    {
        [Serializable]
        internal sealed class PersistentCall
        {
            public Object target;
            public string methodName;
            public UnityEventCallState callState = UnityEventCallState.RuntimeOnly;
            public PersistentListenerMode mode = PersistentListenerMode.EventDefined;
            public object argument;
        }
        internal List<PersistentCall> m_PersistentCalls = new List<PersistentCall>();
        [NonSerialized] internal List<Delegate> m_RuntimeCalls = new List<Delegate>();

        public int GetPersistentEventCount() => m_PersistentCalls.Count;
        public Object GetPersistentTarget(int index) => index >= 0 && index < m_PersistentCalls.Count ? m_PersistentCalls[index].target : null;
        public string GetPersistentMethodName(int index) => index >= 0 && index < m_PersistentCalls.Count ? m_PersistentCalls[index].methodName ?? "" : "";
        public UnityEventCallState GetPersistentListenerState(int index)
        {
            if (index < 0 || index >= m_PersistentCalls.Count) throw new ArgumentException("Index out of bounds");
            return m_PersistentCalls[index].callState;
        }
        public override string ToString() => base.ToString() + " " + GetType().FullName;

        internal void AddPersistent(Object target, string methodName, UnityEventCallState state, PersistentListenerMode mode, object argument)
            => m_PersistentCalls.Add(new PersistentCall { target = target, methodName = methodName, callState = state, mode = mode, argument = argument });

        /// <summary>Calls persistent listeners (not Off) by reflection, then runtime listeners.</summary>
        internal void InvokePersistent(object[] args)
        {
            foreach (var call in m_PersistentCalls.ToArray())
            {
                if (call.callState == UnityEventCallState.Off || !call.target || string.IsNullOrEmpty(call.methodName)) continue;
                var (method, callArgs) = Resolve(call, args);
                if (method == null) { Debug.LogWarning("Persistent listener method '" + call.methodName + "' not found on " + call.target.GetType().Name); continue; }
                try { method.Invoke(call.target, BindingFlags.DoNotWrapExceptions, null, callArgs, null); }
                catch (Exception e) { Debug.LogException(e, call.target); }
            }
        }

        /// <summary>
        /// The lookup is looser than Unity's. In any mode but Void, an event-defined call may bind
        /// to a one-parameter method when the event's arguments don't fit. A method with no
        /// parameters is taken whenever no typed match exists. Unity binds each persistent call
        /// only to the exact signature its mode names.
        /// </summary>
        private static (MethodInfo, object[]) Resolve(PersistentCall call, object[] args)
        {
            var methods = new List<MethodInfo>();
            for (Type t = call.target.GetType(); t != null && t != typeof(object); t = t.BaseType)
                methods.AddRange(t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly).Where(m => m.Name == call.methodName && !m.IsGenericMethodDefinition));
            if (call.mode != PersistentListenerMode.EventDefined && call.mode != PersistentListenerMode.Void)
            {
                var m1 = methods.FirstOrDefault(m => m.GetParameters().Length == 1 && (call.argument == null || m.GetParameters()[0].ParameterType.IsInstanceOfType(call.argument)));
                if (m1 != null) return (m1, new[] { call.argument });
            }
            if (call.mode != PersistentListenerMode.Void)
            {
                var exact = methods.FirstOrDefault(m =>
                {
                    var ps = m.GetParameters();
                    if (ps.Length != args.Length || args.Length == 0) return false;
                    for (int i = 0; i < ps.Length; i++) if (args[i] != null && !ps[i].ParameterType.IsInstanceOfType(args[i])) return false;
                    return true;
                });
                if (exact != null) return (exact, args);
            }
            var none = methods.FirstOrDefault(m => m.GetParameters().Length == 0);
            if (none != null) return (none, null);
            if (call.argument != null)
            {
                var m1 = methods.FirstOrDefault(m => m.GetParameters().Length == 1 && m.GetParameters()[0].ParameterType.IsInstanceOfType(call.argument));
                if (m1 != null) return (m1, new[] { call.argument });
            }
            return (null, null);
        }
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        public UnityEvent() { }
        public void AddListener(UnityAction call) { if (call != null) m_RuntimeCalls.Add(call); }
        public void Invoke() { InvokePersistent(Array.Empty<object>()); foreach (var d in m_RuntimeCalls.ToArray()) ((UnityAction)d)(); }
    }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        public UnityEvent() { }
        public void AddListener(UnityAction<T0> call) { if (call != null) m_RuntimeCalls.Add(call); }
        public void RemoveListener(UnityAction<T0> call) { int i = m_RuntimeCalls.FindLastIndex(d => Equals(d, call)); if (i >= 0) m_RuntimeCalls.RemoveAt(i); }
        public void Invoke(T0 arg0) { InvokePersistent(new object[] { arg0 }); foreach (var d in m_RuntimeCalls.ToArray()) ((UnityAction<T0>)d)(arg0); }
    }
}

namespace UnityEngine.StandIn
{
    using UnityEngine.Events;

    /// <summary>Wires persistent (inspector-style) listeners, as a prefab would carry them.</summary>
    public static class EventsHost
    {
        public static void AddPersistentListener(UnityEventBase e, Object target, string methodName, UnityEventCallState state = UnityEventCallState.RuntimeOnly)
        {
            if (e == null) throw new ArgumentNullException(nameof(e));
            e.AddPersistent(target, methodName, state, PersistentListenerMode.EventDefined, null);
        }
    }
}
