// Stand-in for the Unity engine (not the engine): the axis-aligned bounding box.
namespace UnityEngine
{
    public struct Bounds
    {
        private Vector3 centerValue;
        private Vector3 extentsValue;

        public Bounds(Vector3 center, Vector3 size)
        {
            centerValue = center;
            extentsValue = size * 0.5f;
        }

        public Vector3 center
        {
            get => centerValue;
            set => centerValue = value;
        }

        public Vector3 extents
        {
            get => extentsValue;
            set => extentsValue = value;
        }

        public Vector3 size
        {
            get => extentsValue * 2f;
            set => extentsValue = value * 0.5f;
        }

        public Vector3 min
        {
            get => centerValue - extentsValue;
            set => SetMinMax(value, max);
        }

        public Vector3 max
        {
            get => centerValue + extentsValue;
            set => SetMinMax(min, value);
        }

        private void SetMinMax(Vector3 newMin, Vector3 newMax)
        {
            extentsValue = (newMax - newMin) * 0.5f;
            centerValue = newMin + extentsValue;
        }

        public void Encapsulate(Vector3 point)
        {
            SetMinMax(Vector3.Min(min, point), Vector3.Max(max, point));
        }

        public void Encapsulate(Bounds bounds)
        {
            Encapsulate(bounds.center - bounds.extents);
            Encapsulate(bounds.center + bounds.extents);
        }

        public void Expand(Vector3 amount)
        {
            extentsValue += amount * 0.5f;
        }

        public bool IntersectRay(Ray ray) => IntersectRay(ray, out float _);

        public bool IntersectRay(Ray ray, out float distance)
        {
            Vector3 lo = min;
            Vector3 hi = max;
            Vector3 origin = ray.origin;
            Vector3 direction = ray.direction;
            float tNear = float.NegativeInfinity;
            float tFar = float.PositiveInfinity;
            distance = 0f;
            for (int i = 0; i < 3; i++)
            {
                if (Mathf.Abs(direction[i]) < 1e-8f)
                {
                    if (origin[i] < lo[i] || origin[i] > hi[i])
                    {
                        return false;
                    }
                    continue;
                }
                float t1 = (lo[i] - origin[i]) / direction[i];
                float t2 = (hi[i] - origin[i]) / direction[i];
                tNear = Mathf.Max(tNear, Mathf.Min(t1, t2));
                tFar = Mathf.Min(tFar, Mathf.Max(t1, t2));
                if (tNear > tFar)
                {
                    return false;
                }
            }
            if (tFar < 0f)
            {
                return false;
            }
            distance = tNear;
            return true;
        }

        public override string ToString() => "Center: " + centerValue + ", Extents: " + extentsValue;
    }
}
