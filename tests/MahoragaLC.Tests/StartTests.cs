using System.IO;
using System.Linq;
using MahoragaLC.AI;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;

namespace MahoragaLC.Tests;

public class StartTests(ITestOutputHelper output)
{
    [Fact]
    public void Smoke()
    {
        using var host = new Host();
        host.StartRound();
        host.Player.transform.position = new Vector3(5f, -200f, 5f);
        var ai = host.Spawn(new Vector3(0f, -200f, 0f));
        for (int i = 0; i < 40; i++)
        {
            Host.Run(0.25f);
            var body = ai.GetComponentInChildren<SkinnedMeshRenderer>(true).transform.parent.parent;
            output.WriteLine($"t={Time.time:F2} state={ai.currentBehaviourStateIndex} pos={ai.transform.position} model={body.localPosition} vis={ai.GetComponentInChildren<SkinnedMeshRenderer>(true).enabled} shakes={HUDManager.Instance.Shakes.Count} dest={ai.destination} hp={ai.enemyHP}");
        }
        foreach (var s in ai.GetComponentsInChildren<AudioSource>(true)) output.WriteLine(s.name + ": " + string.Join(", ", s.Played));
        output.WriteLine("anim: " + string.Join(",", ai.creatureAnimator.TriggersSet));
    }
}
