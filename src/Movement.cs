/*
 * Lets the player sprint while crouched by rewriting two PlayerController methods with Harmony.
 * Initialize checks that the expected fields exist, then patches FixedUpdate with a transpiler and
 * a postfix and Update with a transpiler. If any step throws, it removes its own patches and
 * records the failure in Status. Each transpiler finds short instruction patterns that must occur
 * exactly once and swaps single field reads or constants for calls to the small predicates here,
 * which read the config entries on every call. With the sprint option off or the install failed,
 * each predicate yields what the original instruction did.
 */
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;

// Corrida agachada opcional. Quando ligada, preserva os controles e velocidades
// normais de corrida; stamina em pé continua com seu custo original.
namespace RepoGeral
{
    public static class Movement
    {
        /// <summary>
        /// Any null here makes Initialize refuse to patch, and the matchers compare instruction
        /// operands against these exact FieldInfo objects.
        /// </summary>
        private static readonly FieldInfo Crouching = AccessTools.Field(typeof(PlayerController), "Crouching");
        private static readonly FieldInfo Sprinting = AccessTools.Field(typeof(PlayerController), "sprinting");
        private static readonly FieldInfo Energy = AccessTools.Field(typeof(PlayerController), "EnergyCurrent");
        private static readonly FieldInfo DebugEnergy = AccessTools.Field(typeof(PlayerController), "DebugEnergy");
        private static readonly FieldInfo EnergyDrain = AccessTools.Field(typeof(PlayerController), "EnergySprintDrain");
        private static readonly FieldInfo CanSlide = AccessTools.Field(typeof(PlayerController), "CanSlide");
        private static readonly FieldInfo ToggleSprint = AccessTools.Field(typeof(PlayerController), "toggleSprint");
        private static readonly FieldInfo ToggleCrouch = AccessTools.Field(typeof(PlayerController), "toggleCrouch");
        /// <summary>
        /// Harmony ID; UnpatchSelf removes the patches made under it.
        /// </summary>
        private const string PatchOwner = "local.repogeral.movement";
        private static Harmony harmony;
        private static ManualLogSource log;
        public static ConfigEntry<bool> SprintWhileCrouched { get; private set; }
        public static ConfigEntry<bool> InfiniteCrouchedStamina { get; private set; }
        /// <summary>
        /// True only after every patch succeeded; Shutdown or a failed Initialize clears it.
        /// </summary>
        public static bool Available { get; private set; }
        public static string Status { get; private set; }

        public static void Initialize(ConfigFile config, ManualLogSource logger)
        {
            // Repeated calls do nothing while patches are installed. After a failure harmony is
            // null, so a retry runs the whole setup again.
            if (harmony != null) return;
            log = logger;
            SprintWhileCrouched = config.Bind("Movimento", "CorrerAgachado", true,
                "Permite usar os controles normais de corrida enquanto agachado. Preserva velocidades e melhorias dos outros mods.");
            InfiniteCrouchedStamina = config.Bind("Movimento", "StaminaInfinitaAgachado", true,
                "Corrida agachada nao consome stamina, mesmo com a barra vazia. Corrida em pe continua com o custo normal.");
            try
            {
                if (Crouching == null || Sprinting == null || Energy == null || DebugEnergy == null
                    || EnergyDrain == null || CanSlide == null || ToggleSprint == null || ToggleCrouch == null
                    || AccessTools.Field(typeof(PlayerController), "SprintDrainTimer") == null)
                    throw new InvalidOperationException("Campos de movimento do jogo nao correspondem a esta versao.");
                harmony = new Harmony(PatchOwner);
                harmony.Patch(AccessTools.Method(typeof(PlayerController), "FixedUpdate"),
                              postfix: new HarmonyMethod(typeof(Movement), nameof(AfterFixedUpdate)),
                              transpiler: new HarmonyMethod(typeof(Movement), nameof(TranspileFixedUpdate)));
                harmony.Patch(AccessTools.Method(typeof(PlayerController), "Update"),
                              transpiler: new HarmonyMethod(typeof(Movement), nameof(TranspileUpdate)));
                Available = true;
                Status = "Corrida agachada disponivel";
                if (log != null) log.LogInfo("Movimento: corrida agachada instalada; stamina em pe preservada.");
            }
            catch (Exception error)
            {
                // Patches applied before the failure, such as FixedUpdate when Update's pattern is
                // missing, are removed so the original methods run.
                if (harmony != null) harmony.UnpatchSelf();
                harmony = null;
                Available = false;
                Status = "Movimento indisponivel nesta versao; consulte o log";
                if (log != null) log.LogError("Movimento desativado sem alterar o comportamento original: " + error);
            }
        }

