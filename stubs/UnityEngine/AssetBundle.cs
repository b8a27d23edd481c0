// Stand-in for the Unity engine (not available here): asset bundles. Real bundles cannot be read here, so
// LoadFromFile reads a placeholder bundle: a plain text file in this stand-in's own format, described below. A
// missing or malformed file gives null (with an error line naming the file, line and fault), as Unity gives null
// for a bundle it cannot read.
//
// Placeholder bundle format
// -------------------------
// The first line that is neither blank nor a comment (`#` as its first non-blank character) must be
//     unity-stand-in-assetbundle 1
// Then come the assets. An asset starts with a line at the first column, `KIND NAME`; the lines below it are
// indented and give its settings, one `KEY VALUE...` per line. Values are separated by blanks, so names that are
// referred to (assets, objects in paths) contain none.
//   material NAME     shader SHADERNAME          (default Standard; any name, see Shader.Find)
//                     color PROPERTY r g b a     float PROPERTY v     keyword KEYWORD     queue N
//   mesh NAME         box cx cy cz sx sy sz      (an axis-aligned box: centre and size; normals included)
//                  or vertices x y z x y z ...  and  triangles i j k ...  (normals are then recalculated)
//   clip NAME         length SECONDS  [frequency HZ (44100)]  [channels N (1)]   (silent samples)
//   texture NAME      size WIDTH HEIGHT  [color r g b a]     (a plain colour; a material takes it with
//                     `texture PROPERTY @NAME`, after the texture)
//   physicsmaterial NAME  dynamicFriction V  [frictionCombine Average|Multiply|Minimum|Maximum]
//                     (a collider takes it with `sharedMaterial @NAME`)
//   prefab NAME       a GameObject hierarchy whose root is named NAME, made of entries:
//     object PATH         a GameObject at PATH below the root (`a/b/c`; `.` is the root itself, which always
//                         exists); its parent must come earlier. Settings (all optional, local to the parent):
//                           position x y z    rotation ex ey ez (Euler degrees) or x y z w    scale x y z
//                           layer NUMBER-or-NAME    tag TAG    active true|false
//     component PATH TYPE adds a component of TYPE (a full or plain type name, found among the loaded
//                         assemblies: this stand-in, the game's, the plug-in...) to the object at PATH. Each
//                         setting line `MEMBER VALUE...` sets the component's field or settable property:
//                           numbers, true/false, enum names; vectors and colours as 2-4 numbers (a Quaternion
//                           as 3 Euler angles or 4 numbers); a string is the rest of the line;
//                           a reference to an asset of this bundle defined above: @NAME;
//                           a reference to an object of the same prefab: /PATH (`/` is the root), which gives
//                           the GameObject, its Transform or its first component of the member's type;
//                           null;
//                           an array or List: its elements one after the other (`sharedMaterials @A @A @Tip`).
// Components are added after every object exists, and their settings applied after every component exists, so
// references within the prefab may point forward. A prefab lives under a hidden inactive object, as an asset: its
// scripts do not run and its bodies do not move; Object.Instantiate makes live copies. LoadAsset finds an asset by
// its name, ignoring case.
//
// Example:
//     unity-stand-in-assetbundle 1
//     # A crate with a lid; its clip is two seconds of silence.
//     material Wood
//       color _Color 0.55 0.4 0.25 1
//       float _Glossiness 0.1
//     material Brass
//       shader Standard
//       color _Color 0.8 0.65 0.2 1
//     mesh CrateBody
//       box 0 0.5 0  1 1 1
//     mesh LidBoard
//       box 0 0.05 0  1 0.1 1
//     clip Crate_Creak_01
//       length 2
//     prefab Crate
//       object .
//         layer 10
//       object Lid
//         position 0 1 0
//         rotation 0 45 0
//       object Lid/Handle
//         scale 0.2 0.2 0.2
//         active false
//       component . Rigidbody
//         mass 40
//       component . BoxCollider
//         center 0 0.5 0
//         size 1 1 1
//       component . MeshFilter
//         sharedMesh @CrateBody
//       component . MeshRenderer
//         sharedMaterials @Wood @Wood @Brass
//       component Lid MeshFilter
//         sharedMesh @LidBoard
//       component Lid/Handle Chair
//         m_attachPoint /Lid
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;

