/*
 * Draws an in-game team overlay with immediate-mode GUI: a small chip with the count of connected
 * characters, which expands into a scrollable, draggable roster showing each player's name, health
 * bar and speaking dot, plus optional single-line text rows supplied by other code through
 * RegisterLine. Initialize must run before anything else, Tick runs once per frame to handle keys,
 * detect scene, room or host changes and refresh cached data on timers, and DrawHUD runs from
 * OnGUI to paint what Tick cached. Tick fills the shared static state (rosters, captions, rows)
 * and the draw methods only read it, apart from the panel rectangle, which both sides move. Panel
 * placement is saved in config as a fraction of the free screen space, and Shutdown clears
 * everything so Initialize can run again.
 */
using BepInEx.Configuration;
using BepInEx.Logging;
using Photon.Pun;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RepoGeral;
internal static class TeamHUD
{
    private static ConfigEntry<bool> showSelf, left, rowsEnabled, panelEnabled;
    private static ConfigEntry<float> scale, opacity, positionX, positionY;
    private static ConfigEntry<int> fontSize;
    private static ConfigEntry<Key> toggleKey, dragKey;
    /// <summary>
    /// Falls back to F2 when the config entry is unbound or set to None.
    /// </summary>
    private static Key InteractionKey => dragKey == null || dragKey.Value == Key.None ? Key.F2 : dragKey.Value;
    /// <summary>
    /// Providers holds the callbacks by id, Rows their last rendered text, HiddenRows the ids the
    /// user switched off, and RowOffsets a pixel shift added to each row before it is clamped on
    /// screen.
    /// </summary>
    private static readonly Dictionary<string, Func<string>> Providers = [];
    private static readonly Dictionary<string, string> Rows = [];
    private static readonly HashSet<string> HiddenRows = [];
    private static readonly Dictionary<string, Vector2> RowOffsets = [];
    /// <summary>
    /// Reused by RefreshCollapsedCount to count each owner only once per pass, so it is cleared
    /// rather than reallocated.
    /// </summary>
    private static readonly HashSet<int> countedActors = [];
    /// <summary>
    /// Tick iterates this copy, rebuilt only when the dirty flag is set, so registering or removing
    /// a line from inside a provider cannot change the collection mid-loop.
    /// </summary>
    private static KeyValuePair<string, Func<string>>[] providerSnapshot = [];
    private static bool providerSnapshotDirty = true, visible = false, dragging = false, initialized = false;
    private static bool captionSelf;
    /// <summary>
    /// Cache keys for RefreshCaptions; -1 never matches a real count or revision, so the next call
    /// always rebuilds the strings.
    /// </summary>
    private static int captionCount = -1, captionLanguage = -1;
    private static Key captionKey = Key.None;
    private static PlayerAvatar[] players = [];
    /// <summary>
    /// displayPlayers and displayRows are parallel arrays kept the same length by RefreshRoster;
    /// the draw code uses the first for counts and the second for content.
    /// </summary>
    private static PlayerAvatar[] displayPlayers = [];
    private static PlayerDisplay[] displayRows = [];
    private static string selectedRow = "", teamCaption = "Equipe · 0", openCaption = "F2 abrir", closeCaption = "F2 / Esc";
    private static GUIContent teamTitle = new("Equipe · 0", "Personagens listados conforme o filtro Incluir meu personagem.");
    private static GUIContent minimizeCaption = new("Recolher", "Recolher a equipe · F2 / Esc");
    private static bool wasGameplay = false, wasHost = false;
    /// <summary>
    /// Snapshots compared in Tick to spot a new scene, room or host role and reset the panel.
    /// </summary>
    private static object room;
    private static int scene;
    /// <summary>
    /// Unscaled time keeps the refresh timers running while the game's time scale is changed or
    /// paused.
    /// </summary>
    private static float nextRefresh, nextDisplayRefresh;
    /// <summary>
    /// Set in DrawStyledHUD right before the window callback reads them, so DrawTeamWindow depends
    /// on that order.
    /// </summary>
    private static float rowHeight, headerHeight, footerHeight;
    /// <summary>
    /// A zero width means the expanded panel must be rebuilt from the saved fractions; SavePosition
    /// also treats an empty rect as nothing to store.
    /// </summary>
    private static Rect rect;
    private static GUIStyle nameStyle, numberStyle, headerStyle, hintStyle, minimizeStyle;
    private static Vector2 teamScroll;

    /// <summary>
    /// Per-player cache so OnGUI reuses strings and GUIContent instead of formatting them each
    /// event; CurrentHealth and MaximumHealth start at -1 so the first refresh always differs and
    /// builds the Health text.
    /// </summary>
    private sealed class PlayerDisplay
    {
        internal PlayerAvatar Player;
        internal GUIContent Name;
        internal string Health;
        internal string RawName;
        internal string Inventory;
        internal PhotonView View;
        internal float NextInventoryRefresh;
        internal int CurrentHealth = -1;
        internal int MaximumHealth = -1;
        internal bool Dead, Speaking, LowHealth;
        internal float HealthFraction;
    }
    // Other plugins mark active automation here so dragging remains exclusive without TeamHUD depending on them.
    public static Func<bool> InputBlocked;

    private static Color Charcoal => HudTheme.Panel;
    private static Color Orange => HudTheme.Accent;
    private static Color TextColor => HudTheme.White;
    private static Color Muted => HudTheme.Muted;
    private static Color Track => HudTheme.Line;

