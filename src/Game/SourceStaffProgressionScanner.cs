/*
 * Tracks which spells the local player has earned by finding source staffs among the items they
 * hold, and decides whether each spell can be offered. SpellRuntimeRegistry maps each spell id to
 * the shared item data of its source prefab in the current ObjectDB; an id missing from that map
 * counts as unresolved, and SpellAvailabilityService then reports quality 0.
 * SourceStaffProgressionScanner periodically walks the equipped weapon and the inventory and
 * records into UnlockService any item whose prefab or shared data matches a source.
 * SourceRegistrationGate lets a one-shot action run once, on a frame after the one that scheduled
 * it, and only for the database that was registered.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UniversalWand.Core;
using UnityEngine;

namespace UniversalWand.Game;

/// <summary>
/// Example: MarkRegistered(db, 100) arms the gate; TryConsume(db, 100) is false because the frame
/// has not advanced, TryConsume(db, 101) is true once, and every later call is false until
/// Schedule(db, n) arms it again.
/// </summary>
internal sealed class SourceRegistrationGate
{
    private object? _registeredDatabase;
    private int _lastRegistrationFrame;
    private bool _pending;

    internal void Reset()
    {
        // Forgetting the database makes every Schedule and TryConsume ignore requests until
        // MarkRegistered names a database again.
        _registeredDatabase = null;
        _pending = false;
    }

    internal void MarkRegistered(object database, int frame)
    {
        _registeredDatabase = database;
        Schedule(database, frame);
    }

    internal void Schedule(object? database, int frame)
    {
        // Requests for any other database, or for null, are dropped, so a stale database cannot
        // re-arm the gate.
        if (database == null || database != _registeredDatabase) return;
        _lastRegistrationFrame = frame;
        _pending = true;
    }

    internal bool TryConsume(object? database, int frame)
    {
        // Requiring a strictly later frame keeps consumption out of the frame that scheduled it.
        if (!_pending || database == null || database != _registeredDatabase || frame <= _lastRegistrationFrame)
            return false;
        _pending = false;
        return true;
    }
}

internal sealed class SourceStaffProgressionScanner
{
    /// <summary>
    /// Seconds of unscaled time between full inventory scans.
    /// </summary>
    private const float ScanInterval = 0.75f;
    private readonly SpellRegistry _registry;
    private readonly SpellRuntimeRegistry _runtime;
    private readonly UnlockService _unlocks;
    private readonly Action<string>? _logWarning;
    /// <summary>
    /// Set after the first logged failure and cleared by the next successful scan, so each run of
    /// consecutive failures logs one warning.
    /// </summary>
    private bool _reportedFailure;
    private float _nextScan;

    internal SourceStaffProgressionScanner(SpellRegistry registry, SpellRuntimeRegistry runtime, UnlockService unlocks,
        Action<string>? logWarning)
    {
        _registry = registry;
        _runtime = runtime;
        _unlocks = unlocks;
        _logWarning = logWarning;
    }

    internal void Tick(Player player, float now)
    {
        // _nextScan starts at 0, so the first call with a non-negative time scans at once. With
        // now = 10 the next scan waits until 10.75, and calls at 10.5 return here.
        if (player == null || now < _nextScan) return;
        // The next deadline is set before the work, so a failing scan retries after the interval,
        // not on every call.
        _nextScan = now + ScanInterval;
        try
        {
            // Load refreshes the player's cached progression and migrates legacy keys before any
            // item is recorded.
            _unlocks.Load(player);
            RecordSourceItem(player, player.GetCurrentWeapon());
            Inventory? inventory = player.GetInventory();
            if (inventory != null)
            {
                List<ItemDrop.ItemData> items = inventory.GetAllItems();
                for (int i = 0; i < items.Count; i++) RecordSourceItem(player, items[i]);
            }
            _reportedFailure = false;
        }
        catch (Exception ex)
        {
            ReportFailure(ex);
        }
    }

    /// <summary>
    /// Lets an equip event record a source at once, without waiting for the next periodic scan.
    /// Errors are reported and turned into false.
    /// </summary>
    internal bool RecordEquippedSource(Player player, ItemDrop.ItemData? item)
    {
        try
        {
            return RecordSourceItem(player, item);
        }
        catch (Exception ex)
        {
            ReportFailure(ex);
            return false;
        }
    }

    private bool RecordSourceItem(Player player, ItemDrop.ItemData? item)
    {
        if (player == null || item == null) return false;
        string? prefab = GetPrefabName(item);
        // Wands are skipped before any source lookup, so a wand is never recorded as a source even
        // if its shared data would match one.
        if (WandItemIdentity.IsWand(prefab, item.m_customData)) return false;
        // The prefab-name lookup is tried first. The runtime shared-data match covers items whose
        // prefab name does not lead to a definition.
        if (!_registry.TryGetSource(prefab, out SpellDefinition? definition)
            && !_runtime.TryMatchSource(item.m_shared, out definition))
            return false;
        // Quality 0 is raised to 1 because Record rejects qualities below 1. True means the stored
        // quality rose.
        return _unlocks.Record(player, definition!.Id, Math.Max(1, item.m_quality));
    }

    internal static string? GetPrefabName(ItemDrop.ItemData item)
    {
        // Example: a drop prefab named "StaffFireball(Clone)" yields "StaffFireball". Only one
        // trailing suffix is removed, matched ordinally, and a missing item or drop prefab yields
        // null.
        string? prefab = item != null && item.m_dropPrefab != null ? item.m_dropPrefab.name : null;
        const string cloneSuffix = "(Clone)";
        return prefab != null && prefab.EndsWith(cloneSuffix, StringComparison.Ordinal)
            ? prefab.Substring(0, prefab.Length - cloneSuffix.Length) : prefab;
    }

    private void ReportFailure(Exception error)
    {
        if (_reportedFailure) return;
        _reportedFailure = true;
        _logWarning?.Invoke("Source-staff progression scan failed safely and will retry: " + error);
    }
}

internal sealed class SpellAvailabilityService
{
    private readonly SpellRuntimeRegistry _runtime;
    private readonly UnlockService _unlocks;
    private readonly Func<bool>? _unlockAllForTesting;
    private readonly Func<SpellDefinition, bool>? _networkSupports;

    internal SpellAvailabilityService(SpellRuntimeRegistry runtime, UnlockService unlocks,
        Func<bool>? unlockAllForTesting, Func<SpellDefinition, bool>? networkSupports = null)
    {
        _runtime = runtime;
        _unlocks = unlocks;
        _unlockAllForTesting = unlockAllForTesting;
        _networkSupports = networkSupports;
    }

    internal bool IsAvailable(Player player, SpellDefinition definition) => GetQuality(player, definition) > 0;

    /// <summary>
    /// Returns 0 when the spell has no resolved source or the network check rejects it, whatever
    /// the player has earned. Otherwise the earned quality and the unlock-all switch are combined
    /// by ProgressionOverridePlanner.
    /// </summary>
    internal int GetQuality(Player player, SpellDefinition definition)
    {
        if (player == null || definition == null || !_runtime.IsResolved(definition.Id) || (_networkSupports != null && !_networkSupports(definition)))
            return 0;
        int earned = _unlocks.GetQuality(player, definition.Id);
        bool unlockAll = _unlockAllForTesting != null && _unlockAllForTesting();
        return ProgressionOverridePlanner.GetEffectiveQuality(earned, unlockAll);
    }

    internal bool IsResolved(SpellDefinition? definition)
        => definition != null && _runtime.IsResolved(definition.Id);
}

internal sealed class SpellRuntimeRegistry
{
    private readonly SpellRegistry _definitions;
    /// <summary>
    /// Spell id to the shared data of its source prefab, filled only by Resolve.
    /// </summary>
    private readonly Dictionary<string, ItemDrop.ItemData.SharedData> _sources = new(StringComparer.Ordinal);
    /// <summary>
    /// Source prefab names already warned about, so each missing prefab is logged once until it
    /// resolves again.
    /// </summary>
    private readonly HashSet<string> _reportedMissing = new(StringComparer.Ordinal);

    internal SpellRuntimeRegistry(SpellRegistry definitions)
    {
        _definitions = definitions;
    }

    internal void Resolve(ObjectDB? objectDb, Action<string>? logWarning)
    {
        // A null database keeps the previous mapping instead of clearing it.
        if (objectDb == null) return;
        // Clearing first means a spell whose prefab is absent from this database becomes
        // unresolved, even if an earlier database had it.
        _sources.Clear();
        foreach (SpellDefinition definition in _definitions.Ordered())
        {
            if (string.IsNullOrEmpty(definition.SourcePrefab)) continue;
            GameObject prefab = objectDb.GetItemPrefab(definition.SourcePrefab);
            ItemDrop? drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null)
            {
                _sources[definition.Id] = drop.m_itemData.m_shared;
                // Forgetting the warning lets a prefab that goes missing again later be reported
                // again.
                _reportedMissing.Remove(definition.SourcePrefab);
            }
            else if (logWarning != null && _reportedMissing.Add(definition.SourcePrefab))
                logWarning("Source prefab is unavailable after item registration; spell disabled: " + definition.SourcePrefab);
        }
    }

    internal bool IsResolved(string? spellId) => spellId != null && _sources.ContainsKey(spellId);

    internal bool TryGetSource(string? spellId, out ItemDrop.ItemData.SharedData? shared)
    {
        if (spellId != null) return _sources.TryGetValue(spellId, out shared);
        shared = null;
        return false;
    }

    /// <summary>
    /// Returns the first source found while enumerating the dictionary that both matches and has a
    /// definition. A matching source whose id has no definition is skipped.
    /// </summary>
    internal bool TryMatchSource(ItemDrop.ItemData.SharedData? shared, out SpellDefinition? definition)
    {
        if (shared != null)
            foreach (KeyValuePair<string, ItemDrop.ItemData.SharedData> source in _sources)
                if (Matches(source.Value, shared) && _definitions.TryGet(source.Key, out definition)) return true;
        definition = null;
        return false;
    }

    /// <summary>
    /// Any one test is enough: the same shared object, the same non-empty name token, the same
    /// attack object, or the same projectile prefab on two non-null attacks.
    /// </summary>
    private static bool Matches(ItemDrop.ItemData.SharedData? source, ItemDrop.ItemData.SharedData? candidate)
    {
        if (source == null || candidate == null) return false;
        if (ReferenceEquals(source, candidate)) return true;
        if (!string.IsNullOrEmpty(source.m_name) && string.Equals(source.m_name, candidate.m_name, StringComparison.Ordinal)) return true;
        if (source.m_attack != null && ReferenceEquals(source.m_attack, candidate.m_attack)) return true;
        return source.m_attack != null && candidate.m_attack != null && source.m_attack.m_attackProjectile != null
            && ReferenceEquals(source.m_attack.m_attackProjectile, candidate.m_attack.m_attackProjectile);
    }
}
