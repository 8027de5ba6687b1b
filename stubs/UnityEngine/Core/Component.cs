// Stand-in for the Unity engine: Component, Behaviour, MonoBehaviour (coroutines) and ScriptableObject.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Component : Object
    {
        internal GameObject m_GameObject;
        internal long m_Seq;

        public GameObject gameObject => m_GameObject;
        public Transform transform => m_GameObject?.m_Transform;
        internal override string GetNameInternal() => m_GameObject != null ? m_GameObject.name : m_Name;
        internal override void SetNameInternal(string value) { if (m_GameObject != null) m_GameObject.name = value; else m_Name = value; }
        public bool CompareTag(string tag) => m_GameObject.CompareTag(tag);

        /// <summary>Called once the component is attached and registered (also for instantiated clones).</summary>
        internal virtual void OnRegistered() { }
        /// <summary>Called when the component is destroyed.</summary>
        internal virtual void OnUnregistered() { }
        internal virtual void OnClonedInternal() { }

        public T GetComponent<T>() => m_GameObject.GetComponent<T>();
        public T[] GetComponents<T>() => m_GameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => m_GameObject.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => m_GameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => m_GameObject.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_GameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) => m_GameObject.GetComponentsInChildren(includeInactive, result);
        public T GetComponentInParent<T>() => m_GameObject.GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => m_GameObject.GetComponentInParent<T>(includeInactive);
        public T[] GetComponentsInParent<T>(bool includeInactive) => m_GameObject.GetComponentsInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        internal bool m_Enabled = true;
        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                if (this is MonoBehaviour mb) Lifecycle.Refresh(mb);
                OnEnabledChanged();
            }
        }
        internal virtual void OnEnabledChanged() { }
        public bool isActiveAndEnabled => !m_Destroyed && m_Enabled && m_GameObject != null && m_GameObject.activeInHierarchy && (!(this is MonoBehaviour mb) || mb.m_EnabledCalled);
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool m_Awoken, m_Started, m_EnabledCalled;
        internal List<Coroutine> m_Coroutines;

        internal override void OnClonedInternal()
        {
            m_Awoken = m_Started = m_EnabledCalled = false;
            m_Coroutines = null;
        }

        // ---------------- coroutines ----------------
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (m_Destroyed || m_GameObject == null || !m_GameObject.activeInHierarchy || m_GameObject.m_IsAsset)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            return CoroutineScheduler.Start(this, routine, null);
        }
        public void StopCoroutine(Coroutine routine) { if (routine != null) CoroutineScheduler.Stop(this, c => ReferenceEquals(c, routine)); }
        public void StopAllCoroutines() => CoroutineScheduler.Stop(this, c => true);
    }

    public class ScriptableObject : Object
    {
        internal bool m_EnabledCalled;
        public ScriptableObject() { }
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            if (type == null || !typeof(ScriptableObject).IsAssignableFrom(type) || type.IsAbstract) return null;
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            ObjectRegistry.RegisterScriptable(so, true);
            return so;
        }
    }
}
