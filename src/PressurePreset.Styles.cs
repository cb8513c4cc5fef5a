/*
 * Holds three fixed tuning presets, Light, Heavy and Nightmare, as static readonly PressurePreset
 * instances built with object initialisers. Going from Light to Nightmare, peak intensity, threat
 * per room, level budget, unit minimums, alive caps and mutation chance rise, while fade, relax
 * and surge intervals shorten. In each preset FadeExitIntensity equals InitialUnlockedFraction,
 * for example 0.25 in Light.
 */
using System;
using System.Linq;

namespace Branedor.Sulfur.DynamicPressure
{
    internal sealed partial class PressurePreset
    {
        /// <summary>
        /// The shared instances are returned from For with public mutable fields, so a change made
        /// through one caller is seen by all.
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

        /// <summary>
        /// Heavy lies strictly between Light and Nightmare on every numeric field, such as surges
        /// every 100 to 150 seconds against 150 to 210 and 60 to 100. It allows tanks, unlike
        /// Light, but keeps both the mutation and tank late-only flags set.
        /// </summary>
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

        /// <summary>
        /// Nightmare is the only preset with MutationsOnlyLate and TanksOnlyLate both false, and
        /// its 12-second relax is a quarter of Light's 45 seconds, rounded down.
        /// </summary>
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
}
