// Stand-in for the Unity engine (not available here): the object model (Object, GameObject, Component, Transform,
// Behaviour, MonoBehaviour, ScriptableObject), its life cycle, Time, Debug, Application and the frame loop.
// Stand-in only: EngineLoop (Step/Run/Reset) drives the frames; GameObject.SendToBehaviours delivers messages.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("UnityEngine.ImageConversionModule")]

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's object model in plain C#: a destroyed object stays in memory and only
    /// compares equal to null, message methods are found by reflection and cached per type, and all
    /// scheduling (Start, Invoke, coroutines, deferred destroys) sits in static lists that
    /// EngineLoop.Step drains in a fixed order each frame.
    /// </summary>
    [Flags]
    public enum HideFlags
    {
        /// <summary>
        /// Only None and the two combined masks are defined here, while Unity's HideFlags also
        /// names each single flag (HideInHierarchy, HideInInspector, NotEditable and the others)
        /// that those masks are made of.
        /// </summary>
        None = 0,
        DontSave = 52,
        HideAndDontSave = 61
    }

    public enum Space
    {
        World = 0,
        Self = 1
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    public class Object
    {
        private static int s_nextInstanceId;
        private int m_InstanceID;
        private string m_Name;
        /// <summary>Set once the object has been destroyed; from then on it compares equal to null.</summary>
        internal bool m_Destroyed;

        public Object() { m_InstanceID = ++s_nextInstanceId; }

        /// <summary>Gives an object made without its constructor (a clone) its own identity.</summary>
        internal void InitIdentity() { m_InstanceID = ++s_nextInstanceId; m_Destroyed = false; }

        public string name
        {
            get
            {
                if (this is Component c && (object)c.m_GameObject != null) return c.m_GameObject.m_Name;
                return m_Name;
            }
            set
            {
                if (this is Component c && (object)c.m_GameObject != null) c.m_GameObject.m_Name = value;
                else m_Name = value;
            }
        }

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => m_InstanceID;

        public override int GetHashCode() => m_InstanceID;

        public override bool Equals(object other)
        {
            if (other != null && !(other is Object)) return false;
            return CompareBaseObjects(this, other as Object);
        }

        public override string ToString() => m_Destroyed ? "null" : name + " (" + GetType().FullName + ")";

        private static bool CompareBaseObjects(Object a, Object b)
        {
            bool aNull = (object)a == null || a.m_Destroyed;
            bool bNull = (object)b == null || b.m_Destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator ==(Object x, Object y) => CompareBaseObjects(x, y);
        public static bool operator !=(Object x, Object y) => !CompareBaseObjects(x, y);
        public static implicit operator bool(Object exists) => (object)exists != null && !exists.m_Destroyed;

        // ---- destruction ----

        public static void Destroy(Object obj) => Destroy(obj, 0f);

        /// <summary>Destroys at the end of the current frame (after t seconds if given); at once outside a frame.</summary>
        public static void Destroy(Object obj, float t)
        {
            if (!obj) return;
            if (t > 0f) { EngineLoop.s_delayedDestroys.Add(new KeyValuePair<Object, double>(obj, Time.s_time + t)); return; }
            if (!EngineLoop.InFrame) { ObjectLife.DestroyNow(obj); return; }
            if (!EngineLoop.s_pendingDestroys.Contains(obj)) EngineLoop.s_pendingDestroys.Add(obj);
        }

        public static void DestroyImmediate(Object obj) => ObjectLife.DestroyNow(obj);

        /// <summary>There is one scene and it is never unloaded here, so every object already survives.</summary>
        public static void DontDestroyOnLoad(Object target) { }

        // ---- instantiation ----

        public static Object Instantiate(Object original) => ObjectCloner.Clone(original, null, false, false, default, default);
        public static Object Instantiate(Object original, Transform parent) => ObjectCloner.Clone(original, parent, false, false, default, default);
        public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace) => ObjectCloner.Clone(original, parent, instantiateInWorldSpace, false, default, default);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) => ObjectCloner.Clone(original, null, false, true, position, rotation);
        public static T Instantiate<T>(T original) where T : Object => (T)Instantiate((Object)original);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Instantiate((Object)original, parent);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Instantiate((Object)original, parent, worldPositionStays);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Instantiate((Object)original, position, rotation);

        // ---- finding ----

        /// <summary>Objects of the type on active GameObjects (all of them with includeInactive), not DontSave ones.</summary>
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);

        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object
        {
            var result = new List<T>();
            foreach (Object o in ObjectLife.Find(typeof(T), includeInactive)) result.Add((T)o);
            return result.ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_Components = new List<Component>();
        internal Transform m_Transform;
        internal bool m_ActiveSelf = true;
        private int m_Layer;
        private string m_Tag = "Untagged";

        public GameObject(string name)
        {
            this.name = name;
            ObjectLife.s_gameObjects.Add(this);
            ObjectLife.Attach(this, new Transform());
        }

        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (Type t in components) AddComponent(t);
        }

        /// <summary>A GameObject with the primitive's mesh, renderer and collider.</summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            PresentGeometry.AddPrimitiveVisuals(go, type);
            switch (type)
            {
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule:
                case PrimitiveType.Cylinder: go.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Cube: go.AddComponent<BoxCollider>(); break;
                default: go.AddComponent<MeshCollider>(); break;
            }
            return go;
        }

        public Transform transform => m_Transform;

        /// <summary>
        /// Any int is stored here, whereas Unity logs an error when the layer lies outside 0 to 31.
        /// </summary>
        public int layer { get => m_Layer; set => m_Layer = value; }
        /// <summary>
        /// Any string is accepted as a tag here, whereas Unity throws a UnityException for a tag
        /// that is not defined in its tag manager, and its CompareTag logs an error for such a tag.
        /// </summary>
        public string tag { get => m_Tag; set => m_Tag = value; }
        public bool CompareTag(string tag) => m_Tag == tag;

        public bool activeSelf => m_ActiveSelf;

        public bool activeInHierarchy
        {
            get
            {
                for (Transform t = m_Transform; (object)t != null; t = t.m_Parent)
                    if (!t.m_GameObject.m_ActiveSelf) return false;
                return true;
            }
        }

        public void SetActive(bool value)
        {
            // Calling SetActive on a destroyed GameObject returns silently here, whereas in Unity
            // it throws a MissingReferenceException.
            if (m_ActiveSelf == value || m_Destroyed) return;
            bool before = activeInHierarchy;
            m_ActiveSelf = value;
            bool after = activeInHierarchy;
            if (before != after) ObjectLife.ActiveChanged(this, after);
        }

        // ---- components ----

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                if (componentType.IsInstanceOfType(m_Transform)) return m_Transform;
                return ObjectLife.ReplaceTransform(this, (Transform)ObjectLife.Create(componentType));
            }
            var c = (Component)ObjectLife.Create(componentType);
            ObjectLife.Attach(this, c);
            if (c is MonoBehaviour mb && activeInHierarchy) ObjectLife.Awaken(mb);
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in m_Components) if (c is T t) return t;
            return default;
        }

        public Component GetComponent(Type type)
        {
            foreach (Component c in m_Components) if (type.IsInstanceOfType(c)) return c;
            return null;
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            GetComponents(list);
            return list.ToArray();
        }

        public void GetComponents<T>(List<T> results)
        {
            results.Clear();
            foreach (Component c in m_Components) if (c is T t) results.Add(t);
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            ObjectLife.CollectInChildren(this, includeInactive, list, true);
            return list.Count > 0 ? list[0] : default;
        }

        public Component GetComponentInChildren(Type type, bool includeInactive)
        {
            foreach (Component c in GetComponentsInChildren<Component>(includeInactive))
                if (type.IsInstanceOfType(c)) return c;
            return null;
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            ObjectLife.CollectInChildren(this, includeInactive, list, false);
            return list.ToArray();
        }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);

        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = m_Transform; (object)t != null; t = t.m_Parent)
            {
                if (!includeInactive && !t.m_GameObject.activeInHierarchy) continue;
                T found = t.m_GameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        public T[] GetComponentsInParent<T>(bool includeInactive)
        {
            var list = new List<T>();
            for (Transform t = m_Transform; (object)t != null; t = t.m_Parent)
            {
                if (!includeInactive && !t.m_GameObject.activeInHierarchy) continue;
                foreach (Component c in t.m_GameObject.m_Components) if (c is T x) list.Add(x);
            }
            return list.ToArray();
        }

        /// <summary>
        /// Stand-in only (used by the physics stand-in for collision and trigger messages): calls the instance method
        /// of that name, public or not, with no parameter or with one that takes <paramref name="arg"/>, on every
        /// enabled MonoBehaviour of this GameObject, as the engine's messages do.
        /// </summary>
        public void SendToBehaviours(string method, object arg)
        {
            if (m_Destroyed || !activeInHierarchy) return;
            foreach (Component c in m_Components.ToArray())
            {
                if (!(c is MonoBehaviour mb) || mb.m_Destroyed || !mb.m_Enabled) continue;
                MethodInfo mi = MessageTable.FindMessage(mb.GetType(), method, arg);
                if (mi == null) continue;
                ObjectLife.Call(mb, mi, mi.GetParameters().Length == 1 ? new[] { arg } : null);
            }
        }
    }

    public class Component : Object
    {
        internal GameObject m_GameObject;

        public GameObject gameObject => m_GameObject;
        public Transform transform => (object)m_GameObject != null ? m_GameObject.m_Transform : null;
        public bool CompareTag(string tag) => m_GameObject.CompareTag(tag);

        public T GetComponent<T>() => m_GameObject.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) => m_GameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => m_GameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => m_GameObject.GetComponentInChildren<T>(includeInactive);
        public Component GetComponentInChildren(Type type) => m_GameObject.GetComponentInChildren(type, false);
        public T[] GetComponentsInChildren<T>() => m_GameObject.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_GameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => m_GameObject.GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => m_GameObject.GetComponentInParent<T>(includeInactive);
        public T[] GetComponentsInParent<T>(bool includeInactive) => m_GameObject.GetComponentsInParent<T>(includeInactive);
    }

    public class Transform : Component, IEnumerable
    {
        internal Transform m_Parent;
        internal readonly List<Transform> m_Children = new List<Transform>();
        internal Vector3 m_LocalPosition = Vector3.zero;
        internal Quaternion m_LocalRotation = Quaternion.identity;
        internal Vector3 m_LocalScale = Vector3.one;

        public Vector3 localPosition { get => m_LocalPosition; set => m_LocalPosition = value; }
        public Quaternion localRotation { get => m_LocalRotation; set => m_LocalRotation = value; }
        public Vector3 localScale { get => m_LocalScale; set => m_LocalScale = value; }

        public Vector3 position
        {
            get => (object)m_Parent == null ? m_LocalPosition : m_Parent.localToWorldMatrix.MultiplyPoint3x4(m_LocalPosition);
            set => m_LocalPosition = (object)m_Parent == null ? value : m_Parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => (object)m_Parent == null ? m_LocalRotation : m_Parent.rotation * m_LocalRotation;
            set => m_LocalRotation = (object)m_Parent == null ? value : Quaternion.Inverse(m_Parent.rotation) * value;
        }

        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }

        /// <summary>The world scale: the world matrix's axes seen from the world rotation (exact without skew).</summary>
        public Vector3 lossyScale
        {
            get
            {
                if ((object)m_Parent == null) return m_LocalScale;
                Matrix4x4 m = localToWorldMatrix;
                Quaternion inv = Quaternion.Inverse(rotation);
                return new Vector3((inv * m.MultiplyVector(Vector3.right)).x, (inv * m.MultiplyVector(Vector3.up)).y, (inv * m.MultiplyVector(Vector3.forward)).z);
            }
        }

        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 local = Matrix4x4.TRS(m_LocalPosition, m_LocalRotation, m_LocalScale);
                return (object)m_Parent == null ? local : m_Parent.localToWorldMatrix * local;
            }
        }

        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 TransformPoint(Vector3 position) => localToWorldMatrix.MultiplyPoint3x4(position);
        public Vector3 InverseTransformPoint(Vector3 position) => worldToLocalMatrix.MultiplyPoint3x4(position);
        public Vector3 TransformDirection(Vector3 direction) => rotation * direction;
        public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;
        public Vector3 TransformVector(Vector3 vector) => localToWorldMatrix.MultiplyVector(vector);
        public Vector3 InverseTransformVector(Vector3 vector) => worldToLocalMatrix.MultiplyVector(vector);

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.rotation = rotation; this.position = position; }

        public void Rotate(Vector3 axis, float angle, Space relativeTo)
        {
            Vector3 worldAxis = relativeTo == Space.Self ? TransformDirection(axis) : axis;
            rotation = Quaternion.AngleAxis(angle, worldAxis) * rotation;
        }

        // ---- hierarchy ----

        public Transform parent
        {
            get => m_Parent;
            set => SetParent(value, true);
        }

        public Transform root
        {
            get
            {
                Transform t = this;
                while ((object)t.m_Parent != null) t = t.m_Parent;
                return t;
            }
        }

        public int childCount => m_Children.Count;
        public Transform GetChild(int index) => m_Children[index];

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (!parent) parent = null;
            if (ReferenceEquals(parent, m_Parent)) return;
            GameObject go = m_GameObject;
            bool wasActive = go.activeInHierarchy;
            Vector3 worldPos = position;
            Quaternion worldRot = rotation;
            Vector3 worldScale = lossyScale;
            if ((object)m_Parent != null) m_Parent.m_Children.Remove(this);
            m_Parent = parent;
            if ((object)parent != null) parent.m_Children.Add(this);
            if (worldPositionStays)
            {
                rotation = worldRot;
                position = worldPos;
                if ((object)parent == null) m_LocalScale = worldScale;
                else
                {
                    Vector3 ps = parent.lossyScale;
                    m_LocalScale = new Vector3(Div(worldScale.x, ps.x), Div(worldScale.y, ps.y), Div(worldScale.z, ps.z));
                }
            }
            bool nowActive = go.activeInHierarchy;
            if (wasActive != nowActive) ObjectLife.ActiveChanged(go, nowActive);
        }

        private static float Div(float a, float b) => b == 0f ? 0f : a / b;

        public bool IsChildOf(Transform parent)
        {
            for (Transform t = this; (object)t != null; t = t.m_Parent)
                if (ReferenceEquals(t, parent)) return true;
            return false;
        }

        /// <summary>A child by name, or a descendant by "a/b/c" path (inactive ones included).</summary>
        public Transform Find(string n)
        {
            Transform current = this;
            foreach (string part in n.Split('/'))
            {
                Transform next = null;
                foreach (Transform child in current.m_Children)
                    if (child.name == part) { next = child; break; }
                if ((object)next == null) return null;
                current = next;
            }
            return current;
        }

        /// <summary>
        /// A root always gives 0 here, and SetSiblingIndex ignores roots, whereas in Unity root
        /// objects keep their own order among the scene's roots, which both methods read and
        /// change.
        /// </summary>
        public int GetSiblingIndex() => (object)m_Parent == null ? 0 : m_Parent.m_Children.IndexOf(this);

        public void SetSiblingIndex(int index)
        {
            if ((object)m_Parent == null) return;
            List<Transform> list = m_Parent.m_Children;
            list.Remove(this);
            list.Insert(Mathf.Clamp(index, 0, list.Count), this);
        }

        /// <summary>Enumerates the children by index, as the engine does (removals during the walk skip one).</summary>
        public IEnumerator GetEnumerator()
        {
            for (int i = 0; i < m_Children.Count; i++) yield return m_Children[i];
        }
    }

    public class Behaviour : Component
    {
        internal bool m_Enabled = true;

        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                if (this is MonoBehaviour mb) ObjectLife.UpdateEnabled(mb);
            }
        }

        public bool isActiveAndEnabled => m_Enabled && (object)m_GameObject != null && m_GameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool m_Awoken;
        internal bool m_EnableCalled;
        internal bool m_Started;
        internal readonly List<InvokeEntry> m_Invokes = new List<InvokeEntry>();

        internal sealed class InvokeEntry
        {
            internal string Method;
            internal double Due;
            internal float Rate;
        }

        public void Invoke(string methodName, float time) => InvokeRepeating(methodName, time, -1f);

        /// <summary>
        /// A repeatRate of zero or less turns this into a single call here, whereas Unity's
        /// InvokeRepeating throws a UnityException for a rate that is not larger than 0.00001.
        /// </summary>
        public void InvokeRepeating(string methodName, float time, float repeatRate)
        {
            m_Invokes.Add(new InvokeEntry { Method = methodName, Due = Time.s_time + Math.Max(0f, time), Rate = repeatRate });
            if (!EngineLoop.s_invokers.Contains(this)) EngineLoop.s_invokers.Add(this);
        }

        public void CancelInvoke(string methodName) => m_Invokes.RemoveAll(e => e.Method == methodName);

        /// <summary>Runs the routine to its first yield now, then each frame after Update; null when the object is inactive.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if ((object)m_GameObject == null || !m_GameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            var co = new Coroutine(this, routine);
            EngineLoop.s_coroutines.Add(co);
            co.Advance();
            return co;
        }
    }

    public class YieldInstruction { }

    /// <summary>A running routine; whatever it yields, it resumes on the next frame.</summary>
    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour m_Owner;
        private readonly IEnumerator m_Routine;
        internal bool m_Done;
        /// <summary>The frame of the last step, so that a routine started during Update waits for the next frame.</summary>
        internal int m_Frame;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { m_Owner = owner; m_Routine = routine; }

        /// <summary>Runs the routine to its next yield; an exception is logged and ends it.</summary>
        internal void Advance()
        {
            m_Frame = Time.s_frameCount;
            // The routine's Current is never read, so a yielded WaitForSeconds or nested Coroutine
            // resumes on the next frame here, whereas Unity waits for the given time or for the
            // nested routine to finish.
            try { m_Done = !m_Routine.MoveNext(); }
            catch (Exception e) { Debug.LogException(e); m_Done = true; }
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)ObjectLife.Create(type);
            so.name = string.Empty;
            ObjectLife.CallMessage(so, "Awake");
            ObjectLife.CallMessage(so, "OnEnable");
            return so;
        }
    }

    public static class Time
    {
        internal static double s_time;
        internal static double s_fixedTime;
        internal static double s_unscaledTime;
        internal static float s_deltaTime;
        internal static float s_unscaledDeltaTime;
        internal static int s_frameCount;
        internal static bool s_inFixedStep;

        /// <summary>Scaled game time; during FixedUpdate the fixed-step time, as the engine does.</summary>
        public static float time => (float)(s_inFixedStep ? s_fixedTime : s_time);
        public static float deltaTime => s_inFixedStep ? fixedDeltaTime : s_deltaTime;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float fixedTime => (float)s_fixedTime;
        public static float unscaledTime => (float)s_unscaledTime;
        public static double unscaledTimeAsDouble => s_unscaledTime;
        public static float unscaledDeltaTime => s_unscaledDeltaTime;
        /// <summary>Simulated: the unscaled time stepped by the frame loop.</summary>
        public static float realtimeSinceStartup => (float)s_unscaledTime;
        public static double realtimeSinceStartupAsDouble => s_unscaledTime;
        public static int frameCount => s_frameCount;
        public static float timeScale { get; set; } = 1f;

        internal static void Reset()
        {
            s_time = s_fixedTime = s_unscaledTime = 0;
            s_deltaTime = s_unscaledDeltaTime = 0f;
            s_frameCount = 0;
            s_inFixedStep = false;
            fixedDeltaTime = 0.02f;
            timeScale = 1f;
        }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(Text(message));
        public static void LogWarning(object message) => Console.WriteLine("[Warning] " + Text(message));
        public static void LogError(object message) => Console.WriteLine("[Error] " + Text(message));
        public static void LogException(Exception exception) => Console.WriteLine("[Error] " + exception);

        private static string Text(object message) => message == null ? "Null" : message.ToString();
    }

    public static class Application
    {
        /// <summary>
        /// These return fixed values here, whereas in Unity isPlaying is false in the editor
        /// outside play mode and isFocused follows whether the player has focus.
        /// </summary>
        public static bool isPlaying => true;
        public static bool isFocused => true;
        public static string unityVersion => "2022.3.62f1";
    }

    /// <summary>
    /// Stand-in only: the frame loop that the host and the tests step. One Step runs pending Starts, the fixed steps
    /// (FixedUpdate, then the physics step) that the accumulated time allows, Update, Invokes and coroutines,
    /// LateUpdate, OnGUI, then the end-of-frame destroys.
    /// </summary>
    public static class EngineLoop
    {
        internal static readonly List<Object> s_pendingDestroys = new List<Object>();
        internal static readonly List<KeyValuePair<Object, double>> s_delayedDestroys = new List<KeyValuePair<Object, double>>();
        internal static readonly List<MonoBehaviour> s_invokers = new List<MonoBehaviour>();
        internal static readonly List<Coroutine> s_coroutines = new List<Coroutine>();

        /// <summary>True while a Step runs (Destroy then waits for the end of the frame).</summary>
        internal static bool InFrame { get; private set; }

        public static void Step(float deltaTime)
        {
            InFrame = true;
            try
            {
                Time.s_frameCount++;
                Time.s_unscaledDeltaTime = deltaTime;
                Time.s_unscaledTime += deltaTime;
                // The frame time is used unclamped here, whereas Unity limits deltaTime (and so
                // the number of fixed steps in one frame) to Time.maximumDeltaTime.
                Time.s_deltaTime = deltaTime * Time.timeScale;
                Time.s_time += Time.s_deltaTime;

                ObjectLife.RunStarts();
                while (Time.s_fixedTime + Time.fixedDeltaTime <= Time.s_time + 1e-7 && Time.fixedDeltaTime > 0f)
                {
                    Time.s_fixedTime += Time.fixedDeltaTime;
                    Time.s_inFixedStep = true;
                    try
                    {
                        ObjectLife.RunMessage(MessageTable.Kind.FixedUpdate);
                        Physics.StepSimulation(Time.fixedDeltaTime);
                    }
                    finally { Time.s_inFixedStep = false; }
                    ObjectLife.RunStarts();
                }

                ObjectLife.RunMessage(MessageTable.Kind.Update);
                RunInvokes();
                RunCoroutines();
                ObjectLife.RunMessage(MessageTable.Kind.LateUpdate);
                // OnGUI runs once per frame here, whereas Unity calls it once for each GUI event,
                // at least once for layout and once for repaint each frame.
                ObjectLife.RunMessage(MessageTable.Kind.OnGUI);
                EndOfFrameDestroys();
                Input.EndFrame();
            }
            finally { InFrame = false; }
        }

        /// <summary>Steps frames of 1/60 s (the last one shorter) until the given seconds have passed.</summary>
        public static void Run(float seconds)
        {
            const float frame = 1f / 60f;
            double remaining = seconds;
            while (remaining > 1e-6)
            {
                float dt = (float)Math.Min(frame, remaining);
                Step(dt);
                remaining -= dt;
            }
        }

        /// <summary>Destroys every object at once and sets Time (and the random seed) back to the start.</summary>
        public static void Reset()
        {
            foreach (GameObject go in ObjectLife.s_gameObjects.ToArray())
                if (!go.m_Destroyed && (object)go.m_Transform.m_Parent == null) ObjectLife.DestroyNow(go);
            ObjectLife.s_gameObjects.Clear();
            ObjectLife.s_behaviours.Clear();
            ObjectLife.s_pendingStarts.Clear();
            s_pendingDestroys.Clear();
            s_delayedDestroys.Clear();
            s_invokers.Clear();
            s_coroutines.Clear();
            InFrame = false;
            Time.Reset();
            Random.InitState(Random.DefaultSeed);
        }

        private static void RunInvokes()
        {
            foreach (MonoBehaviour mb in s_invokers.ToArray())
            {
                if (mb.m_Destroyed) { mb.m_Invokes.Clear(); continue; }
                foreach (MonoBehaviour.InvokeEntry e in mb.m_Invokes.ToArray())
                {
                    if (Time.s_time < e.Due || !mb.m_Invokes.Contains(e)) continue;
                    if (e.Rate > 0f) e.Due += e.Rate;
                    else mb.m_Invokes.Remove(e);
                    MethodInfo mi = MessageTable.FindMethod(mb.GetType(), e.Method);
                    if (mi != null) ObjectLife.Call(mb, mi, null);
                    else Debug.LogError("Trying to Invoke method: " + mb.GetType().Name + "." + e.Method + " couldn't be called.");
                    if (mb.m_Destroyed) break;
                }
            }
            s_invokers.RemoveAll(mb => mb.m_Destroyed || mb.m_Invokes.Count == 0);
        }

        private static void RunCoroutines()
        {
            foreach (Coroutine co in s_coroutines.ToArray())
            {
                if (co.m_Owner.m_Destroyed) co.m_Done = true;
                else if (!co.m_Done && co.m_Frame != Time.s_frameCount) co.Advance();
            }
            s_coroutines.RemoveAll(co => co.m_Done);
        }

        private static void EndOfFrameDestroys()
        {
            for (int i = s_delayedDestroys.Count - 1; i >= 0; i--)
            {
                if (Time.s_time < s_delayedDestroys[i].Value) continue;
                Object o = s_delayedDestroys[i].Key;
                s_delayedDestroys.RemoveAt(i);
                if (!s_pendingDestroys.Contains(o)) s_pendingDestroys.Add(o);
            }
            // OnDestroy may destroy more; keep going until none is left.
            while (s_pendingDestroys.Count > 0)
            {
                Object o = s_pendingDestroys[0];
                s_pendingDestroys.RemoveAt(0);
                ObjectLife.DestroyNow(o);
            }
        }
    }

    /// <summary>Stand-in only: the message methods (Awake, Update...) of each type, found once by reflection.</summary>
    internal static class MessageTable
    {
        internal enum Kind { Awake, OnEnable, Start, FixedUpdate, Update, LateUpdate, OnGUI, OnDisable, OnDestroy }

        private static readonly Dictionary<Type, MethodInfo[]> s_lifeCycle = new Dictionary<Type, MethodInfo[]>();
        private static readonly Dictionary<(Type, string), MethodInfo> s_byName = new Dictionary<(Type, string), MethodInfo>();
        private static readonly Dictionary<(Type, string, Type), MethodInfo> s_messages = new Dictionary<(Type, string, Type), MethodInfo>();

        internal static MethodInfo Get(Type type, Kind kind)
        {
            if (!s_lifeCycle.TryGetValue(type, out MethodInfo[] methods))
            {
                string[] names = Enum.GetNames(typeof(Kind));
                methods = new MethodInfo[names.Length];
                for (int i = 0; i < names.Length; i++) methods[i] = FindMethod(type, names[i]);
                s_lifeCycle[type] = methods;
            }
            return methods[(int)kind];
        }

        /// <summary>The most derived instance method of that name without parameters, public or not, below the engine's own classes.</summary>
        internal static MethodInfo FindMethod(Type type, string name)
        {
            if (s_byName.TryGetValue((type, name), out MethodInfo found)) return found;
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject) && t != typeof(Object); t = t.BaseType)
            {
                found = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (found != null) break;
            }
            s_byName[(type, name)] = found;
            return found;
        }

        /// <summary>A message method taking no parameter or one parameter that accepts the argument.</summary>
        internal static MethodInfo FindMessage(Type type, string name, object arg)
        {
            var key = (type, name, arg?.GetType());
            if (!s_messages.TryGetValue(key, out MethodInfo found)) s_messages[key] = found = SearchMessage(type, name, arg);
            return found;
        }

        private static MethodInfo SearchMessage(Type type, string name, object arg)
        {
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                foreach (MethodInfo mi in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (mi.Name != name) continue;
                    ParameterInfo[] ps = mi.GetParameters();
                    if (ps.Length == 0) return mi;
                    if (ps.Length == 1 && (arg == null ? !ps[0].ParameterType.IsValueType : ps[0].ParameterType.IsInstanceOfType(arg))) return mi;
                }
            }
            return null;
        }
    }

    /// <summary>Stand-in only: the live objects and the life-cycle rules.</summary>
    internal static class ObjectLife
    {
        internal static readonly List<GameObject> s_gameObjects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();
        internal static readonly List<MonoBehaviour> s_pendingStarts = new List<MonoBehaviour>();

        /// <summary>A new object of the type: by its parameterless constructor, else uninitialised with an identity.</summary>
        internal static Object Create(Type type)
        {
            if (type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null)
                return (Object)Activator.CreateInstance(type, true);
            var o = (Object)RuntimeHelpers.GetUninitializedObject(type);
            o.InitIdentity();
            return o;
        }

        /// <summary>Adds the component to the GameObject without any life-cycle call.</summary>
        internal static void Attach(GameObject go, Component c)
        {
            c.m_GameObject = go;
            if (c is Transform t) { go.m_Transform = t; go.m_Components.Insert(0, t); }
            else go.m_Components.Add(c);
            if (c is MonoBehaviour mb) s_behaviours.Add(mb);
        }

        internal static Transform ReplaceTransform(GameObject go, Transform next)
        {
            Transform old = go.m_Transform;
            next.m_GameObject = go;
            next.m_LocalPosition = old.m_LocalPosition;
            next.m_LocalRotation = old.m_LocalRotation;
            next.m_LocalScale = old.m_LocalScale;
            next.m_Parent = old.m_Parent;
            if ((object)old.m_Parent != null) old.m_Parent.m_Children[old.m_Parent.m_Children.IndexOf(old)] = next;
            next.m_Children.AddRange(old.m_Children);
            foreach (Transform child in next.m_Children) child.m_Parent = next;
            go.m_Components[go.m_Components.IndexOf(old)] = next;
            go.m_Transform = next;
            old.m_Destroyed = true;
            return next;
        }

        internal static void CollectInChildren<T>(GameObject go, bool includeInactive, List<T> into, bool firstOnly)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            foreach (Component c in go.m_Components)
                if (c is T t) { into.Add(t); if (firstOnly) return; }
            foreach (Transform child in go.m_Transform.m_Children)
            {
                CollectInChildren(child.m_GameObject, includeInactive, into, firstOnly);
                if (firstOnly && into.Count > 0) return;
            }
        }

        internal static List<Object> Find(Type type, bool includeInactive)
        {
            var found = new List<Object>();
            foreach (GameObject go in s_gameObjects)
            {
                if (go.m_Destroyed || (!includeInactive && !go.activeInHierarchy)) continue;
                if (type.IsInstanceOfType(go)) { if (Saved(go)) found.Add(go); continue; }
                foreach (Component c in go.m_Components)
                    if (type.IsInstanceOfType(c) && Saved(c)) found.Add(c);
            }
            return found;
        }

        private static bool Saved(Object o) => (o.hideFlags & HideFlags.DontSave) != HideFlags.DontSave;

        // ---- life cycle ----

        /// <summary>Invokes a message; an exception is logged and the frame goes on, as in the engine.</summary>
        internal static void Call(Object target, MethodInfo mi, object[] args)
        {
            try
            {
                object result = mi.Invoke(target, args);
                if (result is IEnumerator routine && target is MonoBehaviour mb) mb.StartCoroutine(routine);
            }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        }

        internal static void CallMessage(Object target, string name)
        {
            MethodInfo mi = MessageTable.FindMethod(target.GetType(), name);
            if (mi != null) Call(target, mi, null);
        }

        private static void Call(MonoBehaviour mb, MessageTable.Kind kind)
        {
            MethodInfo mi = MessageTable.Get(mb.GetType(), kind);
            if (mi != null) Call(mb, mi, null);
        }

        /// <summary>Awake once, then OnEnable if enabled (the pair per script, as the engine calls them).</summary>
        internal static void Awaken(MonoBehaviour mb)
        {
            if (!mb.m_Awoken)
            {
                mb.m_Awoken = true;
                Call(mb, MessageTable.Kind.Awake);
            }
            UpdateEnabled(mb);
        }

        /// <summary>Calls OnEnable or OnDisable when the script's active-and-enabled state has changed.</summary>
        internal static void UpdateEnabled(MonoBehaviour mb)
        {
            bool should = mb.m_Enabled && !mb.m_Destroyed && mb.m_Awoken && (object)mb.m_GameObject != null && mb.m_GameObject.activeInHierarchy;
            if (should == mb.m_EnableCalled) return;
            mb.m_EnableCalled = should;
            if (should)
            {
                if (!mb.m_Started && !s_pendingStarts.Contains(mb)) s_pendingStarts.Add(mb);
                Call(mb, MessageTable.Kind.OnEnable);
            }
            else Call(mb, MessageTable.Kind.OnDisable);
        }

        /// <summary>After a GameObject's activeInHierarchy changed: wake/enable or disable its whole subtree.</summary>
        internal static void ActiveChanged(GameObject go, bool active)
        {
            foreach (Component c in go.m_Components.ToArray())
            {
                if (!(c is MonoBehaviour mb) || mb.m_Destroyed) continue;
                if (active) Awaken(mb);
                else
                {
                    UpdateEnabled(mb);
                    foreach (Coroutine co in EngineLoop.s_coroutines) if (co.m_Owner == mb) co.m_Done = true;
                }
            }
            foreach (Transform child in go.m_Transform.m_Children.ToArray())
                if (child.m_GameObject.m_ActiveSelf) ActiveChanged(child.m_GameObject, active);
        }

        internal static void RunStarts()
        {
            while (s_pendingStarts.Count > 0)
            {
                MonoBehaviour[] batch = s_pendingStarts.ToArray();
                s_pendingStarts.Clear();
                foreach (MonoBehaviour mb in batch)
                {
                    if (mb.m_Started || mb.m_Destroyed) continue;
                    if (!mb.m_EnableCalled) continue; // disabled again before its first frame: Start waits for the next enable
                    mb.m_Started = true;
                    Call(mb, MessageTable.Kind.Start);
                }
            }
        }

        internal static void RunMessage(MessageTable.Kind kind)
        {
            s_behaviours.RemoveAll(b => b.m_Destroyed);
            foreach (MonoBehaviour mb in s_behaviours.ToArray())
            {
                if (mb.m_Destroyed || !mb.m_EnableCalled || !mb.m_Started) continue;
                Call(mb, kind);
            }
        }

        /// <summary>Destroys now: OnDisable then OnDestroy on the scripts concerned, then marks everything destroyed.</summary>
        internal static void DestroyNow(Object obj)
        {
            if (!obj) return;
            if (obj is Transform)
            {
                Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
                return;
            }
            if (obj is GameObject go)
            {
                var all = new List<GameObject>();
                CollectHierarchy(go, all);
                foreach (GameObject g in all)
                    foreach (Component c in g.m_Components.ToArray())
                        if (c is MonoBehaviour mb && mb.m_EnableCalled) { mb.m_EnableCalled = false; Call(mb, MessageTable.Kind.OnDisable); }
                foreach (GameObject g in all)
                    foreach (Component c in g.m_Components.ToArray())
                        if (c is MonoBehaviour mb && mb.m_Awoken && !mb.m_Destroyed) Call(mb, MessageTable.Kind.OnDestroy);
                Transform t = go.m_Transform;
                if ((object)t.m_Parent != null) { t.m_Parent.m_Children.Remove(t); t.m_Parent = null; }
                foreach (GameObject g in all)
                {
                    foreach (Component c in g.m_Components) c.m_Destroyed = true;
                    g.m_Destroyed = true;
                    s_gameObjects.Remove(g);
                }
                return;
            }
            if (obj is Component comp)
            {
                if (comp is MonoBehaviour mb)
                {
                    if (mb.m_EnableCalled) { mb.m_EnableCalled = false; Call(mb, MessageTable.Kind.OnDisable); }
                    if (mb.m_Awoken) Call(mb, MessageTable.Kind.OnDestroy);
                }
                if ((object)comp.m_GameObject != null) comp.m_GameObject.m_Components.Remove(comp);
                comp.m_Destroyed = true;
                return;
            }
            if (obj is ScriptableObject) { CallMessage(obj, "OnDisable"); CallMessage(obj, "OnDestroy"); }
            obj.m_Destroyed = true;
        }

        internal static void CollectHierarchy(GameObject go, List<GameObject> into)
        {
            into.Add(go);
            foreach (Transform child in go.m_Transform.m_Children) CollectHierarchy(child.m_GameObject, into);
        }
    }

    /// <summary>
    /// Stand-in only: Instantiate's deep copy. Types of the engine copy every instance field; other types copy what
    /// the engine serialises (public or [SerializeField] fields of serialisable types: primitives, enums, strings,
    /// engine structs, [Serializable] classes and structs, arrays and List&lt;T&gt; of those, Object references).
    /// Object references into the copied hierarchy point at the copy.
    /// </summary>
    internal static class ObjectCloner
    {
        private const int MaxDepth = 10;

        internal static Object Clone(Object original, Transform parent, bool instantiateInWorldSpace, bool hasPose, Vector3 position, Quaternion rotation)
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            if (!(original is GameObject) && !(original is Component)) return CloneAsset(original);

            GameObject source = original is GameObject g ? g : ((Component)original).m_GameObject;
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var pairs = new List<KeyValuePair<Component, Component>>();
            GameObject root = CreateShell(source, map, pairs);
            root.name = source.name + "(Clone)";
            foreach (KeyValuePair<Component, Component> p in pairs) CopyComponent(p.Key, p.Value, map);

            Transform rt = root.m_Transform;
            Transform st = source.m_Transform;
            if (parent)
            {
                rt.m_Parent = parent;
                parent.m_Children.Add(rt);
            }
            if (hasPose) rt.SetPositionAndRotation(position, rotation);
            else if (!parent || instantiateInWorldSpace)
            {
                rt.SetPositionAndRotation(st.position, st.rotation);
                if (parent) rt.m_LocalScale = Vector3.Scale(st.lossyScale, Inverse(parent.lossyScale));
            }

            if (root.activeInHierarchy) ObjectLife.ActiveChanged(root, true);
            return (Object)map[original];
        }

        private static Vector3 Inverse(Vector3 s) => new Vector3(s.x == 0f ? 0f : 1f / s.x, s.y == 0f ? 0f : 1f / s.y, s.z == 0f ? 0f : 1f / s.z);

        /// <summary>Builds the copied GameObjects and empty components, and maps each original to its copy.</summary>
        private static GameObject CreateShell(GameObject src, Dictionary<object, object> map, List<KeyValuePair<Component, Component>> pairs)
        {
            var go = new GameObject(src.name) { m_ActiveSelf = src.m_ActiveSelf, layer = src.layer, tag = src.tag, hideFlags = src.hideFlags };
            map[src] = go;
            foreach (Component c in src.m_Components)
            {
                if (c.m_Destroyed) continue;
                var copy = (Component)ObjectLife.Create(c.GetType());
                if (c is Transform) ObjectLife.ReplaceTransform(go, (Transform)copy);
                else ObjectLife.Attach(go, copy);
                map[c] = copy;
                pairs.Add(new KeyValuePair<Component, Component>(c, copy));
            }
            foreach (Transform child in src.m_Transform.m_Children)
            {
                if (child.m_GameObject.m_Destroyed) continue;
                GameObject childCopy = CreateShell(child.m_GameObject, map, pairs);
                childCopy.m_Transform.m_Parent = go.m_Transform;
                go.m_Transform.m_Children.Add(childCopy.m_Transform);
            }
            return go;
        }

        private static void CopyComponent(Component src, Component dst, Dictionary<object, object> map)
        {
            if (src is Transform st && dst is Transform dt)
            {
                dt.m_LocalPosition = st.m_LocalPosition;
                dt.m_LocalRotation = st.m_LocalRotation;
                dt.m_LocalScale = st.m_LocalScale;
            }
            if (src is Behaviour sb && dst is Behaviour db) db.m_Enabled = sb.m_Enabled;
            dst.hideFlags = src.hideFlags;
            CopyFields(src, dst, map, 0);
        }

        private static Object CloneAsset(Object original)
        {
            Object copy = ObjectLife.Create(original.GetType());
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance) { [original] = copy };
            CopyFields(original, copy, map, 0);
            copy.name = original.name + "(Clone)";
            copy.hideFlags = original.hideFlags;
            return copy;
        }

        private static bool IsEngineType(Type t)
        {
            string assembly = t.Assembly.GetName().Name;
            return assembly == "UnityEngine" || assembly.StartsWith("UnityEngine.", StringComparison.Ordinal);
        }

        /// <summary>Fields declared below the engine's base classes (their state is copied by hand above).</summary>
        private static void CopyFields(object src, object dst, Dictionary<object, object> map, int depth)
        {
            for (Type t = src.GetType(); t != null && t != typeof(object); t = t.BaseType)
            {
                if (t == typeof(Object) || t == typeof(Component) || t == typeof(Behaviour) || t == typeof(MonoBehaviour)
                    || t == typeof(Transform) || t == typeof(GameObject) || t == typeof(ScriptableObject)) break;
                bool engine = IsEngineType(t);
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (!engine && !Serialized(f)) continue;
                    f.SetValue(dst, CopyValue(f.GetValue(src), map, engine, depth));
                }
            }
        }

        private static void CopyAllFields(object src, object dst, Dictionary<object, object> map)
        {
            for (Type t = src.GetType(); t != null && t != typeof(object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    f.SetValue(dst, CopyValue(f.GetValue(src), map, true, 0));
        }

        /// <summary>The engine's serialisation rule for a field of a script.</summary>
        private static bool Serialized(FieldInfo f)
        {
            if (f.IsInitOnly || f.IsNotSerialized || f.IsLiteral) return false;
            if (!f.IsPublic && !f.IsDefined(typeof(SerializeField), false)) return false;
            return SerializableType(f.FieldType);
        }

        private static bool SerializableType(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string)) return true;
            if (typeof(Object).IsAssignableFrom(t)) return true;
            if (t.IsArray) return t.GetArrayRank() == 1 && !t.GetElementType().IsArray && SerializableType(t.GetElementType());
            // A List of Lists or an array of Lists passes this check, whereas Unity does not
            // serialise nested collections and leaves such fields out.
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return SerializableType(t.GetGenericArguments()[0]);
            // Every generic type other than List is refused here, whereas the Unity version this
            // stub reports serialises fields of a concrete generic [Serializable] type such as a
            // Wrapper<int>.
            if (t.IsGenericType || t.IsAbstract || t.IsInterface || typeof(Delegate).IsAssignableFrom(t)) return false;
            if (IsEngineType(t)) return true;
            if (t.Namespace != null && t.Namespace.StartsWith("System", StringComparison.Ordinal)) return false;
            return (t.Attributes & TypeAttributes.Serializable) != 0;
        }

        private static object CopyValue(object value, Dictionary<object, object> map, bool engine, int depth)
        {
            if (value == null) return null;
            if (value is Object o) return map.TryGetValue(o, out object mapped) ? mapped : o;
            Type t = value.GetType();
            if (t.IsPrimitive || t.IsEnum || value is string || value is Delegate) return value;
            if (engine && map.TryGetValue(value, out object seen)) return seen;
            if (value is Array array)
            {
                Array copy = Array.CreateInstance(t.GetElementType(), array.Length);
                if (engine) map[value] = copy;
                for (int i = 0; i < array.Length; i++) copy.SetValue(CopyValue(array.GetValue(i), map, engine, depth + 1), i);
                return copy;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var copy = (IList)Activator.CreateInstance(t);
                if (engine) map[value] = copy;
                foreach (object item in (IList)value) copy.Add(CopyValue(item, map, engine, depth + 1));
                return copy;
            }
            if (!engine && !IsEngineType(t)) return depth >= MaxDepth ? null : CopySerializable(value, t, map, depth + 1);
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(Dictionary<,>))
            {
                var copy = (IDictionary)Activator.CreateInstance(t);
                map[value] = copy;
                foreach (DictionaryEntry e in (IDictionary)value) copy[CopyValue(e.Key, map, true, depth + 1)] = CopyValue(e.Value, map, true, depth + 1);
                return copy;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(HashSet<>))
            {
                object copy = Activator.CreateInstance(t);
                map[value] = copy;
                MethodInfo add = t.GetMethod("Add");
                foreach (object item in (IEnumerable)value) add.Invoke(copy, new[] { CopyValue(item, map, true, depth + 1) });
                return copy;
            }
            if (t.IsValueType || !IsEngineType(t)) return value;
            // An engine-side helper object (a curve, a gradient, an event): a copy of its own.
            object clone = RuntimeHelpers.GetUninitializedObject(t);
            map[value] = clone;
            CopyAllFields(value, clone, map);
            return clone;
        }

        private static object CopySerializable(object value, Type t, Dictionary<object, object> map, int depth)
        {
            object copy = t.IsValueType || t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) == null
                ? RuntimeHelpers.GetUninitializedObject(t)
                : Activator.CreateInstance(t, true);
            for (Type b = t; b != null && b != typeof(object) && b != typeof(ValueType); b = b.BaseType)
                foreach (FieldInfo f in b.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (Serialized(f)) f.SetValue(copy, CopyValue(f.GetValue(value), map, false, depth));
            return copy;
        }
    }
}
