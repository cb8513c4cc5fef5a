/*
 * Tests CombatRecorder in two ways. Through the host, recording is switched on in settings and
 * exported with F10. Directly, a private wrapper gives each recorder its own folder and a
 * controllable clock. The direct tests cover pruning of old sessions and exports, numbering of
 * files made within one second, the per-session size cap, giving up after repeated write failures,
 * and the JSON written for each kind of value.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Logging;
using Branedor.Sulfur.DynamicPressure;
using Xunit;

namespace DynamicPressure.Tests
{
    public class RecorderTests
    {
        private static string DataFolder(Play play)
        {
            return Path.Combine(play.Folder, "BepInEx", "config", "DynamicPressure", "CombatData");
        }

        [Fact]
        public void ARecordedRunIsExportedFromTheHub()
        {
            using (Play play = new Play())
            {
                play.Run("start", "set General RecordCombatData true", "set General PressureStyle Nightmare", "level 6", "room 2", "wait 0.1",
                    "hit 5", "hit 2 periodic", "kill", "kill", "wait 20");
                // F9 shows the overlay so that F8 can spawn a manual unit; its message names the
                // room, and the loop then returns to that room eight times, waiting and killing
                // each time.
                string room = System.Text.RegularExpressions.Regex.Match(play.Run("key F9", "key F8"), @"in room (\d+)").Groups[1].Value;
                for (int i = 0; i < 8; i++) play.Run("room " + room, "wait 1", "kill");
                // Export is allowed in the hub, and the exported file must be a byte-for-byte copy
                // of the one recorded session.
                string log = play.Run("hub", "wait 0.1", "key F10");
                string session = File.ReadAllText(Directory.GetFiles(DataFolder(play), "session-*.jsonl").Single());
                // Each event is a JSON line whose first key is e. Session, level, hit, spawn and
                // death must all appear, along with gear, plugin versions and the periodic and
                // killed-by-player flags.
                foreach (string e in new[] { "session", "level", "hit", "spawn", "death" })
                    Assert.Contains("{\"e\":\"" + e + "\"", session);
                Assert.Contains("\"gear\":[\"Pistol\",\"Leather Vest\"]", session);
                Assert.Contains("\"plugins\":{\"com.branedor.sulfur.dynamicpressure\":\"2.0.0\"}", session);
                Assert.Contains("\"periodic\":true", session);
                Assert.Contains("\"killedByPlayer\":true", session);
                string export = Directory.GetFiles(DataFolder(play), "dynamicpressure-feedback-*.jsonl").Single();
                Assert.Contains("Combat data exported to " + export, log);
                Assert.Equal(session, File.ReadAllText(export));
            }
        }

        [Fact]
        public void WithRecordingOffNothingIsWrittenAndTheExportSaysSo()
        {
            using (Play play = new Play())
            {
                // F10 is pressed right after start and again while paused in a level. The log must
                // hold both the refusal outside pause or hub and the nothing-to-export message,
                // and with recording off no data folder is ever created.
                string log = play.Run("start", "key F10", "level 6", "room 2", "wait 5", "pause on", "key F10");
                Assert.Contains("Combat data can be exported only while paused or in the hub.", log);
                Assert.Contains("Nothing to export", log);
                Assert.False(Directory.Exists(DataFolder(play)));
            }
        }

        /// <summary>A recorder in a fresh folder whose clock moves on a second per call.</summary>
        private sealed class Recorder : IDisposable
        {
            /// <summary>
            /// Each call of the clock lambda adds a second unless frozen, so unfrozen sessions get
            /// distinct timestamps and frozen ones all share one.
            /// </summary>
            private DateTime _now = new DateTime(2026, 1, 1, 12, 0, 0);

            public Recorder(bool frozen = false)
            {
                Folder = Path.Combine(Path.GetTempPath(), "dp-rec-" + Guid.NewGuid().ToString("N"));
                It = new CombatRecorder(Folder, new ManualLogSource("test"), () => frozen ? _now : (_now = _now.AddSeconds(1)));
            }

            public string Folder { get; }
            public CombatRecorder It { get; }

            public string[] Files(string pattern)
            {
                return Directory.GetFiles(Folder, pattern).Select(Path.GetFileName).OrderBy(f => f, StringComparer.Ordinal).ToArray();
            }

            /// <summary>
            /// One session holding a single tag event, whose name value identifies it in exports.
            /// </summary>
            public void Session(string tag)
            {
                It.Start();
                It.Record("tag", 0f, "name", tag);
                It.Stop();
            }

            public void Dispose()
            {
                Directory.Delete(Folder, true);
            }
        }

        [Fact]
        public void OldSessionsAndExportsArePrunedAndAnExportHoldsTheNewestFiveOldestFirst()
        {
            using (Recorder r = new Recorder())
            {
                // 25 sessions leave the newest 20; the export holds the lines of s21 to s25,
                // oldest first, as the suffix comparison below shows.
                for (int i = 1; i <= 25; i++) r.Session("s" + i);
                Assert.Equal(20, r.Files("session-*").Length);
                Assert.True(r.It.TryExport(out string path));
                string[] tags = File.ReadAllLines(path).Select(l => l.Substring(l.IndexOf("\"name\":", StringComparison.Ordinal))).ToArray();
                Assert.Equal(new[] { "\"name\":\"s21\"}", "\"name\":\"s22\"}", "\"name\":\"s23\"}", "\"name\":\"s24\"}", "\"name\":\"s25\"}" }, tags);
                // Four more exports make five in all; only three export files survive, and the one
                // written last is among them.
                for (int i = 0; i < 4; i++) r.It.TryExport(out path);
                Assert.Equal(3, r.Files("dynamicpressure-feedback-*").Length);
                Assert.Contains(Path.GetFileName(path), r.Files("dynamicpressure-feedback-*"));
            }
        }

        [Fact]
        public void FilesMadeInOneSecondAreNumberedAndSortedByNumber()
        {
            using (Recorder r = new Recorder(frozen: true))
            {
                // All eleven sessions share one second, so later names gain a counter up to -11.
                // Ordinal sorting would put -10 and -11 before -2, yet the export runs from s7 to
                // s11, so the newest five are chosen by number.
                for (int i = 1; i <= 11; i++) r.Session("s" + i);
                Assert.Contains("session-20260101-120000-11.jsonl", r.Files("session-*"));
                Assert.True(r.It.TryExport(out string path));
                Assert.EndsWith("\"s11\"}", File.ReadAllLines(path).Last());
                Assert.EndsWith("\"s7\"}", File.ReadAllLines(path).First());
            }
        }

        [Fact]
        public void ASessionStopsAtItsSizeCap()
        {
            using (Recorder r = new Recorder())
            {
                r.It.Start();
                string filler = new string('x', 1000);
                // 6000 lines of about 1000 bytes would pass 5 MiB, so recording must stop by
                // itself. A size between 5 MiB less 1100 bytes and 5 MiB shows that the line which
                // would cross the cap is left out, not cut.
                for (int i = 0; i < 6000; i++) r.It.Record("fill", i, "x", filler);
                Assert.False(r.It.IsRecording);
                r.It.Stop();
                long size = new FileInfo(Path.Combine(r.Folder, r.Files("session-*").Single())).Length;
                Assert.InRange(size, 5L * 1024 * 1024 - 1100, 5L * 1024 * 1024);
            }
        }

        [Fact]
        public void RepeatedWriteFailuresSilenceTheSession()
        {
            using (Recorder r = new Recorder(frozen: true))
            {
                r.It.Start();
                // A directory with the name the first session's file will take makes every flush
                // fail; two failures keep recording, and the third ends it and sets NeedsStop.
                Directory.CreateDirectory(Path.Combine(r.Folder, "session-20260101-120000.jsonl"));
                r.It.Record("a", 1f);
                r.It.Flush();
                r.It.Flush();
                Assert.True(r.It.IsRecording);
                r.It.Flush();
                Assert.False(r.It.IsRecording);
                Assert.True(r.It.NeedsStop);
            }
        }

        [Fact]
        public void ValuesAreWrittenAsJson()
        {
            StringBuilder line = new StringBuilder();
            // One array covers each case: quotes, backslashes, a newline and a control character
            // escaped, a float rounded to three decimals, NaN written as null, 2.0 as 2, the enum
            // by name, a dictionary as an object and a list as an array.
            CombatRecorder.AppendValue(line, new object[]
            {
                "q\"b\\n\n\u0001", 1.23456f, double.NaN, 2.0, true, null, 42, DayOfWeek.Monday,
                new Dictionary<string, int> { { "k", 1 } }, new List<string> { "a" }
            });
            Assert.Equal("[\"q\\\"b\\\\n\\n\\u0001\",1.235,null,2,true,null,42,\"Monday\",{\"k\":1},[\"a\"]]", line.ToString());
        }
    }
}
