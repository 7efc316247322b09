/*
 * Before projectiles, spawn abilities and area effects run their setup, the item they receive may
 * be swapped for a snapshot from the projectile-snapshot service.
 */
using System;
using HarmonyLib;

namespace UniversalWand.Patches;

internal static class WandProjectileSnapshotHooks
{
    /// <summary>
    /// Takes the item by reference so the caller's Setup argument itself changes.
    /// </summary>
    internal static void Capture(ref ItemDrop.ItemData item)
    {
        try
        {
            if (PatchContext.ProjectileSnapshots != null)
            {
                // The item is replaced only after Capture returns, so an exception leaves the
                // original reference in place for the native setup.
                item = PatchContext.ProjectileSnapshots.Capture(item, PatchContext.Items);
            }
        }
        catch (Exception ex)
        {
            PatchContext.LogError?.Invoke("Universal Wand could not capture delayed spell data; native effect setup was preserved: " + ex);
        }
    }
}

[HarmonyPatch(typeof(Projectile), "Setup")]
internal static class WandProjectileSetupPatch
{
    private static void Prefix(ref ItemDrop.ItemData item)
    {
        WandProjectileSnapshotHooks.Capture(ref item);
    }
}

[HarmonyPatch(typeof(SpawnAbility), "Setup")]
internal static class WandSpawnAbilitySetupPatch
{
    private static void Prefix(ref ItemDrop.ItemData item)
    {
        WandProjectileSnapshotHooks.Capture(ref item);
    }
}

[HarmonyPatch(typeof(Aoe), "Setup")]
internal static class WandAoeSetupPatch
{
    private static void Prefix(ref ItemDrop.ItemData item)
    {
        WandProjectileSnapshotHooks.Capture(ref item);
    }
}
