// Stand-in session builder for the game: GameStandIn.GameHost boots the persistent managers, registers the game's
// content (prefabs, items, levels, cosmetics), builds the "Main"/"Reload" scenes when they load, drives level changes
// to a ready state and simulates remote guests as real clients would behave.
using System;
using System.Collections.Generic;
using System.IO;
using Photon.Pun;
using Photon.Pun.StandIn;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.StandIn;

namespace GameStandIn
{
    /// <summary>A simulated remote player and what its client has done in the current scene.</summary>
    public sealed class Guest
    {
        public string Name { get; internal set; }
        public string SteamId { get; internal set; }
        public Player Player { get; internal set; }
        /// <summary>Its avatar / voice object in the current level scene (owned by the guest).</summary>
        public PlayerAvatar Avatar { get; internal set; }
        public PlayerVoiceChat Voice { get; internal set; }
        /// <summary>Joined the current scene after it was generated (a late joiner).</summary>
        public bool LateJoiner { get; internal set; }
        /// <summary>Reported its avatar, modules, spawn, loading animation and voice in this scene.</summary>
        public bool AvatarReported, ModulesReady, SpawnReported, Loaded, VoiceAnnounced;
        /// <summary>The guest's client sends these reports on its own (off: once its avatar exists in a scene, it stalls at a step).</summary>
        public bool AutoReport = true;
        /// <summary>Its client links its voice object once loaded (off: it never does, so only its moves show it loaded).</summary>
        public bool LinksVoice = true;
        /// <summary>Its look (palette index per SemiFunc.CosmeticType, accessory ids), sent once its avatar exists.</summary>
        public int[] Colors;
        public int[] Cosmetics;
        internal bool lookSent;
        internal int sceneHandle = int.MinValue, deliveredMark, hurtsSeen;
        internal bool reloadReported, avatarRequested;

        internal void ResetScene(int handle, bool late)
        {
            sceneHandle = handle;
            LateJoiner = late;
            Avatar = null; Voice = null;
            AvatarReported = ModulesReady = SpawnReported = Loaded = VoiceAnnounced = false;
            reloadReported = avatarRequested = lookSent = false;
            deliveredMark = hurtsSeen = PhotonHost.DeliveredTo(Player).Count;
        }

        /// <summary>Whether the local client sent this guest (directly or to all) the RPC since the scene began.</summary>
        public bool Received(string method)
        {
            IReadOnlyList<SentMessage> delivered = PhotonHost.DeliveredTo(Player);
            for (int i = deliveredMark; i < delivered.Count; i++)
                if (delivered[i].IsRpc && delivered[i].Method == method) return true;
            return false;
        }

        internal bool ReceivedEvent(byte code)
        {
            IReadOnlyList<SentMessage> delivered = PhotonHost.DeliveredTo(Player);
            for (int i = deliveredMark; i < delivered.Count; i++)
                if (delivered[i].Code == code) return true;
            return false;
        }

        public override string ToString() => Name + " (actor " + Player.ActorNumber + ")";
    }

    /// <summary>
    /// Session builder for the console host and the tests. Boot once, then move between levels (each call returns when
    /// the level is generated, in the Main state, with the loading screen gone); HostRoom/AddGuest for multiplayer.
    /// </summary>
    public static class GameHost
    {
        public const string AvatarPath = "PlayerAvatar", VoicePath = "PlayerVoiceChat";
        public const string TruckRoom = "Level/Start Room Truck", ShopRoom = "Level/Start Room Shop", LobbyMenuRoom = "Level/Start Room Lobby Menu",
            MainMenuRoom = "Level/Start Room Main Menu", ArenaRoom = "Level/Start Room Arena", HallModule = "Level/Module Hallway",
            HallMegaModule = "Level/Module Great Hall", ExtractionPointPath = "Level/Extraction Point";
        public const string GunPath = "Items/Item Gun Handgun", SwordPath = "Items/Item Melee Sword", FlashlightPath = "Items/Item Flashlight",
            StaffPath = "Items/Item Staff Zero Gravity", CartPath = "Items/Item Cart Medium", SmallCartPath = "Items/Item Cart Small",
            EnemyPath = "Enemies/Enemy Hunter", OrbPath = "Valuables/Enemy Valuable", TokenPath = "Valuables/Cosmetic World Object";
        public static readonly string[] ValuablePaths = { "Valuables/Valuable Small Vase", "Valuables/Valuable Clock", "Valuables/Valuable Piano" };

        static readonly List<Guest> guests = new List<Guest>();
        static readonly List<EnemySetup> enemySetups = new List<EnemySetup>();
        static readonly List<ValuableDirector.CosmeticWorldObjectSetup> tokenSetups = new List<ValuableDirector.CosmeticWorldObjectSetup>();

        public static string DataRoot { get; private set; }
        /// <summary>Frames a level change may take before it counts as stuck.</summary>
        public static int MaxFrames { get; set; } = 3000;
        /// <summary>The local player's avatar (null in the main menu).</summary>
        public static PlayerAvatar Local => PlayerAvatar.instance;

