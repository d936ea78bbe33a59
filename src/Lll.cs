using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace SizeScaling
{
    // LethalLevelLoader, read by reflection only. Nothing of theirs is referenced at compile
    // time and the plugin still works without the mod (the size row just shows n/a).
    internal static class Lll
    {
        internal static bool Present;
        internal static string Version = "";
        internal static MethodInfo ClampedSizeMethod;

        static PropertyInfo _curFlow, _curLevel, _dungeonName, _mapTileSize, _numberless, _allFlows, _allLevels;

        internal static void Init()
        {
            try
            {
                Type loader = QuietTypes.Find("LethalLevelLoader.DungeonLoader");
                Type manager = QuietTypes.Find("LethalLevelLoader.DungeonManager");
                Type lvlManager = QuietTypes.Find("LethalLevelLoader.LevelManager");
                Type extFlow = QuietTypes.Find("LethalLevelLoader.ExtendedDungeonFlow");
                Type extLevel = QuietTypes.Find("LethalLevelLoader.ExtendedLevel");
                Type patched = QuietTypes.Find("LethalLevelLoader.PatchedContent");
                // Counted as present only when both the loader and the manager types exist.
                Present = loader != null && manager != null;
                if (loader != null)
                {
                    // Only a parameterless static float overload is accepted, matching
                    // ClampedSizePostfix's `ref float __result`.
                    MethodInfo m = AccessTools.Method(loader, "GetClampedDungeonSize", Type.EmptyTypes);
                    if (m != null && m.IsStatic && m.ReturnType == typeof(float))
                        ClampedSizeMethod = m;
                }
                if (manager != null) _curFlow = AccessTools.Property(manager, "CurrentExtendedDungeonFlow");
                if (lvlManager != null) _curLevel = AccessTools.Property(lvlManager, "CurrentExtendedLevel");
                if (extFlow != null) { _dungeonName = AccessTools.Property(extFlow, "DungeonName"); _mapTileSize = AccessTools.Property(extFlow, "MapTileSize"); }
                if (extLevel != null) _numberless = AccessTools.Property(extLevel, "NumberlessPlanetName");
                if (patched != null) { _allFlows = AccessTools.Property(patched, "ExtendedDungeonFlows"); _allLevels = AccessTools.Property(patched, "ExtendedLevels"); }
                Type plugin = QuietTypes.Find("LethalLevelLoader.Plugin");
                FieldInfo fv = plugin != null ? AccessTools.Field(plugin, "ModVersion") : null;
                if (fv != null && fv.IsStatic)
                    Version = fv.GetValue(null) as string ?? "";
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("LethalLevelLoader lookup failed: " + e.Message);
            }
        }

        /// <summary>
        /// Returns null for a missing property or a getter that throws. Static properties are read
        /// with a null target.
        /// </summary>
        static object Get(PropertyInfo p, object target)
        {
            if (p == null) return null;
            try { return p.GetValue(target, null); }
            catch { return null; }
        }

        // false for null references and for destroyed Unity objects
        static bool Alive(object o)
        {
            UnityEngine.Object uo = o as UnityEngine.Object;
            // Unity's bool conversion is false for destroyed objects whose reference is still
            // non-null; the reference is compared as object, since Unity's == calls them null.
            if ((object)uo != null) return (bool)uo;
            return o != null;
        }

        // The flow's name as LethalLevelLoader sees it at landing (used for matching).
        internal static string CurrentDungeonName()
        {
            object flow = Get(_curFlow, null);
            if (!Alive(flow)) return null;
            string n = Get(_dungeonName, flow) as string;
            return string.IsNullOrEmpty(n) ? null : n;
        }

        // The selected flow's mapTileSize, or null when it is missing or not a valid size.
        internal static float? CurrentMapTileSize()
        {
            object flow = Get(_curFlow, null);
            if (!Alive(flow)) return null;
            object v = Get(_mapTileSize, flow);
            // Only a boxed float that is a valid size is returned. Any other type or value gives
            // null.
            if (v is float) { float f = (float)v; if (SizeMath.IsValidSize(f)) return f; }
            return null;
        }

        // The planet name as LethalLevelLoader sees it at landing (NumberlessPlanetName).
        internal static string CurrentPlanetName()
        {
            object lvl = Get(_curLevel, null);
            if (!Alive(lvl)) return null;
            string p = Get(_numberless, lvl) as string;
            return string.IsNullOrEmpty(p) ? null : p;
        }

        internal static List<string> AllDungeonNames()
        {
            return Names(_allFlows, _dungeonName);
        }

        internal static List<string> AllPlanetNames()
        {
            return Names(_allLevels, _numberless);
        }

        /// <summary>
        /// Skips dead entries and empty names. The result is empty when LLL or either property is
        /// missing. Duplicate names are kept.
        /// </summary>
        static List<string> Names(PropertyInfo listProp, PropertyInfo nameProp)
        {
            var r = new List<string>();
            IEnumerable items = Get(listProp, null) as IEnumerable;
            if (items == null || nameProp == null) return r;
            foreach (object item in items)
            {
                if (!Alive(item)) continue;
                string n = Get(nameProp, item) as string;
                if (!string.IsNullOrEmpty(n)) r.Add(n);
            }
            return r;
        }
    }
}
