// Stand-in for the Unity engine (not available here): renderers, meshes, materials and particles that hold what is set on them.
namespace UnityEngine
{
    public class Renderer : Component { }
    public class MeshRenderer : Renderer { }
    public class MeshFilter : Component { }
    public sealed class Mesh : Object { }
    public class Material : Object { }
    public sealed class Shader : Object { }
    public class Texture : Object { }
    public sealed class Texture2D : Texture { }
    public sealed class Sprite : Object { }
    public sealed class ParticleSystem : Component { }
    public sealed class ParticleSystemRenderer : Renderer { }
    public class Gradient { }
    public class AnimationCurve { }
}
namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}