    /// <summary>
    /// True only while the expanded list is open during gameplay, so the host can free the cursor
    /// just for that mode.
    /// </summary>
    public static bool WantsCursor =>
        dragging && visible && initialized && Gameplay;

    /// <summary>
    /// SavePosition must run before rect is zeroed, because it reads rect; returning early when not
    /// expanded means only the dragged panel's position is ever saved.
    /// </summary>
    public static void CloseInteraction()
    {
        if (!dragging) return;
        SavePosition();
        dragging = false;
        teamScroll = Vector2.zero;
        rect = Rect.zero;
    }

    /// <summary>
    /// Writing panelEnabled persists visibility, and zeroing both timers makes the next Tick build
    /// the roster immediately instead of after up to half a second.
    /// </summary>
    private static void OpenInteraction()
    {
        dragging = true;
        visible = true;
        panelEnabled.Value = true;
        // Rebuild the expanded panel from the saved position at the current resolution and zoom.
        rect = Rect.zero;
        teamScroll = Vector2.zero;
        nextRefresh = nextDisplayRefresh = 0;
    }
    /// <summary>
    /// Lets other overlays avoid the area this panel currently covers; empty whenever nothing is
    /// drawn.
    /// </summary>
    internal static Rect OccupiedArea => initialized && Gameplay && visible ? rect : Rect.zero;

    /// <summary>
    /// Runs once; the scene, room and host snapshots are taken here so the first Tick does not
    /// mistake the starting state for a change.
    /// </summary>
    public static void Initialize(ConfigFile config, ManualLogSource log)
    {
        if (initialized) return;
        showSelf = config.Bind("Painel da equipe", "IncluirMeuPersonagem", true, "Inclui seu personagem na lista e na contagem do indicador.");
        left = config.Bind("Painel da equipe", "LadoEsquerdo", false, "Posiciona o painel à esquerda quando a posição é redefinida.");
        scale = config.Bind("Painel da equipe", "Escala", 1f, new ConfigDescription("Escala do painel compacto; a altura continua limitada.", new AcceptableValueRange<float>(.75f, 1.5f)));
        opacity = config.Bind("Painel da equipe", "Opacidade", .85f, new ConfigDescription("Opacidade do fundo do painel.", new AcceptableValueRange<float>(.1f, 1)));
        fontSize = config.Bind("Painel da equipe", "TamanhoDoTexto", 16, new ConfigDescription("Texto da lista expandida, limitado para preservar a leitura e a rolagem.", new AcceptableValueRange<int>(10, 28)));
        toggleKey = config.Bind("Painel da equipe", "AlternarPainel", Key.F9, "Mostra ou oculta a equipe. Ignorado durante o chat.");
        dragKey = config.Bind("Painel da equipe", "MoverPainel", Key.F2, "Abre ou recolhe a lista com cursor livre. Use a roda ou a barra para rolar; arraste o cabeçalho para mover. None usa F2 como alternativa.");
        panelEnabled = config.Bind("Painel da equipe", "MostrarPainel", true, "Mostra o indicador compacto da equipe. A lista começa recolhida em cada fase.");
        rowsEnabled = config.Bind("Painel da equipe", "MostrarLinhasPersonalizadas", false, "Exibe somente linhas extras registradas explicitamente; dados da sala não são repetidos aqui.");
        positionX = config.Bind("Painel da equipe", "PosicaoHorizontal", .98f, "Posição horizontal proporcional à tela, limitada às laterais.");
        positionY = config.Bind("Painel da equipe", "PosicaoVertical", .300f, "Posição vertical proporcional à tela, fora do HUD nativo.");
        visible = panelEnabled.Value;
        dragging = false;
        rect = Rect.zero;
        teamScroll = Vector2.zero;
        scene = (int)SceneManager.GetActiveScene().handle;
        room = PhotonNetwork.CurrentRoom;
        wasHost = RuntimeSupport.IsHost;
        wasGameplay = false;
        initialized = true;
    }

    /// <summary>
    /// Ids are case-sensitive keys, but "sala" in any casing is refused; registering an existing id
    /// replaces its provider and keeps its visibility and offset.
    /// </summary>
    public static void RegisterLine(string id, Func<string> provider)
    {
        if (string.IsNullOrEmpty(id) || provider == null || string.Equals(id, "sala", StringComparison.OrdinalIgnoreCase)) return;
        Providers[id] = provider;
        providerSnapshotDirty = true;
    }

    /// <summary>
    /// The snapshot is marked dirty only when a provider was actually removed, while the row text,
    /// hidden flag and offset are dropped either way.
    /// </summary>
    public static void UnregisterLine(string id)
    {
        if (Providers.Remove(id)) providerSnapshotDirty = true;
        Rows.Remove(id);
        HiddenRows.Remove(id);
        RowOffsets.Remove(id);
    }

    public static void SetLineVisible(string id, bool show)
    {
        if (show) HiddenRows.Remove(id); else HiddenRows.Add(id);
    }

    /// <summary>
    /// Offsets are in pixels and may push a row anywhere, but DrawCustomRows clamps the result with
    /// FitPanel.
    /// </summary>
    public static void SetLineOffset(string id, float x, float y) =>
        RowOffsets[id] = new Vector2(x, y);

