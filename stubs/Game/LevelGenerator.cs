// Stand-in for the game's level generation: LevelGenerator (+ LevelState), Module, LevelPoint, SpawnPoint, TruckSafetySpawnPoint.
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

/// <summary>
/// Builds the level of RunManager.levelCurrent in the "Main" scene. The master (or single player) runs Generate:
/// wait for every avatar, prepare prefabs, announce the module amount, spawn start room and modules (each sends its
/// connection RPC), wait for every player's ModulesReady, build level points and the NavMesh, spawn extraction points,
/// valuables, items, carts, shop items and enemies, spawn the players (PlayerSpawn), wait for every player's
/// PlayerSpawned and send GenerateDone (AllBuffered), which sets Generated.
/// </summary>
[DefaultExecutionOrder(-100)]
public class LevelGenerator : MonoBehaviourPun
{
    public enum LevelState { Start, Load, Tiles, StartRoom, Modules, LevelPoint, NavMesh, Valuable, Item, Enemy, PlayerSetup, Done }
    public enum NavMeshBuildState { None, Building, Done }

    public static LevelGenerator Instance;

    public Level Level;
    public bool Generated;
    public LevelState State = LevelState.Start;
    public LevelPoint LevelPathTruck;
    public List<LevelPoint> LevelPathPoints = new List<LevelPoint>();
    public List<Module> Modules = new List<Module>();
    public int ModulesSpawned;
    public int ModulesSpawnedTarget = -1;
    public bool AllPlayersReady;
    public bool moduleAmountReceived;
    public bool generateDonePending;
    public bool itemsSetup;
    public List<Player> ModulesReadyPlayerList = new List<Player>();
    public List<Player> SpawnedReadyPlayerList = new List<Player>();
    public NavMeshBuildState navMeshBuildState;
    public int playersSpawned;
    public int prefabBatchSize = 8;
    bool modulesReadySent, playerSpawnedSent;

    public bool NavMeshReady => navMeshBuildState == NavMeshBuildState.Done;
    /// <summary>A level valuable is spawned inside its volume (the prefab at this prefix + the valuable's prefab name,
    /// holding the valuable as a child) when there is one, so the valuable is a child view of the volume.</summary>
    public static string ValuableVolumePrefix = "Level/Valuable Volume/";

