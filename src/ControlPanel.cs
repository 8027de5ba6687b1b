/*
 * Draws the mod's full-screen IMGUI control panel and decides, on every call, which numbered page
 * is showing. Draw is the entry point. It scales a 1280×800 canvas to the screen and draws the
 * sidebar and header. It then hands the content area to one of five places: the home tiles, a hub
 * of destination cards, the favorites grid, the text search, or DrawModule. DrawModule routes to
 * other classes' draw methods through the caller's module callback. Each branch returns the page,
 * possibly changed, and only that return value carries navigation forward, so the caller has to
 * pass it back on the next call; tabs, scroll and search live in static fields instead.
 */
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

namespace RepoGeral
{
    /// <summary>
    /// Pages are plain ints indexing Titles: 0–11 are content pages, 12–15 are the You, Room,
    /// Settings and Tools hubs, and 16 is Favorites.
    /// </summary>
    internal static class ControlPanel
    {
        /// <summary>
        /// Spanish search indexes, built on the first Spanish search for host or guest and then
        /// reused as is.
        /// </summary>
        private static string[] hostSearchIndexEs;
        private static string[] guestSearchIndexEs;
        /// <summary>
        /// searchCacheText, searchCacheHost, searchCompareInfo and searchCacheRevision form the key
        /// EnsureSearchResults compares. A null text never equals the search string, so
        /// ResetSearchCache forces the next rebuild.
        /// </summary>
        private static string searchCacheText;
        private static bool searchCacheHost;
        private static System.Globalization.CompareInfo searchCompareInfo;

        /// <summary>
        /// Indexed by page number, so order matters. Entries 6/13 and 9/14 share text but are
        /// different pages: a module page and a hub.
        /// </summary>
        static readonly string[] Titles = {
            "Início", "Meu personagem", "Criar", "Pessoas", "Aparência",
            "Objeto", "Sala", "Minha visão", "Planejar compras", "Ajustes",
            "Carrinhos", "Alvos", "Você", "Sala", "Ajustes", "Ferramentas",
            "Meus atalhos"
        };
        /// <summary>
        /// Sidebar entries in display order; PageVisible drops 2 and Room for guests, so guests see
        /// three entries.
        /// </summary>
        static readonly int[] Navigation = { 0, You, 2, Room, Settings };
        /// <summary>
        /// Display order of search results. It covers only pages 0–11, so hubs and Favorites are
        /// never offered as results.
        /// </summary>
        static readonly int[] SearchOrder = {
            0, 1, 4, 7, 8, 2, 3, 5, 10, 11, 6, 9
        };
        /// <summary>
        /// Page 9 takes its title from systemTab; the order matches the systemTab values the
        /// Settings hub sets (0 saves, 1 preferences, 2 keys, 3 help).
        /// </summary>
        static readonly string[] SystemTitles = { "Campanha e saves", "Preferências", "Teclas", "Ajuda" };
        private const int You = 12, Room = 13, Settings = 14, Tools = 15, Favorites = 16;
        /// <summary>
        /// Tab labels in index order; DrawModule switches on the same indices, so reordering here
        /// changes which panel each tab opens.
        /// </summary>
        static readonly string[] PersonalTabs = { "Poderes", "Movimento", "Inventário" };
        static readonly string[] TeamTabs = { "Pessoas", "Inventários", "Melhorias" };
        static readonly string[] WorldTabs = { "Entradas em andamento", "Nome da sala", "Mapa" };
        static readonly string[] VisualTabs = { "Marcadores", "Trilha", "Câmera", "Equipe" };
        /// <summary>
        /// Tab selections are static and OnOpen leaves them alone, so each page reopens on the last
        /// tab used.
        /// </summary>
        static int worldTab, visualTab, teamTab, systemTab = 0, personalTab, movementTab, quickTab, preferencesTab, helpTab;
        /// <summary>
        /// Portuguese keywords, one string per page 0–11 in Titles order; BuildSearchIndex prefixes
        /// each with its page title.
        /// </summary>
        static readonly string[] SearchTerms = {
            "atalhos início favoritos recentes",
            "poderes força invisível vida fôlego energia velocidade slots inventário voo voar atravessar paredes pular saltos agachar agachado correr corrida sobrecarga bateria combate",
            "spawn criar itens monstros armas prévia posicionar favoritos recentes",
            "jogadores teleportar trazer expulsar melhorias individuais distribuir inventários equipe",
            "skin copiar cor aparência acessórios",
            "objeto bateria peso valor congelar desfazer seleção grupo",
            "mapa mundo sala late join entrada entradas nome público voltar lobby saldo extração extrações",
            "câmera terceira pessoa marcadores trilha voltar caminhão norte orientação mapa visual filtros caídos bateria valor equipe painel",
            "compras comprar planejar cesta orçamento loja comparar",
            "campanha continuidade progresso continuar anfitrião host original saves salvar salvamentos diagnóstico sistema perfil perfis atalhos teclas favoritos sons animação aviso entrada interface idioma",
            "carrinho caminhão extração carregar",
            "inimigo alvo poderes órbita arma seguir orbe barreira"
        };
        /// <summary>
        /// Spanish keywords in the same page order, appended only while Localization.IsSpanish is
        /// true.
        /// </summary>
        static readonly string[] SpanishSearchTerms = {
            "atajos inicio favoritos recientes",
            "poderes fuerza invisible vida aliento energía velocidad ranuras inventario vuelo volar atravesar paredes saltar saltos agacharse agachado correr carrera sobrecarga batería combate",
            "crear objetos monstruos armas vista previa posicionar favoritos recientes",
            "jugadores teletransportar traer expulsar mejoras individuales distribuir inventarios equipo",
            "aspecto copiar color apariencia accesorios",
            "objeto batería peso valor congelar deshacer selección grupo",
            "mapa mundo sala entrada entradas nombre público volver lobby saldo extracción extracciones",
            "cámara tercera persona marcadores rastro volver camión norte orientación mapa visual filtros caídos batería valor equipo panel",
            "compras comprar planificar cesta presupuesto tienda comparar",
            "campaña continuidad progreso continuar anfitrión original partidas guardadas guardar diagnóstico sistema perfiles atajos teclas favoritos sonidos animación aviso entrada interfaz idioma",
            "carrito camión extracción cargar",
            "enemigo objetivo poderes órbita arma seguir orbe barrera"
        };
        /// <summary>
        /// Must stay below Titles and SearchTerms. Static field initializers run in textual order,
        /// so moving these lines up would run BuildSearchIndex over null arrays and fail in the
        /// type initializer.
        /// </summary>
        static readonly string[] HostSearchIndex = BuildSearchIndex(true);
        static readonly string[] GuestSearchIndex = BuildSearchIndex(false);
        /// <summary>
        /// Logical canvas and content area in unscaled units; Draw's matrix maps them to the
        /// screen. The content starts right of the 224-wide sidebar drawn at x = 8.
        /// </summary>
        const float CanvasWidth = 1280f, CanvasHeight = 800f;
        const float ContentX = 252f, ContentY = 162f, ContentWidth = 1004f, ContentHeight = 552f;
        const float CardHeight = 158f, CardGap = 12f, TabBarHeight = 68f;
        /// <summary>
        /// Start at -1 so the first comparison with Localization.Revision differs and the caches
        /// are filled fresh.
        /// </summary>
        static int searchCacheRevision = -1, tooltipRevision = -1;
        /// <summary>
        /// Keyed ordinally by the untranslated text; Tooltip clears it whenever the localization
        /// revision moves.
        /// </summary>
        static readonly Dictionary<string, GUIContent> tooltips = new Dictionary<string, GUIContent>(System.StringComparer.Ordinal);
        // Indices only. Candidates live in the stable title/index tables.
        static readonly List<int> searchResults = new List<int>(SearchOrder.Length);
        /// <summary>
        /// Only spaces split query words, so the search treats a tab as part of a word.
        /// </summary>
        static readonly char[] SearchSeparators = { ' ' };
        static string searchQuery = "";
        /// <summary>
        /// -1 makes the first Draw after OnOpen treat the incoming page as new and reset the
        /// scroll.
        /// </summary>
        static int lastPage = -1;
        static string search = "";
        /// <summary>
        /// One scroll position shared by every scrollable view. It resets on a page change, a tab
        /// change or a search pick, so a view never opens part-way down.
        /// </summary>
        static Vector2 scroll;
        /// <summary>
        /// focusSearch is one-shot: the search field is only drawn on the call after the Buscar
        /// button opens it, so focus is applied then and the flag cleared.
        /// </summary>
        static bool searchOpen, focusSearch;

