using System;
using System.Linq;

namespace Branedor.Sulfur.DynamicPressure
{
    /// Everything that changes between the three user-facing pressure levels.
    internal sealed class PressurePreset
    {
        // Steady-state control
        public float PeakIntensity;
        /// <summary>
        /// Light, Heavy and Nightmare rise in step on most fields while the fade and relax times
        /// shrink, e.g. RelaxSeconds runs 45, 24, 12.
        /// </summary>
        public float InitialUnlockedFraction;
        public float FadeExitIntensity;
        public float FadeMaxSeconds;
        public float RelaxSeconds;
        public float BuildUpTimeoutSeconds;

        // The per-level budget's shape and the caps that keep it from flooding.
        public float TargetThreatPerRoom;
        public float LevelBudgetFraction;
        public int MinimumUnitsPerLevel;
        public float AliveCapPerRoom;
        public float AliveCapFloor;
        /// <summary>
        /// Each preset keeps Min below Max.
        /// </summary>
        public float SurgeIntervalMin;
        public float SurgeIntervalMax;

        public float MutationChance;
        public bool MutationsOnlyLate;
        public bool AllowTanks;
        public bool TanksOnlyLate;

        /// <summary>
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

        /// <summary>
        /// The shared instances are returned from For with public mutable fields, so a change made
        /// through one caller is seen by all.
        /// </summary>
        private static readonly PressurePreset Light = new PressurePreset
        {
            PeakIntensity = 0.50f,
            InitialUnlockedFraction = 0.25f,
            FadeExitIntensity = 0.25f,
            FadeMaxSeconds = 30f,
            RelaxSeconds = 45f,
            BuildUpTimeoutSeconds = 40f,

            TargetThreatPerRoom = 1.0f,
            LevelBudgetFraction = 0.25f,
            MinimumUnitsPerLevel = 4,
            AliveCapPerRoom = 0.8f,
            AliveCapFloor = 6f,
            SurgeIntervalMin = 150f,
            SurgeIntervalMax = 210f,

            MutationChance = 0f,
            MutationsOnlyLate = true,
            AllowTanks = false,
            TanksOnlyLate = true,
        };

        private static readonly PressurePreset Heavy = new PressurePreset
        {
            PeakIntensity = 0.65f,
            InitialUnlockedFraction = 0.32f,
            FadeExitIntensity = 0.32f,
            FadeMaxSeconds = 20f,
            RelaxSeconds = 24f,
            BuildUpTimeoutSeconds = 60f,

            TargetThreatPerRoom = 1.5f,
            LevelBudgetFraction = 0.5f,
            MinimumUnitsPerLevel = 7,
            AliveCapPerRoom = 1.2f,
            AliveCapFloor = 10f,
            SurgeIntervalMin = 100f,
            SurgeIntervalMax = 150f,

            MutationChance = 0.15f,
            MutationsOnlyLate = true,
            AllowTanks = true,
            TanksOnlyLate = true,
        };

        private static readonly PressurePreset Nightmare = new PressurePreset
        {
            PeakIntensity = 0.80f,
            InitialUnlockedFraction = 0.40f,
            FadeExitIntensity = 0.40f,
            FadeMaxSeconds = 12f,
            RelaxSeconds = 12f,
            BuildUpTimeoutSeconds = 90f,

            TargetThreatPerRoom = 2.2f,
            LevelBudgetFraction = 0.8f,
            MinimumUnitsPerLevel = 11,
            AliveCapPerRoom = 2.0f,
            AliveCapFloor = 14f,
            SurgeIntervalMin = 60f,
            SurgeIntervalMax = 100f,

            MutationChance = 0.30f,
            MutationsOnlyLate = false,
            AllowTanks = true,
            TanksOnlyLate = false,
        };
    }

    /// Threat figures for one level, as a level author would want to read them.
    internal struct LevelCalibration
    {
        public float PackBudget;
        public float PackDensity;
        public int SpawnableRooms;
        public int RouteRooms;
        public float AverageUnitCost;

        /// The rounded-up number of packs across the spawnable rooms, times the pack budget.
        public float LevelThreat
        {
            get
            {
                if (SpawnableRooms <= 0) return 0f;
                // Packs round up, e.g. 5 rooms at density 0.3 gives ceiling(1.5) = 2 packs, times
                // a pack budget of 3 gives 6.
                return (float)Math.Ceiling(SpawnableRooms * PackDensity) * PackBudget;
            }
        }

        /// The same figure expressed per room.
        public float RoomThreat
        {
            // The divisor is at least 1, though LevelThreat is already 0 when there are no
            // spawnable rooms.
            get { return LevelThreat / Math.Max(1, SpawnableRooms); }
        }
    }

    /// A level-wide description of how heavily reinforcements are staged and how long
    /// the fight rests between them.
    internal struct DirectorTuning
    {
        public float Reinforcement;
        public float Rest;

        /// <summary>
        /// Both factors at 1.
        /// </summary>
        public static readonly DirectorTuning Neutral = new DirectorTuning { Reinforcement = 1f, Rest = 1f };
    }
}
