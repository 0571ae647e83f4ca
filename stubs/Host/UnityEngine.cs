/*
 * Stand-in for Unity's engine (UnityEngine with UI, Events and SceneManagement): objects, game objects, components
 * and transforms whose rects follow anchors, pivot, size and position plainly, with no rotation. Nothing is rendered:
 * the host program sets the time and calls Update on the live components each frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public class Object : Il2CppObjectBase
    {
        /// <summary>Every object not yet destroyed, scene objects and assets alike.</summary>
        static readonly List<Object> Live = new();
        string _name;

        public Object() => Live.Add(this);
        public virtual string name { get => _name; set => _name = value; }

        /// <summary>Destroys at once; a game object takes its components and children with it.</summary>
        public static void Destroy(Object obj)
        {
            if (obj == null || obj.WasCollected) return;
            obj.WasCollected = true;
            Live.Remove(obj);
            if (obj is not GameObject go) return;
            go.transform.SetParent(null, false);
            foreach (var c in go.Components.ToArray()) Destroy(c);
            foreach (var child in go.transform.Children.ToArray()) Destroy(child.gameObject);
        }

        /// <summary>The components of type T on active game objects.</summary>
        public static T[] FindObjectsOfType<T>() where T : Object
            => Live.OfType<T>().Where(o => o is Component c && c.gameObject.activeInHierarchy).ToArray();

        internal static T[] All<T>() => Live.OfType<T>().ToArray();
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.All<T>();
    }

    public class ScriptableObject : Object { }
    public sealed class Sprite : Object { }
    public sealed class Material : Object { }

    public sealed class GameObject : Object
    {
        readonly List<Component> _components = new();

        public GameObject(string name)
        {
            this.name = name;
            AddComponent<Transform>();
        }

        public Transform transform { get; private set; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        internal IReadOnlyList<Component> Components => _components;

        /// <summary>
        /// Only the flag changes here; Unity also calls OnEnable or OnDisable on the object's
        /// behaviours, which this stub never does.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>Injected types are made through their native-pointer constructor. A RectTransform takes the place
        /// of the plain Transform, as in Unity.</summary>
        public Component AddComponent(Type type)
        {
            var component = (Component)(type.GetConstructor(new[] { typeof(IntPtr) }) is { } injected
                ? injected.Invoke(new object[] { IntPtr.Zero }) : Activator.CreateInstance(type));
            component.gameObject = this;
            if (component is Transform t)
            {
                if (transform != null) { t.SetParent(transform.parent, false); transform.SetParent(null, false); _components.Remove(transform); }
                transform = t;
            }
            _components.Add(component);
            return component;
        }

        public T GetComponent<T>() => _components.OfType<T>().FirstOrDefault();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
                if (t.gameObject.GetComponent<T>() is { } found) return found;
            return default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            void Collect(Transform t)
            {
                if (!includeInactive && !t.gameObject.activeSelf) return;
                found.AddRange(t.gameObject.Components.OfType<T>());
                foreach (var child in t.Children) Collect(child);
            }
            Collect(transform);
            return found.ToArray();
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        public MonoBehaviour() { }
        public MonoBehaviour(IntPtr ptr) { }
    }

    public class Transform : Component
    {
        readonly List<Transform> _children = new();

        public Transform parent { get; private set; }
        internal IReadOnlyList<Transform> Children => _children;
        public virtual Vector3 localPosition { get; set; }
        public Vector3 localScale { get; set; } = new Vector3(1f, 1f, 1f);

        /// <summary>
        /// worldPositionStays is ignored and local values are kept as they are, unlike Unity, where
        /// true adjusts them so the world position stays the same.
        /// </summary>
        public void SetParent(Transform p, bool worldPositionStays)
        {
            parent?._children.Remove(this);
            parent = p;
            p?._children.Add(this);
        }

        public Transform Find(string n) => _children.Find(c => c.name == n);

        public Vector3 TransformPoint(Vector3 p)
        {
            var local = new Vector3(localPosition.x + localScale.x * p.x, localPosition.y + localScale.y * p.y, localPosition.z + localScale.z * p.z);
            return parent != null ? parent.TransformPoint(local) : local;
        }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            var q = parent != null ? parent.InverseTransformPoint(p) : p;
            return new Vector3((q.x - localPosition.x) / localScale.x, (q.y - localPosition.y) / localScale.y, (q.z - localPosition.z) / localScale.z);
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin = new(0.5f, 0.5f), anchorMax = new(0.5f, 0.5f), pivot = new(0.5f, 0.5f);
        public Vector2 sizeDelta = new(100f, 100f), anchoredPosition;

        Rect? ParentRect => parent is RectTransform p ? p.rect : null;

        /// <summary>The rect in local space: the anchors' share of the parent's size plus sizeDelta, around the pivot.</summary>
        public Rect rect
        {
            get
            {
                var pr = ParentRect ?? new Rect(0f, 0f, 0f, 0f);
                float w = pr.width * (anchorMax.x - anchorMin.x) + sizeDelta.x, h = pr.height * (anchorMax.y - anchorMin.y) + sizeDelta.y;
                return new Rect(-pivot.x * w, -pivot.y * h, w, h);
            }
        }

        /// <summary>The anchor point in the parent's rect, at the pivot's share between the anchors, plus anchoredPosition.</summary>
        public override Vector3 localPosition
        {
            // Only the getter is overridden, so a value set on a RectTransform's localPosition
            // goes to the base property and is never read back, whereas in Unity setting it moves
            // the rect.
            get
            {
                if (ParentRect is not { } pr) return new Vector3(anchoredPosition.x, anchoredPosition.y, 0f);
                return new Vector3(
                    pr.xMin + pr.width * (anchorMin.x + (anchorMax.x - anchorMin.x) * pivot.x) + anchoredPosition.x,
                    pr.yMin + pr.height * (anchorMin.y + (anchorMax.y - anchorMin.y) * pivot.y) + anchoredPosition.y, 0f);
            }
        }

        /// <summary>Bottom-left, top-left, top-right, bottom-right, in world space.</summary>
        public void GetWorldCorners(Il2CppStructArray<Vector3> corners)
        {
            var r = rect;
            corners[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0f));
            corners[1] = TransformPoint(new Vector3(r.xMin, r.yMax, 0f));
            corners[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0f));
            corners[3] = TransformPoint(new Vector3(r.xMax, r.yMin, 0f));
        }
    }

    public sealed class Canvas : Behaviour
    {
        /// <summary>The top-most canvas above this one, or this one.</summary>
        public Canvas rootCanvas
        {
            get
            {
                var root = this;
                for (var t = transform.parent; t != null; t = t.parent)
                    if (t.gameObject.GetComponent<Canvas>() is { } c) root = c;
                return root;
            }
        }
    }

    public static class Time
    {
        /// <summary>Set by the host program at the start of each frame.</summary>
        public static float unscaledTime { get; set; }
    }

    public static class Mathf
    {
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Clamp(float value, float min, float max) => Math.Clamp(value, min, max);
        public static int Clamp(int value, int min, int max) => Math.Clamp(value, min, max);
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => default;
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public float xMin => x;
        public float yMin => y;
        public float xMax => x + width;
        public float yMax => y + height;
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new(1f, 1f, 1f);
    }

    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
    }

    public class Image : Graphic
    {
        public Sprite sprite { get; set; }
        public bool preserveAspect { get; set; }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        public int buildIndex { get; internal set; }
        public string name { get; internal set; }
    }

    public static class SceneManager
    {
        static int _loaded;
        public static event Events.UnityAction<Scene, LoadSceneMode> sceneLoaded;
        /// <summary>
        /// Nothing in this stub raises sceneUnloaded, while Unity raises it for the scenes that a
        /// Single-mode load replaces.
        /// </summary>
        public static event Events.UnityAction<Scene> sceneUnloaded;

        /// <summary>Loads at once: the hooks hear of the scene, numbered in load order.</summary>
        public static void LoadScene(string sceneName)
            => sceneLoaded?.Invoke(new Scene { buildIndex = _loaded++, name = sceneName }, LoadSceneMode.Single);
    }
}
