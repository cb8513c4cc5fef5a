namespace Branedor.Sulfur.DynamicPressure
{
    /// <summary>
    /// Shared overlay colors. Use these for thresholds and good/bad coding only;
    /// do not retint unrelated settings/help text or meanings become unstable.
    /// </summary>
    internal static class OverlayPalette
    {
        public const string Header = "#7EC8FF";
        public const string Label = "#B9B9B9";
        public const string Value = "#FFFFFF";
        public const string Good = "#7BE07B";
        public const string Warn = "#FFC451";
        public const string Bad = "#FF6B6B";
        public const string Muted = "#8A8A8A";
        public const string Accent = "#D89CFF";

        public static string Tint(string hex, object value)
        {
            // Unity rich text markup; a null value gives an empty tag.
            return "<color=" + hex + ">" + (value != null ? value.ToString() : null) + "</color>";
        }

        /// <summary>yes/no where "nominal" is the non-alarming state.</summary>
        public static string Flag(bool value, bool nominal)
        {
            return Tint(value == nominal ? Good : Warn, value);
        }

        /// <summary>used/limit, amber before the cap and red at it.</summary>
        public static string Budget(int used, int limit)
        {
            string color = Good;
            // A limit of 0 or less never colours a value as a warning. Example: 4 of 5 is amber
            // and 5 of 5 is red.
            if (limit > 0 && used >= limit) { color = Bad; }
            else if (limit > 0 && used >= limit - 1) { color = Warn; }
            return Tint(color, used) + Tint(Muted, " / " + limit);
        }

        public static string Count(int value)
        {
            return Tint(value > 0 ? Value : Muted, value);
        }
    }
}
