/*
 * Resolves a type by full name from any loaded assembly without throwing. Found types stay cached
 * for good. A miss is stored with the current load generation, which the AssemblyLoad handler
 * bumps, so the same name is rescanned only after a new assembly loads. The lock covers the
 * dictionaries and the counter, while the scan itself runs outside it.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace SizeScaling
{
    // Type lookups that never throw: a plain AppDomain type scan. Hits are cached; misses are
    // cached until any assembly loads, so a late-loading provider is found on the next lookup.
    internal static class QuietTypes
    {
        private static readonly Dictionary<string, Type> _hits = new Dictionary<string, Type>(StringComparer.Ordinal);
        private static readonly Dictionary<string, int> _misses = new Dictionary<string, int>(StringComparer.Ordinal);
        private static readonly object _lock = new object();
        private static int _generation;

        static QuietTypes()
        {
            try
            {
                // If subscribing fails, the generation stays 0 and every miss is permanent.
                AppDomain.CurrentDomain.AssemblyLoad += (s, e) => { lock (_lock) _generation++; };
            }
            catch { }
        }

        // Null if not found right now.
        internal static Type Find(string fullName)
        {
            if (string.IsNullOrEmpty(fullName)) return null;
            int gen;
            lock (_lock)
            {
                Type cached;
                if (_hits.TryGetValue(fullName, out cached)) return cached;
                int missGen;
                // For example, a miss stored at generation 4 returns null at once while the
                // counter is 4; at 5 the name is scanned again.
                if (_misses.TryGetValue(fullName, out missGen) && missGen == _generation) return null;
                // This is captured before the scan, so when an assembly loads mid-scan the miss is
                // stored as stale and retried on the next call.
                gen = _generation;
            }
            Type found = Scan(fullName);
            lock (_lock)
            {
                if (found != null) { _hits[fullName] = found; _misses.Remove(fullName); }
                else _misses[fullName] = gen;
            }
            return found;
        }

        private static Type Scan(string fullName)
        {
            System.Reflection.Assembly[] all;
            try { all = AppDomain.CurrentDomain.GetAssemblies(); } catch { return null; }
            foreach (var a in all)
            {
                Type t = null;
                // The first assembly in GetAssemblies order that has the name wins.
                try { t = a.GetType(fullName, false); } catch { }
                if (t != null) return t;
            }
            return null;
        }
    }
}
