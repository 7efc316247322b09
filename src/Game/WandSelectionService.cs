/*
 * Chooses which native spell a wand casts and prepares the wand for each attack. Slot and group
 * requests cycle through a selector group, passing over spells that are not available. During an
 * attack the choice is queued per player, and FlushQueued applies it later. PrepareCast resolves
 * the selection, with fallbacks in EnsureSelected, and picks a route through SecondaryCastPlanner.
 * That route is either the selected spell or an alternate trollstav or protection spell, which the
 * executor prepares. The result is recorded per wand, so presses made during the same attack are
 * only checked against that record. Selected ids are persisted through WandStateStore.
 */
using System;
using System.Runtime.CompilerServices;
using UniversalWand.Core;
using UniversalWand.UI;
using UnityEngine;

namespace UniversalWand.Game
{
    internal sealed class WandSelectionService
    {
        private readonly SpellRegistry _registry;
        private readonly SpellAvailabilityService _availability;
        private readonly WandStateStore _state;
        private readonly VanillaAttackExecutor _executor;
        private readonly UniversalWandItemService _itemService;
        private readonly WandFeedback _feedback;
        private readonly Func<bool> _alternateCastingEnabled;
        private readonly Action<string> _logInfo;
        private readonly Action<string> _logWarning;
        private readonly Action<Player> _nativeSelected;
        private readonly Action<Player> _nativeQueued;
        /// <summary>
        /// At most one pending choice per player; a later request overwrites it.
        /// </summary>
        private readonly ConditionalWeakTable<Player, PendingSelection> _queued = new();
        /// <summary>
        /// Records what was last prepared on each wand, for CanContinuePreparedCast.
        /// </summary>
        private readonly ConditionalWeakTable<ItemDrop.ItemData, PreparedCast> _prepared = new();

        internal WandSelectionService(
            SpellRegistry registry,
            SpellAvailabilityService availability,
            WandStateStore state,
            VanillaAttackExecutor executor,
            UniversalWandItemService itemService,
            WandFeedback feedback,
            Func<bool> alternateCastingEnabled,
            Action<string> logInfo,
            Action<string> logWarning,
            Action<Player> nativeSelected = null,
            Action<Player> nativeQueued = null)
        {
            _registry = registry;
            _availability = availability;
            _state = state;
            _executor = executor;
            _itemService = itemService;
            _feedback = feedback;
            // Read at every cast and check, so changing the option takes effect on the next press.
            _alternateCastingEnabled = alternateCastingEnabled ?? throw new ArgumentNullException(nameof(alternateCastingEnabled));
            _logInfo = logInfo;
            _logWarning = logWarning;
            _nativeSelected = nativeSelected;
            _nativeQueued = nativeQueued;
        }

        internal void RequestSlot(Player player, int slot)
        {
            if (player == null) return;
            var wand = player.GetCurrentWeapon();
            if (!_itemService.IsWand(wand)) return;
            if (!_registry.TryGetSlot(slot, out SpellDefinition definition)) return;

            SpellDefinition selected = definition;
            // A group with several members cycles from the current selection instead of jumping to
            // this slot's spell. A null result is reported as locked.
            if (_registry.Group(definition.SelectorGroup).Count > 1)
            {
                selected = Cycle(player, wand, definition.SelectorGroup);
            }
            else if (!_availability.IsAvailable(player, selected))
            {
                selected = null;
            }

            // requestedId only appears in the locked log message.
            RequestSelected(player, wand, selected, definition.Id);
        }

        internal void RequestGroup(Player player, string selectorGroup)
        {
            if (player == null) return;
            var wand = player.GetCurrentWeapon();
            if (!_itemService.IsWand(wand)) return;
            RequestSelected(player, wand, Cycle(player, wand, selectorGroup), selectorGroup);
        }

        private SpellDefinition Cycle(Player player, ItemDrop.ItemData wand, string selectorGroup)
        {
            var current = _state.Read(wand);
            // During an attack, cycling starts from the pending spell for this wand, so repeated
            // presses keep advancing.
            if (player.InAttack() && _queued.TryGetValue(player, out PendingSelection pending)
                && ReferenceEquals(pending.Wand, wand) && !string.IsNullOrEmpty(pending.SpellId))
            {
                current = pending.SpellId;
            }

            return SelectionPlanner.Cycle(
                _registry,
                selectorGroup,
                current,
                value => _availability.IsAvailable(player, value));
        }

