// Stand-in for the game's static helper class SemiFunc: network mode, run/level checks, player lookups, input, saves.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

public static class SemiFunc
{
    /// <summary>One colour slot per value (PlayerCosmetics.colorsEquipped has this many entries).</summary>
    public enum CosmeticType { Head, Body, ArmLeft, ArmRight, LegLeft, LegRight }

    // ---- network mode ----
    public static bool IsMultiplayer() => GameManager.Multiplayer();
    public static bool IsMasterClient() => IsMultiplayer() && PhotonNetwork.IsMasterClient;
    public static bool IsMasterClientOrSingleplayer() => !IsMultiplayer() || PhotonNetwork.IsMasterClient;

    /// <summary>True when an RPC really came from the master client (always true in single player).</summary>
    public static bool MasterOnlyRPC(PhotonMessageInfo _info)
    {
        if (!IsMultiplayer()) return true;
        return _info.Sender != null && _info.Sender.IsMasterClient;
    }

    // ---- run / level ----
    static Level Current => RunManager.instance ? RunManager.instance.levelCurrent : null;
    public static bool IsMainMenu() => RunManager.instance && Current && Current == RunManager.instance.levelMainMenu;
    public static bool IsSplashScreen() => RunManager.instance && Current && Current == RunManager.instance.levelSplashScreen;
    public static bool RunIsLobbyMenu() => RunManager.instance && Current && Current == RunManager.instance.levelLobbyMenu;
    public static bool RunIsLobby() => RunManager.instance && Current && Current == RunManager.instance.levelLobby;
    public static bool RunIsShop() => IsLevelShop(Current);
    public static bool RunIsArena() => RunManager.instance && Current && RunManager.instance.levelArena.Contains(Current);
    public static bool RunIsLevel() => RunIsLevel(Current);
    public static bool RunIsLevel(Level _level) => RunManager.instance && _level && RunManager.instance.levels.Contains(_level);
    public static bool IsCurrentLevel(Level _levelCurrent, Level _level) => _levelCurrent && _level && _levelCurrent == _level;
    public static bool IsLevelShop(Level _level) => RunManager.instance && _level && RunManager.instance.levelShop.Contains(_level);
    /// <summary>Main menu, lobby menu (waiting room) and splash screen: levels without a run in progress.</summary>
    public static bool MenuLevel() => IsMainMenu() || RunIsLobbyMenu() || IsSplashScreen();

    // ---- players ----
    public static List<PlayerAvatar> PlayerGetList() => GameDirector.instance ? GameDirector.instance.PlayerList : new List<PlayerAvatar>();
    public static string PlayerGetSteamID(PlayerAvatar _player) => _player ? _player.steamID : null;
    public static string PlayerGetName(PlayerAvatar _player) => _player ? _player.playerName : null;

    public static PlayerAvatar PlayerAvatarGetFromPhotonID(int _photonID)
    {
        foreach (PlayerAvatar player in PlayerGetList())
            if (player && player.photonView && player.photonView.ViewID == _photonID) return player;
        return null;
    }

    public static PlayerAvatar PlayerAvatarGetFromPhotonPlayer(Player _photonPlayer)
    {
        if (_photonPlayer == null) return null;
        foreach (PlayerAvatar player in PlayerGetList())
            if (player && player.photonView && player.photonView.Owner == _photonPlayer) return player;
        return null;
    }

    /// <summary>Whether the player can be seen from a start position: in range and no vision obstruction between.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool PlayerVisionCheckPosition(Vector3 _startPosition, Vector3 _endPosition, float _range, PlayerAvatar _player, bool _previouslySeen)
    {
        if (!_player || _player.isDisabled) return false;
        Vector3 direction = _endPosition - _startPosition;
        float distance = direction.magnitude;
        if (distance > _range) return false;
        if (distance < 0.01f) return true;
        return !Physics.Raycast(_startPosition, direction / distance, out RaycastHit hit, distance, LayerMaskGetVisionObstruct(), QueryTriggerInteraction.Ignore)
            || hit.collider.GetComponentInParent<PlayerAvatar>() == _player;
    }

    // ---- world ----
    public static Camera MainCamera() => GameDirector.instance && GameDirector.instance.MainCamera ? GameDirector.instance.MainCamera : Camera.main;
    /// <summary>Layers that block sight and that floors/walls live on: Default.</summary>
    public static LayerMask LayerMaskGetVisionObstruct() => (LayerMask)(1 << 0);

    public static List<LevelPoint> LevelPointsGetAll() => LevelGenerator.Instance ? LevelGenerator.Instance.LevelPathPoints : new List<LevelPoint>();

    public static LevelPoint LevelPointGetClosest(Vector3 _position)
    {
        LevelPoint best = null;
        float bestDistance = float.MaxValue;
        foreach (LevelPoint point in LevelPointsGetAll())
        {
            if (!point) continue;
            float distance = (point.transform.position - _position).sqrMagnitude;
            if (distance < bestDistance) { bestDistance = distance; best = point; }
        }
        return best;
    }

    public static LevelPoint LevelPointsGetClosestToLocalPlayer() =>
        PlayerAvatar.instance ? LevelPointGetClosest(PlayerAvatar.instance.transform.position) : null;

    /// <summary>Recomputes the shop's total cost from the priced items that are inside a shop extraction area.</summary>
    public static void ShopUpdateCost()
    {
        int total = 0;
        foreach (ExtractionPoint point in Object.FindObjectsByType<ExtractionPoint>(FindObjectsSortMode.None))
            if (point && point.isShop) total += point.ShoppingCost();
        if (RoundDirector.instance) RoundDirector.instance.shopCost = total;
    }

    // ---- input ----
    public static bool InputDown(InputKey _key) => InputManager.instance && InputManager.instance.KeyDown(_key);
    public static bool InputHold(InputKey _key) => InputManager.instance && InputManager.instance.KeyHold(_key);

    // ---- stats and saves ----
    /// <summary>The master sends every stats dictionary to the other players.</summary>
    public static void StatSyncAll()
    {
        if (IsMasterClient() && PunManager.instance) PunManager.instance.SyncAllDictionaries(false);
    }
    public static int StatGetRunCurrency() => StatsManager.instance ? StatsManager.instance.GetRunStatCurrency() : 0;
    public static void SaveFileLoad(string _saveFileName, List<string> _saveFileBackups) { if (StatsManager.instance) StatsManager.instance.LoadGame(_saveFileName, _saveFileBackups); }
    public static void SaveFileCreate() { if (StatsManager.instance) StatsManager.instance.SaveFileCreate(); }
    public static void SaveFileSave() { if (StatsManager.instance) StatsManager.instance.SaveFileSave(); }
}
