/*
 * Shared helpers and a fade controller for a firefly particle effect. FireflyShared finds a
 * particle material on the game's thistle prefabs and reads its texture and tiling, or builds a
 * one-pixel or radial-glow texture, then binds the chosen texture through both _MainTex and
 * _BaseMap style properties. It also describes and captures textures to PNG, sets the material
 * tint alpha, builds the alpha-over-lifetime gradient and raycasts for open ground.
 * FireflyVisibilityFade is driven by the caller's Update calls with a clock value and pushes
 * visibility to the material through callbacks. When the material has no colour property, it
 * scales particle alpha instead.
 */
using System;
using System.IO;
using UnityEngine;

namespace CloudShadows
{
    internal static class FireflyShared
    {
        /// <summary>
        /// Tiling 1,1 with offset 0,0 covers the whole texture once; it is used for generated
        /// sprites and as the default when a material has no _ST vector.
        /// </summary>
        private static readonly Vector4 FullTextureST = new Vector4(1f, 1f, 0f, 0f);

        /// <summary>
        /// The ray starts 60 above the fallback height and travels 120 down; for a fallback of 30
        /// it covers heights from 90 down to −30.
        /// </summary>
        private const float MaximumGroundSearchHeight = 60f;
        private const float GroundSearchDistance = 120f;
        /// <summary>
        /// Glow sprite layout: 32 pixels square, a full-strength core out to 0.18 of the radius,
        /// and the alpha falloff exponent and minimum colour channel used in CreateSoftGlowSprite.
        /// </summary>
        private const int SoftGlowSpriteSize = 32;
        private const float SoftGlowCoreRadius = 0.18f;
        private const float SoftGlowFalloffExponent = 2.4f;
        private const float SoftGlowMinimumChannel = 0.55f;

        /// <summary>
        /// Returns null when the scene is not ready; otherwise returns the first material found on
        /// the exact "Thistle" prefab, then on any prefab whose name contains "thistle" in any
        /// case.
        /// </summary>
        internal static Material FindNativeFireflyMaterial()
        {
            var scene = ZNetScene.instance;
            if (scene == null) return null;

            // Prefer the Thistle prefab's particle material, then any prefab whose name
            // contains "thistle".
            var thistle = FindParticleMaterial(scene.GetPrefab("Thistle"));
            if (thistle != null) return thistle;

            // The first matching prefab in GetPrefabNames order wins; this scan may check the
            // "Thistle" prefab again without effect.
            foreach (string prefabName in scene.GetPrefabNames())
            {
                if (prefabName.IndexOf("thistle", StringComparison.OrdinalIgnoreCase) < 0)
                    continue;
                var material = FindParticleMaterial(scene.GetPrefab(prefabName));
                if (material != null) return material;
            }
            return null;
        }

        /// <summary>
        /// Includes inactive children, and skips renderers whose shared material or its shader is
        /// missing.
        /// </summary>
        private static Material FindParticleMaterial(GameObject prefab)
        {
            if (prefab == null) return null;
            foreach (var renderer in prefab.GetComponentsInChildren<ParticleSystemRenderer>(true))
            {
                var material = renderer.sharedMaterial;
                if (material != null && material.shader != null) return material;
            }
            return null;
        }

        /// <summary>
        /// Always returns an object; for a null material it keeps the defaults of no texture, full
        /// tiling and shader name "unknown".
        /// </summary>
        internal static NativeSpriteReference ReadNativeSprite(Material material)
        {
            var reference = new NativeSpriteReference();
            if (material == null) return reference;

            if (material.shader != null) reference.ShaderName = material.shader.name;
            if (material.HasProperty("_MainTex"))
                reference.Texture = material.GetTexture("_MainTex");
            // _BaseMap is read only when _MainTex is absent or empty; each ST vector keeps full
            // tiling unless its own property exists.
            if (reference.Texture == null && material.HasProperty("_BaseMap"))
                reference.Texture = material.GetTexture("_BaseMap");
            if (material.HasProperty("_MainTex_ST"))
                reference.MainTextureST = material.GetVector("_MainTex_ST");
            if (material.HasProperty("_BaseMap_ST"))
                reference.BaseMapST = material.GetVector("_BaseMap_ST");
            return reference;
        }

