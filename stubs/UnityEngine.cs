// Stand-in for Unity's object model (UnityEngine): objects that die when destroyed, game objects with their
// components and transforms, and a frame loop that wakes and updates every live MonoBehaviour.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes;

namespace UnityEngine
{
    public enum HideFlags { None = 0, DontSave = 52, HideAndDontSave = 61 }

    public class Object : Il2CppSystem.Object
    {
        private static int _nextInstanceId;
        internal static readonly List<Object> All = new();

        private int _instanceId = ++_nextInstanceId;
        private bool _destroyed;
        private string _name = "";

        public Object() => All.Add(this);
        public Object(IntPtr pointer) : base(pointer) => All.Add(this);

        protected override void Rewrapped(Il2CppObjectBase wrapper) => All.Remove(this);

        public virtual string name { get => _name; set => _name = value; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => _instanceId;
        internal bool IsAlive => !_destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool aGone = a is null || a._destroyed;
            bool bGone = b is null || b._destroyed;
            if (aGone || bGone) return aGone && bGone;
            return a.Pointer == b.Pointer;
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;

        /// <summary>
        /// Destruction happens at once here: the object compares equal to null and leaves the
        /// object list before Destroy returns, and no OnDestroy is sent, where Unity waits until
        /// the end of the current frame and then calls OnDestroy.
        /// </summary>
        public static void Destroy(Object o)
        {
            if (o is null || o._destroyed) return;
            o.OnDestroyed();
        }

        public static void DestroyImmediate(Object o) => Destroy(o);

        internal virtual void OnDestroyed()
        {
            _destroyed = true;
            All.Remove(this);
        }

        /// <summary>
        /// On a component this copies only that component, which still points at the original game
        /// object but is in no component list; Unity clones the component's whole game object and
        /// returns the matching copy. Fields are copied as plain values, not through Unity's
        /// serialization.
        /// </summary>
        public static T Instantiate<T>(T original) where T : Object => (T)original.Copy(null);

        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)original.Copy(parent);

        /// <summary>A copy with a pointer and an id of its own; lists of the game are copied, not shared.</summary>
        internal virtual Object Copy(Transform parent)
        {
            var copy = (Object)MemberwiseClone();
            copy.Repoint();
            return copy;
        }

        private void Repoint()
        {
            _instanceId = ++_nextInstanceId;
            SetPointer(NewPointer());
            All.Add(this);
            for (Type type = GetType(); type != typeof(Object); type = type.BaseType)
            {
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (field.GetValue(this) is Il2CppSystem.Object list && list.GetType().IsGenericType &&
                        list.GetType().GetGenericTypeDefinition() == typeof(Il2CppSystem.Collections.Generic.List<>))
                    {
                        var fresh = Activator.CreateInstance(list.GetType());
                        var add = list.GetType().GetMethod("Add");
                        var count = (int)list.GetType().GetProperty("Count").GetValue(list);
                        var item = list.GetType().GetProperty("Item");
                        for (int i = 0; i < count; i++) add.Invoke(fresh, new[] { item.GetValue(list, new object[] { i }) });
                        field.SetValue(this, fresh);
                    }
                }
            }
        }

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();

        public static T[] FindObjectsOfType<T>() where T : Object =>
            All.OfType<T>().Where(o => o is not Component c || c.gameObject.activeInHierarchy).ToArray();

