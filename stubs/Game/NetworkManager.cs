// Stand-in for the game's network managers: NetworkManager, GameManager (+ LobbyTypes, GameEvents), SteamLobbyManager and PunManager.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

/// <summary>
/// Lives in each level scene. Instantiates the local player's avatar and reports it to the master; when every player
/// of the room has reported, the master sends the game event and AllPlayerSpawnedRPC, which lets generation start.
/// Also handles room callbacks and the kick event (code 199).
/// </summary>
public class NetworkManager : MonoBehaviourPunCallbacks
{
    public const byte KickEventCode = 199;
    public static NetworkManager instance;
    public static string AvatarPrefabPath = "PlayerAvatar";
    public static string VoicePrefabPath = "PlayerVoiceChat";
    public List<Player> instantiatedPlayerAvatarsList = new List<Player>();
    public bool leavePhotonRoom;
    public bool allPlayerSpawnedSent;
    public GameObject localAvatar;
    public GameObject localVoice;

    /// <summary>Levels with player avatars: every level but the main menu and the splash screen.</summary>
    public bool SpawnsAvatars => !SemiFunc.IsMainMenu() && !SemiFunc.IsSplashScreen() && Resources.Load<GameObject>(AvatarPrefabPath);

    void Awake() { instance = this; }

    public override void OnEnable()
    {
        base.OnEnable();
        PhotonNetwork.NetworkingClient.EventReceived += OnEventReceivedCustom;
    }

    public override void OnDisable()
    {
        base.OnDisable();
        PhotonNetwork.NetworkingClient.EventReceived -= OnEventReceivedCustom;
    }

    void OnDestroy() { if (instance == this) instance = null; }

    void Start()
    {
        if (!SpawnsAvatars) { AllPlayerSpawnedLocal(); return; }
        localAvatar = Spawn(AvatarPrefabPath);
        localVoice = Spawn(VoicePrefabPath);
        if (!SemiFunc.IsMultiplayer()) AllPlayerSpawnedLocal();
        else if (PhotonNetwork.IsMasterClient) PlayerSpawnedRPC(new PhotonMessageInfo(PhotonNetwork.LocalPlayer, PhotonNetwork.ServerTimestamp, photonView));
        else
        {
            photonView.RPC("PlayerSpawnedRPC", RpcTarget.MasterClient);
            AllPlayerSpawnedLocal(); // the (simulated) master's reply is not awaited
        }
    }

    /// <summary>A prefab owned by the local player: networked in a room, a plain copy (with view ids) alone.</summary>
    static GameObject Spawn(string path)
    {
        GameObject prefab = Resources.Load<GameObject>(path);
        if (!prefab) return null;
        if (SemiFunc.IsMultiplayer()) return PhotonNetwork.Instantiate(path, Vector3.zero, Quaternion.identity);
        GameObject spawned = Instantiate(prefab, Vector3.zero, Quaternion.identity);
        foreach (PhotonView view in spawned.GetComponentsInChildren<PhotonView>(true))
            if (view.ViewID == 0) view.ViewID = PhotonNetwork.AllocateViewID(0);
        return spawned;
    }

    void AllPlayerSpawnedLocal()
    {
        if (LevelGenerator.Instance) LevelGenerator.Instance.AllPlayersReady = true;
    }

    /// <summary>Master: a player's avatar exists; once every room member has one, generation may start everywhere.</summary>
    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayerSpawnedRPC(PhotonMessageInfo _info)
    {
        if (_info.Sender != null && !instantiatedPlayerAvatarsList.Contains(_info.Sender)) instantiatedPlayerAvatarsList.Add(_info.Sender);
        if (!SemiFunc.IsMasterClient() || allPlayerSpawnedSent || PhotonNetwork.CurrentRoom == null) return;
        foreach (Player player in PhotonNetwork.CurrentRoom.Players.Values)
            if (!instantiatedPlayerAvatarsList.Contains(player)) return;
        allPlayerSpawnedSent = true;
        photonView.RPC("GameEventSetRPC", RpcTarget.All, GameManager.instance ? (int)GameManager.instance.currentGameEvent : 0);
        photonView.RPC("AllPlayerSpawnedRPC", RpcTarget.All);
    }

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AllPlayerSpawnedRPC(PhotonMessageInfo _info)
    {
        AllPlayerSpawnedLocal();
    }

