/*
 * Reads the shop items present in the current level, groups identical ones into offers, and lets
 * the user fill two alternative baskets whose cost, stock coverage and upgrade gains are compared
 * against the team's currency, without buying anything. Tick runs periodically: it resets all
 * state when the LevelGenerator instance or the Photon room changes, and re-reads the shop at most
 * once per second while Visible reports true and Ready holds. DrawPanel and its helpers only
 * render the cached stock, baskets and totals, recalculating totals whenever a basket changes.
 * ReadGains finds the upgrade an item grants by checking its persistent UnityEvent listeners and
 * handing each target method to ShoppingUpgradeDecoder. The decoder scans the method's IL and
 * accepts only a short straight-line body that makes one matching manager call; its results are
 * cached per method.
 */
#pragma warning disable 0618
#pragma warning disable 168

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using Photon.Pun;
using UnityEngine;

namespace RepoGeral
{
    /// <summary>Local comparison of two mutually exclusive shopping baskets.</summary>
    internal static class ShoppingPlanner
    {
        /// <summary>
        /// Pairs an offer with the icon of the first scene item that produced it, because
        /// ShoppingMath.Offer carries no sprite.
        /// </summary>
        private sealed class DisplayOffer
        {
            internal ShoppingMath.Offer Data;
            internal Sprite Icon;
        }

        /// <summary>
        /// Snapshot of one connected player, rebuilt on every shop read; Levels uses the same
        /// upgrade indexes as Attributes and HostTools.UpgradeFields.
        /// </summary>
        private sealed class Participant
        {
            internal PlayerAvatar Avatar;
            internal string Name;
            /// <summary>
            /// True only when the player's id is neither empty nor "0"; otherwise Levels stays all
            /// zero and the comparison shows no projection for that player.
            /// </summary>
            internal bool Known;
            internal readonly int[] Levels = new int[ShoppingMath.UpgradeCount];
        }

        private static readonly string[] Tabs = { "Montar cestas", "Comparar planos" };
        /// <summary>
        /// Labels indexed by upgrade index, so their order follows the 0 to 12 values in
        /// ShoppingUpgradeDecoder.Keys.
        /// </summary>
        private static readonly string[] Attributes =
        {
            "Vida", "Fôlego", "Saltos extras", "Velocidade", "Força", "Alcance",
            "Arremesso", "Impulso", "Escalada", "Asas", "Descanso agachado",
            "Bateria da cabeça", "Jogadores no mapa"
        };
        /// <summary>
        /// Decoder result per listener method, including -1 for rejected ones, so each method body
        /// is scanned once; only Shutdown clears it, so entries survive level changes.
        /// </summary>
        private static readonly Dictionary<MethodInfo, int> decodedUpgrades = new Dictionary<MethodInfo, int>();
        /// <summary>
        /// Offers keyed by the identity string built in ReadShop, compared ordinally; a repeated
        /// key raises Stock instead of adding an entry.
        /// </summary>
        private static readonly Dictionary<string, ShoppingMath.Offer> stock =
            new Dictionary<string, ShoppingMath.Offer>(StringComparer.Ordinal);
        /// <summary>
        /// The same offers in name order for display; filteredOffers is the slice shown by
        /// DrawOffers and is rebuilt only when filterDirty is set or the culture changes.
        /// </summary>
        private static readonly List<DisplayOffer> offers = new List<DisplayOffer>();
        private static readonly List<DisplayOffer> filteredOffers = new List<DisplayOffer>();
        private static bool filterDirty = true;
        /// <summary>
        /// Basket A is index 0 and B is index 1; lines refer to offers by Id only, so a line
        /// matches again after a re-read only if the same Id is produced.
        /// </summary>
        private static readonly List<ShoppingMath.Line>[] baskets =
        {
            new List<ShoppingMath.Line>(), new List<ShoppingMath.Line>()
        };
        private static readonly List<Participant> participants = new List<Participant>();
        /// <summary>
        /// Evaluation per basket; null until the first successful read, which DrawPanel treats as
        /// the waiting state.
        /// </summary>
        private static readonly ShoppingMath.Result[] totals = new ShoppingMath.Result[2];
        private static CompareInfo filterCulture;
        private static BepInEx.Logging.ManualLogSource log;
        private static LevelGenerator level;
        /// <summary>
        /// Kept as object and compared by reference with PhotonNetwork.CurrentRoom to detect a room
        /// change.
        /// </summary>
        private static object room;
        private static string search = "";
        private static string status = "Entre na loja para comparar as opções disponíveis.";
        /// <summary>
        /// nextRead limits shop reads to one per second; nextWarning limits failure warnings to one
        /// per 15 seconds.
        /// </summary>
        private static float nextRead, nextWarning;
        /// <summary>
        /// recipient indexes participants and is re-resolved by avatar after each rebuild, so it
        /// does not drift when the player list reorders.
        /// </summary>
        private static int tab, page, budget, recipient;
        private static bool initialized, simulateShared;

