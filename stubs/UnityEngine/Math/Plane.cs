// Stand-in for the Unity engine (not the engine): the infinite plane.
using System.Globalization;

namespace UnityEngine
{
    public struct Plane
    {
        private Vector3 normalValue;
        private float distanceValue;

        public Plane(Vector3 inNormal, Vector3 inPoint)
        {
            normalValue = inNormal.normalized;
            distanceValue = -Vector3.Dot(normalValue, inPoint);
        }

        /// <summary>
        /// This is public in Unity but internal here, so only this assembly can call it.
        /// </summary>
        internal float GetDistanceToPoint(Vector3 point) => Vector3.Dot(normalValue, point) + distanceValue;

        public bool Raycast(Ray ray, out float enter)
        {
            float along = Vector3.Dot(ray.direction, normalValue);
            if (Mathf.Approximately(along, 0f))
            {
                enter = 0f;
                return false;
            }
            enter = -GetDistanceToPoint(ray.origin) / along;
            return enter > 0f;
        }

        public override string ToString()
        {
            return "(normal:" + normalValue + ", distance:" + distanceValue.ToString("F2", CultureInfo.InvariantCulture) + ")";
        }
    }
}
