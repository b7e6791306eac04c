// Stand-in for the Unity engine (UnityEngine, UnityEngine.SceneManagement, UnityEngine.UI,
// UnityEngine.TextCore.LowLevel): plain objects with only the members that the plugin, the example and
// the tests call. Nothing is drawn. As in Unity, messages (Awake, OnEnable, Update, OnDestroy) reach a
// component's own methods by name, and a destroyed object compares equal to null.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Object
    {
        private static int lastId;
        private static readonly List<Object> live = new List<Object>();
        private readonly int id = ++lastId;
        private bool destroyed;

        public Object()
        {
            live.Add(this);
        }

        public virtual string name { get; set; }

        public int GetInstanceID() => id;

        /// <summary>
        /// Destruction and OnDestroy take effect at once here, while Unity's Destroy waits until
        /// the end of the current frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj == null)
                return;
            obj.destroyed = true;
            live.Remove(obj);
            obj.OnDestroyed();
        }

        internal virtual void OnDestroyed() { }

        internal static T[] Live<T>() => live.OfType<T>().ToArray();

        private static bool IsNull(Object o) => ReferenceEquals(o, null) || o.destroyed;

        public static bool operator ==(Object a, Object b) => IsNull(a) ? IsNull(b) : !IsNull(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => base.Equals(other);
        public override int GetHashCode() => base.GetHashCode();
    }

    public static class Resources
    {
        /// <summary>Every live object of the type, inactive ones too.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live<T>();
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> components = new List<Component>();

        /// <summary>A transform type among the components (such as RectTransform) takes the place of Transform.</summary>
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            scene = SceneManager.loading;
            Type transformType = components.FirstOrDefault(t => typeof(Transform).IsAssignableFrom(t)) ?? typeof(Transform);
            transform = (Transform)AddComponent(transformType);
            foreach (Type type in components.Where(t => t != transformType))
                AddComponent(type);
        }

        public Transform transform { get; }
        public Scene scene { get; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type);
            component.gameObject = this;
            components.Add(component);
            // Awake is sent even when the GameObject is inactive. Unity holds Awake back until the
            // object first becomes active, and this stub never sends it later.
            Send(component, "Awake");
            if (component is Behaviour behaviour && behaviour.isActiveAndEnabled)
                Send(component, "OnEnable");
            return component;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        /// <summary>Activating sends OnEnable to every enabled behaviour that becomes active, children included.</summary>
        public void SetActive(bool value)
        {
            bool wasActive = activeInHierarchy;
            activeSelf = value;
            // Deactivating sends nothing here, while Unity sends OnDisable to the behaviours that
            // stop being active.
            if (!wasActive && activeInHierarchy)
                Enable(this);
        }

        /// <summary>The host's frame: Update is sent this way.</summary>
        public void SendMessage(string methodName)
        {
            // A message that no component handles is ignored here, while Unity's SendMessage by
            // default logs an error when nothing receives it.
            foreach (Component component in components.ToList())
                Send(component, methodName);
        }

        private static void Enable(GameObject gameObject)
        {
            foreach (Behaviour behaviour in gameObject.components.OfType<Behaviour>().Where(b => b.enabled).ToList())
                Send(behaviour, "OnEnable");
            foreach (Transform child in gameObject.transform.children.ToList())
                if (child.gameObject.activeSelf)
                    Enable(child.gameObject);
        }

        internal static void Send(Component component, string methodName)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            component.GetType().GetMethod(methodName, flags, null, Type.EmptyTypes, null)?.Invoke(component, null);
        }

        internal void Remove(Component component) => components.Remove(component);

        internal override void OnDestroyed()
        {
            foreach (Transform child in transform.children.ToList())
                Destroy(child.gameObject);
            foreach (Component component in components.ToList())
                Destroy(component);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public override string name
        {
            get => gameObject.name;
            set => gameObject.name = value;
        }

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        internal override void OnDestroyed()
        {
            gameObject.Remove(this);
            GameObject.Send(this, "OnDestroy");
        }
    }

    public class Behaviour : Component
    {
        private bool isEnabled = true;

        public bool enabled
        {
            get => isEnabled;
            set
            {
                bool wasActive = isActiveAndEnabled;
                // Turning a behaviour off sends no OnDisable in this stub, unlike Unity.
                isEnabled = value;
                if (!wasActive && isActiveAndEnabled)
                    GameObject.Send(this, "OnEnable");
            }
        }

        public bool isActiveAndEnabled => isEnabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour { }

    /// <summary>Positions add up along the parents; there is no rotation or scale.</summary>
    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();

        public Transform parent { get; private set; }
        public Vector3 localPosition { get; set; }
        public int childCount => children.Count;

        public Transform GetChild(int index) => children[index];

        /// <summary>The local position stays as it is.</summary>
        public void SetParent(Transform newParent)
        {
            // Unity's one-argument SetParent keeps the world position by changing the local one,
            // while this stub keeps the local position instead.
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
        }

        public Vector3 TransformPoint(Vector3 position)
        {
            for (Transform t = this; t != null; t = t.parent)
                position += t.localPosition;
            return position;
        }

        public Vector3 InverseTransformPoint(Vector3 position)
        {
            for (Transform t = this; t != null; t = t.parent)
                position -= t.localPosition;
            return position;
        }

        internal override void OnDestroyed()
        {
            SetParent(null);
            base.OnDestroyed();
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 sizeDelta { get; set; }

        /// <summary>The box, centred on the transform's own origin.</summary>
        public Rect rect => new Rect(-sizeDelta.x / 2f, -sizeDelta.y / 2f, sizeDelta.x, sizeDelta.y);
    }

    public class Canvas : Behaviour
    {
        /// <summary>The outermost canvas above, this one included.</summary>
        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (Transform t = transform.parent; t != null; t = t.parent)
                    root = t.GetComponent<Canvas>() ?? root;
                return root;
            }
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public class Shader : Object
    {
        /// <summary>
        /// Any name gives a new shader here, never null, while Unity's Shader.Find returns null for
        /// a shader it does not have.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Texture : Object { }

    public class Texture2D : Texture
    {
        /// <summary>
        /// Width and height are dropped here, while a Unity texture keeps them as its width and
        /// height.
        /// </summary>
        public Texture2D(int width, int height) { }
    }

    /// <summary>The shader is not modelled: a material has the properties that were set on it or its source.</summary>
    public class Material : Object
    {
        private readonly Dictionary<int, object> properties;

        public Material(Shader shader)
        {
            properties = new Dictionary<int, object>();
        }

        public Material(Material source)
        {
            properties = new Dictionary<int, object>(source.properties);
            name = source.name;
        }

        public bool HasProperty(int nameID) => properties.ContainsKey(nameID);
        public Texture GetTexture(int nameID) => properties.TryGetValue(nameID, out object value) ? value as Texture : null;
        public void SetTexture(int nameID, Texture value) => properties[nameID] = value;
        public void SetFloat(int nameID, float value) => properties[nameID] = value;
    }

    public static class Time
    {
        /// <summary>
        /// unscaledTime reads this clock at each call, while in Unity it stays fixed for the whole
        /// frame.
        /// </summary>
        private static readonly Stopwatch clock = Stopwatch.StartNew();

        /// <summary>Real seconds since start.</summary>
        public static float unscaledTime => (float)clock.Elapsed.TotalSeconds;
    }

    public static class Mathf
    {
        public static bool Approximately(float a, float b)
            => Math.Abs(b - a) < Math.Max(1e-6f * Math.Max(Math.Abs(a), Math.Abs(b)), float.Epsilon * 8f);

        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
    }

    public struct Rect
    {
        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }

        public float x { get; }
        public float y { get; }
        public float width { get; }
        public float height { get; }
        public float xMax => x + width;
        public float yMax => y + height;
        public Vector2 center => new Vector2(x + width / 2f, y + height / 2f);

        public static Rect MinMaxRect(float xmin, float ymin, float xmax, float ymax) => new Rect(xmin, ymin, xmax - xmin, ymax - ymin);

        /// <summary>Boxes that only touch at an edge don't overlap.</summary>
        public bool Overlaps(Rect other) => other.xMax > x && other.x < xMax && other.yMax > y && other.y < yMax;
    }

    public struct Bounds
    {
        public Bounds(Vector3 center, Vector3 size)
        {
            this.center = center;
            this.size = size;
        }

        public Vector3 center { get; }
        public Vector3 size { get; }
        public Vector3 min => center - size * 0.5f;
        public Vector3 max => center + size * 0.5f;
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

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
    }

    public struct Vector4
    {
        public float x, y, z, w;

        public Vector4(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single }

    public struct Scene
    {
        internal int handle;

        public string name { get; internal set; }

        public bool IsValid() => handle != 0;
    }

    public static class SceneManager
    {
        private static int lastHandle;

        /// <summary>The scene being loaded; objects made outside a load belong to no scene.</summary>
        internal static Scene loading;

        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        /// <summary>
        /// The host's call: the objects of the scenes loaded before are destroyed, build makes this scene's
        /// objects in it, then sceneLoaded is raised.
        /// </summary>
        public static void LoadScene(string sceneName, Action build)
        {
            // The load runs at once inside this call, while Unity's LoadScene takes no build
            // callback and finishes loading in a later frame.
            foreach (GameObject old in Resources.FindObjectsOfTypeAll<GameObject>())
                if (old.scene.IsValid() && old.transform.parent == null)
                    Object.Destroy(old);
            Scene scene = loading = new Scene { handle = ++lastHandle, name = sceneName };
            try
            {
                build();
            }
            finally
            {
                loading = default(Scene);
            }
            sceneLoaded?.Invoke(scene, LoadSceneMode.Single);
        }
    }
}

namespace UnityEngine.TextCore.LowLevel
{
    public enum GlyphRenderMode { SDFAA }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        /// <summary>The nearest canvas above, this object included.</summary>
        public Canvas canvas
        {
            get
            {
                Canvas found = null;
                for (Transform t = transform; t != null && found == null; t = t.parent)
                    found = t.GetComponent<Canvas>();
                return found;
            }
        }

        public virtual void SetAllDirty() { }

        protected virtual void OnEnable() => SetAllDirty();
    }

    public class MaskableGraphic : Graphic { }
}
