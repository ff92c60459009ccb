// Stand-in for UnityEngine's object model: Object, GameObject, components, the Transform hierarchy, Time and Resources.
using Il2CppInterop.Runtime.InteropTypes;

namespace UnityEngine;

public enum HideFlags { None = 0, DontUnloadUnusedAsset = 32 }

public class Object : Il2CppObjectBase
{
    internal static readonly List<Object> Live = new();
    private static int lastId;
    private readonly int id = Interlocked.Increment(ref lastId);
    private bool destroyed;

    public Object() { lock (Live) Live.Add(this); }
    public virtual string name { get; set; } = "";
    public HideFlags hideFlags { get; set; }
    public int GetInstanceID() => id;

    /// <summary>
    /// Destruction happens at once here: the object leaves the live list, compares equal to null
    /// and takes its children and components with it before the call returns, whereas Unity waits
    /// until the end of the current frame.
    /// </summary>
    public static void Destroy(Object target)
    {
        if (target is null || target.destroyed) return;
        target.destroyed = true;
        lock (Live) Live.Remove(target);
        target.OnDestroy();
    }

    internal virtual void OnDestroy() { }
    /// <summary>
    /// The base throws, so Instantiate works only for types that override Copy, unlike Unity, which
    /// clones any Object.
    /// </summary>
    internal virtual Object Copy() => throw new NotSupportedException($"{GetType().Name} can't be instantiated here.");
    public static T Instantiate<T>(T original) where T : Object => (T)original.Copy();

    internal static List<T> All<T>() { lock (Live) return Live.OfType<T>().ToList(); }

    public static T[] FindObjectsOfType<T>() where T : Object =>
        All<T>().Where(o => o is Component c ? c.gameObject.activeInHierarchy : o is GameObject g && g.activeInHierarchy).ToArray();

    public static bool operator ==(Object a, Object b) =>
        a is null || a.destroyed ? b is null || b.destroyed : ReferenceEquals(a, b);
    public static bool operator !=(Object a, Object b) => !(a == b);
    public override bool Equals(object other) => other is Object o ? this == o : other is null && this == null;
    public override int GetHashCode() => id;
}

public sealed class GameObject : Object
{
    internal readonly List<Component> components = new();
    private bool active = true;

    public GameObject() : this("New Game Object") { }
    public GameObject(string name, params Il2CppSystem.Type[] types)
    {
        this.name = name;
        transform = types.Any(type => type.SystemType == typeof(RectTransform)) ? new RectTransform() : new Transform();
        Attach(transform);
        foreach (var type in types)
            if (!typeof(Transform).IsAssignableFrom(type.SystemType)) AddComponent(type.SystemType);
    }

    public Transform transform { get; }
    public int layer { get; set; }
    public string tag { get; set; } = "Untagged";
    public bool activeSelf => active;
    public bool activeInHierarchy => active && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);
    /// <summary>
    /// Only flips the flag: no OnEnable or OnDisable messages are sent, unlike Unity.
    /// </summary>
    public void SetActive(bool value) => active = value;

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
    private Component AddComponent(System.Type type) => Attach((Component)Activator.CreateInstance(type));
    private Component Attach(Component component)
    {
        component.gameObject = this;
        components.Add(component);
        return component;
    }

    public T GetComponent<T>() where T : class => components.OfType<T>().FirstOrDefault();
    public T GetComponentInParent<T>() where T : class =>
        GetComponent<T>() ?? transform.parent?.gameObject.GetComponentInParent<T>();
    public T GetComponentInChildren<T>(bool includeInactive = false) where T : class =>
        GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : class
    {
        var found = new List<T>();
        void Visit(Transform node)
        {
            if (!includeInactive && !node.gameObject.activeInHierarchy) return;
            found.AddRange(node.gameObject.components.OfType<T>());
            foreach (var child in node.children) Visit(child);
        }
        Visit(transform);
        return found.ToArray();
    }

    internal override void OnDestroy()
    {
        foreach (var child in transform.children.ToArray()) Destroy(child.gameObject);
        foreach (var component in components.ToArray()) Destroy(component);
        transform.SetParent(null, false);
    }
}