        /// <summary>
        /// Writes to whichever of the two property families the shader has, so one call serves both
        /// shader styles; a null material or texture changes nothing.
        /// </summary>
        internal static void SetSpriteTexture(
            Material material,
            Texture texture,
            Vector4 mainTextureST,
            Vector4 baseMapST)
        {
            if (material == null || texture == null) return;
            if (material.HasProperty("_MainTex")) material.SetTexture("_MainTex", texture);
            if (material.HasProperty("_BaseMap")) material.SetTexture("_BaseMap", texture);
            if (material.HasProperty("_MainTex_ST")) material.SetVector("_MainTex_ST", mainTextureST);
            if (material.HasProperty("_BaseMap_ST")) material.SetVector("_BaseMap_ST", baseMapST);
        }

        /// <summary>
        /// Linear colour space with no mipmaps; point filtering and clamping keep the single texel
        /// sharp at any size.
        /// </summary>
        internal static Texture2D CreatePixelSprite(string spriteName)
        {
            // A single white texel sampled with point filtering.
            var texture = new Texture2D(1, 1, TextureFormat.RGBA32, false, true);
            texture.name = spriteName;
            texture.filterMode = FilterMode.Point;
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.hideFlags = HideFlags.HideAndDontSave;
            texture.SetPixel(0, 0, Color.white);
            // Frees the CPU copy after upload, so the pixels can later be read only by rendering,
            // as TryCaptureToPng does.
            texture.Apply(updateMipmaps: false, makeNoLongerReadable: true);
            return texture;
        }

        /// <summary>
        /// Builds a white disc whose alpha fades from the core to the rim while the colour channels
        /// stay between 0.55 and 1.
        /// </summary>
        internal static Texture2D CreateSoftGlowSprite(string spriteName)
        {
            int size = SoftGlowSpriteSize;
            var texture = new Texture2D(size, size, TextureFormat.RGBA32, true, true);
            texture.name = spriteName;
            texture.filterMode = FilterMode.Bilinear;
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.hideFlags = HideFlags.HideAndDontSave;

            var pixels = new Color32[size * size];
            // Pixel centres sit at index + 0.5, and distances are divided by 16 so the edge of the
            // square is at radius 1.
            float center = size * 0.5f;
            for (int x = 0; x < size; x++)
            {
                for (int y = 0; y < size; y++)
                {
                    float dy = (y + 0.5f - center) / center;
                    float dx = (x + 0.5f - center) / center;
                    // Example: radial 0.59 gives body (0.59 − 0.18) / 0.82 = 0.5, alpha 0.5^2.4 ≈
                    // 0.19, channel ≈ 0.635, so colour 162 and opacity 48; at radius 1 or beyond,
                    // opacity is 0 and colour 140.
                    float radial = Mathf.Clamp01(Mathf.Sqrt(dy * dy + dx * dx));
                    float body = Mathf.Clamp01((radial - SoftGlowCoreRadius) / (1f - SoftGlowCoreRadius));
                    // Alpha falls off from the core towards the edge; the colour keeps a
                    // minimum brightness so the glow never turns dark.
                    float alpha = Mathf.Clamp01(Mathf.Pow(1f - body, SoftGlowFalloffExponent));
                    float channel = Mathf.Lerp(SoftGlowMinimumChannel, 1f, alpha);
                    var value = (byte)Mathf.RoundToInt(channel * 255f);
                    var opacity = (byte)Mathf.RoundToInt(alpha * 255f);
                    // The glow is radially symmetric, so indexing by x × size + y gives the same
                    // image as y × size + x.
                    pixels[x * size + y] = new Color32(value, value, value, opacity);
                }
            }

            texture.SetPixels32(pixels);
            // Generate mipmaps for distant minification.
            texture.Apply(updateMipmaps: true, makeNoLongerReadable: true);
            return texture;
        }

