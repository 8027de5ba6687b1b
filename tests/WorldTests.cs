/*
 * Integration tests drive the host's map tab of the room page with scripted keys, typing and
 * clicks, then check game and network state. Each test hosts a room, sometimes adds a guest, loads
 * a level and waits a few frames. It then opens a section with OpenWorld and presses its controls;
 * risky actions need a confirming second click, which Twice sends. Assertions read RunManager, the
 * directors, scene objects found through All, the on-screen text and the RPCs delivered to the
 * guest.
 */
using System;
using System.Linq;
using GameStandIn;
using Photon.Pun;
using Photon.Pun.StandIn;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;
using Object = UnityEngine.Object;

namespace RepoGeral.Tests
{
    /// <summary>W: the host's "Mapa" tab of the room page (WorldTools).</summary>
    public class WorldTests : PluginTest
    {
        // The modules are static and outlive the previous test's game, whose clock ran further.
        public WorldTests() { Engine.DeltaTime = 600f; Engine.Frame(); Engine.DeltaTime = 1f / 60f; }

        static RunManager Run_ => RunManager.instance;
        /// <summary>
        /// Returns every instance of the type that Unity finds in the scene, in no guaranteed
        /// order, so callers should not rely on which element comes first.
        /// </summary>
        static T[] All<T>() where T : Object => Object.FindObjectsByType<T>(FindObjectsSortMode.None);

        /// <summary>Panel → Sala → Entradas em andamento (page 6) → tab "Mapa" → the section.</summary>
        void OpenWorld(string section)
        {
            // F8 opens the panel, and the two frames let it build before the first click.
            Run("key F8", "frames 2");
            Click("Sala"); Click("Entradas em andamento"); Click("Mapa"); Click(section);
        }

        /// <summary>
        /// The second label is the confirmation control that the first click brings up.
        /// </summary>
        void Twice(string first, string second) { Click(first); Click(second); }

        [Fact]
        public void NextPhaseThenBackToTheLobbyChangeTheTeamsLevel()
        {
            Run("host Sala", "guest Ana", "level", "frames 30");
            OpenWorld("Fase e mapa");
            // Advancing from the first level moves to the first shop level and raises
            // levelsCompleted from 0 to 1.
            Twice("Próxima fase", "Confirmar avanço");
            GameHost.WaitLevel();
            Assert.Equal(Run_.levelShop[0], Run_.levelCurrent);
            Assert.Equal(1, Run_.levelsCompleted);
            // Escape closes the panel, and the frames let the new level settle before the panel is
            // opened again.
            Run("key Escape", "frames 30");
            OpenWorld("Fase e mapa");
            Twice("Voltar ao lobby", "Confirmar volta ao lobby");
            Assert.Contains("Retornando a equipe ao lobby…", Screen);
            GameHost.WaitLevel(Run_.levelLobbyMenu);
            // Checks that the guest received UpdateLevelRPC naming the lobby menu level, so the
            // change reached the whole team and not only the host.
            Assert.Contains(PhotonHost.DeliveredTo(GameHost.FindGuest("Ana").Player), m => m.Method == "UpdateLevelRPC" && (string)m.Args[0] == Run_.levelLobbyMenu.name);
        }

        [Fact]
        public void TheArenaIsReachedAndBackToTheLobbyIsOffThere()
        {
            Run("host Sala", "level", "frames 30");
            OpenWorld("Fase e mapa");
            Twice("Ir à arena", "Confirmar arena");
            GameHost.WaitLevel(Run_.levelArena[0]);
            Run("key Escape", "frames 30");
            OpenWorld("Fase e mapa");
            // In the arena the lobby button is still shown but disabled, and a notice explains
            // why.
            Assert.Contains(GuiHost.Controls, c => c.Text == "Voltar ao lobby" && !c.Enabled);
            Assert.Contains("O retorno ao lobby fica disponível fora da arena.", Screen);
        }