        /// <summary>Fresh engine and network, persistent data under dataRoot, the persistent managers and all content.</summary>
        public static void Boot(string dataRoot)
        {
            Engine.Reset();
            PhotonHost.Reset();
            Steamworks.StandIn.SteamHost.Reset();
            Steamworks.SteamClient.Init(480u);
            ES3.ClearCache();
            guests.Clear();
            enemySetups.Clear();
            tokenSetups.Clear();
            DataRoot = Path.GetFullPath(dataRoot);
            Engine.PersistentDataPath = Path.Combine(DataRoot, "persistent");
            Directory.CreateDirectory(Engine.PersistentDataPath);
            PhotonHost.SetLocalPlayer(Steamworks.StandIn.SteamHost.LocalName, Steamworks.StandIn.SteamHost.LocalSteamId.ToString());
            SceneManager.sceneLoaded -= OnSceneLoaded;
            SceneManager.sceneLoaded += OnSceneLoaded;

            Persistent<GameManager>("Game Manager");
            Persistent<DataDirector>("Data Director");
            Persistent<StatsManager>("Stats Manager");
            Persistent<RunManager>("Run Manager");
            Persistent<PunManager>("Pun Manager", 999);
            Persistent<LocalizationManager>("Localization Manager");
            Persistent<SteamLobbyManager>("Steam Lobby Manager");
            Persistent<InputManager>("Input Manager");
            Persistent<CursorManager>("Cursor Manager");
            Persistent<ChatManager>("Chat Manager");
            Persistent<GameplayManager>("Gameplay Manager");
            Persistent<MetaManager>("Meta Manager");
            Persistent<MenuManager>("Menu Manager");
            LoadingUI loading = Persistent<LoadingUI>("Loading UI");
            loading.gameObject.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(PlayerBuilder.BuildMenuAvatar().gameObject);
            UnityEngine.Object.DontDestroyOnLoad(PlayerBuilder.BuildExpressionsUI().gameObject);
            Persistent<GuestDriver>("Guest Driver");

            RegisterPlayers();
            RegisterRooms();
            RegisterValuables();
            RegisterItems();
            RegisterEnemies();
            RegisterCosmetics();
            RegisterLevels();
        }

        // ------------------------------------------------------------------ level changes

        /// <summary>The main menu; in a room, the player leaves it first (a host's room ends), as the game's quit does.</summary>
        public static void MainMenu()
        {
            if (!PhotonNetwork.InRoom || !NetworkManager.instance) { Go(RunManager.ChangeLevelType.MainMenu, RunManager.instance.levelMainMenu); return; }
            NetworkManager.instance.LeavePhotonRoom();
            WaitLevel(RunManager.instance.levelMainMenu);
        }
        public static void LobbyMenu() => Go(RunManager.ChangeLevelType.LobbyMenu, RunManager.instance.levelLobbyMenu);
        /// <summary>The truck between levels (the run's lobby level).</summary>
        public static void Truck() => Go(RunManager.ChangeLevelType.Lobby, RunManager.instance.levelLobby);
        /// <summary>A generated run level in the Main state (the next of RunManager.levels).</summary>
        public static void Level()
        {
            Go(RunManager.ChangeLevelType.RunLevel, null);
            // As if the player had looked into the first room: its valuables are on the map.
            foreach (ValuableObject valuable in UnityEngine.Object.FindObjectsByType<ValuableObject>(FindObjectsSortMode.None))
                if (valuable.transform.position.x < RunManager.instance.levelCurrent.ModuleSpacing * 1.5f) valuable.Discover();
            Frames(1);
        }
        public static void Shop() => Go(RunManager.ChangeLevelType.Shop, RunManager.instance.levelShop[0]);
        public static void Arena() => Go(RunManager.ChangeLevelType.Arena, RunManager.instance.levelArena[0]);
        /// <summary>Plays the same level again (e.g. to make a room's players join it).</summary>
        public static void Restart() => Go(RunManager.ChangeLevelType.Normal, RunManager.instance.levelCurrent);

        static void Go(RunManager.ChangeLevelType type, global::Level expected)
        {
            RunManager run = RunManager.instance ?? throw new InvalidOperationException("GameHost.Boot first.");
            if (!RunUntil(() => !run.restarting && !run.SceneHandoffActive, MaxFrames)) throw new TimeoutException("A level change is still running.");
            run.ChangeLevel(false, false, type);
            WaitLevel(expected);
        }

        /// <summary>Runs frames until the current level is ready (after a level change started elsewhere, e.g. by a tool).</summary>
        public static void WaitLevel(global::Level expected = null)
        {
            RunManager run = RunManager.instance;
            if (!RunUntil(() => LevelReady && (!expected || run.levelCurrent == expected), MaxFrames))
                throw new TimeoutException("Level " + (expected ? expected.name : "change") + " did not become ready: current "
                    + (run.levelCurrent ? run.levelCurrent.name : "none") + ", scene " + SceneManager.GetActiveScene().name
                    + ", generator " + (LevelGenerator.Instance ? LevelGenerator.Instance.State.ToString() : "none")
                    + ", director " + (GameDirector.instance ? GameDirector.instance.currentState.ToString() : "none") + ".");
        }

        /// <summary>Generated, Main state, no handoff, loading screen gone, local player (if any) loaded, guests loaded.</summary>
        public static bool LevelReady
        {
            get
            {
                RunManager run = RunManager.instance;
                if (!run || run.restarting || run.SceneHandoffActive || !LevelGenerator.Instance || !LevelGenerator.Instance.Generated) return false;
                if (!GameDirector.instance || GameDirector.instance.currentState != GameDirector.gameState.Main) return false;
                if (LoadingUI.instance && LoadingUI.instance.gameObject.activeInHierarchy) return false;
                if (NetworkManager.instance && NetworkManager.instance.SpawnsAvatars && (!PlayerAvatar.instance || !PlayerAvatar.instance.levelAnimationCompleted)) return false;
                foreach (Guest guest in guests) if (guest.AutoReport && !guest.LateJoiner && !(guest.LinksVoice ? guest.VoiceAnnounced : guest.Loaded) && InRoom(guest)) return false;
                return true;
            }
        }

        /// <summary>Runs frames until the condition holds (true) or maxFrames passed (false).</summary>
        public static bool RunUntil(Func<bool> condition, int maxFrames = 600)
        {
            for (int i = 0; i < maxFrames; i++)
            {
                if (condition()) return true;
                Engine.Frame();
            }
            return condition();
        }

        public static void Frames(int count) => Engine.Frames(count);

        // ------------------------------------------------------------------ multiplayer

