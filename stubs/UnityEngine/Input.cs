// Stand-in for the Unity engine (not available here): key codes and key states that the host sets.
namespace UnityEngine
{
    public enum KeyCode { None = 0 }
}
