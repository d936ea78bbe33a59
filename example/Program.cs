// The host's part and no more: sets the mod loader's root, starts a lobby with a host and one
// client, loads the plugins as the mod loader does, gives the stand-in game its moons and
// interiors, and plays the days of a DAYS file through the stand-in game's flow.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using DunGen.Graph;
using Unity.Netcode;
using UnityEngine;

if (args.Length < 2)
{
    Console.Error.WriteLine("usage: dotnet run --project example -- ROOT DAYS [--no-lll]");
    return 2;
}
CultureInfo inv = CultureInfo.InvariantCulture;
List<string[]> days = File.ReadAllLines(args[1]).Where(l => l.Trim().Length > 0 && !l.StartsWith("#"))
    .Select(l => l.Split(';')).ToList();

Paths.BepInExRootPath = Directory.CreateDirectory(args[0]).FullName;
var host = new NetworkManager();
host.StartHost();
var client = new NetworkManager();
client.StartClient(host);

string[] plugins = args.Contains("--no-lll") ? new[] { "SizeScaling" } : new[] { "SizeScaling", "LethalLevelLoader" };
Chainloader.Load(plugins.Select(n => Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, n + ".dll"))));

StartOfRound sor = new GameObject("StartOfRound").AddComponent<StartOfRound>();
RoundManager rm = new GameObject("RoundManager").AddComponent<RoundManager>();
new GameObject("HUDManager").AddComponent<HUDManager>();

// Each interior becomes one of the round's map types; each day line its own level.
List<string> interiors = days.Select(d => d[2]).Distinct().ToList();
rm.dungeonFlowTypes = interiors.Select(n => new IndoorMapType
{
    dungeonFlow = new DungeonFlow { name = n },
    MapTileSize = float.Parse(days.First(d => d[2] == n)[4], inv)
}).ToArray();
var mine = new IndoorMapHazardType { name = "Landmine", prefabToSpawn = new GameObject("Landmine") };
var turret = new IndoorMapHazardType { name = "TurretContainer", prefabToSpawn = new GameObject("TurretContainer") };
sor.levels = days.Select(d => new SelectableLevel
{
    levelID = int.Parse(d[0], inv),
    PlanetName = d[1],
    factorySizeMultiplier = float.Parse(d[3], inv),
    spawnEnemiesAndScrap = !d[6].Contains("nospawns"),
    minScrap = 10,
    maxScrap = 20,
    maxEnemyPowerCount = 10,
    maxOutsideEnemyPowerCount = 8,
    enemySpawnChanceThroughoutDay = new AnimationCurve(new Keyframe(0f, 2f), new Keyframe(1f, 8f)),
    indoorMapHazards = new[]
    {
        new IndoorMapHazard { hazardType = mine, numberToSpawn = new AnimationCurve(new Keyframe(0f, 2f), new Keyframe(1f, 10f)) },
        new IndoorMapHazard { hazardType = turret, numberToSpawn = new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(1f, 5f)) }
    }
}).ToArray();

// One second: a host frame, then a client frame with the client's manager as the singleton.
void Frames(int seconds)
{
    for (int i = 0; i < seconds; i++)
    {
        MonoBehaviour.RunFrame(0.5f);
        client.RunAs(() => MonoBehaviour.RunFrame(0.5f));
    }
}

Frames(1);
for (int i = 0; i < days.Count; i++)
{
    string[] d = days[i];
    Console.WriteLine("--- day " + (i + 1) + ": " + d[1] + " / " + d[2] + (d[6].Length > 0 ? " (" + d[6] + ")" : ""));
    sor.isChallengeFile = d[6].Contains("challenge");
    rm.enemyRushDay = d[6].Contains("rush");
    rm.currentDungeonType = interiors.IndexOf(d[2]);
    sor.PlayDay(int.Parse(d[5], inv), sor.levels[i], () => Frames(3));
}
return 0;
