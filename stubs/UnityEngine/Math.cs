// Stand-in for the Unity engine (not available here): vector, quaternion and bounds math.
namespace UnityEngine
{
    public struct Vector2 { }
    public struct Vector3 { }
    public struct Vector4 { }
    public struct Quaternion { }
    public struct Matrix4x4 { }
    public struct Bounds { }
    public struct Color { }
    public struct Color32 { }
    public struct Ray { }
    public struct Plane { }
    public struct Rect { }
    public static class Mathf { }
    public static class Random { }
}
