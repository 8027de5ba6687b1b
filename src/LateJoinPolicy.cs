/*
 * Pure checks that decide whether a player's late entry may proceed: whether spawned, cached and
 * valid view counts all line up, whether the current phase is enabled, whether another attempt is
 * due, whether a value changed by an exact whole amount, and whether a load acknowledgement came
 * from the expected actor. AdmissionCache is the only stateful part; it remembers the last room
 * and lobby settings written so callers can skip identical writes.
 */
using System;

namespace RepoGeral
{
    internal static class LateJoinPolicy
    {
        internal enum Phase
        {
            WaitingRoom,
            Truck,
            Shop,
            Level,
            Unsupported
        }

        internal enum Stage
        {
            WaitingAvatar,
            WaitingLoad,
            Sending,
            Sent,
            TimedOut,
            Cancelled
        }

        /// <summary>
        /// Every count must equal expected; all zeros passes when expected is 0, and a negative
        /// expected always fails.
        /// </summary>
        internal static bool CoverageMatches(int expected, int spawned, int cached, int validViews)
            => expected >= 0 && spawned == expected && cached == expected && validViews == expected;

        /// <summary>
        /// Only Shop, Truck and Level map to a flag, so WaitingRoom and Unsupported always return
        /// false.
        /// </summary>
        internal static bool PhaseAllowed(Phase phase, bool truck, bool shop, bool level)
            => phase == Phase.Shop ? shop
               : phase == Phase.Truck ? truck
               : phase == Phase.Level && level;

        /// <summary>
        /// Uses &lt;=, so retries of 2 allows attempts 0, 1 and 2; a session change or unloaded
        /// state blocks retry regardless of timing.
        /// </summary>
        internal static bool MayRetry(int attempts, int retries, float now, float due, bool sameSession, bool loaded)
            => sameSession && loaded && attempts <= retries && now >= due;

        /// <summary>
        /// Accepts only finite, non-negative values where current has not risen above original and
        /// the change is within 1e-4 of a whole number; for example 10 to 7 passes, 10 to 7.5
        /// fails, and 10 to 11 fails early.
        /// </summary>
        internal static bool ExactValueDelta(float original, float current)
        {
            if (float.IsNaN(original) || float.IsInfinity(original) ||
                float.IsNaN(current) || float.IsInfinity(current) ||
                original < 0f || current < 0f || current > original) return false;
            // The difference is taken in double so float rounding in the subtraction does not push
            // it past the tolerance.
            double delta = current - (double)original;
            return Math.Abs(delta - Math.Round(delta)) < 1e-4;
        }

        /// <summary>
        /// The expected actor must be positive and match both the sender and the avatar owner; an
        /// already-ready player is rejected so a repeated acknowledgement is ignored.
        /// </summary>
        internal static bool LoadAcknowledgement(int expectedActor, int senderActor, int avatarOwner,
            bool sameScene, bool alreadyReady)
            => sameScene && !alreadyReady && expectedActor > 0 &&
               expectedActor == senderActor && expectedActor == avatarOwner;

        /// <summary>
        /// NeedsWrite is true until Remember runs, and again after Reset; photonChanged forces a
        /// write even when every remembered value matches.
        /// </summary>
        internal sealed class AdmissionCache
        {
            private object room;
            private ulong lobby;
            private bool known, open, publicRoom, privateLobby;

            internal bool NeedsWrite(object currentRoom, ulong currentLobby, bool desiredOpen,
                bool isPublic, bool isPrivate, bool photonChanged)
                => !known || room != currentRoom || lobby != currentLobby || open != desiredOpen ||
                   publicRoom != isPublic || privateLobby != isPrivate || photonChanged;

            internal void Remember(object currentRoom, ulong currentLobby, bool desiredOpen,
                bool isPublic, bool isPrivate)
            {
                room = currentRoom;
                lobby = currentLobby;
                open = desiredOpen;
                publicRoom = isPublic;
                privateLobby = isPrivate;
                known = true;
            }

            internal void Reset()
            {
                // Clearing known is enough to force the next write; the remembered flags are left
                // as they were because NeedsWrite ignores them while known is false.
                known = false;
                room = null;
                lobby = 0UL;
            }
        }
    }
}
