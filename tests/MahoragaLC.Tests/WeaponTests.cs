/*
 * Drives the game's real weapon code against a spawned Mahoraga and reads the results from its HP,
 * behaviour state, stun timer, played clips and private adaptation system. Round writes a config
 * that skips the summon unless asked. Give puts an item in a player's hand as held on the server,
 * and Face stands the player 1.2 m away looking at the AI so a shovel or knife swing connects.
 * Each weapon is checked to count in its own category, and zap and flash stuns are checked to
 * shorten by stage and stop once adapted.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using GameNetcodeStuff;
using MahoragaLC.AI;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace MahoragaLC.Tests;

/// <summary>The game's weapons, the joint shovel strike and stuns.</summary>
public class WeaponTests
{
    /// <summary>
    /// Two bare GrabbableObject subclasses give held items of distinct types with no built-in
    /// category.
    /// </summary>
    private class Blade : GrabbableObject { }
    private class Axe : GrabbableObject { }

    private static Host Round(bool summon = false)
    {
        var host = new Host(dir => { if (!summon) File.WriteAllText(Path.Combine(dir, Plugin.PluginGuid + ".cfg"), "[Summoning]\nEnableSummonSequence = false\n"); });
        host.StartRound();
        return host;
    }

    /// <summary>
    /// Reads the private _adaptation field by reflection, so renaming it breaks these tests at run
    /// time rather than at compile time.
    /// </summary>
    private static MahoragaAdaptationSystem Adaptation(MahoragaAI ai) =>
        (MahoragaAdaptationSystem)typeof(MahoragaAI).GetField("_adaptation", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(ai);

    private static T Give<T>(PlayerControllerB player) where T : GrabbableObject
    {
        // Marks the item as held from both sides: the item's holder and the player's server-held
        // object.
        var item = new GameObject(typeof(T).Name).AddComponent<T>();
        item.playerHeldBy = player;
        item.isHeld = true;
        player.currentlyHeldObjectServer = item;
        return item;
    }

    /// <summary>Stands the player 1.2 m from it (side given as a yaw) and faces it.</summary>
    private static PlayerControllerB Face(PlayerControllerB player, MahoragaAI ai, float yaw = 0f)
    {
        // Yaw 0 puts the player on the -z side of the AI; 90, 180 and 270 move it round.
        Vector3 side = Quaternion.Euler(0f, yaw, 0f) * Vector3.back;
        player.transform.position = ai.transform.position + side * 1.2f;
        player.transform.rotation = Quaternion.LookRotation(-side);
        return player;
    }

    private static void Shovel(PlayerControllerB player, MahoragaAI ai, float yaw = 0f)
    {
        ((Shovel)Face(player, ai, yaw).currentlyHeldObjectServer).HitShovel();
        // The 0.1 s step lets the hit be processed before the next call or assertion.
        Host.Run(0.1f);
    }

    /// <summary>
    /// Counts wheel-turn clips within a pitch band; the tests tell the kinds of wheel sound apart
    /// only by pitch.
    /// </summary>
    private static int Sounds(MahoragaAI ai, float minPitch, float maxPitch) =>
        ai.creatureVoice.Played.Count(s => s.Clip.name == "mahoraga_wheel_turn" && s.Pitch >= minPitch && s.Pitch <= maxPitch);

    [Fact]
    public void ShovelHitsTurnTheWheelAdaptThenDeflect()
    {
        using var host = Round();
        var ai = host.Spawn(new Vector3(0f, -200f, 0f));
        Host.Run(0.5f);
        Give<Shovel>(host.Player);
        // A landmine 3 m away, with a 3.5 m range, takes 18 HP down to 12 and turns the wheel once
        // for explosions.
        Landmine.SpawnExplosion(ai.transform.position + Vector3.forward * 3f, damageRange: 3.5f);
        Assert.Equal(12, ai.enemyHP);
        var adaptation = Adaptation(ai);

        Shovel(host.Player, ai);
        Shovel(host.Player, ai);
        // Two shovel hits reach stage 2 with two clicks in the 1.28 to 1.38 band. The first deals
        // 1 and the second's 0.6 is carried, so HP is 11.
        Assert.Equal((2, 2, 11), (adaptation.GetStage(AdaptationCategory.Shovel), Sounds(ai, 1.28f, 1.38f) - 1, ai.enemyHP)); // less the landmine's click
        Shovel(host.Player, ai);
        Assert.True(adaptation.IsAdapted(AdaptationCategory.Shovel));
        // The third hit adapts and heals round(18 x 0.2) = 4, with one wheel sound at pitch 1.
        Assert.Equal(11 + Mathf.RoundToInt(18 * 0.2f), ai.enemyHP);
        Assert.Equal(1, Sounds(ai, 1f, 1f));
        // It stays Adapting for at least 2 s and is chasing the striker by 2.2 s.
        Host.Run(2f);
        Assert.Equal((int)MahoragaState.Adapting, ai.currentBehaviourStateIndex);
        Host.Run(0.2f);
        Assert.Equal(((int)MahoragaState.Chasing, host.Player), (ai.currentBehaviourStateIndex, ai.targetPlayer));

        Shovel(host.Player, ai);
        // A hit after adapting deals nothing and plays the wheel sound in the 1.42 to 1.52 band
        // once.
        Assert.Equal((15, 1), (ai.enemyHP, Sounds(ai, 1.42f, 1.52f)));
    }

    [Theory]
    [InlineData("landmine", AdaptationCategory.Explosion, 12)]
    [InlineData("shotgun", AdaptationCategory.Shotgun, 13)]
    [InlineData("knife", AdaptationCategory.Knife, 17)]
    public void EachWeaponCountsInItsOwnCategory(string weapon, AdaptationCategory category, int hp)
    {
        using var host = Round();
        var ai = host.Spawn(new Vector3(0f, -200f, 0f));
        Host.Run(0.5f);
        // From 18 HP, the landmine deals 6, the shotgun 5 and the knife 1, each counting as one
        // exposure of its own category.
        Strike(host, ai, weapon);
        Assert.Equal((1, hp), (Adaptation(ai).GetExposureCount(category), ai.enemyHP));
    }

    private static void Strike(Host host, MahoragaAI ai, string weapon)
    {
        var player = Face(host.Player, ai);
        var eye = player.gameplayCamera.transform;
        switch (weapon)
        {
            case "landmine": Landmine.SpawnExplosion(ai.transform.position + Vector3.forward, damageRange: 2f); break;
            case "shotgun": Give<ShotgunItem>(player).ShootGun(eye.position, eye.forward); break;
            case "knife": Give<KnifeItem>(player).HitKnife(); break;
            case "shovel": Give<Shovel>(player).HitShovel(); break;
        }
    }

    [Fact]
    public void ModdedWeaponTypesGetACategoryEach()
    {
        using var host = Round();
        var ai = host.Spawn(new Vector3(0f, -200f, 0f));
        Host.Run(0.5f);
        // Blade is given twice, so the two types get categories 12 and 13 in order of first hit,
        // and the second Blade hit adds to Blade's own count.
        foreach (var give in new System.Action[] { () => Give<Blade>(host.Player), () => Give<Axe>(host.Player), () => Give<Blade>(host.Player) })
        {
            give();
            ai.HitEnemyOnLocalClient(1, Vector3.forward, host.Player, false, 0);
        }
        Assert.Equal((2, 1), (Adaptation(ai).GetExposureCount((AdaptationCategory)12), Adaptation(ai).GetExposureCount((AdaptationCategory)13)));
    }

    [Theory]
    [InlineData("shovel", false)]
    [InlineData("knife", true)]
    public void OnlyTheShovelLeavesTheLastHp(string weapon, bool dies)
    {
        using var host = Round();
        var ai = host.Spawn(new Vector3(0f, -200f, 0f));
        Host.Run(0.5f);
        // At 1 HP, only a shovel hit stops short of death.
        ai.enemyHP = 1;
        Strike(host, ai, weapon);
        Host.Run(0.1f);
        Assert.Equal((dies, dies ? 0 : 1), (ai.isEnemyDead, ai.enemyHP));
        Assert.Equal(dies, ai.creatureAnimator.GetBool("IsDead"));
    }

    [Theory]
    [InlineData(4, 0.1f, true)]
    [InlineData(3, 0.1f, false)]
    [InlineData(4, 1f, false)]
    public void FourShovelsWithinTheWindowsKill(int players, float lastDelay, bool dies)
    {
        using var host = Round();
        var ai = host.Spawn(new Vector3(0f, -200f, 0f));
        Host.Run(0.5f);
        // The first striker is the host's player and the rest are added with ids 1 to 3. Shovel's
        // yaw of 90 x i brings each one in from a different side.
        var strikers = Enumerable.Range(0, players).Select(i => i == 0 ? host.Player : host.AddPlayer(Vector3.zero, (ulong)i, true)).ToList();
        strikers.ForEach(p => Give<Shovel>(p));
        for (int i = 0; i < players; i++)
        {
            // Each Shovel call runs 0.1 s. So the fourth hit lands 0.4 s after the first with the
            // 0.1 s delay, and 1.3 s after with 1 s, which is outside the window. Three players
            // never complete a round.
            if (i == 3) Host.Run(lastDelay);
            Shovel(strikers[i], ai, 90f * i);
        }
        Assert.Equal(dies, ai.isEnemyDead);
    }

    [Fact]
    public void ZapShocksShrinkByStageAndAdapt()
    {
        using var host = Round(summon: true);
        var ai = host.Spawn(new Vector3(0f, -200f, 0f));
        var zap = Give<PatcherTool>(host.Player);
        var adaptation = Adaptation(ai);
        Host.Run(1f);
        // A shock during the summon stuns nothing.
        zap.ShockEnemy(ai);
        Host.Run(0.1f);
        zap.StopShocking();
        Assert.True(ai.stunNormalizedTimer <= 0f);
        Host.Run(4.5f);

        // After the summon, the first counted shock stuns fully and reaches stage 1.
        zap.ShockEnemy(ai);
        Assert.Equal((1f, 1), (ai.stunNormalizedTimer, adaptation.GetStage(AdaptationCategory.ZapGun)));
        zap.StopShocking();
        Host.Run(2f);
        // Two seconds of silence start a new stream. This shock counts toward stage 2 and lasts
        // 0.6, from stage 1's resistance.
        zap.ShockEnemy(ai);
        Assert.Equal(0.6f, ai.stunNormalizedTimer, 3);
        Host.Run(2.8f);
        // 2.8 s into the beam it has not counted again. At 3.2 s it counts the third exposure,
        // adapts and enters Adapting, with no indefinite stun.
        Assert.Equal((2, (int)MahoragaState.Chasing), (adaptation.GetStage(AdaptationCategory.ZapGun), ai.currentBehaviourStateIndex));
        Host.Run(0.4f);
        Assert.Equal((true, (int)MahoragaState.Adapting, 0), (adaptation.IsAdapted(AdaptationCategory.ZapGun), ai.currentBehaviourStateIndex, ai.stunnedIndefinitely));
        zap.StopShocking();
        Host.Run(2.5f);

        // Once adapted, shocks no longer stun.
        zap.ShockEnemy(ai);
        Host.Run(0.1f);
        Assert.Equal((0, true), (ai.stunnedIndefinitely, ai.stunNormalizedTimer <= 0f));
    }

    [Fact]
    public void FlashStunsShortenThenAdaptForTheirSource()
    {
        using var host = Round(summon: true);
        var ai = host.Spawn(new Vector3(0f, -200f, 0f));
        Give<PatcherTool>(host.Player);
        var sent = new List<float>();
        // Replaces the RPC handler under that id with one that records the float it carries, so
        // each stun time sent out can be compared.
        NetworkManager.__rpc_func_table[1649993326u] = (_, reader, _) => { reader.ReadValueSafe(out float remaining); sent.Add(remaining); };
        var stuns = new List<float>();
        Host.Run(1f);
        for (int i = 0; i < 4; i++)
        {
            var grenade = new GameObject("Flash").AddComponent<StunGrenadeItem>();
            grenade.transform.position = ai.transform.position + Vector3.right * 3f;
            grenade.enemyStunTime = 2f;
            grenade.playerThrownBy = host.Player;
            // The third flash calls the static StunExplosion with the thrower passed in, rather
            // than the grenade's own explode.
            if (i == 2) StunGrenadeItem.StunExplosion(grenade.transform.position, true, 1f, 2f, 1f, false, null, host.Player);
            else grenade.ExplodeStunGrenade();
            stuns.Add(ai.stunNormalizedTimer);
            Host.Run(i == 0 ? 4.5f : 2.6f);
        }
        // The first flash lands during the summon and leaves the timer at -1. After that the 2 s
        // stun lasts 2, then 0.6 x 2 = 1.2, then 0.
        Assert.Equal(new[] { -1f, 2f, 1.2f, 0f }, stuns.Select(s => Mathf.Round(s * 100f) / 100f));
        // Every applied stun time is sent out through that RPC.
        Assert.Equal(stuns.Skip(1), sent);
        // Flashes never count toward the zap gun the thrower holds.
        Assert.Equal((1, 1, 0), (Adaptation(ai).WheelStepCount, Sounds(ai, 1.28f, 1.38f), Adaptation(ai).GetExposureCount(AdaptationCategory.ZapGun)));

        Give<Shovel>(host.Player);
        // Three shovel hits adapt it, and a stun during Adapting is not applied.
        for (int i = 0; i < 3; i++) Shovel(host.Player, ai);
        ai.SetEnemyStunned(true, 2f);
        Host.Run(0.1f);
        Assert.Equal((int)MahoragaState.Adapting, ai.currentBehaviourStateIndex);
        Assert.True(ai.stunNormalizedTimer <= 0f);
    }
}
