// Stand-in for the Unity engine's object model (UnityEngine): objects, components, the scene and
// its fixed steps, coroutines and time. Plain, but it runs the lifecycle the plug-in relies on.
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
        string objectName;
        public virtual string name { get => objectName; set => objectName = value; }
        /// <summary>
        /// Only the bool conversion knows about destruction. Unity also overloads == so that a
        /// destroyed object equals null, while here == compares references.
        /// </summary>
        public static implicit operator bool(Object o) => o is not null && !o.destroyed;
        public override string ToString() => name;

        /// <summary>
        /// Destruction is immediate here, with OnDestroy sent at once. Unity's Destroy waits until
        /// the end of the current frame.
        /// </summary>
        public static void Destroy(Object o) => World.Destroy(o);
        public static void DestroyImmediate(Object o) => World.Destroy(o);
        public static void DontDestroyOnLoad(Object o) { }
        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            World.Instantiate(original, null, go => { go.transform.position = position; go.transform.rotation = rotation; });
        public static T Instantiate<T>(T original, Transform parent) where T : Object =>
            World.Instantiate(original, parent, null);
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new();
        internal bool activeSelf = true;
        public int layer;
        public Transform transform { get; }

        public GameObject(string name = null)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            components.Add(transform);
            World.roots.Add(this);
        }

        public bool activeInHierarchy => activeSelf && (!transform.parent || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            activeSelf = value;
            // Only Awake is sent on activation. Unity also sends OnEnable, and OnDisable on
            // deactivation, and neither exists here.
            if (activeInHierarchy) World.Wake(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            if (activeInHierarchy) World.Awake(c);
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
            transform.Walk().Where(t => includeInactive || t.gameObject.activeInHierarchy)
                .SelectMany(t => t.gameObject.components.OfType<T>()).ToArray();
        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>().FirstOrDefault();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
    }

    public sealed class Transform : Component
    {
        internal Transform parentTransform;
        internal List<Transform> children = new();
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent => parentTransform;
        internal IEnumerable<Transform> Walk() => new[] { this }.Concat(children.SelectMany(c => c.Walk()));

        public Vector3 position
        {
            get => parent ? parent.TransformPoint(localPosition) : localPosition;
            set => localPosition = parent ? parent.InverseTransformPoint(value) : value;
        }
        public Quaternion rotation
        {
            get => parent ? parent.rotation * localRotation : localRotation;
            set => localRotation = parent ? Quaternion.Inverse(parent.rotation) * value : value;
        }
        public Vector3 forward => rotation * Vector3.forward;

        public Vector3 TransformPoint(Vector3 point)
        {
            var p = localPosition + localRotation * Vector3.Scale(localScale, point);
            return parent ? parent.TransformPoint(p) : p;
        }
        public Vector3 InverseTransformPoint(Vector3 point)
        {
            var p = Quaternion.Inverse(localRotation) * ((parent ? parent.InverseTransformPoint(point) : point) - localPosition);
            return new Vector3(Divide(p.x, localScale.x), Divide(p.y, localScale.y), Divide(p.z, localScale.z));
        }
        static float Divide(float a, float b) => b == 0f ? 0f : a / b;

        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            var (p, r) = (position, rotation);
            if (parent) parent.children.Remove(this); else World.roots.Remove(gameObject);
            parentTransform = newParent;
            if (newParent) newParent.children.Add(this); else World.roots.Add(gameObject);
            if (worldPositionStays) { position = p; rotation = r; }
        }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public sealed class Coroutine
    {
        internal readonly Stack<IEnumerator> stack = new();
        internal MonoBehaviour owner;
        internal object waiting;
        internal float resumeAt;
    }

    public class MonoBehaviour : Behaviour
    {
        /// <summary>
        /// The coroutine starts even on an inactive object, where Unity refuses to start one.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var c = new Coroutine { owner = this };
            c.stack.Push(routine);
            World.coroutines.Add(c);
            World.Advance(c);
            return c;
        }
        public void StopAllCoroutines() => World.coroutines.RemoveAll(c => c.owner == this);
    }

    public sealed class WaitForFixedUpdate { }
    public sealed class WaitForSeconds
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) => this.seconds = seconds;
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float fixedTime { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
    }

    /// <summary>The scene: live objects, their lifecycle messages, coroutines and the fixed step.</summary>
    internal static class World
    {
        internal static readonly List<GameObject> roots = new();
        internal static readonly List<Coroutine> coroutines = new();
        static readonly HashSet<Component> awake = new(), started = new();
        static readonly Dictionary<(Type, string), MethodInfo> messages = new();

        internal static IEnumerable<GameObject> Objects => roots.ToList().SelectMany(g => g.transform.Walk()).Select(t => t.gameObject);
        internal static IEnumerable<T> Active<T>() =>
            Objects.Where(g => g.activeInHierarchy).SelectMany(g => g.components.OfType<T>().ToList());

        static void Send(Component c, string message)
        {
            var type = c.GetType();
            if (!messages.TryGetValue((type, message), out var method))
            {
                for (var t = type; t != null && method == null; t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[(type, message)] = method;
            }
            method?.Invoke(c, null);
        }

        internal static void Awake(Component c)
        {
            if (awake.Add(c)) Send(c, "Awake");
        }
        internal static void Wake(GameObject go)
        {
            foreach (var t in go.transform.Walk().ToList())
                if (t.gameObject.activeInHierarchy) foreach (var c in t.gameObject.components.ToList()) Awake(c);
        }

        internal static void Destroy(Object o)
        {
            // Destroying a Transform is silently skipped, while Unity refuses with an error.
            if (!o || o is Transform) return;
            o.destroyed = true;
            if (o is GameObject go)
            {
                foreach (var child in go.transform.children.ToList()) Destroy(child.gameObject);
                // Every component hears OnDestroy while its siblings are still attached.
                var components = go.components.ToList();
                foreach (var c in components) c.destroyed = true;
                foreach (var c in components) Detach(c);
                go.components.Clear();
                if (go.transform.parent) go.transform.parent.children.Remove(go.transform); else roots.Remove(go);
            }
            else if (o is Component c)
            {
                Detach(c);
                c.gameObject.components.Remove(c);
            }
        }

        static void Detach(Component c)
        {
            coroutines.RemoveAll(r => r.owner == c);
            if (awake.Remove(c)) Send(c, "OnDestroy");
            started.Remove(c);
        }

        internal static T Instantiate<T>(T original, Transform parent, Action<GameObject> place) where T : Object
        {
            var source = original as GameObject ?? (original as Component)?.gameObject ?? throw new ArgumentException("Only scene objects can be instantiated.");
            var map = new Dictionary<object, object>();
            var copy = CopyHierarchy(source.transform, map);
            foreach (var pair in map.Where(p => p.Key is Component && p.Key is not Transform)) CopyFields(pair.Key, pair.Value, map);
            copy.SetParent(parent, false);
            place?.Invoke(copy.gameObject);
            if (copy.gameObject.activeInHierarchy) Wake(copy.gameObject);
            return (T)map[original];
        }

        static Transform CopyHierarchy(Transform source, Dictionary<object, object> map)
        {
            var go = new GameObject(source.gameObject.name) { activeSelf = source.gameObject.activeSelf, layer = source.gameObject.layer };
            roots.Remove(go);
            map[source.gameObject] = go;
            map[source] = go.transform;
            (go.transform.localPosition, go.transform.localRotation, go.transform.localScale) = (source.localPosition, source.localRotation, source.localScale);
            foreach (var c in source.gameObject.components.Where(c => c is not Transform))
            {
                var n = (Component)Activator.CreateInstance(c.GetType(), true);
                n.gameObject = go;
                go.components.Add(n);
                map[c] = n;
            }
            foreach (var child in source.children)
            {
                var t = CopyHierarchy(child, map);
                t.parentTransform = go.transform;
                go.transform.children.Add(t);
            }
            return go.transform;
        }

        /// <summary>Serialized fields are copied; references inside the copied hierarchy point at the copies.</summary>
        static void CopyFields(object from, object to, Dictionary<object, object> map)
        {
            for (var t = from.GetType(); t != typeof(Component); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsNotSerialized && Copyable(f.FieldType)) f.SetValue(to, CopyValue(f.GetValue(from), map));
        }
        static bool Copyable(Type t) => t.IsValueType || t == typeof(string) || typeof(Object).IsAssignableFrom(t) || t.IsArray ||
            (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>));
        static object CopyValue(object value, Dictionary<object, object> map)
        {
            switch (value)
            {
                case Object o: return map.TryGetValue(o, out var mapped) ? mapped : o;
                case Array a:
                    var array = (Array)a.Clone();
                    for (var i = 0; i < a.Length; i++) array.SetValue(CopyValue(a.GetValue(i), map), i);
                    return array;
                case IList list when value.GetType().IsGenericType:
                    var copy = (IList)Activator.CreateInstance(value.GetType());
                    foreach (var item in list) copy.Add(CopyValue(item, map));
                    return copy;
                default: return value;
            }
        }

        /// <summary>Runs a coroutine until it yields something to wait for, or ends.</summary>
        internal static void Advance(Coroutine c)
        {
            while (c.stack.Count > 0)
            {
                if (!c.owner || !coroutines.Contains(c)) return;
                var top = c.stack.Peek();
                if (!top.MoveNext()) { c.stack.Pop(); continue; }
                switch (top.Current)
                {
                    case IEnumerator nested: c.stack.Push(nested); continue;
                    case WaitForSeconds wait: c.waiting = wait; c.resumeAt = Time.time + wait.seconds; return;
                    default: c.waiting = top.Current; return;
                }
            }
            coroutines.Remove(c);
        }

        internal static void Step()
        {
            Time.fixedTime += Time.fixedDeltaTime;
            // There is one frame per fixed step, so time matches fixedTime and LateUpdate runs
            // every step. Update is never sent.
            Time.time = Time.fixedTime;
            Time.deltaTime = Time.fixedDeltaTime;
            foreach (var b in Active<MonoBehaviour>().Where(b => b.enabled && awake.Contains(b)).ToList())
                if (b && started.Add(b)) Send(b, "Start");
            foreach (var b in Active<MonoBehaviour>().Where(b => b.enabled).ToList())
                if (b) Send(b, "FixedUpdate");
            // Every yielded value except WaitForSeconds, null and WaitForFixedUpdate alike,
            // resumes on the next step after FixedUpdate. Unity resumes null after Update.
            foreach (var c in coroutines.ToList())
                if (c.waiting is not WaitForSeconds || Time.time >= c.resumeAt) Advance(c);
            foreach (var b in Active<MonoBehaviour>().Where(b => b.enabled).ToList())
                if (b) Send(b, "LateUpdate");
        }

        internal static void Reset()
        {
            foreach (var go in roots.ToList()) Destroy(go);
            roots.Clear();
            coroutines.Clear();
            awake.Clear();
            started.Clear();
            Time.time = Time.fixedTime = Time.deltaTime = 0f;
        }
    }
}
