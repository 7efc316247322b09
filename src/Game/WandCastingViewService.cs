/*
 * Switches a wand's m_shared to a shallow copy of a spell's source SharedData, so the wand attacks
 * like that spell. Identity fields are copied back from the wand's own data so it still looks and
 * behaves like the wand. For each wand, a weak cache holds a copy of the SharedData seen on the
 * first call as the identity, plus one cached view per spell id. ApplyNativeSecondary builds an
 * uncached view whose secondary attack is the source's primary attack.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using UniversalWand.Core;

namespace UniversalWand.Game
{
    internal sealed class WandCastingViewService
    {
        private static readonly MethodInfo MemberwiseCloneMethod = typeof(object)
            .GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
        /// <summary>
        /// This runtime registry provides the source SharedData for each spell id, and missing ids
        /// make both apply methods return false.
        /// </summary>
        private readonly SpellRuntimeRegistry _runtime;
        private readonly ConditionalWeakTable<ItemDrop.ItemData, ItemViews> _cache =
            new ConditionalWeakTable<ItemDrop.ItemData, ItemViews>();

        internal WandCastingViewService(SpellRuntimeRegistry runtime)
        {
            _runtime = runtime;
        }

        internal bool Apply(ItemDrop.ItemData wand, SpellDefinition definition)
        {
            if (wand == null || definition == null || wand.m_shared == null)
            {
                return false;
            }

            if (!_runtime.TryGetSource(definition.Id, out var source))
            {
                return false;
            }

            // The identity is captured only on the first call for a wand. That call must happen
            // while m_shared still holds the wand's own data, because later calls never refresh
            // it.
            var views = _cache.GetValue(wand, key => new ItemViews(Clone(key.m_shared)));
            // Cached views are reused, so the identity fields are copied once per wand and spell
            // id, and later changes to the source do not reach an existing view.
            if (!views.Views.TryGetValue(definition.Id, out var view))
            {
                view = Clone(source);
                PreserveWandIdentity(view, views.Identity);
                views.Views.Add(definition.Id, view);
            }

            // Only the reference is swapped, and this class never puts back the wand's previous
            // SharedData.
            wand.m_shared = view;
            return true;
        }

        internal bool ApplyNativeSecondary(ItemDrop.ItemData wand, SpellDefinition target)
        {
            if (wand == null || target == null || wand.m_shared == null)
            {
                return false;
            }

            if (!_runtime.TryGetSource(target.Id, out var source) || source.m_attack == null)
            {
                return false;
            }

            var views = _cache.GetValue(wand, key => new ItemViews(Clone(key.m_shared)));
            // A new copy is built on every call and not cached, unlike Apply.
            var view = Clone(source);
            PreserveWandIdentity(view, views.Identity);
            // The secondary attack points at the source's primary attack object itself, not a
            // copy, so both share one Attack instance.
            view.m_secondaryAttack = source.m_attack;
            wand.m_shared = view;
            return true;
        }

        /// <summary>
        /// This throws when the reflection lookup for MemberwiseClone failed, instead of returning
        /// a null view.
        /// </summary>
        private static ItemDrop.ItemData.SharedData Clone(ItemDrop.ItemData.SharedData source)
        {
            if (MemberwiseCloneMethod == null)
            {
                throw new InvalidOperationException("MemberwiseClone is unavailable.");
            }

            return (ItemDrop.ItemData.SharedData)MemberwiseCloneMethod.Invoke(source, null);
        }

        /// <summary>
        /// Copies naming, icons, stacking, quality scaling, weight, value, teleport, equip and
        /// durability fields, and leaves every other field, such as the attacks, as they came from
        /// the source. Array fields like icons and variants are shared by reference.
        /// </summary>
        private static void PreserveWandIdentity(ItemDrop.ItemData.SharedData target, ItemDrop.ItemData.SharedData identity)
        {
            target.m_name = identity.m_name;
            target.m_subtitle = identity.m_subtitle;
            target.m_dlc = identity.m_dlc;
            target.m_itemType = identity.m_itemType;
            target.m_attachOverride = identity.m_attachOverride;
            target.m_icons = identity.m_icons;
            target.m_description = identity.m_description;
            target.m_maxStackSize = identity.m_maxStackSize;
            target.m_autoStack = identity.m_autoStack;
            target.m_maxQuality = identity.m_maxQuality;
            target.m_scaleByQuality = identity.m_scaleByQuality;
            target.m_weight = identity.m_weight;
            target.m_scaleWeightByQuality = identity.m_scaleWeightByQuality;
            target.m_value = identity.m_value;
            target.m_teleportable = identity.m_teleportable;
            target.m_questItem = identity.m_questItem;
            target.m_equipDuration = identity.m_equipDuration;
            target.m_variants = identity.m_variants;
            target.m_useDurability = identity.m_useDurability;
            target.m_destroyBroken = identity.m_destroyBroken;
            target.m_canBeReparied = identity.m_canBeReparied;
            target.m_maxDurability = identity.m_maxDurability;
            target.m_durabilityPerLevel = identity.m_durabilityPerLevel;
            target.m_useDurabilityDrain = identity.m_useDurabilityDrain;
            target.m_durabilityDrain = identity.m_durabilityDrain;
        }

        /// <summary>
        /// Identity is the wand's captured data, and Views maps spell id to its prepared SharedData
        /// using ordinal comparison.
        /// </summary>
        private sealed class ItemViews
        {
            internal readonly ItemDrop.ItemData.SharedData Identity;
            internal readonly Dictionary<string, ItemDrop.ItemData.SharedData> Views =
                new Dictionary<string, ItemDrop.ItemData.SharedData>(StringComparer.Ordinal);

            internal ItemViews(ItemDrop.ItemData.SharedData identity)
            {
                Identity = identity;
            }
        }
    }
}
