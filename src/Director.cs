using System;

namespace Branedor.Sulfur.DynamicPressure
{
    /// <summary>
    /// Stats-screen sliders' multipliers: rest lengthens quiet phases, reinforcement
    /// enlarges budgets and caps. Not difficulty, so never preset data.
    ///
    /// Changing them mid-run (ChangeStyle) takes effect on the next Tick; intensity,
    /// phase and pacing carry over untouched—they are state, not budgets.
    /// </summary>
    internal struct DirectorTuning
    {
        public float Reinforcement;
        public float Rest;

        public static readonly DirectorTuning Neutral = new DirectorTuning { Reinforcement = 1f, Rest = 1f };
    }

    /// <summary>
    /// Decides when reinforcements join the level: calm while the player is not
    /// engaged, a surge once they are. Changes with difficulty are confined to the
    /// PressurePreset passed in, so any preset is a valid substitution.
    ///
    /// All policy lives here: the state machine, the intensity meter, the budget
    /// release, engagement gating, the pacing feedback. The class reads no clock,
    /// UnityEngine, BepInEx or PlayerData, and every decision is returned from Tick
    /// rather than retained, so it keeps no unbounded collection.
    /// At the boundary an embedder feeds in game time, the player's health, the
    /// units that count, and the reinforcements that arrived; the processors (tuple
    /// generation, Unity spawning) stay outside.
    /// </summary>
    internal sealed class Director
    {
        // Intensity dynamics are not difficulty, so they stay out of the presets.
        private const float MinimumHitIntensity = 0.04f;
        /// <summary>
        /// Once decay runs, a full meter empties in 1 / 0.05 = 20 s.
        /// </summary>
        private const float DecayPerSecond = 0.05f;
        /// <summary>
        /// While engaged, the meter holds for 15 s after the last hit before decaying.
        /// </summary>
        private const float DecayHoldAfterHitSeconds = 15f;
        /// <summary>
        /// At or below 25% health the meter is pinned to 1, and neither trickle nor surge is
        /// issued.
        /// </summary>
        private const float CriticalHealthFraction = 0.25f;
        private const float SustainSeconds = 4f;
        /// <summary>
        /// Relax also ends once the route advances 2 rooms past where it began.
        /// </summary>
        private const int RelaxEndsAfterRooms = 2;
        private const float TrickleIntervalMin = 3f;
        private const float TrickleIntervalMax = 6f;
        private const float SurgeWarningSeconds = 2.5f;

        // How long sustained no-engagement gates reinforcements
        private const float EngagementGraceSeconds = 10f;

        // Each BuildUp that times out without a peak shortens the next surge
        // interval and Relax by this step, down to MinimumPace. Reset on peak.
        private const float PaceStepPerTimeout = 0.15f;
        /// <summary>
        /// Pace is 1 - 0.15 * timeouts: 0.85, 0.70, 0.55, then held at 0.5 from the fourth timeout.
        /// </summary>
        private const float MinimumPace = 0.5f;

        // Share of the unlocked budget the trickle may spend in total
        private const float TrickleShareOfUnlocked = 0.7f;

        private readonly System.Func<float, float, float> _randomRange;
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
        private bool _sawEngagementThisBuildUp;
        // Engage gates spawning, and a fresh level begins disengaged.
        private bool _hasEngaged;
        private int _timeoutsWithoutPeak;
        private int _relaxStartRoom;
        // Never retreats: progress and unlocks are one-way markers.
        private int _highestRoute;

        private DirectorTuning _tuning = DirectorTuning.Neutral;

        public Director(System.Func<float, float, float> randomRange)
        {
            _randomRange = randomRange ?? throw new System.ArgumentNullException(nameof(randomRange));
            // A default calibration and Light make Tick usable before the first real StartLevel.
            // With no spawnable rooms, TotalBudget is 0.
            StartLevel(default, PressurePreset.For(PressureStyle.Light));
        }

        public DirectorPhase Phase { get; private set; }
        public float Intensity { get; private set; }
        public float SpentThreat { get; private set; }
        public float TotalBudget { get; private set; }
        public bool HasEngaged => _hasEngaged;

