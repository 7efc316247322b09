using System;
using System.Collections.Generic;
using System.Linq;

namespace UniversalWand.Core
{
    /// <summary>
    /// Wire format is "2|id=quality,id=quality". A null or empty input encodes to just "2|".
    /// </summary>
    public static class ProgressionCodec
    {
        private const string Prefix = "2|";
        // Vanilla tiers run 1..6, Resource Progression to 10, BossStone pushes further.
        // 100 is a rejection CEILING only — above any realistic tier, below any value whose
        // vanilla GetTotalStaffPower arithmetic (base * 1.25^(q-1) * skillFactor) could come
        // near zero and, through the damage formula, heal or nuke.
        internal const int MaximumSupportedQuality = 100;

        public static string Encode(IEnumerable<KeyValuePair<string, int>> qualities)
        {
            if (qualities == null) return Prefix;
            // Invalid entries are dropped before grouping so they can never win the Max. Ordinal
            // ordering makes equal inputs encode identically. For example {b=2, a=3, a=5, c=0}
            // gives "2|a=5,b=2".
            return Prefix + string.Join(",", qualities
                .Where(value => IsSafeId(value.Key) && IsSafeQuality(value.Value))
                .GroupBy(value => value.Key, StringComparer.Ordinal)
                .Select(group => new KeyValuePair<string, int>(group.Key, group.Max(value => value.Value)))
                .OrderBy(value => value.Key, StringComparer.Ordinal)
                .Select(value => value.Key + "=" + value.Value));
        }

        public static Dictionary<string, int> Decode(string value)
        {
            var result = new Dictionary<string, int>(StringComparer.Ordinal);
            // A missing or different prefix yields an empty map instead of a partial parse.
            if (string.IsNullOrEmpty(value) || !value.StartsWith(Prefix, StringComparison.Ordinal)) return result;
            string body = value.Substring(Prefix.Length);
            if (body.Length == 0) return result;
            string[] entries = body.Split(new char[] { ',' }, StringSplitOptions.None);
            for (int i = 0; i < entries.Length; i++)
            {
                int separator = entries[i].LastIndexOf('=');
                // A separator at 0 means an empty ID, and one at the end means an empty quality.
                // Both entries are skipped.
                if (separator <= 0 || separator == entries[i].Length - 1) continue;
                string id = entries[i].Substring(0, separator);
                if (!IsSafeId(id) ||
                    !int.TryParse(entries[i].Substring(separator + 1), out int quality)) continue;
                if (!IsSafeQuality(quality)) continue;
                // Encode folds duplicates with Max; Decode must agree, so one corrupt or
                // contradictory payload cannot present different qualities per consumer.
                if (!result.TryGetValue(id, out int existing) || quality > existing)
                    result[id] = quality;
            }
            return result;
        }

        private static bool IsSafeId(string value)
        {
            // These are the format's own separators; allowing them in an ID would break the round
            // trip.
            return !string.IsNullOrWhiteSpace(value) && value.IndexOfAny(new[] { ',', '|', '=' }) < 0;
        }

        private static bool IsSafeQuality(int value)
        {
            return value >= 1 && value <= MaximumSupportedQuality;
        }
    }
}