    /// <summary>
    /// Every condition must hold at once; the Unity object checks also fail for destroyed
    /// instances, so the HUD stays hidden during loading, menus and level generation.
    /// </summary>
    private static bool Gameplay =>
        GameManager.instance && RunManager.instance && !SemiFunc.MenuLevel() && !RuntimeSupport.AppearanceMenuOpen && GameDirector.instance &&
        GameDirector.instance.currentState == GameDirector.gameState.Main && LevelGenerator.Instance && LevelGenerator.Instance.Generated &&
        HostTools.IsConnectedPlayer(PlayerAvatar.instance);

    /// <summary>
    /// Per-frame driver: resets on context changes, handles the keys, then refreshes counts and
    /// rows every 0.5 s and expanded roster details every 0.2 s.
    /// </summary>
    public static void Tick()
    {
        if (!initialized) return;
        int currentScene = (int)SceneManager.GetActiveScene().handle;
        bool currentHost = RuntimeSupport.IsHost;
        // Any change of scene, room or host role collapses the list, restores the configured
        // visibility and drops cached players so stale avatars are never drawn.
        if (scene != currentScene || room != PhotonNetwork.CurrentRoom || wasHost != currentHost)
        {
            scene = currentScene;
            visible = panelEnabled.Value;
            dragging = false;
            room = PhotonNetwork.CurrentRoom;
            wasHost = currentHost;
            ClearDisplay();
            rect = Rect.zero;
            teamScroll = Vector2.zero;
            nextRefresh = nextDisplayRefresh = 0;
        }

        // Outside gameplay the list closes, and cached players are cleared once, on the frame
        // gameplay ends, not every frame.
        if (!Gameplay)
        {
            CloseInteraction();
            if (wasGameplay) ClearDisplay();
            wasGameplay = false;
            nextRefresh = nextDisplayRefresh = 0;
            return;
        }
        wasGameplay = true;

        // Input counts as blocked when the window lacks focus, chat or a text field is active,
        // another plugin reports automation, or a game menu page is open; blocking also closes the
        // expanded list.
        bool blocked = !Application.isFocused || PlayerState.ChatOpen() || (InputBlocked != null && InputBlocked()) || (InputManager.instance &&
            (InputManager.instance.textInputsActivePrevFrame || InputManager.instance.externalTextInputActivePrevFrame)) || (MenuManager.instance &&
            RuntimeSupport.Get<MenuPage>(MenuManager.instance, "currentMenuPage"));
        if (blocked)
            CloseInteraction();

        if (!blocked && Keyboard.current != null)
        {
            // Escape only closes; the toggle key is checked first, so if both keys are the same
            // the press only toggles visibility.
            if (dragging && Keyboard.current.escapeKey.wasPressedThisFrame) CloseInteraction();
            if (toggleKey.Value != Key.None && Keyboard.current[toggleKey.Value].wasPressedThisFrame)
            {
                visible = !visible;
                panelEnabled.Value = visible;
                if (!visible) CloseInteraction();
            }
            else if (InteractionKey != Key.None && Keyboard.current[InteractionKey].wasPressedThisFrame)
            {
                if (dragging) CloseInteraction();
                else OpenInteraction();
            }
        }

        // Skips all refresh work when neither the chip, the list nor custom rows will be drawn.
        if (!visible && !dragging && !rowsEnabled.Value) return;
        if (Time.unscaledTime >= nextRefresh)
        {
            nextRefresh = Time.unscaledTime + .5f;
            // The expanded list needs full per-player records, while the chip only needs a number,
            // which is cheaper to compute.
            if (dragging) RefreshRoster();
            else if (visible) RefreshCollapsedCount();
            if (rowsEnabled.Value && providerSnapshotDirty)
            {
                providerSnapshot = Providers.ToArray();
                providerSnapshotDirty = false;
            }
            if (rowsEnabled.Value) foreach (var provider in providerSnapshot)
            {
                // A provider that throws yields an empty row, which DrawCustomRows skips; line
                // breaks become spaces so each row stays on one label line.
                try { Rows[provider.Key] = L.T(provider.Value() ?? "").Replace('\r', ' ').Replace('\n', ' '); }
                catch { Rows[provider.Key] = ""; }
            }
        }
        // Per-player details are polled only while the list is open.
        if (!dragging || Time.unscaledTime < nextDisplayRefresh) return;

        nextDisplayRefresh = Time.unscaledTime + .2f;
        RefreshDisplayData();
    }

