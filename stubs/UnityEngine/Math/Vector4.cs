// Stand-in for the Unity engine (not the engine): the 4D float vector.
using System.Globalization;

namespace UnityEngine
{
    public struct Vector4 : System.IEquatable<Vector4>
    {
        /// <summary>
        /// Internal fields and constructor here; Unity's Vector4 declares x, y, z, w and its
        /// constructor public.
        /// </summary>
        internal float x;
        internal float y;
        internal float z;
        internal float w;

        internal Vector4(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public bool Equals(Vector4 other) => x.Equals(other.x) && y.Equals(other.y) && z.Equals(other.z) && w.Equals(other.w);
        public override bool Equals(object other) => other is Vector4 v && Equals(v);
        public override int GetHashCode() => x.GetHashCode() ^ (y.GetHashCode() << 2) ^ (z.GetHashCode() >> 2) ^ (w.GetHashCode() >> 1);

        public override string ToString()
        {
            CultureInfo c = CultureInfo.InvariantCulture;
            return "(" + x.ToString("F2", c) + ", " + y.ToString("F2", c) + ", " + z.ToString("F2", c) + ", " + w.ToString("F2", c) + ")";
        }
    }
}
