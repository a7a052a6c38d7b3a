// Stand-in for Valheim's own game types (assembly_valheim), with the game's member names: the
// environment manager that lights the world each frame, the local player, pieces, prefabs, zones,
// liquids and the HUD. Only what the mod and the stand-in game call.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
}

public class Player : Character
{
    public static Player m_localPlayer;
    public Heightmap.Biome m_currentBiome = Heightmap.Biome.Meadows;

    /// <summary>
    /// The biome is whatever was last assigned to m_currentBiome, while the game works it out from
    /// where the player stands.
    /// </summary>
    public Heightmap.Biome GetCurrentBiome() => m_currentBiome;

    // Sheltered when a built piece stands anywhere above the player.
    public bool InShelter()
    {
        var hits = new RaycastHit[32];
        int count = Physics.RaycastNonAlloc(transform.position + Vector3.up * 0.5f, Vector3.up, hits, 100f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
        return hits.Take(count).Any(hit => hit.collider.GetComponentInParent<Piece>() != null);
    }

    // The game places dungeon and house interiors high above the world.
    public bool InInterior() => transform.position.y > 3000f;

    private void Awake() => m_localPlayer = this;

    private void OnDestroy()
    {
        if (m_localPlayer == this)
        {
            m_localPlayer = null;
        }
    }
}

public class Piece : MonoBehaviour
{
}

public class Heightmap : MonoBehaviour
{
    public enum Biome
    {
        None = 0,
        Meadows = 1,
        Swamp = 2,
        Mountain = 4,
        BlackForest = 8,
        Plains = 16,
        AshLands = 32,
        DeepNorth = 64,
        Ocean = 256,
        Mistlands = 512
    }
}

public class EnvSetup
{
    public string m_name = string.Empty;
    public bool m_isWet;
    public bool m_isSnowing;
    public float m_sunAngle = 60f;
    public float m_lightIntensityDay = 1.2f;
    public float m_lightIntensityNight;
    public Color m_sunColorDay = Color.white;
    public Color m_sunColorNight = Color.white;
    public Color m_sunColorMorning = Color.white;
    public Color m_sunColorEvening = Color.white;
    public Color m_fogColorDay = Color.white;
    public Color m_fogColorNight = Color.white;
    public Color m_fogColorMorning = Color.white;
    public Color m_fogColorEvening = Color.white;
    public Color m_fogColorSunDay = Color.white;
    public Color m_fogColorSunNight = Color.white;
    public Color m_fogColorSunMorning = Color.white;
    public Color m_fogColorSunEvening = Color.white;
}

public class EnvMan : MonoBehaviour
{
    private const float SnowBuildupPerSecond = 0.1f;

    public static EnvMan instance;
    public Light m_dirLight;
    public List<EnvSetup> m_environments = new List<EnvSetup>();
    public string m_forceEnv = string.Empty;
    /// <summary>
    /// Update always reads this as the day fraction, while the game takes its time of day from
    /// world time and uses a debug time only when that is switched on.
    /// </summary>
    public float m_debugTime = 0.5f;
    public Vector3 m_windDir = new Vector3(1f, 0f, 0f);
    public float m_windIntensity = 0.5f;
    private float m_snowBuildup;
    private Color m_sunFogColor = Color.white;

    public static bool IsNight() => instance != null && (instance.m_debugTime <= 0.25f || instance.m_debugTime >= 0.75f);
    public static bool IsWet() => instance != null && instance.GetCurrentEnvironment()?.m_isWet == true;

