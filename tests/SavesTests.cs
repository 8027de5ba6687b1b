/*
 * Drives the plugin through text commands, clicks and key presses, then checks on-screen text, log
 * lines, Photon room state and files on disk for the lobby roster, the server list, room creation
 * and renaming, save continuation, public-match saving, the help tab, defeat handling and backups,
 * and guest progress capture and import. Every class derives from PluginTest and uses its Run,
 * Click, Screen and Logged helpers. Time moves only through explicit "frames N" commands, so many
 * checks depend on those counts. An assertion made before enough frames have run would still see
 * the previous state.
 */
using System.IO;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Pun.StandIn;
using TMPro;
using UnityEngine;
using Xunit;

namespace RepoGeral.Tests
{
    /// <summary>G7: lobby roster, server list, public rooms.</summary>
    public class LobbyRoomTests : PluginTest
    {
        /// <summary>
        /// Hosts a public room, walks the F8 panel to the room access page, sets the capacity
        /// slider and applies it, then closes with Escape. Only after that does the loop add
        /// guests. The loop adds players − 1 guests next to the host, so LobbyWith(8, 10) adds
        /// seven guests to a ten-seat room. The closing 90 frames give the lobby list time to
        /// rebuild its rows.
        /// </summary>
        void LobbyWith(int players, int capacity)
        {
            Run("host Sala public", "lobbymenu", "frames 30", "key F8", "click Sala", "click Entradas em andamento", "click Acesso à sala", "slide Lotação " + capacity, "click Aplicar lotação", "key Escape");
            for (int i = 1; i < players; i++) Run("guest G" + i);
            Run("frames 90");
        }

        /// <summary>
        /// Reads the horizontal anchor of every lobby row object and keeps the distinct values. A
        /// result of length one means the rows share one column. A result of length two means they
        /// were split into two columns.
        /// </summary>
        static float[] RowColumns() => MenuPageLobby.instance.listObjects.Select(o => ((RectTransform)o.transform).anchoredPosition.x).Distinct().ToArray();

        [Fact]
        public void LobbyRosterUsesTwoColumnsForEightPlayers()
        {
            LobbyWith(8, 10);
            Assert.Equal(8, MenuPageLobby.instance.listObjects.Count);
            // Eight rows in a ten-seat room are expected to form two columns, and the log line
            // confirms that no scroll mask was added for that count.
            Assert.Equal(2, RowColumns().Length);
            Assert.True(Logged("Lista do lobby: Photon=8, linhas nativas=8, duas colunas, sem máscara"));
        }

        [Fact]
        public void LobbyRosterScrollsAboveTwelveAndRestoresWhenTurnedOff()
        {
            GameManager.instance.maxPlayersPhoton = 16; // this game's Photon plan allows 16
            // Thirteen players is above the twelve-row threshold in the test name, so the roster
            // must switch to scrolling.
            LobbyWith(13, 16);
            // The earlier log line shows the roster seeing only seven native rows while Photon
            // already reported more players, and waiting instead of laying out a partial list. The
            // next line confirms all thirteen rows were laid out.
            Assert.True(Logged("linhas nativas=7, aguardando linhas nativas"));
            Assert.True(Logged("Photon=13, linhas nativas=13, duas colunas, rolagem"));
            // The scroll container is found by its GameObject name, so renaming that object would
            // break this lookup and the Null check below.
            Assert.NotNull(GameObject.Find("RepoGeral_RolagemListaNativa"));
            // Turning off the lobby-list enlargement option must tear the scroll container down
            // within five frames and put every row back at x = 0.
            Run("key F8", "click Sala", "click Entradas em andamento", "click Acesso à sala", "click Ajustes avançados de sincronização", "click Ampliar a lista do lobby", "frames 5");
            Assert.Null(GameObject.Find("RepoGeral_RolagemListaNativa"));
            Assert.Equal(new[] { 0f }, RowColumns());
        }

