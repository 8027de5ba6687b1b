/*
 * Builds a host-only catalog of native prefabs (items, valuables, enemies and token boxes) and
 * creates them over several frames through a queue with a time budget. Tick drives the work each
 * frame: it drops the catalog when the LevelGenerator instance changes, steps the BuildCatalog
 * iterator a few candidates at a time, and drains spawnQueue through TickSpawns. DrawPanel
 * requests the catalog, filters it through VisibleEntries (cached by revision counters), and
 * routes Preview and Spawn into QueueSpawn. Favorites and recents persist as semicolon-joined,
 * URI-escaped keys in config entries that EnsurePreferences reparses when their text changes.
 * Initialize must run before DrawPanel or any spawn, because amount and valuablePrice are read
 * without null checks.
 */
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;

namespace RepoGeral
{
    /// <summary>
    /// All state is static and shared by DrawPanel, Tick and the queue methods; none of it is
    /// guarded by locks.
    /// </summary>
    internal static class Spawner
    {
        /// <summary>
        /// FIFO of creation jobs; only the head is worked on. Finished jobs stay in the list until
        /// they reach the head, so every scan of the queue skips IsComplete jobs.
        /// </summary>
        private static readonly List<SpawnRequest> spawnQueue = new List<SpawnRequest>();
        /// <summary>
        /// Cap on objects not yet created across all incomplete jobs, summed as Requested -
        /// Created; two untouched jobs of 32 already fill it, so a third job of even 1 is rejected.
        /// </summary>
        private const int MaximumPendingObjects = 64;
        /// <summary>
        /// Restarted on each TickSpawns call to bound that call to about 2 ms.
        /// </summary>
        private static readonly Stopwatch spawnBudget = new Stopwatch();
        /// <summary>
        /// Resolved once, when the class is initialized; null when the type or method is not found,
        /// and then multiplayer enemy spawns send no instantiation data.
        /// </summary>
        private static readonly MethodInfo specialEnemySpawnData = FindEnemySpawnData();
        /// <summary>
        /// One catalog row. Category 0 is items, 1 valuables, 2 enemies and 3 token boxes, matching
        /// the Categories tab indices; enemy rows carry Enemy, the others carry Prefab.
        /// </summary>
        internal sealed class Entry
        {
            /// <summary>
            /// Name is the display label and is rewritten on every relabel; DiagnosticName keeps
            /// the game's own name or resource path for logs.
            /// </summary>
            public string Name, DiagnosticName;
            public PrefabRef Prefab;
            public Item Item;
            public EnemySetup Enemy;
            public int Category;
            /// <summary>
            /// Source text for DisplayName on non-item rows, captured from the first Name passed to
            /// AddCatalogEntry.
            /// </summary>
            internal string BaseName;
            /// <summary>
            /// 1-based position at insertion, used only by fallback labels such as "Item 007".
            /// </summary>
            internal int Number;
            /// <summary>
            /// Cached by EntryKey; favorites and recents store this string, never the display name,
            /// so saved entries survive relabeling.
            /// </summary>
            internal string Key;
            /// <summary>
            /// Both fields point to the same GUIContent instance.
            /// </summary>
            internal GUIContent Row, SelectedRow;
        }

        /// <summary>
        /// One queued creation. Requested equals Prefabs.Length * Copies, and Created counts
        /// objects actually made.
        /// </summary>
        internal sealed class SpawnRequest
        {
            internal Entry Entry;
            internal PrefabRef[] Prefabs;
            internal Vector3 Origin;
            internal Quaternion Rotation;
            internal int Copies;
            internal int Price;
            /// <summary>
            /// NextPrefab is the inner cursor and NextCopy the outer one. For example, 2 prefabs
            /// and 3 copies give six steps: copy 0 with prefab 0, copy 0 with prefab 1, then copy 1
            /// with prefab 0, and so on.
            /// </summary>
            internal int NextCopy;
            internal int NextPrefab;
            internal int Requested;
            /// <summary>
            /// Computed when NextPrefab returns to 0 and reused for every prefab of that copy, so a
            /// group of enemy parts lands at one spot.
            /// </summary>
            internal Vector3 CopyPosition;
            /// <summary>
            /// Receives each created object. A null collection marks a request made from the panel,
            /// which HasManualSpawns and CancelManualSpawns rely on.
            /// </summary>
            internal ICollection<GameObject> Tracked;
            /// <summary>
            /// Room, Level and Scene are snapshots taken at queue time; SpawnContext cancels the
            /// job once any of them differs from the current value.
            /// </summary>
            internal object Room;
            internal LevelGenerator Level;
            internal int Scene;
            /// <summary>
            /// Optional gate. When it returns false, TickSpawns stops for that frame without
            /// cancelling, which also holds back every job behind this one.
            /// </summary>
            internal Func<bool> CanRun;
            /// <summary>
            /// Result properties, final once IsComplete is set by FinishSpawn.
            /// </summary>
            public int Created { get; internal set; }
            public bool IsComplete { get; internal set; }
            public bool Succeeded { get; internal set; }
            public bool Cancelled { get; internal set; }
            public string Error { get; internal set; }
        }

        /// <summary>
        /// Unsorted while entries are appended during a build; sorted by Name once the build ends
        /// or on a relabel after completion.
        /// </summary>
        private static readonly List<Entry> Catalog = new List<Entry>();
        private static readonly string[] Categories = { "Itens", "Valores", "Monstros", "Fichas" };
        /// <summary>
        /// Filter indices used by VisibleEntries: 0 shows all, 1 shows favorites and 2 shows
        /// recents.
        /// </summary>
        private static readonly string[] CatalogFilters = { "Catálogo", "Favoritos", "Recentes" };
        private static ManualLogSource log;
        /// <summary>
        /// Ranges 1..10 and 0..1000000 are declared at bind time and repeated in the panel and in
        /// QueueSpawn.
        /// </summary>
        private static ConfigEntry<int> amount, valuablePrice;
        /// <summary>
        /// Null after Shutdown; EnsurePreferences then reads them as empty text, and FinishSpawn
        /// skips Remember.
        /// </summary>
        private static ConfigEntry<string> favoriteIds, recentIds;
        private static readonly HashSet<string> favorites = new HashSet<string>(StringComparer.Ordinal);
        private static readonly List<string> recents = new List<string>();
        /// <summary>
        /// Last text parsed from each config entry; a value that differs from it triggers a
        /// reparse.
        /// </summary>
        private static string favoriteText, recentText;
        /// <summary>
        /// The filtered* fields record the inputs of the last VisibleEntries result; -1 forces a
        /// recompute on first use.
        /// </summary>
        private static int catalogRevision, preferencesRevision, filteredCatalogRevision = -1, filteredPreferencesRevision = -1, filteredCategory = -1, filteredMode = -1;
        private static string filteredSearch;
        private static bool filteredHost;
        private static Entry[] filteredEntries = Array.Empty<Entry>();
        private static readonly List<Entry> filterBuffer = new List<Entry>();
        /// <summary>
        /// statusContent is rebuilt only when the status string reference or the language revision
        /// changes.
        /// </summary>
        private static readonly GUIContent statusContent = new GUIContent();
        private static string statusSource;
        private static int statusLanguage = -1;
        private static readonly GUIContent favoriteOn = new GUIContent("★", "Retirar dos favoritos"), favoriteOff = new GUIContent("☆", "Guardar nos favoritos");
        /// <summary>
        /// catalogLanguage holds the Localization.Revision applied by the last RelabelCatalog.
        /// </summary>
        private static int catalogLanguage = -1, catalogFilter;
        private static string search = "", status = "Entre na partida para carregar os objetos disponíveis.", priceText = "0";
        private static Vector2 scroll;
        private static int category;
        private static Entry selectedEntry;
        /// <summary>
        /// Number of candidates rejected by the running build, logged when it finishes; duplicates
        /// are not counted.
        /// </summary>
        private static int excluded;
        /// <summary>
        /// Generator the catalog belongs to; Tick discards everything when LevelGenerator.Instance
        /// stops matching it.
        /// </summary>
        private static LevelGenerator catalogLevel;
        /// <summary>
        /// refreshNeeded asks Tick to start a new build; catalogRequested keeps builds from
        /// starting until a panel draw or EventEnemies asks; catalogComplete is true only after a
        /// build ran to its end.
        /// </summary>
        private static bool refreshNeeded, catalogRequested, catalogComplete;
        /// <summary>
        /// Each MoveNext advances to roughly the next candidate, so Tick can spread the build over
        /// many frames.
        /// </summary>
        private static IEnumerator<bool> catalogBuild;
        private static readonly Stopwatch catalogBudget = new Stopwatch();
        private static GUIStyle statusStyle, catalogRowStyle;
        /// <summary>
        /// pressedEntry is the row held by a mouse press. drawnEntries is the array drawn last,
        /// used to detect filter changes. catalogDrawFrame is the frame the list was last drawn,
        /// which Tick uses to tell whether the panel is open.
        /// </summary>
        private static Entry pressedEntry;
        private static Entry[] drawnEntries;
        private static int catalogDrawFrame = -1;
        /// <summary>
        /// Row pitch in pixels; each row is drawn 2 px shorter to leave a gap.
        /// </summary>
        private const float CatalogRowHeight = 38f;
        /// <summary>
        /// Icon cache for the selected item, rescanned at most every 0.75 s.
        /// </summary>
        private static Entry pictureEntry;
        private static Sprite picture;
        private static float nextPictureRead;

