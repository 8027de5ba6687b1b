/*
 * Drives the plugin's spawn catalogue and object editor through the same inputs a player would
 * use. Run takes command strings such as key presses, frame counts and typed text, Click presses a
 * control by its label, and the asserts read the visible text from Screen, the saved settings from
 * Run("config"), and the game components themselves. SpawnTests opens the create page, filters the
 * catalogue and checks how many objects appear, where they appear, and how the creation queue and
 * placement preview behave. ObjectEditTests first selects an object by holding it with the grab
 * beam and pressing F, then opens an editor tab and checks that each edit reaches the component it
 * targets.
 */
using System.Linq;
using GameStandIn;
using RepoGeral.Example;
using UnityEngine;
using Xunit;

namespace RepoGeral.Tests
{
    /// <summary>G3 jobs 7–10: the spawn catalogue of page 2 "Criar", creating now or with a placement preview.</summary>
    public class SpawnTests : PluginTest
    {
        /// <summary>
        /// Counts every live object of type T, unsorted. Tests take the difference between two
        /// counts, so objects the level already holds never affect the result.
        /// </summary>
        static int Count<T>() where T : Object => Object.FindObjectsByType<T>(FindObjectsSortMode.None).Length;

        /// <summary>
        /// The order matters: R opens the menu and two frames let it draw before the page, tab and
        /// "Catálogo" are clicked. The twenty frames give the catalogue time to fill before the
        /// search text is typed, because typing earlier would filter a list that is still empty.
        /// </summary>
        void OpenCreate(string tab, string search)
        {
            Run("key R", "frames 2"); Click("Criar"); Click(tab); Click("Catálogo"); Run("frames 20", "type " + search);
        }

        /// <summary>
        /// Aims at the point four units ahead of the local player.
        /// PosicionarCreatesWhereTheGhostWasConfirmed computes the same point as its expected spot,
        /// and the twenty frames let the preview follow the new aim before the click confirms it.
        /// </summary>
        void AimAtFloor() { PlayerController.instance.AimAt(GameHost.Local.transform.position + GameHost.Local.transform.forward * 4f); Run("frames 20"); }

        [Fact]
        public void TheCatalogueListsFiltersAndKeepsFavourites()
        {
            Run("level"); OpenCreate("Fichas", "");
            // Seeing the refresh message and a chip entry shows that the catalogue loaded for the
            // current match.
            Assert.Contains("Catálogo atualizado.", Screen);
            Assert.Contains("Caixa de fichas — rara", Screen);
            // Typing "pist" in the Itens tab must leave exactly one option, which is the entry the
            // star then marks. The favourite is written to the config at once, under Favoritos.
            Click("Itens"); Run("type pist");
            Assert.Contains("1 opções", Screen);
            Click("☆");
            Assert.Contains("Favoritos = 0%3AItems%2FItem%20Gun%20Handgun", Run("config"));
            // "type" with no text empties the search, so only the Favoritos filter narrows the
            // list. The one starred entry must remain.
            Run("type"); Click("Favoritos");
            Assert.Contains("1 opções", Screen);
        }

        [Fact]
        public void OutsideAMatchTheCatalogueWaits()
        {
            // No level has been started, so there is no match and the page shows the waiting text
            // in place of the catalogue.
            Run("key R", "frames 2"); Click("Criar");
            Assert.Contains("Catálogo aguardando a partida", Screen);
        }