namespace UnityEngine
{
    public class AssetBundle : Object
    {
        private const string Header = "unity-stand-in-assetbundle 1";

        // Bundles loaded and not unloaded, by full path: Unity refuses to load the same bundle twice.
        private static readonly Dictionary<string, AssetBundle> s_loaded = new Dictionary<string, AssetBundle>(StringComparer.Ordinal);

        private readonly List<Object> _assets = new List<Object>();
        private GameObject _holder;
        private string _path;
        private bool _unloaded;

        private AssetBundle()
        {
        }

        public static AssetBundle LoadFromFile(string path)
        {
            string full = Path.GetFullPath(path);
            AssetBundle open;
            if (s_loaded.TryGetValue(full, out open) && open && !open._unloaded)
            {
                Debug.LogError("The AssetBundle '" + path + "' can't be loaded because another AssetBundle with the same files is already loaded.");
                return null;
            }
            if (!File.Exists(full))
            {
                Debug.LogError("Unable to open archive file: " + path);
                return null;
            }
            AssetBundle bundle = new AssetBundle { name = Path.GetFileName(full), _path = full };
            try
            {
                new Reader(bundle, File.ReadAllLines(full)).Read();
            }
            catch (Exception e)
            {
                // A fault in the text, or a value a component refused (its setter threw).
                Debug.LogError("Unable to read the placeholder bundle '" + path + "': " + e.Message);
                bundle.DestroyAssets();
                return null;
            }
            s_loaded[full] = bundle;
            return bundle;
        }

        /// <summary>The asset of that name (case-insensitive, as Unity matches short names) and type, else null.</summary>
        public T LoadAsset<T>(string name) where T : Object
        {
            if (_unloaded)
            {
                Debug.LogError("AssetBundle '" + this.name + "' has been unloaded.");
                return null;
            }
            foreach (Object asset in _assets)
            {
                if (asset is T typed && asset && string.Equals(asset.name, name, StringComparison.OrdinalIgnoreCase))
                {
                    return typed;
                }
            }
            return null;
        }

        /// <summary>Frees the bundle; with true, also destroys every asset loaded from it, even those in use.</summary>
        public void Unload(bool unloadAllLoadedObjects)
        {
            if (_unloaded)
            {
                return;
            }
            _unloaded = true;
            s_loaded.Remove(_path);
            if (unloadAllLoadedObjects)
            {
                DestroyAssets();
            }
        }

        private void DestroyAssets()
        {
            foreach (Object asset in _assets)
            {
                if (asset)
                {
                    DestroyImmediate(asset);
                }
            }
            if (_holder)
            {
                DestroyImmediate(_holder);
            }
        }

        /// <summary>Reads the text and builds the assets into the bundle; throws FormatException on a fault.</summary>
        private sealed class Reader
        {
            private readonly AssetBundle _bundle;
            private readonly string[] _lines;
            private int _line;

            internal Reader(AssetBundle bundle, string[] lines)
            {
                _bundle = bundle;
                _lines = lines;
            }

            /// <summary>One line of settings: its number, its first word and the rest.</summary>
            private struct Setting
            {
                public int Line;
                public string Key;
                public string Rest;
                public string[] Values;
            }

            private sealed class Entry
            {
                public int Line;
                public string Path;
                public string TypeName;
                public readonly List<Setting> Settings = new List<Setting>();
            }

