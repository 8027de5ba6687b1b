/*
 * Optionally keeps the map camera facing a fixed world direction by turning it just before it
 * renders and putting it back just after, so the change exists only during rendering. Render hooks
 * for both the built-in and scriptable pipelines call BeforeRender and AfterRender. Tick runs each
 * frame to undo any leftover change, track scene switches and detect a map that is open while its
 * camera never renders. All state is static and shared between the hooks, Tick and DrawPanel,
 * which shows the mode tabs and status messages. Nothing takes effect until Initialize runs, and
 * Shutdown removes the hooks.
 */
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.Rendering;

namespace RepoGeral
{
    internal static class MapOrientation
    {
        /// <summary>
        /// This exact name, together with the other checks in DedicatedMapCamera, picks out the one
        /// camera that gets rotated.
        /// </summary>
        private const string CameraName = "Dirt Finder Map Camera";
        private static ConfigEntry<bool> northUp;
        private static readonly string[] Modes = { "Acompanhar jogador", "Norte fixo" };
        /// <summary>
        /// Handle of the last active scene seen; int.MinValue marks it unset until Initialize.
        /// </summary>
        private static int scene = int.MinValue;
        /// <summary>
        /// Time of the last map-camera render; starting at -100 keeps DrawPanel's two-second hint
        /// visible until a real render happens.
        /// </summary>
        private static float lastMapRender = -100f;
        /// <summary>
        /// Unscaled time the map was first seen open with north-up on; -1 means it is not being
        /// tracked.
        /// </summary>
        private static float activeSince = -1f;
        /// <summary>
        /// applied is true only between a BeforeRender that moved the camera and the Restore that
        /// undoes it.
        /// </summary>
        private static bool ready, hooked, applied, incompatible, missingCamera;
        private static Camera changedCamera;
        private static Transform changedParent;
        /// <summary>
        /// Local values are saved so Restore writes back exactly what the camera had relative to
        /// its parent. The applied world values show whether anything else moved the camera in
        /// between.
        /// </summary>
        private static Quaternion savedLocalRotation, appliedRotation;
        private static Vector3 savedLocalPosition, appliedPosition;

        internal static void Initialize(ConfigFile config)
        {
            // Starting with Shutdown keeps a second Initialize from subscribing the handlers
            // twice.
            Shutdown();
            northUp = config.Bind("Visual - mapa", "NorteFixo", false,
                "Mantém o norte do mapa para cima. Desligado, usa a orientação original do jogo. Só altera sua câmera do mapa durante a renderização.");
            // Whichever pipeline the game uses drives the rotation, and the applied flag stops a
            // double call from applying it twice.
            Camera.onPreCull += BeforeRender;
            Camera.onPostRender += AfterRender;
            RenderPipelineManager.beginCameraRendering += BeginPipeline;
            RenderPipelineManager.endCameraRendering += EndPipeline;
            UnityEngine.SceneManagement.SceneManager.activeSceneChanged += SceneChanged;
            hooked = true;
            scene = UnityEngine.SceneManagement.SceneManager.GetActiveScene().handle;
        }

        internal static void Tick(bool gameplayReady)
        {
            // A change never lasts past one frame, even if the matching AfterRender did not fire.
            Restore();
            // A scene change is also caught by comparing handles, and it resets the same tracking
            // as SceneChanged.
            if (scene != UnityEngine.SceneManagement.SceneManager.GetActiveScene().handle)
            {
                scene = UnityEngine.SceneManagement.SceneManager.GetActiveScene().handle;
                lastMapRender = -100f;
                activeSince = -1f;
                incompatible = false;
            }
            ready = gameplayReady;
            if (northUp == null || !northUp.Value)
            {
                activeSince = -1f;
                incompatible = missingCamera = false;
                return;
            }
            if (ready && Map.Instance && Map.Instance.Active)
            {
                if (activeSince < 0) activeSince = Time.unscaledTime;
                // Example: the map opened at 10 and no map render has happened since, so at 13.5
                // lastMapRender is still below 10 and missingCamera turns on.
                missingCamera = Time.unscaledTime - activeSince > 3f && lastMapRender < activeSince;
                return;
            }
            activeSince = -1f;
            missingCamera = false;
        }

        private static void SceneChanged(UnityEngine.SceneManagement.Scene previous,
            UnityEngine.SceneManagement.Scene next)
        {
            Restore();
            ready = false;
            scene = next.handle;
            lastMapRender = -100f;
            activeSince = -1f;
            incompatible = missingCamera = false;
        }

        private static bool DedicatedMapCamera(Camera camera)
        {
            // Every condition must hold: an orthographic camera rendering into a texture, with the
            // expected name, in the Map's scene and parented directly to the DirtFinderMapPlayer
            // instance.
            return camera && camera.orthographic && camera.targetTexture
                && camera.name == CameraName && Map.Instance
                && DirtFinderMapPlayer.Instance
                && camera.gameObject.scene == Map.Instance.gameObject.scene
                && camera.transform.parent == DirtFinderMapPlayer.Instance.transform;
        }

