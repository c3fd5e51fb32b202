// Stand-in for the Unity engine the game runs on: a scene of GameObjects and components, kept in memory, with no
// renderer. Only the members the plug-in and the example call.
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes;

namespace UnityEngine
{
    public class Object : Il2CppObjectBase
    {
        internal bool destroyed;

        public Object() : base(IntPtr.Zero) { }
        public Object(IntPtr pointer) : base(pointer) { }

        public virtual string name { get; set; } = "";

        private static bool Alive(Object? o) => o is not null && !o.destroyed;
        public static bool operator ==(Object? a, Object? b) => ReferenceEquals(a, b) || (!Alive(a) && !Alive(b));
        public static bool operator !=(Object? a, Object? b) => !(a == b);
        public static implicit operator bool(Object? o) => Alive(o);
        public override bool Equals(object? other) => other is Object o ? this == o : other is null && !Alive(this);
        public override int GetHashCode() => base.GetHashCode();

        public static T? FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();

        /// <summary>
        /// Results come in creation order, an order Unity does not promise.
        /// </summary>
        public static T[] FindObjectsOfType<T>() where T : Object =>
            GameObject.All.Where(go => go.activeInHierarchy).SelectMany(go => go.GetComponents<T>()).ToArray();

        /// <summary>
        /// Unlike Unity, this stub ignores worldPositionStays: the clone always takes the
        /// original's world position, rotation and local scale. Its components are shallow member
        /// copies of the original's.
        /// </summary>
        public static GameObject Instantiate(GameObject original, Transform? parent, bool worldPositionStays)
        {
            var go = new GameObject(original.name) { layer = original.layer };
            go.SetActive(original.activeSelf);
            foreach (var c in original.components.Skip(1))
            {
                var copy = (Component)c.MemberwiseClone();
                copy.gameObject = go;
                go.components.Add(copy);
            }
            var (from, to) = (original.transform, go.transform);
            (to.position, to.rotation, to.localScale, to.parent) = (from.position, from.rotation, from.localScale, parent);
            foreach (var child in from.children.ToArray()) Instantiate(child.gameObject, to, worldPositionStays);
            return go;
        }

        public static void DestroyImmediate(Object obj)
        {
            if (obj is GameObject go)
            {
                foreach (var child in go.transform.children.ToArray()) DestroyImmediate(child.gameObject);
                go.transform.parent = null;
                foreach (var c in go.components) c.destroyed = true;
                GameObject.All.Remove(go);
            }
            else if (obj is Component c) c.gameObject.components.Remove(c);
            obj.destroyed = true;
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> All = new();
        internal readonly List<Component> components = new();

        public GameObject(string name)
        {
            this.name = name;
            All.Add(this);
            AddComponent<Transform>();
        }

        public int layer { get; set; }
        public Transform transform => (Transform)components[0];
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value) => activeSelf = value;

        /// <summary>A type of a plug-in's, one built from an IntPtr, must have been registered with ClassInjector.</summary>
        public T AddComponent<T>() where T : Component
        {
            var type = typeof(T);
            bool injected = type.GetConstructor(Type.EmptyTypes) == null;
            if (injected && !ClassInjector.Registered.Contains(type))
                throw new InvalidOperationException($"{type.Name} is not registered in IL2CPP");
            var c = (T)(injected ? Activator.CreateInstance(type, IntPtr.Zero) : Activator.CreateInstance(type))!;
            c.gameObject = this;
            components.Add(c);
            return c;
        }

        public T GetComponent<T>() where T : Component => GetComponents<T>().FirstOrDefault()!;
        public T[] GetComponents<T>() where T : Object => components.OfType<T>().ToArray();
    }

    public class Component : Object
    {
        public Component() { }
        public Component(IntPtr pointer) : base(pointer) { }

        public GameObject gameObject { get; internal set; } = null!;
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        /// <summary>This object's and its descendants' components, active objects only.</summary>
        public T[] GetComponentsInChildren<T>() where T : Object =>
            gameObject.activeInHierarchy
                ? gameObject.GetComponents<T>().Concat(transform.children.SelectMany(c => c.GetComponentsInChildren<T>())).ToArray()
                : Array.Empty<T>();
    }

    public class Behaviour : Component
    {
        public Behaviour() { }
        public Behaviour(IntPtr pointer) : base(pointer) { }

        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        public MonoBehaviour() { }
        public MonoBehaviour(IntPtr pointer) : base(pointer) { }
    }

    /// <summary>World position and rotation are stored; scale is local and multiplied down from the root.</summary>
    public sealed class Transform : Component
    {
        internal readonly List<Transform> children = new();
        private Transform? _parent;

        /// <summary>
        /// Position and rotation are stored in world space, so moving or turning a parent leaves
        /// its children where they were, unlike Unity.
        /// </summary>
        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Vector3 lossyScale => parent == null ? localScale : Vector3.Scale(parent.lossyScale, localScale);

        public Transform? parent
        {
            get => _parent;
            set
            {
                _parent?.children.Remove(this);
                _parent = value;
                value?.children.Add(this);
            }
        }

        public Transform root => parent == null ? this : parent.root;
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);
    }

    public sealed class Mesh : Object
    {
        public int vertexCount { get; set; }
    }

    public sealed class Material : Object
    {
        public int renderQueue { get; set; }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh? sharedMesh { get; set; }
    }

    public sealed class MeshRenderer : Component
    {
        public bool enabled { get; set; } = true;
        /// <summary>
        /// This stub lets the host set isVisible, while in Unity it is read-only and set by
        /// rendering.
        /// </summary>
        public bool isVisible { get; set; }
        public Bounds bounds { get; set; }
        public int sortingLayerID { get; set; }
        public int sortingOrder { get; set; }
        public Material? sharedMaterial { get; set; }
    }

    public record struct Bounds(Vector3 center, Vector3 size);

    public static class Time
    {
        /// <summary>Seconds since start, unaffected by pauses; the host sets it.</summary>
        public static float unscaledTime;
    }

    public record struct Color(float r, float g, float b, float a)
    {
        public Color(float r, float g, float b) : this(r, g, b, 1f) { }
        public static Color white => new(1f, 1f, 1f);
        public override string ToString() => $"RGBA({r:F3}, {g:F3}, {b:F3}, {a:F3})";
    }

    public record struct Vector3(float x, float y, float z)
    {
        public static Vector3 one => new(1f, 1f, 1f);
        public static Vector3 Scale(Vector3 a, Vector3 b) => new(a.x * b.x, a.y * b.y, a.z * b.z);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
    }

    public record struct Quaternion(float x, float y, float z, float w)
    {
        public static Quaternion identity => new(0f, 0f, 0f, 1f);

        /// <summary>Turns v by q: v + 2w(u × v) + 2u × (u × v), u being q's vector part.</summary>
        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var t = new Vector3(2f * (q.y * v.z - q.z * v.y), 2f * (q.z * v.x - q.x * v.z), 2f * (q.x * v.y - q.y * v.x));
            return v + new Vector3(q.w * t.x + q.y * t.z - q.z * t.y, q.w * t.y + q.z * t.x - q.x * t.z, q.w * t.z + q.x * t.y - q.y * t.x);
        }
    }
}
