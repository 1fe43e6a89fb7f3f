// Stand-in for Unity's object model (UnityEngine): objects, game objects, components, transforms,
// the lifecycle messages and time, also Debug, Application, scenes and the attributes. EngineLoop is
// the stand-in's own engine step; no rendering.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, DontSave = 52 }

    public enum Space { World, Self }

    public class Object
    {
        static int nextId = 1;
        int id = nextId++;
        internal bool destroyed;
        string objectName;

        public virtual string name
        {
            get => objectName;
            set => objectName = value;
        }

        public HideFlags hideFlags { get; set; }

        public override string ToString() => name + " (" + GetType().Name + ")";

        public override bool Equals(object other) => other is Object o ? this == o : other == null && !this;

        public override int GetHashCode() => id;

        public static implicit operator bool(Object obj) => !ReferenceEquals(obj, null) && !obj.destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = !a, bNull = !b;
            if (aNull || bNull)
                return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        // Clone of a non-GameObject asset; override where a deep copy is needed.
        protected internal virtual Object CloneObject() => (Object)MemberwiseClone();

        internal Object CloneAsset()
        {
            Object clone = CloneObject();
            clone.Renew();
            return clone;
        }

        internal void Renew()
        {
            id = nextId++;
            destroyed = false;
        }

        internal Object MemberwiseCopy() => (Object)MemberwiseClone();

        // Called on each cloned component after its references were remapped.
        protected internal virtual void OnCloned() { }

        public static Object Instantiate(Object original) => Instantiate(original, null, false);

        public static Object Instantiate(Object original, Transform parent) => Instantiate(original, parent, false);

        public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace)
        {
            if (original is GameObject || original is Component)
                return CloneInScene(original, parent, instantiateInWorldSpace, null, null);
            Object asset = original.CloneAsset();
            asset.name = original.name + "(Clone)";
            return asset;
        }

        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) => Instantiate(original, position, rotation, null);

        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent)
            => CloneInScene(original, parent, true, position, rotation);

        // A game object's clone, or for a component the same component on its object's clone.
        static Object CloneInScene(Object original, Transform parent, bool worldSpace, Vector3? position, Quaternion? rotation)
        {
            GameObject source = original is Component c ? c.gameObject : (GameObject)original;
            GameObject clone = Cloner.CloneGameObject(source, parent, worldSpace, position, rotation);
            return original is Component comp ? clone.components[source.components.IndexOf(comp)] : clone;
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Instantiate((Object)original);

        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Instantiate((Object)original, parent);

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Instantiate((Object)original, parent, worldPositionStays);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Instantiate((Object)original, position, rotation);

        public static void Destroy(Object obj) => Destroy(obj, 0f);

        public static void Destroy(Object obj, float t)
        {
            // The object is only queued, so it is destroyed at the end of the first
            // EngineLoop.Step whose time has reached the due time. A Destroy made during a step
            // takes effect at that step's end, and one made outside a step at the end of the next
            // step. Unity destroys after the current frame's Update loop.
            if (obj)
                EngineLoop.pendingDestroys.Add((obj, Time.time + t));
        }

        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);

        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            // allowDestroyingAssets is ignored, so a prefab or other asset is destroyed like a
            // scene object, whereas Unity refuses to destroy an asset unless that flag is true.
            if (!obj)
                return;
            if (obj is GameObject go)
                go.DestroyNow();
            else if (obj is Component c)
                c.gameObject.RemoveComponent(c);
            else
                obj.destroyed = true;
        }

        /// <summary>
        /// Only components on live objects are searched here, so a non-component object such as a
        /// ScriptableObject is never returned, unlike Unity.
        /// </summary>
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            var found = new List<T>();
            foreach (GameObject go in GameObject.all.ToArray())
            {
                if (!go.live)
                    continue;
                foreach (Component c in go.components)
                    if (c is T t && c)
                        found.Add(t);
            }
            return found.ToArray();
        }
    }

    public sealed partial class GameObject : Object
    {
        internal static readonly List<GameObject> all = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        bool active = true;
        // A prefab asset: kept out of the scene, so it and its children get no lifecycle. A stand-in
        // builds one by setting isPrefab on the root right after `new GameObject`, parenting each
        // child before adding its components; or by ClonePrefab. Instantiate makes a live clone.
        internal bool isPrefab;

        public GameObject(string name) : this(name, new Type[0]) { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            AddComponentInternal(typeof(Transform));
            all.Add(this);
            foreach (Type t in components)
                AddComponent(t);
        }

        public Transform transform => (Transform)components[0];

        public int layer { get; set; }

        /// <summary>
        /// Any string is accepted here, whereas Unity throws when the tag is not defined in the
        /// project.
        /// </summary>
        public string tag { get; set; } = "Untagged";

        public bool activeSelf => active;

        public bool activeInHierarchy => active && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        internal void SetActiveSilently(bool value) => active = value;

        // A prefab made from a clone of original: it gets no lifecycle until instantiated.
        internal static GameObject ClonePrefab(GameObject original, string name)
        {
            GameObject prefab = Cloner.CloneGameObject(original, null, false, null, null, true);
            prefab.name = name;
            return prefab;
        }

        // Live: active in the scene, not a prefab, so it gets the lifecycle messages.
        internal bool live => activeInHierarchy && !transform.root.gameObject.isPrefab;

        public SceneManagement.Scene scene => transform.root.gameObject.isPrefab ? default : SceneManagement.Scene.stage;

        public void SetActive(bool value)
        {
            if (active == value)
                return;
            active = value;
            Lifecycle.Refresh(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            Component c = AddComponentInternal(type);
            if (live)
                Lifecycle.Activate(c);
            return c;
        }

        internal Component AddComponentInternal(Type type)
        {
            foreach (RequireComponent required in type.GetCustomAttributes<RequireComponent>(true))
                if (GetComponent(required.type) == null)
                    AddComponent(required.type);
            var c = (Component)Activator.CreateInstance(type, true);
            c.owner = this;
            components.Add(c);
            return c;
        }

        internal void RemoveComponent(Component c)
        {
            if (!components.Remove(c))
                return;
            Lifecycle.Deactivate(c, true);
            c.destroyed = true;
        }

        internal void DestroyNow()
        {
            if (destroyed)
                return;
            foreach (Transform child in transform.children.ToArray())
                child.gameObject.DestroyNow();
            foreach (Component c in components.ToArray())
                Lifecycle.Deactivate(c, true);
            foreach (Component c in components)
                c.destroyed = true;
            transform.SetParent(null, false);
            destroyed = true;
            all.Remove(this);
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        public Component GetComponent(Type type)
        {
            foreach (Component c in components)
                if (type.IsInstanceOfType(c) && !c.destroyed)
                    return c;
            return null;
        }

        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            foreach (Component c in components)
                if (c is T t && !c.destroyed)
                    list.Add(t);
            return list.ToArray();
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            T[] found = GetComponentsInChildren<T>(includeInactive);
            return found.Length > 0 ? found[0] : default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            Collect(this, includeInactive, list);
            return list.ToArray();
        }

        static void Collect<T>(GameObject go, bool includeInactive, List<T> list)
        {
            if (!includeInactive && !go.activeSelf)
                return;
            list.AddRange(go.GetComponents<T>());
            foreach (Transform child in go.transform.children)
                Collect(child.gameObject, includeInactive, list);
        }

        /// <summary>
        /// Inactive objects in the parent chain are searched too, while Unity's overload without
        /// includeInactive skips them.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null)
                    return found;
            }
            return default;
        }
    }

    public class Component : Object
    {
        internal GameObject owner;
        internal bool awoken, enabledCalled, started;

        public GameObject gameObject => owner;

        public Transform transform => owner.transform;

        public override string name
        {
            get => owner.name;
            set => owner.name = value;
        }

        public T GetComponent<T>() => owner.GetComponent<T>();

        public T[] GetComponents<T>() => owner.GetComponents<T>();

        public T GetComponentInChildren<T>() => owner.GetComponentInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive) => owner.GetComponentsInChildren<T>(includeInactive);

        public T GetComponentInParent<T>() => owner.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        internal bool isEnabled = true;

        public bool enabled
        {
            get => isEnabled;
            set
            {
                if (isEnabled == value)
                    return;
                isEnabled = value;
                if (owner != null && owner.live)
                {
                    if (value)
                        Lifecycle.Activate(this);
                    else
                        Lifecycle.Deactivate(this, false);
                }
            }
        }

        public bool isActiveAndEnabled => isEnabled && owner != null && owner.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        // The stand-in schedules no Invoke calls, so there is nothing to cancel.
        public void CancelInvoke() { }
    }

    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new List<Transform>();
        Transform parentTransform;
        Vector3 localPos;
        Quaternion localRot = Quaternion.identity;
        Vector3 localScl = Vector3.one;

        public Transform parent
        {
            get => parentTransform;
            set => SetParent(value, true);
        }

        public Transform root => parentTransform == null ? this : parentTransform.root;

        public int childCount => children.Count;

        public Transform GetChild(int index) => children[index];

        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            if (newParent == parentTransform)
                return;
            Vector3 pos = position;
            Quaternion rot = rotation;
            Vector3 scale = lossyScale;
            parentTransform?.children.Remove(this);
            parentTransform = newParent;
            newParent?.children.Add(this);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
                Vector3 parentScale = newParent == null ? Vector3.one : newParent.lossyScale;
                localScl = new Vector3(Divide(scale.x, parentScale.x), Divide(scale.y, parentScale.y), Divide(scale.z, parentScale.z));
            }
            Lifecycle.Refresh(gameObject);
        }

        static float Divide(float a, float b) => b == 0f ? 0f : a / b;

        internal void SetParentSilently(Transform newParent)
        {
            parentTransform = newParent;
            newParent.children.Add(this);
        }

        public Transform Find(string path)
        {
            Transform current = this;
            foreach (string part in path.Split('/'))
            {
                Transform next = null;
                foreach (Transform child in current.children)
                    if (child.name == part)
                    {
                        next = child;
                        break;
                    }
                if (next == null)
                    return null;
                current = next;
            }
            return current;
        }

        public Vector3 localPosition
        {
            get => localPos;
            set => localPos = value;
        }

        public Quaternion localRotation
        {
            get => localRot;
            set => localRot = value;
        }

        public Vector3 localScale
        {
            get => localScl;
            set => localScl = value;
        }

        public Vector3 localEulerAngles
        {
            get => localRot.eulerAngles;
            set => localRot = Quaternion.Euler(value);
        }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 local = Matrix4x4.TRS(localPos, localRot, localScl);
                return parentTransform == null ? local : parentTransform.localToWorldMatrix * local;
            }
        }

        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 position
        {
            get => parentTransform == null ? localPos : parentTransform.localToWorldMatrix.MultiplyPoint3x4(localPos);
            set => localPos = parentTransform == null ? value : parentTransform.worldToLocalMatrix.MultiplyPoint3x4(value);
        }

        public Quaternion rotation
        {
            get => parentTransform == null ? localRot : parentTransform.rotation * localRot;
            set => localRot = parentTransform == null ? value : Quaternion.Inverse(parentTransform.rotation) * value;
        }

        public Vector3 eulerAngles
        {
            get => rotation.eulerAngles;
            set => rotation = Quaternion.Euler(value);
        }

        public Vector3 lossyScale => parentTransform == null ? localScl : Vector3.Scale(parentTransform.lossyScale, localScl);

        public Vector3 forward
        {
            get => rotation * Vector3.forward;
            set => rotation = Quaternion.LookRotation(value);
        }

        public Vector3 right
        {
            get => rotation * Vector3.right;
            set => rotation = Quaternion.FromToRotation(Vector3.right, value);
        }

        public Vector3 up
        {
            get => rotation * Vector3.up;
            set => rotation = Quaternion.FromToRotation(Vector3.up, value);
        }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public Vector3 TransformPoint(Vector3 point) => localToWorldMatrix.MultiplyPoint3x4(point);

        public Vector3 InverseTransformPoint(Vector3 point) => worldToLocalMatrix.MultiplyPoint3x4(point);

        public Vector3 TransformDirection(Vector3 direction) => rotation * direction;

        public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;

        public void Rotate(Vector3 eulers, Space relativeTo)
        {
            Quaternion q = Quaternion.Euler(eulers);
            if (relativeTo == Space.Self)
                localRot = localRot * q;
            else
                rotation = q * rotation;
        }

        public void Rotate(float x, float y, float z, Space relativeTo = Space.Self) => Rotate(new Vector3(x, y, z), relativeTo);

        public void Rotate(Vector3 axis, float angle, Space relativeTo = Space.Self)
        {
            if (relativeTo == Space.Self)
                localRot = localRot * Quaternion.AngleAxis(angle, axis);
            else
                rotation = Quaternion.AngleAxis(angle, axis) * rotation;
        }
    }

    public static class Time
    {
        /// <summary>
        /// These are plain fields that only EngineLoop.Step and Reset move. deltaTime always equals
        /// the fixed step, and time advances by it once per step rather than by real elapsed time.
        /// </summary>
        public static float time, deltaTime;
        /// <summary>
        /// Setting this changes nothing here, because Step always advances by the constant
        /// FixedStep, while in Unity it sets the fixed update rate.
        /// </summary>
        public static float fixedDeltaTime = EngineLoop.FixedStep;
        public static int frameCount;
    }

    public static class Application
    {
        /// <summary>
        /// Always false here, whereas Unity gives true when the player runs in batch mode.
        /// </summary>
        public static bool isBatchMode => false;
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);

        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);

        public static void LogError(object message) => Console.WriteLine("Error: " + message);

        public static void LogException(Exception exception)
        {
            EngineLoop.exceptions.Add(exception);
            Console.WriteLine("Exception: " + exception);
        }
    }

    // The stand-in's engine step: Start, FixedUpdate, Update and LateUpdate on every live behaviour.
    public static class EngineLoop
    {
        public const float FixedStep = 0.02f;
        internal static readonly List<(Object obj, float at)> pendingDestroys = new List<(Object, float)>();
        // Exceptions thrown by lifecycle messages, logged as Unity does and kept for a host to read.
        public static readonly List<Exception> exceptions = new List<Exception>();
        public static event Action onReset;

        /// <summary>
        /// Each call is one frame that runs FixedUpdate exactly once before Update and LateUpdate,
        /// whereas Unity may run FixedUpdate zero or several times in a frame.
        /// </summary>
        public static void Step()
        {
            Time.deltaTime = FixedStep;
            Time.time += FixedStep;
            Time.frameCount++;
            List<Component> behaviours = LiveComponents();
            foreach (Component c in behaviours)
                if (!c.started && IsRunning(c))
                {
                    c.started = true;
                    Lifecycle.Send(c, "Start");
                }
            foreach (string message in new[] { "FixedUpdate", "Update", "LateUpdate" })
                foreach (Component c in behaviours)
                    if (c.started && IsRunning(c))
                        Lifecycle.Send(c, message);
            foreach (var pending in pendingDestroys.ToArray())
                if (pending.at <= Time.time && pendingDestroys.Remove(pending))
                    Object.DestroyImmediate(pending.obj);
        }

        public static void Reset()
        {
            foreach (GameObject go in GameObject.all.ToArray())
                if (go.transform.parent == null)
                    go.DestroyNow();
            GameObject.all.Clear();
            pendingDestroys.Clear();
            exceptions.Clear();
            Time.time = Time.deltaTime = 0f;
            Time.frameCount = 0;
            onReset?.Invoke();
        }

        static bool IsRunning(Component c) => c && c.owner.live && (!(c is Behaviour b) || b.enabled);

        static List<Component> LiveComponents()
        {
            var list = new List<Component>();
            foreach (GameObject go in GameObject.all.ToArray())
                if (go.live)
                    foreach (Component c in go.components)
                        if (!(c is Transform))
                            list.Add(c);
            // Scripts run in their DefaultExecutionOrder, lowest first; the rest keep their order.
            return list.OrderBy(c => ExecutionOrder(c.GetType())).ToList();
        }

        static readonly Dictionary<Type, int> executionOrders = new Dictionary<Type, int>();

        static int ExecutionOrder(Type type)
        {
            if (!executionOrders.TryGetValue(type, out int order))
                executionOrders[type] = order = type.GetCustomAttribute<DefaultExecutionOrder>()?.order ?? 0;
            return order;
        }
    }

    // Sends Unity's messages, found by name on the most-derived type, and tracks each component's state.
    internal static class Lifecycle
    {
        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();

        internal static void Send(Component c, string message)
        {
            MethodInfo method = Find(c.GetType(), message);
            if (method == null)
                return;
            try
            {
                method.Invoke(c, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException);
            }
        }

        /// <summary>
        /// Only a parameterless method of exactly that name is found. A Start declared as an
        /// IEnumerator is invoked, but as an iterator its body never runs, whereas Unity starts it
        /// as a coroutine.
        /// </summary>
        static MethodInfo Find(Type type, string message)
        {
            if (methods.TryGetValue((type, message), out MethodInfo found))
                return found;
            for (Type t = type; t != null && t != typeof(Component); t = t.BaseType)
            {
                found = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (found != null)
                    break;
            }
            methods[(type, message)] = found;
            return found;
        }

        internal static void Activate(Component c)
        {
            if (!c.awoken)
            {
                c.awoken = true;
                Send(c, "Awake");
            }
            if (!c.enabledCalled && c && c.owner.live && (!(c is Behaviour b) || b.enabled))
            {
                c.enabledCalled = true;
                Send(c, "OnEnable");
            }
        }

        internal static void Deactivate(Component c, bool destroying)
        {
            if (c.enabledCalled)
            {
                c.enabledCalled = false;
                Send(c, "OnDisable");
            }
            if (destroying && c.awoken)
                Send(c, "OnDestroy");
        }

        // After an object's active state or parent changed: wakes, enables or disables its subtree.
        internal static void Refresh(GameObject go)
        {
            bool live = go.live;
            foreach (Component c in go.components.ToArray())
            {
                if (c is Transform || c.destroyed)
                    continue;
                if (live)
                    Activate(c);
                else
                    Deactivate(c, false);
            }
            foreach (Transform child in go.transform.children.ToArray())
                Refresh(child.gameObject);
        }
    }

    // Instantiate: clones a hierarchy and points references inside it at the clone.
    internal static class Cloner
    {
        const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        static readonly Assembly standIns = typeof(Cloner).Assembly;

        internal static GameObject CloneGameObject(GameObject original, Transform parent, bool worldSpace, Vector3? position, Quaternion? rotation, bool asPrefab = false)
        {
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var pairs = new List<(Component from, Component to)>();
            GameObject clone = CopyTree(original, map, pairs);
            clone.name = original.name + "(Clone)";
            foreach (var (from, to) in pairs)
                CopyFields(from, to, from.GetType(), map);
            foreach (var (_, to) in pairs)
                to.OnCloned();
            clone.isPrefab = asPrefab;
            Transform t = clone.transform;
            if (parent != null)
            {
                t.SetParent(parent, false);
                if (worldSpace && position == null)
                {
                    t.position = original.transform.position;
                    t.rotation = original.transform.rotation;
                }
            }
            if (position != null)
            {
                t.position = position.Value;
                t.rotation = rotation.Value;
            }
            Lifecycle.Refresh(clone);
            return clone;
        }

        static GameObject CopyTree(GameObject original, Dictionary<object, object> map, List<(Component, Component)> pairs)
        {
            var go = new GameObject(original.name);
            go.SetActiveSilently(original.activeSelf);
            go.layer = original.layer;
            go.tag = original.tag;
            map[original] = go;
            map[original.transform] = go.transform;
            go.transform.localPosition = original.transform.localPosition;
            go.transform.localRotation = original.transform.localRotation;
            go.transform.localScale = original.transform.localScale;
            foreach (Component c in original.components)
            {
                if (c is Transform || c.destroyed)
                    continue;
                Component copy = c.GetType().Assembly == standIns ? (Component)c.MemberwiseCopy() : (Component)Activator.CreateInstance(c.GetType(), true);
                copy.Renew();
                if (c is Behaviour b)
                    ((Behaviour)copy).isEnabled = b.isEnabled;
                copy.owner = go;
                copy.awoken = copy.enabledCalled = copy.started = false;
                go.components.Add(copy);
                map[c] = copy;
                pairs.Add((c, copy));
            }
            foreach (Transform child in original.transform.children)
            {
                GameObject childCopy = CopyTree(child.gameObject, map, pairs);
                childCopy.transform.SetParentSilently(go.transform);
            }
            return go;
        }

        // Stand-ins keep every field; the project's own components keep their serialized fields, as in
        // Unity, and the rest what their field initializers give.
        static void CopyFields(object from, object to, Type type, Dictionary<object, object> map)
        {
            bool standIn = type.Assembly == standIns;
            for (Type t = type; t != null && t != typeof(Component) && t != typeof(Object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(Fields))
                {
                    if (!standIn && (f.IsInitOnly || f.IsDefined(typeof(NonSerializedAttribute)) || !(f.IsPublic || f.IsDefined(typeof(SerializeField))) || !Serialized(f.FieldType)))
                        continue;
                    if (typeof(Delegate).IsAssignableFrom(f.FieldType))
                    {
                        if (standIn)
                            f.SetValue(to, null);
                        continue;
                    }
                    f.SetValue(to, Remap(f.GetValue(from), map));
                }
        }

        // The field types Unity serializes: primitives, enums, strings, engine objects, the engine's
        // types and [Serializable] types outside the runtime library, and arrays and lists of those.
        static bool Serialized(Type type)
        {
            if (type.IsArray)
                return Serialized(type.GetElementType());
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
                return Serialized(type.GetGenericArguments()[0]);
            return type.IsPrimitive || type.IsEnum || type == typeof(string) || typeof(Object).IsAssignableFrom(type) || type.Assembly == standIns
                || type.Assembly != typeof(object).Assembly && type.IsDefined(typeof(SerializableAttribute), false);
        }

        static object Remap(object value, Dictionary<object, object> map)
        {
            if (value == null || value is string || value.GetType().IsPrimitive || value.GetType().IsEnum)
                return value;
            if (map.TryGetValue(value, out object mapped))
                return mapped;
            if (value is Object)
                return value;
            Type type = value.GetType();
            if (value is Array array)
            {
                var copy = (Array)array.Clone();
                map[value] = copy;
                for (int i = 0; i < copy.Length; i++)
                    copy.SetValue(Remap(array.GetValue(i), map), i);
                return copy;
            }
            if (type.IsGenericType && (value is IList || value is IDictionary || type.GetGenericTypeDefinition() == typeof(HashSet<>)))
            {
                object copy = Activator.CreateInstance(type);
                map[value] = copy;
                if (value is IDictionary dict)
                    foreach (DictionaryEntry e in dict)
                        ((IDictionary)copy)[Remap(e.Key, map)] = Remap(e.Value, map);
                else if (value is IList list)
                    foreach (object item in list)
                        ((IList)copy).Add(Remap(item, map));
                else
                    foreach (object item in (IEnumerable)value)
                        type.GetMethod("Add").Invoke(copy, new[] { Remap(item, map) });
                return copy;
            }
            // Because map records each copy, a [Serializable] class instance that two fields point
            // at stays one shared copy on the clone. Unity serializes such instances by value, so
            // the clone would get separate copies.
            if (type.IsValueType ? !type.IsPrimitive && type.Assembly != typeof(object).Assembly : (type.Assembly == standIns || type.IsDefined(typeof(SerializableAttribute), false)) && !(value is Delegate))
            {
                object copy = RuntimeHelpersClone(value);
                if (!type.IsValueType)
                    map[value] = copy;
                CopyFields(value, copy, type, map);
                return copy;
            }
            return value;
        }

        static readonly MethodInfo memberwise = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        static object RuntimeHelpersClone(object value) => memberwise.Invoke(value, null);
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public readonly int order;

        public DefaultExecutionOrder(int order)
        {
            this.order = order;
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    // AddComponent adds the required components first, when the object lacks them.
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public readonly Type type;

        public RequireComponent(Type type)
        {
            this.type = type;
        }
    }
}

// src only imports this namespace; across assemblies a namespace exists only with a type in it.
namespace UnityEngine.Serialization
{
    /// <summary>
    /// This attribute takes no old name, unlike Unity's, whose constructor requires the field's
    /// former name as a string.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class FormerlySerializedAs : Attribute
    {
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal static readonly Scene stage = new Scene { name = "stage", valid = true };
        bool valid;

        public string name { get; private set; }

        public bool IsValid() => valid;
    }
}
