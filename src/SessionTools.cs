/*
 * Lets the local player host public rooms from the main menu, optionally starting from a copy of
 * an existing save, and adds a filter for kick events plus a diagnostics export. Initialize binds
 * the config entries and installs two Harmony prefixes, so it must run before Tick or any draw
 * method reads those entries. The draw methods render the IMGUI panels and start an async save
 * listing; Tick collects it about once a second. Buttons and the create-room popup feed
 * BeginPublic, which checks state, prepares the save, names the room and requests the lobby level.
 * Shutdown reverses the lobby-type change and the patches.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace RepoGeral {
internal static class SessionTools {
    /// <summary>
    /// Invoked by BeginPublic just before the level change; Shutdown sets it to null.
    /// </summary>
    public static Action ClosePanel;
    static ConfigEntry<string> savedName;
    /// <summary>
    /// These entries stay null until Initialize binds them.
    /// </summary>
    static ConfigEntry<bool> rememberName, prefix, savePublic, filterKick;
    static ManualLogSource log;
    static Harmony harmony;
    static string nameText = "";
    /// <summary>
    /// chosenSave holds the selected folder name; confirmSave only equals it after the first click
    /// of the two-step confirm in DrawSavePicker.
    /// </summary>
    static string chosenSave = "", confirmSave = "";
    static List<StatsManager.SaveFolder> saves = new List<StatsManager.SaveFolder>();
    /// <summary>
    /// Non-null while a listing is pending; Tick sets it back to null once the task completes,
    /// whatever the outcome.
    /// </summary>
    static Task<List<StatsManager.SaveFolder>> saveTask;
    static bool savesLoaded;
    /// <summary>
    /// StatsManager that Public was added to, tracked so that a replaced instance can be restored.
    /// </summary>
    static StatsManager saveOwner;
    /// <summary>
    /// True only when this code added Public itself, so restoring never removes an entry the game
    /// had on its own.
    /// </summary>
    static bool publicTypeAdded;
    /// <summary>
    /// Compared against unscaled time, so the one-second throttle still advances when time scale is
    /// zero.
    /// </summary>
    static float nextCheck;
    static int filteredKicks;
    static string[] conflicts = new string[0];
    static Vector2 savePickerScroll;
    static readonly Dictionary<string, string> saveLabels = new Dictionary<string, string>(StringComparer.Ordinal);

    public static void Initialize(ConfigFile config, ManualLogSource logger) {
        log = logger;
        savedName = config.Bind("Sala", "NomeLembrado", "", "Último nome escolhido para sua sala.");
        rememberName = config.Bind("Sala", "LembrarNome", true, "Preenche o nome ao criar a próxima sala.");
        prefix = config.Bind("Sala", "IdentificarRepoGeral", false, "Acrescenta [R.O.P.E] ao nome público.");
        savePublic = config.Bind("Progresso", "SalvarSalasPublicas", false, "Permite salvar também partidas públicas hospedadas por você.");
        filterKick = config.Bind("Diagnóstico", "FiltrarExpulsaoFalsa", true, "Ignora apenas avisos de expulsão enviados por jogadores sem autoridade. Não impede uma expulsão legítima ou desconexão do servidor.");
        nameText = savedName.Value;
        harmony = new Harmony("br.fensavel.repogeral.session");
        // AcceptEvent is non-public, hence the NonPublic flag; a false return from the prefix
        // skips the game's own handler for that event.
        harmony.Patch(AccessTools.Method(typeof(NetworkManager), "OnEventReceivedCustom"), prefix: new HarmonyMethod(typeof(SessionTools).GetMethod(nameof(AcceptEvent), BindingFlags.Static | BindingFlags.NonPublic)));
        // CreatePublicPrompt always returns false, so the game's create-new handler never runs and
        // the popup replaces it.
        harmony.Patch(AccessTools.Method(typeof(MenuPageServerList), nameof(MenuPageServerList.ButtonCreateNew)), prefix: new HarmonyMethod(typeof(SessionTools).GetMethod(nameof(CreatePublicPrompt), BindingFlags.Static | BindingFlags.NonPublic)));
        RefreshConflicts();
    }

    internal static void SelectImportedSave(string saveName) {
        // Accepts only a bare file name with the import prefix, so no directory parts can slip
        // into later paths. Clearing the list, task and loaded flag makes DrawSavePicker fetch a
        // fresh listing, which the import must appear in before BeginPublic can find it.
        if (string.IsNullOrEmpty(saveName) || Path.GetFileName(saveName) != saveName || !saveName.StartsWith("REPO_SAVE_ROPE_", StringComparison.Ordinal)) return;
        chosenSave = saveName;
        confirmSave = "";
        savesLoaded = false;
        saveTask = null;
        saves = new List<StatsManager.SaveFolder>();
        saveLabels.Clear();
    }

    static bool CreatePublicPrompt(MenuPageServerList __instance) {
        // While a server search is running the click is swallowed and nothing opens.
        if (RuntimeSupport.Get<bool>(__instance, "searchInProgress")) return false;
        string initial = rememberName.Value ? savedName.Value : "";
        // On confirm the typed text replaces nameText and BeginPublic runs with whatever save is
        // currently selected, so a popup created room can still continue a save picked in the
        // panel.
        MenuManager.instance.PagePopUpTextInput("Criar sala", null, new Color(1f, 0.55f, 0f), "Nome da sala", null, initial, "Criar", null, false, 60, false,
            text => RuntimeSupport.Safe(delegate { nameText = text; BeginPublic(chosenSave); }), null);
        return false;
    }

    /// <summary>
    /// Strips the three known tags in order, then re-adds one if the option is on. For example "
    /// [ROPE] Sala" with the option on becomes "[R.O.P.E] Sala"; "[REPO GERAL] [ROPE] x" loses both
    /// tags. The result is cut to 60 characters, tag included.
    /// </summary>
    static string RoomTitle() {
        string name = RuntimeSupport.Clean(nameText).TrimStart();
        if (string.IsNullOrWhiteSpace(nameText)) throw new ArgumentException("Digite um nome para a sala.");
        if (name.StartsWith("[REPO GERAL] ", StringComparison.OrdinalIgnoreCase)) name = name.Substring("[REPO GERAL] ".Length);
        if (name.StartsWith("[ROPE] ", StringComparison.OrdinalIgnoreCase)) name = name.Substring("[ROPE] ".Length);
        if (name.StartsWith("[R.O.P.E] ", StringComparison.OrdinalIgnoreCase)) name = name.Substring("[R.O.P.E] ".Length);
        name = name.Trim(); if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("Digite um nome para a sala.");
        if (prefix.Value) name = "[R.O.P.E] " + name;
        return name.Length <= 60 ? name : name.Substring(0, 60);
    }

    static void BeginPublic(string saveName) {
        // Refuses to run outside the menu level, inside a room, during a restart or before the
        // game managers exist.
        if (PhotonNetwork.InRoom || !SemiFunc.MenuLevel() || !RunManager.instance || !GameManager.instance || !StatsManager.instance ||
            RuntimeSupport.Get<bool>(RunManager.instance, "restarting"))
            throw new InvalidOperationException("Crie a sala no menu principal, fora de outra partida.");
        string title = RoomTitle();
        if (!string.IsNullOrEmpty(saveName)) {
            // Only entries from the last loaded listing qualify, so a save must be listed and
            // valid before it can be hosted.
            StatsManager.SaveFolder save = saves.FirstOrDefault(s => s.name == saveName && s.isValid);
            if (save == null || Path.GetFileName(save.name) != save.name) throw new InvalidOperationException("Selecione um salvamento válido novamente.");
            // The save file must exist and be non-empty before progress is reset, so a vanished
            // save fails without disturbing the current state.
            string saveFile = Path.Combine(Application.persistentDataPath, "saves", save.name, save.name + ".es3");
            var info = new FileInfo(saveFile); if (!info.Exists || info.Length == 0) throw new InvalidOperationException("O salvamento não está mais disponível. Atualize a lista.");
            // Progress is reset first so the loaded save fully replaces the current run data.
            RunManager.instance.ResetProgress();
            SemiFunc.SaveFileLoad(save.name, save.backups);
            // The copy's name is a UTC timestamp with milliseconds; saveFileCurrent is switched
            // before SaveGame so the loaded data is written to the copy and the original folder is
            // not written to.
            string copyName = "REPO_SAVE_GERAL_" + DateTime.UtcNow.ToString("yyyyMMdd_HHmmss_fff");
            RuntimeSupport.Set(StatsManager.instance, "saveFileCurrent", copyName);
            StatsManager.instance.SaveGame(copyName);
            string output = Path.Combine(Application.persistentDataPath, "saves", copyName, copyName + ".es3");
            // If the copy was not written, the room is not created.
            var outputInfo = new FileInfo(output); if (!outputInfo.Exists || outputInfo.Length == 0) throw new InvalidOperationException("Não foi possível gravar a cópia do salvamento. A sala não foi criada.");
            // Turns public saving on so the copy keeps being saved while hosted publicly.
            savePublic.Value = true;
        } else {
            RunManager.instance.ResetProgress(); SemiFunc.SaveFileCreate();
        }
        RuntimeSupport.Set(DataDirector.instance, "networkServerName", title);
        if (rememberName.Value) savedName.Value = nameText.Trim();
        GameManager.instance.localTest = false; GameManager.instance.SetConnectRandom(true); GameManager.instance.SetLobbyType(GameManager.LobbyTypes.Public);
        // Applied here rather than waiting for Tick, so the lobby type list is ready before the
        // level changes; the selection is then cleared.
        ApplyPublicSaving(); chosenSave = confirmSave = "";
        // The panel closes before ChangeLevel; lobbyJoin is set after the level change is
        // requested.
        var close = ClosePanel; if (close != null) close(); RunManager.instance.ChangeLevel(true, false, RunManager.ChangeLevelType.LobbyMenu); RuntimeSupport.Set(RunManager.instance, "lobbyJoin", true);
    }

    public static void Tick() {
        // Throttles the body to at most once per second.
        if (Time.unscaledTime < nextCheck) return;
        nextCheck = Time.unscaledTime + 1f;
        ApplyPublicSaving();
        // A faulted listing reports status and logs; a cancelled one keeps the old list. Either
        // way the task is cleared and savesLoaded set, so the picker waits for a manual refresh
        // instead of retrying every frame.
        if (saveTask != null && saveTask.IsCompleted) {
            if (saveTask.IsFaulted) {
                RuntimeSupport.Status = "Não foi possível listar os salvamentos.";
                if (log != null) log.LogWarning(saveTask.Exception);
            } else if (!saveTask.IsCanceled) {
                // Keeps the first 50 valid saves by descending ordinal name, so timestamped names
                // with the same prefix list newest first.
                saves = saveTask.Result
                    .Where(s => s.isValid)
                    .OrderByDescending(s => s.name, StringComparer.Ordinal).Take(50).ToList();
                saveLabels.Clear();
                foreach (var save in saves) {
                    try {
                        // Each label is read separately so one unreadable save gets a placeholder
                        // instead of breaking the whole list.
                        saveLabels[save.name] = RuntimeSupport.Clean(StatsManager.instance.SaveFileGetTeamName(save.name)) + " · nível " + StatsManager.instance.SaveFileGetRunLevel(save.name);
                    } catch {
                        saveLabels[save.name] = "Salvamento indisponível · atualize a lista";
                    }
                }
            }
            saveTask = null; savesLoaded = true;
        }
    }

    static void ApplyPublicSaving() {
        // When the game's StatsManager is replaced, Public is taken off the old one and the new
        // one is adopted.
        if (saveOwner != StatsManager.instance) { RestorePublicSaving(); saveOwner = StatsManager.instance; }
        if (!saveOwner) return;
        // Adds Public only if missing, so publicTypeAdded marks an entry this code owns; turning
        // the option off removes only that entry.
        if (savePublic.Value && !saveOwner.savedLobbyTypes.Contains(GameManager.LobbyTypes.Public)) {
            saveOwner.savedLobbyTypes.Add(GameManager.LobbyTypes.Public); publicTypeAdded = true;
        } else if (!savePublic.Value) RestorePublicSaving();
    }
    /// <summary>
    /// A destroyed owner fails the Unity bool check and is skipped, but the flag is cleared either
    /// way.
    /// </summary>
    static void RestorePublicSaving() { if (publicTypeAdded && saveOwner) saveOwner.savedLobbyTypes.Remove(GameManager.LobbyTypes.Public); publicTypeAdded = false; }

    static void RefreshConflicts() {
        // Lists every other loaded plugin, except this mod's GUID, as cleaned name plus version,
        // sorted alphabetically.
        conflicts = BepInEx.Bootstrap.Chainloader.PluginInfos.Values.Where(p => p.Metadata.GUID != "br.fensavel.repogeral")
            .Select(p => RuntimeSupport.Clean(p.Metadata.Name) + " " + p.Metadata.Version).OrderBy(n => n).ToArray();
    }

    public static void DrawPanel() {
        HudTheme.Hint("Escolha como sua sala aparece na lista pública.");
        HudTheme.BeginCard();
        HudTheme.Section("Nome da sala", "Aparece para quem procura uma partida pública.");
        nameText = RuntimeSupport.TextField("nomeSala", nameText, 60);
        // Only the host inside a room can push a new name: it sets the room's "server_name" custom
        // property through Photon and the local server name, then remembers the raw text if
        // enabled.
        HudTheme.Button("Aplicar nome", delegate { RuntimeSupport.RequireHost(); if (!PhotonNetwork.InRoom) throw new InvalidOperationException("Entre na sua sala primeiro."); string title = RoomTitle(); var room = PhotonNetwork.CurrentRoom; var values = new Hashtable(); values.Add("server_name", title); room.SetCustomProperties(values); RuntimeSupport.Set(DataDirector.instance, "networkServerName", title); if (rememberName.Value) savedName.Value = nameText.Trim(); RuntimeSupport.Status = "Nome enviado para a lista de salas."; }, RuntimeSupport.IsHost && PhotonNetwork.InRoom, true);
        if (!RuntimeSupport.IsHost || !PhotonNetwork.InRoom) HudTheme.Hint("Para aplicar o nome, entre em uma sala hospedada por você.");
        HudTheme.EndCard();

        HudTheme.BeginCard();
        HudTheme.Section("Preferências da sala");
        // Toggles write straight to the config entries on every draw.
        rememberName.Value = HudTheme.Toggle(rememberName.Value, "Lembrar nome", "Preenche o nome da próxima sala.");
        prefix.Value = HudTheme.Toggle(prefix.Value, "Identificar o mod no nome", null);
        savePublic.Value = HudTheme.Toggle(savePublic.Value, "Salvar partidas públicas", "Salva também as partidas públicas hospedadas por você.");
        HudTheme.EndCard();
    }

    public static void DrawSavePicker() {
        HudTheme.Section("Hospedar uma continuação", "Escolha um salvamento; a nova sala usará uma cópia dele.");
        if (!SemiFunc.MenuLevel() || PhotonNetwork.InRoom) { HudTheme.Empty("Volte ao menu principal", "Saia da sala atual para criar uma nova com um salvamento."); return; }
        HudTheme.BeginCard();
        GUILayout.Label(L.T("1 · Nome da sala"));
        nameText = RuntimeSupport.TextField("nomeSalaSave", nameText, 60);
        HudTheme.EndCard();
        // && binds tighter than ||, so the listing starts automatically when nothing is loaded or
        // pending, or when the button is clicked; during the automatic start the button is not
        // drawn that frame.
        if (!savesLoaded && saveTask == null || GUILayout.Button(L.T("Atualizar salvamentos"), GUILayout.MinHeight(36))) {
            if (StatsManager.instance) saveTask = StatsManager.instance.SaveFileGetAllAsync();
        }
        // The rest of the picker is hidden until Tick collects the listing.
        if (saveTask != null) { HudTheme.Empty("Carregando salvamentos…", "A lista aparece assim que o jogo terminar a leitura."); return; }

        HudTheme.BeginCard();
        HudTheme.Section("2 · Progresso inicial", "Inclui os novos slots importados em Continuidade.");
        if (saves.Count == 0) HudTheme.Empty("Nenhum salvamento disponível", "Você ainda pode criar uma sala nova abaixo.");
        savePickerScroll = GUILayout.BeginScrollView(savePickerScroll, GUILayout.MaxHeight(220));
        // Falls back to the cleaned folder name when Tick has not produced a label for it.
        foreach (var save in saves) { string folder = save.name, label; if (!saveLabels.TryGetValue(folder, out label)) label = RuntimeSupport.Clean(folder);
            // Picking another save clears confirmSave, so the two-click confirm starts over.
            if (GUILayout.Button((chosenSave == folder ? "● " : "○ ") + label, GUILayout.MinHeight(36))) { chosenSave = folder; confirmSave = ""; }
        }
        GUILayout.EndScrollView();
        if (!string.IsNullOrEmpty(chosenSave)) {
            // The first click only arms confirmSave; the second click with the same selection
            // calls BeginPublic.
            HudTheme.Button(confirmSave == chosenSave ? "Confirmar e criar sala" : "Continuar este salvamento", delegate { if (confirmSave != chosenSave) { confirmSave = chosenSave; RuntimeSupport.Status = "Clique novamente para criar a sala com uma cópia."; return; } BeginPublic(chosenSave); }, true, true);
        }
        HudTheme.Hint("A sala será pública. O salvamento original e o slot importado permanecem preservados; nenhum mundo em andamento é transferido.");
        HudTheme.EndCard();
        // An empty save name makes BeginPublic create a fresh save file instead of copying one.
        HudTheme.Button("Criar sala do zero", delegate { BeginPublic(""); }, true, string.IsNullOrEmpty(chosenSave));
    }

    public static void DrawDiagnostics() {
        HudTheme.Hint("Informações deste computador para ajudar no teste.");
        if (HudTheme.Foldout("sala_filtro", "Proteção contra avisos falsos", initiallyOpen: false)) {
            filterKick.Value = HudTheme.Toggle(filterKick.Value, "Filtrar expulsões falsas", "Ignora avisos de quem não tem autoridade. Expulsões legítimas e desconexões continuam valendo.");
            HudTheme.Hint(filteredKicks + " avisos ignorados neste computador.");
        }
        if (HudTheme.Foldout("sala_plugins", "Mods carregados neste perfil", initiallyOpen: false)) {
            HudTheme.Button("Conferir mods locais", RefreshConflicts, true, false); HudTheme.Notice(conflicts.Length == 0 ? "Somente R.O.P.E carregado neste perfil." : "Outros mods: " + string.Join(", ", conflicts), conflicts.Length != 0);
            HudTheme.Hint("Mods que alteram a mesma função podem conflitar. Esta lista não revela os mods de outros jogadores.");
        }
        // Writes a text report under the BepInEx config folder; the name has second resolution, so
        // two exports in the same second overwrite each other. The text is UTF-8 without a byte
        // order mark.
        HudTheme.Button("Salvar diagnóstico", delegate { string dir = Path.Combine(Paths.ConfigPath, "RepoGeral", "Diagnosticos"); Directory.CreateDirectory(dir); string file = Path.Combine(dir, "teste-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + ".txt"); var info = new StringBuilder(); info.AppendLine("R.O.P.E 0.7.1"); info.AppendLine("Jogo: " + Application.version); info.AppendLine("Anfitrião: " + RuntimeSupport.IsHost); info.AppendLine("Entrada: " + LateJoin.Status); info.AppendLine("Em sala: " + PhotonNetwork.InRoom); info.AppendLine("Outros plugins locais: " + string.Join(", ", conflicts)); if (PhotonNetwork.InRoom) info.AppendLine("Jogadores: " + PhotonNetwork.CurrentRoom.PlayerCount + "/" + PhotonNetwork.CurrentRoom.MaxPlayers + "; aberta=" + PhotonNetwork.CurrentRoom.IsOpen + "; visível=" + PhotonNetwork.CurrentRoom.IsVisible);
            File.WriteAllText(file, info.ToString(), new UTF8Encoding(false)); RuntimeSupport.Status = "Diagnóstico salvo na pasta de configurações do mod."; }, true, true);
    }

    public static void Shutdown() {
        // Restores the lobby types before unpatching so no added entry outlives the mod.
        RestorePublicSaving();
        if (harmony != null) harmony.UnpatchSelf();
        saveTask = null; savesLoaded = false; chosenSave = confirmSave = "";
        ClosePanel = null;
    }

    /// <summary>
    /// Sender 0 or the master client's actor number count as authorized; with no master client
    /// master is -1, so only 0 passes.
    /// </summary>
    internal static bool AuthorizedKickSender(int sender, int master) { return sender == 0 || sender == master; }

    /// <summary>
    /// Only event code 199 is screened, and only while the filter is on and in a room; returning
    /// true lets the game handle the event normally, false drops it.
    /// </summary>
    static bool AcceptEvent(ExitGames.Client.Photon.EventData photonEvent) {
        if (photonEvent == null || photonEvent.Code != 199 || !filterKick.Value || !PhotonNetwork.InRoom) return true;
        int master = PhotonNetwork.MasterClient == null ? -1 : PhotonNetwork.MasterClient.ActorNumber;
        if (AuthorizedKickSender(photonEvent.Sender, master)) return true;
        filteredKicks++;
        if (log != null) log.LogWarning("Aviso de expulsão de remetente sem autoridade ignorado neste computador.");
        return false;
    }
}
}
