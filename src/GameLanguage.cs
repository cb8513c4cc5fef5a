using I2.Loc;

namespace Branedor.Sulfur.DynamicPressure
{
    /// <summary>
    /// The game's own interface language, as I2 Localisation reports it.
    /// </summary>
    internal static class GameLanguage
    {
        // English.
        public const string FallbackCode = "en";

        /// <summary>
        /// The language I2 Localisation is currently displaying, or null when it cannot be read.
        /// </summary>
        public static string CurrentCode()
        {
            try
            {
                string code = LocalizationManager.CurrentLanguageCode;
                if (string.IsNullOrEmpty(code)) { return null; }
                // A bare "zh" is mapped to Traditional Chinese before resolving; "zh-CN" is
                // matched as is.
                return code == "zh" ? "zh-TW" : code;
            }
            catch (System.Exception)
            {
                // Any failure to read the language means "unknown", and the caller then falls back
                // to English.
                return null;
            }
        }

        /// <summary>Whether the game is displaying a right-to-left language.</summary>
        public static bool IsRightToLeft()
        {
            try
            {
                return LocalizationManager.IsRight2Left;
            }
            catch (System.Exception)
            {
                return false;
            }
        }

        /// <summary>Shapes one overlay string for right-to-left display, or returns it unchanged on failure.</summary>
        public static string FixRightToLeft(string text)
        {
            try
            {
                // Shaping happens once at load time, not every frame.
                return LocalizationManager.FixRTL_IfNeeded(text, 0, false);
            }
            catch (System.Exception)
            {
                return text;
            }
        }

        /// <summary>
        /// Resolve a game language code to one of the languages this mod ships. Exact code
        /// first, then any shipped code for the same two-letter language, then English.
        /// </summary>
        public static string ResolveCode(string languageCode)
        {
            if (string.IsNullOrEmpty(languageCode))
            {
                return FallbackCode;
            }

            for (int i = 0; i < ShippedCodes.Length; i++)
            {
                if (string.Equals(ShippedCodes[i], languageCode, System.StringComparison.OrdinalIgnoreCase))
                {
                    return ShippedCodes[i];
                }
            }

            // Example: "pt-BR" matches "pt", and "zh-TW" matches "zh-CN" through the shared "zh".
            string baseLanguage = LanguageOf(languageCode);
            for (int i = 0; i < ShippedCodes.Length; i++)
            {
                if (string.Equals(LanguageOf(ShippedCodes[i]), baseLanguage, System.StringComparison.OrdinalIgnoreCase))
                {
                    return ShippedCodes[i];
                }
            }

            return FallbackCode;
        }

        private static string LanguageOf(string languageCode)
        {
            // A code with no dash, or one that starts with a dash, is used whole.
            int dash = languageCode.IndexOf('-');
            return dash > 0 ? languageCode.Substring(0, dash) : languageCode;
        }

        /// <summary>
        /// Codes with a shipped lang/&lt;code&gt;.json.
        /// </summary>
        private static readonly string[] ShippedCodes =
        {
            "en", "sv", "fr", "it", "de", "es", "pt", "ru", "pl", "ja", "ko", "zh-CN", "tr", "ar",
        };
    }
}
