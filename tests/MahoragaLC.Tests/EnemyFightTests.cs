/*
 * Tests fights between Mahoraga and game enemies. Each enemy is built as a template under an
 * inactive holder, then spawned through the round's SpawnEnemyGameObject, so the test works with
 * the spawned copy. Strikes are delivered by calling the collision detector's private
 * OnTriggerStay through reflection, one at a time. Old Birds get a 10 m body mesh, an eye, a gun
 * point, missile and explosion templates and a blast sound, which drive hunting, the HP floor
 * under blasts, growth toward the bird's height (synced to a client copy) and missile aiming.
 * Unlike AmbushTraversalTests, this file's RunUntil steps 0.02 s, which its timing windows rely
 * on.
 */
using System;
using System.Linq;
using System.Reflection;
using LethalLib.Modules;
using MahoragaLC.AI;
using MahoragaLC.Config;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using Xunit;

namespace MahoragaLC.Tests;

/// <summary>Fights with other enemies and Old Birds, growth, Old Bird compatibility.</summary>
public class EnemyFightTests
{
    /// <summary>
    /// Behaviour state index for fighting an enemy. The tests also use 2 as the player chase and
    /// wait for the AI to leave both 6 and 3 before judging the next state.
    /// </summary>
    private const int Engaging = 6;

    /// <summary>
    /// The summon is turned off so the AI acts at once; the optional callback then adjusts config
    /// for the test.
    /// </summary>
    private static Host Round(bool outside, Action<MahoragaConfig> config = null)
    {
        var host = new Host();
        host.StartRound(outside);
        MahoragaConfig.Current.EnableSummonSequence.Value = false;
        config?.Invoke(MahoragaConfig.Current);
        return host;
    }

    /// <summary>
    /// Indoor spawns (y below -100) pass null; outdoor ones use the prefab of the first
    /// outside-spawn entry registered with LethalLib.
    /// </summary>
    private static MahoragaAI SpawnMahoraga(Host host, Vector3 at) =>
        host.Spawn(at, at.y < -100f ? null : Enemies.spawnableEnemies.First(e => e.spawnType == Enemies.SpawnType.Outside).enemy);

    /// <summary>A game enemy's prefab (network object, agent, its AI, a collision child), kept out of the scene and spawned by the round.</summary>
    private static T SpawnEnemy<T>(Host host, Vector3 at, Action<T, Transform> build = null) where T : EnemyAI
    {
        var holder = new GameObject("Prefabs");
        // The template holder is inactive, so the template's components do not act in the scene;
        // only the spawned copy does.
        holder.SetActive(false);
        var root = Child(holder.transform, typeof(T).Name, Vector3.zero).gameObject;
        root.AddComponent<NetworkObject>();
        root.AddComponent<NavMeshAgent>().speed = 4f;
        var ai = root.AddComponent<T>();
        // The enemy is flagged outdoor when spawned above y = -100, matching SpawnMahoraga's
        // split.
        ai.enemyType = new EnemyType { enemyName = root.name, enemyPrefab = root, isOutsideEnemy = at.y > -100f };
        ai.moveTowardsDestination = false;
        var collision = Child(root.transform, "Collision", Vector3.zero).gameObject;
        collision.layer = 19;
        collision.tag = "Enemy";
        var box = collision.AddComponent<BoxCollider>();
        box.isTrigger = true;
        // The trigger box is 1 x 2 x 1, centred 1 m up, so it reaches from the feet to 2 m.
        box.center = Vector3.up;
        box.size = new Vector3(1f, 2f, 1f);
        var detect = collision.AddComponent<EnemyAICollisionDetect>();
        detect.mainScript = ai;
        detect.canCollideWithEnemies = true;
        build?.Invoke(ai, holder.transform);
        // The round spawns a network copy of the template. The copy's component is returned, so
        // tests never touch the template.
        host.Round.SpawnEnemyGameObject(at, 0f, 0, ai.enemyType).TryGet(out NetworkObject spawned);
        return spawned.GetComponent<T>();
    }

