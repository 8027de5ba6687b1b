// Stand-in for the game's run flow: RunManager (+ ChangeLevelType), ReloadScene, DataDirector and LoadingUI.
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using ExitGames.Client.Photon;
using Hashtable = ExitGames.Client.Photon.Hashtable;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// Keeps the run: the level kinds, the current level and how many were completed. ChangeLevel picks the next level,
/// announces it (UpdateLevel, and to the other players), loads the "Reload" scene, whose ReloadScene then loads "Main",
/// where LevelGenerator builds the new level. The handoff lasts from ChangeLevel until the new level is generated.
/// </summary>
public class RunManager : MonoBehaviour
{
    public enum ChangeLevelType { Normal, RunLevel, Tutorial, LobbyMenu, MainMenu, Shop, Lobby, Recording, Arena }

    public static RunManager instance;
    public List<Level> levels = new List<Level>();
    public List<Level> levelShop = new List<Level>();
    public List<Level> levelArena = new List<Level>();
    public Level levelCurrent;
    public Level levelPrevious;
    public Level levelLobby;
    public Level levelLobbyMenu;
    public Level levelMainMenu;
    public Level levelSplashScreen;
    public Level levelTutorial;
    public int levelsCompleted;
    public bool restarting;
    public bool restartingDone;
    public bool lobbyJoin;
    public bool gameOver;
    public string reloadSceneName = "Reload";
    public string levelSceneName = "Main";
    public float connectTimeout = 5f;
    bool handoffActive, handoffCancelling, connecting;

    /// <summary>From ChangeLevel until the next level is generated.</summary>
    public bool SceneHandoffActive => handoffActive;
    /// <summary>The handoff is being abandoned (the room is being left).</summary>
    public bool SceneHandoffCancelling => handoffCancelling;
    public bool Connecting => connecting;

    void Awake() { instance = this; }

    public IEnumerable<Level> AllLevels()
    {
        foreach (Level level in new[] { levelMainMenu, levelLobbyMenu, levelLobby, levelSplashScreen, levelTutorial }) if (level) yield return level;
        foreach (List<Level> list in new[] { levels, levelShop, levelArena }) foreach (Level level in list) if (level) yield return level;
    }

