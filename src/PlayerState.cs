/*
 * Reads private player health and death fields through reflection handles cached once, returning 0
 * or false whenever the player, its health component or the field lookup is missing. ChatOpen
 * reports whether chat is active or possessed.
 */
using HarmonyLib;
using Photon.Pun;
using System.Reflection;
using UnityEngine;

namespace RepoGeral;

internal static class PlayerState
{
    private static readonly FieldInfo Health = AccessTools.Field(typeof(PlayerHealth), "health");
    private static readonly FieldInfo Maximum = AccessTools.Field(typeof(PlayerHealth), "maxHealth");
    private static readonly FieldInfo Dead = AccessTools.Field(typeof(PlayerAvatar), "deadSet");
    internal static int CurrentHealth(PlayerAvatar player) => player && player.playerHealth && Health != null ? (int)Health.GetValue(player.playerHealth) : 0;
    internal static int MaximumHealth(PlayerAvatar player) => player && player.playerHealth && Maximum != null ? (int)Maximum.GetValue(player.playerHealth) : 0;
    /// <summary>
    /// If the deadSet field is not found, every player counts as alive.
    /// </summary>
    internal static bool IsDead(PlayerAvatar player) => player && Dead != null && (bool)Dead.GetValue(player);
    internal static bool ChatOpen() => ChatManager.instance && (ChatManager.instance.StateIsActive() || ChatManager.instance.StateIsPossessed());
}
