/*
 * Loads a shader, a material and a caustics texture from an asset bundle beside the plugin, checks
 * that they match one exact layout, and uses them to drive a directional cloud cookie and an
 * optional full-screen post effect for one perspective, non-stereo camera at a time. Callers
 * attach with EnsureAttached, check the attachment each frame with VerifyAttachment, and call
 * UpdateForCamera before the camera renders; Detach and Dispose undo the camera changes. Each
 * update derives world-space frustum rays, the water level, fog and sun state, passes them to the
 * cookie, and uploads them to the post material only while the post buffer is requested.
 * Attachment fields are committed only after every step succeeds. When a removal fails, the fields
 * are kept so the same call can run again against the same camera and buffer.
 */
using BepInEx.Logging;
using System;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;

namespace CloudShadows
{
    /// <summary>
    /// Owns the optional post-effect command buffer and the directional cloud
    /// cookie for one camera. Failed attachments are rolled back so the owner
    /// can retry or remove the renderer.
    /// </summary>
    internal sealed class CloudShadowsRenderer : IDisposable
    {
        /// <summary>
        /// Set when Dispose could not detach. The renderer then stays alive and usable, and a later
        /// Dispose call clears this flag once Detach finally succeeds.
        /// </summary>
        internal bool DisposalPending { get; private set; }

        /// <summary>
        /// TryAcceptShader requires an ordinal, case-sensitive match with this name, both for the
        /// material's shader and for the standalone shader asset.
        /// </summary>
        private const string ShaderName = "Hidden/ValheimVisualEnhanced/Main";
        /// <summary>
        /// Resolved as &lt;plugin directory&gt;/assets/&lt;this name&gt;; EnsureResources tries no
        /// other location.
        /// </summary>
        private const string BundleFileName = "valheimvisualenhanced";
        /// <summary>
        /// The bundle must list exactly these three asset paths (compared ignoring case) and
        /// nothing else, or TryLoadCandidate rejects it and reports the names it found.
        /// </summary>
        private const string MaterialAssetPath =
            "assets/valheimvisualenhanced/materials/valheimvisualenhancedmat.mat";
        private const string ShaderAssetPath =
            "assets/valheimvisualenhanced/shaders/valheimvisualenhanced.shader";
        private const string CausticsTextureAssetPath =
            "assets/valheimvisualenhanced/textures/causticsripplemask.png";
        /// <summary>
        /// Compared ignoring case against the loaded texture's object name, as a separate check
        /// from the asset path.
        /// </summary>
        private const string CausticsTextureName = "CausticsRippleMask";
        /// <summary>
        /// After a failed load, EnsureResources waits this many seconds of the caller-supplied
        /// clock before it touches the disk again.
        /// </summary>
        private const float ResourceRetryIntervalSeconds = 5f;
        private const string TemporaryRenderTargetName = "_ValheimVisualEnhancedTemporaryRT";
        private const float LiquidSurfaceWaveFactor = 1f;
        /// <summary>
        /// Floating.GetLiquidLevel results at or below this value count as no water at that
        /// position. TryGetLiquidLevel also reports this value when the call throws.
        /// </summary>
        private const float NoLiquidLevel = -10000f;
        /// <summary>
        /// Caustics begin fading at this fraction of the draw distance. With a draw distance of 50
        /// m, the fade runs from 30 m to 50 m.
        /// </summary>
        private const float CausticsDistanceFadeStartFraction = 0.6f;
        /// <summary>
        /// Linear luminance that maps to a full sun response of 1. Brighter light is clamped, so
        /// any luminance of 1.7 or more gives the same response.
        /// </summary>
        private const float CausticsFullSunLuminance = 1.7f;
        /// <summary>
        /// Channel weights for the luminance sum in CalculateCausticsSunResponse. They add up to
        /// exactly one, so grey light of value L has luminance L.
        /// </summary>
        private const float CausticsLuminanceRed = 0.2126f;
        private const float CausticsLuminanceGreen = 0.7152f;
        private const float CausticsLuminanceBlue = 0.0722f;
        /// <summary>
        /// DepthNormals is used only while the far clip plane is at or below this distance. Above
        /// it, a Depth request is added instead, and VerifyAttachment rebuilds the attachment if
        /// the plane later grows past it.
        /// </summary>
        private const float MaximumDepthNormalsFarClipPlane = 4096f;
        /// <summary>
        /// Shader-side flags are uploaded as floats, with 0 for off and 1 for on.
        /// </summary>
        private const float FogDisabled = 0f;
        private const float FogEnabled = 1f;
        private const float DebugMaskDisabled = 0f;
        private const float DebugMaskEnabled = 1f;
        private const float DepthNormalsDisabled = 0f;
        private const float DepthNormalsEnabled = 1f;
        /// <summary>
        /// Every add and every remove must use this same event, because RemoveCommandBuffer only
        /// searches the list for the event it is given.
        /// </summary>
        private const CameraEvent EffectCameraEvent = CameraEvent.BeforeForwardAlpha;

        /// <summary>
        /// Property id of the pooled render target that the post buffer copies the camera image
        /// into before the material pass writes back.
        /// </summary>
        private static readonly int TemporaryRenderTargetId =
            Shader.PropertyToID(TemporaryRenderTargetName);
        /// <summary>
        /// Ids are resolved once per type, so the per-frame Set calls avoid string lookups.
        /// </summary>
        private static readonly int FrustumCornersWsId = ShaderIds.FrustumCornersWs;
        private static readonly int CameraWsId = ShaderIds.CameraWs;
        private static readonly int WaterLevelId = ShaderIds.WaterLevel;
        private static readonly int ShadowStrengthId = ShaderIds.ShadowStrength;
        private static readonly int CloudEffectFadeId = ShaderIds.CloudEffectFade;
        private static readonly int CloudCookieTextureId = ShaderIds.CloudCookieTexture;
        private static readonly int CloudCookieAvailableId = ShaderIds.CloudCookieAvailable;
        private static readonly int CloudCookieWorldToUvId = ShaderIds.CloudCookieWorldToUv;
        private static readonly int FogEnabledId = ShaderIds.FogEnabled;
        private static readonly int FogModeId = ShaderIds.FogMode;
        private static readonly int FogDensityId = ShaderIds.FogDensity;
        private static readonly int FogStartId = ShaderIds.FogStart;
        private static readonly int FogEndId = ShaderIds.FogEnd;
        private static readonly int FogColorId = ShaderIds.FogColor;
        private static readonly int SunFogColorId = ShaderIds.SunFogColor;
        private static readonly int SunDirectionId = ShaderIds.SunDirection;
        private static readonly int DebugMaskId = ShaderIds.DebugMask;
        private static readonly int UseDepthNormalsId = ShaderIds.UseDepthNormals;
        private static readonly int CausticsTextureId = ShaderIds.CausticsTexture;
        private static readonly int CausticsScaleId = ShaderIds.CausticsScale;
        private static readonly int CausticsMaximumDepthId = ShaderIds.CausticsMaximumDepth;
        private static readonly int CausticsFadeStartId = ShaderIds.CausticsFadeStart;
        private static readonly int CausticsFadeEndId = ShaderIds.CausticsFadeEnd;
        private static readonly int CausticsStrengthId = ShaderIds.CausticsStrength;
        private static readonly int CausticsPhaseId = ShaderIds.CausticsPhase;
        private static readonly int CausticsFlowingMotionId = ShaderIds.CausticsFlowingMotion;
        private static readonly int CausticsWindOffsetId = ShaderIds.CausticsWindOffset;
        private static readonly int CausticsLightColorId = ShaderIds.CausticsLightColor;
        private static readonly int CausticsSunResponseId = ShaderIds.CausticsSunResponse;
        private static readonly int CausticsInterferenceId = ShaderIds.CausticsInterference;
        private static readonly int CausticsDistortionId = ShaderIds.CausticsDistortion;

        private readonly ManualLogSource _logger;
        private readonly CloudShadowsErrorLimiter _errorLimiter;
        private readonly string _pluginDirectory;
        private readonly CloudShadowsConfig _settings;
        /// <summary>
        /// _bundle, _shader, _material, _directionalCookie and _causticsTexture form one resource
        /// set. EnsureResources treats the set as ready only when all five are present, and tears
        /// down a partial set before it reloads.
        /// </summary>
        private AssetBundle _bundle;
        private Shader _shader;
        private Material _material;
        private CloudShadowsDirectionalCookie _directionalCookie;
        private Texture2D _causticsTexture;
        private string _loadedBundlePath;
        private int _bundleAssetCount;
        /// <summary>
        /// The live attachment. _commandBuffer stays null when only the cookie path is attached, so
        /// a non-null camera with a null buffer is a valid state.
        /// </summary>
        private Camera _attachedCamera;
        private CommandBuffer _commandBuffer;
        /// <summary>
        /// The depth mode seen before attaching and the mode this renderer wrote.
        /// RestoreDepthTextureMode reverts only if the camera still holds the written value.
        /// </summary>
        private DepthTextureMode _originalDepthTextureMode;
        private DepthTextureMode _appliedDepthTextureMode;
        /// <summary>
        /// Time, on the caller's clock, before which EnsureResources will not retry a load. It is
        /// set to 0 after a successful load.
        /// </summary>
        private float _nextResourceRetryTime;
        /// <summary>
        /// Each *WasLogged flag keeps a recurring failure to one log entry until the matching
        /// success clears the flag again.
        /// </summary>
        private bool _resourceFailureWasLogged;
        private bool _attachmentFailureWasLogged;
        private bool _attachmentHealthWarningWasLogged;
        private bool _preRenderFailureWasLogged;
        private bool _detachFailureWasLogged;
        private bool _waterLevelFallbackWarningWasLogged;
        /// <summary>
        /// True after GetWaterLevel fell back to 0. While it is set,
        /// GetMetresToWaterPlaneAlongLowestRay reports 0.
        /// </summary>
        private bool _waterLevelIsEstimated;
        private bool _causticsLightWarningWasLogged;
        private bool _depthRestoreWarningWasLogged;
        private bool _disposed;
        /// <summary>
        /// The depth texture chosen at attach time. It is None while detached, and
        /// HasSelectedDepthSource treats None as a mismatch.
        /// </summary>
        private CloudShadowsDepthSource _depthSource;
        private bool _postEffectRequested;
        private bool _depthTextureModeWasChanged;
        /// <summary>
        /// HDR flag captured at attach time, because the temporary target format in the post buffer
        /// is chosen from it.
        /// </summary>
        private bool _attachedCameraAllowHdr;
        /// <summary>
        /// Last depth source uploaded to the material; ApplyDepthSourceIfNeeded compares against it
        /// to skip redundant uploads.
        /// </summary>
        private CloudShadowsDepthSource _lastAppliedDepthSource;
        /// <summary>
        /// The last light and water values, kept only for CreateSnapshot.
        /// </summary>
        private float _lastWaterLevel;
        private float _lastCausticsLightIntensity;
        private float _lastCausticsSunResponse;

