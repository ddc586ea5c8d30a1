// Stand-in for the Unity engine's UnityEngine: an object tree with no renderer. GameObjects carry
// components, parents and active flags; a RectTransform's rect and its points are worked out from its
// anchors, pivot, size, position, scale and rotation inside its parent's rect. The game client stand-in
// drives the frames (Time) and sets the screen.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Object
    {
        internal bool Destroyed;
        public string name { get; set; }
        public HideFlags hideFlags { get; set; }

        static bool Alive(Object o) => o is not null && !o.Destroyed;
        public static implicit operator bool(Object o) => Alive(o);
        public static bool operator ==(Object a, Object b) => Alive(a) || Alive(b) ? ReferenceEquals(a, b) : true;
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o && this == o;
        public override int GetHashCode() => base.GetHashCode();

        public static void Destroy(Object o)
        {
            if (o is null || o.Destroyed) return;
            // Destruction happens at once here, unlike Unity, which defers it to the end of the
            // frame, so the object compares equal to null straight away.
            o.Destroyed = true;
            switch (o)
            {
                case GameObject go:
                    go.transform.SetParent(null, false);
                    go.DestroyTree();
                    GameObject.Live.RemoveAll(g => g.Destroyed);
                    break;
                case Component c:
                    c.gameObject.Components.Remove(c);
                    break;
            }
        }

        /// <summary>No scene loads here: every object stays until it is destroyed.</summary>
        public static void DontDestroyOnLoad(Object o) { }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new();
        public Transform transform { get; private set; }
        public int layer { get; set; }
        public bool activeSelf { get; private set; } = true;
        public bool active => activeSelf;

        /// <summary>Every GameObject not yet destroyed, for the host's frames and screen.</summary>
        internal static readonly List<GameObject> Live = new();

        public GameObject(string name)
        {
            this.name = name;
            transform = Attach(new Transform());
            Live.Add(this);
        }

        T Attach<T>(T component) where T : Component
        {
            component.gameObject = this;
            component.name = name;
            Components.Add(component);
            return component;
        }

        internal void DestroyTree()
        {
            foreach (var c in Components) c.Destroyed = true;
            foreach (var child in transform.Children.ToArray()) { child.gameObject.Destroyed = true; child.gameObject.DestroyTree(); }
        }

        public bool activeInHierarchy => activeSelf && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Only the flag changes: no OnEnable or OnDisable runs, as it would in Unity.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component
        {
            // A canvas lives on a RectTransform, as the engine's component requirements have it.
            if (typeof(T) == typeof(Canvas) && transform is not RectTransform) AddComponent<RectTransform>();
            // Apart from a Canvas, no required components are added, so a Graphic added to a plain
            // object gets no RectTransform, unlike in Unity.
            T component;
            var plain = typeof(T).GetConstructor(Type.EmptyTypes);
            component = plain != null ? (T)plain.Invoke(null) : (T)Activator.CreateInstance(typeof(T), IntPtr.Zero);
            if (component is RectTransform rect)
            {
                // A RectTransform takes the place of the plain Transform, with its children and parent.
                var old = transform;
                Components.Remove(old);
                rect.TakeOver(old);
                transform = rect;
            }
            return Attach(component);
        }

        public T GetComponent<T>()
        {
            foreach (var c in Components) if (c is T t) return t;
            return default;
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            var all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        static void Collect<T>(GameObject go, bool includeInactive, List<T> into)
        {
            if (!includeInactive && !go.activeSelf) return;
            foreach (var c in go.Components) if (c is T t) into.Add(t);
            foreach (var child in go.transform.Children) Collect(child.gameObject, includeInactive, into);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        public MonoBehaviour() { }
        public MonoBehaviour(IntPtr pointer) { }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> Children = new();
        public Transform parent { get; private set; }
        public Vector3 localScale { get; set; } = Vector3.one;
        public Quaternion localRotation { get; set; }
        public int childCount => Children.Count;

        public Transform GetChild(int index) => Children[index];
        /// <summary>
        /// A root object always gives 0 here, where Unity gives its index among the scene's root
        /// objects.
        /// </summary>
        public int GetSiblingIndex() => parent?.Children.IndexOf(this) ?? 0;

        public void SetAsLastSibling()
        {
            if (parent is null) return;
            parent.Children.Remove(this);
            parent.Children.Add(this);
        }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            // worldPositionStays is ignored and local values are kept as they are, while Unity
            // changes them when it is true so that the world placement stays the same.
            parent?.Children.Remove(this);
            parent = newParent;
            newParent?.Children.Add(this);
        }

        internal void TakeOver(Transform old)
        {
            parent = old.parent;
            if (parent != null) parent.Children[parent.Children.IndexOf(old)] = this;
            Children.AddRange(old.Children);
            foreach (var child in Children) child.parent = this;
            localScale = old.localScale;
            localRotation = old.localRotation;
        }

        /// <summary>The pivot's place in the parent's space.</summary>
        internal virtual Vector2 LocalPosition => Vector2.zero;

        /// <summary>The scale this transform applies to its children's points.</summary>
        internal virtual Vector3 Scale => localScale;

        public Vector3 TransformPoint(Vector3 point)
        {
            // Points stay flat: z is dropped, only the z turn applies, and a plain Transform sits
            // at its parent's origin, where Unity works in full 3D with localPosition.
            var p = localRotation.Rotate(new Vector2(point.x * Scale.x, point.y * Scale.y)) + LocalPosition;
            return parent is null ? new Vector3(p.x, p.y, 0f) : parent.TransformPoint(new Vector3(p.x, p.y, 0f));
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            var p = parent is null ? point : parent.InverseTransformPoint(point);
            var q = localRotation.Inverse().Rotate(new Vector2(p.x, p.y) - LocalPosition);
            return new Vector3(q.x / Scale.x, q.y / Scale.y, 0f);
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        public Vector2 anchoredPosition { get; set; }

        /// <summary>A root canvas fills the screen, scaled by its scale factor.</summary>
        Canvas RootCanvas => parent is null ? gameObject.GetComponent<Canvas>() : null;

        Rect ParentRect => parent is RectTransform p ? p.rect : new Rect(0f, 0f, 0f, 0f);

        /// <summary>A root canvas is scaled by its scale factor.</summary>
        internal override Vector3 Scale => RootCanvas is { } canvas ? new Vector3(canvas.scaleFactor, canvas.scaleFactor, 1f) : localScale;

        public Rect rect
        {
            get
            {
                // Any root canvas fills the screen here, whatever its renderMode; in Unity a
                // WorldSpace canvas keeps its own size instead.
                if (RootCanvas is { } canvas)
                {
                    var scale = canvas.scaleFactor;
                    return new Rect(-Screen.width / scale / 2f, -Screen.height / scale / 2f, Screen.width / scale, Screen.height / scale);
                }
                var pr = ParentRect;
                var w = pr.width * (anchorMax.x - anchorMin.x) + sizeDelta.x;
                var h = pr.height * (anchorMax.y - anchorMin.y) + sizeDelta.y;
                return new Rect(-pivot.x * w, -pivot.y * h, w, h);
            }
        }

        internal override Vector2 LocalPosition
        {
            get
            {
                if (RootCanvas != null) return new Vector2(Screen.width / 2f, Screen.height / 2f);
                var pr = ParentRect;
                var lo = new Vector2(pr.xMin + pr.width * anchorMin.x, pr.yMin + pr.height * anchorMin.y);
                var hi = new Vector2(pr.xMin + pr.width * anchorMax.x, pr.yMin + pr.height * anchorMax.y);
                return new Vector2(lo.x + (hi.x - lo.x) * pivot.x, lo.y + (hi.y - lo.y) * pivot.y) + anchoredPosition;
            }
        }

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                var shift = value - offsetMin;
                sizeDelta -= shift;
                anchoredPosition += Vector2.Scale(shift, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                var shift = value - offsetMax;
                sizeDelta += shift;
                anchoredPosition += Vector2.Scale(shift, pivot);
            }
        }
    }

    public struct Color : IEquatable<Color>
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1f, 1f, 1f, 1f);
        public bool Equals(Color o) => r == o.r && g == o.g && b == o.b && a == o.a;
        public override bool Equals(object o) => o is Color c && Equals(c);
        public override int GetHashCode() => HashCode.Combine(r, g, b, a);
        /// <summary>
        /// Colors must match exactly here, while Unity's == treats colors within a tiny distance as
        /// equal.
        /// </summary>
        public static bool operator ==(Color x, Color y) => x.Equals(y);
        public static bool operator !=(Color x, Color y) => !x.Equals(y);
        public static Color operator *(Color c, float d) => new Color(c.r * d, c.g * d, c.b * d, c.a * d);
        public override string ToString() => $"RGBA({r:0.###}, {g:0.###}, {b:0.###}, {a:0.###})";
    }

    public static class ColorUtility
    {
        static int Byte(float v) => Mathf.RoundToInt(Mathf.Clamp01(v) * 255f);
        public static string ToHtmlStringRGB(Color c) => $"{Byte(c.r):X2}{Byte(c.g):X2}{Byte(c.b):X2}";

        /// <summary>"#RRGGBB" or "#RRGGBBAA".</summary>
        public static bool TryParseHtmlString(string html, out Color color)
        {
            color = default;
            // Only #RRGGBB and #RRGGBBAA parse here; Unity also accepts #RGB, #RGBA and color
            // names such as red.
            if (html == null || html.Length is not (7 or 9) || html[0] != '#'
                || !uint.TryParse(html.AsSpan(1), System.Globalization.NumberStyles.HexNumber, null, out var v)) return false;
            if (html.Length == 7) v = v << 8 | 0xFF;
            color = new Color((v >> 24) / 255f, (v >> 16 & 0xFF) / 255f, (v >> 8 & 0xFF) / 255f, (v & 0xFF) / 255f);
            return true;
        }
    }

    public struct Vector2 : IEquatable<Vector2>
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0f, 0f);
        public static Vector2 one => new Vector2(1f, 1f);
        public float sqrMagnitude => x * x + y * y;
        public static float Distance(Vector2 a, Vector2 b) => MathF.Sqrt((a - b).sqrMagnitude);
        public static Vector2 Scale(Vector2 a, Vector2 b) => new Vector2(a.x * b.x, a.y * b.y);
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public static Vector2 operator *(Vector2 a, float d) => new Vector2(a.x * d, a.y * d);
        public static Vector2 operator /(Vector2 a, float d) => new Vector2(a.x / d, a.y / d);
        public static implicit operator Vector2(Vector3 v) => new Vector2(v.x, v.y);
        public static implicit operator Vector3(Vector2 v) => new Vector3(v.x, v.y, 0f);
        public bool Equals(Vector2 o) => x == o.x && y == o.y;
        public override bool Equals(object o) => o is Vector2 v && Equals(v);
        public override int GetHashCode() => HashCode.Combine(x, y);
        /// <summary>
        /// The comparison is exact here, while Unity's Vector2 == treats vectors closer than a
        /// small epsilon as equal.
        /// </summary>
        public static bool operator ==(Vector2 a, Vector2 b) => a.Equals(b);
        public static bool operator !=(Vector2 a, Vector2 b) => !a.Equals(b);
        public override string ToString() => $"({x:0.##}, {y:0.##})";
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 one => new Vector3(1f, 1f, 1f);
    }

    public struct Vector4
    {
        public float x, y, z, w;
        public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
    }

    /// <summary>A rotation held as its Euler angles; only the z turn acts on the flat UI.</summary>
    public struct Quaternion
    {
        float _z;
        public static Quaternion Euler(float x, float y, float z) => new Quaternion { _z = z };
        internal Quaternion Inverse() => new Quaternion { _z = -_z };

        internal Vector2 Rotate(Vector2 v)
        {
            if (_z == 0f) return v;
            var rad = _z * Mathf.PI / 180f;
            float c = MathF.Cos(rad), s = MathF.Sin(rad);
            return new Vector2(v.x * c - v.y * s, v.x * s + v.y * c);
        }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public static Rect MinMaxRect(float xmin, float ymin, float xmax, float ymax) => new Rect(xmin, ymin, xmax - xmin, ymax - ymin);
        public float xMin => x;
        public float yMin => y;
        public float xMax => x + width;
        public float yMax => y + height;
        public Vector2 center => new Vector2(x + width / 2f, y + height / 2f);
        public Vector2 size => new Vector2(width, height);
        public bool Contains(Vector2 p) => p.x >= xMin && p.x < xMax && p.y >= yMin && p.y < yMax;
    }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        internal Color[] Pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, false) { }

        public Texture2D(int width, int height, TextureFormat format, bool mipChain) => Resize(width, height);

        internal void Resize(int w, int h)
        {
            width = w;
            height = h;
            Pixels = new Color[w * h];
        }

        public void SetPixel(int x, int y, Color color)
        {
            // Coordinates outside the texture are dropped here, while Unity clamps or repeats them
            // according to the wrap mode.
            if (x >= 0 && y >= 0 && x < width && y < height) Pixels[y * width + x] = color;
        }

        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
    }

    /// <summary>A cell of a texture; with no renderer nothing reads its pixels.</summary>
    public sealed class Sprite : Object
    {
        /// <summary>
        /// Every argument is ignored: the sprite keeps no texture, rect or pivot, unlike one made
        /// by Unity.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit,
            uint extrude = 0, SpriteMeshType meshType = SpriteMeshType.Tight, Vector4 border = default) => new Sprite();
    }

    public class Material : Object { }

    public enum HideFlags { None = 0, DontUnloadUnusedAsset = 32 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear }
    public enum TextureFormat { RGBA32 = 4 }
    public enum SpriteMeshType { FullRect, Tight }
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
        public bool pixelPerfect { get; set; }

        /// <summary>The canvas scaler's factor for the current screen, 1 without one.</summary>
        public float scaleFactor => gameObject.GetComponent<UI.CanvasScaler>()?.Factor() ?? 1f;
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }

    /// <summary>The frame clock, advanced by the game client stand-in.</summary>
    public static class Time
    {
        public static float unscaledTime { get; set; }
        public static float unscaledDeltaTime { get; set; }
        /// <summary>
        /// Equal to unscaledTime here, so it stands still within a frame, whereas in Unity it keeps
        /// advancing in real time.
        /// </summary>
        public static float realtimeSinceStartup => unscaledTime;
        public static int frameCount { get; set; }
    }

    public static class Application
    {
        /// <summary>The host's executable name, set by the game client stand-in.</summary>
        public static string productName { get; set; } = "VRising";
        public static event Action quitting;
        /// <summary>
        /// Only the quitting event runs and the process goes on, where Unity closes the player.
        /// </summary>
        public static void Quit() => quitting?.Invoke();
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class Mathf
    {
        public const float PI = MathF.PI;
        public static float Abs(float v) => MathF.Abs(v);
        public static bool Approximately(float a, float b) => MathF.Abs(b - a) < MathF.Max(1E-06f * MathF.Max(MathF.Abs(a), MathF.Abs(b)), 1.1754944E-38f * 8f);
        public static float Atan2(float y, float x) => MathF.Atan2(y, x);
        public static int CeilToInt(float v) => (int)MathF.Ceiling(v);
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
        public static float Clamp01(float v) => Clamp(v, 0f, 1f);
        public static float Cos(float v) => MathF.Cos(v);
        public static float Sin(float v) => MathF.Sin(v);
        public static float Floor(float v) => MathF.Floor(v);
        public static int FloorToInt(float v) => (int)MathF.Floor(v);
        public static float Max(float a, float b) => a > b ? a : b;
        public static float Min(float a, float b) => a < b ? a : b;
        public static float Round(float v) => MathF.Round(v, MidpointRounding.ToEven);
        public static int RoundToInt(float v) => (int)MathF.Round(v, MidpointRounding.ToEven);
        public static float Sqrt(float v) => MathF.Sqrt(v);
    }

    public static class ImageConversion
    {
        /// <summary>Reads a PNG's size from its header; the pixels are not needed with no renderer.</summary>
        public static bool LoadImage(Texture2D texture, byte[] data, bool markNonReadable)
        {
            ReadOnlySpan<byte> signature = [0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A];
            // Only PNG data is accepted and only its size is read; Unity's LoadImage also takes
            // JPG and fills in the pixels.
            if (data == null || data.Length < 24 || !data.AsSpan(0, 8).SequenceEqual(signature)) return false;
            int Int(int at) => data[at] << 24 | data[at + 1] << 16 | data[at + 2] << 8 | data[at + 3];
            texture.Resize(Int(16), Int(20));
            return true;
        }
    }

    public static class RectTransformUtility
    {
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, object camera, out Vector2 localPoint)
        {
            // The camera is ignored and the result is always true; Unity uses the camera for
            // non-overlay canvases and returns false when the point misses the rectangle's plane.
            localPoint = rect.InverseTransformPoint(screenPoint);
            return true;
        }
    }
}
