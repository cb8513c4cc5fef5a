/*
 * Declares the mod's user options and registers them with BepInEx. Bind must run first, since it
 * fills every entry before any property is read. Entries are grouped into General, Tuning and
 * Debug Overlay sections, and the Tuning and overlay entries carry the Advanced tag. The three
 * Tuning entries are also limited to a value range by the config system. EffectiveStyle and Tuning
 * read the live entry values on every access, so the next read sees any change to the config.
 */
using BepInEx.Configuration;
using UnityEngine.InputSystem;

namespace Branedor.Sulfur.DynamicPressure
{
    /// <summary>
    /// The mod's options, bound to its BepInEx config file.
    /// </summary>
    internal sealed class Settings
    {
        /// <summary>
        /// Passed as the tag object of each Tuning and Debug Overlay description; the General
        /// entries carry no tag.
        /// </summary>
        private const string AdvancedTag = "Advanced";
        private const string GeneralSection = "General";
        private const string OverlaySection = "Debug Overlay";
        private const string TuningSection = "Tuning";

        public ConfigEntry<bool> EnableMod { get; private set; }
        public ConfigEntry<PressureStyle> Style { get; private set; }
        public ConfigEntry<SpawnPosition> Position { get; private set; }
        public ConfigEntry<bool> RecordCombatData { get; private set; }
        /// <summary>
        /// Builds a fresh value from the two multiplier entries on each read. Director.ApplyStyle
        /// still turns any value that is not positive and finite into 1.
        /// </summary>
        public DirectorTuning Tuning { get { return new DirectorTuning { Reinforcement = ReinforcementMultiplier.Value, Rest = RestMultiplier.Value }; } }
        public ConfigEntry<float> ReinforcementMultiplier { get; private set; }
        public ConfigEntry<float> RestMultiplier { get; private set; }
        public ConfigEntry<float> EliteMultiplier { get; private set; }
        public ConfigEntry<bool> EnableOverlay { get; private set; }
        public ConfigEntry<Key> OverlayToggleKey { get; private set; }
        public ConfigEntry<Key> ManualSpawnKey { get; private set; }
        public ConfigEntry<bool> LogSpawnDecisions { get; private set; }
        public ConfigEntry<Key> ExportCombatDataKey { get; private set; }

        public PressureStyle EffectiveStyle { get { return ClampStyle(Style.Value); } }
        /// <summary>
        /// Pins a style value outside the Light to Nightmare span, such as a number typed into the
        /// config file, to the nearer end. This relies on the enum being declared in order from
        /// Light to Nightmare.
        /// </summary>
        public static PressureStyle ClampStyle(PressureStyle style)
        {
            if (style < PressureStyle.Light) { return PressureStyle.Light; }
            return style > PressureStyle.Nightmare ? PressureStyle.Nightmare : style;
        }

        /// <summary>
        /// Each config.Bind call registers a key with its default and description. The returned
        /// entry holds the value saved in the config file when one exists.
        /// </summary>
        public static Settings Bind(ConfigFile config)
        {
            Settings s = new Settings();

            s.EnableMod = config.Bind(GeneralSection, "EnableMod", true,
                "Turns Dynamic Pressure on or off.");
            s.Style = config.Bind(GeneralSection, "PressureStyle", PressureStyle.Light,
                "How hard the director pushes. Higher styles send reinforcements more often and introduce tougher enemies earlier.");
            s.Position = config.Bind(GeneralSection, "SpawnPosition", SpawnPosition.Balanced,
                "Where reinforcements appear. Balanced: mostly ahead and to the sides, rarely behind. Ahead: never behind you. Anywhere: any direction, and they can appear in plain sight.");
            s.RecordCombatData = config.Bind(GeneralSection, "RecordCombatData", false,
                "Saves detailed combat data on your computer to help balance the mod. Press the export key (F10 by default) while paused or in the hub to create a file you can send to the mod author. It contains your gear, combat statistics and installed mod list, and nothing that identifies you.");
            // The Tuning entries get an AcceptableValueRange of 0.5 to 2, so the config system
            // keeps stored values for these multipliers inside that span.
            s.ReinforcementMultiplier = config.Bind(TuningSection, "ReinforcementMultiplier", 1f,
                new ConfigDescription("Scales how many reinforcements a level can receive. 1 is the style's normal amount.",
                    new AcceptableValueRange<float>(0.5f, 2f), AdvancedTag));
            s.RestMultiplier = config.Bind(TuningSection, "RestMultiplier", 1f,
                new ConfigDescription("Scales how long the director backs off after a peak. Lower values mean less time to recover.",
                    new AcceptableValueRange<float>(0.5f, 2f), AdvancedTag));
            // Unlike the other two, this range starts at 0. Roster.AddIfEligible treats 0 or less
            // as a veto on tank-role units.
            s.EliteMultiplier = config.Bind(TuningSection, "EliteMultiplier", 1f,
                new ConfigDescription("Scales the chance of mutated reinforcements. 0 also removes heavy units. Has no effect on styles that do not use them.",
                    new AcceptableValueRange<float>(0f, 2f), AdvancedTag));
            // Overlay entries pass null for acceptable values, so the entry's type is their only
            // constraint.
            s.EnableOverlay = config.Bind(OverlaySection, "EnableOverlay", false,
                new ConfigDescription("Show the director's debug overlay.", null, AdvancedTag));
            s.OverlayToggleKey = config.Bind(OverlaySection, "OverlayToggleKey", Key.F9,
                new ConfigDescription("Key that shows or hides the debug overlay.", null, AdvancedTag));
            s.ManualSpawnKey = config.Bind(OverlaySection, "ManualSpawnKey", Key.F8,
                new ConfigDescription("Spawns one enemy for testing. Only works while the debug overlay is showing.", null, AdvancedTag));
            s.LogSpawnDecisions = config.Bind(OverlaySection, "LogSpawnDecisions", false,
                new ConfigDescription("Write the director's decisions to the BepInEx log. Diagnostics only; does not affect spawning.",
                    null, AdvancedTag));
            s.ExportCombatDataKey = config.Bind(OverlaySection, "ExportCombatDataKey", Key.F10,
                new ConfigDescription("Key that exports recorded combat data. Works while paused or in the hub.",
                    null, AdvancedTag));

            return s;
        }
    }
}
