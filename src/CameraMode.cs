/*
 * Moves the main camera behind or in front of the local player only while that camera renders,
 * then puts it back, so the rest of the frame sees the original transform. Initialize hooks both
 * the built-in per-camera callbacks and the scriptable pipeline callbacks. BeginCamera offsets the
 * camera, pulls it in along a sphere cast against walls and records the matrices used, and
 * EndCamera or the next Tick restores position, rotation and culling mask. Tick also reads the
 * cycle key and toggles the avatar's self visuals. TryProjectWorld and RenderedPosition let other
 * code map world points through the recorded matrices instead of the restored camera.
 */
using BepInEx.Configuration;
using BepInEx.Logging;
using System;
using System.Reflection;
using UnityEngine;
using UnityEngine.InputSystem;

namespace RepoGeral
{
    public static class CameraMode
    {
        /// <summary>
        /// When set and returning true, Tick ignores the cycle key; a null delegate counts as not
        /// blocked.
        /// </summary>
        public static Func<bool> InputBlocked { get; set; }

        public enum View
        {
            PrimeiraPessoa,
            TerceiraPessoaAtras,
            TerceiraPessoaFrente
        }

        private static ConfigEntry<View> view;
        private static ConfigEntry<Key> key;
        private static ConfigEntry<float> distance;
        private static ManualLogSource log;
        /// <summary>
        /// Non-null only between BeginCamera moving a camera and RestoreCamera; while set,
        /// BeginCamera refuses to move a camera again, which would overwrite the saved originals
        /// below.
        /// </summary>
        private static Camera changedCamera;
        private static Vector3 originalPosition;
        private static Quaternion originalRotation;
        private static int originalMask;
        private static bool initialized, nearWall;
        private static PlayerAvatarVisuals shownVisuals;
        private static float lastError;
        /// <summary>
        /// Snapshot of the last main-camera render; HasProjection accepts it only for the same
        /// camera, view, screen size and scene handle, within one frame.
        /// </summary>
        private static Camera renderedCamera;
        private static Matrix4x4 renderedView, renderedProjection;
        private static Vector3 renderedPosition;
        private static Rect renderedViewport;
        /// <summary>
        /// With -2, framesAgo is at least 2 whenever the frame count is zero or more, so the
        /// snapshot starts out rejected; Set and Shutdown reset it to this value.
        /// </summary>
        private static int renderedFrame = -2;
        private static int renderedWidth, renderedHeight;
        private static int renderedScene;
        private static View renderedMode;
        private static RenderTextureMain outputOwner;
        private static UnityEngine.UI.RawImage outputImage;
        private static Canvas outputCanvas;
        /// <summary>
        /// Screen-space parallelogram of the RawImage that shows the camera's render texture: the
        /// bottom-left corner plus vectors to the bottom-right and top-left corners.
        /// </summary>
        private static Vector2 outputOrigin, outputRight, outputUp;
        private static Rect outputUV;
        private static readonly Vector3[] outputCorners = new Vector3[4];
        private static bool hasOutputQuad;

        /// <summary>
        /// Before Initialize the entry is null and PrimeiraPessoa is reported.
        /// </summary>
        public static View Current { get { return view == null ? View.PrimeiraPessoa : view.Value; } }
        public static string CurrentName { get { return Current == View.TerceiraPessoaAtras ? "Terceira pessoa — atrás" : Current == View.TerceiraPessoaFrente ? "Terceira pessoa — de frente" : "Primeira pessoa"; } }

        public static void Initialize(ConfigFile config, ManualLogSource logger)
        {
            // Repeat calls return early so each callback is subscribed once and the config entries
            // are bound once.
            if (initialized)
            {
                return;
            }
            log = logger;
            view = config.Bind("Camera", "Visao", View.PrimeiraPessoa, "Alterna primeira pessoa, terceira pessoa por tras e de frente. So muda a sua camera.");
            key = config.Bind("Camera", "TeclaAlternar", Key.F5, "Alterna os tres modos de camera.");
            // The slider and BeginCamera both clamp to the same 1 to 6 range.
            distance = config.Bind("Camera", "Distancia", 3f, new ConfigDescription("Distancia da camera em terceira pessoa; diminui perto de paredes.", new AcceptableValueRange<float>(1f, 6f)));
            // Both callback families are hooked, so whichever pipeline renders, the camera is
            // moved just before culling and restored after rendering.
            Camera.onPreCull += BeginCamera;
            Camera.onPostRender += EndCamera;
            UnityEngine.Rendering.RenderPipelineManager.beginCameraRendering += BeginScriptableCamera;
            UnityEngine.Rendering.RenderPipelineManager.endCameraRendering += EndScriptableCamera;
            initialized = true;
        }