        /// <summary>
        /// Returns an empty state for a null material or reference; NativeThistle uses the native
        /// texture and tiling when a texture exists, Pixel builds one texel, and every other case
        /// builds the soft glow.
        /// </summary>
        internal static FireflySpriteState CreateSprite(
            FireflySpriteMode mode,
            Material material,
            NativeSpriteReference native,
            string spriteName)
        {
            var state = new FireflySpriteState();
            if (material == null || native == null) return state;

            if (mode == FireflySpriteMode.NativeThistle && native.Texture != null)
            {
                SetSpriteTexture(
                    material,
                    native.Texture,
                    native.MainTextureST,
                    native.BaseMapST);
                state.AppliedTexture = native.Texture;
                state.Description = DescribeTexture(native.Texture);
                return state;
            }

            // NativeThistle without a native texture ends up here and gets the soft glow, as the
            // description notes.
            var texture = mode == FireflySpriteMode.Pixel
                ? CreatePixelSprite(spriteName)
                : CreateSoftGlowSprite(spriteName);
            SetSpriteTexture(material, texture, FullTextureST, FullTextureST);
            // Only generated textures are recorded as owned; the native texture is set only as
            // AppliedTexture.
            state.OwnedTexture = texture;
            state.AppliedTexture = texture;
            state.Description = mode == FireflySpriteMode.NativeThistle
                ? "NativeThistle found no texture, fell back to " + DescribeTexture(texture)
                : DescribeTexture(texture);
            return state;
        }

        /// <summary>
        /// For example, a generated glow reads as "&lt;name&gt; 32x32 RGBA32 filter=Bilinear";
        /// textures that are not Texture2D omit the format and filter.
        /// </summary>
        internal static string DescribeTexture(Texture texture)
        {
            if (texture == null) return "none";
            string description = string.Format("{0} {1}x{2}", texture.name, texture.width, texture.height);
            var generated = texture as Texture2D;
            if (generated != null) description += string.Format(" {0} filter={1}", generated.format, generated.filterMode);
            return description;
        }

        /// <summary>
        /// Reports the outcome as a message string instead of throwing; it works on non-readable
        /// textures because it copies the texture on the GPU first.
        /// </summary>
        internal static string TryCaptureToPng(Texture source, string path)
        {
            if (source == null || source.width <= 0 || source.height <= 0)
                return "no sprite texture was available to capture";

            RenderTexture intermediate = null;
            // Saved so the finally block can restore the render target that was active before the
            // capture.
            var previousTarget = RenderTexture.active;
            Texture2D readback = null;
            try
            {
                // Blit into a temporary ARGB32 render texture, then read the pixels back.
                intermediate = RenderTexture.GetTemporary(source.width, source.height, 0, RenderTextureFormat.ARGB32);
                Graphics.Blit(source, intermediate);
                RenderTexture.active = intermediate;
                readback = new Texture2D(source.width, source.height, TextureFormat.RGBA32, false);
                readback.ReadPixels(new Rect(0f, 0f, source.width, source.height), 0, 0);
                readback.Apply();
                byte[] png = readback.EncodeToPNG();
                if (png == null || png.Length == 0) return "Unity returned an empty PNG for the captured sprite";
                // The message names only the file, not its directory.
                File.WriteAllBytes(path, png);
                return string.Format("wrote {0}x{1} to {2}", source.width, source.height, Path.GetFileName(path));
            }
            catch (Exception exception)
            {
                return "sprite capture failed: " + exception.Message;
            }
            finally
            {
                // Runs on every return path, including the early empty-PNG return, so the render
                // target, temporary texture and readback texture are always cleaned up.
                RenderTexture.active = previousTarget;
                if (intermediate != null) RenderTexture.ReleaseTemporary(intermediate);
                if (readback != null) UnityEngine.Object.Destroy(readback);
            }
        }

        /// <summary>
        /// Sets white with the given alpha on each of _Color, _TintColor and _BaseColor that
        /// exists, and returns false when none exist so the fade can fall back to particle alpha.
        /// </summary>
        internal static bool ApplyMaterialVisibility(Material material, float visibility)
        {
            if (material == null) return false;

            var color = new Color(1f, 1f, 1f, visibility);
            bool changed = false;
            if (material.HasProperty("_Color"))
            {
                material.SetColor("_Color", color);
                changed = true;
            }
            if (material.HasProperty("_TintColor"))
            {
                material.SetColor("_TintColor", color);
                changed = true;
            }
            if (material.HasProperty("_BaseColor"))
            {
                material.SetColor("_BaseColor", color);
                changed = true;
            }
            return changed;
        }

