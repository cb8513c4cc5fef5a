namespace Branedor.Sulfur.DynamicPressure
{
    /// <summary>
    /// Per-level baseline every budget/threat/alive-cap reading is scaled against, so the
    /// same presets behave correctly on a small level and a large one.
    /// Threat figures for one level, as a level author would want to read them.
    /// </summary>
    internal struct LevelCalibration
    {
        /// <summary>Threat budget one rolled pack is worth.</summary>
        public float PackBudget;

        /// <summary>Expected pack rolls per room.</summary>
        public float PackDensity;

        /// <summary>Rooms that can spawn packs; the level threat scales with these.</summary>
        public int SpawnableRooms;

        /// <summary>Furthest route room; unlocks are expressed as a fraction of this.</summary>
        public int RouteRooms;

        /// <summary>Mean weighted point cost of a live ladder pick.</summary>
        public float AverageUnitCost;

        /// <summary>
        /// Expected threat over the whole level: density rolls per room times the budget each rolled pack is worth.
        /// The rounded-up number of packs across the spawnable rooms, times the pack budget.
        /// </summary>
        public float LevelThreat
        {
            get
            {
                // No spawnable rooms means no threat. TotalBudget then rests on
                // MinimumUnitsPerLevel alone, and RoomThreat's Max(1, …) avoids dividing by zero.
                if (SpawnableRooms <= 0) return 0f;
                // Packs round up, e.g. 5 rooms at density 0.3 gives ceiling(1.5) = 2 packs, times
                // a pack budget of 3 gives 6.
                // Rounds up to whole packs. Example: 7 rooms * 0.5 density = 3.5, so 4 packs; with
                // PackBudget 5, that is 20.
                return (float)System.Math.Ceiling(SpawnableRooms * PackDensity) * PackBudget;
            }
        }

        /// <summary>
        /// LevelThreat per spawnable room.
        /// The same figure expressed per room.
        /// </summary>
        // The divisor is at least 1, though LevelThreat is already 0 when there are no
        // spawnable rooms.
        public float RoomThreat => LevelThreat / System.Math.Max(1, SpawnableRooms);
    }
}