        public static void Tick()
        {
            // Restoring first covers a render that never reached EndCamera, so code running this
            // frame sees the unmoved camera.
            RestoreCamera();
            if (Application.isFocused && !PlayerState.ChatOpen() && (InputBlocked == null || !InputBlocked.Invoke()))
            {
                // The key is skipped while a text field was active last frame; a missing
                // InputManager does not block it.
                if (!InputManager.instance || !InputManager.instance.textInputsActivePrevFrame && !InputManager.instance.externalTextInputActivePrevFrame)
                {
                    if (Keyboard.current != null && key.Value != Key.None && Keyboard.current[key.Value].wasPressedThisFrame)
                    {
                        Cycle();
                    }
                }
            }
            var avatar = PlayerAvatar.instance;
            // Self visuals are forced on only while a third-person view is usable and the camera
            // is not near a wall; otherwise an earlier override is cleared once and forgotten.
            if (CanUse(avatar) && Current != View.PrimeiraPessoa && !nearWall && avatar.playerAvatarVisuals)
            {
                shownVisuals = avatar.playerAvatarVisuals;
                shownVisuals.ShowSelfOverride(0.15f);
            }
            else if (shownVisuals)
            {
                shownVisuals.ShowSelfOverride(0f);
                shownVisuals = null;
            }
        }

        public static void DrawPanel()
        {
            HudTheme.Hint(key.Value + " alterna · " + CurrentName);
            HudTheme.BeginCard();
            GUILayout.BeginHorizontal();
            HudTheme.Button("Primeira pessoa", () => Set(View.PrimeiraPessoa), true, Current == View.PrimeiraPessoa);
            HudTheme.Button("Atrás", () => Set(View.TerceiraPessoaAtras), true, Current == View.TerceiraPessoaAtras);
            HudTheme.Button("De frente", () => Set(View.TerceiraPessoaFrente), true, Current == View.TerceiraPessoaFrente);
            GUILayout.EndHorizontal();
            HudTheme.Hint("A câmera se aproxima das paredes. Estes ajustes aparecem só para você.");
            HudTheme.EndCard();
            if (Current != View.PrimeiraPessoa)
            {
                HudTheme.Hint(distance.Value.ToString("0.0") + " m · a câmera se aproxima ao encontrar paredes.");
                var newDistance = GUILayout.HorizontalSlider(distance.Value, 1f, 6f);
                // Writing only on changes above 0.01 keeps the config entry from being rewritten
                // on every GUI event while the slider is still.
                if (Math.Abs(newDistance - distance.Value) > 0.01f)
                {
                    distance.Value = newDistance;
                }
                HudTheme.Hint("A mira continua apontando na direção do personagem.");
            }
        }

        public static void Cycle()
        {
            // Steps through the enum in order and wraps: TerceiraPessoaFrente is 2, 2 + 1 = 3, and
            // 3 % 3 gives PrimeiraPessoa (0).
            Set((View)(((int)Current + 1) % 3));
        }

        public static void Set(View next)
        {
            // An undefined value, such as a cast integer out of range, falls back to
            // PrimeiraPessoa.
            if (!Enum.IsDefined(typeof(View), next))
            {
                next = View.PrimeiraPessoa;
            }
            // The camera is restored before the mode changes, and renderedFrame -2 makes
            // HasProjection reject the old snapshot until the next render captures a new one.
            RestoreCamera();
            view.Value = next;
            nearWall = false;
            renderedFrame = -2;
        }