    /// <summary>
    /// An empty or unknown m_forceEnv falls back to the first environment, so the weather here
    /// never changes by biome or by chance as it does in the game.
    /// </summary>
    public EnvSetup GetCurrentEnvironment() => m_environments.FirstOrDefault(env => env.m_name == m_forceEnv) ?? m_environments.FirstOrDefault();
    public float GetSnowBuildup() => m_snowBuildup;
    public Color GetSunFogColor() => m_sunFogColor;
    public Vector3 GetSunDirection() => m_dirLight.transform.forward;
    public Vector3 GetWindDir() => m_windDir;
    public float GetWindIntensity() => m_windIntensity;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    // The game's per-frame environment update: intensities of the four times of day from the day
    // fraction (0 midnight, 0.5 noon), then SetEnv lights the world from the current environment.
    private void Update()
    {
        EnvSetup env = GetCurrentEnvironment();
        if (env == null || m_dirLight == null)
        {
            return;
        }

        float dt = Time.deltaTime;
        m_snowBuildup = Mathf.Clamp01(m_snowBuildup + (env.m_isSnowing ? dt : -dt) * SnowBuildupPerSecond);
        float height = Mathf.Sin((m_debugTime - 0.25f) * 2f * Mathf.PI);
        float daylight = Mathf.Clamp01((height + 0.1f) * 5f);
        float twilight = daylight * (1f - Mathf.Clamp01(height * 3f));
        float morningInt = m_debugTime < 0.5f ? twilight : 0f;
        float eveningInt = m_debugTime < 0.5f ? 0f : twilight;
        SetEnv(env, daylight - twilight, 1f - daylight, morningInt, eveningInt, dt);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetEnv(EnvSetup env, float dayInt, float nightInt, float morningInt, float eveningInt, float dt)
    {
        m_dirLight.color = Blend(env.m_sunColorDay, env.m_sunColorNight, env.m_sunColorMorning, env.m_sunColorEvening, dayInt, nightInt, morningInt, eveningInt);
        m_dirLight.intensity = env.m_lightIntensityDay * (1f - nightInt) + env.m_lightIntensityNight * nightInt;
        RenderSettings.fogColor = Blend(env.m_fogColorDay, env.m_fogColorNight, env.m_fogColorMorning, env.m_fogColorEvening, dayInt, nightInt, morningInt, eveningInt);
        m_sunFogColor = Blend(env.m_fogColorSunDay, env.m_fogColorSunNight, env.m_fogColorSunMorning, env.m_fogColorSunEvening, dayInt, nightInt, morningInt, eveningInt);

        // The sun rises in the east, and at noon stands m_sunAngle degrees above the southern horizon.
        float around = (m_debugTime - 0.25f) * 2f * Mathf.PI;
        float tilt = env.m_sunAngle * Mathf.Deg2Rad;
        var towardSun = new Vector3(Mathf.Cos(around), Mathf.Sin(around) * Mathf.Sin(tilt), -Mathf.Sin(around) * Mathf.Cos(tilt));
        m_dirLight.transform.forward = -towardSun;
    }

    private static Color Blend(Color day, Color night, Color morning, Color evening, float dayInt, float nightInt, float morningInt, float eveningInt)
    {
        return day * dayInt + night * nightInt + morning * morningInt + evening * eveningInt;
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();

    public GameObject GetPrefab(string name) => m_prefabs.FirstOrDefault(prefab => prefab != null && prefab.name == name);
    public List<string> GetPrefabNames() => m_prefabs.Where(prefab => prefab != null).Select(prefab => prefab.name).ToList();

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public float m_waterLevel = 30f;
    private readonly HashSet<string> m_globalKeys = new HashSet<string>();

    public bool GetGlobalKey(string name) => m_globalKeys.Contains(name.ToLowerInvariant());
    public void SetGlobalKey(string name) => m_globalKeys.Add(name.ToLowerInvariant());
    public void RemoveGlobalKey(string name) => m_globalKeys.Remove(name.ToLowerInvariant());

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }
}

public enum LiquidType
{
    Water
}

public class Floating : MonoBehaviour
{
    // The water level where the ground at the point lies under water, else -10000.
    public static float GetLiquidLevel(Vector3 p, float waveFactor, LiquidType type)
    {
        ZoneSystem zoneSystem = ZoneSystem.instance;
        if (zoneSystem == null)
        {
            return -10000f;
        }

        float waterLevel = zoneSystem.m_waterLevel;
        bool ground = Physics.Raycast(new Vector3(p.x, 10000f, p.z), Vector3.down, out RaycastHit hit, 20000f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
        // waveFactor and type go unused, so the surface is flat at m_waterLevel, without the waves
        // the game's water has; for example, with the ground top at y 32 the answer is -10000
        // until the water level is raised above 32.
        return !ground || hit.point.y < waterLevel ? waterLevel : -10000f;
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft = 1
    }

    public static MessageHud instance;
    public readonly List<string> m_messages = new List<string>();

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool insertFront = false, bool localize = true)
    {
        // Only records and prints the text: amount, icon, insertFront and localize are ignored,
        // and nothing is drawn or localized as in the game.
        m_messages.Add(text);
        System.Console.WriteLine("[HUD " + type + "] " + text);
    }

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }
}
