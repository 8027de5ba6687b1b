/*
 * Gives the local player flight, wall passing and optional air jumps by patching PlayerController
 * with Harmony. Each frame, Tick reads the toggle keys. When a mode first takes hold of a
 * rigidbody, it saves that body's gravity, collision, damping and velocities so Release can write
 * them back. During FixedUpdate the prefix marks the body as suppressed, the rewritten AddForce
 * calls skip it, and the postfix sets its velocity from camera-relative input. Losing eligibility,
 * a scene change, an exception in FixedUpdate or Shutdown each release the body and turn both
 * modes off.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
namespace RepoGeral
{
internal static class FlightTools
{
    /// <summary>
    /// Non-public game fields reached by reflection; Initialize refuses to patch if any of them is
    /// missing.
    /// </summary>
    private static readonly FieldInfo ExtraCurrent = AccessTools.Field(typeof(PlayerController), "JumpExtraCurrent");
    private static readonly FieldInfo Tumbling = AccessTools.Field(typeof(PlayerAvatar), "isTumbling");
    private static readonly FieldInfo Grounded = AccessTools.Field(typeof(PlayerCollisionGrounded), "Grounded");
    private static readonly FieldInfo FallDistance = AccessTools.Field(typeof(PlayerCollisionController), "fallDistance");
    private static Harmony harmony;
    private static ManualLogSource log;
    private static ConfigEntry<float> speed;
    private static ConfigEntry<Key> flightKey;
    private static ConfigEntry<Key> collisionKey;
    private static ConfigEntry<bool> endlessJump;
    private static ConfigEntry<bool> followLook;
    private static bool available;
    private static bool flight;
    private static bool throughWalls;
    private static int scene;
    private static string status = "Voo desligado.";
    private static PlayerController owner;
    private static Rigidbody body;
    /// <summary>
    /// Set only from BeforeFixed until the end of that FixedUpdate; while set, the redirected force
    /// calls and PlatformCarryIdle leave this body alone.
    /// </summary>
    private static Rigidbody suppressedBody;
    /// <summary>
    /// Settings of the body as they were before flight took it over, written back by Release.
    /// </summary>
    private static bool savedGravity, savedCollisions, collisionOverride;
    private static float savedDamping;
    /// <summary>
    /// Last position where OverlapsSolid found no blocking overlap; ReturnToClearSpace moves the
    /// body here when collisions come back while it is stuck.
    /// </summary>
    private static Vector3 savedVelocity, savedAngularVelocity, lastClearPosition;
    private static bool hasClearPosition;
    /// <summary>
    /// The overlap buffer starts at 32 slots and doubles up to 512; past that, QueryOverlaps
    /// switches to an allocating query.
    /// </summary>
    private const int InitialOverlapCapacity = 32;
    private const int MaximumOverlapCapacity = 512;
    private static Collider[] overlapBuffer;
    /// <summary>
    /// Optional hook; when it returns true, key toggles and flight movement input are ignored.
    /// </summary>
    public static System.Func<bool> InputBlocked;
    public static bool Flying { get { return flight; } }
    public static bool ThroughWalls { get { return throughWalls; } }
    public static bool CanUse { get { return Eligible(PlayerController.instance); } }
    public static bool EndlessJump
    {
        get { return endlessJump != null && endlessJump.Value; }
        set { if (endlessJump != null) endlessJump.Value = value; }
    }
    public static void ToggleFlight()
    {
        if (CanUse) SetFlight(!flight);
    }
    public static void ToggleWalls()
    {
        if (CanUse) SetThroughWalls(!throughWalls);
    }
    public static void Initialize(ConfigFile config, ManualLogSource logger)
    {
        // A successful run leaves harmony set, so later calls stop here; after a failure it is
        // null again and another call retries.
        if (harmony != null) return;
        log = logger;
        speed = config.Bind("Voo", "Velocidade", 6f, new ConfigDescription("Velocidade do voo em metros por segundo. Correr duplica a velocidade.", new AcceptableValueRange<float>(1f, 30f)));
        flightKey = config.Bind("Voo", "AlternarVoo", Key.F6, "Liga ou desliga o voo do seu personagem. Ignorado no chat e nos menus.");
        collisionKey = config.Bind("Voo", "AlternarAtravessar", Key.F7, "Liga ou desliga atravessar paredes; ativa o voo junto.");
        endlessJump = config.Bind("Voo", "SaltosIlimitados", false, "Permite repetir o salto no ar sem comprar melhorias; somente o seu personagem, como host ou convidado.");
        followLook = config.Bind("Voo", "SeguirOlhar", true, "O movimento para frente acompanha também a inclinação da câmera durante o voo.");
        scene = (int)SceneManager.GetActiveScene().handle;
        try
        {
            // Checked before patching because the patches read and write these fields without null
            // checks.
            if (ExtraCurrent == null || Tumbling == null || Grounded == null || FallDistance == null) throw new MissingFieldException("Campos de locomoção incompatíveis com esta versão do jogo.");
            harmony = new Harmony("br.fensavel.repogeral.voo");
            // The transpiler throws unless it finds exactly five force calls; Patch then fails and
            // the catch removes any patches already applied.
            harmony.Patch(AccessTools.Method(typeof(PlayerController), "FixedUpdate"),
                prefix: new HarmonyMethod(typeof(FlightTools), "BeforeFixed"), postfix: new HarmonyMethod(typeof(FlightTools), "AfterFixed"), transpiler: new HarmonyMethod(typeof(FlightTools), "FilterControllerForces"), finalizer: new HarmonyMethod(typeof(FlightTools), "FinishFixed"));
            harmony.Patch(AccessTools.Method(typeof(PlayerController), "PlatformCarryIdle"), prefix: new HarmonyMethod(typeof(FlightTools), "AllowPlatformCarry"));
            harmony.Patch(AccessTools.Method(typeof(PlayerController), "Update"), prefix: new HarmonyMethod(typeof(FlightTools), "BeforePlayerUpdate"),
                finalizer: new HarmonyMethod(typeof(FlightTools), "FinishPlayerUpdate"));
            available = true;
        }
        catch (Exception error)
        {
            if (harmony != null) harmony.UnpatchSelf();
            harmony = null; available = false;
            status = "Voo indisponível nesta versão do jogo; consulte o registro.";
            if (log != null) log.LogError(status + " " + error);
        }
    }
    private static bool Eligible(PlayerController player)
    {
        // Requires the local controller in a generated main level, a living, non-tumbling avatar
        // that is RuntimeSupport.LocalPlayer, and a non-kinematic rigidbody.
        return available && GameManager.instance && player && player == PlayerController.instance && !SemiFunc.MenuLevel()
            && GameDirector.instance && GameDirector.instance.currentState == GameDirector.gameState.Main && LevelGenerator.Instance && LevelGenerator.Instance.Generated
            && player.playerAvatarScript && player.playerAvatarScript == RuntimeSupport.LocalPlayer && !PlayerState.IsDead(player.playerAvatarScript)
            && !(bool)Tumbling.GetValue(player.playerAvatarScript) && player.rb && !player.rb.isKinematic;
    }
    private static bool ControlsBlocked
    {
        get
        {
            // Input counts as blocked while the hook says so, chat is open, there is no
            // InputManager, or a text field had input on the previous frame.
            return (InputBlocked != null && InputBlocked()) || PlayerState.ChatOpen()
                || !InputManager.instance || InputManager.instance.textInputsActivePrevFrame || InputManager.instance.externalTextInputActivePrevFrame;
        }
    }
    public static void Tick()
    {
        if (!available) return;
        int active = (int)SceneManager.GetActiveScene().handle;
        if (active != scene)
        {
            // Release(false) restores the saved settings but leaves velocity as it is and does not
            // move the player back to a clear spot.
            Release(false);
            flight = throughWalls = false;
            scene = active;
            status = "Voo desligado ao mudar de fase.";
        }
        PlayerController player = PlayerController.instance;
        if (!Eligible(player))
        {
            // Acts only while a body is held, so the message is set once instead of on every
            // ineligible frame.
            if (body) { Release(false); flight = throughWalls = false; status = "Voo encerrado; física normal restaurada."; }
            return;
        }
        if (!ControlsBlocked && Keyboard.current != null)
        {
            if (flightKey.Value != Key.None && Keyboard.current[flightKey.Value].wasPressedThisFrame) SetFlight(!flight);
            if (collisionKey.Value != Key.None && Keyboard.current[collisionKey.Value].wasPressedThisFrame) SetThroughWalls(!throughWalls);
        }
        // With both modes off, Release(true) runs every frame, but once body is null it only
        // clears references.
        if (!flight && !throughWalls)
        {
            Release(true);
            return;
        }
        // A new controller or rigidbody, for example after a respawn, releases the old one and
        // snapshots the new one. hasClearPosition starts false, so no teleport can happen before a
        // clear spot has been seen.
        if (owner != player || body != player.rb)
        {
            Release(false);
            owner = player; body = player.rb;
            savedGravity = body.useGravity; savedCollisions = body.detectCollisions; savedDamping = body.linearDamping;
            savedVelocity = body.linearVelocity; savedAngularVelocity = body.angularVelocity;
            lastClearPosition = body.position; hasClearPosition = false;
        }
        // Sampled every frame, so the fallback point follows the player for as long as they stay
        // in open space.
        if (!OverlapsSolid()) { lastClearPosition = body.position; hasClearPosition = true; }
        // Catches a wall toggle made while no body was held. SetThroughWalls could not touch
        // detectCollisions then, so it is applied here after capture.
        if (throughWalls != collisionOverride)
        {
            if (!throughWalls) ReturnToClearSpace();
            collisionOverride = throughWalls;
            body.detectCollisions = !throughWalls && savedCollisions;
        }
        status = throughWalls ? "Voo ativo · atravessando paredes" : "Voo ativo · colisões normais";
    }
    private static void SetFlight(bool enabled)
    {
        flight = enabled;
        // Switching flight off also ends wall passing and restores the velocity saved before
        // flight.
        if (!enabled) { throughWalls = false; Release(true); status = "Voo desligado."; }
    }
    private static void SetThroughWalls(bool enabled)
    {
        // Order matters: ReturnToClearSpace only teleports while collisionOverride is still true,
        // so it runs before the flag is cleared.
        if (body && !enabled && collisionOverride) { ReturnToClearSpace(); body.detectCollisions = savedCollisions; collisionOverride = false; }
        throughWalls = enabled;
        // Wall passing turns flight on too; collisions go off at once if a body is held, otherwise
        // Tick applies it after capture.
        if (enabled) { flight = true; if (body) { body.detectCollisions = false; collisionOverride = true; } }
    }
    private static bool OverlapsSolid()
    {
        // With no enabled collider on the owner there is nothing to test, so the spot counts as
        // clear.
        if (!owner || !body || !owner.col || !owner.col.enabled) return false;
        Collider self = owner.col;
        int count;
        Collider[] hits = QueryOverlaps(self.bounds, out count);
        try
        {
            for (int i = 0; i < count; i++)
            {
                Collider hit = hits[i];
                // Ignores the player's own colliders, anything under its rig or avatar, and layer
                // or collider pairs that physics already ignores.
                if (!hit || hit == self || hit.attachedRigidbody == body || hit.transform.IsChildOf(owner.transform)) continue;
                if (owner.playerAvatarScript && hit.transform.IsChildOf(owner.playerAvatarScript.transform)) continue;
                if (Physics.GetIgnoreLayerCollision(self.gameObject.layer, hit.gameObject.layer) || Physics.GetIgnoreCollision(self, hit)) continue;
                Vector3 direction;
                float overlap;
                // Penetration of 0.025 units or less is tolerated, so resting against a floor or
                // wall does not count as being inside it.
                if (Physics.ComputePenetration(self, self.transform.position, self.transform.rotation, hit, hit.transform.position, hit.transform.rotation, out direction, out overlap) && overlap > 0.025f) return true;
            }
            return false;
        }
        finally
        {
            // Clears the used slots of the shared buffer so it holds no collider references; the
            // array from the fallback query is left alone.
            if (hits == overlapBuffer) System.Array.Clear(hits, 0, count);
        }
    }
    private static Collider[] QueryOverlaps(Bounds bounds, out int count)
    {
        if (overlapBuffer == null) overlapBuffer = new Collider[InitialOverlapCapacity];
        while (true)
        {
            // A count equal to the buffer length may be truncated, so only a smaller count is
            // trusted. At 32 slots a count of 32 retries with 64, then 128, 256 and 512; a full
            // 512 uses Physics.OverlapBox, which returns every hit.
            count = Physics.OverlapBoxNonAlloc(bounds.center, bounds.extents, overlapBuffer, Quaternion.identity, Physics.AllLayers, QueryTriggerInteraction.Ignore);
            if (count < overlapBuffer.Length) return overlapBuffer;
            System.Array.Clear(overlapBuffer, 0, count);
            if (overlapBuffer.Length >= MaximumOverlapCapacity)
            {
                Collider[] complete = Physics.OverlapBox(bounds.center, bounds.extents, Quaternion.identity, Physics.AllLayers, QueryTriggerInteraction.Ignore);
                count = complete.Length;
                return complete;
            }
            overlapBuffer = new Collider[System.Math.Min(overlapBuffer.Length * 2, MaximumOverlapCapacity)];
        }
    }
    private static void ReturnToClearSpace()
    {
        if (collisionOverride && body && hasClearPosition && OverlapsSolid())
        {
            body.position = lastClearPosition;
            status = "Retornou ao último ponto livre antes de restaurar as colisões.";
        }
    }
    /// <summary>
    /// Gravity, collisions and damping are restored either way. restoreMotion also pulls the body
    /// out of walls and restores the pre-flight velocities; without it the current motion is kept.
    /// </summary>
    private static void Release(bool restoreMotion)
    {
        suppressedBody = null;
        if (body)
        {
            if (restoreMotion) ReturnToClearSpace();
            body.detectCollisions = savedCollisions; body.useGravity = savedGravity; body.linearDamping = savedDamping;
            // Velocity is only written back on a non-kinematic body; a kinematic one gets just the
            // settings.
            if (restoreMotion && !body.isKinematic) { body.linearVelocity = savedVelocity; body.angularVelocity = savedAngularVelocity; }
        }
        owner = null; body = null; collisionOverride = hasClearPosition = false;
    }
    /// <summary>
    /// Runs before every controller's FixedUpdate. Only the owned body is suppressed, and a flight
    /// that lost eligibility ends here without waiting for Tick.
    /// </summary>
    private static void BeforeFixed(PlayerController __instance)
    {
        suppressedBody = null;
        if (__instance != owner || !body) return;
        if ((!flight && !throughWalls) || !Eligible(__instance)) { Release(false); flight = throughWalls = false; return; }
        suppressedBody = body;
    }
    private static void AfterFixed(PlayerController __instance)
    {
        // Checking suppressedBody again skips steering when BeforeFixed released the body during
        // this step.
        if (__instance != owner || !body || suppressedBody != body || body.isKinematic) return;
        Vector3 motion = Vector3.zero;
        if (!ControlsBlocked)
        {
            Vector2 input = InputManager.instance.GetMovement();
            Transform view = Camera.main ? Camera.main.transform : __instance.transform;
            // With followLook the camera pitch tilts forward motion; otherwise forward is
            // flattened onto the ground plane. Sideways motion is always horizontal.
            Vector3 ahead = followLook.Value ? view.forward : Vector3.ProjectOnPlane(view.forward, Vector3.up).normalized;
            Vector3 side = Vector3.ProjectOnPlane(view.right, Vector3.up).normalized;
            float vertical = (SemiFunc.InputHold(InputKey.Jump) ? 1f : 0f) - (SemiFunc.InputHold(InputKey.Crouch) ? 1f : 0f);
            // Clamping to length 1 stops diagonals from being faster. Forward plus jump gives a
            // vector of length about 1.41, which is cut to 1, so 6 m/s at the default speed, or 12
            // while sprinting.
            motion = Vector3.ClampMagnitude(ahead * input.y + side * input.x + Vector3.up * vertical, 1f) * speed.Value;
            if (SemiFunc.InputHold(InputKey.Sprint)) motion *= 2f;
        }
        // Velocity is assigned, not added, so the body stops as soon as input stops.
        body.useGravity = false; body.linearDamping = 0f;
        body.detectCollisions = !throughWalls && savedCollisions;
        body.linearVelocity = motion;
        // fallDistance is zeroed every step, so height gained while flying never builds up in it.
        if (__instance.CollisionController) FallDistance.SetValue(__instance.CollisionController, 0f);
    }
    /// <summary>
    /// Finalizer: suppression is always cleared. If FixedUpdate threw, both modes end and the body
    /// is released; returning the exception lets it propagate.
    /// </summary>
    private static Exception FinishFixed(Exception __exception)
    {
        suppressedBody = null;
        if (__exception != null && body) { Release(false); flight = throughWalls = false; }
        return __exception;
    }
    /// <summary>
    /// Returning false skips PlatformCarryIdle for the owner during a suppressed step.
    /// </summary>
    private static bool AllowPlatformCarry(PlayerController __instance) { return __instance != owner || suppressedBody == null; }
    /// <summary>
    /// Turns every Rigidbody.AddForce and AddRelativeForce(Vector3, ForceMode) call into a static
    /// call to the filters below. The stack already holds body, vector and mode in parameter order.
    /// Any count other than five throws, which aborts patching.
    /// </summary>
    private static IEnumerable<CodeInstruction> FilterControllerForces(IEnumerable<CodeInstruction> instructions)
    {
        List<CodeInstruction> list = new List<CodeInstruction>(instructions);
        MethodInfo addForce = AccessTools.Method(typeof(Rigidbody), "AddForce", new[] { typeof(Vector3), typeof(ForceMode) });
        MethodInfo addRelative = AccessTools.Method(typeof(Rigidbody), "AddRelativeForce", new[] { typeof(Vector3), typeof(ForceMode) });
        int changed = 0;
        foreach (CodeInstruction instruction in list)
        {
            if ((instruction.opcode == OpCodes.Call || instruction.opcode == OpCodes.Callvirt) && (Equals(instruction.operand, addForce) || Equals(instruction.operand, addRelative)))
            {
                bool relative = Equals(instruction.operand, addRelative);
                instruction.opcode = OpCodes.Call;
                instruction.operand = AccessTools.Method(typeof(FlightTools), relative ? "AddRelativeForce" : "AddForce");
                changed++;
            }
        }
        if (changed != 5) throw new InvalidOperationException("O cálculo de forças mudou; voo desativado por compatibilidade.");
        return list;
    }
    /// <summary>
    /// Passes the force through unless the target is the body currently being flown.
    /// </summary>
    private static void AddForce(Rigidbody target, Vector3 value, ForceMode mode) { if (suppressedBody == null || target != suppressedBody) target.AddForce(value, mode); }
    private static void AddRelativeForce(Rigidbody target, Vector3 value, ForceMode mode) { if (suppressedBody == null || target != suppressedBody) target.AddRelativeForce(value, mode); }
    /// <summary>
    /// With endless jump on, when the player is airborne with no extra jumps left, grants one for
    /// this Update; __state tells the finalizer a grant was made.
    /// </summary>
    private static void BeforePlayerUpdate(PlayerController __instance, out bool __state)
    {
        __state = false;
        if (!available || !endlessJump.Value || flight || !Eligible(__instance) || ControlsBlocked || !__instance.CollisionGrounded
            || (bool)Grounded.GetValue(__instance.CollisionGrounded) || (int)ExtraCurrent.GetValue(__instance) > 0) return;
        ExtraCurrent.SetValue(__instance, 1);
        __state = true;
    }
    private static Exception FinishPlayerUpdate(PlayerController __instance, bool __state, Exception __exception)
    {
        // Still airborne after Update: the counter goes back to 0 whether or not the jump was
        // used, so each grant lasts one frame; once grounded the game's own count is left alone.
        if (__state && __instance && __instance.CollisionGrounded && !(bool)Grounded.GetValue(__instance.CollisionGrounded)) ExtraCurrent.SetValue(__instance, 0);
        return __exception;
    }
    public static void DrawQuickPanel()
    {
        if (!string.IsNullOrEmpty(status))
            HudTheme.Notice(status);
        if (!available) return;
        bool eligible = CanUse;
        GUILayout.BeginHorizontal();
        // Buttons are disabled while the player is ineligible; each label shows its bound key.
        HudTheme.Button((flight ? "LIGADO · Voar" : "DESLIGADO · Voar") + " · " + flightKey.Value, () => SetFlight(!flight), eligible, flight);
        HudTheme.Button((throughWalls ? "LIGADO" : "DESLIGADO") + " · Atravessar paredes · " + collisionKey.Value, () => SetThroughWalls(!throughWalls), eligible, throughWalls);
        GUILayout.EndHorizontal();
        EndlessJump = HudTheme.Toggle(EndlessJump, "Saltos ilimitados", null, eligible);
    }
    public static void DrawPanel()
    {
        HudTheme.Section("Movimento livre", "Disponível no seu personagem, inclusive como convidado.");
        DrawQuickPanel();
        if (!available) return;
        HudTheme.Hint("Pular sobe · agachar desce · correr acelera. Menus e chat pausam o movimento.");
        if (HudTheme.Foldout("voo.ajustes", "Ajustar voo", false))
        {
            followLook.Value = HudTheme.Toggle(followLook.Value, "Seguir a direção do olhar", null, true);
            HudTheme.Hint("Velocidade · " + speed.Value.ToString("0.0") + " m/s");
            // The slider value is rounded to one decimal: 6.37 becomes 63.7, rounds to 64, then
            // 6.4.
            speed.Value = Mathf.Round(GUILayout.HorizontalSlider(speed.Value, 1f, 30f) * 10f) / 10f;
        }
        if (HudTheme.Foldout("voo.comportamento", "Ao desligar ou mudar de fase", false))
        {
            HudTheme.Hint("Saia da parede antes de desligar; se necessário, você retorna ao último ponto livre. Voo e atravessar paredes desligam ao cair, morrer ou mudar de fase.");
        }
    }
    public static void Shutdown()
    {
        // available goes false first, so Tick and the patches stop acting; Release(true) restores
        // the body before the patches are removed.
        available = false;
        Release(true);
        flight = throughWalls = false;
        overlapBuffer = null;
        if (harmony != null) harmony.UnpatchSelf();
        harmony = null;
    }
}
}