    /// <summary>An Old Bird 10 m tall (mesh bounds) with its gun, missile, explosion and sound.</summary>
    private static RadMechAI SpawnOldBird(Host host, Vector3 at) => SpawnEnemy<RadMechAI>(host, at, (bird, holder) =>
    {
        var box = bird.GetComponentInChildren<BoxCollider>(true);
        box.center = Vector3.up * 5f;
        // The collider is 3 x 10 x 3, centred 5 m up: from the ground to 10 m, the same height as
        // the mesh below.
        box.size = new Vector3(3f, 10f, 3f);
        bird.ownCollider = box;
        // The SkinnedMeshRenderer stub copies these mesh bounds into localBounds, so the renderer
        // reports a 10 m tall body.
        Child(bird.transform, "Body", Vector3.zero).gameObject.AddComponent<SkinnedMeshRenderer>().sharedMesh =
            new Mesh { bounds = new Bounds(Vector3.up * 5f, new Vector3(4f, 10f, 4f)) };
        bird.eye = Child(bird.transform, "Eye", new Vector3(0f, 8f, 0.5f));
        // The arm and muzzle are one transform, 7 m up and 2.5 m forward.
        bird.gunArm = bird.gunPoint = Child(bird.transform, "GunPoint", new Vector3(0f, 7f, 2.5f));
        bird.missilePrefab = Child(holder, "Missile", Vector3.zero).gameObject;
        bird.missilePrefab.AddComponent<RadMechMissile>();
        // The missile and explosion templates also sit under the inactive holder; their copies
        // appear in the scene.
        bird.explosionPrefab = Child(holder, "Explosion", Vector3.zero).gameObject;
        bird.largeExplosionSFX = new[] { new AudioClip { name = "LargeExplosion", length = 2f } };
        bird.explosionAudio = bird.gameObject.AddComponent<AudioSource>();
    });

    private static Transform Child(Transform parent, string name, Vector3 local)
    {
        var t = new GameObject(name).transform;
        t.SetParent(parent);
        t.localPosition = local;
        return t;
    }

    /// <summary>One strike: what Unity sends while the attacker's detector overlaps the victim's collider.
    /// The detector is left unable to strike again, so each strike is the test's own.</summary>
    private static void Touch(EnemyAI attacker, EnemyAI victim)
    {
        var detect = attacker.GetComponentInChildren<EnemyAICollisionDetect>();
        // It is re-enabled first because the previous Touch left it false.
        detect.canCollideWithEnemies = true;
        typeof(EnemyAICollisionDetect).GetMethod("OnTriggerStay", BindingFlags.Instance | BindingFlags.NonPublic)!
            .Invoke(detect, new object[] { Collider(victim) });
        detect.canCollideWithEnemies = false;
    }

    /// <summary>
    /// Returns the collider on the detector's own object, i.e. the trigger on the "Collision"
    /// child.
    /// </summary>
    private static Collider Collider(EnemyAI enemy) => enemy.GetComponentInChildren<EnemyAICollisionDetect>().GetComponent<Collider>();

    private static bool RunUntil(Func<bool> done, float seconds)
    {
        // done is checked before each 0.02 s step, so timings are measured to about 0.02 s, as the
        // 0.44–0.5 s window at the end of the Old Bird test needs.
        for (float t = 0f; t < seconds; t += 0.02f)
        {
            if (done()) return true;
            Host.Run(0.02f);
        }
        return done();
    }

    private static Transform Find(EnemyAI ai, string name) => ai.GetComponentsInChildren<Transform>(true).First(t => t.name == name);

    /// <summary>
    /// Unity names instantiated copies with a "(Clone)" suffix, so this finds every explosion
    /// spawned from the template.
    /// </summary>
    private static Transform[] Explosions() => UnityEngine.Object.FindObjectsOfType<Transform>().Where(t => t.name == "Explosion(Clone)").ToArray();

