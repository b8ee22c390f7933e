// A stand-in for the Unity engine, which cannot run here: the player loop that a host drives
// (scenes, messages, Invoke, coroutines, deferred Destroy, Instantiate of prefabs).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class Engine
    {
        private class Scheduled
        {
            public MonoBehaviour owner;
            public string method;
            public double due;
            public float repeat;
        }

        private const BindingFlags AllInstance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        private static readonly List<GameObject> objects = new List<GameObject>();
        private static readonly List<Scheduled> invokes = new List<Scheduled>();
        private static readonly List<Coroutine> coroutines = new List<Coroutine>();
        private static readonly List<GameObject> pendingDestroy = new List<GameObject>();
        private static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();
        private static bool loading;
        private static int? pendingScene;
        internal static double now;
        internal static int frameCount;

        // Runs one frame: Start for behaviours that have not started, Update, due Invokes and
        // coroutines, then the Destroys and the scene load asked for during the frame, which it
        // reports.
        public static bool Step(float deltaTime)
        {
            frameCount++;
            now += deltaTime;
            Time.deltaTime = deltaTime;
            Input.BeginFrame();
            List<MonoBehaviour> behaviours = SceneObjects().SelectMany(o => o.components).OfType<MonoBehaviour>().ToList();
            foreach (MonoBehaviour behaviour in behaviours.Where(b => b.awoken && !b.started && Live(b)).ToList())
            {
                behaviour.started = true;
                Send(behaviour, "Start");
            }
            // Update goes to every started behaviour on an active object; this stub has no enabled
            // flag, so unlike Unity's Behaviour.enabled, one script's Update cannot be switched
            // off.
            foreach (MonoBehaviour behaviour in behaviours.Where(b => b.started && Live(b)))
                Send(behaviour, "Update");
            RunInvokes();
            RunCoroutines();
            while (pendingDestroy.Count > 0)
            {
                GameObject obj = pendingDestroy[0];
                pendingDestroy.RemoveAt(0);
                DestroyNow(obj);
            }
            bool loaded = pendingScene.HasValue;
            if (loaded)
            {
                int index = pendingScene.Value;
                pendingScene = null;
                LoadNow(index);
            }
            Input.EndFrame();
            return loaded;
        }

        // Takes a host-made object out of the scene: a prefab asset that is only cloned.
        public static void MakeAsset(GameObject obj)
        {
            obj.isAsset = true;
        }

        // Runs host code the way Unity runs an event handler: an exception is logged and play goes on.
        public static void Guard(Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                Debug.LogError(e.ToString());
            }
        }

        // A fresh engine: every object gone, nothing scheduled, no scene, time at zero.
        public static void Reset()
        {
            foreach (GameObject obj in objects.Where(o => o.transform.parent == null).ToList())
                DestroyNow(obj);
            objects.Clear();
            invokes.Clear();
            coroutines.Clear();
            pendingDestroy.Clear();
            pendingScene = null;
            loading = false;
            now = 0;
            frameCount = 0;
            Input.BeginFrame();
            Input.EndFrame();
            Application.quitRequested = false;
            SceneManager.Reset();
        }

        internal static IEnumerable<GameObject> SceneObjects()
        {
            return objects.Where(o => !o.destroyed && !o.transform.root.gameObject.isAsset).ToList();
        }

        internal static void Register(GameObject obj)
        {
            objects.Add(obj);
        }

        // As in Unity, the scene loads at the end of the frame.
        internal static void LoadScene(int buildIndex)
        {
            pendingScene = buildIndex;
        }

        private static void LoadNow(int buildIndex)
        {
            foreach (GameObject obj in objects.Where(o => o.transform.parent == null && !o.keptOnLoad && !o.isAsset).ToList())
                DestroyNow(obj);
            objects.RemoveAll(o => o.destroyed || o.transform.root.gameObject.isAsset);
            loading = true;
            try
            {
                SceneManager.Build(buildIndex);
            }
            finally
            {
                loading = false;
            }
            foreach (GameObject obj in SceneObjects().Where(o => o.transform.parent == null))
                AwakeHierarchy(obj);
        }

        internal static void AwakeIfReady(MonoBehaviour behaviour)
        {
            if (!loading && !behaviour.awoken && behaviour.gameObject.activeInHierarchy)
            {
                behaviour.awoken = true;
                Send(behaviour, "Awake");
            }
        }

        internal static void AwakeHierarchy(GameObject obj)
        {
            if (!obj.activeInHierarchy)
                return;
            foreach (MonoBehaviour behaviour in obj.components.OfType<MonoBehaviour>().ToList())
                AwakeIfReady(behaviour);
            foreach (Transform child in obj.transform.children.ToList())
                AwakeHierarchy(child.gameObject);
        }

        internal static void Destroy(GameObject obj)
        {
            if (obj && !pendingDestroy.Contains(obj))
                pendingDestroy.Add(obj);
        }

        private static void DestroyNow(GameObject obj)
        {
            if (obj.destroyed)
                return;
            foreach (Transform child in obj.transform.children.ToList())
                DestroyNow(child.gameObject);
            foreach (MonoBehaviour behaviour in obj.components.OfType<MonoBehaviour>().Where(b => b.awoken))
                Send(behaviour, "OnDestroy");
            obj.transform.parent?.children.Remove(obj.transform);
            obj.destroyed = true;
            foreach (Component component in obj.components)
                component.destroyed = true;
            objects.Remove(obj);
        }

        private static bool Live(MonoBehaviour behaviour)
        {
            return !behaviour.destroyed && behaviour.gameObject.activeInHierarchy;
        }

        internal static void Schedule(MonoBehaviour owner, string method, float delay, float repeat)
        {
            invokes.Add(new Scheduled { owner = owner, method = method, due = now + delay, repeat = repeat });
        }

        private static void RunInvokes()
        {
            invokes.RemoveAll(i => i.owner.destroyed);
            foreach (Scheduled invoke in invokes.ToList())
            {
                if (invoke.due > now + 1e-6)
                    continue;
                if (invoke.repeat > 0f)
                    invoke.due += invoke.repeat;
                else
                    invokes.Remove(invoke);
                Send(invoke.owner, invoke.method);
            }
        }

        internal static void Advance(Coroutine coroutine)
        {
            coroutines.Remove(coroutine);
            try
            {
                if (coroutine.stopped || !coroutine.routine.MoveNext())
                    return;
            }
            catch (Exception e)
            {
                Debug.LogError(e.ToString());
                return;
            }
            coroutine.resumeFrame = frameCount + 1;
            coroutine.resumeAt = coroutine.routine.Current is WaitForSeconds wait ? now + wait.seconds : now;
            coroutines.Add(coroutine);
        }

        private static void RunCoroutines()
        {
            foreach (Coroutine coroutine in coroutines.ToList())
            {
                if (coroutine.stopped || !Live(coroutine.owner))
                    coroutines.Remove(coroutine);
                else if (frameCount >= coroutine.resumeFrame && now + 1e-6 >= coroutine.resumeAt)
                    Advance(coroutine);
            }
        }

        internal static void Send(MonoBehaviour behaviour, string name)
        {
            MethodInfo method = FindMethod(behaviour.GetType(), name);
            if (method == null)
                return;
            try
            {
                method.Invoke(behaviour, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogError(e.InnerException.ToString());
            }
        }

        internal static MethodInfo FindMethod(Type type, string name)
        {
            if (methods.TryGetValue((type, name), out MethodInfo found))
                return found;
            for (Type t = type; found == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                found = t.GetMethods(AllInstance).FirstOrDefault(m => m.Name == name && m.GetParameters().Length == 0);
            methods[(type, name)] = found;
            return found;
        }

        internal static GameObject Instantiate(GameObject original, Transform parent)
        {
            Dictionary<Object, Object> copies = new Dictionary<Object, Object>();
            GameObject clone = CloneHierarchy(original, copies);
            clone.name = original.name + "(Clone)";
            clone.transform.parent = parent;
            parent?.children.Add(clone.transform);
            foreach (KeyValuePair<Object, Object> pair in copies.Where(p => p.Key is Component && !(p.Key is Transform)).ToList())
                CopyFields((Component)pair.Key, (Component)pair.Value, copies);
            AwakeHierarchy(clone);
            return clone;
        }

        private static GameObject CloneHierarchy(GameObject original, Dictionary<Object, Object> copies)
        {
            Type[] rect = original.transform is RectTransform ? new[] { typeof(RectTransform) } : Array.Empty<Type>();
            GameObject clone = new GameObject(original.name, rect);
            clone.SetActiveQuietly(original.activeSelf);
            clone.transform.localPosition = original.transform.localPosition;
            clone.transform.scale = original.transform.scale;
            copies[original] = clone;
            copies[original.transform] = clone.transform;
            foreach (Component component in original.components.Skip(1))
            {
                Component copy = (Component)Activator.CreateInstance(component.GetType());
                clone.Attach(copy);
                copies[component] = copy;
            }
            foreach (Transform child in original.transform.children)
            {
                GameObject childClone = CloneHierarchy(child.gameObject, copies);
                childClone.transform.parent = clone.transform;
                clone.transform.children.Add(childClone.transform);
            }
            return clone;
        }

        // Copies what Unity serializes: the fields of the engine's own components, and the public or
        // [SerializeField] fields of the game's; lists and arrays into new ones; references into the
        // original's hierarchy point at their copies. Listeners added at run time are not copied.
        private static void CopyFields(Component from, Component to, Dictionary<Object, Object> copies)
        {
            for (Type type = from.GetType(); type != typeof(MonoBehaviour) && type != typeof(Behaviour) && type != typeof(Component); type = type.BaseType)
            {
                bool engineType = type.Assembly == typeof(Engine).Assembly;
                foreach (FieldInfo field in type.GetFields(AllInstance))
                {
                    // Skipping every UnityEvent field leaves the clone's events as its constructor
                    // made them, so persistent listeners are lost as well, whereas Unity's
                    // Instantiate copies the persistent listeners of a serialized UnityEvent.
                    if (field.Attributes.HasFlag(FieldAttributes.NotSerialized) || field.IsInitOnly || typeof(UnityEvent).IsAssignableFrom(field.FieldType))
                        continue;
                    if (!engineType && !field.IsPublic && field.GetCustomAttribute<SerializeField>() == null)
                        continue;
                    field.SetValue(to, CopyValue(field.GetValue(from), copies));
                }
            }
        }

        private static object CopyValue(object value, Dictionary<Object, Object> copies)
        {
            if (value is Object obj)
                return copies.TryGetValue(obj, out Object copy) ? copy : obj;
            if (value is Array array)
            {
                Array newArray = Array.CreateInstance(array.GetType().GetElementType(), array.Length);
                for (int i = 0; i < array.Length; i++)
                    newArray.SetValue(CopyValue(array.GetValue(i), copies), i);
                return newArray;
            }
            if (value is IList list && value.GetType().IsGenericType)
            {
                IList newList = (IList)Activator.CreateInstance(value.GetType());
                foreach (object item in list)
                    newList.Add(CopyValue(item, copies));
                return newList;
            }
            // Any other reference, such as an instance of a [Serializable] class, is shared
            // between original and clone, whereas Unity serializes such a field and gives the
            // clone its own copy.
            return value;
        }
    }
}
