/*
 * Patches PhotonNetwork's internal event raise with a prefix and postfix so that code sending an
 * RPC can learn whether Photon accepted it. A caller opens a Scope with Begin before sending and
 * disposes it afterwards. The prefix matches the outgoing event 200 payload against the innermost
 * open scope and passes the match to the postfix through Harmony state, and the postfix counts
 * observations and accepted results. Separately, on the host, room-cached broadcasts of three
 * scene-generation methods are reported to the callback given to Initialize. Initialize must
 * succeed before Begin.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace RepoGeral;

// Observa o retorno do envio nativo de RPC. Um destino aceito é contado no escopo ativo
// e os envios bufferizados do host são repassados ao callback registrado.
internal static class NativeRpcEnqueue
{
    internal static bool Available { get; private set; }
    internal static bool BufferedObservationFailed { get; private set; }
    [ThreadStatic]
    static Scope current;

    /// <summary>
    /// Scopes form a per-thread stack through previous: the constructor pushes and Dispose pops.
    /// Scopes should therefore be disposed in reverse order of creation, as a using block does.
    /// </summary>
    internal sealed class Scope : IDisposable
    {
        internal readonly PhotonView View;
        internal readonly Player Peer;
        internal readonly string Method;
        internal readonly object[] Arguments;
        readonly Scope previous;
        internal int Observed;
        internal int Accepted;
        internal bool Faulted;

        /// <summary>
        /// A send counts as enqueued only when exactly one matching raise was seen and it returned
        /// true. Zero matches, two matches (Observed 2, Accepted 2) or a fault all give false.
        /// </summary>
        internal bool Enqueued => !Faulted && Observed == 1 && Accepted == 1;

        internal Scope(PhotonView view, Player peer, string method, object[] arguments)
        {
            View = view;
            Peer = peer;
            Method = method;
            Arguments = arguments;
            previous = current;
            current = this;
        }

        public void Dispose()
        {
            // Disposing a scope that is not the innermost leaves current untouched and marks this
            // scope faulted, so Enqueued reports false.
            if (current == this)
                current = previous;
            else
                Faulted = true;
        }
    }

    static FieldInfo shortcuts;
    static Action<PhotonView, string, bool> bufferedResult;

    internal static void Initialize(Harmony harmony, Action<PhotonView, string, bool> onBufferedResult)
    {
        // Available stays false until both the member checks and the patch succeed, so a throw
        // here leaves Begin refusing scopes.
        Available = false;
        current = null;
        BufferedObservationFailed = false;
        bufferedResult = onBufferedResult;

        MethodInfo raise = AccessTools.Method(typeof(PhotonNetwork), "RaiseEventInternal",
            new[] { typeof(byte), typeof(object), typeof(RaiseEventOptions), typeof(SendOptions) });
        shortcuts = AccessTools.Field(typeof(PhotonNetwork), "rpcShortcuts");
        // Signatures are checked before patching, so a member with a different shape throws
        // instead of being patched.
        if (raise == null || !raise.IsStatic ||
            raise.ReturnType != typeof(bool) ||
            shortcuts == null || !shortcuts.IsStatic ||
            shortcuts.FieldType != typeof(Dictionary<string, int>))
            throw new MissingMethodException("Retorno do envio nativo de RPC indisponível.");

        // Priority.Last makes this postfix run after other postfixes, so __result reflects their
        // changes.
        harmony.Patch(raise,
            prefix: new HarmonyMethod(typeof(NativeRpcEnqueue), nameof(BeforeRaise)),
            postfix: new HarmonyMethod(typeof(NativeRpcEnqueue), nameof(AfterRaise)) { priority = Priority.Last });
        Available = true;
    }

    internal static Scope Begin(PhotonView view, Player peer, string method, object[] arguments)
    {
        // Begin throws when Initialize did not complete, so no scope is opened that could never be
        // matched.
        if (!Available)
            throw new InvalidOperationException("Observação do envio nativo indisponível.");
        return new Scope(view, peer, method, arguments);
    }

    internal static void ResetScene()
    {
        // Only the buffered failure flag is cleared; open scopes and the callback are kept.
        BufferedObservationFailed = false;
    }

    internal static void Shutdown()
    {
        Available = false;
        current = null;
        bufferedResult = null;
        shortcuts = null;
        BufferedObservationFailed = false;
    }

    struct Observation
    {
        internal Scope Scoped;
        internal PhotonView View;
        internal string Method;
    }

    static bool MethodMatches(Hashtable data, string method)
    {
        // When key 5 is present, the method is identified by its byte code from the shortcut
        // table. A name missing from the table never matches. Otherwise key 3 is compared by name.
        if (data.ContainsKey((byte)5))
        {
            // A key 5 value that is not a byte never matches.
            if (!(data[(byte)5] is byte code))
                return false;
            // The shortcut table is read by reflection on each call, so a null or differently
            // typed value simply means no match.
            if (!(shortcuts.GetValue(null) is Dictionary<string, int> table))
                return false;
            // For example, if the table maps the method to 7 and key 5 holds byte 7, it matches;
            // if the table lacks the name, it does not.
            return table.TryGetValue(method, out int expected) && expected == code;
        }

        return data[(byte)3] as string == method;
    }

    static bool PrefixMatches(Hashtable data, PhotonView view)
    {
        // A view without a positive Prefix must send without key 1. Otherwise key 1 must be a
        // short equal to the Prefix, so a boxed int of the same value fails.
        if (view.Prefix <= 0)
            return !data.ContainsKey((byte)1);
        return data[(byte)1] is short prefix && prefix == view.Prefix;
    }

    static void BeforeRaise(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions,
        SendOptions sendOptions, out Observation __state)
    {
        __state = default;
        // Only reliable sends of event code 200 with options are inspected. Anything else leaves
        // __state at its default, so the postfix does nothing.
        if (!Available || eventCode != 200 || raiseEventOptions == null || !sendOptions.Reliability)
            return;

        Scope scoped = current;
        // Buffered reporting applies only when this client is master and host, and the event is
        // added to the room cache for all actors in interest group 0.
        bool markBuffered = bufferedResult != null && PhotonNetwork.IsMasterClient &&
            RuntimeSupport.IsHost && raiseEventOptions.CachingOption == EventCaching.AddToRoomCache &&
            raiseEventOptions.TargetActors == null && raiseEventOptions.InterestGroup == 0;
        if (scoped == null && !markBuffered)
            return;

        try
        {
            // A payload lacking an int view ID at key 0 or an int at key 2 is ignored without
            // faulting the scope.
            if (!(eventContent is Hashtable data) || !(data[(byte)0] is int viewId) ||
                !(data[(byte)2] is int))
                return;

            // O escopo só conta o envio quando o destino é exatamente o peer capturado e a
            // assinatura casa com ViewID, Prefix, método e argumentos enviados.
            if (scoped != null && scoped.View && scoped.Peer != null &&
                scoped.View.ViewID == viewId && PhotonNetwork.GetPhotonView(viewId) == scoped.View &&
                PrefixMatches(data, scoped.View) && MethodMatches(data, scoped.Method) &&
                raiseEventOptions.CachingOption == EventCaching.DoNotCache &&
                raiseEventOptions.TargetActors != null && raiseEventOptions.TargetActors.Length == 1 &&
                raiseEventOptions.TargetActors[0] == scoped.Peer.ActorNumber &&
                raiseEventOptions.InterestGroup == 0 &&
                (scoped.Arguments is { Length: > 0 }
                    ? ReferenceEquals(data[(byte)4], scoped.Arguments)
                    : !data.ContainsKey((byte)4)))
                __state.Scoped = scoped;

            // Scope matching and buffered reporting are independent, so one event can fill both
            // parts of __state.
            if (!markBuffered)
                return;

            // Apenas os métodos bufferizáveis da geração de cena são repassados ao callback.
            string cachedMethod = MethodMatches(data, "PrefabsLoadRPC") ? "PrefabsLoadRPC" :
                MethodMatches(data, "ModuleConnectionSetRPC") ? "ModuleConnectionSetRPC" :
                MethodMatches(data, "ModuleConnectionSetMegaRPC") ? "ModuleConnectionSetMegaRPC" : null;
            if (cachedMethod == null)
                return;

            // The view is looked up from the serialized ID, not from a scope, and must carry the
            // prefix that was sent.
            PhotonView serialized = PhotonNetwork.GetPhotonView(viewId);
            if (!serialized || !PrefixMatches(data, serialized))
                return;
            __state.View = serialized;
            __state.Method = cachedMethod;
        }
        catch
        {
            // An exception while inspecting faults the open scope. For a buffered candidate it
            // also sets BufferedObservationFailed until ResetScene, Initialize or Shutdown clears
            // it.
            if (scoped != null)
                scoped.Faulted = true;
            if (markBuffered)
                BufferedObservationFailed = true;
        }
    }

    static void AfterRaise(bool __result, Observation __state)
    {
        if (__state.Scoped != null)
        {
            // Observed counts every matching raise, accepted or not, so a refused send leaves
            // Observed 1, Accepted 0 and Enqueued false.
            __state.Scoped.Observed++;
            if (__result)
                __state.Scoped.Accepted++;
        }

        if (__state.Method == null || bufferedResult == null)
            return;
        try
        {
            // The callback receives the raise result. An exception from it is swallowed and
            // recorded in BufferedObservationFailed.
            bufferedResult(__state.View, __state.Method, __result);
        }
        catch
        {
            BufferedObservationFailed = true;
        }
    }
}
