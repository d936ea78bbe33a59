/*
 * Checks SizeMath on its own, with no lobby: the size multiplier, the control size with its limits
 * and per-interior rules, and the parsers for rule lists, factor maps and name lists.
 */
using System.Collections.Generic;
using Xunit;

namespace SizeScaling.Tests
{
    // The arithmetic and parsing that the jobs rest on.
    public class RuleTests
    {
        /// <summary>
        /// Fixes the two middle arguments, so each case varies only the inputs under test.
        /// </summary>
        private static float Mult(float size, float strength = 1f, bool scaleDown = true, float min = 0.5f, float max = 2f, bool floorAtOne = false)
            => SizeMath.Multiplier(size, strength, 1.5f, 1f, scaleDown, min, max, floorAtOne);

        [Fact]
        public void Multiplier_blends_by_strength_and_clamps()
        {
            Assert.Equal(1.5f, Mult(3f, strength: 0.5f));
            Assert.Equal(2f, Mult(6f));
            Assert.Equal(0.5f, Mult(0.3f));
            Assert.Equal(1f, Mult(0.75f, scaleDown: false));
            Assert.Equal(1f, Mult(0.75f, floorAtOne: true));
            Assert.Equal(1f, Mult(0.75f, min: 1.5f));   // a min above 1 never forces growth
            Assert.Equal(1f, Mult(3f, max: 0.5f));      // a max below 1 never forces shrinking
            Assert.Equal(1f, Mult(3f, strength: 0f));
            Assert.Equal(1f, Mult(float.NaN));
        }

        /// <summary>
        /// Discards both out values; the last case below calls ControlSize directly to check them.
        /// </summary>
        private static float Control(float lll, InteriorRule rule = default, float min = 0f, float max = 0f, float soft = 0f, float mapOverride = 0f)
            => SizeMath.ControlSize(lll, mapOverride, 1.5f, rule, min, max, soft, out _, out _);

        [Fact]
        public void Control_size_limits_softly_and_rounds()
        {
            // Both sizes cross a limit and land between the input and that limit, by the soft
            // value.
            Assert.Equal(2.5f, Control(3f, max: 2f, soft: 0.5f));
            Assert.Equal(0.4f, Control(0.3f, min: 0.5f, soft: 0.5f));
            Assert.Equal(1.2345f, Control(1.2345f, max: 2f));           // untouched: no rounding
            Assert.Equal(1.85f, Control(1.2345f, mapOverride: 2.25f));  // x1.5, rounded
            Assert.Equal(6f, Control(4f, new InteriorRule { Mult = 3f }));
            // A rule's values win over the global ones; its empty slots take them.
            Assert.Equal((2f, 2.5f), (Control(3f, new InteriorRule { Max = 2f, Soft = 0f }, max: 2.5f, soft: 0.5f), Control(3f, new InteriorRule { Max = 2f }, max: 2.5f, soft: 0.5f)));
            // A min of 3 sits above a max of 2, so the min is dropped, the size stays 1, applied
            // is false, and the warning says why.
            float r = SizeMath.ControlSize(1f, 0f, 1.5f, default, 3f, 2f, 0f, out bool applied, out string warning);
            Assert.Equal((1f, false, "min size 3.00 is above max size 2.00; min ignored"), (r, applied, warning));
        }

        [Fact]
        public void Lists_parse_loosely()
        {
            var issues = new List<string>();
            // Entries are split on semicolons, and a dash leaves a slot empty; these five entries
            // raise three issues.
            Dictionary<string, InteriorRule> rules = SizeMath.ParseRules("Rubber Rooms=-,-1,2.0,5,9; =1; Haunted Mansion=0.9;haunted mansion=x", issues);
            // Keys keep their first spelling and order, while lookup ignores case, as the next
            // line shows.
            Assert.Equal(new[] { "Rubber Rooms", "Haunted Mansion" }, rules.Keys);
            InteriorRule rubber = rules["rubber rooms"];
            Assert.Equal((null, null, 2f, 1f), (rubber.Mult, rubber.Min, rubber.Max, rubber.Soft));
            Assert.Null(rules["Haunted Mansion"].Mult);
            Assert.Equal(3, issues.Count);
            issues.Clear();
            // The key is everything before the last equals sign; the negative entry and the one
            // with no value are dropped.
            Dictionary<string, float> bias = SizeMath.ParseFactorMap("a=b=2; c=-1; d", issues);
            Assert.Equal(new Dictionary<string, float> { ["a=b"] = 2f }, bias);
            Assert.Equal(2, issues.Count);
            // Items are trimmed and empty ones dropped.
            Assert.Equal(new[] { "Vow", "Bozoros" }, SizeMath.ParseNameList(" Vow,, Bozoros ,"));
            // A leading number is stripped, but a value that is only a number is kept, trimmed.
            Assert.Equal(("Experimentation", "41", "Vow"), (SizeMath.Numberless("41 Experimentation"), SizeMath.Numberless(" 41 "), SizeMath.Numberless("Vow")));
        }
    }
}
