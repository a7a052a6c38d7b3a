using System;
using System.IO;
using BepInEx.Configuration;
using UnityEngine;

namespace CloudShadows;

internal sealed class CloudShadowsConfig : IDisposable
{
    private const int CurrentConfigSchemaVersion = 4;
    private const KeyCode DiagnosticDumpDefaultKey = KeyCode.F10;
    private const string GeneralSection = "General";
    private const string HotkeysSection = "Hotkeys";
    private const string CloudShadowsSection = "Cloud Shadows";
    private const string WaterCausticLightingSection = "Water Caustic Lighting";
    private const string EnvironmentPaletteSection = "Enhanced Environment";
    private const string LegacyEnvironmentPaletteSection = "Fantasy Environment";
    private const string MeadowsFirefliesSection = "Meadows Fireflies";
    private const string PlainsFirefliesSection = "Plains Fireflies";
    private const string AutomationSection = "Automation";
    private static readonly ConfigDescription LegacyMigrationDescription = new("Legacy Enhanced Environment setting used only during migration.");

    private readonly ConfigFile _config;
    private readonly bool _hasLegacyEnvironmentPaletteSection;
    private readonly ConfigEntry<bool> _enabledEntry;
    private readonly ConfigEntry<bool> _debugMaskViewEntry;
    private readonly ConfigEntry<int> _configSchemaVersionEntry;
    private readonly ConfigEntry<bool> _leaveRequestedDepthModeEntry;
    private readonly ConfigEntry<KeyboardShortcut> _toggleEnabledShortcutEntry;
    private readonly ConfigEntry<KeyboardShortcut> _diagnosticDumpShortcutEntry;
    private readonly ConfigEntry<KeyboardShortcut> _toggleDebugMaskShortcutEntry;
    private readonly ConfigEntry<KeyboardShortcut> _toggleEnvironmentPaletteShortcutEntry;
    private readonly ConfigEntry<float> _shadowStrengthEntry;
    private readonly ConfigEntry<float> _cloudSizeMetersEntry;
    private readonly ConfigEntry<float> _edgeSoftnessEntry;
    private readonly ConfigEntry<float> _cloudCoverageEntry;
    private readonly ConfigEntry<float> _shadowDrawDistanceEntry;
    private readonly ConfigEntry<CloudMaskQuality> _cloudMaskQualityEntry;
    private readonly ConfigEntry<float> _windSpeedMultiplierEntry;
    private readonly ConfigEntry<bool> _migrateLegacyCloudCoverageEntry;
    private readonly ConfigEntry<bool> _causticsEnabledEntry;
    private readonly ConfigEntry<float> _causticsIntensityEntry;
    private readonly ConfigEntry<float> _causticsPatternSizeMetersEntry;
    private readonly ConfigEntry<float> _causticsAnimationSpeedEntry;
    private readonly ConfigEntry<bool> _causticsFlowingMotionEntry;
    private readonly ConfigEntry<float> _causticsInterferenceEntry;
    private readonly ConfigEntry<float> _causticsDistortionEntry;
    private readonly ConfigEntry<float> _causticsMaximumDepthMetersEntry;
    private readonly ConfigEntry<float> _causticsDrawDistanceMetersEntry;
    private readonly ConfigEntry<bool> _environmentPaletteEnabledEntry;
    private readonly ConfigEntry<float> _environmentPaletteStrengthEntry;
    private readonly ConfigEntry<EnhancedEnvironmentPreset> _environmentPalettePresetEntry;
    private readonly ConfigEntry<bool> _environmentPaletteOverrideSunAngleEntry;
    private readonly ConfigEntry<float> _environmentPaletteSunAngleEntry;
    private readonly PaletteColorEntries _morningSunColorEntries;
    private readonly PaletteColorEntries _morningFogColorEntries;
    private readonly PaletteColorEntries _daySunColorEntries;
    private readonly PaletteColorEntries _dayFogColorEntries;
    private readonly PaletteColorEntries _eveningSunColorEntries;
    private readonly PaletteColorEntries _eveningFogColorEntries;
    private readonly PaletteColorEntries _nightSunColorEntries;
    private readonly PaletteColorEntries _nightFogColorEntries;
    private readonly ConfigEntry<bool> _meadowsFirefliesEnabledEntry;
    private readonly ConfigEntry<int> _meadowsFirefliesParticleCountEntry;
    private readonly ConfigEntry<float> _meadowsFirefliesRadiusMetersEntry;
    private readonly ConfigEntry<float> _meadowsFirefliesBrightnessEntry;
    private readonly ConfigEntry<FireflySpriteMode> _meadowsFirefliesSpriteEntry;
    private readonly ConfigEntry<float> _meadowsFirefliesSpriteScaleEntry;
    private readonly ConfigEntry<bool> _plainsFirefliesEnabledEntry;
    private readonly ConfigEntry<int> _plainsFirefliesParticleCountEntry;
    private readonly ConfigEntry<int> _plainsFirefliesSwarmCountEntry;
    private readonly ConfigEntry<float> _plainsFirefliesRadiusMetersEntry;
    private readonly ConfigEntry<float> _plainsFirefliesBrightnessEntry;
    private readonly ConfigEntry<FireflySpriteMode> _plainsFirefliesSpriteEntry;
    private readonly ConfigEntry<float> _plainsFirefliesSpriteScaleEntry;
    private readonly ConfigEntry<bool> _captureFireflySpriteOnceEntry;
    private readonly ConfigEntry<bool> _autoDisableAtNightEntry;
    private readonly ConfigEntry<bool> _autoFadeAtLowSunEntry;
    private readonly ConfigEntry<bool> _autoDisableInRainEntry;
    private readonly ConfigEntry<bool> _autoDisableInSnowEntry;
    private readonly ConfigEntry<float> _winterCloudShadowStrengthEntry;
    private readonly ConfigEntry<bool> _autoDisableInMistlandsAndAshlandsEntry;
    private readonly ConfigEntry<bool> _autoDisableUnderRoofEntry;
    private readonly ConfigEntry<bool> _autoDisableMeadowsFirefliesUnderRoofEntry;
    private bool _applyingConfigMigration;
    private (bool Enabled, int ParticleCount, float RadiusMeters, float Brightness, FireflySpriteMode Sprite, float SpriteScale) _lastFirefliesSettings;
    private (bool Enabled, int ParticleCount, int Swarms, float RadiusMeters, float Brightness, FireflySpriteMode Sprite, float SpriteScale) _lastPlainsFirefliesSettings;
    private (float CloudSize, float Coverage, float Softness, float ShadowStrength, bool DebugMaskView) _lastCloudSettings;
    private (float PatternSize, float MaximumDepth, float DrawDistance, bool FlowingMotion, float Interference, float Distortion, bool DebugMaskView) _lastCausticsSettings;

