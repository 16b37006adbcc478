// Stand-in for the game engine (UnityEngine): a plain object model with a host-driven player
// loop, written from what the plugin and its host call. No rendering, physics or real timing.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool m_destroyed;
        public virtual string name { get; set; }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.m_destroyed;
            bool bNull = b is null || b.m_destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !(o is null) && !o.m_destroyed;

        /// <summary>
        /// Destroys at once, running OnDestroy and removing children and components before
        /// returning, unlike Unity, which defers destruction to the end of the frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is null || obj.m_destroyed)
                return;
            obj.OnDestroyed();
        }

        internal virtual void OnDestroyed() => m_destroyed = true;

        public static GameObject Instantiate(GameObject original, Transform parent) => original.CloneTree(parent);

        /// <summary>Objects of a type: GameObjects, or their components; active ones unless asked.</summary>
        public static T[] FindObjectsOfType<T>(bool includeInactive = false) where T : Object
        {
            var all = GameObject.s_live.Where(g => includeInactive || g.activeInHierarchy).ToList();
            if (typeof(T) == typeof(GameObject))
                return all.Cast<T>().ToArray();
            return all.SelectMany(g => g.m_components.OfType<T>()).ToArray();
        }
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> s_live = new List<GameObject>();
        internal readonly List<Component> m_components = new List<Component>();
        private bool m_active = true;

        public GameObject(string name = "GameObject")
        {
            this.name = name;
            m_components.Add(new Transform { m_gameObject = this });
            s_live.Add(this);
        }

        public Transform transform => (Transform)m_components[0];
        public GameObject gameObject => this;
        public bool activeSelf => m_active;
        public bool activeInHierarchy => m_active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Only sets the flag: unlike Unity, no OnEnable or OnDisable runs when it changes.
        /// </summary>
        public void SetActive(bool value) => m_active = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.m_gameObject = this;
            if (c is Transform t)
            {
                // A RectTransform takes the place of the plain Transform, keeping its place in the tree.
                Transform old = transform;
                t.position = old.position;
                t.m_children.AddRange(old.m_children);
                foreach (Transform child in t.m_children) child.m_parent = t;
                t.m_parent = old.m_parent;
                if (old.m_parent != null) old.m_parent.m_children[old.m_parent.m_children.IndexOf(old)] = t;
                m_components[0] = t;
                return c;
            }
            m_components.Add(c);
            c.Attached();
            return c;
        }

        public T GetComponent<T>() => m_components.OfType<T>().FirstOrDefault();
        public Component GetComponent(string type) => m_components.FirstOrDefault(c => c.GetType().Name == type);
        public T GetComponentInParent<T>() => transform.FindInParents<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var result = new List<T>();
            transform.Collect(result, includeInactive);
            return result.ToArray();
        }

        internal override void OnDestroyed()
        {
            base.OnDestroyed();
            foreach (Transform child in transform.m_children.ToList())
                Destroy(child.gameObject);
            transform.SetParent(null);
            foreach (Component c in m_components.ToList())
                Destroy(c);
            s_live.Remove(this);
        }

        internal GameObject CloneTree(Transform parent)
        {
            var go = new GameObject(name + "(Clone)") { m_active = m_active };
            var t = (Transform)transform.MemberwiseCloneFor(go);
            t.m_children = new List<Transform>();
            t.m_parent = null;
            go.m_components[0] = t;
            foreach (Component c in m_components.Skip(1))
            {
                Component copy = c.MemberwiseCloneFor(go);
                go.m_components.Add(copy);
                copy.Attached();
            }
            t.SetParent(parent);
            foreach (Transform child in transform.m_children)
            {
                GameObject childCopy = child.gameObject.CloneTree(t);
                childCopy.name = child.gameObject.name;
            }
            return go;
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;
        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject.transform;
        public override string name { get => m_gameObject.name; set => m_gameObject.name = value; }

        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public Component GetComponent(string type) => m_gameObject.GetComponent(type);
        public T GetComponentInParent<T>() => m_gameObject.GetComponentInParent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentsInChildren<T>(includeInactive);

        internal virtual void Attached() { }

        internal Component MemberwiseCloneFor(GameObject go)
        {
            // A shallow copy of every field, so clone and original share lists and arrays, unlike
            // Unity's Instantiate, which copies serialized fields into new collections and leaves
            // unserialized ones at their defaults.
            var c = (Component)MemberwiseClone();
            c.m_gameObject = go;
            if (c is MonoBehaviour mb) mb.m_coroutines = new List<Coroutine>();
            return c;
        }

        internal override void OnDestroyed()
        {
            base.OnDestroyed();
            m_gameObject.m_components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && !m_destroyed && gameObject.activeInHierarchy;
    }

    public class Coroutine
    {
        internal readonly IEnumerator m_routine;
        internal object m_current;
        internal Coroutine(IEnumerator routine) => m_routine = routine;
    }

    public class MonoBehaviour : Behaviour
    {
        internal static readonly List<MonoBehaviour> s_live = new List<MonoBehaviour>();
        internal List<Coroutine> m_coroutines = new List<Coroutine>();

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var co = new Coroutine(routine);
            if (PlayerLoop.Step(co))
                m_coroutines.Add(co);
            return co;
        }

        internal override void Attached()
        {
            s_live.Add(this);
            // Awake runs as soon as the component is added or cloned, even under an inactive
            // GameObject, where Unity waits until the object is first active.
            Call("Awake");
        }

        internal void Call(string method)
        {
            for (Type t = GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null)
                {
                    m.Invoke(this, null);
                    return;
                }
            }
        }

        internal override void OnDestroyed()
        {
            base.OnDestroyed();
            s_live.Remove(this);
            m_coroutines.Clear();
            Call("OnDestroy");
        }
    }

    /// <summary>The host's player loop: advances the clock, runs Update and steps coroutines.</summary>
    public static class PlayerLoop
    {
        public static void Run(float seconds, float step = 0.05f)
        {
            for (float t = 0f; t < seconds; t += step)
            {
                Time.unscaledTime += step;
                foreach (MonoBehaviour mb in MonoBehaviour.s_live.ToList())
                {
                    if (!mb.isActiveAndEnabled)
                        continue;
                    // Only Update is called: unlike Unity's loop, this one never calls Start,
                    // OnEnable, LateUpdate or FixedUpdate.
                    mb.Call("Update");
                    foreach (Coroutine co in mb.m_coroutines.ToList())
                        if (!Step(co))
                            mb.m_coroutines.Remove(co);
                }
            }
        }

        /// <summary>Runs a coroutine to its next yield unless it is still waiting; false once it ends.</summary>
        internal static bool Step(Coroutine co)
        {
            if (co.m_current is CustomYieldInstruction wait && wait.keepWaiting)
                return true;
            if (!co.m_routine.MoveNext())
                return false;
            co.m_current = co.m_routine.Current;
            return true;
        }
    }

    public abstract class CustomYieldInstruction
    {
        public abstract bool keepWaiting { get; }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private readonly float m_until;
        public WaitForSecondsRealtime(float time) => m_until = Time.unscaledTime + time;
        public override bool keepWaiting => Time.unscaledTime < m_until;
    }

    public static class Time
    {
        public static float unscaledTime { get; internal set; }
    }

    public enum KeyCode
    {
        None = 0,
        RightShift = 303,
        LeftShift = 304,
        RightControl = 305,
        LeftControl = 306,
        RightAlt = 307,
        LeftAlt = 308
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> s_held = new HashSet<KeyCode>();
        public static bool GetKey(KeyCode key) => s_held.Contains(key);

        /// <summary>The host presses or releases a key.</summary>
        public static void SetKey(KeyCode key, bool held)
        {
            if (held) s_held.Add(key); else s_held.Remove(key);
        }
    }

    public class Transform : Component
    {
        internal Transform m_parent;
        internal List<Transform> m_children = new List<Transform>();
        public Vector3 position { get; set; }
        public Transform parent => m_parent;
        public Transform GetChild(int index) => m_children[index];

        /// <summary>
        /// worldPositionStays is ignored, and position is a stored value that does not move with
        /// the parent, unlike Unity, where a child's world position follows its parent.
        /// </summary>
        public void SetParent(Transform parent, bool worldPositionStays = true)
        {
            m_parent?.m_children.Remove(this);
            m_parent = parent;
            parent?.m_children.Add(this);
        }

        /// <summary>
        /// Matches only a direct child's name, where Unity's Find also takes a slash-separated path
        /// to deeper children.
        /// </summary>
        public Transform Find(string name) => m_children.FirstOrDefault(c => c.gameObject.name == name);

        public void SetAsLastSibling()
        {
            if (m_parent == null) return;
            m_parent.m_children.Remove(this);
            m_parent.m_children.Add(this);
        }

        internal T FindInParents<T>()
        {
            for (Transform t = this; t != null; t = t.m_parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        internal void Collect<T>(List<T> result, bool includeInactive)
        {
            if (!includeInactive && !gameObject.activeInHierarchy) return;
            result.AddRange(gameObject.m_components.OfType<T>());
            foreach (Transform child in m_children) child.Collect(result, includeInactive);
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 offsetMin { get; set; }
        public Vector2 offsetMax { get; set; }
        /// <summary>
        /// Built from sizeDelta and pivot alone, unlike Unity, which also sizes the rect from its
        /// anchors and the parent's rect.
        /// </summary>
        public Rect rect => new Rect(-pivot.x * sizeDelta.x, -pivot.y * sizeDelta.y, sizeDelta.x, sizeDelta.y);
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0f, 0f);
        public static Vector2 one => new Vector2(1f, 1f);
        public override string ToString() => $"({x:F2}, {y:F2})";
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => (float)Math.Sqrt(sqrMagnitude);
        public static float SqrMagnitude(Vector3 v) => v.sqrMagnitude;
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public override string ToString() => $"({x:F1}, {y:F1}, {z:F1})";
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public static Quaternion identity => new Quaternion { w = 1f };
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color clear => new Color(0f, 0f, 0f, 0f);
        public static Color white => new Color(1f, 1f, 1f, 1f);
        public static Color Lerp(Color a, Color b, float t) =>
            new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
        public override string ToString() => $"RGBA({r:F3}, {g:F3}, {b:F3}, {a:F3})";
    }

    public static class Mathf
    {
        public const float PI = (float)Math.PI;
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static int Min(int a, int b) => Math.Min(a, b);
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
        public static int FloorToInt(float f) => (int)Math.Floor(f);
        public static float Abs(float f) => Math.Abs(f);
        public static float Sqrt(float f) => (float)Math.Sqrt(f);
        public static float Sin(float f) => (float)Math.Sin(f);
        public static float Cos(float f) => (float)Math.Cos(f);
        public static int Clamp(int v, int min, int max) => Math.Clamp(v, min, max);
    }

    public enum TextureFormat { RGBA32 = 4 }
    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Repeat, Clamp }

    public class Texture : Object
    {
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    public class Texture2D : Texture
    {
        private readonly Color[] m_pixels;
        public int width { get; }
        public int height { get; }

        public Texture2D(int width, int height, TextureFormat format = TextureFormat.RGBA32, bool mipChain = true)
        {
            this.width = width;
            this.height = height;
            m_pixels = new Color[width * height];
        }

        public void SetPixels(Color[] colors) => Array.Copy(colors, m_pixels, m_pixels.Length);
        /// <summary>
        /// Out-of-range coordinates are always clamped here, where Unity clamps or repeats them by
        /// wrapMode.
        /// </summary>
        public Color GetPixel(int x, int y) => m_pixels[Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1)];
        /// <summary>
        /// Does nothing here; Unity uploads the set pixels to the GPU.
        /// </summary>
        public void Apply() { }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }

        /// <summary>
        /// Keeps only the texture; rect, pivot and pixelsPerUnit are ignored.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) =>
            new Sprite { texture = texture };
    }

    public class Shader : Object
    {
        /// <summary>
        /// Always returns a shader with the asked name, where Unity returns null for a shader it
        /// cannot find.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Material : Object
    {
        public Material(Shader shader) => name = shader?.name;
    }

    /// <summary>Keeps the points and colours of a drawn line; nothing is rendered.</summary>
    public class LineRenderer : Behaviour
    {
        private Vector3[] m_positions = Array.Empty<Vector3>();
        public Material sharedMaterial { get; set; }
        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public float widthMultiplier { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;

        public int positionCount
        {
            get => m_positions.Length;
            set => Array.Resize(ref m_positions, value);
        }

        public void SetPosition(int index, Vector3 position) => m_positions[index] = position;
        public Vector3 GetPosition(int index) => m_positions[index];
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        private readonly List<UnityAction> m_listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) => m_listeners.Add(call);
        public void Invoke() => m_listeners.ToList().ForEach(l => l());
    }
}

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
    }

    public class Image : Graphic
    {
        public Sprite sprite { get; set; }
        public bool preserveAspect { get; set; }
    }

    public class RawImage : Graphic
    {
        public Texture texture { get; set; }
        public Rect uvRect { get; set; } = new Rect(0f, 0f, 1f, 1f);
    }

    public class Text : Graphic
    {
        public string text { get; set; } = "";
    }

    public class Button : Behaviour
    {
        public class ButtonClickedEvent : Events.UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
    }
}
