// The stand-in game: plays Valheim's part so the mod runs here as the game runs it. It lays out a
// game folder with the mod under BepInEx/plugins, starts the stand-in Chainloader at the main menu,
// builds a small world on demand, runs frames with the stand-in engine and reports the engine state
// that a player would see.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace ValheimHost
{
    public sealed class StandInGame
    {
        public const string PluginGuid = "dev.local.valheimvisualenhanced";
        private const string PluginName = "ValheimVisualEnhanced";
        private static readonly string[] CloudMaskValues =
        {
            "_CloudEffectFade", "_CloudOffset", "_CloudScale", "_CloudCoverage", "_CloudSoftness", "_ShadowStrength", "_CookieHorizonFade", "_DebugMask"
        };

        private static readonly string[] PostEffectValues = { "_CausticsStrength", "_CloudEffectFade", "_CloudCookieAvailable", "_DebugMask" };

        private static readonly Dictionary<string, string> ModGuids = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["seasonality"] = "RustyMods.Seasonality",
            ["seasons"] = "shudnal.Seasons"
        };

        private readonly List<GameObject> _world = new List<GameObject>();
        private readonly TextWriter _output;
        private GameObject _roof;

        /// <summary>Lays out the game folder, resets the engine and starts the Chainloader at the main menu.</summary>
        public StandInGame(string gameDirectory, IEnumerable<string> withMods, TextWriter output)
        {
            GameDirectory = Path.GetFullPath(gameDirectory);
            _output = output;
            Install(PluginName, withAssets: true);
            foreach (string mod in withMods)
            {
                Install(mod, withAssets: false);
            }

            StandInEngine.Reset();
            SceneManager.LoadScene("start");
            Chainloader.Initialize(GameDirectory);
            Chainloader.Start();
        }

        public string GameDirectory { get; }
        public string PluginDirectory => Path.Combine(GameDirectory, "BepInEx", "plugins", PluginName);
        public string ConfigPath => Path.Combine(GameDirectory, "BepInEx", "config", PluginGuid + ".cfg");
        public string Log => File.ReadAllText(Path.Combine(GameDirectory, "BepInEx", "LogOutput.log"));
        public Camera Camera { get; private set; }
        public Light Sun { get; private set; }
        public Material CloudMaskMaterial => BufferMaterial(CameraEvent.AfterGBuffer);
        public Material PostMaterial => BufferMaterial(CameraEvent.BeforeForwardAlpha);
        public IReadOnlyList<string> HudMessages => MessageHud.instance == null ? new string[0] : MessageHud.instance.m_messages;

        public ParticleSystem Fireflies(string biome)
        {
            return Resources.FindObjectsOfTypeAll<ParticleSystem>()
                .FirstOrDefault(system => system.name == "Valheim Visual Enhanced " + biome + " Fireflies");
        }

        /// <summary>Runs one command of the stand-in game and writes what it shows.</summary>
        public void Execute(string commandLine)
        {
            string[] words = commandLine.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0 || words[0].StartsWith("#"))
            {
                return;
            }

            string rest = commandLine.Trim().Substring(words[0].Length).Trim();
            switch (words[0])
            {
                case "world":
                    BuildWorld();
                    break;
                case "leave":
                    LeaveWorld();
                    break;
                case "time":
                    EnvMan.instance.m_debugTime = Number(words[1]);
                    break;
                case "biome":
                    Player.m_localPlayer.m_currentBiome = (Heightmap.Biome)Enum.Parse(typeof(Heightmap.Biome), words[1], true);
                    break;
                case "env":
                    EnvMan.instance.m_forceEnv = words[1];
                    break;
                case "wind":
                    EnvMan.instance.m_windDir = new Vector3(Number(words[1]), 0f, Number(words[2]));
                    EnvMan.instance.m_windIntensity = Number(words[3]);
                    break;
                case "roof":
                    SetRoof(words[1] == "on");
                    break;
                case "water":
                    ZoneSystem.instance.m_waterLevel = Number(words[1]);
                    break;
                case "camera":
                    Camera.transform.position = new Vector3(0f, Number(words[1]), -4f);
                    Camera.transform.rotation = Quaternion.Euler(Number(words[2]), 0f, 0f);
                    break;
                case "season":
                    Chainloader.PluginInfos[ModGuids[words[1]]].Instance.Config["General", "Season"].SetSerializedValue(words[2]);
                    break;
                case "key":
                    StandInEngine.PressKeys(words.Skip(1).Select(key => (KeyCode)Enum.Parse(typeof(KeyCode), key, true)).ToArray());
                    break;
                case "config":
                    SetConfig(rest);
                    break;
                case "frames":
                    float deltaTime = words.Length > 2 ? Number(words[2]) : 0.1f;
                    for (int i = 0; i < int.Parse(words[1], CultureInfo.InvariantCulture); i++)
                    {
                        StandInEngine.Step(deltaTime);
                    }

                    _output.WriteLine($"  t={Time.unscaledTime:0.0}s");
                    break;
                case "state":
                    WriteState();
                    break;
                case "quit":
                    UnityEngine.Object.Destroy(Chainloader.ManagerObject);
                    _output.WriteLine("  game closed; plugin destroyed");
                    break;
                default:
                    _output.WriteLine("  unknown command: " + words[0]);
                    break;
            }
        }

        private void Install(string modName, bool withAssets)
        {
            string source = Path.Combine(AppContext.BaseDirectory, "plugins");
            string target = Path.Combine(GameDirectory, "BepInEx", "plugins", modName);
            Directory.CreateDirectory(Path.Combine(target, "assets"));
            Directory.CreateDirectory(Path.Combine(GameDirectory, "BepInEx", "config"));
            File.Copy(Path.Combine(source, modName + ".dll"), Path.Combine(target, modName + ".dll"), true);
            if (withAssets)
            {
                File.Copy(Path.Combine(source, "assets", "valheimvisualenhanced"), Path.Combine(target, "assets", "valheimvisualenhanced"), true);
            }
        }

        private void BuildWorld()
        {
            // The ground is a single flat box from y 30 to 32, 4000 units wide, with no heightmap
            // terrain, so GetLiquidLevel finds water over it only when the water level is above
            // 32, and finds it anywhere beyond 2000 units from the centre.
            SceneManager.LoadScene("main");
            GameObject terrain = Spawn("Terrain", new Vector3(0f, 31f, 0f));
            terrain.AddComponent<Heightmap>();
            terrain.AddComponent<BoxCollider>().size = new Vector3(4000f, 2f, 4000f);

            Spawn("Player", new Vector3(0f, 32f, 0f)).AddComponent<Player>();

            GameObject cameraObject = Spawn("Main Camera", new Vector3(0f, 34f, -4f));
            cameraObject.tag = "MainCamera";
            cameraObject.transform.rotation = Quaternion.Euler(10f, 0f, 0f);
            Camera = cameraObject.AddComponent<Camera>();
            Camera.renderingPath = RenderingPath.DeferredShading;
            Camera.allowHDR = true;
            Camera.fieldOfView = 65f;

            Sun = Spawn("Directional Light", Vector3.zero).AddComponent<Light>();
            Sun.type = LightType.Directional;
            Sun.shadows = LightShadows.Soft;
            RenderSettings.sun = Sun;

            var envMan = Spawn("_GameMain", Vector3.zero).AddComponent<EnvMan>();
            envMan.m_dirLight = Sun;
            // Only four environments, all with the same sun and fog colours; for the wet or snowy
            // ones every colour is multiplied by 0.6.
            envMan.m_environments.Add(Environment("Clear", wet: false, snowing: false));
            envMan.m_environments.Add(Environment("Rain", wet: true, snowing: false));
            envMan.m_environments.Add(Environment("Snow", wet: false, snowing: true));
            envMan.m_environments.Add(Environment("ThunderStorm", wet: true, snowing: false));

            GameObject thistle = Spawn("Thistle", Vector3.zero);
            thistle.SetActive(false);
            GameObject thistleEffect = Spawn("vfx_thistle_glow", Vector3.zero);
            thistleEffect.transform.parent = thistle.transform;
            var particleShader = new Shader("Particles/Standard Unlit", new[] { "FORWARD" }, new[] { "_MainTex", "_MainTex_ST", "_Color" });
            var thistleMaterial = new Material(particleShader) { name = "thistle_glow" };
            thistleMaterial.SetTexture("_MainTex", new Texture2D(64, 64, TextureFormat.RGBA32, true) { name = "thistle_glow_particle" });
            thistleMaterial.SetVector("_MainTex_ST", new Vector4(1f, 1f, 0f, 0f));
            thistleMaterial.SetColor("_Color", Color.white);
            thistleEffect.AddComponent<ParticleSystem>();
            thistleEffect.GetComponent<ParticleSystemRenderer>().sharedMaterial = thistleMaterial;
            Spawn("_NetScene", Vector3.zero).AddComponent<ZNetScene>().m_prefabs.Add(thistle);

            Spawn("_ZoneSystem", Vector3.zero).AddComponent<ZoneSystem>();
            Spawn("_MessageHud", Vector3.zero).AddComponent<MessageHud>();
            _output.WriteLine("  world built: player in the Meadows at noon, clear weather, water level 30");
        }

        private void LeaveWorld()
        {
            foreach (GameObject gameObject in _world)
            {
                UnityEngine.Object.Destroy(gameObject);
            }

            _world.Clear();
            SceneManager.LoadScene("start");
            _output.WriteLine("  back at the main menu");
        }

        private GameObject Spawn(string name, Vector3 position)
        {
            var gameObject = new GameObject(name);
            gameObject.transform.position = position;
            _world.Add(gameObject);
            return gameObject;
        }

        private static EnvSetup Environment(string name, bool wet, bool snowing)
        {
            float dim = wet || snowing ? 0.6f : 1f;
            Color Shade(float r, float g, float b) => new Color(r * dim, g * dim, b * dim);
            return new EnvSetup
            {
                m_name = name,
                m_isWet = wet,
                m_isSnowing = snowing,
                m_sunColorDay = Shade(1f, 0.95f, 0.85f),
                m_sunColorNight = Shade(0.3f, 0.35f, 0.5f),
                m_sunColorMorning = Shade(1f, 0.7f, 0.5f),
                m_sunColorEvening = Shade(1f, 0.6f, 0.45f),
                m_fogColorDay = Shade(0.6f, 0.7f, 0.8f),
                m_fogColorNight = Shade(0.05f, 0.07f, 0.12f),
                m_fogColorMorning = Shade(0.7f, 0.6f, 0.55f),
                m_fogColorEvening = Shade(0.6f, 0.45f, 0.4f),
                m_fogColorSunDay = Shade(0.9f, 0.85f, 0.7f),
                m_fogColorSunNight = Shade(0.1f, 0.12f, 0.2f),
                m_fogColorSunMorning = Shade(1f, 0.65f, 0.45f),
                m_fogColorSunEvening = Shade(1f, 0.55f, 0.4f)
            };
        }

        private void SetRoof(bool on)
        {
            if (!on)
            {
                UnityEngine.Object.Destroy(_roof);
                return;
            }

            _roof = Spawn("piece_wood_roof", Player.m_localPlayer.transform.position + new Vector3(0f, 4f, 0f));
            _roof.AddComponent<Piece>();
            _roof.AddComponent<BoxCollider>().size = new Vector3(8f, 0.5f, 8f);
        }

        private void SetConfig(string assignment)
        {
            int equals = assignment.IndexOf('=');
            string name = assignment.Substring(0, equals).Trim();
            int dot = name.LastIndexOf('.');
            var entry = Chainloader.PluginInfos[PluginGuid].Instance.Config[name.Substring(0, dot), name.Substring(dot + 1)];
            entry.SetSerializedValue(assignment.Substring(equals + 1).Trim());
            _output.WriteLine($"  {name} = {entry.GetSerializedValue()}");
        }

        private Material BufferMaterial(CameraEvent cameraEvent)
        {
            return Camera?.GetCommandBuffers(cameraEvent).SelectMany(buffer => buffer.Commands)
                .Select(command => command.Material).LastOrDefault(material => material != null);
        }

        private void WriteState()
        {
            if (Camera != null)
            {
                _output.WriteLine($"  camera {Camera.name}: depth={Camera.depthTextureMode} hdr={Camera.allowHDR} path={Camera.actualRenderingPath} y={Camera.transform.position.y:0.#}");
                WriteBuffers(Camera.CommandBuffers.All.Select(pair => (pair.Key.ToString(), pair.Value)));
            }

            if (Sun != null)
            {
                _output.WriteLine($"  sun: color={Sun.color} intensity={Sun.intensity:0.###} forward={Sun.transform.forward}");
                WriteBuffers(Sun.CommandBuffers.All.Select(pair => (pair.Key.ToString(), pair.Value)));
            }

            _output.WriteLine($"  fog: color={RenderSettings.fogColor}");
            WriteMaterial("cloud-mask material", CloudMaskMaterial, CloudMaskValues);
            WriteMaterial("post-effect material", PostMaterial, PostEffectValues);
            foreach (ParticleSystem system in Resources.FindObjectsOfTypeAll<ParticleSystem>().Where(system => system.gameObject.hideFlags != HideFlags.None))
            {
                var particles = new ParticleSystem.Particle[1];
                string first = system.GetParticles(particles) == 1 ? $" first at {particles[0].position} color {particles[0].startColor}" : string.Empty;
                Material material = system.GetComponent<ParticleSystemRenderer>().sharedMaterial;
                _output.WriteLine($"  particles {system.name}: active={system.gameObject.activeInHierarchy} count={system.particleCount} alpha={material?.GetColor("_Color").a:0.###} sprite={material?.GetTexture("_MainTex")?.name}{first}");
            }

            foreach (string message in HudMessages)
            {
                _output.WriteLine("  hud: " + message);
            }
        }

        private void WriteBuffers(IEnumerable<(string Event, CommandBuffer Buffer)> buffers)
        {
            foreach (var (evt, buffer) in buffers)
            {
                IEnumerable<string> commands = buffer.Commands.Select(command =>
                    $"{command.Kind} {command.Source}{(command.Destination == null ? "" : " -> " + command.Destination)}{(command.Pass < 0 ? "" : " pass " + command.Pass)}");
                _output.WriteLine($"    {evt}: {buffer.name} [{string.Join("; ", commands)}]");
            }
        }

        private void WriteMaterial(string label, Material material, string[] names)
        {
            if (material == null)
            {
                _output.WriteLine($"  {label}: none attached");
                return;
            }

            IEnumerable<string> values = names.Select(name => name == "_CloudOffset"
                ? $"{name}={material.GetVector(name)}"
                : $"{name}={material.GetFloat(name):0.###}");
            _output.WriteLine($"  {label}: {string.Join(" ", values)}");
        }

        private static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);
    }
}
