// Stand-in for the Unity engine (not available here): a plain rigid-body step, colliders and scene queries.
namespace UnityEngine
{
    public class Rigidbody : Component { }
    public class Collider : Component { }
    public class BoxCollider : Collider { }
    public class SphereCollider : Collider { }
    public class CapsuleCollider : Collider { }
    public class MeshCollider : Collider { }
    public static class Physics { }
    public class Collision { }
    public struct ContactPoint { }
    public struct RaycastHit { }
    public struct LayerMask { }
    public enum ForceMode { Force, Acceleration, Impulse, VelocityChange }
}
