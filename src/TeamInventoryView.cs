/*
 * Builds a host-only, read-only IMGUI panel that lists each connected player's inventory slots,
 * held object and downed state. Draw clears its caches whenever the active scene handle or the
 * Photon room object changes, and rebuilds the rows through Refresh at most every half second.
 * Refresh first maps item hash codes to display labels using the StatsManager item tables. It then
 * reads the local player's slots straight from Inventory, and each other player's three slots from
 * StatsManager's per-slot dictionaries, which Slot resolves through that hash-to-label map. A hash
 * that meets two different labels is set aside so it renders as unidentified rather than as a
 * guess.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace RepoGeral
{
    internal static class TeamInventoryView
    {
        /// <summary>
        /// One card's worth of data, rebuilt on every Refresh; Slots and Held already hold resolved
        /// labels, so Draw does no lookups of its own.
        /// </summary>
        private sealed class Row
        {
            internal string Name;
            internal string Held;
            internal string[] Slots;
            internal bool Dead;
        }

        private static readonly List<Row> rows = new List<Row>();
        /// <summary>
        /// Item hash code to label, filled by AddName during Refresh and read by Slot.
        /// </summary>
        private static readonly Dictionary<int, string> names = new Dictionary<int, string>();
        /// <summary>
        /// Hashes that appeared with more than one distinct label; Slot reports these as
        /// unidentified even though names still holds the first label seen.
        /// </summary>
        private static readonly HashSet<int> ambiguous = new HashSet<int>();
        private static string search = "";
        private static float nextRefresh;
        private static int scene = -1;
        /// <summary>
        /// Room seen on the last Draw, compared by reference to detect joining, leaving or
        /// switching rooms.
        /// </summary>
        private static object room;

        /// <summary>
        /// Besides emptying the caches, zeroing nextRefresh makes the very next Draw call Refresh
        /// immediately.
        /// </summary>
        internal static void Reset()
        {
            rows.Clear(); names.Clear(); ambiguous.Clear();
            room = null; scene = -1; nextRefresh = 0f;
        }

        internal static void Draw()
        {
            if (!RuntimeSupport.IsHost) return;
            object currentRoom = PhotonNetwork.CurrentRoom;
            int activeScene = SceneManager.GetActiveScene().handle;
            // A changed scene handle or a different room object invalidates all cached rows and
            // labels; because Reset zeroes nextRefresh, the refresh below runs on this same call.
            if (scene != activeScene || currentRoom != room)
            {
                Reset();
                room = currentRoom;
                scene = activeScene;
            }
            if (Time.unscaledTime >= nextRefresh)
            {
                // Unscaled time keeps the half-second cadence running even when the time scale is
                // zero.
                nextRefresh = Time.unscaledTime + 0.5f;
                Refresh();
            }
            HudTheme.Section("Quem está levando o quê?", rows.Count + " pessoas · consulta automática, sem alterar os itens.");
            HudTheme.Hint("Buscar jogador");
            search = RuntimeSupport.TextField("team_inventory_search", search);
            if (rows.Count == 0)
            {
                HudTheme.Empty("Aguardando a equipe", "Os inventários aparecem depois que os personagens são carregados.");
                return;
            }
            bool any = false;
            foreach (Row row in rows)
            {
                // Case-insensitive substring filter; an empty search matches every name because
                // IndexOf of an empty string returns 0.
                if (row.Name.IndexOf(search, StringComparison.OrdinalIgnoreCase) < 0) continue;
                any = true;
                HudTheme.BeginCard();
                HudTheme.Section(row.Name + (row.Dead ? " · Caído" : ""));
                for (int i = 0; i < row.Slots.Length; i++)
                {
                    // Slots are laid out three per row. With 4 slots, i=0 opens a row and i=2
                    // closes it; i=3 then opens another row and also closes it as the last slot.
                    if (i % 3 == 0) GUILayout.BeginHorizontal();
                    GUILayout.BeginVertical(GUILayout.ExpandWidth(true));
                    HudTheme.HintRaw(L.T("ESPAÇO ") + (i + 1));
                    GUILayout.Label(L.T(row.Slots[i]));
                    GUILayout.EndVertical();
                    if (i % 3 == 2 || i == row.Slots.Length - 1) GUILayout.EndHorizontal();
                }
                HudTheme.Hint("Nas mãos · " + row.Held);
                HudTheme.EndCard();
                GUILayout.Space(8f);
            }
            if (!any) HudTheme.Empty("Nenhum nome encontrado", "Limpe a busca para ver toda a equipe.");
            HudTheme.Hint("Convidados: três espaços nativos. Itens de outros mods só aparecem se o jogo fornecer seus dados.");
        }

        /// <summary>
        /// Stores a label for a hash. A different label for an already-known hash marks the hash
        /// ambiguous and keeps the first entry; repeating the same label changes nothing.
        /// </summary>
        private static void AddName(int hash, string label)
        {
            string existing;
            if (names.TryGetValue(hash, out existing) &&
                !string.Equals(existing, label, StringComparison.Ordinal))
            {
                ambiguous.Add(hash);
                return;
            }
            names[hash] = label;
        }

        private static void Refresh()
        {
            // Name tables are rebuilt from scratch each time, so ambiguity is judged only against
            // the current item tables.
            rows.Clear(); names.Clear(); ambiguous.Clear();
            StatsManager stats = StatsManager.instance;
            if (stats && stats.itemDictionary != null)
            {
                // Each native item is keyed by the hash code of its dictionary key, so Slot can
                // turn a stored slot hash back into that item's label.
                foreach (var item in stats.itemDictionary)
                    if (item.Key != null && item.Value)
                        AddName(item.Key.GetHashCode(), Spawner.NativeItemLabel(item.Value));
                if (stats.item != null)
                {
                    foreach (var purchased in stats.item)
                    {
                        if (string.IsNullOrEmpty(purchased.Key)) continue;
                        // Only the text before the first '/' names the prefab. For example, key
                        // "A/2" looks up item "A", and the full key "A/2" gets that item's label
                        // under its own hash.
                        string prefab = purchased.Key.Split('/')[0];
                        Item native;
                        if (stats.itemDictionary.TryGetValue(prefab, out native) && native)
                            AddName(purchased.Key.GetHashCode(), Spawner.NativeItemLabel(native));
                    }
                }
            }
            // Sorting by display name keeps the card order stable between refreshes.
            foreach (PlayerAvatar player in HostTools.ConnectedPlayers().OrderBy(RuntimeSupport.PlayerName))
            {
                if (!player) continue;
                string id = SemiFunc.PlayerGetSteamID(player);
                string[] slots = new string[3];
                // Only the local player's inventory is read directly. The slot count follows
                // GetAllSpots, clamped to 3..9: 2 spots give 3 entries with the third shown as
                // waiting for data, and 12 spots show only the first 9.
                if (player == RuntimeSupport.LocalPlayer && Inventory.instance)
                {
                    var all = Inventory.instance.GetAllSpots();
                    slots = new string[System.Math.Max(3, System.Math.Min(9, all.Count))];
                    for (int i = 0; i < slots.Length; i++)
                        slots[i] = i >= all.Count || !all[i] ? "Aguardando dados" :
                            (all[i].CurrentItem ? ItemLabel(all[i].CurrentItem) : "Vazio");
                }
                else
                {
                    // Remote players always get exactly three slots, looked up by player ID;
                    // without a StatsManager each slot shows the waiting label.
                    slots[0] = Slot(stats ? stats.playerInventorySpot1 : null, id);
                    slots[1] = Slot(stats ? stats.playerInventorySpot2 : null, id);
                    slots[2] = Slot(stats ? stats.playerInventorySpot3 : null, id);
                }
                // The held object comes from the grabber's grabbedPhysGrabObject field, read
                // through RuntimeSupport.Get; a player with no grabber counts as empty-handed.
                PhysGrabObject held = player.physGrabber ? RuntimeSupport.Get<PhysGrabObject>(player.physGrabber, "grabbedPhysGrabObject") : null;
                rows.Add(new Row { Name = RuntimeSupport.PlayerName(player) + (player == RuntimeSupport.LocalPlayer ? " (você)" : ""), Slots = slots, Dead = PlayerState.IsDead(player), Held = held ? ItemLabel(held) : "Livre" });
            }
        }

        /// <summary>
        /// Translates a stored hash in this order: a null table or empty ID means data not loaded
        /// yet, a missing ID means nothing was reported, -1 means empty, and an ambiguous or
        /// unknown hash means unidentified.
        /// </summary>
        private static string Slot(IDictionary<string, int> values, string id)
        {
            if (values == null || string.IsNullOrEmpty(id)) return "Aguardando dados";
            int itemHash;
            if (!values.TryGetValue(id, out itemHash)) return "Sem item informado";
            if (itemHash == -1) return "Vazio";
            string label;
            if (ambiguous.Contains(itemHash) || !names.TryGetValue(itemHash, out label)) return "Item não identificado";
            return label;
        }

        /// <summary>
        /// Prefers the native item label found through ItemAttributes' item field. Failing that,
        /// valuables get a translated name with a fallback, and anything else gets a generic object
        /// label.
        /// </summary>
        private static string ItemLabel(Component component)
        {
            ItemAttributes attributes = component.GetComponent<ItemAttributes>();
            Item item = attributes ? RuntimeSupport.Get<Item>(attributes, "item") : null;
            if (item) return Spawner.NativeItemLabel(item);
            if (component.GetComponent<ValuableObject>()) return Spawner.TranslatedName(component.name, "Objeto valioso");
            return "Objeto";
        }
    }
}
