/*
 * Runs a host-only placement preview. Begin gathers up to 24 mesh pieces from the prefabs and
 * stores the caller's commit callback, whose presence is what marks the preview as open. Tick,
 * called every frame, aims from the camera, checks floor and navigation, handles keys and the
 * arming click, and draws translucent copies. Confirm closes the preview and then hands the final
 * position and rotation to the callback. Current cancels the preview if the host, level, scene,
 * room or menu state changes.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace RepoGeral;

// Shows exactly which spawn would be used before a host tool creates anything.
internal static class PlacementTools
{
    /// <summary>
    /// One drawable submesh, with its transform relative to the prefab root.
    /// </summary>
    private struct Piece { internal Mesh Mesh; internal Matrix4x4 Local; internal int Submesh; }
    private static readonly List<Piece> pieces = new List<Piece>();
    private static Material material;
    private static Mesh fallback;
    private static Action<Vector3, Quaternion> commit;
    private static string title = "";
    private static LevelGenerator level;
    private static object room;
    /// <summary>
    /// scene, level and room are snapshots taken in Begin, which Current compares against to detect
    /// a level or room change.
    /// </summary>
    private static int scene, count;
    private static bool valid, enemy, confirmationArmed;
    private static float yaw, height, opened;
    private static Quaternion offset;
    private static Vector3 position;

    public static Func<bool> InputBlocked { get; set; }
    public static Action ClosePanels { get; set; }
    public static bool IsOpen => commit != null;
    public static bool WantsCursor => false;
    public static void Initialize(ConfigFile config, ManualLogSource log) { }

    public static void Begin(string name, GameObject[] prefabs, int copies, bool monster, Quaternion rotationOffset, Action<Vector3, Quaternion> confirm)
    {
        RuntimeSupport.RequireHost();
        // Any earlier preview is closed silently before the checks, so a failed Begin leaves
        // nothing open.
        Cancel(false);
        if (!LevelGenerator.Instance || !LevelGenerator.Instance.Generated || !RuntimeSupport.LocalPlayer || PlayerState.IsDead(RuntimeSupport.LocalPlayer) ||
            !GameDirector.instance || GameDirector.instance.currentState != GameDirector.gameState.Main || confirm == null)
            throw new InvalidOperationException("Aguarde o mapa e seu personagem carregarem.");
        EnsureMaterial();
        foreach (var prefab in prefabs)
        {
            if (!prefab) continue;
            foreach (var filter in prefab.GetComponentsInChildren<MeshFilter>(true))
            {
                var renderer = filter.GetComponent<MeshRenderer>();
                if (filter.sharedMesh && renderer && renderer.enabled && pieces.Count < 24)
                    AddMesh(filter.sharedMesh, Matrix4x4.Scale(prefab.transform.localScale) * prefab.transform.worldToLocalMatrix * filter.transform.localToWorldMatrix);
            }
            foreach (var renderer in prefab.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (renderer.sharedMesh && renderer.enabled && pieces.Count < 24) AddMesh(renderer.sharedMesh, Matrix4x4.Scale(prefab.transform.localScale) * prefab.transform.worldToLocalMatrix * renderer.transform.localToWorldMatrix);
            }
        }
        // With no usable renderer, a 0.8-unit cube is drawn instead.
        if (pieces.Count == 0) pieces.Add(new Piece { Mesh = Fallback(), Local = Matrix4x4.identity });
        title = RuntimeSupport.Clean(name);
        // Copies are clamped to 1–10, the starting yaw follows the player's facing, and the hover
        // height starts at 0.7.
        count = Mathf.Clamp(copies, 1, 10);
        enemy = monster;
        yaw = RuntimeSupport.LocalPlayer.transform.eulerAngles.y;
        offset = rotationOffset;
        height = 0.7f;
        scene = (int)SceneManager.GetActiveScene().handle;
        level = LevelGenerator.Instance;
        room = PhotonNetwork.CurrentRoom;
        opened = Time.unscaledTime;
        confirmationArmed = false;
        commit = confirm;
        ClosePanels?.Invoke();
        RuntimeSupport.Status = "Posicione a prévia. Q/E giram; clique esquerdo confirma; Esc cancela.";
    }

    private static bool Current()
    {
        return RuntimeSupport.IsHost && RuntimeSupport.LocalPlayer && !PlayerState.IsDead(RuntimeSupport.LocalPlayer) && level && level == LevelGenerator.Instance &&
            level.Generated && GameDirector.instance && GameDirector.instance.currentState == GameDirector.gameState.Main &&
            (!MenuManager.instance || !RuntimeSupport.Get<MenuPage>(MenuManager.instance, "currentMenuPage")) &&
            scene == (int)SceneManager.GetActiveScene().handle && room == PhotonNetwork.CurrentRoom && !SemiFunc.MenuLevel();
    }
    public static void Tick()
    {
        if (!IsOpen) return;
        if (!Current())
        {
            Cancel();
            return;
        }
        // While the game or a text field owns input, confirmation is disarmed, so the mouse must
        // be released again before a click can confirm.
        if (!Application.isFocused || PlayerState.ChatOpen() || !InputManager.instance || InputManager.instance.textInputsActivePrevFrame || InputManager.instance.externalTextInputActivePrevFrame || InputBlocked?.Invoke() == true)
        {
            confirmationArmed = false;
            return;
        }
        var camera = SemiFunc.MainCamera();
        if (!camera)
        {
            valid = false;
            return;
        }
        // The hit must face upward: normal.y above 0.35 accepts slopes up to about 69 degrees. On
        // a miss the preview still sits 4 units ahead of the camera, so it shows in the invalid
        // colour.
        valid = Physics.Raycast(camera.transform.position, camera.transform.forward, out var hit, 25f, (int)SemiFunc.LayerMaskGetVisionObstruct(), QueryTriggerInteraction.Ignore) && hit.normal.y > 0.35f;
        position = valid ? hit.point + Vector3.up * height : camera.transform.position + camera.transform.forward * 4f;
        // Monster placement snaps to the navigation mesh within 2 units. Every copy's grid slot
        // must also find navigation, or the whole placement is invalid.
        if (valid && enemy)
        {
            valid = NavMesh.SamplePosition(hit.point, out var sampled, 2f, NavMesh.AllAreas);
            if (valid) position = sampled.position;
            // Copies sit on a three-wide grid along world axes, 1.1 apart; copy i=4 lands at x
            // 1.1, z 1.1.
            for (int i = 0; i < count && valid; i++) valid = NavMesh.SamplePosition(position + new Vector3(i % 3 * 1.1f, 0f, i / 3 * 1.1f), out sampled, 2f, NavMesh.AllAreas);
        }
        var keyboard = Keyboard.current;
        if (keyboard != null && keyboard.qKey.wasPressedThisFrame) Rotate(-15f);
        if (keyboard != null && keyboard.eKey.wasPressedThisFrame) Rotate(15f);
        if (keyboard != null && keyboard.pageUpKey.wasPressedThisFrame) AdjustHeight(.2f);
        if (keyboard != null && keyboard.pageDownKey.wasPressedThisFrame) AdjustHeight(-.2f);
        // The menu click that opened this flow already owns the mouse. Arm
        // confirmation after a full release, then accept the next click anywhere.
        if (!confirmationArmed && Time.unscaledTime - opened > .25f && Mouse.current != null && !Mouse.current.leftButton.isPressed)
        {
            confirmationArmed = true;
        }
        if (confirmationArmed && Mouse.current != null && Mouse.current.leftButton.wasPressedThisFrame)
        {
            Confirm();
            return;
        }
        material.color = valid ? new Color(.30f, .9f, 1f, .35f) : new Color(1f, .4f, .25f, .35f);
        for (int i = 0; i < count; i++)
        {
            var copy = position + new Vector3(i % 3 * 1.1f, 0f, i / 3 * 1.1f);
            if (enemy && valid && NavMesh.SamplePosition(copy, out var sample, 2f, NavMesh.AllAreas)) copy = sample.position;
            var world = Matrix4x4.TRS(copy, Quaternion.Euler(0f, yaw, 0f) * offset, Vector3.one);
            // Graphics.DrawMesh draws for a single frame, so the preview exists only while Tick
            // keeps running; it goes only to this camera and casts no shadows.
            foreach (var piece in pieces) if (piece.Mesh) Graphics.DrawMesh(piece.Mesh, world * piece.Local, material, 0, camera, piece.Submesh, null, ShadowCastingMode.Off, false);
        }
    }
    /// <summary>
    /// Mathf.Repeat wraps the angle, so 350 plus 15 gives 5.
    /// </summary>
    public static void Rotate(float degrees) { if (IsOpen) yaw = Mathf.Repeat(yaw + degrees, 360f); }
    /// <summary>
    /// Height moves between 0.1 and 4 above the hit point; it has no effect for monsters, whose
    /// position comes from the navigation sample.
    /// </summary>
    public static void AdjustHeight(float value) { if (IsOpen) height = Mathf.Clamp(height + value, .1f, 4f); }
    public static void Confirm()
    {
        if (!IsOpen) return;
        if (!Current())
        {
            Cancel();
            return;
        }
        if (!valid)
        {
            RuntimeSupport.Status = "Aponte para um piso" + (enemy ? " próximo da navegação dos monstros." : ".");
            return;
        }
        // The callback, position and rotation are copied before Cancel clears the state, and the
        // callback then runs through RuntimeSupport.Safe.
        var action = commit;
        var at = position;
        var rotation = Quaternion.Euler(0f, yaw, 0f) * offset;
        Cancel(false);
        RuntimeSupport.Safe(() => action(at, rotation));
    }
    public static void Cancel() { Cancel(true); }
    /// <summary>
    /// Closing means clearing commit; the status message appears only when feedback is requested
    /// and a preview was actually open.
    /// </summary>
    private static void Cancel(bool feedback)
    {
        bool wasOpen = IsOpen;
        commit = null;
        valid = false;
        pieces.Clear();
        level = null;
        room = null;
        if (feedback && wasOpen) RuntimeSupport.Status = "Posicionamento cancelado. Nenhum objeto foi criado.";
    }
    public static void DrawHUD()
    {
        // Drawn only on Repaint events; the box is at most 620 wide, centred, 24 pixels from the
        // top.
        if (!IsOpen || Event.current.type != EventType.Repaint) return;
        float width = Mathf.Min(620, Screen.width - 32);
        var box = new Rect((Screen.width - width) / 2, 24, width, 86);
        HudTheme.Box(box, HudTheme.Panel);
        HudTheme.Text(new Rect(box.x + 14, box.y + 9, width - 28, 28), "Posicionar " + count + " × " + title, 18, HudTheme.White, true);
        HudTheme.Text(new Rect(box.x + 14, box.y + 40, width - 28, 38), valid ? "Q/E girar · PgUp/PgDn altura · Clique criar · Esc cancelar" : "Mire em um piso · Q/E girar · Esc cancelar", 14, valid ? HudTheme.Muted : HudTheme.Accent);
    }
    public static void DrawPanel() { if (IsOpen) HudTheme.Button("Cancelar posicionamento", Cancel, true, false, false); }
    private static void AddMesh(Mesh mesh, Matrix4x4 local)
    {
        for (int i = 0; i < mesh.subMeshCount && pieces.Count < 24; i++) pieces.Add(new Piece { Mesh = mesh, Local = local, Submesh = i });
    }
    private static void EnsureMaterial()
    {
        if (material) return;
        var shader = Shader.Find("Sprites/Default");
        if (!shader) throw new InvalidOperationException("O material da prévia está indisponível.");
        // HideAndDontSave keeps the material out of the hierarchy and out of scene unloads, so
        // Shutdown destroys it explicitly. Queue 3000 draws it with the transparent geometry.
        material = new Material(shader) { hideFlags = HideFlags.HideAndDontSave, renderQueue = 3000 };
    }
    private static Mesh Fallback()
    {
        if (fallback) return fallback;
        fallback = new Mesh { hideFlags = HideFlags.HideAndDontSave, name = "R.O.P.E prévia local" };
        fallback.vertices = new[] {
            new Vector3(-.4f,-.4f,-.4f), new Vector3(.4f,-.4f,-.4f), new Vector3(.4f,.4f,-.4f), new Vector3(-.4f,.4f,-.4f),
            new Vector3(-.4f,-.4f,.4f), new Vector3(.4f,-.4f,.4f), new Vector3(.4f,.4f,.4f), new Vector3(-.4f,.4f,.4f)
        };
        // Twelve triangles, two per face of the eight-corner cube.
        fallback.triangles = new[] { 0,2,1,0,3,2,4,5,6,4,6,7,0,1,5,0,5,4,2,3,7,2,7,6,0,4,7,0,7,3,1,2,6,1,6,5 };
        fallback.RecalculateNormals();
        fallback.RecalculateBounds();
        return fallback;
    }
    public static void Shutdown()
    {
        Cancel(false);
        if (material) UnityEngine.Object.Destroy(material);
        if (fallback) UnityEngine.Object.Destroy(fallback);
        material = null;
        fallback = null;
        ClosePanels = null;
    }
}
