// Stand-in for the Unity engine, which no registry serves: only the members the plug-in uses,
// each doing its work in plain C#. Nothing renders, plays sound or simulates physics; whoever
// plays the frames sets Time.time and calls each component's Update.
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name;

        private bool _destroyed;

        // As in Unity, a destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = (object)a == null || a._destroyed;
            bool bNull = (object)b == null || b._destroyed;
            if (aNull || bNull)
                return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        public override bool Equals(object other)
        {
            return ReferenceEquals(this, other);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        // Copies the prefab's hierarchy and components; the prefab is left untouched.
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            // Unlike Unity's Instantiate, the copy keeps the original's name without "(Clone)" and
            // no Awake runs on its components. Each component is a shallow copy whose fields still
            // point at the original's objects, where Unity would remap them into the copy.
            GameObject copy = original.Copy(null);
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            return copy;
        }

        public static void Destroy(Object obj)
        {
            // Unity defers destruction to the end of the frame. Here the object compares equal to
            // null, and its OnDestroy messages run, before this call returns.
            if (obj != null)
                obj.Release();
        }

        internal virtual void Release()
        {
            _destroyed = true;
        }
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> _components = new List<Component>();
        private bool _active = true;

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
        }

        public Transform transform { get; private set; }

        // As in Unity, the new component's Awake runs at once.
        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T();
            Attach(component);
            component.Send("Awake");
            return component;
        }

        public T GetComponent<T>() where T : Component
        {
            foreach (Component component in _components)
            {
                if (component is T)
                    return (T)component;
            }
            return null;
        }

        public T GetComponentInChildren<T>(bool includeInactive) where T : Component
        {
            T[] found = GetComponentsInChildren<T>(includeInactive);
            return found.Length > 0 ? found[0] : null;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : Component
        {
            List<T> found = new List<T>();
            Collect(found, includeInactive);
            return found.ToArray();
        }

        public void SetActive(bool value)
        {
            // Only a flag here: Unity would also send OnEnable or OnDisable to the object's
            // components.
            _active = value;
        }

        private void Collect<T>(List<T> found, bool includeInactive) where T : Component
        {
            if (!_active && !includeInactive)
                return;

            foreach (Component component in _components)
            {
                if (component is T)
                    found.Add((T)component);
            }
            foreach (Transform child in transform.children)
                child.gameObject.Collect(found, includeInactive);
        }

        private void Attach(Component component)
        {
            component.gameObject = this;
            component.name = name;
            _components.Add(component);
        }

        internal void Detach(Component component)
        {
            _components.Remove(component);
        }

        internal GameObject Copy(Transform parent)
        {
            GameObject copy = new GameObject(name);
            copy._active = _active;
            copy.transform.parent = parent;
            copy.transform.localPosition = transform.localPosition;
            copy.transform.rotation = transform.rotation;
            foreach (Component component in _components)
            {
                if (component != transform)
                    copy.Attach(component.Clone());
            }
            foreach (Transform child in transform.children)
                child.gameObject.Copy(copy.transform);
            return copy;
        }

        internal override void Release()
        {
            foreach (Transform child in transform.children.ToArray())
                child.gameObject.Release();
            transform.parent = null;
            foreach (Component component in _components.ToArray())
                component.Release();
            base.Release();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform
        {
            get { return gameObject.transform; }
        }

        internal Component Clone()
        {
            return (Component)MemberwiseClone();
        }

        // Unity's messages (Awake, OnDestroy) are found by name, whatever their access.
        internal void Send(string message)
        {
            MethodInfo method = GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (method != null)
                method.Invoke(this, null);
        }

        internal override void Release()
        {
            Send("OnDestroy");
            gameObject.Detach(this);
            base.Release();
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        internal Vector3 localPosition;
        private Transform _parent;

        public Quaternion rotation;

        /// <summary>
        /// The stub only adds positions, while Unity also applies the parents' rotation and scale.
        /// </summary>
        public Vector3 position
        {
            get { return _parent == null ? localPosition : _parent.position + localPosition; }
            set { localPosition = _parent == null ? value : value - _parent.position; }
        }

        public Transform parent
        {
            get { return _parent; }
            set
            {
                if (_parent != null)
                    _parent.children.Remove(this);
                _parent = value;
                if (value != null)
                    value.children.Add(this);
            }
        }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class AudioClip : Object
    {
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public float volume = 1f;
        public float pitch = 1f;
        public bool loop;
        public float spatialBlend;
        public bool mute;

        /// <summary>
        /// Stays true until Stop is called; in Unity a clip that does not loop stops by itself when
        /// it ends.
        /// </summary>
        public bool isPlaying { get; private set; }

        public void Play()
        {
            isPlaying = true;
        }

        public void Stop()
        {
            isPlaying = false;
        }
    }

    public class Light : Behaviour
    {
    }

    public class Rigidbody : Component
    {
        public bool isKinematic;
    }

    public class Collider : Component
    {
        public bool enabled = true;
    }

    public class MeshCollider : Collider
    {
        public bool convex;
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        public float height = 2f;
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = new Vector3(1f, 1f, 1f);
    }

    public class Renderer : Component
    {
        public bool enabled = true;
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 up
        {
            get { return new Vector3(0f, 1f, 0f); }
        }

        public static Vector3 operator +(Vector3 a, Vector3 b)
        {
            return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        }

        public static Vector3 operator -(Vector3 a, Vector3 b)
        {
            return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        }

        public static Vector3 operator *(Vector3 a, float d)
        {
            return new Vector3(a.x * d, a.y * d, a.z * d);
        }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
        }
    }

    public struct Quaternion
    {
        public float x;
        public float y;
        public float z;
        public float w;
    }

    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;
    }

    public static class Time
    {
        /// <summary>
        /// This is settable so callers can step the clock, whereas Unity's Time.time is read-only
        /// and advanced by the engine.
        /// </summary>
        public static float time { get; set; }
    }

    public static class Mathf
    {
        public static float Clamp01(float value)
        {
            return value < 0f ? 0f : value > 1f ? 1f : value;
        }

        public static float Lerp(float a, float b, float t)
        {
            return a + (b - a) * Clamp01(t);
        }

        public static float Max(float a, float b)
        {
            return a > b ? a : b;
        }
    }

    public static class Resources
    {
        // What the game ships in its Resources folders, by path.
        public static readonly Dictionary<string, Object> Assets = new Dictionary<string, Object>
        {
            { "enemies/Enemy - Hidden", EnemyHidden.BuildPrefab() },
        };

        public static T Load<T>(string path) where T : Object
        {
            Object asset;
            Assets.TryGetValue(path, out asset);
            return asset as T;
        }
    }
}