        [Fact]
        public void CriarAquiAgoraMakesTheChosenAmountInFront()
        {
            // A guest is present so that spawning has to go through the room. The snapshot taken
            // before spawning, together with Except, isolates the newly made swords.
            Run("host Sala", "guest Ana", "level"); OpenCreate("Itens", "Espada");
            ItemMelee[] before = Object.FindObjectsByType<ItemMelee>(FindObjectsSortMode.None);
            // The amount starts at 1, and each "+" adds one: 1 + 2 = 3. This is the count asserted
            // below and the QuantidadePorClique value saved to the config.
            Click("+"); Click("+"); Click("Criar aqui agora"); Run("frames 5");
            ItemMelee[] made = Object.FindObjectsByType<ItemMelee>(FindObjectsSortMode.None).Except(before).ToArray();
            Assert.Equal(3, made.Length);
            // The made objects must be room views, not views owned by the local player.
            Assert.All(made, m => Assert.True(m.GetComponent<Photon.Pun.PhotonView>().IsRoomView));
            // "In front" is checked as a distance of 2 to 4.5 units from the player.
            Assert.All(made, m => Assert.InRange(Vector3.Distance(m.transform.position, GameHost.Local.transform.position), 2f, 4.5f));
            Assert.Contains("Criação concluída: 3 objeto(s) de “Espada”.", Screen);
            string config = Run("config");
            Assert.Contains("QuantidadePorClique = 3", config);
            // A successful creation also records the entry under Recentes.
            Assert.Contains("Recentes = 0%3AItems%2FItem%20Melee%20Sword", config);
        }

        [Fact]
        public void AValuableTakesTheTypedPriceAndBadPricesAreRefused()
        {
            Run("level"); OpenCreate("Valores", "Rel");
            // The price field is found by its label, which shows the current price ("0" at first).
            // After 2500 is applied, the label reads "2500", which is why the second edit below
            // clicks that text.
            Click("0"); Run("type 2500"); Click("Criar aqui agora"); Run("frames 3");
            Assert.Contains(Object.FindObjectsByType<ValuableObject>(FindObjectsSortMode.None), v => v.dollarValueCurrent == 2500f);
            Assert.Contains("PreçoDoObjeto = 2500", Run("config"));
            Click("2500"); Run("type 2000000"); Click("Criar aqui agora");
            // 2,000,000 is above the 1,000,000 ceiling, so the creation is refused and the refusal
            // text names the range.
            Assert.Contains("Digite um preço entre 0 e 1.000.000.", Screen);
        }

        [Fact]
        public void TheQueueRefusesMoreThan64PendingObjects()
        {
            Run("level"); OpenCreate("Itens", "Espada");
            // Nine "+" clicks raise the amount to 10. No frames run between the eight create
            // clicks, so nothing leaves the queue, and 80 requested objects exceed the 64 that may
            // be pending.
            for (int i = 0; i < 9; i++) Click("+");
            for (int i = 0; i < 8; i++) Click("Criar aqui agora");
            Assert.Contains("A fila de criação está cheia.", Screen);
        }

        [Fact]
        public void CancelStopsPendingCreationsAndKeepsTheMadeOnes()
        {
            Run("level"); OpenCreate("Itens", "Espada");
            int before = Count<ItemMelee>();
            for (int i = 0; i < 9; i++) Click("+");
            // Ten swords are queued. Two frames let some of them spawn before the cancel, so the
            // count lands between 1 and 9 and the status reports how many of the 10 were made.
            Click("Criar aqui agora"); Run("frames 2");
            Click("Cancelar minhas criações pendentes"); Run("frames 20");
            int made = Count<ItemMelee>() - before;
            Assert.InRange(made, 1, 9);
            Assert.Contains("Criação cancelada · " + made + " / 10 criados.", Screen);
        }

        [Fact]
        public void PosicionarCreatesWhereTheGhostWasConfirmed()
        {
            Run("level"); OpenCreate("Itens", "Espada");
            int before = Count<ItemMelee>();
            // With the default amount of 1, Posicionar opens a preview titled with that amount and
            // the entry name, and nothing is created until the click confirms it.
            Click("Posicionar"); Run("frames 2");
            Assert.Contains("Posicionar 1 × Espada", Screen);
            // The expected spot is taken before aiming, using the same formula as AimAtFloor.
            Vector3 spot = GameHost.Local.transform.position + GameHost.Local.transform.forward * 4f;
            AimAtFloor(); Run("mouseclick", "frames 3");
            Assert.Equal(before + 1, Count<ItemMelee>());
            Assert.Contains(Object.FindObjectsByType<ItemMelee>(FindObjectsSortMode.None), m => Vector3.Distance(m.transform.position, spot) < 1f);
        }

