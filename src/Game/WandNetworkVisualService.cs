/*
 * Rewrites the item hashes and qualities a player's VisEquipment sends and shows, so a wand is
 * broadcast as its selected spell's staff and drawn locally as the wand. MapOutgoing runs only for
 * the local player's owned ZDO: it replaces the outgoing hash and quality and writes a marker and
 * physical quality per slot into the ZDO. MapVisual reads those ZDO values on any player and
 * switches the shown hash to "UniversalWand" when WandNetworkRules.ShowWand agrees. Tick pushes
 * the right-hand item again whenever the selection or quality changes.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using UniversalWand.Core;
using UnityEngine;

namespace UniversalWand.Game
{
    internal sealed class WandNetworkVisualService
    {
        internal const string RightMarker = "universalwand.right.v1";
        internal const string BackMarker = "universalwand.back.v1";
        private const string RightQuality = "universalwand.right_quality.v1";
        private const string BackQuality = "universalwand.back_quality.v1";
        /// <summary>
        /// The hidden right item is read through reflection. When the field is not found,
        /// HiddenWand returns null and the back slot is treated as holding no wand.
        /// </summary>
        private static readonly FieldInfo HiddenRightItem = typeof(Humanoid).GetField("m_hiddenRightItem", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        private readonly SpellRegistry _registry;
        private readonly WandStateStore _state;
        private readonly SpellAvailabilityService _availability;
        private readonly UniversalWandItemService _items;
        private readonly WandCastQualityService _qualities;
        /// <summary>
        /// The ZNetView is cached per VisEquipment in a weak table, so entries disappear with their
        /// equipment.
        /// </summary>
        private readonly ConditionalWeakTable<VisEquipment, ViewLink> _links =
            new ConditionalWeakTable<VisEquipment, ViewLink>();
        /// <summary>
        /// These fields remember what Tick last pushed, so it can skip unchanged frames.
        /// </summary>
        private Player _lastPlayer;
        private ItemDrop.ItemData _lastItem;
        private int _lastHash;
        private int _lastQuality;

        internal WandNetworkVisualService(SpellRegistry registry, WandStateStore state, SpellAvailabilityService availability, UniversalWandItemService items, WandCastQualityService qualities)
        {
            _registry = registry;
            _state = state;
            _availability = availability;
            _items = items;
            _qualities = qualities;
        }

        /// <summary>
        /// The override view is used when set, otherwise the nearest parent ZNetView. The lookup is
        /// retried on later calls while the cached value is still null.
        /// </summary>
        private ZNetView GetView(VisEquipment equipment)
        {
            var link = _links.GetValue(equipment, _ => new ViewLink());
            if (link.View == null)
            {
                link.View = equipment.m_nViewOverride != null
                    ? equipment.m_nViewOverride
                    : equipment.GetComponentInParent<ZNetView>();
            }

            return link.View;
        }

        /// <summary>
        /// An unknown or unset selection leaves definition null, and the hash then comes from
        /// EquippedPrefab(null).
        /// </summary>
        private int SelectedHash(ItemDrop.ItemData wand, out SpellDefinition definition)
        {
            _registry.TryGet(_state.Read(wand), out definition);
            return WandNetworkRules.EquippedPrefab(definition != null ? definition.SourcePrefab : null).GetStableHashCode();
        }

        private ItemDrop.ItemData HiddenWand(Player player)
        {
            return HiddenRightItem == null ? null : HiddenRightItem.GetValue(player) as ItemDrop.ItemData;
        }

        internal void MapOutgoing(VisEquipment equipment, bool back, ref int hash, ref int quality)
        {
            // Armor stands and non-player equipment are skipped without touching the ZDO.
            if (equipment == null || !equipment.m_isPlayer || equipment.m_isArmorStand)
            {
                return;
            }

            var player = equipment.m_playerComponent != null ? equipment.m_playerComponent : equipment.GetComponentInParent<Player>();
            if (player == null || player != Player.m_localPlayer)
            {
                return;
            }

            var view = GetView(equipment);
            if (view == null || !view.IsOwner() || view.GetZDO() == null)
            {
                return;
            }

            var zdo = view.GetZDO();
            var item = back ? HiddenWand(player) : player.GetCurrentWeapon();
            string marker = back ? BackMarker : RightMarker;
            string qualityKey = back ? BackQuality : RightQuality;
            SpellDefinition selected = null;
            int selectedHash = _items.IsWand(item) ? SelectedHash(item, out selected) : 0;
            // Markers are cleared when the slot is empty, when it holds no wand, or when the hash
            // is not the carrier, the legacy "UniversalWand" or the already-mapped hash. That last
            // case lets a repeated call with the rewritten hash pass through.
            if (hash == 0 || !_items.IsWand(item) || (hash != "StaffFireball".GetStableHashCode() && hash != "UniversalWand".GetStableHashCode() && hash != selectedHash))
            {
                zdo.Set(marker, 0);
                zdo.Set(qualityKey, 0);
                return;
            }

            hash = selectedHash;
            int physical = _qualities.GetPhysicalQuality(item);
            // The sent quality comes from spell availability when a spell is selected, otherwise
            // from the physical quality, and is clamped to at least 1.
            quality = Math.Max(1, selected != null ? _availability.GetQuality(player, selected) : physical);
            zdo.Set(marker, hash);
            // The ZDO stores the physical quality, so other clients draw the wand at its real
            // level, not at the spell's quality.
            zdo.Set(qualityKey, physical);
        }

        internal void MapVisual(VisEquipment equipment, bool back, ref int hash, ref int quality)
        {
            if (equipment == null || !equipment.m_isPlayer || equipment.m_isArmorStand)
            {
                return;
            }

            // This runs for remote players too, since it depends only on what the owner wrote into
            // the ZDO.
            var view = GetView(equipment);
            var zdo = view != null ? view.GetZDO() : null;
            if (zdo == null || !WandNetworkRules.ShowWand(hash, zdo.GetInt(back ? BackMarker : RightMarker, 0), _items.Identity != null))
            {
                return;
            }

            hash = "UniversalWand".GetStableHashCode();
            // A missing key reads as 1, and any stored 0 is clamped up to 1.
            quality = Math.Max(1, zdo.GetInt(back ? BackQuality : RightQuality, 1));
        }

        internal void Tick(Player player)
        {
            var item = player != null ? player.GetCurrentWeapon() : null;
            // Clearing _lastItem forces a push the next time a wand is held, even if it is the
            // same one as before.
            if (!_items.IsWand(item))
            {
                _lastItem = null;
                _lastPlayer = player;
                return;
            }

            int hash = SelectedHash(item, out var definition);
            int quality = Math.Max(1, definition != null ? _availability.GetQuality(player, definition) : _qualities.GetPhysicalQuality(item));
            // When the player, item, hash and quality all match the last push, the call returns
            // without touching the equipment.
            if (_lastPlayer == player && ReferenceEquals(_lastItem, item) && _lastHash == hash && _lastQuality == quality)
            {
                return;
            }

            var equipment = player.GetVisEquipment();
            // The last-pushed fields stay unchanged here, so the push is retried on the next tick.
            if (equipment == null)
            {
                return;
            }

            // Both the networked right item and its local visual are set with the same hash and
            // quality.
            equipment.SetRightItem(hash, quality);
            equipment.SetRightItemVisual(hash, quality);
            _lastPlayer = player;
            _lastItem = item;
            _lastHash = hash;
            _lastQuality = quality;
        }

        private sealed class ViewLink
        {
            internal ZNetView View;
        }
    }
}
