// Stand-in for Unity UI (uGUI): Canvas, CanvasGroup, CanvasRenderer, RectTransformUtility, Graphic/Image/RawImage, Selectable/Button/Toggle/Slider/Scrollbar/ScrollRect, layout components and the EventSystem.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay = 0, ScreenSpaceCamera = 1, WorldSpace = 2 }
    [Flags] public enum AdditionalCanvasShaderChannels { None = 0, TexCoord1 = 1, TexCoord2 = 2, TexCoord3 = 4, Normal = 8, Tangent = 16 }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; } = RenderMode.ScreenSpaceOverlay;
        public Camera worldCamera { get; set; }
        public float planeDistance { get; set; } = 100f;
        public float scaleFactor { get; set; } = 1f;
        public float referencePixelsPerUnit { get; set; } = 100f;
        public bool pixelPerfect { get; set; }
        public bool overrideSorting { get; set; }
        public bool overridePixelPerfect { get; set; }
        public int sortingOrder { get; set; }
        public int sortingLayerID { get; set; }
        public string sortingLayerName { get; set; } = "Default";
        public int targetDisplay { get; set; }
        public AdditionalCanvasShaderChannels additionalShaderChannels { get; set; }
        public bool isRootCanvas => rootCanvas == this;
        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (Transform t = transform.parent; t != null; t = t.parent)
                {
                    var c = t.GetComponent<Canvas>();
                    if (c != null && c.enabled) root = c;
                }
                return root;
            }
        }
        public Rect pixelRect => new Rect(0, 0, Screen.width, Screen.height);
        public int renderOrder => sortingOrder;
        public static void ForceUpdateCanvases() { willRenderCanvases?.Invoke(); }
        public delegate void WillRenderCanvases();
        public static event WillRenderCanvases willRenderCanvases;
        public static Material GetDefaultCanvasMaterial() => new Material(Shader.Find("UI/Default"));
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
        public bool ignoreParentGroups { get; set; }
        public bool IsRaycastLocationValid(Vector2 sp, Camera eventCamera) => blocksRaycasts;
    }

    public sealed class CanvasRenderer : Component
    {
        private float m_Alpha = 1f;
        private Color m_Color = Color.white;
        public float GetAlpha() => m_Alpha;
        public void SetAlpha(float alpha) => m_Alpha = alpha;
        public Color GetColor() => m_Color;
        public void SetColor(Color color) => m_Color = color;
        public float GetInheritedAlpha()
        {
            float a = m_Alpha;
            foreach (var g in GetComponentsInParent<CanvasGroup>(true)) { if (g.enabled) a *= g.alpha; if (g.ignoreParentGroups) break; }
            return a;
        }
        public bool cull { get; set; }
        public bool cullTransparentMesh { get; set; }
        public bool hasMoved => false;
        public int materialCount { get; set; }
        public int absoluteDepth => 0;
        public void SetMaterial(Material material, int index) { }
        public void SetTexture(Texture texture) { }
        public void Clear() { }
    }

    public sealed class RectTransformUtility
    {
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint)
            => cam == null ? new Vector2(worldPoint.x, worldPoint.y) : (Vector2)cam.WorldToScreenPoint(worldPoint);
        public static Ray ScreenPointToRay(Camera cam, Vector2 screenPos)
            => cam != null ? cam.ScreenPointToRay(screenPos) : new Ray(new Vector3(screenPos.x, screenPos.y, -100f), Vector3.forward);
        public static bool ScreenPointToWorldPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector3 worldPoint)
        {
            worldPoint = Vector2.zero;
            Ray ray = ScreenPointToRay(cam, screenPoint);
            var plane = new Plane(rect.rotation * Vector3.back, rect.position);
            if (!plane.Raycast(ray, out float dist))
            {
                if (cam == null && Mathf.Abs(Vector3.Dot(plane.normal, ray.direction)) > 1e-6f) { worldPoint = new Vector3(screenPoint.x, screenPoint.y, rect.position.z); return true; }
                return false;
            }
            worldPoint = ray.GetPoint(dist);
            return true;
        }
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = Vector2.zero;
            if (!ScreenPointToWorldPointInRectangle(rect, screenPoint, cam, out Vector3 world)) return false;
            localPoint = rect.InverseTransformPoint(world);
            return true;
        }
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint) => RectangleContainsScreenPoint(rect, screenPoint, null);
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            if (rect == null) return false;
            var corners = new Vector3[4];
            rect.GetWorldCorners(corners);
            Vector2 a = WorldToScreenPoint(cam, corners[0]), b = WorldToScreenPoint(cam, corners[2]);
            return screenPoint.x >= Mathf.Min(a.x, b.x) && screenPoint.x <= Mathf.Max(a.x, b.x) && screenPoint.y >= Mathf.Min(a.y, b.y) && screenPoint.y <= Mathf.Max(a.y, b.y);
        }
        public static Vector2 PixelAdjustPoint(Vector2 point, Transform elementTransform, Canvas canvas) => new Vector2(Mathf.Round(point.x), Mathf.Round(point.y));
        public static Rect PixelAdjustRect(RectTransform rectTransform, Canvas canvas) => rectTransform.rect;
        public static Bounds CalculateRelativeRectTransformBounds(Transform root, Transform child)
        {
            var rts = child.GetComponentsInChildren<RectTransform>(false);
            if (rts.Length == 0) return new Bounds(Vector3.zero, Vector3.zero);
            var corners = new Vector3[4];
            Matrix4x4 toLocal = root.worldToLocalMatrix;
            var b = new Bounds(toLocal.MultiplyPoint3x4(rts[0].position), Vector3.zero);
            foreach (var rt in rts) { rt.GetWorldCorners(corners); foreach (var c in corners) b.Encapsulate(toLocal.MultiplyPoint3x4(c)); }
            return b;
        }
        public static Bounds CalculateRelativeRectTransformBounds(Transform trans) => CalculateRelativeRectTransformBounds(trans, trans);
        public static void FlipLayoutOnAxis(RectTransform rect, int axis, bool keepPositioning, bool recursive) { }
        public static void FlipLayoutAxes(RectTransform rect, bool keepPositioning, bool recursive) { }
    }
}

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
        protected virtual void Awake() { }
        protected virtual void OnEnable() { }
        protected virtual void Start() { }
        protected virtual void OnDisable() { }
        protected virtual void OnDestroy() { }
        protected virtual void OnRectTransformDimensionsChange() { }
        protected virtual void OnTransformParentChanged() { }
        protected virtual void OnCanvasGroupChanged() { }
        public virtual bool IsActive() => isActiveAndEnabled;
        public bool IsDestroyed() => this == null;
    }

    public interface IEventSystemHandler { }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData eventData); }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IPointerMoveHandler : IEventSystemHandler { void OnPointerMove(PointerEventData eventData); }
    public interface IBeginDragHandler : IEventSystemHandler { void OnBeginDrag(PointerEventData eventData); }
    public interface IInitializePotentialDragHandler : IEventSystemHandler { void OnInitializePotentialDrag(PointerEventData eventData); }
    public interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData eventData); }
    public interface IEndDragHandler : IEventSystemHandler { void OnEndDrag(PointerEventData eventData); }
    public interface IDropHandler : IEventSystemHandler { void OnDrop(PointerEventData eventData); }
    public interface IScrollHandler : IEventSystemHandler { void OnScroll(PointerEventData eventData); }
    public interface IUpdateSelectedHandler : IEventSystemHandler { void OnUpdateSelected(BaseEventData eventData); }
    public interface ISelectHandler : IEventSystemHandler { void OnSelect(BaseEventData eventData); }
    public interface IDeselectHandler : IEventSystemHandler { void OnDeselect(BaseEventData eventData); }
    public interface IMoveHandler : IEventSystemHandler { void OnMove(AxisEventData eventData); }
    public interface ISubmitHandler : IEventSystemHandler { void OnSubmit(BaseEventData eventData); }
    public interface ICancelHandler : IEventSystemHandler { void OnCancel(BaseEventData eventData); }

    public enum MoveDirection { Left = 0, Up = 1, Right = 2, Down = 3, None = 4 }

    public abstract class AbstractEventData
    {
        protected bool m_Used;
        public virtual void Reset() => m_Used = false;
        public virtual void Use() => m_Used = true;
        public virtual bool used => m_Used;
    }
    public class BaseEventData : AbstractEventData
    {
        private readonly EventSystem m_EventSystem;
        public BaseEventData(EventSystem eventSystem) { m_EventSystem = eventSystem; }
        public BaseInputModule currentInputModule => m_EventSystem ? m_EventSystem.currentInputModule : null;
        public GameObject selectedObject { get => m_EventSystem ? m_EventSystem.currentSelectedGameObject : null; set { if (m_EventSystem) m_EventSystem.SetSelectedGameObject(value, this); } }
    }
    public class AxisEventData : BaseEventData
    {
        public AxisEventData(EventSystem eventSystem) : base(eventSystem) { }
        public Vector2 moveVector { get; set; }
        public MoveDirection moveDir { get; set; }
    }
    public struct RaycastResult
    {
        public GameObject gameObject { get; set; }
        public BaseRaycaster module;
        public float distance, index;
        public int depth, sortingLayer, sortingOrder;
        public Vector3 worldPosition, worldNormal;
        public Vector2 screenPosition;
        public bool isValid => module != null && gameObject != null;
        public void Clear() { gameObject = null; module = null; distance = 0; index = 0; depth = 0; sortingLayer = 0; sortingOrder = 0; }
    }
    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left = 0, Right = 1, Middle = 2 }
        public enum FramePressState { Pressed = 0, Released = 1, PressedAndReleased = 2, NotChanged = 3 }
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
        public GameObject pointerEnter { get; set; }
        public GameObject lastPress { get; set; }
        public GameObject rawPointerPress { get; set; }
        public GameObject pointerDrag { get; set; }
        public GameObject pointerClick { get; set; }
        public GameObject pointerPress { get; set; }
        public RaycastResult pointerCurrentRaycast { get; set; }
        public RaycastResult pointerPressRaycast { get; set; }
        public List<GameObject> hovered = new List<GameObject>();
        public bool eligibleForClick { get; set; }
        public int pointerId { get; set; } = -1;
        public Vector2 position { get; set; }
        public Vector2 delta { get; set; }
        public Vector2 pressPosition { get; set; }
        public float clickTime { get; set; }
        public int clickCount { get; set; }
        public Vector2 scrollDelta { get; set; }
        public bool useDragThreshold { get; set; } = true;
        public bool dragging { get; set; }
        public InputButton button { get; set; }
        public Camera enterEventCamera => null;
        public Camera pressEventCamera => null;
        public bool IsPointerMoving() => delta.sqrMagnitude > 0f;
        public bool IsScrolling() => scrollDelta.sqrMagnitude > 0f;
    }

    public abstract class BaseInputModule : UIBehaviour
    {
        public virtual void Process() { }
        public virtual bool IsPointerOverGameObject(int pointerId) => false;
    }
    public class StandaloneInputModule : BaseInputModule { }
    public abstract class BaseRaycaster : UIBehaviour
    {
        public virtual Camera eventCamera => null;
        public virtual void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList) { }
    }
    public class PhysicsRaycaster : BaseRaycaster { }

    public static class ExecuteEvents
    {
        public delegate void EventFunction<T1>(T1 handler, BaseEventData eventData);
        public static EventFunction<IPointerClickHandler> pointerClickHandler => (h, d) => h.OnPointerClick((PointerEventData)d);
        public static EventFunction<IPointerDownHandler> pointerDownHandler => (h, d) => h.OnPointerDown((PointerEventData)d);
        public static EventFunction<IPointerUpHandler> pointerUpHandler => (h, d) => h.OnPointerUp((PointerEventData)d);
        public static EventFunction<IPointerEnterHandler> pointerEnterHandler => (h, d) => h.OnPointerEnter((PointerEventData)d);
        public static EventFunction<IPointerExitHandler> pointerExitHandler => (h, d) => h.OnPointerExit((PointerEventData)d);
        public static EventFunction<IScrollHandler> scrollHandler => (h, d) => h.OnScroll((PointerEventData)d);
        public static EventFunction<ISubmitHandler> submitHandler => (h, d) => h.OnSubmit(d);
        public static EventFunction<ISelectHandler> selectHandler => (h, d) => h.OnSelect(d);
        public static EventFunction<IDeselectHandler> deselectHandler => (h, d) => h.OnDeselect(d);
        public static EventFunction<ICancelHandler> cancelHandler => (h, d) => h.OnCancel(d);
        public static bool Execute<T>(GameObject target, BaseEventData eventData, EventFunction<T> functor) where T : IEventSystemHandler
        {
            if (target == null) return false;
            var handlers = target.GetComponents<T>().Where(h => !(h is Behaviour b) || b.isActiveAndEnabled).ToList();
            foreach (var h in handlers)
                try { functor(h, eventData); } catch (Exception e) { Debug.LogException(e); }
            return handlers.Count > 0;
        }
        public static GameObject GetEventHandler<T>(GameObject root) where T : IEventSystemHandler
        {
            for (Transform t = root ? root.transform : null; t != null; t = t.parent)
                if (t.GetComponents<T>().Any(h => !(h is Behaviour b) || b.isActiveAndEnabled)) return t.gameObject;
            return null;
        }
        public static GameObject ExecuteHierarchy<T>(GameObject root, BaseEventData eventData, EventFunction<T> callbackFunction) where T : IEventSystemHandler
        {
            var target = GetEventHandler<T>(root);
            if (target != null) Execute(target, eventData, callbackFunction);
            return target;
        }
        public static bool CanHandleEvent<T>(GameObject go) where T : IEventSystemHandler => go != null && go.GetComponents<T>().Length > 0;
    }

    /// <summary>
    /// Current selection plus a small pointer module: with the EventSystem enabled, each frame (Update) it raycasts the
    /// UI under InputHost.MousePosition (raycastTarget Graphics on active canvases, CanvasGroup.blocksRaycasts honoured)
    /// and sends pointer down/up/click and scroll events up the hierarchy to their handlers.
    /// </summary>
    public class EventSystem : UIBehaviour
    {
        private static EventSystem s_Current;
        private GameObject m_Selected;
        private GameObject m_PressTarget;
        public static EventSystem current
        {
            get => s_Current != null && s_Current.m_Destroyed ? null : s_Current;
            set => s_Current = value;
        }
        public GameObject firstSelectedGameObject { get; set; }
        public GameObject currentSelectedGameObject => m_Selected;
        public GameObject lastSelectedGameObject { get; private set; }
        public bool sendNavigationEvents { get; set; } = true;
        public int pixelDragThreshold { get; set; } = 10;
        public bool alreadySelecting { get; private set; }
        public BaseInputModule currentInputModule => GetComponent<BaseInputModule>();
        public bool isFocused => Application.isFocused;

        protected override void OnEnable() { if (s_Current == null || s_Current.m_Destroyed || !s_Current.isActiveAndEnabled) s_Current = this; }
        protected override void OnDisable() { if (ReferenceEquals(s_Current, this)) s_Current = null; }
        protected override void Start() { if (firstSelectedGameObject) SetSelectedGameObject(firstSelectedGameObject); }

        public void SetSelectedGameObject(GameObject selected) => SetSelectedGameObject(selected, new BaseEventData(this));
        public void SetSelectedGameObject(GameObject selected, BaseEventData pointer)
        {
            if (alreadySelecting) { Debug.LogError("Attempting to select " + selected + " while already selecting an object."); return; }
            alreadySelecting = true;
            try
            {
                if (selected == m_Selected) return;
                ExecuteEvents.Execute(m_Selected, pointer, ExecuteEvents.deselectHandler);
                lastSelectedGameObject = m_Selected;
                m_Selected = selected;
                ExecuteEvents.Execute(m_Selected, pointer, ExecuteEvents.selectHandler);
            }
            finally { alreadySelecting = false; }
        }
        public bool IsPointerOverGameObject() => IsPointerOverGameObject(-1);
        public bool IsPointerOverGameObject(int pointerId) => RaycastTop(StandIn.InputHost.MousePosition) != null;
        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults)
        {
            raycastResults.Clear();
            foreach (var g in RaycastGraphics(eventData.position))
                raycastResults.Add(new RaycastResult { gameObject = g.gameObject, screenPosition = eventData.position, depth = g.depth });
        }
        public void UpdateModules() { }

        internal static IEnumerable<Graphic> RaycastGraphics(Vector2 screen)
        {
            var hits = new List<(Graphic g, int order, long seq)>();
            foreach (var g in Graphic.s_All.ToArray())
            {
                if (!g.isActiveAndEnabled || !g.raycastTarget) continue;
                var canvas = g.canvas;
                if (canvas == null || !canvas.isActiveAndEnabled) continue;
                bool blocked = false;
                foreach (var grp in g.GetComponentsInParent<CanvasGroup>(false))
                {
                    if (grp.enabled && !grp.blocksRaycasts) { blocked = true; break; }
                    if (grp.ignoreParentGroups) break;
                }
                if (blocked) continue;
                if (!g.RaycastContains(screen)) continue;
                hits.Add((g, canvas.rootCanvas.sortingOrder, g.m_Seq));
            }
            return hits.OrderByDescending(h => h.order).ThenByDescending(h => h.g.depth).ThenByDescending(h => h.seq).Select(h => h.g);
        }
        internal static GameObject RaycastTop(Vector2 screen) => RaycastGraphics(screen).FirstOrDefault()?.gameObject;

        protected virtual void Update()
        {
            if (!ReferenceEquals(current, this)) return;
            var mouse = InputSystem.Mouse.current;
            Vector2 pos = StandIn.InputHost.MousePosition;
            var data = new PointerEventData(this) { position = pos, button = PointerEventData.InputButton.Left, pointerId = -1 };
            GameObject hit = null;
            bool needHit = mouse.leftButton.wasPressedThisFrame || mouse.leftButton.wasReleasedThisFrame || mouse.scroll.ReadValue().sqrMagnitude > 0f;
            if (needHit) hit = RaycastTop(pos);
            if (mouse.leftButton.wasPressedThisFrame)
            {
                data.pressPosition = pos;
                m_PressTarget = ExecuteEvents.ExecuteHierarchy(hit, data, ExecuteEvents.pointerDownHandler) ?? ExecuteEvents.GetEventHandler<IPointerClickHandler>(hit);
                if (m_PressTarget == null) SetSelectedGameObject(null, data);
            }
            if (mouse.leftButton.wasReleasedThisFrame)
            {
                ExecuteEvents.Execute(m_PressTarget, data, ExecuteEvents.pointerUpHandler);
                var clickTarget = ExecuteEvents.GetEventHandler<IPointerClickHandler>(hit);
                if (m_PressTarget != null && clickTarget == m_PressTarget) ExecuteEvents.Execute(clickTarget, data, ExecuteEvents.pointerClickHandler);
                m_PressTarget = null;
            }
            Vector2 scroll = mouse.scroll.ReadValue();
            if (scroll.sqrMagnitude > 0f)
            {
                // The Input System reports 120 per wheel notch on Windows; uGUI divides it back to notches.
                data.scrollDelta = scroll;
                ExecuteEvents.ExecuteHierarchy(hit, data, ExecuteEvents.scrollHandler);
            }
            if (m_Selected != null && sendNavigationEvents)
            {
                var kb = InputSystem.Keyboard.current;
                if (kb.enterKey.wasPressedThisFrame || kb.numpadEnterKey.wasPressedThisFrame) ExecuteEvents.Execute(m_Selected, new BaseEventData(this), ExecuteEvents.submitHandler);
                if (kb.escapeKey.wasPressedThisFrame) ExecuteEvents.Execute(m_Selected, new BaseEventData(this), ExecuteEvents.cancelHandler);
            }
        }
    }
}