        /// <summary>
        /// Page 9 has no fixed title and shows the selected system tab's name; any other
        /// out-of-range page is clamped into Titles.
        /// </summary>
        internal static string PageTitle(int page)
        {
            if (page == 9) return SystemTitles[Mathf.Clamp(systemTab, 0, 3)];
            return Titles[Mathf.Clamp(page, 0, Titles.Length - 1)];
        }

        /// <summary>
        /// Hosts see every page; guests lose spawning (2), people (3), object (5), room (6), carts
        /// (10), targets (11) and the Room and Tools hubs.
        /// </summary>
        static bool PageVisible(int page)
        {
            return RuntimeSupport.IsHost ||
                (page != 2 && page != 3 && page != 5 && page != 6 && page != 10 &&
                 page != 11 && page != Room && page != Tools);
        }

        /// <summary>
        /// Maps a page to the sidebar entry it highlights. Example: page 7 returns You, so "Você"
        /// stays selected while the visual page is open. Anything unlisted (3, 5, 6, 10, 11, Room,
        /// Tools) falls to Room.
        /// </summary>
        static int Group(int page)
        {
            if (page == 0 || page == Favorites) return 0;
            if (page == 2) return 2;
            if (page == 1 || page == 4 || page == 7 || page == 8 || page == You) return You;
            if (page == 9 || page == Settings) return Settings;
            return Room;
        }

        /// <summary>
        /// Target of the "‹ Voltar" button. Example: page 10 goes to Tools and Tools goes to Room.
        /// Hubs and spawning go to home (0), and other pages fall back to their Group.
        /// </summary>
        static int Parent(int page)
        {
            if (page == 2) return 0;
            if (page == Tools) return Room;
            if (page == 5 || page == 10 || page == 11) return Tools;
            if (page == You || page == Room || page == Settings || page == Favorites) return 0;
            return Group(page);
        }

        /// <summary>
        /// Clears only the derived search state; the text in the field is cleared by CloseSearch
        /// and OnOpen.
        /// </summary>
        static void ResetSearchCache()
        {
            searchCacheText = null;
            searchQuery = "";
            searchCompareInfo = null;
            searchResults.Clear();
        }

        /// <summary>
        /// GUI.FocusControl(null) drops keyboard focus from the search field so typed keys stop
        /// landing in it after it closes.
        /// </summary>
        static void CloseSearch()
        {
            search = "";
            searchOpen = false;
            focusSearch = false;
            ResetSearchCache();
            GUI.FocusControl(null);
        }

        /// <summary>
        /// Called when the panel opens: the search starts closed and empty, and the lastPage reset
        /// makes the next Draw reset the scroll.
        /// </summary>
        internal static void OnOpen()
        {
            search = "";
            searchOpen = focusSearch = false;
            ResetSearchCache();
            scroll = Vector2.zero;
            lastPage = -1;
        }

        /// <summary>
        /// Returns a cached GUIContent with empty text and the translated string as tooltip. An
        /// invisible button built from it sets GUI.tooltip, which Draw shows in the status line.
        /// </summary>
        static GUIContent Tooltip(string value)
        {
            if (tooltipRevision != Localization.Revision)
            {
                tooltips.Clear();
                tooltipRevision = Localization.Revision;
            }

            GUIContent content;
            if (!tooltips.TryGetValue(value, out content))
                tooltips.Add(value, content = new GUIContent("", L.T(value)));
            return content;
        }