    internal bool Enabled { get; private set; }
    internal bool DebugMaskView { get; private set; }
    internal bool LeaveRequestedDepthModeForCompatibility { get; private set; }
    internal KeyboardShortcut ToggleEnabledShortcut { get; private set; }
    internal KeyboardShortcut DiagnosticDumpShortcut { get; private set; }
    internal KeyboardShortcut ToggleDebugMaskShortcut { get; private set; }
    internal KeyboardShortcut ToggleEnvironmentPaletteShortcut { get; private set; }
    internal float ShadowStrength { get; private set; }
    internal float CloudSizeMeters { get; private set; }
    internal float EdgeSoftness { get; private set; }
    internal float CloudCoverage { get; private set; }
    internal float ShadowDrawDistance { get; private set; }
    internal CloudMaskQuality CloudMaskQuality { get; private set; }
    internal int CloudMaskResolution => (int)CloudMaskQuality;
    internal float WindSpeedMultiplier { get; private set; }
    internal bool CausticsEnabled { get; private set; }
    internal float CausticsIntensity { get; private set; }
    internal float CausticsPatternSizeMeters { get; private set; }
    internal float CausticsAnimationSpeed { get; private set; }
    internal bool CausticsFlowingMotion { get; private set; }
    internal float CausticsInterference { get; private set; }
    internal float CausticsDistortion { get; private set; }
    internal float CausticsMaximumDepthMeters { get; private set; }
    internal float CausticsDrawDistanceMeters { get; private set; }
    internal bool EnvironmentPaletteEnabled { get; private set; }
    internal float EnvironmentPaletteStrength { get; private set; }
    internal EnhancedEnvironmentPreset EnvironmentPalettePreset { get; private set; }
    internal bool EnvironmentPaletteOverrideSunAngle { get; private set; }
    internal float EnvironmentPaletteSunAngle { get; private set; }
    internal Color EnvironmentPaletteMorningSunColor { get; private set; }
    internal Color EnvironmentPaletteMorningFogColor { get; private set; }
    internal Color EnvironmentPaletteDaySunColor { get; private set; }
    internal Color EnvironmentPaletteDayFogColor { get; private set; }
    internal Color EnvironmentPaletteEveningSunColor { get; private set; }
    internal Color EnvironmentPaletteEveningFogColor { get; private set; }
    internal Color EnvironmentPaletteNightSunColor { get; private set; }
    internal Color EnvironmentPaletteNightFogColor { get; private set; }
    internal bool MeadowsFirefliesEnabled { get; private set; }
    internal int MeadowsFirefliesParticleCount { get; private set; }
    internal float MeadowsFirefliesRadiusMeters { get; private set; }
    internal float MeadowsFirefliesBrightness { get; private set; }
    internal FireflySpriteMode MeadowsFirefliesSprite { get; private set; }
    internal float MeadowsFirefliesSpriteScale { get; private set; }
    internal bool PlainsFirefliesEnabled { get; private set; }
    internal int PlainsFirefliesParticleCount { get; private set; }
    internal int PlainsFirefliesSwarmCount { get; private set; }
    internal float PlainsFirefliesRadiusMeters { get; private set; }
    internal float PlainsFirefliesBrightness { get; private set; }
    internal FireflySpriteMode PlainsFirefliesSprite { get; private set; }
    internal float PlainsFirefliesSpriteScale { get; private set; }
    internal bool CaptureFireflySpriteOnce { get; private set; }
    internal bool AutoDisableAtNight { get; private set; }
    internal bool AutoFadeAtLowSun { get; private set; }
    internal bool AutoDisableInRain { get; private set; }
    internal bool AutoDisableInSnow { get; private set; }
    internal float WinterCloudShadowStrength { get; private set; }
    internal bool AutoDisableInMistlandsAndAshlands { get; private set; }
    internal bool AutoDisableUnderRoof { get; private set; }
    internal bool AutoDisableMeadowsFirefliesUnderRoof { get; private set; }
    internal int Revision { get; private set; }
    internal int FirefliesRevision { get; private set; }
    internal int PlainsFirefliesRevision { get; private set; }
    internal int CloudsRevision { get; private set; }
    internal int CausticsRevision { get; private set; }