        /// <summary>
        /// Supplied by the host; while it is null or returns false, Tick never reads the shop.
        /// </summary>
        public static System.Func<bool> Visible;

        /// <summary>
        /// Tick and DrawPanel do nothing until this has set initialized; the config parameter is
        /// not read.
        /// </summary>
        public static void Initialize(ConfigFile config, BepInEx.Logging.ManualLogSource logger)
        {
            log = logger;
            initialized = true;
            Clear();
        }

        /// <summary>
        /// Besides the per-level reset, this drops Visible and the decode cache, so a later
        /// Initialize starts from nothing.
        /// </summary>
        public static void Shutdown()
        {
            initialized = false;
            Visible = null;
            Clear();
            decodedUpgrades.Clear();
            log = null;
        }

        /// <summary>
        /// Resets everything tied to one shop visit (stock, baskets, participants, paging, search)
        /// but leaves decodedUpgrades intact.
        /// </summary>
        private static void Clear()
        {
            stock.Clear();
            offers.Clear();
            filteredOffers.Clear();
            filterDirty = true;
            filterCulture = null;
            participants.Clear();
            baskets[0].Clear();
            baskets[1].Clear();
            totals[0] = totals[1] = null;
            level = null;
            room = null;
            nextRead = 0f;
            tab = recipient = page = budget = 0;
            simulateShared = false;
            search = "";
            status = "O estoque será lido quando você abrir o planejador na loja.";
        }

        /// <summary>
        /// True only in a generated shop level with stats synced, the director in Main state, no
        /// active loading screen and no menu level; both Tick and DrawPanel are gated on it.
        /// </summary>
        private static bool Ready()
        {
            return LevelGenerator.Instance && LevelGenerator.Instance.Generated &&
                   RunManager.instance && StatsManager.instance && StatsManager.instance.statsSynced &&
                   GameDirector.instance && GameDirector.instance.currentState == GameDirector.gameState.Main &&
                   (!LoadingUI.instance || !LoadingUI.instance.gameObject.activeInHierarchy) &&
                   SemiFunc.RunIsShop() && !SemiFunc.MenuLevel();
        }

        public static void Tick()
        {
            if (!initialized)
                return;
            // Old stock, baskets and participants belong to the previous level or room, so they
            // are discarded before anything else runs.
            if (level != LevelGenerator.Instance || room != PhotonNetwork.CurrentRoom)
            {
                Clear();
                level = LevelGenerator.Instance;
                room = PhotonNetwork.CurrentRoom;
            }

            // Cheap checks come first; Ready, which touches several singletons, runs only when a
            // read is actually due.
            if (Visible == null || !Visible() || Time.unscaledTime < nextRead || !Ready())
                return;
            // Set before the read, so a read that throws is also retried no sooner than one second
            // later.
            nextRead = Time.unscaledTime + 1f;
            try
            {
                ReadShop();
            }
            catch (Exception e)
            {
                // Stock and totals are dropped so DrawPanel falls back to the waiting message with
                // this status instead of stale numbers; baskets and participants are kept.
                stock.Clear();
                offers.Clear();
                filteredOffers.Clear();
                filterDirty = true;
                totals[0] = totals[1] = null;
                status = "Não foi possível ler a loja. A simulação será atualizada novamente; nenhuma compra foi feita.";
                if (log != null && Time.unscaledTime >= nextWarning)
                {
                    // Never log exception text: mods may expose player names or peer ids.
                    nextWarning = Time.unscaledTime + 15f;
                    log.LogWarning("Planejador local: " + e.GetType().Name);
                }
            }
        }