        /// <summary>
        /// Returns the page to show next; navigation, search picks, hub cards and tiles all change
        /// it only through this return value.
        /// </summary>
        internal static int Draw(int page, System.Action close, System.Action openObject, System.Action<string, System.Action> module)
        {
            // A page the current role may not see is replaced by home, so guests never reach
            // host-only modules.
            if (!PageVisible(page)) page = 0;
            // Scale fits the canvas with a 32-unit margin, clamped to 0.3–1.15. Example: 1920×1080
            // gives min(1888/1280 = 1.475, 1048/800 = 1.31) = 1.31, clamped to 1.15.
            float scale = Mathf.Max(0.3f, Mathf.Min(1.15f,
                Mathf.Min((Screen.width - 32) / CanvasWidth, (Screen.height - 32) / CanvasHeight)));
            // The GUI state is saved before any change and restored in the finally block, so other
            // IMGUI code drawn later is not left scaled or reskinned, even if a panel throws.
            Matrix4x4 matrix = GUI.matrix;
            GUISkin savedSkin = GUI.skin;
            Color savedBackground = GUI.backgroundColor;
            bool savedEnabled = GUI.enabled;
            Color savedColor = GUI.color;
            // The dimming fill is drawn before the matrix changes, so it covers the real screen
            // rather than the scaled canvas.
            HudTheme.Fill(new Rect(0, 0, Screen.width, Screen.height), new Color(0, 0, 0, 0.62f));
            // Centres the scaled canvas: the translation is half the space left over on each axis.
            GUI.matrix = Matrix4x4.TRS(
                new Vector3((Screen.width - CanvasWidth * scale) / 2, (Screen.height - CanvasHeight * scale) / 2, 0),
                Quaternion.identity, new Vector3(scale, scale, 1));
            GUI.skin = HudTheme.Skin;
            GUI.backgroundColor = Color.white;
            try
            {
                HudTheme.Box(new Rect(0, 0, CanvasWidth, CanvasHeight), HudTheme.Panel);
                HudTheme.Box(new Rect(8, 8, 224, 784), HudTheme.Ink);
                HudTheme.Brand(new Rect(18, 24, 204, 76));
                // visibleIndex counts only the drawn entries, so hidden ones leave no gap in the
                // 76-unit row spacing.
                int visibleIndex = 0;
                foreach (int candidate in Navigation)
                {
                    if (!PageVisible(candidate)) continue;
                    Rect itemRect = new Rect(18, 156 + visibleIndex++ * 76, 204, 60);
                    // Highlighting goes by Group, so a subpage lights up its parent entry.
                    bool selected = Group(page) == candidate;
                    if (selected) HudTheme.Box(itemRect, HudTheme.Orange);
                    else if (itemRect.Contains(Event.current.mousePosition)) HudTheme.Box(itemRect, HudTheme.Card);
                    // The button has no style and is drawn over the box; clicking an entry also
                    // closes any open search.
                    if (GUI.Button(itemRect, Tooltip(Titles[candidate]), GUIStyle.none))
                    {
                        page = candidate;
                        CloseSearch();
                        UiFeedback.Click();
                    }
                    // Picks the icon per sidebar entry; home falls to kind 0.
                    int iconKind = candidate == You ? 1 : candidate == 2 ? 2 : candidate == Room ? 3 : candidate == Settings ? 9 : 0;
                    NavigationIcons.Draw(new Rect(itemRect.x + 16, itemRect.y + 15, 30, 30), iconKind,
                        selected ? HudTheme.Ink : HudTheme.White);
                    HudTheme.Text(new Rect(itemRect.x + 60, itemRect.y, 132, itemRect.height), Titles[candidate],
                        21, selected ? HudTheme.Ink : HudTheme.White, selected, TextAnchor.MiddleLeft);
                }
                HudTheme.Text(new Rect(30, 688, 176, 24), RuntimeSupport.IsHost ? "SUA SALA" : "CONVIDADO",
                    13, HudTheme.Muted, true);
                HudTheme.Text(new Rect(30, 725, 176, 20), "R / Esc para fechar", 13, HudTheme.Muted);
                HudTheme.Text(new Rect(30, 755, 176, 20), "v0.7.1", 12, HudTheme.Muted);
                HudTheme.Text(new Rect(ContentX, 26, 560, 56),
                    searchOpen ? "O que você procura?" : page == 0 ? "Vamos jogar?" : PageTitle(page), 36, HudTheme.White, true);
                if (searchOpen)
                {
                    GUI.SetNextControlName("RepoGeral_Text_Search");
                    // The field accepts at most 40 characters.
                    search = GUI.TextField(new Rect(828, 28, 328, 44), search, 40);
                    if (string.IsNullOrEmpty(search))
                        HudTheme.Text(new Rect(840, 37, 300, 26), "Ex.: voar, aparência, equipe", 16, HudTheme.Muted);
                    if (focusSearch)
                    {
                        GUI.FocusControl("RepoGeral_Text_Search");
                        focusSearch = false;
                    }
                    // Closes the search without changing the page.
                    if (HudTheme.Button(new Rect(1164, 28, 48, 44), "×", false, "Fechar busca")) CloseSearch();
                }
                else if (HudTheme.Button(new Rect(1084, 28, 128, 44), "Buscar", false, "Encontrar uma função"))
                {
                    searchOpen = focusSearch = true;
                    ShortcutSettings.Cancel();
                }
                // Closes the search before calling close, so the next open starts without a stale
                // query.
                if (HudTheme.Button(new Rect(1224, 28, 42, 44), "×", false, "Fechar painel · R / Esc")) { CloseSearch(); close(); }
                // Key capture only makes sense on the Teclas tab (page 9, systemTab 2) with search
                // closed; anywhere else it is cancelled so a pending capture cannot take the next
                // key press.
                if (ShortcutSettings.Capturing && (page != 9 || systemTab != 2 || searchOpen)) ShortcutSettings.Cancel();
                // Catches every kind of page change made before this point, whether from the
                // sidebar, the caller or the previous call's return, and starts the new page at
                // the top.
                if (page != lastPage)
                {
                    scroll = Vector2.zero;
                    lastPage = page;
                }
                if (searchOpen)
                {
                    HudTheme.Text(new Rect(ContentX, 100, ContentWidth, 36), "Busque pelo que quer fazer.",
                        17, HudTheme.Muted);
                    // Results appear only once the query has non-blank text; picking one returns
                    // the new page.
                    if (!string.IsNullOrWhiteSpace(search)) page = Search(page);
                }
                else
                {
                    // Small page headers give every module its own frame
                    // without adding another persistent section below it.
                    if (page != 0 && page != You && page != Room && page != Settings)
                    {
                        // Subpages get a back button to Parent(page) and a "Parent / Page"
                        // breadcrumb, both translated before joining.
                        int destination = Parent(page);
                        if (HudTheme.Button(new Rect(ContentX, 100, 112, 44), "‹ Voltar"))
                        {
                            page = destination;
                            GUI.FocusControl(null);
                        }
                        HudTheme.TextRaw(new Rect(382, 100, 820, 44), L.T(Titles[destination]) + "  /  " + L.T(PageTitle(page)),
                            16, HudTheme.Muted, false, TextAnchor.MiddleLeft);
                    }
                    else
                        HudTheme.Text(new Rect(ContentX, 89, 740, 40), page == Room ? "O que vamos fazer juntos?" : page == You ? "Seu robô, do seu jeito." : page == 0 ? "Seus favoritos. Um clique e pronto." : "Deixe tudo do seu jeito.", 18, HudTheme.Muted);

                    // Home, hubs and favorites can return a new page. DrawModule cannot, so module
                    // pages only leave through the sidebar, the back button or search.
                    if (page == 0) page = Home(openObject, page);
                    else if (page >= You && page <= Tools) page = DrawHub(page);
                    else if (page == Favorites) page = DrawFavorites(page);
                    else DrawModule(page, openObject, module);
                }
                HudTheme.Fill(new Rect(ContentX, 732, ContentWidth, 1), HudTheme.Line);
                // A runtime status shows for 5 seconds after it changes (and only once any status
                // was posted); otherwise the hovered control's tooltip shows. A default line fills
                // in when both are blank.
                string status = Time.unscaledTime - RuntimeSupport.StatusChangedAt < 5f &&
                    RuntimeSupport.StatusRevision > 0
                    ? L.T(RuntimeSupport.Status)
                    : GUI.tooltip;
                if (string.IsNullOrWhiteSpace(status)) status = L.T("Tudo à mão.");
                HudTheme.TextRaw(new Rect(ContentX, 749, ContentWidth, 30), status, 14, HudTheme.Muted);
                return page;
            }
            finally
            {
                GUI.matrix = matrix;
                GUI.skin = savedSkin;
                GUI.backgroundColor = savedBackground;
                GUI.enabled = savedEnabled;
                GUI.color = savedColor;
            }
        }