        /// <summary>
        /// The session replies with an empty string on success. Any other reply is an error, which
        /// the tests below detect by its "press:" prefix.
        /// </summary>
        void Press(string label) => Assert.Equal("", S.Run("press " + label));
        /// <summary>
        /// The refresh button and its status line are looked up by GameObject name, and their text
        /// is read from the TextMeshPro components.
        /// </summary>
        static string RefreshLabel => GameObject.Find("R.O.P.E - Atualizar servidores").GetComponentInChildren<TextMeshProUGUI>().text;
        static string RefreshStatus => GameObject.Find("R.O.P.E - Estado da atualização").GetComponent<TextMeshProUGUI>().text;
        /// <summary>
        /// Only active children of the server list parent are read, so hidden rows never appear in
        /// the result. The order of the returned array follows the child order.
        /// </summary>
        static string[] ServerRows => Object.FindFirstObjectByType<MenuPageServerList>().serverElementParent.Cast<Transform>()
            .Where(t => t.gameObject.activeSelf).Select(t => t.GetComponentInChildren<TextMeshProUGUI>().text).ToArray();

        [Fact]
        public void RefreshButtonReloadsTheServerListInPlace()
        {
            // The first list needs the 90 frames to arrive before the "Velha  1/6" row is shown.
            Run("room Velha 1 6", "press PUBLIC GAME", "frames 90");
            Assert.Equal(new[] { "Velha  1/6" }, ServerRows);
            // This room is added after the list has loaded, so it can appear only through the
            // refresh below.
            Run("room Nova 3 6");
            Press("ATUALIZAR");
            // The label changes to the busy text immediately on the press, before any frame runs.
            Assert.Equal("ATUALIZANDO...", RefreshLabel);
            Run("frames 30");
            Assert.Equal("R.O.P.E · Lista atualizada.", RefreshStatus);
            // The list is rebuilt in place with both rooms, and the assertion fixes the new room
            // ahead of the old one.
            Assert.Equal(new[] { "Nova  3/6", "Velha  1/6" }, ServerRows);
        }

        [Fact]
        public void RefreshWaitsForTheFirstListKeepsTheSearchAndCoolsDown()
        {
            // Thirty frames are not enough for the first list, so the button still shows the wait
            // label, and pressing it returns an error reply.
            Run("room Velha 1 6", "press PUBLIC GAME", "frames 30");
            Assert.Equal("AGUARDE...", RefreshLabel);
            Assert.StartsWith("press:", S.Run("press AGUARDE..."));
            // The search filter "nov" is applied while only "Velha" exists, which leaves no rows.
            Run("frames 60", "press SEARCH", "press text nov", "press Search", "frames 5");
            Assert.Empty(ServerRows);
            // The refresh must keep the filter, so only the newly added matching room comes back.
            Run("room Nova 3 6", "press ATUALIZAR", "frames 10");
            Assert.Equal(new[] { "Nova  3/6" }, ServerRows);
            // A second press right after the refresh is refused. Sixty frames later, Press
            // succeeds again, which shows a cooldown shorter than that.
            Assert.StartsWith("press:", S.Run("press ATUALIZAR"));
            Run("frames 60");
            Press("ATUALIZAR");
        }

        [Fact]
        public void CreateNewMakesANamedPublicRoom()
        {
            // The typed name has spaces before and after it. The room property checked below must
            // hold the trimmed text.
            Run("press PUBLIC GAME", "frames 90", "press CREATE NEW", "press text  Minha sala ", "press Criar", "frames 120");
            Assert.True(PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom.IsVisible);
            Assert.Equal("Minha sala", PhotonNetwork.CurrentRoom.CustomProperties["server_name"]);
            // Creating a room should also leave the player in the lobby menu level with the lobby
            // join flag set.
            Assert.True(RunManager.instance.lobbyJoin);
            Assert.Equal(RunManager.instance.levelLobbyMenu, RunManager.instance.levelCurrent);
            // A save file must already exist under the current save name, at
            // saves/<name>/<name>.es3.
            Assert.True(File.Exists(Path.Combine(Application.persistentDataPath, "saves", StatsManager.instance.saveFileCurrent, StatsManager.instance.saveFileCurrent + ".es3")));
            // The name is also remembered in the config for the next room.
            Assert.Contains("NomeLembrado = Minha sala", Run("config"));
        }

        [Fact]
        public void CreateNewRefusesATagOnlyName()
        {
            Run("press PUBLIC GAME", "frames 90", "press CREATE NEW");
            // A name made only of the bracketed tag and a space counts as empty, so the room is
            // refused and nothing is joined.
            GameStandIn.MenuHost.Type("[ROPE] ");
            Run("press Criar", "frames 30");
            Assert.True(Logged("Digite um nome para a sala."));
            Assert.False(PhotonNetwork.InRoom);
        }
    }

