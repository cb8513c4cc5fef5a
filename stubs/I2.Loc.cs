// Stand-in for I2 Localization (I2.Loc), the game's localisation library: the language the game
// shows, whether it reads right to left, and right-to-left display order.
using System;
using System.Linq;

namespace I2.Loc
{
    public static class LocalizationManager
    {
        private static readonly string[] RightToLeftCodes = { "ar", "he", "fa", "ur" };

        /// <summary>Set by the game's language setting.</summary>
        public static string CurrentLanguageCode { get; set; } = "en";

        public static bool IsRight2Left
        {
            get
            {
                string code = CurrentLanguageCode ?? string.Empty;
                int dash = code.IndexOf('-');
                return RightToLeftCodes.Contains(dash > 0 ? code.Substring(0, dash) : code);
            }
        }

        /// <summary>
        /// Puts right-to-left text into display order, left to right, while the current language
        /// reads right to left; other text is returned as it is.
        /// </summary>
        public static string FixRTL_IfNeeded(string text, int maxCharacters = 0, bool ignoreNumber = false)
        {
            if (!IsRight2Left || string.IsNullOrEmpty(text)) return text;
            char[] chars = text.ToCharArray();
            Array.Reverse(chars);
            return new string(chars);
        }
    }
}
