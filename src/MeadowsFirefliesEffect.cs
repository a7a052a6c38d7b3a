/*
 * Keeps a pool of yellow firefly particles around the local player during Meadows nights, and
 * removes or fades them when conditions stop allowing them. Tick runs each frame: it advances the
 * visibility fade, then once per second asks ShouldRender whether the player's situation allows
 * fireflies. It then builds the particle system and material on first need through
 * EnsureResources, and either activates, reseeds after a settings revision change, or relocates
 * stray particles every two seconds. Unity never emits particles here, because emission is
 * disabled; every particle is built by CreateParticle from a private xorshift generator and
 * written with SetParticles. CreateSnapshot reports the same state for diagnostics, and Dispose
 * destroys everything once.
 */
using System;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.Rendering;

namespace CloudShadows
{
    // Player-centered firefly particles placed on open ground during Meadows nights and
    // faded out under shelter, in wet weather and in winter.
    internal sealed class MeadowsFirefliesEffect : IDisposable
    {
        /// <summary>
        /// Tick evaluates ShouldRender at most once per this many seconds, while the fade still
        /// advances every frame.
        /// </summary>
        private const float StateCheckIntervalSeconds = 1f;
        /// <summary>
        /// Seconds between RefreshParticles passes, which move particles that drifted too far from
        /// the player and top the pool back up.
        /// </summary>
        private const float ParticleRefreshIntervalSeconds = 2f;
        /// <summary>
        /// Height band above the ground found for a new particle, so each one starts 0.35 to 2.4 m
        /// above the terrain.
        /// </summary>
        private const float MinimumParticleHeightMeters = 0.35f;
        private const float MaximumParticleHeightMeters = 2.4f;
        /// <summary>
        /// Per-particle size range before the sprite scale is applied; at the maximum scale of 6 a
        /// particle spans 0.084 to 0.144 m.
        /// </summary>
        private const float ParticleSizeMinimumMeters = 0.014f;
        private const float ParticleSizeMaximumMeters = 0.024f;
        /// <summary>
        /// Bounds used by ResolveSpriteScale, so a configured scale of 10 becomes 6 and 0 becomes
        /// 1.
        /// </summary>
        private const float MinimumSpriteScale = 1f;
        private const float MaximumSpriteScale = 6f;
        private const string SpriteName = "Valheim Visual Enhanced Meadows Firefly Sprite";
        private const float ParticleLifetimeMinimumSeconds = 10f;
        private const float ParticleLifetimeMaximumSeconds = 18f;
        /// <summary>
        /// Random drift per axis: the horizontal range is symmetric, the vertical range leans
        /// upward, and all three are multiplied by MotionSpeedScale.
        /// </summary>
        private const float ParticleVelocityMaximumMetersPerSecond = 0.08f;
        private const float ParticleRiseMinimumMetersPerSecond = -0.025f;
        private const float ParticleRiseMaximumMetersPerSecond = 0.035f;
        /// <summary>
        /// Extra upward drift added by the velocity-over-lifetime module on top of each particle's
        /// own velocity.
        /// </summary>
        private const float AmbientRiseMinimumMetersPerSecond = 0.004f;
        private const float AmbientRiseMaximumMetersPerSecond = 0.014f;
        private const float MotionSpeedScale = 1.08f;
        private const float FireflyColorJitterAmount = 0.05f;
        /// <summary>
        /// TryCreateParticle gives up after this many points without open ground, so a pass can
        /// place fewer particles than requested.
        /// </summary>
        private const int MaximumSpawnAttempts = 2;
        private const float ShelterFadeDurationSeconds = 1.5f;
        private const int MaximumParticleCount = 64;
        /// <summary>
        /// Nonzero starting state for the xorshift generator, which would otherwise return zero
        /// forever; each instance starts from the same sequence.
        /// </summary>
        private const uint InitialRandomState = 0x9E3779B9u;
        private static readonly Color FireflyYellow = new Color(1f, 0.84f, 0.42f, 1f);

