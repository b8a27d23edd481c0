// Stand-in for the Unity engine (not available here): audio sources and clips that hold what is set on them; nothing is played.
namespace UnityEngine
{
    public sealed class AudioClip : Object { }
    public sealed class AudioSource : Behaviour { }
    public sealed class AudioLowPassFilter : Behaviour { }
}
namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}