        private static bool CanUse(PlayerAvatar avatar)
        {
            // isDisabled, deadSet and spectating are read by name through RuntimeSupport.Get; any
            // of them true, a missing PlayerController or the menu level turns the third-person
            // view off.
            return avatar && avatar.isActiveAndEnabled && !RuntimeSupport.Get<bool>(avatar, "isDisabled") && !RuntimeSupport.Get<bool>(avatar, "deadSet") && !RuntimeSupport.Get<bool>(avatar, "spectating") && PlayerController.instance && !SemiFunc.MenuLevel();
        }

        private static void BeginScriptableCamera(UnityEngine.Rendering.ScriptableRenderContext context, Camera camera)
        {
            BeginCamera(camera);
        }

        private static void EndScriptableCamera(UnityEngine.Rendering.ScriptableRenderContext context, Camera camera)
        {
            EndCamera(camera);
        }

        private static void BeginCamera(Camera camera)
        {
            var main = GameDirector.instance ? GameDirector.instance.MainCamera : Camera.main;
            // Only the main camera, taken from GameDirector when it exists, is moved, and not
            // while an earlier change is still unrestored.
            if (!initialized || !camera || camera != main || changedCamera)
            {
                return;
            }
            var avatar = PlayerAvatar.instance;
            if (Current == View.PrimeiraPessoa || !CanUse(avatar))
            {
                // The snapshot is still captured here, so projections take the measured path in
                // first person too.
                CaptureProjection(camera);
                return;
            }
            try
            {
                originalPosition = camera.transform.position;
                originalRotation = camera.transform.rotation;
                originalMask = camera.cullingMask;
                // The behind view moves against the look direction and keeps the original
                // rotation; the front view moves along it and is then turned back to face the
                // pivot.
                var direction = Current == View.TerceiraPessoaAtras ? -(originalRotation * Vector3.forward) : originalRotation * Vector3.forward;
                var pivot = originalPosition;
                var requested = Mathf.Clamp(distance.Value, 1f, 6f);
                var safe = requested;
                int hitCount;
                var hits = QueryCameraHits(pivot, direction, requested, out hitCount);
                // Hits on the local avatar or inside the PlayerController hierarchy are skipped;
                // each other hit pulls the distance to 0.05 short of it, never below 0.05. With
                // distance 3 and a wall hit at 1.2, safe becomes 1.15.
                for (var index = 0; index < hitCount; index++)
                {
                    var hit = hits[index];
                    var collider = hit.collider;
                    if (collider && collider.GetComponentInParent<PlayerAvatar>() != avatar && !collider.transform.IsChildOf(PlayerController.instance.transform))
                    {
                        safe = Mathf.Min(safe, Mathf.Max(0.05f, hit.distance - 0.05f));
                    }
                }
                nearWall = safe < 0.65f;
                // Set before the transform is touched, so RestoreCamera in the catch block can put
                // back whatever was changed.
                changedCamera = camera;
                camera.transform.position = pivot + direction * safe;
                camera.transform.rotation = Current == View.TerceiraPessoaFrente ? Quaternion.LookRotation(pivot - camera.transform.position, Vector3.up) : originalRotation;
                var localDrawLayer = LayerMask.NameToLayer("PlayerVisualsLocal");
                if (localDrawLayer >= 0)
                {
                    // Adds the local player-visuals layer so the own body is drawn; the saved mask
                    // is put back on restore.
                    camera.cullingMask |= 1 << localDrawLayer;
                }
                CaptureProjection(camera);
            }
            catch (Exception ex)
            {
                // On failure the camera is restored and warnings are limited to one per five
                // seconds of unscaled time.
                RestoreCamera();
                if (log != null && Time.unscaledTime - lastError > 5f)
                {
                    lastError = Time.unscaledTime;
                    log.LogWarning("Câmera: " + ex.Message);
                }
            }
        }

        private static void EndCamera(Camera camera)
        {
            if (camera == changedCamera)
            {
                RestoreCamera();
            }
        }

        /// <summary>
        /// Reused across frames; QueryCameraHits grows it by doubling from 32 up to 512.
        /// </summary>
        private static RaycastHit[] hitBuffer;

