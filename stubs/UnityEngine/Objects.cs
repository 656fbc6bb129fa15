// Stand-in for Unity's object model (UnityEngine.CoreModule): Object, GameObject, Component,
// Behaviour, MonoBehaviour, ScriptableObject and Transform, with Instantiate cloning a whole
// hierarchy, Destroy, and Unity's messages called by reflection. Frame.Step drives the frames.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { HideAndDontSave = 61 }

    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
    }

    public class Object
    {
        private static int _nextId;
        internal static readonly List<Object> Live = new();
        private int _id;
        internal bool Destroyed;
        internal float DestroyAt = -1f;

        public Object()
        {
            _id = ++_nextId;
            Live.Add(this);
        }

        public string name { get; set; } = string.Empty;
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => _id;
        public override string ToString() => $"{name} ({GetType().Name})";

        private static bool IsNull(Object o) => o is null || o.Destroyed;
        public static bool operator ==(Object a, Object b) => IsNull(a) ? IsNull(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other is null && IsNull(this);
        public override int GetHashCode() => _id;

        internal Object CloneShallow()
        {
            var clone = (Object)MemberwiseClone();
            clone._id = ++_nextId;
            clone.Destroyed = false;
            clone.DestroyAt = -1f;
            clone.name = name + "(Clone)";
            Live.Add(clone);
            return clone;
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Cloner.Clone(original, null, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Cloner.Clone(original, parent, null, null);
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation) =>
            (GameObject)Cloner.Clone(original, null, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object =>
            (T)Cloner.Clone(original, parent, position, rotation);

        public static void Destroy(Object obj) => Destroy(obj, 0f);

        /// <summary>Destroyed at the end of the frame, or after t seconds of game time.</summary>
        public static void Destroy(Object obj, float t)
        {
            if (IsNull(obj)) return;
            obj.DestroyAt = Time.time + Mathf.Max(0f, t);
            Frame.PendingDestroys.Add(obj);
        }

        public static void DestroyImmediate(Object obj) => Frame.DestroyNow(obj);
        /// <summary>Scenes are never unloaded here, so every object already outlives its scene.</summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static T[] FindObjectsOfType<T>() where T : Object =>
            Live.OfType<T>().Where(o => !o.Destroyed && InScene(o)).ToArray();

        private static bool InScene(Object o) => o switch
        {
            GameObject go => !go.IsAsset && go.activeInHierarchy,
            Component c => !c.gameObject.IsAsset && c.gameObject.activeInHierarchy,
            _ => false
        };
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Unlike Unity, the stub needs a public parameterless constructor and sends no Awake or
        /// OnEnable to the new instance.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new();
        private bool _activeSelf = true;
        internal bool IsAsset;
        /// <summary>Stand-in only: part of a joined peer's replica, which lives on that peer's machine, outside this scene's physics.</summary>
        public bool OnJoinedPeer { get; set; }

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            Components.Add(new Transform { GameObjectRef = this });
        }

        public Transform transform => (Transform)Components[0];
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool CompareTag(string t) => tag == t;
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            bool wasActive = activeInHierarchy;
            _activeSelf = value;
            bool nowActive = activeInHierarchy;
            if (IsAsset || wasActive == nowActive) return;
            foreach (var go in transform.SelfAndDescendants().Select(t => t.gameObject).ToList())
            {
                if (nowActive && !go.activeInHierarchy) continue;
                if (nowActive) Messages.Activate(go);
                else foreach (var b in go.Components.OfType<Behaviour>().Where(b => b.enabled).ToList()) Messages.Send(b, "OnDisable");
            }
        }

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.GameObjectRef = this;
            Components.Add(c);
            if (!IsAsset && activeInHierarchy) Messages.AwakeAndEnable(c);
            return c;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public T GetComponent<T>() => transform.GetComponent<T>();
        public Component GetComponent(Type type) => transform.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => transform.TryGetComponent(out component);
        public T GetComponentInChildren<T>(bool includeInactive = false) => transform.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transform.GetComponentsInChildren<T>(includeInactive);
        /// <summary>
        /// Matches on the name alone, so a hierarchy path with '/' finds nothing here, while
        /// Unity's GameObject.Find accepts such paths.
        /// </summary>
        public static GameObject Find(string name) =>
            Live.OfType<GameObject>().FirstOrDefault(g => !g.Destroyed && !g.IsAsset && g.name == name && g.activeInHierarchy);
    }

    public class Component : Object
    {
        internal GameObject GameObjectRef;
        public GameObject gameObject => GameObjectRef;
        public Transform transform => GameObjectRef?.transform;
        public new string name { get => GameObjectRef?.name ?? base.name; set { if (GameObjectRef != null) GameObjectRef.name = value; else base.name = value; } }
        public bool CompareTag(string t) => gameObject.CompareTag(t);

        private static bool IsLive(Component c) => c is not null && !c.Destroyed;

        public Component GetComponent(Type type) => gameObject.Components.FirstOrDefault(c => IsLive(c) && type.IsInstanceOfType(c));
        public T GetComponent<T>() => gameObject.Components.Where(IsLive).OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => gameObject.Components.Where(IsLive).OfType<T>().ToArray();

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
            transform.SelfAndDescendants()
                .Where(t => includeInactive || t.gameObject.activeInHierarchy)
                .SelectMany(t => t.gameObject.Components.Where(IsLive).OfType<T>())
                .ToArray();

        /// <summary>
        /// Walks up through inactive parents as well; Unity's GetComponentInParent skips inactive
        /// GameObjects unless told to include them.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                var c = t.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;
        internal bool AwakeDone;

        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (gameObject == null || gameObject.IsAsset || !gameObject.activeInHierarchy) return;
                if (value) Messages.AwakeAndEnable(this);
                else Messages.Send(this, "OnDisable");
            }
        }
    }

    public class Coroutine
    {
        internal readonly IEnumerator Routine;
        internal readonly MonoBehaviour Owner;
        internal bool Done;
        internal Coroutine Waiting;
        internal float WaitUntil;
        internal Func<bool> Condition;
        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { Owner = owner; Routine = routine; }
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float Seconds;
        public WaitForSeconds(float seconds) { Seconds = seconds; }
    }

    public sealed class WaitUntil : YieldInstruction
    {
        internal readonly Func<bool> Predicate;
        public WaitUntil(Func<bool> predicate) { Predicate = predicate; }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool Started;

        /// <summary>
        /// Starts the routine even when the GameObject is inactive, whereas Unity logs an error and
        /// starts nothing in that case.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var co = new Coroutine(this, routine);
            Frame.Coroutines.Add(co);
            Frame.Advance(co);
            return co;
        }
    }

    public class Transform : Component
    {
        private Transform _parent;
        internal readonly List<Transform> Children = new();
        private Vector3 _localPosition;
        private Quaternion _localRotation = Quaternion.identity;
        private Vector3 _localScale = Vector3.one;

        public Transform parent { get => _parent; set => SetParent(value, true); }
        public int childCount => Children.Count;
        public Transform GetChild(int index) => Children[index];

        public void SetParent(Transform p) => SetParent(p, true);

        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 pos = position;
            Quaternion rot = rotation;
            Vector3 scale = lossyScale;
            _parent?.Children.Remove(this);
            _parent = p;
            p?.Children.Add(this);
            if (!worldPositionStays) return;
            position = pos;
            rotation = rot;
            Vector3 ps = p != null ? p.lossyScale : Vector3.one;
            _localScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
        }

        private static float Div(float a, float b) => Mathf.Abs(b) < 1E-8f ? a : a / b;

        public Vector3 localPosition { get => _localPosition; set => _localPosition = value; }
        public Quaternion localRotation { get => _localRotation; set => _localRotation = value.normalized; }
        public Vector3 localScale { get => _localScale; set => _localScale = value; }
        public Vector3 localEulerAngles { get => _localRotation.eulerAngles; set => _localRotation = Quaternion.Euler(value); }

        public Vector3 position
        {
            get => _parent == null ? _localPosition : _parent.TransformPoint(_localPosition);
            set => _localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => _parent == null ? _localRotation : _parent.rotation * _localRotation;
            set => _localRotation = (_parent == null ? value : Quaternion.Inverse(_parent.rotation) * value).normalized;
        }

        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 lossyScale => _parent == null ? _localScale : Vector3.Scale(_parent.lossyScale, _localScale);
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Matrix4x4 localToWorldMatrix => Matrix4x4.TRS(position, rotation, lossyScale);

        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
        public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 local = Quaternion.Inverse(rotation) * (p - position);
            Vector3 s = lossyScale;
            return new Vector3(Div(local.x, s.x), Div(local.y, s.y), Div(local.z, s.z));
        }

        public void LookAt(Vector3 target) { Vector3 d = target - position; if (d.sqrMagnitude > 1E-10f) rotation = Quaternion.LookRotation(d); }
        public void Rotate(float x, float y, float z, Space relativeTo) => Rotate(new Vector3(x, y, z), relativeTo);

        public void Rotate(Vector3 eulers, Space relativeTo = Space.Self)
        {
            Quaternion q = Quaternion.Euler(eulers);
            if (relativeTo == Space.Self) localRotation = _localRotation * q;
            else rotation = q * rotation;
        }

        public bool IsChildOf(Transform p)
        {
            for (Transform t = this; t != null; t = t._parent)
                if (t == p) return true;
            return false;
        }

        /// <summary>A direct child by name, or a path of names separated by '/'.</summary>
        public Transform Find(string n)
        {
            Transform current = this;
            foreach (string part in n.Split('/'))
            {
                current = current.Children.FirstOrDefault(c => c.name == part);
                if (current == null) return null;
            }
            return current;
        }

        internal IEnumerable<Transform> SelfAndDescendants()
        {
            yield return this;
            foreach (var child in Children.ToList())
                foreach (var t in child.SelfAndDescendants())
                    yield return t;
        }
    }

    public enum Space { World, Self }

    /// <summary>Unity's messages, found by name on the component's type and called by reflection.</summary>
    internal static class Messages
    {
        private static readonly Dictionary<(Type, string), MethodInfo> Cache = new();

        /// <summary>The message with no argument, or (OnTriggerStay) the one taking the collider it is sent.</summary>
        private static MethodInfo Find(Type type, string message, Type[] parameters)
        {
            if (Cache.TryGetValue((type, message), out var m)) return m;
            for (Type t = type; t != null && m == null; t = t.BaseType)
                m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, parameters, null);
            return Cache[(type, message)] = m;
        }

        internal static void Send(Component c, string message, Collider other = null)
        {
            var m = Find(c.GetType(), message, other == null ? Type.EmptyTypes : new[] { typeof(Collider) });
            if (m == null) return;
            try { m.Invoke(c, other == null ? null : new object[] { other }); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }

        internal static void AwakeAndEnable(Component c)
        {
            if (c is not Behaviour b || c.Destroyed) return;
            if (!b.AwakeDone) { b.AwakeDone = true; Send(c, "Awake"); }
            if (b.enabled && !c.Destroyed) Send(c, "OnEnable");
        }

        internal static void Activate(GameObject go)
        {
            foreach (var c in go.Components.ToList()) AwakeAndEnable(c);
        }
    }

}
