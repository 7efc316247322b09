/*
 * Static slots that hand the plugin's services to Harmony patch methods. Each field is a plain
 * static with no locking. A patch that runs while a slot is unset sees null, and invoking a null
 * LogError throws, so patch code must check before use.
 */
using System;
using UniversalWand.Core;
using UniversalWand.Custom;
using UniversalWand.Game;

namespace UniversalWand.Patches;

/// <summary>The plugin's services that the Harmony patches reach; filled in Awake and cleared in OnDestroy.</summary>
internal static class PatchContext
{
    internal static SpellRegistry Registry;
    internal static UnlockService Unlocks;
    internal static WandCastQualityService CastQualities;
    internal static WandProjectileSnapshotService ProjectileSnapshots;
    internal static WandCarrierService Carriers;
    internal static WandNetworkVisualService NetworkVisuals;
    internal static SourceStaffProgressionScanner Progression;
    internal static UniversalWandItemService Items;
    internal static WandSelectionService Selection;
    internal static CustomSpellController CustomSpells;
    internal static Action<string> LogError;
}
