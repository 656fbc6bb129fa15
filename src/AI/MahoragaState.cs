namespace MahoragaLC.AI;

/// <summary>
/// Behaviour state indices, in the order EnsureBehaviourStatesArray builds them. The states after
/// Submerging are only compared against and never entered.
/// </summary>
public enum MahoragaState { Patrolling, Investigating, Chasing, Attacking, Adapting, Summoning, EngagingEnemy, Submerging, Jumping, Confronting, Charging, HittingWall }
