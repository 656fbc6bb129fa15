using GameNetcodeStuff;
using MahoragaLC.AI;
using UnityEngine;
using UnityEngine.Audio;

namespace MahoragaLC.Audio;

// Holds the creature's AudioClips and plays its SFX, including footsteps
// driven by movement. Music is delegated to MahoragaMusicCoordinator.
public class MahoragaAudioController : MonoBehaviour
{
    // Footsteps are triggered by distance walked, not by an animation frame.
    private const float WalkStrideMeters = 1.75f;
    /// <summary>
    /// Chasing uses a longer stride, so footsteps come less often per metre travelled while
    /// running.
    /// </summary>
    private const float RunStrideMeters = 2.15f;
    public AudioSource voiceSource;                 // roar, wheel and death sounds
    public AudioSource bodySource;                  // footsteps, slashes, impacts
    public AudioClip musicMainClip;
    public AudioClip wheelTurnClip;
    public AudioClip footstep1Clip;
    public AudioClip footstep2Clip;
    public AudioClip slashClip;
    public AudioClip impactClip;
    public AudioClip roarClip;
    public AudioClip deathClip;
    public AudioClip summonClip;

    // Dedicated source for the summon rumble, created on first use.
    private AudioSource _summonSource;
    /// <summary>
    /// Distance walked since the last footstep. It keeps its remainder across calls so the cadence
    /// does not reset each step.
    /// </summary>
    private float _strideAccum;
    private bool _useSecondFootstep;

    // Read by the music coordinator.
    internal MahoragaAI AI { get; private set; }

    public bool IsAlive => AI != null && !AI.isEnemyDead;
    /// <summary>
    /// The Chasing, Attacking and EngagingEnemy states count as chasing or attacking. The music
    /// coordinator uses this to pick the full state gain.
    /// </summary>
    public bool IsChasingOrAttacking => AI != null && (AI.currentBehaviourStateIndex == (int)MahoragaState.Chasing || AI.currentBehaviourStateIndex == (int)MahoragaState.Attacking || AI.currentBehaviourStateIndex == (int)MahoragaState.EngagingEnemy);
    public bool IsSummoning => AI != null && AI.IsSummoning;

    private void Awake()
    {
        AI = GetComponent<MahoragaAI>();
        ResolveFallbackReferences();
    }

    private void OnEnable()
    {
        // The lookups are repeated on every enable, so a re-enabled object picks up any reference
        // still missing.
        if (AI == null) AI = GetComponent<MahoragaAI>();
        ResolveFallbackReferences();
        RouteSoundEffects();
        // Registering twice is harmless because the coordinator skips controllers it already
        // lists.
        MahoragaMusicCoordinator.Register(this);
    }

    private void OnDisable()
    {
        // Unregister runs on both disable and destroy. Removing an entry that is not in the list
        // does nothing.
        MahoragaMusicCoordinator.Unregister(this);
    }

    private void OnDestroy()
    {
        MahoragaMusicCoordinator.Unregister(this);
    }

    // Fills missing sources from named child objects and missing clips from
    // Plugin.CachedAudioClips.
    private void ResolveFallbackReferences()
    {
        if (voiceSource == null)
        {
            Transform t = transform.Find("VoiceSFXSource");
            if (t != null) voiceSource = t.GetComponent<AudioSource>();
        }
        if (bodySource == null)
        {
            Transform t = transform.Find("BodySFXSource");
            if (t != null) bodySource = t.GetComponent<AudioSource>();
        }

        // `is null` tests only the C# reference, so only fields that were never assigned are
        // filled from the cache.
        if (musicMainClip is null) musicMainClip = GetCachedClip("mahoraga_music_main");
        if (wheelTurnClip is null) wheelTurnClip = GetCachedClip("mahoraga_wheel_turn");
        if (footstep1Clip is null) footstep1Clip = GetCachedClip("mahoraga_footstep_1");
        if (footstep2Clip is null) footstep2Clip = GetCachedClip("mahoraga_footstep_2");
        if (slashClip is null) slashClip = GetCachedClip("mahoraga_slash");
        if (impactClip is null) impactClip = GetCachedClip("mahoraga_impact");
        if (roarClip is null) roarClip = GetCachedClip("mahoraga_roar");
        if (deathClip is null) deathClip = GetCachedClip("mahoraga_death");
        if (summonClip is null) summonClip = GetCachedClip("mahoraga_summon");
    }

    private static AudioClip GetCachedClip(string clipName)
        => Plugin.CachedAudioClips.TryGetValue(clipName, out AudioClip clip) ? clip : null;

    private void RouteSoundEffects()
    {
        // SFX go to the diagetic mixer's SFX group unless a group is already set.
        if (SoundManager.Instance == null || SoundManager.Instance.diageticMixer == null) return;
        AudioMixerGroup[] sfxGroups = SoundManager.Instance.diageticMixer.FindMatchingGroups("SFX");
        // With no SFX group in the mixer, the sources keep their existing routing.
        if (sfxGroups.Length == 0) return;
        // A group already assigned on the prefab is left alone.
        if (voiceSource != null && voiceSource.outputAudioMixerGroup == null)
            voiceSource.outputAudioMixerGroup = sfxGroups[0];
        if (bodySource != null && bodySource.outputAudioMixerGroup == null)
            bodySource.outputAudioMixerGroup = sfxGroups[0];
    }

