// Stand-in for the game's (Lethal Company, Assembly-CSharp) player controller: health, death,
// crouching, the held item, external force, and footsteps that make a noise.
using System.Runtime.CompilerServices;
using Unity.Netcode;
using UnityEngine;

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public ulong playerClientId;
        public int health = 100;
        public bool isPlayerDead;
        public bool isPlayerControlled = true;
        public bool isInsideFactory;
        public bool isInHangarShipRoom;
        public bool isCrouching;
        public bool inVehicleAnimation;
        public bool inSpecialInteractAnimation;
        public Camera gameplayCamera;
        public Vector3 externalForceAutoFade;
        public PlayerControllerB spectatedPlayerScript;
        public GrabbableObject currentlyHeldObjectServer;
        public CauseOfDeath causeOfDeath;

        /// <summary>No death while the ship is in orbit or for a player no one controls.</summary>
        public bool AllowPlayerDeath() =>
            isPlayerControlled && (StartOfRound.Instance == null || !StartOfRound.Instance.inShipPhase);

        public void DamagePlayer(int damageNumber, bool hasDamageSFX = true, bool callRPC = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown,
            int deathAnimation = 0, bool fallDamage = false, Vector3 force = default)
        {
            if (isPlayerDead || !AllowPlayerDeath()) return;
            health -= damageNumber;
            if (health > 0) return;
            health = 0;
            KillPlayer(force, true, causeOfDeath, deathAnimation);
        }

        public void KillPlayer(Vector3 bodyVelocity, bool spawnBody = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown, int deathAnimation = 0)
        {
            if (isPlayerDead || !AllowPlayerDeath()) return;
            isPlayerDead = true;
            isPlayerControlled = false;
            this.causeOfDeath = causeOfDeath;
        }

        public void CancelSpecialTriggerAnimations() => inSpecialInteractAnimation = false;

        /// <summary>The footstep of this client's own player: heard by enemies nearby, less far when crouching.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PlayFootstepLocal()
        {
            if (isPlayerDead) return;
            RoundManager.Instance?.PlayAudibleNoise(transform.position, isCrouching ? 6f : 13f, 0.6f, 0, isInHangarShipRoom);
        }

        /// <summary>Another client's player's footstep, as the server hears it.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PlayFootstepServer() => PlayFootstepLocal();
    }
}
