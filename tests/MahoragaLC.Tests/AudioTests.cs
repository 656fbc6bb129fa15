using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using MahoragaLC.AI;
using MahoragaLC.Config;
using UnityEngine;
using UnityEngine.Audio;
using Xunit;

namespace MahoragaLC.Tests;

/// <summary>Creature sounds and proximity music.</summary>
public class AudioTests
{
    private static readonly Vector3 Origin = new(0f, -200f, 0f);

    private static AudioSource Source(MahoragaAI ai, string name) =>
        ai.GetComponentsInChildren<AudioSource>(true).First(s => s.name == name);

    private static List<PlayedSound> Played(AudioSource source, string clip) =>
        source.Played.Where(p => p.Clip.name == "mahoraga_" + clip).ToList();

    private static void AssertPitch(IEnumerable<PlayedSound> sounds, float min, float max) =>
        Assert.All(sounds, p => Assert.InRange(p.Pitch, min - 1e-4f, max + 1e-4f));

    /// <summary>Runs frames while the AI is in the state, adding up its horizontal travel.</summary>
    private static float Travel(MahoragaAI ai, float seconds, int state)
    {
        float walked = 0f;
        for (float t = 0f; t < seconds && ai.currentBehaviourStateIndex == state; t += 0.02f)
        {
            Vector3 before = ai.transform.position;
            Host.Run(0.02f);
            Vector3 d = ai.transform.position - before;
            walked += new Vector2(d.x, d.z).magnitude;
        }
        return walked;
    }

    private static void AssertStrides(List<PlayedSound> steps, float walked, float stride, float volume)
    {
        // The first metres go by while the smoothed speed rises, so one stride may be missing.
        Assert.True(walked > 5f * stride);
        Assert.InRange(steps.Count, (int)(walked / stride) - 1, (int)(walked / stride));
        Assert.All(steps, s => Assert.Equal(volume, s.Volume, 3));
        Assert.All(steps.Zip(steps.Skip(1)), p => Assert.NotSame(p.First.Clip, p.Second.Clip));
        AssertPitch(steps, 0.94f, 1.06f);
    }

    [Fact]
    public void CreatureSoundsPlayOnTheirSourcesAndWalkieTalkies()
    {
        using var host = new Host();
        host.StartRound();
        var preset = new AudioMixerGroup { name = "Preset" };
        Transform prefab = host.IndoorType.enemyPrefab.transform;
        prefab.Find("BodySFXSource").GetComponent<AudioSource>().outputAudioMixerGroup = preset;
        var voicePrefab = prefab.Find("VoiceSFXSource").GetComponent<AudioSource>();
        voicePrefab.rolloffMode = AudioRolloffMode.Custom;
        voicePrefab.SetCustomCurve(AudioSourceCurveType.CustomRolloff, AnimationCurve.Linear(0f, 1f, 1f, 0.25f));
        var ai = host.Spawn(Origin);
        AudioSource voice = Source(ai, "VoiceSFXSource"), body = Source(ai, "BodySFXSource");
        Host.Run(4.9f);
        AudioSource rumble = Source(ai, "SummonRumbleSource");
        Assert.Equal("SFX", voice.outputAudioMixerGroup.name);
        Assert.Same(preset, body.outputAudioMixerGroup);
        // The rumble's own source attenuates as the voice does.
        Assert.Same(voice.outputAudioMixerGroup, rumble.outputAudioMixerGroup);
        Assert.Equal((AudioRolloffMode.Custom, 60f), (rumble.rolloffMode, rumble.maxDistance));
        Assert.Equal(0.25f, rumble.GetCustomCurve(AudioSourceCurveType.CustomRolloff).Evaluate(1f));
        Assert.Equal(0.4f, Assert.Single(Played(rumble, "summon")).At, 1);
        Assert.Equal(1f, Assert.Single(Played(voice, "wheel_turn")).Pitch);
        AssertPitch(new[] { Assert.Single(Played(voice, "roar")) }, 0.96f, 1.04f);

        float walked = Travel(ai, 5f, 0);
        var steps = body.Played.Where(p => p.Clip.name.StartsWith("mahoraga_footstep")).ToList();
        Assert.StartsWith("mahoraga_footstep_1", steps[0].Clip.name);
        AssertStrides(steps, walked, 1.75f, 0.78f);

        // A knife cut from afar starts a chase (the wheel clicks); the run has a longer stride.
        host.Player.currentlyHeldObjectServer = new GameObject("Knife").AddComponent<KnifeItem>();
        ai.HitEnemyOnLocalClient(1, Vector3.forward, host.Player, true, 5);
        int before = body.Played.Count;
        float ran = Travel(ai, 4f, 2);
        AssertStrides(body.Played.Skip(before).ToList(), ran, 2.15f, 1f);
        var click = Assert.Single(Played(voice, "wheel_turn").Skip(1));
        AssertPitch(new[] { click }, 1.28f, 1.38f);

        ai.PlayDeflectFeedbackClientRpc(5);
        ai.TriggerAttackClientRpc(false, false);
        ai.PlayAttackImpactClientRpc(true, ai.transform.position);
        ai.KillEnemyOnOwnerClient();
        var chime = Played(voice, "wheel_turn").Last();
        Assert.Equal(0.45f, chime.Volume, 3);
        AssertPitch(new[] { chime }, 1.42f, 1.52f);
        AssertPitch(Played(body, "slash"), 0.95f, 1.05f);
        AssertPitch(Played(body, "impact"), 0.94f, 1.04f);
        Assert.Equal(1f, Assert.Single(Played(voice, "death")).Pitch);

        // Only the roar, the wheel turn, the impact and the death cry reach the walkie-talkies.
        Assert.Equal(new[] { "wheel_turn", "roar", "impact", "death" },
            WalkieTalkie.Transmitted.Select(w => w.clip.name[9..]));
        Assert.Equal(new[] { voice, voice, body, voice }, WalkieTalkie.Transmitted.Select(w => w.source));
    }

