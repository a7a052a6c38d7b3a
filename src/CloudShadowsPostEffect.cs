/*
 * Drives a cloud-shadow and water-caustics screen effect from live game state. Tick bails out
 * until an EnvMan instance and a local player exist. It then samples wind, sun elevation, biome,
 * snow, weather, roof cover and water-plane reach, each on its own timer. From these it updates
 * smoothed wind, scrolling offsets and fade levels, and decides whether clouds, caustics or both
 * need rendering. While rendering is needed, it keeps CloudShadowsRenderer attached to Camera.main
 * and HandleCameraPreRender subscribed to Camera.onPreRender, which pushes the latest values per
 * frame. A failed pre-render update is handed back to Tick through a flag, which detaches and
 * retries later.
 */
using System;
using BepInEx.Logging;
using UnityEngine;

namespace CloudShadows;

internal sealed class CloudShadowsPostEffect : IDisposable
{
    /// <summary>
    /// Attachment is rechecked at most once per this interval, unless the requested output changes,
    /// which forces an immediate recheck in Tick.
    /// </summary>
    private const float CameraCheckIntervalSeconds = 1.0f;
    private const float WindUpdateIntervalSeconds = 0.1f;
    /// <summary>
    /// Time constant for exponential smoothing of cloud wind speed: after 3 s about 63% of a step
    /// change has been applied.
    /// </summary>
    private const float WindSmoothingTimeSeconds = 3.0f;
    private const float CausticsWindDirectionSmoothingTimeSeconds = 1.5f;
    /// <summary>
    /// Normalized (1, 0.3) is about (0.958, 0.287). The consts it reads are compile-time values, so
    /// their later declaration does not matter.
    /// </summary>
    private static readonly Vector2 FallbackWindDirection = new Vector2(FallbackWindDirectionX, FallbackWindDirectionZ).normalized;
    private const float EffectFadeTimeSeconds = 1.5f;
    /// <summary>
    /// Below this, a hidden effect counts as fully faded: its fade snaps to zero and it stops
    /// requesting rendering.
    /// </summary>
    private const float EffectFadeDetachThreshold = 0.001f;
    /// <summary>
    /// Wet weather halves the caustics target fade instead of hiding it.
    /// </summary>
    private const float CausticsWetWeatherStrengthMultiplier = 0.5f;
    /// <summary>
    /// Caustics phase wraps into [0, 50), so long sessions never grow it without bound.
    /// </summary>
    private const float CausticsPhaseCycleSeconds = 50.0f;
    private const float RoofCheckIntervalSeconds = 1.0f;
    private const float EnvironmentCheckIntervalSeconds = 1.0f;
    /// <summary>
    /// The roof probe casts straight up for 50 m from just above the player's transform position.
    /// </summary>
    private const float RoofCheckDistanceMeters = 50.0f;
    private const float RoofRayOriginOffsetMeters = 0.2f;
    private const float FallbackWindDirectionX = 1.0f;
    private const float FallbackWindDirectionZ = 0.3f;
    private const float FallbackWindSpeed = 5.0f;
    /// <summary>
    /// Wind speed is intensity × 10 × WindSpeedMultiplier, so intensity 0.5 with multiplier 1 gives
    /// 5, the same as the fallback speed.
    /// </summary>
    private const float WindSpeedPerIntensity = 10.0f;
    // Drift UVs so caustics move with wind; at low wind, hold a slow minimum
    // motion while still scaling with animation speed.
    private const float LegacyCausticsWindDriftMinimumUvPerSecond = 0.0125f;
    private const float FlowingCausticsWindDriftMinimumUvPerSecond = 0.005f;
    /// <summary>
    /// Flowing caustics ramp their drift from minimum to maximum as smoothed wind intensity goes
    /// from 0.35 to 0.65.
    /// </summary>
    private const float CausticsStrongWindStartIntensity = 0.35f;
    private const float CausticsStrongWindFullIntensity = 0.65f;
    private const float CausticsWindDriftMaximumUvPerSecond = 0.18f;
    /// <summary>
    /// Delay before reattaching after a pre-render failure or a failed onPreRender subscription.
    /// </summary>
    private const float PreRenderFailureRetrySeconds = 5.0f;
    /// <summary>
    /// Water-plane reach limit is draw distance × 1.25 + 5 m; for a 40 m draw distance that is 55
    /// m.
    /// </summary>
    private const float CausticsSurfaceReachMarginFraction = 1.25f;
    private const float CausticsSurfaceReachMarginMetres = 5.0f;
    private const float CausticsSurfaceCheckIntervalSeconds = 0.25f;
    /// <summary>
    /// The water plane must stay beyond reach this long before caustics are hidden.
    /// </summary>
    private const float CausticsSurfaceHiddenDwellSeconds = 2.0f;
    /// <summary>
    /// The roof hit buffer doubles on saturation: 32, 64, 128, then stops at 256.
    /// </summary>
    private const int InitialRoofHitCapacity = 32;
    private const int MaximumRoofHitCapacity = 256;

    private readonly ManualLogSource _logger;
    /// <summary>
    /// Every LogError call goes through this limiter rather than straight to the logger.
    /// </summary>
    private readonly CloudShadowsErrorLimiter _errorLimiter;
    private readonly CloudShadowsConfig _settings;
    /// <summary>
    /// Created and owned here; Dispose disposes it.
    /// </summary>
    private readonly CloudShadowsRenderer _renderer;
    private readonly WinterSeasonState _winterSeason;

    /// <summary>
    /// Marks that EnterWorld has run for the current world. It also gates the pre-render handler.
    /// </summary>
    private bool _worldReady;
    /// <summary>
    /// Mirrors whether HandleCameraPreRender is on Camera.onPreRender. It changes only when a
    /// subscribe or unsubscribe call succeeds.
    /// </summary>
    private bool _preRenderSubscribed;
    /// <summary>
    /// The three request flags are recomputed every Tick and read by RefreshCameraAttachment and
    /// the pre-render callback.
    /// </summary>
    private bool _renderRequested;
    private bool _cloudRenderRequested;
    private bool _postEffectRequested;
    /// <summary>
    /// Set inside the pre-render callback and consumed on the next Tick, so detaching happens
    /// outside rendering.
    /// </summary>
    private bool _preRenderFailed;
    /// <summary>
    /// The *WasLogged flags limit each warning or error to once per failure episode. Each is
    /// cleared when its operation next succeeds.
    /// </summary>
    private bool _cameraMissingWasLogged;
    private bool _windSyncEnabledWasLogged;
    private bool _windSyncUnavailableWasLogged;
    private bool _nightAutomationErrorWasLogged;
    private bool _lowSunAutomationErrorWasLogged;
    private bool _weatherAutomationErrorWasLogged;
    private bool _environmentAutomationErrorWasLogged;
    private bool _roofAutomationErrorWasLogged;
    /// <summary>
    /// The last logged visibility inputs, compared by LogVisibilityStateIfChanged to log only on
    /// change.
    /// </summary>
    private bool _visibilityStateWasLogged;
    private bool _lastVisibilityTarget;
    private bool _lastVisibilityEnabled;
    private bool _lastVisibilityNight;
    private bool _lastVisibilityWetWeather;
    private bool _lastVisibilitySnow;
    private float _lastVisibilityWinterStrength;
    private bool _lastVisibilityExcludedBiome;
    private bool _lastVisibilityUnderRoof;
    private bool _isNight;
    /// <summary>
    /// NaN means no valid sun reading. Here it only feeds the diagnostics snapshot.
    /// </summary>
    private float _sunDownwardAmount = float.NaN;
    private bool _isWetWeather;
    private bool _isSnowing;
    private float _snowBuildup;
    private string _currentEnvironmentName;
    private bool _isWinterSeason;
    private float _winterStrengthScale = 1.0f;
    private bool _isCloudShadowExcludedBiome;
    private bool _isUnderRoof;
    private bool _visibilityTarget;
    private bool _causticsVisibilityTarget;
    private bool _disposed;

