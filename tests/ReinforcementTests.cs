/*
 * End-to-end tests that drive a Play session through text commands and judge the director by the
 * log and overlay text those commands return. Fight plays a scripted level with spawn-decision
 * logging on, and Spawned counts the spawn lines in the collected log. Each test opens its own
 * Play in a using block, so settings and spawns from one run never reach the next. The block,
 * elite, position, lost-spawn and live-settings tests each change one setting or event and then
 * check the matching log lines.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace DynamicPressure.Tests
{
    public class ReinforcementTests
    {
        /// <summary>Fights through a level: clears each room it enters, then moves on.</summary>
        private static string Fight(Play play, string style, params string[] extra)
        {
            // Logging must be on before anything else, because every assertion reads the
            // spawn-decision lines; the style comes next, so extra commands can override it.
            play.Run("start", "set Debug Overlay LogSpawnDecisions true", "set General PressureStyle " + style);
            play.Run(extra);
            // The level is entered only after all settings, so they are already set when the level
            // starts.
            play.Run("level 10 Caves");
            string log = "";
            // Rooms 1 through 8 are visited in order.
            for (int room = 1; room < 9; room++)
            {
                log += play.Run("room " + room, "wait 3");
                // The surrounding spaces keep " room 1 " from matching a " room 10 " line; CaveRat
                // lines are ignored, so the loop ends once only those remain.
                while (play.Run("units").Split('\n').Any(l => l.Contains(" room " + room + " ") && !l.Contains("CaveRat")))
                    log += play.Run("kill", "wait 1");
                // The long wait after each clear gives reinforcements time to arrive before the
                // next room.
                log += play.Run("wait 25");
            }
            return log + play.Run("units");
        }

        private static int Spawned(string log)
        {
            // Only occurrences preceded by "] " count, so text that merely contains "Spawned"
            // elsewhere is not counted.
            return Regex.Matches(log, @"\] Spawned ").Count;
        }

        [Fact]
        public void ReinforcementsArriveMarkedAndNightmareSendsMoreThanLight()
        {
            int light, nightmare;
            using (Play play = new Play())
            {
                string log = Fight(play, "Light");
                light = Spawned(log);
                // Under Light, at least one spawn must carry the Trickle tag.
                Assert.Matches(@"Spawned \w+ \(cost [\d.]+\) in room \d+, Trickle", log);
            }
            using (Play play = new Play())
            {
                string log = Fight(play, "Nightmare");
                nightmare = Spawned(log);
                Assert.Contains("Surge warning: wave 1", log);
                // Nightmare must warn of a surge and then send spawns tagged with the same wave
                // number.
                Assert.Matches(@"Spawned \w+ \(cost [\d.]+\) in room \d+, Surge wave 1", log);
                Assert.Matches(@"marker (Trickle|Surge wave \d)", log);
            }
            // Both counts are shown in the failure message; Light must also be above zero, so an
            // empty run cannot pass.
            Assert.True(light > 0 && nightmare > light, "Light " + light + ", Nightmare " + nightmare);
        }

        /// <summary>
        /// Each case applies one blocking command and names the reason the log must give.
        /// </summary>
        [Theory]
        [InlineData("set General EnableMod false", "Disabled")]
        [InlineData("hub", "SafeZone")]
        [InlineData("pause on", "GameStateNotRunning")]
        [InlineData("endless on", "ChallengeMode")]
        [InlineData("boss", "BossFight")]
        [InlineData("room 5", "EndRoomBlocked")]
        [InlineData("hit 1000", "PlayerDead")]
        public void ABlockedDirectorSendsNothingAndSaysWhy(string block, string reason)
        {
            using (Play play = new Play())
            {
                play.Run("start", "set Debug Overlay LogSpawnDecisions true", "set General PressureStyle Nightmare", "level 6", "room 2", "wait 2");
                // Only this call's output is checked, so spawns from before the block do not
                // count; the 120-second wait leaves ample time for any spawn that would slip
                // through.
                string log = play.Run("kill", "kill", "kill", block, "wait 120");
                Assert.Contains("Block reason: " + reason + ".", log);
                Assert.Equal(0, Spawned(log));
            }
        }

        [Fact]
        public void EliteMultiplierZeroRemovesTanksAndMutations()
        {
            using (Play play = new Play())
            {
                // A zero elite multiplier must still allow ordinary spawns but no mutation and no
                // GoblinBarrelBoy.
                string log = Fight(play, "Nightmare", "set Tuning EliteMultiplier 0");
                Assert.True(Spawned(log) > 0);
                Assert.DoesNotContain("mutation", log);
                Assert.DoesNotMatch(@"Spawned GoblinBarrelBoy", log);
            }
            using (Play play = new Play())
            {
                string log = Fight(play, "Nightmare", "set Tuning EliteMultiplier 2");
                // Doubling the multiplier must produce at least one mutated spawn.
                Assert.Contains(", mutation ", log);
            }
        }

        [Fact]
        public void AheadNeverSpawnsBehindThePlayerAndNoFairRoomStopsTheSpawn()
        {
            using (Play play = new Play())
            {
                string log = Fight(play, "Nightmare", "set General SpawnPosition Ahead");
                foreach (Match spawn in Regex.Matches(log, @"Spawned \w+ \(cost [\d.]+\) in room (\d+)"))
                    Assert.True(int.Parse(spawn.Groups[1].Value) > 0);
                // Every spawn happens while the player stands in a room; rooms only grow, so a
                // spawn's room must not be below the room the player was last sent to.
                int current = 0;
                foreach (string line in log.Split('\n'))
                {
                    // Command echoes start with "> ", which marks when the player moved.
                    Match moved = Regex.Match(line, @"^> room (\d+)");
                    if (moved.Success) current = int.Parse(moved.Groups[1].Value);
                    Match spawn = Regex.Match(line, @"Spawned \w+ \(cost [\d.]+\) in room (\d+)");
                    // The check is strict: a spawn in the room the player stands in also fails.
                    if (spawn.Success) Assert.True(int.Parse(spawn.Groups[1].Value) > current, line + " while in room " + current);
                }
            }
            using (Play play = new Play())
            {
                // Right after start on level 1, with no room entered, the key presses must end in
                // a manual spawn that is stopped for lack of a fair point.
                string log = play.Run("start", "level 1", "key F9", "key F8");
                Assert.Contains("Manual spawn stopped: NoFairSpawnPoint.", log);
            }
        }

        [Fact]
        public void ASpawnLostOnTheWayIsReportedAndNotCharged()
        {
            using (Play play = new Play())
            {
                play.Run("start", "set Debug Overlay LogSpawnDecisions true", "set Debug Overlay EnableOverlay true",
                    "set General PressureStyle Nightmare", "level 6", "room 2", "wait 1", "kill", "kill", "kill");
                string log = "";
                // Polls in 0.1-second steps, for at most 20 seconds, until an order line shows a
                // count starting with a nonzero digit.
                for (int i = 0; i < 200 && !Regex.IsMatch(log, @"order: budget [\d.]+, [1-9]"); i++) log += play.Run("wait 0.1");
                // The overlay, turned on at setup, shows the spent amount; it is read before the
                // spawn can land.
                string spent = Regex.Match(play.Run("screen"), @"spent / unlocked</color> <color=#\w+>(\d+)<").Groups[1].Value;
                // Going to the hub while the spawn is on its way must make it fail.
                log = play.Run("hub", "wait 0.1", "screen");
                Assert.Contains("failed.", log);
                Assert.DoesNotContain("] Spawned", log);
                // The spent figure must be unchanged, so a failed spawn is never charged.
                Assert.Contains("spent / unlocked</color> <color=#7BE07B>" + spent + "</color>", log);
            }
        }

        [Fact]
        public void StyleChangedWhilePlayingReachesTheDirector()
        {
            using (Play play = new Play())
            {
                string before = play.Run("start", "level 6", "key F9", "screen");
                // The settings are changed mid-level with a single 0.1-second wait, and no new
                // level is started.
                string after = play.Run("set General PressureStyle Nightmare", "set Tuning ReinforcementMultiplier 2", "wait 0.1", "screen");
                Assert.Contains("Total</color> <color=#FFFFFF>8</color>", before);
                Assert.Contains("Nightmare", after);
                Assert.Contains("Total</color> <color=#FFFFFF>44</color>", after);
            }
        }
    }
}
