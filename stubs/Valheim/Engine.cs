// Stand-in for the Unity engine (UnityEngine, UnityEngine.UI, UnityEngine.Events, TMPro): only what
// the add-on, the example and the tests call. No rendering: objects, components, the hierarchy and
// their messages (Awake, OnDestroy) work; a Sprite is a blank placeholder.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private bool _alive = true;

        /// <summary>What Instantiate put into the world at a position, for the host to find.</summary>
        public static readonly List<GameObject> World = new();

        public virtual string name { get; set; } = "";

        /// <summary>True while the object lives, as in Unity.</summary>
        public static implicit operator bool(Object o) => o is not null && o._alive;

        /// <summary>
        /// Neither Instantiate overload runs Awake on the copy's components, unlike Unity, which
        /// does for an active object.
        /// </summary>
        public static GameObject Instantiate(GameObject original, Transform parent)
        {
            var copy = original.Clone();
            copy.transform.parent = parent;
            return copy;
        }

        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            var copy = original.Clone();
            copy.transform.position = position;
            World.Add(copy);
            return copy;
        }

        /// <summary>
        /// Destruction is immediate here, so the object is dead and OnDestroy has run when Destroy
        /// returns; Unity waits until the end of the current frame.
        /// </summary>
        public static void Destroy(Object o) => DestroyImmediate(o);

        public static void DestroyImmediate(Object o)
        {
            if (!o) return;
            o._alive = false;
            if (o is Component c)
            {
                c.gameObject.components.Remove(c);
                GameObject.Send(c, "OnDestroy");
                return;
            }
            var g = (GameObject)o;
            foreach (var k in g.components.ToArray()) DestroyImmediate(k);
            foreach (var t in g.transform.children.ToArray()) DestroyImmediate(t.gameObject);
            g.transform.parent = null;
            World.Remove(g);
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new();

        public GameObject(string name = "", params Type[] components)
        {
            this.name = name;
            transform = new RectTransform { gameObject = this };
            foreach (var t in components) AddComponent(t);
        }

        public Transform transform { get; private set; }
        public bool activeSelf { get; private set; } = true;
        /// <summary>
        /// Only the flag changes here; Unity also sends OnEnable or OnDisable to the object's
        /// behaviours.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>Creates the component and runs its Awake.</summary>
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            Send(c, "Awake");
            return c;
        }

        internal static void Send(Component c, string message)
            => c.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)?.Invoke(c, null);

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            Collect(found, includeInactive);
            return found.ToArray();
        }

        private void Collect<T>(List<T> into, bool includeInactive)
        {
            if (!includeInactive && !activeSelf) return;
            into.AddRange(components.OfType<T>());
            foreach (var child in transform.children) child.gameObject.Collect(into, includeInactive);
        }

        /// <summary>A copy with copies of its components and children, named as Unity names it.</summary>
        internal GameObject Clone(bool root = true)
        {
            var copy = new GameObject(root ? name + "(Clone)" : name) { activeSelf = activeSelf };
            copy.transform = (Transform)transform.CopyFor(copy);
            foreach (var c in components) copy.components.Add(c.CopyFor(copy));
            foreach (var child in transform.children) child.gameObject.Clone(false).transform.parent = copy.transform;
            return copy;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);

        internal virtual Component CopyFor(GameObject owner)
        {
            var copy = (Component)MemberwiseClone();
            copy.gameObject = owner;
            return copy;
        }
    }

    public class MonoBehaviour : Component { }

    public class Transform : Component
    {
        private Transform _parent;
        internal List<Transform> children = new();
        public Vector3 position;
        public Vector3 forward = new(0f, 0f, 1f);

        public Transform parent
        {
            get => _parent;
            set
            {
                _parent?.children.Remove(this);
                _parent = value;
                value?.children.Add(this);
            }
        }

        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        /// <summary>
        /// Only a direct child with exactly that name is found; Unity's Transform.Find also takes a
        /// path such as "a/b".
        /// </summary>
        public Transform Find(string n) => children.Find(c => c.name == n);

        internal override Component CopyFor(GameObject owner)
        {
            var copy = (Transform)base.CopyFor(owner);
            copy._parent = null;
            copy.children = new List<Transform>();
            return copy;
        }
    }

    public class RectTransform : Transform
    {
        public enum Axis { Horizontal, Vertical }
        public Vector2 anchoredPosition;
        public Vector2 anchorMin;
        public Rect rect;

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            if (axis == Axis.Horizontal) rect.width = size;
            else rect.height = size;
        }
    }

    public record struct Vector2(float x, float y)
    {
        public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.x - b.x, a.y - b.y);
    }

    public record struct Vector3(float x, float y, float z)
    {
        public static readonly Vector3 up = new(0f, 1f, 0f);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
    }

    public record struct Quaternion(float x, float y, float z, float w)
    {
        public static readonly Quaternion identity = new(0f, 0f, 0f, 1f);
    }

    public record struct Color(float r, float g, float b, float a)
    {
        public static readonly Color white = new(1f, 1f, 1f, 1f);
        public static readonly Color grey = new(0.5f, 0.5f, 0.5f, 1f);
    }

    public record struct Rect(float x, float y, float width, float height);

    /// <summary>A blank placeholder: the game's art is not here.</summary>
    public class Sprite : Object { }

    public static class Time
    {
        /// <summary>Seconds since the start; the host advances it, as frames do.</summary>
        public static float time;
    }

    public static class Mathf
    {
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Min(int a, int b) => Math.Min(a, b);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Abs(float v) => Math.Abs(v);
        public static float Clamp01(float v) => Math.Clamp(v, 0f, 1f);
        public static int FloorToInt(float v) => (int)Math.Floor(v);
        public static int RoundToInt(float v) => (int)Math.Round(v);
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        private readonly List<UnityAction> _calls = new();
        public void AddListener(UnityAction call) => _calls.Add(call);
        public void Invoke() { foreach (var call in _calls.ToArray()) call(); }
    }
}

namespace UnityEngine.UI
{
    public class Selectable : MonoBehaviour
    {
        public bool interactable = true;
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : Events.UnityEvent { }
        public ButtonClickedEvent onClick = new();

        /// <summary>Listeners added while running are not copied, as in Unity.</summary>
        internal override Component CopyFor(GameObject owner)
        {
            var copy = (Button)base.CopyFor(owner);
            copy.onClick = new ButtonClickedEvent();
            return copy;
        }
    }

    public class Graphic : MonoBehaviour
    {
        public Color color = Color.white;
    }

    public class Image : Graphic
    {
        public Sprite sprite;
    }
}

namespace TMPro
{
    public class TMP_Text : UnityEngine.UI.Graphic
    {
        public string text = "";
    }
}
