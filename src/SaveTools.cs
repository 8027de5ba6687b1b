/*
 * Protects and copies the host's save for the run that is currently loaded. Initialize binds two
 * config toggles and patches DataDirector.SaveDeleteCheck with a prefix that skips the game's
 * check while the host has preservation enabled. Tick is called from outside; once the game's main
 * .es3 file exists, it makes an automatic backup every 300 seconds, and while the file is missing
 * it retries after a wait that grows from 15 to 60 seconds. DrawPanel offers a manual backup and a
 * two-click restore, and Restore backs up the current state before it overwrites the main file and
 * reloads it. Static fields hold the status text, the next due time, the cached folder list and
 * any armed restore, and all of these methods share them.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace RepoGeral
{
    // Host-only save protection and explicit, lobby-only backup restore.
    internal static class SaveTools
    {
        /// <summary>
        /// Each save name gets its own subfolder under this root, and each backup is a timestamped
        /// folder inside that subfolder.
        /// </summary>
        static string Root
        {
            get
            {
                // Preserve backups across future plugin-folder updates.
                return Path.Combine(BepInEx.Paths.ConfigPath, "RepoGeral", "Backups");
            }
        }
        /// <summary>
        /// When true, a host returns false from BeforeDeleteCheck, so the game's delete check does
        /// not run.
        /// </summary>
        static ConfigEntry<bool> preserve;
        static ConfigEntry<bool> automatic;
        static Harmony harmony;
        static ManualLogSource log;
        /// <summary>
        /// nextBackup is the unscaled time at which Tick may try again. pendingDelay is the wait
        /// used while no save file exists; it doubles after each wait, 15, 30, 60, and then stays
        /// at 60.
        /// </summary>
        static float nextBackup;
        static float pendingDelay = 15f;
        static string backupStatus = "Aguardando um salvamento gravado pelo jogo.";
        static string lastSaveName;
        /// <summary>
        /// These three fields cache DrawPanel's folder list. Setting cachedBackupRoot to null
        /// forces a rescan on the next draw.
        /// </summary>
        static string cachedBackupRoot;
        static string[] backupFolders = new string[0];
        static float nextFolderRefresh;
        /// <summary>
        /// Holds the full path of the backup folder clicked once. A second click on the same folder
        /// performs the restore.
        /// </summary>
        static string restoreConfirm;
        static Vector2 restoreScroll;

        /// <summary>
        /// Resets all state, so a second Initialize call starts from a clean schedule and an empty
        /// folder cache.
        /// </summary>
        public static void Initialize(ConfigFile config, ManualLogSource logger)
        {
            log = logger;
            // Save files are written after the map starts; never create a folder/backup in the menu.
            nextBackup = Time.unscaledTime + 15f;
            pendingDelay = 15f;
            lastSaveName = null;
            backupStatus = "Aguardando um salvamento gravado pelo jogo.";
            cachedBackupRoot = null;
            backupFolders = new string[0];
            preserve = config.Bind("Progresso", "PreservarAposDerrota", true,
                "Impede a exclusão automática do salvamento após derrota. Excluir manualmente no menu continua possível.");
            automatic = config.Bind("Progresso", "BackupAutomatico", true,
                "Copia os arquivos salvos existentes a cada cinco minutos; não substitui backups anteriores.");
            harmony = new Harmony("br.fensavel.repogeral.saves");
            // A Harmony prefix that returns false makes Harmony skip the original method, so
            // BeforeDeleteCheck decides whether SaveDeleteCheck runs at all.
            harmony.Patch(AccessTools.Method(typeof(DataDirector), "SaveDeleteCheck"),
                prefix: new HarmonyMethod(typeof(SaveTools), "BeforeDeleteCheck"));
        }

        /// <summary>
        /// Returns false, which skips the game's check, only when this machine is the host and
        /// preservation is on. Clients, and hosts with the option off, let the game run its check.
        /// </summary>
        static bool BeforeDeleteCheck()
        {
            return !RuntimeSupport.IsHost || !preserve.Value;
        }

        /// <summary>
        /// Reads the private field saveFileCurrent through reflection. It throws when no
        /// StatsManager exists, the name is empty, it contains a directory part or it has invalid
        /// file-name characters. For example, "a/b" gives "b" from GetFileName, which differs from
        /// the name, so it is rejected.
        /// </summary>
        static string SaveName()
        {
            if (!StatsManager.instance)
                throw new InvalidOperationException("Nenhuma partida carregada.");
            string name = RuntimeSupport.Get<string>(StatsManager.instance, "saveFileCurrent");
            if (string.IsNullOrEmpty(name) || Path.GetFileName(name) != name ||
                name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                throw new InvalidOperationException("Salvamento ainda indisponível.");
            return name;
        }

        /// <summary>
        /// Combines root and name, makes the result absolute, and requires it to start with the
        /// root plus a trailing separator, ignoring case. The trailing separator keeps a sibling
        /// such as "Backups2" from matching "Backups". For example, root C:\A with name "..\B"
        /// resolves to C:\B, which fails the check and throws.
        /// </summary>
        static string Child(string root, string name)
        {
            // GetFileName blocks nesting; this verifies the final canonical path too.
            string full = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string candidate = Path.GetFullPath(Path.Combine(full, name));
            if (!candidate.StartsWith(full, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Caminho de salvamento inválido.");
            return candidate;
        }

        /// <summary>
        /// Runs only on the host, with automatic backups on, a StatsManager present and nextBackup
        /// reached. When the save name changes, the backoff resets and any armed restore is
        /// dropped, because that restore pointed at another save's folder.
        /// </summary>
        public static void Tick()
        {
            if (!RuntimeSupport.IsHost || !automatic.Value || !StatsManager.instance ||
                Time.unscaledTime < nextBackup) return;
            string saveName = RuntimeSupport.Get<string>(StatsManager.instance, "saveFileCurrent");
            if (saveName != lastSaveName)
            {
                lastSaveName = saveName;
                pendingDelay = 15f;
                restoreConfirm = null;
            }
            // A missing or malformed name is treated as a save that has not been written yet, so
            // the backoff wait applies.
            if (!ValidName(saveName))
            {
                WaitForSave();
                return;
            }
            try
            {
                // Backup returns false when the save folder or its main file is missing. In that
                // case Tick waits with backoff instead of the full five minutes.
                if (Backup(false))
                {
                    nextBackup = Time.unscaledTime + 300f;
                    pendingDelay = 15f;
                }
                else WaitForSave();
            }
            catch (DirectoryNotFoundException) { WaitForSave(); }
            catch (FileNotFoundException) { WaitForSave(); }
            catch (Exception e)
            {
                nextBackup = Time.unscaledTime + 300f;
                backupStatus = "Não foi possível criar a cópia automática. Nova tentativa em cinco minutos.";
                if (log != null) log.LogWarning("Cópia automática: " + e.GetType().Name);
            }
        }

        /// <summary>
        /// Uses the same checks as SaveName, but returns false instead of throwing.
        /// </summary>
        static bool ValidName(string name)
        {
            return !string.IsNullOrEmpty(name) && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 &&
                Path.GetFileName(name) == name;
        }

        /// <summary>
        /// Schedules the retry with the current delay and then doubles it for next time, capped at
        /// 60: 15, 30, 60, 60…
        /// </summary>
        static void WaitForSave()
        {
            backupStatus = "Aguardando o primeiro arquivo de salvamento do jogo. Nenhuma cópia foi criada.";
            nextBackup = Time.unscaledTime + pendingDelay;
            pendingDelay = Mathf.Min(60f, pendingDelay * 2f);
        }

        /// <summary>
        /// Copies every top-level .es3 file of the current save into a new folder. With saveFirst,
        /// used by the manual button, it asks the game to write the save first and reports the
        /// outcome to RuntimeSupport.Status. It returns false without copying when the save folder
        /// or "&lt;name&gt;.es3" is missing.
        /// </summary>
        static bool Backup(bool saveFirst)
        {
            RuntimeSupport.RequireHost();
            string saveName = SaveName();
            if (saveFirst) SemiFunc.SaveFileSave();
            string source = Child(Path.Combine(Application.persistentDataPath, "saves"), saveName);
            if (!Directory.Exists(source) || !File.Exists(Child(source, saveName + ".es3")))
            {
                if (saveFirst)
                {
                    WaitForSave();
                    RuntimeSupport.Status = backupStatus;
                }
                return false;
            }
            string[] files = Directory.GetFiles(source, "*.es3", SearchOption.TopDirectoryOnly);
            string sessionRoot = Child(Root, saveName);
            // The timestamp goes down to milliseconds, so two backups in the same second land in
            // separate folders. Its fixed-width year-to-millisecond order makes name order match
            // time order, and DrawPanel relies on that when it sorts.
            string destination = Child(sessionRoot, DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff"));
            // With overwrite false, File.Copy throws if a file already exists in the destination,
            // so an existing backup is never replaced.
            Directory.CreateDirectory(destination);
            foreach (string file in files)
            {
                // Refuse reparse points rather than copying from a redirected path.
                if ((File.GetAttributes(file) & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("Link de arquivo não suportado.");
                // When called from Tick, an IOException thrown for a reparse point reaches Tick's
                // general handler, which then waits five minutes.
                File.Copy(file, Child(destination, Path.GetFileName(file)), false);
            }
            backupStatus = "Cópia de segurança criada.";
            // Clearing the cache makes DrawPanel rescan, so the new folder shows up at once.
            cachedBackupRoot = null;
            nextBackup = Time.unscaledTime + 300f;
            pendingDelay = 15f;
            if (saveFirst) RuntimeSupport.Status = backupStatus;
            return true;
        }

        /// <summary>
        /// Works only in the lobby. Only the last path segment of the backup is used, so the source
        /// stays inside this save's folder. Only the main "&lt;name&gt;.es3" is copied back; other
        /// .es3 files in the backup are not restored. The order is: check the source, back up the
        /// current state, overwrite, reload, then sync stats.
        /// </summary>
        static void Restore(string backup)
        {
            RuntimeSupport.RequireHost();
            string saveName = SaveName();
            if (!SemiFunc.RunIsLobby())
                throw new InvalidOperationException("Restaure apenas no caminhão/lobby, antes de começar a fase.");
            string sessionRoot = Child(Root, saveName);
            string source = Child(Child(sessionRoot, Path.GetFileName(backup)), saveName + ".es3");
            if (!File.Exists(source))
                throw new FileNotFoundException("Cópia principal não encontrada.");
            // Preserve a divergent current state before touching its main save file.
            if (!Backup(false))
                throw new InvalidOperationException("Aguarde o jogo gravar a partida atual antes de restaurar uma cópia.");
            string destinationFolder = Child(Path.Combine(Application.persistentDataPath, "saves"), saveName);
            string destination = Child(destinationFolder, saveName + ".es3");
            // The existing main file is overwritten. The current state was copied just before, so
            // this step can be undone by restoring that copy.
            File.Copy(source, destination, true);
            // Let the game's persistence layer parse its own save.
            StatsManager.instance.LoadGame(saveName, new List<string>());
            SemiFunc.StatSyncAll();
            RuntimeSupport.Status = "Cópia restaurada. Reinicie a fase para reaplicar todos os atributos.";
        }

        /// <summary>
        /// Draws the panel with IMGUI each frame. A non-host only sees a notice.
        /// </summary>
        public static void DrawPanel()
        {
            if (!RuntimeSupport.IsHost)
            {
                HudTheme.Empty("Salvamentos do anfitrião",
                    "O anfitrião controla as cópias e a restauração desta partida.", 13);
                return;
            }
            HudTheme.BeginCard();
            HudTheme.Section("Proteção do progresso", "Cópias dos salvamentos que este computador hospeda.", 12);
            // The toggles write straight to the config entries, so the prefix and Tick see the new
            // values on their next check.
            preserve.Value = HudTheme.Toggle(preserve.Value, "Preservar após derrota",
                "Mantém o salvamento quando a equipe perde.", true);
            automatic.Value = HudTheme.Toggle(automatic.Value, "Cópia automática", "A cada cinco minutos.", true);
            // Enabled only while a StatsManager exists. The button runs Backup(true), which saves
            // first.
            HudTheme.Button("Salvar e criar cópia", delegate { Backup(true); },
                RuntimeSupport.IsHost && StatsManager.instance, true, false);
            HudTheme.Hint(backupStatus);
            HudTheme.EndCard();
            if (!StatsManager.instance)
            {
                HudTheme.Empty("Nenhuma partida carregada",
                    "Abra uma partida para criar ou restaurar uma cópia.", -1);
                return;
            }
            string saveName = RuntimeSupport.Get<string>(StatsManager.instance, "saveFileCurrent");
            // This check is looser than ValidName, but Child still rejects any path that leaves
            // the backup root.
            if (string.IsNullOrEmpty(saveName) || Path.GetFileName(saveName) != saveName)
            {
                HudTheme.Empty("Salvamento ainda indisponível",
                    "Aguarde o jogo preparar o salvamento da partida.", -1);
                return;
            }
            HudTheme.Section("Cópias de salvamento", "Restaure uma cópia já gravada desta campanha.", -1);
            HudTheme.Notice("Substitui o estado salvo atual. Antes, cria uma cópia de segurança.", true);
            if (!SemiFunc.RunIsLobby()) HudTheme.Hint("Volte ao lobby/caminhão para restaurar.");
            else HudTheme.Hint("Escolha a data e clique novamente para confirmar. Horários em UTC.");
            string root = Child(Root, saveName);
            // Rescans when the save changes or every 5 seconds at most. It keeps the 20 newest
            // folders by name, which are also the newest by time because of the timestamp format.
            if (root != cachedBackupRoot || Time.unscaledTime >= nextFolderRefresh)
            {
                cachedBackupRoot = root;
                nextFolderRefresh = Time.unscaledTime + 5f;
                // The list and lookup both run on Unity's main thread; cap the I/O.
                backupFolders = Directory.Exists(root)
                    ? Directory.GetDirectories(root).OrderByDescending(p => p).Take(20).ToArray() : new string[0];
            }
            string[] folders = backupFolders;
            if (folders.Length == 0)
            {
                HudTheme.Empty("Ainda não há cópias", "Use Salvar e criar cópia para proteger esta partida.", -1);
                return;
            }
            restoreScroll = GUILayout.BeginScrollView(restoreScroll, GUILayout.MaxHeight(240f));
            foreach (string folder in folders)
            {
                // The copy into a local gives each delegate its own folder, not the shared loop
                // variable.
                string selected = folder;
                HudTheme.Button((restoreConfirm == selected ? "Confirmar restauração · " : "Restaurar no lobby · ") +
                    Path.GetFileName(selected) + " UTC", delegate
                {
                    // The first click arms the confirmation, and a second click on the same folder
                    // restores. Clicking a different folder re-arms for that one instead. The flag
                    // is cleared before Restore, so a throwing restore does not stay armed.
                    if (restoreConfirm != selected) { restoreConfirm = selected; return; }
                    restoreConfirm = null;
                    Restore(selected);
                }, RuntimeSupport.IsHost && SemiFunc.RunIsLobby(), false, restoreConfirm == selected);
            }
            GUILayout.EndScrollView();
        }

        /// <summary>
        /// Removing the patches ends both the deletion prefix and any further cache use. The config
        /// entries and the logger are kept.
        /// </summary>
        public static void Shutdown()
        {
            if (harmony != null) harmony.UnpatchSelf();
            harmony = null;
            cachedBackupRoot = null;
            backupFolders = new string[0];
            restoreConfirm = null;
        }
    }
}
