/*
 * Drives a swarm of orange fireflies around the local player at night in the Plains biome, using
 * one particle system that the code fills by hand. Tick runs every frame and advances a visibility
 * fade. Once per second it asks ShouldRender whether to show the swarm, fade it out or stop it,
 * and builds the particle resources on demand through EnsureResources. Every two seconds it moves
 * the drift anchors and replaces or adds particles around them. The particle system never emits on
 * its own: SeedSwarm and RefreshParticles write particles into it directly with SetParticles. All
 * randomness comes from one xorshift state owned by the instance, and Dispose destroys the Unity
 * objects and turns later Tick calls into no-ops.
 */
using BepInEx.Logging;
using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace CloudShadows
{
    /// <summary>
    /// Owns a hidden root GameObject with its particle system, a cloned material and possibly a
    /// sprite texture. Callers must call Tick regularly and Dispose once at the end.
    /// </summary>
    internal sealed class PlainsFirefliesEffect : IDisposable
    {
        /// <summary>
        /// Ticks closer together than this reuse the last decision, so the state checks run at most
        /// once per second.
        /// </summary>
        private const float StateCheckIntervalSeconds = 1f;
        /// <summary>
        /// Anchors move and particles are replaced or added only on this cadence. Between refreshes
        /// the particles drift on their own velocities.
        /// </summary>
        private const float ParticleRefreshIntervalSeconds = 2f;
        private const float ShelterFadeDurationSeconds = 1.5f;
        /// <summary>
        /// Each particle is placed between these heights above the ground height found under its
        /// spot, so it ends up 0.3 to 2.8 m above it.
        /// </summary>
        private const float MinimumParticleHeightMeters = 0.3f;
        private const float MaximumParticleHeightMeters = 2.8f;
        /// <summary>
        /// Base particle sizes. Both are multiplied by the clamped sprite scale, so at a scale of 4
        /// they become 0.06 to 0.104 m.
        /// </summary>
        private const float ParticleSizeMinimumMeters = 0.015f;
        private const float ParticleSizeMaximumMeters = 0.026f;
        private const float MinimumSpriteScale = 1f;
        private const float MaximumSpriteScale = 6f;
        private const string SpriteName = "Valheim Visual Enhanced Plains Firefly Sprite";
        private const float ParticleLifetimeMinimumSeconds = 18f;
        private const float ParticleLifetimeMaximumSeconds = 28f;
        private const float ParticleVelocityMaximumMetersPerSecond = 0.09f;
        /// <summary>
        /// The per-particle vertical drift may be slightly negative, so some fireflies sink while
        /// others rise.
        /// </summary>
        private const float ParticleRiseMinimumMetersPerSecond = -0.03f;
        private const float ParticleRiseMaximumMetersPerSecond = 0.05f;
        /// <summary>
        /// Range for the velocity-over-lifetime module, an upward drift added on top of each
        /// particle's own velocity.
        /// </summary>
        private const float AmbientRiseMinimumMetersPerSecond = 0.005f;
        private const float AmbientRiseMaximumMetersPerSecond = 0.018f;
        /// <summary>
        /// Particles spawn inside a disk of this radius around their anchor.
        /// </summary>
        private const float ClusterRadiusMeters = 1.5f;
        /// <summary>
        /// A particle farther than this horizontally from its nearest anchor counts as a stray and
        /// is replaced at the next refresh.
        /// </summary>
        private const float StrayDistanceMeters = 12f;
        private const float AnchorSpeedMinimumMetersPerSecond = 0.2f;
        private const float AnchorSpeedMaximumMetersPerSecond = 0.4f;
        private const float AnchorLifeMinimumSeconds = 34f;
        private const float AnchorLifeMaximumSeconds = 56f;
        private const float AnchorTurnRateMaximumRadiansPerSecond = 0.06f;
        private const float AnchorTurnRateWalkPerSecond = 0.015f;
        /// <summary>
        /// New anchors spawn between these fractions of the configured radius from the player. For
        /// a radius of 20 m that is 5 to 12 m away.
        /// </summary>
        private const float AnchorSpawnMinimumFraction = 0.25f;
        private const float AnchorSpawnMaximumFraction = 0.6f;
        /// <summary>
        /// Past this fraction of the radius an anchor is steered back toward the player. Past the
        /// abandon fraction it is replaced instead. For a radius of 20 m these distances are 14.4 m
        /// and 27 m.
        /// </summary>
        private const float AnchorReturnFraction = 0.72f;
        private const float AnchorAbandonFraction = 1.35f;
        /// <summary>
        /// Used both for anchor placement and for particle placement. A spot is rejected when the
        /// ground-height lookup fails.
        /// </summary>
        private const int MaximumSpawnAttempts = 3;
        /// <summary>
        /// Fixed starting state, so every new instance draws the same random sequence.
        /// </summary>
        private const uint InitialRandomState = 625341585u;
        // Independent per-firefly color variation, applied once at spawn.
        private const float FireflyColorJitterAmount = 0.06f;
        private static readonly Color FireflyOrange = new Color(1f, 0.56f, 0.26f, 1f);

        private readonly CloudShadowsErrorLimiter _errorLimiter;
        private readonly CloudShadowsConfig _settings;
        private readonly WinterSeasonState _winterSeason;
        /// <summary>
        /// Handles the shelter, weather and winter fade-out through the three callbacks passed in
        /// the constructor.
        /// </summary>
        private readonly FireflyVisibilityFade _fade;

        private GameObject _root;
        private ParticleSystem _particleSystem;
        private ParticleSystemRenderer _particleRenderer;
        private Material _material;
        /// <summary>
        /// Holds what ReadNativeSprite reported for the cloned material. Its Texture is what
        /// TryCaptureNativeSprite writes out.
        /// </summary>
        private FireflyShared.NativeSpriteReference _nativeSprite;
        private FireflyShared.FireflySpriteState _sprite;
        private FireflySpriteMode _appliedSpriteMode;
        /// <summary>
        /// Scratch buffer sized to the configured particle count. GetParticles reads into it and
        /// SetParticles writes from it.
        /// </summary>
        private ParticleSystem.Particle[] _particles;
        /// <summary>
        /// Starts empty rather than null, so the Length checks in SyncAnchorCount and
        /// TryCreateParticleAtAnchor work before the first seeding.
        /// </summary>
        private SwarmAnchor[] _anchors = new SwarmAnchor[0];
        private int _lastPlacedParticleCount;
        private bool _active;
        private bool _resourceFailureWasLogged;
        private bool _disposed;
        private float _nextStateCheckTime;
        private float _nextParticleRefreshTime;
        private float _lastAnchorAdvanceTime;
        /// <summary>
        /// Compared against the settings revision on each active state check. A mismatch reseeds
        /// the whole swarm.
        /// </summary>
        private int _lastAppliedPlainsRevision = -1;
        private uint _randomState = InitialRandomState;
        private bool _wetWeather;
        /// <summary>
        /// The scale the current sprite and start size were built for. New particles multiply their
        /// size by it.
        /// </summary>
        private float _appliedSpriteScale = MinimumSpriteScale;
        private string _stateReason = "waiting for a world";

        internal PlainsFirefliesEffect(
            ManualLogSource logger,
            CloudShadowsConfig settings,
            WinterSeasonState winterSeason)
        {
            _settings = settings ?? throw new ArgumentNullException("settings");
            _winterSeason = winterSeason ?? throw new ArgumentNullException("winterSeason");
            _errorLimiter = new CloudShadowsErrorLimiter(logger ?? throw new ArgumentNullException("logger"));
            // The fade gets a material visibility setter, a per-particle alpha scaler, Deactivate
            // and the fade duration.
            _fade = new FireflyVisibilityFade(
                visibility => FireflyShared.ApplyMaterialVisibility(_material, visibility),
                ApplyParticleAlphaScale,
                Deactivate,
                ShelterFadeDurationSeconds);
        }

        /// <summary>
        /// Reports the current state. ResourcesReady needs a texture on the applied sprite, not
        /// just a built particle system, and the placed count reads 0 whenever the swarm is
        /// inactive.
        /// </summary>
        internal PlainsFirefliesSnapshot CreateSnapshot()
        {
            float effectiveSpriteScale = ResolveSpriteScale();
            return new PlainsFirefliesSnapshot
            {
                ResourcesReady = _particleSystem != null
                    && _material != null
                    && _sprite != null
                    && _sprite.AppliedTexture != null,
                Active = _active,
                Enabled = _settings.PlainsFirefliesEnabled,
                ParticleCount = _settings.PlainsFirefliesParticleCount,
                SwarmCount = _settings.PlainsFirefliesSwarmCount,
                RadiusMeters = _settings.PlainsFirefliesRadiusMeters,
                Brightness = _settings.PlainsFirefliesBrightness,
                Sprite = _appliedSpriteMode,
                SpriteScale = effectiveSpriteScale,
                SpriteDescription = _sprite == null ? "resources not created" : _sprite.Description,
                NativeShaderName = _nativeSprite == null ? "resources not created" : _nativeSprite.ShaderName,
                StartSizeMinimumMeters = ParticleSizeMinimumMeters * effectiveSpriteScale,
                StartSizeMaximumMeters = ParticleSizeMaximumMeters * effectiveSpriteScale,
                Tint = FireflyOrange,
                AutoDisableUnderRoof = _settings.AutoDisableMeadowsFirefliesUnderRoof,
                WetWeather = _wetWeather,
                PlacedParticleCount = _active ? _lastPlacedParticleCount : 0,
                StateReason = _stateReason
            };
        }

        /// <summary>
        /// Each call first lets the fade step with the current active flag. The real checks run
        /// only when the one-second state timer has expired. Any exception is logged through the
        /// limiter and the swarm is deactivated, so a failing frame never leaves half-placed
        /// particles showing.
        /// </summary>
        internal void Tick()
        {
            if (_disposed) return;

            try
            {
                // Unscaled time keeps the timers running when the game's time scale changes.
                float currentTime = Time.unscaledTime;
                _fade.Update(currentTime, _active);
                if (currentTime < _nextStateCheckTime) return;
                _nextStateCheckTime = currentTime + StateCheckIntervalSeconds;

                bool shouldFadeOut;
                Vector3 anchorPosition;
                string stateReason;
                if (!ShouldRender(out anchorPosition, out stateReason, out shouldFadeOut))
                {
                    _stateReason = stateReason;
                    // Weather, winter and shelter fade the swarm out. Other reasons, such as
                    // daytime, leaving the Plains or the setting being off, hide it immediately.
                    if (shouldFadeOut) _fade.BeginFadeOut(currentTime, _active);
                    else Deactivate();
                    return;
                }

                // Rendering is allowed again, so any fade-out in progress is stopped before the
                // swarm is shown.
                _fade.Cancel(currentTime);
                if (!EnsureResources())
                {
                    _stateReason = "particle resources are unavailable";
                    Deactivate();
                    return;
                }

                RefreshSpriteIfRequested();
                _stateReason = "active";
                // The first activation seeds anchors and particles itself, so this tick ends there
                // without a refresh.
                if (!_active)
                {
                    Activate(anchorPosition, currentTime);
                    return;
                }

                SyncAnchorCount();

                // A changed revision rebuilds every anchor and particle at once instead of waiting
                // for the refresh cadence.
                if (_lastAppliedPlainsRevision != _settings.PlainsFirefliesRevision)
                {
                    SeedSwarm(anchorPosition);
                    _lastAppliedPlainsRevision = _settings.PlainsFirefliesRevision;
                    _nextParticleRefreshTime = currentTime + ParticleRefreshIntervalSeconds;
                }
                else if (currentTime >= _nextParticleRefreshTime)
                {
                    // A zero timestamp counts as unset and advances by one interval. Otherwise the
                    // gap is capped at 10 s, so after a long pause anchors do not jump far in one
                    // step.
                    float elapsedSeconds = _lastAnchorAdvanceTime == 0f
                        ? ParticleRefreshIntervalSeconds
                        : Mathf.Clamp(currentTime - _lastAnchorAdvanceTime, 0f, ParticleRefreshIntervalSeconds * 5f);
                    _lastAnchorAdvanceTime = currentTime;
                    AdvanceAnchors(anchorPosition, elapsedSeconds);
                    RefreshParticles(anchorPosition);
                    _nextParticleRefreshTime = currentTime + ParticleRefreshIntervalSeconds;
                }
            }
            catch (Exception error)
            {
                _stateReason = "an exception prevented the firefly update";
                LogError("Plains fireflies update failed", error);
                Deactivate();
            }
        }

        /// <summary>
        /// Runs only once. The finally block drops every reference even if destroying an object
        /// throws, and the disposed flag turns later Tick calls into no-ops.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            _active = false;
            _particles = null;
            _anchors = new SwarmAnchor[0];

            try
            {
                if (_root != null) _root.SetActive(false);
                DestroyUnityObject(_root);
                DestroyUnityObject(_material);
                // Only the sprite's OwnedTexture is destroyed. The AppliedTexture is not destroyed
                // here.
                DestroyUnityObject(_sprite != null ? _sprite.OwnedTexture : null);
            }
            catch (Exception error)
            {
                LogError("Plains fireflies cleanup failed", error);
            }
            finally
            {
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

        /// <summary>
        /// Limits the configured scale to the range 1 to 6. For example, a setting of 10 gives 6.
        /// </summary>
        private float ResolveSpriteScale()
        {
            return Mathf.Clamp(_settings.PlainsFirefliesSpriteScale, MinimumSpriteScale, MaximumSpriteScale);
        }

        /// <summary>
        /// Rebuilds the sprite only when the requested mode or the clamped scale differs from the
        /// applied values. It needs all three resources to exist already.
        /// </summary>
        private void RefreshSpriteIfRequested()
        {
            if (_material == null || _nativeSprite == null || _sprite == null) return;
            FireflySpriteMode requestedMode = _settings.PlainsFirefliesSprite;
            float requestedScale = ResolveSpriteScale();
            if (requestedMode == _appliedSpriteMode && requestedScale == _appliedSpriteScale) return;

            FireflyShared.FireflySpriteState previousSprite = _sprite;
            FireflyShared.FireflySpriteState nextSprite = FireflyShared.CreateSprite(
                requestedMode,
                _material,
                _nativeSprite,
                SpriteName);
            // The new sprite has no texture to draw, so its own texture is discarded and the old
            // sprite stays in use. The requested values are still recorded, so the same request
            // does not rebuild and log again every second.
            if (nextSprite.AppliedTexture == null)
            {
                DestroyUnityObject(nextSprite.OwnedTexture);
                _appliedSpriteMode = requestedMode;
                _appliedSpriteScale = requestedScale;
                _errorLimiter.LogError(
                    "Plains fireflies kept their previous sprite",
                    "the requested sprite mode found no texture to draw");
                return;
            }

            // Swaps to the new sprite before destroying the previous owned texture, so the
            // material never points at a destroyed sprite.
            _sprite = nextSprite;
            _appliedSpriteMode = requestedMode;
            _appliedSpriteScale = requestedScale;
            if (_particleSystem != null)
            {
                ParticleSystem.MainModule main = _particleSystem.main;
                // Only the system's default start size changes here. Particles placed by this code
                // carry their own size, taken from _appliedSpriteScale when they are created.
                main.startSize = ParticleSizeMaximumMeters * requestedScale;
            }
            DestroyUnityObject(previousSprite != null ? previousSprite.OwnedTexture : null);
        }

        /// <summary>
        /// Returns null when no resources exist yet. Otherwise it returns whatever TryCaptureToPng
        /// returns for the native texture.
        /// </summary>
        internal string TryCaptureNativeSprite(string path)
        {
            return _nativeSprite == null
                ? null
                : FireflyShared.TryCaptureToPng(_nativeSprite.Texture, path);
        }

        /// <summary>
        /// Checks run in a fixed order: the setting, then the player, environment and camera, then
        /// night, biome, wet weather, both winter flags and finally shelter. The first failing
        /// check supplies the reason and decides between fading and stopping. On success the anchor
        /// position is the player's position.
        /// </summary>
        private bool ShouldRender(out Vector3 anchorPosition, out string stateReason, out bool shouldFadeOut)
        {
            anchorPosition = Vector3.zero;
            stateReason = null;
            shouldFadeOut = false;

            if (!_settings.PlainsFirefliesEnabled)
            {
                stateReason = "disabled by Plains Fireflies.Enabled";
                return false;
            }

            Player player = Player.m_localPlayer;
            EnvMan environment = EnvMan.instance;
            Camera mainCamera = Camera.main;
            if (player == null || environment == null || mainCamera == null)
            {
                stateReason = "waiting for the local player, environment, or main camera";
                return false;
            }

            // Read before the night check, so the snapshot shows wet weather during the day as
            // well.
            _wetWeather = EnvMan.IsWet();
            if (!EnvMan.IsNight())
            {
                stateReason = "inactive outside nighttime";
                return false;
            }
            if (player.GetCurrentBiome() != Heightmap.Biome.Plains)
            {
                stateReason = "inactive outside the Plains";
                return false;
            }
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
            // Being sheltered or indoors fades the swarm only while the roof setting is on.
            if ((player.InShelter() || player.InInterior()) &&
                _settings.AutoDisableMeadowsFirefliesUnderRoof)
            {
                stateReason = "fading out under shelter or indoors";
                shouldFadeOut = true;
                return false;
            }

            anchorPosition = player.transform.position;
            return true;
        }

        /// <summary>
        /// Returns at once when every resource already exists. Otherwise it builds all of them into
        /// locals and copies them into the fields only after every step succeeds, so a failure
        /// never leaves a partial set behind.
        /// </summary>
        private bool EnsureResources()
        {
            if (_particleSystem != null
                && _particleRenderer != null
                && _material != null
                && _sprite != null
                && _sprite.AppliedTexture != null)
            {
                return true;
            }

            GameObject createdRoot = null;
            Material material = null;
            FireflyShared.NativeSpriteReference nativeSprite = null;
            FireflyShared.FireflySpriteState sprite = null;
            try
            {
                Material thistleMaterial = FireflyShared.FindNativeFireflyMaterial();
                if (thistleMaterial == null)
                {
                    // Without a source material there is nothing to clone, so creation goes to the
                    // catch block and is retried on a later state check.
                    throw new InvalidOperationException("could not find an existing Thistle particle material in ZNetScene");
                }

                material = new Material(thistleMaterial);
                material.name = "Valheim Visual Enhanced Plains Firefly Material";
                material.hideFlags = HideFlags.HideAndDontSave;
                nativeSprite = FireflyShared.ReadNativeSprite(material);
                FireflySpriteMode spriteMode = _settings.PlainsFirefliesSprite;
                sprite = FireflyShared.CreateSprite(spriteMode, material, nativeSprite, SpriteName);
                if (sprite.AppliedTexture == null)
                {
                    throw new InvalidOperationException("the cloned Thistle particle material exposes no sprite texture");
                }
                if (material.HasProperty("_Color")) material.SetColor("_Color", Color.white);

                createdRoot = new GameObject("Valheim Visual Enhanced Plains Fireflies");
                createdRoot.hideFlags = HideFlags.HideAndDontSave;
                // The root stays inactive until Activate, so nothing draws before particles are
                // seeded.
                createdRoot.SetActive(false);

                ParticleSystem particleSystem = createdRoot.AddComponent<ParticleSystem>();
                ParticleSystemRenderer renderer = createdRoot.GetComponent<ParticleSystemRenderer>();
                float spriteScale = ResolveSpriteScale();
                ConfigureParticleSystem(particleSystem, renderer, material, spriteScale);

                _root = createdRoot;
                _particleSystem = particleSystem;
                _particleRenderer = renderer;
                _material = material;
                _nativeSprite = nativeSprite;
                _sprite = sprite;
                _appliedSpriteMode = spriteMode;
                _appliedSpriteScale = spriteScale;
                // Resources start fully visible. The fade lowers the visibility later through its
                // callback.
                FireflyShared.ApplyMaterialVisibility(_material, 1f);
                _resourceFailureWasLogged = false;
                // These locals are cleared once the fields own the objects, so the catch block
                // only destroys objects that were never handed over.
                createdRoot = null;
                material = null;
                sprite = null;
                return true;
            }
            catch (Exception error)
            {
                DestroyUnityObject(createdRoot);
                DestroyUnityObject(material);
                DestroyUnityObject(sprite != null ? sprite.OwnedTexture : null);
                // Creation is retried on every state check while rendering is allowed. The error
                // is logged once until a later success resets the flag.
                if (!_resourceFailureWasLogged)
                {
                    LogError("Plains fireflies resources could not be created", error);
                    _resourceFailureWasLogged = true;
                }
                return false;
            }
        }

        /// <summary>
        /// Sets the particle system up to be fed by hand. It does not loop, does not play on wake,
        /// has emission and shape turned off and simulates in world space, so placed particles stay
        /// put when the root moves.
        /// </summary>
        private static void ConfigureParticleSystem(
            ParticleSystem particleSystem,
            ParticleSystemRenderer particleRenderer,
            Material material,
            float spriteScale)
        {
            ParticleSystem.MainModule main = particleSystem.main;
            main.loop = false;
            main.playOnAwake = false;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 64;
            // A default only. Each placed particle sets its own lifetime of 18 to 28 s.
            main.startLifetime = ParticleLifetimeMaximumSeconds;
            main.startSpeed = 0f;
            main.startSize = ParticleSizeMaximumMeters * spriteScale;
            main.startColor = Color.white;

            ParticleSystem.EmissionModule emission = particleSystem.emission;
            emission.enabled = false;

            ParticleSystem.ShapeModule shape = particleSystem.shape;
            shape.enabled = false;

            ParticleSystem.ColorOverLifetimeModule color = particleSystem.colorOverLifetime;
            color.enabled = true;
            // Each particle picks a color-over-lifetime curve between the two brightness
            // gradients. This multiplies its own orange start color and alpha.
            color.color = new ParticleSystem.MinMaxGradient(
                FireflyShared.CreateBrightnessGradient(false),
                FireflyShared.CreateBrightnessGradient(true));

            ParticleSystem.VelocityOverLifetimeModule velocity = particleSystem.velocityOverLifetime;
            velocity.enabled = true;
            velocity.space = ParticleSystemSimulationSpace.World;
            velocity.x = new ParticleSystem.MinMaxCurve(0f, 0f);
            velocity.y = new ParticleSystem.MinMaxCurve(
                AmbientRiseMinimumMetersPerSecond,
                AmbientRiseMaximumMetersPerSecond);
            velocity.z = new ParticleSystem.MinMaxCurve(0f, 0f);

            particleRenderer.renderMode = ParticleSystemRenderMode.Billboard;
            particleRenderer.sharedMaterial = material;
            particleRenderer.shadowCastingMode = ShadowCastingMode.Off;
            particleRenderer.receiveShadows = false;
            particleRenderer.allowRoll = false;
        }

        /// <summary>
        /// The particle system is cleared before seeding, so leftovers from an earlier activation
        /// cannot mix with the new swarm. The revision and refresh timer are then set as if a
        /// reseed had just run.
        /// </summary>
        private void Activate(Vector3 anchorPosition, float currentTime)
        {
            _fade.Cancel(currentTime);
            _root.SetActive(true);
            _particleSystem.Clear(true);
            _lastAnchorAdvanceTime = currentTime;
            SeedSwarm(anchorPosition);
            _particleSystem.Play(true);
            _active = true;
            _lastAppliedPlainsRevision = _settings.PlainsFirefliesRevision;
            _nextParticleRefreshTime = currentTime + ParticleRefreshIntervalSeconds;
        }

        /// <summary>
        /// Does nothing when already inactive. This matters because the fade also calls it when it
        /// completes. The fade is reset and the particles are cleared before the root is hidden.
        /// </summary>
        private void Deactivate()
        {
            if (!_active) return;
            _fade.Restart();
            _active = false;
            _lastPlacedParticleCount = 0;
            _particleSystem?.Clear(true);
            if (_root != null) _root.SetActive(false);
        }

        /// <summary>
        /// Multiplies the alpha of the living particles in place, up to the buffer's length. It
        /// does nothing before the buffer or the system exists.
        /// </summary>
        private void ApplyParticleAlphaScale(float alphaMultiplier)
        {
            if (_particles == null || _particleSystem == null) return;
            int alive = _particleSystem.GetParticles(_particles);
            for (int index = 0; index < alive; index++)
            {
                Color color = _particles[index].startColor;
                color.a *= alphaMultiplier;
                _particles[index].startColor = color;
            }
            _particleSystem.SetParticles(_particles, alive);
        }

        /// <summary>
        /// Keeps between 1 and 8 anchors. When the count grows, existing anchors are kept and new
        /// ones are appended. When it shrinks, the tail anchors are dropped.
        /// </summary>
        private void SyncAnchorCount()
        {
            int desired = Mathf.Clamp(_settings.PlainsFirefliesSwarmCount, 1, 8);
            if (_anchors.Length == desired) return;

            SwarmAnchor[] resized = new SwarmAnchor[desired];
            Array.Copy(_anchors, resized, Mathf.Min(_anchors.Length, desired));
            for (int index = _anchors.Length; index < desired; index++)
            {
                resized[index] = CreateAnchor(index);
            }
            _anchors = resized;
        }

        /// <summary>
        /// Replaces every anchor with a fresh one, then deals particles to the anchors in turn.
        /// With 3 anchors, particles 0, 3, 6 and so on go to anchor 0. Placement failures are
        /// skipped, so the swarm may hold fewer particles than configured.
        /// </summary>
        private void SeedSwarm(Vector3 anchorPosition)
        {
            SyncAnchorCount();
            for (int index = 0; index < _anchors.Length; index++)
            {
                _anchors[index] = CreateAnchor(index);
            }

            int targetCount = _settings.PlainsFirefliesParticleCount;
            EnsureParticleArray(targetCount);
            int placed = 0;
            for (int index = 0; index < targetCount; index++)
            {
                ParticleSystem.Particle particle;
                // The anchor count is at least 1 after SyncAnchorCount, so this modulo never
                // divides by zero.
                if (TryCreateParticleAtAnchor(index % _anchors.Length, out particle))
                {
                    _particles[placed] = particle;
                    placed++;
                }
            }

            _lastPlacedParticleCount = placed;
            _particleSystem.SetParticles(_particles, placed);
        }

        // A drift anchor somewhere around the player, with its own random heading,
        // speed, turn rate and lifetime.
        private SwarmAnchor CreateAnchor(int index)
        {
            // With no local player, anchors spawn around the world origin.
            Vector3 player = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero;
            float room = _settings.PlainsFirefliesRadiusMeters;
            for (int attempt = 0; attempt < MaximumSpawnAttempts; attempt++)
            {
                float angle = NextRandom01() * Mathf.PI * 2f;
                float distance = Mathf.Lerp(room * AnchorSpawnMinimumFraction, room * AnchorSpawnMaximumFraction, NextRandom01());
                Vector3 candidate = new Vector3(
                    player.x + Mathf.Cos(angle) * distance,
                    player.y,
                    player.z + Mathf.Sin(angle) * distance);
                float height;
                if (!FireflyShared.TryGetOpenGroundHeight(candidate, player.y, out height)) continue;

                float heading = NextRandom01() * Mathf.PI * 2f;
                float speed = Mathf.Lerp(AnchorSpeedMinimumMetersPerSecond, AnchorSpeedMaximumMetersPerSecond, NextRandom01());
                // The initial turn rate is kept within 70% of the maximum, that is ±0.042 rad/s,
                // which leaves room for the random walk in AdvanceAnchors.
                float turnRate = (NextRandom01() * 2f - 1f) * AnchorTurnRateMaximumRadiansPerSecond * 0.7f;
                return new SwarmAnchor
                {
                    Position = new Vector3(candidate.x, height, candidate.z),
                    Velocity = new Vector3(Mathf.Cos(heading) * speed, 0f, Mathf.Sin(heading) * speed),
                    SpeedMetersPerSecond = speed,
                    TurnRateRadiansPerSecond = turnRate,
                    AgeSeconds = 0f,
                    LifeSeconds = Mathf.Lerp(AnchorLifeMinimumSeconds, AnchorLifeMaximumSeconds, NextRandom01())
                };
            }

            // After three failed ground lookups the anchor starts at the player's position,
            // drifting along +x at the minimum speed with no turn and the shortest life.
            float fallbackSpeed = AnchorSpeedMinimumMetersPerSecond;
            return new SwarmAnchor
            {
                Position = player,
                Velocity = new Vector3(fallbackSpeed, 0f, 0f),
                SpeedMetersPerSecond = fallbackSpeed,
                TurnRateRadiansPerSecond = 0f,
                AgeSeconds = 0f,
                LifeSeconds = AnchorLifeMinimumSeconds
            };
        }

        // Ages every drift anchor, wanders its heading by a slow random turn, and
        // retires any anchor that has outlived its life or wandered past the leash;
        // a retired anchor takes its place at a fresh spawn point.
        private void AdvanceAnchors(Vector3 playerPosition, float elapsedSeconds)
        {
            // A non-positive step leaves every anchor untouched, including its age.
            if (elapsedSeconds <= 0f) return;
            float radius = _settings.PlainsFirefliesRadiusMeters;
            float returnDistance = radius * AnchorReturnFraction;
            // The width of the steering band. It is floored so the weight division below never
            // divides by zero on a zero radius.
            float returnBand = Mathf.Max(radius - returnDistance, 0.001f);
            float abandonDistance = radius * AnchorAbandonFraction;

            for (int index = 0; index < _anchors.Length; index++)
            {
                // SwarmAnchor is a struct, so this is a copy. Every path that changes it must
                // write it back to the array, as the last line of the loop does.
                SwarmAnchor anchor = _anchors[index];
                anchor.AgeSeconds += elapsedSeconds;
                if (anchor.AgeSeconds >= anchor.LifeSeconds)
                {
                    _anchors[index] = CreateAnchor(index);
                    continue;
                }

                // Each anchor keeps its own drift persona by its own random draw,
                // so the swarm does not march in one shared direction.
                anchor.TurnRateRadiansPerSecond = Mathf.Clamp(
                    anchor.TurnRateRadiansPerSecond + (NextRandom01() * 2f - 1f) * AnchorTurnRateWalkPerSecond * elapsedSeconds,
                    -AnchorTurnRateMaximumRadiansPerSecond,
                    AnchorTurnRateMaximumRadiansPerSecond);

                Vector3 heading = anchor.Velocity;
                heading.y = 0f;
                // A zero horizontal velocity has no direction to rotate, so a random heading is
                // drawn instead.
                if (heading.sqrMagnitude <= 0.000001f)
                {
                    float reseed = NextRandom01() * Mathf.PI * 2f;
                    heading = new Vector3(Mathf.Cos(reseed), 0f, Mathf.Sin(reseed));
                }
                else
                {
                    heading.Normalize();
                }

                float turn = anchor.TurnRateRadiansPerSecond * elapsedSeconds;
                float turnCos = Mathf.Cos(turn);
                float turnSin = Mathf.Sin(turn);
                // Rotates the unit heading in the XZ plane by the turn angle. The anchor's speed
                // is applied only afterward.
                heading = new Vector3(
                    heading.x * turnCos - heading.z * turnSin,
                    0f,
                    heading.x * turnSin + heading.z * turnCos);
                Vector3 velocity = heading * anchor.SpeedMetersPerSecond;
                Vector3 next = anchor.Position + velocity * elapsedSeconds;
                float nextDistance = Mathf.Sqrt(FireflyShared.HorizontalDistanceSquared(next, playerPosition));

                if (nextDistance > abandonDistance)
                {
                    _anchors[index] = CreateAnchor(index);
                    continue;
                }

                Vector3 steeredVelocity = velocity;
                // The weight rises linearly from 0 at the return distance to 1 at the radius. With
                // a radius of 20 m, a next distance of 17.2 m gives (17.2 − 14.4) / 5.6 = 0.5.
                float headBackWeight = nextDistance > returnDistance
                    ? Mathf.Clamp01((nextDistance - returnDistance) / returnBand)
                    : 0f;
                if (headBackWeight > 0f)
                {
                    // The nearer an anchor has wandered to the leash, the more
                    // strongly its drift is blended back toward the player.
                    Vector3 towardPlayer = playerPosition - next;
                    towardPlayer.y = 0f;
                    if (towardPlayer.sqrMagnitude > 0.000001f)
                    {
                        // Blends the drift with a push toward the player, then renormalizes, so
                        // steering changes only the direction, never the speed.
                        steeredVelocity = Vector3.Lerp(
                            velocity,
                            towardPlayer.normalized * anchor.SpeedMetersPerSecond,
                            headBackWeight)
                            .normalized * anchor.SpeedMetersPerSecond;
                        next = anchor.Position + steeredVelocity * elapsedSeconds;
                    }
                }

                anchor.Velocity = steeredVelocity;

                float nextHeight;
                // On a failed ground lookup the anchor stays where it is but turns around, and its
                // turn rate flips sign for the next step.
                if (!FireflyShared.TryGetOpenGroundHeight(next, anchor.Position.y, out nextHeight))
                {
                    // Reflect off rough ground rather than leaving the anchor adrift in mid-air.
                    anchor.Velocity = -anchor.Velocity;
                    anchor.TurnRateRadiansPerSecond = -anchor.TurnRateRadiansPerSecond;
                }
                else
                {
                    anchor.Position = new Vector3(next.x, nextHeight, next.z);
                }
                _anchors[index] = anchor;
            }
        }

        /// <summary>
        /// Reads back the living particles and replaces any that have roamed too far. It then adds
        /// particles, dealt to the anchors in turn, until the configured count is reached.
        /// SetParticles then makes the buffer contents the whole live set.
        /// </summary>
        private void RefreshParticles(Vector3 anchorPosition)
        {
            int targetCount = _settings.PlainsFirefliesParticleCount;
            EnsureParticleArray(targetCount);
            if (_anchors.Length == 0) return;

            // GetParticles fills at most the buffer's length, so after the count setting shrinks,
            // only that many particles are read back and kept.
            int alive = _particleSystem.GetParticles(_particles);
            float radius = _settings.PlainsFirefliesRadiusMeters;
            // A member is replaced once it roams past 1.2r from the player or
            // strays too far from its own cluster's anchor.
            float hardLeashSquared = radius * radius * 1.44f;
            const float strayDistanceSquared = StrayDistanceMeters * StrayDistanceMeters;

            for (int index = 0; index < alive; index++)
            {
                int clusterIndex = NearestAnchorIndex(_particles[index].position);
                if (clusterIndex < 0) break;

                bool outsideLeash = FireflyShared.HorizontalDistanceSquared(_particles[index].position, anchorPosition) > hardLeashSquared;
                bool offCluster = FireflyShared.HorizontalDistanceSquared(_particles[index].position, _anchors[clusterIndex].Position) > strayDistanceSquared;
                if (!outsideLeash && !offCluster) continue;

                ParticleSystem.Particle replacement;
                // If no replacement spot is found, the stray particle is left where it is until a
                // later refresh.
                if (TryCreateParticleAtAnchor(clusterIndex, out replacement))
                {
                    _particles[index] = replacement;
                }
            }

            int placed = alive;
            for (int index = alive; index < targetCount; index++)
            {
                ParticleSystem.Particle particle;
                if (TryCreateParticleAtAnchor(index % _anchors.Length, out particle))
                {
                    _particles[placed] = particle;
                    placed++;
                }
            }

            _lastPlacedParticleCount = placed;
            _particleSystem.SetParticles(_particles, placed);
        }

        // The cluster a member belongs to is its nearest drift anchor.
        private int NearestAnchorIndex(Vector3 position)
        {
            int nearestIndex = -1;
            float nearestDistanceSquared = float.PositiveInfinity;
            for (int index = 0; index < _anchors.Length; index++)
            {
                float distanceSquared = FireflyShared.HorizontalDistanceSquared(position, _anchors[index].Position);
                if (distanceSquared < nearestDistanceSquared)
                {
                    nearestDistanceSquared = distanceSquared;
                    nearestIndex = index;
                }
            }
            return nearestIndex;
        }

        /// <summary>
        /// The index is clamped to a valid anchor. Each try picks a spot in the anchor's 1.5 m disk
        /// and lifts it above the ground found there. It returns false, with a default particle,
        /// after three failed lookups.
        /// </summary>
        private bool TryCreateParticleAtAnchor(int anchorIndex, out ParticleSystem.Particle particle)
        {
            particle = new ParticleSystem.Particle();
            if (_anchors.Length == 0) return false;

            SwarmAnchor anchor = _anchors[Mathf.Clamp(anchorIndex, 0, _anchors.Length - 1)];
            for (int attempt = 0; attempt < MaximumSpawnAttempts; attempt++)
            {
                float angle = NextRandom01() * Mathf.PI * 2f;
                // Taking the square root of a uniform draw spreads spots evenly over the disk's
                // area instead of bunching them at the center.
                float distance = Mathf.Sqrt(NextRandom01()) * ClusterRadiusMeters;
                Vector3 candidate = new Vector3(
                    anchor.Position.x + Mathf.Cos(angle) * distance,
                    anchor.Position.y,
                    anchor.Position.z + Mathf.Sin(angle) * distance);
                float height;
                if (!FireflyShared.TryGetOpenGroundHeight(candidate, anchor.Position.y, out height)) continue;

                candidate.y = height + Mathf.Lerp(MinimumParticleHeightMeters, MaximumParticleHeightMeters, NextRandom01());
                particle = CreateParticle(candidate, anchor);
                return true;
            }

            return false;
        }

        private ParticleSystem.Particle CreateParticle(Vector3 position, SwarmAnchor anchor)
        {
            float lifetime = Mathf.Lerp(
                ParticleLifetimeMinimumSeconds,
                ParticleLifetimeMaximumSeconds,
                NextRandom01());
            // Alpha is the configured brightness times a factor from 0.55 to 1, so at a brightness
            // of 0.8 it ranges from 0.44 to 0.8.
            float alpha = _settings.PlainsFirefliesBrightness * Mathf.Lerp(0.55f, 1f, NextRandom01());
            // Particles inherit the anchor's drift at the moment of spawning, plus up to ±0.09 m/s
            // sideways and −0.03 to 0.05 m/s vertically. Later anchor motion does not carry them
            // along.
            Vector3 velocity = anchor.Velocity + new Vector3(
                Mathf.Lerp(-ParticleVelocityMaximumMetersPerSecond, ParticleVelocityMaximumMetersPerSecond, NextRandom01()),
                Mathf.Lerp(ParticleRiseMinimumMetersPerSecond, ParticleRiseMaximumMetersPerSecond, NextRandom01()),
                Mathf.Lerp(-ParticleVelocityMaximumMetersPerSecond, ParticleVelocityMaximumMetersPerSecond, NextRandom01()));
            // Each firefly varies a touch within the orange family.
            float tintShift = (NextRandom01() * 2f - 1f) * FireflyColorJitterAmount;
            return new ParticleSystem.Particle
            {
                position = position,
                velocity = velocity,
                startLifetime = lifetime,
                remainingLifetime = lifetime,
                startSize = Mathf.Lerp(ParticleSizeMinimumMeters, ParticleSizeMaximumMeters, NextRandom01()) * _appliedSpriteScale,
                startColor = new Color(
                    FireflyOrange.r,
                    Mathf.Clamp01(FireflyOrange.g + tintShift),
                    Mathf.Clamp01(FireflyOrange.b + tintShift * 2f),
                    alpha),
                randomSeed = NextRandomUInt()
            };
        }

        /// <summary>
        /// Reallocates only when the configured count changes, so steady refreshes reuse the same
        /// buffer.
        /// </summary>
        private void EnsureParticleArray(int particleCount)
        {
            if (_particles == null || _particles.Length != particleCount)
            {
                _particles = new ParticleSystem.Particle[particleCount];
            }
        }

        /// <summary>
        /// Keeps the low 24 bits and divides by 2^24 − 1, so both 0 and 1 are possible results.
        /// </summary>
        private float NextRandom01()
        {
            return (NextRandomUInt() & 0x00FFFFFF) / 16777215f;
        }

        /// <summary>
        /// Xorshift with shifts 13, 17 and 5. It advances the shared state on every call, so every
        /// random draw in this class changes the sequence for the rest.
        /// </summary>
        private uint NextRandomUInt()
        {
            uint value = _randomState;
            value ^= value << 13;
            value ^= value >> 17;
            value ^= value << 5;
            _randomState = value;
            return value;
        }

        private void LogError(string context, Exception exception)
        {
            _errorLimiter.LogError(context, exception);
        }

        /// <summary>
        /// Uses Unity's null check, so it skips both missing objects and objects that are already
        /// destroyed.
        /// </summary>
        private static void DestroyUnityObject(UnityEngine.Object unityObject)
        {
            if (unityObject != null) UnityEngine.Object.Destroy(unityObject);
        }

        /// <summary>
        /// Value type, read and written back by index in AdvanceAnchors. Velocity is horizontal,
        /// and its direction is the heading that the turn rate rotates.
        /// </summary>
        private struct SwarmAnchor
        {
            internal Vector3 Position;
            internal Vector3 Velocity;
            internal float SpeedMetersPerSecond;
            internal float TurnRateRadiansPerSecond;
            internal float AgeSeconds;
            internal float LifeSeconds;
        }
    }
}