        /// <summary>
        /// Rebuilds the grouped stock from scene items, then the budget, then the participant list
        /// with upgrade levels, and finally re-evaluates both baskets.
        /// </summary>
        private static void ReadShop()
        {
            stock.Clear();
            offers.Clear();
            filterDirty = true;
            foreach (ItemAttributes a in SceneObjectIndex.Population<ItemAttributes>())
            {
                // Skips destroyed or itemless attributes, items whose shopItem flag is false, and
                // items already listed in ItemManager.spawnedItems.
                if (!a || !a.item || !RuntimeSupport.Get<bool>(a, "shopItem") ||
                    (ItemManager.instance && ItemManager.instance.spawnedItems.Contains(a)))
                    continue;
                int price = RuntimeSupport.Get<int>(a, "value");
                // Negative prices are dropped; a price of zero is kept as an offer.
                if (price < 0)
                    continue;
                int[] gains = new int[ShoppingMath.UpgradeCount];
                bool known = ReadGains(a, gains);
                // Key is instance id, price and gains; e.g. item 1234 at price 5 with undecoded
                // gains gives "1234:5:unknown". Two copies at the same price merge into Stock 2,
                // while the same item at two prices becomes two offers.
                string id = a.item.GetInstanceID() + ":" + price + ":" +
                            (known ? string.Join(",", Array.ConvertAll(gains, g => g.ToString())) : "unknown");
                ShoppingMath.Offer offer;
                if (stock.TryGetValue(id, out offer))
                {
                    offer.Stock++;
                    continue;
                }
                offer = new ShoppingMath.Offer {
                    Id = id, Name = Spawner.ItemTitle(a.item, offers.Count + 1), Price = price,
                    Stock = 1, Gains = gains, Known = known
                };
                stock.Add(id, offer);
                offers.Add(new DisplayOffer { Data = offer, Icon = a.icon });
            }

            // Sorted after grouping so the "offers.Count + 1" passed to ItemTitle follows scene
            // order, not name order.
            offers.Sort((x, y) => string.Compare(x.Data.Name, y.Data.Name, StringComparison.CurrentCultureIgnoreCase));
            // A negative currency value is treated as zero budget.
            budget = Math.Max(0, StatsManager.instance.GetRunStatCurrency());
            // Captures the selected avatar before the list is cleared, so the selection follows
            // the player rather than the old index.
            PlayerAvatar keep = recipient < participants.Count ? participants[recipient].Avatar : null;
            participants.Clear();
            foreach (PlayerAvatar p in HostTools.ConnectedPlayers())
            {
                var item = new Participant { Avatar = p, Name = RuntimeSupport.PlayerName(p) };
                string id = SemiFunc.PlayerGetSteamID(p);
                item.Known = !string.IsNullOrEmpty(id) && id != "0";
                if (item.Known)
                    for (int j = 0; j < item.Levels.Length; j++)
                    {
                        // Each level comes from a StatsManager dictionary field named by
                        // HostTools.UpgradeFields[j], keyed by the player id; a missing dictionary
                        // or entry gives 0 and negative values are clamped to 0.
                        var dictionary = RuntimeSupport.Get<Dictionary<string, int>>(
                            StatsManager.instance, HostTools.UpgradeFields[j]);
                        int v;
                        item.Levels[j] = dictionary != null && dictionary.TryGetValue(id, out v)
                            ? Math.Max(0, v) : 0;
                    }
                participants.Add(item);
            }
            // Falls back to the first participant when neither the kept avatar nor, if none was
            // kept, the local player is found.
            recipient = 0;
            for (int i = 0; i < participants.Count; i++)
                if (participants[i].Avatar == (keep ? keep : RuntimeSupport.LocalPlayer))
                {
                    recipient = i;
                    break;
                }
            // Baskets keep their lines across reads and are re-evaluated against the new stock and
            // budget.
            Recalculate();
            status = "Estoque e preços observados nesta loja. Cestas A e B são alternativas, não reservas.";
        }

        /// <summary>
        /// Adds one level per enabled persistent listener and returns true only if at least one
        /// decoded; it returns false as soon as any enabled listener is foreign, unresolvable or
        /// rejected by the decoder.
        /// </summary>
        private static bool ReadGains(ItemAttributes attributes, int[] gains)
        {
            var upgrade = attributes.GetComponent<ItemUpgrade>();
            if (!upgrade || !upgrade.isPlayerUpgrade)
                return false;
            UnityEngine.Events.UnityEvent callback = upgrade.upgradeEvent;
            if (callback == null || callback.GetPersistentEventCount() == 0)
                return false;

            // Only an exact-match native manager call is eligible. Closures,
            // replaced delegates, changed arguments and unnamed events stay
            // unknown rather than presenting an invented benefit as fact.
            bool decoded = false;
            // Listeners in the Off state are skipped; two enabled listeners for the same upgrade
            // method yield a gain of 2 at that index.
            for (int i = 0; i < callback.GetPersistentEventCount(); i++)
            {
                if (callback.GetPersistentListenerState(i) == UnityEngine.Events.UnityEventCallState.Off)
                    continue;
                UnityEngine.Object target = callback.GetPersistentTarget(i);
                // Targets outside the assembly that defines ItemUpgrade make the whole item
                // unknown.
                if (!target || target.GetType().Assembly != typeof(ItemUpgrade).Assembly)
                    return false;
                // Only a parameterless instance method is looked up, so a listener bound to a
                // method with arguments resolves to null here.
                MethodInfo method = target.GetType().GetMethod(
                    callback.GetPersistentMethodName(i),
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,
                    null, Type.EmptyTypes, null);
                if (method == null)
                    return false;
                int index;
                if (!decodedUpgrades.TryGetValue(method, out index))
                {
                    // PunManager is the type whose upgrade calls are counted; SemiFunc is the type
                    // whose player lookups are allowed.
                    index = ShoppingUpgradeDecoder.Read(method, typeof(PunManager), typeof(SemiFunc));
                    decodedUpgrades[method] = index;
                }
                if (index < 0)
                    return false;
                gains[index]++;
                decoded = true;
            }
            return decoded;
        }

