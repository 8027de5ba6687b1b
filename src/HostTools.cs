/*
 * Host-side room administration and personal toggles for the local player, built on BepInEx config
 * entries and Harmony patches. Initialize binds the config, patches the tumble, vision and damage
 * methods, and installs the grab-reach transpilers. Tick is time-gated so it can run every frame:
 * it applies the personal toggles to the local player, runs the administration pass and kicks
 * banned players every 2 seconds. The administration pass clears the per-room sets when the room
 * or host status changes, renews arrival protection, hides chosen players and raises team upgrade
 * floors. DrawSelf and DrawPanel are IMGUI drawers that call the same action methods (Teleport,
 * GrantUpgrade, Kick, Ban) and share the static selection state. Shutdown clears that state and
 * removes both Harmony instances.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace RepoGeral
{
    internal static class HostTools
    {
        /// <summary>
        /// When true, TickAdministration and EnsureTeamUpgrades keep raising connected players to
        /// the configured floors. "Aplicar à equipe" also switches it on.
        /// </summary>
        private static ConfigEntry<bool> futureTeamUpgrades;
        /// <summary>
        /// Names of the StatsManager dictionaries that RuntimeSupport.Get reads; each dictionary is
        /// keyed by Steam id. The index is shared with UpgradeKeys, UpgradeNames and
        /// teamUpgradeFloors, so all of them must keep the same order and length.
        /// </summary>
        internal static readonly string[] UpgradeFields =
        {"playerUpgradeHealth", "playerUpgradeStamina", "playerUpgradeExtraJump", "playerUpgradeSpeed",
         "playerUpgradeStrength", "playerUpgradeRange", "playerUpgradeThrow", "playerUpgradeLaunch",
         "playerUpgradeTumbleClimb", "playerUpgradeTumbleWings", "playerUpgradeCrouchRest",
         "playerUpgradeDeathHeadBattery", "playerUpgradeMapPlayerCount"};
        /// <summary>
        /// Steam ids that the host hides from enemy vision. Kept per room and cleared when the room
        /// changes.
        /// </summary>
        private static readonly HashSet<string> hiddenPlayers = new HashSet<string>();
        /// <summary>
        /// Steam ids whose HurtOther damage AllowHostDamage skips on the host.
        /// </summary>
        private static readonly HashSet<string> protectedPlayers = new HashSet<string>();
        /// <summary>
        /// Maps each teleported avatar to the Time.unscaledTime at which its damage protection
        /// ends. Entries are pruned in TickAdministration once they expire or the avatar is
        /// destroyed.
        /// </summary>
        private static readonly Dictionary<PlayerAvatar, float> arrivalProtection = new Dictionary<PlayerAvatar, float>();
        /// <summary>
        /// The room object the three player sets belong to: the Photon room when online, otherwise
        /// GameManager.instance. A different reference clears the sets.
        /// </summary>
        private static object administrationRoom;
        private static float nextAdministration;
        /// <summary>
        /// Together with upgradeBudgetUsed, this lets at most 4 ApplySharedUpgrade calls per frame
        /// reach the native command. The starting value of -1 forces a reset on the first call.
        /// </summary>
        private static int upgradeBudgetFrame = -1;
        private static int upgradeBudgetUsed;
        /// <summary>
        /// Throttles the partial-upgrade warning to one log line every 10 seconds.
        /// </summary>
        private static float nextUpgradeWarning;
        /// <summary>
        /// One floor per UpgradeFields index, each limited to 0..100. A value of 0 leaves that
        /// attribute alone.
        /// </summary>
        private static ConfigEntry<int>[] teamUpgradeFloors;
        private static string teamTarget = "1";
        private static ConfigEntry<bool> invincible, infiniteEnergy, strongGrip, longGrip, ignoreEnemies, noTumble;
        /// <summary>
        /// Semicolon-separated ban list stored in the config. The banned set is loaded from it in
        /// Initialize, and every Ban or unban writes the set back.
        /// </summary>
        private static ConfigEntry<string> bans;
        private static readonly HashSet<string> banned = new HashSet<string>();
        private static float nextBanPoll;
        /// <summary>
        /// harmony holds the tumble, vision and damage patches. reachHarmony is kept apart so a
        /// failed reach patch can be undone without touching the others.
        /// </summary>
        private static Harmony harmony, reachHarmony;
        /// <summary>
        /// True only after both reach transpilers were applied. While false, ReadObjectRange
        /// returns the native range unchanged.
        /// </summary>
        private static bool reachAvailable;
        /// <summary>
        /// confirm holds the name of the action waiting for its second click; an empty string means
        /// none is armed.
        /// </summary>
        private static string search = "", upgradeAmount = "1", confirm = "";
        private static int playerActionTab;
        private static PlayerAvatar selected;
        private static int selectedUpgrade;
        private static int administrationTab;
        private static Vector2 playerListScroll;
        internal static readonly string[] UpgradeKeys =
        {"Health", "Stamina", "ExtraJump", "Speed", "Strength", "Range", "Throw", "Launch", "TumbleClimb", "TumbleWings", "CrouchRest", "DeathHeadBattery", "MapPlayerCount"};
        private static readonly string[] UpgradeNames =
            {"Vida", "Stamina", "Saltos extras", "Velocidade", "Força ao pegar", "Alcance", "Força do arremesso",
             "Impulso", "Escalada", "Asas", "Descanso agachado", "Bateria da cabeça", "Jogadores no mapa"};
        private static readonly string[] UpgradeMethods =
            {"UpgradePlayerHealth", "UpgradePlayerEnergy", "UpgradePlayerExtraJump", "UpgradePlayerSprintSpeed",
             "UpgradePlayerGrabStrength", "UpgradePlayerGrabRange", "UpgradePlayerThrowStrength", "UpgradePlayerTumbleLaunch",
             "UpgradePlayerTumbleClimb", "UpgradePlayerTumbleWings", "UpgradePlayerCrouchRest",
             "UpgradeDeathHeadBattery", "UpgradeMapPlayerCount"};

        /// <summary>
        /// Option maps each value to a config entry; any value other than the first five falls
        /// through to noTumble.
        /// </summary>
        internal enum PersonalOption { Invincible, Energy, Strength, Reach, Invisible, NoTumble }

        /// <summary>
        /// Needs the harmony instance created earlier in Initialize, because it patches HurtOther
        /// with that instance. It binds one floor entry for each of the 13 attributes.
        /// </summary>
        static void InitializeAdministration(ConfigFile config)
        {
            futureTeamUpgrades = config.Bind("Equipe", "ManterMelhoriasMinimas", false,
                "Concede os níveis mínimos escolhidos também a quem entrar depois. Desligar não desfaz melhorias já concedidas.");
            teamUpgradeFloors = new ConfigEntry<int>[UpgradeFields.Length];
            for (var i = 0; i < UpgradeFields.Length; i++)
                teamUpgradeFloors[i] = config.Bind("Melhorias mínimas da equipe", UpgradeFields[i], 0,
                    new ConfigDescription("Nível mínimo de " + UpgradeNames[i] + ". Zero não altera esse atributo.", new AcceptableValueRange<int>(0, 100)));
            harmony.Patch(AccessTools.Method(typeof(PlayerHealth), "HurtOther"),
                prefix: new HarmonyMethod(typeof(HostTools), "AllowHostDamage"));
            TeamUpgradeSharing.Initialize(config, RuntimeSupport.Log);
        }

        static string PlayerId(PlayerAvatar player)
        {
            // A null or destroyed avatar yields an empty id, which HasId and the callers below
            // treat as unknown.
            return player ? SemiFunc.PlayerGetSteamID(player) : "";
        }
        static bool HasId(PlayerAvatar player, HashSet<string> list)
        {
            var id = PlayerId(player);
            // Ids that are empty or "0" never match, so a player whose id is not yet filled in
            // cannot be picked up by any list.
            return !string.IsNullOrEmpty(id) && id != "0" && list.Contains(id);
        }

        static bool HiddenFromEnemies(PlayerAvatar player)
        {
            return HasId(player, hiddenPlayers);
        }

        /// <summary>
        /// Harmony prefix on PlayerHealth.HurtOther. Returning false skips the original. Guests
        /// always let the original run. On the host, damage is skipped while the id is in
        /// protectedPlayers or the avatar's arrival window is still open. Example: a teleport at 10
        /// s stores 12, so a hit at 11.5 s is skipped and a hit at 12 s goes through.
        /// </summary>
        static bool AllowHostDamage(PlayerHealth __instance)
        {
            if (!RuntimeSupport.IsHost) return true;
            var player = RuntimeSupport.Get<PlayerAvatar>(__instance, "playerAvatar");
            float until;
            return !HasId(player, protectedPlayers)
                && (!(bool)player || !arrivalProtection.TryGetValue(player, out until) || !(until > Time.unscaledTime));
        }

        /// <summary>
        /// Opens a 2-second damage window that AllowHostDamage enforces. The mover's own avatar
        /// also gets InvincibleSet(2) locally.
        /// </summary>
        static void ProtectTeleport(PlayerAvatar player)
        {
            arrivalProtection[player] = Time.unscaledTime + 2;
            if (player == RuntimeSupport.LocalPlayer)
            {
                var health = RuntimeSupport.Get<PlayerHealth>(player, "playerHealth");
                if (health) health.InvincibleSet(2);
            }
        }

        static void TickAdministration()
        {
            // The sharing tick runs on every call, before the host check and the half-second gate.
            TeamUpgradeSharing.Tick();
            object room = PhotonNetwork.InRoom ? (object)PhotonNetwork.CurrentRoom : GameManager.instance;
            // Leaving host status or switching rooms drops the hidden, protected and arrival
            // entries, so choices made in one room do not carry into the next.
            if (!RuntimeSupport.IsHost || administrationRoom != room)
            {
                hiddenPlayers.Clear(); protectedPlayers.Clear(); arrivalProtection.Clear(); administrationRoom = room;
            }
            if (!RuntimeSupport.IsHost || Time.unscaledTime < nextAdministration) return;
            nextAdministration = Time.unscaledTime + .5f;
            // Iterates over a snapshot because removing from the dictionary while enumerating its
            // keys would throw.
            foreach (var player in arrivalProtection.Keys.ToArray())
                if (!player || arrivalProtection[player] <= Time.unscaledTime) arrivalProtection.Remove(player);
                else
                {
                    var tumble = RuntimeSupport.Get<PlayerTumble>(player, "tumble");
                    var grabbable = tumble ? RuntimeSupport.Get<PhysGrabObject>(tumble, "physGrabObject") : null;
                    // The 0.7-second override is renewed every 0.5 seconds, so the tumble body
                    // stays indestructible without a gap until the arrival window ends.
                    if (grabbable) grabbable.OverrideIndestructible(.7f);
                }
            if (!RunManager.instance || SemiFunc.MenuLevel()) return;
            var hasHidden = hiddenPlayers.Count > 0;
            var hasTeamUpgrades = false;
            // Team floors count only when the keep toggle is on and at least one floor is above 0.
            // If neither hiding nor floors apply, the player loop is skipped.
            if (futureTeamUpgrades != null && futureTeamUpgrades.Value && teamUpgradeFloors != null)
                for (var i = 0; i < teamUpgradeFloors.Length; i++)
                    if (teamUpgradeFloors[i].Value > 0) { hasTeamUpgrades = true; break; }
            if (!hasHidden && !hasTeamUpgrades) return;
            var changed = false;
            foreach (var player in ConnectedPlayers())
            {
                if (hasHidden && HiddenFromEnemies(player))
                    player.OverrideDisableEnemyInvestigate(.7f);
                if (hasTeamUpgrades) changed |= EnsureTeamUpgrades(player);
            }
            // A single StatSyncAll after the loop, not one per upgrade.
            if (changed) SemiFunc.StatSyncAll();
        }

        /// <summary>
        /// Raises each attribute to floor plus the bonus from TeamUpgradeSharing and never lowers
        /// it. Example: floor 3 plus bonus 2 against current 4 gives missing 1, so 1 level is
        /// applied; against current 7 nothing is applied. Each step is capped at 100, and
        /// ApplySharedUpgrade's 4-per-frame budget can leave gaps that later ticks fill. It returns
        /// whether anything changed, and the caller must sync.
        /// </summary>
        public static bool EnsureTeamUpgrades(PlayerAvatar player)
        {
            if (!RuntimeSupport.IsHost || futureTeamUpgrades == null || !futureTeamUpgrades.Value
                || !StatsManager.instance || !PunManager.instance || !player || !NativeUpgradeReadiness.IsReady(player)) return false;
            var id = PlayerId(player);
            if (string.IsNullOrEmpty(id) || id == "0") return false;
            var changed = false;
            for (var i = 0; i < teamUpgradeFloors.Length; i++)
            {
                var target = teamUpgradeFloors[i].Value;
                if (target <= 0) continue;
                target += TeamUpgradeSharing.ReceivedBonus(player, i);
                var stats = RuntimeSupport.Get<Dictionary<string, int>>(StatsManager.instance, UpgradeFields[i]);
                // A missing key leaves current at 0, so a player not yet in the dictionary counts
                // as level 0.
                int current; stats.TryGetValue(id, out current);
                var missing = Math.Max(0, target - current);
                if (missing > 0 && ApplySharedUpgrade(player, i, Math.Min(100, missing)) > 0) changed = true;
            }
            return changed;
        }
        /// <summary>
        /// In multiplayer the command goes out as an RPC to every client, the host included. In
        /// single player the same method is called directly. It throws when not host or when
        /// PunManager is missing.
        /// </summary>
        static void ApplyUpgradeNative(string id, int index, int amount)
        {
            RuntimeSupport.RequireHost();
            if (!PunManager.instance) throw new InvalidOperationException("Melhorias ainda não disponíveis.");
            if (SemiFunc.IsMultiplayer())
                PunManager.instance.GetComponent<PhotonView>().RPC("TesterUpgradeCommandRPC", RpcTarget.All, id, UpgradeKeys[index], amount);
            else PunManager.instance.TesterUpgradeCommandRPC(id, UpgradeKeys[index], amount);
        }
        /// <summary>
        /// Returns the number of levels actually gained, measured as the difference in the stats
        /// dictionary before and after. It returns 0 on refusal: an index out of range, an amount
        /// outside 1..100, a disconnected or unready player, a used-up frame budget, send pressure
        /// in multiplayer, or an unknown id.
        /// </summary>
        internal static int ApplySharedUpgrade(PlayerAvatar player, int index, int amount)
        {
            RuntimeSupport.RequireHost();
            if (index < 0 || index >= UpgradeFields.Length || amount <= 0 || amount > 100 || !IsConnectedPlayer(player) || !NativeUpgradeReadiness.IsReady(player) || !StatsManager.instance) return 0;
            if (upgradeBudgetFrame != Time.frameCount) { upgradeBudgetFrame = Time.frameCount; upgradeBudgetUsed = 0; }
            if (upgradeBudgetUsed >= 4 || SemiFunc.IsMultiplayer() && !NativeSendPressure.MayStart())
                return 0;
            var id = PlayerId(player);
            if (string.IsNullOrEmpty(id) || id == "0") return 0;
            var stats = RuntimeSupport.Get<Dictionary<string, int>>(StatsManager.instance, UpgradeFields[index]);
            int beforeValue; stats.TryGetValue(id, out beforeValue);
            // The budget is counted before the native call, so a failing attempt still uses one of
            // the 4 slots.
            upgradeBudgetUsed++;
            try { ApplyUpgradeNative(id, index, amount); }
            catch (Exception e)
            {
                // If the dictionary already shows a gain, the failure is treated as a partial
                // success. Example: 2 before and 3 after the exception returns 1 and sets a status
                // message. With no gain, the exception is rethrown.
                int afterFailure; stats.TryGetValue(id, out afterFailure);
                if (afterFailure > beforeValue)
                {
                    if (RuntimeSupport.Log != null && Time.unscaledTime >= nextUpgradeWarning)
                    {
                        nextUpgradeWarning = Time.unscaledTime + 10;
                        RuntimeSupport.Log.LogWarning("Melhoria registrada; efeito nativo incompleto: " + e.GetType().Name);
                    }
                    RuntimeSupport.Status = "A melhoria foi registrada, mas o efeito nativo encontrou uma falha. Consulte o diagnóstico.";
                    return afterFailure - beforeValue;
                }
                throw;
            }
            int after; stats.TryGetValue(id, out after);
            // Clamped so that a lower reading never reports a negative gain.
            return Math.Max(0, after - beforeValue);
        }
        /// <summary>
        /// The administrative path. It accepts -100..100, 0 included, and skips the frame budget
        /// and send-pressure checks. It throws instead of returning 0, and syncs stats at once.
        /// </summary>
        public static void GrantUpgrade(PlayerAvatar player, string key, int amount)
        {
            RuntimeSupport.RequireHost();
            var index = Array.IndexOf(UpgradeKeys, key);
            var id = PlayerId(player);
            if (index < 0 || amount < -100 || amount > 100 || string.IsNullOrEmpty(id) || id == "0")
                throw new ArgumentException("Jogador ou melhoria indisponível.");
            if (!NativeUpgradeReadiness.IsReady(player))
                throw new InvalidOperationException("Aguarde o jogador terminar a carga e começar a se mover.");
            ApplyUpgradeNative(id, index, amount);
            SemiFunc.StatSyncAll();
        }

        /// <summary>
        /// Both sets are keyed by Steam id rather than avatar, so the choices survive the avatar
        /// being recreated in the same room.
        /// </summary>
        static void DrawPlayerAdministration(PlayerAvatar player)
        {
            var id = PlayerId(player);
            if (string.IsNullOrEmpty(id) || id == "0") return;
            // The toggle returns its new state on every draw, and the add or remove keeps the set
            // in step with it.
            if (HudTheme.Toggle(hiddenPlayers.Contains(id), "Invisível para inimigos",
                "Oculta este jogador da visão dos inimigos.", true)) hiddenPlayers.Add(id);
            else hiddenPlayers.Remove(id);
            var newValueProtection = HudTheme.Toggle(protectedPlayers.Contains(id), "Proteger contra dano",
                "Bloqueia o dano calculado na sua sala.", true);
            if (newValueProtection) protectedPlayers.Add(id); else protectedPlayers.Remove(id);
            if (newValueProtection)
                HudTheme.Hint("Danos calculados no computador do convidado continuam sob controle dele.");
        }

        /// <summary>
        /// Applying saves the floor for the selected attribute, turns the keep toggle on and then
        /// tries every ready player at once. Players still loading are only counted;
        /// TickAdministration raises them later. Saving 0 turns that attribute's floor off.
        /// </summary>
        static void DrawTeamUpgrades()
        {
            HudTheme.Section(UpgradeNames[selectedUpgrade], "Mínimo base: " + teamUpgradeFloors[selectedUpgrade].Value);
            GUILayout.BeginHorizontal();
            GUILayout.Label(L.T("Mínimo base"), GUILayout.Width(110));
            teamTarget = RuntimeSupport.TextField("minimoEquipe", teamTarget, 3, GUILayout.Width(75));
            HudTheme.Button("Aplicar à equipe", () =>
            {
                RuntimeSupport.RequireHost();
                // Rejects text that is not a number or lies outside 0..100 before anything is
                // saved.
                int value; if (!int.TryParse(teamTarget, out value) || value < 0 || value > 100)
                    throw new ArgumentException("Escolha um nível entre 0 e 100.");
                teamUpgradeFloors[selectedUpgrade].Value = value;
                futureTeamUpgrades.Value = true;
                var changed = false;
                var waiting = 0;
                foreach (var player in ConnectedPlayers())
                {
                    if (!NativeUpgradeReadiness.IsReady(player)) { waiting++; continue; }
                    changed |= EnsureTeamUpgrades(player);
                }
                if (changed) SemiFunc.StatSyncAll();
                RuntimeSupport.Status = waiting > 0
                    ? "Mínimo base salvo. " + waiting + " participante(s) aguardam terminar a carga e começar a se mover."
                    : "Mínimo base salvo. A equipe recebe os ajustes em pequenos lotes; níveis maiores são preservados.";
            }, true, true);
            GUILayout.EndHorizontal();
            // Turning this off stops further raising but removes nothing already granted.
            futureTeamUpgrades.Value = HudTheme.Toggle(futureTeamUpgrades.Value, "Manter mínimos da equipe",
                "Aplica estes pisos aos jogadores atuais e a quem entrar depois; separado dos consumíveis compartilhados.", true);
            HudTheme.Hint("Base de 0 a 100, antes dos consumíveis compartilhados. Os ganhos registrados somam à base; níveis maiores são preservados. Desligar não remove o que já foi concedido.");
        }

        static void ShutdownAdministration()
        {
            // The sets are cleared and the room reference set to null, so the next tick starts
            // with no per-room state.
            TeamUpgradeSharing.Shutdown();
            hiddenPlayers.Clear(); protectedPlayers.Clear(); arrivalProtection.Clear();
            administrationRoom = null;
        }
        static ConfigEntry<bool> Option(PersonalOption option)
        {
            switch (option)
            {
                case PersonalOption.Invincible: return invincible;
                case PersonalOption.Energy: return infiniteEnergy;
                case PersonalOption.Strength: return strongGrip;
                case PersonalOption.Reach: return longGrip;
                case PersonalOption.Invisible: return ignoreEnemies;
                default: return noTumble;
            }
        }
        public static bool OptionValue(PersonalOption option)
        {
            var value = Option(option);
            return value != null && value.Value;
        }
        /// <summary>
        /// Guests cannot change Strength or Invisible. Before Initialize the entries are null, so
        /// no option can change.
        /// </summary>
        public static bool CanChange(PersonalOption option)
        {
            return Option(option) != null && (RuntimeSupport.IsHost
                || (option != PersonalOption.Strength && option != PersonalOption.Invisible));
        }
        public static void ToggleOption(PersonalOption option)
        {
            if (CanChange(option)) Option(option).Value = !Option(option).Value;
        }

        /// <summary>
        /// Order matters: harmony must exist before InitializeAdministration patches HurtOther with
        /// it. When the ban list is parsed, blank pieces are skipped but the others are not
        /// trimmed; for example "a;;b; c" yields "a", "b" and " c".
        /// </summary>
        public static void Initialize(ConfigFile config, BepInEx.Logging.ManualLogSource log)
        {
            invincible = config.Bind("Jogador", "Invencivel", false, "Invencibilidade no seu personagem, inclusive como convidado.");
            infiniteEnergy = config.Bind("Jogador", "StaminaInfinitaEmPe", false, "Mantém sua stamina cheia, inclusive em pé.");
            strongGrip = config.Bind("Jogador", "ForcaAmpliada", false, "Amplia temporariamente sua força ao pegar objetos.");
            longGrip = config.Bind("Jogador", "AlcanceAmpliado", false, "Amplia o alcance ao pegar objetos.");
            ignoreEnemies = config.Bind("Jogador", "IgnoradoPelosInimigos", false, "Suspende a percepção dos inimigos sobre você.");
            noTumble = config.Bind("Jogador", "EvitarQuedas", false, "Evita que seu personagem entre no estado de queda.");
            bans = config.Bind("Sala", "JogadoresBloqueados", "", "Identificadores de jogadores bloqueados na sua sala, separados por ponto e vírgula.");
            foreach (var id in bans.Value.Split(';')) if (!string.IsNullOrWhiteSpace(id)) banned.Add(id);
            harmony = new Harmony("br.fensavel.repogeral.hosttools");
            harmony.Patch(AccessTools.Method(typeof(PlayerTumble), "TumbleSet"),
                prefix: new HarmonyMethod(typeof(HostTools), "BeforeTumble"));
            harmony.Patch(AccessTools.Method(typeof(SemiFunc), "PlayerVisionCheckPosition"),
                prefix: new HarmonyMethod(typeof(HostTools), "BeforeVisionCheck"));
            InitializeReach(log);
            InitializeAdministration(config);
        }

        public static void Tick()
        {
            TickAdministration();
            // The 0.3-second overrides below are renewed on every call, so they last only while
            // Tick keeps running.
            var local = RuntimeSupport.LocalPlayer;
            var controller = PlayerController.instance;
            if (local && controller && !SemiFunc.MenuLevel())
            {
                if (invincible.Value)
                {
                    var health = RuntimeSupport.Get<PlayerHealth>(local, "playerHealth");
                    if (health) health.InvincibleSet(.3f);
                }
                // Refills stamina to its starting value on every call, so it never drops.
                if (infiniteEnergy.Value) controller.EnergyCurrent = controller.EnergyStart;
                if (strongGrip.Value && RuntimeSupport.IsHost)
                {
                    var grabber = RuntimeSupport.Get<PhysGrabber>(local, "physGrabber");
                    if (grabber) grabber.OverrideGrabStrength(100, .3f);
                }
                // This switch changes enemy data, so the host alone drives it.
                if (ignoreEnemies.Value && RuntimeSupport.IsHost)
                    local.OverrideDisableEnemyInvestigate(.3f);
            }
            // The ban sweep runs only on the host, inside a Photon room, when the list is not
            // empty, and at most every 2 seconds.
            if (!RuntimeSupport.IsHost || banned.Count == 0 || Time.unscaledTime < nextBanPoll || !PhotonNetwork.InRoom) return;
            nextBanPoll = Time.unscaledTime + 2;
            foreach (var avatar in ConnectedPlayers())
                if (avatar && avatar != local && banned.Contains(SemiFunc.PlayerGetSteamID(avatar))) Kick(avatar);
        }
        /// <summary>
        /// In single player any live avatar counts. In multiplayer the owner must be active, and
        /// the current room must return that same Player object for its actor number.
        /// </summary>
        internal static bool IsConnectedPlayer(PlayerAvatar avatar)
        {
            if (!avatar) return false;
            if (!SemiFunc.IsMultiplayer()) return true;
            if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null) return false;
            var view = avatar.GetComponent<PhotonView>();
            var owner = view ? view.Owner : null;
            return owner != null && !owner.IsInactive
                && PhotonNetwork.CurrentRoom.GetPlayer(owner.ActorNumber, false) == owner;
        }
        /// <summary>
        /// Removes duplicates by owner actor number online, or by instance id offline, and keeps
        /// the last entry in PlayerList for each. With no GameDirector it returns an empty array.
        /// </summary>
        internal static PlayerAvatar[] ConnectedPlayers()
        {
            var director = GameDirector.instance;
            if (!director || director.PlayerList == null) return new PlayerAvatar[0];
            return director.PlayerList.Where(IsConnectedPlayer)
                .GroupBy(p => SemiFunc.IsMultiplayer() ? p.GetComponent<PhotonView>().OwnerActorNr : p.GetInstanceID())
                .Select(group => group.Last()).ToArray();
        }
        static void Kick(PlayerAvatar avatar)
        {
            RuntimeSupport.RequireHost();
            var view = avatar.GetComponent<PhotonView>();
            // The host's own view, a missing view or a view without an owner returns silently. A
            // missing NetworkManager throws instead.
            if (!view || view.IsMine || view.Owner == null) return;
            if (!NetworkManager.instance) throw new InvalidOperationException("Rede ainda não disponível.");
            NetworkManager.instance.KickPlayer(view.Owner);
        }
        /// <summary>
        /// The ban list is written, sorted, before the kick, so the ban is kept even if Kick
        /// throws. Because banned is a set, banning the same id twice changes nothing.
        /// </summary>
        static void Ban(PlayerAvatar avatar)
        {
            RuntimeSupport.RequireHost();
            var id = SemiFunc.PlayerGetSteamID(avatar);
            if (string.IsNullOrEmpty(id) || id == "0") throw new InvalidOperationException("Identidade do jogador ainda não disponível.");
            banned.Add(id);
            bans.Value = string.Join(";", banned.OrderBy(x => x).ToArray());
            Kick(avatar);
        }
        /// <summary>
        /// Checks run in this order: host, avatar present, alive and enabled, finite destination,
        /// ready in the Photon room. A tumbling body is brought out of tumble first. The avatar is
        /// then respawned at the target with its current rotation, the tumble physics body is moved
        /// 0.3 units above it, and 2 seconds of arrival protection start.
        /// </summary>
        public static void Teleport(PlayerAvatar avatar, Vector3 position)
        {
            RuntimeSupport.RequireHost();
            if (!avatar) throw new InvalidOperationException("Jogador desconectado.");
            if (!avatar.isActiveAndEnabled || RuntimeSupport.Get<bool>(avatar, "deadSet") || RuntimeSupport.Get<bool>(avatar, "isDisabled"))
                throw new InvalidOperationException("Jogador morto ou indisponível. Use Reviver primeiro.");
            // A NaN or infinite coordinate in any axis is rejected before anything moves.
            if (new[] { position.x, position.y, position.z }.Any(v => float.IsNaN(v) || float.IsInfinity(v)))
                throw new ArgumentException("O destino do teleporte não é válido.");
            if (SemiFunc.IsMultiplayer())
            {
                var view = avatar.GetComponent<PhotonView>();
                if (!PhotonNetwork.InRoom || !view || view.ViewID == 0
                    || view.Owner == null || PhotonNetwork.CurrentRoom.GetPlayer(view.OwnerActorNr, false) == null)
                    throw new InvalidOperationException("O jogador não está pronto na sala atual.");
            }
            var tumble = RuntimeSupport.Get<PlayerTumble>(avatar, "tumble");
            // Tumbling is read from both the avatar and its tumble component; either one counts.
            var falling = RuntimeSupport.Get<bool>(avatar, "isTumbling") || (tumble && RuntimeSupport.Get<bool>(tumble, "isTumbling"));
            PhysGrabObject grabbable = null;
            if (falling)
            {
                grabbable = tumble ? RuntimeSupport.Get<PhysGrabObject>(tumble, "physGrabObject") : null;
                // A tumbling player can only be moved when the tumble body and its rigidbody
                // exist.
                if (!tumble || !grabbable || !grabbable.rb) throw new InvalidOperationException("O corpo do jogador ainda não está pronto para ser movido.");
                tumble.TumbleSet(false, false, true);
            }
            var rotation = avatar.transform.rotation;
            avatar.Spawn(position, rotation, false);
            if (grabbable) grabbable.Teleport(position + Vector3.up * .3f, rotation);
            ProtectTeleport(avatar);
            RuntimeSupport.Status = "Jogador movido: " + RuntimeSupport.PlayerName(avatar) + ".";
        }

        public static void DrawSelf()
        {
            GUILayout.BeginHorizontal();
            GUILayout.BeginVertical(GUILayout.ExpandWidth(true));
            HudTheme.Section("Proteção e fôlego");
            invincible.Value = HudTheme.Toggle(invincible.Value, "Invencível");
            infiniteEnergy.Value = HudTheme.Toggle(infiniteEnergy.Value, "Fôlego infinito", "Também em pé ou correndo.");
            GUILayout.EndVertical();
            GUILayout.Space(16);
            GUILayout.BeginVertical(GUILayout.ExpandWidth(true));
            HudTheme.Section("Alcance e equilíbrio");
            longGrip.Value = HudTheme.Toggle(longGrip.Value, "Pegar de longe", "Amplia o alcance do agarrador.");
            noTumble.Value = HudTheme.Toggle(noTumble.Value, "Evitar quedas", "Impede cambalhotas involuntárias.");
            GUILayout.EndVertical();
            GUILayout.EndHorizontal();
            // Guests see only the four local toggles; the room powers need host status and an open
            // foldout.
            if (!RuntimeSupport.IsHost || !HudTheme.Foldout("personagem.sala", "Poderes da sua sala")) return;
            strongGrip.Value = HudTheme.Toggle(strongGrip.Value, "Superforça", "Erga objetos mais pesados.", RuntimeSupport.IsHost);
            ignoreEnemies.Value = HudTheme.Toggle(ignoreEnemies.Value, "Invisível à IA", "Oculta você da visão; os inimigos ainda podem ouvir.", RuntimeSupport.IsHost);
            HudTheme.Button("Voltar ao caminhão", () =>
            {
                // If the local avatar is not found, avatar is null and Teleport throws "Jogador
                // desconectado".
                var avatar = RuntimeSupport.Find<PlayerAvatar>().FirstOrDefault(p => p == RuntimeSupport.LocalPlayer);
                RuntimeSupport.Find<ExtractionPoint>().FirstOrDefault();
                var generator = LevelGenerator.Instance;
                if (!generator || !generator.LevelPathTruck) throw new InvalidOperationException("Caminhão ainda não disponível.");
                // The destination is the truck path point raised by 1 unit.
                Teleport(avatar, generator.LevelPathTruck.transform.position + Vector3.up);
            }, RuntimeSupport.IsHost && RuntimeSupport.LocalPlayer);
        }

        /// <summary>
        /// Guests see only a notice. The tabs are 0 for player actions, 1 for the team and 2 for
        /// bans. The player list is sorted by name.
        /// </summary>
        public static void DrawPanel()
        {
            if (!RuntimeSupport.IsHost)
            {
                HudTheme.Empty("Administração da sala", "Hospede sua própria sala para gerenciar jogadores e equipe.");
                return;
            }
            administrationTab = HudTheme.Tabs(administrationTab, new[] { "Jogador", "Equipe", "Bloqueios" });
            var players = ConnectedPlayers().OrderBy(RuntimeSupport.PlayerName).ToArray();
            // Clears the selection and any armed confirmation once the selected player
            // disconnects.
            if (selected && !players.Contains(selected)) { selected = null; confirm = ""; }

            if (administrationTab == 2)
            {
                HudTheme.Section("Entradas bloqueadas", "Os bloqueios continuam nas próximas sessões.");
                if (banned.Count == 0) HudTheme.Empty("Nenhum jogador bloqueado", "Use Bloquear entrada na aba Jogador quando precisar.");
                // Loops over a copy, so an unban that removes from banned cannot break the loop.
                // The unban writes ids in set order, while Ban writes them sorted.
                foreach (var id in banned.ToArray())
                {
                    GUILayout.BeginHorizontal();
                    GUILayout.Label(id);
                    HudTheme.Button("Permitir entrada", () =>
                    {
                        banned.Remove(id);
                        bans.Value = string.Join(";", banned.ToArray());
                    }, true);
                    GUILayout.EndHorizontal();
                }
                return;
            }

            if (administrationTab == 1)
            {
                HudTheme.Section("Toda a equipe", players.Length + " jogadores conectados.");
                GUILayout.BeginHorizontal();
                HudTheme.Button("Curar equipe", () =>
                {
                    foreach (var player in players)
                    {
                        var health = RuntimeSupport.Get<PlayerHealth>(player, "playerHealth");
                        if (health) health.HealOther(10000, true);
                    }
                }, true, true);
                HudTheme.Button("Trazer até mim", () =>
                {
                    var offset = 0;
                    // Players are lined up along the world x axis: the first one 1.3 units from
                    // the host, the second 2.6, and so on.
                    foreach (var player in players.Where(p => p != RuntimeSupport.LocalPlayer))
                        Teleport(player, RuntimeSupport.LocalPlayer.transform.position + Vector3.right * (++offset * 1.3f));
                }, RuntimeSupport.LocalPlayer);
                GUILayout.EndHorizontal();
                HudTheme.Hint("Para escolher quem recebe os consumíveis, abra a aba Melhorias acima.");
                if (HudTheme.Foldout("equipe.minimos", "Ajustar mínimos da equipe"))
                {
                    HudTheme.Section("Mínimos base", "Escolha o atributo. Consumíveis compartilhados são somados à base.");
                    selectedUpgrade = GUILayout.SelectionGrid(selectedUpgrade, L.A(UpgradeNames), 3);
                    DrawTeamUpgrades();
                }
                return;
            }

            GUILayout.BeginHorizontal();
            GUILayout.BeginVertical(GUILayout.Width(300));
            HudTheme.Section(players.Length + " na sala");
            HudTheme.Hint("Buscar pelo nome");
            search = RuntimeSupport.TextField("jogador", search);
            // Case-insensitive substring match; an empty search matches every name.
            var shown = players.Where(p => RuntimeSupport.PlayerName(p).IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0).ToArray();
            if (shown.Length == 0) HudTheme.Empty("Nenhum resultado", "Tente outro nome ou limpe a busca.");
            else
            {
                playerListScroll = GUILayout.BeginScrollView(playerListScroll,
                    GUILayout.Height(Mathf.Min(302, shown.Length * 44 + 8)));
                try
                {
                    // Passing -1 when the selected player is filtered out leaves no row
                    // highlighted.
                    var index = GUILayout.SelectionGrid(Array.IndexOf(shown, selected),
                        shown.Select(p => RuntimeSupport.PlayerName(p) + (p == RuntimeSupport.LocalPlayer ? L.T(" (você)") : "")
                            + (PlayerState.IsDead(p) ? L.T(" · Caído") : "")).ToArray(), 1);
                    if (index >= 0 && index < shown.Length && selected != shown[index])
                    { selected = shown[index]; confirm = ""; }
                }
                finally { GUILayout.EndScrollView(); }
            }
            HudTheme.Hint("Jogadores caídos também aparecem na lista.");
            GUILayout.EndVertical();
            GUILayout.Space(16);
            GUILayout.BeginVertical(GUILayout.ExpandWidth(true));
            // This early return closes the vertical and horizontal groups opened above before
            // leaving.
            if (!selected) { HudTheme.Empty("Escolha alguém", "Selecione um nome para abrir as ações."); GUILayout.EndVertical(); GUILayout.EndHorizontal(); return; }
            var health = RuntimeSupport.Get<PlayerHealth>(selected, "playerHealth");
            HudTheme.Section(RuntimeSupport.PlayerName(selected), health ? "Vida " + RuntimeSupport.Get<int>(health, "health") + " / " + RuntimeSupport.Get<int>(health, "maxHealth") : null);
            GUILayout.BeginHorizontal();
            // Enabled only when a PlayerHealth was found, so the lambda never runs with a null
            // health.
            HudTheme.Button("Curar", () => { health.HealOther(10000, true); RuntimeSupport.Status = "Cura solicitada pelo anfitrião."; }, health, true);
            // Enabled only while the selected avatar reports isDisabled.
            HudTheme.Button("Reviver", () => selected.Revive(false), RuntimeSupport.Get<bool>(selected, "isDisabled"), true);
            GUILayout.EndHorizontal();

            playerActionTab = HudTheme.Tabs(playerActionTab, new[] { "Mover", "Proteções", "Atributos", "Moderação" });
            if (playerActionTab == 0)
            {
                GUILayout.BeginHorizontal();
                // Both moves place the mover 1.5 units along the other avatar's local right axis.
                HudTheme.Button("Ir até jogador", () => Teleport(RuntimeSupport.LocalPlayer, selected.transform.position + selected.transform.right * 1.5f), RuntimeSupport.LocalPlayer);
                HudTheme.Button("Trazer até mim", () => Teleport(selected, RuntimeSupport.LocalPlayer.transform.position + RuntimeSupport.LocalPlayer.transform.right * 1.5f), RuntimeSupport.LocalPlayer);
                GUILayout.EndHorizontal();
                HudTheme.Button("Levar ao caminhão", () =>
                {
                    if (!LevelGenerator.Instance || !LevelGenerator.Instance.LevelPathTruck) throw new InvalidOperationException("Caminhão indisponível.");
                    Teleport(selected, LevelGenerator.Instance.LevelPathTruck.transform.position + Vector3.up);
                }, LevelGenerator.Instance && LevelGenerator.Instance.LevelPathTruck);
            }
            if (playerActionTab == 1) DrawPlayerAdministration(selected);
            if (playerActionTab == 2)
            {
                selectedUpgrade = GUILayout.SelectionGrid(selectedUpgrade, L.A(UpgradeNames), 2);
                GUILayout.BeginHorizontal();
                GUILayout.Label(L.T("Quantidade"), GUILayout.Width(100));
                upgradeAmount = RuntimeSupport.TextField("melhoria", upgradeAmount, 4, GUILayout.Width(70));
                HudTheme.Button("Aplicar melhoria", () => ApplyUpgrade(selected), true, true);
                GUILayout.EndHorizontal();
                HudTheme.Hint("Edição administrativa: de −100 a 100 níveis. Para destinar consumíveis comprados, use a aba Melhorias.");
            }
            if (playerActionTab == 3)
            {
                GUILayout.BeginHorizontal();
                // Kick and ban need a second click and are disabled for the host's own entry and
                // outside a Photon room.
                HudTheme.Button(confirm == "expulsar" ? "Confirmar expulsão" : "Expulsar", () => Confirm("expulsar", () => Kick(selected)),
                    selected != RuntimeSupport.LocalPlayer && PhotonNetwork.InRoom, false, true);
                HudTheme.Button(confirm == "bloquear" ? "Confirmar bloqueio" : "Bloquear entrada", () => Confirm("bloquear", () => Ban(selected)),
                    selected != RuntimeSupport.LocalPlayer && PhotonNetwork.InRoom, false, true);
                GUILayout.EndHorizontal();
                // Elimination also needs a second click but stays enabled for any selected player,
                // the host included.
                HudTheme.Button(confirm == "eliminar" ? "Confirmar eliminação" : "Eliminar jogador", () => Confirm("eliminar", () => selected.PlayerDeath(-1)), true, false, true);
                if (confirm != "") HudTheme.Notice("Clique novamente para confirmar: " + confirm + ".", true);
                else HudTheme.Hint("Estas ações pedem um segundo clique. Bloquear também impede futuras entradas.");
            }
            GUILayout.EndVertical();
            GUILayout.EndHorizontal();
        }
        /// <summary>
        /// The first click arms the action and the second click on the same action runs it.
        /// Clicking a different action re-arms that one instead, and changing the selection resets
        /// it.
        /// </summary>
        static void Confirm(string action, Action operation)
        {
            if (confirm != action) { confirm = action; return; }
            confirm = ""; operation();
        }
        static void ApplyUpgrade(PlayerAvatar avatar)
        {
            RuntimeSupport.RequireHost();
            int amount;
            // The -100..100 range is checked here and again in GrantUpgrade.
            if (!int.TryParse(upgradeAmount, out amount) || amount < -100 || amount > 100)
                throw new ArgumentException("Use uma quantidade de -100 a 100.");
            GrantUpgrade(avatar, UpgradeKeys[selectedUpgrade], amount);
            RuntimeSupport.Status = "Melhoria registrada e sincronizada.";
        }
        /// <summary>
        /// Harmony prefix on TumbleSet. The original still runs, but for the local player's tumble
        /// the requested state is forced to false while the toggle is on.
        /// </summary>
        static void BeforeTumble(PlayerTumble __instance, ref bool _isTumbling)
        {
            if (noTumble.Value && __instance.playerAvatar == RuntimeSupport.LocalPlayer) _isTumbling = false;
        }
        /// <summary>
        /// Harmony prefix. On the host, the local player with ignoreEnemies on, or any hidden id,
        /// makes the vision check return false and skips the original. On guests the original
        /// always runs.
        /// </summary>
        static bool BeforeVisionCheck(PlayerAvatar _player, ref bool __result)
        {
            if (RuntimeSupport.IsHost && _player && ((ignoreEnemies.Value && _player == RuntimeSupport.LocalPlayer)
                || HiddenFromEnemies(_player)))
            {
                __result = false; return false;
            }
            return true;
        }
        /// <summary>
        /// Both transpilers share one Harmony instance. If either throws because the IL no longer
        /// has the expected shape, the whole instance is unpatched so no half-applied reach is
        /// left, and reachAvailable stays false.
        /// </summary>
        static void InitializeReach(BepInEx.Logging.ManualLogSource log)
        {
            try
            {
                reachHarmony = new Harmony("br.fensavel.repogeral.grabreach");
                reachHarmony.Patch(AccessTools.Method(typeof(PhysGrabber), "RayCheck"),
                    transpiler: new HarmonyMethod(typeof(HostTools), "ExtendObjectQuery"));
                reachHarmony.Patch(AccessTools.Method(typeof(PhysGrabber), "PhysGrabLogic"),
                    transpiler: new HarmonyMethod(typeof(HostTools), "ExtendReleaseCheck"));
                reachAvailable = true;
            }
            catch (Exception error)
            {
                if (reachHarmony != null) reachHarmony.UnpatchSelf();
                reachHarmony = null; reachAvailable = false;
                if (log != null) log.LogError("Alcance ampliado indisponível nesta versão: " + error);
            }
        }
        /// <summary>
        /// Raises the range only for the local grabber with the toggle on, and never lowers it.
        /// Example: 4 becomes 50, while 60 stays 60.
        /// </summary>
        private static float EffectiveGripRange(float original, bool isLocal, bool enabled)
        {
            if (!isLocal || !enabled) return original;
            return Math.Max(original, 50f);
        }
        static float ReadObjectRange(PhysGrabber grabber)
        {
            return EffectiveGripRange(grabber.grabRange, grabber.isLocal,
                reachAvailable && longGrip != null && longGrip.Value);
        }
        /// <summary>
        /// Stands in for Physics.Raycast in RayCheck. The transpiler pushes the PhysGrabber as an
        /// extra last argument, and every other argument passes through unchanged.
        /// </summary>
        static bool ObjectRaycast(Vector3 origin, Vector3 direction, out RaycastHit hit,
            float distance, int layerMask, QueryTriggerInteraction triggers, PhysGrabber grabber)
        {
            var reachDistance = grabber.isLocal && reachAvailable && longGrip != null && longGrip.Value
                ? Math.Max(distance, ReadObjectRange(grabber)) : distance;
            return Physics.Raycast(origin, direction, out hit, reachDistance, layerMask, triggers);
        }
        /// <summary>
        /// Expects exactly two grabRange reads and two Raycast calls, ordered ray0 &lt; read0 &lt;
        /// read1 &lt; ray1, with a conditional branch right after the first read. Anything else
        /// throws. The first read is rerouted through ReadObjectRange and the first raycast through
        /// ObjectRaycast.
        /// </summary>
        static IEnumerable<CodeInstruction> ExtendObjectQuery(IEnumerable<CodeInstruction> instructions)
        {
            // Each instruction is copied, so the edits below do not change the incoming list.
            var code = instructions.Select(c => new CodeInstruction(c)).ToList();
            var range = AccessTools.Field(typeof(PhysGrabber), "grabRange");
            var ray = AccessTools.Method(typeof(Physics), "Raycast", new[] {
                typeof(Vector3), typeof(Vector3), typeof(RaycastHit).MakeByRefType(), typeof(float),
                typeof(int), typeof(QueryTriggerInteraction)});
            var rangeReads = code.Select((c, i) => new { c, i })
                .Where(x => x.c.opcode == OpCodes.Ldfld && Equals(x.c.operand, range)).Select(x => x.i).ToArray();
            var rayCalls = code.Select((c, i) => new { c, i })
                .Where(x => x.c.opcode == OpCodes.Call && Equals(x.c.operand, ray)).Select(x => x.i).ToArray();
            if (range == null || ray == null || rangeReads.Length != 2 || rayCalls.Length != 2
                || rayCalls[0] >= rangeReads[0] || rangeReads[0] >= rangeReads[1]
                || rangeReads[1] >= rayCalls[1] || rangeReads[0] + 1 >= code.Count
                || code[rangeReads[0] + 1].opcode.FlowControl != FlowControl.Cond_Branch)
                throw new InvalidOperationException("Consulta nativa de alcance alterada; adaptação cancelada.");
            // ldfld takes the grabber off the stack and pushes a float. The static call with a
            // PhysGrabber parameter does the same, so the stack layout is unchanged.
            code[rangeReads[0]].opcode = OpCodes.Call;
            code[rangeReads[0]].operand = AccessTools.Method(typeof(HostTools), "ReadObjectRange");
            var call = code[rayCalls[0]];
            // The inserted load takes over the call's labels and exception blocks, so any jump
            // that targeted the call now first pushes the grabber that ObjectRaycast expects.
            var loadGrabber = new CodeInstruction(OpCodes.Ldarg_0) { labels = call.labels, blocks = call.blocks };
            call.labels = new List<System.Reflection.Emit.Label>();
            call.blocks = new List<ExceptionBlock>();
            call.operand = AccessTools.Method(typeof(HostTools), "ObjectRaycast");
            code.Insert(rayCalls[0], loadGrabber);
            return code;
        }
        /// <summary>
        /// Expects exactly one grabRange read in PhysGrabLogic and reroutes it through
        /// ReadObjectRange, so the release distance matches the extended reach. Any other count
        /// throws.
        /// </summary>
        static IEnumerable<CodeInstruction> ExtendReleaseCheck(IEnumerable<CodeInstruction> instructions)
        {
            var code = instructions.Select(c => new CodeInstruction(c)).ToList();
            var range = AccessTools.Field(typeof(PhysGrabber), "grabRange");
            var reads = code.Where(c => c.opcode == OpCodes.Ldfld && Equals(c.operand, range)).ToArray();
            if (range == null || reads.Length != 1)
                throw new InvalidOperationException("Verificação nativa de soltura alterada; adaptação cancelada.");
            reads[0].opcode = OpCodes.Call;
            reads[0].operand = AccessTools.Method(typeof(HostTools), "ReadObjectRange");
            return code;
        }
        /// <summary>
        /// The selection is cleared and per-room state dropped first. The reach patches are then
        /// removed and the reach flag turned off, and finally the main patches are removed.
        /// </summary>
        public static void Shutdown()
        {
            selected = null; ShutdownAdministration();
            reachAvailable = false;
            if (reachHarmony != null) reachHarmony.UnpatchSelf(); reachHarmony = null;
            if (harmony != null) harmony.UnpatchSelf();
        }
    }
}