        private readonly CloudShadowsErrorLimiter _errorLimiter;
        private readonly CloudShadowsConfig _settings;
        private readonly WinterSeasonState _winterSeason;
        private readonly FireflyVisibilityFade _fade;

        private GameObject _root;
        private ParticleSystem _particleSystem;
        private ParticleSystemRenderer _particleRenderer;
        private Material _material;
        private FireflyShared.NativeSpriteReference _nativeSprite;
        private FireflyShared.FireflySpriteState _sprite;
        /// <summary>
        /// Sprite mode and scale that the current texture and particle sizes were built with;
        /// RefreshSpriteIfRequested compares them with the settings to detect a change.
        /// </summary>
        private FireflySpriteMode _appliedSpriteMode;
        /// <summary>
        /// Scratch buffer sized to the configured particle count and reused for both GetParticles
        /// and SetParticles.
        /// </summary>
        private ParticleSystem.Particle[] _particles;
        private bool _active;
        /// <summary>
        /// Limits resource-creation failures to one log entry until a creation succeeds again.
        /// </summary>
        private bool _resourceFailureWasLogged;
        private bool _disposed;
        private float _nextStateCheckTime;
        private float _nextParticleRefreshTime;
        private bool _wetWeather;
        private float _appliedSpriteScale = MinimumSpriteScale;
        /// <summary>
        /// -1 marks that nothing has been seeded yet; while active, a mismatch with
        /// FirefliesRevision triggers a full reseed.
        /// </summary>
        private int _lastAppliedFirefliesRevision = -1;
        private uint _randomState = InitialRandomState;
        /// <summary>
        /// Readable explanation of the last Tick decision, exposed through the snapshot.
        /// </summary>
        private string _stateReason = "waiting for a world";

        internal MeadowsFirefliesEffect(
            ManualLogSource logger,
            CloudShadowsConfig settings,
            WinterSeasonState winterSeason)
        {
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
            _winterSeason = winterSeason ?? throw new ArgumentNullException(nameof(winterSeason));
            _errorLimiter = new CloudShadowsErrorLimiter(logger ?? throw new ArgumentNullException(nameof(logger)));
            // The fade receives a callback that scales material visibility, one that scales live
            // particle alpha, Deactivate, and the 1.5-second duration.
            _fade = new FireflyVisibilityFade(
                visibility => FireflyShared.ApplyMaterialVisibility(_material, visibility),
                ApplyParticleAlphaScale,
                Deactivate,
                ShelterFadeDurationSeconds);
        }

        internal MeadowsFirefliesSnapshot CreateSnapshot()
        {
            // Reports the clamped configured scale rather than the applied one, so the reported
            // sizes match what the next sprite refresh will use.
            float requestedScale = ResolveSpriteScale();
            return new MeadowsFirefliesSnapshot
            {
                ResourcesReady = _particleSystem != null && _material != null
                    && _sprite != null && _sprite.AppliedTexture != null,
                Active = _active,
                Enabled = _settings.MeadowsFirefliesEnabled,
                ParticleCount = _settings.MeadowsFirefliesParticleCount,
                RadiusMeters = _settings.MeadowsFirefliesRadiusMeters,
                Brightness = _settings.MeadowsFirefliesBrightness,
                Sprite = _appliedSpriteMode,
                SpriteScale = requestedScale,
                SpriteDescription = _sprite == null ? "resources not created" : _sprite.Description,
                NativeShaderName = _nativeSprite == null ? "resources not created" : _nativeSprite.ShaderName,
                StartSizeMinimumMeters = ParticleSizeMinimumMeters * requestedScale,
                StartSizeMaximumMeters = ParticleSizeMaximumMeters * requestedScale,
                Tint = FireflyYellow,
                AutoDisableUnderRoof = _settings.AutoDisableMeadowsFirefliesUnderRoof,
                WetWeather = _wetWeather,
                StateReason = _stateReason
            };
        }

