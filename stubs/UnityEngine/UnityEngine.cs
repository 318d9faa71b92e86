/*
 * Stand-in for the game engine's UnityEngine assembly, which cannot be had here. It holds only the
 * members that the plugin and the other stand-ins call, with the engine's behaviour behind them:
 * objects that compare equal to null once destroyed, the GameObject and Transform hierarchy that
 * the component searches walk, Awake when a component wakes, coroutines on the engine clock,
 * LateUpdate, renderers that copy their material on first use, and Debug output to the console.
 * Engine (stand-in only) lets the host run frames and create template assets.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Object
    {
        internal static readonly List<Object> Live = new List<Object>();
        private static int lastInstanceId;
        private readonly int instanceId = ++lastInstanceId;
        private bool destroyed;

        public Object() { Live.Add(this); }

        public string name { get; set; }

        public int GetInstanceID() => instanceId;

        /// <summary>Nothing here unloads the running scene, so every object already outlives scene loads.</summary>
        public static void DontDestroyOnLoad(Object target) { }

        /// <summary>As in the engine, the object goes at the end of the current frame.</summary>
        public static void Destroy(Object obj)
        {
            if (obj) Engine.PendingDestroy.Add(obj);
        }

        internal virtual void DestroyNow()
        {
            destroyed = true;
            Live.Remove(this);
        }

        public static implicit operator bool(Object obj) => obj is not null && !obj.destroyed;
        public static bool operator ==(Object a, Object b) => a is null ? !b : b is null ? !a : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        /// <summary>
        /// Equals compares references only, so a destroyed object is not Equals(null) here; in the
        /// engine, Equals goes through the same check as ==, so a destroyed object equals null.
        /// </summary>
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => instanceId;
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool isAsset;

        public GameObject(string name)
        {
            this.name = name;
            AddComponent<Transform>();
        }

        public Transform transform => (Transform)components[0];
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null ? !isAsset : transform.parent.gameObject.activeInHierarchy);
        public Scene scene => new Scene(transform.parent == null ? !isAsset : transform.parent.gameObject.scene.IsValid());

        /// <summary>Objects that become active in the hierarchy wake the behaviours that have not woken yet.</summary>
        public void SetActive(bool value)
        {
            bool wasActive = activeInHierarchy;
            activeSelf = value;
            if (wasActive || !activeInHierarchy) return;
            foreach (MonoBehaviour behaviour in GetComponentsInChildren<MonoBehaviour>())
            {
                if (!behaviour.awoken) behaviour.Awaken();
            }
        }

        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T();
            component.gameObject = this;
            components.Add(component);
            if (component is MonoBehaviour behaviour && activeInHierarchy) behaviour.Awaken();
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T[] GetComponents<T>() => components.OfType<T>().ToArray();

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

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            CollectInChildren(found, includeInactive);
            return found.ToArray();
        }

        private void CollectInChildren<T>(List<T> found, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return;
            found.AddRange(components.OfType<T>());
            foreach (Transform child in transform.children) child.gameObject.CollectInChildren(found, includeInactive);
        }

        internal override void DestroyNow()
        {
            foreach (Transform child in transform.children.ToArray()) child.gameObject.DestroyNow();
            transform.parent = null;
            foreach (Component component in components.ToArray()) component.DestroyNow();
            base.DestroyNow();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);

        internal override void DestroyNow()
        {
            gameObject.components.Remove(this);
            base.DestroyNow();
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken;

        /// <summary>Runs the routine to its first yield now; the engine resumes it in later frames.</summary>
        public void StartCoroutine(IEnumerator routine) => Engine.StartRoutine(this, routine);

        internal void Awaken()
        {
            awoken = true;
            Engine.Call(this, "Awake");
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        private Transform parentTransform;

        public Transform parent
        {
            get => parentTransform;
            // Setting parent only moves the transform between child lists and leaves its position
            // as it was; the engine keeps the world position when parent is set this way and
            // recomputes the local values to match.
            set
            {
                parentTransform?.children.Remove(this);
                parentTransform = value;
                value?.children.Add(this);
            }
        }

        /// <summary>
        /// position and localPosition are two separate stored values that never update each other,
        /// and neither follows the parent; in the engine, position is derived from localPosition
        /// through the parent chain.
        /// </summary>
        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = new Vector3(1, 1, 1);

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }
    }

    public record struct Vector3(float x, float y, float z);

    public record struct Quaternion(float x, float y, float z, float w)
    {
        public static Quaternion identity => new Quaternion(0, 0, 0, 1);
    }

    public class Texture : Object { }

    public class Mesh : Object { }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, Texture> textures = new Dictionary<string, Texture>();

        /// <summary>Stand-in only: the engine makes a material from a shader.</summary>
        public Material(string name) { this.name = name; }

        public Material(Material source)
        {
            name = source.name + " (Instance)";
            CopyPropertiesFromMaterial(source);
            renderQueue = source.renderQueue;
        }

        public int renderQueue { get; set; } = 2000;

        public Texture GetTexture(string name) => textures.GetValueOrDefault(name);

        public void SetTexture(string name, Texture value) => textures[name] = value;

        public void CopyPropertiesFromMaterial(Material source)
        {
            foreach (KeyValuePair<string, Texture> texture in source.textures) textures[texture.Key] = texture.Value;
        }
    }

    public class Renderer : Component
    {
        private Material[] materials = new Material[0];
        private Material instance;

        public bool enabled { get; set; } = true;

        public Material[] sharedMaterials
        {
            get => (Material[])materials.Clone();
            set => materials = (Material[])value.Clone();
        }

        public Material sharedMaterial
        {
            get => materials.FirstOrDefault();
            set => materials = new[] { value };
        }

        /// <summary>The first read replaces the shared material with this renderer's own copy; later reads return that copy.</summary>
        public Material material
        {
            get
            {
                if (materials.Length == 0 || materials[0] == null) return null;
                if (materials[0] != instance) materials[0] = instance = new Material(materials[0]);
                return instance;
            }
        }
    }

    public class WaitForSecondsRealtime
    {
        public WaitForSecondsRealtime(float time) { waitTime = time; }

        public float waitTime { get; }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("[Warning] " + message);
        public static void LogError(object message) => Console.WriteLine("[Error] " + message);
    }

    public static class Resources
    {
        /// <summary>Every live object of the type, templates outside the scene included.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().ToArray();
    }

    /// <summary>
    /// Stand-in only: the engine's main loop, driven by the host. Each frame advances the clock,
    /// resumes the coroutines that are due, calls LateUpdate, then destroys what was marked.
    /// </summary>
    public static class Engine
    {
        private sealed class Routine
        {
            public MonoBehaviour owner;
            public IEnumerator body;
            public long frame;
            public double resumeAt;
        }

        internal static readonly List<Object> PendingDestroy = new List<Object>();
        private static readonly List<Routine> Routines = new List<Routine>();
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();
        private static long frame;

        /// <summary>Seconds on the engine clock since start.</summary>
        public static double Now { get; private set; }

        /// <summary>Creates a GameObject that is a loaded asset, such as a prefab, and in no scene.</summary>
        public static GameObject CreateAsset(string name) => new GameObject(name) { isAsset = true };

        public static void Step(float seconds = 0.25f)
        {
            frame++;
            Now += seconds;
            foreach (Routine routine in Routines.ToArray())
            {
                if (!routine.owner || !routine.owner.gameObject.activeInHierarchy) Routines.Remove(routine);
                else if (frame >= routine.frame && Now >= routine.resumeAt) Resume(routine);
            }
            foreach (MonoBehaviour behaviour in Object.Live.OfType<MonoBehaviour>().ToArray())
            {
                if (behaviour && behaviour.enabled && behaviour.gameObject.activeInHierarchy) Call(behaviour, "LateUpdate");
            }
            foreach (Object obj in PendingDestroy.ToArray())
            {
                if (obj) obj.DestroyNow();
            }
            PendingDestroy.Clear();
        }

        /// <summary>Runs frames until that much engine time has passed.</summary>
        public static void Run(double seconds)
        {
            for (double end = Now + seconds; Now < end;) Step();
        }

        internal static void StartRoutine(MonoBehaviour owner, IEnumerator body)
        {
            var routine = new Routine { owner = owner, body = body };
            Routines.Add(routine);
            Resume(routine);
        }

        private static void Resume(Routine routine)
        {
            bool running;
            try { running = routine.body.MoveNext(); }
            catch (Exception ex)
            {
                Debug.LogError(ex);
                running = false;
            }
            if (!running)
            {
                Routines.Remove(routine);
                return;
            }
            routine.frame = frame + 1;
            routine.resumeAt = routine.body.Current is WaitForSecondsRealtime wait ? Now + wait.waitTime : 0;
        }

        /// <summary>Calls a message method such as Awake, declared on the behaviour's type or a base type.</summary>
        internal static void Call(MonoBehaviour behaviour, string message)
        {
            Type type = behaviour.GetType();
            if (!Messages.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type t = type; method == null && t != null; t = t.BaseType)
                {
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, Type.EmptyTypes);
                }
                Messages[(type, message)] = method;
            }
            try { method?.Invoke(behaviour, null); }
            catch (TargetInvocationException ex) { Debug.LogError(ex.InnerException); }
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public readonly struct Scene
    {
        private readonly bool valid;

        internal Scene(bool valid) { this.valid = valid; }

        public bool IsValid() => valid;
    }
}