    /// <summary>
    /// All next-check times are in Time.unscaledTime seconds; zero means due immediately.
    /// </summary>
    private float _nextCameraCheckTime;
    private float _nextWindUpdateTime;
    private float _nextEnvironmentCheckTime;
    private float _nextRoofCheckTime;
    private float _preRenderRetryTime;
    /// <summary>
    /// Fade levels run 0–1. The cloud fade's target is capped by the winter strength scale.
    /// </summary>
    private float _effectFade;
    private float _causticsFade;
    private float _causticsPhase;
    // Last measured distance to the water plane along the lowest caustic ray.
    // NaN until measured.
    private float _causticsMetresToWaterPlane = float.NaN;

    // Next time the caustics water-plane reach is rechecked.
    private float _causticsSurfaceNextCheckTime;

    /// <summary>
    /// Accumulated cloud displacement in world units along the wind; unlike the caustics offsets it
    /// is not wrapped.
    /// </summary>
    private Vector2 _cloudOffset = Vector2.zero;
    /// <summary>
    /// Two offset pairs advance on every call: the legacy pair follows raw target wind and the
    /// flowing pair follows smoothed wind. GetCausticsWindOffsets picks one pair by setting.
    /// </summary>
    private Vector2 _legacyCausticsWindOffsetA = Vector2.zero;
    private Vector2 _legacyCausticsWindOffsetB = Vector2.zero;
    private Vector2 _flowingCausticsWindOffsetA = Vector2.zero;
    private Vector2 _flowingCausticsWindOffsetB = Vector2.zero;
    /// <summary>
    /// Caustics surface visibility. Hidden-since is NaN whenever no out-of-reach dwell is being
    /// timed.
    /// </summary>
    private bool _causticsSurfaceVisible = true;
    private float _causticsSurfaceHiddenSince = float.NaN;
    /// <summary>
    /// Wind targets start at the fallback values until the first valid EnvMan reading.
    /// </summary>
    private Vector2 _targetWindDirection = FallbackWindDirection;
    private float _targetWindSpeed = FallbackWindSpeed;
    private float _targetWindIntensity = 0.5f;
    private float _smoothedWindSpeed = FallbackWindSpeed;
    private Vector2 _smoothedCausticsWindDirection = FallbackWindDirection;
    private float _smoothedCausticsWindIntensity = 0.5f;

    /// <summary>
    /// Reassigned to a larger array by RaycastRoof when a cast fills it.
    /// </summary>
    private RaycastHit[] _roofHits = new RaycastHit[InitialRoofHitCapacity];

    /// <summary>
    /// Settings and winter state are required and throw when null. The logger is not checked, and
    /// the log helpers call it null-conditionally.
    /// </summary>
    internal CloudShadowsPostEffect(
        ManualLogSource logger,
        string pluginDirectory,
        CloudShadowsConfig settings,
        WinterSeasonState winterSeason)
    {
        _logger = logger;
        _errorLimiter = new CloudShadowsErrorLimiter(logger);
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _winterSeason = winterSeason ?? throw new ArgumentNullException(nameof(winterSeason));
        _renderer = new CloudShadowsRenderer(logger, pluginDirectory, settings);
    }

    /// <summary>
    /// Order matters: world checks first, then wind reads before smoothing, state probes before
    /// visibility, and request flags before any attachment work.
    /// </summary>
    internal void Tick()
    {
        try
        {
            if (_disposed)
            {
                return;
            }

            // When the world is gone, a ready session is torn down fully; otherwise any leftover
            // subscription or attachment is stopped.
            if (!HasLoadedWorld())
            {
                if (_worldReady)
                {
                    LeaveWorld();
                }
                else if (_preRenderSubscribed || _renderer.AttachedCamera != null)
                {
                    StopRendering();
                }

                return;
            }

            // Runs once per world entry so every session starts from zero fade and fallback wind.
            if (!_worldReady)
            {
                EnterWorld();
            }

            // Timers use unscaled time, while motion and fades use scaled Time.deltaTime, so time
            // scaling slows animation but not the probes.
            var currentTime = Time.unscaledTime;
            var deltaTime = Time.deltaTime;
            UpdateWindIfDue(currentTime);
            SmoothWindAndAdvanceOffset(deltaTime);
            AdvanceCausticsAnimation(deltaTime);
            UpdateEnvironmentStateIfDue(currentTime);
            UpdateRoofStateIfDue(currentTime);
            UpdateCausticsSurfaceVisibilityIfDue(currentTime);
            UpdateVisibilityAndFade(deltaTime);

            var cloudRenderRequested = ShouldRenderClouds();
            var causticsRenderRequested = ShouldRenderCaustics();
            // Clouds alone do not request the post effect; only the debug mask view or caustics
            // do.
            var postEffectRequested = _settings.DebugMaskView || causticsRenderRequested;
            var renderRequested = cloudRenderRequested || causticsRenderRequested;
            // A change in requested output bypasses the periodic camera-check wait below.
            var outputChanged = renderRequested != _renderRequested
                || postEffectRequested != _postEffectRequested;
            _cloudRenderRequested = cloudRenderRequested;
            _postEffectRequested = postEffectRequested;
            _renderRequested = renderRequested;

            // A pre-render failure detaches now. The next attach attempt waits 5 s, unless the
            // requested output changes first.
            if (_preRenderFailed)
            {
                _preRenderFailed = false;
                StopRendering();
                _nextCameraCheckTime = currentTime + PreRenderFailureRetrySeconds;
            }

            // Nothing to draw, so any subscription or attachment left over from fading out is
            // released.
            if (!renderRequested)
            {
                if (_preRenderSubscribed || _renderer.AttachedCamera != null)
                {
                    StopRendering();
                }

                return;
            }

            // The retry time after a failed subscription always blocks. The periodic check
            // interval blocks only when the output request is unchanged.
            if (currentTime < _preRenderRetryTime
                || (!outputChanged && currentTime < _nextCameraCheckTime))
            {
                return;
            }

            _nextCameraCheckTime = currentTime + CameraCheckIntervalSeconds;
            RefreshCameraAttachment(currentTime);
        }
        catch (Exception exception)
        {
            LogError("CloudShadows post-effect update failed", exception);
        }
    }

