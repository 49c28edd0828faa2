// Stand-in for Unity's engine (UnityEngine): only what SpiritAnimism and the example host call,
// done plainly. Objects live in one process-wide world that the host's frame loop (Engine.Frame) runs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace UnityEngine;

public class Object
{
    internal static readonly List<Object> Live = [];
    static readonly List<Object> Doomed = [];
    internal bool destroyed;

    public Object() => Live.Add(this);

    public virtual string name { get; set; } = "";

    // A destroyed object compares equal to null, as in Unity.
    public static bool operator ==(Object? a, Object? b) =>
        a is null || a.destroyed ? b is null || b.destroyed : ReferenceEquals(a, b);
    public static bool operator !=(Object? a, Object? b) => !(a == b);
    public override bool Equals(object? other) => ReferenceEquals(this, other);
    public override int GetHashCode() => base.GetHashCode();

    // Copies the object with its children and components; references to the
    // original's own parts point to the copies. The copy is woken.
    public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
    {
        var map = new Dictionary<object, object>();
        GameObject copy = CopyHierarchy(original, map);
        foreach (var (from, to) in map)
        {
            if (from is not Component) continue;
            // Every instance field, public or private, is copied here; Unity copies only
            // serialized fields, so in Unity a private field without SerializeField starts at its
            // default in the copy.
            for (Type? type = from.GetType(); type != null && type != typeof(Object); type = type.BaseType)
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    field.SetValue(to, Mapped(field.GetValue(from), map));
        }
        copy.name = original.name + "(Clone)";
        // The rotation argument is ignored here; Unity applies it to the copy.
        copy.transform.position = position;
        // The copy is always activated here; Unity gives it the original's active state, so an
        // inactive prefab yields an inactive copy.
        copy.SetActive(true);
        return copy;
    }

    static GameObject CopyHierarchy(GameObject original, Dictionary<object, object> map)
    {
        var copy = new GameObject(original.name) { active = false };
        copy.components[0].Remove();
        copy.components.Clear();
        map[original] = copy;
        foreach (Component component in original.components)
        {
            var twin = (Component)Activator.CreateInstance(component.GetType(), true)!;
            copy.components.Add(twin);
            map[component] = twin;
        }
        foreach (Transform child in original.transform.children)
            CopyHierarchy(child.gameObject, map).active = child.gameObject.active;
        return copy;
    }

    static object? Mapped(object? value, Dictionary<object, object> map)
    {
        if (value == null) return null;
        if (map.TryGetValue(value, out object? twin)) return twin;
        if (value is Array array)
        {
            var copy = (Array)array.Clone();
            for (int i = 0; i < copy.Length; i++) copy.SetValue(Mapped(copy.GetValue(i), map), i);
            return copy;
        }
        if (value is IList list && value.GetType().IsGenericType)
        {
            var copy = (IList)Activator.CreateInstance(value.GetType())!;
            foreach (object? item in list) copy.Add(Mapped(item, map));
            return copy;
        }
        return value;
    }

    // Takes the object out of the world at the end of the frame.
    public static void Destroy(Object obj)
    {
        if (obj != null && !Doomed.Contains(obj)) Doomed.Add(obj);
    }

    internal static void DestroyDoomed()
    {
        foreach (Object obj in Doomed.ToList()) obj.Remove();
        Doomed.Clear();
    }

    internal virtual void Remove()
    {
        destroyed = true;
        Live.Remove(this);
    }

    // Takes every object of the scene out, as a scene change does; assets
    // such as materials and textures stay.
    public static void DestroyAll()
    {
        foreach (GameObject obj in Live.OfType<GameObject>().ToList()) obj.Remove();
        Doomed.Clear();
    }
}

public static class Resources
{
    public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().ToArray();
}

public class GameObject : Object
{
    internal readonly List<Component> components = [];
    internal bool active = true;

    public GameObject(string name, params Type[] components)
    {
        this.name = name;
        Attach(components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform());
        foreach (Type type in components.Where(t => !typeof(Transform).IsAssignableFrom(t)))
            Attach((Component)Activator.CreateInstance(type)!);
    }

