/*
 * Splits the text on commas, trims each piece and keeps each distinct ID once, in first-seen
 * order; null or empty text gives an empty list. For example, " a, b,,a " gives [a, b], while "A"
 * and "a" both stay because matching is case-sensitive.
 */
using System;
using System.Collections.Generic;

namespace UniversalWand.Core
{
    // Reads the legacy v1 unlock value: a comma-separated list of spell IDs.
    public static class StateCodec
    {
        public static IReadOnlyList<string> Decode(string value)
        {
            var result = new List<string>();
            if (string.IsNullOrEmpty(value)) return result;
            foreach (string entry in value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string id = entry.Trim();
                if (id.Length > 0 && !result.Contains(id)) result.Add(id);
            }
            return result;
        }
    }
}
