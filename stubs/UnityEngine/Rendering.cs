// Stand-in for the Unity engine's rendering types. No GPU runs here: shader passes do not run.
// What a frame leaves is the state the caller set: command buffers per event (with the commands
// they record), material values, light and fog settings, and the pixels of textures it copies.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    [Flags]
    public enum DepthTextureMode { None = 0, Depth = 1, DepthNormals = 2 }
    public enum RenderingPath { UsePlayerSettings = -1, Forward = 1, DeferredShading = 3 }
    public enum CameraClearFlags { Skybox = 1 }
    public enum CameraType { Game = 1 }
    public enum LightType { Directional, Point }
    public enum LightShadows { None, Soft }
    public enum ShadowQuality { Disable, All }
    public enum ColorSpace { Linear = 1 }
    public enum FogMode { ExponentialSquared = 3 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, BC4 = 26, R8 = 63 }
    public enum RenderTextureFormat { ARGB32 = 0, Default = 7, DefaultHDR = 9, R8 = 16 }
    public enum RenderTextureReadWrite { Default, Linear }

    /// <summary>Holds command buffers per event, as cameras and lights do.</summary>
    public sealed class CommandBufferSlots<TEvent>
    {
        private readonly List<KeyValuePair<TEvent, CommandBuffer>> _buffers = new List<KeyValuePair<TEvent, CommandBuffer>>();

        public int Count => _buffers.Count;
        public void Add(TEvent evt, CommandBuffer buffer) => _buffers.Add(new KeyValuePair<TEvent, CommandBuffer>(evt, buffer));
        public void Remove(TEvent evt, CommandBuffer buffer) => _buffers.RemoveAll(pair => pair.Key.Equals(evt) && pair.Value == buffer);
        public CommandBuffer[] Get(TEvent evt) => _buffers.Where(pair => pair.Key.Equals(evt)).Select(pair => pair.Value).ToArray();
        public IEnumerable<KeyValuePair<TEvent, CommandBuffer>> All => _buffers;
    }

    public sealed class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);

        public enum MonoOrStereoscopicEye { Mono }

        public static CameraCallback onPreRender;

        private readonly CommandBufferSlots<CameraEvent> _buffers = new CommandBufferSlots<CameraEvent>();

        public static Camera main => Resources.FindObjectsOfTypeAll<Camera>()
            .FirstOrDefault(camera => camera.enabled && camera.gameObject.activeInHierarchy && camera.tag == "MainCamera");

        public bool orthographic { get; set; }
        /// <summary>
        /// Fixed at false in this stub; Unity reports whether the camera renders in stereo.
        /// </summary>
        public bool stereoEnabled => false;
        public DepthTextureMode depthTextureMode { get; set; }
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool allowHDR { get; set; } = true;
        public RenderingPath renderingPath { get; set; } = RenderingPath.UsePlayerSettings;
        /// <summary>
        /// UsePlayerSettings always resolves to Forward in this stub, whereas Unity resolves it
        /// from the player settings and the hardware.
        /// </summary>
        public RenderingPath actualRenderingPath => renderingPath == RenderingPath.UsePlayerSettings ? RenderingPath.Forward : renderingPath;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public RenderTexture targetTexture { get; set; }
        public int cullingMask { get; set; } = -1;
        /// <summary>
        /// Fixed at Game and read-only here; Unity lets the camera type be assigned.
        /// </summary>
        public CameraType cameraType => CameraType.Game;
        /// <summary>
        /// Settable here with a 1920 by 1080 default, while Unity's pixelWidth and pixelHeight are
        /// read-only and follow the render target or screen.
        /// </summary>
        public int pixelWidth { get; set; } = 1920;
        public int pixelHeight { get; set; } = 1080;
        /// <summary>
        /// Read-only in this stub and always width over height; Unity's aspect can be assigned.
        /// </summary>
        public float aspect => pixelWidth / (float)pixelHeight;
        public int commandBufferCount => _buffers.Count;
        public CommandBufferSlots<CameraEvent> CommandBuffers => _buffers;
        /// <summary>
        /// Always a perspective matrix from the current values; this stub ignores orthographic and
        /// cannot be assigned, unlike Unity's settable projectionMatrix.
        /// </summary>
        public Matrix4x4 projectionMatrix => Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane);

        public void AddCommandBuffer(CameraEvent evt, CommandBuffer buffer) => _buffers.Add(evt, buffer);
        public void RemoveCommandBuffer(CameraEvent evt, CommandBuffer buffer) => _buffers.Remove(evt, buffer);
        public CommandBuffer[] GetCommandBuffers(CameraEvent evt) => _buffers.Get(evt);

        // Corners of the viewport rectangle at distance z, in camera space, in Unity's order:
        // bottom-left, top-left, top-right, bottom-right.
        public void CalculateFrustumCorners(Rect viewport, float z, MonoOrStereoscopicEye eye, Vector3[] outCorners)
        {
            // The eye argument and orthographic are ignored here; for an orthographic camera Unity
            // sizes the corners from orthographicSize instead of the field of view.
            float halfHeight = z * (float)Math.Tan(fieldOfView * Mathf.Deg2Rad * 0.5f);
            float halfWidth = halfHeight * aspect;
            float left = -halfWidth + 2f * halfWidth * viewport.x;
            float right = left + 2f * halfWidth * viewport.width;
            float bottom = -halfHeight + 2f * halfHeight * viewport.y;
            float top = bottom + 2f * halfHeight * viewport.height;
            outCorners[0] = new Vector3(left, bottom, z);
            outCorners[1] = new Vector3(left, top, z);
            outCorners[2] = new Vector3(right, top, z);
            outCorners[3] = new Vector3(right, bottom, z);
        }
    }

    public sealed class Light : Behaviour
    {
        private readonly CommandBufferSlots<LightEvent> _buffers = new CommandBufferSlots<LightEvent>();

        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public LightType type { get; set; } = LightType.Point;
        public LightShadows shadows { get; set; }
        public float shadowStrength { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public Texture cookie { get; set; }
        public float cookieSize { get; set; } = 10f;
        public int cullingMask { get; set; } = -1;
        public int commandBufferCount => _buffers.Count;
        public CommandBufferSlots<LightEvent> CommandBuffers => _buffers;

        public void AddCommandBuffer(LightEvent evt, CommandBuffer buffer) => _buffers.Add(evt, buffer);
        public void RemoveCommandBuffer(LightEvent evt, CommandBuffer buffer) => _buffers.Remove(evt, buffer);
        public CommandBuffer[] GetCommandBuffers(LightEvent evt) => _buffers.Get(evt);
    }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, int> PropertyIds = new Dictionary<string, int>(StringComparer.Ordinal);
        private static readonly Dictionary<int, object> Globals = new Dictionary<int, object>();
        private readonly HashSet<int> _properties;

        /// <summary>
        /// Unity's Shader has no public constructor and comes from Shader.Find; this stub builds
        /// one from a name, pass names and property names.
        /// </summary>
        public Shader(string shaderName, string[] passes, IEnumerable<string> properties)
        {
            name = shaderName;
            Passes = passes;
            _properties = new HashSet<int>(properties.Select(PropertyToID));
        }

        /// <summary>
        /// Always true here; Unity reports whether the shader can run on the current hardware.
        /// </summary>
        public bool isSupported => true;
        internal string[] Passes { get; }

        public static int PropertyToID(string name)
        {
            lock (PropertyIds)
            {
                if (!PropertyIds.TryGetValue(name, out int id))
                {
                    id = PropertyIds.Count + 1;
                    PropertyIds.Add(name, id);
                }

                return id;
            }
        }

        public static void SetGlobalColor(int nameID, Color value) => Globals[nameID] = value;
        public static Color GetGlobalColor(string name) => Globals.TryGetValue(PropertyToID(name), out object value) ? (Color)value : default;
        internal bool Declares(int nameID) => _properties.Contains(nameID);
    }

    public sealed class Material : Object
    {
        private readonly Dictionary<int, object> _values;

        public Material(Shader shader)
        {
            this.shader = shader;
            _values = new Dictionary<int, object>();
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            _values = new Dictionary<int, object>(source._values);
        }

        public Shader shader { get; set; }
        public int passCount => shader == null ? 0 : shader.Passes.Length;
        public int FindPass(string passName) => shader == null ? -1 : Array.IndexOf(shader.Passes, passName);
        public bool HasProperty(int nameID) => shader != null && shader.Declares(nameID);
        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
        public void SetFloat(int nameID, float value) => _values[nameID] = value;
        public float GetFloat(string name) => Get<float>(Shader.PropertyToID(name));
        public void SetColor(int nameID, Color value) => _values[nameID] = value;
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public Color GetColor(string name) => Get<Color>(Shader.PropertyToID(name));
        public void SetVector(int nameID, Vector4 value) => _values[nameID] = value;
        public void SetVector(string name, Vector4 value) => SetVector(Shader.PropertyToID(name), value);
        public Vector4 GetVector(string name) => Get<Vector4>(Shader.PropertyToID(name));
        public void SetMatrix(int nameID, Matrix4x4 value) => _values[nameID] = value;
        public void SetTexture(int nameID, Texture value) => _values[nameID] = value;
        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
        public Texture GetTexture(string name) => Get<Texture>(Shader.PropertyToID(name));

        private T Get<T>(int nameID) => _values.TryGetValue(nameID, out object value) && value is T typed ? typed : default;
    }

    public class Texture : Object
    {
        internal Color[] Pixels;

        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
        public int anisoLevel { get; set; } = 1;
        public int mipmapCount { get; protected set; } = 1;
        public bool isReadable { get; protected set; }

        internal static int MipCount(int width, int height) => 1 + (int)Math.Floor(Math.Log(Math.Max(width, height), 2));

        internal Color Sample(float u, float v)
        {
            if (Pixels == null)
            {
                return Color.clear;
            }

            int x = Mathf.Clamp((int)(u * width), 0, width - 1);
            int y = Mathf.Clamp((int)(v * height), 0, height - 1);
            return Pixels[y * width + x];
        }
    }

    public sealed class Texture2D : Texture
    {
        private static Texture2D _white;
        private static Texture2D _black;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
            : this(width, height, textureFormat, mipChain, false)
        {
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            this.width = width;
            this.height = height;
            format = textureFormat;
            mipmapCount = mipChain ? MipCount(width, height) : 1;
            isReadable = true;
            Pixels = new Color[width * height];
        }

        public TextureFormat format { get; }
        public static Texture2D whiteTexture => _white != null ? _white : _white = Filled("UnityWhite", Color.white);
        public static Texture2D blackTexture => _black != null ? _black : _black = Filled("UnityBlack", Color.black);

        public void SetPixel(int x, int y, Color color)
        {
            RequireReadable();
            Pixels[y * width + x] = color;
        }

        public void SetPixels32(Color32[] colors)
        {
            RequireReadable();
            for (int i = 0; i < Pixels.Length; i++)
            {
                Pixels[i] = colors[i];
            }
        }

        public void Apply() => Apply(true, false);

        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            // updateMipmaps is ignored and nothing is uploaded in this stub, unlike Unity, which
            // sends the pixels to the GPU.
            RequireReadable();
            isReadable = !makeNoLongerReadable;
        }

        /// <summary>Reads a rectangle of RenderTexture.active into this texture.</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            // With no active render texture this stub writes black, unlike Unity, which then reads
            // from the screen.
            RequireReadable();
            Texture active = RenderTexture.active;
            for (int y = 0; y < (int)source.height; y++)
            {
                for (int x = 0; x < (int)source.width; x++)
                {
                    int sx = (int)source.x + x, sy = (int)source.y + y;
                    bool inside = active != null && active.Pixels != null && sx < active.width && sy < active.height;
                    Pixels[(destY + y) * width + destX + x] = inside ? active.Pixels[sy * active.width + sx] : Color.black;
                }
            }
        }

        /// <summary>Encodes the texture as an 8-bit RGBA PNG, top row first.</summary>
        public byte[] EncodeToPNG()
        {
            // Always 8-bit RGBA here; Unity writes no alpha channel for an RGB24 texture.
            RequireReadable();
            var rows = new byte[height * (1 + width * 4)];
            int offset = 0;
            for (int y = height - 1; y >= 0; y--)
            {
                rows[offset++] = 0;
                for (int x = 0; x < width; x++)
                {
                    Color32 pixel = Pixels[y * width + x];
                    rows[offset++] = pixel.r;
                    rows[offset++] = pixel.g;
                    rows[offset++] = pixel.b;
                    rows[offset++] = pixel.a;
                }
            }

            return Png.Encode(width, height, rows);
        }

        internal void MakeNonReadable() => isReadable = false;

        private static Texture2D Filled(string textureName, Color color)
        {
            var texture = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = textureName };
            for (int i = 0; i < texture.Pixels.Length; i++)
            {
                texture.Pixels[i] = color;
            }

            texture.isReadable = false;
            return texture;
        }

        private void RequireReadable()
        {
            if (!isReadable)
            {
                throw new UnityException("Texture '" + name + "' is not readable.");
            }
        }
    }

    public sealed class RenderTexture : Texture
    {
        private bool _created;

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            // depth and readWrite are not kept in this stub, unlike Unity, where they set the
            // depth buffer and color conversion.
            this.width = width;
            this.height = height;
            this.format = format;
        }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
            : this(width, height, depth, format, RenderTextureReadWrite.Default)
        {
        }

        public static RenderTexture active { get; set; }
        public RenderTextureFormat format { get; }
        public bool useMipMap { get; set; }
        public bool autoGenerateMips { get; set; } = true;
        public int antiAliasing { get; set; } = 1;

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format)
        {
            // Always allocates a new texture in this stub; Unity reuses textures from its pool of
            // temporaries.
            var texture = new RenderTexture(width, height, depthBuffer, format) { name = "TempBuffer" };
            texture.Create();
            return texture;
        }

        public static void ReleaseTemporary(RenderTexture temp)
        {
            // Frees and destroys the texture here, whereas Unity returns it to the pool for later
            // GetTemporary calls.
            temp.Release();
            Destroy(temp);
        }

        public bool IsCreated() => _created;

        public bool Create()
        {
            Pixels ??= new Color[width * height];
            _created = true;
            return true;
        }

        public void Release()
        {
            Pixels = null;
            _created = false;
        }
    }

    public sealed class Sprite : Object
    {
    }

    public class UnityException : Exception
    {
        public UnityException(string message)
            : base(message)
        {
        }
    }

    public static class Graphics
    {
        /// <summary>Copies source into dest, scaled to dest's size.</summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            // Samples the nearest pixel whatever the filterMode, leaves RenderTexture.active
            // unchanged and throws on a null dest, unlike Unity, which filters, makes dest active
            // and treats null as the screen.
            dest.Create();
            for (int y = 0; y < dest.height; y++)
            {
                for (int x = 0; x < dest.width; x++)
                {
                    dest.Pixels[y * dest.width + x] = source.Sample((x + 0.5f) / dest.width, (y + 0.5f) / dest.height);
                }
            }
        }
    }

    public static class GL
    {
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor)
        {
            // clearDepth is ignored and with no active render texture nothing changes in this
            // stub, while Unity then clears the screen.
            RenderTexture target = RenderTexture.active;
            if (clearColor && target != null && target.Pixels != null)
            {
                for (int i = 0; i < target.Pixels.Length; i++)
                {
                    target.Pixels[i] = backgroundColor;
                }
            }
        }
    }

    public class Renderer : Component
    {
        public Material sharedMaterial { get; set; }
        /// <summary>
        /// Read-only and holding at most the one sharedMaterial here; Unity's sharedMaterials can
        /// be assigned and holds one entry per submesh.
        /// </summary>
        public Material[] sharedMaterials => sharedMaterial == null ? new Material[0] : new[] { sharedMaterial };
    }

    public static class RenderSettings
    {
        public static bool fog { get; set; }
        public static FogMode fogMode { get; set; }
        public static float fogDensity { get; set; }
        public static float fogStartDistance { get; set; }
        public static float fogEndDistance { get; set; }
        public static Color fogColor { get; set; }
        public static Material skybox { get; set; }
        public static AmbientMode ambientMode { get; set; }
        public static float ambientIntensity { get; set; }
        public static Light sun { get; set; }
        public static DefaultReflectionMode defaultReflectionMode { get; set; }

        internal static void Reset()
        {
            fog = true;
            fogMode = FogMode.ExponentialSquared;
            fogDensity = 0.01f;
            fogStartDistance = 0f;
            fogEndDistance = 300f;
            fogColor = new Color(0.5f, 0.5f, 0.5f, 1f);
            skybox = null;
            ambientMode = AmbientMode.Trilight;
            ambientIntensity = 1f;
            sun = null;
            defaultReflectionMode = DefaultReflectionMode.Skybox;
        }
    }

    public static class QualitySettings
    {
        public static ShadowQuality shadows { get; set; } = ShadowQuality.All;
        public static ColorSpace activeColorSpace { get; set; } = ColorSpace.Linear;
    }

    public static class SystemInfo
    {
        public static GraphicsDeviceType graphicsDeviceType => GraphicsDeviceType.Null;
        public static string graphicsDeviceVersion => "stand-in engine: no GPU";
        public static bool SupportsRenderTextureFormat(RenderTextureFormat format) => Enum.IsDefined(typeof(RenderTextureFormat), format);
    }
}

