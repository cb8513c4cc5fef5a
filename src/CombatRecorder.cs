using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Logging;

namespace Branedor.Sulfur.DynamicPressure
{
    /// <summary>
    /// Keeps a small, line-oriented combat log for every run.
    /// </summary>
    internal sealed partial class CombatRecorder
    {
        private const string SessionPrefix = "session-";
        private const string ExportPrefix = "dynamicpressure-feedback-";
        private const string Extension = ".jsonl";
        /// <summary>
        /// Lines are buffered and written in batches of this many. A failed write raises the
        /// threshold by FlushRetryLines for the next try.
        /// Lines buffered before a flush; a failed flush raises the threshold by FlushRetryLines so
        /// the next attempt waits for 500 more lines instead of retrying on every record.
        /// </summary>
        private const int FlushAtLines = 2000;
        private const int FlushRetryLines = 500;
        private const int KeepSessions = 20;
        private const int KeepExports = 3;
        private const int ExportSessions = 5;
        private const int MaxFlushFailures = 3;
        /// <summary>
        /// Length of the "yyyyMMdd-HHmmss" stamp: 8 + 1 + 6 = 15 characters.
        /// Width of the "yyyyMMdd-HHmmss" stamp, e.g. "20240101-120000" is 15 characters; Stamp and
        /// Suffix depend on it matching the format in UniquePath.
        /// </summary>
        private const int StampLength = 15;
        /// <summary>
        /// 5 MiB, or 5,242,880 bytes of UTF-8 text, newlines included.
        /// </summary>
        private const long MaxSessionBytes = 5L * 1024 * 1024;
        /// <summary>
        /// Shared cap for all session files together, and for the files packed into one export.
        /// </summary>
        private const long MaxTotalBytes = 20L * 1024 * 1024;

        private readonly string _directory;
        private readonly ManualLogSource _log;
        private readonly Func<DateTime> _now;
        private readonly List<string> _buffer = new List<string>();
        /// <summary>
        /// Changes after a failed flush and returns to FlushAtLines after a successful one.
        /// </summary>
        private int _flushAtLines = FlushAtLines;
        private string _sessionPath;
        private long _sessionBytes;
        private bool _stopped;      //  tripped a limit; nothing more is recorded
        private bool _unavailable;  //  the folder couldn't be created
        private int _flushFailures;

        public CombatRecorder(string directory, ManualLogSource log, Func<DateTime> now = null)
        {
            _directory = directory;
            _log = log;
            _now = now ?? (() => DateTime.Now);
        }

        /// <summary>
        /// False after Silence even while a session is open, so Record drops events until Stop.
        /// </summary>
        public bool IsRecording { get { return _sessionPath != null && !_stopped; } }

        /// <summary>
        /// True whenever Stop has state to clear, including a failed folder. Stop resets
        /// _unavailable, so the next Start tries again.
        /// A session is open (even one that was silenced), or recording could not start;
        /// either way Stop still has to be called to reset the recorder.
        /// </summary>
        public bool NeedsStop { get { return _sessionPath != null || _unavailable; } }

