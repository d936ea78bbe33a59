using System;
using System.Collections.Generic;
using BepInEx.Logging;

namespace SizeScaling
{
    // Last-resort guard: a mod must never take the game down. Guard.Fail
    // logs the first three failures of a hook and then stays silent.
    internal static class Guard
    {
        private static readonly Dictionary<string, int> Counts = new Dictionary<string, int>();

        internal static void Fail(string hook, Exception e)
        {
            int n;
            Counts.TryGetValue(hook, out n);
            // The count keeps rising after the third failure, so later failures of the same hook
            // stay unlogged.
            Counts[hook] = ++n;
            if (n <= 3)
                Plugin.Log.LogError("SizeScaling: " + hook + " failed (" + n + "/3 logged): " + e);
        }
    }
}