    [Fact]
    public void EnemyThatStrikesItIsFoughtUntilDeadThenThePlayerIsChasedAgain()
    {
        using var host = Round(false);
        host.Player.transform.position = new Vector3(6f, -200f, 0f);
        var ai = SpawnMahoraga(host, new Vector3(0f, -200f, 0f));
        Host.Run(0.2f);
        // A player hit puts it in the chase, state 2.
        ai.HitEnemy(1, host.Player, true);
        Assert.Equal(2, ai.currentBehaviourStateIndex);
        var baboon = SpawnEnemy<BaboonBirdAI>(host, new Vector3(-1.5f, -200f, 0f));
        // 4 HP ensures the baboon dies within the 10 s the test waits.
        baboon.enemyHP = 4;
        Touch(baboon, ai);
        Assert.True(RunUntil(() => ai.currentBehaviourStateIndex == Engaging, 0.5f));
        // While engaging an enemy it drops its player target.
        Assert.Null(ai.targetPlayer);
        Assert.True(RunUntil(() => baboon.isEnemyDead, 10f));
        Assert.True(baboon.enemyHP <= 0);
        Assert.True(RunUntil(() => ai.currentBehaviourStateIndex != Engaging && ai.currentBehaviourStateIndex != 3, 2f));
        Assert.Equal(2, ai.currentBehaviourStateIndex);
        // Once the baboon is dead, it returns to the chase of the same player.
        Assert.Same(host.Player, ai.targetPlayer);
    }

    [Theory]
    [InlineData("too far", -25f)]
    [InlineData("unreachable", 44f)]
    [InlineData("time out", 21.5f)]
    public void EnemyItGivesUpOnIsIgnoredForTheCooldown(string why, float x)
    {
        using var host = Round(false, c => { c.DisengageCooldownSeconds.Value = 5f; c.EnemyGrudgeHalfLifeSeconds.Value = 30f; });
        var ai = SpawnMahoraga(host, new Vector3(20f, -200f, 0f));
        var baboon = SpawnEnemy<BaboonBirdAI>(host, new Vector3(21.5f, -200f, 0f));
        baboon.enemyHP = 100;
        Host.Run(0.2f);
        Touch(baboon, ai);
        Assert.True(RunUntil(() => ai.currentBehaviourStateIndex == Engaging, 0.5f), why);
        float start = Time.time;
        // Moving the baboon forces each way of giving up. x = -25 is 45 m away (too far), x = 44
        // is "unreachable", and 21.5 leaves it in place so only the time limit ends the fight. The
        // InRange bounds below follow: too far [0, 1] s, unreachable [8, 20] s, time out [15, 20]
        // s.
        baboon.transform.position = new Vector3(x, -200f, 0f);
        Assert.True(RunUntil(() => ai.currentBehaviourStateIndex is not Engaging and not 3, 20f), why);
        Assert.InRange(Time.time - start, why == "time out" ? 15f : why == "unreachable" ? 8f : 0f, why == "too far" ? 1f : 20f);
        Assert.False(baboon.isEnemyDead);
        for (int strike = 0; strike < 2; strike++)
        {
            baboon.transform.position = ai.transform.position + Vector3.right * 1.5f;
            Touch(baboon, ai);
            // The first new strike is ignored for the full 4 s wait. With the 1.5 s pause after
            // it, the second strike comes about 5.5 s after giving up, past the 5 s cooldown, and
            // must re-engage within 3 s.
            Assert.Equal(strike == 1, RunUntil(() => ai.currentBehaviourStateIndex == Engaging, strike == 0 ? 4f : 3f));
            Host.Run(1.5f);
        }
    }

