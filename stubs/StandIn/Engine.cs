// Stand-in for UnityEngine's core: objects, components, transforms, behaviours, coroutines and time.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal static readonly List<GameObject> Scene = new();
        internal bool destroyed;
        private string _name = "";
        public virtual string name { get => _name; set => _name = value; }

        private static bool IsNull(Object o) => o is null || o.destroyed;
        public static bool operator ==(Object a, Object b) => IsNull(a) ? IsNull(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o && this == o;
        public override int GetHashCode() => base.GetHashCode();

        /// <summary>
        /// Destruction takes effect at once here, unlike Unity, which delays the actual destruction
        /// until after the current Update loop.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is GameObject go)
            {
                foreach (var child in go.transform.children.ToList())
                    Destroy(child.gameObject);
                go.transform.SetParent(null);
                foreach (var c in go.components) c.destroyed = true;
                Scene.Remove(go);
            }
            else if (obj is Component c)
                c.gameObject.components.Remove(c);
            if (obj != null) obj.destroyed = true;
        }

        /// <summary>Copies a GameObject with its components and children.</summary>
        public static GameObject Instantiate(GameObject original, Transform parent)
        {
            var copy = Copy(original, parent);
            copy.name = original.name + "(Clone)";
            return copy;
        }

        private static GameObject Copy(GameObject original, Transform parent)
        {
            var go = new GameObject(original.name, Type.EmptyTypes);
            go.components.Clear();
            go.transform = (Transform)original.transform.CloneFor(go);
            go.transform.children = new List<Transform>();
            go.transform.parent = null;
            go.components.Add(go.transform);
            foreach (var c in original.components)
                if (c != original.transform) go.components.Add(c.CloneFor(go));
            go.transform.SetParent(parent, false);
            go.SetActive(original.activeSelf);
            foreach (var child in original.transform.children)
                Copy(child.gameObject, go.transform);
            return go;
        }

        /// <summary>Every component of that type on an active object, as the engine finds them.</summary>
        public static T[] FindObjectsOfType<T>() where T : Object =>
            Scene.Where(g => g.activeInHierarchy).SelectMany(g => g.components.OfType<T>()).ToArray();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new();
        private bool _active = true;
        public Transform transform;

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            transform.gameObject = this;
            this.components.Add(transform);
            Scene.Add(this);
            foreach (var t in components)
                if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        public GameObject(string name) : this(name, Type.EmptyTypes) { }

        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value) => _active = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            // Only Awake is called here, and it runs even on an inactive object. Unity instead
            // delays Awake until the object is active, and also calls OnEnable and later Start,
            // which this stub never calls.
            type.GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes)?.Invoke(c, null);
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            if (!includeInactive && !activeInHierarchy) return default;
            var own = GetComponent<T>();
            if (own != null) return own;
            foreach (var child in transform.children)
            {
                var found = child.gameObject.GetComponentInChildren<T>(includeInactive);
                if (found != null) return found;
            }
            return default;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();

        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        internal virtual Component CloneFor(GameObject go)
        {
            var c = (Component)MemberwiseClone();
            c.gameObject = go;
            return c;
        }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class Coroutine
    {
        internal MonoBehaviour owner;
        internal IEnumerator routine;
        internal float resumeAt;
    }

    public class MonoBehaviour : Behaviour
    {
        internal static readonly List<Coroutine> Running = new();

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var co = new Coroutine { owner = this, routine = routine };
            if (Step(co)) Running.Add(co);
            return co;
        }

        /// <summary>Runs the routine to its next yield; false once it has ended.</summary>
        internal static bool Step(Coroutine co)
        {
            // A routine stops only when its owner is destroyed. In Unity, deactivating the owner's
            // GameObject also stops its coroutines; that does not happen here.
            if (co.owner == null || !co.routine.MoveNext()) return false;
            co.resumeAt = co.routine.Current is WaitForSeconds w ? Time.time + w.seconds : 0f;
            return true;
        }
    }

    public sealed class WaitForSeconds
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) => this.seconds = seconds;
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; } = 1f / 30f;
    }

    public class Transform : Component
    {
        internal List<Transform> children = new();
        public Transform parent { get; internal set; }
        public Vector3 position;
        public Quaternion rotation = Quaternion.identity;
        public Vector3 forward => rotation * Vector3.forward;

        /// <summary>
        /// worldPositionStays is ignored and position and rotation never change, unlike Unity,
        /// which keeps the local values when it is false.
        /// </summary>
        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
        }

        /// <summary>Finds a descendant by a path of names such as "Inner/Icon".</summary>
        public Transform Find(string path)
        {
            var t = this;
            foreach (var part in path.Split('/'))
            {
                t = t.children.FirstOrDefault(c => c.name == part);
                if (t == null) return null;
            }
            return t;
        }

        public bool IsChildOf(Transform other)
        {
            for (var t = this; t != null; t = t.parent)
                if (t == other) return true;
            return false;
        }
    }

    /// <summary>UI layout is kept as plain values; nothing is laid out.</summary>
    public class RectTransform : Transform
    {
        public Vector2 anchorMin = new(0.5f, 0.5f), anchorMax = new(0.5f, 0.5f), pivot = new(0.5f, 0.5f);
        public Vector2 anchoredPosition, sizeDelta = new(100, 100), offsetMin, offsetMax;
        public Vector3 localScale = new(1, 1, 1);
        public Rect rect => new(0, 0, sizeDelta.x, sizeDelta.y);
    }

    public class Camera : Behaviour
    {
        public RenderTexture targetTexture;
    }

    public class Texture : Object { }
    public class RenderTexture : Texture { }
    public class Sprite : Object { }
    public class Light : Behaviour { }
    public class Renderer : Component { public bool enabled = true; }
    public class SkinnedMeshRenderer : Renderer { }
    public class AudioLowPassFilter : Behaviour { }

    public class AudioClip : Object { }

    public class AudioSource : Behaviour
    {
        /// <summary>What a player hears since the last screen dump.</summary>
        internal static readonly List<string> Heard = new();
        public void PlayOneShot(AudioClip clip, float volumeScale) => Heard.Add(clip.name);
        public void Stop() { }
    }

    public class Animator : Behaviour
    {
        internal readonly Dictionary<string, object> values = new();
        public void SetBool(string key, bool value) => values[key] = value;
        public void SetTrigger(string key) => values[key] = true;
    }

    public class Collider : Component
    {
        /// <summary>
        /// The bounds are always an empty box at the object's position, unlike Unity, where they
        /// enclose the collider's shape.
        /// </summary>
        public Bounds bounds => new(transform.position);
    }

    public class CharacterController : Behaviour
    {
        /// <summary>
        /// The motion is applied as given, with no collision or sliding, unlike Unity's
        /// CharacterController.Move.
        /// </summary>
        public void Move(Vector3 motion) => transform.position += motion;
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        public static CursorLockMode lockState = CursorLockMode.Locked;
        public static bool visible;
    }
}
