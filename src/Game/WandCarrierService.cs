/*
 * Makes a custom wand item travel as a StaffFireball by tagging its custom data with
 * "universalwand.item.v1" and pointing its drop prefab at a carrier object returned by a delegate.
 * MigrateLegacyLoad rewrites save data whose prefab hash is "UniversalWand" into that same carrier
 * form. RestoreLocalItem runs PrepareForNetwork first and then gives the item its own shallow copy
 * of the identity SharedData. A weak table records which items have already received that copy.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using UniversalWand.Core;
using UnityEngine;

namespace UniversalWand.Game
{
    internal sealed class WandCarrierService
    {
        /// <summary>
        /// Reflection is needed because MemberwiseClone is protected; the copy it makes is shallow,
        /// so any reference fields still point at the same objects as the source.
        /// </summary>
        private static readonly MethodInfo CloneShared = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
        private readonly Func<GameObject> _carrier;
        private readonly Func<ItemDrop.ItemData.SharedData> _identity;
        private readonly ConditionalWeakTable<ItemDrop.ItemData, Hydrated> _hydrated =
            new ConditionalWeakTable<ItemDrop.ItemData, Hydrated>();

        internal WandCarrierService(Func<GameObject> carrier, Func<ItemDrop.ItemData.SharedData> identity)
        {
            _carrier = carrier;
            _identity = identity;
        }

        /// <summary>
        /// Data is changed only when the hash matches "UniversalWand". The dictionary is copied
        /// into a new ordinal one instead of being edited in place, so the caller's original
        /// instance is left untouched.
        /// </summary>
        internal static void MigrateLegacyLoad(ref int prefabHash, ref Dictionary<string, string> customData)
        {
            if (prefabHash != "UniversalWand".GetStableHashCode())
            {
                return;
            }

            customData = customData == null
                ? new Dictionary<string, string>(StringComparer.Ordinal)
                : new Dictionary<string, string>(customData, StringComparer.Ordinal);
            customData["universalwand.item.v1"] = "1";
            prefabHash = "StaffFireball".GetStableHashCode();
        }

        /// <summary>
        /// This returns false for a null or non-wand item and throws when the carrier cannot be
        /// resolved. Otherwise it adds the marker and swaps the drop prefab.
        /// </summary>
        internal bool PrepareForNetwork(ItemDrop.ItemData item)
        {
            if (item == null || !WandItemIdentity.IsWand(item.m_dropPrefab != null ? item.m_dropPrefab.name : null, item.m_customData))
            {
                return false;
            }

            var carrier = _carrier();
            if (carrier == null)
            {
                throw new InvalidOperationException("The vanilla wand carrier StaffFireball is unavailable.");
            }

            if (item.m_customData == null)
            {
                item.m_customData = new Dictionary<string, string>(StringComparer.Ordinal);
            }

            item.m_customData["universalwand.item.v1"] = "1";
            item.m_dropPrefab = carrier;
            return true;
        }

        internal bool RestoreLocalItem(ItemDrop.ItemData item)
        {
            if (!PrepareForNetwork(item))
            {
                return false;
            }

            // The identity delegate can yield null, and in that case the item is left prepared but
            // without its own data.
            var identity = _identity();
            if (identity == null)
            {
                return false;
            }

            // A fresh copy is made when the item has never been hydrated, or when its m_shared is
            // the same object as the carrier prefab's. Without that check, later writes to the
            // item's data would change the prefab that every StaffFireball shares.
            bool loadedIdentity = _hydrated.TryGetValue(item, out _);
            ItemDrop prefabItem = item.m_dropPrefab.GetComponent<ItemDrop>();
            bool transientPrefabView = prefabItem != null && item.m_shared == prefabItem.m_itemData.m_shared;
            if (!loadedIdentity || transientPrefabView)
            {
                item.m_shared = (ItemDrop.ItemData.SharedData)CloneShared.Invoke(identity, null);
                _hydrated.GetValue(item, _ => new Hydrated());
            }

            return true;
        }

        /// <summary>
        /// This is an empty marker. The weak table drops the entry once its item is
        /// garbage-collected.
        /// </summary>
        private sealed class Hydrated
        {
        }
    }
}