    /// <summary>
    /// Updates each cached row in place and rebuilds strings only when their inputs change; rows
    /// whose player has disconnected keep their last values until RefreshRoster drops them.
    /// </summary>
    private static void RefreshDisplayData()
    {
        for (int index = 0; index < displayRows.Length; index++)
        {
            PlayerDisplay display = displayRows[index];
            PlayerAvatar player = display.Player;
            if (!HostTools.IsConnectedPlayer(player)) continue;
            PhotonView photon = display.View;
            if (!photon) display.View = photon = player.GetComponent<PhotonView>();
            // Uses the Photon nickname, else "Você" for the local avatar or "Jogador" for anyone
            // else; a blank nickname also becomes "Jogador".
            string name = photon && photon.Owner != null ? photon.Owner.NickName : player == PlayerAvatar.instance ? "Você" : "Jogador";
            if (string.IsNullOrWhiteSpace(name)) name = "Jogador";
            bool dead = PlayerState.IsDead(player), speaking = PersonalTools.IsSpeaking(player);
            // Health is floored at 0 and the maximum at 1, so the fraction below never divides by
            // zero.
            int current = Mathf.Max(0, PlayerState.CurrentHealth(player)), maximum = Mathf.Max(1, PlayerState.MaximumHealth(player));
            bool captionChanged = speaking != display.Speaking;
            if (!string.Equals(name, display.RawName, StringComparison.Ordinal))
            {
                display.RawName = name;
                display.Name.text = name.Replace('\r', ' ').Replace('\n', ' ');
                captionChanged = true;
            }
            // Inventory summaries are polled at most every 0.5 s per player, less often than
            // health.
            if (Time.unscaledTime >= display.NextInventoryRefresh)
            {
                display.NextInventoryRefresh = Time.unscaledTime + .5f;
                string inventory = InventoryTools.SlotSummary(player);
                if (!string.Equals(inventory, display.Inventory, StringComparison.Ordinal))
                {
                    display.Inventory = inventory;
                    captionChanged = true;
                }
            }
            // The tooltip joins name, inventory and a speaking marker, and is rebuilt only when
            // one of them changed.
            if (captionChanged) display.Name.tooltip = display.Name.text + " · " + display.Inventory + (speaking ? " · falando" : "");
            if (display.Dead != dead || display.CurrentHealth != current || display.MaximumHealth != maximum)
                display.Health = dead ? "CAÍDO" : current + "/" + maximum;
            display.CurrentHealth = current;
            display.MaximumHealth = maximum;
            display.Dead = dead;
            display.Speaking = speaking;
            // Low health means a quarter or less of the maximum: 20 of 100 gives LowHealth true
            // and a bar filled to 0.2, while 26 of 100 stays normal.
            display.LowHealth = current <= maximum * .25f;
            display.HealthFraction = Mathf.Clamp01((float)current / maximum);
        }
    }

    /// <summary>
    /// Rebuilds the expanded roster, leaving out the local avatar when showSelf is off, and reuses
    /// existing PlayerDisplay objects so their cached strings survive.
    /// </summary>
    private static void RefreshRoster()
    {
        players = HostTools.ConnectedPlayers();
        int count = 0;
        foreach (var player in players) if (showSelf.Value || player != PlayerAvatar.instance) count++;
        var old = displayRows;
        // The arrays are reallocated only when the count changes; otherwise they are overwritten
        // in place.
        if (displayPlayers.Length != count)
        {
            displayPlayers = new PlayerAvatar[count];
            displayRows = new PlayerDisplay[count];
        }
        int index = 0;
        foreach (var player in players)
        {
            if (!showSelf.Value && player == PlayerAvatar.instance) continue;
            // The fast path reuses the record at the same index; a search of the old array happens
            // only after reallocation, when old is a separate array; any other player gets a fresh
            // record.
            PlayerDisplay display = index < old.Length && old[index].Player == player ? old[index] : null;
            if (display == null && old != displayRows) foreach (var existing in old) if (existing.Player == player) { display = existing; break; }
            display ??= new PlayerDisplay { Player = player, Name = new GUIContent(), View = player.GetComponent<PhotonView>() };
            displayPlayers[index] = player;
            displayRows[index++] = display;
        }
        RefreshCaptions(displayRows.Length);
    }

    /// <summary>
    /// Counts connected characters for the chip without building display records.
    /// </summary>
    private static void RefreshCollapsedCount()
    {
        countedActors.Clear();
        int count = 0;
        GameDirector director = GameDirector.instance;
        if (director != null && director.PlayerList != null)
        {
            var players = director.PlayerList;
            bool multiplayer = SemiFunc.IsMultiplayer();
            for (int index = players.Count - 1; index >= 0; index--)
            {
                PlayerAvatar player = players[index];
                if (!HostTools.IsConnectedPlayer(player)) continue;
                // In multiplayer, avatars are keyed by their Photon owner actor number, so two
                // avatars of one owner count once; offline the Unity instance id is used.
                int actor = multiplayer ? player.GetComponent<PhotonView>().OwnerActorNr : player.GetInstanceID();
                // The actor is recorded before the self check, so an excluded local avatar still
                // occupies its key in the set.
                if (!countedActors.Add(actor) || (!showSelf.Value && player == PlayerAvatar.instance)) continue;
                count++;
            }
        }
        RefreshCaptions(count);
    }

    /// <summary>
    /// Skips the rebuild unless the count, the self filter, the key or the localization revision
    /// changed, so a 0.5 s refresh with the same data allocates no strings.
    /// </summary>
    private static void RefreshCaptions(int count)
    {
        Key key = InteractionKey;
        bool self = showSelf.Value;
        if (captionCount == count && captionSelf == self && captionKey == key && captionLanguage == Localization.Revision) return;
        captionCount = count;
        captionSelf = self;
        captionKey = key;
        captionLanguage = Localization.Revision;
        teamCaption = L.T("Equipe · ") + count;
        teamTitle.text = teamCaption;
        teamTitle.tooltip = count + L.T(" personagens na lista · ") + L.T(self ? "inclui você" : "não inclui você");
        openCaption = key + L.T(" abrir");
        closeCaption = key + " / Esc";
        minimizeCaption.text = L.T("Recolher");
        minimizeCaption.tooltip = L.T("Recolher a equipe · ") + key + " / Esc";
    }

    /// <summary>
    /// Resets the cached roster and chip caption to zero, and sets captionCount to -1 so the next
    /// refresh rewrites every caption.
    /// </summary>
    private static void ClearDisplay()
    {
        players = [];
        displayPlayers = [];
        displayRows = [];
        teamCaption = L.T("Equipe · ") + 0;
        teamTitle.text = teamCaption;
        captionCount = -1;
        countedActors.Clear();
    }

