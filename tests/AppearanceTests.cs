/*
 * Tests drive the plugin through scripted host commands, clicks on labelled controls and the
 * rendered Screen text, then check the local player's cosmetics, the RPCs guest Ana received and
 * the preset files written to disk. Most tests load a level first, because without a character the
 * editor only shows a waiting message. WithAna also hosts a room and adds a guest, so there is a
 * player to aim at. Copy tests share one sequence: aim with "look Ana", press F10, then let two
 * frames pass before asserting.
 */
using System.IO;
using System.Linq;
using GameStandIn;
using UnityEngine;
using Xunit;

namespace RepoGeral.Tests
{
    /// <summary>G3 jobs 1–6: copy, restore, keep, colour, accessories and saved looks (page 4 "Aparência").</summary>
    public class AppearanceTests : PluginTest
    {
        /// <summary>
        /// Read fresh on every access, so asserts made after a level change see the current
        /// cosmetics component rather than an old one.
        /// </summary>
        static PlayerCosmetics Mine => GameHost.Local.playerCosmetics;
        static Guest Ana => GameHost.FindGuest("Ana");

        /// <summary>
        /// The five frames after the level loads let Ana's avatar exist before any test aims at it.
        /// </summary>
        void WithAna() => Run("host Sala", "guest Ana", "level", "frames 5");
        /// <summary>
        /// The two frames after R let the menu draw before the clicks, and the clicks must follow
        /// the Você, Aparência, tab order to reach the wanted page.
        /// </summary>
        void OpenTab(string tab) { Run("key R", "frames 2"); Click("Você"); Click("Aparência"); Click(tab); }

        [Fact]
        public void F10CopiesTheAimedPlayersLookAndSyncsIt()
        {
            WithAna();
            Run("look Ana", "key F10", "frames 2");
            Assert.Equal(Ana.Colors, Mine.colorsEquipped);
            Assert.Equal(Ana.Cosmetics, Mine.cosmeticEquippedRaw);
            // Both the colour RPC and the cosmetics RPC must reach Ana, so the copy is sent to
            // other players and not only applied locally.
            Assert.True(Ana.Received("SetupColorsRPC") && Ana.Received("SetupCosmeticsRPC"));
            Assert.Contains("Aparência de Ana copiada.", Screen);
        }

        [Fact]
        public void CopyNeedsAVisiblePlayerAndAPauseBetweenCopies()
        {
            WithAna();
            OpenTab("Copiar da mira"); Run("look Ana", "frames 10");
            Assert.Contains("Alvo: Ana", Screen);
            // With the game's cosmetics display off, the first click is refused with the display
            // message. The immediate second click is refused by the pause between copies instead,
            // as the next assertion shows.
            GameplayManager.instance.cosmetics = false;
            Click("Usar este visual · F10");
            Assert.Contains("A exibição de acessórios está desligada", Screen);
            Click("Usar este visual · F10");
            Assert.Contains("Aguarde um instante antes de copiar novamente.", Screen);
            // Escape closes the menu, and the 60 frames let the pause run out before the next F10.
            Run("key Escape", "frames 60");
            // Aiming 20 units above the local player leaves no player under the aim.
            PlayerController.instance.AimAt(GameHost.Local.transform.position + Vector3.up * 20f);
            Run("key F10", "frames 2");
            Assert.Contains("Mire em outro jogador visível, sem parede", Screen);
            Vector3 eye = Camera.main.transform.position, to = Ana.Avatar.transform.position + Vector3.up;
            // A box collider halfway between the camera and Ana's chest blocks the view. Even
            // after looking at her for 50 frames the copy is refused, so a wall counts the same as
            // having no target.
            new GameObject("Wall").AddComponent<BoxCollider>().transform.position = (eye + to) / 2f;
            Run("look Ana", "frames 50", "key F10", "frames 2");
            Assert.Contains("Mire em outro jogador visível, sem parede", Screen);
        }

        [Fact]
        public void RestoreAnteriorPutsBackTheLookFromBeforeTheCopy()
        {
            WithAna();
            Run("look Ana", "key F10", "frames 2");
            OpenTab("Copiar da mira"); Click("Restaurar anterior");
            // Before the copy every colour slot was 0 and no accessory was worn, so restoring must
            // give back exactly that.
            Assert.All(Mine.colorsEquipped, c => Assert.Equal(0, c));
            Assert.Empty(Mine.cosmeticEquippedRaw);
            Assert.Contains("Sua aparência anterior foi restaurada.", Screen);
            // Once the earlier look has been restored there is nothing left to restore, so the
            // controls list shows the button disabled.
            Assert.Contains("[Button] Restaurar anterior {disabled}", S.Run("controls"));
        }

        [Fact]
        public void UnloadingThePluginRestoresAnActiveCopy()
        {
            WithAna();
            // "quit" unloads the plugin right after the copy; all colour slots reading 0 show that
            // unloading undid the active copy.
            Run("look Ana", "key F10", "frames 2", "quit");
            Assert.All(Mine.colorsEquipped, c => Assert.Equal(0, c));
        }

        [Fact]
        public void TheCopyStaysOnTheNextLevel()
        {
            WithAna();
            Run("look Ana", "key F10", "frames 2", "level", "frames 30");
            Assert.Equal(Ana.Colors, Mine.colorsEquipped);
            Assert.Equal(Ana.Cosmetics, Mine.cosmeticEquippedRaw);
        }

