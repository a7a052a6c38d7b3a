/*
 * Draws a top-down cloud-shadow mask into a square render texture that follows the camera, then
 * darkens the deferred directional light's screen-space shadow mask by sampling that texture. A
 * generation command buffer runs on the camera after the G-buffer pass (material pass 1 into the
 * texture), and an application command buffer runs on the directional light after its screen-space
 * mask (pass 2 into the current target). UpdateForCamera is the per-frame entry point: it
 * validates camera, light and sun height, creates or reattaches buffers, and pushes material
 * parameters. Detach and Dispose undo the attachments, and failures back off on a timer. A
 * per-context error-log limiter and two plain diagnostic snapshot types complete the file.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using UnityEngine.Rendering;

namespace CloudShadows
{
    internal sealed class CloudShadowsDirectionalCookieSnapshot
    {
        internal bool ResourcesReady { get; set; }

        internal bool MaskAvailable { get; set; }

        internal bool LightingAvailable { get; set; }

        internal bool GenerationBufferAttached { get; set; }

        internal bool ScreenSpaceBufferAttached { get; set; }

        internal string CameraName { get; set; }

        internal string CameraRenderingPath { get; set; }

        internal string LightName { get; set; }

        internal string LightType { get; set; }

        internal string LightShadows { get; set; }

        internal string TextureName { get; set; }

        internal string TextureSize { get; set; }

        internal string TextureFormat { get; set; }

        /// <summary>
        /// Last computed horizon fade. It stays NaN until UpdateForCamera has evaluated a
        /// directional light at least once.
        /// </summary>
        internal float HorizonFade { get; set; }

        internal float SunDownwardAmount { get; set; }

        /// <summary>
        /// Config revision last pushed to the material. It is -1 before the first push.
        /// </summary>
        internal int AppliedCloudsRevision { get; set; }

        internal string StateReason { get; set; }
    }

    internal sealed class CloudShadowsDirectionalCookie : IDisposable
    {
        /// <summary>
        /// The mask fade starts at this fraction of the mask radius. For a 150 m radius, the fade
        /// runs from 60 m to 150 m.
        /// </summary>
        private const float MaskFadeStartFraction = 0.4f;
        /// <summary>
        /// Lower bound on the mask radius, so a zero or negative shadow draw distance still gives a
        /// 2 m mask instead of a degenerate one.
        /// </summary>
        private const float MinimumMaskRadiusMeters = 1f;
        /// <summary>
        /// The fade range is measured on the sun's downward component (-forward.y). At or below
        /// 0.08 the fade is 0, and at or above 0.26 it is 1.
        /// </summary>
        private const float HorizonFadeStart = 0.08f;
        private const float HorizonFadeEnd = 0.26f;
        /// <summary>
        /// The sun must stay at zero fade this long before the buffers are detached. This keeps
        /// brief dips from repeatedly tearing down and rebuilding the buffers.
        /// </summary>
        private const float HorizonDetachDwellSeconds = 2f;
        private const string MaskTextureName = "CloudShadows Directional Mask";
        private const string GenerationBufferName = "CloudShadows Mask Generation";
        private const string ApplicationBufferName = "CloudShadows Screen-Space Shadow Mask";
        private const int MaskGenerationPass = 1;
        private const int ScreenSpaceShadowPass = 2;
        /// <summary>
        /// The mask must be generated before the light's screen-space pass samples it. AfterGBuffer
        /// precedes deferred lighting, where AfterScreenspaceMask runs.
        /// </summary>
        private const CameraEvent GenerationCameraEvent = CameraEvent.AfterGBuffer;
        private const LightEvent ApplicationLightEvent = LightEvent.AfterScreenspaceMask;

        private readonly ManualLogSource _logger;
        private readonly CloudShadowsConfig _settings;
        private Material _material;
        private RenderTexture _texture;
        private Camera _camera;
        private Light _light;
        private CommandBuffer _generationBuffer;
        private CommandBuffer _applicationBuffer;
        /// <summary>
        /// Last non-deferred rendering path that was warned about. A repeat of the same path
        /// returns early without warning or detaching again, and the field resets to null once the
        /// camera is deferred.
        /// </summary>
        private RenderingPath? _lastUnsupportedRenderingPath;
        /// <summary>
        /// Once-only flags keep per-frame warnings from flooding the log. Each flag is cleared when
        /// its condition recovers.
        /// </summary>
        private bool _shadowMaskWarningWasLogged;
        private bool _resourceWarningWasLogged;
        private bool _detachWarningWasLogged;
        private bool _r8FallbackWarningWasLogged;
        private bool _disposed;
        /// <summary>
        /// Time in Time.unscaledTime seconds before which UpdateForCamera does nothing after a
        /// failure. The attempt counter picks the delay from ResourceRetryDelaysSeconds.
        /// </summary>
        private float _nextResourceRetryTime;
        private int _resourceRetryAttempt;
        /// <summary>
        /// World position to mask UV, centred on the camera. It is reset to identity on detach.
        /// </summary>
        private Matrix4x4 _worldToMaskUv = Matrix4x4.identity;
        private int _lastAppliedCloudsRevision = -1;
        /// <summary>
        /// Time at which the horizon fade first reached zero. NaN means the sun is not currently
        /// below the fade threshold.
        /// </summary>
        private float _horizonBelowSince = float.NaN;
        private float _lastHorizonFade = float.NaN;
        private float _lastSunDownwardAmount = float.NaN;
        private string _stateReason = "inactive";

        /// <summary>
        /// Backoff delays indexed by the retry attempt, clamped to the last entry. Attempts 0, 1, 2
        /// and 3 wait 0.25, 0.5, 1 and 2 seconds, and every later attempt waits 5 seconds.
        /// </summary>
        private static readonly float[] ResourceRetryDelaysSeconds = { 0.25f, 0.50f, 1f, 2f, 5f };

        private static readonly int CloudScaleId = ShaderIds.CloudScale;
        private static readonly int CloudCoverageId = ShaderIds.CloudCoverage;
        private static readonly int CloudSoftnessId = ShaderIds.CloudSoftness;
        private static readonly int ShadowStrengthId = ShaderIds.ShadowStrength;
        private static readonly int CloudOffsetId = ShaderIds.CloudOffset;
        private static readonly int CloudEffectFadeId = ShaderIds.CloudEffectFade;
        private static readonly int DebugMaskId = ShaderIds.DebugMask;
        private static readonly int MaskHorizonFadeId = ShaderIds.CookieHorizonFade;
        private static readonly int MaskFadeStartId = ShaderIds.CookieFadeStart;
        private static readonly int MaskFadeEndId = ShaderIds.CookieFadeEnd;
        private static readonly int MaskUvToCloudXzId = ShaderIds.CookieUvToCloudXz;
        private static readonly int CloudMaskTextureId = ShaderIds.CloudCookieTexture;
        private static readonly int CloudMaskWorldToUvId = ShaderIds.CloudCookieWorldToUv;
        private static readonly int FrustumCornersWsId = ShaderIds.FrustumCornersWs;
        private static readonly int CameraWsId = ShaderIds.CameraWs;
        private static readonly int UseDepthNormalsId = ShaderIds.UseDepthNormals;

        /// <summary>
        /// The material becomes owned by this instance: Dispose destroys it. Settings and material
        /// are required; the logger may be null because LogWarning tolerates that.
        /// </summary>
        internal CloudShadowsDirectionalCookie(
            ManualLogSource logger,
            CloudShadowsConfig settings,
            Material material)
        {
            _logger = logger;
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
            _material = material ?? throw new ArgumentNullException(nameof(material));
        }

        /// <summary>
        /// The generated mask texture. It is null before the first successful update and after
        /// disposal.
        /// </summary>
        internal Texture Texture
        {
            get { return _texture; }
        }

        internal Matrix4x4 WorldToCookieUv
        {
            get { return _worldToMaskUv; }
        }

        /// <summary>
        /// True only while a created texture exists and its generation buffer has a camera. The
        /// texture alone is not enough, because it is only refreshed while attached.
        /// </summary>
        internal bool MaskAvailable
        {
            get
            {
                return !_disposed &&
                    _texture != null &&
                    _texture.IsCreated() &&
                    _camera != null &&
                    _generationBuffer != null;
            }
        }

        /// <summary>
        /// Adds the requirement that the application buffer is attached to a light, meaning the
        /// mask is actually shading lighting.
        /// </summary>
        internal bool LightingAvailable
        {
            get { return MaskAvailable && _light != null && _applicationBuffer != null; }
        }

        /// <summary>
        /// True if any attachment reference remains, including one half-detached after a failed
        /// removal.
        /// </summary>
        internal bool HasAttachedBuffers
        {
            get
            {
                return _camera != null ||
                    _light != null ||
                    _generationBuffer != null ||
                    _applicationBuffer != null;
            }
        }

        /// <summary>
        /// Returns true when the mask is being generated this frame, even if lighting is not
        /// applied because screen-space shadows are off. Every path that gives up also records a
        /// human-readable reason in _stateReason.
        /// </summary>
        internal bool UpdateForCamera(
            Camera camera,
            bool cloudRenderRequested,
            float effectFade,
            Vector2 cloudOffset,
            Vector3 cameraPosition,
            float waterLevel,
            Matrix4x4 frustumCornersWs,
            bool useDepthNormals)
        {
            if (_disposed)
            {
                return false;
            }

            if (!cloudRenderRequested)
            {
                // If detaching fails, the previous reason is kept, and the next call tries the
                // detach again.
                if (HasAttachedBuffers && !Detach())
                {
                    return false;
                }

                _stateReason = "cloud rendering is not requested";
                return false;
            }

            try
            {
                // Backoff after an exception: calls return false without touching state until the
                // retry time passes.
                if (Time.unscaledTime < _nextResourceRetryTime)
                {
                    return false;
                }

                if (camera == null)
                {
                    // Detach's result is ignored here. A failed removal keeps its references, so
                    // the next call can retry it.
                    if (HasAttachedBuffers)
                    {
                        Detach();
                    }

                    _stateReason = "Camera.main is unavailable";
                    return false;
                }

                // Screen-space shadow masks exist only for deferred shading, so any other path
                // disables the effect entirely.
                if (camera.actualRenderingPath != RenderingPath.DeferredShading)
                {
                    RenderingPath actualRenderingPath = camera.actualRenderingPath;
                    if (_lastUnsupportedRenderingPath == actualRenderingPath)
                    {
                        return false;
                    }

                    if (HasAttachedBuffers)
                    {
                        Detach();
                    }

                    _lastUnsupportedRenderingPath = actualRenderingPath;
                    _stateReason = "unsupported camera rendering path: " + actualRenderingPath;
                    LogWarning(
                        "CloudShadows screen-space shadow mask requires DeferredShading; " +
                        "cloud shadows are disabled for " + actualRenderingPath);
                    return false;
                }

                _lastUnsupportedRenderingPath = null;

                Light directionalLight = GetDirectionalLight();
                if (directionalLight == null)
                {
                    Detach();
                    _stateReason = "EnvMan.m_dirLight is unavailable or is not directional";
                    return false;
                }

                // A different camera means both buffers must be removed from the old objects
                // before anything is rebuilt for the new one.
                if (_camera != null && _camera != camera && !Detach())
                {
                    return false;
                }

                // Detach the old light's application buffer before replacing the Light.
                if (_light != directionalLight && !RemoveApplicationBuffer())
                {
                    return false;
                }

                // _light is cleared only after its application buffer was removed from it.
                // Clearing earlier would make RemoveApplicationBuffer skip the removal and leave
                // the buffer attached to the old light.
                if (_light != null && _light != directionalLight)
                {
                    _light = null;
                }

                // Equals the sine of the sun's elevation for a downward-pointing light. For
                // example, 0.17 gives InverseLerp 0.5, and SmoothStep turns that into a horizon
                // fade of 0.5.
                float sunDownwardAmount = -directionalLight.transform.forward.y;
                float horizonFade = CalculateHorizonFade(sunDownwardAmount);
                _lastSunDownwardAmount = sunDownwardAmount;
                _lastHorizonFade = horizonFade;

                // During the first two seconds at zero fade, rendering continues with the fade at
                // 0. After the dwell, the buffers are detached. The debug mask view never detaches
                // here.
                if (!_settings.DebugMaskView && horizonFade <= 0f)
                {
                    if (float.IsNaN(_horizonBelowSince))
                    {
                        _horizonBelowSince = Time.unscaledTime;
                    }

                    if (Time.unscaledTime - _horizonBelowSince >= HorizonDetachDwellSeconds)
                    {
                        if (!Detach())
                        {
                            return false;
                        }

                        _stateReason = "directional light is below the cloud-mask horizon";
                        return false;
                    }
                }
                else
                {
                    _horizonBelowSince = float.NaN;
                }

                // The texture must exist before the generation buffer is built, because the
                // buffer's blit targets it.
                EnsureTexture();
                EnsureGenerationBuffer(camera);

                _light = directionalLight;
                // For a ShadowDrawDistance of 150, the radius is 150 and the mask covers 300 m ×
                // 300 m around the camera.
                float maskRadius = Mathf.Max(_settings.ShadowDrawDistance, MinimumMaskRadiusMeters);
                float maskSize = maskRadius * 2f;
                UpdateMaterial(
                    cameraPosition,
                    waterLevel,
                    maskRadius,
                    maskSize,
                    effectFade,
                    cloudOffset,
                    frustumCornersWs,
                    useDepthNormals,
                    horizonFade);

                // The mask keeps generating but is not applied. The light is still recorded so
                // snapshots show which light is waiting.
                if (!HasScreenSpaceShadows(directionalLight))
                {
                    if (!RemoveApplicationBuffer())
                    {
                        return false;
                    }

                    _light = directionalLight;
                    _stateReason = "directional screen-space shadows are disabled";

                    if (!_shadowMaskWarningWasLogged)
                    {
                        LogWarning(
                            "CloudShadows cloud lighting is waiting because directional " +
                            "screen-space shadows are disabled");
                        _shadowMaskWarningWasLogged = true;
                    }

                    return MaskAvailable;
                }

                // Full success clears the warning latches and the retry backoff. The
                // screen-space-disabled branch above does not reset them.
                EnsureApplicationBuffer(directionalLight);
                _shadowMaskWarningWasLogged = false;
                _resourceWarningWasLogged = false;
                _resourceRetryAttempt = 0;
                _nextResourceRetryTime = 0f;
                _stateReason = "active";
                return MaskAvailable;
            }
            catch (Exception exception)
            {
                // Each consecutive failure lengthens the backoff up to 5 s. A successful full
                // update resets the attempt count to 0.
                int delayIndex = Mathf.Min(_resourceRetryAttempt, ResourceRetryDelaysSeconds.Length - 1);
                _nextResourceRetryTime = Time.unscaledTime + ResourceRetryDelaysSeconds[delayIndex];
                _resourceRetryAttempt++;

                string reason = "update failed: " + FormatException(exception);
                _stateReason = reason;
                if (!_resourceWarningWasLogged)
                {
                    LogWarning(
                        "CloudShadows screen-space shadow mask update failed: " + reason);
                    _resourceWarningWasLogged = true;
                }

                // Detach overwrites the reason with "inactive", so the failure reason is stored
                // again afterwards.
                Detach();
                _stateReason = reason;
                return false;
            }
        }

        /// <summary>
        /// Both removals are always attempted, even if the first fails. Camera and light references
        /// are cleared only when both succeed, so a failed removal can be retried against the same
        /// objects later. The texture and material are kept for reuse.
        /// </summary>
        internal bool Detach()
        {
            bool applicationRemoved = RemoveApplicationBuffer();
            bool generationRemoved = RemoveGenerationBuffer();

            if (!applicationRemoved || !generationRemoved)
            {
                return false;
            }

            _camera = null;
            _light = null;
            _worldToMaskUv = Matrix4x4.identity;
            _stateReason = "inactive";
            _detachWarningWasLogged = false;

            return true;
        }

        /// <summary>
        /// Builds a diagnostic view without changing state. The rendering-path query is guarded so
        /// that a snapshot never throws because of it.
        /// </summary>
        internal CloudShadowsDirectionalCookieSnapshot CreateSnapshot()
        {
            string cameraRenderingPath = "<none>";
            try
            {
                if (_camera != null)
                {
                    cameraRenderingPath = _camera.actualRenderingPath.ToString();
                }
            }
            catch (Exception exception)
            {
                cameraRenderingPath = "<unavailable: " + FormatException(exception) + ">";
            }

            // The light is read into a local once so every light-related field comes from the same
            // reference.
            Light light = _light;
            return new CloudShadowsDirectionalCookieSnapshot
            {
                ResourcesReady = _material != null && _texture != null && _texture.IsCreated(),
                MaskAvailable = MaskAvailable,
                LightingAvailable = LightingAvailable,
                GenerationBufferAttached = _camera != null && _generationBuffer != null,
                ScreenSpaceBufferAttached = light != null && _applicationBuffer != null,
                CameraName = GetObjectName(_camera),
                CameraRenderingPath = cameraRenderingPath,
                LightName = GetObjectName(light),
                LightType = light == null ? "<none>" : light.type.ToString(),
                LightShadows = light == null ? "<none>" : light.shadows.ToString(),
                TextureName = GetObjectName(_texture),
                TextureSize = _texture == null
                    ? "<none>"
                    : _texture.width + "x" + _texture.height,
                TextureFormat = _texture == null ? "<none>" : _texture.format.ToString(),
                HorizonFade = _lastHorizonFade,
                SunDownwardAmount = _lastSunDownwardAmount,
                AppliedCloudsRevision = _lastAppliedCloudsRevision,
                StateReason = _stateReason
            };
        }

        /// <summary>
        /// If a buffer cannot be detached, the instance stays undisposed and keeps its texture and
        /// material. Releasing them while a buffer still references them is avoided, and a later
        /// Dispose can try again.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            if (!Detach())
            {
                LogWarning(
                    "CloudShadows screen-space mask disposal kept resources alive because " +
                    "a camera or light command buffer could not be detached safely");
                return;
            }

            _disposed = true;
            ReleaseTexture();

            Material material = _material;
            _material = null;
            DestroyUnityObject(material);
        }

        /// <summary>
        /// Rebuilds the texture when CloudMaskResolution changes, and recreates it if it exists but
        /// is not created. New contents start cleared to black. It throws on failure so
        /// UpdateForCamera's catch applies the backoff.
        /// </summary>
        private void EnsureTexture()
        {
            int resolution = _settings.CloudMaskResolution;
            if (_texture != null && (_texture.width != resolution || _texture.height != resolution))
            {
                // The generation buffer was recorded against the old texture. It must be removed
                // before that texture is released, and clearing _camera forces
                // EnsureGenerationBuffer to record a new one.
                if (!RemoveGenerationBuffer())
                {
                    throw new InvalidOperationException(
                        "previous cloud mask generation buffer remains attached");
                }

                _camera = null;
                ReleaseTexture();
            }

            if (_texture == null)
            {
                RenderTextureFormat textureFormat = GetMaskTextureFormat();
                _texture = new RenderTexture(resolution, resolution, 0, textureFormat, RenderTextureReadWrite.Linear)
                {
                    name = MaskTextureName,
                    filterMode = FilterMode.Bilinear,
                    wrapMode = TextureWrapMode.Clamp,
                    useMipMap = false,
                    autoGenerateMips = false,
                    antiAliasing = 1,
                    hideFlags = HideFlags.HideAndDontSave
                };
            }

            if (_texture.IsCreated())
            {
                return;
            }

            if (!_texture.Create())
            {
                throw new InvalidOperationException("RenderTexture.Create returned false");
            }

            // GL.Clear acts on the active render target, so the previous target is swapped back in
            // finally, even if the clear throws.
            RenderTexture previousRenderTexture = RenderTexture.active;
            try
            {
                RenderTexture.active = _texture;
                GL.Clear(false, true, Color.black);
            }
            finally
            {
                RenderTexture.active = previousRenderTexture;
            }

            _resourceWarningWasLogged = false;
        }

        /// <summary>
        /// Records one blit of the material's generation pass into the mask texture and attaches it
        /// to the camera. The buffer is reused while the same camera stays attached.
        /// </summary>
        private void EnsureGenerationBuffer(Camera camera)
        {
            if (_camera == camera && _generationBuffer != null)
            {
                return;
            }

            // Detach the old camera's generation buffer before replacing the Camera.
            if (_generationBuffer != null)
            {
                if (!RemoveGenerationBuffer())
                {
                    throw new InvalidOperationException(
                        "previous cloud mask generation buffer remains attached");
                }

                _camera = null;
            }

            // Until attachment succeeds, the buffer belongs to this local. On an exception it is
            // released here and the exception is rethrown to UpdateForCamera.
            CommandBuffer buffer = null;
            bool transferred = false;
            try
            {
                buffer = new CommandBuffer { name = GenerationBufferName };
                buffer.Blit(Texture2D.whiteTexture, _texture, _material, MaskGenerationPass);
                camera.AddCommandBuffer(GenerationCameraEvent, buffer);

                transferred = true;
                _camera = camera;
                _generationBuffer = buffer;
                buffer = null;
            }
            catch
            {
                if (transferred && buffer != null)
                {
                    _camera = camera;
                    _generationBuffer = buffer;
                    buffer = null;
                    RemoveGenerationBuffer();
                }

                ReleaseCommandBuffer(buffer);
                throw;
            }
        }

        /// <summary>
        /// Records one blit of the material's screen-space pass into the light's current render
        /// target at AfterScreenspaceMask. It follows the same replace-then-attach steps as the
        /// generation buffer.
        /// </summary>
        private void EnsureApplicationBuffer(Light light)
        {
            if (_light == light && _applicationBuffer != null)
            {
                return;
            }

            // Detach the old Light's application buffer before replacing the Light.
            if (_applicationBuffer != null && !RemoveApplicationBuffer())
            {
                throw new InvalidOperationException(
                    "previous screen-space shadow command buffer remains attached");
            }

            CommandBuffer buffer = null;
            bool transferred = false;
            try
            {
                buffer = new CommandBuffer { name = ApplicationBufferName };
                buffer.Blit(
                    Texture2D.whiteTexture,
                    BuiltinRenderTextureType.CurrentActive,
                    _material,
                    ScreenSpaceShadowPass);
                light.AddCommandBuffer(ApplicationLightEvent, buffer);

                transferred = true;
                _light = light;
                _applicationBuffer = buffer;
                buffer = null;
            }
            catch
            {
                if (transferred && buffer != null)
                {
                    _light = light;
                    _applicationBuffer = buffer;
                    buffer = null;
                    RemoveApplicationBuffer();
                }

                ReleaseCommandBuffer(buffer);
                throw;
            }
        }

        /// <summary>
        /// Pushes the per-frame parameters. Both matrices are rebuilt around the camera every call,
        /// so the mask window moves with the camera.
        /// </summary>
        private void UpdateMaterial(
            Vector3 cameraPosition,
            float waterLevel,
            float maskRadius,
            float maskSize,
            float effectFade,
            Vector2 cloudOffset,
            Matrix4x4 frustumCornersWs,
            bool useDepthNormals,
            float horizonFade)
        {
            bool cameraIsUnderwater = waterLevel > -9999f && cameraPosition.y < waterLevel;
            // Debug view and an underwater camera both write an effect fade of 0; otherwise the
            // fade is clamped to 0..1.
            float appliedEffectFade = _settings.DebugMaskView || cameraIsUnderwater
                ? 0f
                : Mathf.Clamp01(effectFade);

            Matrix4x4 uvToCloudXz = BuildUvToCloudXz(cameraPosition, maskSize);
            _worldToMaskUv = BuildWorldToMaskUv(cameraPosition, maskSize);

            // Settings that change only with the config revision are pushed first. The per-frame
            // values follow on every call.
            ApplyStaticSettingsIfNeeded();
            _material.SetVector(CloudOffsetId, new Vector4(cloudOffset.x, cloudOffset.y, 0f, 0f));
            _material.SetFloat(CloudEffectFadeId, appliedEffectFade);
            _material.SetFloat(
                MaskHorizonFadeId,
                _settings.DebugMaskView ? 1f : horizonFade);
            _material.SetFloat(MaskFadeStartId, maskRadius * MaskFadeStartFraction);
            _material.SetFloat(MaskFadeEndId, maskRadius);
            _material.SetMatrix(MaskUvToCloudXzId, uvToCloudXz);
            _material.SetTexture(CloudMaskTextureId, _texture);
            _material.SetMatrix(CloudMaskWorldToUvId, _worldToMaskUv);
            _material.SetMatrix(FrustumCornersWsId, frustumCornersWs);
            _material.SetVector(
                CameraWsId,
                new Vector4(cameraPosition.x, cameraPosition.y, cameraPosition.z, 1f));
            _material.SetFloat(UseDepthNormalsId, useDepthNormals ? 1f : 0f);
        }

        /// <summary>
        /// Skips material writes while CloudsRevision is unchanged. The initial -1 forces the first
        /// push unless the revision itself is -1.
        /// </summary>
        private void ApplyStaticSettingsIfNeeded()
        {
            if (_lastAppliedCloudsRevision == _settings.CloudsRevision)
            {
                return;
            }

            // The shader receives a reciprocal size. A 500 m cloud size gives 0.002, and the clamp
            // avoids dividing by zero or a negative size.
            _material.SetFloat(
                CloudScaleId,
                1f / Mathf.Max(_settings.CloudSizeMeters, 0.0001f));
            _material.SetFloat(CloudCoverageId, _settings.CloudCoverage);
            _material.SetFloat(CloudSoftnessId, _settings.EdgeSoftness);
            _material.SetFloat(ShadowStrengthId, _settings.ShadowStrength);
            _material.SetFloat(DebugMaskId, _settings.DebugMaskView ? 1f : 0f);
            _lastAppliedCloudsRevision = _settings.CloudsRevision;
        }

        /// <summary>
        /// R8 is preferred as a single-channel mask. The ARGB32 warning is logged once and re-armed
        /// whenever R8 is reported as supported again.
        /// </summary>
        private RenderTextureFormat GetMaskTextureFormat()
        {
            if (SystemInfo.SupportsRenderTextureFormat(RenderTextureFormat.R8))
            {
                _r8FallbackWarningWasLogged = false;
                return RenderTextureFormat.R8;
            }

            if (!_r8FallbackWarningWasLogged)
            {
                LogWarning("CloudShadows R8 cloud-mask render texture is unsupported; using ARGB32 compatibility fallback");
                _r8FallbackWarningWasLogged = true;
            }

            return RenderTextureFormat.ARGB32;
        }

        /// <summary>
        /// With AutoFadeAtLowSun off, the fade is always 1, so the horizon dwell never triggers a
        /// detach.
        /// </summary>
        private float CalculateHorizonFade(float sunDownwardAmount)
        {
            if (!_settings.AutoFadeAtLowSun)
            {
                return 1f;
            }

            return Mathf.SmoothStep(
                0f,
                1f,
                Mathf.InverseLerp(HorizonFadeStart, HorizonFadeEnd, sunDownwardAmount));
        }

        /// <summary>
        /// Returns true when nothing is attached. With no recorded camera, the buffer is released
        /// without a removal call. On failure the buffer and camera stay recorded so the removal
        /// can be retried.
        /// </summary>
        private bool RemoveGenerationBuffer()
        {
            CommandBuffer buffer = _generationBuffer;
            if (buffer == null)
            {
                return true;
            }

            if (_camera != null && !TryRemoveCameraBuffer(_camera, GenerationCameraEvent, buffer))
            {
                LogDetachFailure("cloud mask generation camera buffer");
                return false;
            }

            _generationBuffer = null;
            ReleaseCommandBuffer(buffer);
            return true;
        }

        /// <summary>
        /// Mirrors RemoveGenerationBuffer for the light-side buffer.
        /// </summary>
        private bool RemoveApplicationBuffer()
        {
            CommandBuffer buffer = _applicationBuffer;
            if (buffer == null)
            {
                return true;
            }

            if (_light != null && !TryRemoveLightBuffer(_light, ApplicationLightEvent, buffer))
            {
                LogDetachFailure("screen-space shadow light buffer");
                return false;
            }

            _applicationBuffer = null;
            ReleaseCommandBuffer(buffer);
            return true;
        }

        /// <summary>
        /// Logs only the first detach failure. Detach re-arms the flag once a full detach succeeds.
        /// </summary>
        private void LogDetachFailure(string resource)
        {
            if (_detachWarningWasLogged)
            {
                return;
            }

            LogWarning("CloudShadows could not remove its " + resource);
            _detachWarningWasLogged = true;
        }

        /// <summary>
        /// The field is cleared first so no later code can use a texture that is being destroyed. A
        /// failed Release is logged, and the object is still destroyed.
        /// </summary>
        private void ReleaseTexture()
        {
            RenderTexture texture = _texture;
            _texture = null;

            if (texture == null)
            {
                return;
            }

            try
            {
                if (texture.IsCreated())
                {
                    texture.Release();
                }
            }
            catch (Exception exception)
            {
                LogWarning(
                    "CloudShadows directional mask RenderTexture.Release failed: " +
                    FormatException(exception));
            }

            DestroyUnityObject(texture);
        }

        /// <summary>
        /// Maps mask UV in 0..1 to world XZ, the inverse of BuildWorldToMaskUv. With a centre x of
        /// 100 and size 300, u=0 gives x=-50 and u=1 gives x=250; row 1 does the same for z.
        /// </summary>
        private static Matrix4x4 BuildUvToCloudXz(Vector3 center, float maskSize)
        {
            Matrix4x4 matrix = Matrix4x4.zero;
            float safeSize = Mathf.Max(maskSize, 0.0001f);
            float halfSize = safeSize * 0.5f;
            matrix.SetRow(0, new Vector4(safeSize, 0f, 0f, center.x - halfSize));
            matrix.SetRow(1, new Vector4(0f, safeSize, 0f, center.z - halfSize));
            matrix.SetRow(2, new Vector4(0f, 0f, 1f, 0f));
            matrix.SetRow(3, new Vector4(0f, 0f, 0f, 1f));

            return matrix;
        }

        /// <summary>
        /// Maps world X and Z to mask UV with the camera at (0.5, 0.5). With a centre x of 100 and
        /// size 300, world x=100 maps to u=0.5, -50 to 0 and 250 to 1. Rows 2 and 3 stay identity.
        /// </summary>
        private static Matrix4x4 BuildWorldToMaskUv(Vector3 center, float maskSize)
        {
            float inverseSize = 1f / Mathf.Max(maskSize, 0.0001f);
            var rowX = new Vector4(inverseSize, 0f, 0f, 0.5f - center.x * inverseSize);
            var rowY = new Vector4(0f, 0f, inverseSize, 0.5f - center.z * inverseSize);

            Matrix4x4 matrix = Matrix4x4.identity;
            matrix.SetRow(0, rowX);
            matrix.SetRow(1, rowY);
            return matrix;
        }

        /// <summary>
        /// Both the light and the quality settings must allow shadows, or the screen-space shadow
        /// mask the application buffer targets is not drawn.
        /// </summary>
        private static bool HasScreenSpaceShadows(Light light)
        {
            return light != null &&
                light.shadows != LightShadows.None &&
                QualitySettings.shadows != ShadowQuality.Disable;
        }

        /// <summary>
        /// Takes EnvMan.instance's m_dirLight and rejects any light that is not directional.
        /// </summary>
        private static Light GetDirectionalLight()
        {
            EnvMan environment = EnvMan.instance;
            Light light = environment == null ? null : environment.m_dirLight;
            return light != null && light.type == LightType.Directional ? light : null;
        }

        /// <summary>
        /// Any exception counts as a failed removal, so callers can keep their references and
        /// retry.
        /// </summary>
        private static bool TryRemoveCameraBuffer(
            Camera camera,
            CameraEvent cameraEvent,
            CommandBuffer buffer)
        {
            try
            {
                camera.RemoveCommandBuffer(cameraEvent, buffer);
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static bool TryRemoveLightBuffer(
            Light light,
            LightEvent lightEvent,
            CommandBuffer buffer)
        {
            try
            {
                light.RemoveCommandBuffer(lightEvent, buffer);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Release errors are swallowed so cleanup paths always continue.
        /// </summary>
        private static void ReleaseCommandBuffer(CommandBuffer buffer)
        {
            try
            {
                buffer?.Release();
            }
            catch
            {
            }
        }

        private static void DestroyUnityObject(UnityEngine.Object unityObject)
        {
            if (unityObject == null)
            {
                return;
            }

            // Destroy is deferred and is only valid in play mode, so edit-mode cleanup uses
            // DestroyImmediate.
            if (Application.isPlaying)
            {
                UnityEngine.Object.Destroy(unityObject);
            }
            else
            {
                UnityEngine.Object.DestroyImmediate(unityObject);
            }
        }

        private static string GetObjectName(UnityEngine.Object unityObject)
        {
            return unityObject == null ? "<none>" : unityObject.name;
        }

        private static string FormatException(Exception exception)
        {
            return exception == null
                ? "<no exception>"
                : exception.GetType().Name + ": " + exception.Message;
        }

        private void LogWarning(string message)
        {
            try
            {
                _logger?.LogWarning(message);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Rate-limits error logs per context string: a context logs at most once per 10-second window,
    /// and errors inside the window are dropped, not queued. For example, errors at 0 s, 4 s and 11
    /// s log at 0 s and 11 s. Logging failures are swallowed.
    /// </summary>
    internal sealed class CloudShadowsErrorLimiter
    {
        private const int ErrorLogIntervalSeconds = 10;

        /// <summary>
        /// The interval is in Stopwatch ticks, so it matches the raw Stopwatch.GetTimestamp values
        /// stored per key.
        /// </summary>
        private static readonly long ErrorLogIntervalTicks =
            Stopwatch.Frequency * ErrorLogIntervalSeconds;

        private readonly ManualLogSource _logger;
        private Dictionary<string, long> _nextLogTimeByContext;

        internal CloudShadowsErrorLimiter(ManualLogSource logger)
        {
            _logger = logger;
        }

        internal void LogError(string context, Exception exception)
        {
            try
            {
                string key;
                if (!TryReserveLog(context, out key))
                {
                    return;
                }

                string detail = exception == null ? "<unknown error>" : exception.ToString();
                _logger?.LogError(key + ": " + detail);
            }
            catch
            {
            }
        }

        internal void LogError(string context, string detail)
        {
            try
            {
                string key;
                if (!TryReserveLog(context, out key))
                {
                    return;
                }

                _logger?.LogError(key + ": " + detail);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Null or empty contexts share one "&lt;unknown context&gt;" key. The dictionary is
        /// created on first use with ordinal comparison. A granted log moves that key's window
        /// forward by the full interval.
        /// </summary>
        private bool TryReserveLog(string context, out string key)
        {
            key = string.IsNullOrEmpty(context) ? "<unknown context>" : context;

            long now = Stopwatch.GetTimestamp();
            long nextAllowedTime;
            if (_nextLogTimeByContext != null &&
                _nextLogTimeByContext.TryGetValue(key, out nextAllowedTime) &&
                now < nextAllowedTime)
            {
                return false;
            }

            if (_nextLogTimeByContext == null)
            {
                _nextLogTimeByContext = new Dictionary<string, long>(StringComparer.Ordinal);
            }

            _nextLogTimeByContext[key] = now + ErrorLogIntervalTicks;
            return true;
        }
    }

    /// <summary>
    /// Plain data holder for runtime diagnostics with no behaviour; the nested renderer snapshot
    /// carries rendering-side state.
    /// </summary>
    internal sealed class CloudShadowsRuntimeSnapshot
    {
        internal bool WorldReady { get; set; }

        internal bool VisibilityTarget { get; set; }

        internal bool Enabled { get; set; }

        internal bool DebugMaskView { get; set; }

        internal bool IsNight { get; set; }

        internal float SunDownwardAmount { get; set; }

        internal bool IsWetWeather { get; set; }

        internal bool IsSnowing { get; set; }

        internal float SnowBuildup { get; set; }

        internal string CurrentEnvironmentName { get; set; }

        internal bool IsWinterSeason { get; set; }

        internal float WinterStrengthScale { get; set; }

        internal bool IsCloudShadowExcludedBiome { get; set; }

        internal bool IsUnderRoof { get; set; }

        internal bool AutoDisableAtNight { get; set; }

        internal bool AutoDisableInRain { get; set; }

        internal bool AutoFadeAtLowSun { get; set; }

        internal bool AutoDisableInSnow { get; set; }

        internal bool AutoDisableUnderRoof { get; set; }

        internal float WinterCloudShadowStrength { get; set; }

        internal bool AutoDisableInMistlandsAndAshlands { get; set; }

        internal float EffectFade { get; set; }

        internal bool CausticsVisibilityTarget { get; set; }

        internal bool CausticsSurfaceVisible { get; set; }

        internal float CausticsMetresToWaterPlane { get; set; }

        internal float CausticsFade { get; set; }

        internal float CausticsPhase { get; set; }

        internal bool CloudRenderRequested { get; set; }

        internal bool PostEffectRequested { get; set; }

        internal bool RenderRequested { get; set; }

        internal bool PreRenderSubscribed { get; set; }

        internal Vector2 TargetWindDirection { get; set; }

        internal float TargetWindSpeed { get; set; }

        internal float TargetWindIntensity { get; set; }

        internal float SmoothedWindSpeed { get; set; }

        internal Vector2 CloudShadowAdvectionDirection { get; set; }

        internal Vector2 SmoothedCausticsWindDirection { get; set; }

        internal float SmoothedCausticsWindIntensity { get; set; }

        internal Vector2 CloudOffset { get; set; }

        internal Vector4 CausticsWindOffsets { get; set; }

        internal int SettingsRevision { get; set; }

        internal EnvironmentPaletteSnapshot EnvironmentPalette { get; set; }

        internal MeadowsFirefliesSnapshot MeadowsFireflies { get; set; }

        internal PlainsFirefliesSnapshot PlainsFireflies { get; set; }

        internal WinterSeasonSnapshot WinterSeason { get; set; }

        internal CloudShadowsRendererSnapshot Renderer { get; set; }
    }
}
