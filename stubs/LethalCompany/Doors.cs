// Stand-in for the game's (Lethal Company, Assembly-CSharp) doors: a lock with its nav-mesh obstacle
// (carving while locked; the nav-mesh stand-in does not carve), and the animated open/close trigger.
using UnityEngine;
using UnityEngine.AI;

public class AnimatedObjectTrigger : Unity.Netcode.NetworkBehaviour
{
    public bool boolValue;

    public void TriggerAnimationNonPlayer(bool playSecondaryAudios = false, bool overrideBool = false, bool setBoolFalse = false)
    {
        boolValue = overrideBool ? !setBoolFalse : !boolValue;
    }
}

public class DoorLock : Unity.Netcode.NetworkBehaviour
{
    public bool isLocked;
    public bool isDoorOpened;
    public NavMeshObstacle navMeshObstacle;

    public void UnlockDoorSyncWithServer()
    {
        if (!isLocked) return;
        isLocked = false;
        if (navMeshObstacle != null) navMeshObstacle.carving = false;
    }

    /// <summary>An enemy opens the unlocked door (the enemy swings its trigger itself).</summary>
    public void OpenDoorAsEnemyServerRpc()
    {
        if (!isLocked) isDoorOpened = true;
    }
}

