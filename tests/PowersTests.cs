/*
 * These xUnit tests drive the plugin's F8 menu through the PluginTest helpers and check the game
 * state each menu action changes. Run sends scripted commands such as "level", "host", "guest",
 * "hit" and "frames", Click presses a control by its label, and Screen, "config" and "controls"
 * expose what the menu shows, what settings were saved and which buttons are enabled. Each test
 * builds a session, opens a menu path, clicks, then advances frames so effects that are applied
 * every frame have run before the asserts. The three classes cover personal and room powers, host
 * administration over one guest, and diagnostics captures with the generation log.
 */
using System.IO;
using System.Linq;
using GameStandIn;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace RepoGeral.Tests
{
    /// <summary>G5: player powers (page "Meu personagem", tab "Poderes").</summary>
    public class PowersTests : PluginTest
    {
        /// <summary>
        /// The two frames after F8 give the menu time to appear before the first Click looks up a
        /// label.
        /// </summary>
        void OpenPowers() { Run("key F8", "frames 2"); Click("Você"); Click("Meu personagem"); Click("Poderes"); }
        /// <summary>
        /// The room section sits under the same tab; the guest test checks that its entry is absent
        /// for a guest.
        /// </summary>
        void RoomPowers() { OpenPowers(); Click("Poderes da sua sala"); }
        /// <summary>
        /// Read again on every access, so after JoinAsGuest it returns whatever GameHost.Local is
        /// at that moment.
        /// </summary>
        static PlayerAvatar Local => GameHost.Local;

        [Fact]
        public void InvencivelKeepsTheLocalPlayerFromBeingHurt()
        {
            // The power is switched on and given two frames before the 30-point hit, so a health
            // of 100 shows the hit was ignored.
            Run("level"); OpenPowers(); Click("Invencível"); Run("frames 2");
            Run("hit me 30");
            Assert.Equal(100, Local.playerHealth.health);
            Assert.Contains("Invencivel = true", Run("config"));
        }

        [Fact]
        public void FolegoInfinitoRefillsStamina()
        {
            Run("level"); OpenPowers(); Click("Fôlego infinito");
            // Stamina is drained after the power is enabled, so the refill seen two frames later
            // cannot come from the click itself.
            PlayerController.instance.EnergyCurrent = 3;
            Run("frames 2");
            Assert.Equal(PlayerController.instance.EnergyStart, PlayerController.instance.EnergyCurrent);
        }

        [Fact]
        public void PegarDeLongeGrabsAnObjectFifteenMetresAway()
        {
            // Escape closes the menu, and the 20 frames let the game take input again before
            // TryGrabFar aims and clicks.
            Run("level"); OpenPowers(); Click("Pegar de longe"); Run("key Escape", "frames 20");
            Assert.True(TryGrabFar());
        }

        [Fact]
        public void WithoutReachAFarObjectIsOutOfRange()
        {
            Run("level", "frames 2");
            // This control case makes the same attempt without the power; its failure shows that
            // 15 m is beyond the default reach.
            Assert.False(TryGrabFar());
        }

        /// <summary>
        /// Returns true only if the grabber ends up holding exactly the object it moved, not any
        /// other object.
        /// </summary>
        bool TryGrabFar()
        {
            // Takes the first valuable in no set order, so any valuable will do; First throws if
            // the level has none.
            PhysGrabObject target = Object.FindObjectsByType<ValuableObject>(FindObjectsSortMode.None).First().physGrabObject;
            // The offset is in world axes rather than relative to where the player faces: 1.6 up
            // and 15 back along Z.
            Vector3 at = Local.transform.position + new Vector3(0f, 1.6f, -15f);
            // Kinematic keeps physics from moving the object, and setting both the transform and
            // the rigidbody puts the body at the target at once.
            target.rb.isKinematic = true; target.transform.position = at; target.rb.position = at;
            PlayerController.instance.AimAt(at); Run("frames 1");
            // The button is held for three frames and then released; the result is read after the
            // release call.
            InputHost.MousePress(0); Run("frames 3");
            InputHost.MouseRelease(0);
            return Local.physGrabber.grabbedPhysGrabObject == target;
        }

        [Fact]
        public void EvitarQuedasKeepsOnlyTheLocalPlayerStanding()
        {
            // A second player is needed so the test can show that the same hit affects the guest
            // but not the host.
            Run("host Sala", "guest Bob", "level"); OpenPowers(); Click("Evitar quedas"); Run("frames 2");
            Run("hit me", "hit Bob");
            PlayerAvatar bob = GameHost.FindGuest("Bob").Avatar;
            Assert.False(Local.isTumbling);
            Assert.True(bob.isTumbling);
        }

        [Fact]
        public void SuperforcaLiftsAHeavyObjectWithoutOvercharge()
        {
            Run("level"); RoomPowers(); Click("Superforça"); Run("key Escape", "frames 20");
            PhysGrabObject heavy = Object.FindObjectsByType<ValuableObject>(FindObjectsSortMode.None).First().physGrabObject;
            // The chained assignment gives the rigidbody and the transform the same point, 1 up
            // and 2 back, for a 25-unit mass.
            heavy.rb.mass = 25f; heavy.transform.position = heavy.rb.position = Local.transform.position + new Vector3(0f, 1f, -2f);
            PlayerController.instance.AimAt(heavy.transform.position); Run("frames 1");
            // The press is paired with a direct GrabObject call, then 60 frames pass; the
            // overcharge has to stay exactly zero for the whole hold.
            InputHost.MousePress(0); Local.physGrabber.GrabObject(heavy); Run("frames 60");
            Assert.True(Local.physGrabber.grabbed);
            Assert.Equal(0f, Local.physGrabber.physGrabBeamOverCharge);
        }

        [Fact]
        public void InvisivelAIaHidesTheHostFromEnemies()
        {
            Run("level", "frames 2");
            EnemyVision vision = Object.FindObjectsByType<EnemyVision>(FindObjectsSortMode.None).First();
            // The enemy is placed 3 m in front of the player and turned to face back at the
            // player, so it should see the host.
            vision.Enemy.EnemyTeleported(Local.transform.position + Local.transform.forward * 3f);
            vision.transform.rotation = Quaternion.LookRotation(-Local.transform.forward);
            Run("frames 10");
            // The enemy must target the host before the power is switched on, so the later null
            // comes from the power.
            Assert.Equal(Local, vision.TargetPlayer);
            RoomPowers(); Click("Invisível à IA"); Run("frames 10");
            Assert.Null(vision.TargetPlayer);
            Assert.True(Local.EnemyInvestigateDisabled);
        }

        [Fact]
        public void VoltarAoCaminhaoPutsTheHostOnTheTruckPoint()
        {
            Run("level");
            Vector3 truck = LevelGenerator.Instance.LevelPathTruck.transform.position;
            // Spawning 25 m away along X makes the later distance check mean a real move, not
            // staying in place.
            Local.Spawn(truck + new Vector3(25f, 0f, 0f), Quaternion.identity, false);
            RoomPowers(); Click("Voltar ao caminhão");
            // The expected point is one unit above the truck marker, within 0.1.
            Assert.True(Vector3.Distance(truck + Vector3.up, Local.transform.position) < 0.1f);
        }

        [Fact]
        public void WithoutATruckVoltarAoCaminhaoOnlyTellsSo()
        {
            // The arena command gives a level with no truck, so the power has nowhere to send the
            // player.
            Run("arena"); Vector3 before = Local.transform.position;
            RoomPowers(); Click("Voltar ao caminhão");
            Assert.Contains("Caminhão ainda não disponível.", Screen);
            // A 1 m tolerance is used instead of equality; the player only has to stay roughly
            // where they were.
            Assert.True(Vector3.Distance(before, Local.transform.position) < 1f);
        }

        [Fact]
        public void AGuestNeitherSeesNorGetsTheRoomPowers()
        {
            // The host enables the room power and returns to the menu before rejoining as a guest.
            Run("level"); RoomPowers(); Click("Superforça"); Run("key Escape", "menu");
            JoinAsGuest();
            OpenPowers();
            Assert.DoesNotContain("Poderes da sua sala", Screen);
            Run("key Escape", "frames 20");
            // The third entry of ValuablePaths is spawned 2 m behind, so the grab uses a fresh
            // object rather than one from the level.
            PhysGrabObject heavy = Object.Instantiate(Resources.Load<GameObject>(GameHost.ValuablePaths[2]), Local.transform.position + new Vector3(0f, 1f, -2f), Quaternion.identity).GetComponent<PhysGrabObject>();
            PlayerController.instance.AimAt(heavy.transform.position); Run("frames 1");
            InputHost.MousePress(0); Local.physGrabber.GrabObject(heavy); Run("frames 60");
            // Overcharge still builds for the guest, yet the saved ForcaAmpliada setting stays
            // true: the setting persists but is not applied to a guest.
            Assert.True(Local.physGrabber.physGrabBeamOverCharge > 0f);
            Assert.Contains("ForcaAmpliada = true", Run("config"));
        }
    }

    /// <summary>G5: administration on page "Pessoas" (host, with the guest Bob).</summary>
    public class AdminPowersTests : PluginTest
    {
        static PlayerAvatar Local => GameHost.Local;
        /// <summary>
        /// Looked up on each access; BobId is the key used in the StatsManager upgrade
        /// dictionaries.
        /// </summary>
        static Guest BobGuest => GameHost.FindGuest("Bob");
        static PlayerAvatar Bob => BobGuest.Avatar;
        static string BobId => BobGuest.SteamId;

        /// <summary>Host with Bob in a level; a loading Bob has his avatar in place but has not announced his voice yet.</summary>
        void People(string subTab = "Jogador", bool bobLoading = false, string level = "level")
        {
            Run("host Sala", "guest Bob");
            if (!bobLoading) Run(level);
            else
            {
                // Starting the level change directly, instead of the "level" command, lets the
                // guest be stalled after loading but before he moves.
                RunManager.instance.ChangeLevel(false, false, RunManager.ChangeLevelType.RunLevel);
                // The guest is first awaited with a limit of 3000, then stalled, and only then
                // does the host wait for its own level.
                GameHost.RunUntil(() => BobGuest.Loaded, 3000); Run("stall Bob"); GameHost.WaitLevel();
            }
            Run("key F8", "frames 2");
            Click("Sala"); Click("Pessoas"); Click("Pessoas"); Click(subTab);
        }
        /// <summary>
        /// Always uses the "Jogador" sub-tab and the default level, with the chosen player and
        /// action tab.
        /// </summary>
        void OpenBob(string actionTab, bool bobLoading = false) { People("Jogador", bobLoading); Click("Bob"); Click(actionTab); }

        [Fact]
        public void CurarHealsTheChosenPlayerAndCurarEquipeEveryone()
        {
            OpenBob("Mover");
            // Health is lowered to 40 first so that reaching 100 proves the heal, not the starting
            // value.
            Bob.playerHealth.health = 40; Click("Curar");
            Assert.Equal(100, Bob.playerHealth.health);
            Bob.playerHealth.health = 40; Local.playerHealth.health = 50;
            // The team heal must raise both players, including the host at 50.
            Click("Equipe"); Click("Curar equipe");
            Assert.Equal(100, Bob.playerHealth.health);
            Assert.Equal(100, Local.playerHealth.health);
        }

        [Fact]
        public void ReviverBringsADeadPlayerBack()
        {
            OpenBob("Mover");
            // Two frames let the death settle before Reviver is pressed.
            Bob.PlayerDeath(-1); Run("frames 2");
            Click("Reviver");
            Assert.False(Bob.isDisabled);
            Assert.True(Bob.playerHealth.health > 0);
        }

        [Fact]
        public void TrazerAteMimMovesTheGuestBesideTheHost()
        {
            OpenBob("Mover");
            Click("Trazer até mim");
            // The expected spot is 1.5 units to the host's right, within 0.1.
            Assert.True(Vector3.Distance(Local.transform.position + Local.transform.right * 1.5f, Bob.transform.position) < 0.1f);
            Assert.Contains("Jogador movido: Bob.", Screen);
        }

        [Fact]
        public void ADeadPlayerCannotBeMovedAndOnlyADisabledOneRevived()
        {
            OpenBob("Mover");
            // While the guest is alive Reviver is disabled; "controls" lists each button with its
            // state.
            Assert.Contains("[Button] Reviver {disabled}", Run("controls"));
            Bob.PlayerDeath(-1); Run("frames 2");
            Vector3 before = Bob.transform.position;
            Click("Trazer até mim");
            Assert.Contains("Jogador morto ou indisponível. Use Reviver primeiro.", Screen);
            // Exact equality: a refused move must not change the position at all.
            Assert.Equal(before, Bob.transform.position);
        }

        [Fact]
        public void InvisivelParaInimigosHidesOnlyThatPlayer()
        {
            OpenBob("Proteções");
            Bob.transform.position = Local.transform.position + new Vector3(10f, 0f, 0f);
            EnemyVision vision = Object.FindObjectsByType<EnemyVision>(FindObjectsSortMode.None).First();
            // The guest is 10 m along X from the host and the enemy 3 m beyond him, looking toward
            // -X, so it sees the guest first.
            vision.Enemy.EnemyTeleported(Bob.transform.position + new Vector3(3f, 0f, 0f));
            vision.transform.rotation = Quaternion.LookRotation(Vector3.left);
            Run("frames 10");
            Assert.Equal(Bob, vision.TargetPlayer);
            Click("Invisível para inimigos"); Run("frames 40");
            // After 40 frames the enemy targets the host instead, showing that only the chosen
            // player was hidden.
            Assert.Equal(Local, vision.TargetPlayer);
            Assert.True(Bob.EnemyInvestigateDisabled);
        }

        [Fact]
        public void ProtegerContraDanoBlocksDamageTheHostSends()
        {
            OpenBob("Proteções");
            Click("Proteger contra dano");
            Run("hit Bob 30", "frames 5");
            Assert.Equal(100, Bob.playerHealth.health);
            Assert.Contains("Danos calculados no computador do convidado continuam sob controle dele.", Screen);
            // A second click on the same label turns the protection off, and the same 30 hit then
            // drops health to 70.
            Click("Proteger contra dano");
            Run("hit Bob 30", "frames 5");
            Assert.Equal(70, Bob.playerHealth.health);
        }

        [Fact]
        public void AplicarMelhoriaGivesTheChosenUpgrade()
        {
            OpenBob("Atributos");
            // The stat is chosen, the amount field is focused and typed into, then applied; the
            // value lands under the guest's id and the RPC reaches him.
            Click("Vida"); Click("RepoGeral_Text_melhoria"); Run("type 3"); Click("Aplicar melhoria");
            Assert.Equal(3, StatsManager.instance.playerUpgradeHealth[BobId]);
            Assert.True(BobGuest.Received("TesterUpgradeCommandRPC"));
        }

        [Fact]
        public void UpgradeAmountsOutsideTheRangeAndPlayersStillLoadingAreRefused()
        {
            OpenBob("Atributos", bobLoading: true);
            // The loading guest is refused with a wait message before any range check is made.
            Click("Vida"); Click("RepoGeral_Text_melhoria"); Run("type 2"); Click("Aplicar melhoria");
            Assert.Contains("Aguarde o jogador terminar a carga e começar a se mover.", Screen);
            Run("walk Bob");
            // 101 is above the limit and "abc" is not a number; both give the same range message.
            foreach (string amount in new[] { "101", "abc" })
            {
                Click("RepoGeral_Text_melhoria"); Run("type " + amount); Click("Aplicar melhoria");
                Assert.Contains("Use uma quantidade de -100 a 100.", Screen);
            }
            // TryGetValue leaves level at 0 when the key is missing, so the assert passes whether
            // no entry exists or it stayed 0.
            StatsManager.instance.playerUpgradeHealth.TryGetValue(BobId, out int level);
            Assert.Equal(0, level);
        }

        [Fact]
        public void ExpulsarNeedsASecondClickAndRemovesTheGuest()
        {
            OpenBob("Moderação");
            Click("Expulsar");
            // The first click only arms the action, so both players are still in the room.
            Assert.Equal(2, Photon.Pun.PhotonNetwork.CurrentRoom.PlayerCount);
            Click("Confirmar expulsão"); Run("frames 5");
            Assert.Equal(1, Photon.Pun.PhotonNetwork.CurrentRoom.PlayerCount);
        }

        [Fact]
        public void EliminarJogadorKillsAfterConfirmation()
        {
            OpenBob("Moderação");
            Click("Eliminar jogador"); Click("Confirmar eliminação");
            Assert.True(Bob.deadSet);
        }

        [Fact]
        public void ConfirmationIsReArmedByAnotherActionAndClearedBySelection()
        {
            OpenBob("Moderação");
            // Arming a second action brings the first button back to its plain label, and only the
            // latest one asks for confirmation.
            Click("Eliminar jogador"); Click("Expulsar");
            Assert.Contains("Eliminar jogador", Screen);
            Assert.Contains("Confirmar expulsão", Screen);
            // Selecting another player and then the guest again clears any pending confirmation.
            Click("Host (você)"); Click("Bob");
            Assert.DoesNotContain("Confirmar", Screen);
            Click("Host (você)");
            // With the host selected, Expulsar is disabled, since the host cannot remove himself.
            Assert.Contains("[Button] Expulsar {disabled}", Run("controls"));
        }

        [Fact]
        public void BloquearEntradaKicksAndKeepsKickingUntilPermitted()
        {
            // Runs in the lobby, so the rejoin attempts below happen outside a level.
            People("Jogador", level: "lobby"); Click("Bob"); Click("Moderação");
            string id = BobId;
            Click("Bloquear entrada"); Click("Confirmar bloqueio"); Run("frames 5");
            Assert.Contains("JogadoresBloqueados = " + id, Run("config"));
            Assert.Equal(1, Photon.Pun.PhotonNetwork.CurrentRoom.PlayerCount);
            // The guest tries to rejoin; after 150 frames the room still holds one player, so the
            // block is enforced again.
            Run("frames 120", "guest Bob", "frames 150");
            Assert.Equal(1, Photon.Pun.PhotonNetwork.CurrentRoom.PlayerCount);
            Click("Bloqueios"); Click("Permitir entrada");
            // Carriage returns are removed so an empty list followed by a newline matches on any
            // line ending.
            Assert.Contains("JogadoresBloqueados = \n", Run("config").Replace("\r", ""));
            Run("guest Bob", "frames 150");
            Assert.Equal(2, Photon.Pun.PhotonNetwork.CurrentRoom.PlayerCount);
        }

        [Fact]
        public void AMovedPlayerIsShieldedFromHostDamageForTwoSeconds()
        {
            OpenBob("Mover");
            // The guest lands one unit above the truck marker, within 0.1.
            Click("Levar ao caminhão");
            Assert.True(Vector3.Distance(LevelGenerator.Instance.LevelPathTruck.transform.position + Vector3.up, Bob.transform.position) < 0.1f);
            Bob.playerHealth.HurtOther(30, Vector3.zero, false, -1);
            // Damage sent right after the move never reaches the guest as an RPC.
            Assert.False(BobGuest.Received("HurtOtherRPC"));
            // 130 frames are taken as longer than the two-second window the test name gives, after
            // which damage is sent again.
            Run("frames 130");
            Bob.playerHealth.HurtOther(30, Vector3.zero, false, -1);
            Assert.True(BobGuest.Received("HurtOtherRPC"));
        }

        [Fact]
        public void APlayerWithoutIdentityGetsNoProtectionsAndCannotBeBanned()
        {
            OpenBob("Proteções");
            Assert.Contains("Proteger contra dano", Screen);
            // Clearing the id and waiting one frame lets the menu redraw without the protections.
            Bob.steamID = ""; Run("frames 1");
            Assert.DoesNotContain("Proteger contra dano", Screen);
            Click("Moderação"); Click("Bloquear entrada"); Click("Confirmar bloqueio");
            Assert.Contains("Identidade do jogador ainda não disponível.", Screen);
            // The refused ban keeps both players in the room.
            Assert.Equal(2, Photon.Pun.PhotonNetwork.CurrentRoom.PlayerCount);
        }

        void TeamFloor(string level)
        {
            Click("Equipe");
            // The floor editor is opened only if it is not already showing, so TeamFloor can be
            // called twice in a row.
            if (!Screen.Contains("Aplicar à equipe")) Click("Ajustar mínimos da equipe");
            Click("Vida");
            Click("RepoGeral_Text_minimoEquipe"); Run("type " + level); Click("Aplicar à equipe");
        }

        [Fact]
        public void AplicarAEquipeRaisesEveryoneToTheFloor()
        {
            People();
            // The guest starts at 5, above the floor, to show that the floor only raises levels
            // and never lowers them.
            StatsManager.instance.playerUpgradeHealth[BobId] = 5;
            TeamFloor("2"); Run("frames 2");
            Assert.Equal(2, StatsManager.instance.playerUpgradeHealth[SemiFunc.PlayerGetSteamID(Local)]);
            Assert.Equal(5, StatsManager.instance.playerUpgradeHealth[BobId]);
            string config = Run("config");
            Assert.Contains("ManterMelhoriasMinimas = true", config);
            // The config keeps both the switch and the floor value, so the floor is stored, not
            // applied once.
            Assert.Contains("playerUpgradeHealth = 2", config);
        }

        [Fact]
        public void TeamFloorRefusesBadLevelsAndReachesLoadingPlayersLater()
        {
            People("Jogador", bobLoading: true);
            TeamFloor("101");
            Assert.Contains("Escolha um nível entre 0 e 100.", Screen);
            TeamFloor("3");
            // A valid floor of 3 is accepted while the stalled guest is counted as waiting.
            Assert.Contains("1 participante(s) aguardam", Screen);
            // Once the stall ends, 40 frames are enough for the waiting guest to receive the
            // floor.
            Run("stall Bob off", "frames 40");
            Assert.Equal(3, StatsManager.instance.playerUpgradeHealth[BobId]);
        }
    }

    /// <summary>G5: diagnostics captures (Ajustes → Ajuda → "Conexão e desempenho") and the generation log.</summary>
    public class DiagnosticsPowersTests : PluginTest
    {
        void OpenDiagnostics() { Run("level", "key F8", "frames 2"); Click("Ajustes"); Click("Ajuda"); Click("Conexão e desempenho"); }
        /// <summary>
        /// Polls with a limit of 3000 for the file to appear, then reads it; the read throws if the
        /// file never came.
        /// </summary>
        static string Wait(string file) { GameHost.RunUntil(() => File.Exists(file), 3000); return File.ReadAllText(file); }

        [Fact]
        public void SalvarDiagnosticoWritesTheManualCapture()
        {
            OpenDiagnostics();
            // Collection must be on and have three frames to take a sample before a save is
            // possible.
            Click("Coletar diagnóstico"); Run("frames 3");
            Click("Salvar diagnóstico");
            string json = Wait(Path.Combine(DiagnosticsFolder, "captura-manual.json"));
            Assert.Contains("\"reason\":\"manual\"", json);
            Assert.Contains("\"phase\":\"Main\"", json);
            Assert.Contains("ColetaLocal = true", Run("config"));
            // The confirmation may show after the file is written, so it is polled for with a
            // limit of 600.
            Assert.True(GameHost.RunUntil(() => Screen.Contains("Captura salva:"), 600));
        }

        [Fact]
        public void NothingCanBeSavedBeforeTheFirstSampleAndClearingEmptiesTheMemory()
        {
            OpenDiagnostics();
            Assert.Contains("Ligue a coleta para preparar uma captura.", Screen);
            // Before the first sample the save button is disabled.
            Assert.Contains("[Button] Salvar diagnóstico {disabled}", Run("controls"));
            Click("Coletar diagnóstico"); Run("frames 3"); Click("Mais detalhes");
            // One sample against a capacity of 120 shows the counter after collecting.
            Assert.Contains("1/120 amostras", Screen);
            Click("Limpar histórico em memória"); Click("Coletar diagnóstico");
            // After clearing, the counter reads 0/120 and saved files are kept.
            Assert.Contains("0/120 amostras", Screen);
            Assert.Contains("Histórico em memória limpo. Arquivos já salvos foram preservados.", Screen);
        }

        [Fact]
        public void AnAbnormalDisconnectIsSavedAutomatically()
        {
            Run("host Sala"); OpenDiagnostics();
            // The "disconnect" command produces the abnormal disconnect that should trigger an
            // automatic capture.
            Click("Coletar diagnóstico"); Run("frames 2", "disconnect");
            GameHost.RunUntil(() => Directory.Exists(DiagnosticsFolder) && Directory.GetFiles(DiagnosticsFolder, "falha-*.json").Length > 0, 3000);
            // Single requires exactly one failure file, so a second capture would also fail the
            // test.
            string json = Wait(Directory.GetFiles(DiagnosticsFolder, "falha-*.json").Single());
            Assert.Contains("\"reason\":\"desconexão-ClientTimeout\"", json);
            Assert.Contains("\"category\":\"desconexão\",\"detail\":\"ClientTimeout\"", json);
        }

        [Fact]
        public void WithoutAutomaticSavingADisconnectWritesNothing()
        {
            Run("host Sala"); OpenDiagnostics();
            // Turning off saving on failure before the disconnect means no failure file should
            // appear, even after 30 frames.
            Click("Coletar diagnóstico"); Click("Mais detalhes"); Click("Salvar ao detectar falha"); Run("frames 2", "disconnect", "frames 30");
            Assert.False(Directory.Exists(DiagnosticsFolder) && Directory.GetFiles(DiagnosticsFolder, "falha-*.json").Length > 0);
            Assert.Contains("SalvarAoFalhar = false", Run("config"));
        }

        [Fact]
        public void TheHostsLevelLogsGenerationRoundAndExtraction()
        {
            // The host plays a level for 60 frames, long enough for generation, round and
            // extraction to be logged.
            Run("host Sala", "level", "frames 60");
            Assert.True(Logged("Geração observada: Generated observado"));
            Assert.True(Logged("Partida observada"));
            Assert.True(Logged("Extração observada"));
        }

        [Fact]
        public void AGuestLogsOnlyTheGeneration()
        {
            // A guest logs generation but neither the round nor extraction, which appear only on
            // the host.
            JoinAsGuest(); Run("frames 60");
            Assert.True(Logged("Geração observada"));
            Assert.False(Logged("Partida observada"));
            Assert.False(Logged("Extração observada"));
        }
    }
}
