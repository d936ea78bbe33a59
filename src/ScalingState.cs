namespace SizeScaling
{
    // The day's scaling state for display: set by the host and mirrored to clients by Net.
    // Plain statics; the member names are public.
    public static class ScalingState
    {
        public static bool Valid;           // false between days: readers render nothing
        public static string Planet = "";
        public static int LevelId = -1;
        public static string Interior = "";
        // Displayed multipliers.
        public static float ScrapCount = 1f;
        public static float ScrapValue = 1f;
        public static float InsidePower = 1f;
        public static float OutsidePower = 1f;
        public static float Traps = 1f;
        public static float SpawnRate = 1f;
        public static float Size;       // the basis-selected size the multipliers were computed from
        public static float LllSize;    // raw LengthMultiplier
        public static float RefSize;
        public static string Note = "";  // per-interior controls applied, short; "" if none
        /// <summary>
        /// Bumped on every change, so readers can tell the state changed by comparing it.
        /// </summary>
        public static int Serial;

        /// <summary>
        /// This is an exact float comparison. ResetMultipliers stores exactly 1f, so reset values
        /// read as no multiplier.
        /// </summary>
        public static bool AnyMultiplier()
            => ScrapCount != 1f || ScrapValue != 1f || InsidePower != 1f || OutsidePower != 1f
               || Traps != 1f || SpawnRate != 1f;

        internal static void ResetMultipliers()
        {
            SpawnRate = 1f; Traps = 1f; OutsidePower = 1f; InsidePower = 1f; ScrapValue = 1f; ScrapCount = 1f;
        }

        internal static void Clear()
        {
            Valid = false;
            Planet = ""; Interior = ""; LevelId = -1;
            Size = 0f; LllSize = 0f; RefSize = 0f;
            ResetMultipliers(); Note = "";
            // Serial goes up on clear too, so readers notice the state went invalid.
            Serial++;
        }
    }
}