        /// <summary>Whether there is anything on disk worth packaging.</summary>
        public bool HasRecordedData
        {
            get
            {
                try
                {
                    // Any I/O error reads as "nothing to package" instead of reaching the caller.
                    return Directory.Exists(_directory) && Files(SessionPrefix).Any(f => f.Length > 0);
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }

        public void Start()
        {
            // A second Start keeps the open session. After a folder failure nothing is retried
            // until Stop.
            // A second Start while a session is open, or after a failure, is ignored until Stop
            // resets the recorder.
            if (_sessionPath != null || _unavailable)
                return;

            try
            {
                Directory.CreateDirectory(_directory);
                // Only the name is picked here. The file itself appears on the first successful
                // flush.
                _sessionPath = UniquePath(SessionPrefix);
                _sessionBytes = 0;
                _flushFailures = 0;
                _stopped = false;
            }
            catch (Exception e)
            {
                _sessionPath = null;
                _unavailable = true;
                if (_log != null)
                    _log.LogWarning("Combat data recording is unavailable: " + e.GetType().Name);
                return;
            }

            // Keeps 19 older sessions, so there are at most 20 with the new one. The new file
            // doesn't exist yet, so it can't be pruned.
            // Keeps one slot fewer than KeepSessions because the new session file does not exist
            // yet; with 20 kept, it makes the twentieth once written.
            PruneQuietly(SessionPrefix, KeepSessions - 1, null);
        }

        public void Stop()
        {
            // Buffered lines get one last write. Whatever that write can't take is dropped with
            // the buffer.
            // Flush runs before the state is cleared, because it returns early once _sessionPath
            // is null.
            Flush();
            _buffer.Clear();
            _sessionPath = null;
            _sessionBytes = 0;
            _stopped = false;
            _unavailable = false;
            _flushFailures = 0;
        }

        /// Never throws out of a record call: a bug here must not become a pressure bug.
        public void Record(string kind, float time, params object[] fields)
        {
            if (!IsRecording)
                return;

            if (fields == null)
                fields = new object[0];

            StringBuilder line = new StringBuilder(128);
            line.Append("{\"e\":");
            AppendValue(line, kind);
            line.Append(",\"t\":");
            AppendValue(line, time);
            // Fields are key, value pairs, and an odd trailing field is ignored. Keys are always
            // written as strings.
            // Fields come as key/value pairs; a trailing key with no value is dropped, e.g. ("a",
            // 1, "b") writes only "a":1.
            for (int i = 0; i + 1 < fields.Length; i += 2)
            {
                line.Append(',');
                AppendValue(line, Convert.ToString(fields[i], CultureInfo.InvariantCulture));
                line.Append(':');
                AppendValue(line, fields[i + 1]);
            }
            line.Append('}');

            _buffer.Add(line.ToString());
            // Uses the current threshold, which may have been raised by failed writes.
            if (_buffer.Count >= _flushAtLines)
                Flush();
        }

        public void Flush()
        {
            // After Silence nothing is written, including lines added earlier.
            // After Silence nothing more is written in this session, though the buffer may fill
            // again until Stop.
            if (_buffer.Count == 0 || _sessionPath == null || _stopped)
                return;

            StringBuilder chunk = new StringBuilder();
            long chunkBytes = 0;
            int taken = 0;
            bool overflowing = false;

            foreach (string line in _buffer)
            {
                // One extra byte for the '\n' separator, so a 9-byte line costs 10.
                // The extra byte is the newline written after each line.
                long bytes = Encoding.UTF8.GetByteCount(line) + 1;
                // Lines are taken in order and stop at the first that doesn't fit. A later,
                // shorter event is never squeezed in past a skipped one.
                // Lines are taken in order and stop at the first one that would exceed 5 MiB, so a
                // session file is never cut mid-line.
                if (_sessionBytes + chunkBytes + bytes > MaxSessionBytes)
                {
                    overflowing = true;
                    break;
                }
                chunk.Append(line).Append('\n');
                chunkBytes += bytes;
                taken++;
            }

            try
            {
                if (taken > 0)
                    File.AppendAllText(_sessionPath, chunk.ToString(), new UTF8Encoding(false));
            }
            catch (Exception e)
            {
                //  A full drive usually clears. Retry in larger chunks until repeated
                //  trouble makes quiet the better choice than a log flood.
                // The buffer is kept, so the failed lines are written again on the next attempt;
                // after three failures in a row recording is silenced and the buffer dropped.
                _flushAtLines = _buffer.Count + FlushRetryLines;
                // Only consecutive failures count. Any successful write resets the counter.
                if (++_flushFailures >= MaxFlushFailures)
                    Silence("Combat data recording stopped: " + e.GetType().Name);
                return;
            }

            _flushFailures = 0;
            _flushAtLines = FlushAtLines;
            _sessionBytes += chunkBytes;
            // Only written lines leave the buffer. On overflow, Silence drops the rest.
            // Only the lines actually written are removed; any that did not fit are cleared by
            // Silence below.
            _buffer.RemoveRange(0, taken);

            if (overflowing)
            {
                Silence("Combat data recording stopped: this session reached its size limit.");
                return;
            }

            // Runs only after a write that left the session open.
            // Runs only after a successful write that did not fill the session.
            EnforceTotalLimit();
        }
    }
}
