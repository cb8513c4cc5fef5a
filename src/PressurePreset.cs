namespace Branedor.Sulfur.DynamicPressure
{
    /// <summary>
    /// Difficulty-owned director tuning. This class and the named presets below
    /// hold the difficulty's balance numbers: the engine beside it takes a preset
    /// as an argument and runs identically on any of them. Values form the
    /// Light/Heavy/Nightmare table.
    /// </summary>
    internal sealed class PressurePreset
    {
        // Budget release: InitialUnlockedFraction is the share of the level budget
        // unlocked before any route progress, LevelBudgetFraction the level total as
        // a share of the threat the level's rolled packs are worth. The trickle may
        // spend at most 70% of the unlocked budget.
        public float PeakIntensity;
        /// <summary>
        /// The share of TotalBudget unlocked before any route progress. It grows linearly to 1 at
        /// the last route room.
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

        /// <summary>
        /// Shared instances are returned by reference, so changing a field affects every director
        /// using that style.
        /// </summary>
        private static readonly PressurePreset Light = new PressurePreset
        {
            PeakIntensity = 0.50f,
            InitialUnlockedFraction = 0.25f,
            FadeExitIntensity = 0.25f,
            FadeMaxSeconds = 30f,
            RelaxSeconds = 45f,
            BuildUpTimeoutSeconds = 40f,
            TargetThreatPerRoom = 1.00f,
            LevelBudgetFraction = 0.25f,
            MinimumUnitsPerLevel = 4,
            AliveCapPerRoom = 0.8f,
            AliveCapFloor = 6f,
            SurgeIntervalMin = 150f,
            SurgeIntervalMax = 210f,
            MutationChance = 0f,
            MutationsOnlyLate = true,
            AllowTanks = false,
            TanksOnlyLate = true
        };

        private static readonly PressurePreset Heavy = new PressurePreset
        {
            PeakIntensity = 0.65f,
            InitialUnlockedFraction = 0.32f,
            FadeExitIntensity = 0.32f,
            FadeMaxSeconds = 20f,
            RelaxSeconds = 24f,
            BuildUpTimeoutSeconds = 60f,
            TargetThreatPerRoom = 1.50f,
            LevelBudgetFraction = 0.50f,
            MinimumUnitsPerLevel = 7,
            AliveCapPerRoom = 1.2f,
            AliveCapFloor = 10f,
            SurgeIntervalMin = 100f,
            SurgeIntervalMax = 150f,
            MutationChance = 0.15f,
            MutationsOnlyLate = true,
            AllowTanks = true,
            TanksOnlyLate = true
        };

        /// <summary>
        /// Example: on 8 rooms of RoomThreat 5, Nightmare targets 5 * 2.2 = 11 threat per room and
        /// caps alive cost at max(14, 10) = 14.
        /// </summary>
        private static readonly PressurePreset Nightmare = new PressurePreset
        {
            PeakIntensity = 0.80f,
            InitialUnlockedFraction = 0.40f,
            FadeExitIntensity = 0.40f,
            FadeMaxSeconds = 12f,
            RelaxSeconds = 12f,
            BuildUpTimeoutSeconds = 90f,
            TargetThreatPerRoom = 2.20f,
            LevelBudgetFraction = 0.80f,
            MinimumUnitsPerLevel = 11,
            AliveCapPerRoom = 2f,
            AliveCapFloor = 14f,
            SurgeIntervalMin = 60f,
            SurgeIntervalMax = 100f,
            MutationChance = 0.30f,
            MutationsOnlyLate = false,
            AllowTanks = true,
            TanksOnlyLate = false
        };
    }
}