        // Alpha rises to a peak and fades out over the particle lifetime; late bloom shifts
        // the middle keys later.
        internal static Gradient CreateBrightnessGradient(bool lateBloom)
        {
            // Key times 0, mid, light, near, final and 1 carry alphas 0, 0.86, 0.96, 0.9, 0.72 and
            // 0; late bloom moves the middle times from 0.16/0.42/0.7/0.82 to 0.26/0.54/0.8/0.9,
            // and both colour keys are white so only alpha varies.
            float midAlpha = lateBloom ? 0.26f : 0.16f;
            float lightAlpha = lateBloom ? 0.54f : 0.42f;
            float nearAlpha = lateBloom ? 0.8f : 0.7f;
            float finalAlpha = lateBloom ? 0.9f : 0.82f;
            var gradient = new Gradient();
            gradient.SetKeys(
                new[]
                {
                    new GradientColorKey(Color.white, 0f),
                    new GradientColorKey(Color.white, 1f)
                },
                new[]
                {
                    new GradientAlphaKey(0f, 0f),
                    new GradientAlphaKey(0.86f, midAlpha),
                    new GradientAlphaKey(0.96f, lightAlpha),
                    new GradientAlphaKey(0.9f, nearAlpha),
                    new GradientAlphaKey(0.72f, finalAlpha),
                    new GradientAlphaKey(0f, 1f)
                });
            return gradient;
        }

        /// <summary>
        /// Returns false only when the ray hits a built piece; the out value is the hit height, or
        /// the fallback height when nothing is hit.
        /// </summary>
        internal static bool TryGetOpenGroundHeight(
            Vector3 position,
            float fallbackHeight,
            out float groundHeight)
        {
            groundHeight = fallbackHeight;
            if (!UnityEngine.Physics.Raycast(
                new Vector3(position.x, fallbackHeight + MaximumGroundSearchHeight, position.z),
                Vector3.down,
                out RaycastHit hit,
                GroundSearchDistance,
                UnityEngine.Physics.DefaultRaycastLayers,
                QueryTriggerInteraction.Ignore))
            {
                // Nothing below within range counts as open ground, so the fallback height is
                // used.
                return true;
            }

            if (IsBuiltStructure(hit.collider))
            {
                return false;
            }

            groundHeight = hit.point.y;
            return true;
        }

        /// <summary>
        /// Treats a collider as built when it or any parent carries a Piece component.
        /// </summary>
        internal static bool IsBuiltStructure(Collider collider)
        {
            return collider != null && collider.GetComponentInParent<Piece>() != null;
        }

        // Distance measured on the horizontal plane only.
        internal static float HorizontalDistanceSquared(Vector3 a, Vector3 b)
        {
            // The y axis is ignored, and the value is squared so callers can compare it with a
            // squared radius without a square root.
            float dx = a.x - b.x;
            float dz = a.z - b.z;
            return dx * dx + dz * dz;
        }

        /// <summary>
        /// Defaults mean no texture, full tiling for both ST vectors and an unknown shader.
        /// </summary>
        internal sealed class NativeSpriteReference
        {
            internal Texture Texture;
            internal Vector4 MainTextureST = FullTextureST;
            internal Vector4 BaseMapST = FullTextureST;
            internal string ShaderName = "unknown";
        }

        /// <summary>
        /// OwnedTexture is the generated texture, if any; AppliedTexture is whichever texture was
        /// bound to the material.
        /// </summary>
        internal sealed class FireflySpriteState
        {
            internal Texture2D OwnedTexture;
            internal Texture AppliedTexture;
            internal string Description = "none";
        }
    }

    // Moves firefly visibility towards a target over a fixed duration and reports when a
    // requested fade-out has completed.
    internal sealed class FireflyVisibilityFade
    {
        /// <summary>
        /// Tolerance for treating visibility as already at its target or at zero.
        /// </summary>
        private const float Epsilon = 0.001f;

