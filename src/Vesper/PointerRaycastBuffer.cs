/*
 * Runs physics raycasts into one reused RaycastHit array and grows it until a cast no longer fills
 * it.
 */
namespace Vesper
{
    using UnityEngine;

    /// <summary>Owns and grows a reusable hit buffer for per-frame non-allocating raycasts.</summary>
    internal sealed class PointerRaycastBuffer
    {
        private const int InitialCapacity = 32;
        private RaycastHit[] hits = new RaycastHit[InitialCapacity];

        internal int Cast(Ray ray, float maxDistance, int layerMask, QueryTriggerInteraction triggerInteraction)
        {
            int count = Physics.RaycastNonAlloc(ray, hits, maxDistance, layerMask, triggerInteraction);
            // A full array may mean hits were dropped, so the capacity doubles (32, 64, 128) and
            // the ray is cast again; the array never shrinks.
            while (count >= hits.Length)
            {
                hits = new RaycastHit[hits.Length * 2];
                count = Physics.RaycastNonAlloc(ray, hits, maxDistance, layerMask, triggerInteraction);
            }
            return count;
        }

        /// <summary>
        /// Valid from 0 to the last count minus one, until the next Cast.
        /// </summary>
        internal RaycastHit this[int index] => hits[index];
    }
}
