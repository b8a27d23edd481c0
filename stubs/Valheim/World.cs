// Stand-in for the game (not available here): the world — terrain and zones, water, weather, global keys and
// the game's session switches.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>An integer 2D vector (zone and inventory grid coordinates).</summary>
[Serializable]
public struct Vector2i
{
    public int x;
    public int y;

    public Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }
}

/// <summary>World modifiers kept as global keys.</summary>
public enum GlobalKeys
{
    NoBuildCost,
    NoCraftCost,
    NoWorkbench,
    PassiveMobs,
    AllPiecesUnlocked,
    AllRecipesUnlocked
}

/// <summary>Zones, terrain height queries, the water level and the global keys.</summary>
public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;

    public const float c_ZoneSize = 64f;

    public int m_activeArea = 2;
    public int m_activeDistantArea = 1;
    public float m_waterLevel = 30f;

    /// <summary>Stand-in only: the terrain height function (world x, z → y); set by GameWorld.</summary>
    public Func<float, float, float> TerrainHeight = (x, z) => 0f;

    private readonly HashSet<string> m_globalKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public static Vector2i GetZone(Vector3 point)
    {
        return new Vector2i(Mathf.FloorToInt((point.x + c_ZoneSize / 2f) / c_ZoneSize),
            Mathf.FloorToInt((point.z + c_ZoneSize / 2f) / c_ZoneSize));
    }

    /// <summary>Zones around the reference position (active plus distant area) are loaded.</summary>
    public bool IsZoneLoaded(Vector3 point)
    {
        Vector3 reference = ZNet.instance != null ? ZNet.instance.GetReferencePosition() : Vector3.zero;
        Vector2i zone = GetZone(point);
        Vector2i refZone = GetZone(reference);
        int area = m_activeArea + m_activeDistantArea;
        return Math.Abs(zone.x - refZone.x) <= area && Math.Abs(zone.y - refZone.y) <= area;
    }

    /// <summary>The terrain height under a point (vegetation and buildings ignored).</summary>
    public float GetGroundHeight(Vector3 p) => TerrainHeight(p.x, p.z);

    public bool GetGroundHeight(Vector3 p, out float height)
    {
        if (!IsZoneLoaded(p))
        {
            height = 0f;
            return false;
        }
        height = TerrainHeight(p.x, p.z);
        return true;
    }

    private static int s_solidMask;

    private static int SolidMask()
    {
        if (s_solidMask == 0)
        {
            s_solidMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
        }
        return s_solidMask;
    }

    /// <summary>The highest solid surface (terrain, buildings, rocks) below a point raised by the margin (none by default).</summary>
    public bool GetSolidHeight(Vector3 p, out float height, int heightMargin = 0)
    {
        return GetSolidHeight(p, out height, out Vector3 _, out GameObject _, heightMargin);
    }

    public bool GetSolidHeight(Vector3 p, out float height, out Vector3 normal, out GameObject go, int heightMargin = 0)
    {
        Vector3 origin = new Vector3(p.x, p.y + heightMargin, p.z);
        if (Physics.Raycast(origin, Vector3.down, out RaycastHit hit, 2000f, SolidMask(), QueryTriggerInteraction.Ignore))
        {
            height = hit.point.y;
            normal = hit.normal;
            go = hit.collider.gameObject;
            return true;
        }
        height = 0f;
        normal = Vector3.up;
        go = null;
        return false;
    }

    /// <summary>Terrain point, normal, biome and heightmap under a point (the point's y is set to the ground).</summary>
    public bool GetGroundData(ref Vector3 p, out Vector3 normal, out Heightmap.Biome biome, out Heightmap.BiomeArea biomeArea, out Heightmap hmap)
    {
        hmap = Heightmap.FindHeightmap(p);
        biome = Heightmap.Biome.None;
        biomeArea = Heightmap.BiomeArea.Everything;
        normal = Vector3.up;
        if (hmap == null)
        {
            return false;
        }
        const float step = 0.5f;
        float h = TerrainHeight(p.x, p.z);
        float hx = TerrainHeight(p.x + step, p.z);
        float hz = TerrainHeight(p.x, p.z + step);
        normal = Vector3.Cross(new Vector3(0f, hz - h, step), new Vector3(step, hx - h, 0f)).normalized;
        p.y = h;
        biome = hmap.GetBiome(p);
        biomeArea = Heightmap.BiomeArea.Median;
        return true;
    }

    // Global keys ---------------------------------------------------------------------------

    public bool GetGlobalKey(GlobalKeys key) => m_globalKeys.Contains(key.ToString());
    public void SetGlobalKey(string name) => m_globalKeys.Add(name);
    public void RemoveGlobalKey(string name) => m_globalKeys.Remove(name);
    public List<string> GetGlobalKeys() => new List<string>(m_globalKeys);
}

