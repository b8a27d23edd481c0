// Stand-in for the BepInEx mod loader (not available here): a small working replacement.
namespace BepInEx
{
    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour { }
    [System.AttributeUsage(System.AttributeTargets.Class)]
    public sealed class BepInPlugin : System.Attribute { public BepInPlugin(string guid, string name, string version) { } }
    [System.AttributeUsage(System.AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : System.Attribute { public BepInDependency(string guid) { } }
    public static class Paths { }
}
namespace BepInEx.Configuration
{
    public class ConfigFile { }
    public class ConfigEntry<T> { }
}
namespace BepInEx.Logging { }