        // Reused every frame so the frustum and reach calculations do not allocate.
        private readonly Vector3[] _farPlaneCorners = new Vector3[4];
        /// <summary>
        /// Far-plane corners divided by the far distance. They stay valid until the projection
        /// matrix or the far plane changes.
        /// </summary>
        private readonly Vector3[] _cameraSpaceRays = new Vector3[4];
        /// <summary>
        /// A separate scratch array for the water-reach query, so that query cannot overwrite the
        /// cached rays.
        /// </summary>
        private readonly Vector3[] _reachTestCorners = new Vector3[4];
        /// <summary>
        /// Reset to -1 on every load and on material destruction, so the next
        /// ApplyStaticSettingsIfNeeded re-uploads unless the settings revision is itself -1.
        /// </summary>
        private int _lastAppliedCausticsRevision = -1;
        private Color _lastCausticsLightColor = Color.black;
        /// <summary>
        /// Cache key for _cameraSpaceRays. ResetFrustumCache clears it whenever the attachment
        /// changes.
        /// </summary>
        private Matrix4x4 _cachedProjectionMatrix;
        private float _cachedFarClipPlane;
        private bool _hasCachedFrustum;
        /// <summary>
        /// Captured when a bundle loads. It decides whether colors are converted to linear before
        /// they are uploaded.
        /// </summary>
        private bool _useLinearColorSpace;

        internal CloudShadowsRenderer(
            ManualLogSource logger,
            string pluginDirectory,
            CloudShadowsConfig settings)
        {
            _logger = logger;
            _errorLimiter = new CloudShadowsErrorLimiter(logger);
            _pluginDirectory = pluginDirectory;
            // Only settings is required. LogDebug and LogWarning skip a null logger, and a blank
            // plugin directory makes every load fail with a logged reason.
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        }

        internal Camera AttachedCamera
        {
            get { return _attachedCamera; }
        }

        internal bool IsAttachedTo(Camera camera)
        {
            // Unity's overloaded == makes a destroyed camera compare equal to null, so a destroyed
            // attached camera is never reported as attached.
            return camera != null && _attachedCamera == camera;
        }

        /// <summary>
        /// Attaches when needed and adds or removes the post buffer from an
        /// existing attachment. The cookie path can render without it.
        /// </summary>
        internal bool EnsureAttached(
            Camera camera,
            float currentTime,
            bool cloudRenderRequested,
            bool postEffectRequested,
            float effectFade,
            Vector2 cloudOffset,
            float causticsFade,
            float causticsPhase,
            Vector4 causticsWindOffsets)
        {
            // Returns false without logging once disposed or when no camera is given.
            if (_disposed || camera == null)
            {
                return false;
            }

            // Orthographic and stereo cameras are rejected. If this camera was attached earlier,
            // it is detached first, and a failed detach is reported instead of the
            // unsupported-camera reason.
            if (camera.orthographic || camera.stereoEnabled)
            {
                if (IsAttachedTo(camera) && !Detach())
                {
                    LogAttachmentFailure(
                        "a previous command buffer could not be removed safely");
                    return false;
                }

                LogAttachmentFailure(camera.orthographic
                    ? "orthographic cameras are not supported: " + GetCameraName(camera)
                    : "stereo cameras are not supported: " + GetCameraName(camera));
                return false;
            }

            // Already attached to this camera: only the post buffer is added or removed. Resources
            // are not reloaded and the material is not updated here; per-frame values reach it
            // through UpdateForCamera.
            if (IsAttachedTo(camera))
            {
                return EnsurePostEffectBuffer(camera, postEffectRequested);
            }

            // Switching cameras. The old attachment, including one kept after a failed rollback,
            // must be removed before a new one is built, or its buffer would be orphaned on the
            // old camera.
            if (_attachedCamera != null || _commandBuffer != null)
            {
                if (!Detach())
                {
                    LogAttachmentFailure(
                        "a previous command buffer could not be removed safely");
                    return false;
                }
            }

            // Loading is throttled, so this can return false for up to five seconds after a failed
            // load without touching the disk.
            if (!EnsureResources(currentTime))
            {
                return false;
            }

            // The fade, offset and caustics arguments are used only on this path, to fill the
            // material before the first frame.
            return Attach(
                camera,
                cloudRenderRequested,
                postEffectRequested,
                effectFade,
                cloudOffset,
                causticsFade,
                causticsPhase,
                causticsWindOffsets);
        }

        /// <summary>
        /// Checks that the attached camera still matches the state the
        /// attachment was built for; otherwise detaches so it can be rebuilt.
        /// </summary>
        internal bool VerifyAttachment(Camera camera)
        {
            try
            {
                // A camera other than the attached one returns false without any detach, so
                // verifying an unrelated camera leaves the attachment in place.
                if (!IsAttachedTo(camera))
                {
                    return false;
                }

                // Rebuild when the camera became orthographic or stereo, when another component
                // cleared the depth flag this attachment relies on, or when the far plane grew
                // beyond the DepthNormals limit.
                if (camera.orthographic ||
                    camera.stereoEnabled ||
                    !HasSelectedDepthSource(camera.depthTextureMode) ||
                    (_depthSource == CloudShadowsDepthSource.DepthNormals &&
                        camera.farClipPlane > MaximumDepthNormalsFarClipPlane))
                {
                    LogDebug("CloudShadows renderer state changed; rebuilding camera attachment");
                    Detach();
                    return false;
                }

                // The temporary target format in the post buffer was chosen from allowHDR, so a
                // change means the buffer must be rebuilt.
                if (camera.allowHDR != _attachedCameraAllowHdr)
                {
                    LogDebug("CloudShadows camera HDR mode changed; rebuilding command buffer");
                    Detach();
                    return false;
                }

                _attachmentHealthWarningWasLogged = false;
                return true;
            }
            catch (Exception exception)
            {
                // Any exception while inspecting the camera also forces a rebuild. The warning is
                // logged once per failure streak, and a healthy check clears the flag.
                if (!_attachmentHealthWarningWasLogged)
                {
                    LogWarning(
                        "CloudShadows could not inspect its camera attachment; rebuilding it: " +
                        FormatException(exception));
                    _attachmentHealthWarningWasLogged = true;
                }

                Detach();
                return false;
            }
        }

        /// <summary>
        /// Updates the cookie and post-effect material for the attached camera
        /// before it renders.
        /// </summary>
        internal bool UpdateForCamera(
            Camera renderingCamera,
            bool cloudRenderRequested,
            float effectFade,
            Vector2 cloudOffset,
            float causticsFade,
            float causticsPhase,
            Vector4 causticsWindOffsets)
        {
            try
            {
                // Only the attached camera is updated. Any other camera returns false, as does a
                // renderer without a material.
                if (_disposed ||
                    renderingCamera == null ||
                    renderingCamera != _attachedCamera ||
                    _material == null)
                {
                    return false;
                }

                UpdateMaterialForCamera(
                    renderingCamera,
                    cloudRenderRequested,
                    effectFade,
                    cloudOffset,
                    causticsFade,
                    causticsPhase,
                    causticsWindOffsets);
                _preRenderFailureWasLogged = false;
                return true;
            }
            catch (Exception exception)
            {
                // Exceptions stop here so a failed frame does not propagate into rendering. Only
                // the first failure in a streak is logged, and a successful update re-arms the
                // log.
                if (!_preRenderFailureWasLogged)
                {
                    LogError("CloudShadows pre-render update failed", exception);
                    _preRenderFailureWasLogged = true;
                }

                return false;
            }
        }