        /// <summary>
        /// Only these pages get the tab bar drawn by DrawPageTabs; page 9 picks its section through
        /// systemTab instead.
        /// </summary>
        static bool HasPageTabs(int page)
        {
            return page == 1 || page == 3 || page == 6 || page == 7;
        }

        /// <summary>
        /// Draws the tab bar for page 1, 3 or 6; any other page falls to the visual tabs.
        /// </summary>
        static void DrawPageTabs(int page)
        {
            GUILayout.BeginArea(new Rect(ContentX, ContentY, ContentWidth, TabBarHeight));
            try
            {
                int previous, selected;
                if (page == 1) { previous = personalTab; selected = personalTab = HudTheme.Tabs(personalTab, PersonalTabs); }
                else if (page == 3) { previous = teamTab; selected = teamTab = HudTheme.Tabs(teamTab, TeamTabs); }
                else if (page == 6) { previous = worldTab; selected = worldTab = HudTheme.Tabs(worldTab, WorldTabs); }
                else { previous = visualTab; selected = visualTab = HudTheme.Tabs(visualTab, VisualTabs); }
                // A tab switch resets the shared scroll and clears focus so the new panel starts
                // at the top without a field still focused.
                if (previous != selected) { scroll = Vector2.zero; GUI.FocusControl(null); }
            }
            finally
            {
                // EndArea sits in finally so the layout area stays balanced even if Tabs throws.
                GUILayout.EndArea();
            }
        }

        static void DrawModule(int page, System.Action openObject, System.Action<string, System.Action> module)
        {
            // The scroll area shrinks by the tab bar height when tabs are shown: 552 − 68 = 484
            // units.
            float tabHeight = HasPageTabs(page) ? TabBarHeight : 0f;
            if (tabHeight > 0f)
                DrawPageTabs(page);
            GUILayout.BeginArea(new Rect(ContentX, ContentY + tabHeight, ContentWidth, ContentHeight - tabHeight));
            scroll = GUILayout.BeginScrollView(scroll);
            try
            {
                switch (page)
                {
                    case 1:
                        DrawPersonalPage(module);
                        break;
                    case 2:
                        module("Geração", Spawner.DrawPanel);
                        break;
                    case 3:
                        if (teamTab == 0) module("Jogadores", HostTools.DrawPanel);
                        else if (teamTab == 1) module("Inventários", InventoryTools.DrawTeamPanel);
                        else module("Melhorias", UpgradeDistribution.DrawPanel);
                        break;
                    case 4:
                        module("Aparência", SkinCopy.DrawPanel);
                        break;
                    case 5:
                        // The button calls the caller's openObject, the same action as the home
                        // "Opções do alvo · F" button.
                        HudTheme.Button("Opções do alvo · F", () => { openObject(); }, true);
                        module("Objeto", ItemEditor.DrawPanel);
                        break;
                    case 6:
                        if (worldTab == 0) module("Sala", LateJoin.DrawPanel);
                        else if (worldTab == 1) module("Sessão", SessionTools.DrawPanel);
                        else module("Mundo", WorldTools.DrawPanel);
                        break;
                    case 7:
                        if (visualTab == 0) module("Marcadores", VisualTools.DrawPanel);
                        else if (visualTab == 1) module("Trilha", TrailTools.DrawPanel);
                        else if (visualTab == 2) module("Câmera", CameraMode.DrawPanel);
                        else module("Equipe", TeamHUD.DrawPanel);
                        break;
                    case 8:
                        module("Compras", ShoppingPlanner.DrawPanel);
                        break;
                    case 10:
                        module("Carrinhos", CartTools.DrawPanel);
                        break;
                    case 11:
                        module("Alvos", TargetTools.DrawPanel);
                        break;
                    case 9:
                        // Save tools beyond continuity are host-only; the menu level shows a save
                        // picker, otherwise the save panel.
                        if (systemTab == 0)
                        {
                            module("Continuidade", CampaignContinuity.DrawPanel);
                            if (RuntimeSupport.IsHost)
                            {
                                if (SemiFunc.MenuLevel()) module("Sessão", SessionTools.DrawSavePicker);
                                else module("Salvamentos", SaveTools.DrawPanel);
                            }
                        }
                        else if (systemTab == 1) module("Preferências", DrawPreferences);
                        else if (systemTab == 2) module("Atalhos", ShortcutSettings.DrawPanel);
                        else
                        {
                            // The help tabs are drawn inline inside the scroll view rather than in
                            // a separate bar.
                            helpTab = HudTheme.Tabs(helpTab, new[] { "Conexão e desempenho", "Sobre o R.O.P.E" });
                            if (helpTab == 0)
                            {
                                module("Diagnóstico", DiagnosticsTools.DrawPanel);
                                module("Sessão", SessionTools.DrawDiagnostics);
                            }
                            if (helpTab == 1)
                            {
                                HudTheme.Section("R.O.P.E · Tudo à mão.", "Controlar e personalizar sua experiência no R.E.P.O. em um único mod, com as ações principais acessíveis em até três cliques.");
                                HudTheme.Hint("R: painel · F: alvo · F10: copiar aparência. Ajuste as teclas em Ajustes → Teclas.");
                                HudTheme.Notice("Entrada durante a fase, extração e sincronização ainda precisam de validação em partida.", true);
                            }
                        }
                        break;
                }
            }
            finally
            {
                // The scroll view and area close in finally so layout stays balanced if a panel
                // throws.
                GUILayout.EndScrollView();
                GUILayout.EndArea();
            }
        }

