// Stand-in for the game (not available here): effects — effect lists, sound and timed-destruction helpers,
// camera shake, particle scaling and the audio manager.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;

/// <summary>A list of effect prefabs spawned together (a hit, a placement, a splash).</summary>
[Serializable]
public class EffectList
{
    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public bool m_randomRotation;
        public bool m_scale;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    public bool HasEffects()
    {
        if (m_effectPrefabs == null)
        {
            return false;
        }
        foreach (EffectData data in m_effectPrefabs)
        {
            if (data != null && data.m_enabled && data.m_prefab != null)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>Spawns every enabled effect at the position (none here is attached to the parent or keeps to one variant).</summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1)
    {
        List<GameObject> created = new List<GameObject>();
        if (m_effectPrefabs == null)
        {
            return created.ToArray();
        }
        foreach (EffectData data in m_effectPrefabs)
        {
            if (data == null || !data.m_enabled || data.m_prefab == null)
            {
                continue;
            }
            Quaternion rot = data.m_randomRotation ? Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) : baseRot;
            GameObject go = UnityEngine.Object.Instantiate(data.m_prefab, basePos, rot);
            if (data.m_scale)
            {
                go.transform.localScale = go.transform.localScale * scale;
            }
            created.Add(go);
        }
        return created.ToArray();
    }
}

/// <summary>A sound effect: plays one of its clips with random pitch and volume.</summary>
public class ZSFX : MonoBehaviour
{
    public bool m_playOnAwake = true;
    public AudioClip[] m_audioClips = new AudioClip[0];
    public float m_minPitch = 1f;
    public float m_maxPitch = 1f;
    public float m_minVol = 1f;
    public float m_maxVol = 1f;

    private AudioSource m_audioSource;

    private void Awake()
    {
        m_audioSource = GetComponent<AudioSource>();
        if (m_playOnAwake)
        {
            Play();
        }
    }

    public void Play()
    {
        if (m_audioSource == null || m_audioClips == null || m_audioClips.Length == 0)
        {
            return;
        }
        m_audioSource.clip = m_audioClips[UnityEngine.Random.Range(0, m_audioClips.Length)];
        m_audioSource.pitch = UnityEngine.Random.Range(m_minPitch, m_maxPitch);
        m_audioSource.volume = UnityEngine.Random.Range(m_minVol, m_maxVol);
        m_audioSource.Play();
    }
}

/// <summary>Destroys its object after a time (effects clean themselves up).</summary>
public class TimedDestruction : MonoBehaviour
{
    public float m_timeout = 1f;
    public bool m_triggerOnAwake = true;

    private void Awake()
    {
        if (m_triggerOnAwake)
        {
            Trigger();
        }
    }

    public void Trigger() => Invoke(nameof(DestroyNow), m_timeout);

    private void DestroyNow()
    {
        ZNetView view = GetComponent<ZNetView>();
        if (view != null && ZNetScene.instance != null)
        {
            ZNetScene.instance.Destroy(gameObject);
        }
        else
        {
            Destroy(gameObject);
        }
    }
}

/// <summary>Marks an effect whose particle emission the game scales by its intensity setting.</summary>
public class ParticleIntensityScaler : MonoBehaviour
{
}

/// <summary>Shakes the game camera when spawned near it.</summary>
public class CamShaker : MonoBehaviour
{
    public float m_strength = 1f;
    public float m_range = 50f;

    private void Start()
    {
        if (GameCamera.instance != null && Vector3.Distance(GameCamera.instance.transform.position, transform.position) < m_range)
        {
            GameCamera.instance.AddShake(transform.position, m_range, m_strength);
        }
    }
}

/// <summary>Owns the game's audio mixer (music, SFX, ambience groups).</summary>
public class AudioMan : MonoBehaviour
{
    public static AudioMan instance;

    public AudioMixer m_masterMixer;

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
}