namespace UnityEngine.UI
{
    public interface ICanvasElement { void Rebuild(CanvasUpdate executing); Transform transform { get; } }
    public enum CanvasUpdate { Prelayout = 0, Layout = 1, PostLayout = 2, PreRender = 3, LatePreRender = 4, MaxUpdateValue = 5 }
    public interface IMaskable { void RecalculateMasking(); }
    public interface IClippable { void RecalculateClipping(); }
    public interface ILayoutElement
    {
        void CalculateLayoutInputHorizontal(); void CalculateLayoutInputVertical();
        float minWidth { get; } float preferredWidth { get; } float flexibleWidth { get; }
        float minHeight { get; } float preferredHeight { get; } float flexibleHeight { get; } int layoutPriority { get; }
    }
    public interface ILayoutController { void SetLayoutHorizontal(); void SetLayoutVertical(); }
    public interface ILayoutGroup : ILayoutController { }
    public interface ILayoutSelfController : ILayoutController { }
    public interface ILayoutIgnorer { bool ignoreLayout { get; } }

    [RequireComponent(typeof(RectTransform))]
    public abstract class Graphic : UIBehaviour, ICanvasElement
    {
        internal static readonly List<Graphic> s_All = new List<Graphic>();
        private Color m_Color = Color.white;
        private Material m_Material;
        private CanvasRenderer m_CanvasRenderer;
        public static Material defaultGraphicMaterial => new Material(Shader.Find("UI/Default"));
        public virtual Color color { get => m_Color; set => m_Color = value; }
        public virtual bool raycastTarget { get; set; } = true;
        public Vector4 raycastPadding { get; set; }
        public RectTransform rectTransform => transform as RectTransform;
        public Canvas canvas { get { var c = GetComponentInParent<Canvas>(true); return c; } }
        public CanvasRenderer canvasRenderer
        {
            get
            {
                if (m_CanvasRenderer == null || m_CanvasRenderer.m_Destroyed) m_CanvasRenderer = GetComponent<CanvasRenderer>() ?? gameObject.AddComponent<CanvasRenderer>();
                return m_CanvasRenderer;
            }
        }
        public virtual Material material { get => m_Material ?? defaultMaterial; set => m_Material = value; }
        public virtual Material defaultMaterial => defaultGraphicMaterial;
        public virtual Material materialForRendering => material;
        public virtual Texture mainTexture => Texture2D.whiteTexture;
        public int depth { get { int d = 0; for (Transform t = transform; t != null; t = t.parent) d++; return d; } }
        internal override void OnRegistered() => s_All.Add(this);
        internal override void OnUnregistered() => s_All.Remove(this);
        protected override void Awake() { base.Awake(); if (GetComponent<CanvasRenderer>() == null) gameObject.AddComponent<CanvasRenderer>(); }
        public virtual void SetAllDirty() { }
        public virtual void SetLayoutDirty() { }
        public virtual void SetVerticesDirty() { }
        public virtual void SetMaterialDirty() { }
        public virtual void SetNativeSize() { }
        public virtual void Rebuild(CanvasUpdate update) { }
        public virtual void LayoutComplete() { }
        public virtual void GraphicUpdateComplete() { }
        public virtual bool Raycast(Vector2 sp, Camera eventCamera) => RaycastContains(sp);
        internal bool RaycastContains(Vector2 screen)
        {
            var rt = rectTransform;
            if (rt == null) return false;
            var c = canvas;
            Camera cam = c != null && c.rootCanvas.renderMode != RenderMode.ScreenSpaceOverlay ? c.rootCanvas.worldCamera : null;
            return RectTransformUtility.RectangleContainsScreenPoint(rt, screen, cam);
        }
        public virtual void CrossFadeColor(Color targetColor, float duration, bool ignoreTimeScale, bool useAlpha) => color = useAlpha ? targetColor : new Color(targetColor.r, targetColor.g, targetColor.b, color.a);
        public virtual void CrossFadeColor(Color targetColor, float duration, bool ignoreTimeScale, bool useAlpha, bool useRGB) => CrossFadeColor(targetColor, duration, ignoreTimeScale, useAlpha);
        public virtual void CrossFadeAlpha(float alpha, float duration, bool ignoreTimeScale) => canvasRenderer.SetAlpha(alpha);
        public void OnCullingChanged() { }
    }

