// Stand-in for the Unity Input System package (not the package): mouse and keyboard driven by the host.
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public abstract class InputControl
    {
    }

    public abstract class InputControl<TValue> : InputControl where TValue : struct
    {
        public abstract TValue ReadValue();
    }

    public abstract class Pointer
    {
        public Vector2Control position { get; } = new Vector2Control();
        public DeltaControl delta { get; } = new DeltaControl();
    }

    public sealed class Mouse : Pointer
    {
        private Vector2 pendingPosition;
        private bool positionMoved;
        private Vector2 pendingScroll;

        /// <summary>
        /// This is always the same instance and never null, whereas in Unity's Input System
        /// Mouse.current is null when no mouse is present.
        /// </summary>
        public static Mouse current { get; } = new Mouse();

        public ButtonControl leftButton { get; } = new ButtonControl();
        public ButtonControl rightButton { get; } = new ButtonControl();
        public ButtonControl middleButton { get; } = new ButtonControl();
        public DeltaControl scroll { get; } = new DeltaControl();

        internal void QueueMove(Vector2 to)
        {
            pendingPosition = to;
            positionMoved = true;
        }

        internal void QueueScroll(Vector2 amount)
        {
            pendingScroll += amount;
        }

        internal void BeginFrame()
        {
            delta.value = positionMoved ? pendingPosition - position.value : Vector2.zero;
            if (positionMoved) position.value = pendingPosition;
            positionMoved = false;
            scroll.value = pendingScroll;
            pendingScroll = Vector2.zero;
            leftButton.BeginFrame();
            rightButton.BeginFrame();
            middleButton.BeginFrame();
        }

        internal void ResetState()
        {
            positionMoved = false;
            pendingScroll = Vector2.zero;
            position.value = Vector2.zero;
            delta.value = Vector2.zero;
            scroll.value = Vector2.zero;
            leftButton.ResetState();
            rightButton.ResetState();
            middleButton.ResetState();
        }
    }

    public sealed class Keyboard
    {
        private readonly List<KeyControl> keys = new List<KeyControl>();

        public static Keyboard current { get; } = new Keyboard();

        /// <summary>
        /// Only these four keys exist here, whereas Unity's Keyboard has a control for every key.
        /// </summary>
        private Keyboard()
        {
            enterKey = Add();
            escapeKey = Add();
            spaceKey = Add();
            hKey = Add();
        }

        private KeyControl Add()
        {
            KeyControl key = new KeyControl();
            keys.Add(key);
            return key;
        }

        public AnyKeyControl anyKey { get; } = new AnyKeyControl();
        public KeyControl enterKey { get; }
        public KeyControl escapeKey { get; }
        public KeyControl spaceKey { get; }
        public KeyControl hKey { get; }

        internal void BeginFrame()
        {
            bool wasAny = anyKey.isPressed;
            bool pressedAny = false;
            bool releasedAny = false;
            foreach (KeyControl key in keys)
            {
                key.BeginFrame();
                pressedAny |= key.wasPressedThisFrame;
                releasedAny |= key.wasReleasedThisFrame;
            }
            bool anyNow = keys.Exists(k => k.isPressed);
            anyKey.Set(anyNow, pressedAny && !wasAny, releasedAny && !anyNow);
            anyKey.BeginFrame();
        }

        internal void ResetState()
        {
            foreach (KeyControl key in keys) key.ResetState();
            anyKey.ResetState();
        }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl : InputControl<float>
    {
        private readonly List<bool> pending = new List<bool>();

        public bool isPressed { get; private set; }
        public bool wasPressedThisFrame { get; private set; }
        public bool wasReleasedThisFrame { get; private set; }

        /// <summary>
        /// This reports just 1 or 0 from isPressed, whereas Unity reads the button's actual value,
        /// which can fall between the two for analog buttons.
        /// </summary>
        public override float ReadValue()
        {
            return isPressed ? 1f : 0f;
        }

        internal void Queue(bool press)
        {
            pending.Add(press);
        }

        internal void Set(bool pressed, bool pressedThisFrame, bool releasedThisFrame)
        {
            pending.Clear();
            isPressed = pressed;
            wasPressedThisFrame = pressedThisFrame;
            wasReleasedThisFrame = releasedThisFrame;
            settled = true;
        }

        private bool settled;

        internal void BeginFrame()
        {
            if (settled)
            {
                settled = false;
                return;
            }
            wasPressedThisFrame = false;
            wasReleasedThisFrame = false;
            foreach (bool press in pending)
            {
                if (press && !isPressed) wasPressedThisFrame = true;
                if (!press && isPressed) wasReleasedThisFrame = true;
                isPressed = press;
            }
            pending.Clear();
        }

        internal void ResetState()
        {
            pending.Clear();
            isPressed = false;
            wasPressedThisFrame = false;
            wasReleasedThisFrame = false;
            settled = false;
        }
    }

    public class KeyControl : ButtonControl
    {
    }

    public class AnyKeyControl : ButtonControl
    {
    }

    public class Vector2Control : InputControl<Vector2>
    {
        internal Vector2 value;

        public override Vector2 ReadValue()
        {
            return value;
        }
    }

    public class DeltaControl : Vector2Control
    {
    }
}

namespace UnityEngine.InputSystem.UI
{
    /// <summary>
    /// The body is empty, so unlike the Input System's module, this component sends no pointer or
    /// navigation events to the UI.
    /// </summary>
    internal class InputSystemUIInputModule : MonoBehaviour
    {
    }
}