    // Footfalls follow horizontal distance travelled; a longer stride is used
    // while chasing.
    public void TickStrideFootsteps(float horizontalDistanceMoved, bool isChasing)
    {
        // Zero, negative and jitter-sized moves neither add distance nor trigger a step.
        if (horizontalDistanceMoved <= 0.0001f) return;
        _strideAccum += horizontalDistanceMoved;

        float stride = isChasing ? RunStrideMeters : WalkStrideMeters;

        // At most one footstep plays per call. Example: walking with 1.6 m stored plus a 0.3 m
        // move gives 1.9 m, so one step plays and 0.15 m carries over.
        if (_strideAccum < stride) return;
        _strideAccum -= stride;
        // Running footsteps play at full volume and walking ones at 0.78.
        PlayFootstep(isChasing ? 1.0f : 0.78f);
    }

    public void ResetStride()
    {
        _strideAccum = 0f;
    }

    public void PlayFootstep(float volume = 0.85f)
    {
        // If one footstep clip is missing, the other is used for both feet.
        AudioClip clip = _useSecondFootstep
            ? (footstep2Clip ?? footstep1Clip)
            : (footstep1Clip ?? footstep2Clip);
        // The foot toggles even when nothing plays, so the alternation stays in step.
        _useSecondFootstep = !_useSecondFootstep;
        if (bodySource == null || clip == null) return;
        bodySource.pitch = Random.Range(0.94f, 1.06f);
        bodySource.PlayOneShot(clip, volume);
    }

    public void PlayRoar(float volume = 1f)
    {
        if (voiceSource == null || roarClip == null) return;
        voiceSource.pitch = Random.Range(0.96f, 1.04f);
        voiceSource.PlayOneShot(roarClip, volume);
        // The roar is also passed to WalkieTalkie.TransmitOneShotAudio with the same volume.
        WalkieTalkie.TransmitOneShotAudio(voiceSource, roarClip, volume);
    }

    public void PlayWheelTurn(float volume = 1f)
    {
        // The background music is ducked briefly while the wheel turn rings.
        MahoragaMusicCoordinator.NotifyWheelTurn();
        if (voiceSource == null || wheelTurnClip == null) return;
        voiceSource.pitch = 1f;
        voiceSource.PlayOneShot(wheelTurnClip, volume);
        WalkieTalkie.TransmitOneShotAudio(voiceSource, wheelTurnClip, volume);
    }

    // Plays the summon rumble on its own 3D source, optionally starting part
    // way into the clip.
    public void PlaySummonRumble(float startOffsetSeconds = 0f)
    {
        if (summonClip == null || voiceSource == null) return;
        // Offsets within 0.05 s of the clip's end play nothing.
        if (startOffsetSeconds >= summonClip.length - 0.05f) return; // nothing left to play mid-cast

        // This source is created once, as a child of the voice source so it follows it. It copies
        // the voice source's rolloff and mixer group so it attenuates the same way.
        if (_summonSource == null)
        {
            GameObject go = new GameObject("SummonRumbleSource");
            go.transform.SetParent(voiceSource.transform, false);
            _summonSource = go.AddComponent<AudioSource>();
            _summonSource.playOnAwake = false;
            _summonSource.loop = false;
            _summonSource.spatialBlend = 1f; // 3D
            _summonSource.rolloffMode = voiceSource.rolloffMode;
            _summonSource.minDistance = voiceSource.minDistance;
            _summonSource.maxDistance = voiceSource.maxDistance;
            _summonSource.dopplerLevel = 0f;
            _summonSource.outputAudioMixerGroup = voiceSource.outputAudioMixerGroup;
            if (voiceSource.rolloffMode == AudioRolloffMode.Custom)
                _summonSource.SetCustomCurve(AudioSourceCurveType.CustomRolloff, voiceSource.GetCustomCurve(AudioSourceCurveType.CustomRolloff));
        }

        // Stopping first means a repeated summon restarts the rumble instead of layering a second
        // copy.
        _summonSource.Stop();
        _summonSource.clip = summonClip;
        _summonSource.volume = 1.0f; // full clip amplitude
        _summonSource.pitch = 1f;
        // A negative offset starts the clip from the beginning.
        _summonSource.time = Mathf.Max(0f, startOffsetSeconds);
        _summonSource.Play();
    }

    public void PlayWheelClick(float volume = 0.6f)
    {
        if (voiceSource == null || wheelTurnClip == null) return;
        // The wheel-turn clip is reused, pitched up into a short tick.
        voiceSource.pitch = Random.Range(1.28f, 1.38f); // sharper, tighter tick
        voiceSource.PlayOneShot(wheelTurnClip, Mathf.Clamp01(volume));
    }

    // Higher-pitched, quieter variant of the wheel tick.
    public void PlayDeflectChime()
    {
        if (voiceSource == null || wheelTurnClip == null) return;
        voiceSource.pitch = Random.Range(1.42f, 1.52f);
        voiceSource.PlayOneShot(wheelTurnClip, 0.45f);
    }

    public void PlaySlash(float volume = 1f)
    {
        if (bodySource == null || slashClip == null) return;
        bodySource.pitch = Random.Range(0.95f, 1.05f);
        bodySource.PlayOneShot(slashClip, volume);
    }

    public void PlayImpact(float volume = 1f)
    {
        if (bodySource == null || impactClip == null) return;
        bodySource.pitch = Random.Range(0.94f, 1.04f);
        bodySource.PlayOneShot(impactClip, volume);
        WalkieTalkie.TransmitOneShotAudio(bodySource, impactClip, volume);
    }

    // Starts the fast music fade and, if requested, plays the death cry.
    public void OnMahoragaDied(bool playDeathAudio)
    {
        // The fast fade is requested even when the death cry is suppressed.
        MahoragaMusicCoordinator.NotifyMahoragaDied();
        if (!playDeathAudio || voiceSource == null || deathClip == null) return;
        voiceSource.pitch = 1f;
        voiceSource.PlayOneShot(deathClip, 1f);
        WalkieTalkie.TransmitOneShotAudio(voiceSource, deathClip, 1f);
    }
}