            internal void Read()
            {
                bool headerSeen = false;
                string kind = null;
                string assetName = null;
                int assetLine = 0;
                List<Setting> settings = new List<Setting>();
                for (_line = 0; _line < _lines.Length; _line++)
                {
                    string raw = _lines[_line];
                    string text = raw.Trim();
                    if (text.Length == 0 || text.StartsWith("#", StringComparison.Ordinal))
                    {
                        continue;
                    }
                    if (!headerSeen)
                    {
                        if (text != Header)
                        {
                            throw Fault("the first line must be '" + Header + "'");
                        }
                        headerSeen = true;
                        continue;
                    }
                    if (!char.IsWhiteSpace(raw[0]))
                    {
                        if (kind != null)
                        {
                            Build(kind, assetName, assetLine, settings);
                        }
                        int space = text.IndexOf(' ');
                        if (space < 0)
                        {
                            throw Fault("an asset needs a kind and a name");
                        }
                        kind = text.Substring(0, space);
                        assetName = text.Substring(space + 1).Trim();
                        assetLine = _line;
                        settings = new List<Setting>();
                        continue;
                    }
                    if (kind == null)
                    {
                        throw Fault("an indented line before any asset");
                    }
                    settings.Add(Parse(text, _line));
                }
                if (!headerSeen)
                {
                    _line = 0;
                    throw Fault("empty file, no '" + Header + "' line");
                }
                if (kind != null)
                {
                    Build(kind, assetName, assetLine, settings);
                }
            }

            private static Setting Parse(string text, int line)
            {
                int space = text.IndexOfAny(new[] { ' ', '\t' });
                string rest = space < 0 ? string.Empty : text.Substring(space + 1).Trim();
                return new Setting
                {
                    Line = line,
                    Key = space < 0 ? text : text.Substring(0, space),
                    Rest = rest,
                    Values = rest.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries)
                };
            }

            private FormatException Fault(string message)
            {
                return new FormatException("line " + (_line + 1) + ": " + message);
            }

            private FormatException Fault(int line, string message)
            {
                _line = line;
                return Fault(message);
            }

            private void Build(string kind, string assetName, int line, List<Setting> settings)
            {
                Object asset;
                switch (kind)
                {
                    case "material":
                        asset = BuildMaterial(settings);
                        break;
                    case "mesh":
                        asset = BuildMesh(assetName, line, settings);
                        break;
                    case "clip":
                        asset = BuildClip(line, settings);
                        break;
                    case "texture":
                        asset = BuildTexture(line, settings);
                        break;
                    case "physicsmaterial":
                        asset = BuildPhysicsMaterial(settings);
                        break;
                    case "prefab":
                        asset = BuildPrefab(assetName, line, settings);
                        break;
                    default:
                        throw Fault(line, "unknown asset kind '" + kind + "' (material, mesh, clip, texture, physicsmaterial or prefab)");
                }
                foreach (Object other in _bundle._assets)
                {
                    if (other.GetType() == asset.GetType() && string.Equals(other.name, assetName, StringComparison.OrdinalIgnoreCase))
                    {
                        throw Fault(line, "a second " + kind + " named '" + assetName + "'");
                    }
                }
                asset.name = assetName;
                _bundle._assets.Add(asset);
            }

            private Material BuildMaterial(List<Setting> settings)
            {
                Setting shaderLine = settings.Find(s => s.Key == "shader");
                Material material = new Material(Shader.Find(shaderLine.Key != null ? shaderLine.Rest : "Standard"));
                foreach (Setting s in settings)
                {
                    switch (s.Key)
                    {
                        case "shader":
                            break;
                        case "color":
                            Count(s, 5);
                            material.SetColor(s.Values[0], new Color(Number(s, 1), Number(s, 2), Number(s, 3), Number(s, 4)));
                            break;
                        case "float":
                            Count(s, 2);
                            material.SetFloat(s.Values[0], Number(s, 1));
                            break;
                        case "keyword":
                            Count(s, 1);
                            material.EnableKeyword(s.Values[0]);
                            break;
                        case "queue":
                            Count(s, 1);
                            material.renderQueue = (int)Number(s, 0);
                            break;
                        case "texture":
                            Count(s, 2);
                            material.SetTexture(s.Values[0], (Texture)Reference(typeof(Texture2D), s.Values[1], s, null));
                            break;
                        default:
                            throw Fault(s.Line, "unknown material setting '" + s.Key + "'");
                    }
                }
                return material;
            }