        /// <summary>
        /// Cancels queued jobs before rebinding config, so no job survives into the new state. It
        /// then resets the catalog and loads preferences.
        /// </summary>
        public static void Initialize(ConfigFile config, ManualLogSource logger)
        {
            CancelAllSpawns("reinicialização");
            log = logger;
            amount = config.Bind("Criação", "QuantidadePorClique", 1, new ConfigDescription("Quantidade criada por clique; o limite evita uma rajada acidental de objetos.", new AcceptableValueRange<int>(1, 10)));
            valuablePrice = config.Bind("Criação", "PreçoDoObjeto", 0, new ConfigDescription("Preço de objetos de valor. Zero mantém o preço normal do jogo.", new AcceptableValueRange<int>(0, 1000000)));
            // Keeps the price field in sync with the saved value, in invariant digits.
            priceText = valuablePrice.Value.ToString(CultureInfo.InvariantCulture);
            favoriteIds = config.Bind("Criação", "Favoritos", "", "Identificadores nativos favoritos; não cria nada ao carregar.");
            recentIds = config.Bind("Criação", "Recentes", "", "Até 16 criações confirmadas, sem repetir ações ao carregar.");
            CancelCatalogBuild();
            ClearCatalog();
            // Nulling favoriteText and recentText makes EnsurePreferences reparse even when the
            // bound values equal the old text.
            selectedEntry = null; favorites.Clear(); recents.Clear(); recentText = null; favoriteText = null; EnsurePreferences();
            refreshNeeded = true; catalogRequested = false; catalogComplete = false;
        }

        /// <summary>
        /// Releases the catalog, queue, preferences and cached GUI objects. amount and
        /// valuablePrice stay bound.
        /// </summary>
        public static void Shutdown()
        {
            CancelAllSpawns("encerramento do mod");
            CancelCatalogBuild(); ClearCatalog(); catalogLevel = null; refreshNeeded = false; catalogRequested = false; selectedEntry = null;
            favorites.Clear(); recents.Clear(); recentText = null; favoriteText = null; recentIds = null; favoriteIds = null;
            statusContent.text = statusContent.tooltip = ""; statusSource = null; catalogRowStyle = null; statusStyle = null;
            pressedEntry = null; drawnEntries = null; pictureEntry = null; picture = null; nextPictureRead = 0f;
        }
        /// <summary>
        /// Runs once per frame in this order: drop a stale mouse press, advance the spawn queue,
        /// refresh the preview icon, reset on level change, then advance the catalog build.
        /// </summary>
        public static void Tick()
        {
            // If the list was not drawn this frame or the previous one, the panel is closed and a
            // held press is forgotten.
            if (pressedEntry != null && Time.frameCount > catalogDrawFrame + 1) pressedEntry = null;
            TickSpawns();
            // The scene scan runs only while the host is in a ready level whose catalog is
            // current, the list was drawn recently, and the selection is an item.
            if (RuntimeSupport.IsHost && LevelReady() && catalogLevel == LevelGenerator.Instance && Time.frameCount <= catalogDrawFrame + 1 &&
                selectedEntry != null && selectedEntry.Item)
            {
                // Rescan on a new selection, or every 0.75 s so an icon that appears later in the
                // scene is picked up.
                if (!ReferenceEquals(pictureEntry, selectedEntry) || Time.unscaledTime >= nextPictureRead)
                {
                    pictureEntry = selectedEntry; picture = null; nextPictureRead = Time.unscaledTime + .75f;
                    // Takes the first scene ItemAttributes for the same Item that has an icon; if
                    // none is found, picture stays null and the panel shows a theme icon.
                    foreach (ItemAttributes attributes in SceneObjectIndex.Population<ItemAttributes>())
                        if (attributes && attributes.item == selectedEntry.Item && attributes.icon)
                        { picture = attributes.icon; break; }
                }
            }
            // A new, destroyed or first-seen generator discards the catalog and clears
            // catalogRequested, so nothing rebuilds until someone asks again.
            if (LevelGenerator.Instance != catalogLevel)
            {
                CancelCatalogBuild(); ClearCatalog(); selectedEntry = null; catalogLevel = LevelGenerator.Instance; refreshNeeded = true; catalogRequested = false;
                status = "Abra Criar para preparar as opções desta partida.";
            }
            // Losing host status or level readiness stops a running build but sets refreshNeeded,
            // so it restarts from scratch later; the entries built so far stay.
            if (!RuntimeSupport.IsHost || !LevelReady())
            { if (catalogBuild != null) { CancelCatalogBuild(); refreshNeeded = true; } return; }
            if (!catalogRequested) return;
            // A build starts only when none is running; the catalog, selection and exclusion count
            // are reset first.
            if (refreshNeeded && catalogBuild == null)
            {
                refreshNeeded = false; ClearCatalog(); selectedEntry = null; excluded = 0;
                catalogBuild = BuildCatalog();
            }
            if (catalogBuild == null) return;
            catalogBudget.Restart();
            try
            {
                // At most 8 steps per frame, and fewer once 2 ms have passed; the step count is
                // checked before the clock.
                for (int steps = 0; steps++ < 8 && catalogBudget.Elapsed.TotalMilliseconds < 2d;)
                {
                    // CancelCatalogBuild clears catalogComplete, so the flag must be set after
                    // that call. The name sort uses the current culture and ignores case.
                    if (!catalogBuild.MoveNext()) { CancelCatalogBuild(); Catalog.Sort((a,b)=>string.Compare(a.Name,b.Name,StringComparison.CurrentCultureIgnoreCase)); catalogRevision++; catalogComplete = true; status = "Catálogo atualizado. " + Catalog.Count + " opções nativas."; if (log != null) log.LogInfo("Spawner catalog: " + Catalog.Count + " native entries; excluded " + excluded + ".");
                            return;
                        }
                }
                // Shown only while the iterator still has work left.
                status = "Preparando catálogo… " + Catalog.Count + " opções disponíveis.";
            }
            catch (Exception exception) { CancelCatalogBuild(); catalogRequested = false; status = "Catálogo parcial. Use Atualizar catálogo para tentar novamente."; if (log != null) log.LogError(exception); }
            finally { catalogBudget.Stop(); }
        }

        /// <summary>
        /// Dispose runs any pending finally blocks in the iterator. Any caller that then marks
        /// completion has to do so after this call.
        /// </summary>
        private static void CancelCatalogBuild()
        {
            if (catalogBuild != null) catalogBuild.Dispose();
            catalogBuild = null;
            catalogComplete = false;
        }

        /// <summary>
        /// A no-op for clients and before the level is ready.
        /// </summary>
        private static void RequestCatalog()
        {
            if (RuntimeSupport.IsHost && LevelReady()) catalogRequested = true;
        }

