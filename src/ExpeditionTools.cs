/*
 * Follows one level attempt on the local machine. It records the time spent, the value delivered
 * through extractions, the value lost when objects break and the revives, and it awards two medals
 * that only appear on screen. Initialize binds the settings, loads the saved history and patches
 * game methods with Harmony prefix/postfix pairs. Each prefix passes a small struct to its postfix
 * so the postfix can compare state before and after the call. Tick is called repeatedly: it starts
 * an Entry when the level is ready, samples every 0.2 s, and hands the ending to Finish, which
 * saves the last 24 summaries as JSON. All state is static and shared by the patches, Tick and the
 * IMGUI drawing methods.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace RepoGeral
{
    internal static class ExpeditionTools
    {
        /// <summary>
        /// Maximum number of entries. StoreCurrent drops the oldest entries beyond this count, and
        /// LoadHistory rejects a file that holds more.
        /// </summary>
        private const int HistoryLimit = 24;
        /// <summary>
        /// Size cap checked twice: on the file length when loading and on the UTF-8 byte count of
        /// the JSON before writing.
        /// </summary>
        private const int HistoryBytes = 64 * 1024;
        /// <summary>
        /// Tab labels for DrawPanel. Index 0 shows the current summary, 1 the trail, 2 the
        /// challenges and 3 the history.
        /// </summary>
        private static readonly string[] Tabs = {"Agora","Trilha","Desafios","Histórico"};
        private static readonly List<Entry> history = new List<Entry>();
        /// <summary>
        /// Instance IDs of extraction points already counted in this expedition, so a point's haul
        /// is added at most once. Begin clears it.
        /// </summary>
        private static readonly HashSet<int> completedPoints = new HashSet<int>();
        /// <summary>
        /// Private fields read by reflection. If either is missing, Initialize throws before
        /// patching anything, and the whole run has no observers.
        /// </summary>
        private static readonly FieldInfo StateStart = AccessTools.Field(typeof(ExtractionPoint), "stateStart");
        private static readonly FieldInfo PointState = AccessTools.Field(typeof(ExtractionPoint), "currentState");
        private static readonly GUIContent medalContent = new GUIContent();
        private static ConfigEntry<bool> challenges, medalsHUD, keepHistory;
        private static Harmony harmony;
        private static ManualLogSource log;
        private static GUIStyle hudLabel;
        private static string historyPath, historyStatus = "";
        private static string medalText = "";
        /// <summary>
        /// startedInScene blocks a second Begin in the same scene after Finish. observedLoading
        /// records that the level was seen before generation finished, which completeStart
        /// requires.
        /// </summary>
        private static bool initialized, active, startedInScene, observedLoading, completeStart;
        private static bool observersReady, observationFault, errorLogged;
        /// <summary>
        /// historyWritable turns false after a failed load, so the unreadable file is never
        /// overwritten.
        /// </summary>
        private static bool allExtractions, noFlightArmed, usedFlight, challengeCancelled, historyWritable = true;
        private static int scene, tab;
        /// <summary>
        /// nextSample throttles Tick to one sample every 0.2 s of unscaled time. medalUntil is the
        /// time when the HUD medal disappears.
        /// </summary>
        private static float startedAt, nextSample, medalUntil;
        /// <summary>
        /// current is the entry being filled while active. latest keeps the last entry so the panel
        /// can still show it after Finish.
        /// </summary>
        private static Entry current, latest;

        // Passive carry observation. It never grabs the object or changes the game.
        private static PhysGrabObject carried;
        /// <summary>
        /// Valuable component of the carried object, used to read its current dollar value and to
        /// match damage events against it.
        /// </summary>
        private static ValuableObject carriedValue;
        /// <summary>
        /// carriedInitial is the dollar value when tracking starts, carriedDistance the metres
        /// counted so far, and carryStarted the start time for the ten-minute limit.
        /// </summary>
        private static float carriedInitial, carriedDistance, carryStarted;
        /// <summary>
        /// Last player position counted toward distance, and the object's position at the previous
        /// sample, used to detect jumps.
        /// </summary>
        private static Vector3 carryPosition, carryObjectPosition;
        private static string carryStatus = "Nenhum objeto em acompanhamento.";

        /// <summary>
        /// Returns at once on repeated calls. The settings must be bound and historyPath set before
        /// LoadHistory runs, because loading reads that path.
        /// </summary>
        public static void Initialize(ConfigFile config, ManualLogSource logger)
        {
            if (initialized) return;
            log = logger;
            observersReady = startedInScene = active = false;
            latest = current = null;
            historyStatus = "";
            challenges = config.Bind("Expedição","DesafiosPessoais",false,
                "Desafios opcionais de observação local. Medalhas são visuais e não alteram classes, atributos, dinheiro ou saves do jogo.");
            medalsHUD = config.Bind("Expedição","MostrarMedalhasNoHUD",false,
                "Mostra uma medalha discreta por seis segundos após um desafio confirmado. O resultado também fica no painel.");
            keepHistory = config.Bind("Expedição","GuardarHistorico",true,
                "Guarda até 24 balanços locais na pasta de configuração RepoGeral/expedicoes; não modifica saves nativos.");
            // Resolves to RepoGeral/expedicoes/historico.json under the folder of the config file.
            historyPath = Path.Combine(Path.GetDirectoryName(config.ConfigFilePath),"RepoGeral","expedicoes","historico.json");
            LoadHistory();
            TrailTools.Initialize(config);

            scene = (int)SceneManager.GetActiveScene().handle;
            // A generator that does not exist or has not finished generating means the level is
            // being watched from the start. Begin needs this for a complete start.
            observedLoading = !LevelGenerator.Instance || !LevelGenerator.Instance.Generated;
            try
            {
                // Checked inside the try so that missing fields fall into the same catch as
                // missing methods.
                if (StateStart == null || PointState == null)
                    throw new MissingFieldException("Estado nativo de extração não encontrado.");
                harmony = new Harmony("br.fensavel.repogeral.expedicao");
                // Each Observe call pairs a game method with prefix and postfix names on this
                // class. Any missing target throws, and the catch removes the patches already
                // applied, so observation is all or nothing.
                Observe(typeof(RunManager),"ChangeLevel","BeforeLevelChange","AfterLevelChange");
                Observe(typeof(RunManager),"UpdateLevel","BeforeLevelChange","AfterLevelChange");
                Observe(typeof(ExtractionPoint),"StateComplete","BeforeExtraction","AfterExtraction");
                Observe(typeof(ExtractionPoint),"StateTaxReturn","BeforeExtraction","AfterExtraction");
                Observe(typeof(PhysGrabObjectImpactDetector),"BreakRPC","BeforeDamage","AfterDamage");
                Observe(typeof(PlayerAvatar),"ReviveRPC","BeforeRevive","AfterRevive");
                // Only postfixes here: after the flight or through-walls state changes,
                // FlightChanged reads the result.
                Observe(typeof(FlightTools),"SetFlight",null,"FlightChanged");
                Observe(typeof(FlightTools),"SetThroughWalls",null,"FlightChanged");
                observersReady = true;
            }
            catch (Exception ex)
            {
                // Removes every patch applied before the failure. observersReady then stays false,
                // which blocks both medals.
                if (harmony != null) harmony.UnpatchSelf();
                harmony = null;
                observersReady = false;
                if (log != null)
                    log.LogWarning("Balanço e medalhas sem confirmação nesta versão: " + ex.Message);
            }
            // Set even when patching failed, so Tick, the trail and the panels still run with
            // partial metrics.
            initialized = true;
        }

        /// <summary>
        /// Throws MissingMethodException when the target is not found. A null before or after name
        /// skips that side of the patch.
        /// </summary>
        private static void Observe(Type type, string target, string before, string after)
        {
            MethodInfo method = AccessTools.Method(type, target);
            if (method == null) throw new MissingMethodException(type.Name, target);
            harmony.Patch(method,
                before == null ? null : new HarmonyMethod(typeof(ExpeditionTools), before),
                after == null ? null : new HarmonyMethod(typeof(ExpeditionTools), after));
        }

        /// <summary>
        /// True only when a run level is generated, the game is in its Main state and the local
        /// player exists. Begin, sampling, carry start and the HUD medal all depend on it.
        /// </summary>
        private static bool LevelReady()
        {
            return initialized && RunManager.instance && SemiFunc.RunIsLevel()
                && LevelGenerator.Instance && LevelGenerator.Instance.Generated &&
                GameDirector.instance && GameDirector.instance.currentState == GameDirector.gameState.Main &&
                RuntimeSupport.LocalPlayer;
        }

        /// <summary>
        /// A change of scene handle ends an active expedition as inconclusive and resets the
        /// per-scene flags, so the next level can Begin again.
        /// </summary>
        public static void Tick()
        {
            if (!initialized) return;

            int active_scene = (int)SceneManager.GetActiveScene().handle;
            if (scene != active_scene)
            {
                if (active) Finish(false,"Inconclusiva · fase mudou sem conclusão observada");
                scene = active_scene;
                startedInScene = false;
                observedLoading = false;
                nextSample = 0f;
                TrailTools.Reset();
            }
            // Seeing the generator unfinished at any point in this scene marks the level as
            // observed from loading.
            if (!LevelGenerator.Instance || !LevelGenerator.Instance.Generated) observedLoading = true;
            bool ready = LevelReady();
            TrailTools.Tick(ready);
            // Runs at most once per scene because of startedInScene. After Finish, the next
            // expedition waits for a new scene handle.
            if (!active && !startedInScene && ready) Begin();
            if (!active) return;
            if (FlightTools.Flying || FlightTools.ThroughWalls) usedFlight = true;
            // Turning challenges off during a level cancels the no-flight challenge for good.
            // Turning them back on does not re-arm it, because only Begin sets noFlightArmed.
            if (!challenges.Value && noFlightArmed)
            {
                noFlightArmed = false;
                challengeCancelled = true;
            }
            // Leaving the level while the run still exists ends the expedition without success.
            if (RunManager.instance && !SemiFunc.RunIsLevel())
            {
                Finish(false,"Inconclusiva · saída da fase sem confirmação");
                return;
            }
            // Sampling runs at most every 0.2 s. Elapsed time, extraction completion, carry
            // tracking and the no-flight text are updated only on these samples.
            if (Time.unscaledTime < nextSample) return;
            nextSample = Time.unscaledTime + .2f;
            current.seconds = Mathf.Max(0f,Time.unscaledTime-startedAt);
            if (ready)
            {
                CaptureCompletion();
                TickCarry();
                // Precedence: cancelled or disabled first, then flight used, then still armed,
                // otherwise inconclusive because the start was not fully observed.
                current.noFlight = !challenges.Value || challengeCancelled ? "Cancelado ou desativado"
                    : usedFlight ? "Não cumprido · voo do R.O.P.E ativado"
                    : noFlightArmed ? "Em andamento · sem voo do R.O.P.E observado"
                    : "Inconclusivo · início completo não comprovado";
            }
            else if (carried)
            {
                // While the level is not ready, for example during a death or a transition, carry
                // tracking cannot be checked and is ended.
                CancelCarry("Inconclusivo · observação do personagem interrompida");
            }
        }

        /// <summary>
        /// Resets every per-expedition flag and creates a new Entry. current and latest point to
        /// the same object until the next Begin.
        /// </summary>
        private static void Begin()
        {
            active = startedInScene = true;
            startedAt = Time.unscaledTime;
            usedFlight = FlightTools.Flying || FlightTools.ThroughWalls;
            // A complete start needs three things: loading observed, the local machine being the
            // host, and either no Photon room or being actor number 1.
            completeStart = observedLoading && RuntimeSupport.IsHost &&
                (!PhotonNetwork.InRoom || (PhotonNetwork.LocalPlayer != null &&
                    PhotonNetwork.LocalPlayer.ActorNumber == 1));
            // The no-flight challenge can only be armed at this moment. It needs challenges on, a
            // complete start and working observers.
            noFlightArmed = challenges.Value && completeStart && observersReady;
            allExtractions = observationFault = challengeCancelled = errorLogged = false;
            completedPoints.Clear();
            carried = null;
            carriedValue = null;
            carryStatus = "Nenhum objeto em acompanhamento.";
            string level = VisualTools.LocalizedLevelName(RunManager.instance.levelCurrent);
            // Truncated to 180 characters, the same limit LoadHistory enforces on level.
            if (level.Length > 180) level = level.Substring(0,180);
            // The "N" format gives the id as 32 hex characters. The round-trip "o" timestamp
            // starts with the yyyy-MM-dd date, which DrawHistory shows as its first 10 characters.
            current = new Entry {id=Guid.NewGuid().ToString("N"),
                utc=DateTime.UtcNow.ToString("o"),level=level,outcome="Em andamento",
                coverage=completeStart
                    ? "Desde o início observado como host"
                    : "Parcial · início completo da fase não comprovado",
                noFlight=challenges.Value ? "Aguardando observação" : "Desativado",
                carefulCarry=carryStatus};
            latest = current;
        }

        /// <summary>
        /// Sets allExtractions once the completed count reaches the total. Nothing here clears it.
        /// A level reporting zero points never sets it, so that level cannot earn the no-flight
        /// medal.
        /// </summary>
        private static void CaptureCompletion()
        {
            if (!RoundDirector.instance) return;
            int total = RuntimeSupport.Get<int>(RoundDirector.instance,"extractionPoints");
            int complete = RuntimeSupport.Get<int>(RoundDirector.instance,"extractionPointsCompleted");
            if (total > 0 && complete >= total) allExtractions = true;
        }

        /// <summary>
        /// Does nothing when inactive. Of all the endings (level change, scene change, leaving the
        /// level, shutdown), only the first is recorded.
        /// </summary>
        private static void Finish(bool success, string outcome)
        {
            if (!active || current == null) return;
            current.seconds = Mathf.Max(0f,Time.unscaledTime-startedAt);
            current.outcome = outcome;
            if (carried != null) CancelCarry("Cancelado · expedição encerrada antes do destino");
            // The medal needs all of these: armed at Begin, no flight seen, no observer fault,
            // patches installed, a confirmed success and every extraction point completed.
            if (noFlightArmed && !usedFlight && !observationFault && observersReady && success && allExtractions)
            {
                current.noFlightMedal = true;
                current.noFlight = "Medalha · fase sem voo do R.O.P.E";
                ShowMedal("Pés no chão · medalha confirmada");
            }
            else if (usedFlight) current.noFlight = "Não cumprido · voo do R.O.P.E ativado";
            else if (!challenges.Value || challengeCancelled) current.noFlight = "Cancelado ou desativado";
            else current.noFlight = "Inconclusivo · início, extrações ou conclusão sem prova completa";
            // Appended so that saved entries show that some counts may be missing.
            if (observationFault || !observersReady) current.coverage += " · métricas incompletas";
            active = false;
            // Saves the summary into history and, when allowed, to disk.
            StoreCurrent();
        }

        /// <summary>
        /// Postfix on the flight setters. It catches flight switched on between Tick samples.
        /// </summary>
        private static void FlightChanged()
        {
            if (active && (FlightTools.Flying || FlightTools.ThroughWalls)) usedFlight = true;
        }

        /// <summary>
        /// observationFault marks the metrics as incomplete and blocks the medals. The warning is
        /// logged only once per expedition, because Begin resets errorLogged.
        /// </summary>
        private static void ObserverError(Exception ex)
        {
            observationFault = true;
            if (!errorLogged && log != null)
            {
                errorLogged = true;
                log.LogWarning("Observação da expedição ficou parcial: " + ex.Message);
            }
        }

        /// <summary>
        /// Prefix: snapshots the level and completed count before the game method runs, and updates
        /// allExtractions from the current round first.
        /// </summary>
        private static void BeforeLevelChange(RunManager __instance,
            out LevelObservation __state)
        {
            __state = new LevelObservation();
            if (!active) return;
            try
            {
                CaptureCompletion();
                __state = new LevelObservation {Active=true,Level=__instance.levelCurrent,
                    Completed=__instance.levelsCompleted,Scene=scene};
            }
            catch (Exception ex) { ObserverError(ex); }
        }

        private static void AfterLevelChange(RunManager __instance, LevelObservation __state)
        {
            // Ignored when the prefix did not record anything or recorded a different scene.
            if (!active || !__state.Active || __state.Scene != scene) return;
            try
            {
                // A call that changes neither the level nor the completed count is not an ending.
                if (__instance.levelCurrent == __state.Level
                    && __instance.levelsCompleted == __state.Completed)
                    return;
                // Success means levelsCompleted rose. For example, 3 to 4 gives "Concluída"; a
                // level change with 3 staying 3 gives "Encerrada sem conclusão confirmada".
                bool success = __instance.levelsCompleted > __state.Completed;
                Finish(success,success ? "Concluída · avanço confirmado pelo jogo"
                                       : "Encerrada sem conclusão confirmada");
            }
            catch (Exception ex) { ObserverError(ex); }
        }

        /// <summary>
        /// Prefix on the completion and tax-return states. It records the haul about to be
        /// delivered, plus the completed count before the call.
        /// </summary>
        private static void BeforeExtraction(ExtractionPoint __instance,
            out ExtractionObservation __state)
        {
            __state = new ExtractionObservation();
            if (!active || !RoundDirector.instance) return;
            try
            {
                // Skips calls that are not the first run of the state, and skips shop points.
                if (!(bool)StateStart.GetValue(__instance) || RuntimeSupport.Get<bool>(__instance,"isShop"))
                    return;
                var state = (ExtractionPoint.State)PointState.GetValue(__instance);
                bool tax_return = RuntimeSupport.Get<bool>(__instance,"taxReturn");
                // Continues only for the Complete state, or for TaxReturn when the taxReturn flag
                // is false.
                if (state != ExtractionPoint.State.Complete &&
                    (state != ExtractionPoint.State.TaxReturn || tax_return))
                    return;
                if (completedPoints.Contains(__instance.GetInstanceID()))
                    return;
                // Complete uses extractionHaul. TaxReturn uses haulGoal plus haulSurplus: for
                // example, goal 5000 and surplus 1200 give 6200. A negative value is clamped to 0.
                int value = state == ExtractionPoint.State.Complete
                    ? RuntimeSupport.Get<int>(__instance,"extractionHaul")
                    : __instance.haulGoal + RuntimeSupport.Get<int>(__instance,"haulSurplus");
                __state = new ExtractionObservation {Active=true,
                    Before=RuntimeSupport.Get<int>(RoundDirector.instance,"extractionPointsCompleted"),
                    Value=Math.Max(0,value),Scene=scene};
            }
            catch (Exception ex) { ObserverError(ex); }
        }

        /// <summary>
        /// Counts a delivery only when the round's completed count rose past the prefix snapshot
        /// and this point is not yet in completedPoints. Add both checks and records the point.
        /// </summary>
        private static void AfterExtraction(ExtractionPoint __instance,
            ExtractionObservation __state)
        {
            if (!active || !__state.Active || __state.Scene != scene
                || !RoundDirector.instance)
                return;
            try
            {
                if (RuntimeSupport.Get<int>(RoundDirector.instance,
                        "extractionPointsCompleted") <= __state.Before ||
                    !completedPoints.Add(__instance.GetInstanceID()))
                    return;
                // Capped at 1e8, the ceiling LoadHistory accepts for delivered.
                current.delivered = Mathf.Min(1e8f,current.delivered+__state.Value);
                current.extractions++;
                CaptureCompletion();
            }
            catch (Exception ex) { ObserverError(ex); }
        }

        /// <summary>
        /// Prefix on an object breaking. It records the dollar value of a valuable in the tracked
        /// scene so the postfix can measure the drop.
        /// </summary>
        private static void BeforeDamage(PhysGrabObjectImpactDetector __instance,
            out DamageObservation __state)
        {
            __state = new DamageObservation();
            if (!active) return;
            try
            {
                var value_object = RuntimeSupport.Get<ValuableObject>(__instance,
                    "valuableObject");
                if (value_object && value_object.gameObject.scene.handle ==
                    (SceneHandle)scene)
                    __state = new DamageObservation {Value=value_object,
                        Before=RuntimeSupport.Get<float>(value_object,"dollarValueCurrent"),
                        Scene=scene};
            }
            catch (Exception ex) { ObserverError(ex); }
        }

        /// <summary>
        /// The loss is before minus after. For example, 1000 falling to 850 adds 150. NaN, zero or
        /// a rise in value is ignored.
        /// </summary>
        private static void AfterDamage(DamageObservation __state)
        {
            if (!active || !__state.Value || __state.Scene != scene) return;
            try
            {
                float after = RuntimeSupport.Get<float>(__state.Value,"dollarValueCurrent");
                float lost = __state.Before-after;
                if (!Finite(lost) || lost <= 0f) return;
                current.lost = Mathf.Min(1e8f,current.lost+lost);
                // Damage to the object being carried fails the careful-carry attempt right away.
                if (__state.Value == carriedValue)
                    CancelCarry("Não cumprido · queda de valor confirmada no objeto");
            }
            catch (Exception ex) { ObserverError(ex); }
        }

        /// <summary>
        /// Records true only when the avatar is a connected player in the game's list and is dead
        /// before the revive call.
        /// </summary>
        private static void BeforeRevive(PlayerAvatar __instance, out bool __state)
        {
            __state = false;
            if (!active) return;
            try
            {
                __state = GameDirector.instance &&
                    GameDirector.instance.PlayerList.Contains(__instance) &&
                    HostTools.IsConnectedPlayer(__instance) && PlayerState.IsDead(__instance);
            }
            catch (Exception ex) { ObserverError(ex); }
        }

        /// <summary>
        /// Counts one rescue when the same player is alive after the call. The count is capped at
        /// 100000, the same cap LoadHistory enforces.
        /// </summary>
        private static void AfterRevive(PlayerAvatar __instance, bool __state)
        {
            if (!active || !__state) return;
            try
            {
                if (__instance && GameDirector.instance && GameDirector.instance.PlayerList.Contains(__instance) &&
                    HostTools.IsConnectedPlayer(__instance) && !PlayerState.IsDead(__instance))
                    current.rescues = Math.Min(100000,current.rescues+1);
            }
            catch (Exception ex) { ObserverError(ex); }
        }

        private static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }

        /// <summary>
        /// Returns the object held by the local grabber, or null when nothing is grabbed.
        /// </summary>
        private static PhysGrabObject Held()
        {
            if (!PhysGrabber.instance || !PhysGrabber.instance.grabbed) return null;
            return RuntimeSupport.Get<PhysGrabObject>(PhysGrabber.instance,
                "grabbedPhysGrabObject");
        }

        /// <summary>
        /// Starts tracking the held valuable. Every unmet condition throws
        /// InvalidOperationException with a message telling the player what to do, and no state
        /// changes before all checks pass.
        /// </summary>
        private static void StartCarry()
        {
            if (!active || !LevelReady() || !challenges.Value || !observersReady)
                throw new InvalidOperationException("Ative os desafios e aguarde uma fase em andamento com observação disponível.");
            if (current.carryMedal)
                throw new InvalidOperationException("A medalha de transporte já foi registrada nesta expedição.");
            var obj = Held();
            var value = obj ? obj.GetComponent<ValuableObject>() : null;
            if (!obj || obj.dead || !value || !RuntimeSupport.Get<bool>(value,"dollarValueSet"))
                throw new InvalidOperationException("Segure um objeto valioso com valor já definido pelo jogo.");
            float dollars = RuntimeSupport.Get<float>(value,"dollarValueCurrent");
            if (!Finite(dollars) || dollars <= 0f)
                throw new InvalidOperationException("O valor do objeto ainda não está disponível.");
            if (FlightTools.Flying || FlightTools.ThroughWalls)
                throw new InvalidOperationException("Desligue o voo antes de acompanhar este transporte.");
            carried = obj;
            carriedValue = value;
            carriedInitial = dollars;
            carriedDistance = 0f;
            // Baselines for distance counting and jump detection.
            carryPosition = RuntimeSupport.LocalPlayer.transform.position;
            carryObjectPosition = obj.transform.position;
            carryStarted = Time.unscaledTime;
            carryStatus = "Em andamento · 0 / 20 m; leve ao caminhão ou à área de extração.";
            current.carefulCarry = carryStatus;
        }

        /// <summary>
        /// Once the carry medal is recorded, later cancellations change only carryStatus, so the
        /// entry keeps its medal text.
        /// </summary>
        private static void CancelCarry(string reason)
        {
            carried = null;
            carriedValue = null;
            carryStatus = reason;
            if (current != null && !current.carryMedal) current.carefulCarry = reason;
        }

        /// <summary>
        /// Runs on each 0.2 s sample. The checks run in order (fault, availability, still held,
        /// flight, ten-minute limit, value), and the first one that fails ends tracking with its
        /// own reason.
        /// </summary>
        private static void TickCarry()
        {
            if (carried == null) return;
            if (observationFault) { CancelCarry("Inconclusivo · ocorreu uma falha de observação"); return; }
            if (!carried || !carriedValue || carried.dead)
            { CancelCarry("Inconclusivo · objeto deixou de estar disponível"); return; }
            if (!challenges.Value || Held() != carried)
            { CancelCarry("Cancelado · objeto solto ou desafio desativado"); return; }
            if (FlightTools.Flying || FlightTools.ThroughWalls)
            { CancelCarry("Cancelado · voo ativado durante o transporte"); return; }
            if (Time.unscaledTime-carryStarted > 600f)
            { CancelCarry("Cancelado · limite de dez minutos atingido"); return; }
            float now = RuntimeSupport.Get<float>(carriedValue,"dollarValueCurrent");
            if (!Finite(now)) { CancelCarry("Inconclusivo · valor indisponível"); return; }
            // A tolerance of 0.01 dollars. From 500, a reading of 499.995 still passes, while
            // 499.98 fails as a loss.
            const float Epsilon = .01f;
            if (now < carriedInitial-Epsilon)
            { CancelCarry("Não cumprido · o objeto perdeu valor"); return; }
            if (now > carriedInitial+Epsilon)
            { CancelCarry("Inconclusivo · valor do objeto foi alterado"); return; }

            Vector3 playerPosition = RuntimeSupport.LocalPlayer.transform.position;
            // The step is measured from the last counted player position. Because carryPosition
            // moves only when a step reaches 0.15 m, slow walking still adds up instead of being
            // lost to rounding.
            float step = Vector3.Distance(carryPosition,playerPosition);
            float objectStep = Vector3.Distance(carryObjectPosition,carried.transform.position);
            carryObjectPosition = carried.transform.position;
            // Reject sudden jumps. Normal carried walking is far below this bound.
            if (step > 4f || objectStep > 4f)
            { CancelCarry("Inconclusivo · deslocamento brusco interrompeu a observação"); return; }
            // Movements below 0.15 m are not counted yet, which keeps small jitter from inflating
            // the distance.
            if (step >= .15f)
            {
                carriedDistance += step;
                carryPosition = playerPosition;
            }
            // Reaching the truck or an extraction area counts as the destination. Both come from
            // the object's room-volume flags.
            var room = RuntimeSupport.Get<RoomVolumeCheck>(carried,"roomVolumeCheck");
            bool endpoint = room && (RuntimeSupport.Get<bool>(room,"inTruck") ||
                RuntimeSupport.Get<bool>(room,"inExtractionPoint"));
            carryStatus = "Em andamento · " + Mathf.Min(20f,carriedDistance).ToString("0.0") +
                " / 20 m · " + (endpoint ? "destino observado" : "aguardando caminhão ou extração");
            current.carefulCarry = carryStatus;
            // Distance and destination must both hold in the same sample. StoreCurrent saves right
            // away, and the later Finish replaces the same id in history.
            if (carriedDistance >= 20f && endpoint)
            {
                current.carryMedal = true;
                current.carefulCarry = "Medalha · transporte cuidadoso observado";
                CancelCarry(current.carefulCarry);
                ShowMedal("Transporte cuidadoso · medalha confirmada");
                StoreCurrent();
            }
        }

        /// <summary>
        /// The text is always set, but DrawHUD shows it only when the HUD medal option is on, for
        /// six seconds of unscaled time.
        /// </summary>
        private static void ShowMedal(string text)
        {
            medalText = text;
            medalContent.text = text;
            medalUntil = Time.unscaledTime + 6f;
        }

        /// <summary>
        /// Shows a tab bar. Tabs 1 to 3 delegate and return, and tab 0 draws the latest summary
        /// plus notes on what the numbers mean.
        /// </summary>
        public static void DrawPanel()
        {
            if (!initialized) { HudTheme.Empty("Expedição indisponível"); return; }
            tab = HudTheme.Tabs(tab,Tabs);
            if (tab == 1) { HudTheme.Section("Seu rastro de volta",
                "Caminho observado, só na sua tela.",8);
                TrailTools.DrawPanel(); return; }
            if (tab == 2) { DrawChallenges(); return; }
            if (tab == 3) { DrawHistory(); return; }
            HudTheme.Section("Balanço da expedição",
                "Só eventos observados neste computador; sem atribuir autoria ou culpa.",8);
            if (latest == null) { HudTheme.Empty("Aguardando uma fase",
                "O acompanhamento começa quando o cenário e seu personagem estiverem prontos.",15); return; }
            DrawEntry(latest);
            HudTheme.Hint("Entregue = soma confirmada pelo fluxo das extrações observadas. " +
                          "Perdas = quedas de valor confirmadas; objetos que somem não são classificados como perdidos.");
            HudTheme.Hint("Resgates = transições de caído para vivo confirmadas pelo jogo, " +
                          "inclusive ações de administração. O balanço não identifica quem resgatou ou danificou.");
            if (!observersReady || observationFault)
                HudTheme.Notice("Algumas observações estão indisponíveis. Os números são parciais e não comprovam uma expedição inteira.",true);
        }

        /// <summary>
        /// The toggles write straight to the config entries, so the changes persist and Tick sees
        /// them on its next sample.
        /// </summary>
        private static void DrawChallenges()
        {
            HudTheme.Section("Desafios pessoais","Medalhas visuais; nenhuma classe, vantagem ou recompensa no save do jogo.",13);
            challenges.Value = HudTheme.Toggle(challenges.Value,"Ativar desafios opcionais",
                "Pés no chão precisa estar ativo antes do início da fase. Transporte pode começar durante a fase.");
            medalsHUD.Value = HudTheme.Toggle(medalsHUD.Value,"Mostrar medalha discreta no HUD",
                "Aviso de seis segundos; o resultado continua no painel.");

            HudTheme.BeginCard();
            HudTheme.Section("Pés no chão","Conclua as extrações e a fase sem acionar o voo do R.O.P.E.");
            HudTheme.Hint(latest != null ? latest.noFlight : "Aguardando a próxima fase.");
            HudTheme.Hint("Medalha exige início observado como host e conclusão confirmada. Como convidado ou após entrada tardia, o resultado fica inconclusivo. Não detecta voo de outros mods.");
            HudTheme.EndCard();

            HudTheme.BeginCard();
            HudTheme.Section("Transporte cuidadoso","Segure um valioso, percorra 20 m e chegue ao caminhão ou à área de extração sem queda de valor observada.");
            HudTheme.Hint(carryStatus);
            // Enabled only during an active expedition with working observers, no carry under way
            // and no carry medal yet. active is checked first, so current is not read when it is
            // null.
            HudTheme.Button("Acompanhar objeto segurado",StartCarry,
                active && challenges.Value && observersReady && !carried && !current.carryMedal);
            if (carried) HudTheme.Button("Cancelar acompanhamento",
                () => CancelCarry("Cancelado por você"));
            HudTheme.Hint("Soltar o objeto cancela. Voo, deslocamento brusco ou valor alterado interrompem a prova. " +
                          "Chegar à área não significa que o objeto já foi vendido.");
            HudTheme.EndCard();
        }

        /// <summary>
        /// Draws one summary card. The mascot and medal names appear only when at least one medal
        /// was earned.
        /// </summary>
        private static void DrawEntry(Entry entry)
        {
            HudTheme.BeginCard();
            GUILayout.Label(entry.level + " · " + entry.outcome);
            HudTheme.Hint(entry.coverage);
            GUILayout.Label("Tempo observado · " + TimeSpan.FromSeconds(Mathf.Max(0f,entry.seconds)).ToString(@"hh\:mm\:ss"));
            GUILayout.Label("Entregue · $" + entry.delivered.ToString("0") +
                " em " + entry.extractions + " extrações");
            GUILayout.Label("Queda de valor observada · $" + entry.lost.ToString("0") +
                "     Reanimações confirmadas · " + entry.rescues);
            if (entry.noFlightMedal || entry.carryMedal)
            {
                Rect medal = GUILayoutUtility.GetRect(36f,36f,
                    GUILayout.ExpandWidth(false));
                HudTheme.Mascot(medal,13);
                HudTheme.Hint((entry.noFlightMedal ? "Pés no chão" : "") +
                    (entry.noFlightMedal && entry.carryMedal ? " · " : "") +
                    (entry.carryMedal ? "Transporte cuidadoso" : ""));
            }
            HudTheme.EndCard();
        }

        /// <summary>
        /// Lists the entries newest first. Substring(0,10) relies on every entry's utc having at
        /// least 10 characters, which LoadHistory and Begin both guarantee.
        /// </summary>
        private static void DrawHistory()
        {
            HudTheme.Section("Histórico local","Últimos 24 balanços; arquivo próprio, separado dos saves do R.E.P.O.",12);
            keepHistory.Value = HudTheme.Toggle(keepHistory.Value,"Guardar histórico no perfil");
            if (!string.IsNullOrEmpty(historyStatus))
                HudTheme.Notice(historyStatus,!historyWritable);
            if (history.Count == 0) HudTheme.Empty("Nenhuma expedição salva",
                "O balanço é salvo ao encerrar a fase ou confirmar uma medalha.");
            for (int i = history.Count-1; i >= 0; i--)
            {
                var entry = history[i];
                if (HudTheme.Foldout("expedicao.historico." + entry.id,
                        entry.level + " · " + entry.utc.Substring(0,10) + " · " + entry.outcome,false))
                    DrawEntry(entry);
            }
            HudTheme.Hint("Arquivo: " + historyPath);
        }

        /// <summary>
        /// Draws the medal notice only on Repaint events, while the level is ready and before
        /// medalUntil.
        /// </summary>
        public static void DrawHUD()
        {
            if (!initialized || RuntimeSupport.AppearanceMenuOpen) return;
            TrailTools.DrawHUD();
            if (!medalsHUD.Value || Time.unscaledTime >= medalUntil || Event.current == null ||
                Event.current.type != EventType.Repaint || !LevelReady()) return;
            // Created lazily inside OnGUI, because GUI.skin is only available there. Shutdown
            // clears it.
            if (hudLabel == null)
                hudLabel = new GUIStyle(GUI.skin.label) {font=HudTheme.BodyFont,fontSize=13,
                    alignment=TextAnchor.MiddleLeft,richText=false,wordWrap=true};
            // A 338-pixel box centred horizontally at 13% of screen height. On a 1920×1080 screen
            // it sits at x 791, y about 140, and it is never closer than 12 pixels to the edge.
            Rect rect = new Rect(Mathf.Max(12,(Screen.width-338)/2),Mathf.Max(12f,Screen.height*.13f),
                Mathf.Min(338,Screen.width-24),48f);
            HudTheme.Box(rect,HudTheme.Panel);
            HudTheme.Mascot(new Rect(rect.x+6,rect.y+6,36,36),13);
            hudLabel.normal.textColor = HudTheme.White;
            GUI.Label(new Rect(rect.x+48,rect.y+5,rect.width-58,38),medalContent,hudLabel);
        }

        /// <summary>
        /// A missing file is normal and leaves history empty. Any other failure clears the list and
        /// sets historyWritable to false, so this session keeps data only in memory and never
        /// overwrites the file.
        /// </summary>
        private static void LoadHistory()
        {
            history.Clear();
            historyWritable = true;
            if (!File.Exists(historyPath)) return;
            try
            {
                var info = new FileInfo(historyPath);
                if (info.Length > HistoryBytes) throw new InvalidDataException("Arquivo acima do limite de 64 KB.");
                string raw = File.ReadAllText(historyPath,System.Text.Encoding.UTF8);
                History saved = JsonUtility.FromJson<History>(raw);
                // Only format 1 is accepted, and a file with more than 24 entries is rejected as a
                // whole.
                if (saved == null || saved.format != 1 || (saved.entries != null && saved.entries.Length > HistoryLimit))
                    throw new InvalidDataException("Formato incompatível.");
                if (saved.entries == null)
                {
                    // A missing entries array is accepted only when the whole file is exactly
                    // {"format":1}, allowing for whitespace. Anything else counts as damaged.
                    if (!System.Text.RegularExpressions.Regex.IsMatch(raw,
                            @"^\s*\{\s*""format""\s*:\s*1\s*\}\s*$"))
                        throw new InvalidDataException("Lista de registros ausente.");
                    saved.entries = Array.Empty<Entry>();
                }
                var ids = new HashSet<string>(StringComparer.Ordinal);
                foreach (var entry in saved.entries)
                {
                    // Every entry must respect the same length and range limits the writer
                    // enforces. One bad entry rejects the whole file.
                    if (entry == null || string.IsNullOrEmpty(entry.id) || entry.id.Length > 64 ||
                        string.IsNullOrEmpty(entry.utc) || entry.utc.Length < 10 || entry.utc.Length > 64 ||
                        string.IsNullOrEmpty(entry.level) || entry.level.Length > 180 ||
                        string.IsNullOrEmpty(entry.outcome) || entry.outcome.Length > 180 ||
                        entry.coverage == null || entry.coverage.Length > 300 ||
                        entry.noFlight == null || entry.noFlight.Length > 180 ||
                        entry.carefulCarry == null || entry.carefulCarry.Length > 220 ||
                        !Finite(entry.seconds) || entry.seconds < 0 || entry.seconds > 864000 ||
                        !Finite(entry.delivered) || entry.delivered < 0 || entry.delivered > 1e8f ||
                        !Finite(entry.lost) || entry.lost < 0 || entry.lost > 1e8f ||
                        entry.extractions < 0 || entry.extractions > 1000 ||
                        entry.rescues < 0 || entry.rescues > 100000)
                        throw new InvalidDataException("Registro inválido.");
                    // Duplicate ids would break the id-based upsert in StoreCurrent, so a file
                    // containing them is rejected.
                    if (!ids.Add(entry.id)) throw new InvalidDataException("Identificador repetido.");
                    history.Add(entry);
                }
            }
            catch (Exception ex)
            {
                history.Clear();
                historyWritable = false;
                historyStatus = "Histórico incompatível ou ilegível; preservado sem sobrescrever. Novos dados ficam só nesta sessão.";
                if (log != null) log.LogWarning(historyStatus + " " + ex.Message);
            }
        }

        /// <summary>
        /// Replaces an existing entry with the same id or appends a new one, so a mid-level medal
        /// save and the final Finish produce a single entry. The oldest entries are trimmed to 24.
        /// </summary>
        private static void StoreCurrent()
        {
            if (current == null) return;
            int existing = history.FindIndex(x => x.id == current.id);
            if (existing >= 0) history[existing] = current; else history.Add(current);
            while (history.Count > HistoryLimit) history.RemoveAt(0);
            // Skipped when history keeping is off or the file on disk is unreadable. The in-memory
            // list is still updated.
            if (!keepHistory.Value || !historyWritable) return;
            try
            {
                // Clamped to ten days (864000 s) so the saved entry passes LoadHistory's range
                // check. current is the same object held in history, so the array below includes
                // the clamp.
                current.seconds = Mathf.Clamp(current.seconds,0f,864000f);
                var payload = new History {format=1,entries=history.ToArray()};
                string json = JsonUtility.ToJson(payload,true);
                if (System.Text.Encoding.UTF8.GetByteCount(json) > HistoryBytes)
                    throw new IOException("Histórico excedeu o limite de tamanho.");
                Directory.CreateDirectory(Path.GetDirectoryName(historyPath));
                string temp = historyPath + ".tmp";
                // Written to a temporary file without a BOM, then swapped in. File.Replace keeps
                // the previous file as .bak, and the first save uses Move.
                File.WriteAllText(temp,json,new System.Text.UTF8Encoding(false));
                if (File.Exists(historyPath)) File.Replace(temp,historyPath,historyPath + ".bak");
                else File.Move(temp,historyPath);
                historyStatus = "Histórico salvo neste perfil.";
            }
            catch (Exception ex)
            {
                historyStatus = "Não foi possível salvar o histórico; dados mantidos nesta sessão.";
                if (log != null) log.LogWarning(historyStatus + " " + ex.Message);
            }
        }

        /// <summary>
        /// Ends an active expedition and saves it before removing the patches, then resets
        /// initialized so Initialize can run again.
        /// </summary>
        public static void Shutdown()
        {
            if (active) Finish(false,"Sessão encerrada sem conclusão observada");
            if (harmony != null) harmony.UnpatchSelf();
            harmony = null;
            TrailTools.Shutdown();
            initialized = active = false;
            hudLabel = null;
        }

        /// <summary>
        /// JsonUtility serializes the public fields. LoadHistory's limits on these fields must
        /// match what Begin and StoreCurrent can produce.
        /// </summary>
        [Serializable]
        private sealed class Entry
        {
            public string id, utc, level, outcome, coverage, noFlight, carefulCarry;
            public float seconds, delivered, lost;
            public int extractions, rescues;
            public bool noFlightMedal, carryMedal;
        }

        /// <summary>
        /// The file root. Format 1 is the only value LoadHistory accepts.
        /// </summary>
        [Serializable]
        private sealed class History
        {
            public int format;
            public Entry[] entries;
        }

        /// <summary>
        /// A null Value means the prefix found no valuable in the tracked scene, and the postfix
        /// does nothing.
        /// </summary>
        private struct DamageObservation
        {
            internal ValuableObject Value;
            internal float Before;
            internal int Scene;
        }

        /// <summary>
        /// Active is false unless the prefix found a first-time, non-shop completion. Scene ties
        /// the postfix to the same scene.
        /// </summary>
        private struct ExtractionObservation
        {
            internal bool Active;
            internal int Before, Value, Scene;
        }

        /// <summary>
        /// Snapshot of the level and completed count. The postfix compares it with the state after
        /// the call to tell a level change from a no-op.
        /// </summary>
        private struct LevelObservation
        {
            internal bool Active;
            internal Level Level;
            internal int Completed, Scene;
        }
    }
}
