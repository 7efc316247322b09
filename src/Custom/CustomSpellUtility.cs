/*
 * Shared helpers for custom spells: checking that the local player owns its network object,
 * deciding whether a collider may be damaged, testing floats for finiteness, and locating the wand
 * tip.
 */
using BepInEx.Logging;
using HarmonyLib;
using UniversalWand.Patches;
using UnityEngine;

namespace UniversalWand.Custom
{
    static class CustomSpellUtility
    {
        /// <summary>
        /// Returns true only for the local, living player whose ZNetView is valid and owned here.
        /// </summary>
        internal static bool IsOwner(Player player)
        {
            if (player == null || player != Player.m_localPlayer || player.IsDead()) return false;
            var zn = player.GetComponent<ZNetView>();
            return zn != null && zn.IsValid() && zn.IsOwner();
        }
        internal static IDestructible FindDestructible(Collider collider) { return collider != null ? collider.GetComponentInParent<IDestructible>() : null; }
        /// <summary>
        /// A collider under the caster's own hierarchy is never a target.
        /// </summary>
        internal static bool CanDamage(Player caster, Collider collider)
        {
            if (caster == null || collider == null || collider.transform.IsChildOf(caster.transform)) return false;
            var target = FindDestructible(collider); if (target == null) return false;
            var character = target as Character;
            if (character != null)
            {
                if (character == caster || character.IsDead()) return false;
                // Players can be hurt only when both sides have PvP enabled.
                if (character.IsPlayer()) return caster.IsPVPEnabled() && character.IsPVPEnabled();
                if (character.IsTamed()) return false;
                var ai = character.GetBaseAI();
                // Untamed creatures count when BaseAI treats them as enemies or when their AI can
                // be aggravated.
                return BaseAI.IsEnemy(caster, character) || (ai != null && ai.IsAggravatable());
            }
            // For destructibles that are not characters, the answer is PrivateArea's access check
            // at the collider's position.
            return PrivateArea.CheckAccess(collider.transform.position, 0, false, true);
        }
        internal static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
        internal static bool Finite(Vector3 value) { return Finite(value.x) && Finite(value.y) && Finite(value.z); }
        /// <summary>
        /// Looks for a "WandTip" transform directly under "UniversalWandModel" in the right-hand
        /// item. Without one, it uses a point 0.4 ahead of the eye and 0.25 below it.
        /// </summary>
        internal static Vector3 Tip(Player player)
        {
            var equipment = player.GetVisEquipment();
            if (equipment != null && equipment.m_rightHand != null)
                foreach (var t in equipment.m_rightHand.GetComponentsInChildren<Transform>())
                    if (t.name == "WandTip" && t.parent != null && t.parent.name == "UniversalWandModel") return t.position;
            return player.GetEyePoint() + player.transform.forward * 0.4f - Vector3.up * 0.25f;
        }
    }
}
