/*
 * Once per second, looks for the local, owned, living player and offers each eligible wand to the
 * refund engine. The engine uses the ledger and a Destination that delivers materials to the
 * inventory or the ground. The first wand that yields a real outcome ends the scan. Deferred
 * results retry on the next tick. Complete, failed and already-claimed outcomes mark the player
 * handled for the session, save the profile and post a chat notice. Errors are logged at most once
 * per player.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UniversalWand.Game;

namespace UniversalWand.Refunds;

/// <summary>Scans the local player once per second and returns old-recipe materials a single time.</summary>
internal sealed class WandRefundService
{
    private readonly UniversalWandItemService _items;
    private readonly WandRefundEngine _engine;
    private readonly Action<string> _log;
    private float _nextScan;
    /// <summary>
    /// Players already finished this session; checked before any other work.
    /// </summary>
    private readonly HashSet<long> _handled = new HashSet<long>();
    /// <summary>
    /// Players whose deferral or scan error has already been logged, so repeated ticks do not flood
    /// the log.
    /// </summary>
    private readonly HashSet<long> _reported = new HashSet<long>();

    internal WandRefundService(UniversalWandItemService items, string directory, Action<string> log)
    {
        _items = items;
        _engine = new WandRefundEngine(new WandRefundLedger(directory));
        _log = log;
    }

    internal void Tick()
    {
        // Unscaled time keeps the one-second interval even when game time is paused or slowed.
        if (Time.unscaledTime < _nextScan)
        {
            return;
        }

        _nextScan = Time.unscaledTime + 1f;
        // Requires a living player who is not teleporting, plus the game, chat and object
        // database, before doing anything.
        Player player = Player.m_localPlayer;
        if (player == null || player.IsDead() || player.IsTeleporting() ||
            global::Game.instance == null || Chat.instance == null || ObjectDB.instance == null)
        {
            return;
        }

        ZNetView netView = player.GetComponent<ZNetView>();
        if (netView == null || !netView.IsValid() || !netView.IsOwner())
        {
            return;
        }

        long playerId = player.GetPlayerID();
        if (playerId == 0L || _handled.Contains(playerId))
        {
            return;
        }

        try
        {
            PlayerProfile profile = global::Game.instance.GetPlayerProfile();
            // Skips when the active profile belongs to a different player id.
            if (profile == null || profile.GetPlayerID() != playerId)
            {
                return;
            }

            if (player.m_customData == null)
            {
                player.m_customData = new Dictionary<string, string>(StringComparer.Ordinal);
            }

            // Character data holding this key marks the player handled without offering any wand.
            if (player.m_customData.ContainsKey("universalwand.oldrecipe.refund.v1"))
            {
                _handled.Add(playerId);
                return;
            }

            Inventory inventory = player.GetInventory();
            if (inventory == null)
            {
                return;
            }

            List<ItemDrop.ItemData> items = inventory.GetAllItems();
            for (int i = 0; i < items.Count; i++)
            {
                ItemDrop.ItemData item = items[i];
                if (item == null || !_items.IsWand(item))
                {
                    continue;
                }

                // Each wand is judged on its own. Its cheat flag, its crafter id and both
                // custom-data maps feed the policy.
                var candidate = new RefundCandidate
                {
                    IsWand = true,
                    Cheated = item.m_cheated,
                    PlayerId = playerId,
                    ProfileId = profile.GetPlayerID(),
                    RecordedCrafter = item.m_crafterID,
                    ItemData = item.m_customData,
                    CharacterData = player.m_customData
                };
                if (!WandRefundPolicy.Eligible(candidate))
                {
                    continue;
                }

                RefundResult result = _engine.TryRefund(candidate, new Destination(player, inventory));
                // Deferred stops the whole scan without marking the player, so the next tick tries
                // again. An error is logged only the first time.
                if (result.Outcome == RefundOutcome.Deferred)
                {
                    if (result.Error != null && _reported.Add(playerId))
                    {
                        _log?.Invoke("Wand refund deferred before delivery: " + result.Error);
                    }

                    return;
                }

                // None moves on to the next wand in the inventory.
                if (result.Outcome == RefundOutcome.None)
                {
                    continue;
                }

                // The player is marked before saving, so a failed save cannot lead to a second
                // attempt this session. The ledger file still holds the claim.
                _handled.Add(playerId);
                try
                {
                    // Saves the profile at once so the delivered items reach the save.
                    global::Game.instance.SavePlayerProfile(false, false);
                }
                catch (Exception ex)
                {
                    _log?.Invoke("Wand refund game save failed; durable claim retained: " + ex);
                }

                if (result.Outcome == RefundOutcome.Complete)
                {
                    Chat.instance.AddString("[Universal Wand] The wand now costs fewer materials to craft. Your old crafting materials have been returned: 20 Yggdrasil wood, 30 refined eitr, 5 black cores and 2 red gemstones. Any items that did not fit are on the ground at your feet. You keep your wand.");
                    _log?.Invoke("Wand old-recipe refund completed once: " + result.Added + " items in inventory, " + result.Dropped + " items on ground.");
                }
                else if (result.Outcome == RefundOutcome.Failed)
                {
                    _log?.Invoke("Wand refund STOPPED with its permanent claim retained; do not automatically retry. Confirmed inventory=" + result.Added + ", ground=" + result.Dropped + ". " + result.Error);
                    Chat.instance.AddString("[Universal Wand] The wand recipe is cheaper, but your material refund stopped after an error. It will not retry automatically, to avoid duplicate items. Check the Universal Wand log before any manual recovery.");
                }
                else if (result.Outcome == RefundOutcome.AlreadyClaimed)
                {
                    Chat.instance.AddString("[Universal Wand] A previous material-refund claim already exists for this character, so no second refund was created. If that refund was interrupted, check the Universal Wand log before any manual recovery.");
                }

                return;
            }
        }
        catch (Exception ex)
        {
            if (_reported.Add(playerId))
            {
                _log?.Invoke("Wand refund scan failed safely: " + ex);
            }
        }
    }

    /// <summary>
    /// Delivers materials for the engine. Prepare must run first to fix the drop point and build
    /// one clean template per material prefab.
    /// </summary>
    private sealed class Destination : IRefundDestination
    {
        private readonly Player _player;
        private readonly Inventory _inventory;
        private Vector3 _dropPoint;
        private readonly Dictionary<string, ItemDrop.ItemData> _templates = new Dictionary<string, ItemDrop.ItemData>(StringComparer.Ordinal);

        internal Destination(Player player, Inventory inventory)
        {
            _player = player;
            _inventory = inventory;
        }

        public bool Prepare(IReadOnlyList<RefundMaterial> materials)
        {
            // The drop point sits a quarter unit above the player's position; a non-finite
            // position makes preparation fail.
            _dropPoint = _player.transform.position + Vector3.up * 0.25f;
            if (!Finite(_dropPoint.x) || !Finite(_dropPoint.y) || !Finite(_dropPoint.z))
            {
                return false;
            }

            foreach (RefundMaterial material in materials)
            {
                GameObject prefab = ObjectDB.instance.GetItemPrefab(material.Prefab);
                ItemDrop itemDrop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                ItemDrop.ItemData template = itemDrop != null ? itemDrop.m_itemData : null;
                // Each material needs an item prefab with item data, a stack size of at least one
                // and a network view, and must be registered in the scene; otherwise preparation
                // fails.
                if (template == null || template.m_shared == null || template.m_shared.m_maxStackSize < 1 ||
                    prefab.GetComponent<ZNetView>() == null || ZNetScene.instance == null ||
                    ZNetScene.instance.GetPrefab(material.Prefab) == null)
                {
                    return false;
                }

                // Cloned so that the edits below touch only the copy. Crafter, quality, variant,
                // cheat flag and custom data are reset so the refunds arrive as plain stacks.
                template = template.Clone();
                template.m_dropPrefab = prefab;
                template.m_stack = 1;
                template.m_quality = 1;
                template.m_variant = 0;
                template.m_crafterID = 0L;
                template.m_crafterName = "";
                template.m_cheated = false;
                template.m_customData = new Dictionary<string, string>(StringComparer.Ordinal);
                // A prefab listed twice makes Add throw.
                _templates.Add(material.Prefab, template);
            }

            return true;
        }

        public bool CanAddOne(RefundMaterial material)
        {
            // Asks about a single unit, matching AddOne's one-at-a-time delivery.
            return _inventory.CanAddItem(_templates[material.Prefab], 1);
        }

        public bool AddOne(RefundMaterial material)
        {
            // Each added unit is a fresh clone, so the template itself never enters the inventory.
            ItemDrop.ItemData item = _templates[material.Prefab].Clone();
            item.m_stack = 1;
            return _inventory.AddItem(item);
        }

        public void Drop(RefundMaterial material, int amount)
        {
            ItemDrop.ItemData template = _templates[material.Prefab];
            while (amount > 0)
            {
                // Splits the amount into stacks no larger than the item's maximum. For 30 items
                // with a maximum of 20, it drops 20 and then 10.
                int stack = Math.Min(amount, template.m_shared.m_maxStackSize);
                ItemDrop.ItemData item = template.Clone();
                item.m_stack = stack;
                // A null drop throws; stacks already dropped stay on the ground.
                if (ItemDrop.DropItem(item, stack, _dropPoint, Quaternion.identity) == null)
                {
                    throw new InvalidOperationException("Native refund drop returned no item; stopped without retrying.");
                }

                amount -= stack;
            }
        }

        private static bool Finite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }
}