        /// <summary>
        /// Removes our command buffer before releasing buffer-owned resources.
        /// Its state is retained and Detach is retried if removal fails.
        /// </summary>
        internal bool Detach()
        {
            // Fields are copied first because ClearAttachmentState wipes them before the depth
            // mode is restored and the buffer is released.
            Camera camera = _attachedCamera;
            CommandBuffer buffer = _commandBuffer;
            string cameraName = GetCameraName(camera);
            DepthTextureMode originalDepthTextureMode = _originalDepthTextureMode;
            DepthTextureMode appliedDepthTextureMode = _appliedDepthTextureMode;
            bool depthWasChanged = _depthTextureModeWasChanged;

            // The cookie detaches first. If it refuses, nothing else has changed yet, and false
            // lets the caller try again later.
            if (_directionalCookie != null && !_directionalCookie.Detach())
            {
                return false;
            }

            try
            {
                // A null buffer means only the cookie path was attached, so nothing has to be
                // removed from the camera.
                if (buffer != null && camera != null)
                {
                    camera.RemoveCommandBuffer(EffectCameraEvent, buffer);
                }
            }
            catch (Exception exception)
            {
                if (!_detachFailureWasLogged)
                {
                    LogError("CloudShadows buffer removal from camera failed", exception);
                    _detachFailureWasLogged = true;
                }

                // On a removal failure all attachment fields stay set, so the next Detach targets
                // the same camera and buffer again.
                return false;
            }
            _detachFailureWasLogged = false;
            ClearAttachmentState();

            // The depth restore and buffer release use the copies taken above, since the fields
            // have already been cleared.
            RestoreDepthTextureMode(
                camera, originalDepthTextureMode, appliedDepthTextureMode, depthWasChanged);
            ReleaseCommandBuffer(buffer);
            if (buffer != null)
            {
                LogDebug("CloudShadows buffer removed: " + cameraName);
            }

            return true;
        }

        internal CloudShadowsRendererSnapshot CreateSnapshot()
        {
            Camera camera = _attachedCamera;
            DepthTextureMode currentDepthTextureMode = 0;
            int cameraCommandBufferCount = 0;
            string actualRenderingPath = "<none>";
            bool cameraAllowsHdr = false;

            try
            {
                // Camera properties are read inside a try. A failure only turns the rendering path
                // into an unavailable marker; values read before the throw are kept and all other
                // fields still report.
                if (camera != null)
                {
                    currentDepthTextureMode = camera.depthTextureMode;
                    cameraCommandBufferCount = camera.commandBufferCount;
                    actualRenderingPath = camera.actualRenderingPath.ToString();
                    cameraAllowsHdr = camera.allowHDR;
                }
            }
            catch (Exception exception)
            {
                actualRenderingPath = "<unavailable: " + FormatException(exception) + ">";
            }

            return new CloudShadowsRendererSnapshot
            {
                ResourcesReady = _bundle != null &&
                    _shader != null &&
                    _material != null &&
                    _directionalCookie != null &&
                    _causticsTexture != null,
                BundlePath = string.IsNullOrEmpty(_loadedBundlePath) ? "<none>" : _loadedBundlePath,
                BundleAssetCount = _bundleAssetCount,
                ShaderName = GetObjectName(_shader),
                MaterialName = GetObjectName(_material),
                CausticsTextureName = GetObjectName(_causticsTexture),
                CausticsTextureSize = GetTextureSize(_causticsTexture),
                CausticsLightColor = _lastCausticsLightColor,
                CausticsLightIntensity = _lastCausticsLightIntensity,
                CausticsSunResponse = _lastCausticsSunResponse,
                CausticsEnabled = _settings.CausticsEnabled,
                CausticsIntensity = _settings.CausticsIntensity,
                CausticsPatternSizeMeters = _settings.CausticsPatternSizeMeters,
                CausticsAnimationSpeed = _settings.CausticsAnimationSpeed,
                CausticsFlowingMotion = _settings.CausticsFlowingMotion,
                CausticsMaximumDepthMeters = _settings.CausticsMaximumDepthMeters,
                CausticsDrawDistanceMeters = _settings.CausticsDrawDistanceMeters,
                PostEffectRequested = _postEffectRequested,
                CommandBufferAttached = camera != null && _commandBuffer != null,
                CameraName = GetCameraName(camera),
                CameraRenderingPath = actualRenderingPath,
                CameraAllowHdr = cameraAllowsHdr,
                DepthSource = _depthSource.ToString(),
                OriginalDepthMode = _originalDepthTextureMode.ToString(),
                AppliedDepthMode = _appliedDepthTextureMode.ToString(),
                CurrentDepthMode = currentDepthTextureMode.ToString(),
                DepthModeWasChanged = _depthTextureModeWasChanged,
                CameraCommandBufferCount = cameraCommandBufferCount,
                LastWaterLevel = _lastWaterLevel,
                AppliedCausticsRevision = _lastAppliedCausticsRevision,
                DisposalPending = DisposalPending,
                DirectionalCookie = _directionalCookie?.CreateSnapshot()
            };
        }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            // If Detach fails, _disposed stays false so a later Dispose retries. The bundle,
            // material and cookie stay alive because the attached buffer still blits with the
            // material.
            if (!Detach())
            {
                DisposalPending = true;
                LogError(
                    "CloudShadows renderer disposal incomplete",
                    "command buffer is still attached; resources were kept alive");
                return;
            }

            _disposed = true;
            DisposalPending = false;
            // Teardown runs cookie first, then the material copy, then the bundle with
            // unloadAllLoadedObjects, which also unloads the shader and texture that came from it.
            if (_directionalCookie != null)
            {
                _directionalCookie.Dispose();
                _directionalCookie = null;
            }
            DestroyMaterial();
            UnloadBundle(true);
        }

        private bool Attach(
            Camera camera,
            bool cloudRenderRequested,
            bool postEffectRequested,
            float effectFade,
            Vector2 cloudOffset,
            float causticsFade,
            float causticsPhase,
            Vector4 causticsWindOffsets)
        {
            // Results are kept in locals and copied to fields only after every step succeeds, so
            // the catch block knows exactly what to undo.
            CommandBuffer cameraBuffer = null;
            bool cameraBufferAdded = false;
            DepthTextureMode originalDepthTextureMode = 0;
            DepthTextureMode appliedDepthTextureMode = 0;
            bool depthTextureModeWasChanged = false;
            CloudShadowsDepthSource depthSource = CloudShadowsDepthSource.None;

            try
            {
                // SelectDepthSource may write the camera's depthTextureMode. The out values let
                // the rollback restore it.
                depthSource = SelectDepthSource(
                    camera, out originalDepthTextureMode, out appliedDepthTextureMode,
                    out depthTextureModeWasChanged);
                // Set before the material update, because UpdateMaterialForCamera tells the cookie
                // whether DepthNormals is in use and uploads the choice through
                // ApplyDepthSourceIfNeeded.
                _depthSource = depthSource;
                // The cache may hold another camera's frustum, so it is cleared before the first
                // update.
                ResetFrustumCache();
                // The material is filled before the buffer is added, so the first frame that runs
                // the buffer already has valid values.
                UpdateMaterialForCamera(
                    camera,
                    cloudRenderRequested,
                    effectFade,
                    cloudOffset,
                    causticsFade,
                    causticsPhase,
                    causticsWindOffsets);

                // Without a post-effect request only the cookie path is attached, and the buffer
                // stays null.
                if (postEffectRequested)
                {
                    cameraBuffer = CreateCommandBuffer(camera);
                    camera.AddCommandBuffer(EffectCameraEvent, cameraBuffer);
                    cameraBufferAdded = true;
                }

                _attachedCamera = camera;
                _commandBuffer = cameraBuffer;
                _postEffectRequested = postEffectRequested;
                _originalDepthTextureMode = originalDepthTextureMode;
                _appliedDepthTextureMode = appliedDepthTextureMode;
                _depthTextureModeWasChanged = depthTextureModeWasChanged;
                _attachedCameraAllowHdr = camera.allowHDR;
                _attachmentFailureWasLogged = false;
                _attachmentHealthWarningWasLogged = false;
                LogDebug(postEffectRequested
                    ? string.Format(
                        "CloudShadows post buffer added: {0}; depth={1}",
                        GetCameraName(camera),
                        depthSource)
                    : string.Format(
                        "CloudShadows cloud-mask attachment added: {0}; depth={1}",
                        GetCameraName(camera),
                        depthSource));
                return true;
            }
            catch (Exception exception)
            {
                LogAttachmentFailure(FormatException(exception));

                // Rollback runs in reverse: remove the buffer from the camera, detach the cookie,
                // release the buffer, restore the depth mode, then clear the fields.
                if (cameraBufferAdded &&
                    camera != null &&
                    cameraBuffer != null)
                {
                    try
                    {
                        camera.RemoveCommandBuffer(EffectCameraEvent, cameraBuffer);
                    }
                    catch (Exception rollbackException)
                    {
                        // If the buffer cannot be taken off the camera, the attachment is recorded
                        // as if it had succeeded. A later Detach can then retry the removal
                        // instead of losing track of the buffer.
                        LogError(
                            "CloudShadows failed to roll back added buffer",
                            rollbackException);
                        _attachedCamera = camera;
                        _commandBuffer = cameraBuffer;
                        _postEffectRequested = postEffectRequested;
                        _originalDepthTextureMode = originalDepthTextureMode;
                        _appliedDepthTextureMode = appliedDepthTextureMode;
                        _depthTextureModeWasChanged = depthTextureModeWasChanged;
                        _depthSource = depthSource;
                        return false;
                    }
                }

                // A failed cookie rollback is reported, but the remaining rollback steps still
                // run.
                if (_directionalCookie != null && !_directionalCookie.Detach())
                {
                    LogAttachmentFailure(
                        "cloud shadow mask buffers could not be rolled back safely");
                }

                ReleaseCommandBuffer(cameraBuffer);
                RestoreDepthTextureMode(
                    camera,
                    originalDepthTextureMode,
                    appliedDepthTextureMode,
                    depthTextureModeWasChanged);
                ClearAttachmentState();
                return false;
            }
        }

