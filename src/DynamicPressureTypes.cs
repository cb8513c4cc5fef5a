/*
 * Declares shared enums and plain data structs for a dynamic pressure system. The enums cover
 * pressure style, spawn position, the reasons a spawn is blocked, director phases and roster
 * roles. The structs carry director input, the trickle and surge budgets a director orders, and a
 * per-hit record of health and outer damage source.
 */
using PerfectRandom.Sulfur.Core.Units;
 
namespace Branedor.Sulfur.DynamicPressure;

/// <summary>
/// Values start at 1, so a default PressureStyle of 0 matches no named member.
/// </summary>
public enum PressureStyle
{
    Light = 1,
    Heavy = 2,
    Nightmare = 3
}

public enum SpawnPosition
{
    /// <summary>
    /// Balanced is 0, so an unset or default SpawnPosition holds it.
    /// </summary>
    Balanced = 0,
    Ahead = 1,
    Anywhere = 2
}

public enum SpawnBlockReason
{
    /// <summary>
    /// None is the zero value, so a default SpawnBlockReason means no block.
    /// </summary>
    None,
    Disabled,
    NoGameManager,
    NoPlayer,
    PlayerDead,
    SafeZone,
    ChallengeMode,
    GameStateNotRunning,
    WaitingForLevel,
    LevelTransition,
    BossFight,
    EndRoomBlocked,
    NoCandidateUnits,
    NoFairSpawnPoint,
    SpawnAsyncFailed,
    UpdateFailed
}

internal enum DirectorPhase
{
    BuildUp,
    Sustain,
    Fade,
    Relax
}

internal enum RosterRole
{
    Rank,
    Flanker,
    Ranged,
    Zoner,
    Tank
}

internal struct DirectorInput
{
    public float Now;
    public float DeltaSeconds;
    public bool SpawningAllowed;
    public bool Engaged;
    public float PlayerHealthFraction;
    public int RouteRoomIndex;
    /// <summary>
    /// Weighted active cost of living tracked combat units.
    /// </summary>
    public float WeightedThreat;
    /// <summary>
    /// Summed cost of living Dynamic-Pressure instances.
    /// </summary>
    public float ModAliveCost;
}

internal struct DirectorOrders
{
    public float TrickleBudget;
    public float SurgeBudget;
    public bool SurgeWarning;
}

internal struct HitState
{
    public float Health;
    public bool OuterFromPlayer;
    public DamageSourceData OuterSource;
}