    /// <summary>G7: hosting a continuation, the live room's name and public saving.</summary>
    public class SaveTests : PluginTest
    {
        /// <summary>
        /// Builds the game's save layout: a folder named after the save under the persistent data
        /// path, holding &lt;name&gt;.es3.
        /// </summary>
        static string SavePath(string name) => Path.Combine(Application.persistentDataPath, "saves", name, name + ".es3");

        /// <summary>A save from an earlier run (the game's part), with that balance.</summary>
        static string OldSave(string name, int currency)
        {
            // The balance is set, saved, and then all stats are reset. When a later test reads the
            // same currency back, it must have come from loading the file and not from memory.
            StatsManager.instance.runStats["currency"] = currency;
            StatsManager.instance.SaveGame(name);
            StatsManager.instance.ResetAllStats();
            return name;
        }

        /// <summary>
        /// Opens the saves tab and then waits until the loading text is gone, because the list is
        /// filled asynchronously.
        /// </summary>
        void OpenSaves() { Run("key F8", "click Ajustes", "click Campanha e saves"); WaitSaves(); }
        /// <summary>The game lists the saves on a worker thread; the panel shows them at its next check.</summary>
        void WaitSaves() { Run("frames 2"); Assert.True(GameStandIn.GameHost.RunUntil(() => !Screen.Contains("Carregando salvamentos…"))); }

        [Fact]
        public void ContinuationHostsAPublicRoomFromACopyOfTheSave()
        {
            OldSave("REPO_SAVE_ANTIGO", 4321);
            // The original bytes are kept to prove that continuing works on a copy and leaves the
            // old save untouched.
            byte[] original = File.ReadAllBytes(SavePath("REPO_SAVE_ANTIGO"));
            OpenSaves();
            // The three clicks pick the save by its label, arm the continuation and confirm it.
            // The 120 frames let the room be created.
            Run("type Continuação", "click Team · nível 0", "click Continuar este salvamento", "click Confirmar e criar sala", "frames 120");
            string copy = StatsManager.instance.saveFileCurrent;
            // The current save switches to a new name with this prefix, so the game keeps writing
            // to the copy and never to the old file.
            Assert.StartsWith("REPO_SAVE_GERAL_", copy);
            Assert.True(File.Exists(SavePath(copy)));
            Assert.Equal(original, File.ReadAllBytes(SavePath("REPO_SAVE_ANTIGO")));
            // The reset done in OldSave means 4321 can only have come from loading the copied
            // save.
            Assert.Equal(4321, StatsManager.instance.runStats["currency"]);
            Assert.True(PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom.IsVisible);
            Assert.Equal("Continuação", PhotonNetwork.CurrentRoom.CustomProperties["server_name"]);
            // Continuing into a public room also turns public saving on, both in the game's saved
            // lobby types and in the config.
            Assert.Contains(GameManager.LobbyTypes.Public, StatsManager.instance.savedLobbyTypes);
            Assert.Contains("SalvarSalasPublicas = true", Run("config"));
        }

        [Fact]
        public void ContinuationNeedsTwoClicksAndAStillValidSave()
        {
            OldSave("REPO_SAVE_ANTIGO", 10);
            OpenSaves();
            Run("type Sala", "click Team · nível 0", "click Continuar este salvamento");
            // The first click only arms the action and shows the confirmation hint.
            Assert.Contains("Clique novamente para criar a sala com uma cópia.", Screen);
            // The file is emptied between the two clicks, so the confirm step must check the save
            // again instead of trusting the earlier listing.
            File.WriteAllBytes(SavePath("REPO_SAVE_ANTIGO"), new byte[0]);
            Run("click Confirmar e criar sala");
            Assert.Contains("O salvamento não está mais disponível. Atualize a lista.", Screen);
            Run("click Atualizar salvamentos");
            WaitSaves();
            Assert.Contains("Nenhum salvamento disponível", Screen);
            // After the refresh finds no saves, the old selection is cleared, so confirming asks
            // for a new pick and no room is created.
            Run("click Continuar este salvamento", "click Confirmar e criar sala");
            Assert.Contains("Selecione um salvamento válido novamente.", Screen);
            Assert.False(PhotonNetwork.InRoom);
        }