    public abstract class MaskableGraphic : Graphic, IMaskable, IClippable
    {
        public bool maskable { get; set; } = true;
        public bool isMaskingGraphic { get; set; }
        public virtual void RecalculateMasking() { }
        public virtual void RecalculateClipping() { }
        public virtual void SetClipRect(Rect clipRect, bool validRect) { }
        public class CullStateChangedEvent : UnityEvent<bool> { }
        public CullStateChangedEvent onCullStateChanged { get; set; } = new CullStateChangedEvent();
    }

    public class Image : MaskableGraphic, ILayoutElement
    {
        public enum Type { Simple = 0, Sliced = 1, Tiled = 2, Filled = 3 }
        public enum FillMethod { Horizontal = 0, Vertical = 1, Radial90 = 2, Radial180 = 3, Radial360 = 4 }
        public enum OriginHorizontal { Left = 0, Right = 1 }
        public enum OriginVertical { Bottom = 0, Top = 1 }
        public Sprite sprite { get; set; }
        public Sprite overrideSprite { get => m_Override ?? sprite; set => m_Override = value; }
        private Sprite m_Override;
        public Type type { get; set; }
        public bool preserveAspect { get; set; }
        public bool fillCenter { get; set; } = true;
        public FillMethod fillMethod { get; set; } = FillMethod.Radial360;
        public float fillAmount { get => m_Fill; set => m_Fill = Mathf.Clamp01(value); }
        private float m_Fill = 1f;
        public bool fillClockwise { get; set; } = true;
        public int fillOrigin { get; set; }
        public float alphaHitTestMinimumThreshold { get; set; }
        public bool useSpriteMesh { get; set; }
        public float pixelsPerUnitMultiplier { get; set; } = 1f;
        public bool hasBorder => sprite != null && sprite.border.sqrMagnitude > 0f;
        public override Texture mainTexture => overrideSprite != null ? overrideSprite.texture : base.mainTexture;
        public virtual void CalculateLayoutInputHorizontal() { }
        public virtual void CalculateLayoutInputVertical() { }
        public virtual float minWidth => 0f;
        public virtual float preferredWidth => overrideSprite != null ? overrideSprite.rect.width : 0f;
        public virtual float flexibleWidth => -1f;
        public virtual float minHeight => 0f;
        public virtual float preferredHeight => overrideSprite != null ? overrideSprite.rect.height : 0f;
        public virtual float flexibleHeight => -1f;
        public virtual int layoutPriority => 0;
    }