/// <summary>The terrain component beside the terrain collider: biome and ground paint.</summary>
public class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome
    {
        None = 0,
        Meadows = 1,
        Ocean = 256
    }

    [Flags]
    public enum BiomeArea
    {
        Median = 2,
        Everything = 3
    }

    private static readonly List<Heightmap> s_heightmaps = new List<Heightmap>();

    private void Awake()
    {
        s_heightmaps.Add(this);
    }

    private void OnDestroy()
    {
        s_heightmaps.Remove(this);
    }

    /// <summary>The terrain covering a point (this stand-in has one terrain for the whole world).</summary>
    public static Heightmap FindHeightmap(Vector3 point) => s_heightmaps.Count > 0 ? s_heightmaps[0] : null;

    /// <summary>Ground below the water level is ocean, the rest meadows.</summary>
    public Biome GetBiome(Vector3 point)
    {
        ZoneSystem zones = ZoneSystem.instance;
        if (zones == null)
        {
            return Biome.Meadows;
        }
        return zones.GetGroundHeight(point) < zones.m_waterLevel ? Biome.Ocean : Biome.Meadows;
    }

    /// <summary>Paint: r dirt, g cultivated, b paved. Nothing paints the ground here, so it is grass (black) everywhere.</summary>
    public Color GetPaintMask(Vector3 point) => Color.black;
}

/// <summary>A body of water with a flat surface; covers the region of its collider's bounds.</summary>
public class WaterVolume : MonoBehaviour
{
    private static readonly List<WaterVolume> s_instances = new List<WaterVolume>();

    private Collider m_collider;

    private void Awake()
    {
        m_collider = GetComponent<Collider>();
        s_instances.Add(this);
    }

    private void OnDestroy()
    {
        s_instances.Remove(this);
    }

    public static List<WaterVolume> Instances => s_instances;

    /// <summary>True when the point's x/z lies over this volume.</summary>
    public bool Covers(Vector3 point)
    {
        if (m_collider == null)
        {
            return false;
        }
        Bounds b = m_collider.bounds;
        return point.x >= b.min.x && point.x <= b.max.x && point.z >= b.min.z && point.z <= b.max.z;
    }

    public float GetWaterSurface(Vector3 point, float waveFactor = 1f)
    {
        float level = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
        return level;
    }
}

/// <summary>Water level queries for floating things.</summary>
public class Floating : MonoBehaviour
{
    /// <summary>The water surface height at a point, or -10000 where no water covers it.</summary>
    public static float GetWaterLevel(Vector3 p, ref WaterVolume previousAndOut)
    {
        if (previousAndOut != null && previousAndOut.Covers(p))
        {
            return previousAndOut.GetWaterSurface(p);
        }
        foreach (WaterVolume volume in WaterVolume.Instances)
        {
            if (volume != null && volume.isActiveAndEnabled && volume.Covers(p))
            {
                previousAndOut = volume;
                return volume.GetWaterSurface(p);
            }
        }
        previousAndOut = null;
        return -10000f;
    }
}

/// <summary>One weather preset.</summary>
[Serializable]
public class EnvSetup
{
    public string m_name = "";
    public bool m_default;
    public bool m_isWet;
    public float m_windMin;
    public float m_windMax = 1f;
}