        /// <summary>
        /// Returns whether the first GUI control with exactly this text is enabled. First throws if
        /// no control has that text.
        /// </summary>
        static bool Enabled(string text) => UnityEngine.StandIn.GuiHost.Controls.First(c => c.Text == text).Enabled;

        [Fact]
        public void ApplyNameRenamesTheLiveRoom()
        {
            // Renaming happens in a room the player hosts, so both the Photon room property and
            // DataDirector's server name must change.
            Run("host Velha public", "lobby", "key F8", "click Sala", "click Sua sala", "type Nova sala", "click Aplicar nome");
            Assert.Equal("Nova sala", PhotonNetwork.CurrentRoom.CustomProperties["server_name"]);
            Assert.Equal("Nova sala", DataDirector.instance.networkServerName);
            Assert.Contains("Nome enviado para a lista de salas.", Screen);
            Assert.Contains("NomeLembrado = Nova sala", Run("config"));
        }

        [Fact]
        public void ApplyNameNeedsOwnRoomAndTagsTheNameOnce()
        {
            // "level" alone does not host a room, so the apply button stays disabled and a hint
            // explains why.
            Run("level", "key F8", "click Sala", "click Sua sala", "type Nova");
            Assert.False(Enabled("Aplicar nome"));
            Assert.Contains("Para aplicar o nome, entre em uma sala hospedada por você.", Screen);
            // With the identification option on, a name that already carries a tag must end up
            // with exactly one tag in the form the assertion shows.
            Run("key Escape", "host Velha public", "key F8", "click Sala", "click Sua sala", "click Identificar o mod no nome", "type [ROPE] Nova", "click Aplicar nome");
            Assert.Equal("[R.O.P.E] Nova", PhotonNetwork.CurrentRoom.CustomProperties["server_name"]);
        }

        /// <summary>
        /// Toggles public-match saving from the room page, closes the panel and waits 70 frames for
        /// the change to take effect.
        /// </summary>
        void SavePublicToggle() => Run("key F8", "click Sala", "click Sua sala", "click Salvar partidas públicas", "key Escape", "frames 70");

        [Fact]
        public void SavePublicMatchesLetsThePublicRunSaveInTheTruck()
        {
            OldSave("REPO_SAVE_PUBLICO", 50);
            // The current save is pointed at the old save, so the public run writes to that name.
            StatsManager.instance.saveFileCurrent = "REPO_SAVE_PUBLICO";
            Run("host Sala public", "level");
            SavePublicToggle();
            // Deleting the file here means the check below can pass only if returning to the lobby
            // wrote it again.
            File.Delete(SavePath("REPO_SAVE_PUBLICO"));
            Run("lobby");
            Assert.True(File.Exists(SavePath("REPO_SAVE_PUBLICO")));
        }

        [Fact]
        public void SavePublicMatchesRemovesOnlyTheEntryItAdded()
        {
            // Public is not in the saved lobby types at the start, so the first toggle adds it and
            // the second removes it.
            Run("level");
            SavePublicToggle();
            Assert.Contains(GameManager.LobbyTypes.Public, StatsManager.instance.savedLobbyTypes);
            SavePublicToggle();
            Assert.DoesNotContain(GameManager.LobbyTypes.Public, StatsManager.instance.savedLobbyTypes);
            // Now Public is added by the game's list itself, outside the option.
            StatsManager.instance.savedLobbyTypes.Add(GameManager.LobbyTypes.Public);
            SavePublicToggle();
            SavePublicToggle();
            // Turning the option on and off again must leave the entry it did not add in place.
            // The option removes only an entry it added itself.
            Assert.Contains(GameManager.LobbyTypes.Public, StatsManager.instance.savedLobbyTypes);
        }
    }

    /// <summary>G7: the Ajuda tab's room protection, local mods and diagnostics file.</summary>
    public class SessionHelpTests : PluginTest
    {
        /// <summary>
        /// Opens the connection and performance page under the Ajuda tab.
        /// </summary>
        void OpenHelp() => Run("key F8", "click Ajustes", "click Ajuda", "click Conexão e desempenho");

