/*
 * Exercises the team HUD, cart commands, shopping planner, inventory slots, personal powers,
 * flight and jumping by sending player inputs through Run and Click. The asserts then read Screen,
 * the saved config, and the state of the game objects. Small helpers find the single cart, the
 * player's position and flat distances, and open the menu page each group of tests needs. Several
 * tests set up game state first, such as purchases or currency, before starting the lobby, shop or
 * level.
 */
using System.Linq;
using GameStandIn;
using Photon.Pun.StandIn;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace RepoGeral.Tests
{
    /// <summary>G6: team HUD, carts, shopping, inventory, movement and flight, driven as a player would.</summary>
    public class TeamCartsTests : PluginTest
    {
        /// <summary>
        /// Returns the first live object of type T and throws if there is none. The cart and gun
        /// helpers rely on there being exactly one of each.
        /// </summary>
        static T First<T>() where T : Object => Object.FindObjectsByType<T>(FindObjectsSortMode.None).First();
        static PhysGrabCart Cart => First<PhysGrabCart>();
        static Vector3 Me => PlayerController.instance.transform.position;
        /// <summary>
        /// Horizontal distance only, because carts, players and extraction points sit at different
        /// heights.
        /// </summary>
        static float Flat(Vector3 a, Vector3 b) => Vector2.Distance(new Vector2(a.x, a.z), new Vector2(b.x, b.z));
        /// <summary>
        /// Reads the saved settings again on every access, so each assert sees the latest write.
        /// </summary>
        string Config => Run("config");
        /// <summary>
        /// Opens the carts page and selects the nearest cart, so the commands that follow act on
        /// the one cart that Cart returns.
        /// </summary>
        void OpenCarts() { Run("key F8"); Click("Sala"); Click("Ferramentas"); Click("Carrinhos"); Click("Selecionar próximo"); }
        /// <summary>The cart drives to the nearest extraction and stops there.</summary>
        void DriveToExtraction() { Click("À extração"); GameHost.RunUntil(() => Screen.Contains("Carrinho chegou ao destino."), 900); }

        // ---- 1, 2: team indicator and roster

        [Fact]
        public void TeamChipCountsTheTeamAndF9HidesIt()
        {
            Run("host Sala", "guest Ana", "level", "frames 40");
            // With a host and one guest, the chip counts two people and shows the key that opens
            // the roster.
            Assert.Contains("Equipe · 2", Screen);
            Assert.Contains("F2 abrir", Screen);
            Run("key F9", "frames 2");
            Assert.DoesNotContain("Equipe ·", Screen);
            // Hiding the chip with F9 is saved to the config as MostrarPainel = false.
            Assert.Contains("MostrarPainel = false", Config);
            Run("key T", "frames 2", "key F9", "frames 40");   // chat open: the key is ignored
            // The chat is still open, and the chip staying hidden shows that this second F9 did
            // not turn it back on.
            Assert.True(ChatManager.instance.StateIsActive());
            Assert.DoesNotContain("Equipe ·", Screen);
        }

        [Fact]
        public void F2OpensTheRosterWithHealthAndEscClosesIt()
        {
            Run("host Sala", "guest Ana", "level", "frames 40");
            Run("hit Ana 80", "frames 5", "key F2", "frames 30");   // Ana's client applies the hit and reports her health
            Assert.Contains("Recolher", Screen);
            // An 80-point hit on 100 health leaves 20/100. The cursor is shown while the roster is
            // open and hidden again after Escape.
            Assert.Contains("20/100", Screen);
            Assert.True(Cursor.visible);
            Run("key Escape", "frames 10");
            Assert.DoesNotContain("Recolher", Screen);
            Assert.False(Cursor.visible);
        }

        [Fact]
        public void RosterKeepsOutOfTheCentreAndSavesTheFittedPosition()
        {
            Run("level", "frames 40");
            string path = S.Plugin.Config.ConfigFilePath;       // the player edits the .cfg
            // The default horizontal 0.98 and vertical 0.3 are replaced with 0.5 and 0, which
            // would put the roster in the centre at the top.
            System.IO.File.WriteAllText(path, System.IO.File.ReadAllText(path).Replace("PosicaoHorizontal = 0.98", "PosicaoHorizontal = 0.5").Replace("PosicaoVertical = 0.3", "PosicaoVertical = 0"));
            S.Plugin.Config.Reload();
            Run("key F2", "frames 5", "key Escape", "frames 2");
            // Collects the float settings of the team panel section by key. After the roster is
            // opened and closed, these must show a horizontal position of 0.68 or more and a
            // vertical position between 0.2 and 0.3.
            var team = S.Plugin.Config.Where(p => p.Key.Section == "Painel da equipe" && p.Value.BoxedValue is float).ToDictionary(p => p.Key.Key, p => (float)p.Value.BoxedValue);
            Assert.InRange(team["PosicaoHorizontal"], 0.68f, 1f);
            Assert.InRange(team["PosicaoVertical"], 0.2f, 0.3f);
        }

        // ---- 3 to 7: carts

        [Fact]
        public void CartAutopilotDrivesToTheExtractionAndRestoresItsState()
        {
            Run("level", "frames 30");
            OpenCarts();
            Click("À extração");
            // The cart is in the Pulling state right after the command. RunUntil then waits up to
            // 900 for the arrival text.
            Assert.Equal(PhysGrabCart.State.Pulling, Cart.currentState);
            GameHost.RunUntil(() => Screen.Contains("Carrinho chegou ao destino."), 900);
            // On arrival the cart must be within 1 unit of the extraction point horizontally and
            // locked.
            Assert.True(Flat(Cart.transform.position, First<ExtractionPoint>().transform.position) < 1f);
            Assert.Equal(PhysGrabCart.State.Locked, Cart.currentState);
        }

        [Fact]
        public void CartCommandsRefuseAHeldCartAndShortcutsNeedTheirToggle()
        {
            Run("level", "frames 30", "grab Cart");
            OpenCarts();
            Click("Até mim");
            // A held cart refuses commands, so none is moving.
            Assert.Contains("Solte o carrinho primeiro.", Screen);
            Assert.Contains("0 em movimento", Screen);
            // With cart shortcuts still off, L must not start a drive.
            Run("key Escape", "drop", "frames 20", "key L", "frames 60");
            Assert.NotEqual(PhysGrabCart.State.Pulling, Cart.currentState);
            OpenCarts();
            Click("Ver mais  +");
            Click("Atalhos de carrinho");
            Run("key Escape", "frames 20", "key K", "frames 2");
            // Once "Atalhos de carrinho" is turned on, K starts the drive and the setting is saved
            // as true.
            Assert.Equal(PhysGrabCart.State.Pulling, Cart.currentState);
            Assert.Contains("AtalhosAtivos = true", Config);
            Run("grab Cart", "frames 2");                  // a grab during the drive stops the motor
            Assert.Equal(PhysGrabCart.State.Handled, Cart.currentState);
        }

        [Fact]
        public void RideFollowsTheCartUntilYouJump()
        {
            Run("level", "frames 30");
            OpenCarts();
            Click("Pegar carona");
            // "Pegar carona" places the player above the cart.
            Assert.True(Me.y > Cart.transform.position.y);
            Click("À extração");
            Run("frames 90");
            // After ninety frames of driving, the player must still be within 0.5 of the cart
            // horizontally.
            Assert.True(Flat(Me, Cart.transform.position) < 0.5f, Me + " vs " + Cart.transform.position);
            Run("key Escape", "frames 20", "key Space", "frames 60");
            // Jumping ends the ride, so the cart pulls away to more than 1.5.
            Assert.True(Flat(Me, Cart.transform.position) > 1.5f);
        }

        [Fact]
        public void LoadAndUnloadMoveValuablesBetweenCartAndExtraction()
        {
            Run("level", "frames 30");
            OpenCarts();
            Click("Descarregar na extração");
            // Unloading is refused until the cart is within 6 m of an extraction point.
            Assert.Contains("Leve o carrinho a até 6 m da extração.", Screen);
            DriveToExtraction();
            Click("Carregar valores");
            // Loading at the extraction point puts both valuables in the cart.
            Assert.Contains("2 valores colocados no carrinho", Screen);
            Run("frames 30");
            Assert.Equal(2, Cart.itemsInCart.Count);
            Click("Ao caminhão");
            Run("frames 60");
            Click("Parar este");
            Run("frames 30");
            // The extraction point with the smallest x is the one this test measures against after
            // "Ao caminhão" is stopped part way.
            ExtractionPoint point = Object.FindObjectsByType<ExtractionPoint>(FindObjectsSortMode.None).OrderBy(p => p.transform.position.x).First();
            float away = Flat(Cart.transform.position, point.transform.position);
            // The cart stops 2 to 6 units from the point, inside the 6 m unloading range but off
            // the point itself, and both valuables stay on board.
            Assert.InRange(away, 2f, 6f);
            Assert.Equal(2, Cart.itemsInCart.Count);
            Click("Descarregar na extração");
            Assert.Contains("2 valores descarregados", Screen);
            Run("frames 30");
            Assert.Empty(Cart.itemsInCart);
            // Unloading empties the cart and leaves both valuables within 1 unit of the point.
            Assert.Equal(2, Object.FindObjectsByType<ValuableObject>(FindObjectsSortMode.None).Count(v => Flat(v.transform.position, point.transform.position) < 1f));
        }

        [Fact]
        public void OpenExtractionOpensTheNearestOneAndRefusesASecond()
        {
            Run("level", "frames 30");
            OpenCarts();
            Click("Abrir extração");
            Run("frames 5");
            var points = Object.FindObjectsByType<ExtractionPoint>(FindObjectsSortMode.None).OrderBy(p => p.transform.position.x).ToArray();
            // Points are ordered by x. The first must be active after the open command, and a
            // second request is refused while the other point stays idle.
            Assert.Equal(ExtractionPoint.State.Active, points[0].currentState);
            Click("Abrir extração");
            Assert.Contains("Já existe uma extração ativa", Screen);
            Assert.Equal(ExtractionPoint.State.Idle, points[1].currentState);
        }
    
        [Fact]
        public void GroupLoadWithoutACartNearbySaysSo()
        {
            // Both items are bought before the lobby loads so that they appear in the truck.
            StatsManager.instance.ItemPurchase("Item Gun Handgun");
            StatsManager.instance.ItemPurchase("Item Flashlight");
            Run("lobby", "frames 30", "look Item Flashlight", "key F");
            Click("Adicionar ao grupo");
            Run("key Escape", "frames 2", "look Item Gun Handgun", "key F");
            Click("Adicionar ao grupo");
            Run("key Escape", "frames 2", "key F8");
            Click("Sala");
            Click("Ferramentas");
            Click("Objeto");
            // The group button shows two of the twelve allowed. With no cart selected and none
            // within 6 m, loading is refused.
            Click("Seleção múltipla · 2 / 12");
            Click("Carregar no carrinho");
            Run("frames 3");
            Assert.Contains("Selecione um carrinho ou fique a até 6 m de um.", Screen);
        }

        // ---- 8: shopping planner

        [Fact]
        public void ShoppingPlannerComparesTwoBasketsAgainstStockAndMoney()
        {
            Run("shop", "frames 30");
            // The team's cash is set to 5, which the planner shows as "$ 5 mil".
            StatsManager.instance.SetRunStatSet("currency", 5);
            Run("key F8");
            Click("Você");
            Click("Planejar compras");
            Run("frames 70");
            Click("Buscar", 2);
            Run("type vida", "frames 2");
            Click("+");
            Click("+");
            Click("+", 2);
            Click("Comparar cestas A e B");
            // With 5 mil in cash, a shortfall of 1 and a surplus of 2 mean one basket costs 6 mil
            // and the other 3 mil. This fits two units in A and one in B at 3 mil each.
            Assert.Contains("Caixa da equipe: $ 5 mil", Screen);
            Assert.Contains("Falta: $ 1 mil", Screen);
            Assert.Contains("Sobra: $ 2 mil", Screen);
            Assert.Contains("1 unidades fora do estoque", Screen);
            Assert.Contains("Vida · atual 0: A → 2 · B → 1", Screen);
        }
    
        // ---- 9 to 13: inventories

        static InventorySpot Spot(int index) => Inventory.instance.GetSpotByIndex(index);
        /// <summary>
        /// The equippable part of the only gun, which is compared with what a slot holds.
        /// </summary>
        static ItemEquippable Gun => First<ItemGun>().GetComponent<ItemEquippable>();
        void OpenInventory() { Run("key F8"); Click("Você"); Click("Meu personagem"); Click("Inventário"); }
        /// <summary>The truck with one bought gun in it, held by the player.</summary>
        void HoldBoughtGunInTruck() { StatsManager.instance.ItemPurchase("Item Gun Handgun"); Run("lobby", "frames 30", "grab Item Gun Handgun"); }

        [Fact]
        public void TeamInventoriesListEachPlayersNativeSlots()
        {
            // Ana is given a pistol in a slot. The roster text between her name and the host's
            // entry must list it.
            Run("host Sala", "guest Ana", "level", "frames 30", "equip Ana Item Gun Handgun 1", "key F8");
            Click("Sala");
            Click("Pessoas");
            Click("Inventários");
            Run("frames 40");
            string screen = Screen;
            Assert.Contains("Quem está levando o quê?", screen);
            Assert.Contains("Pistola", screen.Substring(screen.IndexOf("Ana"), screen.IndexOf("Host (você)") - screen.IndexOf("Ana")));
            // Searching "ana" leaves only her entry, and "zzz" matches no one.
            Click("Buscar jogador");
            Run("type ana", "frames 2");
            Assert.Contains("Pistola", Screen);
            Assert.DoesNotContain("Host (você)", Screen);
            Run("type zzz", "frames 2");
            Assert.Contains("Nenhum nome encontrado", Screen);
        }

        [Fact]
        public void SlotButtonsStoreTheHeldItemAndTakeItOut()
        {
            HoldBoughtGunInTruck();
            OpenInventory();
            // The button labels are one more than the slot index, so "2 · Vazio" stores the held
            // gun in index 1.
            Click("2 · Vazio");
            Assert.Equal(Gun, Spot(1).CurrentItem);
            Click("2 · Pistola");                  // within 0.3 s: ignored
            Assert.Equal(Gun, Spot(1).CurrentItem);
            // Twenty frames pass the 0.3 s guard, so this second click takes the gun out and
            // unequips it.
            Run("frames 20");
            Click("2 · Pistola");
            Assert.Null(Spot(1).CurrentItem);
            Assert.False(Gun.IsEquipped());
            Run("frames 20");
            // Nothing is held now, so an empty slot asks for a storable item.
            Click("3 · Vazio");
            Assert.Contains("Segure um item que possa ser guardado", Screen);
        }

        [Fact]
        public void ExtraSlotsGrowWithTheSliderAndKeyFourUsesThem()
        {
            HoldBoughtGunInTruck();
            OpenInventory();
            // The slider raises the slot count to 5, and key 4 stores the held gun in index 3.
            Run("slide Espaços desejados 5", "frames 2");
            Assert.Equal(5, Inventory.instance.GetAllSpots().Count);
            Assert.Contains("5 · Vazio", Screen);
            Run("key Escape", "frames 20", "key Digit4", "frames 2");
            Assert.Equal(Gun, Spot(3).CurrentItem);
            OpenInventory();
            Run("slide Espaços desejados 3", "frames 2");
            // Asking for 3 slots still leaves 4 because the fourth holds the gun, while the config
            // records the requested 3.
            Assert.Equal(4, Inventory.instance.GetAllSpots().Count);   // slot 4 holds the gun
            Assert.Contains("QuantidadeDeSlots = 3", Config);
        }

        [Fact]
        public void KeepItemsOnDeathKeepsTheSlotsOnlyWhenOn()
        {
            HoldBoughtGunInTruck();
            OpenInventory();
            // With "Manter itens ao morrer" on, the gun stored with key 1 stays in index 0 and
            // stays equipped through death.
            Click("Manter itens ao morrer");
            Run("key Escape", "frames 20", "key Digit1", "frames 2");
            Assert.Equal(Gun, Spot(0).CurrentItem);
            PlayerAvatar.instance.PlayerDeath(-1);
            Run("frames 5");
            Assert.Equal(Gun, Spot(0).CurrentItem);
            Assert.True(Gun.IsEquipped());
            Assert.Contains("ManterAoMorrer = true", Config);
        }

        [Fact]
        public void DeathEmptiesTheSlotsWhenKeepIsOff()
        {
            HoldBoughtGunInTruck();
            // This time the option is left off, so death must empty index 0.
            Run("frames 20", "key Digit1", "frames 2");
            Assert.Equal(Gun, Spot(0).CurrentItem);
            PlayerAvatar.instance.PlayerDeath(-1);
            Run("frames 5");
            Assert.Null(Spot(0).CurrentItem);
        }

        [Fact]
        public void ReequipPutsTheSameBoughtItemBackInItsSlotNextStage()
        {
            // In the shop: a flashlight that is not bought goes to slot 1; the gun is bought (the balance set, the gun
            // carried to the extraction point and its button pressed).
            Run("shop", "frames 30", "grab Item Flashlight", "key Digit1", "frames 40");
            // "Reequipar na próxima etapa" marks what the slots hold for the next stage.
            BuyTheGunInTheShop();
            OpenInventory();
            Click("Reequipar na próxima etapa");
            Run("key Escape", "level", "frames 60");
            // The flashlight was not bought, so the next level leaves index 0 empty rather than
            // filling it with the level's own flashlight.
            Assert.Null(Spot(0).CurrentItem);   // the level's own flashlight is not taken for it
            Run("lobby", "frames 30", "grab Item Gun Handgun", "key Digit2", "frames 40", "level", "frames 60");
            // The bought gun, stored with key 2 in the truck, is put back in index 1 on the next
            // level and keeps its instance name.
            Assert.Equal("Item Gun Handgun/1", Spot(1).CurrentItem.GetComponent<ItemAttributes>().instanceName);
        }

        [Fact]
        public void ReequipRemembersNoItemThatTheGameDoesNotPreserve()
        {
            // The level's own gun (not bought, no instance name) goes to slot 2; a gun made in the truck must not take its place.
            Run("level", "frames 60");
            OpenInventory();
            Click("Reequipar na próxima etapa");
            // Walking forward brings the player to the level's gun, which is stored with key 2
            // while reequip is on.
            Run("key Escape", "frames 20", "look Item Gun Handgun", "hold W", "frames 120", "release W", "frames 20",
                "grab Item Gun Handgun", "key Digit2", "frames 40");
            Assert.NotNull(Spot(1).CurrentItem);
            Run("lobby", "frames 10", "key R", "frames 2"); Click("Criar"); Click("Itens"); Click("Catálogo");
            // A pistol made in the truck must not be put in index 1 in place of the level's gun.
            Run("frames 20", "type Pistola"); Click("Criar aqui agora"); Run("frames 60");
            Assert.Null(Spot(1).CurrentItem);
        }
    
        // ---- 14 to 18: personal powers and the join chime

        void OpenPowers() { Run("key F8"); Click("Você"); Click("Meu personagem"); Click("Poderes"); }
        void OpenRunAndCrouch() { Run("key F8"); Click("Você"); Click("Meu personagem"); Click("Movimento"); Click("Correr e agachar"); }
        /// <summary>
        /// Holding W for forty frames reaches a steady walking speed, and waiting thirty frames
        /// after release lets the player stop so that the next sample starts from rest.
        /// </summary>
        float WalkingSpeed()
        {
            Run("hold W", "frames 40");
            float speed = PlayerController.instance.rb.linearVelocity.magnitude;
            Run("release W", "frames 30");
            return speed;
        }

        [Fact]
        public void CustomSpeedMultipliesTheWalk()
        {
            Run("level", "frames 30");
            // The base walk is about 3 to one decimal place. A custom multiplier of 2 doubles it
            // to about 6 and is saved to the config.
            Assert.Equal(3f, WalkingSpeed(), 1);
            OpenRunAndCrouch();
            Click("Velocidade personalizada");
            Run("slide Velocidade personalizada 2", "key Escape", "frames 20");
            Assert.Equal(6f, WalkingSpeed(), 1);
            Assert.Contains("MultiplicadorVelocidade = 2", Config);
        }

        [Fact]
        public void NoOverchargeKeepsAHeavyCartFromOverchargingTheBeam()
        {
            Run("level", "frames 30", "grab Cart", "frames 60");
            PhysGrabber beam = PlayerAvatar.instance.physGrabber;
            // Held for sixty frames, the cart overcharges the beam past 0.1. With "Sem sobrecarga"
            // on, the beam keeps the grab and the overcharge stays at 0.
            Assert.True(beam.physGrabBeamOverCharge > 0.1f);
            Run("drop");
            OpenPowers();
            Click("Sem sobrecarga");
            Run("key Escape", "frames 20", "grab Cart", "frames 60");
            Assert.True(beam.grabbed);
            Assert.Equal(0f, beam.physGrabBeamOverCharge);
        }

        [Fact]
        public void InfiniteBatteryKeepsYourGunChargedButNotOthersItems()
        {
            StatsManager.instance.ItemPurchase("Item Gun Handgun");
            StatsManager.instance.ItemPurchase("Item Flashlight");
            Run("host Sala", "guest Ana", "lobby", "frames 30");
            OpenPowers();
            Click("Bateria infinita");
            // E with the gun held fires it. The gun must fire more than once and stay at 100
            // charge.
            Run("key Escape", "frames 20", "grab Item Gun Handgun", "key E", "frames 60");
            Guest ana = GameHost.FindGuest("Ana");   // Ana switches the flashlight on
            ItemToggle light = Object.FindObjectsByType<ItemAttributes>(FindObjectsSortMode.None).First(a => a.item.itemAssetName == "Item Flashlight").GetComponent<ItemToggle>();
            // The toggle RPC is received as if sent by Ana, so the flashlight is switched on by
            // another player and its battery must drain.
            PhotonHost.ReceiveRpc(ana.Player, light.photonView, "ToggleItemRPC", true, ana.Avatar.photonView.ViewID);
            Run("frames 60");
            ItemGun gun = First<ItemGun>();
            Assert.True(gun.shotsFired > 1);
            Assert.Equal(100f, gun.battery.batteryLife);
            Assert.True(light.GetComponent<ItemBattery>().batteryLife < 100f);
        }

        [Fact]
        public void OneHitKillsTakeAnyPositiveHitButSpareFullyResistantEnemies()
        {
            Run("level", "frames 30");
            OpenPowers();
            Click("Derrotar com um golpe");
            EnemyHealth enemy = First<EnemyHealth>();
            // A hit of 0 must not kill, so only positive hits trigger the one-hit rule.
            Run("hit Enemy 0");
            Assert.False(enemy.dead);
            enemy.damageResistance = 1f;
            // Full resistance of 1 blocks the hit entirely and health stays at 100. At 0.5 the
            // same hit kills, and the enemy drops its orb.
            Run("hit Enemy 10");
            Assert.Equal(100, enemy.healthCurrent);
            enemy.damageResistance = 0.5f;
            Run("hit Enemy 10");
            Assert.True(enemy.healthCurrent <= 0);
            Assert.NotEmpty(Object.FindObjectsByType<EnemyValuable>(FindObjectsSortMode.None));   // it dropped its orb
            Assert.Contains("InimigosUmGolpe = true", Config);
        }

        [Fact]
        public void JoinChimePlaysOnlyForPeopleWhoArriveAfterwards()
        {
            // Bob joins before the chime setting is turned on, so no chime may play for him.
            Run("host Sala", "lobbymenu", "frames 30", "guest Bob", "frames 30", "key F8");
            Click("Ajustes");
            Click("Preferências");
            Click("Interface e avisos");
            Click("Avisar quando alguém entrar");
            Run("frames 30");
            Assert.DoesNotContain(AudioHost.Played, p => p.Clip && p.Clip.name == "RepoGeral_Entrada");
            Run("guest Ana", "frames 30");
            // Ana joins after the setting is on, so the chime clip plays as a one-shot.
            Assert.Contains(AudioHost.Played, p => p.Clip && p.Clip.name == "RepoGeral_Entrada" && p.OneShot);
        }
    
        // ---- 19 to 22: crouch-sprint, flight, walls, endless jump

        [Fact]
        public void CrouchSprintKeepsSprintingWithoutSpendingStamina()
        {
            Run("level", "frames 30", "hold W", "hold LeftShift", "hold LeftCtrl", "frames 40");
            PlayerController body = PlayerController.instance;
            // While crouching, sprinting continues with energy still at its starting value.
            Assert.True(body.Crouching && body.sprinting);
            Assert.Equal(body.EnergyStart, body.EnergyCurrent);
            Run("release LeftCtrl", "frames 30");
            // Releasing crouch leaves a normal sprint, which does spend energy.
            Assert.True(body.EnergyCurrent < body.EnergyStart);   // standing sprint still costs
            Run("release W", "release LeftShift");
            OpenRunAndCrouch();
            Click("Correr agachado");
            Run("key Escape", "frames 20", "hold W", "hold LeftShift", "hold LeftCtrl", "frames 20");
            // Clicking "Correr agachado" turns the option off, so crouching with shift no longer
            // sprints, and the config records false.
            Assert.True(body.Crouching && !body.sprinting);
            Assert.Contains("CorrerAgachado = false", Config);
        }

        [Fact]
        public void F6FliesUpWithJumpAndRestoresGravityWhenOff()
        {
            Run("level", "frames 30", "key F6", "hold Space", "frames 30", "release Space");
            Rigidbody body = PlayerController.instance.rb;
            // F6 with Space held climbs above 2 with gravity off.
            Assert.True(Me.y > 2f, Me.ToString());
            Assert.False(body.useGravity);
            float height = Me.y;
            Run("frames 30");
            // Over thirty more frames the height holds to two decimal places.
            Assert.Equal(height, Me.y, 2);                // hovering: no gravity, no fall build-up
            Run("key F6", "frames 60");
            Assert.True(body.useGravity);
            // Turning flight off restores gravity, and sixty frames bring the player back below
            // 0.2.
            Assert.True(Me.y < 0.2f);
        }

        [Fact]
        public void FlightEndsOnDeathAndOnALevelChange()
        {
            Run("level", "frames 30", "key F7", "frames 5");
            Rigidbody body = PlayerController.instance.rb;
            // F7 turns off both gravity and collisions, and death must restore both.
            Assert.False(body.useGravity || body.detectCollisions);
            PlayerAvatar.instance.PlayerDeath(-1);
            Run("frames 2");
            Assert.True(body.useGravity && body.detectCollisions);
            Run("level", "frames 30", "key F6", "frames 5");
            Assert.False(PlayerController.instance.rb.useGravity);
            // Flight started with F6 must also end when a new level loads, and the F8 menu then
            // shows it as off.
            Run("level", "frames 5", "key F8", "frames 2");
            Assert.True(PlayerController.instance.rb.useGravity);
            Assert.Contains("Voar\nDESLIGADO", Screen);
        }

        [Fact]
        public void F7PassesThroughTheFloorAndReturnsToTheLastClearPoint()
        {
            Run("level", "frames 30", "key F7", "frames 2");
            Rigidbody body = PlayerController.instance.rb;
            Assert.False(body.detectCollisions);
            Run("hold LeftCtrl", "frames 12", "release LeftCtrl", "frames 2");
            // With collisions off, holding Ctrl for twelve frames sinks the player below -0.4.
            Assert.True(Me.y < -0.4f, Me.ToString());          // inside the floor
            Run("key F7", "frames 2");
            Assert.True(body.detectCollisions);
            // Turning F7 off restores collisions and returns the player to the last clear point
            // above -0.05.
            Assert.True(Me.y > -0.05f, Me.ToString());
        }

        [Fact]
        public void EndlessJumpJumpsAgainInTheAir()
        {
            Run("level", "frames 30", "key Space", "frames 20", "key Space", "frames 2");
            // Without a bought extra jump, the second Space in the air adds little upward speed.
            Assert.True(PlayerController.instance.rb.linearVelocity.y < 2f);    // no extra jump bought
            Run("frames 60", "key F8");
            Click("Você");
            Click("Meu personagem");
            Click("Movimento");
            Click("Saltos ilimitados");
            Run("key Escape", "frames 20", "key Space", "frames 20", "key Space", "frames 2");
            // Once "Saltos ilimitados" is on, the air jump rises faster than 3 while the
            // extra-jump counter stays at 0.
            Assert.True(PlayerController.instance.rb.linearVelocity.y > 3f);
            Assert.Equal(0, PlayerController.instance.JumpExtraCurrent);
        }
    }
}