    [Theory]
    [InlineData(true, 250f, -200f)]
    [InlineData(false, 250f, -200f)]
    [InlineData(true, 10f, -200f)]
    [InlineData(true, 250f, 0f)]
    public void OldBirdOnItsSideIsHuntedUnprovokedWornDownAndDestroyed(bool fight, float seekRange, float birdY)
    {
        using var host = Round(false, c => { c.FightOldBirds.Value = fight; c.OldBirdSeekRange.Value = seekRange; c.OldBirdHitsToDestroy.Value = 5f; });
        // Explosions are counted as children of this container below.
        host.Round.mapPropsContainer = new GameObject("MapProps");
        host.Player.transform.position = new Vector3(10f, -200f, 0f);
        var ai = SpawnMahoraga(host, new Vector3(0f, -200f, 0f));
        var bird = SpawnOldBird(host, new Vector3(0f, birdY, 20f));
        var triggers = ai.creatureAnimator.TriggersSet;
        // Each skip case is checked: fighting off, a seek range of 10 m when the bird is 20 m
        // away, or the bird outdoors (y = 0) while Mahoraga is inside. None may lead to engaging
        // or an alerted bird within 10 s.
        if (!fight || seekRange < 20f || birdY > -100f)
        {
            Assert.False(RunUntil(() => ai.currentBehaviourStateIndex == Engaging || bird.isAlerted, 10f));
            return;
        }
        Assert.True(RunUntil(() => ai.currentBehaviourStateIndex == Engaging, 0.5f));
        Assert.True(RunUntil(() => bird.isAlerted, 10f));
        Assert.Same(ai, bird.targetedThreat.threatScript);
        Assert.Equal(1, bird.currentBehaviourStateIndex);
        int shakes = 0;
        Assert.True(RunUntil(() =>
        {
            // The shake count is recorded while the bird is alive, so the Big shake must come from
            // its death.
            if (!bird.isEnemyDead) shakes = HUDManager.Instance.Shakes.Count;
            return bird.isEnemyDead;
        }, 30f));
        // Durability 5: a cleave wears 1, a slam 2; the strike that took it to 0 was the last one.
        int[] worn = triggers.Select(t => t == "AttackSlam" ? 2 : t == "AttackCleave" ? 1 : 0).Where(w => w > 0).ToArray();
        // For example, cleave, slam, cleave, slam wears 1, 2, 1, 2 = 6 with a last strike of 2,
        // which gives the range 5..6. Three cleaves and a slam also sum to 5 and pass.
        Assert.InRange(worn.Sum(), 5, 4 + worn.Last());
        Assert.True(bird.stunNormalizedTimer > 0f && bird.agent.speed == 0f);
        var props = host.Round.mapPropsContainer.transform;
        // Its destruction leaves exactly three explosion copies under the map props container.
        Assert.Equal(3, Enumerable.Range(0, props.childCount).Count(i => props.GetChild(i).name == "Explosion(Clone)"));
        Assert.Contains(props.GetComponentsInChildren<AudioSource>().SelectMany(a => a.Played), p => p.Clip == bird.largeExplosionSFX[0]);
        Assert.Contains(ScreenShakeType.Big, HUDManager.Instance.Shakes.Skip(shakes));
        float destroyedAt = Time.time;
        Assert.True(RunUntil(() => bird == null, 1f));
        // The bird object is removed 0.44–0.5 s after death, measured in 0.02 s steps.
        Assert.InRange(Time.time - destroyedAt, 0.44f, 0.5f);
    }

