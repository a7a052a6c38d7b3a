/*
 * Turns each shader property name the mod uses into Unity's integer property id once, through
 * Shader.PropertyToID, and keeps it in a static readonly field so later set and get calls can pass
 * the int instead of hashing a string each time. All the fields are filled together the first time
 * any of them is read, as static initializers of one class. An id depends only on its string, so a
 * misspelled string quietly names a different property instead of failing.
 */
using UnityEngine;

namespace CloudShadows
{
    internal static class ShaderIds
    {
        /// <summary>
        /// PropertyToID gives the same int for a name everywhere in the running game, so one id
        /// serves every material and global property that uses the name; the number is not stable
        /// between runs, so it must never be saved.
        /// </summary>
        internal static readonly int FrustumCornersWs = Shader.PropertyToID("_FrustumCornersWs");
        internal static readonly int CameraWs = Shader.PropertyToID("_CameraWs");
        internal static readonly int WaterLevel = Shader.PropertyToID("_WaterLevel");
        internal static readonly int ShadowStrength = Shader.PropertyToID("_ShadowStrength");
        internal static readonly int CloudEffectFade = Shader.PropertyToID("_CloudEffectFade");
        internal static readonly int CloudCookieTexture = Shader.PropertyToID("_CloudCookieTexture");
        internal static readonly int CloudCookieAvailable = Shader.PropertyToID("_CloudCookieAvailable");
        internal static readonly int CloudCookieWorldToUv = Shader.PropertyToID("_CloudCookieWorldToUv");
        internal static readonly int FogEnabled = Shader.PropertyToID("_FogEnabled");
        internal static readonly int FogMode = Shader.PropertyToID("_FogMode");
        internal static readonly int FogDensity = Shader.PropertyToID("_FogDensity");
        internal static readonly int FogStart = Shader.PropertyToID("_FogStart");
        internal static readonly int FogEnd = Shader.PropertyToID("_FogEnd");
        internal static readonly int FogColor = Shader.PropertyToID("_FogColor");
        internal static readonly int SunFogColor = Shader.PropertyToID("_SunFogColor");
        internal static readonly int SunDirection = Shader.PropertyToID("_SunDirection");
        internal static readonly int DebugMask = Shader.PropertyToID("_DebugMask");
        internal static readonly int UseDepthNormals = Shader.PropertyToID("_UseDepthNormals");
        /// <summary>
        /// The field name and the string differ here: the shader property must be named
        /// _CausticsTex, not _CausticsTexture, for this id to reach it.
        /// </summary>
        internal static readonly int CausticsTexture = Shader.PropertyToID("_CausticsTex");
        internal static readonly int CausticsScale = Shader.PropertyToID("_CausticsScale");
        internal static readonly int CausticsMaximumDepth = Shader.PropertyToID("_CausticsMaximumDepth");
        internal static readonly int CausticsFadeStart = Shader.PropertyToID("_CausticsFadeStart");
        internal static readonly int CausticsFadeEnd = Shader.PropertyToID("_CausticsFadeEnd");
        internal static readonly int CausticsStrength = Shader.PropertyToID("_CausticsStrength");
        internal static readonly int CausticsPhase = Shader.PropertyToID("_CausticsPhase");
        internal static readonly int CausticsFlowingMotion = Shader.PropertyToID("_CausticsFlowingMotion");
        internal static readonly int CausticsWindOffset = Shader.PropertyToID("_CausticsWindOffset");
        internal static readonly int CausticsLightColor = Shader.PropertyToID("_CausticsLightColor");
        internal static readonly int CausticsSunResponse = Shader.PropertyToID("_CausticsSunResponse");
        internal static readonly int CausticsInterference = Shader.PropertyToID("_CausticsInterference");
        internal static readonly int CausticsDistortion = Shader.PropertyToID("_CausticsDistortion");
        internal static readonly int CloudScale = Shader.PropertyToID("_CloudScale");
        internal static readonly int CloudCoverage = Shader.PropertyToID("_CloudCoverage");
        internal static readonly int CloudSoftness = Shader.PropertyToID("_CloudSoftness");
        internal static readonly int CloudOffset = Shader.PropertyToID("_CloudOffset");
        internal static readonly int CookieHorizonFade = Shader.PropertyToID("_CookieHorizonFade");
        internal static readonly int CookieFadeStart = Shader.PropertyToID("_CookieFadeStart");
        internal static readonly int CookieFadeEnd = Shader.PropertyToID("_CookieFadeEnd");
        internal static readonly int CookieUvToCloudXz = Shader.PropertyToID("_CookieUvToCloudXz");
    }
}
