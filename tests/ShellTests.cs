/*
 * Covers the panel shell: opening and closing, input shielding, search, the dock and status
 * footer, quick actions and favourites, key rebinding, game profiles, guest limits, config checks
 * at start, language, sounds and art, and fault handling. A Harmony prefix is injected into a
 * named module method to make it throw or run slowly. Restart quits the session and starts a new
 * one on the same folder, optionally with a rewritten config or a hook that runs before the plugin
 * loads. After that, Said reads the new session's log. Config values are read directly from the
 * config file text by section and key.
 */
using System;
using System.IO;
using System.Linq;
using GameStandIn;
using HarmonyLib;
using RepoGeral.Example;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace RepoGeral.Tests
{
    /// <summary>G1: the shell (panel, search, dock, status, quick actions, shortcuts, profiles, language, art, faults).</summary>
    public class ShellTests : PluginTest
    {
        /// <summary>
        /// Null until Restart runs. After that it holds the new session, and Said and the log
        /// checks move to it.
        /// </summary>
        Session game;
        bool Said(string text) => (game ?? S).Log.Any(l => l.Contains(text));
        string Config => File.ReadAllText(S.Plugin.Config.ConfigFilePath);
        /// <summary>
        /// Finds the "[section]" header, scans the following lines up to the next header, and
        /// returns the text after "key = ". For example, "Recentes = spawn,flight" yields
        /// "spawn,flight". First throws if the key is absent from that section.
        /// </summary>
        string Setting(string section, string key)
        {
            string[] lines = Config.Split('\n');
            // If the header is missing, IndexOf returns −1, and the scan starts at the file's
            // first line.
            int start = Array.IndexOf(lines, "[" + section + "]");
            return lines.Skip(start + 1).TakeWhile(l => !l.StartsWith("[")).First(l => l.StartsWith(key + " = ")).Substring(key.Length + 3);
        }
        /// <summary>
        /// The panel footer is the last line of the screen text.
        /// </summary>
        string Footer => Screen.Split('\n').Last();
        /// <summary>Quits the game and starts it again on the same files (with this config file, when given).</summary>
        void Restart(string config = null, Action<Session> beforePlugin = null)
        {
            // The path is read before quitting, so the file can be replaced between the two runs.
            // The hook given to Session can install patches before any module starts.
            string path = S.Plugin.Config.ConfigFilePath;
            Run("quit");
            if (config != null) File.WriteAllText(path, config);
            game = new Session(S.Root, false, beforePlugin);
        }
        /// <summary>
        /// Opens the panel with F8, then clicks each label in order.
        /// </summary>
        void Open(params string[] clicks) { Run("key F8"); foreach (string c in clicks) Click(c); }
        /// <summary>The Início mascot: the lowest square artwork drawn.</summary>
        static float MascotY => GuiHost.Textures.Where(t => t.Key.width >= 256 && t.Key.width == t.Key.height).Max(t => t.Value.y);

        [Fact]
        public void PanelOpensOnHomeShieldsInputAndCursorAndClosesWithEscOrTheCross()
        {
            // R opens the panel in a level: the cursor is freed, and movement and aiming are held
            // off.
            Run("level", "key R");
            Assert.Contains("Vamos jogar?", Screen);
            Assert.True(Cursor.visible && Cursor.lockState == CursorLockMode.None);
            Assert.True(InputManager.instance.disableMovementTimer > 0 && InputManager.instance.disableAimingTimer > 0);
            // F6 with the panel open leaves gravity on, so the panel blocks hotkeys too.
            Run("key F6", "frames 2");
            Assert.True(PlayerController.instance.rb.useGravity);
            Run("key Escape", "frames 20");
            Assert.DoesNotContain("Vamos jogar?", Screen);
            // Closing with Escape zeroes the movement timer and locks the cursor again. After
            // that, F6 works and turns gravity off.
            Assert.Equal(0f, InputManager.instance.disableMovementTimer);
            Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
            Run("key F6", "frames 2");
            Assert.False(PlayerController.instance.rb.useGravity);
            Run("key F8"); Click("Fechar painel · R / Esc");
            Assert.DoesNotContain("Vamos jogar?", Screen);
        }

        [Fact]
        public void PanelKeysAreIgnoredWhileChattingUnfocusedOrTyping()
        {
            // T opens chat, and while chat is open, neither R nor F8 opens the panel.
            Run("level", "key T", "key R", "key F8");
            Assert.DoesNotContain("Vamos jogar?", Screen);
            Run("key Escape");
            // With the window unfocused, R is ignored as well.
            Engine.Focused = false;
            Run("key R");
            Engine.Focused = true;
            Assert.DoesNotContain("Vamos jogar?", Screen);
            // Once the search field has focus, R is typed into the field instead of closing the
            // panel, while F8 still closes it.
            Run("key R"); Click("Buscar"); Run("frames 1", "key R");
            Assert.Contains("O que você procura?", Screen);
            Run("key F8");
            Assert.DoesNotContain("O que você procura?", Screen);
        }

        [Fact]
        public void SearchFindsAPageAndOpensTheTabItsWordsPointTo()
        {
            // Typing a word from a page leads to a result card for the Ajustes tab that opens the
            // matching page.
            Open("Buscar"); Run("type teclas");
            Assert.Contains("Ajustes  ›", Screen);
            Click("Ajustes  ›");
            Assert.Contains("Abrir painel · extra", Screen);
            // The singular and plural forms both lead to the profiles page.
            foreach (string word in new[] { "perfil", "perfis" })
            {
                Click("Buscar"); Run("type " + word); Click("Ajustes  ›");
                Assert.Contains("Meus perfis", Screen);
            }
        }

        [Fact]
        public void SearchMatchesEveryWordWithoutAccentsAndShowsACardWhenNothingMatches()
        {
            // The match ignores case and accents, and every word must match: "trilha" rules out
            // the character page that "camera" alone would also match.
            Open("Buscar"); Run("type CAMERA trilha");
            Assert.Contains("Minha visão  ›", Screen);
            Assert.DoesNotContain("Meu personagem  ›", Screen);
            Run("type voar xyz");
            Assert.Contains("Nada por aqui", Screen);
            // Input made only of spaces shows neither results nor the empty-result card.
            Run("type   ");
            Assert.DoesNotContain("Nada por aqui", Screen);
            Assert.DoesNotContain("  ›", Screen);
        }

        [Fact]
        public void FOpensTheTargetMenuOnTheAimedPlayerAndASecondFClosesIt()
        {
            // F while aiming at a player opens the target menu, and a second F closes it.
            Run("host Sala", "guest Ana", "level", "look Ana", "key F");
            Assert.Contains("Fechar · F / Esc", Screen);
            Run("key F");
            Assert.DoesNotContain("Fechar · F / Esc", Screen);
            // Opening the target menu from the panel tile replaces the panel instead of stacking
            // over it.
            Open("Opções do alvo · F"); Run("frames 1");
            Assert.Contains("Fechar · F / Esc", Screen);
            Assert.DoesNotContain("Vamos jogar?", Screen);
        }

        [Fact]
        public void DockShowsInALevelWithRoomInfoAndOpensThePanelOnlyWithAFreeCursor()
        {
            // Outside a level, no dock is drawn. In a level, it shows the player count and the
            // ping.
            Assert.DoesNotContain("PRESSIONE R", Screen);
            Run("host Sala", "guest Ana", "level", "frames 2");
            Assert.Contains("R.O.P.E  ·  2 na sala  ·  0 ms", Screen);
            // While the cursor is locked, clicking the dock does nothing. After Unlock, the same
            // click opens the panel, and opening chat hides the dock.
            Run("click PRESSIONE R");
            Assert.DoesNotContain("Vamos jogar?", Screen);
            CursorManager.instance.Unlock(1f);
            Run("frames 1"); Click("PRESSIONE R");
            Assert.Contains("Vamos jogar?", Screen);
            Run("key Escape", "key T");
            Assert.DoesNotContain("PRESSIONE R", Screen);
        }

        [Fact]
        public void StatusShowsAsAToastForFiveSecondsAndInThePanelFooter()
        {
            // F with no target posts a tip as a toast, and 310 frames outlast it.
            Run("level", "key F");
            Assert.Contains("Mire em um jogador, monstro ou objeto e aperte F.", Screen);
            Run("frames 310");
            Assert.DoesNotContain("Mire em um jogador, monstro ou objeto e aperte F.", Screen);
            // Inside the panel, the same status goes to the footer. Hovering a control replaces it
            // with that control's label, and with no hover the idle text returns.
            Open("Editar atalhos", "Organizar favoritos", "Voar");
            Assert.Equal("Atalho removido dos favoritos.", Footer);
            Run("frames 310", "hover Encontrar uma função", "frames 1");
            Assert.Equal("Encontrar uma função", Footer);
            Run("hover", "frames 1");
            Assert.Equal("Tudo à mão.", Footer);
        }

        [Fact]
        public void QuickActionTileRunsItsActionAndRecordsItAsRecent()
        {
            // Recents keep the newest action first, so using spawn after flight gives
            // "spawn,flight".
            Run("level"); Open("Voar · F6"); Run("frames 2");
            Assert.False(PlayerController.instance.rb.useGravity);
            Assert.Equal("flight", Setting("Acesso rápido", "Recentes"));
            Click("Criar itens · Só anfitrião");
            Assert.Equal("spawn,flight", Setting("Acesso rápido", "Recentes"));
            // Running the spawn tile also navigates to its page.
            Assert.Contains("Início  /  Criar", Screen);
        }

        [Fact]
        public void AnUnavailableTileOnlyPostsItsTip()
        {
            // Without a level, the first two home tiles are left off the home screen. The other
            // three are shown in order.
            Open();
            string[] home = { "Voar", "Copiar aparência", "Criar itens", "Fôlego infinito", "Aparência salva" };
            Assert.Equal(home.Skip(2), GuiHost.ScreenText.Where(home.Contains));
            // In the edit view, the unavailable tile shows an INDISPONÍVEL badge and only posts
            // its tip in the footer. Nothing is run, and nothing is added to recents.
            Click("Editar atalhos"); Click("Voar · F6");
            Assert.Contains("INDISPONÍVEL", Screen);
            Assert.Equal("Voar · F6", Footer);
            Assert.Equal("", Setting("Acesso rápido", "Recentes"));
        }

        [Fact]
        public void FavouritesArePinnedUpToSix()
        {
            // After six favourites are pinned, the last click is refused with a hint, and the
            // config keeps six ids in pin order.
            Open("Editar atalhos", "Organizar favoritos", "Atravessar", "Fôlego infinito", "Invencível", "Jogadores");
            Assert.Contains("Seis favoritos: remova um para fixar outro.", Screen);
            Assert.Equal("flight,skin,spawn,walls,energy,invincible", Setting("Acesso rápido", "Favoritos"));
        }

        [Fact]
        public void RebindingWritesTheNextKeyAndRefusesReservedOrUsedKeys()
        {
            // Clicking the key button starts capture. A reserved key and a key bound elsewhere are
            // refused, and the capture stays open until a free key is written.
            Open("Ajustes", "Teclas", "F6");
            Assert.Contains("Pressione a tecla…", Screen);
            Run("key W");
            Assert.Contains("Tecla reservada pelo jogo ou pelo R.O.P.E. Escolha outra.", Screen);
            Run("key F5");
            Assert.Contains("Tecla já usada em Trocar câmera. Libere-a primeiro.", Screen);
            Run("key H");
            Assert.Contains("Atalho atualizado.", Screen);
            Assert.Contains("AlternarVoo = H", Config);
        }

        [Fact]
        public void KeyCaptureIsCancelledByEscOrSearchAndLimparIsOffForTheTeamKey()
        {
            // Escape cancels the capture and stays on the keys page.
            Open("Ajustes", "Teclas", "F6"); Run("key Escape");
            Assert.Contains("Ajustes  /  Teclas", Screen);
            Assert.DoesNotContain("Pressione a tecla…", Screen);
            // The second "Limpar" button, which belongs to the team key, is disabled.
            Assert.False(GuiHost.Controls.Where(c => c.Text == "Limpar").ElementAt(1).Enabled);
            // Clicking Buscar ends the capture, so the H pressed next is not bound and F6 stays.
            Click("F6"); Click("Buscar"); Run("key H");
            Assert.Contains("AlternarVoo = F6", Config);
            // This Limpar click clears the flight key, which the config records as None.
            Click("Fechar busca"); Click("Limpar", 3);
            Assert.Contains("AlternarVoo = None", Config);
        }

        [Fact]
        public void PresetPreviewsItsChangesAndAppliesThem()
        {
            // The preset preview lists each setting as old → new before anything changes.
            Open("Ajustes", "Preferências", "Perfis de jogo", "Caos");
            Assert.Contains("Multiplicador de velocidade: 1 → 2", Screen);
            Click("Aplicar mudanças");
            Assert.Contains("9 ajuste(s) aplicado(s).", Screen);
            Assert.Contains("Invencivel = true", Config);
            Assert.Contains("MultiplicadorVelocidade = 2", Config);
            // Reapplying a preset that already matches shows a notice and disables the apply
            // button.
            Click("Caos");
            Assert.Contains("Seus ajustes já correspondem a este perfil.", Screen);
            Assert.False(GuiHost.Controls.First(c => c.Text == "Aplicar mudanças").Enabled);
        }

        [Fact]
        public void ProfileIsSavedToASlotAndRestoredAfterPreview()
        {
            // The applied preset is saved to slot 2 under a typed name and stored in the config as
            // escaped JSON.
            Open("Ajustes", "Preferências", "Perfis de jogo", "Caos", "Aplicar mudanças", "2");
            Run("type Meu caos"); Click("Salvar neste espaço");
            Assert.Contains("Perfil guardado no espaço 2.", Screen);
            Assert.Contains("Slot2 = {\\\"name\\\":\\\"Meu caos\\\"", Config);
            // After switching to Normal, the stored slot is previewed and applied again, restoring
            // its settings, including ones the Caos preset above did not report changing.
            Click("Normal"); Click("Aplicar mudanças"); Click("Conferir salvo");
            Assert.Contains("Conferir · Meu caos", Screen);
            Click("Aplicar mudanças");
            Assert.Contains("11 ajuste(s) aplicado(s).", Screen);
            Assert.Contains("IgnoradoPelosInimigos = true", Config);
        }

        [Fact]
        public void AGuestSeesOnlyGuestPagesActionsKeysAndSettings()
        {
            // Joining a listed room makes the player a guest, and the panel is marked as such.
            Run("room Sala 2 6", "press PUBLIC GAME", "frames 3"); Open("Criar");
            Run("press Sala  2/6");
            Assert.Contains("CONVIDADO", Screen);
            Assert.Contains("Vamos jogar?", Screen);
            // Host-only actions vanish from favourites, from search results and from the key list.
            Run("master lobby"); Click("Editar atalhos"); Click("Organizar favoritos");
            Assert.DoesNotContain("Criar", Screen);
            Assert.DoesNotContain("Superforça", Screen.Split('\n'));
            Click("Buscar"); Run("type força");
            Assert.Contains("Nada por aqui", Screen);
            Click("Fechar busca"); Click("Ajustes"); Click("Teclas"); Click("Mais atalhos");
            Assert.Contains("Mostrar ou ocultar equipe", Screen);
            Assert.DoesNotContain("Trazer carrinho", Screen);
            Assert.DoesNotContain("Disparar", Screen);
            Click("Ajustes"); Click("Preferências"); Click("Perfis de jogo"); Click("Caos");
            Assert.DoesNotContain("Superforça:", Screen);
            Click("Aplicar mudanças");
            // The preset applies only its guest settings and reports the two host settings it
            // skipped, and the host-only value stays false.
            Assert.Contains("7 ajuste(s) aplicado(s). 2 ajuste(s) de anfitrião ignorado(s).", Screen);
            Assert.Equal("false", Setting("Jogador", "ForcaAmpliada"));
        }

        [Fact]
        public void StoredSettingsAreCheckedAtStart()
        {
            // Starts from a hand-written config with bad values, so the checks run at plugin
            // start.
            Restart("[Interface]\nMenuKey = F8\n[Painel da equipe]\nMoverPainel = None\n[Acesso rápido]\nFavoritos = bogus,walls,walls,skin\n" +
                    "Recentes = a,flight,walls,energy,strength,invisible,invincible,skin,spawn,players\n[Perfis pessoais]\nSlot1 = {\"name\":\"x\",\"entries\":[{\"key\":\"Jogador/Invencivel\",\"value\":\"talvez\"}]}\n");
            // Unknown and repeated ids are dropped from favourites. Recents lose the unknown id
            // and keep eight entries.
            Assert.Equal("R", Setting("Interface", "MenuKey"));
            Assert.Equal("F2", Setting("Painel da equipe", "MoverPainel"));
            Assert.Equal("walls,skin", Setting("Acesso rápido", "Favoritos"));
            Assert.Equal("flight,walls,energy,strength,invisible,invincible,skin,spawn", Setting("Acesso rápido", "Recentes"));
            // A slot whose value is not a boolean counts as invalid. An empty slot leaves the
            // check button disabled.
            Open("Ajustes", "Preferências", "Perfis de jogo", "1", "Conferir salvo");
            Assert.Contains("Este espaço ainda não tem um perfil válido.", Screen);
            Click("3");
            Assert.False(GuiHost.Controls.First(c => c.Text == "Conferir salvo").Enabled);
        }

        [Fact]
        public void LanguageSwitchesThePanelAndItsSearchToSpanish()
        {
            // Switching to Spanish rewrites the panel text and the language setting.
            Open("Ajustes", "ES · Español");
            Assert.Contains("Deja todo a tu manera.", Screen);
            Assert.Contains("Idioma = es", Config);
            // Search then matches Spanish words.
            Click("Buscar"); Run("type volar");
            Assert.Contains("Mi personaje  ›", Screen);
            // The dock label is also translated, and after the toast expires, the footer idle text
            // is in Spanish.
            Run("key Escape", "level");
            Assert.Contains("PULSA R", Screen);
            Run("key R", "frames 310"); Click("Ajustes"); Click("ES · Español");
            Assert.Equal("Todo a mano.", Footer);
            // Switching back confirms the choice in Portuguese.
            Click("PT · Português do Brasil");
            Assert.Contains("Idioma: Português do Brasil.", Screen);
        }

        [Fact]
        public void SoftClicksPlayAtTheChosenVolumeAndTheRobotBobs()
        {
            Open();
            // The mascot's y position changes over 20 frames while the animation is on.
            float y = MascotY; Run("frames 20");
            Assert.NotEqual(y, MascotY);
            Click("Ajustes"); Click("Preferências"); Click("Interface e avisos"); Click("Sons suaves");
            // The count is taken before the slider and toggle, so exactly one click sound is
            // expected from them.
            int played = AudioHost.PlayCount;
            Run("slide Volume dos cliques 0.9"); Click("Robô animado");
            Assert.Equal(played + 1, AudioHost.PlayCount);
            // The clip asserts fix its name, sample count, played volume, 2D playback and playback
            // while the listener is paused.
            Assert.Equal("ROPE soft click", AudioHost.LastClip.name);
            Assert.Equal(1102, AudioHost.LastClip.samples);
            Assert.Equal(0.4f, AudioHost.LastVolume, 3);
            Assert.True(AudioHost.LastSource.ignoreListenerPause && AudioHost.LastSource.spatialBlend == 0f);
            // The assertions fix that the first of these page clicks plays nothing, even after
            // five frames, and the next one plays.
            Click("Interface e avisos"); Run("frames 5");
            Assert.Equal(played + 1, AudioHost.PlayCount);
            Click("Interface e avisos");
            Assert.Equal(played + 2, AudioHost.PlayCount);
            // With the robot animation now off, the mascot stays in place.
            Click("Início"); y = MascotY; Run("frames 20");
            Assert.Equal(y, MascotY);
        }

        [Fact]
        public void CompactArtIsUsedFromTheNextStartWhenAGraphicsDeviceExists()
        {
            // The compact art limit is written at once but used only after a restart, when the
            // widest texture is 512.
            Open("Ajustes", "Preferências", "Interface e avisos", "Artes compactas", "512 px");
            Assert.Contains("LimiteTexturasCompactas = 512", Config);
            Restart(); Open();
            Assert.Equal(512, GuiHost.Textures.Max(t => t.Key.width));
            // A limit set only in the config, 700, is also honoured, and no option in the size
            // grid shows as selected.
            Restart("[Interface]\nTexturasCompactas = true\nLimiteTexturasCompactas = 700\n"); Open();
            Assert.Equal(700, GuiHost.Textures.Max(t => t.Key.width));
            Click("Ajustes"); Click("Preferências"); Click("Interface e avisos");
            Assert.DoesNotContain(GuiHost.Controls, c => c.Kind == "SelectionGrid" && c.On);
            // With a Null graphics device, compact art is not used, and full-size textures load.
            // The finally block puts the device type back for the other tests.
            Engine.GraphicsDevice = UnityEngine.Rendering.GraphicsDeviceType.Null;
            try { Restart(); Open(); Assert.Equal(1024, GuiHost.Textures.Max(t => t.Key.width)); }
            finally { Engine.GraphicsDevice = UnityEngine.Rendering.GraphicsDeviceType.Direct3D11; }
        }

        [Fact]
        public void HelpShowsTheAboutText()
        {
            Open("Ajustes", "Ajuda", "Sobre o R.O.P.E");
            Assert.Contains("R: painel · F: alvo · F10: copiar aparência. Ajuste as teclas em Ajustes → Teclas.", Screen);
        }

        [Fact]
        public void AModuleThatFailsToStartIsLeftOutAndTheOthersRun()
        {
            // Initialize of the target menu module is patched to throw before the plugin loads on
            // restart.
            var harmony = new Harmony("g1.tests.start");
            try
            {
                Restart(null, _ => Patch(harmony, "ObjectContextMenu", "Initialize", nameof(Throw)));
                // The failure is logged, and that module never reports as started while the other
                // modules still start.
                Assert.True(Said("Módulo Menu do alvo: System.InvalidOperationException"));
                Assert.False(Said("Módulo iniciado: Menu do alvo"));
                Assert.True(Said("Módulo iniciado: Atalhos"));
                Run("level", "key F");
                // Pressing F then shows a notice instead of the target menu.
                Assert.Contains("Menu do alvo indisponível; consulte o registro.", Screen);
            }
            finally { harmony.UnpatchAll("g1.tests.start"); }
        }

        [Fact]
        public void APanelThatFailsToDrawIsReplacedForTheSession()
        {
            var harmony = new Harmony("g1.tests.draw");
            try
            {
                Run("level");
                // Both draw methods throw. The team HUD disappears, and the trail page shows an
                // unavailable notice, with the fault logged.
                Patch(harmony, "TrailTools", "DrawPanel", nameof(Throw));
                Patch(harmony, "TeamHUD", "DrawHUD", nameof(Throw));
                Run("frames 1");
                Assert.DoesNotContain("Equipe · 1", Screen);
                Open("Você", "Minha visão", "Trilha"); Run("frames 1");
                Assert.Contains("Trilha: indisponível nesta versão. Consulte o registro de diagnóstico.", Screen);
                Assert.True(Said("Painel Trilha: System.InvalidOperationException"));
                // After unpatching, the team HUD draws again, while the trail page keeps its
                // replacement for the rest of the session.
                harmony.UnpatchAll("g1.tests.draw");
                Run("key R", "frames 1");
                Assert.Contains("Equipe · 1", Screen);
                Run("key R"); Click("Você"); Click("Minha visão");
                Assert.Contains("Trilha: indisponível nesta versão. Consulte o registro de diagnóstico.", Screen);
            }
            finally { harmony.UnpatchAll("g1.tests.draw"); }
        }

        [Fact]
        public void TickFaultsAndSlowTicksAreLoggedWithThrottles()
        {
            var harmony = new Harmony("g1.tests.tick");
            try
            {
                // The saves module's Tick throws, and the trail module's Tick runs slowly.
                Patch(harmony, "SaveTools", "Tick", nameof(Throw));
                Patch(harmony, "TrailTools", "Tick", nameof(Slow));
                Run("frames 130");
                // Over 130 frames, the slow tick is logged once.
                Assert.Equal(1, S.Log.Count(l => l.Contains("Rotina lenta: Trilha")));
                // Only the trail prefix is removed, so the frames that follow report just the
                // throwing module.
                harmony.Unpatch(AccessTools.Method(AccessTools.TypeByName("RepoGeral.TrailTools"), "Tick"), HarmonyPatchType.Prefix, "g1.tests.tick");
                Run("frames 270");
                // Over the following frames, that fault is logged twice, and the panel still opens
                // afterwards.
                Assert.Equal(2, S.Log.Count(l => l.Contains("Módulo Salvamentos: System.InvalidOperationException")));
                Run("key R");
                Assert.Contains("Vamos jogar?", Screen);
            }
            finally { harmony.UnpatchAll("g1.tests.tick"); }
        }

        /// <summary>Fault injection: a module method that throws or runs slowly, as a broken game build would make it.</summary>
        static void Patch(Harmony harmony, string type, string method, string prefix) =>
            harmony.Patch(AccessTools.Method(AccessTools.TypeByName("RepoGeral." + type), method), prefix: new HarmonyMethod(typeof(ShellTests), prefix));
        /// <summary>
        /// Has a bool return so Harmony can use it as a prefix that may skip the original method,
        /// but it always throws before returning.
        /// </summary>
        static bool Throw() => throw new InvalidOperationException("g1 test fault");
        static void Slow() => System.Threading.Thread.Sleep(17);
    }
}