        /// <summary>
        /// Draws one clickable hub card and returns true on the frame it is clicked, after playing
        /// the click feedback and clearing focus.
        /// </summary>
        static bool Destination(int index, int icon, string title, string hint)
        {
            const float width = 492; const float height = 172;
            // Two-column grid: index % 2 picks the column and index / 2 the row. Example: index 3
            // lands at x = 252 + 512 = 764, y = 174 + 192 = 366.
            Rect r = new Rect(ContentX + (index % 2) * (width + 20), 174 + (index / 2) * 192, width, height);
            bool hover = r.Contains(Event.current.mousePosition);
            HudTheme.Box(r, hover ? HudTheme.Hover : HudTheme.Card);
            NavigationIcons.Draw(new Rect(r.x + 24, r.y + 27, 42, 42), icon, HudTheme.Orange);
            HudTheme.Text(new Rect(r.x + 86, r.y + 26, r.width - 118, 38), title, 26, HudTheme.White, true);
            HudTheme.Text(new Rect(r.x + 86, r.y + 76, r.width - 118, 62), hint, 17, HudTheme.Muted);
            HudTheme.Text(new Rect(r.xMax - 48, r.y + 24, 30, 42), "›", 26, HudTheme.Muted);
            bool pressed = GUI.Button(r, Tooltip(title), GUIStyle.none);
            if (pressed) { UiFeedback.Click(); GUI.FocusControl(null); }
            return pressed;
        }

        /// <summary>
        /// Returns the chosen page, or the current hub if nothing was clicked. Some cards also
        /// preset the tab the target page opens on.
        /// </summary>
        static int DrawHub(int page)
        {
            if (page == You)
            {
                if (Destination(0, 1, "Meu personagem", "Poderes e movimento")) return 1;
                if (Destination(1, 4, "Aparência", "Copiar, mudar e salvar")) return 4;
                if (Destination(2, 7, "Minha visão", "Marcadores, trilha de volta, mapa e câmera")) return 7;
                if (Destination(3, 8, "Planejar compras", "Compare duas cestas antes de comprar")) return 8;
            }
            else if (page == Room)
            {
                // Both room cards lead to page 6 but preset different worldTab values, so each
                // opens a different section.
                if (Destination(0, 6, "Entradas em andamento", "Veja quem está chegando e controle o acesso")) { worldTab = 0; return 6; }
                if (Destination(1, 3, "Pessoas", "Inventários, melhorias e administração")) return 3;
                if (Destination(2, 6, "Sua sala", "Nome, privacidade, mapa e voltar ao lobby")) { worldTab = 1; return 6; }
                if (Destination(3, 5, "Ferramentas", "Objetos, carrinhos e alvos")) return Tools;
            }
            else if (page == Settings)
            {
                // Every Settings card leads to page 9; the systemTab it sets decides which section
                // and title appear.
                if (Destination(0, 1, "Preferências", "Interface, aviso de entrada e perfis")) { systemTab = 1; return 9; }
                if (Destination(1, 9, "Teclas", "Mudar os atalhos")) { systemTab = 2; return 9; }
                int supportIndex = 2;
                if (Destination(supportIndex++, 5, "Campanha e saves", "Continuar com outro anfitrião ou retomar seu save")) { systemTab = 0; return 9; }
                if (Destination(supportIndex, 9, "Ajuda", "Diagnóstico e informações")) { systemTab = 3; return 9; }
                // The language picker sits under the cards, beside the fourth card's row, at y =
                // 564.
                HudTheme.Text(new Rect(ContentX, 570, 150, 44), "Idioma", 21, HudTheme.White, true, TextAnchor.MiddleLeft);
                Localization.DrawLanguagePicker(new Rect(412, 564, 844, 56));
            }
            else
            {
                if (Destination(0, 5, "Objeto", "Editar e desfazer")) return 5;
                if (Destination(1, 10, "Carrinhos", "Carregar e mover")) return 10;
                if (Destination(2, 11, "Alvos", "Ações em quem você mira")) return 11;
            }
            return page;
        }

        /// <summary>
        /// personalTab 0 shows self and powers, 1 shows movement, and any other value shows the
        /// inventory.
        /// </summary>
        static void DrawPersonalPage(System.Action<string, System.Action> module)
        {
            switch (personalTab)
            {
                case 0:
                    module("Jogadores", HostTools.DrawSelf);
                    GUILayout.Space(8);
                    module("Pessoal", PersonalTools.DrawPowers);
                    break;
                case 1:
                    // The two movement cards set movementTab; 0 shows flight and anything else
                    // shows the crouch options.
                    DrawMovementChoice();
                    if (movementTab == 0) module("Voo", FlightTools.DrawPanel);
                    else
                    {
                        HudTheme.BeginCard();
                        HudTheme.Section("Correr agachado", "Use os controles normais do jogo.");
                        // The toggles appear only when their setting entries exist; otherwise the
                        // card shows just the section text.
                        if (Movement.SprintWhileCrouched != null)
                            Movement.SprintWhileCrouched.Value = HudTheme.Toggle(Movement.SprintWhileCrouched.Value, "Correr agachado");
                        if (Movement.InfiniteCrouchedStamina != null)
                            Movement.InfiniteCrouchedStamina.Value = HudTheme.Toggle(Movement.InfiniteCrouchedStamina.Value, "Fôlego ao agachar", "Corra agachado sem gastar energia.");
                        HudTheme.EndCard();
                        module("Pessoal", PersonalTools.DrawMovement);
                    }
                    break;
                default:
                    module("Inventário", InventoryTools.DrawPanel);
                    break;
            }
        }

