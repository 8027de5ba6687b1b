// Stand-in for the Unity engine: GameObject (components, activation, tags, layers, scene membership).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal Transform m_Transform;
        internal List<Component> m_Components = new List<Component>();
        internal bool m_ActiveSelf = true;
        internal string m_Tag = "Untagged";
        internal int m_Layer;
        internal SceneHandle m_Scene;
        internal bool m_IsAsset;
        internal bool m_BeingDestroyed;
        internal long m_Seq;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            m_Name = name ?? "";
            bool asset = ObjectRegistry.CreatingAsset;
            m_IsAsset = asset;
            m_Scene = asset ? default : SceneManager.GetActiveScene().handle;
            ObjectRegistry.RegisterGameObject(this);
            var t = new Transform();
            AttachComponent(t);
        }
        public GameObject(string name, params Type[] components) : this(name)
        {
            if (components != null) foreach (var type in components) AddComponent(type);
        }

        internal void OnClonedInternal() { m_BeingDestroyed = false; }

        public Transform transform => m_Transform;
        public bool activeSelf => m_ActiveSelf;
        public bool activeInHierarchy
        {
            get
            {
                // Like Unity, prefab assets (not in any scene) are never active in a hierarchy.
                if (m_Destroyed || !m_ActiveSelf || m_IsAsset) return false;
                Transform p = m_Transform?.m_Parent;
                return p == null || p.gameObject.activeInHierarchy;
            }
        }
        public void SetActive(bool value)
        {
            if (m_Destroyed || m_ActiveSelf == value) return;
            m_ActiveSelf = value;
            Lifecycle.RefreshHierarchy(m_Transform);
        }
        public string tag
        {
            get => m_Tag;
            // Any string is accepted, and null or empty becomes "Untagged". Unity throws for a tag
            // that is not defined in the project.
            set => m_Tag = string.IsNullOrEmpty(value) ? "Untagged" : value;
        }
        /// <summary>
        /// This is a plain string comparison. Unity reports an error when the tag is not defined in
        /// the project.
        /// </summary>
        public bool CompareTag(string tag) => m_Tag == tag;
        public int layer
        {
            get => m_Layer;
            set { if (value < 0 || value > 31) throw new ArgumentException("A game object can only be in one layer. The layer needs to be in the range [0...31]"); m_Layer = value; }
        }
        public Scene scene => m_IsAsset ? default : new Scene(m_Scene);

        // ---------------- components ----------------
        internal void AttachComponent(Component c)
        {
            c.m_GameObject = this;
            if (c is Transform t)
            {
                m_Transform = t;
                m_Components.Insert(0, t);
            }
            else m_Components.Add(c);
            ObjectRegistry.RegisterComponent(c);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            if (componentType == null) throw new ArgumentNullException(nameof(componentType));
            if (m_Destroyed) throw new MissingReferenceException("The object of type 'GameObject' has been destroyed but you are still trying to access it.");
            if (!typeof(Component).IsAssignableFrom(componentType) || componentType.IsAbstract)
            {
                Debug.LogError("AddComponent asking for invalid type " + componentType.FullName);
                return null;
            }
            if (componentType == typeof(Transform)) return m_Transform;
            if (componentType == typeof(RectTransform))
            {
                if (m_Transform is RectTransform existing) return existing;
                return ReplaceTransformWithRect();
            }
            if (componentType.IsDefined(typeof(DisallowMultipleComponent), true))
            {
                var existing = m_Components.FirstOrDefault(c => !c.m_Destroyed && c.GetType() == componentType);
                if (existing != null) return null;
            }
            foreach (RequireComponent req in componentType.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var needed in new[] { req.m_Type0, req.m_Type1, req.m_Type2 })
                    if (needed != null && !needed.IsAbstract && GetComponent(needed) == null) AddComponent(needed);
            var c = (Component)Activator.CreateInstance(componentType, true);
            AttachComponent(c);
            if (c is MonoBehaviour mb) Lifecycle.Refresh(mb);
            return c;
        }

        private RectTransform ReplaceTransformWithRect()
        {
            Transform old = m_Transform;
            var rt = new RectTransform();
            rt.m_GameObject = this;
            rt.m_Parent = old.m_Parent;
            rt.m_Children = old.m_Children;
            rt.m_LocalRotation = old.m_LocalRotation; rt.m_LocalScale = old.m_LocalScale;
            rt.SetLocalPosition(old.m_LocalPosition);
            if (old.m_Parent != null) { int i = old.m_Parent.m_Children.IndexOf(old); old.m_Parent.m_Children[i] = rt; }
            foreach (var child in rt.m_Children) child.m_Parent = rt;
            old.m_Children = new List<Transform>();
            old.m_Destroyed = true;
            m_Components.Remove(old);
            m_Transform = rt;
            m_Components.Insert(0, rt);
            ObjectRegistry.RegisterComponent(rt);
            return rt;
        }

        public T GetComponent<T>() { foreach (var c in m_Components) if (!c.m_Destroyed && c is T t) return t; return default; }
        public Component GetComponent(Type type) { foreach (var c in m_Components) if (!c.m_Destroyed && type.IsInstanceOfType(c)) return c; return null; }
        public T[] GetComponents<T>() => m_Components.Where(c => !c.m_Destroyed).OfType<T>().ToArray();

        internal IEnumerable<GameObject> SelfAndDescendants(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            yield return this;
            foreach (var child in m_Transform.m_Children.ToArray())
                if (!child.m_Destroyed)
                    foreach (var g in child.gameObject.SelfAndDescendants(includeInactive)) yield return g;
        }
        internal IEnumerable<GameObject> SelfAndAncestors(bool includeInactive)
        {
            for (Transform t = m_Transform; t != null; t = t.m_Parent)
                if (includeInactive || t.gameObject.activeInHierarchy) yield return t.gameObject;
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive)
        {
            foreach (var g in SelfAndDescendants(includeInactive)) { var c = g.GetComponent<T>(); if (c != null) return c; }
            return default;
        }
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => SelfAndDescendants(includeInactive).SelectMany(g => g.GetComponents<T>()).ToArray();
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { results.Clear(); results.AddRange(GetComponentsInChildren<T>(includeInactive)); }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive)
        {
            foreach (var g in SelfAndAncestors(includeInactive)) { var c = g.GetComponent<T>(); if (c != null) return c; }
            return default;
        }
        public T[] GetComponentsInParent<T>(bool includeInactive) => SelfAndAncestors(includeInactive).SelectMany(g => g.GetComponents<T>()).ToArray();

        // ---------------- static finds ----------------
        public static GameObject Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (name.Contains('/'))
            {
                string trimmed = name.TrimStart('/');
                int slash = trimmed.IndexOf('/');
                string rootName = slash < 0 ? trimmed : trimmed.Substring(0, slash);
                foreach (var g in ObjectRegistry.LiveSceneGameObjects())
                    if (g.activeInHierarchy && g.m_Transform.m_Parent == null && g.name == rootName)
                    {
                        if (slash < 0) return g;
                        var t = g.m_Transform.Find(trimmed.Substring(slash + 1));
                        if (t != null && t.gameObject.activeInHierarchy) return t.gameObject;
                    }
                return null;
            }
            foreach (var g in ObjectRegistry.LiveSceneGameObjects()) if (g.activeInHierarchy && g.name == name) return g;
            return null;
        }
    }
}