namespace UnityEngine.Rendering
{
    public enum CameraEvent
    {
        AfterGBuffer, BeforeForwardAlpha
    }

    public enum LightEvent
    {
        AfterScreenspaceMask
    }

    public enum ShadowCastingMode { Off, On }
    public enum AmbientMode { Trilight = 1 }
    public enum DefaultReflectionMode { Skybox }
    public enum GraphicsDeviceType { Null = 4 }
    public enum BuiltinRenderTextureType { CurrentActive = 1, CameraTarget = 2 }

    public struct RenderTargetIdentifier
    {
        private readonly string _description;

        public RenderTargetIdentifier(BuiltinRenderTextureType type)
        {
            _description = type.ToString();
        }

        public RenderTargetIdentifier(int nameID)
        {
            _description = "temporary #" + nameID;
        }

        private RenderTargetIdentifier(string description)
        {
            _description = description;
        }

        public static implicit operator RenderTargetIdentifier(BuiltinRenderTextureType type) => new RenderTargetIdentifier(type);
        /// <summary>
        /// Built from the texture's name in this stub, so two textures with the same name give
        /// equal identifiers; Unity identifies a texture by the object itself.
        /// </summary>
        public static implicit operator RenderTargetIdentifier(RenderTexture texture) => new RenderTargetIdentifier(texture.name);
        public override string ToString() => _description;
    }

