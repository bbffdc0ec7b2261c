// Stand-in for the game engine (UnityEngine, UnityEngine.UI): plain objects, components, math and UI
// widgets that keep their values, with no renderer. Only what the plug-ins and the host call.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal static readonly List<Object> Live = new List<Object>();
        bool destroyed;
        public string name { get; set; } = "";
        public Object() { Live.Add(this); }
        public static implicit operator bool(Object o) => o is not null && !o.destroyed;
        public static bool operator ==(Object a, Object b) { bool x = a, y = b; return !x || !y ? x == y : ReferenceEquals(a, b); }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object x && this == x;
        public override int GetHashCode() => base.GetHashCode();
        public override string ToString() => name;
        /// <summary>
        /// Unity clones a component's whole game object and returns the matching component of the
        /// copy. This cast accepts only a GameObject as the original, so passing any component
        /// throws InvalidCastException here.
        /// </summary>
        public static T Instantiate<T>(T original) where T : Object => (T)(Object)((GameObject)(Object)original).Clone(null);
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            return original.Clone(o => { o.transform.localPosition = position; o.transform.localRotation = rotation; });
        }
        public static GameObject Instantiate(GameObject original, Transform parent) => original.Clone(o => o.transform.SetParent(parent, false));
        /// <summary>
        /// This stub destroys the object at once, so it tests false right after this call. Unity
        /// defers Destroy to the end of the current frame.
        /// </summary>
        public static void Destroy(Object o) { DestroyImmediate(o); }
        public static void DestroyImmediate(Object o)
        {
            if (!o) return;
            if (o is GameObject g) { foreach (var c in g.transform.children.ToArray()) DestroyImmediate(c.gameObject); g.transform.SetParent(null, false); foreach (var c in g.components.ToArray()) DestroyImmediate(c); }
            else if (o is Component c) { c.gameObject.components.Remove(c); Component.Call(c, "OnDestroy"); }
            o.destroyed = true;
            Live.Remove(o);
        }
        /// <summary>
        /// This body is empty in the stub. In Unity, the call keeps the object alive when a new
        /// scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object o) { }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        bool active = true;
        public Transform transform { get; private set; }
        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] types)
        {
            this.name = name;
            transform = types.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            transform.gameObject = this; components.Add(transform);
            foreach (var t in types) if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value)
        {
            active = value;
            // Activation here runs only Awake, through Wake. Unity also calls OnEnable when an
            // object becomes active and OnDisable when it goes inactive, and this stub never does
            // either.
            if (activeInHierarchy) foreach (var c in GetComponentsInChildren<Component>()) Component.Wake(c);
        }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this; c.name = name;
            components.Add(c);
            if (activeInHierarchy) Component.Wake(c);
            return c;
        }
        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            void Walk(Transform t) { if (!includeInactive && !t.gameObject.activeSelf && t != transform) return; found.AddRange(t.gameObject.components.OfType<T>()); foreach (var c in t.children) Walk(c); }
            Walk(transform);
            return found.ToArray();
        }
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var o = new GameObject(type.ToString());
            // Here every primitive gets only a renderer and a BoxCollider. Unity also adds a
            // MeshFilter with the shape's mesh and a collider that fits the shape, for example a
            // SphereCollider for a sphere and a MeshCollider for a plane.
            o.AddComponent<MeshRenderer>().sharedMaterial = new Material((Shader)null);
            o.AddComponent<BoxCollider>();
            return o;
        }

        /// <summary>Copies the hierarchy; references inside it point at the copies, then Awake runs.</summary>
        internal GameObject Clone(Action<GameObject> place)
        {
            var map = new Dictionary<Object, Object>();
            GameObject Copy(GameObject source, Transform parent)
            {
                var o = new GameObject(source.name + (parent == null ? "(Clone)" : "")) { active = source.active };
                o.transform.localPosition = source.transform.localPosition; o.transform.localRotation = source.transform.localRotation; o.transform.localScale = source.transform.localScale;
                if (parent != null) o.transform.SetParent(parent, false);
                map[source] = o; map[source.transform] = o.transform;
                foreach (var c in source.components.Skip(1))
                {
                    var copy = (Component)c.Copy(); copy.gameObject = o; copy.awake = false; Live.Add(copy);
                    o.components.Add(copy); map[c] = copy;
                }
                foreach (var child in source.transform.children) Copy(child.gameObject, o.transform);
                return o;
            }
            var root = Copy(this, null);
            place?.Invoke(root);
            foreach (var c in root.GetComponentsInChildren<Component>(true))
                for (var t = c.GetType(); t != typeof(Component); t = t.BaseType)
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (f.GetValue(c) is Object v && map.TryGetValue(v, out var mapped)) f.SetValue(c, mapped);
            if (root.activeInHierarchy) foreach (var c in root.GetComponentsInChildren<Component>()) Component.Wake(c);
            return root;
        }
    }

    public class Component : Object
    {
        internal bool awake;
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        internal object Copy() => MemberwiseClone();
        internal static void Wake(Component c) { if (c.awake) return; c.awake = true; Call(c, "Awake"); }
        /// <summary>Calls a message method (Awake, Update, OnDestroy) the way the engine does, private or public.</summary>
        public static void Call(Component c, string message)
        {
            for (var t = c.GetType(); t != null && t != typeof(Component); t = t.BaseType)
            {
                var m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null) { m.Invoke(c, null); return; }
            }
        }
        /// <summary>The engine's frame: Update of every enabled behaviour on an active object.</summary>
        public static void UpdateAll()
        {
            foreach (var b in Live.OfType<Behaviour>().ToArray())
                if (b && b.enabled && b.awake && b.gameObject.activeInHierarchy) Call(b, "Update");
        }
    }

    /// <summary>
    /// In this stub, enabled is a plain property. Unity calls OnEnable or OnDisable when it
    /// changes, and nothing here does.
    /// </summary>
    public class Behaviour : Component { public bool enabled { get; set; } = true; }
    public class MonoBehaviour : Behaviour { }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Transform parent { get; private set; }
        public Vector3 position
        {
            get => parent == null ? localPosition : parent.localToWorldMatrix.MultiplyPoint3x4(localPosition);
            set => localPosition = parent == null ? value : parent.worldToLocalMatrix.MultiplyPoint3x4(value);
        }
        public Quaternion rotation
        {
            get => parent == null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
        }
        public Matrix4x4 localToWorldMatrix => parent == null ? Matrix4x4.TRS(localPosition, localRotation, localScale) : parent.localToWorldMatrix * Matrix4x4.TRS(localPosition, localRotation, localScale);
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
        public void SetParent(Transform p) { SetParent(p, true); }
        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 pos = position; Quaternion rot = rotation;
            parent?.children.Remove(this);
            parent = p;
            p?.children.Add(this);
            if (worldPositionStays) { position = pos; rotation = rot; }
        }
        /// <summary>
        /// This looks only at direct children whose name matches exactly. Unity's Find also follows
        /// a slash-separated path down through the hierarchy.
        /// </summary>
        public Transform Find(string n) => children.FirstOrDefault(c => c.gameObject.name == n);
        public bool IsChildOf(Transform t) { for (var x = this; x != null; x = x.parent) if (x == t) return true; return false; }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 offsetMin { get; set; }
        public Vector2 offsetMax { get; set; }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0, 0);
        public static Vector2 one => new Vector2(1, 1);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0, 0, 0);
        public static Vector3 one => new Vector3(1, 1, 1);
        public static Vector3 up => new Vector3(0, 1, 0);
        public static Vector3 forward => new Vector3(0, 0, 1);
        public static Vector3 right => new Vector3(1, 0, 0);
        public float this[int i] { get => i == 0 ? x : i == 1 ? y : z; set { if (i == 0) x = value; else if (i == 1) y = value; else z = value; } }
        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => (float)Math.Sqrt(sqrMagnitude);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float n) => new Vector3(a.x * n, a.y * n, a.z * n);
        public static Vector3 operator *(float n, Vector3 a) => a * n;
        public static Vector3 operator /(Vector3 a, float n) => new Vector3(a.x / n, a.y / n, a.z / n);
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        public override string ToString() => ToString("F2");
        public string ToString(string format) => "(" + x.ToString(format) + ", " + y.ToString(format) + ", " + z.ToString(format) + ")";
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new Quaternion(0, 0, 0, 1);
        static Quaternion Axis(float degrees, Vector3 a) { var h = degrees * Math.PI / 360; var s = (float)Math.Sin(h); return new Quaternion(a.x * s, a.y * s, a.z * s, (float)Math.Cos(h)); }
        /// <summary>The engine's order: around z, then x, then y.</summary>
        public static Quaternion Euler(float x, float y, float z) => Axis(y, Vector3.up) * Axis(x, Vector3.right) * Axis(z, Vector3.forward);
        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y, a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
            a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x, a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var r = q * new Quaternion(v.x, v.y, v.z, 0) * Inverse(q);
            return new Vector3(r.x, r.y, r.z);
        }
        public static Quaternion Inverse(Quaternion q) => new Quaternion(-q.x, -q.y, -q.z, q.w);
        public static float Angle(Quaternion a, Quaternion b)
        {
            var d = Math.Min(1, Math.Abs(a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w));
            return d > 0.999999f ? 0 : (float)(Math.Acos(d) * 360 / Math.PI);
        }
    }

    public struct Matrix4x4
    {
        readonly double[] m; // row-major: m[row * 4 + column]
        Matrix4x4(double[] values) { m = values; }
        double this[int r, int c] => m[r * 4 + c];
        public static Matrix4x4 TRS(Vector3 t, Quaternion q, Vector3 s)
        {
            var x = q * Vector3.right * s.x; var y = q * Vector3.up * s.y; var z = q * Vector3.forward * s.z;
            return new Matrix4x4(new double[] { x.x, y.x, z.x, t.x, x.y, y.y, z.y, t.y, x.z, y.z, z.z, t.z, 0, 0, 0, 1 });
        }
        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b)
        {
            var r = new double[16];
            for (int i = 0; i < 4; i++) for (int j = 0; j < 4; j++) for (int k = 0; k < 4; k++) r[i * 4 + j] += a[i, k] * b[k, j];
            return new Matrix4x4(r);
        }
        public Vector3 MultiplyPoint3x4(Vector3 p) => new Vector3((float)(this[0, 0] * p.x + this[0, 1] * p.y + this[0, 2] * p.z + this[0, 3]), (float)(this[1, 0] * p.x + this[1, 1] * p.y + this[1, 2] * p.z + this[1, 3]), (float)(this[2, 0] * p.x + this[2, 1] * p.y + this[2, 2] * p.z + this[2, 3]));
        public Vector3 MultiplyVector(Vector3 p) => new Vector3((float)(this[0, 0] * p.x + this[0, 1] * p.y + this[0, 2] * p.z), (float)(this[1, 0] * p.x + this[1, 1] * p.y + this[1, 2] * p.z), (float)(this[2, 0] * p.x + this[2, 1] * p.y + this[2, 2] * p.z));
        public Vector3 lossyScale => new Vector3(MultiplyVector(Vector3.right).magnitude, MultiplyVector(Vector3.up).magnitude, MultiplyVector(Vector3.forward).magnitude);
        /// <summary>Gauss-Jordan elimination with partial pivoting.</summary>
        public Matrix4x4 inverse
        {
            get
            {
                var a = (double[])m.Clone(); var r = new double[16];
                for (int i = 0; i < 4; i++) r[i * 5] = 1;
                for (int c = 0; c < 4; c++)
                {
                    int p = c;
                    for (int i = c + 1; i < 4; i++) if (Math.Abs(a[i * 4 + c]) > Math.Abs(a[p * 4 + c])) p = i;
                    for (int j = 0; j < 4; j++) { (a[c * 4 + j], a[p * 4 + j]) = (a[p * 4 + j], a[c * 4 + j]); (r[c * 4 + j], r[p * 4 + j]) = (r[p * 4 + j], r[c * 4 + j]); }
                    var d = a[c * 4 + c];
                    if (Math.Abs(d) < 1e-12) return new Matrix4x4(new double[16]);
                    for (int j = 0; j < 4; j++) { a[c * 4 + j] /= d; r[c * 4 + j] /= d; }
                    for (int i = 0; i < 4; i++) if (i != c) { var f = a[i * 4 + c]; for (int j = 0; j < 4; j++) { a[i * 4 + j] -= f * a[c * 4 + j]; r[i * 4 + j] -= f * r[c * 4 + j]; } }
                }
                return new Matrix4x4(r);
            }
        }
    }

    public struct Bounds
    {
        public Vector3 center, size;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }
        public Vector3 extents => size * 0.5f;
        public Vector3 min => center - extents;
        public Vector3 max => center + extents;
        public void Encapsulate(Vector3 p)
        {
            var lo = new Vector3(Math.Min(min.x, p.x), Math.Min(min.y, p.y), Math.Min(min.z, p.z));
            var hi = new Vector3(Math.Max(max.x, p.x), Math.Max(max.y, p.y), Math.Max(max.z, p.z));
            center = (lo + hi) * 0.5f; size = hi - lo;
        }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }
    public enum KeyCode { None, Escape = 27 }
    public enum CursorLockMode { None, Locked, Confined }
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    /// <summary>Fed by the host: its clock and the keys pressed this frame.</summary>
    public static class Time
    {
        public static float unscaledTime;
    }

    public static class Input
    {
        public static readonly HashSet<KeyCode> Pressed = new HashSet<KeyCode>();
        public static bool GetKeyDown(KeyCode key) => Pressed.Contains(key);
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().ToArray();
        /// <summary>
        /// Each call makes a new, empty object whose name is the path. Unity returns the existing
        /// built-in asset stored under that path.
        /// </summary>
        public static T GetBuiltinResource<T>(string path) where T : Object, new() => new T { name = path };
    }

    public class Collider : Component { public bool isTrigger; public bool enabled = true; }
    public sealed class BoxCollider : Collider { public Vector3 center; public Vector3 size = Vector3.one; }
    public sealed class SphereCollider : Collider { public Vector3 center; public float radius = 0.5f; }
    public sealed class CapsuleCollider : Collider { public Vector3 center; public float radius = 0.5f, height = 2; public int direction = 1; }
    public sealed class MeshCollider : Collider { public Mesh sharedMesh; }
    public sealed class Mesh : Object { public Bounds bounds; }
    public class Renderer : Component { public Material sharedMaterial; }
    public sealed class MeshRenderer : Renderer { }
    public sealed class LineRenderer : Renderer
    {
        Vector3[] points = new Vector3[0];
        public Color startColor, endColor;
        public float startWidth, endWidth;
        public bool useWorldSpace;
        public int positionCount { get => points.Length; set => Array.Resize(ref points, value); }
        public void SetPositions(Vector3[] values) { Array.Copy(values, points, Math.Min(values.Length, points.Length)); }
        public Vector3 GetPosition(int index) => points[index];
    }
    public sealed class Shader : Object
    {
        /// <summary>
        /// This stub never returns null: any name gives a new Shader with that name. Unity returns
        /// null when no shader of that name exists.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }
    public sealed class Material : Object
    {
        public Shader shader; public Color color = new Color(1, 1, 1);
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source) { shader = source?.shader; color = source?.color ?? color; }
    }
    public sealed class Font : Object { }
    public sealed class Sprite : Object { }
    public sealed class Canvas : Behaviour { public RenderMode renderMode; public int sortingOrder; }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public class UnityEvent
    {
        readonly List<UnityAction> listeners = new List<UnityAction>();
        public void AddListener(UnityAction a) { listeners.Add(a); }
        public void Invoke() { foreach (var a in listeners.ToArray()) a(); }
    }
}

