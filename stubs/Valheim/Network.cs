// Stand-in for the game (not available here): the world's network layer as a single-player session sees it
// (ZNet, ZNetScene, ZNetView, ZDO), stable string hashes and the platform preference store.
using System;
using System.Collections.Generic;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>A hash that is the same on every run and platform (FNV-1a over the UTF-16 code units).</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint hash = 2166136261u;
            foreach (char c in str)
            {
                hash = (hash ^ c) * 16777619u;
            }
            return (int)hash;
        }
    }
}

/// <summary>Key/value preferences of the platform (kept in memory for the process).</summary>
public static class PlatformPrefs
{
    private static readonly Dictionary<string, string> s_values = new Dictionary<string, string>();

    public static bool HasKey(string key) => s_values.ContainsKey(key);
    public static string GetString(string key, string defaultValue = "") => s_values.TryGetValue(key, out string value) ? value : defaultValue;
    public static void SetString(string key, string value) => s_values[key] = value;
}

/// <summary>Hashes of the common ZDO keys.</summary>
public static class ZDOVars
{
    public static readonly int s_variant = "variant".GetStableHashCode();
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_content = "Content".GetStableHashCode();
    public static readonly int s_startTime = "StartTime".GetStableHashCode();
    public static readonly int s_item = "item".GetStableHashCode();
    public static readonly int s_creator = "creator".GetStableHashCode();
}

/// <summary>One networked object's stored state: typed values under hashed keys, and an owner.</summary>
public class ZDO
{
    private readonly Dictionary<int, object> m_values = new Dictionary<int, object>();
    private long m_owner;

    public void SetPrefab(int prefab) => Set("__prefab", prefab);

    public void SetOwner(long owner) => m_owner = owner;
    public bool IsOwner() => ZNet.instance == null || m_owner == ZNet.GetUID();

    private T Get<T>(int hash, T defaultValue) => m_values.TryGetValue(hash, out object value) && value is T typed ? typed : defaultValue;

    public void Set(string name, int value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, float value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, long value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, int value) => m_values[hash] = value;
    public void Set(int hash, float value) => m_values[hash] = value;
    public void Set(int hash, long value) => m_values[hash] = value;
    public void Set(int hash, string value) => m_values[hash] = value;

    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);
    public int GetInt(int hash, int defaultValue = 0) => Get(hash, defaultValue);
    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(name.GetStableHashCode(), defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => Get(hash, defaultValue);
    public long GetLong(string name, long defaultValue = 0L) => GetLong(name.GetStableHashCode(), defaultValue);
    public long GetLong(int hash, long defaultValue = 0L) => Get(hash, defaultValue);
    public string GetString(int hash, string defaultValue = "") => Get(hash, defaultValue);
}

/// <summary>The session: a local single-player world with its identity, clock and save event.</summary>
public class ZNet : MonoBehaviour
{
    public static ZNet instance;

    /// <summary>The loaded world's identity.</summary>
    public static World World { get; set; }

    /// <summary>True for a local single-player game.</summary>
    public static bool IsSinglePlayer { get; set; } = true;

    /// <summary>Raised when the world starts saving.</summary>
    public static event Action WorldSaveStarted;

    private static long s_uid = 1L;
    private double m_netTime;
    private Vector3 m_referencePosition;

    public static long GetUID() => s_uid;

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

    private void Update()
    {
        m_netTime += Time.deltaTime;
        if (Player.m_localPlayer != null)
        {
            m_referencePosition = Player.m_localPlayer.transform.position;
        }
    }

    public bool IsDedicated() => false;

    /// <summary>World time in seconds since the world was made.</summary>
    public double GetTimeSeconds() => m_netTime;

    /// <summary>Stand-in only: sets the world clock (the game reads it from the world save).</summary>
    public void SetNetTime(double seconds) => m_netTime = seconds;

    /// <summary>The centre of the active area: the local player.</summary>
    public Vector3 GetReferencePosition() => m_referencePosition;
    public void SetReferencePosition(Vector3 position) => m_referencePosition = position;