    internal CloudShadowsConfig(ConfigFile config)
    {
        if (config is null)
        {
            throw new ArgumentNullException(nameof(config));
        }

        _config = config;
        _hasLegacyEnvironmentPaletteSection = HasConfigSection(
            config.ConfigFilePath,
            LegacyEnvironmentPaletteSection);

        _enabledEntry = config.Bind(
            GeneralSection,
            "Enabled",
            true,
            CreateDescription(
                GeneralSection,
                "Enables or disables cloud shadows.",
                order: 200));

        _debugMaskViewEntry = config.Bind(
            GeneralSection,
            "DebugMaskView",
            false,
            CreateDescription(
                GeneralSection,
                "Shows the raw cloud pattern as a black-and-white mask.",
                order: 190));

        _configSchemaVersionEntry = config.Bind(
            GeneralSection,
            "ConfigSchemaVersion",
            CurrentConfigSchemaVersion,
            CreateDescription(
                GeneralSection,
                "Tracks configuration migrations. Do not edit manually.",
                order: -100));

        _leaveRequestedDepthModeEntry = config.Bind(
            GeneralSection,
            "LeaveRequestedDepthModeForCompatibility",
            false,
            CreateDescription(
                GeneralSection,
                "Leaves a Depth texture request on the main camera after disabling Valheim Visual Enhanced. Enable only if another visual mod relies on it.",
                order: -90));

        _captureFireflySpriteOnceEntry = config.Bind(
            GeneralSection,
            "CaptureFireflySpriteOnce",
            false,
            CreateDescription(
                GeneralSection,
                "Diagnostic. Set to true and the next frame copies the sprite the NativeThistle mode draws into valheim-firefly-sprite.png beside the mod DLL, then sets this back to false. Use it to settle what Valheim's own particle looks like instead of guessing.",
                order: -80));

        _toggleEnabledShortcutEntry = config.Bind(
            HotkeysSection,
            "ToggleEnabled",
            KeyboardShortcut.Empty,
            CreateDescription(
                HotkeysSection,
                "Toggles cloud shadows. No shortcut is assigned by default.",
                order: 180));

        _diagnosticDumpShortcutEntry = config.Bind(
            HotkeysSection,
            "WriteDiagnosticDump",
            new KeyboardShortcut(DiagnosticDumpDefaultKey),
            CreateDescription(
                HotkeysSection,
                "Writes the complete diagnostic dump, which is how a missing effect is diagnosed. Bound to F10 by default because the whole support flow depends on being able to produce one.",
                order: 170));

        _toggleDebugMaskShortcutEntry = config.Bind(
            HotkeysSection,
            "ToggleDebugMaskView",
            KeyboardShortcut.Empty,
            CreateDescription(
                HotkeysSection,
                "Toggles the raw cloud-mask view. No shortcut is assigned by default.",
                order: 160));

        _toggleEnvironmentPaletteShortcutEntry = config.Bind(
            HotkeysSection,
            "ToggleEnhancedEnvironment",
            KeyboardShortcut.Empty,
            CreateDescription(
                HotkeysSection,
                "Toggles Enhanced Environment. No shortcut is assigned by default.",
                order: 150));

        _shadowStrengthEntry = config.Bind(
            CloudShadowsSection,
            "ShadowStrength",
            1.45f,
            CreateDescription(
                CloudShadowsSection,
                "Controls how much direct directional light cloud cover removes.",
                new AcceptableValueRange<float>(0f, 2f),
                order: 180));

        _cloudSizeMetersEntry = config.Bind(
            CloudShadowsSection,
            "CloudSizeMeters",
            75f,
            CreateDescription(
                CloudShadowsSection,
                "Controls the approximate size of one cloud shadow patch in meters.",
                new AcceptableValueRange<float>(20f, 300f),
                order: 170));

        _edgeSoftnessEntry = config.Bind(
            CloudShadowsSection,
            "EdgeSoftness",
            0.035f,
            CreateDescription(
                CloudShadowsSection,
                "Controls the softness and blur of cloud shadow edges.",
                new AcceptableValueRange<float>(0.01f, 0.5f),
                order: 160));

        _cloudCoverageEntry = config.Bind(
            CloudShadowsSection,
            "CloudCoverage",
            0.5f,
            CreateDescription(
                CloudShadowsSection,
                "Controls how much of the world is covered by cloud shadows. 0 disables coverage; 1 gives maximum coverage.",
                new AcceptableValueRange<float>(0f, 1f),
                order: 150));

        _shadowDrawDistanceEntry = config.Bind(
            CloudShadowsSection,
            "ShadowDrawDistance",
            365f,
            CreateDescription(
                CloudShadowsSection,
                "Sets the approximate projected radius of the cloud shadow mask. Shadows fade smoothly near the limit.",
                new AcceptableValueRange<float>(100f, 2000f),
                order: 140));

        _cloudMaskQualityEntry = config.Bind(
            CloudShadowsSection,
            "MaskQuality",
            CloudMaskQuality.Low512,
            CreateDescription(
                CloudShadowsSection,
                "Controls the cloud-mask resolution. This changes how sharp a shadow edge is and how much GPU memory and bandwidth the mask costs. It does not make small cloud fragments appear: those are limited by how much direct light a faint shadow can remove, not by resolution.",
                order: 135));

        _windSpeedMultiplierEntry = config.Bind(
            CloudShadowsSection,
            "WindSpeedMultiplier",
            0.8f,
            CreateDescription(
                CloudShadowsSection,
                "Multiplies the cloud shadow drift speed from the game wind.",
                new AcceptableValueRange<float>(0f, 3f),
                order: 120));

        _migrateLegacyCloudCoverageEntry = config.Bind(
            CloudShadowsSection,
            "MigrateLegacyCloudCoverageOnce",
            false,
            CreateDescription(
                CloudShadowsSection,
                "When set to true, inverts CloudCoverage once for a configuration created before direct coverage semantics. It resets itself after migration.",
                order: -100));

        _causticsEnabledEntry = config.Bind(
            WaterCausticLightingSection,
            "Enabled",
            true,
            CreateDescription(
                WaterCausticLightingSection,
                "Enables underwater caustic lighting independently of cloud shadows.",
                order: 180));

        _causticsIntensityEntry = config.Bind(
            WaterCausticLightingSection,
            "Intensity",
            1.8f,
            CreateDescription(
                WaterCausticLightingSection,
                "Controls the brightness of underwater caustic lighting. Values above 1 increase the effect beyond its baseline intensity.",
                new AcceptableValueRange<float>(0f, 3f),
                order: 170));

        _causticsPatternSizeMetersEntry = config.Bind(
            WaterCausticLightingSection,
            "PatternSizeMeters",
            8f,
            CreateDescription(
                WaterCausticLightingSection,
                "Controls the approximate size of the caustic pattern in meters.",
                new AcceptableValueRange<float>(2f, 20f),
                order: 160));

        _causticsAnimationSpeedEntry = config.Bind(
            WaterCausticLightingSection,
            "AnimationSpeed",
            1f,
            CreateDescription(
                WaterCausticLightingSection,
                "Controls how quickly the caustic pattern ripples.",
                new AcceptableValueRange<float>(0f, 3f),
                order: 150));

        _causticsFlowingMotionEntry = config.Bind(
            WaterCausticLightingSection,
            "FlowingMotion",
            true,
            CreateDescription(
                WaterCausticLightingSection,
                "Adds a world-space flow and changing filament thickness to make caustics feel less repetitive. Disable for the original 0.2.0 motion.",
                order: 145));

        _causticsInterferenceEntry = config.Bind(
            WaterCausticLightingSection,
            "Interference",
            0.6f,
            CreateDescription(
                WaterCausticLightingSection,
                "Blends the two caustic layers from a simple overlay toward an interference network. Higher values keep the bright lines only where both layers focus, so crossings become narrow and bright instead of two full-strength patterns laid on top of each other. Set to 0 for the previous overlay.",
                new AcceptableValueRange<float>(0f, 1f),
                order: 142));

        _causticsDistortionEntry = config.Bind(
            WaterCausticLightingSection,
            "Distortion",
            0.5f,
            CreateDescription(
                WaterCausticLightingSection,
                "Stirs the caustic pattern with a slow, irregular distortion so it deforms as it moves instead of sliding. Set to 0 for the previous smooth motion; this also skips the extra texture sample entirely.",
                new AcceptableValueRange<float>(0f, 1f),
                order: 141));

        _causticsMaximumDepthMetersEntry = config.Bind(
            WaterCausticLightingSection,
            "MaximumDepthMeters",
            10f,
            CreateDescription(
                WaterCausticLightingSection,
                "Sets the maximum water depth reached by caustic lighting.",
                new AcceptableValueRange<float>(2f, 40f),
                order: 140));

        _causticsDrawDistanceMetersEntry = config.Bind(
            WaterCausticLightingSection,
            "DrawDistanceMeters",
            45f,
            CreateDescription(
                WaterCausticLightingSection,
                "Sets the maximum camera distance for caustic lighting.",
                new AcceptableValueRange<float>(20f, 250f),
                order: 130));

        _environmentPaletteEnabledEntry = config.Bind(
            EnvironmentPaletteSection,
            "Enabled",
            false,
            CreateDescription(
                EnvironmentPaletteSection,
                "Applies a configurable enhanced color grade to Valheim's morning, day, evening, and night lighting. Biome and weather behavior remain authored by the active Valheim environment.",
                order: 180));

        _environmentPaletteStrengthEntry = config.Bind(
            EnvironmentPaletteSection,
            "Strength",
            0.65f,
            CreateDescription(
                EnvironmentPaletteSection,
                "Blends the configured palette with each environment's original colors. Set to 0 for the unmodified Valheim colors.",
                new AcceptableValueRange<float>(0f, 1f),
                order: 170));

        _environmentPalettePresetEntry = config.Bind(
            EnvironmentPaletteSection,
            "Preset",
            EnhancedEnvironmentPreset.Emberfall,
            CreateDescription(
                EnvironmentPaletteSection,
                "Selects a complete environment palette. GoldenSaga is warm and cinematic, VerdantWilds is lush and green, Frostbound is cool and crystalline, Emberfall is fiery and high-contrast, AuroraVeil is vivid teal and violet, and Custom uses the RGB settings below.",
                order: 168));

        _environmentPaletteOverrideSunAngleEntry = config.Bind(
            EnvironmentPaletteSection,
            "OverrideSunAngle",
            false,
            CreateDescription(
                EnvironmentPaletteSection,
                "When enabled, adjusts the daily sun path using SunAngle. Leave disabled to preserve Valheim's original sun position.",
                order: 165));

        _environmentPaletteSunAngleEntry = config.Bind(
            EnvironmentPaletteSection,
            "SunAngle",
            78f,
            CreateDescription(
                EnvironmentPaletteSection,
                "Sets the daily sun-path elevation when OverrideSunAngle is enabled. 0 is horizon-level and 90 is directly overhead.",
                new AcceptableValueRange<float>(0f, 90f),
                order: 160));

        _morningSunColorEntries = BindPaletteColor(
            config,
            "MorningSun",
            new Color(1f, 0.72156864f, 0.38039216f),
            order: 150);
        _morningFogColorEntries = BindPaletteColor(
            config,
            "MorningFog",
            new Color(0.9019608f, 0.5411765f, 0.4117647f),
            order: 147);
        _daySunColorEntries = BindPaletteColor(
            config,
            "DaySun",
            new Color(1f, 0.9019608f, 0.74509805f),
            order: 144);
        _dayFogColorEntries = BindPaletteColor(
            config,
            "DayFog",
            new Color(0.4509804f, 0.62352943f, 0.6156863f),
            order: 141);
        _eveningSunColorEntries = BindPaletteColor(
            config,
            "EveningSun",
            new Color(0.9607843f, 0.38039216f, 0.45882353f),
            order: 138);
        _eveningFogColorEntries = BindPaletteColor(
            config,
            "EveningFog",
            new Color(0.49019608f, 0.23921569f, 0.5019608f),
            order: 135);
        _nightSunColorEntries = BindPaletteColor(
            config,
            "NightSun",
            new Color(0.3019608f, 0.41960785f, 0.78039217f),
            order: 132);
        _nightFogColorEntries = BindPaletteColor(
            config,
            "NightFog",
            new Color(0.12941177f, 0.2f, 0.4f),
            order: 129);

        _meadowsFirefliesEnabledEntry = config.Bind(
            MeadowsFirefliesSection,
            "Enabled",
            true,
            CreateDescription(
                MeadowsFirefliesSection,
                "Shows a small number of subtle yellow fireflies outdoors in the Meadows at night.",
                order: 180));

        _meadowsFirefliesParticleCountEntry = config.Bind(
            MeadowsFirefliesSection,
            "ParticleCount",
            36,
            CreateDescription(
                MeadowsFirefliesSection,
                "Sets the maximum number of fireflies. This is capped at a deliberately small value to keep the effect inexpensive.",
                new AcceptableValueRange<int>(12, 64),
                order: 170));

        _meadowsFirefliesRadiusMetersEntry = config.Bind(
            MeadowsFirefliesSection,
            "RadiusMeters",
            24f,
            CreateDescription(
                MeadowsFirefliesSection,
                "Sets the radius around the player in which fireflies appear.",
                new AcceptableValueRange<float>(6f, 30f),
                order: 160));

        _meadowsFirefliesBrightnessEntry = config.Bind(
            MeadowsFirefliesSection,
            "Brightness",
            0.85f,
            CreateDescription(
                MeadowsFirefliesSection,
                "Controls the alpha of the yellow firefly sprites without adding lights or bloom. A soft sprite spreads the same alpha over a wider halo, so it reads dimmer than the hard pixel at an equal value.",
                new AcceptableValueRange<float>(0f, 1f),
                order: 150));

        _meadowsFirefliesSpriteEntry = config.Bind(
            MeadowsFirefliesSection,
            "Sprite",
            FireflySpriteMode.SoftGlow,
            CreateDescription(
                MeadowsFirefliesSection,
                "How each firefly is drawn. SoftGlow is a small bright core with a soft halo, close to how Valheim's own particles look. Pixel is the hard one-pixel dot earlier versions used. NativeThistle draws the sprite from the game's Thistle particle instead of one the mod makes.",
                order: 148));

        _meadowsFirefliesSpriteScaleEntry = config.Bind(
            MeadowsFirefliesSection,
            "SpriteScale",
            3f,
            CreateDescription(
                MeadowsFirefliesSection,
                "Multiplies each firefly sprite. 1 is the original 14-24 mm dot, which leaves a soft halo only a pixel or two wide on screen, so the soft modes need a larger value to read at all. The default 3 puts a Meadows firefly at roughly 4-7 cm.",
                new AcceptableValueRange<float>(1f, 6f),
                order: 146));

        _plainsFirefliesEnabledEntry = config.Bind(
            PlainsFirefliesSection,
            "Enabled",
            true,
            CreateDescription(
                PlainsFirefliesSection,
                "Shows orange fireflies that travel in small drifting groups at night in the Plains. They are a separate effect from the yellow Meadows fireflies and keep their own settings.",
                order: 180));

        _plainsFirefliesParticleCountEntry = config.Bind(
            PlainsFirefliesSection,
            "ParticleCount",
            40,
            CreateDescription(
                PlainsFirefliesSection,
                "Sets the total number of Plains fireflies across all their groups. This is capped at a deliberately small value to keep the effect inexpensive.",
                new AcceptableValueRange<int>(8, 64),
                order: 170));

        _plainsFirefliesSwarmCountEntry = config.Bind(
            PlainsFirefliesSection,
            "SwarmCount",
            4,
            CreateDescription(
                PlainsFirefliesSection,
                "How many separate groups the Plains fireflies split into. Fewer groups means each one is denser and reads more clearly as a swarm; more groups means more to notice as you travel.",
                new AcceptableValueRange<int>(1, 8),
                order: 165));

        _plainsFirefliesRadiusMetersEntry = config.Bind(
            PlainsFirefliesSection,
            "RadiusMeters",
            20f,
            CreateDescription(
                PlainsFirefliesSection,
                "Sets the radius around the player within which the groups may travel.",
                new AcceptableValueRange<float>(6f, 40f),
                order: 160));

        _plainsFirefliesBrightnessEntry = config.Bind(
            PlainsFirefliesSection,
            "Brightness",
            0.9f,
            CreateDescription(
                PlainsFirefliesSection,
                "Controls the alpha of the orange firefly sprites without adding lights or bloom.",
                new AcceptableValueRange<float>(0f, 1f),
                order: 150));

        _plainsFirefliesSpriteEntry = config.Bind(
            PlainsFirefliesSection,
            "Sprite",
            FireflySpriteMode.SoftGlow,
            CreateDescription(
                PlainsFirefliesSection,
                "How each Plains firefly is drawn. SoftGlow is a small bright core with a soft halo, close to how Valheim's own particles look. Pixel is the hard one-pixel dot the first Plains swarm shipped with. NativeThistle draws the sprite from the game's Thistle particle instead of one the mod makes.",
                order: 148));

        _plainsFirefliesSpriteScaleEntry = config.Bind(
            PlainsFirefliesSection,
            "SpriteScale",
            3f,
            CreateDescription(
                PlainsFirefliesSection,
                "Multiplies each Plains firefly sprite. 1 is the original 15-26 mm dot. Raising it widens the halo but also the distance at which a swarm still reads as separate dots rather than one blob.",
                new AcceptableValueRange<float>(1f, 6f),
                order: 146));

        _autoDisableAtNightEntry = config.Bind(
            AutomationSection,
            "AutoDisableAtNight",
            true,
            CreateDescription(
                AutomationSection,
                "Smoothly fades cloud shadows out while it is night.",
                order: 110));

        _autoFadeAtLowSunEntry = config.Bind(
            AutomationSection,
            "AutoFadeAtLowSun",
            true,
            CreateDescription(
                AutomationSection,
                "Fades cloud shadows out as the sun approaches the horizon, so dawn and dusk keep slow, wide, soft shadows instead of stretched fast ones. The fade begins around 15 degrees of elevation and completes around 5 degrees. Disable to keep full-strength cloud shadows right down to the horizon.",
                order: 106));

        _autoDisableInRainEntry = config.Bind(
            AutomationSection,
            "AutoDisableInRain",
            true,
            CreateDescription(
                AutomationSection,
                "Smoothly fades cloud shadows out during rain and wet storms.",
                order: 105));

        _autoDisableInSnowEntry = config.Bind(
            AutomationSection,
            "AutoDisableInSnow",
            true,
            CreateDescription(
                AutomationSection,
                "Smoothly fades cloud shadows out while Valheim is snowing, which covers mountain and Deep North snow storms.",
                order: 104));

        _winterCloudShadowStrengthEntry = config.Bind(
            AutomationSection,
            "WinterCloudShadowStrength",
            0.3f,
            CreateDescription(
                AutomationSection,
                "How much cloud-shadow strength remains in winter while the optional RustyMods Seasonality or shudnal Seasons mod reports winter. 0.3 keeps a faint overcast pattern, 0 hides the shadows completely, and 1 ignores the season.",
                new AcceptableValueRange<float>(0f, 1f),
                order: 103));

        _autoDisableInMistlandsAndAshlandsEntry = config.Bind(
            AutomationSection,
            "AutoDisableInMistlandsAndAshlands",
            true,
            CreateDescription(
                AutomationSection,
                "Smoothly fades cloud shadows out in the Mistlands and Ashlands. Caustics remain independent.",
                order: 102));

        _autoDisableUnderRoofEntry = config.Bind(
            AutomationSection,
            "AutoDisableUnderRoof",
            true,
            CreateDescription(
                AutomationSection,
                "Smoothly fades cloud shadows out under a roof or inside a cave.",
                order: 100));

        _autoDisableMeadowsFirefliesUnderRoofEntry = config.Bind(
            AutomationSection,
            "AutoDisableMeadowsFirefliesUnderRoof",
            true,
            CreateDescription(
                AutomationSection,
                "Smoothly fades the Meadows and Plains fireflies out under a roof or inside an interior. The key still says Meadows for compatibility with existing configurations; it governs both swarms.",
                order: 95));

        ApplyRequestedConfigMigration();
        SubscribeToChanges();
        RefreshCache();
    }

