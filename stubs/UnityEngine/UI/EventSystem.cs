// Stand-in for the Unity engine (not the engine): the event system that hit-tests UI graphics under the host's pointer and sends pointer events.
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.UI;

namespace UnityEngine.EventSystems
{
    public enum EventTriggerType
    {
        PointerEnter = 0,
        PointerExit = 1,
        PointerDown = 2,
        PointerUp = 3,
        PointerClick = 4,
        Drag = 5,
        Drop = 6,
        Scroll = 7,
        UpdateSelected = 8,
        Select = 9,
        Deselect = 10,
        Move = 11,
        InitializePotentialDrag = 12,
        BeginDrag = 13,
        EndDrag = 14,
        Submit = 15,
        Cancel = 16
    }

    internal interface IUIReceiver
    {
        bool Accepts(EventTriggerType type);

        void Receive(EventTriggerType type, BaseEventData data);
    }

    public abstract class AbstractEventData
    {
        private bool usedFlag;

        public virtual void Reset()
        {
            usedFlag = false;
        }
    }

    public class BaseEventData : AbstractEventData
    {
        internal readonly EventSystem eventSystem;

        internal BaseEventData(EventSystem eventSystem)
        {
            this.eventSystem = eventSystem;
        }
    }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton
        {
            Left = 0,
            Right = 1,
            Middle = 2
        }

        internal GameObject rawPointerPress;
        internal GameObject pointerClick;
        internal GameObject pointerDrag;
        internal GameObject lastPress;
        internal Vector2 pressPosition;
        internal Vector2 scrollDelta;
        internal float clickTime;
        internal bool eligibleForClick;
        internal bool dragging;
        internal bool useDragThreshold = true;

        public PointerEventData(EventSystem eventSystem) : base(eventSystem)
        {
        }

        public Vector2 position { get; set; }

        internal Vector2 delta { get; set; }

        public InputButton button { get; set; }

        internal RaycastResult pointerCurrentRaycast { get; set; }

        internal GameObject pointerEnter { get; set; }

        internal GameObject pointerPress { get; set; }