        private bool EnsurePostEffectBuffer(Camera camera, bool postEffectRequested)
        {
            CommandBuffer currentBuffer = _commandBuffer;
            // Removal path. It keeps the cookie attachment and the depth mode, and touches only
            // the post buffer.
            if (!postEffectRequested)
            {
                if (currentBuffer == null)
                {
                    _postEffectRequested = false;
                    return true;
                }

                try
                {
                    // A failed removal keeps the buffer and the request flag and returns false, so
                    // the next call tries the removal again.
                    camera.RemoveCommandBuffer(EffectCameraEvent, currentBuffer);
                }
                catch (Exception exception)
                {
                    if (!_detachFailureWasLogged)
                    {
                        LogError("CloudShadows post buffer removal from camera failed", exception);
                        _detachFailureWasLogged = true;
                    }

                    return false;
                }
                _detachFailureWasLogged = false;

                _commandBuffer = null;
                _postEffectRequested = false;
                ReleaseCommandBuffer(currentBuffer);
                LogDebug("CloudShadows post buffer removed: " + GetCameraName(camera));
                return true;
            }

            // The buffer is already present, so only the request flag is refreshed.
            if (currentBuffer != null)
            {
                _postEffectRequested = true;
                return true;
            }

            try
            {
                // The buffer is recorded only after AddCommandBuffer succeeds. On failure it is
                // released and the fields keep their previous null buffer.
                currentBuffer = CreateCommandBuffer(camera);
                camera.AddCommandBuffer(EffectCameraEvent, currentBuffer);

                _commandBuffer = currentBuffer;
                _postEffectRequested = true;
                _detachFailureWasLogged = false;
                LogDebug("CloudShadows post buffer added: " + GetCameraName(camera));
                return true;
            }
            catch (Exception exception)
            {
                ReleaseCommandBuffer(currentBuffer);
                LogAttachmentFailure(FormatException(exception));
                return false;
            }
        }

        private bool EnsureResources(float currentTime)
        {
            // Fast path when the whole resource set is present.
            if (_bundle != null &&
                _shader != null &&
                _material != null &&
                _directionalCookie != null &&
                _causticsTexture != null)
            {
                return true;
            }

            // Throttle. After a failure at time 12, the next attempt happens at time 17 or later.
            if (currentTime < _nextResourceRetryTime)
            {
                return false;
            }

            // The retry time is pushed forward before loading, so every failed attempt waits the
            // full interval. A success resets it to 0 below.
            _nextResourceRetryTime = currentTime + ResourceRetryIntervalSeconds;

            // A reinitialisation attempt cannot overlap loaded objects.
            if (_bundle != null ||
                _shader != null ||
                _material != null ||
                _directionalCookie != null ||
                _causticsTexture != null)
            {
                // The cookie must release its own attachments before it can be disposed. If it
                // cannot, the reset is postponed to the next retry window and the partial set is
                // left as it is.
                if (_directionalCookie != null)
                {
                    if (!_directionalCookie.Detach())
                    {
                        LogError(
                            "CloudShadows resource reset postponed",
                            "cloud shadow mask resources are still attached");
                        return false;
                    }

                    _directionalCookie.Dispose();
                    _directionalCookie = null;
                }
                DestroyMaterial();
                UnloadBundle(true);
            }

            // With plugin directory "P", the bundle is looked up at
            // P/assets/valheimvisualenhanced.
            string bundlePath = string.IsNullOrWhiteSpace(_pluginDirectory)
                ? null
                : Path.Combine(_pluginDirectory, "assets", BundleFileName);

            string failure;
            if (string.IsNullOrWhiteSpace(bundlePath))
            {
                failure = "plugin directory is unavailable";
            }
            else if (!File.Exists(bundlePath))
            {
                failure = bundlePath + ": file not found";
            }
            else if (TryLoadCandidate(bundlePath, out failure))
            {
                // A success clears the throttle and the logged flag, so a later failure is
                // reported again.
                _nextResourceRetryTime = 0f;
                _resourceFailureWasLogged = false;
                LogDebug("CloudShadows bundle loaded: " + bundlePath);
                return true;
            }
            else
            {
                failure = bundlePath + ": " + failure;
            }

            // Only the first failure in a streak is logged. Further attempts every five seconds
            // stay silent until a load succeeds.
            if (!_resourceFailureWasLogged)
            {
                LogError("CloudShadows resource initialization failed", failure);
                _resourceFailureWasLogged = true;
            }

            return false;
        }

        private bool TryLoadCandidate(string bundlePath, out string failure)
        {
            // Candidate locals own the new objects. Each is set to null once ownership moves to a
            // field or to the cookie, and the finally block destroys whatever is still referenced.
            AssetBundle candidateBundle = null;
            Material candidateMaterial = null;
            Material candidateCookieMaterial = null;
            CloudShadowsDirectionalCookie candidateCookie = null;

            try
            {
                candidateBundle = AssetBundle.LoadFromFile(bundlePath);
                if (candidateBundle == null)
                {
                    failure = "AssetBundle.LoadFromFile returned null";
                    return false;
                }

                // The bundle must hold exactly three assets: one .mat, one .shader and one .png at
                // the expected paths. A fourth asset or a renamed path fails with the counts and
                // all names in the message.
                string[] assetNames =
                    candidateBundle.GetAllAssetNames() ?? Array.Empty<string>();
                int materialCount = CountAssetNames(assetNames, ".mat");
                int shaderCount = CountAssetNames(assetNames, ".shader");
                int textureCount = CountAssetNames(assetNames, ".png");
                if (assetNames.Length != 3 ||
                    materialCount != 1 ||
                    shaderCount != 1 ||
                    textureCount != 1 ||
                    !ContainsAssetName(assetNames, MaterialAssetPath) ||
                    !ContainsAssetName(assetNames, ShaderAssetPath) ||
                    !ContainsAssetName(assetNames, CausticsTextureAssetPath))
                {
                    failure = string.Format(
                        "unexpected asset layout: total={0}, ", assetNames.Length) +
                        string.Format(
                            "materials={0}, shaders={1}, ", materialCount, shaderCount) +
                        string.Format(
                            "textures={0}; names=[{1}]",
                            textureCount,
                            string.Join(", ", assetNames));
                    return false;
                }

                // Loading every texture confirms there is exactly one and that it is a Texture2D.
                // The texture loaded by path must then be that same object.
                Texture[] causticsTextures = candidateBundle.LoadAllAssets<Texture>();
                if (causticsTextures.Length != 1 ||
                    !(causticsTextures[0] is Texture2D))
                {
                    failure = string.Format(
                        "bundle must contain exactly one Texture2D; textures={0}",
                        causticsTextures.Length);
                    return false;
                }

                Texture2D candidateTexture =
                    candidateBundle.LoadAsset<Texture2D>(CausticsTextureAssetPath);
                if (candidateTexture == null)
                {
                    failure =
                        "texture load returned null: " + CausticsTextureAssetPath;
                    return false;
                }

                if (causticsTextures[0] != candidateTexture)
                {
                    failure =
                        "the texture at the expected path is not the bundle's only texture";
                    return false;
                }

                // The import settings are checked before any material is created, so a wrong
                // texture costs no material allocation.
                if (!TryAcceptCausticsTexture(candidateTexture, out string textureFailure))
                {
                    failure = "caustics texture rejected: " + textureFailure;
                    return false;
                }

                // The bundle's material is preferred and copied with new Material, leaving the
                // bundle asset unchanged. If it is missing or its shader fails the checks, a fresh
                // material is built from the shader asset, and a failure of both reports both
                // reasons.
                Shader acceptedShader = null;
                string materialRejection = null;
                Material sourceMaterial =
                    candidateBundle.LoadAsset<Material>(MaterialAssetPath);
                if (sourceMaterial == null)
                {
                    materialRejection = "material load returned null: " + MaterialAssetPath;
                }
                else if (!TryAcceptShader(sourceMaterial.shader, out materialRejection))
                {
                    materialRejection = "material shader rejected: " + materialRejection;
                }
                else
                {
                    acceptedShader = sourceMaterial.shader;
                    candidateMaterial = new Material(sourceMaterial);
                }

                if (candidateMaterial == null)
                {
                    Shader sourceShader = candidateBundle.LoadAsset<Shader>(ShaderAssetPath);
                    if (!TryAcceptShader(sourceShader, out string shaderFailure))
                    {
                        failure = materialRejection + "; shader rejected: " + shaderFailure;
                        return false;
                    }

                    acceptedShader = sourceShader;
                    candidateMaterial = new Material(acceptedShader);
                }

                // HideAndDontSave keeps the runtime material out of the hierarchy and scene
                // saving. It is destroyed explicitly by DestroyMaterial or by the finally block.
                candidateMaterial.name = "CloudShadows Post Effect Material";
                candidateMaterial.hideFlags = HideFlags.HideAndDontSave;
                // Pass indices are fixed. CreateCommandBuffer blits with pass 0, so POST_EFFECT
                // must be pass 0; CLOUD_MASK must be 1 and SCREEN_SPACE_SHADOW_MASK 2, among
                // exactly three passes.
                if (candidateMaterial.passCount != 3 ||
                    candidateMaterial.FindPass("POST_EFFECT") != 0 ||
                    candidateMaterial.FindPass("CLOUD_MASK") != 1 ||
                    candidateMaterial.FindPass("SCREEN_SPACE_SHADOW_MASK") != 2)
                {
                    failure = "accepted shader has an unexpected pass layout: " +
                        string.Format("count={0}", candidateMaterial.passCount);
                    return false;
                }

                // Each caustics property this class sets per frame must exist. A shader lacking
                // one fails here rather than silently ignoring the uploads.
                if (!candidateMaterial.HasProperty(CausticsTextureId))
                {
                    failure = "accepted shader does not expose _CausticsTex";
                    return false;
                }

                if (!candidateMaterial.HasProperty(CausticsWindOffsetId))
                {
                    failure = "accepted shader does not expose _CausticsWindOffset";
                    return false;
                }

                if (!candidateMaterial.HasProperty(CausticsFlowingMotionId))
                {
                    failure = "accepted shader does not expose _CausticsFlowingMotion";
                    return false;
                }

                if (!candidateMaterial.HasProperty(CausticsSunResponseId))
                {
                    failure = "accepted shader does not expose _CausticsSunResponse";
                    return false;
                }

                if (!candidateMaterial.HasProperty(CausticsInterferenceId))
                {
                    failure = "accepted shader does not expose _CausticsInterference";
                    return false;
                }

                if (!candidateMaterial.HasProperty(CausticsDistortionId))
                {
                    failure = "accepted shader does not expose _CausticsDistortion";
                    return false;
                }

                // The cloud mask properties are checked as a group, several of them by name
                // because this class keeps no id for them.
                if (!candidateMaterial.HasProperty(CloudCookieTextureId) ||
                    !candidateMaterial.HasProperty(CloudCookieAvailableId) ||
                    !candidateMaterial.HasProperty(CloudEffectFadeId) ||
                    !candidateMaterial.HasProperty(ShadowStrengthId) ||
                    !candidateMaterial.HasProperty("_CloudScale") ||
                    !candidateMaterial.HasProperty("_CloudCoverage") ||
                    !candidateMaterial.HasProperty("_CloudSoftness") ||
                    !candidateMaterial.HasProperty("_CloudOffset") ||
                    !candidateMaterial.HasProperty("_CookieHorizonFade") ||
                    !candidateMaterial.HasProperty("_CookieFadeStart") ||
                    !candidateMaterial.HasProperty("_CookieFadeEnd"))
                {
                    failure = "accepted shader does not expose the cloud mask properties";
                    return false;
                }

                // The texture is set on the post material before it is copied, so the cookie
                // material carries it too.
                candidateMaterial.SetTexture(CausticsTextureId, candidateTexture);

                // The cookie gets its own material copy and takes ownership of it. The local is
                // cleared only after the constructor returns, so if the constructor throws, the
                // finally block destroys the copy.
                candidateCookieMaterial = new Material(candidateMaterial);
                candidateCookieMaterial.name = "CloudShadows Directional Mask Material";
                candidateCookieMaterial.hideFlags = HideFlags.HideAndDontSave;

                candidateCookie = new CloudShadowsDirectionalCookie(
                    _logger,
                    _settings,
                    candidateCookieMaterial);
                candidateCookieMaterial = null;

                // Ownership moves to the fields here. Clearing candidateBundle stops the finally
                // block from unloading the accepted bundle.
                _bundle = candidateBundle;
                candidateBundle = null;
                _shader = acceptedShader;
                _material = candidateMaterial;
                _directionalCookie = candidateCookie;
                _causticsTexture = candidateTexture;
                candidateMaterial = null;
                candidateCookie = null;

                _loadedBundlePath = bundlePath;
                _bundleAssetCount = assetNames.Length;
                _lastAppliedCausticsRevision = -1;
                // The color space is captured once per load. GetRenderingColor uses it for the fog
                // and light uploads.
                _useLinearColorSpace =
                    QualitySettings.activeColorSpace == ColorSpace.Linear;
                failure = null;
                return true;
            }
            catch (Exception exception)
            {
                failure = FormatException(exception);
                return false;
            }
            finally
            {
                // On a failure, unloading the candidate bundle with true also discards the texture
                // and source assets loaded from it. On success every candidate is already null.
                candidateCookie?.Dispose();
                DestroyUnityObject(candidateCookieMaterial);
                DestroyUnityObject(candidateMaterial);
                if (candidateBundle != null)
                {
                    try
                    {
                        candidateBundle.Unload(true);
                    }
                    catch
                    {
                        // Preserve the original resource failure.
                    }
                }
            }
        }

