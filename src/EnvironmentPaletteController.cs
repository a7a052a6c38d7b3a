/*
 * Adjusts the sun angle, sun colour and fog colour each time Valheim's EnvMan.SetEnv runs, using
 * one of several fixed eight-colour palettes or a custom palette taken from settings. A Harmony
 * patch on SetEnv reaches the live controller through a static reference, because patch methods
 * are static. The prefix may lerp the environment's sun angle towards a configured angle. The
 * postfix recomputes the sun and fog colours from the environment's own time-of-day colours and
 * the palette, then writes them to the directional light, RenderSettings, the global _SunColor
 * shader value and any SunShafts camera effect. The finalizer puts the original sun angle back
 * whether or not SetEnv threw.
 */
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Reflection;
using UnityEngine;

namespace CloudShadows
{
    /// <summary>
    /// Plain value copies taken when CreateSnapshot runs; later setting changes do not update an
    /// existing snapshot.
    /// </summary>
    internal sealed class EnvironmentPaletteSnapshot
    {
        internal bool PatchInstalled { get; set; }
        internal bool Enabled { get; set; }
        internal float Strength { get; set; }
        internal EnhancedEnvironmentPreset Preset { get; set; }
        internal bool OverrideSunAngle { get; set; }
        internal float SunAngle { get; set; }
        internal string LastEnvironmentName { get; set; }
    }

    // Refines Valheim's sun and fog colours after EnvMan.SetEnv without replacing EnvMan's
    // weather and time-of-day starting point.
    internal sealed class EnvironmentPaletteController : IDisposable
    {
        /// <summary>
        /// Identifies this controller's patches, so UnpatchSelf in Dispose removes only patches
        /// made under this id.
        /// </summary>
        private const string HarmonyId = "dev.local.valheimvisualenhanced.environmentpalette";
        /// <summary>
        /// Cached shader property id, so the property name is not looked up on every SetEnv call.
        /// </summary>
        private static readonly int SunColorId = Shader.PropertyToID("_SunColor");

        /// <summary>
        /// Arguments are positional in the struct's constructor order: morning sun, morning fog,
        /// day sun, day fog, evening sun, evening fog, night sun, night fog; each Rgb call turns
        /// 0–255 channels into an opaque colour.
        /// </summary>
        private static readonly EnvironmentPaletteColors GoldenSagaPalette = new EnvironmentPaletteColors(
            Rgb(255, 206, 128),
            Rgb(229, 154, 104),
            Rgb(255, 226, 184),
            Rgb(103, 151, 145),
            Rgb(255, 108, 100),
            Rgb(104, 53, 119),
            Rgb(100, 122, 216),
            Rgb(32, 46, 88));

        private static readonly EnvironmentPaletteColors VerdantWildsPalette = new EnvironmentPaletteColors(
            Rgb(250, 216, 130),
            Rgb(177, 193, 117),
            Rgb(203, 232, 166),
            Rgb(81, 132, 101),
            Rgb(255, 132, 101),
            Rgb(64, 104, 82),
            Rgb(91, 122, 202),
            Rgb(22, 52, 62));

        private static readonly EnvironmentPaletteColors FrostboundPalette = new EnvironmentPaletteColors(
            Rgb(255, 190, 164),
            Rgb(178, 188, 220),
            Rgb(188, 217, 255),
            Rgb(100, 137, 174),
            Rgb(205, 148, 255),
            Rgb(82, 84, 132),
            Rgb(96, 133, 225),
            Rgb(26, 39, 76));

        private static readonly EnvironmentPaletteColors EmberfallPalette = new EnvironmentPaletteColors(
            Rgb(255, 166, 76),
            Rgb(255, 112, 53),
            Rgb(255, 219, 133),
            Rgb(163, 91, 54),
            Rgb(255, 71, 41),
            Rgb(116, 35, 59),
            Rgb(154, 76, 230),
            Rgb(38, 12, 73));

        private static readonly EnvironmentPaletteColors AuroraVeilPalette = new EnvironmentPaletteColors(
            Rgb(255, 182, 135),
            Rgb(82, 181, 173),
            Rgb(155, 245, 224),
            Rgb(31, 104, 122),
            Rgb(224, 93, 255),
            Rgb(71, 29, 113),
            Rgb(108, 128, 255),
            Rgb(13, 16, 64));

