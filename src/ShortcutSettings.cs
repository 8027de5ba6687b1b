/*
 * Lists every Key-typed BepInEx config entry as a rebindable shortcut in an IMGUI panel and
 * captures replacement keys from the keyboard. Initialize collects and sorts the entries,
 * DrawPanel draws one card per visible entry each GUI pass, and clicking a card's key button
 * stores that entry in waiting. Tick, called per frame, then takes the first key pressed: Escape
 * ends capture, while reserved keys and keys held by another entry only set a status message; any
 * other key is written to the entry. Shutdown clears the shared state.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.InputSystem;

namespace RepoGeral
{
    internal static class ShortcutSettings
    {
        /// <summary>
        /// Starts empty so KeyLabel, Tick and DrawPanel find no entries before Initialize or after
        /// Shutdown.
        /// </summary>
        private static ConfigEntryBase[] entries = new ConfigEntryBase[0];
        /// <summary>
        /// Entry waiting for a new key; null when no capture is in progress.
        /// </summary>
        private static ConfigEntryBase waiting;
        /// <summary>
        /// Frame number through which InputConsumed stays true; -1 keeps it false until capture
        /// ends for the first time.
        /// </summary>
        private static int consumedFrame = -1;

        private static readonly Key[] Reserved =
        {
            Key.R, Key.F, Key.F8, Key.Escape, Key.W, Key.A, Key.S, Key.D,
            Key.Space, Key.LeftCtrl, Key.LeftShift, Key.T, Key.Enter
        };

        internal static bool Capturing { get { return waiting != null; } }
        /// <summary>
        /// Setting consumedFrame to frameCount + 1 keeps this true for the frame capture ends and
        /// the one after it, so the key that ended capture is reported as consumed on both.
        /// </summary>
        internal static bool InputConsumed { get { return Capturing || Time.frameCount <= consumedFrame; } }

        internal static void Initialize(ConfigFile config)
        {
            // Sorting by Priority and then Label puts the six fixed shortcuts first in a set
            // order, with the rest sorted by their label.
            entries = config.Select(p => p.Value)
                .Where(e => e.SettingType == typeof(Key))
                .OrderBy(Priority).ThenBy(Label).ToArray();
            // Only an untouched legacy config receives the default key;
            // customized shortcuts stay intact.
            foreach (var entry in entries)
                if (entry.Definition.Section == "Painel da equipe" && entry.Definition.Key == "MoverPainel" && (Key)entry.BoxedValue == Key.None)
                    entry.BoxedValue = Key.F2;
        }

        internal static void Tick()
        {
            if (waiting != null)
            {
                // If the entry being captured becomes hidden, such as after losing host status,
                // capture is cancelled.
                if (!Visible(waiting)) { Cancel(); return; }
                if (Keyboard.current == null || !Application.isFocused) return;
                foreach (var control in Keyboard.current.allKeys)
                {
                    if (!control.wasPressedThisFrame) continue;
                    consumedFrame = Time.frameCount + 1;
                    Key key = control.keyCode;
                    // Escape is tested before the reserved list, so it ends capture without a
                    // warning and leaves the old key in place.
                    if (key == Key.Escape) { waiting = null; return; }
                    // Capture stays active after a reserved key, so the user can press another.
                    if (Reserved.Contains(key)) { RuntimeSupport.Status = "Tecla reservada pelo jogo ou pelo R.O.P.E. Escolha outra."; return; }
                    // The entry being edited is skipped, so pressing its current key again is
                    // accepted.
                    ConfigEntryBase existing = entries.FirstOrDefault(e => e != waiting && (Key)e.BoxedValue == key);
                    if (existing != null) { RuntimeSupport.Status = "Tecla já usada em " + Label(existing) + ". Libere-a primeiro."; return; }
                    waiting.BoxedValue = key; waiting = null; RuntimeSupport.Status = "Atalho atualizado.";
                    return;
                }
            }
        }

        internal static void Cancel()
        {
            waiting = null; consumedFrame = Time.frameCount + 1;
        }

        private static string Label(ConfigEntryBase e)
        {
            switch (e.Definition.Section + "/" + e.Definition.Key)
            {
                case "Interface/MenuKey": return "Abrir painel · extra";
                case "Painel da equipe/MoverPainel": return "Abrir equipe";
                case "Camera/TeclaAlternar": return "Trocar câmera";
                case "Voo/AlternarVoo": return "Voar";
                case "Voo/AlternarAtravessar": return "Atravessar";
                case "Aparência/CopiarJogador": return "Copiar aparência";
                case "Painel da equipe/AlternarPainel": return "Mostrar ou ocultar equipe";
                case "Carrinhos/AteVoce": return "Trazer carrinho";
                case "Carrinhos/AteExtracao": return "Carrinho → extração";
                case "Carrinhos/AteCaminhao": return "Carrinho → caminhão";
                case "Carrinhos/AbrirExtracao": return "Abrir extração";
                case "Carrinhos/Proximo": return "Próximo carrinho";
                case "Poderes/TeclaDisparo": return "Disparar";
                // Unlisted entries get a spaced version of their name, e.g. section "Voo" with key
                // "SubirRapido" gives "Voo · Subir Rapido".
                default: return e.Definition.Section + " · " + Regex.Replace(e.Definition.Key, "([a-záéíóú])([A-Z])", "$1 $2");
            }
        }

        private static int Priority(ConfigEntryBase e)
        {
            switch (e.Definition.Section + "/" + e.Definition.Key)
            {
                case "Interface/MenuKey": return 0;
                case "Painel da equipe/MoverPainel": return 1;
                case "Camera/TeclaAlternar": return 2;
                case "Voo/AlternarVoo": return 3;
                case "Voo/AlternarAtravessar": return 4;
                case "Aparência/CopiarJogador": return 5;
                // 6 is the cut-off DrawPanel uses to place an entry under the "Mais atalhos"
                // foldout.
                default: return 6;
            }
        }

        internal static string KeyLabel(string section, string name, string fallback)
        {
            // Gives "Sem atalho" for an entry set to Key.None, the key name otherwise, and
            // fallback when no entry matches.
            ConfigEntryBase entry = entries.FirstOrDefault(x => x.Definition.Section == section && x.Definition.Key == name);
            return entry != null
                ? (((Key)entry.BoxedValue) == Key.None ? "Sem atalho" : entry.BoxedValue.ToString())
                : fallback;
        }

        private static bool Visible(ConfigEntryBase entry)
        {
            // The host sees every shortcut; other players do not see the Carrinhos section or
            // Poderes/TeclaDisparo.
            return RuntimeSupport.IsHost || (entry.Definition.Section != "Carrinhos" &&
                !(entry.Definition.Section == "Poderes" && entry.Definition.Key == "TeclaDisparo"));
        }

        internal static void DrawPanel()
        {
            HudTheme.Section("R · Painel     F · Opções do alvo", "Clique em uma tecla para trocar. Esc cancela.", -1);
            foreach (var entry in entries.Where(e => Visible(e) && Priority(e) < 6)) DrawShortcut(entry);
            if (HudTheme.Foldout("shortcuts.more", "Mais atalhos"))
            {
                foreach (var entry in entries.Where(e => Visible(e) && Priority(e) >= 6)) DrawShortcut(entry);
                HudTheme.Hint("R, F e F8 são fixos. As teclas essenciais do jogo são reservadas.");
                HudTheme.Hint("Se houver conflito com um atalho do jogo, ajuste-o nas configurações nativas.");
            }
            else if (waiting != null && Priority(waiting) >= 6) Cancel();
            if (Capturing) HudTheme.Button("Cancelar troca", Cancel);
        }

        private static void DrawShortcut(ConfigEntryBase entry)
        {
            HudTheme.BeginCard();
            GUILayout.BeginHorizontal();
            GUILayout.Label(L.T(Label(entry)), GUILayout.ExpandWidth(true));
            ConfigEntryBase target = entry;
            GUILayout.BeginVertical(GUILayout.Width(190f));
            HudTheme.Button(waiting == entry ? "Pressione a tecla…" : ((Key)entry.BoxedValue == Key.None ? "Sem atalho" : entry.BoxedValue.ToString()), () => waiting = target, true, waiting == entry);
            GUILayout.EndVertical(); GUILayout.BeginVertical(GUILayout.Width(86f));
            // The third argument is false for MoverPainel entries, unlike all the others.
            HudTheme.Button("Limpar", () => { target.BoxedValue = Key.None; waiting = null; }, entry.Definition.Key != "MoverPainel");
            GUILayout.EndVertical();
            GUILayout.EndHorizontal();
            // A MenuKey set to R gives no conflict hint even though R is reserved.
            Key key = (Key)entry.BoxedValue; bool legacyLockoutDefault = entry.Definition.Key == "MenuKey" && key == Key.R;
            if (key != Key.None && !legacyLockoutDefault && (Reserved.Contains(key) || entries.Any(e => e != entry && (Key)e.BoxedValue == key)))
                HudTheme.Hint("Conflito detectado: escolha outra tecla.");
            HudTheme.EndCard();
        }

        internal static void Shutdown()
        {
            waiting = null;
            entries = new ConfigEntryBase[0];
        }
    }
}