        /// <summary>
        /// Called after every basket edit and every shop read so totals always reflect the current
        /// lines, stock and budget.
        /// </summary>
        private static void Recalculate()
        {
            for (int i = 0; i < 2; i++)
                totals[i] = ShoppingMath.Evaluate(stock, baskets[i], budget);
        }

        /// <summary>
        /// Returns 0 when the offer has no line in the basket.
        /// </summary>
        private static int Quantity(int basket, string id)
        {
            foreach (ShoppingMath.Line line in baskets[basket])
                if (line.OfferId == id)
                    return line.Quantity;
            return 0;
        }

        /// <summary>
        /// Quantities stay within 0 to 99: at 99, +1 stays 99; at 1, -1 removes the line; -1 on an
        /// absent offer adds nothing but still recalculates.
        /// </summary>
        private static void Change(int basket, string id, int delta)
        {
            List<ShoppingMath.Line> list = baskets[basket];
            ShoppingMath.Line found = null;
            foreach (ShoppingMath.Line line in list)
                if (line.OfferId == id)
                {
                    found = line;
                    break;
                }
            int value = Mathf.Clamp((found == null ? 0 : found.Quantity) + delta, 0, 99);
            if (found == null && value > 0)
                list.Add(new ShoppingMath.Line { OfferId = id, Quantity = value });
            else if (found != null)
            {
                found.Quantity = value;
                if (value == 0)
                    list.Remove(found);
            }
            Recalculate();
        }

        /// <summary>
        /// Formats with the current culture's group separator, e.g. 1500 becomes "$ 1,500 mil" or
        /// "$ 1.500 mil".
        /// </summary>
        private static string Money(long amount)
        {
            return "$ " + amount.ToString("N0") + " mil";
        }

        public static void DrawPanel()
        {
            if (!initialized)
                return;
            HudTheme.Section("Planejar compras", "Compare duas cestas. Nada será comprado ou aplicado.", 10);
            if (!Ready())
            {
                HudTheme.Empty("O planejamento começa na loja", "Entre na loja e aguarde o mapa carregar. O estoque de outras fases não é adivinhado.", -1);
                return;
            }
            tab = HudTheme.Tabs(tab, Tabs);
            // The tabs stay visible while waiting for the first read; only the content is
            // replaced.
            if (totals[0] == null)
            {
                HudTheme.Empty("Aguardando os dados da loja", status, -1);
                return;
            }
            HudTheme.Notice("Caixa da equipe: " + Money(budget) + " · simulação local", false);
            if (tab == 0)
                DrawOffers();
            else
                DrawComparison();
            HudTheme.Hint(status);
        }

        /// <summary>
        /// Shows the search row, one page of six filtered offers with per-basket counters, and
        /// paging controls.
        /// </summary>
        private static void DrawOffers()
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(L.T("Buscar"), GUILayout.Width(64f));
            string filter = RuntimeSupport.TextField("shoppingSearch", search, 64);
            // A new search text resets to the first page and marks the filtered list for
            // rebuilding.
            if (filter != search)
                { search = filter; page = 0; filterDirty = true; }
            GUILayout.EndHorizontal();
            RefreshFilter();

