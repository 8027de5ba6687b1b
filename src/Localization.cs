/*
 * Switches the panel's text between Brazilian Portuguese, which is the source language of every
 * call site, and Spanish, and draws the picker that changes it. Configure binds a persisted
 * setting, and every change to it flows through Apply. Apply builds the lookup tables on the first
 * switch to Spanish, empties the caches, bumps Revision and notifies Changed subscribers. T, F and
 * A translate at draw time: an exact table hit wins; otherwise Compose turns digit runs into slot
 * markers, looks that shape up or assembles it from known fragments and separator-split pieces,
 * caches it and refills the original numbers. Shutdown destroys the lazily built flag textures and
 * drops caches and subscribers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection.Emit;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using PhotonHashtable = ExitGames.Client.Photon.Hashtable;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RepoGeral
{
    /// <summary>
    /// Idioma do painel: português do Brasil (padrão) ou espanhol.
    /// Traduz por tabela exata e, para textos com números variáveis,
    /// por modelos e fragmentos conhecidos, com cache limitado.
    /// </summary>
    internal static class Localization
    {
        /// <summary>
        /// Language code written to the config entry and used as its default. Apply treats any
        /// stored value other than the Spanish code, compared ignoring case, as this one.
        /// </summary>
        internal const string Portuguese = "pt-BR";
        /// <summary>
        /// The only code that turns translation on. SetSpanish always writes exactly this spelling;
        /// Apply would also accept it in another case.
        /// </summary>
        internal const string Spanish = "es";

        /// <summary>
        /// Bound config entry, null until Configure runs. While it is null, SetSpanish applies the
        /// language directly and nothing is persisted.
        /// </summary>
        private static ConfigEntry<string> language;
        /// <summary>
        /// Becomes true only after Apply has accepted the Spanish code and EnsureTables has built
        /// the tables. T, A and the composition helpers therefore never see it true while exact is
        /// still null.
        /// </summary>
        internal static bool IsSpanish { get; private set; }
        /// <summary>
        /// Counts effective language changes. The first Apply always raises it from 0 to 1, even
        /// for Portuguese, and each later real switch adds one, so startup plus two switches leaves
        /// it at 3. A repeated Apply with the same language leaves it unchanged.
        /// </summary>
        internal static int Revision { get; private set; }
        /// <summary>
        /// Raised by Apply after the caches are emptied and IsSpanish is updated, so handlers
        /// already read the new language. Each handler runs in its own try block. Shutdown removes
        /// every subscriber.
        /// </summary>
        internal static event Action Changed;
        /// <summary>
        /// Ordinal map from whole source text to Spanish, built from both pair arrays. It stays
        /// null until the first switch to Spanish and is kept afterwards, even after switching
        /// back.
        /// </summary>
        private static Dictionary<string, string> exact;
        /// <summary>
        /// Superset of exact. It holds every exact pair, plus a slot-form entry for each pair with
        /// digits whose two sides carry the same numbers. Compose uses it for whole lines and
        /// AppendLoose for pieces between separators, so a line matches whatever numbers it
        /// currently shows.
        /// </summary>
        private static Dictionary<string, string> templated;
        /// <summary>
        /// Pairs whose key looks like part of a longer line, as judged by IsFragment. They are
        /// stored in slot form and sorted longest key first, so ComposeTemplate places long matches
        /// before shorter ones can claim the same characters.
        /// </summary>
        private static List<KeyValuePair<string, string>> fragments;
        /// <summary>
        /// Cache from a line's slot form to its Spanish slot form, whether found in templated or
        /// assembled by ComposeTemplate. It is emptied in full when it reaches ComposedLimit and on
        /// every effective language change.
        /// </summary>
        private static readonly Dictionary<string, string> composed = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Keyed by array identity, because string[] uses reference equality by default. Only the
        /// same array instance reuses an entry; an equal copy is a different key and gets its own
        /// translated array.
        /// </summary>
        private static readonly Dictionary<string[], string[]> arrays = new Dictionary<string[], string[]>();
        /// <summary>
        /// Entry count at which composed is emptied in full before the next insert, so it never
        /// holds more than 2048 shapes. Lines seen before the clear are simply assembled again on
        /// their next use.
        /// </summary>
        private const int ComposedLimit = 2048;
        /// <summary>
        /// Same bounding rule for arrays: once 64 translated arrays are cached, all are dropped
        /// before the next one is added.
        /// </summary>
        private const int ArrayLimit = 64;
        /// <summary>
        /// Stands for one number in slot-form text. Templatize turns any such character already
        /// present in the input into a space, so after templating every Slot maps to exactly one
        /// entry of the number list.
        /// </summary>
        private const char Slot = '\u0001';
        /// <summary>
        /// Built by DrawFlag on the first repaint that needs it and reused afterwards. Unity's
        /// overloaded bool test on it also treats a destroyed texture as missing, which triggers a
        /// rebuild.
        /// </summary>
        private static Texture2D brazilFlag;
        /// <summary>
        /// Spanish counterpart of brazilFlag, with the same lazy build in DrawFlag and the same
        /// release in Shutdown.
        /// </summary>
        private static Texture2D spainFlag;
        /// <summary>
        /// AppendLoose tries these in list order and splits at the first one the piece contains,
        /// not at the leftmost match in the text. The double-spaced forms come before the
        /// single-spaced " · ", so "  ·  " stays one separator instead of being split at its inner
        /// " · " with stray spaces left on each side.
        /// </summary>
        private static readonly string[] Separators = { "\n", "  ·  ", " · ", "  /  ", "  |  ", " → ", " • " };
        /// <summary>
        /// Holds the numbers pulled out of the line being composed. Compose fills it through
        /// Templatize and Fill reads it back in the same call; ComposeTemplate and AppendLoose do
        /// not touch it in between.
        /// </summary>
        private static readonly List<string> numberBuffer = new List<string>(8);
        /// <summary>
        /// Output buffer for Fill, reset to length zero on each use. The result is copied out with
        /// ToString, so a string already returned is not affected by later calls.
        /// </summary>
        private static readonly StringBuilder builder = new StringBuilder(256);
        /// <summary>
        /// Fragment hits for the line ComposeTemplate is currently assembling. They are cleared at
        /// its start, gathered fragment by fragment, then sorted by position.
        /// </summary>
        private static readonly List<Span> spans = new List<Span>(8);

        /// <summary>
        /// One fragment hit inside a slot-form line: the range it replaces and the Spanish text
        /// that goes there.
        /// </summary>
        private struct Span
        {
            /// <summary>
            /// Index of the first replaced character in the slot-form line.
            /// </summary>
            internal int Start;
            /// <summary>
            /// Number of characters covered, equal to the fragment key's length. Free compares
            /// Start and Length against earlier hits to reject overlaps.
            /// </summary>
            internal int Length;
            /// <summary>
            /// Spanish replacement in slot form. EnsureTables only admits pairs whose two sides
            /// carry the same numbers, so it holds as many slots as the text it replaces.
            /// </summary>
            internal string Value;
        }

        /// <summary>
        /// Binds the persisted language setting, hooks its change event and applies the stored
        /// value. Until this runs, SetSpanish changes the language for the session without saving
        /// it.
        /// </summary>
        internal static void Configure(ConfigFile config)
        {
            // Creates or reads the Interface/Idioma entry with Portuguese as default. The
            // AcceptableValueList limits the declared values to the two codes; Apply additionally
            // maps anything that is not the Spanish code to Portuguese.
            language = config.Bind(
                "Interface",
                "Idioma",
                Portuguese,
                new ConfigDescription(
                    "Idioma do painel R.O.P.E: pt-BR (padrão) ou es. Pode ser trocado no próprio painel, em Ajustes.",
                    new AcceptableValueList<string>(Portuguese, Spanish)));
            // Every later change to the entry, whether made by SetSpanish or by the config system,
            // reaches Apply. The delegate reads language.Value at the moment of the event rather
            // than any captured value.
            language.SettingChanged += delegate { Apply(language.Value); };
            // The change event fires only on later changes, so the stored value is applied once
            // here. This first call also raises Revision to 1 and notifies current subscribers.
            Apply(language.Value);
        }

        /// <summary>
        /// Switches the panel language from the picker. The change reaches Apply either directly,
        /// before Configure, or through the config entry's change event.
        /// </summary>
        internal static void SetSpanish(bool spanish)
        {
            // Before Configure there is no entry to write, so the language is applied directly and
            // lasts only for this session.
            if (language == null)
            {
                Apply(spanish ? Spanish : Portuguese);
                return;
            }
            // Maps the flag to the exact code the config entry stores.
            string value = spanish ? Spanish : Portuguese;
            // Writing the value the entry already holds is skipped, so no change event is raised
            // and the caches are not emptied.
            if (string.Equals(language.Value, value, StringComparison.Ordinal)) return;
            // Setting a different value raises SettingChanged, and the handler registered in
            // Configure runs Apply with the new code.
            language.Value = value;
        }

        /// <summary>
        /// Makes a language code take effect: it builds the tables if needed, updates IsSpanish,
        /// empties both caches, advances Revision and notifies Changed subscribers one by one.
        /// </summary>
        private static void Apply(string value)
        {
            // Only the Spanish code, ignoring case, selects Spanish. Null, empty or unknown codes
            // all mean Portuguese: "ES" selects Spanish, while "es-ES" and "pt-BR" do not.
            bool spanish = string.Equals(value, Spanish, StringComparison.OrdinalIgnoreCase);
            // Tables are built before IsSpanish can become true, so T never dereferences a null
            // exact. After the first build EnsureTables returns at once, and switching back to
            // Portuguese does not discard the tables.
            if (spanish) EnsureTables();
            // Skips calls that change nothing. The very first call passes even when the language
            // is unchanged, because Revision is still 0, so subscribers hear the initial state
            // once.
            if (spanish == IsSpanish && Revision > 0) return;
            // Set before notifying, so subscribers that call T during the event already get text
            // in the new language.
            IsSpanish = spanish;
            // Increments only on effective changes; startup followed by two real switches leaves
            // it at 3.
            Revision++;
            // While Portuguese is active neither cache is read, and on a switch back to Spanish
            // they refill from the tables on demand. Emptying them here keeps no results from the
            // previous language.
            composed.Clear();
            // Translated arrays are dropped for the same reason; A rebuilds each one on its next
            // call.
            arrays.Clear();
            // Delegates are immutable, so this copy fixes the set of handlers for this round even
            // if one subscribes or unsubscribes while the loop runs.
            Action handler = Changed;
            // No subscribers: the language, Revision and caches are already updated, so nothing is
            // left to do.
            if (handler == null) return;
            // Invokes each handler separately rather than calling the multicast delegate, because
            // a multicast call stops at the first exception and skips every handler after it.
            foreach (Action subscriber in handler.GetInvocationList())
            {
                // A failing handler does not undo the switch and does not stop later handlers.
                try { subscriber(); }
                catch (Exception error)
                {
                    // Logs only the exception message, and only when a log is available; otherwise
                    // the failure is dropped silently.
                    if (RuntimeSupport.Log != null) RuntimeSupport.Log.LogWarning("Idioma: cache não atualizado · " + error.Message);
                }
            }
        }

        /// <summary>
        /// Translates one line. In Portuguese the input comes back unchanged; in Spanish an exact
        /// table hit wins, otherwise the line is composed by shape and keeps its own numbers.
        /// </summary>
        internal static string T(string portuguese)
        {
            // Null and empty pass through in both languages, so callers need no check of their
            // own.
            if (!IsSpanish || string.IsNullOrEmpty(portuguese)) return portuguese;
            string spanish;
            // An exact hit bypasses templating, so a table key that holds specific numbers, such
            // as "Congelar · 30 s", is matched literally before any shape matching.
            if (exact.TryGetValue(portuguese, out spanish)) return spanish;
            // Everything else goes through Compose. A line with no recognised shape, fragment or
            // piece comes back as it was, except that any Slot character in it becomes a space.
            return Compose(portuguese);
        }

        /// <summary>
        /// Translates a composite format string and formats it with the invariant culture, so
        /// numbers look the same in both languages; for example 1234.5 prints as "1234.5", never
        /// "1234,5".
        /// </summary>
        internal static string F(string portugueseFormat, params object[] args)
        {
            // Local helper that formats any template with the caller's args. InvariantCulture
            // keeps the decimal mark and digit grouping independent of the machine's locale.
            string Fmt(string t) => string.Format(CultureInfo.InvariantCulture, t, args);
            // Placeholders such as {0} survive T: their digits become slots in Templatize and Fill
            // puts the same digits back, so the Spanish format keeps the same indices.
            string spanish = T(portugueseFormat);
            // If the Spanish text breaks the format, for example through a missing brace or an
            // index beyond args, the Portuguese format is used instead and the user sees
            // untranslated text. A FormatException from the Portuguese format itself is not caught
            // and reaches the caller.
            try { return Fmt(spanish); }
            catch (FormatException) { return Fmt(portugueseFormat); }
        }

        /// <summary>
        /// Translates a string array, such as the option labels of a list control. The result is
        /// cached per array instance, so a caller that keeps one array gets the same translated
        /// array back on every frame.
        /// </summary>
        internal static string[] A(string[] portuguese)
        {
            // In Portuguese, or for null, the caller's own array instance is returned, not a copy.
            if (!IsSpanish || portuguese == null) return portuguese;
            string[] spanish;
            // Identity lookup: a caller that builds a new array on every call misses every time
            // and adds an entry each time.
            if (arrays.TryGetValue(portuguese, out spanish)) return spanish;
            // At 64 entries every cached array is dropped before this one is added, which bounds
            // the cache even for callers that build new arrays each frame.
            if (arrays.Count >= ArrayLimit) arrays.Clear();
            // The translated array has the same length and order as the input.
            spanish = new string[portuguese.Length];
            // Each element goes through T, so null or empty elements stay as they are and numbers
            // inside labels are kept.
            for (int i = 0; i < spanish.Length; i++) spanish[i] = T(portuguese[i]);
            // Add cannot hit a duplicate here: the lookup above just missed for this same instance
            // and nothing in between inserts into arrays.
            arrays.Add(portuguese, spanish);
            // The cached array is shared by every caller that passes this instance, so writing
            // into it would change what later calls return.
            return spanish;
        }

        /// <summary>
        /// Builds the exact, templated and fragment tables from both pair arrays on the first
        /// switch to Spanish, and publishes all three together at the end.
        /// </summary>
        private static void EnsureTables()
        {
            // exact is assigned last, so a non-null exact means all three tables are ready and
            // nothing is rebuilt.
            if (exact != null) return;
            // Capacity is the total pair count of both arrays. Keys repeated within or across the
            // arrays make it slightly larger than the final count.
            var pairs = new Dictionary<string, string>(SpanishPairs.Length / 2 + ExtraPairs.Length / 2, StringComparer.Ordinal);
            // SpanishPairs goes in first, so when both arrays define the same key, the
            // SpanishPairs text is the one kept.
            AddPairs(pairs, SpanishPairs);
            // ExtraPairs only adds keys SpanishPairs lacks; AddPairs never overwrites an existing
            // key.
            AddPairs(pairs, ExtraPairs);
            // Collects slot-form shapes in the first pass and plain pairs in the second, so a
            // shape added first is never overwritten.
            var templates = new Dictionary<string, string>(StringComparer.Ordinal);
            // Fragment candidates, kept in slot form and sorted by length before being published.
            var patterned = new List<KeyValuePair<string, string>>();
            // Reused for every key; Templatize clears it at the start of each call.
            var keyNumbers = new List<string>();
            // Reused for every value, so the comparison below sees only the numbers of the current
            // pair.
            var valueNumbers = new List<string>();
            // First pass: convert each pair to slot form and keep it only when both sides carry
            // the same numbers in the same order.
            foreach (KeyValuePair<string, string> pair in pairs)
            {
                // The key's numbers land in keyNumbers. "Leve: 0,1 kg" becomes "Leve: " plus a
                // Slot plus " kg", with the single number "0,1".
                string key = Templatize(pair.Key, keyNumbers);
                // "Ligero: 0,1 kg" likewise yields one Slot and the number "0,1", so this pair
                // passes both checks below.
                string value = Templatize(pair.Value, valueNumbers);
                // A pair whose sides differ in number count, for instance a number present only on
                // one side, could not be refilled, so it is left out of templates and fragments.
                // It still works as an exact match.
                if (keyNumbers.Count != valueNumbers.Count) continue;
                // Starts true so a pair with no numbers on either side passes.
                bool sameSlots = true;
                // Numbers are compared as strings, position by position: "500" against "500"
                // matches, but "0,3" against "0.3" or two swapped numbers does not.
                for (int i = 0; i < keyNumbers.Count && sameSlots; i++) sameSlots = keyNumbers[i] == valueNumbers[i];
                // Mismatched numbers: the pair stays exact-only.
                if (!sameSlots) continue;
                // Only keys that actually had numbers get a slot-form entry here. When two pairs
                // reduce to the same shape, the first one reached in dictionary enumeration is
                // kept.
                if (keyNumbers.Count > 0 && !templates.ContainsKey(key)) templates.Add(key, value);
                // Eligibility is judged on the raw key but the slot form is stored, so "/120
                // amostras · " is kept as "/" plus a Slot plus " amostras · ", and it then matches
                // any count, not just 120.
                if (IsFragment(pair.Key)) patterned.Add(new KeyValuePair<string, string>(key, value));
            }
            // Second pass: add every plain pair not already present.
            foreach (KeyValuePair<string, string> pair in pairs)
            {
                // Keys without digits are added as written, and raw keys with digits can never
                // equal a slot form, so templated ends up answering every exact key as well as
                // every numbered shape.
                if (!templates.ContainsKey(pair.Key)) templates.Add(pair.Key, pair.Value);
            }
            // Longest key first, so in ComposeTemplate a long fragment claims its characters
            // before any shorter fragment inside it. Keys of equal length have no guaranteed
            // order, since List.Sort is not stable.
            patterned.Sort((a, b) => b.Key.Length.CompareTo(a.Key.Length));
            // Published only after all three tables are complete; see the null check on exact at
            // the top.
            exact = pairs;
            templated = templates;
            fragments = patterned;
        }

        /// <summary>
        /// Reads a flat array as key, value, key, value and so on. The i + 1 bound means an odd
        /// final element, which has no value, is ignored.
        /// </summary>
        private static void AddPairs(Dictionary<string, string> table, string[] pairs)
        {
            // Steps two entries at a time, so keys sit at even indices and their Spanish text at
            // odd ones.
            for (int i = 0; i + 1 < pairs.Length; i += 2)
            {
                // Empty keys are skipped; T returns empty input before any lookup, so such an
                // entry could never be used.
                if (string.IsNullOrEmpty(pairs[i])) continue;
                // The first occurrence wins and later repeats are ignored quietly, where Add on an
                // existing key would throw.
                if (!table.ContainsKey(pairs[i])) table.Add(pairs[i], pairs[i + 1]);
            }
        }

        /// <summary>
        /// Decides from a key's edges whether it reads as part of a longer line rather than a whole
        /// label. Only keys accepted here are searched for inside composed lines.
        /// </summary>
        private static bool IsFragment(string key)
        {
            // A single character is never a fragment, so one-letter keys cannot be matched inside
            // words.
            if (key.Length < 2) return false;
            // Only the first and last characters are examined, apart from the space check for long
            // sentences below.
            char first = key[0], last = key[key.Length - 1];
            // Leading or trailing whitespace marks a joining piece, such as " ajuste(s)
            // aplicado(s)." or "Velocidade · ".
            if (char.IsWhiteSpace(first) || char.IsWhiteSpace(last)) return true;
            // A leading punctuation mark means the key continues something before it, such as ".
            // Consulte o registro." or "; nenhum reenvio de conexões foi tentado.".
            if (first == '.' || first == ':' || first == ';' || first == ',' || first == '/') return true;
            // A trailing colon, opening quote, dollar sign or plus means a value follows, as in
            // "Permitir entrada em:", "Criando “", "Objetos valiosos a partir de $" and "Ganho A:
            // +".
            if (last == ':' || last == '“' || last == '$' || last == '+') return true;
            // A sentence of at least 14 characters ending in a period or an ellipsis, with its
            // first space after the first character, also counts, so messages such as "Jogador
            // desconectado." can be found inside longer lines. "Pronto." is too short and stays
            // whole-line only.
            if (key.Length >= 14 && (last == '.' || last == '…')) return key.IndexOf(' ') > 0;
            // Plain labels such as "Carrinho" are matched only as a whole line or as a whole piece
            // between separators.
            return false;
        }

        /// <summary>
        /// Only ASCII 0 to 9 count. Digits from other scripts, which char.IsDigit would accept,
        /// stay part of the text.
        /// </summary>
        private static bool IsDigit(char c) => c >= '0' && c <= '9';

        /// <summary>
        /// Returns the text with each number collapsed into one Slot and fills numbers with those
        /// numbers in order. Text with neither a digit nor a Slot comes back as the same instance.
        /// </summary>
        private static string Templatize(string text, List<string> numbers)
        {
            // Cleared on every call, including the early return, so callers only ever read this
            // text's numbers.
            numbers.Clear();
            // i is shared by the quick scan and the main pass; the main pass resets it to 0.
            int i = 0, n = text.Length;
            bool found = false;
            // Quick scan: without a digit or Slot no copy is built, so plain labels cost no
            // allocation.
            for (; i < n; i++) if (IsDigit(text[i]) || text[i] == Slot) { found = true; break; }
            // Nothing to replace: the original string is returned and numbers stays empty.
            if (!found) return text;
            // The result is never longer than the input, since each number shrinks to a single
            // character.
            var sb = new StringBuilder(n);
            // Main pass: copy characters but collapse each number into one Slot. A number is a
            // digit run that may hold '.' or ',' only when a digit follows, so "1.000.000" and
            // "0,05" are single numbers, while "30 s." ends its number before the final period.
            for (i = 0; i < n; i++)
            {
                // Each character is either copied, turned into a space or starts a number.
                char c = text[i];
                // A Slot already present in the input is written as a space, so every Slot in the
                // result stands for an entry in numbers.
                if (!IsDigit(c)) { sb.Append(c == Slot ? ' ' : c); continue; }
                // The inner loop advances i while the next character is a digit, or a '.' or ','
                // directly followed by a digit, and stops on the number's last digit. "Até 12.5 m"
                // yields "12.5"; "1, 2 e 3" yields three numbers, because a space follows each
                // comma.
                int start = i;
                while (i + 1 < n && (IsDigit(text[i + 1]) || ((text[i + 1] == '.' || text[i + 1] == ',') && i + 2 < n && IsDigit(text[i + 2])))) i++;
                // Keeps the number's exact spelling, separators included, so Fill restores it
                // character for character.
                numbers.Add(text.Substring(start, i - start + 1));
                // One Slot per number, however many digits it had.
                sb.Append(Slot);
            }
            // Returns the slot form; for "Velocidade · 2.5 m/s" that is "Velocidade · " plus a
            // Slot plus " m/s".
            return sb.ToString();
        }

        /// <summary>
        /// Puts numbers back into a slot-form template in order. When the counts disagree it
        /// returns original, the untranslated input, rather than a line with numbers lost or
        /// shifted.
        /// </summary>
        private static string Fill(string template, List<string> numbers, string original)
        {
            // Counts Slot characters first; "Congelar · " plus a Slot plus " s" has one.
            int slots = 0;
            // A plain character scan; the template is short, so counting up front costs little.
            foreach (char c in template) if (c == Slot) slots++;
            // Guard: any count mismatch leaves the whole line in its original language.
            if (slots != numbers.Count) return original;
            // No slots and no numbers: the template is already the final text and needs no copy.
            if (slots == 0) return template;
            // Shared builder reset; ToString below copies the text out before the next call reuses
            // it.
            builder.Length = 0;
            // index counts the numbers consumed so far.
            int index = 0;
            foreach (char c in template)
            {
                // numbers[index++] walks the list in step with the slots; the count check above
                // keeps index within range.
                if (c == Slot) builder.Append(numbers[index++]);
                else builder.Append(c);
            }
            // "Velocidad · " plus a Slot plus " m/s" with the number "2.5" becomes "Velocidad ·
            // 2.5 m/s".
            return builder.ToString();
        }

        /// <summary>
        /// Translates a line with no exact hit by shape. It looks the shape up in composed, then in
        /// templated, and only then assembles it from fragments, caches the result and refills this
        /// line's numbers.
        /// </summary>
        private static string Compose(string text)
        {
            // Digits are kept out of the cache key, so a line whose
            // numbers change reuses the same composed template.
            string key = Templatize(text, numberBuffer);
            // Receives the Spanish slot form, whether it comes from the cache, the tables or
            // assembly.
            string composedText;
            // A cache hit skips both the table lookup and assembly.
            if (!composed.TryGetValue(key, out composedText))
            {
                // A whole-line shape or plain label in templated is used as it stands. Only when
                // none exists does ComposeTemplate assemble one, and that result is cached too,
                // even when it came back unchanged.
                if (!templated.TryGetValue(key, out composedText)) composedText = ComposeTemplate(key);
                // At 2048 entries the cache is emptied before inserting, so its size never exceeds
                // the limit.
                if (composed.Count >= ComposedLimit) composed.Clear();
                // Add cannot meet a duplicate: TryGetValue just missed for this key and nothing in
                // between writes to composed.
                composed.Add(key, composedText);
            }
            // numberBuffer still holds this line's numbers from the Templatize call above. text is
            // the fallback returned if the slot count disagrees.
            return Fill(composedText, numberBuffer, text);
        }

        /// <summary>
        /// Assembles a Spanish slot form from fragment hits and separator-split pieces. For
        /// "Velocidade · " plus a Slot plus " m/s", the fragment "Velocidade · " covers characters
        /// 0 to 12 and " m/s" covers 14 to 17; the Slot between them passes through, giving
        /// "Velocidad · " plus a Slot plus " m/s".
        /// </summary>
        private static string ComposeTemplate(string template)
        {
            // spans is shared, so this discards the hits from the previous call.
            spans.Clear();
            // Fragments arrive longest first, so a shorter fragment inside an accepted longer hit
            // fails the Free check below.
            foreach (KeyValuePair<string, string> pair in fragments)
            {
                // Keys are in slot form, so a fragment with numbers matches wherever its numbers
                // appear in the line.
                string part = pair.Key;
                // A fragment at least as long as the line could only match it whole, and every
                // fragment key is also in templated, which Compose has already tried.
                if (part.Length >= template.Length) continue;
                // ` ` or `s` occur inside every word: as an extracted
                // piece they would swap lone letters anywhere. The
                // whole-line hit in the first pass already covers
                // labels consisting of a single such character.
                bool singleChar = part.Trim().Length < 3;
                // Scans every occurrence left to right, starting from the beginning for each
                // fragment.
                int from = 0;
                while ((from = template.IndexOf(part, from, StringComparison.Ordinal)) >= 0)
                {
                    // True when the hit touches the start or the end of the line; short fragments
                    // are accepted only there.
                    bool wholeEnd = from == 0 || from + part.Length == template.Length;
                    // A hit is kept only if it touches no span already recorded, so of two
                    // overlapping matches the longer one wins.
                    if ((!singleChar || wholeEnd) && Free(from, part.Length)) spans.Add(new Span { Start = from, Length = part.Length, Value = pair.Value });
                    // Jumping past the whole hit means overlapping repeats of the same fragment
                    // are never both considered, and the scan stays linear in the line length.
                    from += part.Length;
                }
            }
            // Hits were gathered fragment by fragment, not by position. Sorting by Start lets the
            // loop below stitch them in reading order; starts are distinct because spans never
            // overlap.
            spans.Sort((a, b) => a.Start.CompareTo(b.Start));
            // Capacity is the line length plus 16 characters of headroom for longer replacements.
            var sb = new StringBuilder(template.Length + 16);
            // position marks the first character of the line not yet written.
            int position = 0;
            // Each span is written in order; gaps before spans and the tail after the last one go
            // through AppendLoose.
            foreach (Span span in spans)
            {
                // Gap text between hits is still split at separators, and labels within it are
                // still translated.
                if (span.Start > position) AppendLoose(sb, template.Substring(position, span.Start - position));
                // The hit's Spanish text replaces exactly span.Length characters of the line.
                sb.Append(span.Value);
                // Moves past the replaced characters; the next span starts at or after this point.
                position = span.Start + span.Length;
            }
            // Text after the last hit, or the whole line when no fragment matched, also goes
            // through AppendLoose. With no hits at all, the line is translated only piece by piece
            // between separators.
            if (position < template.Length) AppendLoose(sb, position == 0 ? template : template.Substring(position));
            // Still in slot form; Compose refills the numbers.
            return sb.ToString();
        }

        /// <summary>
        /// True when the range from start to start + length, end excluded, intersects no recorded
        /// span. Ranges that only touch, such as 0 to 12 and 13 to 17, count as free.
        /// </summary>
        private static bool Free(int start, int length)
        {
            // Two ranges overlap exactly when each begins before the other ends. The scan is
            // linear in the number of spans, which grows with the hits in one line.
            foreach (Span other in spans) if (start < other.Start + other.Length && other.Start < start + length) return false;
            // No overlap with any earlier hit.
            return true;
        }

        // Translates what it recognizes and passes the rest through.
        private static void AppendLoose(StringBuilder sb, string piece)
        {
            // Splits recursively at the first entry of Separators that the piece contains. Both
            // sides are processed again, so a piece with several separators ends up split at all
            // of them.
            foreach (string separator in Separators)
            {
                // Ordinal search. Because list order decides, a piece that holds both a line break
                // and " · " is split at the line break first, whichever comes earlier in the text.
                int index = piece.IndexOf(separator, StringComparison.Ordinal);
                // This separator is absent; the next entry in list order is tried.
                if (index < 0) continue;
                // Left side first, so output order matches the input.
                AppendLoose(sb, piece.Substring(0, index));
                // The separator is written unchanged; separators are never translated, so
                // "Carrinho · Caído" becomes "Carrito · Caído" with the same dot and spacing.
                sb.Append(separator);
                // The right side may still hold this or later separators and is split again.
                AppendLoose(sb, piece.Substring(index + separator.Length));
                // The two halves and the separator already cover the whole piece.
                return;
            }
            // No separator left: the piece is compared without its surrounding whitespace.
            string trimmed = piece.Trim();
            // Looks in templated, so the piece may match a plain label or a numbered shape; an
            // empty or all-whitespace piece is never looked up.
            if (trimmed.Length > 0 && templated.TryGetValue(trimmed, out string spanish))
            {
                // The trimmed text starts with a non-whitespace character, so it is found exactly
                // where the leading whitespace ends.
                int index = piece.IndexOf(trimmed, StringComparison.Ordinal);
                // Leading and trailing whitespace are copied around the Spanish text: "  Loja "
                // becomes "  Tienda ".
                sb.Append(piece, 0, index).Append(spanish).Append(piece, index + trimmed.Length, piece.Length - index - trimmed.Length);
                // The piece was matched as a whole and is not split any further.
                return;
            }
            // Unrecognised piece: copied as is, so unknown parts of a line stay in the original
            // language while the known parts change.
            sb.Append(piece);
        }

        /// <summary>
        /// Draws two side-by-side buttons that fill area. Clicking the one not selected switches
        /// the language and sets a status line; both status literals are also ExtraPairs keys.
        /// </summary>
        internal static void DrawLanguagePicker(Rect area)
        {
            // Splits the width evenly around a 12-pixel gap: a 400-pixel area gives two 194-pixel
            // buttons, the second one starting 206 pixels from the left edge.
            float gap = 12f, width = (area.width - gap) / 2f;
            // LanguageButton returns true only for a click on the button that is not already
            // selected, so this branch runs only when the choice differs from the current
            // language.
            if (LanguageButton(new Rect(area.x, area.y, width, area.height), false, "PT · Português do Brasil")) { SetSpanish(false); RuntimeSupport.Status = "Idioma: Português do Brasil."; }
            // Right-hand button for Spanish, with the same rule.
            if (LanguageButton(new Rect(area.x + width + gap, area.y, width, area.height), true, "ES · Español")) { SetSpanish(true); RuntimeSupport.Status = "Idioma: Español."; }
        }

        /// <summary>
        /// Draws the section header, reserves a full-width row for the picker through GUILayout and
        /// leaves space after it; it is meant for use inside a GUILayout group.
        /// </summary>
        internal static void DrawLanguageSection()
        {
            // Title and hint are Portuguese literals that also appear as ExtraPairs keys.
            HudTheme.Section("Idioma", "Escolha o idioma do painel. A troca é imediata.", -1);
            // GetRect requests at least 10 by 56 pixels and expands to the available width, so the
            // two buttons share whatever width the panel provides.
            DrawLanguagePicker(GUILayoutUtility.GetRect(10f, 56f, GUILayout.ExpandWidth(true)));
            // Ten pixels of space below the picker before the next section.
            GUILayout.Space(10f);
        }

        // Flags are generated 48×32 textures kept in memory and
        // destroyed on Shutdown.
        private static bool LanguageButton(Rect rect, bool spanish, string label)
        {
            // The button of the active language is drawn as selected and can never report a
            // change.
            bool selected = spanish == IsSpanish;
            // Hover applies only while GUI is enabled and the mouse is inside rect, so a disabled
            // panel shows no hover.
            bool hovered = GUI.enabled && rect.Contains(Event.current.mousePosition);
            // Selected takes priority over hover, and hover over the plain card colour.
            HudTheme.Box(rect, selected ? HudTheme.Orange : hovered ? HudTheme.Hover : HudTheme.Card);
            // A 33 by 22 flag, matching the textures' 3:2 ratio, placed 14 pixels from the left
            // and centred vertically: in a 56-pixel row its top sits 17 pixels down.
            Rect flag = new Rect(rect.x + 14f, rect.y + (rect.height - 22f) / 2f, 33f, 22f);
            // Draws only during repaint; see DrawFlag.
            DrawFlag(flag, spanish);
            // The label starts 12 pixels after the flag, and its width leaves out the flag plus 40
            // pixels of margin. Selected buttons use ink-coloured text on the orange fill.
            HudTheme.TextRaw(new Rect(flag.xMax + 12f, rect.y, rect.width - flag.width - 40f, rect.height), label, 17, selected ? HudTheme.Ink : HudTheme.White, true, TextAnchor.MiddleLeft);
            // An invisible button over the whole rect takes the click after the visuals are drawn,
            // so a click anywhere on the card counts.
            bool activated = GUI.Button(rect, GUIContent.none, GUIStyle.none);
            // The click sound plays even on the already selected button, although that click
            // changes nothing.
            if (activated) UiFeedback.Click();
            // True only for a click on the unselected button.
            return activated && !selected;
        }

        /// <summary>
        /// Draws the flag for one language, creating its texture the first time it is needed.
        /// </summary>
        private static void DrawFlag(Rect rect, bool spanish)
        {
            // Only Repaint events draw; a null Event.current is handled, and layout or input
            // passes skip the work.
            if (Event.current == null || Event.current.type != EventType.Repaint) return;
            // Unity's bool conversion also treats a destroyed texture as missing, so it gets
            // rebuilt instead of drawn. The assignment inside the expression stores the new
            // texture for later frames.
            Texture2D flag = spanish ? (spainFlag ? spainFlag : (spainFlag = BuildFlag(true))) : (brazilFlag ? brazilFlag : (brazilFlag = BuildFlag(false)));
            // Draws only when a texture is actually available.
            if (flag) GUI.DrawTexture(rect, flag);
        }

        /// <summary>
        /// Paints a 48 by 32 texture pixel by pixel: three horizontal bands for Spanish, or for
        /// Brazil a gold diamond on green with a blue disc crossed by a thin white band.
        /// </summary>
        private static Texture2D BuildFlag(bool spanish)
        {
            // Every shape constant below is in these pixel units.
            const int width = 48, height = 32;
            // RGBA32 without mipmaps. HideAndDontSave keeps the texture out of the hierarchy and
            // out of saves and stops Resources.UnloadUnusedAssets from freeing it, so only an
            // explicit Destroy releases it. Bilinear filtering with clamping smooths scaling to
            // the 33 by 22 draw size without wrapping at the edges.
            var texture = new Texture2D(width, height, TextureFormat.RGBA32, false) { hideFlags = global::UnityEngine.HideFlags.HideAndDontSave, filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
            // One Color32 per pixel in row-major order, the layout SetPixels32 expects, with row 0
            // at the bottom.
            var pixels = new global::UnityEngine.Color32[width * height];
            // Colour constants as 0 to 255 RGBA with full alpha. Red and yellow serve the Spanish
            // flag, the next four the Brazilian one.
            var red = new global::UnityEngine.Color32(198, 11, 30, 255);
            var yellow = new global::UnityEngine.Color32(255, 196, 0, 255);
            var green = new global::UnityEngine.Color32(0, 151, 57, 255);
            var gold = new global::UnityEngine.Color32(254, 221, 0, 255);
            var blue = new global::UnityEngine.Color32(1, 33, 105, 255);
            var white = new global::UnityEngine.Color32(255, 255, 255, 255);
            // Visits every pixel once. The shape tests use each pixel's centre, hence the + .5
            // offsets below.
            for (int y = 0; y < height; y++) for (int x = 0; x < width; x++)
            {
                global::UnityEngine.Color32 pixel;
                // Rows 8 to 23 form the yellow middle band, half the height, with 8 red rows above
                // and below. The band is symmetric, so it does not matter that row 0 is the
                // bottom.
                if (spanish) pixel = (y >= 8 && y < 24) ? yellow : red;
                else
                {
                    // a and b scale the distance from the centre so the diamond's edge lies at a +
                    // b = 1. It reaches 20 pixels (48 / 2.4) left and right and 13 up and down,
                    // leaving green margins of 4 and 3 pixels.
                    float a = Mathf.Abs(x + .5f - width / 2f) / (width / 2.4f), b = Mathf.Abs(y + .5f - height / 2f) / 13f;
                    // Offsets of the pixel centre from the flag centre, used by the disc test.
                    float dx = x + .5f - width / 2f, dy = y + .5f - height / 2f;
                    // Inside a 7.2-pixel radius the pixel is blue, except where |dy + 0.18·dx| <
                    // 1.1, a band about 2.2 pixels thick tilted slightly off horizontal, which is
                    // white. At pixel (24, 16), dx = dy = 0.5 gives 0.59, so that pixel is white.
                    if (dx * dx + dy * dy <= 7.2f * 7.2f) pixel = Mathf.Abs(dy + dx * 0.18f) < 1.1f ? white : blue;
                    else pixel = (a + b <= 1f) ? gold : green;
                }
                // Row-major index: y full rows of 48 pixels, plus x.
                pixels[y * width + x] = pixel;
            }
            // Apply(false, true) uploads without building mipmaps and makes the texture
            // non-readable, which frees its CPU-side pixel copy.
            texture.SetPixels32(pixels); texture.Apply(false, true); return texture;
        }

        /// <summary>
        /// Releases the flag textures and caches and drops every Changed subscriber. The language,
        /// Revision and the built tables stay as they are.
        /// </summary>
        internal static void Shutdown()
        {
            // Unity's bool test skips a null or already destroyed texture.
            if (brazilFlag) UnityEngine.Object.Destroy(brazilFlag);
            // Same release for the Spanish flag.
            if (spainFlag) UnityEngine.Object.Destroy(spainFlag);
            // Destroy takes effect only at the end of the frame. Clearing the fields keeps
            // DrawFlag from drawing a texture that is about to go, and the next draw builds fresh
            // ones.
            spainFlag = null;
            brazilFlag = null;
            // Both caches are emptied; they refill on demand if translation is used again.
            composed.Clear();
            arrays.Clear();
            // Removes every subscriber at once, including those from other classes; each must
            // subscribe again to hear later changes.
            Changed = null;
        }

        /// <summary>
        /// Flat key/value list read two entries at a time by AddPairs after SpanishPairs, so an
        /// entry here takes effect only for keys SpanishPairs lacks. Identity pairs such as
        /// "Idioma" still matter, because an exact hit returns at once instead of going through
        /// Compose. It holds the picker's own texts and a few labels and rarity words.
        /// </summary>
        private static readonly string[] ExtraPairs =
        {
            "Idioma", "Idioma",
            "Escolha o idioma do painel. A troca é imediata.", "Elige el idioma del panel. El cambio es inmediato.",
            "Idioma: Português do Brasil.", "Idioma: Portugués de Brasil.",
            "Idioma: Español.", "Idioma: Español.",
            "Português do Brasil", "Portugués de Brasil",
            "Espanhol", "Español",
            "Pronto.", "Listo.",
            "Caído", "Caído",
            "Stamina", "Stamina",
            "comum", "común",
            "incomum", "poco común",
            "rara", "rara",
            "especial", "especial",
            "Gravata-borboleta", "Pajarita",
            "Sem ponto de navegação para criar o monstro.", "No hay punto de navegación para crear el monstruo.",
            "objeto", "objeto",
            "Cópia de segurança", "Copia de seguridad",
        };

        /// <summary>
        /// Main key/value table, flat like ExtraPairs and added before it. Keys are matched
        /// ordinally in whatever language they are written, which includes one English message. A
        /// repeated key keeps its first value; "Não foi possível guardar a captura local." appears
        /// twice with the same text. Keys that IsFragment accepts become fragments, and keys with
        /// digits, such as "Congelar · 30 s", also yield slot forms when both sides keep the same
        /// numbers in the same order.
        /// </summary>
        private static readonly string[] SpanishPairs =
        {
            "Terceira pessoa — atrás", "Tercera persona — detrás",
            "Terceira pessoa — de frente", "Tercera persona — de frente",
            "Primeira pessoa", "Primera persona",
            " alterna · ", " alterna · ",
            "Atrás", "Detrás",
            "De frente", "De frente",
            "A câmera se aproxima das paredes. Estes ajustes aparecem só para você.", "La cámara se acerca a las paredes. Estos ajustes solo los ves tú.",
            " m · a câmera se aproxima ao encontrar paredes.", " m · la cámara se acerca al encontrar paredes.",
            "A mira continua apontando na direção do personagem.", "La mira sigue apuntando en la dirección del personaje.",
            "Captura local guardada. Para continuar, importe uma cópia no menu principal.", "Captura local guardada. Para continuar, importa una copia en el menú principal.",
            "Guardando o último progresso recebido…", "Guardando el último progreso recibido…",
            "A captura não foi guardada.", "La captura no se guardó.",
            "Não foi possível listar as capturas.", "No se pudieron listar las capturas.",
            "Continuar sem o anfitrião original", "Continuar sin el anfitrión original",
            "Guarda o progresso recebido e cria uma campanha sua depois.", "Guarda el progreso recibido y crea después una campaña tuya.",
            "Guardar progresso como convidado", "Guardar progreso como invitado",
            "Captura no máximo a cada 30 segundos, após sincronização nativa completa.", "Captura como máximo cada 30 segundos, tras la sincronización nativa completa.",
            "Capturar agora", "Capturar ahora",
            "Grupos recebidos nesta sala · ", "Grupos recibidos en esta sala · ",
            "Continua o progresso conhecido, não a cena em andamento. Objetos soltos, inimigos, extrações, tempo total e dados nunca enviados pelo anfitrião não são recuperados. Jogadores ausentes podem não ter sido transmitidos; compras compartilhadas anteriores não são recriadas.", "Continúa el progreso conocido, no la escena en curso. Los objetos sueltos, enemigos, extracciones, tiempo total y datos nunca enviados por el anfitrión no se recuperan. Los jugadores ausentes pueden no haberse transmitido; las compras compartidas anteriores no se recrean.",
            "Importar em novo slot", "Importar en nueva ranura",
            "Manual, no menu principal. Seus salvamentos existentes ficam intactos.", "Manual, en el menú principal. Tus partidas guardadas existentes quedan intactas.",
            "Atualizar capturas", "Actualizar capturas",
            "Nenhuma captura disponível", "Ninguna captura disponible",
            "Entre como convidado e aguarde o recebimento do progresso.", "Entra como invitado y espera a recibir el progreso.",
            "Arquivo · ", "Archivo · ",
            " UTC", " UTC",
            "Progresso capturado · ", "Progreso capturado · ",
            " UTC · nível ", " UTC · nivel ",
            "Saia da sala e volte ao menu principal desconectado para importar.", "Sal de la sala y vuelve al menú principal desconectado para importar.",
            "Confirmar criação do novo slot", "Confirmar creación de la nueva ranura",
            "Preparar continuidade", "Preparar continuidad",
            "Novo slot disponível no menu do jogo. Escolha-o para hospedar a continuação.", "Nueva ranura disponible en el menú del juego. Elígela para alojar la continuación.",
            "A fase é recriada pelo jogo. Slots de inventário são excluídos como no save nativo; itens desconhecidos impedem a importação. O relógio da nova campanha começa em zero.", "El juego recrea la fase. Las ranuras de inventario se excluyen como en el guardado nativo; los objetos desconocidos impiden la importación. El reloj de la nueva campaña empieza en cero.",
            "Entre como convidado para observar o progresso recebido.", "Entra como invitado para observar el progreso recibido.",
            "Captura indisponível nesta versão do jogo.", "Captura no disponible en esta versión del juego.",
            "Piloto parado: alguém segurou o carrinho.", "Piloto detenido: alguien agarró el carrito.",
            "Carrinho de bolso selecionado.", "Carrito de bolsillo seleccionado.",
            "Carrinho selecionado.", "Carrito seleccionado.",
            "Nenhum carrinho físico disponível.", "Ningún carrito físico disponible.",
            "Solte um carrinho no chão antes de usar o piloto.", "Suelta un carrito en el suelo antes de usar el piloto.",
            "Carrinho parado.", "Carrito detenido.",
            "Solte o carrinho primeiro.", "Suelta el carrito primero.",
            "Destino indisponível nesta fase.", "Destino no disponible en esta fase.",
            "Destino removido; carrinho parado.", "Destino eliminado; carrito detenido.",
            "Carrinho seguindo a rota.", "Carrito siguiendo la ruta.",
            "Carrinho seguindo trecho livre.", "Carrito siguiendo un tramo libre.",
            "Sem rota livre até o destino. Aproxime o carrinho e tente novamente.", "No hay ruta libre hasta el destino. Acerca el carrito e inténtalo de nuevo.",
            "Carrinho chegou ao destino.", "El carrito llegó al destino.",
            "Carrinho bloqueado. Abra a porta ou retire o obstáculo.", "Carrito bloqueado. Abre la puerta o quita el obstáculo.",
            " valores colocados no carrinho; confira o espaço disponível.", " objetos de valor colocados en el carrito; revisa el espacio disponible.",
            "Entre na sua partida para carregar objetos.", "Entra en tu partida para cargar objetos.",
            "Selecione um carrinho ou fique a até 6 m de um.", "Selecciona un carrito o quédate a menos de 6 m de uno.",
            "Este carrinho não tem área de carga disponível.", "Este carrito no tiene área de carga disponible.",
            " objeto(s) carregado(s). Confira o espaço no carrinho.", " objeto(s) cargado(s). Revisa el espacio en el carrito.",
            "Nenhum objeto solto disponível, ou limite de 12 posições atingido.", "Ningún objeto suelto disponible, o se alcanzó el límite de 12 posiciones.",
            "Leve o carrinho a até 6 m da extração.", "Lleva el carrito a menos de 6 m de la extracción.",
            " valores descarregados. A extração mantém a contagem e as regras nativas.", " objetos de valor descargados. La extracción mantiene el conteo y las reglas nativas.",
            "Já existe uma extração ativa; conclua-a antes de abrir outra.", "Ya hay una extracción activa; termínala antes de abrir otra.",
            "Nenhuma extração livre e destravada disponível.", "Ninguna extracción libre y desbloqueada disponible.",
            "Comando enviado à extração pelo fluxo nativo.", "Comando enviado a la extracción por el flujo nativo.",
            "Carona ligada. Pule ou afaste-se para sair.", "Viaje activado. Salta o aléjate para bajar.",
            " em movimento · cada carrinho mantém seu destino.", " en movimiento · cada carrito mantiene su destino.",
            "Entre na sua partida", "Entra en tu partida",
            "Os comandos ficam disponíveis quando seu personagem e o mapa estiverem prontos.", "Los comandos estarán disponibles cuando tu personaje y el mapa estén listos.",
            "Carrinho de bolso", "Carrito de bolsillo",
            "Carrinho", "Carrito",
            "Escolha um carrinho", "Elige un carrito",
            "Use Selecionar próximo. Tire o carrinho de bolso do inventário antes de usá-lo.", "Usa Seleccionar cercano. Saca el carrito de bolsillo del inventario antes de usarlo.",
            "Selecionar próximo", "Seleccionar cercano",
            "Até mim", "Hasta mí",
            "À extração", "A la extracción",
            "Ao caminhão", "Al camión",
            "Parar este", "Detener este",
            "Pegar carona", "Subirse",
            "Cuide da carga", "Cuida la carga",
            "Carregar valores", "Cargar objetos de valor",
            "Descarregar na extração", "Descargar en la extracción",
            "Abrir extração", "Abrir extracción",
            "Até 8 valores próximos por comando. Descarregue perto da extração; o dinheiro segue o fluxo normal do jogo.", "Hasta 8 objetos de valor cercanos por comando. Descarga cerca de la extracción; el dinero sigue el flujo normal del juego.",
            "Velocidade, proteção e atalhos", "Velocidad, protección y atajos",
            "Velocidade · ", "Velocidad · ",
            " m/s", " m/s",
            "Proteger a carga", "Proteger la carga",
            "Enquanto o carrinho estiver em movimento.", "Mientras el carrito esté en movimiento.",
            "Atalhos de carrinho", "Atajos de carrito",
            "Cada carrinho mantém seu destino. Portas fechadas e obstáculos podem impedir o caminho.", "Cada carrito mantiene su destino. Las puertas cerradas y los obstáculos pueden impedir el paso.",
            "Parar todos", "Detener todos",
            "Selecione um carrinho.", "Selecciona un carrito.",
            "Salvar neste espaço", "Guardar en este espacio",
            "Perfil guardado no espaço ", "Perfil guardado en el espacio ",
            "Conferir salvo", "Revisar guardado",
            "Guarda poderes e movimento, sem alterar seu progresso.", "Guarda poderes y movimiento, sin cambiar tu progreso.",
            "Invencível", "Invencible",
            "Fôlego infinito", "Aliento infinito",
            "Superforça", "Superfuerza",
            "Pegar de longe", "Agarrar de lejos",
            "Invisível à IA", "Invisible para la IA",
            "Evitar quedas", "Evitar caídas",
            "Correr agachado", "Correr agachado",
            "Fôlego agachado", "Aliento agachado",
            "Saltos ilimitados", "Saltos ilimitados",
            "Velocidade personalizada", "Velocidad personalizada",
            "Multiplicador de velocidade", "Multiplicador de velocidad",
            "Meu perfil", "Mi perfil",
            "Normal", "Normal",
            "Exploração", "Exploración",
            "Caos", "Caos",
            "Ligado", "Activado",
            "Desligado", "Desactivado",
            " ajuste(s) aplicado(s).", " ajuste(s) aplicado(s).",
            " ajuste(s) de anfitrião ignorado(s).", " ajuste(s) de anfitrión ignorado(s).",
            "Este espaço ainda não tem um perfil válido.", "Este espacio aún no tiene un perfil válido.",
            "Seu jeito de jogar", "Tu forma de jugar",
            "Escolha e confira antes de aplicar.", "Elige y revisa antes de aplicar.",
            "Conferir · ", "Revisar · ",
            "Seus ajustes já correspondem a este perfil.", "Tus ajustes ya coinciden con este perfil.",
            "Aplicar mudanças", "Aplicar cambios",
            "Cancelar", "Cancelar",
            "Meus perfis", "Mis perfiles",
            "Guarde seus ajustes e confira antes de reaplicar.", "Guarda tus ajustes y revisa antes de volver a aplicarlos.",
            "Nome do perfil", "Nombre del perfil",
            "Buscar", "Buscar",
            "Encontrar uma função", "Encontrar una función",
            "Fechar painel · R / Esc", "Cerrar panel · R / Esc",
            "Busque pelo que quer fazer.", "Busca lo que quieres hacer.",
            "‹ Voltar", "‹ Volver",
            "Seus favoritos. Um clique e pronto.", "Tus favoritos. Un clic y listo.",
            "Seu robô, do seu jeito.", "Tu robot, a tu manera.",
            "O que vamos fazer juntos?", "¿Qué hacemos juntos?",
            "Deixe tudo do seu jeito.", "Deja todo a tu manera.",
            "Início", "Inicio",
            "Meu personagem", "Mi personaje",
            "Criar", "Crear",
            "Pessoas", "Personas",
            "Aparência", "Apariencia",
            "Objeto", "Objeto",
            "Sala", "Sala",
            "Minha visão", "Mi visión",
            "Planejar compras", "Planificar compras",
            "Ajustes", "Ajustes",
            "Carrinhos", "Carritos",
            "Alvos", "Objetivos",
            "Você", "Tú",
            "Ferramentas", "Herramientas",
            "Meus atalhos", "Mis atajos",
            "Tudo à mão.", "Todo a mano.",
            "Campanha e saves", "Campaña y partidas guardadas",
            "Preferências", "Preferencias",
            "Teclas", "Teclas",
            "Ajuda", "Ayuda",
            "Geração", "Generación",
            "Jogadores", "Jugadores",
            "Poderes", "Poderes",
            "Movimento", "Movimiento",
            "Inventário", "Inventario",
            "Inventários", "Inventarios",
            "Melhorias", "Mejoras",
            "Entradas em andamento", "Entradas en curso",
            "Nome da sala", "Nombre de la sala",
            "Mapa", "Mapa",
            "Marcadores", "Marcadores",
            "Trilha", "Rastro",
            "Câmera", "Cámara",
            "Equipe", "Equipo",
            "Opções do alvo · F", "Opciones del objetivo · F",
            "Entradas", "Entradas",
            "Mundo", "Mundo",
            "Compras", "Compras",
            "Continuidade", "Continuidad",
            "Sessão", "Sesión",
            "Salvamentos", "Partidas guardadas",
            "Atalhos", "Atajos",
            "Conexão e desempenho", "Conexión y rendimiento",
            "Sobre o R.O.P.E", "Acerca de R.O.P.E",
            "Diagnóstico", "Diagnóstico",
            "R.O.P.E · Tudo à mão.", "R.O.P.E · Todo a mano.",
            "R: painel · F: alvo · F10: copiar aparência. Ajuste as teclas em Ajustes → Teclas.", "R: panel · F: objetivo · F10: copiar apariencia. Ajusta las teclas en Ajustes → Teclas.",
            "Entrada durante a fase, extração e sincronização ainda precisam de validação em partida.", "La entrada durante la fase, la extracción y la sincronización aún necesitan validación en partida.",
            "Poderes e movimento", "Poderes y movimiento",
            "Copiar, mudar e salvar", "Copiar, cambiar y guardar",
            "Marcadores, trilha de volta, mapa e câmera", "Marcadores, rastro de vuelta, mapa y cámara",
            "Compare duas cestas antes de comprar", "Compara dos cestas antes de comprar",
            "Veja quem está chegando e controle o acesso", "Mira quién está llegando y controla el acceso",
            "Inventários, melhorias e administração", "Inventarios, mejoras y administración",
            "Sua sala", "Tu sala",
            "Nome, privacidade, mapa e voltar ao lobby", "Nombre, privacidad, mapa y volver al lobby",
            "Objetos, carrinhos e alvos", "Objetos, carritos y objetivos",
            "Interface, aviso de entrada e perfis", "Interfaz, aviso de entrada y perfiles",
            "Mudar os atalhos", "Cambiar los atajos",
            "Continuar com outro anfitrião ou retomar seu save", "Continuar con otro anfitrión o retomar tu partida guardada",
            "Diagnóstico e informações", "Diagnóstico e información",
            "Editar e desfazer", "Editar y deshacer",
            "Carregar e mover", "Cargar y mover",
            "Ações em quem você mira", "Acciones sobre quien apuntas",
            "Pessoal", "Personal",
            "Voo", "Vuelo",
            "Use os controles normais do jogo.", "Usa los controles normales del juego.",
            "Fôlego ao agachar", "Aliento al agacharse",
            "Corra agachado sem gastar energia.", "Corre agachado sin gastar energía.",
            "Interface e avisos", "Interfaz y avisos",
            "Perfis de jogo", "Perfiles de juego",
            "Atalhos favoritos", "Atajos favoritos",
            "Avisos", "Avisos",
            "Escolha o que quer ouvir enquanto joga.", "Elige lo que quieres oír mientras juegas.",
            "Voar e atravessar", "Volar y atravesar",
            "Correr e agachar", "Correr y agacharse",
            "Voo, paredes e saltos", "Vuelo, paredes y saltos",
            "Agachamento e velocidade", "Agacharse y velocidad",
            "Ajustar voo, colisão e saltos", "Ajustar vuelo, colisión y saltos",
            "Ajustar corrida agachada e velocidade", "Ajustar carrera agachada y velocidad",
            "Nada por aqui", "Nada por aquí",
            "Tente outra palavra: aparência, itens, entradas ou carrinho.", "Prueba otra palabra: apariencia, objetos, entradas o carrito.",
            "Tudo à mão", "Todo a mano",
            "Editar atalhos", "Editar atajos",
            "Mire e pressione F", "Apunta y pulsa F",
            "As opções aparecem perto do alvo.", "Las opciones aparecen cerca del objetivo.",
            "Mire em um jogador para copiar a aparência.", "Apunta a un jugador para copiar su apariencia.",
            "Só anfitrião", "Solo anfitrión",
            "SÓ ANFITRIÃO", "SOLO ANFITRIÓN",
            "INDISPONÍVEL", "NO DISPONIBLE",
            "COPIAR", "COPIAR",
            "ABRIR", "ABRIR",
            "Favoritos", "Favoritos",
            "Recentes", "Recientes",
            "Organizar favoritos", "Organizar favoritos",
            "Escolha suas ações em Organizar favoritos.", "Elige tus acciones en Organizar favoritos.",
            "Seus próximos atalhos usados aparecem aqui.", "Tus próximos atajos usados aparecen aquí.",
            "SUA SALA", "TU SALA",
            "CONVIDADO", "INVITADO",
            "R / Esc para fechar", "R / Esc para cerrar",
            "O que você procura?", "¿Qué buscas?",
            "Vamos jogar?", "¿Jugamos?",
            "Ex.: voar, aparência, equipe", "Ej.: volar, apariencia, equipo",
            "Fechar busca", "Cerrar búsqueda",
            "Módulo", "Módulo",
            "Falha", "Fallo",
            "Não foi possível salvar a captura local.", "No se pudo guardar la captura local.",
            "Captura salva: ", "Captura guardada: ",
            "Sem cliente", "Sin cliente",
            "Não foi possível preparar a captura da falha.", "No se pudo preparar la captura del fallo.",
            "Observações locais; não confirmam a causa de falhas nem o resultado no convidado. Sem nomes, IDs, conteúdo de mensagens ou pilhas de erro. FPS resume os quadros amostrados; contadores de bytes são cumulativos do cliente Photon, não taxa por segundo. Campos nativos desconhecidos usam null ou -1. Pausas podem ser renovadas: tempo restante não prevê fim do carregamento. Orçamento de despacho é observado no quadro da amostra, não é custo médio da rede.", "Observaciones locales; no confirman la causa de los fallos ni el resultado en el invitado. Sin nombres, IDs, contenido de mensajes ni pilas de error. FPS resume los fotogramas muestreados; los contadores de bytes son acumulados del cliente Photon, no tasa por segundo. Los campos nativos desconocidos usan null o -1. Las pausas pueden renovarse: el tiempo restante no predice el fin de la carga. El presupuesto de despacho se observa en el fotograma de la muestra, no es el costo medio de la red.",
            "Coleta desligada.", "Recolección desactivada.",
            "Aguarde terminar a gravação atual.", "Espera a que termine la grabación actual.",
            "Ligue a coleta e aguarde as primeiras amostras.", "Activa la recolección y espera las primeras muestras.",
            "Gravando captura local…", "Grabando captura local…",
            "Não foi possível preparar a captura local.", "No se pudo preparar la captura local.",
            "Ajude a entender uma falha. Tudo fica neste computador.", "Ayuda a entender un fallo. Todo queda en este ordenador.",
            "Coletar diagnóstico", "Recolectar diagnóstico",
            "Salvar diagnóstico", "Guardar diagnóstico",
            "Salvando…", "Guardando…",
            "Aguardando as primeiras amostras…", "Esperando las primeras muestras…",
            "Ligue a coleta para preparar uma captura.", "Activa la recolección para preparar una captura.",
            "Mais detalhes", "Más detalles",
            "Salvar ao detectar falha", "Guardar al detectar un fallo",
            "Até três capturas automáticas; intervalo mínimo de 30 segundos.", "Hasta tres capturas automáticas; intervalo mínimo de 30 segundos.",
            "Também registra média de quadro ≥ 50 ms ou fila ≥ 64 comandos por 3 segundos. A lentidão ignora carregamento, menus e janela sem foco; a fila pode ser observada durante o carregamento.", "También registra una media de fotograma ≥ 50 ms o una cola ≥ 64 comandos durante 3 segundos. La lentitud ignora cargas, menús y ventana sin foco; la cola puede observarse durante la carga.",
            "Carregamentos conectados acima de 30 segundos também são registrados, mesmo com a fila vazia. Isso indica uma espera; não comprova travamento.", "Las cargas conectadas de más de 30 segundos también se registran, incluso con la cola vacía. Esto indica una espera; no prueba un bloqueo.",
            "/120 amostras · ", "/120 muestras · ",
            "/64 eventos · cerca de 60 segundos.", "/64 eventos · unos 60 segundos.",
            "Limpar histórico em memória", "Limpiar historial en memoria",
            "Sem nomes, IDs, mensagens ou pilhas de erro. A coleta não altera a rede.", "Sin nombres, IDs, mensajes ni pilas de error. La recolección no altera la red.",
            "Arquivos: BepInEx/config/RepoGeral/diagnosticos. As capturas substituem seus próprios arquivos anteriores.", "Archivos: BepInEx/config/RepoGeral/diagnosticos. Las capturas reemplazan sus propios archivos anteriores.",
            "Histórico em memória limpo. Arquivos já salvos foram preservados.", "Historial en memoria limpio. Los archivos ya guardados se conservaron.",
            "conexão", "conexión",
            "desconexão", "desconexión",
            "RPC não encontrado", "RPC no encontrado",
            "Carregamento", "Carga",
            "Interface", "Interfaz",
            "Índice da cena", "Índice de la escena",
            "Entrada", "Entrada",
            "Visual", "Visual",
            "Menu do alvo", "Menú del objetivo",
            "Lista do lobby", "Lista del lobby",
            "Lista de servidores", "Lista de servidores",
            "Histórico de edições", "Historial de ediciones",
            "Seleção", "Selección",
            "Posicionamento", "Posicionamiento",
            "Distribuição", "Distribución",
            "Movimento dos convidados", "Movimiento de los invitados",
            "Nenhum ajuste para desfazer", "Ningún ajuste para deshacer",
            "Desfazer ", "Deshacer ",
            "Nenhum ajuste reversível salvo para este objeto.", "Ningún ajuste reversible guardado para este objeto.",
            "O objeto mudou depois da edição. Histórico descartado para preservar o estado atual.", "El objeto cambió después de la edición. Historial descartado para conservar el estado actual.",
            "Ajuste desfeito: ", "Ajuste deshecho: ",
            "Voo desligado ao mudar de fase.", "Vuelo desactivado al cambiar de fase.",
            "Voo encerrado; física normal restaurada.", "Vuelo terminado; física normal restaurada.",
            "Voo ativo · atravessando paredes", "Vuelo activo · atravesando paredes",
            "Voo ativo · colisões normais", "Vuelo activo · colisiones normales",
            "Retornou ao último ponto livre antes de restaurar as colisões.", "Volviste al último punto libre antes de restaurar las colisiones.",
            "LIGADO · Voar", "ACTIVADO · Volar",
            "DESLIGADO · Voar", "DESACTIVADO · Volar",
            "LIGADO", "ACTIVADO",
            "DESLIGADO", "DESACTIVADO",
            " · Atravessar paredes · ", " · Atravesar paredes · ",
            "Movimento livre", "Movimiento libre",
            "Disponível no seu personagem, inclusive como convidado.", "Disponible en tu personaje, incluso como invitado.",
            "Pular sobe · agachar desce · correr acelera. Menus e chat pausam o movimento.", "Saltar sube · agacharse baja · correr acelera. Los menús y el chat pausan el movimiento.",
            "Ajustar voo", "Ajustar vuelo",
            "Seguir a direção do olhar", "Seguir la dirección de la mirada",
            "Ao desligar ou mudar de fase", "Al desactivar o cambiar de fase",
            "Saia da parede antes de desligar; se necessário, você retorna ao último ponto livre. Voo e atravessar paredes desligam ao cair, morrer ou mudar de fase.", "Sal de la pared antes de desactivar; si es necesario, vuelves al último punto libre. El vuelo y atravesar paredes se desactivan al caer, morir o cambiar de fase.",
            "Voo desligado.", "Vuelo desactivado.",
            "Voo indisponível nesta versão do jogo; consulte o registro.", "Vuelo no disponible en esta versión del juego; consulta el registro.",
            "troca de cena ou sala", "cambio de escena o sala",
            "gerador indisponível", "generador no disponible",
            "nova geração", "nueva generación",
            "início da observação", "inicio de la observación",
            "marco observado", "hito observado",
            "espera sem novo marco há pelo menos 15 s", "espera sin nuevo hito desde hace al menos 15 s",
            "não observado", "no observado",
            "Geração observada: ", "Generación observada: ",
            "observação encerrada: ", "observación terminada: ",
            "A melhoria foi registrada, mas o efeito nativo encontrou uma falha. Consulte o diagnóstico.", "La mejora se registró, pero el efecto nativo encontró un fallo. Consulta el diagnóstico.",
            "Invisível para inimigos", "Invisible para los enemigos",
            "Oculta este jogador da visão dos inimigos.", "Oculta a este jugador de la vista de los enemigos.",
            "Proteger contra dano", "Proteger contra daño",
            "Bloqueia o dano calculado na sua sala.", "Bloquea el daño calculado en tu sala.",
            "Danos calculados no computador do convidado continuam sob controle dele.", "El daño calculado en el ordenador del invitado sigue bajo su control.",
            "Mínimo base: ", "Mínimo base: ",
            "Mínimo base", "Mínimo base",
            "Aplicar à equipe", "Aplicar al equipo",
            "Mínimo base salvo. ", "Mínimo base guardado. ",
            " participante(s) aguardam terminar a carga e começar a se mover.", " participante(s) esperan terminar la carga y empezar a moverse.",
            "Mínimo base salvo. A equipe recebe os ajustes em pequenos lotes; níveis maiores são preservados.", "Mínimo base guardado. El equipo recibe los ajustes en pequeños lotes; los niveles mayores se conservan.",
            "Manter mínimos da equipe", "Mantener mínimos del equipo",
            "Aplica estes pisos aos jogadores atuais e a quem entrar depois; separado dos consumíveis compartilhados.", "Aplica estos mínimos a los jugadores actuales y a quien entre después; separado de los consumibles compartidos.",
            "Base de 0 a 100, antes dos consumíveis compartilhados. Os ganhos registrados somam à base; níveis maiores são preservados. Desligar não remove o que já foi concedido.", "Base de 0 a 100, antes de los consumibles compartidos. Las ganancias registradas se suman a la base; los niveles mayores se conservan. Desactivar no quita lo ya concedido.",
            "Jogador movido: ", "Jugador movido: ",
            "Proteção e fôlego", "Protección y aliento",
            "Também em pé ou correndo.", "También de pie o corriendo.",
            "Alcance e equilíbrio", "Alcance y equilibrio",
            "Amplia o alcance do agarrador.", "Amplía el alcance del agarrador.",
            "Impede cambalhotas involuntárias.", "Impide volteretas involuntarias.",
            "Poderes da sua sala", "Poderes de tu sala",
            "Erga objetos mais pesados.", "Levanta objetos más pesados.",
            "Oculta você da visão; os inimigos ainda podem ouvir.", "Te oculta de la vista; los enemigos aún pueden oírte.",
            "Voltar ao caminhão", "Volver al camión",
            "Administração da sala", "Administración de la sala",
            "Hospede sua própria sala para gerenciar jogadores e equipe.", "Aloja tu propia sala para gestionar jugadores y equipo.",
            "Jogador", "Jugador",
            "Bloqueios", "Bloqueos",
            "Entradas bloqueadas", "Entradas bloqueadas",
            "Os bloqueios continuam nas próximas sessões.", "Los bloqueos continúan en las próximas sesiones.",
            "Nenhum jogador bloqueado", "Ningún jugador bloqueado",
            "Use Bloquear entrada na aba Jogador quando precisar.", "Usa Bloquear entrada en la pestaña Jugador cuando lo necesites.",
            "Permitir entrada", "Permitir entrada",
            "Toda a equipe", "Todo el equipo",
            " jogadores conectados.", " jugadores conectados.",
            "Curar equipe", "Curar al equipo",
            "Trazer até mim", "Traer hasta mí",
            "Para escolher quem recebe os consumíveis, abra a aba Melhorias acima.", "Para elegir quién recibe los consumibles, abre la pestaña Mejoras arriba.",
            "Ajustar mínimos da equipe", "Ajustar mínimos del equipo",
            "Mínimos base", "Mínimos base",
            "Escolha o atributo. Consumíveis compartilhados são somados à base.", "Elige el atributo. Los consumibles compartidos se suman a la base.",
            " na sala", " en la sala",
            "Buscar pelo nome", "Buscar por nombre",
            "Nenhum resultado", "Ningún resultado",
            "Tente outro nome ou limpe a busca.", "Prueba otro nombre o borra la búsqueda.",
            " (você)", " (tú)",
            " · Caído", " · Caído",
            "Jogadores caídos também aparecem na lista.", "Los jugadores caídos también aparecen en la lista.",
            "Escolha alguém", "Elige a alguien",
            "Selecione um nome para abrir as ações.", "Selecciona un nombre para abrir las acciones.",
            "Vida ", "Vida ",
            "Curar", "Curar",
            "Cura solicitada pelo anfitrião.", "Curación solicitada por el anfitrión.",
            "Reviver", "Revivir",
            "Mover", "Mover",
            "Proteções", "Protecciones",
            "Atributos", "Atributos",
            "Moderação", "Moderación",
            "Ir até jogador", "Ir hasta el jugador",
            "Levar ao caminhão", "Llevar al camión",
            "Quantidade", "Cantidad",
            "Aplicar melhoria", "Aplicar mejora",
            "Edição administrativa: de −100 a 100 níveis. Para destinar consumíveis comprados, use a aba Melhorias.", "Edición administrativa: de −100 a 100 niveles. Para asignar consumibles comprados, usa la pestaña Mejoras.",
            "Confirmar expulsão", "Confirmar expulsión",
            "Expulsar", "Expulsar",
            "Confirmar bloqueio", "Confirmar bloqueo",
            "Bloquear entrada", "Bloquear entrada",
            "Confirmar eliminação", "Confirmar eliminación",
            "Eliminar jogador", "Eliminar jugador",
            "Clique novamente para confirmar: ", "Haz clic de nuevo para confirmar: ",
            "Estas ações pedem um segundo clique. Bloquear também impede futuras entradas.", "Estas acciones piden un segundo clic. Bloquear también impide futuras entradas.",
            "Melhoria registrada e sincronizada.", "Mejora registrada y sincronizada.",
            "Vida", "Vida",
            "Saltos extras", "Saltos extra",
            "Velocidade", "Velocidad",
            "Força ao pegar", "Fuerza al agarrar",
            "Alcance", "Alcance",
            "Força do arremesso", "Fuerza de lanzamiento",
            "Impulso", "Impulso",
            "Escalada", "Escalada",
            "Asas", "Alas",
            "Descanso agachado", "Descanso agachado",
            "Bateria da cabeça", "Batería de la cabeza",
            "Jogadores no mapa", "Jugadores en el mapa",
            "PRESSIONE R", "PULSA R",
            " na sala  ·  ", " en la sala  ·  ",
            " ms", " ms",
            "Abrir painel · R", "Abrir panel · R",
            " ativado.", " activado.",
            " desativado.", " desactivado.",
            "Recolher  −", "Contraer  −",
            "Ver mais  +", "Ver más  +",
            "Abrir painel R.O.P.E", "Abrir panel R.O.P.E",
            "Artes compactas", "Imágenes compactas",
            "Opcional · Aplica ao reabrir o jogo", "Opcional · Se aplica al reabrir el juego",
            "Reduz a memória das imagens e pode suavizar detalhes. Mantém os arquivos originais.", "Reduce la memoria de las imágenes y puede suavizar detalles. Mantiene los archivos originales.",
            "Este modelo de slot contém um identificador de rede; expansão desativada por compatibilidade.", "Este modelo de ranura contiene un identificador de red; ampliación desactivada por compatibilidad.",
            "Item preservado confirmado no seu inventário, sem criar cópias.", "Objeto conservado confirmado en tu inventario, sin crear copias.",
            "Um slot já estava ocupado; o item atual foi preservado.", "Una ranura ya estaba ocupada; se conservó el objeto actual.",
            "Um item já está com outro jogador; ele não foi retirado.", "Un objeto ya está con otro jugador; no se retiró.",
            "Pedido de reequipar enviado; aguardando confirmação do inventário.", "Solicitud de reequipar enviada; esperando la confirmación del inventario.",
            "Alguns itens não chegaram à nova etapa. O mod não recria itens perdidos ou destruídos.", "Algunos objetos no llegaron a la nueva etapa. El mod no recrea objetos perdidos o destruidos.",
            "Segure um item que possa ser guardado antes de escolher um slot vazio.", "Sostén un objeto que se pueda guardar antes de elegir una ranura vacía.",
            "Seus itens", "Tus objetos",
            "Clique em um espaço para retirar o item. Para guardar, segure um item e escolha um espaço vazio.", "Haz clic en un espacio para sacar el objeto. Para guardar, sostén un objeto y elige un espacio vacío.",
            "Item", "Objeto",
            "Vazio", "Vacío",
            "Inventário ainda indisponível", "Inventario aún no disponible",
            "Os espaços aparecem quando seu personagem terminar de carregar.", "Los espacios aparecen cuando tu personaje termine de cargar.",
            "Manter itens ao morrer", "Mantener objetos al morir",
            "Preserva o inventário equipado no seu personagem.", "Conserva el inventario equipado en tu personaje.",
            "Seus espaços", "Tus espacios",
            "A capacidade extra se aplica somente ao seu personagem.", "La capacidad extra solo se aplica a tu personaje.",
            "Espaços desejados · ", "Espacios deseados · ",
            "Seus convidados mantêm três espaços. Esvazie os últimos espaços antes de reduzir a capacidade.", "Tus invitados mantienen tres espacios. Vacía los últimos espacios antes de reducir la capacidad.",
            "Reequipar na próxima etapa", "Reequipar en la próxima etapa",
            "Usa somente itens preservados pelo jogo.", "Usa solo objetos conservados por el juego.",
            "Não recupera itens destruídos, deixados para trás ou de campanhas encerradas.", "No recupera objetos destruidos, dejados atrás o de campañas terminadas.",
            "Slots normais: 1, 2 e 3. Extras: teclas 4 a 9.", "Ranuras normales: 1, 2 y 3. Extras: teclas 4 a 9.",
            "Inventário aguardando dados", "Inventario esperando datos",
            " slots", " ranuras",
            " slots nativos conhecidos", " ranuras nativas conocidas",
            "Item selecionado", "Objeto seleccionado",
            "Cabeça de jogador", "Cabeza de jugador",
            "Objeto valioso", "Objeto de valor",
            "Objeto físico", "Objeto físico",
            "O editor de objetos não está disponível.", "El editor de objetos no está disponible.",
            "A personalização de objetos funciona apenas na sua própria sala.", "La personalización de objetos solo funciona en tu propia sala.",
            "Reabrindo o objeto selecionado: ", "Reabriendo el objeto seleccionado: ",
            "Segure um objeto com o feixe de agarrar e aperte F.", "Sostén un objeto con el rayo de agarre y pulsa F.",
            "Alterar objetos exige ser anfitrião.", "Cambiar objetos requiere ser anfitrión.",
            "O objeto não está mais disponível.", "El objeto ya no está disponible.",
            "Esta tela personaliza itens e objetos. Use as ferramentas de jogadores ou inimigos para esse alvo.", "Esta pantalla personaliza objetos. Usa las herramientas de jugadores o enemigos para ese objetivo.",
            "O objeto já está comprometido com a extração.", "El objeto ya está comprometido con la extracción.",
            "Objeto selecionado. Você pode soltá-lo e continuar editando.", "Objeto seleccionado. Puedes soltarlo y seguir editando.",
            "O objeto foi removido ou extraído. Segure outro objeto e aperte F.", "El objeto fue eliminado o extraído. Sostén otro objeto y pulsa F.",
            "Não foi possível alterar o objeto; consulte o registro.", "No se pudo cambiar el objeto; consulta el registro.",
            "Só o anfitrião pode alterar o valor.", "Solo el anfitrión puede cambiar el valor.",
            "O objeto foi removido ou já entrou na extração.", "El objeto fue eliminado o ya entró en la extracción.",
            "Aguarde o jogo terminar de definir o valor deste objeto.", "Espera a que el juego termine de definir el valor de este objeto.",
            "Aguarde o item terminar de carregar.", "Espera a que el objeto termine de cargar.",
            "Este objeto não possui valor ou preço editável.", "Este objeto no tiene valor ni precio editable.",
            "Aguarde o objeto ficar pronto na rede.", "Espera a que el objeto esté listo en la red.",
            " O valor anterior tinha danos ou estava fora da faixa; essa alteração não entra no desfazer.", " El valor anterior tenía daños o estaba fuera del rango; este cambio no entra en deshacer.",
            " Desfazer carga exige recarga contínua desligada.", " Deshacer la carga requiere la recarga continua desactivada.",
            "Digite um valor inteiro de 1 a 1.000.000. Exemplo: 2.500.", "Escribe un valor entero de 1 a 1.000.000. Ejemplo: 2.500.",
            "Perda de valor reparada; peças destruídas não são recriadas.", "Pérdida de valor reparada; las piezas destruidas no se recrean.",
            "carga da bateria", "carga de la batería",
            "Bateria atualizada.", "Batería actualizada.",
            "recarga contínua", "recarga continua",
            "Recarga contínua ligada.", "Recarga continua activada.",
            "Recarga contínua desligada.", "Recarga continua desactivada.",
            "Peso personalizado aplicado.", "Peso personalizado aplicado.",
            "Peso normal restaurado.", "Peso normal restaurado.",
            "proteção", "protección",
            "Proteção ligada.", "Protección activada.",
            "Proteção desligada.", "Protección desactivada.",
            "Gravidade desligada.", "Gravedad desactivada.",
            "Gravidade normal.", "Gravedad normal.",
            "Objeto congelado.", "Objeto congelado.",
            "Objeto liberado.", "Objeto liberado.",
            "Objeto solto.", "Objeto soltado.",
            "ajustes físicos", "ajustes físicos",
            "Este objeto já está em $ ", "Este objeto ya está en $ ",
            "Preço", "Precio",
            " aplicado: $ ", " aplicado: $ ",
            ". Entrega remota não confirmada.", ". Entrega remota no confirmada.",
            " O total da compra ainda não foi recalculado; retire e recoloque o item na extração.", " El total de la compra aún no se recalculó; saca y vuelve a poner el objeto en la extracción.",
            "Objeto trazido para a sua frente.", "Objeto traído frente a ti.",
            "Ajustes temporários desligados. A física normal retorna em até 0,3 segundo; opções globais continuam valendo.", "Ajustes temporales desactivados. La física normal vuelve en hasta 0,3 segundos; las opciones globales siguen vigentes.",
            "Só o anfitrião pode editar", "Solo el anfitrión puede editar",
            "Hospede a sala para alterar os objetos.", "Aloja la sala para cambiar los objetos.",
            "Selecionar objeto da mão", "Seleccionar objeto de la mano",
            "Nenhum objeto selecionado", "Ningún objeto seleccionado",
            "Segure um objeto ou mire nele e aperte F. Depois de selecionar, você pode soltá-lo.", "Sostén un objeto o apúntale y pulsa F. Después de seleccionarlo, puedes soltarlo.",
            " kg · ", " kg · ",
            "Na mão", "En la mano",
            "Solto", "Suelto",
            "Preço do item", "Precio del objeto",
            "Valor e reparo", "Valor y reparación",
            "Atual: $ ", "Actual: $ ",
            " · Inteiro: $ ", " · Entero: $ ",
            "Aplicar · Enter", "Aplicar · Enter",
            "Reparar valor", "Reparar valor",
            "Valor inicial", "Valor inicial",
            "Valor em dólares, em passos de 1.000. Exemplo: 5.000 = $ 5K no jogo.", "Valor en dólares, en pasos de 1.000. Ejemplo: 5.000 = $ 5K en el juego.",
            "Digite o novo valor e pressione Enter. Exemplo: 2.500. Limite: 1.000.000.", "Escribe el nuevo valor y pulsa Enter. Ejemplo: 2.500. Límite: 1.000.000.",
            "Este objeto não tem valor editável", "Este objeto no tiene valor editable",
            "Use Bateria ou Física para ver outros ajustes.", "Usa Batería o Física para ver otros ajustes.",
            "Carga atual · ", "Carga actual · ",
            "Bateria sem recarga", "Batería sin recarga",
            "Este objeto não aceita recarga pelo sistema do jogo.", "Este objeto no acepta recarga por el sistema del juego.",
            "Aplicar ", "Aplicar ",
            "Manter carregada", "Mantener cargada",
            "Válido nesta fase.", "Válido en esta fase.",
            "Este objeto não usa bateria", "Este objeto no usa batería",
            "Os ajustes físicos continuam disponíveis.", "Los ajustes físicos siguen disponibles.",
            "Física e proteção", "Física y protección",
            "Ajustes temporários deste objeto.", "Ajustes temporales de este objeto.",
            "Proteger contra quebra", "Proteger contra roturas",
            "Flutuar", "Flotar",
            "Congelar na posição", "Congelar en la posición",
            "Peso personalizado", "Peso personalizado",
            "Peso proposto · ", "Peso propuesto · ",
            " kg", " kg",
            "Aplicar peso", "Aplicar peso",
            "Leve: 0,1 kg", "Ligero: 0,1 kg",
            "Peso original", "Peso original",
            "O anfitrião calcula a física; os outros veem o movimento, sem receber o número do peso. Ajustes terminam ao desligar ou mudar de fase.", "El anfitrión calcula la física; los demás ven el movimiento, sin recibir el número del peso. Los ajustes terminan al desactivar o cambiar de fase.",
            "Soltar da mão", "Soltar de la mano",
            "Objeto solto; seleção mantida.", "Objeto soltado; selección mantenida.",
            "Restaurar ajustes e limpar seleção", "Restaurar ajustes y limpiar selección",
            "Restaurar este objeto", "Restaurar este objeto",
            "Limpar seleção", "Limpiar selección",
            "Seleção limpa. Os ajustes de outros objetos continuam ativos nesta fase.", "Selección limpia. Los ajustes de otros objetos siguen activos en esta fase.",
            "Restaurar todos os objetos editados", "Restaurar todos los objetos editados",
            "Valor", "Valor",
            "Bateria", "Batería",
            "Física", "Física",
            "Segure um objeto e aperte F para personalizá-lo.", "Sostén un objeto y pulsa F para personalizarlo.",
            "Avatar inicial confirmado; preparando início nativo do mapa", "Avatar inicial confirmado; preparando el inicio nativo del mapa",
            "confirmação inicial de NetworkManager recebida", "confirmación inicial de NetworkManager recibida",
            "Animação local concluída; preparando dados", "Animación local terminada; preparando datos",
            "sinal nativo pós-Start recebido (vínculo de voz; movimento não confirmado)", "señal nativa posterior a Start recibida (vínculo de voz; movimiento no confirmado)",
            "entrada retomada por nova confirmação nativa", "entrada retomada por nueva confirmación nativa",
            "Equipe confirmou carregamento; retomando entrada", "El equipo confirmó la carga; retomando la entrada",
            "retomada única após confirmações reais da equipe", "reanudación única tras confirmaciones reales del equipo",
            "Mapa recebido; aguardando preparação local do personagem", "Mapa recibido; esperando la preparación local del personaje",
            "módulos confirmados", "módulos confirmados",
            "Preparação local confirmada; liberando conclusão nativa", "Preparación local confirmada; liberando la conclusión nativa",
            "spawn e preparação local confirmados", "spawn y preparación local confirmados",
            "confirmação inicial de NetworkManager", "confirmación inicial de NetworkManager",
            "valores originais da geração indisponíveis", "valores originales de la generación no disponibles",
            "início nativo não enfileirado após limite de falhas", "inicio nativo no encolado tras el límite de fallos",
            "sequência inicial dirigida", "secuencia inicial dirigida",
            "ModulesReady real do convidado", "ModulesReady real del invitado",
            "PlayerSpawned de LevelGenerator (mapa/navmesh/ícones)", "PlayerSpawned de LevelGenerator (mapa/navmesh/iconos)",
            "estatísticas iniciais", "estadísticas iniciales",
            "conclusão nativa dirigida", "conclusión nativa dirigida",
            "animação local do convidado", "animación local del invitado",
            "barreira de animação da equipe", "barrera de animación del equipo",
            "conclusão da troca de fase nativa", "conclusión del cambio de fase nativo",
            "sinal pós-Start opcional", "señal opcional posterior a Start",
            "reconciliação do estado", "reconciliación del estado",
            "sem diretor", "sin director",
            "preparo local confirmado; conclusão enviada (caminhão)", "preparación local confirmada; conclusión enviada (camión)",
            "confirmação local de carregamento recebida", "confirmación local de carga recibida",
            "participante saiu antes de finalizar a entrada", "el participante salió antes de terminar la entrada",
            "participante saiu após a tentativa registrada", "el participante salió tras el intento registrado",
            "Entre na sua sala para configurar as entradas.", "Entra en tu sala para configurar las entradas.",
            "; sem confirmação pós-Start, sem reenvio do mundo. ", "; sin confirmación posterior a Start, sin reenvío del mundo. ",
            "Início nativo enfileirado; aguardando módulos reais", "Inicio nativo encolado; esperando módulos reales",
            "Enviando início nativo do mapa", "Enviando el inicio nativo del mapa",
            "início nativo dirigido enfileirado (evento, jogadores, quantidade de módulos; sem ACK remoto)", "inicio nativo dirigido encolado (evento, jugadores, cantidad de módulos; sin ACK remoto)",
            "contexto da entrada perdeu validade", "el contexto de la entrada perdió validez",
            "Confirmação nativa já observada; preparando dados", "Confirmación nativa ya observada; preparando datos",
            "Sincronização aguardou além do limite", "La sincronización esperó más allá del límite",
            "Sem confirmação nativa de carregamento", "Sin confirmación nativa de carga",
            ". Consulte o diagnóstico.", ". Consulta el diagnóstico.",
            "; nenhum reenvio de conexões foi tentado.", "; no se intentó reenviar conexiones.",
            "Aguardando espaço na fila de rede", "Esperando espacio en la cola de red",
            "Início nativo aguardando envio; confirmações reais preservadas", "Inicio nativo esperando envío; confirmaciones reales conservadas",
            "Preparação nativa aguardando nova tentativa", "Preparación nativa esperando un nuevo intento",
            "Posição inicial não enfileirada; aguardando nova tentativa", "Posición inicial no encolada; esperando un nuevo intento",
            "estatísticas iniciais enviadas em lotes", "estadísticas iniciales enviadas por lotes",
            "Preparando dados iniciais em pequenos lotes", "Preparando datos iniciales en pequeños lotes",
            "Não foi possível enviar a conclusão nativa; aguardando nova tentativa", "No se pudo enviar la conclusión nativa; esperando un nuevo intento",
            "Conclusão nativa enviada; aguardando animação local", "Conclusión nativa enviada; esperando la animación local",
            "conclusão nativa enviada após preparação", "conclusión nativa enviada tras la preparación",
            "Configuração local do caminhão concluída; preparando dados", "Configuración local del camión terminada; preparando datos",
            "Aguardando componentes nativos do novo jogador", "Esperando componentes nativos del nuevo jugador",
            "Sinal nativo pós-início observado; preparando dados", "Señal nativa posterior al inicio observada; preparando datos",
            "Restaurando sincronização antes de prosseguir", "Restaurando la sincronización antes de continuar",
            "Recuperação do carregamento não concluída após três tentativas", "Recuperación de la carga no completada tras tres intentos",
            "Aguardando confirmações reais dos jogadores", "Esperando confirmaciones reales de los jugadores",
            "Aguardando estatísticas antes de concluir o carregamento", "Esperando estadísticas antes de terminar la carga",
            "; conclusão remota não confirmada.", "; conclusión remota no confirmada.",
            "Recuperação de carregamento aguardando nova tentativa", "Recuperación de la carga esperando un nuevo intento",
            "Aguardando restauração de sincronização", "Esperando la restauración de la sincronización",
            "Fim de fase confirmado pelo próprio convidado", "Fin de fase confirmado por el propio invitado",
            "solicitação nativa de fim de fase enviada após carregamento", "solicitud nativa de fin de fase enviada tras la carga",
            "Aguardando confirmação nativa de fim de fase", "Esperando la confirmación nativa de fin de fase",
            "Carregamento liberado; dados do mundo aguardam a extração", "Carga liberada; los datos del mundo esperan la extracción",
            "Dados enviados: ", "Datos enviados: ",
            "Dados nativos enviados ao convidado; confirme movimento e interação no jogo.", "Datos nativos enviados al invitado; confirma el movimiento y la interacción en el juego.",
            "Enviando dados em pequenos lotes", "Enviando datos en pequeños lotes",
            "Falha ao enviar dados; tentativa ", "Fallo al enviar datos; intento ",
            ". Consulte o registro.", ". Consulta el registro.",
            "Aguarde a troca de fase para reenviar os dados do mundo.", "Espera el cambio de fase para reenviar los datos del mundo.",
            " convidado(s) com carregamento confirmado aguardando reenvio. Conexões e mortes já enviadas não serão repetidas.", " invitado(s) con carga confirmada esperando reenvío. Las conexiones y muertes ya enviadas no se repetirán.",
            "Diagnóstico de entrada registrado no log do mod.", "Diagnóstico de entrada registrado en el log del mod.",
            "estatísticas essenciais; modo mínimo", "estadísticas esenciales; modo mínimo",
            " valor(es) com máximo original não reconstruído", " valor(es) con máximo original no reconstruido",
            "módulo desligado", "módulo desactivado",
            "Configuração disponível somente na sua sala multijogador.", "Configuración disponible solo en tu sala multijugador.",
            "sala de espera pronta", "sala de espera lista",
            "sala de espera carregando", "sala de espera cargando",
            "fase em andamento", "fase en curso",
            "Sala pública visível e aberta", "Sala pública visible y abierta",
            "Sala privada aberta por convite", "Sala privada abierta por invitación",
            ": entrada direta na fase atual. ", ": entrada directa en la fase actual. ",
            "Aguardando o fim do carregamento; entrada sob controle do jogo.", "Esperando el fin de la carga; entrada bajo control del juego.",
            "Entrada durante a fase: experimental desativado.", "Entrada durante la fase: experimental desactivada.",
            "Entrada experimental indisponível nesta versão do jogo.", "Entrada experimental no disponible en esta versión del juego.",
            "Entrada fechada durante carregamento, extração final ou troca de fase.", "Entrada cerrada durante la carga, la extracción final o el cambio de fase.",
            "Entrada desativada para este tipo de fase.", "Entrada desactivada para este tipo de fase.",
            "Outro mod de entrada tardia está ativo: ", "Otro mod de entrada tardía está activo: ",
            ". Use apenas um.", ". Usa solo uno.",
            "Entrada pausada durante a operação de extração; reabre ao estabilizar.", "Entrada pausada durante la operación de extracción; se reabre al estabilizarse.",
            "Guarda estrita: extrações anteriores impedem novas entradas nesta fase.", "Protección estricta: las extracciones anteriores impiden nuevas entradas en esta fase.",
            "Mapa sem cobertura completa de conexões; entrada bloqueada até a próxima fase.", "Mapa sin cobertura completa de conexiones; entrada bloqueada hasta la próxima fase.",
            "Histórico de objetos incompleto; novas entradas aguardam uma fase com sincronização íntegra.", "Historial de objetos incompleto; las nuevas entradas esperan una fase con sincronización íntegra.",
            "Histórico da sala incompleto; entrada direta indisponível nesta sala.", "Historial de la sala incompleto; entrada directa no disponible en esta sala.",
            "Extrações sem cache nativo completo; aguardando estado consistente.", "Extracciones sin caché nativa completa; esperando un estado consistente.",
            "Aguardando a preparação dos jogadores e a restauração da sincronização antes de novas entradas.", "Esperando la preparación de los jugadores y la restauración de la sincronización antes de nuevas entradas.",
            "A cena atual ainda não está anunciada com segurança; entrada bloqueada.", "La escena actual aún no está anunciada con seguridad; entrada bloqueada.",
            "Aguardando estabilização da fase para reabrir.", "Esperando la estabilización de la fase para reabrir.",
            "Sala de espera aberta: ", "Sala de espera abierta: ",
            " jogadores.", " jugadores.",
            "Sala de espera fechada para novas entradas.", "Sala de espera cerrada para nuevas entradas.",
            "sala ou autoridade indisponível", "sala o autoridad no disponible",
            "mudança de sala", "cambio de sala",
            " • envios de geração: ", " • envíos de generación: ",
            " prefabs, ", " prefabs, ",
            " conexões", " conexiones",
            " • histórico de geração incompleto", " • historial de generación incompleto",
            " • início original: ", " • inicio original: ",
            " • confirmações iniciais: ", " • confirmaciones iniciales: ",
            " • inícios dirigidos enfileirados: ", " • inicios dirigidos encolados: ",
            " • ordem de chegada: ", " • orden de llegada: ",
            " • remoções de objetos: ", " • eliminaciones de objetos: ",
            " • entradas em andamento: ", " • entradas en curso: ",
            "restauração pendente • ", "restauración pendiente • ",
            "sincronização mínima", "sincronización mínima",
            "estados nativos disponíveis", "estados nativos disponibles",
            "Jogar junto, mesmo chegando depois", "Jugar juntos, aunque llegues después",
            "As opções abaixo controlam apenas a sua sala.", "Las opciones de abajo controlan solo tu sala.",
            "Acesso à sala", "Acceso a la sala",
            "Quem está entrando", "Quién está entrando",
            " entrada(s) em andamento", " entrada(s) en curso",
            "Ninguém aguardando", "Nadie esperando",
            "Novas entradas aparecem aqui enquanto carregam.", "Las nuevas entradas aparecen aquí mientras cargan.",
            "Aguardando · ", "Esperando · ",
            "Uma entrada parece parada?", "¿Una entrada parece detenida?",
            "Registre os dados para analisar a espera. Reenviar solicita outra tentativa; não confirma que a pessoa já consegue jogar.", "Registra los datos para analizar la espera. Reenviar solicita otro intento; no confirma que la persona ya pueda jugar.",
            "Registrar diagnóstico", "Registrar diagnóstico",
            "Tentar reenviar dados recentes", "Intentar reenviar datos recientes",
            "Entrada durante a partida · Beta", "Entrada durante la partida · Beta",
            "Permitir entrada depois do início", "Permitir entrar después del inicio",
            "A entrada pausa ao carregar mapas, extrair e trocar de fase.", "La entrada se pausa al cargar mapas, extraer y cambiar de fase.",
            "Indisponível nesta sessão. Consulte Quem está entrando → diagnóstico.", "No disponible en esta sesión. Consulta Quién está entrando → diagnóstico.",
            "Permitir entrada em:", "Permitir entrada en:",
            "Caminhão", "Camión",
            "Loja", "Tienda",
            "Fase em andamento", "Fase en curso",
            "Receber jogadores perto de mim", "Recibir jugadores cerca de mí",
            "Desligado: chegada no caminhão.", "Desactivado: llegada en el camión.",
            "Usa mensagens nativas, sem exigir R.O.P.E nos convidados. Compatibilidade e conclusão do carregamento ainda precisam de teste com outras pessoas.", "Usa mensajes nativos, sin exigir R.O.P.E a los invitados. La compatibilidad y la conclusión de la carga aún necesitan pruebas con otras personas.",
            "Antes de começar", "Antes de empezar",
            "Deixar o lobby aberto", "Dejar el lobby abierto",
            "A lotação e o lobby aberto podem ser alterados no lobby, antes de iniciar.", "La capacidad y el lobby abierto pueden cambiarse en el lobby, antes de empezar.",
            "Lotação · ", "Capacidad · ",
            " pessoas", " personas",
            "Aplicar lotação", "Aplicar capacidad",
            "Ajustes avançados de sincronização", "Ajustes avanzados de sincronización",
            "Sincronização mínima", "Sincronización mínima",
            "Mapa, chegada e estatísticas essenciais.", "Mapa, llegada y estadísticas esenciales.",
            "Fechar novas entradas após extração", "Cerrar nuevas entradas tras la extracción",
            "Prefixo opcional no nome público", "Prefijo opcional en el nombre público",
            "Novas entradas bloqueadas. Para reabrir, use as opções da aba Sala.", "Nuevas entradas bloqueadas. Para reabrir, usa las opciones de la pestaña Sala.",
            "início de outra cena", "inicio de otra escena",
            "Concluindo carregamento nativo antes da troca de fase", "Terminando la carga nativa antes del cambio de fase",
            "transição sem autoridade ativa", "transición sin autoridad activa",
            "preparação de prefabs recusada pela fila nativa", "preparación de prefabs rechazada por la cola nativa",
            "conexão de módulo recusada pela fila nativa", "conexión de módulo rechazada por la cola nativa",
            "remoção da conexão anterior não enfileirada", "eliminación de la conexión anterior no encolada",
            "Spawn enviado; aguardando confirmação nativa de carregamento", "Spawn enviado; esperando la confirmación nativa de carga",
            "Aguardando avatar", "Esperando avatar",
            "nativo, sem máscara", "nativo, sin máscara",
            "aguardando linhas nativas", "esperando filas nativas",
            "duas colunas, rolagem", "dos columnas, desplazamiento",
            "duas colunas, sem máscara", "dos columnas, sin máscara",
            "nao identificado", "no identificado",
            "Indicador", "Indicador",
            "Lista nativa: 1 coluna ate 6; 2 colunas acima de 6, com rolagem.", "Lista nativa: 1 columna hasta 6; 2 columnas a partir de 6, con desplazamiento.",
            "Todo mundo à vista", "Todos a la vista",
            "A lista do lobby mantém os nomes e os controles do jogo.", "La lista del lobby mantiene los nombres y los controles del juego.",
            "Ampliar a lista do lobby", "Ampliar la lista del lobby",
            "Duas colunas quando houver mais de seis pessoas.", "Dos columnas cuando haya más de seis personas.",
            "Até 6: lista original. De 7 a 12: duas colunas. Acima de 12: duas colunas com rolagem.", "Hasta 6: lista original. De 7 a 12: dos columnas. Más de 12: dos columnas con desplazamiento.",
            "Conferir a lista", "Revisar la lista",
            "Como o mapa gira", "Cómo gira el mapa",
            "O mapa continua acompanhando sua posição nos dois modos.", "El mapa sigue tu posición en los dos modos.",
            "Orientação indisponível nesta sessão.", "Orientación no disponible en esta sesión.",
            "Norte sempre para cima. Seu indicador continua mostrando para onde você olha.", "Norte siempre arriba. Tu indicador sigue mostrando hacia dónde miras.",
            "O mapa acompanha sua direção, como no jogo original.", "El mapa sigue tu dirección, como en el juego original.",
            "Esta câmera não aceita norte fixo. A orientação original foi preservada.", "Esta cámara no acepta norte fijo. Se conservó la orientación original.",
            "Câmera de mapa compatível não encontrada. Norte fixo não foi aplicado nesta sessão.", "No se encontró una cámara de mapa compatible. El norte fijo no se aplicó en esta sesión.",
            "Abra o mapa durante a fase para ver a orientação escolhida.", "Abre el mapa durante la fase para ver la orientación elegida.",
            "Acompanhar jogador", "Seguir al jugador",
            "Norte fixo", "Norte fijo",
            "bloqueio de corrida agachada", "bloqueo de carrera agachada",
            "custo de corrida", "costo de carrera",
            "cancelamento de corrida ao agachar", "cancelación de carrera al agacharse",
            "preparo de deslizamento", "preparación de deslizamiento",
            "alternancia agachar/correr", "alternancia agacharse/correr",
            "alternancia correr/agachar", "alternancia correr/agacharse",
            "Corrida agachada disponivel", "Carrera agachada disponible",
            "Movimento indisponivel nesta versao; consulte o log", "Movimiento no disponible en esta versión; consulta el log",
            "view fora do caminho nativo de cena/filho", "view fuera de la ruta nativa de escena/hijo",
            "limite do histórico de destruição atingido", "límite del historial de destrucción alcanzado",
            "envio do histórico nativo não confirmado localmente", "envío del historial nativo no confirmado localmente",
            "histórico nativo não pôde ser enfileirado", "el historial nativo no pudo encolarse",
            "captura inicial incompleta: ", "captura inicial incompleta: ",
            "a cena seguinte começou antes da limpeza do histórico anterior", "la escena siguiente empezó antes de limpiar el historial anterior",
            "captura de view incompleta: ", "captura de view incompleta: ",
            "nova view apareceu depois do fechamento do histórico", "apareció una nueva view después del cierre del historial",
            "limite do histórico de views da cena atingido", "límite del historial de views de la escena alcanzado",
            "sala ou autoridade mudou durante a troca de fase", "la sala o la autoridad cambió durante el cambio de fase",
            "a cena antiga ainda está carregada na janela de limpeza", "la escena antigua aún está cargada en la ventana de limpieza",
            "prazo da limpeza do histórico excedido", "plazo de limpieza del historial excedido",
            "contexto de rede mudou durante a limpeza", "el contexto de red cambió durante la limpieza",
            "remoção pontual do histórico não pôde ser enfileirada", "la eliminación puntual del historial no pudo encolarse",
            "falha ao preparar histórico: ", "fallo al preparar el historial: ",
            "histórico estático da geração não foi capturado", "el historial estático de la generación no se capturó",
            " remoções pontuais enfileiradas antes da próxima fase.", " eliminaciones puntuales encoladas antes de la próxima fase.",
            "uma instância da cena antiga permanece registrada", "una instancia de la escena antigua sigue registrada",
            "view estática da geração foi reutilizada fora da Reload", "una view estática de la generación se reutilizó fuera de Reload",
            "um ID do histórico já pertence a uma view registrada", "un ID del historial ya pertenece a una view registrada",
            "uma instância do histórico ainda possui views registradas", "una instancia del historial aún tiene views registradas",
            "view estática da geração não reconhecida", "view estática de la generación no reconocida",
            "vínculo pós-início", "vínculo posterior al inicio",
            "Mire em um jogador, monstro ou objeto e aperte F.", "Apunta a un jugador, monstruo u objeto y pulsa F.",
            "Não foi possível abrir este alvo. Consulte o diagnóstico.", "No se pudo abrir este objetivo. Consulta el diagnóstico.",
            "Monstro selecionado", "Monstruo seleccionado",
            "JOGADOR · ANFITRIÃO", "JUGADOR · ANFITRIÓN",
            "JOGADOR · SEU VISUAL", "JUGADOR · TU ASPECTO",
            "MONSTRO · ANFITRIÃO", "MONSTRUO · ANFITRIÓN",
            "CARRINHO · ANFITRIÃO", "CARRITO · ANFITRIÓN",
            "OBJETO · ANFITRIÃO", "OBJETO · ANFITRIÓN",
            "Fechar · F / Esc", "Cerrar · F / Esc",
            "Voltar", "Volver",
            "Pilotar carrinho…", "Pilotar carrito…",
            "Ajustar preço", "Ajustar precio",
            "Ajustar valor", "Ajustar valor",
            "Ajustar bateria", "Ajustar batería",
            "Peso", "Peso",
            "Proteger", "Proteger",
            "Congelar", "Congelar",
            "Trazer", "Traer",
            "Remover do grupo", "Quitar del grupo",
            "Adicionar ao grupo", "Añadir al grupo",
            "Ações em grupo · ", "Acciones en grupo · ",
            " objetos", " objetos",
            "Restaurar", "Restaurar",
            " de 12 objetos selecionados", " de 12 objetos seleccionados",
            "Proteger grupo", "Proteger grupo",
            "Retirar proteção do grupo", "Quitar protección del grupo",
            "Congelar grupo", "Congelar grupo",
            "Soltar grupo", "Soltar grupo",
            "Carregar no carrinho", "Cargar en el carrito",
            "Parar operação", "Detener operación",
            "Limpar grupo", "Limpiar grupo",
            "Até 12 objetos, um por vez. Alvos incompatíveis são ignorados.", "Hasta 12 objetos, uno a la vez. Los objetivos incompatibles se ignoran.",
            "PREÇO", "PRECIO",
            "VALOR", "VALOR",
            "Reparar valor perdido", "Reparar valor perdido",
            "Preço inicial", "Precio inicial",
            "Em dólares, de 1.000 em 1.000. Ex.: 5.000 = $ 5K.", "En dólares, de 1.000 en 1.000. Ej.: 5.000 = $ 5K.",
            "Digite o valor e pressione Enter. Ex.: 2.500. Máximo: 1.000.000.", "Escribe el valor y pulsa Enter. Ej.: 2.500. Máximo: 1.000.000.",
            "BATERIA · ", "BATERÍA · ",
            "Aplicar carga", "Aplicar carga",
            "Manter cheia", "Mantener llena",
            "Este objeto não aceita recarga.", "Este objeto no acepta recarga.",
            "PESO · kg", "PESO · kg",
            "Use um número de 0,05 a 500.", "Usa un número de 0,05 a 500.",
            "Leve · 0,1 kg", "Ligero · 0,1 kg",
            "Peso normal", "Peso normal",
            "Física normal", "Física normal",
            "Física normal desliga peso, proteção, gravidade, congelamento e recarga contínua deste objeto.", "Física normal desactiva el peso, la protección, la gravedad, el congelamiento y la recarga continua de este objeto.",
            "Copiar aparência", "Copiar apariencia",
            "Minha aparência anterior", "Mi apariencia anterior",
            "Jogador trazido até você.", "Jugador traído hasta ti.",
            "Jogador levado ao caminhão.", "Jugador llevado al camión.",
            "Você foi até o jogador.", "Fuiste hasta el jugador.",
            "Carregar jogador", "Cargar jugador",
            "Soltar jogador", "Soltar jugador",
            "Bloquear visão", "Bloquear visión",
            "Suspender perseguição", "Suspender persecución",
            "Seguir você", "Seguirte",
            "Comportamento normal", "Comportamiento normal",
            "Comportamento restaurado.", "Comportamiento restaurado.",
            "Vir até você", "Venir hasta ti",
            "Ir à extração", "Ir a la extracción",
            "Ir ao caminhão", "Ir al camión",
            "Parar", "Detener",
            "Entre em uma partida para usar o menu contextual.", "Entra en una partida para usar el menú contextual.",
            "Feche a personalização para selecionar um objeto da partida.", "Cierra la personalización para seleccionar un objeto de la partida.",
            "A câmera ainda não está pronta.", "La cámara aún no está lista.",
            "Mire em um jogador e aperte F para copiar a aparência.", "Apunta a un jugador y pulsa F para copiar su apariencia.",
            "Controlar monstros exige que você seja o anfitrião.", "Controlar monstruos requiere que seas el anfitrión.",
            "Seu ritmo", "Tu ritmo",
            "Sem sobrecarga", "Sin sobrecarga",
            "Mantém seu agarrador livre de sobrecarga.", "Mantiene tu agarrador libre de sobrecarga.",
            "Bateria infinita", "Batería infinita",
            "Seus itens e drones ativados não consomem carga.", "Tus objetos y drones activados no consumen carga.",
            "Derrotar com um golpe", "Derrotar de un golpe",
            "Vale para os ataques de toda a equipe.", "Vale para los ataques de todo el equipo.",
            "Avisar quando alguém entrar", "Avisar cuando alguien entre",
            "Toca um sinal curto somente para você.", "Reproduce una señal corta solo para ti.",
            "Aponte para um piso", "Apunta a un suelo",
            " próximo da navegação dos monstros.", " cerca de la navegación de los monstruos.",
            "Posicionamento cancelado. Nenhum objeto foi criado.", "Posicionamiento cancelado. No se creó ningún objeto.",
            "Posicionar ", "Posicionar ",
            "Q/E girar · PgUp/PgDn altura · Clique criar · Esc cancelar", "Q/E girar · RePág/AvPág altura · Clic crear · Esc cancelar",
            "Mire em um piso · Q/E girar · Esc cancelar", "Apunta a un suelo · Q/E girar · Esc cancelar",
            "Cancelar posicionamento", "Cancelar posicionamiento",
            "R.O.P.E prévia local", "R.O.P.E vista previa local",
            "Posicione a prévia. Q/E giram; clique esquerdo confirma; Esc cancela.", "Coloca la vista previa. Q/E giran; clic izquierdo confirma; Esc cancela.",
            "Efeitos visuais", "Efectos visuales",
            "Controlar e personalizar sua experiência no R.E.P.O. em um único mod, com as ações principais acessíveis em até três cliques.", "Controla y personaliza tu experiencia en R.E.P.O. en un único mod, con las acciones principales a un máximo de tres clics.",
            "Painel da equipe", "Panel del equipo",
            "Menu do alvo indisponível; consulte o registro.", "Menú del objetivo no disponible; consulta el registro.",
            ": indisponível nesta versão. Consulte o registro de diagnóstico.", ": no disponible en esta versión. Consulta el registro de diagnóstico.",
            "Retorno visual", "Respuesta visual",
            "Acesso rápido", "Acceso rápido",
            "Perfis", "Perfiles",
            "Ação indisponível neste momento.", "Acción no disponible en este momento.",
            "Até seis favoritos. Os três primeiros disponíveis aparecem no Início.", "Hasta seis favoritos. Los tres primeros disponibles aparecen en Inicio.",
            "Voar", "Volar",
            "Atravessar", "Atravesar",
            "Criar itens", "Crear objetos",
            "Aparência salva", "Apariencia guardada",
            "Abrir", "Abrir",
            "Seis favoritos: remova um para fixar outro.", "Seis favoritos: quita uno para fijar otro.",
            "Atalho fixado nos favoritos.", "Atajo fijado en favoritos.",
            "Atalho removido dos favoritos.", "Atajo quitado de favoritos.",
            "Sem nome", "Sin nombre",
            "Jogador desconectado", "Jugador desconectado",
            "Ação não concluída; consulte o registro de diagnóstico.", "Acción no completada; consulta el registro de diagnóstico.",
            "Cópia de segurança criada.", "Copia de seguridad creada.",
            "Cópia restaurada. Reinicie a fase para reaplicar todos os atributos.", "Copia restaurada. Reinicia la fase para volver a aplicar todos los atributos.",
            "Salvamentos do anfitrião", "Partidas guardadas del anfitrión",
            "O anfitrião controla as cópias e a restauração desta partida.", "El anfitrión controla las copias y la restauración de esta partida.",
            "Proteção do progresso", "Protección del progreso",
            "Cópias dos salvamentos que este computador hospeda.", "Copias de las partidas guardadas que aloja este ordenador.",
            "Preservar após derrota", "Conservar tras una derrota",
            "Mantém o salvamento quando a equipe perde.", "Mantiene la partida guardada cuando el equipo pierde.",
            "Cópia automática", "Copia automática",
            "A cada cinco minutos.", "Cada cinco minutos.",
            "Salvar e criar cópia", "Guardar y crear copia",
            "Nenhuma partida carregada", "Ninguna partida cargada",
            "Abra uma partida para criar ou restaurar uma cópia.", "Abre una partida para crear o restaurar una copia.",
            "Salvamento ainda indisponível", "Partida guardada aún no disponible",
            "Aguarde o jogo preparar o salvamento da partida.", "Espera a que el juego prepare el guardado de la partida.",
            "Cópias de salvamento", "Copias de partidas guardadas",
            "Restaure uma cópia já gravada desta campanha.", "Restaura una copia ya grabada de esta campaña.",
            "Substitui o estado salvo atual. Antes, cria uma cópia de segurança.", "Reemplaza el estado guardado actual. Antes, crea una copia de seguridad.",
            "Volte ao lobby/caminhão para restaurar.", "Vuelve al lobby/camión para restaurar.",
            "Escolha a data e clique novamente para confirmar. Horários em UTC.", "Elige la fecha y haz clic de nuevo para confirmar. Horarios en UTC.",
            "Ainda não há cópias", "Aún no hay copias",
            "Use Salvar e criar cópia para proteger esta partida.", "Usa Guardar y crear copia para proteger esta partida.",
            "Confirmar restauração · ", "Confirmar restauración · ",
            "Restaurar no lobby · ", "Restaurar en el lobby · ",
            "Aguardando um salvamento gravado pelo jogo.", "Esperando una partida guardada grabada por el juego.",
            "Não foi possível criar a cópia automática. Nova tentativa em cinco minutos.", "No se pudo crear la copia automática. Nuevo intento en cinco minutos.",
            "Aguardando o primeiro arquivo de salvamento do jogo. Nenhuma cópia foi criada.", "Esperando el primer archivo de guardado del juego. No se creó ninguna copia.",
            "Concluído: ", "Completado: ",
            " objetos; ", " objetos; ",
            " ignorados por estado incompatível.", " ignorados por estado incompatible.",
            "Seleção múltipla · ", "Selección múltiple · ",
            "Remover este objeto do grupo", "Quitar este objeto del grupo",
            "Adicionar este objeto ao grupo", "Añadir este objeto al grupo",
            "Retirar proteção", "Quitar protección",
            "Adicione objetos pelo menu F. Limite: 12.", "Añade objetos con el menú F. Límite: 12.",
            "O grupo aceita itens e valores; jogadores, monstros e carrinhos ficam fora.", "El grupo acepta objetos y objetos de valor; jugadores, monstruos y carritos quedan fuera.",
            "Objeto removido. ", "Objeto quitado. ",
            " na seleção.", " en la selección.",
            "Seleção cheia: remova um objeto antes de adicionar outro.", "Selección llena: quita un objeto antes de añadir otro.",
            " de 12 objetos selecionados.", " de 12 objetos seleccionados.",
            "A fase mudou. Selecione os objetos novamente.", "La fase cambió. Selecciona los objetos de nuevo.",
            "Aguarde a partida e seu personagem ficarem prontos para aplicar ao grupo.", "Espera a que la partida y tu personaje estén listos para aplicar al grupo.",
            "Aguarde a operação atual ou clique em Parar.", "Espera la operación actual o haz clic en Detener.",
            "Adicione objetos à seleção pelo menu F.", "Añade objetos a la selección con el menú F.",
            "Aplicando a ", "Aplicando a ",
            " objetos…", " objetos…",
            "Operação parada. Ajustes já aplicados foram mantidos.", "Operación detenida. Se mantuvieron los ajustes ya aplicados.",
            "Seleção limpa.", "Selección limpia.",
            "Operação cancelada: seu personagem caiu ou a fase está mudando. Ajustes já aplicados foram mantidos.", "Operación cancelada: tu personaje cayó o la fase está cambiando. Se mantuvieron los ajustes ya aplicados.",
            "Operação pausada enquanto o menu ou chat está aberto.", "Operación pausada mientras el menú o el chat está abierto.",
            "ATUALIZAR", "ACTUALIZAR",
            "R.O.P.E · Atualize sem sair desta tela.", "R.O.P.E · Actualiza sin salir de esta pantalla.",
            "AGUARDE...", "ESPERA...",
            "R.O.P.E · A consulta demorou. Tente atualizar.", "R.O.P.E · La consulta tardó. Prueba a actualizar.",
            "ATUALIZANDO...", "ACTUALIZANDO...",
            "Falha ao atualizar. Tente novamente.", "Fallo al actualizar. Inténtalo de nuevo.",
            "Conexão demorou demais. Tente novamente.", "La conexión tardó demasiado. Inténtalo de nuevo.",
            "R.O.P.E · Lista atualizada.", "R.O.P.E · Lista actualizada.",
            "Não foi possível atualizar. Tente novamente.", "No se pudo actualizar. Inténtalo de nuevo.",
            "Não foi possível listar os salvamentos.", "No se pudieron listar las partidas guardadas.",
            " · nível ", " · nivel ",
            "Salvamento indisponível · atualize a lista", "Partida guardada no disponible · actualiza la lista",
            "Escolha como sua sala aparece na lista pública.", "Elige cómo aparece tu sala en la lista pública.",
            "Aparece para quem procura uma partida pública.", "Aparece para quien busca una partida pública.",
            "Aplicar nome", "Aplicar nombre",
            "Nome enviado para a lista de salas.", "Nombre enviado a la lista de salas.",
            "Para aplicar o nome, entre em uma sala hospedada por você.", "Para aplicar el nombre, entra en una sala alojada por ti.",
            "Preferências da sala", "Preferencias de la sala",
            "Lembrar nome", "Recordar nombre",
            "Preenche o nome da próxima sala.", "Rellena el nombre de la próxima sala.",
            "Identificar o mod no nome", "Identificar el mod en el nombre",
            "Salvar partidas públicas", "Guardar partidas públicas",
            "Salva também as partidas públicas hospedadas por você.", "Guarda también las partidas públicas alojadas por ti.",
            "Hospedar uma continuação", "Alojar una continuación",
            "Escolha um salvamento; a nova sala usará uma cópia dele.", "Elige una partida guardada; la nueva sala usará una copia de ella.",
            "Volte ao menu principal", "Vuelve al menú principal",
            "Saia da sala atual para criar uma nova com um salvamento.", "Sal de la sala actual para crear una nueva con una partida guardada.",
            "1 · Nome da sala", "1 · Nombre de la sala",
            "Atualizar salvamentos", "Actualizar partidas guardadas",
            "Carregando salvamentos…", "Cargando partidas guardadas…",
            "A lista aparece assim que o jogo terminar a leitura.", "La lista aparece en cuanto el juego termine la lectura.",
            "2 · Progresso inicial", "2 · Progreso inicial",
            "Inclui os novos slots importados em Continuidade.", "Incluye las nuevas ranuras importadas en Continuidad.",
            "Nenhum salvamento disponível", "Ninguna partida guardada disponible",
            "Você ainda pode criar uma sala nova abaixo.", "Aún puedes crear una sala nueva abajo.",
            "Confirmar e criar sala", "Confirmar y crear sala",
            "Continuar este salvamento", "Continuar esta partida guardada",
            "Clique novamente para criar a sala com uma cópia.", "Haz clic de nuevo para crear la sala con una copia.",
            "A sala será pública. O salvamento original e o slot importado permanecem preservados; nenhum mundo em andamento é transferido.", "La sala será pública. La partida guardada original y la ranura importada se conservan; ningún mundo en curso se transfiere.",
            "Criar sala do zero", "Crear sala desde cero",
            "Informações deste computador para ajudar no teste.", "Información de este ordenador para ayudar en la prueba.",
            "Proteção contra avisos falsos", "Protección contra avisos falsos",
            "Filtrar expulsões falsas", "Filtrar expulsiones falsas",
            "Ignora avisos de quem não tem autoridade. Expulsões legítimas e desconexões continuam valendo.", "Ignora avisos de quien no tiene autoridad. Las expulsiones legítimas y las desconexiones siguen vigentes.",
            " avisos ignorados neste computador.", " avisos ignorados en este ordenador.",
            "Mods carregados neste perfil", "Mods cargados en este perfil",
            "Conferir mods locais", "Revisar mods locales",
            "Somente R.O.P.E carregado neste perfil.", "Solo R.O.P.E cargado en este perfil.",
            "Outros mods: ", "Otros mods: ",
            "Mods que alteram a mesma função podem conflitar. Esta lista não revela os mods de outros jogadores.", "Los mods que cambian la misma función pueden entrar en conflicto. Esta lista no revela los mods de otros jugadores.",
            "Jogo: ", "Juego: ",
            "Anfitrião: ", "Anfitrión: ",
            "Entrada: ", "Entrada: ",
            "Em sala: ", "En sala: ",
            "Outros plugins locais: ", "Otros plugins locales: ",
            "Jogadores: ", "Jugadores: ",
            "Diagnóstico salvo na pasta de configurações do mod.", "Diagnóstico guardado en la carpeta de configuración del mod.",
            "Criar sala", "Crear sala",
            "Estoque e preços observados nesta loja. Cestas A e B são alternativas, não reservas.", "Existencias y precios observados en esta tienda. Las cestas A y B son alternativas, no reservas.",
            " mil", " mil",
            "Compare duas cestas. Nada será comprado ou aplicado.", "Compara dos cestas. No se comprará ni aplicará nada.",
            "O planejamento começa na loja", "La planificación empieza en la tienda",
            "Entre na loja e aguarde o mapa carregar. O estoque de outras fases não é adivinhado.", "Entra en la tienda y espera a que cargue el mapa. Las existencias de otras fases no se adivinan.",
            "Aguardando os dados da loja", "Esperando los datos de la tienda",
            "Caixa da equipe: ", "Caja del equipo: ",
            " · simulação local", " · simulación local",
            " cada · ", " cada uno · ",
            " na loja", " en la tienda",
            " · efeito não calculado", " · efecto no calculado",
            "Cesta ", "Cesta ",
            "Nenhum produto encontrado", "Ningún producto encontrado",
            "Tente outro nome. Produtos que já saíram do estoque não contam como disponíveis.", "Prueba otro nombre. Los productos que ya se agotaron no cuentan como disponibles.",
            "Anterior", "Anterior",
            "Próxima", "Siguiente",
            "Comparar cestas A e B", "Comparar cestas A y B",
            "Aguardando os atributos dos participantes.", "Esperando los atributos de los participantes.",
            "Beneficiário: ", "Beneficiario: ",
            "Trocar", "Cambiar",
            "Simular ganho para toda a equipe", "Simular ganancia para todo el equipo",
            "Hipótese de compartilhamento após o consumo; não altera a opção da sala nem verifica mods remotos.", "Hipótesis de reparto tras el consumo; no cambia la opción de la sala ni verifica mods remotos.",
            "Níveis atuais → após usar os consumíveis. Outros mods e poderes temporários não entram na previsão.", "Niveles actuales → tras usar los consumibles. Otros mods y poderes temporales no entran en la previsión.",
            "Atributos atuais ainda não conhecidos; ganho não calculado.", "Atributos actuales aún desconocidos; ganancia no calculada.",
            " · atual ", " · actual ",
            "  |  A: ", "  |  A: ",
            "  |  B: ", "  |  B: ",
            "Adicione melhorias conhecidas para comparar os ganhos.", "Añade mejoras conocidas para comparar las ganancias.",
            "Receber um nível não comprova um resultado físico: pesos, dano, habilidades e fórmulas externas não são simulados.", "Recibir un nivel no prueba un resultado físico: pesos, daño, habilidades y fórmulas externas no se simulan.",
            "vida máxima", "vida máxima",
            "fôlego máximo", "aliento máximo",
            "saltos extras", "saltos extra",
            "velocidade nativa", "velocidad nativa",
            "força nativa", "fuerza nativa",
            "alcance nativo", "alcance nativo",
            "arremesso nativo", "lanzamiento nativo",
            "Efeito físico: não calculado; comparação por níveis nativos.", "Efecto físico: no calculado; comparación por niveles nativos.",
            "Ganho A: +", "Ganancia A: +",
            " / B: +", " / B: +",
            " de ", " de ",
            " unidades", " unidades",
            "Total: ", "Total: ",
            "Subtotal conhecido: ", "Subtotal conocido: ",
            "Sobra: ", "Sobra: ",
            "Falta: ", "Falta: ",
            " unidades fora do estoque. Revise a cesta.", " unidades agotadas. Revisa la cesta.",
            "Há produtos que desapareceram ou mudaram de preço. O total não está completo.", "Hay productos que desaparecieron o cambiaron de precio. El total no está completo.",
            " unidades com efeito não calculado.", " unidades con efecto no calculado.",
            "Cabe no caixa e no estoque observado.", "Cabe en la caja y en las existencias observadas.",
            "Produto fora do estoque", "Producto agotado",
            "Retirar", "Quitar",
            "Esvaziar cesta", "Vaciar cesta",
            "Montar cestas", "Armar cestas",
            "Comparar planos", "Comparar planes",
            "Fôlego", "Aliento",
            "Força", "Fuerza",
            "Arremesso", "Lanzamiento",
            "Entre na loja para comparar as opções disponíveis.", "Entra en la tienda para comparar las opciones disponibles.",
            "O estoque será lido quando você abrir o planejador na loja.", "Las existencias se leerán cuando abras el planificador en la tienda.",
            "Não foi possível ler a loja. A simulação será atualizada novamente; nenhuma compra foi feita.", "No se pudo leer la tienda. La simulación se actualizará de nuevo; no se hizo ninguna compra.",
            "Conflito detectado: escolha outra tecla.", "Conflicto detectado: elige otra tecla.",
            "Tecla reservada pelo jogo ou pelo R.O.P.E. Escolha outra.", "Tecla reservada por el juego o por R.O.P.E. Elige otra.",
            "Tecla já usada em ", "Tecla ya usada en ",
            ". Libere-a primeiro.", ". Libérala primero.",
            "Atalho atualizado.", "Atajo actualizado.",
            "Abrir painel · extra", "Abrir panel · extra",
            "Abrir equipe", "Abrir equipo",
            "Trocar câmera", "Cambiar cámara",
            "Mostrar ou ocultar equipe", "Mostrar u ocultar equipo",
            "Trazer carrinho", "Traer carrito",
            "Carrinho → extração", "Carrito → extracción",
            "Carrinho → caminhão", "Carrito → camión",
            "Próximo carrinho", "Siguiente carrito",
            "Disparar", "Disparar",
            "Sem atalho", "Sin atajo",
            "R · Painel     F · Opções do alvo", "R · Panel     F · Opciones del objetivo",
            "Clique em uma tecla para trocar. Esc cancela.", "Haz clic en una tecla para cambiarla. Esc cancela.",
            "Mais atalhos", "Más atajos",
            "R, F e F8 são fixos. As teclas essenciais do jogo são reservadas.", "R, F y F8 son fijos. Las teclas esenciales del juego están reservadas.",
            "Se houver conflito com um atalho do jogo, ajuste-o nas configurações nativas.", "Si hay conflicto con un atajo del juego, ajústalo en la configuración nativa.",
            "Cancelar troca", "Cancelar cambio",
            "Pressione a tecla…", "Pulsa la tecla…",
            "Limpar", "Limpiar",
            "Entre em uma sala e mire em outro jogador para copiar a aparência.", "Entra en una sala y apunta a otro jugador para copiar su apariencia.",
            "Aparência aguardando a preparação do personagem.", "Apariencia esperando la preparación del personaje.",
            "Aparência guardada, mas não reaplicada. Use Aplicar nos visuais salvos ou copie novamente.", "Apariencia guardada, pero no reaplicada. Usa Aplicar en los aspectos guardados o copia de nuevo.",
            "Não foi possível identificar o jogador na mira; tente novamente.", "No se pudo identificar al jugador apuntado; inténtalo de nuevo.",
            "Cópia de aparência indisponível; consulte o diagnóstico.", "Copia de apariencia no disponible; consulta el diagnóstico.",
            "Aguarde um instante antes de copiar novamente.", "Espera un instante antes de copiar de nuevo.",
            "Aparência de ", "Apariencia de ",
            " copiada.", " copiada.",
            " Acessórios incompatíveis: seus acessórios foram mantidos.", " Accesorios incompatibles: se mantuvieron tus accesorios.",
            " Cores incompatíveis foram mantidas como estavam.", " Los colores incompatibles se mantuvieron como estaban.",
            " A exibição de acessórios está desligada nas opções do jogo.", " La visualización de accesorios está desactivada en las opciones del juego.",
            "Não foi possível copiar a aparência; consulte o registro.", "No se pudo copiar la apariencia; consulta el registro.",
            "Nenhuma aparência anterior guardada nesta sessão.", "Ninguna apariencia anterior guardada en esta sesión.",
            "Sua aparência anterior foi restaurada.", "Tu apariencia anterior fue restaurada.",
            "Não foi possível restaurar a aparência; consulte o registro.", "No se pudo restaurar la apariencia; consulta el registro.",
            "Cor aplicada ao seu personagem nesta sessão.", "Color aplicado a tu personaje en esta sesión.",
            "Acessórios atualizados no seu personagem nesta sessão.", "Accesorios actualizados en tu personaje en esta sesión.",
            "Copiar da mira", "Copiar del apuntado",
            "Minha aparência", "Mi apariencia",
            "Visuais salvos", "Aspectos guardados",
            "Não foi possível editar sua aparência; consulte o registro.", "No se pudo editar tu apariencia; consulta el registro.",
            "Jogador na mira", "Jugador apuntado",
            "O visual desse jogador será copiado para você.", "El aspecto de ese jugador se copiará en ti.",
            "Usar este visual · ", "Usar este aspecto · ",
            "Restaurar anterior", "Restaurar anterior",
            "Guardar meu visual…", "Guardar mi aspecto…",
            "A cópia aparece no seu corpo e na prévia local. Salve para usar novamente depois.", "La copia aparece en tu cuerpo y en la vista previa local. Guárdala para usarla de nuevo después.",
            "Não desbloqueia acessórios nem altera os visuais salvos do jogo.", "No desbloquea accesorios ni cambia los aspectos guardados del juego.",
            "Personagem ainda indisponível", "Personaje aún no disponible",
            "Aguarde o carregamento para editar cores e acessórios.", "Espera a que termine la carga para editar colores y accesorios.",
            "Salvar meu visual…", "Guardar mi aspecto…",
            "Cor do personagem", "Color del personaje",
            "Cor ", "Color ",
            "Aplicar cor", "Aplicar color",
            "Acessórios", "Accesorios",
            "Página ", "Página ",
            "Página anterior", "Página anterior",
            "Próxima página", "Página siguiente",
            "Aguardando os acessórios do personagem.", "Esperando los accesorios del personaje.",
            "Equipar acessório ", "Equipar accesorio ",
            "Remover acessório ", "Quitar accesorio ",
            "A edição vale nesta sessão. Use Visuais salvos para guardar; os presets do jogo continuam separados.", "La edición vale en esta sesión. Usa Aspectos guardados para guardar; los preajustes del juego siguen separados.",
            "Mire em outro jogador e aperte F10 para copiar sua aparência.", "Apunta a otro jugador y pulsa F10 para copiar su apariencia.",
            "Alvo: ", "Objetivo: ",
            "Mire em outro jogador", "Apunta a otro jugador",
            "Mire em outro jogador e aperte ", "Apunta a otro jugador y pulsa ",
            " para copiar sua aparência.", " para copiar su apariencia.",
            "Espaço inválido", "Espacio no válido",
            " · vazio", " · vacío",
            " · salvo", " · guardado",
            "Visual ", "Aspecto ",
            "Digite um nome para este visual.", "Escribe un nombre para este aspecto.",
            "Nome salvo. A aparência equipada foi mantida.", "Nombre guardado. Se mantuvo la apariencia equipada.",
            "Visual salvo em ", "Aspecto guardado en ",
            ". Use Aplicar para recuperá-lo.", ". Usa Aplicar para recuperarlo.",
            "Não foi possível salvar a aparência no mod; o arquivo anterior foi preservado.", "No se pudo guardar la apariencia en el mod; se conservó el archivo anterior.",
            "Aparência do espaço ", "Apariencia del espacio ",
            " aplicada ao corpo e à prévia local. Seus presets nativos foram mantidos.", " aplicada al cuerpo y a la vista previa local. Se mantuvieron tus preajustes nativos.",
            "Não foi possível aplicar a aparência salva no mod.", "No se pudo aplicar la apariencia guardada en el mod.",
            "Três espaços do R.O.P.E, separados dos visuais salvos do jogo.", "Tres espacios de R.O.P.E, separados de los aspectos guardados del juego.",
            "Aplicar este visual", "Aplicar este aspecto",
            "Salvar meu visual aqui", "Guardar mi aspecto aquí",
            "Substituir pelo meu atual", "Reemplazar por mi actual",
            "Substituir o visual salvo? A versão anterior fica no backup.", "¿Reemplazar el aspecto guardado? La versión anterior queda en la copia de seguridad.",
            "Confirmar substituição", "Confirmar reemplazo",
            "Nome deste espaço", "Nombre de este espacio",
            "Renomear", "Renombrar",
            "Só salva ao clicar. Substituir guarda uma cópia de segurança; iniciar o jogo não aplica um visual automaticamente.", "Solo guarda al hacer clic. Reemplazar guarda una copia de seguridad; iniciar el juego no aplica un aspecto automáticamente.",
            "arquivo inválido", "archivo no válido",
            "A escolha feita na personalização do jogo substituiu a cópia da sessão. Seus espaços salvos no mod foram mantidos.", "La elección hecha en la personalización del juego reemplazó la copia de la sesión. Se mantuvieron tus espacios guardados en el mod.",
            "reinicialização", "reinicio",
            "encerramento do mod", "cierre del mod",
            "Abra Criar para preparar as opções desta partida.", "Abre Crear para preparar las opciones de esta partida.",
            "Catálogo atualizado. ", "Catálogo actualizado. ",
            " opções nativas.", " opciones nativas.",
            "Preparando catálogo… ", "Preparando catálogo… ",
            " opções disponíveis.", " opciones disponibles.",
            "Catálogo parcial. Use Atualizar catálogo para tentar novamente.", "Catálogo parcial. Usa Actualizar catálogo para intentarlo de nuevo.",
            "Só o anfitrião pode criar", "Solo el anfitrión puede crear",
            "Hospede uma sala para usar este catálogo.", "Aloja una sala para usar este catálogo.",
            "Catálogo aguardando a partida", "Catálogo esperando la partida",
            "As opções aparecem quando o mapa terminar de carregar.", "Las opciones aparecen cuando el mapa termine de cargar.",
            " opções", " opciones",
            "Preparando opções", "Preparando opciones",
            "Nenhuma opção encontrada", "Ninguna opción encontrada",
            "O catálogo é preparado aos poucos. Aguarde um momento.", "El catálogo se prepara poco a poco. Espera un momento.",
            "Tente atualizar o catálogo nesta fase.", "Prueba a actualizar el catálogo en esta fase.",
            "Tente outro nome ou apague a busca.", "Prueba otro nombre o borra la búsqueda.",
            "Atualizar catálogo", "Actualizar catálogo",
            "Escolha um produto", "Elige un producto",
            " · criação nativa", " · creación nativa",
            "Posicionar", "Posicionar",
            "Veja a prévia, ajuste o lugar e confirme.", "Mira la vista previa, ajusta el lugar y confirma.",
            "Criar aqui agora", "Crear aquí ahora",
            "Cria à sua frente, sem prévia.", "Crea frente a ti, sin vista previa.",
            "Valor ($)", "Valor ($)",
            "Zero mantém o valor do jogo.", "Cero mantiene el valor del juego.",
            "Use um inteiro de 0 a 1.000.000.", "Usa un entero de 0 a 1.000.000.",
            "Cancelar minhas criações pendentes", "Cancelar mis creaciones pendientes",
            "Preparando catálogo aos poucos…", "Preparando catálogo poco a poco…",
            "Objeto de valor", "Objeto de valor",
            "Monstro", "Monstruo",
            "Caixa de fichas — ", "Caja de fichas — ",
            "Limite de 32 favoritos. Remova um antes de guardar outro.", "Límite de 32 favoritos. Quita uno antes de guardar otro.",
            "Objeto guardado nos favoritos.", "Objeto guardado en favoritos.",
            "Objeto removido dos favoritos.", "Objeto quitado de favoritos.",
            "Na fila: ", "En cola: ",
            " objeto(s) de “", " objeto(s) de “",
            "Não foi possível preparar a criação. Consulte o diagnóstico.", "No se pudo preparar la creación. Consulta el diagnóstico.",
            "Itens", "Objetos",
            "Valores", "Objetos de valor",
            "Monstros", "Monstruos",
            "Fichas", "Fichas",
            "Catálogo", "Catálogo",
            "a fase, a sala ou a autoridade mudou", "la fase, la sala o la autoridad cambió",
            "Criando “", "Creando “",
            "Falha nativa; consulte o diagnóstico.", "Fallo nativo; consulta el diagnóstico.",
            "Criação concluída: ", "Creación completada: ",
            "Criação ", "Creación ",
            " criados. ", " creados. ",
            "pedido cancelado; objetos já criados foram mantidos", "pedido cancelado; los objetos ya creados se mantuvieron",
            "Item indisponível", "Objeto no disponible",
            "Arma humana (revólver)", "Arma humana (revólver)",
            "Taco de beisebol", "Bate de béisbol",
            "Balde de pato", "Cubo de pato",
            "Item ", "Objeto ",
            "muito rara", "muy rara",
            "lendária", "legendaria",
            "Retirar dos favoritos", "Quitar de favoritos",
            "Pato", "Pato",
            "Predador alfa", "Depredador alfa",
            "Animal", "Animal",
            "Bombardeiro", "Bombardero",
            "Cozinheiro", "Cocinero",
            "Palhaço", "Payaso",
            "Gnomo", "Gnomo",
            "Cabeçudo", "Cabezón",
            "Oculto", "Oculto",
            "Caçador", "Cazador",
            "Mentalista", "Mentalista",
            "Espreitador", "Mirón",
            "Ceifador", "Segador",
            "Manto", "Manto",
            "Pirralho", "Mocoso",
            "Guardar nos favoritos", "Guardar en favoritos",
            "Criança sombria", "Niño sombrío",
            "Cuspidor", "Escupidor",
            "Arrastador", "Arrastrador",
            "Gritador", "Gritón",
            "Vaso", "Jarrón",
            "Tigela", "Cuenco",
            "Prato", "Plato",
            "Xícara", "Taza",
            "Caneca", "Jarra",
            "Garrafa", "Botella",
            "Quadro", "Cuadro",
            "Retrato", "Retrato",
            "Estátua", "Estatua",
            "Busto", "Busto",
            "Luminária", "Lámpara",
            "Lustre", "Araña de luces",
            "Vela", "Vela",
            "Castiçal", "Portavelas",
            "Candelabro", "Candelabro",
            "Relógio", "Reloj",
            "Relógio de pêndulo", "Reloj de péndulo",
            "Piano", "Piano",
            "Violão", "Guitarra",
            "Violino", "Violín",
            "Trompete", "Trompeta",
            "Troféu", "Trofeo",
            "Coroa", "Corona",
            "Joia", "Joya",
            "Diamante", "Diamante",
            "Pedra preciosa", "Piedra preciosa",
            "Barra de ouro", "Lingote de oro",
            "Moeda", "Moneda",
            "Livro", "Libro",
            "Globo", "Globo",
            "Microscópio", "Microscopio",
            "Telescópio", "Telescopio",
            "Computador", "Ordenador",
            "Monitor", "Monitor",
            "Televisor", "Televisor",
            "Rádio", "Radio",
            "Telefone", "Teléfono",
            "Máquina de escrever", "Máquina de escribir",
            "Impressora", "Impresora",
            "Crânio", "Cráneo",
            "Osso", "Hueso",
            "Ovo", "Huevo",
            "Galinha", "Gallina",
            "Peixe", "Pez",
            "Sapo", "Rana",
            "Urso", "Oso",
            "Urso de pelúcia", "Oso de peluche",
            "Boneca", "Muñeca",
            "Brinquedo", "Juguete",
            "Bola", "Pelota",
            "Bola de futebol", "Balón de fútbol",
            "Bola de basquete", "Balón de baloncesto",
            "Bola de boliche", "Bola de bolos",
            "Espada", "Espada",
            "Escudo", "Escudo",
            "Capacete", "Casco",
            "Machado", "Hacha",
            "Martelo", "Martillo",
            "Frigideira", "Sartén",
            "Panela", "Olla",
            "Chaleira", "Hervidor",
            "Bule", "Tetera",
            "Torradeira", "Tostadora",
            "Liquidificador", "Licuadora",
            "Bolo", "Pastel",
            "Fruta", "Fruta",
            "Melancia", "Sandía",
            "Dinheiro", "Dinero",
            "Saco de dinheiro", "Saco de dinero",
            "Cofre", "Caja fuerte",
            "Lanterna", "Linterna",
            "Kit de cura", "Botiquín",
            "Granada", "Granada",
            "Arma", "Arma",
            "Espingarda", "Escopeta",
            "Pistola", "Pistola",
            "Cristal de energia", "Cristal de energía",
            "Pato de borracha", "Pato de goma",
            "Entre na partida para carregar os objetos disponíveis.", "Entra en la partida para cargar los objetos disponibles.",
            "Alvo selecionado.", "Objetivo seleccionado.",
            "Nenhum objeto ou monstro disponível na mira.", "Ningún objeto o monstruo disponible en la mira.",
            "Monstro congelado.", "Monstruo congelado.",
            "Congelamento liberado.", "Congelamiento liberado.",
            "Este monstro não usa visão nativa; pode reagir a som ou contato.", "Este monstruo no usa visión nativa; puede reaccionar al sonido o al contacto.",
            "Visão bloqueada; som e contato continuam ativos.", "Visión bloqueada; el sonido y el contacto siguen activos.",
            "Visão normal restaurada.", "Visión normal restaurada.",
            "Perseguição suspensa. Contato e ataques especiais ainda podem ferir.", "Persecución suspendida. El contacto y los ataques especiales aún pueden herir.",
            "Comportamento normal retomado.", "Comportamiento normal reanudado.",
            "Este monstro não usa navegação terrestre compatível.", "Este monstruo no usa una navegación terrestre compatible.",
            "Seguindo você; não garante imunidade a contato ou ataques especiais.", "Siguiéndote; no garantiza inmunidad al contacto ni a ataques especiales.",
            "Seguir desligado.", "Seguir desactivado.",
            "Seleção liberada. Efeitos temporários expiram em até um segundo.", "Selección liberada. Los efectos temporales expiran en hasta un segundo.",
            " corpos repelidos; impactos usam o dano normal do jogo.", " cuerpos repelidos; los impactos usan el daño normal del juego.",
            "Selecione uma arma de fogo física compatível.", "Selecciona un arma de fuego física compatible.",
            "Arma solta da órbita.", "Arma soltada de la órbita.",
            "Solte a arma primeiro.", "Suelta el arma primero.",
            "Limite de seis armas em órbita.", "Límite de seis armas en órbita.",
            "Arma em órbita; munição e impactos continuam nativos.", "Arma en órbita; la munición y los impactos siguen siendo nativos.",
            " armas acionadas.", " armas accionadas.",
            "Sem arma pronta: selecione uma arma física e confira munição/cadência.", "Sin arma lista: selecciona un arma física y revisa munición/cadencia.",
            "Aproxime pelo menos dois orbes prontos e soltos.", "Acerca al menos dos orbes listos y sueltos.",
            " orbes fundidos, mantendo o valor atual somado.", " orbes fusionados, manteniendo el valor actual sumado.",
            "Crie um cajado de gravidade zero primeiro para carregar suas partículas nativas.", "Crea primero un bastón de gravedad cero para cargar sus partículas nativas.",
            "Partículas locais ligadas; convidados não veem este efeito.", "Partículas locales activadas; los invitados no ven este efecto.",
            "Selecione outro jogador vivo.", "Selecciona otro jugador vivo.",
            "Corpo do jogador ainda indisponível.", "Cuerpo del jugador aún no disponible.",
            "Jogador nas costas. Solte-o antes de trocar de fase.", "Jugador a la espalda. Suéltalo antes de cambiar de fase.",
            "Jogador solto.", "Jugador soltado.",
            "Selecionar na mira", "Seleccionar en la mira",
            "O monstro ainda pode ouvir.", "El monstruo aún puede oír.",
            "Seguir ou suspender perseguição não impede todo ataque especial nem dano por contato.", "Seguir o suspender la persecución no impide todos los ataques especiales ni el daño por contacto.",
            "Arma selecionada", "Arma seleccionada",
            "Objeto selecionado", "Objeto seleccionado",
            "Congelar objeto", "Congelar objeto",
            "Alternar órbita", "Alternar órbita",
            "Nenhum alvo selecionado", "Ningún objetivo seleccionado",
            "Mire em um monstro ou objeto e use Selecionar na mira.", "Apunta a un monstruo u objeto y usa Seleccionar en la mira.",
            "Restaurar e soltar alvo", "Restaurar y soltar objetivo",
            "Aguarde sua partida", "Espera tu partida",
            "Disponível ao anfitrião com o personagem pronto na fase, loja ou caminhão.", "Disponible para el anfitrión con el personaje listo en la fase, la tienda o el camión.",
            "Poderes de área", "Poderes de área",
            "Atrair objetos", "Atraer objetos",
            "Puxa os objetos para a sua frente.", "Atrae los objetos frente a ti.",
            "Barreira física", "Barrera física",
            "Mantém objetos afastados em um raio de 4 m.", "Mantiene los objetos alejados en un radio de 4 m.",
            "Paralisar monstros", "Paralizar monstruos",
            "Afeta os monstros dentro da área escolhida.", "Afecta a los monstruos dentro del área elegida.",
            "Repelir agora", "Repeler ahora",
            "Alcance e força", "Alcance y fuerza",
            "Aponte para um alvo e selecione.", "Apunta a un objetivo y selecciónalo.",
            "Alcance · ", "Alcance · ",
            " m", " m",
            "Força · ", "Fuerza · ",
            "Desligar partículas", "Desactivar partículas",
            "Mostrar partículas", "Mostrar partículas",
            "As partículas do cajado aparecem só para você.", "Las partículas del bastón solo las ves tú.",
            "Armas em órbita", "Armas en órbita",
            " de 6 armas", " de 6 armas",
            "Nenhuma arma em órbita", "Ninguna arma en órbita",
            "Na aba Alvo, selecione uma arma e use Alternar órbita.", "En la pestaña Objetivo, selecciona un arma y usa Alternar órbita.",
            "Soltar todas", "Soltar todas",
            "Disparar com G", "Disparar con G",
            "Usa a arma selecionada ou as armas em órbita.", "Usa el arma seleccionada o las armas en órbita.",
            "São armas reais: a munição e o intervalo de tiro continuam valendo.", "Son armas reales: la munición y el intervalo de disparo siguen vigentes.",
            "Orbes de monstros", "Orbes de monstruos",
            "Proteger orbes", "Proteger orbes",
            "Remover limite de 10 orbes", "Quitar el límite de 10 orbes",
            "Quebra sem explosão", "Rotura sin explosión",
            "Também remove os efeitos da quebra.", "También quita los efectos de la rotura.",
            "Fundir orbes próximos", "Fusionar orbes cercanos",
            "Soltar ", "Soltar ",
            "Desligar poderes e restaurar alvos", "Desactivar poderes y restaurar objetivos",
            "Alvo", "Objetivo",
            "Área", "Área",
            "Armas", "Armas",
            "Orbes", "Orbes",
            " · falando", " · hablando",
            "CAÍDO", "CAÍDO",
            "Equipe · ", "Equipo · ",
            " personagens na lista · ", " personajes en la lista · ",
            "inclui você", "te incluye",
            "não inclui você", "no te incluye",
            " abrir", " abrir",
            "Recolher a equipe · ", "Contraer el equipo · ",
            "Nenhum colega na lista", "Ningún compañero en la lista",
            "Roda ou barra · Rolar", "Rueda o barra · Desplazar",
            "Arraste o cabeçalho", "Arrastra la cabecera",
            "Equipe discreta", "Equipo discreto",
            "Só um indicador durante o jogo. ", "Solo un indicador durante el juego. ",
            " abre ou recolhe a lista.", " abre o contrae la lista.",
            "Mostrar indicador da equipe", "Mostrar indicador del equipo",
            "Atalho para mostrar ou ocultar: ", "Atajo para mostrar u ocultar: ",
            "Incluir meu personagem", "Incluir mi personaje",
            "O número no indicador conta apenas os personagens exibidos na lista.", "El número del indicador cuenta solo los personajes mostrados en la lista.",
            "Posicionar à esquerda", "Posicionar a la izquierda",
            "Feche este painel e pressione ", "Cierra este panel y pulsa ",
            " para abrir a lista com o cursor livre. Esc ou Recolher devolve o controle ao jogo.", " para abrir la lista con el cursor libre. Esc o Contraer devuelve el control al juego.",
            "Tamanho, texto e transparência", "Tamaño, texto y transparencia",
            "Tamanho · ", "Tamaño · ",
            "Opacidade · ", "Opacidad · ",
            "Texto · ", "Texto · ",
            "Até seis linhas visíveis por coluna. Acima de seis pessoas: duas colunas. Use a roda ou a barra para ver o restante; arraste o cabeçalho para mover.", "Hasta seis filas visibles por columna. Más de seis personas: dos columnas. Usa la rueda o la barra para ver el resto; arrastra la cabecera para mover.",
            "Linhas personalizadas extras", "Filas personalizadas extra",
            "Linha ", "Fila ",
            "Exibir linha", "Mostrar fila",
            "Equipe · 0", "Equipo · 0",
            "F2 abrir", "F2 abrir",
            "Personagens listados conforme o filtro Incluir meu personagem.", "Personajes listados según el filtro Incluir mi personaje.",
            "Recolher", "Contraer",
            "Recolher a equipe · F2 / Esc", "Contraer el equipo · F2 / Esc",
            "Quem está levando o quê?", "¿Quién lleva qué?",
            " pessoas · consulta automática, sem alterar os itens.", " personas · consulta automática, sin cambiar los objetos.",
            "Buscar jogador", "Buscar jugador",
            "Aguardando a equipe", "Esperando al equipo",
            "Os inventários aparecem depois que os personagens são carregados.", "Los inventarios aparecen después de que los personajes se carguen.",
            "ESPAÇO ", "ESPACIO ",
            "Nas mãos · ", "En las manos · ",
            "Nenhum nome encontrado", "Ningún nombre encontrado",
            "Limpe a busca para ver toda a equipe.", "Borra la búsqueda para ver todo el equipo.",
            "Convidados: três espaços nativos. Itens de outros mods só aparecem se o jogo fornecer seus dados.", "Invitados: tres espacios nativos. Los objetos de otros mods solo aparecen si el juego proporciona sus datos.",
            "Aguardando dados", "Esperando datos",
            "Livre", "Libre",
            "Sem item informado", "Sin objeto informado",
            "Item não identificado", "Objeto no identificado",
            "Histórico cheio: novos participantes aguardam. Recibos anteriores foram preservados.", "Historial lleno: los nuevos participantes esperan. Los recibos anteriores se conservaron.",
            "Limite do histórico atingido; este consumo não foi distribuído.", "Límite del historial alcanzado; este consumo no se distribuyó.",
            "Melhoria usada: ganho registrado para compartilhar com a equipe.", "Mejora usada: ganancia registrada para compartir con el equipo.",
            "Distribuindo melhorias registradas…", "Distribuyendo mejoras registradas…",
            "Ganhos compartilhados pelos comandos nativos de melhoria.", "Ganancias compartidas por los comandos nativos de mejora.",
            " participante(s) aguardam terminar a carga e começar a se mover; o ganho está guardado.", " participante(s) esperan terminar la carga y empezar a moverse; la ganancia está guardada.",
            "Compartilhamento adiado: o estado nativo ainda não está disponível.", "Reparto aplazado: el estado nativo aún no está disponible.",
            "Como as compras beneficiam a equipe", "Cómo benefician las compras al equipo",
            "A regra vale quando o consumível é usado.", "La regla vale cuando se usa el consumible.",
            "O anfitrião escolhe esta regra.", "El anfitrión elige esta regla.",
            "Compartilhadas: o consumidor recebe uma vez; a equipe e quem entrar depois recebem o saldo registrado. Individuais: o consumível beneficia apenas quem o usa. Alternar não remove melhorias nem apaga recibos.", "Compartidas: quien consume recibe una vez; el equipo y quien entre después reciben el saldo registrado. Individuales: el consumible beneficia solo a quien lo usa. Alternar no quita mejoras ni borra recibos.",
            "Consumíveis usados serão compartilhados com a equipe.", "Los consumibles usados se compartirán con el equipo.",
            "Compartilhadas", "Compartidas",
            "Individuais", "Individuales",
            "Próximos consumos serão compartilhados. Saldos anteriores continuam válidos.", "Los próximos consumos se compartirán. Los saldos anteriores siguen siendo válidos.",
            "Próximos consumos serão individuais. Melhorias e recibos anteriores foram preservados.", "Los próximos consumos serán individuales. Se conservaron las mejoras y los recibos anteriores.",
            "Compartilhamento indisponível: a rotina nativa mudou.", "Reparto no disponible: la rutina nativa cambió.",
            "Trilha indisponível nesta sessão.", "Rastro no disponible en esta sesión.",
            "Encontre o caminho de volta", "Encuentra el camino de vuelta",
            "1. Passe pelo caminhão.  2. Explore a pé.  3. Refaça os pontos no chão.", "1. Pasa por el camión.  2. Explora a pie.  3. Sigue los puntos en el suelo.",
            "Mostrar minha trilha", "Mostrar mi rastro",
            "Aparece só para você; segue o caminho que você percorreu.", "Solo lo ves tú; sigue el camino que recorriste.",
            "Voo, morte e teleporte interrompem o trecho. A trilha não garante que o caminho continue livre.", "El vuelo, la muerte y el teletransporte interrumpen el tramo. El rastro no garantiza que el camino siga libre.",
            "Gravar um novo caminho", "Grabar un nuevo camino",
            "Passe pelo caminhão para começar a gravar.", "Pasa por el camión para empezar a grabar.",
            "Volta ao caminhão", "Vuelta al camión",
            "Gravação pausada durante o voo. Volte a andar para gravar outro trecho.", "Grabación pausada durante el vuelo. Vuelve a caminar para grabar otro tramo.",
            "Pronto. Saia do caminhão para gravar o caminho de volta.", "Listo. Sal del camión para grabar el camino de vuelta.",
            "Aguardando piso no caminhão.", "Esperando suelo en el camión.",
            "Trilha parcial · refaça os pontos", "Rastro parcial · sigue los puntos",
            "Volta ao caminhão · refaça os pontos", "Vuelta al camión · sigue los puntos",
            "Trecho parcial", "Tramo parcial",
            "Caminho gravado", "Camino grabado",
            ". Vire a câmera para reencontrar os pontos.", ". Gira la cámara para volver a encontrar los puntos.",
            ". Siga os pontos no chão para voltar.", ". Sigue los puntos en el suelo para volver.",
            "Toque pessoal", "Toque personal",
            "Sons suaves", "Sonidos suaves",
            "Somente os seus cliques; ninguém na sala ouve.", "Solo tus clics; nadie en la sala los oye.",
            "Robô animado", "Robot animado",
            "Desligue para reduzir movimento.", "Desactiva para reducir el movimiento.",
            "Volume dos cliques", "Volumen de los clics",
            "Consumível aplicado ao destinatário. Não foi compartilhado com a equipe.", "Consumible aplicado al destinatario. No se compartió con el equipo.",
            "O jogo consumiu o item, mas o ganho individual não pôde ser confirmado. Não houve repetição automática.", "El juego consumió el objeto, pero la ganancia individual no pudo confirmarse. No hubo repetición automática.",
            "Pedido individual enviado pelo uso nativo do consumível. Aguardando confirmação local.", "Pedido individual enviado por el uso nativo del consumible. Esperando confirmación local.",
            "Uso solicitado; confirmação local pendente. O consumível não será reenviado automaticamente.", "Uso solicitado; confirmación local pendiente. El consumible no se reenviará automáticamente.",
            " nível(is) concedido(s) ao jogador. Não gasta consumíveis nem aumenta o saldo compartilhado.", " nivel(es) concedido(s) al jugador. No gasta consumibles ni aumenta el saldo compartido.",
            "Jogador indisponível", "Jugador no disponible",
            "Para reservar um item comprado a uma pessoa, use Destinar consumível. Esse uso não entra no compartilhamento.", "Para reservar un objeto comprado a una persona, usa Asignar consumible. Ese uso no entra en el reparto.",
            "Melhorias do anfitrião", "Mejoras del anfitrión",
            "Apenas o anfitrião pode destinar consumíveis ou conceder bônus.", "Solo el anfitrión puede asignar consumibles o conceder bonificaciones.",
            "Destinatário", "Destinatario",
            "Selecione um jogador.", "Selecciona un jugador.",
            "Aguardando jogadores conectados.", "Esperando jugadores conectados.",
            "Aguarde terminar o carregamento e começar a se mover.", "Espera a terminar la carga y empezar a moverte.",
            "Não gasta itens nem cria saldo compartilhado.", "No gasta objetos ni crea saldo compartido.",
            "Quantidade · 1 a 100 níveis", "Cantidad · 1 a 100 niveles",
            "Saltos", "Saltos",
            "Descanso", "Descanso",
            "Digite um número inteiro de 1 a 100.", "Escribe un número entero de 1 a 100.",
            " recebe +", " recibe +",
            " em ", " en ",
            "Confirmar bônus individual", "Confirmar bonificación individual",
            "Conceder ao destinatário", "Conceder al destinatario",
            "Melhorias existentes são mantidas. Os novos valores entram no próximo salvamento nativo.", "Las mejoras existentes se mantienen. Los nuevos valores entran en el próximo guardado nativo.",
            "Consumível comprado", "Consumible comprado",
            "Usa um item real uma única vez, somente no destinatário.", "Usa un objeto real una sola vez, solo en el destinatario.",
            "Uso dirigido indisponível nesta versão do jogo. O uso manual mantém a regra da equipe.", "Uso dirigido no disponible en esta versión del juego. El uso manual mantiene la regla del equipo.",
            "Nenhum consumível compatível, comprado e solto a até 15 m. Disponível fora da loja.", "Ningún consumible compatible, comprado y suelto a menos de 15 m. Disponible fuera de la tienda.",
            "Destinatário · ", "Destinatario · ",
            "Confirmar e consumir 1 item", "Confirmar y consumir 1 objeto",
            "Destinar ao jogador", "Asignar al jugador",
            "Reduz o estoque nativo. Não cria bônus para a equipe e não repete pedidos sem confirmação.", "Reduce las existencias nativas. No crea bonificación para el equipo ni repite pedidos sin confirmación.",
            "Não foi possível confirmar o consumo; o pedido não será repetido automaticamente.", "No se pudo confirmar el consumo; el pedido no se repetirá automáticamente.",
            "Regra da equipe", "Regla del equipo",
            "Destinar consumível", "Asignar consumible",
            "Bônus individual", "Bonificación individual",
            "Escolha um destinatário e a ação desejada.", "Elige un destinatario y la acción deseada.",
            "A fila de entrada não aceitou a preparação do convidado.", "La cola de entrada no aceptó la preparación del invitado.",
            "A fila de entrada não aceitou todas as confirmações.", "La cola de entrada no aceptó todas las confirmaciones.",
            "Não foi possível enfileirar as confirmações do convidado.", "No se pudieron encolar las confirmaciones del invitado.",
            "Restauração da visão do convidado pendente; novas entradas aguardam.", "Restauración de la visión del invitado pendiente; las nuevas entradas esperan.",
            "Confirmações e restauração enfileiradas somente para o convidado; aguardando a conclusão local.", "Confirmaciones y restauración encoladas solo para el invitado; esperando la conclusión local.",
            "A sala ou o convidado ainda não está pronto para sincronizar.", "La sala o el invitado aún no está listo para sincronizar.",
            "A recuperação aceita no máximo 20 jogadores.", "La recuperación acepta como máximo 20 jugadores.",
            "A lista de confirmações ultrapassou 20 jogadores.", "La lista de confirmaciones superó los 20 jugadores.",
            "Aguardando a conexão dos jogadores presentes estabilizar.", "Esperando a que se estabilice la conexión de los jugadores presentes.",
            "Aguardando uma confirmação real de cada jogador já presente.", "Esperando una confirmación real de cada jugador ya presente.",
            "A propriedade de um avatar ainda não está consistente para sincronizar.", "La propiedad de un avatar aún no es consistente para sincronizar.",
            "Confirmações de entrada ainda indisponíveis.", "Confirmaciones de entrada aún no disponibles.",
            "Aguardando restaurar a visão de outro convidado antes de continuar.", "Esperando restaurar la visión de otro invitado antes de continuar.",
            "Mapa ", "Mapa ",
            "Mapa indisponível", "Mapa no disponible",
            "Componente da cor de ", "Componente del color de ",
            "Itens e valores", "Objetos y objetos de valor",
            "Inimigos", "Enemigos",
            "Extrações", "Extracciones",
            "Inimigo", "Enemigo",
            "Ponto de extração", "Punto de extracción",
            " · bateria ", " · batería ",
            "Caído · ", "Caído · ",
            "Visual indisponível", "Visual no disponible",
            "Consulte o diagnóstico do R.O.P.E.", "Consulta el diagnóstico de R.O.P.E.",
            "O que aparece no mapa", "Qué aparece en el mapa",
            "Mostrar objetos valiosos", "Mostrar objetos de valor",
            "Revela os valores só no seu mapa. A descoberta da equipe continua igual.", "Revela los objetos de valor solo en tu mapa. El descubrimiento del equipo sigue igual.",
            "Enxergue melhor", "Ve mejor",
            "Ajustes aplicados só na sua tela.", "Ajustes aplicados solo en tu pantalla.",
            "Tirar neblina", "Quitar niebla",
            "Clarear ambiente", "Aclarar el entorno",
            "Ampliar campo de visão", "Ampliar campo de visión",
            "Campo de visão · ", "Campo de visión · ",
            "Mostrar dados da sala", "Mostrar datos de la sala",
            "Número de jogadores e latência junto do botão R.", "Número de jugadores y latencia junto al botón R.",
            "O que você quer encontrar?", "¿Qué quieres encontrar?",
            "Escolha uma categoria e ligue os marcadores dela.", "Elige una categoría y activa sus marcadores.",
            "Mostrar ", "Mostrar ",
            "Ligue esta categoria para ajustar alcance, filtros e cor.", "Activa esta categoría para ajustar alcance, filtros y color.",
            "Mostrar até ", "Mostrar hasta ",
            " m de você", " m de ti",
            "Só quem precisa de resgate", "Solo quien necesita rescate",
            "Mostra os jogadores caídos na posição da cabeça deles.", "Muestra a los jugadores caídos en la posición de su cabeza.",
            "Encontrar algo específico", "Encontrar algo específico",
            "Objetos valiosos a partir de $", "Objetos de valor desde $",
            "Na tela", "En pantalla",
            "No mapa", "En el mapa",
            "Imagem", "Imagen",
            "Equipamentos com bateria baixa", "Equipos con batería baja",
            "Bateria até ", "Batería hasta ",
            "Mudar a cor", "Cambiar el color",
            "Laranja", "Naranja",
            "Verde", "Verde",
            "Branco", "Blanco",
            "Vermelho", "Rojo",
            "Azul", "Azul",
            "Até 18 etiquetas próximas, sem amontoar. Gire a câmera para ver outros alvos.", "Hasta 18 etiquetas cercanas, sin amontonar. Gira la cámara para ver otros objetivos.",
            "Objeto valioso · $2.500 · 15 m", "Objeto de valor · $2.500 · 15 m",
            "Inimigo · 15 m", "Enemigo · 15 m",
            "Caído · Jogador · 15 m", "Caído · Jugador · 15 m",
            "Jogador · 15 m", "Jugador · 15 m",
            "Ponto de extração · 15 m", "Punto de extracción · 15 m",
            "Prévia: ", "Vista previa: ",
            "Desligado: ", "Desactivado: ",
            " valores revelados nos mapas da equipe.", " objetos de valor revelados en los mapas del equipo.",
            "Revelando valores: ", "Revelando objetos de valor: ",
            " · restantes ", " · restantes ",
            "Controles do anfitrião", "Controles del anfitrión",
            "Entre na sua partida e aguarde o mapa carregar.", "Entra en tu partida y espera a que cargue el mapa.",
            "Fase e mapa", "Fase y mapa",
            "Monstros e objetos", "Monstruos y objetos",
            "Saldo", "Saldo",
            "Congelar todos", "Congelar todos",
            "Suspender perseguições", "Suspender persecuciones",
            "Objetos", "Objetos",
            "Recarregar baterias", "Recargar baterías",
            "Gravidade zero", "Gravedad cero",
            "Recarregar agora", "Recargar ahora",
            "Reativar monstros", "Reactivar monstruos",
            "Aparecimento de monstros", "Aparición de monstruos",
            "Pausar novos aparecimentos", "Pausar nuevas apariciones",
            "Manter monstros ativos", "Mantener monstruos activos",
            "Atrair atenção", "Atraer la atención",
            "Monstros compatíveis receberam um ponto de investigação.", "Los monstruos compatibles recibieron un punto de investigación.",
            "retirar os monstros ativos", "retirar los monstruos activos",
            "Confirmar retirada", "Confirmar retirada",
            "Retirar monstros", "Retirar monstruos",
            "Monstros retirados; podem retornar pelo diretor se não estiver pausado.", "Monstruos retirados; pueden volver por el director si no está pausado.",
            "eliminar todos os inimigos", "eliminar a todos los enemigos",
            "Eliminar todos os monstros", "Eliminar a todos los monstruos",
            "Valores e extrações", "Objetos de valor y extracciones",
            "Parar revelação", "Detener revelación",
            "Revelar valores para a equipe", "Revelar objetos de valor al equipo",
            "Revelação cancelada; descobertas já feitas foram mantidas.", "Revelación cancelada; los descubrimientos ya hechos se mantuvieron.",
            "Todos os valores disponíveis já foram descobertos.", "Todos los objetos de valor disponibles ya fueron descubiertos.",
            "Revelação iniciada.", "Revelación iniciada.",
            "A descoberta aparece nos mapas de toda a equipe.", "El descubrimiento aparece en los mapas de todo el equipo.",
            "Destravar extrações", "Desbloquear extracciones",
            "Ativar extração", "Activar extracción",
            "Trocar de fase", "Cambiar de fase",
            "Repita o clique para confirmar uma troca.", "Repite el clic para confirmar un cambio.",
            "voltar ao lobby com a equipe", "volver al lobby con el equipo",
            "Confirmar volta ao lobby", "Confirmar vuelta al lobby",
            "Voltar ao lobby", "Volver al lobby",
            "O retorno ao lobby fica disponível fora da arena.", "La vuelta al lobby está disponible fuera de la arena.",
            "Encerra a fase atual e retorna a equipe à sala de espera. Não conta como extração concluída.", "Termina la fase actual y devuelve al equipo a la sala de espera. No cuenta como extracción completada.",
            "avançar a fase", "avanzar la fase",
            "Confirmar avanço", "Confirmar avance",
            "Próxima fase", "Siguiente fase",
            "reiniciar a fase", "reiniciar la fase",
            "Confirmar reinício", "Confirmar reinicio",
            "Reiniciar fase", "Reiniciar fase",
            "ir à loja", "ir a la tienda",
            "Confirmar loja", "Confirmar tienda",
            "Ir à loja", "Ir a la tienda",
            "ir à arena", "ir a la arena",
            "Confirmar arena", "Confirmar arena",
            "Ir à arena", "Ir a la arena",
            "Escolher mapa", "Elegir mapa",
            "Selecione e confirme para trocar com a equipe.", "Selecciona y confirma para cambiar con el equipo.",
            "trocar de mapa", "cambiar de mapa",
            "Confirmar troca de mapa", "Confirmar cambio de mapa",
            "Abrir mapa selecionado", "Abrir mapa seleccionado",
            "Número da fase", "Número de fase",
            "Aplicar", "Aplicar",
            "Saldo da equipe", "Saldo del equipo",
            "Digite o saldo total desejado, de 0 a 100.000.000.", "Escribe el saldo total deseado, de 0 a 100.000.000.",
            "Aplicar saldo", "Aplicar saldo",
            "Saldo atualizado.", "Saldo actualizado.",
            "Bloquear novas entradas", "Bloquear nuevas entradas",
            "Alvo na mira", "Objetivo en la mira",
            "Selecionar à frente", "Seleccionar al frente",
            "Mire em um objeto, monstro ou jogador e selecione.", "Apunta a un objeto, monstruo o jugador y selecciónalo.",
            "Inimigo selecionado", "Enemigo seleccionado",
            "Congelar · 30 s", "Congelar · 30 s",
            "Parar perseguição · 30 s", "Detener persecución · 30 s",
            "Eliminar alvo", "Eliminar objetivo",
            "Segurar à distância", "Sostener a distancia",
            "Distância · ", "Distancia · ",
            "Trazer objeto", "Traer objeto",
            "Proteger · 30 s", "Proteger · 30 s",
            "Trazer jogador", "Traer jugador",
            "Soltar seleção", "Soltar selección",
            "Retornando a equipe ao lobby…", "Devolviendo al equipo al lobby…",
            "Não foi possível guardar a captura local.", "No se pudo guardar la captura local.",
            "Formato nativo de salvamento ainda não suportado.", "Formato nativo de guardado aún no compatible.",
            "Caminho de captura inválido.", "Ruta de captura no válida.",
            "Links não são aceitos para arquivos de continuidade.", "No se aceptan enlaces para archivos de continuidad.",
            "Limite de 32 capturas atingido. Preserve ou remova cópias antigas manualmente antes de capturar outra campanha.", "Límite de 32 capturas alcanzado. Conserva o quita copias antiguas manualmente antes de capturar otra campaña.",
            "Arquivo de captura ausente ou muito grande.", "Archivo de captura ausente o demasiado grande.",
            "Importe no menu principal, depois de sair da sala e desconectar.", "Importa en el menú principal, después de salir de la sala y desconectarte.",
            "Selecione uma captura válida.", "Selecciona una captura válida.",
            "A captura mudou. Atualize a lista e confirme novamente.", "La captura cambió. Actualiza la lista y confirma de nuevo.",
            "O formato nativo mudou; a captura foi preservada sem importar.", "El formato nativo cambió; la captura se conservó sin importar.",
            "O novo slot já existe; nenhum arquivo foi substituído.", "La nueva ranura ya existe; no se reemplazó ningún archivo.",
            "Configuração nativa de salvamento indisponível.", "Configuración nativa de guardado no disponible.",
            "Há quatro importações interrompidas preservadas. Revise essas cópias antes de tentar outra importação.", "Hay cuatro importaciones interrumpidas conservadas. Revisa esas copias antes de intentar otra importación.",
            "O arquivo nativo não foi concluído dentro dos limites.", "El archivo nativo no se completó dentro de los límites.",
            "Há muitos slots de continuidade para verificar uma importação sem duplicar. Preserve os arquivos e consulte o índice local.", "Hay demasiadas ranuras de continuidad para verificar una importación sin duplicar. Conserva los archivos y consulta el índice local.",
            "Recibo de importação inválido.", "Recibo de importación no válido.",
            "Recibo de importação incompatível.", "Recibo de importación incompatible.",
            "Captura incompleta, incompatível ou com integridade inválida.", "Captura incompleta, incompatible o con integridad no válida.",
            "Formato da captura não suportado.", "Formato de captura no compatible.",
            "Grupo desconhecido, ausente ou repetido.", "Grupo desconocido, ausente o repetido.",
            "Captura excede o limite de registros.", "La captura supera el límite de registros.",
            "Registro de campanha fora do formato ou dos limites permitidos.", "Registro de campaña fuera del formato o de los límites permitidos.",
            "Progresso nativo ainda incompleto.", "Progreso nativo aún incompleto.",
            "Participantes da captura inválidos.", "Participantes de la captura no válidos.",
            "Participantes ou estatísticas excedem os limites da captura.", "Los participantes o las estadísticas superan los límites de la captura.",
            "Estatísticas ausentes ou acima do limite de registros.", "Estadísticas ausentes o por encima del límite de registros.",
            "Estatísticas nativas ausentes.", "Estadísticas nativas ausentes.",
            "Chave nativa acima do limite.", "Clave nativa por encima del límite.",
            "Captura acima do limite de bytes.", "Captura por encima del límite de bytes.",
            "A captura contém um item ausente nesta instalação: ", "La captura contiene un objeto ausente en esta instalación: ",
            "Identidade de item inválida.", "Identidad de objeto no válida.",
            "Bateria sem item correspondente na captura.", "Batería sin objeto correspondiente en la captura.",
            "Campos de locomoção incompatíveis com esta versão do jogo.", "Campos de locomoción incompatibles con esta versión del juego.",
            "O cálculo de forças mudou; voo desativado por compatibilidade.", "El cálculo de fuerzas cambió; vuelo desactivado por compatibilidad.",
            "Melhorias ainda não disponíveis.", "Mejoras aún no disponibles.",
            "Jogador ou melhoria indisponível.", "Jugador o mejora no disponible.",
            "Aguarde o jogador terminar a carga e começar a se mover.", "Espera a que el jugador termine la carga y empiece a moverse.",
            "Escolha um nível entre 0 e 100.", "Elige un nivel entre 0 y 100.",
            "Rede ainda não disponível.", "Red aún no disponible.",
            "Identidade do jogador ainda não disponível.", "Identidad del jugador aún no disponible.",
            "Jogador desconectado.", "Jugador desconectado.",
            "Jogador morto ou indisponível. Use Reviver primeiro.", "Jugador muerto o no disponible. Usa Revivir primero.",
            "O destino do teleporte não é válido.", "El destino del teletransporte no es válido.",
            "O jogador não está pronto na sala atual.", "El jugador no está listo en la sala actual.",
            "O corpo do jogador ainda não está pronto para ser movido.", "El cuerpo del jugador aún no está listo para moverse.",
            "Caminhão ainda não disponível.", "Camión aún no disponible.",
            "Caminhão indisponível.", "Camión no disponible.",
            "Use uma quantidade de -100 a 100.", "Usa una cantidad de -100 a 100.",
            "Consulta nativa de alcance alterada; adaptação cancelada.", "Consulta nativa de alcance alterada; adaptación cancelada.",
            "Verificação nativa de soltura alterada; adaptação cancelada.", "Verificación nativa de soltar alterada; adaptación cancelada.",
            "Contrato de observação de movimento incompatível.", "Contrato de observación de movimiento incompatible.",
            "Conclusão do pacote de movimento ambígua.", "Conclusión del paquete de movimiento ambigua.",
            "Conclusão do pacote de movimento não reconhecida.", "Conclusión del paquete de movimiento no reconocida.",
            "Preparação nativa do convidado indisponível.", "Preparación nativa del invitado no disponible.",
            "O jogador ou o ponto de entrada ainda não está pronto.", "El jugador o el punto de entrada aún no está listo.",
            "O convidado não pertence mais à sala atual.", "El invitado ya no pertenece a la sala actual.",
            "Fluxo nativo de jogadores incompatível; preparação suspensa.", "Flujo nativo de jugadores incompatible; preparación suspendida.",
            "Campos nativos do jogador não reconhecidos.", "Campos nativos del jugador no reconocidos.",
            "O editor de objetos não reconhece os campos desta versão do jogo.", "El editor de objetos no reconoce los campos de esta versión del juego.",
            "O objeto selecionado não está mais disponível.", "El objeto seleccionado ya no está disponible.",
            "O objeto não está mais editável.", "El objeto ya no es editable.",
            "A bateria não está mais disponível.", "La batería ya no está disponible.",
            "Este objeto não está disponível para reparo de valor.", "Este objeto no está disponible para reparar su valor.",
            "Use um peso entre 0,05 e 500 kg.", "Usa un peso entre 0,05 y 500 kg.",
            "Informe um valor inteiro entre 1 e 1.000.000.", "Indica un valor entero entre 1 y 1.000.000.",
            "Preços de itens usam milhares: digite 1.000, 2.000, 3.000…", "Los precios de objetos usan miles: escribe 1.000, 2.000, 3.000…",
            "O objeto ainda não está pronto na rede.", "El objeto aún no está listo en la red.",
            "O jogo não confirmou esse valor. Selecione o objeto novamente e tente aplicar.", "El juego no confirmó ese valor. Selecciona el objeto de nuevo e intenta aplicarlo.",
            "Seu personagem ainda não está pronto.", "Tu personaje aún no está listo.",
            "Peça ao outro jogador para soltar o objeto antes de movê-lo.", "Pide al otro jugador que suelte el objeto antes de moverlo.",
            "Preparação nativa de prefabs não reconhecida.", "Preparación nativa de prefabs no reconocida.",
            "Ordem nativa de geração não reconhecida.", "Orden nativo de generación no reconocido.",
            "Emissor de conclusão de carregamento ambíguo.", "Emisor de conclusión de carga ambiguo.",
            "Emissor nativo de conclusão de carregamento não reconhecido.", "Emisor nativo de conclusión de carga no reconocido.",
            "Protocolo nativo, somente no host • conexões ", "Protocolo nativo, solo en el anfitrión • conexiones ",
            " • preparação de prefabs: ", " • preparación de prefabs: ",
            "Preparação nativa ambígua.", "Preparación nativa ambigua.",
            "Emissor nativo de preparação não reconhecido.", "Emisor nativo de preparación no reconocido.",
            "Conclusão nativa de geração ambígua.", "Conclusión nativa de generación ambigua.",
            "Emissor nativo de conclusão de geração não reconhecido.", "Emisor nativo de conclusión de generación no reconocido.",
            "Conexão de mapa ambígua.", "Conexión de mapa ambigua.",
            "RPC nativa de conexão do mapa não reconhecida.", "RPC nativa de conexión del mapa no reconocida.",
            "Criação de jogador ambígua.", "Creación de jugador ambigua.",
            "Ponto de criação do jogador não reconhecido.", "Punto de creación del jugador no reconocido.",
            "Emissor de extração ambíguo: ", "Emisor de extracción ambiguo: ",
            "Emissor de extração não reconhecido: ", "Emisor de extracción no reconocido: ",
            "Vínculo de voz nativo incompatível: ", "Vínculo de voz nativo incompatible: ",
            "Contrato de início nativo da geração incompatível: ", "Contrato de inicio nativo de la generación incompatible: ",
            "Lista nativa de avatares iniciais indisponível.", "Lista nativa de avatares iniciales no disponible.",
            "Confirmações nativas de preparação indisponíveis: ", "Confirmaciones nativas de preparación no disponibles: ",
            "Tipo da coleção nativa de estatísticas não reconhecido.", "Tipo de colección nativa de estadísticas no reconocido.",
            "Contrato nativo de recebimento de estatísticas não reconhecido.", "Contrato nativo de recepción de estadísticas no reconocido.",
            "Confirmação de carregamento", "Confirmación de carga",
            "Contexto nativo do início dirigido indisponível.", "Contexto nativo del inicio dirigido no disponible.",
            "Estatísticas da entrada", "Estadísticas de la entrada",
            "Conclusão da entrada", "Conclusión de la entrada",
            "Estatísticas nativas ainda indisponíveis.", "Estadísticas nativas aún no disponibles.",
            "Estatísticas nativas ainda vazias.", "Estadísticas nativas aún vacías.",
            "O contexto da entrada mudou durante as estatísticas.", "El contexto de la entrada cambió durante las estadísticas.",
            "Estatísticas sem destinatário ou view nativa.", "Estadísticas sin destinatario o view nativa.",
            "RPC nativo não confirmado na fila local: ", "RPC nativo no confirmado en la cola local: ",
            ". Nenhuma confirmação remota foi inferida.", ". No se infirió ninguna confirmación remota.",
            "Estatísticas nativas ainda indisponíveis para este convidado.", "Estadísticas nativas aún no disponibles para este invitado.",
            "Padrao duplicado: ", "Patrón duplicado: ",
            "Padrao ausente: ", "Patrón ausente: ",
            "Ordem dos blocos de movimento inesperada.", "Orden inesperado de los bloques de movimiento.",
            "Ordem dos controles inesperada.", "Orden inesperado de los controles.",
            "Contrato nativo de destruição de objetos não reconhecido: ", "Contrato nativo de destrucción de objetos no reconocido: ",
            "Autoridade nativa da destruição não reconhecida: ", "Autoridad nativa de la destrucción no reconocida: ",
            "Contrato de envio nativo não reconhecido.", "Contrato de envío nativo no reconocido.",
            "Emissor nativo de destruição ambíguo.", "Emisor nativo de destrucción ambiguo.",
            "Chamada nativa de destruição não reconhecida.", "Llamada nativa de destrucción no reconocida.",
            "Alvo nativo da destruição não encontrado.", "Objetivo nativo de la destrucción no encontrado.",
            "Retorno do envio nativo de RPC indisponível.", "Retorno del envío nativo de RPC no disponible.",
            "Observação do envio nativo indisponível.", "Observación del envío nativo no disponible.",
            "Contrato nativo de troca de cena não reconhecido.", "Contrato nativo de cambio de escena no reconocido.",
            "Nome de grupo nativo ausente.", "Nombre de grupo nativo ausente.",
            "Envio de estatísticas já em andamento.", "Envío de estadísticas ya en curso.",
            "Grupo de estatísticas nativas indisponível.", "Grupo de estadísticas nativas no disponible.",
            "Chave de estatística nativa ausente.", "Clave de estadística nativa ausente.",
            "Grupo de estatísticas nativas incompleto.", "Grupo de estadísticas nativas incompleto.",
            "Contrato de inicialização das melhorias indisponível.", "Contrato de inicialización de las mejoras no disponible.",
            "Solte o carrinho no chão primeiro.", "Suelta el carrito en el suelo primero.",
            "Jogador indisponível.", "Jugador no disponible.",
            "O consumo da arma mudou nesta versão do jogo.", "El consumo del arma cambió en esta versión del juego.",
            "Aguarde o mapa e seu personagem carregarem.", "Espera a que carguen el mapa y tu personaje.",
            "O material da prévia está indisponível.", "El material de la vista previa no está disponible.",
            "Atualização", "Actualización",
            "Objeto ainda não disponível.", "Objeto aún no disponible.",
            "Esta função só funciona na sua própria sala.", "Esta función solo funciona en tu propia sala.",
            "Nenhuma partida carregada.", "Ninguna partida cargada.",
            "Salvamento ainda indisponível.", "Partida guardada aún no disponible.",
            "Caminho de salvamento inválido.", "Ruta de guardado no válida.",
            "Link de arquivo não suportado.", "Enlace de archivo no compatible.",
            "Restaure apenas no caminhão/lobby, antes de começar a fase.", "Restaura solo en el camión/lobby, antes de empezar la fase.",
            "Cópia principal não encontrada.", "Copia principal no encontrada.",
            "Aguarde o jogo gravar a partida atual antes de restaurar uma cópia.", "Espera a que el juego grabe la partida actual antes de restaurar una copia.",
            "O navegador de servidores desta versão não é compatível com a atualização.", "El navegador de servidores de esta versión no es compatible con la actualización.",
            "Os botões nativos Buscar, Voltar e Criar novo não foram encontrados.", "No se encontraron los botones nativos Buscar, Volver y Crear nuevo.",
            "Estilo nativo do navegador indisponível.", "Estilo nativo del navegador no disponible.",
            "Não há espaço livre suficiente no rodapé nativo.", "No hay suficiente espacio libre en el pie nativo.",
            "O controle de seleção do botão não pôde ser criado.", "No se pudo crear el control de selección del botón.",
            "Digite um nome para a sala.", "Escribe un nombre para la sala.",
            "Crie a sala no menu principal, fora de outra partida.", "Crea la sala en el menú principal, fuera de otra partida.",
            "Selecione um salvamento válido novamente.", "Selecciona de nuevo una partida guardada válida.",
            "O salvamento não está mais disponível. Atualize a lista.", "La partida guardada ya no está disponible. Actualiza la lista.",
            "Não foi possível gravar a cópia do salvamento. A sala não foi criada.", "No se pudo grabar la copia de la partida guardada. La sala no se creó.",
            "Entre na sua sala primeiro.", "Entra en tu sala primero.",
            "A aparência desta versão do jogo não é compatível com a cópia.", "La apariencia de esta versión del juego no es compatible con la copia.",
            "A aparência ainda está carregando.", "La apariencia aún se está cargando.",
            "A aparência ainda está carregando ou contém recursos não disponíveis neste jogo.", "La apariencia aún se está cargando o contiene recursos no disponibles en este juego.",
            "Seu personagem ainda não está pronto para mudar de aparência.", "Tu personaje aún no está listo para cambiar de apariencia.",
            "Espere o carregamento terminar para sincronizar sua aparência.", "Espera a que termine la carga para sincronizar tu apariencia.",
            "Entre em uma partida e espere seu personagem ficar pronto.", "Entra en una partida y espera a que tu personaje esté listo.",
            "Mire em outro jogador visível, sem parede entre vocês, e aperte ", "Apunta a otro jugador visible, sin paredes entre ustedes, y pulsa ",
            "Esse jogador não está mais disponível nesta sala.", "Ese jugador ya no está disponible en esta sala.",
            "O jogador está longe demais ou há uma parede entre vocês.", "El jugador está demasiado lejos o hay una pared entre ustedes.",
            "A aparência desse jogador usa recursos incompatíveis; sua aparência foi preservada.", "La apariencia de ese jugador usa recursos incompatibles; se conservó tu apariencia.",
            "Cor não disponível neste jogo.", "Color no disponible en este juego.",
            "Acessório não disponível neste jogo.", "Accesorio no disponible en este juego.",
            "Espere seu personagem ficar pronto para editar a aparência.", "Espera a que tu personaje esté listo para editar la apariencia.",
            "Arquivo maior que o limite permitido.", "Archivo mayor que el límite permitido.",
            "Escolha um espaço de aparência entre 1 e 3.", "Elige un espacio de apariencia entre 1 y 3.",
            "O arquivo de aparência está incompleto ou usa um formato incompatível.", "El archivo de apariencia está incompleto o usa un formato incompatible.",
            "Espere o jogo carregar as aparências.", "Espera a que el juego cargue las apariencias.",
            "Uma cor salva não existe nesta versão do jogo; nenhuma alteração foi aplicada.", "Un color guardado no existe en esta versión del juego; no se aplicó ningún cambio.",
            "Um acessório salvo não existe nesta versão do jogo; nenhuma alteração foi aplicada.", "Un accesorio guardado no existe en esta versión del juego; no se aplicó ningún cambio.",
            "O arquivo repete um acessório incompatível; nenhuma alteração foi aplicada.", "El archivo repite un accesorio incompatible; no se aplicó ningún cambio.",
            "Entre em uma sala e espere seu personagem ficar pronto antes de salvar.", "Entra en una sala y espera a que tu personaje esté listo antes de guardar.",
            "A aparência excede o tamanho permitido para salvar.", "La apariencia supera el tamaño permitido para guardar.",
            "Esse espaço ainda não contém uma aparência válida salva no mod.", "Ese espacio aún no contiene una apariencia válida guardada en el mod.",
            "A prévia de aparência desta versão do jogo não é compatível.", "La vista previa de apariencia de esta versión del juego no es compatible.",
            "Digite um preço entre 0 e 1.000.000.", "Escribe un precio entre 0 y 1.000.000.",
            "O objeto nativo não está disponível.", "El objeto nativo no está disponible.",
            "Aguarde a fase carregar.", "Espera a que cargue la fase.",
            "Quantidade ou preço fora do limite.", "Cantidad o precio fuera del límite.",
            "Esta criação excede o limite de 32 objetos nativos.", "Esta creación supera el límite de 32 objetos nativos.",
            "A fila de criação está cheia. Aguarde ou cancele suas criações pendentes.", "La cola de creación está llena. Espera o cancela tus creaciones pendientes.",
            "Não há navegação para este monstro na posição escolhida.", "No hay navegación para este monstruo en la posición elegida.",
            "O prefab nativo não pôde ser carregado.", "El prefab nativo no pudo cargarse.",
            "O jogo não retornou o objeto criado.", "El juego no devolvió el objeto creado.",
            "No navigation point for enemy spawn.", "No hay punto de navegación para crear el monstruo.",
            "Orbe ainda indisponível na rede.", "Orbe aún no disponible en la red.",
            "Aguarde a sincronização de todos os orbes.", "Espera la sincronización de todos los orbes.",
            "Valor combinado fora do limite permitido.", "Valor combinado fuera del límite permitido.",
            "Compartilhamento indisponível nesta versão.", "Reparto no disponible en esta versión.",
            "Histórico de melhorias inválido.", "Historial de mejoras no válido.",
            "Recibo de melhoria fora da faixa.", "Recibo de mejora fuera del rango.",
            "Recibo de melhoria sem identidade.", "Recibo de mejora sin identidad.",
            "Atributo de recibo desconhecido.", "Atributo de recibo desconocido.",
            "Total de melhoria fora da faixa.", "Total de mejora fuera del rango.",
            "Recibo excede o total registrado da campanha.", "El recibo supera el total registrado de la campaña.",
            "Histórico excede o limite seguro de participantes.", "El historial supera el límite seguro de participantes.",
            "Atributos nativos indisponíveis.", "Atributos nativos no disponibles.",
            "Uso direcionado aguardando verificação da rotina nativa do jogo.", "Uso dirigido esperando la verificación de la rutina nativa del juego.",
            "Aguarde o destinatário ficar pronto; o acompanhamento de consumo precisa estar disponível.", "Espera a que el destinatario esté listo; el seguimiento del consumo debe estar disponible.",
            "Escolha um consumível comprado e solto a até 15 m, fora da loja.", "Elige un consumible comprado y suelto a menos de 15 m, fuera de la tienda.",
            "Limite de direcionamentos desta etapa atingido.", "Límite de asignaciones de esta etapa alcanzado.",
            "Destinatário nativo indisponível.", "Destinatario nativo no disponible.",
            "Este consumível já recebeu um pedido. Aguarde o resultado nativo.", "Este consumible ya recibió un pedido. Espera el resultado nativo.",
            "Jogador, atributo ou quantidade indisponível.", "Jugador, atributo o cantidad no disponible.",
            "O jogo ainda não confirmou o bônus. Tente novamente quando o jogador estiver pronto.", "El juego aún no confirmó la bonificación. Inténtalo de nuevo cuando el jugador esté listo.",
            "Sincronização nativa de melhorias incompatível.", "Sincronización nativa de mejoras incompatible.",
            "Leitura nativa de estatísticas mudou de estrutura.", "La lectura nativa de estadísticas cambió de estructura.",
            "Enumeração nativa de estatísticas não reconhecida.", "Enumeración nativa de estadísticas no reconocida.",
            "Contrato nativo de confirmação indisponível.", "Contrato nativo de confirmación no disponible.",
            "Aguarde a fase estabilizar para voltar ao lobby.", "Espera a que la fase se estabilice para volver al lobby.",
        };
    }
}