    /// <summary>
    /// Stores the position as a fraction of the free space: on a 1920 wide screen a 308 wide panel
    /// at x 1600 saves 1600 / 1612 ≈ 0.993. The rect is fitted first so the stored value is always
    /// reachable.
    /// </summary>
    private static void SavePosition()
    {
        if (rect.width <= 0 || rect.height <= 0) return;
        rect = FitPanel(rect, Screen.width, Screen.height);
        positionX.Value = Mathf.Clamp01(rect.x / Mathf.Max(1, Screen.width - rect.width));
        positionY.Value = Mathf.Clamp01(rect.y / Mathf.Max(1, Screen.height - rect.height));
    }

    /// <summary>
    /// Clamps a panel so it keeps 12 px margins, lies inside a vertical band given as fractions of
    /// screen height, and sits at one side, leaving the middle strip of the screen clear.
    /// </summary>
    internal static Rect FitPanel(Rect value, float screenWidth, float screenHeight)
    {
        value.width = Mathf.Min(value.width, Mathf.Max(40, screenWidth - 24));
        value.height = Mathf.Min(value.height, Mathf.Max(30, screenHeight - 24));
        float minimumY = Mathf.Max(12, screenHeight * .21296297f), maximumY = Mathf.Min(screenHeight - 12, screenHeight * .8518519f);
        // When the panel is taller than the band, the band's top moves up so the whole panel still
        // fits.
        if (maximumY - minimumY < value.height) minimumY = Mathf.Max(12, maximumY - value.height);
        value.y = Mathf.Clamp(value.y, minimumY, Mathf.Max(minimumY, maximumY - value.height));
        float leftMaximumX = Mathf.Max(12, screenWidth - value.width - 12), leftMinimumX = Mathf.Max(12, screenWidth * .32f - value.width);
        float rightMinimumX = Mathf.Min(leftMaximumX, screenWidth * .68f);
        // The panel's centre picks the side. On a 1920 wide screen with width 308, the left zone
        // is x 12 to 306.4 and the right zone x 1305.6 to 1600, so a panel at x 800 (centre 954)
        // snaps to 306.4.
        value.x = value.x + value.width / 2 < screenWidth / 2
            ? Mathf.Clamp(value.x, 12, Mathf.Min(leftMinimumX, leftMaximumX))
            : Mathf.Clamp(value.x, Mathf.Max(12, rightMinimumX), leftMaximumX);
        return value;
    }

    /// <summary>
    /// Built lazily from the current skin, which DrawHUD has already set to HudTheme.Skin;
    /// nameStyle serves as the sentinel because all styles are created together and cleared
    /// together in Shutdown.
    /// </summary>
    private static void EnsureStyles()
    {
        if (nameStyle != null) return;
        nameStyle = new GUIStyle(GUI.skin.label)
        {
            wordWrap = false,
            richText = false,
            clipping = TextClipping.Clip,
            alignment = TextAnchor.MiddleLeft,
            padding = new RectOffset(0, 0, 0, 0)
        };
        numberStyle = new GUIStyle(nameStyle) { alignment = TextAnchor.MiddleRight };
        headerStyle = new GUIStyle(nameStyle) { fontStyle = FontStyle.Bold };
        hintStyle = new GUIStyle(numberStyle);
        minimizeStyle = new GUIStyle(GUI.skin.button)
        {
            font = HudTheme.BodyFont,
            fontSize = 12,
            padding = new RectOffset(5, 5, 2, 2)
        };
        nameStyle.font = numberStyle.font = hintStyle.font = HudTheme.BodyFont;
        headerStyle.font = HudTheme.TitleFont;
    }

    /// <summary>
    /// The collapsed chip has no controls, so only Repaint events are handled then; the expanded
    /// window also needs layout and input events for dragging, scrolling and its button.
    /// </summary>
    public static void DrawHUD()
    {
        if (!initialized || !Gameplay || (!visible && !rowsEnabled.Value) ||
            (!dragging && (Event.current == null || Event.current.type != EventType.Repaint))) return;
        // The skin and background colour are restored in finally, so other OnGUI code is
        // unaffected even when drawing throws.
        GUISkin oldSkin = GUI.skin;
        Color oldBackground = GUI.backgroundColor;
        try
        {
            GUI.skin = HudTheme.Skin;
            GUI.backgroundColor = Color.white;
            DrawStyledHUD();
        }
        finally
        {
            GUI.skin = oldSkin;
            GUI.backgroundColor = oldBackground;
        }
    }

