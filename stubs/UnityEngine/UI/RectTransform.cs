// Stand-in for the Unity engine (not the engine): the UI rect transform and the screen-to-rect helpers.
namespace UnityEngine
{
    public sealed class RectTransform : Transform
    {
        private Vector2 anchorMinValue = new Vector2(0.5f, 0.5f);
        private Vector2 anchorMaxValue = new Vector2(0.5f, 0.5f);
        private Vector2 pivotValue = new Vector2(0.5f, 0.5f);
        private Vector2 anchoredValue;
        private Vector2 sizeValue = new Vector2(100f, 100f);

        private RectTransform()
        {
        }

        public Vector2 anchorMin
        {
            get { Drive(); return anchorMinValue; }
            set { anchorMinValue = value; }
        }

        public Vector2 anchorMax
        {
            get { Drive(); return anchorMaxValue; }
            set { anchorMaxValue = value; }
        }

        public Vector2 pivot
        {
            get { Drive(); return pivotValue; }
            set { pivotValue = value; }
        }

        public Vector2 anchoredPosition
        {
            get { Drive(); return anchoredValue; }
            set { anchoredValue = value; }
        }

        public Vector2 sizeDelta
        {
            get { Drive(); return sizeValue; }
            set { sizeValue = value; }
        }

        public Vector2 offsetMin
        {
            get { return anchoredPosition - Vector2.Scale(sizeDelta, pivot); }
            set
            {
                Vector2 change = value - offsetMin;
                sizeValue -= change;
                anchoredValue += Vector2.Scale(change, Vector2.one - pivotValue);
            }
        }

        public Vector2 offsetMax
        {
            get { return anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot); }
            set
            {
                Vector2 change = value - offsetMax;
                sizeValue += change;
                anchoredValue += Vector2.Scale(change, pivotValue);
            }
        }

        public Rect rect
        {
            get
            {
                Drive();
                Rect parentRect = ParentRect();
                float width = parentRect.width * (anchorMaxValue.x - anchorMinValue.x) + sizeValue.x;
                float height = parentRect.height * (anchorMaxValue.y - anchorMinValue.y) + sizeValue.y;
                return new Rect(-pivotValue.x * width, -pivotValue.y * height, width, height);
            }
        }

        public override Vector3 localPosition
        {
            get
            {
                Drive();
                Vector2 reference = AnchorReference();
                return new Vector3(reference.x + anchoredValue.x, reference.y + anchoredValue.y, base.localPosition.z);
            }
            set
            {
                Vector2 reference = AnchorReference();
                anchoredValue = new Vector2(value.x - reference.x, value.y - reference.y);
                base.localPosition = value;
            }
        }

        /// <summary>
        /// Unity logs an error and returns when the array is null or shorter than four. This stub
        /// has no such check, so such an array throws.
        /// </summary>
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            Rect r = rect;
            Matrix4x4 world = localToWorldMatrix;
            fourCornersArray[0] = world.MultiplyPoint3x4(new Vector3(r.xMin, r.yMin, 0f));
            fourCornersArray[1] = world.MultiplyPoint3x4(new Vector3(r.xMin, r.yMax, 0f));
            fourCornersArray[2] = world.MultiplyPoint3x4(new Vector3(r.xMax, r.yMax, 0f));
            fourCornersArray[3] = world.MultiplyPoint3x4(new Vector3(r.xMax, r.yMin, 0f));
        }

        private Vector2 AnchorReference()
        {
            Rect p = ParentRect();
            return new Vector2(
                p.xMin + p.width * Mathf.LerpUnclamped(anchorMinValue.x, anchorMaxValue.x, pivotValue.x),
                p.yMin + p.height * Mathf.LerpUnclamped(anchorMinValue.y, anchorMaxValue.y, pivotValue.y));
        }

        private Rect ParentRect()
        {
            RectTransform parentRect = parent as RectTransform;
            return parentRect == null || ScreenCanvas() != null ? Rect.zero : parentRect.rect;
        }

        private Canvas ScreenCanvas()
        {
            if ((object)gameObject == null) return null;
            Canvas canvas = gameObject.GetComponent<Canvas>();
            return canvas != null && canvas.IsScreenRoot ? canvas : null;
        }

        // A root screen-space canvas fills the screen: its rect is the screen in canvas units and
        // its transform maps those units to pixels, so the world corners of everything under it
        // are screen positions.
        private void Drive()
        {
            // Unity drives these values from the canvas itself. This stub re-applies them whenever
            // a property is read, so any value written to a root screen-space canvas's rect
            // transform is overwritten on the next read.
            Canvas canvas = ScreenCanvas();
            if (canvas == null) return;
            float scale = canvas.scaleFactor;
            anchorMinValue = anchorMaxValue = Vector2.zero;
            pivotValue = new Vector2(0.5f, 0.5f);
            sizeValue = new Vector2(Screen.width / scale, Screen.height / scale);
            anchoredValue = new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);
            Vector3 scaleVector = new Vector3(scale, scale, scale);
            if (localScale != scaleVector) localScale = scaleVector;
            if (localRotation != Quaternion.identity) localRotation = Quaternion.identity;
            if (base.localPosition.z != 0f) base.localPosition = Vector3.zero;
        }
    }

    public static partial class RectTransformUtility
    {
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = Vector2.zero;
            Vector3 origin = new Vector3(screenPoint.x, screenPoint.y, 0f);
            Vector3 direction = Vector3.forward;
            if (cam != null)
            {
                Ray ray = cam.ScreenPointToRay(screenPoint);
                origin = ray.origin;
                direction = ray.direction;
            }
            Vector3 normal = rect.rotation * Vector3.forward;
            float facing = Vector3.Dot(direction, normal);
            if (Mathf.Abs(facing) < 1e-6f) return false;
            float distance = Vector3.Dot(rect.position - origin, normal) / facing;
            if (cam != null && distance < 0f) return false;
            localPoint = rect.InverseTransformPoint(origin + direction * distance);
            return true;
        }

        internal static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            return ScreenPointToLocalPointInRectangle(rect, screenPoint, cam, out Vector2 local) && rect.rect.Contains(local);
        }
    }
}