        /// <summary>
        /// Hosts a Photon room as master (actor 1) named <paramref name="name"/>. From the main menu the game goes on to the
        /// lobby menu; a level already loaded is played again so that it runs networked.
        /// </summary>
        public static void HostRoom(string name, bool isPublic)
        {
            PhotonHost.SetLocalPlayer(Steamworks.StandIn.SteamHost.LocalName, Steamworks.StandIn.SteamHost.LocalSteamId.ToString());
            GameManager game = GameManager.instance;
            PhotonHost.CreateRoom(name, isPublic, game ? game.maxPlayers : 6);
            if (game) { game.SetLobbyType(isPublic ? GameManager.LobbyTypes.Public : GameManager.LobbyTypes.Private); game.SetConnectRandom(isPublic); game.localTest = false; }
            if (DataDirector.instance) DataDirector.instance.networkServerName = name;
            // The host's Steam lobby beside the Photon room (SteamLobbyManager keeps it; private unless the room is public).
            SteamLobbyManager steam = SteamLobbyManager.instance;
            Steamworks.Data.Lobby? lobby = steam ? Steamworks.SteamMatchmaking.CreateLobbyAsync(game ? game.maxPlayers : 6).Result : null;
            if (lobby.HasValue) { steam.currentLobby = lobby.Value; steam.privateLobby = !isPublic; steam.lobbyLocked = false; }
            PhotonNetwork.CurrentRoom.SetCustomProperties(new ExitGames.Client.Photon.Hashtable
                { { "server_name", name }, { "curScn", SceneManager.GetActiveScene().name } });
            RunManager run = RunManager.instance;
            // The lobby menu is ready for others once its room admits them (a closed room is left as it is).
            if (run && run.levelCurrent == run.levelMainMenu) { LobbyMenu(); RunUntil(() => PhotonNetwork.CurrentRoom.IsOpen, 300); }
            else if (run && run.levelCurrent && LevelGenerator.Instance) Restart();
        }

        /// <summary>
        /// A simulated remote player joins the room (the server refuses while the room is closed or full). Its client then
        /// instantiates its avatar and voice object (owned by it) in each level scene and reports as a real client:
        /// NetworkManager.PlayerSpawnedRPC; LevelGenerator.ModulesReadyRPC once its modules arrived (for a late joiner:
        /// once the host sent it ModuleAmountRPC, or a buffered GenerateDone); LevelGenerator.PlayerSpawnedRPC once its avatar is spawned;
        /// PlayerAvatar.LoadingLevelAnimationCompletedRPC once generation is done (late joiner: once it received
        /// GenerateDone); then PlayerAvatar.UpdateMyPlayerVoiceChat with its voice view; in the Reload scene
        /// ReloadScene.PlayerReadyRPC. It applies the hits sent to it (HurtOtherRPC). A kick (event 199) makes it leave.
        /// </summary>
        public static Guest AddGuest(string name)
        {
            if (!PhotonNetwork.InRoom) throw new InvalidOperationException("GameHost.HostRoom first.");
            int index = guests.Count + 1;
            while (guests.Exists(g => g.SteamId == SteamIdFor(index))) index++;
            string steamId = SteamIdFor(index);
            Player player = PhotonHost.AddRemotePlayer(name, steamId);
            int palette = MetaManager.instance ? Math.Max(1, MetaManager.instance.colors.Count) : 1, accessories = MetaManager.instance ? MetaManager.instance.cosmeticAssets.Count : 0;
            var guest = new Guest { Name = name, SteamId = steamId, Player = player, Colors = new int[MetaManager.ColorSlots],
                Cosmetics = accessories > 0 ? new[] { index % accessories } : new int[0] };
            for (int i = 0; i < guest.Colors.Length; i++) guest.Colors[i] = (index * 3 + i) % palette;
            guests.Add(guest);
            Scene active = SceneManager.GetActiveScene();
            guest.ResetScene(active.handle, LevelGenerator.Instance && LevelGenerator.Instance.Generated);
            guest.deliveredMark = 0;
            return guest;
        }

        static string SteamIdFor(int index) => "76561199" + index.ToString("D9");

        /// <summary>The guest leaves the room (its objects go with it).</summary>
        public static void RemoveGuest(string name)
        {
            Guest guest = guests.Find(g => g.Name == name) ?? throw new ArgumentException("No guest named " + name);
            guests.Remove(guest);
            if (InRoom(guest)) PhotonHost.RemoveRemotePlayer(guest.Player);
        }

        public static Guest FindGuest(string name) => guests.Find(g => g.Name == name);

        /// <summary>The guest's client applies its look (Colors, Cosmetics) to its avatar and syncs it, as PlayerCosmetics does.</summary>
        public static void SendLook(Guest guest)
        {
            if (!guest.Avatar || !guest.Avatar.playerCosmetics) return;
            guest.lookSent = true;
            PhotonView view = guest.Avatar.playerCosmetics.photonView;
            PhotonHost.ReceiveRpc(guest.Player, view, "SetupCosmeticsRPC", new object[] { (int[])guest.Cosmetics.Clone() });
            PhotonHost.ReceiveRpc(guest.Player, view, "SetupColorsRPC", new object[] { (int[])guest.Colors.Clone() });
        }

        /// <summary>The guest walks: its client sends one movement update of its avatar (isMoving, new position) per frame.</summary>
        public static void MoveGuest(string name, Vector3 step, int packets = 6)
        {
            Guest guest = FindGuest(name) ?? throw new ArgumentException("No guest named " + name);
            if (!guest.Avatar) throw new InvalidOperationException(name + " has no avatar in this scene.");
            Vector3 position = guest.Avatar.transform.position;
            for (int i = 0; i < packets; i++)
            {
                position += step;
                PhotonHost.ReceiveSerialize(guest.Player, guest.Avatar.photonView, position, guest.Avatar.transform.rotation, true,
                    step.normalized, 1f, false, false, 40);
                Engine.Frame();
            }
        }

