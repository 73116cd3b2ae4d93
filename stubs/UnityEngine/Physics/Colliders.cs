// Stand-in for the Unity engine (not the engine): colliders and their ray intersection.
namespace UnityEngine
{
    public class Collider : Component
    {
        /// <summary>
        /// Internal here; Unity's Collider.enabled is public.
        /// </summary>
        internal bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        /// <summary>
        /// Computed even for a disabled collider here; Unity returns an empty box when the collider
        /// is disabled or its GameObject is inactive.
        /// </summary>
        public Bounds bounds => WorldBounds();

        internal virtual Bounds WorldBounds()
        {
            return new Bounds(transform.position, Vector3.zero);
        }

        internal virtual bool Intersect(Ray ray, out float distance, out Vector3 normal)
        {
            distance = 0f;
            normal = Vector3.zero;
            return false;
        }

        internal static float[] AbsComponents(Vector3 v)
        {
            return new[] { Mathf.Abs(v.x), Mathf.Abs(v.y), Mathf.Abs(v.z) };
        }

        internal static Vector3 Axis(int index)
        {
            return index == 0 ? Vector3.right : index == 1 ? Vector3.up : Vector3.forward;
        }

        internal static bool IntersectSphere(Ray ray, Vector3 center, float radius, out float distance)
        {
            Vector3 offset = ray.origin - center;
            float b = Vector3.Dot(offset, ray.direction);
            float c = Vector3.Dot(offset, offset) - radius * radius;
            float discriminant = b * b - c;
            distance = discriminant < 0f ? -1f : -b - Mathf.Sqrt(discriminant);
            return distance >= 0f;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public Vector3 size { get; set; } = Vector3.one;

        private float[] HalfSize()
        {
            float[] scale = AbsComponents(transform.lossyScale);
            Vector3 s = size;
            return new[] { Mathf.Abs(s.x) * scale[0] * 0.5f, Mathf.Abs(s.y) * scale[1] * 0.5f, Mathf.Abs(s.z) * scale[2] * 0.5f };
        }

        internal override Bounds WorldBounds()
        {
            Quaternion rotation = transform.rotation;
            float[] half = HalfSize();
            Vector3 extents = Vector3.zero;
            for (int i = 0; i < 3; i++)
            {
                Vector3 axis = rotation * Axis(i) * half[i];
                extents += new Vector3(Mathf.Abs(axis.x), Mathf.Abs(axis.y), Mathf.Abs(axis.z));
            }
            return new Bounds(transform.TransformPoint(center), extents * 2f);
        }

        internal override bool Intersect(Ray ray, out float distance, out Vector3 normal)
        {
            distance = 0f;
            normal = Vector3.zero;
            Quaternion rotation = transform.rotation;
            Quaternion inverse = Quaternion.Inverse(rotation);
            Vector3 localOrigin = inverse * (ray.origin - transform.TransformPoint(center));
            Vector3 localDirection = inverse * ray.direction;
            float[] o = { localOrigin.x, localOrigin.y, localOrigin.z };
            float[] d = { localDirection.x, localDirection.y, localDirection.z };
            float[] half = HalfSize();
            float near = float.NegativeInfinity;
            float far = float.PositiveInfinity;
            int hitAxis = -1;
            for (int i = 0; i < 3; i++)
            {
                if (Mathf.Abs(d[i]) < 1e-9f)
                {
                    if (Mathf.Abs(o[i]) > half[i]) return false;
                    continue;
                }
                float t1 = (-half[i] - o[i]) / d[i];
                float t2 = (half[i] - o[i]) / d[i];
                if (t1 > t2)
                {
                    float swap = t1;
                    t1 = t2;
                    t2 = swap;
                }
                if (t1 > near)
                {
                    near = t1;
                    hitAxis = i;
                }
                if (t2 < far) far = t2;
                if (near > far) return false;
            }
            if (hitAxis < 0 || near < 0f) return false;
            distance = near;
            normal = rotation * (Axis(hitAxis) * (d[hitAxis] > 0f ? -1f : 1f));
            return true;
        }
    }

    public class SphereCollider : Collider
    {
        /// <summary>
        /// center is internal here, while Unity's SphereCollider.center is public.
        /// </summary>
        internal Vector3 center { get; set; } = Vector3.zero;
        public float radius { get; set; } = 0.5f;

