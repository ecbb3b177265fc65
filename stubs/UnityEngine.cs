// Stand-in for the Unity engine's core (UnityEngine): objects with the engine's null, the scene graph,
// behaviours and the frame loop, with only the members the plugin and the host example call. No engine runs
// here: Engine is this stand-in's own driver, through which the host runs frames and changes window focus.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.InputSystem;

namespace UnityEngine
{
    public class Object
    {
        internal bool m_destroyed;
        public string name { get; set; }
        // A destroyed object equals null, as in the engine.
        public static implicit operator bool(Object o) => o is not null && !o.m_destroyed;
        public static bool operator ==(Object a, Object b) => a ? ReferenceEquals(a, b) : !b;
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other is null && !this;
        public override int GetHashCode() => base.GetHashCode();
        public static void Destroy(Object o) { if (o) Engine.s_doomed.Add(o); }
        public static void DontDestroyOnLoad(Object o) { if ((o as GameObject ?? (o as Component)?.gameObject) is GameObject go) go.m_scene = "DontDestroyOnLoad"; }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        internal string m_scene = "Game";
        bool m_active = true;
        public Transform transform { get; }
        public GameObject(string name = "GameObject", params Type[] components)
        {
            this.name = name;
            Engine.s_objects.Add(this);
            transform = (Transform)Attach(components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform());
            foreach (var type in components) if (type != typeof(RectTransform)) AddComponent(type);
        }
        public SceneManagement.Scene scene => new SceneManagement.Scene(m_scene);
        public bool activeSelf => m_active;
        public bool activeInHierarchy => m_active && !m_destroyed && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// SetActive sends only OnDisable, to behaviours that leave the active hierarchy, and
        /// activating sends nothing; Unity also sends OnEnable to behaviours whose object becomes
        /// active.
        /// </summary>
        public void SetActive(bool value)
        {
            var wasActive = Engine.Subtree(this).Where(g => g.activeInHierarchy).ToList();
            m_active = value;
            foreach (var b in wasActive.Where(g => !g.activeInHierarchy).SelectMany(g => g.m_components).OfType<MonoBehaviour>()) Engine.Send(b, "OnDisable");
        }
        public Component AddComponent(Type type) => Attach((Component)Activator.CreateInstance(type, true));
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        /// <summary>
        /// Awake is sent at once on every attach, even to an object that is inactive; Unity holds
        /// Awake back until the object first becomes active.
        /// </summary>
        Component Attach(Component c)
        {
            c.gameObject = this;
            m_components.Add(c);
            Engine.Send(c, "Awake");
            return c;
        }
        public T GetComponent<T>() => m_components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => m_components.OfType<T>().ToArray();
        public T GetComponentInParent<T>()
        {
            for (var t = transform; t is not null; t = t.parent) if (t.gameObject.GetComponent<T>() is T found) return found;
            return default;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
    }

    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> m_children = new List<Transform>();
        public Vector3 localPosition;
        public Quaternion localRotation;
        public Vector3 localScale = Vector3.one;
        public Transform parent { get; private set; }
        /// <summary>
        /// worldPositionStays is ignored and local values stay as they are; Unity by default
        /// changes them so that the world position, rotation and scale are kept.
        /// </summary>
        public void SetParent(Transform p, bool worldPositionStays = true)
        {
            parent?.m_children.Remove(this);
            parent = p;
            p?.m_children.Add(this);
        }
        public bool IsChildOf(Transform other)
        {
            for (var t = this; t is not null; t = t.parent) if (t == other) return true;
            return false;
        }
        // A copy, so children destroyed at the end of the frame can be enumerated safely.
        public IEnumerator GetEnumerator() => m_children.ToList().GetEnumerator();
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin, anchorMax, pivot, anchoredPosition, sizeDelta, offsetMin, offsetMax;
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// There is no enabled flag, so a behaviour that is not destroyed counts as enabled
        /// whenever its object is active in the hierarchy; Unity also requires the behaviour's own
        /// enabled to be true.
        /// </summary>
        public bool isActiveAndEnabled => this && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour { }
    public class Camera : Behaviour { }
    public class Material : Object { }
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
    public class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public int sortingOrder;
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public int order { get; }
        public DefaultExecutionOrder(int order) => this.order = order;
    }

    public static class Time
    {
        public static int frameCount { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float deltaTime => Engine.FrameStep;
    }

    public enum RuntimePlatform { OSXPlayer = 1, WindowsPlayer = 2, LinuxPlayer = 13 }
    public static class Application
    {
        public static bool isFocused { get; internal set; } = true;
        public static RuntimePlatform platform => OperatingSystem.IsWindows() ? RuntimePlatform.WindowsPlayer : OperatingSystem.IsMacOS() ? RuntimePlatform.OSXPlayer : RuntimePlatform.LinuxPlayer;
    }

    public static class Resources
    {
        /// <summary>
        /// Only components on objects still listed are found, so GameObjects, materials and assets
        /// never come back; Unity returns every loaded object of the type, assets included.
        /// </summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Engine.s_objects.SelectMany(g => g.m_components).OfType<T>().ToArray();
    }

    public static class Debug
    {
        public static void Log(object message) => Engine.Log.Add(message?.ToString());
    }

    public static class RectTransformUtility
    {
        /// <summary>
        /// No camera or layout is modelled: a rect sits at the sum of its local positions.
        /// </summary>
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera camera, out Vector2 localPoint)
        {
            var at = Vector3.zero;
            for (Transform t = rect; t is not null; t = t.parent) at = new Vector3(at.x + t.localPosition.x, at.y + t.localPosition.y, 0f);
            localPoint = new Vector2(screenPoint.x - at.x, screenPoint.y - at.y);
            return true;
        }
    }

