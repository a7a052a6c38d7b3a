// Stand-in for the Unity engine's object model: Object lifetime with Unity's null semantics,
// GameObject/Component/Transform hierarchy, MonoBehaviour messages, Time, Input, scenes and
// the frame step (StandInEngine) that the stand-in game drives.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>
    /// Object keeps every live instance in one static list, which Resources.FindObjectsOfTypeAll
    /// reads. StandInEngine.Step walks that list each frame to send Update, simulate particle
    /// systems and raise camera pre-render callbacks, and Reset empties it.
    /// </summary>
    [Flags]
    public enum HideFlags
    {
        None = 0,
        HideAndDontSave = 61
    }

    public class Object
    {
        internal static readonly List<Object> Live = new List<Object>();
        private static int _nextInstanceId;
        private readonly int _instanceId;
        private string _name = string.Empty;
        private bool _destroyed;

        public Object()
        {
            _instanceId = --_nextInstanceId;
            Live.Add(this);
        }

        public virtual string name
        {
            get => _name;
            set => _name = value ?? string.Empty;
        }

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => _instanceId;

        /// <summary>
        /// Destroy acts at once here: it marks the object, drops it from the live list and tears it
        /// down. Unity defers Destroy to the end of the current frame, and only DestroyImmediate
        /// acts at once.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is null || obj._destroyed)
            {
                return;
            }

            obj._destroyed = true;
            Live.Remove(obj);
            obj.OnDestroyed();
        }

        public static void DestroyImmediate(Object obj) => Destroy(obj);

        internal virtual void OnDestroyed()
        {
        }

        public static bool operator ==(Object x, Object y)
        {
            bool xNull = x is null || x._destroyed;
            bool yNull = y is null || y._destroyed;
            return xNull || yNull ? xNull && yNull : ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) => !(x == y);
        public override bool Equals(object other) => other is Object unityObject ? this == unityObject : other == null && this == null;
        public override int GetHashCode() => _instanceId;
    }

    public class GameObject : Object
    {
        private readonly List<Component> _components = new List<Component>();
        private bool _activeSelf = true;

        public GameObject(string name)
        {
            this.name = name;
            scene = SceneManager.GetActiveScene();
            AddComponent<Transform>();
        }

        public Transform transform => (Transform)_components[0];
        public Scene scene { get; }
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Only the flag changes here, whereas Unity also sends OnEnable or OnDisable.
        /// </summary>
        public void SetActive(bool value) => _activeSelf = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            var component = (Component)Activator.CreateInstance(componentType, nonPublic: true);
            component.gameObject = this;
            _components.Add(component);
            if (component is ParticleSystem)
            {
                AddComponent(typeof(ParticleSystemRenderer));
            }

            // Awake is sent at once, even on an inactive GameObject, and no OnEnable or Start
            // follows. Unity waits for the object to become active before Awake, and it also sends
            // OnEnable and Start.
            if (component is MonoBehaviour behaviour)
            {
                behaviour.SendMessageToSelf("Awake");
            }

            return component;
        }

        public T GetComponent<T>() => GetComponents<T>().FirstOrDefault();
        public T[] GetComponents<T>() => _components.OfType<T>().ToArray();

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            CollectInChildren(transform, includeInactive, found);
            return found.ToArray();
        }

        internal Component FindComponent(string typeName)
        {
            return _components.FirstOrDefault(component => component.GetType().Name == typeName);
        }

        internal void RemoveComponent(Component component) => _components.Remove(component);

        internal override void OnDestroyed()
        {
            Transform own = transform;
            foreach (Transform child in own.Children.ToArray())
            {
                Destroy(child.gameObject);
            }

            foreach (Component component in _components.ToArray())
            {
                Destroy(component);
            }

            own.parent = null;
        }

        private static void CollectInChildren<T>(Transform node, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !node.gameObject.activeInHierarchy)
            {
                return;
            }

            found.AddRange(node.gameObject.GetComponents<T>());
            foreach (Transform child in node.Children)
            {
                CollectInChildren(child, includeInactive, found);
            }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public string tag => gameObject.tag;

        public override string name
        {
            get => gameObject.name;
            set => gameObject.name = value;
        }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(string type) => gameObject.FindComponent(type);

        /// <summary>
        /// This search includes inactive GameObjects, whereas Unity's overload without
        /// includeInactive skips them.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (Transform node = transform; node != null; node = node.parent)
            {
                T component = node.gameObject.GetComponent<T>();
                if (component != null)
                {
                    return component;
                }
            }

            return default;
        }

        internal override void OnDestroyed() => gameObject.RemoveComponent(this);
    }

    public class Transform : Component
    {
        private Transform _parent;
        internal readonly List<Transform> Children = new List<Transform>();

        /// <summary>
        /// position is stored as given and does not follow the parent, so moving a parent leaves
        /// its children in place, unlike Unity.
        /// </summary>
        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;

        public Vector3 forward
        {
            get => rotation * Vector3.forward;
            set => rotation = Quaternion.LookRotation(value);
        }

        public Transform parent
        {
            get => _parent;
            set
            {
                _parent?.Children.Remove(this);
                _parent = value;
                _parent?.Children.Add(this);
            }
        }

        public bool IsChildOf(Transform ancestor)
        {
            for (Transform node = this; node != null; node = node.parent)
            {
                if (node == ancestor)
                {
                    return true;
                }
            }

            return false;
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();

        // Unity calls its messages by name, private ones included.
        internal void SendMessageToSelf(string message)
        {
            Type type = GetType();
            if (!Messages.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type current = type; current != null && method == null; current = current.BaseType)
                {
                    method = current.GetMethod(
                        message,
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                        null,
                        Type.EmptyTypes,
                        null);
                }

                Messages[(type, message)] = method;
            }

            try
            {
                method?.Invoke(this, null);
            }
            catch (TargetInvocationException exception)
            {
                Console.Error.WriteLine(exception.InnerException);
            }
        }

        internal override void OnDestroyed()
        {
            SendMessageToSelf("OnDestroy");
            base.OnDestroyed();
        }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().ToArray();
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
    }

    public static class Input
    {
        public static bool GetKeyDown(KeyCode key) => StandInEngine.KeysThisFrame.Contains(key);
        /// <summary>
        /// GetKey here answers as GetKeyDown does, true only in the frame the key was pressed.
        /// Unity's GetKey stays true for as long as the key is held.
        /// </summary>
        public static bool GetKey(KeyCode key) => StandInEngine.KeysThisFrame.Contains(key);
    }

    public static class Application
    {
        public static bool isPlaying { get; internal set; }
        public static string version { get; set; } = "stand-in game";
        public static string unityVersion { get; set; } = "stand-in engine";
    }

    /// <summary>
    /// The stand-in engine's player loop, driven by the stand-in game: one Step is one frame.
    /// </summary>
    public static class StandInEngine
    {
        internal static readonly HashSet<KeyCode> KeysThisFrame = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> KeysNextFrame = new HashSet<KeyCode>();

        /// <summary>Destroys every object and starts the clock, settings and scenes anew.</summary>
        public static void Reset()
        {
            foreach (GameObject gameObject in Resources.FindObjectsOfTypeAll<GameObject>())
            {
                Object.Destroy(gameObject);
            }

            foreach (Object unityObject in Object.Live.ToArray())
            {
                Object.Destroy(unityObject);
            }

            Time.deltaTime = 0f;
            Time.unscaledTime = 0f;
            KeysThisFrame.Clear();
            KeysNextFrame.Clear();
            Camera.onPreRender = null;
            RenderTexture.active = null;
            RenderSettings.Reset();
            QualitySettings.shadows = ShadowQuality.All;
            QualitySettings.activeColorSpace = ColorSpace.Linear;
            SceneManager.Reset();
            Application.isPlaying = true;
        }

        /// <summary>Holds these keys down during the next frame.</summary>
        public static void PressKeys(params KeyCode[] keys) => KeysNextFrame.UnionWith(keys);

        /// <summary>
        /// Only Update is sent, whereas Unity's player loop also runs Start, FixedUpdate and
        /// LateUpdate.
        /// </summary>
        public static void Step(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            Time.unscaledTime += deltaTime;
            KeysThisFrame.Clear();
            KeysThisFrame.UnionWith(KeysNextFrame);
            KeysNextFrame.Clear();

            foreach (MonoBehaviour behaviour in Resources.FindObjectsOfTypeAll<MonoBehaviour>())
            {
                if (behaviour != null && behaviour.enabled && behaviour.gameObject.activeInHierarchy)
                {
                    behaviour.SendMessageToSelf("Update");
                }
            }

            foreach (ParticleSystem particleSystem in Resources.FindObjectsOfTypeAll<ParticleSystem>())
            {
                particleSystem.Simulate(deltaTime);
            }

            foreach (Camera camera in Resources.FindObjectsOfTypeAll<Camera>())
            {
                if (camera != null && camera.enabled && camera.gameObject.activeInHierarchy)
                {
                    Camera.onPreRender?.Invoke(camera);
                }
            }

            KeysThisFrame.Clear();
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        private readonly int _handle;

        internal Scene(int handle)
        {
            _handle = handle;
        }

        public string name => SceneManager.NameOf(_handle);
        public string path => IsValid() ? "Assets/scenes/" + name + ".unity" : string.Empty;
        public bool isLoaded => IsValid() && _handle == SceneManager.LoadedHandle;
        public bool IsValid() => _handle != 0;
        public static bool operator ==(Scene x, Scene y) => x._handle == y._handle;
        public static bool operator !=(Scene x, Scene y) => x._handle != y._handle;
        public override bool Equals(object other) => other is Scene scene && scene == this;
        public override int GetHashCode() => _handle;
    }

    public static class SceneManager
    {
        private static readonly List<string> Names = new List<string>();

        internal static int LoadedHandle { get; private set; }

        public static Scene GetActiveScene() => new Scene(LoadedHandle);

        /// <summary>Loads a scene in single mode: it becomes the one loaded, active scene.</summary>
        public static void LoadScene(string sceneName)
        {
            // The scene loads at once, and objects made before it stay alive. Unity loads on the
            // next frame and, in single mode, destroys the previous scene's objects.
            Names.Add(sceneName);
            LoadedHandle = Names.Count;
        }

        internal static string NameOf(int handle) => handle > 0 && handle <= Names.Count ? Names[handle - 1] : null;

        internal static void Reset()
        {
            LoadedHandle = 0;
        }
    }
}