        [Fact]
        public void FakeKickFromANonMasterIsIgnoredAndCounted()
        {
            // The player is a guest. A kick sent by another non-master player must be ignored,
            // must leave the player in the room and must add one to the counter shown below.
            JoinAsGuest();
            Run("kickby Player 2", "frames 30");
            Assert.True(PhotonNetwork.InRoom);
            OpenHelp();
            Run("click Proteção contra avisos falsos");
            Assert.Contains("1 avisos ignorados neste computador.", Screen);
            // A kick sent by the host is obeyed.
            Run("key Escape", "kickby Host", "frames 30");
            Assert.False(PhotonNetwork.InRoom);
        }

        [Fact]
        public void FakeKickPassesWithTheFilterOff()
        {
            JoinAsGuest();
            OpenHelp();
            // With the filter switched off, even a kick from a non-master player removes the guest
            // from the room.
            Run("click Proteção contra avisos falsos", "click Filtrar expulsões falsas", "key Escape");
            Run("kickby Player 2", "frames 30");
            Assert.False(PhotonNetwork.InRoom);
        }

        [Fact]
        public void CheckLocalModsListsTheOtherPlugins()
        {
            OpenHelp();
            // With no other plugin loaded, the check reports only this mod. After another plugin
            // is registered, its name and version are listed.
            Run("click Mods carregados neste perfil", "click Conferir mods locais");
            Assert.Contains("Somente R.O.P.E carregado neste perfil.", Screen);
            Run("plugin Outro Mod", "click Conferir mods locais");
            Assert.Contains("Outros mods: Outro Mod 1.0.0", Screen);
        }

        [Fact]
        public void SaveDiagnosticsWritesATextFile()
        {
            Run("host Sala public", "guest Ana");
            OpenHelp();
            Run("click Salvar diagnóstico");
            // Exactly one diagnostics file must match the pattern. Single throws if none or
            // several were written.
            string file = Directory.GetFiles(Path.Combine(BepInEx.Paths.ConfigPath, "RepoGeral", "Diagnosticos"), "teste-*.txt").Single();
            byte[] bytes = File.ReadAllBytes(file);
            // The first byte must not be 0xEF, so the file has no UTF-8 byte order mark and starts
            // directly with the mod name line.
            Assert.NotEqual(0xEF, bytes[0]);
            string text = System.Text.Encoding.UTF8.GetString(bytes);
            Assert.StartsWith("R.O.P.E 0.7.1", text);
            Assert.Contains("Em sala: True", text);
            // The host and one guest give two players in the report.
            Assert.Contains("Jogadores: 2/6;", text);
            Assert.Contains("Diagnóstico salvo na pasta de configurações do mod.", Screen);
        }
    }

    /// <summary>G7: keeping the save after a defeat, backups and restoring one.</summary>
    public class BackupTests : PluginTest
    {
        static string SavePath(string name) => Path.Combine(Application.persistentDataPath, "saves", name, name + ".es3");
        /// <summary>
        /// Backups live under the config folder, with one subfolder per backup of each save name.
        /// </summary>
        static string BackupRoot(string name) => Path.Combine(BepInEx.Paths.ConfigPath, "RepoGeral", "Backups", name);

        /// <summary>The run being played saves under that name (the game's part).</summary>
        static void Playing(string name, int currency)
        {
            // Sets the balance and saves under that name without resetting, so memory and file
            // agree afterwards.
            StatsManager.instance.runStats["currency"] = currency;
            StatsManager.instance.SaveGame(name);
        }

        /// <summary>
        /// The two frames before opening let any pending save work settle before the saves tab
        /// reads the state.
        /// </summary>
        void OpenSaves() => Run("frames 2", "key F8", "click Ajustes", "click Campanha e saves");

        [Fact]
        public void DefeatKeepsTheSave()
        {
            Playing("REPO_SAVE_RUN", 10);
            Run("level");
            // This level change ends in game over, as the gameOver assertion after WaitLevel
            // confirms.
            RunManager.instance.ChangeLevel(false, true);
            GameStandIn.GameHost.WaitLevel();
            Assert.True(RunManager.instance.gameOver);
            // With preservation on by default, the save survives the defeat.
            Assert.True(File.Exists(SavePath("REPO_SAVE_RUN")));
        }

