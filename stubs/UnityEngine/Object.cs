// A stand-in for the Unity engine, which cannot run here: objects, components and game objects.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;

        public string name { get; set; }

        public static implicit operator bool(Object obj)
        {
            return !IsNull(obj);
        }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = IsNull(a);
            bool bNull = IsNull(b);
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
            return RuntimeHelpers.GetHashCode(this);
        }

        private static bool IsNull(Object obj)
        {
            return ReferenceEquals(obj, null) || obj.destroyed;
        }

        public static void Destroy(GameObject obj)
        {
            Engine.Destroy(obj);
        }

        public static void DontDestroyOnLoad(GameObject obj)
        {
            // The whole root is kept even when a child is passed; Unity honours DontDestroyOnLoad
            // only on a root object and warns otherwise.
            obj.transform.root.gameObject.keptOnLoad = true;
        }

        public static GameObject Instantiate(GameObject original, Transform parent)
        {
            return Engine.Instantiate(original, parent);
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            // Only components are searched, so FindObjectsOfType<GameObject> gives an empty array
            // here, while Unity returns the active game objects.
            return Engine.SceneObjects()
                .Where(o => o.activeInHierarchy)
                .SelectMany(o => o.components)
                .OfType<T>()
                .ToArray();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public T GetComponent<T>()
        {
            return gameObject.GetComponent<T>();
        }
    }

    public class Transform : Component
    {
        internal Vector3 localPosition;
        internal Vector3 scale = Vector3.one;
        internal Transform parent;
        internal readonly List<Transform> children = new List<Transform>();

        public Vector3 position
        {
            // World position is the sum of local positions up the parents; unlike Unity, parent
            // scale is ignored, and this stub has no rotation.
            get { return parent == null ? localPosition : parent.position + localPosition; }
            set { localPosition = parent == null ? value : value + parent.position * -1f; }
        }

        public Vector3 localScale
        {
            set { scale = value; }
        }

        internal Transform root => parent == null ? this : parent.root;

        public void SetParent(Transform newParent)
        {
            Vector3 worldPosition = position;
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
            position = worldPosition;
        }
    }

    public class RectTransform : Transform
    {
    }

    public class Behaviour : Component
    {
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken;
        internal bool started;

        public void Invoke(string methodName, float time)
        {
            Engine.Schedule(this, methodName, time, -1f);
        }

        public void InvokeRepeating(string methodName, float time, float repeatRate)
        {
            Engine.Schedule(this, methodName, time, repeatRate);
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Coroutine coroutine = new Coroutine(this, routine);
            Engine.Advance(coroutine);
            return coroutine;
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null)
                routine.stopped = true;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool keptOnLoad;
        internal bool isAsset;
        private bool active = true;

        public GameObject(string name) : this(name, Array.Empty<Type>())
        {
        }

        // As in Unity, typeof(RectTransform) among the types makes a UI object.
        public GameObject(string name, params Type[] componentTypes)
        {
            this.name = name;
            Transform transform = componentTypes.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            Attach(transform);
            Engine.Register(this);
            foreach (Type type in componentTypes.Where(t => t != typeof(RectTransform)))
                AddComponent(type);
        }

        public Transform transform => (Transform)components[0];

        public bool activeSelf => active;

        public bool activeInHierarchy => active && !isAsset && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (active == value)
                return;
            active = value;
            if (value)
                Engine.AwakeHierarchy(this);
        }

        internal void SetActiveQuietly(bool value)
        {
            active = value;
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        internal Component AddComponent(Type type)
        {
            Component component = (Component)Activator.CreateInstance(type);
            Attach(component);
            if (component is MonoBehaviour behaviour)
                Engine.AwakeIfReady(behaviour);
            return component;
        }

        internal void Attach(Component component)
        {
            component.gameObject = this;
            components.Add(component);
        }

        public T GetComponent<T>()
        {
            return components.OfType<T>().FirstOrDefault();
        }

        public T GetComponentInChildren<T>()
        {
            T found = GetComponent<T>();
            if (found != null)
                return found;
            foreach (Transform child in transform.children)
            {
                if (!child.gameObject.activeSelf)
                    continue;
                found = child.gameObject.GetComponentInChildren<T>();
                if (found != null)
                    return found;
            }
            return default;
        }

        // Calls the method of that name on every behaviour of this object, as Unity's SendMessage.
        public void SendMessage(string methodName)
        {
            // A name that no behaviour has is silently ignored, whereas Unity's SendMessage by
            // default logs an error when nothing receives it.
            foreach (MonoBehaviour behaviour in components.OfType<MonoBehaviour>().ToList())
                Engine.Send(behaviour, methodName);
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            GameObject primitive = new GameObject(type.ToString());
            // Only a Renderer is added; Unity's primitives also get a MeshFilter and a collider.
            primitive.AddComponent<Renderer>();
            return primitive;
        }
    }
}
