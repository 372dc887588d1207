// Stand-in for the Unity engine: objects, game objects with a transform hierarchy and
// components, the messages Unity sends them (Awake, OnEnable, Update, OnDisable, OnDestroy) and
// a frame loop. Meshes, materials and textures only hold their data; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using StbImageSharp;

namespace UnityEngine;

/// <summary>
/// Every live GameObject sits in one static list that the searches, Engine.Step and Engine.Reset
/// walk, and components get their messages by reflection as objects are woken, torn down or
/// stepped.
/// </summary>
public enum FindObjectsSortMode { None }

public enum TextureFormat { RGBA32 = 4 }

public class Object
{
    private static int s_nextId;
    private int m_id = ++s_nextId;
    private string m_name = "";
    internal bool m_destroyed;

    public virtual string name { get => m_name; set => m_name = value; }

    public int GetInstanceID() => m_id;

    /// <summary>As in Unity, a destroyed object compares equal to null.</summary>
    public static bool operator ==(Object a, Object b) =>
        a is null || a.m_destroyed ? b is null || b.m_destroyed : ReferenceEquals(a, b);

    public static bool operator !=(Object a, Object b) => !(a == b);

    public override bool Equals(object other) => ReferenceEquals(this, other);

    public override int GetHashCode() => m_id;

    internal Object CloneWithNewId()
    {
        Object copy = (Object)MemberwiseClone();
        copy.m_id = ++s_nextId;
        return copy;
    }

    /// <summary>Copies a whole hierarchy. The copy wakes only when it is active in the hierarchy.</summary>
    public static GameObject Instantiate(GameObject original, Transform parent = null)
    {
        GameObject copy = Copy(original, parent);
        copy.WakeHierarchy();
        return copy;
    }

    public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
    {
        GameObject copy = Copy(original, null);
        copy.transform.localPosition = position;
        copy.transform.localRotation = rotation;
        copy.WakeHierarchy();
        return copy;
    }

    private static GameObject Copy(GameObject original, Transform parent)
    {
        var map = new Dictionary<Object, Object>();
        GameObject copy = original.Copy(parent, map);
        copy.name = original.name + "(Clone)";
        foreach (Object made in map.Values)
        {
            // References inside the copied hierarchy point at the copies, as in Unity.
            for (Type t = made.GetType(); t != typeof(Object); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.GetValue(made) is Object o && map.TryGetValue(o, out Object mapped))
                    {
                        f.SetValue(made, mapped);
                    }
                }
            }
        }
        return copy;
    }

    /// <summary>
    /// Destroy acts at once here, so the object compares equal to null on the very next line. Unity
    /// delays destruction until the end of the current frame. Objects that are neither game objects
    /// nor components, such as meshes or textures, are left untouched here.
    /// </summary>
    public static void Destroy(Object obj)
    {
        if (obj is GameObject go)
        {
            go.DestroyHierarchy();
            go.transform.SetParent(null, false);
        }
        else if (obj is Component c && !c.m_destroyed)
        {
            c.Teardown();
            c.gameObject.m_components.Remove(c);
        }
    }

    public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object =>
        GameObject.s_all.Where(g => g.activeInHierarchy).SelectMany(g => g.m_components).OfType<T>().ToArray();
}

public sealed class GameObject : Object
{
    internal static readonly List<GameObject> s_all = new();
    internal readonly List<Component> m_components = new();
    private bool m_active = true;

    public int layer { get; set; }
    public Transform transform { get; private set; }

    public GameObject(string name = "")
    {
        this.name = name;
        transform = new Transform { gameObject = this };
        m_components.Add(transform);
        s_all.Add(this);
    }

    public bool activeInHierarchy => m_active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

    /// <summary>
    /// Deactivating sends no OnDisable here, and reactivating sends no OnEnable to components
    /// already awake, unlike Unity, which sends both. Only components never woken get Awake and
    /// OnEnable.
    /// </summary>
    public void SetActive(bool value)
    {
        m_active = value;
        WakeHierarchy();
    }

    public T AddComponent<T>() where T : Component
    {
        var component = (T)Activator.CreateInstance(typeof(T), true);
        component.gameObject = this;
        m_components.Add(component);
        if (activeInHierarchy)
        {
            component.Wake();
        }
        return component;
    }

