/*
 * Extends the local player's inventory past the three native slots when hosting, maps keys 4 to 9
 * to the extra slots, and can stop the game from unequipping the local inventory on death. When
 * hosting with the option on, it also remembers which item instance sits in each slot and asks the
 * game to re-equip the same instances after a scene change. Initialize must run first because it
 * binds the config entries and installs the prefix that Tick and the panel read. Tick is the
 * per-frame driver that moves data from the remembered map to the pending map to equip requests,
 * and DrawPanel reports the shared status string. Shutdown removes the patch and the empty slots
 * this class added.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

namespace RepoGeral
{
    static class InventoryTools
    {
        // Impede ações do jogo enquanto a interface do mod estiver aberta.
        public static Func<bool> InputBlocked;

        /// <summary>
        /// Indexed by spot index minus three, so spot 3 uses Digit4 and spot 8 uses Digit9.
        /// </summary>
        static readonly Key[] ExtraSlotKeys =
        {
            Key.Digit4, Key.Digit5, Key.Digit6, Key.Digit7, Key.Digit8, Key.Digit9
        };

        /// <summary>
        /// Desired slot count, read only while hosting; guests always target three.
        /// </summary>
        static ConfigEntry<int> slots;
        static ConfigEntry<bool> keepOnDeath;
        static ConfigEntry<bool> keepBetweenStages;
        static Harmony harmony;
        /// <summary>
        /// Inventory the extra slots were added to; a different instance resets the added list.
        /// </summary>
        static Inventory inventory;
        /// <summary>
        /// Handle of the last scene seen, compared each tick to detect a scene change.
        /// </summary>
        static int scene;
        static object room;
        static float nextScan;
        /// <summary>
        /// Deadline for sending new equip requests, set 45 seconds after a scene change.
        /// </summary>
        static float restoreUntil;
        /// <summary>
        /// Earliest time the next menu click is accepted.
        /// </summary>
        static float nextMenuUse;
        static string status = "Slots normais: 1, 2 e 3. Extras: teclas 4 a 9.";
        /// <summary>
        /// Whether host plus the stage option was active on the previous tick.
        /// </summary>
        static bool recordingTransitions;
        /// <summary>
        /// Only spots listed here are ever removed when shrinking or shutting down.
        /// </summary>
        static readonly List<InventorySpot> added = new List<InventorySpot>();
        /// <summary>
        /// Spot index to item instanceName, from the most recent scan.
        /// </summary>
        static readonly Dictionary<int, string> remembered = new Dictionary<int, string>();
        /// <summary>
        /// Spot index to instanceName still waiting to be re-equipped in the new scene.
        /// </summary>
        static readonly Dictionary<int, string> pending = new Dictionary<int, string>();

        /// <summary>
        /// Only the local player's real slot count is known; every other player, or a local
        /// inventory with fewer than three spots, reports 3.
        /// </summary>
        public static int SlotCount(PlayerAvatar player)
        {
            if (player && player == RuntimeSupport.LocalPlayer && Inventory.instance)
            {
                var complete = Inventory.instance.GetAllSpots();
                if (complete != null && complete.Count >= 3) return complete.Count;
            }
            return 3;
        }

        /// <summary>
        /// Returns 0 both for an empty inventory and for missing data; SlotSummary tells the two
        /// apart.
        /// </summary>
        public static int OccupiedSlots(PlayerAvatar player)
        {
            int occupied;
            return TryOccupiedSlots(player, out occupied) ? occupied : 0;
        }

        public static string SlotSummary(PlayerAvatar player)
        {
            int occupied;
            if (!TryOccupiedSlots(player, out occupied)) return "Inventário aguardando dados";
            // For example "2/5 slots" for the local player, or "1/3 slots nativos conhecidos" for
            // another player.
            return occupied + "/" + SlotCount(player) + (player == RuntimeSupport.LocalPlayer ? " slots" : " slots nativos conhecidos");
        }

        /// <summary>
        /// The local player is counted from live spots, extras included; other players fall back to
        /// the StatsManager dictionaries keyed by Steam ID, which only cover the three native
        /// slots.
        /// </summary>
        static bool TryOccupiedSlots(PlayerAvatar player, out int count)
        {
            count = 0;
            if (!player) return false;
            if (player == RuntimeSupport.LocalPlayer && Inventory.instance)
            {
                var local = Inventory.instance.GetAllSpots();
                if (local == null || local.Count < 3) return false;
                foreach (var spot in local) if (spot && spot.IsOccupied()) count++;
                return true;
            }
            if (!StatsManager.instance) return false;
            return TryCountNativeSlots(SemiFunc.PlayerGetSteamID(player), StatsManager.instance.playerInventorySpot1,
                StatsManager.instance.playerInventorySpot2, StatsManager.instance.playerInventorySpot3, out count);
        }

        // Mesma regra do jogo: SlotIndex -1 significa vazio.
        internal static bool TryCountNativeSlots(string id, IDictionary<string, int> first,
            IDictionary<string, int> second, IDictionary<string, int> third, out int count)
        {
            // Fails with count 0 when the id is blank, any dictionary is null, or the id is
            // missing from any of the three.
            count = 0;
            int one, two, three;
            if (string.IsNullOrWhiteSpace(id) || first == null || second == null || third == null
                || !first.TryGetValue(id, out one) || !second.TryGetValue(id, out two) || !third.TryGetValue(id, out three)) return false;
            // For example, slot values 4, -1 and 0 give a count of 2.
            count = (one != -1 ? 1 : 0) + (two != -1 ? 1 : 0) + (three != -1 ? 1 : 0);
            return true;
        }

        public static void Initialize(ConfigFile config, ManualLogSource log)
        {
            // The range keeps the value between 3 and 9, matching the panel slider and the six
            // extra keys.
            slots = config.Bind("Inventário", "QuantidadeDeSlots", 3, new ConfigDescription(
                "De 3 a 9 slots para o anfitrião. Servidor sem complemento rejeita índices extras.", new AcceptableValueRange<int>(3, 9)));
            keepOnDeath = config.Bind("Inventário", "ManterAoMorrer", false,
                "Seu inventário permanece equipado ao morrer. Não recria itens destruídos nem preserva uma campanha encerrada.");
            keepBetweenStages = config.Bind("Inventário", "ReequiparNaProximaEtapa", false,
                "Anfitrião: tenta reequipar os mesmos itens que o jogo preservou na nova etapa; não cria cópias.");
            // Recording the starting scene keeps the first Tick from treating it as a scene
            // change.
            scene = (int)SceneManager.GetActiveScene().handle;
            recordingTransitions = false;
            nextScan = 0f;
            harmony = new Harmony("br.fensavel.repogeral.inventory");
            // A prefix runs before ForceUnequip and can cancel it by returning false.
            harmony.Patch(AccessTools.Method(typeof(Inventory), "ForceUnequip"),
                prefix: new HarmonyMethod(typeof(InventoryTools), "BeforeForceUnequip"));
        }

        /// <summary>
        /// Skips the original only when keep-on-death is on, the call targets the local inventory,
        /// and the local player is dead; any other call proceeds.
        /// </summary>
        static bool BeforeForceUnequip(Inventory __instance)
        {
            var local = RuntimeSupport.LocalPlayer;
            return !(keepOnDeath.Value && __instance == Inventory.instance && local && PlayerState.IsDead(local));
        }

        static bool Blocked
        {
            // && binds tighter than ||, so a null InputBlocked falls through to the other checks,
            // and a missing InputManager counts as blocked.
            get { return InputBlocked != null && InputBlocked() || PlayerState.ChatOpen()
                || !InputManager.instance || InputManager.instance.textInputsActivePrevFrame || InputManager.instance.externalTextInputActivePrevFrame; }
        }

        /// <summary>
        /// The order matters: the scene-change capture runs before the final scan rebuilds
        /// remembered, so pending receives the previous scene's items.
        /// </summary>
        public static void Tick()
        {
            if (!GameManager.instance) return;
            bool record = RuntimeSupport.IsHost && keepBetweenStages.Value;
            if (record != recordingTransitions)
            {
                recordingTransitions = record;
                // Resetting nextScan makes the next scan run at once after the option flips.
                nextScan = 0f;
                if (!record)
                {
                    // O jogo preserva itens na transição mesmo com este recurso desligado.
                    // Desligar limpa apenas a memória local e não força um reequipamento extra.
                    pending.Clear();
                    remembered.Clear();
                }
            }
            var currentRoom = PhotonNetwork.CurrentRoom;
            // Joining or leaving a room drops all memory so items from another session are never
            // requested.
            if (room != currentRoom) { room = currentRoom; remembered.Clear(); pending.Clear(); }
            if (SemiFunc.IsMainMenu() || SemiFunc.IsSplashScreen()) { remembered.Clear(); pending.Clear(); return; }

            int current = (int)SceneManager.GetActiveScene().handle;
            // On a scene change, the last scan's slot-to-name map becomes the restore list, but
            // only for the host with the option on. Requests are allowed for 45 seconds after the
            // change. A scene without an inventory (the reload scene between stages) is skipped.
            if (current != scene && Inventory.instance)
            {
                pending.Clear();
                if (keepBetweenStages.Value && RuntimeSupport.IsHost)
                    foreach (var item in remembered) pending[item.Key] = item.Value;
                remembered.Clear();
                // The new scene brings its own Inventory, so created slots are forgotten and added
                // again on later passes.
                added.Clear();
                inventory = null;
                scene = current;
                nextScan = 0f;
                restoreUntil = Time.unscaledTime + 45f;
            }

            var inv = Inventory.instance;
            // Menu levels and the arena keep the native layout.
            if (!inv || SemiFunc.MenuLevel() || SemiFunc.RunIsArena()) return;
            var spots = inv.GetAllSpots();
            // The third native spot is the template for extra slots, so the first three must
            // exist.
            if (spots == null || spots.Count < 3 || !spots[0] || !spots[1] || !spots[2]) return;
            if (inventory != inv) { inventory = inv; added.Clear(); }

            // Guests always target three, which also removes extras once hosting stops.
            int desired = RuntimeSupport.IsHost ? slots.Value : 3;
            while (spots.Count < desired)
            {
                // Example: with 3 spots and a target of 5, the first copy gets index 3, name
                // RepoGeral_Slot_4, label "4" and sits 68 units right of the template; the next
                // gets index 4 at 136 units.
                int modelIndex = spots.Count; var template = spots[2];
                // A networked template stops expansion; the loop re-enters and stops again on
                // every tick while this holds.
                if (template.GetComponentsInChildren<PhotonView>(true).Length > 0)
                {
                    status = "Este modelo de slot contém um identificador de rede; expansão desativada por compatibilidade.";
                    break;
                }
                var copy = UnityEngine.Object.Instantiate(template.gameObject, template.transform.parent);
                copy.name = "RepoGeral_Slot_" + (modelIndex + 1);
                var spot = copy.GetComponent<InventorySpot>();
                spot.inventorySpotIndex = modelIndex;
                if (spot.noItem) spot.noItem.text = (modelIndex + 1).ToString();
                spot.transform.localPosition = template.transform.localPosition + Vector3.right * (modelIndex - 2) * 68f;
                spots.Add(spot); added.Add(spot);
            }
            // Shrinks from the end and never below index 3, stopping at the first spot this class
            // did not create or that is occupied; with 6 spots, a target of 4 and spot 5 occupied,
            // nothing is removed.
            for (int i = spots.Count - 1; i >= desired && i >= 3; i--)
            {
                var spot = spots[i];
                if (!added.Contains(spot) || spot && spot.IsOccupied()) break;
                spots.RemoveAt(i); added.Remove(spot);
                if (spot) UnityEngine.Object.Destroy(spot.gameObject);
            }

            var player = RuntimeSupport.LocalPlayer;
            // A missing or dead local player gets no extra-key input and no restore scan.
            if (!player || PlayerState.IsDead(player)) return;

            // The i < 9 bound keeps ExtraSlotKeys, which has six entries, in range.
            if (spots.Count > 3 && !Blocked && Keyboard.current != null)
                for (int i = 3; i < spots.Count && i < 9; i++)
                    if (Keyboard.current[ExtraSlotKeys[i - 3]].wasPressedThisFrame) UseSlot(i);

            // Scans run only while recording, at most every half second, and after the level is
            // generated.
            if (!recordingTransitions || Time.unscaledTime < nextScan || !LevelGenerator.Instance || !LevelGenerator.Instance.Generated) return;
            nextScan = Time.unscaledTime + .5f;
            if (RuntimeSupport.IsHost && keepBetweenStages.Value && pending.Count > 0)
            {
                // Scene items are gathered once per scan and shared by every pending entry.
                var sceneItems = RuntimeSupport.Find<ItemAttributes>();
                foreach (var pair in pending.ToArray())
                {
                    // Entries for slots that don't exist yet stay pending until expansion adds
                    // them.
                    if (pair.Key >= spots.Count || !spots[pair.Key]) continue;
                    // An occupied slot settles the entry: the right item owned by the local player
                    // is confirmed, a different instanceName is kept in place; an item without
                    // attributes leaves the entry waiting.
                    if (spots[pair.Key].IsOccupied())
                    {
                        var held = spots[pair.Key].CurrentItem;
                        var heldAttributes = held ? held.GetComponent<ItemAttributes>() : null;
                        if (held && held.IsEquipped() && held.GetOwnerPlayerAvatar() == player && heldAttributes
                            && RuntimeSupport.Get<string>(heldAttributes, "instanceName") == pair.Value)
                        { pending.Remove(pair.Key); status = "Item preservado confirmado no seu inventário, sem criar cópias."; }
                        else if (heldAttributes && RuntimeSupport.Get<string>(heldAttributes, "instanceName") != pair.Value)
                        { pending.Remove(pair.Key); status = "Um slot já estava ocupado; o item atual foi preservado."; }
                        continue;
                    }
                    var matches = sceneItems.Where(a => a && RuntimeSupport.Get<string>(a, "instanceName") == pair.Value).ToArray();
                    // Zero or several items with the same instanceName leave the entry waiting, so
                    // an ambiguous match is never equipped.
                    if (matches.Length != 1) continue;
                    var equippable = matches[0].GetComponent<ItemEquippable>();
                    if (!equippable) { pending.Remove(pair.Key); continue; }
                    // An item held by another player is dropped from pending; one already equipped
                    // by the local player in another slot stays waiting.
                    if (equippable.IsEquipped())
                    { if (equippable.GetOwnerPlayerAvatar() != player) { pending.Remove(pair.Key); status = "Um item já está com outro jogador; ele não foi retirado."; } continue; }
                    // After the deadline no new requests go out, but an occupied slot can still be
                    // confirmed above.
                    if (Time.unscaledTime >= restoreUntil) continue;
                    // The request is sent again on each scan until the slot shows occupied or the
                    // deadline passes.
                    equippable.RequestEquip(pair.Key, player.physGrabber.GetComponent<PhotonView>().ViewID);
                    status = "Pedido de reequipar enviado; aguardando confirmação do inventário.";
                }
                // Anything still pending at the deadline is discarded with a notice.
                if (pending.Count > 0 && Time.unscaledTime >= restoreUntil)
                { status = "Alguns itens não chegaram à nova etapa. O mod não recria itens perdidos ou destruídos."; pending.Clear(); }
            }
            // Rebuilt from scratch on each half-second scan and keyed by spot index. It always
            // reflects the inventory as last seen before a scene change. Items without an
            // instanceName are not preserved by the game and are not remembered.
            remembered.Clear();
            foreach (var spot in spots) if (spot && spot.IsOccupied() && spot.CurrentItem)
            {
                var item = spot.CurrentItem.GetComponent<ItemAttributes>();
                var instanceName = item ? RuntimeSupport.Get<string>(item, "instanceName") : null;
                // Keyed by the spot's own index, which the equip request above uses as its target
                // slot.
                if (!string.IsNullOrEmpty(instanceName)) remembered[spot.inventorySpotIndex] = instanceName;
            }
        }

        /// <summary>
        /// Keyboard use goes through the spot's own HandleInput via reflection; menu use unequips
        /// an occupied slot or equips the held item into an empty one.
        /// </summary>
        static void UseSlot(int index, bool fromMenu = false)
        {
            // The index is checked against the current spot count, since slots can be removed
            // between frames.
            if (!inventory || index < 0 || index >= inventory.GetAllSpots().Count) return;
            var player = RuntimeSupport.LocalPlayer;
            if (!player || PlayerState.IsDead(player)) return;
            var spot = inventory.GetSpotByIndex(index);
            if (!spot) return;
            if (fromMenu)
            {
                // Clicks at 10.0 and 10.2 seconds: the second is ignored; one at 10.3 is accepted.
                if (Time.unscaledTime < nextMenuUse) return;
                nextMenuUse = Time.unscaledTime + .3f;
                if (spot.IsOccupied()) { if (spot.CurrentItem) spot.CurrentItem.RequestUnequip(); }
                else if (player.physGrabber)
                {
                    // The held object is read from the physGrabber field by reflection.
                    var grabbed = RuntimeSupport.Get<PhysGrabObject>(player.physGrabber, "grabbedPhysGrabObject");
                    var equip = grabbed ? grabbed.GetComponent<ItemEquippable>() : null;
                    if (equip) equip.RequestEquip(index, player.physGrabber.GetComponent<PhotonView>().ViewID);
                    else status = "Segure um item que possa ser guardado antes de escolher um slot vazio.";
                }
                return;
            }
            RuntimeSupport.Invoke(spot, "HandleInput");
        }

        /// <summary>
        /// Immediate-mode GUI drawn every frame; slot buttons are laid out in rows of three.
        /// </summary>
        public static void DrawPanel()
        {
            HudTheme.Section("Seus itens", SlotSummary(RuntimeSupport.LocalPlayer));
            HudTheme.Hint("Clique em um espaço para retirar o item. Para guardar, segure um item e escolha um espaço vazio.");
            if (inventory)
            {
                int count = 0;
                foreach (var spot in inventory.GetAllSpots()) if (spot)
                {
                    var attrs = spot.CurrentItem ? spot.CurrentItem.GetComponent<ItemAttributes>() : null;
                    var item = attrs ? RuntimeSupport.Get<Item>(attrs, "item") : null;
                    string name = item ? VisualTools.Localize(item.itemNameLocalized, "Item") : "Vazio";
                    int index = spot.inventorySpotIndex;
                    // Five spots give a row of three and a row of two, the last closed after the
                    // loop.
                    if (count++ == 0) GUILayout.BeginHorizontal();
                    // Copying the index into a local gives each button's callback its own slot.
                    HudTheme.Button((index + 1) + " · " + name, () => UseSlot(index, true));
                    if (count == 3) { GUILayout.EndHorizontal(); count = 0; }
                }
                if (count != 0) GUILayout.EndHorizontal();
            }
            else HudTheme.Empty("Inventário ainda indisponível", "Os espaços aparecem quando seu personagem terminar de carregar.");
            if (!string.IsNullOrEmpty(status)) HudTheme.Notice(status);
            // The toggle writes straight to the config entry, which the ForceUnequip prefix reads.
            keepOnDeath.Value = HudTheme.Toggle(keepOnDeath.Value, "Manter itens ao morrer",
                "Preserva o inventário equipado no seu personagem.");
            // Guests see only their items and the death option.
            if (!RuntimeSupport.IsHost) return;
            HudTheme.Section("Seus espaços", "A capacidade extra se aplica somente ao seu personagem.");
            HudTheme.Hint("Espaços desejados · " + slots.Value);
            // GUI.enabled is restored in finally so later controls are never left disabled.
            bool enabled = GUI.enabled;
            try
            {
                GUI.enabled = enabled && RuntimeSupport.IsHost;
                // Rounding keeps the slider on whole slot counts from 3 to 9.
                slots.Value = Mathf.RoundToInt(GUILayout.HorizontalSlider(slots.Value, 3f, 9f));
            }
            finally { GUI.enabled = enabled; }
            HudTheme.Hint("Seus convidados mantêm três espaços. Esvazie os últimos espaços antes de reduzir a capacidade.");
            keepBetweenStages.Value = HudTheme.Toggle(keepBetweenStages.Value, "Reequipar na próxima etapa",
                "Usa somente itens preservados pelo jogo.", RuntimeSupport.IsHost);
            HudTheme.Hint("Não recupera itens destruídos, deixados para trás ou de campanhas encerradas.");
        }

        /// <summary>
        /// Unpatches, removes this class's empty extra slots from the end, then clears all shared
        /// state so a later Initialize starts fresh.
        /// </summary>
        public static void Shutdown()
        {
            TeamInventoryView.Reset();
            if (harmony != null) harmony.UnpatchSelf();
            harmony = null;
            if (inventory)
                for (int i = inventory.GetAllSpots().Count - 1; i >= 3; i--)
                {
                    var spot = inventory.GetAllSpots()[i];
                    // Same stopping rule as in Tick: a foreign or occupied spot ends the removal.
                    if (!added.Contains(spot) || spot && spot.IsOccupied()) break;
                    inventory.GetAllSpots().RemoveAt(i);
                    if (spot) UnityEngine.Object.Destroy(spot.gameObject);
                }
            added.Clear(); remembered.Clear(); pending.Clear(); inventory = null; room = null; recordingTransitions = false;
        }

        public static void DrawTeamPanel() { TeamInventoryView.Draw(); }
    }
}
