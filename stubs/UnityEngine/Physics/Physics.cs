// Stand-in for the Unity engine (not the engine): ray queries against the scene's colliders.
namespace UnityEngine
{
    public enum QueryTriggerInteraction
    {
        UseGlobal = 0,
        Ignore = 1,
        Collide = 2
    }

    public struct RaycastHit
    {
        private Collider hitCollider;
        private Vector3 hitPoint;
        private Vector3 hitNormal;
        private float hitDistance;

        internal RaycastHit(Collider collider, Vector3 point, Vector3 normal, float distance)
        {
            hitCollider = collider;
            hitPoint = point;
            hitNormal = normal;
            hitDistance = distance;
        }

        public Collider collider => hitCollider;
        public float distance => hitDistance;
        internal Rigidbody rigidbody => hitCollider != null ? hitCollider.GetComponentInParent<Rigidbody>() : null;

        public Transform transform
        {
            get
            {
                if (hitCollider == null) return null;
                Rigidbody body = rigidbody;
                return body != null ? body.transform : hitCollider.transform;
            }
        }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = -5;

        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);

        /// <summary>
        /// Empty here because queries read transforms directly; Unity's SyncTransforms pushes
        /// pending transform changes into the physics scene.
        /// </summary>
        public static void SyncTransforms()
        {
        }

        private static bool TryHit(Collider collider, Ray ray, float maxDistance, QueryTriggerInteraction queryTriggerInteraction, out RaycastHit hit)
        {
            hit = default;
            // UseGlobal counts as Collide here; Unity resolves it from Physics.queriesHitTriggers.
            if (!collider.enabled || (collider.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore)) return false;
            if (!collider.Intersect(ray, out float distance, out Vector3 normal) || distance > maxDistance) return false;
            hit = new RaycastHit(collider, ray.GetPoint(distance), normal, distance);
            return true;
        }

        /// <summary>
        /// layerMask is ignored by both queries here; Unity skips colliders whose layer is outside
        /// it.
        /// </summary>
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            bool found = false;
            foreach (Collider collider in Object.FindObjectsByType<Collider>(FindObjectsSortMode.None))
            {
                if (!TryHit(collider, ray, maxDistance, queryTriggerInteraction, out RaycastHit hit)) continue;
                if (found && hit.distance >= hitInfo.distance) continue;
                hitInfo = hit;
                found = true;
            }
            return found;
        }

        public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            int count = 0;
            foreach (Collider collider in Object.FindObjectsByType<Collider>(FindObjectsSortMode.None))
            {
                if (count >= results.Length) break;
                if (TryHit(collider, ray, maxDistance, queryTriggerInteraction, out RaycastHit hit)) results[count++] = hit;
            }
            return count;
        }
    }
}
