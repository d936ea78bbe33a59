/*
 * Turns a raw size into a scaling multiplier or a bounded size, and parses the config strings that
 * feed those calculations. Multiplier compares a size with a reference size through a power curve,
 * blends that with no change by strength, then clamps the result. ControlSize applies a map-size
 * ratio and a per-interior multiplier, then softened min/max bounds, and takes those bounds from
 * the InteriorRule entries that ParseRules builds, falling back to the globals field by field. The
 * parsers share TryParse and add problems to an optional error list instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace SizeScaling
{
    // Per-interior overrides, parsed loosely: missing or unparseable values
    // simply defer to the global settings for that field.
    public struct InteriorRule
    {
        public float? Mult;   // size is multiplied by this; above 1 means bigger
        public float? Min;    // floor
        public float? Max;    // ceiling
        public float? Soft;   // 0 (hard clamp) .. 1 (no clamp); anything in between mixes the two
    }

    public enum SizeBasis
    {
        Raw,
        TileAdjusted
    }

    // Pure arithmetic and string handling, kept free of Unity types.
    public static class SizeMath
    {
        // The controlled size is clamped into this range.
        public const float MinControlledSize = 0.25f;
        public const float MaxControlledSize = 6f;

        public static bool IsValidSize(float s)
        {
            // Rejects NaN, infinity, zero and negatives, so it serves as the positivity guard for
            // sizes, multipliers and factors alike.
            return !float.IsNaN(s) && !float.IsInfinity(s) && s > 0f;
        }

        public static float Multiplier(float size, float strength, float refSize, float exponent,
            bool scaleDown, float minMult, float maxMult, bool floorAtOne)
        {
            // Any unusable input yields the neutral multiplier 1 rather than an error.
            if (float.IsNaN(strength) || float.IsInfinity(strength) || strength <= 0f) return 1f;
            if (!IsValidSize(size) || !IsValidSize(refSize)) return 1f;
            if (float.IsNaN(exponent) || float.IsInfinity(exponent)) return 1f;

            // Strength blends size-proportional (1.0) with no change (0.0).
            double ratio = Math.Pow(size / (double)refSize, exponent);
            // With size 4, reference 2, exponent 1 and strength 0.5, ratio is 2 and m is 1.5; with
            // exponent 0.5, ratio is about 1.414 and m about 1.207.
            double m = 1.0 + strength * (ratio - 1.0);
            // With size 1, reference 2, exponent 1 and strength 1, m would be 0.5; unless
            // scaleDown is set and floorAtOne is not, it is raised to 1.
            if (!scaleDown || floorAtOne) m = Math.Max(m, 1.0);
            // The lower bound is kept within 0.01 to 1 and the upper bound is at least 1, so the
            // clamp range always contains 1; a NaN bound falls back to 0.01 or 1000.
            double lo = float.IsNaN(minMult) ? 0.01 : Math.Max(0.01, Math.Min(minMult, 1f));
            double hi = float.IsNaN(maxMult) ? 1000 : Math.Max(maxMult, 1f);
            if (m < lo) m = lo;
            if (m > hi) m = hi;

            // A NaN passes through both comparisons above unchanged, so it is turned into the
            // neutral 1 here.
            if (double.IsNaN(m) || double.IsInfinity(m)) return 1f;
            return (float)m;
        }

        /// <summary>
        /// Returns lll itself, with applied false, when nothing changed it. Otherwise the result is
        /// scaled and bounded, then clamped to MinControlledSize..MaxControlledSize and rounded to
        /// two decimals. warning is set only when min and max conflict.
        /// </summary>
        public static float ControlSize(float lll, float mapSizeOverride, float sceneMapSize,
            InteriorRule rule, float globalMin, float globalMax, float globalSoft,
            out bool applied, out string warning)
        {
            applied = false;
            warning = null;
            if (!IsValidSize(lll)) return lll;

            double s = lll;
            if (mapSizeOverride > 0f && IsValidSize(mapSizeOverride) && IsValidSize(sceneMapSize))
            {
                // With lll 1, override 2 and scene size 1, s becomes 2.
                s *= (double)mapSizeOverride / sceneMapSize;
                applied = true;
            }
            if (rule.Mult.HasValue && IsValidSize(rule.Mult.Value))
            {
                s *= rule.Mult.Value;
                applied = true;
            }

            // Each rule field that is set replaces the matching global; unset fields use the
            // global.
            float min = rule.Min ?? globalMin;
            float max = rule.Max ?? globalMax;
            float soft = rule.Soft ?? globalSoft;
            // A NaN or negative bound becomes 0, and 0 disables that bound below.
            if (float.IsNaN(min) || min < 0f) min = 0f;
            if (float.IsNaN(max) || max < 0f) max = 0f;
            if (float.IsNaN(soft)) soft = 0f;
            soft = Math.Max(0f, Math.Min(1f, soft));

            // When both bounds are active and cross, max wins and min is dropped.
            if (min > 0f && max > 0f && min > max)
            {
                warning = "min size " + F2(min) + " is above max size " + F2(max) + "; min ignored";
                min = 0f;
            }

            // Softness lets this much of the overshoot past the bound survive: soft = 0 reaches
            // it exactly, soft = 1 lets it through untouched.
            if (max > 0f && s > max)
            {
                // With max 2, s 3 and soft 0.5, s becomes 2.5.
                s = max + (s - max) * soft;
                applied = true;
            }
            if (min > 0f && s < min)
            {
                // With min 1, s 0.5 and soft 0.5, s becomes 0.75.
                s = min - (min - s) * soft;
                applied = true;
            }
            // Returns the exact input, neither clamped nor rounded, when no step touched it.
            if (!applied) return lll;

            if (double.IsNaN(s) || double.IsInfinity(s))
            {
                applied = false;
                return lll;
            }
            // This clamp applies even after softness let an overshoot through, so 7.2 becomes 6;
            // rounding then turns 1.234 into 1.23.
            s = Math.Max(MinControlledSize, Math.Min(MaxControlledSize, s));
            return (float)Math.Round(s, 2, MidpointRounding.AwayFromZero);
        }

        // Comma separated names, trimmed; matching ignores case.
        public static HashSet<string> ParseNameList(string text)
        {
            // Names differing only in case collapse into one entry; blank pieces are dropped.
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrEmpty(text)) return set;
            foreach (var raw in text.Split(new[] { ',' }))
            {
                var name = raw.Trim();
                if (name.Length > 0) set.Add(name);
            }
            return set;
        }

        // Syntax: name=factor;name=factor (';' between entries, '=' between name and factor).
        // Anything unreadable is skipped and reported through errors.
        public static Dictionary<string, float> ParseFactorMap(string text, List<string> errors)
        {
            var map = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrEmpty(text)) return map;
            foreach (var raw in text.Split(';'))
            {
                var entry = raw.Trim();
                if (entry.Length == 0) continue;
                // Uses the last '=', so a name may itself contain '='; eq <= 0 covers both a
                // missing '=' and an entry starting with '='.
                int eq = entry.LastIndexOf('=');
                if (eq <= 0)
                {
                    if (errors != null) errors.Add("'" + entry + "' has no '='");
                    continue;
                }
                var name = entry.Substring(0, eq).Trim();
                var value = entry.Substring(eq + 1).Trim();
                float factor;
                if (name.Length == 0 || !TryParse(value, out factor) || !IsValidSize(factor))
                {
                    if (errors != null) errors.Add("'" + entry + "' needs a positive number after '='");
                    continue;
                }
                // A later entry for the same name, compared without case, replaces an earlier one.
                map[name] = factor;
            }
            return map;
        }

        // Per-interior rules: semicolon separated 'interior=values' entries, with up to four
        // comma separated values after '=': mult, min, max, softness.
        // '-' skips a slot (field defaults to the global setting); values that don't parse are
        // ignored with an error rather than failing the config read.
        public static Dictionary<string, InteriorRule> ParseRules(string text, List<string> errors)
        {
            var map = new Dictionary<string, InteriorRule>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrEmpty(text)) return map;
            foreach (var raw in text.Split(';'))
            {
                var entry = raw.Trim();
                if (entry.Length == 0) continue;
                int eq = entry.LastIndexOf('=');
                if (eq <= 0)
                {
                    if (errors != null) errors.Add("'" + entry + "' has no '='");
                    continue;
                }
                var name = entry.Substring(0, eq).Trim();
                if (name.Length == 0)
                {
                    if (errors != null) errors.Add("'" + entry + "' has no name");
                    continue;
                }
                // Field reads only indices 0 to 3, so values past the fourth are never parsed.
                var fields = entry.Substring(eq + 1).Split(',');
                if (fields.Length > 4 && errors != null)
                    errors.Add("'" + entry + "' has more than 4 values; extra ignored");

                var rule = new InteriorRule
                {
                    Mult = Field(fields, 0, entry, "mult", errors),
                    Min = Field(fields, 1, entry, "min", errors),
                    Max = Field(fields, 2, entry, "max", errors),
                    Soft = Field(fields, 3, entry, "softness", errors)
                };
                if (rule.Mult.HasValue && !IsValidSize(rule.Mult.Value))
                {
                    if (errors != null) errors.Add("'" + entry + "': mult must be above 0; ignored");
                    rule.Mult = null;
                }
                // Negative bounds are dropped without an error, which leaves those fields to the
                // globals.
                if (rule.Min.HasValue && rule.Min.Value < 0f) rule.Min = null;
                if (rule.Max.HasValue && rule.Max.Value < 0f) rule.Max = null;
                // Softness is clamped into 0..1 here rather than rejected.
                if (rule.Soft.HasValue) rule.Soft = Math.Max(0f, Math.Min(1f, rule.Soft.Value));
                map[name] = rule;
            }
            return map;
        }

        static float? Field(string[] fields, int i, string entry, string what, List<string> errors)
        {
            // A missing slot, an empty value or '-' gives null without an error; only a value that
            // doesn't parse is reported.
            if (i >= fields.Length) return null;
            var value = fields[i].Trim();
            if (value.Length == 0 || value == "-") return null;
            float f;
            // Invariant parsing can accept NaN or infinity text, so those are rejected explicitly.
            if (TryParse(value, out f) && !float.IsNaN(f) && !float.IsInfinity(f)) return f;
            if (errors != null)
                errors.Add("'" + entry + "': " + what + " '" + value + "' isn't a number; using the global value");
            return null;
        }

        public static bool TryParse(string s, out float f)
        {
            // Invariant culture makes "1.5" mean one and a half whatever the machine locale is;
            // Float allows sign, exponent and surrounding whitespace, but not thousands
            // separators.
            return float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out f);
        }

        public static string F2(float f)
        {
            // Always two decimals with a dot, so 3 formats as "3.00".
            return f.ToString("0.00", CultureInfo.InvariantCulture);
        }

        // "41 Experimentation" -> "Experimentation"; numberless names pass through untouched.
        public static string Numberless(string planetName)
        {
            if (string.IsNullOrEmpty(planetName)) return planetName ?? "";
            int i = 0;
            while (i < planetName.Length && (char.IsDigit(planetName[i]) || planetName[i] == '-')) i++;
            var rest = planetName.Substring(i).Trim();
            return rest.Length > 0 ? rest : planetName.Trim();
        }
    }

    internal enum Skip { None, NotReady, NotHost, Disabled, Company, NoSpawns, Challenge, ExcludedMoon, ExcludedInterior }
}
