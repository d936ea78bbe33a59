/*
 * Holds the host's scaling decision for the current day in static fields. EnsureComputed is the
 * frequently called entry point: it recomputes only when the level id or map seed changes. Each
 * recompute asks Check whether the day may be scaled, reads the generated dungeon size, optionally
 * adjusts it by map tile size and per-interior bias, and derives six multipliers through
 * SizeMath.Multiplier. Publish copies the result into ScalingState. Finish runs once per
 * computation: it undoes power and rate scaling on an enemy rush day, publishes again, logs and
 * broadcasts. Reset clears everything so that a new level starts from the not-ready state.
 */
using System;
using BepInEx.Logging;
using DunGen;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace SizeScaling
{
    internal static class Day
    {
        /// <summary>
        /// True once EnsureComputed has run for the level/seed pair in _levelId and _seed; Eligible
        /// and Finish both require it.
        /// </summary>
        private static bool _computed;
        /// <summary>
        /// Together with _seed, this keys the cached computation; a change in either makes
        /// EnsureComputed recompute.
        /// </summary>
        private static int _levelId = int.MinValue;
        private static int _seed;

        /// <summary>
        /// Starts as NotReady so that, until a computation runs, Publish clears ScalingState and
        /// Finish does nothing.
        /// </summary>
        internal static Skip SkipReason = Skip.NotReady;
        internal static string Moon = "";
        internal static string Interior = "";
        internal static float Size = float.NaN;      // size of the generated dungeon
        /// <summary>
        /// Equals Size unless tile adjustment or an interior bias applies; it stays NaN when the
        /// size could not be read.
        /// </summary>
        internal static float ScaleSize = float.NaN; // the size the multipliers are computed from
        /// <summary>
        /// Every multiplier defaults to 1, meaning unscaled; each recompute resets them to 1 before
        /// deciding, so a skipped day carries none of the previous day's values.
        /// </summary>
        internal static float MScrap = 1f;
        internal static float MValue = 1f;
        internal static float MInside = 1f;
        internal static float MOutside = 1f;
        internal static float MTraps = 1f;
        internal static float MRate = 1f;
        internal static string Note = "";
        internal static bool Rush;
        /// <summary>
        /// True only on a scaled, non-rush day whose spawn-rate multiplier is not 1; set in Finish.
        /// </summary>
        internal static bool RateActive;

        /// <summary>
        /// EnsureComputed reads these to build the size-control note: LllFinal below LllRaw reads
        /// as capped, anything else as raised.
        /// </summary>
        internal static float LllRaw = float.NaN;
        internal static float LllFinal = float.NaN;
        internal static bool SizeChanged;
        /// <summary>
        /// Last key logged by LogSizeControl; an identical call is then silent until the key
        /// changes or Reset runs.
        /// </summary>
        private static string _sizeLogKey;
        private static bool _sizeWarned;

        // ----- enemyRushIndex -----
        // Private game field; null when it cannot be found.
        private static readonly AccessTools.FieldRef<RoundManager, int> RushIndexRef = MakeRushRef();

        /// <summary>
        /// Any exception while building the accessor yields null, which RushNow treats as no rush.
        /// </summary>
        private static AccessTools.FieldRef<RoundManager, int> MakeRushRef()
        {
            try { return AccessTools.FieldRefAccess<RoundManager, int>("enemyRushIndex"); }
            catch { return null; }
        }

        /// <summary>
        /// True only after a computation whose Check found no reason to skip.
        /// </summary>
        internal static bool Eligible => _computed && SkipReason == Skip.None;

        /// <summary>
        /// False when no NetworkManager exists yet; computation is skipped entirely on clients.
        /// </summary>
        internal static bool IsHost()
        {
            NetworkManager n = NetworkManager.Singleton;
            return n != null && n.IsServer;
        }

        /// <summary>
        /// An index of -1 means no rush; a missing accessor or a failed read also count as no rush.
        /// </summary>
        internal static bool RushNow(RoundManager rm)
        {
            if (rm == null || RushIndexRef == null) return false;
            try { return RushIndexRef.Invoke(rm) != -1; }
            catch { return false; }
        }

        // Another level must not inherit yesterday's state.
        internal static void Reset()
        {
            // Clears more than a recompute does: LllRaw, LllFinal, SizeChanged, the log-once and
            // warn-once flags and ChatShown survive EnsureComputed but not Reset.
            _computed = false;
            _levelId = int.MinValue;
            SkipReason = Skip.NotReady;
            Moon = Interior = Note = "";
            Size = ScaleSize = LllRaw = LllFinal = float.NaN;
            MScrap = MValue = MInside = MOutside = MTraps = MRate = 1f;
            Rush = RateActive = SizeChanged = false;
            _sizeLogKey = null;
            _sizeWarned = false;
            _finished = false;
            ChatShown = false;
        }

        // Decide whether today may be scaled at all.
        internal static Skip Check(out SelectableLevel level, out string moon, out string interior)
        {
            // The out values are assigned first so that every early return leaves them defined;
            // level stays null for Disabled, NotHost and NotReady.
            moon = interior = "";
            level = null;

            // Disabled and not-host are checked before any game object is touched.
            if (!Cfg.Enabled.Value) return Skip.Disabled;
            if (!IsHost()) return Skip.NotHost;

            RoundManager rm = RoundManager.Instance;
            StartOfRound sor = StartOfRound.Instance;
            if (rm == null || sor == null || rm.currentLevel == null) return Skip.NotReady;
            level = rm.currentLevel;

            // The resolved planet name from Lll wins; otherwise the level's PlanetName is passed
            // through SizeMath.Numberless.
            moon = Lll.CurrentPlanetName() ?? SizeMath.Numberless(level.PlanetName);
            interior = InteriorName(rm);

            // Level id 3 returns Company, which Finish and Publish handle like not-ready: nothing
            // is published or logged.
            if (level.levelID == 3) return Skip.Company;
            if (!level.spawnEnemiesAndScrap) return Skip.NoSpawns;
            if (sor.isChallengeFile && !Cfg.ApplyOnChallengeMoons.Value) return Skip.Challenge;

            var moons = Lists.ExcludeMoons;
            // The exclusion set is checked against both the resolved moon name and the raw,
            // trimmed PlanetName, so either spelling can exclude the moon.
            if (moons.Contains(moon) || (level.PlanetName != null && moons.Contains(level.PlanetName.Trim()))) return Skip.ExcludedMoon;
            if (Lists.ExcludeInteriors.Contains(interior)) return Skip.ExcludedInterior;

            return Skip.None;
        }

        // LLL's dungeon name; the flow asset name is the fallback.
        internal static string InteriorName(RoundManager rm)
        {
            string n = Lll.CurrentDungeonName();
            if (n != null) return n;
            try
            {
                IndoorMapType[] types = rm.dungeonFlowTypes;
                int i = rm.currentDungeonType;
                // The bounds check guards against a dungeon type index outside the flow array; any
                // exception falls through to the fixed text.
                if (types != null && i >= 0 && i < types.Length && types[i] != null && types[i].dungeonFlow != null)
                    return types[i].dungeonFlow.name;
            }
            catch { }
            // This text reaches the exclusion and bias lookups as an ordinary name.
            return "unknown interior";
        }

        internal static string SkipText(Skip s)
        {
            // Only four reasons get readable text; the rest print their enum name.
            switch (s)
            {
                case Skip.NoSpawns:         return "moon has no scrap or enemies";
                case Skip.Challenge:        return "challenge file";
                case Skip.ExcludedMoon:     return "excluded moon";
                case Skip.ExcludedInterior: return "excluded interior";
                default:                    return s.ToString();
            }
        }

        /// <summary>
        /// Makes Finish run once per computation; EnsureComputed clears it whenever it recomputes.
        /// </summary>
        private static bool _finished;
        internal static bool ChatShown;

        // ----- hot path -----

        internal static void EnsureComputed()
        {
            RoundManager rm = RoundManager.Instance;
            StartOfRound sor = StartOfRound.Instance;
            // On clients or before a round and level exist, the previous state is left untouched.
            if (rm == null || sor == null || rm.currentLevel == null || !IsHost()) return;

            int id = rm.currentLevel.levelID;
            int seed = sor.randomMapSeed;
            // Cache hit: the same level and seed mean nothing has changed since the last call.
            if (_computed && id == _levelId && seed == _seed) return;

            Lists.ValidateNames();
            _computed = true;
            _levelId = id;
            _seed = seed;
            _finished = false;
            // Reset before Check so that a skipped day publishes multipliers of 1.
            MScrap = MValue = MInside = MOutside = MTraps = MRate = 1f;
            Rush = RateActive = false;
            Note = "";

            SelectableLevel discard;
            SkipReason = Check(out discard, out Moon, out Interior);

            // Size from the dungeon generator - see ReadGeneratedSize.
            Size = ReadGeneratedSize(rm);
            ScaleSize = Size;

            if (SkipReason == Skip.None)
            {
                float s = Size;
                // Example: Size 1.2 with tile size 1.5 and a bias of 0.8 gives 1.2 × 1.5 × 0.8 =
                // 1.44. The bias applies whether or not the tile basis is chosen.
                if (Cfg.Basis.Value == SizeBasis.TileAdjusted && SizeMath.IsValidSize(s))
                    s *= MapTileSize(rm);
                float bias;
                if (Lists.ScaleBias.TryGetValue(Interior, out bias)) s *= bias;
                ScaleSize = s;

                // A NaN or otherwise invalid scaling size leaves all six multipliers at 1 and only
                // sets the note.
                if (!SizeMath.IsValidSize(s))
                {
                    Note = "invalid size";
                    Plugin.Log.LogWarning("SizeScaling: " + Moon + " / " + Interior + " has an invalid size (" + s + "); all multipliers x1 today");
                }
                else
                {
                    float refSize = Cfg.ReferenceSize.Value;
                    float exp = Cfg.Exponent.Value;
                    float lo = Cfg.MinMultiplier.Value;
                    float hi = Cfg.MaxMultiplier.Value;
                    bool down = Cfg.ScaleDown.Value;
                    // Only the scrap count and scrap value multipliers receive this flag; the
                    // other four pass false.
                    bool scrapFloor = !Cfg.AllowScrapReduction.Value;

                    MScrap = SizeMath.Multiplier(s, Cfg.ScrapCountStrength.Value, refSize, exp, down, lo, hi, scrapFloor);
                    MValue = SizeMath.Multiplier(s, Cfg.ScrapValueStrength.Value, refSize, exp, down, lo, hi, scrapFloor);
                    MInside = SizeMath.Multiplier(s, Cfg.InsidePowerStrength.Value, refSize, exp, down, lo, hi, false);
                    MOutside = SizeMath.Multiplier(s, Cfg.OutsidePowerStrength.Value, refSize, exp, down, lo, hi, false);
                    MTraps = SizeMath.Multiplier(s, Cfg.TrapStrength.Value, refSize, exp, down, lo, hi, false);
                    MRate = SizeMath.Multiplier(s, Cfg.InsideSpawnRateStrength.Value, refSize, exp, down, lo, hi, false);
                }
            }
            else if (SkipReason != Skip.Company)
            {
                // A skip note is written only if some strength is nonzero or size control is on;
                // otherwise a skipped day has an empty note.
                if (!Cfg.AllStrengthsZero() || Cfg.SizeControlEnabled.Value) Note = SkipText(SkipReason);
            }

            if (SizeChanged && SizeMath.IsValidSize(LllRaw))
            {
                // Example: LllRaw 2 and LllFinal 1.5 give "capped from " followed by SizeMath.F2
                // of 2. Equal values read as raised.
                string t = (LllFinal < LllRaw ? "capped from " : "raised from ") + SizeMath.F2(LllRaw);
                Note = Note.Length == 0 ? t : t + "; " + Note;
            }
            // Published before Finish, so the computed multipliers are visible even before any
            // rush adjustment.
            Publish();

            // Without an active power hook the day is finished right away.
            if (!Hooks.PowerHookActive) Finish(rm);
        }

        // DunGen's LengthMultiplier of the generated dungeon; NaN if it cannot be read.
        private static float ReadGeneratedSize(RoundManager rm)
        {
            try
            {
                DungeonGenerator g = rm.dungeonGenerator != null ? rm.dungeonGenerator.Generator : null;
                return g != null ? g.LengthMultiplier : float.NaN;
            }
            catch { return float.NaN; }
        }

        // Map tile size of the dungeon actually generated: LLL first, then the
        // flow type, then 1.0.
        private static float MapTileSize(RoundManager rm)
        {
            float? f = Lll.CurrentMapTileSize();
            if (f != null) return f.Value;
            try
            {
                IndoorMapType[] types = rm.dungeonFlowTypes;
                int i = rm.currentDungeonType;
                // A flow-type tile size is used only when valid; the final 1 leaves ScaleSize
                // unchanged.
                if (types != null && i >= 0 && i < types.Length && types[i] != null && SizeMath.IsValidSize(types[i].MapTileSize))
                    return types[i].MapTileSize;
            }
            catch { }
            return 1f;
        }

        // Runs once per computed day.
        internal static void Finish(RoundManager rm)
        {
            // A second call returns immediately until EnsureComputed recomputes and clears
            // _finished.
            if (!_computed || _finished) return;
            _finished = true;

            // Other skip reasons, such as NoSpawns or ExcludedMoon, still publish, log and
            // broadcast with multipliers of 1.
            if (SkipReason == Skip.Company || SkipReason == Skip.NotHost || SkipReason == Skip.Disabled || SkipReason == Skip.NotReady)
                return;

            // Rush is read at finish time, not when the multipliers were computed.
            Rush = RushNow(rm);
            if (Rush && SkipReason == Skip.None)
            {
                // On an enemy rush day power and spawn rate stay unscaled.
                if (MInside != 1f || MOutside != 1f || MRate != 1f)
                {
                    MRate = MOutside = MInside = 1f;
                    Note = Note.Length == 0 ? "enemy rush day: power and spawns not scaled"
                                            : Note + "; enemy rush day: power and spawns not scaled";
                }
            }

            RateActive = SkipReason == Skip.None && !Rush && MRate != 1f;

            // Republishes so that a rush reset reaches ScalingState; Serial increments again.
            Publish();

            if (Cfg.LogEachDay.Value) Plugin.Log.LogInfo(LogLine());
            if (Cfg.ShareWithClient.Value) Net.Broadcast();
        }

        internal static void LogSizeControl(string moon, string interior, float raw, float result, bool applied)
        {
            // The key leaves out the applied flag, so two calls differing only in that flag log
            // once.
            string key = moon + "|" + interior + "|" + raw + "|" + result;
            if (key == _sizeLogKey) return;
            _sizeLogKey = key;
            // Differences of 0.0005 or less count as unchanged; for example, raw 1 and result
            // 1.0003 log "unchanged".
            if (applied && Math.Abs(result - raw) > 0.0005f)
                Plugin.Log.LogInfo("SizeScaling: size control on " + moon + " / " + interior + ": LLL " + SizeMath.F2(raw) + " -> " + SizeMath.F2(result));
            else
                Plugin.Log.LogInfo("SizeScaling: size control on " + moon + " / " + interior + ": " + SizeMath.F2(raw) + " unchanged");
        }

        internal static void WarnSizeOnce(string text)
        {
            // One warning per day; only Reset re-arms it.
            if (_sizeWarned) return;
            _sizeWarned = true;
            Plugin.Log.LogWarning("SizeScaling: " + text);
        }

        internal static void Publish()
        {
            RoundManager rm = RoundManager.Instance;
            // These four reasons leave nothing published; every other path marks the state valid.
            if (SkipReason == Skip.Company || SkipReason == Skip.NotHost || SkipReason == Skip.Disabled || SkipReason == Skip.NotReady)
            { ScalingState.Clear(); return; }

            ScalingState.Valid = true;
            ScalingState.Planet = Moon;
            ScalingState.LevelId = rm != null && rm.currentLevel != null ? rm.currentLevel.levelID : -1;
            ScalingState.Interior = Interior;
            // Invalid sizes are published as 0, and a missing level gives level id -1.
            ScalingState.Size = SizeMath.IsValidSize(Size) ? Size : 0f;
            ScalingState.LllSize = SizeMath.IsValidSize(LllRaw) ? LllRaw : 0f;
            ScalingState.RefSize = Cfg.ReferenceSize.Value;
            ScalingState.ScrapCount = MScrap;
            ScalingState.ScrapValue = MValue;
            ScalingState.InsidePower = MInside;
            ScalingState.OutsidePower = MOutside;
            ScalingState.Traps = MTraps;
            ScalingState.SpawnRate = MRate;
            ScalingState.Note = Note ?? "";
            // Incremented on every publish that is not a clear.
            ScalingState.Serial++;
        }

        // ----- log text -----

        internal static string LogLine()
        {
            var sb = new System.Text.StringBuilder("SizeScaling: ");
            sb.Append(Moon).Append(" / ").Append(Interior).Append(" size ").Append(Fmt(Size));
            sb.Append(" (LLL ").Append(SizeMath.IsValidSize(LllRaw) ? SizeMath.F2(LllRaw) : "n/a");
            sb.Append(", ref ").Append(SizeMath.F2(Cfg.ReferenceSize.Value));
            // The scaling size is printed only when it differs from the generated size by more
            // than 0.0005.
            if (SkipReason == Skip.None && SizeMath.IsValidSize(ScaleSize) && Math.Abs(ScaleSize - Size) > 0.0005f)
                sb.Append(", scaling size ").Append(SizeMath.F2(ScaleSize));
            sb.Append(")");

            if (SkipReason != Skip.None)
            {
                sb.Append(" -> not scaled (").Append(SkipText(SkipReason)).Append(")");
                // On a skipped day Note holds at most the skip text already printed, so it is
                // appended only when a size change added text to it.
                if (SizeChanged) sb.Append(", ").Append(Note);
                return sb.ToString();
            }

            sb.Append(" -> scrap x").Append(SizeMath.F2(MScrap));
            sb.Append(", value x").Append(SizeMath.F2(MValue));
            sb.Append(", inside power x").Append(SizeMath.F2(MInside));
            sb.Append(", outside x").Append(SizeMath.F2(MOutside));
            sb.Append(", traps x").Append(SizeMath.F2(MTraps));
            sb.Append(", spawns x").Append(SizeMath.F2(MRate));
            if (Note.Length > 0) sb.Append(", ").Append(Note);
            return sb.ToString();
        }

        /// <summary>
        /// NaN and other invalid sizes print as "invalid" rather than a number.
        /// </summary>
        private static string Fmt(float f) { return SizeMath.IsValidSize(f) ? SizeMath.F2(f) : "invalid"; }
    }
}
