/*
 * Keeps wand items that ride on the staff prefab consistent through inventory adds, ground drops,
 * cloning, saving and network sync. Inventory-add and drop-load hooks funnel into Restore for item
 * data, and into RestoreDrop for world drops. RestoreDrop also rewrites the drop's network prefab
 * and visual. Items about to be dropped, cloned or saved are put into network form first, and
 * GetPrefabName reports the staff name, so the network sees only the staff. Adding a wand by name
 * opens a craft scope around the call and stamps the current recipe on the result.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Managers;
using UniversalWand.Core;
using UniversalWand.Refunds;
using UniversalWand.Visuals;

namespace UniversalWand.Patches;

/// <summary>Restores Wand identity and visuals on items carried by the staff prefab.</summary>
internal static class WandCarrierHooks
{
    /// <summary>
    /// Runs the carrier restore first, then passes the wand test result and the item's custom data
    /// to the craft-scope stamp. An item without a drop prefab is tested with a null name.
    /// </summary>
    internal static void Restore(ItemDrop.ItemData item)
    {
        if (PatchContext.Carriers != null)
        {
            PatchContext.Carriers.RestoreLocalItem(item);
        }

        if (item != null)
        {
            string prefabName = item.m_dropPrefab != null ? item.m_dropPrefab.name : null;
            WandCraftScope.StampIfCreating(WandItemIdentity.IsWand(prefabName, item.m_customData), item.m_customData);
        }
    }

    internal static void RestoreDrop(ItemDrop drop, bool initializeNetwork)
    {
        // Continues only when the carrier service reports that it restored this drop's item, so
        // ordinary drops pass through untouched.
        if (drop == null || PatchContext.Carriers == null || !PatchContext.Carriers.RestoreLocalItem(drop.m_itemData))
        {
            return;
        }

        ZNetView netView = drop.GetComponent<ZNetView>();
        // Only the Awake path, and only the owner of a live ZDO, rewrites network data.
        if (initializeNetwork && netView != null && netView.IsOwner() && netView.GetZDO() != null)
        {
            ZDO zdo = netView.GetZDO();
            // A ZDO still registered under the wand prefab hash is switched to the staff prefab
            // hash, which matches the name GetPrefabName reports.
            if (zdo.GetPrefab() == "UniversalWand".GetStableHashCode())
            {
                zdo.SetPrefab("StaffFireball".GetStableHashCode());
            }

            ItemDrop.SaveToZDO(drop.m_itemData, zdo, -1);
        }

        // Skipped on headless instances. The child lookups at both paths stop repeated calls, such
        // as Awake followed by Load, from adding a second model.
        if (!GUIManager.IsHeadless() && PatchContext.Items != null &&
            drop.transform.Find("attach/UniversalWandModel") == null &&
            drop.transform.Find("UniversalWandModel") == null)
        {
            UniversalWandVisualFactory.RestoreDropVisual(drop.gameObject, PatchContext.Items.VisualPrefab);
        }
    }
}

[HarmonyPatch(typeof(ZNetView), "GetPrefabName")]
internal static class WandNetworkPrefabPatch
{
    private static void Postfix(ref string __result)
    {
        if (__result == "UniversalWand")
        {
            __result = "StaffFireball";
        }
    }
}

[HarmonyPatch(typeof(Inventory), "AddItem", new Type[] { typeof(ItemDrop.ItemData) })]
internal static class WandInventoryAddPatch
{
    private static void Prefix(ItemDrop.ItemData item)
    {
        WandCarrierHooks.Restore(item);
    }
}

[HarmonyPatch(typeof(Inventory), "AddItem", new Type[] { typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int), typeof(bool) })]
internal static class WandInventoryPositionAddPatch
{
    private static void Prefix(ItemDrop.ItemData item)
    {
        WandCarrierHooks.Restore(item);
    }
}

[HarmonyPatch(typeof(Inventory), "AddItem", new Type[] { typeof(ItemDrop.ItemData), typeof(Vector2i) })]
internal static class WandInventoryGridAddPatch
{
    private static void Prefix(ItemDrop.ItemData item)
    {
        WandCarrierHooks.Restore(item);
    }
}

[HarmonyPatch(typeof(Inventory), "AddItem", new Type[]
{
    typeof(int), typeof(int), typeof(float), typeof(Vector2i), typeof(bool), typeof(int), typeof(int),
    typeof(long), typeof(string), typeof(Dictionary<string, string>), typeof(int), typeof(bool), typeof(bool), typeof(bool)
})]
internal static class WandInventoryLegacyLoadPatch
{
    // Rewrites the prefab hash and custom data by reference before the original load reads them.
    private static void Prefix(ref int prefabHash, ref Dictionary<string, string> customData)
    {
        UniversalWand.Game.WandCarrierService.MigrateLegacyLoad(ref prefabHash, ref customData);
    }
}

[HarmonyPatch(typeof(ItemDrop), "Awake")]
internal static class WandDropAwakePatch
{
    private static void Postfix(ItemDrop __instance)
    {
        WandCarrierHooks.RestoreDrop(__instance, true);
    }
}

[HarmonyPatch(typeof(ItemDrop), "Load")]
internal static class WandDropLoadPatch
{
    private static void Postfix(ItemDrop __instance)
    {
        WandCarrierHooks.RestoreDrop(__instance, false);
    }
}

[HarmonyPatch(typeof(ItemDrop), "LoadFromZDO")]
internal static class WandDropDataLoadPatch
{
    private static void Postfix(ItemDrop.ItemData itemData)
    {
        WandCarrierHooks.Restore(itemData);
    }
}

[HarmonyPatch(typeof(ItemDrop), "DropItem")]
internal static class WandDropSpawnPatch
{
    /// <summary>
    /// The item is prepared before the original drops it, so the spawned object is built from its
    /// network form. The postfix then restores the drop, which ignores a null result.
    /// </summary>
    private static void Prefix(ItemDrop.ItemData item)
    {
        if (PatchContext.Carriers != null)
        {
            PatchContext.Carriers.PrepareForNetwork(item);
        }
    }

    private static void Postfix(ItemDrop __result)
    {
        WandCarrierHooks.RestoreDrop(__result, false);
    }
}

[HarmonyPatch(typeof(Inventory), "AddItem", new Type[]
{
    typeof(string), typeof(int), typeof(int), typeof(int), typeof(long), typeof(string), typeof(Vector2i), typeof(bool), typeof(bool), typeof(bool)
})]
internal static class WandCraftReceiptPatch
{
    // First priority opens the craft scope ahead of other prefixes. The scope is entered only for
    // the wand name; otherwise the state is null.
    [HarmonyPriority(Priority.First)]
    private static void Prefix(string name, out IDisposable __state)
    {
        __state = name == "UniversalWand" ? WandCraftScope.Enter() : null;
    }

    private static void Postfix(string name, ItemDrop.ItemData __result)
    {
        if (name != "UniversalWand" || __result == null)
        {
            return;
        }

        // Custom data may be null on a fresh item, so an ordinal dictionary is created before the
        // recipe stamp.
        if (__result.m_customData == null)
        {
            __result.m_customData = new Dictionary<string, string>(StringComparer.Ordinal);
        }

        WandRefundPolicy.StampCurrentRecipe(__result.m_customData);
    }

    // Disposes the scope even when the original threw, and returns the exception unchanged so that
    // it still propagates.
    private static Exception Finalizer(Exception __exception, IDisposable __state)
    {
        __state?.Dispose();
        return __exception;
    }
}

[HarmonyPatch(typeof(ItemDrop.ItemData), "Clone", new Type[0])]
internal static class WandItemClonePatch
{
    /// <summary>
    /// Lets the cast-quality service restore the clone's quality from the source item, then puts
    /// the clone into network form.
    /// </summary>
    private static void Postfix(ItemDrop.ItemData __instance, ItemDrop.ItemData __result)
    {
        if (PatchContext.CastQualities != null)
        {
            PatchContext.CastQualities.RestoreCloneQuality(__instance, __result);
        }

        if (PatchContext.Carriers != null)
        {
            PatchContext.Carriers.PrepareForNetwork(__result);
        }
    }
}

[HarmonyPatch(typeof(ItemDrop.ItemData), "Save", new Type[] { typeof(ZPackage) })]
internal static class WandItemSavePatch
{
    // The item is put into network form first, then cast quality is suspended. The finalizer
    // disposes the returned handle after the save, whether or not the save throws.
    private static void Prefix(ItemDrop.ItemData __instance, out IDisposable __state)
    {
        __state = null;
        if (PatchContext.Carriers != null)
        {
            PatchContext.Carriers.PrepareForNetwork(__instance);
        }

        __state = PatchContext.CastQualities != null ? PatchContext.CastQualities.SuspendForSave(__instance) : null;
    }

    private static Exception Finalizer(Exception __exception, IDisposable __state)
    {
        __state?.Dispose();
        return __exception;
    }
}
