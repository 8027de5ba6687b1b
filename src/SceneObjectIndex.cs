/*
 * Keeps per-type caches of components so callers can list live instances of a few gameplay types
 * without a native scene search on every call. Initialize adds a postfix, Observed, to the first
 * parameterless instance Awake, OnEnable or Start that each tracked type declares. Observed
 * records a new component in the bucket for its type and in the buckets for its base types.
 * Population<T> creates and seeds a bucket on the first request, then prunes dead or out-of-scene
 * entries and returns the active ones. All buckets are dropped when a scene loads or unloads or
 * when the active scene or Photon room changes. Any failure sends that type back to
 * RuntimeSupport.Find<T> until the context changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace RepoGeral
{
    // Keeps a read-only membership index from Unity's own lifecycle methods.
    internal static partial class SceneObjectIndex
    {
        /// <summary>
        /// The initialized flag makes repeat calls do nothing. A type joins supported only when one
        /// of its methods was patched; unsupported types always use the native lookup.
        /// </summary>
        internal static void Initialize(ManualLogSource logger)
        {
            if (initialized) return;
            log = logger;
            harmony = new Harmony("br.fensavel.repogeral.sceneindex");
            HarmonyMethod observer = new HarmonyMethod(typeof(SceneObjectIndex), "Observed");
            foreach (Type type in trackedTypes)
            {
                // Unity destroys unmanaged objects without managed finalizers. Use
                // object-producing lifecycle messages and let the renewable index
                // refresh native availability, so C# wrappers cannot keep destroyed
                // objects alive or be attached to a completely different scene.
                MethodInfo guaranteed = null;
                // The names are tried in this order. DeclaredOnly means inherited methods are
                // ignored, so a type that only inherits Awake is skipped.
                foreach (string name in new[] { "Awake", "OnEnable", "Start" })
                {
                    MethodInfo candidate = type.GetMethod(name,
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                        null, Type.EmptyTypes, null);
                    if (candidate != null && !candidate.IsStatic && candidate.ReturnType == typeof(void))
                    {
                        guaranteed = candidate;
                        break;
                    }
                }
                if (guaranteed == null) continue;
                try
                {
                    harmony.Patch(guaranteed, postfix: observer);
                    supported.Add(type);
                }
                catch (Exception e)
                {
                    if (log != null)
                        log.LogWarning("Índice de objetos: consulta nativa mantida para " + type.Name +
                            " (" + e.GetType().Name + ").");
                }
            }
            SceneManager.sceneLoaded += SceneLoaded;
            SceneManager.sceneUnloaded += SceneUnloaded;
            initialized = true;
        }

        /// <summary>
        /// An entry is kept only when it is still alive by Unity's bool conversion, sits in a valid
        /// loaded scene, and neither the component nor its GameObject has any HideFlags.DontSave
        /// bit set.
        /// </summary>
        static bool Eligible(Component component)
        {
            return component && component.gameObject.scene.IsValid() && component.gameObject.scene.isLoaded &&
                ((component.hideFlags | component.gameObject.hideFlags) & (HideFlags.DontSave)) == 0;
        }

        /// <summary>
        /// Compares the room by reference. On any change it drops all buckets, and it also clears
        /// failed, so types that failed get another try in the new scene or room.
        /// </summary>
        static void Context()
        {
            Room currentRoom = PhotonNetwork.CurrentRoom;
            int currentScene = SceneManager.GetActiveScene().handle;
            if (activeScene == currentScene && (object)room == (object)currentRoom) return;
            buckets.Clear(); failed.Clear();
            activeScene = currentScene; room = currentRoom;
        }

        static void SceneLoaded(Scene ignored, LoadSceneMode mode)
        {
            buckets.Clear(); failed.Clear();
        }

        static void SceneUnloaded(Scene ignored)
        {
            buckets.Clear(); failed.Clear();
        }

        /// <summary>
        /// Harmony fills __instance by name. With no buckets, nothing is recorded; the later Seed
        /// in Population catches up on objects created before it.
        /// </summary>
        static void Observed(Component __instance)
        {
            if (!initialized || buckets.Count == 0) return;
            try
            {
                Context();
                // Also notify buckets that track a base type of this component.
                for (Type type = __instance.GetType(); type != null && typeof(Component).IsAssignableFrom(type); type = type.BaseType)
                {
                    IBucket bucket;
                    if (buckets.TryGetValue(type, out bucket)) bucket.Observe(__instance);
                }
            }
            catch (Exception e)
            {
                // A failed probe must never crash the game; keep the old foreground lookup.
                foreach (Type type in supported) failed.Add(type);
                buckets.Clear();
                if (log != null)
                    log.LogWarning("Índice de objetos suspenso nesta cena: " + e.GetType().Name);
            }
        }

        /// <summary>
        /// Falls back to the native lookup when not initialized, when the type is unsupported, or
        /// when the type has failed in the current context. While the active set does not change,
        /// it returns the same array instance.
        /// </summary>
        internal static T[] Population<T>() where T : Component
        {
            if (!initialized || !supported.Contains(typeof(T))) return RuntimeSupport.Find<T>();
            Context();
            if (failed.Contains(typeof(T))) return RuntimeSupport.Find<T>();
            try
            {
                IBucket bucket;
                if (!buckets.TryGetValue(typeof(T), out bucket))
                {
                    Bucket<T> seeded = new Bucket<T>();
                    seeded.Seed();
                    bucket = seeded;
                    buckets.Add(typeof(T), bucket);
                }
                return ((Bucket<T>)bucket).Population();
            }
            catch (Exception e)
            {
                // On failure the bucket is dropped and the type marked failed, so the following
                // calls in this context use the native lookup.
                buckets.Remove(typeof(T));
                failed.Add(typeof(T));
                if (log != null)
                    log.LogWarning("Índice de objetos: consulta nativa restaurada para " + typeof(T).Name +
                        " (" + e.GetType().Name + ").");
                return RuntimeSupport.Find<T>();
            }
        }

        internal static void Shutdown()
        {
            SceneManager.sceneLoaded -= SceneLoaded;
            SceneManager.sceneUnloaded -= SceneUnloaded;
            if (harmony != null) harmony.UnpatchSelf();
            harmony = null; buckets.Clear(); supported.Clear(); failed.Clear(); room = null; activeScene = int.MinValue;
            initialized = false; log = null;
        }

        interface IBucket { void Observe(Component component); }
        sealed partial class Bucket<T> : IBucket where T : Component
        {
            /// <summary>
            /// Entries are keyed by instance ID, so seeing the same object again from Seed and a
            /// lifecycle method replaces the entry instead of adding a second one.
            /// </summary>
            readonly Dictionary<int, T> members = new Dictionary<int, T>();
            /// <summary>
            /// These are scratch lists reused by each Population call, so no new lists are
            /// allocated per call.
            /// </summary>
            readonly List<int> expired = new List<int>();
            readonly List<T> visible = new List<T>();
            T[] published = Array.Empty<T>();

            internal void Seed()
            {
                // Seed from Unity's native lookup, including inactive objects.
                foreach (T found in UnityEngine.Object.FindObjectsByType<T>(
                    FindObjectsInactive.Include, FindObjectsSortMode.None))
                    Observe(found);
            }

            public void Observe(Component component)
            {
                // Inactive objects are still stored here; Population filters them by
                // activeInHierarchy on each call.
                if (component is T member && Eligible(member)) members[member.GetInstanceID()] = member;
            }

            internal T[] Population()
            {
                visible.Clear(); expired.Clear();
                foreach (KeyValuePair<int, T> pair in members)
                {
                    T value = pair.Value;
                    // Removals are collected during the loop and applied after it, because a
                    // Dictionary cannot change while it is being enumerated.
                    if (!Eligible(value)) { expired.Add(pair.Key); continue; }
                    // Match the historic Find population: only active objects are returned.
                    if (value.gameObject.activeInHierarchy) visible.Add(value);
                }
                foreach (int id in expired) members.Remove(id);
                // Compares entries in order by reference. For example, with published [a,b], a
                // visible [a,b] reuses the array, while [b,a] or [a] builds a new one.
                bool same = published.Length == visible.Count;
                for (int i = 0; same && i < visible.Count; i++) same = (object)published[i] == (object)visible[i];
                if (!same) published = visible.Count == 0 ? Array.Empty<T>() : visible.ToArray();
                return published;
            }
        }

        /// <summary>
        /// These are the only types Initialize tries to patch. Any other T always takes the native
        /// path.
        /// </summary>
        static readonly Type[] trackedTypes = new[]
        {
            typeof(ValuableObject), typeof(ItemAttributes), typeof(ItemBattery),
            typeof(PhysGrabObject), typeof(Enemy), typeof(EnemyParent),
            typeof(ExtractionPoint), typeof(PhysGrabCart),
        };
        static readonly Dictionary<Type, IBucket> buckets = new Dictionary<Type, IBucket>();
        static readonly HashSet<Type> supported = new HashSet<Type>();
        static readonly HashSet<Type> failed = new HashSet<Type>();
        static Harmony harmony;
        static ManualLogSource log;
        static Room room;
        static int activeScene = int.MinValue;
        static bool initialized;
    }
}