        [Fact]
        public void PlacementNeedsAFloorAndEndsOnEscOrALevelChange()
        {
            Run("level"); OpenCreate("Itens", "Espada");
            int before = Count<ItemMelee>();
            // Aiming 30 units straight up leaves no floor under the aim, so the confirm click must
            // be refused.
            Click("Posicionar"); PlayerController.instance.AimAt(GameHost.Local.transform.position + Vector3.up * 30f);
            Run("frames 20", "mouseclick", "frames 3");
            Assert.Contains("Aponte para um piso.", Screen);
            // Escape ends the preview, and the count check proves the refused click created
            // nothing.
            Run("key Escape", "frames 2");
            Assert.Contains("Posicionamento cancelado. Nenhum objeto foi criado.", Screen);
            Assert.Equal(before, Count<ItemMelee>());
            // A second preview is started and then ended by loading a level rather than by Escape,
            // and it must produce the same cancel message.
            Run("key R", "frames 2"); Click("Criar"); Click("Posicionar"); Run("level", "frames 2");
            Assert.Contains("Posicionamento cancelado. Nenhum objeto foi criado.", Screen);
        }
    }

    /// <summary>G3 jobs 11–19: the object editor of page 5 "Objeto" and the F menu on an object.</summary>
    public class ObjectEditTests : PluginTest
    {
        /// <summary>
        /// Shorthand for the local player's avatar, used for distances and the grab beam.
        /// </summary>
        static PlayerAvatar Local => GameHost.Local;
        /// <summary>
        /// Looks an object up by name and takes the PhysGrabObject on it or on a parent, so a name
        /// that resolves to a child part still yields the grabbable body.
        /// </summary>
        static PhysGrabObject Obj(string name) => Session.Find(name).GetComponentInParent<PhysGrabObject>();
        /// <summary>
        /// Picks the first valuable whose dollar value has been set. First throws if the level
        /// holds none, which fails the test early.
        /// </summary>
        static ValuableObject Valuable => Object.FindObjectsByType<ValuableObject>(FindObjectsSortMode.None).First(v => v.dollarValueSet);

        /// <summary>The player walks up to the object, holds it with the beam, presses F and lets go.</summary>
        void Select(string name) => Run(Near(name), "key F", "frames 2", "key Escape", "drop");
        /// <summary>
        /// The teleport runs as soon as Near is called, so the object is already 1.5 units ahead of
        /// the player and 0.5 up, within beam reach, when Run executes the returned "grab" command.
        /// </summary>
        static string Near(string name)
        {
            Obj(name).Teleport(Local.transform.position + Local.transform.forward * 1.5f + Vector3.up * 0.5f, Quaternion.identity);
            return "grab " + name;
        }
        /// <summary>
        /// Follows the menu path to the "Objeto" page. The tab argument is optional, and when it is
        /// null the page opens on its default tab.
        /// </summary>
        void OpenEditor(string tab = null) { Run("key R", "frames 2"); Click("Sala"); Click("Ferramentas"); Click("Objeto"); if (tab != null) Click(tab); }
        /// <summary>
        /// The value field's label is the current value truncated to an integer (for example,
        /// 1234.7 shows as "1234"), so clicking that text focuses the field. ValueOf returns clock,
        /// so clock must be set first, as SelectValuable does.
        /// </summary>
        void TypeValue(string text) { Click(((int)ValueOf().dollarValueCurrent).ToString()); Run("type " + text); }
        ValuableObject ValueOf() => clock;
        ValuableObject clock;
        /// <summary>
        /// Storing the valuable in clock lets later asserts read the same object that was selected.
        /// </summary>
        void SelectValuable() { clock = Valuable; Select(clock.name); }