    internal void ToggleEnabled()
    {
        _enabledEntry.Value = !_enabledEntry.Value;
    }

    internal void ToggleDebugMaskView()
    {
        _debugMaskViewEntry.Value = !_debugMaskViewEntry.Value;
    }

    internal void ToggleEnvironmentPalette()
    {
        _environmentPaletteEnabledEntry.Value = !_environmentPaletteEnabledEntry.Value;
    }

    // One-shot diagnostics. Setting CaptureFireflySpriteOnce in the configuration
    // manager asks the next frame to copy Valheim's own Thistle particle out,
    // so the NativeThistle mode rests on a measurement instead of a guess about
    // what the game's strides and lifetimes turn that sprite into.
    internal void CompleteFireflySpriteCapture()
    {
        if (_captureFireflySpriteOnceEntry.Value)
        {
            _captureFireflySpriteOnceEntry.Value = false;
        }
    }

    public void Dispose()
    {
        UnsubscribeFromChanges();
    }

    private static ConfigDescription CreateDescription(
        string category,
        string description,
        AcceptableValueBase? acceptableValues = null,
        int order = 0)
    {
        return new ConfigDescription(
            description,
            acceptableValues,
            new ConfigurationManagerAttributes
            {
                Order = order,
                Category = category,
                IsAdvanced = false
            });
    }

