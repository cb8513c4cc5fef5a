/*
 * Checks plug-in start-up: the load banner, the settings written to the config file, the minimum
 * co-op mod version, and the migration of pre-2.0 settings. Each test gets a fresh folder from
 * Play, so the config file is absent unless the test writes one before start.
 */
using System.IO;
using Xunit;

namespace DynamicPressure.Tests
{
    public class LoadTests
    {
        [Fact]
        public void StartBindsEverySettingAndPlaysSoloWithoutTheCoopMod()
        {
            using (Play play = new Play())
            {
                // With no co-op mod announced, the banner reports the default Light style and no
                // co-op link.
                string log = play.Run("start");
                Assert.Contains("Dynamic Pressure 2.0.0 loaded: Light, co-op link None", log);
                string config = File.ReadAllText(play.ConfigFile);
                // Every setting must be bound at start, so each key appears in the written file as
                // 'key = ' even though none was set.
                foreach (string key in new[] { "EnableMod", "PressureStyle", "SpawnPosition", "RecordCombatData", "ReinforcementMultiplier",
                    "RestMultiplier", "EliteMultiplier", "EnableOverlay", "OverlayToggleKey", "ManualSpawnKey", "LogSpawnDecisions", "ExportCombatDataKey" })
                    Assert.Contains(key + " = ", config);
            }
        }

        /// <summary>
        /// SULFUR Together 1.4.0 is linked; 1.3.9 is refused with a message and play stays solo.
        /// </summary>
        [Theory]
        [InlineData("1.4.0", "Co-op: using SULFUR Together 1.4.0.", "co-op link SULFUR Together")]
        [InlineData("1.3.9", "is older than 1.4.0", "co-op link None")]
        public void TheCoopModIsUsedFromVersion140(string version, string said, string link)
        {
            using (Play play = new Play())
            {
                string log = play.Run("together " + version, "start");
                Assert.Contains(said, log);
                Assert.Contains(link, log);
            }
        }

        [Fact]
        public void SettingsFromBefore20AreMovedWithABackup()
        {
            using (Play play = new Play())
            {
                Directory.CreateDirectory(Path.GetDirectoryName(play.ConfigFile));
                // The legacy file turns auto-spawn off and sets a non-default TargetPressure.
                // Migration must carry false into EnableMod, drop the old style section and the
                // legacy key, keep a .pre-2.0.bak copy, and warn that tuning values are lost.
                File.WriteAllText(play.ConfigFile, "[General]\nEnableAutoSpawn = false\n\n[Style 1 - Light]\nTargetPressure = 7\n");
                string log = play.Run("start");
                Assert.True(File.Exists(play.ConfigFile + ".pre-2.0.bak"));
                string config = File.ReadAllText(play.ConfigFile);
                Assert.Contains("EnableMod = false", config);
                Assert.DoesNotContain("Style 1 - Light", config);
                Assert.DoesNotContain("EnableAutoSpawn", config);
                Assert.Contains("Custom tuning values from the older version no longer apply", log);
            }
        }

        [Fact]
        public void LegacyValuesAtTheirDefaultsMoveWithoutTheWarning()
        {
            using (Play play = new Play())
            {
                Directory.CreateDirectory(Path.GetDirectoryName(play.ConfigFile));
                // Here every legacy value equals its default, so the file is still moved but the
                // tuning warning is not printed, and auto-spawn true becomes EnableMod true.
                File.WriteAllText(play.ConfigFile, "[General]\nEnableAutoSpawn = true\n\n[Safety]\nLowHealthStopThreshold = 0.350\n\n[Style 1 - Light]\nTargetPressure = 6.0\n");
                string log = play.Run("start");
                Assert.Contains("Moved an older configuration", log);
                Assert.DoesNotContain("Custom tuning values", log);
                Assert.Contains("EnableMod = true", File.ReadAllText(play.ConfigFile));
            }
        }
    }
}
