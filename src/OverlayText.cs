using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace Branedor.Sulfur.DynamicPressure
{
    /// <summary>
    /// Per-language overlay strings, shipped as lang/&lt;code&gt;.json next to the DLL and read
    /// with DataContractJsonSerializer.
    /// </summary>
    internal static class OverlayText
    {
        [DataContract]
        private sealed class LangFile
        {
            [DataMember(Name = "entries")] public LangEntry[] Entries;
        }

        [DataContract]
        private sealed class LangEntry
        {
            [DataMember(Name = "key")] public string Key;
            [DataMember(Name = "value")] public string Value;
        }

        private const string LangFolderName = "lang";

        /// <summary>
        /// Ordinal keys: keys match exactly and do not depend on culture.
        /// </summary>
        private static readonly Dictionary<string, string> Strings =
            new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>Language code currently loaded; null until the first Reload.</summary>
        public static string LoadedCode { get; private set; }

        /// <summary>Game language code seen at the last Reload, to detect a settings change.</summary>
        public static string GameCode { get; private set; }

        public static int LoadedCount { get { return Strings.Count; } }

        /// <summary>Human-readable note about the last load, for the overlay and the log.</summary>
        public static string LastLoadNote { get; private set; }

        /// <summary>Directory the last load was actually served from, or null.</summary>
        public static string LoadedFrom { get; private set; }

        /// <summary>
        /// Candidate lang/ locations, nearest first. Different distribution layouts keep
        /// assets in different places, so the mod does not assume one.
        /// </summary>
        private static IEnumerable<string> CandidateDirectories(string pluginDirectory)
        {
            // An empty plugin directory gives no candidates, so every lookup falls back to the
            // English literals.
            if (string.IsNullOrEmpty(pluginDirectory)) { yield break; }
            yield return Path.Combine(pluginDirectory, LangFolderName);
            // Also covers files placed loose next to the DLL.
            yield return pluginDirectory;

            string parent = null;
            try
            {
                DirectoryInfo info = Directory.GetParent(pluginDirectory);
                parent = info != null ? info.FullName : null;
            }
            catch (Exception)
            {
                parent = null;
            }
            if (!string.IsNullOrEmpty(parent))
            {
                yield return Path.Combine(parent, LangFolderName);
            }
        }

        /// <summary>
        /// Reload for the requested language. English is always loaded first, so a language
        /// whose file is missing or partial falls back key by key instead of to blanks.
        /// Returns false when the loaded languages did not change.
        /// </summary>
        public static bool Reload(string pluginDirectory, out string resolvedCode)
        {
            string gameCode = GameLanguage.CurrentCode();
            resolvedCode = GameLanguage.ResolveCode(gameCode);

            // Both codes are compared, so a game language change that resolves to the same shipped
            // file still skips the reload.
            if (LoadedCode == resolvedCode && GameCode == gameCode)
            {
                return false;
            }

            Strings.Clear();
            LastLoadNote = null;
            LoadedFrom = null;

            // English first, so the requested language's entries overwrite it key by key.
            if (resolvedCode != GameLanguage.FallbackCode)
            {
                LoadFirstMatch(pluginDirectory, GameLanguage.FallbackCode);
            }
            LoadFirstMatch(pluginDirectory, resolvedCode);

            LoadedCode = resolvedCode;
            GameCode = gameCode;
            return true;
        }

        private static void LoadFirstMatch(string pluginDirectory, string code)
        {
            foreach (string dir in CandidateDirectories(pluginDirectory))
            {
                if (!LoadInto(dir, code)) { continue; }
                LoadedFrom = dir;
                return;
            }

            // Only the last note is kept; a later failure replaces an earlier one.
            LastLoadNote = "no readable " + code + ".json under " + (pluginDirectory ?? "<unknown>");
        }

        private static bool LoadInto(string langDirectory, string code)
        {
            string path = Path.Combine(langDirectory, code + ".json");
            if (!File.Exists(path)) { return false; }

            try
            {
                LangFile file;
                // The file is read fully before parsing, so it is not held open while the parser
                // runs.
                using (MemoryStream buffer = new MemoryStream(File.ReadAllBytes(path)))
                {
                    file = new DataContractJsonSerializer(typeof(LangFile)).ReadObject(buffer) as LangFile;
                }

                if (file == null || file.Entries == null)
                {
                    LastLoadNote = "no entries in " + path;
                    return false;
                }

                // Checked once per file; a direction change only takes effect after a reload.
                bool rtl = GameLanguage.IsRightToLeft();
                int count = 0;
                for (int i = 0; i < file.Entries.Length; i++)
                {
                    LangEntry entry = file.Entries[i];
                    if (entry == null || string.IsNullOrEmpty(entry.Key) || entry.Value == null) { continue; }
                    Strings[entry.Key] = rtl ? GameLanguage.FixRightToLeft(entry.Value) : entry.Value;
                    count++;
                }
                // A file with no usable entries counts as not loaded, so the next candidate
                // directory is tried.
                return count > 0;
            }
            catch (Exception ex)
            {
                LastLoadNote = ex.GetType().Name + " reading " + path;
                return false;
            }
        }

        /// <summary>
        /// Shipped string for a key, or englishFallback when the key is absent. Callers keep the
        /// English literal at the call site so the fallback can never go stale on its own.
        /// </summary>
        public static string Get(string key, string englishFallback)
        {
            string value;
            // Empty values fall back to English as well as missing ones.
            if (Strings.TryGetValue(key, out value) && !string.IsNullOrEmpty(value))
            {
                return value;
            }
            return englishFallback;
        }
    }
}
