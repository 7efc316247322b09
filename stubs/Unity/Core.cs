// Stand-in for Unity's object model: Object, GameObject, Component, Behaviour, Transform, Time and the
// frame loop (EngineLoop) that the host and the tests drive. Lifecycle messages run by reflection as Unity
// calls them; destroyed objects compare equal to null.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    /// <summary>
    /// Unity's HideInInspector (2) and NotEditable (8) are missing from this stub. HideAndDontSave
    /// still carries Unity's value 61, which includes the NotEditable bit.
    /// </summary>
    public enum HideFlags
    {
        None = 0,
        HideInHierarchy = 1,
        DontSaveInEditor = 4,
        DontSaveInBuild = 16,
        DontUnloadUnusedAsset = 32,
        DontSave = 52,
        HideAndDontSave = 61
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order)
        {
            this.order = order;
        }

        public int order { get; }
    }

    public class Object
    {
        private static int _nextId;
        private readonly int _id = ++_nextId;
        internal bool m_destroyed;

        public string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => _id;

        public static bool operator ==(Object left, Object right)
        {
            bool leftNull = IsNull(left), rightNull = IsNull(right);
            if (leftNull || rightNull) return leftNull && rightNull;
            return ReferenceEquals(left, right);
        }

        public static bool operator !=(Object left, Object right) => !(left == right);

        public static implicit operator bool(Object value) => !IsNull(value);

        public override bool Equals(object other) => other is Object value ? this == value : other == null && IsNull(this);

        public override int GetHashCode() => _id;

        public override string ToString() => name;

        private static bool IsNull(Object value) => ReferenceEquals(value, null) || value.m_destroyed;

        public static void Destroy(Object obj, float t = 0f)
        {
            if (IsNull(obj)) return;
            EngineLoop.ScheduleDestroy(obj, Time.time + Math.Max(0f, t));
        }

        public static void DestroyImmediate(Object obj)
        {
            if (!IsNull(obj)) EngineLoop.DestroyNow(obj);
        }

        // No scene is ever unloaded here, so every object already survives a load.
        public static void DontDestroyOnLoad(Object target)
        {
            if (IsNull(target)) throw new ArgumentNullException(nameof(target));
        }

        public static T Instantiate<T>(T original) where T : Object
            => Instantiate(original, null, true);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            T copy = Instantiate(original, null, true);
            Transform transform = copy is GameObject go ? go.transform : (copy as Component)?.transform;
            if (transform != null)
            {
                transform.position = position;
                transform.rotation = rotation;
            }
            return copy;
        }

        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object
        {
            if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original is GameObject go ? go : (original as Component)?.gameObject;
            // Any other Object kind is rejected here, while Unity's Instantiate also copies assets
            // such as materials or ScriptableObjects.
            if (source == null) throw new ArgumentException("Only GameObjects and components can be instantiated here.");
            GameObject copy = Cloner.Clone(source, parent, instantiateInWorldSpace);
            if (original is GameObject) return (T)(Object)copy;
            int index = source.m_components.IndexOf((Component)(Object)original);
            return (T)(Object)copy.m_components[index];
        }

        // Copies a hierarchy the way Unity's serializer does: public and [SerializeField] fields are copied,
        // [Serializable] classes become copies of their own, references inside the hierarchy point at the copy.
        private static class Cloner
        {
            internal static GameObject Clone(GameObject source, Transform parent, bool worldSpace)
            {
                var map = new Dictionary<object, object>(ReferenceComparer.Instance);
                GameObject copy = CopyTree(source, map);
                copy.name = source.name + "(Clone)";
                foreach (var pair in map.ToArray())
                    if (pair.Key is Component from && !(from is Transform)) CopyFields(from, pair.Value, map);
                if (parent != null)
                {
                    copy.transform.SetParent(parent, false);
                    if (worldSpace)
                    {
                        copy.transform.position = source.transform.position;
                        copy.transform.rotation = source.transform.rotation;
                    }
                }
                else
                {
                    copy.transform.localPosition = source.transform.position;
                    copy.transform.localRotation = source.transform.rotation;
                }
                copy.Activate();
                return copy;
            }

            private static GameObject CopyTree(GameObject source, Dictionary<object, object> map)
            {
                var copy = new GameObject(source.name, source.activeSelf) { layer = source.layer, hideFlags = source.hideFlags };
                map[source] = copy;
                map[source.transform] = copy.transform;
                copy.transform.localPosition = source.transform.localPosition;
                copy.transform.localRotation = source.transform.localRotation;
                copy.transform.localScale = source.transform.localScale;
                foreach (Component component in source.m_components)
                {
                    if (component is Transform) continue;
                    var added = (Component)Activator.CreateInstance(component.GetType(), true);
                    copy.Attach(added);
                    if (component is Behaviour behaviour) ((Behaviour)added).m_enabled = behaviour.m_enabled;
                    map[component] = added;
                }
                foreach (Transform child in source.transform.m_children)
                    CopyTree(child.gameObject, map).transform.SetParent(copy.transform, false);
                return copy;
            }

            private static void CopyFields(object from, object to, Dictionary<object, object> map)
            {
                for (Type type = from.GetType(); type != null && type != typeof(Component) && type != typeof(object); type = type.BaseType)
                {
                    foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (!Serialized(field)) continue;
                        field.SetValue(to, CopyValue(field.GetValue(from), field.FieldType, map, field.GetValue(to)));
                    }
                }
            }

            private static bool Serialized(FieldInfo field)
                => !field.IsInitOnly && !field.IsDefined(typeof(NonSerializedAttribute), false)
                    && (field.IsPublic || field.IsDefined(typeof(SerializeField), false));

            private static object CopyValue(object value, Type type, Dictionary<object, object> map, object fallback)
            {
                if (value == null) return null;
                if (value is Object unityObject) return map.TryGetValue(unityObject, out object mapped) ? mapped : value;
                Type actual = value.GetType();
                if (actual.IsPrimitive || actual.IsEnum || value is string || actual.IsValueType) return value;
                if (value is Array array)
                {
                    Type element = actual.GetElementType();
                    Array result = Array.CreateInstance(element, array.Length);
                    for (int i = 0; i < array.Length; i++) result.SetValue(CopyValue(array.GetValue(i), element, map, null), i);
                    return result;
                }
                if (actual.IsGenericType && actual.GetGenericTypeDefinition() == typeof(List<>))
                {
                    var list = (System.Collections.IList)Activator.CreateInstance(actual);
                    Type element = actual.GetGenericArguments()[0];
                    foreach (object item in (System.Collections.IList)value) list.Add(CopyValue(item, element, map, null));
                    return list;
                }
                if (actual.IsDefined(typeof(SerializableAttribute), false))
                {
                    object copy = Activator.CreateInstance(actual, true);
                    CopyFields(value, copy, map);
                    return copy;
                }
                return fallback;
            }
        }

        private sealed class ReferenceComparer : IEqualityComparer<object>
        {
            internal static readonly ReferenceComparer Instance = new ReferenceComparer();
            public new bool Equals(object x, object y) => ReferenceEquals(x, y);
            public int GetHashCode(object obj) => RuntimeHelpers.GetHashCode(obj);
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;
        internal bool m_awoken;
        internal bool m_started;
        internal bool m_enableSent;

        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject?.transform;
        public new string name
        {
            get => m_gameObject != null ? m_gameObject.name : base.name;
            set { if (m_gameObject != null) m_gameObject.name = value; else base.name = value; }
        }

        public T GetComponent<T>() => m_gameObject != null ? m_gameObject.GetComponent<T>() : default;
        public Component GetComponent(Type type) => m_gameObject?.GetComponent(type);
        public T GetComponentInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => m_gameObject != null ? m_gameObject.GetComponentInParent<T>() : default;

        internal virtual void OnAdded()
        {
        }
    }

    public class Behaviour : Component
    {
        internal bool m_enabled = true;

        public bool enabled
        {
            get => m_enabled;
            set
            {
                if (m_enabled == value) return;
                m_enabled = value;
                if (m_gameObject != null && m_gameObject.activeInHierarchy && m_awoken && !m_destroyed)
                {
                    if (value) EngineLoop.Enable(this);
                    else EngineLoop.Disable(this);
                }
            }
        }

        public bool isActiveAndEnabled => m_enabled && m_gameObject != null && m_gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        private bool _activeSelf = true;

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name) : this(name, true)
        {
        }

        internal GameObject(string name, bool active)
        {
            this.name = name;
            _activeSelf = active;
            Attach(new Transform());
            EngineLoop.Register(this);
        }

        public Transform transform => (Transform)m_components[0];
        public GameObject gameObject => this;

        /// <summary>
        /// Only the object's own name is compared here, while Unity's GameObject.Find also accepts
        /// a '/'-separated path through the hierarchy.
        /// </summary>
        public static GameObject Find(string name) => EngineLoop.Live.FirstOrDefault(go => go.activeInHierarchy && go.name == name);
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted as a tag in this stub, while Unity throws when the tag is not
        /// defined in the project's tag list.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => !m_destroyed && _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            bool was = activeInHierarchy;
            if (!value) EngineLoop.DisableTree(this);
            _activeSelf = value;
            if (!was && activeInHierarchy) Activate();
        }

        internal void Attach(Component component)
        {
            component.m_gameObject = this;
            m_components.Add(component);
        }

        internal void Activate()
        {
            if (!activeInHierarchy) return;
            foreach (Component component in m_components.ToArray()) EngineLoop.Wake(component);
            foreach (Transform child in transform.m_children.ToArray()) child.gameObject.Activate();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            var component = (Component)Activator.CreateInstance(componentType, true);
            Attach(component);
            component.OnAdded();
            if (activeInHierarchy) EngineLoop.Wake(component);
            return component;
        }

        public T GetComponent<T>()
        {
            foreach (Component component in m_components)
                if (!component.m_destroyed && component is T match) return match;
            return default;
        }

        public Component GetComponent(Type type)
        {
            foreach (Component component in m_components)
                if (!component.m_destroyed && type.IsInstanceOfType(component)) return component;
            return null;
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            T[] found = GetComponentsInChildren<T>(includeInactive);
            return found.Length > 0 ? found[0] : default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var result = new List<T>();
            Collect(this, includeInactive, result);
            return result.ToArray();
        }

        private static void Collect<T>(GameObject node, bool includeInactive, List<T> result)
        {
            if (node.m_destroyed || (!includeInactive && !node.activeInHierarchy)) return;
            foreach (Component component in node.m_components)
                if (!component.m_destroyed && component is T match) result.Add(match);
            foreach (Transform child in node.transform.m_children) Collect(child.gameObject, includeInactive, result);
        }

        public T GetComponentInParent<T>()
        {
            for (Transform node = transform; node != null; node = node.parent)
            {
                T found = node.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }
    }

    public class Transform : Component, IEnumerable<Transform>
    {
        internal readonly List<Transform> m_children = new List<Transform>();
        private Transform _parent;

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent
        {
            get => _parent;
            set => SetParent(value, true);
        }

        public Transform root => _parent == null ? this : _parent.root;

        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.TransformPoint(localPosition);
            set => localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => _parent == null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        public Vector3 forward => rotation * Vector3.forward;

        public void SetParent(Transform parent, bool worldPositionStays = true)
        {
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            _parent?.m_children.Remove(this);
            _parent = parent;
            parent?.m_children.Add(this);
            // Only position and rotation are kept. Unity's SetParent with worldPositionStays also
            // adjusts localScale so the world scale stays the same.
            if (worldPositionStays)
            {
                position = worldPosition;
                rotation = worldRotation;
            }
        }

        public Vector3 TransformPoint(Vector3 point)
        {
            Vector3 scaled = new Vector3(point.x * localScale.x, point.y * localScale.y, point.z * localScale.z);
            Vector3 inParent = localPosition + localRotation * scaled;
            return _parent == null ? inParent : _parent.TransformPoint(inParent);
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 inParent = _parent == null ? point : _parent.InverseTransformPoint(point);
            Vector3 local = Quaternion.Inverse(localRotation) * (inParent - localPosition);
            return new Vector3(local.x / localScale.x, local.y / localScale.y, local.z / localScale.z);
        }

        public Transform Find(string path)
        {
            Transform node = this;
            foreach (string part in path.Split('/'))
            {
                node = node.m_children.FirstOrDefault(child => !child.m_destroyed && child.gameObject.name == part);
                if (node == null) return null;
            }
            return node;
        }

        public bool IsChildOf(Transform parent)
        {
            for (Transform node = this; node != null; node = node._parent)
                if (node == parent) return true;
            return false;
        }

        public IEnumerator<Transform> GetEnumerator() => m_children.ToList().GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static int frameCount { get; internal set; }
    }

    public static class Random
    {
        /// <summary>
        /// The fixed seed makes every run draw the same sequence, while Unity seeds its generator
        /// differently at each start.
        /// </summary>
        private static readonly System.Random _random = new System.Random(1);

        public static float value => (float)_random.NextDouble();
        /// <summary>
        /// NextDouble never reaches 1, so maxInclusive itself is never returned here, although
        /// Unity's float Range can return it.
        /// </summary>
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            var result = new List<T>();
            foreach (GameObject go in EngineLoop.Live)
            {
                if (go is T self) result.Add(self);
                foreach (Component component in go.m_components)
                    if (!component.m_destroyed && component is T match) result.Add(match);
            }
            return result.ToArray();
        }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine("[Unity] " + message);
        public static void LogWarning(object message) => Console.WriteLine("[Unity Warning] " + message);
        public static void LogError(object message) => Console.WriteLine("[Unity Error] " + message);
        public static void LogException(Exception exception) => Console.WriteLine("[Unity Exception] " + exception);
    }

    /// <summary>The frame loop: Start, FixedUpdate with the physics step, Update, LateUpdate, then destruction.</summary>
    public static class EngineLoop
    {
        private static readonly List<GameObject> LiveObjects = new List<GameObject>();
        private static readonly List<KeyValuePair<Object, float>> PendingDestroy = new List<KeyValuePair<Object, float>>();
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();
        private static float _fixedAccumulator;

        /// <summary>Runs after each frame (the host and the game stand-ins use it for per-frame input).</summary>
        public static event Action FrameEnded;

        internal static IEnumerable<GameObject> Live => LiveObjects.Where(go => !go.m_destroyed).ToArray();

        internal static void Register(GameObject go) => LiveObjects.Add(go);

        public static void Step(float deltaTime = 0.02f)
        {
            Time.frameCount++;
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Time.unscaledTime += deltaTime;
            foreach (Behaviour behaviour in Running())
            {
                if (behaviour.m_started || !behaviour.isActiveAndEnabled || behaviour.m_destroyed) continue;
                behaviour.m_started = true;
                Send(behaviour, "Start");
            }
            _fixedAccumulator += deltaTime;
            while (_fixedAccumulator >= Time.fixedDeltaTime - 1e-6f)
            {
                _fixedAccumulator -= Time.fixedDeltaTime;
                // Time.deltaTime and Time.time keep the frame's values while FixedUpdate runs in
                // this stub. In Unity, inside FixedUpdate they read as fixedDeltaTime and
                // fixedTime.
                SendAll("FixedUpdate");
                Physics.Simulate(Time.fixedDeltaTime);
            }
            SendAll("Update");
            SendAll("LateUpdate");
            foreach (var pending in PendingDestroy.ToArray())
            {
                if (pending.Value > Time.time + 1e-5f) continue;
                PendingDestroy.Remove(pending);
                DestroyNow(pending.Key);
            }
            LiveObjects.RemoveAll(go => go.m_destroyed);
            FrameEnded?.Invoke();
        }

        public static void Run(int frames, float deltaTime = 0.02f)
        {
            for (int i = 0; i < frames; i++) Step(deltaTime);
        }

        /// <summary>Destroys every live object and resets the clocks (a new scene for the next test).</summary>
        public static void Reset()
        {
            foreach (GameObject go in LiveObjects.ToArray())
                if (!go.m_destroyed && go.transform.parent == null) DestroyNow(go);
            LiveObjects.Clear();
            PendingDestroy.Clear();
            Time.time = Time.unscaledTime = Time.deltaTime = 0f;
            Time.frameCount = 0;
            _fixedAccumulator = 0f;
        }

        private static IEnumerable<Behaviour> Running()
        {
            var result = new List<Behaviour>();
            foreach (GameObject go in LiveObjects.ToArray())
                if (go.activeInHierarchy)
                    foreach (Component component in go.m_components)
                        if (component is Behaviour behaviour && behaviour.m_enabled && behaviour.m_awoken) result.Add(behaviour);
            return result.OrderBy(Order).ToArray();
        }

        private static int Order(Behaviour behaviour)
            => behaviour.GetType().GetCustomAttribute<DefaultExecutionOrder>()?.order ?? 0;

        private static void SendAll(string message)
        {
            foreach (Behaviour behaviour in Running())
                if (behaviour.isActiveAndEnabled && !behaviour.m_destroyed) Send(behaviour, message);
        }

        internal static void Wake(Component component)
        {
            if (component.m_destroyed) return;
            if (!component.m_awoken)
            {
                component.m_awoken = true;
                Send(component, "Awake");
            }
            if (component is Behaviour behaviour && behaviour.m_enabled && !behaviour.m_enableSent && component.gameObject.activeInHierarchy)
                Enable(behaviour);
        }

        internal static void Enable(Behaviour behaviour)
        {
            behaviour.m_enableSent = true;
            Send(behaviour, "OnEnable");
        }

        internal static void Disable(Behaviour behaviour)
        {
            if (!behaviour.m_enableSent) return;
            behaviour.m_enableSent = false;
            Send(behaviour, "OnDisable");
        }

        internal static void DisableTree(GameObject go)
        {
            if (!go.activeInHierarchy) return;
            foreach (Component component in go.m_components.ToArray())
                if (component is Behaviour behaviour) Disable(behaviour);
            foreach (Transform child in go.transform.m_children.ToArray()) DisableTree(child.gameObject);
        }

        internal static void ScheduleDestroy(Object obj, float at)
        {
            if (PendingDestroy.Any(pending => ReferenceEquals(pending.Key, obj))) return;
            PendingDestroy.Add(new KeyValuePair<Object, float>(obj, at));
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj.m_destroyed) return;
            if (obj is GameObject go)
            {
                foreach (Transform child in go.transform.m_children.ToArray()) DestroyNow(child.gameObject);
                foreach (Component component in go.m_components.ToArray()) DestroyComponent(component);
                go.transform.parent?.m_children.Remove(go.transform);
                go.m_destroyed = true;
            }
            else if (obj is Transform transform)
            {
                // Destroying a Transform destroys its whole GameObject in this stub, while Unity
                // refuses to destroy a Transform and logs an error instead.
                DestroyNow(transform.gameObject);
            }
            else if (obj is Component component)
            {
                DestroyComponent(component);
                component.gameObject.m_components.Remove(component);
            }
            else
            {
                obj.m_destroyed = true;
            }
        }

        private static void DestroyComponent(Component component)
        {
            if (component.m_destroyed) return;
            if (component is Behaviour behaviour) Disable(behaviour);
            if (component.m_awoken) Send(component, "OnDestroy");
            component.m_destroyed = true;
        }

        internal static void Send(Component component, string message, object argument = null)
        {
            MethodInfo method = Find(component.GetType(), message);
            if (method == null) return;
            try
            {
                method.Invoke(component, method.GetParameters().Length == 0 ? null : new[] { argument });
            }
            catch (TargetInvocationException caught)
            {
                Debug.LogException(caught.InnerException);
            }
        }

        private static MethodInfo Find(Type type, string message)
        {
            if (Messages.TryGetValue((type, message), out MethodInfo cached)) return cached;
            MethodInfo found = null;
            for (Type node = type; node != null && node != typeof(MonoBehaviour) && found == null; node = node.BaseType)
                found = node.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(m => m.Name == message && m.GetParameters().Length <= 1);
            Messages[(type, message)] = found;
            return found;
        }
    }
}
