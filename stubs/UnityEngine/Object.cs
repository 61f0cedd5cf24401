// Stand-in for the Unity engine's object model: objects with components and a parent/child
// hierarchy, Unity's fake null for destroyed objects, and a search over the live objects.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public enum FindObjectsSortMode
    {
        None
    }

    public class Object
    {
        private static int _nextInstanceId = 1;
        private readonly int _instanceId = _nextInstanceId++;

        internal bool Destroyed;

        private string _name = string.Empty;

        public virtual string name
        {
            get => _name;
            set => _name = value ?? string.Empty;
        }

        public int GetInstanceID()
        {
            return _instanceId;
        }

        public override bool Equals(object other)
        {
            return other is Object obj ? this == obj : other == null && Destroyed;
        }

        public override int GetHashCode()
        {
            return _instanceId;
        }

        /// <summary>Unity's fake null: a destroyed object compares equal to null.</summary>
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = ReferenceEquals(a, null) || a.Destroyed;
            bool bNull = ReferenceEquals(b, null) || b.Destroyed;
            if (aNull || bNull)
            {
                return aNull && bNull;
            }

            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        /// <summary>
        /// Destruction happens at once here: OnDisable and OnDestroy run, and the object reads as
        /// null before Destroy returns. Unity waits until the end of the frame. A Transform passed
        /// here is just marked destroyed, while Unity refuses with an error.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj == null)
            {
                return;
            }

            if (obj is GameObject go)
            {
                go.DestroyTree();
            }
            else if (obj is Component component && !(obj is Transform))
            {
                component.gameObject.RemoveComponent(component);
            }
            else
            {
                obj.Destroyed = true;
            }
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            List<T> found = new List<T>();
            foreach (GameObject go in GameObject.Live.ToArray())
            {
                if (!go.activeInHierarchy)
                {
                    continue;
                }

                foreach (Component component in go.Components)
                {
                    if (component is T match)
                    {
                        found.Add(match);
                    }
                }
            }

            return found.ToArray();
        }

        public override string ToString()
        {
            return name;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        /// <summary>A component is named after its GameObject, as in the engine.</summary>
        public override string name
        {
            get => gameObject != null ? gameObject.name : base.name;
            set
            {
                if (gameObject != null) gameObject.name = value;
                else base.name = value;
            }
        }

        public Transform transform => gameObject.transform;

        public T GetComponent<T>()
        {
            return gameObject.GetComponent<T>();
        }

        public Component GetComponent(Type type)
        {
            return gameObject.GetComponent(type);
        }

        public T GetComponentInParent<T>()
        {
            return gameObject.GetComponentInParent<T>();
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            return gameObject.GetComponentsInChildren<T>(includeInactive);
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Setting this only stores the flag. It never sends OnEnable or OnDisable, as Unity does
        /// when a behaviour is switched.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    /// <summary>
    /// Scripts: the engine calls their private Awake, Start, Update, LateUpdate, OnGUI and
    /// OnDestroy messages by name.
    /// </summary>
    public class MonoBehaviour : Behaviour
    {
        internal bool Started;

        internal void SendMessageByName(string message)
        {
            for (Type type = GetType(); type != null && type != typeof(MonoBehaviour); type = type.BaseType)
            {
                MethodInfo method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method != null)
                {
                    try
                    {
                        method.Invoke(this, null);
                    }
                    catch (TargetInvocationException ex)
                    {
                        Console.Error.WriteLine(GetType().Name + "." + message + " threw: " + ex.InnerException);
                    }

                    return;
                }
            }
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> Live = new List<GameObject>();
        internal readonly List<Component> Components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name ?? string.Empty;
            transform = new Transform { gameObject = this };
            Components.Add(transform);
            Live.Add(this);
        }

        public Transform transform { get; }

        public bool activeSelf { get; private set; } = true;

        public bool activeInHierarchy => !Destroyed && activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public SceneManagement.Scene scene => new SceneManagement.Scene(!Destroyed);

        /// <summary>
        /// Only the flag changes. Unlike Unity, no OnEnable or OnDisable reaches the components.
        /// </summary>
        public void SetActive(bool value)
        {
            activeSelf = value;
        }

        /// <summary>Adds the component and runs its Awake, as the engine does.</summary>
        public T AddComponent<T>() where T : Component
        {
            // Awake and OnEnable run even on an inactive GameObject. Unity waits until the object
            // becomes active.
            T component = (T)Activator.CreateInstance(typeof(T), true);
            component.gameObject = this;
            Components.Add(component);
            if (component is MonoBehaviour behaviour)
            {
                behaviour.SendMessageByName("Awake");
                behaviour.SendMessageByName("OnEnable");
            }

            return component;
        }

        public T GetComponent<T>()
        {
            foreach (Component component in Components)
            {
                if (component is T match && !component.Destroyed)
                {
                    return match;
                }
            }

            return default;
        }

        public Component GetComponent(Type type)
        {
            foreach (Component component in Components)
            {
                if (type.IsInstanceOfType(component) && !component.Destroyed)
                {
                    return component;
                }
            }

            return null;
        }

        public T GetComponentInParent<T>()
        {
            for (Transform current = transform; current != null; current = current.parent)
            {
                T found = current.gameObject.GetComponent<T>();
                if (found != null)
                {
                    return found;
                }
            }

            return default;
        }

        public T GetComponentInChildren<T>()
        {
            T[] found = GetComponentsInChildren<T>(false);
            return found.Length > 0 ? found[0] : default;
        }

        public T[] GetComponents<T>()
        {
            List<T> found = new List<T>();
            foreach (Component component in Components)
            {
                if (component is T match)
                {
                    found.Add(match);
                }
            }

            return found.ToArray();
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> found = new List<T>();
            foreach (Component component in GetComponentsInChildren(typeof(T), includeInactive))
            {
                found.Add((T)(object)component);
            }

            return found.ToArray();
        }

        public Component[] GetComponentsInChildren(Type type, bool includeInactive)
        {
            List<Component> found = new List<Component>();
            CollectInChildren(type, includeInactive, found);
            return found.ToArray();
        }

        /// <summary>
        /// includeInactive is ignored, so inactive parents are searched too. In Unity, false skips
        /// them.
        /// </summary>
        public T[] GetComponentsInParent<T>(bool includeInactive)
        {
            List<T> found = new List<T>();
            for (Transform current = transform; current != null; current = current.parent)
            {
                found.AddRange(current.gameObject.GetComponents<T>());
            }

            return found.ToArray();
        }

        private void CollectInChildren(Type type, bool includeInactive, List<Component> found)
        {
            if (!includeInactive && !activeInHierarchy)
            {
                return;
            }

            foreach (Component component in Components)
            {
                if (type.IsInstanceOfType(component))
                {
                    found.Add(component);
                }
            }

            foreach (Transform child in transform.Children)
            {
                child.gameObject.CollectInChildren(type, includeInactive, found);
            }
        }

        internal void RemoveComponent(Component component)
        {
            if (component is MonoBehaviour behaviour)
            {
                behaviour.SendMessageByName("OnDisable");
                behaviour.SendMessageByName("OnDestroy");
            }

            component.Destroyed = true;
            Components.Remove(component);
        }

        internal void DestroyTree()
        {
            foreach (Transform child in transform.Children.ToArray())
            {
                child.gameObject.DestroyTree();
            }

            foreach (Component component in Components.ToArray())
            {
                if (!(component is Transform))
                {
                    RemoveComponent(component);
                }
            }

            transform.parent = null;
            transform.Destroyed = true;
            Destroyed = true;
            Live.Remove(this);
        }
    }

    /// <summary>A world position (no local space), a facing and a parent.</summary>
    public class Transform : Component
    {
        private Transform _parent;
        internal readonly List<Transform> Children = new List<Transform>();

        public Vector3 position { get; set; }

        public Vector3 forward { get; set; } = Vector3.forward;

        public Transform parent
        {
            get => _parent;
            set
            {
                if (_parent != null) _parent.Children.Remove(this);
                _parent = value;
                if (_parent != null) _parent.Children.Add(this);
            }
        }
    }

    public sealed class Camera : Behaviour
    {
        /// <summary>
        /// A plain settable property that stays null until it is assigned. Unity's is read-only and
        /// finds the first enabled camera tagged MainCamera.
        /// </summary>
        public static Camera main { get; set; }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        private readonly bool _valid;

        internal Scene(bool valid)
        {
            _valid = valid;
        }

        public bool IsValid()
        {
            return _valid;
        }
    }
}