        /// <summary>As a guest: the master announces the level (UpdateLevelRPC) and the level scene loads; the local
        /// client builds it as the master's messages would (nothing is sent but the client's own reports).</summary>
        public static void FollowMaster(global::Level level)
        {
            Player master = PhotonNetwork.MasterClient;
            if (master == null || master.IsLocal) throw new InvalidOperationException("Not a guest in a room.");
            PhotonHost.ReceiveRpc(master, PunManager.instance.photonView, "UpdateLevelRPC", level.name, RunManager.instance.levelsCompleted, false);
            if (LoadingUI.instance) LoadingUI.instance.StartLoading();
            SceneManager.LoadScene("Main");
            WaitLevel(level);
        }

        /// <summary>As a guest: the master sends its statistics (default: the local groups), 8 groups per message.</summary>
        public static void ReceiveStatsFromMaster(IDictionary<string, Dictionary<string, int>> groups = null)
        {
            Player master = PhotonNetwork.MasterClient;
            groups ??= new Dictionary<string, Dictionary<string, int>>(StatsManager.instance.dictionaryOfDictionaries);
            var messages = new List<ExitGames.Client.Photon.Hashtable>();
            var message = new ExitGames.Client.Photon.Hashtable();
            foreach (KeyValuePair<string, Dictionary<string, int>> group in groups)
            {
                var values = new ExitGames.Client.Photon.Hashtable();
                foreach (KeyValuePair<string, int> pair in group.Value) values[pair.Key] = pair.Value;
                message[group.Key] = values;
                if (message.Count >= 8) { messages.Add(message); message = new ExitGames.Client.Photon.Hashtable(); }
            }
            if (message.Count > 0 || messages.Count == 0) messages.Add(message);
            for (int i = 0; i < messages.Count; i++)
                PhotonHost.ReceiveRpc(master, PunManager.instance.photonView, "ReceiveSyncData", messages[i], i == messages.Count - 1);
        }

        static bool InRoom(Guest guest) => PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null
            && PhotonNetwork.CurrentRoom.GetPlayer(guest.Player.ActorNumber) == guest.Player;

        /// <summary>Advances every guest's client by one step (called each frame by the guest driver).</summary>
        internal static void StepGuests()
        {
            foreach (Guest guest in guests.ToArray())
            {
                if (!InRoom(guest)) { if (!PhotonNetwork.InRoom) guests.Remove(guest); continue; }
                try { Step(guest); }
                catch (Exception ex) { Debug.LogException(ex); }
            }
        }

        static void Step(Guest guest)
        {
            if (guest.ReceivedEvent(NetworkManager.KickEventCode)) { RemoveGuest(guest.Name); return; }
            Scene active = SceneManager.GetActiveScene();
            if (active.handle != guest.sceneHandle) guest.ResetScene(active.handle, LevelGenerator.Instance && LevelGenerator.Instance.Generated);
            if (active.name == "Reload")
            {
                if (!guest.AutoReport) return;
                ReloadScene reload = UnityEngine.Object.FindFirstObjectByType<ReloadScene>();
                if (reload && !guest.reloadReported) { guest.reloadReported = true; PhotonHost.ReceiveRpc(guest.Player, reload.photonView, "PlayerReadyRPC"); }
                return;
            }
            LevelGenerator level = LevelGenerator.Instance;
            NetworkManager network = NetworkManager.instance;
            if (!level || !network || level.gameObject.scene != active || !network.SpawnsAvatars) return;
            if (!guest.avatarRequested)
            {
                if (!network.localAvatar) return;
                guest.avatarRequested = true;
                GameObject avatar = InstantiateFor(guest.Player, AvatarPath);
                GameObject voice = InstantiateFor(guest.Player, VoicePath);
                guest.Avatar = avatar ? avatar.GetComponent<PlayerAvatar>() : null;
                guest.Voice = voice ? voice.GetComponent<PlayerVoiceChat>() : null;
                return;
            }
            PlayerAvatar own = guest.Avatar;
            if (!own || !guest.AutoReport) return;
            ApplyHurts(guest, own);
            if (!guest.lookSent) SendLook(guest);
            if (!guest.AvatarReported)
            {
                if (!GameDirector.instance || !GameDirector.instance.PlayerList.Contains(own)) return;
                guest.AvatarReported = true;
                PhotonHost.ReceiveRpc(guest.Player, network.photonView, "PlayerSpawnedRPC");
                return;
            }
            if (!guest.ModulesReady)
            {
                bool arrived = guest.LateJoiner ? guest.Received("ModuleAmountRPC") || guest.Received("GenerateDone")
                    : level.moduleAmountReceived && level.ModulesSpawned >= level.ModulesSpawnedTarget;
                if (!arrived) return;
                guest.ModulesReady = true;
                PhotonHost.ReceiveRpc(guest.Player, level.photonView, "ModulesReadyRPC");
                return;
            }
            if (!guest.SpawnReported)
            {
                if (!own.spawned) return;
                guest.SpawnReported = true;
                PhotonHost.ReceiveRpc(guest.Player, level.photonView, "PlayerSpawnedRPC");
                return;
            }
            if (!guest.Loaded)
            {
                if (!(guest.LateJoiner ? guest.Received("GenerateDone") : level.Generated)) return;
                guest.Loaded = true;
                own.levelAnimationCompleted = true;
                PhotonHost.ReceiveRpc(guest.Player, own.photonView, "LoadingLevelAnimationCompletedRPC");
                return;
            }
            if (!guest.VoiceAnnounced && guest.Voice && guest.LinksVoice)
            {
                guest.VoiceAnnounced = true;
                PhotonHost.ReceiveRpc(guest.Player, own.photonView, "UpdateMyPlayerVoiceChat", guest.Voice.photonView.ViewID);
            }
        }

