/*
 * Lets a guest who is not the master client record the campaign statistics the master sends over
 * Photon, keep them as local JSON captures, and later turn one into a new encrypted native save
 * slot from the main menu. A Harmony postfix on PunManager.ReceiveSyncData records which allowed
 * stat groups arrived from the current master. Tick runs at most every half second: it resets that
 * record whenever the room, the StatsManager instance or the master changes, and once the session
 * looks complete and stable it snapshots the stats and writes them on a background task. DrawPanel
 * lists capture files, validates one when it is clicked, and calls Import only on a second
 * confirming click. Import builds the save in a hidden staging folder, rereads and hashes it,
 * moves it into place, and leaves receipts keyed by capture hash so the same capture is not
 * imported twice.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using BepInEx.Configuration;
using BepInEx.Logging;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Hashtable = ExitGames.Client.Photon.Hashtable;

namespace RepoGeral
{
    internal static class CampaignContinuity
    {
        private static ConfigEntry<bool> automatic;
        private static ManualLogSource log;
        private static Harmony harmony;
        /// <summary>
        /// Names of allowed stat groups seen since the last context reset; a capture needs this
        /// count to equal the length of CampaignContinuityData.Groups.
        /// </summary>
        private static readonly HashSet<string> observedGroups = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Room, owner and masterActor identify the context the observations belong to; Context
        /// compares them on every call.
        /// </summary>
        private static Room room;
        private static StatsManager owner;
        private static int masterActor;
        /// <summary>
        /// Number of completed sync transfers (final chunks) in this context; zero blocks capture.
        /// </summary>
        private static int revision;
        /// <summary>
        /// captureId is one GUID per context and becomes the file name, so repeated captures in the
        /// same room overwrite one file (keeping a .bak) instead of adding files. confirmHash holds
        /// the hash the user clicked "prepare" for.
        /// </summary>
        private static string root, captureId, status = "Entre como convidado para observar o progresso recebido.", confirmHash;
        private static bool initialized, syncInProgress, captureFault, requested, refreshFiles;
        /// <summary>
        /// nextCapture spaces automatic captures 30 s apart; panelUntil marks the panel as visible
        /// for 2 s after each draw; readySince is -1 while capture is not ready.
        /// </summary>
        private static float nextTick, nextCapture, panelUntil, readySince = -1f;
        /// <summary>
        /// At most one background write at a time; Tick reads its outcome on the main thread and
        /// clears it.
        /// </summary>
        private static Task writeTask;
        internal static string LastImportedSlot { get; private set; }
        private static readonly List<CaptureFile> captures = new List<CaptureFile>();
        private static CaptureFile selected;
        private static Vector2 captureScroll;
        /// <summary>
        /// Invoked with the new slot name after a successful import.
        /// </summary>
        internal static Action<string> Imported;

        /// <summary>
        /// Runs once. The patch is applied only when both the exact ReceiveSyncData overload and
        /// the dictionaryOfDictionaries field exist; otherwise the patch is removed and initialized
        /// stays false, so Tick, AfterReceive and import return early and the panel shows the
        /// status text.
        /// </summary>
        internal static void Initialize(ConfigFile config, ManualLogSource logger)
        {
            if (initialized) return;
            log = logger;
            automatic = config.Bind("Continuidade", "GuardarProgressoRecebido", true,
                "Guarda uma captura local do progresso nativo recebido como convidado, no máximo a cada 30 segundos. Importação em novo slot é manual.");
            // Captures live under the config file's folder, in RepoGeral/continuidade.
            root = Path.Combine(Path.GetDirectoryName(config.ConfigFilePath), "RepoGeral", "continuidade");
            harmony = new Harmony("br.fensavel.repogeral.continuity");
            try
            {
                var sync = AccessTools.Method(typeof(PunManager), "ReceiveSyncData",
                    new Type[] { typeof(Hashtable), typeof(bool), typeof(PhotonMessageInfo) });
                if (sync == null || AccessTools.Field(typeof(StatsManager), "dictionaryOfDictionaries") == null)
                    throw new MissingMethodException("Sincronização nativa de estatísticas indisponível.");
                harmony.Patch(sync, postfix: new HarmonyMethod(typeof(CampaignContinuity), "AfterReceive"));
                initialized = true;
                refreshFiles = true;
                ResetObserved();
            }
            catch (Exception e)
            {
                harmony.UnpatchSelf();
                harmony = null;
                status = "Captura indisponível nesta versão do jogo.";
                if (log != null) log.LogWarning(status + " " + e.GetType().Name);
            }
        }

        /// <summary>
        /// Starts a fresh context: forgets observed groups, revision, faults and pending requests,
        /// and issues a new captureId, or null outside a room.
        /// </summary>
        private static void ResetObserved()
        {
            room = PhotonNetwork.CurrentRoom;
            owner = StatsManager.instance;
            masterActor = PhotonNetwork.MasterClient == null ? -1 : PhotonNetwork.MasterClient.ActorNumber;
            observedGroups.Clear();
            revision = 0;
            requested = captureFault = syncInProgress = false;
            captureId = room == null ? null : Guid.NewGuid().ToString("N");
            nextCapture = 0f;
            readySince = -1f;
            confirmHash = null;
        }

        /// <summary>
        /// Any change of room, StatsManager instance or master actor discards the observations, so
        /// groups sent by one host never complete a capture under another.
        /// </summary>
        private static void Context()
        {
            int master = PhotonNetwork.MasterClient == null ? -1 : PhotonNetwork.MasterClient.ActorNumber;
            if (!ReferenceEquals(room, PhotonNetwork.CurrentRoom) || !ReferenceEquals(owner, StatsManager.instance) || masterActor != master) ResetObserved();
        }

        /// <summary>
        /// Harmony postfix, run after the game's own handler. Only guests record; the sender must
        /// be the current master and the same Player object the room holds for that actor number.
        /// </summary>
        private static void AfterReceive(Hashtable data, bool finalChunk, PhotonMessageInfo _info)
        {
            if (!initialized || PhotonNetwork.IsMasterClient || !PhotonNetwork.InRoom || data == null) return;
            try
            {
                Context();
                if (room == null || _info.Sender == null || !ReferenceEquals(_info.Sender, PhotonNetwork.MasterClient)
                    || !ReferenceEquals(room.GetPlayer(_info.Sender.ActorNumber), _info.Sender)) return;
                // More than 64 entries sets the fault flag, which blocks captures until the next
                // context reset.
                if (data.Count > 64) { captureFault = true; return; }
                // Only string keys holding a Hashtable whose name passes AllowedGroup are counted;
                // a group repeated across chunks counts once in the set.
                foreach (DictionaryEntry item in data)
                    if (item.Key is string && item.Value is Hashtable && CampaignContinuityData.AllowedGroup((string)item.Key))
                        observedGroups.Add((string)item.Key);
                // Chunks arriving as false, false, true leave syncInProgress true, true, then
                // false, and raise revision to 1.
                syncInProgress = !finalChunk;
                if (finalChunk) revision++;
            }
            catch { captureFault = true; }
        }

        /// <summary>
        /// True only for a connected guest whose current StatsManager reports statsSynced, with no
        /// transfer mid-way, no fault, at least one finished transfer and every group seen, while
        /// the level is generated, the game is in its Main state and no loading screen is shown.
        /// </summary>
        private static bool CaptureReady()
        {
            return initialized && PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient && PhotonNetwork.IsConnectedAndReady
                && !RuntimeSupport.NetworkSessionEnding && owner && ReferenceEquals(owner, StatsManager.instance)
                && owner.statsSynced && !syncInProgress && !captureFault && revision > 0 && observedGroups.Count == CampaignContinuityData.Groups.Length
                && LevelGenerator.Instance && LevelGenerator.Instance.Generated && GameDirector.instance
                && GameDirector.instance.currentState == GameDirector.gameState.Main
                && (!LoadingUI.instance || !LoadingUI.instance.gameObject.activeInHierarchy);
        }

        internal static void Tick()
        {
            // Throttles all work to once every 0.5 s of unscaled time.
            if (!initialized || Time.unscaledTime < nextTick) return;
            nextTick = Time.unscaledTime + 0.5f;
            Context();
            // The outcome of a finished background write is handled here on the main thread: a
            // failure is reported, a success updates status and asks for a list refresh.
            if (writeTask != null && writeTask.IsCompleted)
            {
                if (writeTask.IsFaulted) Report(writeTask.Exception.GetBaseException(), "Não foi possível guardar a captura local.");
                else { status = "Captura local guardada. Para continuar, importe uma cópia no menu principal."; refreshFiles = true; }
                writeTask = null;
            }
            // The file list is reread only when asked for, with no write pending and with the
            // panel drawn within the last 2 s.
            if (refreshFiles && writeTask == null && Time.unscaledTime <= panelUntil)
            { refreshFiles = false; ReadCaptureFiles(); }
            // Dropping out of the ready state restarts the 2 s stabilization wait.
            if (!CaptureReady()) { readySince = -1f; return; }
            if (readySince < 0f) readySince = Time.unscaledTime;
            // A manual request skips the automatic setting, the 30 s spacing and the 2 s wait, but
            // never overlaps a pending write. Example: ready from t=100 with nextCapture 0
            // captures at t≥102, then not before t≥132.
            if (writeTask != null || (!requested && (!automatic.Value || Time.unscaledTime < nextCapture || Time.unscaledTime - readySince < 2f))) return;
            requested = false;
            // Set before the attempt, so a failed capture also waits 30 s before the automatic
            // retry.
            nextCapture = Time.unscaledTime + 30f;
            try
            {
                if (owner.latestSaveVersion != CampaignContinuityData.SupportedSaveVersion) throw new InvalidDataException("Formato nativo de salvamento ainda não suportado.");
                var native = RuntimeSupport.Get<IDictionary<string, Dictionary<string, int>>>(owner, "dictionaryOfDictionaries");
                var names = new Dictionary<string, string>(StringComparer.Ordinal);
                // Player names are keyed by the SemiFunc.PlayerGetSteamID value; ids failing
                // SafeId are skipped, names are cleaned and cut to 128 characters, and a repeated
                // id keeps the last name.
                foreach (var p in HostTools.ConnectedPlayers())
                {
                    string id = SemiFunc.PlayerGetSteamID(p);
                    if (!CampaignContinuityData.SafeId(id)) continue;
                    string name = RuntimeSupport.Clean(RuntimeSupport.Get<string>(p, "playerName"));
                    names[id] = name.Length > 128 ? name.Substring(0, 128) : name;
                }
                // The snapshot is taken on the main thread; encoding and file work run on the
                // background task, which gets root copied into a local.
                var capture = CampaignContinuityData.Snapshot(captureId, native, names);
                string target = Child(root, "captura-" + captureId + ".json");
                string folder = root;
                writeTask = Task.Run(() => WriteCapture(folder, target, CampaignContinuityData.Encode(capture)));
                status = "Guardando o último progresso recebido…";
            }
            catch (Exception e) { Report(e, "A captura não foi guardada."); }
        }

        /// <summary>
        /// Resolves name inside parent, rejecting anything that is not a bare file name or that
        /// lands outside parent. "../x" fails because its file name "x" differs from it; the
        /// appended separator keeps a sibling such as "continuidade2" from passing the
        /// case-insensitive prefix test.
        /// </summary>
        private static string Child(string parent, string name)
        {
            string full = Path.GetFullPath(Path.Combine(Path.GetFullPath(parent).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar, name));
            if (Path.GetFileName(name) != name || !full.StartsWith(Path.GetFullPath(parent).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Caminho de captura inválido.");
            return full;
        }

        /// <summary>
        /// Throws for an existing file or folder with the ReparsePoint attribute; paths that do not
        /// exist pass.
        /// </summary>
        private static void RejectLink(string path)
        {
            if ((File.Exists(path) || Directory.Exists(path))
                && ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0))
                throw new IOException("Links não são aceitos para arquivos de continuidade.");
        }

        /// <summary>
        /// Used for both capture files and import receipts. The 32-file cap applies only to new
        /// "captura-" files, so overwriting a capture or writing a receipt is never blocked by it.
        /// </summary>
        private static void WriteCapture(string folder, string path, string encoded)
        {
            RejectLink(folder); Directory.CreateDirectory(folder); RejectLink(path); RejectLink(path + ".bak");
            string name = Path.GetFileName(path);
            if (name.StartsWith("captura-", StringComparison.Ordinal) && !File.Exists(path)
                && Directory.EnumerateFiles(folder, "captura-*.json", SearchOption.TopDirectoryOnly).Take(32).Count() >= 32)
                throw new IOException("Limite de 32 capturas atingido. Preserve ou remova cópias antigas manualmente antes de capturar outra campanha.");
            // The temp file sits in the same folder, starts with a dot and does not match
            // "captura-*.json", so listings and the cap ignore it; CreateNew fails rather than
            // reuse an existing file.
            string temp = Child(folder, ".captura-" + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                using (var writer = new StreamWriter(stream, new UTF8Encoding(false))) writer.Write(encoded);
                // Replace swaps in the new content and keeps the previous file as .bak; a first
                // write is a plain move. The finally removes the temp file when neither step
                // consumed it.
                if (File.Exists(path)) File.Replace(temp, path, path + ".bak"); else File.Move(temp, path);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }

        /// <summary>
        /// Checks the size limit before reading any text, validates the envelope, then parses the
        /// payload; Validate's result supplies the level and currency shown in the panel.
        /// </summary>
        private static CaptureFile ReadCapture(string path)
        {
            RejectLink(root); RejectLink(path); FileInfo info = new FileInfo(path);
            if (!info.Exists || info.Length > 1064960L) throw new InvalidDataException("Arquivo de captura ausente ou muito grande.");
            var envelope = JsonUtility.FromJson<CampaignContinuityData.Envelope>(File.ReadAllText(path, Encoding.UTF8));
            CampaignContinuityData.ValidateEnvelope(envelope);
            var capture = JsonUtility.FromJson<CampaignContinuityData.Capture>(envelope.payload);
            var validated = CampaignContinuityData.Validate(capture);
            return new CaptureFile { Path = path, Hash = envelope.sha256, Data = capture, Level = validated["runStats"]["level"], Currency = validated["runStats"]["currency"] };
        }

        private static void ReadCaptureFiles()
        {
            // Selection and confirmation are dropped because the listed paths are rebuilt from
            // scratch.
            captures.Clear(); selected = null; confirmHash = null;
            try
            {
                RejectLink(root);
                if (!Directory.Exists(root)) return;
                // Scan metadata first; full validation is bounded by 32 files and runs only on selection or import.
                foreach (string path in Directory.EnumerateFiles(root, "captura-*.json", SearchOption.TopDirectoryOnly).Take(32).OrderByDescending(File.GetLastWriteTimeUtc))
                    captures.Add(new CaptureFile { Path = path, WrittenUtc = File.GetLastWriteTimeUtc(path).ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) });
            }
            catch (Exception e) { Report(e, "Não foi possível listar as capturas."); }
        }

        /// <summary>
        /// Import is allowed only while disconnected, in the main menu, with the game managers
        /// present, the level generated, no loading screen, and RunManager not restarting.
        /// </summary>
        private static bool CanImport()
        {
            return initialized && writeTask == null && !PhotonNetwork.InRoom && !PhotonNetwork.IsConnected && !RuntimeSupport.NetworkSessionEnding
                && StatsManager.instance && RunManager.instance && GameManager.instance && SemiFunc.IsMainMenu()
                && LevelGenerator.Instance && LevelGenerator.Instance.Generated && GameDirector.instance
                && GameDirector.instance.currentState == GameDirector.gameState.Main
                && (!LoadingUI.instance || !LoadingUI.instance.gameObject.activeInHierarchy)
                && !RuntimeSupport.Get<bool>(RunManager.instance, "restarting");
        }

        private static string Import(CaptureFile selectedFile)
        {
            if (!CanImport()) throw new InvalidOperationException("Importe no menu principal, depois de sair da sala e desconectar.");
            if (selectedFile == null) throw new InvalidOperationException("Selecione uma captura válida.");
            // The file is reread from root by file name alone, and its hash must match the one
            // read at selection, so a capture changed since it was shown is refused.
            CaptureFile fresh = ReadCapture(Child(root, Path.GetFileName(selectedFile.Path)));
            if (fresh.Hash != selectedFile.Hash) throw new InvalidOperationException("A captura mudou. Atualize a lista e confirme novamente.");
            if (StatsManager.instance.latestSaveVersion != CampaignContinuityData.SupportedSaveVersion) throw new InvalidDataException("O formato nativo mudou; a captura foi preservada sem importar.");
            string saveRoot = Path.Combine(Application.persistentDataPath, "saves");
            RejectLink(saveRoot); Directory.CreateDirectory(saveRoot);
            string receiptPath = Child(root, "importacao-" + fresh.Hash + ".json");
            // If this capture was already imported and its save file still exists, the earlier
            // slot is returned instead of creating a duplicate.
            string existing = ExistingImport(receiptPath, fresh.Hash, saveRoot);
            if (existing != null) return existing;
            var data = CampaignContinuityData.Validate(fresh.Data);
            CampaignContinuityData.RemapItems(data, StatsManager.instance.GetIndexThatHoldsThisItemFromItemDictionary);
            var names = new Dictionary<string, string>(StringComparer.Ordinal);
            // Add throws on a repeated player id, stopping the import before any file is written.
            foreach (var p in fresh.Data.players) names.Add(p.id, p.name);
            // Slot name is "REPO_SAVE_ROPE_", the UTC time to the second, and a GUID, so two
            // imports in the same second still differ.
            string slot = "REPO_SAVE_ROPE_" + DateTime.UtcNow.ToString("yyyy_MM_dd_HH_mm_ss", CultureInfo.InvariantCulture) + "_" + Guid.NewGuid().ToString("N");
            string target = Child(saveRoot, slot);
            if (Directory.Exists(target)) throw new IOException("O novo slot já existe; nenhum arquivo foi substituído.");
            string password = RuntimeSupport.Get<string>(StatsManager.instance, "totallyNormalString");
            if (string.IsNullOrEmpty(password)) throw new InvalidOperationException("Configuração nativa de salvamento indisponível.");
            // Staging folders left by an interrupted import stay in place; once four exist, new
            // imports are refused until they are reviewed.
            if (Directory.EnumerateDirectories(saveRoot, ".rope-import-*", SearchOption.TopDirectoryOnly).Take(4).Count() >= 4)
                throw new IOException("Há quatro importações interrompidas preservadas. Revise essas cópias antes de tentar outra importação.");
            string staging = Child(saveRoot, ".rope-import-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(staging);
            string tempFile = Child(staging, slot + ".es3");
            // With the Cache location, each ES3.Save goes to memory and StoreCachedFile writes the
            // AES-encrypted file to tempFile in one step.
            var settings = new ES3Settings(new Enum[] { ES3.Location.Cache }) { encryptionType = ES3.EncryptionType.AES, encryptionPassword = password, path = tempFile };
            ES3.Save("teamName", "R.O.P.E · continuidade", settings);
            ES3.Save("teamNameChanged", true, settings); ES3.Save("dateAndTime", DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), settings);
            ES3.Save("timePlayed", 0f, settings); ES3.Save("playerNames", names, settings);
            ES3.Save("dictionaryOfDictionaries", data, settings); ES3.Save("saveVersion", CampaignContinuityData.SupportedSaveVersion, settings);
            ES3.StoreCachedFile(settings);
            if (!File.Exists(tempFile) || new FileInfo(tempFile).Length > CampaignContinuityData.MaxNativeFileBytes) throw new IOException("O arquivo nativo não foi concluído dentro dos limites.");
            // Reloads the file from disk with new settings and requires the same save version and
            // stat groups as the data that was saved.
            var verify = new ES3Settings(tempFile, ES3.EncryptionType.AES, password);
            if (ES3.Load<int>("saveVersion", verify) != CampaignContinuityData.SupportedSaveVersion ||
                !CampaignContinuityData.SameGroups(data, ES3.Load<Dictionary<string, Dictionary<string, int>>>("dictionaryOfDictionaries", verify)))
                throw new InvalidDataException("A releitura do novo salvamento não corresponde à captura. Nenhum slot anterior foi alterado.");
            string nativeHash;
            // Lowercase hex SHA-256 of the finished file's bytes, stored in the receipt.
            using (SHA256 hash = SHA256.Create()) nativeHash = BitConverter.ToString(hash.ComputeHash(File.ReadAllBytes(tempFile))).Replace("-", "").ToLowerInvariant();
            string receipt = JsonUtility.ToJson(new ImportReceipt { captureHash = fresh.Hash, slot = slot, nativeHash = nativeHash });
            // The receipt goes into the staging folder first, then the whole folder is renamed to
            // the slot, so the slot appears with its save and marker together.
            File.WriteAllText(Child(staging, "rope-continuity.json"), receipt, new UTF8Encoding(false)); Directory.Move(staging, target);
            // A failed local receipt is only logged; ExistingImport can still find the slot
            // through its marker file.
            try { WriteCapture(root, receiptPath, receipt); }
            catch (Exception e) { if (log != null) log.LogWarning("Slot criado; índice local de importação pendente: " + e.GetType().Name); }
            return slot;
        }

        [Serializable]
        private sealed class ImportReceipt { public string captureHash; public string slot; public string nativeHash; public int format = 1; }

        /// <summary>
        /// Returns the slot that already holds this capture, or null. With no local receipt, it
        /// scans up to 256 "REPO_SAVE_ROPE_" folders for a marker of format 1 with the same hash, a
        /// slot equal to the folder name and an existing .es3 file; taking 257 detects overflow.
        /// With a receipt, it checks it strictly and trusts it only while the native file exists.
        /// </summary>
        private static string ExistingImport(string receiptPath, string hash, string saveRoot)
        {
            if (!File.Exists(receiptPath))
            {
                string[] prefixed = Directory.EnumerateDirectories(saveRoot, "REPO_SAVE_ROPE_*", SearchOption.TopDirectoryOnly).Take(257).ToArray();
                if (prefixed.Length > 256)
                    throw new IOException("Há muitos slots de continuidade para verificar uma importação sem duplicar. Preserve os arquivos e consulte o índice local.");
                foreach (string dir in prefixed)
                {
                    RejectLink(dir); string mark = Child(dir, "rope-continuity.json");
                    if (!File.Exists(mark)) continue;
                    RejectLink(mark); if (new FileInfo(mark).Length > 8192L) continue;
                    ImportReceipt candidate = JsonUtility.FromJson<ImportReceipt>(File.ReadAllText(mark, Encoding.UTF8));
                    if (candidate == null || candidate.format != 1 || candidate.captureHash != hash
                        || candidate.slot != Path.GetFileName(dir)) continue;
                    string nativeCandidate = Child(dir, candidate.slot + ".es3"); RejectLink(nativeCandidate);
                    if (File.Exists(nativeCandidate)) return candidate.slot;
                }
                return null;
            }
            RejectLink(receiptPath); if (new FileInfo(receiptPath).Length > 8192L) throw new InvalidDataException("Recibo de importação inválido.");
            ImportReceipt receipt = JsonUtility.FromJson<ImportReceipt>(File.ReadAllText(receiptPath, Encoding.UTF8));
            if (receipt == null || receipt.format != 1 || receipt.captureHash != hash || string.IsNullOrEmpty(receipt.slot)
                || !receipt.slot.StartsWith("REPO_SAVE_ROPE_", StringComparison.Ordinal) || Path.GetFileName(receipt.slot) != receipt.slot)
                throw new InvalidDataException("Recibo de importação incompatível.");
            string slotDir = Child(saveRoot, receipt.slot); RejectLink(slotDir); string native = Child(slotDir, receipt.slot + ".es3"); RejectLink(native);
            return File.Exists(native) ? receipt.slot : null;
        }

        /// <summary>
        /// Drawn on every GUI pass; each draw keeps the panel counted as visible for 2 more
        /// seconds.
        /// </summary>
        internal static void DrawPanel()
        {
            panelUntil = Time.unscaledTime + 2f;
            HudTheme.BeginCard();
            HudTheme.Section("Continuar sem o anfitrião original", "Guarda o progresso recebido e cria uma campanha sua depois.", 12);
            if (!initialized) { HudTheme.Notice(status, true); HudTheme.EndCard(); return; }
            automatic.Value = HudTheme.Toggle(automatic.Value, "Guardar progresso como convidado", "Captura no máximo a cada 30 segundos, após sincronização nativa completa.", true);
            // Sets a request that Tick acts on at its next half-second step, once capture is
            // ready.
            HudTheme.Button("Capturar agora", () => { requested = true; nextCapture = 0f; }, CaptureReady() && writeTask == null, true, false);
            if (PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient)
                HudTheme.Hint("Grupos recebidos nesta sala · " + observedGroups.Count + " / " + CampaignContinuityData.Groups.Length);
            HudTheme.Notice(status, false);
            HudTheme.Hint("Continua o progresso conhecido, não a cena em andamento. Objetos soltos, inimigos, extrações, tempo total e dados nunca enviados pelo anfitrião não são recuperados. Jogadores ausentes podem não ter sido transmitidos; compras compartilhadas anteriores não são recriadas.");
            HudTheme.EndCard();

            HudTheme.BeginCard();
            HudTheme.Section("Importar em novo slot", "Manual, no menu principal. Seus salvamentos existentes ficam intactos.", 6);
            HudTheme.Button("Atualizar capturas", () => { refreshFiles = true; }, writeTask == null, false, false);
            if (captures.Count == 0) HudTheme.Empty("Nenhuma captura disponível", "Entre como convidado e aguarde o recebimento do progresso.", -1);
            captureScroll = GUILayout.BeginScrollView(captureScroll, GUILayout.MaxHeight(220));
            foreach (var item in captures)
                HudTheme.Button((selected != null && selected.Path == item.Path ? "● " : "○ ") + "Arquivo · " + item.WrittenUtc + " UTC",
                    delegate { selected = null; confirmHash = null; selected = ReadCapture(item.Path); }, true, false, false);
            GUILayout.EndScrollView();
            if (selected != null)
                HudTheme.Hint("Progresso capturado · " + selected.Data.capturedUtc.Substring(0, 16).Replace('T', ' ') + " UTC · nível " + selected.Level + " · $" + selected.Currency);
            if (!CanImport()) HudTheme.Hint("Saia da sala e volte ao menu principal desconectado para importar.");
            // Two-step import: the first click stores the selected hash, and a second click while
            // it still matches runs Import.
            HudTheme.Button(selected != null && confirmHash == selected.Hash ? "Confirmar criação do novo slot" : "Preparar continuidade", delegate
            {
                if (selected == null) return;
                if (confirmHash != selected.Hash) { confirmHash = selected.Hash; return; }
                confirmHash = null; LastImportedSlot = Import(selected);
                status = "Novo slot disponível no menu do jogo. Escolha-o para hospedar a continuação.";
                RuntimeSupport.Status = status; if (Imported != null) Imported(LastImportedSlot);
            }, selected != null && CanImport(), true, false);
            HudTheme.Hint("A fase é recriada pelo jogo. Slots de inventário são excluídos como no save nativo; itens desconhecidos impedem a importação. O relógio da nova campanha começa em zero.");
            HudTheme.EndCard();
        }

        /// <summary>
        /// The status shows the exception message; the log gets only the exception type name.
        /// </summary>
        private static void Report(Exception error, string message)
        {
            status = message + " " + error.Message;
            if (log != null) log.LogWarning(message + " " + error.GetType().Name);
        }

        /// <summary>
        /// Clearing initialized stops Tick and the postfix; the Harmony patch is removed and cached
        /// lists, selection and the Imported callback are dropped.
        /// </summary>
        internal static void Shutdown()
        {
            initialized = false;
            if (harmony != null) harmony.UnpatchSelf();
            harmony = null; observedGroups.Clear(); captures.Clear(); selected = null; confirmHash = null; Imported = null;
        }

        /// <summary>
        /// Entries from the directory scan carry only Path and WrittenUtc; ReadCapture fills Hash,
        /// Data, Level and Currency.
        /// </summary>
        private sealed class CaptureFile { internal string Path, Hash, WrittenUtc; internal CampaignContinuityData.Capture Data; internal int Level, Currency; }
    }
}