        internal void Tick()
        {
            if (_disposed) return;
            try
            {
                // Unscaled time keeps the check interval and the fade running at real speed,
                // whatever the game's time scale is.
                float currentTime = Time.unscaledTime;
                // The fade advances before the throttle so fade-outs stay smooth between the
                // once-per-second state checks.
                _fade.Update(currentTime, _active);
                if (currentTime < _nextStateCheckTime) return;
                _nextStateCheckTime = currentTime + StateCheckIntervalSeconds;

                // Wet weather, winter or shelter ask for a gradual fade; the remaining refusals
                // (disabled, missing player, daytime, other biome) switch the effect off at once.
                if (!ShouldRender(out Vector3 anchorPosition, out string stateReason, out bool shouldFadeOut))
                {
                    _stateReason = stateReason;
                    if (shouldFadeOut)
                        _fade.BeginFadeOut(currentTime, _active);
                    else
                        Deactivate();
                    return;
                }

                // Conditions allow fireflies again, so any running fade-out is stopped before
                // resources are touched.
                _fade.Cancel(currentTime);

                if (!EnsureResources())
                {
                    _stateReason = "particle resources are unavailable";
                    Deactivate();
                    return;
                }

                // Applies a changed sprite mode or scale to the existing material before the
                // particles are handled.
                RefreshSpriteIfRequested();
                _stateReason = "active";

                // The first active pass seeds and starts the system and returns, so the reseed and
                // refresh branches only run from the next check onward.
                if (!_active)
                {
                    Activate(anchorPosition, currentTime);
                    return;
                }

                // A settings change reseeds everything, because count, radius, brightness and
                // sprite scale are baked into each particle when it is created.
                if (_lastAppliedFirefliesRevision != _settings.FirefliesRevision)
                {
                    SeedParticles(anchorPosition);
                    _lastAppliedFirefliesRevision = _settings.FirefliesRevision;
                    _nextParticleRefreshTime = currentTime + ParticleRefreshIntervalSeconds;
                }
                else if (currentTime >= _nextParticleRefreshTime)
                {
                    RefreshParticles(anchorPosition);
                    _nextParticleRefreshTime = currentTime + ParticleRefreshIntervalSeconds;
                }
            }
            catch (Exception exception)
            {
                // Any exception switches the effect off and the error limiter decides whether it
                // is logged; a later Tick tries again.
                _stateReason = "an exception prevented the firefly update";
                LogError("Meadows fireflies update failed", exception);
                Deactivate();
            }
        }

        public void Dispose()
        {
            // A second call returns at once.
            if (_disposed) return;
            _disposed = true;
            _active = false;
            _particles = null;

            try
            {
                // The root is deactivated first so it stops rendering right away, since Unity's
                // Destroy only takes effect later in the frame.
                if (_root != null) _root.SetActive(false);
                DestroyUnityObject(_root);
                DestroyUnityObject(_material);
                // The sprite state's OwnedTexture is the texture this class destroys, here as in
                // the refresh and failure paths.
                DestroyUnityObject(_sprite?.OwnedTexture);
            }
            catch (Exception exception)
            {
                LogError("Meadows fireflies cleanup failed", exception);
            }
            finally
            {
                // References are cleared in finally, so even a failed destroy leaves the instance
                // holding none of them.
                _root = null;
                _particleSystem = null;
                _particleRenderer = null;
                _material = null;
                _sprite = null;
                _nativeSprite = null;
                _appliedSpriteMode = FireflySpriteMode.Pixel;
                _appliedSpriteScale = MinimumSpriteScale;
            }
        }

