// Stand-in for the Unity engine (not available here): renderers, meshes, materials, shaders, textures, sprites,
// lights, gradients, curves, LOD groups, cameras and the screen. They hold what is set on them and compute what
// follows from it (mesh and renderer bounds, mesh normals, curve values); nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// A renderer's world bounds come from the virtual TryGetLocalBounds, which only MeshRenderer
    /// overrides (using its MeshFilter's mesh), passed through PresentGeometry.TransformBounds. A
    /// material copies its shader's declared defaults when the shader is set, then holds every
    /// property written to it in one name-keyed dictionary, with texture scale and offset stored
    /// under NAME_ST. A mesh recomputes its bounds whenever vertices or triangles are set, and
    /// recomputes its normals only when asked.
    /// </summary>
    public class Renderer : Component
    {
        private Material[] _materials = new Material[0];

        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        public bool allowOcclusionWhenDynamic { get; set; } = true;

        public Material sharedMaterial
        {
            get { return _materials.Length > 0 ? _materials[0] : null; }
            set
            {
                Material[] next = _materials.Length > 0 ? (Material[])_materials.Clone() : new Material[1];
                next[0] = value;
                _materials = next;
            }
        }

        // Unity hands out a copy of the slot array; writing it back is what changes the slots.
        public Material[] sharedMaterials
        {
            get { return (Material[])_materials.Clone(); }
            set { _materials = value != null ? (Material[])value.Clone() : new Material[0]; }
        }

        public void GetSharedMaterials(List<Material> m)
        {
            m.Clear();
            m.AddRange(_materials);
        }

        /// <summary>World-space box around what this renderer shows, from its local box and the transform.</summary>
        public Bounds bounds
        {
            get
            {
                Bounds local;
                if (!TryGetLocalBounds(out local))
                {
                    return new Bounds(transform.position, Vector3.zero);
                }
                return PresentGeometry.TransformBounds(transform, local);
            }
        }

        /// <summary>Local box of what is shown; false when there is nothing (the world box is then a point).</summary>
        internal virtual bool TryGetLocalBounds(out Bounds local)
        {
            local = default(Bounds);
            return false;
        }
    }

    public class MeshRenderer : Renderer
    {
        internal override bool TryGetLocalBounds(out Bounds local)
        {
            MeshFilter filter = GetComponent<MeshFilter>();
            Mesh mesh = filter != null ? filter.sharedMesh : null;
            local = mesh != null ? mesh.bounds : default(Bounds);
            return mesh != null;
        }
    }

    /// <summary>
    /// There are no local bounds here, so bounds is a point at the transform's position, whereas
    /// Unity's box covers the skinned mesh.
    /// </summary>
    public class SkinnedMeshRenderer : Renderer
    {
    }

    /// <summary>
    /// There are no local bounds here, so bounds is a point at the transform's position, whereas
    /// Unity's box covers the line's points.
    /// </summary>
    public class LineRenderer : Renderer
    {
    }

    /// <summary>
    /// There are no local bounds here, so bounds is a point at the transform's position, whereas
    /// Unity's box covers the trail.
    /// </summary>
    public class TrailRenderer : Renderer
    {
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    /// <summary>Vertex data held as set; bounds and normals are computed from it.</summary>
    public sealed class Mesh : Object
    {
        private Vector3[] _vertices = new Vector3[0];
        private Vector3[] _normals = new Vector3[0];
        private Vector2[] _uv = new Vector2[0];
        private readonly List<int[]> _subMeshes = new List<int[]> { new int[0] };

        public Mesh()
        {
        }

        public Bounds bounds { get; private set; }

        public void SetVertices(List<Vector3> inVertices)
        {
            _vertices = inVertices.ToArray();
            RecalculateBounds();
        }

        public void SetUVs(int channel, List<Vector2> uvs)
        {
            // Only channel 0 is kept; the other channels are ignored here, whereas Unity stores
            // each one.
            if (channel == 0)
            {
                _uv = uvs.ToArray();
            }
        }

        /// <summary>Refused with an error, as in Unity, when an index is not one of the vertices.</summary>
        public void SetTriangles(List<int> triangles, int submesh)
        {
            // Unlike Unity, this does not refuse an index count that is not a multiple of three.
            foreach (int index in triangles)
            {
                if (index < 0 || index >= _vertices.Length)
                {
                    Debug.LogError("Failed setting triangles. Some indices are referencing out of bounds vertices. IndexCount: "
                        + triangles.Count + ", VertexCount: " + _vertices.Length);
                    return;
                }
            }
            // A submesh index beyond the current submesh count adds empty submeshes here, whereas
            // Unity refuses it with an error.
            while (_subMeshes.Count <= submesh)
            {
                _subMeshes.Add(new int[0]);
            }
            _subMeshes[submesh] = triangles.ToArray();
            RecalculateBounds();
        }

        public void RecalculateBounds()
        {
            if (_vertices.Length == 0)
            {
                bounds = default(Bounds);
                return;
            }
            Vector3 min = _vertices[0];
            Vector3 max = _vertices[0];
            foreach (Vector3 v in _vertices)
            {
                min = Vector3.Min(min, v);
                max = Vector3.Max(max, v);
            }
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }

        /// <summary>Area-weighted face normals summed per vertex (faces wound clockwise, as Unity's front faces).</summary>
        public void RecalculateNormals()
        {
            Vector3[] sums = new Vector3[_vertices.Length];
            foreach (int[] sub in _subMeshes)
            {
                for (int i = 0; i + 2 < sub.Length; i += 3)
                {
                    Vector3 a = _vertices[sub[i]];
                    Vector3 face = Vector3.Cross(_vertices[sub[i + 1]] - a, _vertices[sub[i + 2]] - a);
                    sums[sub[i]] += face;
                    sums[sub[i + 1]] += face;
                    sums[sub[i + 2]] += face;
                }
            }
            for (int i = 0; i < sums.Length; i++)
            {
                sums[i] = sums[i].normalized;
            }
            _normals = sums;
        }

        /// <summary>Stand-in only: an axis-aligned box mesh (24 vertices, 12 triangles, outward normals) around a centre.</summary>
        internal static Mesh Box(string name, Vector3 center, Vector3 size)
        {
            Vector3 h = size * 0.5f;
            Vector3[] axes = { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back };
            List<Vector3> vertices = new List<Vector3>();
            List<int> triangles = new List<int>();
            foreach (Vector3 n in axes)
            {
                // Two axes spanning the face, chosen so that the winding is clockwise as seen from outside.
                Vector3 u = Mathf.Abs(n.y) > 0.5f ? Vector3.right : Vector3.up;
                Vector3 v = Vector3.Cross(u, n);
                int first = vertices.Count;
                foreach (Vector2 corner in new[] { new Vector2(-1, -1), new Vector2(-1, 1), new Vector2(1, 1), new Vector2(1, -1) })
                {
                    vertices.Add(center + Vector3.Scale(n + u * corner.x + v * corner.y, h));
                }
                triangles.AddRange(new[] { first, first + 1, first + 2, first, first + 2, first + 3 });
            }
            Mesh mesh = new Mesh { name = name };
            mesh.SetVertices(vertices);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateNormals();
            return mesh;
        }
    }

    /// <summary>
    /// A shader is a name plus the properties (with default values) a material made from it has. The built-in
    /// shaders the code asks for carry their documented properties; any other name gives a shader without declared
    /// properties, whose materials have just the properties set on them.
    /// </summary>
    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> s_shaders = new Dictionary<string, Shader>();
        private static readonly Dictionary<string, int> s_ids = new Dictionary<string, int>();

        internal readonly Dictionary<string, object> Defaults = new Dictionary<string, object>();

        private Shader(string shaderName)
        {
            name = shaderName;
        }

        internal int renderQueue { get; private set; } = 2000;

        public static Shader Find(string name)
        {
            Shader shader;
            // An unknown name gives a new shader with no declared properties here, whereas Unity's
            // Shader.Find returns null.
            if (!s_shaders.TryGetValue(name, out shader))
            {
                shader = new Shader(name);
                Declare(shader);
                s_shaders[name] = shader;
            }
            return shader;
        }

        public static int PropertyToID(string name)
        {
            int id;
            if (!s_ids.TryGetValue(name, out id))
            {
                id = s_ids.Count;
                s_ids[name] = id;
            }
            return id;
        }

        /// <summary>Nothing here sets a shader global, and Unity gives 0 for one never set.</summary>
        public static float GetGlobalFloat(int nameID) => 0f;

        private static void Declare(Shader shader)
        {
            switch (shader.name)
            {
                case "Standard":
                    Colors(shader, "_Color", Color.white, "_EmissionColor", Color.black);
                    Textures(shader, "_MainTex", "_MetallicGlossMap", "_BumpMap", "_ParallaxMap", "_OcclusionMap", "_EmissionMap", "_DetailMask", "_DetailAlbedoMap", "_DetailNormalMap");
                    Floats(shader, "_Cutoff", 0.5f, "_Glossiness", 0.5f, "_GlossMapScale", 1f, "_SmoothnessTextureChannel", 0f, "_Metallic", 0f,
                        "_SpecularHighlights", 1f, "_GlossyReflections", 1f, "_BumpScale", 1f, "_Parallax", 0.02f, "_OcclusionStrength", 1f,
                        "_DetailNormalMapScale", 1f, "_UVSec", 0f, "_Mode", 0f, "_SrcBlend", 1f, "_DstBlend", 0f, "_ZWrite", 1f);
                    break;
                case "Sprites/Default":
                    shader.renderQueue = 3000;
                    Colors(shader, "_Color", Color.white, "_RendererColor", Color.white);
                    Textures(shader, "_MainTex", "_AlphaTex");
                    Floats(shader, "PixelSnap", 0f, "_EnableExternalAlpha", 0f);
                    break;
                case "Legacy Shaders/Particles/Alpha Blended":
                    shader.renderQueue = 3000;
                    Colors(shader, "_TintColor", new Color(0.5f, 0.5f, 0.5f, 0.5f));
                    Textures(shader, "_MainTex");
                    Floats(shader, "_InvFade", 1f);
                    break;
            }
        }

        private static void Colors(Shader shader, params object[] pairs)
        {
            for (int i = 0; i < pairs.Length; i += 2)
            {
                shader.Defaults[(string)pairs[i]] = (Color)pairs[i + 1];
            }
        }

        private static void Floats(Shader shader, params object[] pairs)
        {
            for (int i = 0; i < pairs.Length; i += 2)
            {
                shader.Defaults[(string)pairs[i]] = (float)pairs[i + 1];
            }
        }

        private static void Textures(Shader shader, params string[] names)
        {
            foreach (string textureName in names)
            {
                shader.Defaults[textureName] = null;
                shader.Defaults[textureName + "_ST"] = new Vector4(1f, 1f, 0f, 0f);
            }
        }
    }

    /// <summary>
    /// Properties by name: colours, floats (ints are floats, as in Unity), vectors and textures (with their
    /// scale/offset in NAME_ST), keywords and the render queue. A material has the properties of its shader and
    /// every property set on it.
    /// </summary>
    public class Material : Object
    {
        private Shader _shader;
        private int _renderQueue = -1;
        private Dictionary<string, object> _props = new Dictionary<string, object>();
        private HashSet<string> _keywords = new HashSet<string>();

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Material(Material source)
        {
            name = source.name;
            _shader = source._shader;
            _renderQueue = source._renderQueue;
            _props = new Dictionary<string, object>(source._props);
            _keywords = new HashSet<string>(source._keywords);
        }

        /// <summary>Changing the shader keeps the values of properties with the same name, as Unity does.</summary>
        public Shader shader
        {
            get { return _shader; }
            set
            {
                _shader = value;
                if (value != null)
                {
                    foreach (KeyValuePair<string, object> p in value.Defaults)
                    {
                        if (!_props.ContainsKey(p.Key))
                        {
                            _props[p.Key] = p.Value;
                        }
                    }
                }
            }
        }

        /// <summary>-1 (the default) means the shader's queue.</summary>
        public int renderQueue
        {
            get { return _renderQueue >= 0 ? _renderQueue : (_shader != null ? _shader.renderQueue : 2000); }
            set { _renderQueue = value; }
        }

        public Texture mainTexture
        {
            get { return GetTexture("_MainTex"); }
            set { SetTexture("_MainTex", value); }
        }

        public Vector2 mainTextureOffset
        {
            get
            {
                Vector4 st = ScaleOffset("_MainTex");
                return new Vector2(st.z, st.w);
            }
            set { SetTextureOffset("_MainTex", value); }
        }

        public Vector2 mainTextureScale
        {
            get
            {
                Vector4 st = ScaleOffset("_MainTex");
                return new Vector2(st.x, st.y);
            }
            set { SetTextureScale("_MainTex", value); }
        }

        public bool HasProperty(string name)
        {
            // This is also true for a property that was only set on the material, whereas Unity
            // answers from the shader's own properties.
            return _props.ContainsKey(name);
        }

        public void SetColor(string name, Color value)
        {
            _props[name] = value;
        }

        public Color GetColor(string name)
        {
            object value;
            if (!_props.TryGetValue(name, out value))
            {
                return default(Color);
            }
            if (value is Vector4 v)
            {
                return new Color(v.x, v.y, v.z, v.w);
            }
            return value is Color c ? c : default(Color);
        }

        public void SetFloat(string name, float value)
        {
            _props[name] = value;
        }

        public float GetFloat(string name)
        {
            object value;
            return _props.TryGetValue(name, out value) && value is float f ? f : 0f;
        }

        public void SetInt(string name, int value)
        {
            _props[name] = (float)value;
        }

        public void SetTexture(string name, Texture value)
        {
            _props[name] = value;
            if (!_props.ContainsKey(name + "_ST"))
            {
                _props[name + "_ST"] = new Vector4(1f, 1f, 0f, 0f);
            }
        }

        public Texture GetTexture(string name)
        {
            object value;
            return _props.TryGetValue(name, out value) ? value as Texture : null;
        }

        public void SetTextureOffset(string name, Vector2 value)
        {
            Vector4 st = ScaleOffset(name);
            _props[name + "_ST"] = new Vector4(st.x, st.y, value.x, value.y);
        }

        public void SetTextureScale(string name, Vector2 value)
        {
            Vector4 st = ScaleOffset(name);
            _props[name + "_ST"] = new Vector4(value.x, value.y, st.z, st.w);
        }

        public void EnableKeyword(string keyword)
        {
            _keywords.Add(keyword);
        }

        public void DisableKeyword(string keyword)
        {
            _keywords.Remove(keyword);
        }

        private Vector4 ScaleOffset(string name)
        {
            object value;
            return _props.TryGetValue(name + "_ST", out value) && value is Vector4 st ? st : new Vector4(1f, 1f, 0f, 0f);
        }
    }

    public class Texture : Object
    {
        public virtual int width => 0;
        public virtual int height => 0;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;
    }

    /// <summary>Pixels held in memory; Apply has nothing to upload.</summary>
    public sealed class Texture2D : Texture
    {
        private Color[] _pixels;
        private int _width;
        private int _height;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false)
        {
        }

        /// <summary>
        /// The format, mip chain and linear flag are ignored: pixels are kept as full-precision
        /// Colors, whereas an RGBA32 texture in Unity rounds each channel to 8 bits.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            Resize(width, height);
        }

        public override int width => _width;

        public override int height => _height;

        public void SetPixels(Color[] colors)
        {
            if (colors == null || colors.Length != _pixels.Length)
            {
                throw new ArgumentException("Texture2D.SetPixels: " + (colors == null ? 0 : colors.Length) + " colours for " + _pixels.Length + " pixels");
            }
            Array.Copy(colors, _pixels, _pixels.Length);
        }

        public void SetPixels32(Color32[] colors)
        {
            SetPixels(colors != null ? Array.ConvertAll(colors, c => (Color)c) : null);
        }

        public void Apply()
        {
        }

        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
        }

        /// <summary>Stand-in only (used by ImageConversion.LoadImage): new size, cleared pixels.</summary>
        internal void Resize(int width, int height)
        {
            _width = width;
            _height = height;
            _pixels = new Color[width * height];
        }
    }

    public sealed class Sprite : Object
    {
        private Sprite()
        {
        }

        public Texture2D texture { get; private set; }

        /// <summary>The sprite shows the texture; its rectangle, pivot and scale matter only to drawing.</summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            return new Sprite { texture = texture };
        }
    }

    /// <summary>
    /// An empty component here, with none of Unity's light settings, and it lights nothing.
    /// </summary>
    public sealed class Light : Behaviour
    {
    }

    public struct GradientColorKey
    {
        public Color color;
        public float time;

        public GradientColorKey(Color col, float time)
        {
            color = col;
            this.time = time;
        }
    }

    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;

        public GradientAlphaKey(float alpha, float time)
        {
            this.alpha = alpha;
            this.time = time;
        }
    }

    /// <summary>Colour and alpha keys, kept in time order.</summary>
    public class Gradient
    {
        private GradientColorKey[] _colorKeys = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        private GradientAlphaKey[] _alphaKeys = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        public GradientColorKey[] colorKeys => (GradientColorKey[])_colorKeys.Clone();

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            _colorKeys = (GradientColorKey[])colorKeys.Clone();
            _alphaKeys = (GradientAlphaKey[])alphaKeys.Clone();
            Array.Sort(_colorKeys, (a, b) => a.time.CompareTo(b.time));
            Array.Sort(_alphaKeys, (a, b) => a.time.CompareTo(b.time));
        }
    }

    public struct Keyframe
    {
        public float time;
        public float value;
        internal float inTangent;
        internal float outTangent;

        public Keyframe(float time, float value) : this(time, value, 0f, 0f)
        {
        }

        internal Keyframe(float time, float value, float inTangent, float outTangent)
        {
            this.time = time;
            this.value = value;
            this.inTangent = inTangent;
            this.outTangent = outTangent;
        }
    }

    /// <summary>Keys evaluated as cubic Hermite segments with their tangents; clamped outside the keys.</summary>
    public class AnimationCurve
    {
        private Keyframe[] _keys;

        public AnimationCurve(params Keyframe[] keys)
        {
            _keys = (Keyframe[])keys.Clone();
            Array.Sort(_keys, (a, b) => a.time.CompareTo(b.time));
        }

        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            float slope = timeEnd != timeStart ? (valueEnd - valueStart) / (timeEnd - timeStart) : 0f;
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, slope), new Keyframe(timeEnd, valueEnd, slope, 0f));
        }

        public float Evaluate(float time)
        {
            if (_keys.Length == 0)
            {
                return 0f;
            }
            if (time <= _keys[0].time)
            {
                return _keys[0].value;
            }
            for (int i = 1; i < _keys.Length; i++)
            {
                Keyframe a = _keys[i - 1];
                Keyframe b = _keys[i];
                if (time <= b.time)
                {
                    float dt = b.time - a.time;
                    if (dt <= 0f)
                    {
                        return b.value;
                    }
                    float t = (time - a.time) / dt;
                    float t2 = t * t;
                    float t3 = t2 * t;
                    return (2f * t3 - 3f * t2 + 1f) * a.value + (t3 - 2f * t2 + t) * dt * a.outTangent
                        + (-2f * t3 + 3f * t2) * b.value + (t3 - t2) * dt * b.inTangent;
                }
            }
            return _keys[_keys.Length - 1].value;
        }
    }

    public sealed class LODGroup : Component
    {
    }

    public sealed class Camera : Behaviour
    {
        /// <summary>The layers the camera renders, one bit per layer; all by default.</summary>
        public int cullingMask { get; set; } = -1;

        /// <summary>The first enabled camera on an active object tagged MainCamera, as Unity finds it.</summary>
        public static Camera main
        {
            get
            {
                foreach (Camera camera in FindObjectsOfType<Camera>())
                {
                    if (camera.isActiveAndEnabled && camera.CompareTag("MainCamera"))
                    {
                        return camera;
                    }
                }
                return null;
            }
        }
    }

    /// <summary>A fixed 1920x1080 window.</summary>
    public static class Screen
    {
        public static int height => 1080;
    }

    public enum TextureFormat
    {
        RGBA32 = 4
    }

    public enum TextureWrapMode
    {
        Repeat = 0,
        Clamp = 1
    }

    public enum FilterMode
    {
        Point = 0,
        Bilinear = 1
    }

    public enum PrimitiveType
    {
        Sphere = 0,
        Capsule = 1,
        Cylinder = 2,
        Cube = 3,
        Plane = 4,
        Quad = 5
    }

    /// <summary>Stand-in only: geometry helpers shared by the presentation types.</summary>
    internal static class PresentGeometry
    {
        /// <summary>The world box around a local box's eight corners.</summary>
        internal static Bounds TransformBounds(Transform transform, Bounds local)
        {
            Vector3 e = local.extents;
            Bounds world = new Bounds(transform.TransformPoint(local.center), Vector3.zero);
            for (int i = 0; i < 8; i++)
            {
                Vector3 corner = local.center + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z);
                world.Encapsulate(transform.TransformPoint(corner));
            }
            return world;
        }

        /// <summary>
        /// Stand-in only, for GameObject.CreatePrimitive: adds the primitive's MeshFilter (a box mesh of the
        /// primitive's extent: cube 1, sphere 1, capsule and cylinder 1x2x1, plane 10x0x10, quad 1x1x0) and a
        /// MeshRenderer with a Standard material. The collider is the caller's.
        /// </summary>
        internal static void AddPrimitiveVisuals(GameObject go, PrimitiveType type)
        {
            Vector3 size;
            switch (type)
            {
                case PrimitiveType.Capsule:
                case PrimitiveType.Cylinder:
                    size = new Vector3(1f, 2f, 1f);
                    break;
                case PrimitiveType.Plane:
                    size = new Vector3(10f, 0f, 10f);
                    break;
                case PrimitiveType.Quad:
                    size = new Vector3(1f, 1f, 0f);
                    break;
                default:
                    size = Vector3.one;
                    break;
            }
            // Every primitive gets a box mesh here, so it matches only the bounds of Unity's
            // sphere, capsule, cylinder, plane or quad mesh, and not their shape or normals.
            go.AddComponent<MeshFilter>().sharedMesh = Mesh.Box(type.ToString(), Vector3.zero, size);
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = "Default-Material" };
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off = 0,
        On = 1
    }

    public enum LightProbeUsage
    {
        Off = 0,
        BlendProbes = 1
    }

    public enum ReflectionProbeUsage
    {
        Off = 0,
        BlendProbes = 1
    }
}