    public T GetComponent<T>() => m_components.OfType<T>().FirstOrDefault();

    public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

    public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
        Hierarchy().Where(g => includeInactive || g.activeInHierarchy).SelectMany(g => g.m_components).OfType<T>().ToArray();

    internal IEnumerable<GameObject> Hierarchy() =>
        new[] { this }.Concat(transform.m_children.ToList().SelectMany(c => c.gameObject.Hierarchy()));

    internal GameObject Copy(Transform parent, Dictionary<Object, Object> map)
    {
        var copy = new GameObject(name) { layer = layer, m_active = m_active };
        map[this] = copy;
        map[transform] = copy.transform;
        copy.transform.localPosition = transform.localPosition;
        copy.transform.localRotation = transform.localRotation;
        copy.transform.localScale = transform.localScale;
        copy.transform.SetParent(parent, false);
        foreach (Component c in m_components.Where(c => c is not Transform))
        {
            var made = (Component)c.CloneWithNewId();
            made.gameObject = copy;
            made.m_awoken = false;
            copy.m_components.Add(made);
            map[c] = made;
        }
        foreach (Transform child in transform.m_children.ToList())
        {
            child.gameObject.Copy(copy.transform, map);
        }
        return copy;
    }

    internal void WakeHierarchy()
    {
        foreach (GameObject g in Hierarchy().Where(g => g.activeInHierarchy))
        {
            foreach (Component c in g.m_components.Where(c => !c.m_awoken).ToList())
            {
                c.Wake();
            }
        }
    }

    internal void DestroyHierarchy()
    {
        foreach (GameObject g in Hierarchy().ToList())
        {
            foreach (Component c in g.m_components.ToList())
            {
                c.Teardown();
            }
            g.m_destroyed = true;
            s_all.Remove(g);
        }
    }
}

public class Component : Object
{
    internal bool m_awoken;
    private static readonly Dictionary<(Type, string), MethodInfo> s_messages = new();

    public GameObject gameObject { get; internal set; }
    public Transform transform => gameObject.transform;
    public override string name { get => gameObject.name; set => gameObject.name = value; }

    public T GetComponent<T>() => gameObject.GetComponent<T>();
    public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);

    internal bool IsEnabled => this is not Behaviour b || b.enabled;

    /// <summary>Calls the most derived method of that name, public or not, if the class has one.</summary>
    internal void Send(string message)
    {
        if (!s_messages.TryGetValue((GetType(), message), out MethodInfo method))
        {
            for (Type t = GetType(); method == null && t != typeof(Component); t = t.BaseType)
            {
                method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            }
            s_messages[(GetType(), message)] = method;
        }
        try
        {
            method?.Invoke(this, null);
        }
        catch (TargetInvocationException e)
        {
            // Unity logs an exception thrown by a message and goes on with the next object.
            Console.Error.WriteLine("[Exception] " + GetType().Name + "." + message + ": " + e.InnerException);
        }
    }

    internal void Wake()
    {
        m_awoken = true;
        Send("Awake");
        if (IsEnabled && !m_destroyed)
        {
            Send("OnEnable");
        }
    }

    internal void Teardown()
    {
        if (m_awoken)
        {
            if (IsEnabled && gameObject.activeInHierarchy)
            {
                Send("OnDisable");
            }
            Send("OnDestroy");
        }
        m_destroyed = true;
    }
}

public class Behaviour : Component
{
    /// <summary>
    /// A plain field here, so setting it sends no OnEnable or OnDisable, unlike Unity, where
    /// enabled is a property that does.
    /// </summary>
    public bool enabled = true;
}

public class MonoBehaviour : Behaviour
{
}

public sealed class Transform : Component
{
    internal readonly List<Transform> m_children = new();

    public Transform parent { get; private set; }
    public Vector3 localPosition { get; set; }
    public Quaternion localRotation { get; set; } = Quaternion.identity;
    public Vector3 localScale { get; set; } = Vector3.one;
    public int childCount => m_children.Count;

    public Quaternion rotation => parent == null ? localRotation : parent.rotation * localRotation;
    private Vector3 lossyScale => parent == null ? localScale : Vector3.Scale(parent.lossyScale, localScale);

    public Vector3 position => parent == null ? localPosition : parent.position + parent.rotation * Vector3.Scale(parent.lossyScale, localPosition);