            const int pageSize = 6;
            int count = filteredOffers.Count;
            // Ceiling division: 13 offers give (13 + 5) / 6 = 3 pages; 0 offers still give 1 page
            // so the label reads "1 / 1".
            int pages = Math.Max(1, (count + pageSize - 1) / pageSize);
            // The filter can shrink between frames, so the stored page is pulled back into range
            // before indexing.
            page = Mathf.Clamp(page, 0, pages - 1);
            for (int i = page * pageSize; i < Math.Min(count, page * pageSize + pageSize); i++)
            {
                DisplayOffer displayed = filteredOffers[i];
                ShoppingMath.Offer offer = displayed.Data;
                HudTheme.BeginCard();
                GUILayout.BeginHorizontal();
                Rect iconRect = GUILayoutUtility.GetRect(42f, 42f, GUILayout.Width(42f), GUILayout.Height(42f));
                if (displayed.Icon)
                    Spawner.DrawNativeIcon(iconRect, displayed.Icon);
                GUILayout.BeginVertical(GUILayout.ExpandWidth(true));
                GUILayout.Label(L.T(offer.Name));
                HudTheme.HintRaw(Money(offer.Price) + L.T(" cada · ") + offer.Stock + L.T(" na loja") + (offer.Known ? "" : L.T(" · efeito não calculado")));
                GUILayout.EndVertical();
                for (int b = 0; b < 2; b++)
                {
                    int basket = b;
                    GUILayout.BeginVertical(GUILayout.Width(132f));
                    GUILayout.Label(L.T("Cesta ") + (b == 0 ? "A" : "B"));
                    GUILayout.BeginHorizontal();
                    // Edits take effect inside the GUI event and Change recalculates totals at
                    // once, so the basket view is current on the next draw.
                    if (GUILayout.Button("−", GUILayout.Width(36f)))
                        Change(basket, offer.Id, -1);
                    GUILayout.Label(Quantity(basket, offer.Id).ToString(), GUILayout.Width(28f));
                    if (GUILayout.Button("+", GUILayout.Width(36f)))
                        Change(basket, offer.Id, 1);
                    GUILayout.EndHorizontal();
                    GUILayout.EndVertical();
                }
                GUILayout.EndHorizontal();
                HudTheme.EndCard();
            }
            if (count == 0)
                HudTheme.Empty("Nenhum produto encontrado", "Tente outro nome. Produtos que já saíram do estoque não contam como disponíveis.", -1);
            GUILayout.BeginHorizontal();
            // Page moves run through callbacks; the clamp at the top of the next draw keeps any
            // result in range.
            HudTheme.Button("Anterior", delegate { page--; }, page > 0);
            GUILayout.Label((page + 1) + " / " + pages);
            HudTheme.Button("Próxima", delegate { page++; }, page + 1 < pages);
            GUILayout.EndHorizontal();
            HudTheme.Button("Comparar cestas A e B", delegate { tab = 1; }, true, true);
        }

        /// <summary>
        /// Rebuilds filteredOffers only when the search changed, offers were re-read, or the
        /// current culture differs from the one used last time.
        /// </summary>
        private static void RefreshFilter()
        {
            CompareInfo culture = CultureInfo.CurrentCulture.CompareInfo;
            // OnGUI repaints many times per second; the filtered list is only
            // rebuilt when the search text or the culture changes.
            if (!filterDirty && Equals(filterCulture, culture))
                return;
            filteredOffers.Clear();
            // Empty or whitespace-only search text shows every offer.
            bool unfiltered = string.IsNullOrWhiteSpace(search);
            foreach (DisplayOffer displayed in offers)
                if (unfiltered || culture.IndexOf(displayed.Data.Name, search,
                    CompareOptions.IgnoreCase) >= 0)
                    filteredOffers.Add(displayed);
            filterCulture = culture;
            filterDirty = false;
        }

