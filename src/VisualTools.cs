/*
 * Adds client-side visual aids to gameplay: labels drawn on screen for valuables and equipment,
 * enemies, other players and extraction points; an optional reveal of valuables on the local map;
 * and fog, ambient light and field-of-view overrides. Initialize must run first. It binds the
 * settings and patches Map.AddValuable and MapValuable.Start with Harmony. On each call, Tick
 * rescans the scene once per second into a marker cache and refreshes label texts every 0.2 s.
 * DrawHUD projects the cached markers during Repaint and draws the nearest ones without overlap.
 * LateTick applies the render overrides and restores the captured originals when a feature is
 * turned off or gameplay ends. All state is static and shared between these entry points. Marker
 * and map state is discarded whenever the scene, the Photon room or the host flag changes.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using UnityEngine.SceneManagement;

namespace RepoGeral
{
    /// <summary>
    /// Every entry point checks initialized before it reads settings, either directly or through
    /// GameplayReady. The one exception is ShowRoomInfo, which guards against a null entry instead.
    /// </summary>
    internal static class VisualTools
    {
        private static ConfigEntry<bool> itemMarkers, enemyMarkers, playerMarkers, extractionMarkers, info, clearFog, brighter, customFov, revealMap;
        private static ConfigEntry<bool> downedPlayersOnly, lowBatteryOnly;
        private static ConfigEntry<float> distance, fov, minimumValue, lowBatteryThreshold;
        /// <summary>
        /// Indices 0 to 3 follow CategoryNames: valuables and equipment, enemies, players,
        /// extractions. WorldMarker.Category uses the same index into both arrays.
        /// </summary>
        private static readonly ConfigEntry<float>[] categoryDistance = new ConfigEntry<float>[4];
        private static readonly MarkerColorSettings[] categoryColor = new MarkerColorSettings[4];
        private static readonly string[] CategoryNames = { "Itens e valores", "Inimigos", "Jogadores", "Extrações" };
        /// <summary>
        /// The getter is looked up by name through reflection. Tick checks it for null before
        /// invoking it.
        /// </summary>
        private static readonly MethodInfo MapReadyGetter = AccessTools.PropertyGetter(typeof(Map), "GenerationReady");
        private static Harmony mapHarmony;
        /// <summary>
        /// Keyed by the ValuableObject instance id, these are the map markers this class created
        /// itself, so they can be destroyed again when reveal is turned off or the context changes.
        /// </summary>
        private static readonly Dictionary<int, MapValuable> ownMapMarkers = new Dictionary<int, MapValuable>();
        /// <summary>
        /// Keyed by the MapValuable's own instance id rather than its target's, this holds every
        /// marker seen under the current map's overlay.
        /// </summary>
        private static readonly Dictionary<int, MapValuable> mapMarkerIndex = new Dictionary<int, MapValuable>();
        private static readonly List<int> expiredMapMarkers = new List<int>();
        private static readonly HashSet<int> existingMapTargets = new HashSet<int>();
        private static readonly HashSet<int> createdMapTargets = new HashSet<int>();
        /// <summary>
        /// These are set only around this class's own AddValuable calls, so the patches can tell
        /// those calls apart from the game's.
        /// </summary>
        private static bool creatingMapMarker; private static ValuableObject creatingMapTarget;
        /// <summary>
        /// mapLifecycleAvailable is true only when both the Start prefix and the AddValuable
        /// postfix were applied. Otherwise reveal uses a full-scan path.
        /// </summary>
        private static bool mapLifecycleAvailable, mapIndexSeeded;
        private static Map indexedMap;
        private static bool initialized, fogCaptured, ambientCaptured;
        /// <summary>
        /// Starting at int.MinValue makes the first real scene handle count as a change.
        /// </summary>
        private static int scene = int.MinValue, markerScene = int.MinValue;
        private static object markerRoom;
        private static bool markerHost;
        /// <summary>
        /// The option bitmask only uses bits 0 to 4, so -1 never matches it and the first Tick is
        /// handled as a change.
        /// </summary>
        private static int markerOptions = -1;
        private static bool wasGameplayReady;
        private static readonly string[] PanelTabs = { "Na tela", "No mapa", "Imagem" };
        private static bool originalFog; private static Color originalAmbient; private static float originalAmbientIntensity;
        private static Camera fovCamera; private static int fovScene = int.MinValue; private static float originalFov;
        /// <summary>
        /// Both deadlines use unscaled time, so scanning continues when the time scale is zero.
        /// </summary>
        private static float nextScan, nextLabelRefresh;
        private static int panelTab, categoryTab;
        private static GUIStyle previewStyle; private static readonly GUIContent previewCaption = new GUIContent();
        const int MaximumLabels = 18;
        private static GUIStyle label;
        private static Locale portuguese, spanish;
        private static bool spanishSearched;
        private static ValuableObject[] valuables = Array.Empty<ValuableObject>();
        private static ItemAttributes[] items = Array.Empty<ItemAttributes>();
        private static EnemyParent[] enemies = Array.Empty<EnemyParent>();
        private static ExtractionPoint[] extractions = Array.Empty<ExtractionPoint>();
        private static PlayerAvatar[] markerPlayers = Array.Empty<PlayerAvatar>();
        private static readonly List<WorldMarker> worldMarkers = new List<WorldMarker>();
        private static readonly List<ProjectedMarker> projectedMarkers = new List<ProjectedMarker>(256);
        private static readonly List<Rect> drawnLabels = new List<Rect>(MaximumLabels);
        /// <summary>
        /// Vertical offsets are tried in this order when placing a label. A step of 26 px is
        /// slightly more than the 24-px label height.
        /// </summary>
        private static readonly float[] labelOffsets = { 0f, -26f, 26f, -52f, 52f };
        /// <summary>
        /// The cache survives between scans, so captions and measured widths are reused. Entries
        /// not retained in a scan are removed at the end of RebuildMarkerCache.
        /// </summary>
        private static readonly Dictionary<int, WorldMarker> markerCache = new Dictionary<int, WorldMarker>();
        private static readonly HashSet<int> liveMarkerIds = new HashSet<int>();
        private static readonly List<int> expiredMarkerIds = new List<int>();
        /// <summary>
        /// Cached translations are dropped whenever Localization.Revision changes.
        /// </summary>
        private static readonly Dictionary<LocalizedAsset, string> translations = new Dictionary<LocalizedAsset, string>(); private static int translationsLanguage = -1;
        private static int markerLanguage = -1;
        /// <summary>
        /// This is false until Initialize has bound the info entry.
        /// </summary>
        internal static bool ShowRoomInfo { get { return info != null && info.Value; } }

        /// <summary>
        /// The per-category distance entries are bound with the general distance as their default,
        /// so that value only matters for configs with no saved value.
        /// </summary>
        public static void Initialize(ConfigFile config, ManualLogSource logger)
        {
            itemMarkers = config.Bind("Visual", "MarcarItens", false, "Mostra itens e objetos valiosos na tela.");
            enemyMarkers = config.Bind("Visual", "MarcarInimigos", false, "Mostra a posição dos inimigos.");
            playerMarkers = config.Bind("Visual", "MarcarJogadores", false, "Mostra a posição dos jogadores.");
            extractionMarkers = config.Bind("Visual", "MarcarExtracoes", false, "Mostra os pontos de extração.");
            info = config.Bind("Visual", "InformacoesDaSala", true, "Mostra desempenho e número de jogadores.");
            distance = config.Bind("Visual", "DistanciaDosMarcadores", 150f, new ConfigDescription("Distância máxima em metros.", new AcceptableValueRange<float>(5f, 500f)));
            Color[] categoryColors = { HudTheme.Accent, HudTheme.Danger, HudTheme.White, HudTheme.Success };
            for (int index = 0; index < categoryDistance.Length; index++)
            {
                categoryDistance[index] = config.Bind("Visual - categorias", "Distancia" + index, distance.Value, new ConfigDescription("Alcance de " + CategoryNames[index] + ", em metros.", new AcceptableValueRange<float>(5f, 500f)));
                categoryColor[index] = new MarkerColorSettings(config, index, categoryColors[index], CategoryNames[index]);
            }
            clearFog = config.Bind("Visual", "RemoverNeblina", false, "Oculta a neblina no seu computador.");
            brighter = config.Bind("Visual", "ClarearAmbiente", false, "Clareia a iluminação ambiente no seu computador.");
            customFov = config.Bind("Visual", "CampoDeVisaoPersonalizado", false, "Usa seu campo de visão escolhido.");
            fov = config.Bind("Visual", "CampoDeVisao", 90f, new ConfigDescription("Ângulo de visão.", new AcceptableValueRange<float>(50f, 120f)));
            revealMap = config.Bind("Visual", "RevelarValoresNoMapa", false, "Mostra os objetos valiosos no seu mapa local, sem alterar a descoberta dos convidados.");
            downedPlayersOnly = config.Bind("Visual - filtros", "SomenteJogadoresCaidos", false, "Nos marcadores de jogadores, mostra apenas personagens caídos e a posição observada da cabeça.");
            minimumValue = config.Bind("Visual - filtros", "ValorMinimo", 0f, new ConfigDescription("Valor mínimo atual dos objetos valiosos marcados; não filtra equipamentos.", new AcceptableValueRange<float>(0f, 100000f)));
            lowBatteryOnly = config.Bind("Visual - filtros", "EquipamentosSomenteBateriaBaixa", false, "Nos equipamentos, mostra somente os que possuem bateria conhecida abaixo do limite. Não filtra objetos valiosos.");
            lowBatteryThreshold = config.Bind("Visual - filtros", "LimiteBateriaBaixa", 25f, new ConfigDescription("Carga máxima para destacar um equipamento com bateria baixa.", new AcceptableValueRange<float>(0f, 100f)));
            // All patches share this Harmony id, so Shutdown can remove them together with
            // UnpatchSelf.
            mapHarmony = new Harmony("br.fensavel.repogeral.map");
            // This prefix is applied outside the try block. If patching it fails, the exception
            // leaves Initialize and initialized stays false.
            mapHarmony.Patch(AccessTools.Method(typeof(Map), nameof(Map.AddValuable)), prefix: new HarmonyMethod(typeof(VisualTools), nameof(BeforeMapValuable)));
            try
            {
                // MapValuable.Start is looked up by name as a parameterless method declared on
                // that type. The exception routes a missing or unexpected method to the catch
                // block.
                var start = AccessTools.DeclaredMethod(typeof(MapValuable), "Start", Type.EmptyTypes);
                if (start == null || start.ReturnType != typeof(void)) throw new MissingMethodException(nameof(MapValuable), "Start");
                mapHarmony.Patch(start, prefix: new HarmonyMethod(typeof(VisualTools), nameof(MapMarkerStarted)));
                // If only this postfix fails, the Start prefix stays applied. It does nothing,
                // because MapMarkerStarted checks mapLifecycleAvailable.
                mapHarmony.Patch(AccessTools.Method(typeof(Map), nameof(Map.AddValuable)), postfix: new HarmonyMethod(typeof(VisualTools), nameof(AfterMapValuable)));
                mapLifecycleAvailable = true;
            }
            catch (Exception error)
            {
                // With this flag false, RevealMapValues finds markers by scanning every object of
                // the type each second instead of using the index.
                mapLifecycleAvailable = false;
                logger.LogWarning("Índice do mapa indisponível; consultas nativas preservadas: " + error.GetType().Name);
            }
            MapOrientation.Initialize(config);
            initialized = true;
        }

        /// <summary>
        /// Results are cached per asset. A Spanish result is cleaned and stored as-is, while a
        /// Portuguese result is also passed through L.T. A null asset, a missing locale, an empty
        /// string or any exception all fall back to L.T(fallback). Fallbacks are not cached, so
        /// they are tried again on every call.
        /// </summary>
        public static string Localize(LocalizedAsset asset, string fallback)
        {
            if (!asset) return L.T(fallback);
            if (translationsLanguage != Localization.Revision) { translationsLanguage = Localization.Revision; translations.Clear(); }
            if (translations.TryGetValue(asset, out string value)) return value;
            try
            {
                if (Localization.IsSpanish)
                {
                    // spanishSearched is set only once the locale list exists, so the search
                    // repeats until it does. After that, a missing Spanish locale stays null until
                    // Shutdown.
                    if (!spanishSearched && LocalizationSettings.AvailableLocales != null)
                    {
                        spanishSearched = true;
                        spanish = LocalizationSettings.AvailableLocales.GetLocale(new LocaleIdentifier("es")) ?? LocalizationSettings.AvailableLocales.GetLocale(new LocaleIdentifier("es-ES")) ?? LocalizationSettings.AvailableLocales.GetLocale(new LocaleIdentifier("es-419"));
                    }
                    if (spanish != null && asset.ExistsForLocale(spanish))
                    {
                        value = asset.GetLocalizedString(spanish);
                        if (!string.IsNullOrEmpty(value)) { translations[asset] = RuntimeSupport.Clean(value); return translations[asset]; }
                    }
                }
                // This query repeats on every call while no Portuguese locale has been found.
                if (!portuguese && LocalizationSettings.AvailableLocales != null) portuguese = LocalizationSettings.AvailableLocales.GetLocale(new LocaleIdentifier("pt-BR")) ?? LocalizationSettings.AvailableLocales.GetLocale(new LocaleIdentifier("pt"));
                if (portuguese != null && asset.ExistsForLocale(portuguese))
                {
                    value = asset.GetLocalizedString(portuguese);
                    if (!string.IsNullOrEmpty(value)) { translations[asset] = L.T(RuntimeSupport.Clean(value)); return translations[asset]; }
                }
            }
            catch { }
            return L.T(fallback);
        }

        /// <summary>
        /// The fallback name uses the level's 1-based position in RunManager.levels. A level
        /// missing from that list gives -1 + 1, which yields "Mapa 0".
        /// </summary>
        public static string LocalizedLevelName(Level level)
        {
            if (!level) return "Mapa indisponível";
            return Localize(level.NarrativeNameLocalized, "Mapa " + (RunManager.instance.levels.IndexOf(level) + 1));
        }

        /// <summary>
        /// All checks must pass: the local avatar is active, the controller, run manager, level
        /// generator and game director exist, the level is generated, it is not a menu level, and
        /// the game state is Main.
        /// </summary>
        private static bool GameplayReady()
        {
            PlayerAvatar local = RuntimeSupport.LocalPlayer;
            return initialized && local && local.isActiveAndEnabled && PlayerController.instance && RunManager.instance && !SemiFunc.MenuLevel() && LevelGenerator.Instance && LevelGenerator.Instance.Generated && GameDirector.instance && GameDirector.instance.currentState == GameDirector.gameState.Main;
        }

        /// <summary>
        /// MapOrientation.Tick runs before the context check, so it receives the ready flag even on
        /// frames where markers are skipped.
        /// </summary>
        public static void Tick()
        {
            bool ready = GameplayReady();
            MapOrientation.Tick(ready);
            int currentScene = SceneManager.GetActiveScene().handle;
            bool host = RuntimeSupport.IsHost;
            if (!PrepareMarkerContext(ready, currentScene, PhotonNetwork.CurrentRoom, host)) return;
            // Each category sets one bit. For example, items plus players gives 1 | 4 = 5, and
            // adding map reveal gives 21.
            int options = (itemMarkers.Value ? 1 : 0) | (enemyMarkers.Value ? 2 : 0) | (playerMarkers.Value ? 4 : 0) | (extractionMarkers.Value ? 8 : 0) | (revealMap.Value ? 16 : 0);
            if (markerOptions != options)
            {
                // ClearMarkers resets markerOptions to -1, so it must run before the assignment on
                // the next line.
                if (options == 0) ClearMarkers();
                markerOptions = options;
                // A zero deadline forces a rescan in this same call.
                nextScan = 0f;
                if (!revealMap.Value) { ClearOwnMapMarkers(); ClearMapIndex(); }
            }
            if (options == 0) return;
            // The full scan runs at most once per second.
            if (Time.unscaledTime >= nextScan)
            {
                nextScan = Time.unscaledTime + 1f;
                // A disabled category gets an empty array, so its targets are no longer retained
                // and expire from the cache.
                valuables = itemMarkers.Value ? SceneObjectIndex.Population<ValuableObject>() : Array.Empty<ValuableObject>();
                items = itemMarkers.Value ? SceneObjectIndex.Population<ItemAttributes>() : Array.Empty<ItemAttributes>();
                enemies = enemyMarkers.Value ? SceneObjectIndex.Population<EnemyParent>() : Array.Empty<EnemyParent>();
                extractions = extractionMarkers.Value ? SceneObjectIndex.Population<ExtractionPoint>() : Array.Empty<ExtractionPoint>();
                markerPlayers = playerMarkers.Value ? HostTools.ConnectedPlayers() : Array.Empty<PlayerAvatar>();
                RebuildMarkerCache();
                // RebuildMarkerCache has just refreshed the labels, so the next refresh is pushed
                // 0.2 s ahead.
                nextLabelRefresh = Time.unscaledTime + 0.2f;
                // Reveal only runs once the map reports that generation is ready, and never in the
                // shop, lobby or arena.
                if (revealMap.Value && Map.Instance && MapReadyGetter != null && (bool)MapReadyGetter.Invoke(Map.Instance, null) && !SemiFunc.RunIsShop() && !SemiFunc.RunIsLobby() && !SemiFunc.RunIsArena()) RevealMapValues();
            }
            if (Time.unscaledTime >= nextLabelRefresh)
            {
                nextLabelRefresh = Time.unscaledTime + 0.2f;
                RefreshMarkerLabels();
            }
        }

        /// <summary>
        /// The room is compared by reference. A change of scene handle, room or host flag, or a
        /// drop from ready to not ready, clears screen markers, destroys owned map markers and
        /// resets the map index. The return value tells Tick whether to continue.
        /// </summary>
        private static bool PrepareMarkerContext(bool gameplayReady, int currentScene, object currentRoom, bool host)
        {
            bool contextChanged = markerScene != currentScene || markerRoom != currentRoom || markerHost != host;
            if (contextChanged || (!gameplayReady && wasGameplayReady))
            {
                ClearMarkers();
                ClearOwnMapMarkers();
                ClearMapIndex();
            }
            if (contextChanged)
            {
                markerScene = currentScene;
                markerRoom = currentRoom;
                markerHost = host;
            }
            wasGameplayReady = gameplayReady;
            return gameplayReady;
        }

        /// <summary>
        /// __state records the overlay's child count before the original runs, so the postfix only
        /// searches children added during the call. It is -1 when there is no overlay.
        /// </summary>
        private static bool BeforeMapValuable(Map __instance, ValuableObject _valuable, out int __state)
        {
            __state = __instance && __instance.OverLayerParent ? __instance.OverLayerParent.childCount : -1;
            if (!_valuable || !__instance || __instance != Map.Instance) return true;
            // If this class already placed a marker for the valuable under the overlay, the
            // original is skipped to avoid a duplicate. When the game itself makes the request,
            // the marker is dropped from ownMapMarkers, so it now stands in for the game's marker
            // and is not destroyed when reveal is turned off.
            if (ownMapMarkers.TryGetValue(_valuable.GetInstanceID(), out MapValuable current) && current)
            {
                if (__instance && __instance.OverLayerParent && current.transform.IsChildOf(__instance.OverLayerParent))
                {
                    if (!creatingMapMarker || creatingMapTarget != _valuable) ownMapMarkers.Remove(_valuable.GetInstanceID());
                    return false;
                }
                // An owned marker that is no longer under the current overlay is destroyed, and
                // the original call creates a fresh one.
                ownMapMarkers.Remove(_valuable.GetInstanceID());
                UnityEngine.Object.Destroy(current.gameObject);
            }
            return true;
        }

        /// <summary>
        /// In this fallback path, each pass scans every MapValuable, including inactive ones, and
        /// adds a marker for each valuable not yet shown. It then scans again to find which of the
        /// new markers belong to this class, since the postfix may not be available.
        /// </summary>
        private static void RevealMapValues()
        {
            MapIndexContext(Map.Instance);
            if (mapLifecycleAvailable)
            {
                RevealIndexedMapValues();
                return;
            }
            MapValuable[] existingMarkers = UnityEngine.Object.FindObjectsByType<MapValuable>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            HashSet<int> existingTargets = existingMapTargets;
            existingTargets.Clear();
            foreach (MapValuable marker in existingMarkers)
                if (marker && marker.target && Map.Instance.OverLayerParent && marker.transform.IsChildOf(Map.Instance.OverLayerParent))
                    existingTargets.Add(marker.target.GetInstanceID());
            HashSet<int> created = createdMapTargets;
            created.Clear();
            // When item markers are on, the array from the last scan is reused instead of querying
            // the population again.
            ValuableObject[] candidates = itemMarkers.Value ? valuables : SceneObjectIndex.Population<ValuableObject>();
            foreach (ValuableObject candidate in candidates)
            {
                if (!candidate || existingTargets.Contains(candidate.GetInstanceID())) continue;
                try
                {
                    creatingMapMarker = true;
                    creatingMapTarget = candidate;
                    Map.Instance.AddValuable(candidate);
                }
                finally { creatingMapMarker = false; creatingMapTarget = null; }
                int id = candidate.GetInstanceID();
                existingTargets.Add(id);
                created.Add(id);
            }
            // The second full scan is skipped when nothing was added.
            if (created.Count == 0) return;
            MapValuable[] markers = UnityEngine.Object.FindObjectsByType<MapValuable>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            foreach (MapValuable marker in markers)
                if (marker && marker.target && Map.Instance.OverLayerParent && marker.transform.IsChildOf(Map.Instance.OverLayerParent) && created.Contains(marker.target.GetInstanceID()))
                    ownMapMarkers[marker.target.GetInstanceID()] = marker;
        }

        private static void ClearMapIndex()
        {
            mapMarkerIndex.Clear(); expiredMapMarkers.Clear(); indexedMap = null; mapIndexSeeded = false;
        }

        /// <summary>
        /// When the Map instance changes, markers owned on the old map are destroyed and the index
        /// is emptied. It is then seeded again for the new map.
        /// </summary>
        private static void MapIndexContext(Map map)
        {
            if (indexedMap == map) return;
            ClearOwnMapMarkers(); ClearMapIndex(); indexedMap = map;
        }

        /// <summary>
        /// Only markers parented under the current map's overlay are indexed. Each is keyed by its
        /// own instance id.
        /// </summary>
        private static void ObserveMapMarker(MapValuable marker)
        {
            if (!marker || !Map.Instance || !Map.Instance.OverLayerParent || !marker.transform.IsChildOf(Map.Instance.OverLayerParent)) return;
            MapIndexContext(Map.Instance);
            mapMarkerIndex[marker.GetInstanceID()] = marker;
        }

        /// <summary>
        /// This prefix on MapValuable.Start records every marker as it starts, whether the game or
        /// this class created it, but only while reveal is on.
        /// </summary>
        private static void MapMarkerStarted(MapValuable __instance)
        {
            if (mapLifecycleAvailable && revealMap != null && revealMap.Value) ObserveMapMarker(__instance);
        }

        /// <summary>
        /// The postfix searches overlay children from the last one down to the count recorded by
        /// the prefix. For example, with 10 children before the call and 11 after, only index 10 is
        /// checked. When the prefix skipped the original, no child was added and the loop body
        /// never runs.
        /// </summary>
        private static void AfterMapValuable(Map __instance, ValuableObject _valuable, int __state)
        {
            if (!mapLifecycleAvailable || revealMap == null || !revealMap.Value || !__instance || __instance != Map.Instance || !_valuable || !__instance.OverLayerParent || __state < 0) return;
            Transform overlay = __instance.OverLayerParent;
            for (int index = overlay.childCount - 1; index >= __state; index--)
            {
                MapValuable marker = overlay.GetChild(index).GetComponent<MapValuable>();
                if (!marker || marker.target != _valuable) continue;
                ObserveMapMarker(marker);
                // Ownership is recorded only when the call came from RevealIndexedMapValues or
                // RevealMapValues.
                if (creatingMapMarker && creatingMapTarget == _valuable) ownMapMarkers[_valuable.GetInstanceID()] = marker;
                return;
            }
        }

        /// <summary>
        /// The first pass for a map seeds the index with one full scan, which catches markers
        /// created before reveal was turned on. Later passes only prune the index, collect the
        /// targets already shown and add markers for the missing valuables.
        /// </summary>
        private static void RevealIndexedMapValues()
        {
            MapIndexContext(Map.Instance);
            if (!mapIndexSeeded)
            {
                MapValuable[] seed = UnityEngine.Object.FindObjectsByType<MapValuable>(FindObjectsInactive.Include, FindObjectsSortMode.None);
                foreach (MapValuable marker in seed) ObserveMapMarker(marker);
                mapIndexSeeded = true;
            }

            existingMapTargets.Clear();
            expiredMapMarkers.Clear();
            foreach (KeyValuePair<int, MapValuable> pair in mapMarkerIndex)
            {
                MapValuable marker = pair.Value;
                // indexedMap equals Map.Instance here because MapIndexContext ran first. Destroyed
                // markers, markers without a target and markers moved off the overlay are dropped.
                if (!marker || !marker.target || !indexedMap.OverLayerParent || !marker.transform.IsChildOf(indexedMap.OverLayerParent)) expiredMapMarkers.Add(pair.Key);
                else existingMapTargets.Add(marker.target.GetInstanceID());
            }
            foreach (int id in expiredMapMarkers) mapMarkerIndex.Remove(id);
            expiredMapMarkers.Clear();

            ValuableObject[] candidates = itemMarkers.Value ? valuables : SceneObjectIndex.Population<ValuableObject>();
            foreach (ValuableObject candidate in candidates)
            {
                if (!candidate || existingMapTargets.Contains(candidate.GetInstanceID())) continue;
                try
                {
                    creatingMapMarker = true;
                    creatingMapTarget = candidate;
                    Map.Instance.AddValuable(candidate);
                }
                finally { creatingMapMarker = false; creatingMapTarget = null; }
                existingMapTargets.Add(candidate.GetInstanceID());
            }
        }

        /// <summary>
        /// The dictionary is emptied immediately, even though Unity destroys the objects later.
        /// </summary>
        private static void ClearOwnMapMarkers()
        {
            foreach (MapValuable marker in ownMapMarkers.Values)
                if (marker) UnityEngine.Object.Destroy(marker.gameObject);
            ownMapMarkers.Clear();
        }

        /// <summary>
        /// The early return leaves render settings untouched when every override is off and nothing
        /// is still captured.
        /// </summary>
        public static void LateTick()
        {
            if (!initialized || (!clearFog.Value && !brighter.Value && !customFov.Value && !fogCaptured && !ambientCaptured && !fovCamera)) return;
            if (!GameplayReady()) { Restore(); return; }
            int currentScene = SceneManager.GetActiveScene().handle;
            // On a scene change, the captured originals are forgotten without being written back,
            // because they belong to the previous scene.
            if (scene != currentScene) { fogCaptured = false; ambientCaptured = false; fovCamera = null; scene = currentScene; }
            // The original fog flag is captured once, and fog is forced off on every call while
            // the option stays on.
            if (clearFog.Value) { if (!fogCaptured) { originalFog = RenderSettings.fog; fogCaptured = true; } RenderSettings.fog = false; }
            else ReleaseFog(currentScene);
            if (brighter.Value)
            {
                if (!ambientCaptured) { originalAmbient = RenderSettings.ambientLight; originalAmbientIntensity = RenderSettings.ambientIntensity; ambientCaptured = true; }
                RenderSettings.ambientLight = Color.white;
                // The intensity never drops below the original. For example, 0.8 becomes 1.3,
                // while 1.5 stays 1.5.
                RenderSettings.ambientIntensity = Mathf.Max(originalAmbientIntensity, 1.3f);
            }
            else ReleaseAmbient(currentScene);
            Camera camera = SemiFunc.MainCamera();
            if (customFov.Value && camera)
            {
                // When the main camera changes, the old camera gets its field of view back before
                // the new camera's value is captured.
                if (fovCamera != camera) { ReleaseFov(currentScene); fovCamera = camera; fovScene = currentScene; originalFov = camera.fieldOfView; }
                camera.fieldOfView = fov.Value;
            }
            else ReleaseFov(currentScene);
        }

        /// <summary>
        /// Work happens only on Repaint events. Markers are filtered by category toggle, range and
        /// on-screen position, put into a heap ordered by distance, and popped nearest first until
        /// 18 labels are drawn or none remain. Marker can reject a label that has no free slot, so
        /// more than 18 markers may be popped.
        /// </summary>
        public static void DrawHUD()
        {
            if (Event.current == null || Event.current.type != EventType.Repaint || worldMarkers.Count == 0 || !GameplayReady()) return;
            if (label == null) label = new GUIStyle(GUI.skin.label) { font = HudTheme.BodyFont, fontSize = 13, alignment = TextAnchor.MiddleLeft, richText = false, wordWrap = false, clipping = TextClipping.Clip, padding = new RectOffset(0, 0, 0, 0) };
            Camera camera = SemiFunc.MainCamera(); if (!camera) return;
            projectedMarkers.Clear();
            drawnLabels.Clear();
            Vector3 player = RuntimeSupport.LocalPlayer.transform.position;
            foreach (WorldMarker projected in worldMarkers)
            {
                // FixedPosition keeps a downed player's head marker eligible even when the avatar
                // object is inactive.
                if (!projected.Visible || !projected.Target || !(projected.FixedPosition || projected.Target.gameObject.activeInHierarchy)) continue;
                int projectedCategory = projected.Category;
                // The toggles are checked again here because they can change between scans.
                if ((projectedCategory == 2 && !playerMarkers.Value) || (projectedCategory == 1 && !enemyMarkers.Value) || (projectedCategory == 0 && !itemMarkers.Value) || (projectedCategory == 3 && !extractionMarkers.Value)) continue;
                // The position comes from the position source, such as the death head, if set.
                // Otherwise it uses the physics body's center point, falling back to the target's
                // transform. The offset is added in every case.
                Vector3 world = projected.PositionSource
                    ? projected.PositionSource.position + projected.Offset
                    : (projected.Body ? projected.Body.centerPoint : projected.Target.transform.position) + projected.Offset;
                float squaredDistance = (player - world).sqrMagnitude;
                float maximumDistance = categoryDistance[projectedCategory].Value;
                // Comparing squared values avoids a square root for rejected markers. NaN or
                // infinite distances are discarded.
                if (float.IsNaN(squaredDistance) || float.IsInfinity(squaredDistance) || squaredDistance > maximumDistance * maximumDistance)
                    continue;
                // Points behind the camera, or within 8 px of any screen edge, are skipped.
                if (!CameraMode.TryProjectWorld(camera, world, out Vector3 screen) || screen.z <= 0f || screen.x < 8f || screen.x > Screen.width - 8 || screen.y < 8f || screen.y > Screen.height - 8) continue;
                projectedMarkers.Add(new ProjectedMarker { Marker = projected, Screen = screen, Distance = Mathf.Sqrt(squaredDistance) });
            }
            // This builds the heap bottom-up, from the last parent down to the root. For 7 markers
            // it sifts roots 2, 1 and 0.
            for (int root = projectedMarkers.Count / 2 - 1; root >= 0; root--) SiftProjectedMarker(root);
            while (projectedMarkers.Count > 0 && drawnLabels.Count < MaximumLabels)
            {
                ProjectedMarker marker = projectedMarkers[0];
                int lastMarker = projectedMarkers.Count - 1;
                projectedMarkers[0] = projectedMarkers[lastMarker];
                projectedMarkers.RemoveAt(lastMarker);
                if (projectedMarkers.Count > 1) SiftProjectedMarker(0);
                Marker(marker);
            }
        }

        /// <summary>
        /// This is a min-heap sift-down with children at 2r+1 and 2r+2. The displaced element is
        /// held aside and written once at its final slot.
        /// </summary>
        private static void SiftProjectedMarker(int root)
        {
            int count = projectedMarkers.Count;
            ProjectedMarker displaced = projectedMarkers[root];
            while (root * 2 + 1 < count)
            {
                int child = root * 2 + 1;
                if (child + 1 < count && NearerMarker.Instance.Compare(projectedMarkers[child + 1], projectedMarkers[child]) < 0) child++;
                if (NearerMarker.Instance.Compare(displaced, projectedMarkers[child]) <= 0) break;
                projectedMarkers[root] = projectedMarkers[child];
                root = child;
            }
            projectedMarkers[root] = displaced;
        }

        /// <summary>
        /// A language change discards the cache so every caption is rebuilt. Each target found by
        /// the scan is retained, its display data is updated, and cache entries for targets no
        /// longer present are removed.
        /// </summary>
        private static void RebuildMarkerCache()
        {
            if (markerLanguage != Localization.Revision)
            {
                markerLanguage = Localization.Revision;
                markerCache.Clear();
            }
            worldMarkers.Clear();
            liveMarkerIds.Clear();
            foreach (ValuableObject c in valuables)
            {
                if (!c) continue;
                WorldMarker cached = RetainMarker(c, 0);
                cached.Valuable = c;
                if (!cached.Body) cached.Body = c.GetComponent<PhysGrabObject>();
                if (cached.BaseText == null)
                {
                    string raw = L.T(Spawner.TranslatedName(c.gameObject.name, "", 0).Trim());
                    // A name that comes back as "000" is stored as empty, so the label shows only
                    // the value.
                    cached.BaseText = raw == "000" ? "" : raw;
                }
            }
            foreach (ItemAttributes item in items)
            {
                // Items that are also valuables are skipped, since the valuable loop already marks
                // them.
                if (!item || item.GetComponent<ValuableObject>()) continue;
                WorldMarker cached = RetainMarker(item, 0);
                cached.Equipment = true;
                if (!cached.Body) cached.Body = item.GetComponent<PhysGrabObject>();
                // Each item's name and battery are re-read at most every 2 s. A name change resets
                // LastValue so the label text is rebuilt.
                if (Time.unscaledTime >= cached.NextMetadataRefresh)
                {
                    cached.NextMetadataRefresh = Time.unscaledTime + 2f;
                    Item itemData = RuntimeSupport.Get<Item>(item, "item");
                    string itemName = itemData ? Localize(itemData.itemNameLocalized, "Item") : "Item";
                    if (!string.Equals(cached.BaseText, itemName, StringComparison.Ordinal)) { cached.BaseText = itemName; cached.LastValue = int.MinValue; }
                    if (!cached.Battery) cached.Battery = item.GetComponentInChildren<ItemBattery>(true);
                }
            }
            foreach (EnemyParent enemy in enemies)
            {
                if (!enemy) continue;
                // The marker targets the Enemy component when there is one, otherwise the parent.
                AddMarker(enemy.Enemy ? (Component)enemy.Enemy : enemy, Localize(enemy.enemyNameLocalized, "Inimigo"), 1);
            }
            foreach (ExtractionPoint extraction in extractions)
            {
                if (!extraction) continue;
                AddMarker(extraction, L.T("Ponto de extração"), 3);
            }
            foreach (PlayerAvatar player in markerPlayers)
            {
                // The local player never gets a marker.
                if (!player || player == RuntimeSupport.LocalPlayer) continue;
                WorldMarker cached = RetainMarker(player, 2);
                cached.Player = player;
                cached.Offset = Vector3.up;
                string playerName = RuntimeSupport.PlayerName(player);
                if (!string.Equals(cached.BaseText, playerName, StringComparison.Ordinal)) { cached.BaseText = playerName; cached.LastValue = int.MinValue; }
            }
            // Ids collected in this scan survive. All other entries are removed after the loop,
            // because the dictionary cannot change while it is being enumerated.
            expiredMarkerIds.Clear();
            foreach (KeyValuePair<int, WorldMarker> cached in markerCache)
                if (!liveMarkerIds.Contains(cached.Key)) expiredMarkerIds.Add(cached.Key);
            foreach (int id in expiredMarkerIds) markerCache.Remove(id);
            // Labels are refreshed immediately so new markers have text before their first draw.
            RefreshMarkerLabels();
        }

        /// <summary>
        /// A cached entry is reused only if it points to the same object. The cast to object
        /// compares references without Unity's overloaded equality. A reused entry keeps the
        /// category it was created with. A target listed twice in one scan is added to worldMarkers
        /// twice.
        /// </summary>
        private static WorldMarker RetainMarker(Component target, int category)
        {
            int key = target.GetInstanceID();
            if (!markerCache.TryGetValue(key, out WorldMarker marker) || (object)marker.Target != target)
            {
                marker = new WorldMarker { Target = target, Category = category };
                markerCache[key] = marker;
            }
            liveMarkerIds.Add(key);
            worldMarkers.Add(marker);
            return marker;
        }

        /// <summary>
        /// Line breaks become spaces because the label style does not wrap. A text change resets
        /// LastDistance so Marker rebuilds the caption.
        /// </summary>
        private static void AddMarker(Component target, string text, int category, Vector3 offset = default(Vector3))
        {
            WorldMarker cached = RetainMarker(target, category);
            cached.Offset = offset;
            string safeText = (text ?? "").Replace('\r', ' ').Replace('\n', ' ');
            if (!string.Equals(cached.Text, safeText, StringComparison.Ordinal)) { cached.Text = safeText; cached.LastDistance = int.MinValue; }
        }

        /// <summary>
        /// Each marker's visibility and position overrides are reset, then set again according to
        /// its kind. Enemy and extraction markers stay visible with fixed text. Text is rebuilt
        /// only when the rounded value, battery or downed state differs from LastValue, whose
        /// int.MinValue start forces the first build.
        /// </summary>
        private static void RefreshMarkerLabels()
        {
            foreach (WorldMarker cached in worldMarkers)
            {
                string text = cached.Text;
                cached.Visible = true;
                cached.FixedPosition = false;
                cached.PositionSource = null;
                if (cached.Valuable)
                {
                    float value = RuntimeSupport.Get<float>(cached.Valuable, "dollarValueCurrent");
                    // A valuable shows only when its value is set, its body is not dead, and its
                    // value is finite and at least the minimum. For example, 2499.6 rounds to 2500
                    // and gives "Name · $2500".
                    cached.Visible = RuntimeSupport.Get<bool>(cached.Valuable, "dollarValueSet") && (!cached.Body || !cached.Body.dead) && !float.IsNaN(value) && !float.IsInfinity(value) && value >= minimumValue.Value;
                    int displayValue = cached.Visible ? Mathf.RoundToInt(value) : 0;
                    if (displayValue != cached.LastValue)
                    {
                        cached.LastValue = displayValue;
                        text = (string.IsNullOrEmpty(cached.BaseText) ? "" : cached.BaseText + " · ") + "$" + displayValue;
                    }
                }
                else if (cached.Equipment)
                {
                    bool knowsBattery = cached.Battery && !float.IsNaN(cached.Battery.batteryLife) && !float.IsInfinity(cached.Battery.batteryLife);
                    // An unknown battery counts as full and uses the key -1. The low-battery
                    // filter therefore hides equipment with unknown charge. With a threshold of
                    // 25, a charge of 24.6 is shown and displayed as 25%.
                    float remainingBattery = knowsBattery ? Mathf.Clamp(cached.Battery.batteryLife, 0f, 100f) : 100f;
                    cached.Visible = !lowBatteryOnly.Value || (knowsBattery && remainingBattery <= lowBatteryThreshold.Value);
                    int displayBattery = knowsBattery ? Mathf.RoundToInt(remainingBattery) : -1;
                    if (displayBattery != cached.LastValue)
                    {
                        cached.LastValue = displayBattery;
                        text = cached.BaseText + (knowsBattery ? L.T(" · bateria ") + displayBattery + "%" : "");
                    }
                }
                else if (cached.Player)
                {
                    cached.Offset = Vector3.up;
                    bool downed = PlayerState.IsDead(cached.Player);
                    // Players are shown only while connected. With the downed-only filter on, they
                    // are also shown only while downed.
                    cached.Visible = HostTools.IsConnectedPlayer(cached.Player) && (!downedPlayersOnly.Value || downed);
                    int displayStatus = downed ? 1 : 0;
                    if (displayStatus != cached.LastValue) { cached.LastValue = displayStatus; text = (downed ? L.T("Caído · ") : "") + cached.BaseText; }
                    if (downed)
                    {
                        PlayerDeathHead head = RuntimeSupport.Get<PlayerDeathHead>(cached.Player, "playerDeathHead");
                        // A downed player is shown only while the death head is active, and the
                        // label is then anchored 0.4 units above the head.
                        cached.Visible &= head && head.gameObject.activeInHierarchy;
                        if (head)
                        {
                            cached.FixedPosition = true;
                            cached.PositionSource = head.transform;
                            cached.Offset = Vector3.up * 0.4f;
                        }
                    }
                }
                if (!string.Equals(text, cached.Text, StringComparison.Ordinal)) { cached.Text = text; cached.LastDistance = int.MinValue; }
            }
        }

        /// <summary>
        /// The caption is rebuilt only when the rounded distance or the screen width changes. Its
        /// width is measured before the name is shortened, and the label row is clamped between 76
        /// px and 260 px, or the screen width minus 16 px if that is smaller.
        /// </summary>
        private static void Marker(ProjectedMarker projected)
        {
            WorldMarker marker = projected.Marker;
            int category = marker.Category;
            Color color = categoryColor[category].Value;
            Vector3 screen = projected.Screen;
            int roundedDistance = Mathf.RoundToInt(projected.Distance);
            if (marker.LastDistance != roundedDistance || marker.CaptionScreenWidth != Screen.width)
            {
                marker.LastDistance = roundedDistance;
                marker.CaptionScreenWidth = Screen.width;
                marker.Caption.text = (marker.Text ?? L.T("Objeto valioso")) + " · " + roundedDistance + " m";
                marker.Caption.tooltip = marker.Caption.text;
                marker.TextWidth = label.CalcSize(marker.Caption).x + 24f;
                FitMarkerCaption(marker.Caption, Mathf.Min(260, Screen.width - 16) - 18);
            }
            float width = Mathf.Clamp(marker.TextWidth, 76, Mathf.Min(260, Screen.width - 16));
            // GUI y grows downward. For example, screen y 300 on a 1080-px screen becomes 780.
            Vector2 target = new Vector2(screen.x, Screen.height - screen.y);
            Rect row = default(Rect);
            bool foundLabel = false;
            foreach (float offset in labelOffsets)
            {
                row = new Rect(Mathf.Clamp(target.x - width * 0.5f, 8f, Mathf.Max(8f, Screen.width - width - 8f)), target.y - 12f + offset, width, 24f);
                // A row is rejected if it is within 10 px of the top, within 86 px of the bottom,
                // over a reserved HUD area, or within 3 px of a label already drawn.
                if (row.y < 10f || row.yMax > Screen.height - 86 || ReservedHUD(row)) continue;
                bool overlapsLabel = false;
                foreach (Rect existing in drawnLabels)
                    if (new Rect(existing.x - 3f, existing.y - 3f, existing.width + 6f, existing.height + 6f).Overlaps(row))
                    {
                        overlapsLabel = true;
                        break;
                    }
                if (!overlapsLabel)
                {
                    foundLabel = true;
                    break;
                }
            }
            // A marker with no free row is skipped and does not count toward the 18-label limit.
            if (!foundLabel) return;
            drawnLabels.Add(row);
            // A leader line and a dot mark the target when the label sits more than 16 px away
            // vertically, or when the target falls outside the label's inner horizontal band.
            if (Mathf.Abs(row.center.y - target.y) > 16f || target.x < row.x + 12f || target.x > row.xMax - 12f)
            {
                Color lineColor = color; lineColor.a = 0.55f;
                DrawMarkerLine(target, new Vector2(Mathf.Clamp(target.x, row.x + 6f, row.xMax - 6f), row.center.y), lineColor);
                HudTheme.Fill(new Rect(target.x - 2f, target.y - 2f, 4f, 4f), color);
            }
            Color background = HudTheme.Ink; background.a = 0.88f; HudTheme.Fill(row, background);
            HudTheme.Fill(new Rect(row.x + 5f, row.y + 6f, 3f, row.height - 12f), color);
            label.normal.textColor = HudTheme.White;
            GUI.Label(new Rect(row.x + 12f, row.y, row.width - 18f, row.height), marker.Caption, label);
        }

        /// <summary>
        /// The reserved areas are the top-left 330×205 px, the top-right 330×220 px, a
        /// bottom-center band covering 30% of the width and 150 px of height, and the trail caption
        /// area while hints are shown.
        /// </summary>
        private static bool ReservedHUD(Rect rect)
        {
            return rect.Overlaps(new Rect(0f, 0f, 330f, 205f))
                || rect.Overlaps(new Rect(Screen.width - 330f, 0f, 330f, 220f))
                || rect.Overlaps(new Rect(Screen.width * 0.35f, Screen.height - 150f, Screen.width * 0.3f, 150f))
                || (TrailTools.HasHints && rect.Overlaps(TrailTools.CaptionArea));
        }

        /// <summary>
        /// The text after the last " · " is kept, which is the distance. A binary search then finds
        /// the longest name prefix plus an ellipsis that fits. The midpoint rounds up, so the loop
        /// ends when low equals high. If no prefix fits, the result is just the ellipsis and the
        /// suffix.
        /// </summary>
        private static void FitMarkerCaption(GUIContent content, float maximumWidth)
        {
            if (label.CalcSize(content).x <= maximumWidth) return;
            string fullText = content.text;
            int metricsStart = fullText.LastIndexOf(" · ", StringComparison.Ordinal);
            string suffix = metricsStart >= 0 ? fullText.Substring(metricsStart) : "";
            string name = metricsStart >= 0 ? fullText.Substring(0, metricsStart) : fullText;
            int low = 0, high = name.Length;
            while (low < high)
            {
                int middle = (low + high + 1) / 2;
                content.text = name.Substring(0, middle) + "…" + suffix;
                if (label.CalcSize(content).x <= maximumWidth) low = middle; else high = middle - 1;
            }
            content.text = name.Substring(0, low).TrimEnd() + "…" + suffix;
        }

        /// <summary>
        /// The line is a 1-px filled rect rotated about its start point. Lines shorter than 1 px or
        /// longer than 80 px are not drawn. The GUI matrix is restored even if drawing throws.
        /// </summary>
        private static void DrawMarkerLine(Vector2 from, Vector2 to, Color color)
        {
            Vector2 delta = to - from; float length = delta.magnitude;
            if (length < 1f || length > 80f) return;
            Matrix4x4 matrix = GUI.matrix;
            try { GUIUtility.RotateAroundPivot(Mathf.Atan2(delta.y, delta.x) * 57.29578f, from); HudTheme.Fill(new Rect(from.x, from.y, length, 1f), color); }
            finally { GUI.matrix = matrix; }
        }

        /// <summary>
        /// Tab 1 shows the map options, tab 2 shows the image options, and any other tab shows the
        /// marker categories. Every control writes its result back to its config entry on each
        /// draw.
        /// </summary>
        public static void DrawPanel()
        {
            if (!initialized) { HudTheme.Empty("Visual indisponível", "Consulte o diagnóstico do R.O.P.E.", 7); return; }
            panelTab = HudTheme.Tabs(panelTab, PanelTabs);
            if (panelTab == 1)
            {
                MapOrientation.DrawPanel();
                HudTheme.Section("O que aparece no mapa");
                revealMap.Value = HudTheme.Toggle(revealMap.Value, "Mostrar objetos valiosos", "Revela os valores só no seu mapa. A descoberta da equipe continua igual.", true);
                return;
            }
            if (panelTab == 2)
            {
                HudTheme.Section("Enxergue melhor", "Ajustes aplicados só na sua tela.");
                clearFog.Value = HudTheme.Toggle(clearFog.Value, "Tirar neblina", null, true);
                brighter.Value = HudTheme.Toggle(brighter.Value, "Clarear ambiente", null, true);
                customFov.Value = HudTheme.Toggle(customFov.Value, "Ampliar campo de visão", null, true);
                if (customFov.Value) { HudTheme.Hint("Campo de visão · " + Mathf.RoundToInt(fov.Value) + "°"); fov.Value = GUILayout.HorizontalSlider(fov.Value, 50f, 120f); }
                info.Value = HudTheme.Toggle(info.Value, "Mostrar dados da sala", "Número de jogadores e latência junto do botão R.", true);
                return;
            }
            HudTheme.Section("O que você quer encontrar?", "Escolha uma categoria e ligue os marcadores dela.");
            categoryTab = HudTheme.Tabs(categoryTab, CategoryNames);
            ConfigEntry<bool> active = CategorySetting(categoryTab);
            active.Value = HudTheme.Toggle(active.Value, "Mostrar " + CategoryNames[categoryTab].ToLowerInvariant(), null, true);
            DrawMarkerPreview(categoryTab, active.Value);
            if (!active.Value) { HudTheme.Hint("Ligue esta categoria para ajustar alcance, filtros e cor."); return; }
            HudTheme.Hint("Mostrar até " + Mathf.RoundToInt(categoryDistance[categoryTab].Value) + " m de você");
            // The category range is rounded to whole meters.
            categoryDistance[categoryTab].Value = Mathf.Round(GUILayout.HorizontalSlider(categoryDistance[categoryTab].Value, 5f, 500f));
            if (categoryTab == 2) downedPlayersOnly.Value = HudTheme.Toggle(downedPlayersOnly.Value, "Só quem precisa de resgate", "Mostra os jogadores caídos na posição da cabeça deles.", true);
            if (categoryTab == 0 && HudTheme.Foldout("rope.visual.itemfilters", "Encontrar algo específico"))
            {
                HudTheme.Hint("Objetos valiosos a partir de $" + Mathf.RoundToInt(minimumValue.Value));
                // The minimum value snaps to steps of 100. For example, 2549 becomes 25.49, which
                // rounds to 25 and is stored as 2500.
                minimumValue.Value = Mathf.Round(GUILayout.HorizontalSlider(minimumValue.Value, 0f, 100000f) / 100f) * 100f;
                lowBatteryOnly.Value = HudTheme.Toggle(lowBatteryOnly.Value, "Equipamentos com bateria baixa", null, true);
                if (lowBatteryOnly.Value) { HudTheme.Hint("Bateria até " + Mathf.RoundToInt(lowBatteryThreshold.Value) + "%"); lowBatteryThreshold.Value = Mathf.Round(GUILayout.HorizontalSlider(lowBatteryThreshold.Value, 0f, 100f)); }
            }
            if (HudTheme.Foldout("rope.visual.markercolor", "Mudar a cor"))
            {
                Color color = categoryColor[categoryTab].Value;
                GUILayout.BeginHorizontal();
                // Each preset lambda assigns the local color captured by the closure. Whatever
                // that value holds after the sliders below is written back.
                HudTheme.Button("Laranja", () => color = HudTheme.Accent);
                HudTheme.Button("Verde", () => color = HudTheme.Success);
                HudTheme.Button("Branco", () => color = HudTheme.White);
                HudTheme.Button("Vermelho", () => color = HudTheme.Danger);
                GUILayout.EndHorizontal();
                GUILayout.BeginHorizontal(); GUILayout.Label(L.T("Vermelho"), GUILayout.Width(80)); color.r = GUILayout.HorizontalSlider(color.r, 0f, 1f); GUILayout.EndHorizontal();
                GUILayout.BeginHorizontal(); GUILayout.Label(L.T("Verde"), GUILayout.Width(80)); color.g = GUILayout.HorizontalSlider(color.g, 0f, 1f); GUILayout.EndHorizontal();
                GUILayout.BeginHorizontal(); GUILayout.Label(L.T("Azul"), GUILayout.Width(80)); color.b = GUILayout.HorizontalSlider(color.b, 0f, 1f); GUILayout.EndHorizontal();
                // Alpha is forced to 1, since only the red, green and blue components are stored.
                color.a = 1f; categoryColor[categoryTab].Value = color;
            }
            HudTheme.Hint("Até 18 etiquetas próximas, sem amontoar. Gire a câmera para ver outros alvos.");
        }

        /// <summary>
        /// Any index other than 0, 1 or 2 maps to the extraction setting.
        /// </summary>
        private static ConfigEntry<bool> CategorySetting(int index)
        {
            switch (index)
            {
                case 0: return itemMarkers;
                case 1: return enemyMarkers;
                case 2: return playerMarkers;
                default: return extractionMarkers;
            }
        }

        /// <summary>
        /// This draws a fixed sample label in the category color, or in the muted color when the
        /// category is off. The sample text matches the category and, for players, the downed-only
        /// filter.
        /// </summary>
        private static void DrawMarkerPreview(int category, bool active)
        {
            if (previewStyle == null) previewStyle = new GUIStyle(GUI.skin.label) { font = HudTheme.BodyFont, fontSize = 15, alignment = TextAnchor.MiddleLeft, richText = false, clipping = TextClipping.Clip };
            Rect row = GUILayoutUtility.GetRect(100f, 48f, GUILayout.ExpandWidth(true));
            HudTheme.Fill(row, HudTheme.Ink);
            Color pin = active ? categoryColor[category].Value : HudTheme.Muted;
            HudTheme.Fill(new Rect(row.x + 12f, row.y + 13f, 4f, 22f), pin);
            previewStyle.normal.textColor = active ? HudTheme.White : HudTheme.Muted;
            string sample;
            switch (category)
            {
                case 2: sample = downedPlayersOnly.Value ? "Caído · Jogador · 15 m" : "Jogador · 15 m"; break;
                case 1: sample = "Inimigo · 15 m"; break;
                case 3: sample = "Ponto de extração · 15 m"; break;
                default: sample = "Objeto valioso · $2.500 · 15 m"; break;
            }
            previewCaption.text = L.T(active ? "Prévia: " : "Desligado: ") + L.T(sample);
            GUI.Label(new Rect(row.x + 24f, row.y, row.width - 36f, row.height), previewCaption, previewStyle);
            GUILayout.Space(8f);
        }

        /// <summary>
        /// Each release method writes the original back only when it was captured in the current
        /// scene. The capture is cleared either way, so turning the option on again captures a
        /// fresh original.
        /// </summary>
        private static void ReleaseFog(int activeScene) { if (fogCaptured && scene == activeScene) RenderSettings.fog = originalFog; fogCaptured = false; }
        private static void ReleaseAmbient(int activeScene) { if (ambientCaptured && scene == activeScene) { RenderSettings.ambientLight = originalAmbient; RenderSettings.ambientIntensity = originalAmbientIntensity; } ambientCaptured = false; }
        private static void ReleaseFov(int activeScene) { if (fovCamera && fovScene == activeScene) fovCamera.fieldOfView = originalFov; fovCamera = null; }
        /// <summary>
        /// Besides emptying every marker collection, this resets markerOptions to -1 and both
        /// deadlines to 0, so the next ready Tick rescans immediately.
        /// </summary>
        private static void ClearMarkers()
        {
            valuables = Array.Empty<ValuableObject>(); items = Array.Empty<ItemAttributes>(); enemies = Array.Empty<EnemyParent>(); extractions = Array.Empty<ExtractionPoint>();
            markerPlayers = Array.Empty<PlayerAvatar>();
            markerCache.Clear(); liveMarkerIds.Clear(); expiredMarkerIds.Clear(); worldMarkers.Clear(); projectedMarkers.Clear(); drawnLabels.Clear(); markerOptions = -1;
            nextScan = nextLabelRefresh = 0f;
        }
        private static void Restore() { int sceneToRestore = SceneManager.GetActiveScene().handle; ReleaseFog(sceneToRestore); ReleaseAmbient(sceneToRestore); ReleaseFov(sceneToRestore); }
        /// <summary>
        /// Visual overrides are restored first, then markers and owned map markers are destroyed
        /// and all Harmony patches are removed. Flags, styles, caches and scene sentinels are then
        /// reset to their starting values.
        /// </summary>
        public static void Shutdown() { MapOrientation.Shutdown(); Restore(); ClearMarkers(); ClearOwnMapMarkers(); ClearMapIndex(); if (mapHarmony != null) mapHarmony.UnpatchSelf(); mapHarmony = null; mapLifecycleAvailable = false; translations.Clear(); spanish = null; spanishSearched = false; existingMapTargets.Clear(); createdMapTargets.Clear(); markerRoom = null; initialized = wasGameplayReady = false; label = null; previewStyle = null; scene = markerScene = int.MinValue; }

        /// <summary>
        /// Each category's color is stored as three float entries, each limited to 0 to 1. The
        /// getter always returns alpha 1.
        /// </summary>
        private sealed class MarkerColorSettings
        {
            private readonly ConfigEntry<float> red; private readonly ConfigEntry<float> green; private readonly ConfigEntry<float> blue;
            internal MarkerColorSettings(ConfigFile config, int index, Color initial, string name)
            {
                ConfigDescription description = new ConfigDescription("Componente da cor de " + name + ".", new AcceptableValueRange<float>(0f, 1f));
                red = config.Bind("Visual - categorias", "Cor" + index + "Vermelho", initial.r, description);
                green = config.Bind("Visual - categorias", "Cor" + index + "Verde", initial.g, description);
                blue = config.Bind("Visual - categorias", "Cor" + index + "Azul", initial.b, description);
            }
            internal Color Value { get { return new Color(red.Value, green.Value, blue.Value, 1f); } set { red.Value = value.r; green.Value = value.g; blue.Value = value.b; } }
        }

        /// <summary>
        /// This holds per-target state that persists between scans. Category indexes the category
        /// arrays. LastValue and LastDistance start at int.MinValue so the first refresh and draw
        /// always build the text.
        /// </summary>
        private sealed class WorldMarker
        {
            internal Component Target; internal ValuableObject Valuable; internal PlayerAvatar Player; internal ItemBattery Battery; internal PhysGrabObject Body;
            internal bool Equipment; internal bool FixedPosition; internal Transform PositionSource;
            internal Vector3 Offset; internal int Category; internal string Text; internal string BaseText; internal float TextWidth; internal int CaptionScreenWidth; internal float NextMetadataRefresh;
            internal readonly GUIContent Caption = new GUIContent();
            internal bool Visible = true; internal int LastValue = int.MinValue; internal int LastDistance = int.MinValue;
        }

        /// <summary>
        /// Markers are ordered by distance, and equal distances by the target's instance id. Ties
        /// therefore resolve the same way on every frame.
        /// </summary>
        private sealed class NearerMarker : IComparer<ProjectedMarker>
        {
            internal static readonly NearerMarker Instance = new NearerMarker();
            public int Compare(ProjectedMarker a, ProjectedMarker b)
            {
                int comparison = a.Distance.CompareTo(b.Distance);
                return comparison == 0 ? a.Marker.Target.GetInstanceID().CompareTo(b.Marker.Target.GetInstanceID()) : comparison;
            }
        }

        /// <summary>
        /// One entry is rebuilt every frame for each marker that passes the range and screen
        /// checks.
        /// </summary>
        private struct ProjectedMarker
        {
            internal WorldMarker Marker;
            internal Vector3 Screen; internal float Distance;
        }
    }
}
