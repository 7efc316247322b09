/*
 * Decides, before each attack starts, whether a local player's wand attack runs natively, is
 * handled by the custom spell service, or is blocked. A prefix returning false skips the native
 * attack and uses __result as its return value. The postfix hands the final result to the
 * cast-quality service so that a cast begun in the prefix is completed or closed.
 */
using System;
using HarmonyLib;

namespace UniversalWand.Patches;

[HarmonyPatch(typeof(Humanoid), "StartAttack")]
internal static class WandCastBoundaryPatch
{
    private static bool Prefix(Humanoid __instance, bool secondaryAttack, ref bool __result)
    {
        Player player = __instance as Player;
        bool customSelected = false;
        try
        {
            if (player == null || PatchContext.Items == null)
            {
                return true;
            }

            // When a local player exists, other players' attacks are left alone; with no local
            // player, every player is checked.
            if (Player.m_localPlayer != null && player != Player.m_localPlayer)
            {
                return true;
            }

            ItemDrop.ItemData weapon = player.GetCurrentWeapon();
            if (!PatchContext.Items.IsWand(weapon))
            {
                if (PatchContext.Progression != null)
                {
                    PatchContext.Progression.RecordEquippedSource(player, weapon);
                }

                return true;
            }

            // Read before handling so the catch block knows whether to cancel input.
            customSelected = PatchContext.CustomSpells != null && PatchContext.CustomSpells.IsSelected(player);
            if (PatchContext.CustomSpells != null &&
                PatchContext.CustomSpells.TryHandleAttack(player, weapon, secondaryAttack, out bool handledResult, out bool protectionCast))
            {
                // A protection cast still runs natively, but only after both selection and cast
                // quality accept it; otherwise the attack is refused.
                if (protectionCast)
                {
                    if (PatchContext.Selection != null && PatchContext.CastQualities != null &&
                        PatchContext.Selection.PrepareProtectionCast(player, weapon) &&
                        PatchContext.CastQualities.BeginCast(player, weapon, PatchContext.Items))
                    {
                        return true;
                    }

                    __result = false;
                    return false;
                }

                __result = handledResult;
                return false;
            }

            if (PatchContext.Selection == null || PatchContext.CastQualities == null)
            {
                return true;
            }

            // Both preparation steps must succeed for the native attack to run; if either fails,
            // the prefix returns false without starting it.
            if (PatchContext.Selection.PrepareCast(player, weapon, secondaryAttack) &&
                PatchContext.CastQualities.BeginCast(player, weapon, PatchContext.Items))
            {
                return true;
            }

            __result = false;
            return false;
        }
        catch (Exception ex)
        {
            // Closes any cast the prefix may have begun, then blocks the attack only if a custom
            // spell was selected.
            if (PatchContext.CastQualities != null)
            {
                PatchContext.CastQualities.CompleteStart(player, false);
            }

            PatchContext.LogError?.Invoke(
                "Universal Wand cast preparation failed; " +
                (customSelected ? "custom input was cancelled: " : "vanilla attack processing was preserved: ") +
                ex);

            if (customSelected)
            {
                __result = false;
                return false;
            }

            return true;
        }
    }

    private static void Postfix(Humanoid __instance, bool __result)
    {
        try
        {
            if (PatchContext.CastQualities != null)
            {
                PatchContext.CastQualities.CompleteStart(__instance as Player, __result);
            }
        }
        catch (Exception ex)
        {
            PatchContext.LogError?.Invoke("Universal Wand failed to close a rejected cast cleanly: " + ex);
        }
    }
}