        [Fact]
        public void AChosenMapLoadsNextAndThePhaseNumberIsSet()
        {
            Run("host Sala", "level", "frames 30");
            OpenWorld("Fase e mapa");
            // Typing phase 5 stores 4 completed levels, because the phase is one more than the
            // completed count; both RunManager and the "level" run stat take that 4.
            Run("type 5", "frames 2");
            Click("Aplicar");
            Assert.Equal(4, Run_.levelsCompleted);
            Assert.Equal(4, StatsManager.instance.runStats["level"]);
            // The map picked here loads on the confirmed switch, so "Estação ártica" must end on
            // "Level - Arctic".
            Click("Estação ártica");
            Twice("Abrir mapa selecionado", "Confirmar troca de mapa");
            GameHost.WaitLevel();
            Assert.Equal("Level - Arctic", Run_.levelCurrent.name);
        }

        [Fact]
        public void BlockingNewEntriesClosesTheRoom()
        {
            Run("host Sala", "level", "frames 150");
            Assert.True(PhotonNetwork.CurrentRoom.IsOpen);
            OpenWorld("Fase e mapa");
            Click("Bloquear novas entradas");
            // The frames give the closed-room flag time to take effect before it is read.
            Run("frames 60");
            Assert.False(PhotonNetwork.CurrentRoom.IsOpen);
            // The block is also saved as EntradaDiretaNaPartida = false in the plugin config.
            Assert.Contains("EntradaDiretaNaPartida = false", Run("config"));
            // With the room closed, a new guest's attempt to join must throw.
            Assert.ThrowsAny<Exception>(() => S.Run("guest Bia"));
        }

        [Fact]
        public void RevealedValuablesAppearOnAGuestsMap()
        {
            Run("host Sala", "guest Ana", "level", "frames 30");
            // Takes a snapshot of the undiscovered valuables before the reveal, so the message
            // count and the per-object checks cover exactly these.
            ValuableObject[] hidden = All<ValuableObject>().Where(v => !v.discovered).ToArray();
            Assert.NotEmpty(hidden);
            OpenWorld("Valores e extrações");
            Click("Revelar valores para a equipe");
            Run("frames 30");
            Assert.Contains(hidden.Length + " valores revelados nos mapas da equipe.", Screen);
            var delivered = PhotonHost.DeliveredTo(GameHost.FindGuest("Ana").Player);
            // Each hidden valuable must reach the guest as a DiscoverRPC addressed to its own
            // photon view id.
            Assert.All(hidden, v => Assert.Contains(delivered, m => m.Method == "DiscoverRPC" && m.ViewId == v.photonView.ViewID));
            Assert.All(hidden, v => Assert.True(Map.Instance.HasValuable(v)));
            // A second reveal finds nothing left and reports that instead of sending anything.
            Click("Revelar valores para a equipe");
            Assert.Contains("Todos os valores disponíveis já foram descobertos.", Screen);
        }

        [Fact]
        public void ExtractionsAreUnlockedAndOneActivated()
        {
            Run("host Sala", "level", "frames 30");
            ExtractionPoint[] points = All<ExtractionPoint>();
            // Sets a lock on the second point by hand, so the unlock step has something to clear.
            points[1].isLocked = true; // a lock the game left behind
            OpenWorld("Valores e extrações");
            Click("Destravar extrações");
            Assert.False(points[1].isLocked);
            Click("Ativar extração");
            Run("frames 5");
            // Activation starts exactly one point, and the round director records that an
            // extraction is active.
            Assert.Single(points, p => p.currentState == ExtractionPoint.State.Active);
            Assert.True(RoundDirector.instance.extractionPointActive);
            Click("Destravar extrações");
            // While one extraction is active, the unlock action is refused with this message.
            Assert.Contains("Já existe uma extração ativa; conclua-a antes de abrir outra.", Screen);
        }

