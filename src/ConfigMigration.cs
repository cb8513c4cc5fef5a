/*
 * Builds, once when the class is first used, a fixed table of older settings, each entry holding a
 * section name, a key and a default written as text. Thirteen entries are listed one by one, and
 * three style rows add six keys each, so LegacyEntries holds 31 entries in a fixed order.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace Branedor.Sulfur.DynamicPressure
{
    /// <summary>
    /// Moves a player's saved settings from before 2.0 onto the simplified layout.
    /// </summary>
    internal static partial class ConfigMigration
    {
        /// <summary>
        /// Immutable record of one setting; the default is kept as text, e.g. "0.35" or "true", so
        /// one type covers numeric and boolean keys alike.
        /// </summary>
        private struct LegacyEntry
        {
            public readonly string Section;
            public readonly string Key;
            public readonly string Default;

            public LegacyEntry(string section, string key, string defaultValue)
            {
                Section = section;
                Key = key;
                Default = defaultValue;
            }
        }

        /// <summary>
        /// Each style row holds its section name followed by TargetPressure, SpawnCooldown,
        /// MaxSpawnPerWave, MaxModSpawnedAlive, MaxModSpawnedPerRoom and MaxModSpawnedPerLevel, in
        /// that order.
        /// These must name the section and key the older version bound, so that removing the
        /// probe entry below actually drops the legacy value from the rewritten file.
        /// </summary>
        private static LegacyEntry[] BuildLegacyEntries()
        {
            // Index 0 is the section and indexes 1 to 6 are the six defaults, so each row needs
            // exactly seven strings; a shorter row throws while the table is built.
            string[] light = { "Style 1 - Light", "6", "16", "1", "2", "3", "8" };
            string[] heavy = { "Style 2 - Heavy", "9", "10", "1", "4", "5", "16" };
            string[] nightmare = { "Style 3 - Nightmare", "13", "7", "2", "6", "8", "28" };
            System.Collections.Generic.List<LegacyEntry> legacyEntries = new System.Collections.Generic.List<LegacyEntry>
            {
                new LegacyEntry(GeneralSection, AutoSpawnKey, "true"),
                new LegacyEntry("Pressure", "ScanInterval", "1"),
                new LegacyEntry("Pressure", "EnemyScanRadius", "25"),
                new LegacyEntry("Pressure", "CloseEnemyDistance", "8"),
                new LegacyEntry("Safety", "LowHealthStopThreshold", "0.35"),
                new LegacyEntry("Safety", "RecentDamageStopWindow", "4"),
                new LegacyEntry("Anti Loop", "MinOriginalEngagedHostilesForSpawn", "1"),
                new LegacyEntry("Anti Loop", "CooldownAfterModKillOnly", "8"),
                new LegacyEntry("Anti Loop", "MaxSecondsWithoutOriginalKill", "30"),
                new LegacyEntry("Anti Loop", "MaxModSpawnsPerOriginalEngaged", "2"),
                new LegacyEntry("Candidates", "AllowEnvironmentFallbackCandidates", "false"),
                new LegacyEntry("Spawn", "SpawnDistanceMin", "8"),
                new LegacyEntry("Spawn", "SpawnDistanceMax", "60")
            };

            // Heavy's row, for example, adds TargetPressure "9", SpawnCooldown "10",
            // MaxSpawnPerWave "1", MaxModSpawnedAlive "4", MaxModSpawnedPerRoom "5" and
            // MaxModSpawnedPerLevel "16" under "Style 2 - Heavy".
            foreach (string[] styleValues in new[] { light, heavy, nightmare })
            {
                legacyEntries.Add(new LegacyEntry(styleValues[0], "TargetPressure", styleValues[1]));
                legacyEntries.Add(new LegacyEntry(styleValues[0], "SpawnCooldown", styleValues[2]));
                legacyEntries.Add(new LegacyEntry(styleValues[0], "MaxSpawnPerWave", styleValues[3]));
                legacyEntries.Add(new LegacyEntry(styleValues[0], "MaxModSpawnedAlive", styleValues[4]));
                legacyEntries.Add(new LegacyEntry(styleValues[0], "MaxModSpawnedPerRoom", styleValues[5]));
                legacyEntries.Add(new LegacyEntry(styleValues[0], "MaxModSpawnedPerLevel", styleValues[6]));
            }

            return legacyEntries.ToArray();
        }

        /// <summary>
        /// GeneralSection and AutoSpawnKey are declared below but are constants, so they are
        /// inlined at compile time and already hold their values when this static initializer runs.
        /// </summary>
        private static readonly LegacyEntry[] LegacyEntries = BuildLegacyEntries();

        private const string AutoSpawnKey = "EnableAutoSpawn";
        private const string GeneralSection = "General";
    }
}
