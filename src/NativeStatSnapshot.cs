/*
 * Splits per-group integer statistics into Photon Hashtable payloads and leaves out ledger groups.
 * It can do this all at once or one payload per call. Build walks the dictionaries in a single
 * pass and starts a new payload after every fourth group. Cursor captures the eligible group names
 * when it is constructed. Each TrySendNext call then looks those names up in the dictionaries
 * passed to it and packs groups under a group count and an estimated byte budget. It hands the
 * payload to a callback and advances past those groups only once the callback returns.
 */
using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace RepoGeral
{
    internal static class NativeStatSnapshot
    {
        /// <summary>
        /// Always returns at least one payload, because empty input, or input holding only ledger
        /// groups, yields a single empty Hashtable. Each group's statistics are copied into a fresh
        /// Hashtable keyed by statistic name, so the result shares no tables with the input.
        /// Example: six eligible groups give payloads of four and two groups. Exactly four groups
        /// give one payload, because the full one is added inside the loop and the empty remainder
        /// is not.
        /// </summary>
        internal static List<Hashtable> Build(
            IDictionary<string, Dictionary<string, int>> dictionaries)
        {
            if (dictionaries == null)
            {
                throw new ArgumentNullException(nameof(dictionaries));
            }

            var payloads = new List<Hashtable>();
            var payload = new Hashtable();
            foreach (KeyValuePair<string, Dictionary<string, int>> dictionary in dictionaries)
            {
                // Ledger groups are kept out of the native snapshot.
                if (TeamUpgradeSharing.IsLedgerGroup(dictionary.Key))
                {
                    continue;
                }
                // A null group name or a null statistics dictionary aborts the whole build, so no
                // partial list is ever returned.
                if (dictionary.Key == null || dictionary.Value == null)
                {
                    throw new InvalidOperationException(
                        "Grupo de estatísticas nativas incompleto.");
                }

                var entries = new Hashtable();
                foreach (KeyValuePair<string, int> statistic in dictionary.Value)
                {
                    if (statistic.Key == null)
                    {
                        throw new InvalidOperationException(
                            "Chave de estatística nativa ausente.");
                    }

                    entries[statistic.Key] = statistic.Value;
                }
                payload[dictionary.Key] = entries;

                // Start a new payload once the group limit is reached. A
                // group is never split across payloads.
                if (payload.Count >= 4)
                {
                    payloads.Add(payload);
                    payload = new Hashtable();
                }
            }

            if (payload.Count > 0 || payloads.Count == 0)
            {
                payloads.Add(payload);
            }
            return payloads;
        }

        /// <summary>
        /// Sends a fixed, ordered set of group names across several calls. Names are captured once,
        /// so a group added to the source later is never sent. A name removed from the source makes
        /// TrySendNext throw when that name is reached. The sending flag rejects a call made while
        /// another TrySendNext on the same cursor is still running, such as one from inside the
        /// send callback.
        /// </summary>
        internal sealed class Cursor
        {
            private const int MaximumGroupsPerPayload = 4;
            /// <summary>
            /// Upper bound on one payload's estimated size; a smaller maxEstimatedBytes can lower
            /// it but never raise it.
            /// </summary>
            private const long PayloadBudget = 12288L;
            private readonly string[] groups;
            /// <summary>
            /// Index of the first group not yet sent; it moves forward only after send returns.
            /// </summary>
            private int nextGroup;
            /// <summary>
            /// Set once the payload holding the last group has been sent; with zero groups that is
            /// the first, empty payload.
            /// </summary>
            private bool complete;
            private bool sending;

            internal Cursor(IDictionary<string, Dictionary<string, int>> dictionaries)
            {
                if (dictionaries == null)
                {
                    throw new ArgumentNullException(nameof(dictionaries));
                }

                var groups = new List<string>(dictionaries.Count);
                foreach (var dictionary in dictionaries)
                {
                    if (TeamUpgradeSharing.IsLedgerGroup(dictionary.Key))
                    {
                        continue;
                    }
                    if (dictionary.Key == null)
                    {
                        throw new InvalidOperationException(
                            "Nome de grupo nativo ausente.");
                    }
                    groups.Add(dictionary.Key);
                }
                // Order is the dictionary's enumeration order at construction time; every later
                // call follows this array, not the dictionary's current order.
                this.groups = groups.ToArray();
            }

            internal bool IsComplete { get { return complete; } }
            internal int RemainingGroups { get { return groups.Length - nextGroup; } }

            // Build and send one bounded payload. The cursor advances only
            // after the callback returns, so an exception cannot imply that
            // an unsent dictionary reached remote clients.
            internal bool TrySendNext(
                IDictionary<string, Dictionary<string, int>> dictionaries,
                Action<Hashtable, bool> send,
                out long estimatedBytes,
                long maxEstimatedBytes = PayloadBudget)
            {
                // estimatedBytes stays 0 when the cursor is already complete and nothing is sent.
                estimatedBytes = 0L;
                if (complete)
                {
                    return false;
                }
                if (dictionaries == null)
                {
                    throw new ArgumentNullException(nameof(dictionaries));
                }
                if (send == null)
                {
                    throw new ArgumentNullException(nameof(send));
                }
                if (sending)
                {
                    throw new InvalidOperationException(
                        "Envio de estatísticas já em andamento.");
                }

                // Set before any work and cleared in finally, so an exception from lookup,
                // building or the callback leaves the cursor usable with nextGroup unchanged. The
                // next call then retries the same groups.
                sending = true;
                try
                {
                    var payload = new Hashtable();
                    // 64 bytes are charged up front for the payload itself. Each group costs 32
                    // plus the UTF-8 length of its name, and each statistic costs 24 plus the
                    // UTF-8 length of its key.
                    long payloadBytes = 64L;
                    // Clamps the budget to the range 64 to 12288, so a larger maxEstimatedBytes is
                    // ignored. Example: maxEstimatedBytes of 10 becomes 64. After the first group
                    // payloadBytes is already at or over that budget, so every payload carries
                    // exactly one group.
                    long wireBudget = Math.Max(
                        64L, Math.Min(PayloadBudget, maxEstimatedBytes));
                    int added = 0;
                    while (nextGroup + added < groups.Length
                        && added < MaximumGroupsPerPayload)
                    {
                        string groupName = groups[nextGroup + added];
                        Dictionary<string, int> dictionary;
                        if (!dictionaries.TryGetValue(groupName, out dictionary)
                            || dictionary == null)
                        {
                            throw new InvalidOperationException(
                                "Grupo de estatísticas nativas indisponível.");
                        }

                        long groupBytes =
                            32L + System.Text.Encoding.UTF8.GetByteCount(groupName);
                        // The first group of a payload is always taken whatever its size, so every
                        // call makes progress even when one group alone exceeds the budget. For
                        // later groups, this pre-check uses only the 24-byte floor per statistic
                        // to reject a clearly oversized group before enumerating it.
                        if (added > 0
                            && payloadBytes + groupBytes + 24L * dictionary.Count
                                > wireBudget)
                        {
                            break;
                        }

                        // Only the first group's table is built while counting. Later groups are
                        // counted first and copied only if they fit, so a group that ends the
                        // payload is not copied for nothing.
                        Hashtable entries = added == 0
                            ? new Hashtable(dictionary.Count)
                            : null;
                        foreach (KeyValuePair<string, int> statistic in dictionary)
                        {
                            if (statistic.Key == null)
                            {
                                throw new InvalidOperationException(
                                    "Chave de estatística nativa ausente.");
                            }
                            // Example: a group "abc" with keys "x" and "yy" costs 32+3 + (24+1) +
                            // (24+2) = 86, so a payload holding only that group is estimated at
                            // 150 bytes.
                            groupBytes += 24L + System.Text.Encoding.UTF8
                                .GetByteCount(statistic.Key);
                            if (entries != null)
                            {
                                entries[statistic.Key] = statistic.Value;
                            }
                        }
                        // The exact estimate decides here; a group that does not fit stays at
                        // index nextGroup + added for the next call.
                        if (added > 0 && payloadBytes + groupBytes > wireBudget)
                        {
                            break;
                        }
                        if (entries == null)
                        {
                            entries = new Hashtable(dictionary.Count);
                            foreach (KeyValuePair<string, int> statistic in dictionary)
                            {
                                entries[statistic.Key] = statistic.Value;
                            }
                        }
                        payload[groupName] = entries;
                        payloadBytes += groupBytes;
                        added++;
                        // Reaching the budget exactly also closes the payload.
                        if (payloadBytes >= wireBudget)
                        {
                            break;
                        }
                    }

                    // final is true when this payload includes the last remaining group, and it is
                    // passed to send alongside the payload.
                    bool final = nextGroup + added == groups.Length;
                    estimatedBytes = payloadBytes;
                    send(payload, final);
                    nextGroup += added;
                    complete = final;
                    return true;
                }
                finally
                {
                    sending = false;
                }
            }
        }
    }
}