        public override string ToString() => name;
    }

    public class ScriptableObject : Object
    {
        public ScriptableObject() { }
        public ScriptableObject(IntPtr pointer) : base(pointer) { }

        /// <summary>
        /// No Awake or OnEnable runs for the new instance, unlike Unity's CreateInstance.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new();
        private bool _active = true;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            AddComponent<Transform>();
        }

        internal GameObject(string name, bool rect)
        {
            this.name = name;
            if (rect) AddComponent<RectTransform>(); else AddComponent<Transform>();
        }

        public Transform transform => (Transform)Components[0];
        public bool activeSelf => _active;
        public bool activeInHierarchy => IsAlive && _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Only the flag changes; Unity also sends OnEnable or OnDisable to the object's
        /// behaviours.
        /// </summary>
        public void SetActive(bool value) => _active = value;

        public Component AddComponent(Il2CppSystem.Type type) => Add(type.ManagedType);

        public T AddComponent<T>() where T : Component => (T)Add(typeof(T));

        private Component Add(Type type)
        {
            var constructor = type.GetConstructor(Type.EmptyTypes);
            var component = constructor != null
                ? (Component)constructor.Invoke(null)
                : (Component)Activator.CreateInstance(type, NewPointer());
            component.Attach(this);
            Components.Add(component);
            // Awake runs at once even when the game object is inactive; Unity holds it back until
            // the object first becomes active, and OnEnable never follows here.
            Engine.Awake(component);
            return component;
        }

        public T GetComponent<T>() where T : class => Components.OfType<T>().FirstOrDefault();

        public T GetComponentInChildren<T>(bool includeInactive = false) where T : class =>
            transform.GetComponentInChildren<T>(includeInactive);

        internal override void OnDestroyed()
        {
            var transform = this.transform;
            base.OnDestroyed();
            foreach (var child in transform.Children.ToArray()) Destroy(child.gameObject);
            transform.SetParent(null, true);
            foreach (var component in Components.ToArray()) Destroy(component);
        }

        internal override Object Copy(Transform parent)
        {
            var map = new Dictionary<Object, Object>();
            var copy = CopyTree(map);
            foreach (var component in map.Values.OfType<Component>()) Remap(component, map);
            copy.transform.SetParent(parent, false);
            foreach (var component in map.Values.OfType<Component>()) Engine.Awake(component);
            return copy;
        }

        private GameObject CopyTree(Dictionary<Object, Object> map)
        {
            var copy = new GameObject(name, false);
            copy.Components.Clear();
            copy._active = _active;
            map[this] = copy;
            foreach (var component in Components)
            {
                var clone = (Component)component.CopyBare();
                clone.Attach(copy);
                copy.Components.Add(clone);
                map[component] = clone;
            }
            copy.transform.Children = new List<Transform>();
            foreach (var child in transform.Children)
            {
                var childCopy = child.gameObject.CopyTree(map);
                childCopy.transform.SetParent(copy.transform, false);
            }
            return copy;
        }

        private static void Remap(Component component, Dictionary<Object, Object> map)
        {
            for (Type type = component.GetType(); type != typeof(Object); type = type.BaseType)
            {
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (field.FieldType == typeof(List<Transform>) || field.Name == "_gameObject") continue;
                    if (field.GetValue(component) is Object target && map.TryGetValue(target, out var mapped)) field.SetValue(component, mapped);
                }
            }
        }
    }

    public class Component : Object
    {
        private GameObject _gameObject;

        public Component() { }
        public Component(IntPtr pointer) : base(pointer) { }

        internal void Attach(GameObject gameObject) => _gameObject = gameObject;
        internal Object CopyBare() => base.Copy(null);

        public GameObject gameObject => _gameObject;
        public Transform transform => _gameObject.transform;
        public override string name { get => _gameObject.name; set => _gameObject.name = value; }

        public T GetComponent<T>() where T : class => _gameObject.GetComponent<T>();

        public T GetComponentInChildren<T>(bool includeInactive = false) where T : class =>
            transform.GetComponentInChildren<T>(includeInactive);

        internal override void OnDestroyed()
        {
            base.OnDestroyed();
            _gameObject?.Components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        public Behaviour() { }
        public Behaviour(IntPtr pointer) : base(pointer) { }
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        public MonoBehaviour() { }
        public MonoBehaviour(IntPtr pointer) : base(pointer) { }
    }

    public class Transform : Component
    {
        internal List<Transform> Children = new();
        private Transform _parent;

        public Transform() { }

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent
        {
            get => _parent;
            set => SetParent(value, true);
        }

        public int childCount => Children.Count;
        public Transform GetChild(int index) => Children[index];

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

        public Vector3 eulerAngles
        {
            get => rotation.eulerAngles;
            set => rotation = Quaternion.Euler(value.x, value.y, value.z);
        }

        public Vector3 lossyScale => _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);

        public Vector3 TransformPoint(Vector3 point)
        {
            Vector3 local = localPosition + localRotation * Vector3.Scale(localScale, point);
            return _parent == null ? local : _parent.TransformPoint(local);
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 inParent = _parent == null ? point : _parent.InverseTransformPoint(point);
            Vector3 unrotated = Quaternion.Inverse(localRotation) * (inParent - localPosition);
            return new Vector3(unrotated.x / localScale.x, unrotated.y / localScale.y, unrotated.z / localScale.z);
        }

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            Vector3 world = position;
            Quaternion turn = rotation;
            _parent?.Children.Remove(this);
            _parent = parent;
            _parent?.Children.Add(this);
            if (!worldPositionStays) return;
            // Only world position and rotation are kept; localScale stays as it was, where Unity
            // also adjusts the scale to keep the world scale.
            position = world;
            rotation = turn;
        }

        public bool IsChildOf(Transform parent)
        {
            for (Transform at = this; at != null; at = at._parent)
                if (at == parent) return true;
            return false;
        }

        /// <summary>A child by name, or by a path of names joined with '/'.</summary>
        public Transform Find(string path)
        {
            Transform at = this;
            foreach (string part in path.Split('/'))
            {
                at = at.Children.FirstOrDefault(c => c.name == part && c.gameObject.IsAlive);
                if (at == null) return null;
            }
            return at;
        }

        internal T GetComponentInChildren<T>(bool includeInactive) where T : class
        {
            if (!includeInactive && !gameObject.activeInHierarchy) return null;
            var own = gameObject.GetComponent<T>();
            if (own != null) return own;
            foreach (var child in Children)
            {
                var found = child.GetComponentInChildren<T>(includeInactive);
                if (found != null) return found;
            }
            return null;
        }
    }

    public class RectTransform : Transform
    {
        /// <summary>The rectangle's size about its centre, in its own units.</summary>
        public Vector2 sizeDelta { get; set; }

        public void GetWorldCorners(Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Vector3> corners)
        {
            // The pivot is always the centre and sizeDelta is taken as the whole size; Unity's
            // corners come from rect, which also depends on the anchors and pivot. The corner
            // order, bottom-left, top-left, top-right, bottom-right, matches Unity's.
            float halfX = sizeDelta.x / 2f, halfY = sizeDelta.y / 2f;
            corners[0] = TransformPoint(new Vector3(-halfX, -halfY, 0f));
            corners[1] = TransformPoint(new Vector3(-halfX, halfY, 0f));
            corners[2] = TransformPoint(new Vector3(halfX, halfY, 0f));
            corners[3] = TransformPoint(new Vector3(halfX, -halfY, 0f));
        }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
    }

    public static class Time
    {
        /// <summary>Seconds a frame moves the clock on.</summary>
        public const float FrameStep = 1f / 30f;

        /// <summary>
        /// The clock moves only through Engine frames and direct sets; time scale is not modelled,
        /// so scaled and unscaled values match, and realtimeSinceStartup is game time, not
        /// wall-clock time as in Unity.
        /// </summary>
        public static float time { get; internal set; }
        public static float unscaledTime => time;
        public static float realtimeSinceStartup => time;
        public static float deltaTime => FrameStep;
        public static float unscaledDeltaTime => FrameStep;
        public static int frameCount { get; internal set; }
    }

    public enum KeyCode { None = 0, Space = 32, LeftAlt = 308, RightAlt = 307, LeftShift = 304 }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> Held = new();

        public static bool GetKey(KeyCode key) => Held.Contains(key);
        public static Vector2 mouseScrollDelta { get; internal set; }
    }

    /// <summary>The engine's part that a host drives: frames, and the input read during them.</summary>
    public static class Engine
    {
        private static readonly Dictionary<Type, MethodInfo> Updates = new();
        private static readonly Dictionary<Type, MethodInfo> Awakes = new();

        /// <summary>Called after the frame's updates, before the clock moves on.</summary>
        public static event Action LateFrame;

        public static void Hold(KeyCode key, bool held)
        {
            if (held) Input.Held.Add(key); else Input.Held.Remove(key);
        }

        /// <summary>Scroll notches for the next frame (positive is up).</summary>
        public static void Scroll(float notches) => Input.mouseScrollDelta = new Vector2(0f, notches);

        /// <summary>Runs one frame: Update on every live, active and enabled MonoBehaviour.</summary>
        public static void Frame()
        {
            // Only Update runs each frame; Start, LateUpdate, FixedUpdate and OnEnable are never
            // called here, unlike Unity's player loop.
            foreach (var behaviour in Object.All.OfType<MonoBehaviour>().ToArray())
            {
                if (!behaviour.IsAlive || !behaviour.enabled || !behaviour.gameObject.activeInHierarchy) continue;
                Call(Updates, behaviour, "Update");
            }
            LateFrame?.Invoke();
            Input.mouseScrollDelta = Vector2.zero;
            InputSystem.InputAction.EndFrame();
            Time.frameCount++;
            Time.time += Time.FrameStep;
        }

        public static void Frames(int count)
        {
            for (int i = 0; i < count; i++) Frame();
        }

        /// <summary>Runs frames until the clock has moved on by the seconds given.</summary>
        public static void Seconds(float seconds)
        {
            float until = Time.time + seconds;
            while (Time.time < until) Frame();
        }

        internal static void Awake(Component component)
        {
            if (component is MonoBehaviour) Call(Awakes, component, "Awake");
        }

        private static void Call(Dictionary<Type, MethodInfo> cache, object target, string name)
        {
            var type = target.GetType();
            if (!cache.TryGetValue(type, out var method))
            {
                method = type.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                cache[type] = method;
            }
            method?.Invoke(target, null);
        }
    }
}
