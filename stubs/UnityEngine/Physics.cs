// Stand-in for the Unity engine's physics queries: rays against enabled, axis-aligned BoxColliders.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Raycast and RaycastNonAlloc both go through Cast, which tests the normalized ray against
    /// each collider that Resources.FindObjectsOfTypeAll returns. Cast keeps only hits within
    /// maxDistance.
    /// </summary>
    public enum QueryTriggerInteraction { Ignore }

    public abstract class Collider : Component
    {
        public bool enabled { get; set; } = true;

        internal abstract bool Intersect(Vector3 origin, Vector3 direction, out float distance);
    }

    /// <summary>A box centred at transform.position + center, axis-aligned (rotation is ignored).</summary>
    public sealed class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = new Vector3(1f, 1f, 1f);

        // Slab test; a ray that starts inside the box does not hit it, as in Unity.
        internal override bool Intersect(Vector3 origin, Vector3 direction, out float distance)
        {
            Vector3 middle = transform.position + center;
            float[] o = { origin.x, origin.y, origin.z }, d = { direction.x, direction.y, direction.z };
            float[] min = { middle.x - size.x / 2f, middle.y - size.y / 2f, middle.z - size.z / 2f };
            float[] max = { middle.x + size.x / 2f, middle.y + size.y / 2f, middle.z + size.z / 2f };
            float near = float.NegativeInfinity, far = float.PositiveInfinity;
            for (int axis = 0; axis < 3; axis++)
            {
                if (Math.Abs(d[axis]) < 1E-9f)
                {
                    if (o[axis] < min[axis] || o[axis] > max[axis])
                    {
                        distance = 0f;
                        return false;
                    }

                    continue;
                }

                float t1 = (min[axis] - o[axis]) / d[axis], t2 = (max[axis] - o[axis]) / d[axis];
                near = Math.Max(near, Math.Min(t1, t2));
                far = Math.Min(far, Math.Max(t1, t2));
            }

            distance = near;
            return near <= far && near >= 0f;
        }
    }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public Vector3 point { get; internal set; }
        public float distance { get; internal set; }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = -5;

        /// <summary>
        /// layerMask and queryTriggerInteraction are ignored, so any enabled collider on an active
        /// object can be hit, whereas Unity filters hits by layer.
        /// </summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = Cast(origin, direction, maxDistance).OrderBy(hit => hit.distance).FirstOrDefault();
            return hitInfo.collider != null;
        }

        /// <summary>Fills results with up to results.Length hits, in no particular order, and returns how many.</summary>
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            int count = 0;
            foreach (RaycastHit hit in Cast(origin, direction, maxDistance).Take(results.Length))
            {
                results[count++] = hit;
            }

            return count;
        }

        private static IEnumerable<RaycastHit> Cast(Vector3 origin, Vector3 direction, float maxDistance)
        {
            Vector3 unit = direction.normalized;
            foreach (Collider collider in Resources.FindObjectsOfTypeAll<Collider>())
            {
                if (collider.enabled && collider.gameObject.activeInHierarchy &&
                    collider.Intersect(origin, unit, out float distance) && distance <= maxDistance)
                {
                    yield return new RaycastHit { collider = collider, point = origin + unit * distance, distance = distance };
                }
            }
        }
    }
}
