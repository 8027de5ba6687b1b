/*
 * Lets players join a host's multiplayer room after a level has started, and acts only on the
 * host. Initialize installs Harmony patches that retarget the game's own generation,
 * module-connection, extraction and loading RPCs, so late joiners get them from Photon's buffer or
 * by direct send. Other patches hook spawn and entry events. Tick runs a 0.1 s loop that moves
 * each pending join through native acknowledgements and budgeted sends, and a 0.5 s loop that
 * opens or closes the room. BeginSceneCapture resets per-scene state and bumps sceneEpoch; each
 * PendingJoin moves from pending to recent when it finishes, expires or fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace RepoGeral {
    /// <summary>
    /// All members are static. Initialize must run before Tick or DrawPanel, because both read the
    /// config entries it binds. Shutdown removes the Harmony patches and empties the shared
    /// collections, so a later Initialize starts from a clean slate.
    /// </summary>
    public static class LateJoin {
        /// <summary>
        /// Config entries bound in Initialize. Tick's slow loop reads them every half second, so a
        /// toggle changed in the panel takes effect on the next check. Numeric ranges come from the
        /// AcceptableValueRange given at binding.
        /// </summary>
        private static ConfigEntry<bool> openWaitingRoom;
        private static ConfigEntry<int> capacity;
        private static ConfigEntry<bool> experimental;
        private static ConfigEntry<bool> allowTruck;
        private static ConfigEntry<bool> allowShop;
        private static ConfigEntry<bool> allowLevel;
        private static ConfigEntry<bool> minimal;
        private static ConfigEntry<bool> spawnNearHost;
        private static ConfigEntry<bool> strictExtractions;
        /// <summary>
        /// Seconds a pending join may go without accepted progress. AcceptNewProgress, MarkReady
        /// and a sent GenerateDone each move the deadline this far ahead; past it, ProcessPending
        /// marks the entry TimedOut and moves it to recent.
        /// </summary>
        private static ConfigEntry<float> joinTimeout;
        private static ConfigEntry<float> stableDelay;
        private static ConfigEntry<float> retryDelay;
        /// <summary>
        /// Caps snapshot attempts at resendLimit + 1. With the default 1, a failed snapshot is
        /// retried once, and the entry moves to recent when Attempts reaches 2 and fails again.
        /// </summary>
        private static ConfigEntry<int> resendLimit;
        private static ConfigEntry<string> namePrefix;
        private static ManualLogSource log;
        private static Harmony harmony;
        /// <summary>
        /// Photon view IDs of modules whose connection RPC ran on the host during this scene.
        /// CoverageReady compares the count with the level's ModulesSpawnedTarget and with how many
        /// of those views are still alive and set up.
        /// </summary>
        private static readonly HashSet<int> capturedModules = new HashSet<int>();
        /// <summary>
        /// Last stable extraction state buffered per extraction-point view ID. It decides whether
        /// an earlier buffered StateSetRPC must be removed, and ExtractionCoverageReady checks it
        /// against each point's live currentState.
        /// </summary>
        private static readonly Dictionary<int, ExtractionPoint.State> cachedExtractionStates = new Dictionary<int, ExtractionPoint.State>();
        /// <summary>
        /// Actor number to avatar whose LoadingLevelAnimationCompletedRPC was seen in the captured
        /// scene. Filled for every player, not just joiners, because TryCollectCompletedAvatars
        /// needs one acknowledgement per room member.
        /// </summary>
        private static readonly Dictionary<int, PlayerAvatar> observedLoadingAcks = new Dictionary<int, PlayerAvatar>();
        /// <summary>
        /// Entries that finished, expired or failed, kept by actor number. They can still be
        /// resumed by late native progress, by ResumeRosterWaiters or by RetryRecent. Remember
        /// keeps at most 20.
        /// </summary>
        private static readonly Dictionary<int, PendingJoin> recent = new Dictionary<int, PendingJoin>();
        /// <summary>
        /// Joins still in progress, keyed by actor number. While it holds any entry, Tick keeps the
        /// room closed, so joins are processed with the room shut.
        /// </summary>
        private static readonly Dictionary<int, PendingJoin> pending = new Dictionary<int, PendingJoin>();
        /// <summary>
        /// Short message about the last snapshot outcome, appended to Status while the room is
        /// open. Cleared at each scene start.
        /// </summary>
        private static string lastSyncStatus = "";
        /// <summary>
        /// The LevelGenerator whose generation this class captured. Most checks compare it with
        /// LevelGenerator.Instance and its scene, so events from an older or unloaded scene are
        /// ignored.
        /// </summary>
        private static LevelGenerator capturedLevel;
        private static bool activeOpened;
        private static bool patchesAvailable;
        /// <summary>
        /// Set only when the host started this scene. Generation sends seen while it is false are
        /// not counted, so a scene generated by another master never looks fully covered.
        /// </summary>
        private static bool captureEnabledForScene;
        /// <summary>
        /// True once at least one buffered PrefabsLoadRPC was confirmed enqueued for this scene.
        /// </summary>
        private static bool prefabPreparationCovered;
        /// <summary>
        /// True when GenerateDone was switched from buffered to a plain All send. Each joiner must
        /// then get GenerateDone directly from ProcessPending after its own preparation.
        /// </summary>
        private static bool generationCompletionDeferred;
        /// <summary>
        /// Set by any refused enqueue or failed buffer removal during generation. It stays set for
        /// the scene, which keeps CoverageReady false.
        /// </summary>
        private static bool generationCacheIncomplete;
        /// <summary>
        /// Planned/enqueued counter pairs for buffered prefab batches and module connections.
        /// CoverageReady requires each pair to match. Example: 5 batches planned and 4 enqueued
        /// keeps admission closed.
        /// </summary>
        private static int prefabBatchesPlanned;
        private static int prefabBatchesEnqueued;
        private static int connectionsPlanned;
        private static int connectionsEnqueued;
        /// <summary>
        /// Values from the host's own AllPlayerSpawnedRPC. TrackPeer copies them into an entry, so
        /// SendBootstrapStep can replay the same game event and module count to the joiner.
        /// </summary>
        private static NetworkManager generationNetwork;
        private static bool generationEventCaptured;
        private static int generationGameEvent;
        private static Room generationHistoryRoom;
        /// <summary>
        /// Room where removing an old buffered generation RPC failed. While it is still the current
        /// room, CoverageReady stays false.
        /// </summary>
        private static Room generationCleanupFailedRoom;
        /// <summary>
        /// View and actor of the last GenerateDone sent from here, so ClearGenerationHistory can
        /// remove it from the room buffer on the next transition.
        /// </summary>
        private static int generationHistoryView;
        private static int generationHistoryActor;
        /// <summary>
        /// Room and level view that buffered PrefabsLoadRPC. ClearPrefabPreparation only removes
        /// them while still in that same room.
        /// </summary>
        private static Room prefabPreparationRoom;
        private static int prefabPreparationViewId;
        /// <summary>
        /// Inputs of the last coverage count, with -1 meaning none yet. If target, spawned and
        /// captured counts are unchanged and fewer than 5 s have passed, CoverageReady returns
        /// lastCoverage without walking the views again.
        /// </summary>
        private static int coverageTarget = -1;
        private static int coverageSpawned = -1;
        private static int coverageCount = -1;
        private static float nextCoverageCheck;
        private static bool lastCoverage;
        /// <summary>
        /// Unscaled-time thresholds for Tick's 0.5 s loop, its 0.1 s loop and the 0.5 s roster
        /// check while draining a transition.
        /// </summary>
        private static float nextCheck;
        private static float nextCatchup;
        private static float nextDrainRosterCheck;
        /// <summary>
        /// Extraction points seen sending state or goal RPCs, keyed by view ID.
        /// CurrentExtractionPoints drops destroyed ones and those outside the captured scene.
        /// </summary>
        private static readonly Dictionary<int, ExtractionPoint> capturedExtractionPoints = new Dictionary<int, ExtractionPoint>();
        /// <summary>
        /// Round-robin cursor for ProcessPending. pendingOrder is a reused snapshot of pending's
        /// keys, so entries can be removed while iterating.
        /// </summary>
        private static int pendingOffset;
        private static readonly List<int> pendingOrder = new List<int>();
        /// <summary>
        /// Byte accounting shared with SnapshotSteps. An iterator cannot take out parameters, so
        /// ProcessPending sets the budget before each MoveNext and reads back the bytes the step
        /// reported.
        /// </summary>
        private static long snapshotStepBytes;
        private static long snapshotStepByteBudget = 12L * 1024L;
        /// <summary>
        /// Last phase text logged, so the log gets one line per phase change instead of one per
        /// check.
        /// </summary>
        private static string lastPhase;
        /// <summary>
        /// Slider value in the panel. It only becomes the capacity setting when the apply button is
        /// pressed.
        /// </summary>
        private static int desiredCapacity;
        /// <summary>
        /// Room the current host state belongs to. EnsureSession resets everything when
        /// PhotonNetwork.CurrentRoom differs from it.
        /// </summary>
        private static Room sessionRoom;
        /// <summary>
        /// Room and level name recorded by the ChangeLevel postfix. MetadataReady requires both to
        /// match the current room and level before admission can open.
        /// </summary>
        private static Room announcedRoom;
        private static string announcedLevel;
        private static string roomBaseName;
        private static string lastPrefixedName;
        private static string replacedPrefixedName;
        /// <summary>
        /// Incremented by every BeginSceneCapture. Each PendingJoin keeps the epoch it was created
        /// in, and any mismatch makes the entry stale.
        /// </summary>
        private static int sceneEpoch;
        /// <summary>
        /// Set by CloseForTransition when a level outro or level change starts. It blocks
        /// StableHostScene, but pending joins may still drain through CanDrainTransition. Cleared
        /// at the next scene start.
        /// </summary>
        private static bool transitionRequested;
        private static float nextConflictCheck;
        /// <summary>
        /// Remembers the last Steam lobby joinable state written, so SetAdmission does not call
        /// Steam each tick. It is reset whenever the lobby or room may have changed.
        /// </summary>
        private static readonly LateJoinPolicy.AdmissionCache steamAdmission = new LateJoinPolicy.AdmissionCache();
        /// <summary>
        /// Shared empty array used when the scene is unstable, so extraction checks run over
        /// nothing without allocating.
        /// </summary>
        private static readonly ExtractionPoint[] noExtractionPoints = new ExtractionPoint[0];
        /// <summary>
        /// Optional hook called with a remote joiner's avatar just before it is spawned. Exceptions
        /// from it are logged and do not stop the spawn.
        /// </summary>
        public static Action<PlayerAvatar> BeforeIncomingSpawn;

        /// <summary>
        /// Text shown in the panel, rebuilt by each slow Tick check.
        /// </summary>
        public static string Status { get; private set; }
        public static string Diagnostics { get; private set; }
        private static bool hostLoopActive;
        private static string conflict = "";
        /// <summary>
        /// Unscaled time when the scene last became stable, or -1 when it is not. Many state resets
        /// set it back to -1, so the stableDelay wait starts over.
        /// </summary>
        private static float stableSince = -1f;
        private static int settingsPage;

        /// <summary>
        /// Host check used by every patch callback. It needs patchesAvailable too, so if patching
        /// failed, every callback falls back to native behaviour.
        /// </summary>
        private static bool IsMultiplayerHost {
            get {
                return patchesAvailable && RuntimeSupport.IsHost && PhotonNetwork.IsMasterClient && PhotonNetwork.InRoom
                    && PhotonNetwork.CurrentRoom != null && !RuntimeSupport.NetworkSessionEnding;
            }
        }

        /// <summary>
        /// Binds config, then applies every patch inside one try block. Each transpiler throws when
        /// its IL marker is missing or ambiguous, and ValidateSnapshotApi throws on any signature
        /// mismatch. The catch then unpatches everything and leaves patchesAvailable false, so the
        /// feature is all-or-nothing.
        /// </summary>
        public static void Initialize(ConfigFile config, ManualLogSource logger) {
            log = logger;
            NativeSendPressure.Reset();
            openWaitingRoom = config.Bind("Sala", "EntradaNaSalaDeEspera", true,
                "Mantem a sala de espera nativa aberta. Nao forca entrada durante fases em andamento.");
            capacity = config.Bind("Sala", "Capacidade", 6,
                new ConfigDescription("Limite solicitado ao jogo na sala de espera. Respeita o limite Photon instalado.", new AcceptableValueRange<int>(1, 20)));
            experimental = config.Bind("Sala", "EntradaDiretaNaPartida", true,
                "Mantém entradas diretas na fase estável e a visibilidade de salas que já são públicas. Beta: precisa validar com convidado sem mod. Ative antes de iniciar a fase; extrações e mapa explorado ainda têm limitações.");
            allowTruck = config.Bind("EntradaDireta", "PermitirNoCaminhao", true,
                "Permite convidados no caminhão entre fases.");
            allowShop = config.Bind("EntradaDireta", "PermitirNaLoja", true,
                "Permite convidados na loja.");
            allowLevel = config.Bind("EntradaDireta", "PermitirNoNivel", true,
                "Permite convidados em níveis em andamento.");
            minimal = config.Bind("EntradaDireta", "SincronizacaoMinima", false,
                "Somente mapa nativo, spawn e estatísticas essenciais; não reenvia itens, saúde e estados extras.");
            spawnNearHost = config.Bind("EntradaDireta", "AparecerPertoDoHost", false,
                "Posiciona apenas o novo convidado perto do anfitrião; por padrão usa o ponto seguro do caminhão.");
            strictExtractions = config.Bind("EntradaDireta", "ExigirExtracoesSemHistorico", false,
                "Opcional: pausa entradas após uma extração concluída, evitando contadores/visuais incompletos em convidados vanilla. Por padrão, mantém entrada direta com essa limitação informada.");
            joinTimeout = config.Bind("EntradaDireta", "TempoMaximoCarregamento", 90f,
                new ConfigDescription("Tempo para observar a confirmação nativa do convidado; não altera seus temporizadores locais.", new AcceptableValueRange<float>(20f, 180f)));
            stableDelay = config.Bind("EntradaDireta", "EsperaAposCarregar", 1.5f,
                new ConfigDescription("Tempo estável antes de reabrir entradas.", new AcceptableValueRange<float>(0.5f, 10f)));
            retryDelay = config.Bind("EntradaDireta", "IntervaloReenvio", 3f,
                new ConfigDescription("Intervalo entre cópias idempotentes de estado.", new AcceptableValueRange<float>(1f, 15f)));
            resendLimit = config.Bind("EntradaDireta", "ReenviosLimitados", 1,
                new ConfigDescription("Novas tentativas somente se a cópia falhar. Uma cópia concluída não é repetida automaticamente; conexões do mapa e efeitos de morte nunca são repetidos.", new AcceptableValueRange<int>(0, 3)));
            namePrefix = config.Bind("EntradaDireta", "PrefixoPublico", "",
                "Prefixo opcional do nome público da sua sala; não muda uma sala privada para pública.");
            desiredCapacity = capacity.Value;
            Status = "Entre na sua sala para configurar as entradas.";
            try {
                // Each Patch call below names a static method of this class by string, so renaming
                // one of those methods breaks patching at runtime and sends Initialize into its
                // catch.
                harmony = new Harmony("br.fensavel.repogeral.latejoin");
                harmony.Patch(AccessTools.Method(typeof(Module), "ModuleConnectionSet"), postfix: new HarmonyMethod(typeof(LateJoin), "RecordModule"),
                    transpiler: new HarmonyMethod(typeof(LateJoin), "CacheConnectionRPC"));
                harmony.Patch(AccessTools.Method(typeof(Module), "ModuleConnectionSetMega"), postfix: new HarmonyMethod(typeof(LateJoin), "RecordModule"),
                    transpiler: new HarmonyMethod(typeof(LateJoin), "CacheConnectionRPC"));
                // PrefabsPrepare and Generate are coroutines. Their bodies live in compiler-made
                // state machines, so the transpilers must patch that type's MoveNext, found
                // through IteratorStateMachineAttribute.
                MethodInfo prepareMethod = AccessTools.Method(typeof(LevelGenerator), "PrefabsPrepare");
                IteratorStateMachineAttribute prepareAttribute = prepareMethod == null ? null : prepareMethod.GetCustomAttribute<IteratorStateMachineAttribute>();
                MethodInfo prepareNext = prepareAttribute == null ? null : AccessTools.Method(prepareAttribute.StateMachineType, "MoveNext");
                if (prepareNext == null) throw new MissingMethodException("Preparação nativa de prefabs não reconhecida.");
                harmony.Patch(prepareNext, transpiler: new HarmonyMethod(typeof(LateJoin), "CachePrefabPreparation"));
                MethodInfo generateMethod = AccessTools.Method(typeof(LevelGenerator), "Generate");
                IteratorStateMachineAttribute generateAttribute = generateMethod == null ? null : generateMethod.GetCustomAttribute<IteratorStateMachineAttribute>();
                MethodInfo generateNext = generateAttribute == null ? null : AccessTools.Method(generateAttribute.StateMachineType, "MoveNext");
                if (generateNext == null) throw new MissingMethodException("Ordem nativa de geração não reconhecida.");
                harmony.Patch(generateNext, transpiler: new HarmonyMethod(typeof(LateJoin), "DeferGenerationCompletion"));
                harmony.Patch(AccessTools.Method(typeof(PlayerAvatar), "Start"),
                    transpiler: new HarmonyMethod(typeof(LateJoin), "SpawnOnlyNewPlayer"));
                // Helper classes install their own patches on the same Harmony instance, so the
                // UnpatchSelf in the catch or in Shutdown removes theirs as well.
                IncomingPlayerSetup.Initialize(harmony);
                // NativeRpcEnqueue reports each generation-related send to
                // ObserveCachedGenerationSend with whether it really entered the outgoing queue.
                // That is how planned sends are matched against enqueued ones.
                NativeRpcEnqueue.Initialize(harmony, ObserveCachedGenerationSend);
                NativeDestructionReplay.Initialize(harmony, log);
                NativeSceneHistory.Initialize(harmony, log);
                VanillaLoadingBridge.Initialize();
                harmony.Patch(AccessTools.Method(typeof(PlayerAvatar), "LoadingLevelAnimationCompleted"),
                    transpiler: new HarmonyMethod(typeof(LateJoin), "BufferOwnLoadingAck"));
                // Prefix on LevelGenerator.Start, so per-scene state resets before any generation
                // RPC of the new scene is sent. ChangeLevel gets both a prefix (close admission)
                // and a postfix (record the announced level).
                harmony.Patch(AccessTools.Method(typeof(LevelGenerator), "Start"), new HarmonyMethod(typeof(LateJoin), "BeginSceneCapture"));
                harmony.Patch(AccessTools.Method(typeof(GameDirector), "OutroStart"), new HarmonyMethod(typeof(LateJoin), "CloseForTransition"));
                harmony.Patch(AccessTools.Method(typeof(RunManager), "ChangeLevel"), new HarmonyMethod(typeof(LateJoin), "CloseForTransition"));
                harmony.Patch(AccessTools.Method(typeof(RunManager), "ChangeLevel"), postfix: new HarmonyMethod(typeof(LateJoin), "LevelAnnounced"));
                harmony.Patch(AccessTools.Method(typeof(NetworkManager), "OnPlayerEnteredRoom"), postfix: new HarmonyMethod(typeof(LateJoin), "PlayerEntered"));
                harmony.Patch(AccessTools.Method(typeof(NetworkManager), "AllPlayerSpawnedRPC"), postfix: new HarmonyMethod(typeof(LateJoin), "GenerationBootstrapObserved"));
                harmony.Patch(AccessTools.Method(typeof(NetworkManager), "PlayerSpawnedRPC"), postfix: new HarmonyMethod(typeof(LateJoin), "PlayerNetworkSpawned"));
                harmony.Patch(AccessTools.Method(typeof(PlayerAvatar), "LoadingLevelAnimationCompletedRPC"), postfix: new HarmonyMethod(typeof(LateJoin), "PlayerLoaded"));
                harmony.Patch(AccessTools.Method(typeof(PlayerAvatar), "UpdateMyPlayerVoiceChat"), postfix: new HarmonyMethod(typeof(LateJoin), "PlayerPostStartObserved"));
                harmony.Patch(AccessTools.Method(typeof(LevelGenerator), "PlayerSpawnedRPC"), postfix: new HarmonyMethod(typeof(LateJoin), "PlayerSetupCompleted"));
                harmony.Patch(AccessTools.Method(typeof(LevelGenerator), "ModulesReadyRPC"), postfix: new HarmonyMethod(typeof(LateJoin), "PlayerModulesCompleted"));
                harmony.Patch(AccessTools.Method(typeof(NetworkManager), "OnPlayerLeftRoom"), postfix: new HarmonyMethod(typeof(LateJoin), "PlayerLeft"));
                harmony.Patch(AccessTools.Method(typeof(RoundDirector), "RequestExtractionPointActivationRPC"),
                    prefix: new HarmonyMethod(typeof(LateJoin), "ValidExtractionRequest"));
                harmony.Patch(AccessTools.Method(typeof(ExtractionPoint), "StateSet"),
                    transpiler: new HarmonyMethod(typeof(LateJoin), "CacheExtractionState"));
                harmony.Patch(AccessTools.Method(typeof(ExtractionPoint), "HaulGoalSet"),
                    transpiler: new HarmonyMethod(typeof(LateJoin), "CacheExtractionGoal"));
                harmony.Patch(AccessTools.Method(typeof(SteamLobbyManager), "LockLobby"),
                    postfix: new HarmonyMethod(typeof(LateJoin), "InvalidateSteamAdmission"));
                harmony.Patch(AccessTools.Method(typeof(SteamLobbyManager), "UnlockLobby"),
                    postfix: new HarmonyMethod(typeof(LateJoin), "InvalidateSteamAdmission"));
                // Runs last, so patchesAvailable is set only after every patch is in place and
                // every RPC the snapshot sends matches the expected signature.
                ValidateSnapshotApi();
                patchesAvailable = true;
            } catch (Exception ex) {
                NativeSceneHistory.Shutdown();
                NativeDestructionReplay.Shutdown();
                NativeRpcEnqueue.Shutdown();
                if (harmony != null) harmony.UnpatchSelf();
                harmony = null;
                patchesAvailable = false;
                if (log != null) log.LogError("Entrada experimental desativada: " + ex);
            }
        }

        /// <summary>
        /// Called on the host's update loop. A 0.1 s pass moves joins forward, and a 0.5 s pass
        /// decides whether the room is open. Outside a hosted room it tears down host state once
        /// and returns.
        /// </summary>
        public static void Tick() {
            // Tears down only when there is something to clear, so repeated ticks as a client or
            // offline cost nothing beyond the status string.
            if (!RuntimeSupport.IsHost || !PhotonNetwork.IsMasterClient || !PhotonNetwork.InRoom) {
                if (hostLoopActive || sessionRoom != null || pending.Count > 0 || recent.Count > 0) LeaveHostLoop();
                Status = "Configuração disponível somente na sua sala multijogador.";
                return;
            }
            hostLoopActive = true;
            // Fast pass: join progress is advanced ten times a second, even in unstable scenes,
            // when a transition drain is active.
            if (Time.unscaledTime >= nextCatchup) {
                nextCatchup = Time.unscaledTime + 0.1f;
                if (IsMultiplayerHost) {
                    VanillaLoadingBridge.Tick();
                    bool activeDrain = CanDrainTransition();
                    // While draining a transition, timed-out entries that only lacked the team's
                    // loading acknowledgements are checked for resumption every half second.
                    if (activeDrain && Time.unscaledTime >= nextDrainRosterCheck) {
                        nextDrainRosterCheck = Time.unscaledTime + 0.5f;
                        ResumeRosterWaiters();
                    }
                    if (StableHostScene() || activeDrain) {
                        bool extractionTransaction = !activeDrain && ExtractionTransactionActive(CurrentExtractionPoints());
                        // A due post-start recovery takes precedence. When TryConfirmPostStart
                        // sends one, ProcessPending is skipped this tick, so the two never spend
                        // the send budget in the same pass.
                        if (!TryConfirmPostStart() && pending.Count > 0) ProcessPending(extractionTransaction);
                    }
                }
            }
            // Slow pass every half second: session bookkeeping, then the open or close decision.
            if (Time.unscaledTime < nextCheck) return;
            nextCheck = Time.unscaledTime + 0.5f;
            LogPendingWaits();
            if (!IsMultiplayerHost) { LeaveHostLoop(); return; }
            EnsureSession();
            UpdatePublicPrefix();
            bool lobby = SemiFunc.RunIsLobbyMenu();
            bool stableScene = StableHostScene();
            // settled needs the scene to stay stable for stableDelay seconds. Example: stable from
            // t=10 with the default 1.5 gives settled from t=11.5, and any unstable check restarts
            // the wait.
            if (!stableScene) stableSince = -1f;
            else if (stableSince < 0f) stableSince = Time.unscaledTime;
            bool settled = stableScene && Time.unscaledTime - stableSince >= stableDelay.Value;
            bool waitingLobby = lobby && stableScene;
            string phase = lobby
                ? (stableScene ? "sala de espera pronta" : "sala de espera carregando")
                : "fase em andamento";
            if (lastPhase != phase) {
                lastPhase = phase;
                if (log != null) log.LogInfo("Entrada de jogadores: " + phase + ".");
            }
            // Outside the ready waiting room, admission is decided by this module. In the waiting
            // room, the game's own lobby flow decides and only capacity and openness are set.
            if (!waitingLobby) {
                bool coverageReady = stableScene && CoverageReady();
                UpdateConflict();
                bool phaseAllowed = LateJoinPolicy.PhaseAllowed(CurrentPhase(), allowTruck.Value, allowShop.Value, allowLevel.Value);
                bool metadataReady = stableScene && MetadataReady();
                bool loadingBarrierCovered = stableScene && LoadingBarrierCovered();
                bool destructionHistoryCovered = stableScene && NativeDestructionReplay.CoverageReady(LevelGenerator.Instance);
                bool sceneHistoryCovered = stableScene && NativeSceneHistory.CoverageReady(LevelGenerator.Instance);
                ExtractionPoint[] points = stableScene ? CurrentExtractionPoints() : noExtractionPoints;
                bool extractionActive = ExtractionTransactionActive(points);
                // Timed-out joins waiting only for team acknowledgements get a resumption chance
                // whenever the scene is stable and no extraction is running.
                if (stableScene && !extractionActive) ResumeRosterWaiters();
                bool completedExtraction = stableScene && HasCompletedExtraction();
                bool extractionCacheReady = stableScene && ExtractionCoverageReady(points);
                // Every gate must hold together. Then any pending join or pending loading
                // restoration forces it closed below, so at most one join is in flight at a time.
                bool shouldOpen = !lobby && settled && patchesAvailable && experimental.Value
                    && coverageReady && extractionCacheReady && loadingBarrierCovered && destructionHistoryCovered && sceneHistoryCovered && phaseAllowed && metadataReady
                    && conflict == "" && !extractionActive
                    && !(strictExtractions.Value && completedExtraction);
                if (pending.Count > 0) shouldOpen = false;
                if (VanillaLoadingBridge.HasPendingRestorations) {
                    shouldOpen = false;
                    loadingBarrierCovered = false;
                }
                if (shouldOpen) {
                    SetAdmission(true);
                    activeOpened = true;
                    Status = (IsPublicRoom() ? "Sala pública visível e aberta" : "Sala privada aberta por convite") + ": entrada direta na fase atual. " + lastSyncStatus;
                } else {
                    // Closes only outside the lobby, and only if this module opened the room or
                    // the feature is on, so it doesn't fight the game's admission when disabled.
                    if (!lobby && (activeOpened || experimental.Value)) SetAdmission(false);
                    activeOpened = false;
                    // The status reports the first failing gate in this fixed order, so the panel
                    // names one cause even when several gates are closed.
                    Status = lobby
                        ? "Aguardando o fim do carregamento; entrada sob controle do jogo."
                        : !experimental.Value ? "Entrada durante a fase: experimental desativado."
                        : !patchesAvailable ? "Entrada experimental indisponível nesta versão do jogo."
                        : !stableScene ? "Entrada fechada durante carregamento, extração final ou troca de fase."
                        : !phaseAllowed ? "Entrada desativada para este tipo de fase."
                        : conflict != "" ? "Outro mod de entrada tardia está ativo: " + conflict + ". Use apenas um."
                        : extractionActive ? "Entrada pausada durante a operação de extração; reabre ao estabilizar."
                        : strictExtractions.Value && completedExtraction ? "Guarda estrita: extrações anteriores impedem novas entradas nesta fase."
                        : !coverageReady ? "Mapa sem cobertura completa de conexões; entrada bloqueada até a próxima fase."
                        : !destructionHistoryCovered ? "Histórico de objetos incompleto; novas entradas aguardam uma fase com sincronização íntegra."
                        : !sceneHistoryCovered ? "Histórico da sala incompleto; entrada direta indisponível nesta sala."
                        : !extractionCacheReady ? "Extrações sem cache nativo completo; aguardando estado consistente."
                        : !loadingBarrierCovered ? "Aguardando a preparação dos jogadores e a restauração da sincronização antes de novas entradas."
                        : !metadataReady ? "A cena atual ainda não está anunciada com segurança; entrada bloqueada."
                        : "Aguardando estabilização da fase para reabrir.";
                }
                UpdateDiagnostics();
                return;
            }
            // Waiting-room branch: the room limit is the smaller of the setting and the installed
            // Photon limit, never below 1. Example: capacity 6 with a Photon limit of 4 sets 4.
            activeOpened = false;
            int roomLimit = Math.Max(1, Math.Min(capacity.Value, GameManager.instance.maxPlayersPhoton));
            if (GameManager.instance.maxPlayers != roomLimit) GameManager.instance.SetMaxPlayers(roomLimit);
            SetAdmission(openWaitingRoom.Value);
            UpdatePublicPrefix();
            UpdateDiagnostics();
            Status = openWaitingRoom.Value
                ? "Sala de espera aberta: " + PhotonNetwork.CurrentRoom.PlayerCount + "/" + PhotonNetwork.CurrentRoom.MaxPlayers + " jogadores."
                : "Sala de espera fechada para novas entradas.";
        }

        /// <summary>
        /// Lobby menu is tested before shop, truck and level, so the waiting room never maps to
        /// another phase. Anything else is Unsupported, which PhaseAllowed is given for every scene
        /// type.
        /// </summary>
        private static LateJoinPolicy.Phase CurrentPhase() {
            if (SemiFunc.RunIsLobbyMenu()) return LateJoinPolicy.Phase.WaitingRoom;
            if (SemiFunc.RunIsShop()) return LateJoinPolicy.Phase.Shop;
            if (SemiFunc.RunIsLobby()) return LateJoinPolicy.Phase.Truck;
            if (SemiFunc.RunIsLevel()) return LateJoinPolicy.Phase.Level;
            return LateJoinPolicy.Phase.Unsupported;
        }

        /// <summary>
        /// Drops all host-side state when the room or host role is lost. Pending entries are logged
        /// and their snapshots disposed through ClearPending.
        /// </summary>
        private static void LeaveHostLoop() {
            hostLoopActive = false;
            Status = "Configuração disponível somente na sua sala multijogador.";
            lastPhase = null;
            ClearPending("sala ou autoridade indisponível");
            recent.Clear();
            sessionRoom = null;
            activeOpened = false;
            stableSince = -1f;
            generationNetwork = null;
            generationEventCaptured = false;
            steamAdmission.Reset();
            VanillaLoadingBridge.Reset();
            NativeDestructionReplay.Reset();
            NativeSceneHistory.Reset();
        }

        /// <summary>
        /// Stable means main game state, a level not yet completed, a generated level, no scene
        /// handoff in RunManager and no transition requested by this class.
        /// </summary>
        private static bool StableHostScene() {
            return !RuntimeSupport.NetworkSessionEnding && GameDirector.instance && GameDirector.instance.currentState == GameDirector.gameState.Main
                && !GameDirector.instance.LevelCompleted
                && LevelGenerator.Instance && LevelGenerator.Instance.Generated
                && RunManager.instance && !(bool)RuntimeSupport.Invoke(RunManager.instance, "get_SceneHandoffActive") && !transitionRequested;
        }

        /// <summary>
        /// True when a transition was requested but the captured level is still the generated
        /// active scene of the same session room. Pending joins can then finish instead of being
        /// dropped mid-sequence.
        /// </summary>
        private static bool CanDrainTransition() {
            return transitionRequested && IsMultiplayerHost && capturedLevel && capturedLevel == LevelGenerator.Instance
                && capturedLevel.Generated && capturedLevel.gameObject.scene.isLoaded
                && capturedLevel.gameObject.scene == SceneManager.GetActiveScene()
                && GameDirector.instance && RunManager.instance
                && ScenePhase(capturedLevel) != LateJoinPolicy.Phase.WaitingRoom
                && ScenePhase(capturedLevel) != LateJoinPolicy.Phase.Unsupported
                && sessionRoom == PhotonNetwork.CurrentRoom
                && !(bool)RuntimeSupport.Invoke(RunManager.instance, "get_SceneHandoffActive");
        }

        /// <summary>
        /// Works out the phase from the given level's own Level asset instead of the run's current
        /// level, so entries keep their scene's phase even after RunManager moves on.
        /// </summary>
        private static LateJoinPolicy.Phase ScenePhase(LevelGenerator level) {
            if (!level || !level.Level || !RunManager.instance) return LateJoinPolicy.Phase.Unsupported;
            if (SemiFunc.IsCurrentLevel(level.Level, RunManager.instance.levelLobbyMenu)) return LateJoinPolicy.Phase.WaitingRoom;
            if (SemiFunc.IsLevelShop(level.Level)) return LateJoinPolicy.Phase.Shop;
            if (SemiFunc.IsCurrentLevel(level.Level, RunManager.instance.levelLobby)) return LateJoinPolicy.Phase.Truck;
            if (SemiFunc.RunIsLevel(level.Level)) return LateJoinPolicy.Phase.Level;
            return LateJoinPolicy.Phase.Unsupported;
        }

        /// <summary>
        /// The truck phase needs no team acknowledgements. Other phases need every current member's
        /// loading ack, and no restoration may be pending.
        /// </summary>
        private static bool LoadingBarrierCovered() {
            if (!VanillaLoadingBridge.Available || VanillaLoadingBridge.HasPendingRestorations) return false;
            if (CurrentPhase() == LateJoinPolicy.Phase.Truck) return true;
            List<PlayerAvatar> ignored;
            return TryCollectCompletedAvatars(out ignored);
        }

        /// <summary>
        /// Collects one avatar per room member. Each must have a loading ack in the captured scene,
        /// match the native roster snapshot, own its view and have levelAnimationCompleted set. Any
        /// inactive member or missing ack returns false. Example: three players with two acks gives
        /// false.
        /// </summary>
        private static bool TryCollectCompletedAvatars(out List<PlayerAvatar> avatars) {
            avatars = new List<PlayerAvatar>();
            if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null || !capturedLevel || capturedLevel != LevelGenerator.Instance
                || PhotonNetwork.CurrentRoom.PlayerCount < 1 || PhotonNetwork.CurrentRoom.PlayerCount > 20) return false;
            Dictionary<int, PlayerAvatar> exactRoster;
            if (!NativeRosterSnapshot.TryCapture(PhotonNetwork.CurrentRoom, capturedLevel, out exactRoster)) return false;
            foreach (Player member in PhotonNetwork.CurrentRoom.Players.Values) {
                PlayerAvatar avatar;
                PlayerAvatar rosterAvatar;
                if (member.IsInactive || !observedLoadingAcks.TryGetValue(member.ActorNumber, out avatar) || !avatar
                    || !exactRoster.TryGetValue(member.ActorNumber, out rosterAvatar) || rosterAvatar != avatar
                    || avatar.gameObject.scene != capturedLevel.gameObject.scene || !RuntimeSupport.Get<bool>(avatar, "levelAnimationCompleted")) return false;
                PhotonView view = avatar.GetComponent<PhotonView>();
                if (!view || view.OwnerActorNr != member.ActorNumber || view.Owner != member) return false;
                avatars.Add(avatar);
            }
            return avatars.Count == PhotonNetwork.CurrentRoom.PlayerCount;
        }

        /// <summary>
        /// Turns the host's own loading-complete RPC from All into AllBuffered, so a joiner
        /// receives the host's completion from the room buffer. Other players' calls and other
        /// targets pass through unchanged.
        /// </summary>
        private static RpcTarget OwnLoadingAckTarget(RpcTarget original, PlayerAvatar avatar) {
            if (original != RpcTarget.All || !IsMultiplayerHost) return original;
            PhotonView view = avatar ? avatar.GetComponent<PhotonView>() : null;
            if (original != RpcTarget.All || !IsMultiplayerHost || !view
                || !view.IsMine || PhotonNetwork.LocalPlayer == null || view.OwnerActorNr != PhotonNetwork.LocalPlayer.ActorNumber) return original;
            return RpcTarget.AllBuffered;
        }

        /// <summary>
        /// Finds the single ldstr LoadingLevelAnimationCompletedRPC followed by ldc.i4.0, which is
        /// RpcTarget.All in PUN's enum. It inserts ldarg.0 and a call after the constant, so
        /// OwnLoadingAckTarget receives the target and the avatar and leaves the new target on the
        /// stack.
        /// </summary>
        private static IEnumerable<CodeInstruction> BufferOwnLoadingAck(IEnumerable<CodeInstruction> input) {
            List<CodeInstruction> code = input.Select(item => new CodeInstruction(item)).ToList();
            int marker = -1;
            for (int i = 0; i < code.Count - 1; i++) {
                if (code[i].opcode == OpCodes.Ldstr && Equals(code[i].operand, "LoadingLevelAnimationCompletedRPC") && code[i + 1].opcode == OpCodes.Ldc_I4_0) {
                    if (marker >= 0) throw new InvalidOperationException("Emissor de conclusão de carregamento ambíguo.");
                    marker = i + 1;
                }
            }
            if (marker < 0) throw new InvalidOperationException("Emissor nativo de conclusão de carregamento não reconhecido.");
            code.Insert(marker + 1, new CodeInstruction(OpCodes.Ldarg_0));
            code.Insert(marker + 2, new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(LateJoin), "OwnLoadingAckTarget")));
            return code;
        }

        /// <summary>
        /// Runs once per room change. It removes the previous scene's buffered prefab preparation
        /// and forgets every per-room record. The announced level is kept only if it belongs to
        /// this room.
        /// </summary>
        private static void EnsureSession() {
            if (sessionRoom == PhotonNetwork.CurrentRoom) return;
            ClearPrefabPreparation();
            NativeDestructionReplay.Reset();
            sessionRoom = PhotonNetwork.CurrentRoom;
            ClearPending("mudança de sala");
            recent.Clear();
            observedLoadingAcks.Clear();
            roomBaseName = null;
            lastPrefixedName = null;
            replacedPrefixedName = null;
            generationNetwork = null;
            generationEventCaptured = false;
            VanillaLoadingBridge.Reset();
            steamAdmission.Reset();
            stableSince = -1f;
            if (announcedRoom != sessionRoom) announcedLevel = null;
        }

        /// <summary>
        /// Postfix on RunManager.ChangeLevel, so the level name is recorded after the game has
        /// chosen the next level.
        /// </summary>
        private static void LevelAnnounced() {
            if (!IsMultiplayerHost || !RunManager.instance || !RunManager.instance.levelCurrent) return;
            announcedRoom = PhotonNetwork.CurrentRoom;
            announcedLevel = RunManager.instance.levelCurrent.name;
        }

        /// <summary>
        /// Admission needs the room's curScn property to equal both the active scene name and Main,
        /// and the announced room and level to match the current ones. A level that was never
        /// announced keeps this false.
        /// </summary>
        private static bool MetadataReady() {
            return RunManager.instance && RunManager.instance.levelCurrent && PhotonNetwork.InRoom &&
                ((PhotonNetwork.CurrentRoom.CustomProperties["curScn"] as string) == UnityEngine.SceneManagement.SceneManager.GetActiveScene().name)
                && announcedRoom == PhotonNetwork.CurrentRoom && announcedLevel == RunManager.instance.levelCurrent.name
                && (PhotonNetwork.CurrentRoom.CustomProperties["curScn"] as string) == "Main";
        }

        /// <summary>
        /// Every 10 s, scans loaded BepInEx plugins for a name containing latejoin or late join,
        /// skipping this plugin's own GUID. The first match is stored and blocks admission.
        /// </summary>
        private static void UpdateConflict() {
            if (Time.unscaledTime < nextConflictCheck) return;
            nextConflictCheck = Time.unscaledTime + 10f;
            conflict = "";
            foreach (PluginInfo plugin in Chainloader.PluginInfos.Values) {
                string name = plugin.Metadata.Name;
                if (plugin.Metadata.GUID == "br.fensavel.repogeral") continue;
                if (name.IndexOf("latejoin", StringComparison.OrdinalIgnoreCase) >= 0
                        || name.IndexOf("late join", StringComparison.OrdinalIgnoreCase) >= 0) {
                    conflict = name;
                    break;
                }
            }
        }

        /// <summary>
        /// roomBaseName is the name without the prefix. It is learned again when the name differs
        /// from the last one written here and from the name that write is still replacing, so a
        /// rename by the game is kept. Example: base Sala with
        /// prefix BR gives BR Sala. Later ticks see BR Sala equal to the last written name and keep
        /// the base, so the prefix is never doubled.
        /// </summary>
        private static void UpdatePublicPrefix() {
            if (!IsMultiplayerHost || !IsPublicRoom()) return;
            string current = PhotonNetwork.CurrentRoom.CustomProperties["server_name"] as string;
            if (string.IsNullOrEmpty(current)) return;
            if (current == lastPrefixedName) replacedPrefixedName = null;
            if (roomBaseName == null || (lastPrefixedName != null && current != lastPrefixedName && current != replacedPrefixedName)) roomBaseName = current;
            // The prefix is cleaned, trimmed and capped at 24 characters. Example: a 30-character
            // prefix keeps only its first 24.
            string prefix = RuntimeSupport.Clean(namePrefix.Value).Trim();
            if (string.IsNullOrWhiteSpace(namePrefix.Value)) prefix = "";
            if (prefix.Length > 24) prefix = prefix.Substring(0, 24);
            string desired = prefix == "" ? roomBaseName : prefix + " " + roomBaseName;
            if (current != desired) {
                if (current == lastPrefixedName) replacedPrefixedName = current;
                // Writes the name only when it differs, so one change is sent per change and not
                // every half second.
                PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { { "server_name", desired } });
            }
            lastPrefixedName = desired;
        }

        /// <summary>
        /// Builds the diagnostics line from live counters. The bootstrap step 3 count is the number
        /// of entries whose directed start sequence is fully enqueued.
        /// </summary>
        private static void UpdateDiagnostics() {
            int expectedModules = LevelGenerator.Instance ? RuntimeSupport.Get<int>(LevelGenerator.Instance, "ModulesSpawnedTarget") : 0;
            int eventAcks = 0;
            int directedEvents = 0;
            foreach (PendingJoin entry in pending.Values) {
                if (entry.NativeAvatarAcknowledged) eventAcks++;
                if (entry.BootstrapStep == 3) directedEvents++;
            }
            Diagnostics = "Protocolo nativo, somente no host • conexões "
                + capturedModules.Count + "/" + expectedModules + " • preparação de prefabs: "
                + (prefabPreparationCovered ? "registrada" : "ausente")
                + " • envios de geração: " + prefabBatchesEnqueued + "/" + prefabBatchesPlanned
                + " prefabs, " + connectionsEnqueued + "/" + connectionsPlanned + " conexões"
                + (generationCacheIncomplete || NativeRpcEnqueue.BufferedObservationFailed ? " • histórico de geração incompleto" : "")
                + " • início original: " + (generationEventCaptured ? "registrado" : "não observado")
                + " • confirmações iniciais: " + eventAcks + " • inícios dirigidos enfileirados: " + directedEvents
                + " • ordem de chegada: " + (generationCompletionDeferred ? "preservada" : "nativa")
                + " • remoções de objetos: " + NativeDestructionReplay.CachedCount
                + " • entradas em andamento: " + pending.Count
                + (VanillaLoadingBridge.HasPendingRestorations ? " • restauração pendente" : "")
                + " • " + (minimal.Value ? "sincronização mínima" : "estados nativos disponíveis");
        }

        /// <summary>
        /// Immediate-mode GUI drawn each frame for the host. Tab 1 lists pending joins; tab 0 holds
        /// settings. GUI.enabled is saved and restored in finally, so the early return and
        /// exceptions don't leave later controls disabled.
        /// </summary>
        public static void DrawPanel() {
            if (!RuntimeSupport.IsHost) return;
            HudTheme.Section("Jogar junto, mesmo chegando depois", "As opções abaixo controlam apenas a sua sala.", -1);
            HudTheme.Notice(Status, false);
            settingsPage = HudTheme.Tabs(settingsPage, "Acesso à sala", "Quem está entrando");
            bool wasEnabled = GUI.enabled;
            try {
                if (settingsPage == 1) {
                    HudTheme.Section(pending.Count + " entrada(s) em andamento", null, -1);
                    if (pending.Count == 0) HudTheme.Empty("Ninguém aguardando", "Novas entradas aparecem aqui enquanto carregam.", -1);
                    foreach (PendingJoin entry in pending.Values) {
                        HudTheme.BeginCard();
                        HudTheme.Section(RuntimeSupport.Clean(entry.Peer.NickName), null, -1);
                        HudTheme.Hint(entry.Detail);
                        HudTheme.Hint("Aguardando · " + WaitingGate(entry));
                        HudTheme.EndCard();
                    }
                    if (HudTheme.Foldout("entrada_diagnostico", "Uma entrada parece parada?", false)) {
                        HudTheme.Hint("Registre os dados para analisar a espera. Reenviar solicita outra tentativa; não confirma que a pessoa já consegue jogar.");
                        HudTheme.Hint(Diagnostics ?? "");
                        HudTheme.Button("Registrar diagnóstico", LogDiagnostics, true, false, false);
                        HudTheme.Button("Tentar reenviar dados recentes", RetryRecent, patchesAvailable, false, false);
                    }
                    return;
                }
                HudTheme.BeginCard();
                HudTheme.Section("Entrada durante a partida · Beta", null, -1);
                experimental.Value = HudTheme.Toggle(experimental.Value, "Permitir entrada depois do início",
                    "A entrada pausa ao carregar mapas, extrair e trocar de fase.", patchesAvailable);
                if (!patchesAvailable) HudTheme.Notice("Indisponível nesta sessão. Consulte Quem está entrando → diagnóstico.", true);
                if (experimental.Value) {
                    HudTheme.Hint("Permitir entrada em:");
                    allowTruck.Value = HudTheme.Toggle(allowTruck.Value, "Caminhão", null, patchesAvailable);
                    allowShop.Value = HudTheme.Toggle(allowShop.Value, "Loja", null, patchesAvailable);
                    allowLevel.Value = HudTheme.Toggle(allowLevel.Value, "Fase em andamento", null, patchesAvailable);
                    spawnNearHost.Value = HudTheme.Toggle(spawnNearHost.Value, "Receber jogadores perto de mim", "Desligado: chegada no caminhão.", patchesAvailable);
                }
                HudTheme.Hint("Usa mensagens nativas, sem exigir R.O.P.E nos convidados. Compatibilidade e conclusão do carregamento ainda precisam de teste com outras pessoas.");
                HudTheme.EndCard();
                GUILayout.Space(10f);
                bool waitingLobby = PhotonNetwork.InRoom && SemiFunc.RunIsLobbyMenu();
                // The slider cap is the Photon limit clamped to 1..20, or 20 when there is no
                // GameManager.
                int limit = GameManager.instance ? Math.Max(1, Math.Min(20, GameManager.instance.maxPlayersPhoton)) : 20;
                HudTheme.BeginCard();
                HudTheme.Section("Antes de começar", null, -1);
                openWaitingRoom.Value = HudTheme.Toggle(openWaitingRoom.Value, "Deixar o lobby aberto", null, waitingLobby);
                if (!waitingLobby) HudTheme.Hint("A lotação e o lobby aberto podem ser alterados no lobby, antes de iniciar.");
                // Capacity is editable only in the waiting lobby, matching the Tick branch that
                // applies it.
                GUI.enabled = wasEnabled && waitingLobby;
                HudTheme.Hint("Lotação · " + desiredCapacity + " pessoas");
                desiredCapacity = Mathf.RoundToInt(GUILayout.HorizontalSlider(desiredCapacity, 1, limit));
                // The button clamps the slider value to 1..limit before saving, and applies it at
                // once when hosting.
                HudTheme.Button("Aplicar lotação", () => {
                    capacity.Value = Math.Max(1, Math.Min(desiredCapacity, limit));
                    if (RuntimeSupport.IsHost) GameManager.instance.SetMaxPlayers(capacity.Value);
                }, waitingLobby, true, false);
                GUI.enabled = wasEnabled;
                HudTheme.EndCard();
                if (HudTheme.Foldout("entrada_avancado", "Ajustes avançados de sincronização", false)) {
                    minimal.Value = HudTheme.Toggle(minimal.Value, "Sincronização mínima", "Mapa, chegada e estatísticas essenciais.", patchesAvailable);
                    strictExtractions.Value = HudTheme.Toggle(strictExtractions.Value, "Fechar novas entradas após extração", null, patchesAvailable);
                    HudTheme.Hint("Prefixo opcional no nome público");
                    namePrefix.Value = RuntimeSupport.TextField("prefixo_sala", namePrefix.Value, 24);
                    LobbyRoster.DrawPanel();
                }
            } finally { GUI.enabled = wasEnabled; }
        }

        private static bool IsPublicRoom() {
            return GameManager.instance && RuntimeSupport.Get<GameManager.LobbyTypes>(GameManager.instance, "lobbyType") == GameManager.LobbyTypes.Public;
        }

        /// <summary>
        /// Writes admission in three places: Photon's open flag, room visibility (public rooms
        /// only) and the Steam lobby's joinable flag. The Steam write is skipped when
        /// steamAdmission says nothing relevant changed since the last write.
        /// </summary>
        private static void SetAdmission(bool value) {
            if (!IsMultiplayerHost) return;
            Room room = PhotonNetwork.CurrentRoom;
            // changed also covers a visibility flip, so the Steam cache is rewritten whenever
            // either Photon flag moved.
            bool changed = room.IsOpen != value;
            if (changed) PhotonNetwork.SetRoomOpen(value);
            bool isPublicRoom = IsPublicRoom();
            if (isPublicRoom && room.IsVisible != value) {
                room.IsVisible = value;
                changed = true;
            }
            SteamLobbyManager steam = SteamLobbyManager.instance;
            if (!steam) {
                steamAdmission.Reset();
                return;
            }
            Steamworks.Data.Lobby currentLobby = RuntimeSupport.Get<Steamworks.Data.Lobby>(steam, "currentLobby");
            if (!currentLobby.Id.IsValid) {
                steamAdmission.Reset();
                return;
            }
            bool privateLobby = RuntimeSupport.Get<bool>(steam, "privateLobby");
            ulong lobbyId = currentLobby.Id;
            if (!steamAdmission.NeedsWrite(room, lobbyId, value, isPublicRoom, privateLobby, changed)) return;
            // Opening a public room whose Steam lobby is private unlocks the lobby and republishes
            // the room name instead of toggling joinable. This path does not record the state, so
            // a later call will evaluate the write again.
            if (value && isPublicRoom && privateLobby) {
                steam.UnlockLobby(true);
                steam.SetLobbyData(room.Name);
                return;
            }
            // A failed SetJoinable clears the cache, so the next call tries again.
            if (currentLobby.SetJoinable(value)) steamAdmission.Remember(room, lobbyId, value, isPublicRoom, privateLobby);
            else steamAdmission.Reset();
        }

        /// <summary>
        /// Postfix on LockLobby and UnlockLobby. A lobby change made elsewhere makes the next
        /// SetAdmission write Steam state again.
        /// </summary>
        private static void InvalidateSteamAdmission() {
            steamAdmission.Reset();
        }

        /// <summary>
        /// Turns off both the waiting-room and mid-game options in config, so the block outlasts
        /// this session, then closes the room at once.
        /// </summary>
        public static void BlockNewPlayers() {
            RuntimeSupport.RequireHost();
            openWaitingRoom.Value = false;
            experimental.Value = false;
            activeOpened = false;
            SetAdmission(false);
            Status = "Novas entradas bloqueadas. Para reabrir, use as opções da aba Sala.";
            RuntimeSupport.Status = Status;
        }

        /// <summary>
        /// Cheap flags come first: buffered generation must be complete, with every planned send
        /// enqueued and no failed cleanup in this room. Then the module connections are counted
        /// against the level's own spawn counters.
        /// </summary>
        private static bool CoverageReady() {
            LevelGenerator level = LevelGenerator.Instance;
            if (!level || level != capturedLevel || !captureEnabledForScene
                || !prefabPreparationCovered || !generationCompletionDeferred
                || !NativeRpcEnqueue.Available || NativeRpcEnqueue.BufferedObservationFailed
                || generationCacheIncomplete
                || prefabBatchesPlanned == 0 || prefabBatchesEnqueued != prefabBatchesPlanned
                || connectionsEnqueued != connectionsPlanned
                || generationCleanupFailedRoom == PhotonNetwork.CurrentRoom) return false;
            int target = RuntimeSupport.Get<int>(level, "ModulesSpawnedTarget");
            int spawned = RuntimeSupport.Get<int>(level, "ModulesSpawned");
            // Reuses the last answer for up to 5 s while target, spawned and captured counts are
            // unchanged. RecordModule and MarkGenerationCacheIncomplete zero nextCoverageCheck to
            // force a recount.
            if (target == coverageTarget && spawned == coverageSpawned && capturedModules.Count == coverageCount && Time.unscaledTime < nextCoverageCheck)
                return lastCoverage;
            coverageTarget = target;
            coverageSpawned = spawned;
            coverageCount = capturedModules.Count;
            nextCoverageCheck = Time.unscaledTime + 5f;
            // live counts captured modules that still exist in the level's scene and report
            // SetupDone. CoverageMatches decides how target, spawned, captured and live must
            // relate.
            int live = 0;
            foreach (int viewId in capturedModules) {
                PhotonView view = PhotonView.Find(viewId);
                Module module = view ? view.GetComponent<Module>() : null;
                if (module && module.gameObject.scene == level.gameObject.scene && RuntimeSupport.Get<bool>(module, "SetupDone")) live++;
            }
            lastCoverage = LateJoinPolicy.CoverageMatches(target, spawned, capturedModules.Count, live);
            return lastCoverage;
        }

        /// <summary>
        /// Prefix on LevelGenerator.Start. Session cleanup runs first, so buffered RPCs of the old
        /// room are handled before counters reset. The old generation history is removed before its
        /// view is forgotten, then every per-scene record is cleared and sceneEpoch increments,
        /// making all existing entries stale.
        /// </summary>
        private static void BeginSceneCapture(LevelGenerator __instance) {
            if (IsMultiplayerHost) EnsureSession();
            ClearGenerationHistory();
            ClearPrefabPreparation();
            capturedLevel = __instance;
            capturedModules.Clear();
            cachedExtractionStates.Clear();
            capturedExtractionPoints.Clear();
            observedLoadingAcks.Clear();
            ClearPending("início de outra cena");
            recent.Clear();
            activeOpened = false;
            lastSyncStatus = "";
            VanillaLoadingBridge.Reset();
            sceneEpoch++;
            transitionRequested = false;
            stableSince = -1f;
            nextDrainRosterCheck = 0f;
            prefabPreparationCovered = false;
            generationCompletionDeferred = false;
            nextCoverageCheck = 0f;
            lastCoverage = false;
            coverageCount = coverageSpawned = coverageTarget = -1;
            generationNetwork = null;
            generationEventCaptured = false;
            generationCacheIncomplete = false;
            connectionsEnqueued = connectionsPlanned = prefabBatchesEnqueued = prefabBatchesPlanned = 0;
            NativeRpcEnqueue.ResetScene();
            // Capture is enabled only if this client hosts at scene start. The generation send
            // counters then track only this host's buffered RPCs.
            captureEnabledForScene = IsMultiplayerHost;
            NativeDestructionReplay.BeginScene(__instance);
            NativeSceneHistory.BeginScene(__instance);
        }

        /// <summary>
        /// Prefix on OutroStart and ChangeLevel, and a no-op after the first call in a scene. It
        /// closes admission, removes the buffered GenerateDone and drops snapshots, but keeps
        /// pending entries so they can drain. Without host authority it clears them instead.
        /// </summary>
        private static void CloseForTransition() {
            if (IsMultiplayerHost) {
                if (transitionRequested) return;
                SetAdmission(false);
                transitionRequested = true;
                stableSince = -1f;
                ClearGenerationHistory();
                foreach (PendingJoin entry in pending.Values) {
                    if (entry.Snapshot != null) {
                        entry.Snapshot.Dispose();
                        entry.Snapshot = null;
                    }
                    entry.Detail = "Concluindo carregamento nativo antes da troca de fase";
                }
                activeOpened = false;
                return;
            }
            activeOpened = false;
            ClearPending("transição sem autoridade ativa");
        }

        /// <summary>
        /// Logs and disposes every pending entry, then empties the dictionary. Entries are not
        /// moved to recent.
        /// </summary>
        private static void ClearPending(string reason) {
            foreach (PendingJoin entry in pending.Values) {
                LogEntryExit(entry, reason);
                DisposeSnapshot(entry);
            }
            pending.Clear();
        }

        /// <summary>
        /// Also drops the statistics cursor, so a later attempt starts the dictionaries from the
        /// beginning.
        /// </summary>
        private static void DisposeSnapshot(PendingJoin entry) {
            entry.InitialStatistics = null;
            if (entry.Snapshot == null) return;
            entry.Snapshot.Dispose();
            entry.Snapshot = null;
        }

        /// <summary>
        /// Removes the previous scene's buffered PrefabsLoadRPC from the room, so a joiner doesn't
        /// replay old preparation. If removal is refused, that room is marked and later scenes in
        /// it are never treated as covered.
        /// </summary>
        private static void ClearPrefabPreparation() {
            if (IsMultiplayerHost && prefabPreparationRoom == PhotonNetwork.CurrentRoom && prefabPreparationViewId > 0) {
                bool removed = false;
                try { removed = PhotonNetwork.RemoveBufferedRPCs(prefabPreparationViewId, "PrefabsLoadRPC"); }
                catch (Exception ex) { if (log != null) log.LogWarning("Limpeza da preparação antiga: " + ex.GetType().Name); }
                if (!removed) {
                    generationCleanupFailedRoom = prefabPreparationRoom;
                    if (log != null) log.LogWarning("Preparação antiga não pôde ser removida; histórico da sala não comprovado para novas entradas.");
                }
            }
            prefabPreparationRoom = null;
            prefabPreparationViewId = 0;
            prefabPreparationCovered = false;
        }

        /// <summary>
        /// Finds ldstr PrefabsLoadRPC followed by ldc.i4.1, which is RpcTarget.Others in PUN, and
        /// inserts a call to PrefabPreparationTarget that takes and returns the target.
        /// </summary>
        private static IEnumerable<CodeInstruction> CachePrefabPreparation(IEnumerable<CodeInstruction> input) {
            List<CodeInstruction> code = input.Select(item => new CodeInstruction(item)).ToList();
            int marker = -1;
            for (int i = 0; i < code.Count - 1; i++) {
                if (code[i].opcode == OpCodes.Ldstr && Equals(code[i].operand, "PrefabsLoadRPC") && code[i + 1].opcode == OpCodes.Ldc_I4_1) {
                    if (marker >= 0) throw new InvalidOperationException("Preparação nativa ambígua.");
                    marker = i + 1;
                }
            }
            if (marker < 0) throw new InvalidOperationException("Emissor nativo de preparação não reconhecido.");
            code.Insert(marker + 1, new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(LateJoin), "PrefabPreparationTarget")));
            return code;
        }

        /// <summary>
        /// Finds ldstr GenerateDone followed by ldc.i4.3, which is RpcTarget.AllBuffered in PUN,
        /// and inserts a call to GenerationCompletionTarget to replace that target.
        /// </summary>
        private static IEnumerable<CodeInstruction> DeferGenerationCompletion(IEnumerable<CodeInstruction> input) {
            List<CodeInstruction> code = input.Select(item => new CodeInstruction(item)).ToList();
            int marker = -1;
            for (int i = 0; i < code.Count - 1; i++)
                if (code[i].opcode == OpCodes.Ldstr && Equals(code[i].operand, "GenerateDone") && code[i + 1].opcode == OpCodes.Ldc_I4_3) {
                    if (marker >= 0) throw new InvalidOperationException("Conclusão nativa de geração ambígua.");
                    marker = i + 1;
                }
            if (marker < 0) throw new InvalidOperationException("Emissor nativo de conclusão de geração não reconhecido.");
            code.Insert(marker + 1, new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(LateJoin), "GenerationCompletionTarget")));
            return code;
        }

        /// <summary>
        /// Records the view and actor before the phase check, so the next ClearGenerationHistory
        /// removes this GenerateDone from the buffer in either case. For level, shop and truck it
        /// returns All, so a joiner isn't finished early by the buffer and gets GenerateDone from
        /// ProcessPending after preparing.
        /// </summary>
        private static RpcTarget GenerationCompletionTarget(RpcTarget original) {
            if (original != RpcTarget.AllBuffered || !IsMultiplayerHost || !captureEnabledForScene
                || !capturedLevel || capturedLevel != LevelGenerator.Instance || capturedLevel.Generated) return original;
            PhotonView view = capturedLevel.GetComponent<PhotonView>();
            if (!view || view.ViewID <= 0) return original;
            generationHistoryRoom = PhotonNetwork.CurrentRoom;
            generationHistoryView = view.ViewID;
            generationHistoryActor = PhotonNetwork.LocalPlayer.ActorNumber;
            LateJoinPolicy.Phase phase = CurrentPhase();
            if (phase != LateJoinPolicy.Phase.Level && phase != LateJoinPolicy.Phase.Shop && phase != LateJoinPolicy.Phase.Truck) {
                if (log != null) log.LogInfo("Conclusão de geração epoch=" + sceneEpoch + " fase=" + phase + " view=" + view.ViewID + " histórico=nativo.");
                return original;
            }
            generationCompletionDeferred = true;
            if (log != null) log.LogInfo("Conclusão de geração epoch=" + sceneEpoch + " fase=" + phase + " view=" + view.ViewID + " histórico=dirigido após preparo.");
            return RpcTarget.All;
        }

        /// <summary>
        /// A record from another room is forgotten without any removal. Otherwise the buffered
        /// GenerateDone for the recorded view and actor is removed; on failure the record is kept
        /// and the room is flagged, which blocks coverage there.
        /// </summary>
        private static void ClearGenerationHistory() {
            if (generationCleanupFailedRoom != null && generationCleanupFailedRoom != PhotonNetwork.CurrentRoom) generationCleanupFailedRoom = null;
            if (generationHistoryRoom != null && generationHistoryRoom != PhotonNetwork.CurrentRoom) {
                generationHistoryRoom = null;
                generationHistoryView = generationHistoryActor = 0;
                generationCleanupFailedRoom = null;
                return;
            }
            if (generationHistoryRoom == null || generationHistoryView <= 0) return;
            if (!IsMultiplayerHost) return;
            bool removed = false;
            try { removed = PhotonNetwork.RemoveBufferedRPCs(generationHistoryView, "GenerateDone", new[] { generationHistoryActor }); }
            catch (Exception ex) { if (log != null) log.LogWarning("Histórico da conclusão de geração: " + ex.Message); }
            if (!removed) {
                generationCleanupFailedRoom = generationHistoryRoom;
                if (log != null) log.LogWarning("Conclusão antiga não pôde ser removida; novas entradas diretas exigem outra sala.");
                return;
            }
            if (log != null) log.LogInfo("Limpeza da conclusão antiga enfileirada: view=" + generationHistoryView + ".");
            generationHistoryRoom = null;
            generationHistoryView = generationHistoryActor = 0;
        }

        /// <summary>
        /// During generation only, turns the host's Others PrefabsLoadRPC into OthersBuffered and
        /// counts one planned batch per send. ObserveCachedGenerationSend then counts each batch
        /// that really entered the queue.
        /// </summary>
        private static RpcTarget PrefabPreparationTarget(RpcTarget original) {
            if (original != RpcTarget.Others || !IsMultiplayerHost || !captureEnabledForScene
                || !capturedLevel || capturedLevel != LevelGenerator.Instance || capturedLevel.Generated) return original;
            PhotonView view = capturedLevel.GetComponent<PhotonView>();
            if (!view || view.ViewID <= 0) return original;
            prefabPreparationRoom = PhotonNetwork.CurrentRoom;
            prefabPreparationViewId = view.ViewID;
            prefabBatchesPlanned++;
            return RpcTarget.OthersBuffered;
        }

        /// <summary>
        /// Callback from NativeRpcEnqueue for host sends in the captured scene. A prefab batch or
        /// module connection raises its enqueued counter; a refused one marks the generation cache
        /// incomplete for the rest of the scene.
        /// </summary>
        private static void ObserveCachedGenerationSend(PhotonView view, string method, bool queued) {
            if (!IsMultiplayerHost || !captureEnabledForScene || !capturedLevel || capturedLevel != LevelGenerator.Instance
                || !view || view.gameObject.scene != capturedLevel.gameObject.scene) return;
            if (method == "PrefabsLoadRPC") {
                if (view.GetComponent<LevelGenerator>() != capturedLevel || capturedLevel.Generated) return;
                if (queued) {
                    prefabBatchesEnqueued++;
                    prefabPreparationCovered = true;
                } else MarkGenerationCacheIncomplete("preparação de prefabs recusada pela fila nativa");
                return;
            }
            if (view.GetComponent<Module>()) {
                if (queued) connectionsEnqueued++;
                else MarkGenerationCacheIncomplete("conexão de módulo recusada pela fila nativa");
            }
        }

        /// <summary>
        /// Logs once per scene and forces the next CoverageReady call to recount, which then fails
        /// on the incomplete flag.
        /// </summary>
        private static void MarkGenerationCacheIncomplete(string reason) {
            if (generationCacheIncomplete) return;
            generationCacheIncomplete = true;
            nextCoverageCheck = 0f;
            if (log != null) log.LogWarning("Histórico da geração incompleto: " + reason + ". Sem reenvio cego de conexões; novas admissões pausadas nesta cena.");
        }

        /// <summary>
        /// Makes every host module-connection RPC AllBuffered. Only views in the captured scene
        /// count as planned. If the module is already in capturedModules, its earlier buffered RPC
        /// of this name is removed first. RecordModule runs as a postfix, so the first connection
        /// for a module finds it absent.
        /// </summary>
        private static RpcTarget ConnectionTarget(RpcTarget original, Module module, string rpcName) {
            if (original != RpcTarget.All || !IsMultiplayerHost || !module) return original;
            PhotonView view = module.GetComponent<PhotonView>();
            if (view && view.ViewID != 0 && capturedLevel && view.gameObject.scene == capturedLevel.gameObject.scene) {
                connectionsPlanned++;
                if (capturedModules.Contains(view.ViewID)) {
                    bool removed = false;
                    try { removed = PhotonNetwork.RemoveBufferedRPCs(view.ViewID, rpcName); }
                    catch (Exception ex) { if (log != null) log.LogWarning("Remoção da conexão anterior: " + ex.GetType().Name); }
                    if (!removed) MarkGenerationCacheIncomplete("remoção da conexão anterior não enfileirada");
                }
            }
            return RpcTarget.AllBuffered;
        }

        /// <summary>
        /// Postfix on both connection methods. If the level instance changed without
        /// BeginSceneCapture, capture rebinds to it and stays enabled only when that level is not
        /// yet generated. A newly added view ID forces a coverage recount.
        /// </summary>
        private static void RecordModule(Module __instance) {
            if (!IsMultiplayerHost || !LevelGenerator.Instance) return;
            if (capturedLevel != LevelGenerator.Instance) {
                capturedLevel = LevelGenerator.Instance;
                capturedModules.Clear();
                captureEnabledForScene = !capturedLevel.Generated;
            }
            PhotonView view = __instance.GetComponent<PhotonView>();
            if (view && view.ViewID != 0 && capturedModules.Add(view.ViewID)) nextCoverageCheck = 0f;
        }

        /// <summary>
        /// Accepts either connection RPC name followed by ldc.i4.0 (RpcTarget.All). The name is
        /// read from the preceding ldstr, and the inserted code pushes this and that name, so
        /// ConnectionTarget removes buffered RPCs under the right name.
        /// </summary>
        private static IEnumerable<CodeInstruction> CacheConnectionRPC(IEnumerable<CodeInstruction> input) {
            List<CodeInstruction> code = new List<CodeInstruction>();
            foreach (CodeInstruction item in input) code.Add(new CodeInstruction(item));
            int marker = -1;
            for (int i = 0; i < code.Count - 1; i++) {
                string rpcName = code[i].operand as string;
                if (code[i].opcode == OpCodes.Ldstr && (rpcName == "ModuleConnectionSetRPC" || rpcName == "ModuleConnectionSetMegaRPC")
                    && code[i + 1].opcode == OpCodes.Ldc_I4_0) {
                    if (marker >= 0) throw new InvalidOperationException("Conexão de mapa ambígua.");
                    marker = i + 1;
                }
            }
            if (marker < 0) throw new InvalidOperationException("RPC nativa de conexão do mapa não reconhecida.");
            string rpc = (string)code[marker - 1].operand;
            code.Insert(marker + 1, new CodeInstruction(OpCodes.Ldarg_0));
            code.Insert(marker + 2, new CodeInstruction(OpCodes.Ldstr, rpc));
            code.Insert(marker + 3, new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(LateJoin), "ConnectionTarget")));
            return code;
        }

        /// <summary>
        /// Replaces the call to LevelGenerator.PlayerSpawn inside PlayerAvatar.Start with the
        /// static SpawnJoiningAvatar(level, avatar). The level is already on the stack, so only
        /// ldarg.0 is added. Branch labels move to that inserted load, so a jump to the old call
        /// still pushes the avatar. Callvirt becomes Call because the target is static.
        /// </summary>
        private static IEnumerable<CodeInstruction> SpawnOnlyNewPlayer(IEnumerable<CodeInstruction> input) {
            List<CodeInstruction> code = new List<CodeInstruction>();
            foreach (CodeInstruction item in input) code.Add(new CodeInstruction(item));
            MethodInfo original = AccessTools.Method(typeof(LevelGenerator), "PlayerSpawn");
            int marker = -1;
            for (int i = 0; i < code.Count; i++) if ((code[i].opcode == OpCodes.Call || code[i].opcode == OpCodes.Callvirt) && Equals(code[i].operand, original)) {
                if (marker >= 0) throw new InvalidOperationException("Criação de jogador ambígua.");
                marker = i;
            }
            if (marker < 0) throw new InvalidOperationException("Ponto de criação do jogador não reconhecido.");
            CodeInstruction call = code[marker];
            CodeInstruction self = new CodeInstruction(OpCodes.Ldarg_0);
            self.labels.AddRange(call.labels);
            call.labels.Clear();
            code.Insert(marker, self);
            call.opcode = OpCodes.Call;
            call.operand = AccessTools.Method(typeof(LateJoin), "SpawnJoiningAvatar");
            return code;
        }

        /// <summary>
        /// StateSet passes its state argument (ldarg.1) along with the point. HaulGoalSet passes
        /// only the point.
        /// </summary>
        private static IEnumerable<CodeInstruction> CacheExtractionState(IEnumerable<CodeInstruction> input) {
            return InsertExtractionTarget(input, "StateSetRPC", "ExtractionStateTarget", true);
        }

        private static IEnumerable<CodeInstruction> CacheExtractionGoal(IEnumerable<CodeInstruction> input) {
            return InsertExtractionTarget(input, "HaulGoalSetRPC", "ExtractionGoalTarget", false);
        }

        /// <summary>
        /// Looks for the RPC name followed by ldc.i4.0 (RpcTarget.All). It inserts ldarg.0, then
        /// ldarg.1 when includeState is set, then the helper call, so the helper receives target,
        /// point and optionally state, and returns the target used.
        /// </summary>
        private static IEnumerable<CodeInstruction> InsertExtractionTarget(IEnumerable<CodeInstruction> input, string rpc, string helper, bool includeState) {
            List<CodeInstruction> code = input.Select(item => new CodeInstruction(item)).ToList();
            int marker = -1;
            for (int i = 0; i < code.Count - 1; i++) {
                if (code[i].opcode == OpCodes.Ldstr && Equals(code[i].operand, rpc) && code[i + 1].opcode == OpCodes.Ldc_I4_0) {
                    if (marker >= 0) throw new InvalidOperationException("Emissor de extração ambíguo: " + rpc);
                    marker = i + 1;
                }
            }
            if (marker < 0) throw new InvalidOperationException("Emissor de extração não reconhecido: " + rpc);
            int insert = marker + 1;
            code.Insert(insert++, new CodeInstruction(OpCodes.Ldarg_0));
            if (includeState) code.Insert(insert++, new CodeInstruction(OpCodes.Ldarg_1));
            code.Insert(insert, new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(LateJoin), helper)));
            return code;
        }

        /// <summary>
        /// Transaction states close admission and stay unbuffered. Idle, Active and Complete become
        /// AllBuffered, and any earlier buffered StateSetRPC for this view is removed first, so a
        /// joiner replays only the latest stable state. Other states pass through.
        /// </summary>
        private static RpcTarget ExtractionStateTarget(RpcTarget original, ExtractionPoint point, ExtractionPoint.State state) {
            if (original != RpcTarget.All || !IsMultiplayerHost || !point) return original;
            PhotonView pointView = point.GetComponent<PhotonView>();
            if (pointView && pointView.ViewID > 0) capturedExtractionPoints[pointView.ViewID] = point;
            if (IsExtractionTransaction(state)) {
                if (PhotonNetwork.InRoom && experimental.Value) SetAdmission(false);
                activeOpened = false;
                stableSince = -1f;
                return original;
            }
            if (state != ExtractionPoint.State.Idle && state != ExtractionPoint.State.Active && state != ExtractionPoint.State.Complete) return original;
            if (!pointView || pointView.ViewID == 0) return original;
            if (cachedExtractionStates.ContainsKey(pointView.ViewID))
                PhotonNetwork.RemoveBufferedRPCs(pointView.ViewID, "StateSetRPC");
            cachedExtractionStates[pointView.ViewID] = state;
            return RpcTarget.AllBuffered;
        }

        /// <summary>
        /// Every haul-goal send removes the previous buffered HaulGoalSetRPC for the point before
        /// buffering the new one, so the buffer holds one goal per point.
        /// </summary>
        private static RpcTarget ExtractionGoalTarget(RpcTarget original, ExtractionPoint point) {
            if (original != RpcTarget.All || !IsMultiplayerHost || !point) return original;
            PhotonView pointView = point.GetComponent<PhotonView>();
            if (!pointView || pointView.ViewID == 0) return original;
            capturedExtractionPoints[pointView.ViewID] = point;
            PhotonNetwork.RemoveBufferedRPCs(pointView.ViewID, "HaulGoalSetRPC");
            return RpcTarget.AllBuffered;
        }

        /// <summary>
        /// Returns only live points in the captured scene. With no captured level the result is
        /// empty.
        /// </summary>
        private static ExtractionPoint[] CurrentExtractionPoints() {
            return capturedExtractionPoints.Values.Where(point => point && capturedLevel
                && point.gameObject.scene == capturedLevel.gameObject.scene).ToArray();
        }

        /// <summary>
        /// Fails if the game's extraction list holds more live points than were captured, or if any
        /// captured point's buffered state differs from its current state. Example: 3 native points
        /// and 2 captured gives false. No RoundDirector and no points gives true.
        /// </summary>
        private static bool ExtractionCoverageReady(ExtractionPoint[] points) {
            if (RoundDirector.instance) {
                List<GameObject> nativePoints = RuntimeSupport.Get<List<GameObject>>(RoundDirector.instance, "extractionPointList");
                if (nativePoints != null && nativePoints.Count(point => point) > points.Length) return false;
            }
            foreach (ExtractionPoint point in points) {
                PhotonView view = point.GetComponent<PhotonView>();
                ExtractionPoint.State cached;
                if (!view || !cachedExtractionStates.TryGetValue(view.ViewID, out cached) ||
                        cached != RuntimeSupport.Get<ExtractionPoint.State>(point, "currentState")) return false;
            }
            return true;
        }

        /// <summary>
        /// Stands in for PlayerSpawn in PlayerAvatar.Start. As non-host, before generation or in
        /// the waiting room it calls the native method. An avatar already spawned with its required
        /// parts is left alone, so existing players are not moved. A remote owner is tracked as a
        /// joiner before the spawn.
        /// </summary>
        private static void SpawnJoiningAvatar(LevelGenerator level, PlayerAvatar avatar) {
            if (!IsMultiplayerHost || !level.Generated || ScenePhase(level) == LateJoinPolicy.Phase.WaitingRoom) {
                level.PlayerSpawn();
                return;
            }
            if (!avatar || RuntimeSupport.Get<bool>(avatar, "spawned") && IncomingPlayerSetup.HasRequiredParts(avatar)) return;
            PhotonView view = avatar.GetComponent<PhotonView>();
            Player peer = view ? view.Owner : null;
            if (peer != null && !peer.IsLocal) {
                TrackPeer(peer);
                PendingJoin entry;
                if (pending.TryGetValue(peer.ActorNumber, out entry)) entry.Avatar = avatar;
                // Registers the joiner in the stats manager under its Photon user ID when the
                // avatar has no Steam ID yet.
                if (string.IsNullOrEmpty(SemiFunc.PlayerGetSteamID(avatar)) && !string.IsNullOrEmpty(peer.UserId))
                    avatar.AddToStatsManagerForced(peer.NickName, peer.UserId);
                try { if (BeforeIncomingSpawn != null) BeforeIncomingSpawn(avatar); }
                catch (Exception ex) { if (log != null) log.LogWarning("Estatísticas iniciais do convidado não foram reenviadas: " + ex); }
            }
            // Spawn anchor order: the host when spawning near the host is enabled and the host is
            // not disabled, then the truck safety point, then the first non-debug SpawnPoint, then
            // the host anyway. If none exists it returns, and ProcessPending's limited retries try
            // again.
            Transform fallbackSpawn = spawnNearHost.Value && PlayerAvatar.instance && !RuntimeSupport.Get<bool>(PlayerAvatar.instance, "isDisabled")
                ? PlayerAvatar.instance.transform : (TruckSafetySpawnPoint.instance ? TruckSafetySpawnPoint.instance.transform : null);
            if (!fallbackSpawn) foreach (SpawnPoint point in RuntimeSupport.Find<SpawnPoint>()) if (!point.debug) { fallbackSpawn = point.transform; break; }
            if (!fallbackSpawn && PlayerAvatar.instance) fallbackSpawn = PlayerAvatar.instance.transform;
            if (!fallbackSpawn) {
                if (log != null) log.LogWarning("Novo jogador aguardando ponto seguro para aparecer; tentativas limitadas continuarão.");
                return;
            }
            // After a successful spawn, the entry waits 4 s before a possible SpawnRPC resend, and
            // its stage becomes WaitingLoad.
            IncomingPlayerSetup.Spawn(level, avatar, fallbackSpawn);
            PendingJoin spawnedEntry;
            if (peer != null && pending.TryGetValue(peer.ActorNumber, out spawnedEntry)) {
                spawnedEntry.SpawnSent = true;
                spawnedEntry.NextSpawnAt = Time.unscaledTime + 4f;
                spawnedEntry.Stage = LateJoinPolicy.Stage.WaitingLoad;
                spawnedEntry.Detail = "Spawn enviado; aguardando confirmação nativa de carregamento";
            }
            if (log != null) log.LogInfo("Entrada experimental: novo jogador posicionado; jogadores existentes preservados.");
        }

        /// <summary>
        /// Checks every RPC this class sends or observes for the PunRPC attribute and the exact
        /// parameter count, plus the fields read by reflection and their types. Any mismatch
        /// throws, and Initialize's catch then disables the feature.
        /// </summary>
        private static void ValidateSnapshotApi() {
            RequireRpc(typeof(PunManager), "ReceiveSyncData", 3);
            RequireRpc(typeof(ValuableObject), "DollarValueSetRPC", 2);
            RequireRpc(typeof(PhysGrabObjectImpactDetector), "HealRPC", 3);
            RequireRpc(typeof(ItemBattery), "BatteryFullPercentChangeRPC", 5);
            RequireRpc(typeof(ItemBattery), "BatteryToggleRPC", 2);
            RequireRpc(typeof(PlayerHealth), "UpdateHealthRPC", 5);
            RequireRpc(typeof(PlayerAvatar), "PlayerDeathRPC", 2);
            RequireRpc(typeof(PlayerAvatar), "SpawnRPC", 4);
            RequireRpc(typeof(PlayerAvatar), "LoadingLevelAnimationCompletedRPC", 1);
            RequireRpc(typeof(PlayerAvatar), "OutroStartRPC", 1);
            RequireRpc(typeof(PlayerAvatar), "UpdateMyPlayerVoiceChat", 2);
            foreach (string fieldName in new[] { "voiceChatPhotonViewID", "voiceChatOwnerActorNumber" })
                if (AccessTools.Field(typeof(PlayerAvatar), fieldName) is not FieldInfo field || field.FieldType != typeof(int))
                    throw new MissingFieldException("Vínculo de voz nativo incompatível: " + fieldName);
            RequireRpc(typeof(LevelGenerator), "PlayerSpawnedRPC", 1);
            RequireRpc(typeof(LevelGenerator), "ModulesReadyRPC", 1);
            RequireRpc(typeof(LevelGenerator), "GenerateDone", 1);
            RequireRpc(typeof(NetworkManager), "PlayerSpawnedRPC", 1);
            RequireRpc(typeof(NetworkManager), "AllPlayerSpawnedRPC", 1);
            RequireRpc(typeof(NetworkManager), "GameEventSetRPC", 2);
            RequireRpc(typeof(LevelGenerator), "ModuleAmountRPC", 2);
            foreach (KeyValuePair<Type, string> method in new[] {
                    new KeyValuePair<Type, string>(typeof(NetworkManager), "GameEventSetRPC"),
                    new KeyValuePair<Type, string>(typeof(LevelGenerator), "ModuleAmountRPC") }) {
                ParameterInfo[] parameters = AccessTools.Method(method.Key, method.Value).GetParameters();
                if (parameters[0].ParameterType != typeof(int) || parameters[1].ParameterType != typeof(PhotonMessageInfo))
                    throw new InvalidOperationException("Contrato de início nativo da geração incompatível: " + method.Value);
            }
            foreach (string methodName in new[] { "PlayerSpawnedRPC", "AllPlayerSpawnedRPC" }) {
                ParameterInfo[] parameters = AccessTools.Method(typeof(NetworkManager), methodName).GetParameters();
                if (parameters[0].ParameterType != typeof(PhotonMessageInfo))
                    throw new InvalidOperationException("Confirmação inicial nativa incompatível: " + methodName);
            }
            FieldInfo nativeAvatars = AccessTools.Field(typeof(NetworkManager), "instantiatedPlayerAvatarsList");
            if (nativeAvatars == null || nativeAvatars.FieldType != typeof(List<Player>))
                throw new MissingFieldException("Lista nativa de avatares iniciais indisponível.");
            foreach (string fieldName in new[] { "ModulesSpawnedTarget", "ModulesSpawned" })
                if (AccessTools.Field(typeof(LevelGenerator), fieldName)?.FieldType != typeof(int))
                    throw new MissingFieldException("Contagem nativa de módulos indisponível: " + fieldName);
            foreach (string fieldName in new[] { "AllPlayersReady", "moduleAmountReceived" })
                if (AccessTools.Field(typeof(LevelGenerator), fieldName)?.FieldType != typeof(bool))
                    throw new MissingFieldException("Barreira inicial de geração indisponível: " + fieldName);
            foreach (string fieldName in new[] { "ModulesReadyPlayerList", "SpawnedReadyPlayerList" }) {
                FieldInfo field = AccessTools.Field(typeof(LevelGenerator), fieldName);
                if (field == null || field.FieldType != typeof(List<Player>))
                    throw new MissingFieldException("Confirmações nativas de preparação indisponíveis: " + fieldName);
            }
            RequireRpc(typeof(ValuableObject), "AddToDollarHaulListRPC", 1);
            RequireRpc(typeof(RoundDirector), "StartRoundRPC", 2);
            RequireRpc(typeof(ExtractionPoint), "HaulGoalSetRPC", 2);
            RequireRpc(typeof(ItemAttributes), "GetValueRPC", 2);
            RequireRpc(typeof(RoundDirector), "ExtractionPointActivateRPC", 2);
            RequireRpc(typeof(RoundDirector), "ExtractionPointsUnlockRPC", 1);
            RequireRpc(typeof(ExtractionPoint), "StateSetRPC", 2);
            RequireRpc(typeof(ExtractionPoint), "ExtractionPointSurplusRPC", 2);
            FieldInfo stats = AccessTools.Field(typeof(StatsManager), "dictionaryOfDictionaries");
            if (stats == null || !typeof(IDictionary<string, Dictionary<string, int>>).IsAssignableFrom(stats.FieldType))
                throw new InvalidOperationException("Tipo da coleção nativa de estatísticas não reconhecido.");
            ParameterInfo[] dataArguments = AccessTools.Method(typeof(PunManager), "ReceiveSyncData").GetParameters();
            if (dataArguments[0].ParameterType != typeof(ExitGames.Client.Photon.Hashtable) || dataArguments[1].ParameterType != typeof(bool)
                || dataArguments[2].ParameterType != typeof(PhotonMessageInfo))
                throw new InvalidOperationException("Contrato nativo de recebimento de estatísticas não reconhecido.");
            if (AccessTools.Field(typeof(SteamLobbyManager), "privateLobby") == null)
                throw new MissingFieldException("Campos nativos de sincronização não reconhecidos.");
        }

        /// <summary>
        /// Accepts an RPC only if the method exists, has exactly count parameters and carries
        /// PunRPC.
        /// </summary>
        private static void RequireRpc(Type type, string name, int count) {
            MethodInfo method = AccessTools.Method(type, name);
            if (method == null || method.GetParameters().Length != count || !method.IsDefined(typeof(PunRPC), true))
                throw new MissingMethodException(type.Name, name);
        }

        /// <summary>
        /// Context check run before every send or acknowledgement. The host, room and session must
        /// match, the peer must be a live remote member, and the captured level must still be the
        /// generated, loaded instance. During a transition it holds only while the drain is
        /// allowed.
        /// </summary>
        private static bool CanSynchronize(Player peer) {
            return IsMultiplayerHost && (!transitionRequested || CanDrainTransition())
                && PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null
                && peer != null && !peer.IsLocal && !peer.IsInactive
                && sessionRoom == PhotonNetwork.CurrentRoom
                && PhotonNetwork.CurrentRoom.GetPlayer(peer.ActorNumber) == peer
                && LevelGenerator.Instance && LevelGenerator.Instance.Generated
                && capturedLevel == LevelGenerator.Instance && capturedLevel.gameObject.scene.isLoaded;
        }

        /// <summary>
        /// Creates at most one entry per actor. A peer already in pending or recent is ignored
        /// until PlayerLeft removes it, and the waiting room never creates entries.
        /// </summary>
        private static void TrackPeer(Player peer) {
            if (ScenePhase(capturedLevel) == LateJoinPolicy.Phase.WaitingRoom || !CanSynchronize(peer)
                    || pending.ContainsKey(peer.ActorNumber) || recent.ContainsKey(peer.ActorNumber)) return;
            PendingJoin entry = new PendingJoin {
                Peer = peer,
                Level = LevelGenerator.Instance,
                Room = sessionRoom,
                Epoch = sceneEpoch,
                EnteredAt = Time.unscaledTime,
                EnteredServerTimestamp = PhotonNetwork.ServerTimestamp,
                Stage = LateJoinPolicy.Stage.WaitingAvatar,
                Deadline = Time.unscaledTime + joinTimeout.Value,
                NextProgressLog = Time.unscaledTime + 15f
            };
            int nativeModuleTarget = RuntimeSupport.Get<int>(entry.Level, "ModulesSpawnedTarget");
            // Bootstrap values are copied only if the host's own start was observed in this scene,
            // and every module had spawned. Otherwise WaitingGate reports them unavailable and the
            // directed start never runs.
            if (generationEventCaptured && generationNetwork && generationNetwork == NetworkManager.instance
                && generationNetwork.gameObject.scene == entry.Level.gameObject.scene
                && nativeModuleTarget >= 0 && RuntimeSupport.Get<bool>(entry.Level, "moduleAmountReceived")
                && RuntimeSupport.Get<int>(entry.Level, "ModulesSpawned") >= nativeModuleTarget) {
                entry.BootstrapNetwork = generationNetwork;
                entry.BootstrapGameEvent = generationGameEvent;
                entry.BootstrapModuleTarget = nativeModuleTarget;
                entry.BootstrapValuesCaptured = true;
            }
            // Players already dead at entry are recorded, so the snapshot sends only those deaths
            // and no death that happens later.
            if (GameDirector.instance) {
                foreach (PlayerAvatar existing in GameDirector.instance.PlayerList) {
                    if (!existing || !RuntimeSupport.Get<bool>(existing, "deadSet")) continue;
                    PhotonView view = existing.GetComponent<PhotonView>();
                    if (view) entry.DeathsAtEntry.Add(view.ViewID);
                }
            }
            // Records the extraction point active at entry. SendActiveExtraction activates it on
            // the joiner only if that same point is still active.
            ExtractionPoint activePoint = RoundDirector.instance ? RuntimeSupport.Get<ExtractionPoint>(RoundDirector.instance, "extractionPointCurrent") : null;
            if (activePoint && RuntimeSupport.Get<ExtractionPoint.State>(activePoint, "currentState") == ExtractionPoint.State.Active) {
                PhotonView activeView = activePoint.GetComponent<PhotonView>();
                if (activeView) entry.ActivePointAtEntry = activeView.ViewID;
            }
            pending.Add(peer.ActorNumber, entry);
            if (log != null) log.LogInfo("Entrada direta: aguardando carregamento nativo do jogador " + peer.ActorNumber + ".");
        }

        /// <summary>
        /// Postfix on OnPlayerEnteredRoom. When this module had opened the room, or a drain is
        /// running, the new player is tracked and the room closes right away, so joins are
        /// processed one at a time.
        /// </summary>
        private static void PlayerEntered(Player newPlayer) {
            if (IsMultiplayerHost && (activeOpened || CanDrainTransition())) {
                TrackPeer(newPlayer);
                SetAdmission(false);
                activeOpened = false;
            }
        }

        /// <summary>
        /// Postfix on AllPlayerSpawnedRPC. Records once per scene the game event current when the
        /// host's own call ran with all players ready, so a joiner can be sent the same value
        /// later.
        /// </summary>
        private static void GenerationBootstrapObserved(NetworkManager __instance, PhotonMessageInfo _info) {
            if (generationEventCaptured || !IsMultiplayerHost || !__instance || __instance != NetworkManager.instance
                || !capturedLevel || capturedLevel != LevelGenerator.Instance || !GameManager.instance
                || __instance.gameObject.scene != capturedLevel.gameObject.scene || _info.Sender != PhotonNetwork.LocalPlayer
                || !RuntimeSupport.Get<bool>(capturedLevel, "AllPlayersReady") || !Enum.IsDefined(typeof(GameManager.GameEvents), GameManager.instance.currentGameEvent)) return;
            generationNetwork = __instance;
            generationGameEvent = (int)GameManager.instance.currentGameEvent;
            generationEventCaptured = true;
        }

        /// <summary>
        /// Postfix on NetworkManager.PlayerSpawnedRPC. The sender counts as acknowledged only if
        /// the RPC was sent after the entry was created and the native list of instantiated avatars
        /// includes it. The server timestamps are compared by subtraction, so the check still holds
        /// when the int timestamp wraps.
        /// </summary>
        private static void PlayerNetworkSpawned(NetworkManager __instance, PhotonMessageInfo _info) {
            try {
                if (!IsMultiplayerHost || !__instance || __instance != NetworkManager.instance || _info.Sender == null || !capturedLevel
                    || __instance.gameObject.scene != capturedLevel.gameObject.scene) return;
                PendingJoin entry = FindProgressEntry(_info.Sender, capturedLevel);
                if (entry == null || _info.SentServerTimestamp - entry.EnteredServerTimestamp < 0
                    || PhotonNetwork.CurrentRoom.GetPlayer(_info.Sender.ActorNumber) != _info.Sender) return;
                List<Player> confirmed = RuntimeSupport.Get<List<Player>>(__instance, "instantiatedPlayerAvatarsList");
                if (confirmed == null || !confirmed.Contains(_info.Sender)
                    || !AcceptNewProgress(entry, entry.NativeAvatarAcknowledged)) return;
                entry.NativeAvatarAcknowledged = true;
                entry.Detail = "Avatar inicial confirmado; preparando início nativo do mapa";
                LogMilestone(entry, "confirmação inicial de NetworkManager recebida");
            } catch (Exception ex) {
                DiagnosticsTools.RecordError("Entrada", ex);
                if (log != null) log.LogWarning("Observação do início nativo da entrada: " + ex.GetType().Name);
            }
        }

        /// <summary>
        /// Postfix on LoadingLevelAnimationCompletedRPC. The ack is stored for any verified member,
        /// because the team barrier needs all of them. Only then is a matching join entry marked
        /// ready.
        /// </summary>
        private static void PlayerLoaded(PlayerAvatar __instance, PhotonMessageInfo _info) {
            if (!IsMultiplayerHost || _info.Sender == null) return;
            PhotonView eventView = __instance.GetComponent<PhotonView>();
            if (!eventView || eventView.OwnerActorNr != _info.Sender.ActorNumber
                || PhotonNetwork.CurrentRoom?.GetPlayer(_info.Sender.ActorNumber) != _info.Sender) return;
            if (!capturedLevel || capturedLevel != LevelGenerator.Instance || __instance.gameObject.scene != capturedLevel.gameObject.scene
                || SemiFunc.PlayerAvatarGetFromPhotonPlayer(_info.Sender) != __instance
                || !RuntimeSupport.Get<bool>(__instance, "levelAnimationCompleted")) return;
            observedLoadingAcks[_info.Sender.ActorNumber] = __instance;
            PendingJoin entry = FindProgressEntry(_info.Sender, capturedLevel);
            if (entry == null) return;
            if (!LateJoinPolicy.LoadAcknowledgement(entry.Peer.ActorNumber, _info.Sender.ActorNumber, eventView.OwnerActorNr,
                    entry.Level == LevelGenerator.Instance && entry.Epoch == sceneEpoch && entry.Room == PhotonNetwork.CurrentRoom, entry.Ready)) return;
            MarkReady(entry, __instance, "Animação local concluída; preparando dados");
        }

        /// <summary>
        /// Postfix on UpdateMyPlayerVoiceChat. Accepts only the joiner's own avatar, a voice view
        /// owned by the joiner, and avatar fields already pointing at that view and actor. The
        /// post-start flag is set at most once per entry.
        /// </summary>
        private static void PlayerPostStartObserved(PlayerAvatar __instance, int photonViewID, PhotonMessageInfo _info) {
            try {
                if (!IsMultiplayerHost || !__instance || _info.Sender == null || photonViewID <= 0 || !CanSynchronize(_info.Sender)) return;
                PendingJoin entry;
                if (!pending.TryGetValue(_info.Sender.ActorNumber, out entry) && !recent.TryGetValue(_info.Sender.ActorNumber, out entry)) return;
                PhotonView eventView = __instance.GetComponent<PhotonView>();
                PhotonView voiceView = PhotonNetwork.GetPhotonView(photonViewID);
                if (entry.PostStartObserved || entry.Epoch != sceneEpoch || entry.Level != capturedLevel || entry.Room != PhotonNetwork.CurrentRoom
                    || entry.Peer != _info.Sender || !eventView || eventView.ViewID <= 0 || PhotonNetwork.GetPhotonView(eventView.ViewID) != eventView
                    || eventView.Owner != _info.Sender || __instance.gameObject.scene != entry.Level.gameObject.scene
                    // A mesma RPC pública já confirma a ligação nativa entre avatar e voz. Não use movimento aqui:
                    // PlayerAvatar.Update pode cair em caminho de host depois da reconstrução vanilla do convidado.
                    || !voiceView || voiceView.Owner != _info.Sender || !voiceView.GetComponent<PlayerVoiceChat>()
                    || _info.SentServerTimestamp - entry.EnteredServerTimestamp < 0
                    || (entry.Avatar && entry.Avatar != __instance)
                    || (SemiFunc.PlayerAvatarGetFromPhotonPlayer(_info.Sender) != __instance
                        || RuntimeSupport.Get<int>(__instance, "voiceChatOwnerActorNumber") != _info.Sender.ActorNumber
                        || RuntimeSupport.Get<int>(__instance, "voiceChatPhotonViewID") != photonViewID)) return;
                entry.PostStartObserved = true;
                LogMilestone(entry, "sinal nativo pós-Start recebido (vínculo de voz; movimento não confirmado)");
            } catch (Exception ex) { if (log != null) log.LogWarning("Observação de carregamento nativo: " + ex.Message); }
        }

        /// <summary>
        /// Postfix on LevelGenerator.PlayerSpawnedRPC. The joiner must also appear in the native
        /// SpawnedReadyPlayerList, and its avatar must be the one the game maps to that player.
        /// </summary>
        private static void PlayerSetupCompleted(LevelGenerator __instance, PhotonMessageInfo _info) {
            if (!IsMultiplayerHost || _info.Sender == null) return;
            PendingJoin entry = FindProgressEntry(_info.Sender, __instance);
            if (entry == null) return;
            PlayerAvatar avatar = entry.Avatar ? entry.Avatar : SemiFunc.PlayerAvatarGetFromPhotonPlayer(_info.Sender);
            PhotonView view = avatar ? avatar.GetComponent<PhotonView>() : null;
            if (!view || !__instance || !HasNativeReadySignal(entry, "SpawnedReadyPlayerList") || avatar.gameObject.scene != __instance.gameObject.scene
                || PhotonNetwork.CurrentRoom?.GetPlayer(_info.Sender.ActorNumber) != _info.Sender
                || SemiFunc.PlayerAvatarGetFromPhotonPlayer(_info.Sender) != avatar
                || !LateJoinPolicy.LoadAcknowledgement(entry.Peer.ActorNumber, _info.Sender.ActorNumber, view.OwnerActorNr,
                    entry.Level == __instance && __instance == LevelGenerator.Instance && entry.Epoch == sceneEpoch
                    && entry.Room == PhotonNetwork.CurrentRoom, entry.Ready)) return;
            entry.Avatar = avatar;
            ObserveSetup(entry);
        }

        /// <summary>
        /// Postfix on ModulesReadyRPC. Needs the joiner in the native ModulesReadyPlayerList as
        /// well as a matching entry.
        /// </summary>
        private static void PlayerModulesCompleted(LevelGenerator __instance, PhotonMessageInfo _info) {
            if (!IsMultiplayerHost || _info.Sender == null || __instance != capturedLevel) return;
            PendingJoin entry = FindProgressEntry(_info.Sender, __instance);
            if (entry == null || entry.Level != __instance || entry.Epoch != sceneEpoch
                || entry.Room != PhotonNetwork.CurrentRoom || entry.Peer != _info.Sender
                || !CanSynchronize(entry.Peer) || !HasNativeReadySignal(entry, "ModulesReadyPlayerList")) return;
            ObserveModules(entry);
        }

        private static bool HasNativeReadySignal(PendingJoin entry, string field) {
            List<Player> ready = RuntimeSupport.Get<List<Player>>(entry.Level, field);
            return ready != null && ready.Contains(entry.Peer);
        }

        /// <summary>
        /// Looks in pending first. A recent entry is returned only if it timed out and has been
        /// resumed fewer than 3 times, so completed or failed entries never restart from RPCs
        /// alone.
        /// </summary>
        private static PendingJoin FindProgressEntry(Player peer, LevelGenerator level) {
            if (peer == null || !level || !CanSynchronize(peer)) return null;
            PendingJoin entry;
            if (!pending.TryGetValue(peer.ActorNumber, out entry)) {
                if (!recent.TryGetValue(peer.ActorNumber, out entry) || entry.Stage != LateJoinPolicy.Stage.TimedOut
                    || entry.ProgressResumptions >= 3) return null;
            }
            if (entry.Peer != peer || entry.Level != level || level != capturedLevel
                || entry.Epoch != sceneEpoch || entry.Room != PhotonNetwork.CurrentRoom) return null;
            return entry;
        }

        /// <summary>
        /// Rejects repeats and stale context. A timed-out entry from recent moves back to pending,
        /// counts a resumption and closes admission. Every accepted step renews the deadline: with
        /// the default 90, each step allows another 90 s.
        /// </summary>
        private static bool AcceptNewProgress(PendingJoin entry, bool alreadyObserved) {
            if (alreadyObserved || !CanSynchronize(entry.Peer) || entry.Epoch != sceneEpoch || entry.Level != capturedLevel
                || entry.Room != PhotonNetwork.CurrentRoom) return false;
            PendingJoin current;
            if (!pending.TryGetValue(entry.Peer.ActorNumber, out current)) {
                if (entry.Stage != LateJoinPolicy.Stage.TimedOut || entry.ProgressResumptions >= 3
                    || !recent.TryGetValue(entry.Peer.ActorNumber, out current) || current != entry) return false;
                recent.Remove(entry.Peer.ActorNumber);
                pending.Add(entry.Peer.ActorNumber, entry);
                entry.ProgressResumptions++;
                entry.Stage = LateJoinPolicy.Stage.WaitingLoad;
                entry.NextSendAt = Time.unscaledTime;
                SetAdmission(false);
                activeOpened = false;
                LogMilestone(entry, "entrada retomada por nova confirmação nativa");
            } else if (current != entry) return false;
            entry.Deadline = Time.unscaledTime + joinTimeout.Value;
            return true;
        }

        /// <summary>
        /// A timed-out entry may be revived once through the roster. It must have finished
        /// statistics and GenerateDone, be ready, and have waited only for the team barrier, with
        /// no loading attempt made.
        /// </summary>
        private static bool CanResumeRosterWaiter(PendingJoin entry) {
            return entry.Stage == LateJoinPolicy.Stage.TimedOut && entry.Ready && entry.GenerationReleased && entry.InitialStatisticsSent
                && !entry.LoadingReleased && entry.LoadingAttempts == 0 && !entry.RosterRecoveryUsed && entry.ProgressResumptions < 3
                && CanSynchronize(entry.Peer) && entry.Epoch == sceneEpoch && entry.Level == capturedLevel
                && entry.Room == PhotonNetwork.CurrentRoom && entry.Avatar
                && SemiFunc.PlayerAvatarGetFromPhotonPlayer(entry.Peer) == entry.Avatar;
        }

        /// <summary>
        /// Revives at most one candidate per call, and only when every member has acknowledged
        /// loading. RosterRecoveryUsed is set before AcceptNewProgress, so the chance is spent even
        /// if it is refused.
        /// </summary>
        private static void ResumeRosterWaiters() {
            if (recent.Count == 0 || VanillaLoadingBridge.HasPendingRestorations) return;
            PendingJoin candidate = null;
            foreach (PendingJoin entry in recent.Values) if (CanResumeRosterWaiter(entry)) { candidate = entry; break; }
            if (candidate == null) return;
            List<PlayerAvatar> ignored;
            if (!TryCollectCompletedAvatars(out ignored)) return;
            candidate.RosterRecoveryUsed = true;
            if (AcceptNewProgress(candidate, false)) {
                candidate.Detail = "Equipe confirmou carregamento; retomando entrada";
                LogMilestone(candidate, "retomada única após confirmações reais da equipe");
            }
        }

        private static void ObserveModules(PendingJoin entry) {
            if (!AcceptNewProgress(entry, entry.ModulesAcknowledged)) return;
            entry.ModulesAcknowledged = true;
            entry.Detail = "Mapa recebido; aguardando preparação local do personagem";
            LogMilestone(entry, "módulos confirmados");
        }

        private static void ObserveSetup(PendingJoin entry) {
            if (!AcceptNewProgress(entry, entry.NativeSetupAcknowledged)) return;
            entry.NativeSetupAcknowledged = true;
            entry.Detail = "Preparação local confirmada; liberando conclusão nativa";
            LogMilestone(entry, "spawn e preparação local confirmados");
        }

        private static void LogMilestone(PendingJoin entry, string milestone) {
            if (log != null) log.LogInfo("Entrada ator=" + entry.Peer.ActorNumber + " epoch=" + entry.Epoch + " após="
                + (Time.unscaledTime - entry.EnteredAt).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + "s: " + milestone + ".");
        }

        /// <summary>
        /// One-line progress summary used in the exit, wait and diagnostics logs.
        /// </summary>
        private static string LoadingProgress(PendingJoin entry) {
            return "avatarInicial=" + entry.NativeAvatarAcknowledged
                + " inícioDirigido=" + entry.BootstrapStep + "/3 mapa=" + entry.ModulesAcknowledged + " preparo=" + entry.NativeSetupAcknowledged
                + " conclusãoEnviada=" + entry.GenerationReleased + " animação=" + entry.Ready + " pósStartObservado=" + entry.PostStartObserved
                + "; " + IncomingMovementEvidence.Describe(entry.Avatar);
        }

        private static void LogEntryExit(PendingJoin entry, string reason) {
            if (log == null) return;
            log.LogInfo("Entrada encerrada: " + reason + "; epoch=" + entry.Epoch + " após="
                + (Time.unscaledTime - entry.EnteredAt).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)
                + "s; etapa=" + entry.Stage + "; " + LoadingProgress(entry) + "; espera=" + WaitingGate(entry) + ".");
        }

        /// <summary>
        /// Reports the first unmet step in pipeline order. The result is a description of where the
        /// join stands, not a check that gates progress.
        /// </summary>
        private static string WaitingGate(PendingJoin entry) {
            if (!entry.NativeAvatarAcknowledged && !entry.ModulesAcknowledged) return "confirmação inicial de NetworkManager";
            if (!entry.ModulesAcknowledged && !entry.BootstrapValuesCaptured) return "valores originais da geração indisponíveis";
            if (!entry.ModulesAcknowledged && entry.BootstrapStep < 3) return entry.BootstrapFailures < 3 ? "sequência inicial dirigida" : "início nativo não enfileirado após limite de falhas";
            if (!entry.ModulesAcknowledged) return "ModulesReady real do convidado";
            if (!entry.NativeSetupAcknowledged) return "PlayerSpawned de LevelGenerator (mapa/navmesh/ícones)";
            if (!entry.InitialStatisticsSent) return "estatísticas iniciais";
            if (!entry.GenerationReleased) return "conclusão nativa dirigida";
            if (!entry.Ready) return "animação local do convidado";
            if (!entry.LoadingReleased) return "barreira de animação da equipe";
            if (transitionRequested) return "conclusão da troca de fase nativa";
            if (entry.Stage != LateJoinPolicy.Stage.Sent) return "reconciliação do estado";
            return "sinal pós-Start opcional";
        }

        /// <summary>
        /// Logs each pending entry at most every 15 s, measured from its own NextProgressLog.
        /// </summary>
        private static void LogPendingWaits() {
            if (log == null || pending.Count == 0) return;
            foreach (PendingJoin entry in pending.Values) {
                if (Time.unscaledTime < entry.NextProgressLog) continue;
                entry.NextProgressLog = Time.unscaledTime + 15f;
                string host = GameDirector.instance ? GameDirector.instance.currentState.ToString() : "sem diretor";
                log.LogInfo("Entrada aguardando: epoch=" + entry.Epoch + " após="
                    + (Time.unscaledTime - entry.EnteredAt).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)
                    + "s; faseHost=" + host + " transição=" + transitionRequested + "; " + LoadingProgress(entry)
                    + "; espera=" + WaitingGate(entry) + "; estado=" + entry.Detail + ".");
            }
        }

        /// <summary>
        /// In the truck, LoadingReleased is set at once because that phase needs no team barrier.
        /// Elsewhere the release waits for post-start evidence or recovery. Sends start 0.3 s after
        /// readiness.
        /// </summary>
        private static void MarkReady(PendingJoin entry, PlayerAvatar avatar, string detail) {
            if (!AcceptNewProgress(entry, entry.Ready)) return;
            if (!entry.Ready) LogMilestone(entry, ScenePhase(entry.Level) == LateJoinPolicy.Phase.Truck
                ? "preparo local confirmado; conclusão enviada (caminhão)" : "confirmação local de carregamento recebida");
            entry.Avatar = avatar;
            entry.Ready = true;
            entry.ReadyAt = Time.unscaledTime + 0.3f;
            entry.NextSendAt = entry.ReadyAt;
            entry.LoadingReleased = ScenePhase(entry.Level) == LateJoinPolicy.Phase.Truck;
            entry.Deadline = Time.unscaledTime + joinTimeout.Value;
            entry.Detail = detail;
        }

        /// <summary>
        /// Removes the player from every per-actor record, including the loading bridge. Logging
        /// happens first, while the entry still exists.
        /// </summary>
        private static void PlayerLeft(Player otherPlayer) {
            if (otherPlayer == null) return;
            PendingJoin entry;
            if (pending.TryGetValue(otherPlayer.ActorNumber, out entry)) { LogEntryExit(entry, "participante saiu antes de finalizar a entrada"); DisposeSnapshot(entry); }
            else if (recent.TryGetValue(otherPlayer.ActorNumber, out entry)) LogEntryExit(entry, "participante saiu após a tentativa registrada");
            pending.Remove(otherPlayer.ActorNumber);
            recent.Remove(otherPlayer.ActorNumber);
            observedLoadingAcks.Remove(otherPlayer.ActorNumber);
            VanillaLoadingBridge.RemovePeer(otherPlayer);
        }

        /// <summary>
        /// A retry is due only after a recovery started, fewer than 3 attempts were made, the time
        /// is inside both the recovery window and the deadline, and the joiner's avatar is still
        /// mapped, in scene and not past its outro.
        /// </summary>
        private static bool PostStartRetryDue(PendingJoin entry) {
            return entry.LoadingReleased && !entry.PostStartObserved && entry.RecoveryStartedAt >= 0f
                && entry.LoadingAttempts < 3 && Time.unscaledTime >= entry.NextLoadingAttempt
                && Time.unscaledTime <= entry.RecoveryDeadline && Time.unscaledTime <= entry.Deadline && entry.Ready
                && entry.InitialStatisticsSent && entry.GenerationReleased && entry.Epoch == sceneEpoch
                && entry.Level == capturedLevel && entry.Room == PhotonNetwork.CurrentRoom
                && CanSynchronize(entry.Peer) && entry.Avatar && entry.Avatar.gameObject.scene == entry.Level.gameObject.scene
                && !RuntimeSupport.Get<bool>(entry.Avatar, "outroDone")
                && SemiFunc.PlayerAvatarGetFromPhotonPlayer(entry.Peer) == entry.Avatar;
        }

        /// <summary>
        /// Picks the first due entry, pending before recent, and retries recovery if send pressure
        /// allows one packet per member plus one and every member has acknowledged loading. Returns
        /// true whenever an attempt was made, so Tick skips ProcessPending that pass.
        /// </summary>
        private static bool TryConfirmPostStart() {
            if (VanillaLoadingBridge.HasPendingRestorations) return false;
            PendingJoin entry = null;
            foreach (PendingJoin candidate in pending.Values) if (PostStartRetryDue(candidate)) { entry = candidate; break; }
            if (entry == null) foreach (PendingJoin candidate in recent.Values) if (PostStartRetryDue(candidate)) { entry = candidate; break; }
            if (entry == null || !NativeSendPressure.MayStart(PhotonNetwork.CurrentRoom.PlayerCount + 1)) return false;
            List<PlayerAvatar> avatars;
            if (!TryCollectCompletedAvatars(out avatars)) return false;
            entry.LoadingAttempts++;
            // Retries become due 15 s after the recovery began. RecoveryDeadline is set to 20 s
            // after it (or earlier if the join deadline comes first), which closes the window soon
            // after.
            entry.NextLoadingAttempt = entry.RecoveryStartedAt + 15f;
            bool queued = false;
            string state;
            try { queued = VanillaLoadingBridge.TryRecover(entry.Peer, entry.Level, avatars, out state); }
            catch (Exception ex) { DiagnosticsTools.RecordError("Confirmação de carregamento", ex); state = ex.Message; }
            if (log != null) log.LogInfo("Verificação limitada pós-carregamento: ator=" + entry.Peer.ActorNumber
                + " epoch=" + entry.Epoch + " tentativa=" + entry.LoadingAttempts + " sequênciaEnfileirada=" + queued
                + " restauraçãoPendente=" + VanillaLoadingBridge.HasPendingRestorations
                + "; sem confirmação pós-Start, sem reenvio do mundo. " + state);
            return true;
        }

        /// <summary>
        /// Replays the host's start sequence to the joiner alone: step 0 GameEventSetRPC with the
        /// captured event, step 1 AllPlayerSpawnedRPC, step 2 ModuleAmountRPC on the level view. It
        /// refuses if the module target changed since capture, and advances only when the send was
        /// queued.
        /// </summary>
        private static bool SendBootstrapStep(PendingJoin entry) {
            NetworkManager network = entry.BootstrapNetwork;
            if (!entry.NativeAvatarAcknowledged || !entry.BootstrapValuesCaptured
                || entry.BootstrapStep >= 3 || entry.ModulesAcknowledged || entry.NativeSetupAcknowledged
                || entry.GenerationReleased || !CanSynchronize(entry.Peer) || entry.Epoch != sceneEpoch
                || entry.Level != capturedLevel || entry.Room != PhotonNetwork.CurrentRoom || !network
                || network != NetworkManager.instance || network != generationNetwork
                || network.gameObject.scene != entry.Level.gameObject.scene || !entry.Level.Generated
                || !RuntimeSupport.Get<bool>(entry.Level, "AllPlayersReady")
                || RuntimeSupport.Get<int>(entry.Level, "ModulesSpawnedTarget") != entry.BootstrapModuleTarget) return false;
            PhotonView view = (entry.BootstrapStep == 2 ? (Component)entry.Level : network).GetComponent<PhotonView>();
            if (!view || view.ViewID <= 0 || PhotonNetwork.GetPhotonView(view.ViewID) != view) return false;
            bool queued;
            if (entry.BootstrapStep == 0) queued = Send(network, entry.Peer, "GameEventSetRPC", entry.BootstrapGameEvent);
            else if (entry.BootstrapStep == 1) queued = Send(network, entry.Peer, "AllPlayerSpawnedRPC");
            else queued = Send(entry.Level, entry.Peer, "ModuleAmountRPC", entry.BootstrapModuleTarget);
            if (!queued) return false;
            entry.BootstrapStep++;
            entry.Detail = entry.BootstrapStep == 3 ? "Início nativo enfileirado; aguardando módulos reais" : "Enviando início nativo do mapa";
            if (entry.BootstrapStep == 3) LogMilestone(entry, "início nativo dirigido enfileirado (evento, jogadores, quantidade de módulos; sem ACK remoto)");
            return true;
        }

        /// <summary>
        /// Works on pending entries in round-robin order within one pass budget: 4 packets, 12 KiB
        /// and 2 ms. Each branch below either skips to the next entry with continue or, after a
        /// send, ends the pass with break or return. So one pass usually sends for a single entry.
        /// </summary>
        private static void ProcessPending(bool extractionTransaction) {
            if (pending.Count == 0) return;
            bool drainingFinal = transitionRequested;
            int remainingPackets = 4;
            long remainingBytes = 12L * 1024L;
            double deadline = Time.realtimeSinceStartupAsDouble + 0.002;
            pendingOrder.Clear();
            foreach (int actor in pending.Keys) pendingOrder.Add(actor);
            // Resumes after the entry served last time. pending is non-empty here, so the modulo
            // is defined. Example: 3 entries with offset 4 start at index 1.
            int start = pendingOffset % pendingOrder.Count;
            for (int attempt = 0; attempt < pendingOrder.Count; attempt++) {
                if (Time.realtimeSinceStartupAsDouble - deadline >= 0.0) break;
                int index = (start + attempt) % pendingOrder.Count;
                int actor = pendingOrder[index];
                pendingOffset = (index + 1) % pendingOrder.Count;
                PendingJoin entry;
                if (!pending.TryGetValue(actor, out entry)) continue;
                // An entry whose peer, level, scene epoch or room changed is dropped without being
                // remembered.
                if (!CanSynchronize(entry.Peer) || entry.Level != LevelGenerator.Instance || entry.Epoch != sceneEpoch
                        || entry.Room != PhotonNetwork.CurrentRoom) {
                    LogEntryExit(entry, "contexto da entrada perdeu validade");
                    DisposeSnapshot(entry);
                    pending.Remove(actor);
                    continue;
                }
                if (!entry.Avatar) {
                    entry.Avatar = SemiFunc.PlayerAvatarGetFromPhotonPlayer(entry.Peer);
                }
                // Native ready lists are polled as well as observed through postfixes, in case the
                // acknowledgement RPC ran before the entry existed.
                if (!entry.ModulesAcknowledged && HasNativeReadySignal(entry, "ModulesReadyPlayerList")) ObserveModules(entry);
                PhotonView avatarView = entry.Avatar ? entry.Avatar.GetComponent<PhotonView>() : null;
                if (!entry.NativeSetupAcknowledged && avatarView && avatarView.Owner == entry.Peer
                        && entry.Avatar.gameObject.scene == entry.Level.gameObject.scene && HasNativeReadySignal(entry, "SpawnedReadyPlayerList")) ObserveSetup(entry);
                PlayerAvatar observedAvatar;
                // A loading ack stored before the entry could accept it is applied here, but only
                // in non-truck phases and for the same avatar.
                if (!entry.Ready && entry.Avatar && ScenePhase(entry.Level) != LateJoinPolicy.Phase.Truck && observedLoadingAcks.TryGetValue(entry.Peer.ActorNumber, out observedAvatar)
                    && observedAvatar == entry.Avatar && observedAvatar.gameObject.scene == entry.Level.gameObject.scene
                    && RuntimeSupport.Get<bool>(observedAvatar, "levelAnimationCompleted")) {
                    PhotonView observedView = observedAvatar.GetComponent<PhotonView>();
                    if (observedView && observedView.Owner == entry.Peer) MarkReady(entry, observedAvatar, "Confirmação nativa já observada; preparando dados");
                }
                // Expired entries are disposed and moved to recent as TimedOut. FindProgressEntry
                // and ResumeRosterWaiters can still revive them.
                if (Time.unscaledTime > entry.Deadline) {
                    entry.Stage = LateJoinPolicy.Stage.TimedOut;
                    entry.Detail = entry.Ready ? "Sincronização aguardou além do limite" : "Sem confirmação nativa de carregamento";
                    DisposeSnapshot(entry);
                    Remember(entry);
                    pending.Remove(actor);
                    DiagnosticsTools.RecordFailure("entrada-expirada");
                    lastSyncStatus = RuntimeSupport.Clean(entry.Peer.NickName) + ": " + entry.Detail + ". Consulte o diagnóstico.";
                    if (log != null) log.LogWarning("Entrada direta, jogador " + actor + ": " + entry.Detail + "; " + LoadingProgress(entry) + "; nenhum reenvio de conexões foi tentado.");
                    continue;
                }
                if (!NativeSendPressure.MayStart(remainingPackets)) { entry.Detail = "Aguardando espaço na fila de rede"; continue; }
                // A sequência dirigida e a conclusão usam chamadas ao PhotonNetwork, inclusive
                // algumas isentas do limite interno da biblioteca. Iniciamos uma por varredura,
                // sempre depois da prova de espaço, para não multiplicar o exaurimento agregado.
                if (entry.NativeAvatarAcknowledged && entry.BootstrapValuesCaptured && !entry.ModulesAcknowledged
                    && !entry.NativeSetupAcknowledged && !entry.GenerationReleased && entry.BootstrapStep < 3
                    && entry.BootstrapFailures < 3 && Time.unscaledTime >= entry.NextBootstrapAt) {
                    // Sends as many start steps as budget and send pressure allow. Each is counted
                    // as one packet and 256 bytes. A refused step throws, counts a failure and
                    // delays the entry 2 s; after 3 failures this branch stops.
                    try { while (entry.BootstrapStep < 3 && remainingPackets > 0 && remainingBytes >= 256L && Time.realtimeSinceStartupAsDouble - deadline < 0.0 && NativeSendPressure.MayStart(1)) {
                            if (!SendBootstrapStep(entry)) throw new InvalidOperationException("Contexto nativo do início dirigido indisponível.");
                            remainingPackets--; remainingBytes -= 256L; }
                    } catch (Exception ex) {
                        entry.BootstrapFailures++;
                        entry.NextBootstrapAt = Time.unscaledTime + 2f;
                        entry.Detail = "Início nativo aguardando envio; confirmações reais preservadas";
                        DiagnosticsTools.RecordError("Entrada", ex);
                        if (log != null) log.LogWarning("Início nativo dirigido: etapa=" + entry.BootstrapStep + "/3 falhas=" + entry.BootstrapFailures + "; " + ex.GetType().Name + ".");
                    }
                    break;
                }
                // An avatar that is not spawned or lacks required parts is spawned again at most 3
                // times, 2 s apart, and only when send pressure leaves room for 16 packets.
                if (entry.Avatar && (!RuntimeSupport.Get<bool>(entry.Avatar, "spawned") || !IncomingPlayerSetup.HasRequiredParts(entry.Avatar))
                        && Time.unscaledTime >= entry.NextSpawnAt && entry.SpawnAttempts < 3) {
                    if (!NativeSendPressure.MayStart(16)) continue;
                    entry.SpawnAttempts++;
                    entry.NextSpawnAt = Time.unscaledTime + 2f;
                    try { SpawnJoiningAvatar(entry.Level, entry.Avatar); }
                    catch (Exception ex) { entry.Detail = "Preparação nativa aguardando nova tentativa"; DiagnosticsTools.RecordError("Entrada", ex); if (log != null) log.LogWarning("Preparação do novo jogador falhou; os demais continuam sendo processados: " + ex); }
                    break;
                }
                // If spawning was sent but neither readiness nor setup followed, the avatar's own
                // spawn position is resent to the joiner, sharing the 3-attempt spawn counter.
                if (entry.Avatar && entry.SpawnSent && !entry.Ready && !entry.NativeSetupAcknowledged && Time.unscaledTime >= entry.NextSpawnAt && entry.SpawnAttempts < 3) {
                    entry.SpawnAttempts++;
                    entry.NextSpawnAt = Time.unscaledTime + 4f;
                    try { Send(entry.Avatar, entry.Peer, "SpawnRPC", RuntimeSupport.Get<Vector3>(entry.Avatar, "spawnPosition"), RuntimeSupport.Get<Quaternion>(entry.Avatar, "spawnRotation"), RuntimeSupport.Get<bool>(entry.Avatar, "spawnDebug")); }
                    catch (Exception ex) { entry.Detail = "Posição inicial não enfileirada; aguardando nova tentativa"; DiagnosticsTools.RecordError("Entrada", ex); if (log != null) log.LogWarning("Reenvio nativo de posição inicial: " + ex.GetType().Name); }
                    break;
                }
                // Initial statistics go in cursor batches until complete. An exception counts a
                // failure and waits retryDelay; after 3 failures the entry waits here until its
                // deadline expires.
                if (!entry.InitialStatisticsSent && entry.Avatar && entry.SpawnSent) {
                    if (entry.StatisticsFailures >= 3 || Time.unscaledTime < entry.NextStatisticsAttempt) continue;
                    try {
                        if (entry.InitialStatistics == null) entry.InitialStatistics = new NativeStatSnapshot.Cursor(StatisticsDictionaries());
                        while (remainingPackets > 0 && remainingBytes > 0L && Time.realtimeSinceStartupAsDouble - deadline < 0.0) {
                            long bytes;
                            if (!SendStatisticsStep(entry.Peer, entry.InitialStatistics, out bytes, remainingBytes)) break;
                            remainingPackets--; remainingBytes -= bytes;
                            if (entry.InitialStatistics.IsComplete) { entry.InitialStatisticsSent = true; entry.InitialStatistics = null; LogMilestone(entry, "estatísticas iniciais enviadas em lotes"); break; }
                        }
                        if (!entry.InitialStatisticsSent) entry.Detail = "Preparando dados iniciais em pequenos lotes";
                    } catch (Exception ex) {
                        entry.StatisticsFailures++;
                        entry.NextStatisticsAttempt = Time.unscaledTime + retryDelay.Value;
                        DiagnosticsTools.RecordError("Estatísticas da entrada", ex);
                        if (log != null) log.LogWarning("Estatísticas da entrada ator=" + actor + " tentativa=" + entry.StatisticsFailures + ": " + ex.Message);
                    }
                    break;
                }
                if (!entry.GenerationReleased) {
                    // GenerateDone is sent directly only when completion was deferred in this
                    // scene and the joiner has statistics, modules, setup and required parts. Up
                    // to 3 attempts run, 2 s apart.
                    if (generationCompletionDeferred && entry.InitialStatisticsSent && entry.ModulesAcknowledged && entry.NativeSetupAcknowledged && entry.Avatar && IncomingPlayerSetup.HasRequiredParts(entry.Avatar)
                        && entry.GenerationAttempts < 3 && !(Time.unscaledTime < entry.NextGenerationAttempt)) {
                        entry.GenerationAttempts++;
                        entry.NextGenerationAttempt = Time.unscaledTime + 2f;
                        try {
                            if (!Send(entry.Level, entry.Peer, "GenerateDone")) continue;
                        } catch (Exception ex) {
                            DiagnosticsTools.RecordError("Conclusão da entrada", ex);
                            entry.Detail = "Não foi possível enviar a conclusão nativa; aguardando nova tentativa";
                            if (log != null) log.LogWarning("Conclusão da entrada ator=" + entry.Peer.ActorNumber + " tentativa=" + entry.GenerationAttempts + ": " + ex.Message);
                            continue;
                        }
                        entry.GenerationReleased = true;
                        entry.Deadline = Time.unscaledTime + joinTimeout.Value;
                        entry.Detail = "Conclusão nativa enviada; aguardando animação local";
                        LogMilestone(entry, "conclusão nativa enviada após preparação");
                        // In the truck, the sent completion counts as readiness, so MarkReady runs
                        // here and the pass ends.
                        if (ScenePhase(entry.Level) == LateJoinPolicy.Phase.Truck) {
                            MarkReady(entry, entry.Avatar, "Configuração local do caminhão concluída; preparando dados");
                            return;
                        }
                        break;
                    }
                } else if (entry.Ready) {
                    if (!entry.Avatar || !IncomingPlayerSetup.HasRequiredParts(entry.Avatar)) {
                        entry.Detail = "Aguardando componentes nativos do novo jogador";
                        continue;
                    }
                    // Post-start evidence releases loading without any recovery send.
                    if (!entry.LoadingReleased && entry.PostStartObserved) {
                        entry.LoadingReleased = true;
                        entry.Detail = "Sinal nativo pós-início observado; preparando dados";
                    }
                    if (!entry.LoadingReleased) {
                        if (VanillaLoadingBridge.HasPendingRestorations) {
                            entry.Detail = "Restaurando sincronização antes de prosseguir";
                            continue;
                        }
                        if (Time.unscaledTime < entry.NextLoadingAttempt) continue;
                        if (entry.LoadingAttempts >= 3) {
                            entry.Detail = "Recuperação do carregamento não concluída após três tentativas";
                            continue;
                        }
                        // Recovery asks the loading bridge to send to every member. It needs room
                        // for one packet per member plus one, and a fresh set of team
                        // acknowledgements.
                        if (!NativeSendPressure.MayStart(PhotonNetwork.CurrentRoom.PlayerCount + 1)) continue;
                        entry.NextLoadingAttempt = Time.unscaledTime + 0.5f;
                        List<PlayerAvatar> avatars;
                        if (!TryCollectCompletedAvatars(out avatars)) {
                            entry.Detail = "Aguardando confirmações reais dos jogadores";
                            continue;
                        }
                        entry.NextLoadingAttempt = Time.unscaledTime + 2f;
                        try {
                            if (!entry.InitialStatisticsSent) { entry.Detail = "Aguardando estatísticas antes de concluir o carregamento"; continue; }
                            entry.LoadingAttempts++;
                            string recoveryState;
                            entry.LoadingReleased = VanillaLoadingBridge.TryRecover(entry.Peer, entry.Level, avatars, out recoveryState);
                            entry.Detail = recoveryState;
                            if (log != null) log.LogInfo("Recuperação nativa de entrada: alvo=" + entry.Peer.ActorNumber
                                + " tentativa=" + entry.LoadingAttempts + " avataresConfirmados=" + avatars.Count
                                + " sequênciaEnfileirada=" + entry.LoadingReleased
                                + " restauraçãoPendente=" + VanillaLoadingBridge.HasPendingRestorations
                                + "; conclusão remota não confirmada.");
                        }
                        catch (Exception ex) {
                            entry.Detail = "Recuperação de carregamento aguardando nova tentativa";
                            DiagnosticsTools.RecordError("Entrada", ex);
                            if (log != null) log.LogWarning("Preparação da recuperação de entrada: " + ex);
                        }
                        // After a queued recovery, data sends wait 1 s. The post-start retry
                        // window opens for 20 s, with the first retry due 5 s later through this
                        // path or 15 s through TryConfirmPostStart.
                        if (!entry.LoadingReleased) break;
                        entry.NextSendAt = Time.unscaledTime + 1f;
                        entry.RecoveryStartedAt = Time.unscaledTime;
                        entry.RecoveryDeadline = Mathf.Min(entry.Deadline, Time.unscaledTime + 20f);
                        entry.NextLoadingAttempt = Time.unscaledTime + 5f;
                        return;
                    }
                    if (VanillaLoadingBridge.HasPendingRestorations) {
                        entry.Detail = "Aguardando restauração de sincronização";
                        continue;
                    }
                    // During a transition drain, no world snapshot is sent. The joiner is asked to
                    // start its own outro, and the entry ends once its avatar reports outroDone.
                    if (drainingFinal) {
                        if (RuntimeSupport.Get<bool>(entry.Avatar, "outroDone")) {
                            DisposeSnapshot(entry);
                            entry.Stage = LateJoinPolicy.Stage.Sent;
                            entry.Detail = "Fim de fase confirmado pelo próprio convidado";
                            Remember(entry);
                            pending.Remove(actor);
                            LogMilestone(entry, entry.Detail);
                        } else if (!entry.OutroRequested) {
                            // OutroStartRPC is tried at most 3 times, 2 s apart, and only to a
                            // view that still belongs to the joiner in this scene.
                            if (entry.OutroAttempts >= 3 || Time.unscaledTime < entry.NextOutroAt) continue;
                            PhotonView outroView = entry.Avatar.GetComponent<PhotonView>();
                            if (!outroView || outroView.ViewID <= 0 || PhotonNetwork.GetPhotonView(outroView.ViewID) != outroView
                                    || outroView.Owner != entry.Peer || entry.Avatar.gameObject.scene != entry.Level.gameObject.scene) continue;
                            entry.OutroAttempts++;
                            entry.NextOutroAt = Time.unscaledTime + 2f;
                            try {
                                if (!Send(entry.Avatar, entry.Peer, "OutroStartRPC")) continue;
                                entry.OutroRequested = true;
                                LogMilestone(entry, "solicitação nativa de fim de fase enviada após carregamento");
                            } catch (Exception ex) {
                                DiagnosticsTools.RecordError("Conclusão da entrada", ex);
                                if (log != null) log.LogWarning("Solicitação nativa de fim de fase ator=" + actor + ": " + ex.Message);
                            }
                            break;
                        } else entry.Detail = "Aguardando confirmação nativa de fim de fase";
                    } else if (extractionTransaction) {
                        entry.Detail = "Carregamento liberado; dados do mundo aguardam a extração";
                    } else if (entry.Snapshot != null || LateJoinPolicy.MayRetry(entry.Attempts, resendLimit.Value, Time.unscaledTime, entry.NextSendAt, true, true)) {
                        entry.Stage = LateJoinPolicy.Stage.Sending;
                        try {
                            if (entry.Snapshot == null) {
                                entry.Attempts++;
                                entry.Snapshot = SnapshotSteps(entry).GetEnumerator();
                            }
                            bool complete = false;
                            while (remainingPackets >= 3 && remainingBytes > 0L && Time.realtimeSinceStartupAsDouble - deadline < 0.0) {
                                snapshotStepBytes = 0L;
                                snapshotStepByteBudget = remainingBytes;
                                if (!entry.Snapshot.MoveNext()) { complete = true; break; }
                                remainingPackets -= Math.Max(1, entry.Snapshot.Current);
                                remainingBytes -= snapshotStepBytes;
                            }
                            if (complete) {
                                DisposeSnapshot(entry);
                                entry.Stage = LateJoinPolicy.Stage.Sent;
                                entry.Detail = "Dados enviados: " + entry.SnapshotDetail;
                                lastSyncStatus = "Dados nativos enviados ao convidado; confirme movimento e interação no jogo.";
                                Remember(entry);
                                pending.Remove(actor);
                            } else entry.Detail = "Enviando dados em pequenos lotes";
                        }
                        catch (Exception ex) {
                            DisposeSnapshot(entry);
                            entry.Detail = "Falha ao enviar dados; tentativa " + entry.Attempts + "/" + (resendLimit.Value + 1);
                            DiagnosticsTools.RecordError("Entrada", ex);
                            lastSyncStatus = entry.Detail + ". Consulte o registro.";
                            if (log != null) log.LogError("Snapshot de entrada direta: " + ex);
                            entry.NextSendAt = Time.unscaledTime + retryDelay.Value;
                            // A failure disposes the snapshot. The next attempt restarts from the
                            // beginning after retryDelay, and the entry moves to recent once
                            // Attempts exceeds resendLimit.
                            if (entry.Attempts > resendLimit.Value) { Remember(entry); pending.Remove(actor); }
                        }
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Keeps recent at no more than 20 entries by removing whichever key the dictionary
        /// enumerates first.
        /// </summary>
        private static void Remember(PendingJoin entry) {
            recent[entry.Peer.ActorNumber] = entry;
            while (recent.Count > 20) recent.Remove(recent.Keys.First());
        }

        /// <summary>
        /// Panel action that moves every ready, still-valid recent entry of this scene back to
        /// pending with fresh counters, a new deadline and an immediate send time. DeathsSent and
        /// RoundInitialized are kept, so those sends are not repeated.
        /// </summary>
        private static void RetryRecent() {
            RuntimeSupport.RequireHost();
            int queued = 0;
            if (transitionRequested) { RuntimeSupport.Status = "Aguarde a troca de fase para reenviar os dados do mundo."; return; }
            foreach (PendingJoin entry in recent.Values.ToArray()) {
                if (!entry.Ready || !CanSynchronize(entry.Peer) || entry.Epoch != sceneEpoch) continue;
                DisposeSnapshot(entry);
                entry.Attempts = 0;
                entry.NextSendAt = Time.unscaledTime;
                entry.Deadline = Time.unscaledTime + joinTimeout.Value;
                entry.LoadingAttempts = 0;
                entry.NextLoadingAttempt = Time.unscaledTime;
                pending[entry.Peer.ActorNumber] = entry;
                recent.Remove(entry.Peer.ActorNumber);
                queued++;
            }
            RuntimeSupport.Status = queued + " convidado(s) com carregamento confirmado aguardando reenvio. Conexões e mortes já enviadas não serão repetidas.";
        }

        private static void LogDiagnostics() {
            UpdateDiagnostics();
            if (log == null) return;
            log.LogInfo("Diagnóstico de entrada: " + Status + " | " + Diagnostics + " | cena anunciada=" + (announcedLevel ?? "ausente") + " | cena Photon="
                + (PhotonNetwork.CurrentRoom?.CustomProperties["curScn"] ?? "ausente"));
            foreach (PendingJoin entry in pending.Values.Concat(recent.Values))
                log.LogInfo("Entrada ator=" + entry.Peer.ActorNumber + " epoch=" + entry.Epoch + " etapa=" + entry.Stage + " spawn=" + entry.SpawnSent + " " + LoadingProgress(entry) + " recuperaçãoEnfileirada=" + entry.LoadingReleased + " tentativasCarga=" + entry.LoadingAttempts + " tentativasDados=" + entry.Attempts + " detalhe=" + entry.Detail);
            RuntimeSupport.Status = "Diagnóstico de entrada registrado no log do mod.";
        }

        /// <summary>
        /// Throws when stats are missing or empty. The callers treat that as a failed attempt and
        /// retry later.
        /// </summary>
        private static IDictionary<string, Dictionary<string, int>> StatisticsDictionaries() {
            if (!StatsManager.instance) throw new InvalidOperationException("Estatísticas nativas ainda indisponíveis.");
            IDictionary<string, Dictionary<string, int>> dictionaries = RuntimeSupport.Get<IDictionary<string, Dictionary<string, int>>>(StatsManager.instance, "dictionaryOfDictionaries");
            if (dictionaries == null || dictionaries.Count == 0) throw new InvalidOperationException("Estatísticas nativas ainda vazias.");
            return dictionaries;
        }


        /// <summary>
        /// Sends the next statistics batch through PunManager's ReceiveSyncData to the peer alone.
        /// A batch that cannot be sent throws, so the caller's failure handling runs.
        /// </summary>
        private static bool SendStatisticsStep(Player peer, NativeStatSnapshot.Cursor cursor, out long estimatedBytes, long byteBudget = 12L * 1024L) {
            if (!CanSynchronize(peer) || !PunManager.instance) throw new InvalidOperationException("O contexto da entrada mudou durante as estatísticas.");
            return cursor.TrySendNext(StatisticsDictionaries(), (payload, final) => { if (!Send(PunManager.instance, peer, "ReceiveSyncData", payload, final)) throw new InvalidOperationException("Estatísticas sem destinatário ou view nativa."); }, out estimatedBytes, byteBudget);
        }

        /// <summary>
        /// Sends an RPC to one peer inside a NativeRpcEnqueue scope. It returns false when the
        /// component, its view or the peer context is missing, and throws when PUN did not put the
        /// call in the local queue. A true result means queued locally, not received.
        /// </summary>
        private static bool Send(Component component, Player peer, string rpc, params object[] args) {
            if (!component || !CanSynchronize(peer)) return false;
            PhotonView view = component.GetComponent<PhotonView>();
            if (!view || view.ViewID == 0) return false;
            using (NativeRpcEnqueue.Scope scope = NativeRpcEnqueue.Begin(view, peer, rpc, args)) {
                view.RPC(rpc, peer, args);
                if (!scope.Enqueued)
                    throw new InvalidOperationException("RPC nativo não confirmado na fila local: " + rpc + ". Nenhuma confirmação remota foi inferida.");
            }
            return true;
        }

        /// <summary>
        /// Lazy snapshot: each yield returns an estimated packet count for the work just done, so
        /// ProcessPending can stop between steps. Statistics come first; minimal mode stops there.
        /// Then come round start, valuables, item values, batteries, other players' health and
        /// deaths, extraction goals and the active extraction.
        /// </summary>
        private static IEnumerable<int> SnapshotSteps(PendingJoin entry) {
            Player peer = entry.Peer;
            if (!CanSynchronize(peer) || !PunManager.instance || !StatsManager.instance)
                throw new InvalidOperationException("Estatísticas nativas ainda indisponíveis para este convidado.");
            var statistics = new NativeStatSnapshot.Cursor(StatisticsDictionaries());
            while (!statistics.IsComplete) {
                long sentBytes;
                SendStatisticsStep(peer, statistics, out sentBytes, snapshotStepByteBudget);
                snapshotStepBytes = sentBytes;
                yield return 1;
            }
            if (minimal.Value) { entry.SnapshotDetail = "estatísticas essenciais; modo mínimo"; yield break; }
            int values = 0, batteries = 0, players = 0, items = 0, approximate = 0;
            RoundDirector round = RoundDirector.instance;
            // StartRoundRPC is sent at most once per entry across snapshot retries.
            if (round && !entry.RoundInitialized) {
                entry.RoundInitialized = Send(round, peer, "StartRoundRPC", RuntimeSupport.Get<int>(round, "haulGoal"));
                yield return 1;
            }
            ValuableObject[] valuables = SceneObjectIndex.Population<ValuableObject>();
            yield return 1;
            foreach (ValuableObject valuable in valuables) {
                if (!valuable) { yield return 1; continue; }
                if (!RuntimeSupport.Get<bool>(valuable, "dollarValueSet")) { yield return 1; continue; }
                float original = RuntimeSupport.Get<float>(valuable, "dollarValueOriginal");
                float current = RuntimeSupport.Get<float>(valuable, "dollarValueCurrent");
                if (float.IsNaN(original) || float.IsInfinity(original) || float.IsNaN(current) || float.IsInfinity(current)) { yield return 1; continue; }
                PhysGrabObjectImpactDetector detector = RuntimeSupport.Get<PhysGrabObjectImpactDetector>(valuable, "impactDetector");
                // When the value change can be replayed exactly, the joiner gets the original
                // value and then a HealRPC with the negative difference. Example: original 1000,
                // current 800 sends 1000 then -200. Otherwise the current value is sent and
                // counted as approximate.
                bool exact = detector && LateJoinPolicy.ExactValueDelta(original, current);
                if (!Send(valuable, peer, "DollarValueSetRPC", exact ? original : current)) { yield return 1; continue; }
                if (exact && current < original) Send(detector, peer, "HealRPC", current - original, valuable.transform.position);
                if (!exact && current != original) approximate++;
                if (round && round.dollarHaulList.Contains(valuable.gameObject)) Send(valuable, peer, "AddToDollarHaulListRPC");
                values++;
                yield return 3;
            }
            ItemAttributes[] attributes = SceneObjectIndex.Population<ItemAttributes>();
            yield return 1;
            foreach (ItemAttributes item in attributes) {
                if (!item) { yield return 1; continue; }
                if (Send(item, peer, "GetValueRPC", RuntimeSupport.Get<int>(item, "value"))) items++;
                yield return 1;
            }
            ItemBattery[] itemBatteries = SceneObjectIndex.Population<ItemBattery>();
            yield return 1;
            foreach (ItemBattery battery in itemBatteries) {
                if (!battery) { yield return 1; continue; }
                // The battery level is sent first; the on/off state follows only if that send was
                // queued.
                if (Send(battery, peer, "BatteryFullPercentChangeRPC", RuntimeSupport.Get<int>(battery, "batteryLifeInt"), false, battery.batteryLife, false)) {
                    Send(battery, peer, "BatteryToggleRPC", battery.batteryActive);
                    batteries++;
                }
                yield return 2;
            }
            if (GameDirector.instance) foreach (PlayerAvatar existing in GameDirector.instance.PlayerList.ToArray()) {
                if (!existing) { yield return 1; continue; }
                PhotonView view = existing.GetComponent<PhotonView>();
                if (!view || view.Owner == peer) { yield return 1; continue; }
                PlayerHealth health = RuntimeSupport.Get<PlayerHealth>(existing, "playerHealth");
                if (health) Send(health, peer, "UpdateHealthRPC", RuntimeSupport.Get<int>(health, "health"), RuntimeSupport.Get<int>(health, "maxHealth"), false, false);
                // Only players already dead when the entry was created get PlayerDeathRPC.
                // DeathsSent lasts across retries, so each death is sent at most once.
                if (entry.DeathsAtEntry.Contains(view.ViewID) && !entry.DeathsSent.Contains(view.ViewID) && RuntimeSupport.Get<bool>(existing, "deadSet") && Send(existing, peer, "PlayerDeathRPC", -1)) entry.DeathsSent.Add(view.ViewID);
                players++;
                yield return 2;
            }
            foreach (int step in SendExtractionGoalSteps(peer, round)) yield return step;
            SendActiveExtraction(entry, round);
            yield return 1;
            string detail = "valores=" + values + ", itens=" + items + ", baterias=" + batteries + ", jogadores=" + players;
            if (approximate > 0) detail += "; " + approximate + " valor(es) com máximo original não reconstruído";
            if (log != null) log.LogInfo("Entrada direta: " + detail + " enviado somente ao jogador " + peer.ActorNumber + ". Cache de extrações requer validação multijogador; mapa explorado não é reenviado.");
            entry.SnapshotDetail = detail;
        }

        /// <summary>
        /// Sends every other fetched point's goal first, then re-reads the round state. It ends
        /// with the global goal and surplus on the point that matches it, preferring the current
        /// one, so the joiner's last goal message is the current extraction's.
        /// </summary>
        private static IEnumerable<int> SendExtractionGoalSteps(Player peer, RoundDirector round) {
            if (!round) yield break;
            List<ExtractionPoint> goalPoints = CurrentExtractionPoints().Where(point => RuntimeSupport.Get<bool>(point, "haulGoalFetched")).ToList();
            int globalGoal = RuntimeSupport.Get<int>(round, "extractionHaulGoal");
            ExtractionPoint current = RuntimeSupport.Get<ExtractionPoint>(round, "extractionPointCurrent");
            ExtractionPoint last = current && goalPoints.Contains(current) && current.haulGoal == globalGoal
                ? current : goalPoints.LastOrDefault(point => point.haulGoal == globalGoal);
            if (!last) yield break;
            foreach (ExtractionPoint point in goalPoints) if (point && point != last) { Send(point, peer, "HaulGoalSetRPC", point.haulGoal); yield return 1; }
            if (!round) yield break;
            globalGoal = RuntimeSupport.Get<int>(round, "extractionHaulGoal");
            current = RuntimeSupport.Get<ExtractionPoint>(round, "extractionPointCurrent");
            List<ExtractionPoint> refreshedPoints = CurrentExtractionPoints().Where(point => RuntimeSupport.Get<bool>(point, "haulGoalFetched")).ToList();
            last = current && capturedLevel && current.gameObject.scene == capturedLevel.gameObject.scene
                && RuntimeSupport.Get<bool>(current, "haulGoalFetched") && current.haulGoal == globalGoal
                ? current : refreshedPoints.LastOrDefault(point => point && point.haulGoal == globalGoal);
            if (!last) yield break;
            Send(last, peer, "HaulGoalSetRPC", globalGoal);
            Send(last, peer, "ExtractionPointSurplusRPC", RuntimeSupport.Get<int>(round, "extractionPointSurplus"));
            yield return 2;
        }

        private static bool HasCompletedExtraction() {
            return RoundDirector.instance && RuntimeSupport.Get<int>(RoundDirector.instance, "extractionPointsCompleted") > 0;
        }

        /// <summary>
        /// An extraction counts as running if the pending or current state of any point is a
        /// transaction state. Complete also counts while its start flag or timer shows the closing
        /// sequence is still playing.
        /// </summary>
        private static bool ExtractionTransactionActive(ExtractionPoint[] points) {
            foreach (ExtractionPoint point in points) {
                ExtractionPoint.State pending = RuntimeSupport.Get<ExtractionPoint.State>(point, "stateSetTo");
                ExtractionPoint.State current = RuntimeSupport.Get<ExtractionPoint.State>(point, "currentState");
                if (IsExtractionTransaction(pending) || IsExtractionTransaction(current)) return true;
                // Complete é estável, exceto quando o host já iniciou fumo/visual da extração.
                // stateStart e stateTimer são campos da própria operação, nunca resumo histórico da rodada.
                if ((pending == ExtractionPoint.State.Complete || current == ExtractionPoint.State.Complete)
                    && (RuntimeSupport.Get<bool>(point, "stateStart") || RuntimeSupport.Get<float>(point, "stateTimer") > 0f)) return true;
            }
            return false;
        }

        /// <summary>
        /// States the host sends without buffering, which keep admission closed while any point is
        /// in one.
        /// </summary>
        private static bool IsExtractionTransaction(ExtractionPoint.State state) {
            return state == ExtractionPoint.State.Success || state == ExtractionPoint.State.Warning
                || state == ExtractionPoint.State.Cancel || state == ExtractionPoint.State.Extracting
                || state == ExtractionPoint.State.Surplus || state == ExtractionPoint.State.TaxReturn;
        }

        /// <summary>
        /// With no current point, the joiner gets the unlock RPC. Otherwise a point is activated
        /// only when it is the one active at entry and still Active. Either way it is sent at most
        /// once per entry.
        /// </summary>
        private static void SendActiveExtraction(PendingJoin entry, RoundDirector round) {
            if (!round || entry.ActiveStateSent) return;
            ExtractionPoint current = RuntimeSupport.Get<ExtractionPoint>(round, "extractionPointCurrent");
            if (!current) { entry.ActiveStateSent = Send(round, entry.Peer, "ExtractionPointsUnlockRPC"); return; }
            PhotonView currentView = current.GetComponent<PhotonView>();
            if (!currentView || currentView.ViewID != entry.ActivePointAtEntry || RuntimeSupport.Get<ExtractionPoint.State>(current, "currentState") != ExtractionPoint.State.Active) return;
            entry.ActiveStateSent = Send(round, entry.Peer, "ExtractionPointActivateRPC", currentView.ViewID);
        }

        /// <summary>
        /// Harmony prefix: returning false skips the native activation. With the feature on, a host
        /// accepts a request only for an unlocked point in Idle state.
        /// </summary>
        private static bool ValidExtractionRequest(int photonViewID) {
            if (!IsMultiplayerHost || experimental == null || !experimental.Value) return true;
            PhotonView view = PhotonView.Find(photonViewID);
            ExtractionPoint point = view ? view.GetComponent<ExtractionPoint>() : null;
            return point && !point.isLocked && RuntimeSupport.Get<ExtractionPoint.State>(point, "currentState") == ExtractionPoint.State.Idle;
        }

        /// <summary>
        /// Closes a room this module opened, removes buffered generation history, clears all state
        /// and shuts down the helpers before unpatching. The order matters because the buffer
        /// removals still need host status.
        /// </summary>
        public static void Shutdown() {
            if (activeOpened && RuntimeSupport.IsHost && !SemiFunc.RunIsLobbyMenu()) SetAdmission(false);
            ClearGenerationHistory();
            ClearPrefabPreparation();
            hostLoopActive = false;
            activeOpened = false;
            capturedModules.Clear();
            cachedExtractionStates.Clear();
            capturedExtractionPoints.Clear();
            observedLoadingAcks.Clear();
            ClearPending("módulo desligado");
            recent.Clear();
            capturedLevel = null;
            lastPhase = null;
            generationNetwork = null;
            generationEventCaptured = false;
            sessionRoom = null;
            announcedRoom = null;
            announcedLevel = null;
            BeforeIncomingSpawn = null;
            transitionRequested = false;
            steamAdmission.Reset();
            NativeSceneHistory.Shutdown();
            NativeDestructionReplay.Shutdown();
            NativeRpcEnqueue.Shutdown();
            VanillaLoadingBridge.Shutdown();
            NativeSendPressure.Reset();
            if (harmony != null) harmony.UnpatchSelf();
            harmony = null;
            patchesAvailable = false;
        }

        /// <summary>
        /// Per-joiner progress record. It is tied to the room, level and scene epoch it was created
        /// in, and it moves between pending and recent without being copied.
        /// </summary>
        private sealed class PendingJoin {
            public Player Peer;
            public LevelGenerator Level;
            public Room Room;
            public int Epoch;
            public int Attempts;
            public int SpawnAttempts;
            public int LoadingAttempts;
            public int GenerationAttempts;
            public int ProgressResumptions;
            public int OutroAttempts;
            /// <summary>
            /// Photon server time when the entry was created. Acknowledgements sent before it are
            /// ignored.
            /// </summary>
            public int EnteredServerTimestamp;
            public PlayerAvatar Avatar;
            public float Deadline;
            public float ReadyAt;
            public float NextSpawnAt;
            public float NextSendAt;
            public float NextLoadingAttempt;
            public float NextGenerationAttempt;
            public float NextOutroAt;
            public bool Ready;
            public bool SpawnSent;
            public bool LoadingReleased;
            public bool OutroRequested;
            public bool PostStartObserved;
            public float RecoveryDeadline;
            public bool RoundInitialized;
            public bool ActiveStateSent;
            public bool InitialStatisticsSent;
            public bool NativeSetupAcknowledged;
            public bool ModulesAcknowledged;
            public bool GenerationReleased;
            public bool NativeAvatarAcknowledged;
            public bool BootstrapValuesCaptured;
            public NetworkManager BootstrapNetwork;
            /// <summary>
            /// Number of directed start messages queued, from 0 to 3, in the order
            /// SendBootstrapStep sends them.
            /// </summary>
            public int BootstrapStep;
            public int BootstrapFailures;
            public int BootstrapGameEvent;
            public int BootstrapModuleTarget;
            public float NextBootstrapAt;
            public float NextProgressLog;
            public bool RosterRecoveryUsed;
            public NativeStatSnapshot.Cursor InitialStatistics;
            public int StatisticsFailures;
            public float NextStatisticsAttempt;
            /// <summary>
            /// View IDs of players dead at entry, and those whose death was already sent to this
            /// joiner.
            /// </summary>
            public readonly HashSet<int> DeathsSent = new HashSet<int>();
            public readonly HashSet<int> DeathsAtEntry = new HashSet<int>();
            public float EnteredAt;
            public string Detail = "Aguardando avatar";
            /// <summary>
            /// Snapshot iterator in progress, or null. It is disposed on failure, timeout,
            /// transition or removal.
            /// </summary>
            public IEnumerator<int> Snapshot;
            public string SnapshotDetail;
            public int ActivePointAtEntry;
            /// <summary>
            /// -1 until a loading recovery is queued. PostStartRetryDue requires a value of zero or
            /// more.
            /// </summary>
            public float RecoveryStartedAt = -1f;
            public LateJoinPolicy.Stage Stage;
        }
    }
}