    void Awake()
    {
        Instance = this;
        if (RunManager.instance) Level = RunManager.instance.levelCurrent;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start()
    {
        if (!Level && RunManager.instance) Level = RunManager.instance.levelCurrent;
        StartCoroutine(Generate());
    }

    void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    /// <summary>
    /// True when generation goes over the network (the master in a room). In single player everything is local; a
    /// non-master local client (whose master is simulated) mirrors the generation locally without sending.
    /// </summary>
    static bool Networked => SemiFunc.IsMultiplayer() && PhotonNetwork.IsMasterClient;
    static int RoomPlayers => PhotonNetwork.CurrentRoom != null ? PhotonNetwork.CurrentRoom.PlayerCount : 1;

    /// <summary>Tells the other players which prefabs this level needs, in batches.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    IEnumerator PrefabsPrepare()
    {
        List<string> paths = PrefabPaths();
        if (!Networked || paths.Count == 0) yield break;
        for (int start = 0; start < paths.Count; start += prefabBatchSize)
        {
            string[] batch = paths.GetRange(start, Mathf.Min(prefabBatchSize, paths.Count - start)).ToArray();
            photonView.RPC("PrefabsLoadRPC", RpcTarget.Others, (object)batch);
            yield return null;
        }
    }

    List<string> PrefabPaths()
    {
        var paths = new List<string>();
        void Add(string path) { if (!string.IsNullOrEmpty(path) && !paths.Contains(path)) paths.Add(path); }
        if (!Level) return paths;
        Add(Level.StartRoomPath);
        foreach (string path in Level.ModulePaths) Add(path);
        Add(Level.ExtractionPointPath);
        foreach (LevelValuables preset in Level.ValuablePresets) if (preset) foreach (PrefabRef prefab in preset.All()) Add(prefab.ResourcePath);
        foreach (string path in Level.ItemPaths) Add(path);
        foreach (string path in Level.CartPaths) Add(path);
        foreach (string path in Level.ShopItemPaths) Add(path);
        return paths;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    IEnumerator Generate()
    {
        State = LevelState.Load;
        while (!AllPlayersReady) yield return null;
        State = LevelState.Tiles;
        yield return PrefabsPrepare();
        int amount = ModuleAmount();
        if (Networked) photonView.RPC("ModuleAmountRPC", RpcTarget.All, amount);
        else ModuleAmountRPC(amount, default);
        yield return null;

        State = LevelState.StartRoom;
        if (Level && !string.IsNullOrEmpty(Level.StartRoomPath)) SpawnModule(Level.StartRoomPath, Vector3.zero, false, Level.ModulePaths.Count > 0, true);
        yield return null;
        State = LevelState.Modules;
        if (Level)
            for (int i = 0; i < Level.ModulePaths.Count; i++)
            {
                SpawnModule(Level.ModulePaths[i], new Vector3((i + 1) * Level.ModuleSpacing, 0f, 0f), true, i < Level.ModulePaths.Count - 1, false);
                yield return null;
            }
        while (ModulesSpawned < ModulesSpawnedTarget) yield return null;
        SendModulesReady();
        while (Networked && ModulesReadyPlayerList.Count < RoomPlayers) yield return null;

        State = LevelState.LevelPoint;
        ConnectLevelPoints();
        State = LevelState.NavMesh;
        navMeshBuildState = NavMeshBuildState.Building;
        yield return null;
        if (Networked) photonView.RPC("NavMeshSetupRPC", RpcTarget.All);
        else NavMeshSetupRPC(default);

        State = LevelState.Valuable;
        SpawnExtractionPoints();
        SpawnValuables();
        yield return null;
        State = LevelState.Item;
        SpawnItems();
        if (Networked) photonView.RPC("ItemSetup", RpcTarget.All);
        else ItemSetup(default);
        yield return null;
        State = LevelState.Enemy;
        SpawnEnemies();
        yield return null;

        State = LevelState.PlayerSetup;
        PlayerSpawn();
        bool avatars = NetworkManager.instance && NetworkManager.instance.SpawnsAvatars;
        while (avatars && (!PlayerAvatar.instance || !PlayerAvatar.instance.spawned)) yield return null;
        SendPlayerSpawned();
        while (Networked && SpawnedReadyPlayerList.Count < RoomPlayers) yield return null;

        State = LevelState.Done;
        generateDonePending = true;
        if (Networked) photonView.RPC("GenerateDone", RpcTarget.AllBuffered);
        else GenerateDone(default);
    }

    int ModuleAmount()
    {
        if (!Level) return 0;
        return (string.IsNullOrEmpty(Level.StartRoomPath) ? 0 : 1) + Level.ModulePaths.Count;
    }

    /// <summary>Spawns a room object: networked by the master in a room, a plain copy otherwise (with view ids allocated).</summary>
    public static GameObject NetworkSpawn(string path, Vector3 position, Quaternion rotation)
    {
        if (string.IsNullOrEmpty(path)) return null;
        if (Networked) return PhotonNetwork.InstantiateRoomObject(path, position, rotation, 0, null);
        GameObject prefab = Resources.Load<GameObject>(path);
        if (!prefab) { Debug.LogWarning("LevelGenerator: no prefab at \"" + path + "\""); return null; }
        GameObject spawned = Object.Instantiate(prefab, position, rotation);
        if (!SemiFunc.IsMultiplayer())
            foreach (PhotonView view in spawned.GetComponentsInChildren<PhotonView>(true))
                if (view.ViewID == 0) view.ViewID = PhotonNetwork.AllocateViewID(0);
        return spawned;
    }

    void SpawnModule(string path, Vector3 position, bool left, bool right, bool first)
    {
        GameObject spawned = NetworkSpawn(path, position, Quaternion.identity);
        if (!spawned) { ModulesSpawned++; return; }
        Module module = spawned.GetComponent<Module>();
        foreach (LevelPoint point in spawned.GetComponentsInChildren<LevelPoint>(true)) point.Register(this, module);
        if (!module) { ModulesSpawned++; return; }
        Modules.Add(module);
        module.ConnectingLeft = left;
        module.ConnectingRight = right;
        module.First = first;
        if (module.mega) module.ModuleConnectionSetMega();
        else module.ModuleConnectionSet();
    }

    /// <summary>Links every level point to its neighbours: points of the same module, and the nearest points of the next module.</summary>
    void ConnectLevelPoints()
    {
        LevelPathPoints.RemoveAll(point => !point);
        foreach (LevelPoint point in LevelPathPoints)
            foreach (LevelPoint other in LevelPathPoints)
            {
                if (other == point || point.ConnectedPoints.Contains(other)) continue;
                if (other.Module == point.Module || (other.transform.position - point.transform.position).sqrMagnitude <= (Level ? Level.ModuleSpacing * Level.ModuleSpacing * 1.1f : 150f))
                    point.ConnectedPoints.Add(other);
            }
    }

    Vector3 ModuleCenter(int index)
    {
        if (Modules.Count == 0) return Vector3.zero;
        index = Mathf.Clamp(index, 0, Modules.Count - 1);
        return Modules[index].transform.position;
    }

    // Content goes into the modules after the start room (or the start room when there is no other module).
    int ContentModule(int i) => Modules.Count <= 1 ? 0 : 1 + i % (Modules.Count - 1);
    int ContentRound(int i) => Modules.Count <= 1 ? i : i / (Modules.Count - 1);
    static Vector3 GridSpot(int slot, float spacing) => new Vector3((slot % 3 - 1) * spacing, 0.6f, (slot / 3 % 3 - 1) * spacing);

    void SpawnExtractionPoints()
    {
        if (!Level || string.IsNullOrEmpty(Level.ExtractionPointPath)) return;
        for (int i = 0; i < Level.ExtractionPointAmount; i++)
            NetworkSpawn(Level.ExtractionPointPath, ModuleCenter(ContentModule(i)) + new Vector3(0f, 0f, 4f + ContentRound(i) * 2.5f), Quaternion.identity);
    }

    void SpawnValuables()
    {
        if (!Level || Level.ValuableAmount <= 0) return;
        var prefabs = new List<PrefabRef>();
        foreach (LevelValuables preset in Level.ValuablePresets) if (preset) prefabs.AddRange(preset.All());
        if (prefabs.Count == 0) return;
        for (int i = 0; i < Level.ValuableAmount; i++)
        {
            PrefabRef prefab = prefabs[i % prefabs.Count];
            string volume = ValuableVolumePrefix + prefab.PrefabName;
            NetworkSpawn(Resources.Load<GameObject>(volume) ? volume : prefab.ResourcePath, ModuleCenter(ContentModule(i)) + GridSpot(ContentRound(i), 1.5f), Quaternion.identity);
        }
    }

    void SpawnItems()
    {
        if (!Level) return;
        for (int i = 0; i < Level.ItemPaths.Count; i++)
            NetworkSpawn(Level.ItemPaths[i], ModuleCenter(ContentModule(i)) + new Vector3(-4f, 0.6f, -2f + ContentRound(i) * 1.5f), Quaternion.identity);
        for (int i = 0; i < Level.CartPaths.Count; i++)
            NetworkSpawn(Level.CartPaths[i], ModuleCenter(0) + new Vector3(3f, 0.5f, -3f + i * 2.5f), Quaternion.identity);
        if (SemiFunc.RunIsLevel(Level) || SemiFunc.RunIsLobby()) SpawnPurchasedItems();
        for (int i = 0; i < Level.ShopItemPaths.Count; i++)
        {
            GameObject spawned = NetworkSpawn(Level.ShopItemPaths[i], ModuleCenter(0) + new Vector3(-4f + i % 4 * 1.5f, 0.6f, -1f - i / 4 * 1.5f), Quaternion.identity);
            ItemAttributes attributes = spawned ? spawned.GetComponent<ItemAttributes>() : null;
            if (attributes) attributes.shopItem = true;
        }
    }

    /// <summary>Items the team bought (StatsManager.item, "Name/n") wait in the start room, each with its instance name.</summary>
    void SpawnPurchasedItems()
    {
        StatsManager stats = StatsManager.instance;
        if (!stats) return;
        int i = 0;
        foreach (string key in new List<string>(stats.item.Keys))
        {
            string itemName = key.Split('/')[0];
            if (!stats.itemDictionary.TryGetValue(itemName, out Item item) || !item || item.prefab == null || !item.prefab.IsValid()) continue;
            GameObject spawned = NetworkSpawn(item.prefab.ResourcePath, ModuleCenter(0) + new Vector3(2f - i % 4 * 1.2f, 0.6f, 2f + i / 4 * 1.2f), Quaternion.identity);
            ItemAttributes attributes = spawned ? spawned.GetComponent<ItemAttributes>() : null;
            if (attributes) attributes.instanceName = key;
            i++;
        }
    }

    void SpawnEnemies()
    {
        if (!Level || Level.EnemyAmount <= 0 || !EnemyDirector.instance) return;
        var setups = new List<EnemySetup>();
        foreach (List<EnemySetup> list in new[] { EnemyDirector.instance.enemiesDifficulty1, EnemyDirector.instance.enemiesDifficulty2, EnemyDirector.instance.enemiesDifficulty3 })
            foreach (EnemySetup setup in list) if (setup && setup.status == EnemySetup.Status.Spawn) setups.Add(setup);
        if (setups.Count == 0) return;
        for (int i = 0; i < Level.EnemyAmount; i++)
        {
            Vector3 position = ModuleCenter(Modules.Count - 1) + new Vector3(2f, 0f, -4f + i * 2f);
            foreach (PrefabRef prefab in setups[i % setups.Count].spawnObjects)
                if (prefab != null && prefab.IsValid()) NetworkSpawn(prefab.ResourcePath, position, Quaternion.identity);
        }
    }

    /// <summary>Puts every avatar of the session on the spawn points of this level (one point each, round robin).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayerSpawn()
    {
        var points = new List<SpawnPoint>();
        foreach (SpawnPoint point in FindObjectsByType<SpawnPoint>(FindObjectsSortMode.None))
            if (point && !point.debug && point.gameObject.scene == gameObject.scene) points.Add(point);
        points.Sort((a, b) => string.CompareOrdinal(a.name, b.name));
        GameDirector director = GameDirector.instance;
        if (!director || points.Count == 0 || director.PlayerList.Count == 0) return;
        int index = 0;
        foreach (PlayerAvatar player in director.PlayerList)
        {
            if (!player) continue;
            SpawnPoint point = points[index % points.Count];
            index++;
            player.Spawn(point.transform.position, point.transform.rotation, false);
        }
        playersSpawned = director.PlayerList.Count;
    }

    // ---- messages to the master ----
    void SendModulesReady()
    {
        if (modulesReadySent) return;
        modulesReadySent = true;
        if (!SemiFunc.IsMultiplayer()) ModulesReadyRPC(default);
        else if (PhotonNetwork.IsMasterClient) ModulesReadyRPC(new PhotonMessageInfo(PhotonNetwork.LocalPlayer, PhotonNetwork.ServerTimestamp, photonView));
        else photonView.RPC("ModulesReadyRPC", RpcTarget.MasterClient);
    }

    void SendPlayerSpawned()
    {
        if (playerSpawnedSent) return;
        playerSpawnedSent = true;
        if (!SemiFunc.IsMultiplayer()) PlayerSpawnedRPC(default);
        else if (PhotonNetwork.IsMasterClient) PlayerSpawnedRPC(new PhotonMessageInfo(PhotonNetwork.LocalPlayer, PhotonNetwork.ServerTimestamp, photonView));
        else photonView.RPC("PlayerSpawnedRPC", RpcTarget.MasterClient);
    }

    // ---- RPCs ----
    [PunRPC]
    public void PrefabsLoadRPC(string[] _paths, PhotonMessageInfo _info)
    {
        // A remote player would load these prefabs; every prefab here is already resident.
        foreach (string path in _paths) Resources.Load<GameObject>(path);
    }

    [PunRPC]
    public void ModuleAmountRPC(int _amount, PhotonMessageInfo _info)
    {
        ModulesSpawnedTarget = _amount;
        moduleAmountReceived = true;
    }

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModulesReadyRPC(PhotonMessageInfo _info)
    {
        if (_info.Sender != null && !ModulesReadyPlayerList.Contains(_info.Sender)) ModulesReadyPlayerList.Add(_info.Sender);
    }

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayerSpawnedRPC(PhotonMessageInfo _info)
    {
        if (_info.Sender != null && !SpawnedReadyPlayerList.Contains(_info.Sender)) SpawnedReadyPlayerList.Add(_info.Sender);
        // Another player's death head is set up once its client has loaded the level and spawned its avatar there.
        PlayerAvatar avatar = _info.Sender != null ? SemiFunc.PlayerAvatarGetFromPhotonPlayer(_info.Sender) : null;
        if (avatar && avatar.playerDeathHead) avatar.playerDeathHead.Setup();
    }

    [PunRPC]
    public void NavMeshSetupRPC(PhotonMessageInfo _info)
    {
        navMeshBuildState = NavMeshBuildState.Done;
    }

    [PunRPC]
    public void ItemSetup(PhotonMessageInfo _info)
    {
        itemsSetup = true;
    }

    [PunRPC]
    public void GenerateDone(PhotonMessageInfo _info)
    {
        if (Generated) return;
        Generated = true;
        generateDonePending = false;
        State = LevelState.Done;
        if (RunManager.instance) RunManager.instance.SceneHandoffFinished();
        if (LoadingUI.instance) LoadingUI.instance.LevelAnimationStart();
    }
}

/// <summary>A piece of the level. Its connection RPC marks it set up and counts it as spawned.</summary>
public class Module : MonoBehaviourPun
{
    public bool mega;
    public bool SetupDone;
    public bool ConnectingTop, ConnectingBottom, ConnectingRight, ConnectingLeft, First;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModuleConnectionSet()
    {
        if (SemiFunc.IsMasterClient()) photonView.RPC("ModuleConnectionSetRPC", RpcTarget.All, ConnectingTop, ConnectingBottom, ConnectingRight, ConnectingLeft, First);
        else ModuleConnectionSetRPC(ConnectingTop, ConnectingBottom, ConnectingRight, ConnectingLeft, First, default);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModuleConnectionSetMega()
    {
        if (SemiFunc.IsMasterClient()) photonView.RPC("ModuleConnectionSetMegaRPC", RpcTarget.All, ConnectingTop, ConnectingBottom, ConnectingRight, ConnectingLeft);
        else ModuleConnectionSetMegaRPC(ConnectingTop, ConnectingBottom, ConnectingRight, ConnectingLeft, default);
    }

    [PunRPC]
    public void ModuleConnectionSetRPC(bool _top, bool _bottom, bool _right, bool _left, bool _first, PhotonMessageInfo _info)
    {
        First = _first;
        Setup(_top, _bottom, _right, _left);
    }

    [PunRPC]
    public void ModuleConnectionSetMegaRPC(bool _top, bool _bottom, bool _right, bool _left, PhotonMessageInfo _info)
    {
        Setup(_top, _bottom, _right, _left);
    }

    void Setup(bool top, bool bottom, bool right, bool left)
    {
        ConnectingTop = top; ConnectingBottom = bottom; ConnectingRight = right; ConnectingLeft = left;
        if (SetupDone) return;
        SetupDone = true;
        if (LevelGenerator.Instance) LevelGenerator.Instance.ModulesSpawned++;
    }
}

/// <summary>A navigation point of the level (enemies roam between them; the truck has one).</summary>
public class LevelPoint : MonoBehaviour
{
    public bool Truck;
    public bool inStartRoom;
    public Module Module;
    public List<LevelPoint> ConnectedPoints = new List<LevelPoint>();

    void Start()
    {
        if (LevelGenerator.Instance && gameObject.scene == LevelGenerator.Instance.gameObject.scene) Register(LevelGenerator.Instance, Module ? Module : GetComponentInParent<Module>());
    }

    public void Register(LevelGenerator level, Module module)
    {
        if (!level) return;
        if (module) Module = module;
        if (!level.LevelPathPoints.Contains(this)) level.LevelPathPoints.Add(this);
        if (Truck && !level.LevelPathTruck) level.LevelPathTruck = this;
    }
}

/// <summary>Where a player appears in a level; debug points are skipped.</summary>
public class SpawnPoint : MonoBehaviour
{
    public bool debug;
}

/// <summary>A safe place inside the truck for players who arrive late.</summary>
public class TruckSafetySpawnPoint : MonoBehaviour
{
    public static TruckSafetySpawnPoint instance;

    void Start() { instance = this; }

    void OnDestroy() { if (instance == this) instance = null; }
}