        private bool ShouldRender(
            out Vector3 anchorPosition,
            out string stateReason,
            out bool shouldFadeOut)
        {
            anchorPosition = Vector3.zero;
            stateReason = null;
            shouldFadeOut = false;
            if (!_settings.MeadowsFirefliesEnabled)
            {
                stateReason = "disabled by Meadows Fireflies.Enabled";
                return false;
            }

            Player player = Player.m_localPlayer;
            EnvMan environmentManager = EnvMan.instance;
            Camera camera = Camera.main;
            if (player == null || environmentManager == null || camera == null)
            {
                stateReason = "waiting for the local player, environment, or main camera";
                return false;
            }

            // Wetness is sampled before the night and biome checks so the snapshot's WetWeather
            // stays current when those checks end the method early.
            _wetWeather = IsWetWeather(environmentManager);
            if (!EnvMan.IsNight())
            {
                stateReason = "inactive outside nighttime";
                return false;
            }

            if (player.GetCurrentBiome() != Heightmap.Biome.Meadows)
            {
                stateReason = "inactive outside the Meadows";
                return false;
            }

            // From here on, each failing condition asks for a fade-out instead of an instant stop;
            // the order only decides which reason is reported when several apply.
            if (_wetWeather)
            {
                stateReason = "fading out during rain or a wet storm";
                shouldFadeOut = true;
                return false;
            }

            if (_winterSeason.SeasonalityWinter)
            {
                stateReason = "fading out during Seasonality winter";
                shouldFadeOut = true;
                return false;
            }

            if (_winterSeason.SeasonsWinter)
            {
                stateReason = "fading out during Seasons winter";
                shouldFadeOut = true;
                return false;
            }

            // Shelter and interiors only count when the auto-disable setting is on; with it off,
            // fireflies keep showing indoors.
            if ((player.InShelter() || player.InInterior()) &&
                _settings.AutoDisableMeadowsFirefliesUnderRoof)
            {
                stateReason = "fading out under shelter or indoors";
                shouldFadeOut = true;
                return false;
            }

            // The player's world position becomes the centre of the spawn disc and the height
            // reference for the ground lookup.
            anchorPosition = player.transform.position;
            return true;
        }

        private bool IsWetWeather(EnvMan environmentManager)
        {
            try
            {
                // A failure inside the game's weather query is logged and treated as dry weather,
                // so it cannot stop the checks that follow.
                return environmentManager != null && EnvMan.IsWet();
            }
            catch (Exception exception)
            {
                LogError("Meadows fireflies weather state check failed", exception);
                return false;
            }
        }