        /// <summary>
        /// Shared by the static patch methods to find the instance to work on; set only after a
        /// successful patch install and cleared by that same instance's Dispose.
        /// </summary>
        private static EnvironmentPaletteController _active;

        private readonly ManualLogSource _logger;
        private readonly CloudShadowsErrorLimiter _errorLimiter;
        private readonly CloudShadowsConfig _settings;

        private Harmony _harmony;
        private bool _patchInstalled;
        private bool _disposed;
        /// <summary>
        /// Name of the last environment whose colours were applied successfully; reported through
        /// CreateSnapshot.
        /// </summary>
        private string _lastEnvironmentName;

        /// <summary>
        /// Installs the patch at once, but a patch failure is logged instead of thrown, so
        /// construction succeeds and the palette stays inert.
        /// </summary>
        internal EnvironmentPaletteController(
            ManualLogSource logger,
            CloudShadowsConfig settings)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
            _errorLimiter = new CloudShadowsErrorLimiter(logger);

            InstallPatch();
        }

        /// <summary>
        /// Reads the settings live at call time and combines them with the patch status and the
        /// last applied environment.
        /// </summary>
        internal EnvironmentPaletteSnapshot CreateSnapshot()
        {
            return new EnvironmentPaletteSnapshot
            {
                PatchInstalled = _patchInstalled,
                Enabled = _settings.EnvironmentPaletteEnabled,
                Strength = _settings.EnvironmentPaletteStrength,
                Preset = _settings.EnvironmentPalettePreset,
                OverrideSunAngle = _settings.EnvironmentPaletteOverrideSunAngle,
                SunAngle = _settings.EnvironmentPaletteSunAngle,
                LastEnvironmentName = _lastEnvironmentName
            };
        }

        /// <summary>
        /// Safe to call more than once; the finally block resets the patch state and the static
        /// reference even when unpatching throws.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            // Set before unpatching so GetActive and IsEffectActive treat this instance as gone
            // even if cleanup fails part-way.
            _disposed = true;

