using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;
using DunGen;

namespace SizeScaling
{
    // What the generated interior actually is, for the load-screen size chip: room count and
    // footprint area from the runtime Dungeon's placed tiles, with a label relative to the median
    // of recent days.
    public static class RealSize
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        // Days kept on record.
        private const int MaxDays = 40;
        // The median needs a few days of distinct drops to mean anything.
        private const int MinDays = 5;
        public static bool Valid;
        // Labeled bands relative to the median footprint of recorded days. Empty until MinDays
        // distinct drops are on record.
        public static string Label = "";
        public static int Rooms;
        public static float Area;
        public static float Median;
        public static int Serial;

        // Chip text such as "Normal (80 rooms, 34.3k m²)"; null when nothing is measured.
        public static string Describe(float lengthMultiplier)
        {
            try
            {
                if (!Refresh()) return null;
                // Example: 34,300 m² shows as "34.3k". 9,260 m² is rounded to the nearest hundred
                // and shows as "9,300".
                string area = Area >= 10000f
                    ? (Area / 1000f).ToString("0.0", Inv) + "k"
                    : (Math.Round(Area / 100f) * 100d).ToString("#,0", Inv);
                return (Label.Length > 0 ? Label + " (" : "(")
                    + Rooms + " rooms, " + area + " m²)";
            }
            catch (Exception e) { Fail(e); return null; }
        }

        public static bool Refresh()
        {
            RoundManager rm = RoundManager.Instance;
            RuntimeDungeon rt = rm != null ? rm.dungeonGenerator : null;
            DungeonGenerator gen = rt != null ? rt.Generator : null;
            // While generation is incomplete, the old measurement stands only if its dungeon
            // instance is still the current one.
            if (gen == null || gen.Status != GenerationStatus.Complete)
                // Transient statuses mid-respawn must not erase a valid measurement; only a
                // destroyed previous instance does.
                return Valid && _dungeonId != 0 && Alive(gen);
            Dungeon d = gen.CurrentDungeon;
            if (d == null || d.AllTiles == null || d.AllTiles.Count == 0) { Valid = false; return false; }
            int id = d.GetInstanceID();
            // The same instance is measured only once. The Runner calls this every 0.5 s, so the
            // tiles aren't summed again.
            if (Valid && id == _dungeonId) return true;
            int rooms = 0; double area = 0;
            foreach (Tile t in d.AllTiles)
            {
                if (t == null) continue;
                Vector3 s = t.Bounds.size;
                // Tiles with NaN, non-positive or over-1000 sides count neither as rooms nor as
                // area.
                if (float.IsNaN(s.x) || float.IsNaN(s.z) || s.x <= 0f || s.z <= 0f
                    || s.x > 1000f || s.z > 1000f) continue;
                rooms++;
                // The footprint is x by z of the tile bounds. Height is ignored, and the sum is
                // accumulated in double.
                area += (double)s.x * s.z;
            }
            if (rooms == 0) { Valid = false; return false; }
            _dungeonId = id; Rooms = rooms; Area = (float)area;
            // Record before Valid/Serial go up, so the label is current when readers see the bump.
            Record(rm);
            Valid = true;
            Serial++;
            return true;
        }

        private static bool Alive(DungeonGenerator gen)
        {
            try { return gen != null && gen.CurrentDungeon != null && gen.CurrentDungeon.GetInstanceID() == _dungeonId; }
            catch { return false; }   // destroyed Unity object during a respawn
        }

        private struct Entry { public int Seed; public int Level; public string Interior; public int Rooms; public float Area; }
        private static readonly List<Entry> History = new List<Entry>();
        private static int _dungeonId;
        private static bool _loaded;
        private static int _errors;