        /// <summary>
        /// Shows both baskets side by side, then projected upgrade levels for the recipient or, in
        /// shared mode, for every participant.
        /// </summary>
        private static void DrawComparison()
        {
            GUILayout.BeginHorizontal();
            DrawBasket(0);
            GUILayout.Space(12f);
            DrawBasket(1);
            GUILayout.EndHorizontal();

            if (participants.Count == 0)
            {
                HudTheme.Hint("Aguardando os atributos dos participantes.");
                return;
            }
            GUILayout.BeginHorizontal();
            GUILayout.Label(L.T("Beneficiário: ") + participants[recipient].Name, GUILayout.ExpandWidth(true));
            // Cycles through participants and wraps to the first; disabled with a single
            // participant.
            HudTheme.Button("Trocar", delegate { recipient = (recipient + 1) % participants.Count; }, participants.Count > 1);
            GUILayout.EndHorizontal();
            simulateShared = HudTheme.Toggle(simulateShared,
                "Simular ganho para toda a equipe",
                "Hipótese de compartilhamento após o consumo; não altera a opção da sala nem verifica mods remotos.", true);
            HudTheme.Hint("Níveis atuais → após usar os consumíveis. Outros mods e poderes temporários não entram na previsão.");
            // Shared mode walks all participants; otherwise the loop covers just the recipient,
            // e.g. recipient 2 gives p from 2 to 2.
            int first = simulateShared ? 0 : recipient;
            int count = simulateShared ? participants.Count : recipient + 1;
            for (int p = first; p < count; p++)
            {
                Participant participant = participants[p];
                HudTheme.BeginCard();
                GUILayout.Label(participant.Name);
                if (!participant.Known)
                {
                    HudTheme.Hint("Atributos atuais ainda não conhecidos; ganho não calculado.");
                    HudTheme.EndCard();
                    continue;
                }
                bool changed = false;
                for (int i = 0; i < ShoppingMath.UpgradeCount; i++)
                {
                    int a = totals[0].Gains[i];
                    int b = totals[1].Gains[i];
                    // Attributes that neither basket changes are not listed.
                    if (a == 0 && b == 0)
                        continue;
                    changed = true;
                    GUILayout.Label(L.T(Attributes[i]) + L.T(" · atual ") + participant.Levels[i] + L.T(": A → ") + ShoppingMath.ProjectLevel(participant.Levels[i], a) + L.T(" · B → ") + ShoppingMath.ProjectLevel(participant.Levels[i], b));
                    string delta = KnownDelta(i, a, b);
                    if (delta != null)
                        HudTheme.Hint(delta);
                }
                if (!changed)
                    HudTheme.Hint("Adicione melhorias conhecidas para comparar os ganhos.");
                HudTheme.EndCard();
            }
            HudTheme.Hint("Receber um nível não comprova um resultado físico: pesos, dano, habilidades e fórmulas externas não são simulados.");
        }

        /// <summary>
        /// For indexes 0 to 6 multiplies each basket's level count by a fixed per-level factor;
        /// e.g. index 4 with a = 3, b = 1 gives "+0.6" and "+0.2" (decimal separator by culture).
        /// Other indexes get a fixed text.
        /// </summary>
        private static string KnownDelta(int index, int a, int b)
        {
            double value;
            string name;
            switch (index)
            {
                case 0: value = 20.0; name = "vida máxima"; break;
                case 1: value = 10.0; name = "fôlego máximo"; break;
                case 2: value = 1.0; name = "saltos extras"; break;
                case 3: value = 1.0; name = "velocidade nativa"; break;
                case 4: value = 0.2; name = "força nativa"; break;
                case 5: value = 1.0; name = "alcance nativo"; break;
                case 6: value = 0.3; name = "arremesso nativo"; break;
                default: return "Efeito físico: não calculado; comparação por níveis nativos.";
            }
            return "Ganho A: +" + (a * value).ToString("0.##") + " / B: +" +
                   (b * value).ToString("0.##") + " de " + name + ".";
        }