        [Fact]
        public void FOnAHeldObjectSelectsItAndTheSelectionOutlastsTheGrab()
        {
            // F is pressed while the sword is still held. Letting go afterwards checks that the
            // editor keeps showing the selection along with its mass and its loose state.
            Run("level"); Run(Near("Item Melee Sword"), "key F", "frames 2");
            Assert.Contains("Espada", Screen);
            Run("key Escape", "drop"); OpenEditor();
            Assert.Contains("Espada", Screen);
            Assert.Contains("1.5 kg · Solto", Screen);
        }

        [Fact]
        public void SelectingNeedsAHeldItemThatIsNotAPlayerNorExtracted()
        {
            // With nothing in hand, the select button only shows how to select.
            Run("host Sala", "guest Ana", "level"); OpenEditor(); Click("Selecionar objeto da mão");
            Assert.Contains("Segure um objeto com o feixe de agarrar e aperte F.", Screen);
            PlayerTumble ana = GameHost.FindGuest("Ana").Avatar.tumble;
            // Tumbling Ana turns her avatar into a grabbable physics body. The mouse press keeps
            // the grab held while F is pressed, and the editor's intro text shows that nothing was
            // selected.
            ana.TumbleSet(true, false, false); Run("key Escape", "frames 2");
            UnityEngine.StandIn.InputHost.MousePress(0); Local.physGrabber.GrabObject(ana.physGrabObject); Run("key F", "frames 2");
            Assert.Contains("Esta tela personaliza itens e objetos.", Screen);
            Run("key Escape", "drop");
            // Marking the valuable as committed to extraction must make F refuse it.
            clock = Valuable; clock.committedToExtraction = true;
            Run(Near(clock.name), "key F", "frames 2");
            Assert.Contains("O objeto já está comprometido com a extração.", Screen);
        }

        [Fact]
        public void AValueTypedInTheEditorIsSetOnTheValuable()
        {
            Run("level"); SelectValuable(); OpenEditor("Valor");
            // The dot is a thousands separator here, so "2.500" means 2500, and both the current
            // and the original value take it.
            TypeValue("2.500"); Run("key Enter", "frames 2");
            Assert.Equal(2500f, clock.dollarValueCurrent);
            Assert.Equal(2500f, clock.dollarValueOriginal);
            Assert.Contains("Valor aplicado: $ 2.500.", Screen);
        }

        [Fact]
        public void ValuesMustBeWholeAndItemPricesWholeThousands()
        {
            Run("level"); SelectValuable(); OpenEditor("Valor");
            // "2,5" has a decimal part, so it is refused as not a whole value.
            TypeValue("2,5"); Click("Aplicar · Enter");
            Assert.Contains("Digite um valor inteiro de 1 a 1.000.000", Screen);
            Run("key Escape"); Select("Item Melee Sword"); OpenEditor("Valor");
            ItemAttributes sword = Obj("Item Melee Sword").GetComponent<ItemAttributes>();
            // An item's shown price is its value times 1000. 2.500 is not a whole thousand and is
            // refused, while 3.000 is accepted and stored as 3.
            Click((sword.value * 1000).ToString()); Run("type 2.500"); Click("Aplicar · Enter");
            Assert.Contains("Preços de itens usam milhares", Screen);
            Click("2.500"); Run("type 3.000"); Click("Aplicar · Enter");
            Assert.Equal(3, sword.value);
        }

        [Fact]
        public void RepairAndFirstValueGiveTheValueBack()
        {
            Run("level"); SelectValuable(); float first = clock.dollarValueOriginal;
            // The break lowers the value by half of the original. "Reparar valor" must bring the
            // current value back to the original.
            clock.impactDetector.Break(first / 2f, clock.transform.position, 2);
            OpenEditor("Valor"); Click("Reparar valor");
            Assert.Equal(first, clock.dollarValueCurrent);
            // After the original is overwritten by 2500, "Valor inicial" must restore the value
            // first recorded.
            TypeValue("2.500"); Click("Aplicar · Enter"); Click("Valor inicial");
            Assert.Equal(first, clock.dollarValueOriginal);
        }