    public Transform transform => (Transform)components[0];
    public bool activeSelf => active;

    public void SetActive(bool value)
    {
        active = value;
        if (value)
            foreach (MonoBehaviour behaviour in GetComponentsInChildren<MonoBehaviour>(false)) behaviour.Wake();
    }

    public T AddComponent<T>() where T : Component, new() => (T)Attach(new T());

    internal Component Attach(Component component)
    {
        component.gameObject = this;
        components.Add(component);
        if (active && component is MonoBehaviour behaviour) behaviour.Wake();
        return component;
    }

    public T? GetComponent<T>() => components.OfType<T>().FirstOrDefault();
    public T? GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

    public T[] GetComponentsInChildren<T>(bool includeInactive)
    {
        if (!includeInactive && !active) return [];
        return components.OfType<T>()
            .Concat(transform.children.SelectMany(child => child.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray();
    }

    internal override void Remove()
    {
        if (destroyed) return;
        base.Remove();
        foreach (Component component in components) component.Remove();
        foreach (Transform child in transform.children.ToList()) child.gameObject.Remove();
        transform.SetParent(null, false);
    }
}

public class Component : Object
{
    public GameObject gameObject = null!;
    public Transform transform => gameObject.transform;
    public override string name { get => gameObject.name; set => gameObject.name = value; }
    public T? GetComponent<T>() => gameObject.GetComponent<T>();
    public T? GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);
    public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
}

// Awake once when woken, Update each frame, OnDestroy when taken out; each
// found by name on the behaviour's own class, as Unity does.
public class MonoBehaviour : Component
{
    static readonly Dictionary<(Type, string), MethodInfo?> Messages = [];
    bool awake;

    internal void Wake()
    {
        if (awake) return;
        awake = true;
        Send("Awake");
    }

    internal bool Running => awake && !destroyed && gameObject.active;

    /// <summary>
    /// Only Awake, Update and OnDestroy are ever sent in this stub; Unity also calls OnEnable,
    /// Start, LateUpdate and OnDisable.
    /// </summary>
    internal void Send(string message)
    {
        if (!Messages.TryGetValue((GetType(), message), out MethodInfo? method))
            Messages[(GetType(), message)] = method = GetType().GetMethod(message,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
        method?.Invoke(this, null);
    }

    internal override void Remove()
    {
        if (destroyed) return;
        base.Remove();
        if (awake) Send("OnDestroy");
    }
}

public class Transform : Component
{
    internal readonly List<Transform> children = [];
    Transform? parent;
    public Vector3 position;
    public Vector3 forward = Vector3.forward;
    public Vector3 localScale = Vector3.one;

    /// <summary>
    /// worldPositionStays is ignored and positions are never relative here, so moving a parent
    /// doesn't move its children, unlike Unity.
    /// </summary>
    public void SetParent(Transform? newParent, bool worldPositionStays)
    {
        parent?.children.Remove(this);
        parent = newParent;
        newParent?.children.Add(this);
    }
}

public class RectTransform : Transform
{
    public Vector2 anchoredPosition;
    public Vector2 pivot;
    public Vector2 anchorMin;
    public Vector2 anchorMax;
    public Vector2 sizeDelta;
}

// The host's frame loop: advances the clocks, updates every running behaviour,
// then takes out what was destroyed during the frame.
public static class Engine
{
    public static void Frame(float deltaTime)
    {
        Time.deltaTime = deltaTime;
        Time.time += deltaTime;
        Time.unscaledTime += deltaTime;
        foreach (MonoBehaviour behaviour in Object.Live.OfType<MonoBehaviour>().ToList())
            if (behaviour.Running) behaviour.Send("Update");
        Object.DestroyDoomed();
        Input.Pressed.Clear();
    }
}

public static class Time
{
    public static float time;
    public static float unscaledTime;
    public static float deltaTime;
}

public static class Input
{
    internal static readonly HashSet<KeyCode> Pressed = [];

