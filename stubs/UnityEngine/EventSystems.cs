// Stand-in for UnityEngine.EventSystems: the event system with a hit test of UI rects, pointer events and ExecuteEvents.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.EventSystems
{
    /// <summary>
    /// Hit-tests the screen rects of enabled raycast-target graphics and turns the host's left
    /// mouse button into pointer down, up, click and drag events, which ExecuteEvents delivers to
    /// handler components. A press keeps its PointerEventData in m_press; later frames that move
    /// the pointer update it and drive dragging, and the release clears it before sending up, click
    /// and end-drag. Input is read directly here, with no input modules as the engine has.
    /// </summary>
    public interface IEventSystemHandler { }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData eventData); }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface ISubmitHandler : IEventSystemHandler { void OnSubmit(BaseEventData eventData); }
    public interface IBeginDragHandler : IEventSystemHandler { void OnBeginDrag(PointerEventData eventData); }
    public interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData eventData); }
    public interface IEndDragHandler : IEventSystemHandler { void OnEndDrag(PointerEventData eventData); }

    public class UIBehaviour : MonoBehaviour
    {
        protected virtual void Awake() { }
        protected virtual void OnEnable() { }
        protected virtual void Start() { }
        protected virtual void OnDisable() { }
        protected virtual void OnDestroy() { }
        protected virtual void OnRectTransformDimensionsChange() { }
    }

    public class BaseEventData
    {
        public BaseEventData(EventSystem eventSystem) { }
    }

    public class PointerEventData : BaseEventData
    {
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }

        public Vector2 position { get; set; }
        public Vector2 delta { get; set; }
        public RaycastResult pointerCurrentRaycast { get; set; }
        internal GameObject pointerPress, pointerDrag;
        internal bool dragging;
    }

    public struct RaycastResult
    {
        public GameObject gameObject;
    }

    public static class ExecuteEvents
    {
        public delegate void EventFunction<T1>(T1 handler, BaseEventData eventData);

        public static readonly EventFunction<IPointerDownHandler> pointerDownHandler = (h, e) => h.OnPointerDown((PointerEventData)e);
        public static readonly EventFunction<IPointerUpHandler> pointerUpHandler = (h, e) => h.OnPointerUp((PointerEventData)e);
        public static readonly EventFunction<IPointerClickHandler> pointerClickHandler = (h, e) => h.OnPointerClick((PointerEventData)e);
        public static readonly EventFunction<ISubmitHandler> submitHandler = (h, e) => h.OnSubmit(e);
        internal static readonly EventFunction<IBeginDragHandler> beginDragHandler = (h, e) => h.OnBeginDrag((PointerEventData)e);
        internal static readonly EventFunction<IDragHandler> dragHandler = (h, e) => h.OnDrag((PointerEventData)e);
        internal static readonly EventFunction<IEndDragHandler> endDragHandler = (h, e) => h.OnEndDrag((PointerEventData)e);

        /// <summary>Calls the function on each active, enabled component of the target that handles T.</summary>
        public static bool Execute<T>(GameObject target, BaseEventData eventData, EventFunction<T> functor) where T : IEventSystemHandler
        {
            if (!target || !target.activeInHierarchy) return false;
            var handlers = target.GetComponents<T>().Where(h => !(h is Behaviour b) || b.enabled).ToList();
            foreach (var h in handlers) functor(h, eventData);
            return handlers.Count > 0;
        }

        /// <summary>The first object from the target up its parents that handles T.</summary>
        internal static GameObject GetEventHandler<T>(GameObject target) where T : IEventSystemHandler
        {
            for (var t = target ? target.transform : null; t != null; t = t.parent)
                if (t.gameObject.GetComponents<T>().Any(h => !(h is Behaviour b) || b.enabled)) return t.gameObject;
            return null;
        }

        internal static GameObject ExecuteHierarchy<T>(GameObject root, BaseEventData eventData, EventFunction<T> callbackFunction) where T : IEventSystemHandler
        {
            var handler = GetEventHandler<T>(root);
            Execute(handler, eventData, callbackFunction);
            return handler;
        }
    }

    /// <summary>Hit-tests the UI rects under a screen point and turns the host's mouse input into pointer and drag events.</summary>
    public class EventSystem : UIBehaviour
    {
        private static EventSystem s_current;
        private PointerEventData m_press;

        public static EventSystem current
        {
            get { return s_current ? s_current : null; }
            set { s_current = value; }
        }

        protected override void OnEnable()
        {
            if (!s_current) s_current = this;
        }

        protected override void OnDisable()
        {
            if (s_current == this) s_current = null;
        }

        /// <summary>Every raycast-target graphic whose rect holds the point, the one drawn last (topmost) first.</summary>
        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults)
        {
            raycastResults.Clear();
            var hits = new List<GameObject>();
            foreach (var root in Engine.SceneRoots().ToList())
                foreach (var g in root.GetComponentsInChildren<UI.Graphic>())
                    if (g.enabled && g.raycastTarget && ScreenRect(g.rectTransform).Contains(eventData.position)) hits.Add(g.gameObject);
            // Topmost is taken to be the last graphic met in scene-root and hierarchy order,
            // whereas the engine's raycasters sort by canvas sorting order and depth.
            hits.Reverse();
            foreach (var hit in hits) raycastResults.Add(new RaycastResult { gameObject = hit });
        }

        private static Rect ScreenRect(RectTransform rt)
        {
            var r = rt.rect;
            var s = rt.lossyScale;
            var p = rt.position;
            // Only position, rect and lossy scale are used, so a rotated rect is tested as if it
            // were unrotated, which the engine's hit test does not do.
            return new Rect(p.x + r.x * s.x, p.y + r.y * s.y, r.width * s.x, r.height * s.y);
        }

        protected virtual void Update()
        {
            if (s_current != this) return;
            var position = (Vector2)Input.mousePosition;
            if (Input.GetMouseButtonDown(0))
            {
                var data = new PointerEventData(this) { position = position };
                data.pointerCurrentRaycast = Hit(data);
                data.pointerPress = ExecuteEvents.ExecuteHierarchy(data.pointerCurrentRaycast.gameObject, data, ExecuteEvents.pointerDownHandler)
                                    ?? ExecuteEvents.GetEventHandler<IPointerClickHandler>(data.pointerCurrentRaycast.gameObject);
                data.pointerDrag = ExecuteEvents.GetEventHandler<IDragHandler>(data.pointerCurrentRaycast.gameObject);
                m_press = data;
            }
            else if (m_press != null && Input.GetMouseButton(0) && position != m_press.position)
            {
                m_press.delta = position - m_press.position;
                m_press.position = position;
                m_press.pointerCurrentRaycast = Hit(m_press);
                // Dragging begins on the first frame the pointer moves at all, with none of the
                // pixel drag threshold that the engine's input module waits for.
                if (m_press.pointerDrag != null && !m_press.dragging)
                {
                    m_press.dragging = true;
                    ExecuteEvents.Execute(m_press.pointerDrag, m_press, ExecuteEvents.beginDragHandler);
                }
                if (m_press.dragging) ExecuteEvents.Execute(m_press.pointerDrag, m_press, ExecuteEvents.dragHandler);
            }
            else if (m_press != null && !Input.GetMouseButton(0))
            {
                var data = m_press;
                m_press = null;
                data.position = position;
                data.pointerCurrentRaycast = Hit(data);
                ExecuteEvents.Execute(data.pointerPress, data, ExecuteEvents.pointerUpHandler);
                var clickHandler = ExecuteEvents.GetEventHandler<IPointerClickHandler>(data.pointerCurrentRaycast.gameObject);
                if (clickHandler != null && clickHandler == data.pointerPress && !data.dragging)
                    ExecuteEvents.Execute(clickHandler, data, ExecuteEvents.pointerClickHandler);
                if (data.dragging) ExecuteEvents.Execute(data.pointerDrag, data, ExecuteEvents.endDragHandler);
            }
        }

        private RaycastResult Hit(PointerEventData data)
        {
            var results = new List<RaycastResult>();
            RaycastAll(data, results);
            return results.FirstOrDefault();
        }
    }
}