        [Fact]
        public void TheBatteryTakesTheChosenChargeAndCanBeKeptFull()
        {
            Run("level"); Select("Item Melee Sword"); OpenEditor("Bateria");
            ItemBattery battery = Obj("Item Melee Sword").GetComponent<ItemBattery>();
            // The slider sets the charge to 40 and the apply button writes it. "Manter carregada"
            // then holds the battery at 100 across forty frames.
            Run("slide Carga atual 40"); Click("Aplicar 40%");
            Assert.Equal(40f, battery.batteryLife);
            Click("Manter carregada"); Run("frames 40");
            Assert.Equal(100f, battery.batteryLife);
        }

        [Fact]
        public void PhysicsSwitchesHoldWhileOnAndLapseWhenOff()
        {
            Run("level"); Select("Item Melee Sword"); OpenEditor("Física");
            PhysGrabObject sword = Obj("Item Melee Sword");
            // Floating and freezing together must leave the body kinematic with gravity off. Sixty
            // frames check that the switches keep holding.
            Click("Flutuar"); Click("Congelar na posição"); Click("Peso personalizado"); Click("Leve: 0,1 kg"); Run("frames 60");
            Assert.True(sword.rb.isKinematic && !sword.rb.useGravity);
            Assert.Equal(0.1f, sword.rb.mass);
            // Turning the switches off and choosing the original weight must restore gravity, the
            // non-kinematic state and the 1.5 kg mass.
            Click("Flutuar"); Click("Congelar na posição"); Click("Peso original"); Run("frames 30");
            Assert.True(!sword.rb.isKinematic && sword.rb.useGravity);
            Assert.Equal(1.5f, sword.rb.mass);
        }

        [Fact]
        public void ProtectionAndAWrongWeightFromTheFMenu()
        {
            Run("level"); clock = Valuable; Run(Near(clock.name), "key F", "frames 2");
            // "Proteger" in the F menu makes the valuable indestructible. A weight of 600 is
            // outside the 0.05–500 kg range and is refused.
            Click("Proteger"); Run("frames 30");
            Assert.True(clock.physGrabObject.IsIndestructible);
            Click("Peso"); Run("type 600"); Click("Aplicar peso");
            Assert.Contains("Use um peso entre 0,05 e 500 kg.", Screen);
        }

        [Fact]
        public void TrazerBringsTheObjectUnlessAnotherPlayerHoldsIt()
        {
            Run("host Sala", "guest Ana", "level"); Select("Item Melee Sword"); OpenEditor();
            PhysGrabObject sword = Obj("Item Melee Sword");
            Click("Trazer até mim");
            // "Trazer até mim" places the object 2 units ahead of the player and 1 up, within 0.3.
            Assert.True(Vector3.Distance(sword.transform.position, Local.transform.position + Local.transform.forward * 2f + Vector3.up) < 0.3f);
            // Once Ana holds the sword, the same command must refuse and ask her to let go.
            GameHost.FindGuest("Ana").Avatar.physGrabber.GrabObject(sword); Run("frames 2");
            Click("Trazer até mim");
            Assert.Contains("Peça ao outro jogador para soltar o objeto antes de movê-lo.", Screen);
        }

        [Fact]
        public void SoltarDaMaoLetsGoAndKeepsTheSelection()
        {
            // The object is held but F is not pressed. Selection happens from the editor's own
            // button, which shows the held state, and "Soltar da mão" must release the beam.
            Run("level"); Run(Near("Item Melee Sword"), "key R", "frames 2"); Click("Sala"); Click("Ferramentas"); Click("Objeto");
            Click("Selecionar objeto da mão");
            Assert.Contains("Na mão", Screen);
            Click("Soltar da mão"); Run("frames 2");
            Assert.False(Local.physGrabber.grabbed);
            Assert.Contains("Solto", Screen);
        }