    // The host presses keys for the next frame; they count as held during it.
    public static void Press(IEnumerable<KeyCode> keys) => Pressed.UnionWith(keys);
    public static bool GetKeyDown(KeyCode key) => Pressed.Contains(key);
    public static bool GetKey(KeyCode key) => Pressed.Contains(key);
}

public enum KeyCode
{
    None, A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
    LeftShift, RightShift, LeftControl, RightControl, LeftAlt, RightAlt
}

public static class Random
{
    /// <summary>
    /// Seeded with 1, so every run rolls the same numbers; Unity seeds its generator differently
    /// each run.
    /// </summary>
    static readonly System.Random Roll = new(1);
    public static int Range(int min, int max) => Roll.Next(min, max);
}

public struct Vector2(float x, float y)
{
    public float x = x, y = y;
    public static Vector2 zero => new(0f, 0f);
    public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:0.#}, {1:0.#})", x, y);
}

public struct Vector3(float x, float y, float z)
{
    public float x = x, y = y, z = z;
    public static Vector3 zero => new(0f, 0f, 0f);
    public static Vector3 one => new(1f, 1f, 1f);
    public static Vector3 up => new(0f, 1f, 0f);
    public static Vector3 forward => new(0f, 0f, 1f);
    public float sqrMagnitude => x * x + y * y + z * z;
    public Vector3 normalized => sqrMagnitude > 0f ? this * (1f / MathF.Sqrt(sqrMagnitude)) : zero;
    public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
    public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
    public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
    public static Vector3 Cross(Vector3 a, Vector3 b) => new(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
    public static float Distance(Vector3 a, Vector3 b) => MathF.Sqrt((a - b).sqrMagnitude);
}

public struct Quaternion
{
    public static Quaternion identity => default;
}

public static class Mathf
{
    public const float PI = MathF.PI;
    public static float Max(float a, float b) => MathF.Max(a, b);
    public static float Max(params float[] values) => values.Max();
    public static int Max(int a, int b) => Math.Max(a, b);
    public static int Min(int a, int b) => Math.Min(a, b);
    public static float Abs(float f) => MathF.Abs(f);
    public static float Sqrt(float f) => MathF.Sqrt(f);
    public static float Sin(float f) => MathF.Sin(f);
    public static float Cos(float f) => MathF.Cos(f);
    public static float Clamp(float value, float min, float max) => MathF.Min(MathF.Max(value, min), max);
    public static float Clamp01(float value) => Clamp(value, 0f, 1f);
    public static int FloorToInt(float f) => (int)MathF.Floor(f);
    public static int RoundToInt(float f) => (int)MathF.Round(f);
}

public struct Rect(float x, float y, float width, float height)
{
    public float x = x, y = y, width = width, height = height;
}

public struct Color(float r, float g, float b, float a = 1f)
{
    public float r = r, g = g, b = b, a = a;
    public static Color operator *(Color c, float d) => new(c.r * d, c.g * d, c.b * d, c.a * d);
}

public struct Color32(byte r, byte g, byte b, byte a)
{
    public byte r = r, g = g, b = b, a = a;
    public static implicit operator Color(Color32 c) => new(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
}

public static class ColorUtility
{
    static string Hex(float channel) => ((int)MathF.Round(Mathf.Clamp01(channel) * 255f)).ToString("X2");
    public static string ToHtmlStringRGB(Color c) => Hex(c.r) + Hex(c.g) + Hex(c.b);
    public static string ToHtmlStringRGBA(Color c) => ToHtmlStringRGB(c) + Hex(c.a);

    // "#RRGGBB" or "#RRGGBBAA"; anything else is refused.
    public static bool TryParseHtmlString(string text, out Color color)
    {
        color = default;
        if (text == null || !text.StartsWith('#') || (text.Length != 7 && text.Length != 9)
            || !uint.TryParse(text.AsSpan(1), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out uint value))
            return false;
        if (text.Length == 7) value = (value << 8) | 0xFF;
        color = new Color32((byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value);
        return true;
    }
}

public static class Shader
{
    static readonly Dictionary<string, int> Ids = [];
    public static int PropertyToID(string name) =>
        Ids.TryGetValue(name, out int id) ? id : Ids[name] = Ids.Count + 1;
}

public class Material : Object
{
    readonly Dictionary<int, object?> properties = [];
    readonly HashSet<string> keywords = [];

