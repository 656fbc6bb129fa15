/*
 * Drives a spawned MahoragaAI through scripted rounds on a Host and checks its behaviour state,
 * target, destination, animator triggers, its HP and the player's health after each stretch of
 * simulated time. Round writes the config before the round starts, and turns the summon sequence
 * off unless asked, so the AI acts from its first frame. Wall and DoorAheadOfAChase place blocking
 * geometry, and Touch puts the player in contact range. Results depend on the exact durations
 * given to Host.Run and on the seeds given to Random.InitState.
 */
using System.IO;
using System.Linq;
using MahoragaLC.AI;
using UnityEngine;
using UnityEngine.AI;
using Xunit;

namespace MahoragaLC.Tests;

/// <summary>Patrol, chase and melee, hearing, contact, locked doors, regeneration, retaliation.</summary>
public class HuntingTests
{
    /// <summary>An AI node: spawned here, it stands still, facing +z, until its first AI interval.</summary>
    private static readonly Vector3 Node = new(-20f, -200f, -20f);

    /// <summary>
    /// The callback runs on the config directory before StartRound, so the file exists before the
    /// round begins; summon false prepends a section that disables the summon sequence.
    /// </summary>
    private static Host Round(string config = "", bool summon = false)
    {
        var host = new Host(dir =>
        {
            Directory.CreateDirectory(dir);
            // The caller's text is appended after the summon section, so a caller may add further
            // sections such as [Movement] or [Combat].
            File.WriteAllText(Path.Combine(dir, Plugin.PluginGuid + ".cfg"), (summon ? "" : "[Summoning]\nEnableSummonSequence = false\n") + config);
        });
        host.StartRound();
        return host;
    }

    private static void Wall(Vector3 center, Vector3 size)
    {
        // Layer 8 is the layer these tests use for walls that block strikes and noises; the object
        // has only a BoxCollider, with no renderer.
        var wall = new GameObject("Wall") { layer = 8 };
        wall.transform.position = center;
        wall.AddComponent<BoxCollider>().size = size;
    }

    /// <summary>
    /// Counts every trigger whose name starts with "Attack", so cleaves, slams and door bashes all
    /// count alike.
    /// </summary>
    private static int Attacks(MahoragaAI ai) => ai.creatureAnimator.TriggersSet.Count(t => t.StartsWith("Attack"));

    /// <summary>
    /// 0.6 m along the AI's facing is the contact offset; from Node, where the AI faces +z, this
    /// matches Node plus (0, 0, 0.6).
    /// </summary>
    private static void Touch(Host host, MahoragaAI ai) =>
        host.Player.transform.position = ai.transform.position + ai.transform.forward * 0.6f;

    [Fact]
    public void TouchStartsAChaseWithRoarThenTheCleaveLandsAndLostContactIsInvestigatedThenPatrolled()
    {
        using var host = Round();
        var player = host.Player;
        // At 0.95 m to the side the player is outside the 0.6 m contact offset, so the chase
        // starts without a contact attack.
        player.transform.position = Node + new Vector3(0.95f, 0f, 0f);
        var ai = host.Spawn(Node);
        Random.InitState(0); // the roar's pitch, then 0.82: no slam
        Host.Run(0.24f);
        Assert.Equal((int)MahoragaState.Chasing, ai.currentBehaviourStateIndex);
        Assert.Same(player, ai.targetPlayer);
        Assert.Contains(ai.creatureVoice.Played, s => s.Clip.name == "mahoraga_roar" && s.Volume == 1f);

        // After one more second the cleave has landed: health falls from 100 to 45, and the
        // knockback is 9 sideways and 1.5 up.
        Host.Run(1f);
        Assert.Equal(new[] { "AttackCleave" }, ai.creatureAnimator.TriggersSet);
        Assert.Equal(45, player.health);
        Assert.Equal(9f, player.externalForceAutoFade.x, 2);
        Assert.Equal(1.5f, player.externalForceAutoFade.y, 2);
        Host.Run(0.6f);
        Assert.Equal((int)MahoragaState.Chasing, ai.currentBehaviourStateIndex);

        // Moving the player 15 m off loses contact; 1.5 s later the AI investigates within 0.05 m
        // of the last seen spot, and 2 s after that it patrols again.
        Vector3 lastSeen = player.transform.position;
        player.transform.position = new Vector3(15f, -200f, 15f);
        Host.Run(1.5f);
        Assert.Equal((int)MahoragaState.Investigating, ai.currentBehaviourStateIndex);
        Assert.True(Vector3.Distance(lastSeen, ai.destination) < 0.05f);
        Host.Run(2f);
        Assert.Equal((int)MahoragaState.Patrolling, ai.currentBehaviourStateIndex);
    }

