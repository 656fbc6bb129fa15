/*
 * Drives one shared, looping 2D music source for every registered Mahoraga audio controller.
 * Register creates the singleton coordinator on demand, gives it a bundled clip and may start a
 * one-time load of a user track from the CustomMusic folder. Each frame, Update picks the closest
 * living Mahoraga on the listener's inside/outside side within the outer range. It fades the
 * volume toward distance × state gain × occlusion × master volume and smooths a low-pass cutoff.
 * NotifyWheelTurn and NotifyMahoragaDied only set a timestamp or a flag that the next Update
 * reads, and when nothing qualifies, FadeOutAndStop ramps the music to silence and stops it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using GameNetcodeStuff;
using MahoragaLC.Config;
using UnityEngine;
using UnityEngine.Networking;

namespace MahoragaLC.Audio;

// Plays the single background-music track for the nearest active Mahoraga
// heard by the local (or spectated) player: smoothstep distance attenuation,
// wall occlusion (muffling), state-based gain and a short duck on wheel turns.
public sealed class MahoragaMusicCoordinator : MonoBehaviour
{
    /// <summary>
    /// Occlusion linecasts run at most this often, in seconds; between polls the cached _isOccluded
    /// result is reused.
    /// </summary>
    private const float OcclusionPollInterval = 0.15f;
    /// <summary>
    /// Seconds the wheel-turn duck lasts after NotifyWheelTurn.
    /// </summary>
    private const float GongDuckDuration = 1.0f;
    // Gain ceiling while the wheel turn rings.
    private const float GongDuckMultiplier = 0.55f;
    // Peak gains by behaviour state, before distance, master volume, wall
    // muffling and the wheel-turn duck.
    private const float PatrolStateMultiplier = 0.65f;
    private const float ChaseStateMultiplier = 1.0f;
    /// <summary>
    /// Volume factor while a wall blocks the line between listener and Mahoraga; the occluded
    /// cutoffs below also muffle the tone.
    /// </summary>
    private const float OccludedVolumeMultiplier = 0.7f;
    /// <summary>
    /// A clear path lerps the cutoff between these by the distance factor: 900 Hz at the edge of
    /// the outer range and 22000 Hz at or inside the inner range.
    /// </summary>
    private const float ClearMinCutoffHz = 900f;
    private const float ClearMaxCutoffHz = 22000f;
    private const float OccludedPatrolCutoffHz = 1100f;
    private const float OccludedChaseCutoffHz = 2600f;
    /// <summary>
    /// Fade rates are volume units per second fed to MoveTowards. At 1.8, silence to full takes
    /// about 0.56 s, and at 3, full to silence takes about 0.33 s.
    /// </summary>
    private const float DeathFastFadeRate = 3f;
    private const float NormalFadeOutRate = 2.2f;
    private const float NormalFadeInRate = 1.8f;

    /// <summary>
    /// Singleton, set in Awake and cleared in OnDestroy; the static notifiers do nothing while it
    /// is null.
    /// </summary>
    private static MahoragaMusicCoordinator _instance;
    /// <summary>
    /// Static list shared across coordinator lifetimes; destroyed entries are pruned lazily in
    /// Update.
    /// </summary>
    private static readonly List<MahoragaAudioController> ActiveInstances = new(4);

    private AudioSource _musicSource;
    private AudioLowPassFilter _lowPassFilter;
    private AudioClip _bundledMusicClip;
    private AudioClip _customMusicClip;
    /// <summary>
    /// Set once the config allows custom music, so the folder is scanned at most once, even if the
    /// load fails.
    /// </summary>
    private bool _customMusicAttempted;
    /// <summary>
    /// Starts far in the past so no duck applies before the first wheel turn.
    /// </summary>
    private float _gongDuckUntil = -999f;
    private float _occlusionTimer;
    private bool _isOccluded;
    /// <summary>
    /// Set by NotifyMahoragaDied. It is cleared when a live candidate is found or when a fade
    /// finishes, so it only speeds up the fade that follows a death.
    /// </summary>
    private bool _deathFastFade;
    /// <summary>
    /// Latch so a summon restarts the track once, not on every frame while IsSummoning stays true.
    /// </summary>
    private bool _summonMusicRestarted;

    public static void Register(MahoragaAudioController controller)
    {
        if (controller == null) return;
        // The Contains check makes repeated OnEnable calls harmless. Unregister runs from both
        // OnDisable and OnDestroy, and List.Remove of a missing item does nothing.
        if (!ActiveInstances.Contains(controller)) ActiveInstances.Add(controller);

        MahoragaMusicCoordinator coordinator = EnsureInstance();
        // Only the first controller carrying a music clip fills the bundled slot, and only if
        // Awake found none in the cache.
        if (controller.musicMainClip != null && coordinator._bundledMusicClip == null)
            coordinator._bundledMusicClip = controller.musicMainClip;
        coordinator.TryStartCustomMusicLoad();
    }

    public static void Unregister(MahoragaAudioController controller)
    {
        ActiveInstances.Remove(controller);
    }

    public static void NotifyWheelTurn()
    {
        if (_instance != null)
            _instance._gongDuckUntil = Time.time + GongDuckDuration;
    }

    public static void NotifyMahoragaDied()
    {
        if (_instance != null) _instance._deathFastFade = true;
    }

    private static MahoragaMusicCoordinator EnsureInstance()
    {
        if (_instance != null) return _instance;

        // The coordinator lives on its own DontDestroyOnLoad object, so its music state survives
        // scene loads; AddComponent runs Awake, which also assigns _instance.
        GameObject go = new("MahoragaMusicCoordinator");
        DontDestroyOnLoad(go);
        _instance = go.AddComponent<MahoragaMusicCoordinator>();
        return _instance;
    }

    private void Awake()
    {
        // A second coordinator destroys itself before adding any audio components, which leaves
        // the existing one in charge.
        if (_instance != null && _instance != this)
        {
            Destroy(gameObject);
            return;
        }
        _instance = this;

        _musicSource = gameObject.AddComponent<AudioSource>();
        // Fully 2D, so loudness comes only from the gains computed in Update. Priority 32 ranks
        // above Unity's default of 128.
        _musicSource.spatialBlend = 0f;
        _musicSource.loop = true;
        _musicSource.playOnAwake = false;
        _musicSource.priority = 32;
        _musicSource.volume = 0f;

        _lowPassFilter = gameObject.AddComponent<AudioLowPassFilter>();
        _lowPassFilter.cutoffFrequency = ClearMaxCutoffHz;
        _lowPassFilter.lowpassResonanceQ = 1f;

        if (Plugin.CachedAudioClips.TryGetValue("mahoraga_music_main", out AudioClip bundledClip))
            _bundledMusicClip = bundledClip;
    }

    private void OnDestroy()
    {
        if (_instance == this) _instance = null;
    }

    // Custom-music discovery and loading. Directory scan happens once per
    // coordinator lifetime, not once per spawned Mahoraga.
    private void TryStartCustomMusicLoad()
    {
        if (_customMusicAttempted) return;
        MahoragaConfig config = MahoragaConfig.Current;
        // Returning here leaves _customMusicAttempted false, so a later Register retries once the
        // override is enabled.
        if (config == null || !config.UseCustomMusicOverride.Value) return;
        _customMusicAttempted = true;

        if (string.IsNullOrEmpty(Plugin.PluginDirectory)) return;
        string folder = Path.Combine(Plugin.PluginDirectory, "CustomMusic");
        if (!Directory.Exists(folder)) return;

        string sourcePath = null;
        AudioType audioType = AudioType.UNKNOWN;
        // Takes the first file, in the order Directory.GetFiles returns, with an .ogg, .wav or
        // .mp3 extension; other files are skipped.
        foreach (string file in Directory.GetFiles(folder))
        {
            string ext = Path.GetExtension(file).ToLowerInvariant();
            if (ext == ".ogg") { sourcePath = file; audioType = AudioType.OGGVORBIS; break; }
            if (ext == ".wav") { sourcePath = file; audioType = AudioType.WAV; break; }
            if (ext == ".mp3") { sourcePath = file; audioType = AudioType.MPEG; break; }
        }
        if (sourcePath != null)
            StartCoroutine(LoadCustomMusicCoroutine(sourcePath, audioType));
    }

    private IEnumerator LoadCustomMusicCoroutine(string filePath, AudioType audioType)
    {
        // The local path becomes a file URI because UnityWebRequest loads by URI.
        string uri = new Uri(filePath).AbsoluteUri;
        using UnityWebRequest request = UnityWebRequestMultimedia.GetAudioClip(uri, audioType);
        yield return request.SendWebRequest();

        if (request.result != UnityWebRequest.Result.Success)
        {
            Plugin.Logger.LogWarning($"Failed to load CustomMusic override '{Path.GetFileName(filePath)}': {request.error}.");
            yield break;
        }

        AudioClip clip = DownloadHandlerAudioClip.GetContent(request);
        // Clips of 0.1 s or shorter are rejected, and the bundled clip stays in use.
        if (clip == null || clip.length <= 0.1f)
        {
            Plugin.Logger.LogWarning($"CustomMusic override '{Path.GetFileName(filePath)}' produced an empty AudioClip.");
            yield break;
        }
        clip.name = "mahoraga_custom_music";
        _customMusicClip = clip;
        Plugin.Logger.LogInfo($"Loaded CustomMusic override: {Path.GetFileName(filePath)} ({clip.length:F1}s)");

        // If something is already playing, swap its clip in place.
        if (_musicSource != null)
        {
            // Stop rewinds the source, so the swapped-in track starts from its beginning. If
            // nothing audible was playing, the source stays stopped, and Update later starts it
            // from zero volume.
            bool wasPlaying = _musicSource.isPlaying;
            float prev = _musicSource.volume;
            _musicSource.Stop();
            _musicSource.clip = _customMusicClip;
            if (wasPlaying && prev > 0.001f)
            {
                _musicSource.volume = prev;
                _musicSource.Play();
            }
        }
    }

    // Precedence: user-supplied CustomMusic override, then the bundled
    // mahoraga_music_main clip, then Plugin.CachedAudioClips as last resort.
    private AudioClip GetActiveMusicClip()
    {
        if (_customMusicClip != null) return _customMusicClip;
        if (_bundledMusicClip != null) return _bundledMusicClip;
        if (Plugin.CachedAudioClips.TryGetValue("mahoraga_music_main", out AudioClip cachedClip))
        {
            // A late cache hit is stored so later frames skip the dictionary lookup.
            _bundledMusicClip = cachedClip;
            return cachedClip;
        }
        return null;
    }

    private void Update()
    {
        MahoragaConfig config = MahoragaConfig.Current;
        bool musicEnabled = config == null || config.MusicEnabled.Value;
        float masterVolume = config != null ? config.MusicMasterVolume.Value : 0.75f;
        float outerRange = config != null ? config.MusicOuterRange.Value : 35f;
        float innerRange = config != null ? config.MusicInnerRange.Value : 16f;
        bool wallMuffling = config == null || config.EnableWallMuffling.Value;
        // Keeps the ramp at least 1 m wide and running the right way; for example, inner 16 with
        // outer 10 becomes outer 17.
        if (outerRange < innerRange + 1f) outerRange = innerRange + 1f;

        PlayerControllerB localPlayer = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        StartOfRound round = StartOfRound.Instance;
        // Disabled music, no local player or being in the ship phase all fade out, at the faster
        // rate if a death was just reported.
        if (!musicEnabled || localPlayer == null || round == null || round.inShipPhase)
        {
            FadeOutAndStop(_deathFastFade ? DeathFastFadeRate : NormalFadeOutRate);
            return;
        }

        // A dead local player hears the music around the player they are spectating.
        PlayerControllerB listeningPlayer =
            localPlayer.isPlayerDead && localPlayer.spectatedPlayerScript != null
                ? localPlayer.spectatedPlayerScript
                : localPlayer;
        Vector3 listenerPosition = listeningPlayer.gameplayCamera != null
            ? listeningPlayer.gameplayCamera.transform.position
            : listeningPlayer.transform.position + Vector3.up * 2.36f;

        bool listenerInside = listeningPlayer.isInsideFactory;
        MahoragaAudioController active = null;
        // Starting at the squared outer range means only Mahoragas strictly inside it can be
        // chosen.
        float bestDistanceSqr = outerRange * outerRange;
        // Iterating backwards lets RemoveAt prune destroyed controllers without skipping entries.
        for (int i = ActiveInstances.Count - 1; i >= 0; i--)
        {
            MahoragaAudioController controller = ActiveInstances[i];
            if (controller == null || controller.AI == null)
            {
                ActiveInstances.RemoveAt(i);
                continue;
            }
            if (!controller.IsAlive) continue;

            // Only a Mahoraga on the listener's side (inside/outside) counts.
            bool insideCandidate = !controller.AI.isOutside;
            if (listenerInside != insideCandidate) continue;

            // Distance is measured between transforms, while the occlusion ray below runs from the
            // camera to the eye.
            float distanceSqr = (controller.transform.position - listeningPlayer.transform.position).sqrMagnitude;
            if (distanceSqr < bestDistanceSqr)
            {
                bestDistanceSqr = distanceSqr;
                active = controller;
            }
        }

        if (active == null || active.AI == null)
        {
            FadeOutAndStop(_deathFastFade ? DeathFastFadeRate : NormalFadeOutRate);
            return;
        }
        // A live candidate cancels any pending death fade, so a later fade-out uses the normal
        // rate.
        _deathFastFade = false;

        AudioClip musicClip = GetActiveMusicClip();
        if (musicClip == null)
        {
            FadeOutAndStop(NormalFadeOutRate);
            return;
        }
        if (_musicSource.clip != musicClip) _musicSource.clip = musicClip;
        // A stopped source is started silent so the MoveTowards ramp below fades it in.
        if (!_musicSource.isPlaying)
        {
            _musicSource.volume = 0f;
            _musicSource.Play();
        }

        // Distance ramp: smoothstep from the outer range to the inner range.
        float distance = Mathf.Sqrt(bestDistanceSqr);
        // Example with outer 35 and inner 16: a distance of 25.5 gives linear (35 − 25.5) / 19 =
        // 0.5 and smoothstep 0.5 · 0.5 · (3 − 1) = 0.5, while 16 m or closer gives 1.
        float linear = Mathf.InverseLerp(outerRange, innerRange, distance);
        float distanceFactor = linear * linear * (3f - 2f * linear); // smoothstep

        bool isSummoning = active.IsSummoning;
        if (isSummoning && !_summonMusicRestarted)
        {
            // Restart the track from the top once per summon.
            _summonMusicRestarted = true;
            // Stopping and playing again from silence rewinds the track and fades it back in.
            _musicSource.Stop();
            _musicSource.volume = 0f;
            _musicSource.Play();
        }
        else if (!isSummoning) _summonMusicRestarted = false;

        bool isChasing = active.IsChasingOrAttacking;
        // Summoning uses the chase gain; any other state outside chasing or attacking uses 0.65.
        float stateGain = isChasing || isSummoning ? ChaseStateMultiplier : PatrolStateMultiplier;

        // Gong ducking.
        if (Time.time < _gongDuckUntil)
            stateGain = Mathf.Min(stateGain, GongDuckMultiplier);

        // Wall occlusion: cheap raycast at a pollable interval, cached in _isOccluded.
        _occlusionTimer -= Time.deltaTime;
        // The timer keeps counting down while muffling is off, so turning muffling back on
        // triggers a linecast on the next frame.
        if (!wallMuffling)
            _isOccluded = false;
        else if (_occlusionTimer <= 0f)
        {
            _occlusionTimer = OcclusionPollInterval;
            Vector3 targetPosition = active.AI.eye != null ? active.AI.eye.position : active.transform.position + Vector3.up * 3.3f;
            // Any non-trigger collider in the round's colliders-and-room mask between camera and
            // target counts as a wall.
            _isOccluded = Physics.Linecast(listenerPosition, targetPosition, round.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore);
        }

        float occlusionFactor = _isOccluded ? OccludedVolumeMultiplier : 1f;
        // Example: distance factor 0.5, chasing, a clear path and master volume 0.75 give 0.5 · 1
        // · 1 · 0.75 = 0.375.
        float targetVolume = Mathf.Clamp01(distanceFactor * stateGain * occlusionFactor * masterVolume);

        // A rising target uses the 1.8 rate and a falling one the 2.2 rate, so the music swells
        // more slowly than it drops.
        float fadeRate = targetVolume >= _musicSource.volume ? NormalFadeInRate : NormalFadeOutRate;
        _musicSource.volume = Mathf.MoveTowards(_musicSource.volume, targetVolume, fadeRate * Time.deltaTime);

        // Cutoff target: heavily muffled when occluded, interpolated when clear.
        float targetCutoff = _isOccluded
            ? (isChasing ? OccludedChaseCutoffHz : OccludedPatrolCutoffHz)
            : Mathf.Lerp(ClearMinCutoffHz, ClearMaxCutoffHz, distanceFactor);
        // Each frame closes 1 − e^(−7·dt) of the gap, about 11% at 60 fps, which makes the
        // smoothing independent of frame rate. The occluded cutoff uses the chase value only when
        // chasing or attacking, not while summoning.
        float smoothing = 1f - Mathf.Exp(-7f * Time.deltaTime);
        _lowPassFilter.cutoffFrequency = Mathf.Lerp(_lowPassFilter.cutoffFrequency, targetCutoff, smoothing);
    }

    private void FadeOutAndStop(float fadeRate)
    {
        if (_musicSource == null) return;
        // Volume only steps down here; below 0.001 it snaps to silence, playback stops and the
        // death fast-fade flag clears.
        if (_musicSource.volume > 0f)
            _musicSource.volume = Mathf.MoveTowards(_musicSource.volume, 0f, fadeRate * Time.deltaTime);
        if (_musicSource.volume <= 0.001f)
        {
            _musicSource.volume = 0f;
            if (_musicSource.isPlaying) _musicSource.Stop();
            _deathFastFade = false;
        }
    }
}
