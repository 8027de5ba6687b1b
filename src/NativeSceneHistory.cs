/*
 * On the host, records the view IDs and instantiation IDs of runtime-instantiated views in the
 * generated Main scene. While the Reload scene is ready to hand off, it removes their room-cached
 * history in small per-frame batches. BeginScene binds room and scene and captures the generator's
 * static view and existing views, and registration postfixes add later ones. The Reload update
 * prefix builds a lazy plan, checks each ID is no longer live, and sends removals, pausing the
 * native update until the plan is exhausted. Any inconsistency goes through Fail, which blocks
 * cleanup for that room.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using PhotonHashtable = ExitGames.Client.Photon.Hashtable;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace RepoGeral;

// Registra as views instanciadas da cena de geração e, no host, remove o histórico
// bufferizado delas durante a Reload, antes da troca de fase nativa.
internal static class NativeSceneHistory
{
    /// <summary>
    /// This caps the number of distinct view IDs per scene; a new ID beyond it fails the room
    /// instead of growing the set.
    /// </summary>
    const int MaximumViews = 8192;
    /// <summary>
    /// This is the upper bound on removals per frame. The send loop also stops once about 1 ms has
    /// passed since the prefix began.
    /// </summary>
    const int OperationsPerFrame = 12;
    /// <summary>
    /// This is the number of seconds of unscaled time allowed from PrepareCleanup to completion
    /// before the room is failed.
    /// </summary>
    const float CleanupDeadline = 30f;
    /// <summary>
    /// These buffered RPCs on the static generator view are removed by name before any per-view
    /// history.
    /// </summary>
    static readonly string[] LevelMethods =
    {
        "ModuleAmountRPC",
        "ItemSetup",
        "EnemyReadyAllRPC",
        "GenerateDone",
        "NavMeshSetupRPC",
        "EnemySpawnTargetRPC",
        "ModulesReadyRPC",
        "PrefabsLoadRPC"
    };
    /// <summary>
    /// views holds captured ViewIDs and roots holds their InstantiationIds.
    /// </summary>
    static readonly HashSet<int> views = new();
    static readonly HashSet<int> roots = new();
    /// <summary>
    /// This index of InstantiationIds of currently registered views is rebuilt only when
    /// registryRevision changes.
    /// </summary>
    static readonly HashSet<int> liveRoots = new();
    /// <summary>
    /// The plan is advanced one operation at a time, with nextOperation holding the peeked item
    /// while operationPending is true. An operation peeked but not sent this frame is sent next
    /// frame instead of being lost.
    /// </summary>
    static IEnumerator<CleanupOperation> operationCursor;
    static CleanupOperation nextOperation;
    static bool operationPending;
    /// <summary>
    /// This counter rises on every registration and successful unregistration. indexedRevision
    /// records the value at which liveRoots was built, with -1 meaning never.
    /// </summary>
    static long registryRevision;
    static long indexedRevision = -1;
    static ManualLogSource log;
    static Room room;
    /// <summary>
    /// Cleanup is disabled in this room after a failure. Reset and BindRoom keep it only while that
    /// room stays current.
    /// </summary>
    static Room blockedRoom;
    static int localActor;
    static int masterActor;
    /// <summary>
    /// The scene handle is stored as an int, and 0 means no scene is selected.
    /// </summary>
    static int sceneHandle;
    static int operationsSent;
    static int levelViewId;
    static LevelGenerator capturedLevel;
    static Scene sourceScene;
    static bool installed;
    static bool cleaned;
    static bool prepared;
    static float cleanupStarted;
    static MethodInfo handoffSetup;
    static MethodInfo allPlayersReady;
    static FieldInfo restarting;
    static FieldInfo minTime;

    /// <summary>
    /// Host is true only for this host acting as master client in a connected, ready room whose
    /// session is not ending.
    /// </summary>
    static bool Host => RuntimeSupport.IsHost && PhotonNetwork.IsMasterClient &&
        PhotonNetwork.InRoom && PhotonNetwork.IsConnectedAndReady &&
        PhotonNetwork.CurrentRoom != null && PhotonNetwork.LocalPlayer != null &&
        PhotonNetwork.MasterClient != null && !RuntimeSupport.NetworkSessionEnding;

    internal static void Initialize(Harmony harmony, ManualLogSource logger)
    {
        if (harmony == null)
            throw new ArgumentNullException(nameof(harmony));
        log = logger;
        installed = false;

        MethodInfo register = AccessTools.Method(typeof(PhotonNetwork), "RegisterPhotonView",
            new[] { typeof(PhotonView) });
        MethodInfo unregister = AccessTools.Method(typeof(PhotonNetwork), "LocalCleanPhotonView",
            new[] { typeof(PhotonView) });
        MethodInfo update = AccessTools.Method(typeof(ReloadScene), "Update", Type.EmptyTypes);
        handoffSetup = AccessTools.Method(typeof(ReloadScene), "HandoffSetup", Type.EmptyTypes);
        allPlayersReady = AccessTools.Method(typeof(ReloadScene), "AllPlayersReady", Type.EmptyTypes);
        restarting = AccessTools.Field(typeof(ReloadScene), "Restarting");
        minTime = AccessTools.Field(typeof(ReloadScene), "minTime");
        // Every reflected member is checked for shape before patching, so a mismatch throws
        // instead of patching the wrong target.
        if (register == null || !register.IsStatic || register.ReturnType != typeof(void) ||
            unregister == null || !unregister.IsStatic || unregister.ReturnType != typeof(bool) ||
            update == null || update.IsStatic || update.ReturnType != typeof(void) ||
            handoffSetup == null || handoffSetup.ReturnType != typeof(bool) ||
            allPlayersReady == null || allPlayersReady.ReturnType != typeof(bool) ||
            restarting == null || restarting.FieldType != typeof(bool) ||
            minTime == null || minTime.FieldType != typeof(float))
            throw new MissingMethodException("Contrato nativo de troca de cena não reconhecido.");

        HarmonyMethod registered = new HarmonyMethod(typeof(NativeSceneHistory), nameof(Registered));
        HarmonyMethod unregistered = new HarmonyMethod(typeof(NativeSceneHistory), nameof(Unregistered));
        HarmonyMethod beforeReloadUpdate = new HarmonyMethod(typeof(NativeSceneHistory), nameof(BeforeReloadUpdate));
        try
        {
            harmony.Patch(register, postfix: registered);
            harmony.Patch(unregister, postfix: unregistered);
            harmony.Patch(update, prefix: beforeReloadUpdate);
        }
        catch
        {
            harmony.Unpatch(register, registered.method);
            harmony.Unpatch(unregister, unregistered.method);
            harmony.Unpatch(update, beforeReloadUpdate.method);
            throw;
        }
        installed = true;
    }

    internal static void BeginScene(LevelGenerator level)
    {
        try
        {
            if (!installed || !Host || !level)
                return;
            BindRoom();
            SelectScene(level.gameObject.scene);
            capturedLevel = level;
            PhotonView levelView = level.GetComponent<PhotonView>();
            // The generator's own view must be scene-placed, non-persistent and have a positive
            // ID. That ID is the target of the LevelMethods removals.
            if (levelView && !levelView.isRuntimeInstantiated &&
                !levelView.PersistAcrossSceneReset && levelView.ViewID > 0)
                levelViewId = levelView.ViewID;
            else
                Fail("view estática da geração não reconhecida");
            // Views registered before BeginScene are picked up here; Capture drops those outside
            // the selected scene.
            foreach (PhotonView registered in PhotonNetwork.PhotonViewCollection)
                Capture(registered);
        }
        catch (Exception ex)
        {
            // Exceptions become a Fail, so a capture error blocks the room instead of reaching the
            // caller.
            Fail("captura inicial incompleta: " + ex.GetBaseException().Message);
        }
    }

    internal static bool CoverageReady(LevelGenerator level)
    {
        // Recording is complete for this level only for an installed host in the bound, unblocked
        // room. The actors, scene and generator object must match the captured ones, and cleanup
        // must not have run yet.
        return installed && Host && !ReferenceEquals(blockedRoom, PhotonNetwork.CurrentRoom) &&
            ReferenceEquals(room, PhotonNetwork.CurrentRoom) &&
            localActor == PhotonNetwork.LocalPlayer.ActorNumber &&
            masterActor == PhotonNetwork.MasterClient.ActorNumber && level &&
            ReferenceEquals(level, capturedLevel) &&
            (SceneHandle)sceneHandle == level.gameObject.scene.handle && !cleaned;
    }

    internal static void Reset()
    {
        // Resetting with uncleaned records in the still-current room blocks that room, since that
        // history can no longer be removed. A different current room drops the block.
        if (room != null && ReferenceEquals(room, PhotonNetwork.CurrentRoom) && !cleaned &&
            (views.Count > 0 || levelViewId > 0))
            blockedRoom = room;
        ClearRecords();
        room = null;
        localActor = masterActor = 0;
        if (!ReferenceEquals(blockedRoom, PhotonNetwork.CurrentRoom))
            blockedRoom = null;
    }

    internal static void Shutdown()
    {
        Reset();
        installed = false;
    }

    static void BindRoom()
    {
        Room current = PhotonNetwork.CurrentRoom;
        // In the same room nothing changes. A new room drops all records and rebinds actor
        // numbers, and a block survives only if it names that room.
        if (ReferenceEquals(room, current))
            return;
        ClearRecords();
        room = current;
        localActor = PhotonNetwork.LocalPlayer.ActorNumber;
        masterActor = PhotonNetwork.MasterClient.ActorNumber;
        if (!ReferenceEquals(blockedRoom, current))
            blockedRoom = null;
    }

    static void ClearRecords()
    {
        DisposePlan();
        views.Clear();
        roots.Clear();
        liveRoots.Clear();
        indexedRevision = -1;
        operationsSent = 0;
        sceneHandle = 0;
        levelViewId = 0;
        capturedLevel = null;
        sourceScene = default;
        prepared = false;
        cleaned = false;
        cleanupStarted = 0f;
    }

    static void SelectScene(Scene scene)
    {
        if ((SceneHandle)sceneHandle == scene.handle)
            return;
        // Moving to a new scene handle while the previous one still holds uncleaned records fails
        // the room before they are dropped.
        if (sceneHandle != 0 && !cleaned && (views.Count > 0 || levelViewId > 0))
            Fail("a cena seguinte começou antes da limpeza do histórico anterior");
        ClearRecords();
        sceneHandle = (int)scene.handle;
        sourceScene = scene;
    }

    static void Registered(PhotonView netView)
    {
        // The revision is bumped before any filtering, so the live-root index is rebuilt even for
        // views that are not captured.
        registryRevision++;
        try
        {
            if (!installed || !Host || !netView || !netView.isRuntimeInstantiated ||
                netView.PersistAcrossSceneReset || netView.ViewID <= 0 ||
                netView.InstantiationId <= 0)
                return;
            BindRoom();
            Scene scene = netView.gameObject.scene;
            // Only views in a valid scene named Main are recorded.
            if (!scene.IsValid() || scene.name != "Main")
                return;
            SelectScene(scene);
            Capture(netView);
        }
        catch (Exception ex)
        {
            Fail("captura de view incompleta: " + ex.GetBaseException().Message);
        }
    }

    static void Unregistered(bool __result)
    {
        // Only a successful unregistration changes the registry, so only then is the revision
        // bumped.
        if (__result)
            registryRevision++;
    }

    static void Capture(PhotonView view)
    {
        // Scene-placed or persistent views, views without IDs, and views outside the selected
        // scene handle are ignored silently.
        if (!view || !view.isRuntimeInstantiated || view.PersistAcrossSceneReset ||
            view.ViewID <= 0 || view.InstantiationId <= 0 ||
            view.gameObject.scene.handle != (SceneHandle)sceneHandle)
            return;
        // Once cleanup is prepared or done, the lazy plan would miss a new view, so the room
        // fails.
        if (prepared || cleaned)
        {
            Fail("nova view apareceu depois do fechamento do histórico");
            return;
        }
        // An ID already present does not count against the cap, but a new one at 8192 entries
        // fails.
        if (!views.Contains(view.ViewID) && views.Count >= MaximumViews)
        {
            Fail("limite do histórico de views da cena atingido");
            return;
        }
        views.Add(view.ViewID);
        // roots can be smaller than views because views of one instantiated object share its
        // InstantiationId.
        roots.Add(view.InstantiationId);
    }

    static bool SameContext()
    {
        return Host && ReferenceEquals(room, PhotonNetwork.CurrentRoom) &&
            localActor == PhotonNetwork.LocalPlayer.ActorNumber &&
            masterActor == PhotonNetwork.MasterClient.ActorNumber;
    }

    static bool BeforeReloadUpdate(ReloadScene __instance)
    {
        // Returning true lets the native ReloadScene.Update run. Returning false skips it for the
        // frame, which holds the phase change while removals are pending.
        if (!installed || !Host || room == null || sceneHandle == 0 || cleaned)
            return true;
        if (!SameContext())
        {
            Fail("sala ou autoridade mudou durante a troca de fase");
            return true;
        }
        if (ReferenceEquals(blockedRoom, room))
            return true;

        try
        {
            // Cleanup waits for all of these: this ReloadScene is in the active Reload scene, is
            // not restarting, its minTime has elapsed, handoff is set up, all players are ready,
            // and no level load is in progress.
            if (!__instance || __instance.gameObject.scene != SceneManager.GetActiveScene() ||
                __instance.gameObject.scene.name != "Reload" ||
                (bool)restarting.GetValue(__instance) || (float)minTime.GetValue(__instance) > 0f ||
                !(bool)handoffSetup.Invoke(__instance, null) ||
                !(bool)allPlayersReady.Invoke(__instance, null))
                return true;
            float progress = PhotonNetwork.LevelLoadingProgress;
            if (progress != 0f && progress != 1f)
                return true;
            // The recorded generated scene must have unloaded before removals start; if it is
            // still loaded, the room fails.
            if (sourceScene.IsValid() && sourceScene.isLoaded)
            {
                Fail("a cena antiga ainda está carregada na janela de limpeza");
                return true;
            }

            // Todo o preparo compartilha o mesmo orçamento por frame.
            long started = System.Diagnostics.Stopwatch.GetTimestamp();
            // PrepareCleanup runs once and may itself call Fail, which the blockedRoom check that
            // follows catches.
            if (!prepared)
                PrepareCleanup();
            if (ReferenceEquals(blockedRoom, room))
                return true;
            if (UnityEngine.Time.unscaledTime - cleanupStarted > CleanupDeadline)
            {
                Fail("prazo da limpeza do histórico excedido");
                return true;
            }
            if (!RefreshLiveRoots())
                return true;
            // An empty plan completes at once and lets the native update proceed in the same
            // frame.
            if (!PeekOperation())
            {
                CompleteCleanup();
                return true;
            }
            // When the outgoing queue cannot take a batch of 12, the native update stays held and
            // the prefix retries next frame.
            if (!NativeSendPressure.MayStart(OperationsPerFrame))
                return false;
            // The loop stops after 12 sends or once about 1 ms has passed since started,
            // preparation included. For example, if preparation took 2 ms, nothing is sent this
            // frame and the pending operation waits.
            for (int sent = 0; sent < OperationsPerFrame &&
                 (System.Diagnostics.Stopwatch.GetTimestamp() - started) /
                     (double)System.Diagnostics.Stopwatch.Frequency < 0.001; sent++)
            {
                if (!SameContext())
                {
                    Fail("contexto de rede mudou durante a limpeza");
                    return true;
                }
                if (!PeekOperation())
                {
                    CompleteCleanup();
                    return true;
                }
                CleanupOperation operation = nextOperation;
                if (!SafeToRemove(operation))
                    return true;
                // Named operations use RemoveBufferedRPCs on the generator view for that method,
                // limited to the master actor except for ModulesReadyRPC, which passes null for
                // any sender. Unnamed operations raise a cache-removal event with the ID under key
                // 0 for code 200 or key 7 for code 202. A code 202 removal targets the creator
                // actor.
                bool removed = operation.Method != null
                    ? PhotonNetwork.RemoveBufferedRPCs(operation.Id, operation.Method,
                        operation.Method == "ModulesReadyRPC" ? null : new[] { masterActor })
                    : PhotonNetwork.NetworkingClient.OpRaiseEvent(operation.Code, new PhotonHashtable
                        {
                            [(byte)(operation.Code == 200 ? 0 : 7)] = operation.Id,
                            [(byte)9] = false
                        }, new RaiseEventOptions
                        {
                            CachingOption = EventCaching.RemoveFromRoomCache,
                            TargetActors = operation.Code == 202 ? new[] { operation.Creator } : null
                        },
                        SendOptions.SendReliable);
                if (!removed)
                {
                    Fail("remoção pontual do histórico não pôde ser enfileirada");
                    return true;
                }
                // The pending operation is consumed only after a successful send, so
                // operationsSent counts enqueued removals.
                operationPending = false;
                operationsSent++;
            }
            // Returning false after a batch keeps the native update paused until the plan runs
            // out.
            return false;
        }
        catch (Exception ex)
        {
            Fail("falha ao preparar histórico: " + ex.GetBaseException().Message);
            return true;
        }
    }

    static void PrepareCleanup()
    {
        prepared = true;
        // This timestamp starts the 30 second deadline checked on each later frame.
        cleanupStarted = UnityEngine.Time.unscaledTime;
        operationsSent = 0;
        DisposePlan();
        if (levelViewId <= 0)
        {
            Fail("histórico estático da geração não foi capturado");
            return;
        }
        operationCursor = CleanupPlan().GetEnumerator();
    }

    /// <summary>
    /// The plan yields lazily in three passes: the eight LevelMethods on the generator view, one
    /// code 200 removal per captured view, then one code 202 removal per instance root. Capture
    /// refuses additions once prepared is set, so the sets stay fixed while the cursor is live.
    /// </summary>
    static IEnumerable<CleanupOperation> CleanupPlan()
    {
        foreach (string method in LevelMethods)
            yield return new CleanupOperation { Code = 200, Id = levelViewId, Method = method };
        foreach (int viewId in views)
            yield return new CleanupOperation { Code = 200, Id = viewId };
        foreach (int instantiationId in roots)
            yield return new CleanupOperation
            {
                Code = 202,
                Id = instantiationId,
                Creator = unchecked(instantiationId / PhotonNetwork.MAX_VIEW_IDS)
            };
    }

    static void DisposePlan()
    {
        operationCursor?.Dispose();
        operationCursor = null;
        operationPending = false;
    }

    static bool PeekOperation()
    {
        // An operation that is still pending is returned again rather than advancing the cursor.
        if (operationPending)
            return true;
        if (!operationCursor.MoveNext())
            return false;
        nextOperation = operationCursor.Current;
        operationPending = true;
        return true;
    }

    static void CompleteCleanup()
    {
        cleaned = true;
        DisposePlan();
        log?.LogInfo("Histórico da cena: " + views.Count + " views e " + roots.Count +
            " instâncias aposentadas; " + operationsSent + " remoções pontuais enfileiradas antes da próxima fase.");
        views.Clear();
        roots.Clear();
        liveRoots.Clear();
    }

    static bool RefreshLiveRoots()
    {
        // The index is rebuilt only when the registry has changed. Any registered view whose
        // instance is among the captured roots fails the room.
        if (indexedRevision == registryRevision)
            return true;
        liveRoots.Clear();
        foreach (PhotonView current in PhotonNetwork.PhotonViewCollection)
        {
            if (!current || current.InstantiationId <= 0)
                continue;
            if (roots.Contains(current.InstantiationId))
            {
                Fail("uma instância da cena antiga permanece registrada");
                return false;
            }
            liveRoots.Add(current.InstantiationId);
        }
        indexedRevision = registryRevision;
        return true;
    }

    // Primeiro reconhece o endereço estático da geração dentro da Reload e falha fechado
    // se ele já tiver virado outro objeto; depois confere instâncias vivas.
    static bool SafeToRemove(CleanupOperation operation)
    {
        // For a named operation, the ID may be absent or may belong to a scene-placed,
        // non-persistent ReloadScene view in the active scene. Any other live owner fails.
        PhotonView live = PhotonNetwork.GetPhotonView(operation.Id);
        if (operation.Method != null)
        {
            if (live && (live.isRuntimeInstantiated || live.PersistAcrossSceneReset ||
                live.gameObject.scene != SceneManager.GetActiveScene() || !live.GetComponent<ReloadScene>()))
            {
                Fail("view estática da geração foi reutilizada fora da Reload");
                return false;
            }
            return true;
        }

        // A per-view removal requires the ID to be unregistered. A root removal also requires that
        // no live view carries that InstantiationId, and the index is refreshed first.
        if (live)
        {
            Fail("um ID do histórico já pertence a uma view registrada");
            return false;
        }
        if (operation.Code == 202 && (!RefreshLiveRoots() || liveRoots.Contains(operation.Id)))
        {
            Fail("uma instância do histórico ainda possui views registradas");
            return false;
        }
        return true;
    }

    /// <summary>
    /// Code 200 entries carry a view ID and optionally a method name; code 202 entries carry an
    /// instantiation ID and its creator actor.
    /// </summary>
    struct CleanupOperation
    {
        internal byte Code;
        internal int Id;
        internal int Creator;
        internal string Method;
    }

    // Diagnóstico fail-closed: bloqueia a sala atual e descarta o plano de limpeza.
    static void Fail(string reason)
    {
        // Fail falls back to the bound room when none is current. A failure in an already blocked
        // room does nothing, so only the first reason is logged.
        Room current = PhotonNetwork.CurrentRoom ?? room;
        if (current == null || ReferenceEquals(blockedRoom, current))
            return;

        blockedRoom = current;
        DisposePlan();
        prepared = false;
        // Logging errors are swallowed, so Fail never throws inside a patch.
        try
        {
            log?.LogWarning("Entrada direta indisponível nesta sala: " + reason +
                ". A troca de fase nativa continua; nenhum ID será limpo depois da nova cena.");
        }
        catch
        {
        }
    }
}