        /// <summary>
        /// Draws a basket's totals, warnings and lines, applying any removal after the loop.
        /// </summary>
        private static void DrawBasket(int basket)
        {
            ShoppingMath.Result result = totals[basket];
            GUILayout.BeginVertical(GUILayout.ExpandWidth(true));
            HudTheme.BeginCard();
            HudTheme.Section("Cesta " + (basket == 0 ? "A" : "B"), result.Units + " unidades", -1);
            GUILayout.Label(L.T(result.PricesComplete ? "Total: " : "Subtotal conhecido: ") + Money(result.Cost));
            GUILayout.Label(result.Remaining >= 0 ? L.T("Sobra: ") + Money(result.Remaining) : L.T("Falta: ") + Money(-result.Remaining));
            if (result.UnavailableUnits > 0)
                HudTheme.Notice(result.UnavailableUnits + " unidades fora do estoque. Revise a cesta.", true);
            if (!result.PricesComplete)
                HudTheme.Notice("Há produtos que desapareceram ou mudaram de preço. O total não está completo.", true);
            if (result.UnknownUnits > 0)
                HudTheme.Hint(result.UnknownUnits + " unidades com efeito não calculado.");
            if (result.Affordable)
                HudTheme.Hint("Cabe no caixa e no estoque observado.");

            // Removal waits until the foreach ends, because changing the list during enumeration
            // would throw.
            string remove = null;
            foreach (ShoppingMath.Line line in baskets[basket])
            {
                ShoppingMath.Offer data;
                // Lines whose offer is gone from the current stock stay listed under a generic
                // name.
                string name = stock.TryGetValue(line.OfferId, out data) ? L.T(data.Name) : L.T("Produto fora do estoque");
                GUILayout.BeginHorizontal();
                GUILayout.Label(line.Quantity + "× " + name, GUILayout.ExpandWidth(true));
                if (GUILayout.Button(L.T("Retirar"), GUILayout.Width(78f)))
                    remove = line.OfferId;
                GUILayout.EndHorizontal();
            }
            if (remove != null)
            {
                // Removes every line with that Id and re-evaluates the totals.
                baskets[basket].RemoveAll(line => line.OfferId == remove);
                Recalculate();
            }
            // Enabled only when the last evaluation counted at least one unit.
            HudTheme.Button("Esvaziar cesta", delegate { baskets[basket].Clear(); Recalculate(); }, result.Units > 0);
            HudTheme.EndCard();
            GUILayout.EndVertical();
        }
    }

    /// <summary>
    /// Decides which upgrade index a listener method grants by walking its IL once, opcode by
    /// opcode, and returning -1 for anything outside a narrow accepted shape.
    /// </summary>
    internal static class ShoppingUpgradeDecoder
    {
        // Maps the native manager's upgrade method names to attribute indexes.
        // Only a body that calls one of them right after loading 1 is accepted.
        private static readonly Dictionary<string, int> Keys = new Dictionary<string, int>(StringComparer.Ordinal)
        {
            { "UpgradePlayerHealth", 0 }, { "UpgradePlayerEnergy", 1 },
            { "UpgradePlayerExtraJump", 2 }, { "UpgradePlayerSprintSpeed", 3 },
            { "UpgradePlayerGrabStrength", 4 }, { "UpgradePlayerGrabRange", 5 },
            { "UpgradePlayerThrowStrength", 6 }, { "UpgradePlayerTumbleLaunch", 7 },
            { "UpgradePlayerTumbleClimb", 8 }, { "UpgradePlayerTumbleWings", 9 },
            { "UpgradePlayerCrouchRest", 10 }, { "UpgradeDeathHeadBattery", 11 },
            { "UpgradeMapPlayerCount", 12 }
        };
        /// <summary>
        /// Opcode lookup by byte: Single for one-byte opcodes, Double for the second byte of
        /// 0xFE-prefixed ones; unfilled slots keep the default value with Size 0.
        /// </summary>
        private static readonly System.Reflection.Emit.OpCode[] Single = new System.Reflection.Emit.OpCode[256];
        private static readonly System.Reflection.Emit.OpCode[] Double = new System.Reflection.Emit.OpCode[256];

        /// <summary>
        /// Fills both tables from every public static OpCode field of OpCodes.
        /// </summary>
        static ShoppingUpgradeDecoder()
        {
            foreach (var field in typeof(System.Reflection.Emit.OpCodes).GetFields(
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static))
            {
                if (field.FieldType != typeof(System.Reflection.Emit.OpCode))
                    continue;
                var op = (System.Reflection.Emit.OpCode)field.GetValue(null);
                // OpCode.Value is a short, so the cast keeps two-byte values such as 0xFE01
                // positive for the range and prefix tests.
                ushort value = (ushort)op.Value;
                if (value < 256)
                    Single[value] = op;
                else if ((value & 0xFF00) == 0xFE00)
                    Double[value & 0xFF] = op;
            }
        }

        internal static int Read(MethodInfo callback, Type manager, Type identity)
        {
            // Only a parameterless void instance method from the manager's assembly qualifies.
            if (callback == null || manager == null || identity == null || callback.IsStatic ||
                callback.ReturnType != typeof(void) || callback.GetParameters().Length != 0 ||
                callback.DeclaringType.Assembly != manager.Assembly)
                return -1;
            try
            {
                var body = callback.GetMethodBody();
                // Bodies with try, catch or finally blocks are rejected outright.
                if (body == null || body.ExceptionHandlingClauses.Count != 0)
                    return -1;
                byte[] il = body.GetILAsByteArray();
                // Bodies longer than 256 bytes of IL are rejected before scanning.
                if (il == null || il.Length > 256)
                    return -1;

                // key holds the single accepted upgrade index; the two counters track allowed
                // player lookups.
                int offset = 0, key = -1, avatarLookups = 0, steamLookups = 0;
                System.Reflection.Emit.OpCode previous = default(System.Reflection.Emit.OpCode);
                while (offset < il.Length)
                {
                    byte lead = il[offset++];
                    System.Reflection.Emit.OpCode op;
                    // 0xFE starts a two-byte opcode; a trailing 0xFE with no second byte rejects
                    // the body.
                    if (lead == 0xFE)
                    {
                        if (offset >= il.Length)
                            return -1;
                        op = Double[il[offset++]];
                    }
                    else
                        op = Single[lead];
                    // Size 0 marks a byte with no known opcode.
                    if (op.Size == 0)
                        return -1;
                    int operand;
                    // Operand byte counts per operand type; branch targets, switch tables and
                    // signatures fall to default and reject the body.
                    switch (op.OperandType)
                    {
                        case System.Reflection.Emit.OperandType.InlineNone: operand = 0; break;
                        case System.Reflection.Emit.OperandType.ShortInlineI:
                        case System.Reflection.Emit.OperandType.ShortInlineVar: operand = 1; break;
                        case System.Reflection.Emit.OperandType.InlineVar: operand = 2; break;
                        case System.Reflection.Emit.OperandType.InlineField:
                        case System.Reflection.Emit.OperandType.InlineI:
                        case System.Reflection.Emit.OperandType.InlineMethod:
                        case System.Reflection.Emit.OperandType.InlineString:
                        case System.Reflection.Emit.OperandType.InlineTok:
                        case System.Reflection.Emit.OperandType.InlineType:
                        case System.Reflection.Emit.OperandType.ShortInlineR: operand = 4; break;
                        case System.Reflection.Emit.OperandType.InlineI8:
                        case System.Reflection.Emit.OperandType.InlineR: operand = 8; break;
                        default: return -1;
                    }
                    // Keeps the body straight-line and free of side effects other than calls:
                    // branches, throws, field and indirect stores, array stores, allocations,
                    // indirect calls and block operations all reject it, while ret is allowed.
                    if (offset + operand > il.Length ||
                        op.FlowControl == System.Reflection.Emit.FlowControl.Branch ||
                        op.FlowControl == System.Reflection.Emit.FlowControl.Cond_Branch ||
                        op.FlowControl == System.Reflection.Emit.FlowControl.Throw ||
                        op == System.Reflection.Emit.OpCodes.Stfld ||
                        op == System.Reflection.Emit.OpCodes.Stsfld ||
                        op == System.Reflection.Emit.OpCodes.Newobj ||
                        op == System.Reflection.Emit.OpCodes.Calli ||
                        op == System.Reflection.Emit.OpCodes.Jmp ||
                        op == System.Reflection.Emit.OpCodes.Cpblk ||
                        op == System.Reflection.Emit.OpCodes.Initblk ||
                        op.Name.StartsWith("stind", StringComparison.Ordinal) ||
                        op.Name.StartsWith("stelem", StringComparison.Ordinal) ||
                        op == System.Reflection.Emit.OpCodes.Stobj ||
                        op == System.Reflection.Emit.OpCodes.Cpobj ||
                        op == System.Reflection.Emit.OpCodes.Initobj)
                        return -1;
                    if (op == System.Reflection.Emit.OpCodes.Call || op == System.Reflection.Emit.OpCodes.Callvirt)
                    {
                        // The four bytes after a call opcode are the method token, resolved in the
                        // callback's own module.
                        var target = callback.Module.ResolveMethod(
                            BitConverter.ToInt32(il, offset)) as MethodInfo;
                        if (target == null)
                            return -1;
                        if (target.DeclaringType == manager)
                        {
                            int mapped;
                            ParameterInfo[] parameters = target.GetParameters();
                            // Accepted only once, for a name in Keys, directly after ldc.i4.1,
                            // with signature (string, int) returning int; e.g. "call
                            // PlayerGetSteamID; ldc.i4.1; call UpgradePlayerHealth" sets key to 0.
                            if (key >= 0 || !Keys.TryGetValue(target.Name, out mapped) ||
                                previous != System.Reflection.Emit.OpCodes.Ldc_I4_1 ||
                                parameters.Length != 2 ||
                                parameters[0].ParameterType != typeof(string) ||
                                parameters[1].ParameterType != typeof(int) ||
                                target.ReturnType != typeof(int))
                                return -1;
                            key = mapped;
                        }
                        else if (target.DeclaringType == identity && target.Name == "PlayerAvatarGetFromPhotonID")
                            avatarLookups++;
                        else if (target.DeclaringType == identity && target.Name == "PlayerGetSteamID")
                            steamLookups++;
                        else
                            return -1;
                    }
                    // Steps past the operand so the next byte read is the next opcode.
                    offset += operand;
                    // Nop padding is skipped so the opcode before the manager
                    // call is still the one that loads its amount.
                    if (op != System.Reflection.Emit.OpCodes.Nop)
                        previous = op;
                }
                // Exactly one avatar lookup and one Steam id lookup are required.
                return avatarLookups == 1 && steamLookups == 1 ? key : -1;
            }
            catch (ArgumentException) { return -1; }
            catch (InvalidOperationException) { return -1; }
            catch (System.BadImageFormatException) { return -1; }
            catch (System.NotSupportedException) { return -1; }
        }
    }
}
