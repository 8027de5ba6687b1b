/*
 * Checks the plugin's visual, targeting and context-menu features in a running level, using input
 * commands, panel clicks and direct checks on scene objects. G4Test gives the three fixtures
 * shared helpers: See fails with the whole screen text, Open presses F8 and clicks a path of
 * labels in order, and One finds the first matching scene component. VisualTests covers markers,
 * map reveal, image tweaks, the dock, the north-up map, camera modes and the trail. TargetTests
 * covers the host's selection, area powers, orbiting guns, orbs and particles. ContextMenuTests
 * covers the F menu on objects, players, monsters and carts. Tests that hook Camera.onPreRender to
 * capture a render always unhook in finally.
 */
using System;
using System.Linq;
using GameStandIn;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace RepoGeral.Tests
{
    public abstract class G4Test : PluginTest
    {
        /// <summary>
        /// Uses Assert.True with a message rather than Assert.Contains, so a failure prints the
        /// missing text followed by the whole screen.
        /// </summary>
        protected void See(string text) => Assert.True(Screen.Contains(text), "Not on screen: " + text + "\n" + Screen);
        /// <summary>
        /// F8 opens the panel once, then each label is clicked in the order given, so the path must
        /// follow the panel's page nesting.
        /// </summary>
        protected void Open(params string[] clicks) { Run("key F8"); foreach (string text in clicks) Click(text); }
        /// <summary>
        /// With no predicate the first component found is returned; LINQ First throws when nothing
        /// matches, so a missing object fails the test.
        /// </summary>
        protected static T One<T>(Func<T, bool> where = null) where T : Component =>
            UnityEngine.Object.FindObjectsByType<T>(FindObjectsSortMode.None).First(x => where == null || where(x));
    }

    /// <summary>Page 7 "Minha visão": markers, map, image, dock info, north-up map, camera, trail.</summary>
    public class VisualTests : G4Test
    {
        /// <summary>
        /// Counts MapValuable markers under the map overlay, inactive ones included; given a
        /// valuable, only markers whose target is that valuable count.
        /// </summary>
        static int MapMarkers(ValuableObject of = null) =>
            Map.Instance.OverLayerParent.GetComponentsInChildren<MapValuable>(true).Count(m => of == null || m.target == of);

        [Fact]
        public void ItemMarkersLabelTheValuablesInViewWithValueAndDistance()
        {
            Run("level");
            Open("Você", "Minha visão", "Marcadores", "Na tela", "Itens e valores");
            See("Ligue esta categoria para ajustar alcance, filtros e cor.");
            Click("Mostrar itens e valores");
            Run("key Escape", "look Valuable Clock", "frames 70");
            // The pattern accepts any dollar value and a distance of 20 to 29 m for the aimed
            // clock.
            Assert.Matches(@"Relógio · \$\d+ · 2\d m", Screen);
            // The handgun's label shows its battery instead of a value.
            See("Pistola · bateria 100% · ");
        }

        [Fact]
        public void MonsterMarkersFollowTheMonster()
        {
            Run("level");
            Open("Você", "Minha visão", "Marcadores", "Na tela", "Inimigos", "Mostrar inimigos");
            Run("key Escape", "look Enemy", "key F");
            Click("Seguir você");
            // After following for 1000 frames the monster is aimed at again, and its marker must
            // read 1 to 4 m.
            Run("frames 1000", "look Enemy", "frames 30");
            Assert.Matches(@"Caçador · [1-4] m", Screen);
        }

        [Fact]
        public void MarkersHideValuablesWithoutAValueAndBadNumbersAndKeepTheirRange()
        {
            Run("level");
            Open("Você", "Minha visão", "Marcadores", "Na tela", "Itens e valores", "Mostrar itens e valores");
            ValuableObject[] clocks = UnityEngine.Object.FindObjectsByType<ValuableObject>(FindObjectsSortMode.None).Where(v => v.name.Contains("Clock")).ToArray();
            Run("key Escape", "look Valuable Clock", "frames 70");
            See("Relógio · $");
            // Clearing dollarValueSet hides the marker; with the flag set, a NaN value also hides
            // it, and a real value of 900 shows it again.
            foreach (ValuableObject clock in clocks) clock.dollarValueSet = false;
            Run("frames 15");
            Assert.DoesNotContain("Relógio", Screen);
            foreach (ValuableObject clock in clocks) { clock.dollarValueSet = true; clock.dollarValueCurrent = float.NaN; }
            Run("frames 15");
            Assert.DoesNotContain("Relógio", Screen);
            foreach (ValuableObject clock in clocks) clock.dollarValueCurrent = 900f;
            Run("frames 15");
            See("Relógio · $900 · ");
            Open("Você", "Minha visão", "Marcadores", "Na tela", "Itens e valores");
            // Lowering the range to 10 m hides the clock, whose label read over 20 m before, and
            // the config stores Distancia0 = 10.
            Run("slide Mostrar até 10", "key Escape", "frames 70");
            Assert.DoesNotContain("Relógio", Screen);
            Assert.Contains("Distancia0 = 10", Run("config"));
        }

        [Fact]
        public void RevealPutsEveryValuableOnTheOwnMapAndTakesOnlyItsOwnMarkersBack()
        {
            Run("level");
            // Before reveal only some valuables are discovered, so the test requires fewer markers
            // than valuables.
            int valuables = UnityEngine.Object.FindObjectsByType<ValuableObject>(FindObjectsSortMode.None).Length, discovered = MapMarkers();
            Assert.True(discovered < valuables);
            Open("Você", "Minha visão", "Marcadores", "No mapa", "Mostrar objetos valiosos");
            Run("frames 70");
            Assert.Equal(valuables, MapMarkers());
            // Turning reveal off must remove only the markers it added, bringing the count back to
            // the discovered ones.
            Click("Mostrar objetos valiosos");
            Run("frames 2");
            Assert.Equal(discovered, MapMarkers());
        }

        [Fact]
        public void AGameAddOnARevealedValuableKeepsOneMarkerThatStaysWhenRevealGoesOff()
        {
            Run("level");
            ValuableObject piano = One<ValuableObject>(v => v.name.Contains("Piano"));
            Open("Você", "Minha visão", "Marcadores", "No mapa", "Mostrar objetos valiosos");
            Run("frames 70");
            Map.Instance.AddValuable(piano); // the game discovers it
            Run("frames 2");
            // The game's own add must not create a second marker for an already revealed valuable,
            // and that marker stays once reveal is off.
            Assert.Equal(1, MapMarkers(piano));
            Click("Mostrar objetos valiosos");
            Run("frames 2");
            Assert.Equal(1, MapMarkers(piano));
        }

        [Fact]
        public void ImageTweaksClearFogBrightenAndWidenTheViewThenRestore()
        {
            Run("level");
            Camera camera = SemiFunc.MainCamera();
            // The level starts with fog, so both the tweak and its restore are observable.
            Assert.True(RenderSettings.fog);
            Open("Você", "Minha visão", "Marcadores", "Imagem", "Tirar neblina", "Clarear ambiente", "Ampliar campo de visão");
            Run("slide Campo de visão 110", "frames 2");
            Assert.False(RenderSettings.fog);
            // Brightening sets a white ambient light at intensity 1.3, and the widened view takes
            // the slider's 110.
            Assert.Equal(Color.white, RenderSettings.ambientLight);
            Assert.Equal(1.3f, RenderSettings.ambientIntensity);
            Assert.Equal(110f, camera.fieldOfView);
            Click("Tirar neblina"); Click("Clarear ambiente"); Click("Ampliar campo de visão");
            Run("frames 2");
            // Switching the three off brings back fog, intensity 1 and a 60 field of view.
            Assert.True(RenderSettings.fog);
            Assert.Equal(1f, RenderSettings.ambientIntensity);
            Assert.Equal(60f, camera.fieldOfView);
        }

        [Fact]
        public void BrighteningNeverLowersABrighterScene()
        {
            Run("level");
            // With the scene already at 2, brightening must keep 2 rather than lowering it to 1.3.
            RenderSettings.ambientIntensity = 2f;
            Open("Você", "Minha visão", "Marcadores", "Imagem", "Clarear ambiente");
            Run("frames 2");
            Assert.Equal(2f, RenderSettings.ambientIntensity);
        }

        [Fact]
        public void DockShowsThePlayersInTheRoomUnlessTheOptionIsOff()
        {
            Run("level");
            // Offline the dock reads one player in the room and 0 ms; after hosting with a guest
            // it reads two.
            See("R.O.P.E  ·  1 na sala  ·  0 ms");
            Run("menu", "host Sala", "guest Ana", "level", "frames 40");
            See("·  2 na sala  ·");
            Open("Você", "Minha visão", "Marcadores", "Imagem", "Mostrar dados da sala");
            Run("key Escape", "frames 40");
            // With room data off, the dock falls back to the open-panel hint and the config stores
            // InformacoesDaSala = false.
            See("Abrir painel R.O.P.E");
            Assert.Contains("InformacoesDaSala = false", Run("config"));
        }

        /// <summary>
        /// Map camera rotation captured as it renders, set by SeeMap through Camera.onPreRender.
        /// </summary>
        Quaternion mapRendered;
        /// <summary>
        /// Filters by camera name, so only the dedicated map camera's render is recorded.
        /// </summary>
        void SeeMap(Camera camera) { if (camera.name == "Dirt Finder Map Camera") mapRendered = camera.transform.rotation; }

        [Fact]
        public void NorthUpRendersTheMapWithNorthOnTopOnlyDuringTheRender()
        {
            Run("level", "look Valuable Clock");
            Camera.onPreRender += SeeMap;
            try
            {
                // Holding Tab shows the map, and two frames give it a render to capture.
                Run("hold Tab", "frames 2");
                Assert.True(Vector3.Dot(mapRendered * Vector3.up, Vector3.right) > 0.99f); // follows the player's heading
                Run("release Tab");
                Open("Você", "Minha visão", "Marcadores", "No mapa", "Norte fixo");
                Run("key Escape", "hold Tab", "frames 2");
                // With north up, the rendered up points along world forward, yet afterwards the
                // camera's own up is back along right, so the rotation is changed only for the
                // render.
                Assert.True(Vector3.Dot(mapRendered * Vector3.up, Vector3.forward) > 0.99f);
                Assert.True(Vector3.Dot(DirtFinderMapPlayer.Instance.mapCamera.transform.up, Vector3.right) > 0.99f);
                Assert.Contains("NorteFixo = true", Run("config"));
            }
            finally { Camera.onPreRender -= SeeMap; }
        }

        [Fact]
        public void NorthUpLeavesATiltedCameraAloneAndReportsAMissingOne()
        {
            Run("level");
            Camera map = DirtFinderMapPlayer.Instance.mapCamera;
            // A camera tilted 60 degrees about x cannot take north up; its local rotation must
            // stay exactly as set, and the page shows a notice.
            map.transform.localRotation = Quaternion.Euler(60f, 0f, 0f);
            Open("Você", "Minha visão", "Marcadores", "No mapa", "Norte fixo");
            Run("key Escape", "hold Tab", "frames 2");
            Assert.Equal(Quaternion.Euler(60f, 0f, 0f), map.transform.localRotation);
            Open("Você", "Minha visão", "Marcadores", "No mapa");
            See("Esta câmera não aceita norte fixo. A orientação original foi preservada.");

            Run("key Escape", "release Tab", "level"); // new scene: notices cleared, and here the map camera is not the dedicated one
            // Renaming the camera means it is no longer the map camera the plugin looks for, and
            // after 200 frames the page reports that no compatible one was found.
            DirtFinderMapPlayer.Instance.mapCamera.name = "Other Camera";
            Run("hold Tab", "frames 200");
            Open("Você", "Minha visão", "Marcadores", "No mapa");
            See("Câmera de mapa compatível não encontrada.");
        }

        /// <summary>
        /// Main camera position captured as it renders, set by SeeMain for the camera tagged
        /// MainCamera.
        /// </summary>
        Vector3 mainRendered;
        void SeeMain(Camera camera) { if (camera.CompareTag("MainCamera")) mainRendered = camera.transform.position; }

        [Fact]
        public void F5CyclesBehindFrontAndFirstPersonForTheRenderOnly()
        {
            Run("level");
            Camera.onPreRender += SeeMain;
            try
            {
                Vector3 eye = SemiFunc.MainCamera().transform.position;
                // The first F5 renders from 3 m behind the eye while the camera transform keeps
                // the eye position, the avatar shows itself, and the config stores the behind
                // view.
                Run("key F5", "frames 1");
                Assert.Equal(eye - Vector3.forward * 3f, mainRendered);
                Assert.Equal(eye, SemiFunc.MainCamera().transform.position);
                Assert.True(PlayerAvatar.instance.playerAvatarVisuals.ShowingSelf);
                Assert.Contains("Visao = TerceiraPessoaAtras", Run("config"));
                // The second F5 renders from 3 m in front; the third returns to the eye, which is
                // first person.
                Run("key F5", "frames 1");
                Assert.Equal(eye + Vector3.forward * 3f, mainRendered);
                Run("key F5", "frames 1");
                Assert.Equal(eye, mainRendered);
            }
            finally { Camera.onPreRender -= SeeMain; }
        }

        [Fact]
        public void TheCameraStopsShortOfWallsAndF5IsIgnoredWithThePanelOpen()
        {
            Run("level");
            Camera.onPreRender += SeeMain;
            try
            {
                Vector3 eye = SemiFunc.MainCamera().transform.position;
                // F5 pressed with the panel open is ignored, so the view stays first person.
                Run("key F8", "key F5", "frames 1");
                Assert.Contains("Visao = PrimeiraPessoa", Run("config"));
                Click("Você"); Click("Minha visão"); Click("Câmera"); Click("Atrás");
                // A 4 by 4 m wall, 0.2 m thick, placed 1.5 m behind the eye blocks the behind
                // view.
                var wall = new GameObject("Wall");
                wall.transform.position = eye - Vector3.forward * 1.5f;
                wall.AddComponent<BoxCollider>().size = new Vector3(4f, 4f, 0.2f);
                Run("key Escape", "frames 2");
                Assert.Equal(eye.z - 1.17f, mainRendered.z, 2); // the 0.18 m sphere meets the wall face (1.4 m) at 1.22 m, less 0.05
                Assert.True(PlayerAvatar.instance.playerAvatarVisuals.ShowingSelf);
                // With the wall at 0.6 m behind the eye the avatar is no longer shown.
                wall.transform.position = eye - Vector3.forward * 0.6f;
                Run("frames 2");
                Assert.False(PlayerAvatar.instance.playerAvatarVisuals.ShowingSelf);
            }
            finally { Camera.onPreRender -= SeeMain; }
        }

        [Fact]
        public void TheTrailRecordsTheWayFromTheTruckAndShowsItWhenLookingBack()
        {
            Run("level");
            Open("Você", "Minha visão", "Trilha", "Mostrar minha trilha");
            Run("frames 20");
            See("Pronto. Saia do caminhão para gravar o caminho de volta.");
            // Walking forward for 120 frames leaves the truck and records points; aiming back
            // toward the truck then shows the return hint.
            Run("key Escape", "hold W", "frames 120", "release W", "frames 2");
            PlayerController.instance.AimAt(new Vector3(-1.2f, 0f, -4f));
            Run("frames 20");
            See("Volta ao caminhão · refaça os pontos");
            Open("Você", "Minha visão", "Trilha");
            // The trail page reports a single-digit recorded length.
            Assert.Matches(@"Caminho gravado · \d m\. Siga os pontos no chão para voltar\.", Screen);
        }

        [Fact]
        public void TheTrailWaitsForTheTruckAndPausesInFlight()
        {
            // The player walks out before the trail is turned on, so recording waits until the
            // player passes the truck.
            Run("level", "hold W", "frames 120", "release W");
            Open("Você", "Minha visão", "Trilha", "Mostrar minha trilha");
            Run("frames 20");
            See("Passe pelo caminhão para começar a gravar.");
            // After F6 the trail page must report recording paused during flight.
            Run("key Escape", "frames 20", "key F6", "frames 20");
            Open("Você", "Minha visão", "Trilha");
            See("Gravação pausada durante o voo.");
        }
    }

    /// <summary>Page 11 "Alvos" (host): monsters, objects, area powers, guns, orbs, particles.</summary>
    public class TargetTests : G4Test
    {
        /// <summary>
        /// Opens the host's Alvos page on the given tab.
        /// </summary>
        void Targets(string tab) => Open("Sala", "Ferramentas", "Alvos", tab);
        /// <summary>
        /// Aims at the named object first, since selection takes whatever is under the crosshair.
        /// </summary>
        void SelectAimed(string name) { Run("look " + name); Targets("Alvo"); Click("Selecionar na mira"); }
        static float Distance(Component a, Vector3 b) => Vector3.Distance(a.transform.position, b);

        [Fact]
        public void ASelectedMonsterIsFrozenBlindedCalmedAndLedThenReleased()
        {
            Run("level");
            Enemy enemy = One<Enemy>();
            SelectAimed("Enemy");
            See("Alvo selecionado.");
            Click("Congelar"); Click("Bloquear visão"); Click("Suspender perseguição");
            Run("frames 30");
            // Freeze, blind and calm are toggles, and all three must be on after 30 frames.
            Assert.True(enemy.IsFrozen && enemy.ChaseDisabled && enemy.Vision.VisionDisabled);
            float x = enemy.transform.position.x;
            // Clicking Congelar again unfreezes, so Seguir você can move the monster toward a
            // destination within 0.5 m of a point 3 m behind the host.
            Click("Congelar"); Click("Seguir você");
            Run("frames 60");
            Transform me = PlayerAvatar.instance.transform;
            Assert.True(Vector3.Distance(enemy.NavMeshAgent.Destination, me.position - me.forward * 3f) < 0.5f);
            Assert.True(enemy.transform.position.x < x - 1f); // on its way
            // Restoring clears all three states and releases the target.
            Click("Restaurar e soltar alvo");
            Run("frames 40");
            Assert.False(enemy.IsFrozen || enemy.ChaseDisabled || enemy.Vision.VisionDisabled);
        }

        [Fact]
        public void BlindingNeedsVisionAndFollowingNeedsANavMeshAgent()
        {
            Run("level");
            Enemy enemy = One<Enemy>();
            // Without vision and nav agent components both actions refuse with a notice, and no
            // toggle shows as on.
            UnityEngine.Object.DestroyImmediate(enemy.GetComponent<EnemyVision>());
            UnityEngine.Object.DestroyImmediate(enemy.GetComponent<EnemyNavMeshAgent>());
            SelectAimed("Enemy");
            Click("Bloquear visão");
            See("Este monstro não usa visão nativa; pode reagir a som ou contato.");
            Click("Seguir você");
            See("Este monstro não usa navegação terrestre compatível.");
            Assert.DoesNotContain("\nLIGADO", Screen);
        }

        [Fact]
        public void AFrozenObjectStaysKinematicUntilReleased()
        {
            Run("level");
            Rigidbody gun = One<ItemGun>().GetComponent<Rigidbody>();
            SelectAimed("Item Gun Handgun");
            See("Arma selecionada");
            Click("Congelar objeto");
            Run("frames 60");
            Assert.True(gun.isKinematic);
            Click("Congelar objeto");
            Run("frames 30");
            Assert.False(gun.isKinematic);
        }

        [Fact]
        public void AValuableCommittedToExtractionCannotBeSelected()
        {
            Run("level");
            // A valuable committed to extraction is skipped by selection, which reports nothing
            // aimed and no target selected.
            One<ValuableObject>(v => v.name.Contains("Piano")).committedToExtraction = true;
            SelectAimed("Valuable Piano");
            See("Nenhum objeto ou monstro disponível na mira.");
            See("Nenhum alvo selecionado");
        }

        [Fact]
        public void AreaPowersFreezeNearbyMonstersPullObjectsAndRepelThem()
        {
            Run("level");
            Enemy enemy = One<Enemy>();
            enemy.EnemyTeleported(new Vector3(3f, 0f, 2f)); // a monster comes close
            Rigidbody cart = One<PhysGrabCart>().GetComponent<Rigidbody>();
            // The point 4 m ahead of the camera; pulled objects must end at least 1 m closer to it
            // than before.
            Vector3 ahead = SemiFunc.MainCamera().transform.position + Vector3.forward * 4f;
            float before = Vector3.Distance(cart.position, ahead);
            Targets("Área");
            Click("Paralisar monstros");
            Run("frames 20");
            Assert.True(enemy.IsFrozen);
            Click("Atrair objetos");
            Run("frames 60");
            Assert.True(Vector3.Distance(cart.position, ahead) < before - 1f);
            // Pull is switched off before measuring, so only the repel can push the cart more than
            // 1 m farther away.
            Click("Atrair objetos");
            Vector3 me = PlayerAvatar.instance.transform.position;
            float near = Vector3.Distance(cart.position, me);
            Click("Repelir agora");
            See("corpos repelidos; impactos usam o dano normal do jogo.");
            Run("frames 30");
            Assert.True(Vector3.Distance(cart.position, me) > near + 1f);
        }

        [Fact]
        public void RepelSkipsHeldObjectsAndALevelChangeSwitchesThePowersOff()
        {
            // The cart is held when repel runs, so it is skipped and the count is 0.
            Run("level", "grab Item Cart Medium");
            Targets("Área");
            Click("Repelir agora");
            See("0 corpos repelidos");
            Click("Barreira física"); Click("Paralisar monstros");
            // After a level change the barrier and area freeze are both stored as false.
            Run("key Escape", "drop", "level");
            string config = Run("config");
            Assert.Contains("Barreira = false", config);
            Assert.Contains("ParalisarArea = false", config);
        }

        [Fact]
        public void ASelectedGunOrbitsThePlayerAndFiresFromThePanelOrWithG()
        {
            Run("level");
            ItemGun gun = One<ItemGun>();
            SelectAimed("Item Gun Handgun");
            Click("Alternar órbita");
            // RunUntil steps up to 300 frames until the gun orbits within 2.5 m of a point 1 m
            // above the player.
            Assert.True(GameStandIn.GameHost.RunUntil(() => Distance(gun, PlayerAvatar.instance.transform.position + Vector3.up) < 2.5f, 300));
            Click("Disparar");
            // The panel fires one gun for one shot; after enabling G, the key fires the second
            // shot.
            See("1 armas acionadas.");
            Assert.Equal(1, gun.shotsFired);
            Click("Armas"); Click("Disparar com G");
            Run("key Escape", "frames 30", "key G", "frames 2");
            Assert.Equal(2, gun.shotsFired);
        }

        [Fact]
        public void OrbitRefusesAHeldGunAndASeventhAndOnlyReadyGunsFire()
        {
            Run("level");
            One<ItemGun>().GetComponent<PhysGrabObject>().Teleport(new Vector3(1f, 0.1f, 0f), Quaternion.identity); // within reach
            // A held gun is refused for orbit until it is dropped.
            Run("grab Item Gun Handgun");
            Targets("Alvo");
            Click("Selecionar na mira"); Click("Alternar órbita");
            See("Solte a arma primeiro.");
            Run("key Escape", "drop");
            GameObject prefab = Resources.Load<GameObject>(GameHost.GunPath);
            // Six more guns make seven; each is grabbed, selected, dropped and orbited in turn,
            // and the seventh is refused at the six-gun limit.
            for (int i = 0; i < 6; i++) UnityEngine.Object.Instantiate(prefab, new Vector3(i * 0.5f, 0.1f, 1f), Quaternion.identity).name = "Gun " + i;
            Run("frames 2");
            foreach (string gun in new[] { "Item Gun Handgun", "Gun 0", "Gun 1", "Gun 2", "Gun 3", "Gun 4", "Gun 5" })
            {
                Run("grab " + gun);
                Targets("Alvo");
                Click("Selecionar na mira");
                Run("drop");
                Click("Alternar órbita");
                Run("key Escape", "frames 2");
            }
            Targets("Armas");
            See("6 de 6 armas");
            See("Limite de seis armas em órbita.");
            // Draining every battery leaves no gun ready, so firing reports none.
            foreach (ItemGun gun in UnityEngine.Object.FindObjectsByType<ItemGun>(FindObjectsSortMode.None)) gun.battery.batteryLife = 0f;
            Run("frames 2");
            Click("Disparar");
            See("Sem arma pronta");
        }

        static EnemyValuable[] Orbs() => UnityEngine.Object.FindObjectsByType<EnemyValuable>(FindObjectsSortMode.None);
        /// <summary>
        /// Spawns orbs 0.8 m apart along x from the given start, 0.5 m up.
        /// </summary>
        static void DropOrbs(int count, float x) { for (int i = 0; i < count; i++) EnemyDirector.instance.SpawnEnemyValuable(new Vector3(x + i * 0.8f, 0.5f, 0f)); }

        [Fact]
        public void OrbsNearbyMergeIntoOneWithTheSummedValueAndStayProtected()
        {
            Run("level", "frames 30", "key F8", "frames 2");   // two monsters made in front of you, then every monster killed
            Click("Criar"); Run("frames 30"); Click("Monstros"); Click("Catálogo"); Run("type Monstro", "frames 2"); Click("+"); Click("Criar aqui agora");
            Run("frames 30", "key Escape", "frames 2", "hit Enemy 100", "hit Enemy 100", "hit Enemy 100", "frames 5");
            // Only orbs within 7 m of the player count, and exactly two must lie there.
            EnemyValuable[] near = Orbs().Where(o => Vector3.Distance(o.transform.position, PlayerAvatar.instance.transform.position) < 7f).ToArray();
            Assert.Equal(2, near.Length);
            float sum = near.Sum(o => o.valuableObject.dollarValueCurrent);
            Targets("Orbes");
            Click("Fundir orbes próximos");
            Run("frames 2");
            See("2 orbes fundidos");
            // Unity objects compare as false once destroyed, so the predicate o => o picks the one
            // surviving orb, which must hold the summed value.
            Assert.Equal(sum, Assert.Single(near, o => o).valuableObject.dollarValueCurrent);
            Click("Proteger orbes");
            Run("frames 200");
            // After 200 frames the protected orb is indestructible.
            Assert.True(Orbs()[0].physGrabObject.IsIndestructible);
            // With one orb left, merging again asks for at least two.
            Click("Fundir orbes próximos");
            See("Aproxime pelo menos dois orbes prontos e soltos.");
        }

        [Fact]
        public void OrbsBreakWithoutExplodingAndPassTheLimitOfTenWhenAsked()
        {
            Run("level");
            PlayerHealth health = PlayerAvatar.instance.playerHealth;
            DropOrbs(2, -1f);
            Run("frames 5");
            Run("hit Enemy Valuable", "frames 2");   // the game breaks one
            // The game's own break explodes and leaves health at 70; with the no-explosion option
            // the next break removes the last orb without damage.
            Assert.Equal(70, health.health);
            Targets("Orbes");
            Click("Quebra sem explosão"); Click("Remover limite de 10 orbes");
            Run("hit Enemy Valuable", "frames 2");
            Assert.Empty(Orbs());
            Assert.Equal(70, health.health);
            // Twelve orbs pass the limit of ten, and all stay because the limit was removed.
            DropOrbs(12, 20f);
            Run("frames 5");
            Assert.Equal(12, Orbs().Length);
        }

        [Fact]
        public void StaffParticlesAreClonedLocallyAtThePlayer()
        {
            Run("level");
            Targets("Área");
            Click("Mostrar partículas");
            See("Partículas locais ligadas; convidados não veem este efeito.");
            // The clone must be playing and carry no PhotonView, so it exists only locally, placed
            // 1 m above the player.
            ParticleSystem effect = One<ParticleSystem>(p => p.name == "Loaded Particles(Clone)");
            Assert.True(effect.isPlaying && !effect.GetComponentInParent<Photon.Pun.PhotonView>());
            Assert.Equal(PlayerAvatar.instance.transform.position + Vector3.up, effect.transform.position);
            Click("Desligar partículas");
            Run("frames 1");
            // Unity's bool conversion is false once the clone is destroyed.
            Assert.False(effect);
        }

        [Fact]
        public void ParticlesNeedAStaffLoadedFirst()
        {
            Run("level");
            // Destroying the loaded staff asset, with asset destruction allowed, leaves nothing to
            // clone.
            UnityEngine.Object.DestroyImmediate(Resources.Load<GameObject>(GameHost.StaffPath), true);
            Targets("Área");
            Click("Mostrar partículas");
            See("Crie um cajado de gravidade zero primeiro");
        }
    }

    /// <summary>The F menu next to the aimed object, player, monster or cart.</summary>
    public class ContextMenuTests : G4Test
    {
        /// <summary>
        /// Aims through a command, opens the F menu and waits a frame for it to draw.
        /// </summary>
        void Menu(string target) => Run("look " + target, "key F", "frames 1");
        /// <summary>
        /// Aims at the component's position directly, for objects a name would not single out.
        /// </summary>
        void Menu(Component target) { PlayerController.instance.AimAt(target.transform.position); Run("frames 1", "key F", "frames 1"); }
        /// <summary>
        /// Reads the Enabled flag of the control listed right after the one with that text.
        /// </summary>
        static bool RowEnabled(string label) => GuiHost.Controls[GuiHost.Controls.ToList().FindIndex(c => c.Text == label) + 1].Enabled;
        /// <summary>
        /// Picks the matching valuable with the lowest x.
        /// </summary>
        static ValuableObject Nearest(string name) => UnityEngine.Object.FindObjectsByType<ValuableObject>(FindObjectsSortMode.None)
            .Where(v => v.name.Contains(name)).OrderBy(v => v.transform.position.x).First();

        [Fact]
        public void FOnAnObjectEditsItsValueAndWeight()
        {
            Run("level");
            ValuableObject clock = Nearest("Clock");
            Menu(clock);
            See("R.O.P.E · OBJETO · ANFITRIÃO");
            Click("Ajustar valor");
            // Typing 5000 and Enter sets the clock's value directly.
            Run("type 5000", "key Enter", "frames 2");
            Assert.Equal(5000f, clock.dollarValueCurrent);
            Click("Voltar"); Click("Peso");
            // A non-numeric weight is refused with the 0,05 to 500 range; the light preset then
            // sets the mass to 0.1 within three decimals.
            Run("type abc");
            Click("Aplicar peso");
            See("Use um número de 0,05 a 500.");
            Click("Leve · 0,1 kg");
            Run("frames 5");
            Assert.Equal(0.1f, clock.GetComponent<Rigidbody>().mass, 3);
        }

        [Fact]
        public void FOnNothingOrOnAMonsterAsHost()
        {
            Run("level");
            // Aiming at empty space shows the host hint listing player, monster or object.
            PlayerController.instance.AimAt(new Vector3(-1.2f, 5f, -2f));
            Run("key F", "frames 1");
            See("Mire em um jogador, monstro ou objeto e aperte F.");
            Enemy enemy = One<Enemy>();
            Menu("Enemy");
            See("R.O.P.E · MONSTRO · ANFITRIÃO");
            Click("Congelar");
            Run("frames 10");
            Assert.True(enemy.IsFrozen);
            Click("Comportamento normal");
            Run("frames 40");
            Assert.False(enemy.IsFrozen);
        }

        [Fact]
        public void FOnAPlayerBringsThemOverAndToTheTruck()
        {
            Run("host Sala", "guest Ana", "level");
            PlayerAvatar ana = GameHost.FindGuest("Ana").Avatar;
            Transform me = PlayerAvatar.instance.transform;
            Menu("Ana");
            See("R.O.P.E · JOGADOR · ANFITRIÃO");
            Click("Trazer até mim");
            Run("frames 5");
            See("Jogador trazido até você.");
            // Bringing the guest places her 1.5 m to the host's right, within 0.3 m.
            Assert.True(Vector3.Distance(ana.transform.position, me.position + me.right * 1.5f) < 0.3f);
            Click("Levar ao caminhão");
            Run("frames 5");
            Assert.True(Vector3.Distance(ana.transform.position, LevelGenerator.Instance.LevelPathTruck.transform.position) < 1.3f);
            // With the truck path cleared, sending a player to the truck is refused.
            LevelGenerator.Instance.LevelPathTruck = null;
            Click("Levar ao caminhão");
            See("Caminhão ainda não disponível.");
        }

        [Fact]
        public void AGuestsFMenuOnlyAimsAtPlayers()
        {
            // As a guest, aiming at nothing shows a hint that mentions only players.
            JoinAsGuest();
            PlayerController.instance.AimAt(new Vector3(0f, 5f, 10f));
            Run("frames 1", "key F", "frames 1");
            See("Mire em um jogador e aperte F para copiar a aparência.");
        }

        [Fact]
        public void CarryingAPlayerHoldsThemBehindTheHostUntilReleased()
        {
            Run("host Sala", "guest Ana", "level");
            PlayerAvatar ana = GameHost.FindGuest("Ana").Avatar;
            Transform me = PlayerAvatar.instance.transform;
            Menu("Ana");
            Click("Carregar jogador");
            Run("frames 30");
            See("Jogador nas costas.");
            // Carrying makes the guest tumble, with the tumble held 0.8 m behind and 1.1 m above
            // the host.
            Assert.True(ana.isTumbling);
            Assert.True(Vector3.Distance(ana.tumble.transform.position, me.position - me.forward * 0.8f + Vector3.up * 1.1f) < 0.3f);
            Click("Soltar jogador");
            Run("frames 2");
            Assert.False(ana.isTumbling);
        }

        [Fact]
        public void TheCarryEndsWhenTheHostTumbles()
        {
            Run("host Sala", "guest Ana", "level");
            PlayerAvatar ana = GameHost.FindGuest("Ana").Avatar;
            Menu("Ana");
            Click("Carregar jogador");
            Run("key Escape", "frames 10");
            PlayerAvatar.instance.tumble.TumbleSet(true, false, false); // the host falls over
            Run("frames 10");
            // The host's tumble ends the carry, and the Alvos page no longer offers to release
            // her.
            Assert.False(ana.isTumbling);
            Open("Sala", "Ferramentas", "Alvos");
            Assert.DoesNotContain("Soltar Ana", Screen);
        }

        [Fact]
        public void FOnACartDrivesItToThePlayer()
        {
            Run("level");
            PhysGrabCart cart = One<PhysGrabCart>();
            // The cart is moved away first, so driving must bring it over 2 m closer within 90
            // frames.
            cart.GetComponent<PhysGrabObject>().Teleport(new Vector3(3f, 0.3f, 4f), Quaternion.identity);
            Vector3 me = PlayerAvatar.instance.transform.position;
            float far = Vector3.Distance(cart.transform.position, me);
            Menu("Item Cart Medium");
            See("R.O.P.E · CARRINHO · ANFITRIÃO");
            Click("Pilotar carrinho…"); Click("Vir até você");
            See("Carrinho seguindo a rota.");
            Run("frames 90");
            Assert.True(Vector3.Distance(cart.transform.position, me) < far - 2f);
        }

        [Fact]
        public void AFrozenCartCannotBeDriven()
        {
            Run("level");
            Menu("Item Cart Medium");
            // A frozen cart refuses to be driven until it rests on the ground.
            Click("Congelar");
            Run("frames 5");
            Click("Pilotar carrinho…"); Click("Vir até você");
            See("Solte o carrinho no chão primeiro.");
        }

        [Fact]
        public void GroupActionsFreezeEveryObjectAddedThroughTheFMenu()
        {
            Run("level");
            Rigidbody clock = Nearest("Clock").GetComponent<Rigidbody>(), vase = Nearest("Vase").GetComponent<Rigidbody>();
            Menu(clock);
            Click("Adicionar ao grupo");
            Run("key Escape", "frames 2");
            Menu(vase);
            Click("Adicionar ao grupo");
            // The group row counts both added objects.
            Click("Ações em grupo · 2 objetos");
            Click("Congelar grupo");
            Assert.False(RowEnabled("Congelar grupo")); // while the operation runs
            Run("frames 30");
            // The report counts both objects frozen and none skipped.
            See("Concluído: 2 objetos; 0 ignorados por estado incompatível.");
            Assert.True(clock.isKinematic && vase.isKinematic);
            Click("Limpar grupo");
            Assert.False(RowEnabled("Soltar grupo")); // and once the group is empty
        }
    }
}