        private bool EnsureResources()
        {
            // If all four pieces exist the method returns early; if any one is missing, a complete
            // new set is built.
            if (_particleSystem != null && _particleRenderer != null
                && _material != null && _sprite?.AppliedTexture != null)
            {
                return true;
            }

            // New objects are held in locals and copied into fields only after every step
            // succeeds, so a failure never leaves a half-built set in the fields.
            GameObject createdRoot = null;
            Material createdMaterial = null;
            FireflyShared.NativeSpriteReference nativeSprite = null;
            FireflyShared.FireflySpriteState sprite = null;

            try
            {
                // The material is cloned from a particle material the game already has; if none is
                // found, the catch path returns false.
                Material nativeMaterial = FireflyShared.FindNativeFireflyMaterial();
                if (nativeMaterial == null)
                    throw new InvalidOperationException("could not find an existing Thistle particle material in ZNetScene");

                // HideAndDontSave keeps the clone out of the hierarchy and out of automatic
                // unloading, so it must be destroyed explicitly.
                createdMaterial = new Material(nativeMaterial)
                {
                    name = "Valheim Visual Enhanced Firefly Material",
                    hideFlags = HideFlags.HideAndDontSave
                };

                nativeSprite = FireflyShared.ReadNativeSprite(createdMaterial);
                FireflySpriteMode spriteMode = _settings.MeadowsFirefliesSprite;
                sprite = FireflyShared.CreateSprite(spriteMode, createdMaterial, nativeSprite, SpriteName);
                if (sprite.AppliedTexture == null)
                    throw new InvalidOperationException("the cloned Thistle particle material exposes no sprite texture");

                // The tint is reset to white so colour comes only from each particle's start
                // colour and the lifetime gradient.
                if (createdMaterial.HasProperty("_Color"))
                    createdMaterial.SetColor("_Color", Color.white);

                createdRoot = new GameObject("Valheim Visual Enhanced Meadows Fireflies")
                {
                    hideFlags = HideFlags.HideAndDontSave
                };
                // The root starts inactive; only Activate turns it on, once Tick decides the
                // effect should show.
                createdRoot.SetActive(false);

                ParticleSystem particleSystem = createdRoot.AddComponent<ParticleSystem>();
                // Adding a ParticleSystem also adds its ParticleSystemRenderer, so the renderer is
                // fetched rather than added.
                ParticleSystemRenderer particleRenderer = createdRoot.GetComponent<ParticleSystemRenderer>();

                float spriteScale = ResolveSpriteScale();
                ConfigureParticleSystem(particleSystem, particleRenderer, createdMaterial, spriteScale);

                _root = createdRoot;
                _particleSystem = particleSystem;
                _particleRenderer = particleRenderer;
                _material = createdMaterial;
                _nativeSprite = nativeSprite;
                _sprite = sprite;
                _appliedSpriteMode = spriteMode;
                _appliedSpriteScale = spriteScale;
                // Full visibility is applied to the fresh material, so a newly built set starts
                // fully visible.
                FireflyShared.ApplyMaterialVisibility(_material, 1f);
                _resourceFailureWasLogged = false;
                // Clearing the locals hands ownership to the fields, so the catch block's cleanup
                // cannot reach the committed objects.
                createdRoot = null;
                createdMaterial = null;
                sprite = null;
                return true;
            }
            catch (Exception exception)
            {
                DestroyUnityObject(createdRoot);
                DestroyUnityObject(createdMaterial);
                DestroyUnityObject(sprite?.OwnedTexture);
                if (!_resourceFailureWasLogged)
                {
                    LogError("Meadows fireflies resources could not be created", exception);
                    _resourceFailureWasLogged = true;
                }
                return false;
            }
        }

        private float ResolveSpriteScale()
        {
            return Mathf.Clamp(
                _settings.MeadowsFirefliesSpriteScale,
                MinimumSpriteScale,
                MaximumSpriteScale);
        }

        private void RefreshSpriteIfRequested()
        {
            if (_material == null || _nativeSprite == null || _sprite == null)
                return;

            FireflySpriteMode requestedMode = _settings.MeadowsFirefliesSprite;
            float requestedScale = ResolveSpriteScale();
            // Exact float comparison works here because both values come from the same clamp of
            // the same setting.
            if (requestedMode == _appliedSpriteMode && requestedScale == _appliedSpriteScale)
                return;

            FireflyShared.FireflySpriteState replacement = FireflyShared.CreateSprite(
                requestedMode,
                _material,
                _nativeSprite,
                SpriteName);
            // When the new mode yields no texture, the old sprite stays, but the requested mode
            // and scale are still recorded so the same failing request is not retried and logged
            // on every check.
            if (replacement.AppliedTexture == null)
            {
                DestroyUnityObject(replacement.OwnedTexture);
                _appliedSpriteMode = requestedMode;
                _appliedSpriteScale = requestedScale;
                _errorLimiter.LogError(
                    "Meadows fireflies kept their previous sprite",
                    "the requested sprite mode found no texture to draw");
                return;
            }

            FireflyShared.FireflySpriteState previous = _sprite;
            _sprite = replacement;
            _appliedSpriteMode = requestedMode;
            _appliedSpriteScale = requestedScale;

            // Only the module's default start size follows the new scale; live particles keep
            // their size until CreateParticle replaces them using _appliedSpriteScale.
            if (_particleSystem != null)
            {
                ParticleSystem.MainModule main = _particleSystem.main;
                main.startSize = ParticleSizeMaximumMeters * requestedScale;
            }

            // The old texture is destroyed only after the new one is in place.
            DestroyUnityObject(previous?.OwnedTexture);
        }

