/*
 * A plain property bag reporting the Plains fireflies effect's settings and runtime state; it
 * holds no logic, so each value is whatever the code that fills it assigns.
 */
using UnityEngine;

namespace CloudShadows
{
    internal sealed class PlainsFirefliesSnapshot
    {
        internal bool ResourcesReady { get; set; }
        internal bool Active { get; set; }
        internal bool Enabled { get; set; }
        internal int ParticleCount { get; set; }
        internal int SwarmCount { get; set; }
        internal float RadiusMeters { get; set; }
        internal float Brightness { get; set; }
        internal FireflySpriteMode Sprite { get; set; }
        internal float SpriteScale { get; set; }
        internal string SpriteDescription { get; set; }
        internal string NativeShaderName { get; set; }
        /// <summary>
        /// Start size bounds in meters, stored as a separate minimum and maximum.
        /// </summary>
        internal float StartSizeMinimumMeters { get; set; }
        internal float StartSizeMaximumMeters { get; set; }
        internal Color Tint { get; set; }
        internal bool AutoDisableUnderRoof { get; set; }
        internal bool WetWeather { get; set; }
        internal int PlacedParticleCount { get; set; }
        internal string StateReason { get; set; }
    }
}
