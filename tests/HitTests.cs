/*
 * Checks how player hits move the director's intensity, read back from the debug overlay's
 * Intensity line after each sequence.
 */
using Xunit;

namespace DynamicPressure.Tests
{
    public class HitTests
    {
        /// <summary>
        /// Enters level 6, room 2 with the overlay on, applies the given hits, waits a tenth of a
        /// second and extracts the number printed after the Intensity label.
        /// </summary>
        private static string Intensity(Play play, params string[] hits)
        {
            play.Run("start", "set Debug Overlay EnableOverlay true", "level 6", "room 2", "wait 0.1");
            play.Run(hits);
            return System.Text.RegularExpressions.Regex.Match(play.Run("wait 0.1", "screen"), @"Intensity</color> <color=#FFFFFF>([\d.]+)<").Groups[1].Value;
        }

        [Fact]
        public void PlayerHitsDriveTheDirectorPastItsPeak()
        {
            using (Play play = new Play())
            {
                Assert.Equal("0.3", Intensity(play, "hit 10", "hit 10", "hit 10"));
                // Spawn-decision logging exposes phase changes; a further hit of 25 must carry the
                // director into Sustain and, within the next minute, into Relax.
                string log = play.Run("set Debug Overlay LogSpawnDecisions true", "hit 25", "wait 0.1", "wait 60");
                Assert.Contains("Phase: Sustain", log);
                Assert.Contains("Phase: Relax", log);
            }
        }

        /// <summary>
        /// A periodic hit of 1 reads 0.01 while a plain one reads 0.04, and a periodic hit of 80
        /// pins intensity at 1.
        /// </summary>
        [Theory]
        [InlineData("hit 1 periodic", "0.01")]
        [InlineData("hit 1", "0.04")]
        [InlineData("hit 80 periodic", "1")]
        public void PeriodicHitsCountOnlyWhatTheyTakeAndCriticalHealthPins(string hit, string intensity)
        {
            using (Play play = new Play())
            {
                Assert.Equal(intensity, Intensity(play, hit));
            }
        }
    }
}