        internal string TryCaptureNativeSprite(string path)
        {
            // Returns null until resources exist; otherwise it returns whatever
            // FireflyShared.TryCaptureToPng gives for the native sprite texture.
            return _nativeSprite == null
                ? null
                : FireflyShared.TryCaptureToPng(_nativeSprite.Texture, path);
        }

        private static void ConfigureParticleSystem(
            ParticleSystem particleSystem,
            ParticleSystemRenderer particleRenderer,
            Material material,
            float spriteScale)
        {
            ParticleSystem.MainModule main = particleSystem.main;
            // Looping, play-on-awake, emission and shape are all off, so the system never creates
            // particles itself; every particle comes from SetParticles.
            main.loop = false;
            main.playOnAwake = false;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = MaximumParticleCount;
            // Lifetime, speed, size and colour here are only module defaults; CreateParticle sets
            // each of them per particle.
            main.startLifetime = ParticleLifetimeMaximumSeconds;
            main.startSpeed = 0f;
            main.startSize = ParticleSizeMaximumMeters * spriteScale;
            main.startColor = Color.white;

            ParticleSystem.EmissionModule emission = particleSystem.emission;
            emission.enabled = false;

            ParticleSystem.ShapeModule shape = particleSystem.shape;
            shape.enabled = false;

            ParticleSystem.ColorOverLifetimeModule colorOverLifetime = particleSystem.colorOverLifetime;
            colorOverLifetime.enabled = true;
            // Each particle's colour over its lifetime is drawn between the two brightness
            // gradients provided by FireflyShared.
            colorOverLifetime.color = new ParticleSystem.MinMaxGradient(
                FireflyShared.CreateBrightnessGradient(false),
                FireflyShared.CreateBrightnessGradient(true));

            ParticleSystem.VelocityOverLifetimeModule velocityOverLifetime = particleSystem.velocityOverLifetime;
            velocityOverLifetime.enabled = true;
            velocityOverLifetime.space = ParticleSystemSimulationSpace.World;
            velocityOverLifetime.x = new ParticleSystem.MinMaxCurve(0f, 0f);
            // Adds a slow shared upward drift: 0.004 to 0.014 m/s times 1.08 gives about 0.0043 to
            // 0.0151 m/s on top of each particle's own velocity.
            velocityOverLifetime.y = new ParticleSystem.MinMaxCurve(
                AmbientRiseMinimumMetersPerSecond * MotionSpeedScale,
                AmbientRiseMaximumMetersPerSecond * MotionSpeedScale);
            velocityOverLifetime.z = new ParticleSystem.MinMaxCurve(0f, 0f);

            particleRenderer.renderMode = ParticleSystemRenderMode.Billboard;
            particleRenderer.sharedMaterial = material;
            particleRenderer.shadowCastingMode = ShadowCastingMode.Off;
            particleRenderer.receiveShadows = false;
            particleRenderer.allowRoll = false;
        }

        /// <summary>
        /// Cancels any fade, clears leftovers, seeds a fresh set and starts playback; recording the
        /// revision and the refresh time stops the next Tick from reseeding straight away.
        /// </summary>
        private void Activate(Vector3 anchorPosition, float currentTime)
        {
            _fade.Cancel(currentTime);
            _root.SetActive(true);
            _particleSystem.Clear(true);
            SeedParticles(anchorPosition);
            _particleSystem.Play(true);
            _active = true;
            _lastAppliedFirefliesRevision = _settings.FirefliesRevision;
            _nextParticleRefreshTime = currentTime + ParticleRefreshIntervalSeconds;
        }

        private void Deactivate()
        {
            // Only an active effect is torn down, so repeated calls are harmless.
            if (!_active)
                return;

            _fade.Restart();
            _active = false;
            _particleSystem?.Clear(true);
            if (_root != null) _root.SetActive(false);
        }