    /// <summary>
    /// CloudShadowAdvectionDirection repeats the target direction because the cloud offset advances
    /// along the unsmoothed direction.
    /// </summary>
    internal CloudShadowsRuntimeSnapshot CreateDiagnosticsSnapshot()
    {
        return new CloudShadowsRuntimeSnapshot
        {
            WorldReady = _worldReady,
            VisibilityTarget = _visibilityTarget,
            Enabled = _settings.Enabled,
            DebugMaskView = _settings.DebugMaskView,
            IsNight = _isNight,
            SunDownwardAmount = _sunDownwardAmount,
            IsWetWeather = _isWetWeather,
            IsSnowing = _isSnowing,
            SnowBuildup = _snowBuildup,
            CurrentEnvironmentName = _currentEnvironmentName,
            IsWinterSeason = _isWinterSeason,
            WinterStrengthScale = _winterStrengthScale,
            IsCloudShadowExcludedBiome = _isCloudShadowExcludedBiome,
            IsUnderRoof = _isUnderRoof,
            AutoDisableAtNight = _settings.AutoDisableAtNight,
            AutoDisableInRain = _settings.AutoDisableInRain,
            AutoFadeAtLowSun = _settings.AutoFadeAtLowSun,
            AutoDisableInSnow = _settings.AutoDisableInSnow,
            AutoDisableUnderRoof = _settings.AutoDisableUnderRoof,
            WinterCloudShadowStrength = _settings.WinterCloudShadowStrength,
            AutoDisableInMistlandsAndAshlands = _settings.AutoDisableInMistlandsAndAshlands,
            EffectFade = _effectFade,
            CausticsVisibilityTarget = _causticsVisibilityTarget,
            CausticsSurfaceVisible = _causticsSurfaceVisible,
            CausticsMetresToWaterPlane = _causticsMetresToWaterPlane,
            CausticsFade = _causticsFade,
            CausticsPhase = _causticsPhase,
            CloudRenderRequested = _cloudRenderRequested,
            PostEffectRequested = _postEffectRequested,
            RenderRequested = _renderRequested,
            PreRenderSubscribed = _preRenderSubscribed,
            TargetWindDirection = _targetWindDirection,
            TargetWindSpeed = _targetWindSpeed,
            TargetWindIntensity = _targetWindIntensity,
            SmoothedWindSpeed = _smoothedWindSpeed,
            CloudShadowAdvectionDirection = _targetWindDirection,
            SmoothedCausticsWindDirection = _smoothedCausticsWindDirection,
            SmoothedCausticsWindIntensity = _smoothedCausticsWindIntensity,
            CloudOffset = _cloudOffset,
            CausticsWindOffsets = GetCausticsWindOffsets(),
            SettingsRevision = _settings.Revision,
            Renderer = _renderer.CreateSnapshot()
        };
    }

