using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace Branedor.Sulfur.DynamicPressure
{
    /// Older configurations carry many tuning settings that the current settings no longer
    /// have. This carries over the switch that turned the mod off, reports whether any old
    /// tuning value differed from its default, and backs up the file before it is rewritten.
    ///
    /// Only a file that still holds a legacy style section is examined; a fresh install has no file.
    internal static class ConfigMigration
    {
        /// <summary>
        /// Presence of this section header marks a file written by the older version.
        /// </summary>
        private const string LegacyMarker = "[Style 1 - Light]";
        /// <summary>
        /// Existing backups are never overwritten, so a second run keeps the first, untouched copy.
        /// </summary>
        private const string BackupSuffix = ".pre-2.0.bak";
        /// <summary>
        /// Used as the bind default, so a value equal to it means the key was absent from the file
        /// instead of present with some value.
        /// </summary>
        private const string AbsentValue = "__dynamic_pressure_absent__";
        private const string AutoSpawnKey = "EnableAutoSpawn";
        private const string GeneralSection = "General";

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

        /// These must name the section and key the older version bound, so that removing the
        /// probe entry below actually drops the legacy value from the rewritten file.
        private static LegacyEntry[] BuildLegacyEntries()
        {
            // Each row lists section, then TargetPressure, SpawnCooldown, MaxSpawnPerWave,
            // MaxModSpawnedAlive, MaxModSpawnedPerRoom and MaxModSpawnedPerLevel defaults,
            // matching the order of the Add calls below.
            string[][] presets =
            {
                new[] { "Style 1 - Light", "6", "16", "1", "2", "3", "8" },
                new[] { "Style 2 - Heavy", "9", "10", "1", "4", "5", "16" },
                new[] { "Style 3 - Nightmare", "13", "7", "2", "6", "8", "28" },
            };

            var entries = new List<LegacyEntry>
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
                new LegacyEntry("Spawn", "SpawnDistanceMax", "60"),
            };

            foreach (string[] row in presets)
            {
                entries.Add(new LegacyEntry(row[0], "TargetPressure", row[1]));
                entries.Add(new LegacyEntry(row[0], "SpawnCooldown", row[2]));
                entries.Add(new LegacyEntry(row[0], "MaxSpawnPerWave", row[3]));
                entries.Add(new LegacyEntry(row[0], "MaxModSpawnedAlive", row[4]));
                entries.Add(new LegacyEntry(row[0], "MaxModSpawnedPerRoom", row[5]));
                entries.Add(new LegacyEntry(row[0], "MaxModSpawnedPerLevel", row[6]));
            }
            return entries.ToArray();
        }

        private static readonly LegacyEntry[] LegacyEntries = BuildLegacyEntries();

        /// Returns whether the player's tuning values were ones the player chose, as opposed to
        /// the presets' own values.
        public static bool Run(BepInEx.Configuration.ConfigFile config, Settings settings, BepInEx.Logging.ManualLogSource log)
        {
            string path = config.ConfigFilePath;
            // No backup means no rewrite; the old file stays as it was and nothing counts as
            // carried.
            if (!NeedsMigration(path) || !TryBackup(path, log))
            {
                return false;
            }

            bool tuningCarried = false;
            bool save = config.SaveOnConfigSet;
            // Saving is held off so the many bind-and-remove steps result in one write at the end,
            // and is restored even if an entry throws.
            config.SaveOnConfigSet = false;
            try
            {
                foreach (LegacyEntry legacy in LegacyEntries)
                {
                    var probe = config.Bind(legacy.Section, legacy.Key, AbsentValue, string.Empty);
                    string stored = probe.Value;
                    // Removing the definition at once means the save below leaves the legacy key
                    // out of the rewritten file.
                    config.Remove(probe.Definition);
                    if (stored == AbsentValue)
                    {
                        continue;
                    }
                    if (legacy.Key == AutoSpawnKey)
                    {
                        // Only an explicit false is carried over; true or any other text leaves
                        // EnableMod as it is.
                        if (IsFalse(stored))
                        {
                            settings.EnableMod.Value = false;
                        }
                        continue;
                    }
                    // Only the fact that a value differed is kept; the value itself survives only
                    // in the backup.
                    tuningCarried |= !SameValue(stored, legacy.Default);
                }

                // SaveOnConfigSet was switched off above, so nothing else writes the normalisation.
                settings.Style.Value = Settings.ClampStyle(settings.Style.Value);
                config.Save();
            }
            finally
            {
                config.SaveOnConfigSet = save;
            }

            log.LogInfo("Moved an older configuration onto the simplified settings. Backup: " + path + BackupSuffix);
            if (tuningCarried)
            {
                log.LogWarning("Custom tuning values from the older version no longer apply. They are kept in the backup file.");
            }
            return tuningCarried;
        }

        private static bool NeedsMigration(string path)
        {
            try
            {
                return File.Exists(path) && File.ReadAllText(path).Contains(LegacyMarker);
            }
            catch (Exception) { return false; }
        }

        private static bool TryBackup(string path, BepInEx.Logging.ManualLogSource log)
        {
            string backup = path + BackupSuffix;
            try
            {
                if (!File.Exists(backup))
                {
                    File.Copy(path, backup);
                }
                return true;
            }
            catch (Exception e)
            {
                log.LogWarning("Could not back up the older configuration; leaving it untouched: " + e.Message);
                return false;
            }
        }

        private static bool IsFalse(string value)
        {
            return string.Equals(value.Trim(), "false", StringComparison.OrdinalIgnoreCase);
        }

        private static bool SameValue(string stored, string expected)
        {
            double a, b;
            if (double.TryParse(stored, NumberStyles.Float, CultureInfo.InvariantCulture, out a)
                && double.TryParse(expected, NumberStyles.Float, CultureInfo.InvariantCulture, out b))
            {
                // Numbers compare with a tolerance, so "0.350" equals "0.35"; non-numeric values
                // compare as trimmed text ignoring case.
                return Math.Abs(a - b) < 0.0001;
            }
            return string.Equals(stored.Trim(), expected, StringComparison.OrdinalIgnoreCase);
        }
    }
}
