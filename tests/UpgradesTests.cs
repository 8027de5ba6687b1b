/*
 * Drives a hosted room through scripted input commands and the plugin's F8 panel to check shared
 * upgrade gains, individual bonuses, readiness, and what late joiners receive. Each test builds
 * its scene with Run lines and clicks panel labels by their text. It then asserts on the
 * StatsManager dictionaries, the screen text, the log, and the messages PhotonHost recorded as
 * sent, delivered or cached. Small helpers read upgrade levels per steam id, open panel pages in
 * the click order they need, and start a late join. The constructor moves the shared clock forward
 * before any of this runs.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection.Emit;
using GameStandIn;
using HarmonyLib;
using Photon.Pun;
using Photon.Pun.StandIn;
using RepoGeral.Example;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;
using Hashtable = ExitGames.Client.Photon.Hashtable;

namespace RepoGeral.Tests
{
    /// <summary>G8: shared upgrades, directed and individual upgrades, readiness, and the late-join helpers.</summary>
    public class UpgradesTests : PluginTest
    {
        /// <summary>
        /// Key of the ledger group the host keeps in dictionaryOfDictionaries; tests expect it to
        /// exist on the host while no group starting with "ropeShared" is ever delivered to a
        /// guest.
        /// </summary>
        const string Totals = "ropeSharedUpgradeTotalsV1";

        // The modules are static and outlive the previous test's game, whose clock ran further.
        public UpgradesTests() { Engine.DeltaTime = 600f; Engine.Frame(); Engine.DeltaTime = 1f / 60f; }

        /// <summary>
        /// A steam id with no entry reads as level 0, so a player who never received a gain
        /// compares equal to 0 instead of throwing.
        /// </summary>
        static int Level(Dictionary<string, int> stat, string steamId) => stat.TryGetValue(steamId, out int v) ? v : 0;
        static int Health(string steamId) => Level(StatsManager.instance.playerUpgradeHealth, steamId);
        static string HostId => PlayerAvatar.instance.steamID;
        /// <summary>
        /// Yields the first argument of every ReceiveSyncData RPC delivered to that guest, each a
        /// Hashtable of stat groups; the late-join test treats each one as one batch.
        /// </summary>
        static IEnumerable<Hashtable> Synced(Guest guest) => PhotonHost.DeliveredTo(guest.Player)
            .Where(m => m.IsRpc && m.Method == "ReceiveSyncData").Select(m => (Hashtable)m.Args[0]);

        /// <summary>Spawns "Melhoria: vida" from the Criar page, then holds it and uses it (E).</summary>
        void UseHealthUpgrade()
        {
            // Opens the panel's Criar page first, because the Itens and Catálogo tabs and the
            // search below are clicked on that page.
            Run("key F8", "frames 2", "click Criar", "frames 30");
            Click("Itens"); Click("Catálogo");
            Run("type Melhoria: vida", "frames 2");
            Click("Melhoria: vida");
            Click("Criar aqui agora");
            // Escape closes the panel before the item is grabbed by name and used with E, and the
            // last frames let the gain land before callers read levels.
            Run("frames 5", "key Escape", "frames 30", "grab Item Upgrade Player Health", "key E", "frames 30");
        }

        void OpenUpgrades(string tab)
        {
            Run("key F8", "frames 2");
            Click("Sala"); Click("Pessoas"); Click("Melhorias"); Click(tab);
        }

        void OpenJoinDiagnostics()
        {
            Run("key F8", "frames 2");
            Click("Sala"); Click("Entradas em andamento"); Click("Quem está entrando"); Click("Uma entrada parece parada?");
        }

        /// <summary>In a level of a hosted room, Bia joins after the start (late join) and the join runs to its end.</summary>
        Guest LateJoiner()
        {
            // The guest arrives 150 frames into the level, so the join counts as a late join; the
            // following 200 frames let the join's sends finish.
            Run("host Sala", "level", "frames 150", "guest Bia", "frames 200");
            return GameHost.FindGuest("Bia");
        }

        // ------------------------------------------------------------------ A1 shared upgrades

        [Fact]
        public void UsingAnUpgradeSharesItsGainWithTheTeam()
        {
            // Both players are in the room from the start, so one use should raise each player's
            // health by one and the ledger's Health total to 1.
            Run("host Sala", "guest Ana", "level", "frames 30");
            UseHealthUpgrade();
            Assert.Equal(1, Health(HostId));
            Assert.Equal(1, Health(GameHost.FindGuest("Ana").SteamId));
            Assert.Equal(1, StatsManager.instance.dictionaryOfDictionaries[Totals]["Health"]);
            OpenUpgrades("Regra da equipe");
            Assert.Contains("Ganhos compartilhados pelos comandos nativos de melhoria.", Screen);
        }

        // ------------------------------------------------------------------ A5 readiness (and A1's pending players)

        [Fact]
        public void APlayerWhoHasNotMovedWaitsForTheGainUntilHerOwnMove()
        {
            // The second guest joins late and is muted, so she has produced no move of her own
            // when the upgrade is used and her share must be held back.
            Run("host Sala", "guest Ana", "level", "frames 150", "guest Bia", "mute Bia", "frames 100");
            Guest ana = GameHost.FindGuest("Ana"), bia = GameHost.FindGuest("Bia");
            UseHealthUpgrade();
            OpenUpgrades("Regra da equipe");
            Assert.Contains("1 participante(s) aguardam terminar a carga e começar a se mover; o ganho está guardado.", Screen);
            Click("Bônus individual"); Click("○ Bia");
            Assert.Contains("Aguarde terminar o carregamento e começar a se mover.", Screen);
            // A move of her avatar sent by someone else proves nothing.
            PhotonHost.ReceiveSerialize(ana.Player, bia.Avatar.photonView, bia.Avatar.transform.position + Vector3.right, Quaternion.identity, true, Vector3.right, 1f, false, false, 40);
            // Her health must still be 0 after the foreign move, so readiness comes only from a
            // move she sends herself.
            Run("frames 30");
            Assert.Equal(0, Health(bia.SteamId));
            // Her own walk is the readiness signal: the log names her actor number, and the stored
            // gain is then applied, raising her health to 1.
            Run("walk Bia 0.2 0 0", "frames 30");
            Assert.True(Logged("Melhorias: prontidão nativa observada por movimento; ator=" + bia.Player.ActorNumber + "."));
            Assert.Equal(1, Health(bia.SteamId));
            Assert.DoesNotContain("Aguarde terminar o carregamento", Screen);
        }

        // ------------------------------------------------------------------ A2 the ledger stays home

        [Fact]
        public void TheLedgerStaysOutOfTheStatsGuestsReceive()
        {
            // Setting the balance to 500 through the panel triggers a stats sync to the guest,
            // whose delivered messages are then inspected.
            Run("host Sala", "guest Ana", "level", "frames 30", "key F8", "frames 2");
            Click("Sala"); Click("Entradas em andamento"); Click("Mapa"); Click("Saldo");
            Run("type 500", "frames 2");
            Click("Aplicar saldo");
            List<Hashtable> synced = Synced(GameHost.FindGuest("Ana")).ToList();
            // The new currency reaches the guest inside the runStats group.
            Assert.Contains(synced, m => m.ContainsKey("runStats") && (int)((Hashtable)m["runStats"])["currency"] == 500);
            // No delivered group may start with ropeShared, yet the host still holds the ledger,
            // so the ledger is filtered out of what guests receive.
            Assert.DoesNotContain(synced, m => m.Keys.Cast<string>().Any(k => k.StartsWith("ropeShared")));
            Assert.True(StatsManager.instance.dictionaryOfDictionaries.ContainsKey(Totals));
        }

        /// <summary>
        /// Harmony transpiler that changes the shape of PunManager.SyncAllDictionaries without
        /// changing its result: before each load of dictionaryOfDictionaries it emits Dup, Ldfld
        /// and Pop, so for an instance load the field is read one extra time and the stack ends as
        /// it was.
        /// </summary>
        static IEnumerable<CodeInstruction> ReadGroupsTwice(IEnumerable<CodeInstruction> code)
        {
            var groups = AccessTools.Field(typeof(StatsManager), "dictionaryOfDictionaries");
            foreach (CodeInstruction instruction in code)
            {
                if (instruction.LoadsField(groups)) { yield return new CodeInstruction(OpCodes.Dup); yield return new CodeInstruction(OpCodes.Ldfld, groups); yield return new CodeInstruction(OpCodes.Pop); }
                yield return instruction;
            }
        }

        [Fact]
        public void ASyncRoutineOfAnotherShapeLeavesSharingOffAsAWhole()
        {
            // Its own Harmony id lets UnpatchSelf in finally remove only this patch, so later
            // tests meet the unchanged routine.
            var other = new Harmony("tests.upgrades.shape");
            try
            {
                // The new session applies the transpiler while it starts, in its own folder under
                // S.Root, so the plugin meets the changed routine from the beginning.
                var session = new Session(Path.Combine(S.Root, "other"), false, _ => other.Patch(AccessTools.Method(typeof(PunManager), "SyncAllDictionaries"),
                    transpiler: new HarmonyMethod(typeof(UpgradesTests), nameof(ReadGroupsTwice))));
                // The lines go to the patched session one by one rather than through Run, ending
                // on the team-rule tab.
                foreach (string line in new[] { "host Sala", "guest Ana", "level", "frames 30", "key F8", "frames 2", "click Sala", "click Pessoas", "click Melhorias", "click Regra da equipe" }) session.Run(line);
                // Seeing the other shape, the plugin reports sharing as unavailable, disables the
                // Individuais control and logs a line starting with the sharing prefix.
                Assert.Contains("Compartilhamento indisponível: a rotina nativa mudou.", Screen);
                Assert.Contains(GuiHost.Controls, c => c.Text == "Individuais" && !c.Enabled);
                Assert.Contains(session.Log, l => l.Contains("Compartilhamento de melhorias: "));
                // With sharing off as a whole, a later upgrade use must leave the guest at health
                // 0.
                Run("key Escape", "frames 30");
                UseHealthUpgrade();
                Assert.Equal(0, Health(GameHost.FindGuest("Ana").SteamId)); // nothing partial stays active
            }
            finally { other.UnpatchSelf(); }
        }

        // ------------------------------------------------------------------ A3 directed consumable

        [Fact]
        public void ADirectedConsumableReportsItselfUnavailableOnThisGame()
        {
            Run("host Sala", "guest Ana", "level", "frames 30");
            // The directed-consumable tab only explains that the feature is unavailable and offers
            // no button to direct an item to a player.
            OpenUpgrades("Destinar consumível");
            Assert.Contains("Uso dirigido indisponível nesta versão do jogo. O uso manual mantém a regra da equipe.", Screen);
            Assert.DoesNotContain(GuiHost.Controls, c => c.Text == "Destinar ao jogador");
        }

        // ------------------------------------------------------------------ A4 individual bonus

        [Fact]
        public void AnIndividualBonusRaisesOneStatOfTheRecipientOnly()
        {
            Run("host Sala", "guest Ana", "level", "frames 30");
            string ana = GameHost.FindGuest("Ana").SteamId;
            OpenUpgrades("Bônus individual");
            Click("○ Ana"); Click("Força");
            // 101 is one past the accepted range of 1 to 100, so a hint shows and the grant button
            // stays disabled.
            Run("type 101", "frames 2");
            Assert.Contains("Digite um número inteiro de 1 a 100.", Screen);
            Assert.Contains(GuiHost.Controls, c => c.Text == "Conceder ao destinatário" && !c.Enabled);
            Run("type 5", "frames 2");
            // Granting takes two clicks: the first only arms the grant, and the confirmation
            // applies the five levels.
            Click("Conceder ao destinatário");
            Assert.Equal(0, Level(StatsManager.instance.playerUpgradeStrength, ana)); // the first click only arms it
            Click("Confirmar bônus individual");
            // Only the recipient's strength rises to 5; the host stays at 0 and the ledger gets no
            // Strength entry, because an individual bonus is not a team gain.
            Assert.Equal(5, Level(StatsManager.instance.playerUpgradeStrength, ana));
            Assert.Equal(0, Level(StatsManager.instance.playerUpgradeStrength, HostId));
            Assert.Contains("5 nível(is) concedido(s) ao jogador. Não gasta consumíveis nem aumenta o saldo compartilhado.", Screen);
            Assert.False(StatsManager.instance.dictionaryOfDictionaries[Totals].ContainsKey("Strength"));
        }

        // ------------------------------------------------------------------ A6 stats in bounded batches

        [Fact]
        public void ALateJoinerGetsTheHostsStatsInBatchesOfFourGroups()
        {
            Guest bia = LateJoiner();
            List<Hashtable> batches = Synced(bia).ToList();
            Assert.NotEmpty(batches);
            // Each delivered ReceiveSyncData carries between one and four groups.
            Assert.All(batches, b => Assert.InRange(b.Count, 1, 4));
            // The keys of all batches together must equal every host group except those starting
            // with ropeShared, so batching drops no group and adds none.
            var sent = new HashSet<string>(batches.SelectMany(b => b.Keys.Cast<string>()));
            var expected = StatsManager.instance.dictionaryOfDictionaries.Keys.Where(k => !k.StartsWith("ropeShared"));
            Assert.Equal(expected.OrderBy(k => k), sent.OrderBy(k => k));
            Assert.True(StatsManager.instance.dictionaryOfDictionaries.ContainsKey(Totals));
            Assert.True(Logged("estatísticas iniciais enviadas em lotes"));
        }

        // ------------------------------------------------------------------ A7 confirmed sends, counted buffers

        [Fact]
        public void LateJoinSendsAreConfirmedAndGenerationBuffersCounted()
        {
            Guest bia = LateJoiner();
            Assert.True(Logged("início nativo dirigido enfileirado"));
            Assert.True(bia.Received("ModuleAmountRPC") && bia.Received("GenerateDone"));
            OpenJoinDiagnostics();
            // The diagnostics count confirmed generation sends against expected ones (2 of 2
            // prefabs, 4 of 4 connections); with full counts the incomplete-history warning stays
            // hidden.
            Assert.Contains("envios de geração: 2/2 prefabs, 4/4 conexões", Screen);
            Assert.DoesNotContain("histórico de geração incompleto", Screen);
        }

        // ------------------------------------------------------------------ A8 destruction history

        [Fact]
        public void ABrokenObjectStaysBrokenForALateJoinerUntilTheLevelChanges()
        {
            Run("host Sala", "level", "frames 150");
            PhotonView vase = Session.Find("Valuable Small Vase").GetComponent<PhotonView>();
            // The vase is broken before the guest joins, so she can only learn of its removal from
            // the room cache replayed to her.
            Run("hit Valuable Small Vase", "frames 30", "guest Bia", "frames 200");
            Assert.Contains(PhotonHost.CacheReplayedTo(GameHost.FindGuest("Bia").Player), m => m.Method == "DestroyPhysGrabObjectRPC" && m.ViewId == vase.ViewID);
            SentMessage destroy = PhotonHost.RoomCache.Single(c => c.Message.Method == "DestroyPhysGrabObjectRPC").Message;
            // The cached destroy carries the rope.native-destruction.v1 key, and the same key
            // marks the cache removal sent once the level changes, after which the entry is gone.
            Assert.True(((Hashtable)destroy.Content).ContainsKey("rope.native-destruction.v1"));
            OpenJoinDiagnostics();
            Assert.Contains("remoções de objetos: 1", Screen);
            Run("key Escape", "lobby");
            Assert.Contains(PhotonHost.Sent, m => m.IsCacheRemoval && m.Content is Hashtable h && h.ContainsKey("rope.native-destruction.v1"));
            Assert.DoesNotContain(PhotonHost.RoomCache, c => c.Message == destroy);
        }

        [Fact]
        public void UsingASpawnedItemClosesDirectEntryUntilTheNextPhase()
        {
            Run("host Sala", "level", "frames 150");
            UseHealthUpgrade();
            // Using an item spawned through the panel puts a view outside the scene and child
            // path, so direct entry waits for the next phase, the room closes and the page
            // explains why.
            Assert.True(Logged("Entrada direta aguardando nova fase: view fora do caminho nativo de cena/filho."));
            Run("frames 60", "key F8", "frames 2");
            Click("Sala"); Click("Entradas em andamento");
            Assert.False(PhotonNetwork.CurrentRoom.IsOpen);
            Assert.Contains("Histórico de objetos incompleto; novas entradas aguardam uma fase com sincronização íntegra.", Screen);
        }

        // ------------------------------------------------------------------ A9 old level history

        [Fact]
        public void ALevelChangeRetiresTheOldLevelsHistory()
        {
            Run("host Sala", "guest Ana", "level", "frames 60");
            // Collects the ids of the current level: the generator's view plus the view and
            // instantiation ids of every runtime-instantiated view in scene Main.
            var ids = new HashSet<int> { LevelGenerator.Instance.photonView.ViewID };
            foreach (PhotonView v in Object.FindObjectsByType<PhotonView>(FindObjectsSortMode.None).Where(v => v.isRuntimeInstantiated && v.gameObject.scene.name == "Main"))
                { ids.Add(v.ViewID); ids.Add(v.InstantiationId); }
            // Old cached messages are RPCs on those views, plus non-RPC messages of code 202 whose
            // content under byte key 7 holds one of the ids.
            List<SentMessage> old = PhotonHost.RoomCache.Select(c => c.Message)
                .Where(m => m.IsRpc ? ids.Contains(m.ViewId) : m.Code == 202 && ids.Contains((int)((Hashtable)m.Content)[(byte)7])).ToList();
            // At least one code 202 message must be found, so the removal check that follows is
            // not vacuous.
            Assert.Contains(old, m => m.Code == 202);
            // Going to the lobby changes the level, after which none of the collected messages may
            // remain cached.
            Run("lobby");
            Assert.True(Logged("Histórico da cena: "));
            Assert.DoesNotContain(PhotonHost.RoomCache, c => old.Contains(c.Message));
        }

        [Fact]
        public void AnOldViewStillAliveBlocksDirectEntryButTheLevelStillChanges()
        {
            Run("host Sala", "level", "frames 60");
            // Keeping a valuable's parent across the scene load leaves an old view registered; the
            // plugin must log that direct entry is unavailable while the level still changes to
            // the lobby, and a failure prints the filtered log.
            Object.DontDestroyOnLoad(Object.FindObjectsByType<ValuableObject>(FindObjectsSortMode.None).First().transform.parent.gameObject);
            Run("lobby");
            Assert.True(Logged("Entrada direta indisponível nesta sala: uma instância da cena antiga permanece registrada."), string.Join("\n", S.Log.Where(l => !l.Contains("Módulo") && !l.Contains("observada"))));
            Assert.Equal(RunManager.instance.levelLobby, RunManager.instance.levelCurrent);
        }
    }
}