        private static bool TopDown(Vector3 forward)
        {
            // The forward vector must be near unit length and within about 2.6 degrees of straight
            // down (dot above .999). Tilted cameras are refused rather than rotated.
            return forward.sqrMagnitude > .99f
                && Vector3.Dot(forward.normalized, Vector3.down) > .999f;
        }

        private static void BeforeRender(Camera camera)
        {
            // This runs for every camera. Only the dedicated map camera gets past it, and only
            // while gameplay is ready, the map is open and north-up is on.
            if (!ready || northUp == null || !northUp.Value || !Map.Instance
                || !Map.Instance.Active || !DedicatedMapCamera(camera)) return;
            lastMapRender = Time.unscaledTime;
            missingCamera = false;
            // A camera that is not looking down is marked incompatible and left untouched.
            incompatible = !TopDown(camera.transform.forward);
            // The applied check stops the second hook family in the same frame from overwriting
            // the saved original with the rotated transform.
            if (!northUp.Value || incompatible || applied) return;
            changedCamera = camera;
            changedParent = camera.transform.parent;
            savedLocalRotation = camera.transform.localRotation;
            savedLocalPosition = camera.transform.localPosition;
            // The camera looks straight down, with world +Z as the image's up direction.
            appliedRotation = Quaternion.LookRotation(Vector3.down, Vector3.forward);
            // change rotates the current orientation onto the target. Both look nearly straight
            // down, so it spins almost only about the vertical axis. Rotating the camera's offset
            // from its parent therefore keeps its height and distance; an offset of (0, 10, 0),
            // for example, stays the same.
            Quaternion change = appliedRotation * Quaternion.Inverse(camera.transform.rotation);
            appliedPosition = changedParent.position
                + change * (camera.transform.position - changedParent.position);
            camera.transform.position = appliedPosition;
            camera.transform.rotation = appliedRotation;
            applied = true;
        }

        private static void AfterRender(Camera camera)
        {
            // Render ends of other cameras are ignored.
            if (applied && camera == changedCamera) Restore();
        }

        private static void BeginPipeline(ScriptableRenderContext context, Camera camera) => BeforeRender(camera);
        private static void EndPipeline(ScriptableRenderContext context, Camera camera) => AfterRender(camera);

        private static void Restore()
        {
            // This restores only while the camera exists and keeps the same parent. Each part is
            // written back only if it still matches what BeforeRender set: within .01 degrees, and
            // within .001 units, since the squared limit is 1e-6. A move made by other code in
            // between is kept.
            if (applied && changedCamera && changedCamera.transform.parent == changedParent)
            {
                if (Quaternion.Angle(changedCamera.transform.rotation, appliedRotation) < .01f)
                    changedCamera.transform.localRotation = savedLocalRotation;
                if ((changedCamera.transform.position - appliedPosition).sqrMagnitude < .000001f)
                    changedCamera.transform.localPosition = savedLocalPosition;
            }
            // The state is cleared in every case, so a restore that was skipped is never retried.
            applied = false;
            changedCamera = null;
            changedParent = null;
        }

        internal static void DrawPanel()
        {
            HudTheme.Section("Como o mapa gira", "O mapa continua acompanhando sua posição nos dois modos.");
            if (northUp == null)
            {
                HudTheme.Hint("Orientação indisponível nesta sessão.");
                return;
            }
            // Tab 1 is the fixed-north mode and tab 0 the game's orientation, in the order of
            // Modes.
            bool selected = HudTheme.Tabs(northUp.Value ? 1 : 0, Modes) == 1;
            if (selected != northUp.Value)
            {
                // Any active change is undone before the setting flips, so the camera is not left
                // rotated when the mode turns off.
                Restore();
                northUp.Value = selected;
            }
            HudTheme.Hint(northUp.Value
                ? "Norte sempre para cima. Seu indicador continua mostrando para onde você olha."
                : "O mapa acompanha sua direção, como no jogo original.");
            // Only one message shows, in this priority: a refused camera, then a camera that never
            // rendered, then a hint when no map render happened in the last two seconds.
            if (incompatible)
                HudTheme.Notice("Esta câmera não aceita norte fixo. A orientação original foi preservada.", false);
            else if (northUp.Value && missingCamera)
                HudTheme.Notice("Câmera de mapa compatível não encontrada. Norte fixo não foi aplicado nesta sessão.", false);
            else if (northUp.Value && Time.unscaledTime - lastMapRender > 2f)
                HudTheme.Hint("Abra o mapa durante a fase para ver a orientação escolhida.");
        }

        internal static void Shutdown()
        {
            Restore();
            // Handlers are removed only if Initialize added them.
            if (hooked)
            {
                Camera.onPreCull -= BeforeRender;
                Camera.onPostRender -= AfterRender;
                RenderPipelineManager.beginCameraRendering -= BeginPipeline;
                RenderPipelineManager.endCameraRendering -= EndPipeline;
                UnityEngine.SceneManagement.SceneManager.activeSceneChanged -= SceneChanged;
            }
            // Every field returns to its starting value, so a later Initialize starts from the
            // same state as the first one.
            missingCamera = incompatible = ready = hooked = false;
            northUp = null;
            scene = int.MinValue;
            lastMapRender = -100f;
            activeSince = -1f;
        }
    }
}