    [Theory]
    [InlineData(0, 50f, 2f, false, 45)]
    [InlineData(0, 60f, 2f, false, 100)]
    [InlineData(1, 180f, 2f, false, 35)]
    [InlineData(1, 0f, 4f, false, 100)]
    [InlineData(1, 0f, 2f, true, 100)]
    public void StrikeReachesOnlyPlayersInItsArcAndReachWithAClearLine(int seed, float angle, float distance, bool wall, int health)
    {
        using var host = Round();
        var player = host.Player;
        player.transform.position = Node + new Vector3(0f, 0f, 0.6f);
        var ai = host.Spawn(Node);
        Random.InitState(seed); // the contact's roll: 0.73 cleaves, 0.25 slams
        // Contact starts the attack within 0.02 s; the player is then moved to the tested spot
        // before the strike lands.
        Host.Run(0.02f);
        player.transform.position = Node + Quaternion.Euler(0f, angle, 0f) * Vector3.forward * distance;
        // At angle 0 the player stands 2 m ahead, so a wall 1 m ahead lies between them.
        if (wall) Wall(Node + new Vector3(0f, 1.5f, 1f), new Vector3(3f, 3f, 0.2f));
        Host.Run(1.6f);
        Assert.Equal(seed == 0 ? "AttackCleave" : "AttackSlam", Assert.Single(ai.creatureAnimator.TriggersSet));
        Assert.Equal(health, player.health);
        // Knockback comes only with damage: an untouched player has no external force.
        Assert.Equal(health < 100, player.externalForceAutoFade.sqrMagnitude > 0f);
        // With the player out of contact after the strike, the AI returns to patrolling rather
        // than chasing.
        Assert.Equal((int)MahoragaState.Patrolling, ai.currentBehaviourStateIndex);
    }

    [Fact]
    public void FootstepOfATargetablePlayerStartsAChaseTowardTheNoise()
    {
        using var host = Round();
        var ai = host.Spawn(Node);
        Host.Run(0.02f);
        host.Player.transform.position = Node + new Vector3(8f, 0f, 0f);
        // Hearing acts at once: state, target and destination are checked with no Host.Run in
        // between.
        host.Player.PlayFootstepLocal();
        Assert.Equal((int)MahoragaState.Chasing, ai.currentBehaviourStateIndex);
        Assert.Same(host.Player, ai.targetPlayer);
        Assert.Equal(host.Player.transform.position, ai.destination);
    }

    [Fact]
    public void NoiseWithoutAPlayerIsInvestigatedAndANoiseNearTheSpotRefreshesIt()
    {
        // Investigate speed 1 keeps the AI from reaching the spot 16 m away before the checks.
        using var host = Round("[Movement]\nInvestigateSpeed = 1\n");
        var ai = host.Spawn(Node);
        Host.Run(0.02f);
        var spot = Node + new Vector3(16f, 0f, 0f);
        host.Round.PlayAudibleNoise(spot, 20f, 1f);
        Assert.Equal((int)MahoragaState.Investigating, ai.currentBehaviourStateIndex);
        Assert.Equal(spot, ai.destination);
        Host.Run(6f);
        // A second noise 0.5 m from the spot at 6 s leaves the destination unchanged but keeps the
        // investigation going at 10 s; with no further noise it patrols by 16 s.
        host.Round.PlayAudibleNoise(spot + new Vector3(0.5f, 0f, 0f), 20f, 1f);
        Host.Run(4f);
        Assert.Equal((int)MahoragaState.Investigating, ai.currentBehaviourStateIndex);
        Assert.Equal(spot, ai.destination);
        Host.Run(6f);
        Assert.Equal((int)MahoragaState.Patrolling, ai.currentBehaviourStateIndex);
    }

    [Theory]
    [InlineData("crouching")]
    [InlineData("quiet")]
    [InlineData("wall")]
    [InlineData("repeated")]
    [InlineData("otherSide")]
    public void IgnoredNoisesLeaveItPatrolling(string noise)
    {
        using var host = Round();
        var ai = host.Spawn(Node);
        Host.Run(0.02f);
        var near = Node + new Vector3(8f, 0f, 0f);
        switch (noise)
        {
            case "crouching":
                host.Player.transform.position = Node + new Vector3(5f, 0f, 0f);
                host.Player.isCrouching = true;
                host.Player.PlayFootstepLocal();
                break;
            case "quiet": host.Round.PlayAudibleNoise(Node + new Vector3(10f, 0f, 0f), 20f, 0.5f); break;
            case "wall":
                Wall(Node + new Vector3(4f, 1.5f, 0f), new Vector3(0.2f, 3f, 3f));
                host.Round.PlayAudibleNoise(near, 13f, 0.6f);
                break;
            case "repeated": host.Round.PlayAudibleNoise(near, 13f, 0.6f, 16); break;
            case "otherSide": host.Round.PlayAudibleNoise(new Vector3(-20f, 0f, -20f), 250f, 15f); break;
        }
        // Heard noises act at once in other tests, so 0.3 s is enough for any reaction to show.
        Host.Run(0.3f);
        Assert.Equal((int)MahoragaState.Patrolling, ai.currentBehaviourStateIndex);
    }

