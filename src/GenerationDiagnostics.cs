/*
 * Samples a level generator and the match state at most once every half second and logs what it
 * sees: generation steps, first-reach milestones, the player roster and extraction point states.
 * Initialize binds the members read through reflection and delegates, and Tick only runs once
 * every one of those bindings has succeeded. Static state holds the active scene and room, the
 * tracked generator, the previous snapshot and the first-milestone times. A change of scene, room
 * or generator ends the current observation and resets it. Generation reads and round reads each
 * have their own failure flag, and a failure stops only that kind of read until the next reset.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace RepoGeral;

/// <summary>
/// Static state is shared by every caller, so Tick, Initialize and Shutdown are expected to run on
/// the same thread.
/// </summary>
internal static class GenerationDiagnostics
{
    /// <summary>
    /// This is the minimum gap between samples in Tick; the summary text in Write states "0,5s"
    /// literally, so change it too if this value changes.
    /// </summary>
    private const double PollSeconds = 0.5;
    /// <summary>
    /// This is the repeat interval for quiet waits, and also for round and extraction reports; the
    /// log text says "15 s" literally.
    /// </summary>
    private const double WaitReportSeconds = 15.0;
    private static ManualLogSource? log;
    private static bool enabled;
    /// <summary>
    /// int.MinValue is a sentinel that differs from any real handle seen so far, so the first Tick
    /// after a reset always goes through the scene/room change branch.
    /// </summary>
    private static int scene = int.MinValue;
    private static bool finished;
    private static bool failedRead;
    private static LevelGenerator? tracked;
    private static Room? room;
    private static double nextPoll;
    private static double started;
    private static double nextWaitReport;
    /// <summary>
    /// A negative value means the milestone has not been seen yet; Seconds prints it as "não
    /// observado", and each value is written once, as seconds since started.
    /// </summary>
    private static double loadAt = -1.0;
    private static double modulesAt = -1.0;
    private static double navAt = -1.0;
    private static double mapAt = -1.0;
    private static double iconsAt = -1.0;
    /// <summary>
    /// These fields are bound once in Initialize and cleared in Shutdown; Read uses them with
    /// null-forgiving operators, so it relies on enabled being true.
    /// </summary>
    private static FieldInfo? spawnedField;
    private static FieldInfo? targetField;
    private static FieldInfo? moduleAcksField;
    private static FieldInfo? spawnAcksField;
    private static FieldInfo? navStateField;
    /// <summary>
    /// These are open-instance delegates over property getters, so the target object is passed as
    /// the argument on each call.
    /// </summary>
    private static Func<LevelGenerator, bool>? navReady;
    private static Func<Map, bool>? mapReady;
    private static Func<int, bool>? iconsReady;

    /// <summary>
    /// This holds one sample of generator progress, taken by Read and compared against previous in
    /// Tick.
    /// </summary>
    private struct Observation
    {
        internal LevelGenerator.LevelState State;
        internal int Spawned;
        internal int Target;
        internal int ModuleAcks;
        internal int SpawnAcks;
        internal int RoomPlayers;
        internal int NavState;
        internal bool NavReady;
        internal bool MapPresent;
        internal bool MapReady;
        internal bool IconsReady;
        internal bool Generated;
    }

    /// <summary>
    /// Target == int.MinValue marks that no sample has been taken yet; Tick uses it to flag the
    /// first report, and EndObservation uses it to skip writing.
    /// </summary>
    private static Observation previous = new() { Target = int.MinValue };
    private static bool roundReadFailed;
    private static bool roundObserved;
    /// <summary>
    /// This is a combined hash of the last logged round state; a different value forces a new round
    /// report.
    /// </summary>
    private static int previousRoundHash;
    private static double nextRoundReport;
    /// <summary>
    /// This buffer is reused and cleared before each roster is built; it is also cleared on reset.
    /// </summary>
    private static readonly StringBuilder rosterText = new(256);

    /// <summary>
    /// Since is the time the point entered its current state combination; NextReport is the
    /// earliest time an unchanged exceptional state may be logged again.
    /// </summary>
    private struct ExtractionObservation
    {
        internal ExtractionPoint Point;
        internal ExtractionPoint.State State;
        internal ExtractionPoint.State Scheduled;
        internal bool Setting;
        internal double Since;
        internal double NextReport;
    }

    /// <summary>
    /// Entries are keyed by the Unity instance ID of each ExtractionPoint and cleared by
    /// ResetObservation.
    /// </summary>
    private static readonly Dictionary<int, ExtractionObservation> extractionObservations = [];

    public static void Initialize(ManualLogSource logger)
    {
        // Shutdown runs first, so a second Initialize starts from clean state, and enabled stays
        // false until every binding below succeeds.
        Shutdown();
        log = logger;
        try
        {
            spawnedField = Field("ModulesSpawned", typeof(int));
            targetField = Field("ModulesSpawnedTarget", typeof(int));
            moduleAcksField = Field("ModulesReadyPlayerList", typeof(List<Player>));
            spawnAcksField = Field("SpawnedReadyPlayerList", typeof(List<Player>));
            // This member only has to be an enum of any type; Read turns its value into an int
            // through Convert.ToInt32.
            navStateField = AccessTools.Field(typeof(LevelGenerator), "navMeshBuildState");
            if (navStateField is null || !navStateField.FieldType.IsEnum)
                throw new MissingFieldException(nameof(LevelGenerator), "navMeshBuildState");
            // Getter guarantees a non-static, parameterless bool getter, which is what lets
            // CreateDelegate build an open-instance Func over it.
            navReady = (Func<LevelGenerator, bool>)Delegate.CreateDelegate(
                typeof(Func<LevelGenerator, bool>), Getter(typeof(LevelGenerator), "NavMeshReady"));
            mapReady = (Func<Map, bool>)Delegate.CreateDelegate(
                typeof(Func<Map, bool>), Getter(typeof(Map), "GenerationReady"));
            // The method must be static, take an int (a scene handle, as Read passes it) and
            // return bool.
            var icons = AccessTools.Method(typeof(ItemAttributes), "IconsReady", [typeof(int)]);
            if (icons is null || !icons.IsStatic || icons.ReturnType != typeof(bool))
                throw new MissingMethodException(nameof(ItemAttributes), "IconsReady");
            iconsReady = (Func<int, bool>)Delegate.CreateDelegate(typeof(Func<int, bool>), icons);
            // This is reached only when every lookup above succeeds; any throw is caught below and
            // leaves Tick inert.
            enabled = true;
        }
        catch (Exception exc)
        {
            enabled = false;
            log?.LogWarning("Observação da geração indisponível: " + exc.GetType().Name + ". Carregamento nativo preservado.");
        }
    }

    /// <summary>
    /// The field must be a non-static LevelGenerator field of exactly the given type, otherwise it
    /// throws, and Initialize catches that.
    /// </summary>
    private static FieldInfo Field(string name, Type type)
    {
        FieldInfo? field = AccessTools.Field(typeof(LevelGenerator), name);
        if (field is null || field.IsStatic || field.FieldType != type)
            throw new MissingFieldException(nameof(LevelGenerator), name);
        return field;
    }

    /// <summary>
    /// It rejects static, non-bool or parameterized getters, so the delegate casts in Initialize
    /// cannot fail on signature.
    /// </summary>
    private static MethodInfo Getter(Type type, string name)
    {
        MethodInfo? method = AccessTools.PropertyGetter(type, name);
        if (method is null || method.IsStatic || method.ReturnType != typeof(bool) ||
            method.GetParameters().Length != 0)
            throw new MissingMethodException(type.Name, "get_" + name);
        return method;
    }

    public static void Tick()
    {
        if (!enabled) return;
        // Real time since startup is used, so polling and report intervals are not affected by
        // Time.timeScale.
        var now = Time.realtimeSinceStartupAsDouble;
        if (now < nextPoll) return;
        nextPoll = now + PollSeconds;

        int currentScene = (int)SceneManager.GetActiveScene().handle;
        var currentRoom = PhotonNetwork.CurrentRoom;
        // A new scene or a different Room object ends the current observation (logging its last
        // sample if one is pending) and clears all per-generation and per-round state.
        if (scene != currentScene || !ReferenceEquals(room, currentRoom))
        {
            EndObservation(now, "troca de cena ou sala");
            ResetObservation();
            scene = currentScene;
            room = currentRoom;
        }
        LevelGenerator? level = LevelGenerator.Instance;
        // The generator is missing or belongs to a scene other than the active one; it resets only
        // if something was tracked, so repeated polls without a generator log nothing.
        if (!level || level!.gameObject.scene.handle != (SceneHandle)currentScene)
        {
            if (tracked is not null)
            {
                EndObservation(now, "gerador indisponível");
                ResetObservation();
            }
            return;
        }
        // A different generator instance, or one that had finished and reports Generated false
        // again, starts a fresh observation with its own time base.
        if (!ReferenceEquals(tracked, level) || (finished && !level.Generated))
        {
            EndObservation(now, "nova geração");
            ResetObservation();
            tracked = level;
            started = now;
            nextWaitReport = now + WaitReportSeconds;
        }
        // This runs before the finished/failedRead check, so round and extraction logging
        // continues after generation completes or its reads fail.
        ObserveRound(now, level, currentRoom);
        if (finished || failedRead) return;

        try
        {
            var value = Read(level, currentRoom);
            bool first = previous.Target == int.MinValue;
            bool milestone = false;
            double elapsed = now - started;
            // Each milestone is recorded only the first time, as elapsed seconds; for example,
            // Load first seen 2.5 s after started sets loadAt to 2.5, and later polls leave it
            // unchanged.
            if (value.State == LevelGenerator.LevelState.Load && loadAt < 0)
            { loadAt = elapsed; milestone = true; }
            if (value.Target > 0 && value.Spawned >= value.Target && modulesAt < 0)
            { modulesAt = elapsed; milestone = true; }
            // Nav, map and icon milestones count only once the nav build state field holds a
            // non-zero value.
            if (value.NavState != 0)
            {
                if (value.NavReady && navAt < 0) { navAt = elapsed; milestone = true; }
                if (value.MapPresent && value.MapReady && mapAt < 0)
                { mapAt = elapsed; milestone = true; }
                if (value.IconsReady && iconsAt < 0) { iconsAt = elapsed; milestone = true; }
            }
            // Only a change in State or NavState counts as a change; module counts rising without
            // reaching the target produce no report except through the wait timer.
            bool changed = first || value.State != previous.State ||
                value.NavState != previous.NavState;
            previous = value;
            // The summary is written once; finished makes later Ticks skip Read until a reset.
            if (value.Generated)
            {
                finished = true;
                Write("Generated observado", elapsed, value, summary: true);
                return;
            }
            // A report pushes the quiet-wait deadline 15 s forward, so wait reports appear only
            // after 15 s without a change or milestone.
            if (changed || milestone)
            {
                Write(first ? "início da observação" : "marco observado", elapsed, value, false);
                nextWaitReport = now + WaitReportSeconds;
            }
            else if (now >= nextWaitReport)
            {
                Write("espera sem novo marco há pelo menos 15 s", elapsed, value, false);
                nextWaitReport = now + WaitReportSeconds;
            }
        }
        catch (Exception exc)
        {
            // Later Ticks skip Read until ResetObservation, and EndObservation will not write
            // either.
            failedRead = true;
            log?.LogWarning("Observação da geração interrompida: " + exc.GetType().Name +
                ". Nenhum estado nativo foi alterado.");
        }
    }

    private static Observation Read(LevelGenerator level, Room? currentRoom)
    {
        // A null list is counted as zero confirmations.
        var moduleAcks = (List<Player>?)moduleAcksField!.GetValue(level);
        var spawnAcks = (List<Player>?)spawnAcksField!.GetValue(level);
        Map? map = Map.Instance;
        return new Observation
        {
            State = level.State,
            Generated = level.Generated,
            Spawned = (int)spawnedField!.GetValue(level)!,
            Target = (int)targetField!.GetValue(level)!,
            ModuleAcks = moduleAcks?.Count ?? 0,
            SpawnAcks = spawnAcks?.Count ?? 0,
            RoomPlayers = currentRoom?.PlayerCount ?? 0,
            NavState = Convert.ToInt32(navStateField!.GetValue(level), CultureInfo.InvariantCulture),
            NavReady = navReady!(level),
            MapPresent = (bool)map,
            MapReady = !map || mapReady!(map!),
            IconsReady = iconsReady!((int)level.gameObject.scene.handle),
        };
    }

    /// <summary>
    /// Logs round and extraction changes; only the master client in a room with a GameDirector
    /// reports.
    /// </summary>
    private static void ObserveRound(double now, LevelGenerator level, Room? currentRoom)
    {
        if (roundReadFailed || currentRoom is null || !PhotonNetwork.IsMasterClient ||
            !GameDirector.instance) return;
        try
        {
            var director = GameDirector.instance;
            var state = director.currentState;
            bool restarting = RunManager.instance != null && RuntimeSupport.Get<bool>(RunManager.instance, "restarting");
            bool restartingDone = RunManager.instance != null && RuntimeSupport.Get<bool>(RunManager.instance, "restartingDone");
            bool outroStart = RuntimeSupport.Get<bool>(director, "outroStart");
            bool loadCompleted = LoadingUI.instance != null && RuntimeSupport.Get<bool>(LoadingUI.instance, "levelAnimationCompleted");
            var players = director.PlayerList;
            // This is a 31-multiplier hash of the round fields; for example, state 2 with 4
            // players gives 2*31+4 = 66, and Generated true then gives 66*31+1 = 2047.
            int hash = (int)state;
            hash = hash * 31 + currentRoom.PlayerCount;
            hash = hash * 31 + (level.Generated ? 1 : 0);
            hash = hash * 31 + (restarting ? 1 : 0);
            hash = hash * 31 + (restartingDone ? 1 : 0);
            hash = hash * 31 + (outroStart ? 1 : 0);
            hash = hash * 31 + (loadCompleted ? 1 : 0);
            // Each live player adds its view ID and both confirmation flags, so a player joining,
            // leaving or confirming changes the hash.
            if (players != null)
                foreach (var player in players)
                    if (player)
                    {
                        var view = player.GetComponent<PhotonView>();
                        hash = hash * 31 + (view ? view.ViewID : 0);
                        hash = hash * 31 + (RuntimeSupport.Get<bool>(player, "levelAnimationCompleted") ? 1 : 0);
                        hash = hash * 31 + (RuntimeSupport.Get<bool>(player, "outroDone") ? 1 : 0);
                    }
            // During Load, Start or an unfinished restart, the report repeats every 15 s even when
            // the hash is unchanged.
            bool exceptional = state is GameDirector.gameState.Load or GameDirector.gameState.Start ||
                (restarting && !restartingDone);
            bool changed = !roundObserved || previousRoundHash != hash;
            if (changed || (exceptional && now >= nextRoundReport))
            {
                previousRoundHash = hash;
                roundObserved = true;
                nextRoundReport = now + WaitReportSeconds;
                // The roster is rebuilt only when a report is written, using the same player
                // filter as the hash loop.
                rosterText.Length = 0;
                if (players != null)
                    foreach (var player in players)
                        if (player)
                        {
                            var view = player.GetComponent<PhotonView>();
                            if (rosterText.Length > 0) rosterText.Append(" | ");
                            rosterText.Append("ator=")
                                .Append(view ? view.OwnerActorNr : 0)
                                .Append(",view=").Append(view ? view.ViewID : 0)
                                .Append(",cargaAck=")
                                .Append(RuntimeSupport.Get<bool>(player, "levelAnimationCompleted"))
                                .Append(",saidaAck=")
                                .Append(RuntimeSupport.Get<bool>(player, "outroDone"));
                        }
                log?.LogInfo("Partida observada: " + (changed ? "marco nativo" : "espera por pelo menos 15 s") +
                    "; estadoLocal=" + state + "; Generated=" + level.Generated +
                    "; cargaUILocal=" + loadCompleted + "; saidaSolicitada=" + outroStart +
                    "; reiniciando=" + restarting + "; reinicioConcluido=" + restartingDone +
                    "; sala=" + currentRoom.PlayerCount + "; avatares=[" + rosterText +
                    "]; ACKs observados no host não confirmam movimento ou Main remoto");
            }

            var extraction = RoundDirector.instance;
            if (!extraction) return;
            var points = RuntimeSupport.Get<List<GameObject>>(extraction, "extractionPointList");
            if (points is null) return;
            foreach (var entry in points)
            {
                // Destroyed entries and points belonging to another scene than the tracked
                // generator are skipped.
                if (!entry || entry!.scene != level.gameObject.scene) continue;
                var point = entry.GetComponent<ExtractionPoint>();
                if (!point) continue;
                int id = point.GetInstanceID();
                var pointState = RuntimeSupport.Get<ExtractionPoint.State>(point, "currentState");
                var pointNext = RuntimeSupport.Get<ExtractionPoint.State>(point, "stateSetTo");
                bool pointSetting = RuntimeSupport.Get<bool>(point, "settingState");
                // A point counts as new when it has no entry, its stored reference differs, or its
                // state, scheduled state or setting flag changed.
                bool newState = !extractionObservations.TryGetValue(id, out var extractionPrevious) ||
                    extractionPrevious.Point != point ||
                    extractionPrevious.State != pointState ||
                    extractionPrevious.Scheduled != pointNext ||
                    extractionPrevious.Setting != pointSetting;
                // These states, or a pending state change, count as worth repeating while they
                // last.
                bool exceptionalExtraction = pointState is ExtractionPoint.State.Warning or
                    ExtractionPoint.State.Cancel or ExtractionPoint.State.Extracting or
                    ExtractionPoint.State.Complete or ExtractionPoint.State.Surplus or
                    ExtractionPoint.State.TaxReturn ||
                    pointSetting;
                // An unchanged point is logged again only if its state is exceptional and its 15 s
                // repeat time has passed.
                if (!newState && (!exceptionalExtraction || now < extractionPrevious.NextReport)) continue;
                // Since is kept across repeats, so desdeMarco shows time in the current state; for
                // example, a point entering Extracting at 100 s logs 15.0s on its repeat at 115 s.
                double since = newState ? now : extractionPrevious.Since;
                extractionObservations[id] = new ExtractionObservation
                {
                    Point = point,
                    State = pointState,
                    Scheduled = pointNext,
                    Setting = pointSetting,
                    Since = since,
                    NextReport = now + WaitReportSeconds,
                };
                var view = point.GetComponent<PhotonView>();
                log?.LogInfo("Extração observada: view=" + (view ? view!.ViewID : 0) +
                    "; estado=" + pointState + "; proximo=" + pointNext +
                    "; aguardandoRPC=" + pointSetting + "; desdeMarco=" + Seconds(now - since) +
                    "; timer=" + RuntimeSupport.Get<float>(point, "stateTimer").ToString("0.00", CultureInfo.InvariantCulture) +
                    "; executando=" + point.isActiveAndEnabled + "; escalaTempo=" +
                    Time.timeScale.ToString("0.00", CultureInfo.InvariantCulture) +
                    "; valor=" + RuntimeSupport.Get<int>(extraction, "currentHaul") +
                    "; meta=" + point.haulGoal + "; concluidas=" +
                    RuntimeSupport.Get<int>(extraction, "extractionPointsCompleted") +
                    "/" + RuntimeSupport.Get<int>(extraction, "extractionPoints"));
            }
        }
        catch (Exception exc)
        {
            // Round and extraction reads stop until the next ResetObservation; generation
            // observation in Tick continues.
            roundReadFailed = true;
            log?.LogWarning("Observação da partida interrompida: " + exc.GetType().Name +
                ". Estados nativos preservados.");
        }
    }

    /// <summary>
    /// Formats with invariant culture and one decimal, for example 12.34 becomes "12.3s"; the -1
    /// sentinel becomes "não observado".
    /// </summary>
    private static string Seconds(double value)
    {
        return value < 0.0
            ? "não observado"
            : value.ToString("0.0", CultureInfo.InvariantCulture) + "s";
    }

    /// <summary>
    /// This does nothing without a logger; summary adds the first-milestone times, each of which
    /// may be "não observado".
    /// </summary>
    private static void Write(string reason, double elapsed, Observation value, bool summary)
    {
        if (log is null)
            return;
        var message = new StringBuilder()
            .Append("Geração observada: ").Append(reason)
            .Append("; desdePrimeiraObservação=").Append(Seconds(elapsed))
            .Append("; etapa=").Append(value.State)
            .Append("; módulos=").Append(value.Spawned).Append('/').Append(value.Target)
            .Append("; navEstado=").Append(value.NavState).Append("; navPronto=").Append(value.NavReady)
            .Append("; mapa=").Append(value.MapPresent ? value.MapReady.ToString() : "ausente")
            .Append("; íconesProntos=").Append(value.IconsReady)
            .Append("; Generated=").Append(value.Generated)
            .Append("; sala=").Append(value.RoomPlayers)
            .Append("; confirmaçõesMódulos=").Append(value.ModuleAcks)
            .Append("; confirmaçõesSpawn=").Append(value.SpawnAcks);
        if (summary)
            message.Append("; primeirosMarcos Load=").Append(Seconds(loadAt))
                .Append(", módulos=").Append(Seconds(modulesAt))
                .Append(", nav=").Append(Seconds(navAt))
                .Append(", mapa=").Append(Seconds(mapAt))
                .Append(", ícones=").Append(Seconds(iconsAt))
                .Append("; amostragem=0,5s; confirmações são contagens locais, não prova de movimento remoto");
        log.LogInfo(message.ToString());
    }

    /// <summary>
    /// This writes the last stored sample only when a generation is tracked and unfinished, reads
    /// have not failed and at least one sample was taken.
    /// </summary>
    private static void EndObservation(double now, string reason)
    {
        if (tracked is not null && !finished && !failedRead && previous.Target != int.MinValue)
            Write("observação encerrada: " + reason, now - started, previous, false);
    }

    /// <summary>
    /// Clears per-generation and per-round state but keeps scene, room, nextPoll and the bindings,
    /// so Tick keeps working afterwards.
    /// </summary>
    private static void ResetObservation()
    {
        tracked = null; finished = failedRead = false;
        loadAt = modulesAt = navAt = mapAt = iconsAt = -1.0;
        started = nextWaitReport = 0.0;
        roundReadFailed = roundObserved = false;
        previousRoundHash = 0;
        nextRoundReport = 0.0;
        extractionObservations.Clear();
        rosterText.Length = 0;
        previous = new Observation { Target = int.MinValue };
    }

    /// <summary>
    /// This also clears bindings and the logger, so Tick does nothing until Initialize succeeds
    /// again.
    /// </summary>
    public static void Shutdown()
    {
        enabled = false;
        ResetObservation();
        // Resetting to the sentinel makes the first Tick after reinitialization treat the scene as
        // changed.
        scene = int.MinValue;
        room = null;
        nextPoll = 0.0;
        navStateField = null;
        spawnAcksField = null;
        moduleAcksField = null;
        targetField = null;
        spawnedField = null;
        navReady = null;
        mapReady = null;
        iconsReady = null;
        log = null;
    }
}
