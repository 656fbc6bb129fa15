// Stand-in for Unity's audio (UnityEngine.AudioModule): no sound is made; each source records the
// clips it was told to play, and its playback time advances with the frames.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Audio
{
    public class AudioMixer : Object
    {
        public AudioMixerGroup[] groups { get; set; } = new AudioMixerGroup[0];
        public AudioMixerGroup[] FindMatchingGroups(string subPath) =>
            groups.Where(g => g.name.Contains(subPath)).ToArray();
    }

    public class AudioMixerGroup : Object { }
}

namespace UnityEngine
{
    public enum AudioType { UNKNOWN = 0, MPEG = 13, OGGVORBIS = 14, WAV = 20 }
    public enum AudioRolloffMode { Logarithmic, Custom }
    public enum AudioSourceCurveType { CustomRolloff }

    public struct Keyframe
    {
        public float time, value;
        public Keyframe(float time, float value) { this.time = time; this.value = value; }
    }

    public class AnimationCurve
    {
        private readonly List<Keyframe> _keys;
        public AnimationCurve(params Keyframe[] keys) { _keys = keys.OrderBy(k => k.time).ToList(); }
        public static AnimationCurve Linear(float t0, float v0, float t1, float v1) => new(new Keyframe(t0, v0), new Keyframe(t1, v1));

        /// <summary>Linear between keys, held flat beyond the ends.</summary>
        public float Evaluate(float time)
        {
            // Keys are always joined by straight lines, and tangents are ignored. Unity follows
            // each key's tangents, and a Keyframe made from only a time and a value has flat ones.
            // So a curve like the default rolloff here (1 at 0, 0 at 1) eases in and out in Unity:
            // at 0.25 it gives about 0.84 where this gives 0.75, though both give 0.5 at 0.5.
            if (_keys.Count == 0) return 0f;
            if (time <= _keys[0].time) return _keys[0].value;
            for (int i = 1; i < _keys.Count; i++)
                if (time <= _keys[i].time)
                    return Mathf.Lerp(_keys[i - 1].value, _keys[i].value, Mathf.InverseLerp(_keys[i - 1].time, _keys[i].time, time));
            return _keys[^1].value;
        }
    }

    public sealed class AudioClip : Object
    {
        public float length { get; set; }
    }

    /// <summary>What a source was told to play: the clip, at what volume and pitch, and when.</summary>
    public readonly struct PlayedSound
    {
        public readonly AudioClip Clip;
        public readonly float Volume;
        public readonly float Pitch;
        public readonly bool OneShot;
        public readonly float At;
        public PlayedSound(AudioClip clip, float volume, float pitch, bool oneShot, float at) { Clip = clip; Volume = volume; Pitch = pitch; OneShot = oneShot; At = at; }
        public override string ToString() => $"{Clip?.name} (volume {Volume:F2}, pitch {Pitch:F2}{(OneShot ? ", one-shot" : "")})";
    }

    public class AudioSource : Behaviour, IEngineTick
    {
        private AnimationCurve _rolloff = new(new Keyframe(0f, 1f), new Keyframe(1f, 0f));
        private float _time;
        public List<PlayedSound> Played { get; } = new();
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public float dopplerLevel { get; set; } = 1f;
        public int priority { get; set; } = 128;
        public AudioRolloffMode rolloffMode { get; set; } = AudioRolloffMode.Logarithmic;
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }
        public bool isPlaying { get; private set; }

        public float time
        {
            get => _time;
            set => _time = Mathf.Clamp(value, 0f, clip != null ? clip.length : 0f);
        }

        public void SetCustomCurve(AudioSourceCurveType type, AnimationCurve curve) { if (type == AudioSourceCurveType.CustomRolloff) _rolloff = curve; }
        public AnimationCurve GetCustomCurve(AudioSourceCurveType type) => _rolloff;

        public void Play()
        {
            if (clip == null) return;
            // A stopped source starts at the position set through time; a playing one restarts.
            if (isPlaying) _time = 0f;
            isPlaying = true;
            Played.Add(new PlayedSound(clip, volume, pitch, false, Time.time));
        }

        public void Stop() { isPlaying = false; _time = 0f; }

        public void PlayOneShot(AudioClip oneShot) => PlayOneShot(oneShot, 1f);

        public void PlayOneShot(AudioClip oneShot, float volumeScale)
        {
            // This drops a null clip silently. Unity also plays nothing, but it logs a warning.
            if (oneShot == null) return;
            Played.Add(new PlayedSound(oneShot, volume * volumeScale, pitch, true, Time.time));
        }

        void IEngineTick.Tick(float deltaTime)
        {
            if (!isPlaying || clip == null) return;
            _time += deltaTime * Mathf.Abs(pitch);
            if (_time < clip.length) return;
            if (loop && clip.length > 0f) _time %= clip.length;
            else { _time = 0f; isPlaying = false; }
        }
    }

    public class AudioLowPassFilter : Behaviour
    {
        public float cutoffFrequency { get; set; } = 5000f;
        public float lowpassResonanceQ { get; set; } = 1f;
    }
}
