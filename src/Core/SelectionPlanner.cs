/*
 * Picks or advances the selected spell from a SpellRegistry using an availability predicate
 * supplied by the caller. Choose tries the stored ID, then the preferred ID, then the first
 * available spell in registry order, and returns null if none passes. Cycle moves forward through
 * one selector group, wrapping around and skipping unavailable spells.
 */
using System;
using System.Collections.Generic;

namespace UniversalWand.Core
{
    public static class SelectionPlanner
    {
        public static SpellDefinition Choose(
            SpellRegistry registry, string storedId, string preferredId,
            Func<SpellDefinition, bool> available)
        {
            if (registry == null) throw new ArgumentNullException("registry");
            if (available == null) throw new ArgumentNullException("available");
            if (!string.IsNullOrEmpty(storedId) && registry.TryGet(storedId, out SpellDefinition stored) &&
                available(stored)) return stored;
            if (!string.IsNullOrEmpty(preferredId) && registry.TryGet(preferredId, out SpellDefinition preferred) &&
                available(preferred)) return preferred;
            foreach (SpellDefinition candidate in registry.Ordered())
                if (available(candidate)) return candidate;
            return null;
        }

        public static SpellDefinition Cycle(
            SpellRegistry registry, string selectorGroup, string currentId,
            Func<SpellDefinition, bool> available)
        {
            IReadOnlyList<SpellDefinition> group = registry.Group(selectorGroup);
            if (group.Count == 0) return null;
            // If currentId is not in the group, current stays at -1 and the first step lands on
            // index 0.
            int current = -1;
            for (int i = 0; i < group.Count; i++)
                if (string.Equals(group[i].Id, currentId, StringComparison.Ordinal)) current = i;
            // Steps run from 1 to Count, so the current spell is tried last. With 3 spells and
            // current at 1, indexes 2, 0 and then 1 are checked.
            for (int step = 1; step <= group.Count; step++)
            {
                SpellDefinition candidate = group[(current + step) % group.Count];
                if (available(candidate)) return candidate;
            }
            return null;
        }
    }
}
