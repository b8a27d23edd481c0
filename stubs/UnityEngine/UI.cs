// Stand-in for the Unity engine (not available here): UI, GUI and text objects that hold what is set on them; nothing is drawn.
namespace UnityEngine
{
    public sealed class RectTransform : Transform { }
}
namespace UnityEngine.UI
{
    public class Image : Behaviour { }
    public class Button : Behaviour { }
    public struct Navigation { }
}
namespace UnityEngine.EventSystems
{
    public class EventSystem : UnityEngine.Behaviour { }
}
namespace UnityEngine.Events
{
    public delegate void UnityAction();
}
namespace UnityEngine.SceneManagement
{
    public struct Scene { }
}
namespace TMPro
{
    public class TMP_Text : UnityEngine.Behaviour { }
}