    public class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }
        public Rect uvRect { get; set; } = new Rect(0f, 0f, 1f, 1f);
        public override Texture mainTexture => texture != null ? texture : base.mainTexture;
    }

    public class RectMask2D : UIBehaviour
    {
        public Vector4 padding { get; set; }
        public Vector2Int softness { get; set; }
        public Rect canvasRect => ((RectTransform)transform).rect;
        public RectTransform rectTransform => transform as RectTransform;
        public void AddClippable(IClippable clippable) { }
        public void RemoveClippable(IClippable clippable) { }
        public virtual void PerformClipping() { }
    }

    public class Mask : UIBehaviour
    {
        public bool showMaskGraphic { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
        public Graphic graphic => GetComponent<Graphic>();
        public virtual bool MaskEnabled() => IsActive() && graphic != null;
    }

    [Serializable]
    public struct ColorBlock : IEquatable<ColorBlock>
    {
        public Color normalColor { get; set; }
        public Color highlightedColor { get; set; }
        public Color pressedColor { get; set; }
        public Color selectedColor { get; set; }
        public Color disabledColor { get; set; }
        public float colorMultiplier { get; set; }
        public float fadeDuration { get; set; }
        public static ColorBlock defaultColorBlock => new ColorBlock
        {
            normalColor = new Color32(255, 255, 255, 255), highlightedColor = new Color32(245, 245, 245, 255), pressedColor = new Color32(200, 200, 200, 255),
            selectedColor = new Color32(245, 245, 245, 255), disabledColor = new Color32(200, 200, 200, 128), colorMultiplier = 1f, fadeDuration = 0.1f
        };
        public bool Equals(ColorBlock o) => normalColor == o.normalColor && highlightedColor == o.highlightedColor && pressedColor == o.pressedColor && selectedColor == o.selectedColor && disabledColor == o.disabledColor && colorMultiplier == o.colorMultiplier && fadeDuration == o.fadeDuration;
        public override bool Equals(object obj) => obj is ColorBlock c && Equals(c);
        public override int GetHashCode() => normalColor.GetHashCode();
        public static bool operator ==(ColorBlock a, ColorBlock b) => a.Equals(b);
        public static bool operator !=(ColorBlock a, ColorBlock b) => !a.Equals(b);
    }

    [Serializable]
    public struct SpriteState : IEquatable<SpriteState>
    {
        public Sprite highlightedSprite { get; set; }
        public Sprite pressedSprite { get; set; }
        public Sprite selectedSprite { get; set; }
        public Sprite disabledSprite { get; set; }
        public bool Equals(SpriteState o) => highlightedSprite == o.highlightedSprite && pressedSprite == o.pressedSprite && selectedSprite == o.selectedSprite && disabledSprite == o.disabledSprite;
    }

    [Serializable]
    public class AnimationTriggers
    {
        public string normalTrigger { get; set; } = "Normal";
        public string highlightedTrigger { get; set; } = "Highlighted";
        public string pressedTrigger { get; set; } = "Pressed";
        public string selectedTrigger { get; set; } = "Selected";
        public string disabledTrigger { get; set; } = "Disabled";
    }

    [Serializable]
    public struct Navigation : IEquatable<Navigation>
    {
        [Flags]
        public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }
        public Mode mode { get; set; }
        public bool wrapAround { get; set; }
        public Selectable selectOnUp { get; set; }
        public Selectable selectOnDown { get; set; }
        public Selectable selectOnLeft { get; set; }
        public Selectable selectOnRight { get; set; }
        public static Navigation defaultNavigation => new Navigation { mode = Mode.Automatic, wrapAround = false };
        public bool Equals(Navigation o) => mode == o.mode && wrapAround == o.wrapAround && selectOnUp == o.selectOnUp && selectOnDown == o.selectOnDown && selectOnLeft == o.selectOnLeft && selectOnRight == o.selectOnRight;
        public override bool Equals(object obj) => obj is Navigation n && Equals(n);
        public override int GetHashCode() => (int)mode;
    }

    public class Selectable : UIBehaviour, IMoveHandler, IPointerDownHandler, IPointerUpHandler, IPointerEnterHandler, IPointerExitHandler, ISelectHandler, IDeselectHandler
    {
        public enum Transition { None = 0, ColorTint = 1, SpriteSwap = 2, Animation = 3 }
        protected enum SelectionState { Normal = 0, Highlighted = 1, Pressed = 2, Selected = 3, Disabled = 4 }
        internal static readonly List<Selectable> s_Selectables = new List<Selectable>();
        private bool m_Interactable = true;
        private bool m_PointerInside, m_PointerDown, m_HasSelection;

        public static Selectable[] allSelectablesArray => s_Selectables.Where(s => s.isActiveAndEnabled).ToArray();
        public static int allSelectableCount => allSelectablesArray.Length;
        public static int AllSelectablesNoAlloc(Selectable[] selectables) { var all = allSelectablesArray; int n = Math.Min(selectables.Length, all.Length); Array.Copy(all, selectables, n); return n; }

        public Navigation navigation { get; set; } = Navigation.defaultNavigation;
        public Transition transition { get; set; } = Transition.ColorTint;
        public ColorBlock colors { get; set; } = ColorBlock.defaultColorBlock;
        public SpriteState spriteState { get; set; }
        public AnimationTriggers animationTriggers { get; set; } = new AnimationTriggers();
        public Graphic targetGraphic { get; set; }
        public Image image { get => targetGraphic as Image; set => targetGraphic = value; }
        public bool interactable { get => m_Interactable; set { m_Interactable = value; if (!value && EventSystem.current && EventSystem.current.currentSelectedGameObject == gameObject) EventSystem.current.SetSelectedGameObject(null); } }
        protected SelectionState currentSelectionState => !IsInteractable() ? SelectionState.Disabled : m_PointerDown ? SelectionState.Pressed : m_HasSelection ? SelectionState.Selected : m_PointerInside ? SelectionState.Highlighted : SelectionState.Normal;

        protected override void Awake() { base.Awake(); if (targetGraphic == null) targetGraphic = GetComponent<Graphic>(); }
        protected override void OnEnable() { base.OnEnable(); if (!s_Selectables.Contains(this)) s_Selectables.Add(this); }
        protected override void OnDisable() { s_Selectables.Remove(this); m_PointerDown = m_PointerInside = false; base.OnDisable(); }

        public virtual bool IsInteractable()
        {
            if (!m_Interactable) return false;
            foreach (var g in GetComponentsInParent<CanvasGroup>(false)) { if (g.enabled && !g.interactable) return false; if (g.ignoreParentGroups) break; }
            return true;
        }
        protected bool IsPressed() => IsActive() && m_PointerDown;
        protected bool IsHighlighted() => IsActive() && m_PointerInside && !m_PointerDown;
        public virtual void Select()
        {
            if (EventSystem.current == null || EventSystem.current.alreadySelecting) return;
            EventSystem.current.SetSelectedGameObject(gameObject);
        }
        private Selectable Explicit(Func<Navigation, Selectable> pick, Vector3 dir)
        {
            if (navigation.mode == Navigation.Mode.Explicit) return pick(navigation);
            if ((navigation.mode & (dir.x != 0 ? Navigation.Mode.Horizontal : Navigation.Mode.Vertical)) == 0) return null;
            return FindSelectable(transform.rotation * dir);
        }
        public Selectable FindSelectable(Vector3 dir)
        {
            dir = dir.normalized;
            Vector3 pos = transform.position;
            Selectable best = null; float bestScore = float.NegativeInfinity;
            foreach (var s in allSelectablesArray)
            {
                if (s == this || !s.IsInteractable() || s.navigation.mode == Navigation.Mode.None) continue;
                Vector3 v = s.transform.position - pos;
                float dot = Vector3.Dot(dir, v);
                if (dot <= 0f) continue;
                float score = dot / v.sqrMagnitude;
                if (score > bestScore) { bestScore = score; best = s; }
            }
            return best;
        }
        public virtual Selectable FindSelectableOnLeft() => Explicit(n => n.selectOnLeft, Vector3.left);
        public virtual Selectable FindSelectableOnRight() => Explicit(n => n.selectOnRight, Vector3.right);
        public virtual Selectable FindSelectableOnUp() => Explicit(n => n.selectOnUp, Vector3.up);
        public virtual Selectable FindSelectableOnDown() => Explicit(n => n.selectOnDown, Vector3.down);
        public virtual void OnMove(AxisEventData eventData)
        {
            Selectable next = eventData.moveDir switch
            {
                MoveDirection.Left => FindSelectableOnLeft(), MoveDirection.Right => FindSelectableOnRight(),
                MoveDirection.Up => FindSelectableOnUp(), MoveDirection.Down => FindSelectableOnDown(), _ => null
            };
            if (next != null && next.IsActive()) { eventData.selectedObject = next.gameObject; }
        }
        public virtual void OnPointerDown(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            if (IsInteractable() && navigation.mode != Navigation.Mode.None && EventSystem.current != null) EventSystem.current.SetSelectedGameObject(gameObject, eventData);
            m_PointerDown = true;
        }
        public virtual void OnPointerUp(PointerEventData eventData) { if (eventData.button == PointerEventData.InputButton.Left) m_PointerDown = false; }
        public virtual void OnPointerEnter(PointerEventData eventData) => m_PointerInside = true;
        public virtual void OnPointerExit(PointerEventData eventData) => m_PointerInside = false;
        public virtual void OnSelect(BaseEventData eventData) => m_HasSelection = true;
        public virtual void OnDeselect(BaseEventData eventData) => m_HasSelection = false;
    }

    public class Button : Selectable, IPointerClickHandler, ISubmitHandler
    {
        [Serializable] public class ButtonClickedEvent : UnityEvent { }
        private ButtonClickedEvent m_OnClick = new ButtonClickedEvent();
        public ButtonClickedEvent onClick { get => m_OnClick; set => m_OnClick = value; }
        private void Press()
        {
            if (!IsActive() || !IsInteractable()) return;
            m_OnClick.Invoke();
        }
        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData != null && eventData.button != PointerEventData.InputButton.Left) return;
            Press();
        }
        public virtual void OnSubmit(BaseEventData eventData) => Press();
    }

    public class ToggleGroup : UIBehaviour
    {
        private readonly List<Toggle> m_Toggles = new List<Toggle>();
        public bool allowSwitchOff { get; set; }
        internal void Register(Toggle t) { if (!m_Toggles.Contains(t)) m_Toggles.Add(t); }
        internal void Unregister(Toggle t) => m_Toggles.Remove(t);
        public void NotifyToggleOn(Toggle toggle, bool sendCallback = true)
        {
            foreach (var t in m_Toggles.ToArray()) if (t != toggle) { if (sendCallback) t.isOn = false; else t.SetIsOnWithoutNotify(false); }
        }
        public bool AnyTogglesOn() => m_Toggles.Any(t => t.isOn);
        public IEnumerable<Toggle> ActiveToggles() => m_Toggles.Where(t => t.isOn);
        public Toggle GetFirstActiveToggle() => ActiveToggles().FirstOrDefault();
        public void SetAllTogglesOff(bool sendCallback = true) { foreach (var t in m_Toggles.ToArray()) if (sendCallback) t.isOn = false; else t.SetIsOnWithoutNotify(false); }
        public void RegisterToggle(Toggle toggle) => Register(toggle);
        public void UnregisterToggle(Toggle toggle) => Unregister(toggle);
    }

    public class Toggle : Selectable, IPointerClickHandler, ISubmitHandler
    {
        public enum ToggleTransition { None = 0, Fade = 1 }
        [Serializable] public class ToggleEvent : UnityEvent<bool> { }
        private bool m_IsOn;
        private ToggleGroup m_Group;
        public ToggleTransition toggleTransition { get; set; } = ToggleTransition.Fade;
        public Graphic graphic { get; set; }
        public ToggleEvent onValueChanged { get; set; } = new ToggleEvent();
        public ToggleGroup group
        {
            get => m_Group;
            set { m_Group?.Unregister(this); m_Group = value; if (m_Group != null) { m_Group.Register(this); if (m_IsOn) m_Group.NotifyToggleOn(this); } }
        }
        public bool isOn { get => m_IsOn; set => Set(value, true); }
        public void SetIsOnWithoutNotify(bool value) => Set(value, false);
        private void Set(bool value, bool sendCallback)
        {
            if (m_IsOn == value) return;
            if (!value && m_Group != null && !m_Group.allowSwitchOff && m_Group.AnyTogglesOn() && m_Group.ActiveToggles().All(t => t == this)) return;
            m_IsOn = value;
            if (m_IsOn && m_Group != null) m_Group.NotifyToggleOn(this, sendCallback);
            if (graphic != null) graphic.canvasRenderer.SetAlpha(m_IsOn ? 1f : 0f);
            if (sendCallback) onValueChanged.Invoke(m_IsOn);
        }
        public virtual void OnPointerClick(PointerEventData eventData) { if (eventData == null || eventData.button == PointerEventData.InputButton.Left) InternalToggle(); }
        public virtual void OnSubmit(BaseEventData eventData) => InternalToggle();
        private void InternalToggle() { if (IsActive() && IsInteractable()) isOn = !isOn; }
    }

    public class Slider : Selectable
    {
        public enum Direction { LeftToRight = 0, RightToLeft = 1, BottomToTop = 2, TopToBottom = 3 }
        [Serializable] public class SliderEvent : UnityEvent<float> { }
        private float m_Value, m_Min, m_Max = 1f;
        public RectTransform fillRect { get; set; }
        public RectTransform handleRect { get; set; }
        public Direction direction { get; set; }
        public bool wholeNumbers { get; set; }
        public SliderEvent onValueChanged { get; set; } = new SliderEvent();
        public float minValue { get => m_Min; set { m_Min = value; Set(m_Value, true); } }
        public float maxValue { get => m_Max; set { m_Max = value; Set(m_Value, true); } }
        public float value { get => wholeNumbers ? Mathf.Round(m_Value) : m_Value; set => Set(value, true); }
        public float normalizedValue { get => Mathf.Approximately(m_Min, m_Max) ? 0f : Mathf.InverseLerp(m_Min, m_Max, value); set => this.value = Mathf.Lerp(m_Min, m_Max, value); }
        public void SetValueWithoutNotify(float input) => Set(input, false);
        private void Set(float input, bool sendCallback)
        {
            float v = Mathf.Clamp(input, Mathf.Min(m_Min, m_Max), Mathf.Max(m_Min, m_Max));
            if (wholeNumbers) v = Mathf.Round(v);
            if (m_Value == v) return;
            m_Value = v;
            if (sendCallback) onValueChanged.Invoke(v);
        }
    }

    public class Scrollbar : Selectable, IScrollHandler
    {
        public enum Direction { LeftToRight = 0, RightToLeft = 1, BottomToTop = 2, TopToBottom = 3 }
        [Serializable] public class ScrollEvent : UnityEvent<float> { }
        private float m_Value, m_Size = 0.2f;
        public RectTransform handleRect { get; set; }
        public Direction direction { get; set; }
        public float size { get => m_Size; set => m_Size = Mathf.Clamp01(value); }
        public int numberOfSteps { get; set; }
        public ScrollEvent onValueChanged { get; set; } = new ScrollEvent();
        public float value
        {
            get { float v = m_Value; if (numberOfSteps > 1) v = Mathf.Round(v * (numberOfSteps - 1)) / (numberOfSteps - 1); return v; }
            set => Set(value, true);
        }
        public void SetValueWithoutNotify(float input) => Set(input, false);
        private void Set(float input, bool sendCallback)
        {
            float v = Mathf.Clamp01(input);
            if (m_Value == v) return;
            m_Value = v;
            if (sendCallback) onValueChanged.Invoke(value);
        }
        public virtual void OnScroll(PointerEventData eventData)
        {
            var scroll = GetComponentInParent<ScrollRect>();
            if (scroll != null) scroll.OnScroll(eventData);
        }
    }

    public class ScrollRect : UIBehaviour, IScrollHandler, ICanvasElement
    {
        public enum MovementType { Unrestricted = 0, Elastic = 1, Clamped = 2 }
        public enum ScrollbarVisibility { Permanent = 0, AutoHide = 1, AutoHideAndExpandViewport = 2 }
        [Serializable] public class ScrollRectEvent : UnityEvent<Vector2> { }
        private Scrollbar m_HScroll, m_VScroll;
        private Vector2 m_PrevPosition = new Vector2(float.NaN, float.NaN);
        private bool m_Updating;

        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public MovementType movementType { get; set; } = MovementType.Elastic;
        public float elasticity { get; set; } = 0.1f;
        public bool inertia { get; set; } = true;
        public float decelerationRate { get; set; } = 0.135f;
        public float scrollSensitivity { get; set; } = 1f;
        public Vector2 velocity { get; set; }
        public ScrollbarVisibility horizontalScrollbarVisibility { get; set; }
        public ScrollbarVisibility verticalScrollbarVisibility { get; set; }
        public float horizontalScrollbarSpacing { get; set; }
        public float verticalScrollbarSpacing { get; set; }
        public ScrollRectEvent onValueChanged { get; set; } = new ScrollRectEvent();
        public RectTransform viewRect => viewport != null ? viewport : (RectTransform)transform;
        public Scrollbar horizontalScrollbar
        {
            get => m_HScroll;
            set { if (m_HScroll) m_HScroll.onValueChanged.RemoveListener(SetHorizontalFromBar); m_HScroll = value; if (m_HScroll) m_HScroll.onValueChanged.AddListener(SetHorizontalFromBar); }
        }
        public Scrollbar verticalScrollbar
        {
            get => m_VScroll;
            set { if (m_VScroll) m_VScroll.onValueChanged.RemoveListener(SetVerticalFromBar); m_VScroll = value; if (m_VScroll) m_VScroll.onValueChanged.AddListener(SetVerticalFromBar); }
        }
        private void SetHorizontalFromBar(float v) { if (!m_Updating) horizontalNormalizedPosition = v; }
        private void SetVerticalFromBar(float v) { if (!m_Updating) verticalNormalizedPosition = v; }

        // Content and view extents in the viewport's local space (content assumed unrotated and unscaled relative to it).
        private void Extents(int axis, out float contentMin, out float contentSize, out float viewMin, out float viewSize)
        {
            Rect vr = viewRect.rect;
            viewMin = vr.min[axis]; viewSize = vr.size[axis];
            if (content == null) { contentMin = viewMin; contentSize = viewSize; return; }
            Vector3 local = viewRect.InverseTransformPoint(content.position);
            Rect cr = content.rect;
            contentMin = local[axis] + cr.min[axis]; contentSize = cr.size[axis];
        }
        private float GetNormalized(int axis)
        {
            Extents(axis, out float cMin, out float cSize, out float vMin, out float vSize);
            if (cSize <= vSize + 0.001f) return (vMin > cMin) ? 1f : 0f;
            return (vMin - cMin) / (cSize - vSize);
        }
        private void SetNormalized(float value, int axis)
        {
            if (content == null) return;
            Extents(axis, out float cMin, out float cSize, out float vMin, out float vSize);
            float hidden = cSize - vSize;
            float newMin = vMin - value * hidden;
            float offset = newMin - cMin;
            if (Mathf.Abs(offset) < 0.0001f) return;
            Vector2 ap = content.anchoredPosition; ap[axis] += offset;
            content.anchoredPosition = ap;
            UpdateBarsAndNotify();
        }
        public float horizontalNormalizedPosition { get => GetNormalized(0); set => SetNormalized(value, 0); }
        public float verticalNormalizedPosition { get => GetNormalized(1); set => SetNormalized(value, 1); }
        public Vector2 normalizedPosition { get => new Vector2(horizontalNormalizedPosition, verticalNormalizedPosition); set { SetNormalized(value.x, 0); SetNormalized(value.y, 1); } }
        public void StopMovement() => velocity = Vector2.zero;

        private void Clamp()
        {
            if (movementType != MovementType.Clamped && movementType != MovementType.Elastic || content == null) return;
            for (int axis = 0; axis < 2; axis++)
            {
                Extents(axis, out float cMin, out float cSize, out float vMin, out float vSize);
                float lo, hi;
                if (cSize <= vSize) { lo = hi = vMin + (vSize - cSize) * (axis == 1 ? 1f : 0f); }
                else { lo = vMin - (cSize - vSize); hi = vMin; }
                float clamped = Mathf.Clamp(cMin, lo, hi);
                if (Mathf.Abs(clamped - cMin) > 0.0001f) { Vector2 ap = content.anchoredPosition; ap[axis] += clamped - cMin; content.anchoredPosition = ap; }
            }
        }

        public virtual void OnScroll(PointerEventData data)
        {
            if (!IsActive() || content == null) return;
            Vector2 delta = data.scrollDelta;
            delta.y *= -1f;
            if (vertical && !horizontal) { if (Mathf.Abs(delta.x) > Mathf.Abs(delta.y)) delta.y = delta.x; delta.x = 0f; }
            if (horizontal && !vertical) { if (Mathf.Abs(delta.y) > Mathf.Abs(delta.x)) delta.x = delta.y; delta.y = 0f; }
            Vector2 position = content.anchoredPosition + delta * scrollSensitivity;
            if (!horizontal) position.x = content.anchoredPosition.x;
            if (!vertical) position.y = content.anchoredPosition.y;
            content.anchoredPosition = position;
            Clamp();
            UpdateBarsAndNotify();
        }

        private void UpdateBarsAndNotify()
        {
            m_Updating = true;
            try
            {
                Vector2 n = normalizedPosition;
                if (m_HScroll) m_HScroll.value = n.x;
                if (m_VScroll) m_VScroll.value = n.y;
                if (n != m_PrevPosition) { m_PrevPosition = n; onValueChanged.Invoke(n); }
            }
            finally { m_Updating = false; }
        }
        protected virtual void LateUpdate()
        {
            if (content == null) return;
            if (movementType == MovementType.Clamped) Clamp();
            UpdateBarsAndNotify();
        }
        public virtual void Rebuild(CanvasUpdate executing) { }
        public virtual void LayoutComplete() { }
        public virtual void GraphicUpdateComplete() { }
    }

    public class LayoutElement : UIBehaviour, ILayoutElement, ILayoutIgnorer
    {
        public bool ignoreLayout { get; set; }
        public float minWidth { get; set; } = -1f;
        public float minHeight { get; set; } = -1f;
        public float preferredWidth { get; set; } = -1f;
        public float preferredHeight { get; set; } = -1f;
        public float flexibleWidth { get; set; } = -1f;
        public float flexibleHeight { get; set; } = -1f;
        public int layoutPriority { get; set; } = 1;
        public void CalculateLayoutInputHorizontal() { }
        public void CalculateLayoutInputVertical() { }
    }

    public class ContentSizeFitter : UIBehaviour, ILayoutSelfController
    {
        public enum FitMode { Unconstrained = 0, MinSize = 1, PreferredSize = 2 }
        public FitMode horizontalFit { get; set; }
        public FitMode verticalFit { get; set; }
        public void SetLayoutHorizontal() { }
        public void SetLayoutVertical() { }
    }

    public abstract class LayoutGroup : UIBehaviour, ILayoutElement, ILayoutGroup
    {
        public bool reverseArrangement { get; set; }
        public virtual void CalculateLayoutInputHorizontal() { }
        public virtual void CalculateLayoutInputVertical() { }
        public virtual float minWidth => 0f;
        public virtual float preferredWidth => 0f;
        public virtual float flexibleWidth => -1f;
        public virtual float minHeight => 0f;
        public virtual float preferredHeight => 0f;
        public virtual float flexibleHeight => -1f;
        public virtual int layoutPriority => 0;
        public virtual void SetLayoutHorizontal() { }
        public virtual void SetLayoutVertical() { }
    }
    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing { get; set; }
        public bool childForceExpandWidth { get; set; } = true;
        public bool childForceExpandHeight { get; set; } = true;
        public bool childControlWidth { get; set; } = true;
        public bool childControlHeight { get; set; } = true;
        public bool childScaleWidth { get; set; }
        public bool childScaleHeight { get; set; }
    }
    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { }
    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup { }
    public class GridLayoutGroup : LayoutGroup
    {
        public enum Corner { UpperLeft = 0, UpperRight = 1, LowerLeft = 2, LowerRight = 3 }
        public enum Axis { Horizontal = 0, Vertical = 1 }
        public enum Constraint { Flexible = 0, FixedColumnCount = 1, FixedRowCount = 2 }
        public Vector2 cellSize { get; set; } = new Vector2(100f, 100f);
        public Vector2 spacing { get; set; }
        public Corner startCorner { get; set; }
        public Axis startAxis { get; set; }
        public Constraint constraint { get; set; }
        public int constraintCount { get; set; } = 2;
    }

    public static class LayoutRebuilder
    {
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot) { }
        public static void MarkLayoutForRebuild(RectTransform rect) { }
    }

    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize = 0, ScaleWithScreenSize = 1, ConstantPhysicalSize = 2 }
        public enum ScreenMatchMode { MatchWidthOrHeight = 0, Expand = 1, Shrink = 2 }
        public ScaleMode uiScaleMode { get; set; }
        public float scaleFactor { get; set; } = 1f;
        public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);
        public ScreenMatchMode screenMatchMode { get; set; }
        public float matchWidthOrHeight { get; set; }
        public float referencePixelsPerUnit { get; set; } = 100f;
        protected virtual void Update()
        {
            var canvas = GetComponent<Canvas>();
            if (canvas == null || !canvas.isRootCanvas || canvas.renderMode == RenderMode.WorldSpace) return;
            if (uiScaleMode == ScaleMode.ConstantPixelSize) canvas.scaleFactor = scaleFactor;
            else if (uiScaleMode == ScaleMode.ScaleWithScreenSize)
            {
                float lw = Mathf.Log(Screen.width / referenceResolution.x, 2), lh = Mathf.Log(Screen.height / referenceResolution.y, 2);
                float log = screenMatchMode == ScreenMatchMode.MatchWidthOrHeight ? Mathf.Lerp(lw, lh, matchWidthOrHeight)
                    : screenMatchMode == ScreenMatchMode.Expand ? Mathf.Min(lw, lh) : Mathf.Max(lw, lh);
                canvas.scaleFactor = Mathf.Pow(2, log);
            }
        }
    }

    public class GraphicRaycaster : BaseRaycaster
    {
        public enum BlockingObjects { None = 0, TwoD = 1, ThreeD = 2, All = 3 }
        public bool ignoreReversedGraphics { get; set; } = true;
        public BlockingObjects blockingObjects { get; set; }
        public override void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList)
        {
            var canvas = GetComponent<Canvas>();
            foreach (var g in EventSystem.RaycastGraphics(eventData.position))
                if (g.canvas != null && g.canvas.rootCanvas == canvas) resultAppendList.Add(new RaycastResult { gameObject = g.gameObject, module = this, screenPosition = eventData.position, depth = g.depth });
        }
    }
}
