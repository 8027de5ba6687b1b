/*
 * Runs a host-only autopilot and cargo helper for the game's physics carts, plus an immediate-mode
 * panel that drives it. Tick runs every frame: it rescans carts once a second, drops motors whose
 * cart is gone or held, and replans routes. It also protects cargo, carries a riding player and
 * dispatches keyboard shortcuts. Harmony patches on the cart's FixedUpdate and StateLogic apply
 * the steering force and silence the native state logic for any cart that has a motor. The shared
 * motors dictionary, keyed by cart instance id, links both paths. Initialize must run first, since
 * it binds the config entries that Tick and the patches read.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.EventSystems;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using ExitGames.Client.Photon;

namespace RepoGeral
{
    internal static class CartTools
    {
        public enum Destination { Stopped, Host, Extraction, Truck }
        /// <summary>
        /// Per-cart autopilot state. Corners holds the route and Corner indexes the next point.
        /// Repath is when Plan runs again. ProgressAt and ProgressPosition detect a stall. HasMode
        /// and OldMode let Stop restore the cart's native state. Cargo is a cached scan refreshed
        /// every 0.1 s.
        /// </summary>
        private sealed class Motor
        {
            public PhysGrabCart Cart; public PhysGrabObject Object; public Rigidbody Body;
            public Destination Goal; public ExtractionPoint Extraction; public Vector3[] Corners = new Vector3[0];
            public int Corner; public float Repath; public float ProgressAt; public Vector3 ProgressPosition;
            public bool HasMode; public PhysGrabCart.State OldMode;
            public readonly List<PhysGrabObject> Cargo = new List<PhysGrabObject>();
            public float NextCargoScan;
        }
        /// <summary>
        /// Holds at most one motor per cart, because SendSelected always stops any existing motor
        /// for that id before adding a new one, so Add never sees a duplicate key.
        /// </summary>
        private static readonly Dictionary<int, Motor> motors = new Dictionary<int, Motor>();
        /// <summary>
        /// Reused each frame as a copy of motors.Values, so Stop can remove entries while Tick
        /// walks the motors.
        /// </summary>
        private static readonly List<Motor> motorBuffer = new List<Motor>();
        private static readonly List<int> removedMotors = new List<int>();
        private static readonly List<PhysGrabObject> queriedCargo = new List<PhysGrabObject>();
        private static readonly HashSet<PhysGrabObject> distinctCargo = new HashSet<PhysGrabObject>();
        /// <summary>
        /// Shared OverlapBox buffer. It doubles only when a query fills it: 64, 128, 256, 512, up
        /// to MaximumReusableCargoHits.
        /// </summary>
        private static Collider[] cargoHits = new Collider[64];
        private const int MaximumReusableCargoHits = 1024;
        /// <summary>
        /// carts is sorted by instance id and refreshed each second. selected is the target of
        /// every command. riding is the cart whose velocity is passed to the local player.
        /// </summary>
        private static PhysGrabCart[] carts = new PhysGrabCart[0]; private static PhysGrabCart selected, riding;
        private static ConfigEntry<float> speed;
        private static ConfigEntry<bool> shortcuts, protectCargo;
        private static ConfigEntry<Key> hostKey, extractionKey, truckKey, openKey, nextKey;
        private static Harmony harmony;
        /// <summary>
        /// A snapshot of scene handle, room and host flag. Tick compares them each frame to detect
        /// a scene change, a room change or a host change.
        /// </summary>
        private static int scene; private static object room; private static bool wasHost; private static float nextScan;
        /// <summary>
        /// Lets consecutive LoadObjects calls on the same cart keep filling new slots instead of
        /// stacking on slot zero.
        /// </summary>
        private static int loadCartId; private static int nextLoadSlot; private static float lastLoadAt;
        private static string status = "Selecione um carrinho.";
        public static Func<bool> InputBlocked { get; set; }
        public static string Status { get { return status; } }
        /// <summary>
        /// True only under the same guards Tick checks before it dispatches a shortcut, together
        /// with Ready.
        /// </summary>
        public static bool ConsumingShortcut { get { return shortcuts != null && shortcuts.Value && Ready && !Blocked && Keyboard.current != null && (Pressed(hostKey) || Pressed(extractionKey) || Pressed(truckKey) || Pressed(openKey) || Pressed(nextKey)); } }
        /// <summary>
        /// Every command, both patches and Tick require this: local host, a living local player, no
        /// menu level, a generated level and the Main game state.
        /// </summary>
        private static bool Ready
        {
            get
            {
                return RuntimeSupport.IsHost && RuntimeSupport.LocalPlayer && !PlayerState.IsDead(RuntimeSupport.LocalPlayer) && !SemiFunc.MenuLevel() && LevelGenerator.Instance && LevelGenerator.Instance.Generated && GameDirector.instance && GameDirector.instance.currentState == GameDirector.gameState.Main;
            }
        }
        /// <summary>
        /// Input counts as blocked when the external predicate says so, chat is open, InputManager
        /// is missing, or any text input was active on the previous frame.
        /// </summary>
        private static bool Blocked { get { return (InputBlocked != null && InputBlocked()) || PlayerState.ChatOpen() || !InputManager.instance || InputManager.instance.textInputsActivePrevFrame || InputManager.instance.externalTextInputActivePrevFrame; } }

        /// <summary>
        /// Speed is limited to 1–10 m/s by AcceptableValueRange, and the panel slider uses the same
        /// range. The scene, room and host snapshot is taken here so the first Tick does not treat
        /// startup as a reset.
        /// </summary>
        public static void Initialize(ConfigFile config, ManualLogSource logger)
        {
            speed = config.Bind("Carrinhos", "Velocidade", 3.5f, new ConfigDescription("Velocidade do piloto automático em m/s.", new AcceptableValueRange<float>(1f, 10f)));
            shortcuts = config.Bind("Carrinhos", "AtalhosAtivos", false, "J até você, K extração, L caminhão, U abrir extração, I próximo carrinho. Disponíveis enquanto o painel está fechado.");
            protectCargo = config.Bind("Carrinhos", "ProtegerCarga", true, "Protege a carga enquanto o carrinho automático está se movendo.");
            hostKey = config.Bind("Carrinhos", "AteVoce", Key.J, "Trazer carrinho."); extractionKey = config.Bind("Carrinhos", "AteExtracao", Key.K, "Enviar carrinho à extração."); truckKey = config.Bind("Carrinhos", "AteCaminhao", Key.L, "Enviar carrinho ao caminhão."); openKey = config.Bind("Carrinhos", "AbrirExtracao", Key.U, "Abrir a extração mais próxima, sem concluir a meta automaticamente."); nextKey = config.Bind("Carrinhos", "Proximo", Key.I, "Selecionar próximo carrinho.");
            scene = (int)SceneManager.GetActiveScene().handle; room = PhotonNetwork.CurrentRoom; wasHost = RuntimeSupport.IsHost;
            harmony = new Harmony("br.fensavel.repogeral.carrinhos");
            // The postfix runs after the native FixedUpdate, so the steering force is added on top
            // of the cart's own physics on every physics step.
            harmony.Patch(AccessTools.Method(typeof(PhysGrabCart), "FixedUpdate"), postfix: new HarmonyMethod(typeof(CartTools), "AfterCartPhysics"));
            // A prefix that returns false skips the native StateLogic. See BeforeCartState for
            // when that happens.
            harmony.Patch(AccessTools.Method(typeof(PhysGrabCart), "StateLogic"), prefix: new HarmonyMethod(typeof(CartTools), "BeforeCartState"));
        }

        public static void Tick()
        {
            int currentScene = (int)SceneManager.GetActiveScene().handle;
            // On a scene, room or host change, StopAll receives false. Motors are then dropped
            // without touching rigidbodies or calling StateSwitch. When the code is merely not
            // Ready, the native state and velocity are restored.
            bool host = RuntimeSupport.IsHost; bool reset = currentScene != scene || room != PhotonNetwork.CurrentRoom || wasHost != host;
            if (reset || !Ready) {
                if (motors.Count > 0 || riding) StopAll(!reset);
                // Resetting nextScan to 0 forces a full cart rescan on the first frame that is
                // Ready again.
                motorBuffer.Clear(); queriedCargo.Clear(); distinctCargo.Clear(); selected = null; carts = new PhysGrabCart[0]; scene = currentScene; room = PhotonNetwork.CurrentRoom; wasHost = host; nextScan = 0f; return;
            }
            if (Time.unscaledTime >= nextScan) {
                nextScan = Time.unscaledTime + 1f;
                // Ordering by instance id gives SelectNext and the panel's "n/total" counter a
                // stable order between rescans.
                carts = SceneObjectIndex.Population<PhysGrabCart>().Where(Usable).OrderBy(c => c.GetInstanceID()).ToArray();
                // Ids are collected first because Stop removes from motors, which cannot happen
                // while the dictionary is being enumerated.
                removedMotors.Clear(); foreach (var pair in motors) if (!Usable(pair.Value.Cart)) removedMotors.Add(pair.Key);
                foreach (int id in removedMotors) Stop(id); removedMotors.Clear();
                // Falls back to the first cart, or null when there is none.
                if (!Usable(selected)) selected = carts.FirstOrDefault();
            }
            // Motors can be stopped or planned while traversing; use a garbage-free copy so
            // removal remains immediate without allocating or rebuilding the route every frame.
            motorBuffer.Clear(); foreach (Motor copied in motors.Values) motorBuffer.Add(copied);
            foreach (Motor m in motorBuffer) {
                if (!Usable(m.Cart)) continue;
                // A player grab is handled here as a full stop. AfterCartPhysics only pauses its
                // force while the cart is held.
                if (m.Object.playerGrabbing.Count > 0) { Stop(m.Cart.GetInstanceID()); status = "Piloto parado: alguém segurou o carrinho."; continue; }
                // Replans every 0.8 s, so a Host goal keeps following the player and a route is
                // rebuilt once blockers move.
                if (Time.unscaledTime >= m.Repath) Plan(m);
                // Plan may stop the motor after refreshing the route, including in the no-free-path branch.
                Motor current;
                // Skips the rest if Plan removed this motor, or if it was replaced by a new motor
                // for the same cart.
                if (!motors.TryGetValue(m.Cart.GetInstanceID(), out current) || !ReferenceEquals(current, m)) continue;
                if (protectCargo.Value) {
                    // Cargo is rescanned at most every 0.1 s. Between scans the cached list is
                    // protected.
                    if (Time.unscaledTime >= m.NextCargoScan) { m.NextCargoScan = Time.unscaledTime + 0.1f; QueryContents(m.Cart, m.Cargo); }
                    foreach (PhysGrabObject o in m.Cargo) {
                        if (o && !o.dead) {
                            ValuableObject v = o.GetComponent<ValuableObject>();
                            // Valuables already committed to extraction are left alone. Other
                            // cargo gets a 0.3 s indestructible window, renewed each frame, so
                            // protection lapses shortly after the motor stops.
                            if (!v || !RuntimeSupport.Get<bool>(v, "committedToExtraction")) o.OverrideIndestructible(0.3f);
                        }
                    }
                } else { m.Cargo.Clear(); m.NextCargoScan = 0f; }
                m.Object.NetworkTrackerOverride(0.4f);
            }
            motorBuffer.Clear();
            // The rider is released when the controller or body is missing, the player dies, or
            // jump is pressed. The rider is also released when the vertical offset leaves
            // −0.5..3.5 m or the horizontal distance from the cart exceeds 1.5 m. Otherwise the
            // cart's velocity is applied as platform velocity.
            if (riding) {
                PlayerController controller = PlayerController.instance; Rigidbody body = riding.GetComponent<Rigidbody>();
                Vector3 delta = RuntimeSupport.LocalPlayer.transform.position - riding.transform.position;
                if (!controller || !body || PlayerState.IsDead(RuntimeSupport.LocalPlayer) || delta.y < -.5f || delta.y > 3.5f || new Vector2(delta.x, delta.z).magnitude > 1.5f || SemiFunc.InputDown(InputKey.Jump)) riding = null;
                else controller.OverridePlatformVelocity(body.linearVelocity);
            }
            if (!shortcuts.Value || Blocked || Keyboard.current == null) return;
            if (Pressed(nextKey)) SelectNext();
            if (Pressed(hostKey)) SendSelected(Destination.Host);
            if (Pressed(extractionKey)) SendSelected(Destination.Extraction);
            if (Pressed(truckKey)) SendSelected(Destination.Truck);
            if (Pressed(openKey)) RuntimeSupport.Safe(OpenExtraction);
        }

        /// <summary>
        /// Setting a key to Key.None disables that shortcut.
        /// </summary>
        private static bool Pressed(ConfigEntry<Key> key) { return key.Value != Key.None && Keyboard.current[key.Value].wasPressedThisFrame; }
        /// <summary>
        /// A usable cart is active in the hierarchy and has a live PhysGrabObject with a
        /// non-kinematic rigidbody. Every selection, motor and patch depends on this test.
        /// </summary>
        private static bool Usable(PhysGrabCart cart)
        {
            if (!cart || !cart.gameObject.activeInHierarchy) return false;
            PhysGrabObject grab = cart.GetComponent<PhysGrabObject>();
            return grab && !grab.dead && grab.rb && !grab.rb.isKinematic;
        }

        public static bool Select(PhysGrabCart cart)
        {
            if (!Ready || !Usable(cart)) return false;
            // Clears the cached cargo of both the old and new selection, so their next Tick scans
            // immediately.
            InvalidateCargo(selected); InvalidateCargo(cart);
            selected = cart; status = cart.isSmallCart ? "Carrinho de bolso selecionado." : "Carrinho selecionado."; return true;
        }
        /// <summary>
        /// IndexOf gives −1 when the selection is not in the list, so (−1 + 1) % n picks the first
        /// cart. With 3 carts and index 2, it wraps to index 0.
        /// </summary>
        public static void SelectNext() { if (carts.Length == 0) { status = "Nenhum carrinho físico disponível."; return; } int i = Array.IndexOf(carts, selected); Select(carts[(i + 1) % carts.Length]); }
        public static void SendSelected(Destination destination)
        {
            // The existing motor is always stopped first, so sending a cart somewhere else
            // replaces its route. Destination.Stopped ends the method there.
            RuntimeSupport.RequireHost(); if (!Ready || !Usable(selected)) { status = "Solte um carrinho no chão antes de usar o piloto."; return; }
            int id = selected.GetInstanceID(); Stop(id, true); if (destination == Destination.Stopped) { status = "Carrinho parado."; return; }
            if (selected.GetComponent<PhysGrabObject>().playerGrabbing.Count > 0) { status = "Solte o carrinho primeiro."; return; }
            // OldMode records the cart's native state before it is switched to Pulling. Stop later
            // switches it back.
            Motor m = new Motor { Cart = selected, Object = selected.GetComponent<PhysGrabObject>(), Body = selected.GetComponent<Rigidbody>(), Goal = destination, OldMode = RuntimeSupport.Get<PhysGrabCart.State>(selected, "currentState"), ProgressPosition = selected.transform.position, ProgressAt = Time.unscaledTime };
            // The extraction target is fixed at send time. Later replans keep heading to that same
            // point as long as it stays Idle or Active.
            if (destination == Destination.Extraction) m.Extraction = NearestExtraction(selected.transform.position);
            Vector3 target; if (!DestinationPosition(m, out target)) { status = "Destino indisponível nesta fase."; return; }
            // The motor is added only after a destination exists, so an unavailable destination
            // leaves no motor behind.
            motors.Add(id, m);
            // HasMode is set only after StateSwitch succeeds, so a failed switch is not
            // "restored". The catch removes the half-built motor before the exception propagates.
            // If Plan finds no route, it stops the motor itself.
            try { RuntimeSupport.Invoke(selected, "StateSwitch", PhysGrabCart.State.Pulling); m.HasMode = true; Plan(m); }
            catch { Stop(id); throw; }
        }
        /// <summary>
        /// Picks the extraction point nearest by squared distance among active objects in the Idle
        /// or Active state. Returns null when none qualifies.
        /// </summary>
        private static ExtractionPoint NearestExtraction(Vector3 position)
        {
            return SceneObjectIndex.Population<ExtractionPoint>()
                .Where(p => p && p.gameObject.activeInHierarchy && (RuntimeSupport.Get<ExtractionPoint.State>(p, "currentState") == ExtractionPoint.State.Idle || RuntimeSupport.Get<ExtractionPoint.State>(p, "currentState") == ExtractionPoint.State.Active))
                .OrderBy(p => (p.transform.position - position).sqrMagnitude)
                .FirstOrDefault();
        }
        /// <summary>
        /// The Host goal is 2.3 m behind the player's facing direction. The Extraction goal is its
        /// extraction area when present. The Truck goal is the level's truck path point. Returns
        /// false when the target is missing or the extraction has left Idle or Active, and Plan
        /// then stops the motor.
        /// </summary>
        private static bool DestinationPosition(Motor m, out Vector3 point)
        {
            point = Vector3.zero;
            if (m.Goal == Destination.Host && RuntimeSupport.LocalPlayer) point = RuntimeSupport.LocalPlayer.transform.position - RuntimeSupport.LocalPlayer.transform.forward * 2.3f;
            else if (m.Goal == Destination.Extraction && m.Extraction) { var state = RuntimeSupport.Get<ExtractionPoint.State>(m.Extraction, "currentState"); if (state != ExtractionPoint.State.Idle && state != ExtractionPoint.State.Active) return false; point = m.Extraction.extractionArea ? m.Extraction.extractionArea.transform.position : m.Extraction.transform.position; }
            else if (m.Goal == Destination.Truck && LevelGenerator.Instance && LevelGenerator.Instance.LevelPathTruck) point = LevelGenerator.Instance.LevelPathTruck.transform.position;
            else return false; return true;
        }
        private static void Plan(Motor m)
        {
            // The next replan time is set before anything else, so every exit path waits the full
            // 0.8 s.
            m.Repath = Time.unscaledTime + 0.8f; Vector3 target; if (!DestinationPosition(m, out target)) { Stop(m.Cart.GetInstanceID()); status = "Destino removido; carrinho parado."; return; }
            NavMeshPath path = new NavMeshPath(); NavMeshHit from, to;
            // Both ends are snapped to the NavMesh within 3 m, and only a complete path is
            // accepted. Corner 0 is the snapped start, so following begins at corner 1.
            if (NavMesh.SamplePosition(m.Body.position, out from, 3f, -1) && NavMesh.SamplePosition(target, out to, 3f, -1) && NavMesh.CalculatePath(from.position, to.position, -1, path) && path.status == NavMeshPathStatus.PathComplete) {
                m.Corners = path.corners; m.Corner = m.Corners.Length > 1 ? 1 : 0; status = "Carrinho seguindo a rota.";
            } else {
                // The fallback is a straight segment. It casts from 0.6 m above the body toward
                // the target, over the full distance.
                Vector3 delta = target - m.Body.position; RaycastHit[] hits = Physics.RaycastAll(m.Body.position + Vector3.up * .6f, delta.normalized, delta.magnitude, -1, QueryTriggerInteraction.Ignore);
                // The straight segment is used only when the height difference is under 1.2 m and
                // every hit belongs to a grabbable object or a player. Either kind could be pushed
                // aside or step away.
                if (Mathf.Abs(delta.y) < 1.2f && !hits.Any(h => h.collider && !h.collider.GetComponentInParent<PhysGrabObject>() && !h.collider.GetComponentInParent<PlayerAvatar>())) { m.Corners = new[] { target }; m.Corner = 0; status = "Carrinho seguindo trecho livre."; }
                else { Stop(m.Cart.GetInstanceID()); status = "Sem rota livre até o destino. Aproxime o carrinho e tente novamente."; }
            }
        }
        /// <summary>
        /// Harmony skips the original method when a prefix returns false. Native StateLogic
        /// therefore stops only while Ready and while this cart has a motor.
        /// </summary>
        private static bool BeforeCartState(PhysGrabCart __instance) { return !Ready || !motors.ContainsKey(__instance.GetInstanceID()); }
        private static void AfterCartPhysics(PhysGrabCart __instance)
        {
            Motor m; if (!Ready || !motors.TryGetValue(__instance.GetInstanceID(), out m) || !Usable(__instance) || m.Corners.Length == 0) return;
            // FixedUpdate cannot observe grabs occurring between two physics frames; defer the same authoritative stop.
            if (m.Object.playerGrabbing.Count > 0) return;
            // Only the horizontal component steers. The vertical difference is handled separately
            // as a step-up lift.
            Vector3 delta = m.Corners[Mathf.Min(m.Corner, m.Corners.Length - 1)] - m.Body.position, flat = Vector3.ProjectOnPlane(delta, Vector3.up);
            // Within 0.65 m horizontally, the motor advances to the next corner. At the last
            // corner it zeroes horizontal velocity and marks progress. Host goals keep their
            // motor, so the cart waits and follows the player's new position after the next
            // replan. Every other goal stops there.
            if (flat.magnitude < .65f) { if (m.Corner < m.Corners.Length - 1) m.Corner++; else { m.Body.linearVelocity = new Vector3(0f, m.Body.linearVelocity.y, 0f); m.ProgressAt = Time.unscaledTime; m.ProgressPosition = m.Body.position; if (m.Goal != Destination.Host) { Stop(__instance.GetInstanceID()); status = "Carrinho chegou ao destino."; } } return; }
            // Progress counts only after moving more than 0.4 m (0.16 is 0.4 squared) from the
            // last marked position.
            if ((m.Body.position - m.ProgressPosition).sqrMagnitude > .16f) { m.ProgressPosition = m.Body.position; m.ProgressAt = Time.unscaledTime; }
            // Eight seconds without 0.4 m of movement ends the route.
            if (Time.unscaledTime - m.ProgressAt > 8f) { Stop(__instance.GetInstanceID()); status = "Carrinho bloqueado. Abra a porta ou retire o obstáculo."; return; }
            // The target speed is min(speed, 2 × distance), so the cart eases in within speed/2
            // metres. For example, 1 m away at a speed of 3.5 gives 2 m/s. The acceleration is the
            // velocity error times 6, capped at 30 m/s².
            Vector3 desired = Vector3.ClampMagnitude(((flat.normalized * Mathf.Min(speed.Value, flat.magnitude * 2f)) - Vector3.ProjectOnPlane(m.Body.linearVelocity, Vector3.up)) * 6f, 30f);
            // Lifts the cart over steps 0.15–1.2 m higher than it. The lift is 25·dy − 5·vy,
            // clamped to 0–18. For example, dy = 0.5 and vy = 0 gives 12.5.
            if (delta.y > .15f && delta.y < 1.2f) desired.y = Mathf.Clamp(delta.y * 25f - m.Body.linearVelocity.y * 5f, 0f, 18f);
            // flat is at least 0.65 m long here, so LookRotation gets a valid direction. Turning
            // is capped at 120°/s.
            m.Body.AddForce(desired, ForceMode.Acceleration); Quaternion facing = Quaternion.LookRotation(flat.normalized, Vector3.up); m.Body.MoveRotation(Quaternion.RotateTowards(m.Body.rotation, facing, 120f * Time.fixedDeltaTime));
            m.Object.OverrideIndestructible(.25f); m.Object.OverrideDrag(.2f, .25f);
        }
        private static void Stop(int id, bool restoreNative = true)
        {
            // The motor is removed before any restore, so re-entrant calls see it gone.
            Motor m; if (!motors.TryGetValue(id, out m)) return; motors.Remove(id); m.Cargo.Clear();
            // The velocity reset and the state restore require restoreNative and current host
            // authority. Otherwise the cart is simply released.
            if (restoreNative && m.Body && RuntimeSupport.IsHost) m.Body.linearVelocity = new Vector3(0f, m.Body.linearVelocity.y, 0f);
            if (restoreNative && m.HasMode && m.Cart && RuntimeSupport.IsHost) RuntimeSupport.Invoke(m.Cart, "StateSwitch", m.OldMode);
        }
        public static void StopAll() { StopAll(true); }
        /// <summary>
        /// Iterates over a copy of the keys because Stop removes from motors. Riding is cleared as
        /// well.
        /// </summary>
        private static void StopAll(bool restoreNative) { foreach (int id in motors.Keys.ToArray()) Stop(id, restoreNative); riding = null; }
        /// <summary>
        /// Returns an independent array so the shared queriedCargo list can be cleared at once and
        /// reused.
        /// </summary>
        private static PhysGrabObject[] Contents(PhysGrabCart cart)
        {
            QueryContents(cart, queriedCargo);
            PhysGrabObject[] snapshot = queriedCargo.ToArray();
            queriedCargo.Clear();
            return snapshot;
        }
        /// <summary>
        /// Clears the cached cargo and zeroes NextCargoScan, so the next Tick rescans this cart's
        /// motor immediately.
        /// </summary>
        private static void InvalidateCargo(PhysGrabCart cart)
        {
            Motor m;
            if (cart && motors.TryGetValue(cart.GetInstanceID(), out m)) { m.Cargo.Clear(); m.NextCargoScan = 0f; }
        }
        /// <summary>
        /// Finds loose objects inside the cart's inCart box trigger. The box is transformed to
        /// world space, and its half-extents are scaled by lossyScale.
        /// </summary>
        private static void QueryContents(PhysGrabCart cart, List<PhysGrabObject> result)
        {
            result.Clear();
            distinctCargo.Clear();
            Transform region = cart ? RuntimeSupport.Get<Transform>(cart, "inCart") : null;
            if (!region) return;
            BoxCollider box = region.GetComponent<BoxCollider>();
            if (!box) return;
            Vector3 center = region.TransformPoint(box.center), half = Vector3.Scale(box.size, region.lossyScale) * .5f;
            Collider[] hits;
            int count;
            // A buffer filled to capacity may have truncated results, so the query is retried. The
            // buffer doubles up to 1024. If 1024 also fills, an allocating OverlapBox returns
            // every hit.
            while (true)
            {
                count = Physics.OverlapBoxNonAlloc(center, half, cargoHits, region.rotation, -1, QueryTriggerInteraction.Ignore);
                if (count < cargoHits.Length) { hits = cargoHits; break; }
                Array.Clear(cargoHits, 0, cargoHits.Length);
                if (cargoHits.Length >= MaximumReusableCargoHits) { hits = Physics.OverlapBox(center, half, region.rotation, -1, QueryTriggerInteraction.Ignore); count = hits.Length; break; }
                cargoHits = new Collider[Math.Min(MaximumReusableCargoHits, cargoHits.Length * 2)];
            }
            try
            {
                for (int i = 0; i < count; i++)
                {
                    Collider hit = hits[i];
                    if (!hit) continue;
                    PhysGrabObject grab = hit.GetComponentInParent<PhysGrabObject>();
                    // distinctCargo.Add rejects the second collider of the same object. The cart
                    // itself, other carts, enemies and tumbling players are excluded.
                    if (!grab || grab.dead || !distinctCargo.Add(grab) || grab.gameObject == cart.gameObject || grab.GetComponent<PhysGrabCart>() || grab.GetComponentInParent<Enemy>() || grab.GetComponent<PlayerTumble>()) continue;
                    ValuableObject value = grab.GetComponent<ValuableObject>();
                    if (value && RuntimeSupport.Get<bool>(value, "committedToExtraction")) continue;
                    result.Add(grab);
                }
            }
            finally
            {
                // Both the set and the used slots of the shared buffer are cleared, even on an
                // exception, so no collider references linger between queries.
                distinctCargo.Clear();
                if (ReferenceEquals(hits, cargoHits)) Array.Clear(cargoHits, 0, count);
            }
        }
        /// <summary>
        /// Teleports up to 8 uncommitted, unheld, non-kinematic valuables within 6 m of the cart
        /// (36 is 6 squared) into it, nearest first. Objects already inside are skipped.
        /// </summary>
        public static void LoadNearby()
        {
            RuntimeSupport.RequireHost(); if (!Ready || !Usable(selected)) return; Transform cargoArea = RuntimeSupport.Get<Transform>(selected, "inCart"); if (!cargoArea) return;
            HashSet<PhysGrabObject> inside = new HashSet<PhysGrabObject>(Contents(selected));
            PhysGrabObject[] objects = SceneObjectIndex.Population<ValuableObject>()
                .Where(v => v && !RuntimeSupport.Get<bool>(v, "committedToExtraction"))
                .Select(v => v.GetComponent<PhysGrabObject>())
                .Where(o => o && !o.dead && !inside.Contains(o) && o.rb && !o.rb.isKinematic && o.playerGrabbing.Count == 0 && (o.transform.position - selected.transform.position).sqrMagnitude < 36f)
                .OrderBy(o => (o.transform.position - selected.transform.position).sqrMagnitude).Take(8).ToArray();
            InvalidateCargo(selected);
            // Stacks the items in a column 0.3 m above the cargo area plus 0.25 m per item. For
            // example, item 3 sits at 1.05 m. Each item is indestructible for 2 s to survive the
            // drop.
            for (int i = 0; i < objects.Length; i++) { objects[i].OverrideIndestructible(2f); objects[i].Teleport(cargoArea.position + Vector3.up * (.3f + i * .25f), objects[i].transform.rotation); }
            status = objects.Length + " valores colocados no carrinho; confira o espaço disponível.";
        }
        public static bool LoadObjects(IEnumerable<PhysGrabObject> objects, out string reason)
        {
            reason = "Entre na sua partida para carregar objetos."; if (!Ready || objects == null) return false;
            // When there is no usable selection, the nearest usable cart within 6 m of the player
            // is selected automatically.
            if (!Usable(selected)) selected = carts.Where(Usable).Where(c => (c.transform.position - RuntimeSupport.LocalPlayer.transform.position).sqrMagnitude <= 36f).OrderBy(c => (c.transform.position - RuntimeSupport.LocalPlayer.transform.position).sqrMagnitude).FirstOrDefault();
            if (!Usable(selected)) { reason = "Selecione um carrinho ou fique a até 6 m de um."; return false; }
            Transform cargoArea = RuntimeSupport.Get<Transform>(selected, "inCart"); if (!cargoArea) { reason = "Este carrinho não tem área de carga disponível."; return false; }
            HashSet<PhysGrabObject> inside = new HashSet<PhysGrabObject>(Contents(selected)); int id = selected.GetInstanceID();
            // The slot counter restarts from the current content count on a different cart or
            // after more than 2 s. It never falls below the number already inside.
            if (loadCartId != id || Time.unscaledTime - lastLoadAt > 2f) nextLoadSlot = inside.Count;
            nextLoadSlot = Math.Max(nextLoadSlot, inside.Count); loadCartId = id; int loaded = 0;
            InvalidateCargo(selected);
            // Take(12) limits the candidates before filtering, so rejected candidates still use up
            // that quota.
            foreach (PhysGrabObject candidate in objects.Where(o => o).Distinct().Take(12))
            {
                if (nextLoadSlot >= 12) break;
                if (candidate.dead || !candidate.gameObject.activeInHierarchy || !candidate.rb || candidate.rb.isKinematic || candidate.playerGrabbing.Count > 0 || inside.Contains(candidate) || candidate.GetComponentInParent<PhysGrabCart>() || candidate.GetComponentInParent<Enemy>() || candidate.GetComponentInParent<PlayerAvatar>() || candidate.GetComponent<PlayerTumble>()) continue;
                ValuableObject value = candidate.GetComponent<ValuableObject>(); if (value && RuntimeSupport.Get<bool>(value, "committedToExtraction")) continue;
                // Lays slots out as a 2×2 grid, ±0.225 m in local x and z, with each layer of four
                // 0.35 m higher. For example, slot 5 lands at (0.225, 0.6, −0.225), rotated by the
                // cargo area.
                int slot = nextLoadSlot++; Vector3 local = new Vector3(((slot % 2) - .5f) * .45f, .25f + (slot / 4) * .35f, ((slot / 2 % 2) - .5f) * .45f);
                // lastLoadAt changes only when an object is actually loaded, so the 2 s
                // continuation window counts from the last success.
                candidate.OverrideIndestructible(2f); candidate.Teleport(cargoArea.position + cargoArea.rotation * local, candidate.transform.rotation); inside.Add(candidate); loaded++; lastLoadAt = Time.unscaledTime;
            }
            reason = loaded > 0 ? loaded + " objeto(s) carregado(s). Confira o espaço no carrinho." : "Nenhum objeto solto disponível, ou limite de 12 posições atingido.";
            status = reason; return loaded > 0;
        }
        public static void UnloadAtExtraction()
        {
            // Uses the extraction point nearest the cart, Idle or Active, which must lie within 6
            // m.
            RuntimeSupport.RequireHost(); if (!Ready || !Usable(selected)) return; ExtractionPoint point = NearestExtraction(selected.transform.position);
            if (!point || (point.transform.position - selected.transform.position).sqrMagnitude > 36f) { status = "Leve o carrinho a até 6 m da extração."; return; }
            // Only valuables are unloaded. Other cargo stays in the cart.
            PhysGrabObject[] objects = Contents(selected).Where(o => o.GetComponent<ValuableObject>()).ToArray(); InvalidateCargo(selected); Vector3 center = point.extractionArea ? point.extractionArea.transform.position : point.transform.position;
            // Places the items in a 3×3 grid, 0.4 m apart, starting 0.6 m above the extraction
            // centre, with a new layer 0.3 m higher every 9 items. For example, i = 10 gives the
            // offset (0, 0.9, −0.4).
            for (int i = 0; i < objects.Length; i++) { objects[i].OverrideIndestructible(2f); objects[i].Teleport(center + new Vector3((i % 3 - 1) * .4f, .6f + (i / 9) * .3f, ((i / 3) % 3 - 1) * .4f), objects[i].transform.rotation); }
            status = objects.Length + " valores descarregados. A extração mantém a contagem e as regras nativas.";
        }

        /// <summary>
        /// Searches from the selected cart, or from the player when nothing is selected.
        /// </summary>
        public static void OpenExtraction() { RuntimeSupport.RequireHost(); if (!Ready) return; OpenNearestExtraction(selected ? selected.transform.position : RuntimeSupport.LocalPlayer.transform.position); }
        public static void OpenNearestExtraction(Vector3 origin)
        {
            RuntimeSupport.RequireHost(); if (!Ready || !RoundDirector.instance) return;
            // Refuses while the round already reports an active extraction, leaving that
            // extraction untouched.
            if (RuntimeSupport.Get<bool>(RoundDirector.instance, "extractionPointActive")) { RuntimeSupport.Status = status = "Já existe uma extração ativa; conclua-a antes de abrir outra."; return; }
            // Only Idle, unlocked points qualify, which is narrower than NearestExtraction, since
            // that one also accepts Active.
            ExtractionPoint point = SceneObjectIndex.Population<ExtractionPoint>()
                .Where(p => p && p.gameObject.activeInHierarchy && RuntimeSupport.Get<ExtractionPoint.State>(p, "currentState") == ExtractionPoint.State.Idle && !RuntimeSupport.Get<bool>(p, "isLocked"))
                .OrderBy(p => (p.transform.position - origin).sqrMagnitude).FirstOrDefault();
            if (!point) { RuntimeSupport.Status = status = "Nenhuma extração livre e destravada disponível."; return; }
            // Opens the point through its own OnClick, so the game's own activation logic runs.
            point.OnClick(); RuntimeSupport.Status = status = "Comando enviado à extração pelo fluxo nativo.";
        }
        public static void RideSelected()
        {
            // The cart's height is taken from the tops of its non-trigger collider bounds.
            RuntimeSupport.RequireHost(); if (!Ready || !Usable(selected)) return; Bounds[] bounds = selected.GetComponentsInChildren<Collider>().Where(c => c && !c.isTrigger).Select(c => c.bounds).ToArray();
            // Without solid colliders, the cart is treated as 1 m tall above its pivot.
            float top = bounds.Length == 0 ? selected.transform.position.y + 1f : bounds.Max(b => b.max.y);
            // The player lands 0.2 m above the top. From then on, Tick keeps applying the cart's
            // velocity until the rider leaves.
            HostTools.Teleport(RuntimeSupport.LocalPlayer, new Vector3(selected.transform.position.x, top + .2f, selected.transform.position.z)); riding = selected; status = "Carona ligada. Pule ou afaste-se para sair.";
        }

        /// <summary>
        /// Redrawn every GUI pass. Each button passes a delegate or lambda, so commands run during
        /// drawing.
        /// </summary>
        public static void DrawPanel()
        {
            HudTheme.Hint(motors.Count + " em movimento · cada carrinho mantém seu destino.");
            if (!Ready) { HudTheme.Empty("Entre na sua partida", "Os comandos ficam disponíveis quando seu personagem e o mapa estiverem prontos.", 11); return; }
            HudTheme.BeginCard();
            // The index is 1-based. A selection missing from the list shows as 0 because IndexOf
            // returns −1.
            if (selected) HudTheme.Section((selected.isSmallCart ? "Carrinho de bolso" : "Carrinho") + " · " + (Array.IndexOf(carts, selected) + 1) + "/" + carts.Length); else HudTheme.Empty("Escolha um carrinho", "Use Selecionar próximo. Tire o carrinho de bolso do inventário antes de usá-lo.", 11);
            HudTheme.Button("Selecionar próximo", SelectNext, primary: !selected);
            GUILayout.BeginHorizontal();
            HudTheme.Button("Até mim", () => SendSelected(Destination.Host), enabled: selected, primary: true);
            HudTheme.Button("À extração", () => SendSelected(Destination.Extraction), enabled: selected);
            HudTheme.Button("Ao caminhão", () => SendSelected(Destination.Truck), enabled: selected); GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            HudTheme.Button("Parar este", () => SendSelected(Destination.Stopped), enabled: selected);
            HudTheme.Button("Pegar carona", RideSelected, enabled: selected); GUILayout.EndHorizontal();
            HudTheme.EndCard();
            HudTheme.BeginCard(); HudTheme.Section("Cuide da carga");
            GUILayout.BeginHorizontal(); HudTheme.Button("Carregar valores", LoadNearby, enabled: selected); HudTheme.Button("Descarregar na extração", UnloadAtExtraction, enabled: selected); GUILayout.EndHorizontal();
            HudTheme.Button("Abrir extração", OpenExtraction); HudTheme.Hint("Até 8 valores próximos por comando. Descarregue perto da extração; o dinheiro segue o fluxo normal do jogo."); HudTheme.EndCard();
            // The slider and toggles write straight into the config entries on every draw, so
            // changes apply immediately to Tick and to the physics patch.
            if (HudTheme.Foldout("carrinhos_ajustes", "Velocidade, proteção e atalhos"))
            { GUILayout.Label(L.T("Velocidade · ") + speed.Value.ToString("0.0") + " m/s"); speed.Value = GUILayout.HorizontalSlider(speed.Value, 1f, 10f); protectCargo.Value = HudTheme.Toggle(protectCargo.Value, "Proteger a carga", "Enquanto o carrinho estiver em movimento.", true); shortcuts.Value = HudTheme.Toggle(shortcuts.Value, "Atalhos de carrinho", "J / K / L / U / I", true); HudTheme.Hint("Cada carrinho mantém seu destino. Portas fechadas e obstáculos podem impedir o caminho."); }
            HudTheme.Button("Parar todos", StopAll, danger: true); HudTheme.Notice(status);
        }
        /// <summary>
        /// Restores every cart, removes both patches and clears all shared buffers. Initialize must
        /// run again before further use.
        /// </summary>
        public static void Shutdown() { StopAll(); if (harmony != null) harmony.UnpatchSelf(); harmony = null; selected = null; carts = new PhysGrabCart[0]; motorBuffer.Clear(); removedMotors.Clear(); queriedCargo.Clear(); distinctCargo.Clear(); Array.Clear(cargoHits, 0, cargoHits.Length); room = null; }
    }
}