        /// <summary>1.0 normally; shrinks as quiet phases time out repeatedly.</summary>
        public float Pace => System.Math.Max(MinimumPace, 1f - PaceStepPerTimeout * _timeoutsWithoutPeak);

        /// <summary>
        /// Example: RoomThreat 10 on Heavy (1.5) with Reinforcement 1 gives a target of 15.
        /// </summary>
        public float TargetThreat => _level.RoomThreat * _preset.TargetThreatPerRoom * _tuning.Reinforcement;
        /// <summary>
        /// Example: RoomThreat 5 on Heavy gives max(10, 5 * 1.2 = 6) = 10. The floor keeps small
        /// levels from capping too low.
        /// </summary>
        public float AliveCap => System.Math.Max(_preset.AliveCapFloor, _level.RoomThreat * _preset.AliveCapPerRoom)
                                  * _tuning.Reinforcement;

        public float UnlockedBudget
        {
            get
            {
                // Example: RouteRooms 5 and highest route 2 give progress 0.5. On Light that is
                // 0.25 + 0.75 * 0.5 = 0.625 of TotalBudget.
                var routeProgress = _level.RouteRooms <= 1 ? 1f
                    : Clamp01((float)_highestRoute / (_level.RouteRooms - 1));
                return TotalBudget * (_preset.InitialUnlockedFraction
                                      + (1f - _preset.InitialUnlockedFraction) * routeProgress);
            }
        }

        public float RemainingBudget => System.Math.Max(0f, UnlockedBudget - SpentThreat);

        public void StartLevel(LevelCalibration level, PressurePreset preset)
        {
            StartLevel(level, preset, DirectorTuning.Neutral);
        }

