using System;

namespace Branedor.Sulfur.DynamicPressure
{
    /// <summary>
    /// The timing state machine. It works only in abstract threat units: it tracks how intense
    /// the level currently is, how much of its budget is unlocked, and what has been spent, and
    /// emits orders. It has no knowledge of Unity, units or the game.
    /// </summary>
    internal sealed class Director
    {
        // Intensity additions. A hit always registers as at least this, so single hits still
        // build pressure even when they remove little health.
        private const float MinimumHitIntensity = 0.04f;

        /// <summary>
        /// Intensity lost per second while not holding; from 1 it takes 20 seconds to reach 0.
        /// </summary>
        private const float DecayPerSecond = 0.05f;

        // How long intensity stops decaying after the player takes a hit.
        private const float DecayHoldAfterHitSeconds = 15f;

        // At or below this the player is close enough to death that the director only holds.
        private const float CriticalHealthFraction = 0.25f;

        // How long Sustain lasts before easing into Fade.
        private const float SustainSeconds = 4f;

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
        private const float EngagementGraceSeconds = 10f;

        // How much each build-up timeout without a peak shortens surge intervals and rests,
        // and the floor Pace never goes under.
        private const float PaceStepPerTimeout = 0.15f;
        /// <summary>
        /// With a step of 0.15, four timeouts in a row give 0.4, so this floor applies from the
        /// fourth timeout on.
        /// </summary>
        private const float MinimumPace = 0.5f;

        /// <summary>
        /// Trickle may spend at most this share of the unlocked budget; the remainder is left to
        /// surges. Example: 100 unlocked and 60 spent leaves 10 for trickle.
        /// </summary>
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
        private float _surgeReserved;

        // Whether the player has been engaged during the current build-up. Build-up time only
        // runs once this is set, so a build-up without combat cannot time out.
        private bool _sawEngagementThisBuildUp;

        // Set the first time the player is seen fighting. Nothing is sent before this.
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
        /// </summary>
        public float Pace { get { return Math.Max(MinimumPace, 1f - PaceStepPerTimeout * _timeoutsWithoutPeak); } }

        /// <summary>The steady-state threat the level wants in the air.</summary>
        public float TargetThreat { get { return _level.RoomThreat * _preset.TargetThreatPerRoom * _tuning.Reinforcement; } }

        /// <summary>Living mod-spawned threat at or above this stops further sends.</summary>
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
            // No surge is scheduled before the first engagement; the first one is set when the
            // player first engages.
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
        /// </summary>
        public void ReportPlayerHit(float lostHealthFraction, bool periodic = false)
        {
            // Zero, negative and NaN losses are ignored, so healing or bad readings never reduce
            // intensity or reset the hold timer.
            if (lostHealthFraction <= 0f || float.IsNaN(lostHealthFraction)) { return; }

            float contribution = periodic
                ? lostHealthFraction
                : Math.Max(MinimumHitIntensity, lostHealthFraction);
            Intensity = Clamp01(Intensity + contribution);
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
            // The larger of a unit-count floor and a share of the level's own threat. Example: 3
            // units at cost 2 against 20% of 40 gives max(6, 8) = 8 before tuning.
            TotalBudget = Math.Max(
                preset.MinimumUnitsPerLevel * _level.AverageUnitCost,
                _level.LevelThreat * preset.LevelBudgetFraction) * _tuning.Reinforcement;
        }

        /// <summary>Records what a successful spawn actually cost. Failed spawns must not call this.</summary>
        public void ReportSpent(float cost)
        {
            // Zero and negative costs are ignored, so spent threat only ever increases.
            if (cost > 0f) { SpentThreat += cost; }
        }

