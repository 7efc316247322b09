/*
 * Gives projectiles a clone of a wand item carrying the quality it had at capture time, and
 * returns non-wand items unchanged. Each snapshot is recorded in a weak table, so passing a
 * snapshot back returns it as is instead of cloning it again.
 */
using System.Runtime.CompilerServices;
using UnityEngine;

namespace UniversalWand.Game
{
    internal sealed class WandProjectileSnapshotService
    {
        private readonly ConditionalWeakTable<ItemDrop.ItemData, SnapshotMarker> _snapshots = new ConditionalWeakTable<ItemDrop.ItemData, SnapshotMarker>();

        internal ItemDrop.ItemData Capture(ItemDrop.ItemData item, UniversalWandItemService items)
        {
            if (items == null || !items.IsWand(item))
            {
                return item;
            }

            if (_snapshots.TryGetValue(item, out _))
            {
                return item;
            }

            // Quality is read before Clone and assigned again afterwards, so the snapshot keeps
            // this moment's value even if cloning alters m_quality.
            int quality = item.m_quality;
            var snapshot = item.Clone();
            snapshot.m_quality = quality;
            _snapshots.Add(snapshot, new SnapshotMarker());
            return snapshot;
        }

        private sealed class SnapshotMarker
        {
        }
    }
}
