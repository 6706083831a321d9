// Stand-in for the Unity engine (UnityEngine core and UnityEngine.Events): objects, components, the transform tree,
// input and time as the host's frames set them. Nothing is rendered; a frame is the host calling SendMessage("Update").
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        public string name { get; set; }
        public static implicit operator bool(Object value) => value is not null && !value.destroyed;
        public static bool operator ==(Object a, Object b) => a ? b && ReferenceEquals(a, b) : !b;
        public static bool operator !=(Object a, Object b) => !(a == b);

        /// <summary>
        /// Destroys at once, and the cast means only GameObjects can be passed, since a component
        /// throws InvalidCastException. Unity defers destruction to the end of the frame and can
        /// destroy a single component.
        /// </summary>
        public static void Destroy(Object value)
        {
            if (!value) return;
            var gameObject = (GameObject)value;
            gameObject.transform.SetParent(null, false);
            gameObject.Release();
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = (Transform)AddComponent(components.Contains(typeof(RectTransform)) ? typeof(RectTransform) : typeof(Transform));
            foreach (var type in components.Where(t => t != typeof(RectTransform))) AddComponent(type);
        }
        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;
        /// <summary>
        /// Only sets the flag: Unity would also call OnEnable or OnDisable on the object's
        /// behaviours.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        private Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            if (component is MonoBehaviour behaviour) behaviour.Call("Awake");
            return component;
        }
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>(false).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => !includeInactive && !activeSelf ? new T[0]
            : components.OfType<T>().Concat(transform.children.SelectMany(c => c.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray();
        /// <summary>
        /// Only parameterless methods are found. A missing receiver is silently skipped, whereas
        /// Unity's default options log an error.
        /// </summary>
        public void SendMessage(string methodName) { foreach (var behaviour in components.OfType<MonoBehaviour>().ToList()) behaviour.Call(methodName); }

        internal void Release()
        {
            destroyed = true;
            foreach (var child in transform.children.ToList()) child.gameObject.Release();
            foreach (var component in components.ToList()) component.Release();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
        internal void Release() { destroyed = true; if (this is MonoBehaviour behaviour) behaviour.Call("OnDestroy"); }
    }

    public class Behaviour : Component { }

    public class MonoBehaviour : Behaviour
    {
        internal void Call(string method) => GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes)
            ?.Invoke(this, BindingFlags.DoNotWrapExceptions, null, null, null);
    }

    public class ScriptableObject : Object { }
    public class Sprite : Object { }

    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Transform parent { get; private set; }
        public void SetParent(Transform value, bool worldPositionStays)
        {
            parent?.children.Remove(this);
            parent = value;
            value?.children.Add(this);
        }
        public void SetAsLastSibling() { if (parent is null) return; parent.children.Remove(this); parent.children.Add(this); }
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin, anchorMax, pivot, sizeDelta, anchoredPosition, offsetMin, offsetMax;
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0, 0);
        public static Vector2 one => new Vector2(1, 1);
        public override string ToString() => $"({x}, {y})";
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1, 1, 1);
    }

    public enum KeyCode { Escape = 27, Delete = 127, LeftControl = 306 }

    public static class Mathf
    {
        public static float MoveTowards(float current, float target, float maxDelta) => Math.Abs(target - current) <= maxDelta ? target : current + Math.Sign(target - current) * maxDelta;
        public static int Clamp(int value, int min, int max) => Math.Max(min, Math.Min(max, value));
    }

    public static class Time
    {
        /// <summary>
        /// Plain fields changed only by the host's frames, unlike Unity's read-only properties that
        /// the engine advances.
        /// </summary>
        public static float unscaledTime, unscaledDeltaTime;
    }

    /// <summary>The keys that the host presses in the current frame count as pressed and as held.</summary>
    public static class Input
    {
        public static readonly HashSet<KeyCode> Pressed = new HashSet<KeyCode>();
        public static bool GetKey(KeyCode key) => Pressed.Contains(key);
        /// <summary>
        /// Same as GetKey here: true in every frame the key is in Pressed, whereas Unity reports it
        /// down only in the frame it was pressed.
        /// </summary>
        public static bool GetKeyDown(KeyCode key) => Pressed.Contains(key);
    }

    public enum RenderMode { ScreenSpaceOverlay }
    public sealed class Canvas : Behaviour { public RenderMode renderMode; public int sortingOrder; }
    public sealed class CanvasGroup : Behaviour { public float alpha = 1f; }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public class UnityEvent
    {
        private UnityAction calls;
        public void AddListener(UnityAction call) => calls += call;
        public void Invoke() => calls?.Invoke();
    }
    public class UnityEvent<T0>
    {
        private UnityAction<T0> calls;
        public void AddListener(UnityAction<T0> call) => calls += call;
        public void Invoke(T0 arg0) => calls?.Invoke(arg0);
    }
}
