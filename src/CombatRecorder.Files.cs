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
    internal sealed partial class CombatRecorder
    {

        /// <summary>
        /// Joins the newest sessions into one file, oldest first.
        /// Packages the latest sessions into one file named after when it was made.
        /// </summary>
        public bool TryExport(out string exportPath)
        {
            exportPath = null;
            // Flushes first so the current session's buffered lines are in the export.
            // The current session's buffered lines go to disk first, so they are part of the
            // export.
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
                // Only the five newest sessions are considered. An empty one, or one too large for
                // what is left of 20 MiB, is skipped and not replaced by an older file. For
                // example, with 5, 5, 12 and 3 MiB, the 12 MiB file no longer fits after 10 MiB
                // are used, so 5, 5 and 3 go in.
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
                //  Oldest first, so the file reads in the order things happened.
                chosen.Reverse();
                // Written under a temporary name and moved at the end, so a half-written export
                // never carries the final name.
                string destination = UniquePath(ExportPrefix);
                // Writing to a temporary name and moving it afterwards means a partial export
                // never has the final name, which PruneQuietly and Files would otherwise pick up
                // as an export.
                temp = destination + ".tmp";
                using (var output = new FileStream(temp, FileMode.Create, FileAccess.Write))
                {
                    foreach (var file in chosen)
                    {
                        // ReadWrite sharing lets a file be read while another handle still has it
                        // open for writing.
                        // FileShare.ReadWrite lets the current session file be read while it may
                        // still be open for appending.
                        using (var input = new FileStream(file.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                        {
                            input.CopyTo(output);
                        }
                    }
                }
                File.Move(temp, destination);
                // The move consumed the temp file, so the catch has nothing to clean up.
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
            if (_log != null) _log.LogWarning(reason);
        }

        //  Files made within the same second get a counter after the stamp.
        private string UniquePath(string prefix)
        {
            string stamp = _now().ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
            string path = Path.Combine(_directory, prefix + stamp + Extension);
            // The second file in one second gets "-2" and the third gets "-3". The plain name
            // sorts as 1.
            // A second file in the same second gets "-2", then "-3", and so on.
            for (int i = 2; File.Exists(path); i++)
            {
                path = Path.Combine(_directory, prefix + stamp + "-" + i.ToString(CultureInfo.InvariantCulture) + Extension);
            }
            return path;
        }

        /// Newest first. The timestamp is a culture-free prefix of fixed width, so it
        /// orders correctly as text; the disambiguating number is compared numerically.
        //  Newest first: the stamp sorts as text and a second counter beats the plain name.
        private FileInfo[] Files(string prefix)
        {
            return new DirectoryInfo(_directory).GetFiles(prefix + "*" + Extension)
                .OrderByDescending(f => Stamp(f.Name, prefix), StringComparer.Ordinal)
                .ThenByDescending(f => Suffix(f.Name, prefix))
                .ToArray();
        }

        private static string Stamp(string fileName, string prefix)
        {
            // Names shorter than a stamp are compared whole.
            // Substring assumes the name starts with the prefix, which the GetFiles pattern
            // ensures.
            string name = Path.GetFileNameWithoutExtension(fileName).Substring(prefix.Length);
            return name.Length <= StampLength ? name : name.Substring(0, StampLength);
        }

        private static int Suffix(string fileName, string prefix)
        {
            // Skips the dash after the stamp. Anything that isn't a plain number counts as 1, like
            // the unsuffixed name.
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
                    // The protected file takes one of the kept places.
                    keep--;
                    all = all.Where(f => !SamePath(f.FullName, alwaysKeep));
                }
                // A zero or negative keep deletes every listed file.
                foreach (var stale in all.Skip(Math.Max(0, keep)).ToArray())
                {
                    DeleteQuietly(stale.FullName);
                }
            }
            catch (Exception) { }
        }

        //  Session files are part of the feedback too, so the combined cap has
        //  to reach them. The file being written is never deleted.
        private void EnforceTotalLimit()
        {
            try
            {
                // Totals run newest first. Deleted sizes still count, so once the total passes 20
                // MiB every older file goes. For example, with 8, 8 and 6 MiB, the 6 MiB file tips
                // it to 22 and is deleted.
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
            // Case is ignored when comparing, the way Windows treats file names.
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
            // NaN and infinity have no JSON form and are written as null; other numbers keep at
            // most three decimals, e.g. 1.23456 gives "1.235" and 2.0 gives "2".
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
                    // Keys become strings, since JSON object keys must be.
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
            // Boxed enums match none of these types, so they fall through and are written as their
            // quoted name.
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