        /// <summary>
        /// True only when the level is generated, the run, stats and player singletons exist, and
        /// the current level is not a menu level.
        /// </summary>
        private static bool LevelReady() => LevelGenerator.Instance && LevelGenerator.Instance.Generated && RunManager.instance && StatsManager.instance && PlayerAvatar.instance && !SemiFunc.MenuLevel();
        /// <summary>
        /// IMGUI draw for the spawn panel, called for every GUI event. Clients and unready levels
        /// get an empty-state message and never touch the catalog.
        /// </summary>
        public static void DrawPanel()
        {
            // Relabels before filtering so names, sorting and search all use the current language.
            if (catalogLanguage != Localization.Revision) RelabelCatalog();
            if (!RuntimeSupport.IsHost) { HudTheme.Empty("Só o anfitrião pode criar", "Hospede uma sala para usar este catálogo.", 10); return; }
            if (!LevelReady()) { HudTheme.Empty("Catálogo aguardando a partida", "As opções aparecem quando o mapa terminar de carregar.", 10); return; }
            // Each visible draw re-requests the catalog and picks up config edits made outside the
            // panel.
            RequestCatalog(); EnsurePreferences();
            category = HudTheme.Tabs(category, Categories); catalogFilter = HudTheme.Tabs(catalogFilter, CatalogFilters);

            GUILayout.BeginHorizontal();
            GUILayout.BeginVertical(GUILayout.Width(320f));
            HudTheme.Hint("Buscar pelo nome"); search = RuntimeSupport.TextField("catalogo", search);
            Entry[] visible = VisibleEntries();
            // Drops a selection that the current tab, search or filter hides, then falls back to
            // the first visible row.
            if (selectedEntry != null && Array.IndexOf(visible, selectedEntry) < 0) selectedEntry = null;
            if (selectedEntry == null && visible.Length > 0) selectedEntry = visible[0];
            HudTheme.Hint(visible.Length + " opções");
            DrawCatalogRows(visible);
            // Picks between "preparing" while a build is running or pending, "try refreshing" for
            // an empty tab with no search, and "try another name" when a search matched nothing.
            if (visible.Length == 0) HudTheme.Empty(catalogBuild != null || refreshNeeded ? "Preparando opções" : "Nenhuma opção encontrada", catalogBuild != null || refreshNeeded ? "O catálogo é preparado aos poucos. Aguarde um momento." : string.IsNullOrWhiteSpace(search) ? "Tente atualizar o catálogo nesta fase." : "Tente outro nome ou apague a busca.");
            // Disabled while a build is running.
            HudTheme.Button("Atualizar catálogo", RefreshCatalog, catalogBuild == null);
            GUILayout.EndVertical();

            GUILayout.Space(16f);
            GUILayout.BeginVertical(GUILayout.ExpandWidth(true));
            HudTheme.BeginCard(); GUILayout.BeginHorizontal();
            Rect previewImage = GUILayoutUtility.GetRect(86f, 86f, GUILayout.Width(86f), GUILayout.Height(86f));
            // The native icon is drawn only when the cache belongs to the current selection;
            // otherwise a theme icon is chosen by whether the monster tab is active.
            if (Event.current.type == EventType.Repaint)
            {
                if (ReferenceEquals(pictureEntry, selectedEntry) && picture) DrawNativeIcon(previewImage, picture);
                else HudTheme.Icon(previewImage, category == 2 ? 4 : 10);
            }
            GUILayout.Space(12f); GUILayout.BeginVertical(GUILayout.ExpandWidth(true));
            HudTheme.Section(selectedEntry == null ? "Escolha um produto" : selectedEntry.Name);
            HudTheme.Hint(Categories[category] + " · criação nativa"); GUILayout.EndVertical();
            // The star shows favorites membership by EntryKey, so it stays correct after
            // relabeling.
            if (selectedEntry != null)
                if (GUILayout.Button(favorites.Contains(EntryKey(selectedEntry)) ? favoriteOn : favoriteOff,
                    GUILayout.Width(36f), GUILayout.Height(36f)))
                    ToggleFavorite(selectedEntry);
            GUILayout.EndHorizontal();

            // Opens placement with a callback that queues the spawn at the chosen point.
            HudTheme.Button("Posicionar", () => Preview(selectedEntry), selectedEntry != null, true);
            GUILayout.BeginHorizontal(); GUILayout.Label(L.T("Quantidade"), GUILayout.Width(100f));
            // Both buttons clamp to 1..10, the same range as the config binding.
            if (GUILayout.Button("−", GUILayout.Width(38f))) amount.Value = Mathf.Max(1, amount.Value - 1);
            GUILayout.Label(amount.Value.ToString(), GUILayout.Width(30f)); if (GUILayout.Button("+", GUILayout.Width(38f))) amount.Value = Mathf.Min(10, amount.Value + 1); GUILayout.EndHorizontal();
            HudTheme.Hint("Veja a prévia, ajuste o lugar e confirme.");
            HudTheme.Button("Criar aqui agora", () => Spawn(selectedEntry), selectedEntry != null);
            HudTheme.Hint("Cria à sua frente, sem prévia.");
            // Extra hint that is keyed on the revolver's resource path rather than its display
            // name.
            if (selectedEntry != null && selectedEntry.Prefab != null && string.Equals(selectedEntry.Prefab.ResourcePath, "Items/Item Gun Revolver", StringComparison.Ordinal)) HudTheme.Hint("Use com munição e estabilize a arma para disparar.");
            // The price field appears only on the valuables tab. Config is written only for valid
            // text, and invalid text stays in the field, where it later blocks Preview and Spawn
            // for valuables.
            if (category == 1)
            {
                GUILayout.BeginHorizontal(); GUILayout.Label(L.T("Valor ($)"), GUILayout.Width(90f)); priceText = RuntimeSupport.TextField("precoGeracao", priceText, 7);
                bool valid = int.TryParse(priceText, out int value) && value >= 0 && value <= 1000000; if (valid) valuablePrice.Value = value; GUILayout.EndHorizontal();
                HudTheme.Hint(valid ? "Zero mantém o valor do jogo." : "Use um inteiro de 0 a 1.000.000.");
            }
            // Shown only while a job started from the panel (Tracked null) is still pending.
            if (HasManualSpawns()) HudTheme.Button("Cancelar minhas criações pendentes", CancelManualSpawns, true, false, false);
            HudTheme.EndCard();
            GUILayout.EndVertical(); GUILayout.EndHorizontal();
            // Created on first use; the text color is reapplied on every draw.
            if (statusStyle == null) statusStyle = new GUIStyle(HudTheme.Skin.label) { fontSize = 13, wordWrap = false, clipping = TextClipping.Clip };
            statusStyle.normal.textColor = HudTheme.Muted;
            // Compares by reference, so each new status assignment is passed through L.T again,
            // even when its text is the same.
            if (!ReferenceEquals(statusSource, status) || statusLanguage != Localization.Revision)
            {
                statusSource = status; statusLanguage = Localization.Revision; statusContent.text = statusContent.tooltip = L.T(status);
            }
            // MinWidth 0 with clipping lets a long status cut off instead of widening the layout.
            GUILayout.Label(statusContent, statusStyle, GUILayout.Height(24f), GUILayout.MinWidth(0f), GUILayout.ExpandWidth(true));
        }

