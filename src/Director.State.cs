using System;

namespace Branedor.Sulfur.DynamicPressure
{
    /// <summary>
    /// The timing state machine. It works only in abstract threat units: it tracks how intense
    /// the level currently is, how much of its budget is unlocked, and what has been spent, and
    /// emits orders. It has no knowledge of Unity, units or the game.
    /// </summary>
    internal sealed partial class Director
    {
        // Intensity additions. A hit always registers as at least this, so single hits still
        // build pressure even when they remove little health.
        // Intensity dynamics are not difficulty, so they stay out of the presets.
        private const float MinimumHitIntensity = 0.04f;

        /// <summary>
        /// Intensity lost per second while not holding; from 1 it takes 20 seconds to reach 0.
        /// Once decay runs, a full meter empties in 1 / 0.05 = 20 s.
        /// </summary>
        private const float DecayPerSecond = 0.05f;

        /// <summary>
        /// While engaged, the meter holds for 15 s after the last hit before decaying.
        /// </summary>
        // How long intensity stops decaying after the player takes a hit.
        private const float DecayHoldAfterHitSeconds = 15f;

        /// <summary>
        /// At or below 25% health the meter is pinned to 1, and neither trickle nor surge is
        /// issued.
        /// </summary>
        // At or below this the player is close enough to death that the director only holds.
        private const float CriticalHealthFraction = 0.25f;

        // How long Sustain lasts before easing into Fade.
        private const float SustainSeconds = 4f;

        /// <summary>
        /// Relax also ends once the route advances 2 rooms past where it began.
        /// </summary>
        // Relax ends once the player has taken this many rooms more than when it began, which
        // guarantees at least that much calm between peaks.
        private const int RelaxEndsAfterRooms = 2;

        /// <summary>
        /// Trickle checks are spaced by a random draw in this range of seconds, and the next check
        /// is scheduled even when nothing is sent.
        /// </summary>
        private const float TrickleIntervalMin = 3f;
        private const float TrickleIntervalMax = 6f;

        // Time between announcing a surge and sending it.
        private const float SurgeWarningSeconds = 2.5f;

        // Detection and swarm reinforcements stop helping once the player has been away from
        // combat this long, and resume as soon as combat returns.
        // How long sustained no-engagement gates reinforcements
        private const float EngagementGraceSeconds = 10f;

        // How much each build-up timeout without a peak shortens surge intervals and rests,
        // and the floor Pace never goes under.
        // Each BuildUp that times out without a peak shortens the next surge
        // interval and Relax by this step, down to MinimumPace. Reset on peak.
        private const float PaceStepPerTimeout = 0.15f;
        /// <summary>
        /// With a step of 0.15, four timeouts in a row give 0.4, so this floor applies from the
        /// fourth timeout on.
        /// Pace is 1 - 0.15 * timeouts: 0.85, 0.70, 0.55, then held at 0.5 from the fourth timeout.
        /// </summary>
        private const float MinimumPace = 0.5f;

        /// <summary>
        /// Trickle may spend at most this share of the unlocked budget; the remainder is left to
        /// surges. Example: 100 unlocked and 60 spent leaves 10 for trickle.
        /// </summary>
        // Share of the unlocked budget the trickle may spend in total
        private const float TrickleShareOfUnlocked = 0.7f;

        /// <summary>
        /// Called as (min, max) and expected to return a value between them; all randomness goes
        /// through it so the director stays free of Unity.
        /// </summary>
        private readonly Func<float, float, float> _randomRange;

        private PressurePreset _preset;
        private LevelCalibration _level;
        private float _phaseElapsed;
        private float _secondsSinceHit;
        private float _secondsSinceEngaged;
        private float _nextTrickleAt;
        private float _nextSurgeAt;
        private float _surgeFireAt;
        private bool _surgeWarned;
        // Budget committed to the pending surge: no trickle may spend it.
        private float _surgeReserved;

        // Whether the player has been engaged during the current build-up. Build-up time only
        // runs once this is set, so a build-up without combat cannot time out.
        private bool _sawEngagementThisBuildUp;

        // Set the first time the player is seen fighting. Nothing is sent before this.
        // Engage gates spawning, and a fresh level begins disengaged.
        private bool _hasEngaged;

        /// <summary>
        /// Counts build-ups that ended by timeout; any peak resets it to zero, which returns Pace
        /// to 1.
        /// </summary>
        private int _timeoutsWithoutPeak;
        /// <summary>
        /// Highest route room when Relax began, so Relax can end after a set number of new rooms.
        /// </summary>
        private int _relaxStartRoom;
        /// <summary>
        /// Only grows during a level, so moving back along the route never takes back unlocked
        /// budget.
        /// </summary>
        // Never retreats: progress and unlocks are one-way markers.
        private int _highestRoute;

