/*
 * Stand-in for UnityEngine's objects: Object (destroyed objects compare equal to null),
 * GameObject with its components, Component, Behaviour, MonoBehaviour and Transform. Awake runs
 * inside AddComponent and OnDestroy inside Destroy; EngineLoop runs Update every frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes;

namespace UnityEngine
{
    public class Object : Il2CppObjectBase
    {
        private string m_name = "";

        public Object() { }

        public Object(IntPtr pointer) : base(pointer) { }

        internal bool Destroyed { get; set; }

        public virtual string name { get => m_name; set => m_name = value; }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.Destroyed;
            bool bNull = b is null || b.Destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => other is Object o ? this == o : other is null && this == null;

        public override int GetHashCode() => Pointer.GetHashCode();

        public override string ToString() => name;

        /// <summary>
        /// The object goes at once, and OnDestroy runs inside this call, while Unity holds a
        /// destroyed object until the end of the current frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj == null) return;
            // A Transform given here is taken off its object like any other component, while Unity
            // refuses to destroy a Transform.
            if (obj is GameObject go) go.DestroyHierarchy();
            else if (obj is Component c) c.gameObject.RemoveComponent(c);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            // A child's root is marked, so its whole hierarchy is kept, while Unity applies
            // DontDestroyOnLoad only to root objects.
            if (go != null) go.transform.root.gameObject.Persistent = true;
        }

        /// <summary>
        /// Copies the object with its children, names, transforms and components. A component is
        /// created fresh on the copy (its managed fields are not copied, as in IL2CPP); only
        /// whether it is enabled carries over.
        /// </summary>
        public static GameObject Instantiate(GameObject original)
        {
            GameObject copy = Clone(original);
            copy.name = original.name + "(Clone)";
            return copy;
        }

        private static GameObject Clone(GameObject source)
        {
            var copy = new GameObject(source.name);
            copy.SetActive(source.activeSelf);
            copy.transform.localPosition = source.transform.localPosition;
            copy.transform.localRotation = source.transform.localRotation;
            copy.transform.localScale = source.transform.localScale;
            copy.layer = source.layer;
            foreach (Component c in source.Components)
            {
                if (c is Transform) continue;
                Component made = copy.AddComponent(c.GetType());
                if (c is Behaviour b) ((Behaviour)made).enabled = b.enabled;
                if (c is Renderer r) ((Renderer)made).enabled = r.enabled;
            }
            foreach (Transform child in source.transform.Children)
                Clone(child.gameObject).transform.SetParent(copy.transform, false);
            return copy;
        }

        /// <summary>The active scene objects' components of that type, in creation order.</summary>
        public static T[] FindObjectsOfType<T>() where T : Object =>
            EngineLoop.SceneObjects().Where(g => g.activeInHierarchy).SelectMany(g => g.Components.OfType<T>()).ToArray();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
            EngineLoop.Objects.Add(this);
        }

        public Transform transform { get; }

        public bool activeSelf { get; private set; } = true;

        public int layer { get; set; }

        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>Kept through level cleanup (set on the root by DontDestroyOnLoad).</summary>
        internal bool Persistent { get; set; }

        /// <summary>
        /// Only the flag changes: no OnEnable or OnDisable is sent to the components, unlike Unity.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            if (type.Assembly != typeof(GameObject).Assembly && !ClassInjector.IsRegistered(type))
                throw new InvalidOperationException($"AddComponent: type {type.FullName} is not registered in Il2Cpp");
            IntPtr pointer = Il2CppObjectBase.NewPointer();
            ConstructorInfo ctor = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(IntPtr) }, null);
            var component = (Component)(ctor != null ? ctor.Invoke(new object[] { pointer }) : Activator.CreateInstance(type, true));
            Attach(component);
            // Awake is sent even when the object is inactive, as when Clone copies an inactive
            // one, while Unity holds Awake back until the object becomes active.
            EngineLoop.SendMessage(component, "Awake");
            return component;
        }

        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();

        /// <summary>This object's components and its children's, depth first.</summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(found, includeInactive);
            return found.ToArray();
        }

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        private void Collect<T>(List<T> found, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return;
            found.AddRange(Components.OfType<T>());
            foreach (Transform child in transform.Children) child.gameObject.Collect(found, includeInactive);
        }

        private void Attach(Component component)
        {
            component.OwnerObject = this;
            Components.Add(component);
        }

        internal void RemoveComponent(Component component)
        {
            if (!Components.Remove(component)) return;
            EngineLoop.SendMessage(component, "OnDestroy");
            component.Destroyed = true;
        }

        internal void DestroyHierarchy()
        {
            foreach (Transform child in transform.Children.ToArray()) child.gameObject.DestroyHierarchy();
            transform.SetParent(null);
            foreach (Component c in Components.ToArray())
                if (!(c is Transform)) RemoveComponent(c);
            Destroyed = true;
            transform.Destroyed = true;
            EngineLoop.Objects.Remove(this);
        }
    }

    public class Component : Object
    {
        public Component() { }

        public Component(IntPtr pointer) : base(pointer) { }

        internal GameObject OwnerObject { get; set; }

        public GameObject gameObject => OwnerObject;

        public Transform transform => OwnerObject.transform;

        public override string name { get => OwnerObject.name; set => OwnerObject.name = value; }

        public T GetComponent<T>() => OwnerObject.GetComponent<T>();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => OwnerObject.GetComponentsInChildren<T>(includeInactive);

        public T GetComponentInChildren<T>(bool includeInactive = false) => OwnerObject.GetComponentInChildren<T>(includeInactive);

        /// <summary>The first such component on this object or one above it.</summary>
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }
    }

    public class Behaviour : Component
    {
        public Behaviour() { }

        public Behaviour(IntPtr pointer) : base(pointer) { }

        /// <summary>
        /// Setting this sends no OnEnable or OnDisable, unlike Unity; only EngineLoop's Update
        /// check reads it.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        public MonoBehaviour() { }

        public MonoBehaviour(IntPtr pointer) : base(pointer) { }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> Children = new List<Transform>();

        public Vector3 localPosition { get; set; }

        public Quaternion localRotation { get; set; } = Quaternion.identity;

        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent { get; private set; }

        public Transform root => parent == null ? this : parent.root;

        public Vector3 position
        {
            get => parent == null ? localPosition : parent.position + parent.rotation * localPosition;
            set => localPosition = parent == null ? value : Quaternion.Inverse(parent.rotation) * (value - parent.position);
        }

        public Quaternion rotation
        {
            get => parent == null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
        }

        public Vector3 eulerAngles => rotation.eulerAngles;

        /// <summary>The scale in the world (rotation between the levels is not taken into account).</summary>
        public Vector3 lossyScale => parent == null ? localScale : Vector3.Scale(parent.lossyScale, localScale);

        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            Vector3 world = position;
            Quaternion worldRotation = rotation;
            parent?.Children.Remove(this);
            parent = newParent;
            newParent?.Children.Add(this);
            // Only world position and rotation are kept, while Unity also changes localScale to
            // keep the world scale.
            if (!worldPositionStays) return;
            position = world;
            rotation = worldRotation;
        }

        /// <summary>The direct child of that name, or null.</summary>
        public Transform Find(string n) => Children.FirstOrDefault(c => c.name == n);
    }
}