        private void RequestSelected(
            Player player,
            ItemDrop.ItemData wand,
            SpellDefinition selected,
            string requestedId)
        {
            if (selected is null)
            {
                _logInfo?.Invoke(
                    "Selection key was detected, but the requested spell is locked: "
                    + requestedId + ".");
                _feedback.ShowLocked();
                return;
            }

            // The choice is queued, and the queued callback is notified; the wand is left
            // untouched mid-attack.
            if (player.InAttack())
            {
                PendingSelection pending = _queued.GetOrCreateValue(player);
                pending.SpellId = selected.Id;
                pending.Wand = wand;
                _nativeQueued?.Invoke(player);
                return;
            }

            Apply(player, wand, selected, feedback: true);
        }

        internal void CancelQueued(Player player)
        {
            if (player != null) _queued.Remove(player);
        }

        internal void FlushQueued(Player player)
        {
            if (player == null) return;
            if (!_queued.TryGetValue(player, out PendingSelection pending)
                || string.IsNullOrEmpty(pending.SpellId))
            {
                return;
            }

            var current = player.GetCurrentWeapon();
            // A pending choice is discarded if the wand changed or the player died, but kept while
            // the attack continues.
            if (!ReferenceEquals(pending.Wand, current) || player.IsDead())
            {
                _queued.Remove(player);
                return;
            }
            if (player.InAttack()) return;

            var id = pending.SpellId;
            // Removed before Apply, so a failed Apply is not retried on later flushes.
            _queued.Remove(player);
            // Availability is checked again because it may have changed since the request.
            if (_itemService.IsWand(current)
                && _registry.TryGet(id, out SpellDefinition definition)
                && _availability.IsAvailable(player, definition))
            {
                Apply(player, current, definition, feedback: true);
            }
        }

        internal bool PrepareCast(Player player, ItemDrop.ItemData wand, bool secondaryAttack)
        {
            // Mid-attack nothing is prepared again; the press only continues if the earlier
            // preparation still holds.
            if (player != null && player.InAttack())
                return CanContinuePreparedCast(player, wand, secondaryAttack);

            SpellDefinition selected = EnsureSelected(player, wand);
            if (selected is null)
            {
                _feedback.ShowNoSpells();
                return false;
            }

            if (!_availability.IsAvailable(player, selected))
                return false;

            SecondaryCastRoute route = SecondaryCastPlanner.Choose(
                secondaryAttack && _alternateCastingEnabled(),
                string.Equals(selected.Id, "vanilla.dead_raiser", StringComparison.Ordinal));
            // The Selected route prepares the chosen spell; any other route prepares the alternate
            // through PrepareSecondary.
            bool prepared = route == SecondaryCastRoute.Selected
                ? _executor.Prepare(wand, selected, _availability.GetQuality(player, selected))
                : PrepareAlternateCast(player, wand, route);
            if (prepared)
            {
                PreparedCast cast = _prepared.GetOrCreateValue(wand);
                cast.SelectedId = selected.Id;
                cast.TargetId = route == SecondaryCastRoute.Selected
                    ? selected.Id : AlternateTargetId(route);
                cast.SecondaryAttack = secondaryAttack;
                cast.Route = route;
                // Keeps the wand's current shared-data reference, so a later check can detect that
                // it was swapped.
                cast.View = wand.m_shared;
            }
            return prepared;
        }

        /// <summary>
        /// Prepares the protection alternate directly, and records nothing in _prepared.
        /// </summary>
        internal bool PrepareProtectionCast(Player player, ItemDrop.ItemData wand)
        {
            if (player == null || player.InAttack() || !_itemService.IsWand(wand)) return false;

            return PrepareAlternateCast(player, wand, SecondaryCastRoute.Protection);
        }