        /// <summary>
        /// Virtualized list: it draws only the rows in view and handles keyboard and mouse
        /// selection itself.
        /// </summary>
        private static void DrawCatalogRows(Entry[] visible)
        {
            // Records the frame for Tick's open-panel checks.
            catalogDrawFrame = Time.frameCount;
            // Fixed viewport of 252 px, about 6.6 rows of 38 px, which matches the PageUp/PageDown
            // step of 6.
            Rect viewport = GUILayoutUtility.GetRect(1f, 252f, GUILayout.ExpandWidth(true), GUILayout.Height(252f));
            // The fixed hint keeps the control id stable across frames, so keyboard focus
            // persists.
            int keyboardControl = GUIUtility.GetControlID(1380929605, FocusType.Keyboard, viewport);
            // VisibleEntries returns the same array while its inputs are unchanged, so a new
            // reference means the list changed. Scrolling is anchored to the entry that was at the
            // top: with scroll.y 190, row 5 was on top; if it is now at index 2, scroll.y becomes
            // 76.
            if (!ReferenceEquals(drawnEntries, visible))
            {
                Entry anchor = drawnEntries != null && drawnEntries.Length > 0
                    ? drawnEntries[Mathf.Clamp(Mathf.FloorToInt(scroll.y / CatalogRowHeight), 0, drawnEntries.Length - 1)] : null;
                int restored = anchor == null ? -1 : Array.IndexOf(visible, anchor);
                scroll.y = restored < 0 ? 0f : restored * CatalogRowHeight;
                drawnEntries = visible; pressedEntry = null;
            }
            // Clamps the scroll to the content. For 10 rows the list is 380 px tall, so the
            // maximum scroll is 380 - 252 = 128.
            float listHeight = Mathf.Max(1f, visible.Length * CatalogRowHeight);
            scroll.y = Mathf.Clamp(scroll.y, 0f, Mathf.Max(0f, listHeight - viewport.height));
            Event current = Event.current;
            // Keys are handled only while the list holds keyboard focus.
            if (current.type == EventType.KeyDown && GUIUtility.keyboardControl == keyboardControl && visible.Length > 0)
            {
                int selectedIndex = Array.IndexOf(visible, selectedEntry);
                // With no visible selection, navigation starts from row 0.
                int next = selectedIndex < 0 ? 0 : selectedIndex;
                switch (current.keyCode)
                {
                    case KeyCode.UpArrow: next = Mathf.Max(0, next - 1); break;
                    case KeyCode.DownArrow: next = Mathf.Min(visible.Length - 1, next + 1); break;
                    case KeyCode.PageUp: next = Mathf.Max(0, next - 6); break;
                    case KeyCode.PageDown: next = Mathf.Min(visible.Length - 1, next + 6); break;
                    case KeyCode.Home: next = 0; break;
                    case KeyCode.End: next = visible.Length - 1; break;
                    // Any other key leaves the event unused for other controls.
                    default: next = -1; break;
                }
                if (next >= 0)
                {
                    selectedEntry = visible[next];
                    // Scrolls just enough to show the whole row. For next 8, top is 304 and 304 +
                    // 38 > 0 + 252, so scroll.y becomes 90.
                    float top = next * CatalogRowHeight;
                    if (top < scroll.y) scroll.y = top;
                    else if (top + CatalogRowHeight > scroll.y + viewport.height) scroll.y = top + CatalogRowHeight - viewport.height;
                    current.Use();
                }
            }
            // Tested before BeginScrollView, in panel coordinates; inside the scroll view,
            // mousePosition is in content coordinates, which is what the row rectangles use.
            bool over = viewport.Contains(current.mousePosition);
            // 20 px is left for the vertical scrollbar, which is always shown.
            Rect content = new Rect(0f, 0f, Mathf.Max(1f, viewport.width - 20f), listHeight);
            scroll = GUI.BeginScrollView(viewport, scroll, content, false, true);
            if (catalogRowStyle == null)
                catalogRowStyle = new GUIStyle(HudTheme.Skin.button)
                {
                    wordWrap = false, alignment = TextAnchor.MiddleLeft, clipping = TextClipping.Clip,
                    padding = new RectOffset(12, 8, 5, 5)
                };
            // Visible row range, with one extra for a partly shown row. At scroll.y 100, first is
            // 2 and last is min(count, 2 + 7 + 1 = 10).
            int first = Mathf.Clamp(Mathf.FloorToInt(scroll.y / CatalogRowHeight), 0, visible.Length);
            int last = Mathf.Min(visible.Length, first + Mathf.CeilToInt(viewport.height / CatalogRowHeight) + 1);
            for (int i = first; i < last; i++)
            {
                Entry item = visible[i];
                Rect row = new Rect(0f, i * CatalogRowHeight, content.width, CatalogRowHeight - 2f);
                bool hover = over && row.Contains(current.mousePosition);
                // A press only marks the row and takes focus; the selection changes on release.
                if (current.type == EventType.MouseDown && current.button == 0 && hover)
                { pressedEntry = item; GUIUtility.keyboardControl = keyboardControl; current.Use(); }
                // The style states are hover, active while pressed, on when selected, and focused
                // when selected while the list has focus.
                if (current.type == EventType.Repaint)
                    catalogRowStyle.Draw(row, item.Row, hover, ReferenceEquals(pressedEntry, item), ReferenceEquals(selectedEntry, item),
                        GUIUtility.keyboardControl == keyboardControl && ReferenceEquals(selectedEntry, item));
            }
            // The selection commits only when the button is released over the same row it was
            // pressed on; every release clears the press.
            if (current.type == EventType.MouseUp && current.button == 0 && pressedEntry != null)
            {
                int releasedIndex = Mathf.FloorToInt(current.mousePosition.y / CatalogRowHeight);
                Rect releasedRow = new Rect(0f, releasedIndex * CatalogRowHeight, content.width, CatalogRowHeight - 2f);
                if (over && releasedIndex >= 0 && releasedIndex < visible.Length && releasedRow.Contains(current.mousePosition) && ReferenceEquals(visible[releasedIndex], pressedEntry)) selectedEntry = pressedEntry;
                pressedEntry = null; current.Use();
            }
            GUI.EndScrollView();
        }

        /// <summary>
        /// Invalidates the draw, filter and icon caches along with the entries; callers clear
        /// selectedEntry themselves.
        /// </summary>
        private static void ClearCatalog()
        {
            Catalog.Clear(); catalogRevision++; drawnEntries = null; pressedEntry = null;
            pictureEntry = null; picture = null; nextPictureRead = 0f;
            filteredEntries = Array.Empty<Entry>(); filterBuffer.Clear(); filteredCatalogRevision = -1;
        }

        /// <summary>
        /// Caches the key first, from Category and the prefab paths only, so the key does not
        /// depend on the label. Name is then replaced by DisplayName.
        /// </summary>
        private static void AddCatalogEntry(Entry entry)
        {
            EntryKey(entry);
            entry.Number = Catalog.Count + 1;
            if (entry.BaseName == null) entry.BaseName = entry.Name;
            entry.Name = DisplayName(entry);
            entry.Row = new GUIContent(entry.Name, entry.Name);
            entry.SelectedRow = entry.Row;
            Catalog.Add(entry); catalogRevision++;
        }

        /// <summary>
        /// Item rows are re-derived from the Item each time; other rows pass their stored BaseName
        /// through L.T.
        /// </summary>
        private static string DisplayName(Entry entry) => entry.Item ? ItemTitle(entry.Item, entry.Number) : L.T(entry.BaseName);