    /// <summary>A peer that joins a running rise starts the rumble as far in as the rise is, and
    /// not at all when less than 0.05 s of the clip (4.6 s) would be left.</summary>
    [Theory]
    [InlineData(4.8f, 1.4f, 1.02f)]
    [InlineData(10f, 8.3f, -1f)]
    public void SummonRumbleJoinsPartWay(float duration, float elapsed, float offset)
    {
        using var host = new Host();
        host.StartRound();
        MahoragaConfig.Current.EnableSummonSequence.Value = false;
        var ai = host.Spawn(Origin);
        // This peer turns client and receives the sync, as the RPC's receive handler runs it.
        host.Network.StartClient();
        ai.__rpc_exec_stage = Unity.Netcode.NetworkBehaviour.__RpcExecStage.Execute;
        ai.ApplySummonSyncClientRpc(elapsed, duration);
        Host.Run(0.02f);
        var rumble = ai.GetComponentsInChildren<AudioSource>(true).FirstOrDefault(s => s.name == "SummonRumbleSource");
        if (offset < 0f) { Assert.Null(rumble); return; }
        Assert.True(rumble.isPlaying);
        Assert.Equal(offset + 0.02f, rumble.time, 3);
    }
    private static float Smooth(float distance)
    {
        float l = Mathf.InverseLerp(35f, 16f, distance);
        return l * l * (3f - 2f * l);
    }

    /// <summary>Runs frames with the local player kept the distance east of the Mahoraga.</summary>
    private static void Follow(Host host, MahoragaAI ai, float distance, float seconds)
    {
        for (float t = 0f; t < seconds - 1e-4f; t += 0.02f)
        {
            host.Player.transform.position = ai.transform.position + new Vector3(distance, 0f, 0f);
            Host.Run(0.02f);
        }
    }

    [Fact]
    public void MusicFollowsTheNearestLivingMahoraga()
    {
        using var host = new Host();
        host.StartRound();
        MahoragaConfig.Current.EnableSummonSequence.Value = false;
        var a = host.Spawn(Origin);
        Host.Run(1f);
        var music = GameObject.Find("MahoragaMusicCoordinator").GetComponent<AudioSource>();
        var filter = music.GetComponent<AudioLowPassFilter>();
        Assert.False(music.isPlaying);
        Assert.Equal(0f, music.volume);

        // Walking in to 25 m it fades in at 1.8 a second to smoothstep x patrol gain x master volume.
        Follow(host, a, 25f, 0.1f);
        Assert.Equal(0.18f, music.volume, 3);
        Follow(host, a, 25f, 0.9f);
        float gain = Smooth(25f) * 0.65f * 0.75f;
        Assert.Equal(gain, music.volume, 3);
        Assert.InRange(filter.cutoffFrequency, Mathf.Lerp(900f, 22000f, Smooth(25f)) - 20f, Mathf.Lerp(900f, 22000f, Smooth(25f)) + 20f);

        // A wall between: 70 % and the filter closes to the patrol cutoff.
        var wall = new GameObject("Wall") { layer = 8 };
        wall.transform.SetParent(host.Player.transform, false);
        wall.transform.localPosition = new Vector3(-12.5f, 0f, 0f);
        wall.AddComponent<BoxCollider>().size = new Vector3(1f, 30f, 30f);
        Follow(host, a, 25f, 1f);
        Assert.Equal(gain * 0.7f, music.volume, 3);
        Assert.InRange(filter.cutoffFrequency, 1100f, 1200f);
        UnityEngine.Object.Destroy(wall);
        Follow(host, a, 25f, 1f);
        Assert.Equal(gain, music.volume, 3);

        // A wheel turn ducks the gain to 0.55 for 1 s.
        a.TriggerWheelClickClientRpc(0, 0, 0, 0, a.enemyHP, true);
        Follow(host, a, 25f, 0.5f);
        Assert.Equal(Smooth(25f) * 0.55f * 0.75f, music.volume, 3);
        Follow(host, a, 25f, 0.6f);
        Assert.Equal(gain, music.volume, 3);

        // A summon nearer by restarts the track, at the full gain while it rises.
        MahoragaConfig.Current.EnableSummonSequence.Value = true;
        Vector3 there = host.Player.transform.position + new Vector3(0f, 0f, 20f);
        int plays = music.Played.Count;
        var b = host.Spawn(there);
        Host.Run(1f);
        Assert.Equal(plays + 1, music.Played.Count);
        Assert.Equal(1f, music.time, 3);
        Assert.Equal(Smooth(20f) * 0.75f, music.volume, 3);

        // Silent on the other side, for a spectated player far off, and in the ship phase.
        var far = host.AddPlayer(new Vector3(-38f, -200f, 38f), 1, true);
        foreach (Action<bool> away in new Action<bool>[]
                 {
                     on => host.Player.isInsideFactory = !on,
                     on => (host.Player.isPlayerDead, host.Player.spectatedPlayerScript) = (on, far),
                     on => host.StartOfRound.inShipPhase = on,
                 })
        {
            away(true);
            Host.Run(0.5f);
            Assert.False(music.isPlaying);
            away(false);
            Host.Run(0.5f);
            Assert.True(music.isPlaying);
        }

        // Death fades fast: 3 a second.
        float v = music.volume;
        a.KillEnemyOnOwnerClient();
        b.KillEnemyOnOwnerClient();
        Host.Run(0.04f);
        Assert.Equal(v - 0.12f, music.volume, 3);
    }