    private static void DrawStyledHUD()
    {
        EnsureStyles();
        // Caps the name font size by row height: at scale 1 the limit is min(18, floor(26 / 1.25))
        // = 18, so size 16 stays 16, while scale 0.75 gives 16 × 0.75 = 12, inside the limit of
        // 16.
        float maximum = 36 * Mathf.Clamp(scale.Value, .85f, 1.15f) - 10;
        int ceiling = Mathf.Min(18, Mathf.FloorToInt(maximum / 1.25f));
        int resolvedFont = Mathf.RoundToInt(Mathf.Clamp(fontSize.Value * scale.Value, 12, ceiling));
        nameStyle.fontSize = resolvedFont;
        numberStyle.fontSize = Mathf.Min(resolvedFont, 13);
        headerStyle.fontSize = 13;
        hintStyle.fontSize = 11;
        nameStyle.normal.textColor = TextColor;
        numberStyle.normal.textColor = Muted;
        headerStyle.normal.textColor = Orange;
        hintStyle.normal.textColor = Muted;

        if (visible)
        {
            float responsive = Mathf.Clamp(scale.Value, .85f, 1.15f);
            if (!dragging)
            {
                // Collapsed indicator uses the saved corner, while keeping the panel on screen after a resolution
                // or display change enlarges the responsive indicator.
                float collapsedWidth = Mathf.Clamp(232 * responsive, 224, 256);
                float collapsedHeight = 40 * responsive;
                // The chip is placed from the saved fractions on every draw, so a change of
                // resolution moves it proportionally and FitPanel keeps it on screen.
                rect = FitPanel(new Rect(
                    positionX.Value * Mathf.Max(0, Screen.width - collapsedWidth),
                    positionY.Value * Mathf.Max(0, Screen.height - collapsedHeight),
                    collapsedWidth, collapsedHeight), Screen.width, Screen.height);
                DrawCollapsedChip();
                DrawCustomRows();
                return;
            }
            // Dragging/scrolling opens the same panel with enough vertical space for the complete roster.
            int columns = dragging && displayPlayers.Length > 6 ? 2 : 1;
            // At scale 1 one column is 308 px and two are 308 × 2 + 18 = 634 px, never wider than
            // the screen minus 24.
            float expandedWidth = Mathf.Min(Screen.width - 24, Mathf.Clamp(308 * scale.Value, 278, 360) * columns + (columns - 1) * 18);
            headerHeight = 38 * responsive;
            rowHeight = 36 * responsive;
            footerHeight = 24 * responsive;
            int rowsPerColumn = Mathf.CeilToInt((float)displayPlayers.Length / columns);
            // At most six rows are sized into the panel and the rest scroll: at scale 1 with four
            // players the height is 38 + 4 × 36 + 24 + 8 = 214.
            int visibleRows = Mathf.Min(6, Mathf.Max(1, rowsPerColumn));
            float panelHeight = headerHeight + visibleRows * rowHeight + footerHeight + 8;
            // The saved fractions are used only when the panel has just opened; afterwards the
            // dragged rect is kept and only resized.
            if (rect.width == 0) rect = new Rect(
                positionX.Value * Mathf.Max(0, Screen.width - expandedWidth),
                positionY.Value * Mathf.Max(0, Screen.height - panelHeight), expandedWidth, panelHeight);
            rect.width = expandedWidth;
            rect.height = panelHeight;
            rect = FitPanel(rect, Screen.width, Screen.height);
            // GUI.Window returns the rect after any drag, and fitting it again keeps the result
            // inside the allowed side zones.
            rect = GUI.Window(0x11dfb4d, rect, DrawTeamWindow, "", GUIStyle.none);
            rect = FitPanel(rect, Screen.width, Screen.height);
        }
        DrawCustomRows();
    }

    private static void DrawCollapsedChip()
    {
        // Chip painting happens only during Repaint because it is pure drawing.
        if (Event.current == null || Event.current.type != EventType.Repaint) return;
        Color background = Charcoal;
        background.a = opacity.Value;
        HudTheme.Box(rect, background);
        float iconSide = Mathf.Min(28, rect.height - 8);
        HudTheme.Mascot(new Rect(rect.x + 6, rect.y + (rect.height - iconSide) / 2, iconSide, iconSide), 7);
        GUI.Label(new Rect(rect.x + 39, rect.y + 1, rect.width - 125, rect.height - 2), teamCaption, headerStyle);
        GUI.Label(new Rect(rect.xMax - 83, rect.y + 1, 75, rect.height - 2), openCaption, hintStyle);
    }

    /// <summary>
    /// Tints the white texture to fill a rectangle; alpha multiplies the colour's own alpha, and
    /// GUI.color is restored even when drawing fails.
    /// </summary>
    private static void Paint(Rect area, Color color, float alpha = 1)
    {
        if (Event.current == null || Event.current.type != EventType.Repaint) return;
        Color old = GUI.color;
        try
        {
            color.a *= alpha;
            GUI.color = color;
            GUI.DrawTexture(area, Texture2D.whiteTexture);
        }
        finally { GUI.color = old; }
    }