    /// <summary>
    /// Master / single player: moves the run on. Failed → arena (game over). Otherwise by type, or, for Normal, after a
    /// completed level: level → shop → truck → next level (lobby menu → truck); not completed → the same level again.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ChangeLevel(bool _completedLevel, bool _levelFailed, ChangeLevelType _changeLevelType = ChangeLevelType.Normal)
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer() || restarting) return;
        Level next = NextLevel(_completedLevel, _levelFailed, _changeLevelType);
        if (!next) { Debug.LogWarning("RunManager: no level to change to."); return; }
        if (_levelFailed)
        {
            gameOver = true;
            if (DataDirector.instance) DataDirector.instance.SaveDeleteCheck();
        }
        UpdateLevel(next.name, levelsCompleted, gameOver);
        if (SemiFunc.IsMultiplayer() && PunManager.instance) PunManager.instance.photonView.RPC("UpdateLevelRPC", RpcTarget.Others, next.name, levelsCompleted, gameOver);
        if (next == levelLobby && StatsManager.instance && !string.IsNullOrEmpty(StatsManager.instance.saveFileCurrent) && SaveAllowed()) StatsManager.instance.SaveFileSave();
        restarting = true;
        restartingDone = false;
        handoffActive = true;
        handoffCancelling = false;
        if (LoadingUI.instance) LoadingUI.instance.StartLoading();
        if (_changeLevelType == ChangeLevelType.LobbyMenu && !PhotonNetwork.InRoom && GameManager.instance && GameManager.instance.connectRandom) StartCoroutine(Connect());
        LoadScene(reloadSceneName);
    }

    Level NextLevel(bool completed, bool failed, ChangeLevelType type)
    {
        if (failed) return levelArena.Count > 0 ? levelArena[0] : levelMainMenu;
        switch (type)
        {
            case ChangeLevelType.LobbyMenu: return levelLobbyMenu;
            case ChangeLevelType.MainMenu: return levelMainMenu;
            case ChangeLevelType.Shop: return levelShop.Count > 0 ? levelShop[0] : null;
            case ChangeLevelType.Lobby: return levelLobby;
            case ChangeLevelType.Arena: return levelArena.Count > 0 ? levelArena[0] : null;
            case ChangeLevelType.Tutorial: return levelTutorial;
            case ChangeLevelType.RunLevel: return PickRunLevel();
        }
        if (!completed) return levelCurrent ? levelCurrent : levelMainMenu;
        if (SemiFunc.RunIsLevel()) { levelsCompleted++; return levelShop.Count > 0 ? levelShop[0] : levelLobby; }
        if (SemiFunc.RunIsShop() || SemiFunc.RunIsLobbyMenu()) return levelLobby;
        if (SemiFunc.RunIsLobby()) return PickRunLevel();
        if (SemiFunc.RunIsArena()) { ResetProgress(); return PhotonNetwork.InRoom ? levelLobbyMenu : levelMainMenu; }
        return levelLobby ? levelLobby : levelMainMenu;
    }

    /// <summary>The run level the master plays next.</summary>
    public Level PickRunLevel()
    {
        if (levels.Count == 0) return null;
        if (levels.Count == 1) return levels[0];
        int index = levelsCompleted % levels.Count;
        if (levels[index] == levelPrevious) index = (index + 1) % levels.Count;
        return levels[index];
    }

    bool SaveAllowed() => !SemiFunc.IsMultiplayer() || (GameManager.instance && StatsManager.instance.savedLobbyTypes.Contains(GameManager.instance.lobbyType));

    /// <summary>Every player: the run's current level and progress.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateLevel(string _levelName, int _levelsCompleted, bool _gameOver)
    {
        foreach (Level level in AllLevels())
        {
            if (level.name != _levelName) continue;
            if (levelCurrent != level) levelPrevious = levelCurrent;
            levelCurrent = level;
            break;
        }
        levelsCompleted = _levelsCompleted;
        gameOver = _gameOver;
        if (StatsManager.instance) StatsManager.instance.runStats["level"] = _levelsCompleted;
    }

    /// <summary>A new run: no level completed and empty statistics.</summary>
    public void ResetProgress()
    {
        levelsCompleted = 0;
        gameOver = false;
        if (StatsManager.instance) StatsManager.instance.ResetAllStats();
    }

    /// <summary>Called by ReloadScene: the level scene loads.</summary>
    public void LoadLevelScene()
    {
        restarting = false;
        restartingDone = true;
        LoadScene(levelSceneName);
    }

    void LoadScene(string sceneName)
    {
        if (PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient && PhotonNetwork.CurrentRoom != null)
            PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { { "curScn", sceneName } });
        SceneManager.LoadScene(sceneName);
    }

    /// <summary>Called when the new level is generated.</summary>
    public void SceneHandoffFinished()
    {
        handoffActive = false;
        handoffCancelling = false;
    }

    /// <summary>Leaving the room: any handoff is abandoned and the main menu loads.</summary>
    public void LeaveToMainMenu()
    {
        if (handoffActive) handoffCancelling = true;
        restarting = false;
        ResetProgress();
        UpdateLevel(levelMainMenu ? levelMainMenu.name : "", 0, false);
        handoffActive = true;
        if (LoadingUI.instance) LoadingUI.instance.StartLoading();
        LoadScene(reloadSceneName);
    }

    /// <summary>From the main menu to the lobby menu with a new room: connect, then create the room named by DataDirector.</summary>
    IEnumerator Connect()
    {
        connecting = true;
        float deadline = Time.realtimeSinceStartup + connectTimeout;
        if (!PhotonNetwork.IsConnected) PhotonNetwork.ConnectUsingSettings();
        while (!PhotonNetwork.IsConnectedAndReady && Time.realtimeSinceStartup < deadline) yield return null;
        string name = DataDirector.instance && !string.IsNullOrEmpty(DataDirector.instance.networkServerName) ? DataDirector.instance.networkServerName : "Room";
        bool visible = GameManager.instance && GameManager.instance.lobbyType == GameManager.LobbyTypes.Public;
        var options = new RoomOptions
        {
            MaxPlayers = GameManager.instance ? GameManager.instance.maxPlayers : 6,
            IsVisible = visible,
            CustomRoomProperties = new Hashtable { { "server_name", name }, { "curScn", reloadSceneName } }
        };
        if (PhotonNetwork.IsConnectedAndReady) PhotonNetwork.CreateRoom(System.Guid.NewGuid().ToString("N"), options);
        while (!PhotonNetwork.InRoom && Time.realtimeSinceStartup < deadline) yield return null;
        connecting = false;
    }
}

