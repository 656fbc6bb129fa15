// Stand-in for Unity's player loop, Time, Debug and Resources (UnityEngine.CoreModule). The host's
// part (the example start, the tests) calls Frame.Step to run one frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
    }

    /// <summary>Engine components that do per-frame work of their own (agents, audio).</summary>
    internal interface IEngineTick
    {
        void Tick(float deltaTime);
    }

    /// <summary>The stand-in's frame loop: the host steps frames; Unity's messages follow its order.</summary>
    public static class Frame
    {
        internal static readonly List<Object> PendingDestroys = new();
        internal static readonly List<Coroutine> Coroutines = new();

        /// <summary>Runs one frame of deltaTime seconds: Start, trigger stays, Update, engine work, coroutines, LateUpdate, destroys.</summary>
        public static void Step(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            foreach (var b in Running())
                if (!b.Started && IsRunning(b)) { b.Started = true; Messages.Send(b, "Start"); }
            SendTriggerStays();
            foreach (var b in Running())
                if (b.Started && IsRunning(b)) Messages.Send(b, "Update");
            foreach (var c in Object.Live.OfType<Component>().Where(c => c is IEngineTick && InScene(c)).ToList())
                if (!c.Destroyed) ((IEngineTick)c).Tick(deltaTime);
            foreach (var co in Coroutines.ToList()) Advance(co);
            Coroutines.RemoveAll(c => c.Done);
            foreach (var b in Running())
                if (b.Started && IsRunning(b)) Messages.Send(b, "LateUpdate");
            foreach (var o in PendingDestroys.Where(o => o.DestroyAt <= Time.time + 1E-5f).ToList())
            {
                PendingDestroys.Remove(o);
                DestroyNow(o);
            }
        }

        /// <summary>Runs frames of deltaTime until seconds of game time have passed.</summary>
        public static void Run(float seconds, float deltaTime = 0.02f)
        {
            for (float t = 0f; t < seconds - 1E-6f; t += deltaTime) Step(deltaTime);
        }

        /// <summary>Destroys every object and restarts the clock, for a new scene.</summary>
        public static void Reset()
        {
            foreach (var o in Object.Live.ToList()) DestroyNow(o);
            Object.Live.Clear();
            PendingDestroys.Clear();
            Coroutines.Clear();
            Time.time = 0f;
            Time.deltaTime = 0f;
        }

        /// <summary>Each enabled trigger collider's scripts (disabled ones too, as in Unity) get OnTriggerStay(other) for every
        /// enabled collider on another object overlapping its box.</summary>
        private static void SendTriggerStays()
        {
            // Pairs are tested here only on their bounding boxes, once a frame, with no Rigidbody
            // needed, and only the trigger's own scripts are told. Unity tests the colliders' real
            // shapes, needs a Rigidbody on one of the two, and runs the check in the fixed-step
            // physics update, which may run none, one or several times a frame. Unity also sends
            // OnTriggerStay to the scripts on the other collider's object.
            var colliders = Object.Live.OfType<Collider>().Where(c => !c.Destroyed && c.enabled && InScene(c)).ToList();
            foreach (var trigger in colliders.Where(c => c.isTrigger))
                foreach (var other in colliders)
                {
                    if (other.gameObject == trigger.gameObject || trigger.Destroyed || !trigger.enabled || other.Destroyed || !other.enabled ||
                        !trigger.bounds.Intersects(other.bounds)) continue;
                    foreach (var b in trigger.GetComponents<MonoBehaviour>())
                        if (!b.Destroyed) Messages.Send(b, "OnTriggerStay", other);
                }
        }

        private static List<MonoBehaviour> Running() =>
            Object.Live.OfType<MonoBehaviour>().Where(IsRunning).ToList();

        private static bool IsRunning(MonoBehaviour b) => !b.Destroyed && b.enabled && InScene(b);
        private static bool InScene(Component c) => c.gameObject != null && !c.gameObject.IsAsset && c.gameObject.activeInHierarchy;

        internal static void Advance(Coroutine co)
        {
            while (!co.Done)
            {
                if (co.Owner.Destroyed || !co.Owner.gameObject.activeInHierarchy) { co.Done = true; return; }
                if (co.Waiting != null && !co.Waiting.Done) return;
                if (co.WaitUntil > Time.time + 1E-5f) return;
                if (co.Condition != null && !co.Condition()) return;
                co.Waiting = null;
                co.Condition = null;
                co.WaitUntil = 0f;
                bool more;
                try { more = co.Routine.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); more = false; }
                if (!more) { co.Done = true; return; }
                switch (co.Routine.Current)
                {
                    case WaitForSeconds w: co.WaitUntil = Time.time + w.Seconds; return;
                    case WaitUntil u: co.Condition = u.Predicate; break;
                    case Coroutine c: co.Waiting = c; break;
                    case IEnumerator nested: co.Waiting = co.Owner.StartCoroutine(nested); break;
                    default: return;
                }
            }
        }

        internal static void DestroyNow(Object o)
        {
            if (o is null || o.Destroyed) return;
            switch (o)
            {
                case GameObject go:
                    foreach (var t in go.transform.SelfAndDescendants().Reverse().ToList())
                    {
                        foreach (var c in t.gameObject.Components.ToList()) DestroyComponent(c);
                        t.gameObject.Destroyed = true;
                        Object.Live.Remove(t.gameObject);
                    }
                    go.transform.parent?.Children.Remove(go.transform);
                    break;
                case Transform:
                    DestroyNow(((Component)o).gameObject);
                    break;
                case Component c:
                    DestroyComponent(c);
                    c.gameObject?.Components.Remove(c);
                    break;
                default:
                    o.Destroyed = true;
                    Object.Live.Remove(o);
                    break;
            }
        }

        private static void DestroyComponent(Component c)
        {
            if (c.Destroyed) return;
            bool inScene = c.gameObject != null && !c.gameObject.IsAsset;
            if (inScene && c is Behaviour b && b.AwakeDone)
            {
                if (b.enabled && c.gameObject.activeInHierarchy) Messages.Send(c, "OnDisable");
                Messages.Send(c, "OnDestroy");
            }
            c.Destroyed = true;
            Object.Live.Remove(c);
        }
    }

    /// <summary>Clones objects as Instantiate does: a GameObject with its whole hierarchy, references
    /// inside it pointed at the clones. Script fields are copied as Unity serializes them (public or
    /// [SerializeField]); engine components keep all their state.</summary>
    internal static class Cloner
    {
        private static readonly HashSet<string> Bookkeeping = new()
        {
            "_id", "Destroyed", "DestroyAt", "GameObjectRef", "AwakeDone", "Started", "<name>k__BackingField"
        };

        internal static Object Clone(Object original, Transform parent, Vector3? position, Quaternion? rotation)
        {
            GameObject rootSource = original switch { GameObject g => g, Component c => c.gameObject, _ => null };
            if (rootSource == null) return original.CloneShallow();
            var map = new Dictionary<Object, Object>();
            GameObject root = CloneHierarchy(rootSource.transform, map);
            root.name = rootSource.name + "(Clone)";
            foreach (var pair in map)
                if (pair.Key is Component src && src is not Transform)
                    CopyFields(src, (Component)pair.Value, map);
            Transform rt = root.transform;
            if (parent != null) rt.SetParent(parent, false);
            if (position.HasValue) rt.position = position.Value;
            if (rotation.HasValue) rt.rotation = rotation.Value;
            if (root.activeInHierarchy)
                foreach (var t in rt.SelfAndDescendants().ToList())
                    if (t.gameObject.activeInHierarchy) Messages.Activate(t.gameObject);
            return map[original];
        }

        private static GameObject CloneHierarchy(Transform source, Dictionary<Object, Object> map)
        {
            GameObject src = source.gameObject;
            var go = new GameObject(src.name) { layer = src.layer, tag = src.tag, hideFlags = src.hideFlags };
            if (!src.activeSelf) go.SetActive(false);
            map[src] = go;
            map[source] = go.transform;
            go.transform.localPosition = source.localPosition;
            go.transform.localRotation = source.localRotation;
            go.transform.localScale = source.localScale;
            foreach (var c in src.Components.Where(c => c is not Transform && !c.Destroyed))
            {
                var clone = (Component)Activator.CreateInstance(c.GetType(), true);
                clone.GameObjectRef = go;
                go.Components.Add(clone);
                map[c] = clone;
            }
            foreach (var child in source.Children)
                CloneHierarchy(child, map).transform.SetParent(go.transform, false);
            return go;
        }

        private static void CopyFields(object src, object dst, Dictionary<Object, Object> map)
        {
            for (Type t = src.GetType(); t != null && t != typeof(object); t = t.BaseType)
            {
                bool engine = IsEngine(t);
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (Bookkeeping.Contains(f.Name) || f.IsNotSerialized || f.IsInitOnly) continue;
                    if (!engine && (!(f.IsPublic || f.IsDefined(typeof(SerializeField))) || !Serialized(f.FieldType))) continue;
                    f.SetValue(dst, CopyValue(f.GetValue(src), map));
                }
            }
        }

        /// <summary>What Unity keeps of a script's field: primitives, enums, strings, structs, Unity
        /// objects, [Serializable] classes, and arrays or lists of these.</summary>
        private static bool Serialized(Type t)
        {
            if (t.IsArray) return Serialized(t.GetElementType());
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return Serialized(t.GetGenericArguments()[0]);
            // Every value type passes here, so fields of any struct are copied, and arrays or
            // lists nested in arrays or lists pass too. Unity keeps only its own structs and ones
            // marked [Serializable], and it does not serialize nested collections. A clone in
            // Unity leaves such fields at their defaults.
            return t.IsValueType || t == typeof(string) || typeof(Object).IsAssignableFrom(t) ||
                   (t.IsClass && t.IsDefined(typeof(SerializableAttribute), false) && !typeof(Delegate).IsAssignableFrom(t));
        }

        private static bool IsEngine(Type t)
        {
            string asm = t.Assembly.GetName().Name;
            return asm == "UnityEngine" || asm == "Unity.Netcode.Runtime";
        }

        private static object CopyValue(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out var mapped) ? mapped : o;
                case string: return value;
                case Array array:
                    var copy = Array.CreateInstance(array.GetType().GetElementType(), array.Length);
                    for (int i = 0; i < array.Length; i++) copy.SetValue(CopyValue(array.GetValue(i), map), i);
                    return copy;
                case IList list when value.GetType().IsGenericType:
                    var newList = (IList)Activator.CreateInstance(value.GetType());
                    foreach (var item in list) newList.Add(CopyValue(item, map));
                    return newList;
            }
            Type type = value.GetType();
            if (type.IsValueType || type.IsSubclassOf(typeof(Delegate)) || !type.IsDefined(typeof(SerializableAttribute))) return value;
            var clone = Activator.CreateInstance(type, true);
            CopyFields(value, clone, map);
            return clone;
        }
    }

    public static class Debug
    {
        public static void LogError(object message) => Console.Error.WriteLine(message);
        public static void LogException(Exception exception) => Console.Error.WriteLine(exception);
    }

    public static class Resources
    {
        /// <summary>Every live object of the type, assets and inactive objects included.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().Where(o => !o.Destroyed).ToArray();
    }
}
