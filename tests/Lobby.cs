/*
 * Builds one shared game session for the tests and gives helpers to drive it and read its log. The
 * static constructor hooks the log listener first, points BepInEx at a temporary root, starts a
 * host and a client, and loads both plugin assemblies. It then creates the round objects, fills in
 * interiors and levels, and runs one pair of frames. Tests call Reset to restore settings, Play to
 * run a day, and the regex helpers to pull numbers out of that day's lines. All of this state is
 * static and shared, which is why the assembly turns off parallel test runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using DunGen.Graph;
using SizeScaling;
using Unity.Netcode;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SizeScaling.Tests
{
    // The game as the mod loader starts it, once per process: a lobby with a host and a client,
    // LethalLevelLoader and the plugin loaded, two interiors and a few moons.
    internal static class Lobby
    {
        /// <summary>
        /// Every line written to any ManualLogSource, in order. Nothing here removes from it, so
        /// Play can take a day's lines by count alone.
        /// </summary>
        internal static readonly List<string> Log = new List<string>();
        internal static readonly string Root = Directory.CreateTempSubdirectory("sizescaling").FullName;
        internal static readonly NetworkManager Host = new NetworkManager(), Client = new NetworkManager();
        internal static readonly StartOfRound Sor;
        internal static readonly RoundManager Rm;
        internal static readonly HUDManager Hud;
        /// <summary>
        /// These are created in field initializers, which run before the static constructor body,
        /// so every Level built there can already point its hazards at these two types.
        /// </summary>
        internal static readonly IndoorMapHazardType Mine = Hazard("MineType", "Landmine"), Turret = Hazard("TurretType", "TurretContainer");
        /// <summary>
        /// Counter for default seeds. Play pre-increments it, so the first day without a seed uses
        /// 5001 and each later one gets a new value.
        /// </summary>
        private static int _seed = 5000;

        static Lobby()
        {
            // Subscribed first so that lines logged while the plugins load are captured too.
            ManualLogSource.LineWritten += Log.Add;
            Paths.BepInExRootPath = Root;
            Host.StartHost();
            Client.StartClient(Host);
            Chainloader.Load(new[] { typeof(Plugin).Assembly, typeof(LethalLevelLoader.Plugin).Assembly });
            Sor = new GameObject("StartOfRound").AddComponent<StartOfRound>();
            Rm = new GameObject("RoundManager").AddComponent<RoundManager>();
            Hud = new GameObject("HUDManager").AddComponent<HUDManager>();
            Rm.dungeonFlowTypes = new[] { Interior("Facility", 1f), Interior("Haunted Mansion", 1.5f) };
            Sor.levels = new[] { Level(planet: "41 Experimentation"), Level(), Level(planet: "71 Gordion") };
            Frames();
        }

        /// <summary>
        /// The plugin's own config file under the temporary root, kept apart from the test.cfg that
        /// Reset binds.
        /// </summary>
        internal static string CfgPath => Path.Combine(Root, "config", Plugin.Guid + ".cfg");

        // Every entry back to its default, and the game's own settings back to a plain day.
        internal static void Reset()
        {
            // Deleting the file first keeps values saved by an earlier test from being read back;
            // File.Delete raises no error when the file is absent.
            string path = Path.Combine(Root, "test.cfg");
            File.Delete(path);
            Cfg.Bind(new ConfigFile(path));
            Rm.scrapAmountMultiplier = Rm.scrapValueMultiplier = 1f;
            Rm.enemyRushDay = Sor.isChallengeFile = false;
        }

        internal static IndoorMapHazardType Hazard(string type, string prefab)
            => new IndoorMapHazardType { name = type, prefabToSpawn = new GameObject(prefab) };

        private static IndoorMapType Interior(string name, float tile)
            => new IndoorMapType { dungeonFlow = new DungeonFlow { name = name }, MapTileSize = tile };

        internal static SelectableLevel Level(float factory = 1.6f, string planet = "220 Assurance", int id = 1)
            => new SelectableLevel
            {
                levelID = id, PlanetName = planet, factorySizeMultiplier = factory, minScrap = 40, maxScrap = 60,
                maxEnemyPowerCount = 10, maxOutsideEnemyPowerCount = 8,
                enemySpawnChanceThroughoutDay = new AnimationCurve(new Keyframe(0f, 20f), new Keyframe(1f, 80f)),
                indoorMapHazards = new[]
                {
                    new IndoorMapHazard { hazardType = Mine, numberToSpawn = new AnimationCurve(new Keyframe(0f, 10f, 0f, 400f), new Keyframe(1f, 10f, -400f, 0f)) },
                    new IndoorMapHazard { hazardType = Turret, numberToSpawn = new AnimationCurve(new Keyframe(0f, 30f), new Keyframe(1f, 30f)) }
                }
            };

        // A host frame and a client frame, half a second each.
        internal static void Frames()
        {
            MonoBehaviour.RunFrame(0.5f);
            Client.RunAs(() => MonoBehaviour.RunFrame(0.5f));
        }

        // Plays a day through the game's flow and returns what was logged meanwhile.
        internal static List<string> Play(SelectableLevel level = null, int interior = 0, int seed = 0, Action whileLanded = null)
        {
            // Remembers where the log stood, so only lines written during this day are returned.
            int from = Log.Count;
            Rm.currentDungeonType = interior;
            // A seed of 0 means the next counter value is used, so days without a seed never share
            // one.
            Sor.PlayDay(seed != 0 ? seed : ++_seed, level ?? Level(), whileLanded ?? Frames);
            return Log.Skip(from).ToList();
        }

        /// <summary>
        /// SingleOrDefault gives null when no line matches but throws if more than one does.
        /// </summary>
        internal static string DayLine(List<string> lines) => lines.SingleOrDefault(l => Regex.IsMatch(l, @"\] SizeScaling: \S+ / .* size .* -> "));

        /// <summary>
        /// Throws unless exactly one line carries a scrap count.
        /// </summary>
        internal static int Scrap(List<string> lines) => int.Parse(lines.Select(l => Regex.Match(l, @"Scrap: (\d+) items")).Single(m => m.Success).Groups[1].Value);

        internal static List<int> Hazards(List<string> lines) => lines.Select(l => Regex.Match(l, @"Hazard \w+: (-?\d+)")).Where(m => m.Success).Select(m => int.Parse(m.Groups[1].Value)).ToList();

        /// <summary>
        /// Parsed with the invariant culture so a decimal point reads the same under any machine
        /// locale.
        /// </summary>
        internal static List<float> Credits(List<string> lines) => lines.Select(l => Regex.Match(l, @"spawn credit (-?[\d.]+)")).Where(m => m.Success).Select(m => float.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture)).ToList();
    }
}