            try
            {
                if (_patchInstalled)
                {
                    _harmony?.UnpatchSelf();
                }
            }
            catch (Exception exception)
            {
                LogError("Environment palette Harmony cleanup failed", exception);
            }
            finally
            {
                _patchInstalled = false;
                _harmony = null;

                // A newer controller may have taken over _active, and this check keeps that
                // controller's reference intact.
                if (ReferenceEquals(_active, this))
                {
                    _active = null;
                }
            }
        }

        /// <summary>
        /// Patches only the nested EnvironmentPaletteSetEnvPatch class; on any exception the fields
        /// are left as not installed and _active is not touched.
        /// </summary>
        private void InstallPatch()
        {
            try
            {
                var harmony = new Harmony(HarmonyId);
                harmony.CreateClassProcessor(
                    typeof(EnvironmentPaletteSetEnvPatch)).Patch();

                _harmony = harmony;
                _patchInstalled = true;
                // Assigned only after Patch() returns, so the patch methods never see a controller
                // whose install failed.
                _active = this;
                _logger.LogDebug(
                    "Valheim Visual Enhanced environment palette patch installed");
            }
            catch (Exception exception)
            {
                _harmony = null;
                _patchInstalled = false;
                LogError(
                    "Enhanced Environment could not patch EnvMan.SetEnv; the palette is disabled",
                    exception);
            }
        }

        /// <summary>
        /// Reads the static field once into a local, then hides a disposed controller so patch
        /// calls become no-ops after Dispose.
        /// </summary>
        private static EnvironmentPaletteController GetActive()
        {
            EnvironmentPaletteController active = _active;

            return active != null && !active._disposed
                ? active
                : null;
        }

        // The sun angle is changed only for the duration of SetEnv; the finalizer restores
        // the original value.
        private bool TryApplySunAngle(
            EnvSetup environment,
            out EnvironmentPaletteSetEnvState state)
        {
            // The default state has ShouldRestoreSunAngle false, so every early return below
            // leaves the finalizer nothing to restore.
            state = default;
            if (!IsEffectActive() || !_settings.EnvironmentPaletteOverrideSunAngle ||
                environment == null)
            {
                return false;
            }

            float original = environment.m_sunAngle;
            // A NaN or infinite angle is left alone and not recorded for restoring.
            if (!IsFinite(original))
            {
                return false;
            }

            float target = _settings.EnvironmentPaletteSunAngle;
            // Mathf.Lerp clamps the strength to 0–1; for example, original 60, target 20 and
            // strength 0.25 give 60 + (20 − 60) × 0.25 = 50.
            environment.m_sunAngle = Mathf.Lerp(
                original,
                target,
                _settings.EnvironmentPaletteStrength);
            state = new EnvironmentPaletteSetEnvState(environment, original);
            return true;
        }

        /// <summary>
        /// Writes back the angle saved by TryApplySunAngle; a default state or missing environment
        /// does nothing.
        /// </summary>
        private static void RestoreSunAngle(EnvironmentPaletteSetEnvState state)
        {
            if (!state.ShouldRestoreSunAngle || state.Environment == null)
            {
                return;
            }

            state.Environment.m_sunAngle = state.OriginalSunAngle;
        }

        /// <summary>
        /// Runs after SetEnv with the same day, night, morning and evening weights SetEnv received,
        /// so the result follows the game's own time-of-day mix.
        /// </summary>
        private void ApplyColors(
            EnvMan environmentManager,
            EnvSetup environment,
            float dayIntensity,
            float nightIntensity,
            float morningIntensity,
            float eveningIntensity)
        {
            if (!IsEffectActive() || environmentManager == null || environment == null)
            {
                return;
            }

            try
            {
                float strength = _settings.EnvironmentPaletteStrength;
                EnvironmentPaletteColors palette = GetSelectedPalette();
                Light directionalLight = environmentManager.m_dirLight;
                // Returns before any colour is written, so without a directional light the light,
                // fog and shader values all keep what SetEnv set.
                if (directionalLight == null)
                {
                    return;
                }

                Color sunColor = ComposeTimeOfDayColor(
                    environment.m_sunColorDay,
                    environment.m_sunColorNight,
                    environment.m_sunColorMorning,
                    environment.m_sunColorEvening,
                    palette.DaySunColor,
                    palette.NightSunColor,
                    palette.MorningSunColor,
                    palette.EveningSunColor,
                    dayIntensity,
                    nightIntensity,
                    morningIntensity,
                    eveningIntensity,
                    strength);
                Color fogColor = ComposeTimeOfDayColor(
                    environment.m_fogColorDay,
                    environment.m_fogColorNight,
                    environment.m_fogColorMorning,
                    environment.m_fogColorEvening,
                    palette.DayFogColor,
                    palette.NightFogColor,
                    palette.MorningFogColor,
                    palette.EveningFogColor,
                    dayIntensity,
                    nightIntensity,
                    morningIntensity,
                    eveningIntensity,
                    strength);

                // The sun colour must be computed before the light's intensity is read below,
                // because the global shader colour multiplies the two; a negative intensity is
                // treated as zero.
                directionalLight.color = sunColor;
                RenderSettings.fogColor = fogColor;

                // The global _SunColor is the sun colour scaled by the directional light's intensity.
                Shader.SetGlobalColor(
                    SunColorId,
                    sunColor * Mathf.Max(0f, directionalLight.intensity));
                // Runs inside its own try block, so a camera effect failure cannot stop the
                // environment name from being recorded.
                ApplySunShaftColor(sunColor);
                // Recorded only when every write above succeeded; on an exception the previous
                // name stays in place.
                _lastEnvironmentName = environment.m_name;
            }
            catch (Exception exception)
            {
                LogError(
                    "Enhanced Environment could not apply a time-of-day palette",
                    exception);
            }
        }

        /// <summary>
        /// A strength of zero or less counts as off, so neither the sun angle nor the colours are
        /// touched.
        /// </summary>
        private bool IsEffectActive()
        {
            return !_disposed &&
                _settings.EnvironmentPaletteEnabled &&
                _settings.EnvironmentPaletteStrength > 0f;
        }

        /// <summary>
        /// With dayIntensity 0 and nightIntensity 1 the result is the night colour blended towards
        /// the palette's night colour; for example, a night red of 0.2, a palette red of 0.6 and
        /// strength 0.5 give 0.2 + (0.4 − 0.2) = 0.4.
        /// </summary>
        private static Color ComposeTimeOfDayColor(
            Color dayColor,
            Color nightColor,
            Color morningColor,
            Color eveningColor,
            Color paletteDayColor,
            Color paletteNightColor,
            Color paletteMorningColor,
            Color paletteEveningColor,
            float dayIntensity,
            float nightIntensity,
            float morningIntensity,
            float eveningIntensity,
            float strength)
        {
            // Day, morning and evening tints are added only while the day intensity is positive;
            // the palette's night shift is added on top of the original night colour.
            Color color = nightColor * nightIntensity;
            if (dayIntensity > 0.0f)
            {
                color += BlendRgb(dayColor, paletteDayColor, strength) * dayIntensity;
                color += BlendRgb(morningColor, paletteMorningColor, strength) * morningIntensity;
                color += BlendRgb(eveningColor, paletteEveningColor, strength) * eveningIntensity;
            }

            // Only the difference between the blended and original night colour is added, so the
            // night colour is counted once, and the alpha stays nightColor.a × nightIntensity.
            color += (BlendRgb(nightColor, paletteNightColor, strength) - nightColor) * nightIntensity;
            return color;
        }

        /// <summary>
        /// Blends red, green and blue channel by channel and always keeps the source alpha, so
        /// palette alphas never reach the output.
        /// </summary>
        private static Color BlendRgb(Color source, Color target, float strength)
        {
            return new Color(
                Mathf.Lerp(source.r, target.r, strength),
                Mathf.Lerp(source.g, target.g, strength),
                Mathf.Lerp(source.b, target.b, strength),
                source.a);
        }

        /// <summary>
        /// Any preset value not listed here, GoldenSaga included, falls through to the GoldenSaga
        /// palette.
        /// </summary>
        private EnvironmentPaletteColors GetSelectedPalette()
        {
            switch (_settings.EnvironmentPalettePreset)
            {
                case EnhancedEnvironmentPreset.VerdantWilds:
                    return VerdantWildsPalette;
                case EnhancedEnvironmentPreset.Frostbound:
                    return FrostboundPalette;
                case EnhancedEnvironmentPreset.Emberfall:
                    return EmberfallPalette;
                case EnhancedEnvironmentPreset.AuroraVeil:
                    return AuroraVeilPalette;
                case EnhancedEnvironmentPreset.Custom:
                    // Built fresh from the settings on each call, so custom colour edits take
                    // effect on the next SetEnv; the arguments follow the same positional order as
                    // the fixed palettes.
                    return new EnvironmentPaletteColors(
                        _settings.EnvironmentPaletteMorningSunColor,
                        _settings.EnvironmentPaletteMorningFogColor,
                        _settings.EnvironmentPaletteDaySunColor,
                        _settings.EnvironmentPaletteDayFogColor,
                        _settings.EnvironmentPaletteEveningSunColor,
                        _settings.EnvironmentPaletteEveningFogColor,
                        _settings.EnvironmentPaletteNightSunColor,
                        _settings.EnvironmentPaletteNightFogColor);
                default:
                    return GoldenSagaPalette;
            }
        }

        /// <summary>
        /// Divides each channel by 255 with alpha fixed at 1; for example, a channel of 51 becomes
        /// 0.2.
        /// </summary>
        private static Color Rgb(int red, int green, int blue)
        {
            return new Color(red / 255f, green / 255f, blue / 255f, 1f);
        }

        /// <summary>
        /// Finds the component by type name on Camera.main and sets its public Color field named
        /// sunColor; a missing camera, component or field means no change.
        /// </summary>
        private static void ApplySunShaftColor(Color sunColor)
        {
            try
            {
                Camera mainCamera = Camera.main;
                if (mainCamera == null)
                {
                    return;
                }

                // Unity's SunShafts uses an explicit RGB colour. Reflection preserves
                // compatibility with camera effects that do not expose this component type.
                Component sunShafts = mainCamera.GetComponent("SunShafts");
                if (sunShafts == null)
                {
                    return;
                }

                // The type check keeps SetValue from throwing when a component has a sunColor
                // field of another type.
                FieldInfo field = sunShafts.GetType().GetField(
                    "sunColor",
                    BindingFlags.Instance | BindingFlags.Public);
                if (field != null && field.FieldType == typeof(Color))
                {
                    field.SetValue(sunShafts, sunColor);
                }
            }
            catch
            {
                // A different camera effect type or invalid reference is non-actionable.
            }
        }

        /// <summary>
        /// Routes all errors through the limiter created in the constructor rather than straight to
        /// the logger.
        /// </summary>
        private void LogError(string context, Exception exception)
        {
            _errorLimiter.LogError(context, exception);
        }

        /// <summary>
        /// Checks for NaN and both infinities.
        /// </summary>
        private static bool IsFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        /// <summary>
        /// Immutable set of eight colours read by ApplyColors; the constructor's parameter order
        /// defines what each positional argument in the palette fields means.
        /// </summary>
        private readonly struct EnvironmentPaletteColors
        {
            internal EnvironmentPaletteColors(
                Color morningSunColor,
                Color morningFogColor,
                Color daySunColor,
                Color dayFogColor,
                Color eveningSunColor,
                Color eveningFogColor,
                Color nightSunColor,
                Color nightFogColor)
            {
                MorningSunColor = morningSunColor;
                MorningFogColor = morningFogColor;
                DaySunColor = daySunColor;
                DayFogColor = dayFogColor;
                EveningSunColor = eveningSunColor;
                EveningFogColor = eveningFogColor;
                NightSunColor = nightSunColor;
                NightFogColor = nightFogColor;
            }

            internal Color MorningSunColor { get; }
            internal Color MorningFogColor { get; }
            internal Color DaySunColor { get; }
            internal Color DayFogColor { get; }
            internal Color EveningSunColor { get; }
            internal Color EveningFogColor { get; }
            internal Color NightSunColor { get; }
            internal Color NightFogColor { get; }
        }

        /// <summary>
        /// Carried from the prefix to the finalizer through Harmony's __state; only the constructor
        /// sets ShouldRestoreSunAngle to true.
        /// </summary>
        private readonly struct EnvironmentPaletteSetEnvState
        {
            internal EnvironmentPaletteSetEnvState(
                EnvSetup environment,
                float originalSunAngle)
            {
                Environment = environment;
                OriginalSunAngle = originalSunAngle;
                ShouldRestoreSunAngle = true;
            }

            internal EnvSetup Environment { get; }
            internal float OriginalSunAngle { get; }
            internal bool ShouldRestoreSunAngle { get; }
        }

        /// <summary>
        /// The patched method is looked up by the name "SetEnv" on EnvMan; the parameter names env,
        /// dayInt, nightInt, morningInt and eveningInt below must match SetEnv's for Harmony to
        /// pass them in.
        /// </summary>
        [HarmonyPatch(typeof(EnvMan), "SetEnv")]
        private static class EnvironmentPaletteSetEnvPatch
        {
            [HarmonyPrefix]
            private static void Prefix(
                EnvSetup env,
                ref EnvironmentPaletteSetEnvState __state)
            {
                // With no active controller the call is skipped and __state keeps its default, so
                // the finalizer restores nothing.
                GetActive()?.TryApplySunAngle(env, out __state);
            }

            [HarmonyPostfix]
            private static void Postfix(
                EnvMan __instance,
                EnvSetup env,
                float dayInt,
                float nightInt,
                float morningInt,
                float eveningInt)
            {
                // Runs after SetEnv has set its own colours, so the values written here replace
                // them for this call.
                GetActive()?.ApplyColors(
                    __instance,
                    env,
                    dayInt,
                    nightInt,
                    morningInt,
                    eveningInt);
            }

            /// <summary>
            /// Finalizers run whether or not SetEnv threw, so the sun angle changed in the prefix
            /// is always put back.
            /// </summary>
            [HarmonyFinalizer]
            private static Exception Finalizer(
                EnvironmentPaletteSetEnvState __state,
                Exception __exception)
            {
                try
                {
                    RestoreSunAngle(__state);
                }
                catch
                {
                    // Never disturb another mod's exception path.
                }

                // Returning the incoming exception unchanged keeps SetEnv's outcome as it was,
                // whether it succeeded or threw.
                return __exception;
            }
        }
    }
}