        private void ApplyParticleAlphaScale(float alphaMultiplier)
        {
            // There is nothing to scale before the resources and the buffer exist.
            if (_particles == null || _particleSystem == null)
                return;

            // Each call scales the alpha each live particle currently holds, not the brightness it
            // was created with.
            int activeCount = _particleSystem.GetParticles(_particles);
            for (int index = 0; index < activeCount; index++)
            {
                Color particleColor = _particles[index].startColor;
                particleColor.a *= alphaMultiplier;
                _particles[index].startColor = particleColor;
            }
            _particleSystem.SetParticles(_particles, activeCount);
        }

        private void SeedParticles(Vector3 anchorPosition)
        {
            // The configured count is only a target; points without open ground are skipped, so
            // fewer particles may be placed.
            int particleCount = _settings.MeadowsFirefliesParticleCount;
            EnsureParticleArray(particleCount);

            int placedCount = 0;
            for (int index = 0; index < particleCount; index++)
            {
                // A failed attempt writes a default particle into the slot at placedCount, but
                // that slot is not counted and the next success overwrites it, so only placed
                // particles reach SetParticles.
                if (!TryCreateParticle(anchorPosition, out _particles[placedCount]))
                    continue;

                placedCount++;
            }

            _particleSystem.SetParticles(_particles, placedCount);
        }

        private void RefreshParticles(Vector3 anchorPosition)
        {
            int particleCount = _settings.MeadowsFirefliesParticleCount;
            EnsureParticleArray(particleCount);
            // GetParticles fills at most the buffer length, so activeCount never exceeds the
            // configured count.
            int activeCount = _particleSystem.GetParticles(_particles);
            // The square of 1.2 times the radius: with a 20 m radius, particles more than 24 m
            // away horizontally are recreated near the player.
            float recreateDistanceSquared = _settings.MeadowsFirefliesRadiusMeters
                * _settings.MeadowsFirefliesRadiusMeters * 1.44f;

            for (int index = 0; index < activeCount; index++)
            {
                if (FireflyShared.HorizontalDistanceSquared(_particles[index].position, anchorPosition)
                    <= recreateDistanceSquared)
                {
                    continue;
                }

                // If no ground is found, the distant particle is kept as it is and retried on the
                // next refresh.
                if (TryCreateParticle(anchorPosition, out ParticleSystem.Particle refreshed))
                    _particles[index] = refreshed;
            }

            // Slots after the surviving particles are refilled up to the configured count,
            // compacting failures the same way SeedParticles does.
            int writtenCount = activeCount;
            for (int index = activeCount; index < particleCount; index++)
            {
                if (!TryCreateParticle(anchorPosition, out _particles[writtenCount]))
                    continue;

                writtenCount++;
            }

            _particleSystem.SetParticles(_particles, writtenCount);
        }

        private bool TryCreateParticle(Vector3 anchorPosition, out ParticleSystem.Particle particle)
        {
            particle = default;
            for (int attempt = 0; attempt < MaximumSpawnAttempts; attempt++)
            {
                // The square root of a uniform number spreads candidates evenly over the disc's
                // area instead of crowding its centre; a random 0.25 lands at half the radius.
                float angle = NextRandom01() * Mathf.PI * 2f;
                float distance = Mathf.Sqrt(NextRandom01()) * _settings.MeadowsFirefliesRadiusMeters;
                Vector3 candidate = new Vector3(
                    anchorPosition.x + Mathf.Cos(angle) * distance,
                    anchorPosition.y,
                    anchorPosition.z + Mathf.Sin(angle) * distance);

                // Candidates start at the player's height, which also serves as the reference for
                // the ground lookup; a failed lookup tries a new random point.
                if (!FireflyShared.TryGetOpenGroundHeight(candidate, anchorPosition.y, out float groundHeight))
                    continue;

                // A random 0.5 gives 0.35 + 0.5 × 2.05 ≈ 1.38 m above the ground found.
                candidate.y = groundHeight + Mathf.Lerp(
                    MinimumParticleHeightMeters,
                    MaximumParticleHeightMeters,
                    NextRandom01());
                particle = CreateParticle(candidate);
                return true;
            }

            return false;
        }

