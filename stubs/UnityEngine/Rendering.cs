// Stand-in for Unity's rendering, lights, animation and particles (UnityEngine.CoreModule,
// AnimationModule, ParticleSystemModule): nothing is drawn; each keeps the state it was given.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        public Bounds bounds { get; set; }
    }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, int> Ids = new();
        public static int PropertyToID(string name) => Ids.TryGetValue(name, out int id) ? id : Ids[name] = Ids.Count + 1;
        public static Shader Find(string name) => new() { name = name };
    }

    public class Material : Object
    {
        private readonly Dictionary<int, object> _values = new();
        private Material() { }
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source) { shader = source.shader; name = source.name; foreach (var p in source._values) _values[p.Key] = p.Value; }
        public Shader shader { get; set; }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public bool HasProperty(string n) => _values.ContainsKey(Shader.PropertyToID(n));
        public bool HasProperty(int id) => _values.ContainsKey(id);
        public void SetColor(string n, Color c) => _values[Shader.PropertyToID(n)] = c;
        public void SetColor(int id, Color c) => _values[id] = c;
        public Color GetColor(string n) => GetColor(Shader.PropertyToID(n));
        public Color GetColor(int id) => _values.TryGetValue(id, out var v) && v is Color c ? c : default;
        public void SetFloat(string n, float f) => _values[Shader.PropertyToID(n)] = f;
        public void SetFloat(int id, float f) => _values[id] = f;
        public float GetFloat(string n) => GetFloat(Shader.PropertyToID(n));
        public float GetFloat(int id) => _values.TryGetValue(id, out var v) && v is float f ? f : 0f;
        public void EnableKeyword(string k) { }
        public void DisableKeyword(string k) { }
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<int, object> Values = new();
        public bool isEmpty => Values.Count == 0;
        public void Clear() => Values.Clear();
        public void SetColor(int id, Color c) => Values[id] = c;
        public void SetColor(string n, Color c) => Values[Shader.PropertyToID(n)] = c;
        public void SetFloat(int id, float f) => Values[id] = f;
        public void SetFloat(string n, float f) => Values[Shader.PropertyToID(n)] = f;
        public Color GetColor(int id) => Values.TryGetValue(id, out var v) && v is Color c ? c : default;
        public Color GetColor(string n) => GetColor(Shader.PropertyToID(n));
        public float GetFloat(int id) => Values.TryGetValue(id, out var v) && v is float f ? f : 0f;
        public float GetFloat(string n) => GetFloat(Shader.PropertyToID(n));
    }

    public class Renderer : Component
    {
        private readonly Dictionary<int, Dictionary<int, object>> _blocks = new();
        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
        public Material[] sharedMaterials { get; set; } = new Material[0];
        public Material sharedMaterial { get => sharedMaterials.FirstOrDefault(); set => sharedMaterials = new[] { value }; }
        public Material material { get => sharedMaterial; set => sharedMaterial = value; }
        public Material[] materials { get => sharedMaterials; set => sharedMaterials = value; }

        /// <summary>The box the mesh fills in local space; bounds is its world box.</summary>
        public Bounds localBounds { get; set; }

        public Matrix4x4 localToWorldMatrix => transform.localToWorldMatrix;

        public Bounds bounds
        {
            get
            {
                Bounds lb = localBounds;
                var b = new Bounds(transform.TransformPoint(lb.center), Vector3.zero);
                Vector3 e = lb.extents;
                for (int i = 0; i < 8; i++)
                    b.Encapsulate(transform.TransformPoint(lb.center + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
                return b;
            }
        }

        public void GetPropertyBlock(MaterialPropertyBlock block) => GetPropertyBlock(block, -1);

        public void GetPropertyBlock(MaterialPropertyBlock block, int materialIndex)
        {
            block.Values.Clear();
            if (_blocks.TryGetValue(materialIndex, out var values))
                foreach (var p in values) block.Values[p.Key] = p.Value;
        }

        public void SetPropertyBlock(MaterialPropertyBlock block) => SetPropertyBlock(block, -1);
        public void SetPropertyBlock(MaterialPropertyBlock block, int materialIndex) =>
            _blocks[materialIndex] = new Dictionary<int, object>(block.Values);
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        private Mesh _mesh;
        public Mesh sharedMesh { get => _mesh; set { _mesh = value; if (value != null) localBounds = value.bounds; } }
        public bool updateWhenOffscreen { get; set; }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }

    public enum LightType { Spot, Directional, Point, Area }

    public class Light : Behaviour
    {
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public Color color { get; set; } = Color.white;
        public LightType type { get; set; } = LightType.Point;
    }

    public class RuntimeAnimatorController : Object
    {
        public AnimationClip[] animationClips { get; set; } = new AnimationClip[0];
    }

    public class AnimationClip : Object
    {
        public float length { get; set; }
    }

    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }

    public class AnimatorControllerParameter
    {
        public string name { get; set; }
        public AnimatorControllerParameterType type { get; set; }
        public int nameHash => Animator.StringToHash(name);
    }

    public struct AnimatorStateInfo
    {
        public int shortNameHash;
        public float normalizedTime;
        public bool IsName(string n) => shortNameHash == Animator.StringToHash(n);
    }

    /// <summary>Keeps its parameters and the last state it was told to play.</summary>
    public class Animator : Behaviour
    {
        private static readonly Dictionary<int, string> Names = new();
        private readonly Dictionary<int, object> _values = new();
        private readonly HashSet<int> _triggers = new();
        public float speed { get; set; } = 1f;
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public AnimatorControllerParameter[] parameters { get; set; } = new AnimatorControllerParameter[0];
        public int PlayedState { get; private set; }
        public float PlayedTime { get; private set; }
        public List<string> TriggersSet { get; } = new();

        public static int StringToHash(string name)
        {
            unchecked
            {
                int h = (int)2166136261;
                foreach (char c in name) h = (h ^ c) * 16777619;
                Names[h] = name;
                return h;
            }
        }

        public void SetBool(int id, bool v) => _values[id] = v;
        public void SetBool(string n, bool v) => SetBool(StringToHash(n), v);
        public bool GetBool(int id) => _values.TryGetValue(id, out var v) && v is bool b && b;
        public bool GetBool(string n) => GetBool(StringToHash(n));
        public void SetFloat(int id, float v) => _values[id] = v;
        public void SetFloat(string n, float v) => SetFloat(StringToHash(n), v);
        public float GetFloat(int id) => _values.TryGetValue(id, out var v) && v is float f ? f : 0f;
        public float GetFloat(string n) => GetFloat(StringToHash(n));
        public void SetInteger(int id, int v) => _values[id] = v;
        public void SetInteger(string n, int v) => SetInteger(StringToHash(n), v);
        public int GetInteger(int id) => _values.TryGetValue(id, out var v) && v is int i ? i : 0;

        public void SetTrigger(int id)
        {
            _triggers.Add(id);
            TriggersSet.Add(Names.TryGetValue(id, out var n) ? n : id.ToString());
        }

        public void SetTrigger(string n) => SetTrigger(StringToHash(n));
        public void ResetTrigger(int id) => _triggers.Remove(id);
        public void ResetTrigger(string n) => ResetTrigger(StringToHash(n));
        public bool IsTriggerSet(string n) => _triggers.Contains(StringToHash(n));
        public void Play(int stateNameHash, int layer = -1, float normalizedTime = 0f) { PlayedState = stateNameHash; PlayedTime = normalizedTime; }
        public void Play(string stateName, int layer = -1, float normalizedTime = 0f) => Play(StringToHash(stateName), layer, normalizedTime);
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layer) => new() { shortNameHash = PlayedState, normalizedTime = PlayedTime };
    }

    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }

    public struct MinMaxCurve
    {
        public float constant;
        public MinMaxCurve(float constant) { this.constant = constant; }
        public static implicit operator MinMaxCurve(float constant) => new(constant);
    }

    public class ParticleSystem : Component
    {
        private float _rate = 10f;
        public bool isPlaying { get; private set; }
        public bool isEmitting { get; private set; }
        public int particleCount { get; private set; }

        public EmissionModule emission => new(this);
        public MainModule main => new(this);

        public void Play() => Play(true);
        public void Play(bool withChildren) { isPlaying = true; isEmitting = true; }
        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            isEmitting = false;
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) { isPlaying = false; particleCount = 0; }
        }
        public void Clear() => particleCount = 0;
        public void Emit(int count) => particleCount += count;

        public struct EmissionModule
        {
            private readonly ParticleSystem _system;
            internal EmissionModule(ParticleSystem system) { _system = system; }
            public bool enabled { get => true; set { } }
            public MinMaxCurve rateOverTime { get => new(_system._rate); set => _system._rate = value.constant; }
            public float rateOverTimeMultiplier { get => _system._rate; set => _system._rate = value; }
        }

        public struct MainModule
        {
            private readonly ParticleSystem _system;
            internal MainModule(ParticleSystem system) { _system = system; }
            public float simulationSpeed { get; set; }
            public bool loop { get; set; }
        }
    }

    public class Camera : Behaviour
    {
        public static Camera main => FindObjectOfType<Camera>();
        public float fieldOfView { get; set; } = 60f;
    }
}
