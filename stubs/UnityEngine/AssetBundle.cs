// Stand-in for the Unity engine (not available here): asset bundles read from the stand-in's own placeholder text format.
namespace UnityEngine
{
    public class AssetBundle : Object { }
}