    /// <summary>
    /// Window callback; coordinates are local to the window, and it relies on the heights set just
    /// before in DrawStyledHUD.
    /// </summary>
    private static void DrawTeamWindow(int id)
    {
        Color border = Track, charcoal = Charcoal;
        border.a = opacity.Value; charcoal.a = opacity.Value;
        HudTheme.Box(new Rect(0, 0, rect.width, rect.height), border);
        HudTheme.Box(new Rect(1, 1, rect.width - 2, rect.height - 2), charcoal);

        float avatarSide = Mathf.Min(32, headerHeight - 4);
        HudTheme.Mascot(new Rect(9, 2, avatarSide, avatarSide), displayPlayers.Length == 0 ? 15 : 7);
        GUI.Label(new Rect(45, 3, rect.width - 141, headerHeight - 5), teamTitle, headerStyle);
        // After the list closes, the rest of the window is skipped for this event, and the next
        // draw shows the chip.
        if (GUI.Button(new Rect(rect.width - 94, 4, 84, headerHeight - 10), minimizeCaption, minimizeStyle))
        {
            CloseInteraction();
            return;
        }
        Paint(new Rect(12, headerHeight - 3, rect.width - 24, 1), Track, opacity.Value);

        if (displayPlayers.Length == 0)
        {
            GUI.Label(new Rect(12, headerHeight, rect.width - 24, rowHeight), L.T("Nenhum colega na lista"), nameStyle);
        }
        else
        {
            Rect viewArea = new(12, headerHeight, rect.width - 24, Mathf.Max(1, rect.height - headerHeight - footerHeight - 8));
            int columns = dragging && displayPlayers.Length > 6 ? 2 : 1;
            int rowsPerColumn = Mathf.CeilToInt((float)displayPlayers.Length / columns);
            // Scrolling starts when a column is taller than the view; with 15 players there are 8
            // rows per column, 8 × 36 = 288 px against a 216 px view at scale 1.
            bool scrollable = rowsPerColumn * rowHeight > viewArea.height + .5f;
            float viewportWidth = viewArea.width - (scrollable ? 18 : 0);
            float columnWidth = (viewportWidth - (columns - 1) * 18) / columns;
            float contentHeight = scrollable ? rowsPerColumn * rowHeight : viewArea.height;
            float maximumY = Mathf.Max(0, contentHeight - viewArea.height);
            teamScroll.x = 0;
            teamScroll.y = Mathf.Clamp(teamScroll.y, 0, maximumY);
            if (scrollable && Event.current.type == EventType.ScrollWheel && viewArea.Contains(Event.current.mousePosition))
            {
                // Wheel input is handled here as rows per notch and then consumed, so the scroll
                // view does not scroll a second time.
                teamScroll.y = Mathf.Clamp(teamScroll.y + Event.current.delta.y * rowHeight, 0, maximumY);
                Event.current.Use();
            }
            teamScroll = GUI.BeginScrollView(viewArea, teamScroll, new Rect(0, 0, viewportWidth, contentHeight), false, scrollable, GUIStyle.none, GUI.skin.verticalScrollbar);
            try
            {
                for (int index = 0; index < displayRows.Length; index++)
                {
                    PlayerDisplay display = displayRows[index];
                    if (display == null || !display.Player) continue;
                    // Column-major flow: the first column is filled before the second one starts at the top.
                    float y = (index % rowsPerColumn) * rowHeight;
                    float x = (index / rowsPerColumn) * (columnWidth + 18);
                    // Rows entirely outside the scrolled view are skipped.
                    if (y + rowHeight < teamScroll.y || y > teamScroll.y + viewArea.height) continue;
                    if ((index % rowsPerColumn) % 2 == 0)
                    {
                        Color rowBackground = HudTheme.Card;
                        rowBackground.a = opacity.Value * .65f;
                        HudTheme.Box(new Rect(x, y, columnWidth, rowHeight - 3), rowBackground);
                    }
                    // Text colours are changed per row on shared styles; the finally block below
                    // puts the defaults back.
                    nameStyle.normal.textColor = display.Dead ? Muted : TextColor;
                    numberStyle.normal.textColor = display.Dead || display.LowHealth ? HudTheme.Danger : Muted;
                    if (display.Speaking) Paint(new Rect(x + 4, y + 9, 4, 4), HudTheme.Success);
                    GUI.Label(new Rect(x + 12, y, Mathf.Max(20, columnWidth - 102), rowHeight - 10), display.Name, nameStyle);
                    GUI.Label(new Rect(x + columnWidth - 86, y, 82, rowHeight - 10), display.Health, numberStyle);
                    // Compact health bar at the bottom edge of the row; it remains in the same local clipping scope.
                    Rect progress = new(x + 4, y + rowHeight - 8, Mathf.Max(1, columnWidth - 8), 4);
                    Paint(progress, Track);
                    if (!display.Dead)
                    {
                        progress.width *= display.HealthFraction;
                        Paint(progress, display.LowHealth ? HudTheme.Danger : HudTheme.Success);
                    }
                }
            }
            finally
            {
                GUI.EndScrollView();
                nameStyle.normal.textColor = TextColor;
                numberStyle.normal.textColor = Muted;
            }
        }
        float footerY = rect.height - footerHeight;
        Paint(new Rect(12, footerY, rect.width - 24, 1), Track, opacity.Value);
        TextAnchor oldAnchor = hintStyle.alignment;
        try
        {
            hintStyle.alignment = TextAnchor.MiddleLeft;
            // The scroll hint appears only above twelve players, the point at which two columns of
            // six overflow.
            GUI.Label(new Rect(12, footerY + 2, rect.width - 124, footerHeight - 3), L.T(displayPlayers.Length > 12 ? "Roda ou barra · Rolar" : "Arraste o cabeçalho"), hintStyle);
            hintStyle.alignment = TextAnchor.MiddleRight;
            GUI.Label(new Rect(rect.width - 100, footerY + 2, 88, footerHeight - 3), closeCaption, hintStyle);
        }
        finally { hintStyle.alignment = oldAnchor; }
        // Called last, so the header strip becomes the drag handle while the right 100 px stay
        // clickable for the collapse button.
        if (dragging) GUI.DragWindow(new Rect(0, 0, rect.width - 100, headerHeight));
    }

