/*
 * Positive recorded qualities pass through unchanged, zero becomes 1 only when unlock-all is on,
 * and negative values throw.
 */
using System;

namespace UniversalWand.Core
{
    public static class ProgressionOverridePlanner
    {
        public static int GetEffectiveQuality(int recordedQuality, bool unlockAllForTesting)
        {
            if (recordedQuality < 0) throw new ArgumentOutOfRangeException("recordedQuality");
            if (recordedQuality > 0) return recordedQuality;
            return unlockAllForTesting ? 1 : 0;
        }
    }
}