        public void StartLevel(LevelCalibration level, PressurePreset preset, DirectorTuning tuning)
        {
            if (preset == null) throw new System.ArgumentNullException(nameof(preset));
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
            _secondsSinceHit = float.MaxValue;
            _secondsSinceEngaged = float.MaxValue;
            // The surge timer is armed only by the first engagement in Tick.
            _nextTrickleAt = 0f;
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

        /// <summary>One swing of the meter; ignored unless positive. Pass periodic: true for a
        /// drain tick (poison/acid) that should resolve over repeated ticks instead of the
        /// per-hit minimum floor, so a player tanking periodic damage is not instantly pinned.</summary>
        public void ReportPlayerHit(float lostHealthFraction, bool periodic = false)
        {
            if (lostHealthFraction <= 0f || float.IsNaN(lostHealthFraction)) return;
            // Below the floor it still resets the decay window, so a long grind
            // between weak pokes cannot drain the meter.
            var effective = periodic ? lostHealthFraction : System.Math.Max(MinimumHitIntensity, lostHealthFraction);
            // A non-periodic hit counts at least 0.04, so a 1% hit adds 4%. A periodic tick adds
            // only its own fraction.
            Intensity = Clamp01(Intensity + effective);
            _secondsSinceHit = 0f;
        }

        public void ChangeStyle(PressurePreset preset, DirectorTuning tuning)
        {
            if (preset == null) throw new System.ArgumentNullException(nameof(preset));
            ApplyStyle(preset, tuning);
        }

        /// <summary>
        /// The shared tail of StartLevel/ChangeStyle: derives TotalBudget from the
        /// tuning, so StartLevel must set _level first (it does).
        /// </summary>
        private void ApplyStyle(PressurePreset preset, DirectorTuning tuning)
        {
            _preset = preset;
            _tuning = new DirectorTuning
            {
                Reinforcement = PositiveOrOne(tuning.Reinforcement),
                Rest = PositiveOrOne(tuning.Rest)
            };
            // Example: on Light with LevelThreat 40 and AverageUnitCost 3, this is max(4 * 3 = 12,
            // 40 * 0.25 = 10) = 12, times Reinforcement.
            TotalBudget = System.Math.Max(preset.MinimumUnitsPerLevel * _level.AverageUnitCost,
                                   _level.LevelThreat * preset.LevelBudgetFraction) * _tuning.Reinforcement;
        }

        /// <summary>Only units the director added.</summary>
        public void ReportSpent(float cost)
        {
            if (cost > 0f) SpentThreat += cost;
        }

        /// <summary>One decision per frame.</summary>
        public DirectorOrders Tick(DirectorInput input)
        {
            var orders = new DirectorOrders();
            // A negative or NaN delta counts as zero time.
            var delta = NonNegative(input.DeltaSeconds);
            UpdateIntensity(input, delta);
            // Route progress only rises, so the unlocked budget never shrinks within a level.
            _highestRoute = System.Math.Max(_highestRoute, input.RouteRoomIndex);

            // The meter still updates, but phase and engagement timers freeze. A pending warning
            // is cancelled and its reserve released without rescheduling, so a surge may warn
            // again as soon as spawning resumes.
            if (!input.SpawningAllowed)
            {
                _surgeWarned = false;
                _surgeReserved = 0f;
                return orders;
            }

            AdvancePhase(input, delta);
            // Until the first engagement this stays at MaxValue, which is always beyond the grace
            // period.
            _secondsSinceEngaged = input.Engaged ? 0f
                : _secondsSinceEngaged < float.MaxValue ? _secondsSinceEngaged + delta : float.MaxValue;
            if (input.Engaged)
            {
                _sawEngagementThisBuildUp = true;
                if (!_hasEngaged)
                {
                    _hasEngaged = true;
                    ScheduleNextSurge(input.Now);
                }
            }
            // Nothing is added before the first engagement of the level.
            if (!_hasEngaged) return orders;
            IssueSurge(input, ref orders);
            // No trickle in a frame where a surge fires, so the two never share one frame's
            // budget.
            if (orders.SurgeBudget <= 0f && WantsReinforcements(input)) IssueTrickle(input, ref orders);
            return orders;
        }

        private void UpdateIntensity(DirectorInput input, float delta)
        {
            if (_secondsSinceHit < float.MaxValue) _secondsSinceHit += delta;
            // Critical health outranks the player's decay.
            if (input.PlayerHealthFraction <= CriticalHealthFraction)
            {
                Intensity = 1f;
                return;
            }
            // Decays while disengaged or once the hold after the last hit has run out.
            if (!input.Engaged || _secondsSinceHit > DecayHoldAfterHitSeconds)
                Intensity = Clamp01(Intensity - DecayPerSecond * delta);
        }

        private void AdvancePhase(DirectorInput input, float delta)
        {
            // BuildUp's timeout counts only after engagement in this BuildUp, so a player
            // who reaches a room without fighting is not reinforced for standing still.
            // Every other phase counts in full.
            if (Phase != DirectorPhase.BuildUp || _sawEngagementThisBuildUp) _phaseElapsed += delta;
            // BuildUp always leaves through Sustain, whether it peaked or timed out. Only a
            // timeout shortens Pace.
            switch (Phase)
            {
                case DirectorPhase.BuildUp:
                    if (Intensity >= _preset.PeakIntensity) { _timeoutsWithoutPeak = 0; Enter(DirectorPhase.Sustain); }
                    else if (_phaseElapsed >= _preset.BuildUpTimeoutSeconds)
                    {
                        _timeoutsWithoutPeak++;
                        Enter(DirectorPhase.Sustain);
                    }
                    break;
                case DirectorPhase.Sustain:
                    // A peak reached during Sustain still resets the pacing.
                    if (Intensity >= _preset.PeakIntensity) _timeoutsWithoutPeak = 0;
                    if (_phaseElapsed >= SustainSeconds) Enter(DirectorPhase.Fade);
                    break;
                case DirectorPhase.Fade:
                    // Example: Light with Rest 2 allows up to 60 s of Fade unless intensity drops
                    // below 0.25 first.
                    if (Intensity < _preset.FadeExitIntensity || _phaseElapsed >= _preset.FadeMaxSeconds * _tuning.Rest)
                    { _relaxStartRoom = _highestRoute; Enter(DirectorPhase.Relax); }
                    break;
                case DirectorPhase.Relax:
                    // Example: Light with Rest 1 and Pace 0.7 relaxes for 45 * 0.7 = 31.5 s.
                    if (_phaseElapsed >= _preset.RelaxSeconds * _tuning.Rest * Pace
                        || _highestRoute >= _relaxStartRoom + RelaxEndsAfterRooms) Enter(DirectorPhase.BuildUp);
                    break;
            }
        }

        private void Enter(DirectorPhase phase)
        {
            Phase = phase;
            _phaseElapsed = 0f;
            if (phase == DirectorPhase.BuildUp) _sawEngagementThisBuildUp = false;
        }

        /// <summary>
        /// Excludes the pending surge's reserve, so the trickle cannot spend it.
        /// </summary>
        private float AvailableBudget => System.Math.Max(0f, RemainingBudget - _surgeReserved);
        private bool IsAddingPhase => Phase == DirectorPhase.BuildUp || Phase == DirectorPhase.Sustain;

        private bool WantsReinforcements(DirectorInput input) =>
            input.PlayerHealthFraction > CriticalHealthFraction
            && _secondsSinceEngaged <= EngagementGraceSeconds;

        private void IssueTrickle(DirectorInput input, ref DirectorOrders orders)
        {
            // The next check is rescheduled before the cap and need tests, so a skipped trickle
            // still waits 3–6 s.
            if (!IsAddingPhase || input.Now < _nextTrickleAt) return;
            _nextTrickleAt = input.Now + _randomRange(TrickleIntervalMin, TrickleIntervalMax);
            if (input.ModAliveCost >= AliveCap) return;
            var need = TargetThreat - input.WeightedThreat;
            if (need > 0f)
            {
                // The trickle stops at 70% of the unlocked budget. The rest is left for surges.
                var releaseRemaining = System.Math.Max(0f, UnlockedBudget * TrickleShareOfUnlocked - SpentThreat);
                orders.TrickleBudget = System.Math.Min(need, System.Math.Min(releaseRemaining, AvailableBudget));
            }
        }

        private void IssueSurge(DirectorInput input, ref DirectorOrders orders)
        {
            if (_surgeWarned)
            {
                if (input.Now >= _surgeFireAt)
                {
                    _surgeWarned = false;
                    // A surge due while health is critical is discarded, not delayed, and the next
                    // one is still scheduled.
                    if (input.PlayerHealthFraction > CriticalHealthFraction)
                        orders.SurgeBudget = System.Math.Min(_surgeReserved, RemainingBudget);
                    _surgeReserved = 0f;
                    ScheduleNextSurge(input.Now);
                }
                return;
            }
            // One surge is never larger than a single pack's budget.
            var available = System.Math.Min(_level.PackBudget, AvailableBudget);
            if (Phase != DirectorPhase.BuildUp
                || !WantsReinforcements(input)
                || input.Now < _nextSurgeAt
                || available <= 0f
                || input.ModAliveCost >= AliveCap) return;
            _surgeWarned = true;
            _surgeReserved = available;
            _surgeFireAt = input.Now + SurgeWarningSeconds;
            orders.SurgeWarning = true;
        }

        private void ScheduleNextSurge(float now)
        {
            // Example: Heavy's 100–150 s at Pace 0.7 gives 70–105 s.
            _nextSurgeAt = now + _randomRange(_preset.SurgeIntervalMin, _preset.SurgeIntervalMax) * Pace;
        }

        /// <summary>
        /// Tuning multipliers must be positive and finite. Anything else means neutral.
        /// </summary>
        private static float PositiveOrOne(float value) =>
            float.IsNaN(value) || float.IsInfinity(value) || value <= 0f ? 1f : value;
        private static float NonNegative(float value) =>
            float.IsNaN(value) || float.IsInfinity(value) || value < 0f ? 0f : value;
        private static float Clamp01(float value)
        {
            if (float.IsNaN(value) || value < 0f) return 0f;
            return value > 1f ? 1f : value;
        }
    }
}
