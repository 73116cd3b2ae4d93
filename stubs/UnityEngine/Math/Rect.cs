// Stand-in for the Unity engine (not the engine): the 2D rectangle.
using System.Globalization;

namespace UnityEngine
{
    public struct Rect
    {
        private float xMinValue;
        private float yMinValue;
        private float widthValue;
        private float heightValue;

        public Rect(float x, float y, float width, float height)
        {
            xMinValue = x;
            yMinValue = y;
            widthValue = width;
            heightValue = height;
        }

        /// <summary>
        /// This is internal here, like x and y below, while Unity makes all three public.
        /// </summary>
        internal static Rect zero => new Rect(0f, 0f, 0f, 0f);

        public static Rect MinMaxRect(float xmin, float ymin, float xmax, float ymax) => new Rect(xmin, ymin, xmax - xmin, ymax - ymin);

        internal float x
        {
            get => xMinValue;
            set => xMinValue = value;
        }

        internal float y
        {
            get => yMinValue;
            set => yMinValue = value;
        }

        public float width
        {
            get => widthValue;
            set => widthValue = value;
        }

        public float height
        {
            get => heightValue;
            set => heightValue = value;
        }

        public Vector2 center
        {
            get => new Vector2(xMinValue + widthValue / 2f, yMinValue + heightValue / 2f);
            set
            {
                xMinValue = value.x - widthValue / 2f;
                yMinValue = value.y - heightValue / 2f;
            }
        }

        public float xMin
        {
            get => xMinValue;
            set
            {
                float oldMax = xMax;
                xMinValue = value;
                widthValue = oldMax - xMinValue;
            }
        }

        public float yMin
        {
            get => yMinValue;
            set
            {
                float oldMax = yMax;
                yMinValue = value;
                heightValue = oldMax - yMinValue;
            }
        }

        public float xMax
        {
            get => xMinValue + widthValue;
            set => widthValue = value - xMinValue;
        }

        public float yMax
        {
            get => yMinValue + heightValue;
            set => heightValue = value - yMinValue;
        }

        public bool Contains(Vector2 point) => point.x >= xMin && point.x < xMax && point.y >= yMin && point.y < yMax;

        public override string ToString()
        {
            CultureInfo c = CultureInfo.InvariantCulture;
            return "(x:" + x.ToString("F2", c) + ", y:" + y.ToString("F2", c) + ", width:" + width.ToString("F2", c) + ", height:" + height.ToString("F2", c) + ")";
        }
    }
}
