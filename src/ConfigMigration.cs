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
    internal static class ConfigMigration
    {
        //  Only files written by 1.x have this section.
        private const string LegacyMarker = "[Style 1 - Light]";
        private const string BackupSuffix = ".pre-2.0.bak";
        /// <summary>
        /// Default for each probe, so a key missing from the file reads back as this value and not
        /// as a real setting.
        /// </summary>
        private const string AbsentValue = "__dynamic_pressure_absent__";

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
        /// </summary>
        private static LegacyEntry[] BuildLegacyEntries()
        {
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
        /// Built during static initialization, before GeneralSection and AutoSpawnKey are declared
        /// below. This works only because they are constants; as static readonly fields they would
        /// still be null here.
        /// </summary>
        private static readonly LegacyEntry[] LegacyEntries = BuildLegacyEntries();

        private const string AutoSpawnKey = "EnableAutoSpawn";
        private const string GeneralSection = "General";

        /// <summary>
        /// Runs at most once per user: the marker is gone afterwards.
        /// </summary>
        public static bool Run(ConfigFile config, Settings settings, ManualLogSource log)
        {
            string path = config.ConfigFilePath;
            // Nothing changes unless a backup exists, so a failed copy leaves the old file as it
            // was.
            if (!NeedsMigration(path) || !TryBackup(path, log))
                return false;

            bool diverged = false;
            bool wasAutoSaving = config.SaveOnConfigSet;
            // Stops each Value change from rewriting the file mid-migration. One Save at the end
            // writes everything, and the finally restores the setting even on error.
            config.SaveOnConfigSet = false;
            try
            {
                //  Read each old entry without keeping it: BepInEx rewrites the file
                //  using the latest known definition, so a bound but unused entry
                //  would still be written back out under exactly the same key.
                foreach (LegacyEntry entry in LegacyEntries)
                {
                    ConfigEntry<string> probe = config.Bind(entry.Section, entry.Key, AbsentValue, string.Empty);
                    string value = probe.Value;
                    config.Remove(probe.Definition);

                    if (value == AbsentValue)
                        continue;

                    if (entry.Key == AutoSpawnKey)
                    {
                        // Only an explicit false carries over. True or any other text leaves
                        // EnableMod as it is.
                        if (IsFalse(value))
                            settings.EnableMod.Value = false;
                    }
                    else
                    {
                        // Other old keys only feed the warning: one value off its 1.x default
                        // marks the file as customised.
                        diverged |= !SameValue(value, entry.Default);
                    }
                }

                // Keeps the stored style within the range the current version accepts.
                settings.Style.Value = Settings.ClampStyle(settings.Style.Value);
                config.Save();
            }
            finally
            {
                config.SaveOnConfigSet = wasAutoSaving;
            }

            log.LogInfo("Moved an older configuration onto the simplified settings. Backup: "
                + path + BackupSuffix);
            if (diverged)
                log.LogWarning("Custom tuning values from the older version no longer apply. "
                    + "They are kept in the backup file.");
            // Reports whether custom values were left behind, not whether a migration ran.
            return diverged;
        }

        private static bool NeedsMigration(string path)
        {
            try
            {
                // A plain text search. A read error skips migration instead of failing startup.
                return File.Exists(path) && File.ReadAllText(path).Contains(LegacyMarker);
            }
            catch (Exception)
            {
                return false;
            }
        }

        //  Never written over an existing backup: that one may still be the user's own old file.
        private static bool TryBackup(string path, ManualLogSource log)
        {
            string backup = path + BackupSuffix;
            try
            {
                if (!File.Exists(backup))
                    File.Copy(path, backup);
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

        /// <summary>
        /// Numbers match within 0.0001, so "0.350" equals "0.35" and "8.0" equals "8". Anything
        /// else compares as trimmed text, ignoring case.
        /// </summary>
        private static bool SameValue(string stored, string expected)
        {
            double a;
            double b;
            if (double.TryParse(stored, NumberStyles.Float, CultureInfo.InvariantCulture, out a)
                && double.TryParse(expected, NumberStyles.Float, CultureInfo.InvariantCulture, out b))
                return Math.Abs(a - b) < 0.0001;
            return string.Equals(stored.Trim(), expected, StringComparison.OrdinalIgnoreCase);
        }
    }
}