    /// <summary>Records the commands it is given; the stand-in engine has no GPU to run them.</summary>
    public sealed class CommandBuffer
    {
        private readonly List<Command> _commands = new List<Command>();

        public string name { get; set; } = string.Empty;
        public IReadOnlyList<Command> Commands => _commands;

        public void GetTemporaryRT(int nameID, int width, int height, int depthBuffer, FilterMode filter, RenderTextureFormat format)
        {
            _commands.Add(new Command("GetTemporaryRT", "temporary #" + nameID, format.ToString(), null, -1));
        }

        public void ReleaseTemporaryRT(int nameID)
        {
            _commands.Add(new Command("ReleaseTemporaryRT", "temporary #" + nameID, null, null, -1));
        }

        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest) => Blit(source, dest, null, -1);

        public void Blit(Texture source, RenderTargetIdentifier dest, Material mat, int pass)
        {
            _commands.Add(new Command("Blit", source.name, dest.ToString(), mat, pass));
        }

        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest, Material mat, int pass)
        {
            _commands.Add(new Command("Blit", source.ToString(), dest.ToString(), mat, pass));
        }

        public void Release() => _commands.Clear();

        public sealed class Command
        {
            internal Command(string kind, string source, string destination, Material material, int pass)
            {
                Kind = kind;
                Source = source;
                Destination = destination;
                Material = material;
                Pass = pass;
            }

            public string Kind { get; }
            public string Source { get; }
            public string Destination { get; }
            public Material Material { get; }
            public int Pass { get; }
        }
    }
}