        [Fact]
        public void AGameCustomisationOrTheMainMenuEndsTheCopy()
        {
            WithAna();
            Run("look Ana", "key F10", "frames 2");
            // Choosing colour 9 for slot 0 through the game's own customisation ends the session
            // copy. After the next level, slot 0 keeps 9 and the copied accessories are gone.
            MetaManager.instance.ColorSet(0, 9); Run("frames 2");
            Assert.Contains("A escolha feita na personalização do jogo substituiu a cópia da sessão.", Screen);
            Run("level", "frames 30");
            Assert.Equal(9, Mine.colorsEquipped[0]);
            Assert.Empty(Mine.cosmeticEquippedRaw);
        }

        [Fact]
        public void TheMainMenuForgetsTheSessionLook()
        {
            Run("level");
            OpenTab("Minha aparência"); Click("Próxima"); Click("Aplicar cor");
            // After Escape, the main menu and a new level, the colours are back at 0 and restore
            // is disabled, so both the session colour and the kept earlier look were dropped.
            Run("key Escape", "menu", "level", "frames 30");
            Assert.All(Mine.colorsEquipped, c => Assert.Equal(0, c));
            OpenTab("Minha aparência");
            Assert.Contains("[Button] Restaurar anterior {disabled}", S.Run("controls"));
        }

        [Fact]
        public void AplicarCorPaintsEverySlotWithTheChosenColour()
        {
            Run("level");
            OpenTab("Minha aparência"); Click("Próxima");
            // If one Próxima left the picker on "Cor 1 de 12" (index 0), a second press moves it
            // off index 0, so the chosen colour can be told apart from the default.
            if (Screen.Contains("Cor 1 de 12")) Click("Próxima");
            Click("Aplicar cor");
            int chosen = Mine.colorsEquipped[0];
            Assert.NotEqual(0, chosen);
            Assert.All(Mine.colorsEquipped, c => Assert.Equal(chosen, c));
            // The label counts from 1: a chosen index of 3 shows "Cor 4 de 12".
            Assert.Contains("Cor " + (chosen + 1) + " de 12", Screen);
            Assert.Contains("Cor aplicada ao seu personagem nesta sessão.", Screen);
        }

        [Fact]
        public void WithoutACharacterTheEditorWaits()
        {
            OpenTab("Minha aparência");
            Assert.Contains("Personagem ainda indisponível", Screen);
        }

        [Fact]
        public void AccessoriesAreEquippedOnePerSlotAndRemoved()
        {
            Run("level");
            // Accessory labels count from 1, so "5" is raw id 4. Equipping 1 and then 5 leaves
            // only id 4, meaning the second accessory took the first one's slot.
            OpenTab("Minha aparência"); Click("Equipar acessório 1"); Click("Equipar acessório 5");
            Assert.Equal(new[] { 4 }, Mine.cosmeticEquippedRaw);
            Assert.Equal("Cap", Mine.cosmeticInstances.Single().name);
            Click("Remover acessório 5");
            Assert.Empty(Mine.cosmeticEquippedRaw);
        }

        [Fact]
        public void ASavedLookIsWrittenAndAppliedBack()
        {
            Run("level");
            OpenTab("Minha aparência"); Click("Equipar acessório 2");
            Click("Visuais salvos"); Click("Salvar meu visual aqui");
            // The preset stores the accessory by its name ("Glasses" for raw id 1), not by number.
            Assert.Contains("\"Glasses\"", File.ReadAllText(PresetFile(1)));
            Click("Minha aparência"); Click("Remover acessório 2"); Click("Equipar acessório 3");
            // Equipping accessory 3 after saving, then applying the saved look, brings back raw id
            // 1.
            Click("Visuais salvos"); Click("Aplicar este visual");
            Assert.Equal(new[] { 1 }, Mine.cosmeticEquippedRaw);
        }

        [Fact]
        public void SavedLookSlotRules()
        {
            Run("level");
            OpenTab("Visuais salvos"); Click("Salvar meu visual aqui");
            // Saving into an empty slot makes no backup. Replacing asks for confirmation first,
            // and the .bak file appears only after it is confirmed.
            Click("Substituir pelo meu atual");
            Assert.False(File.Exists(PresetFile(1) + ".bak"));
            Click("Confirmar substituição");
            Assert.True(File.Exists(PresetFile(1) + ".bak"));
            // The second "Renomear" match renames slot 2, and the config stores the name as Nome2.
            // An empty name is then refused with a prompt.
            Click("Visual 2"); Run("type Festa"); Click("Renomear", 2);
            Assert.Contains("Nome2 = Festa", Run("config"));
            Click("Festa"); Run("type"); Click("Renomear", 2);
            Assert.Contains("Digite um nome para este visual.", Screen);
            // Renaming colour 0 in the game's list makes the saved colour unknown, so the whole
            // apply is refused and nothing changes.
            MetaManager.instance.colors[0].name = "Coral";
            Click("Aplicar este visual");
            Assert.Contains("Uma cor salva não existe nesta versão do jogo; nenhuma alteração foi aplicada.", Screen);
        }

        string PresetFile(int slot) => Path.Combine(S.Root, "BepInEx", "config", "RepoGeral", "aparencias", "aparencia-" + slot + ".json");
    }
}