        private const int InitialHitCapacity = 32;
        private const int MaximumHitCapacity = 512;

        private static RaycastHit[] QueryCameraHits(Vector3 pivot, Vector3 direction, float requested, out int count)
        {
            if (hitBuffer == null)
            {
                hitBuffer = new RaycastHit[InitialHitCapacity];
            }
            while (true)
            {
                // ~(1 << 2) leaves out Unity's built-in Ignore Raycast layer, and trigger
                // colliders are ignored.
                count = Physics.SphereCastNonAlloc(pivot, 0.18f, direction, hitBuffer, requested, ~(1 << 2), QueryTriggerInteraction.Ignore);
                // A full buffer may have dropped hits, so only a count below capacity is trusted;
                // otherwise the buffer doubles, 32, 64 up to 512, and at 512 an allocating
                // SphereCastAll returns every hit.
                if (count < hitBuffer.Length)
                {
                    return hitBuffer;
                }
                if (hitBuffer.Length >= MaximumHitCapacity)
                {
                    var allocated = Physics.SphereCastAll(pivot, 0.18f, direction, requested, ~(1 << 2), QueryTriggerInteraction.Ignore);
                    count = allocated.Length;
                    return allocated;
                }
                hitBuffer = new RaycastHit[Math.Min(hitBuffer.Length * 2, MaximumHitCapacity)];
            }
        }

        /// <summary>
        /// Called after the camera is moved, so the stored matrices and position match the image
        /// actually rendered even after RestoreCamera.
        /// </summary>
        private static void CaptureProjection(Camera camera)
        {
            renderedCamera = camera;
            renderedView = camera.worldToCameraMatrix;
            renderedProjection = camera.projectionMatrix;
            renderedPosition = camera.transform.position;
            renderedViewport = camera.rect;
            renderedFrame = Time.frameCount;
            renderedWidth = Screen.width;
            renderedHeight = Screen.height;
            renderedScene = (int)camera.gameObject.scene.handle;
            renderedMode = Current;
            CaptureOutput(camera);
        }

        private static void CaptureOutput(Camera camera)
        {
            // Components are looked up again only when the RenderTextureMain instance changes; the
            // quad is recorded only when the camera renders into the texture that RawImage
            // displays.
            hasOutputQuad = false;
            var output = RenderTextureMain.instance;
            if (output != outputOwner)
            {
                outputOwner = output;
                outputImage = output ? output.GetComponent<UnityEngine.UI.RawImage>() : null;
                outputCanvas = outputImage ? outputImage.GetComponentInParent<Canvas>() : null;
            }
            if (!camera.targetTexture || !outputImage || !outputImage.isActiveAndEnabled || outputImage.texture != camera.targetTexture || !outputCanvas)
            {
                return;
            }
            outputImage.rectTransform.GetWorldCorners(outputCorners);
            // Overlay canvases need a null camera for WorldToScreenPoint; other render modes use
            // the canvas camera.
            var eventCamera = outputCanvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : outputCanvas.worldCamera;
            outputOrigin = RectTransformUtility.WorldToScreenPoint(eventCamera, outputCorners[0]);
            outputRight = RectTransformUtility.WorldToScreenPoint(eventCamera, outputCorners[3]) - outputOrigin;
            outputUp = RectTransformUtility.WorldToScreenPoint(eventCamera, outputCorners[1]) - outputOrigin;
            outputUV = outputImage.uvRect;
            // A near-zero UV width or height would divide by zero in TryProjectWorld, so the quad
            // is then not used.
            hasOutputQuad = Mathf.Abs(outputUV.width) > 0.0001f && Mathf.Abs(outputUV.height) > 0.0001f;
        }

        private static bool HasProjection(Camera camera)
        {
            // framesAgo of 0 or 1 accepts this frame's or the previous frame's capture, so a
            // capture at frame 100 serves calls in frames 100 and 101.
            var framesAgo = Time.frameCount - renderedFrame;
            return camera && camera == renderedCamera && framesAgo >= 0 && framesAgo <= 1 && renderedMode == Current && renderedWidth == Screen.width && renderedHeight == Screen.height && renderedScene == (int)camera.gameObject.scene.handle;
        }

