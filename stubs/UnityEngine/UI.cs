// Stand-in for Unity UI (uGUI): Canvas, CanvasGroup, CanvasRenderer, RectTransformUtility, Graphic/Image/RawImage, Selectable/Button/Scrollbar/ScrollRect, layout components and the EventSystem.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay = 0, ScreenSpaceCamera = 1, WorldSpace = 2 }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; } = RenderMode.ScreenSpaceOverlay;
        public Camera worldCamera { get; set; }
        public float scaleFactor { get; set; } = 1f;
        public int sortingOrder { get; set; }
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
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
        public bool ignoreParentGroups { get; set; }
    }

    public sealed class CanvasRenderer : Component
    {
        private float m_Alpha = 1f;
        public float GetAlpha() => m_Alpha;
        public void SetAlpha(float alpha) => m_Alpha = alpha;
    }

    public sealed class RectTransformUtility
    {
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint)
            => cam == null ? new Vector2(worldPoint.x, worldPoint.y) : (Vector2)cam.WorldToScreenPoint(worldPoint);
        /// <summary>
        /// The point is tested against the axis-aligned box between the projected bottom-left and
        /// top-right corners, so a rotated rect counts as its bounding box. Unity maps the point
        /// onto the rect's plane and tests the local rect.
        /// </summary>
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            if (rect == null) return false;
            var corners = new Vector3[4];
            rect.GetWorldCorners(corners);
            Vector2 a = WorldToScreenPoint(cam, corners[0]), b = WorldToScreenPoint(cam, corners[2]);
            return screenPoint.x >= Mathf.Min(a.x, b.x) && screenPoint.x <= Mathf.Max(a.x, b.x) && screenPoint.y >= Mathf.Min(a.y, b.y) && screenPoint.y <= Mathf.Max(a.y, b.y);
        }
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
        protected virtual void OnTransformParentChanged() { }
        public virtual bool IsActive() => isActiveAndEnabled;
    }

    public interface IEventSystemHandler { }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData eventData); }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IScrollHandler : IEventSystemHandler { void OnScroll(PointerEventData eventData); }
    public interface ISelectHandler : IEventSystemHandler { void OnSelect(BaseEventData eventData); }
    public interface IDeselectHandler : IEventSystemHandler { void OnDeselect(BaseEventData eventData); }
    public interface IMoveHandler : IEventSystemHandler { void OnMove(AxisEventData eventData); }
    public interface ISubmitHandler : IEventSystemHandler { void OnSubmit(BaseEventData eventData); }
    public interface ICancelHandler : IEventSystemHandler { void OnCancel(BaseEventData eventData); }

    public enum MoveDirection { Left = 0, Up = 1, Right = 2, Down = 3, None = 4 }

    public abstract class AbstractEventData
    {
    }
    public class BaseEventData : AbstractEventData
    {
        private readonly EventSystem m_EventSystem;
        public BaseEventData(EventSystem eventSystem) { m_EventSystem = eventSystem; }
        public GameObject selectedObject { get => m_EventSystem ? m_EventSystem.currentSelectedGameObject : null; set { if (m_EventSystem) m_EventSystem.SetSelectedGameObject(value, this); } }
    }
    public class AxisEventData : BaseEventData
    {
        public AxisEventData(EventSystem eventSystem) : base(eventSystem) { }
        public MoveDirection moveDir { get; set; }
    }
    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left = 0, Right = 1, Middle = 2 }
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
        public int pointerId { get; set; } = -1;
        public Vector2 position { get; set; }
        public Vector2 pressPosition { get; set; }
        public Vector2 scrollDelta { get; set; }
        public InputButton button { get; set; }
    }

    public static class ExecuteEvents
    {
        public delegate void EventFunction<T1>(T1 handler, BaseEventData eventData);
        public static EventFunction<IPointerClickHandler> pointerClickHandler => (h, d) => h.OnPointerClick((PointerEventData)d);
        public static EventFunction<IPointerDownHandler> pointerDownHandler => (h, d) => h.OnPointerDown((PointerEventData)d);
        public static EventFunction<IPointerUpHandler> pointerUpHandler => (h, d) => h.OnPointerUp((PointerEventData)d);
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
        public bool alreadySelecting { get; private set; }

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

        /// <summary>
        /// Hits are ordered by root canvas sortingOrder, then hierarchy depth, then registration
        /// order. Unity's GraphicRaycaster sorts by the graphics' draw depth and applies raycast
        /// filters such as masks and alpha thresholds.
        /// </summary>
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

        /// <summary>
        /// EventSystem acts as its own input module. It handles only the left button, the wheel and
        /// Enter/Escape, and never sends pointer enter/exit, drag or move events. In Unity a
        /// separate input module sends all of these.
        /// </summary>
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

    [RequireComponent(typeof(RectTransform))]
    public abstract class Graphic : UIBehaviour, ICanvasElement
    {
        internal static readonly List<Graphic> s_All = new List<Graphic>();
        private Color m_Color = Color.white;
        private CanvasRenderer m_CanvasRenderer;
        public virtual Color color { get => m_Color; set => m_Color = value; }
        public virtual bool raycastTarget { get; set; } = true;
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
        /// <summary>
        /// The count is the number of transform levels up to the root, so siblings share a depth.
        /// Unity's Graphic.depth is the canvas renderer's absolute draw order.
        /// </summary>
        public int depth { get { int d = 0; for (Transform t = transform; t != null; t = t.parent) d++; return d; } }
        internal override void OnRegistered() => s_All.Add(this);
        internal override void OnUnregistered() => s_All.Remove(this);
        protected override void Awake() { base.Awake(); if (GetComponent<CanvasRenderer>() == null) gameObject.AddComponent<CanvasRenderer>(); }
        /// <summary>
        /// Nothing is rebuilt and no mesh or material is produced. Unity regenerates the graphic's
        /// geometry and material here.
        /// </summary>
        public virtual void Rebuild(CanvasUpdate update) { }
        /// <summary>
        /// Only the rect is tested. ICanvasRaycastFilter components, such as RectMask2D or an Image
        /// alpha threshold, are not consulted, whereas Unity's Graphic.Raycast consults them.
        /// </summary>
        public virtual bool Raycast(Vector2 sp, Camera eventCamera) => RaycastContains(sp);
        internal bool RaycastContains(Vector2 screen)
        {
            var rt = rectTransform;
            if (rt == null) return false;
            var c = canvas;
            Camera cam = c != null && c.rootCanvas.renderMode != RenderMode.ScreenSpaceOverlay ? c.rootCanvas.worldCamera : null;
            return RectTransformUtility.RectangleContainsScreenPoint(rt, screen, cam);
        }
    }

    public abstract class MaskableGraphic : Graphic, IMaskable, IClippable
    {
        public virtual void RecalculateMasking() { }
        public virtual void RecalculateClipping() { }
    }

    public class Image : MaskableGraphic, ILayoutElement
    {
        public Sprite sprite { get; set; }
        public Sprite overrideSprite { get => m_Override ?? sprite; set => m_Override = value; }
        private Sprite m_Override;
        public virtual void CalculateLayoutInputHorizontal() { }
        public virtual void CalculateLayoutInputVertical() { }
        public virtual float minWidth => 0f;
        /// <summary>
        /// The value is the sprite rect width in raw pixels. Unity divides it by the image's pixels
        /// per unit, which is the sprite's value over the canvas reference.
        /// </summary>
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
    }

    /// <summary>
    /// This component neither clips nor filters raycasts, so children outside its rect still
    /// receive clicks. Unity's RectMask2D clips them.
    /// </summary>
    public class RectMask2D : UIBehaviour
    {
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
        internal static readonly List<Selectable> s_Selectables = new List<Selectable>();
        private bool m_Interactable = true;
        private bool m_PointerInside, m_PointerDown, m_HasSelection;

        public static Selectable[] allSelectablesArray => s_Selectables.Where(s => s.isActiveAndEnabled).ToArray();

        public Navigation navigation { get; set; } = Navigation.defaultNavigation;
        /// <summary>
        /// transition and targetGraphic are stored but never applied, so no colour tint, sprite
        /// swap or animation happens. Unity updates the target graphic on each state change.
        /// </summary>
        public Transition transition { get; set; } = Transition.ColorTint;
        public Graphic targetGraphic { get; set; }
        public bool interactable { get => m_Interactable; set { m_Interactable = value; if (!value && EventSystem.current && EventSystem.current.currentSelectedGameObject == gameObject) EventSystem.current.SetSelectedGameObject(null); } }

        protected override void Awake() { base.Awake(); if (targetGraphic == null) targetGraphic = GetComponent<Graphic>(); }
        protected override void OnEnable() { base.OnEnable(); if (!s_Selectables.Contains(this)) s_Selectables.Add(this); }
        protected override void OnDisable() { s_Selectables.Remove(this); m_PointerDown = m_PointerInside = false; base.OnDisable(); }

        public virtual bool IsInteractable()
        {
            if (!m_Interactable) return false;
            foreach (var g in GetComponentsInParent<CanvasGroup>(false)) { if (g.enabled && !g.interactable) return false; if (g.ignoreParentGroups) break; }
            return true;
        }
        private Selectable Explicit(Func<Navigation, Selectable> pick, Vector3 dir)
        {
            if (navigation.mode == Navigation.Mode.Explicit) return pick(navigation);
            if ((navigation.mode & (dir.x != 0 ? Navigation.Mode.Horizontal : Navigation.Mode.Vertical)) == 0) return null;
            return FindSelectable(transform.rotation * dir);
        }
        /// <summary>
        /// Candidates are scored from transform positions. Unity measures from points on the edges
        /// of the rects.
        /// </summary>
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

    public class Scrollbar : Selectable, IScrollHandler
    {
        public enum Direction { LeftToRight = 0, RightToLeft = 1, BottomToTop = 2, TopToBottom = 3 }
        [Serializable] public class ScrollEvent : UnityEvent<float> { }
        private float m_Value;
        /// <summary>
        /// handleRect is never moved or resized when value changes, and there is no size. Unity
        /// positions and sizes the handle from value and size.
        /// </summary>
        public RectTransform handleRect { get; set; }
        public Direction direction { get; set; }
        public int numberOfSteps { get; set; }
        public ScrollEvent onValueChanged { get; set; } = new ScrollEvent();
        public float value
        {
            get { float v = m_Value; if (numberOfSteps > 1) v = Mathf.Round(v * (numberOfSteps - 1)) / (numberOfSteps - 1); return v; }
            set => Set(value, true);
        }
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
        [Serializable] public class ScrollRectEvent : UnityEvent<Vector2> { }
        private Scrollbar m_HScroll, m_VScroll;
        private Vector2 m_PrevPosition = new Vector2(float.NaN, float.NaN);
        private bool m_Updating;

        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public MovementType movementType { get; set; } = MovementType.Elastic;
        public bool inertia { get; set; } = true;
        public float scrollSensitivity { get; set; } = 1f;
        public ScrollRectEvent onValueChanged { get; set; } = new ScrollRectEvent();
        public RectTransform viewRect => viewport != null ? viewport : (RectTransform)transform;
        public Scrollbar verticalScrollbar
        {
            get => m_VScroll;
            set { if (m_VScroll) m_VScroll.onValueChanged.RemoveListener(SetVerticalFromBar); m_VScroll = value; if (m_VScroll) m_VScroll.onValueChanged.AddListener(SetVerticalFromBar); }
        }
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

        /// <summary>
        /// Elastic content is clamped at once, the same as Clamped. Unity lets elastic content
        /// overshoot and eases it back over time using its elasticity.
        /// </summary>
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

        /// <summary>
        /// Scrolling is the only way content moves here, since there is no drag handling and
        /// inertia has no effect. Unity's ScrollRect also scrolls by dragging and keeps the
        /// velocity after release.
        /// </summary>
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
        /// <summary>
        /// Unity also runs elastic and inertial motion in LateUpdate. Here LateUpdate only
        /// re-clamps Clamped content and refreshes the bars and listeners.
        /// </summary>
        protected virtual void LateUpdate()
        {
            if (content == null) return;
            if (movementType == MovementType.Clamped) Clamp();
            UpdateBarsAndNotify();
        }
        public virtual void Rebuild(CanvasUpdate executing) { }
    }
}