    // The host makes its materials by name with their properties.
    public Material(string name, params (string property, object? value)[] properties)
    {
        this.name = name;
        foreach (var (property, value) in properties) this.properties[Shader.PropertyToID(property)] = value;
    }

    public Material(Material source)
    {
        name = source.name;
        properties = new(source.properties);
        keywords = [.. source.keywords];
    }

    public bool HasProperty(int id) => properties.ContainsKey(id);
    public Color GetColor(int id) => properties.GetValueOrDefault(id) is Color c ? c : default;
    public void SetColor(int id, Color color) => properties[id] = color;
    public Texture? GetTexture(int id) => properties.GetValueOrDefault(id) as Texture;
    public void SetTexture(int id, Texture? texture) => properties[id] = texture;
    public void EnableKeyword(string keyword) => keywords.Add(keyword);
}

public class Renderer : Component
{
    Material?[] materials = [];
    public Material?[] sharedMaterials { get => (Material?[])materials.Clone(); set => materials = (Material?[])value.Clone(); }
}

public enum TextureWrapMode { Repeat, Clamp }
public enum FilterMode { Point, Bilinear }
public enum TextureFormat { RGBA32 }
public enum RenderTextureFormat { ARGB32 }

// Pixels are kept twice: what the CPU holds and what the GPU was given.
public class Texture : Object
{
    public int width, height;
    public TextureWrapMode wrapMode;
    public FilterMode filterMode;
    internal Color32[] gpuPixels = [];
}

public class Texture2D : Texture
{
    Color32[] pixels;

    public Texture2D(int width, int height, TextureFormat format, bool mipChain)
    {
        this.width = width;
        this.height = height;
        pixels = new Color32[width * height];
    }

    public static Texture2D whiteTexture { get; } = White();

    static Texture2D White()
    {
        var white = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" };
        white.SetPixels32(Enumerable.Repeat(new Color32(255, 255, 255, 255), 16).ToArray());
        white.Apply();
        Live.Remove(white);
        return white;
    }

    public Color32[] GetPixels32() => (Color32[])pixels.Clone();
    public void SetPixels32(Color32[] colors) => pixels = (Color32[])colors.Clone();
    public void Apply() => gpuPixels = (Color32[])pixels.Clone();

    // Copies the active render texture's pixels into this one at (x, y).
    public void ReadPixels(Rect source, int x, int y)
    {
        RenderTexture from = RenderTexture.active!;
        for (int row = 0; row < (int)source.height; row++)
            for (int col = 0; col < (int)source.width; col++)
                pixels[(y + row) * width + x + col] = from.gpuPixels[((int)source.y + row) * from.width + (int)source.x + col];
    }
}

public class RenderTexture : Texture
{
    public static RenderTexture? active;

    public static RenderTexture GetTemporary(int width, int height, int depth, RenderTextureFormat format) =>
        new() { width = width, height = height, gpuPixels = new Color32[width * height] };

    public static void ReleaseTemporary(RenderTexture texture) => Destroy(texture);
}

public static class Graphics
{
    /// <summary>
    /// Unity's Blit also leaves the destination as the active render target; here
    /// RenderTexture.active is left unchanged.
    /// </summary>
    public static void Blit(Texture source, RenderTexture destination) => destination.gpuPixels = (Color32[])source.gpuPixels.Clone();
}

public enum ForceMode { VelocityChange }

public class Rigidbody : Component
{
    public Vector3 velocity;

    /// <summary>
    /// Velocity changes at once here; in Unity a force added with VelocityChange shows in velocity
    /// only after the next physics step.
    /// </summary>
    public void AddForce(Vector3 force, ForceMode mode) => velocity += force;
}