        public static Vector3 RenderedPosition(Camera camera)
        {
            return HasProjection(camera) ? renderedPosition : camera ? camera.transform.position : Vector3.zero;
        }

        /// <summary>
        /// Returns screen pixels in x and y with depth in z, or false when the point is behind the
        /// camera or cannot be projected.
        /// </summary>
        public static bool TryProjectWorld(Camera camera, Vector3 world, out Vector3 screen)
        {
            screen = Vector3.zero;
            if (!camera)
            {
                return false;
            }
            Vector3 viewport;
            var measured = HasProjection(camera);
            if (measured)
            {
                var view = renderedView * new Vector4(world.x, world.y, world.z, 1f);
                var clip = renderedProjection * view;
                // view.z is negative in front of the camera, so -view.z is depth; zero or negative
                // depth, or a near-zero w, gives no usable projection.
                if (-view.z <= 0f || Mathf.Abs(clip.w) < 0.00001f)
                {
                    return false;
                }
                // Normalized device coordinates from -1 to 1 map to 0 to 1, so x / w = 0 lands at
                // 0.5.
                viewport = new Vector3(clip.x / clip.w * 0.5f + 0.5f, clip.y / clip.w * 0.5f + 0.5f, -view.z);
            }
            else
            {
                // Without a valid snapshot in a third-person view, the live camera may already be
                // restored and would project from the wrong place, so this fails.
                if (Current != View.PrimeiraPessoa && CanUse(PlayerAvatar.instance))
                {
                    return false;
                }
                viewport = camera.WorldToViewportPoint(world);
            }
            if (viewport.z <= 0f || float.IsNaN(viewport.x) || float.IsNaN(viewport.y) || float.IsInfinity(viewport.x) || float.IsInfinity(viewport.y))
            {
                return false;
            }
            var rect = measured ? renderedViewport : camera.rect;
            // Viewport coordinates are placed inside the camera rect, still as fractions of the
            // render target.
            var cameraPixel = new Vector2(rect.x + viewport.x * rect.width, rect.y + viewport.y * rect.height);
            Vector2 overlayTexturePosition;
            if (measured && hasOutputQuad)
            {
                // The fraction is turned into the RawImage's UV space and then walked along its
                // screen edges; with uvRect 0,0,1,1 and cameraPixel 0.5,0.5 the result is the
                // quad's centre.
                overlayTexturePosition = outputOrigin + outputRight * ((cameraPixel.x - outputUV.x) / outputUV.width) + outputUp * ((cameraPixel.y - outputUV.y) / outputUV.height);
            }
            else
            {
                overlayTexturePosition = new Vector2(cameraPixel.x * Screen.width, cameraPixel.y * Screen.height);
            }
            screen = new Vector3(overlayTexturePosition.x, overlayTexturePosition.y, viewport.z);
            return true;
        }

        /// <summary>
        /// changedCamera is cleared even when the camera has been destroyed, so BeginCamera can run
        /// again.
        /// </summary>
        private static void RestoreCamera()
        {
            if (changedCamera)
            {
                changedCamera.transform.position = originalPosition;
                changedCamera.transform.rotation = originalRotation;
                changedCamera.cullingMask = originalMask;
            }
            changedCamera = null;
        }

        public static void Shutdown()
        {
            // Camera and visual changes are undone before unhooking, and clearing initialized lets
            // Initialize bind and subscribe again.
            RestoreCamera();
            if (shownVisuals)
            {
                shownVisuals.ShowSelfOverride(0f);
            }
            shownVisuals = null;
            Camera.onPreCull -= BeginCamera;
            Camera.onPostRender -= EndCamera;
            UnityEngine.Rendering.RenderPipelineManager.beginCameraRendering -= BeginScriptableCamera;
            UnityEngine.Rendering.RenderPipelineManager.endCameraRendering -= EndScriptableCamera;
            initialized = false;
            hitBuffer = null;
            renderedCamera = null;
            renderedFrame = -2;
            outputOwner = null;
            outputImage = null;
            outputCanvas = null;
        }
    }
}
