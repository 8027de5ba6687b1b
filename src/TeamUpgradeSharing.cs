/*
 * Shares player upgrade gains with the whole team on the host, through Harmony patches on
 * ItemUpgrade.PlayerUpgrade and on several StatsManager routines. BeforeConsume snapshots the
 * consumer's upgrade values. AfterConsume adds any rise both to a campaign-wide totals group and
 * to that consumer's receipts, and Tick later gives each connected player the gap between the
 * totals and their own receipts through HostTools.ApplySharedUpgrade. Both groups live inside
 * StatsManager's dictionaryOfDictionaries, and EnsureLedger validates and caches them before any
 * use. Loading an existing save or creating a campaign empties the groups, and a stats reset
 * clears only cached state.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace RepoGeral
{
    internal static class TeamUpgradeSharing
    {
        /// <summary>
        /// Names of the two dictionaryOfDictionaries groups that hold the ledger; IsLedgerGroup
        /// lets other code recognize them.
        /// </summary>
        private const string TotalsGroup = "ropeSharedUpgradeTotalsV1";
        private const string ReceiptsGroup = "ropeSharedUpgradeReceiptsV1";
        /// <summary>
        /// Caps on distinct receipt owners and on any single total or receipt; EnsureLedger rejects
        /// stored data beyond them, and AfterConsume drops gains that would exceed them.
        /// </summary>
        private const int MaximumMembers = 256;
        private const int MaximumTotal = 1000000;
        private static ConfigEntry<bool> enabled;
        private static Harmony harmony;
        private static ManualLogSource log;
        private static bool available;
        /// <summary>
        /// Set when EnsureLedger rejects stored data, and cleared only by ClearTransient; until
        /// then every ledger user returns early.
        /// </summary>
        private static bool ledgerInvalid;
        /// <summary>
        /// True once any total is positive; Tick does no distribution work while it is false.
        /// </summary>
        private static bool hasGains;
        /// <summary>
        /// StatsManager whose groups are cached in totals and receipts; a different manager, or
        /// replaced group dictionaries, forces revalidation.
        /// </summary>
        private static StatsManager ledgerOwner;
        private static Dictionary<string, int> totals;
        private static Dictionary<string, int> receipts;
        /// <summary>
        /// IDs that own a "|m" marker receipt, capped at MaximumMembers.
        /// </summary>
        private static readonly HashSet<string> members = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Per-ID cache of the prebuilt "id|index" receipt keys, so lookups avoid building a new
        /// string each time.
        /// </summary>
        private static readonly Dictionary<string, string[]> receiptKeys = new Dictionary<string, string[]>(StringComparer.Ordinal);
        /// <summary>
        /// Upgrade items already recorded in the current scene and room, keyed by instance ID; the
        /// stored reference guards against a reused ID.
        /// </summary>
        private static readonly Dictionary<int, ItemUpgrade> consumed = new Dictionary<int, ItemUpgrade>();
        private static object room;
        private static int scene = -1;
        /// <summary>
        /// Frame of the last recorded gain; Tick skips that frame.
        /// </summary>
        private static int lastConsumedFrame = -1;
        /// <summary>
        /// Index of the player at which Tick's round-robin pass starts.
        /// </summary>
        private static int nextPlayer;
        private static float nextTick;
        private static float nextWarning;
        private static string status = "Consumíveis usados serão compartilhados com a equipe.";
        private static readonly string[] PurchasePolicies = {
            "Compartilhadas", "Individuais"
        };

        internal static bool IsLedgerGroup(string name)
        {
            return name == TotalsGroup || name == ReceiptsGroup;
        }

        internal static bool SharingEnabled { get { return enabled != null && enabled.Value; } }
        internal static bool SharingAvailable { get { return available; } }

        /// <summary>
        /// Only flips the config flag and never touches totals or receipts, so turning sharing back
        /// on lets Tick resume handing out earlier balances.
        /// </summary>
        internal static void SetSharing(bool value)
        {
            RuntimeSupport.RequireHost();
            if (!available || enabled == null) throw new InvalidOperationException("Compartilhamento indisponível nesta versão.");
            enabled.Value = value;
            status = value ? "Próximos consumos serão compartilhados. Saldos anteriores continuam válidos." :
                "Próximos consumos serão individuais. Melhorias e recibos anteriores foram preservados.";
        }

        /// <summary>
        /// Returns the receipt recorded for this player and upgrade index, which includes the
        /// player's own consumption as well as shared gains. It returns 0 for a bad index, an
        /// invalid ID, an unusable ledger or any exception.
        /// </summary>
        internal static int ReceivedBonus(PlayerAvatar player, int index)
        {
            if (index < 0 || index >= HostTools.UpgradeKeys.Length) return 0;
            try
            {
                string id = Id(player);
                return ValidId(id) && EnsureLedger() ? Value(receipts, ReceiptKey(id, index)) : 0;
            }
            catch (Exception error) { Warn(error); return 0; }
        }

        /// <summary>
        /// Binds the config flag and installs every patch. If any patch fails, all patches under
        /// this Harmony ID are removed and the feature stays unavailable.
        /// </summary>
        internal static void Initialize(ConfigFile config, ManualLogSource logger)
        {
            log = logger;
            enabled = config.Bind("Equipe", "CompartilharMelhoriasCompradas", true,
                "Compartilha o ganho real ao usar um consumível de melhoria. O histórico acompanha a campanha; não duplica o consumidor nem comandos administrativos. Quem carrega aguarda estar pronto.");
            harmony = new Harmony("br.fensavel.repogeral.teamupgrades");
            try
            {
                UpgradeLedgerNetworkFilter.Install(harmony);
                harmony.Patch(AccessTools.Method(typeof(ItemUpgrade), "PlayerUpgrade"),
                    prefix: new HarmonyMethod(typeof(TeamUpgradeSharing), "BeforeConsume"),
                    postfix: new HarmonyMethod(typeof(TeamUpgradeSharing), "AfterConsume"));
                harmony.Patch(AccessTools.Method(typeof(StatsManager), "LoadGame"),
                    prefix: new HarmonyMethod(typeof(TeamUpgradeSharing), "BeforeLoad"));
                harmony.Patch(AccessTools.Method(typeof(StatsManager), "SaveFileCreate"),
                    prefix: new HarmonyMethod(typeof(TeamUpgradeSharing), "BeforeCampaign"));
                harmony.Patch(AccessTools.Method(typeof(StatsManager), "ResetAllStats"),
                    postfix: new HarmonyMethod(typeof(TeamUpgradeSharing), "AfterReset"));
                available = true;
                // Starts from empty caches scoped to the current room and scene.
                ClearTransient();
            }
            catch (Exception error)
            {
                if (harmony != null) harmony.UnpatchSelf();
                harmony = null;
                available = false;
                status = "Compartilhamento indisponível: a rotina nativa mudou.";
                if (log != null) log.LogError("Compartilhamento de melhorias: " + error.GetType().Name);
            }
        }

        /// <summary>
        /// Drops cached ledger references and per-session bookkeeping without touching the stored
        /// groups. It also records the current room and scene, so Scope does not clear consumed
        /// again right away.
        /// </summary>
        private static void ClearTransient()
        {
            ledgerOwner = null; receipts = totals = null; members.Clear();
            receiptKeys.Clear();
            consumed.Clear();
            room = PhotonNetwork.CurrentRoom; scene = SceneManager.GetActiveScene().handle;
            lastConsumedFrame = -1; nextPlayer = 0; nextTick = 0f;
            ledgerInvalid = hasGains = false;
        }

        /// <summary>
        /// Acts only on a bare file name with no directory parts, and only when that save's .es3
        /// file exists under persistentDataPath; it then treats the load like a campaign start.
        /// </summary>
        private static void BeforeLoad(StatsManager __instance, string fileName)
        {
            if (!RuntimeSupport.IsHost || string.IsNullOrEmpty(fileName) || System.IO.Path.GetFileName(fileName) != fileName) return;
            try
            {
                if (System.IO.File.Exists(System.IO.Path.Combine(Application.persistentDataPath, "saves", fileName, fileName + ".es3")))
                    BeforeCampaign(__instance);
            }
            catch (Exception error) { Warn(error); }
        }

        /// <summary>
        /// Empties both ledger groups in place before the native routine runs, so values left from
        /// the previous campaign are not carried into the next one.
        /// </summary>
        private static void BeforeCampaign(StatsManager __instance)
        {
            if (!RuntimeSupport.IsHost) return;
            try
            {
                var all = RuntimeSupport.Get<IDictionary<string, Dictionary<string, int>>>(__instance, "dictionaryOfDictionaries");
                if (all != null)
                {
                    Dictionary<string, int> group;
                    if (all.TryGetValue(TotalsGroup, out group)) group.Clear();
                    if (all.TryGetValue(ReceiptsGroup, out group)) group.Clear();
                }
                ClearTransient();
            }
            catch (Exception error) { Warn(error); }
        }

        private static void AfterReset() { ClearTransient(); }

        /// <summary>
        /// Returns true only for a host with an available, valid ledger, and creates the two groups
        /// when they are missing. It waits until the first upgrade field group exists, which means
        /// the stats are populated. Validation runs only when the manager or the group dictionaries
        /// change; any failure sets ledgerInvalid and rethrows to the caller's Warn.
        /// </summary>
        private static bool EnsureLedger()
        {
            if (!available || ledgerInvalid || !RuntimeSupport.IsHost) return false;
            StatsManager manager = StatsManager.instance;
            if (!manager) return false;
            var groups = RuntimeSupport.Get<IDictionary<string, Dictionary<string, int>>>(manager, "dictionaryOfDictionaries");
            if (groups == null || !groups.ContainsKey(HostTools.UpgradeFields[0])) return false;
            Dictionary<string, int> values;
            if (!groups.TryGetValue(TotalsGroup, out values)) groups.Add(TotalsGroup, values = new Dictionary<string, int>());
            Dictionary<string, int> receiptValues;
            if (!groups.TryGetValue(ReceiptsGroup, out receiptValues)) groups.Add(ReceiptsGroup, receiptValues = new Dictionary<string, int>());
            if (values == null || receiptValues == null) throw new InvalidOperationException("Histórico de melhorias inválido.");
            if (ledgerOwner != manager || !ReferenceEquals(totals, values) || !ReferenceEquals(receipts, receiptValues))
            {
                var memberIds = new HashSet<string>(StringComparer.Ordinal);
                bool anyGain = false;
                try
                {
                    foreach (var receipt in receiptValues)
                    {
                        if (receipt.Value < 0 || receipt.Value > MaximumTotal)
                            throw new InvalidOperationException("Recibo de melhoria fora da faixa.");
                        // ValidId forbids '|' inside IDs, so the last '|' is always the separator;
                        // for example "abc|2" splits into ID "abc" and attribute "2". The
                        // attribute must be "m" or a valid upgrade index.
                        int split = receipt.Key.LastIndexOf('|');
                        if (split <= 0 || !ValidId(receipt.Key.Substring(0, split)))
                            throw new InvalidOperationException("Recibo de melhoria sem identidade.");
                        string attribute = receipt.Key.Substring(split + 1);
                        if (attribute != "m")
                        {
                            int index;
                            if (!int.TryParse(attribute, out index) || index < 0 || index >= HostTools.UpgradeKeys.Length)
                                throw new InvalidOperationException("Atributo de recibo desconhecido.");
                        }
                        memberIds.Add(receipt.Key.Substring(0, split));
                    }
                    // Totals may use only known upgrade keys, and each value must lie in
                    // 0..MaximumTotal.
                    foreach (var value in values)
                    {
                        if (Array.IndexOf(HostTools.UpgradeKeys, value.Key) < 0 || value.Value < 0 || value.Value > MaximumTotal)
                            throw new InvalidOperationException("Total de melhoria fora da faixa.");
                        anyGain |= value.Value > 0;
                    }
                    // The "m" marker keys fail int.TryParse here, so only numeric receipts are
                    // compared with their totals; their indexes were already range-checked in the
                    // first loop.
                    foreach (var receipt in receiptValues)
                    {
                        int split = receipt.Key.LastIndexOf('|');
                        int index;
                        if (int.TryParse(receipt.Key.Substring(split + 1), out index) &&
                            receipt.Value > Value(values, HostTools.UpgradeKeys[index]))
                            throw new InvalidOperationException("Recibo excede o total registrado da campanha.");
                    }
                    if (memberIds.Count > MaximumMembers)
                        throw new InvalidOperationException("Histórico excede o limite seguro de participantes.");
                }
                catch { ledgerInvalid = true; throw; }
                // The references are cached and members rebuilt from receipt owners only after
                // every check has passed.
                ledgerOwner = manager; totals = values; receipts = receiptValues;
                members.Clear();
                receiptKeys.Clear();
                foreach (string id in memberIds) members.Add(id);
                hasGains = anyGain;
            }
            return true;
        }

        private static string Id(PlayerAvatar player)
        {
            return player ? SemiFunc.PlayerGetSteamID(player) : null;
        }

        private static bool ValidId(string id)
        {
            // Rejects empty IDs, "0", IDs over 128 characters and any ID containing '|', since '|'
            // separates the ID from the attribute in receipt keys.
            return !string.IsNullOrEmpty(id) && id != "0" && id.Length <= 128 && id.IndexOf('|') < 0;
        }

        /// <summary>
        /// Once MaximumMembers IDs are cached, further keys are built on each call instead of
        /// growing the cache.
        /// </summary>
        private static string ReceiptKey(string id, int index)
        {
            string[] keys;
            if (receiptKeys.TryGetValue(id, out keys)) return keys[index];
            if (receiptKeys.Count >= MaximumMembers) return id + "|" + index;
            keys = new string[HostTools.UpgradeKeys.Length];
            for (int i = 0; i < keys.Length; i++) keys[i] = id + "|" + i;
            receiptKeys.Add(id, keys);
            return keys[index];
        }

        private static int Value(Dictionary<string, int> values, string key)
        {
            int value;
            return values.TryGetValue(key, out value) ? value : 0;
        }

        private static Dictionary<string, int> UpgradeStats(int index)
        {
            return RuntimeSupport.Get<Dictionary<string, int>>(StatsManager.instance, HostTools.UpgradeFields[index]);
        }

        /// <summary>
        /// Adds the ID to members and writes its "|m" marker receipt. It returns false when the cap
        /// is reached, so callers skip that player and the ledger stops growing.
        /// </summary>
        private static bool Register(string id)
        {
            if (members.Contains(id)) return true;
            if (members.Count >= MaximumMembers) { status = "Histórico cheio: novos participantes aguardam. Recibos anteriores foram preservados."; return false; }
            members.Add(id);
            receipts[id + "|m"] = 1;
            return true;
        }

        /// <summary>
        /// A scene or room change forgets recorded items and restarts the round robin and the tick
        /// timer.
        /// </summary>
        private static void Scope()
        {
            int currentScene = SceneManager.GetActiveScene().handle;
            object currentRoom = PhotonNetwork.CurrentRoom;
            if (scene == currentScene && room == currentRoom) return;
            scene = currentScene; room = currentRoom; consumed.Clear();
            nextPlayer = 0; nextTick = 0f;
        }

        /// <summary>
        /// Harmony prefix. Items marked for individual consumption go to UpgradeDistribution and
        /// are not shared. Otherwise, for an unfinished player upgrade toggled by a connected
        /// player with a valid ID, it registers the buyer and snapshots the buyer's value in every
        /// upgrade dictionary into __state.
        /// </summary>
        private static void BeforeConsume(ItemUpgrade __instance, ref Consumption __state)
        {
            __state = null;
            if (RuntimeSupport.IsHost && UpgradeDistribution.IsIndividualConsumption(__instance))
            {
                UpgradeDistribution.ObserveConsumptionBefore(__instance);
                return;
            }
            if (!available || enabled == null || !enabled.Value || !RuntimeSupport.IsHost) return;
            try
            {
                Scope();
                if (!__instance || !__instance.isPlayerUpgrade || RuntimeSupport.Get<bool>(__instance, "upgradeDone") || !EnsureLedger()) return;
                ItemToggle toggle = __instance.GetComponent<ItemToggle>();
                if (!toggle || !toggle.toggleState) return;
                PlayerAvatar buyer = SemiFunc.PlayerAvatarGetFromPhotonID(RuntimeSupport.Get<int>(toggle, "playerTogglePhotonID"));
                string buyerId = Id(buyer);
                if (!ValidId(buyerId) || !HostTools.IsConnectedPlayer(buyer)) return;
                int instance = __instance.GetInstanceID();
                ItemUpgrade known;
                // This exact item was already recorded in the current scope, so skipping it
                // prevents the same gain from being counted twice.
                if (consumed.TryGetValue(instance, out known) && ReferenceEquals(known, __instance)) return;
                if (!Register(buyerId)) return; // no unlimited ledger growth
                var pending = new Consumption {
                    Stats = StatsManager.instance, Item = __instance,
                    Room = PhotonNetwork.CurrentRoom, Scene = scene,
                    Instance = instance, Buyer = buyerId,
                    Before = new int[HostTools.UpgradeKeys.Length]
                };
                for (int i = 0; i < pending.Before.Length; i++) pending.Before[i] = Value(UpgradeStats(i), buyerId);
                __state = pending;
            }
            catch (Exception error) { Warn(error); }
        }

        /// <summary>
        /// Harmony postfix; it runs even when the prefix left no state, so UpgradeDistribution sees
        /// every consumption. It records only if the manager, scene, room and item still match the
        /// snapshot and the item now reports upgradeDone.
        /// </summary>
        private static void AfterConsume(ItemUpgrade __instance, Consumption __state)
        {
            if (RuntimeSupport.IsHost) UpgradeDistribution.ObserveConsumptionAfter(__instance);
            if (__state == null || !RuntimeSupport.IsHost) return;
            try
            {
                if (!ReferenceEquals(__state.Stats, StatsManager.instance) ||
                    __state.Scene != SceneManager.GetActiveScene().handle ||
                    !ReferenceEquals(__state.Room, PhotonNetwork.CurrentRoom) ||
                    !ReferenceEquals(__state.Item, __instance) ||
                    !RuntimeSupport.Get<bool>(__instance, "upgradeDone") || !EnsureLedger()) return;
                consumed[__state.Instance] = __instance;
                bool recorded = false;
                for (int i = 0; i < __state.Before.Length; i++)
                {
                    // Gain is the rise in the buyer's value. For example, before 2 and after 3
                    // adds 1 to the total and 1 to the buyer's receipt, so Tick never gives the
                    // buyer that gain a second time.
                    int gain = Value(UpgradeStats(i), __state.Buyer) - __state.Before[i];
                    if (gain <= 0) continue;
                    string totalKey = HostTools.UpgradeKeys[i];
                    string receiptKey = ReceiptKey(__state.Buyer, i);
                    int total = Value(totals, totalKey);
                    int receiptTotal = Value(receipts, receiptKey);
                    // Written as a subtraction so the check itself cannot overflow. A gain that
                    // would push either value past MaximumTotal is dropped for that upgrade only.
                    if (gain > MaximumTotal - total || gain > MaximumTotal - receiptTotal)
                    {
                        status = "Limite do histórico atingido; este consumo não foi distribuído.";
                        continue;
                    }
                    totals[totalKey] = total + gain;
                    receipts[receiptKey] = receiptTotal + gain;
                    recorded = hasGains = true;
                }
                if (recorded)
                {
                    lastConsumedFrame = Time.frameCount;
                    status = "Melhoria usada: ganho registrado para compartilhar com a equipe.";
                }
            }
            catch (Exception error) { Warn(error); }
        }

        /// <summary>
        /// Runs at most every 0.25 s of unscaled time, never in the frame of a recorded
        /// consumption, and only during the main game state when gains exist. In multiplayer it
        /// also needs NativeSendPressure.MayStart(1).
        /// </summary>
        internal static void Tick()
        {
            if (!available || enabled == null || !enabled.Value || !RuntimeSupport.IsHost || RuntimeSupport.NetworkSessionEnding ||
                Time.frameCount == lastConsumedFrame || Time.unscaledTime < nextTick) return;
            nextTick = Time.unscaledTime + 0.25f;
            try
            {
                Scope();
                if (!EnsureLedger() || !hasGains || !GameDirector.instance ||
                    GameDirector.instance.currentState != GameDirector.gameState.Main) return;
                if (SemiFunc.IsMultiplayer() && !NativeSendPressure.MayStart(1)) return;
                var players = HostTools.ConnectedPlayers();
                if (players.Length == 0) return;
                int applied = 0, pending = 0;
                for (int i = 0; i < players.Length; i++)
                {
                    // Visits players starting at nextPlayer and wraps around; with 3 players and
                    // nextPlayer 2 the order is 2, 0, 1.
                    int index = (nextPlayer + i) % players.Length;
                    PlayerAvatar player = players[index];
                    string id = Id(player);
                    if (!ValidId(id)) continue;
                    bool needs = false;
                    for (int j = 0; j < HostTools.UpgradeKeys.Length; j++)
                        if (Value(totals, HostTools.UpgradeKeys[j]) > Value(receipts, ReceiptKey(id, j))) { needs = true; break; }
                    if (!needs) continue;
                    // A player who is not ready yet counts as pending; their balance stays owed
                    // for a later tick.
                    if (!NativeUpgradeReadiness.IsReady(player)) { pending++; continue; }
                    if (!Register(id)) continue;
                    for (int j = 0; j < HostTools.UpgradeKeys.Length; j++)
                    {
                        string receiptKey = ReceiptKey(id, j);
                        int received = Value(receipts, receiptKey);
                        // Each step applies at most 100 of the missing amount. The receipt grows
                        // by the smaller of the requested and the applied change, so the rest
                        // stays owed: with total 150 and receipt 20, this tick adds 100, and 30
                        // remains for a later one.
                        int add = Math.Min(100, Math.Max(0, Value(totals, HostTools.UpgradeKeys[j]) - received));
                        if (add == 0) continue;
                        int change = HostTools.ApplySharedUpgrade(player, j, add);
                        if (change <= 0) continue;
                        receipts[receiptKey] = received + Math.Min(add, change);
                        // After 4 applied steps the tick stops and the next one starts with the
                        // following player, spreading native upgrade calls over several ticks.
                        if (++applied >= 4) { nextPlayer = (index + 1) % players.Length; status = "Distribuindo melhorias registradas…"; return; }
                    }
                }
                // After a full pass, the starting player moves forward by one so the same player
                // is not always served first.
                nextPlayer = (nextPlayer + 1) % players.Length;
                if (applied > 0) status = "Ganhos compartilhados pelos comandos nativos de melhoria.";
                else if (pending > 0) status = pending + " participante(s) aguardam terminar a carga e começar a se mover; o ganho está guardado.";
            }
            catch (Exception error) { Warn(error); }
        }

        /// <summary>
        /// Sets a status message and logs only the exception type, at most once every 10 seconds.
        /// </summary>
        private static void Warn(Exception error)
        {
            status = "Compartilhamento adiado: o estado nativo ainda não está disponível.";
            if (log != null && Time.unscaledTime >= nextWarning)
            {
                nextWarning = Time.unscaledTime + 10f;
                log.LogWarning("Compartilhamento de melhorias: " + error.GetType().Name);
            }
        }

        /// <summary>
        /// Tab 0 means shared and tab 1 individual. The tabs are disabled for non-hosts or while
        /// unavailable, and GUI.enabled is restored in finally so later controls stay interactive
        /// even if Tabs throws.
        /// </summary>
        internal static void DrawPanel()
        {
            HudTheme.BeginCard();
            HudTheme.Section("Como as compras beneficiam a equipe", "A regra vale quando o consumível é usado.");
            bool wasEnabled = GUI.enabled;
            GUI.enabled = wasEnabled && RuntimeSupport.IsHost && available;
            int chosen;
            try { chosen = HudTheme.Tabs(SharingEnabled ? 0 : 1, PurchasePolicies); }
            finally { GUI.enabled = wasEnabled; }
            if (RuntimeSupport.IsHost && available && chosen != (SharingEnabled ? 0 : 1))
                RuntimeSupport.Safe(() => SetSharing(chosen == 0));
            if (!RuntimeSupport.IsHost) HudTheme.Hint("O anfitrião escolhe esta regra.");
            HudTheme.Hint(status);
            HudTheme.Hint("Compartilhadas: o consumidor recebe uma vez; a equipe e quem entrar depois recebem o saldo registrado. Individuais: o consumível beneficia apenas quem o usa. Alternar não remove melhorias nem apaga recibos.");
            HudTheme.EndCard();
        }

        /// <summary>
        /// Removes the patches and clears the config and logger references, so later calls see the
        /// feature as unavailable and disabled.
        /// </summary>
        internal static void Shutdown()
        {
            available = false;
            if (harmony != null) harmony.UnpatchSelf();
            harmony = null;
            ClearTransient();
            enabled = null;
            log = null;
        }

        /// <summary>
        /// Snapshot passed from prefix to postfix through Harmony's __state; its context fields let
        /// AfterConsume reject a call that spans a change of manager, scene, room or item.
        /// </summary>
        private sealed class Consumption
        {
            internal StatsManager Stats;
            internal ItemUpgrade Item;
            internal object Room;
            internal int Scene, Instance;
            internal string Buyer;
            internal int[] Before;
        }
    }
}