        /// <summary>
        /// True only on the shopping page with search closed.
        /// </summary>
        internal static bool ShoppingVisible(int page)
        {
            return page == 8 && !searchOpen;
        }

        static void DrawPreferences()
        {
            // Preferences tabs: 0 interface and notices, 1 profiles, any other value the favorites
            // manager.
            preferencesTab = HudTheme.Tabs(preferencesTab, new[] { "Interface e avisos", "Perfis de jogo", "Atalhos favoritos" });
            if (preferencesTab == 0)
            {
                Localization.DrawLanguageSection();
                HudTheme.Section("Avisos", "Escolha o que quer ouvir enquanto joga.");
                PersonalTools.DrawJoinNotification();
                UiFeedback.DrawPanel();
                HudTheme.DrawTextureSettings();
            }
            else if (preferencesTab == 1) ConfigurationProfiles.DrawPanel();
            else QuickActions.DrawManager(true);
        }

        static void DrawMovementChoice()
        {
            // Reserves an 86-unit-high full-width band in the layout, then places two cards inside
            // it by hand. The GUILayout.Space after them adds spacing below.
            Rect band = GUILayoutUtility.GetRect(10, 86, GUILayout.ExpandWidth(true));
            // Two cards with one gap. Example: a 1004-wide band gives (1004 − 12) / 2 = 496 per
            // card.
            float width = (band.width - CardGap) / 2f;
            for (int index = 0; index < 2; index++)
            {
                Rect card = new Rect(band.x + index * (width + CardGap), band.y, width, 80f);
                bool selected = movementTab == index;
                HudTheme.Box(card, selected ? HudTheme.Accent : HudTheme.Line);
                HudTheme.Box(new Rect(card.x + 1, card.y + 1, card.width - 2, card.height - 2), HudTheme.Card);
                HudTheme.Mascot(new Rect(card.x + 10, card.y + 8, 64, 64), index == 0 ? 1 : 2);
                HudTheme.Text(new Rect(card.x + 86, card.y + 11, card.width - 98, 28),
                    index == 0 ? "Voar e atravessar" : "Correr e agachar",
                    21, selected ? HudTheme.Accent : HudTheme.White, true);
                HudTheme.Text(new Rect(card.x + 86, card.y + 43, card.width - 98, 26),
                    index == 0 ? "Voo, paredes e saltos" : "Agachamento e velocidade",
                    14, HudTheme.Muted);
                // Clicking the selected card does nothing; switching resets scroll and focus the
                // same way a tab switch does.
                if (GUI.Button(card, Tooltip(index == 0 ? "Ajustar voo, colisão e saltos" : "Ajustar corrida agachada e velocidade"), GUIStyle.none) && !selected)
                {
                    movementTab = index;
                    scroll = Vector2.zero;
                    GUI.FocusControl(null);
                }
            }
            GUILayout.Space(8);
        }

        /// <summary>
        /// Draws one 44-unit row per result and returns the picked page, or the page passed in if
        /// none was picked.
        /// </summary>
        static int Search(int page)
        {
            EnsureSearchResults();
            // The trimmed query is read before CloseSearch, which resets searchQuery;
            // SelectSearchDestination still needs it to choose a tab.
            string normalized = searchQuery;
            int shown = 0;
            foreach (int candidate in searchResults)
            {
                if (!PageVisible(candidate)) continue;
                Rect row = new Rect(ContentX, ContentY + shown * 46, ContentWidth, 44);
                shown++;
                HudTheme.Box(row, HudTheme.Card);
                NavigationIcons.Draw(new Rect(row.x + 10, row.y + 8, 28, 28), candidate, HudTheme.White);
                HudTheme.TextRaw(new Rect(row.x + 50, row.y, row.width - 62, row.height), L.T(Titles[candidate]) + "  ›", 17, HudTheme.White, false, TextAnchor.MiddleLeft);
                if (GUI.Button(row, GUIContent.none, GUIStyle.none))
                {
                    page = candidate;
                    // CloseSearch clears searchResults while it is being enumerated, so the break
                    // must follow it at once; without it the next MoveNext would throw.
                    SelectSearchDestination(candidate, normalized); CloseSearch();
                    break;
                }
            }
            // Shown when no row is drawn, including when every match is hidden for this role.
            if (shown == 0)
            {
                HudTheme.Box(new Rect(ContentX, ContentY, ContentWidth, 156), HudTheme.Card);
                HudTheme.Mascot(new Rect(278, 181, 108, 108), 15);
                HudTheme.Text(new Rect(414, 196, 804, 36), "Nada por aqui", 25, HudTheme.White, true);
                HudTheme.Text(new Rect(414, 244, 804, 46), "Tente outra palavra: aparência, itens, entradas ou carrinho.", 17, HudTheme.Muted);
            }
            return page;
        }

        /// <summary>
        /// Case- and accent-insensitive substring test in the current culture. Example: "camera"
        /// matches a query of "câmera".
        /// </summary>
        static bool SearchContains(string text, string term)
        {
            var compare = System.Globalization.CultureInfo.CurrentCulture.CompareInfo;
            return compare.IndexOf(text, term,
                System.Globalization.CompareOptions.IgnoreCase | System.Globalization.CompareOptions.IgnoreNonSpace) >= 0;
        }

        /// <summary>
        /// Each entry is the page title plus its keywords, so a search for a title word finds its
        /// page.
        /// </summary>
        static string[] BuildSearchIndex(bool host)
        {
            string[] items = new string[SearchTerms.Length];
            for (int index = 0; index < items.Length; index++)
            {
                string terms = SearchTerms[index];
                // The guest has no host controls; removing their terms keeps
                // searches from returning controls that cannot be used.
                if (!host && index == 1) terms = terms.Replace("força invisível ", "").Replace("sobrecarga bateria combate", "sobrecarga");
                items[index] = Titles[index] + " " + terms;
            }
            return items;
        }

