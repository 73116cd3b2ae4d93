// Stand-in for the Unity engine (not the engine): selectable UI controls (buttons, sliders, toggles) and the graphic raycaster.
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>
    /// Stub of Unity's selectable controls, which route pointer, click, submit and drag events to
    /// selection, a button's onClick, a toggle's isOn or a slider's value through Accepts and
    /// Receive.
    /// </summary>
    public struct ColorBlock
    {
        public Color normalColor { get; set; }

        public Color highlightedColor { get; set; }

        public Color pressedColor { get; set; }

        internal Color selectedColor { get; set; }

        internal Color disabledColor { get; set; }

        internal float colorMultiplier { get; set; }

        public float fadeDuration { get; set; }

        internal static ColorBlock defaultColorBlock
        {
            get
            {
                return new ColorBlock
                {
                    normalColor = new Color(1f, 1f, 1f, 1f),
                    highlightedColor = new Color(0.9607843f, 0.9607843f, 0.9607843f, 1f),
                    pressedColor = new Color(0.7843137f, 0.7843137f, 0.7843137f, 1f),
                    selectedColor = new Color(0.9607843f, 0.9607843f, 0.9607843f, 1f),
                    disabledColor = new Color(0.7843137f, 0.7843137f, 0.7843137f, 0.5019608f),
                    colorMultiplier = 1f,
                    fadeDuration = 0.1f
                };
            }
        }
    }

    public class Selectable : MonoBehaviour, IUIReceiver
    {
        public enum Transition
        {
            None = 0,
            ColorTint = 1,
            SpriteSwap = 2,
            Animation = 3
        }

        public bool interactable { get; set; } = true;

        public Transition transition { get; set; } = Transition.ColorTint;

        /// <summary>
        /// The stub stores colors and transition but never applies them, whereas Unity tints, swaps
        /// sprites on or animates targetGraphic as the control's state changes.
        /// </summary>
        public ColorBlock colors { get; set; } = ColorBlock.defaultColorBlock;

        public Graphic targetGraphic { get; set; }

        public virtual bool IsInteractable()
        {
            if (!interactable) return false;
            for (Transform t = transform; t != null; t = t.parent)
            {
                bool stop = false;
                foreach (CanvasGroup group in t.GetComponents<CanvasGroup>())
                {
                    if (!group.enabled) continue;
                    if (!group.interactable) return false;
                    stop |= group.ignoreParentGroups;
                }
                if (stop) break;
            }
            return true;
        }

        private void Awake()
        {
            if (targetGraphic == null) targetGraphic = GetComponent<Graphic>();
        }

        internal static bool IsLeft(BaseEventData data)
        {
            return !(data is PointerEventData pointer) || pointer.button == PointerEventData.InputButton.Left;
        }

        internal virtual bool Accepts(EventTriggerType type)
        {
            switch (type)
            {
                case EventTriggerType.PointerEnter:
                case EventTriggerType.PointerExit:
                case EventTriggerType.PointerDown:
                case EventTriggerType.PointerUp:
                case EventTriggerType.Select:
                case EventTriggerType.Deselect:
                case EventTriggerType.Move:
                    return true;
                default:
                    return false;
            }
        }

        internal virtual void Receive(EventTriggerType type, BaseEventData data)
        {
            // Unity also skips selection when navigation mode is None; this stub selects on every
            // interactable left press.
            if (type == EventTriggerType.PointerDown && IsLeft(data) && IsInteractable() && EventSystem.current != null)
                EventSystem.current.SetSelected(gameObject, data);
        }

        bool IUIReceiver.Accepts(EventTriggerType type)
        {
            return Accepts(type);
        }

        void IUIReceiver.Receive(EventTriggerType type, BaseEventData data)
        {
            Receive(type, data);
        }
    }

    public class Button : Selectable
    {
        [Serializable]
        public class ButtonClickedEvent : UnityEvent
        {
        }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

        internal override Object CloneObject()
        {
            Button copy = (Button)base.CloneObject();
            copy.onClick = new ButtonClickedEvent();
            return copy;
        }

        internal override bool Accepts(EventTriggerType type)
        {
            return type == EventTriggerType.PointerClick || type == EventTriggerType.Submit || base.Accepts(type);
        }

        internal override void Receive(EventTriggerType type, BaseEventData data)
        {
            base.Receive(type, data);
            if ((type == EventTriggerType.PointerClick && IsLeft(data)) || type == EventTriggerType.Submit)
            {
                if (isActiveAndEnabled && IsInteractable()) onClick.Invoke();
            }
        }
    }

    public class Toggle : Selectable
    {
        [Serializable]
        public class ToggleEvent : UnityEvent<bool>
        {
        }

        private bool on;

        /// <summary>
        /// Unlike Unity's Toggle, there is no ToggleGroup or checkmark graphic, so Set only stores
        /// the value and notifies.
        /// </summary>
        public ToggleEvent onValueChanged = new ToggleEvent();

        internal override Object CloneObject()
        {
            Toggle copy = (Toggle)base.CloneObject();
            copy.onValueChanged = new ToggleEvent();
            return copy;
        }

        public bool isOn
        {
            get { return on; }
            set { Set(value, true); }
        }

        public void SetIsOnWithoutNotify(bool value)
        {
            Set(value, false);
        }

        private void Set(bool value, bool notify)
        {
            if (on == value) return;
            on = value;
            if (notify) onValueChanged.Invoke(on);
        }

        internal override bool Accepts(EventTriggerType type)
        {
            return type == EventTriggerType.PointerClick || type == EventTriggerType.Submit || base.Accepts(type);
        }

        internal override void Receive(EventTriggerType type, BaseEventData data)
        {
            base.Receive(type, data);
            if ((type == EventTriggerType.PointerClick && IsLeft(data)) || type == EventTriggerType.Submit)
            {
                if (isActiveAndEnabled && IsInteractable()) isOn = !isOn;
            }
        }
    }

    [RequireComponent(typeof(RectTransform))]
    public class Slider : Selectable
    {
        [Serializable]
        public class SliderEvent : UnityEvent<float>
        {
        }

        /// <summary>
        /// With no setters for the range or wholeNumbers, the range is always 0 to 1 and values are
        /// never rounded, whereas Unity lets both be set.
        /// </summary>
        private float minimum;
        private float maximum = 1f;
        private bool whole;
        private float current;
        private RectTransform fill;
        private RectTransform handle;
        private Vector2 grabOffset;

        public SliderEvent onValueChanged { get; set; } = new SliderEvent();

        internal override Object CloneObject()
        {
            Slider copy = (Slider)base.CloneObject();
            copy.onValueChanged = new SliderEvent();
            return copy;
        }

        public RectTransform fillRect
        {
            get { return fill; }
            set { fill = value; UpdateVisuals(); }
        }

        public RectTransform handleRect
        {
            get { return handle; }
            set { handle = value; UpdateVisuals(); }
        }

        public float value
        {
            get { return whole ? Mathf.Round(current) : current; }
            set { Set(value, true); }
        }

        internal float normalizedValue
        {
            get { return minimum == maximum ? 0f : Mathf.InverseLerp(minimum, maximum, value); }
            set { this.value = Mathf.Lerp(minimum, maximum, value); }
        }

        public void SetValueWithoutNotify(float input)
        {
            Set(input, false);
        }

        private void Set(float input, bool notify)
        {
            float clamped = Mathf.Clamp(input, minimum, maximum);
            if (whole) clamped = Mathf.Round(clamped);
            if (current == clamped) return;
            current = clamped;
            UpdateVisuals();
            if (notify) onValueChanged.Invoke(clamped);
        }

        private void UpdateVisuals()
        {
            float n = normalizedValue;
            if (fill != null && fill.parent is RectTransform)
            {
                fill.anchorMin = Vector2.zero;
                fill.anchorMax = new Vector2(n, 1f);
            }
            if (handle != null && handle.parent is RectTransform)
            {
                handle.anchorMin = new Vector2(n, 0f);
                handle.anchorMax = new Vector2(n, 1f);
            }
        }

        private RectTransform TrackRect()
        {
            if (handle != null && handle.parent is RectTransform handleArea) return handleArea;
            if (fill != null && fill.parent is RectTransform fillArea) return fillArea;
            // Unity ignores clicks when neither the handle nor the fill has a parent container,
            // but this stub falls back to the slider's own rect.
            return transform as RectTransform;
        }

        private bool MayDrag(BaseEventData data)
        {
            return isActiveAndEnabled && IsInteractable() && IsLeft(data);
        }

        private void DragTo(PointerEventData pointer)
        {
            RectTransform track = TrackRect();
            if (track == null || track.rect.width <= 0f) return;
            // A null camera is passed where Unity passes the press event camera, so the mapping is
            // right only for screen-space overlay canvases.
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(track, pointer.position, null, out Vector2 local)) return;
            Rect area = track.rect;
            normalizedValue = Mathf.Clamp01((local.x - area.xMin - grabOffset.x) / area.width);
        }

        internal override bool Accepts(EventTriggerType type)
        {
            return type == EventTriggerType.Drag || type == EventTriggerType.InitializePotentialDrag || base.Accepts(type);
        }

        internal override void Receive(EventTriggerType type, BaseEventData data)
        {
            base.Receive(type, data);
            PointerEventData pointer = data as PointerEventData;
            if (pointer == null || !MayDrag(data)) return;
            if (type == EventTriggerType.InitializePotentialDrag)
            {
                pointer.useDragThreshold = false;
            }
            else if (type == EventTriggerType.PointerDown)
            {
                grabOffset = Vector2.zero;
                if (handle != null && RectTransformUtility.RectangleContainsScreenPoint(handle, pointer.position, null)
                    && RectTransformUtility.ScreenPointToLocalPointInRectangle(handle, pointer.position, null, out Vector2 onHandle))
                {
                    grabOffset = onHandle;
                }
                else
                {
                    DragTo(pointer);
                }
            }
            else if (type == EventTriggerType.Drag)
            {
                DragTo(pointer);
            }
        }
    }

    /// <summary>
    /// The body is empty, so unlike Unity's GraphicRaycaster it performs no raycasts against the
    /// canvas's graphics.
    /// </summary>
    [RequireComponent(typeof(Canvas))]
    public class GraphicRaycaster : BaseRaycaster
    {
    }
}
