/*
 * Holds a flat set of settable values describing renderer state: resource loading, caustics
 * settings, camera and depth mode details, and a nested directional cookie snapshot. It has no
 * logic of its own, so every value is whatever a caller last assigned.
 */
using UnityEngine;

namespace CloudShadows
{
	internal sealed class CloudShadowsRendererSnapshot {
		internal bool ResourcesReady { get; set; }
		internal string BundlePath { get; set; }
		internal int BundleAssetCount { get; set; }
		internal string ShaderName { get; set; }
		internal string MaterialName { get; set; }
		internal string CausticsTextureName { get; set; }
		/// <summary>
		/// The size is kept as text rather than numbers, so it can't be used in arithmetic without
		/// parsing.
		/// </summary>
		internal string CausticsTextureSize { get; set; }
		internal Color CausticsLightColor { get; set; }
		internal float CausticsLightIntensity { get; set; }
		internal float CausticsSunResponse { get; set; }
		internal bool CausticsEnabled { get; set; }
		internal float CausticsIntensity { get; set; }
		internal float CausticsPatternSizeMeters { get; set; }
		internal float CausticsAnimationSpeed { get; set; }
		internal bool CausticsFlowingMotion { get; set; }
		internal float CausticsMaximumDepthMeters { get; set; }
		internal float CausticsDrawDistanceMeters { get; set; }
		internal bool PostEffectRequested { get; set; }
		internal bool CommandBufferAttached { get; set; }
		internal string CameraName { get; set; }
		internal string CameraRenderingPath { get; set; }
		internal bool CameraAllowHdr { get; set; }
		internal string DepthSource { get; set; }
		/// <summary>
		/// Three depth mode strings sit side by side so the original, applied and current values
		/// can be compared.
		/// </summary>
		internal string OriginalDepthMode { get; set; }
		internal string AppliedDepthMode { get; set; }
		internal string CurrentDepthMode { get; set; }
		internal bool DepthModeWasChanged { get; set; }
		internal int CameraCommandBufferCount { get; set; }
		internal float LastWaterLevel { get; set; }
		internal int AppliedCausticsRevision { get; set; }
		internal bool DisposalPending { get; set; }
		/// <summary>
		/// This is a reference with no initializer, so it stays null until assigned.
		/// </summary>
		internal CloudShadowsDirectionalCookieSnapshot DirectionalCookie { get; set; }
	}
	}
