/*
 * Captures campaign progress as named groups of string-to-int counters plus player id/name pairs,
 * checks them against fixed limits, and turns them into a deterministic JSON payload. The payload
 * is wrapped in an envelope that carries its SHA-256 hex digest. Snapshot builds a Capture from
 * live dictionaries, Prepare validates and sorts it, and Encode writes the payload and then the
 * envelope around it. ValidateEnvelope checks the size and digest of an envelope, and Validate
 * checks a Capture and returns its groups as nested dictionaries. RemapItems then replaces item
 * values with indexes supplied by the caller, and SameGroups compares two such group maps.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace RepoGeral
{
    internal static class CampaignContinuityData
    {
        /// <summary>
        /// The payload holds the JSON text written by Encode, and sha256 must be its 64-character
        /// lowercase hex digest as produced by Hash.
        /// </summary>
        [Serializable] internal sealed class Envelope { public int format = 1; public string payload, sha256; }
        [Serializable] internal sealed class Pair { public string key; public int value; }
        [Serializable] internal sealed class Group { public string name; public Pair[] entries; }
        [Serializable] internal sealed class PlayerName { public string id, name; }
        /// <summary>
        /// Validate requires nativeSaveVersion to equal SupportedSaveVersion, id to be a 32-digit
        /// "N" Guid, and capturedUtc to be a round-trip "o" UTC timestamp.
        /// </summary>
        [Serializable] internal sealed class Capture
        {
            public int format = 1; public int nativeSaveVersion = 1; public string id; public string capturedUtc;
            public Group[] groups; public PlayerName[] players;
        }

        #region Serialization and integrity

        /// <summary>
        /// MaximumBytes bounds the UTF-8 size of the payload at 524288 bytes, and MaximumEntries
        /// bounds the entry count summed across all groups, not per group.
        /// </summary>
        internal const int MaximumBytes = 512 * 1024;
        internal const int MaximumEntries = 8192;
        internal const int MaximumPlayers = 256;
        internal const int SupportedSaveVersion = 1;
        internal const long MaxNativeFileBytes = 8L * 1024 * 1024;

        /// <summary>
        /// This order fixes the group order in Snapshot and Encode. Validate requires exactly this
        /// many groups, all allowed and none repeated, so each name appears exactly once.
        /// </summary>
        internal static readonly string[] Groups = {
            "runStats", "itemsPurchased", "itemsPurchasedTotal", "itemsUpgradesPurchased", "itemBatteryUpgrades",
            "playerHealth", "playerUpgradeHealth", "playerUpgradeStamina", "playerUpgradeExtraJump", "playerUpgradeSpeed",
            "playerUpgradeStrength", "playerUpgradeRange", "playerUpgradeThrow", "playerUpgradeLaunch",
            "playerUpgradeTumbleClimb", "playerUpgradeTumbleWings", "playerUpgradeCrouchRest",
            "playerUpgradeDeathHeadBattery", "playerUpgradeMapPlayerCount", "playerHasCrown", "item", "itemStatBattery"
        };
        private static readonly HashSet<string> Allowed = new HashSet<string>(Groups, StringComparer.Ordinal);
        /// <summary>
        /// These are the only keys accepted in runStats. "save level" and "failures" are allowed
        /// but not required.
        /// </summary>
        private static readonly HashSet<string> RunKeys = new HashSet<string>(new[] { "level", "currency", "lives", "chargingStationCharge", "chargingStationChargeTotal", "totalHaul", "save level", "failures" }, StringComparer.Ordinal);

        internal static bool AllowedGroup(string name) { return name != null && Allowed.Contains(name); }

        /// <summary>
        /// Returns the lowercase hex digest of the UTF-8 bytes, always 64 characters, which is the
        /// form ValidateEnvelope compares against.
        /// </summary>
        internal static string Hash(string text)
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] raw = sha.ComputeHash(Encoding.UTF8.GetBytes(text));
                StringBuilder output = new StringBuilder(raw.Length * 2);
                foreach (byte b in raw) output.Append(b.ToString("x2", CultureInfo.InvariantCulture));
                return output.ToString();
            }
        }

        /// <summary>
        /// Rejects null, empty, the literal "0", anything longer than 128 characters, control
        /// characters, pipes and both kinds of slash. For example, "76561198" passes but "a/b"
        /// fails.
        /// </summary>
        internal static bool SafeId(string value)
        {
            if (string.IsNullOrEmpty(value) || value == "0" || value.Length > 128) return false;
            foreach (char c in value) if (char.IsControl(c) || c == '|' || c == '/' || c == '\\') return false;
            return true;
        }

        /// <summary>
        /// With allowEmpty, an empty string passes, but null is still rejected.
        /// </summary>
        private static bool SafeText(string value, int maximum, bool allowEmpty = false)
        {
            if (value == null || (!allowEmpty && value.Length == 0) || value.Length > maximum) return false;
            foreach (char c in value) if (char.IsControl(c)) return false;
            return true;
        }

        internal static void ValidateEnvelope(Envelope envelope)
        {
            // The byte count is checked before hashing, so oversized payloads are never hashed.
            // The ordinal comparison means an uppercase digest fails.
            if (envelope == null || envelope.format != 1 || envelope.payload == null ||
                Encoding.UTF8.GetByteCount(envelope.payload) > MaximumBytes ||
                envelope.sha256 == null || envelope.sha256.Length != 64 ||
                !string.Equals(Hash(envelope.payload), envelope.sha256, StringComparison.Ordinal))
                throw new InvalidDataException("Captura incompleta, incompatível ou com integridade inválida.");
        }

        /// <summary>
        /// Throws InvalidDataException on the first violation. Otherwise it returns the groups
        /// keyed by name, with ordinal keys, and leaves the capture itself unchanged.
        /// </summary>
        internal static Dictionary<string, Dictionary<string, int>> Validate(Capture capture)
        {
            if (capture == null || capture.format != 1 || capture.nativeSaveVersion != SupportedSaveVersion ||
                !Guid.TryParseExact(capture.id, "N", out _) ||
                !DateTime.TryParseExact(capture.capturedUtc, "o", CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime captured) ||
                captured.Kind != DateTimeKind.Utc || capture.groups == null || capture.groups.Length != Groups.Length ||
                capture.players == null || capture.players.Length > MaximumPlayers)
                throw new InvalidDataException("Formato da captura não suportado.");

            var result = new Dictionary<string, Dictionary<string, int>>(StringComparer.Ordinal);
            int entries = 0;
            foreach (Group group in capture.groups)
            {
                if (group == null || !AllowedGroup(group.name) || group.entries == null || result.ContainsKey(group.name))
                    throw new InvalidDataException("Grupo desconhecido, ausente ou repetido.");
                // Comparing against the remaining budget avoids overflow in entries plus length.
                // For example, with 8000 entries already counted, a group of 200 fails because 200
                // > 192.
                if (group.entries.Length > MaximumEntries - entries) throw new InvalidDataException("Captura excede o limite de registros.");
                entries += group.entries.Length;
                var values = new Dictionary<string, int>(StringComparer.Ordinal);
                foreach (Pair pair in group.entries)
                {
                    if (pair == null || !SafeText(pair.key, 256) || values.ContainsKey(pair.key) || !ValidValue(group.name, pair.key, pair.value))
                        throw new InvalidDataException("Registro de campanha fora do formato ou dos limites permitidos.");
                    values.Add(pair.key, pair.value);
                }
                result.Add(group.name, values);
            }

            // runStats is always present here, because the earlier checks force every name in
            // Groups to appear once.
            var run = result["runStats"];
            string[] required = { "level", "currency", "lives", "chargingStationCharge", "chargingStationChargeTotal", "totalHaul" };
            foreach (string key in required) if (!run.ContainsKey(key)) throw new InvalidDataException("Progresso nativo ainda incompleto.");
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (PlayerName player in capture.players)
            {
                // A player name may be empty but not null. Duplicate ids are caught by seen.Add
                // returning false.
                if (player == null || !SafeId(player.id) || !SafeText(player.name, 128, true) || !seen.Add(player.id))
                    throw new InvalidDataException("Participantes da captura inválidos.");
            }
            return result;
        }

        private static bool ValidValue(string group, string key, int value)
        {
            // Every value in every group must lie within 0 to 1,000,000,000 before any
            // group-specific limit applies.
            if (value < 0 || value > 1000000000) return false;
            if (group == "runStats")
                return RunKeys.Contains(key) &&
                       (key == "save level" ? value <= 2 : key != "level" && key != "lives" && key != "failures" || value <= 100000);
            // Player groups are keyed by player ids that must pass SafeId. playerHasCrown is
            // limited to 0 or 1, playerHealth to 100000000, and every other player group to
            // 1000000.
            if (group.StartsWith("player", StringComparison.Ordinal)) return SafeId(key) && (group == "playerHasCrown" ? value <= 1 : group == "playerHealth" ? value <= 100000000 : value <= 1000000);
            if (group == "item" || group == "itemStatBattery")
                return TryItemInstance(key, out string _, out int _) && (group != "itemStatBattery" || value <= 1000000);
            // The remaining counter groups, such as itemsPurchased, take plain names without
            // slashes.
            return key.IndexOf('/') < 0 && key.IndexOf('\\') < 0 && value <= 1000000;
        }

        /// <summary>
        /// Splits a key on its single slash. For example, "Cart/3" yields name "Cart" and instance
        /// 3, while "Cart/0", "/3", "Cart/", "a/b/3" and "Cart/+3" all fail. NumberStyles.None
        /// rules out signs and whitespace.
        /// </summary>
        internal static bool TryItemInstance(string key, out string name, out int instance)
        {
            name = null; instance = 0;
            if (key == null) return false;
            int separator = key.IndexOf('/');
            if (separator <= 0 || separator != key.LastIndexOf('/') || separator >= key.Length - 1 ||
                !int.TryParse(key.Substring(separator + 1), NumberStyles.None, CultureInfo.InvariantCulture, out instance) ||
                instance < 1 || instance > 1000000)
                return false;
            name = key.Substring(0, separator);
            return SafeText(name, 180) && name.IndexOf('\\') < 0;
        }

        #endregion

        #region Deterministic JSON serializer

        /// <summary>
        /// Returns a capture that has already passed Validate and is sorted, or throws.
        /// </summary>
        internal static Capture Copy(string id, IDictionary<string, Dictionary<string, int>> source, IDictionary<string, string> names)
        {
            Capture capture = Snapshot(id, source, names);
            Prepare(capture);
            return capture;
        }

        /// <summary>
        /// Builds a Capture without checking its contents beyond presence, counts and key length.
        /// The first loop enforces the total entry budget before any arrays are allocated.
        /// capturedUtc is stamped with the current UTC time.
        /// </summary>
        internal static Capture Snapshot(string id, IDictionary<string, Dictionary<string, int>> source, IDictionary<string, string> names)
        {
            if (source == null || names == null || names.Count > MaximumPlayers)
                throw new InvalidDataException("Participantes ou estatísticas excedem os limites da captura.");
            int total = 0;
            foreach (string groupName in Groups)
            {
                if (!source.TryGetValue(groupName, out Dictionary<string, int> values) || values == null || values.Count > MaximumEntries - total)
                    throw new InvalidDataException("Estatísticas ausentes ou acima do limite de registros.");
                total += values.Count;
            }

            var groups = new Group[Groups.Length];
            for (int i = 0; i < Groups.Length; i++)
            {
                if (!source.TryGetValue(Groups[i], out Dictionary<string, int> values) || values == null) throw new InvalidDataException("Estatísticas nativas ausentes.");
                var entries = new Pair[values.Count];
                int e = 0;
                foreach (var pair in values)
                {
                    if (pair.Key == null || pair.Key.Length > 256) throw new InvalidDataException("Chave nativa acima do limite.");
                    entries[e++] = new Pair { key = pair.Key, value = pair.Value };
                }
                groups[i] = new Group { name = Groups[i], entries = entries };
            }
            // Dictionary enumeration order is not relied on; Prepare sorts players and entries
            // afterwards.
            var playerNames = new PlayerName[names.Count]; int p = 0;
            foreach (var pair in names) playerNames[p++] = new PlayerName { id = pair.Key, name = pair.Value };
            return new Capture { id = id, capturedUtc = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture), groups = groups, players = playerNames };
        }

        private static void Prepare(Capture capture)
        {
            // Validation runs first, so the sorts never see null entries or players. Because
            // duplicate keys and ids are rejected, the ordinal order is total, and the same data
            // always produces the same payload and digest.
            Validate(capture);
            foreach (Group group in capture.groups) Array.Sort(group.entries, (a, b) => StringComparer.Ordinal.Compare(a.key, b.key));
            Array.Sort(capture.players, (a, b) => StringComparer.Ordinal.Compare(a.id, b.id));
        }

        internal static string Encode(Capture capture)
        {
            // The format and nativeSaveVersion literals below are safe to hard-code, because
            // Prepare has just required both to be 1.
            Prepare(capture);
            var payload = new StringBuilder(4096);
            payload.Append("{\"format\":1,\"nativeSaveVersion\":1,\"id\":"); Quote(payload, capture.id);
            payload.Append(",\"capturedUtc\":"); Quote(payload, capture.capturedUtc);
            payload.Append(",\"groups\":[");
            for (int i = 0; i < capture.groups.Length; i++)
            {
                if (i > 0) payload.Append(',');
                Group group = capture.groups[i];
                payload.Append("{\"name\":"); Quote(payload, group.name); payload.Append(",\"entries\":[");
                for (int e = 0; e < group.entries.Length; e++)
                {
                    if (e > 0) payload.Append(',');
                    Pair pair = group.entries[e];
                    payload.Append("{\"key\":"); Quote(payload, pair.key);
                    payload.Append(",\"value\":").Append(pair.value.ToString(CultureInfo.InvariantCulture)).Append('}');
                }
                payload.Append("]}");
                // UTF-8 takes at least one byte per char, so a char count over the limit already
                // proves the byte limit is exceeded. This check stops growth group by group.
                if (payload.Length > MaximumBytes) throw new InvalidDataException("Captura acima do limite de bytes.");
            }
            payload.Append("],\"players\":[");
            for (int i = 0; i < capture.players.Length; i++)
            {
                if (i > 0) payload.Append(',');
                payload.Append("{\"id\":"); Quote(payload, capture.players[i].id);
                payload.Append(",\"name\":"); Quote(payload, capture.players[i].name);
                payload.Append('}');
            }
            payload.Append("]}");
            string text = payload.ToString();
            // This is the exact byte check, and it also covers the players section added after the
            // loop.
            if (Encoding.UTF8.GetByteCount(text) > MaximumBytes) throw new InvalidDataException("Captura acima do limite de bytes.");
            // The builder is reused for the envelope. The payload is embedded as an escaped JSON
            // string, while the digest is taken over the unescaped text.
            payload.Clear(); payload.Append("{\"format\":1,\"payload\":"); Quote(payload, text);
            payload.Append(",\"sha256\":"); Quote(payload, Hash(text)); payload.Append('}');
            return payload.ToString();
        }

        private static void Quote(StringBuilder output, string value)
        {
            output.Append('"');
            foreach (char c in value)
            {
                if (c == '"' || c == '\\') output.Append('\\').Append(c);
                else if (c < 0x20 || char.IsSurrogate(c)) output.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                else output.Append(c);
            }
            output.Append('"');
        }

        #endregion

        #region Mod-owned deterministic item mapping

        /// <summary>
        /// Expects every named group to be present, since a missing one throws
        /// KeyNotFoundException. A negative result from nativeIndex means the item is unknown.
        /// </summary>
        internal static void RemapItems(Dictionary<string, Dictionary<string, int>> groups, Func<string, int> nativeIndex)
        {
            foreach (string counter in new[] { "itemsPurchased", "itemsPurchasedTotal", "itemsUpgradesPurchased", "itemBatteryUpgrades" })
                foreach (string name in groups[counter].Keys)
                    if (nativeIndex(name) < 0) throw new InvalidDataException("A captura contém um item ausente nesta instalação: " + name);

            // The keys are copied first, because assigning to groups["item"] during enumeration
            // would invalidate the dictionary's enumerator.
            foreach (string key in new List<string>(groups["item"].Keys))
            {
                if (!TryItemInstance(key, out string name, out _)) throw new InvalidDataException("Identidade de item inválida.");
                int nativeValue = nativeIndex(name);
                if (nativeValue < 0) throw new InvalidDataException("A captura contém um item ausente nesta instalação: " + name);
                // The stored value becomes the index returned for the item's name, so instances of
                // the same name share a value.
                groups["item"][key] = nativeValue;
            }
            // Every battery entry must refer to an item instance key present in the same capture.
            foreach (string key in groups["itemStatBattery"].Keys)
                if (!groups["item"].ContainsKey(key)) throw new InvalidDataException("Bateria sem item correspondente na captura.");
        }

        /// <summary>
        /// Equal group and entry counts, together with every expected key being found, mean both
        /// sides have the same key sets, so no reverse pass is needed. expected must not be null.
        /// </summary>
        internal static bool SameGroups(Dictionary<string, Dictionary<string, int>> expected, Dictionary<string, Dictionary<string, int>> actual)
        {
            if (actual == null || expected.Count != actual.Count) return false;
            foreach (var group in expected)
            {
                if (!actual.TryGetValue(group.Key, out Dictionary<string, int> values) || values == null || values.Count != group.Value.Count) return false;
                foreach (var pair in group.Value) if (!values.TryGetValue(pair.Key, out int value) || value != pair.Value) return false;
            }
            return true;
        }

        #endregion
    }
}
