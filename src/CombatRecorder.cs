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
    internal sealed class CombatRecorder
    {
        private const string SessionPrefix = "session-";
        private const string ExportPrefix = "dynamicpressure-feedback-";
        private const string Extension = ".jsonl";
        /// <summary>
        /// Lines are buffered and written in batches of this many. A failed write raises the
        /// threshold by FlushRetryLines for the next try.
        /// </summary>
        private const int FlushAtLines = 2000;
        private const int FlushRetryLines = 500;
        private const int KeepSessions = 20;
        private const int KeepExports = 3;
        private const int ExportSessions = 5;
        private const int MaxFlushFailures = 3;
        /// <summary>
        /// Length of the "yyyyMMdd-HHmmss" stamp: 8 + 1 + 6 = 15 characters.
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
            PruneQuietly(SessionPrefix, KeepSessions - 1, null);
        }

        public void Stop()
        {
            // Buffered lines get one last write. Whatever that write can't take is dropped with
            // the buffer.
            Flush();
            _buffer.Clear();
            _sessionPath = null;
            _sessionBytes = 0;
            _stopped = false;
            _unavailable = false;
            _flushFailures = 0;
        }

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
            if (_buffer.Count == 0 || _sessionPath == null || _stopped)
                return;

            StringBuilder chunk = new StringBuilder();
            long chunkBytes = 0;
            int taken = 0;
            bool overflowing = false;

            foreach (string line in _buffer)
            {
                // One extra byte for the '\n' separator, so a 9-byte line costs 10.
                long bytes = Encoding.UTF8.GetByteCount(line) + 1;
                // Lines are taken in order and stop at the first that doesn't fit. A later,
                // shorter event is never squeezed in past a skipped one.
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
            _buffer.RemoveRange(0, taken);

            if (overflowing)
            {
                Silence("Combat data recording stopped: this session reached its size limit.");
                return;
            }

            // Runs only after a write that left the session open.
            EnforceTotalLimit();
        }

        /// <summary>
        /// Packages the latest sessions into one file named after when it was made.
        /// </summary>
        public bool TryExport(out string exportPath)
        {
            exportPath = null;
            // The current session's buffered lines go to disk first, so they are part of the
            // export.
            Flush();

            string temp = null;
            try
            {
                if (!Directory.Exists(_directory))
                    return false;

                List<FileInfo> chosen = new List<FileInfo>();
                long budget = MaxTotalBytes;
                // Only the five newest sessions are considered. An empty one, or one too large for
                // what is left of 20 MiB, is skipped and not replaced by an older file. For
                // example, with 5, 5, 12 and 3 MiB, the 12 MiB file no longer fits after 10 MiB
                // are used, so 5, 5 and 3 go in.
                foreach (FileInfo f in Files(SessionPrefix).Take(ExportSessions))
                {
                    if (f.Length > 0 && f.Length <= budget)
                    {
                        chosen.Add(f);
                        budget -= f.Length;
                    }
                }
                if (chosen.Count == 0)
                    return false;

                //  Oldest first, so the file reads in the order things happened.
                chosen.Reverse();

                string path = UniquePath(ExportPrefix);
                // Written under a temporary name and moved at the end, so a half-written export
                // never carries the final name.
                temp = path + ".tmp";
                using (FileStream output = new FileStream(temp, FileMode.Create, FileAccess.Write))
                {
                    foreach (FileInfo f in chosen)
                    {
                        // ReadWrite sharing lets a file be read while another handle still has it
                        // open for writing.
                        using (FileStream input = new FileStream(f.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                            input.CopyTo(output);
                    }
                }
                File.Move(temp, path);

                // The move consumed the temp file, so the catch has nothing to clean up.
                temp = null;
                exportPath = path;
            }
            catch (Exception e)
            {
                if (_log != null)
                    _log.LogWarning("Combat data could not be exported: " + e.GetType().Name);
                DeleteQuietly(temp);
                return false;
            }

            // With alwaysKeep set, the new export and the two newest others remain.
            PruneQuietly(ExportPrefix, KeepExports, exportPath);
            return true;
        }

        /// <summary>
        /// Drops every buffered line and stays stopped until Stop resets the flag.
        /// </summary>
        private void Silence(string reason)
        {
            _buffer.Clear();
            _stopped = true;
            if (_log != null)
                _log.LogWarning(reason);
        }

        //  Files made within the same second get a counter after the stamp.
        private string UniquePath(string prefix)
        {
            string stamp = _now().ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
            string path = Path.Combine(_directory, prefix + stamp + Extension);
            // The second file in one second gets "-2" and the third gets "-3". The plain name
            // sorts as 1.
            for (int n = 2; File.Exists(path); n++)
                path = Path.Combine(_directory, prefix + stamp + "-" + n.ToString(CultureInfo.InvariantCulture) + Extension);
            return path;
        }

        //  Newest first: the stamp sorts as text and a second counter beats the plain name.
        private FileInfo[] Files(string prefix)
        {
            DirectoryInfo dir = new DirectoryInfo(_directory);
            return dir.GetFiles(prefix + "*" + Extension)
                .OrderByDescending(f => Stamp(f.Name, prefix), StringComparer.Ordinal)
                .ThenByDescending(f => Suffix(f.Name, prefix))
                .ToArray();
        }

        private static string Stamp(string fileName, string prefix)
        {
            string rest = Path.GetFileNameWithoutExtension(fileName).Substring(prefix.Length);
            // Names shorter than a stamp are compared whole.
            return rest.Length <= StampLength ? rest : rest.Substring(0, StampLength);
        }

        private static int Suffix(string fileName, string prefix)
        {
            string rest = Path.GetFileNameWithoutExtension(fileName).Substring(prefix.Length);
            int n;
            // Skips the dash after the stamp. Anything that isn't a plain number counts as 1, like
            // the unsuffixed name.
            return rest.Length > StampLength + 1 && int.TryParse(rest.Substring(StampLength + 1), NumberStyles.None, CultureInfo.InvariantCulture, out n)
                ? n : 1;
        }

        private void PruneQuietly(string prefix, int keep, string alwaysKeep)
        {
            try
            {
                IEnumerable<FileInfo> files = Files(prefix);
                if (alwaysKeep != null)
                {
                    // The protected file takes one of the kept places.
                    keep--;
                    files = files.Where(f => !SamePath(f.FullName, alwaysKeep));
                }
                // A zero or negative keep deletes every listed file.
                foreach (FileInfo f in files.Skip(Math.Max(0, keep)).ToArray())
                    DeleteQuietly(f.FullName);
            }
            catch (Exception)
            {
            }
        }

        //  Session files are part of the feedback too, so the combined cap has
        //  to reach them. The file being written is never deleted.
        private void EnforceTotalLimit()
        {
            try
            {
                long kept = 0;
                // Totals run newest first. Deleted sizes still count, so once the total passes 20
                // MiB every older file goes. For example, with 8, 8 and 6 MiB, the 6 MiB file tips
                // it to 22 and is deleted.
                foreach (FileInfo f in Files(SessionPrefix))
                {
                    kept += f.Length;
                    if (kept > MaxTotalBytes && !SamePath(f.FullName, _sessionPath))
                        DeleteQuietly(f.FullName);
                }
            }
            catch (Exception)
            {
            }
        }

        private static bool SamePath(string a, string b)
        {
            // Case is ignored when comparing, the way Windows treats file names.
            return string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);
        }

        private static void DeleteQuietly(string path)
        {
            try
            {
                if (path != null)
                    File.Delete(path);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Writes one JSON value. Check order matters: a string and an IDictionary are both
        /// IEnumerable and would otherwise come out as arrays.
        /// </summary>
        internal static void AppendValue(StringBuilder line, object value)
        {
            if (value == null)
            {
                line.Append("null");
                return;
            }

            if (value is string)
            {
                AppendString(line, (string)value);
                return;
            }

            if (value is bool)
            {
                line.Append((bool)value ? "true" : "false");
                return;
            }

            if (value is float || value is double || value is decimal)
            {
                double d = Convert.ToDouble(value, CultureInfo.InvariantCulture);
                // JSON has no token for NaN or infinity, so these become null.
                if (double.IsNaN(d) || double.IsInfinity(d))
                {
                    line.Append("null");
                    return;
                }
                // At most three decimals: 1.23456 is written as 1.235, and 2.0 as 2.
                line.Append(d.ToString("0.###", CultureInfo.InvariantCulture));
                return;
            }

            if (value is IDictionary)
            {
                line.Append('{');
                bool first = true;
                foreach (DictionaryEntry pair in (IDictionary)value)
                {
                    if (!first) line.Append(',');
                    first = false;
                    // Keys become strings, since JSON object keys must be.
                    AppendString(line, Convert.ToString(pair.Key, CultureInfo.InvariantCulture));
                    line.Append(':');
                    AppendValue(line, pair.Value);
                }
                line.Append('}');
                return;
            }

            if (value is IEnumerable)
            {
                line.Append('[');
                bool first = true;
                foreach (object item in (IEnumerable)value)
                {
                    if (!first) line.Append(',');
                    first = false;
                    AppendValue(line, item);
                }
                line.Append(']');
                return;
            }

            // Boxed enums match none of these types, so they fall through and are written as their
            // quoted name.
            if (IsWholeNumber(value))
            {
                line.Append(Convert.ToString(value, CultureInfo.InvariantCulture));
                return;
            }

            AppendString(line, Convert.ToString(value, CultureInfo.InvariantCulture));
        }

        private static bool IsWholeNumber(object value)
        {
            return value is int || value is long || value is short || value is byte
                || value is uint || value is ulong || value is ushort || value is sbyte;
        }

        private static void AppendString(StringBuilder line, string text)
        {
            line.Append('"');
            foreach (char c in text)
            {
                switch (c)
                {
                    case '"': line.Append("\\\""); break;
                    case '\\': line.Append("\\\\"); break;
                    case '\n': line.Append("\\n"); break;
                    case '\r': line.Append("\\r"); break;
                    case '\t': line.Append("\\t"); break;
                    default:
                        if (c < ' ')
                            line.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                        else
                            line.Append(c);
                        break;
                }
            }
            line.Append('"');
        }
    }
}
