/*
 * Samples the state of Photon message dispatch, scene loading and pause records, plus some level,
 * loading screen and avatar fields, into a `Snapshot` using reflection only. Each field is
 * resolved once into a `FieldSlot`. A lookup or read failure leaves its value at the snapshot
 * default, -1 for numbers and null for nullable flags, instead of throwing. A failed read of the
 * pause records or of the async scene operation sets a static flag that skips that part on every
 * later call.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Reflection;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace RepoGeral
{
    // Read-only reflection over Photon and game fields. A missing or mismatched member only leaves its
    // value unknown; nothing in RPCs, scene loading or game state is changed.
    internal static class NativeLoadingObservation
    {
        /// <summary>
        /// More pause records than this are counted but not inspected.
        /// </summary>
        private const int PauseLimit = 16;
        /// <summary>
        /// May be null; a `FieldSlot` with a null owner never resolves, so every pause field then
        /// reads as unknown.
        /// </summary>
        private static readonly Type PauseType = typeof(PhotonNetwork).GetNestedType(
            "IncomingMessagePause", BindingFlags.NonPublic);
        /// <summary>
        /// Static fields of `PhotonNetwork` take a null owner in `TryRead`.
        /// </summary>
        private static readonly FieldSlot<bool> Queue = new FieldSlot<bool>(
            typeof(PhotonNetwork), "isMessageQueueRunning", true);
        private static readonly FieldSlot<bool> ScenePaused = new FieldSlot<bool>(
            typeof(PhotonNetwork), "loadingLevelAndPausedNetwork", true);
        private static readonly FieldSlot<object> SceneScope = new FieldSlot<object>(
            typeof(PhotonNetwork), "activeSceneLoadScope", true);
        private static readonly FieldSlot<object> SceneCancellation = new FieldSlot<object>(
            typeof(PhotonNetwork), "cancellingSceneLoadScope", true);
        private static readonly FieldSlot<AsyncOperation> SceneOperation = new FieldSlot<AsyncOperation>(
            typeof(PhotonNetwork), "_AsyncLevelLoadingOperation", true);
        private static readonly FieldSlot<float> Budget = new FieldSlot<float>(
            typeof(PhotonNetwork), "DispatchTimeBudget", true);
        private static readonly FieldSlot<double> Used = new FieldSlot<double>(
            typeof(PhotonNetwork), "dispatchBudgetUsed", true);
        private static readonly FieldSlot<int> BudgetFrame = new FieldSlot<int>(
            typeof(PhotonNetwork), "dispatchBudgetFrame", true);
        private static readonly FieldSlot<IList> Pauses = new FieldSlot<IList>(
            typeof(PhotonNetwork), "incomingMessagePauses", true);
        /// <summary>
        /// Instance fields of each pause record, read from the elements of the
        /// `incomingMessagePauses` list.
        /// </summary>
        private static readonly FieldSlot<Behaviour> PauseOwner = new FieldSlot<Behaviour>(
            PauseType, "owner", false);
        private static readonly FieldSlot<Room> PauseRoom = new FieldSlot<Room>(
            PauseType, "room", false);
        private static readonly FieldSlot<Stopwatch> PauseTimer = new FieldSlot<Stopwatch>(
            PauseType, "timer", false);
        private static readonly FieldSlot<double> PauseDuration = new FieldSlot<double>(
            PauseType, "duration", false);
        private static readonly FieldSlot<int> PauseFrame = new FieldSlot<int>(
            PauseType, "lastRefreshFrame", false);
        private static readonly FieldSlot<int> ModuleTarget = new FieldSlot<int>(
            typeof(LevelGenerator), "ModulesSpawnedTarget", false);
        private static readonly FieldSlot<int> ModuleDone = new FieldSlot<int>(
            typeof(LevelGenerator), "ModulesSpawned", false);
        private static readonly FieldSlot<bool> GenerationPending = new FieldSlot<bool>(
            typeof(LevelGenerator), "generateDonePending", false);
        private static readonly FieldSlot<bool> AnimationStarted = new FieldSlot<bool>(
            typeof(LoadingUI), "levelAnimationStarted", false);
        private static readonly FieldSlot<bool> AnimationComplete = new FieldSlot<bool>(
            typeof(LoadingUI), "levelAnimationCompleted", false);
        private static readonly FieldSlot<bool> Spawned = new FieldSlot<bool>(
            typeof(PlayerAvatar), "spawned", false);

        /// <summary>
        /// Nothing in this file resets these flags once set.
        /// </summary>
        private static bool pauseReadFailed;
        private static bool sceneReadFailed;

        internal static Snapshot Read()
        {
            // -1 marks a numeric value as unknown until a read fills it.
            Snapshot result = new Snapshot
            {
                sampleFrame = Time.frameCount,
                dispatchFrame = -1,
                pauseRecordCount = -1,
                activePauseCount = -1,
                frameGracePauseCount = -1,
                longestRemainingPauseMs = -1,
                asyncSceneProgress = -1,
                dispatchBudgetMs = -1,
                dispatchUsedMs = -1,
                expectedModules = -1,
                completedModules = -1
            };
            bool value;
            if (Queue.TryRead(null, out value)) result.queueRunning = value;
            bool pausedKnown = ScenePaused.TryRead(null, out value);
            result.sceneLoading = pausedKnown && value;
            object scope, cancelledScope;
            bool scopeKnown = SceneScope.TryRead(null, out scope);
            bool cancellationKnown = SceneCancellation.TryRead(null, out cancelledScope);
            // Loading is true if any one source says so; the result is known only if all three
            // reads succeeded. Example: paused reads false, scope read fails, cancellation is null
            // gives `sceneLoading` false and `sceneLoadingKnown` false.
            result.sceneLoading |= (scopeKnown && scope != null) || (cancellationKnown && cancelledScope != null);
            result.sceneLoadingKnown = pausedKnown && scopeKnown && cancellationKnown;
            AsyncOperation operation;
            if (!sceneReadFailed && SceneOperation.TryRead(null, out operation) && operation != null)
            {
                // An exception from the operation stops all later operation reads through
                // `sceneReadFailed`.
                try { result.asyncSceneProgress = operation.progress; result.sceneLoading |= !operation.isDone; }
                catch { sceneReadFailed = true; }
            }
            float configuredBudget;
            if (Budget.TryRead(null, out configuredBudget) && Finite(configuredBudget) && configuredBudget >= 0f)
                result.dispatchBudgetMs = configuredBudget * 1000d;
            double used;
            int dispatchFrame;
            if (BudgetFrame.TryRead(null, out dispatchFrame))
            {
                result.dispatchFrame = dispatchFrame;
                if (Used.TryRead(null, out used) && Finite(used) && used >= 0d)
                    result.dispatchUsedMs = dispatchFrame == result.sampleFrame ? used * 1000d : 0d;
            }
            ReadPauses(ref result);
            LevelGenerator generator = LevelGenerator.Instance;
            int modules;
            if (generator)
            {
                if (ModuleTarget.TryRead(generator, out modules)) result.expectedModules = modules;
                if (ModuleDone.TryRead(generator, out modules)) result.completedModules = modules;
                if (GenerationPending.TryRead(generator, out value)) result.generateDonePending = value;
            }
            LoadingUI loading = LoadingUI.instance;
            if (loading)
            {
                if (AnimationStarted.TryRead(loading, out value)) result.loadingAnimationStarted = value;
                if (AnimationComplete.TryRead(loading, out value)) result.loadingAnimationCompleted = value;
            }
            PlayerAvatar ownAvatar = PlayerAvatar.instance;
            if (ownAvatar && Spawned.TryRead(ownAvatar, out value)) result.ownAvatarSpawned = value;
            return result;
        }

        /// <summary>
        /// Counts stay -1 if the list cannot be read. If the client is not joined and connected,
        /// the loop is skipped and the counts become 0.
        /// </summary>
        private static void ReadPauses(ref Snapshot result)
        {
            if (pauseReadFailed) return;
            IList pauses;
            if (!Pauses.TryRead(null, out pauses) || pauses == null) return;
            try
            {
                result.pauseRecordCount = pauses.Count;
                // Over the limit, only the record count and the truncation flag are set; the other
                // pause counts stay -1.
                if (pauses.Count > PauseLimit) { result.pauseRecordsTruncated = true; return; }
                int active = 0, expired = 0; double longest = 0;
                LoadBalancingClient client = PhotonNetwork.NetworkingClient;
                bool connected = client != null && client.State == ClientState.Joined &&
                    client.LoadBalancingPeer != null && client.LoadBalancingPeer.PeerState == ExitGames.Client.Photon.PeerStateValue.Connected;
                Room room = PhotonNetwork.CurrentRoom;
                for (int i = 0; connected && i < pauses.Count; i++)
                {
                    object pause = pauses[i];
                    Behaviour owner; Room pauseRoom; Stopwatch timer; double duration; int lastFrame;
                    if (pause == null || !PauseOwner.TryRead(pause, out owner) || !PauseRoom.TryRead(pause, out pauseRoom) ||
                        !PauseTimer.TryRead(pause, out timer) || !PauseDuration.TryRead(pause, out duration) ||
                        !PauseFrame.TryRead(pause, out lastFrame) || timer == null) { pauseReadFailed = true; return; }
                    double elapsed = timer.Elapsed.TotalSeconds;
                    if (!Finite(duration) || !Finite(elapsed) || duration <= 0d || elapsed < 0d) { pauseReadFailed = true; return; }
                    if (PauseIsActive(owner && owner.isActiveAndEnabled, ReferenceEquals(pauseRoom, room), elapsed, duration, result.sampleFrame, lastFrame))
                    {
                        // Records kept active only by the frame grace are counted as expired.
                        active++; if (elapsed >= duration) expired++;
                        // Example: duration 2 s with 0.5 s elapsed gives 1500 ms remaining;
                        // expired records contribute 0.
                        longest = Math.Max(longest, Math.Max(0d, duration - elapsed) * 1000d);
                    }
                }
                result.activePauseCount = active; result.frameGracePauseCount = expired; result.longestRemainingPauseMs = longest;
            }
            catch { pauseReadFailed = true; }
        }

        /// <summary>
        /// Example: at frame 100, a record refreshed at frame 98 is still active after its duration
        /// ends, while one refreshed at frame 97 is not.
        /// </summary>
        internal static bool PauseIsActive(bool ownerActive, bool sameRoom, double elapsedSeconds, double durationSeconds, int currentFrame, int lastRefreshFrame)
        {
            // A record counts while its owner is active in the same room and it either has time left
            // or was refreshed within the last two frames.
            return ownerActive && sameRoom && (elapsedSeconds < durationSeconds || currentFrame - lastRefreshFrame <= 2);
        }

        private static bool Finite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }

        /// <summary>
        /// The field is resolved once. It must match the requested static or instance kind and be
        /// assignable to `T`. Any failed read clears the field, so later reads return false without
        /// retrying reflection.
        /// </summary>
        private sealed class FieldSlot<T>
        {
            private FieldInfo field;
            internal FieldSlot(Type owner, string name, bool isStatic)
            {
                try
                {
                    if (owner == null) return;
                    FieldInfo found = owner.GetField(name, BindingFlags.Public | BindingFlags.NonPublic |
                        (isStatic ? BindingFlags.Static : BindingFlags.Instance));
                    if (found != null && found.IsStatic == isStatic && typeof(T).IsAssignableFrom(found.FieldType)) field = found;
                }
                catch { field = null; }
            }

            internal bool TryRead(object owner, out T value)
            {
                value = default(T);
                if (field == null) return false;
                try { value = (T)field.GetValue(owner); return true; } catch { field = null; return false; }
            }
        }

        /// <summary>
        /// Nullable flags stay null and numbers stay -1 when their source could not be read.
        /// </summary>
        internal struct Snapshot
        {
            internal bool? queueRunning;
            internal bool sceneLoading;
            internal bool sceneLoadingKnown;
            internal bool pauseRecordsTruncated;
            internal int sampleFrame, dispatchFrame, pauseRecordCount, activePauseCount, frameGracePauseCount;
            internal double longestRemainingPauseMs, asyncSceneProgress, dispatchBudgetMs, dispatchUsedMs;
            internal int expectedModules, completedModules;
            internal bool? generateDonePending, loadingAnimationStarted, loadingAnimationCompleted, ownAvatarSpawned;
        }
    }
}
