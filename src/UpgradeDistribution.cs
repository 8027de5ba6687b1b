/*
 * Lets the host either spend a bought player-upgrade item on one chosen player or grant upgrade
 * levels to that player directly, through a three-tab IMGUI panel. DrawPanel keeps the panel alive
 * by pushing panelUntil two seconds ahead, and while it is alive Tick rescans connected players
 * and nearby eligible items at most once a second. A directed use first records a DirectedItem
 * keyed by the item's instance id, then calls ItemToggle.ToggleItem with the recipient's view id.
 * ObserveConsumptionBefore and ObserveConsumptionAfter snapshot the recipient's stat levels around
 * the game's upgrade to report whether it landed. Per-room state is discarded whenever the Photon
 * room or the active scene changes, and directed use stays off unless four game methods hash to
 * stored values.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Security.Cryptography;
using BepInEx.Configuration;
using BepInEx.Logging;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace RepoGeral
{
    internal static class UpgradeDistribution
    {
        /// <summary>
        /// Display names for the 13 attributes; Grant range-checks its index against this array's
        /// length and passes the index unchanged to HostTools.ApplySharedUpgrade.
        /// </summary>
        static readonly string[] Attributes = { "Vida", "Fôlego", "Saltos", "Velocidade", "Força", "Alcance", "Arremesso", "Impulso", "Escalada", "Asas", "Descanso", "Bateria da cabeça", "Jogadores no mapa" };
        /// <summary>
        /// Pending directed uses keyed by GetInstanceID of the item, capped at 128 by
        /// DirectConsumable; entries leave only through ResetScope or a recipient mismatch found in
        /// IsIndividualConsumption.
        /// </summary>
        static readonly Dictionary<int, DirectedItem> individual = new Dictionary<int, DirectedItem>();
        static PlayerAvatar[] players = Array.Empty<PlayerAvatar>();
        /// <summary>
        /// Rebuilt on every scan, holding at most 64 entries.
        /// </summary>
        static readonly List<Consumable> consumables = new List<Consumable>();
        /// <summary>
        /// Caches the stat index decoded for each upgrade method, including negative "not
        /// recognized" results, so the decoder runs once per method; only Shutdown clears it.
        /// </summary>
        static readonly Dictionary<MethodInfo, int> decoded = new Dictionary<MethodInfo, int>();
        static PlayerAvatar recipient;
        static ItemUpgrade selectedItem;
        static object room;
        static int scene;
        static int attribute;
        static int tab;
        static int quantity = 1;
        /// <summary>
        /// Raw text of the quantity field; quantity itself only follows it when the text parses to
        /// 1..100.
        /// </summary>
        static string quantityText = "1";
        static Vector2 playerScroll;
        static Vector2 itemScroll;
        /// <summary>
        /// Tick skips work until this time; setting it to 0 forces a rescan on the next call.
        /// </summary>
        static float nextScan;
        /// <summary>
        /// Tick does nothing once two seconds pass without a DrawPanel call.
        /// </summary>
        static float panelUntil;
        static bool initialized;
        static readonly string[] Tabs = { "Regra da equipe", "Destinar consumível", "Bônus individual" };
        static string status = "Escolha um destinatário e a ação desejada.";
        /// <summary>
        /// Holds "grant" or "consume" after the first click of a two-click button; any selection
        /// change clears it, so the confirming click must follow directly.
        /// </summary>
        static string confirm;
        static ManualLogSource log;
        /// <summary>
        /// Eligible refuses every item unless this field exists, is a bool and reads false.
        /// </summary>
        static readonly FieldInfo ShopItem = typeof(ItemAttributes).GetField("shopItem", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        /// <summary>
        /// Decided once in Initialize; when false, the consumable tab only shows a notice and Tick
        /// lists nothing.
        /// </summary>
        static bool DirectedConsumableVerified;
        internal static void Initialize(ConfigFile config, ManualLogSource logger)
        {
            // The logger is set first so a failed verification can be logged.
            log = logger;
            DirectedConsumableVerified = VerifyNativeConsumption();
            initialized = true;
            ResetScope();
        }
        /// <summary>
        /// Opens a new scope by dropping all selections and pending requests and capturing the
        /// current room and scene handle (stored as int) for Scope to compare later.
        /// </summary>
        static void ResetScope()
        {
            individual.Clear();
            players = Array.Empty<PlayerAvatar>();
            consumables.Clear();
            selectedItem = null;
            recipient = null;
            confirm = null;
            nextScan = 0f;
            room = PhotonNetwork.CurrentRoom;
            scene = (int)SceneManager.GetActiveScene().handle;
        }
        /// <summary>
        /// Called before any lookup of directed entries, so a request from an earlier room or level
        /// can never match an item in the new one.
        /// </summary>
        static void Scope()
        {
            if (room != PhotonNetwork.CurrentRoom || (SceneHandle)scene != SceneManager.GetActiveScene().handle) ResetScope();
        }
        /// <summary>
        /// Shared readiness gate for the local host and for recipients: host role, live session,
        /// connected in multiplayer, level generated, game in Main state, player connected, neither
        /// disabled nor dead, and NativeUpgradeReadiness agreeing.
        /// </summary>
        static bool Ready(PlayerAvatar player) => initialized && RuntimeSupport.IsHost && !RuntimeSupport.NetworkSessionEnding && (!GameManager.Multiplayer() || PhotonNetwork.IsConnectedAndReady) && LevelGenerator.Instance && LevelGenerator.Instance.Generated && GameDirector.instance && GameDirector.instance.currentState == GameDirector.gameState.Main && HostTools.IsConnectedPlayer(player) && !RuntimeSupport.Get<bool>(player, "isDisabled") && !RuntimeSupport.Get<bool>(player, "deadSet") && NativeUpgradeReadiness.IsReady(player);
        internal static void Tick()
        {
            if (!initialized) return;
            Scope();
            // Only the host scans, and only while the panel was drawn recently.
            if (!RuntimeSupport.IsHost || Time.unscaledTime > panelUntil || Time.unscaledTime < nextScan) return;
            nextScan = Time.unscaledTime + 1f;
            players = HostTools.ConnectedPlayers();
            // Drops a recipient who disconnected, along with any half-finished confirmation.
            if (recipient && !HostTools.IsConnectedPlayer(recipient)) { recipient = null; confirm = null; }
            consumables.Clear();
            PlayerAvatar local = RuntimeSupport.LocalPlayer;
            // The list stays empty after the Clear unless the consumable tab is open, verification
            // passed and the local player is ready.
            if (tab != 1 || !DirectedConsumableVerified || !Ready(local)) return;
            foreach (ItemAttributes attributes in SceneObjectIndex.Population<ItemAttributes>())
            {
                if (!attributes) continue;
                ItemUpgrade item = attributes.GetComponent<ItemUpgrade>();
                // Items that already have a pending request are left out so they cannot be
                // directed twice.
                if (Eligible(item, local.transform.position) && !individual.ContainsKey(item.GetInstanceID()))
                {
                    // Numbering follows list position, so the first accepted item is labeled with
                    // 1.
                    consumables.Add(new Consumable { Item = item, Label = Spawner.ItemTitle(attributes.item, consumables.Count + 1) });
                    if (consumables.Count >= 64) break;
                }
            }
            // A selected item that dropped out of this scan is deselected.
            if (selectedItem && !consumables.Exists(x => x.Item == selectedItem)) { selectedItem = null; confirm = null; }
        }
        /// <summary>
        /// An item qualifies only if all checks pass. The 225 limit is 15 m squared: an item 14 m
        /// away gives 196 and passes, one 16 m away gives 256 and fails.
        /// </summary>
        static bool Eligible(ItemUpgrade item, Vector3 origin)
        {
            if (!item || !item.gameObject.activeInHierarchy || !item.isPlayerUpgrade || item.gameObject.scene.handle != (SceneHandle)scene || RuntimeSupport.Get<bool>(item, "upgradeDone") || (item.transform.position - origin).sqrMagnitude > 225f) return false;
            ItemToggle toggle = item.GetComponent<ItemToggle>();
            ItemAttributes attributes = item.GetComponent<ItemAttributes>();
            // Shop-flagged items, and any item while the run is in the shop, are refused, so only
            // bought items lying in the level qualify.
            if (!attributes || !attributes.item || ShopItem == null || ShopItem.FieldType != typeof(bool) || (bool)ShopItem.GetValue(attributes) || SemiFunc.RunIsShop()) return false;
            string instance = RuntimeSupport.Get<string>(attributes, "instanceName");
            // The item's instanceName must be a key of StatsManager.item.
            if (!StatsManager.instance || string.IsNullOrEmpty(instance) || !StatsManager.instance.item.ContainsKey(instance)) return false;
            PhysGrabObject physics = item.GetComponent<PhysGrabObject>();
            ItemEquippable equippable = item.GetComponent<ItemEquippable>();
            // Refuses items that are being held or are equipped.
            if (!physics || physics.grabbed || physics.playerGrabbing.Count != 0 || equippable && RuntimeSupport.Get<bool>(equippable, "isEquipped")) return false;
            PhotonView view = item.GetComponent<PhotonView>();
            // In multiplayer the view must have a positive id that Photon resolves back to this
            // same view, because ToggleItem is driven by view ids.
            if (GameManager.Multiplayer() && (!view || view.ViewID <= 0 || PhotonNetwork.GetPhotonView(view.ViewID) != view)) return false;
            // The toggle must be enabled, switched off, not disabled, and wired exactly as
            // NativeCallbacks requires.
            return toggle && toggle.enabled && !toggle.toggleState && !RuntimeSupport.Get<bool>(toggle, "disabled") && NativeCallbacks(item, toggle);
        }
        /// <summary>
        /// Accepts only a single active onToggle listener calling PlayerUpgrade on this item, plus
        /// a single active upgradeEvent listener whose parameterless method decodes to a stat index
        /// of 0 or more. Any other active listener, or zero listeners on either event, returns
        /// false.
        /// </summary>
        static bool NativeCallbacks(ItemUpgrade item, ItemToggle toggle)
        {
            // The upgrade component's own itemToggle must be this toggle.
            if (RuntimeSupport.Get<ItemToggle>(item, "itemToggle") != toggle || toggle.onToggle == null || item.upgradeEvent == null) return false;
            int toggles = 0;
            for (int i = 0; i < toggle.onToggle.GetPersistentEventCount(); i++)
            {
                if (toggle.onToggle.GetPersistentListenerState(i) == UnityEngine.Events.UnityEventCallState.Off) continue;
                if (toggle.onToggle.GetPersistentTarget(i) != item || toggle.onToggle.GetPersistentMethodName(i) != "PlayerUpgrade") return false;
                toggles++;
            }
            int upgrades = 0;
            for (int i = 0; i < item.upgradeEvent.GetPersistentEventCount(); i++)
            {
                if (item.upgradeEvent.GetPersistentListenerState(i) == UnityEngine.Events.UnityEventCallState.Off) continue;
                Component target = item.upgradeEvent.GetPersistentTarget(i) as Component;
                // The target must sit on the same GameObject, come from the game's assembly and
                // share the same toggle.
                if (!target || target.gameObject != item.gameObject || target.GetType().Assembly != typeof(ItemUpgrade).Assembly || RuntimeSupport.Get<ItemToggle>(target, "itemToggle") != toggle) return false;
                // Only a parameterless method matches; a name that exists only with parameters
                // yields null and fails.
                MethodInfo method = target.GetType().GetMethod(item.upgradeEvent.GetPersistentMethodName(i), BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                if (method == null) return false;
                if (!decoded.TryGetValue(method, out int stat)) { stat = ShoppingUpgradeDecoder.Read(method, typeof(PunManager), typeof(SemiFunc)); decoded[method] = stat; }
                if (stat < 0) return false;
                upgrades++;
            }
            return toggles == 1 && upgrades == 1;
        }

        /// <summary>
        /// Hashes the IL of four game methods; a missing method, a differing hash or any reflection
        /// exception leaves directed use disabled. Only the exception type name is logged.
        /// </summary>
        static bool VerifyNativeConsumption()
        {
            try
            {
                return Matches(typeof(ItemToggle), "ToggleItem", "825C19241AA151D81BB35C8C7716BE80472F9787AFA3A71B66BEA205919B9C43")
                    && Matches(typeof(ItemToggle), "ToggleItemLogic", "775133F115286EC3B6213E30D9F115194A86C0B14429C0383290500809EC2614")
                    && Matches(typeof(ItemToggle), "ToggleItemRPC", "2844451FC911B5A46FC58BA1324406371C8885E4671DF5D5E26E858EBF726607")
                    && Matches(typeof(ItemUpgrade), "PlayerUpgrade", "AD850D9F8D94FC9B7B56BF916F259F51138CD1635B8DB79475324A5711F36686");
            }
            catch (Exception error)
            {
                if (log != null) log.LogWarning("Contrato de consumível indisponível: " + error.GetType().Name);
                return false;
            }
        }

        /// <summary>
        /// Compares SHA-256 of the method's IL bytes, formatted as uppercase hex with the dashes
        /// from BitConverter removed, against the expected string. A method without a body returns
        /// false.
        /// </summary>
        static bool Matches(Type type, string method, string expected)
        {
            MethodInfo info = type.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (info == null || info.GetMethodBody() == null) return false;
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(info.GetMethodBody().GetILAsByteArray())).Replace("-", "") == expected;
        }

        /// <summary>
        /// True only while the item has a pending entry for this exact object, room and scene, its
        /// toggle is on, and the toggle's player view id and the recipient's id still match the
        /// request. A recipient mismatch deletes the entry; a toggle that is off just returns false
        /// and keeps it.
        /// </summary>
        internal static bool IsIndividualConsumption(ItemUpgrade item)
        {
            if (!initialized || !RuntimeSupport.IsHost || !item) return false;
            Scope();
            // Comparing the stored object guards against the instance id now naming a different
            // item.
            if (!individual.TryGetValue(item.GetInstanceID(), out DirectedItem directed) || directed.Item != item || directed.Room != PhotonNetwork.CurrentRoom || directed.Scene != scene) return false;
            ItemToggle toggle = item.GetComponent<ItemToggle>();
            PhotonView recipientView = directed.Recipient ? directed.Recipient.GetComponent<PhotonView>() : null;
            if (!toggle || !toggle.toggleState) return false;
            if (!HostTools.IsConnectedPlayer(directed.Recipient) || !recipientView || RuntimeSupport.Get<int>(toggle, "playerTogglePhotonID") != recipientView.ViewID || SemiFunc.PlayerGetSteamID(directed.Recipient) != directed.Id) { individual.Remove(item.GetInstanceID()); return false; }
            return true;
        }

        /// <summary>
        /// Takes the recipient's level snapshot once per request, and only while StatsManager is
        /// the same instance captured at request time. Exceptions become a status message instead
        /// of propagating.
        /// </summary>
        internal static void ObserveConsumptionBefore(ItemUpgrade item)
        {
            try
            {
                if (!IsIndividualConsumption(item)) return;
                DirectedItem directed = individual[item.GetInstanceID()];
                if (directed.Observed || directed.Confirmed || !Ready(directed.Recipient) || StatsManager.instance != directed.Stats) return;
                directed.Before = ReadLevels(directed.Id);
                directed.Observed = true;
            }
            catch (Exception error) { Report(error); }
        }

        internal static void ObserveConsumptionAfter(ItemUpgrade item)
        {
            try
            {
                // Scope and IsIndividualConsumption are not called here; room and scene are
                // compared directly. Only a true null reference stops at the ReferenceEquals
                // check, so a Unity object that compares as null still reaches the lookup.
                if (!initialized || !RuntimeSupport.IsHost || ReferenceEquals(item, null) || !individual.TryGetValue(item.GetInstanceID(), out DirectedItem directed) || directed.Item != item || directed.Room != PhotonNetwork.CurrentRoom || (SceneHandle)directed.Scene != SceneManager.GetActiveScene().handle) return;
                if (!directed.Observed || directed.Confirmed || !RuntimeSupport.Get<bool>(item, "upgradeDone") || StatsManager.instance != directed.Stats) return;
                int[] after = ReadLevels(directed.Id);
                int gained = 0;
                // Sums only increases per field, so a drop elsewhere cannot cancel a gain: before
                // {2,0} and after {3,0} gives 1.
                for (int i = 0; i < after.Length; i++) gained += Math.Max(0, after[i] - directed.Before[i]);
                // Set whether or not a gain was found, so each request reports once.
                directed.Confirmed = true;
                status = gained > 0 ? "Consumível aplicado ao destinatário. Não foi compartilhado com a equipe." : "O jogo consumiu o item, mas o ganho individual não pôde ser confirmado. Não houve repetição automática.";
                RuntimeSupport.Status = status;
            }
            catch (Exception error) { Report(error); }
        }

        /// <summary>
        /// Returns one level per HostTools.UpgradeFields entry, read from the StatsManager
        /// dictionary of that name; a player missing from a dictionary reads 0, a missing
        /// dictionary throws.
        /// </summary>
        static int[] ReadLevels(string id)
        {
            int[] levels = new int[HostTools.UpgradeFields.Length];
            for (int i = 0; i < levels.Length; i++)
            {
                var values = RuntimeSupport.Get<Dictionary<string, int>>(StatsManager.instance, HostTools.UpgradeFields[i]);
                if (values == null) throw new InvalidOperationException("Atributos nativos indisponíveis.");
                values.TryGetValue(id, out levels[i]);
            }
            return levels;
        }

        /// <summary>
        /// Validates everything, records the request, then triggers the game's own toggle on the
        /// recipient's behalf.
        /// </summary>
        static void DirectConsumable(ItemUpgrade item, PlayerAvatar target)
        {
            RuntimeSupport.RequireHost();
            Scope();
            if (!DirectedConsumableVerified) throw new InvalidOperationException("Uso direcionado aguardando verificação da rotina nativa do jogo.");
            if (!Ready(target) || !TeamUpgradeSharing.SharingAvailable) throw new InvalidOperationException("Aguarde o destinatário ficar pronto; o acompanhamento de consumo precisa estar disponível.");
            PlayerAvatar local = RuntimeSupport.LocalPlayer;
            if (!Ready(local) || !Eligible(item, local.transform.position)) throw new InvalidOperationException("Escolha um consumível comprado e solto a até 15 m, fora da loja.");
            // Caps pending requests at 128 per scope.
            if (individual.Count >= 128) throw new InvalidOperationException("Limite de direcionamentos desta etapa atingido.");
            PhotonView recipientView = target.GetComponent<PhotonView>(); string id = SemiFunc.PlayerGetSteamID(target);
            // An empty id or "0" is rejected because IsIndividualConsumption later matches the
            // recipient by this id.
            if (!recipientView || recipientView.ViewID <= 0 || string.IsNullOrEmpty(id) || id == "0") throw new InvalidOperationException("Destinatário nativo indisponível.");
            if (individual.ContainsKey(item.GetInstanceID())) throw new InvalidOperationException("Este consumível já recebeu um pedido. Aguarde o resultado nativo.");
            int itemId = item.GetInstanceID();
            // The entry must exist before ToggleItem, because the observe hooks look it up; Stats
            // is captured so observation aborts if StatsManager is replaced.
            individual.Add(itemId, new DirectedItem { Item = item, Recipient = target, Stats = StatsManager.instance, Room = room, Scene = scene, Id = id });
            status = "Pedido individual enviado pelo uso nativo do consumível. Aguardando confirmação local.";
            item.GetComponent<ItemToggle>().ToggleItem(true, recipientView.ViewID);
            // If the after-hook already confirmed the request during ToggleItem, its status is
            // kept; otherwise the message says confirmation is pending.
            if (individual.TryGetValue(itemId, out DirectedItem sent) && !sent.Confirmed) status = "Uso solicitado; confirmação local pendente. O consumível não será reenviado automaticamente.";
            RuntimeSupport.Status = status;
        }
        /// <summary>
        /// Throws for an unready player, an index outside the attribute list or an amount outside
        /// 1..100. The status reports the count ApplySharedUpgrade returned, and a result of 0 or
        /// less throws.
        /// </summary>
        static void Grant(PlayerAvatar target, int index, int amount)
        {
            RuntimeSupport.RequireHost();
            if (!Ready(target) || index < 0 || index >= Attributes.Length || amount < 1 || amount > 100) throw new InvalidOperationException("Jogador, atributo ou quantidade indisponível.");
            int applied = HostTools.ApplySharedUpgrade(target, index, amount);
            if (applied <= 0) throw new InvalidOperationException("O jogo ainda não confirmou o bônus. Tente novamente quando o jogador estiver pronto.");
            status = applied + " nível(is) concedido(s) ao jogador. Não gasta consumíveis nem aumenta o saldo compartilhado.";
            RuntimeSupport.Status = status;
        }
        static string PlayerLabel(PlayerAvatar player)
        {
            if (!player) return "Jogador indisponível";
            return RuntimeSupport.Clean(RuntimeSupport.Get<string>(player, "playerName"));
        }
        internal static void DrawPanel()
        {
            if (!initialized) return;
            // Every draw keeps the panel alive for two more seconds, which is what lets Tick scan.
            panelUntil = Time.unscaledTime + 2f;
            tab = HudTheme.Tabs(tab, Tabs);
            // The team tab is drawn entirely by TeamUpgradeSharing.
            if (tab == 0) { TeamUpgradeSharing.DrawPanel(); HudTheme.Hint("Para reservar um item comprado a uma pessoa, use Destinar consumível. Esse uso não entra no compartilhamento."); return; }
            if (!RuntimeSupport.IsHost) { HudTheme.Empty("Melhorias do anfitrião", "Apenas o anfitrião pode destinar consumíveis ou conceder bônus.", 7); return; }
            GUILayout.BeginHorizontal();
            GUILayout.BeginVertical(GUILayout.Width(220));
            HudTheme.BeginCard(); HudTheme.Section("Destinatário", "Selecione um jogador.", 7);
            playerScroll = GUILayout.BeginScrollView(playerScroll, GUILayout.MaxHeight(180));
            if (players.Length == 0) HudTheme.Hint("Aguardando jogadores conectados.");
            // Copies the loop variable so each button's closure selects its own player.
            foreach (PlayerAvatar player in players) { PlayerAvatar selected = player; HudTheme.Button((recipient == player ? "● " : "○ ") + PlayerLabel(player), () => { recipient = selected; confirm = null; }, true, false, false); }
            GUILayout.EndScrollView(); if (recipient && !Ready(recipient)) HudTheme.Hint("Aguarde terminar o carregamento e começar a se mover."); HudTheme.EndCard(); GUILayout.EndVertical();
            GUILayout.BeginVertical();
            // Closes the vertical and horizontal groups opened above before returning, keeping
            // GUILayout begin and end calls balanced.
            if (tab == 1) { DrawConsumables(); GUILayout.EndVertical(); GUILayout.EndHorizontal(); HudTheme.Notice(status, false); return; }
            HudTheme.BeginCard();
            HudTheme.Section("Bônus individual", "Não gasta itens nem cria saldo compartilhado.", 3);
            int next = GUILayout.SelectionGrid(attribute, L.A(Attributes), 3); if (next != attribute) { attribute = next; confirm = null; }
            GUILayout.Label(L.T("Quantidade · 1 a 100 níveis"));
            GUILayout.BeginHorizontal(); HudTheme.Button("−", () => SetQuantity(Math.Max(1, quantity - 1)), true, false, false);
            string nextText = RuntimeSupport.TextField("quantidadeBonusIndividual", quantityText, 3); if (nextText != quantityText) { quantityText = nextText; confirm = null; }
            HudTheme.Button("+", () => SetQuantity(Math.Min(100, quantity + 1)), true, false, false); GUILayout.EndHorizontal();
            // While the text is invalid, quantity keeps its last valid value and the grant button
            // is disabled.
            bool valid = int.TryParse(quantityText, out int parsed) && parsed >= 1 && parsed <= 100;
            if (valid) quantity = parsed;
            GUILayout.BeginHorizontal(); HudTheme.Button("1", () => SetQuantity(1), true, false, false); HudTheme.Button("5", () => SetQuantity(5), true, false, false); HudTheme.Button("10", () => SetQuantity(10), true, false, false); GUILayout.EndHorizontal();
            if (!valid) HudTheme.Hint("Digite um número inteiro de 1 a 100.");
            if (recipient) HudTheme.Hint(PlayerLabel(recipient) + " recebe +" + quantity + " em " + Attributes[attribute] + ".");
            string label = confirm == "grant" ? "Confirmar bônus individual" : "Conceder ao destinatário";
            // The first click only arms confirmation; the second clears it and calls Grant with
            // the current attribute and quantity.
            HudTheme.Button(label, () => { if (confirm != "grant") confirm = "grant"; else { confirm = null; Grant(recipient, attribute, quantity); } }, valid && Ready(recipient), true, false);
            HudTheme.Hint("Melhorias existentes são mantidas. Os novos valores entram no próximo salvamento nativo.");
            HudTheme.EndCard();
            GUILayout.EndVertical(); GUILayout.EndHorizontal();
            HudTheme.Notice(status, false);
        }

        static void DrawConsumables()
        {
            HudTheme.BeginCard();
            HudTheme.Section("Consumível comprado", "Usa um item real uma única vez, somente no destinatário.", 6);
            if (!DirectedConsumableVerified || !TeamUpgradeSharing.SharingAvailable) { HudTheme.Notice("Uso dirigido indisponível nesta versão do jogo. O uso manual mantém a regra da equipe.", true); HudTheme.EndCard(); return; }
            itemScroll = GUILayout.BeginScrollView(itemScroll, GUILayout.MaxHeight(180));
            foreach (Consumable item in consumables) { ItemUpgrade itemRef = item.Item; HudTheme.Button((selectedItem == itemRef ? "● " : "○ ") + item.Label, () => { selectedItem = itemRef; confirm = null; }, true, false, false); }
            GUILayout.EndScrollView();
            if (consumables.Count == 0) HudTheme.Hint("Nenhum consumível compatível, comprado e solto a até 15 m. Disponível fora da loja.");
            if (recipient) HudTheme.Hint("Destinatário · " + PlayerLabel(recipient));
            string label = confirm == "consume" ? "Confirmar e consumir 1 item" : "Destinar ao jogador";
            // After a directed use, the selection is cleared and nextScan is reset so the next
            // Tick rescans, and the item, now pending, leaves the list.
            HudTheme.Button(label, () => { if (confirm != "consume") confirm = "consume"; else { confirm = null; DirectConsumable(selectedItem, recipient); selectedItem = null; nextScan = 0f; } }, selectedItem && Ready(recipient), true, false);
            HudTheme.Hint("Reduz o estoque nativo. Não cria bônus para a equipe e não repete pedidos sem confirmação.");
            HudTheme.EndCard();
        }
        /// <summary>
        /// Keeps the number and its text in step and drops any armed confirmation.
        /// </summary>
        static void SetQuantity(int value) { quantity = value; quantityText = value.ToString(); confirm = null; }
        /// <summary>
        /// Logs only the exception type name.
        /// </summary>
        static void Report(Exception error)
        {
            status = "Não foi possível confirmar o consumo; o pedido não será repetido automaticamente.";
            if (log != null) log.LogWarning("Distribuição individual: " + error.GetType().Name);
        }
        /// <summary>
        /// Clears all state, including the decode cache and the verification result; Initialize
        /// must run again before anything works.
        /// </summary>
        internal static void Shutdown()
        {
            initialized = false; ResetScope(); decoded.Clear(); DirectedConsumableVerified = false; log = null;
        }
        /// <summary>
        /// One directed request. Before is filled by ObserveConsumptionBefore, and Observed and
        /// Confirmed make each observation happen once.
        /// </summary>
        sealed class DirectedItem { internal ItemUpgrade Item; internal PlayerAvatar Recipient; internal StatsManager Stats; internal object Room; internal int Scene; internal string Id; internal int[] Before; internal bool Observed; internal bool Confirmed; }
        sealed class Consumable { internal ItemUpgrade Item; internal string Label; }
    }
}
