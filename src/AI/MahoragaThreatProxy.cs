using UnityEngine;

namespace MahoragaLC.AI;

/// <summary>
/// Put on each collision detector's object, so a threat found through that collider answers as
/// the boss that owns it.
/// </summary>
public class MahoragaThreatProxy : MonoBehaviour, IVisibleThreat
{
    /// <summary>Without an owner the proxy reads as a dead, invisible threat.</summary>
    public MahoragaAI Owner;

    private IVisibleThreat Threat => Owner;

    ThreatType IVisibleThreat.type => Threat.type;
    bool IVisibleThreat.IsThreatDead() => Owner == null || Threat.IsThreatDead();
    GrabbableObject IVisibleThreat.GetHeldObject() => Threat.GetHeldObject();
    int IVisibleThreat.SendSpecialBehaviour(int id) => Threat.SendSpecialBehaviour(id);
    int IVisibleThreat.GetThreatLevel(Vector3 seenByPosition) => Threat.GetThreatLevel(seenByPosition);
    int IVisibleThreat.GetInterestLevel() => Threat.GetInterestLevel();
    Transform IVisibleThreat.GetThreatLookTransform() => Threat.GetThreatLookTransform();
    Transform IVisibleThreat.GetThreatTransform() => Threat.GetThreatTransform();
    Vector3 IVisibleThreat.GetThreatVelocity() => Threat.GetThreatVelocity();
    float IVisibleThreat.GetVisibility() => Owner == null ? 0f : Threat.GetVisibility();
}