        [Fact]
        public void DefeatDeletesTheSaveWhenPreservationIsOff()
        {
            Playing("REPO_SAVE_RUN", 10);
            Run("level");
            OpenSaves();
            Run("click Preservar após derrota", "key Escape");
            Assert.Contains("PreservarAposDerrota = false", Run("config"));
            RunManager.instance.ChangeLevel(false, true);
            GameStandIn.GameHost.WaitLevel();
            // With preservation off, the defeat removes the whole save folder, not just the file.
            Assert.False(Directory.Exists(Path.GetDirectoryName(SavePath("REPO_SAVE_RUN"))));
        }

        [Fact]
        public void SaveAndBackupCopiesTheSaveFiles()
        {
            Playing("REPO_SAVE_RUN", 10);
            Run("level");
            // The balance is changed only in memory, so the file on disk now differs from what the
            // next save writes.
            StatsManager.instance.runStats["currency"] = 345;
            byte[] before = File.ReadAllBytes(SavePath("REPO_SAVE_RUN"));
            OpenSaves();
            Run("click Salvar e criar cópia");
            string backup = Directory.GetDirectories(BackupRoot("REPO_SAVE_RUN")).Single();
            // The button saves first: the save file changes on disk.
            Assert.NotEqual(before, File.ReadAllBytes(SavePath("REPO_SAVE_RUN")));
            // The backup equals the new file, not the old one, which shows the copy is taken after
            // the save.
            Assert.Equal(File.ReadAllBytes(SavePath("REPO_SAVE_RUN")), File.ReadAllBytes(Path.Combine(backup, "REPO_SAVE_RUN.es3")));
            Assert.Contains("Cópia de segurança criada.", Screen);
        }

        [Fact]
        public void AutomaticBackupWaitsForTheFirstSaveFile()
        {
            StatsManager.instance.saveFileCurrent = "REPO_SAVE_NOVO";
            // The save name is set, but no file exists yet. The 960 frames let an automatic backup
            // come due, and it must be skipped.
            Run("level", "frames 960");
            OpenSaves();
            Assert.Contains("Aguardando o primeiro arquivo de salvamento do jogo. Nenhuma cópia foi criada.", Screen);
            Assert.False(Directory.Exists(BackupRoot("REPO_SAVE_NOVO")));
            Run("key Escape");
            Playing("REPO_SAVE_NOVO", 5);
            Run("frames 960");
            // Once the game has written the file, the next period creates exactly one backup.
            Assert.Single(Directory.GetDirectories(BackupRoot("REPO_SAVE_NOVO")));
        }

        [Fact]
        public void RestoreInTheTruckPutsTheBackupBack()
        {
            Playing("REPO_SAVE_RUN", 100);
            Run("lobby");
            OpenSaves();
            // The backup is taken while the balance is 100, and then the run saves again with 999.
            Run("click Salvar e criar cópia", "key Escape");
            Playing("REPO_SAVE_RUN", 999);
            OpenSaves();
            Run("click Restaurar no lobby", "click Confirmar restauração");
            // Restoring in the lobby puts the backed-up balance of 100 back into memory.
            Assert.Equal(100, StatsManager.instance.runStats["currency"]);
            Assert.Contains("Cópia restaurada. Reinicie a fase para reaplicar todos os atributos.", Screen);
            // The assertion fixes two backup folders after the restore, although only one was made
            // by the button.
            Assert.Equal(2, Directory.GetDirectories(BackupRoot("REPO_SAVE_RUN")).Length);
        }

        [Fact]
        public void RestoreIsOnlyOfferedInTheTruck()
        {
            Playing("REPO_SAVE_RUN", 100);
            Run("level");
            OpenSaves();
            Run("click Salvar e criar cópia");
            // Outside the lobby, the backup still works, but restoring is refused with a hint and
            // its button is disabled.
            Assert.Contains("Volte ao lobby/caminhão para restaurar.", Screen);
            Assert.False(UnityEngine.StandIn.GuiHost.Controls.First(c => c.Text.StartsWith("Restaurar no lobby")).Enabled);
        }
    }