    public Transform GetChild(int index) => m_children[index];

    /// <summary>
    /// Matches only a direct child's exact name, unlike Unity, whose Find also follows
    /// slash-separated paths.
    /// </summary>
    public Transform Find(string name) => m_children.FirstOrDefault(c => c.gameObject.name == name);

    /// <summary>Only the local placement is kept: every caller passes worldPositionStays = false.</summary>
    public void SetParent(Transform newParent, bool worldPositionStays)
    {
        parent?.m_children.Remove(this);
        parent = newParent;
        newParent?.m_children.Add(this);
    }
}

public struct Vector2
{
    public float x, y;

    public Vector2(float x, float y)
    {
        this.x = x;
        this.y = y;
    }
}

public struct Vector3
{
    public float x, y, z;

    public Vector3(float x, float y, float z)
    {
        this.x = x;
        this.y = y;
        this.z = z;
    }

    public static Vector3 zero => new(0f, 0f, 0f);
    public static Vector3 one => new(1f, 1f, 1f);
    public static Vector3 up => new(0f, 1f, 0f);
    public float sqrMagnitude => x * x + y * y + z * z;

    public static Vector3 Scale(Vector3 a, Vector3 b) => new(a.x * b.x, a.y * b.y, a.z * b.z);
    public static Vector3 Min(Vector3 a, Vector3 b) => new(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Min(a.z, b.z));
    public static Vector3 Max(Vector3 a, Vector3 b) => new(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z));
    public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
    public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
    public override string ToString() => $"({x:0.##}, {y:0.##}, {z:0.##})";
}

public struct Quaternion
{
    public float x, y, z, w;

    public Quaternion(float x, float y, float z, float w)
    {
        this.x = x;
        this.y = y;
        this.z = z;
        this.w = w;
    }

    public static Quaternion identity => new(0f, 0f, 0f, 1f);

    /// <summary>Degrees, applied in Unity's order: z, then x, then y.</summary>
    public static Quaternion Euler(float x, float y, float z) => Axis(0f, 1f, 0f, y) * Axis(1f, 0f, 0f, x) * Axis(0f, 0f, 1f, z);

    private static Quaternion Axis(float ax, float ay, float az, float degrees)
    {
        float half = degrees * (float)Math.PI / 360f;
        float s = (float)Math.Sin(half);
        return new Quaternion(ax * s, ay * s, az * s, (float)Math.Cos(half));
    }

    public static Quaternion Inverse(Quaternion q) => new(-q.x, -q.y, -q.z, q.w);

    public static Quaternion operator *(Quaternion a, Quaternion b) => new(
        a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
        a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
        a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
        a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

    public static Vector3 operator *(Quaternion q, Vector3 v)
    {
        Quaternion r = q * new Quaternion(v.x, v.y, v.z, 0f) * Inverse(q);
        return new Vector3(r.x, r.y, r.z);
    }
}

public struct Rect
{
    public float x, y, width, height;

    public Rect(float x, float y, float width, float height)
    {
        this.x = x;
        this.y = y;
        this.width = width;
        this.height = height;
    }
}

public struct Bounds
{
    public Vector3 center, size;

    public Bounds(Vector3 center, Vector3 size)
    {
        this.center = center;
        this.size = size;
    }
}

public static class Mathf
{
    public static float Min(float a, float b) => Math.Min(a, b);
    public static float Max(float a, float b) => Math.Max(a, b);
    /// <summary>
    /// Math.Clamp throws when min exceeds max, unlike Unity's Mathf.Clamp, which does not throw.
    /// </summary>
    public static float Clamp(float value, float min, float max) => Math.Clamp(value, min, max);
}

public static class Random
{
    private static readonly System.Random s_random = new();

    /// <summary>
    /// max is never returned here, as NextDouble stays below 1, while Unity's float Range includes
    /// max.
    /// </summary>
    public static float Range(float min, float max) => min + (float)s_random.NextDouble() * (max - min);
}

public static class Time
{
    public static float deltaTime { get; internal set; }
    public static float time { get; internal set; }
}

/// <summary>The host's side of the engine: a fresh world, and frames.</summary>
public static class Engine
{
    /// <summary>Destroys every object, with their OnDisable and OnDestroy, and sets the clock to zero.</summary>
    public static void Reset()
    {
        foreach (GameObject root in GameObject.s_all.Where(g => g.transform.parent == null).ToList())
        {
            Object.Destroy(root);
        }
        GameObject.s_all.Clear();
        Time.time = 0f;
        Time.deltaTime = 0f;
    }

