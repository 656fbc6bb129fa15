/*
 * Checks how Mahoraga appears to other enemies through IVisibleThreat, and how it dies on the host
 * and on joined copies. Seen gathers the threats found on nearby colliders plus the AI itself, so
 * each reading is checked on both paths. Time is stepped with Host.Run, and RunUntil comes from
 * AmbushTraversalTests.
 */
using System.Linq;
using MahoragaLC.AI;
using MahoragaLC.Config;
using UnityEngine;
using Xunit;
using static MahoragaLC.Tests.AmbushTraversalTests;

namespace MahoragaLC.Tests;

/// <summary>What another enemy reads off it as a threat, and its death.</summary>
public class ThreatDeathTests
{
    /// <summary>What an enemy watching for threats finds: the threats on the colliders around it.</summary>
    private static IVisibleThreat[] Seen(MahoragaAI ai) =>
        Physics.OverlapSphere(ai.transform.position, 3f, 1 << 19, QueryTriggerInteraction.Collide)
            .Select(c => c.GetComponent<IVisibleThreat>()).Append(ai).ToArray();

    /// <summary>
    /// Starts a round and spawns at y -200 with the summon sequence on.
    /// </summary>
    private static MahoragaAI Spawned(Host host)
    {
        host.StartRound();
        return host.Spawn(new Vector3(0f, -200f, 0f));
    }

    [Theory]
    [InlineData(0b101, 18)]
    [InlineData(0b111111, 20)]
    public void Threat_LevelIs16PlusAdaptedCategoriesAtMost20(int adaptedMask, int level)
    {
        using var host = new Host();
        var ai = Spawned(host);
        Host.Run(0.1f);
        // Each set bit in the mask counts as one adapted category. 0b101 gives 16 + 2 = 18, and
        // six bits give 22, capped at 20.
        ai.TriggerAdaptationClientRpc(0, adaptedMask, 1, ai.enemyHP);
        var seen = Seen(ai);
        // One collider threat plus the AI itself.
        Assert.Equal(2, seen.Length);
        Assert.All(seen, t => Assert.Equal(level, t.GetThreatLevel(Vector3.zero)));
        Assert.All(seen, t => Assert.Equal(ai.transform, t.GetThreatTransform()));
    }

    [Fact]
    public void Threat_VisibilityIsOneMovingPointEightStandingZeroWhenHiddenOrDead()
    {
        using var host = new Host();
        var ai = Spawned(host);
        void Reads(float visibility, bool dead) => Assert.All(Seen(ai), t =>
            Assert.Equal((visibility, dead), (t.GetVisibility(), t.IsThreatDead())));
        Host.Run(1f);
        // During the summon it reads as invisible and dead.
        Reads(0f, true);
        Host.Run(4.5f);
        Reads(1f, false);
        ai.SetEnemyStunned(true, 5f);
        Host.Run(1f);
        // Stunned and standing, its visibility drops to 0.8.
        Reads(0.8f, false);
        // The config switch takes effect at once, hiding it without marking it dead.
        MahoragaConfig.Current.VisibleToOtherEnemies.Value = false;
        Reads(0f, false);
        MahoragaConfig.Current.VisibleToOtherEnemies.Value = true;
        ai.KillEnemyOnOwnerClient();
        Reads(0f, true);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void Death_CleansUpOnceCriesUnlessTheTypeHasItsOwnAndFadesTheMusicFast(bool ownCry)
    {
        using var host = new Host();
        var ai = Spawned(host);
        // With the player 6 m away, the music is above 0.4 volume by the time of the kill.
        host.Player.transform.position = new Vector3(6f, -200f, 0f);
        if (ownCry) ai.dieSFX = new AudioClip();
        Host.Run(6.5f);
        var music = GameObject.Find("MahoragaMusicCoordinator").GetComponent<AudioSource>();
        float before = music.volume;
        // 40 damage kills it outright. The second KillEnemy must not repeat the cleanup or the
        // cry.
        ai.HitEnemy(40, host.Player);
        Assert.True(ai.isEnemyDead);
        ai.KillEnemy();
        Host.Run(0.1f);
        Assert.True(ai.isEnemyDead && ai.creatureAnimator.GetBool("IsDead"));
        // Hit colliders are disabled, and the wheel glow goes dark: both the light and the
        // emissive colour of material 1.
        Assert.All(ai.GetComponentsInChildren<EnemyAICollisionDetect>(true), d => Assert.False(d.GetComponent<Collider>().enabled));
        Assert.False(ai.wheelGlowLight.enabled);
        var block = new MaterialPropertyBlock();
        ai.mainRenderer.GetPropertyBlock(block, 1);
        var glow = block.GetColor("_EmissiveColor");
        Assert.Equal(0f, glow.r + glow.g + glow.b);
        var cries = ai.creatureVoice.Played.Select(p => p.Clip.name).ToList();
        // Exactly one cry plays: the type's own dieSFX when it is set, otherwise the bundled death
        // clip, never both.
        Assert.Equal(ownCry ? new string[0] : new[] { "mahoraga_death" }, cries.Where(n => n == "mahoraga_death"));
        Assert.Equal(1, ai.creatureVoice.Played.Count(p => p.Clip == (ownCry ? ai.dieSFX : ai.audioController.deathClip)));
        Assert.True(before > 0.4f && before - music.volume > 0.26f); // 3/s, not the usual 2.2/s
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void Death_AJoinedPeersCopyDiesOnceWhetherItJoinedBeforeOrAfterTheKill(bool late)
    {
        using var host = new Host();
        var ai = Spawned(host);
        Host.Run(5.5f);
        // The peer's copy joins either before the kill or only after the AI is dead.
        var client = late ? null : host.Join(ai);
        Host.Run(0.1f);
        ai.HitEnemy(40, host.Player);
        Assert.True(RunUntil(() => ai.isEnemyDead, 0.5f));
        client ??= host.Join(ai);
        Host.Run(0.1f);
        // Either way the copy ends dead, with the same animator flag, disabled colliders and
        // single death cry as on the host.
        Assert.True(client.isEnemyDead && client.creatureAnimator.GetBool("IsDead"));
        Assert.All(client.GetComponentsInChildren<EnemyAICollisionDetect>(true), d => Assert.False(d.GetComponent<Collider>().enabled));
        Assert.Equal(1, client.creatureVoice.Played.Count(p => p.Clip.name == "mahoraga_death"));
    }
}
