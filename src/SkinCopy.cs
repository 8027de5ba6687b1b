/*
 * Lets the local player take on another player's colours and accessories, edit their own, and save
 * or load three preset files. All of these changes last only for the current session. Tick runs
 * every frame. It resets targeting on scene or room changes, drops the session copy when the
 * account's own selection changes, keeps local previews in step, re-asserts the copy on a new
 * cosmetics component, and aims at targets while the copy tab shows. Every change goes through
 * Capture, Validate and Apply, which writes locally first and then synchronised. Harmony prefixes
 * on SetupCosmetics and SetupColors swap in the session copy when the game rebuilds a look with
 * null arguments. Initialize must run before anything else, and Shutdown undoes the patches and
 * state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using Photon.Pun;

namespace RepoGeral;

// Copies another player's visible appearance (cosmetics + colors) onto your own avatar, same
// session only.
internal static class SkinCopy
{
    /// <summary>
    /// Reflection handles into private PlayerCosmetics state: an int[] of palette indices, one per
    /// cosmetic type, and the raw list of equipped cosmetic asset indices. Initialize throws when
    /// any of them is null, so the later GetValue calls assume all of them resolved.
    /// </summary>
    private static readonly FieldInfo Colors = AccessTools.Field(typeof(PlayerCosmetics), "colorsEquipped");
    private static readonly FieldInfo Equipped = AccessTools.Field(typeof(PlayerCosmetics), "cosmeticEquippedRaw");
    private static readonly FieldInfo FirstSetup = AccessTools.Field(typeof(PlayerCosmetics), nameof(PlayerCosmetics.firstSetup));
    /// <summary>
    /// Stays null until Initialize binds it, which is why CopyKey falls back to F10 and Tick
    /// returns before it ever reads key.Value.
    /// </summary>
    private static ConfigEntry<Key> key;
    private static ConfigEntry<float> range;
    private static ManualLogSource log;
    private static bool initialized;
    /// <summary>
    /// Player-facing message shown by DrawPanel. After setting it, code calls PublishStatus so that
    /// StatusRevision changes and RuntimeSupport sees the new text.
    /// </summary>
    private static string status = "Mire em outro jogador e aperte F10 para copiar sua aparência.";
    /// <summary>
    /// The current aim target, recomputed at most every 0.12 s while the copy tab is open and
    /// cleared whenever targeting is off.
    /// </summary>
    private static PlayerAvatar aimed;
    /// <summary>
    /// previous is the look from before the first session change, set only while it is null so
    /// later copies keep the true original. copied is the session look that Tick and the Harmony
    /// prefixes re-assert.
    /// </summary>
    private static Appearance previous, copied;
    /// <summary>
    /// The cosmetics component last known to carry copied. Setting it to null, or getting a new
    /// local component, lets ReapplySessionAppearance check and reapply.
    /// </summary>
    private static PlayerCosmetics appliedTo;
    private static PlayerAvatar[] players = [];
    private static readonly List<Renderer> targetRenderers = [];
    /// <summary>
    /// Upper bound for growing the raycast buffers in QueryRay. Beyond it, QueryRay falls back to
    /// an allocating RaycastAll.
    /// </summary>
    private const int MaximumRayHits = 1024;
    // Separate buffers for the overlapping aim and visibility traversals.
    private static RaycastHit[] aimHits = new RaycastHit[32];
    /// <summary>
    /// Unobstructed runs inside FindLookedAt's loop over the aim results. Sharing one buffer would
    /// let its resize or overwrite corrupt the hits still being walked.
    /// </summary>
    private static RaycastHit[] visibilityHits = new RaycastHit[32];
    private static MetaManager accessoryCatalogOwner;
    /// <summary>
    /// Cache of per-accessory button contents, keyed by catalog index. It is valid only for the
    /// MetaManager instance and asset count recorded beside it; -1 means no catalog has been seen
    /// yet.
    /// </summary>
    private static readonly Dictionary<int, AccessoryDisplay> accessoryDisplays = new();
    private static int accessoryCatalogCount = -1;
    /// <summary>
    /// Compared by reference with PhotonNetwork.CurrentRoom each tick, so joining, leaving (null)
    /// or switching rooms all count as a change.
    /// </summary>
    private static object targetRoom;
    private static int scene, reapplyAttempts;
    /// <summary>
    /// Deadlines in Time.unscaledTime. Resetting one to 0 makes the matching work due on the next
    /// Tick.
    /// </summary>
    private static float nextScan, nextAim, nextCopy, nextReapply, nextPreviewRefresh;
    /// <summary>
    /// External hook. When it returns true, the copy key press is ignored for that frame.
    /// </summary>
    public static Func<bool> InputBlocked;
    // Whether the compact menu's appearance copy tab is showing (drives the live target aim).
    public static Func<bool> TargetPreviewVisible;
    /// <summary>
    /// appearanceTab indexes AppearanceTabs: 0 copies from the aim, 1 edits your own look, 2 holds
    /// the saved slots. Tick and DrawPanel compare against these fixed numbers.
    /// </summary>
    private static int appearanceTab, colorChoice, accessoryPage;
    private static readonly string[] AppearanceTabs = [ "Copiar da mira", "Minha aparência", "Visuais salvos" ];
    /// <summary>
    /// MaxPresetBytes (64 KiB) caps both the files read at startup and the JSON written by
    /// SavePreset.
    /// </summary>
    private const int PresetCount = 3, MaxPresetBytes = 64 * 1024;
    private static readonly PresetData[] presets = new PresetData[PresetCount];
    private static readonly string[] presetErrors = new string[PresetCount];
    private static readonly ConfigEntry<string>[] presetNames = new ConfigEntry<string>[PresetCount];
    private static readonly string[] presetNameDrafts = new string[PresetCount];
    /// <summary>
    /// Slot waiting for the second click of an overwrite, or -1 when none is pending. Any
    /// successful save resets it.
    /// </summary>
    private static int confirmPreset = -1;
    private static string presetDirectory;
    private static Harmony previewHarmony;
    /// <summary>
    /// Snapshot of the account's equipped colours and cosmetics, taken when a session look is
    /// applied. Comparing against it shows whether the player has since chosen something through
    /// the game's own customization.
    /// </summary>
    private static Appearance nativeSelection;
    /// <summary>
    /// Colors holds one palette index per cosmetic type, and Cosmetics holds cosmetic asset
    /// indices. Code clones both before handing them to the game, so the game cannot change a
    /// stored look.
    /// </summary>
    private sealed class Appearance { internal int[] Colors; internal List<int> Cosmetics; }

    public static Key CopyKey => key == null ? Key.F10 : key.Value;
    public static string Status => status;
    public static int StatusRevision { get; private set; }
    /// <summary>
    /// Every public operation ends here, often in a finally, so the UI sees each outcome once. The
    /// revision counter lets a listener detect a change even when the text repeats.
    /// </summary>
    private static void PublishStatus()
    {
        StatusRevision++;
        RuntimeSupport.Status = status;
    }
    public static string TargetStatus => aimed ? "Alvo: " + RuntimeSupport.PlayerName(aimed) : "Mire em outro jogador";
    public static bool CanRestore => previous != null;

    /// <summary>
    /// Calling this a second time does nothing. If reflection failed, it throws before setting
    /// initialized, so every other entry point stays inert. The presets and Harmony hooks are set
    /// up before the flag flips.
    /// </summary>
    public static void Initialize(ConfigFile config, ManualLogSource logger)
    {
        if (initialized) return;
        log = logger;
        if (Colors == null || Equipped == null || FirstSetup == null)
            throw new MissingFieldException("A aparência desta versão do jogo não é compatível com a cópia.");
        key = config.Bind("Aparência", "CopiarJogador", Key.F10, "Copia para seu personagem a aparência nativa do jogador na mira. Não desbloqueia acessórios da conta.");
        // A stored binding of R or F is rewritten to F10 in the config itself.
        if (key.Value is Key.R or Key.F) key.Value = Key.F10;
        range = config.Bind("Aparência", "AlcanceDaMira", 30f, new ConfigDescription("Distância máxima para copiar aparência, sem atravessar paredes.", new AcceptableValueRange<float>(2f, 100f)));
        InitializePresets(config);
        InitializePreviewHooks();
        // Records the current scene so the first Tick does not mistake it for a scene change and
        // reset state.
        scene = (int)SceneManager.GetActiveScene().handle;
        initialized = true;
        status = "Mire em outro jogador e aperte " + key.Value + " para copiar sua aparência.";
    }

    /// <summary>
    /// Checks that an avatar's cosmetics can be read or written. It needs the game singletons, a
    /// non-empty palette, firstSetup finished and no menu avatar. The colour array must be
    /// non-empty with at least one index inside the palette. For example, [-1, 200] with a
    /// 30-colour palette fails. With own set in multiplayer, the PhotonView must also be IsMine.
    /// </summary>
    private static bool Ready(PlayerAvatar avatar, bool own)
    {
        if (!initialized || !GameManager.instance || !avatar || !avatar.playerCosmetics ||
            !MetaManager.instance || MetaManager.instance.colors == null || MetaManager.instance.colors.Count == 0 ||
            (bool)FirstSetup.GetValue(avatar.playerCosmetics) ||
            (avatar.playerCosmetics.playerAvatarVisuals && avatar.playerCosmetics.playerAvatarVisuals.isMenuAvatar)) return false;
        if (Colors.GetValue(avatar.playerCosmetics) is not int[] currentColors || currentColors.Length == 0) return false;
        // Require at least one color index that exists in the game's palette.
        var colorsAreLive = false;
        foreach (var color in currentColors)
            if (color >= 0 && color < MetaManager.instance.colors.Count) { colorsAreLive = true; break; }
        if (!colorsAreLive) return false;
        if (!own || !SemiFunc.IsMultiplayer()) return true;
        var view = avatar.playerCosmetics.GetComponent<PhotonView>();
        return view && view.IsMine;
    }
    /// <summary>
    /// True when keystrokes should not count: the window is unfocused, the external hook blocks,
    /// chat is open, InputManager is missing, or a text field was active last frame.
    /// </summary>
    private static bool Blocked =>
        !Application.isFocused || InputBlocked?.Invoke() == true ||
        PlayerState.ChatOpen() ||
        !InputManager.instance || InputManager.instance.textInputsActivePrevFrame || InputManager.instance.externalTextInputActivePrevFrame;

    public static void Tick()
    {
        if (!initialized) return;
        // The press is sampled once per frame, before any early return, so every branch below can
        // still react to it.
        var pressed = !Blocked && Keyboard.current is { } && key.Value != Key.None && Keyboard.current[key.Value].wasPressedThisFrame;
        var activeScene = (int)SceneManager.GetActiveScene().handle;
        // A new scene invalidates targets, renderer lists, timers and the applied marker. copied
        // and previous survive, so the session look is reapplied in the next level.
        if (activeScene != scene)
        {
            scene = activeScene;
            aimed = null; players = []; nextScan = nextAim = nextReapply = nextPreviewRefresh = 0f;
            reapplyAttempts = 0; appliedTo = null;
            targetRenderers.Clear();
            ClearAccessoryDisplay();
        }
        // A room change only resets targeting state; reapply bookkeeping is left alone.
        if (targetRoom != PhotonNetwork.CurrentRoom)
        {
            targetRoom = PhotonNetwork.CurrentRoom;
            aimed = null; players = []; nextScan = nextAim = 0f;
            targetRenderers.Clear();
            ClearAccessoryDisplay();
        }

        // Gameplay-avatar re-application only applies once a run is underway.
        if (!GameManager.instance || !RunManager.instance) { aimed = null; if (pressed) CopyLookedAt(); return; }
        // On the main menu or splash screen, the whole session copy and the restore point are
        // dropped. A press here only produces a hint message.
        if (SemiFunc.IsMainMenu() || SemiFunc.IsSplashScreen())
        {
            aimed = null; copied = null; previous = null; appliedTo = null;
            ClearPreviewState();
            if (pressed)
            {
                status = "Entre em uma sala e mire em outro jogador para copiar a aparência.";
                PublishStatus();
            }
            return;
        }

        // The live target aim only runs while the copy tab is showing.
        var visibleEditor = TargetPreviewVisible?.Invoke() == true;
        var lookingForTarget = visibleEditor && appearanceTab == 0;
        // Skips all work when no copy needs upkeep, the key was not pressed and no one is looking
        // for a target.
        if (copied == null && !pressed && !lookingForTarget) { aimed = null; return; }
        // This can clear copied when the account selection changed, so later steps see the copy as
        // gone.
        if (copied != null) MonitorNativeSelection();

        var local = RuntimeSupport.LocalPlayer;
        // If the local avatar is not ready, nothing can be reconciled or aimed. A press still runs
        // so that the player gets a status message.
        if (!Ready(local, true)) { aimed = null; if (pressed) CopyLookedAt(); return; }
        // Re-syncs local previews at most every 0.5 s while the copy is not yet marked on the
        // current component or an appearance UI is open. This is skipped once the account
        // selection has moved on.
        if (copied != null && Time.unscaledTime >= nextPreviewRefresh &&
            (!ReferenceEquals(appliedTo, local.playerCosmetics) || RuntimeSupport.AppearanceMenuOpen || visibleEditor) && NativeSelectionUnchanged())
        {
            nextPreviewRefresh = Time.unscaledTime + 0.5f;
            ReconcileLocalPreviews(local, copied);
        }
        // Reassert the session copy when the local cosmetics component no longer carries it.
        ReapplySessionAppearance(local);

        if (lookingForTarget)
        {
            // The avatar list is refreshed every 0.75 s and the aim every 0.12 s, which keeps the
            // scene search and raycasts off most frames.
            if (Time.unscaledTime >= nextScan) { nextScan = Time.unscaledTime + 0.75f; players = RuntimeSupport.Find<PlayerAvatar>(); }
            if (Time.unscaledTime >= nextAim) { nextAim = Time.unscaledTime + 0.12f; aimed = FindLookedAt(local); }
        }
        else aimed = null;
        if (pressed) CopyLookedAt();
    }

    /// <summary>
    /// Runs only when copied exists but appliedTo is not the current component, for example after a
    /// scene change. It checks every 0.2 s. A component that already matches is simply marked.
    /// Otherwise it makes up to three Apply attempts, 1 s apart. While CanSynchronizeAppearance is
    /// false it returns without counting an attempt. After three failures it stops until a new
    /// copy, an edit or a scene change resets reapplyAttempts.
    /// </summary>
    private static void ReapplySessionAppearance(PlayerAvatar local)
    {
        if (copied == null || ReferenceEquals(appliedTo, local.playerCosmetics) ||
            reapplyAttempts >= 3 || Time.unscaledTime < nextReapply) return;
        nextReapply = Time.unscaledTime + 0.2f;
        if (AppearanceMatches(local.playerCosmetics, copied))
        {
            appliedTo = local.playerCosmetics;
            reapplyAttempts = 0;
            return;
        }
        if (!CanSynchronizeAppearance(local)) return;
        reapplyAttempts++;
        nextReapply = Time.unscaledTime + 1f;
        try
        {
            Apply(local, copied);
            appliedTo = local.playerCosmetics;
            reapplyAttempts = 0;
        }
        catch (Exception e)
        {
            // The first two failures report that the character is not ready yet. The third gives
            // the final message telling the player to reapply manually.
            status = reapplyAttempts < 3
                ? "Aparência aguardando a preparação do personagem."
                : "Aparência guardada, mas não reaplicada. Use Aplicar nos visuais salvos ou copie novamente.";
            DiagnosticsTools.RecordError("Aparência", e);
            PublishStatus();
            log?.LogWarning(e);
        }
    }

    // Synchronising is only allowed in a generated, running level and, in multiplayer, through
    // the local player's own live view in the current room.
    private static bool CanSynchronizeAppearance(PlayerAvatar local)
    {
        if (!local || local != RuntimeSupport.LocalPlayer || !LevelGenerator.Instance ||
            !LevelGenerator.Instance.Generated || !GameDirector.instance ||
            GameDirector.instance.currentState != GameDirector.gameState.Main ||
            GameDirector.instance.LevelCompleted || (LoadingUI.instance &&
                ((Component)LoadingUI.instance).gameObject.activeInHierarchy))
            return false;
        if (!SemiFunc.IsMultiplayer())
            return true;
        if (!PhotonNetwork.IsConnectedAndReady || RuntimeSupport.NetworkSessionEnding || !PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null ||
            !local.playerCosmetics)
            return false;
        var view = local.playerCosmetics.GetComponent<PhotonView>();
        return view && view.IsMine && view.ViewID > 0 && view.Owner != null &&
               view.Owner.IsLocal && !view.Owner.IsInactive &&
               PhotonNetwork.CurrentRoom.GetPlayer(view.OwnerActorNr, false) == view.Owner &&
               PhotonNetwork.GetPhotonView(view.ViewID) == view;
    }

    /// <summary>
    /// Maps a hit collider to its avatar. It tries PlayerAvatar, then the collision, visuals and
    /// tumble components up the hierarchy, in that order, and returns null when none of them is
    /// found.
    /// </summary>
    private static PlayerAvatar OwnerOf(Collider collider)
    {
        var native = collider.GetComponentInParent<PlayerAvatar>();
        if (native) return native;
        var avatarCollision = collider.GetComponentInParent<PlayerAvatarCollision>();
        if (avatarCollision && avatarCollision.PlayerAvatar) return avatarCollision.PlayerAvatar;
        var visuals = collider.GetComponentInParent<PlayerAvatarVisuals>();
        if (visuals && visuals.playerAvatar) return visuals.playerAvatar;
        var tumble = collider.GetComponentInParent<PlayerTumble>();
        return tumble ? tumble.playerAvatar : null;
    }

    /// <summary>
    /// Colliders under the PlayerController also count as your own, so your own body never blocks a
    /// line of sight or becomes a target.
    /// </summary>
    private static bool OwnCollider(Collider collider, PlayerAvatar local)
        => OwnerOf(collider) == local ||
           collider.transform.IsChildOf(local.transform) ||
           (PlayerController.instance && collider.transform.IsChildOf(PlayerController.instance.transform));

    /// <summary>
    /// Casts from one point to the other, ignoring triggers. Any hit that belongs neither to the
    /// local player nor to the candidate blocks the view; the hits need no sorting because any
    /// single blocker is enough. Segments shorter than 0.01 units (squared length under .0001)
    /// count as clear.
    /// </summary>
    private static bool Unobstructed(Vector3 from, Vector3 to, PlayerAvatar candidate, PlayerAvatar local)
    {
        var offset = to - from;
        if (offset.sqrMagnitude < .0001f) return true;
        var hits = QueryRay(new Ray(from, offset.normalized), offset.magnitude,
            QueryTriggerInteraction.Ignore, ref visibilityHits, out var count);
        for (var i = 0; i < count; i++)
            if (hits[i].collider && !OwnCollider(hits[i].collider, local) && OwnerOf(hits[i].collider) != candidate)
                return false;
        return true;
    }

    /// <summary>
    /// A full buffer may mean hits were cut off, so the buffer doubles (32, 64 and so on up to
    /// 1024) and the cast repeats. Past that cap it returns a fresh RaycastAll array. Callers must
    /// read the returned array rather than their buffer, because the two can differ. The mask ~0
    /// hits all layers.
    /// </summary>
    private static RaycastHit[] QueryRay(Ray ray, float distance, QueryTriggerInteraction triggers,
                                         ref RaycastHit[] buffer, out int count)
    {
        while (true)
        {
            count = Physics.RaycastNonAlloc(ray, buffer, distance, ~0, triggers);
            if (count < buffer.Length) return buffer;
            if (buffer.Length >= MaximumRayHits)
            {
                var overflow = Physics.RaycastAll(ray, distance, ~0, triggers);
                count = overflow.Length;
                return overflow;
            }
            Array.Resize(ref buffer, Math.Min(MaximumRayHits, buffer.Length * 2));
        }
    }

    /// <summary>
    /// Finds the target in two passes. First, sorted ray hits: skip your own colliders, return the
    /// first ready avatar hit, and pass through triggers. The first solid non-avatar hit caps the
    /// distance. Second, ray-versus-bounds tests on each candidate's active renderers within that
    /// cap, keeping the nearest one with a clear line from the camera to the bounds centre. For
    /// example, a wall at 12 with range 30 caps the search at 12, so a renderer crossed at 15 is
    /// ignored.
    /// </summary>
    private static PlayerAvatar FindLookedAt(PlayerAvatar local)
    {
        var camera = SemiFunc.MainCamera();
        if (!camera || !local) return null;
        var ray = new Ray(camera.transform.position, camera.transform.forward);
        var raycastDistance = range.Value;
        var hits = QueryRay(ray, range.Value, QueryTriggerInteraction.Collide,
            ref aimHits, out var aimCount);
        // RaycastNonAlloc returns hits in no set order. Sorting only the first aimCount entries
        // makes the walk go from nearest to farthest.
        Array.Sort(hits, 0, aimCount, HitDistance.Instance);
        for (var index = 0; index < aimCount; index++)
        {
            var hit = hits[index];
            if (!hit.collider || OwnCollider(hit.collider, local)) continue;
            var avatar = OwnerOf(hit.collider);
            if (avatar && avatar != local && Ready(avatar, false)) return avatar;
            // The first solid hit limits how far the renderer search may reach.
            if (!hit.collider.isTrigger) { raycastDistance = hit.distance; break; }
        }
        PlayerAvatar result = null;
        var best = raycastDistance;
        try
        {
            foreach (var candidate in players)
            {
                if (!candidate || candidate == local || !Ready(candidate, false) || !candidate.playerAvatarVisuals) continue;
                // Fills the shared list with the candidate's active renderers. It is cleared after
                // each candidate and again in finally, so it never keeps avatars alive between
                // calls.
                candidate.playerAvatarVisuals.GetComponentsInChildren(false, targetRenderers);
                foreach (var renderer in targetRenderers)
                {
                    if (!renderer || !renderer.enabled || !renderer.gameObject.activeInHierarchy ||
                        !renderer.bounds.IntersectRay(ray, out var hitDistance) || hitDistance < 0f || hitDistance >= best) continue;
                    if (Unobstructed(ray.origin, renderer.bounds.center, candidate, local)) { result = candidate; best = hitDistance; }
                }
                targetRenderers.Clear();
            }
        }
        finally { targetRenderers.Clear(); }
        return result;
    }

    /// <summary>
    /// Public entry point. It rebuilds the avatar list right away and pushes back the periodic
    /// scan, so a key press never uses a list up to 0.75 s old. It returns null when the local
    /// player is not ready.
    /// </summary>
    public static PlayerAvatar FindLookedAt()
    {
        var local = RuntimeSupport.LocalPlayer;
        if (!Ready(local, true)) return null;
        nextScan = Time.unscaledTime + .75f;
        players = RuntimeSupport.Find<PlayerAvatar>();
        return FindLookedAt(local);
    }
    /// <summary>
    /// Re-checks a chosen target before copying. The avatar root must be within range plus 2 of the
    /// camera. Then any active renderer whose bounds centre is within range and unobstructed is
    /// enough. If none qualifies, a point 0.5 above the root is tested as a last resort.
    /// </summary>
    private static bool VisibleTarget(PlayerAvatar target, PlayerAvatar local)
    {
        var camera = SemiFunc.MainCamera();
        if (!camera || Vector3.Distance(camera.transform.position, target.transform.position) > range.Value + 2f) return false;
        try
        {
            if (target.playerAvatarVisuals)
            {
                target.playerAvatarVisuals.GetComponentsInChildren(false, targetRenderers);
                foreach (var renderer in targetRenderers)
                    if (renderer && renderer.enabled && renderer.gameObject.activeInHierarchy &&
                        Vector3.Distance(camera.transform.position, renderer.bounds.center) <= range.Value &&
                        Unobstructed(camera.transform.position, renderer.bounds.center, target, local)) return true;
            }
        }
        finally { targetRenderers.Clear(); }
        var center = target.transform.position + Vector3.up * .5f;
        return Vector3.Distance(camera.transform.position, center) <= range.Value && Unobstructed(camera.transform.position, center, target, local);
    }

    /// <summary>
    /// Clones both fields so later edits never change the game's live arrays. While either field is
    /// unset, it throws an InvalidOperationException whose message becomes the status.
    /// </summary>
    private static Appearance Capture(PlayerCosmetics cosmetics)
    {
        if (Colors.GetValue(cosmetics) is not int[] colors ||
            Equipped.GetValue(cosmetics) is not List<int> equipped)
            throw new InvalidOperationException("A aparência ainda está carregando.");
        return new Appearance { Colors = (int[])colors.Clone(), Cosmetics = new List<int>(equipped) };
    }
    /// <summary>
    /// Accepts a cosmetic list only if it is non-null, has at most 128 entries, and every index
    /// names a catalog asset with a valid prefab. An empty list passes, which stands for wearing no
    /// accessories.
    /// </summary>
    private static bool NativeCosmetics(List<int> values)
    {
        if (values == null || values.Count > 128 || MetaManager.instance.cosmeticAssets == null) return false;
        foreach (var id in values)
        {
            if (id < 0 || id >= MetaManager.instance.cosmeticAssets.Count) return false;
            var asset = MetaManager.instance.cosmeticAssets[id];
            if (!asset || !asset.prefab.IsValid()) return false;
        }
        return true;
    }
    /// <summary>
    /// A valid look has exactly one colour per SemiFunc.CosmeticType value, each inside the current
    /// palette, plus a list that passes NativeCosmetics. Any other shape throws.
    /// </summary>
    private static void Validate(Appearance look)
    {
        var colorCount = Enum.GetValues(typeof(SemiFunc.CosmeticType)).Length;
        if (look == null || look.Colors == null || look.Colors.Length != colorCount ||
            look.Colors.Any(c => c < 0 || c >= MetaManager.instance.colors.Count) || !NativeCosmetics(look.Cosmetics))
            throw new InvalidOperationException("A aparência ainda está carregando ou contém recursos não disponíveis neste jogo.");
    }
    /// <summary>
    /// All checks run before anything is touched. The look is written unsynchronised first, so the
    /// game's own previews are handled, then sent through the synchronised
    /// SetupCosmetics/SetupColors calls, and finally pushed to the death head and menu previews.
    /// Fresh copies go to each call, so copied cannot be altered by the game.
    /// </summary>
    private static void Apply(PlayerAvatar local, Appearance look)
    {
        if (!Ready(local, true)) throw new InvalidOperationException("Seu personagem ainda não está pronto para mudar de aparência.");
        if (!CanSynchronizeAppearance(local)) throw new InvalidOperationException("Espere o carregamento terminar para sincronizar sua aparência.");
        Validate(look);
        ApplyLocal(local.playerCosmetics, look);
        local.playerCosmetics.SetupCosmetics(true, false, new List<int>(look.Cosmetics));
        local.playerCosmetics.SetupColors(true, (int[])look.Colors.Clone());
        RefreshLocalViews(local, look);
    }

    public static bool CopyLookedAt()
    {
        // CopyTarget already turns its own errors into a status. This catch covers exceptions
        // thrown while finding the target.
        try { return CopyTarget(FindLookedAt()); }
        catch (Exception e)
        {
            // The target is gone or otherwise unavailable - not the player's fault and not
            // actionable. Report it plainly instead of as an internal "Erro:" string.
            status = "Não foi possível identificar o jogador na mira; tente novamente.";
            PublishStatus();
            log?.LogWarning(e);
            return false;
        }
    }

    /// <summary>
    /// Starts from your current look. Each colour slot takes the target's index when that index is
    /// in the palette and keeps yours otherwise. Accessories are taken as a whole only when every
    /// one is valid. For example, target colours [3, 99, 5] with 40 palette colours copy slots 0
    /// and 2 and skip slot 1. If nothing was copied it fails, and after a success a 0.75 s cooldown
    /// applies.
    /// </summary>
    public static bool CopyTarget(PlayerAvatar targetPlayer)
    {
        try
        {
            if (!initialized) { status = "Cópia de aparência indisponível; consulte o diagnóstico."; return false; }
            if (Time.unscaledTime < nextCopy) { status = "Aguarde um instante antes de copiar novamente."; return false; }
            var local = RuntimeSupport.LocalPlayer;
            if (!Ready(local, true)) throw new InvalidOperationException("Entre em uma partida e espere seu personagem ficar pronto.");
            if (!targetPlayer || targetPlayer == local || !targetPlayer.gameObject.activeInHierarchy || !Ready(targetPlayer, false))
                throw new InvalidOperationException("Mire em outro jogador visível, sem parede entre vocês, e aperte " + key.Value + ".");
            if (SemiFunc.IsMultiplayer())
            {
                var liveView = targetPlayer.GetComponent<PhotonView>();
                if (!PhotonNetwork.InRoom || !liveView || liveView.ViewID <= 0 || liveView.Owner == null ||
                    !PhotonNetwork.CurrentRoom.Players.ContainsKey(liveView.OwnerActorNr) ||
                    PhotonView.Find(liveView.ViewID) != liveView)
                    throw new InvalidOperationException("Esse jogador não está mais disponível nesta sala.");
            }
            if (!VisibleTarget(targetPlayer, local)) throw new InvalidOperationException("O jogador está longe demais ou há uma parede entre vocês.");
            aimed = targetPlayer;
            var before = Capture(local.playerCosmetics);
            var source = Capture(aimed.playerCosmetics);
            Validate(before);
            var look = new Appearance { Colors = (int[])before.Colors.Clone(), Cosmetics = new List<int>(before.Cosmetics) };
            var copiedColors = 0;
            var skippedColors = 0;
            for (var i = 0; i < look.Colors.Length; i++)
            {
                if (i < source.Colors.Length && source.Colors[i] >= 0 && source.Colors[i] < MetaManager.instance.colors.Count)
                {
                    look.Colors[i] = source.Colors[i];
                    copiedColors++;
                }
                else skippedColors++;
            }
            var copiedAccessories = NativeCosmetics(source.Cosmetics);
            if (copiedAccessories) look.Cosmetics = new List<int>(source.Cosmetics);
            if (copiedColors == 0 && !copiedAccessories)
                throw new InvalidOperationException("A aparência desse jogador usa recursos incompatíveis; sua aparência foi preservada.");
            // The restore point is only set while none exists, so a chain of copies still restores
            // to the look from before the first one.
            previous ??= before;
            try { Apply(local, look); }
            catch { try { Apply(local, before); } catch { } throw; }
            copied = look;
            RememberNativeSelection();
            appliedTo = local.playerCosmetics;
            reapplyAttempts = 0;
            nextPreviewRefresh = 0f;
            nextCopy = Time.unscaledTime + .75f;
            status = "Aparência de " + RuntimeSupport.PlayerName(aimed) + " copiada.";
            if (!copiedAccessories) status += " Acessórios incompatíveis: seus acessórios foram mantidos.";
            if (skippedColors > 0) status += " Cores incompatíveis foram mantidas como estavam.";
            // Reads the game's own display option through reflection. When accessories are hidden,
            // the player is told why a successful copy may look unchanged.
            if (GameplayManager.instance && !RuntimeSupport.Get<bool>(GameplayManager.instance, "cosmetics"))
                status += " A exibição de acessórios está desligada nas opções do jogo.";
            return true;
        }
        catch (Exception e)
        {
            // Expected failures carry a player-facing message; anything else is logged.
            status = e is InvalidOperationException ? e.Message : "Não foi possível copiar a aparência; consulte o registro.";
            if (log != null && e is not InvalidOperationException) log.LogWarning(e);
            return false;
        }
        finally { PublishStatus(); }
    }

    /// <summary>
    /// On success it drops copied, previous, appliedTo and the native snapshot, so Tick and the
    /// prefixes stop enforcing any session look. On failure all of them are kept, so the restore
    /// can be retried.
    /// </summary>
    public static bool RestorePrevious()
    {
        try
        {
            if (previous == null) { status = "Nenhuma aparência anterior guardada nesta sessão."; return false; }
            Apply(RuntimeSupport.LocalPlayer, previous);
            copied = null; previous = null; appliedTo = null;
            ClearPreviewState();
            status = "Sua aparência anterior foi restaurada.";
            return true;
        }
        catch (Exception e)
        {
            status = e is InvalidOperationException ? e.Message : "Não foi possível restaurar a aparência; consulte o registro.";
            if (log != null && e is not InvalidOperationException) log.LogWarning(e);
            return false;
        }
        finally { PublishStatus(); }
    }
    /// <summary>
    /// Writes the same palette index into every colour slot. An index outside the palette rejects
    /// the edit before anything is applied.
    /// </summary>
    public static bool SetAllColors(int colorIndex) => EditOwn(look =>
    {
        if (colorIndex < 0 || colorIndex >= MetaManager.instance.colors.Count)
            throw new InvalidOperationException("Cor não disponível neste jogo.");
        for (var i = 0; i < look.Colors.Length; i++) look.Colors[i] = colorIndex;
    }, "Cor aplicada ao seu personagem nesta sessão.");
    /// <summary>
    /// Equipping removes every equipped cosmetic of the same type first, keeping one per type. For
    /// example, if hat 7 is worn and hat 9 of the same type is toggled, 7 is removed and 9 added.
    /// Toggling an equipped index just removes it.
    /// </summary>
    public static bool ToggleAccessory(int index) => EditOwn(look =>
    {
        if (!NativeCosmetics([index])) throw new InvalidOperationException("Acessório não disponível neste jogo.");
        if (look.Cosmetics.Contains(index)) look.Cosmetics.Remove(index);
        else
        {
            var type = MetaManager.instance.cosmeticAssets[index].type;
            look.Cosmetics.RemoveAll(id => MetaManager.instance.cosmeticAssets[id].type == type);
            look.Cosmetics.Add(index);
        }
    }, "Acessórios atualizados no seu personagem nesta sessão.");
    /// <summary>
    /// The shared pipeline for own edits: capture and validate the current look, edit a clone,
    /// validate the result, set the restore point if none exists, then apply with rollback. The
    /// result becomes the session copy, the native selection is snapshotted again, and reapply and
    /// preview state are reset. An edit callback rejects its input by throwing
    /// InvalidOperationException. Unlike copying, edits have no cooldown.
    /// </summary>
    private static bool EditOwn(Action<Appearance> edit, string success)
    {
        try
        {
            var local = RuntimeSupport.LocalPlayer;
            if (!Ready(local, true)) throw new InvalidOperationException("Espere seu personagem ficar pronto para editar a aparência.");
            var before = Capture(local.playerCosmetics);
            Validate(before);
            var look = new Appearance { Colors = (int[])before.Colors.Clone(), Cosmetics = new List<int>(before.Cosmetics) };
            edit(look);
            Validate(look);
            previous ??= before;
            try { Apply(local, look); }
            catch { try { Apply(local, before); } catch { } throw; }
            copied = look;
            RememberNativeSelection();
            appliedTo = local.playerCosmetics;
            reapplyAttempts = 0;
            nextPreviewRefresh = 0f;
            status = success;
            return true;
        }
        catch (Exception e)
        {
            status = e is InvalidOperationException ? e.Message : "Não foi possível editar sua aparência; consulte o registro.";
            if (log != null && e is not InvalidOperationException) log.LogWarning(e);
            return false;
        }
        finally { PublishStatus(); }
    }
    /// <summary>
    /// Immediate-mode GUI drawn on every GUI pass, so work here stays light and state lives in
    /// fields. Button actions run through HudTheme callbacks rather than inline. Tab 1 needs a
    /// ready local avatar before it can show controls.
    /// </summary>
    public static void DrawPanel()
    {
        if (!initialized) return;
        appearanceTab = HudTheme.Tabs(appearanceTab, AppearanceTabs);
        if (!string.IsNullOrEmpty(status)) HudTheme.Notice(status, false);
        if (appearanceTab == 0)
        {
            HudTheme.BeginCard();
            HudTheme.Section("Jogador na mira", TargetStatus);
            HudTheme.Hint("O visual desse jogador será copiado para você.");
            HudTheme.Button("Usar este visual · " + key.Value, () => CopyLookedAt(), true, true);
            GUILayout.BeginHorizontal();
            HudTheme.Button("Restaurar anterior", () => RestorePrevious(), CanRestore);
            HudTheme.Button("Guardar meu visual…", () => appearanceTab = 2);
            GUILayout.EndHorizontal();
            HudTheme.EndCard();
            HudTheme.Hint("A cópia aparece no seu corpo e na prévia local. Salve para usar novamente depois.");
            HudTheme.Hint("Não desbloqueia acessórios nem altera os visuais salvos do jogo.");
        }
        else if (appearanceTab == 2) DrawPresetPanel();
        else if (!Ready(RuntimeSupport.LocalPlayer, true)) HudTheme.Empty("Personagem ainda indisponível", "Aguarde o carregamento para editar cores e acessórios.");
        else
        {
            GUILayout.BeginHorizontal();
            HudTheme.Button("Salvar meu visual…", () => appearanceTab = 2);
            HudTheme.Button("Restaurar anterior", () => RestorePrevious(), CanRestore);
            GUILayout.EndHorizontal();
            var colors = MetaManager.instance.colors.Count;
            // The palette size can change between draws, so the choice is clamped again each time.
            // With zero colours the upper bound becomes 0 and the buttons are disabled.
            colorChoice = Mathf.Clamp(colorChoice, 0, Mathf.Max(0, colors - 1));
            HudTheme.BeginCard();
            HudTheme.Section("Cor do personagem", "Cor " + (colorChoice + 1) + " de " + colors);
            GUILayout.BeginHorizontal();
            // Adding colors before the modulo keeps the result non-negative. Stepping back from 0
            // in a 30-colour palette gives (0 + 29) % 30 = 29.
            HudTheme.Button("Anterior", () => colorChoice = (colorChoice + colors - 1) % colors, colors > 0);
            HudTheme.Button("Próxima", () => colorChoice = (colorChoice + 1) % colors, colors > 0);
            HudTheme.Button("Aplicar cor", () => SetAllColors(colorChoice), colors > 0, true);
            GUILayout.EndHorizontal();
            HudTheme.EndCard();
            var count = MetaManager.instance.cosmeticAssets.Count;
            // Twelve accessories per page, rounded up: 25 assets give (25 + 11) / 12 = 3 pages.
            // The Max keeps at least one page when the catalog is empty.
            var pages = Mathf.Max(1, (count + 11) / 12);
            accessoryPage = Mathf.Clamp(accessoryPage, 0, pages - 1);
            HudTheme.Section("Acessórios", "Página " + (accessoryPage + 1) + " de " + pages);
            GUILayout.BeginHorizontal();
            HudTheme.Button("Página anterior", () => accessoryPage = Mathf.Max(0, accessoryPage - 1), accessoryPage > 0);
            HudTheme.Button("Próxima página", () => accessoryPage = Mathf.Min(pages - 1, accessoryPage + 1), accessoryPage < pages - 1);
            GUILayout.EndHorizontal();
            // The live equipped list decides whether each button offers Equip or Remove. Until it
            // exists the grid is not drawn.
            if (Equipped.GetValue(RuntimeSupport.LocalPlayer.playerCosmetics) is not List<int> equipped)
            {
                HudTheme.Hint("Aguardando os acessórios do personagem.");
                return;
            }
            // A new MetaManager or a changed asset count invalidates every cached button, because
            // indices may now point at different assets.
            if (!ReferenceEquals(accessoryCatalogOwner, MetaManager.instance) || accessoryCatalogCount != count)
            {
                accessoryDisplays.Clear();
                accessoryCatalogOwner = MetaManager.instance;
                accessoryCatalogCount = count;
            }
            var column = 0;
            // Assets without a valid prefab are skipped before a grid cell is opened, so the
            // two-per-row layout counts only the buttons actually drawn.
            for (var i = accessoryPage * 12; i < Mathf.Min(count, (accessoryPage + 1) * 12); i++)
            {
                var asset = MetaManager.instance.cosmeticAssets[i];
                if (!asset || !asset.prefab.IsValid()) continue;
                if (column == 0) GUILayout.BeginHorizontal();
                // A cached entry is rebuilt when it is missing, when another asset now sits at
                // that index, or when the localization revision changed after its labels were
                // translated.
                if (!accessoryDisplays.TryGetValue(i, out var display) || !ReferenceEquals(display.Asset, asset) ||
                    display.Language != Localization.Revision)
                {
                    display = new AccessoryDisplay
                    {
                        Asset = asset,
                        Language = Localization.Revision,
                        Equip = new GUIContent(L.T("Equipar acessório ") + (i + 1)),
                        Remove = new GUIContent(L.T("Remover acessório ") + (i + 1))
                    };
                    accessoryDisplays[i] = display;
                }
                // The icon is read by reflection at most twice a second per button rather than on
                // every GUI pass. A missing sprite leaves the buttons without an image.
                if (Time.unscaledTime >= display.NextIconRefresh)
                {
                    display.NextIconRefresh = Time.unscaledTime + .5f;
                    var icon = RuntimeSupport.Get<Sprite>(asset, "icon");
                    display.Equip.image = display.Remove.image = icon ? icon.texture : null;
                }
                // Copies the loop index so the deferred toggle sees this button's index and not
                // the loop's final value.
                var index = i;
                if (GUILayout.Button(equipped.Contains(i) ? display.Remove : display.Equip, GUILayout.Height(46)))
                    RuntimeSupport.Safe(() => ToggleAccessory(index));
                // Rows hold two buttons. Begin/EndHorizontal must pair, so a half-filled last row
                // is closed after the loop.
                if (++column == 2) { GUILayout.EndHorizontal(); column = 0; }
            }
            if (column != 0) GUILayout.EndHorizontal();
        }
        HudTheme.Hint("A edição vale nesta sessão. Use Visuais salvos para guardar; os presets do jogo continuam separados.");
    }

    private static void ClearAccessoryDisplay()
    {
        accessoryDisplays.Clear();
        accessoryCatalogOwner = null;
        accessoryCatalogCount = -1;
    }

    /// <summary>
    /// The previous look is restored only if a session copy is active, the account selection still
    /// equals the snapshot and the avatar is ready. Otherwise the current look is left as is. Hooks
    /// are then removed and every field is reset, including fresh 32-slot buffers, so Initialize
    /// can run cleanly again.
    /// </summary>
    public static void Shutdown()
    {
        if (initialized && copied != null && previous != null && NativeSelectionUnchanged() && Ready(RuntimeSupport.LocalPlayer, true)) RestorePrevious();
        ShutdownPreviewHooks();
        TargetPreviewVisible = null;
        initialized = false; aimed = null; copied = null; previous = null; appliedTo = null;
        players = []; targetRenderers.Clear(); targetRoom = null;
        aimHits = new RaycastHit[32]; visibilityHits = new RaycastHit[32];
        ClearAccessoryDisplay();
    }

    public static string PresetDirectory => presetDirectory;

    /// <summary>
    /// Preset files live in RepoGeral/aparencias beside the config file. Each slot gets a
    /// config-bound display name. Its file loads only if it is under the size cap and passes
    /// structural validation; a failure marks that slot with a short error and logs the detail. A
    /// missing file simply leaves the slot empty.
    /// </summary>
    private static void InitializePresets(ConfigFile config)
    {
        confirmPreset = -1;
        presetDirectory = Path.Combine(Path.GetDirectoryName(config.ConfigFilePath), "RepoGeral", "aparencias");
        for (var i = 0; i < PresetCount; i++)
        {
            presetNames[i] = config.Bind("Visuais salvos", "Nome" + (i + 1),
                "Visual " + (i + 1), "Nome local deste espaço de aparência. Renomear não muda o visual equipado.");
            presetNameDrafts[i] = PresetName(i);
            presets[i] = null;
            presetErrors[i] = null;
            var path = PresetPath(i);
            if (!File.Exists(path)) continue;
            try
            {
                if (new FileInfo(path).Length > MaxPresetBytes) throw new InvalidOperationException("Arquivo maior que o limite permitido.");
                var data = UnityEngine.JsonUtility.FromJson<PresetData>(File.ReadAllText(path, Encoding.UTF8));
                ValidatePresetData(data);
                presets[i] = data;
            }
            catch (Exception e)
            {
                // Keep only a short, player-facing error for the slot; the detail goes to the log.
                presetErrors[i] = "arquivo inválido";
                log?.LogWarning("Aparência salva " + (i + 1) + " não foi carregada: " + e.Message);
            }
        }
    }

    /// <summary>
    /// Maps slot 0–2 to aparencia-1.json through aparencia-3.json. It throws for any other slot,
    /// and ApplyPreset calls it only to validate the slot.
    /// </summary>
    private static string PresetPath(int slot)
    {
        if (slot < 0 || slot >= PresetCount)
            throw new InvalidOperationException("Escolha um espaço de aparência entre 1 e 3.");
        return Path.Combine(presetDirectory, "aparencia-" + (slot + 1) + ".json");
    }

    /// <summary>
    /// The array must have exactly the expected length, and each name must be non-empty and at most
    /// 256 characters.
    /// </summary>
    private static bool ValidNames(string[] names, int expected)
        => names != null && names.Length == expected && names.All(x => !string.IsNullOrEmpty(x) && x.Length <= 256);
    /// <summary>
    /// Checks only the file's shape, without the game catalog. Format must be 1. There must be one
    /// colour per cosmetic type, with indices 0–100000. Name arrays must line up with their values,
    /// there may be at most 128 distinct cosmetics, and savedUtc must be present and at most 64
    /// characters. ResolvePreset checks the contents against the catalog later.
    /// </summary>
    private static void ValidatePresetData(PresetData data)
    {
        var colorCount = Enum.GetValues(typeof(SemiFunc.CosmeticType)).Length;
        if (data == null || data.format != 1 || data.colors == null || data.colors.Length != colorCount ||
            data.colors.Any(x => x < 0 || x > 100000) || !ValidNames(data.colorNames, colorCount) ||
            data.cosmetics == null || data.cosmetics.Length > 128 || data.cosmetics.Any(x => x < 0 || x > 100000) ||
            !ValidNames(data.cosmeticNames, data.cosmetics.Length) || !ValidNames(data.cosmeticIds, data.cosmetics.Length) ||
            data.cosmetics.Distinct().Count() != data.cosmetics.Length ||
            string.IsNullOrEmpty(data.savedUtc) || data.savedUtc.Length > 64)
            throw new InvalidOperationException("O arquivo de aparência está incompleto ou usa um formato incompatível.");
    }
    /// <summary>
    /// Uses the asset's reflected assetId when it is non-empty, and otherwise "nome:" plus the
    /// asset name. ResolvePreset uses that prefix to tell name-based identifiers apart.
    /// </summary>
    private static string AssetId(CosmeticAsset asset)
    {
        var value = RuntimeSupport.Get<string>(asset, "assetId");
        return !string.IsNullOrEmpty(value) ? value : "nome:" + asset.name;
    }
    /// <summary>
    /// Validate runs first, so every index below is safe to look up. Each colour and cosmetic is
    /// stored with its index, name and identifier, which lets a file be matched again if the
    /// catalog order shifts. The timestamp uses the round-trip "o" format.
    /// </summary>
    private static PresetData ToPreset(Appearance look)
    {
        Validate(look);
        return new PresetData
        {
            format = 1, savedUtc = DateTime.UtcNow.ToString("o"),
            colors = (int[])look.Colors.Clone(),
            colorNames = look.Colors.Select(x => MetaManager.instance.colors[x].name).ToArray(),
            cosmetics = look.Cosmetics.ToArray(),
            cosmeticIds = look.Cosmetics.Select(x => AssetId(MetaManager.instance.cosmeticAssets[x])).ToArray(),
            cosmeticNames = look.Cosmetics.Select(x => MetaManager.instance.cosmeticAssets[x].name).ToArray()
        };
    }
    /// <summary>
    /// Resolving is all-or-nothing: any mismatch throws before anything is applied. A stored index
    /// is kept when it still names the same asset. Otherwise the unique asset with the saved name
    /// or identifier is used. For example, a cosmetic saved at 12 whose asset now sits at 14 fails
    /// the index check and resolves to 14 if only one match exists. Two entries resolving to the
    /// same index are rejected.
    /// </summary>
    private static Appearance ResolvePreset(PresetData data)
    {
        ValidatePresetData(data);
        if (!MetaManager.instance) throw new InvalidOperationException("Espere o jogo carregar as aparências.");
        var resolved = new Appearance { Colors = new int[data.colors.Length], Cosmetics = [] };
        for (var i = 0; i < data.colors.Length; i++)
        {
            // Negative indices were already rejected by ValidatePresetData, so only the upper
            // bound needs checking here.
            var index = data.colors[i];
            if (index >= MetaManager.instance.colors.Count ||
                !MetaManager.instance.colors[index] || MetaManager.instance.colors[index].name != data.colorNames[i])
            {
                var matches = MetaManager.instance.colors.Select((x, index) => new { Asset = x, Index = index })
                    .Where(x => x.Asset && x.Asset.name == data.colorNames[i]).ToArray();
                if (matches.Length != 1) throw new InvalidOperationException("Uma cor salva não existe nesta versão do jogo; nenhuma alteração foi aplicada.");
                index = matches[0].Index;
            }
            resolved.Colors[i] = index;
        }
        for (var i = 0; i < data.cosmetics.Length; i++)
        {
            var index = data.cosmetics[i];
            if (index >= MetaManager.instance.cosmeticAssets.Count ||
                !MetaManager.instance.cosmeticAssets[index] || MetaManager.instance.cosmeticAssets[index].name != data.cosmeticNames[i] ||
                AssetId(MetaManager.instance.cosmeticAssets[index]) != data.cosmeticIds[i])
            {
                // Identifiers saved with the name-based fallback are matched by asset name, all
                // others by AssetId.
                var legacyName = data.cosmeticIds[i].StartsWith("nome:", StringComparison.Ordinal);
                var matches = MetaManager.instance.cosmeticAssets.Select((x, index) => new { Asset = x, Index = index })
                    .Where(x => x.Asset && (legacyName ? x.Asset.name == data.cosmeticNames[i] : AssetId(x.Asset) == data.cosmeticIds[i])).ToArray();
                if (matches.Length != 1) throw new InvalidOperationException("Um acessório salvo não existe nesta versão do jogo; nenhuma alteração foi aplicada.");
                index = matches[0].Index;
            }
            if (resolved.Cosmetics.Contains(index)) throw new InvalidOperationException("O arquivo repete um acessório incompatível; nenhuma alteração foi aplicada.");
            resolved.Cosmetics.Add(index);
        }
        // Re-validates the result against the current palette and catalog, including prefab
        // validity, before it is returned.
        Validate(resolved);
        return resolved;
    }
    /// <summary>
    /// Builds the slot label: the name with a localized error when loading failed, otherwise the
    /// name with an empty or saved marker.
    /// </summary>
    public static string PresetSummary(int slot)
    {
        if (slot < 0 || slot >= PresetCount)
            return L.T("Espaço inválido");
        return presetErrors[slot] != null ? PresetName(slot) + " · " + L.T(presetErrors[slot]) :
            PresetName(slot) + L.T(presets[slot] == null ? " · vazio" : " · salvo");
    }
    /// <summary>
    /// Cleans and trims the configured name and truncates it to 32 characters. A blank name falls
    /// back to the numbered default.
    /// </summary>
    private static string PresetName(int slot)
    {
        var custom = presetNames[slot] == null ? "" : RuntimeSupport.Clean(presetNames[slot].Value).Trim();
        return string.IsNullOrWhiteSpace(custom) ? "Visual " + (slot + 1) : custom.Substring(0, Math.Min(32, custom.Length));
    }
    /// <summary>
    /// A blank draft leaves the name unchanged and asks for one. The draft is then reset to the
    /// normalized saved name, so the field shows what was actually stored.
    /// </summary>
    private static void RenamePreset(int slot)
    {
        var requested = string.IsNullOrWhiteSpace(presetNameDrafts[slot]) ? "" : RuntimeSupport.Clean(presetNameDrafts[slot]).Trim();
        if (string.IsNullOrWhiteSpace(requested)) { status = "Digite um nome para este visual."; PublishStatus(); return; }
        presetNames[slot].Value = requested.Substring(0, Math.Min(32, requested.Length));
        presetNameDrafts[slot] = PresetName(slot);
        status = "Nome salvo. A aparência equipada foi mantida.";
        PublishStatus();
    }
    /// <summary>
    /// Saves the look the avatar shows now, not the copied field. The JSON, UTF-8 without a
    /// byte-order mark, is written to a .tmp file first. An existing file is then swapped via
    /// File.Replace, which keeps a .bak, and a new one is moved into place. The in-memory slot is
    /// updated only after the file operation succeeds.
    /// </summary>
    public static bool SavePreset(int slot)
    {
        try
        {
            var path = PresetPath(slot);
            var local = RuntimeSupport.LocalPlayer;
            if (!Ready(local, true)) throw new InvalidOperationException("Entre em uma sala e espere seu personagem ficar pronto antes de salvar.");
            var data = ToPreset(Capture(local.playerCosmetics));
            ValidatePresetData(data);
            var bytes = new UTF8Encoding(false).GetBytes(UnityEngine.JsonUtility.ToJson(data, true));
            if (bytes.Length > MaxPresetBytes) throw new InvalidOperationException("A aparência excede o tamanho permitido para salvar.");
            Directory.CreateDirectory(presetDirectory);
            var tmp = path + ".tmp";
            File.WriteAllBytes(tmp, bytes);
            if (File.Exists(path)) File.Replace(tmp, path, path + ".bak");
            else File.Move(tmp, path);
            presets[slot] = data;
            presetErrors[slot] = null;
            confirmPreset = -1;
            status = "Visual salvo em " + PresetName(slot) + ". Use Aplicar para recuperá-lo.";
            return true;
        }
        catch (Exception e)
        {
            status = e is InvalidOperationException ? e.Message : "Não foi possível salvar a aparência no mod; o arquivo anterior foi preservado.";
            if (log != null && e is not InvalidOperationException) log.LogWarning(e);
            return false;
        }
        finally { PublishStatus(); }
    }
    /// <summary>
    /// The stored data is resolved against the current catalog and applied through EditOwn, which
    /// handles the restore point, rollback and status. This catch covers slot and resolve failures
    /// and publishes status itself, because there is no finally here.
    /// </summary>
    public static bool ApplyPreset(int slot)
    {
        try
        {
            PresetPath(slot);
            if (presets[slot] == null) throw new InvalidOperationException("Esse espaço ainda não contém uma aparência válida salva no mod.");
            var look = ResolvePreset(presets[slot]);
            return EditOwn(next =>
            {
                next.Colors = (int[])look.Colors.Clone();
                next.Cosmetics = new List<int>(look.Cosmetics);
            }, "Aparência do espaço " + (slot + 1) + " aplicada ao corpo e à prévia local. Seus presets nativos foram mantidos.");
        }
        catch (Exception e)
        {
            status = e is InvalidOperationException ? e.Message : "Não foi possível aplicar a aparência salva no mod.";
            if (log != null && e is not InvalidOperationException) log.LogWarning(e);
            PublishStatus();
            return false;
        }
    }
    /// <summary>
    /// Overwriting a filled slot takes two clicks: the first only sets confirmPreset, and Confirm
    /// or Cancel ends that state. An empty slot saves on the first click. Apply is enabled only for
    /// slots that loaded successfully.
    /// </summary>
    private static void DrawPresetPanel()
    {
        HudTheme.Hint("Três espaços do R.O.P.E, separados dos visuais salvos do jogo.");
        GUILayout.BeginHorizontal();
        for (var i = 0; i < PresetCount; i++)
        {
            var slot = i;
            GUILayout.BeginVertical(GUILayout.ExpandWidth(true));
            HudTheme.BeginCard();
            GUILayout.Label(PresetSummary(i));
            HudTheme.Button("Aplicar este visual", () => ApplyPreset(slot), presets[i] != null, presets[i] != null);
            HudTheme.Button(presets[i] == null ? "Salvar meu visual aqui" : "Substituir pelo meu atual", () =>
            {
                if (presets[slot] == null) SavePreset(slot);
                else confirmPreset = slot;
            }, true, presets[i] == null);
            if (confirmPreset == slot)
            {
                HudTheme.Hint("Substituir o visual salvo? A versão anterior fica no backup.");
                HudTheme.Button("Confirmar substituição", () => SavePreset(slot), true, true);
                HudTheme.Button("Cancelar", () => confirmPreset = -1);
            }
            HudTheme.Hint("Nome deste espaço");
            // Each slot has its own text field id, limited to 32 characters. The draft is seeded
            // from the current name when it is null.
            presetNameDrafts[i] = RuntimeSupport.TextField("presetName" + i, presetNameDrafts[i] ?? PresetName(i), 32);
            HudTheme.Button("Renomear", () => RenamePreset(slot));
            HudTheme.EndCard();
            GUILayout.EndVertical();
            if (i < PresetCount - 1) GUILayout.Space(12f);
        }
        GUILayout.EndHorizontal();
        HudTheme.Hint("Só salva ao clicar. Substituir guarda uma cópia de segurança; iniciar o jogo não aplica um visual automaticamente.");
    }

    /// <summary>
    /// Reflected MetaManager fields: the account's equipped colours and cosmetics, and the flags
    /// set while the game's own customization preview is active. InitializePreviewHooks refuses to
    /// patch if any of them is missing.
    /// </summary>
    private static readonly FieldInfo AccountColors = AccessTools.Field(typeof(MetaManager), "colorsEquipped");
    private static readonly FieldInfo AccountCosmetics = AccessTools.Field(typeof(MetaManager), "cosmeticEquipped");
    private static readonly FieldInfo PreviewColorsEnabled = AccessTools.Field(typeof(MetaManager), "colorsPreviewEnabled");
    private static readonly FieldInfo PreviewCosmeticsEnabled = AccessTools.Field(typeof(MetaManager), "cosmeticPreviewEnabled");

    /// <summary>
    /// Installs prefixes on both setup methods. If either patch fails, everything patched so far is
    /// removed before the exception reaches Initialize, so no half-installed hooks remain.
    /// </summary>
    private static void InitializePreviewHooks()
    {
        if (AccountColors == null || AccountCosmetics == null || PreviewColorsEnabled == null || PreviewCosmeticsEnabled == null)
            throw new MissingFieldException("A prévia de aparência desta versão do jogo não é compatível.");
        previewHarmony = new Harmony("br.fensavel.repogeral.skinpreview");
        try
        {
            previewHarmony.Patch(AccessTools.Method(typeof(PlayerCosmetics), nameof(PlayerCosmetics.SetupCosmetics)),
                prefix: new HarmonyMethod(typeof(SkinCopy), nameof(PreviewCosmeticsPrefix)));
            previewHarmony.Patch(AccessTools.Method(typeof(PlayerCosmetics), nameof(PlayerCosmetics.SetupColors)),
                prefix: new HarmonyMethod(typeof(SkinCopy), nameof(PreviewColorsPrefix)));
        }
        catch
        {
            previewHarmony.UnpatchSelf(); previewHarmony = null; throw;
        }
    }

    private static void ShutdownPreviewHooks()
    {
        previewHarmony?.UnpatchSelf(); previewHarmony = null; ClearPreviewState();
    }

    private static void ClearPreviewState()
    {
        nativeSelection = null;
    }

    /// <summary>
    /// Stores copies of the account's current selection. It becomes null when MetaManager or its
    /// fields are unavailable, and a null snapshot makes NativeSelectionUnchanged report false.
    /// </summary>
    private static void RememberNativeSelection()
    {
        if (!MetaManager.instance) { nativeSelection = null; return; }
        var colors = AccountColors.GetValue(MetaManager.instance) as int[];
        var cosmetics = AccountCosmetics.GetValue(MetaManager.instance) as List<int>;
        nativeSelection = colors == null || cosmetics == null ? null : new Appearance
            { Colors = (int[])colors.Clone(), Cosmetics = [.. cosmetics] };
    }

    // True while the account selection still equals the one recorded when the session copy
    // was applied.
    private static bool NativeSelectionUnchanged()
    {
        // An ordered, element-by-element comparison. Any length difference, a missing field or a
        // null snapshot counts as changed, which turns off the session substitution and preview
        // upkeep.
        if (!MetaManager.instance || nativeSelection == null) return false;
        var colors = AccountColors.GetValue(MetaManager.instance) as int[];
        var cosmetics = AccountCosmetics.GetValue(MetaManager.instance) as List<int>;
        if (colors == null || cosmetics == null || colors.Length != nativeSelection.Colors.Length ||
            cosmetics.Count != nativeSelection.Cosmetics.Count) return false;
        for (var i = 0; i < colors.Length; i++)
            if (colors[i] != nativeSelection.Colors[i]) return false;
        for (var i = 0; i < cosmetics.Count; i++)
            if (cosmetics[i] != nativeSelection.Cosmetics[i]) return false;
        return true;
    }

    /// <summary>
    /// Waits until MetaManager reports saveReady through reflection, then drops the session copy
    /// once the account selection differs from the snapshot. previous is kept, so Restore still
    /// works afterwards.
    /// </summary>
    private static void MonitorNativeSelection()
    {
        if (copied == null || nativeSelection == null || !MetaManager.instance ||
            !RuntimeSupport.Get<bool>(MetaManager.instance, "saveReady") || NativeSelectionUnchanged()) return;
        copied = null; appliedTo = null; ClearPreviewState();
        status = "A escolha feita na personalização do jogo substituiu a cópia da sessão. " +
                 "Seus espaços salvos no mod foram mantidos.";
        PublishStatus();
    }

    /// <summary>
    /// Only the player's own menu previews qualify: a menu avatar that is neither the icon-maker
    /// nor the world avatar. It must be either the singleton avatar menu's non-expression avatar,
    /// or the expression avatar whose cosmetics belong to PlayerExpressionsUI.
    /// </summary>
    private static bool IsOwnPreview(PlayerCosmetics cosmetics)
    {
        if (!cosmetics || !cosmetics.playerAvatarVisuals || !cosmetics.playerAvatarVisuals.isMenuAvatar) return false;
        var menu = cosmetics.playerAvatarVisuals.playerAvatarMenu;
        if (!menu || menu.iconMakerAvatar || menu.worldAvatar) return false;
        if (ReferenceEquals(menu, PlayerAvatarMenu.instance) && !menu.expressionAvatar) return true;
        return PlayerExpressionsUI.instance && PlayerExpressionsUI.instance.playerAvatarVisuals &&
            ReferenceEquals(PlayerExpressionsUI.instance.playerAvatarVisuals.playerCosmetics, cosmetics) && menu.expressionAvatar;
    }

    // When the game rebuilds the local look without explicit values, substitute the session
    // copy, unless the native preview for that half is enabled.
    private static void PreviewCosmeticsPrefix(PlayerCosmetics __instance, bool _synced, ref List<int> _cosmetics)
    {
        // Harmony matches the parameter names to the patched method's arguments. Only a null list
        // is replaced, so explicit calls, including ApplyLocal's own, pass through untouched. Each
        // substitution is a fresh list, and it is skipped while the native cosmetics preview is
        // on.
        if (_cosmetics == null && UseSessionAppearance(__instance, _synced) &&
            !(bool)PreviewCosmeticsEnabled.GetValue(MetaManager.instance)) _cosmetics = new List<int>(copied.Cosmetics);
    }

    private static void PreviewColorsPrefix(PlayerCosmetics __instance, bool _synced, ref int[] _colors)
    {
        // The colour counterpart of the cosmetics prefix: it replaces only a null array, uses a
        // fresh clone, and defers to the native colours preview flag.
        if (_colors == null && UseSessionAppearance(__instance, _synced) &&
            !(bool)PreviewColorsEnabled.GetValue(MetaManager.instance)) _colors = (int[])copied.Colors.Clone();
    }

    /// <summary>
    /// The session look may be substituted only into an own menu preview during an unsynchronised
    /// call, into the local avatar's cosmetics, or into its death head. In multiplayer the avatar's
    /// view must also be IsMine. Every accepted case additionally requires the account selection to
    /// be unchanged.
    /// </summary>
    private static bool UseSessionAppearance(PlayerCosmetics cosmetics, bool synced)
    {
        if (!initialized || copied == null || !cosmetics) return false;
        // An own menu preview only takes the session copy while the account selection is unchanged.
        if (!synced && IsOwnPreview(cosmetics)) return NativeSelectionUnchanged();
        var local = RuntimeSupport.LocalPlayer;
        if (!local) return false;
        if (!ReferenceEquals(cosmetics, local.playerCosmetics))
        {
            var death = RuntimeSupport.Get<PlayerDeathHead>(local, "playerDeathHead");
            if (!death || !ReferenceEquals(cosmetics, death.playerCosmetics)) return false;
        }
        var view = local.GetComponent<PhotonView>();
        if (SemiFunc.IsMultiplayer() && (!view || !view.IsMine)) return false;
        return NativeSelectionUnchanged();
    }

    private static void ApplyLocal(PlayerCosmetics cosmetics, Appearance look)
    {
        // Temporarily disable the native cosmetics preview on an own menu preview so this local
        // apply is not overridden by it.
        var manager = MetaManager.instance;
        // The preview flag is switched off only when it was on for an own menu preview. The
        // finally restores it even if setup throws, and leaves it untouched in every other case.
        var force = IsOwnPreview(cosmetics) && manager && (bool)PreviewCosmeticsEnabled.GetValue(manager);
        try
        {
            if (force) PreviewCosmeticsEnabled.SetValue(manager, false);
            cosmetics.SetupCosmetics(false, false, new List<int>(look.Cosmetics));
            cosmetics.SetupColors(false, (int[])look.Colors.Clone());
        }
        finally { if (force && manager) PreviewCosmeticsEnabled.SetValue(manager, true); }
    }
    /// <summary>
    /// Collects the death head and both own previews into a set so that a component reached twice
    /// is updated once. Views still in first setup are skipped. A failure on one view is logged and
    /// does not fail the surrounding Apply.
    /// </summary>
    private static void RefreshLocalViews(PlayerAvatar local, Appearance look)
    {
        var views = new HashSet<PlayerCosmetics>();
        var death = local ? RuntimeSupport.Get<PlayerDeathHead>(local, "playerDeathHead") : null;
        if (death && death.playerCosmetics) views.Add(death.playerCosmetics);
        if (PlayerAvatarMenu.instance)
        {
            var view = PlayerAvatarMenu.instance.GetComponentInChildren<PlayerCosmetics>(true);
            if (IsOwnPreview(view)) views.Add(view);
        }
        if (PlayerExpressionsUI.instance && PlayerExpressionsUI.instance.playerAvatarVisuals)
        {
            var view = PlayerExpressionsUI.instance.playerAvatarVisuals.playerCosmetics;
            if (IsOwnPreview(view)) views.Add(view);
        }
        foreach (var view in views)
            if (view && !(bool)FirstSetup.GetValue(view))
            {
                try { ApplyLocal(view, look); }
                catch (Exception e) { log?.LogWarning("Não foi possível atualizar uma prévia local: " + e.Message); }
            }
    }

    private static void ReconcileLocalPreviews(PlayerAvatar local, Appearance look)
    {
        // Nothing is reconciled while either native preview flag is on, so the game's own
        // customization preview keeps control.
        if (!MetaManager.instance || (bool)PreviewColorsEnabled.GetValue(MetaManager.instance) ||
            (bool)PreviewCosmeticsEnabled.GetValue(MetaManager.instance)) return;
        PlayerCosmetics menu = null;
        if (PlayerAvatarMenu.instance)
        {
            var view = PlayerAvatarMenu.instance.GetComponentInChildren<PlayerCosmetics>(true);
            if (IsOwnPreview(view)) menu = view;
        }
        PlayerCosmetics expression = null;
        if (PlayerExpressionsUI.instance && PlayerExpressionsUI.instance.playerAvatarVisuals)
        {
            var view = PlayerExpressionsUI.instance.playerAvatarVisuals.playerCosmetics;
            // The expression preview is skipped when it is the same component as the menu preview,
            // so it is not applied twice.
            if (IsOwnPreview(view) && !ReferenceEquals(view, menu)) expression = view;
        }
        ReconcilePreview(menu, look);
        ReconcilePreview(expression, look);
    }

    /// <summary>
    /// The preview is rewritten only when it differs, which keeps the twice-per-second upkeep from
    /// rebuilding cosmetics that already match. Errors go to diagnostics, not to the status line.
    /// </summary>
    private static void ReconcilePreview(PlayerCosmetics target, Appearance look)
    {
        if (!target || (bool)FirstSetup.GetValue(target)) return;
        try { if (!AppearanceMatches(target, look)) ApplyLocal(target, look); }
        catch (Exception e) { DiagnosticsTools.RecordError("Aparência", e); }
    }

    /// <summary>
    /// Requires the same lengths and the same values in the same order. The same accessories listed
    /// in a different order count as a mismatch and trigger a reapply.
    /// </summary>
    private static bool AppearanceMatches(PlayerCosmetics target, Appearance look)
    {
        if (Colors.GetValue(target) is not int[] colors || Equipped.GetValue(target) is not List<int> equipped ||
            colors.Length != look.Colors.Length || equipped.Count != look.Cosmetics.Count) return false;
        for (var i = 0; i < colors.Length; i++)
            if (colors[i] != look.Colors[i]) return false;
        for (var i = 0; i < equipped.Count; i++)
            if (equipped[i] != look.Cosmetics[i]) return false;
        return true;
    }
    /// <summary>
    /// Shared comparer that sorts raycast hits by ascending distance.
    /// </summary>
    private sealed class HitDistance : IComparer<RaycastHit>
    {
        internal static readonly HitDistance Instance = new();
        public int Compare(RaycastHit a, RaycastHit b) => a.distance.CompareTo(b.distance);
    }
    /// <summary>
    /// Cached button contents for one accessory, tagged with the asset and localization revision
    /// they were built for and the time their icon is next refreshed.
    /// </summary>
    private sealed class AccessoryDisplay
    {
        internal UnityEngine.Object Asset;
        internal GUIContent Equip, Remove;
        internal int Language;
        internal float NextIconRefresh;
    }
    /// <summary>
    /// Serialized with JsonUtility, so these public field names are the JSON keys of the preset
    /// files. colorNames runs parallel to colors, and cosmeticIds and cosmeticNames run parallel to
    /// cosmetics.
    /// </summary>
    [Serializable] private sealed class PresetData
    {
        public int format; public string savedUtc; public int[] colors;
        public string[] colorNames; public int[] cosmetics; public string[] cosmeticIds;
        public string[] cosmeticNames;
    }
}
