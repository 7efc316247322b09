/*
 * Reports clashes in a list of hotkey bindings indexed by slot, ignoring blank entries and the
 * word "None" in any letter case. One method maps each binding to the lowest slot that uses it;
 * the other lists the bindings used more than once. Both compare ordinally, so "F1" and "f1" count
 * as different keys.
 */
using System;
using System.Collections.Generic;

namespace UniversalWand.Core
{
    public static class HotkeyConflictDetector
    {
        public static IReadOnlyDictionary<string, int> FindLowestSlotWinners(
            IReadOnlyList<string> bindings)
        {
            var result = new Dictionary<string, int>(StringComparer.Ordinal);
            if (bindings == null) return result;

            for (int i = 0; i < bindings.Count; i++)
            {
                string binding = bindings[i];
                if (string.IsNullOrWhiteSpace(binding) ||
                    string.Equals(binding, "None", StringComparison.OrdinalIgnoreCase)) continue;
                // The first occurrence wins and later slots are ignored, so ["F1", "None", "F1"]
                // gives {"F1" → 0}.
                if (!result.ContainsKey(binding)) result.Add(binding, i);
            }
            return result;
        }

        public static IReadOnlyList<string> FindDuplicates(IReadOnlyList<string> bindings)
        {
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var duplicates = new HashSet<string>(StringComparer.Ordinal);
            if (bindings != null)
            {
                for (int i = 0; i < bindings.Count; i++)
                {
                    string binding = bindings[i];
                    if (string.IsNullOrWhiteSpace(binding) ||
                        string.Equals(binding, "None", StringComparison.OrdinalIgnoreCase)) continue;
                    // HashSet.Add returns false on a repeat, so a binding seen three times is
                    // still reported only once.
                    if (!seen.Add(binding)) duplicates.Add(binding);
                }
            }
            // The duplicate REPORT is displayed and logged. HashSet enumeration would reorder
            // it between runs; sort it so the diagnostic is reproducible and testable.
            var sorted = new List<string>(duplicates);
            sorted.Sort(StringComparer.Ordinal);
            return sorted;
        }
    }
}
