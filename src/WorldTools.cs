/*
 * Host-only world controls live in a tabbed panel. DrawPanel draws one of four sections, and their
 * buttons call private actions that check for a host in a ready level, act through the game's own
 * calls and report through RuntimeSupport.Status. Tick must run every frame: it clears state when
 * the room, host role or scene changes, rescans monsters and loose objects every half second,
 * renews each active override and steps the valuable reveal. Risky buttons need two clicks,
 * tracked in the shared confirm field. Initialize records the starting scene, room and role, and
 * Shutdown turns every mode off and releases a paused director.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace RepoGeral
{
    /// <summary>
    /// Host controls of the "Mapa" tab (page 6): phase and map, valuables and extractions,
    /// monsters and objects, team balance. Every action is host only and goes through the game's
    /// own calls; the continuous effects are short overrides renewed by Tick, so they lapse on
    /// their own within half a second once switched off.
    /// </summary>
    internal static class WorldTools
    {
        /// <summary>
        /// Tab labels in display order; DrawPanel maps 0 to 2 to their draw methods and anything
        /// else to the balance tab.
        /// </summary>
        private static readonly string[] Sections = { "Fase e mapa", "Valores e extrações", "Monstros e objetos", "Saldo" };
        private const string NotReady = "Entre na sua partida e aguarde o mapa carregar.";
        private const string BalanceHint = "Digite o saldo total desejado, de 0 a 100.000.000.";
        private const string PhaseHint = "Digite um número inteiro de 1 a 100.";
        /// <summary>
        /// Inclusive upper bound shared by parsing and the hint text.
        /// </summary>
        internal const int MaximumBalance = 100000000;
        /// <summary>
        /// mapIndex −1 means no map is picked; scene starts at int.MinValue, so a Tick before
        /// Initialize treats the scene as new.
        /// </summary>
        private static int section, mapIndex = -1, scene = int.MinValue;
        /// <summary>
        /// Compared on each Tick; a change in either turns off every mode.
        /// </summary>
        private static object room; private static bool wasHost;
        /// <summary>
        /// confirm holds the armed action's key, empty when none; phaseText stays null until the
        /// phase tab fills it.
        /// </summary>
        private static string confirm = "", balanceText = "", phaseText;
        // Monster and object modes. Freeze and chase suspension end with the scene; the spawn and
        // object modes last until the room or the host role changes.
        private static bool freezeAll, pacifyAll, pauseSpawns, keepActive, keepCharged, zeroGravity;
        /// <summary>
        /// Results of the last scan, left empty when no mode needs them.
        /// </summary>
        private static Enemy[] enemies = new Enemy[0];
        private static PhysGrabObject[] objects = new PhysGrabObject[0];
        /// <summary>
        /// Unscaled-time deadlines, one for each renewal and for the reveal steps.
        /// </summary>
        private static float nextScan, nextFreeze, nextPacify, nextSpawnPass, nextBattery, nextGravity, nextReveal;
        /// <summary>
        /// Filled once when a reveal starts and consumed from its end; revealed counts this
        /// reveal's discoveries for the status text.
        /// </summary>
        private static readonly List<ValuableObject> revealQueue = new List<ValuableObject>();
        private static bool revealing; private static int revealed;
        /// <summary>
        /// The director whose flag this class set, so a release undoes only that one even after a
        /// new director appears.
        /// </summary>
        private static EnemyDirector pausedDirector;

        public static void Initialize(ConfigFile config, ManualLogSource logger)
        {
            // Recording the current state keeps the first Tick from treating the starting room,
            // role or scene as a change.
            scene = SceneManager.GetActiveScene().handle; room = PhotonNetwork.CurrentRoom; wasHost = RuntimeSupport.IsHost;
        }

        /// <summary>
        /// A generated level (truck, shop and arena included) in the Main state, as host.
        /// </summary>
        private static bool Ready
        {
            // Every manager may be missing between scenes, so each is checked; Unity's bool
            // conversion makes destroyed objects count as missing.
            get { return RuntimeSupport.IsHost && RunManager.instance && !SemiFunc.MenuLevel() && LevelGenerator.Instance && LevelGenerator.Instance.Generated && GameDirector.instance && GameDirector.instance.currentState == GameDirector.gameState.Main; }
        }
        /// <summary>
        /// A level change already requested, or the network session closing.
        /// </summary>
        private static bool Transitioning
        {
            // True while a level change is under way, so phase actions refuse to request a second
            // one; restarting is read from RunManager by name.
            get { return RuntimeSupport.NetworkSessionEnding || (RunManager.instance && RuntimeSupport.Get<bool>(RunManager.instance, "restarting")); }
        }

        /// <summary>
        /// Clamping keeps section a valid index, and switching tabs drops any armed confirmation.
        /// </summary>
        public static void SelectSection(int index) { section = Mathf.Clamp(index, 0, Sections.Length - 1); confirm = ""; }

        public static void Tick()
        {
            int currentScene = SceneManager.GetActiveScene().handle; bool host = RuntimeSupport.IsHost;
            // Joining another room, leaving one, or gaining or losing the host role turns off the
            // lasting modes and releases a paused director, so no override carries into a game
            // this client no longer hosts.
            if (room != PhotonNetwork.CurrentRoom || wasHost != host)
            {
                room = PhotonNetwork.CurrentRoom; wasHost = host;
                pauseSpawns = keepActive = keepCharged = zeroGravity = false; ReleaseSpawns(); ResetScene();
            }
            // A scene change clears only scene-bound state: freeze, chase suspension, the reveal,
            // picks and the phase text.
            if (scene != currentScene) { scene = currentScene; ResetScene(); }
            // Outside a ready level nothing is renewed, so the short overrides run out; a running
            // reveal is dropped, not resumed later.
            if (!Ready) { if (revealing) { revealing = false; revealQueue.Clear(); } return; }
            // Unscaled time, so a paused or slowed game doesn't stretch the renewal periods.
            float now = Time.unscaledTime;
            if (now >= nextScan)
            {
                nextScan = now + 0.5f;
                // Rescanning every 0.5 s picks up monsters and objects that appeared since the
                // last scan.
                enemies = freezeAll || pacifyAll ? SceneObjectIndex.Population<Enemy>().Where(e => e && e.gameObject.activeInHierarchy).ToArray() : new Enemy[0];
                objects = zeroGravity ? SceneObjectIndex.Population<PhysGrabObject>().Where(Loose).ToArray() : new PhysGrabObject[0];
            }
            // A 0.5 s freeze renewed every 0.3 s, and 0.35 s chase and vision blocks renewed every
            // 0.1 s, as TargetTools does for one monster.
            if (freezeAll && now >= nextFreeze) { nextFreeze = now + 0.3f; foreach (Enemy e in enemies) if (e && e.gameObject.activeInHierarchy) e.Freeze(0.5f); }
            if (pacifyAll && now >= nextPacify)
            {
                nextPacify = now + 0.1f;
                foreach (Enemy e in enemies)
                {
                    if (!e || !e.gameObject.activeInHierarchy) continue;
                    e.DisableChase(0.35f); EnemyVision vision = e.GetComponent<EnemyVision>(); if (vision) vision.DisableVision(0.35f);
                    // A monster already chasing is also set straight to Roaming.
                    if (TargetTools.IsChasing(e)) e.CurrentState = EnemyState.Roaming;
                }
            }
            // Both spawn modes share one pass every 0.5 s; HoldSpawns checks each flag on its own.
            if ((pauseSpawns || keepActive) && now >= nextSpawnPass) { nextSpawnPass = now + 0.5f; HoldSpawns(); }
            if (keepCharged && now >= nextBattery) { nextBattery = now + 0.5f; Recharge(); }
            // 0.3 s of zero gravity renewed every 0.1 s, so it ends within 0.3 s of switching off;
            // objects that died since the scan are skipped.
            if (zeroGravity && now >= nextGravity) { nextGravity = now + 0.1f; foreach (PhysGrabObject o in objects) if (o && !o.dead) o.OverrideZeroGravity(0.3f); }
            if (revealing && now >= nextReveal)
            {
                // Four valuables per 0.25 s step: 20 hidden valuables take five steps, about one
                // second.
                nextReveal = now + 0.25f;
                // A failing step ends the reveal, so a missing native call is logged once by the
                // module runner instead of every step.
                try { StepReveal(); }
                catch { revealing = false; revealQueue.Clear(); RuntimeSupport.Status = "Revelação cancelada; descobertas já feitas foram mantidas."; throw; }
            }
        }

        private static void ResetScene()
        {
            // nextScan 0 makes the next ready Tick rescan at once; a null phaseText refills the
            // phase field with the new scene's number.
            freezeAll = pacifyAll = revealing = false; revealQueue.Clear(); confirm = ""; mapIndex = -1; phaseText = null;
            enemies = new Enemy[0]; objects = new PhysGrabObject[0]; nextScan = 0f;
        }
        /// <summary>
        /// Loose objects only: no player bodies and nothing belonging to a monster.
        /// </summary>
        private static bool Loose(PhysGrabObject o) { return o && !o.dead && o.gameObject.activeInHierarchy && !RuntimeSupport.Get<bool>(o, "isPlayer") && !o.GetComponentInParent<EnemyParent>(); }

        /// <summary>
        /// The first click arms an action, the second runs it; another action re-arms.
        /// </summary>
        private static void Confirm(string action, Action operation)
        {
            // Example: the first click on "ir à loja" arms it and the second runs it; a click on
            // "ir à arena" in between arms the arena, so the shop needs two clicks again. confirm
            // is cleared before the run, so a throwing action leaves nothing armed.
            if (confirm != action) { confirm = action; return; }
            confirm = ""; operation();
        }

        // ---- Fase e mapa ----
        private static void ChangePhase(bool completedLevel, bool levelFailed, RunManager.ChangeLevelType type, string done)
        {
            RuntimeSupport.RequireHost();
            if (!Ready) throw new InvalidOperationException(NotReady);
            if (Transitioning) throw new InvalidOperationException("Aguarde a fase estabilizar para voltar ao lobby.");
            // The reveal stops first because its queue belongs to the scene being left; the status
            // changes only after ChangeLevel returns, so a throw keeps the old one.
            revealing = false; revealQueue.Clear();
            RunManager.instance.ChangeLevel(completedLevel, levelFailed, type);
            RuntimeSupport.Status = done;
        }
        private static void BackToLobby()
        {
            RuntimeSupport.RequireHost();
            // Checked before ChangePhase, so inside the arena this message is the one shown.
            if (SemiFunc.RunIsArena()) throw new InvalidOperationException("O retorno ao lobby fica disponível fora da arena.");
            ChangePhase(false, false, RunManager.ChangeLevelType.LobbyMenu, "Retornando a equipe ao lobby…");
        }
        /// <summary>
        /// The chosen level becomes the current one and the phase is reloaded, so the whole team
        /// loads it through the game's own level change.
        /// </summary>
        private static void OpenSelectedMap()
        {
            RuntimeSupport.RequireHost();
            List<Level> levels = RunManager.instance ? RunManager.instance.levels : null;
            // The index is checked against the current list, since the list or the level may
            // change after picking.
            if (levels == null || mapIndex < 0 || mapIndex >= levels.Count || !levels[mapIndex]) throw new ArgumentException("Selecione e confirme para trocar com a equipe.");
            if (!Ready) throw new InvalidOperationException(NotReady);
            if (Transitioning) throw new InvalidOperationException("Aguarde a fase estabilizar para voltar ao lobby.");
            Level level = levels[mapIndex];
            RunManager.instance.levelCurrent = level;
            ChangePhase(false, false, RunManager.ChangeLevelType.Normal, "Abrir mapa selecionado · " + VisualTools.LocalizedLevelName(level));
        }
        /// <summary>
        /// Phase N means N − 1 completed levels, kept in the run counter and in the saved run stats.
        /// </summary>
        private static void ApplyPhase()
        {
            RuntimeSupport.RequireHost();
            int phase;
            // NumberStyles.None takes digits only, so "+3" or "3.0" fail. Example: "5" sets
            // levelsCompleted 4 and runStats level 4.
            if (!int.TryParse((phaseText ?? "").Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out phase) || phase < 1 || phase > 100) throw new ArgumentException(PhaseHint);
            if (!Ready) throw new InvalidOperationException(NotReady);
            RunManager.instance.levelsCompleted = phase - 1;
            // Without run stats only the counter changes; StatSyncAll runs after both writes.
            Dictionary<string, int> run = RunStats(); if (run != null) run["level"] = phase - 1;
            SemiFunc.StatSyncAll();
            RuntimeSupport.Status = "Número da fase · " + phase;
        }

        // ---- Valores e extrações ----
        private static bool Hidden(ValuableObject v) { return v && v.gameObject.activeInHierarchy && !v.discovered && !RuntimeSupport.Get<bool>(v, "committedToExtraction"); }
        private static void ToggleReveal()
        {
            RuntimeSupport.RequireHost();
            // A click while revealing cancels; valuables already discovered stay discovered.
            if (revealing) { revealing = false; revealQueue.Clear(); RuntimeSupport.Status = "Revelação cancelada; descobertas já feitas foram mantidas."; return; }
            if (!Ready || !SemiFunc.RunIsLevel()) throw new InvalidOperationException(NotReady);
            // Valuables that appear after this point aren't added.
            revealQueue.Clear(); revealQueue.AddRange(SceneObjectIndex.Population<ValuableObject>().Where(Hidden));
            if (revealQueue.Count == 0) { RuntimeSupport.Status = "Todos os valores disponíveis já foram descobertos."; return; }
            // nextReveal 0 makes the first step run on the next ready Tick.
            revealing = true; revealed = 0; nextReveal = 0f; RuntimeSupport.Status = "Revelação iniciada.";
        }
        /// <summary>
        /// Up to 4 valuables per step, every 0.25 s, through the game's discovery (an RPC to every
        /// player in multiplayer, held back while the send queue is under pressure).
        /// </summary>
        private static void StepReveal()
        {
            for (int budget = 4; budget > 0 && revealQueue.Count > 0; )
            {
                ValuableObject v = revealQueue[revealQueue.Count - 1];
                // Under send pressure in multiplayer the step stops without removing the entry, so
                // it is retried 0.25 s later.
                if (Hidden(v) && SemiFunc.IsMultiplayer() && !NativeSendPressure.MayStart()) break;
                revealQueue.RemoveAt(revealQueue.Count - 1);
                // Entries that stopped being hidden are dropped without using budget, so one step
                // can remove more than four.
                if (!Hidden(v)) continue;
                v.Discover(); revealed++; budget--;
            }
            if (revealQueue.Count > 0) { RuntimeSupport.Status = "Revelando valores: " + revealed + " · restantes " + revealQueue.Count; return; }
            // An empty queue ends the reveal; zero discoveries means everything was found some
            // other way meanwhile.
            revealing = false;
            RuntimeSupport.Status = revealed > 0 ? revealed + " valores revelados nos mapas da equipe." : "Todos os valores disponíveis já foram descobertos.";
        }
        /// <summary>
        /// The round's own unlock, sent to everyone. Refused while an extraction is active, since
        /// the others stay locked only until it completes.
        /// </summary>
        private static void UnlockExtractions()
        {
            RuntimeSupport.RequireHost(); if (!Ready || !RoundDirector.instance) throw new InvalidOperationException(NotReady);
            if (RuntimeSupport.Get<bool>(RoundDirector.instance, "extractionPointActive")) throw new InvalidOperationException("Já existe uma extração ativa; conclua-a antes de abrir outra.");
            // Only the number of locked points is used; with none, nothing is sent and the status
            // shows 0.
            int count = SceneObjectIndex.Population<ExtractionPoint>().Count(p => p && RuntimeSupport.Get<bool>(p, "isLocked"));
            if (count > 0)
            {
                PhotonView view = RoundDirector.instance.GetComponent<PhotonView>();
                // In multiplayer the RPC reaches everyone, host included; offline or without a
                // view the method runs directly with an empty message info.
                if (SemiFunc.IsMultiplayer() && view) view.RPC("ExtractionPointsUnlockRPC", RpcTarget.All);
                else RoundDirector.instance.ExtractionPointsUnlockRPC(default(PhotonMessageInfo));
            }
            RuntimeSupport.Status = "Destravar extrações · " + count;
        }

        // ---- Monstros e objetos ----
        private static Enemy[] LiveEnemies() { return SceneObjectIndex.Population<Enemy>().Where(e => e && e.gameObject.activeInHierarchy).ToArray(); }
        /// <summary>
        /// Only the two flags are cleared; the last freeze and chase blocks run out within 0.5 s
        /// and 0.35 s.
        /// </summary>
        private static void Reactivate() { RuntimeSupport.RequireHost(); freezeAll = pacifyAll = false; RuntimeSupport.Status = "Comportamento normal retomado."; }
        /// <summary>
        /// Every monster that can investigate (not chasing) gets the host's position as its point.
        /// </summary>
        private static void Attract()
        {
            RuntimeSupport.RequireHost(); if (!Ready || !RuntimeSupport.LocalPlayer) throw new InvalidOperationException(NotReady);
            Vector3 point = RuntimeSupport.LocalPlayer.transform.position;
            foreach (Enemy e in LiveEnemies()) e.SetInvestigate(point);
            RuntimeSupport.Status = "Monstros compatíveis receberam um ponto de investigação.";
        }
        private static void RemoveMonsters()
        {
            RuntimeSupport.RequireHost(); if (!Ready) throw new InvalidOperationException(NotReady);
            // With "keep active" on, the next spawn pass zeroes their timers, so they come back at
            // once.
            foreach (EnemyParent parent in SceneObjectIndex.Population<EnemyParent>()) if (parent && parent.Spawned) parent.Despawn();
            RuntimeSupport.Status = "Monstros retirados; podem retornar pelo diretor se não estiver pausado.";
        }
        /// <summary>
        /// Enough damage for the remaining health through the game's own hurt path (the same sum
        /// PersonalTools uses); fully resistant monsters are left alone.
        /// </summary>
        private static void KillMonsters()
        {
            RuntimeSupport.RequireHost(); if (!Ready) throw new InvalidOperationException(NotReady);
            int count = 0;
            foreach (Enemy e in LiveEnemies())
            {
                EnemyHealth health = e.GetComponent<EnemyHealth>();
                if (!health || health.dead || health.healthCurrent <= 0 || health.damageResistance >= 1f) continue;
                // Damage is health over (1 − resistance), rounded up, plus one: 50 health at 0.5
                // resistance gives ceil(100) + 1 = 101.
                health.Hurt(Mathf.CeilToInt(health.healthCurrent / Mathf.Max(0.0001f, 1f - health.damageResistance)) + 1, Vector3.zero); count++;
            }
            RuntimeSupport.Status = "Eliminar todos os monstros · " + count;
        }
        /// <summary>
        /// Pausing holds the director's spawn flag; keeping monsters active ends the countdown of
        /// every despawned one, so the director brings it straight back.
        /// </summary>
        private static void HoldSpawns()
        {
            // Set again on every pass, and the director is remembered so ReleaseSpawns can undo
            // it.
            if (pauseSpawns && EnemyDirector.instance) { EnemyDirector.instance.spawnPaused = true; pausedDirector = EnemyDirector.instance; }
            if (keepActive) foreach (EnemyParent parent in SceneObjectIndex.Population<EnemyParent>()) if (parent && !parent.Spawned) parent.DespawnedTimer = 0f;
        }
        /// <summary>
        /// Clears the spawn flag only on the director this class paused.
        /// </summary>
        private static void ReleaseSpawns() { if (pausedDirector) pausedDirector.spawnPaused = false; pausedDirector = null; }
        private static int Recharge()
        {
            int count = 0;
            foreach (ItemBattery battery in SceneObjectIndex.Population<ItemBattery>())
                if (battery && !battery.isUnchargable && battery.batteryLife < 99.9f) { battery.ReceiveCharge(100f); count++; }
            return count;
        }
        private static void RechargeNow() { RuntimeSupport.RequireHost(); if (!Ready) throw new InvalidOperationException(NotReady); RuntimeSupport.Status = "Recarregar agora · " + Recharge(); }

        // ---- Saldo ----
        private static Dictionary<string, int> RunStats()
        {
            if (!StatsManager.instance) return null;
            // Read by field name; a missing manager, dictionary or runStats group gives null,
            // which callers treat as not ready.
            IDictionary<string, Dictionary<string, int>> groups = RuntimeSupport.Get<IDictionary<string, Dictionary<string, int>>>(StatsManager.instance, "dictionaryOfDictionaries");
            Dictionary<string, int> run; return groups != null && groups.TryGetValue("runStats", out run) ? run : null;
        }
        /// <summary>
        /// Only ASCII digits, 0 to 100,000,000: no sign, separators, decimals or exponents.
        /// </summary>
        internal static bool TryParseBalance(string text, out int value)
        {
            value = 0; text = (text ?? "").Trim(); long parsed;
            // The digit test rejects signs, spaces and non-ASCII digits before parsing; parsing as
            // long lets "999999999999" fail the range test instead of overflowing. "1500" gives
            // 1500, "1.500" and "100000001" give false.
            if (text.Length == 0 || text.Any(c => c < '0' || c > '9') || !long.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out parsed) || parsed > MaximumBalance) return false;
            value = (int)parsed; return true;
        }
        private static void ApplyBalance()
        {
            RuntimeSupport.RequireHost();
            int value; if (!TryParseBalance(balanceText, out value)) throw new ArgumentException(BalanceHint);
            Dictionary<string, int> run = RunStats(); if (run == null) throw new InvalidOperationException(NotReady);
            // The currency is replaced, not added to, and synced at once.
            run["currency"] = value; SemiFunc.StatSyncAll();
            RuntimeSupport.Status = "Saldo atualizado.";
        }

        // ---- Painel ----
        private static void ConfirmButton(string action, string label, string armed, Action operation, bool enabled = true)
        {
            // While armed, the button shows its armed label; every click goes through Confirm.
            HudTheme.Button(confirm == action ? armed : label, () => Confirm(action, operation), enabled, false, true);
        }
        public static void DrawPanel()
        {
            HudTheme.Section("Controles do anfitrião");
            // Outside a ready level only the notice is drawn, so no action can start from here.
            if (!Ready) { HudTheme.Notice(NotReady, true); return; }
            // A changed tab goes through SelectSection, which clears any confirmation.
            int chosen = HudTheme.Tabs(section, Sections); if (chosen != section) SelectSection(chosen);
            if (section == 0) DrawPhase(); else if (section == 1) DrawValuables(); else if (section == 2) DrawMonsters(); else DrawBalance();
            // Shown whenever an action is armed, whichever tab armed it.
            if (confirm != "") HudTheme.Notice("Repita o clique para confirmar uma troca.", true);
        }
        private static void DrawPhase()
        {
            // busy disables the phase buttons while a level change is under way.
            bool arena = SemiFunc.RunIsArena(), busy = Transitioning;
            HudTheme.BeginCard(); HudTheme.Section("Trocar de fase");
            ConfirmButton("voltar ao lobby com a equipe", "Voltar ao lobby", "Confirmar volta ao lobby", BackToLobby, !arena);
            HudTheme.Hint(arena ? "O retorno ao lobby fica disponível fora da arena." : "Encerra a fase atual e retorna a equipe à sala de espera. Não conta como extração concluída.");
            GUILayout.BeginHorizontal();
            ConfirmButton("avançar a fase", "Próxima fase", "Confirmar avanço", () => ChangePhase(true, false, RunManager.ChangeLevelType.Normal, "Próxima fase"), !busy);
            ConfirmButton("reiniciar a fase", "Reiniciar fase", "Confirmar reinício", () => ChangePhase(false, false, RunManager.ChangeLevelType.Normal, "Reiniciar fase"), !busy);
            GUILayout.EndHorizontal(); GUILayout.BeginHorizontal();
            ConfirmButton("ir à loja", "Ir à loja", "Confirmar loja", () => ChangePhase(false, false, RunManager.ChangeLevelType.Shop, "Ir à loja"), !busy && !SemiFunc.RunIsShop());
            ConfirmButton("ir à arena", "Ir à arena", "Confirmar arena", () => ChangePhase(false, false, RunManager.ChangeLevelType.Arena, "Ir à arena"), !busy && !arena);
            GUILayout.EndHorizontal(); HudTheme.EndCard();

            HudTheme.BeginCard(); HudTheme.Section("Escolher mapa", "Selecione e confirme para trocar com a equipe.");
            // A null list is drawn as empty, which leaves the open button disabled.
            List<Level> levels = RunManager.instance.levels ?? new List<Level>();
            if (levels.Count > 0)
            {
                int picked = GUILayout.SelectionGrid(mapIndex, levels.Select(VisualTools.LocalizedLevelName).ToArray(), 2);
                // A new pick disarms a pending confirmation.
                if (picked != mapIndex) { mapIndex = picked; confirm = ""; }
            }
            ConfirmButton("trocar de mapa", "Abrir mapa selecionado", "Confirmar troca de mapa", OpenSelectedMap, !busy && mapIndex >= 0 && mapIndex < levels.Count);
            GUILayout.BeginHorizontal();
            GUILayout.Label(L.T("Número da fase"), GUILayout.Width(140));
            // Filled once per scene with the current phase, so clearing the field keeps it empty.
            if (phaseText == null) phaseText = (RunManager.instance.levelsCompleted + 1).ToString(CultureInfo.InvariantCulture);
            phaseText = RuntimeSupport.TextField("mundo.fase", phaseText, 3, GUILayout.Width(80));
            HudTheme.Button("Aplicar", ApplyPhase, true, true);
            GUILayout.EndHorizontal(); HudTheme.EndCard();
            HudTheme.Button("Bloquear novas entradas", LateJoin.BlockNewPlayers, PhotonNetwork.InRoom);
        }
        private static void DrawValuables()
        {
            HudTheme.BeginCard(); HudTheme.Section("Valores e extrações", "A descoberta aparece nos mapas de toda a equipe.");
            // Clickable while revealing even off a level, so a running reveal can always be
            // stopped.
            HudTheme.Button(revealing ? "Parar revelação" : "Revelar valores para a equipe", ToggleReveal, revealing || SemiFunc.RunIsLevel(), !revealing, revealing);
            if (revealing) HudTheme.HintRaw(L.T("Revelando valores: ") + revealed + L.T(" · restantes ") + revealQueue.Count);
            GUILayout.BeginHorizontal();
            HudTheme.Button("Destravar extrações", UnlockExtractions);
            HudTheme.Button("Ativar extração", CartTools.OpenExtraction);
            GUILayout.EndHorizontal(); HudTheme.EndCard();
        }
        private static void DrawMonsters()
        {
            HudTheme.BeginCard(); HudTheme.Section("Monstros e objetos");
            bool freeze = HudTheme.Toggle(freezeAll, "Congelar todos"), pacify = HudTheme.Toggle(pacifyAll, "Suspender perseguições");
            // Switching a mode on rescans at once instead of waiting for the next scan.
            if (freeze != freezeAll || pacify != pacifyAll) { freezeAll = freeze; pacifyAll = pacify; nextScan = 0f; }
            GUILayout.BeginHorizontal();
            HudTheme.Button("Reativar monstros", Reactivate);
            HudTheme.Button("Atrair atenção", Attract);
            GUILayout.EndHorizontal(); GUILayout.BeginHorizontal();
            ConfirmButton("retirar os monstros ativos", "Retirar monstros", "Confirmar retirada", RemoveMonsters);
            ConfirmButton("eliminar todos os inimigos", "Eliminar todos os monstros", "Confirmar eliminação", KillMonsters);
            GUILayout.EndHorizontal(); HudTheme.EndCard();
            if (HudTheme.Foldout("mundo.aparecimento", "Aparecimento de monstros"))
            {
                // The two modes exclude each other and take effect at once; switching pause off
                // releases the director.
                bool pause = HudTheme.Toggle(pauseSpawns, "Pausar novos aparecimentos"), keep = HudTheme.Toggle(keepActive, "Manter monstros ativos");
                // Example: with pause on, switching keep on turns pause off, releases the
                // director, then runs a spawn pass.
                if (pause != pauseSpawns) { pauseSpawns = pause; if (pause) { keep = false; HoldSpawns(); } else ReleaseSpawns(); }
                if (keep != keepActive) { keepActive = keep; if (keep) { if (pauseSpawns) { pauseSpawns = false; ReleaseSpawns(); } HoldSpawns(); } }
            }
            if (HudTheme.Foldout("mundo.objetos", "Objetos"))
            {
                // Takes effect at Tick's next battery pass, within 0.5 s.
                keepCharged = HudTheme.Toggle(keepCharged, "Recarregar baterias");
                HudTheme.Button("Recarregar agora", RechargeNow);
                bool gravity = HudTheme.Toggle(zeroGravity, "Gravidade zero");
                // The object list is empty while the mode is off, so switching it on forces a
                // rescan.
                if (gravity != zeroGravity) { zeroGravity = gravity; nextScan = 0f; }
            }
        }
        private static void DrawBalance()
        {
            HudTheme.BeginCard(); HudTheme.Section("Saldo da equipe", BalanceHint);
            if (StatsManager.instance) HudTheme.HintRaw("$ " + StatsManager.instance.GetRunStatCurrency().ToString(CultureInfo.InvariantCulture));
            GUILayout.BeginHorizontal();
            balanceText = RuntimeSupport.TextField("mundo.saldo", balanceText, 11, GUILayout.Width(160));
            HudTheme.Button("Aplicar saldo", ApplyBalance, true, true);
            GUILayout.EndHorizontal(); HudTheme.EndCard();
        }

        public static void Shutdown()
        {
            // The room-change cleanup plus the tab and typed balance; room null makes a later Tick
            // treat the current room as new.
            pauseSpawns = keepActive = keepCharged = zeroGravity = false; ReleaseSpawns(); ResetScene(); section = 0; balanceText = ""; room = null;
        }
    }
}
