/*
 * A BepInEx plugin that builds the settings object, the environment palette, the winter season
 * state, two firefly swarms and the cloud-shadow post effect in Awake, then drives them from
 * Update every frame. Each frame it applies the toggle shortcuts and shows a HUD message when an
 * enabled flag changes. It then updates the winter season before ticking the post effect and both
 * swarms, which were all handed that same season object. It also serves a diagnostic dump key and
 * a one-shot firefly sprite capture. Each handler catches its own exceptions and reports them
 * through an error limiter, and OnDestroy detaches every component before disposing it.
 */
using BepInEx;
using System.IO;

namespace ValheimVisualEnhanced
{
    /// <summary>
    /// The BepInProcess attribute restricts loading to the valheim.exe process.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInProcess("valheim.exe")]
    public class ValheimVisualEnhancedPlugin : BaseUnityPlugin
    {
        private const string PluginGuid = "dev.local.valheimvisualenhanced";
        private const string PluginName = "Valheim Visual Enhanced";
        private const string PluginVersion = "0.5.26";

        /// <summary>
        /// This is null when config construction failed in Awake or after OnDestroy ran, and every
        /// handler checks it before use.
        /// </summary>
        private CloudShadows.CloudShadowsConfig _settings;
        private CloudShadows.CloudShadowsPostEffect _postEffect;
        private CloudShadows.EnvironmentPaletteController _environmentPalette;
        private CloudShadows.MeadowsFirefliesEffect _meadowsFireflies;
        private CloudShadows.PlainsFirefliesEffect _plainsFireflies;
        private CloudShadows.WinterSeasonState _winterSeason;
        private CloudShadows.CloudShadowsErrorLimiter _errorLimiter;
        /// <summary>
        /// Each flag is paired with a "has observed" bool. Together they hold the last value seen
        /// and whether a baseline exists, so a message appears only on a change against that
        /// baseline.
        /// </summary>
        private bool _lastEnabled;
        private bool _hasObservedEnabled;
        private bool _lastEnvironmentPaletteEnabled;
        private bool _hasObservedEnvironmentPaletteEnabled;

        private void Awake()
        {
            // The limiter is created outside the try block, so a failure in any constructor below
            // can still be reported through it.
            _errorLimiter = new CloudShadows.CloudShadowsErrorLimiter(Logger);
            Logger.LogInfo($"Valheim Visual Enhanced {Info.Metadata.Version} loaded");

            try
            {
                // Info.Location is the plugin assembly path. Its directory is passed to the post
                // effect.
                string pluginDirectory = Path.GetDirectoryName(Info.Location);
                _settings = new CloudShadows.CloudShadowsConfig(Config);
                // The baselines are seeded from the freshly loaded config, so the first frame's
                // change check finds no difference and no message is shown at startup.
                _lastEnabled = _settings.Enabled;
                _hasObservedEnabled = true;
                _lastEnvironmentPaletteEnabled = _settings.EnvironmentPaletteEnabled;
                _hasObservedEnvironmentPaletteEnabled = true;
                _environmentPalette = new CloudShadows.EnvironmentPaletteController(
                    Logger,
                    _settings);
                // The season object is built before the swarms and the post effect because each of
                // them takes it as a constructor argument.
                _winterSeason = new CloudShadows.WinterSeasonState(Logger);
                _meadowsFireflies = new CloudShadows.MeadowsFirefliesEffect(
                    Logger,
                    _settings,
                    _winterSeason);
                _plainsFireflies = new CloudShadows.PlainsFirefliesEffect(
                    Logger,
                    _settings,
                    _winterSeason);
                _postEffect = new CloudShadows.CloudShadowsPostEffect(
                    Logger,
                    pluginDirectory,
                    _settings,
                    _winterSeason);
                Logger.LogDebug(
                    "Valheim Visual Enhanced render initialization " +
                    "deferred until a world is loaded");
            }
            catch (System.Exception exception)
            {
                // Fields are assigned in order, so a throw leaves every later component null. For
                // example, if the winter season constructor throws, both swarms and the post
                // effect stay null, and the null-conditional calls in the handlers skip them.
                LogError("Valheim Visual Enhanced post-effect initialization failed", exception);
            }
        }

        private void Update()
        {
            // Each handler has its own try/catch, so an exception in one does not stop the other
            // two from running this frame.
            HandlePostEffect();
            HandleDiagnosticDump();
            HandleFireflySpriteCapture();
        }