        private bool CanContinuePreparedCast(
            Player player,
            ItemDrop.ItemData wand,
            bool secondaryAttack)
        {
            // Continuing needs a record for this wand from the same button, the same shared-data
            // instance and an unchanged stored selection.
            if (wand is null || !_prepared.TryGetValue(wand, out PreparedCast cast)
                || cast.SecondaryAttack != secondaryAttack || !ReferenceEquals(cast.View, wand.m_shared)
                || !string.Equals(cast.SelectedId, _state.Read(wand), StringComparison.Ordinal))
            {
                return false;
            }

            // Respect a live option change on the next discrete press instead
            // of silently letting an already-queued native swing finish under
            // older settings.
            SecondaryCastRoute expected = SecondaryCastPlanner.Choose(
                secondaryAttack && _alternateCastingEnabled(),
                string.Equals(cast.SelectedId, "vanilla.dead_raiser", StringComparison.Ordinal));
            // The route must also match the current setting, and the target spell must still exist
            // and be available.
            return expected == cast.Route
                && _registry.TryGet(cast.TargetId, out SpellDefinition target)
                && _availability.IsAvailable(player, target);
        }

        /// <summary>
        /// Every route other than Trollstav maps to protection.
        /// </summary>
        private static string AlternateTargetId(SecondaryCastRoute route)
            => route == SecondaryCastRoute.Trollstav
                ? "vanilla.trollstav"
                : "vanilla.protection";

        private bool PrepareAlternateCast(
            Player player,
            ItemDrop.ItemData wand,
            SecondaryCastRoute route)
        {
            string id = AlternateTargetId(route);
            // A missing or unavailable alternate shows the locked message; an executor failure
            // shows the alternate-unavailable message.
            if (!_registry.TryGet(id, out SpellDefinition definition)
                || !_availability.IsAvailable(player, definition))
            {
                _feedback.ShowLocked();
                return false;
            }
            if (!_executor.PrepareSecondary(
                wand,
                definition,
                _availability.GetQuality(player, definition)))
            {
                _feedback.ShowAlternateUnavailable();
                return false;
            }
            return true;
        }

        /// <summary>
        /// Fallback order is the stored id, then "vanilla.frost", then the first available spell in
        /// registry order. With none available, the stored selection is cleared and null returned.
        /// If the executor cannot prepare, it returns null and leaves the stored value unchanged.
        /// </summary>
        internal SpellDefinition EnsureSelected(Player player, ItemDrop.ItemData wand)
        {
            if (player == null || !_itemService.IsWand(wand)) return null;

            var current = _state.Read(wand);
            if (!_registry.TryGet(current, out SpellDefinition selected)
                || !_availability.IsAvailable(player, selected))
            {
                if (!_registry.TryGet("vanilla.frost", out selected)
                    || !_availability.IsAvailable(player, selected))
                {
                    selected = null;
                    var ordered = _registry.Ordered();
                    for (int i = 0; i < ordered.Count; i++)
                    {
                        if (!_availability.IsAvailable(player, ordered[i])) continue;
                        selected = ordered[i];
                        break;
                    }
                }
            }

            if (selected is null)
            {
                _state.Write(wand, null);
                return null;
            }

            if (!_executor.Prepare(
                wand,
                selected,
                _availability.GetQuality(player, selected)))
            {
                return null;
            }
            // The id is written only when it changed; Read has already moved any legacy key over.
            if (!string.Equals(current, selected.Id, StringComparison.Ordinal))
                _state.Write(wand, selected.Id);
            return selected;
        }

        /// <summary>
        /// The executor must succeed before anything is stored, so a failed source keeps the
        /// previous selection and shows an error.
        /// </summary>
        private void Apply(Player player, ItemDrop.ItemData wand, SpellDefinition definition, bool feedback)
        {
            var quality = _availability.GetQuality(player, definition);
            if (!_executor.Prepare(wand, definition, quality))
            {
                _logWarning?.Invoke(
                    "Selection key was detected, but the live source could not be applied: "
                    + definition.Id + " / " + definition.SourcePrefab + ".");
                _feedback.ShowSourceUnavailable();
                return;
            }

            _state.Write(wand, definition.Id);
            _nativeSelected?.Invoke(player);
            _logInfo?.Invoke("Selected Universal Wand spell: " + definition.Id + " level " + quality + ".");
            if (feedback) _feedback.ShowSelected(player, definition, quality);
        }

        private sealed class PendingSelection
        {
            internal string SpellId;
            internal ItemDrop.ItemData Wand;
        }

        /// <summary>
        /// The record PrepareCast saves for one wand.
        /// </summary>
        private sealed class PreparedCast
        {
            internal string SelectedId;
            internal string TargetId;
            internal bool SecondaryAttack;
            internal SecondaryCastRoute Route;
            internal ItemDrop.ItemData.SharedData View;
        }

    }
}
