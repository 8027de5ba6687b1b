/*
 * Gives the host target and area powers in the game. Per-frame work happens in Tick, and physics
 * and navigation work happens in four Harmony patches that Initialize installs. A selection,
 * either an Enemy or a PhysGrabObject, is picked by camera raycast. Per-enemy Rule records keyed
 * by instance ID hold freeze, blind, pacify and follow flags, which Tick re-applies with short
 * timed calls, so each effect lapses soon after its flag or record is dropped. Barrier, attraction
 * and orbiting guns run in the PhysGrabObject.FixedUpdate postfix, and following enemies are
 * steered by a SetDestination prefix. A scene change or loss of readiness calls ReleaseScene,
 * which clears all shared state; Initialize must run first because everything else reads the
 * config entries it binds.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using System.Collections.Generic;
using System;
using System.Linq;
using UnityEngine.AI;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace RepoGeral
{
    internal static class TargetTools
    {
        /// <summary>
        /// Per-enemy records keyed by Enemy.GetInstanceID(). GetRule creates them on demand,
        /// ClearTarget removes the selected one, and Tick prunes any whose enemy is destroyed or
        /// inactive.
        /// </summary>
        private static readonly Dictionary<int, Rule> rules = new Dictionary<int, Rule>();
        /// <summary>
        /// Objects held kinematic by Tick through repeated OverrideKinematic calls. The physics
        /// postfix also skips them, so barrier and attraction never move them.
        /// </summary>
        private static readonly HashSet<PhysGrabObject> frozenObjects = new HashSet<PhysGrabObject>();
        /// <summary>
        /// Guns circling the player. A gun's index in this list is its angular slot in
        /// AfterObjectPhysics, and AddSelectedToOrbit caps the list at six.
        /// </summary>
        private static readonly List<ItemGun> orbit = new List<ItemGun>();
        /// <summary>
        /// Config entries stay null until Initialize binds them, which is why the patches and
        /// ConsumingShortcut test them for null.
        /// </summary>
        private static ConfigEntry<bool> barrier, stopArea, attract, unlimitedOrbs, protectedOrbs, safeOrbBreak, gunShortcut;
        private static ConfigEntry<float> radius, power;
        private static ConfigEntry<Key> fireKey;
        private static Harmony harmony;
        /// <summary>
        /// Holds either an Enemy or a PhysGrabObject, because Select assigns only those two, or
        /// null when nothing is selected.
        /// </summary>
        private static Component selected;
        /// <summary>
        /// scanAt is the unscaled time of the next enemy and orb rescan. nextShot throttles Fire to
        /// one volley per 0.15 s.
        /// </summary>
        private static float scanAt, nextShot;
        /// <summary>
        /// Scene handle last seen by Tick. Any other active handle counts as a scene change.
        /// </summary>
        private static int scene;
        /// <summary>
        /// Records whether Tick passed its readiness gate last frame. ReleaseScene then runs once
        /// on losing readiness instead of every frame while not ready.
        /// </summary>
        private static bool wasReady;
        /// <summary>
        /// Cached scan results. Each array is empty while its matching option (stopArea or
        /// protectedOrbs) is off.
        /// </summary>
        private static Enemy[] enemies = Array.Empty<Enemy>();
        private static EnemyValuable[] orbs = Array.Empty<EnemyValuable>();
        /// <summary>
        /// Scan masks range from 0 to 3, so -1 never matches one and the first ready Tick always
        /// rescans.
        /// </summary>
        private static int lastScanMask = -1;
        private static string status = "Aponte para um alvo e selecione.";
        private static readonly string[] PanelTabs = { "Alvo", "Área", "Armas", "Orbes" };

        /// <summary>
        /// Optional external predicate. When it returns true, Blocked is true and the fire shortcut
        /// is ignored.
        /// </summary>
        public static Func<bool> InputBlocked { get; set; }

        /// <summary>
        /// Binds every option, records the starting scene, then patches four game methods.
        /// FixedUpdate gets a postfix. SetDestination, AddEnemyValuable and DestroyObject get
        /// prefixes, and each prefix skips the original method when it returns false.
        /// </summary>
        public static void Initialize(ConfigFile config, ManualLogSource logger)
        {
            barrier = config.Bind("Poderes", "Barreira", false, "Afasta objetos físicos e monstros próximos, sem criar dano artificial.");
            stopArea = config.Bind("Poderes", "ParalisarArea", false, "Congela monstros dentro do raio; o efeito termina após saírem.");
            attract = config.Bind("Poderes", "AtrairObjetos", false, "Atrai objetos e corpos físicos de monstros para um ponto à frente da câmera.");
            // The range clamps values loaded from the config file. The panel sliders use the same
            // 2–20 and 2–40 bounds.
            radius = config.Bind("Poderes", "Raio", 7f, new ConfigDescription("Raio em metros.", new AcceptableValueRange<float>(2f, 20f)));
            power = config.Bind("Poderes", "Forca", 12f, new ConfigDescription("Intensidade dos poderes físicos.", new AcceptableValueRange<float>(2f, 40f)));
            gunShortcut = config.Bind("Poderes", "AtalhoDisparo", false, "Usa a tecla de disparo para a arma selecionada ou as armas em órbita enquanto o painel está fechado.");
            fireKey = config.Bind("Poderes", "TeclaDisparo", Key.G, "Dispara armas reais usando munição e cadência nativas.");
            unlimitedOrbs = config.Bind("Orbes", "SemLimite", false, "Novos orbes não removem os antigos ao ultrapassar dez.");
            protectedOrbs = config.Bind("Orbes", "Indestrutiveis", false, "Protege orbes contra dano físico enquanto ligado.");
            safeOrbBreak = config.Bind("Orbes", "SemExplosao", false, "Ao quebrar, remove o orbe pela rede sem disparar a explosão nativa. Também suprime os efeitos de quebra desse orbe.");
            // Storing the current handle here keeps the first Tick from treating the starting
            // scene as a scene change.
            scene = SceneManager.GetActiveScene().handle;
            harmony = new Harmony("br.fensavel.repogeral.alvos");
            harmony.Patch(
                AccessTools.Method(typeof(PhysGrabObject), nameof(PhysGrabObject.FixedUpdate)),
                postfix: new HarmonyMethod(typeof(TargetTools), nameof(AfterObjectPhysics)));
            harmony.Patch(
                AccessTools.Method(typeof(EnemyNavMeshAgent), nameof(EnemyNavMeshAgent.SetDestination)),
                new HarmonyMethod(typeof(TargetTools), nameof(RedirectCompanion)));
            harmony.Patch(
                AccessTools.Method(typeof(EnemyDirector), nameof(EnemyDirector.AddEnemyValuable)),
                new HarmonyMethod(typeof(TargetTools), nameof(AddOrb)));
            harmony.Patch(
                AccessTools.Method(typeof(PhysGrabObjectImpactDetector), nameof(PhysGrabObjectImpactDetector.DestroyObject)),
                new HarmonyMethod(typeof(TargetTools), nameof(BeforeOrbBreak)));
        }

        /// <summary>
        /// Returns the enemy whose collider is the nearest non-local-player hit within 50 m, or
        /// null. The first such hit decides the result, so a wall or prop in front hides any enemy
        /// behind it.
        /// </summary>
        public static Enemy FindLookedAtEnemy()
        {
            Camera camera = SemiFunc.MainCamera();
            if (!camera)
                return null;
            // RaycastAll returns hits in no set order, so they are sorted by distance. Mask -1
            // covers all layers, and trigger colliders are ignored.
            foreach (RaycastHit hit in Physics.RaycastAll(camera.transform.position, camera.transform.forward, 50f, -1, QueryTriggerInteraction.Ignore)
                .OrderBy(hit => hit.distance))
            {
                // Skips the local player's own colliders so the camera can't select its own body.
                if (hit.collider.GetComponentInParent<PlayerAvatar>() == RuntimeSupport.LocalPlayer)
                    continue;
                Enemy enemy = hit.collider.GetComponentInParent<Enemy>();
                if (!enemy)
                {
                    // Some enemy colliders sit under an EnemyRigidbody rather than an Enemy, so
                    // the owning enemy is read from that body's "enemy" field.
                    EnemyRigidbody body = hit.collider.GetComponentInParent<EnemyRigidbody>();
                    if (body)
                        enemy = RuntimeSupport.Get<Enemy>(body, "enemy");
                }
                // Returns even when no enemy was found. The nearest non-player hit ends the
                // search.
                return enemy;
            }
            return null;
        }

        /// <summary>
        /// Resolves a component to a target. The first choice is an enemy: the component itself, a
        /// parent Enemy, or an EnemyRigidbody's enemy. Otherwise it uses a PhysGrabObject that
        /// passes Usable. On failure it returns false and leaves the current selection unchanged.
        /// </summary>
        public static bool Select(Component target)
        {
            if (!Ready || !target || !target.gameObject.activeInHierarchy)
                return false;
            Enemy enemy = target as Enemy ?? target.GetComponentInParent<Enemy>();
            if (!enemy)
            {
                EnemyRigidbody body = target.GetComponentInParent<EnemyRigidbody>();
                if (body)
                    enemy = RuntimeSupport.Get<Enemy>(body, "enemy");
            }
            if (enemy)
            {
                selected = enemy;
            }
            else
            {
                PhysGrabObject obj = target as PhysGrabObject ?? target.GetComponentInParent<PhysGrabObject>();
                if (!Usable(obj))
                    return false;
                selected = obj;
            }
            status = "Alvo selecionado.";
            return true;
        }

        /// <summary>
        /// Tries three sources in priority order: the enemy under the crosshair, the object the
        /// player holds, then whatever collider the first 50 m raycast hits. The status message is
        /// set only if all three fail.
        /// </summary>
        public static void SelectLookedAt()
        {
            RuntimeSupport.RequireHost();
            Enemy enemy = FindLookedAtEnemy();
            if (enemy && Select(enemy))
                return;

            PhysGrabObject held = ItemEditor.HeldObject();
            if (held && Select(held))
                return;

            Camera camera = SemiFunc.MainCamera();
            if (camera && Physics.Raycast(camera.transform.position, camera.transform.forward, out RaycastHit hit, 50f, -1, QueryTriggerInteraction.Ignore) && Select(hit.collider))
                return;
            status = "Nenhum objeto ou monstro disponível na mira.";
        }

        /// <summary>
        /// Creates a record on first use and caches the enemy's EnemyVision and EnemyNavMeshAgent,
        /// either of which may be null. SetBlind and SetFollowing refuse to enable their effect
        /// when the needed component is missing.
        /// </summary>
        private static Rule GetRule(Enemy enemy)
        {
            if (!rules.TryGetValue(enemy.GetInstanceID(), out Rule rule))
            {
                rule = new Rule
                {
                    Enemy = enemy,
                    Vision = enemy.GetComponent<EnemyVision>(),
                    Agent = enemy.GetComponent<EnemyNavMeshAgent>()
                };
                rules.Add(enemy.GetInstanceID(), rule);
            }
            return rule;
        }

        /// <summary>
        /// These queries never create a record. They return false for a null enemy or an enemy with
        /// no rule.
        /// </summary>
        public static bool IsFrozen(Enemy enemy) => enemy && rules.TryGetValue(enemy.GetInstanceID(), out Rule r) && r.Frozen;
        public static bool IsBlind(Enemy enemy) => enemy && rules.TryGetValue(enemy.GetInstanceID(), out Rule r) && r.Blind;
        public static bool IsPacified(Enemy enemy) => enemy && rules.TryGetValue(enemy.GetInstanceID(), out Rule r) && r.Pacified;
        public static bool IsFollowing(Enemy enemy) => enemy && rules.TryGetValue(enemy.GetInstanceID(), out Rule r) && r.Follow;

        public static void SetFrozen(Enemy enemy, bool value)
        {
            RuntimeSupport.RequireHost();
            if (!Ready || !enemy)
                return;
            // Only sets the flag. Tick does the freezing by calling Freeze(0.5f) every 0.3 s while
            // the flag stays set.
            GetRule(enemy).Frozen = value;
            status = value ? "Monstro congelado." : "Congelamento liberado.";
        }

        public static void SetBlind(Enemy enemy, bool value)
        {
            RuntimeSupport.RequireHost();
            if (!Ready || !enemy)
                return;
            Rule rule = GetRule(enemy);
            // Vision is required only to turn blindness on; turning it off always succeeds.
            if (value && !rule.Vision)
            {
                status = "Este monstro não usa visão nativa; pode reagir a som ou contato.";
                return;
            }
            rule.Blind = value;
            status = value ? "Visão bloqueada; som e contato continuam ativos." : "Visão normal restaurada.";
        }

        public static void SetPacified(Enemy enemy, bool value)
        {
            RuntimeSupport.RequireHost();
            if (!Ready || !enemy)
                return;
            GetRule(enemy).Pacified = value;
            // Pacifying drops a chasing enemy to Roaming at once rather than waiting for the next
            // Tick.
            if (value && IsChasing(enemy))
                enemy.CurrentState = EnemyState.Roaming;
            status = value ? "Perseguição suspensa. Contato e ataques especiais ainda podem ferir." : "Comportamento normal retomado.";
        }

        /// <summary>
        /// Enabling follow also sets Pacified, because a chasing enemy would ignore the redirect.
        /// Disabling follow leaves Pacified as it was.
        /// </summary>
        public static void SetFollowing(Enemy enemy, bool value)
        {
            RuntimeSupport.RequireHost();
            if (!Ready || !enemy)
                return;
            Rule rule = GetRule(enemy);
            if (value && !rule.Agent)
            {
                status = "Este monstro não usa navegação terrestre compatível.";
                return;
            }
            rule.Follow = value;
            // Resetting the throttle makes the next SetDestination call due at once, so following
            // starts without waiting out an old timer.
            rule.HasDestination = false;
            rule.NextDestination = 0f;
            if (value)
            {
                rule.Pacified = true;
                if (IsChasing(enemy))
                    enemy.CurrentState = EnemyState.Roaming;
            }
            status = value ? "Seguindo você; não garante imunidade a contato ou ataques especiais." : "Seguir desligado.";
        }

        /// <summary>
        /// Four states count as chasing, including LookUnder. Pacify, follow and Tick all use this
        /// list to force Roaming.
        /// </summary>
        internal static bool IsChasing(Enemy enemy) => enemy.CurrentState == EnemyState.Chase ||
            enemy.CurrentState == EnemyState.ChaseBegin || enemy.CurrentState == EnemyState.ChaseSlow ||
            enemy.CurrentState == EnemyState.LookUnder;

        /// <summary>
        /// Removing the rule stops Tick from refreshing the enemy's effects, and the timed calls
        /// (0.35–0.5 s) then expire on their own. The orbit filter also drops destroyed guns it
        /// passes over.
        /// </summary>
        public static void ClearTarget()
        {
            if (selected is Enemy enemy)
                rules.Remove(enemy.GetInstanceID());
            if (selected is PhysGrabObject obj)
            {
                frozenObjects.Remove(obj);
                orbit.RemoveAll(g => !g || g.GetComponent<PhysGrabObject>() == obj);
            }
            selected = null;
            status = "Seleção liberada. Efeitos temporários expiram em até um segundo.";
        }

        /// <summary>
        /// Runs once per frame. It gates on scene and readiness, refreshes the scans, re-applies
        /// enemy rules, frozen objects, the stop area and orb protection, prunes the orbit, moves
        /// the particles, advances the carry, and finally handles the fire shortcut.
        /// </summary>
        public static void Tick()
        {
            int activeHandle = SceneManager.GetActiveScene().handle;
            bool ready = Ready;
            // On a scene change the area powers are switched off and state is released. On losing
            // readiness in the same scene, state is released only if the previous frame was ready.
            // Either way nothing else in Tick runs.
            if (activeHandle != scene || !ready)
            {
                if (activeHandle != scene)
                    barrier.Value = attract.Value = stopArea.Value = false;
                if (activeHandle != scene || wasReady)
                    ReleaseScene();
                scene = activeHandle;
                wasReady = false;
                return;
            }
            wasReady = true;

            // Bit 1 is stopArea and bit 2 is protectedOrbs, so both on gives 3. A change to either
            // bit forces an immediate rescan instead of waiting up to 0.5 s.
            int scanMask = (stopArea.Value ? 1 : 0) | (protectedOrbs.Value ? 2 : 0);
            if (Time.unscaledTime >= scanAt || scanMask != lastScanMask)
            {
                scanAt = Time.unscaledTime + 0.5f;
                lastScanMask = scanMask;
                enemies = stopArea.Value ? RuntimeSupport.Find<Enemy>() : Array.Empty<Enemy>();
                orbs = protectedOrbs.Value ? RuntimeSupport.Find<EnemyValuable>() : Array.Empty<EnemyValuable>();
            }
            // Iterates over a snapshot because dead entries are removed from the dictionary inside
            // the loop.
            foreach (var entry in rules.ToArray())
            {
                Rule rule = entry.Value;
                if (!rule.Enemy || !rule.Enemy.gameObject.activeInHierarchy)
                {
                    rules.Remove(entry.Key);
                    continue;
                }
                // DisableVision(0.35f) is renewed every frame, so vision stays off while the flag
                // is set and returns about 0.35 s after it clears.
                if (rule.Blind && rule.Vision)
                    rule.Vision.DisableVision(0.35f);
                // Pacified and following enemies get chase and vision disabled each frame, and are
                // pushed out of any chase state the game entered since the last frame.
                if (rule.Pacified || rule.Follow)
                {
                    rule.Enemy.DisableChase(0.35f);
                    if (rule.Vision)
                        rule.Vision.DisableVision(0.35f);
                    if (IsChasing(rule.Enemy))
                        rule.Enemy.CurrentState = EnemyState.Roaming;
                }
                // Freeze lasts 0.5 s and is renewed every 0.3 s, so the windows overlap and the
                // enemy never gets a gap to move.
                if (rule.Frozen && Time.unscaledTime >= rule.NextFreeze)
                {
                    rule.NextFreeze = Time.unscaledTime + 0.3f;
                    rule.Enemy.Freeze(0.5f);
                }
                // Within 3 m of the player (9 = 3²) the agent is stopped. Otherwise the agent is
                // sent to a point 3 m behind the player. That call passes through
                // RedirectCompanion, which snaps the point to the NavMesh and records it.
                if (rule.Follow && rule.Agent && !rule.Frozen)
                {
                    Vector3 distance = rule.Enemy.transform.position - RuntimeSupport.LocalPlayer.transform.position;
                    if (distance.sqrMagnitude < 9f)
                        rule.Agent.Stop(0.3f);
                    else
                    {
                        Vector3 desired = RuntimeSupport.LocalPlayer.transform.position - RuntimeSupport.LocalPlayer.transform.forward * 3f;
                        if (DestinationDue(rule, desired))
                            rule.Agent.SetDestination(desired);
                    }
                }
            }

            // Iterates over a snapshot so unusable objects can be removed in the loop. Each
            // remaining object gets its kinematic override renewed for 0.25 s.
            foreach (PhysGrabObject frozen in frozenObjects.ToArray())
            {
                if (!Usable(frozen))
                    frozenObjects.Remove(frozen);
                else
                    frozen.OverrideKinematic(0.25f);
            }
            // Every 0.3 s, freezes cached enemies within the radius by squared distance. For
            // example, radius 7 compares against 49.
            if (stopArea.Value && Time.unscaledTime >= nextArea)
            {
                nextArea = Time.unscaledTime + 0.3f;
                foreach (Enemy enemy in enemies)
                    if (enemy && (enemy.transform.position - RuntimeSupport.LocalPlayer.transform.position).sqrMagnitude <= radius.Value * radius.Value)
                        enemy.Freeze(0.5f);
            }
            // Orb protection is renewed each frame for 0.3 s, so it ends shortly after the option
            // is turned off.
            if (protectedOrbs.Value)
            {
                foreach (EnemyValuable orb in orbs)
                {
                    PhysGrabObject obj = orb ? orb.GetComponent<PhysGrabObject>() : null;
                    if (Usable(obj))
                        obj.OverrideIndestructible(0.3f);
                }
            }
            // A gun leaves orbit when destroyed, unusable, or grabbed by any player, so grabbing
            // an orbiting gun takes it out of the circle.
            orbit.RemoveAll(g => !g || !Usable(g.GetComponent<PhysGrabObject>()) || g.GetComponent<PhysGrabObject>().playerGrabbing.Count > 0);
            // Keeps the local particle copy 1 m above the player.
            if (localEffect)
                localEffect.transform.position = RuntimeSupport.LocalPlayer.transform.position + Vector3.up;
            TickCarry();

            // The shortcut fires only on the frame the key goes down, and only under the
            // conditions ConsumingShortcut checks.
            if (ConsumingShortcut)
                RuntimeSupport.Safe(Fire);
        }

        /// <summary>
        /// Rejects destroyed or inactive objects, dead ones, those without a rigidbody, player
        /// bodies flagged by "isPlayer", death heads, and valuables already committed to
        /// extraction.
        /// </summary>
        private static bool Usable(PhysGrabObject obj) => obj && obj.gameObject.activeInHierarchy &&
            !obj.dead && obj.rb && !RuntimeSupport.Get<bool>(obj, "isPlayer") &&
            !obj.GetComponent<PlayerDeathHead>() &&
            (!obj.GetComponent<ValuableObject>() || !RuntimeSupport.Get<bool>(obj.GetComponent<ValuableObject>(), "committedToExtraction"));

        /// <summary>
        /// Throttled by NextDestination first. After that a new destination is due when none is
        /// set, the desired point has moved at least 0.4 m (0.16 = 0.4²), the 1 s refresh has
        /// passed, or the agent has no path.
        /// </summary>
        private static bool DestinationDue(Rule rule, Vector3 desired)
        {
            if (Time.unscaledTime < rule.NextDestination)
                return false;
            return !rule.HasDestination || Vector3.SqrMagnitude(desired - rule.LastDesired) >= 0.16f ||
                Time.unscaledTime >= rule.RefreshDestinationAt || !rule.Agent.HasPath();
        }

        /// <summary>
        /// Prefix on every SetDestination call. It returns true to let the original run with a
        /// possibly replaced position, and false to cancel it. Only enemies with Follow set are
        /// affected, and for them the game AI's own destination requests are also replaced or
        /// blocked.
        /// </summary>
        private static bool RedirectCompanion(EnemyNavMeshAgent __instance, ref Vector3 position)
        {
            if (!Ready)
                return true;
            Enemy enemy = __instance.GetComponent<Enemy>();
            if (!enemy || !rules.TryGetValue(enemy.GetInstanceID(), out Rule rule) || !rule.Follow)
                return true;
            // A frozen follower, or one already within 3 m, gets no new destination at all.
            if (rule.Frozen || Vector3.SqrMagnitude(enemy.transform.position - RuntimeSupport.LocalPlayer.transform.position) < 9f)
                return false;
            Vector3 desired = RuntimeSupport.LocalPlayer.transform.position - RuntimeSupport.LocalPlayer.transform.forward * 3f;
            if (!DestinationDue(rule, desired))
                return false;
            // The throttle is set before sampling, so a failed sample is retried no sooner than
            // 0.2 s later.
            rule.NextDestination = Time.unscaledTime + 0.2f;
            // Searches for a NavMesh point within 3 m of the spot behind the player. If none
            // exists, HasDestination is cleared so the next due call tries again.
            if (!NavMesh.SamplePosition(desired, out NavMeshHit hit, 3f, NavMesh.AllAreas))
            {
                rule.HasDestination = false;
                return false;
            }
            position = hit.position;
            rule.LastDesired = desired;
            rule.HasDestination = true;
            rule.RefreshDestinationAt = Time.unscaledTime + 1f;
            return true;
        }

        /// <summary>
        /// Postfix that runs for every PhysGrabObject each physics step. It leaves at once unless
        /// some power is active and the object is free: usable, not kinematic, not grabbed, and not
        /// frozen. Orbiting guns are handled first; other objects get the barrier within 4 m,
        /// otherwise attraction within the radius.
        /// </summary>
        private static void AfterObjectPhysics(PhysGrabObject __instance)
        {
            if (barrier == null || (!barrier.Value && !attract.Value && orbit.Count == 0) || !Ready || !Usable(__instance) ||
                __instance.rb.isKinematic || __instance.playerGrabbing.Count > 0 ||
                frozenObjects.Contains(__instance))
                return;
            ItemGun gun = __instance.GetComponent<ItemGun>();
            int slot = gun ? orbit.IndexOf(gun) : -1;
            Vector3 anchor = RuntimeSupport.LocalPlayer.transform.position + Vector3.up;
            Camera camera = SemiFunc.MainCamera();
            if (slot >= 0 && camera)
            {
                // Slots are spread evenly and the circle turns at 0.5 rad/s. For example, with 3
                // guns slot 1 sits 2π/3 ≈ 2.09 rad ahead of slot 0.
                float angle = Time.time * 0.5f + slot * Mathf.PI * 2f / Mathf.Max(1, orbit.Count);
                // The circle has a 1.7 m radius, and guns sit about 0.6 m (0.35 × 1.7) above the
                // anchor, which is itself 1 m above the player.
                Vector3 position = anchor + new Vector3(Mathf.Cos(angle), 0.35f, Mathf.Sin(angle)) * 1.7f;
                Pull(__instance, position, 20f);
                // Aims the muzzle at a point 80 m along the camera's view. The rotation is limited
                // to 240° per second, and the near-zero check avoids normalizing a zero vector.
                Vector3 toward = camera.transform.position + camera.transform.forward * 80f - gun.gunMuzzle.position;
                if (toward.sqrMagnitude > 0.01f)
                    __instance.rb.MoveRotation(Quaternion.RotateTowards(__instance.rb.rotation, Quaternion.FromToRotation(gun.gunMuzzle.forward, toward.normalized) * __instance.rb.rotation, 240f * Time.fixedDeltaTime));
                __instance.OverrideIndestructible(0.25f);
                return;
            }

            Vector3 delta = __instance.rb.worldCenterOfMass - anchor;
            if (delta.sqrMagnitude > radius.Value * radius.Value)
                return;
            // The barrier applies only within 4 m (16 = 4²) and also inside the radius. The push
            // falls off linearly: with power 12, an object 1 m away gets 12 × 0.75 = 9 m/s² and
            // one at 4 m gets 0. The return keeps attraction off these objects.
            if (barrier.Value && delta.sqrMagnitude < 16f)
            {
                ApplyForce(__instance, delta.normalized * power.Value * (1f - delta.magnitude / 4f));
                return;
            }
            // Attraction pulls objects toward a point 4 m in front of the camera.
            if (attract.Value && camera)
                Pull(__instance, camera.transform.position + camera.transform.forward * 4f, power.Value);
        }

        /// <summary>
        /// Spring-damper pull: the offset times strength, minus five times the velocity, clamped to
        /// 60 m/s². For example, an object at rest 2 m away with strength 12 gets 24 m/s². Gravity
        /// is suspended for 0.25 s so the object doesn't sag.
        /// </summary>
        private static void Pull(PhysGrabObject obj, Vector3 position, float strength)
        {
            obj.OverrideZeroGravity(0.25f);
            ApplyForce(obj, Vector3.ClampMagnitude((position - obj.rb.worldCenterOfMass) * strength - obj.rb.linearVelocity * 5f, 60f));
        }

        /// <summary>
        /// For enemy bodies, follow-position and warp are suspended for 0.3 s so the enemy's own
        /// positioning doesn't undo the force. The network tracker override is renewed for the same
        /// span.
        /// </summary>
        private static void ApplyForce(PhysGrabObject obj, Vector3 acceleration)
        {
            EnemyRigidbody body = obj.GetComponent<EnemyRigidbody>();
            if (body)
            {
                body.DisableFollowPosition(0.3f, 5f);
                body.WarpDisable(0.3f);
            }
            obj.rb.AddForce(acceleration, ForceMode.Acceleration);
            obj.NetworkTrackerOverride(0.3f);
        }

        /// <summary>
        /// One-shot push of every free object within the radius, given as a velocity change along
        /// the outward direction plus 0.2 upward. For example, with power 12 an object level with
        /// the centre gains 12 m/s outward and 2.4 m/s upward. Enemy bodies are suspended for 1 s.
        /// </summary>
        public static void Repel()
        {
            RuntimeSupport.RequireHost();
            if (!Ready)
                return;
            Vector3 center = RuntimeSupport.LocalPlayer.transform.position + Vector3.up;
            int repelled = 0;
            foreach (PhysGrabObject obj in RuntimeSupport.Find<PhysGrabObject>())
            {
                if (!Usable(obj) || obj.rb.isKinematic || obj.playerGrabbing.Count > 0) continue;
                Vector3 delta = obj.rb.worldCenterOfMass - center;
                if (delta.sqrMagnitude > radius.Value * radius.Value) continue;
                EnemyRigidbody body = obj.GetComponent<EnemyRigidbody>();
                if (body)
                {
                    body.DisableFollowPosition(1f, 5f);
                    body.WarpDisable(1f);
                }
                obj.rb.AddForce((delta.normalized + Vector3.up * 0.2f) * power.Value, ForceMode.VelocityChange);
                obj.NetworkTrackerOverride(1f);
                repelled++;
            }
            status = repelled + " corpos repelidos; impactos usam o dano normal do jogo.";
        }

        /// <summary>
        /// Acts as a toggle. A gun already in orbit is removed. Otherwise it is added only when it
        /// is usable, not held by anyone, and the orbit holds fewer than six guns.
        /// </summary>
        public static void AddSelectedToOrbit()
        {
            RuntimeSupport.RequireHost();
            if (!Ready) return;
            ItemGun gun = selected ? selected.GetComponent<ItemGun>() : null;
            if (!gun || !gun.gunMuzzle)
            {
                status = "Selecione uma arma de fogo física compatível.";
                return;
            }
            if (orbit.Contains(gun))
            {
                orbit.Remove(gun);
                status = "Arma solta da órbita.";
                return;
            }
            PhysGrabObject obj = gun.GetComponent<PhysGrabObject>();
            if (!Usable(obj) || obj.playerGrabbing.Count > 0)
            {
                status = "Solte a arma primeiro.";
                return;
            }
            if (orbit.Count >= 6)
            {
                status = "Limite de seis armas em órbita.";
                return;
            }
            orbit.Add(gun);
            status = "Arma em órbita; munição e impactos continuam nativos.";
        }

        /// <summary>
        /// Throttled to once per 0.15 s. Orbiting guns take priority over the selected gun. Only
        /// guns in the Idle or Trigger state are tried, and the count includes only those whose
        /// Shoot returns true.
        /// </summary>
        public static void Fire()
        {
            RuntimeSupport.RequireHost();
            if (!Ready || Time.unscaledTime < nextShot)
                return;
            nextShot = Time.unscaledTime + 0.15f;
            ItemGun selectedGun = selected ? selected.GetComponent<ItemGun>() : null;
            // The orbit list is copied so the loop is unaffected by changes to orbit.
            ItemGun[] guns = orbit.Count > 0 ? orbit.ToArray() : selectedGun ? new[] { selectedGun } : new ItemGun[0];
            int fired = 0;
            foreach (ItemGun gun in guns)
            {
                if (!gun || !Usable(gun.GetComponent<PhysGrabObject>()))
                    continue;
                ItemGun.State state = RuntimeSupport.Get<ItemGun.State>(gun, "stateCurrent");
                if (state != ItemGun.State.Idle && state != ItemGun.State.Trigger)
                    continue;
                if (gun.Shoot())
                    fired++;
            }
            status = fired > 0 ? fired + " armas acionadas." : "Sem arma pronta: selecione uma arma física e confira munição/cadência.";
        }

        /// <summary>
        /// Prefix on AddEnemyValuable. When the host has unlimited orbs on, it edits the director's
        /// "enemyValuables" list itself and skips the original method. It prunes destroyed entries
        /// and adds the new orb once, so duplicates are never added.
        /// </summary>
        private static bool AddOrb(EnemyDirector __instance, EnemyValuable _newValuable)
        {
            if (!RuntimeSupport.IsHost || unlimitedOrbs == null || !unlimitedOrbs.Value)
                return true;
            List<EnemyValuable> list = RuntimeSupport.Get<List<EnemyValuable>>(__instance, "enemyValuables");
            list.RemoveAll(v => !v);
            if (_newValuable && !list.Contains(_newValuable))
                list.Add(_newValuable);
            return false;
        }

        /// <summary>
        /// Prefix on DestroyObject. With safe breaking on, a usable orb is removed directly and the
        /// original method is skipped. An orb whose detector has destroyDisable set still goes
        /// through the original method unless the call is forced.
        /// </summary>
        private static bool BeforeOrbBreak(PhysGrabObjectImpactDetector __instance, bool forced)
        {
            if (!Ready || safeOrbBreak == null || !safeOrbBreak.Value)
                return true;
            EnemyValuable orb = __instance.GetComponentInParent<EnemyValuable>();
            if (!orb || !Usable(orb.GetComponent<PhysGrabObject>()) || (!forced && __instance.destroyDisable))
                return true;
            RemoveOrb(orb);
            return false;
        }

        /// <summary>
        /// In multiplayer this requires a registered PhotonView (ViewID not 0) and the master
        /// client, and throws otherwise. PhotonNetwork.Destroy then removes the orb for everyone;
        /// offline it is a local Destroy.
        /// </summary>
        private static void RemoveOrb(EnemyValuable orb)
        {
            PhotonView view = orb.GetComponent<PhotonView>();
            if (SemiFunc.IsMultiplayer())
            {
                if (!view || view.ViewID == 0 || !PhotonNetwork.IsMasterClient)
                    throw new InvalidOperationException("Orbe ainda indisponível na rede.");
                PhotonNetwork.Destroy(view.gameObject);
            }
            else
                UnityEngine.Object.Destroy(orb.gameObject);
        }

        /// <summary>
        /// Gathers orbs within the radius that are usable, not held, have their value set, and are
        /// not committed to extraction. At least two are needed. The first orb receives the summed
        /// value and the rest are removed; for example, values 1000, 2500 and 500 leave one orb
        /// worth 4000.
        /// </summary>
        public static void MergeOrbs()
        {
            RuntimeSupport.RequireHost();
            if (!Ready)
                return;
            var ready = RuntimeSupport.Find<EnemyValuable>().Where(o =>
            {
                PhysGrabObject obj = o.GetComponent<PhysGrabObject>();
                return Usable(obj) && obj.playerGrabbing.Count == 0 &&
                    (o.transform.position - RuntimeSupport.LocalPlayer.transform.position).sqrMagnitude <= radius.Value * radius.Value &&
                    o.GetComponent<ValuableObject>() &&
                    RuntimeSupport.Get<bool>(o.GetComponent<ValuableObject>(), "dollarValueSet") &&
                    !RuntimeSupport.Get<bool>(o.GetComponent<ValuableObject>(), "committedToExtraction");
            }).ToArray();
            if (ready.Length < 2)
            {
                status = "Aproxime pelo menos dois orbes prontos e soltos.";
                return;
            }
            // Every orb's network view is checked before any value changes, so an unsynced orb
            // aborts the merge with no orb altered.
            if (SemiFunc.IsMultiplayer() && ready.Any(o => !o.GetComponent<PhotonView>() || o.GetComponent<PhotonView>().ViewID == 0))
                throw new InvalidOperationException("Aguarde a sincronização de todos os orbes.");
            ValuableObject target = ready[0].GetComponent<ValuableObject>();
            float value = ready.Sum(o => RuntimeSupport.Get<float>(o.GetComponent<ValuableObject>(), "dollarValueCurrent"));
            // NaN, infinite, or over 100,000,000 sums are rejected before any value is written.
            if (float.IsNaN(value) || float.IsInfinity(value) || value > 100000000f)
                throw new InvalidOperationException("Valor combinado fora do limite permitido.");
            // In multiplayer the RPC goes to all clients so each one applies the new value.
            // Offline the method is called directly with a default message info.
            if (SemiFunc.IsMultiplayer())
                target.GetComponent<PhotonView>().RPC("DollarValueSetRPC", RpcTarget.All, value);
            else
                target.DollarValueSetRPC(value, default);
            foreach (EnemyValuable orb in ready.Skip(1))
                RemoveOrb(orb);
            status = ready.Length + " orbes fundidos, mantendo o valor atual somado.";
        }

        /// <summary>
        /// Local-only particle copy. Tick moves it with the player and ReleaseScene destroys it.
        /// </summary>
        private static ParticleSystem localEffect;
        /// <summary>
        /// Always destroys any current copy first, so it can also just switch the effect off. It
        /// uses a staff's loaded particles that have no PhotonView in their children, so the
        /// instance is not networked. FindObjectsOfTypeAll also returns inactive objects.
        /// </summary>
        public static void ShowStaffEffect(bool enabled)
        {
            if (localEffect)
                UnityEngine.Object.Destroy(localEffect.gameObject);
            localEffect = null;
            if (!enabled || !Ready) return;
            ItemStaffZeroGravity staff = Resources.FindObjectsOfTypeAll<ItemStaffZeroGravity>()
                .FirstOrDefault(s => s && s.loadedParticles && !s.loadedParticles.GetComponentInChildren<PhotonView>(true));
            if (!staff)
            {
                status = "Crie um cajado de gravidade zero primeiro para carregar suas partículas nativas.";
                return;
            }
            localEffect = UnityEngine.Object.Instantiate(staff.loadedParticles);
            localEffect.transform.position = RuntimeSupport.LocalPlayer.transform.position + Vector3.up;
            localEffect.gameObject.SetActive(true);
            localEffect.Play(true);
            status = "Partículas locais ligadas; convidados não veem este efeito.";
        }

        /// <summary>
        /// The carried player, and whether this code started that player's tumble. nextCarry
        /// throttles teleports to every 0.1 s.
        /// </summary>
        private static PlayerAvatar carried;
        private static bool startedCarryTumble;
        private static float nextCarry;
        /// <summary>
        /// Ends any earlier carry first. It records whether the player was already tumbling, so
        /// StopCarrying ends only a tumble this code started.
        /// </summary>
        public static void CarryPlayer(PlayerAvatar player)
        {
            RuntimeSupport.RequireHost();
            if (!Ready || !player || player == RuntimeSupport.LocalPlayer || PlayerState.IsDead(player))
            {
                status = "Selecione outro jogador vivo.";
                return;
            }
            StopCarrying();
            PlayerTumble tumble = RuntimeSupport.Get<PlayerTumble>(player, "tumble");
            if (!tumble || !RuntimeSupport.Get<PhysGrabObject>(tumble, "physGrabObject"))
            {
                status = "Corpo do jogador ainda indisponível.";
                return;
            }
            startedCarryTumble = !RuntimeSupport.Get<bool>(player, "isTumbling");
            tumble.TumbleSet(true, false, false);
            carried = player;
            status = "Jogador nas costas. Solte-o antes de trocar de fase.";
        }

        /// <summary>
        /// Ends the carry if the carried player is inactive or dead, the local player is dead or
        /// tumbling, or the body is missing. Each frame it renews indestructible and zero-gravity
        /// for 0.3 s. Every 0.1 s it extends the tumble by 0.5 s and teleports the body 0.8 m
        /// behind and 1.1 m above the local player.
        /// </summary>
        private static void TickCarry()
        {
            if (!carried)
                return;
            if (!carried.gameObject.activeInHierarchy || PlayerState.IsDead(carried) || PlayerState.IsDead(RuntimeSupport.LocalPlayer) ||
                RuntimeSupport.Get<bool>(RuntimeSupport.LocalPlayer, "isTumbling"))
            {
                StopCarrying();
                return;
            }
            PlayerTumble tumble = RuntimeSupport.Get<PlayerTumble>(carried, "tumble");
            PhysGrabObject body = tumble ? RuntimeSupport.Get<PhysGrabObject>(tumble, "physGrabObject") : null;
            if (!body)
            {
                StopCarrying();
                return;
            }
            body.OverrideIndestructible(0.3f);
            body.OverrideZeroGravity(0.3f);
            if (Time.unscaledTime < nextCarry)
                return;
            nextCarry = Time.unscaledTime + 0.1f;
            tumble.TumbleOverrideTime(0.5f);
            Vector3 target = RuntimeSupport.LocalPlayer.transform.position - RuntimeSupport.LocalPlayer.transform.forward * 0.8f + Vector3.up * 1.1f;
            body.Teleport(target, RuntimeSupport.LocalPlayer.transform.rotation);
        }

        /// <summary>
        /// Clears the field before anything else, so repeated calls do nothing. Only the host, and
        /// only for a tumble this code started, ends the tumble on a living player.
        /// </summary>
        public static void StopCarrying()
        {
            PlayerAvatar player = carried;
            carried = null;
            if (player && RuntimeSupport.IsHost && startedCarryTumble && !PlayerState.IsDead(player))
            {
                PlayerTumble tumble = RuntimeSupport.Get<PlayerTumble>(player, "tumble");
                if (tumble)
                    tumble.TumbleSet(false, false, true);
            }
            startedCarryTumble = false;
            if (player)
                status = "Jogador solto.";
        }

        /// <summary>
        /// Each toggle is compared with the current state, so a setter runs only when the user
        /// changes it. This avoids redundant status updates every frame.
        /// </summary>
        public static void DrawTargetPanel()
        {
            HudTheme.Button("Selecionar na mira", SelectLookedAt, Ready, true);
            Enemy enemy = selected as Enemy;
            PhysGrabObject obj = selected as PhysGrabObject;
            if (enemy)
            {
                EnemyParent parent = enemy.GetComponentInParent<EnemyParent>();
                HudTheme.Section(parent ? VisualTools.Localize(parent.enemyNameLocalized, "Monstro") : "Monstro");
                bool value = HudTheme.Toggle(IsFrozen(enemy), "Congelar");
                if (value != IsFrozen(enemy))
                    SetFrozen(enemy, value);
                value = HudTheme.Toggle(IsBlind(enemy), "Bloquear visão", "O monstro ainda pode ouvir.", true);
                if (value != IsBlind(enemy))
                    SetBlind(enemy, value);
                value = HudTheme.Toggle(IsPacified(enemy), "Suspender perseguição");
                if (value != IsPacified(enemy))
                    SetPacified(enemy, value);
                value = HudTheme.Toggle(IsFollowing(enemy), "Seguir você");
                if (value != IsFollowing(enemy))
                    SetFollowing(enemy, value);
                HudTheme.Hint("Seguir ou suspender perseguição não impede todo ataque especial nem dano por contato.");
            }
            else if (obj)
            {
                HudTheme.Section(obj.GetComponent<ItemGun>() ? "Arma selecionada" : "Objeto selecionado");
                // Frozen-object membership is written directly from the toggle each frame.
                if (HudTheme.Toggle(frozenObjects.Contains(obj), "Congelar objeto"))
                    frozenObjects.Add(obj);
                else
                    frozenObjects.Remove(obj);
                if (obj.GetComponent<ItemGun>())
                {
                    GUILayout.BeginHorizontal();
                    HudTheme.Button("Alternar órbita", AddSelectedToOrbit);
                    HudTheme.Button("Disparar", Fire);
                    GUILayout.EndHorizontal();
                }
            }
            else
                HudTheme.Empty("Nenhum alvo selecionado", "Mire em um monstro ou objeto e use Selecionar na mira.", 9);
            HudTheme.Button("Restaurar e soltar alvo", ClearTarget, (bool)selected, false, false);
            HudTheme.Notice(status);
        }

        /// <summary>
        /// Tab indices 0 to 3 follow PanelTabs. Options are edited in place and saved through their
        /// config entries.
        /// </summary>
        public static void DrawPanel()
        {
            if (!Ready)
            {
                HudTheme.Empty("Aguarde sua partida", "Disponível ao anfitrião com o personagem pronto na fase, loja ou caminhão.", 9);
                return;
            }
            panelTab = HudTheme.Tabs(panelTab, PanelTabs);
            HudTheme.BeginCard();
            if (panelTab == 0)
                DrawTargetPanel();
            else if (panelTab == 1)
            {
                HudTheme.Section("Poderes de área");
                attract.Value = HudTheme.Toggle(attract.Value, "Atrair objetos", "Puxa os objetos para a sua frente.");
                barrier.Value = HudTheme.Toggle(barrier.Value, "Barreira física", "Mantém objetos afastados em um raio de 4 m.");
                stopArea.Value = HudTheme.Toggle(stopArea.Value, "Paralisar monstros", "Afeta os monstros dentro da área escolhida.");
                HudTheme.Button("Repelir agora", Repel, true, true);
                if (HudTheme.Foldout("alvos_area", "Alcance e força"))
                {
                    GUILayout.Label(L.T("Alcance · ") + radius.Value.ToString("0") + " m");
                    // The sliders assign the config values every frame.
                    radius.Value = GUILayout.HorizontalSlider(radius.Value, 2, 20);
                    GUILayout.Label(L.T("Força · ") + power.Value.ToString("0"));
                    power.Value = GUILayout.HorizontalSlider(power.Value, 2, 40);
                }
                // The button label and action both depend on whether the particle copy exists, so
                // one button switches it on and off.
                HudTheme.Button(localEffect ? "Desligar partículas" : "Mostrar partículas", () => ShowStaffEffect(!localEffect));
                HudTheme.Hint("As partículas do cajado aparecem só para você.");
            }
            else if (panelTab == 2)
            {
                HudTheme.Section("Armas em órbita", orbit.Count + " de 6 armas");
                if (orbit.Count == 0)
                    HudTheme.Empty("Nenhuma arma em órbita", "Na aba Alvo, selecione uma arma e use Alternar órbita.");
                GUILayout.BeginHorizontal();
                HudTheme.Button("Disparar", Fire, true, true);
                HudTheme.Button("Soltar todas", () => orbit.Clear());
                GUILayout.EndHorizontal();
                gunShortcut.Value = HudTheme.Toggle(gunShortcut.Value, "Disparar com G", "Usa a arma selecionada ou as armas em órbita.");
                HudTheme.Hint("São armas reais: a munição e o intervalo de tiro continuam valendo.");
            }
            else
            {
                HudTheme.Section("Orbes de monstros");
                protectedOrbs.Value = HudTheme.Toggle(protectedOrbs.Value, "Proteger orbes");
                unlimitedOrbs.Value = HudTheme.Toggle(unlimitedOrbs.Value, "Remover limite de 10 orbes");
                safeOrbBreak.Value = HudTheme.Toggle(safeOrbBreak.Value, "Quebra sem explosão", "Também remove os efeitos da quebra.");
                HudTheme.Button("Fundir orbes próximos", MergeOrbs, true, true);
            }
            HudTheme.EndCard();
            if (carried)
                HudTheme.Button("Soltar " + RuntimeSupport.PlayerName(carried), StopCarrying);
            // Turns off the three area powers and releases all targets. Orb options and the fire
            // shortcut keep their values.
            HudTheme.Button("Desligar poderes e restaurar alvos", () => { barrier.Value = attract.Value = stopArea.Value = false; ReleaseScene(); }, true, false, true);
            if (panelTab != 0)
                HudTheme.Notice(status);
        }

        /// <summary>
        /// Returns every piece of shared state to its start. Resetting scanAt and lastScanMask
        /// forces a rescan on the next ready Tick.
        /// </summary>
        private static void ReleaseScene()
        {
            StopCarrying();
            selected = null;
            rules.Clear();
            frozenObjects.Clear();
            orbit.Clear();
            if (localEffect)
                UnityEngine.Object.Destroy(localEffect.gameObject);
            localEffect = null;
            enemies = Array.Empty<Enemy>();
            orbs = Array.Empty<EnemyValuable>();
            scanAt = 0f;
            lastScanMask = -1;
            wasReady = false;
        }

        /// <summary>
        /// True only for the host with a living local player, outside a menu level, once the level
        /// is generated and the game director is in the Main state.
        /// </summary>
        public static bool Ready => RuntimeSupport.IsHost && RuntimeSupport.LocalPlayer &&
            !PlayerState.IsDead(RuntimeSupport.LocalPlayer) && !SemiFunc.MenuLevel() &&
            LevelGenerator.Instance && LevelGenerator.Instance.Generated && GameDirector.instance &&
            GameDirector.instance.currentState == GameDirector.gameState.Main;

        /// <summary>
        /// Blocks the shortcut when the external predicate says so, chat is open, no InputManager
        /// exists, or any text input was active on the previous frame.
        /// </summary>
        private static bool Blocked => InputBlocked?.Invoke() == true || PlayerState.ChatOpen() ||
            (!InputManager.instance || InputManager.instance.textInputsActivePrevFrame ||
            InputManager.instance.externalTextInputActivePrevFrame);

        /// <summary>
        /// True only on the frame the fire key goes down, with the shortcut option on, the game
        /// ready and input unblocked. Key.None turns the shortcut off.
        /// </summary>
        public static bool ConsumingShortcut => gunShortcut != null && gunShortcut.Value && Ready && !Blocked &&
            Keyboard.current != null && fireKey.Value != Key.None &&
            Keyboard.current[fireKey.Value].wasPressedThisFrame;

        public static PlayerAvatar CarriedPlayer => carried;
        public static Component Selected => selected;
        public static string Status => status;
        public static bool HasTarget => selected;

        private static int panelTab;
        private static float nextArea;

        /// <summary>
        /// Releases all state, then removes every patch made under this Harmony ID.
        /// </summary>
        public static void Shutdown()
        {
            ReleaseScene();
            if (harmony != null)
                harmony.UnpatchSelf();
            harmony = null;
        }

        /// <summary>
        /// Per-enemy effect flags plus follow throttling data. NextFreeze, NextDestination and
        /// RefreshDestinationAt are unscaled times, and LastDesired is the spot last sent to the
        /// agent.
        /// </summary>
        private sealed class Rule
        {
            public Enemy Enemy;
            public EnemyVision Vision;
            public EnemyNavMeshAgent Agent;
            public bool Frozen;
            public bool Blind;
            public bool Pacified;
            public bool Follow;
            public float NextFreeze;
            public float NextDestination;
            public float RefreshDestinationAt;
            public Vector3 LastDesired;
            public bool HasDestination;
        }
    }
}
