/*
 * Patches PunManager.SyncAllDictionaries with a Harmony transpiler so that its read of
 * StatsManager.dictionaryOfDictionaries passes through PublicGroups, which drops groups
 * TeamUpgradeSharing.IsLedgerGroup identifies before they are synced. Install throws if the method
 * signature or field type differ.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace RepoGeral
{
    internal static class UpgradeLedgerNetworkFilter
    {
        static readonly FieldInfo Groups = AccessTools.Field(typeof(StatsManager), "dictionaryOfDictionaries");
        internal static void Install(Harmony harmony)
        {
            MethodInfo method = AccessTools.Method(typeof(PunManager), "SyncAllDictionaries", new Type[] { typeof(bool) });
            if (method == null || method.IsStatic || method.ReturnType != typeof(void) || Groups == null || Groups.FieldType != typeof(SortedDictionary<string, Dictionary<string, int>>)) throw new InvalidOperationException("Sincronização nativa de melhorias incompatível.");
            harmony.Patch(method, transpiler: new HarmonyMethod(typeof(UpgradeLedgerNetworkFilter), nameof(FilterSenderGroups)));
        }

        /// <summary>
        /// Inserts a call after the single load of the field; the call takes the loaded dictionary
        /// and leaves its filtered version on the stack. Zero or several loads, or a load at an
        /// exception-block boundary, throws.
        /// </summary>
        static IEnumerable<CodeInstruction> FilterSenderGroups(IEnumerable<CodeInstruction> input)
        {
            List<CodeInstruction> output = new List<CodeInstruction>();
            int changed = 0;
            foreach (CodeInstruction instruction in input)
            {
                var copy = new CodeInstruction(instruction);
                output.Add(copy);
                if (copy.opcode == OpCodes.Ldfld && Equals(copy.operand, Groups))
                {
                    if (copy.blocks.Count != 0) throw new InvalidOperationException("Leitura nativa de estatísticas mudou de estrutura.");
                    changed++;
                    output.Add(new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(UpgradeLedgerNetworkFilter), "PublicGroups")));
                }
            }
            if (changed != 1) throw new InvalidOperationException("Enumeração nativa de estatísticas não reconhecida.");
            return output;
        }

        /// <summary>
        /// Returns the same instance when no ledger key is present. Otherwise it builds a new
        /// dictionary with the same comparer that shares the inner dictionaries by reference.
        /// </summary>
        static SortedDictionary<string, Dictionary<string, int>> PublicGroups(SortedDictionary<string, Dictionary<string, int>> source)
        {
            if (source == null) return source;
            bool containsMarker = false;
            foreach (KeyValuePair<string, Dictionary<string, int>> group in source)
                if (TeamUpgradeSharing.IsLedgerGroup(group.Key)) { containsMarker = true; break; }
            if (!containsMarker) return source;
            var filtered = new SortedDictionary<string, Dictionary<string, int>>(source.Comparer);
            foreach (KeyValuePair<string, Dictionary<string, int>> group in source)
                if (!TeamUpgradeSharing.IsLedgerGroup(group.Key)) filtered.Add(group.Key, group.Value);
            return filtered;
        }
    }
}