    private static PaletteColorEntries BindPaletteColor(
        ConfigFile config,
        string name,
        Color defaultColor,
        int order)
    {
        ConfigEntry<float> red = config.Bind(
            EnvironmentPaletteSection,
            name + "Red",
            defaultColor.r * 255f,
            CreateDescription(
                EnvironmentPaletteSection,
                "Red channel for the " + FormatPaletteColorName(name) + " color.",
                new AcceptableValueRange<float>(0f, 255f),
                order));

        ConfigEntry<float> green = config.Bind(
            EnvironmentPaletteSection,
            name + "Green",
            defaultColor.g * 255f,
            CreateDescription(
                EnvironmentPaletteSection,
                "Green channel for the " + FormatPaletteColorName(name) + " color.",
                new AcceptableValueRange<float>(0f, 255f),
                order - 1));

        ConfigEntry<float> blue = config.Bind(
            EnvironmentPaletteSection,
            name + "Blue",
            defaultColor.b * 255f,
            CreateDescription(
                EnvironmentPaletteSection,
                "Blue channel for the " + FormatPaletteColorName(name) + " color.",
                new AcceptableValueRange<float>(0f, 255f),
                order - 2));

        return new PaletteColorEntries(red, green, blue);
    }

    private static string FormatPaletteColorName(string name)
    {
        if (string.IsNullOrEmpty(name))
        {
            return "palette";
        }

        return name
            .Replace("Morning", "morning ")
            .Replace("Day", "day ")
            .Replace("Evening", "evening ")
            .Replace("Night", "night ")
            .Replace("Sun", "sun")
            .Replace("Fog", "fog")
            .Trim()
            .ToLowerInvariant();
    }

