/*
 * Applies per-player tweaks every frame, installs host-side patches for battery drain and enemy
 * damage, and plays a local chime when someone joins the room. Initialize must run first, because
 * it binds every config entry the other members read and installs the Harmony patches. Tick
 * re-issues the speed and grabber overrides and then polls the room roster. The Draw methods only
 * flip the same config entries. The battery patches share one ownership test, OwnItem, and act
 * only while this game is host.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace RepoGeral;

// Player-owned comfort and power settings kept separate from room-wide tools.
internal static class PersonalTools
{
    /// <summary>
    /// Bound in Initialize; every other member reads these without a null check, so nothing here
    /// may run before Initialize.
    /// </summary>
    private static ConfigEntry<bool> customSpeed, noOvercharge, noDrain, oneHit, joinSound;
    private static ConfigEntry<float> speed, joinVolume;
    private static Harmony harmony;
    /// <summary>
    /// Set once the roster has a baseline for the current room; cleared by ResetJoinSound so the
    /// next poll starts a fresh baseline instead of chiming for everyone already present.
    /// </summary>
    private static bool joinSoundWasEnabled;
    /// <summary>
    /// Stored as object and compared by reference with the current Photon room and local player, to
    /// notice a room change or a new local identity.
    /// </summary>
    private static object room, localIdentity;
    private static float nextJoinPoll;
    private static AudioClip chime;
    private static AudioSource sound;
    /// <summary>
    /// Reads the avatar's voiceChat field by reflection, falls back to searching its children for a
    /// PlayerVoiceChat, and returns that component's isTalking flag; false when the avatar or every
    /// voice component is missing.
    /// </summary>
    public static bool IsSpeaking(PlayerAvatar avatar)
    {
        if (!avatar) return false;
        var voice = RuntimeSupport.Get<PlayerVoiceChat>(avatar, "voiceChat");
        if (!voice) voice = avatar.GetComponentInChildren<PlayerVoiceChat>();
        return voice && RuntimeSupport.Get<bool>(voice, "isTalking");
    }

    public static void Initialize(ConfigFile config, ManualLogSource log)
    {
        customSpeed = config.Bind("Pessoal", "VelocidadePersonalizada", false, "Multiplica sua velocidade normal; funciona como convidado.");
        speed = config.Bind("Pessoal", "MultiplicadorVelocidade", 1f,
            new ConfigDescription("Multiplicador de caminhada, corrida e agachamento.", new AcceptableValueRange<float>(0.25f, 8f)));
        noOvercharge = config.Bind("Pessoal", "GrabberSemSobrecarga", false, "Desativa temporariamente a sobrecarga do seu agarrador.");
        noDrain = config.Bind("Pessoal", "MeusItensSemConsumo", false, "Anfitrião: seus itens segurados, guardados ou ativados não gastam bateria.");
        oneHit = config.Bind("Pessoal", "InimigosUmGolpe", false, "Anfitrião: todo golpe que causa dano positivo mata o inimigo; vale para toda a equipe.");
        joinSound = config.Bind("Áudio pessoal", "SomDeEntrada", false, "Toca um sinal autoral somente para você quando outra pessoa entra na sala.");
        joinVolume = config.Bind("Áudio pessoal", "VolumeEntrada", 0.25f,
            new ConfigDescription("Volume do sinal de entrada.", new AcceptableValueRange<float>(0f, 1f)));
        harmony = new Harmony("br.fensavel.repogeral.personal");
        // If any lookup or patch throws, including the transpiler's own check, every patch already
        // applied under this Harmony id is removed before rethrowing, so the game never runs with
        // only part of the set.
        try
        {
            // Both drain methods share one prefix; a false result skips the original, so no charge
            // is removed.
            harmony.Patch(AccessTools.Method(typeof(ItemBattery), "DrainContinuous"), prefix: new HarmonyMethod(typeof(PersonalTools), nameof(BeforeDrain)));
            harmony.Patch(AccessTools.Method(typeof(ItemBattery), "RemoveFullBar"), prefix: new HarmonyMethod(typeof(PersonalTools), nameof(BeforeDrain)));
            // These methods store batteryLife themselves instead of going through the drain
            // methods, so their field stores are rewritten by the transpiler below.
            foreach (var method in new[] { AccessTools.Method(typeof(ItemGun), "ShootRPC"), AccessTools.Method(typeof(ItemMelee), "EnemyOrPVPSwingHitRPC"), AccessTools.Method(typeof(ItemMelee), "SwingHitRPC"), AccessTools.Method(typeof(ItemMeleeWhip), "ReleasePhysics"), AccessTools.Method(typeof(ItemMeleeWhip), "CrackDurabilityUse"), AccessTools.Method(typeof(ItemBattery), "TransferCharge") })
                harmony.Patch(method, transpiler: new HarmonyMethod(typeof(PersonalTools), nameof(PreserveBatteryWrites)));
            harmony.Patch(AccessTools.Method(typeof(EnemyHealth), "Hurt"), prefix: new HarmonyMethod(typeof(PersonalTools), nameof(BeforeEnemyHurt)));
        }
        catch
        {
            harmony.UnpatchSelf();
            harmony = null;
            throw;
        }
    }

    public static void Tick()
    {
        var player = RuntimeSupport.LocalPlayer;
        if (player && PlayerController.instance && GameManager.instance && !SemiFunc.MenuLevel() && !PlayerState.IsDead(player))
        {
            // Both overrides are issued again on every tick with a 0.2 argument rather than set
            // once.
            if (customSpeed.Value)
                PlayerController.instance.OverrideSpeed(speed.Value, 0.2f, -1f);
            if (noOvercharge.Value && player.physGrabber)
                player.physGrabber.OverrideOverchargeDisable(0.2f);
        }
        UpdateJoinSound();
    }

    /// <summary>
    /// True when the battery's item is held by the local grabber, equipped by the local player, or
    /// toggled on by the local player. In single-player any toggled-on item counts, because the
    /// Photon view ID comparison is skipped.
    /// </summary>
    private static bool OwnItem(ItemBattery battery)
    {
        var player = RuntimeSupport.LocalPlayer;
        if (!player || !player.physGrabber || !battery) return false;
        var grabbed = RuntimeSupport.Get<PhysGrabObject>(player.physGrabber, "grabbedPhysGrabObject");
        if (grabbed && grabbed.GetComponent<ItemBattery>() == battery) return true;
        var equip = battery.GetComponent<ItemEquippable>();
        if (equip && equip.IsEquipped() && equip.GetOwnerPlayerAvatar() == player) return true;
        var toggle = battery.GetComponent<ItemToggle>();
        return toggle && toggle.toggleState && (!SemiFunc.IsMultiplayer() || RuntimeSupport.Get<int>(toggle, "playerTogglePhotonID") == player.GetComponent<PhotonView>().ViewID);
    }
    /// <summary>
    /// Harmony prefix where true lets the original drain run; the original is skipped only when the
    /// setting is on, this game is host and the item belongs to the local player.
    /// </summary>
    private static bool BeforeDrain(ItemBattery __instance) => !noDrain.Value || !RuntimeSupport.IsHost || !OwnItem(__instance);
    /// <summary>
    /// An stfld on batteryLife pops the instance and then the new value, which matches the argument
    /// order of the static WriteBatteryLife, so swapping the opcode for a call keeps the stack
    /// balanced. If no store is found, the throw makes Initialize unpatch everything.
    /// </summary>
    private static IEnumerable<CodeInstruction> PreserveBatteryWrites(IEnumerable<CodeInstruction> input)
    {
        int count = 0;
        foreach (var instruction in input)
        {
            if (instruction.opcode == OpCodes.Stfld && Equals(instruction.operand, AccessTools.Field(typeof(ItemBattery), nameof(ItemBattery.batteryLife))))
            {
                instruction.opcode = OpCodes.Call;
                instruction.operand = AccessTools.Method(typeof(PersonalTools), nameof(WriteBatteryLife));
                count++;
            }
            yield return instruction;
        }
        if (count == 0) throw new InvalidOperationException("O consumo da arma mudou nesta versão do jogo.");
    }
    /// <summary>
    /// For the local player's items on the host, a write may raise the charge but never lower it,
    /// so a current 0.8 with a new 0.6 stays 0.8. Other items receive the value unchanged.
    /// </summary>
    private static void WriteBatteryLife(ItemBattery battery, float value) =>
        battery.batteryLife = noDrain.Value && RuntimeSupport.IsHost && OwnItem(battery) ? Mathf.Max(battery.batteryLife, value) : value;
    /// <summary>
    /// Raises damage to at least enough to clear current health after resistance; with 100 health
    /// and 0.5 resistance that is ceil(100 / 0.5) + 1 = 201. Resistance of 1 or more is left alone,
    /// and zero or negative damage passes through.
    /// </summary>
    private static void BeforeEnemyHurt(EnemyHealth __instance, ref int _damage)
    {
        if (!oneHit.Value || !RuntimeSupport.IsHost || !__instance || _damage <= 0) return;
        float resistance = RuntimeSupport.Get<float>(__instance, "damageResistance");
        if (resistance >= 1f) return;
        int current = RuntimeSupport.Get<int>(__instance, "healthCurrent");
        // Health below 1 counts as 1, and the divisor is floored at 0.0001 so the division stays
        // finite.
        _damage = Mathf.Max(_damage, Mathf.CeilToInt(Mathf.Max(1, current) / Mathf.Max(0.0001f, 1f - resistance)) + 1);
    }
    /// <summary>
    /// Actor numbers already seen in this room; the two collections below are per-poll scratch
    /// space reused on every poll.
    /// </summary>
    private static readonly HashSet<int> knownActors = new HashSet<int>();
    private static readonly HashSet<int> presentActors = new HashSet<int>();
    private static readonly List<int> departedActors = new List<int>();
    /// <summary>
    /// Polls the roster at most every 0.2 seconds of unscaled time. The first poll after enabling,
    /// or after a room or local-player change, is a baseline that records everyone without a chime.
    /// Later polls chime for a new non-local actor number: with known {1,2} and present {1,2,3},
    /// actor 3 triggers it. Departed actors are dropped, so a returning actor number chimes again.
    /// </summary>
    private static void UpdateJoinSound()
    {
        if (!joinSound.Value)
        {
            // The flag and room checks make the reset run once on disabling or leaving, not on
            // every tick.
            if (joinSoundWasEnabled || room != null) ResetJoinSound();
            return;
        }
        var currentRoom = PhotonNetwork.CurrentRoom;
        if (!PhotonNetwork.InRoom || currentRoom == null)
        {
            if (joinSoundWasEnabled || room != null) ResetJoinSound();
            return;
        }
        var localPlayer = PhotonNetwork.LocalPlayer;
        bool baseline = !joinSoundWasEnabled || room != currentRoom || localIdentity != localPlayer;
        if (!baseline && Time.unscaledTime < nextJoinPoll) return;
        nextJoinPoll = Time.unscaledTime + 0.2f;
        joinSoundWasEnabled = true;
        if (baseline)
        {
            room = currentRoom;
            localIdentity = localPlayer;
            knownActors.Clear();
        }
        bool joined = false;
        presentActors.Clear();
        foreach (var person in currentRoom.Players.Values)
        {
            if (person == null) continue;
            presentActors.Add(person.ActorNumber);
            if (knownActors.Add(person.ActorNumber) && !person.IsLocal && !baseline) joined = true;
        }
        departedActors.Clear();
        foreach (int actor in knownActors)
        {
            if (!presentActors.Contains(actor)) departedActors.Add(actor);
        }
        foreach (int actor in departedActors) knownActors.Remove(actor);
        departedActors.Clear();
        presentActors.Clear();
        if (joined) PlayChime();
    }
    private static void ResetJoinSound()
    {
        room = null;
        localIdentity = null;
        nextJoinPoll = 0f;
        knownActors.Clear();
        presentActors.Clear();
        departedActors.Clear();
        joinSoundWasEnabled = false;
    }
    private static void PlayChime()
    {
        if (!chime)
        {
            // Builds a one-third-second mono clip at 22050 Hz (7350 samples) at 0.2 amplitude. It
            // plays 660 Hz for the first 0.16 s and then 880 Hz, under a half-sine envelope so it
            // starts and ends silent.
            var samples = new float[7350];
            for (int i = 0; i < samples.Length; i++)
            {
                float t = i / 22050f;
                float env = Mathf.Sin(Mathf.PI * i / samples.Length);
                samples[i] = 0.2f * env * Mathf.Sin(2f * Mathf.PI * (t < 0.16f ? 660 : 880) * t);
            }
            chime = AudioClip.Create("RepoGeral_Entrada", samples.Length, 1, 22050, false);
            chime.SetData(samples, 0);
        }
        if (!sound)
        {
            // A spatialBlend of 0 makes the source non-positional, and DontDestroyOnLoad keeps it
            // across scene loads.
            var audioObject = new GameObject("RepoGeral_SomLocal");
            UnityEngine.Object.DontDestroyOnLoad(audioObject);
            sound = audioObject.AddComponent<AudioSource>();
            sound.spatialBlend = 0f;
            sound.playOnAwake = false;
        }
        sound.PlayOneShot(chime, joinVolume.Value);
    }

    public static void DrawPanel()
    {
        DrawPowers();
        DrawMovement();
        DrawJoinNotification();
    }
    public static void DrawMovement()
    {
        HudTheme.BeginCard();
        HudTheme.Section("Seu ritmo");
        customSpeed.Value = HudTheme.Toggle(customSpeed.Value, "Velocidade personalizada");
        if (customSpeed.Value)
        {
            HudTheme.Hint("Velocidade · " + speed.Value.ToString("0.00") + "×");
            // The slider uses the same range as the config entry, and the value is rounded to
            // hundredths, so 1.237 becomes 1.24.
            speed.Value = Mathf.Round(GUILayout.HorizontalSlider(speed.Value, 0.25f, 8f) * 100f) / 100f;
        }
        HudTheme.EndCard();
    }
    public static void DrawPowers()
    {
        HudTheme.BeginCard();
        noOvercharge.Value = HudTheme.Toggle(
            noOvercharge.Value,
            "Sem sobrecarga",
            "Mantém seu agarrador livre de sobrecarga."
        );
        HudTheme.EndCard();

        // Host-only switches are hidden from guests; the patches check host status too, so a saved
        // true value does nothing while a guest.
        if (RuntimeSupport.IsHost)
        {
            noDrain.Value = HudTheme.Toggle(
                noDrain.Value,
                "Bateria infinita",
                "Seus itens e drones ativados não consomem carga.",
                RuntimeSupport.IsHost
            );
            oneHit.Value = HudTheme.Toggle(
                oneHit.Value,
                "Derrotar com um golpe",
                "Vale para os ataques de toda a equipe.",
                RuntimeSupport.IsHost
            );
        }
    }
    public static void DrawJoinNotification()
    {
        joinSound.Value = HudTheme.Toggle(joinSound.Value, "Avisar quando alguém entrar", "Toca um sinal curto somente para você.");
    }
    public static void Shutdown()
    {
        // The null-conditional call tolerates Initialize having failed or never run; the audio
        // objects are then destroyed and the roster reset.
        harmony?.UnpatchSelf();
        harmony = null;
        if (sound) UnityEngine.Object.Destroy(sound.gameObject);
        if (chime) UnityEngine.Object.Destroy(chime);
        sound = null;
        chime = null;
        ResetJoinSound();
    }
}