            private Mesh BuildMesh(string meshName, int line, List<Setting> settings)
            {
                Setting box = settings.Find(s => s.Key == "box");
                Setting vertices = settings.Find(s => s.Key == "vertices");
                Setting triangles = settings.Find(s => s.Key == "triangles");
                foreach (Setting s in settings)
                {
                    if (s.Key != "box" && s.Key != "vertices" && s.Key != "triangles")
                    {
                        throw Fault(s.Line, "unknown mesh setting '" + s.Key + "'");
                    }
                }
                if (box.Key != null)
                {
                    Count(box, 6);
                    if (vertices.Key != null || triangles.Key != null)
                    {
                        throw Fault(box.Line, "a mesh is either a box or vertices and triangles");
                    }
                    return Mesh.Box(meshName, new Vector3(Number(box, 0), Number(box, 1), Number(box, 2)), new Vector3(Number(box, 3), Number(box, 4), Number(box, 5)));
                }
                if (vertices.Key == null || triangles.Key == null || vertices.Values.Length % 3 != 0 || triangles.Values.Length % 3 != 0)
                {
                    throw Fault(line, "a mesh needs a box, or vertices (x y z each) and triangles (three indices each)");
                }
                List<Vector3> points = new List<Vector3>();
                for (int i = 0; i < vertices.Values.Length; i += 3)
                {
                    points.Add(new Vector3(Number(vertices, i), Number(vertices, i + 1), Number(vertices, i + 2)));
                }
                List<int> indices = new List<int>();
                for (int i = 0; i < triangles.Values.Length; i++)
                {
                    int index;
                    if (!int.TryParse(triangles.Values[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out index) || index < 0 || index >= points.Count)
                    {
                        throw Fault(triangles.Line, "triangle index " + triangles.Values[i] + " is not one of the " + points.Count + " vertices");
                    }
                    indices.Add(index);
                }
                Mesh mesh = new Mesh();
                mesh.SetVertices(points);
                mesh.SetTriangles(indices, 0);
                mesh.RecalculateNormals();
                return mesh;
            }

            private AudioClip BuildClip(int line, List<Setting> settings)
            {
                float length = -1f;
                int frequency = 44100;
                int channels = 1;
                foreach (Setting s in settings)
                {
                    Count(s, 1);
                    switch (s.Key)
                    {
                        case "length":
                            length = Number(s, 0);
                            break;
                        case "frequency":
                            frequency = (int)Number(s, 0);
                            break;
                        case "channels":
                            channels = (int)Number(s, 0);
                            break;
                        default:
                            throw Fault(s.Line, "unknown clip setting '" + s.Key + "'");
                    }
                }
                int samples = (int)Math.Round(length * frequency);
                if (samples <= 0 || frequency <= 0 || channels <= 0)
                {
                    throw Fault(line, "a clip needs a positive length, frequency and channel count");
                }
                return AudioClip.Create(string.Empty, samples, channels, frequency, false);
            }

            private Texture2D BuildTexture(int line, List<Setting> settings)
            {
                Setting size = settings.Find(x => x.Key == "size");
                if (size.Key == null)
                {
                    throw Fault(line, "a texture needs a size");
                }
                Count(size, 2);
                Texture2D texture = new Texture2D((int)Number(size, 0), (int)Number(size, 1), TextureFormat.RGBA32, false);
                foreach (Setting s in settings)
                {
                    switch (s.Key)
                    {
                        case "size":
                            break;
                        case "color":
                            Count(s, 4);
                            Color[] pixels = new Color[texture.width * texture.height];
                            for (int i = 0; i < pixels.Length; i++)
                            {
                                pixels[i] = new Color(Number(s, 0), Number(s, 1), Number(s, 2), Number(s, 3));
                            }
                            texture.SetPixels(pixels);
                            texture.Apply();
                            break;
                        default:
                            throw Fault(s.Line, "unknown texture setting '" + s.Key + "'");
                    }
                }
                return texture;
            }

            private PhysicsMaterial BuildPhysicsMaterial(List<Setting> settings)
            {
                PhysicsMaterial material = new PhysicsMaterial();
                foreach (Setting s in settings)
                {
                    Count(s, 1);
                    switch (s.Key)
                    {
                        case "dynamicFriction":
                            material.dynamicFriction = Number(s, 0);
                            break;
                        case "frictionCombine":
                            PhysicsMaterialCombine combine;
                            if (!Enum.TryParse(s.Values[0], out combine))
                            {
                                throw Fault(s.Line, "unknown friction combine '" + s.Values[0] + "'");
                            }
                            material.frictionCombine = combine;
                            break;
                        default:
                            throw Fault(s.Line, "unknown physics material setting '" + s.Key + "'");
                    }
                }
                return material;
            }

            private GameObject BuildPrefab(string prefabName, int line, List<Setting> settings)
            {
                // Entries: `object` and `component` lines, each followed by its own settings.
                List<Entry> objects = new List<Entry>();
                List<Entry> components = new List<Entry>();
                Entry current = null;
                foreach (Setting s in settings)
                {
                    if (s.Key == "object" || s.Key == "component")
                    {
                        current = new Entry { Line = s.Line, Path = s.Values.Length > 0 ? s.Values[0] : null };
                        if (s.Key == "object")
                        {
                            Count(s, 1);
                            objects.Add(current);
                        }
                        else
                        {
                            Count(s, 2);
                            current.TypeName = s.Values[1];
                            components.Add(current);
                        }
                        continue;
                    }
                    if (current == null)
                    {
                        throw Fault(s.Line, "a prefab's settings belong to an 'object' or 'component' line");
                    }
                    current.Settings.Add(s);
                }

                if (!_bundle._holder)
                {
                    _bundle._holder = new GameObject("AssetBundle " + _bundle.name) { hideFlags = HideFlags.HideAndDontSave };
                    _bundle._holder.SetActive(false);
                    DontDestroyOnLoad(_bundle._holder);
                }
                // Under the holder, so that a fault below still destroys what was built.
                GameObject root = new GameObject(prefabName);
                root.transform.SetParent(_bundle._holder.transform, false);
                Dictionary<string, GameObject> byPath = new Dictionary<string, GameObject>(StringComparer.Ordinal) { { ".", root } };

                foreach (Entry o in objects)
                {
                    GameObject go;
                    if (!byPath.TryGetValue(o.Path, out go))
                    {
                        int slash = o.Path.LastIndexOf('/');
                        GameObject parent;
                        if (!byPath.TryGetValue(slash < 0 ? "." : o.Path.Substring(0, slash), out parent))
                        {
                            throw Fault(o.Line, "the parent of '" + o.Path + "' is not declared before it");
                        }
                        go = new GameObject(o.Path.Substring(slash + 1));
                        go.transform.SetParent(parent.transform, false);
                        byPath[o.Path] = go;
                    }
                    SetObject(go, o);
                }

                List<KeyValuePair<Component, Entry>> added = new List<KeyValuePair<Component, Entry>>();
                foreach (Entry c in components)
                {
                    GameObject go;
                    if (!byPath.TryGetValue(c.Path, out go))
                    {
                        throw Fault(c.Line, "no object '" + c.Path + "' in prefab '" + prefabName + "'");
                    }
                    Type type = FindComponentType(c);
                    added.Add(new KeyValuePair<Component, Entry>(go.AddComponent(type), c));
                }
                foreach (KeyValuePair<Component, Entry> pair in added)
                {
                    foreach (Setting s in pair.Value.Settings)
                    {
                        SetMember(pair.Key, s, byPath);
                    }
                }
                return root;
            }

            private void SetObject(GameObject go, Entry o)
            {
                Transform t = go.transform;
                foreach (Setting s in o.Settings)
                {
                    switch (s.Key)
                    {
                        case "position":
                            Count(s, 3);
                            t.localPosition = new Vector3(Number(s, 0), Number(s, 1), Number(s, 2));
                            break;
                        case "rotation":
                            t.localRotation = (Quaternion)Value(typeof(Quaternion), s, null);
                            break;
                        case "scale":
                            Count(s, 3);
                            t.localScale = new Vector3(Number(s, 0), Number(s, 1), Number(s, 2));
                            break;
                        case "layer":
                            Count(s, 1);
                            int layer;
                            if (!int.TryParse(s.Values[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out layer))
                            {
                                layer = LayerMask.NameToLayer(s.Values[0]);
                            }
                            if (layer < 0 || layer > 31)
                            {
                                throw Fault(s.Line, "unknown layer '" + s.Values[0] + "'");
                            }
                            go.layer = layer;
                            break;
                        case "tag":
                            Count(s, 1);
                            go.tag = s.Values[0];
                            break;
                        case "active":
                            go.SetActive((bool)Value(typeof(bool), s, null));
                            break;
                        default:
                            throw Fault(s.Line, "unknown object setting '" + s.Key + "' (position, rotation, scale, layer, tag, active)");
                    }
                }
            }

            private Type FindComponentType(Entry c)
            {
                List<Type> found = new List<Type>();
                foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    Type[] types;
                    try
                    {
                        types = assembly.GetTypes();
                    }
                    catch (ReflectionTypeLoadException e)
                    {
                        types = e.Types;
                    }
                    foreach (Type type in types)
                    {
                        if (type != null && typeof(Component).IsAssignableFrom(type) && !type.IsAbstract
                            && (type.FullName == c.TypeName || type.Name == c.TypeName))
                        {
                            if (type.FullName == c.TypeName)
                            {
                                return type;
                            }
                            found.Add(type);
                        }
                    }
                }
                if (found.Count != 1)
                {
                    throw Fault(c.Line, found.Count == 0
                        ? "no component type '" + c.TypeName + "' in the loaded assemblies"
                        : "component type '" + c.TypeName + "' is ambiguous; write its full name");
                }
                if (typeof(Transform).IsAssignableFrom(found[0]))
                {
                    throw Fault(c.Line, "a Transform is set on the 'object' line");
                }
                return found[0];
            }

            private void SetMember(Component component, Setting s, Dictionary<string, GameObject> byPath)
            {
                const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                for (Type t = component.GetType(); t != null; t = t.BaseType)
                {
                    PropertyInfo property = t.GetProperty(s.Key, Flags | BindingFlags.DeclaredOnly);
                    if (property != null && property.CanWrite && property.GetIndexParameters().Length == 0)
                    {
                        property.SetValue(component, Value(property.PropertyType, s, byPath));
                        return;
                    }
                    FieldInfo field = t.GetField(s.Key, Flags | BindingFlags.DeclaredOnly);
                    if (field != null && !field.IsInitOnly)
                    {
                        field.SetValue(component, Value(field.FieldType, s, byPath));
                        return;
                    }
                }
                throw Fault(s.Line, component.GetType().Name + " has no settable field or property '" + s.Key + "'");
            }

            /// <summary>The setting's values as one value of the type; every value must be used.</summary>
            private object Value(Type type, Setting s, Dictionary<string, GameObject> byPath)
            {
                if (type == typeof(string))
                {
                    return s.Rest;
                }
                int next = 0;
                object value;
                if (type.IsArray || (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)))
                {
                    Type element = type.IsArray ? type.GetElementType() : type.GetGenericArguments()[0];
                    IList items = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(element));
                    while (next < s.Values.Length)
                    {
                        items.Add(One(element, s, ref next, byPath));
                    }
                    if (type.IsArray)
                    {
                        Array array = Array.CreateInstance(element, items.Count);
                        items.CopyTo(array, 0);
                        return array;
                    }
                    value = items;
                }
                else
                {
                    value = One(type, s, ref next, byPath);
                }
                if (next != s.Values.Length)
                {
                    throw Fault(s.Line, "too many values for " + s.Key);
                }
                return value;
            }