        public static void Shutdown()
        {
            Available = false;
            if (harmony != null) harmony.UnpatchSelf();
            harmony = null;
        }

        /// <summary>
        /// Master switch for every predicate below: it needs a successful install and the sprint
        /// option on.
        /// </summary>
        private static bool SprintEnabled { get { return Available && SprintWhileCrouched != null && SprintWhileCrouched.Value; } }
        private static bool NoCrouchedCost(PlayerController player)
        { return SprintEnabled && InfiniteCrouchedStamina != null && InfiniteCrouchedStamina.Value && player.Crouching; }
        private static bool CrouchBlocksSprint(PlayerController player) { return player.Crouching && !SprintEnabled; }
        /// <summary>
        /// With free crouched sprinting, the guard's energy comparison sees at least 1 instead of
        /// the real value. For example, 0 becomes 1 and 3.5 stays 3.5.
        /// </summary>
        private static float SprintEnergy(PlayerController player) { return NoCrouchedCost(player) ? Math.Max(player.EnergyCurrent, 1f) : player.EnergyCurrent; }
        /// <summary>
        /// This replaces the DebugEnergy read before the drain branch, so free crouched sprinting
        /// skips the drain exactly as debug energy does.
        /// </summary>
        private static bool SuppressSprintDrain(PlayerController player) { return player.DebugEnergy || NoCrouchedCost(player); }
        /// <summary>
        /// It is stored into sprinting where crouching used to write false, so with the feature on
        /// sprinting keeps its current value.
        /// </summary>
        private static bool KeepCrouchedSprint(PlayerController player) { return SprintEnabled && player.sprinting; }
        /// <summary>
        /// It replaces the constant true stored into CanSlide, and stores false while crouched with
        /// the feature on.
        /// </summary>
        private static bool AllowSprintSlide(PlayerController player) { return !SprintEnabled || !player.Crouching; }
        /// <summary>
        /// Both toggles are read through the reflected fields. Each keeps the other toggle's state
        /// where Update would reset it to false.
        /// </summary>
        private static bool KeepSprintToggle(PlayerController player) { return SprintEnabled && (bool)ToggleSprint.GetValue(player); }
        private static bool KeepCrouchToggle(PlayerController player) { return SprintEnabled && (bool)ToggleCrouch.GetValue(player); }

        /// <summary>
        /// Harmony passes ___SprintDrainTimer by reference, so the assignment writes the player's
        /// own field.
        /// </summary>
        private static void AfterFixedUpdate(PlayerController __instance, ref float ___SprintDrainTimer)
        {
            // O consumo em pé permanece intacto; o contador só evita dreno
            // agachado por tempo acumulado quando esse recurso está ligado.
            if (NoCrouchedCost(__instance)) ___SprintDrainTimer = 0f;
        }
        /// <summary>
        /// A pattern matches only a read or write of that exact field, and a null field never
        /// matches.
        /// </summary>
        private static bool Field(CodeInstruction instruction, OpCode opcode, FieldInfo field)
        { return field != null && instruction.opcode == opcode && Equals(instruction.operand, field); }
        private static bool BranchTrue(CodeInstruction instruction)
        { return instruction.opcode == OpCodes.Brtrue || instruction.opcode == OpCodes.Brtrue_S; }
        private static bool BranchFalse(CodeInstruction instruction)
        { return instruction.opcode == OpCodes.Brfalse || instruction.opcode == OpCodes.Brfalse_S; }
        private static bool IsArg0(CodeInstruction instruction) { return instruction.opcode == OpCodes.Ldarg_0; }

        /// <summary>
        /// It returns the single index where matches holds. Zero or several matches throw with the
        /// label, which aborts patching and ends in Initialize's catch.
        /// </summary>
        private static int UniqueMatch(List<CodeInstruction> code, Func<int, bool> matches, string label)
        {
            int found = -1;
            for (int i = 0; i < code.Count; i++)
            {
                if (!matches(i)) continue;
                if (found != -1) throw new InvalidOperationException("Padrao duplicado: " + label);
                found = i;
            }
            if (found == -1) throw new InvalidOperationException("Padrao ausente: " + label);
            return found;
        }

        /// <summary>
        /// A static call taking the PlayerController consumes the same instance ldfld would have
        /// and pushes one value. The stack shape stays the same, and labels on the instruction stay
        /// in place.
        /// </summary>
        private static void ReplaceFieldWithCall(CodeInstruction instruction, string method)
        {
            instruction.opcode = OpCodes.Call;
            instruction.operand = AccessTools.Method(typeof(Movement), method);
        }

