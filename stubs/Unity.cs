// Stand-in for the Unity engine: value math for real, objects with components and children,
// Input, Time, Screen and Resources, and the frame loop the host drives through Engine.
// Textures, fonts, sprites and cameras only hold their values; nothing is drawn or played.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0f, 0f);
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public static Vector2 operator *(Vector2 a, float f) => new Vector2(a.x * f, a.y * f);
        public static Vector2 operator /(Vector2 a, float f) => new Vector2(a.x / f, a.y / f);
        public static implicit operator Vector2(Vector3 v) => new Vector2(v.x, v.y);
        public static implicit operator Vector3(Vector2 v) => new Vector3(v.x, v.y, 0f);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
    }

    public struct Quaternion
    {
        public static Quaternion identity => new Quaternion();
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public float xMax => x + width;
        public float yMax => y + height;
        public Vector2 position => new Vector2(x, y);
        public Vector2 center => new Vector2(x + width / 2f, y + height / 2f);
        public bool Contains(Vector2 p) => p.x >= x && p.x < xMax && p.y >= y && p.y < yMax;
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1f, 1f, 1f);
        public static Color operator *(Color p, Color q) => new Color(p.r * q.r, p.g * q.g, p.b * q.b, p.a * q.a);
    }

    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static int Min(int a, int b) => Math.Min(a, b);
        public static float Round(float f) => (float)Math.Round(f, MidpointRounding.ToEven);
        public static float Floor(float f) => (float)Math.Floor(f);
        public static int RoundToInt(float f) => (int)Math.Round(f, MidpointRounding.ToEven);
        public static int FloorToInt(float f) => (int)Math.Floor(f);
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
    }

    /// A 2D affine matrix kept in Unity's 4x4 layout: scale, shear and translation in x and y.
    public struct Matrix4x4
    {
        public float m00, m01, m03, m10, m11, m13;
        public static Matrix4x4 identity => new Matrix4x4 { m00 = 1f, m11 = 1f };
        // Rotation is not used by the plug-in, so only the identity rotation is honoured.
        public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s) =>
            new Matrix4x4 { m00 = s.x, m11 = s.y, m03 = pos.x, m13 = pos.y };
        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b) => new Matrix4x4
        {
            m00 = a.m00 * b.m00 + a.m01 * b.m10, m01 = a.m00 * b.m01 + a.m01 * b.m11,
            m10 = a.m10 * b.m00 + a.m11 * b.m10, m11 = a.m10 * b.m01 + a.m11 * b.m11,
            m03 = a.m00 * b.m03 + a.m01 * b.m13 + a.m03, m13 = a.m10 * b.m03 + a.m11 * b.m13 + a.m13,
        };
        public Vector3 MultiplyPoint(Vector3 p) => new Vector3(m00 * p.x + m01 * p.y + m03, m10 * p.x + m11 * p.y + m13, p.z);
        public Matrix4x4 inverse
        {
            get
            {
                float det = m00 * m11 - m01 * m10;
                var inv = new Matrix4x4 { m00 = m11 / det, m01 = -m01 / det, m10 = -m10 / det, m11 = m00 / det };
                inv.m03 = -(inv.m00 * m03 + inv.m01 * m13);
                inv.m13 = -(inv.m10 * m03 + inv.m11 * m13);
                return inv;
            }
        }
    }

    public enum HideFlags { None = 0, HideAndDontSave = 61 }
    public enum KeyCode
    {
        None = 0, Backspace = 8, Return = 13, Escape = 27, Delete = 127,
        A = 97, C = 99, V = 118, X = 120,
        KeypadEnter = 271, UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276, Home = 278, End = 279,
    }

    public class Object
    {
        public virtual string name { get; set; }
        public HideFlags hideFlags { get; set; }

        // Unity's test for an object that is set.
        public static implicit operator bool(Object o) => o != null;

        /// <summary>
        /// For a component this gives a bare field-by-field clone that still points at the
        /// original's gameObject and is in no object's list, whereas Unity's Instantiate of a
        /// component copies its whole GameObject and returns the matching component of the copy.
        /// </summary>
        public static T Instantiate<T>(T original) where T : Object => (T)original.Copy(null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)original.Copy(parent);
        internal virtual Object Copy(Transform parent) => (Object)MemberwiseClone();

        // A destroyed GameObject leaves the scene with its children; other objects need nothing.
        public static void Destroy(Object obj)
        {
            // Removal is immediate, and a component passed in stays on its object; Unity delays
            // destruction to the end of the frame and does remove a destroyed component.
            if (obj is GameObject go) GameObject.Remove(go);
        }

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object =>
            GameObject.Scene.Where(g => g.activeInHierarchy).SelectMany(g => g.components).OfType<T>().ToArray();
    }

    public class ScriptableObject : Object { }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> Scene = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            components.Add(transform);
            Scene.Add(this);
        }

        internal static void Remove(GameObject go)
        {
            Scene.Remove(go);
            foreach (Transform child in go.transform.children.ToList()) Remove(child.gameObject);
        }

        public void SetActive(bool value) => activeSelf = value;
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            // Awake runs here even on an inactive object, and OnEnable is never called; Unity
            // calls Awake only once the object is active, and calls OnEnable as well.
            Engine.Call(c, "Awake");
            return c;
        }
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
            Tree().Where(g => includeInactive || g.activeInHierarchy).SelectMany(g => g.components).OfType<T>().ToArray();
        private IEnumerable<GameObject> Tree() =>
            new[] { this }.Concat(transform.children.SelectMany(t => t.gameObject.Tree()));

        // A copy with copies of every component and child, placed under parent.
        internal override Object Copy(Transform parent)
        {
            // The copy keeps the original's name, where Unity's Instantiate appends "(Clone)" to
            // the copied root's name.
            var copy = new GameObject(name) { activeSelf = activeSelf };
            copy.transform.localPosition = transform.localPosition;
            copy.transform.localScale = transform.localScale;
            foreach (Component c in components.Where(c => !(c is Transform)))
            {
                // Components are cloned field by field and get no Awake, and a behaviour already
                // started stays marked as started, so its copy never gets Start; Unity's
                // Instantiate calls Awake and later Start on the copies.
                var cc = (Component)c.Copy(null);
                cc.gameObject = copy;
                copy.components.Add(cc);
            }
            foreach (Transform child in transform.children) child.gameObject.Copy(copy.transform);
            copy.transform.SetParent(parent);
            return copy;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Transform parent { get; private set; }
        public Vector3 localPosition { get; set; }
        public Vector3 localScale { get; set; } = Vector3.one;
        public Vector3 lossyScale => parent == null ? localScale
            : new Vector3(localScale.x * parent.lossyScale.x, localScale.y * parent.lossyScale.y, localScale.z * parent.lossyScale.z);
        public Transform GetChild(int index) => children[index];

        public void SetParent(Transform p)
        {
            // Local position and scale are kept as they were, as Unity does for SetParent(p,
            // false); Unity's one-argument SetParent keeps the world position instead.
            parent?.children.Remove(this);
            parent = p;
            p?.children.Add(this);
        }

        // A path of child names separated by '/', null when a step is missing.
        public Transform Find(string path)
        {
            Transform t = this;
            foreach (string step in path.Split('/'))
            {
                t = t.children.FirstOrDefault(c => c.name == step);
                if (t == null) return null;
            }
            return t;
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject != null && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        public bool useGUILayout { get; set; } = true;
        internal bool started;
    }

    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    public enum TextureFormat { RGBA32 = 4 }
    public enum FilterMode { Point = 0, Bilinear = 1 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1 }
    public enum RenderTextureFormat { ARGB32 = 0 }

    public class Texture2D : Texture
    {
        private Color[] pixels;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, false) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
            pixels = new Color[width * height];
        }
        public static Texture2D whiteTexture { get; } = new Texture2D(4, 4);
        public void SetPixel(int x, int y, Color c) => pixels[y * width + x] = c;
        /// <summary>
        /// Out-of-range coordinates are always clamped here; Unity clamps or repeats them according
        /// to the texture's wrapMode.
        /// </summary>
        public Color GetPixel(int x, int y) => pixels[Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1)];
        public void SetPixels32(Color32[] px) => pixels = px.Select(p => new Color(p.r / 255f, p.g / 255f, p.b / 255f, p.a / 255f)).ToArray();
        public Color32[] GetPixels32() =>
            pixels.Select(p => new Color32((byte)(p.r * 255), (byte)(p.g * 255), (byte)(p.b * 255), (byte)(p.a * 255))).ToArray();
        /// <summary>
        /// Nothing is read here, so the texture keeps its old pixels; Unity copies the area from
        /// the active render target into the texture.
        /// </summary>
        public void ReadPixels(Rect source, int x, int y) { }
        public void Apply() { }

        // The size of a PNG is read from its header; its pixels are not decoded.
        public bool LoadImage(byte[] data)
        {
            // Only PNG data is accepted, and the pixels are left as default colours with all
            // channels zero; Unity also loads JPG and fills in the decoded pixels.
            if (data.Length < 24 || data[1] != 'P' || data[2] != 'N' || data[3] != 'G') return false;
            width = data[16] << 24 | data[17] << 16 | data[18] << 8 | data[19];
            height = data[20] << 24 | data[21] << 16 | data[22] << 8 | data[23];
            pixels = new Color[width * height];
            return true;
        }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }
        public static RenderTexture GetTemporary(int width, int height, int depth, RenderTextureFormat format) =>
            new RenderTexture { width = width, height = height };
        public static void ReleaseTemporary(RenderTexture rt) { }
    }

    public static class Graphics
    {
        /// <summary>
        /// Nothing is copied here; Unity renders source into dest.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest) { }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; set; }
        public Rect textureRect { get; set; }
        public Vector2 pivot { get; set; }
        public float pixelsPerUnit { get; set; } = 100f;

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) =>
            new Sprite { texture = texture, textureRect = rect, pivot = pivot };
    }

    public class Material : Object
    {
        public Texture mainTexture { get; set; }
    }

    public struct CharacterInfo
    {
        public int index, advance, minX, maxX, maxY, glyphWidth, glyphHeight;
        public Vector2 uvBottomLeft, uvBottomRight, uvTopLeft;
    }

    public class Font : Object
    {
        public int lineHeight { get; set; }
        public int ascent { get; set; }
        public bool dynamic { get; set; }
        public Material material { get; set; }
        public CharacterInfo[] characterInfo { get; set; } = new CharacterInfo[0];
    }

    public class SpriteRenderer : Component { }

    public class Camera : Behaviour
    {
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; }
    }

    public class BoxCollider2D : Behaviour
    {
        public Vector2 size { get; set; }
        public Vector2 offset { get; set; }
    }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
    }

    public static class Screen
    {
        /// <summary>
        /// The screen size is fixed at 1280 by 720; Unity reports the real size of the window.
        /// </summary>
        public static int width => 1280;
        public static int height => 720;
    }

    public static class Time
    {
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> down = new HashSet<KeyCode>();
        // Bottom-left origin, as Unity gives it.
        public static Vector3 mousePosition { get; internal set; }
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
        /// <summary>
        /// No mouse button ever reads as held here; Unity reports the live button state.
        /// </summary>
        public static bool GetMouseButton(int button) => false;
    }

    // Answers from the game data the stand-in game registers under its resource paths.
    public static class Resources
    {
        private static readonly Dictionary<string, Object> assets = new Dictionary<string, Object>(StringComparer.OrdinalIgnoreCase);

        internal static void Add(string path, Object asset) => assets[path] = asset;
        public static T Load<T>(string path) where T : Object => assets.TryGetValue(path, out Object o) ? o as T : null;
        public static T[] LoadAll<T>(string folder) where T : Object =>
            assets.Where(a => a.Key.StartsWith(folder + "/", StringComparison.OrdinalIgnoreCase)).Select(a => a.Value).OfType<T>().ToArray();
        public static T[] FindObjectsOfTypeAll<T>() where T : Object =>
            assets.Values.OfType<T>().Concat(GameObject.Scene.SelectMany(g => g.components).OfType<T>()).ToArray();
    }

    /// <summary>
    /// The host's side of the engine: one frame is Start for new behaviours, Update, then OnGUI for
    /// each input event and once more for Repaint, whose texts the host can print.
    /// </summary>
    public static class Engine
    {
        private const float FrameTime = 1f / 60f;
        private static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();
        private static readonly List<Event> queued = new List<Event>();
        private static Vector2 mouse;

        internal static void Call(object target, string method)
        {
            Type type = target.GetType();
            if (!methods.TryGetValue((type, method), out MethodInfo m))
            {
                for (Type t = type; t != null && m == null; t = t.BaseType)
                    m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                        null, Type.EmptyTypes, null);
                methods[(type, method)] = m;
            }
            try { m?.Invoke(target, null); }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            }
        }

        /// Texts of the last Repaint with their screen rects, in drawing order.
        public static List<KeyValuePair<string, Rect>> Texts => GUI.drawn;

        public static void Clear()
        {
            foreach (GameObject go in GameObject.Scene.ToList()) Object.Destroy(go);
            GUIUtility.systemCopyBuffer = "";
        }

        public static void MoveMouse(float x, float y)
        {
            mouse = new Vector2(x, y);
            Input.mousePosition = new Vector3(x, Screen.height - y, 0f);
        }

        public static void Click(float x, float y, int button)
        {
            MoveMouse(x, y);
            queued.Add(new Event { type = EventType.MouseDown, button = button, rawMouse = mouse });
            queued.Add(new Event { type = EventType.MouseUp, button = button, rawMouse = mouse });
        }

        // A wheel turn at screen pixels, delta pixels, positive down.
        public static void Scroll(float x, float y, float delta)
        {
            MoveMouse(x, y);
            queued.Add(new Event { type = EventType.ScrollWheel, delta = new Vector2(0f, delta), rawMouse = mouse });
        }

        public static void Key(KeyCode key, char character)
        {
            Input.down.Add(key);
            queued.Add(new Event { type = EventType.KeyDown, keyCode = key, character = character, rawMouse = mouse });
        }

        public static void Wait(float seconds) => Time.unscaledTime += seconds;

        public static void Frame()
        {
            // Every frame advances time by exactly 1/60 s; Unity measures the real time that has
            // passed.
            Time.unscaledDeltaTime = FrameTime;
            Time.unscaledTime += FrameTime;
            List<MonoBehaviour> live = Object.FindObjectsOfType<MonoBehaviour>().Where(b => b.enabled).ToList();
            foreach (MonoBehaviour b in live.Where(b => !b.started))
            {
                b.started = true;
                Call(b, "Start");
            }
            foreach (MonoBehaviour b in live) Call(b, "Update");
            Input.down.Clear();
            // No Layout event is sent before these events, unlike Unity, which runs OnGUI with a
            // Layout event ahead of each one.
            queued.Add(new Event { type = EventType.Repaint, rawMouse = mouse });
            foreach (Event e in queued.ToList())
            {
                if (e.type == EventType.Repaint) GUI.drawn.Clear();
                foreach (MonoBehaviour b in live.Where(b => b.isActiveAndEnabled))
                {
                    Event.current = e;
                    GUI.BeginFrame();
                    Call(b, "OnGUI");
                }
            }
            queued.Clear();
            Event.current = null;
        }
    }
}