    [PunRPC]
    public void GameEventSetRPC(int _gameEvent, PhotonMessageInfo _info)
    {
        if (GameManager.instance) GameManager.instance.currentGameEvent = (GameManager.GameEvents)_gameEvent;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnPlayerEnteredRoom(Player newPlayer)
    {
        Debug.Log("NetworkManager: " + newPlayer.NickName + " joined the room.");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnPlayerLeftRoom(Player otherPlayer)
    {
        instantiatedPlayerAvatarsList.Remove(otherPlayer);
        if (LevelGenerator.Instance)
        {
            LevelGenerator.Instance.ModulesReadyPlayerList.Remove(otherPlayer);
            LevelGenerator.Instance.SpawnedReadyPlayerList.Remove(otherPlayer);
        }
        Debug.Log("NetworkManager: " + otherPlayer.NickName + " left the room.");
    }

    public override void OnLeftRoom()
    {
        if (leavePhotonRoom) return;
        leavePhotonRoom = true;
        if (RunManager.instance) RunManager.instance.LeaveToMainMenu();
    }

    /// <summary>Custom events; 199 is a kick: this player leaves the room.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnEventReceivedCustom(EventData photonEvent)
    {
        if (photonEvent == null) return;
        if (photonEvent.Code == KickEventCode) LeavePhotonRoom();
    }

    /// <summary>Master: tells one player to leave.</summary>
    public void KickPlayer(Player _player)
    {
        if (_player == null || !SemiFunc.IsMasterClient()) return;
        PhotonNetwork.RaiseEvent(KickEventCode, null, new RaiseEventOptions { TargetActors = new[] { _player.ActorNumber } }, SendOptions.SendReliable);
    }

    public void LeavePhotonRoom()
    {
        if (leavePhotonRoom) return;
        leavePhotonRoom = true;
        if (RunManager.instance) RunManager.instance.LeaveToMainMenu();
        if (PhotonNetwork.InRoom) PhotonNetwork.LeaveRoom();
    }
}

/// <summary>Session-wide settings: single or multiplayer, lobby type, player limits and the game event.</summary>
public class GameManager : MonoBehaviour
{
    public enum LobbyTypes { Private, Public, Friends }
    public enum GameEvents { None, Halloween, Winter }

    public static GameManager instance;
    /// <summary>0 single player, 1 multiplayer (kept in step with the Photon room).</summary>
    public int gameMode;
    public bool localTest;
    public bool connectRandom;
    public LobbyTypes lobbyType = LobbyTypes.Private;
    public int maxPlayers = 6;
    public int maxPlayersPhoton = 10;
    public GameEvents currentGameEvent = GameEvents.None;

    void Awake() { instance = this; }

    void Update() { gameMode = Multiplayer() ? 1 : 0; }

    public static bool Multiplayer() => PhotonNetwork.InRoom && !PhotonNetwork.OfflineMode;

    public void SetConnectRandom(bool _connectRandom) { connectRandom = _connectRandom; }
    public void SetLobbyType(LobbyTypes _lobbyType) { lobbyType = _lobbyType; }

    /// <summary>The room's player limit (1 … maxPlayersPhoton); the master applies it to the Photon room.</summary>
    public void SetMaxPlayers(int _maxPlayers)
    {
        maxPlayers = Mathf.Clamp(_maxPlayers, 1, maxPlayersPhoton);
        if (PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient && PhotonNetwork.CurrentRoom != null) PhotonNetwork.CurrentRoom.MaxPlayers = maxPlayers;
    }
}

/// <summary>The Steam lobby that mirrors the Photon room (only when Steam is running).</summary>
public class SteamLobbyManager : MonoBehaviour
{
    public static SteamLobbyManager instance;
    public Steamworks.Data.Lobby currentLobby;
    public bool privateLobby = true;
    public bool lobbyLocked;
    public string lobbyRoomName = "";

    void Awake() { instance = this; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LockLobby()
    {
        lobbyLocked = true;
        if (currentLobby.Id.IsValid) currentLobby.SetJoinable(false);
    }

    /// <summary>Opens the lobby again; with _public a private lobby becomes public.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UnlockLobby(bool _public)
    {
        lobbyLocked = false;
        if (_public) privateLobby = false;
        if (currentLobby.Id.IsValid) currentLobby.SetJoinable(true);
    }

    public void SetLobbyData(string _roomName)
    {
        lobbyRoomName = _roomName ?? "";
        if (currentLobby.Id.IsValid) currentLobby.SetData("RoomName", lobbyRoomName);
    }
}

/// <summary>Network side of the statistics: syncing every stats group, upgrades and the run's level to the players.</summary>
public class PunManager : MonoBehaviourPun
{
    public static PunManager instance;
    /// <summary>Groups per ReceiveSyncData message.</summary>
    public int syncGroupsPerMessage = 8;

    void Awake() { instance = this; }

    /// <summary>Master: sends every group of StatsManager to the others (with _includeLocal, to everyone).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SyncAllDictionaries(bool _includeLocal)
    {
        if (!SemiFunc.IsMasterClient() || !StatsManager.instance) return;
        var messages = new List<Hashtable>();
        Hashtable message = new Hashtable();
        foreach (KeyValuePair<string, Dictionary<string, int>> group in StatsManager.instance.dictionaryOfDictionaries)
        {
            if (group.Value == null) continue;
            Hashtable values = new Hashtable();
            foreach (KeyValuePair<string, int> pair in group.Value) values[pair.Key] = pair.Value;
            message[group.Key] = values;
            if (message.Count >= syncGroupsPerMessage) { messages.Add(message); message = new Hashtable(); }
        }
        if (message.Count > 0 || messages.Count == 0) messages.Add(message);
        for (int i = 0; i < messages.Count; i++)
            photonView.RPC("ReceiveSyncData", _includeLocal ? RpcTarget.All : RpcTarget.Others, messages[i], i == messages.Count - 1);
    }

    /// <summary>Non-master: takes the master's groups (each group replaces the local one); the final chunk marks the stats synced.</summary>
    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ReceiveSyncData(Hashtable data, bool finalChunk, PhotonMessageInfo _info)
    {
        StatsManager stats = StatsManager.instance;
        if (!stats || data == null || PhotonNetwork.IsMasterClient) return;
        if (_info.Sender != null && !_info.Sender.IsMasterClient) return;
        foreach (System.Collections.DictionaryEntry entry in data)
        {
            if (!(entry.Key is string name) || !(entry.Value is Hashtable values)) continue;
            if (!stats.dictionaryOfDictionaries.TryGetValue(name, out Dictionary<string, int> target) || target == null)
                stats.dictionaryOfDictionaries[name] = target = new Dictionary<string, int>();
            target.Clear();
            foreach (System.Collections.DictionaryEntry pair in values)
                if (pair.Key is string key && pair.Value is int value) target[key] = value;
        }
        if (finalChunk) stats.statsSynced = true;
    }

    /// <summary>The cheat/admin upgrade command: key is Health, Stamina, ExtraJump, Speed, Strength, Range, Throw, Launch,
    /// TumbleClimb, TumbleWings, CrouchRest, DeathHeadBattery or MapPlayerCount.</summary>
    [PunRPC]
    public void TesterUpgradeCommandRPC(string steamId, string key, int amount)
    {
        switch (key)
        {
            case "Health": UpgradePlayerHealth(steamId, amount); break;
            case "Stamina": UpgradePlayerEnergy(steamId, amount); break;
            case "ExtraJump": UpgradePlayerExtraJump(steamId, amount); break;
            case "Speed": UpgradePlayerSprintSpeed(steamId, amount); break;
            case "Strength": UpgradePlayerGrabStrength(steamId, amount); break;
            case "Range": UpgradePlayerGrabRange(steamId, amount); break;
            case "Throw": UpgradePlayerThrowStrength(steamId, amount); break;
            case "Launch": UpgradePlayerTumbleLaunch(steamId, amount); break;
            case "TumbleClimb": UpgradePlayerTumbleClimb(steamId, amount); break;
            case "TumbleWings": UpgradePlayerTumbleWings(steamId, amount); break;
            case "CrouchRest": UpgradePlayerCrouchRest(steamId, amount); break;
            case "DeathHeadBattery": UpgradeDeathHeadBattery(steamId, amount); break;
            case "MapPlayerCount": UpgradeMapPlayerCount(steamId, amount); break;
        }
    }

    int Upgrade(Dictionary<string, int> group, string steamID, int value)
    {
        if (group == null || string.IsNullOrEmpty(steamID)) return 0;
        group.TryGetValue(steamID, out int level);
        level = Mathf.Max(0, level + value);
        group[steamID] = level;
        return level;
    }

    StatsManager Stats => StatsManager.instance;
    public int UpgradePlayerHealth(string _steamID, int value) => Upgrade(Stats ? Stats.playerUpgradeHealth : null, _steamID, value);
    public int UpgradePlayerEnergy(string _steamID, int value) => Upgrade(Stats ? Stats.playerUpgradeStamina : null, _steamID, value);
    public int UpgradePlayerExtraJump(string _steamID, int value) => Upgrade(Stats ? Stats.playerUpgradeExtraJump : null, _steamID, value);
    public int UpgradePlayerSprintSpeed(string _steamID, int value) => Upgrade(Stats ? Stats.playerUpgradeSpeed : null, _steamID, value);
    public int UpgradePlayerGrabStrength(string _steamID, int value) => Upgrade(Stats ? Stats.playerUpgradeStrength : null, _steamID, value);
    public int UpgradePlayerGrabRange(string _steamID, int value) => Upgrade(Stats ? Stats.playerUpgradeRange : null, _steamID, value);
    public int UpgradePlayerThrowStrength(string _steamID, int value) => Upgrade(Stats ? Stats.playerUpgradeThrow : null, _steamID, value);
    public int UpgradePlayerTumbleLaunch(string _steamID, int value) => Upgrade(Stats ? Stats.playerUpgradeLaunch : null, _steamID, value);
    public int UpgradePlayerTumbleClimb(string _steamID, int value) => Upgrade(Stats ? Stats.playerUpgradeTumbleClimb : null, _steamID, value);
    public int UpgradePlayerTumbleWings(string _steamID, int value) => Upgrade(Stats ? Stats.playerUpgradeTumbleWings : null, _steamID, value);
    public int UpgradePlayerCrouchRest(string _steamID, int value) => Upgrade(Stats ? Stats.playerUpgradeCrouchRest : null, _steamID, value);
    public int UpgradeDeathHeadBattery(string _steamID, int value) => Upgrade(Stats ? Stats.playerUpgradeDeathHeadBattery : null, _steamID, value);
    public int UpgradeMapPlayerCount(string _steamID, int value) => Upgrade(Stats ? Stats.playerUpgradeMapPlayerCount : null, _steamID, value);

    /// <summary>A non-master player learns the run's level from the master.</summary>
    [PunRPC]
    public void UpdateLevelRPC(string _levelName, int _levelsCompleted, bool _gameOver, PhotonMessageInfo _info)
    {
        if (RunManager.instance) RunManager.instance.UpdateLevel(_levelName, _levelsCompleted, _gameOver);
    }
}