    [Theory]
    [InlineData(1, 3)]
    [InlineData(2, 2)]
    public void OneOldBirdsBlastsStopAtTheHpFloorButAVolleyCanKill(int birds, int volley)
    {
        // FightOldBirds is off, so Mahoraga only takes blasts and never strikes back.
        using var host = Round(false, c => { c.FightOldBirds.Value = false; c.OldBirdVolleyBaseCount.Value = volley; });
        var ai = SpawnMahoraga(host, new Vector3(0f, -200f, 0f));
        // The birds stand 10 m apart along x, 20 m ahead: one at x = -10, or a second at x = 0.
        var flock = Enumerable.Range(0, birds).Select(i => SpawnOldBird(host, new Vector3(10f * i - 10f, -200f, 20f))).ToList();
        Host.Run(0.2f);
        int lowest = 18;
        for (int round = 0; round < 40 && !ai.isEnemyDead; round++)
            foreach (var bird in flock)
            {
                // Every bird blasts 1 m above it in turn, 0.2 s apart, for up to 40 rounds or
                // until it dies.
                bird.StartExplosion(ai.transform.position + Vector3.up, Vector3.forward, true);
                Host.Run(0.2f);
                lowest = Math.Min(lowest, ai.enemyHP);
            }
        // The floor is MaxHP (18) x OldBirdSoloHpFloorFraction (0.3), rounded, until OldBirdVolleyBaseCount Old Birds fire in the window.
        Assert.Equal(birds >= volley, ai.isEnemyDead);
        // 18 x 0.3 = 5.4, rounded to 5. With 1 bird and a volley count of 3, HP never goes below
        // 5. With 2 birds and a count of 2, the volley kills it.
        if (birds < volley) Assert.Equal(5, lowest);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void EachNewOutdoorOldBirdBlastGrowsItTowardTheOldBirdsHeight(bool outside)
    {
        using var host = Round(outside, c => c.FightOldBirds.Value = false);
        float y = outside ? 0f : -200f;
        var ai = SpawnMahoraga(host, new Vector3(0f, y, 0f));
        var bird = SpawnOldBird(host, new Vector3(0f, y, 20f));
        Host.Run(0.2f);
        var client = host.Join(ai); // a client peer, which gets the target with each step
        Transform model = Find(ai, "ModelContainer"), scan = Find(ai, "ScanNode"), collision = Collider(ai).transform;
        Vector3 eye = ai.eye.localPosition;
        float scanY = scan.localPosition.y, radius = ai.agent.radius;
        // OldBirdHeightMultiplier 1.5 x the Old Bird's 10 m over Mahoraga's own height, in GrowthStepsToMatch (6) steps.
        float target = 10f * 1.5f / ai.GetComponentInChildren<SkinnedMeshRenderer>().sharedMesh.bounds.size.y;
        for (int blast = 1; blast <= 7; blast++)
        {
            bird.StartExplosion(ai.transform.position + Vector3.up * 2f, Vector3.forward, true);
            // 3 s per blast lets each growth step finish and reach the client before the next
            // blast.
            Host.Run(3f);
            // Indoors the scale stays at 1 whatever the blasts.
            Assert.Equal(outside ? Math.Min(1f + blast * (target - 1f) / 6f, target) : 1f, ai.ScaleFactor, 3);
            Assert.Equal(ai.ScaleFactor, client.ScaleFactor, 3);
        }
        float s = ai.ScaleFactor;
        Assert.Equal(s, model.localScale.y, 3);
        Assert.Equal(s, collision.localScale.x, 3);
        Assert.Equal(scanY * s, scan.localPosition.y, 3);
        Assert.Equal(eye * s, ai.eye.localPosition);
        // The agent radius grows 70% of the way toward the scale, and only outdoors. For example,
        // s = 2 gives radius x 1.7.
        Assert.Equal(outside ? radius * Mathf.Lerp(1f, s, 0.7f) : radius, ai.agent.radius, 3);
    }

    /// <summary>Mahoraga, and an Old Bird 25 m away alerted to it as its threat.</summary>
    private static (MahoragaAI, RadMechAI) OldBirdTargetingIt(Host host)
    {
        var ai = SpawnMahoraga(host, Vector3.zero);
        var bird = SpawnOldBird(host, new Vector3(0f, 0f, 25f));
        Host.Run(0.2f);
        bird.SetTargetedThreat(ai, ai.transform.position, 25f);
        // The bird is put directly onto Mahoraga, 25 m away, without having to notice it first.
        bird.SetMechAlertedToThreat();
        return (ai, bird);
    }

    [Fact]
    public void OldBirdTargetingItWalksToGroundAimsAtTheChestAndItsMissileExplodesOnIt()
    {
        using var host = Round(true, c => { c.FightOldBirds.Value = false; c.GrowthEnabled.Value = false; });
        var (ai, bird) = OldBirdTargetingIt(host);
        Assert.True(RunUntil(() => UnityEngine.Object.FindObjectsOfType<RadMechMissile>().Any(), 5f));
        Vector3 flat = bird.destination - ai.transform.position;
        Assert.Equal(0f, flat.y, 3);
        // The bird's destination is at Mahoraga's own height and within 2 m of it across the
        // ground.
        Assert.InRange(flat.magnitude, 0f, 2f);
        // The aim point is 1.8 m up plus one second of its threat velocity; the bird's last seen
        // position must be within 0.2 m of it.
        Vector3 chest = ai.transform.position + Vector3.up * 1.8f + ((IVisibleThreat)ai).GetThreatVelocity();
        Assert.InRange(Vector3.Distance(chest, bird.targetedThreat.lastSeenPosition), 0f, 0.2f);
        Assert.True(RunUntil(() => ai.enemyHP < 18, 3f));
        Assert.Equal(18 - 6, ai.enemyHP); // the blast's force 6, once: the direct hit adds nothing to the blast around it
        // The single explosion is within 1 m of Mahoraga's collider bounds; SqrDistance is
        // squared, so 1 is still 1 m.
        Assert.InRange(Collider(ai).bounds.SqrDistance(Explosions().Single().position), 0f, 1f);
    }

    [Theory]
    [InlineData(8)]
    [InlineData(3)]
    public void WallOrPlayerInFrontOfItHandsTheMissileToTheOriginalCollision(int layer)
    {
        using var host = Round(true, c => { c.FightOldBirds.Value = false; c.GrowthEnabled.Value = false; });
        var (ai, bird) = OldBirdTargetingIt(host);
        Vector3 obstacle = default;
        RadMechMissile missile = null;
        float speed = 0f;
        int before = 0;
        Assert.True(RunUntil(() =>
        {
            var first = UnityEngine.Object.FindObjectsOfType<RadMechMissile>().FirstOrDefault();
            // gain is the speed change of the same missile since the previous step. It is NaN on
            // first sight or when a different missile appears, so no obstacle is placed that step.
            float gain = first != null && first == missile ? first.currentMissileSpeed - speed : float.NaN;
            (missile, speed) = (first, first?.currentMissileSpeed ?? 0f);
            var ray = first == null ? default : new Ray(first.transform.position, first.transform.forward);
            // Mahoraga comes within the missile's look-ahead next frame: put the obstacle half way to it now.
            if (float.IsNaN(gain) || !Collider(ai).bounds.IntersectRay(ray, out float hit) || hit > 0.6f * (speed + gain)) return false;
            obstacle = ray.GetPoint(hit / 2f);
            before = Explosions().Length;
            // Layer 3 adds a player 1 m below the halfway point; any other layer gets a 0.5 m wall
            // cube on that layer at the point itself.
            var block = layer == 3 ? host.AddPlayer(obstacle - Vector3.up, 1, false).gameObject : new GameObject("Wall") { layer = layer };
            if (layer != 3) (block.transform.position, block.AddComponent<BoxCollider>().size) = (obstacle, Vector3.one * 0.5f);
            return true;
        }, 5f));
        Assert.True(RunUntil(() => Explosions().Length > before, 1f));
        // A new explosion appears within 1 s and within 1 m of the obstacle, so the missile went
        // off there rather than on Mahoraga.
        Assert.InRange(Vector3.Distance(obstacle, Explosions().Last().position), 0f, 1f);
    }
}