        public DirectorOrders Tick(DirectorInput input)
        {
            DirectorOrders orders = new DirectorOrders();
            // A negative or non-finite delta counts as no time, so timers never run backwards.
            float delta = NonNegative(input.DeltaSeconds);

            UpdateIntensity(input, delta);
            // Route progress is recorded even on turns where spawning is not allowed, so unlocking
            // is not lost.
            _highestRoute = Math.Max(_highestRoute, input.RouteRoomIndex);

            if (!input.SpawningAllowed)
            {
                // Invalid or not-yet-ready room: no phase progress, no sends, and any pending
                // surge is cancelled.
                _surgeWarned = false;
                // Dropping the reservation returns its budget at once; the surge schedule itself
                // is left as it was.
                _surgeReserved = 0f;
                return orders;
            }

            // Phases move only while spawning is allowed, so waiting in an invalid room does not
            // use up rest or build-up time.
            AdvancePhase(delta);

            // Stays at MaxValue until the first engagement, so the grace window cannot open before
            // combat.
            _secondsSinceEngaged = input.Engaged ? 0f
                : _secondsSinceEngaged < float.MaxValue ? _secondsSinceEngaged + delta
                : float.MaxValue;

            if (input.Engaged)
            {
                _sawEngagementThisBuildUp = true;

                if (!_hasEngaged)
                {
                    _hasEngaged = true;
                    // The first surge timer starts at first contact rather than at level start.
                    ScheduleNextSurge(input.Now);
                }
            }

            if (!_hasEngaged) { return orders; }

            // Surges are handled before trickle so that a surge firing this tick can block
            // trickle.
            IssueSurge(input, ref orders);

            // A surge in flight satisfies the level for now; trickle otherwise keeps it stocked.
            if (orders.SurgeBudget <= 0f && WantsReinforcements(input))
            {
                IssueTrickle(input, ref orders);
            }

            return orders;
        }

        private void UpdateIntensity(DirectorInput input, float delta)
        {
            // Guarded so the "never hit" marker does not overflow into a real value.
            if (_secondsSinceHit < float.MaxValue) { _secondsSinceHit += delta; }

            // A critical player keeps the level hot regardless of anything else.
            if (input.PlayerHealthFraction <= CriticalHealthFraction)
            {
                Intensity = 1f;
                return;
            }

            // Intensity stays put only while the player is fighting and was hit recently; out of
            // combat it always decays.
            bool holding = input.Engaged && _secondsSinceHit <= DecayHoldAfterHitSeconds;
            if (!holding)
            {
                Intensity = Clamp01(Intensity - DecayPerSecond * delta);
            }
        }

        private void AdvancePhase(float delta)
        {
            // Build-up time runs only after combat in the current build-up; every other phase
            // times out whatever happens.
            if (Phase != DirectorPhase.BuildUp || _sawEngagementThisBuildUp)
            {
                _phaseElapsed += delta;
            }

            switch (Phase)
            {
                case DirectorPhase.BuildUp:
                    if (Intensity >= _preset.PeakIntensity)
                    {
                        // Reaching a real peak clears the timeout count, so Pace returns to 1.
                        _timeoutsWithoutPeak = 0;
                        Enter(DirectorPhase.Sustain);
                    }
                    else if (_phaseElapsed >= _preset.BuildUpTimeoutSeconds)
                    {
                        _timeoutsWithoutPeak += 1;
                        Enter(DirectorPhase.Sustain);
                    }
                    break;

                case DirectorPhase.Sustain:
                    // A peak reached during Sustain also counts, even after a build-up that timed
                    // out.
                    if (Intensity >= _preset.PeakIntensity) { _timeoutsWithoutPeak = 0; }
                    if (_phaseElapsed >= SustainSeconds) { Enter(DirectorPhase.Fade); }
                    break;

                case DirectorPhase.Fade:
                    if (Intensity < _preset.FadeExitIntensity
                        || _phaseElapsed >= _preset.FadeMaxSeconds * _tuning.Rest)
                    {
                        _relaxStartRoom = _highestRoute;
                        Enter(DirectorPhase.Relax);
                    }
                    break;

                case DirectorPhase.Relax:
                    // Pace shortens Relax as well, so a level that keeps timing out gets shorter
                    // rests.
                    if (_phaseElapsed >= _preset.RelaxSeconds * _tuning.Rest * Pace
                        || _highestRoute >= _relaxStartRoom + RelaxEndsAfterRooms)
                    {
                        Enter(DirectorPhase.BuildUp);
                    }
                    break;
            }
        }

