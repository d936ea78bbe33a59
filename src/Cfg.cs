/*
 * Declares one static BepInEx ConfigEntry per setting and fills them all in Bind, grouped into the
 * General, Scaling, SizeControl and Display sections. Every field is null until Bind runs, so Bind
 * has to be called before anything reads a Value, and Plugin.Awake calls it before its later
 * steps. Every float entry is bound through Range, which attaches an AcceptableValueRange.
 * AllStrengthsZero and Summary only read the bound values to report whether the scaling channels
 * and size control can have any effect.
 */
using System;
using BepInEx.Configuration;

namespace SizeScaling
{
    // One static field per entry and a Bind that creates all of them. Descriptions are sentences,
    // defaults the shipped values.
    internal static class Cfg
    {
        /// <summary>
        /// These are assigned only in Bind, and reading Value from any of them earlier throws a
        /// NullReferenceException.
        /// </summary>
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<bool> ApplyOnChallengeMoons;
        internal static ConfigEntry<bool> LogEachDay;
        internal static ConfigEntry<string> ExcludeMoons;
        internal static ConfigEntry<string> ExcludeInteriors;

        internal static ConfigEntry<float> ReferenceSize;
        internal static ConfigEntry<float> Exponent;
        internal static ConfigEntry<float> MinMultiplier;
        internal static ConfigEntry<float> MaxMultiplier;
        internal static ConfigEntry<SizeBasis> Basis;
        internal static ConfigEntry<string> InteriorScaleBias;
        internal static ConfigEntry<string> TrapExclude;
        internal static ConfigEntry<bool> ScaleDown;
        internal static ConfigEntry<bool> AllowScrapReduction;
        /// <summary>
        /// AllStrengthsZero checks exactly the six Strength entries, so a new channel left out of
        /// it would not count toward the no-effect report.
        /// </summary>
        internal static ConfigEntry<float> ScrapCountStrength;
        internal static ConfigEntry<float> ScrapValueStrength;
        internal static ConfigEntry<float> InsidePowerStrength;
        internal static ConfigEntry<float> OutsidePowerStrength;
        internal static ConfigEntry<float> TrapStrength;
        internal static ConfigEntry<float> InsideSpawnRateStrength;

        /// <summary>
        /// This switch is separate from General.Enabled, and Summary reports it independently of
        /// the strengths.
        /// </summary>
        internal static ConfigEntry<bool> SizeControlEnabled;
        internal static ConfigEntry<float> MinSize;
        internal static ConfigEntry<float> MaxSize;
        internal static ConfigEntry<float> Softness;
        internal static ConfigEntry<float> MapSizeMultiplierOverride;
        internal static ConfigEntry<string> PerInterior;

        internal static ConfigEntry<bool> ShowInChat;
        internal static ConfigEntry<bool> ShareWithClient;

        /// <summary>
        /// This attaches an AcceptableValueRange, so BepInEx holds the entry's value inside [min,
        /// max]. An Exponent of 3 written in the file is read as 2.
        /// </summary>
        private static ConfigDescription Range(string text, float min, float max)
            => new ConfigDescription(text, new AcceptableValueRange<float>(min, max));

