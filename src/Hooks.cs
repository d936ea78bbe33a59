/*
 * Hooks the game's round flow through Harmony to scale each day's scrap, hazards, enemy power caps
 * and hourly spawn budget by multipliers from Day, and to adjust LethalLevelLoader's dungeon size.
 * ApplyAll patches each feature separately, and its success flag drives FeatureSummary. Scrap and
 * trap prefixes overwrite game values, and the matching finalizers or postfixes put the originals
 * back only if the value is still the one written here. The static fields carry that state from
 * prefix to finalizer. Day state is reset when a level loads and when the ship leaves, and a chat
 * line summarises the result on landing.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;

namespace SizeScaling
{
    internal static class Hooks
    {
        /// <summary>
        /// Each flag is set by ApplyAll from the result of Try and read by FeatureSummary. A flag
        /// stays false until ApplyAll runs, and SizeHookActive also stays false when LLL's size
        /// method was not found.
        /// </summary>
        internal static bool ResetHookActive;
        internal static bool ScrapHookActive;
        internal static bool TrapHookActive;
        internal static bool PowerHookActive;
        internal static bool RateHookActive;
        internal static bool SizeHookActive;
        internal static bool ChatHookActive;

        // Harmony ids of the other mods we cooperate with (we run after them and keep their
        // changes instead of overwriting or contradicting them).
        internal const string WeatherRegistryId = "mrov.WeatherRegistry";
        internal const string GeneralImprovementsId = "ShaosilGaming.GeneralImprovements";
        internal const string LllId = "imabatby.lethallevelloader";

        /// <summary>
        /// Builds a HarmonyMethod for a static method of Hooks by name. A negative priority keeps
        /// Harmony's default. The after ids ask Harmony to run those mods' patches before this one.
        /// </summary>
        static HarmonyMethod HM(string name, int priority = -1, string[] after = null)
        {
            var m = new HarmonyMethod(AccessTools.Method(typeof(Hooks), name));
            if (priority >= 0) m.priority = priority;
            if (after != null) m.after = after;
            return m;
        }

        /// <summary>
        /// Each feature is patched inside its own Try, so a failure turns off only that feature and
        /// the others still apply.
        /// </summary>
        internal static void ApplyAll(Harmony h)
        {
            ResetHookActive = Try("day reset", () =>
            {
                h.Patch(AccessTools.Method(typeof(RoundManager), "LoadNewLevel"), prefix: HM("LoadNewLevelPrefix"));
                h.Patch(AccessTools.Method(typeof(StartOfRound), "ShipLeave"), postfix: HM("ShipLeavePostfix"));
            });
            ScrapHookActive = Try("scrap scaling", () =>
            {
                // In Harmony, priority 0 is the lowest, and a lower priority makes a prefix run
                // later. Together with the after list, this lets the prefix see the multipliers
                // other mods have already set. The finalizer restores them even if spawning
                // throws.
                h.Patch(AccessTools.Method(typeof(RoundManager), "SpawnScrapInLevel"),
                    prefix: HM("ScrapPrefix", 0, after: new[] { WeatherRegistryId, GeneralImprovementsId }),
                    finalizer: HM("ScrapFinalizer"));
            });
            TrapHookActive = Try("trap scaling", () =>
            {
                // Priority 100 runs the prefix late among prefixes. The postfix at 800 runs first
                // among postfixes, so the original curves are back before other postfixes look at
                // them.
                h.Patch(AccessTools.Method(typeof(RoundManager), "SpawnMapObjects"),
                    prefix: HM("TrapPrefix", 100, after: new[] { LllId }),
                    postfix: HM("TrapPostfix", 800),
                    finalizer: HM("TrapFinalizer"));
            });
            PowerHookActive = Try("enemy power scaling", () =>
            {
                h.Patch(AccessTools.Method(typeof(RoundManager), "RefreshEnemiesList"),
                    postfix: HM("RefreshEnemiesListPostfix", 0));
            });
            RateHookActive = Try("spawn rate scaling", () =>
            {
                // Harmony runs the transpiler during h.Patch, so _lerpMatches holds this method's
                // count by the time it is checked below.
                MethodInfo plot = AccessTools.Method(typeof(RoundManager), "PlotOutEnemiesForNextHour");
                if (plot == null) throw new MissingMethodException("RoundManager.PlotOutEnemiesForNextHour");
                h.Patch(plot, transpiler: HM("RateTranspiler"));
                // When the count is not 1, the transpiler returned the code unchanged, and the
                // throw only marks the feature OFF.
                if (_lerpMatches != 1)
                    throw new InvalidOperationException("expected exactly 1 Mathf.Lerp call, found " + _lerpMatches + "; method left unchanged");
            });
            ChatHookActive = Try("chat line", () =>
            {
                h.Patch(AccessTools.Method(typeof(StartOfRound), "OnShipLandedMiscEvents"), postfix: HM("LandedPostfix"));
            });
            // Size control needs LLL's size, which is read through reflection; without it the row
            // is informational only and nothing touches LLL.
            if (Lll.ClampedSizeMethod == null)
            {
                // Kept for FeatureSummary so the OFF entry can say why.
                _sizeHookProblem = Lll.Present ? "GetClampedDungeonSize not found" : "LethalLevelLoader not found";
                Plugin.Log.LogWarning("SizeScaling: size control unavailable (" + _sizeHookProblem + "); the LLL size shows as n/a");
                // Returning here leaves SizeHookActive false and puts no patch on LLL.
                return;
            }
            SizeHookActive = Try("size control", () =>
            {
                h.Patch(Lll.ClampedSizeMethod, postfix: HM("ClampedSizePostfix", 0));
            });
        }

        /// <summary>
        /// Runs one feature's patching and turns any exception into a warning plus false. Patches
        /// applied earlier in the same action, before the exception, are not undone here.
        /// </summary>
        static bool Try(string feature, Action apply)
        {
            try
            {
                apply();
                return true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("SizeScaling: " + feature + " disabled: " + e.Message);
                return false;
            }
        }

        internal static string FeatureSummary()
        {
            // Builds a single log line. The size problem is appended only when _sizeHookProblem is
            // non-empty.
            return "day reset " + Ok(ResetHookActive) + ", scrap " + Ok(ScrapHookActive) +
                ", traps " + Ok(TrapHookActive) + ", power " + Ok(PowerHookActive) +
                ", spawn rate " + (RateHookActive ? "ok (1 Lerp)" : "OFF") +
                ", size control " + (SizeHookActive ? "ok (LLL " + Lll.Version + ")" : "OFF" + (_sizeHookProblem.Length > 0 ? " (" + _sizeHookProblem + ")" : "")) +
                ", chat " + Ok(ChatHookActive);
        }

        static string Ok(bool b) { return b ? "ok" : "OFF"; }

        // ---------- day state ----------

        static void LoadNewLevelPrefix()
        {
            // Clears the cached day and size values before a new level loads, so later hooks
            // compute fresh values instead of reusing the previous day's.
            try { Day.Reset(); RealSize.Reset(); }
            catch (Exception e) { Guard.Fail("LoadNewLevel reset", e); }
        }

        static void ShipLeavePostfix()
        {
            // Traps are restored before the state is cleared, so any curve still replaced by this
            // mod goes back to the level before the saved list is dropped.
            try { RestoreTraps(); Day.Reset(); ScalingState.Clear(); RealSize.Reset(); }
            catch (Exception e) { Guard.Fail("ShipLeave reset", e); }
        }

        // ---------- scrap ----------

        static void ScrapPrefix(RoundManager __instance)
        {
            // Clearing these first means ScrapFinalizer restores nothing when this prefix returns
            // early or throws, even if an earlier spawn had set them.
            _amountWritten = _valueWritten = false;
            try
            {
                // Only the server spawns scrap, so clients and disabled configs leave the
                // multipliers untouched.
                if (!Cfg.Enabled.Value || __instance == null || !__instance.IsServer) return;
                // The order check runs once, on the first server spawn, when the other mods'
                // prefixes are already registered.
                if (!_scrapOrderChecked) { _scrapOrderChecked = true; CheckScrapPrefixOrder(); }
                Day.EnsureComputed();
                if (!Day.Eligible) return;
                float ma = Day.MScrap, mv = Day.MValue;
                // When both multipliers are 1, nothing is written and the finalizer has nothing to
                // restore.
                if (ma == 1f && mv == 1f) return;
                float beforeA = __instance.scrapAmountMultiplier, beforeV = __instance.scrapValueMultiplier;
                Plugin.Log.LogInfo("SizeScaling: scrap multipliers for this spawn: amount " + beforeA.ToString("0.###") + " x " + SizeMath.F2(ma) + ", value " + beforeV.ToString("0.###") + " x " + SizeMath.F2(mv));
                // Both the original and the exact written value are kept. Example: saved 1.0 with
                // ma 1.5 writes 1.5, and the finalizer restores 1.0 only while the field still
                // reads 1.5.
                if (ma != 1f) { _savedAmount = __instance.scrapAmountMultiplier; _wroteAmount = _savedAmount * ma; __instance.scrapAmountMultiplier = _wroteAmount; _amountWritten = true; }
                if (mv != 1f) { _savedValue = __instance.scrapValueMultiplier; _wroteValue = _savedValue * mv; __instance.scrapValueMultiplier = _wroteValue; _valueWritten = true; }
            }
            catch (Exception e) { Guard.Fail("scrap prefix", e); }
        }

        /// <summary>
        /// Harmony runs a finalizer even when SpawnScrapInLevel throws. Returning __exception
        /// unchanged lets the game's own error propagate as before.
        /// </summary>
        static Exception ScrapFinalizer(RoundManager __instance, Exception __exception)
        {
            try
            {
                if (__instance != null)
                {
                    if (_amountWritten)
                    {
                        if (__instance.scrapAmountMultiplier == _wroteAmount)
                            __instance.scrapAmountMultiplier = _savedAmount;
                        else
                            Plugin.Log.LogWarning("SizeScaling: another mod changed scrapAmountMultiplier during scrap spawning (" + __instance.scrapAmountMultiplier + "); left as is");
                    }
                    if (_valueWritten)
                    {
                        if (__instance.scrapValueMultiplier == _wroteValue)
                            __instance.scrapValueMultiplier = _savedValue;
                        else
                            Plugin.Log.LogWarning("SizeScaling: another mod changed scrapValueMultiplier during scrap spawning (" + __instance.scrapValueMultiplier + "); left as is");
                    }
                }
            }
            catch (Exception e) { Guard.Fail("scrap restore", e); }
            // Reset outside the try, so a failed restore cannot leave the flags set for the next
            // spawn.
            _amountWritten = _valueWritten = false;
            return __exception;
        }

        static bool _scrapOrderChecked;
        static bool _amountWritten, _valueWritten;
        static float _savedAmount, _savedValue, _wroteAmount, _wroteValue;

        /// <summary>
        /// Sorts the registered prefixes with Harmony's own ordering, then splits the other
        /// prefixes into those running before and after ScrapPrefix. The owner is the Harmony id
        /// when the Patch entry is found, otherwise the declaring type's name. Prefixes running
        /// later are logged because they could overwrite the multipliers.
        /// </summary>
        static void CheckScrapPrefixOrder()
        {
            try
            {
                MethodInfo target = AccessTools.Method(typeof(RoundManager), "SpawnScrapInLevel");
                Patches info = Harmony.GetPatchInfo(target);
                if (info == null || info.Prefixes == null || info.Prefixes.Count == 0) return;
                List<MethodInfo> sorted = PatchProcessor.GetSortedPatchMethods(target, info.Prefixes.ToArray());
                MethodInfo ours = AccessTools.Method(typeof(Hooks), "ScrapPrefix");
                int myIndex = sorted.IndexOf(ours);
                if (myIndex < 0) return;
                List<string> after = new List<string>(), before = new List<string>();
                for (int i = 0; i < sorted.Count; i++)
                {
                    if (i == myIndex) continue;
                    // Matches the sorted MethodInfo back to its Patch entry to get the owner id.
                    Patch p = info.Prefixes.FirstOrDefault(x => x.PatchMethod == sorted[i]);
                    string owner = p != null ? p.owner : (sorted[i].DeclaringType != null ? sorted[i].DeclaringType.FullName : null);
                    if (i > myIndex) after.Add(owner); else before.Add(owner);
                }
                if (after.Count > 0)
                    Plugin.Log.LogWarning("SizeScaling: SpawnScrapInLevel prefixes that run after ours (may overwrite the scrap multipliers): " + string.Join(", ", after.ToArray()));
                else
                    Plugin.Log.LogInfo("SizeScaling: scrap prefix runs last (after " + (before.Count == 0 ? "none" : string.Join(", ", before.Distinct().ToArray())) + ")");
            }
            catch (Exception e) { Plugin.Log.LogWarning("SizeScaling: couldn't check SpawnScrapInLevel prefix order: " + e.Message); }
        }

        // ---------- traps ----------

        struct SavedCurve { public IndoorMapHazard Hazard; public AnimationCurve Original; public AnimationCurve Ours; }
        /// <summary>
        /// Filled by TrapPrefix and emptied by RestoreTraps. Each entry records a hazard, its own
        /// curve and the scaled curve assigned here.
        /// </summary>
        static readonly List<SavedCurve> SavedCurves = new List<SavedCurve>();

        static void TrapPrefix(RoundManager __instance)
        {
            try
            {
                // Leftover entries from an earlier call are restored first, so a curve that is
                // still scaled is never taken as the original and scaled again.
                RestoreTraps();
                if (!Cfg.Enabled.Value || __instance == null || !__instance.IsServer) return;
                Day.EnsureComputed();
                if (!Day.Eligible) return;
                float m = Day.MTraps;
                if (m == 1f) return;
                SelectableLevel lvl = __instance.currentLevel;
                IndoorMapHazard[] hazards = lvl != null ? lvl.indoorMapHazards : null;
                if (hazards == null || hazards.Length == 0) return;
                var exclude = Lists.TrapExclude;
                // A hazard object listed twice is scaled once. Otherwise the second entry would
                // save the already scaled curve as its Original.
                var done = new HashSet<IndoorMapHazard>();
                var changed = new List<string>();
                for (int i = 0; i < hazards.Length; i++)
                {
                    IndoorMapHazard hz = hazards[i];
                    if (hz == null || hz.numberToSpawn == null) continue;
                    if (!done.Add(hz)) continue;
                    string name = HazardName(hz);
                    // An exclude entry matches either the display name from HazardName or the
                    // hazard type's own name.
                    if (exclude.Count > 0 && (exclude.Contains(name) || (hz.hazardType != null && exclude.Contains(hz.hazardType.name)))) continue;
                    AnimationCurve orig = hz.numberToSpawn;
                    AnimationCurve scaled = ScaleCurve(orig, m);
                    // A new curve is assigned rather than the old one being edited, so the
                    // original object can be put back unchanged.
                    hz.numberToSpawn = scaled;
                    SavedCurves.Add(new SavedCurve { Hazard = hz, Original = orig, Ours = scaled });
                    changed.Add(name);
                }
                if (changed.Count > 0)
                    Plugin.Log.LogInfo("SizeScaling: hazard counts x" + SizeMath.F2(m) + " for " + string.Join(", ", changed.ToArray()));
            }
            catch (Exception e)
            {
                Guard.Fail("trap prefix", e);
                // Restores whatever was already scaled before the failure, so no half-scaled
                // hazard list outlives this call.
                try { RestoreTraps(); } catch { }
            }
        }

        /// <summary>
        /// Restores the curves once the hazards are spawned. If the list is already empty,
        /// RestoreTraps returns at once, so running both this and the finalizer is harmless.
        /// </summary>
        static void TrapPostfix()
        {
            try { RestoreTraps(); }
            catch (Exception e) { Guard.Fail("trap restore", e); }
        }

        /// <summary>
        /// Covers the path where SpawnMapObjects throws and the postfix does not run.
        /// </summary>
        static Exception TrapFinalizer(Exception __exception)
        {
            try { RestoreTraps(); }
            catch (Exception e) { Guard.Fail("trap restore", e); }
            return __exception;
        }

        /// <summary>
        /// A curve is restored only while the hazard still holds the curve assigned here. The list
        /// is cleared in every case, so each saved entry is handled once.
        /// </summary>
        static void RestoreTraps()
        {
            if (SavedCurves.Count == 0) return;
            foreach (SavedCurve sc in SavedCurves)
            {
                if (sc.Hazard == null) continue;
                if (sc.Hazard.numberToSpawn == sc.Ours)
                    sc.Hazard.numberToSpawn = sc.Original;
                else
                    Lists.WarnOnce("hazard curve for " + HazardName(sc.Hazard) + " was replaced by another mod during SpawnMapObjects; left as is");
            }
            SavedCurves.Clear();
        }

        /// <summary>
        /// Prefers the spawned prefab's name, then the hazard type's name. Any exception while
        /// reading them falls back to the fixed text.
        /// </summary>
        static string HazardName(IndoorMapHazard hz)
        {
            try
            {
                if (hz.hazardType != null && hz.hazardType.prefabToSpawn != null) return hz.hazardType.prefabToSpawn.name;
                if (hz.hazardType != null) return hz.hazardType.name;
            }
            catch { }
            return "unknown hazard";
        }

        /// <summary>
        /// Scales the curve vertically: values and tangents are both multiplied, so the shape keeps
        /// its slope ratios. Example: a key with value 4 and tangents 2 becomes 6 and 3 at m 1.5.
        /// Unity's keys getter returns a copy, so orig itself is left unchanged.
        /// </summary>
        internal static AnimationCurve ScaleCurve(AnimationCurve orig, float m)
        {
            Keyframe[] keys = orig.keys;
            for (int k = 0; k < keys.Length; k++)
            {
                Keyframe f = keys[k];
                f.value *= m;
                f.inTangent *= m;
                f.outTangent *= m;
                keys[k] = f;
            }
            var c = new AnimationCurve(keys);
            c.preWrapMode = orig.preWrapMode;
            c.postWrapMode = orig.postWrapMode;
            return c;
        }

        // ---------- enemy power ----------

        static void RefreshEnemiesListPostfix(RoundManager __instance)
        {
            try
            {
                // Runs after RefreshEnemiesList has set this day's power caps, so multiplying here
                // scales the game's values. Example: an inside cap of 10 with mi 1.2 becomes 12.
                if (!Cfg.Enabled.Value || __instance == null || !__instance.IsServer) return;
                Day.EnsureComputed();
                Day.Finish(__instance);
                // On a rush day, or a day that is not eligible, the caps stay as the game set
                // them.
                if (!Day.Eligible || Day.Rush) return;
                float mi = Day.MInside, mo = Day.MOutside;
                if (mi != 1f) __instance.currentMaxInsidePower *= mi;
                if (mo != 1f) __instance.currentMaxOutsidePower *= mo;
                if (mi != 1f || mo != 1f)
                    Plugin.Log.LogInfo("SizeScaling: max power inside " + __instance.currentMaxInsidePower.ToString("0.##") + ", outside " + __instance.currentMaxOutsidePower.ToString("0.##"));
            }
            catch (Exception e) { Guard.Fail("power postfix", e); }
        }

        // ---------- spawn budget (RoundManager.PlotOutEnemiesForNextHour) ----------

        static int _lerpMatches = -1;

        /// <summary>
        /// Counts calls to Mathf.Lerp(float, float, float) and, only when there is exactly one,
        /// redirects it to HourLerp. HourLerp has the same signature, so the stack stays valid.
        /// ApplyAll reads _lerpMatches afterwards.
        /// </summary>
        static IEnumerable<CodeInstruction> RateTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            var ci = instructions.ToList();
            try
            {
                MethodInfo lerp = AccessTools.Method(typeof(Mathf), "Lerp", new[] { typeof(float), typeof(float), typeof(float) });
                MethodInfo repl = AccessTools.Method(typeof(Hooks), "HourLerp");
                _lerpMatches = ci.Count(x => x.Calls(lerp));
                if (_lerpMatches != 1 || repl == null) return ci;
                foreach (CodeInstruction x in ci)
                    if (x.Calls(lerp)) x.operand = repl;
            }
            catch (Exception e)
            {
                // -1 makes ApplyAll treat the transpiler as failed.
                _lerpMatches = -1;
                Plugin.Log.LogWarning("SizeScaling: spawn rate transpiler failed: " + e.Message);
            }
            return ci;
        }

        // The single Mathf.Lerp in PlotOutEnemiesForNextHour computes the hourly credit.
        public static float HourLerp(float a, float b, float t)
        {
            // The game's lerp is computed first, so every exit, including the catch, returns at
            // least the unscaled value. Example: v 3 with MRate 1.5 returns 4.5, while v 0 or less
            // is returned as is.
            float v = Mathf.Lerp(a, b, t);
            try
            {
                if (!Day.RateActive || !Cfg.Enabled.Value) return v;
                if (v <= 0f) return v;
                float m = Day.MRate;
                if (m == 1f) return v;
                RoundManager rm = RoundManager.Instance;
                if (Day.RushNow(rm)) return v; // registered rush could end mid-day
                return v * m;
            }
            catch { return v; }
        }

        // ---------- size control (LethalLevelLoader.DungeonLoader.GetClampedDungeonSize) ----------

        static string _sizeHookProblem = "";

        /// <summary>
        /// Postfix on LLL's clamped size. It always records the raw value as both LllRaw and
        /// LllFinal, so the day's size fields reflect this call even when size control is off or
        /// skipped.
        /// </summary>
        static void ClampedSizePostfix(ref float __result)
        {
            try
            {
                float raw = __result;
                Day.LllRaw = raw;
                Day.LllFinal = raw;
                if (!Cfg.Enabled.Value || !Day.IsHost()) return;
                SelectableLevel lvl; string moon, interior;
                Skip skip = Day.Check(out lvl, out moon, out interior);
                // Only logs at debug level and does not change the result.
                if (lvl != null && raw == 1f && lvl.factorySizeMultiplier != 1f)
                    Plugin.Log.LogDebug("SizeScaling: LLL size is exactly 1.0 on " + moon + " / " + interior + " (factory size " + lvl.factorySizeMultiplier + "); the flow may be missing from RoundManager.dungeonFlowTypes (LLL fallback)");
                if (!Cfg.SizeControlEnabled.Value || skip != Skip.None) return;
                if (!SizeMath.IsValidSize(raw))
                {
                    Day.WarnSizeOnce("LLL returned an invalid size (" + raw + ") for " + moon + " / " + interior + "; size control left it alone");
                    return;
                }
                InteriorRule r;
                // With no rule for this interior, r keeps its default value and ControlSize
                // receives that.
                Lists.Rules.TryGetValue(interior, out r);
                RoundManager rm = RoundManager.Instance;
                // Falls back to 1 when there is no RoundManager instance yet.
                float sceneMapSize = rm != null ? rm.mapSizeMultiplier : 1f;
                bool applied;
                string warning;
                float final = SizeMath.ControlSize(raw, Cfg.MapSizeMultiplierOverride.Value, sceneMapSize, r,
                    Cfg.MinSize.Value, Cfg.MaxSize.Value, Cfg.Softness.Value, out applied, out warning);
                if (warning != null)
                    Lists.WarnOnce("size control (" + interior + "): " + warning);
                // An invalid computed size leaves LLL's own result in place.
                if (!SizeMath.IsValidSize(final)) return;
                __result = final;
                Day.LllFinal = final;
                // The 0.0005 tolerance ignores float noise. Example: raw 1.2 and final 1.2003
                // count as unchanged.
                Day.SizeChanged = applied && Math.Abs(final - raw) > 0.0005f;
                Day.LogSizeControl(moon, interior, raw, final, applied);
            }
            catch (Exception e) { Guard.Fail("size control", e); }
        }

        // ---------- the chat line ----------

        static void LandedPostfix()
        {
            try
            {
                // Only the host posts the line, and only once per day, through ChatShown.
                if (!Cfg.Enabled.Value || !Cfg.ShowInChat.Value) return;
                if (!Day.IsHost() || Day.ChatShown) return;
                Day.EnsureComputed();
                if (!ScalingState.Valid || Day.SkipReason != Skip.None) return;
                // Show when something changed, including a cap pushed down to RefSize.
                if (!ScalingState.AnyMultiplier() && !Day.SizeChanged) return;
                // ChatShown is set before the message is built and sent, so a failure further down
                // does not retry on later calls.
                Day.ChatShown = true;
                string line = ChatText();
                HUDManager hud = HUDManager.Instance;
                if (hud == null) return;
                // AddChatMessage is looked up once and cached in _addChat.
                if (_addChat == null) _addChat = AccessTools.Method(typeof(HUDManager), "AddChatMessage");
                if (_addChat == null) return;
                ParameterInfo[] ps = _addChat.GetParameters();
                object[] args = new object[ps.Length];
                // Arguments are filled by parameter type so the call works with any signature
                // whose first parameter takes the text. Strings get "", ints -1, bools false, and
                // the rest their default or null.
                for (int i = 0; i < ps.Length; i++)
                {
                    if (i == 0) args[i] = line;
                    else if (ps[i].ParameterType == typeof(string)) args[i] = "";
                    else if (ps[i].ParameterType == typeof(int)) args[i] = -1;
                    else if (ps[i].ParameterType == typeof(bool)) args[i] = false;
                    else args[i] = ps[i].HasDefaultValue ? ps[i].DefaultValue : null;
                }
                _addChat.Invoke(hud, args);
            }
            catch (Exception e) { Guard.Fail("chat line", e); }
        }

        static MethodInfo _addChat;

        internal static string ChatText()
        {
            float s = ScalingState.Size, r = ScalingState.RefSize;
            // Sizes within 0.005 of RefSize are labelled plain "Interior". Larger ones are "Big
            // interior" and smaller ones "Small interior".
            string desc = (s > r + 0.005f ? "Big interior" : (s < r - 0.005f ? "Small interior" : "Interior")) + " (" + SizeMath.F2(s);
            if (Day.SizeChanged && SizeMath.IsValidSize(Day.LllRaw))
                desc += (Day.LllFinal < Day.LllRaw ? ", capped from " : ", raised from ") + SizeMath.F2(Day.LllRaw);
            desc += ")";
            var parts = new List<string>();
            Add(parts, "scrap", ScalingState.ScrapCount);
            Add(parts, "value", ScalingState.ScrapValue);
            Add(parts, "inside power", ScalingState.InsidePower);
            Add(parts, "outside power", ScalingState.OutsidePower);
            Add(parts, "traps", ScalingState.Traps);
            Add(parts, "spawns", ScalingState.SpawnRate);
            // The colon and the list appear only when at least one multiplier differs from 1.
            string tail = parts.Count > 0 ? ": " + string.Join(", ", parts.ToArray()) : "";
            return "<color=#8fd3ff>" + desc + tail + ".</color>";
        }

        /// <summary>
        /// Skips multipliers of exactly 1, so only actual changes reach the line.
        /// </summary>
        static void Add(List<string> parts, string label, float m)
        {
            if (m != 1f) parts.Add(label + " x" + SizeMath.F2(m));
        }
    }
}
