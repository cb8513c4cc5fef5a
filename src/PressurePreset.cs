namespace Branedor.Sulfur.DynamicPressure
{
    /// <summary>
    /// Everything that changes between the three user-facing pressure levels.
    /// Difficulty-owned director tuning. This class and the named presets in PressurePreset.Styles.cs
    /// hold the difficulty's balance numbers: the engine beside it takes a preset
    /// as an argument and runs identically on any of them. Values form the
    /// Light/Heavy/Nightmare table.
    /// </summary>
    internal sealed partial class PressurePreset
    {
        // Budget release: InitialUnlockedFraction is the share of the level budget
        // unlocked before any route progress, LevelBudgetFraction the level total as
        // a share of the threat the level's rolled packs are worth. The trickle may
        // spend at most 70% of the unlocked budget.
        // Steady-state control
        public float PeakIntensity;
        /// <summary>
        /// The share of TotalBudget unlocked before any route progress. It grows linearly to 1 at
        /// the last route room.
        /// Light, Heavy and Nightmare rise in step on most fields while the fade and relax times
        /// shrink, e.g. RelaxSeconds runs 45, 24, 12.
        /// </summary>
        public float InitialUnlockedFraction;
        /// <summary>
        /// Fade ends early once intensity drops below this.
        /// </summary>
        public float FadeExitIntensity;
        public float FadeMaxSeconds;
        public float RelaxSeconds;
        /// <summary>
        /// Counts only time after engagement within the current BuildUp.
        /// </summary>
        public float BuildUpTimeoutSeconds;
        // The per-level budget's shape and the caps that keep it from flooding.
        public float TargetThreatPerRoom;
        public float LevelBudgetFraction;
        /// <summary>
        /// Times AverageUnitCost, this floors TotalBudget on levels with little rolled threat.
        /// </summary>
        public int MinimumUnitsPerLevel;
        public float AliveCapPerRoom;
        /// <summary>
        /// The lowest AliveCap, whatever the room threat.
        /// </summary>
        public float AliveCapFloor;
        // Surge interval range, seconds
        public float SurgeIntervalMin;
        /// <summary>
        /// Seconds before Pace scaling. Min must not exceed Max for the random range.
        /// Each preset keeps Min below Max.
        /// </summary>
        public float SurgeIntervalMax;
        // Mutations
        public float MutationChance;
        /// <summary>
        /// The Director does not read the mutation and enemy-type fields.
        /// </summary>
        public bool MutationsOnlyLate;
        // Enemy types
        public bool AllowTanks;
        public bool TanksOnlyLate;

        /// <summary>
        /// Any unlisted style falls back to Light.
        /// Any unlisted style value falls back to Light.
        /// </summary>
        public static PressurePreset For(PressureStyle style)
        {
            switch (style)
            {
                case PressureStyle.Heavy: return Heavy;
                case PressureStyle.Nightmare: return Nightmare;
                default: return Light;
            }
        }
    }
}
