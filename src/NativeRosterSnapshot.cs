/*
 * Builds a map from Photon actor number to player avatar for the current room and level. It
 * succeeds only when every listed avatar is in the level's scene and has a registered view owned
 * by a room player, and each room player has exactly one avatar. Any mismatch returns false with a
 * null map.
 */
using System.Collections.Generic;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace RepoGeral;

internal static class NativeRosterSnapshot
{
    internal static bool TryCapture(Room room, LevelGenerator level,
        out Dictionary<int, PlayerAvatar> avatars)
    {
        avatars = null;
        // Rejects a room that is not the live current room or has 0 or more than 20 players, and a
        // level that is not the active generator instance.
        if (room == null || room != PhotonNetwork.CurrentRoom ||
            room.PlayerCount < 1 || room.PlayerCount > 20 ||
            !level || level != LevelGenerator.Instance || !GameDirector.instance)
            return false;

        Dictionary<int, PlayerAvatar> captured =
            new Dictionary<int, PlayerAvatar>(room.PlayerCount);
        foreach (PlayerAvatar avatar in GameDirector.instance.PlayerList)
        {
            // Destroyed entries are skipped, but an avatar in any other scene fails the whole
            // capture.
            if (!avatar)
                continue;

            Scene scene = avatar.gameObject.scene;
            if (scene != level.gameObject.scene)
                return false;

            PhotonView view = avatar.GetComponent<PhotonView>();
            // Compara o owner vinculado ao Actor da sala com o owner da view registrada.
            if (!view || view.ViewID <= 0 || view.OwnerActorNr <= 0 ||
                view.Owner == null || room.GetPlayer(view.OwnerActorNr) != view.Owner ||
                PhotonNetwork.GetPhotonView(view.ViewID) != view ||
                captured.ContainsKey(view.OwnerActorNr))
                return false;

            // Keying by owner actor number lets the duplicate check above catch two avatars owned
            // by one player.
            captured.Add(view.OwnerActorNr, avatar);
        }

        // Cada jogador da sala precisa ter exatamente um avatar capturado.
        if (captured.Count != room.PlayerCount)
            return false;

        avatars = captured;
        return true;
    }
}