namespace UnityEngine.UI
{
    public sealed class CanvasScaler : Behaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public ScaleMode uiScaleMode; public Vector2 referenceResolution; public float matchWidthOrHeight;
    }
    public sealed class GraphicRaycaster : Behaviour { }
    public class Graphic : Behaviour { public Color color = new Color(1, 1, 1); public bool raycastTarget = true; }
    public sealed class Image : Graphic { }
    public sealed class Text : Graphic
    {
        public Font font; public string text = ""; public int fontSize; public bool supportRichText = true; public TextAnchor alignment;
    }
    public sealed class InputField : Behaviour
    {
        public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }
        public Text textComponent; public int characterLimit; public LineType lineType;
        string value = "";
        public string text { get => value; set { this.value = characterLimit > 0 && value.Length > characterLimit ? value.Substring(0, characterLimit) : value; if (textComponent) textComponent.text = this.value; } }
    }
    public struct ColorBlock { public Color normalColor, highlightedColor, pressedColor; }
    public sealed class Button : Behaviour
    {
        public sealed class ButtonClickedEvent : Events.UnityEvent { }
        public Graphic targetGraphic; public ColorBlock colors;
        public ButtonClickedEvent onClick { get; } = new ButtonClickedEvent();
    }
    public sealed class Outline : Behaviour { public Color effectColor; public Vector2 effectDistance; }
}
