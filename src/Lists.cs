/*
 * Caches the parsed forms of the configuration's name lists, bias map and per-interior rules. Each
 * property compares the current config string with the text it last parsed and reparses only when
 * the string changed, so the frequent reads stay cheap. Parse issues and unknown names go through
 * WarnOnce, which logs each distinct message once per session. ValidateNames checks the configured
 * names against the dungeon and planet names that Lll reports, and routes any exception to
 * Guard.Fail.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;

namespace SizeScaling
{
    internal static class Lists
    {
        /// <summary>
        /// Last raw text parsed for each setting. These start as null, so the first read parses
        /// even an empty string, because "" never equals null.
        /// </summary>
        private static string _moonsText;
        private static string _interiorsText;
        private static string _biasText;
        private static string _rulesText;
        private static string _trapText;
        /// <summary>
        /// Replaced wholesale on each reparse; the initial empty collections are returned only
        /// until the first read.
        /// </summary>
        private static HashSet<string> _moons = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static HashSet<string> _interiors = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static HashSet<string> _traps = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static Dictionary<string, float> _bias = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
        private static Dictionary<string, InteriorRule> _rules = new Dictionary<string, InteriorRule>(StringComparer.OrdinalIgnoreCase);

        // One warning per distinct text - the lists are re-read many times a day.
        private static readonly HashSet<string> Warned = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// A null config value is treated as an empty string before comparison.
        /// </summary>
        internal static HashSet<string> ExcludeMoons { get { string t = Cfg.ExcludeMoons.Value ?? ""; if (t != _moonsText) { _moonsText = t; _moons = SizeMath.ParseNameList(t); } return _moons; } }
        internal static HashSet<string> ExcludeInteriors { get { string t = Cfg.ExcludeInteriors.Value ?? ""; if (t != _interiorsText) { _interiorsText = t; _interiors = SizeMath.ParseNameList(t); } return _interiors; } }
        internal static HashSet<string> TrapExclude { get { string t = Cfg.TrapExclude.Value ?? ""; if (t != _trapText) { _trapText = t; _traps = SizeMath.ParseNameList(t); } return _traps; } }

        internal static Dictionary<string, float> ScaleBias
        {
            get
            {
                string t = Cfg.InteriorScaleBias.Value ?? "";
                if (t != _biasText)
                {
                    _biasText = t;
                    var issues = new List<string>();
                    _bias = SizeMath.ParseFactorMap(t, issues);
                    // Because warnings are deduplicated by text, an issue that reappears after
                    // editing the setting is not logged again.
                    foreach (string s in issues) WarnOnce("InteriorScaleBias: " + s);
                }
                return _bias;
            }
        }

        internal static Dictionary<string, InteriorRule> Rules
        {
            get
            {
                string t = Cfg.PerInterior.Value ?? "";
                if (t != _rulesText)
                {
                    _rulesText = t;
                    var issues = new List<string>();
                    _rules = SizeMath.ParseRules(t, issues);
                    foreach (string s in issues) WarnOnce("PerInterior: " + s);
                }
                return _rules;
            }
        }

        internal static void WarnOnce(string text)
        {
            if (Warned.Add(text)) Plugin.Log.LogWarning("SizeScaling: " + text);
        }

        internal static void ValidateNames()
        {
            try
            {
                List<string> dungeons = Lll.AllDungeonNames();
                // An empty list from Lll means no names are known, so the check is skipped instead
                // of flagging every configured name.
                if (dungeons.Count > 0)
                {
                    var known = new HashSet<string>(dungeons, StringComparer.OrdinalIgnoreCase);
                    foreach (string n in Rules.Keys)
                        if (!known.Contains(n)) WarnOnce("PerInterior: unknown interior '" + n + "' (check the DungeonName in the daily log line)");
                    foreach (string n in ScaleBias.Keys)
                        if (!known.Contains(n)) WarnOnce("InteriorScaleBias: unknown interior '" + n + "'");
                    foreach (string n in ExcludeInteriors)
                        if (!known.Contains(n)) WarnOnce("ExcludeInteriors: unknown interior '" + n + "'");
                }

                List<string> moons = Lll.AllPlanetNames();
                if (moons.Count > 0)
                {
                    var known = new HashSet<string>(moons, StringComparer.OrdinalIgnoreCase);
                    foreach (string n in ExcludeMoons)
                        if (!known.Contains(n) && !known.Contains(SizeMath.Numberless(n))) WarnOnce("ExcludeMoons: unknown moon '" + n + "'");
                }
            }
            catch (Exception e) { Guard.Fail("name check", e); }
        }
    }
}
