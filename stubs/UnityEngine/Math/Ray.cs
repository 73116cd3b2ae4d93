// Stand-in for the Unity engine (not the engine): the ray with a normalized direction.
namespace UnityEngine
{
    public struct Ray
    {
        private Vector3 originValue;
        private Vector3 directionValue;

        /// <summary>
        /// Unity's constructor is public, but this one is internal.
        /// </summary>
        internal Ray(Vector3 origin, Vector3 direction)
        {
            originValue = origin;
            directionValue = direction.normalized;
        }

        public Vector3 origin
        {
            get => originValue;
            set => originValue = value;
        }

        public Vector3 direction
        {
            get => directionValue;
            set => directionValue = value.normalized;
        }

        public Vector3 GetPoint(float distance) => originValue + directionValue * distance;

        public override string ToString() => "Origin: " + originValue + ", Dir: " + directionValue;
    }
}