    private void SubscribeToChanges()
    {
        _enabledEntry.SettingChanged += HandleSettingChanged;
        _debugMaskViewEntry.SettingChanged += HandleSettingChanged;
        _configSchemaVersionEntry.SettingChanged += HandleSettingChanged;
        _leaveRequestedDepthModeEntry.SettingChanged += HandleSettingChanged;
        _toggleEnabledShortcutEntry.SettingChanged += HandleSettingChanged;
        _diagnosticDumpShortcutEntry.SettingChanged += HandleSettingChanged;
        _toggleDebugMaskShortcutEntry.SettingChanged += HandleSettingChanged;
        _toggleEnvironmentPaletteShortcutEntry.SettingChanged += HandleSettingChanged;
        _shadowStrengthEntry.SettingChanged += HandleSettingChanged;
        _cloudSizeMetersEntry.SettingChanged += HandleSettingChanged;
        _edgeSoftnessEntry.SettingChanged += HandleSettingChanged;
        _cloudCoverageEntry.SettingChanged += HandleSettingChanged;
        _shadowDrawDistanceEntry.SettingChanged += HandleSettingChanged;
        _cloudMaskQualityEntry.SettingChanged += HandleSettingChanged;
        _windSpeedMultiplierEntry.SettingChanged += HandleSettingChanged;
        _migrateLegacyCloudCoverageEntry.SettingChanged += HandleSettingChanged;
        _causticsEnabledEntry.SettingChanged += HandleSettingChanged;
        _causticsIntensityEntry.SettingChanged += HandleSettingChanged;
        _causticsPatternSizeMetersEntry.SettingChanged += HandleSettingChanged;
        _causticsAnimationSpeedEntry.SettingChanged += HandleSettingChanged;
        _causticsFlowingMotionEntry.SettingChanged += HandleSettingChanged;
        _causticsInterferenceEntry.SettingChanged += HandleSettingChanged;
        _causticsDistortionEntry.SettingChanged += HandleSettingChanged;
        _causticsMaximumDepthMetersEntry.SettingChanged += HandleSettingChanged;
        _causticsDrawDistanceMetersEntry.SettingChanged += HandleSettingChanged;
        _environmentPaletteEnabledEntry.SettingChanged += HandleSettingChanged;
        _environmentPaletteStrengthEntry.SettingChanged += HandleSettingChanged;
        _environmentPalettePresetEntry.SettingChanged += HandleSettingChanged;
        _environmentPaletteOverrideSunAngleEntry.SettingChanged += HandleSettingChanged;
        _environmentPaletteSunAngleEntry.SettingChanged += HandleSettingChanged;
        _morningSunColorEntries.Subscribe(HandleSettingChanged);
        _morningFogColorEntries.Subscribe(HandleSettingChanged);
        _daySunColorEntries.Subscribe(HandleSettingChanged);
        _dayFogColorEntries.Subscribe(HandleSettingChanged);
        _eveningSunColorEntries.Subscribe(HandleSettingChanged);
        _eveningFogColorEntries.Subscribe(HandleSettingChanged);
        _nightSunColorEntries.Subscribe(HandleSettingChanged);
        _nightFogColorEntries.Subscribe(HandleSettingChanged);
        _meadowsFirefliesEnabledEntry.SettingChanged += HandleSettingChanged;
        _meadowsFirefliesParticleCountEntry.SettingChanged += HandleSettingChanged;
        _meadowsFirefliesRadiusMetersEntry.SettingChanged += HandleSettingChanged;
        _meadowsFirefliesBrightnessEntry.SettingChanged += HandleSettingChanged;
        _meadowsFirefliesSpriteEntry.SettingChanged += HandleSettingChanged;
        _meadowsFirefliesSpriteScaleEntry.SettingChanged += HandleSettingChanged;
        _plainsFirefliesEnabledEntry.SettingChanged += HandleSettingChanged;
        _plainsFirefliesParticleCountEntry.SettingChanged += HandleSettingChanged;
        _plainsFirefliesSwarmCountEntry.SettingChanged += HandleSettingChanged;
        _plainsFirefliesRadiusMetersEntry.SettingChanged += HandleSettingChanged;
        _plainsFirefliesBrightnessEntry.SettingChanged += HandleSettingChanged;
        _plainsFirefliesSpriteEntry.SettingChanged += HandleSettingChanged;
        _plainsFirefliesSpriteScaleEntry.SettingChanged += HandleSettingChanged;
        _captureFireflySpriteOnceEntry.SettingChanged += HandleSettingChanged;
        _autoDisableAtNightEntry.SettingChanged += HandleSettingChanged;
        _autoFadeAtLowSunEntry.SettingChanged += HandleSettingChanged;
        _autoDisableInRainEntry.SettingChanged += HandleSettingChanged;
        _autoDisableInSnowEntry.SettingChanged += HandleSettingChanged;
        _winterCloudShadowStrengthEntry.SettingChanged += HandleSettingChanged;
        _autoDisableInMistlandsAndAshlandsEntry.SettingChanged += HandleSettingChanged;
        _autoDisableUnderRoofEntry.SettingChanged += HandleSettingChanged;
        _autoDisableMeadowsFirefliesUnderRoofEntry.SettingChanged += HandleSettingChanged;
    }

    private void UnsubscribeFromChanges()
    {
        _enabledEntry.SettingChanged -= HandleSettingChanged;
        _debugMaskViewEntry.SettingChanged -= HandleSettingChanged;
        _configSchemaVersionEntry.SettingChanged -= HandleSettingChanged;
        _leaveRequestedDepthModeEntry.SettingChanged -= HandleSettingChanged;
        _toggleEnabledShortcutEntry.SettingChanged -= HandleSettingChanged;
        _diagnosticDumpShortcutEntry.SettingChanged -= HandleSettingChanged;
        _toggleDebugMaskShortcutEntry.SettingChanged -= HandleSettingChanged;
        _toggleEnvironmentPaletteShortcutEntry.SettingChanged -= HandleSettingChanged;
        _shadowStrengthEntry.SettingChanged -= HandleSettingChanged;
        _cloudSizeMetersEntry.SettingChanged -= HandleSettingChanged;
        _edgeSoftnessEntry.SettingChanged -= HandleSettingChanged;
        _cloudCoverageEntry.SettingChanged -= HandleSettingChanged;
        _shadowDrawDistanceEntry.SettingChanged -= HandleSettingChanged;
        _cloudMaskQualityEntry.SettingChanged -= HandleSettingChanged;
        _windSpeedMultiplierEntry.SettingChanged -= HandleSettingChanged;
        _migrateLegacyCloudCoverageEntry.SettingChanged -= HandleSettingChanged;
        _causticsEnabledEntry.SettingChanged -= HandleSettingChanged;
        _causticsIntensityEntry.SettingChanged -= HandleSettingChanged;
        _causticsPatternSizeMetersEntry.SettingChanged -= HandleSettingChanged;
        _causticsAnimationSpeedEntry.SettingChanged -= HandleSettingChanged;
        _causticsFlowingMotionEntry.SettingChanged -= HandleSettingChanged;
        _causticsInterferenceEntry.SettingChanged -= HandleSettingChanged;
        _causticsDistortionEntry.SettingChanged -= HandleSettingChanged;
        _causticsMaximumDepthMetersEntry.SettingChanged -= HandleSettingChanged;
        _causticsDrawDistanceMetersEntry.SettingChanged -= HandleSettingChanged;
        _environmentPaletteEnabledEntry.SettingChanged -= HandleSettingChanged;
        _environmentPaletteStrengthEntry.SettingChanged -= HandleSettingChanged;
        _environmentPalettePresetEntry.SettingChanged -= HandleSettingChanged;
        _environmentPaletteOverrideSunAngleEntry.SettingChanged -= HandleSettingChanged;
        _environmentPaletteSunAngleEntry.SettingChanged -= HandleSettingChanged;
        _morningSunColorEntries.Unsubscribe(HandleSettingChanged);
        _morningFogColorEntries.Unsubscribe(HandleSettingChanged);
        _daySunColorEntries.Unsubscribe(HandleSettingChanged);
        _dayFogColorEntries.Unsubscribe(HandleSettingChanged);
        _eveningSunColorEntries.Unsubscribe(HandleSettingChanged);
        _eveningFogColorEntries.Unsubscribe(HandleSettingChanged);
        _nightSunColorEntries.Unsubscribe(HandleSettingChanged);
        _nightFogColorEntries.Unsubscribe(HandleSettingChanged);
        _meadowsFirefliesEnabledEntry.SettingChanged -= HandleSettingChanged;
        _meadowsFirefliesParticleCountEntry.SettingChanged -= HandleSettingChanged;
        _meadowsFirefliesRadiusMetersEntry.SettingChanged -= HandleSettingChanged;
        _meadowsFirefliesBrightnessEntry.SettingChanged -= HandleSettingChanged;
        _meadowsFirefliesSpriteEntry.SettingChanged -= HandleSettingChanged;
        _meadowsFirefliesSpriteScaleEntry.SettingChanged -= HandleSettingChanged;
        _plainsFirefliesEnabledEntry.SettingChanged -= HandleSettingChanged;
        _plainsFirefliesParticleCountEntry.SettingChanged -= HandleSettingChanged;
        _plainsFirefliesSwarmCountEntry.SettingChanged -= HandleSettingChanged;
        _plainsFirefliesRadiusMetersEntry.SettingChanged -= HandleSettingChanged;
        _plainsFirefliesBrightnessEntry.SettingChanged -= HandleSettingChanged;
        _plainsFirefliesSpriteEntry.SettingChanged -= HandleSettingChanged;
        _plainsFirefliesSpriteScaleEntry.SettingChanged -= HandleSettingChanged;
        _captureFireflySpriteOnceEntry.SettingChanged -= HandleSettingChanged;
        _autoDisableAtNightEntry.SettingChanged -= HandleSettingChanged;
        _autoFadeAtLowSunEntry.SettingChanged -= HandleSettingChanged;
        _autoDisableInRainEntry.SettingChanged -= HandleSettingChanged;
        _autoDisableInSnowEntry.SettingChanged -= HandleSettingChanged;
        _winterCloudShadowStrengthEntry.SettingChanged -= HandleSettingChanged;
        _autoDisableInMistlandsAndAshlandsEntry.SettingChanged -= HandleSettingChanged;
        _autoDisableUnderRoofEntry.SettingChanged -= HandleSettingChanged;
        _autoDisableMeadowsFirefliesUnderRoofEntry.SettingChanged -= HandleSettingChanged;
    }