        internal int clickCount { get; set; }
    }

    public struct RaycastResult
    {
        public GameObject gameObject { get; set; }

        public BaseRaycaster module;
        internal float distance;
        internal int index;
        internal Vector2 screenPosition;
    }

    public abstract class BaseRaycaster : MonoBehaviour
    {
    }

    public class EventTrigger : MonoBehaviour, IUIReceiver
    {
        [Serializable]
        public class TriggerEvent : UnityEvent<BaseEventData>
        {
        }

        [Serializable]
        public class Entry
        {
            public EventTriggerType eventID = EventTriggerType.PointerClick;
            public TriggerEvent callback = new TriggerEvent();
        }

        private List<Entry> entries;

        public List<Entry> triggers
        {
            get { return entries ??= new List<Entry>(); }
            set { entries = value; }
        }

        // Listeners added from code are not copied by Instantiate, as in Unity.
        internal override Object CloneObject()
        {
            EventTrigger copy = (EventTrigger)base.CloneObject();
            copy.entries = entries?.ConvertAll(e => new Entry { eventID = e.eventID });
            return copy;
        }

        bool IUIReceiver.Accepts(EventTriggerType type)
        {
            return true;
        }

        void IUIReceiver.Receive(EventTriggerType type, BaseEventData data)
        {
            List<Entry> list = triggers;
            for (int i = 0, count = list.Count; i < count; i++)
            {
                Entry entry = list[i];
                if (entry.eventID == type && entry.callback != null) entry.callback.Invoke(data);
            }
        }
    }

    public class EventSystem : MonoBehaviour
    {
        /// <summary>
        /// Fixed at 10 pixels here. Unity exposes the same default as the event system's adjustable
        /// pixel drag threshold.
        /// </summary>
        private const float DragThreshold = 10f;
        private const float DoubleClickTime = 0.3f;

        private static readonly List<EventSystem> enabledSystems = new List<EventSystem>();

        private sealed class ButtonState
        {
            public PointerEventData data;
            public ButtonControl control;
        }

        private struct Hit
        {
            public Graphic graphic;
            public BaseRaycaster module;
            public bool screenSpace;
            public int sortingOrder;
            public float distance;
            public int depth;
        }

        private readonly List<GameObject> hovered = new List<GameObject>();
        private readonly List<RaycastResult> hits = new List<RaycastResult>();
        private ButtonState[] buttons;
        private Vector2 lastPosition;
        private bool selecting;
        internal GameObject selected;

        public static EventSystem current
        {
            get { return enabledSystems.Count > 0 ? enabledSystems[0] : null; }
        }

        /// <summary>
        /// Unity appends a newly enabled event system to its list, so the earliest enabled one
        /// stays current. This stub moves it to the front, so the most recently enabled one becomes
        /// current.
        /// </summary>
        internal override void OnEnabledInternal()
        {
            enabledSystems.Remove(this);
            enabledSystems.Insert(0, this);
        }

        internal override void OnDisabledInternal()
        {
            enabledSystems.Remove(this);
        }

        /// <summary>
        /// In Unity this asks the current input module about the pointer state from its last
        /// processing. This stub instead raycasts afresh at the mouse position read now, with no
        /// input module involved.
        /// </summary>
        public bool IsPointerOverGameObject()
        {
            PointerEventData probe = new PointerEventData(this) { position = Mouse.current.position.ReadValue() };
            List<RaycastResult> found = new List<RaycastResult>();
            RaycastAll(probe, found);
            return found.Count > 0;
        }

        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults)
        {
            raycastResults.Clear();
            List<Hit> found = new List<Hit>();
            int depth = 0;
            // Unity collects hits only through the enabled raycasters, so a canvas without a
            // GraphicRaycaster yields none. This stub tests every raycast-target graphic in the
            // scene directly, and a raycaster only fills in the result's module when one is found.
            foreach (GameObject go in Host.AllGameObjects())
            {
                depth++;
                if (!go.activeInHierarchy) continue;
                foreach (Graphic graphic in go.GetComponents<Graphic>())
                {
                    if (TryHit(graphic, eventData.position, out Hit hit))
                    {
                        hit.depth = depth;
                        found.Add(hit);
                    }
                }
            }
            found.Sort(CompareHits);
            for (int i = 0; i < found.Count; i++)
            {
                raycastResults.Add(new RaycastResult
                {
                    gameObject = found[i].graphic.gameObject,
                    module = found[i].module,
                    distance = found[i].distance,
                    index = i,
                    screenPosition = eventData.position
                });
            }
        }

        /// <summary>
        /// Unity's comparer also weighs the event camera depth, sorting layers and render order.
        /// Here only screen space versus world space, canvas sorting order, camera distance and
        /// scene order decide.
        /// </summary>
        private static int CompareHits(Hit a, Hit b)
        {
            if (a.screenSpace != b.screenSpace) return a.screenSpace ? -1 : 1;
            if (a.screenSpace && a.sortingOrder != b.sortingOrder) return b.sortingOrder.CompareTo(a.sortingOrder);
            if (a.distance != b.distance) return a.distance.CompareTo(b.distance);
            return b.depth.CompareTo(a.depth);
        }

        private static bool TryHit(Graphic graphic, Vector2 position, out Hit hit)
        {
            hit = default;
            if (!graphic.isActiveAndEnabled || !graphic.raycastTarget) return false;
            Canvas canvas = graphic.canvas;
            RectTransform rect = graphic.rectTransform;
            if (canvas == null || rect == null) return false;
            Canvas root = canvas.rootCanvas;
            Camera camera = null;
            // Only a world-space root canvas gets a camera here. A screen-space-camera canvas is
            // hit-tested like an overlay, whereas Unity raycasts it through its world camera.
            if (root.renderMode == RenderMode.WorldSpace)
            {
                camera = root.worldCamera != null ? root.worldCamera : Camera.main;
                if (camera == null) return false;
            }
            // Unity also asks the graphic's raycast filters, such as masks and image alpha
            // thresholds, before accepting a hit. This stub checks only the rectangle and the
            // canvas groups.
            if (!RectTransformUtility.RectangleContainsScreenPoint(rect, position, camera) || !BlocksRaycasts(graphic.transform)) return false;
            hit.graphic = graphic;
            hit.screenSpace = camera == null;
            hit.sortingOrder = canvas.SortingCanvas().sortingOrder;
            if (camera != null)
            {
                hit.distance = Vector3.Dot(rect.position - camera.transform.position, camera.transform.forward);
                if (hit.distance < 0f) return false;
            }
            for (Canvas c = canvas; c != null && hit.module == null; c = c.ParentCanvas())
            {
                GraphicRaycaster raycaster = c.GetComponent<GraphicRaycaster>();
                if (raycaster != null && raycaster.isActiveAndEnabled) hit.module = raycaster;
            }
            return true;
        }

        // Canvas groups up the hierarchy can stop raycasts; a group that ignores parent groups
        // ends the search, and so does a canvas with its own sorting.
        private static bool BlocksRaycasts(Transform start)
        {
            bool ignoreParents = false;
            for (Transform t = start; t != null; t = t.parent)
            {
                if (!ignoreParents)
                {
                    foreach (CanvasGroup group in t.GetComponents<CanvasGroup>())
                    {
                        if (!group.enabled) continue;
                        if (!group.blocksRaycasts) return false;
                        ignoreParents |= group.ignoreParentGroups;
                    }
                }
                Canvas canvas = t.GetComponent<Canvas>();
                if (canvas != null && canvas.overrideSorting) break;
            }
            return true;
        }

        /// <summary>
        /// In Unity an input module does this work. Here the event system itself reads the mouse
        /// each frame and dispatches hover, press, drag, scroll and selection events.
        /// </summary>
        private void Update()
        {
            if (current != this) return;
            Mouse mouse = Mouse.current;
            if (buttons == null)
            {
                buttons = new[]
                {
                    NewButton(PointerEventData.InputButton.Left, mouse.leftButton),
                    NewButton(PointerEventData.InputButton.Right, mouse.rightButton),
                    NewButton(PointerEventData.InputButton.Middle, mouse.middleButton)
                };
                lastPosition = mouse.position.ReadValue();
            }
            Vector2 position = mouse.position.ReadValue();
            PointerEventData left = buttons[0].data;
            left.Reset();
            left.position = position;
            RaycastAll(left, hits);
            RaycastResult top = hits.Count > 0 ? hits[0] : default;
            foreach (ButtonState state in buttons)
            {
                state.data.Reset();
                state.data.position = position;
                state.data.delta = position - lastPosition;
                state.data.pointerCurrentRaycast = top;
            }
            lastPosition = position;
            UpdateHover(left, top.gameObject);
            foreach (ButtonState state in buttons)
            {
                state.data.pointerEnter = left.pointerEnter;
                if (state.control.wasPressedThisFrame) Press(state.data, top.gameObject);
                if (state.control.wasReleasedThisFrame) Release(state.data, top.gameObject);
                else if (state.control.isPressed) Drag(state.data);
            }
            Vector2 scroll = mouse.scroll.ReadValue();
            if (scroll != Vector2.zero)
            {
                left.scrollDelta = scroll;
                ExecuteHierarchy(top.gameObject, EventTriggerType.Scroll, left);
                left.scrollDelta = Vector2.zero;
            }
            UpdateSelection();
        }

        private ButtonState NewButton(PointerEventData.InputButton button, ButtonControl control)
        {
            return new ButtonState { data = new PointerEventData(this) { button = button }, control = control };
        }

        private void UpdateHover(PointerEventData data, GameObject target)
        {
            if (target == null || data.pointerEnter == null)
            {
                foreach (GameObject go in hovered.ToArray()) Execute(go, EventTriggerType.PointerExit, data);
                hovered.Clear();
                if (target == null)
                {
                    data.pointerEnter = null;
                    return;
                }
            }
            if (data.pointerEnter == target) return;
            Transform common = null;
            if (data.pointerEnter != null)
            {
                for (Transform t = data.pointerEnter.transform; t != null && common == null; t = t.parent)
                {
                    if (target.transform.IsChildOf(t)) common = t;
                }
                for (Transform t = data.pointerEnter.transform; t != null && t != common; t = t.parent)
                {
                    Execute(t.gameObject, EventTriggerType.PointerExit, data);
                    hovered.Remove(t.gameObject);
                }
            }
            data.pointerEnter = target;
            for (Transform t = target.transform; t != null && t != common; t = t.parent)
            {
                Execute(t.gameObject, EventTriggerType.PointerEnter, data);
                hovered.Add(t.gameObject);
            }
        }

        private void Press(PointerEventData data, GameObject over)
        {
            data.eligibleForClick = true;
            data.dragging = false;
            data.useDragThreshold = true;
            data.pressPosition = data.position;
            GameObject selectable = GetHandler(over, EventTriggerType.Select);
            if (selectable != selected) SetSelected(null, data);
            GameObject pressed = ExecuteHierarchy(over, EventTriggerType.PointerDown, data);
            if (pressed == null) pressed = GetHandler(over, EventTriggerType.PointerClick);
            float now = Time.unscaledTime;
            data.clickCount = pressed != null && pressed == data.lastPress && now - data.clickTime < DoubleClickTime ? data.clickCount + 1 : 1;
            data.clickTime = now;
            data.lastPress = pressed;
            data.pointerPress = pressed;
            data.rawPointerPress = over;
            data.pointerClick = GetHandler(over, EventTriggerType.PointerClick);
            data.pointerDrag = GetHandler(over, EventTriggerType.Drag);
            if (data.pointerDrag != null) Execute(data.pointerDrag, EventTriggerType.InitializePotentialDrag, data);
        }

        private void Release(PointerEventData data, GameObject over)
        {
            Execute(data.pointerPress, EventTriggerType.PointerUp, data);
            GameObject clickHandler = GetHandler(over, EventTriggerType.PointerClick);
            if (data.pointerClick != null && data.pointerClick == clickHandler && data.eligibleForClick)
                Execute(data.pointerClick, EventTriggerType.PointerClick, data);
            bool wasDragging = data.pointerDrag != null && data.dragging;
            if (wasDragging) ExecuteHierarchy(over, EventTriggerType.Drop, data);
            data.eligibleForClick = false;
            data.pointerPress = null;
            data.rawPointerPress = null;
            data.pointerClick = null;
            if (wasDragging) Execute(data.pointerDrag, EventTriggerType.EndDrag, data);
            data.dragging = false;
            data.pointerDrag = null;
        }

        private void Drag(PointerEventData data)
        {
            if (data.pointerDrag == null || data.delta == Vector2.zero) return;
            if (!data.dragging && (!data.useDragThreshold || (data.position - data.pressPosition).sqrMagnitude >= DragThreshold * DragThreshold))
            {
                Execute(data.pointerDrag, EventTriggerType.BeginDrag, data);
                data.dragging = true;
            }
            if (!data.dragging) return;
            if (data.pointerPress != data.pointerDrag)
            {
                Execute(data.pointerPress, EventTriggerType.PointerUp, data);
                data.eligibleForClick = false;
                data.pointerPress = null;
                data.rawPointerPress = null;
            }
            Execute(data.pointerDrag, EventTriggerType.Drag, data);
        }

        private void UpdateSelection()
        {
            if (selected == null) return;
            BaseEventData data = new BaseEventData(this);
            Execute(selected, EventTriggerType.UpdateSelected, data);
            // Only the Enter and Escape keys raise Submit and Cancel here, and no Move event is
            // sent. In Unity the input module maps these from its configured actions or axes.
            Keyboard keyboard = Keyboard.current;
            if (keyboard.enterKey.wasPressedThisFrame) Execute(selected, EventTriggerType.Submit, data);
            if (keyboard.escapeKey.wasPressedThisFrame) Execute(selected, EventTriggerType.Cancel, data);
        }

        internal void SetSelected(GameObject go, BaseEventData data)
        {
            if (selecting)
            {
                Debug.LogError("Attempting to select " + go + " while already selecting an object.");
                return;
            }
            if (go == selected) return;
            selecting = true;
            Execute(selected, EventTriggerType.Deselect, data);
            selected = go;
            Execute(selected, EventTriggerType.Select, data);
            selecting = false;
        }

        private static bool Receives(GameObject go, EventTriggerType type)
        {
            foreach (IUIReceiver receiver in go.GetComponents<IUIReceiver>())
            {
                if (((Behaviour)receiver).isActiveAndEnabled && receiver.Accepts(type)) return true;
            }
            return false;
        }

        private static GameObject GetHandler(GameObject go, EventTriggerType type)
        {
            if (go == null) return null;
            for (Transform t = go.transform; t != null; t = t.parent)
            {
                if (Receives(t.gameObject, type)) return t.gameObject;
            }
            return null;
        }

        private static GameObject ExecuteHierarchy(GameObject go, EventTriggerType type, BaseEventData data)
        {
            GameObject handler = GetHandler(go, type);
            Execute(handler, type, data);
            return handler;
        }

        private static void Execute(GameObject go, EventTriggerType type, BaseEventData data)
        {
            if (go == null) return;
            foreach (IUIReceiver receiver in go.GetComponents<IUIReceiver>())
            {
                if (!((Behaviour)receiver).isActiveAndEnabled || !receiver.Accepts(type)) continue;
                try
                {
                    receiver.Receive(type, data);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }
    }
}
