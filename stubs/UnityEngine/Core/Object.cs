// Stand-in for the Unity engine: Object (null/destroyed semantics, Instantiate with hierarchy cloning, Destroy, Find*).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8,
        DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61
    }
    public enum FindObjectsSortMode { None = 0, InstanceID = 1 }
    public enum FindObjectsInactive { Exclude = 0, Include = 1 }

    public class Object
    {
        private static int s_NextInstanceId;
        internal int m_InstanceID;
        internal bool m_Destroyed;
        internal string m_Name = "";
        private HideFlags m_HideFlags;

        public Object() { m_InstanceID = NewInstanceId(); }
        internal static int NewInstanceId() => System.Threading.Interlocked.Add(ref s_NextInstanceId, 2);

        public string name { get => GetNameInternal(); set => SetNameInternal(value); }
        internal virtual string GetNameInternal() => m_Name;
        internal virtual void SetNameInternal(string value) => m_Name = value ?? "";
        public HideFlags hideFlags { get => m_HideFlags; set => m_HideFlags = value; }
        public int GetInstanceID() => m_InstanceID;
        public override int GetHashCode() => m_InstanceID;
        public override bool Equals(object other)
        {
            if (other != null && !(other is Object)) return false;
            return CompareBaseObjects(this, other as Object);
        }
        public override string ToString() => m_Destroyed ? "null" : name + " (" + GetType().FullName + ")";

        private static bool CompareBaseObjects(Object lhs, Object rhs)
        {
            bool lhsNull = (object)lhs == null, rhsNull = (object)rhs == null;
            if (lhsNull && rhsNull) return true;
            if (rhsNull) return lhs.m_Destroyed;
            if (lhsNull) return rhs.m_Destroyed;
            return ReferenceEquals(lhs, rhs);
        }
        public static implicit operator bool(Object exists) => (object)exists != null && !exists.m_Destroyed;
        public static bool operator ==(Object x, Object y) => CompareBaseObjects(x, y);
        public static bool operator !=(Object x, Object y) => !CompareBaseObjects(x, y);

        // ---------------- Instantiate ----------------
        /// <summary>Clone of a non-GameObject object (materials, skins, scriptable objects...). Shallow by default.</summary>
        internal virtual Object CloneForInstantiate()
        {
            var clone = (Object)MemberwiseClone();
            clone.m_InstanceID = NewInstanceId();
            clone.m_Destroyed = false;
            clone.m_Name = m_Name + "(Clone)";
            return clone;
        }
        internal Object RawMemberwiseClone() => (Object)MemberwiseClone();
        /// <summary>Called when a plain (non-GameObject, non-Component) object is destroyed.</summary>
        internal virtual void OnDestroyedInternal() { }

        private static void CheckNull(Object original)
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
        }
        public static Object Instantiate(Object original)
        {
            CheckNull(original);
            return Cloner.Instantiate(original, null, false, false, default, default);
        }
        public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace)
        {
            CheckNull(original);
            return Cloner.Instantiate(original, parent, instantiateInWorldSpace, false, default, default);
        }
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation)
        {
            CheckNull(original);
            return Cloner.Instantiate(original, null, true, true, position, rotation);
        }
        public static T Instantiate<T>(T original) where T : Object => (T)Instantiate((Object)original);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Instantiate((Object)original, parent, false);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Instantiate((Object)original, position, rotation);

        // ---------------- Destroy ----------------
        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (!obj) return;
            Lifecycle.ScheduleDestroy(obj, t);
        }
        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);
        /// <summary>
        /// This stub ignores allowDestroyingAssets and destroys an asset either way; Unity refuses
        /// to destroy an asset unless the flag is true and logs an error instead.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (!obj) return;
            Lifecycle.DestroyNow(obj);
        }
        public static void DontDestroyOnLoad(Object target)
        {
            if (!target) return;
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go == null) return;
            if (go.m_IsAsset) return;
            Transform root = go.transform.root;
            SceneRegistry.MoveToDontDestroyOnLoad(root.gameObject);
        }

        // ---------------- Find ----------------
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
            => FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
            => Sort(ObjectRegistry.FindSceneObjects(typeof(T), findObjectsInactive == FindObjectsInactive.Include).Cast<T>(), sortMode).ToArray();
        public static T FindFirstObjectByType<T>() where T : Object => FindFirstObjectByType<T>(FindObjectsInactive.Exclude);
        public static T FindFirstObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object
            => (T)ObjectRegistry.FindSceneObjects(typeof(T), findObjectsInactive == FindObjectsInactive.Include).FirstOrDefault();

        private static IEnumerable<T> Sort<T>(IEnumerable<T> items, FindObjectsSortMode mode) where T : Object
            => mode == FindObjectsSortMode.InstanceID ? items.OrderBy(o => o.m_InstanceID) : items;
    }

    /// <summary>Deep copy of GameObject hierarchies for Instantiate, remapping internal references.</summary>
    internal static class Cloner
    {
        internal static Object Instantiate(Object original, Transform parent, bool worldSpace, bool setPose, Vector3 position, Quaternion rotation)
        {
            GameObject srcRoot = original as GameObject ?? (original as Component)?.gameObject;
            if (srcRoot == null)
            {
                Object plain = original.CloneForInstantiate();
                if (plain is ScriptableObject so) ObjectRegistry.RegisterScriptable(so, true);
                return plain;
            }
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var srcObjects = new List<Object>();
            CollectHierarchy(srcRoot.transform, srcObjects);
            foreach (var o in srcObjects)
            {
                // This stub copies every field of each object in the hierarchy, private
                // non-serialized ones included, and then remaps references to the new objects.
                // Unity's Instantiate copies only serialized fields. A plain private field
                // therefore keeps the original's value here, while in Unity it starts with the
                // value the class itself gives it.
                var c = o.RawMemberwiseClone();
                c.m_InstanceID = Object.NewInstanceId();
                c.m_Destroyed = false;
                map[o] = c;
            }
            var visited = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            foreach (var o in srcObjects) RemapFields(map[o], map, visited, 0);
            var clones = srcObjects.Select(o => (Object)map[o]).ToList();
            var rootClone = (GameObject)map[srcRoot];
            rootClone.m_Name = srcRoot.m_Name + "(Clone)";
            foreach (var c in clones) if (c is Component comp) comp.OnClonedInternal(); else if (c is GameObject g) g.OnClonedInternal();

            Transform rootT = rootClone.transform;
            rootT.m_Parent = null;
            SceneHandle scene = parent != null ? parent.gameObject.m_Scene : SceneManager.GetActiveScene().handle;
            bool asset = parent != null && parent.gameObject.m_IsAsset;
            foreach (var c in clones)
                if (c is GameObject g) { g.m_Scene = asset ? default : scene; g.m_IsAsset = asset; ObjectRegistry.RegisterGameObject(g); }
            foreach (var c in clones)
                if (c is Component comp) ObjectRegistry.RegisterComponent(comp);
            if (parent != null) rootT.SetParentNoLifecycle(parent, worldSpace);
            if (setPose) { rootT.position = position; rootT.rotation = rotation; }
            Lifecycle.RefreshHierarchy(rootT);
            return original is GameObject ? rootClone : (Object)map[original];
        }

        private static void CollectHierarchy(Transform t, List<Object> list)
        {
            list.Add(t.gameObject);
            foreach (var c in t.gameObject.m_Components) if (!c.m_Destroyed) list.Add(c);
            foreach (var child in t.m_Children) CollectHierarchy(child, list);
        }

        private static readonly Dictionary<Type, FieldInfo[]> s_Fields = new Dictionary<Type, FieldInfo[]>();
        internal static FieldInfo[] InstanceFields(Type type)
        {
            lock (s_Fields)
            {
                if (s_Fields.TryGetValue(type, out var fields)) return fields;
                var list = new List<FieldInfo>();
                for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (!(t == typeof(Object) && (f.Name == nameof(Object.m_InstanceID) || f.Name == nameof(Object.m_Destroyed)))) list.Add(f);
                fields = list.ToArray();
                s_Fields[type] = fields;
                return fields;
            }
        }

        private static void RemapFields(object target, Dictionary<object, object> map, Dictionary<object, object> visited, int depth)
        {
            foreach (var f in InstanceFields(target.GetType()))
            {
                if (f.FieldType.IsPrimitive || f.FieldType.IsEnum || f.FieldType == typeof(string)) continue;
                if (f.IsInitOnly && f.FieldType.IsValueType) continue;
                object value = f.GetValue(target);
                if (value == null) continue;
                if (value is Delegate)
                {
                    // Delegates/events are not serialized by Unity: a clone starts without subscribers.
                    f.SetValue(target, null);
                    continue;
                }
                if (f.IsNotSerialized && value is IList && !(value is Array))
                {
                    // Runtime-only lists (e.g. UnityEvent runtime listeners) start empty in a clone.
                    f.SetValue(target, Activator.CreateInstance(value.GetType()));
                    continue;
                }
                object mapped = MapValue(value, map, visited, depth);
                if (!ReferenceEquals(mapped, value) || value.GetType().IsValueType) f.SetValue(target, mapped);
            }
        }

        private static object MapValue(object value, Dictionary<object, object> map, Dictionary<object, object> visited, int depth)
        {
            if (value == null) return null;
            Type type = value.GetType();
            if (type.IsPrimitive || type.IsEnum || value is string || value is Delegate || value is Type || value is MemberInfo) return value;
            if (value is Object uo) return map.TryGetValue(uo, out var m) ? m : value;
            if (depth > 8) return value;
            if (visited.TryGetValue(value, out var done)) return done;
            if (value is Array array)
            {
                var copy = (Array)array.Clone();
                visited[value] = copy;
                Type et = type.GetElementType();
                if (!(et.IsPrimitive || et.IsEnum || et == typeof(string)))
                    for (int i = 0; i < copy.Length; i++) copy.SetValue(MapValue(copy.GetValue(i), map, visited, depth + 1), i);
                return copy;
            }
            if (type.IsGenericType)
            {
                Type def = type.GetGenericTypeDefinition();
                if (def == typeof(List<>))
                {
                    var list = (IList)Activator.CreateInstance(type);
                    visited[value] = list;
                    foreach (var item in (IList)value) list.Add(MapValue(item, map, visited, depth + 1));
                    return list;
                }
                if (def == typeof(Dictionary<,>))
                {
                    var src = (IDictionary)value;
                    var comparer = type.GetProperty("Comparer").GetValue(value);
                    var dict = (IDictionary)Activator.CreateInstance(type, comparer);
                    visited[value] = dict;
                    foreach (DictionaryEntry e in src) dict[MapValue(e.Key, map, visited, depth + 1)] = MapValue(e.Value, map, visited, depth + 1);
                    return dict;
                }
                if (def == typeof(HashSet<>))
                {
                    var copy = Activator.CreateInstance(type, value, type.GetProperty("Comparer").GetValue(value));
                    visited[value] = copy;
                    return copy;
                }
            }
            if (type.IsValueType)
            {
                // Structs from UnityEngine and structs without [Serializable] are returned as they
                // are. Their boxed copy is never searched, so a reference to an object in the
                // cloned hierarchy stored inside such a struct still points at the original
                // object.
                if (type.Namespace == "UnityEngine" || !type.IsDefined(typeof(SerializableAttribute), false)) return value;
                object boxed = value; // already a boxed copy
                RemapFields(boxed, map, visited, depth + 1);
                return boxed;
            }
            // A class instance without [Serializable] falls through to the final return and stays
            // shared between the original and the clone. Unity does not serialize such a field, so
            // there the clone does not get the original's reference.
            if (type.IsDefined(typeof(SerializableAttribute), false) && !(value is IEnumerable))
            {
                object clone = MemberwiseCloneOf(value);
                visited[value] = clone;
                RemapFields(clone, map, visited, depth + 1);
                return clone;
            }
            return value;
        }

        private static readonly MethodInfo s_MemberwiseClone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
        private static object MemberwiseCloneOf(object o) => s_MemberwiseClone.Invoke(o, null);
    }
}