        public DirectorPhase Phase { get; private set; }

        /// <summary>0 calm to 1 critical. Generic: felt hits from any source feed it.</summary>
        public float Intensity { get; private set; }

        /// <summary>
        /// Only successful spawns add to this, through ReportSpent.
        /// </summary>
        public float SpentThreat { get; private set; }
        public float TotalBudget { get; private set; }

        /// <summary>Whether the player has reached combat once.</summary>
        public bool HasEngaged { get { return _hasEngaged; } }

        /// <summary>
        /// 1.0 when the player is keeping up, smaller while build-up keeps timing out without
        /// a climax. Surge intervals and rest periods are scaled by this, so under-pacing shows
        /// up as more frequent reinforcement rather than a change in the hostile caps.
        /// 1.0 normally; shrinks as quiet phases time out repeatedly.
        /// </summary>
        public float Pace { get { return Math.Max(MinimumPace, 1f - PaceStepPerTimeout * _timeoutsWithoutPeak); } }

        /// <summary>
        /// The steady-state threat the level wants in the air.
        /// Example: RoomThreat 10 on Heavy (1.5) with Reinforcement 1 gives a target of 15.
        /// </summary>
        public float TargetThreat { get { return _level.RoomThreat * _preset.TargetThreatPerRoom * _tuning.Reinforcement; } }

        /// <summary>
        /// Living mod-spawned threat at or above this stops further sends.
        /// Example: RoomThreat 5 on Heavy gives max(10, 5 * 1.2 = 6) = 10. The floor keeps small
        /// levels from capping too low.
        /// </summary>
        public float AliveCap
        {
            get
            {
                // The floor keeps small rooms from getting a cap near zero; the Reinforcement
                // multiplier scales the result either way.
                return Math.Max(
                    _preset.AliveCapFloor,
                    _level.RoomThreat * _preset.AliveCapPerRoom) * _tuning.Reinforcement;
            }
        }

        /// <summary>The portion of the level's budget that main-path progress has unlocked so far.</summary>
        public float UnlockedBudget
        {
            get
            {
                // Example: RouteRooms 5 and highest route 2 give progress 0.5. On Light that is
                // 0.25 + 0.75 * 0.5 = 0.625 of TotalBudget.
                // With one route room or none there is nothing to advance through, so the whole
                // budget counts as unlocked.
                float progress = _level.RouteRooms <= 1
                    ? 1f
                    : Clamp01(_highestRoute / (float)(_level.RouteRooms - 1));
                // Example: initial fraction 0.3 and halfway along the route unlocks 0.3 + 0.7 *
                // 0.5 = 0.65 of the total.
                return TotalBudget * (_preset.InitialUnlockedFraction
                    + (1f - _preset.InitialUnlockedFraction) * progress);
            }
        }

        /// <summary>What the level may still spend from its unlocked budget.</summary>
        public float RemainingBudget { get { return Math.Max(0f, UnlockedBudget - SpentThreat); } }

        public Director(Func<float, float, float> randomRange)
        {
            if (randomRange == null) { throw new ArgumentNullException("randomRange"); }
            _randomRange = randomRange;
            // Gives the fields valid values until the first real StartLevel, so Tick never reads a
            // null preset.
            // A default calibration and Light make Tick usable before the first real StartLevel.
            // With no spawnable rooms, TotalBudget is 0.
            StartLevel(default(LevelCalibration), PressurePreset.For(PressureStyle.Light));
        }

        /// <summary>Resets the director for a new level.</summary>
        public void StartLevel(LevelCalibration level, PressurePreset preset)
        {
            StartLevel(level, preset, DirectorTuning.Neutral);
        }

        public void StartLevel(LevelCalibration level, PressurePreset preset, DirectorTuning tuning)
        {
            if (preset == null) { throw new ArgumentNullException("preset"); }
            // Negative, NaN or infinite calibration values become 0, so budgets and caps can never
            // go negative.
            // Negative, NaN or infinite calibration values become 0, so budgets never go negative.
            level.PackBudget = NonNegative(level.PackBudget);
            level.PackDensity = NonNegative(level.PackDensity);
            level.AverageUnitCost = NonNegative(level.AverageUnitCost);
            _level = level;

            ApplyStyle(preset, tuning);

            Phase = DirectorPhase.BuildUp;
            Intensity = 0f;
            SpentThreat = 0f;
            _phaseElapsed = 0f;
            // MaxValue means "never": without a hit the decay hold is off, and without engagement
            // reinforcements are not wanted.
            _secondsSinceHit = float.MaxValue;
            _secondsSinceEngaged = float.MaxValue;
            _nextTrickleAt = 0f;
            // The surge timer is armed only by the first engagement in Tick.
            // No surge is scheduled before the first engagement; the first one is set when the
            // player first engages.
            // Reinforcements wait for the first contact.
            _nextSurgeAt = float.MaxValue;
            _surgeFireAt = 0f;
            _surgeWarned = false;
            _surgeReserved = 0f;
            _sawEngagementThisBuildUp = false;
            _hasEngaged = false;
            _timeoutsWithoutPeak = 0;
            _relaxStartRoom = 0;
            _highestRoute = 0;
        }