    private static byte[] Bytes(string file)
    {
        if (file.StartsWith("empty")) return Array.Empty<byte>();
        var data = new MemoryStream();
        var w = new BinaryWriter(data);
        if (file.EndsWith(".mp3"))
            // 100 silent MPEG-1 Layer III frames (128 kbit/s, 44.1 kHz, 1152 samples each): 2.612 s.
            for (int i = 0; i < 100; i++) { w.Write(new byte[] { 0xFF, 0xFB, 0x90, 0xC0 }); w.Write(new byte[413]); }
        else
        {
            // 2.5 s of 16-bit stereo PCM at 8 kHz: its byte rate (32000) is not its sample rate.
            w.Write("RIFF"u8); w.Write(36 + 80000); w.Write("WAVEfmt "u8); w.Write(16); w.Write((short)1); w.Write((short)2);
            w.Write(8000); w.Write(32000); w.Write((short)4); w.Write((short)16); w.Write("data"u8); w.Write(80000); w.Write(new byte[80000]);
        }
        return data.ToArray();
    }

    /// <summary>With UseCustomMusicOverride on, the audio file in CustomMusic/ beside the DLL
    /// replaces the bundled clip; an empty or unreadable one leaves it and warns.</summary>
    [Theory]
    [InlineData("music.wav", true, 2.5f)]
    [InlineData("music.mp3", true, 2.612245f)]
    [InlineData("music.wav", false, 0f)]
    [InlineData("empty.ogg", true, -1f)]
    public void CustomMusicReplacesTheBundledClip(string file, bool on, float length)
    {
        using var host = new Host(load: false);
        string dir = Path.Combine(Paths.PluginPath, "MahoragaLC"), dll = Path.Combine(dir, "Tallera.MahoragaLC.dll");
        Directory.CreateDirectory(Path.Combine(dir, "CustomMusic"));
        File.Copy(typeof(Plugin).Assembly.Location, dll);
        File.Copy(Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location)!, "mahoraga_assets"), Path.Combine(dir, "mahoraga_assets"));
        File.WriteAllText(Path.Combine(dir, "CustomMusic", "readme.txt"), "ignored");
        File.WriteAllBytes(Path.Combine(dir, "CustomMusic", file), Bytes(file));
        Chainloader.LoadPlugins(typeof(LethalLib.Plugin).Assembly.Location, dll);
        MahoragaConfig.Current.UseCustomMusicOverride.Value = on;
        host.StartRound();
        host.Player.transform.position = Origin + new Vector3(10f, 0f, 0f);
        host.Spawn(Origin);
        Host.Run(1f);
        var music = GameObject.Find("MahoragaMusicCoordinator").GetComponent<AudioSource>();
        Assert.True(music.isPlaying);
        Assert.Equal(length > 0f ? "mahoraga_custom_music" : "mahoraga_music_main", music.clip.name);
        if (length > 0f) Assert.Equal(length, music.clip.length, 3);
        Assert.Equal(length < 0f, BepInEx.Logging.Logger.Lines.Any(l => l.StartsWith("[Warning") && l.Contains(file)));
    }
}
