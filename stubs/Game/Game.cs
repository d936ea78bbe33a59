// Stand-in for the game's own classes and its flow for a day: load the level (floor, scrap,
// hazards, enemies), land, plot the hours' enemies, leave. Not the game: no players, items or
// enemies, only the numbers that a day's spawns are made from, printed as the game would log them.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using DunGen;
using DunGen.Graph;
using Unity.Netcode;
using UnityEngine;

public class SelectableLevel : ScriptableObject
{
    public int levelID;
    public string PlanetName = "";
    public bool spawnEnemiesAndScrap = true;
    public float factorySizeMultiplier = 1f;
    public IndoorMapHazard[] indoorMapHazards = new IndoorMapHazard[0];
    public int minScrap, maxScrap;
    public int maxEnemyPowerCount, maxOutsideEnemyPowerCount;
    public AnimationCurve enemySpawnChanceThroughoutDay = new AnimationCurve();
}

public class IndoorMapHazardType : ScriptableObject
{
    public GameObject prefabToSpawn;
}

public class IndoorMapHazard
{
    public IndoorMapHazardType hazardType;
    public AnimationCurve numberToSpawn;
}

public class IndoorMapType
{
    public DungeonFlow dungeonFlow;
    public float MapTileSize = 1f;
}

public class HUDManager : NetworkBehaviour
{
    public static HUDManager Instance { get; private set; }
    public List<string> ChatMessageHistory = new List<string>();

    private void Awake() { Instance = this; }

    /// <summary>
    /// Only the text is used: the sender arguments and dontRepeat are ignored, and the text is kept
    /// and logged but never shown, unlike the game, which puts it in the chat box.
    /// </summary>
    public void AddChatMessage(string chatMessage, string nameOfUserWhoTyped = "", int playerWhoSent = -1, bool dontRepeat = false)
    {
        ChatMessageHistory.Add(chatMessage);
        Debug.Log("[chat] " + chatMessage);
    }
}

public class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance { get; private set; }
    public SelectableLevel currentLevel;
    public IndoorMapType[] dungeonFlowTypes = new IndoorMapType[0];
    public int currentDungeonType;
    public RuntimeDungeon dungeonGenerator;
    public float mapSizeMultiplier = 1.5f;
    public float scrapAmountMultiplier = 1f;
    public float scrapValueMultiplier = 1f;
    public float currentMaxInsidePower;
    public float currentMaxOutsidePower;
    // Set by the host's part: the next RefreshEnemiesList starts an enemy rush.
    public bool enemyRushDay;
    private int enemyRushIndex = -1;
    private int currentHour;

    private void Awake()
    {
        Instance = this;
        dungeonGenerator = new GameObject("DungeonGenerator").AddComponent<RuntimeDungeon>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadNewLevel(int randomSeed, SelectableLevel newLevel)
    {
        // All of loading runs at once inside this call, unlike the game, which spreads it over a
        // coroutine across frames, so nothing here waits between the floor, scrap, hazards and
        // enemies.
        currentLevel = newLevel;
        StartOfRound.Instance.randomMapSeed = randomSeed;
        currentHour = 0;
        GenerateNewFloor();
        SpawnScrapInLevel();
        SpawnMapObjects();
        RefreshEnemiesList();
    }

    public void GenerateNewFloor()
    {
        DungeonGenerator g = dungeonGenerator.Generator;
        g.LengthMultiplier = currentLevel.factorySizeMultiplier * mapSizeMultiplier;
        g.Seed = StartOfRound.Instance.randomMapSeed;
        dungeonGenerator.Generate();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnScrapInLevel()
    {
        var random = new System.Random(StartOfRound.Instance.randomMapSeed);
        int count = (int)(random.Next(currentLevel.minScrap, currentLevel.maxScrap) * scrapAmountMultiplier);
        int total = 0;
        for (int i = 0; i < count; i++) total += (int)(random.Next(10, 100) * scrapValueMultiplier);
        Debug.Log("Scrap: " + count + " items, total value " + total);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnMapObjects()
    {
        var random = new System.Random(StartOfRound.Instance.randomMapSeed + 1);
        foreach (IndoorMapHazard h in currentLevel.indoorMapHazards)
            Debug.Log("Hazard " + h.hazardType.prefabToSpawn.name + ": " + (int)h.numberToSpawn.Evaluate((float)random.NextDouble()));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RefreshEnemiesList()
    {
        enemyRushIndex = enemyRushDay ? 0 : -1;
        currentMaxInsidePower = currentLevel.maxEnemyPowerCount;
        currentMaxOutsidePower = currentLevel.maxOutsideEnemyPowerCount;
        Debug.Log("Max enemy power: inside " + currentMaxInsidePower + ", outside " + currentMaxOutsidePower);
    }

    // The hour's inside spawn credit: the level's spawn curve averaged over the hour.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlotOutEnemiesForNextHour()
    {
        AnimationCurve c = currentLevel.enemySpawnChanceThroughoutDay;
        float credit = Mathf.Lerp(c.Evaluate(currentHour / 10f), c.Evaluate((currentHour + 1) / 10f), 0.5f);
        currentHour++;
        Debug.Log("Hour " + currentHour + ": inside spawn credit " + credit.ToString("0.00", CultureInfo.InvariantCulture));
    }
}

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance { get; private set; }
    public SelectableLevel[] levels = new SelectableLevel[0];
    public int randomMapSeed;
    public bool isChallengeFile;
    public bool inShipPhase = true;
    public bool shipHasLanded;

    private void Awake() { Instance = this; }

    // One day: the level loads, the ship lands, whileLanded runs (the frames on the moon), three
    // hours of enemies are plotted, the ship leaves.
    public void PlayDay(int seed, SelectableLevel level, Action whileLanded = null)
    {
        RoundManager.Instance.LoadNewLevel(seed, level);
        inShipPhase = false;
        shipHasLanded = true;
        OnShipLandedMiscEvents();
        whileLanded?.Invoke();
        for (int i = 0; i < 3; i++) RoundManager.Instance.PlotOutEnemiesForNextHour();
        ShipLeave();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnShipLandedMiscEvents() { Debug.Log("Landed on " + RoundManager.Instance.currentLevel.PlanetName); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShipLeave()
    {
        inShipPhase = true;
        shipHasLanded = false;
        Debug.Log("Ship left");
    }
}