        /// <summary>The guest's client owns its health: it applies each hit sent to it (HurtOtherRPC) as PlayerHealth.Hurt
        /// does and passes its new health on (UpdateHealthRPC; PlayerDeathRPC when none is left).</summary>
        static void ApplyHurts(Guest guest, PlayerAvatar own)
        {
            IReadOnlyList<SentMessage> delivered = PhotonHost.DeliveredTo(guest.Player);
            PlayerHealth health = own.playerHealth;
            for (; guest.hurtsSeen < delivered.Count; guest.hurtsSeen++)
            {
                SentMessage message = delivered[guest.hurtsSeen];
                if (!health || !message.IsRpc || message.Method != "HurtOtherRPC" || message.ViewId != health.photonView.ViewID) continue;
                int after = health.HealthAfterHurt((int)message.Args[0], (bool)message.Args[2]);
                if (after < 0) continue;
                PhotonHost.ReceiveRpc(guest.Player, health.photonView, "UpdateHealthRPC", after, health.maxHealth, true, true);
                if (after == 0) PhotonHost.ReceiveRpc(guest.Player, own.photonView, "PlayerDeathRPC", (int)message.Args[3]);
            }
        }

        /// <summary>
        /// The local copy of an object a remote player instantiated: view ids in its range (so it creates and owns them),
        /// runtime-instantiated, one instantiation id (as PUN's event 202 would give).
        /// </summary>
        static GameObject InstantiateFor(Player owner, string path)
        {
            GameObject prefab = Resources.Load<GameObject>(path);
            if (!prefab) return null;
            // The copy always appears at the origin with no rotation in this stub, unlike PUN's
            // instantiation event, which carries the position and rotation that the owning client
            // passed to Instantiate.
            GameObject go = UnityEngine.Object.Instantiate(prefab, Vector3.zero, Quaternion.identity);
            PhotonView[] views = go.GetComponentsInChildren<PhotonView>(true);
            int instantiationId = 0;
            foreach (PhotonView view in views)
            {
                int id = PhotonNetwork.AllocateViewID(owner.ActorNumber);
                if (instantiationId == 0) instantiationId = id;
                view.InstantiationId = instantiationId;
                view.isRuntimeInstantiated = true;
                view.ViewID = id;
            }
            return go;
        }

        // ------------------------------------------------------------------ scenes

        static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            if (scene.name == "Reload") BuildReload();
            else if (scene.name == "Main" && RunManager.instance && RunManager.instance.levelCurrent) BuildMain(RunManager.instance.levelCurrent);
        }

        static void BuildReload()
        {
            Networked<ReloadScene>("Reload Scene", 1);
        }

        /// <summary>The objects of the level scene; LevelGenerator builds the level itself from levelCurrent.</summary>
        static void BuildMain(global::Level level)
        {
            Networked<LevelGenerator>("Level Generator", 1);
            Networked<NetworkManager>("Network Manager", 2);
            Networked<RoundDirector>("Round Director", 3);
            new GameObject("Game Director").AddComponent<GameDirector>();
            new GameObject("Valuable Director").AddComponent<ValuableDirector>().cosmeticWorldObjectSetups.AddRange(tokenSetups);
            EnemyDirector enemies = new GameObject("Enemy Director").AddComponent<EnemyDirector>();
            enemies.enemyValuablePath = OrbPath;
            for (int i = 0; i < enemySetups.Count; i++)
                (i % 3 == 0 ? enemies.enemiesDifficulty1 : i % 3 == 1 ? enemies.enemiesDifficulty2 : enemies.enemiesDifficulty3).Add(enemySetups[i]);
            new GameObject("Item Manager").AddComponent<ItemManager>();
            if (SemiFunc.IsLevelShop(level)) new GameObject("Shop Manager").AddComponent<ShopManager>();
            RenderSettings.fog = true; // the level scene's lighting
            GameObject camera = new GameObject("Main Camera");
            camera.tag = "MainCamera";
            camera.AddComponent<Camera>();
            camera.AddComponent<AudioListener>();
            new GameObject("Map").AddComponent<Map>();
            new GameObject("Map Player").AddComponent<DirtFinderMapPlayer>();
            GameObject screen = new GameObject("Render Texture Main", typeof(RectTransform));
            screen.AddComponent<UnityEngine.UI.RawImage>();
            screen.AddComponent<RenderTextureMain>();
            if (level != RunManager.instance.levelMainMenu && level != RunManager.instance.levelSplashScreen)
            {
                PlayerBuilder.BuildController(new Vector3(0f, 0.05f, 0f));
                PlayerBuilder.BuildInventory();
            }
        }

        static T Persistent<T>(string name, int viewId = 0) where T : Component
        {
            GameObject go = new GameObject(name);
            UnityEngine.Object.DontDestroyOnLoad(go);
            if (viewId > 0) go.AddComponent<PhotonView>().ViewID = viewId;
            return go.AddComponent<T>();
        }

        static T Networked<T>(string name, int viewId) where T : Component
        {
            GameObject go = new GameObject(name);
            go.AddComponent<PhotonView>().ViewID = viewId;
            return go.AddComponent<T>();
        }

        // ------------------------------------------------------------------ content

        static GameObject Register(string path, GameObject prefab)
        {
            ResourcesHost.Register(path, prefab);
            return prefab;
        }

        static GameObject Node(string name, Transform parent, Vector3 localPosition)
        {
            GameObject go = new GameObject(name);
            if (parent) go.transform.SetParent(parent, false);
            go.transform.localPosition = localPosition;
            return go;
        }

        static void Shape(GameObject go, Vector3 size, Color color)
        {
            BoxCollider box = go.AddComponent<BoxCollider>();
            box.size = size;
            Renderer(go, size, color);
        }

        static void Renderer(GameObject go, Vector3 size, Color color)
        {
            GameObject look = Node("Mesh", go.transform, Vector3.zero);
            look.transform.localScale = size;
            look.AddComponent<MeshFilter>();
            look.AddComponent<MeshRenderer>().material = new Material(Shader.Find("Standard")) { color = color };
        }

        /// <summary>A grabbable body: PhotonView, Rigidbody, box collider, PhysGrabObject (+ impact detector).</summary>
        static GameObject Body(string name, Vector3 size, float mass, Color color, bool breakable)
        {
            GameObject go = new GameObject(name);
            go.AddComponent<PhotonView>();
            Rigidbody rb = go.AddComponent<Rigidbody>();
            rb.mass = mass;
            Shape(go, size, color);
            go.AddComponent<PhysGrabObject>();
            if (breakable) go.AddComponent<PhysGrabObjectImpactDetector>();
            return go;
        }