        /// <summary>
        /// Recomputes the results only when the query text, host status, culture or localization
        /// revision has changed since the last call; otherwise the cached list stands.
        /// </summary>
        static void EnsureSearchResults()
        {
            bool host = RuntimeSupport.IsHost;
            var compare = System.Globalization.CultureInfo.CurrentCulture.CompareInfo;
            // The culture's CompareInfo is compared by reference so a culture switch also forces a
            // rebuild.
            if (string.Equals(searchCacheText, search, System.StringComparison.Ordinal) && searchCacheHost == host &&
                ReferenceEquals(searchCompareInfo, compare) && searchCacheRevision == Localization.Revision)
                return;

            searchCacheText = search;
            searchCacheHost = host;
            searchCompareInfo = compare;
            searchCacheRevision = Localization.Revision;
            searchQuery = search.Trim();
            searchResults.Clear();
            // Splits the query into words; MatchesSearch requires every word to appear somewhere
            // in the page's index text.
            string[] words = searchQuery.Split(SearchSeparators, System.StringSplitOptions.RemoveEmptyEntries);
            // The Spanish index keeps the Portuguese text and adds the Spanish words, so queries
            // in either language match while Spanish is active.
            string[] index = Localization.IsSpanish
                ? SpanishSearchIndex(host)
                : (host ? HostSearchIndex : GuestSearchIndex);
            // Results follow SearchOrder, not relevance; pages this role cannot see are skipped.
            foreach (int candidate in SearchOrder)
                if (PageVisible(candidate) && MatchesSearch(index[candidate], words, compare))
                    searchResults.Add(candidate);
        }

        /// <summary>
        /// Builds on the Portuguese index, appending the translated title and the Spanish terms;
        /// the result is cached per host flag.
        /// </summary>
        static string[] SpanishSearchIndex(bool host)
        {
            string[] cache = host ? hostSearchIndexEs : guestSearchIndexEs;
            if (cache != null) return cache;

            string[] source = host ? HostSearchIndex : GuestSearchIndex;
            string[] translated = new string[source.Length];
            for (int index = 0; index < translated.Length; index++)
            {
                // Out-of-range pages get no Spanish terms instead of failing.
                string terms = index < SpanishSearchTerms.Length ? SpanishSearchTerms[index] : "";
                // Mirrors the guest trimming BuildSearchIndex does for page 1.
                if (!host && index == 1) terms = terms.Replace("fuerza invisible ", "").Replace("sobrecarga batería combate", "sobrecarga");
                translated[index] = source[index] + " " + L.T(Titles[index]) + " " + terms;
            }
            if (host) hostSearchIndexEs = translated;
            else guestSearchIndexEs = translated;
            return translated;
        }

        /// <summary>
        /// All-words match: returns false at the first word the text lacks. An empty word list
        /// returns true, but Search only runs for non-blank queries.
        /// </summary>
        static bool MatchesSearch(string text, string[] words, System.Globalization.CompareInfo compare)
        {
            foreach (string word in words)
                if (compare.IndexOf(text, word,
                    System.Globalization.CompareOptions.IgnoreCase | System.Globalization.CompareOptions.IgnoreNonSpace) < 0)
                    return false;
            return true;
        }

        /// <summary>
        /// Turns keywords in the query into the tab the picked page should open on; pages not
        /// handled here open as they were last left.
        /// </summary>
        static void SelectSearchDestination(int page, string query)
        {
            if (page == 1)
            {
                personalTab = 0;
                // The inventory words are checked first, then flight, then running. Example:
                // "correr agachado" has no inventory or flight word, so "agach" selects movement
                // with the crouch card.
                if (SearchContains(query, "invent") || SearchContains(query, "slot") || SearchContains(query, "ranura")) personalTab = 2;
                else if (SearchContains(query, "voar") || SearchContains(query, "voo") || SearchContains(query, "atravessar") || SearchContains(query, "parede") ||
                         SearchContains(query, "salto") || SearchContains(query, "pular") ||
                         SearchContains(query, "vol") || SearchContains(query, "vuelo") || SearchContains(query, "atraves") || SearchContains(query, "pared") || SearchContains(query, "saltar")) { personalTab = 1; movementTab = 0; }
                else if (SearchContains(query, "agach") || SearchContains(query, "correr") || SearchContains(query, "corrida") || SearchContains(query, "velocidad") || SearchContains(query, "carrera")) { personalTab = 1; movementTab = 1; }
            }
            if (page == 9)
            {
                systemTab = 0;
                // Preference words pick systemTab 1, with the profiles or favorites subtab when
                // named. Key words pick the Teclas tab, and "diagn" picks Help on diagnostics.
                // Anything else opens saves.
                if (SearchContains(query, "perfi") || SearchContains(query, "favorit") || SearchContains(query, "som") || SearchContains(query, "sons") ||
                    SearchContains(query, "anima") || SearchContains(query, "aviso") || SearchContains(query, "interface") ||
                    SearchContains(query, "interfaz") || SearchContains(query, "sonido") || SearchContains(query, "idioma")) { systemTab = 1; preferencesTab = SearchContains(query, "perfi") ? 1 : SearchContains(query, "favorit") ? 2 : 0; }
                else if (SearchContains(query, "atalho") || SearchContains(query, "atajo") || SearchContains(query, "tecla")) systemTab = 2;
                else if (SearchContains(query, "diagn")) { systemTab = 3; helpTab = 0; }
            }
            if (page == 6)
            {
                worldTab = 0;
                // Name and privacy words select the room-name tab, but the map checks below run
                // after and override it. Example: "sala mapa" ends on tab 2.
                if (SearchContains(query, "nome") || SearchContains(query, "nombre") || SearchContains(query, "sala") ||
                    SearchContains(query, "public") || SearchContains(query, "lobby")) worldTab = 1;
                // Map, balance and extraction words open the map tab and preselect a WorldTools
                // section.
                if (SearchContains(query, "mapa")) { worldTab = 2; WorldTools.SelectSection(0); }
                else if (SearchContains(query, "saldo")) { worldTab = 2; WorldTools.SelectSection(3); }
                else if (SearchContains(query, "extra")) { worldTab = 2; WorldTools.SelectSection(1); }
            }
            // Inventory words select tab 1, upgrade words tab 2, and anything else the people tab.
            if (page == 3) teamTab = SearchContains(query, "invent") ? 1 : (SearchContains(query, "melhoria") || SearchContains(query, "mejora")) ? 2 : 0;
            // Checked in order team, camera, trail, so a query naming both team and camera opens
            // the team tab.
            if (page == 7)
                visualTab = SearchContains(query, "equipe") || SearchContains(query, "equipo") ? 3 : SearchContains(query, "camera") || SearchContains(query, "camara") ? 2 : SearchContains(query, "trilha") || SearchContains(query, "rastro") ? 1 : 0;
            // The picked page starts at the top without a focused field.
            scroll = Vector2.zero;
            GUI.FocusControl(null);
        }