        private ParticleSystem.Particle CreateParticle(Vector3 position)
        {
            // Lifetime lies between 10 and 18 seconds; a random 0.5 gives 14 s.
            float lifetime = Mathf.Lerp(
                ParticleLifetimeMinimumSeconds,
                ParticleLifetimeMaximumSeconds,
                NextRandom01());
            // Brightness is stored in the colour's alpha and scaled by 0.55 to 1, so with the
            // setting at 1 the alpha lies between 0.55 and 1.
            float brightness = _settings.MeadowsFirefliesBrightness * Mathf.Lerp(0.55f, 1f, NextRandom01());
            // Each axis is drawn separately and then scaled by 1.08, giving up to about 0.086 m/s
            // horizontally per axis and -0.027 to 0.038 m/s vertically.
            Vector3 velocity = new Vector3(
                Mathf.Lerp(-ParticleVelocityMaximumMetersPerSecond, ParticleVelocityMaximumMetersPerSecond, NextRandom01()),
                Mathf.Lerp(ParticleRiseMinimumMetersPerSecond, ParticleRiseMaximumMetersPerSecond, NextRandom01()),
                Mathf.Lerp(-ParticleVelocityMaximumMetersPerSecond, ParticleVelocityMaximumMetersPerSecond, NextRandom01()))
                * MotionSpeedScale;
            // One offset in -1..1 shifts green by up to 0.05 and blue by up to 0.1 together; an
            // offset of 1 gives green 0.89 and blue 0.52, clamped to 0..1.
            float colorOffset = NextRandom01() * 2f - 1f;

            return new ParticleSystem.Particle
            {
                position = position,
                velocity = velocity,
                startLifetime = lifetime,
                remainingLifetime = lifetime,
                startSize = Mathf.Lerp(ParticleSizeMinimumMeters, ParticleSizeMaximumMeters, NextRandom01())
                    * _appliedSpriteScale,
                startColor = new Color(
                    FireflyYellow.r,
                    Mathf.Clamp01(FireflyYellow.g + colorOffset * FireflyColorJitterAmount),
                    Mathf.Clamp01(FireflyYellow.b + colorOffset * FireflyColorJitterAmount * 2f),
                    brightness),
                randomSeed = NextRandomUInt()
            };
        }

        private void EnsureParticleArray(int particleCount)
        {
            // The buffer is reallocated only when the configured count changes, which also drops
            // whatever particles it held.
            if (_particles == null || _particles.Length != particleCount)
                _particles = new ParticleSystem.Particle[particleCount];
        }

        private float NextRandom01()
        {
            // Keeps the low 24 bits and divides by 2^24 - 1, so results cover 0 to 1 inclusive,
            // with 0xFFFFFF mapping to exactly 1.
            return (NextRandomUInt() & 0x00FFFFFFu) / 16777215f;
        }

        private uint NextRandomUInt()
        {
            // A standard 32-bit xorshift step: a nonzero state never becomes zero, so the sequence
            // never stalls.
            unchecked
            {
                uint value = _randomState;
                value ^= value << 13;
                value ^= value >> 17;
                value ^= value << 5;
                _randomState = value;
                return value;
            }
        }

        private void LogError(string context, Exception exception)
        {
            _errorLimiter.LogError(context, exception);
        }

        private static void DestroyUnityObject(UnityEngine.Object unityObject)
        {
            // Unity's overloaded null check also skips objects that have already been destroyed.
            if (unityObject != null)
                UnityEngine.Object.Destroy(unityObject);
        }
    }
}