        static void RegisterPlayers()
        {
            Register(AvatarPath, PlayerBuilder.BuildAvatar());
            Register(VoicePath, PlayerBuilder.BuildVoiceChat().gameObject);
        }

        /// <summary>A room floor (static box whose top is at y = 0) with level points; optional spawn points and truck.</summary>
        static GameObject Room(string path, float size, bool module, bool truck, int spawnPoints, bool mega = false)
        {
            GameObject root = new GameObject(Path.GetFileName(path));
            root.AddComponent<PhotonView>();
            if (module) root.AddComponent<Module>().mega = mega;
            GameObject floor = Node("Floor", root.transform, new Vector3(0f, -0.25f, 0f));
            floor.tag = "Walkable";
            // 2 m longer along X than the room, so the rooms LevelGenerator puts in a row (ModuleSpacing apart) join.
            Shape(floor, new Vector3(size + 2f, 0.5f, size), new Color(0.35f, 0.3f, 0.25f));
            float corner = size * 0.3f;
            foreach (Vector3 offset in new[] { Vector3.zero, new Vector3(corner, 0f, corner), new Vector3(-corner, 0f, -corner) })
                Node("Level Point", root.transform, offset).AddComponent<LevelPoint>().inStartRoom = truck;
            if (truck)
            {
                GameObject truckPoint = Node("Level Point Truck", root.transform, new Vector3(0f, 0f, -2f));
                LevelPoint point = truckPoint.AddComponent<LevelPoint>();
                point.Truck = true;
                point.inStartRoom = true;
                BoxCollider inside = truckPoint.AddComponent<BoxCollider>();
                inside.isTrigger = true;
                // Reaches a little under the floor, so a player standing on it counts as inside.
                inside.size = new Vector3(5f, 4.5f, 5f);
                inside.center = new Vector3(0f, 1.75f, 0f);
                Node("Truck Safety Spawn Point", root.transform, new Vector3(0f, 0.1f, -3f)).AddComponent<TruckSafetySpawnPoint>();
            }
            for (int i = 0; i < spawnPoints; i++)
                Node("Spawn Point " + (i + 1), root.transform, new Vector3((i % 3 - 1) * 1.2f, 0.1f, -2f + i / 3 * 1.2f)).AddComponent<SpawnPoint>();
            return Register(path, root);
        }

        static void RegisterRooms()
        {
            Room(TruckRoom, 10f, true, true, 6);
            Room(HallModule, 10f, true, false, 0);
            Room(HallMegaModule, 10f, true, false, 0, true);
            Room(ShopRoom, 12f, true, true, 6);
            Room(LobbyMenuRoom, 10f, true, false, 6);
            Room(MainMenuRoom, 6f, true, false, 0);
            Room(ArenaRoom, 14f, true, false, 6);
            GameObject point = new GameObject("Extraction Point");
            point.AddComponent<PhotonView>();
            Renderer(point, new Vector3(3f, 0.05f, 3f), new Color(0.2f, 0.8f, 0.3f));
            GameObject area = Node("Extraction Area", point.transform, Vector3.zero);
            BoxCollider box = area.AddComponent<BoxCollider>();
            box.isTrigger = true;
            box.size = new Vector3(3f, 3f, 3f);
            box.center = new Vector3(0f, 1.5f, 0f);
            point.AddComponent<ExtractionPoint>().extractionArea = area;
            Register(ExtractionPointPath, point);
        }

        /// <summary>A valuable prefab, plus its volume (LevelGenerator.ValuableVolumePrefix) holding a copy as a child.</summary>
        static GameObject Valuable(string path, Vector3 size, float mass, float min, float max)
        {
            GameObject Build()
            {
                GameObject go = Body(Path.GetFileName(path), size, mass, new Color(0.9f, 0.75f, 0.2f), true);
                ValuableObject valuable = go.AddComponent<ValuableObject>();
                valuable.valueMin = min;
                valuable.valueMax = max;
                return go;
            }
            GameObject volume = new GameObject("Valuable Volume " + Path.GetFileName(path));
            volume.AddComponent<PhotonView>();
            Build().transform.SetParent(volume.transform, false);
            Register(LevelGenerator.ValuableVolumePrefix + Path.GetFileName(path), volume);
            return Register(path, Build());
        }

        static void RegisterValuables()
        {
            Valuable(ValuablePaths[0], new Vector3(0.3f, 0.4f, 0.3f), 1f, 300f, 800f);
            Valuable(ValuablePaths[1], new Vector3(0.5f, 0.7f, 0.3f), 3f, 1000f, 2500f);
            Valuable(ValuablePaths[2], new Vector3(1.4f, 1.1f, 0.7f), 25f, 3000f, 6000f);
            GameObject orb = Valuable(OrbPath, new Vector3(0.3f, 0.3f, 0.3f), 1f, 500f, 1500f);
            orb.AddComponent<EnemyValuable>();
            Valuable(TokenPath, new Vector3(0.3f, 0.3f, 0.3f), 0.5f, 0f, 0f);
            tokenSetups.Add(new ValuableDirector.CosmeticWorldObjectSetup { prefab = new PrefabRef(TokenPath), rarity = ValuableDirector.Rarity.Rare });
        }

        static Sprite Icon(Color color)
        {
            var texture = new Texture2D(16, 16, TextureFormat.RGBA32, false);
            var pixels = new Color32[16 * 16];
            for (int i = 0; i < pixels.Length; i++) pixels[i] = color;
            texture.SetPixels32(pixels);
            texture.Apply();
            return Sprite.Create(texture, new Rect(0f, 0f, 16f, 16f), new Vector2(0.5f, 0.5f));
        }

