/*
 * Rewrites item hash and quality by reference before the VisEquipment setters use them. The three
 * item setters go through MapOutgoing and the two render setters through MapVisual, and each call
 * says whether the back slot is meant. When no network-visual service is set, the values pass
 * through unchanged.
 */
using HarmonyLib;

namespace UniversalWand.Patches;

[HarmonyPatch(typeof(VisEquipment), "SetRightItem")]
internal static class WandRightNetworkPatch
{
    private static void Prefix(VisEquipment __instance, ref int itemHash, ref int quality)
    {
        PatchContext.NetworkVisuals?.MapOutgoing(__instance, false, ref itemHash, ref quality);
    }
}

[HarmonyPatch(typeof(VisEquipment), "SetRightItemVisual")]
internal static class WandRightVisualNetworkPatch
{
    /// <summary>
    /// SetRightItemVisual is mapped the same way as SetRightItem, so both right-hand entry points
    /// yield the same values.
    /// </summary>
    private static void Prefix(VisEquipment __instance, ref int itemHash, ref int quality)
    {
        PatchContext.NetworkVisuals?.MapOutgoing(__instance, false, ref itemHash, ref quality);
    }
}

[HarmonyPatch(typeof(VisEquipment), "SetRightBackItem")]
internal static class WandBackNetworkPatch
{
    private static void Prefix(VisEquipment __instance, ref int itemHash, ref int quality)
    {
        PatchContext.NetworkVisuals?.MapOutgoing(__instance, true, ref itemHash, ref quality);
    }
}

[HarmonyPatch(typeof(VisEquipment), "SetRightHandEquipped")]
internal static class WandRightRenderPatch
{
    private static void Prefix(VisEquipment __instance, ref int hash, ref int quality)
    {
        PatchContext.NetworkVisuals?.MapVisual(__instance, false, ref hash, ref quality);
    }
}

[HarmonyPatch(typeof(VisEquipment), "SetBackEquipped")]
internal static class WandBackRenderPatch
{
    private static void Prefix(VisEquipment __instance, ref int rightItem, ref int rightQuality)
    {
        PatchContext.NetworkVisuals?.MapVisual(__instance, true, ref rightItem, ref rightQuality);
    }
}
