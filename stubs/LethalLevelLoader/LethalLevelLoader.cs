// Stand-in for the LethalLevelLoader mod: wrappers of the game's interiors and moons, and the
// dungeon size that the floor is generated at. Not the mod: no content loading, no size ranges.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using DunGen;
using HarmonyLib;

namespace LethalLevelLoader
{
    [BepInPlugin("imabatby.lethallevelloader", "LethalLevelLoader", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        public static string ModVersion = "1.0.0";

        private void Awake()
        {
            new Harmony("imabatby.lethallevelloader").Patch(AccessTools.Method(typeof(RuntimeDungeon), "Generate"),
                prefix: new HarmonyMethod(typeof(Plugin), nameof(GeneratePrefix)));
        }

        // The floor is generated at the size this mod decides.
        private static void GeneratePrefix(RuntimeDungeon __instance)
        {
            __instance.Generator.LengthMultiplier = DungeonLoader.GetClampedDungeonSize();
        }
    }

    public static class DungeonLoader
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static float GetClampedDungeonSize()
        {
            RoundManager rm = RoundManager.Instance;
            return rm.currentLevel.factorySizeMultiplier * rm.mapSizeMultiplier;
        }
    }

    public class ExtendedDungeonFlow
    {
        private readonly IndoorMapType _type;

        internal ExtendedDungeonFlow(IndoorMapType type) { _type = type; }

        public string DungeonName => _type.dungeonFlow.name;
        public float MapTileSize => _type.MapTileSize;
    }

    public class ExtendedLevel
    {
        private readonly SelectableLevel _level;

        internal ExtendedLevel(SelectableLevel level) { _level = level; }

        public string NumberlessPlanetName => _level.PlanetName.TrimStart("0123456789".ToCharArray()).Trim();
    }

    public static class DungeonManager
    {
        /// <summary>
        /// Each read builds a new wrapper, as do PatchedContent's lists, so two reads never give
        /// the same object, unlike the mod, which hands out the instances it registered.
        /// </summary>
        public static ExtendedDungeonFlow CurrentExtendedDungeonFlow
            => new ExtendedDungeonFlow(RoundManager.Instance.dungeonFlowTypes[RoundManager.Instance.currentDungeonType]);
    }

    public static class LevelManager
    {
        public static ExtendedLevel CurrentExtendedLevel => new ExtendedLevel(RoundManager.Instance.currentLevel);
    }

    public static class PatchedContent
    {
        public static List<ExtendedDungeonFlow> ExtendedDungeonFlows
            => RoundManager.Instance.dungeonFlowTypes.Select(t => new ExtendedDungeonFlow(t)).ToList();

        public static List<ExtendedLevel> ExtendedLevels
            => StartOfRound.Instance.levels.Select(l => new ExtendedLevel(l)).ToList();
    }
}