        static Item ItemAsset(string path, string displayName, string pt, string es, Item.ItemType type, int min, int max)
        {
            Item item = ScriptableObject.CreateInstance<Item>();
            item.name = item.itemAssetName = Path.GetFileName(path);
            item.itemName = displayName;
            item.itemNameLocalized = Localized(displayName, pt, es);
            item.itemType = type;
            item.prefab = new PrefabRef(path);
            item.icon = Icon(new Color(0.6f, 0.7f, 0.9f));
            item.itemValueMin = min;
            item.itemValueMax = max;
            StatsManager.instance.itemDictionary[item.itemAssetName] = item;
            return item;
        }

        /// <summary>An item prefab: a grabbable body with ItemAttributes (and a battery / toggle when asked).</summary>
        static GameObject ItemPrefab(string path, Item item, Vector3 size, float mass, bool battery, bool toggle)
        {
            GameObject go = Body(Path.GetFileName(path), size, mass, new Color(0.5f, 0.55f, 0.6f), true);
            if (toggle || battery) go.AddComponent<ItemToggle>();
            if (battery) go.AddComponent<ItemBattery>();
            go.AddComponent<ItemEquippable>();
            go.AddComponent<ItemAttributes>().item = item;
            return go;
        }

        static void RegisterItems()
        {
            GameObject gun = ItemPrefab(GunPath, ItemAsset(GunPath, "Handgun", "Pistola", "Pistola", Item.ItemType.Gun, 8, 12), new Vector3(0.2f, 0.2f, 0.5f), 1f, true, true);
            ItemGun gunComponent = gun.AddComponent<ItemGun>();
            gunComponent.gunMuzzle = Node("Muzzle", gun.transform, new Vector3(0f, 0.05f, 0.3f)).transform;
            Register(GunPath, gun);
            GameObject sword = ItemPrefab(SwordPath, ItemAsset(SwordPath, "Sword", "Espada", "Espada", Item.ItemType.Melee, 5, 7), new Vector3(0.1f, 0.1f, 1f), 1.5f, true, false);
            sword.AddComponent<ItemMelee>();
            Register(SwordPath, sword);
            Register(FlashlightPath, ItemPrefab(FlashlightPath, ItemAsset(FlashlightPath, "Flashlight", "Lanterna", "Linterna", Item.ItemType.Tracker, 2, 3), new Vector3(0.1f, 0.1f, 0.3f), 0.5f, true, true));
            GameObject staff = ItemPrefab(StaffPath, ItemAsset(StaffPath, "Zero Gravity Staff", "Cajado de gravidade zero", "Báculo de gravedad cero", Item.ItemType.Melee, 10, 14), new Vector3(0.1f, 0.1f, 1.2f), 1f, true, true);
            Node("Loaded Particles", staff.transform, new Vector3(0f, 0f, 0.6f)).AddComponent<ParticleSystem>();
            staff.AddComponent<ItemStaffZeroGravity>();
            Register(StaffPath, staff);
            Cart(CartPath, ItemAsset(CartPath, "Cart", "Carrinho", "Carrito", Item.ItemType.Cart, 4, 6), false);
            Cart(SmallCartPath, ItemAsset(SmallCartPath, "Small Cart", "Carrinho pequeno", "Carrito pequeño", Item.ItemType.Cart, 3, 4), true);
            foreach ((string key, Type effect, string pt) in Upgrades)
            {
                string path = "Items/Item Upgrade Player " + key;
                GameObject upgrade = ItemPrefab(path, ItemAsset(path, key + " Upgrade", "Melhoria: " + pt, "Mejora: " + pt, Item.ItemType.PlayerUpgrade, 3, 5), new Vector3(0.25f, 0.25f, 0.25f), 0.5f, false, true);
                upgrade.AddComponent<ItemUpgrade>();
                upgrade.AddComponent(effect);
                Register(path, upgrade);
            }
        }

        static readonly (string, Type, string)[] Upgrades =
        {
            ("Health", typeof(ItemUpgradePlayerHealth), "vida"), ("Energy", typeof(ItemUpgradePlayerEnergy), "fôlego"),
            ("Extra Jump", typeof(ItemUpgradePlayerExtraJump), "saltos"), ("Sprint Speed", typeof(ItemUpgradePlayerSprintSpeed), "velocidade"),
            ("Grab Strength", typeof(ItemUpgradePlayerGrabStrength), "força"), ("Grab Range", typeof(ItemUpgradePlayerGrabRange), "alcance"),
            ("Grab Throw", typeof(ItemUpgradePlayerGrabThrow), "arremesso"), ("Tumble Launch", typeof(ItemUpgradePlayerTumbleLaunch), "impulso"),
            ("Tumble Climb", typeof(ItemUpgradePlayerTumbleClimb), "escalada"), ("Tumble Wings", typeof(ItemUpgradePlayerTumbleWings), "asas"),
            ("Crouch Rest", typeof(ItemUpgradePlayerCrouchRest), "descanso"), ("Death Head Battery", typeof(ItemUpgradeDeathHeadBattery), "bateria da cabeça"),
            ("Map Player Count", typeof(ItemUpgradeMapPlayerCount), "jogadores no mapa")
        };

        public static string UpgradePath(string key) => "Items/Item Upgrade Player " + key;

        static void Cart(string path, Item item, bool small)
        {
            GameObject cart = Body(Path.GetFileName(path), small ? new Vector3(0.8f, 0.5f, 1f) : new Vector3(1.2f, 0.6f, 1.6f), small ? 4f : 8f, new Color(0.4f, 0.4f, 0.45f), false);
            GameObject inside = Node("In Cart", cart.transform, new Vector3(0f, 0.45f, 0f));
            BoxCollider box = inside.AddComponent<BoxCollider>();
            box.isTrigger = true;
            box.size = small ? new Vector3(0.7f, 0.5f, 0.9f) : new Vector3(1.1f, 0.6f, 1.5f);
            PhysGrabCart component = cart.AddComponent<PhysGrabCart>();
            component.isSmallCart = small;
            component.inCart = inside.transform;
            cart.AddComponent<ItemAttributes>().item = item;
            Register(path, cart);
        }

