/*
 * Returns a notice text when a plugin with the MagicTweaks GUID is listed in
 * Chainloader.PluginInfos, and null when it is not, so a caller can log it only when present.
 */
using BepInEx.Bootstrap;

namespace UniversalWand.Compatibility;

internal static class MagicTweaksNotice
{
    internal const string PluginGuid = "blacks7ar.MagicTweaks";

    internal static string GetInstalledNotice()
    {
        if (!Chainloader.PluginInfos.ContainsKey(PluginGuid)) return null;
        return "MagicTweaks is installed. Universal Wand does not require it; its staff changes also apply to the spells the wand casts, " +
            "and its secondary attacks may differ from the wand's Enable Alternate Casting setting.";
    }
}