    /// <summary>Saves the world: raises <see cref="WorldSaveStarted"/>.</summary>
    public void Save(bool sync)
    {
        Debug.Log("World save started");
        WorldSaveStarted?.Invoke();
    }
}

/// <summary>A world's identity.</summary>
public class World
{
    public long m_uid;

    public World(long uid)
    {
        m_uid = uid;
    }
}

/// <summary>The network's object scene: the prefab table and the networked instances.</summary>
public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new List<GameObject>();
    public List<GameObject> m_nonNetViewPrefabs = new List<GameObject>();

    private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();

    private void Awake()
    {
        instance = this;
        RebuildNamedPrefabs();
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    /// <summary>Indexes every listed prefab under the stable hash of its name.</summary>
    public void RebuildNamedPrefabs()
    {
        m_namedPrefabs.Clear();
        foreach (GameObject prefab in m_prefabs)
        {
            if (prefab != null)
            {
                m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
            }
        }
        foreach (GameObject prefab in m_nonNetViewPrefabs)
        {
            if (prefab != null)
            {
                m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
            }
        }
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());

    public GameObject GetPrefab(int hash)
    {
        if (m_namedPrefabs.TryGetValue(hash, out GameObject prefab) && prefab != null)
        {
            return prefab;
        }
        return null;
    }

    /// <summary>Adds a prefab to the table (how mods register their own).</summary>
    public void AddPrefab(GameObject prefab)
    {
        if (!m_prefabs.Contains(prefab))
        {
            m_prefabs.Add(prefab);
        }
        m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    /// <summary>True when a point lies within the active area (in zones) around a reference point.</summary>
    public static bool InActiveArea(Vector3 point, Vector3 refPoint)
    {
        int area = ZoneSystem.instance != null ? ZoneSystem.instance.m_activeArea : 2;
        Vector2i zone = ZoneSystem.GetZone(point);
        Vector2i refZone = ZoneSystem.GetZone(refPoint);
        return Math.Abs(zone.x - refZone.x) <= area && Math.Abs(zone.y - refZone.y) <= area;
    }

    internal ZDO CreateZDO(ZNetView view)
    {
        ZDO zdo = new ZDO();
        zdo.SetOwner(ZNet.GetUID());
        zdo.SetPrefab(PrefabNameOf(view.gameObject).GetStableHashCode());
        return zdo;
    }

    /// <summary>Removes a networked object from the world.</summary>
    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        if (view != null)
        {
            view.ResetZDO();
        }
        UnityEngine.Object.Destroy(go);
    }

    internal static string PrefabNameOf(GameObject go)
    {
        string name = go.name;
        int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return clone >= 0 ? name.Substring(0, clone) : name;
    }
}

/// <summary>Connects a GameObject to its ZDO. Prefabs (never awake) have none; live instances get one.</summary>
public class ZNetView : MonoBehaviour
{
    public bool m_persistent;
    public bool m_distant;
    public bool m_syncInitialScale;

    /// <summary>While set, new instances get no ZDO (placement ghosts and other local copies).</summary>
    public static bool m_forceDisableInit;

    private ZDO m_zdo;
    private bool m_disabled;
    private bool m_registered;

    private void Awake()
    {
        m_disabled = m_forceDisableInit;
        EnsureZDO();
    }

    // A live object in a running world gets its ZDO on first use, so components that awaken
    // before this one still see a valid view.
    private void EnsureZDO()
    {
        if (m_zdo == null && !m_registered && !m_disabled && !m_forceDisableInit && ZNetScene.instance != null && gameObject.activeInHierarchy)
        {
            m_zdo = ZNetScene.instance.CreateZDO(this);
            m_registered = true;
        }
    }

    public bool IsValid()
    {
        EnsureZDO();
        return m_zdo != null;
    }

    public ZDO GetZDO()
    {
        EnsureZDO();
        return m_zdo;
    }

    public bool IsOwner() => IsValid() && m_zdo.IsOwner();

    public void ClaimOwnership()
    {
        if (IsValid())
        {
            m_zdo.SetOwner(ZNet.GetUID());
        }
    }

    public void ResetZDO() => m_zdo = null;
}