    /// <summary>G7: capturing the progress a guest receives, and importing it as a new save slot.</summary>
    public class ContinuityTests : PluginTest
    {
        /// <summary>
        /// Captures are kept under the config folder, in the continuidade subfolder.
        /// </summary>
        static string CaptureRoot => Path.Combine(BepInEx.Paths.ConfigPath, "RepoGeral", "continuidade");
        /// <summary>
        /// Returns an empty array while the folder does not exist yet, so Until can poll safely
        /// before the first capture is written.
        /// </summary>
        static string[] Captures => Directory.Exists(CaptureRoot) ? Directory.GetFiles(CaptureRoot, "captura-*.json") : new string[0];
        void OpenSaves() => Run("frames 2", "key F8", "click Ajustes", "click Campanha e saves");
        /// <summary>The capture is written on a worker thread: frames run until it is there.</summary>
        static void Until(System.Func<bool> done) => Assert.True(GameStandIn.GameHost.RunUntil(done, 900));

        /// <summary>As a guest, the master sends its run (level 3, $250, a bought handgun) as the game syncs it.</summary>
        void GuestReceivingTheRun()
        {
            // The item is bought before the master's stats arrive, so the received run includes
            // it.
            JoinAsGuest();
            StatsManager.instance.ItemPurchase("Item Gun Handgun");
            Run("master stats level 3 currency 250");
        }
        /// <summary>Back in the lobby menu, the player leaves the room with the game's own button.</summary>
        void Leave() { Run("master lobbymenu", "press LEAVE"); GameStandIn.GameHost.WaitLevel(RunManager.instance.levelMainMenu); }

        [Fact]
        public void GuestCapturesTheReceivedProgress()
        {
            GuestReceivingTheRun();
            Until(() => Captures.Length == 1);
            Run("frames 40");
            string capture = Captures.Single();
            // The quotes are escaped inside the file, so the received table is stored as a JSON
            // string nested in the capture's JSON.
            Assert.Contains("\\\"currency\\\",\\\"value\\\":250", File.ReadAllText(capture));
            OpenSaves();
            // All received groups must be counted, and the page must tell the guest that importing
            // happens from the main menu.
            Assert.Contains("Grupos recebidos nesta sala · 22 / 22", Screen);
            Assert.Contains("Captura local guardada. Para continuar, importe uma cópia no menu principal.", Screen);
        }

        [Fact]
        public void ImportMakesANewSaveSlotThePickerOffers()
        {
            GuestReceivingTheRun();
            Until(() => Captures.Length == 1);
            Leave();
            OpenSaves();
            // Refreshes the capture list, picks the file entry, prepares it and confirms. A new
            // slot is then created asynchronously, so Until waits for its entry in the picker.
            Run("click Atualizar capturas", "frames 40", "click Arquivo ·", "click Preparar continuidade", "click Confirmar criação do novo slot");
            Until(() => Screen.Contains("● R.O.P.E · continuidade · nível 3"));
            string slot = Directory.GetDirectories(Path.Combine(Application.persistentDataPath, "saves"), "REPO_SAVE_ROPE_*").Select(Path.GetFileName).Single();
            // The new slot folder holds a marker JSON file next to the save.
            Assert.True(File.Exists(Path.Combine(Application.persistentDataPath, "saves", slot, "rope-continuity.json")));
            StatsManager.instance.LoadGame(slot, new System.Collections.Generic.List<string>());
            Assert.Equal(250, StatsManager.instance.runStats["currency"]);
            // Loading the slot gives back the balance of 250. The handgun's first item key maps to
            // the same index the game's item dictionary gives that item.
            Assert.Equal(StatsManager.instance.GetIndexThatHoldsThisItemFromItemDictionary("Item Gun Handgun"), StatsManager.instance.item["Item Gun Handgun/1"]);
        }

        static bool Enabled(string text) => UnityEngine.StandIn.GuiHost.Controls.First(c => c.Text == text).Enabled;

        /// <summary>
        /// Copies each of the stats manager's dictionaries into a nested Hashtable keyed by group
        /// name, which is the shape the sync RPC carries. extraGroups adds empty groups named
        /// extra0, extra1 and so on, to build a table with more groups than the game has.
        /// </summary>
        static Hashtable SyncTable(int extraGroups = 0)
        {
            var table = new Hashtable();
            foreach (var group in StatsManager.instance.dictionaryOfDictionaries)
            {
                var values = new Hashtable();
                foreach (var pair in group.Value) values[pair.Key] = pair.Value;
                table[group.Key] = values;
            }
            for (int i = 0; i < extraGroups; i++) table["extra" + i] = new Hashtable();
            return table;
        }