        private float WorldRadius()
        {
            float[] scale = AbsComponents(transform.lossyScale);
            return Mathf.Abs(radius) * Mathf.Max(scale[0], Mathf.Max(scale[1], scale[2]));
        }

        internal override Bounds WorldBounds()
        {
            return new Bounds(transform.TransformPoint(center), Vector3.one * (WorldRadius() * 2f));
        }

        internal override bool Intersect(Ray ray, out float distance, out Vector3 normal)
        {
            normal = Vector3.zero;
            Vector3 worldCenter = transform.TransformPoint(center);
            float worldRadius = WorldRadius();
            if ((ray.origin - worldCenter).sqrMagnitude < worldRadius * worldRadius || !IntersectSphere(ray, worldCenter, worldRadius, out distance))
            {
                distance = 0f;
                return false;
            }
            normal = (ray.GetPoint(distance) - worldCenter).normalized;
            return true;
        }
    }

    public class CapsuleCollider : Collider
    {
        /// <summary>
        /// center and direction are internal here; Unity's CapsuleCollider makes both public.
        /// </summary>
        internal Vector3 center { get; set; } = Vector3.zero;
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        internal int direction { get; set; } = 1;

        private void Segment(out Vector3 start, out Vector3 end, out float worldRadius)
        {
            float[] scale = AbsComponents(transform.lossyScale);
            int axis = Mathf.Clamp(direction, 0, 2);
            worldRadius = Mathf.Abs(radius) * Mathf.Max(scale[(axis + 1) % 3], scale[(axis + 2) % 3]);
            float halfLength = Mathf.Max(Mathf.Abs(height) * scale[axis] * 0.5f - worldRadius, 0f);
            Vector3 worldCenter = transform.TransformPoint(center);
            Vector3 offset = transform.rotation * Axis(axis) * halfLength;
            start = worldCenter - offset;
            end = worldCenter + offset;
        }

        private static Vector3 ClosestOnSegment(Vector3 point, Vector3 start, Vector3 end)
        {
            Vector3 segment = end - start;
            float lengthSquared = segment.sqrMagnitude;
            if (lengthSquared <= 0f) return start;
            return start + segment * Mathf.Clamp01(Vector3.Dot(point - start, segment) / lengthSquared);
        }

        internal override Bounds WorldBounds()
        {
            Segment(out Vector3 start, out Vector3 end, out float worldRadius);
            Vector3 r = Vector3.one * worldRadius;
            Vector3 min = Vector3.Min(start, end) - r;
            Vector3 max = Vector3.Max(start, end) + r;
            return new Bounds((min + max) * 0.5f, max - min);
        }

        internal override bool Intersect(Ray ray, out float distance, out Vector3 normal)
        {
            distance = 0f;
            normal = Vector3.zero;
            Segment(out Vector3 start, out Vector3 end, out float worldRadius);
            if ((ray.origin - ClosestOnSegment(ray.origin, start, end)).sqrMagnitude < worldRadius * worldRadius) return false;
            float best = float.PositiveInfinity;
            if (IntersectSphere(ray, start, worldRadius, out float t)) best = Mathf.Min(best, t);
            if (IntersectSphere(ray, end, worldRadius, out t)) best = Mathf.Min(best, t);
            Vector3 segment = end - start;
            float length = segment.magnitude;
            if (length > 0f)
            {
                Vector3 axis = segment / length;
                Vector3 offset = ray.origin - start;
                Vector3 d = ray.direction - axis * Vector3.Dot(ray.direction, axis);
                Vector3 w = offset - axis * Vector3.Dot(offset, axis);
                float a = Vector3.Dot(d, d);
                float b = Vector3.Dot(d, w);
                float c = Vector3.Dot(w, w) - worldRadius * worldRadius;
                float discriminant = b * b - a * c;
                if (a > 1e-12f && discriminant >= 0f)
                {
                    t = (-b - Mathf.Sqrt(discriminant)) / a;
                    float along = Vector3.Dot(offset + ray.direction * t, axis);
                    if (t >= 0f && along >= 0f && along <= length) best = Mathf.Min(best, t);
                }
            }
            if (float.IsPositiveInfinity(best)) return false;
            distance = best;
            Vector3 point = ray.GetPoint(best);
            normal = (point - ClosestOnSegment(point, start, end)).normalized;
            return true;
        }
    }
}
