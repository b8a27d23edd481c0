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
        public int m_variant = -1;
        public bool m_attach;
        public bool m_follow;
        public bool m_inheritParentRotation;
        public bool m_inheritParentScale;
        public bool m_multiplyParentVisualScale;
        public bool m_randomRotation;
        public bool m_scale;
        public string m_childTransform = "";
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

    /// <summary>Spawns every enabled effect at the position (attached to the parent where asked).</summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1)
    {
        List<GameObject> created = new List<GameObject>();
        if (m_effectPrefabs == null)
        {
            return created.ToArray();
        }
        foreach (EffectData data in m_effectPrefabs)
        {
            if (data == null || !data.m_enabled || data.m_prefab == null || (data.m_variant >= 0 && variant >= 0 && data.m_variant != variant))
            {
                continue;
            }
            Transform parent = baseParent;
            Vector3 pos = basePos;
            if (parent != null && !string.IsNullOrEmpty(data.m_childTransform))
            {
                Transform child = parent.Find(data.m_childTransform);
                if (child != null)
                {
                    parent = child;
                    pos = child.position;
                }
            }
            Quaternion rot = data.m_randomRotation ? Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f)
                : data.m_inheritParentRotation && parent != null ? parent.rotation : baseRot;
            GameObject go = UnityEngine.Object.Instantiate(data.m_prefab, pos, rot);
            if (data.m_scale)
            {
                go.transform.localScale = go.transform.localScale * scale;
            }
            if (data.m_attach && parent != null)
            {
                go.transform.SetParent(parent, true);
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

    public void Trigger(float timeout) => Invoke(nameof(DestroyNow), timeout);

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

/// <summary>Scales its particle systems' emission by a global intensity setting.</summary>
public class ParticleIntensityScaler : MonoBehaviour
{
    public float m_intensity = 1f;
}

/// <summary>Shakes the game camera when spawned near it.</summary>
public class CamShaker : MonoBehaviour
{
    public float m_strength = 1f;
    public float m_range = 50f;
    public float m_delay;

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