        /// <summary>
        /// The constant becomes ldarg.0 plus a call, so the value comes from a predicate for this
        /// player. Reusing the instruction object keeps branch labels on the start of the new
        /// sequence. The list grows by one, which shifts every later index.
        /// </summary>
        private static void ReplaceConstantWithCall(List<CodeInstruction> code, int index, string method)
        {
            code[index].opcode = OpCodes.Ldarg_0;
            code[index].operand = null;
            code.Insert(index + 1, new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(Movement), method)));
        }

        private static IEnumerable<CodeInstruction> TranspileFixedUpdate(IEnumerable<CodeInstruction> input)
        {
            var code = new List<CodeInstruction>();
            // Edits below act on new CodeInstruction objects, not on the incoming sequence.
            foreach (CodeInstruction instruction in input) code.Add(new CodeInstruction(instruction));
            // Guard: a Crouching read and a branch on it, then an EnergyCurrent load compared
            // against a float constant.
            int guard = UniqueMatch(code, i => i + 4 < code.Count && Field(code[i], OpCodes.Ldfld, Crouching)
                && BranchTrue(code[i + 1]) && IsArg0(code[i + 2]) && Field(code[i + 3], OpCodes.Ldfld, Energy)
                && code[i + 4].opcode == OpCodes.Ldc_R4, "bloqueio de corrida agachada");
            int drain = UniqueMatch(code, i => i + 3 < code.Count && Field(code[i], OpCodes.Ldfld, DebugEnergy)
                && BranchTrue(code[i + 1]) && IsArg0(code[i + 2]) && Field(code[i + 3], OpCodes.Ldfld, EnergyDrain),
                "custo de corrida");
            // Matches Crouching = true directly followed by sprinting = false; the false at offset
            // +2 is the value replaced.
            int sprintStop = UniqueMatch(code, i => i + 3 < code.Count && Field(code[i], OpCodes.Stfld, Crouching)
                && i > 0 && code[i - 1].opcode == OpCodes.Ldc_I4_1 && IsArg0(code[i + 1])
                && code[i + 2].opcode == OpCodes.Ldc_I4_0 && Field(code[i + 3], OpCodes.Stfld, Sprinting),
                "cancelamento de corrida ao agachar");
            int sprintSlide = UniqueMatch(code, i => i + 1 < code.Count && code[i].opcode == OpCodes.Ldc_I4_1
                && Field(code[i + 1], OpCodes.Stfld, CanSlide), "preparo de deslizamento");
            // Field swaps replace one instruction with one, so no index moves.
            ReplaceFieldWithCall(code[guard], "CrouchBlocksSprint");
            ReplaceFieldWithCall(code[guard + 3], "SprintEnergy");
            ReplaceFieldWithCall(code[drain], "SuppressSprintDrain");
            // Inserting at sprintStop + 2 shifts everything after it, so the slide constant must
            // lie later and is rewritten first. This check enforces that order.
            if (sprintSlide <= sprintStop + 2) throw new InvalidOperationException("Ordem dos blocos de movimento inesperada.");
            ReplaceConstantWithCall(code, sprintSlide, "AllowSprintSlide");
            ReplaceConstantWithCall(code, sprintStop + 2, "KeepCrouchedSprint");
            return code;
        }

        private static IEnumerable<CodeInstruction> TranspileUpdate(IEnumerable<CodeInstruction> input)
        {
            var code = new List<CodeInstruction>();
            foreach (CodeInstruction instruction in input) code.Add(new CodeInstruction(instruction));
            // Matches toggleSprint being cleared when toggleCrouch is set; the next match is the
            // mirror case.
            int crouchControl = UniqueMatch(code, i => i + 4 < code.Count && Field(code[i], OpCodes.Ldfld, ToggleCrouch)
                && BranchFalse(code[i + 1]) && IsArg0(code[i + 2]) && code[i + 3].opcode == OpCodes.Ldc_I4_0
                && Field(code[i + 4], OpCodes.Stfld, ToggleSprint), "alternancia agachar/correr");
            int sprintControl = UniqueMatch(code, i => i + 4 < code.Count && Field(code[i], OpCodes.Ldfld, ToggleSprint)
                && BranchFalse(code[i + 1]) && IsArg0(code[i + 2]) && code[i + 3].opcode == OpCodes.Ldc_I4_0
                && Field(code[i + 4], OpCodes.Stfld, ToggleCrouch), "alternancia correr/agachar");
            // As in FixedUpdate, the later site is rewritten first so the earlier index stays
            // valid.
            if (sprintControl <= crouchControl) throw new InvalidOperationException("Ordem dos controles inesperada.");
            // With the feature on, this lets the crouch and sprint toggles stay on together.
            ReplaceConstantWithCall(code, sprintControl + 3, "KeepCrouchToggle");
            ReplaceConstantWithCall(code, crouchControl + 3, "KeepSprintToggle");
            return code;
        }
    }
}
