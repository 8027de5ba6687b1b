// Stand-in for the Unity engine: object registry, script messages (Awake/OnEnable/...), destruction and Invoke scheduling.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>Every live GameObject, Component and ScriptableObject, in creation order.</summary>
    internal static class ObjectRegistry
    {
        internal static readonly List<GameObject> GameObjects = new List<GameObject>();
        internal static readonly List<Component> Components = new List<Component>();
        internal static readonly List<ScriptableObject> Scriptables = new List<ScriptableObject>();
        internal static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        internal static readonly HashSet<Object> Assets = new HashSet<Object>();
        internal static bool CreatingAsset;
        private static long s_Seq;
        private static int s_Dead;

        internal static void RegisterGameObject(GameObject g) { g.m_Seq = ++s_Seq; GameObjects.Add(g); }
        internal static void RegisterComponent(Component c)
        {
            c.m_Seq = ++s_Seq;
            Components.Add(c);
            if (c is MonoBehaviour mb) InsertBehaviour(mb);
            try { c.OnRegistered(); } catch (Exception e) { Debug.LogException(e); }
        }
        internal static void RegisterScriptable(ScriptableObject so, bool callbacks)
        {
            Scriptables.Add(so);
            if (!callbacks) return;
            Messages.Send(so, "Awake");
            if (!so.m_Destroyed) { so.m_EnabledCalled = true; Messages.Send(so, "OnEnable"); }
        }
        private static void InsertBehaviour(MonoBehaviour mb)
        {
            int order = Messages.ExecutionOrder(mb.GetType());
            int lo = 0, hi = Behaviours.Count;
            while (lo < hi)
            {
                int mid = (lo + hi) / 2;
                if (Messages.ExecutionOrder(Behaviours[mid].GetType()) <= order) lo = mid + 1; else hi = mid;
            }
            Behaviours.Insert(lo, mb);
        }
        internal static void NoteDead() { if (++s_Dead > 256) Compact(); }
        internal static void Compact()
        {
            s_Dead = 0;
            GameObjects.RemoveAll(g => g.m_Destroyed);
            Components.RemoveAll(c => c.m_Destroyed);
            Scriptables.RemoveAll(s => s.m_Destroyed);
            Behaviours.RemoveAll(b => b.m_Destroyed);
            Assets.RemoveWhere(a => a.m_Destroyed);
        }
        internal static void Clear()
        {
            GameObjects.Clear(); Components.Clear(); Scriptables.Clear(); Behaviours.Clear(); Assets.Clear(); s_Dead = 0;
        }

        internal static IEnumerable<GameObject> LiveSceneGameObjects()
        {
            foreach (var g in GameObjects.ToArray()) if (!g.m_Destroyed && !g.m_IsAsset) yield return g;
        }

        /// <summary>Scene objects of a type (what FindObjectsByType sees): no assets, inactive ones only on request.</summary>
        internal static IEnumerable<Object> FindSceneObjects(Type type, bool includeInactive)
        {
            if (type == null) yield break;
            if (type.IsAssignableFrom(typeof(GameObject)))
                foreach (var g in GameObjects.ToArray())
                    if (!g.m_Destroyed && !g.m_IsAsset && (includeInactive || g.activeInHierarchy)) yield return g;
            foreach (var c in Components.ToArray())
                if (!c.m_Destroyed && type.IsInstanceOfType(c) && c.m_GameObject != null && !c.m_GameObject.m_IsAsset && (includeInactive || c.m_GameObject.activeInHierarchy))
                    yield return c;
            foreach (var s in Scriptables.ToArray())
                if (!s.m_Destroyed && type.IsInstanceOfType(s) && !Assets.Contains(s)) yield return s;
        }

        /// <summary>Everything loaded, assets and inactive objects included (Resources.FindObjectsOfTypeAll).</summary>
        internal static IEnumerable<Object> FindAll(Type type)
        {
            var seen = new HashSet<Object>(ReferenceEqualityComparer.Instance);
            foreach (var g in GameObjects.ToArray()) if (!g.m_Destroyed && type.IsInstanceOfType(g) && seen.Add(g)) yield return g;
            foreach (var c in Components.ToArray()) if (!c.m_Destroyed && type.IsInstanceOfType(c) && seen.Add(c)) yield return c;
            foreach (var s in Scriptables.ToArray()) if (!s.m_Destroyed && type.IsInstanceOfType(s) && seen.Add(s)) yield return s;
            foreach (var a in Assets.ToArray()) if (!a.m_Destroyed && type.IsInstanceOfType(a) && seen.Add(a)) yield return a;
        }
    }

    /// <summary>Finds and calls script message methods (any visibility, declared on the type or a base type).</summary>
    internal static class Messages
    {
        private static readonly Dictionary<(Type, string), MethodInfo> s_Cache = new Dictionary<(Type, string), MethodInfo>();
        private static readonly Dictionary<Type, int> s_Order = new Dictionary<Type, int>();

        internal static int ExecutionOrder(Type t)
        {
            lock (s_Order)
            {
                if (s_Order.TryGetValue(t, out int o)) return o;
                // Only the DefaultExecutionOrder attribute sets the order here, and a type without
                // it gets 0; Unity also applies the order set in the project's Script Execution
                // Order settings.
                var attr = (DefaultExecutionOrder)Attribute.GetCustomAttribute(t, typeof(DefaultExecutionOrder), true);
                o = attr?.order ?? 0;
                s_Order[t] = o;
                return o;
            }
        }

        internal static MethodInfo Find(Type type, string name)
        {
            lock (s_Cache)
            {
                if (s_Cache.TryGetValue((type, name), out var m)) return m;
                m = null;
                for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject) && t != typeof(object); t = t.BaseType)
                {
                    m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                    if (m != null) break;
                }
                s_Cache[(type, name)] = m;
                return m;
            }
        }
        internal static bool Has(Type type, string name) => Find(type, name) != null;

        private static readonly Dictionary<(Type, string, Type), MethodInfo> s_AnyArity = new Dictionary<(Type, string, Type), MethodInfo>();
        internal static MethodInfo FindAnyArity(Type type, string name, object arg)
        {
            var key = (type, name, arg?.GetType());
            lock (s_AnyArity)
            {
                if (s_AnyArity.TryGetValue(key, out var cached)) return cached;
                var found = FindAnyArityUncached(type, name, arg);
                s_AnyArity[key] = found;
                return found;
            }
        }
        private static MethodInfo FindAnyArityUncached(Type type, string name, object arg)
        {
            for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
                foreach (var m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (m.Name != name || m.IsGenericMethodDefinition) continue;
                    var ps = m.GetParameters();
                    if (ps.Length == 0) return m;
                    if (ps.Length == 1 && (arg == null ? !ps[0].ParameterType.IsValueType : ps[0].ParameterType.IsInstanceOfType(arg))) return m;
                }
            return null;
        }

        /// <summary>Calls a message; exceptions are logged like Unity does. Returns true if the method exists.</summary>
        internal static bool Send(Object target, string message)
        {
            var m = Find(target.GetType(), message);
            if (m == null) return false;
            try
            {
                object r = m.Invoke(target, BindingFlags.DoNotWrapExceptions, null, null, null);
                // In this stub any message method that returns an IEnumerator is started as a
                // coroutine, including Awake, OnEnable and OnDisable; Unity runs only some
                // messages, such as Start, as coroutines and reports an error when Awake or Update
                // is written as one.
                if (r is IEnumerator e && target is MonoBehaviour mb && !mb.m_Destroyed && mb.gameObject.activeInHierarchy)
                    CoroutineScheduler.Start(mb, e, message);
            }
            catch (Exception e) { Debug.LogException(e, target); }
            return true;
        }
        internal static bool SendWithArgument(MonoBehaviour target, string message, object arg)
        {
            var m = FindAnyArity(target.GetType(), message, arg);
            if (m == null) return false;
            try
            {
                object r = m.Invoke(target, BindingFlags.DoNotWrapExceptions, null, m.GetParameters().Length == 0 ? null : new[] { arg }, null);
                if (r is IEnumerator e && target.gameObject.activeInHierarchy) CoroutineScheduler.Start(target, e, message);
            }
            catch (Exception e) { Debug.LogException(e, target); }
            return true;
        }
        /// <summary>Invokes without catching (used for OnGUI so IMGUI sees ExitGUIException).</summary>
        internal static void InvokeRaw(Object target, MethodInfo m) => m.Invoke(target, BindingFlags.DoNotWrapExceptions, null, null, null);
    }

    /// <summary>Awake/OnEnable/OnDisable/OnDestroy bookkeeping, deferred destruction and Invoke timers.</summary>
    internal static class Lifecycle
    {
        private struct PendingDestroy { public Object Target; public double Due; }
        private static readonly List<PendingDestroy> s_Pending = new List<PendingDestroy>();

        internal static void Reset() { s_Pending.Clear(); }

        /// <summary>Brings one behaviour's callbacks in line with its GameObject's state.</summary>
        internal static void Refresh(MonoBehaviour b)
        {
            for (int guard = 0; guard < 8; guard++)
            {
                if (b.m_Destroyed || b.m_GameObject == null || b.m_GameObject.m_BeingDestroyed) return;
                bool live = !b.m_GameObject.m_IsAsset && b.m_GameObject.activeInHierarchy;
                if (live && !b.m_Awoken)
                {
                    b.m_Awoken = true;
                    Messages.Send(b, "Awake");
                    continue;
                }
                if (live && b.m_Enabled && !b.m_EnabledCalled)
                {
                    b.m_EnabledCalled = true;
                    Messages.Send(b, "OnEnable");
                    continue;
                }
                if ((!live || !b.m_Enabled) && b.m_EnabledCalled)
                {
                    b.m_EnabledCalled = false;
                    Messages.Send(b, "OnDisable");
                    if (!live) { CoroutineScheduler.Stop(b, c => true); }
                    continue;
                }
                if (!live && b.m_Coroutines != null && b.m_Coroutines.Count > 0) CoroutineScheduler.Stop(b, c => true);
                return;
            }
        }

        internal static void RefreshHierarchy(Transform root)
        {
            if (root == null) return;
            var list = new List<MonoBehaviour>();
            Collect(root, list);
            foreach (var b in list) Refresh(b);
        }
        private static void Collect(Transform t, List<MonoBehaviour> list)
        {
            foreach (var c in t.gameObject.m_Components) if (c is MonoBehaviour mb && !mb.m_Destroyed) list.Add(mb);
            foreach (var child in t.m_Children) Collect(child, list);
        }

        // ---------------- destruction ----------------
        internal static void ScheduleDestroy(Object obj, float t)
        {
            double due = Time.s_Time + Math.Max(0f, t);
            s_Pending.Add(new PendingDestroy { Target = obj, Due = due });
        }
        internal static void ProcessPendingDestroys()
        {
            // Destroy calls made by OnDisable/OnDestroy of this batch are handled in the same frame.
            for (int pass = 0; pass < 10 && s_Pending.Count > 0; pass++)
            {
                var due = new List<Object>();
                for (int i = 0; i < s_Pending.Count; i++)
                    if (s_Pending[i].Due <= Time.s_Time + 1e-9) { due.Add(s_Pending[i].Target); s_Pending.RemoveAt(i); i--; }
                if (due.Count == 0) return;
                foreach (var o in due) DestroyNow(o);
            }
        }

        internal static void DestroyNow(Object obj)
        {
            if ((object)obj == null || obj.m_Destroyed) return;
            switch (obj)
            {
                case GameObject go: DestroyGameObject(go); break;
                case Transform t:
                    if (t.m_GameObject == null || t.m_GameObject.m_Destroyed) { t.m_Destroyed = true; break; }
                    Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
                    break;
                case Component c: DestroyComponent(c); break;
                case ScriptableObject so:
                    if (so.m_EnabledCalled) { so.m_EnabledCalled = false; Messages.Send(so, "OnDisable"); }
                    Messages.Send(so, "OnDestroy");
                    so.m_Destroyed = true;
                    ObjectRegistry.NoteDead();
                    break;
                default:
                    obj.m_Destroyed = true;
                    obj.OnDestroyedInternal();
                    break;
            }
        }

        /// <summary>
        /// This stub destroys the component without checking whether another component on the same
        /// GameObject needs it through RequireComponent; Unity refuses that removal and logs an
        /// error.
        /// </summary>
        private static void DestroyComponent(Component c)
        {
            if (c is MonoBehaviour b)
            {
                if (b.m_EnabledCalled) { b.m_EnabledCalled = false; Messages.Send(b, "OnDisable"); }
                CoroutineScheduler.Stop(b, x => true);
                if (b.m_Awoken) Messages.Send(b, "OnDestroy");
            }
            if (c.m_Destroyed) return;
            c.m_Destroyed = true;
            c.m_GameObject?.m_Components.Remove(c);
            try { c.OnUnregistered(); } catch (Exception e) { Debug.LogException(e); }
            ObjectRegistry.NoteDead();
        }

        private static void DestroyGameObject(GameObject go)
        {
            if (go.m_BeingDestroyed) return;
            var gos = new List<GameObject>();
            CollectGameObjects(go.m_Transform, gos);
            foreach (var g in gos) g.m_BeingDestroyed = true;
            var behaviours = new List<MonoBehaviour>();
            foreach (var g in gos) foreach (var c in g.m_Components) if (c is MonoBehaviour mb && !mb.m_Destroyed) behaviours.Add(mb);
            foreach (var b in behaviours)
                if (b.m_EnabledCalled) { b.m_EnabledCalled = false; Messages.Send(b, "OnDisable"); }
            foreach (var b in behaviours) CoroutineScheduler.Stop(b, x => true);
            foreach (var b in behaviours)
                if (b.m_Awoken) Messages.Send(b, "OnDestroy");
            go.m_Transform.m_Parent?.m_Children.Remove(go.m_Transform);
            foreach (var g in gos)
            {
                foreach (var c in g.m_Components.ToArray())
                {
                    if (c.m_Destroyed) continue;
                    c.m_Destroyed = true;
                    try { c.OnUnregistered(); } catch (Exception e) { Debug.LogException(e); }
                }
                g.m_Destroyed = true;
                ObjectRegistry.Assets.Remove(g);
                ObjectRegistry.NoteDead();
            }
        }

        private static void CollectGameObjects(Transform t, List<GameObject> list)
        {
            list.Add(t.gameObject);
            foreach (var c in t.m_Children.ToArray()) CollectGameObjects(c, list);
        }
    }
}
