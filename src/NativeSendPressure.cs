using System;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace RepoGeral;

// Controla o orçamento da fila de saída do PUN: pausa em 64 comandos e só retoma
// quando a fila permanece em até 16 comandos.
internal static class NativeSendPressure
{
    const int PauseAt = 64;
    const int ResumeAt = 16;
    static Room room;
    static int actor;
    static int lowSamples;
    static bool paused;
    static float nextLowSample;

    /// <summary>
    /// Always false unless connected and in a room with a local player, and not while the session
    /// is ending.
    /// </summary>
    internal static bool MayStart(int commands = 1)
    {
        Room current = PhotonNetwork.CurrentRoom;
        Player localPlayer = PhotonNetwork.LocalPlayer;
        if (current == null || localPlayer == null || !PhotonNetwork.InRoom ||
            !PhotonNetwork.IsConnectedAndReady || RuntimeSupport.NetworkSessionEnding)
            return false;

        // Evita reaproveitar a assinatura de uma sala ou do ator anterior.
        if (!ReferenceEquals(room, current) || actor != localPlayer.ActorNumber)
        {
            room = current;
            actor = localPlayer.ActorNumber;
            paused = false;
            lowSamples = 0;
            nextLowSample = 0f;
        }

        LoadBalancingClient network = PhotonNetwork.NetworkingClient;
        if (network == null || network.LoadBalancingPeer == null)
            return false;

        int queued = network.LoadBalancingPeer.QueuedOutgoingCommands;
        // Pausa antes que o lote inteiro ultrapasse o teto da fila.
        if (queued >= PauseAt || queued + Math.Max(1, commands) > PauseAt)
        {
            paused = true;
            lowSamples = 0;
            // The first low sample is allowed only 100 ms after the last high reading. A high
            // reading at 5.0 s allows samples at 5.1 s and 5.2 s, and sending resumes on the
            // second.
            nextLowSample = Time.unscaledTime + 0.1f;
            return false;
        }
        if (!paused)
            return true;
        // While paused, any reading above 16 restarts the sample count.
        if (queued > ResumeAt)
        {
            lowSamples = 0;
            nextLowSample = Time.unscaledTime + 0.1f;
            return false;
        }
        // Retoma só depois de duas amostras baixas espaçadas por 100 ms.
        if (Time.unscaledTime < nextLowSample)
            return false;
        nextLowSample = Time.unscaledTime + 0.1f;
        if (++lowSamples < 2)
            return false;
        paused = false;
        lowSamples = 0;
        return true;
    }

    internal static void Reset()
    {
        room = null;
        actor = lowSamples = 0;
        paused = false;
        nextLowSample = 0f;
    }
}