        /// <summary>
        /// Returns Favorites when "Editar atalhos" is pressed, a page chosen by a tile's action, or
        /// the page passed in.
        /// </summary>
        static int Home(System.Action openObject, int page)
        {
            HudTheme.Text(new Rect(ContentX, 158, 600, 36), "Tudo à mão", 23, HudTheme.White, true);
            if (HudTheme.Button(new Rect(1076, 150, 180, 44), "Editar atalhos"))
            {
                quickTab = 0;
                return Favorites;
            }
            var items = QuickActions.HomeItems();
            // Three tiles per row across the content width: (1004 − 24) / 3 ≈ 326.7 units each.
            float width = (ContentWidth - CardGap * 2f) / 3f;
            for (int index = 0; index < items.Length; index++)
                page = ActionTile(new Rect(ContentX + index * (width + CardGap), 212, width, 182), items[index], page);

            HudTheme.Box(new Rect(ContentX, 492, ContentWidth, 136), HudTheme.Ink);
            // The mascot bobs by ±2 units only when UiFeedback.Motion is on.
            float bob = UiFeedback.Motion ? Mathf.Sin(Time.unscaledTime * 2f) * 2f : 0f;
            HudTheme.Mascot(new Rect(270, 508 + bob, 104, 104), 6);
            HudTheme.Text(new Rect(394, 516, 520, 36), "Mire e pressione F", 26, HudTheme.White, true);
            HudTheme.Text(new Rect(394, 563, 520, 46), RuntimeSupport.IsHost ? "As opções aparecem perto do alvo." : "Mire em um jogador para copiar a aparência.", 17, HudTheme.Muted);
            if (HudTheme.Button(new Rect(1020, 537, 212, 48), "Opções do alvo · F", true))
                openObject();
            return page;
        }

        /// <summary>
        /// Draws one quick-action tile and, when it is clicked, returns the page QuickActions.Run
        /// decides.
        /// </summary>
        static int ActionTile(Rect r, QuickActions.ActionItem item, int page)
        {
            string hint = item.Hint;
            // Flight, walls and skin show their currently bound key as the hint rather than the
            // stored text.
            if (item.Id == "flight")
                hint = ShortcutSettings.KeyLabel("Voo", "AlternarVoo", "F6");
            else if (item.Id == "walls")
                hint = ShortcutSettings.KeyLabel("Voo", "AlternarAtravessar", "F7");
            else if (item.Id == "skin")
                hint = SkinCopy.CopyKey.ToString();
            // Active state is shown only for items that define Active. A host-only item is
            // recognised by its hint text and gets its own locked label. The skin tile's button
            // reads "COPIAR" and the rest read "ABRIR".
            if (HudTheme.Tile(r, item.Icon, item.Title, hint,
                    item.Active != null && item.Active(), item.Active != null, item.Available(),
                    L.T(item.Title) + " · " + L.T(hint), item.Hint == "Só anfitrião" ? "SÓ ANFITRIÃO" : "INDISPONÍVEL", item.Id == "skin" ? "COPIAR" : "ABRIR"))
                page = QuickActions.Run(item, page);
            return page;
        }

        /// <summary>
        /// Three tabs: 0 favorites, 1 recents, 2 the manager. The first two draw a tile grid, the
        /// manager a layout scroll view.
        /// </summary>
        static int DrawFavorites(int page)
        {
            if (HudTheme.Button(new Rect(ContentX, ContentY, 192, 44), "Favoritos", quickTab == 0)) quickTab = 0;
            if (HudTheme.Button(new Rect(456, ContentY, 192, 44), "Recentes", quickTab == 1)) quickTab = 1;
            if (HudTheme.Button(new Rect(1024, ContentY, 232, 44), "Organizar favoritos", quickTab == 2)) quickTab = 2;
            if (quickTab == 2)
            {
                GUILayout.BeginArea(new Rect(ContentX, 222, ContentWidth, 492));
                scroll = GUILayout.BeginScrollView(scroll);
                try { QuickActions.DrawManager(true); }
                finally { GUILayout.EndScrollView(); GUILayout.EndArea(); }
                return page;
            }
            // quickTab 0 and 1 map to QuickActions.Items(1) and Items(2).
            QuickActions.ActionItem[] items = QuickActions.Items(quickTab + 1);
            // Reserves 22 units for the scrollbar. Example: (1004 − 22 − 24) / 3 ≈ 319.3 per tile.
            float width = (ContentWidth - 22f - CardGap * 2f) / 3f;
            GUI.BeginGroup(new Rect(ContentX, 222, ContentWidth, 492));
            // Rows of 170 units set the scroll height, with a floor of 490. Example: 7 items give
            // 3 rows, 510 units, so the grid scrolls.
            float rows = Mathf.Ceil(items.Length / 3f);
            scroll = GUI.BeginScrollView(new Rect(0, 0, ContentWidth, 492), scroll, new Rect(0, 0, ContentWidth - 22, Mathf.Max(490, rows * 170)));
            try
            {
                for (int index = 0; index < items.Length; index++)
                    page = ActionTile(new Rect((index % 3) * (width + CardGap), (index / 3) * 170, width, CardHeight), items[index], page);
                // With no items, a hint explains how to fill favorites or recents.
                if (items.Length == 0)
                    HudTheme.Text(new Rect(24, 32, 850, 64), quickTab == 0 ? "Escolha suas ações em Organizar favoritos." : "Seus próximos atalhos usados aparecem aqui.", 23, HudTheme.Muted);
            }
            finally { GUI.EndScrollView(); GUI.EndGroup(); }
            return page;
        }
    }
}
