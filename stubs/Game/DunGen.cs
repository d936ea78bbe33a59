// Stand-in for the DunGen dungeon generator: a seeded generator whose room count follows
// LengthMultiplier. Not DunGen: rooms are boxes with a footprint and no layout.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace DunGen.Graph
{
    public class DungeonFlow : ScriptableObject { }
}

namespace DunGen
{
    public enum GenerationStatus { NotStarted, Complete }

    public class Tile : UnityEngine.Object
    {
        public Bounds Bounds;
    }

    public class Dungeon : UnityEngine.Object
    {
        public readonly List<Tile> AllTiles = new List<Tile>();
    }

    public class DungeonGenerator
    {
        public float LengthMultiplier = 1f;
        public int Seed;
        public GenerationStatus Status;
        public Dungeon CurrentDungeon;

        // About 30 rooms per unit of LengthMultiplier, each 8 to 32 m a side, all from the seed.
        public void Generate()
        {
            var random = new System.Random(Seed);
            var dungeon = new Dungeon();
            int rooms = Math.Max(1, (int)Math.Round(LengthMultiplier * 30f * (0.8 + 0.4 * random.NextDouble())));
            for (int i = 0; i < rooms; i++)
            {
                var size = new Vector3(8f + 24f * (float)random.NextDouble(), 6f, 8f + 24f * (float)random.NextDouble());
                dungeon.AllTiles.Add(new Tile { Bounds = new Bounds(new Vector3(), size) });
            }
            CurrentDungeon = dungeon;
            Status = GenerationStatus.Complete;
        }
    }

    public class RuntimeDungeon : MonoBehaviour
    {
        public DungeonGenerator Generator = new DungeonGenerator();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Generate() { Generator.Generate(); }
    }
}