    /// <summary>Advances the clock and calls Update on every live, active and enabled behaviour.</summary>
    public static void Step(float deltaTime)
    {
        Time.deltaTime = deltaTime;
        Time.time += deltaTime;
        // Start is never sent in this stub, unlike Unity, which calls it once before a behaviour's
        // first Update.
        foreach (Behaviour b in GameObject.s_all.SelectMany(g => g.m_components).OfType<Behaviour>().ToList())
        {
            if (!b.m_destroyed && b.m_awoken && b.enabled && b.gameObject.activeInHierarchy)
            {
                b.Send("Update");
            }
        }
    }
}

public sealed class Shader : Object
{
    private static readonly Dictionary<string, Shader> s_registered = new();

    /// <summary>Only shaders that the game registered are found.</summary>
    public static Shader Find(string name) => s_registered.TryGetValue(name, out Shader s) ? s : null;

    internal static void Register(string name) => s_registered[name] = new Shader { name = name };
}

public sealed class Material : Object
{
    public Shader shader { get; set; }

    public Material(Shader shader) => this.shader = shader;
}

public sealed class Mesh : Object
{
    public Vector3[] vertices = new Vector3[0];
    public Vector3[] normals = new Vector3[0];
    public Vector2[] uv = new Vector2[0];
    public int[] triangles = new int[0];

    public int vertexCount => vertices.Length;

    public Bounds bounds
    {
        get
        {
            if (vertices.Length == 0)
            {
                return default;
            }
            Vector3 min = vertices.Aggregate(Vector3.Min), max = vertices.Aggregate(Vector3.Max);
            return new Bounds((min + max) * 0.5f, max - min);
        }
    }
}

public class Renderer : Component
{
    public bool enabled = true;
    public Material sharedMaterial { get; set; }
}

public sealed class MeshRenderer : Renderer
{
}

public sealed class MeshFilter : Component
{
    public Mesh sharedMesh { get; set; }
}

public class Collider : Component
{
    public bool enabled = true;
}

public sealed class BoxCollider : Collider
{
    public Vector3 center { get; set; }
    public Vector3 size { get; set; } = Vector3.one;
}

public sealed class Texture2D : Object
{
    public int width { get; private set; }
    public int height { get; private set; }
    internal byte[] m_pixels;

    /// <summary>
    /// format and mipChain are ignored; the buffer always holds 4 bytes per pixel.
    /// </summary>
    public Texture2D(int width, int height, TextureFormat format, bool mipChain)
    {
        this.width = width;
        this.height = height;
        m_pixels = new byte[width * height * 4];
    }

    internal void Resize(int w, int h, byte[] pixels)
    {
        width = w;
        height = h;
        m_pixels = pixels;
    }
}

public static class ImageConversion
{
    /// <summary>Decodes PNG or JPEG bytes into the texture and resizes it; other bytes give false.</summary>
    public static bool LoadImage(Texture2D tex, byte[] data)
    {
        bool png = data.Length > 8 && data[0] == 0x89 && data[1] == (byte)'P' && data[2] == (byte)'N' && data[3] == (byte)'G';
        bool jpeg = data.Length > 3 && data[0] == 0xFF && data[1] == 0xD8;
        if (!png && !jpeg)
        {
            return false;
        }
        try
        {
            ImageResult image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha);
            tex.Resize(image.Width, image.Height, image.Data);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }
}

public sealed class Sprite : Object
{
    public Texture2D texture { get; private set; }

    /// <summary>
    /// rect and pivot are ignored, so the sprite keeps only its texture, unlike Unity, which stores
    /// both.
    /// </summary>
    public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new() { texture = texture };
}

/// <summary>
/// Only components are searched, so asking for GameObject, Mesh or Material gives an empty array
/// here, unlike Unity, which returns those too.
/// </summary>
public static class Resources
{
    /// <summary>Every live component of the type, on inactive objects and prefabs too.</summary>
    public static T[] FindObjectsOfTypeAll<T>() where T : Object =>
        GameObject.s_all.SelectMany(g => g.m_components).OfType<T>().ToArray();
}