    private void HandleSettingChanged(object? sender, EventArgs eventArgs)
    {
        if (_applyingConfigMigration)
        {
            return;
        }

        ApplyRequestedConfigMigration();
        RefreshCache();
    }

    private void ApplyRequestedConfigMigration()
    {
        bool shouldResetPalettePreference =
            _configSchemaVersionEntry.Value < 3;
        bool shouldMigrateLegacyEnvironmentPalette =
            _configSchemaVersionEntry.Value < CurrentConfigSchemaVersion;
        if (!shouldResetPalettePreference &&
            !shouldMigrateLegacyEnvironmentPalette &&
            !_migrateLegacyCloudCoverageEntry.Value)
        {
            return;
        }

        _applyingConfigMigration = true;
        try
        {
            if (shouldMigrateLegacyEnvironmentPalette)
            {
                MigrateLegacyEnhancedEnvironmentSettings();
            }

            if (shouldResetPalettePreference)
            {
                _environmentPaletteEnabledEntry.Value = false;
            }

            if (_migrateLegacyCloudCoverageEntry.Value)
            {
                _cloudCoverageEntry.Value = 1f - _cloudCoverageEntry.Value;
                _migrateLegacyCloudCoverageEntry.Value = false;
            }

            _configSchemaVersionEntry.Value = CurrentConfigSchemaVersion;
        }
        finally
        {
            _applyingConfigMigration = false;
        }
    }

    private void MigrateLegacyEnhancedEnvironmentSettings()
    {
        if (!_hasLegacyEnvironmentPaletteSection)
        {
            return;
        }

        MigrateLegacySetting(
            _config,
            HotkeysSection,
            "ToggleFantasyEnvironment",
            _toggleEnvironmentPaletteShortcutEntry);
        MigrateLegacySetting(
            _config,
            LegacyEnvironmentPaletteSection,
            "Enabled",
            _environmentPaletteEnabledEntry);
        MigrateLegacySetting(
            _config,
            LegacyEnvironmentPaletteSection,
            "Strength",
            _environmentPaletteStrengthEntry);
        MigrateLegacyPreset();
        MigrateLegacySetting(
            _config,
            LegacyEnvironmentPaletteSection,
            "OverrideSunAngle",
            _environmentPaletteOverrideSunAngleEntry);
        MigrateLegacySetting(
            _config,
            LegacyEnvironmentPaletteSection,
            "SunAngle",
            _environmentPaletteSunAngleEntry);
        _morningSunColorEntries.MigrateLegacyValues(_config, "MorningSun");
        _morningFogColorEntries.MigrateLegacyValues(_config, "MorningFog");
        _daySunColorEntries.MigrateLegacyValues(_config, "DaySun");
        _dayFogColorEntries.MigrateLegacyValues(_config, "DayFog");
        _eveningSunColorEntries.MigrateLegacyValues(_config, "EveningSun");
        _eveningFogColorEntries.MigrateLegacyValues(_config, "EveningFog");
        _nightSunColorEntries.MigrateLegacyValues(_config, "NightSun");
        _nightFogColorEntries.MigrateLegacyValues(_config, "NightFog");
    }

    private void MigrateLegacyPreset()
    {
        ConfigDefinition legacyPresetDefinition = new(
            LegacyEnvironmentPaletteSection,
            "Preset");
        LegacyFantasyEnvironmentPreset legacyPreset =
            _config.Bind(
                    legacyPresetDefinition,
                    LegacyFantasyEnvironmentPreset.GoldenSaga,
                    LegacyMigrationDescription)
                .Value;
        if (Enum.TryParse(
            legacyPreset.ToString(),
            ignoreCase: true,
            out EnhancedEnvironmentPreset preset))
        {
            _environmentPalettePresetEntry.Value = preset;
        }

        _config.Remove(legacyPresetDefinition);
    }

    private static void MigrateLegacySetting<T>(
        ConfigFile config,
        string section,
        string key,
        ConfigEntry<T> target)
    {
        ConfigDefinition legacyDefinition = new(section, key);
        ConfigEntry<T> legacyEntry = config.Bind(
            legacyDefinition,
            target.Value,
            LegacyMigrationDescription);
        target.Value = legacyEntry.Value;
        config.Remove(legacyDefinition);
    }

