// Stand-in for the Unity engine (not available here): audio sources, clips, filters and mixers that hold what is
// set on them. Nothing is heard: a clip is silent samples of a length, and a source "plays" on the real-time clock
// (Time.unscaledTime, as audio ignores the time scale) from Play until Stop or until the clip's length (scaled by
// the pitch) has passed; a looping source plays until stopped.
using System;
using System.Collections.Generic;
using UnityEngine.Audio;

namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        private AudioClip()
        {
        }

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }

        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples <= 0 || channels <= 0 || frequency <= 0)
            {
                throw new ArgumentException("AudioClip.Create: samples, channels and frequency must be positive");
            }
            return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency };
        }
    }

    public sealed class AudioSource : Behaviour
    {
        private AudioClip _clip;
        private float _pitch = 1f;
        private bool _playing;
        private bool _paused;
        private float _position;
        private float _resumedAt;

        public float volume { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float spread { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; } = AudioRolloffMode.Logarithmic;
        public float reverbZoneMix { get; set; } = 1f;
        public bool bypassReverbZones { get; set; }
        public AudioMixerGroup outputAudioMixerGroup { get; set; }

        /// <summary>Changing the clip stops what was playing, as in Unity.</summary>
        public AudioClip clip
        {
            get { return _clip; }
            set
            {
                if (value != _clip)
                {
                    Stop();
                }
                _clip = value;
            }
        }

        public float pitch
        {
            get { return _pitch; }
            set
            {
                // The position so far was made at the old pitch.
                _position = Position();
                _resumedAt = Time.unscaledTime;
                _pitch = value;
            }
        }

        public bool isPlaying => _playing && !_paused && !Finished();

        /// <summary>Playback position in seconds of the clip.</summary>
        public float time
        {
            get
            {
                if (!_playing || _clip == null)
                {
                    return 0f;
                }
                float position = Position();
                return loop && _clip.length > 0f ? position % _clip.length : Mathf.Min(position, _clip.length);
            }
            set
            {
                _position = value;
                _resumedAt = Time.unscaledTime;
            }
        }

        public void Play()
        {
            if (!isActiveAndEnabled)
            {
                Debug.LogWarning("Can not play a disabled audio source");
                return;
            }
            if (_clip == null)
            {
                return;
            }
            _playing = true;
            _paused = false;
            _position = 0f;
            _resumedAt = Time.unscaledTime;
        }

        public void Stop()
        {
            _playing = false;
            _paused = false;
            _position = 0f;
        }

        public void Pause()
        {
            if (_playing && !_paused)
            {
                _position = Position();
                _paused = true;
            }
        }

        public void UnPause()
        {
            if (_paused)
            {
                _paused = false;
                _resumedAt = Time.unscaledTime;
            }
        }

        private float Position()
        {
            return _paused || !_playing ? _position : _position + (Time.unscaledTime - _resumedAt) * Mathf.Abs(_pitch);
        }

        private bool Finished()
        {
            return !loop && (_clip == null || Position() >= _clip.length);
        }
    }

    public sealed class AudioLowPassFilter : Behaviour
    {
        public float cutoffFrequency { get; set; } = 5000f;
    }

    public enum AudioRolloffMode
    {
        Logarithmic = 0
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object
    {
        internal AudioMixerGroup()
        {
        }

        /// <summary>Path from the master group, e.g. "Master/SFX".</summary>
        internal string Path { get; set; }
    }

    public class AudioMixer : Object
    {
        private readonly List<AudioMixerGroup> _groups = new List<AudioMixerGroup>();

        /// <summary>
        /// Stand-in only (Unity makes mixers in the editor): a mixer with a "Master" group and the given groups
        /// below it, each a path such as "SFX" or "SFX/Water".
        /// </summary>
        public AudioMixer(string name, params string[] groupPaths)
        {
            this.name = name;
            AddGroup("Master");
            foreach (string path in groupPaths)
            {
                AddGroup("Master/" + path);
            }
        }

        /// <summary>The groups whose path from the master contains subPath (case-sensitive), in creation order.</summary>
        public AudioMixerGroup[] FindMatchingGroups(string subPath)
        {
            return _groups.FindAll(g => g.Path.Contains(subPath)).ToArray();
        }

        private void AddGroup(string path)
        {
            _groups.Add(new AudioMixerGroup { name = path.Substring(path.LastIndexOf('/') + 1), Path = path });
        }
    }
}