        private void HandlePostEffect()
        {
            try
            {
                // The shortcuts are read before the notification step, so a toggle pressed this
                // frame is announced in the same frame.
                if (_settings != null &&
                    _settings.ToggleEnabledShortcut.IsDown())
                {
                    _settings.ToggleEnabled();
                    Logger.LogInfo(
                        $"Valheim Visual Enhanced shortcut: Enabled={_settings.Enabled}");
                }

                if (_settings != null &&
                    _settings.ToggleDebugMaskShortcut.IsDown())
                {
                    _settings.ToggleDebugMaskView();
                    Logger.LogInfo(
                        $"Valheim Visual Enhanced shortcut: " +
                        $"DebugMaskView={_settings.DebugMaskView}");
                }

                if (_settings != null &&
                    _settings.ToggleEnvironmentPaletteShortcut.IsDown())
                {
                    _settings.ToggleEnvironmentPalette();
                    Logger.LogInfo(
                        "Valheim Visual Enhanced shortcut: " +
                        $"EnhancedEnvironment={_settings.EnvironmentPaletteEnabled}");
                }

                // These compare against the last seen value rather than reacting to the key. Any
                // change of the flag, from the shortcut or from elsewhere, therefore produces a
                // message.
                ShowEnabledNotificationIfChanged();
                ShowEnvironmentPaletteNotificationIfChanged();
                // The season update runs before the three Tick calls that share the same season
                // object.
                _winterSeason?.Update();
                _postEffect?.Tick();
                _meadowsFireflies?.Tick();
                _plainsFireflies?.Tick();
            }
            catch (System.Exception exception)
            {
                LogError(
                    "Valheim Visual Enhanced post-effect hotkey handler failed",
                    exception);
            }
        }

        private void HandleDiagnosticDump()
        {
            try
            {
                if (_settings == null ||
                    !_settings.DiagnosticDumpShortcut.IsDown())
                {
                    return;
                }

                UnityEngine.SceneManagement.Scene activeScene =
                    UnityEngine.SceneManagement.SceneManager.GetActiveScene();
                // The dump is written only while the active scene is valid and loaded.
                if (!activeScene.IsValid() || !activeScene.isLoaded)
                {
                    Logger.LogWarning(
                        "Valheim Visual Enhanced debug dump skipped: " +
                        "the active scene is not loaded");
                    return;
                }

                string pluginDirectory = Path.GetDirectoryName(Info.Location);
                // The snapshot comes from the post effect. When the post effect is null, the
                // snapshot is null, the other components' snapshots are not gathered, and
                // WriteDump is still called with null.
                CloudShadows.CloudShadowsRuntimeSnapshot snapshot =
                    _postEffect?.CreateDiagnosticsSnapshot();
                if (snapshot != null)
                {
                    snapshot.EnvironmentPalette =
                        _environmentPalette?.CreateSnapshot();
                    snapshot.MeadowsFireflies =
                        _meadowsFireflies?.CreateSnapshot();
                    snapshot.PlainsFireflies =
                        _plainsFireflies?.CreateSnapshot();
                    snapshot.WinterSeason =
                        _winterSeason?.CreateSnapshot();
                }

                CloudShadows.CloudShadowsDiagnostics.WriteDump(
                    Logger,
                    pluginDirectory,
                    snapshot);
            }
            catch (System.Exception exception)
            {
                LogError(
                    "Valheim Visual Enhanced diagnostic shortcut handler failed",
                    exception);
            }
        }

        private void HandleFireflySpriteCapture()
        {
            try
            {
                if (_settings == null ||
                    !_settings.CaptureFireflySpriteOnce)
                {
                    return;
                }

                string pluginDirectory =
                    Path.GetDirectoryName(Info.Location);
                // The capture request is completed on every path, including this early exit and
                // the catch block, so a pending request ends within one Update.
                if (string.IsNullOrEmpty(pluginDirectory))
                {
                    _settings.CompleteFireflySpriteCapture();
                    Logger.LogWarning(
                        "Valheim Visual Enhanced sprite capture skipped: " +
                        "the plugin directory is unknown");
                    return;
                }

                string destinationPath = Path.Combine(
                    pluginDirectory,
                    "valheim-firefly-sprite.png");
                // The Meadows swarm is tried first, and the Plains swarm only when Meadows returns
                // null or is itself null. Both write to the same file name.
                string capturedPath =
                    _meadowsFireflies?.TryCaptureNativeSprite(destinationPath);
                if (capturedPath == null)
                {
                    capturedPath =
                        _plainsFireflies?.TryCaptureNativeSprite(destinationPath);
                }

                if (capturedPath == null)
                {
                    // When neither swarm produced a path, the log line carries this explanation in
                    // place of a path.
                    capturedPath =
                        "neither swarm has loaded its native particle material; " +
                        "enable a firefly section and visit the biome first";
                }

                _settings.CompleteFireflySpriteCapture();
                Logger.LogInfo(
                    "Valheim Visual Enhanced firefly sprite capture: " +
                    capturedPath);
            }
            catch (System.Exception exception)
            {
                LogError(
                    "Valheim Visual Enhanced firefly sprite capture failed",
                    exception);
                // A throw during capture still completes the request.
                _settings?.CompleteFireflySpriteCapture();
            }
        }