    private static bool HasConfigSection(string configFilePath, string sectionName)
    {
        try
        {
            if (!File.Exists(configFilePath))
            {
                return false;
            }

            string exactHeader = "[" + sectionName + "]";
            foreach (string line in File.ReadAllLines(configFilePath))
            {
                if (string.Equals(
                    line.Trim(),
                    exactHeader,
                    StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
        }
        catch (IOException)
        {
            // BepInEx will reload the file below. Migration is then simply
            // unavailable for an unavoidable storage race.
        }
        catch (UnauthorizedAccessException)
        {
            // The normal config bind path surfaces access errors consistently.
        }

        return false;
    }

    private sealed class PaletteColorEntries
    {
        private readonly ConfigEntry<float> _redEntry;
        private readonly ConfigEntry<float> _greenEntry;
        private readonly ConfigEntry<float> _blueEntry;

        internal PaletteColorEntries(
            ConfigEntry<float> redEntry,
            ConfigEntry<float> greenEntry,
            ConfigEntry<float> blueEntry)
        {
            _redEntry = redEntry;
            _greenEntry = greenEntry;
            _blueEntry = blueEntry;
        }

        internal void MigrateLegacyValues(ConfigFile config, string name)
        {
            MigrateLegacySetting(config, LegacyEnvironmentPaletteSection, name + "Red", _redEntry);
            MigrateLegacySetting(config, LegacyEnvironmentPaletteSection, name + "Green", _greenEntry);
            MigrateLegacySetting(config, LegacyEnvironmentPaletteSection, name + "Blue", _blueEntry);
        }

        internal Color Value => new(
            _redEntry.Value / 255f,
            _greenEntry.Value / 255f,
            _blueEntry.Value / 255f,
            1f);

        internal void Subscribe(EventHandler handler)
        {
            _redEntry.SettingChanged += handler;
            _greenEntry.SettingChanged += handler;
            _blueEntry.SettingChanged += handler;
        }

        internal void Unsubscribe(EventHandler handler)
        {
            _redEntry.SettingChanged -= handler;
            _greenEntry.SettingChanged -= handler;
            _blueEntry.SettingChanged -= handler;
        }
    }

    private void RefreshCache()
    {
        Enabled = _enabledEntry.Value;
        DebugMaskView = _debugMaskViewEntry.Value;
        LeaveRequestedDepthModeForCompatibility =
            _leaveRequestedDepthModeEntry.Value;
        ToggleEnabledShortcut = _toggleEnabledShortcutEntry.Value;
        DiagnosticDumpShortcut = _diagnosticDumpShortcutEntry.Value;
        ToggleDebugMaskShortcut = _toggleDebugMaskShortcutEntry.Value;
        ToggleEnvironmentPaletteShortcut = _toggleEnvironmentPaletteShortcutEntry.Value;
        ShadowStrength = _shadowStrengthEntry.Value;
        CloudSizeMeters = _cloudSizeMetersEntry.Value;
        EdgeSoftness = _edgeSoftnessEntry.Value;
        CloudCoverage = _cloudCoverageEntry.Value;
        ShadowDrawDistance = _shadowDrawDistanceEntry.Value;
        CloudMaskQuality = _cloudMaskQualityEntry.Value;
        WindSpeedMultiplier = _windSpeedMultiplierEntry.Value;
        CausticsEnabled = _causticsEnabledEntry.Value;
        CausticsIntensity = _causticsIntensityEntry.Value;
        CausticsPatternSizeMeters = _causticsPatternSizeMetersEntry.Value;
        CausticsAnimationSpeed = _causticsAnimationSpeedEntry.Value;
        CausticsFlowingMotion = _causticsFlowingMotionEntry.Value;
        CausticsInterference = _causticsInterferenceEntry.Value;
        CausticsDistortion = _causticsDistortionEntry.Value;
        CausticsMaximumDepthMeters = _causticsMaximumDepthMetersEntry.Value;
        CausticsDrawDistanceMeters = _causticsDrawDistanceMetersEntry.Value;
        EnvironmentPaletteEnabled = _environmentPaletteEnabledEntry.Value;
        EnvironmentPaletteStrength = _environmentPaletteStrengthEntry.Value;
        EnvironmentPalettePreset = _environmentPalettePresetEntry.Value;
        EnvironmentPaletteOverrideSunAngle = _environmentPaletteOverrideSunAngleEntry.Value;
        EnvironmentPaletteSunAngle = _environmentPaletteSunAngleEntry.Value;
        EnvironmentPaletteMorningSunColor = _morningSunColorEntries.Value;
        EnvironmentPaletteMorningFogColor = _morningFogColorEntries.Value;
        EnvironmentPaletteDaySunColor = _daySunColorEntries.Value;
        EnvironmentPaletteDayFogColor = _dayFogColorEntries.Value;
        EnvironmentPaletteEveningSunColor = _eveningSunColorEntries.Value;
        EnvironmentPaletteEveningFogColor = _eveningFogColorEntries.Value;
        EnvironmentPaletteNightSunColor = _nightSunColorEntries.Value;
        EnvironmentPaletteNightFogColor = _nightFogColorEntries.Value;
        MeadowsFirefliesEnabled = _meadowsFirefliesEnabledEntry.Value;
        MeadowsFirefliesParticleCount = _meadowsFirefliesParticleCountEntry.Value;
        MeadowsFirefliesRadiusMeters = _meadowsFirefliesRadiusMetersEntry.Value;
        MeadowsFirefliesBrightness = _meadowsFirefliesBrightnessEntry.Value;
        MeadowsFirefliesSprite = _meadowsFirefliesSpriteEntry.Value;
        MeadowsFirefliesSpriteScale = _meadowsFirefliesSpriteScaleEntry.Value;
        PlainsFirefliesEnabled = _plainsFirefliesEnabledEntry.Value;
        PlainsFirefliesParticleCount = _plainsFirefliesParticleCountEntry.Value;
        PlainsFirefliesSwarmCount = _plainsFirefliesSwarmCountEntry.Value;
        PlainsFirefliesRadiusMeters = _plainsFirefliesRadiusMetersEntry.Value;
        PlainsFirefliesBrightness = _plainsFirefliesBrightnessEntry.Value;
        PlainsFirefliesSprite = _plainsFirefliesSpriteEntry.Value;
        PlainsFirefliesSpriteScale = _plainsFirefliesSpriteScaleEntry.Value;
        CaptureFireflySpriteOnce = _captureFireflySpriteOnceEntry.Value;
        AutoDisableAtNight = _autoDisableAtNightEntry.Value;
        AutoFadeAtLowSun = _autoFadeAtLowSunEntry.Value;
        AutoDisableInRain = _autoDisableInRainEntry.Value;
        AutoDisableInSnow = _autoDisableInSnowEntry.Value;
        WinterCloudShadowStrength = _winterCloudShadowStrengthEntry.Value;
        AutoDisableInMistlandsAndAshlands = _autoDisableInMistlandsAndAshlandsEntry.Value;
        AutoDisableUnderRoof = _autoDisableUnderRoofEntry.Value;
        AutoDisableMeadowsFirefliesUnderRoof = _autoDisableMeadowsFirefliesUnderRoofEntry.Value;
        (bool Enabled, int ParticleCount, float RadiusMeters, float Brightness, FireflySpriteMode Sprite, float SpriteScale) firefliesSettings = (
            MeadowsFirefliesEnabled,
            MeadowsFirefliesParticleCount,
            MeadowsFirefliesRadiusMeters,
            MeadowsFirefliesBrightness,
            MeadowsFirefliesSprite,
            MeadowsFirefliesSpriteScale);
        if (firefliesSettings != _lastFirefliesSettings)
        {
            _lastFirefliesSettings = firefliesSettings;
            FirefliesRevision++;
        }

        (bool Enabled, int ParticleCount, int Swarms, float RadiusMeters, float Brightness, FireflySpriteMode Sprite, float SpriteScale) plainsSettings = (
            PlainsFirefliesEnabled,
            PlainsFirefliesParticleCount,
            PlainsFirefliesSwarmCount,
            PlainsFirefliesRadiusMeters,
            PlainsFirefliesBrightness,
            PlainsFirefliesSprite,
            PlainsFirefliesSpriteScale);
        if (plainsSettings != _lastPlainsFirefliesSettings)
        {
            _lastPlainsFirefliesSettings = plainsSettings;
            PlainsFirefliesRevision++;
        }

        (float CloudSize, float Coverage, float Softness, float ShadowStrength, bool DebugMaskView) cloudSettings = (
            CloudSizeMeters,
            CloudCoverage,
            EdgeSoftness,
            ShadowStrength,
            DebugMaskView);
        if (cloudSettings != _lastCloudSettings)
        {
            _lastCloudSettings = cloudSettings;
            CloudsRevision++;
        }

        (float PatternSize, float MaximumDepth, float DrawDistance, bool FlowingMotion, float Interference, float Distortion, bool DebugMaskView) causticsSettings = (
            CausticsPatternSizeMeters,
            CausticsMaximumDepthMeters,
            CausticsDrawDistanceMeters,
            CausticsFlowingMotion,
            CausticsInterference,
            CausticsDistortion,
            DebugMaskView);
        if (causticsSettings != _lastCausticsSettings)
        {
            _lastCausticsSettings = causticsSettings;
            CausticsRevision++;
        }

        Revision++;
    }
}
