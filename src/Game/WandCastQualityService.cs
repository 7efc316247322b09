/*
 * Temporarily replaces a wand's m_quality during a cast with a value stored earlier through Set,
 * and remembers the real quality so it can be put back. BeginCast swaps the value in and records a
 * pending ActiveCast. CompleteStart clears the pending flag, or ends the cast if the start was
 * rejected. Tick ends casts once the player dies, stops attacking or changes weapon, and EndCast
 * or RestoreAll restore the real value. SuspendForSave shows the original quality while it is
 * held, and supports nesting.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace UniversalWand.Game
{
    internal sealed class WandCastQualityService
    {
        /// <summary>
        /// Requested qualities are held weakly, but active casts are held in a strong dictionary,
        /// so an item stays referenced until its cast ends.
        /// </summary>
        private readonly ConditionalWeakTable<ItemDrop.ItemData, QualityBox> _qualities = new ConditionalWeakTable<ItemDrop.ItemData, QualityBox>();
        private readonly Dictionary<ItemDrop.ItemData, ActiveCast> _active = new Dictionary<ItemDrop.ItemData, ActiveCast>();

        /// <summary>
        /// Values below 1 are ignored and leave any earlier request in place.
        /// </summary>
        internal void Set(ItemDrop.ItemData wand, int quality)
        {
            if (wand == null || quality < 1)
            {
                return;
            }

            _qualities.GetOrCreateValue(wand).Value = quality;
        }

        internal bool BeginCast(Player player, ItemDrop.ItemData wand, UniversalWandItemService items)
        {
            if (player == null || wand == null || items == null || !items.IsWand(wand) || !_qualities.TryGetValue(wand, out var box) || box.Value < 1)
            {
                return false;
            }

            // A repeated BeginCast keeps the OriginalQuality recorded the first time, so the
            // boosted value can never be mistaken for the real one.
            if (_active.TryGetValue(wand, out var active))
            {
                active.EffectiveQuality = box.Value;
                active.StartPending = false;
                ApplyVisibleQuality(active);
                return true;
            }

            // The real quality is recorded here before the item's value is overwritten on the next
            // step.
            _active.Add(wand, new ActiveCast
            {
                Item = wand,
                Player = player,
                OriginalQuality = wand.m_quality,
                EffectiveQuality = box.Value,
                StartPending = true
            });
            wand.m_quality = box.Value;
            return true;
        }

        /// <summary>
        /// Only the first pending cast found for this player is resolved. If it was accepted, just
        /// its flag is cleared; if rejected, it is ended.
        /// </summary>
        internal void CompleteStart(Player player, bool accepted)
        {
            if (player == null || _active.Count == 0)
            {
                return;
            }

            ItemDrop.ItemData reject = null;
            foreach (var entry in _active)
            {
                var cast = entry.Value;
                if (cast.Player != player || !cast.StartPending)
                {
                    continue;
                }

                cast.StartPending = false;
                if (accepted)
                {
                    break;
                }

                reject = cast.Item;
                break;
            }

            // EndCast runs after the loop because removing from a Dictionary while enumerating it
            // throws InvalidOperationException.
            if (reject != null)
            {
                EndCast(reject);
            }
        }

        internal void Tick(Player player)
        {
            // A null player means there is no one to track, so every active cast is restored.
            if (player == null)
            {
                RestoreAll();
                return;
            }

            if (_active.Count == 0)
            {
                return;
            }

            List<ItemDrop.ItemData> stale = null;
            foreach (var entry in _active)
            {
                var cast = entry.Value;
                if (cast.Player != player)
                {
                    continue;
                }

                // The boosted value is reapplied each tick, which undoes any change other code
                // made to m_quality in the meantime.
                if (player.IsDead() || !player.InAttack() || player.GetCurrentWeapon() != cast.Item)
                {
                    (stale ?? (stale = new List<ItemDrop.ItemData>())).Add(cast.Item);
                }
                else if (cast.Item != null)
                {
                    ApplyVisibleQuality(cast);
                }
            }

            // Stale casts are collected first and ended only after enumeration finishes, for the
            // same reason as in CompleteStart.
            if (stale != null)
            {
                for (int i = 0; i < stale.Count; i++)
                {
                    EndCast(stale[i]);
                }
            }
        }

        /// <summary>
        /// Returns null when the item has no active cast, and a using block accepts that null. Each
        /// call raises SaveDepth, and a depth above zero makes the item show its original quality.
        /// </summary>
        internal IDisposable SuspendForSave(ItemDrop.ItemData item)
        {
            if (item == null || !_active.TryGetValue(item, out var cast))
            {
                return null;
            }

            var suspension = new SaveSuspension(this, cast);
            cast.SaveDepth++;
            ApplyVisibleQuality(cast);
            return suspension;
        }

        private void ResumeAfterSave(ActiveCast cast)
        {
            if (cast.SaveDepth > 0)
            {
                cast.SaveDepth--;
            }

            // The value is reapplied only if the same cast record is still active, so a suspension
            // outliving its cast cannot touch a later cast on the same item.
            if (_active.TryGetValue(cast.Item, out var current) && ReferenceEquals(current, cast))
            {
                ApplyVisibleQuality(cast);
            }
        }

        /// <summary>
        /// Example: with OriginalQuality 1 and EffectiveQuality 4, the item shows 1 while any save
        /// suspension is held and 4 otherwise.
        /// </summary>
        private static void ApplyVisibleQuality(ActiveCast cast)
        {
            cast.Item.m_quality = cast.SaveDepth > 0 ? cast.OriginalQuality : cast.EffectiveQuality;
        }

        /// <summary>
        /// A clone made from a wand during a cast gets the real quality, not the boosted one copied
        /// from the original item.
        /// </summary>
        internal void RestoreCloneQuality(ItemDrop.ItemData original, ItemDrop.ItemData clone)
        {
            if (original != null && clone != null && !ReferenceEquals(original, clone) && _active.TryGetValue(original, out var cast))
            {
                clone.m_quality = cast.OriginalQuality;
            }
        }

        /// <summary>
        /// Returns the recorded real quality during a cast, otherwise the item's own quality
        /// clamped to at least 1; for example, m_quality 0 gives 1, and a null item gives 1.
        /// </summary>
        internal int GetPhysicalQuality(ItemDrop.ItemData item)
        {
            return item != null && _active.TryGetValue(item, out var cast) ? cast.OriginalQuality : (item == null ? 1 : Math.Max(1, item.m_quality));
        }

        internal void EndCast(ItemDrop.ItemData wand)
        {
            if (wand == null || !_active.TryGetValue(wand, out var cast))
            {
                return;
            }

            wand.m_quality = cast.OriginalQuality;
            _active.Remove(wand);
        }

        internal void RestoreAll()
        {
            foreach (var cast in _active.Values)
            {
                if (cast.Item != null)
                {
                    cast.Item.m_quality = cast.OriginalQuality;
                }
            }

            _active.Clear();
        }

        private sealed class QualityBox
        {
            internal int Value;
        }

        private sealed class ActiveCast
        {
            internal ItemDrop.ItemData Item;
            internal Player Player;
            internal int OriginalQuality;
            internal int EffectiveQuality;
            internal bool StartPending;
            internal int SaveDepth;
        }

        private sealed class SaveSuspension : IDisposable
        {
            private WandCastQualityService _owner;
            private readonly ActiveCast _cast;

            internal SaveSuspension(WandCastQualityService owner, ActiveCast cast)
            {
                _owner = owner;
                _cast = cast;
            }

            /// <summary>
            /// Clearing _owner first makes Dispose run ResumeAfterSave at most once, so disposing
            /// twice does not lower SaveDepth twice.
            /// </summary>
            public void Dispose()
            {
                var owner = _owner;
                _owner = null;
                owner?.ResumeAfterSave(_cast);
            }
        }
    }
}
