// Stand-in for the Unity engine (UnityEngine): objects, components and their messages, time, input,
// logging and the small value types the plug-in uses. Only the members the plug-in and the host call.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        /// <summary>Every live object: scene objects, inactive ones and assets alike.</summary>
        internal static readonly List<Object> Live = new List<Object>();
        private bool _destroyed;

        public Object() { lock (Live) Live.Add(this); }

        public virtual string name { get; set; } = "";

        /// <summary>As in Unity, a destroyed object compares equal to null.</summary>
        public static void Destroy(Object obj)
        {
            // Destruction happens at once in this stub, and OnDestroy runs inside the call. Unity
            // puts off the actual destruction until the end of the current frame.
            if (obj) obj.OnDestroyed();
        }

        internal virtual void OnDestroyed()
        {
            _destroyed = true;
            lock (Live) Live.Remove(this);
        }

        /// <summary>
        /// Empty in this stub, since nothing here unloads objects on a scene change. In Unity it
        /// keeps the target alive across scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        /// <summary>Live objects of active GameObjects (and live assets).</summary>
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            // Objects that are not components always pass this filter, so assets are returned too.
            // Unity's FindObjectsOfType does not return assets.
            return Resources.FindObjectsOfTypeAll<T>()
                .Where(o => !(o is Component c) || c.gameObject.activeInHierarchy).ToArray();
        }

        public static bool operator ==(Object a, Object b)
        {
            // Two objects are equal when both are null or destroyed, or when they are the same
            // reference. Any object compared with a destroyed one is unequal to it, and `if (obj)`
            // is false for a destroyed object.
            bool aNull = a is null || a._destroyed, bNull = b is null || b._destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => base.GetHashCode();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        private bool _activeSelf = true;

        public GameObject(string name = "New Game Object")
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; }
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>Activating runs Awake (first time) and OnEnable on every behaviour that becomes active.</summary>
        public void SetActive(bool value)
        {
            bool was = activeInHierarchy;
            _activeSelf = value;
            // Messages are sent only when the object goes from inactive to active. Unity also
            // sends OnDisable when an object is deactivated, which this stub never does.
            if (!was && activeInHierarchy)
                foreach (Behaviour b in transform.GetComponentsInChildren<Behaviour>(false)) b.Wake();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            Components.Add(c);
            if (c is Behaviour b && activeInHierarchy) b.Wake();
            return c;
        }

        public T GetComponent<T>() => Components.Where(c => c).OfType<T>().FirstOrDefault();

        internal override void OnDestroyed()
        {
            foreach (Transform child in transform.children.ToArray()) Destroy(child.gameObject);
            foreach (Component c in Components.ToArray())
            {
                if (c is MonoBehaviour m) m.SendMessage("OnDestroy");
                c.OnDestroyed();
            }
            base.OnDestroyed();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        /// <summary>Depth first, this object included; inactive objects only when asked.</summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(transform, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(Transform t, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy) return;
            found.AddRange(t.gameObject.Components.Where(c => c).OfType<T>());
            foreach (Transform child in t.children) Collect(child, includeInactive, found);
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        private Transform _parent;

        public Transform parent { get => _parent; set => SetParent(value); }

        public void SetParent(Transform value)
        {
            _parent?.children.Remove(this);
            _parent = value;
            value?.children.Add(this);
        }
    }

    public class Behaviour : Component
    {
        private bool _awake;
        /// <summary>
        /// A plain property in this stub, so switching it sends neither OnEnable nor OnDisable as
        /// Unity does.
        /// </summary>
        public bool enabled { get; set; } = true;

        internal void Wake()
        {
            if (!_awake) { _awake = true; SendMessage("Awake"); }
            if (enabled) SendMessage("OnEnable");
        }

        /// <summary>Calls the most derived method of that name, private or not, as Unity's messages do.</summary>
        public void SendMessage(string methodName)
        {
            // Only this component receives the message. Unity's SendMessage calls the method on
            // every MonoBehaviour of the game object.
            for (Type t = GetType(); t != null; t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m == null) continue;
                try { m.Invoke(this, null); }
                catch (TargetInvocationException e) { Debug.LogError(e.InnerException); }
                return;
            }
        }
    }

    public class MonoBehaviour : Behaviour { }

    public class Canvas : Behaviour
    {
        /// <summary>
        /// Empty in this stub. Unity updates the layout of all canvases here.
        /// </summary>
        public static void ForceUpdateCanvases() { }
    }

    public sealed class TextGenerator
    {
        public void Invalidate() { }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine("[Info   :     Unity] " + message);
        public static void LogWarning(object message) => Console.WriteLine("[Warning:     Unity] " + message);
        public static void LogError(object message) => Console.WriteLine("[Error  :     Unity] " + message);
    }

    public static class Mathf
    {
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int RoundToInt(float f) => (int)Math.Round(f);
    }

    /// <summary>The host advances both once a frame.</summary>
    public static class Time
    {
        public static float unscaledDeltaTime { get; set; }
        public static float realtimeSinceStartup { get; set; }
    }

    public static class Input
    {
        /// <summary>Keys the host holds down during the current frame.</summary>
        public static readonly HashSet<KeyCode> keysDown = new HashSet<KeyCode>();
        public static bool GetKeyDown(KeyCode key) => keysDown.Contains(key);
    }

    public static class Application
    {
        public static event Action quitting;

        /// <summary>OnApplicationQuit on every behaviour, then quitting, then OnDestroy as the objects go.</summary>
        public static void Quit()
        {
            foreach (MonoBehaviour m in Resources.FindObjectsOfTypeAll<MonoBehaviour>()) m.SendMessage("OnApplicationQuit");
            quitting?.Invoke();
            foreach (GameObject go in Resources.FindObjectsOfTypeAll<GameObject>())
                if (go.transform.parent == null) Object.Destroy(go);
        }
    }

    public static class Resources
    {
        private static readonly Dictionary<string, Object> Assets = new Dictionary<string, Object>();

        /// <summary>Stand-in only: the host registers what Load finds under a path.</summary>
        public static void Register(string path, Object asset) => Assets[path] = asset;

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static Object Load(string path, Type systemTypeInstance)
        {
            return Assets.TryGetValue(path, out Object o) && o && systemTypeInstance.IsInstanceOfType(o) ? o : null;
        }

        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            lock (Object.Live) return Object.Live.OfType<T>().ToArray();
        }
    }

    public struct Rect
    {
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public float x { get; set; }
        public float y { get; set; }
        public float width { get; set; }
        public float height { get; set; }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    public struct Vector4
    {
        public float x, y, z, w;
        public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
    }

    public enum KeyCode { None = 0, F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12 }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }
}