        /// <summary>
        /// Records a felt hit, as the fraction of maximum health it removed. Generic source:
        /// it does not need to come from an enemy. Periodic damage counts only what it removed;
        /// other hits count at least <see cref="MinimumHitIntensity"/>.
        /// One swing of the meter; ignored unless positive. Pass periodic: true for a
        /// drain tick (poison/acid) that should resolve over repeated ticks instead of the
        /// per-hit minimum floor, so a player tanking periodic damage is not instantly pinned.
        /// </summary>
        public void ReportPlayerHit(float lostHealthFraction, bool periodic = false)
        {
            // Zero, negative and NaN losses are ignored, so healing or bad readings never reduce
            // intensity or reset the hold timer.
            if (lostHealthFraction <= 0f || float.IsNaN(lostHealthFraction)) { return; }

            // A non-periodic hit counts at least 0.04, so a 1% hit adds 4%. A periodic tick adds
            // only its own fraction.
            float contribution = periodic
                ? lostHealthFraction
                : Math.Max(MinimumHitIntensity, lostHealthFraction);
            Intensity = Clamp01(Intensity + contribution);
            // Below the floor it still resets the decay window, so a long grind
            // between weak pokes cannot drain the meter.
            _secondsSinceHit = 0f;
        }

        /// <summary>
        /// Applies a style without restarting the level. Spent threat and phase are kept, while
        /// the budget is recomputed for the new style and tuning.
        /// </summary>
        public void ChangeStyle(PressurePreset preset, DirectorTuning tuning)
        {
            if (preset == null) { throw new ArgumentNullException("preset"); }
            ApplyStyle(preset, tuning);
        }

        /// <summary>
        /// The shared tail of StartLevel/ChangeStyle: derives TotalBudget from the
        /// tuning, so StartLevel must set _level first (it does).
        /// </summary>
        private void ApplyStyle(PressurePreset preset, DirectorTuning tuning)
        {
            _preset = preset;
            // Zero, negative or non-finite multipliers become 1 instead of switching spawning off
            // or dividing the rests away.
            _tuning = new DirectorTuning
            {
                Reinforcement = PositiveOrOne(tuning.Reinforcement),
                Rest = PositiveOrOne(tuning.Rest)
            };
            // Example: on Light with LevelThreat 40 and AverageUnitCost 3, this is max(4 * 3 = 12,
            // 40 * 0.25 = 10) = 12, times Reinforcement.
            // The larger of a unit-count floor and a share of the level's own threat. Example: 3
            // units at cost 2 against 20% of 40 gives max(6, 8) = 8 before tuning.
            TotalBudget = Math.Max(
                preset.MinimumUnitsPerLevel * _level.AverageUnitCost,
                _level.LevelThreat * preset.LevelBudgetFraction) * _tuning.Reinforcement;
        }

        /// <summary>
        /// Records what a successful spawn actually cost. Failed spawns must not call this.
        /// Only units the director added.
        /// </summary>
        public void ReportSpent(float cost)
        {
            // Zero and negative costs are ignored, so spent threat only ever increases.
            if (cost > 0f) { SpentThreat += cost; }
        }

        private DirectorTuning _tuning = DirectorTuning.Neutral;

        /// <summary>
        /// Used for multipliers: anything that is not a positive finite number means "unchanged".
        /// Tuning multipliers must be positive and finite. Anything else means neutral.
        /// </summary>
        private static float PositiveOrOne(float value)
        {
            return float.IsNaN(value) || float.IsInfinity(value) || value <= 0f ? 1f : value;
        }

        private static float NonNegative(float value)
        {
            return float.IsNaN(value) || float.IsInfinity(value) || value < 0f ? 0f : value;
        }

        private static float Clamp01(float value)
        {
            // NaN counts as 0 so a bad value cannot stick in Intensity.
            if (float.IsNaN(value) || value < 0f) { return 0f; }
            return value > 1f ? 1f : value;
        }
    }
}