    /// <summary>
    /// Stacks the visible custom rows under the panel, or from 30% of screen height when no panel
    /// rect exists, each shifted by its offset and then clamped by FitPanel; empty rows and "sala"
    /// are skipped.
    /// </summary>
    private static void DrawCustomRows()
    {
        if (!rowsEnabled.Value || Event.current == null || Event.current.type != EventType.Repaint) return;
        // Rows take the panel's width, or 268 px without a panel, and sit on the side chosen by
        // the left setting.
        float width = rect.width > 0 ? rect.width : 268;
        float y = rect.height > 0 ? rect.yMax + 8 : Screen.height * .3f;
        const float height = 24;
        foreach (var pair in Rows)
        {
            if (string.Equals(pair.Key, "sala", StringComparison.OrdinalIgnoreCase) || HiddenRows.Contains(pair.Key) || string.IsNullOrWhiteSpace(pair.Value)) continue;
            if (!RowOffsets.TryGetValue(pair.Key, out Vector2 offset)) offset = Vector2.zero;
            Rect area = FitPanel(new Rect((left.Value ? 12 : Screen.width - width - 12) + offset.x, y + offset.y, width, height), Screen.width, Screen.height);
            Paint(area, Charcoal, opacity.Value);
            GUI.Label(new Rect(area.x + 8, area.y, area.width - 16, area.height), pair.Value, nameStyle);
            y += height + 4;
        }
    }

    /// <summary>
    /// Settings page drawn with HudTheme's immediate-mode controls; each toggle writes straight
    /// back to config, and turning the indicator off also closes the expanded list.
    /// </summary>
    public static void DrawPanel()
    {
        if (!initialized) return;
        HudTheme.Section("Equipe discreta", "Só um indicador durante o jogo. " + InteractionKey + " abre ou recolhe a lista.", 9);
        visible = HudTheme.Toggle(visible, "Mostrar indicador da equipe", "Atalho para mostrar ou ocultar: " + toggleKey.Value, true); panelEnabled.Value = visible; if (!visible) CloseInteraction();
        showSelf.Value = HudTheme.Toggle(showSelf.Value, "Incluir meu personagem", "O número no indicador conta apenas os personagens exibidos na lista.", true);
        bool setting = HudTheme.Toggle(left.Value, "Posicionar à esquerda", null, true);
        // Changing the side jumps the horizontal position to the matching edge, 0.02 or 0.98,
        // rather than keeping the old fraction.
        if (setting != left.Value) { left.Value = setting; positionX.Value = left.Value ? .02f : .98f; }
        HudTheme.Hint("Feche este painel e pressione " + InteractionKey + " para abrir a lista com o cursor livre. Esc ou Recolher devolve o controle ao jogo.");

        if (HudTheme.Foldout("equipe.aparencia", "Tamanho, texto e transparência", false))
        {
            HudTheme.Hint("Tamanho · " + Mathf.RoundToInt(scale.Value * 100) + "%");
            scale.Value = GUILayout.HorizontalSlider(scale.Value, .75f, 1.5f);
            HudTheme.Hint("Opacidade · " + Mathf.RoundToInt(opacity.Value * 100) + "%");
            opacity.Value = GUILayout.HorizontalSlider(opacity.Value, .1f, 1);
            HudTheme.Hint("Texto · " + fontSize.Value);
            fontSize.Value = Mathf.RoundToInt(GUILayout.HorizontalSlider(fontSize.Value, 10, 28));
            HudTheme.Hint("Até seis linhas visíveis por coluna. Acima de seis pessoas: duas colunas. Use a roda ou a barra para ver o restante; arraste o cabeçalho para mover.");
        }

        // Custom rows are listed by dictionary key order and labelled "Linha 1", "Linha 2" and so
        // on instead of by id.
        var keys = Rows.Keys.Where(k => !string.Equals(k, "sala", StringComparison.OrdinalIgnoreCase)).ToArray();
        if (Providers.Count > 0)
            rowsEnabled.Value = HudTheme.Toggle(rowsEnabled.Value, "Linhas personalizadas extras", null, true);
        if (!rowsEnabled.Value || keys.Length == 0) return;
        // Falls back to the first row when the selected one was removed or nothing has been chosen
        // yet.
        if (!keys.Contains(selectedRow)) selectedRow = keys[0];
        int index = GUILayout.SelectionGrid(Array.IndexOf(keys, selectedRow), keys.Select((k, i) => L.T("Linha ") + (i + 1)).ToArray(), 3);
        selectedRow = keys[Mathf.Clamp(index, 0, keys.Length - 1)];
        SetLineVisible(selectedRow, HudTheme.Toggle(!HiddenRows.Contains(selectedRow), "Exibir linha", null, true));
        // A missing offset reads as zero, and the value is written back every frame, so selecting
        // a row stores an entry for it.
        RowOffsets.TryGetValue(selectedRow, out Vector2 offset);
        offset.x = GUILayout.HorizontalSlider(offset.x, -200, 200);
        offset.y = GUILayout.HorizontalSlider(offset.y, -200, 200);
        RowOffsets[selectedRow] = offset;
    }

    /// <summary>
    /// Clears all runtime state and lets Initialize run again; config entries stay bound, and
    /// nulling the styles makes EnsureStyles rebuild them on the next draw.
    /// </summary>
    public static void Shutdown()
    {
        initialized = false;
        dragging = false;
        visible = false;
        InputBlocked = null;
        Providers.Clear();
        Rows.Clear();
        HiddenRows.Clear();
        RowOffsets.Clear();
        providerSnapshot = [];
        providerSnapshotDirty = true;
        ClearDisplay();
        room = null;
        wasGameplay = false;
        nextRefresh = nextDisplayRefresh = 0;
        rect = Rect.zero;
        teamScroll = Vector2.zero;
        minimizeStyle = null;
        hintStyle = null;
        headerStyle = null;
        numberStyle = null;
        nameStyle = null;
    }
}
