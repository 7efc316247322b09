/*
 * Stores a wand's selected spell id in the item's m_customData under a versioned key. Read and
 * Write also migrate or delete any older keys ending in the legacy suffix, so every access leaves
 * only the current key behind.
 */
using System;
using System.Collections.Generic;
using ItemData = ItemDrop.ItemData;

namespace UniversalWand.Game
{
    internal sealed class WandStateStore
    {
        private const string SelectionKey = "universalwand.selected.v2";
        private const string LegacySelectionSuffix = ".universalwand.selected.v1";

        /// <summary>
        /// The current key wins. Otherwise the first legacy key with a non-empty value is used, in
        /// dictionary order. All legacy keys are removed either way, so Read changes the item data.
        /// </summary>
        internal string Read(ItemData wand)
        {
            if (wand?.m_customData == null) return null;
            wand.m_customData.TryGetValue(SelectionKey, out string current);
            var legacyKeys = FindLegacyKeys(wand.m_customData);
            for (int i = 0; i < legacyKeys.Count; i++)
            {
                if (string.IsNullOrEmpty(current) && wand.m_customData.TryGetValue(legacyKeys[i], out string previous))
                    current = previous;
                wand.m_customData.Remove(legacyKeys[i]);
            }
            // An empty result is not written back.
            if (!string.IsNullOrEmpty(current)) wand.m_customData[SelectionKey] = current;
            return current;
        }

        internal void Write(ItemData wand, string spellId)
        {
            if (wand == null) return;
            if (wand.m_customData == null)
                wand.m_customData = new Dictionary<string, string>(StringComparer.Ordinal);

            var legacyKeys = FindLegacyKeys(wand.m_customData);
            for (int i = 0; i < legacyKeys.Count; i++)
                wand.m_customData.Remove(legacyKeys[i]);

            // A null or empty id clears the selection.
            if (string.IsNullOrEmpty(spellId))
                wand.m_customData.Remove(SelectionKey);
            else
                wand.m_customData[SelectionKey] = spellId;
        }

        /// <summary>
        /// Matching keys are collected into a list first, because removing them while enumerating
        /// Keys would throw.
        /// </summary>
        private static List<string> FindLegacyKeys(Dictionary<string, string> data)
        {
            var result = new List<string>();
            foreach (var key in data.Keys)
            {
                if (key != null && key.EndsWith(LegacySelectionSuffix, StringComparison.Ordinal))
                    result.Add(key);
            }
            return result;
        }
    }
}