/// <summary>Time of day, weather and wind.</summary>
public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;

    public long m_dayLengthSec = 1800L;
    public bool m_debugWind;
    public List<EnvSetup> m_environments = new List<EnvSetup>();

    private float m_debugWindAngle;
    private float m_debugWindIntensity;
    private EnvSetup m_currentEnv;
    private string m_forceEnv = "";
    private float m_windAngle = 45f;

    private void Awake()
    {
        instance = this;
        if (m_environments.Count == 0)
        {
            m_environments.Add(new EnvSetup { m_name = "Clear", m_default = true, m_windMin = 0.1f, m_windMax = 0.6f });
            m_environments.Add(new EnvSetup { m_name = "Rain", m_isWet = true, m_windMin = 0.5f, m_windMax = 1f });
            m_environments.Add(new EnvSetup { m_name = "ThunderStorm", m_isWet = true, m_windMin = 0.8f, m_windMax = 1f });
        }
        m_currentEnv = m_environments.Find(e => e.m_default) ?? m_environments[0];
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    private void Update()
    {
        EnvSetup wanted = string.IsNullOrEmpty(m_forceEnv) ? m_environments.Find(e => e.m_default) : GetEnv(m_forceEnv);
        if (wanted != null)
        {
            m_currentEnv = wanted;
        }
        // The ambient wind turns slowly, one full turn in a game day.
        m_windAngle = Mathf.Repeat(m_windAngle + 360f * Time.deltaTime / Mathf.Max(1f, m_dayLengthSec), 360f);
    }

    public EnvSetup GetEnv(string name) => m_environments.Find(e => e.m_name == name);
    public EnvSetup GetCurrentEnvironment() => m_currentEnv;

    /// <summary>Forces a weather preset by name; an empty name returns to the default weather.</summary>
    public void SetForceEnvironment(string env)
    {
        m_forceEnv = env ?? "";
        EnvSetup forced = GetEnv(m_forceEnv);
        if (forced != null)
        {
            m_currentEnv = forced;
        }
        else if (m_forceEnv.Length == 0)
        {
            m_currentEnv = m_environments.Find(e => e.m_default) ?? m_currentEnv;
        }
    }

    /// <summary>True while the current weather is wet (rain).</summary>
    public static bool IsWet() => instance != null && instance.m_currentEnv != null && instance.m_currentEnv.m_isWet;

    public void SetDebugWind(float angle, float intensity)
    {
        m_debugWind = true;
        m_debugWindAngle = angle;
        m_debugWindIntensity = Mathf.Clamp01(intensity);
    }

    public void ResetDebugWind() => m_debugWind = false;

    /// <summary>The direction the wind blows towards (horizontal, unit length).</summary>
    public Vector3 GetWindDir()
    {
        float angle = m_debugWind ? m_debugWindAngle : m_windAngle;
        return Quaternion.Euler(0f, angle, 0f) * Vector3.forward;
    }

    /// <summary>Wind strength 0..1: the debug value, or the middle of the weather's range.</summary>
    public float GetWindIntensity()
    {
        if (m_debugWind)
        {
            return m_debugWindIntensity;
        }
        return m_currentEnv != null ? (m_currentEnv.m_windMin + m_currentEnv.m_windMax) * 0.5f : 0f;
    }
}

/// <summary>The game's build version.</summary>
public static class Version
{
    public const int m_major = 0;
    public const int m_minor = 220;
    public const int m_patch = 5;

    public static string GetVersionString(bool includeMercurialHash = false)
    {
        return m_major + "." + m_minor + "." + m_patch + (includeMercurialHash ? " (stand-in)" : "");
    }
}

/// <summary>Session switches of the running game.</summary>
public class Game : MonoBehaviour
{
    /// <summary>The world level (world modifier), 0 by default.</summary>
    public static int m_worldLevel = 0;

    /// <summary>Multiplier on durability drain.</summary>
    public static float m_durabilityRate = 1f;

    /// <summary>Nothing pauses the game here.</summary>
    public static bool IsPaused() => false;
}