        /// <summary>
        /// Shows a HUD message on each change of Enabled. For example, with a baseline of true,
        /// toggling to false shows "disabled" once, and the following frames see equal values and
        /// show nothing.
        /// </summary>
        private void ShowEnabledNotificationIfChanged()
        {
            if (_settings == null)
            {
                return;
            }

            bool enabled = _settings.Enabled;
            if (!_hasObservedEnabled)
            {
                _lastEnabled = enabled;
                _hasObservedEnabled = true;
                return;
            }

            if (_lastEnabled == enabled)
            {
                return;
            }

            // The last value is stored before the HUD check, so a change made while no MessageHud
            // exists is absorbed and never shown later.
            _lastEnabled = enabled;
            MessageHud messageHud = MessageHud.instance;
            if (messageHud == null)
            {
                return;
            }

            messageHud.ShowMessage(
                MessageHud.MessageType.TopLeft,
                enabled
                    ? "Cloud shadows enabled"
                    : "Cloud shadows disabled",
                0,
                null,
                false,
                true);
        }

        /// <summary>
        /// Same change detection as the cloud-shadow notification, applied to
        /// EnvironmentPaletteEnabled and its own baseline pair.
        /// </summary>
        private void ShowEnvironmentPaletteNotificationIfChanged()
        {
            if (_settings == null)
            {
                return;
            }

            bool enabled = _settings.EnvironmentPaletteEnabled;
            if (!_hasObservedEnvironmentPaletteEnabled)
            {
                _lastEnvironmentPaletteEnabled = enabled;
                _hasObservedEnvironmentPaletteEnabled = true;
                return;
            }

            if (_lastEnvironmentPaletteEnabled == enabled)
            {
                return;
            }

            _lastEnvironmentPaletteEnabled = enabled;
            MessageHud messageHud = MessageHud.instance;
            if (messageHud == null)
            {
                return;
            }

            messageHud.ShowMessage(
                MessageHud.MessageType.TopLeft,
                enabled
                    ? "Enhanced Environment enabled"
                    : "Enhanced Environment disabled",
                0,
                null,
                false,
                true);
        }

        private void OnDestroy()
        {
            // Fields are copied to locals and cleared first, so any Update or handler running
            // afterwards sees null and skips the components being torn down.
            CloudShadows.CloudShadowsPostEffect postEffect = _postEffect;
            CloudShadows.EnvironmentPaletteController environmentPalette =
                _environmentPalette;
            CloudShadows.MeadowsFirefliesEffect meadowsFireflies =
                _meadowsFireflies;
            CloudShadows.PlainsFirefliesEffect plainsFireflies =
                _plainsFireflies;
            CloudShadows.CloudShadowsConfig settings = _settings;
            _postEffect = null;
            _environmentPalette = null;
            _meadowsFireflies = null;
            _plainsFireflies = null;
            _settings = null;
            // Resetting the baselines makes the next observed value a fresh baseline instead of a
            // change.
            _hasObservedEnabled = false;
            _hasObservedEnvironmentPaletteEnabled = false;

            try
            {
                // Each Dispose has its own try/catch, so one failure still lets the rest run.
                // Settings are disposed last, after every component that was constructed with
                // them.
                meadowsFireflies?.Dispose();
            }
            catch (System.Exception exception)
            {
                LogError(
                    "Valheim Visual Enhanced Meadows fireflies cleanup failed",
                    exception);
            }

            try
            {
                plainsFireflies?.Dispose();
            }
            catch (System.Exception exception)
            {
                LogError(
                    "Valheim Visual Enhanced Plains fireflies cleanup failed",
                    exception);
            }

            try
            {
                environmentPalette?.Dispose();
            }
            catch (System.Exception exception)
            {
                LogError(
                    "Valheim Visual Enhanced environment palette cleanup failed",
                    exception);
            }

            try
            {
                postEffect?.Dispose();
            }
            catch (System.Exception exception)
            {
                LogError(
                    "Valheim Visual Enhanced post-effect cleanup failed",
                    exception);
            }

            try
            {
                settings?.Dispose();
            }
            catch (System.Exception exception)
            {
                LogError(
                    "Valheim Visual Enhanced config cleanup failed",
                    exception);
            }
        }

        /// <summary>
        /// Reports through the error limiter when it exists. Otherwise it falls back to the plain
        /// logger.
        /// </summary>
        private void LogError(string context, System.Exception exception)
        {
            CloudShadows.CloudShadowsErrorLimiter errorLimiter = _errorLimiter;
            if (errorLimiter != null)
            {
                errorLimiter.LogError(context, exception);
                return;
            }

            try
            {
                // Any exception from logging itself is swallowed, so this call never throws out of
                // a caller's catch block.
                Logger.LogError($"{context}: {exception}");
            }
            catch
            {
            }
        }
    }
}
