// Stand-in for Unity's rendering, lights, animation and particles (UnityEngine.CoreModule,
// AnimationModule, ParticleSystemModule): nothing is drawn; each keeps the state it was given.
using System.Collections.Generic;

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
    }

    public class Material : Object
    {
        /// <summary>
        /// Only this private constructor exists, so code cannot create a Material through this
        /// stub, unlike Unity, whose Material has public constructors taking a Shader or another
        /// Material.
        /// </summary>
        private Material() { }
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<int, object> Values = new();
        public void SetColor(int id, Color c) => Values[id] = c;
        public Color GetColor(int id) => Values.TryGetValue(id, out var v) && v is Color c ? c : default;
        public Color GetColor(string n) => GetColor(Shader.PropertyToID(n));
    }

    public class Renderer : Component
    {
        private readonly Dictionary<int, Dictionary<int, object>> _blocks = new();
        public bool enabled { get; set; } = true;
        public Material[] sharedMaterials { get; set; } = new Material[0];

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
    }

    public class Light : Behaviour
    {
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
    }

    public class RuntimeAnimatorController : Object
    {
        public AnimationClip[] animationClips { get; set; } = new AnimationClip[0];
    }

    public class AnimationClip : Object
    {
        public float length { get; set; }
    }

    /// <summary>
    /// Only Trigger is defined in this stub; Unity's enum also has Float, Int and Bool.
    /// </summary>
    public enum AnimatorControllerParameterType { Trigger = 9 }

    public class AnimatorControllerParameter
    {
        public string name { get; set; }
        public AnimatorControllerParameterType type { get; set; }
        public int nameHash => Animator.StringToHash(name);
    }

    /// <summary>Keeps its parameters and the last state it was told to play.</summary>
    public class Animator : Behaviour
    {
        private static readonly Dictionary<int, string> Names = new();
        private readonly Dictionary<int, object> _values = new();
        private readonly HashSet<int> _triggers = new();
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

        /// <summary>
        /// Unlike Unity, a transition never consumes the trigger here: it stays set until
        /// ResetTrigger. Every call is also logged by name in TriggersSet, which Unity's Animator
        /// does not have.
        /// </summary>
        public void SetTrigger(int id)
        {
            _triggers.Add(id);
            TriggersSet.Add(Names.TryGetValue(id, out var n) ? n : id.ToString());
        }

        public void ResetTrigger(int id) => _triggers.Remove(id);
        /// <summary>
        /// Play only records the hash and normalized time for tests to read and ignores layer.
        /// Unity moves the layer into that state.
        /// </summary>
        public void Play(int stateNameHash, int layer = -1, float normalizedTime = 0f) { PlayedState = stateNameHash; PlayedTime = normalizedTime; }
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

        public EmissionModule emission => new(this);

        public void Play() => Play(true);
        public void Play(bool withChildren) => isPlaying = true;
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) isPlaying = false;
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem _system;
            internal EmissionModule(ParticleSystem system) { _system = system; }
            public MinMaxCurve rateOverTime { get => new(_system._rate); set => _system._rate = value.constant; }
        }
    }

    public class Camera : Behaviour { }
}
