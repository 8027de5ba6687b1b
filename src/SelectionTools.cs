/*
 * Lets the host gather up to 12 grabbable objects into a local group and apply protect, freeze or
 * load-into-cart to each one. Toggle adds or removes a single object. Protect, Freeze and Load
 * queue the group through Start, and Tick, called repeatedly from outside, handles one queued
 * object every 0.15 seconds through ItemEditor or CartTools. The group is tied to the scene
 * handle, Photon room and LevelGenerator captured by Reset; when any of them changes, or this
 * machine is no longer host, the group and queue are discarded. Work pauses while the window is
 * unfocused or chat or a menu is open, and stops when the level is no longer playable.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace RepoGeral
{
    // Host-local multi-selection; the selection itself is never network-visible.
    internal static class SelectionTools
    {
        /// <summary>
        /// selected is the ordered group, capped at 12 by Toggle. pending is the snapshot being
        /// worked through, so Toggle calls during a run do not change it.
        /// </summary>
        readonly static List<PhysGrabObject> selected = new List<PhysGrabObject>();
        readonly static Queue<PhysGrabObject> pending = new Queue<PhysGrabObject>();
        /// <summary>
        /// operation and desired describe the running job. Load always passes true and never reads
        /// desired.
        /// </summary>
        enum Operation { Protect, Freeze, Load }
        static Operation operation;
        static bool desired;
        static bool paused;
        static int scene;
        /// <summary>
        /// These counters feed the summary shown when the queue empties.
        /// </summary>
        static int completed;
        static int skipped;
        static float next;
        static string status = "Adicione objetos pelo menu F. Limite: 12.";
        /// <summary>
        /// room is typed as object, so the == in Current compares by reference.
        /// </summary>
        static object room;
        static LevelGenerator level;

        public static int Count { get { return selected.Count; } }
        public static bool Busy { get { return pending.Count > 0; } }
        public static string Status { get { return status; } }

        public static void Initialize(ConfigFile config, ManualLogSource log) { Reset(); }

        /// <summary>
        /// Clears the group, the queue and the pause, and captures the current context. The
        /// counters and status text are left as they were.
        /// </summary>
        static void Reset()
        {
            selected.Clear();
            pending.Clear(); paused = false;
            scene = SceneManager.GetActiveScene().handle;
            room = PhotonNetwork.CurrentRoom;
            level = LevelGenerator.Instance;
        }
        static bool Current()
        {
            // Unity may reuse an existing component across maps, and Unity's scene
            // handle alone can also be reused by the next map; the LevelGenerator
            // instance identifies the current map.
            return RuntimeSupport.IsHost && scene == SceneManager.GetActiveScene().handle &&
                room == PhotonNetwork.CurrentRoom && level == LevelGenerator.Instance;
        }
        /// <summary>
        /// Requires a generated level, the Main game state, a living local player and a level that
        /// is not a menu.
        /// </summary>
        static bool Playable()
        {
            return level && level.Generated && GameDirector.instance &&
                GameDirector.instance.currentState == GameDirector.gameState.Main &&
                RuntimeSupport.LocalPlayer && !PlayerState.IsDead(RuntimeSupport.LocalPlayer) &&
                !SemiFunc.MenuLevel();
        }
        public static bool CanSelect(PhysGrabObject target)
        {
            // Interactive objects, valuables and batteries are safe; players, monsters,
            // tumble/death-head parts and physical carts remain outside this multi-tool.
            return ItemEditor.CanEditObject(target) && !target.GetComponent<PhysGrabCart>() &&
                !target.GetComponent<PlayerDeathHead>() && !target.GetComponent<PlayerTumble>() &&
                !target.GetComponentInParent<PlayerAvatar>() && !target.GetComponentInParent<Enemy>() &&
                !target.GetComponentInParent<EnemyParent>();
        }
        public static bool Contains(PhysGrabObject target) { return target && selected.Contains(target); }
        /// <summary>
        /// Resets first if the context changed. Removing always works, but adding fails at 12. It
        /// returns whether the group changed; for example, with 12 objects, adding a 13th reports
        /// "full" and returns false.
        /// </summary>
        public static bool Toggle(PhysGrabObject target)
        {
            if (!Current()) Reset();
            RuntimeSupport.RequireHost();
            if (!CanSelect(target))
            {
                RuntimeSupport.Status = "O grupo aceita itens e valores; jogadores, monstros e carrinhos ficam fora.";
                return false;
            }
            if (selected.Remove(target))
                status = "Objeto removido. " + selected.Count.ToString() + " na seleção.";
            else
            {
                if (selected.Count >= 12)
                {
                    RuntimeSupport.Status = "Seleção cheia: remova um objeto antes de adicionar outro.";
                    return false;
                }
                selected.Add(target);
                status = selected.Count.ToString() + " de 12 objetos selecionados.";
            }
            RuntimeSupport.Status = status;
            return true;
        }
        /// <summary>
        /// The checks run in this order: context, playability, busy. Objects that are no longer
        /// valid are dropped, then up to 12 are queued in selection order. If none are left, it
        /// only reports and stays idle.
        /// </summary>
        static void Start(Operation kind, bool value)
        {
            RuntimeSupport.RequireHost();
            if (!Current()) { Reset(); RuntimeSupport.Status = "A fase mudou. Selecione os objetos novamente."; return; }
            if (!Playable()) { RuntimeSupport.Status = "Aguarde a partida e seu personagem ficarem prontos para aplicar ao grupo."; return; }
            if (Busy) { RuntimeSupport.Status = "Aguarde a operação atual ou clique em Parar."; return; }
            selected.RemoveAll(o => !CanSelect(o));
            foreach (PhysGrabObject item in selected.Take(12)) pending.Enqueue(item);
            if (!Busy) { RuntimeSupport.Status = "Adicione objetos à seleção pelo menu F."; return; }
            // Setting next to now lets the first object be handled on the next Tick.
            operation = kind; desired = value; paused = false; completed = skipped = 0; next = Time.unscaledTime;
            status = "Aplicando a " + pending.Count.ToString() + " objetos…";
            RuntimeSupport.Status = status;
        }

        public static void Protect(bool value) { Start(Operation.Protect, value); }
        public static void Freeze(bool value) { Start(Operation.Freeze, value); }
        public static void Load() { Start(Operation.Load, true); }

        /// <summary>
        /// Clears only the queue. The group stays, and changes already applied are not undone.
        /// </summary>
        public static void Stop()
        {
            pending.Clear();
            status = "Operação parada. Ajustes já aplicados foram mantidos.";
            RuntimeSupport.Status = status;
        }

        public static void Clear()
        {
            pending.Clear(); selected.Clear();
            status = "Seleção limpa.";
            RuntimeSupport.Status = status;
        }

        public static void Tick()
        {
            // A non-host resets only when there is something to discard, so it does not re-capture
            // the context every frame.
            if (!RuntimeSupport.IsHost) { if (selected.Count != 0 || pending.Count != 0 || paused) Reset(); return; }
            if (!Current()) { Reset(); return; }
            selected.RemoveAll(o => !CanSelect(o));
            if (!Playable())
            {
                if (Busy)
                {
                    pending.Clear(); paused = false;
                    status = "Operação cancelada: seu personagem caiu ou a fase está mudando. Ajustes já aplicados foram mantidos.";
                    RuntimeSupport.Status = status;
                }
                return;
            }
            // && binds tighter than ||, so the menu test passes only when MenuManager exists and
            // its current page is set.
            if (!Application.isFocused || PlayerState.ChatOpen() || MenuManager.instance &&
                RuntimeSupport.Get<MenuPage>(MenuManager.instance, "currentMenuPage"))
            {
                if (Busy && !paused)
                {
                    paused = true;
                    status = "Operação pausada enquanto o menu ou chat está aberto.";
                    RuntimeSupport.Status = status;
                }
                return;
            }
            // After a pause, the next object runs at once instead of waiting out the old interval.
            if (paused) { paused = false; next = Time.unscaledTime; }
            if (!Busy || Time.unscaledTime < next) return;
            // Spread the work over several frames, one object at a time.
            next = Time.unscaledTime + 0.15f;
            PhysGrabObject target = pending.Dequeue();
            bool changed = false;
            try
            {
                // Each object is checked again; one that became invalid counts as skipped.
                if (CanSelect(target))
                {
                    if (operation == Operation.Load)
                    {
                        string reason;
                        changed = CartTools.LoadObjects(new[] { target }, out reason);
                        if (!changed) status = reason;
                    }
                    else if (operation == Operation.Freeze)
                        changed = ItemEditor.ApplyToTarget(target, () => ItemEditor.SetFrozen(desired));
                    else if (target.GetComponent<PhysGrabObjectImpactDetector>())
                        changed = ItemEditor.ApplyToTarget(target, () => ItemEditor.SetProtected(desired));
                }
            }
            catch (Exception e)
            {
                // An exception is logged and counted as skipped, and the queue keeps going.
                if (RuntimeSupport.Log != null)
                    RuntimeSupport.Log.LogWarning("Seleção múltipla: " + e.Message);
            }
            if (changed) completed++;
            else skipped++;
            // The summary appears only when the queue empties naturally; Stop and cancellation set
            // their own messages.
            if (!Busy)
            {
                status = "Concluído: " + completed.ToString() + " objetos; " + skipped.ToString() +
                    " ignorados por estado incompatível.";
                RuntimeSupport.Status = status;
            }
        }

        /// <summary>
        /// Host only, inside a foldout. It offers add or remove for the object selected in
        /// ItemEditor. The group buttons are disabled while a run is busy, and Stop is shown only
        /// then.
        /// </summary>
        public static void DrawPanel()
        {
            if (!RuntimeSupport.IsHost) return;
            if (!HudTheme.Foldout("objetos.selecao", "Seleção múltipla · " + Count.ToString() + " / 12", false)) return;
            HudTheme.Hint(status);
            if (CanSelect(ItemEditor.SelectedObject))
                HudTheme.Button(Contains(ItemEditor.SelectedObject) ? "Remover este objeto do grupo" : "Adicionar este objeto ao grupo",
                    () => Toggle(ItemEditor.SelectedObject));
            if (Count == 0) return;
            GUILayout.BeginHorizontal();
            HudTheme.Button("Proteger grupo", () => Protect(true), !Busy);
            HudTheme.Button("Retirar proteção", () => Protect(false), !Busy);
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            HudTheme.Button("Congelar grupo", () => Freeze(true), !Busy);
            HudTheme.Button("Soltar grupo", () => Freeze(false), !Busy);
            GUILayout.EndHorizontal();
            HudTheme.Button("Carregar no carrinho", Load, !Busy);
            if (Busy) HudTheme.Button("Parar operação", Stop, true, false, true);
            HudTheme.Button("Limpar grupo", Clear);
        }

        /// <summary>
        /// Empties the group and queue; the captured context is kept until the next Reset.
        /// </summary>
        public static void Shutdown() { selected.Clear(); pending.Clear(); }
    }
}