/// <summary>The "Reload" scene between levels: once its minimum time passed, the handoff is set up and every player is
/// ready, the master loads the level scene.</summary>
public class ReloadScene : MonoBehaviourPun
{
    public bool Restarting = true;
    public float minTime = 0.1f;
    public List<int> playersReady = new List<int>();
    bool loading;

    bool readySent;

    void Start() { Restarting = false; }

    /// <summary>Once in this scene (and in the room, if any), the local player reports to the master.</summary>
    void ReportReady()
    {
        if (readySent || !SemiFunc.IsMultiplayer()) return;
        readySent = true;
        if (PhotonNetwork.IsMasterClient) PlayerReadyRPC(new PhotonMessageInfo(PhotonNetwork.LocalPlayer, PhotonNetwork.ServerTimestamp, photonView));
        else photonView.RPC("PlayerReadyRPC", RpcTarget.MasterClient);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update()
    {
        ReportReady();
        if (minTime > 0f) { minTime = Mathf.Max(0f, minTime - Time.deltaTime); return; }
        if (loading || !SemiFunc.IsMasterClientOrSingleplayer() || !HandoffSetup() || !AllPlayersReady()) return;
        loading = true;
        RunManager.instance.LoadLevelScene();
    }

    /// <summary>The next level is known and no connection is pending.</summary>
    public bool HandoffSetup() => !Restarting && RunManager.instance && RunManager.instance.levelCurrent && !RunManager.instance.Connecting;

    /// <summary>Every player in the room reported from this scene (always true alone).</summary>
    public bool AllPlayersReady()
    {
        if (!SemiFunc.IsMultiplayer() || PhotonNetwork.CurrentRoom == null) return true;
        foreach (Player player in PhotonNetwork.CurrentRoom.Players.Values)
            if (!playersReady.Contains(player.ActorNumber)) return false;
        return true;
    }

    [PunRPC]
    public void PlayerReadyRPC(PhotonMessageInfo _info)
    {
        if (_info.Sender != null && !playersReady.Contains(_info.Sender.ActorNumber)) playersReady.Add(_info.Sender.ActorNumber);
    }
}

/// <summary>Persistent settings of a session: the public room name, and the lost-run save deletion.</summary>
public class DataDirector : MonoBehaviour
{
    public static DataDirector instance;
    public string networkServerName = "";

    void Awake() { instance = this; }

    /// <summary>After a lost run the master deletes the run's save.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveDeleteCheck()
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer() || !RunManager.instance || !RunManager.instance.gameOver || !StatsManager.instance) return;
        StatsManager.instance.SaveFileDelete(StatsManager.instance.saveFileCurrent);
    }
}

/// <summary>The loading screen: shown from a level change until the new level's intro animation ends, which tells
/// everyone (PlayerAvatar.LoadingLevelAnimationCompleted) that the local player sees the level.</summary>
public class LoadingUI : MonoBehaviour
{
    public static LoadingUI instance;
    public bool levelAnimationStarted;
    public bool levelAnimationCompleted;
    public float levelAnimationDuration = 0.5f;
    float timer;

    void Awake() { instance = this; }

    public void StartLoading()
    {
        levelAnimationStarted = false;
        levelAnimationCompleted = false;
        gameObject.SetActive(true);
    }

    public void LevelAnimationStart()
    {
        if (!gameObject.activeSelf) gameObject.SetActive(true);
        levelAnimationStarted = true;
        levelAnimationCompleted = false;
        timer = levelAnimationDuration;
    }

    void Update()
    {
        if (!levelAnimationStarted || levelAnimationCompleted) return;
        timer -= Time.deltaTime;
        if (timer > 0f) return;
        levelAnimationCompleted = true;
        if (PlayerAvatar.instance && !PlayerAvatar.instance.levelAnimationCompleted) PlayerAvatar.instance.LoadingLevelAnimationCompleted();
        gameObject.SetActive(false);
    }
}