public class Component : Object
{
    public GameObject gameObject { get; internal set; }
    public Transform transform => gameObject.transform;
    public override string name { get => gameObject.name; set => gameObject.name = value; }
    public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();
    public T GetComponentInParent<T>() where T : class => gameObject.GetComponentInParent<T>();
    public T GetComponentInChildren<T>(bool includeInactive = false) where T : class => gameObject.GetComponentInChildren<T>(includeInactive);
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : class => gameObject.GetComponentsInChildren<T>(includeInactive);
    internal override void OnDestroy() { if (this is not Transform) gameObject.components.Remove(this); }
}

public class Behaviour : Component
{
    public bool enabled { get; set; } = true;
    public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
}

public class MonoBehaviour : Behaviour { }

public class Transform : Component
{
    internal readonly List<Transform> children = new();
    public Transform parent { get; private set; }
    public Vector3 localPosition { get; set; }
    public Quaternion localRotation { get; set; } = Quaternion.identity;
    public Vector3 localScale { get; set; } = Vector3.one;

    public Transform root => parent is null ? this : parent.root;
    public Matrix4x4 localToWorldMatrix =>
        (parent is null ? Matrix4x4.identity : parent.localToWorldMatrix) * Matrix4x4.TRS(localPosition, localRotation, localScale);
    public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
    public Vector3 position
    {
        get => parent is null ? localPosition : parent.localToWorldMatrix.MultiplyPoint3x4(localPosition);
        set => localPosition = parent is null ? value : parent.worldToLocalMatrix.MultiplyPoint3x4(value);
    }
    public Quaternion rotation
    {
        get => parent is null ? localRotation : parent.rotation * localRotation;
        set => localRotation = parent is null ? value : Quaternion.Inverse(parent.rotation) * value;
    }
    public Vector3 lossyScale => parent is null ? localScale : Vector3.Scale(parent.lossyScale, localScale);
    public Vector3 forward => rotation * Vector3.forward;
    public Vector3 right => rotation * Vector3.right;
    public Vector3 up => rotation * Vector3.up;

    public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
    {
        this.position = position;
        this.rotation = rotation;
    }

    public void SetParent(Transform parent, bool worldPositionStays = true)
    {
        Vector3 position = this.position, scale = lossyScale;
        Quaternion rotation = this.rotation;
        this.parent?.children.Remove(this);
        this.parent = parent;
        parent?.children.Add(this);
        if (!worldPositionStays) return;
        this.position = position;
        this.rotation = rotation;
        var above = parent is null ? Vector3.one : parent.lossyScale;
        localScale = new Vector3(scale.x / above.x, scale.y / above.y, scale.z / above.z);
    }

    public Vector3 TransformPoint(Vector3 point) => localToWorldMatrix.MultiplyPoint3x4(point);
    public Vector3 InverseTransformPoint(Vector3 point) => worldToLocalMatrix.MultiplyPoint3x4(point);
    public Vector3 TransformDirection(Vector3 direction) => rotation * direction;
    public Vector3 TransformVector(Vector3 vector) => localToWorldMatrix.MultiplyVector(vector);
    public bool IsChildOf(Transform other) => this == other || parent is not null && parent.IsChildOf(other);
}

public sealed class RectTransform : Transform
{
    public Vector2 sizeDelta { get; set; }
    public Vector2 anchoredPosition { get; set; }
}

public static class Time
{
    public static float unscaledTime { get; internal set; }
}

public static class LayerMask
{
    private static readonly string[] builtIn = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI" };
    /// <summary>
    /// Only the built-in layer names resolve; a layer named in the project's settings gives -1
    /// here, where Unity returns its index.
    /// </summary>
    public static int NameToLayer(string name) => Array.IndexOf(builtIn, name);
}

public sealed class AnimationCurve
{
    public Vector2[] keys { get; private set; }
    /// <summary>
    /// Keys are bare time and value pairs without tangents, and the curve cannot be evaluated,
    /// unlike Unity's.
    /// </summary>
    public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd) =>
        new() { keys = new[] { new Vector2(timeStart, valueStart), new Vector2(timeEnd, valueEnd) } };
}

public static class Resources
{
    public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.All<T>().ToArray();
    /// <summary>
    /// Each call builds a new object carrying the path as its name, whereas Unity hands back the
    /// same built-in asset.
    /// </summary>
    public static T GetBuiltinResource<T>(string path) where T : Object, new() => new() { name = path };
}

public sealed class WaitForEndOfFrame { }
