/*
 * Checks the debug overlay as printed by the host's screen command: the toggle key, colour tags on
 * every line, translated labels, and the manual spawn key that works only while the overlay shows.
 */
using System.Text.RegularExpressions;
using Xunit;

namespace DynamicPressure.Tests
{
    public class OverlayTests
    {
        [Fact]
        public void TheToggleKeyShowsEveryLineTintedAndHidesItAgain()
        {
            using (Play play = new Play())
            {
                play.Run("start", "level 6", "wait 0.1");
                // Before F9 the overlay is hidden, so nothing with a colour tag is on screen.
                Assert.DoesNotContain("<color", play.Run("screen"));
                string screen = play.Run("key F9", "screen");
                foreach (string label in new[] { "Dynamic Pressure", "Intensity", "Pace", "Budget spent / unlocked", "Total", "Target / weighted threat",
                    "Mod alive cost / cap", "Engaged", "Block reason", "Co-op", "sent", "applied", "dropped", "Boss health", "effective",
                    "following host", "bosses", "Recording combat data", "Language", "F9 overlay", "F8 spawn one", "F10 export combat data" })
                    Assert.Contains(label, screen);
                // Lines beginning with '>' are exempt; every other non-empty line must open with a
                // colour tag.
                foreach (string line in screen.Split('\n'))
                    if (line.Length > 0 && !line.StartsWith(">")) Assert.StartsWith("<color=#", line);
                // With nothing blocking spawns, the block reason reads None in its own colour.
                Assert.Contains("<color=#7BE07B>None</color>", screen);
                Assert.DoesNotContain("<color", play.Run("key F9", "screen"));
            }
        }

        /// <summary>
        /// An unknown code such as xx falls back to the English label.
        /// </summary>
        [Theory]
        [InlineData("de", "Intensität")]
        [InlineData("pt-BR", "Intensidade")]
        [InlineData("xx", "Intensity")]
        public void TheOverlaySpeaksTheGamesLanguageOrFallsBack(string code, string intensity)
        {
            using (Play play = new Play())
            {
                string screen = play.Run("start", "set Debug Overlay EnableOverlay true", "lang " + code, "wait 0.1", "screen");
                Assert.Contains("<color=#B9B9B9>" + intensity + "</color>", screen);
            }
        }

        [Fact]
        public void ArabicIsShapedRightToLeft()
        {
            using (Play play = new Play())
            {
                string screen = play.Run("start", "set Debug Overlay EnableOverlay true", "lang ar", "wait 0.1", "screen");
                // The expected string is the overlay's output after right-to-left shaping,
                // compared character for character.
                Assert.Contains("<color=#B9B9B9>ةدشلا</color>", screen);
            }
        }

        [Fact]
        public void TheManualSpawnKeyAddsOneUncountedUnitWhileTheOverlayShows()
        {
            using (Play play = new Play())
            {
                play.Run("start", "level 6", "room 1", "wait 0.1");
                // With the overlay hidden, F8 must not spawn anything.
                Assert.DoesNotContain("Manual", play.Run("key F8", "wait 0.1", "units"));
                // The budget line is captured before the manual spawn; finding it unchanged
                // afterwards shows the manual unit is not charged to the budget.
                string before = Regex.Match(play.Run("key F9", "screen"), "spent / unlocked.*").Value;
                string log = play.Run("key F8", "wait 0.1", "units", "screen");
                Assert.Single(Regex.Matches(log, "marker Manual"));
                Assert.Contains(before, log);
            }
        }
    }
}
