/*
 * Holds fixed constants for a second caustics layer and maps world-plane offsets into that layer's
 * coordinates through a scaled 2x2 matrix.
 */
using UnityEngine;

namespace CloudShadows
{
    internal static class CausticsLayerB
    {
        internal const float TransformM00 = -0.8191520f;
        internal const float TransformM01 = -0.573576f;
        internal const float TransformM10 = -0.573576f;
        internal const float TransformM11 = 0.8191520f;
        internal const float Scale = 1.17f;
        internal const float WindDriftMultiplier = 0.82f;

        /// <summary>
        /// The matrix has determinant -1, so it mirrors rather than rotates, and the result is then
        /// scaled by 1.17. For example, (1, 0) becomes about (-0.958, -0.671), whose length is
        /// 1.17.
        /// </summary>
        internal static Vector2 TransformVector(Vector2 worldOffset)
        {
            return new Vector2(
                TransformM00 * worldOffset.x + TransformM01 * worldOffset.y,
                TransformM10 * worldOffset.x + TransformM11 * worldOffset.y) * Scale;
        }
    }
}
