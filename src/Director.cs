using System;

namespace Branedor.Sulfur.DynamicPressure
{
    /// <summary>
    /// Stats-screen sliders' multipliers: rest lengthens quiet phases, reinforcement
    /// enlarges budgets and caps. Not difficulty, so never preset data.
    ///
    /// Changing them mid-run (ChangeStyle) takes effect on the next Tick; intensity,
    /// phase and pacing carry over untouched—they are state, not budgets.
    /// A level-wide description of how heavily reinforcements are staged and how long
    /// the fight rests between them.
    /// </summary>
    internal struct DirectorTuning
    {
        public float Reinforcement;
        public float Rest;

        /// <summary>
        /// Both factors at 1.
        /// </summary>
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
    internal sealed partial class Director
    {
        /// <summary>One decision per frame.</summary>
        public DirectorOrders Tick(DirectorInput input)
        {
            var orders = new DirectorOrders();
            // A negative or non-finite delta counts as no time, so timers never run backwards.
            // A negative or NaN delta counts as zero time.
            var delta = NonNegative(input.DeltaSeconds);
            UpdateIntensity(input, delta);
            // Route progress only rises, so the unlocked budget never shrinks within a level.
            // Route progress is recorded even on turns where spawning is not allowed, so unlocking
            // is not lost.
            _highestRoute = System.Math.Max(_highestRoute, input.RouteRoomIndex);

            // The meter still updates, but phase and engagement timers freeze. A pending warning
            // is cancelled and its reserve released without rescheduling, so a surge may warn
            // again as soon as spawning resumes.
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
            AdvancePhase(input, delta);
            // Until the first engagement this stays at MaxValue, which is always beyond the grace
            // period.
            // Stays at MaxValue until the first engagement, so the grace window cannot open before
            // combat.
            _secondsSinceEngaged = input.Engaged ? 0f
                : _secondsSinceEngaged < float.MaxValue ? _secondsSinceEngaged + delta : float.MaxValue;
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
            // Nothing is added before the first engagement of the level.
            if (!_hasEngaged) return orders;
            // Surges are handled before trickle so that a surge firing this tick can block
            // trickle.
            IssueSurge(input, ref orders);
            // A surge in flight satisfies the level for now; trickle otherwise keeps it stocked.
            // No trickle in a frame where a surge fires, so the two never share one frame's
            // budget.
            if (orders.SurgeBudget <= 0f && WantsReinforcements(input)) IssueTrickle(input, ref orders);
            return orders;
        }

        private void UpdateIntensity(DirectorInput input, float delta)
        {
            // Guarded so the "never hit" marker does not overflow into a real value.
            if (_secondsSinceHit < float.MaxValue) _secondsSinceHit += delta;
            // Critical health outranks the player's decay.
            // A critical player keeps the level hot regardless of anything else.
            if (input.PlayerHealthFraction <= CriticalHealthFraction)
            {
                Intensity = 1f;
                return;
            }
            // Intensity stays put only while the player is fighting and was hit recently; out of
            // combat it always decays.
            // Decays while disengaged or once the hold after the last hit has run out.
            if (!input.Engaged || _secondsSinceHit > DecayHoldAfterHitSeconds)
                Intensity = Clamp01(Intensity - DecayPerSecond * delta);
        }

        private void AdvancePhase(DirectorInput input, float delta)
        {
            // Build-up time runs only after combat in the current build-up; every other phase
            // times out whatever happens.
            // BuildUp's timeout counts only after engagement in this BuildUp, so a player
            // who reaches a room without fighting is not reinforced for standing still.
            // Every other phase counts in full.
            if (Phase != DirectorPhase.BuildUp || _sawEngagementThisBuildUp) _phaseElapsed += delta;
            // BuildUp always leaves through Sustain, whether it peaked or timed out. Only a
            // timeout shortens Pace.
            switch (Phase)
            {
                case DirectorPhase.BuildUp:
                    // Reaching a real peak clears the timeout count, so Pace returns to 1.
                    if (Intensity >= _preset.PeakIntensity) { _timeoutsWithoutPeak = 0; Enter(DirectorPhase.Sustain); }
                    else if (_phaseElapsed >= _preset.BuildUpTimeoutSeconds)
                    {
                        _timeoutsWithoutPeak++;
                        Enter(DirectorPhase.Sustain);
                    }
                    break;
                case DirectorPhase.Sustain:
                    // A peak reached during Sustain also counts, even after a build-up that timed
                    // out.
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
                    // Pace shortens Relax as well, so a level that keeps timing out gets shorter
                    // rests.
                    if (_phaseElapsed >= _preset.RelaxSeconds * _tuning.Rest * Pace
                        || _highestRoute >= _relaxStartRoom + RelaxEndsAfterRooms) Enter(DirectorPhase.BuildUp);
                    break;
            }
        }

        private void Enter(DirectorPhase phase)
        {
            Phase = phase;
            _phaseElapsed = 0f;
            // Each build-up needs its own engagement before its timer starts.
            if (phase == DirectorPhase.BuildUp) _sawEngagementThisBuildUp = false;
        }

        // Budget reserved for an announced surge is kept away from trickle until the surge
        // fires or is cancelled.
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
            // Trickle runs only in BuildUp and Sustain; Fade and Relax never add units.
            // The next check is rescheduled before the cap and need tests, so a skipped trickle
            // still waits 3–6 s.
            if (!IsAddingPhase || input.Now < _nextTrickleAt) return;
            _nextTrickleAt = input.Now + _randomRange(TrickleIntervalMin, TrickleIntervalMax);
            if (input.ModAliveCost >= AliveCap) return;
            var need = TargetThreat - input.WeightedThreat;
            if (need > 0f)
            {
                // The trickle stops at 70% of the unlocked budget. The rest is left for surges.
                // Trickle may only use a share of what route progress has unlocked so far.
                var releaseRemaining = System.Math.Max(0f, UnlockedBudget * TrickleShareOfUnlocked - SpentThreat);
                // Sends the smallest of the threat deficit, the trickle share and the budget left
                // after any surge reservation.
                orders.TrickleBudget = System.Math.Min(need, System.Math.Min(releaseRemaining, AvailableBudget));
            }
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
                    // A surge due while health is critical is discarded, not delayed, and the next
                    // one is still scheduled.
                    // A surge that comes due while the player is critical is dropped.
                    if (input.PlayerHealthFraction > CriticalHealthFraction)
                        // Capped by the current remaining budget, which trickle or other spending
                        // may have lowered since the warning.
                        orders.SurgeBudget = System.Math.Min(_surgeReserved, RemainingBudget);
                    _surgeReserved = 0f;
                    // The next surge is scheduled whether this one was sent or dropped.
                    ScheduleNextSurge(input.Now);
                }
                return;
            }
            // A surge is at most one pack and at most what is still available.
            // One surge is never larger than a single pack's budget.
            var available = System.Math.Min(_level.PackBudget, AvailableBudget);
            // Surges are announced only in BuildUp; trickle is the only thing that adds during
            // Sustain.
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
            // Example: a 60-90 second interval at Pace 0.7 comes out as 42-63 seconds.
            _nextSurgeAt = now + _randomRange(_preset.SurgeIntervalMin, _preset.SurgeIntervalMax) * Pace;
        }
    }
}
