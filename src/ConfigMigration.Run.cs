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
    internal static partial class ConfigMigration
    {
        /// <summary>
        /// Presence of this section header marks a file written by the older version.
        /// </summary>
        //  Only files written by 1.x have this section.
        private const string LegacyMarker = "[Style 1 - Light]";
        /// <summary>
        /// Existing backups are never overwritten, so a second run keeps the first, untouched copy.
        /// </summary>
        private const string BackupSuffix = ".pre-2.0.bak";
        /// <summary>
        /// Used as the bind default, so a value equal to it means the key was absent from the file
        /// instead of present with some value.
        /// Default for each probe, so a key missing from the file reads back as this value and not
        /// as a real setting.
        /// </summary>
        private const string AbsentValue = "__dynamic_pressure_absent__";

        /// <summary>
        /// Runs at most once per user: the marker is gone afterwards.
        /// Returns whether the player's tuning values were ones the player chose, as opposed to
        /// the presets' own values.
        /// </summary>
        public static bool Run(BepInEx.Configuration.ConfigFile config, Settings settings, BepInEx.Logging.ManualLogSource log)
        {
            string path = config.ConfigFilePath;
            // No backup means no rewrite; the old file stays as it was and nothing counts as
            // carried.
            // Nothing changes unless a backup exists, so a failed copy leaves the old file as it
            // was.
            if (!NeedsMigration(path) || !TryBackup(path, log))
            {
                return false;
            }

            bool tuningCarried = false;
            bool save = config.SaveOnConfigSet;
            // Saving is held off so the many bind-and-remove steps result in one write at the end,
            // and is restored even if an entry throws.
            // Stops each Value change from rewriting the file mid-migration. One Save at the end
            // writes everything, and the finally restores the setting even on error.
            config.SaveOnConfigSet = false;
            try
            {
                //  Read each old entry without keeping it: BepInEx rewrites the file
                //  using the latest known definition, so a bound but unused entry
                //  would still be written back out under exactly the same key.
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
                        // Only an explicit false carries over. True or any other text leaves
                        // EnableMod as it is.
                        if (IsFalse(stored))
                        {
                            settings.EnableMod.Value = false;
                        }
                        continue;
                    }
                    // Other old keys only feed the warning: one value off its 1.x default
                    // marks the file as customised.
                    // Only the fact that a value differed is kept; the value itself survives only
                    // in the backup.
                    tuningCarried |= !SameValue(stored, legacy.Default);
                }

                // Keeps the stored style within the range the current version accepts.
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
            // Reports whether custom values were left behind, not whether a migration ran.
            return tuningCarried;
        }

        private static bool NeedsMigration(string path)
        {
            try
            {
                // A plain text search. A read error skips migration instead of failing startup.
                return File.Exists(path) && File.ReadAllText(path).Contains(LegacyMarker);
            }
            catch (Exception) { return false; }
        }

        //  Never written over an existing backup: that one may still be the user's own old file.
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

        /// <summary>
        /// Numbers match within 0.0001, so "0.350" equals "0.35" and "8.0" equals "8". Anything
        /// else compares as trimmed text, ignoring case.
        /// </summary>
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