            private object One(Type type, Setting s, ref int next, Dictionary<string, GameObject> byPath)
            {
                if (next >= s.Values.Length)
                {
                    throw Fault(s.Line, "too few values for " + s.Key);
                }
                string word = s.Values[next];
                if (typeof(Object).IsAssignableFrom(type))
                {
                    next++;
                    return Reference(type, word, s, byPath);
                }
                if (type == typeof(bool))
                {
                    next++;
                    if (word != "true" && word != "false")
                    {
                        throw Fault(s.Line, "'" + word + "' is not true or false");
                    }
                    return word == "true";
                }
                if (type.IsEnum)
                {
                    next++;
                    try
                    {
                        return Enum.Parse(type, word);
                    }
                    catch (ArgumentException)
                    {
                        throw Fault(s.Line, "'" + word + "' is not a " + type.Name);
                    }
                }
                if (type == typeof(float) || type == typeof(double))
                {
                    return Convert.ChangeType(Number(s, next++), type, CultureInfo.InvariantCulture);
                }
                if (type == typeof(int) || type == typeof(long))
                {
                    long whole;
                    if (!long.TryParse(word, NumberStyles.Integer, CultureInfo.InvariantCulture, out whole))
                    {
                        throw Fault(s.Line, "'" + word + "' is not a whole number");
                    }
                    next++;
                    return Convert.ChangeType(whole, type, CultureInfo.InvariantCulture);
                }
                if (type == typeof(Vector2))
                {
                    return new Vector2(Number(s, next++), Number(s, next++));
                }
                if (type == typeof(Vector3))
                {
                    return new Vector3(Number(s, next++), Number(s, next++), Number(s, next++));
                }
                if (type == typeof(Vector4))
                {
                    return new Vector4(Number(s, next++), Number(s, next++), Number(s, next++), Number(s, next++));
                }
                if (type == typeof(Color))
                {
                    return new Color(Number(s, next++), Number(s, next++), Number(s, next++), Number(s, next++));
                }
                if (type == typeof(Quaternion))
                {
                    Vector3 euler = new Vector3(Number(s, next++), Number(s, next++), Number(s, next++));
                    return next < s.Values.Length ? new Quaternion(euler.x, euler.y, euler.z, Number(s, next++)) : Quaternion.Euler(euler);
                }
                throw Fault(s.Line, s.Key + " is a " + type.Name + ", which a placeholder bundle cannot express");
            }