    [Fact]
    public void ContactStartsAnAttackAndOnlyAChaseWhileTheAttackCoolsDown()
    {
        using var host = Round();
        host.Player.transform.position = Node + new Vector3(0f, 0f, 0.6f);
        var ai = host.Spawn(Node);
        Host.Run(0.02f); // before the first AI interval only the contact acts
        Assert.Equal((int)MahoragaState.Attacking, ai.currentBehaviourStateIndex);
        // Moving the player 6 m away lets the first attack finish without another; by 1.5 s the AI
        // patrols, and a new contact then starts only a chase, leaving one attack.
        host.Player.transform.position = Node + new Vector3(0f, 0f, 6f);
        Host.Run(1.5f);
        Assert.Equal((int)MahoragaState.Patrolling, ai.currentBehaviourStateIndex);
        Touch(host, ai);
        Host.Run(0.02f);
        Assert.Equal((int)MahoragaState.Chasing, ai.currentBehaviourStateIndex);
        Assert.Equal(1, Attacks(ai));
    }

    [Theory]
    [InlineData("stunned")]
    [InlineData("adapting")]
    [InlineData("attacking")]
    [InlineData("summoning")]
    public void NoContactAttackWhileBusy(string busy)
    {
        using var host = Round(summon: busy == "summoning");
        var ai = host.Spawn(Node);
        Host.Run(0.02f);
        if (busy == "stunned") ai.SetEnemyStunned(true, 2f);
        if (busy == "adapting") for (int i = 0; i < 3; i++) ai.HitEnemy(1);
        if (busy == "attacking") { Touch(host, ai); Host.Run(0.02f); }
        int state = ai.currentBehaviourStateIndex;
        Touch(host, ai);
        // The RPC is called directly, so the busy check must hold on the server path too: state
        // and attack count stay unchanged.
        ai.RequestContactAttackServerRpc(0); // the request as another client would send it
        Host.Run(0.5f);
        Assert.Equal(state, ai.currentBehaviourStateIndex);
        Assert.Equal(busy == "attacking" ? 1 : 0, Attacks(ai));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void LockedDoorAheadInAChaseIsBashedTwiceThenUnlockedAndOpened(bool canForce)
    {
        using var host = Round(canForce ? "" : "[Combat]\nCanForceLockedDoors = false\n");
        var ai = host.Spawn(Node);
        var doorLock = DoorAheadOfAChase(host, locked: true);
        Host.Run(1.5f);
        Assert.True(doorLock.isLocked);
        Host.Run(1.5f);
        Assert.Equal(!canForce, doorLock.isLocked);
        Assert.Equal(canForce, doorLock.isDoorOpened);
        Assert.Equal(canForce ? 2 : 0, Attacks(ai));
    }

    [Fact]
    public void AnUnlockedDoorStillBlockingTheWayOnlySlowsTheChase()
    {
        using var host = Round();
        var ai = host.Spawn(Node);
        var doorLock = DoorAheadOfAChase(host, locked: false);
        float slowest = float.MaxValue;
        // Up to 150 steps of 0.02 s, about 3 s, stopping once the AI passes the door's x; the
        // lowest agent speed within 1.5 m of the door must be 0.8.
        for (int i = 0; i < 150 && ai.transform.position.x < doorLock.transform.position.x; i++)
        {
            Host.Run(0.02f);
            if (Vector3.Distance(ai.transform.position, doorLock.transform.position) < 1.5f) slowest = Mathf.Min(slowest, ai.agent.speed);
        }
        Assert.Equal(0.8f, slowest, 3);
        Assert.Equal(0, Attacks(ai));
        Assert.False(doorLock.isDoorOpened);
    }

    /// <summary>A door 4 m ahead, with its nav-mesh obstacle, and a footstep beyond it that starts a chase through it.</summary>
    private static DoorLock DoorAheadOfAChase(Host host, bool locked)
    {
        // Layer 9 marks the door; the collider is 0.2 m thick, 2.5 m tall and 2 m wide, centred on
        // its half height.
        var door = new GameObject("Door") { layer = 9 };
        door.transform.position = Node + new Vector3(4f, 0f, 0f);
        var box = door.AddComponent<BoxCollider>();
        box.center = new Vector3(0f, 1.25f, 0f);
        box.size = new Vector3(0.2f, 2.5f, 2f);
        var doorLock = door.AddComponent<DoorLock>();
        doorLock.isLocked = locked;
        doorLock.navMeshObstacle = door.AddComponent<NavMeshObstacle>();
        door.AddComponent<AnimatedObjectTrigger>();
        // The first 0.02 s passes before the footstep, as in the other tests.
        Host.Run(0.02f);
        host.Player.transform.position = Node + new Vector3(8f, 0f, 0f);
        host.Player.PlayFootstepLocal();
        // After the footstep sets the chase destination, the player is moved far away, so only the
        // door stands in the AI's way.
        host.Player.transform.position = new Vector3(30f, -200f, 30f);
        return doorLock;
    }

    [Fact]
    public void RegeneratesOnePercentOfMaxHpASecondInWholePointsEightSecondsAfterDamage()
    {
        using var host = Round();
        var ai = host.Spawn(Node);
        Host.Run(0.02f);
        // Four damage from the default max HP leaves 14, so max is 18, and 1% of it is 0.18 HP/s.
        // After the 8 s delay, one whole point needs about 5.6 s more, about 13.6 s in all: still
        // 14 at 13.4 s, 15 at 13.7 s.
        ai.HitEnemy(4);
        Assert.Equal(14, ai.enemyHP);
        Host.Run(13.4f);
        Assert.Equal(14, ai.enemyHP);
        Host.Run(0.3f);
        Assert.Equal(15, ai.enemyHP);
    }

    [Fact]
    public void RegenerationStopsAtMaxHpAndPausesWhileAdapting()
    {
        // 0.1 per second of 100 HP is 10 HP/s after a 1 s delay: 0.5 s of regeneration gives about
        // 5, within 72 to 78; 4 s more reaches and holds 100.
        using var host = Round("[Combat]\nMaxHP = 100\nRegenDelaySeconds = 1\nRegenPercentPerSecond = 0.1\n");
        var ai = host.Spawn(Node);
        Host.Run(0.02f);
        ai.HitEnemy(30);
        Assert.Equal(70, ai.enemyHP);
        Host.Run(1.5f);
        Assert.InRange(ai.enemyHP, 72, 78);
        Host.Run(4f);
        Assert.Equal(100, ai.enemyHP);
        // Three hits of 30 put the AI into adapting; HP is unchanged over the next 2 s, and back
        // at 100 within 4 s more.
        for (int i = 0; i < 3; i++) ai.HitEnemy(30);
        Assert.Equal((int)MahoragaState.Adapting, ai.currentBehaviourStateIndex);
        int hp = ai.enemyHP;
        Host.Run(2f);
        Assert.Equal(hp, ai.enemyHP);
        Host.Run(4f);
        Assert.Equal(100, ai.enemyHP);
    }

    [Fact]
    public void HeavierDecayedAggroTakesTheTargetOnlyWithAClearLeadAndAfterTheLockout()
    {
        // Five hits per adaptation stage and 100 HP keep these hits from causing adaptation or
        // death; a and b stand 30 m from the AI in different directions.
        using var host = Round("[Adaptation]\nHitsPerAdaptationStage = 5\n[Combat]\nMaxHP = 100\n");
        var a = host.Player;
        a.transform.position = Node + new Vector3(30f, 0f, 0f);
        var b = host.AddPlayer(Node + new Vector3(0f, 0f, 30f), 1, true);
        var ai = host.Spawn(Node);
        Host.Run(0.1f);
        ai.HitEnemy(1, a);
        Host.Run(0.3f);
        Assert.Same(a, ai.targetPlayer);
        // b's single hit ties a's and gives no clear lead, so a stays the target; b's next 2
        // points give b a lead, and b takes over.
        ai.HitEnemy(1, b);
        Host.Run(0.3f);
        Assert.Same(a, ai.targetPlayer);
        ai.HitEnemy(2, b);
        Host.Run(0.3f);
        Assert.Same(b, ai.targetPlayer);
        // a's 6 points outweigh b's, yet b stays the target for 1.5 s, and a takes over by 3 s.
        ai.HitEnemy(6, a);
        Host.Run(1.5f);
        Assert.Same(b, ai.targetPlayer);
        Host.Run(1.5f);
        Assert.Same(a, ai.targetPlayer);
    }
}