    /// <summary>
    /// Idempotent. _disposed is set first so Tick and the pre-render callback return early. The
    /// callback is unsubscribed before the renderer it uses is disposed.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _worldReady = false;
        _cloudRenderRequested = false;
        _postEffectRequested = false;
        _renderRequested = false;
        _effectFade = 0.0f;
        _causticsVisibilityTarget = false;
        _causticsFade = 0.0f;
        _causticsPhase = 0.0f;
        _legacyCausticsWindOffsetA = Vector2.zero;
        _legacyCausticsWindOffsetB = Vector2.zero;
        _flowingCausticsWindOffsetA = Vector2.zero;
        _flowingCausticsWindOffsetB = Vector2.zero;
        UnsubscribePreRender();
        _renderer.Dispose();
    }

    /// <summary>
    /// A world counts as loaded only when both EnvMan.instance and the local player exist; any
    /// exception counts as not loaded.
    /// </summary>
    private static bool HasLoadedWorld()
    {
        try
        {
            return EnvMan.instance != null && Player.m_localPlayer != null;
        }
        catch
        {
            return false;
        }
    }

    private void EnterWorld()
    {
        _worldReady = true;
        _effectFade = 0.0f;
        _causticsFade = 0.0f;
        _causticsPhase = 0.0f;
        _legacyCausticsWindOffsetA = Vector2.zero;
        _legacyCausticsWindOffsetB = Vector2.zero;
        _flowingCausticsWindOffsetA = Vector2.zero;
        _flowingCausticsWindOffsetB = Vector2.zero;
        _cloudOffset = Vector2.zero;
        _cloudRenderRequested = false;
        _postEffectRequested = false;
        _renderRequested = false;
        _nextCameraCheckTime = 0.0f;
        _nextWindUpdateTime = 0.0f;
        _nextEnvironmentCheckTime = 0.0f;
        _nextRoofCheckTime = 0.0f;
        _preRenderRetryTime = 0.0f;
        _preRenderFailed = false;
        _cameraMissingWasLogged = false;
        _nightAutomationErrorWasLogged = false;
        _lowSunAutomationErrorWasLogged = false;
        _weatherAutomationErrorWasLogged = false;
        _environmentAutomationErrorWasLogged = false;
        _roofAutomationErrorWasLogged = false;
        _visibilityStateWasLogged = false;
        _isNight = false;
        _sunDownwardAmount = float.NaN;
        _isWetWeather = false;
        _isSnowing = false;
        _snowBuildup = 0.0f;
        _currentEnvironmentName = null;
        _isWinterSeason = false;
        _winterStrengthScale = 1.0f;
        _isCloudShadowExcludedBiome = false;
        _isUnderRoof = false;
        _visibilityTarget = false;
        _causticsVisibilityTarget = false;
        _causticsSurfaceVisible = true;
        _causticsSurfaceHiddenSince = float.NaN;
        _causticsSurfaceNextCheckTime = 0.0f;
        _causticsMetresToWaterPlane = float.NaN;
        _windSyncEnabledWasLogged = false;
        _windSyncUnavailableWasLogged = false;
        // A null reason sets fallback wind without a warning. The smoothed values are then copied
        // from the targets so nothing ramps from stale numbers.
        UseFallbackWind(null);
        _smoothedWindSpeed = _targetWindSpeed;
        _smoothedCausticsWindDirection = _targetWindDirection;
        _smoothedCausticsWindIntensity = _targetWindIntensity;
        LogDebug("CloudShadows world became ready");
    }

    /// <summary>
    /// Stops rendering before resetting flags. Wind targets, cloud offset and water-reach state are
    /// left for EnterWorld to reset on the next entry.
    /// </summary>
    private void LeaveWorld()
    {
        StopRendering();
        _worldReady = false;
        _cloudRenderRequested = false;
        _postEffectRequested = false;
        _renderRequested = false;
        _effectFade = 0.0f;
        _causticsFade = 0.0f;
        _causticsPhase = 0.0f;
        _legacyCausticsWindOffsetA = Vector2.zero;
        _legacyCausticsWindOffsetB = Vector2.zero;
        _flowingCausticsWindOffsetA = Vector2.zero;
        _flowingCausticsWindOffsetB = Vector2.zero;
        _smoothedCausticsWindDirection = FallbackWindDirection;
        _smoothedCausticsWindIntensity = 0.5f;
        _nextCameraCheckTime = 0.0f;
        _nextWindUpdateTime = 0.0f;
        _nextEnvironmentCheckTime = 0.0f;
        _nextRoofCheckTime = 0.0f;
        _preRenderRetryTime = 0.0f;
        _preRenderFailed = false;
        _cameraMissingWasLogged = false;
        _visibilityStateWasLogged = false;
        _isNight = false;
        _sunDownwardAmount = float.NaN;
        _isWetWeather = false;
        _isSnowing = false;
        _snowBuildup = 0.0f;
        _currentEnvironmentName = null;
        _isWinterSeason = false;
        _winterStrengthScale = 1.0f;
        _isCloudShadowExcludedBiome = false;
        _isUnderRoof = false;
        _visibilityTarget = false;
        _causticsVisibilityTarget = false;
        LogDebug("CloudShadows world was lost; renderer detached");
    }

    /// <summary>
    /// The debug mask view forces cloud rendering. Otherwise strength and coverage must both be
    /// positive, and the effect must be visible or still fading out.
    /// </summary>
    private bool ShouldRenderClouds()
    {
        var cloudVisibilityRequested = _settings.ShadowStrength > 0.0f &&
                                       _settings.CloudCoverage > 0.0f;
        return _settings.DebugMaskView
            || (cloudVisibilityRequested
                && (_visibilityTarget || _effectFade > EffectFadeDetachThreshold));
    }

    /// <summary>
    /// The debug mask view suppresses caustics. Because the surface check has no fade, an
    /// out-of-reach water plane stops caustics immediately, even mid-fade.
    /// </summary>
    private bool ShouldRenderCaustics()
    {
        return !_settings.DebugMaskView
            && _settings.CausticsIntensity > 0.0f
            && _causticsSurfaceVisible
            && (_causticsVisibilityTarget
                || _causticsFade > EffectFadeDetachThreshold);
    }

    private void RefreshCameraAttachment(float currentTime)
    {
        try
        {
            var mainCamera = Camera.main;
            // With no main camera everything is released; the warning is emitted once until a
            // camera is found again.
            if (mainCamera == null)
            {
                StopRendering();
                if (!_cameraMissingWasLogged)
                {
                    LogWarning("CloudShadows Camera.main not found; waiting for a camera");
                    _cameraMissingWasLogged = true;
                }

                return;
            }

            _cameraMissingWasLogged = false;
            var attachedCamera = _renderer.AttachedCamera;
            // The camera has switched. The callback is removed before detaching; if detaching
            // fails, the attempt ends and is retried at a later check.
            if (attachedCamera != null && attachedCamera != mainCamera)
            {
                UnsubscribePreRender();
                if (!_renderer.Detach())
                {
                    return;
                }

                LogDebug("CloudShadows camera changed: " + GetCameraName(attachedCamera)
                    + " -> " + GetCameraName(mainCamera));
            }

            // Still attached to the same camera, but verification failed: unsubscribe so that
            // EnsureAttached and SubscribePreRender below re-establish both.
            if (_renderer.IsAttachedTo(mainCamera) && !_renderer.VerifyAttachment(mainCamera))
            {
                UnsubscribePreRender();
            }

            // EnsureAttached receives the current fades, offsets and phase so the first frame
            // after attaching uses up-to-date values.
            if (!_renderer.EnsureAttached(
                    mainCamera,
                    currentTime,
                    _cloudRenderRequested,
                    _postEffectRequested,
                    _effectFade,
                    _cloudOffset,
                    _causticsFade,
                    _causticsPhase,
                    GetCausticsWindOffsets()))
            {
                return;
            }

            // Attachment without a callback would freeze the effect, so the renderer is detached
            // and retries are blocked for 5 s.
            if (!SubscribePreRender())
            {
                _renderer.Detach();
                _preRenderRetryTime = currentTime + PreRenderFailureRetrySeconds;
                return;
            }

            _preRenderRetryTime = 0.0f;
        }
        catch (Exception exception)
        {
            LogError("CloudShadows camera attachment refresh failed", exception);
        }
    }

    /// <summary>
    /// Unsubscribes first so no pre-render callback runs against a detaching renderer.
    /// </summary>
    private void StopRendering()
    {
        UnsubscribePreRender();
        _renderer.Detach();
    }

    /// <summary>
    /// The flag keeps this from adding the handler twice, which would make each camera event invoke
    /// it twice.
    /// </summary>
    private bool SubscribePreRender()
    {
        if (_preRenderSubscribed)
        {
            return true;
        }

        try
        {
            Camera.onPreRender += HandleCameraPreRender;
            _preRenderSubscribed = true;
            return true;
        }
        catch (Exception exception)
        {
            LogError("CloudShadows Camera.onPreRender subscription failed", exception);
            return false;
        }
    }

    /// <summary>
    /// If removal throws, the flag stays true, so a later call tries again.
    /// </summary>
    private void UnsubscribePreRender()
    {
        if (!_preRenderSubscribed)
        {
            return;
        }

        try
        {
            Camera.onPreRender -= HandleCameraPreRender;
            _preRenderSubscribed = false;
        }
        catch (Exception exception)
        {
            LogError("CloudShadows Camera.onPreRender unsubscription failed", exception);
        }
    }

    /// <summary>
    /// Camera.onPreRender fires for every rendering camera, so only the camera the renderer is
    /// attached to is handled.
    /// </summary>
    private void HandleCameraPreRender(Camera renderingCamera)
    {
        if (_disposed
            || !_worldReady
            || !_renderRequested
            || renderingCamera == null
            || renderingCamera != _renderer.AttachedCamera)
        {
            return;
        }

        var updated = _renderer.UpdateForCamera(
            renderingCamera,
            _cloudRenderRequested,
            _effectFade,
            _cloudOffset,
            _causticsFade,
            _causticsPhase,
            GetCausticsWindOffsets());
        // A false result counts as a failure only if the renderer still reports this camera as
        // attached after the update. Tick acts on the flag.
        if (!updated && renderingCamera == _renderer.AttachedCamera)
        {
            _preRenderFailed = true;
        }
    }

    /// <summary>
    /// Runs at most every 0.1 s and also refreshes sun elevation. Any invalid reading or exception
    /// switches to fallback wind.
    /// </summary>
    private void UpdateWindIfDue(float currentTime)
    {
        try
        {
            if (currentTime < _nextWindUpdateTime)
            {
                return;
            }

            _nextWindUpdateTime = currentTime + WindUpdateIntervalSeconds;

            var environmentManager = EnvMan.instance;
            if (environmentManager == null)
            {
                _sunDownwardAmount = float.NaN;
                UseFallbackWind("EnvMan.instance is null");
                return;
            }

            UpdateSunElevationState(environmentManager);

            var directionVector = environmentManager.GetWindDir();
            var intensity = environmentManager.GetWindIntensity();
            // Wind is projected onto the horizontal XZ plane. A squared length of 1e-6 or less
            // (length ≤ 0.001) is too short to normalize reliably.
            var candidateDirection = new Vector2(directionVector.x, directionVector.z);
            if (!IsFinite(candidateDirection.x)
                || !IsFinite(candidateDirection.y)
                || candidateDirection.sqrMagnitude <= 0.000001f)
            {
                UseFallbackWind("EnvMan.GetWindDir returned an invalid XZ direction");
                return;
            }

            if (!IsFinite(intensity))
            {
                UseFallbackWind("EnvMan.GetWindIntensity returned an invalid value");
                return;
            }

            _targetWindDirection = candidateDirection.normalized;
            // Intensity is clamped to 0–1 before scaling; 0.5 with multiplier 2 gives speed 10.
            _targetWindIntensity = Mathf.Clamp01(intensity);
            _targetWindSpeed = _targetWindIntensity * WindSpeedPerIntensity * _settings.WindSpeedMultiplier;
            // A successful read re-arms the unavailable warning for the next fallback episode.
            _windSyncUnavailableWasLogged = false;
            if (!_windSyncEnabledWasLogged)
            {
                LogDebug("CloudShadows wind sync enabled: EnvMan.GetWindDir/GetWindIntensity");
                _windSyncEnabledWasLogged = true;
            }
        }
        catch (Exception exception)
        {
            UseFallbackWind(exception.GetType().Name + ": " + exception.Message);
        }
    }

    /// <summary>
    /// Zero, negative or non-finite frame times leave all wind state untouched.
    /// </summary>
    private void SmoothWindAndAdvanceOffset(float deltaTime)
    {
        try
        {
            if (!IsFinite(deltaTime) || deltaTime <= 0.0f)
            {
                return;
            }

            // Frame-rate-independent smoothing: at dt 0.016 the factor is 1 − e^(−0.016/3) ≈
            // 0.0053 of the remaining gap per frame.
            var cloudSmoothing = 1.0f - Mathf.Exp(-deltaTime / WindSmoothingTimeSeconds);
            _smoothedWindSpeed = Mathf.Lerp(_smoothedWindSpeed, _targetWindSpeed, cloudSmoothing);

            var causticsSmoothing = 1.0f - Mathf.Exp(-deltaTime / CausticsWindDirectionSmoothingTimeSeconds);
            _smoothedCausticsWindDirection = SmoothDirection(
                _smoothedCausticsWindDirection,
                _targetWindDirection,
                causticsSmoothing);
            _smoothedCausticsWindIntensity = Mathf.Lerp(
                _smoothedCausticsWindIntensity,
                Mathf.Clamp01(_targetWindIntensity),
                causticsSmoothing);

            // Direction changes apply to clouds at once, while speed follows the smoothed value.
            _cloudOffset += _targetWindDirection * _smoothedWindSpeed * deltaTime;
        }
        catch (Exception exception)
        {
            LogError("CloudShadows wind smoothing update failed", exception);
        }
    }

    /// <summary>
    /// Stores NaN when the light is missing, the value is non-finite, or reading throws.
    /// </summary>
    private void UpdateSunElevationState(EnvMan environmentManager)
    {
        try
        {
            var directionalLight = environmentManager.m_dirLight;
            if (directionalLight == null)
            {
                _sunDownwardAmount = float.NaN;
                return;
            }

            // Light forward is the direction the light travels, so its
            // downward component grows as the sun climbs.
            var downwardAmount = -directionalLight.transform.forward.y;
            // Overhead sun (forward 0, −1, 0) gives 1, the horizon gives 0, and below the horizon
            // is negative.
            _sunDownwardAmount = IsFinite(downwardAmount) ? downwardAmount : float.NaN;
            _lowSunAutomationErrorWasLogged = false;
        }
        catch (Exception exception)
        {
            _sunDownwardAmount = float.NaN;
            if (!_lowSunAutomationErrorWasLogged)
            {
                LogError("CloudShadows sun elevation read failed", exception);
                _lowSunAutomationErrorWasLogged = true;
            }
        }
    }

    private void UpdateCausticsSurfaceVisibilityIfDue(float currentTime)
    {
        try
        {
            if (currentTime < _causticsSurfaceNextCheckTime)
            {
                return;
            }

            _causticsSurfaceNextCheckTime = currentTime + CausticsSurfaceCheckIntervalSeconds;
            // Measure along the lowest caustic ray. Hide only after the water
            // plane has stayed out of reach for the dwell time, so the effect
            // does not flicker at the edge of its reach.
            var measuredMetres = _renderer.GetMetresToWaterPlaneAlongLowestRay(Camera.main);
            _causticsMetresToWaterPlane = measuredMetres;
            var maximumCausticDistance = _settings.CausticsDrawDistanceMeters
                * CausticsSurfaceReachMarginFraction
                + CausticsSurfaceReachMarginMetres;
            // Written as !(>) so a NaN measurement counts as within reach, which keeps caustics
            // visible when the distance is unknown.
            if (!(measuredMetres > maximumCausticDistance))
            {
                _causticsSurfaceVisible = true;
                _causticsSurfaceHiddenSince = float.NaN;
                return;
            }

            // Once hidden, the surface stays hidden until a measurement falls back within reach.
            if (!_causticsSurfaceVisible)
            {
                return;
            }

            // The first out-of-reach check starts the timer. With 0.25 s checks, hiding happens on
            // the first check at least 2 s later; any in-reach reading restarts it.
            if (float.IsNaN(_causticsSurfaceHiddenSince))
            {
                _causticsSurfaceHiddenSince = currentTime;
            }
            else if (currentTime - _causticsSurfaceHiddenSince
                     >= CausticsSurfaceHiddenDwellSeconds)
            {
                _causticsSurfaceVisible = false;
            }
        }
        catch (Exception exception)
        {
            // On failure caustics are kept visible rather than hidden.
            _causticsSurfaceVisible = true;
            LogError("CloudShadows caustics surface reach check failed", exception);
        }
    }

    private void AdvanceCausticsAnimation(float deltaTime)
    {
        try
        {
            if (!IsFinite(deltaTime) || deltaTime <= 0.0f)
            {
                return;
            }

            // All drift scales with the animation delta, so an animation speed of zero freezes
            // both the phase and the wind drift.
            var animationDelta = deltaTime * _settings.CausticsAnimationSpeed;
            if (!IsFinite(animationDelta))
            {
                return;
            }

            // Phase wraps at 50: 49.9 + 0.2 becomes 0.1.
            _causticsPhase = Mathf.Repeat(
                _causticsPhase + animationDelta,
                CausticsPhaseCycleSeconds);

            // Legacy drift follows the raw target intensity. At intensity 0.5, SmoothStep gives
            // 0.5 and drift is lerp(0.0125, 0.18, 0.5) ≈ 0.096 UV/s.
            var causticsWindIntensity = Mathf.Clamp01(_targetWindIntensity);
            var causticsWindMotion = Mathf.SmoothStep(0.0f, 1.0f, causticsWindIntensity);
            var causticsWindDrift = Mathf.Lerp(
                LegacyCausticsWindDriftMinimumUvPerSecond,
                CausticsWindDriftMaximumUvPerSecond,
                causticsWindMotion);
            var causticsWindDelta = _targetWindDirection * causticsWindDrift * animationDelta;
            // The second layer's offset advances by the same delta passed through
            // CausticsLayerB.TransformVector.
            var secondLayerWindDelta = CausticsLayerB.TransformVector(causticsWindDelta);
            _legacyCausticsWindOffsetA = RepeatUv(
                _legacyCausticsWindOffsetA + causticsWindDelta);
            _legacyCausticsWindOffsetB = RepeatUv(
                _legacyCausticsWindOffsetB + secondLayerWindDelta);

            // Flowing drift uses smoothed intensity and direction. Below 0.35 it stays at 0.005
            // UV/s; at 0.5 it reaches lerp(0.005, 0.18, 0.5) = 0.0925.
            var flowingMotion = Mathf.SmoothStep(
                0.0f,
                1.0f,
                Mathf.InverseLerp(
                    CausticsStrongWindStartIntensity,
                    CausticsStrongWindFullIntensity,
                    _smoothedCausticsWindIntensity));
            var flowingDrift = Mathf.Lerp(
                FlowingCausticsWindDriftMinimumUvPerSecond,
                CausticsWindDriftMaximumUvPerSecond,
                flowingMotion);
            var flowingDelta = _smoothedCausticsWindDirection * flowingDrift * animationDelta;
            // The flowing second layer also scales its delta by CausticsLayerB.WindDriftMultiplier
            // before transforming.
            var secondFlowingDelta = CausticsLayerB.TransformVector(flowingDelta * CausticsLayerB.WindDriftMultiplier);
            _flowingCausticsWindOffsetA = RepeatUv(_flowingCausticsWindOffsetA + flowingDelta);
            _flowingCausticsWindOffsetB = RepeatUv(_flowingCausticsWindOffsetB + secondFlowingDelta);
        }
        catch (Exception exception)
        {
            LogError("CloudShadows caustics animation update failed", exception);
        }
    }

    private void UpdateRoofStateIfDue(float currentTime)
    {
        try
        {
            // Roof state matters for clouds only when AutoDisableUnderRoof is on. Caustics always
            // hide under a roof, so their own activity also keeps the probe running.
            var roofVisibilityRequested = _settings.AutoDisableUnderRoof
                && (_settings.Enabled
                    || _visibilityTarget
                    || _effectFade > EffectFadeDetachThreshold);
            var causticsVisibilityRequested = _settings.CausticsEnabled
                || _causticsVisibilityTarget
                || _causticsFade > EffectFadeDetachThreshold;

            // With nothing interested, the flag is cleared and the timer is zeroed so the next
            // interested call probes immediately.
            if (!roofVisibilityRequested && !causticsVisibilityRequested)
            {
                _isUnderRoof = false;
                _nextRoofCheckTime = 0.0f;
                return;
            }

            if (currentTime < _nextRoofCheckTime)
            {
                return;
            }

            _nextRoofCheckTime = currentTime + RoofCheckIntervalSeconds;

            var player = Player.m_localPlayer;
            if (player == null)
            {
                _isUnderRoof = false;
                return;
            }

            var playerTransform = player.transform;
            // The ray origin is lifted 0.2 m above the player's transform position before casting
            // upward.
            var origin = playerTransform.position + Vector3.up * RoofRayOriginOffsetMeters;
            var hitCount = RaycastRoof(origin);
            var previousIsUnderRoof = _isUnderRoof;
            // Reset before scanning; the first hit in the buffer that passes both filters marks
            // the player as covered.
            _isUnderRoof = false;
            string hitName = null;

            for (var i = 0; i < hitCount; i++)
            {
                var collider = _roofHits[i].collider;
                if (collider == null
                    || IsPlayerOrCharacterCollider(collider, playerTransform)
                    || !IsRoofCollider(collider))
                {
                    continue;
                }

                _isUnderRoof = true;
                hitName = GetObjectName(collider.gameObject);
                break;
            }

            // Logs only on transitions, so a steady roof state stays quiet.
            if (previousIsUnderRoof != _isUnderRoof)
            {
                LogDebug(_isUnderRoof
                    ? "CloudShadows roof state: UnderRoof=True, hit=" + hitName
                    : "CloudShadows roof state: UnderRoof=False");
            }

            _roofAutomationErrorWasLogged = false;
        }
        catch (Exception exception)
        {
            _isUnderRoof = false;
            if (!_roofAutomationErrorWasLogged)
            {
                LogError("CloudShadows roof automation update failed", exception);
                _roofAutomationErrorWasLogged = true;
            }
        }
    }

    /// <summary>
    /// Returns the number of valid entries in _roofHits, growing the buffer while a cast fills it
    /// completely.
    /// </summary>
    private int RaycastRoof(Vector3 origin)
    {
        while (true)
        {
            // RaycastNonAlloc saturates at the array length, including exactly
            // full arrays with blocked rays still unprocessed.
            var hitCount = Physics.RaycastNonAlloc(
                origin,
                Vector3.up,
                _roofHits,
                RoofCheckDistanceMeters,
                Physics.DefaultRaycastLayers,
                QueryTriggerInteraction.Ignore);
            // A full buffer may mean more hits were dropped, so the cast repeats at double
            // capacity. At 256 entries the truncated result is accepted.
            if (hitCount < _roofHits.Length || _roofHits.Length >= MaximumRoofHitCapacity)
            {
                return Mathf.Min(hitCount, _roofHits.Length);
            }

            var nextCapacity = Mathf.Min(_roofHits.Length * 2, MaximumRoofHitCapacity);
            _roofHits = new RaycastHit[nextCapacity];
        }
    }

    /// <summary>
    /// Night and wet weather are read on every call. Snow, biome, winter and roof flags come from
    /// the timed probes. Targets update even when the frame time is invalid.
    /// </summary>
    private void UpdateVisibilityAndFade(float deltaTime)
    {
        try
        {
            _isNight = GetIsNight();
            _isWetWeather = GetIsWetWeather();
            var nightVisibilityDisable = _settings.AutoDisableAtNight && _isNight;
            var rainVisibilityDisable = _settings.AutoDisableInRain && _isWetWeather;
            var snowVisibilityDisable = _settings.AutoDisableInSnow && _isSnowing;
            _winterStrengthScale = _isWinterSeason
                ? Mathf.Clamp01(_settings.WinterCloudShadowStrength)
                : 1.0f;
            var biomeVisibilityDisable = _settings.AutoDisableInMistlandsAndAshlands
                && _isCloudShadowExcludedBiome;
            var roofVisibilityDisable = _settings.AutoDisableUnderRoof && _isUnderRoof;
            // Clouds are visible only when enabled and no switched-on auto-disable condition
            // applies.
            _visibilityTarget = _settings.Enabled
                && !nightVisibilityDisable
                && !rainVisibilityDisable
                && !snowVisibilityDisable
                && !biomeVisibilityDisable
                && !roofVisibilityDisable;

            // Caustics ignore the auto-disable toggles: night and roof cover always hide them,
            // while rain, snow and biome never do.
            _causticsVisibilityTarget = _settings.CausticsEnabled
                && !_isNight
                && !_isUnderRoof;

            LogVisibilityStateIfChanged(
                _visibilityTarget,
                _isNight,
                _isWetWeather,
                _isSnowing,
                _winterStrengthScale,
                _isCloudShadowExcludedBiome,
                _isUnderRoof);

            if (!IsFinite(deltaTime) || deltaTime <= 0.0f)
            {
                return;
            }

            // Winter scales the target rather than hiding clouds: a scale of 0.4 makes the fade
            // settle at 0.4.
            var targetFade = _visibilityTarget ? _winterStrengthScale : 0.0f;

            // Wet weather reduces the caustics layer rather than removing it.
            var causticsTargetFade = _causticsVisibilityTarget
                ? (_isWetWeather ? CausticsWetWeatherStrengthMultiplier : 1.0f)
                : 0.0f;

            // At dt 0.1 the factor is 1 − e^(−0.1/1.5) ≈ 0.065, so a fade covers about 63% of a
            // change in 1.5 s.
            var smoothing = 1.0f - Mathf.Exp(-deltaTime / EffectFadeTimeSeconds);
            _effectFade = Mathf.Lerp(_effectFade, targetFade, smoothing);
            _causticsFade = Mathf.Lerp(_causticsFade, causticsTargetFade, smoothing);
            // Snapping ends the exponential tail. The snap to 1 applies only when the target is 1;
            // with a winter target below 1, the fade approaches it without snapping.
            if (!_visibilityTarget && _effectFade <= EffectFadeDetachThreshold)
            {
                _effectFade = 0.0f;
            }
            else if (_visibilityTarget && _effectFade >= 0.999f)
            {
                _effectFade = 1.0f;
            }

            if (!_causticsVisibilityTarget && _causticsFade <= EffectFadeDetachThreshold)
            {
                _causticsFade = 0.0f;
            }
            else if (_causticsVisibilityTarget && _causticsFade >= 0.999f)
            {
                _causticsFade = 1.0f;
            }
        }
        catch (Exception exception)
        {
            LogError("CloudShadows effect fade update failed", exception);
        }
    }

    /// <summary>
    /// Returns false when EnvMan is missing or the query throws; the error is logged once until a
    /// read succeeds.
    /// </summary>
    private bool GetIsNight()
    {
        try
        {
            var isNight = EnvMan.instance != null && EnvMan.IsNight();
            _nightAutomationErrorWasLogged = false;
            return isNight;
        }
        catch (Exception exception)
        {
            if (!_nightAutomationErrorWasLogged)
            {
                LogError("CloudShadows night automation update failed", exception);
                _nightAutomationErrorWasLogged = true;
            }

            return false;
        }
    }

    /// <summary>
    /// Same pattern as GetIsNight, for wet weather.
    /// </summary>
    private bool GetIsWetWeather()
    {
        try
        {
            var isWetWeather = EnvMan.instance != null && EnvMan.IsWet();
            _weatherAutomationErrorWasLogged = false;
            return isWetWeather;
        }
        catch (Exception exception)
        {
            if (!_weatherAutomationErrorWasLogged)
            {
                LogError("CloudShadows weather automation update failed", exception);
                _weatherAutomationErrorWasLogged = true;
            }

            return false;
        }
    }

    private void UpdateEnvironmentStateIfDue(float currentTime)
    {
        if (currentTime < _nextEnvironmentCheckTime)
        {
            return;
        }

        // The timer advances before the try, so a failing probe is retried only after the full
        // interval.
        _nextEnvironmentCheckTime = currentTime + EnvironmentCheckIntervalSeconds;
        try
        {
            var player = Player.m_localPlayer;
            var biome = player != null ? player.GetCurrentBiome() : Heightmap.Biome.None;
            _isCloudShadowExcludedBiome = IsCloudShadowExcludedBiome(biome);
            var environmentManager = EnvMan.instance;
            var currentEnvironment = environmentManager != null
                ? environmentManager.GetCurrentEnvironment()
                : null;
            _currentEnvironmentName = currentEnvironment?.m_name;
            _snowBuildup = environmentManager != null
                ? environmentManager.GetSnowBuildup()
                : 0.0f;
            // Snowing is inferred from any positive snow buildup.
            _isSnowing = _snowBuildup > 0.0f;
            _isWinterSeason = _winterSeason.Winter;
            _environmentAutomationErrorWasLogged = false;
        }
        catch (Exception exception)
        {
            // On failure every environment-driven restriction is lifted. The winter scale is
            // recomputed from _isWinterSeason in UpdateVisibilityAndFade anyway.
            _isCloudShadowExcludedBiome = false;
            _isSnowing = false;
            _snowBuildup = 0.0f;
            _isWinterSeason = false;
            _winterStrengthScale = 1.0f;
            if (!_environmentAutomationErrorWasLogged)
            {
                LogError("CloudShadows environment automation failed", exception);
                _environmentAutomationErrorWasLogged = true;
            }
        }
    }

    private static bool IsCloudShadowExcludedBiome(Heightmap.Biome biome)
    {
        var excludedBiomes = Heightmap.Biome.Mistlands | Heightmap.Biome.AshLands;
        // Bitwise test, so any overlap with Mistlands or AshLands counts as excluded.
        return (biome & excludedBiomes) != 0;
    }

    /// <summary>
    /// Filters out the player's own hierarchy in either direction and any collider under a
    /// Character. A failure counts as not the player.
    /// </summary>
    private bool IsPlayerOrCharacterCollider(Collider collider, Transform playerTransform)
    {
        try
        {
            var colliderTransform = collider.transform;
            if (colliderTransform == null)
            {
                return false;
            }

            if (colliderTransform == playerTransform
                || colliderTransform.IsChildOf(playerTransform)
                || playerTransform.IsChildOf(colliderTransform))
            {
                return true;
            }

            return collider.GetComponentInParent<Character>() != null;
        }
        catch (Exception exception)
        {
            LogError("CloudShadows roof collider filtering failed", exception);
            return false;
        }
    }

    private bool IsRoofCollider(Collider collider)
    {
        try
        {
            // Both terrain and built pieces above the player count as cover; other colliders are
            // ignored.
            return collider.GetComponentInParent<Heightmap>() != null
                || collider.GetComponentInParent<Piece>() != null;
        }
        catch (Exception exception)
        {
            LogError("CloudShadows roof component detection failed", exception);
            return false;
        }
    }

    private void LogVisibilityStateIfChanged(
        bool shouldBeVisible,
        bool isNight,
        bool isWetWeather,
        bool isSnowing,
        float winterStrengthScale,
        bool isInExcludedBiome,
        bool isUnderRoof)
    {
        var enabled = _settings.Enabled;
        // Exact float comparison, so any change in the winter scale produces a new log line.
        var winterScaleChanged = !(_lastVisibilityWinterStrength == winterStrengthScale);
        // Only these inputs and Enabled are compared. Changing another setting shown in the
        // message does not trigger a log on its own.
        if (_visibilityStateWasLogged
            && _lastVisibilityTarget == shouldBeVisible
            && _lastVisibilityEnabled == enabled
            && _lastVisibilityNight == isNight
            && _lastVisibilityWetWeather == isWetWeather
            && _lastVisibilitySnow == isSnowing
            && !winterScaleChanged
            && _lastVisibilityExcludedBiome == isInExcludedBiome
            && _lastVisibilityUnderRoof == isUnderRoof)
        {
            return;
        }

        _visibilityStateWasLogged = true;
        _lastVisibilityTarget = shouldBeVisible;
        _lastVisibilityEnabled = enabled;
        _lastVisibilityNight = isNight;
        _lastVisibilityWetWeather = isWetWeather;
        _lastVisibilitySnow = isSnowing;
        _lastVisibilityWinterStrength = winterStrengthScale;
        _lastVisibilityExcludedBiome = isInExcludedBiome;
        _lastVisibilityUnderRoof = isUnderRoof;
        LogDebug(
            "CloudShadows visibility target: "
                + (shouldBeVisible ? "visible" : "hidden")
                + " " + string.Format("(Enabled={0}, Night={1}, ", enabled, isNight)
                + string.Format("WetWeather={0}, Snowing={1}, ", isWetWeather, isSnowing)
                + string.Format("WinterStrengthScale={0:R}, ", winterStrengthScale)
                + string.Format("ExcludedBiome={0}, ", isInExcludedBiome)
                + string.Format("UnderRoof={0}, ", isUnderRoof)
                + string.Format("AutoDisableAtNight={0}, ", _settings.AutoDisableAtNight)
                + string.Format("AutoFadeAtLowSun={0}, ", _settings.AutoFadeAtLowSun)
                + string.Format("AutoDisableInRain={0}, ", _settings.AutoDisableInRain)
                + string.Format("AutoDisableInSnow={0}, ", _settings.AutoDisableInSnow)
                + "WinterCloudShadowStrength=" + string.Format("{0:R}, ",
                    _settings.WinterCloudShadowStrength)
                + "AutoDisableInMistlandsAndAshlands=" + string.Format("{0}, ",
                    _settings.AutoDisableInMistlandsAndAshlands)
                + string.Format("AutoDisableUnderRoof={0}, ", _settings.AutoDisableUnderRoof)
                + string.Format("SnowBuildup={0:R}, ", _snowBuildup)
                + string.Format("ShadowStrength={0:R})", _settings.ShadowStrength));
    }

    /// <summary>
    /// Fallback speed is 5 × WindSpeedMultiplier at intensity 0.5, matching what a real reading of
    /// 0.5 would give.
    /// </summary>
    private void UseFallbackWind(string reason)
    {
        _targetWindDirection = FallbackWindDirection;
        _targetWindIntensity = 0.5f;
        _targetWindSpeed = FallbackWindSpeed * _settings.WindSpeedMultiplier;
        // Cleared so the next successful wind read logs that sync is enabled again.
        _windSyncEnabledWasLogged = false;
        // A null or empty reason updates silently; otherwise one warning is logged per unavailable
        // episode.
        if (!string.IsNullOrEmpty(reason) && !_windSyncUnavailableWasLogged)
        {
            _windSyncUnavailableWasLogged = true;
            LogWarning("CloudShadows wind sync unavailable: " + reason
                + "; using fallback direction " + string.Format("({0:R}, {1:R}) ",
                    FallbackWindDirection.x,
                    FallbackWindDirection.y)
                + string.Format("and speed {0:R}", _targetWindSpeed));
        }
    }

    private Vector4 GetCausticsWindOffsets()
    {
        // Both pairs keep advancing, so switching CausticsFlowingMotion swaps to the other pair's
        // current offsets.
        var offsetA = _settings.CausticsFlowingMotion
            ? _flowingCausticsWindOffsetA
            : _legacyCausticsWindOffsetA;
        var offsetB = _settings.CausticsFlowingMotion
            ? _flowingCausticsWindOffsetB
            : _legacyCausticsWindOffsetB;

        // Layer A goes in xy and layer B in zw.
        return new Vector4(offsetA.x, offsetA.y, offsetB.x, offsetB.y);
    }

    /// <summary>
    /// Wraps each component into [0, 1): 1.2 becomes 0.2 and −0.1 becomes 0.9.
    /// </summary>
    private static Vector2 RepeatUv(Vector2 value)
    {
        return new Vector2(
            Mathf.Repeat(value.x, 1.0f),
            Mathf.Repeat(value.y, 1.0f));
    }

    // Spherical interpolation keeps the unit-length direction vector at
    // constant angular speed instead of cutting through its interior, so the
    // smoothed wind direction turns at a constant rate rather than briefly
    // lingering or jumping.
    private static Vector2 SmoothDirection(Vector2 current, Vector2 target, float smoothing)
    {
        var clampedSmoothing = Mathf.Clamp01(smoothing);
        // Zero smoothing keeps the current direction, normalized, falling back to the target when
        // the current vector is degenerate.
        if (clampedSmoothing <= 0.0f)
        {
            return current.sqrMagnitude > 0.000001f ? current.normalized : target;
        }

        if (current.sqrMagnitude <= 0.000001f)
        {
            return target;
        }

        if (target.sqrMagnitude <= 0.000001f)
        {
            return current.normalized;
        }

        current.Normalize();
        target.Normalize();
        var cosine = Mathf.Clamp(Vector2.Dot(current, target), -1.0f, 1.0f);
        // Directions within about 0.8° are treated as equal and snap to the target.
        if (cosine >= 0.9999f)
        {
            return target;
        }

        if (cosine <= -0.9999f)
        {
            // A 180-degree reversal has no unique arc. Keep the interpolation
            // in-plane and deterministic by turning toward the perpendicular.
            var perpendicular = new Vector2(-current.y, current.x);
            // Rotates from current through its left-hand perpendicular: smoothing 0.5 gives a
            // quarter turn, and smoothing 1 lands on the reversed direction.
            var halfTurn = Mathf.PI * clampedSmoothing;
            return (current * Mathf.Cos(halfTurn)
                + perpendicular * Mathf.Sin(halfTurn)).normalized;
        }

        // Standard slerp weights. For directions 90° apart at smoothing 0.5, both weights are sin
        // 45° / sin 90° ≈ 0.707, giving the 45° bisector.
        var angle = Mathf.Acos(cosine);
        var inverseSineAngle = 1.0f / Mathf.Sin(angle);
        var result = current * Mathf.Sin((1.0f - clampedSmoothing) * angle) * inverseSineAngle
            + target * Mathf.Sin(clampedSmoothing * angle) * inverseSineAngle;
        return result.normalized;
    }

    /// <summary>
    /// Treats NaN and both infinities as invalid.
    /// </summary>
    private static bool IsFinite(float value)
    {
        return !float.IsNaN(value) && !float.IsInfinity(value);
    }

    /// <summary>
    /// Any exception while reading the name yields "&lt;unavailable&gt;" so logging cannot fail
    /// here.
    /// </summary>
    private static string GetObjectName(GameObject gameObject)
    {
        try
        {
            return gameObject == null ? "<none>" : gameObject.name;
        }
        catch
        {
            return "<unavailable>";
        }
    }

    private static string GetCameraName(Camera camera)
    {
        try
        {
            return camera == null ? "<none>" : camera.name;
        }
        catch
        {
            return "<unavailable>";
        }
    }

    /// <summary>
    /// Logging failures are swallowed so they never interrupt an update step.
    /// </summary>
    private void LogDebug(string message)
    {
        try
        {
            _logger?.LogDebug(message);
        }
        catch
        {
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
        }
    }

    /// <summary>
    /// Errors go through the limiter, which receives both the context text and the exception.
    /// </summary>
    private void LogError(string context, Exception exception)
    {
        _errorLimiter.LogError(context, exception);
    }
}