        /// <summary>
        /// Delivers the ReceiveSyncData RPC as if the master client had sent it. The final flag
        /// marks the last chunk of a sync.
        /// </summary>
        static void MasterSends(Hashtable table, bool final) => PhotonHost.ReceiveRpc(PhotonNetwork.MasterClient, PunManager.instance.photonView, "ReceiveSyncData", table, final);

        [Fact]
        public void CaptureNeedsVersionOneAFinalChunkAndASaneTable()
        {
            // A newer save version is refused, and the screen reports the unsupported format.
            StatsManager.instance.latestSaveVersion = 2;
            GuestReceivingTheRun();
            Run("frames 200");
            OpenSaves();
            Assert.Contains("A captura não foi guardada. Formato nativo de salvamento ainda não suportado.", Screen);
            StatsManager.instance.latestSaveVersion = 1;
            // A full table sent as a non-final chunk is not enough, so manual capture stays
            // disabled.
            MasterSends(SyncTable(), false);
            Run("frames 40");
            Assert.False(Enabled("Capturar agora"));
            // An empty final chunk completes the sync. The groups from the earlier chunk are
            // therefore kept across chunks, and capture becomes possible.
            MasterSends(new Hashtable(), true);
            Run("frames 40", "click Capturar agora");
            Until(() => Captures.Length == 1);
            // A final table with 50 extra groups fails the sanity check and disables capture
            // again.
            MasterSends(SyncTable(50), true);
            Run("frames 40");
            Assert.False(Enabled("Capturar agora"));
        }

        [Fact]
        public void ImportRefusesAChangedCaptureAndReusesItsSlot()
        {
            GuestReceivingTheRun();
            Until(() => Captures.Length == 1);
            OpenSaves();
            // Capturing again after the currency changes keeps the previous capture as a .bak file
            // next to it.
            Run("master stats currency 900", "frames 40", "click Capturar agora");
            Until(() => File.Exists(Captures.Single() + ".bak"));
            Run("frames 40", "key Escape");
            Leave();
            OpenSaves();
            Run("click Atualizar capturas", "frames 40", "click Arquivo ·", "click Preparar continuidade");
            string capture = Captures.Single();
            // The file is overwritten after the import was prepared, so confirming must detect
            // that the capture changed and refuse.
            File.Copy(capture + ".bak", capture, true);
            Run("click Confirmar criação do novo slot");
            Assert.Contains("A captura mudou. Atualize a lista e confirme novamente.", Screen);
            // Two more full attempts on the same capture must reuse one slot instead of creating a
            // new one each time.
            for (int i = 0; i < 2; i++)
            {
                Run("click Atualizar capturas", "frames 40");
                foreach (string step in new[] { "Arquivo ·", "Preparar continuidade", "Confirmar criação do novo slot" }) Click(step);
            }
            Assert.Single(Directory.GetDirectories(Path.Combine(Application.persistentDataPath, "saves"), "REPO_SAVE_ROPE_*"));
        }

        [Fact]
        public void ImportAbortsOnAnUnknownItemAndOnlyInTheMenu()
        {
            GuestReceivingTheRun();
            // The purchases include an item this install does not know.
            StatsManager.instance.itemsPurchased["Item Laser"] = 1;
            Run("master stats");
            Until(() => Captures.Length == 1);
            OpenSaves();
            Run("click Atualizar capturas", "frames 40", "click Arquivo ·");
            // Inside a room, import is disabled, and the page asks the player to leave and return
            // to the main menu disconnected.
            Assert.False(Enabled("Preparar continuidade"));
            Assert.Contains("Saia da sala e volte ao menu principal desconectado para importar.", Screen);
            Run("key Escape");
            Leave();
            OpenSaves();
            Run("click Atualizar capturas", "frames 40", "click Arquivo ·", "click Preparar continuidade", "click Confirmar criação do novo slot");
            // In the menu, the import aborts on the unknown item. It logs the item name and leaves
            // no slot folder behind.
            Assert.True(Logged("A captura contém um item ausente nesta instalação: Item Laser"));
            Assert.Empty(Directory.GetDirectories(Path.Combine(Application.persistentDataPath, "saves"), "*ROPE*"));
        }
    }
}