        // The (seed, level) pair is the day's identity: a quick-restarted day repeats it.
        private static void Record(RoundManager rm)
        {
            Load();
            StartOfRound sor = StartOfRound.Instance;
            // If the instances are missing, the day key falls back to seed 0 and level -1.
            int seed = sor != null ? sor.randomMapSeed : 0;
            int level = rm != null && rm.currentLevel != null ? rm.currentLevel.levelID : -1;
            string interior = Day.InteriorName(rm) ?? "";
            string planet = rm != null && rm.currentLevel != null ? rm.currentLevel.PlanetName : "";
            bool seen = false;
            // A repeated (seed, level) is not stored again, but the label below is still
            // recomputed for the current area.
            foreach (var e in History) if (e.Seed == seed && e.Level == level) { seen = true; break; }
            if (!seen)
            {
                History.Add(new Entry { Seed = seed, Level = level, Interior = interior, Rooms = Rooms, Area = Area });
                while (History.Count > MaxDays) History.RemoveAt(0);
                Save();
            }
            if (History.Count >= MinDays)
            {
                var areas = new List<float>();
                foreach (var e in History) areas.Add(e.Area);
                areas.Sort();
                int n = areas.Count;
                // Example: areas 10k, 20k, 30k, 40k give a median of 25k. An odd count takes the
                // middle one.
                Median = n % 2 == 1 ? areas[n / 2] : (areas[n / 2 - 1] + areas[n / 2]) / 2f;
                // Bands by ratio to the median: under 0.65 "Small", under 1.35 "Normal",
                // under 1.9 "Large", else "Huge".
                float ratio = Median > 0f ? Area / Median : 1f;
                Label = ratio < 0.65f ? "Small" : ratio < 1.35f ? "Normal" : ratio < 1.9f ? "Large" : "Huge";
            }
            else { Median = 0f; Label = ""; }
            Plugin.Log.LogInfo("SizeScaling: real size of " + planet + " / " + interior + ": "
                + Rooms + " rooms, " + Area.ToString("#,0", Inv) + " m² footprint"
                + (Median > 0f ? " (" + (Area / Median).ToString("0.00", Inv) + "x the median of "
                    + History.Count + " days, " + Median.ToString("#,0", Inv) + " m²) -> " + Label
                   : " (" + History.Count + " of " + MinDays + " days recorded, no label yet)"));
        }

        private static string FilePath()
            => System.IO.Path.Combine(System.IO.Path.Combine(BepInEx.Paths.BepInExRootPath, "SizeScaling"), "footprints.txt");

        private static void Load()
        {
            if (_loaded) return;
            // _loaded is set before the read, so a failed or partial load is not retried this
            // process.
            _loaded = true;
            try
            {
                string p = FilePath();
                if (!File.Exists(p)) return;
                foreach (string line in File.ReadAllLines(p))
                {
                    if (line.Length == 0 || line[0] == '#') continue;
                    string[] f = line.Split('\t');
                    // Lines with fewer than 5 columns or a non-positive area are skipped.
                    int seed, lvl, rooms; float area;
                    if (f.Length >= 5 && int.TryParse(f[0], NumberStyles.Integer, Inv, out seed)
                        && int.TryParse(f[1], NumberStyles.Integer, Inv, out lvl)
                        && int.TryParse(f[3], NumberStyles.Integer, Inv, out rooms)
                        && float.TryParse(f[4], NumberStyles.Float, Inv, out area) && area > 0f)
                        History.Add(new Entry { Seed = seed, Level = lvl, Interior = f[2], Rooms = rooms, Area = area });
                }
                while (History.Count > MaxDays) History.RemoveAt(0);
            }
            catch (Exception e) { Fail(e); }
        }

        private static void Save()
        {
            try
            {
                string p = FilePath();
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(p));
                var lines = new List<string> { "# SizeScaling real interior sizes: seed, levelID, interior, rooms, footprint m² (last " + MaxDays + " days)" };
                // Tabs in interior names become spaces so Load still splits five columns. Area is
                // stored rounded to whole m².
                foreach (var e in History) lines.Add(e.Seed.ToString(Inv) + "\t" + e.Level.ToString(Inv) + "\t" + (e.Interior ?? "").Replace('\t', ' ') + "\t" + e.Rooms.ToString(Inv) + "\t" + e.Area.ToString("0", Inv));
                File.WriteAllLines(p, lines.ToArray());
            }
            catch (Exception e) { Fail(e); }
        }

        internal static void Reset()
        {
            Valid = false;
            // Clearing the id forces the next complete Refresh to measure again, even on the same
            // dungeon instance. Rooms, Area and Median keep their old values.
            _dungeonId = 0;
            Label = "";
            Serial++;
        }

        private static void Fail(Exception e)
        {
            // Only the first three failures are logged.
            if (_errors++ < 3) Plugin.Log.LogWarning("SizeScaling: real size measurement failed: " + e.Message);
        }
    }
}