        static void RegisterEnemies()
        {
            GameObject root = new GameObject("Enemy Hunter");
            root.AddComponent<PhotonView>();
            EnemyParent parent = root.AddComponent<EnemyParent>();
            parent.enemyName = "Hunter";
            parent.enemyNameLocalized = Localized("Hunter", "Caçador", "Cazador");
            GameObject brain = Node("Enemy", root.transform, Vector3.zero);
            brain.AddComponent<PhotonView>();
            brain.AddComponent<Enemy>();
            brain.AddComponent<EnemyVision>();
            brain.AddComponent<EnemyNavMeshAgent>();
            brain.AddComponent<EnemyHealth>();
            GameObject body = Node("Rigidbody", root.transform, new Vector3(0f, 0.9f, 0f));
            body.AddComponent<PhotonView>();
            body.AddComponent<Rigidbody>().mass = 20f;
            Shape(body, new Vector3(0.7f, 1.8f, 0.7f), new Color(0.6f, 0.1f, 0.1f));
            body.AddComponent<PhysGrabObject>();
            body.AddComponent<EnemyRigidbody>();
            Register(EnemyPath, root);
            EnemySetup setup = ScriptableObject.CreateInstance<EnemySetup>();
            setup.name = "Enemy - Hunter";
            setup.spawnObjects.Add(new PrefabRef(EnemyPath));
            enemySetups.Add(setup);
        }

        static void RegisterCosmetics()
        {
            foreach ((string name, CosmeticAsset.Slot slot) in new[] { ("Top Hat", CosmeticAsset.Slot.Head), ("Glasses", CosmeticAsset.Slot.Eyes),
                ("Scarf", CosmeticAsset.Slot.Neck), ("Backpack", CosmeticAsset.Slot.Back), ("Cap", CosmeticAsset.Slot.Head) })
            {
                string path = "Cosmetics/" + name;
                GameObject prefab = new GameObject(name);
                Renderer(prefab, new Vector3(0.3f, 0.2f, 0.3f), new Color(0.3f, 0.3f, 0.8f));
                Register(path, prefab);
                PlayerBuilder.AddCosmetic(name, slot, new PrefabRef(path), Icon(new Color(0.8f, 0.5f, 0.2f)));
            }
        }

        static LocalizedAsset Localized(string en, string pt, string es)
        {
            LocalizedAsset asset = ScriptableObject.CreateInstance<LocalizedAsset>();
            asset.name = en;
            return asset.Set("en", en).Set("pt-BR", pt).Set("es", es);
        }

        static global::Level NewLevel(string name, string startRoom, string pt, string es)
        {
            global::Level level = ScriptableObject.CreateInstance<global::Level>();
            level.name = name;
            level.NarrativeName = name.Replace("Level - ", "");
            level.NarrativeNameLocalized = Localized(level.NarrativeName, pt, es);
            level.ResourcePath = "Levels/" + name;
            level.StartRoomPath = startRoom;
            return level;
        }

        static void RegisterLevels()
        {
            RunManager run = RunManager.instance;
            LevelValuables valuables = ScriptableObject.CreateInstance<LevelValuables>();
            valuables.name = "Valuables - Generic";
            valuables.small.Add(new PrefabRef(ValuablePaths[0]));
            valuables.medium.Add(new PrefabRef(ValuablePaths[1]));
            valuables.big.Add(new PrefabRef(ValuablePaths[2]));

            run.levelMainMenu = NewLevel("Level - Main Menu", MainMenuRoom, "Menu principal", "Menú principal");
            run.levelLobbyMenu = NewLevel("Level - Lobby Menu", LobbyMenuRoom, "Sala de espera", "Sala de espera");
            run.levelLobby = NewLevel("Level - Lobby", TruckRoom, "Caminhão", "Camión");

            global::Level manor = NewLevel("Level - Manor", TruckRoom, "Mansão", "Mansión");
            manor.ModulePaths.AddRange(new[] { HallModule, HallModule, HallModule });
            manor.ExtractionPointPath = ExtractionPointPath;
            manor.ExtractionPointAmount = 2;
            manor.ValuablePresets.Add(valuables);
            manor.ValuableAmount = 5;
            manor.ItemPaths.AddRange(new[] { GunPath, SwordPath, FlashlightPath });
            manor.CartPaths.Add(CartPath);
            manor.EnemyAmount = 1;

            global::Level arctic = NewLevel("Level - Arctic", TruckRoom, "Estação ártica", "Estación ártica");
            arctic.ModulePaths.AddRange(new[] { HallMegaModule, HallModule });
            arctic.ExtractionPointPath = ExtractionPointPath;
            arctic.ExtractionPointAmount = 2;
            arctic.ValuablePresets.Add(valuables);
            arctic.ValuableAmount = 6;
            arctic.ItemPaths.AddRange(new[] { GunPath, StaffPath, FlashlightPath });
            arctic.CartPaths.Add(SmallCartPath);
            arctic.EnemyAmount = 1;
            run.levels.AddRange(new[] { manor, arctic });

            global::Level shop = NewLevel("Level - Shop", ShopRoom, "Loja", "Tienda");
            shop.ExtractionPointPath = ExtractionPointPath;
            shop.ExtractionPointAmount = 1;
            shop.ShopItemPaths.AddRange(new[] { UpgradePath("Health"), UpgradePath("Energy"), UpgradePath("Grab Strength"), UpgradePath("Sprint Speed"), GunPath, FlashlightPath, SmallCartPath });
            run.levelShop.Add(shop);

            global::Level arena = NewLevel("Level - Arena", ArenaRoom, "Arena", "Arena");
            run.levelArena.Add(arena);
        }
    }

    /// <summary>Runs the simulated guests' clients once per frame, after the game's scripts.</summary>
    [DefaultExecutionOrder(10000)]
    public sealed class GuestDriver : MonoBehaviour
    {
        void Update() { GameHost.StepGuests(); }
    }
}
