// Stand-in for the Unity engine (not available here): the object model, its life cycle and the frame loop.
namespace UnityEngine
{
    public class Object { }
    public sealed class GameObject : Object { }
    public class Component : Object { }
    public class Transform : Component { }
    public class Behaviour : Component { }
    public class MonoBehaviour : Behaviour { }
    public static class Time { }
    public static class Debug { }
    public static class Application { }
    public enum HideFlags { None = 0, HideAndDontSave = 61 }
    [System.AttributeUsage(System.AttributeTargets.Field)]
    public sealed class SerializeField : System.Attribute { }
}
namespace UnityEngine { public class ScriptableObject : Object { } }