        private static bool ContainsAssetName(string[] assetNames, string expectedName)
        {
            // An exact match ignoring case. An empty array returns false.
            for (int i = 0; i < assetNames.Length; i++)
            {
                if (string.Equals(
                        assetNames[i],
                        expectedName,
                        StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        private static int CountAssetNames(string[] assetNames, string suffix)
        {
            // Counts names ending with the suffix, ignoring case and skipping null or empty names.
            // For {a.mat, b.MAT, c.png} and ".mat", the result is 2.
            int count = 0;
            for (int i = 0; i < assetNames.Length; i++)
            {
                string assetName = assetNames[i];
                if (!string.IsNullOrEmpty(assetName) &&
                    assetName.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                {
                    count++;
                }
            }

            return count;
        }

        private static bool TryAcceptShader(Shader shader, out string failure)
        {
            // A shader is accepted only when its name matches exactly and Unity reports it as
            // supported on the current platform and GPU.
            if (shader == null)
            {
                failure = "shader is null";
                return false;
            }

            if (!string.Equals(shader.name, ShaderName, StringComparison.Ordinal))
            {
                failure = "unexpected shader name: " + shader.name;
                return false;
            }

            if (!shader.isSupported)
            {
                failure = "shader is unsupported: " + shader.name;
                return false;
            }

            failure = null;
            return true;
        }

        private static bool TryAcceptCausticsTexture(
            Texture2D texture,
            out string failure)
        {
            // The texture must match one exact setup: 512x512, mipmapped, trilinear,
            // repeat-wrapped, anisotropic level 2, not CPU-readable, and in BC4 or R8. The first
            // mismatch is returned as the failure text.
            if (texture == null)
            {
                failure = "texture is null";
                return false;
            }

            if (!string.Equals(
                    texture.name,
                    CausticsTextureName,
                    StringComparison.OrdinalIgnoreCase))
            {
                failure = "unexpected texture name: " + texture.name;
                return false;
            }

            if (texture.width != 512 || texture.height != 512)
            {
                failure = string.Format(
                    "unexpected texture size: {0}x{1}",
                    texture.width,
                    texture.height);
                return false;
            }

            if (texture.mipmapCount <= 1)
            {
                failure = string.Format("mipmaps are missing: mipmapCount={0}", texture.mipmapCount);
                return false;
            }

            if (texture.filterMode != FilterMode.Trilinear)
            {
                failure = string.Format("unexpected filter mode: {0}", texture.filterMode);
                return false;
            }

            if (texture.wrapMode != TextureWrapMode.Repeat)
            {
                failure = string.Format("unexpected wrap mode: {0}", texture.wrapMode);
                return false;
            }

            if (texture.anisoLevel != 2)
            {
                failure = string.Format("unexpected anisotropic level: {0}", texture.anisoLevel);
                return false;
            }

            if (texture.isReadable)
            {
                failure = "texture must not be CPU-readable";
                return false;
            }

            if (texture.format != TextureFormat.BC4 &&
                texture.format != TextureFormat.R8)
            {
                failure = string.Format("unexpected texture format: {0}", texture.format);
                return false;
            }

            failure = null;
            return true;
        }

        /// <summary>
        /// Prefers an existing Depth or DepthNormals texture request; otherwise
        /// adds a Depth request and records the change so it can be restored.
        /// </summary>
        private static CloudShadowsDepthSource SelectDepthSource(
            Camera camera,
            out DepthTextureMode originalDepthTextureMode,
            out DepthTextureMode appliedDepthTextureMode,
            out bool depthTextureModeWasChanged)
        {
            originalDepthTextureMode = camera.depthTextureMode;
            appliedDepthTextureMode = originalDepthTextureMode;
            depthTextureModeWasChanged = false;

            // An existing Depth request wins even when DepthNormals is also set. For example,
            // Depth|MotionVectors yields Depth and leaves the camera unchanged.
            if ((originalDepthTextureMode & DepthTextureMode.Depth) != 0)
            {
                return CloudShadowsDepthSource.Depth;
            }

            // With DepthNormals and a far plane of 5000 m this test fails, so Depth is added and
            // the applied mode becomes DepthNormals|Depth.
            if ((originalDepthTextureMode & DepthTextureMode.DepthNormals) != 0 &&
                camera.farClipPlane <= MaximumDepthNormalsFarClipPlane)
            {
                return CloudShadowsDepthSource.DepthNormals;
            }

            // Any other mode, including none, gets Depth OR'ed in so the existing flags are
            // preserved. The flag records that RestoreDepthTextureMode has something to undo.
            appliedDepthTextureMode = originalDepthTextureMode | DepthTextureMode.Depth;
            camera.depthTextureMode = appliedDepthTextureMode;
            depthTextureModeWasChanged = true;
            return CloudShadowsDepthSource.Depth;
        }

        private bool HasSelectedDepthSource(DepthTextureMode depthTextureMode)
        {
            // Used by VerifyAttachment. A Depth source needs the Depth flag and a DepthNormals
            // source needs the DepthNormals flag; None always fails, which forces a rebuild.
            switch (_depthSource)
            {
                case CloudShadowsDepthSource.Depth:
                    return (depthTextureMode & DepthTextureMode.Depth) != 0;

                case CloudShadowsDepthSource.DepthNormals:
                    return (depthTextureMode & DepthTextureMode.DepthNormals) != 0;

                default:
                    return false;
            }
        }

        private CommandBuffer CreateCommandBuffer(Camera camera)
        {
            CommandBuffer buffer = null;
            try
            {
                // HDR cameras get an HDR temporary target, so the copy keeps values above one.
                // VerifyAttachment rebuilds when allowHDR changes because this choice is fixed
                // inside the buffer.
                RenderTextureFormat format = camera.allowHDR
                    ? RenderTextureFormat.DefaultHDR
                    : RenderTextureFormat.Default;
                buffer = new CommandBuffer { name = "CloudShadows Opaque Surface Lighting" };
                // Width and height of -1 size the temporary target to the camera's pixel size. No
                // depth buffer is allocated for it.
                buffer.GetTemporaryRT(
                    TemporaryRenderTargetId, -1, -1, 0, FilterMode.Bilinear, format);
                // The camera image is copied out first because pass 0 reads it while writing back
                // to the camera target. Blit binds the source as the material's main texture.
                buffer.Blit(
                    new RenderTargetIdentifier(BuiltinRenderTextureType.CameraTarget),
                    new RenderTargetIdentifier(TemporaryRenderTargetId));
                buffer.Blit(
                    new RenderTargetIdentifier(TemporaryRenderTargetId),
                    new RenderTargetIdentifier(BuiltinRenderTextureType.CameraTarget),
                    _material,
                    0);
                // Releasing at the end of the recorded commands returns the target to the pool
                // after every execution.
                buffer.ReleaseTemporaryRT(TemporaryRenderTargetId);
                return buffer;
            }
            catch
            {
                // A partly built buffer is released before the exception reaches Attach or
                // EnsurePostEffectBuffer, which do their own rollback.
                ReleaseCommandBuffer(buffer);
                throw;
            }
        }

        /// <summary>
        /// Builds world-space far-plane rays from the camera's frustum corners,
        /// updates the directional cookie and, when the post effect is active,
        /// uploads the per-frame material state.
        /// </summary>
        private void UpdateMaterialForCamera(
            Camera camera,
            bool cloudRenderRequested,
            float effectFade,
            Vector2 cloudOffset,
            float causticsFade,
            float causticsPhase,
            Vector4 causticsWindOffsets)
        {
            // Throws rather than returning false, so Attach's catch block rolls back and
            // UpdateForCamera logs the failure.
            if (camera == null || _material == null || _directionalCookie == null)
            {
                throw new InvalidOperationException("camera or material is missing");
            }

            float cameraFarClipPlane = camera.farClipPlane;
            // The far plane must be finite and positive because the frustum corners are divided by
            // it; zero would give infinite rays.
            if (!IsFinite(cameraFarClipPlane) || cameraFarClipPlane <= 0f)
            {
                throw new InvalidOperationException(
                    string.Format(
                        "invalid far clip plane: {0}",
                        cameraFarClipPlane));
            }

            UpdateCameraSpaceFrustum(camera, cameraFarClipPlane);
            Transform cameraTransform = camera.transform;
            Quaternion rotation = cameraTransform.rotation;

            // Only the rotation is applied, since the rays are directions from the camera. The
            // position is sent separately with w = 1.
            Vector3 bottomLeft = rotation * _cameraSpaceRays[0];
            Vector3 topLeft = rotation * _cameraSpaceRays[1];
            Vector3 topRight = rotation * _cameraSpaceRays[2];
            Vector3 bottomRight = rotation * _cameraSpaceRays[3];

            // Rows are stored bottom-left, bottom-right, top-left, top-right, while the corner
            // array is bottom-left, top-left, top-right, bottom-right. Changing either order
            // without the other swaps corners in the shader and the cookie.
            Matrix4x4 frustumCorners = Matrix4x4.zero;
            frustumCorners.SetRow(0, ToDirectionVector(bottomLeft));
            frustumCorners.SetRow(1, ToDirectionVector(bottomRight));
            frustumCorners.SetRow(2, ToDirectionVector(topLeft));
            frustumCorners.SetRow(3, ToDirectionVector(topRight));

            Vector3 cameraPosition = cameraTransform.position;
            // The water level is fetched every frame, even with the post effect off, because the
            // cookie also receives it. The snapshot reports the last value.
            float waterLevel = GetWaterLevel(cameraPosition);
            _lastWaterLevel = waterLevel;

            // The cookie updates whether or not the post buffer is requested, so a cookie-only
            // attachment still needs this method each frame.
            _directionalCookie.UpdateForCamera(
                camera,
                cloudRenderRequested,
                effectFade,
                cloudOffset,
                cameraPosition,
                waterLevel,
                frustumCorners,
                _depthSource == CloudShadowsDepthSource.DepthNormals);

            if (!_postEffectRequested)
            {
                return;
            }

            // The revision-gated and depth-gated uploads run before the per-frame values.
            ApplyStaticSettingsIfNeeded();
            ApplyDepthSourceIfNeeded();

            // The debug view takes effect only when the cookie mask exists. Otherwise the shader
            // receives 0 for cookie availability.
            bool useDebugMask =
                _settings.DebugMaskView &&
                _directionalCookie.MaskAvailable;
            _material.SetMatrix(FrustumCornersWsId, frustumCorners);
            _material.SetVector(CameraWsId, ToPositionVector(cameraPosition));
            _material.SetFloat(WaterLevelId, waterLevel);
            _material.SetFloat(ShadowStrengthId, _settings.ShadowStrength);
            // When no mask is available, the built-in black texture is bound, so the slot always
            // holds a valid texture.
            _material.SetTexture(
                CloudCookieTextureId,
                _directionalCookie.MaskAvailable ? _directionalCookie.Texture : Texture2D.blackTexture);
            _material.SetMatrix(
                CloudCookieWorldToUvId,
                _directionalCookie.WorldToCookieUv);
            _material.SetFloat(
                CloudCookieAvailableId,
                useDebugMask ? 1f : 0f);
            // The debug view forces a full fade. Otherwise the fade is clamped, so 1.3 becomes 1
            // and -0.2 becomes 0.
            _material.SetFloat(
                CloudEffectFadeId,
                _settings.DebugMaskView ? 1f : Mathf.Clamp01(effectFade));
            // With an intensity of 2 and a fade of 0.25, the strength is 0.5. A strength of 0 also
            // suppresses the missing-light warning below.
            float causticsStrength =
                _settings.CausticsIntensity * causticsFade;
            _material.SetFloat(CausticsStrengthId, causticsStrength);
            _material.SetFloat(CausticsPhaseId, causticsPhase);
            _material.SetVector(CausticsWindOffsetId, causticsWindOffsets);
            ApplyFogSettingsToMaterial();
            ApplyCausticsLightToMaterial(causticsStrength > 0f);
        }

        private void UpdateCameraSpaceFrustum(
            Camera camera,
            float farClipPlane)
        {
            Matrix4x4 projectionMatrix = camera.projectionMatrix;
            // Recomputes only when the projection matrix or the far plane changes.
            // Mathf.Approximately tolerates float noise in the far value.
            if (_hasCachedFrustum &&
                projectionMatrix == _cachedProjectionMatrix &&
                Mathf.Approximately(farClipPlane, _cachedFarClipPlane))
            {
                return;
            }

            // The full viewport rect gives the four far-plane corners in camera space, in the
            // order bottom-left, top-left, top-right, bottom-right.
            camera.CalculateFrustumCorners(
                new Rect(0f, 0f, 1f, 1f),
                farClipPlane,
                Camera.MonoOrStereoscopicEye.Mono,
                _farPlaneCorners);

            // Dividing by the far distance puts the corners on a plane at distance 1. With a far
            // plane of 1000, a corner component of 300 becomes 0.3.
            for (int i = 0; i < _farPlaneCorners.Length; i++)
            {
                _cameraSpaceRays[i] = _farPlaneCorners[i] / farClipPlane;
            }

            _cachedProjectionMatrix = projectionMatrix;
            _cachedFarClipPlane = farClipPlane;
            _hasCachedFrustum = true;
        }

        private void ApplyStaticSettingsIfNeeded()
        {
            // Values that change only with the configuration are uploaded once per
            // CausticsRevision value.
            if (_lastAppliedCausticsRevision == _settings.CausticsRevision)
            {
                return;
            }

            // The pattern size is floored at 0.0001 m so its reciprocal stays finite. A size of 4
            // m gives a scale of 0.25, and 0 gives 10000.
            float patternSize = Mathf.Max(
                _settings.CausticsPatternSizeMeters,
                0.0001f);
            float drawDistance = _settings.CausticsDrawDistanceMeters;
            _material.SetFloat(CausticsScaleId, 1f / patternSize);
            _material.SetFloat(
                CausticsMaximumDepthId,
                _settings.CausticsMaximumDepthMeters);
            // With a draw distance of 80 m, the fade starts at 48 m and ends at 80 m.
            _material.SetFloat(
                CausticsFadeStartId,
                drawDistance * CausticsDistanceFadeStartFraction);
            _material.SetFloat(CausticsFadeEndId, drawDistance);
            _material.SetFloat(
                CausticsFlowingMotionId,
                _settings.CausticsFlowingMotion ? 1f : 0f);
            _material.SetFloat(
                CausticsInterferenceId,
                Mathf.Clamp01(_settings.CausticsInterference));
            _material.SetFloat(
                CausticsDistortionId,
                Mathf.Clamp01(_settings.CausticsDistortion));
            // The debug mask flag sits behind the same revision check, so it is re-uploaded only
            // when the caustics revision changes.
            _material.SetFloat(
                DebugMaskId,
                _settings.DebugMaskView ? DebugMaskEnabled : DebugMaskDisabled);
            _lastAppliedCausticsRevision = _settings.CausticsRevision;
        }

        private void ApplyDepthSourceIfNeeded()
        {
            // Uploaded only when the attached depth source differs from the last upload.
            // DestroyMaterial resets the record, so a new material receives it.
            if (_lastAppliedDepthSource == _depthSource)
            {
                return;
            }

            _material.SetFloat(
                UseDepthNormalsId,
                _depthSource == CloudShadowsDepthSource.DepthNormals
                    ? DepthNormalsEnabled
                    : DepthNormalsDisabled);
            _lastAppliedDepthSource = _depthSource;
        }

        private void ApplyFogSettingsToMaterial()
        {
            // Fog is read from RenderSettings every frame, so fog changes made elsewhere are
            // followed without any revision check.
            bool fogEnabled = RenderSettings.fog;
            FogMode fogMode = RenderSettings.fogMode;
            float fogDensity = RenderSettings.fogDensity;
            float fogStart = RenderSettings.fogStartDistance;
            float fogEnd = RenderSettings.fogEndDistance;
            Color visibleFogColor = GetRenderingColor(RenderSettings.fogColor);
            Color sunFogColor = visibleFogColor;
            Vector3 sunDirection = Vector3.up;

            // Without EnvMan, the sun fog color equals the fog color and the sun direction stays
            // straight up. A non-finite or near-zero direction also keeps straight up.
            EnvMan envMan = EnvMan.instance;
            if (envMan != null)
            {
                sunFogColor = GetRenderingColor(envMan.GetSunFogColor());
                Vector3 direction = envMan.GetSunDirection();
                if (IsFinite(direction.x) && IsFinite(direction.y) && IsFinite(direction.z) && direction.sqrMagnitude > 0.000001f)
                {
                    sunDirection = direction.normalized;
                }
            }

            _material.SetFloat(FogEnabledId, fogEnabled ? FogEnabled : FogDisabled);
            // The fog mode enum value is sent as a float for the shader to compare.
            _material.SetFloat(FogModeId, (int)fogMode);
            _material.SetFloat(FogDensityId, fogDensity);
            _material.SetFloat(FogStartId, fogStart);
            _material.SetFloat(FogEndId, fogEnd);
            _material.SetColor(FogColorId, visibleFogColor);
            _material.SetColor(SunFogColorId, sunFogColor);
            _material.SetVector(SunDirectionId, ToDirectionVector(sunDirection));
        }

        private void ApplyCausticsLightToMaterial(bool warnIfUnavailable)
        {
            // Outputs default to black and zero, so every failure path uploads a neutral light.
            Color rawLight = Color.black;
            Color visibleLight = Color.black;
            Color linearLight = Color.black;
            float intensity = 0f;
            string failure = null;

            try
            {
                EnvMan envMan = EnvMan.instance;
                Light sun = envMan == null ? null : envMan.m_dirLight;

                if (sun == null)
                {
                    failure = "EnvMan.m_dirLight is unavailable";
                }
                else
                {
                    rawLight = sun.color;
                    intensity = sun.intensity;
                    // Negative or non-finite color channels and intensity are rejected before any
                    // math is done with them.
                    if (!IsFinite(rawLight.r) || !IsFinite(rawLight.g) ||
                        !IsFinite(rawLight.b) || rawLight.r < 0f ||
                        rawLight.g < 0f || rawLight.b < 0f ||
                        !IsFinite(intensity) || intensity < 0f)
                    {
                        failure =
                            "EnvMan.m_dirLight has invalid color or intensity: " +
                            string.Format(
                                "color={0}, intensity={1:R}",
                                rawLight,
                                intensity);
                    }
                    else
                    {
                        // visibleLight follows the project color space and goes to the shader,
                        // while linearLight is always linear and feeds only the sun response. In
                        // gamma space, color (1, 0.5, 0) at intensity 2 gives a visibleLight of
                        // (2, 1, 0).
                        visibleLight = GetRenderingColor(rawLight) * intensity;
                        linearLight = rawLight.linear * intensity;
                        if (!IsValidLightEnergy(visibleLight) ||
                            !IsValidLightEnergy(linearLight))
                        {
                            failure =
                                "EnvMan.m_dirLight produced invalid rendering energy: " +
                                string.Format(
                                    "rendering={0}, linear={1}",
                                    visibleLight,
                                    linearLight);
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                failure = FormatException(exception);
            }

            if (failure != null)
            {
                // On failure, the snapshot values and the shader both get black and a zero
                // response. The warning needs visible caustics and fires at most once for this
                // renderer, since nothing here clears the flag.
                _lastCausticsLightColor = Color.black;
                _lastCausticsLightIntensity = 0f;
                _lastCausticsSunResponse = 0f;
                _material.SetColor(CausticsLightColorId, Color.black);
                _material.SetFloat(CausticsSunResponseId, 0f);

                if (warnIfUnavailable && !_causticsLightWarningWasLogged)
                {
                    LogWarning(
                        "CloudShadows directional light unavailable; caustics use black: " +
                        failure);
                    _causticsLightWarningWasLogged = true;
                }

                return;
            }

            // The snapshot keeps the raw color and intensity, while the shader receives the scaled
            // rendering color.
            _lastCausticsLightColor = rawLight;
            _lastCausticsLightIntensity = intensity;
            float sunResponse = CalculateCausticsSunResponse(linearLight);
            _lastCausticsSunResponse = sunResponse;
            _material.SetColor(CausticsLightColorId, visibleLight);
            _material.SetFloat(CausticsSunResponseId, sunResponse);
        }

        private static float CalculateCausticsSunResponse(Color linearLightColor)
        {
            // Linear light (1, 1, 1) gives luminance 1, then 1 / 1.7 ≈ 0.588, and the square root
            // ≈ 0.767. Light of 2 in every channel clamps to 1 and gives a response of 1.
            float luminance =
                linearLightColor.r * CausticsLuminanceRed +
                linearLightColor.g * CausticsLuminanceGreen +
                linearLightColor.b * CausticsLuminanceBlue;
            // Non-finite or non-positive luminance returns 0 instead of feeding NaN into the
            // square root.
            if (!IsFinite(luminance) || luminance <= 0f)
            {
                return 0f;
            }

            return Mathf.Sqrt(
                Mathf.Clamp01(luminance / CausticsFullSunLuminance));
        }

        private static bool IsValidLightEnergy(Color color)
        {
            return IsFinite(color.r) && IsFinite(color.g) && IsFinite(color.b) &&
                color.r >= 0f && color.g >= 0f && color.b >= 0f;
        }

        private float GetWaterLevel(Vector3 cameraPosition)
        {
            Exception exception = null;

            // Fallback chain: water at the camera, then water at the local player, then
            // ZoneSystem's global water level, then 0. Any success clears the estimate flag and
            // re-arms the warning.
            if (TryGetLiquidLevel(cameraPosition, out float level, out exception))
            {
                _waterLevelFallbackWarningWasLogged = false;
                _waterLevelIsEstimated = false;
                return level;
            }

            Player player = Player.m_localPlayer;
            Exception playerException = null;
            if (player != null &&
                TryGetLiquidLevel(
                    player.transform.position, out level, out playerException))
            {
                _waterLevelFallbackWarningWasLogged = false;
                _waterLevelIsEstimated = false;
                return level;
            }
            // The player's exception replaces the camera's, so the warning reports the latest
            // error.
            if (playerException != null)
            {
                exception = playerException;
            }

            try
            {
                ZoneSystem zoneSystem = ZoneSystem.instance;
                if (zoneSystem != null && IsFinite(zoneSystem.m_waterLevel))
                {
                    _waterLevelFallbackWarningWasLogged = false;
                    _waterLevelIsEstimated = false;
                    return zoneSystem.m_waterLevel;
                }
            }
            catch (Exception fallbackException)
            {
                exception = fallbackException;
            }

            if (!_waterLevelFallbackWarningWasLogged)
            {
                string detail = exception == null
                    ? "no valid camera, player, or ZoneSystem water level was available"
                    : FormatException(exception);
                LogWarning("CloudShadows water level unavailable; using 0: " + detail);
                _waterLevelFallbackWarningWasLogged = true;
            }

            // The estimate flag marks 0 as a guess, so GetMetresToWaterPlaneAlongLowestRay reports
            // no reach instead of measuring against it.
            _waterLevelIsEstimated = true;
            return 0f;
        }

        /// <summary>
        /// Distance along the lowest frustum corner ray, in far-plane-normalised
        /// units, at which it meets the water plane. Returns zero on failure,
        /// when the water level is estimated, or when the camera is at or below
        /// the water; returns infinity when no corner ray points downward.
        /// </summary>
        internal float GetMetresToWaterPlaneAlongLowestRay(Camera camera)
        {
            try
            {
                // Once the flag is set, this method returns 0 without calling GetWaterLevel, until
                // another GetWaterLevel call, such as the one in UpdateMaterialForCamera, succeeds
                // and clears it.
                if (camera == null || _waterLevelIsEstimated)
                {
                    return 0f;
                }

                Vector3 cameraPosition = camera.transform.position;
                float waterLevel = GetWaterLevel(cameraPosition);
                if (_waterLevelIsEstimated || cameraPosition.y <= waterLevel)
                {
                    return 0f;
                }

                float farClipPlane = camera.farClipPlane;
                if (!IsFinite(farClipPlane) || farClipPlane <= 0f)
                {
                    return 0f;
                }

                // The corners are recomputed for the given camera into their own scratch array, so
                // the cached frustum of the attached camera is left intact.
                camera.CalculateFrustumCorners(
                    new Rect(0f, 0f, 1f, 1f),
                    farClipPlane,
                    Camera.MonoOrStereoscopicEye.Mono,
                    _reachTestCorners);
                Quaternion rotation = camera.transform.rotation;
                // Starts at positive infinity so the first finite y replaces it. Corners with a
                // non-finite y are skipped.
                float lowestSlope = float.PositiveInfinity;
                for (int i = 0; i < _reachTestCorners.Length; i++)
                {
                    Vector3 ray = rotation * (_reachTestCorners[i] / farClipPlane);
                    if (IsFinite(ray.y) && ray.y < lowestSlope)
                    {
                        lowestSlope = ray.y;
                    }
                }

                // The negated test also catches the infinity left when no corner was finite. A
                // lowest slope of -0.00005 counts as level and returns infinity.
                if (!(lowestSlope < -0.0001f))
                {
                    return float.PositiveInfinity;
                }

                // A camera 12 m above the water with a lowest slope of -0.4 gives 12 / 0.4 = 30.
                return (cameraPosition.y - waterLevel) / -lowestSlope;
            }
            catch (Exception exception)
            {
                // This shares the water-level warning flag, so a reach failure stays silent if a
                // water-level warning is already active, and the reverse.
                if (!_waterLevelFallbackWarningWasLogged)
                {
                    LogWarning(
                        "CloudShadows could not measure the water-plane reach; keeping caustics rendering: " +
                        FormatException(exception));
                    _waterLevelFallbackWarningWasLogged = true;
                }

                return 0f;
            }
        }

        private static bool TryGetLiquidLevel(
            Vector3 position,
            out float waterLevel,
            out Exception exception)
        {
            try
            {
                // A throwing call reports the sentinel level along with the exception. A finite
                // level above the sentinel counts as water.
                waterLevel = Floating.GetLiquidLevel(
                    position,
                    LiquidSurfaceWaveFactor,
                    LiquidType.Water);
                exception = null;
                return IsFinite(waterLevel) && waterLevel > NoLiquidLevel;
            }
            catch (Exception localException)
            {
                waterLevel = NoLiquidLevel;
                exception = localException;
                return false;
            }
        }

        private Color GetRenderingColor(Color color)
        {
            // Converts to linear only when the project was in linear color space at bundle load.
            return _useLinearColorSpace ? color.linear : color;
        }

        private void ClearAttachmentState()
        {
            // Resets every attachment field to the detached state and invalidates the frustum
            // cache. It does not touch the camera and releases nothing.
            _attachedCamera = null;
            _commandBuffer = null;
            _postEffectRequested = false;
            _originalDepthTextureMode = 0;
            _appliedDepthTextureMode = 0;
            _depthSource = CloudShadowsDepthSource.None;
            _depthTextureModeWasChanged = false;
            _attachedCameraAllowHdr = false;
            ResetFrustumCache();
        }

        private void ResetFrustumCache()
        {
            _hasCachedFrustum = false;
            _cachedProjectionMatrix = Matrix4x4.zero;
            _cachedFarClipPlane = 0f;
        }

        private void RestoreDepthTextureMode(
            Camera camera,
            DepthTextureMode originalDepthTextureMode,
            DepthTextureMode appliedDepthTextureMode,
            bool depthTextureModeWasChanged)
        {
            // There is nothing to undo unless this renderer added the Depth flag itself.
            if (!depthTextureModeWasChanged || camera == null)
            {
                return;
            }

            // With the compatibility setting on, the added Depth request stays on the camera.
            if (_settings.LeaveRequestedDepthModeForCompatibility)
            {
                LogDebug(
                    "CloudShadows kept its Depth texture request for compatibility with other visual mods");
                return;
            }

            try
            {
                DepthTextureMode currentMode = camera.depthTextureMode;
                // Reverts only if the mode is still exactly what this renderer wrote. If another
                // component has since added, for example, MotionVectors, the mode is left alone
                // and a one-time warning is logged.
                if (currentMode == appliedDepthTextureMode)
                {
                    camera.depthTextureMode = originalDepthTextureMode;
                    _depthRestoreWarningWasLogged = false;
                    return;
                }

                if (!_depthRestoreWarningWasLogged)
                {
                    LogWarning(
                        "CloudShadows left camera depthTextureMode unchanged because another " +
                        string.Format("component modified it: {0}", currentMode));
                    _depthRestoreWarningWasLogged = true;
                }
            }
            catch (Exception exception)
            {
                LogError("CloudShadows depthTextureMode restore failed", exception);
            }
        }

        private void DestroyMaterial()
        {
            // The field is cleared before the destroy, and both upload caches are reset so a later
            // material receives the static caustics settings and the depth flag again.
            Material material = _material;
            _material = null;
            _lastAppliedCausticsRevision = -1;
            _lastAppliedDepthSource = CloudShadowsDepthSource.None;
            DestroyUnityObject(material);
        }

        private void UnloadBundle(bool unloadAllLoadedObjects)
        {
            // References are cleared before unloading, so a throwing Unload cannot leave fields
            // pointing at unloaded objects. Passing true also unloads the shader and texture that
            // came from the bundle.
            AssetBundle bundle = _bundle;
            _bundle = null;
            _shader = null;
            _causticsTexture = null;
            _loadedBundlePath = null;
            _bundleAssetCount = 0;
            _lastCausticsLightColor = Color.black;
            _lastCausticsLightIntensity = 0f;
            _lastCausticsSunResponse = 0f;

            if (bundle == null)
            {
                return;
            }

            try
            {
                bundle.Unload(unloadAllLoadedObjects);
            }
            catch (Exception exception)
            {
                LogError("CloudShadows bundle unload failed", exception);
            }
        }

        private static void DestroyUnityObject(UnityEngine.Object unityObject)
        {
            if (unityObject == null)
            {
                return;
            }

            // Destroy is deferred during play; outside play mode only
            // DestroyImmediate takes effect.
            if (Application.isPlaying)
            {
                UnityEngine.Object.Destroy(unityObject);
                return;
            }

            UnityEngine.Object.DestroyImmediate(unityObject);
        }

        private static void ReleaseCommandBuffer(CommandBuffer buffer)
        {
            try
            {
                // Accepts null, so callers can release without checking whether a buffer was ever
                // created.
                buffer?.Release();
            }
            catch
            {
                // Releasing is best effort; the buffer is no longer referenced.
            }
        }

        private void LogAttachmentFailure(string detail)
        {
            // Logs only the first attachment failure of a streak. A successful Attach clears the
            // flag.
            if (!_attachmentFailureWasLogged)
            {
                LogError("CloudShadows camera attachment failed", detail);
                _attachmentFailureWasLogged = true;
            }
        }

        private static Vector4 ToDirectionVector(Vector3 vector)
        {
            // A w of 0 keeps a matrix transform from translating the vector; positions use
            // ToPositionVector with a w of 1.
            return new Vector4(vector.x, vector.y, vector.z, 0f);
        }

        private static Vector4 ToPositionVector(Vector3 vector)
        {
            return new Vector4(vector.x, vector.y, vector.z, 1f);
        }

        private static bool IsFinite(float value)
        {
            // True for ordinary numbers; NaN and both infinities fail.
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        private static string GetCameraName(Camera camera)
        {
            // Name lookups catch exceptions so that snapshots and log text never throw.
            try
            {
                return camera == null ? "<none>" : camera.name;
            }
            catch
            {
                return "<unavailable>";
            }
        }

        private static string GetObjectName(UnityEngine.Object unityObject)
        {
            try
            {
                return unityObject == null ? "<none>" : unityObject.name;
            }
            catch
            {
                return "<unavailable>";
            }
        }

        private static string GetTextureSize(Texture2D texture)
        {
            try
            {
                return texture == null
                    ? "<none>"
                    : string.Format("{0}x{1}", texture.width, texture.height);
            }
            catch
            {
                return "<unavailable>";
            }
        }

        private static string FormatException(Exception exception)
        {
            // Gives only the type name and the message, without a stack trace.
            return exception == null
                ? "<unknown error>"
                : exception.GetType().Name + ": " + exception.Message;
        }

        private void LogDebug(string message)
        {
            try
            {
                _logger?.LogDebug(message);
            }
            catch
            {
                // Logging must not affect rendering or Unity object ownership.
            }
        }

        private void LogWarning(string message)
        {
            try
            {
                _logger?.LogWarning(message);
            }
            catch
            {
                // Logging must not affect rendering or Unity object ownership.
            }
        }

        private void LogError(string context, Exception exception)
        {
            // Errors go through the limiter, while LogDebug and LogWarning call the logger
            // directly.
            _errorLimiter.LogError(context, exception);
        }

        private void LogError(string context, string detail)
        {
            _errorLimiter.LogError(context, detail);
        }
    }
}
