/*
 * Keeps each player's spell qualities as one encoded string in player.m_customData under a
 * versioned key, with a decoded copy cached per Player. Every read or write first re-reads that
 * string and folds in any legacy unlock keys. The cached dictionary is decoded again only when the
 * string differs from the one it came from. Record only ever raises a quality; it writes the new
 * encoding back and then raises Progressed.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UniversalWand.Core;

namespace UniversalWand.Game;

internal sealed class UnlockService
{
    internal const string SaveKey = "universalwand.progression.v2";
    private const string LegacyUnlockSuffix = ".universalwand.unlocks.v1";

    /// <summary>
    /// Arguments are the player, the spell id and the new quality. Raised only after a stored
    /// quality rises.
    /// </summary>
    internal event Action<Player, string, int>? Progressed;

    internal void Load(Player? player)
    {
        if (player == null) return;
        string? encoded = ReadAndMigrate(player);
        Refresh(_cache.GetOrCreateValue(player), encoded);
    }

    internal bool IsUnlocked(Player? player, string? spellId) => GetQuality(player, spellId) > 0;

    internal int GetQuality(Player? player, string? spellId)
    {
        if (player == null || string.IsNullOrEmpty(spellId)) return 0;
        string? encoded = ReadAndMigrate(player);
        PlayerProgressionCache cache = _cache.GetOrCreateValue(player);
        Refresh(cache, encoded);
        return cache.Qualities.TryGetValue(spellId!, out int quality) ? quality : 0;
    }

    internal bool Record(Player? player, string? spellId, int quality)
    {
        if (player == null || string.IsNullOrEmpty(spellId) || quality < 1) return false;
        // Qualities above the codec's maximum are clamped rather than rejected.
        quality = Math.Min(ProgressionCodec.MaximumSupportedQuality, quality);
        string? encoded = ReadAndMigrate(player);
        PlayerProgressionCache cache = _cache.GetOrCreateValue(player);
        Refresh(cache, encoded);
        // No downgrade: with quality 3 stored, recording 2 or 3 returns false and nothing is
        // written.
        if (cache.Qualities.TryGetValue(spellId!, out int current) && current >= quality) return false;
        cache.Qualities[spellId!] = quality;
        cache.Encoded = ProgressionCodec.Encode(cache.Qualities);
        player.m_customData[SaveKey] = cache.Encoded;
        Progressed?.Invoke(player, spellId!, quality);
        return true;
    }

    /// <summary>
    /// Migration example: a key ending in the legacy suffix that lists spell "a", while "a" already
    /// has quality 3, leaves 3 unchanged. The key is still removed, and that removal alone forces a
    /// re-encode.
    /// </summary>
    private static string? ReadAndMigrate(Player player)
    {
        // A missing dictionary is created so later reads and writes always have one.
        if (player.m_customData == null)
            player.m_customData = new Dictionary<string, string>(StringComparer.Ordinal);
        var customData = player.m_customData;
        customData.TryGetValue(SaveKey, out string? encoded);
        Dictionary<string, int> qualities = ProgressionCodec.Decode(encoded);
        // Matching keys are collected first because removing entries while enumerating Keys would
        // break the enumeration.
        var obsolete = new List<string>();
        foreach (string key in customData.Keys)
            if (key != null && key.EndsWith(LegacyUnlockSuffix, StringComparison.Ordinal)) obsolete.Add(key);
        bool changed = false;
        for (int i = 0; i < obsolete.Count; i++)
        {
            if (customData.TryGetValue(obsolete[i], out string? legacy))
            {
                foreach (string spellId in StateCodec.Decode(legacy))
                    if (!qualities.TryGetValue(spellId, out int current) || current < 1) { qualities[spellId] = 1; changed = true; }
            }
            customData.Remove(obsolete[i]);
            changed = true;
        }
        if (changed)
        {
            encoded = ProgressionCodec.Encode(qualities);
            customData[SaveKey] = encoded;
        }

        return encoded;
    }

    private static void Refresh(PlayerProgressionCache cache, string? encoded)
    {
        // Decoding is skipped when the string is unchanged.
        if (string.Equals(cache.Encoded, encoded, StringComparison.Ordinal)) return;
        cache.Encoded = encoded;
        cache.Qualities = ProgressionCodec.Decode(encoded);
    }

    /// <summary>
    /// A weak table, so a cache entry does not keep its Player alive and disappears once the player
    /// is collected.
    /// </summary>
    private readonly ConditionalWeakTable<Player, PlayerProgressionCache> _cache = new();
    private sealed class PlayerProgressionCache
    {
        internal string? Encoded;
        internal Dictionary<string, int> Qualities = new(StringComparer.Ordinal);
    }
}
