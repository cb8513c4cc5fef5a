using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Branedor.Sulfur.DynamicPressure
{
    /// <summary>
    /// Writes combat events as one JSON object per line into per-session files, capped per session
    /// and across all sessions, and joins recent sessions into an export. Every file operation is
    /// caught so recording failures never reach the caller.
    /// </summary>
    internal sealed class CombatRecorder
    {
        private const string SessionPrefix = "session-";
        private const string ExportPrefix = "dynamicpressure-feedback-";
        private const string Extension = ".jsonl";
        /// <summary>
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
        /// Width of the "yyyyMMdd-HHmmss" stamp, e.g. "20240101-120000" is 15 characters; Stamp and
        /// Suffix depend on it matching the format in UniquePath.
        /// </summary>
        private const int StampLength = 15;
        private const long MaxSessionBytes = 5L * 1024 * 1024;
        private const long MaxTotalBytes = 20L * 1024 * 1024;

        private readonly string _directory;
        private readonly BepInEx.Logging.ManualLogSource _log;
        private readonly Func<DateTime> _now;
        private readonly List<string> _buffer = new List<string>();
        private string _sessionPath;
        private long _sessionBytes;
        private bool _stopped;
        private bool _unavailable;
        private int _flushFailures;
        /// <summary>
        /// Changes after a failed flush and returns to FlushAtLines after a successful one.
        /// </summary>
        private int _flushAtLines = FlushAtLines;

        public CombatRecorder(string directory, BepInEx.Logging.ManualLogSource log, Func<DateTime> now = null)
        {
            _directory = directory;
            _log = log;
            _now = now ?? (() => DateTime.Now);
        }

        public bool IsRecording { get { return _sessionPath != null && !_stopped; } }
        /// A session is open (even one that was silenced), or recording could not start;
        /// either way Stop still has to be called to reset the recorder.
        public bool NeedsStop { get { return _sessionPath != null || _unavailable; } }
        public bool HasRecordedData
        {
            get
            {
                try
                {
                    return Directory.Exists(_directory)
                        && Files(SessionPrefix).Any(f => f.Length > 0);
                }
                catch (Exception) { return false; }
            }
        }

        public void Start()
        {
            // A second Start while a session is open, or after a failure, is ignored until Stop
            // resets the recorder.
            if (_sessionPath != null || _unavailable)
            {
                return;
            }
            try
            {
                Directory.CreateDirectory(_directory);
                _sessionPath = UniquePath(SessionPrefix);
                _sessionBytes = 0;
                _flushFailures = 0;
                _stopped = false;
            }
            catch (Exception e)
            {
                _sessionPath = null;
                _unavailable = true;
                if (_log != null) _log.LogWarning("Combat data recording is unavailable: " + e.GetType().Name);
                return;
            }
            // Keeps one slot fewer than KeepSessions because the new session file does not exist
            // yet; with 20 kept, it makes the twentieth once written.
            PruneQuietly(SessionPrefix, KeepSessions - 1, null);
        }

        public void Stop()
        {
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
            {
                return;
            }
            if (fields == null)
            {
                fields = new object[0];
            }
            var line = new StringBuilder(128);
            line.Append("{\"e\":");
            AppendValue(line, kind);
            line.Append(",\"t\":");
            AppendValue(line, time);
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
            if (_buffer.Count >= _flushAtLines)
            {
                Flush();
            }
        }

        public void Flush()
        {
            // After Silence nothing more is written in this session, though the buffer may fill
            // again until Stop.
            if (_buffer.Count == 0 || _sessionPath == null || _stopped)
            {
                return;
            }
            var text = new StringBuilder();
            long bytes = 0;
            int taken = 0;
            bool full = false;
            foreach (var line in _buffer)
            {
                // The extra byte is the newline written after each line.
                long length = Encoding.UTF8.GetByteCount(line) + 1;
                // Lines are taken in order and stop at the first one that would exceed 5 MiB, so a
                // session file is never cut mid-line.
                if (_sessionBytes + bytes + length > MaxSessionBytes)
                {
                    full = true;
                    break;
                }
                text.Append(line).Append('\n');
                bytes += length;
                taken++;
            }
            try
            {
                if (taken > 0)
                {
                    File.AppendAllText(_sessionPath, text.ToString(), new UTF8Encoding(false));
                }
            }
            catch (Exception e)
            {
                // The buffer is kept, so the failed lines are written again on the next attempt;
                // after three failures in a row recording is silenced and the buffer dropped.
                _flushAtLines = _buffer.Count + FlushRetryLines;
                if (++_flushFailures >= MaxFlushFailures)
                {
                    Silence("Combat data recording stopped: " + e.GetType().Name);
                }
                return;
            }
            _flushFailures = 0;
            _flushAtLines = FlushAtLines;
            _sessionBytes += bytes;
            // Only the lines actually written are removed; any that did not fit are cleared by
            // Silence below.
            _buffer.RemoveRange(0, taken);
            if (full)
            {
                Silence("Combat data recording stopped: this session reached its size limit.");
                return;
            }
            // Runs only after a successful write that did not fill the session.
            EnforceTotalLimit();
        }

        /// Joins the newest sessions into one file, oldest first.
        public bool TryExport(out string exportPath)
        {
            exportPath = null;
            // Flushes first so the current session's buffered lines are in the export.
            Flush();
            string temp = null;
            try
            {
                if (!Directory.Exists(_directory))
                {
                    return false;
                }
                var chosen = new List<FileInfo>();
                long budget = MaxTotalBytes;
                // Looks at only the five newest sessions; a file larger than the remaining 20 MiB
                // budget is skipped and a smaller, older one may still fit.
                foreach (var file in Files(SessionPrefix).Take(ExportSessions))
                {
                    if (file.Length > 0 && file.Length <= budget)
                    {
                        chosen.Add(file);
                        budget -= file.Length;
                    }
                }
                if (chosen.Count == 0)
                {
                    return false;
                }
                // Files arrives newest first; reversing puts the export in chronological order.
                chosen.Reverse();
                string destination = UniquePath(ExportPrefix);
                // Writing to a temporary name and moving it afterwards means a partial export
                // never has the final name, which PruneQuietly and Files would otherwise pick up
                // as an export.
                temp = destination + ".tmp";
                using (var output = new FileStream(temp, FileMode.Create, FileAccess.Write))
                {
                    foreach (var file in chosen)
                    {
                        // FileShare.ReadWrite lets the current session file be read while it may
                        // still be open for appending.
                        using (var input = new FileStream(file.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                        {
                            input.CopyTo(output);
                        }
                    }
                }
                File.Move(temp, destination);
                temp = null;
                exportPath = destination;
            }
            catch (Exception e)
            {
                if (_log != null) _log.LogWarning("Combat data could not be exported: " + e.GetType().Name);
                DeleteQuietly(temp);
                return false;
            }
            // The new export is always kept, and together with it at most three exports remain.
            PruneQuietly(ExportPrefix, KeepExports, exportPath);
            return true;
        }

        private void Silence(string reason)
        {
            _buffer.Clear();
            _stopped = true;
            if (_log != null) _log.LogWarning(reason);
        }

        private string UniquePath(string prefix)
        {
            string stamp = _now().ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
            string path = Path.Combine(_directory, prefix + stamp + Extension);
            // A second file in the same second gets "-2", then "-3", and so on.
            for (int i = 2; File.Exists(path); i++)
            {
                path = Path.Combine(_directory, prefix + stamp + "-" + i.ToString(CultureInfo.InvariantCulture) + Extension);
            }
            return path;
        }

        /// Newest first. The timestamp is a culture-free prefix of fixed width, so it
        /// orders correctly as text; the disambiguating number is compared numerically.
        private FileInfo[] Files(string prefix)
        {
            return new DirectoryInfo(_directory).GetFiles(prefix + "*.jsonl")
                .OrderByDescending(f => Stamp(f.Name, prefix), StringComparer.Ordinal)
                .ThenByDescending(f => Suffix(f.Name, prefix))
                .ToArray();
        }

        private static string Stamp(string fileName, string prefix)
        {
            // Substring assumes the name starts with the prefix, which the GetFiles pattern
            // ensures.
            string name = Path.GetFileNameWithoutExtension(fileName).Substring(prefix.Length);
            return name.Length <= StampLength ? name : name.Substring(0, StampLength);
        }

        private static int Suffix(string fileName, string prefix)
        {
            string name = Path.GetFileNameWithoutExtension(fileName).Substring(prefix.Length);
            int number;
            // A name with no suffix counts as 1, so it sorts below its "-2" twin; comparing
            // numerically puts "-10" above "-9".
            return name.Length > StampLength + 1
                && int.TryParse(name.Substring(StampLength + 1), NumberStyles.None, CultureInfo.InvariantCulture, out number)
                    ? number : 1;
        }

        private void PruneQuietly(string prefix, int keep, string alwaysKeep)
        {
            try
            {
                IEnumerable<FileInfo> all = Files(prefix);
                if (alwaysKeep != null)
                {
                    // The protected file uses one of the kept slots, so others are trimmed to keep
                    // - 1.
                    keep--;
                    all = all.Where(f => !SamePath(f.FullName, alwaysKeep));
                }
                foreach (var stale in all.Skip(Math.Max(0, keep)).ToArray())
                {
                    DeleteQuietly(stale.FullName);
                }
            }
            catch (Exception) { }
        }

        private void EnforceTotalLimit()
        {
            try
            {
                long total = 0;
                // Sums sizes newest first; once the running total passes 20 MiB, every older file
                // is deleted, except the open session, which is never deleted here.
                foreach (var file in Files(SessionPrefix))
                {
                    total += file.Length;
                    if (total > MaxTotalBytes && !SamePath(file.FullName, _sessionPath))
                    {
                        DeleteQuietly(file.FullName);
                    }
                }
            }
            catch (Exception) { }
        }

        private static bool SamePath(string a, string b)
        {
            // Case-insensitive because Windows paths are; full paths make relative and absolute
            // forms compare equal.
            return string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);
        }

        private static void DeleteQuietly(string path)
        {
            try
            {
                if (path != null) File.Delete(path);
            }
            catch (Exception) { }
        }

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
            // NaN and infinity have no JSON form and are written as null; other numbers keep at
            // most three decimals, e.g. 1.23456 gives "1.235" and 2.0 gives "2".
            if (value is float || value is double || value is decimal)
            {
                double d = Convert.ToDouble(value, CultureInfo.InvariantCulture);
                if (double.IsNaN(d) || double.IsInfinity(d))
                {
                    line.Append("null");
                    return;
                }
                line.Append(d.ToString("0.###", CultureInfo.InvariantCulture));
                return;
            }
            // Dictionaries must be tested before IEnumerable, which they also implement, so they
            // come out as objects instead of arrays.
            var dictionary = value as IDictionary;
            if (dictionary != null)
            {
                line.Append('{');
                bool first = true;
                foreach (DictionaryEntry entry in dictionary)
                {
                    if (!first) line.Append(',');
                    first = false;
                    AppendString(line, Convert.ToString(entry.Key, CultureInfo.InvariantCulture));
                    line.Append(':');
                    AppendValue(line, entry.Value);
                }
                line.Append('}');
                return;
            }
            // Strings are handled earlier, so they are not written as arrays of characters here.
            var list = value as IEnumerable;
            if (list != null)
            {
                line.Append('[');
                bool first = true;
                foreach (var item in list)
                {
                    if (!first) line.Append(',');
                    first = false;
                    AppendValue(line, item);
                }
                line.Append(']');
                return;
            }
            if (IsWholeNumber(value))
            {
                line.Append(Convert.ToString(value, CultureInfo.InvariantCulture));
                return;
            }
            // Any other type, such as an enum or a char, is written as its invariant text in
            // quotes.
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
                        if (c < 0x20) line.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                        else line.Append(c);
                        break;
                }
            }
            line.Append('"');
        }
    }
}