        /// <summary>
        /// Callbacks supplied by the owner: set the material visibility (returns whether any colour
        /// property existed), scale particle alpha by a ratio, and signal that a fade-out finished.
        /// </summary>
        private readonly Func<float, bool> _applyMaterialVisibility;
        private readonly Action<float> _applyParticleAlphaScale;
        private readonly Action _fadeOutCompleted;
        private readonly float _durationSeconds;
        /// <summary>
        /// Time of the last step, as given by the caller's clock; each BeginFadeOut or Cancel
        /// resets it so the next step counts from that moment.
        /// </summary>
        private float _lastUpdateTime;
        private bool _fadeOutRequested;
        private float _visibility = 1f;
        private float _target = 1f;

        /// <summary>
        /// All three callbacks are required and the duration must be positive, which lets Update
        /// divide by it.
        /// </summary>
        internal FireflyVisibilityFade(
            Func<float, bool> applyMaterialVisibility,
            Action<float> applyParticleAlphaScale,
            Action fadeOutCompleted,
            float durationSeconds)
        {
            _applyMaterialVisibility = applyMaterialVisibility
                ?? throw new ArgumentNullException(nameof(applyMaterialVisibility));
            _applyParticleAlphaScale = applyParticleAlphaScale
                ?? throw new ArgumentNullException(nameof(applyParticleAlphaScale));
            _fadeOutCompleted = fadeOutCompleted
                ?? throw new ArgumentNullException(nameof(fadeOutCompleted));
            if (durationSeconds <= 0f)
            {
                throw new ArgumentOutOfRangeException(nameof(durationSeconds));
            }

            _durationSeconds = durationSeconds;
        }

        internal float Visibility => _visibility;

        /// <summary>
        /// Ignored while inactive; otherwise heads visibility towards zero from the current time.
        /// </summary>
        internal void BeginFadeOut(float currentTime, bool active)
        {
            if (!active)
            {
                return;
            }

            _target = 0f;
            _fadeOutRequested = true;
            _lastUpdateTime = currentTime;
        }

        /// <summary>
        /// Does nothing when visibility is already heading to full with no fade-out pending;
        /// otherwise turns back towards 1 from the current time.
        /// </summary>
        internal void Cancel(float currentTime)
        {
            if (!_fadeOutRequested && _target >= 1f - Epsilon)
            {
                return;
            }

            _fadeOutRequested = false;
            _target = 1f;
            _lastUpdateTime = currentTime;
        }

        /// <summary>
        /// Makes no change while inactive or when visibility is within Epsilon of the target.
        /// </summary>
        internal void Update(float currentTime, bool active)
        {
            if (!active || Mathf.Abs(_visibility - _target) <= Epsilon)
            {
                return;
            }

            // Time going backwards counts as zero; for example, a duration of 2 seconds and 0.5
            // seconds elapsed move visibility by at most 0.25, so a full fade takes the whole
            // duration.
            float elapsed = Mathf.Max(0f, currentTime - _lastUpdateTime);
            _lastUpdateTime = currentTime;
            float next = Mathf.MoveTowards(_visibility, _target, elapsed / _durationSeconds);
            Apply(next);
            // Fires on the step that brings visibility within Epsilon of zero; later Updates
            // return early because visibility then already matches the target.
            if (_fadeOutRequested && next <= Epsilon)
            {
                _fadeOutCompleted();
            }
        }

        /// <summary>
        /// Jumps straight to full visibility through the material callback only, with no particle
        /// alpha scaling and no change to the stored time.
        /// </summary>
        internal void Restart()
        {
            _fadeOutRequested = false;
            _visibility = 1f;
            _target = 1f;
            _applyMaterialVisibility(1f);
        }

        /// <summary>
        /// Stores the new visibility first, so Visibility reflects it whether or not the material
        /// callback found a property.
        /// </summary>
        private void Apply(float visibility)
        {
            float previous = _visibility;
            _visibility = visibility;
            if (_applyMaterialVisibility(visibility))
            {
                return;
            }

            // Skips the ratio when the previous visibility is near zero, since dividing by it
            // would give a huge or infinite scale.
            if (previous <= Epsilon)
            {
                return;
            }

            // Without a material colour property, scale particle alpha relative to the
            // previous visibility.
            _applyParticleAlphaScale(visibility / previous);
        }
    }
}