    /// <summary>
    /// The stand-in's driver, standing in for the engine's player loop: the host runs each frame through it.
    /// </summary>
    public static class Engine
    {
        public static float FrameStep = 1f / 60f;
        /// <summary>The engine's log: lines from the loader's loggers and Debug.Log, oldest first.</summary>
        public static readonly List<string> Log = new List<string>();
        internal static readonly List<GameObject> s_objects = new List<GameObject>();
        internal static readonly List<Object> s_doomed = new List<Object>();
        static readonly Dictionary<(Type, string), MethodInfo> s_messages = new Dictionary<(Type, string), MethodInfo>();
        static readonly Dictionary<Type, int> s_order = new Dictionary<Type, int>();

        /// <summary>
        /// A frame sends only Update and LateUpdate, and no Start is ever sent; Unity calls Start
        /// once before a behaviour's first Update.
        /// </summary>
        public static void Frame()
        {
            Time.frameCount++;
            Time.unscaledTime += FrameStep;
            InputSystem.InputSystem.Update();
            var behaviours = Behaviours();
            foreach (var b in behaviours) if (b.isActiveAndEnabled) Send(b, "Update");
            foreach (var b in behaviours) if (b.isActiveAndEnabled) Send(b, "LateUpdate");
            var doomed = s_doomed.ToList();
            s_doomed.Clear();
            foreach (var o in doomed) DestroyNow(o);
        }

        public static void SetFocus(bool focused)
        {
            Application.isFocused = focused;
            foreach (var b in Behaviours()) if (b.isActiveAndEnabled) Send(b, "OnApplicationFocus", focused);
        }

        /// <summary>Ends the running scene: every object is destroyed at once, the log is emptied and pads removed.</summary>
        public static void Reset()
        {
            foreach (var go in s_objects.Where(g => g.transform.parent is null).ToList()) DestroyNow(go);
            s_doomed.Clear();
            Log.Clear();
            InputSystem.InputSystem.RemoveAll();
            Application.isFocused = true;
        }

        // Stable ordering keeps creation order among behaviours of the same execution order.
        static List<MonoBehaviour> Behaviours() => s_objects.SelectMany(g => g.m_components).OfType<MonoBehaviour>()
            .OrderBy(b => s_order.TryGetValue(b.GetType(), out int order) ? order : s_order[b.GetType()] = b.GetType().GetCustomAttribute<DefaultExecutionOrder>()?.order ?? 0).ToList();

        internal static IEnumerable<GameObject> Subtree(GameObject go) => new[] { go }.Concat(go.transform.m_children.SelectMany(c => Subtree(c.gameObject)));

        internal static void Send(Component target, string message, params object[] args)
        {
            var type = target.GetType();
            if (!s_messages.TryGetValue((type, message), out var method))
            {
                for (var t = type; t != null && method == null; t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, args.Select(a => a.GetType()).ToArray(), null);
                s_messages[(type, message)] = method;
            }
            method?.Invoke(target, BindingFlags.DoNotWrapExceptions, null, args, null);
        }

        static void DestroyNow(Object o)
        {
            if (!o) return;
            if (o is Component c && c is not Transform)
            {
                if (c is MonoBehaviour && c.gameObject.activeInHierarchy) Send(c, "OnDisable");
                Send(c, "OnDestroy");
                c.gameObject.m_components.Remove(c);
            }
            else if (o is GameObject go)
            {
                var objects = Subtree(go).ToList();
                var behaviours = objects.SelectMany(g => g.m_components).OfType<MonoBehaviour>().ToList();
                foreach (var b in behaviours) if (b.isActiveAndEnabled) Send(b, "OnDisable");
                foreach (var b in behaviours) Send(b, "OnDestroy");
                go.transform.SetParent(null);
                foreach (var g in objects) { g.m_destroyed = true; s_objects.Remove(g); g.m_components.ForEach(x => x.m_destroyed = true); }
            }
            o.m_destroyed = true;
        }
    }

    public record struct Vector2(float x, float y)
    {
        public static Vector2 zero => default;
        public static Vector2 one => new Vector2(1f, 1f);
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
    }
    public record struct Vector2Int(int x, int y)
    {
        public static Vector2Int zero => default;
    }
    public record struct Vector3(float x, float y, float z)
    {
        public static Vector3 zero => default;
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 operator *(Vector3 v, float f) => new Vector3(v.x * f, v.y * f, v.z * f);
    }
    public record struct Quaternion(float x, float y, float z)
    {
        /// <summary>Kept as Euler angles: nothing here rotates.</summary>
        public static Quaternion Euler(float x, float y, float z) => new Quaternion(x, y, z);
    }
    public record struct Color(float r, float g, float b, float a)
    {
        public static Color white => new Color(1f, 1f, 1f, 1f);
    }

    public static class Mathf
    {
        public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static float Clamp01(float v) => Clamp(v, 0f, 1f);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static int Min(int a, int b) => Math.Min(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Abs(float v) => Math.Abs(v);
    }
}

namespace UnityEngine.SceneManagement
{
    public readonly struct Scene
    {
        public string name { get; }
        public Scene(string name) => this.name = name;
        public bool IsValid() => name != null;
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public class UnityEvent
    {
        readonly List<UnityAction> m_calls = new List<UnityAction>();
        public void AddListener(UnityAction call) => m_calls.Add(call);
        public void Invoke() { foreach (var call in m_calls.ToList()) call(); }
    }
    public class UnityEvent<T0>
    {
        readonly List<UnityAction<T0>> m_calls = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) => m_calls.Add(call);
        public void Invoke(T0 arg0) { foreach (var call in m_calls.ToList()) call(arg0); }
    }
}