        [Fact]
        public void RestoreClearsTheFlagsAndLimparSelecaoForgetsTheObject()
        {
            Run("level"); Select("Item Melee Sword"); OpenEditor("Física");
            PhysGrabObject sword = Obj("Item Melee Sword");
            // Freezing and then restoring this object must clear the kinematic flag. "Limpar
            // seleção" then leaves no selection.
            Click("Congelar na posição"); Click("Restaurar ajustes e limpar seleção"); Click("Restaurar este objeto"); Run("frames 30");
            Assert.False(sword.rb.isKinematic);
            Click("Limpar seleção");
            Assert.Contains("Nenhum objeto selecionado", Screen);
        }

        [Fact]
        public void UndoPutsBackTheLastEditUnlessTheObjectChangedSince()
        {
            Run("level"); SelectValuable(); float first = clock.dollarValueCurrent;
            // An undo right after the edit must return the value that was there before it.
            OpenEditor("Valor"); TypeValue("2.500"); Click("Aplicar · Enter"); Click("Desfazer valor");
            Assert.Equal(first, clock.dollarValueCurrent);
            Assert.Contains("Ajuste desfeito: valor.", Screen);
            TypeValue("2.500"); Click("Aplicar · Enter");
            // The break takes 100 from 2500, leaving 2400. Because the object changed after the
            // edit, undo discards the history and leaves 2400 in place.
            clock.impactDetector.Break(100f, clock.transform.position, 1);
            Click("Desfazer valor");
            Assert.Contains("O objeto mudou depois da edição. Histórico descartado", Screen);
            Assert.Equal(2400f, clock.dollarValueCurrent);
        }

        [Fact]
        public void GroupActionsRunOnEverySelectedObject()
        {
            Run("level");
            // The sword and the handgun are added to the group. The flashlight is selected with F
            // but never added, so the group freeze must leave it alone and report two objects
            // done.
            foreach (string name in new[] { "Item Melee Sword", "Item Gun Handgun" })
            { Run(Near(name), "key F", "frames 2"); Click("Adicionar ao grupo"); Run("key Escape", "drop"); }
            Run(Near("Item Flashlight"), "key F", "frames 2"); Click("Ações em grupo · 2 objetos"); Click("Congelar grupo"); Run("key Escape", "frames 40");
            Assert.True(Obj("Item Melee Sword").rb.isKinematic && Obj("Item Gun Handgun").rb.isKinematic);
            Assert.False(Obj("Item Flashlight").rb.isKinematic);
            Assert.Contains("Concluído: 2 objetos; 0 ignorados", Screen);
        }

        [Fact]
        public void TheGroupTakesAtMostTwelveObjects()
        {
            // Four "+" clicks make five swords, which supplies enough valuables and non-cart items
            // to gather thirteen candidates.
            Run("level", "key R", "frames 2"); Click("Criar"); Click("Itens"); Click("Catálogo"); Run("frames 20", "type Espada");
            for (int i = 0; i < 4; i++) Click("+");
            Click("Criar aqui agora"); Run("frames 10", "key Escape", "frames 10");
            PhysGrabObject[] objects = Object.FindObjectsByType<PhysGrabObject>(FindObjectsSortMode.None)
                .Where(o => o.GetComponent<ValuableObject>() || o.GetComponent<ItemAttributes>() && !o.isCart).Take(13).ToArray();
            string menu = "";
            // Each candidate is brought close, grabbed and added. Screen is captured after every
            // add, so menu ends up holding the text from the thirteenth attempt, which must show
            // the group is full at twelve.
            foreach (PhysGrabObject o in objects)
            {
                o.Teleport(Local.transform.position + Local.transform.forward * 1.5f + Vector3.up * 0.5f, Quaternion.identity);
                UnityEngine.StandIn.InputHost.MousePress(0); Local.physGrabber.GrabObject(o); Run("key F", "frames 2");
                Click("Adicionar ao grupo"); menu = Screen; Run("key Escape", "drop");
            }
            Assert.Equal(13, objects.Length);
            Assert.Contains("Seleção cheia", menu);
            Assert.Contains("Ações em grupo · 12 objetos", menu);
        }
    }
}
