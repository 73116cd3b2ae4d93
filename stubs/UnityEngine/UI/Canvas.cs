// Stand-in for the Unity engine (not the engine): canvases, canvas groups and the legacy text enums.
namespace UnityEngine
{
    public enum RenderMode
    {
        ScreenSpaceOverlay = 0,
        ScreenSpaceCamera = 1,
        WorldSpace = 2
    }

    public enum FontStyle
    {
        Normal = 0,
        Bold = 1,
        Italic = 2,
        BoldAndItalic = 3
    }

    public enum TextAnchor
    {
        UpperLeft = 0,
        UpperCenter = 1,
        UpperRight = 2,
        MiddleLeft = 3,
        MiddleCenter = 4,
        MiddleRight = 5,
        LowerLeft = 6,
        LowerCenter = 7,
        LowerRight = 8
    }

    public enum HorizontalWrapMode
    {
        Wrap = 0,
        Overflow = 1
    }

    public enum VerticalWrapMode
    {
        Truncate = 0,
        Overflow = 1
    }

    public sealed class Font : Object
    {
        internal Font()
        {
        }
    }

    public sealed class CanvasRenderer : Component
    {
    }

    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        private float scale = 1f;

        public RenderMode renderMode { get; set; }

        public int sortingOrder { get; set; }

        public bool overrideSorting { get; set; }

        /// <summary>
        /// Public in Unity but internal in this stub, so code outside the stub cannot set a
        /// world-space canvas's event camera, and hit tests for such a canvas fall back to
        /// Camera.main.
        /// </summary>
        internal Camera worldCamera { get; set; }

        public float scaleFactor
        {
            get { return isRootCanvas ? scale : rootCanvas.scaleFactor; }
            set { scale = value; }
        }

        internal bool isRootCanvas
        {
            get { return ParentCanvas() == null; }
        }

        internal Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (Canvas up = ParentCanvas(); up != null; up = up.ParentCanvas()) root = up;
                return root;
            }
        }

        internal bool IsScreenRoot
        {
            get { return isRootCanvas && renderMode != RenderMode.WorldSpace; }
        }

        internal Canvas SortingCanvas()
        {
            Canvas c = this;
            while (!c.overrideSorting)
            {
                Canvas up = c.ParentCanvas();
                if (up == null) break;
                c = up;
            }
            return c;
        }

        internal Canvas ParentCanvas()
        {
            for (Transform t = transform.parent; t != null; t = t.parent)
            {
                Canvas c = t.GetComponent<Canvas>();
                if (c != null && c.enabled) return c;
            }
            return null;
        }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;

        public bool interactable { get; set; } = true;

        public bool blocksRaycasts { get; set; } = true;

        public bool ignoreParentGroups { get; set; }
    }
}
