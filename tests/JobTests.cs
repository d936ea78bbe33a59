/*
 * Runs the SizeScaling plugin end to end: each test starts from Lobby.Reset, sets entries of Cfg,
 * plays days through Lobby.Play and checks the log lines, scrap counts, multipliers, curves, chat
 * and messages that come out. Config, game singletons, the log and the patches are static and
 * shared by all tests, so each test counts only on what it set after its own reset. A Harmony
 * postfix on SpawnScrapInLevel, added once in the static constructor, acts as another mod that
 * rewrites the amount multiplier whenever _otherModAmount is not zero. The expected numbers follow
 * from the default day, whose size is 1.6 × 1.5 = 2.4 against a reference of 1.5.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using HarmonyLib;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace SizeScaling.Tests
{
    // One test a job, through the plugin as the mod loader and the game's flow join it.
    public class JobTests
    {
        /// <summary>
        /// sqrt(2.4 / 1.5) = sqrt(1.6) ≈ 1.265, the full factor that a strength of 1 gives on the
        /// default day; the day line prints it as x1.26.
        /// </summary>
        private static readonly float M = (float)Math.Sqrt(2.4 / 1.5);   // factory 1.6 x 1.5 against ref 1.5
        /// <summary>
        /// Zero leaves the other mod's postfix idle; a test that sets it puts it back to zero in a
        /// finally, since the patch stays on for every later test.
        /// </summary>
        private static float _otherModAmount;

        /// <summary>
        /// Runs once for the class, so every day that any test plays runs this postfix after the
        /// game's SpawnScrapInLevel.
        /// </summary>
        static JobTests()
        {
            new Harmony("tests.othermod").Patch(AccessTools.Method(typeof(RoundManager), "SpawnScrapInLevel"),
                postfix: new HarmonyMethod(typeof(JobTests), nameof(OtherModPostfix)));
        }

        private static void OtherModPostfix(RoundManager __instance)
        {
            if (_otherModAmount != 0f) __instance.scrapAmountMultiplier = _otherModAmount;
        }

        /// <summary>
        /// The length multiplier the last floor was generated at, as the LethalLevelLoader prefix
        /// on RuntimeDungeon.Generate set it from GetClampedDungeonSize.
        /// </summary>
        private static float Generated => Lobby.Rm.dungeonGenerator.Generator.LengthMultiplier;

        [Fact]
        public void Load_reports_each_feature_and_writes_every_entry_read_back_clamped()
        {
            Lobby.Reset();
            // With every strength at its default 0 the plugin reports no effect, yet still lists
            // each feature it hooked and the LethalLevelLoader version it found.
            Assert.Contains("[Info   :SizeScaling] SizeScaling 1.1.1 loaded. Strengths all 0 (no effect). Size control off. Features: day reset ok, scrap ok, traps ok, power ok, spawn rate ok (1 Lerp), size control ok (LLL 1.0.0), chat ok.", Lobby.Log);
            string cfg = File.ReadAllText(Lobby.CfgPath);
            // ConfigFile.Save writes one 'key = value' line per bound entry, so this counts the
            // plugin's 28 entries.
            Assert.Equal(28, Regex.Matches(cfg, @"^\w+ = ", RegexOptions.Multiline).Count);
            Assert.Contains("[SizeControl]\n\n## Turn on the size limits below (host decides the size for everyone).\nEnabled = false\n", cfg);
            string edited = Path.Combine(Lobby.Root, "edited.cfg");
            // Two values are edited in a copy of the file; 9 lies above the range MaxSize accepts.
            File.WriteAllText(edited, cfg.Replace("ScrapCountStrength = 0", "ScrapCountStrength = 1").Replace("MaxSize = 0", "MaxSize = 9"));
            Cfg.Bind(new ConfigFile(edited));
            // Rebinding to the copy reads both edits back; MaxSize's 9 comes back as 6 through the
            // range's Clamp in the ConfigEntry setter, so 6 is the top of that range.
            Assert.Equal((1f, 6f), (Cfg.ScrapCountStrength.Value, Cfg.MaxSize.Value));
            Assert.Equal("Scaling on. Size control off.", Cfg.Summary());
        }

        [Fact]
        public void Day_scales_scrap_by_the_size_and_logs_the_daily_line()
        {
            Lobby.Reset();
            // Both days use seed 77, so SpawnScrapInLevel draws the same base count and only the
            // multiplier differs.
            int plain = Lobby.Scrap(Lobby.Play(seed: 77));
            Cfg.ScrapCountStrength.Value = 1f;
            List<string> day = Lobby.Play(seed: 77);
            // Size 2.40 is factory 1.6 × mapSizeMultiplier 1.5; against ref 1.50 the scrap factor
            // is sqrt(1.6) ≈ 1.26, and every strength left at 0 gives x1.00.
            Assert.EndsWith("SizeScaling: Assurance / Facility size 2.40 (LLL 2.40, ref 1.50) -> scrap x1.26, value x1.00, inside power x1.00, outside x1.00, traps x1.00, spawns x1.00", Lobby.DayLine(day));
            // ±1 allows for the (int) truncation of the scaled count in SpawnScrapInLevel.
            Assert.InRange(Lobby.Scrap(day), (int)(plain * M) - 1, (int)(plain * M) + 1);
        }

        [Fact]
        public void Day_multipliers_follow_the_size_basis_bias_scrap_floor_and_invalid_sizes()
        {
            Lobby.Reset();
            Cfg.ScrapCountStrength.Value = Cfg.InsidePowerStrength.Value = 1f;
            Cfg.AllowScrapReduction.Value = false;
            // Factory 0.5 gives size 0.75, half the ref: inside power at strength 1 is sqrt(0.5) ≈
            // 0.71, but scrap stays x1.00 because AllowScrapReduction is off.
            Assert.Contains("size 0.75 (LLL 0.75, ref 1.50) -> scrap x1.00, value x1.00, inside power x0.71,", Lobby.DayLine(Lobby.Play(Lobby.Level(factory: 0.5f))));
            Cfg.Basis.Value = SizeBasis.TileAdjusted;
            // TileAdjusted turns interior 1's 2.40 into a scaling size of 3.60, and sqrt(3.6 /
            // 1.5) = sqrt(2.4) ≈ 1.55.
            Assert.Contains("size 2.40 (LLL 2.40, ref 1.50, scaling size 3.60) -> scrap x1.55,", Lobby.DayLine(Lobby.Play(interior: 1)));
            Cfg.InteriorScaleBias.Value = "haunted mansion=0.5";
            // A bias of 0.5 halves the scaling size to 1.80, so scrap is sqrt(1.8 / 1.5) =
            // sqrt(1.2) ≈ 1.10.
            Assert.Contains("(LLL 2.40, ref 1.50, scaling size 1.80) -> scrap x1.10,", Lobby.DayLine(Lobby.Play(interior: 1)));
            // Factory 0 gives size 0, which the plugin treats as invalid: LLL shows n/a and every
            // multiplier is x1.00.
            Assert.EndsWith("size invalid (LLL n/a, ref 1.50) -> scrap x1.00, value x1.00, inside power x1.00, outside x1.00, traps x1.00, spawns x1.00, invalid size", Lobby.DayLine(Lobby.Play(Lobby.Level(factory: 0f))));
        }

        [Fact]
        public void Days_that_are_not_scaled()
        {
            Lobby.Reset();
            int plain = Lobby.Scrap(Lobby.Play(seed: 78));
            Cfg.ScrapCountStrength.Value = 1f;
            string Line(SelectableLevel level = null) => Lobby.DayLine(Lobby.Play(level));
            // Gordion with level id 3 gets no day line at all and keeps seed 78's base scrap
            // count.
            List<string> company = Lobby.Play(Lobby.Level(planet: "71 Gordion", id: 3), seed: 78);
            Assert.Null(Lobby.DayLine(company));
            Assert.Equal(plain, Lobby.Scrap(company));
            SelectableLevel bare = Lobby.Level();
            bare.spawnEnemiesAndScrap = false;
            // A moon with spawnEnemiesAndScrap off still gets a day line, which gives the reason
            // nothing is scaled.
            Assert.EndsWith("-> not scaled (moon has no scrap or enemies)", Line(bare));
            Lobby.Sor.isChallengeFile = true;
            // isChallengeFile blocks scaling until ApplyOnChallengeMoons is on; the flag then
            // stays set for the rest of this test.
            Assert.EndsWith("-> not scaled (challenge file)", Line());
            Cfg.ApplyOnChallengeMoons.Value = true;
            Assert.Contains("-> scrap x1.26", Line());
            // Both spellings exclude the moon, so the match ignores case and the leading number.
            foreach (string moon in new[] { "assurance", "220 ASSURANCE" })
            {
                Cfg.ExcludeMoons.Value = moon;
                Assert.EndsWith("-> not scaled (excluded moon)", Line());
            }
            Cfg.ExcludeMoons.Value = "";
            Cfg.ExcludeInteriors.Value = "facility";
            Assert.EndsWith("-> not scaled (excluded interior)", Line());
            Cfg.ExcludeInteriors.Value = "";
            Cfg.Enabled.Value = false;
            // With Enabled off there is no day line, and scrap equals the seed's base count.
            List<string> off = Lobby.Play(seed: 78);
            Assert.Null(Lobby.DayLine(off));
            Assert.Equal(plain, Lobby.Scrap(off));
            Cfg.Enabled.Value = true;
            List<string> client = null;
            // Under Client.RunAs, NetworkManager.Singleton is the client's manager, which is not
            // the server; such a day gets no day line and no scaling.
            Lobby.Client.RunAs(() => client = Lobby.Play(seed: 78));
            Assert.Null(Lobby.DayLine(client));
            Assert.Equal(plain, Lobby.Scrap(client));
        }

        [Fact]
        public void Scrap_spawn_sees_its_multipliers_times_the_days_and_gets_them_back()
        {
            Lobby.Reset();
            int plain = Lobby.Scrap(Lobby.Play(seed: 79));
            Lobby.Rm.scrapAmountMultiplier = 1.5f;
            Lobby.Rm.scrapValueMultiplier = 2f;
            Cfg.ScrapCountStrength.Value = Cfg.ScrapValueStrength.Value = 1f;
            List<string> day = Lobby.Play(seed: 79);
            // For the spawn, the plugin's factor multiplies the game's own: amount 1.5 × 1.26 and
            // value 2 × 1.26, so the count scales by 1.5 × M.
            Assert.Contains(day, l => l.EndsWith("scrap multipliers for this spawn: amount 1.5 x 1.26, value 2 x 1.26"));
            Assert.InRange(Lobby.Scrap(day), (int)(plain * 1.5f * M) - 1, (int)(plain * 1.5f * M) + 1);
            // After the day both fields hold the game's 1.5 and 2 again.
            Assert.Equal((1.5f, 2f), (Lobby.Rm.scrapAmountMultiplier, Lobby.Rm.scrapValueMultiplier));
            SelectableLevel broken = Lobby.Level();
            broken.minScrap = 9;
            broken.maxScrap = 1;
            // A min of 9 above a max of 1 makes System.Random.Next throw inside SpawnScrapInLevel;
            // the next line checks that the multipliers were still put back.
            Assert.Throws<ArgumentOutOfRangeException>(() => Lobby.Play(broken));
            Assert.Equal((1.5f, 2f), (Lobby.Rm.scrapAmountMultiplier, Lobby.Rm.scrapValueMultiplier));
            _otherModAmount = 7f;
            try { Lobby.Play(); }
            finally { _otherModAmount = 0f; }
            // The other mod's 7, written during the spawn, is kept, while the value multiplier
            // returns to 2.
            Assert.Equal((7f, 2f), (Lobby.Rm.scrapAmountMultiplier, Lobby.Rm.scrapValueMultiplier));
        }

        [Fact]
        public void Hazard_curves_are_scaled_for_the_spawn_once_each_except_excluded_then_put_back()
        {
            Lobby.Reset();
            IndoorMapHazardType spike = Lobby.Hazard("SpikeType", "SpikeRoofTrap");
            // Factory 6 gives size 9, and sqrt(9 / 1.5) ≈ 2.45 is capped at 2.00; the list holds
            // the mine's curve twice, and the spike trap shares the second hazard's curve.
            SelectableLevel Level()
            {
                SelectableLevel l = Lobby.Level(factory: 6f);
                IndoorMapHazard[] h = l.indoorMapHazards;
                var third = new IndoorMapHazard { hazardType = spike, numberToSpawn = h[1].numberToSpawn };
                l.indoorMapHazards = new[] { h[0], h[1], h[0], third };
                return l;
            }
            // Both days use seed 83, so SpawnMapObjects makes the same random draws and only the
            // curves differ.
            List<int> plain = Lobby.Hazards(Lobby.Play(Level(), seed: 83));
            Assert.True(plain[0] > 40 && plain[2] > 40, "the mine's curve is read where its tangents count");
            Cfg.TrapStrength.Value = 1f;
            // One exclusion names a type and the other names a prefab in another case; the second
            // and fourth entries, which share one curve, must come out unchanged.
            Cfg.TrapExclude.Value = "TurretType, spikerooftrap";
            SelectableLevel level = Level();
            // The curve objects from before the day, to check that the very same objects are back
            // afterwards.
            List<AnimationCurve> curves = level.indoorMapHazards.Select(h => h.numberToSpawn).ToList();
            List<int> scaled = Lobby.Hazards(Lobby.Play(level, seed: 83));
            // x2.00 (MaxMultiplier) for the mine, listed twice, values and tangents alike.
            Assert.InRange(scaled[0], 2 * plain[0] - 1, 2 * plain[0] + 1);
            // The second mine entry shares the first's curve, yet it also comes out x2 and not x4,
            // so a shared curve is scaled only once.
            Assert.InRange(scaled[2], 2 * plain[2] - 1, 2 * plain[2] + 1);
            Assert.Equal((plain[1], plain[3]), (scaled[1], scaled[3]));
            Assert.Equal(curves, level.indoorMapHazards.Select(h => h.numberToSpawn));
            level.indoorMapHazards = level.indoorMapHazards.Append(new IndoorMapHazard { hazardType = spike }).ToArray();
            // A fifth hazard with no curve makes the day throw NullReferenceException, and the
            // four curves before it are still put back.
            Assert.Throws<NullReferenceException>(() => Lobby.Play(level));
            Assert.Equal(curves, level.indoorMapHazards.Take(4).Select(h => h.numberToSpawn));
        }

        [Fact]
        public void Enemy_power_is_scaled_except_on_rush_days()
        {
            Lobby.Reset();
            Cfg.InsidePowerStrength.Value = 1f;
            Cfg.OutsidePowerStrength.Value = 0.5f;
            Lobby.Play();
            // Inside: the level's max of 10 × M ≈ 12.65 at strength 1.
            Assert.Equal(10f * M, Lobby.Rm.currentMaxInsidePower, 0.001f);
            // Outside, strength 0.5 goes halfway from 1 to M: 8 × (1 + 0.5 × 0.265) ≈ 9.06.
            Assert.Equal(8f * (1f + 0.5f * (M - 1f)), Lobby.Rm.currentMaxOutsidePower, 0.001f);
            Lobby.Rm.enemyRushDay = true;
            string line = Lobby.DayLine(Lobby.Play());
            // enemyRushDay makes RefreshEnemiesList start a rush, and the level's 10 and 8 stay
            // unscaled.
            Assert.Equal((10f, 8f), (Lobby.Rm.currentMaxInsidePower, Lobby.Rm.currentMaxOutsidePower));
            Assert.EndsWith("inside power x1.00, outside x1.00, traps x1.00, spawns x1.00, enemy rush day: power and spawns not scaled", line);
        }

        [Fact]
        public void Hourly_spawn_credit_is_scaled_except_on_rush_days_and_at_or_below_zero()
        {
            Lobby.Reset();
            List<float> plain = Lobby.Credits(Lobby.Play());
            Cfg.InsideSpawnRateStrength.Value = 1f;
            List<float> scaled = Lobby.Credits(Lobby.Play());
            // PlayDay plots three hours, so there are three credits.
            Assert.Equal(3, scaled.Count);
            // Each hour's credit is the plain one × M ≈ 1.265; 0.02 leaves room for the credit
            // being printed to two decimals.
            for (int i = 0; i < 3; i++) Assert.Equal(plain[i] * M, scaled[i], 0.02f);
            Lobby.Rm.enemyRushDay = true;
            Assert.Equal(plain, Lobby.Credits(Lobby.Play()));
            Lobby.Rm.enemyRushDay = false;
            SelectableLevel negative = Lobby.Level();
            negative.enemySpawnChanceThroughoutDay = new AnimationCurve(new Keyframe(0f, -2f));
            // A constant curve at -2 gives -2 every hour, because a credit at or below zero is
            // left unscaled.
            Assert.Equal(new[] { -2f, -2f, -2f }, Lobby.Credits(Lobby.Play(negative)));
        }

        [Fact]
        public void Size_control_limits_the_generated_size_through_LethalLevelLoader()
        {
            Lobby.Reset();
            Cfg.SizeControlEnabled.Value = true;
            Cfg.MaxSize.Value = 2f;
            float Size(SelectableLevel level = null, int interior = 0) { Lobby.Play(level, interior); return Generated; }
            List<string> day = Lobby.Play();
            // A max of 2 caps 2.40 to 2.00, and the day line then reports 2.00 as the size with
            // LLL's 2.40 beside it.
            Assert.Contains(day, l => l.EndsWith("SizeScaling: size control on Assurance / Facility: LLL 2.40 -> 2.00"));
            Assert.Equal(2f, Generated);
            Assert.Contains("size 2.00 (LLL 2.40, ref 1.50)", Lobby.DayLine(day));
            Cfg.Softness.Value = 0.5f;
            // Softness 0.5 keeps half of the excess over the cap: 2 + 0.5 × (2.4 − 2) = 2.2.
            Assert.Equal(2.2f, Size(), 0.001f);
            Cfg.PerInterior.Value = "Facility=-,-,1.8,-";
            // Facility's own max of 1.8 is the third field, and '-' keeps the global value: 1.8 +
            // 0.5 × (2.4 − 1.8) = 2.1.
            Assert.Equal(2.1f, Size(), 0.001f);
            // Interior 1 is not Facility, so the global max of 2 gives 2.2 again.
            Assert.Equal(2.2f, Size(interior: 1), 0.001f);
            Cfg.PerInterior.Value = "";
            Cfg.Softness.Value = 0f;
            Cfg.MinSize.Value = 1f;
            // With softness back at 0, a min of 1 lifts factory 0.5's 0.75 up to 1.
            Assert.Equal(1f, Size(Lobby.Level(factory: 0.5f)));
            Cfg.MapSizeMultiplierOverride.Value = 1f;
            // With override 1 the size is 1.6 × 1 = 1.6, under the cap of 2.
            Assert.Equal(1.6f, Size(), 0.001f);
            Cfg.MapSizeMultiplierOverride.Value = 0f;
            Cfg.MinSize.Value = 3f;
            int from = Lobby.Log.Count;
            // A min of 3 above the max of 2 is dropped, so 2.4 still caps to 2 and 0.75 stays as
            // it is, and the warning comes only once over both days.
            Assert.Equal(2f, Size());
            Assert.Equal(0.75f, Size(Lobby.Level(factory: 0.5f)));
            Assert.Single(Lobby.Log.Skip(from), l => l.Contains("min size 3.00 is above max size 2.00; min ignored"));
        }

        [Fact]
        public void Chat_line_once_a_day_on_the_host_when_something_changed()
        {
            Lobby.Reset();
            Lobby.Hud.ChatMessageHistory.Clear();
            Lobby.Play();
            // All strengths are 0 and size control is off, so nothing changed and no chat line
            // appears.
            Assert.Empty(Lobby.Hud.ChatMessageHistory);
            Cfg.ScrapCountStrength.Value = 1f;
            Cfg.SizeControlEnabled.Value = true;
            Cfg.MaxSize.Value = 2f;
            // OnShipLandedMiscEvents runs twice on this day, once from PlayDay and once here, and
            // the client's day after it adds nothing.
            Lobby.Play(whileLanded: () => Lobby.Sor.OnShipLandedMiscEvents());
            Lobby.Client.RunAs(() => Lobby.Play());
            // A single line in all: the size is capped from 2.40 to 2.00, and scrap is sqrt(2 /
            // 1.5) ≈ 1.15.
            Assert.Equal(new[] { "<color=#8fd3ff>Big interior (2.00, capped from 2.40): scrap x1.15.</color>" }, Lobby.Hud.ChatMessageHistory);
        }

        [Fact]
        public void Client_gets_the_hosts_day_and_keeps_it_through_bad_messages()
        {
            Lobby.Reset();
            Cfg.ScrapCountStrength.Value = 1f;
            List<string> day = Lobby.Play(whileLanded: () =>
            {
                // While the ship is landed, the host's ScalingState already matches Day's moon,
                // interior, size and scrap factor.
                Assert.Equal((Day.Moon, Day.Interior, Day.Size, Day.MScrap), (ScalingState.Planet, ScalingState.Interior, ScalingState.Size, ScalingState.ScrapCount));
                int serial = ScalingState.Serial;
                // The bad day info sent to the client: an unknown version 2, one sent by the
                // client itself, a scrap factor of 500, and three messages cut off after the
                // version byte.
                Send(Lobby.Host, 2, 1f);
                Send(Lobby.Client, 1, 1f);
                Send(Lobby.Host, 1, 500f);
                for (int i = 0; i < 3; i++) Send(Lobby.Host, 1, 1f, whole: false);
                // None of them changes the state: the serial is the same, the state is still valid
                // and the scrap factor is unchanged.
                Assert.Equal((serial, true, Day.MScrap), (ScalingState.Serial, ScalingState.Valid, ScalingState.ScrapCount));
            });
            Assert.Contains(day, l => l.EndsWith("SizeScaling: host's day info received: Assurance / Facility size 2.40 (multipliers active)"));
            // Only the three cut-off messages count as malformed; the other bad ones are turned
            // away without that warning.
            Assert.Equal(3, day.Count(l => l.Contains("dropped a malformed day info message")));
        }

        // A day info message to the client: version, then the fields in the host's order.
        private static void Send(NetworkManager from, byte version, float scrap, bool whole = true)
        {
            // The writer starts at 256 bytes and may grow to 2048; the using disposes it only
            // after SendNamedMessage, which here runs the handler before it returns.
            using (var w = new FastBufferWriter(256, Allocator.Temp, 2048))
            {
                bool valid = true;
                int level = 1;
                w.WriteValueSafe(in version);
                if (whole)
                {
                    w.WriteValueSafe(in valid);
                    w.WriteValueSafe(in level);
                    foreach (string s in new[] { "Vow", "Facility", "" }) w.WriteValueSafe(s);
                    // After the version come the valid flag, the level int, three strings, then
                    // nine floats with the scrap factor fourth.
                    foreach (float f in new[] { 2f, 2f, 1.5f, scrap, 1f, 1f, 1f, 1f, 1f }) w.WriteValueSafe(in f);
                }
                from.CustomMessagingManager.SendNamedMessage(Net.StateMsg, Lobby.Client.LocalClientId, w);
            }
        }

        [Fact]
        public void Real_size_measures_the_dungeon_and_keeps_one_footprint_line_a_day()
        {
            Lobby.Reset();
            string file = Path.Combine(Lobby.Root, "SizeScaling", "footprints.txt");
            // Seed 9001 comes twice, and the repeated day must still leave exactly one line for
            // its seed.
            foreach (int seed in new[] { 9001, 9002, 9003, 9004, 9005, 9001 })
            {
                string chip = null;
                Lobby.Play(seed: seed, whileLanded: () =>
                {
                    Lobby.Frames();
                    List<DunGen.Tile> tiles = Lobby.Rm.dungeonGenerator.Generator.CurrentDungeon.AllTiles;
                    // Rooms and Area must match the generated dungeon: its tile count and the sum
                    // of x × z over the tile bounds, summed in double and then cast.
                    Assert.Equal(tiles.Count, RealSize.Rooms);
                    Assert.Equal((float)tiles.Sum(t => (double)t.Bounds.size.x * t.Bounds.size.z), RealSize.Area);
                    chip = RealSize.Describe(2.4f);
                });
                // Skip(1) drops the file's first line; each remaining line starts with the seed, 1
                // and the interior name.
                string[] days = File.ReadAllLines(file).Skip(1).ToArray();
                Assert.Single(days, l => l.StartsWith(seed + "\t1\tFacility\t"));
                // The size word (Small to Huge) appears only once at least five days are on file;
                // before that the chip has just the room count and the area in m², with an
                // optional k.
                Assert.Matches((days.Length >= 5 ? "^(Small|Normal|Large|Huge) " : "^") + @"\(\d+ rooms, [\d.,]+k? m²\)$", chip);
            }
        }

        [Fact]
        public void Ship_leaving_clears_the_day()
        {
            Lobby.Reset();
            Cfg.TrapStrength.Value = 1f;
            SelectableLevel level = Lobby.Level();
            AnimationCurve mine = level.indoorMapHazards[0].numberToSpawn;
            bool landed = false;
            // After Lobby.Frames, while the ship is landed, both states are valid.
            Lobby.Play(level, whileLanded: () => { Lobby.Frames(); landed = ScalingState.Valid && RealSize.Valid; });
            Assert.True(landed);
            // ShipLeave clears both states, and the mine's hazard keeps the very curve object it
            // had before the day.
            Assert.False(ScalingState.Valid || RealSize.Valid);
            Assert.Same(mine, level.indoorMapHazards[0].numberToSpawn);
        }

        [Fact]
        public void Bad_list_entries_and_names_unknown_to_LethalLevelLoader_warn_once_each()
        {
            Lobby.Reset();
            Cfg.SizeControlEnabled.Value = true;
            // Each bad item warns only once over two days; 'abc' is not a mult, so Facility falls
            // back to the global one, but its max of 2 still caps 2.40 to 2.00.
            Cfg.PerInterior.Value = "Facility=abc,-,2,-; broken; Nowhere=0.9";
            Cfg.InteriorScaleBias.Value = "Facility=x; Elsewhere=1.2";
            Cfg.ExcludeMoons.Value = "Atlantis";
            int from = Lobby.Log.Count;
            Lobby.Play();
            Lobby.Play();
            Assert.Equal(2f, Generated);
            var expected = new[]
            {
                "PerInterior: 'Facility=abc,-,2,-': mult 'abc' isn't a number; using the global value",
                "PerInterior: 'broken' has no '='",
                "PerInterior: unknown interior 'Nowhere' (check the DungeonName in the daily log line)",
                "InteriorScaleBias: 'Facility=x' needs a positive number after '='",
                "InteriorScaleBias: unknown interior 'Elsewhere'",
                "ExcludeMoons: unknown moon 'Atlantis'"
            };
            // Both sides are sorted, so the warnings may come in any order; only Warning lines are
            // compared.
            Assert.Equal(expected.Select(w => "[Warning:SizeScaling] SizeScaling: " + w).OrderBy(w => w),
                Lobby.Log.Skip(from).Where(l => l.StartsWith("[Warning")).OrderBy(w => w));
        }
    }
}