        /// <summary>
        /// Runs when Localization.Revision changes. It re-sorts only a finished catalog, because a
        /// running build appends and is sorted when it ends.
        /// </summary>
        private static void RelabelCatalog()
        {
            catalogLanguage = Localization.Revision;
            favoriteOn.tooltip = L.T("Retirar dos favoritos"); favoriteOff.tooltip = L.T("Guardar nos favoritos");
            if (Catalog.Count == 0) return;
            foreach (Entry entry in Catalog)
            {
                entry.Name = DisplayName(entry);
                entry.Row = new GUIContent(entry.Name, entry.Name);
                entry.SelectedRow = entry.Row;
            }
            if (catalogComplete) Catalog.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase));
            catalogRevision++; drawnEntries = null; filteredCatalogRevision = -1;
        }
        /// <summary>
        /// Recomputes only when catalog, preferences, tab, filter, host status or search changed;
        /// otherwise it returns the same array instance, which DrawCatalogRows relies on.
        /// </summary>
        private static Entry[] VisibleEntries()
        {
            bool host = RuntimeSupport.IsHost;
            if (filteredCatalogRevision == catalogRevision && filteredPreferencesRevision == preferencesRevision &&
                filteredCategory == category && filteredMode == catalogFilter && filteredHost == host &&
                string.Equals(filteredSearch, search, StringComparison.Ordinal)) return filteredEntries;
            filteredCatalogRevision = catalogRevision; filteredPreferencesRevision = preferencesRevision; filteredCategory = category;
            filteredMode = catalogFilter; filteredHost = host; filteredSearch = search;
            filterBuffer.Clear();
            bool emptySearch = string.IsNullOrWhiteSpace(search);
            // Clients always get an empty list.
            if (host)
                foreach (Entry entry in Catalog)
                    if (entry.Category == category && (emptySearch || entry.Name.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0) &&
                        (catalogFilter != 1 || favorites.Contains(entry.Key)) && (catalogFilter != 2 || recents.Contains(entry.Key)))
                        filterBuffer.Add(entry);
            // Recents mode lists the newest first, since Remember inserts at index 0.
            if (catalogFilter == 2) filterBuffer.Sort((a, b) => recents.IndexOf(a.Key).CompareTo(recents.IndexOf(b.Key)));
            // A fresh array on each recompute, which signals the list change to DrawCatalogRows.
            filteredEntries = filterBuffer.ToArray();
            return filteredEntries;
        }

        /// <summary>
        /// Accepts only a valid, finalized PrefabRef with no bundle and a resource path outside
        /// "AssetBundles/"; both the catalog and every spawn step apply this check.
        /// </summary>
        private static bool Native(PrefabRef prefab) => prefab != null && prefab.IsValid() && prefab.IsFinalized && !prefab.Bundle && !prefab.ResourcePath.StartsWith("AssetBundles/", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Ignored before the level is ready or while a build runs; the rebuild itself happens in
        /// Tick.
        /// </summary>
        private static void RefreshCatalog()
        {
            RuntimeSupport.RequireHost();
            if (!LevelReady() || catalogBuild != null) return;
            refreshNeeded = true; catalogRequested = true;
            status = "Preparando catálogo aos poucos…";
        }

        /// <summary>
        /// Four phases: items, valuables, enemies, token boxes. It yields before each candidate, so
        /// each MoveNext costs about one candidate. used removes duplicates by category prefix plus
        /// resource path or paths.
        /// </summary>
        private static IEnumerator<bool> BuildCatalog()
        {
            HashSet<string> used = new HashSet<string>(StringComparer.Ordinal);
            // Read by field name through RuntimeSupport.Get; when the result is null, the item
            // phase is skipped.
            var itemDictionary = RuntimeSupport.Get<Dictionary<string, Item>>(StatsManager.instance, "itemDictionary");
            // Snapshot with ToArray so the loop can pause between frames without enumerating a
            // live dictionary.
            if (itemDictionary != null) foreach (Item item in itemDictionary.Values.Where(x => x).Distinct().ToArray())
            {
                yield return true;
                // Disabled, non-physical and non-native items count as excluded.
                if (!item || item.disabled || !item.physicalItem || !Native(item.prefab)) { excluded++; continue; }
                if (!used.Add("item:" + item.prefab.ResourcePath)) continue;
                string label = ItemTitle(item, Catalog.Count + 1);
                AddCatalogEntry(new Entry { Name = label, DiagnosticName = item.name, Prefab = item.prefab, Item = item, Category = 0 });
            }
            // Presets are gathered from the run's levels plus shop, arena and current level; the
            // HashSet merges presets shared between levels.
            HashSet<LevelValuables> presets = new HashSet<LevelValuables>();
            var levelList = RuntimeSupport.Get<List<Level>>(RunManager.instance, "levels");
            List<Level> levels = levelList == null ? new List<Level>() : new List<Level>(levelList);
            if (RunManager.instance.levelShop != null) levels.AddRange(RunManager.instance.levelShop);
            if (RunManager.instance.levelArena != null) levels.AddRange(RunManager.instance.levelArena);
            if (RunManager.instance.levelCurrent) levels.Add(RunManager.instance.levelCurrent);
            foreach (Level level in levels.Where(x => x).Distinct())
            {
                yield return true;
                if (level.ValuablePresets != null) foreach (LevelValuables preset in level.ValuablePresets) if (preset) presets.Add(preset);
            }
            foreach (LevelValuables preset in presets) if (preset)
            {
                    // The seven size lists are each copied before the loop, since enumeration
                    // pauses at every yield.
                    foreach (List<PrefabRef> list in new[] { preset.tiny, preset.small, preset.medium, preset.big, preset.wide, preset.tall, preset.veryTall })
                        if (list != null) foreach (PrefabRef prefab in list.ToArray()) { yield return true;
                            if (!Native(prefab)) { excluded++; continue; }
                            // Duplicates across presets and size lists are skipped silently.
                            if (!used.Add("value:" + prefab.ResourcePath)) continue;
                            string valueName = TranslatedName(prefab.PrefabName, "Objeto de valor", Catalog.Count + 1);
                            AddCatalogEntry(new Entry { Name = valueName, DiagnosticName = prefab.ResourcePath, Prefab = prefab, Category = 1 });
                        }
                }
            HashSet<EnemySetup> enemies = new HashSet<EnemySetup>();
            // The three difficulty lists are read by field name; a list that comes back null is
            // skipped.
            if (EnemyDirector.instance) foreach (string field in new[] { "enemiesDifficulty1", "enemiesDifficulty2", "enemiesDifficulty3" })
            { yield return true; var list = RuntimeSupport.Get<List<EnemySetup>>(EnemyDirector.instance, field); if (list != null) foreach (EnemySetup enemy in list) if (enemy) enemies.Add(enemy); }
            foreach (EnemySetup enemy in enemies)
            {
                yield return true;
                // An enemy is listed only when its status is Spawn and every spawn object is
                // native.
                if (!enemy || enemy.status != EnemySetup.Status.Spawn || enemy.spawnObjects == null || enemy.spawnObjects.Count == 0 || enemy.spawnObjects.Any(p => !Native(p))) { excluded++; continue; }
                // Identity is all spawn paths joined by '|', so setups with the same prefab group
                // collapse into one row.
                string id = string.Join("|", enemy.spawnObjects.Select(p => p.ResourcePath).ToArray()); if (!used.Add("enemy:" + id)) continue;
                string enemyName = TranslatedName(enemy.name, "Monstro", Catalog.Count + 1);
                AddCatalogEntry(new Entry { Name = enemyName, DiagnosticName = enemy.name, Enemy = enemy, Category = 2 });
            }
            // Token boxes are labelled by rarity, and duplicate prefab paths are skipped.
            if (ValuableDirector.instance && ValuableDirector.instance.cosmeticWorldObjectSetups != null)
                foreach (ValuableDirector.CosmeticWorldObjectSetup setup in ValuableDirector.instance.cosmeticWorldObjectSetups.ToArray()) {
                    yield return true;
                    if (setup == null || !Native(setup.prefab)) { excluded++; continue; }
                    if (used.Add("tokens:" + setup.prefab.ResourcePath)) AddCatalogEntry(new Entry { Name = "Caixa de fichas — " + RarityName(setup.rarity.ToString()), DiagnosticName = setup.prefab.ResourcePath, Prefab = setup.prefab, Category = 3 });
                }
        }

        /// <summary>
        /// Returns an empty array until a build has completed and no refresh is pending, and
        /// requests one meanwhile. Only enemies with at most 4 native spawn objects are returned.
        /// </summary>
        internal static Entry[] EventEnemies()
        {
            RequestCatalog();
            if (!catalogComplete || refreshNeeded || catalogBuild != null) return new Entry[0];
            return Catalog.Where(e => e.Category == 2 && e.Enemy && e.Enemy.spawnObjects != null && e.Enemy.spawnObjects.Count <= 4 && e.Enemy.spawnObjects.All(Native)).ToArray();
        }

        /// <summary>
        /// Lazy; the key is "category:path", or for enemies "2:" with the paths joined by '|'.
        /// Non-enemy entries must have a Prefab.
        /// </summary>
        private static string EntryKey(Entry entry)
        {
            return entry.Key ?? (entry.Key = entry.Category + ":" + (entry.Enemy ? string.Join("|", entry.Enemy.spawnObjects.Select(p => p.ResourcePath).ToArray()) : entry.Prefab.ResourcePath));
        }
        /// <summary>
        /// Reparses only text that changed. Favorites keep the first 32 ids; recents keep the first
        /// 16 distinct ids. Each reparse bumps preferencesRevision, which invalidates
        /// VisibleEntries.
        /// </summary>
        private static void EnsurePreferences()
        {
            string favorite = favoriteIds != null ? favoriteIds.Value ?? "" : "", recent = recentIds != null ? recentIds.Value ?? "" : "";
            if (!string.Equals(favorite, favoriteText, StringComparison.Ordinal))
            {
                favoriteText = favorite; favorites.Clear(); foreach (string id in ReadIds(favorite).Take(32)) favorites.Add(id); preferencesRevision++;
            }
            if (!string.Equals(recent, recentText, StringComparison.Ordinal))
            {
                recentText = recent; recents.Clear(); recents.AddRange(ReadIds(recent).Distinct().Take(16)); preferencesRevision++;
            }
        }

        /// <summary>
        /// Reads at most 64 segments, skips empty ones and any longer than 2048 characters, and
        /// drops segments whose unescaping throws FormatException or yields an empty string.
        /// </summary>
        private static IEnumerable<string> ReadIds(string value)
        {
            foreach (string escaped in (value ?? "").Split(';').Take(64))
            {
                if (escaped.Length == 0 || escaped.Length > 2048) continue;
                string id = null;
                try { id = Uri.UnescapeDataString(escaped); } catch (FormatException) { }
                if (!string.IsNullOrEmpty(id)) yield return id;
            }
        }

        /// <summary>
        /// Remove returning false means the key was absent, so the entry is added unless 32
        /// favorites already exist. The saved list is sorted ordinally, and favoriteText is updated
        /// so this write does not trigger a reparse.
        /// </summary>
        private static void ToggleFavorite(Entry entry)
        {
            EnsurePreferences();
            string key = EntryKey(entry);
            if (!favorites.Remove(key))
            { if (favorites.Count >= 32) { RuntimeSupport.Status = "Limite de 32 favoritos. Remova um antes de guardar outro."; return; } favorites.Add(key); }
            preferencesRevision++;
            favoriteIds.Value = string.Join(";", favorites.OrderBy(x => x, StringComparer.Ordinal).Select(Uri.EscapeDataString).ToArray());
            favoriteText = favoriteIds.Value; RuntimeSupport.Status = favorites.Contains(key) ? "Objeto guardado nos favoritos." : "Objeto removido dos favoritos.";
        }
        /// <summary>
        /// Moves the key to the front and trims the list to 16. A key already at index 5 becomes
        /// index 0, and the others shift down. A failed save is only logged, since the spawn has
        /// already happened.
        /// </summary>
        private static void Remember(Entry entry)
        {
            EnsurePreferences(); string key = EntryKey(entry); recents.Remove(key); recents.Insert(0, key); if (recents.Count > 16) recents.RemoveRange(16, recents.Count - 16);
            preferencesRevision++;
            try { recentIds.Value = string.Join(";", recents.Select(Uri.EscapeDataString).ToArray()); recentText = recentIds.Value; }
            catch (Exception exception) { if (log != null) log.LogWarning("Criação concluída, mas o histórico local não pôde ser salvo: " + exception.Message); }
        }
        /// <summary>
        /// Copies and price are captured at click time and used by the placement callback.
        /// Non-valuables use the saved config price. Enemies ask placement to treat the group as an
        /// enemy.
        /// </summary>
        private static void Preview(Entry entry)
        {
            RuntimeSupport.RequireHost(); if (entry == null) return;
            int copies = amount.Value, price = valuablePrice.Value;
            if (entry.Category == 1 && (!int.TryParse(priceText, out price) || price < 0 || price > 1000000)) throw new InvalidOperationException("Digite um preço entre 0 e 1.000.000.");
            PrefabRef[] prefabs = entry.Enemy ? entry.Enemy.spawnObjects.ToArray() : new[] { entry.Prefab };
            if (prefabs.Any(p => !Native(p) || !p.Prefab)) throw new InvalidOperationException("O objeto nativo não está disponível.");
            PlacementTools.Begin(entry.Name, prefabs.Select(p => p.Prefab).ToArray(), copies, entry.Enemy != null,
                entry.Item ? entry.Item.spawnRotationOffset : Quaternion.identity,
                (point, rotation) => SpawnAt(entry, point, rotation, copies, price, null));
        }
        /// <summary>
        /// Skips placement. Items face the player's yaw combined with their spawn offset; enemies
        /// go to the nearest level point, and everything else goes just ahead of the player.
        /// </summary>
        private static void Spawn(Entry entry)
        {
            if (entry == null) return; int price = valuablePrice.Value;
            if (entry.Category == 1 && (!int.TryParse(priceText, out price) || price < 0 || price > 1000000)) throw new InvalidOperationException("Digite um preço entre 0 e 1.000.000.");
            Quaternion rotation = entry.Item ? Quaternion.Euler(0f, PlayerAvatar.instance.transform.eulerAngles.y, 0f) * entry.Item.spawnRotationOffset : Quaternion.identity;
            SpawnAt(entry, FindPosition(entry.Category == 2), rotation, amount.Value, price, null);
        }
        /// <summary>
        /// Reports only whether queuing succeeded, not whether creation finished.
        /// </summary>
        internal static bool SpawnAt(Entry entry, Vector3 origin, Quaternion rotation, int copies, int price, ICollection<GameObject> tracked)
        {
            return QueueSpawn(entry, origin, rotation, copies, price, tracked) != null;
        }

        /// <summary>
        /// Validates everything up front and returns null on any failure, with status set. It
        /// catches every exception and rethrows none.
        /// </summary>
        internal static SpawnRequest QueueSpawn(Entry entry, Vector3 origin, Quaternion rotation, int copies, int price,
            ICollection<GameObject> tracked, Func<bool> canRun = null)
        {
            try
            {
                RuntimeSupport.RequireHost(); if (!LevelReady() || RuntimeSupport.NetworkSessionEnding || entry == null) throw new InvalidOperationException("Aguarde a fase carregar.");
                // Same ranges as the config bindings.
                if (copies < 1 || copies > 10 || price < 0 || price > 1000000) throw new InvalidOperationException("Quantidade ou preço fora do limite.");
                PrefabRef[] prefabs = entry.Enemy ? entry.Enemy.spawnObjects.ToArray() : new[] { entry.Prefab };
                int requested = prefabs.Length * copies;
                // Caps a single job at 32 objects; an enemy with 4 parts and 10 copies gives 40
                // and is rejected.
                if (requested < 1 || requested > 32) throw new InvalidOperationException("Esta criação excede o limite de 32 objetos nativos.");
                foreach (PrefabRef prefab in prefabs) if (!Native(prefab)) throw new InvalidOperationException("O objeto nativo não está disponível.");
                int pending = 0;
                // Counts only what incomplete jobs still have to create.
                foreach (SpawnRequest old in spawnQueue) if (!old.IsComplete) pending += old.Requested - old.Created;
                if (pending + requested > MaximumPendingObjects) throw new InvalidOperationException("A fila de criação está cheia. Aguarde ou cancele suas criações pendentes.");
                // Room, generator and scene handle are snapshotted here for SpawnContext.
                SpawnRequest job = new SpawnRequest {
                    Entry = entry, Prefabs = prefabs, Origin = origin, Rotation = rotation, Copies = copies, Price = price,
                    Requested = requested, Tracked = tracked, Room = PhotonNetwork.CurrentRoom, Level = LevelGenerator.Instance,
                    Scene = (int)SceneManager.GetActiveScene().handle, CanRun = canRun
                };
                spawnQueue.Add(job);
                status = "Na fila: " + requested + " objeto(s) de “" + entry.Name + "”."; RuntimeSupport.Status = status; return job;
            }
            catch (Exception exception) { status = exception is InvalidOperationException ? exception.Message : "Não foi possível preparar a criação. Consulte o diagnóstico."; if (log != null) log.LogWarning("Preparação da criação: " + exception); RuntimeSupport.Status = status; return null; }
        }

        /// <summary>
        /// Looked up by name through AccessTools and invoked later as a static method taking one
        /// PrefabRef.
        /// </summary>
        private static MethodInfo FindEnemySpawnData()
        {
            Type state = AccessTools.TypeByName("EnemyFloaterHalloweenState");
            return state == null ? null : AccessTools.Method(state, "SpawnData", new[] { typeof(PrefabRef) });
        }

        /// <summary>
        /// True only while the host is in the same room, generator and scene as at queue time, and
        /// the game is in its Main state with the level not completed.
        /// </summary>
        private static bool SpawnContext(SpawnRequest job)
        {
            return RuntimeSupport.IsHost && !RuntimeSupport.NetworkSessionEnding && LevelReady() && ReferenceEquals(job.Level, LevelGenerator.Instance)
                && (int)SceneManager.GetActiveScene().handle == job.Scene && ReferenceEquals(job.Room, PhotonNetwork.CurrentRoom)
                && GameDirector.instance && GameDirector.instance.currentState == GameDirector.gameState.Main && !GameDirector.instance.LevelCompleted;
        }

        /// <summary>
        /// Creates at most one object per call. The loop continues only to remove finished heads or
        /// cancel jobs whose context changed, and the 2 ms budget bounds that loop.
        /// </summary>
        private static void TickSpawns()
        {
            if (spawnQueue.Count == 0) return;
            spawnBudget.Restart();
            while (spawnQueue.Count > 0 && spawnBudget.Elapsed.TotalMilliseconds < 2d)
            {
                SpawnRequest job = spawnQueue[0];
                if (job.IsComplete) { spawnQueue.RemoveAt(0); continue; }
                try
                {
                    // CancelSpawn marks the job complete, so the next iteration removes it.
                    if (!SpawnContext(job)) { CancelSpawn(job, "a fase, a sala ou a autoridade mudou"); continue; }
                    // The gate blocks the whole queue, not just this job.
                    if (job.CanRun != null && !job.CanRun()) break;
                    if (job.NextPrefab == 0)
                    {
                        // Copies are laid out in rows of 3, 1.1 m apart: copy 4 is offset by (1.1,
                        // 0, 1.1).
                        job.CopyPosition = job.Origin + new Vector3(job.NextCopy % 3 * 1.1f, 0f, job.NextCopy / 3 * 1.1f);
                        if (job.Entry.Enemy)
                        {
                            // Enemy copies snap to the NavMesh within 2 m; with no hit in range,
                            // the job ends with an error.
                            if (!NavMesh.SamplePosition(job.CopyPosition, out NavMeshHit hit, 2f, NavMesh.AllAreas)) throw new InvalidOperationException("Não há navegação para este monstro na posição escolhida.");
                            job.CopyPosition = hit.position;
                        }
                    }
                    PrefabRef prefab = job.Prefabs[job.NextPrefab];
                    if (!Native(prefab) || !prefab.Prefab) throw new InvalidOperationException("O prefab nativo não pôde ser carregado.");
                    GameObject created;
                    // Multiplayer creates a room object from the resource path; offline
                    // instantiates the loaded prefab directly.
                    if (SemiFunc.IsMultiplayer())
                    {
                        object[] data = job.Entry.Enemy && specialEnemySpawnData != null
                            ? specialEnemySpawnData.Invoke(null, new object[] { prefab }) as object[] : null;
                        created = PhotonNetwork.InstantiateRoomObject(prefab.ResourcePath, job.CopyPosition, job.Rotation, 0, data);
                    }
                    else created = UnityEngine.Object.Instantiate(prefab.Prefab, job.CopyPosition, job.Rotation);
                    if (!created) throw new InvalidOperationException("O jogo não retornou o objeto criado.");
                    // An object is tracked and counted as soon as it exists, so it is kept even if
                    // a later setup step throws.
                    job.Tracked?.Add(created);
                    job.Created++;
                    EnemyParent parent = created.GetComponent<EnemyParent>();
                    if (parent)
                    {
                        // Sets two flags on the EnemyParent by field name, then tells the child
                        // Enemy it teleported to CopyPosition.
                        RuntimeSupport.Set(parent, "SetupDone", true);
                        RuntimeSupport.Set(parent, "firstSpawnPointUsed", true);
                        Enemy enemy = created.GetComponentInChildren<Enemy>();
                        if (enemy) enemy.EnemyTeleported(job.CopyPosition);
                    }
                    ValuableObject valuable = created.GetComponent<ValuableObject>();
                    if (valuable)
                    {
                        // The override applies only to valuables-tab jobs with a price above zero;
                        // zero keeps the game's value. DollarValueSetLogic runs either way.
                        if (job.Entry.Category == 1 && job.Price > 0) RuntimeSupport.Set(valuable, "dollarValueOverride", job.Price);
                        valuable.DollarValueSetLogic();
                    }
                    job.NextPrefab++;
                    // Moves to the next copy once every prefab of the current one is placed.
                    if (job.NextPrefab == job.Prefabs.Length) { job.NextPrefab = 0; job.NextCopy++; }
                    if (job.Created == job.Requested)
                        FinishSpawn(job, true, false, null);
                    else
                    {
                        status = "Criando “" + job.Entry.Name + "” · " + job.Created + " / " + job.Requested;
                        RuntimeSupport.Status = status;
                    }
                }
                catch (Exception exception)
                {
                    if (log != null) log.LogError("Criação cooperativa: " + exception);
                    // Any error ends the job as interrupted, not cancelled, and keeps the objects
                    // already created.
                    FinishSpawn(job, false, false, exception is InvalidOperationException ? exception.Message : "Falha nativa; consulte o diagnóstico.");
                }
                // One creation step per frame.
                break;
            }
            spawnBudget.Stop();
        }

        /// <summary>
        /// Idempotent. It records the result, remembers the entry when anything was created and
        /// preferences are bound, then drops references; the job stays queued until it reaches the
        /// head.
        /// </summary>
        private static void FinishSpawn(SpawnRequest job, bool success, bool cancelled, string reason)
        {
            if (job == null || job.IsComplete) return;
            job.IsComplete = true; job.Succeeded = success; job.Cancelled = cancelled; job.Error = reason;
            string label = job.Entry == null ? "objeto" : job.Entry.Name;
            status = success ? "Criação concluída: " + job.Created + " objeto(s) de “" + label + "”." :
                "Criação " + (cancelled ? "cancelada" : "interrompida") + " · " + job.Created + " / " + job.Requested + " criados. " + reason;
            if (job.Created > 0 && job.Entry != null && favoriteIds != null) Remember(job.Entry);
            if (log != null) log.LogInfo("Fila de criação: criados=" + job.Created + " previstos=" + job.Requested + " concluída=" + success + " cancelada=" + cancelled);
            RuntimeSupport.Status = status;
            job.Prefabs = null; job.Entry = null; job.Tracked = null; job.Room = null; job.Level = null; job.CanRun = null;
        }

        /// <summary>
        /// A cancel is a finish with cancelled set and success false.
        /// </summary>
        internal static void CancelSpawn(SpawnRequest job, string reason) => FinishSpawn(job, false, true, reason);

        /// <summary>
        /// Marks every job finished, then empties the queue at once.
        /// </summary>
        private static void CancelAllSpawns(string reason)
        {
            foreach (SpawnRequest job in spawnQueue) CancelSpawn(job, reason);
            spawnQueue.Clear();
        }

        /// <summary>
        /// Panel jobs are those with no Tracked collection.
        /// </summary>
        private static bool HasManualSpawns()
        {
            foreach (SpawnRequest job in spawnQueue) if (!job.IsComplete && job.Tracked == null) return true;
            return false;
        }

        /// <summary>
        /// Marks panel jobs cancelled; TickSpawns removes them once each reaches the head.
        /// </summary>
        private static void CancelManualSpawns()
        {
            foreach (SpawnRequest job in spawnQueue) if (!job.IsComplete && job.Tracked == null) CancelSpawn(job, "pedido cancelado; objetos já criados foram mantidos");
        }

        /// <summary>
        /// Enemies use the level point nearest the local player. Other objects go 2.5 m ahead on
        /// the horizontal plane, placed by a 6 m downward ray cast from 2 m above that point. A
        /// floor at y 0 under a player at y 0 gives y 0.7; a miss gives y 1.
        /// </summary>
        private static Vector3 FindPosition(bool enemy)
        {
            if (enemy)
            {
                LevelPoint point = SemiFunc.LevelPointsGetClosestToLocalPlayer();
                if (!point) throw new InvalidOperationException("Sem ponto de navegação para criar o monstro.");
                return point.transform.position;
            }
            Transform player = PlayerAvatar.instance.transform;
            // When the player looks almost straight up or down, world forward is used instead.
            Vector3 direction = player.forward; direction.y = 0f; if (direction.sqrMagnitude < .01f) direction = Vector3.forward;
            Vector3 desired = player.position + direction.normalized * 2.5f;
            if (Physics.Raycast(desired + Vector3.up * 2f, Vector3.down, out RaycastHit hit, 6f, SemiFunc.LayerMaskGetVisionObstruct(), QueryTriggerInteraction.Ignore))
                return hit.point + Vector3.up * 0.7f;
            return desired + Vector3.up;
        }

        /// <summary>
        /// Priority order: fixed labels by resource path, the Spanish string when
        /// Localization.IsSpanish, the pt-BR string, the Names table on the cleaned itemName, the
        /// technical name itself, and finally a numbered label.
        /// </summary>
        internal static string ItemTitle(Item item, int number = 1)
        {
            if (!item) return "Item indisponível";
            switch (item.prefab == null ? "" : item.prefab.ResourcePath)
            {
                case "Items/Item Gun Revolver": return L.T("Arma humana (revólver)");
                case "Items/Item Melee Baseball Bat": return L.T("Taco de beisebol");
                case "Items/Item Duck Bucket": return L.T("Balde de pato");
            }
            string localized = Localization.IsSpanish ? InSpanish(item.itemNameLocalized) : null;
            if (!string.IsNullOrWhiteSpace(localized)) return localized;
            localized = InPortuguese(item.itemNameLocalized);
            if (!string.IsNullOrWhiteSpace(localized)) return L.T(localized);
            string technical = RuntimeSupport.Clean(item.itemName ?? "").Trim();
            if (Names.TryGetValue(technical, out string known)) return L.T(known);
            // Both empty names and the literal "Sem nome" fall back to "Item NNN", zero-padded to
            // three digits.
            return string.IsNullOrWhiteSpace(technical) || technical == "Sem nome"
                ? "Item " + number.ToString("000", CultureInfo.InvariantCulture) : technical;
        }

        /// <summary>
        /// Always uses number 1 for the fallback label.
        /// </summary>
        internal static string NativeItemLabel(Item item)
        {
            return ItemTitle(item);
        }
        /// <summary>
        /// Aspect-fits the sprite's region of its texture, centered in the target. A 64×32 region
        /// in 86×86 scales by min(1.34, 2.69) = 1.34 and is drawn 86×43. Sprites whose textureRect
        /// throws are skipped.
        /// </summary>
        internal static void DrawNativeIcon(Rect target, Sprite sprite)
        {
            if (!sprite || !sprite.texture || Event.current.type != EventType.Repaint) return;
            Rect source;
            try { source = sprite.textureRect; } catch (UnityException) { return; }
            if (source.width <= 0f || source.height <= 0f) return;
            float scale = Mathf.Min(target.width / source.width, target.height / source.height);
            GUI.DrawTextureWithTexCoords(new Rect(target.center.x - source.width * scale * .5f, target.center.y - source.height * scale * .5f, source.width * scale, source.height * scale),
                sprite.texture, new Rect(source.x / sprite.texture.width, source.y / sprite.texture.height, source.width / sprite.texture.width, source.height / sprite.texture.height), true);
        }

        /// <summary>
        /// Tries the "es", "es-ES" and "es-419" locales in order. It returns null when none exists,
        /// when the string is missing for that locale, or on any exception.
        /// </summary>
        private static string InSpanish(LocalizedAsset localized)
        {
            if (!localized || !LocalizationManager.instance) return null;
            try
            {
                LocaleAsset locale;
                var locales = LocalizationManager.instance.Locales;
                if (!locales.TryGetValue("es", out locale) || !locale) if (!locales.TryGetValue("es-ES", out locale) || !locale) if (!locales.TryGetValue("es-419", out locale) || !locale) return null;
                if (!locale.LocaleReference || !localized.ExistsForLocale(locale.LocaleReference)) return null;
                return RuntimeSupport.Clean(localized.GetLocalizedString(locale.LocaleReference));
            }
            catch { return null; }
        }

        /// <summary>
        /// Checks only pt-BR and returns null on any miss or exception.
        /// </summary>
        private static string InPortuguese(LocalizedAsset localized)
        {
            if (!localized || !LocalizationManager.instance) return null;
            try
            {
                LocaleAsset locale;
                if (!LocalizationManager.instance.Locales.TryGetValue("pt-BR", out locale) || !locale || !locale.LocaleReference) return null;
                if (!localized.ExistsForLocale(locale.LocaleReference)) return null;
                return RuntimeSupport.Clean(localized.GetLocalizedString(locale.LocaleReference));
            }
            catch { return null; }
        }

        /// <summary>
        /// Matches the rarity enum text case-insensitively; any other value gives "especial".
        /// </summary>
        private static string RarityName(string value)
        {
            switch (value.ToLowerInvariant())
            {
                case "common": return "comum";
                case "uncommon": return "incomum";
                case "rare": return "rara";
                case "ultrarare": return "muito rara";
                case "legendary": return "lendária";
                default: return "especial";
            }
        }

        /// <summary>
        /// Strips a leading Valuable, Enemy or Item with an optional dash, turns underscores into
        /// spaces and removes "(Clone)". It tries the exact name, then the name without trailing
        /// digits, keeping the digits. "Valuable_Vase_2" becomes "Vase 2", misses, then matches
        /// "Vase" and gives "Vaso 2". Unknown names give the fallback plus a zero-padded number.
        /// </summary>
        internal static string TranslatedName(string technical, string fallback, int number = 0)
        {
            string clean = Regex.Replace(technical ?? "", "^(Valuable|Enemy|Item)\\s*(-\\s*)?", "", RegexOptions.IgnoreCase);
            clean = clean.Replace('_', ' ').Replace("(Clone)", "").Trim();
            if (Names.TryGetValue(clean, out string known)) return known;
            string suffix = Regex.Match(clean, "\\d+$").Value;
            string root = Regex.Replace(clean, "\\s*\\d+$", "").Trim();
            if (Names.TryGetValue(root, out known)) return known + (suffix.Length == 0 ? "" : " " + suffix);
            return fallback + " " + number.ToString("000", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Keys match case-insensitively. ItemTitle passes its hits through L.T; TranslatedName
        /// returns them as stored, and DisplayName applies L.T to them later.
        /// </summary>
        private static readonly Dictionary<string, string> Names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            {"duck","Pato"},{"apex predator","Predador alfa"},{"animal","Animal"},{"bang","Bombardeiro"},{"banger","Bombardeiro"},
            {"bowtie","Gravata-borboleta"},{"chef","Cozinheiro"},{"clown","Palhaço"},{"gnome","Gnomo"},{"headman","Cabeçudo"},
            {"hidden","Oculto"},{"huntsman","Caçador"},{"mentalist","Mentalista"},{"peeper","Espreitador"},{"reaper","Ceifador"},
            {"robe","Manto"},{"rugrat","Pirralho"},{"shadow child","Criança sombria"},{"spewer","Cuspidor"},{"trudge","Arrastador"},
            {"upscream","Gritador"},
            {"vase","Vaso"},{"bowl","Tigela"},{"plate","Prato"},{"cup","Xícara"},{"mug","Caneca"},{"bottle","Garrafa"},
            {"painting","Quadro"},{"picture","Retrato"},{"statue","Estátua"},{"bust","Busto"},{"lamp","Luminária"},
            {"chandelier","Lustre"},{"candle","Vela"},{"candleholder","Castiçal"},{"candelabra","Candelabro"},{"clock","Relógio"},
            {"grandfather clock","Relógio de pêndulo"},{"piano","Piano"},{"guitar","Violão"},{"violin","Violino"},{"trumpet","Trompete"},
            {"trophy","Troféu"},{"crown","Coroa"},{"jewel","Joia"},{"diamond","Diamante"},{"gem","Pedra preciosa"},{"goldbar","Barra de ouro"},
            {"gold bar","Barra de ouro"},{"coin","Moeda"},{"book","Livro"},{"globe","Globo"},{"microscope","Microscópio"},{"telescope","Telescópio"},
            {"computer","Computador"},{"monitor","Monitor"},{"tv","Televisor"},{"television","Televisor"},{"radio","Rádio"},{"phone","Telefone"},
            {"camera","Câmera"},{"typewriter","Máquina de escrever"},{"printer","Impressora"},{"skull","Crânio"},{"bone","Osso"},{"egg","Ovo"},
            {"chicken","Galinha"},{"fish","Peixe"},{"frog","Sapo"},{"bear","Urso"},{"teddy bear","Urso de pelúcia"},{"doll","Boneca"},
            {"toy","Brinquedo"},{"ball","Bola"},{"football","Bola de futebol"},{"basketball","Bola de basquete"},{"bowling ball","Bola de boliche"},
            {"sword","Espada"},{"shield","Escudo"},{"helmet","Capacete"},{"axe","Machado"},{"hammer","Martelo"},
            {"frying pan","Frigideira"},{"pan","Panela"},{"pot","Panela"},{"kettle","Chaleira"},{"teapot","Bule"},
            {"toaster","Torradeira"},{"blender","Liquidificador"},{"cake","Bolo"},{"fruit","Fruta"},{"watermelon","Melancia"},
            {"cash","Dinheiro"},{"cash bag","Saco de dinheiro"},{"money bag","Saco de dinheiro"},{"safe","Cofre"},{"cart","Carrinho"},
            {"pocket cart","Carrinho de bolso"},{"flashlight","Lanterna"},{"health pack","Kit de cura"},{"grenade","Granada"},{"gun","Arma"},
            {"shotgun","Espingarda"},{"handgun","Pistola"},{"baseball bat","Taco de beisebol"},{"power crystal","Cristal de energia"},
            {"rubber duck","Pato de borracha"},{"rubberduck","Pato de borracha"}
        };
    }
}