        private void Enter(DirectorPhase phase)
        {
            Phase = phase;
            _phaseElapsed = 0f;
            // Each build-up needs its own engagement before its timer starts.
            if (phase == DirectorPhase.BuildUp) { _sawEngagementThisBuildUp = false; }
        }

        private float AvailableBudget
        {
            // Budget reserved for an announced surge is kept away from trickle until the surge
            // fires or is cancelled.
            get { return Math.Max(0f, RemainingBudget - _surgeReserved); }
        }

        private bool IsAddingPhase
        {
            get { return Phase == DirectorPhase.BuildUp || Phase == DirectorPhase.Sustain; }
        }

        private bool WantsReinforcements(DirectorInput input)
        {
            return input.PlayerHealthFraction > CriticalHealthFraction
                && _secondsSinceEngaged <= EngagementGraceSeconds;
        }

        private void IssueTrickle(DirectorInput input, ref DirectorOrders orders)
        {
            // Trickle runs only in BuildUp and Sustain; Fade and Relax never add units.
            if (!IsAddingPhase || input.Now < _nextTrickleAt) { return; }

            _nextTrickleAt = input.Now + _randomRange(TrickleIntervalMin, TrickleIntervalMax);

            if (input.ModAliveCost >= AliveCap) { return; }

            float deficit = TargetThreat - input.WeightedThreat;
            if (deficit <= 0f) { return; }

            // Trickle may only use a share of what route progress has unlocked so far.
            float unlockedRemaining = Math.Max(0f, UnlockedBudget * TrickleShareOfUnlocked - SpentThreat);
            // Sends the smallest of the threat deficit, the trickle share and the budget left
            // after any surge reservation.
            orders.TrickleBudget = Math.Min(deficit, Math.Min(unlockedRemaining, AvailableBudget));
        }

        private void IssueSurge(DirectorInput input, ref DirectorOrders orders)
        {
            // While a surge is announced no new surge can be started; once it is due it fires or
            // is dropped.
            if (_surgeWarned)
            {
                if (input.Now >= _surgeFireAt)
                {
                    _surgeWarned = false;

                    // A surge that comes due while the player is critical is dropped.
                    if (input.PlayerHealthFraction > CriticalHealthFraction)
                    {
                        // Capped by the current remaining budget, which trickle or other spending
                        // may have lowered since the warning.
                        orders.SurgeBudget = Math.Min(_surgeReserved, RemainingBudget);
                    }
                    _surgeReserved = 0f;
                    // The next surge is scheduled whether this one was sent or dropped.
                    ScheduleNextSurge(input.Now);
                }
                return;
            }

            // A surge is at most one pack and at most what is still available.
            float reservedBudget = Math.Min(_level.PackBudget, AvailableBudget);
            // Surges are announced only in BuildUp; trickle is the only thing that adds during
            // Sustain.
            bool canWarn = Phase == DirectorPhase.BuildUp
                && WantsReinforcements(input)
                && input.Now >= _nextSurgeAt
                && reservedBudget > 0f
                && input.ModAliveCost < AliveCap;

            if (!canWarn) { return; }

            _surgeWarned = true;
            _surgeReserved = reservedBudget;
            _surgeFireAt = input.Now + SurgeWarningSeconds;
            orders.SurgeWarning = true;
        }

        private void ScheduleNextSurge(float now)
        {
            // Example: a 60-90 second interval at Pace 0.7 comes out as 42-63 seconds.
            _nextSurgeAt = now + _randomRange(_preset.SurgeIntervalMin, _preset.SurgeIntervalMax) * Pace;
        }

        private DirectorTuning _tuning = DirectorTuning.Neutral;

        /// <summary>
        /// Used for multipliers: anything that is not a positive finite number means "unchanged".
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
