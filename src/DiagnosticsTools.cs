/*
 * Keeps a short, local diagnostics history for a BepInEx plugin and writes it to disk as JSON
 * captures. Tick runs every frame: it adds up frame times and, every half second, stores a sample
 * of Photon client and game state in a 120-slot ring, then passes that sample to SustainedWindow,
 * which flags sustained slowness, a growing network queue or long loading. Photon state changes,
 * Unity error logs, RecordError and RecordFailure add entries to a 64-slot event ring and ask for
 * a capture. Tick turns the first pending request into JSON and writes it on a background task, at
 * most once every 30 seconds, into one of three rotating files. Initialize must run before
 * anything is recorded, and Shutdown detaches the handlers and wipes the in-memory history.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using BepInEx.Configuration;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace RepoGeral
{
    internal static class DiagnosticsTools
    {
        /// <summary>
        /// The sample ring holds 120 samples, one every half second, so it covers about the last 60
        /// seconds of collection.
        /// </summary>
        private const int SampleLimit = 120;
        /// <summary>
        /// When the event ring is full, the oldest event is overwritten; this bound does not depend
        /// on time.
        /// </summary>
        private const int EventLimit = 64;
        /// <summary>
        /// Caps the number of distinct module entries, which bounds memory and the size of each
        /// capture.
        /// </summary>
        private const int ModuleLimit = 32;
        /// <summary>
        /// Circular buffer: sampleHead is the next slot to write and sampleCount is how many slots
        /// are valid. Ordered turns it back into oldest-first order.
        /// </summary>
        private static readonly Sample[] samples = new Sample[SampleLimit];
        private static readonly EventRecord[] events = new EventRecord[EventLimit];
        /// <summary>
        /// Keyed by the name that ModuleName returns, so only listed names or the shared fallback
        /// name become keys.
        /// </summary>
        private static readonly Dictionary<string, ModuleCost> modules = new Dictionary<string, ModuleCost>();
        /// <summary>
        /// Every timestamp and deadline in this class is measured in seconds on this stopwatch, not
        /// on Unity time. Initialize restarts it and Shutdown stops it.
        /// </summary>
        private static readonly Stopwatch clock = new Stopwatch();
        private static readonly SustainedWindow sustained = new SustainedWindow();
        /// <summary>
        /// These hold the room and level seen at the previous sample. A change resets the sustained
        /// streaks so that one streak never spans two rooms or levels.
        /// </summary>
        private static object observedRoom;
        private static LevelGenerator observedLevel;
        /// <summary>
        /// Optional hook set by other code. When it returns true, the sample counts as in a menu,
        /// and SustainedWindow then ignores it.
        /// </summary>
        public static Func<bool> InteractionOpen;
        private static string status = "Coleta desligada.";
        private static ConfigEntry<bool> enabled;
        private static ConfigEntry<bool> automatic;
        private static LoadBalancingClient subscribed;
        private static int sampleHead;
        private static int sampleCount;
        private static int eventHead;
        private static int eventCount;
        private static int frameCount;
        /// <summary>
        /// Increases with every automatic export. Taken modulo 3, it chooses which of the three
        /// rotating failure files gets overwritten next.
        /// </summary>
        private static int automaticSlot;
        /// <summary>
        /// Counts missing-RPC log errors since the last sample. It stops at int.MaxValue and is
        /// reset after each sample is taken.
        /// </summary>
        private static int missingRpcErrors;
        /// <summary>
        /// Frame time accumulators for the current half-second window. They are reset after each
        /// sample, so a sample describes only the frames since the previous one.
        /// </summary>
        private static float frameSum;
        private static float frameMaximum;
        /// <summary>
        /// The three deadlines are absolute clock seconds. A value of zero means "due now" once the
        /// clock has been restarted.
        /// </summary>
        private static double nextSample;
        private static double nextAutomatic;
        private static double nextUnityError;
        private static string directory;
        /// <summary>
        /// pendingFailure holds only the reason for a requested capture. pendingCapture holds JSON
        /// already built from that request and waiting to be written; only one of the two is filled
        /// at a time.
        /// </summary>
        private static string pendingFailure;
        private static string pendingCapture;
        /// <summary>
        /// At most one background write exists at a time. Tick polls it for completion and
        /// writingPath names its file for the status text.
        /// </summary>
        private static Task writeTask;
        private static string writingPath;
        private static bool initialized;
        /// <summary>
        /// Checks initialized first because the config entry is null until Initialize has bound it.
        /// </summary>
        public static bool Enabled { get { return initialized && enabled.Value; } }
        public static string Status { get { return status; } }

        /// <summary>
        /// Binds the two config switches, fixes the output folder next to the config file, starts
        /// the clock and hooks Unity's log callback. A second call does nothing, so repeated plugin
        /// setup cannot attach the handler twice.
        /// </summary>
        public static void Initialize(ConfigFile config, BepInEx.Logging.ManualLogSource logger)
        {
            if (initialized) return;
            enabled = config.Bind("Diagnóstico", "ColetaLocal", false, "Até 120 amostras recentes (cerca de 60 segundos de coleta contínua): quadros, filas e tráfego agregado, sem nomes ou IDs.");
            automatic = config.Bind("Diagnóstico", "SalvarAoFalhar", true, "Com a coleta ligada, conserva até três capturas locais ao detectar falha. Nenhum arquivo é enviado.");
            // The folder is derived from the config file's directory, so captures land in a
            // RepoGeral/diagnosticos subfolder beside the plugin config.
            directory = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(config.ConfigFilePath), "RepoGeral", "diagnosticos");
            clock.Restart();
            // Deadlines measured on the previous run of the clock would lie in its future.
            nextSample = nextAutomatic = nextUnityError = 0;
            initialized = true;
            // Hooked only once, after initialized is set. Shutdown removes the handler again.
            UnityEngine.Application.logMessageReceived += UnityError;
        }

        /// <summary>
        /// Photon can replace its networking client, so this runs on every Tick. It compares
        /// references and moves the StateChanged handler to the current client, or drops it when
        /// the client is null.
        /// </summary>
        private static void Subscribe()
        {
            LoadBalancingClient current = PhotonNetwork.NetworkingClient;
            if (ReferenceEquals(current, subscribed)) return;
            if (subscribed != null) subscribed.StateChanged -= StateChanged;
            subscribed = current;
            if (subscribed != null) subscribed.StateChanged += StateChanged;
        }

        /// <summary>
        /// Logs every connection state transition as an event. When the new state is Disconnected,
        /// it also logs the disconnect cause and asks for a capture, except for the two causes
        /// listed below.
        /// </summary>
        private static void StateChanged(ClientState from, ClientState to)
        {
            if (!Enabled) return;
            AddEvent("conexão", from + " → " + to);
            if (to == ClientState.Disconnected && subscribed != null)
            {
                DisconnectCause cause = subscribed.DisconnectedCause;
                AddEvent("desconexão", cause.ToString());
                switch (cause)
                {
                    // These two causes log their events but skip the capture request. Every other
                    // cause requests a capture whose reason carries the cause name.
                    case DisconnectCause.None:
                    case DisconnectCause.DisconnectByClientLogic:
                        break;
                    default:
                        RequestCapture("desconexão-" + cause);
                        break;
                }
            }
        }

        /// <summary>
        /// Reacts only to Error, Exception and Assert logs. The message text itself is never
        /// stored; only a fixed label or the log type goes into the event.
        /// </summary>
        private static void UnityError(string message, string ignoredStack, LogType type)
        {
            if (!Enabled || (type != LogType.Error && type != LogType.Exception && type != LogType.Assert)) return;
            bool missingRpc = type == LogType.Error && IsMissingRpcMessage(message);
            // Counted before the throttle check, so missing-RPC errors inside the one-second
            // window still appear in the next sample's counter.
            if (missingRpc && missingRpcErrors < int.MaxValue) missingRpcErrors++;
            // Throttle: at most one event and capture request per second. For example, errors at
            // 5.2 s and 5.7 s produce one event, and the next can come at 6.2 s or later.
            if (clock.Elapsed.TotalSeconds < nextUnityError) return;
            nextUnityError = clock.Elapsed.TotalSeconds + 1.0;
            AddEvent("Unity", missingRpc ? "RPC não encontrado" : type.ToString());
            RequestCapture("erro-Unity");
        }

        /// <summary>
        /// Writes into the event ring at eventHead and then advances it. Once 64 events exist,
        /// eventCount stays at 64 and each new event overwrites the oldest.
        /// </summary>
        private static void AddEvent(string category, string detail)
        {
            events[eventHead] = new EventRecord { seconds = clock.Elapsed.TotalSeconds, category = category, detail = detail };
            eventHead = (eventHead + 1) % EventLimit;
            eventCount = Math.Min(eventCount + 1, EventLimit);
        }

        /// <summary>
        /// Whitelist of module names. Any name not listed collapses into one shared fallback name,
        /// so free-form text never reaches a capture and the module dictionary keys stay bounded.
        /// </summary>
        private static string ModuleName(string name)
        {
            switch (name)
            {
                case "Carregamento":
                case "Menu do alvo":
                case "Continuidade":
                case "Distribuição":
                case "Interface":
                case "Melhorias":
                case "Aparência":
                case "Jogadores":
                case "Movimento":
                case "Carrinhos":
                case "Índice da cena":
                case "Lista do lobby":
                case "Posicionamento":
                case "Entrada":
                case "Pessoal":
                case "Geração":
                case "Seleção":
                case "Compras":
                case "Sala":
                case "Equipe":
                case "Câmera":
                case "Visual":
                case "Objeto":
                case "Sessão":
                case "Trilha":
                case "Mundo":
                case "Alvos":
                case "Voo":
                case "Inventário":
                case "Marcadores":
                case "Salvamentos":
                case "Diagnóstico":
                case "Inventários":
                case "Lista de servidores":
                case "Histórico de edições":
                case "Movimento dos convidados":
                    return name;
                default:
                    return "Módulo";
            }
        }

        /// <summary>
        /// Adds one timed call to a module's running totals. NaN, infinite and negative durations
        /// are discarded so they cannot corrupt the sum or the maximum.
        /// </summary>
        public static void RecordModule(string name, double elapsedMilliseconds)
        {
            if (!Enabled || double.IsNaN(elapsedMilliseconds) || double.IsInfinity(elapsedMilliseconds) || elapsedMilliseconds < 0) return;
            name = ModuleName(name);
            ModuleCost cost;
            if (!modules.TryGetValue(name, out cost))
            {
                // After 32 distinct entries exist, calls for a new name are dropped silently,
                // while existing entries keep accumulating.
                if (modules.Count >= ModuleLimit) return;
                modules[name] = cost = new ModuleCost { module = name };
            }
            cost.calls++;
            cost.totalMs += elapsedMilliseconds;
            cost.maximumMs = Math.Max(cost.maximumMs, elapsedMilliseconds);
        }

        /// <summary>
        /// Records only the exception's type name, never its message or stack, and then asks for a
        /// capture.
        /// </summary>
        public static void RecordError(string module, Exception error)
        {
            if (!Enabled) return;
            AddEvent(ModuleName(module), error == null ? "Falha" : error.GetType().Name);
            RequestCapture("erro-de-módulo");
        }

        /// <summary>
        /// Only three known category strings pass through unchanged. Any other value, including
        /// null, is recorded and captured under the generic "falha" label.
        /// </summary>
        public static void RecordFailure(string category)
        {
            if (!Enabled) return;
            string safe = category == "entrada-expirada" || category == "restauração-pendente" || category == "limpeza-extração" ? category : "falha";
            AddEvent("partida", safe);
            RequestCapture(safe);
        }

        /// <summary>
        /// Keeps the first request only. While a reason or a prepared capture is pending, later
        /// requests are ignored, so a burst of failures yields one capture of the first cause.
        /// </summary>
        private static void RequestCapture(string reason)
        {
            if (pendingFailure == null && pendingCapture == null) pendingFailure = reason;
        }

        /// <summary>
        /// Per-frame driver. It handles the finished write, keeps the Photon subscription current,
        /// gathers frame timing, takes a sample every half second, turns pending requests into JSON
        /// and starts writes at most every 30 seconds.
        /// </summary>
        public static void Tick()
        {
            if (!initialized) return;
            if (writeTask != null && writeTask.IsCompleted)
            {
                status = writeTask.IsFaulted ? "Não foi possível salvar a captura local." : "Captura salva: " + writingPath;
                // Reading Exception marks a faulted task's exception as observed, so the task
                // scheduler does not report it as unobserved later.
                _ = writeTask.Exception;
                writeTask = null;
            }
            Subscribe();
            // While collection is off, the accumulators, pending requests and streaks are cleared
            // each frame, so turning collection back on starts from a clean window.
            if (!enabled.Value)
            {
                frameCount = missingRpcErrors = 0;
                frameSum = frameMaximum = 0f;
                pendingCapture = null;
                pendingFailure = null;
                sustained.ResetStreaks();
                return;
            }
            if (!automatic.Value) sustained.ResetStreaks();
            // Converts seconds to milliseconds: a frame of 0.02 s adds 20 to frameSum. Invalid
            // values are skipped without counting as a frame.
            float frame = UnityEngine.Time.unscaledDeltaTime * 1000f;
            if (!float.IsNaN(frame) && !float.IsInfinity(frame) && frame >= 0f)
            {
                frameCount++;
                frameSum += frame;
                frameMaximum = Mathf.Max(frameMaximum, frame);
            }
            double now = clock.Elapsed.TotalSeconds;
            if (now >= nextSample)
            {
                // The next deadline is set from now rather than from the old deadline, so a long
                // stall produces one sample instead of a burst of catch-up samples.
                nextSample = now + .5;
                LoadBalancingPeer peer = subscribed == null ? null : subscribed.LoadBalancingPeer;
                LevelGenerator level = LevelGenerator.Instance;
                object room = PhotonNetwork.InRoom ? PhotonNetwork.CurrentRoom : null;
                if (!ReferenceEquals(room, observedRoom) || level != observedLevel)
                {
                    sustained.ResetStreaks();
                    observedRoom = room;
                    observedLevel = level;
                }
                // Counts as in game only when the managers exist, the level is not a menu level
                // and no menu page is open. Otherwise, or when the interaction hook reports open,
                // the sample is marked inMenu.
                bool inGame = GameManager.instance && RunManager.instance && !SemiFunc.MenuLevel()
                    && (!MenuManager.instance || !RuntimeSupport.Get<MenuPage>(MenuManager.instance, "currentMenuPage"));
                bool inMenu = !inGame || (InteractionOpen != null && InteractionOpen());
                NativeLoadingObservation.Snapshot nativeLoading = NativeLoadingObservation.Read();
                // Without a Photon peer, ping is stored as -1 and the counters as 0. Native
                // loading fields come from one snapshot, so they all describe the same moment.
                Sample sample = new Sample
                {
                    seconds = now,
                    frames = frameCount,
                    frameAverageMs = frameCount > 0 ? frameSum / frameCount : 0,
                    frameMaximumMs = frameMaximum,
                    pingMs = peer == null ? -1 : peer.RoundTripTime,
                    receivedBytes = peer == null ? 0 : peer.BytesIn,
                    sentBytes = peer == null ? 0 : peer.BytesOut,
                    incomingQueue = peer == null ? 0 : peer.QueuedIncomingCommands,
                    outgoingQueue = peer == null ? 0 : peer.QueuedOutgoingCommands,
                    reliableRetries = peer == null ? 0 : peer.ResentReliableCommands,
                    connection = subscribed == null ? "Sem cliente" : subscribed.State.ToString(),
                    phase = !GameDirector.instance ? "Menu" : GameDirector.instance.currentState.ToString(),
                    isHost = RuntimeSupport.IsHost,
                    inRoom = PhotonNetwork.InRoom,
                    playerCount = PhotonNetwork.CurrentRoom == null ? 0 : PhotonNetwork.CurrentRoom.PlayerCount,
                    generated = level && level.Generated,
                    loadingUIActive = LoadingUI.instance && LoadingUI.instance.gameObject.activeInHierarchy,
                    hasFocus = UnityEngine.Application.isFocused,
                    inMenu = inMenu,
                    queueRunning = nativeLoading.queueRunning,
                    nativeSceneLoading = nativeLoading.sceneLoadingKnown ? (bool?)nativeLoading.sceneLoading : null,
                    sampleFrame = nativeLoading.sampleFrame,
                    dispatchFrame = nativeLoading.dispatchFrame,
                    pauseRecordCount = nativeLoading.pauseRecordCount,
                    activePauseCount = nativeLoading.activePauseCount,
                    frameGracePauseCount = nativeLoading.frameGracePauseCount,
                    pauseRecordsTruncated = nativeLoading.pauseRecordsTruncated,
                    longestRemainingPauseMs = nativeLoading.longestRemainingPauseMs,
                    asyncSceneProgress = nativeLoading.asyncSceneProgress,
                    dispatchBudgetMs = nativeLoading.dispatchBudgetMs,
                    dispatchUsedMs = nativeLoading.dispatchUsedMs,
                    expectedModules = nativeLoading.expectedModules,
                    completedModules = nativeLoading.completedModules,
                    generateDonePending = nativeLoading.generateDonePending,
                    loadingAnimationStarted = nativeLoading.loadingAnimationStarted,
                    loadingAnimationCompleted = nativeLoading.loadingAnimationCompleted,
                    ownAvatarSpawned = nativeLoading.ownAvatarSpawned,
                    missingRpcErrors = missingRpcErrors
                };
                samples[sampleHead] = sample;
                sampleHead = (sampleHead + 1) % SampleLimit;
                sampleCount = Math.Min(sampleCount + 1, SampleLimit);
                frameCount = missingRpcErrors = 0;
                frameSum = frameMaximum = 0f;
                // The sample is fully stored before it is observed, so any capture this sample
                // triggers already includes it.
                string signal = sustained.Observe(sample, automatic.Value);
                if (signal != null)
                {
                    AddEvent("desempenho", signal);
                    RequestCapture(signal);
                }
            }
            // The JSON is built right away, at the moment of failure, so the capture shows the
            // history as it was then. pendingFailure is cleared even when building fails, which
            // stops the same failure from retrying every frame.
            if (pendingFailure != null && automatic.Value && pendingCapture == null)
            {
                try { pendingCapture = CaptureJson(pendingFailure); }
                catch { status = "Não foi possível preparar a captura da falha."; }
                pendingFailure = null;
            }
            // Switching automatic saving off drops anything queued, so re-enabling it does not
            // write an old capture.
            if (!automatic.Value) { pendingCapture = null; pendingFailure = null; }
            // The 30-second minimum gap is counted from the start of the last automatic write.
            // Until it passes, the prepared JSON waits, and while it waits, RequestCapture ignores
            // new failures.
            if (pendingCapture != null && now >= nextAutomatic && writeTask == null)
            {
                string prepared = pendingCapture;
                pendingCapture = null;
                nextAutomatic = now + 30;
                Export("falha", true, prepared);
            }
        }

        /// <summary>
        /// Copies a ring buffer into an array, oldest entry first. The start index is head minus
        /// count, wrapped around the ring.
        /// </summary>
        private static T[] Ordered<T>(T[] ring, int head, int count)
        {
            T[] result = new T[count];
            // For example, with a length of 120, head 5 and count 120, i = 0 reads slot 5, the
            // oldest entry. With head 3 and count 3, slots 0, 1 and 2 are read in that order.
            for (int i = 0; i < count; i++) result[i] = ring[(head - count + ring.Length + i) % ring.Length];
            return result;
        }

        /// <summary>
        /// Takes a snapshot of the rings and module totals at call time. The module values are the
        /// live ModuleCost objects, but serialization happens right away in this call.
        /// </summary>
        private static string CaptureJson(string reason)
        {
            return SerializeCapture(new Capture
            {
                version = "0.7.1",
                utc = DateTime.UtcNow.ToString("o"),
                reason = reason,
                samples = Ordered(samples, sampleHead, sampleCount),
                events = Ordered(events, eventHead, eventCount),
                modules = modules.Values.ToArray()
            });
        }

        /// <summary>
        /// Matches Photon's missing-RPC log text by its fixed prefix and a fixed inner phrase,
        /// using ordinal comparison so the current culture cannot affect the match.
        /// </summary>
        private static bool IsMissingRpcMessage(string message)
        {
            return message != null && message.StartsWith("RPC method '", StringComparison.Ordinal)
                && message.IndexOf("not found on object with PhotonView", StringComparison.Ordinal) >= 0;
        }

        /// <summary>
        /// Writes a JSON string literal by hand. Quotes, backslashes and the named control
        /// characters get short escapes, and null is written as the bare literal null.
        /// </summary>
        private static void Quoted(StringBuilder output, string value)
        {
            if (value == null) { output.Append("null"); return; }
            output.Append('"');
            foreach (char character in value)
            {
                switch (character)
                {
                    case '"': output.Append("\\\""); break;
                    case '\\': output.Append("\\\\"); break;
                    case '\b': output.Append("\\b"); break;
                    case '\f': output.Append("\\f"); break;
                    case '\n': output.Append("\\n"); break;
                    case '\r': output.Append("\\r"); break;
                    case '\t': output.Append("\\t"); break;
                    default:
                        if (character < ' ' || char.IsSurrogate(character)) output.Append("\\u").Append(((int)character).ToString("x4", CultureInfo.InvariantCulture));
                        else output.Append(character);
                        break;
                }
            }
            output.Append('"');
        }

        /// <summary>
        /// The first flag controls the comma. Each object's first field passes true, so no comma
        /// appears before it.
        /// </summary>
        private static void Key(StringBuilder output, string name, bool first)
        {
            if (!first) output.Append(',');
            Quoted(output, name);
            output.Append(':');
        }

        private static void Field(StringBuilder output, string name, string value, bool first = false)
        {
            Key(output, name, first);
            Quoted(output, value);
        }

        private static void Field(StringBuilder output, string name, long value, bool first = false)
        {
            Key(output, name, first);
            output.Append(value.ToString(CultureInfo.InvariantCulture));
        }

        private static void Field(StringBuilder output, string name, bool value, bool first = false)
        {
            Key(output, name, first);
            output.Append(value ? "true" : "false");
        }

        /// <summary>
        /// Uses round-trip formatting in the invariant culture, so a decimal comma can never
        /// appear. NaN and infinity become null, because JSON has no literal for them.
        /// </summary>
        private static void Field(StringBuilder output, string name, double value, bool first = false)
        {
            Key(output, name, first);
            output.Append(double.IsNaN(value) || double.IsInfinity(value) ? "null" : value.ToString("R", CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// This overload has no first parameter and always writes a leading comma, so a nullable
        /// field can never be the first key of an object.
        /// </summary>
        private static void Field(StringBuilder output, string name, bool? value)
        {
            Key(output, name, false);
            output.Append(value.HasValue ? value.Value ? "true" : "false" : "null");
        }

        /// <summary>
        /// Builds the whole capture as one JSON object in a single pass. While writing the samples,
        /// it also gathers the values for the frame and network summaries, so the samples are
        /// walked only once.
        /// </summary>
        private static string SerializeCapture(Capture capture)
        {
            StringBuilder output = new StringBuilder(32768);
            output.Append('{');
            Field(output, "schemaVersion", 3L, true);
            Field(output, "version", capture.version);
            Field(output, "utc", capture.utc);
            Field(output, "reason", capture.reason);
            long fpsFrames = 0;
            double fpsMilliseconds = 0;
            // A local accumulator across all samples, separate from the static per-window field of
            // the same name.
            double frameMaximum = 0;
            int incomingMaximum = 0, outgoingMaximum = 0, retryMaximum = 0;
            Sample last = null;
            output.Append(",\"samples\":[");
            int written = 0;
            if (capture.samples != null) foreach (Sample sample in capture.samples) if (sample != null)
            {
                // Writes a comma before every sample except the first. Null slots are skipped and
                // do not count.
                if (written++ > 0) output.Append(',');
                output.Append('{');
                Field(output, "seconds", sample.seconds, true);
                Field(output, "frameAverageMs", sample.frameAverageMs);
                Field(output, "frameMaximumMs", sample.frameMaximumMs);
                Field(output, "frames", sample.frames);
                Field(output, "pingMs", sample.pingMs);
                Field(output, "incomingQueue", sample.incomingQueue);
                Field(output, "outgoingQueue", sample.outgoingQueue);
                Field(output, "reliableRetries", sample.reliableRetries);
                Field(output, "receivedBytes", sample.receivedBytes);
                Field(output, "sentBytes", sample.sentBytes);
                Field(output, "connection", sample.connection);
                Field(output, "phase", sample.phase);
                Field(output, "isHost", sample.isHost);
                Field(output, "inRoom", sample.inRoom);
                Field(output, "playerCount", sample.playerCount);
                Field(output, "generated", sample.generated);
                Field(output, "loadingUIActive", sample.loadingUIActive);
                Field(output, "hasFocus", sample.hasFocus);
                Field(output, "inMenu", sample.inMenu);
                Field(output, "queueRunning", sample.queueRunning);
                Field(output, "nativeSceneLoading", sample.nativeSceneLoading);
                Field(output, "sampleFrame", sample.sampleFrame);
                Field(output, "dispatchFrame", sample.dispatchFrame);
                Field(output, "pauseRecordCount", sample.pauseRecordCount);
                Field(output, "activePauseCount", sample.activePauseCount);
                Field(output, "frameGracePauseCount", sample.frameGracePauseCount);
                Field(output, "pauseRecordsTruncated", sample.pauseRecordsTruncated);
                Field(output, "longestRemainingPauseMs", sample.longestRemainingPauseMs);
                Field(output, "asyncSceneProgress", sample.asyncSceneProgress);
                Field(output, "dispatchBudgetMs", sample.dispatchBudgetMs);
                Field(output, "dispatchUsedMs", sample.dispatchUsedMs);
                Field(output, "expectedModules", sample.expectedModules);
                Field(output, "completedModules", sample.completedModules);
                Field(output, "generateDonePending", sample.generateDonePending);
                Field(output, "loadingAnimationStarted", sample.loadingAnimationStarted);
                Field(output, "loadingAnimationCompleted", sample.loadingAnimationCompleted);
                Field(output, "ownAvatarSpawned", sample.ownAvatarSpawned);
                Field(output, "missingRpcErrors", sample.missingRpcErrors);
                output.Append('}');
                // Weights each sample's average by its frame count. For example, 30 frames at 16
                // ms and 10 frames at 50 ms give 980 ms over 40 frames, an average of 24.5 ms and
                // about 40.8 fps.
                if (sample.frames > 0 && sample.frameAverageMs > 0 && !float.IsNaN(sample.frameAverageMs) && !float.IsInfinity(sample.frameAverageMs))
                {
                    fpsFrames += sample.frames;
                    fpsMilliseconds += sample.frames * (double)sample.frameAverageMs;
                }
                if (!float.IsNaN(sample.frameMaximumMs) && !float.IsInfinity(sample.frameMaximumMs)) frameMaximum = Math.Max(frameMaximum, sample.frameMaximumMs);
                incomingMaximum = Math.Max(incomingMaximum, sample.incomingQueue);
                outgoingMaximum = Math.Max(outgoingMaximum, sample.outgoingQueue);
                retryMaximum = Math.Max(retryMaximum, sample.reliableRetries);
                last = sample;
            }
            int samplesWritten = written;
            output.Append("],\"events\":[");
            written = 0;
            if (capture.events != null) foreach (EventRecord item in capture.events) if (item != null)
            {
                if (written++ > 0) output.Append(',');
                output.Append('{');
                Field(output, "seconds", item.seconds, true);
                Field(output, "category", item.category);
                Field(output, "detail", item.detail);
                output.Append('}');
            }
            output.Append("],\"modules\":[");
            written = 0;
            if (capture.modules != null) foreach (ModuleCost item in capture.modules) if (item != null)
            {
                if (written++ > 0) output.Append(',');
                output.Append('{');
                Field(output, "module", item.module, true);
                Field(output, "calls", item.calls);
                Field(output, "totalMs", item.totalMs);
                Field(output, "maximumMs", item.maximumMs);
                output.Append('}');
            }
            output.Append("],\"frameSummary\":{");
            Field(output, "sampleCount", samplesWritten, true);
            Field(output, "frames", fpsFrames);
            // With no usable frames, these summary values are NaN, which Field writes as null.
            Field(output, "frameAverageMs", fpsFrames > 0 ? fpsMilliseconds / fpsFrames : double.NaN);
            Field(output, "frameMaximumMs", samplesWritten > 0 ? frameMaximum : double.NaN);
            Field(output, "fpsAverage", fpsMilliseconds > 0 ? fpsFrames * 1000.0 / fpsMilliseconds : double.NaN);
            output.Append("},\"networkSummary\":{");
            Field(output, "maximumIncomingQueue", incomingMaximum, true);
            Field(output, "maximumOutgoingQueue", outgoingMaximum);
            Field(output, "maximumReliableRetries", retryMaximum);
            // The network summary uses the newest sample, because the byte counters are
            // cumulative. -1 and 0 stand in when no sample exists.
            Field(output, "lastPingMs", last == null ? -1L : last.pingMs);
            Field(output, "lastReceivedBytes", last == null ? 0L : last.receivedBytes);
            Field(output, "lastSentBytes", last == null ? 0L : last.sentBytes);
            output.Append('}');
            Field(output, "limits", capture.limits);
            output.Append('}');
            return output.ToString();
        }

        /// <summary>
        /// Starts a background write unless a write is already running or nothing has been
        /// collected. A prepared JSON string is used as it is; otherwise, one is built now.
        /// </summary>
        private static void Export(string reason, bool auto, string prepared = null)
        {
            if (writeTask != null) { status = "Aguarde terminar a gravação atual."; return; }
            if (sampleCount == 0 && eventCount == 0) { status = "Ligue a coleta e aguarde as primeiras amostras."; return; }
            try
            {
                string json = prepared ?? CaptureJson(reason);
                // Automatic exports rotate through three files: slot 0 writes falha-1, slot 1
                // writes falha-2, slot 2 writes falha-3 and slot 3 writes falha-1 again. Manual
                // exports always overwrite one file.
                string file = auto ? "falha-" + ((automaticSlot++ % 3) + 1) + ".json" : "captura-manual.json";
                writingPath = System.IO.Path.Combine(directory, file);
                // The path and folder are copied into locals so the background task does not read
                // the static fields, which a later export may change.
                string target = writingPath;
                string folder = directory;
                status = "Gravando captura local…";
                writeTask = Task.Run(() =>
                {
                    System.IO.Directory.CreateDirectory(folder);
                    string temporary = target + ".tmp";
                    // Writes to a temporary file first and then swaps it in, so a failed write
                    // never leaves a half-written capture under the final name. File.Replace needs
                    // an existing target, which is why Move is used otherwise.
                    System.IO.File.WriteAllText(temporary, json, new UTF8Encoding(false));
                    if (System.IO.File.Exists(target)) System.IO.File.Replace(temporary, target, null);
                    else System.IO.File.Move(temporary, target);
                });
            }
            catch { status = "Não foi possível preparar a captura local."; }
        }

        /// <summary>
        /// Immediate-mode panel drawn on every GUI pass. The toggles write straight into the config
        /// entries, so the changes take effect on the next Tick.
        /// </summary>
        public static void DrawPanel()
        {
            if (!initialized) return;
            HudTheme.Section("Diagnóstico", "Ajude a entender uma falha. Tudo fica neste computador.", -1);
            enabled.Value = HudTheme.Toggle(enabled.Value, "Coletar diagnóstico");
            // The button is disabled while a write runs or before the first sample exists, which
            // matches the checks in Export.
            HudTheme.Button(writeTask == null ? "Salvar diagnóstico" : "Salvando…", () => Export("manual", false), sampleCount > 0 && writeTask == null);
            if (sampleCount == 0) HudTheme.Hint(enabled.Value ? "Aguardando as primeiras amostras…" : "Ligue a coleta para preparar uma captura.");
            if (!string.IsNullOrEmpty(status)) HudTheme.Hint(status);
            if (HudTheme.Foldout("diagnostics.details", "Mais detalhes"))
            {
                automatic.Value = HudTheme.Toggle(automatic.Value, "Salvar ao detectar falha", "Até três capturas automáticas; intervalo mínimo de 30 segundos.");
                HudTheme.Hint("Também registra média de quadro ≥ 50 ms ou fila ≥ 64 comandos por 3 segundos. A lentidão ignora carregamento, menus e janela sem foco; a fila pode ser observada durante o carregamento.");
                HudTheme.Hint("Carregamentos conectados acima de 30 segundos também são registrados, mesmo com a fila vazia. Isso indica uma espera; não comprova travamento.");
                HudTheme.Hint(sampleCount + "/" + SampleLimit + " amostras · " + eventCount + "/" + EventLimit + " eventos · cerca de 60 segundos.");
                HudTheme.Button("Limpar histórico em memória", Clear);
                HudTheme.Hint("Sem nomes, IDs, mensagens ou pilhas de erro. A coleta não altera a rede.");
                HudTheme.Hint("Arquivos: BepInEx/config/RepoGeral/diagnosticos. As capturas substituem seus próprios arquivos anteriores.");
            }
        }

        /// <summary>
        /// Empties the in-memory rings, module totals, pending requests and streak state, including
        /// the signal cooldown. Files already on disk are left as they are.
        /// </summary>
        private static void Clear()
        {
            Array.Clear(samples, 0, samples.Length);
            Array.Clear(events, 0, events.Length);
            modules.Clear();
            eventHead = eventCount = sampleHead = sampleCount = frameCount = missingRpcErrors = 0;
            frameSum = frameMaximum = 0f;
            pendingCapture = null;
            pendingFailure = null;
            sustained.Clear();
            observedRoom = null;
            observedLevel = null;
            status = "Histórico em memória limpo. Arquivos já salvos foram preservados.";
        }

        /// <summary>
        /// Removes both event handlers, marks the class uninitialized and stops the clock, so Tick
        /// and DrawPanel return early. Initialize can then run again from scratch.
        /// </summary>
        public static void Shutdown()
        {
            UnityEngine.Application.logMessageReceived -= UnityError;
            if (subscribed != null) subscribed.StateChanged -= StateChanged;
            subscribed = null;
            initialized = false;
            clock.Stop();
            Clear();
            InteractionOpen = null;
        }

        /// <summary>
        /// One half-second snapshot. Native loading fields start at -1 or null, which marks them as
        /// unknown when the snapshot does not provide them.
        /// </summary>
        private sealed class Sample
        {
            public double seconds;
            public float frameAverageMs;
            public float frameMaximumMs;
            public int frames, pingMs, incomingQueue, outgoingQueue, reliableRetries, playerCount, missingRpcErrors;
            public int sampleFrame = -1, dispatchFrame = -1;
            public int pauseRecordCount = -1, activePauseCount = -1, frameGracePauseCount = -1;
            public int expectedModules = -1, completedModules = -1;
            public long receivedBytes, sentBytes;
            public string connection, phase;
            public bool isHost, inRoom, generated, loadingUIActive, hasFocus, inMenu, pauseRecordsTruncated;
            public bool? queueRunning, nativeSceneLoading, generateDonePending, loadingAnimationStarted;
            public bool? loadingAnimationCompleted, ownAvatarSpawned;
            public double longestRemainingPauseMs = -1, asyncSceneProgress = -1;
            public double dispatchBudgetMs = -1, dispatchUsedMs = -1;
        }

        /// <summary>
        /// Turns the stream of samples into at most one signal per 30 seconds. It tracks how long
        /// the conditions for slowness, a large queue and loading have held without a break.
        /// </summary>
        private sealed class SustainedWindow
        {
            internal const double SustainedSeconds = 3.0, MaximumGapSeconds = 1.5, SignalCooldownSeconds = 30.0, LoadingSeconds = 30.0;
            internal const float FrameThresholdMs = 50f;
            internal const int QueueThreshold = 64;
            private double nextSignal;
            /// <summary>
            /// Every timestamp is in sample seconds, and -1 means no streak or no previous sample.
            /// </summary>
            private double lastSample = -1.0, slowSince = -1.0, queueSince = -1.0, loadingSince = -1.0;
            private bool observedRole, lastIsHost;
            internal void ResetStreaks()
            {
                lastSample = slowSince = queueSince = loadingSince = -1.0;
                observedRole = false;
            }
            internal void Clear()
            {
                ResetStreaks();
                nextSignal = 0.0;
            }
            /// <summary>
            /// Returns a category name once a streak has lasted long enough, or null. Samples that
            /// are out of focus, in a menu or have invalid time end all streaks.
            /// </summary>
            internal string Observe(Sample sample, bool automaticEnabled)
            {
                if (sample == null || !automaticEnabled || !sample.hasFocus || sample.inMenu || sample.seconds < 0.0 || double.IsNaN(sample.seconds) || double.IsInfinity(sample.seconds))
                {
                    ResetStreaks();
                    return null;
                }
                double now = sample.seconds;
                // Time going backwards, or a gap over 1.5 s, breaks the streaks. For example,
                // samples at 10.0 s and 12.0 s reset them, while samples half a second apart
                // continue them.
                if (lastSample >= 0.0 && (now <= lastSample || now - lastSample > MaximumGapSeconds)) ResetStreaks();
                // A change between host and guest restarts the streaks, so one streak never mixes
                // the two roles.
                if (observedRole && lastIsHost != sample.isHost) ResetStreaks();
                observedRole = true;
                lastIsHost = sample.isHost;
                lastSample = now;
                // Slowness counts only in a generated level in the Main phase with no loading
                // screen. The queue condition only needs a room, so it can also hold during
                // loading.
                bool slow = sample.generated && sample.phase == "Main" && !sample.loadingUIActive
                    && sample.frames > 0 && sample.frameAverageMs >= FrameThresholdMs && !float.IsInfinity(sample.frameAverageMs) && !float.IsNaN(sample.frameAverageMs);
                bool queued = sample.inRoom && (sample.incomingQueue >= QueueThreshold || sample.outgoingQueue >= QueueThreshold);
                bool loading = sample.inRoom && sample.connection == "Joined"
                    && (sample.phase == "Load" || sample.phase == "Start" || (sample.phase == "Main" && sample.loadingUIActive));
                // Each streak keeps its start time while its condition holds. For example,
                // slowness starting at 10.0 s reaches the 3-second threshold at the sample taken
                // at 13.0 s.
                slowSince = slow ? (slowSince < 0.0 ? now : slowSince) : -1.0;
                queueSince = queued ? (queueSince < 0.0 ? now : queueSince) : -1.0;
                loadingSince = loading ? (loadingSince < 0.0 ? now : loadingSince) : -1.0;
                // Streaks keep updating during the cooldown, so a condition that lasts through it
                // can fire as soon as the cooldown ends.
                if (now < nextSignal) return null;
                // Checks slowness first, then the queue, then loading, so only the first
                // qualifying category is reported. Loading needs 30 seconds rather than 3.
                string category = slowSince >= 0.0 && now - slowSince >= SustainedSeconds ? "lentidao-sustentada"
                    : queueSince >= 0.0 && now - queueSince >= SustainedSeconds ? "fila-rede-sustentada"
                    : loadingSince >= 0.0 && now - loadingSince >= LoadingSeconds ? "carregamento-prolongado" : null;
                // The cooldown starts only when a signal fires. Clear resets it, but ResetStreaks
                // does not.
                if (category != null) nextSignal = now + SignalCooldownSeconds;
                return category;
            }
        }

        private sealed class EventRecord
        {
            public double seconds;
            public string category, detail;
        }

        /// <summary>
        /// Running totals for one module name: the number of calls, their summed milliseconds and
        /// the longest single call.
        /// </summary>
        private sealed class ModuleCost
        {
            public string module;
            public long calls;
            public double totalMs;
            public double maximumMs;
        }

        private sealed class Capture
        {
            public string version, utc, reason;
            public Sample[] samples;
            public EventRecord[] events;
            public ModuleCost[] modules;
            /// <summary>
            /// This fixed text is written into every capture as its limits field, so each file
            /// carries its own notes on how to read it.
            /// </summary>
            public string limits = "Observações locais; não confirmam a causa de falhas nem o resultado no convidado. Sem nomes, IDs, conteúdo de mensagens ou pilhas de erro. FPS resume os quadros amostrados; contadores de bytes são cumulativos do cliente Photon, não taxa por segundo. Campos nativos desconhecidos usam null ou -1. Pausas podem ser renovadas: tempo restante não prevê fim do carregamento. Orçamento de despacho é observado no quadro da amostra, não é custo médio da rede.";
        }
    }
}