        /// <summary>
        /// When the section and key already exist in the file, each Bind call takes the stored
        /// value; otherwise it uses the default given here.
        /// </summary>
        internal static void Bind(ConfigFile c)
        {
            Enabled = c.Bind("General", "Enabled", true, "Master switch. False: every hook returns at once.");
            ApplyOnChallengeMoons = c.Bind("General", "ApplyOnChallengeMoons", false,
                "Scale and control size on challenge files too.");
            ExcludeMoons = c.Bind("General", "ExcludeMoons", "",
                "Comma list of moon names (LLL NumberlessPlanetName, e.g. \"Vow, Bozoros\"). The Company is always excluded.");
            ExcludeInteriors = c.Bind("General", "ExcludeInteriors", "",
                "Comma list of LLL DungeonNames that are never scaled or size-controlled. The daily log line shows the exact name.");
            LogEachDay = c.Bind("General", "LogEachDay", true,
                "Host: one log line per eligible day with the size and multipliers.");

            const string scaling = "Scaling";
            // The 0.5 floor keeps the divisor in size / ReferenceSize positive.
            ReferenceSize = c.Bind(scaling, "ReferenceSize", 1.5f,
                Range("Size that counts as normal (1.5 = Experimentation's facility).", 0.5f, 5f));
            // This is an enum entry, which BepInEx writes and parses by member name.
            Basis = c.Bind(scaling, "SizeBasis", SizeBasis.Raw,
                "Raw = the generated LengthMultiplier (what PerfWatcher shows). TileAdjusted = LengthMultiplier x the interior's MapTileSize, so big-tile interiors count as larger.");
            InteriorScaleBias = c.Bind(scaling, "InteriorScaleBias", "",
                "Name=factor;Name2=factor. Multiplies the size used for scaling only (the real size doesn't change).");
            // As a worked example of the stated formula, size 3.0 with ReferenceSize 1.5 and
            // Exponent 0.5 gives 2^0.5, about 1.41.
            Exponent = c.Bind(scaling, "Exponent", 0.5f,
                Range("Shape: f = (size / ReferenceSize) ^ Exponent. Below 1 means diminishing returns.", 0.1f, 2f));
            ScaleDown = c.Bind(scaling, "ScaleDown", true,
                "Smaller-than-reference interiors get multipliers below 1 (all channels). False: every channel is floored at 1.");
            AllowScrapReduction = c.Bind(scaling, "AllowScrapReduction", true,
                "False: scrap count and scrap value multipliers never go below 1 (other channels still scale down if ScaleDown is on).");
            // The ranges put MinMultiplier at or below 1 and MaxMultiplier at or above 1, so the
            // clamp band always contains 1 and never inverts.
            MinMultiplier = c.Bind(scaling, "MinMultiplier", 0.5f,
                Range("Lower clamp for every channel.", 0.1f, 1f));
            MaxMultiplier = c.Bind(scaling, "MaxMultiplier", 2f,
                Range("Upper clamp for every channel.", 1f, 5f));
            // Strengths are floored at 0 by their range, so the '<= 0f' tests in AllStrengthsZero
            // amount to equality with 0.
            ScrapCountStrength = c.Bind(scaling, "ScrapCountStrength", 0f,
                Range("0 = off, 1 = full f, 2 = double the effect. Scales the number of inside scrap items.", 0f, 3f));
            ScrapValueStrength = c.Bind(scaling, "ScrapValueStrength", 0f,
                Range("As above, for scrap value.", 0f, 3f));
            InsidePowerStrength = c.Bind(scaling, "InsidePowerStrength", 0f,
                Range("As above, for the max inside enemy power.", 0f, 3f));
            OutsidePowerStrength = c.Bind(scaling, "OutsidePowerStrength", 0f,
                Range("As above, for the max outside enemy power. Probably leave at 0.", 0f, 3f));
            TrapStrength = c.Bind(scaling, "TrapStrength", 0f,
                Range("As above, for indoor hazard counts (turrets, mines, spike traps, modded hazards).", 0f, 3f));
            InsideSpawnRateStrength = c.Bind(scaling, "InsideSpawnRateStrength", 0f,
                Range("As above, for inside enemies spawned per hour.", 0f, 3f));
            TrapExclude = c.Bind(scaling, "TrapExclude", "",
                "Comma list of hazard prefab names that are never scaled.");

            const string size = "SizeControl";
            // This has the same key as the General switch but is a separate entry, because BepInEx
            // identifies entries by section and key together.
            SizeControlEnabled = c.Bind(size, "Enabled", false,
                "Turn on the size limits below (host decides the size for everyone).");
            // 0 lies inside the range and, per the descriptions, means off for both size limits.
            MinSize = c.Bind(size, "MinSize", 0f,
                Range("0 = no minimum.", 0f, 6f));
            MaxSize = c.Bind(size, "MaxSize", 0f,
                Range("0 = no maximum.", 0f, 6f));
            Softness = c.Bind(size, "Softness", 0f,
                Range("0 = hard limit, 1 = no effect, 0.5 = halfway.", 0f, 1f));
            PerInterior = c.Bind(size, "PerInterior", "",
                "Name=mult,min,max,softness;... with '-' for the global value. Example: Rubber Rooms=-,-,2.0,0; Haunted Mansion=0.9,-,-,-");
            // The range starts at the off value 0, so the override can't be negative.
            MapSizeMultiplierOverride = c.Bind(size, "MapSizeMultiplierOverride", 0f,
                Range("0 = off. Otherwise used in place of the scene's map size multiplier (1.5).", 0f, 5f));

            ShowInChat = c.Bind("Display", "ShowInChat", true,
                "Host: one local chat line after landing when something changed.");
            ShareWithClient = c.Bind("Display", "ShareWithClient", true,
                "Send the display state (multipliers only) to the client for its PerfWatcher Day Info.");
        }

        /// <summary>
        /// This is true only when all six strengths are 0; one channel at 0.25 makes it false.
        /// </summary>
        internal static bool AllStrengthsZero()
            => ScrapCountStrength.Value <= 0f && ScrapValueStrength.Value <= 0f && InsidePowerStrength.Value <= 0f
               && OutsidePowerStrength.Value <= 0f && TrapStrength.Value <= 0f && InsideSpawnRateStrength.Value <= 0f;

        /// <summary>
        /// With Enabled off, this returns only the disabled text without the size-control part.
        /// Otherwise it joins two parts, e.g. "Strengths all 0 (no effect). Size control on."
        /// </summary>
        internal static string Summary()
        {
            if (!Enabled.Value) return "Disabled in config (no effect).";
            return (AllStrengthsZero() ? "Strengths all 0 (no effect)." : "Scaling on.")
                   + (SizeControlEnabled.Value ? " Size control on." : " Size control off.");
        }
    }
}