            private object Reference(Type type, string word, Setting s, Dictionary<string, GameObject> byPath)
            {
                if (word == "null")
                {
                    return null;
                }
                if (word.StartsWith("@", StringComparison.Ordinal))
                {
                    foreach (Object asset in _bundle._assets)
                    {
                        if (type.IsInstanceOfType(asset) && string.Equals(asset.name, word.Substring(1), StringComparison.OrdinalIgnoreCase))
                        {
                            return asset;
                        }
                    }
                    throw Fault(s.Line, "no " + type.Name + " named '" + word.Substring(1) + "' earlier in the bundle");
                }
                if (word.StartsWith("/", StringComparison.Ordinal))
                {
                    string path = word.Length == 1 ? "." : word.Substring(1);
                    GameObject go;
                    if (!byPath.TryGetValue(path, out go))
                    {
                        throw Fault(s.Line, "no object '" + word + "' in this prefab");
                    }
                    if (type.IsInstanceOfType(go))
                    {
                        return go;
                    }
                    Component component = go.GetComponent(type);
                    if (component == null)
                    {
                        throw Fault(s.Line, "object '" + word + "' has no " + type.Name);
                    }
                    return component;
                }
                throw Fault(s.Line, "'" + word + "' is not a reference (@ASSET, /PATH or null)");
            }

            private void Count(Setting s, int count)
            {
                if (s.Values.Length != count)
                {
                    throw Fault(s.Line, s.Key + " takes " + count + " value(s)");
                }
            }

            private float Number(Setting s, int index)
            {
                float value;
                if (index >= s.Values.Length)
                {
                    throw Fault(s.Line, "too few values for " + s.Key);
                }
                if (!float.TryParse(s.Values[index], NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                {
                    throw Fault(s.Line, "'" + s.Values[index] + "' is not a number");
                }
                return value;
            }
        }
    }
}