        [Fact]
        public void AllMonstersAreFrozenPacifiedCalledRemovedAndKilled()
        {
            Run("host Sala", "level", "frames 30");
            // The test level holds exactly one enemy, and its parent object tracks whether it is
            // spawned.
            Enemy enemy = All<Enemy>().Single();
            EnemyParent parent = enemy.GetComponentInParent<EnemyParent>();
            OpenWorld("Monstros e objetos");
            Click("Congelar todos"); Click("Suspender perseguições");
            Run("frames 30");
            Assert.True(enemy.IsFrozen && enemy.ChaseDisabled);
            // Reactivating clears both the freeze and the chase suspension together.
            Click("Reativar monstros");
            Run("frames 60");
            Assert.False(enemy.IsFrozen || enemy.ChaseDisabled);
            Click("Atrair atenção");
            Assert.Equal(EnemyState.Investigate, enemy.CurrentState);
            // Removal despawns the enemy without killing it, and the director may spawn it again
            // later.
            Twice("Retirar monstros", "Confirmar retirada");
            Assert.False(parent.Spawned);
            Assert.Contains("Monstros retirados; podem retornar pelo diretor se não estiver pausado.", Screen);
            Click("Aparecimento de monstros");
            // Keeping monsters active respawns the removed enemy within the 30 frames that follow.
            Click("Manter monstros ativos");
            Run("frames 30");
            Assert.True(parent.Spawned);
            Twice("Eliminar todos os monstros", "Confirmar eliminação");
            Assert.True(enemy.GetComponent<EnemyHealth>().dead);
        }

        [Fact]
        public void NewMonsterSpawnsArePausedUntilSwitchedOff()
        {
            Run("host Sala", "level", "frames 30");
            OpenWorld("Monstros e objetos");
            Click("Aparecimento de monstros");
            Click("Pausar novos aparecimentos");
            Run("frames 30");
            Assert.True(EnemyDirector.instance.spawnPaused);
            // The same control toggles the pause, so a second click turns it off.
            Click("Pausar novos aparecimentos");
            Assert.False(EnemyDirector.instance.spawnPaused);
        }

        [Fact]
        public void BatteriesAreRechargedAndLooseObjectsFloat()
        {
            Run("host Sala", "level", "frames 30");
            ItemBattery[] batteries = All<ItemBattery>();
            // Drains every battery to 10, so a recharge to 100 can be seen.
            foreach (ItemBattery battery in batteries) battery.batteryLife = 10f;
            OpenWorld("Monstros e objetos");
            Click("Objetos");
            Click("Recarregar agora");
            Assert.All(batteries, b => Assert.Equal(100f, b.batteryLife));
            // This option keeps recharging, so batteries drained again are back at 100 after 40
            // frames.
            Click("Recarregar baterias");
            foreach (ItemBattery battery in batteries) battery.batteryLife = 10f;
            Run("frames 40");
            Assert.All(batteries, b => Assert.Equal(100f, b.batteryLife));
            Rigidbody vase = All<ValuableObject>().First().GetComponent<Rigidbody>();
            Click("Gravidade zero");
            Run("frames 20");
            Assert.False(vase.useGravity);
            // Zero gravity is a toggle; the second click gives gravity back to loose objects.
            Click("Gravidade zero");
            Run("frames 40");
            Assert.True(vase.useGravity);
        }

        [Fact]
        public void TheTeamBalanceTakesOnlyWholeNumbersUpToAHundredMillion()
        {
            // Searching for "saldo" brings up the balance setting; the label that follows, with
            // its two spaces and arrow, must match the text exactly.
            Run("host Sala", "guest Ana", "level", "frames 30", "key F8", "frames 2", "click Buscar", "type saldo", "frames 2");
            Click("Sala  ›");
            // Each value breaks a different rule: a fraction, a negative, one above 100,000,000,
            // an exponent and a space between digit groups.
            foreach (string wrong in new[] { "12.5", "-1", "100000001", "1e3", "5 000" })
            {
                Run("type " + wrong, "frames 2");
                Click("Aplicar saldo");
                Assert.Equal(0, StatsManager.instance.GetRunStatCurrency());
            }
            // Exactly one warning is logged for each of the five rejected inputs.
            Assert.Equal(5, S.Log.Count(l => l.Contains("Warning") && l.Contains("Digite o saldo total desejado, de 0 a 100.000.000.")));
            // The upper bound itself is accepted.
            Run("type 100000000", "frames 2");
            Click("Aplicar saldo");
            Assert.Equal(100000000, StatsManager.instance.GetRunStatCurrency());
            Assert.Contains("Saldo atualizado.", Screen);
            // The new balance is sent to the guest through ReceiveSyncData.
            Assert.Contains(PhotonHost.DeliveredTo(GameHost.FindGuest("Ana").Player), m => m.Method == "ReceiveSyncData");
        }
    }
}
