/*
 * Tests cover host-side late join: waiting-room capacity and the open switch, the mid-phase entry
 * gate, bringing a guest into a running level, the progress cards, diagnostics, resending, the
 * public name prefix, extraction guards and movement logs. Each test drives the host with Run
 * commands and clicks along the F8, Sala, Entradas em andamento path. It then checks Photon room
 * state, messages delivered to each guest, the mod log and the config. A stalled guest keeps an
 * entry open halfway so that pending states can be observed. Frame counts give periodic work time
 * to run, for example the 150 frames after a level loads before anyone joins.
 */
using System.IO;
using System.Linq;
using GameStandIn;
using Photon.Pun;
using Photon.Pun.StandIn;
using Steamworks.StandIn;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace RepoGeral.Tests
{
    /// <summary>G2: late join (admission, bringing a guest in, the progress view and its helpers).</summary>
    public class LateJoinTests : PluginTest
    {
        static Photon.Realtime.Room Room => PhotonNetwork.CurrentRoom;
        /// <summary>
        /// Null when the room has no "server_name" property or when it is not a string.
        /// </summary>
        static string ServerName => Room.CustomProperties["server_name"] as string;

        /// <summary>
        /// The 150 frames let the level settle before any guest joins, so joins count as late.
        /// </summary>
        void HostLevel(string host = "host Sala") => Run(host, "level", "frames 150");
        /// <summary>
        /// The default tab is the admission page; the progress tests pass "Quem está entrando"
        /// instead.
        /// </summary>
        void OpenEntries(string tab = "Acesso à sala")
        {
            Run("key F8", "frames 2");
            Click("Sala");
            Click("Entradas em andamento");
            Click(tab);
        }
        /// <summary>
        /// Empty output means the command was accepted. Later, non-empty output from the same kind
        /// of command is taken as a refusal.
        /// </summary>
        void Do(string line) => Assert.Equal("", S.Run(line));
        /// <summary>
        /// 300 frames are enough for a guest that is not stalled to finish its whole entry.
        /// </summary>
        Guest JoinAna() { Run("guest Ana", "frames 300"); return GameHost.FindGuest("Ana"); }
        /// <summary>A guest whose client stops answering once its avatar is in the scene (the start's stall).</summary>
        Guest Stalled(string name)
        {
            Run("stall " + name, "frames 10");
            return GameHost.FindGuest(name);
        }
        /// <summary>
        /// Counts only RPCs with the given method delivered to that guest's player, so resend tests
        /// can compare before and after.
        /// </summary>
        static int Count(Guest guest, string rpc) => PhotonHost.DeliveredTo(guest.Player).Count(m => m.IsRpc && m.Method == rpc);
        static ExtractionPoint Point(int index) => RoundDirector.instance.extractionPointList[index].GetComponent<ExtractionPoint>();
        /// <summary>The guest's client asks the host to open an extraction point (by view id).</summary>
        static void Request(Guest guest, int viewId) =>
            PhotonHost.ReceiveRpc(guest.Player, RoundDirector.instance.photonView, "RequestExtractionPointActivationRPC", viewId);
        /// <summary>
        /// Counts log lines rather than testing for presence, so a test can require that a message
        /// appears exactly once.
        /// </summary>
        int Lines(string text) => S.Log.Count(l => l.Contains(text));

        // ------------------------------------------------------------------ 1 waiting room

        [Fact]
        public void WaitingRoomTakesTheCapacityAndTheOpenSwitch()
        {
            Run("host Sala", "guest Ana", "frames 120");   // hosting goes on to the waiting room, open to others
            OpenEntries();
            // The lobby is captured once, so the joinability checks after each change look at the
            // same lobby.
            Steamworks.Data.Lobby lobby = SteamLobbyManager.instance.currentLobby;
            Assert.Contains("Sala de espera aberta: 2/6 jogadores.", Screen);
            Do("slide Lotação 3");
            Click("Aplicar lotação");
            // The 40 frames let the new capacity reach both the Photon room and the displayed
            // count, which goes from 2/6 to 2/3.
            Run("frames 40");
            Assert.Equal(3, Room.MaxPlayers);
            Assert.Contains("Sala de espera aberta: 2/3 jogadores.", Screen);
            // Changing capacity leaves the lobby joinable; only the open switch closes both the
            // Photon room and the Steam lobby.
            Assert.True(SteamHost.IsJoinable(lobby));
            Click("Deixar o lobby aberto");
            Run("frames 40");
            Assert.False(Room.IsOpen);
            Assert.False(SteamHost.IsJoinable(lobby));
            Assert.Contains("Sala de espera fechada para novas entradas.", Screen);
            // Both the capacity and the open switch are written to the config.
            string config = Run("config");
            Assert.Contains("Capacidade = 3", config);
            Assert.Contains("EntradaNaSalaDeEspera = false", config);
            Run("menu");                                   // the host leaves: the room ends
            Assert.False(PhotonNetwork.InRoom);
        }

        [Fact]
        public void CapacityStopsAtThePhotonLimitAndIsLockedOutsideTheWaitingRoom()
        {
            Run("host Sala", "lobbymenu", "frames 120");
            OpenEntries();
            // A slider value of 15 is held at 10, both in the label and in the applied maxPlayers.
            Do("slide Lotação 15");
            Assert.Contains("Lotação · 10 pessoas", Screen);
            Click("Aplicar lotação");
            Run("frames 40");
            Assert.Equal(10, GameManager.instance.maxPlayers);
            Run("level", "frames 60");
            // After the level starts, the menu may already be showing the "Antes de começar" page;
            // otherwise the entries page is opened so the locked message can be read.
            if (!Screen.Contains("Antes de começar")) OpenEntries();
            Assert.Contains("A lotação e o lobby aberto podem ser alterados no lobby, antes de iniciar.", Screen);
            // Both controls now return output, meaning they refuse, and the config keeps the
            // earlier capacity of 10.
            Assert.NotEqual("", S.Run("click Aplicar lotação"));
            Assert.NotEqual("", S.Run("slide Lotação 2"));
            Assert.Contains("Capacidade = 10", Run("config"));
        }

        // ------------------------------------------------------------------ 2 mid-phase gate

        [Fact]
        public void PublicLevelOpensAndClosesWithThePhaseSwitches()
        {
            HostLevel("host Sala public");
            OpenEntries();
            Assert.True(Room.IsOpen && Room.IsVisible);
            Assert.Contains("Sala pública visível e aberta: entrada direta na fase atual.", Screen);
            // Turning off the switch for this phase type closes and hides the public room
            // together.
            Click("Fase em andamento");
            Run("frames 40");
            Assert.False(Room.IsOpen || Room.IsVisible);
            Assert.Contains("Entrada desativada para este tipo de fase.", Screen);
            // The same click later in the extraction test flips it back. Here it turns off
            // experimental late join, and the config records false.
            Click("Permitir entrada depois do início");
            Run("frames 40");
            Assert.Contains("Entrada durante a fase: experimental desativado.", Screen);
            Assert.Contains("EntradaDiretaNaPartida = false", Run("config"));
        }

        [Fact]
        public void AnotherLateJoinModKeepsTheRoomClosed()
        {
            // Another plugin named Better LateJoin is registered before hosting. The 660-frame
            // wait lets the periodic plugin check run, after which the room stays closed and
            // adding a guest throws.
            Run("plugin Better LateJoin");
            try
            {
                HostLevel();
                Run("frames 660");
                OpenEntries();
                Assert.False(Room.IsOpen);
                Assert.Contains("Outro mod de entrada tardia está ativo: Better LateJoin. Use apenas um.", Screen);
                Assert.Throws<System.InvalidOperationException>(() => GameHost.AddGuest("Ana"));
            }
            finally
            {
                // The plug-in list is checked every 10 s: let the next game start without the other mod on record.
                BepInEx.Bootstrap.Chainloader.PluginInfos.Remove("Better LateJoin");
                Run("frames 660");
            }
        }

        // ------------------------------------------------------------------ 3 bring a late guest in

        [Fact]
        public void LateGuestIsSpawnedAloneAtTheTruckAndGetsTheWorld()
        {
            HostLevel();
            // The host position is recorded before the join, so the test can show that spawning
            // the guest moves the host by less than 0.05.
            Vector3 host = GameHost.Local.transform.position;
            Guest ana = JoinAna();
            Assert.True(ana.Avatar.spawned);
            Assert.True(Vector3.Distance(ana.Avatar.transform.position, TruckSafetySpawnPoint.instance.transform.position) < 0.3f);
            Assert.True(Vector3.Distance(host, GameHost.Local.transform.position) < 0.05f);
            // The guest must receive the generation, sync, money and round-start messages: the
            // world state it missed.
            Assert.True(ana.Received("GenerateDone") && ana.Received("ReceiveSyncData") && ana.Received("DollarValueSetRPC") && ana.Received("StartRoundRPC"));
            Assert.True(Logged("enviado somente ao jogador 2"));
            // The cached room event from actor 1 shows the host's loading-complete RPC is kept in
            // the room cache.
            Assert.Contains(PhotonHost.RoomCache, c => c.ActorNr == 1 && c.Message.Method == "LoadingLevelAnimationCompletedRPC");
            OpenEntries();
            Assert.Contains("Dados nativos enviados ao convidado", Screen);
            Assert.True(Room.IsOpen);
        }

        [Fact]
        public void NearHostOptionPlacesTheGuestByTheHostAndALeaverIsDropped()
        {
            HostLevel();
            OpenEntries();
            // With this option on, the guest appears within 0.3 of the host instead of at the
            // truck.
            Click("Receber jogadores perto de mim");
            Guest ana = JoinAna();
            Assert.True(Vector3.Distance(ana.Avatar.transform.position, GameHost.Local.transform.position) < 0.3f);
            // The room reopens once Ana's entry finishes. It closes again while stalled Bia is
            // entering, and her leaving is logged as an ended entry.
            Assert.True(GameHost.RunUntil(() => Room.IsOpen));
            Stalled("Bia");
            Assert.False(Room.IsOpen);
            Run("leave Bia", "frames 10");
            Assert.True(Logged("Entrada encerrada: participante saiu antes de finalizar a entrada"));
        }

        [Fact]
        public void GuestCaughtByTheOutroIsAskedForItsOwnOutroInsteadOfTheWorld()
        {
            HostLevel();
            Guest bia = Stalled("Bia");
            // The outro starts while Bia is stalled. Once she resumes she gets her own avatar's
            // OutroStartRPC and GenerateDone, but not the money message that belongs to the world
            // data.
            GameDirector.instance.OutroStart();
            Run("stall Bia off");
            Assert.True(GameHost.RunUntil(() => Logged("solicitação nativa de fim de fase enviada após carregamento"), 300));
            Assert.Contains(PhotonHost.DeliveredTo(bia.Player), m => m.Method == "OutroStartRPC" && m.ViewId == bia.Avatar.photonView.ViewID);
            Assert.True(bia.Received("GenerateDone"));
            Assert.False(bia.Received("DollarValueSetRPC"));
        }

        [Fact]
        public void GuestWithoutNativeConfirmationTimesOut()
        {
            HostLevel();
            Stalled("Bia");
            // After 5500 frames without her loading confirmation the entry times out and leaves
            // the waiting list. The room still stays closed while she is in it.
            Run("frames 5500");
            Assert.True(Logged("Entrada direta, jogador 2: Sem confirmação nativa de carregamento"));
            OpenEntries("Quem está entrando");
            Assert.Contains("Ninguém aguardando", Screen);
            Assert.False(Room.IsOpen);   // Bia is still in the room without her loading confirmation
            Run("stall Bia off");         // her client goes on: the entry resumes and ends, the room opens again
            // Once she resumes, the room reopens within 3000 frames, and a new guest Caio can then
            // finish loading, so the gate is not left stuck.
            Assert.True(GameHost.RunUntil(() => Room.IsOpen, 3000));
            Run("guest Caio", "frames 300");
            Assert.True(GameHost.FindGuest("Caio").Loaded);
        }

        // ------------------------------------------------------------------ 4, 5 progress view and diagnostics

        [Fact]
        public void PendingGuestShowsAsACardWithItsCleanName()
        {
            HostLevel();
            OpenEntries("Quem está entrando");
            Assert.Contains("Ninguém aguardando", Screen);
            // The name "<Bia>" shows on the card as "Bia". The card shows her waiting on the
            // NetworkManager's first confirmation.
            Stalled("<Bia>");
            Assert.Contains("1 entrada(s) em andamento", Screen);
            Assert.Contains("Bia", GuiHost.ScreenText);
            Assert.Contains("Aguardando · confirmação inicial de NetworkManager", Screen);
        }

        [Fact]
        public void DiagnosticsButtonLogsStatusAndEveryEntry()
        {
            HostLevel();
            Stalled("Bia");
            OpenEntries("Quem está entrando");
            // The diagnostic writes one status line with the Photon scene, plus one line per entry
            // identified by actor and epoch.
            Click("Uma entrada parece parada?");
            Click("Registrar diagnóstico");
            Assert.True(Logged("Diagnóstico de entrada: "));
            Assert.True(Logged("cena Photon=Main"));
            Assert.True(Logged("Entrada ator=2 epoch="));
            Assert.Contains("Diagnóstico de entrada registrado no log do mod.", Screen);
        }

        // ------------------------------------------------------------------ 6 resend

        [Fact]
        public void ResendSendsTheWorldAgainToARecentGuest()
        {
            HostLevel();
            Guest ana = JoinAna();
            // The baseline is taken after the first join. After the resend and 120 frames, at
            // least twice as many money messages means the world data went out again.
            int before = Count(ana, "DollarValueSetRPC");
            OpenEntries("Quem está entrando");
            Click("Uma entrada parece parada?");
            Click("Tentar reenviar dados recentes");
            Assert.Contains("1 convidado(s) com carregamento confirmado aguardando reenvio.", Screen);
            Run("frames 120");
            Assert.True(Count(ana, "DollarValueSetRPC") >= 2 * before, before + " → " + Count(ana, "DollarValueSetRPC"));
        }

        [Fact]
        public void ResendWaitsForThePhaseChange()
        {
            HostLevel();
            JoinAna();
            OpenEntries("Quem está entrando");
            Click("Uma entrada parece parada?");
            // While the outro is running, the resend is refused until the phase changes.
            GameDirector.instance.OutroStart();
            Click("Tentar reenviar dados recentes");
            Assert.Contains("Aguarde a troca de fase para reenviar os dados do mundo.", Screen);
        }

        // ------------------------------------------------------------------ 7 public name prefix

        [Fact]
        public void PublicRoomNameGetsThePrefix()
        {
            HostLevel("host Sala public");
            OpenEntries();
            Click("Ajustes avançados de sincronização");
            // The typed prefix goes in front of the room name, giving "BR Sala", and is saved as
            // PrefixoPublico.
            Do("type BR");
            Run("frames 40");
            Assert.Equal("BR Sala", ServerName);
            Assert.Contains("PrefixoPublico = BR", Run("config"));
        }

        [Fact]
        public void PrefixIsCleanedCutAndLeftOutOfPrivateRooms()
        {
            HostLevel("host Sala public");
            OpenEntries();
            Click("Ajustes avançados de sincronização");
            // Angle brackets are dropped, the line break becomes a space, and the result is cut to
            // 22 characters ("Clube Dos Amigos Bem L") before " Sala".
            GuiHost.Type("<Clube>\nDos Amigos Bem Legais");
            Run("frames 40");
            Assert.Equal("Clube Dos Amigos Bem L Sala", ServerName);
            // A prefix of only spaces leaves the bare name. A private room hosted afterwards stays
            // "Casa" even though "BR" is set.
            GuiHost.Type("   ");
            Run("frames 40");
            Assert.Equal("Sala", ServerName);
            Do("type BR");
            Run("host Casa", "frames 150");
            Assert.Equal("Casa", ServerName);
        }

        // ------------------------------------------------------------------ 8, 9 extraction guards

        [Fact]
        public void LateActivationOfAFinishedExtractionIsRefused()
        {
            HostLevel();
            JoinAna();
            ExtractionPoint point = Point(0);
            // The guest's request for extraction point 1 activates Point(0) while that point is
            // still idle.
            Run("extract Ana 1", "frames 5");
            Assert.Equal(ExtractionPoint.State.Active, point.currentState);
            // The host fills it: a vase worth 3000 and the one beside it, carried there by the cart.
            Run("look Valuable Small Vase", "key F", "frames 2");
            Click("Ajustar valor"); Click("Valor"); Run("type 3000"); Click("Aplicar · Enter");
            Run("key Escape", "key F8");
            Click("Sala"); Click("Ferramentas"); Click("Carrinhos"); Click("Selecionar próximo"); Click("À extração");
            Run("frames 600"); Click("Carregar valores"); Run("frames 30"); Click("Descarregar na extração");
            Assert.True(GameHost.RunUntil(() => point.currentState == ExtractionPoint.State.Complete, 900));
            // A second request from the guest leaves the completed point Complete, and no
            // extraction becomes active.
            Run("extract Ana 1", "frames 5");
            Assert.Equal(ExtractionPoint.State.Complete, point.currentState);
            Assert.False(RoundDirector.instance.extractionPointActive);
        }

        [Fact]
        public void ExtractionGuardRefusesUnknownViewsAndIsOffWithLateJoin()
        {
            HostLevel();
            Guest ana = JoinAna();
            // An unknown view id and the host player's own view are both refused, so no extraction
            // becomes active.
            Request(ana, 424242);
            Request(ana, GameHost.Local.photonView.ViewID);
            Run("frames 5");
            Assert.False(RoundDirector.instance.extractionPointActive);
            ExtractionPoint point = Point(0);
            Run("extract Ana 1", "frames 5");
            // The point is forced to Complete. Flipping the late-join switch then lets the same
            // request reopen it, so this guard applies only while late join is on.
            point.StateSet(ExtractionPoint.State.Complete);
            Run("frames 5");
            OpenEntries();
            Click("Permitir entrada depois do início");
            Run("extract Ana 1", "frames 5");
            Assert.Equal(ExtractionPoint.State.Active, point.currentState);
        }

        [Fact]
        public void ShopCleanupSkipsAHalfJoinedGuestAndTheItemIsStillBought()
        {
            Run("host Sala", "shop", "frames 150", "key F8");
            // Diagnostic collection is started before the purchase, so the cleanup failure can be
            // written as a falha-*.json record.
            Click("Ajustes"); Click("Ajuda"); Click("Conexão e desempenho"); Click("Coletar diagnóstico");
            Run("key Escape");
            Guest bia = Stalled("Bia");
            // Stalled Bia is already in the player list, yet the purchase still goes through and
            // leaves 39. The log says one player without a ready head was skipped only in this
            // cleanup.
            Assert.Contains(bia.Avatar, GameDirector.instance.PlayerList);
            BuyTheGunInTheShop();
            Assert.Equal(39, StatsManager.instance.GetRunStatCurrency());
            Assert.True(Logged("Extração: 1 jogador(es) sem cabeça nativa pronta ignorado(s) somente nesta limpeza."));
            Assert.True(GameHost.RunUntil(() => Directory.Exists(DiagnosticsFolder)
                && Directory.GetFiles(DiagnosticsFolder, "falha-*.json").Any(f => File.ReadAllText(f).Contains("\"reason\":\"limpeza-extração\"")), 600));
        }

        // ------------------------------------------------------------------ 10 guest movement

        [Fact]
        public void GuestMovementIsLoggedOnceForTheCommandAndOnceForTheMotion()
        {
            HostLevel();
            JoinAna();
            // Two walk commands give one log line for the accepted command and one for the
            // horizontal motion, so each kind is logged once per actor.
            Run("walk Ana 0.1 0 0", "walk Ana 0 0 0.1");
            Assert.Equal(1, Lines("ator=2; comando de movimento em pacote nativo aceito"));
            Assert.Equal(1, Lines("ator=2; deslocamento horizontal recebido"));
        }

        [Fact]
        public void StandingOrJumpingGuestShowsNoMotionAndTheDiagnosticsCountPackets()
        {
            HostLevel();
            JoinAna();
            // The three walk commands each end in 3, and together they account for the 9 movement
            // packets counted later. None of them logs horizontal motion.
            Run("walk Ana 0 0 0 3", "walk Ana 5 0 0 3", "walk Ana 0 0.2 0 3");
            Assert.True(Logged("ator=2; comando de movimento em pacote nativo aceito"));
            Assert.False(Logged("deslocamento horizontal recebido"));
            OpenEntries("Quem está entrando");
            Click("Uma entrada parece parada?");
            Click("Registrar diagnóstico");
            // The diagnostic shows the command was observed but no horizontal motion was.
            Assert.True(Logged("pacotesMovimento=9; comandoObservado=True; deslocamentoObservado=False"));
        }

        // ------------------------------------------------------------------ 11 native loading fields

        [Fact]
        public void DiagnosticCaptureCarriesNativeLoadingFields()
        {
            HostLevel();
            Run("key F8", "frames 2");
            Click("Ajustes");
            Click("Ajuda");
            Click("Conexão e desempenho");
            Click("Coletar diagnóstico");
            // The 90 frames let the capture gather data before it is saved. The file is then
            // searched for anywhere under the root for up to 120 frames.
            Run("frames 90");
            Click("Salvar diagnóstico");
            string file = null;
            Assert.True(GameHost.RunUntil(() => (file = Directory.GetFiles(S.Root, "captura-manual.json", SearchOption.AllDirectories).FirstOrDefault()) != null, 120));
            string json = File.ReadAllText(file);
            // Each native loading field must appear in the saved JSON with exactly this value.
            foreach (string field in new[] { "\"queueRunning\":true", "\"nativeSceneLoading\":null", "\"expectedModules\":4", "\"completedModules\":4",
                "\"generateDonePending\":false", "\"ownAvatarSpawned\":true", "\"dispatchBudgetMs\":-1", "\"pauseRecordCount\":-1" })
                Assert.Contains(field, json);
        }
    }
}
