/*
 * Creates the wand item once as a Jotunn clone of StaffFireball, with a Galdr table recipe and an
 * embedded icon. It tags the clone's item data with a wand marker and recipe stamp, then sets its
 * quality, durability, stack and weight values. On clients the clone's visuals are swapped for
 * wand geometry before the item is handed to ItemManager, and a rejected registration throws.
 * IsWand later recognises wand instances from their prefab name and custom data.
 */
using System;
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UniversalWand.Core;
using UniversalWand.Refunds;
using UniversalWand.Visuals;
using UnityEngine;

namespace UniversalWand.Game;

internal sealed class UniversalWandItemService
{
    /// <summary>
    /// Name of the registered prefab and custom item.
    /// </summary>
    internal const string PrefabName = "UniversalWand";
    private readonly Action<string>? _logInfo;
    private readonly Action<string>? _logWarning;
    private bool _initialized;
    private CustomItem? _customItem;

    /// <summary>
    /// Both properties stay null until Initialize has created the custom item.
    /// </summary>
    internal GameObject? VisualPrefab => _customItem?.ItemPrefab;
    internal ItemDrop.ItemData.SharedData? Identity
        => _customItem?.ItemDrop != null ? _customItem.ItemDrop.m_itemData.m_shared : null;

    internal UniversalWandItemService(Action<string>? logInfo, Action<string>? logWarning)
    {
        _logInfo = logInfo;
        _logWarning = logWarning;
    }

    internal void Initialize()
    {
        if (_initialized) return;
        // The flag is set before any work, so a second call returns at once, even if the first one
        // threw partway.
        _initialized = true;
        // Headless servers get no icon, and their visuals are left as cloned.
        Sprite? sprite = GUIManager.IsHeadless() ? null : WandIconLoader.LoadEmbeddedIcon();
        var def = new ItemConfig
        {
            Name = "$item_universalwand",
            Description = "$item_universalwand_description",
            CraftingStation = "piece_magetable",
            RepairStation = "piece_magetable",
            MinStationLevel = 1,
            Amount = 1,
            Requirements = new[]
            {
                new RequirementConfig("RoundLog", 10, 5, true),
                new RequirementConfig("FineWood", 5, 2, true),
                new RequirementConfig("Silver", 2, 1, true),
                new RequirementConfig("BlackCore", 1, 0, true)
            }
        };
        if (sprite != null) def.Icon = sprite;
        // Clone-derived visuals are Jotunn's structural prefab/shared/hidden-component baseline.
        // Wand-specific geometry and effects are applied immediately at registration.
        _customItem = new CustomItem(PrefabName, "StaffFireball", def);
        ItemDrop drop = _customItem.ItemDrop;
        if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null)
            throw new InvalidOperationException("Jotunn did not create a valid Universal Wand item clone.");
        ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
        // The item data gets its own dictionary before the stamps are written, so the writes do
        // not land in a dictionary that another item may share.
        drop.m_itemData.m_customData = drop.m_itemData.m_customData != null
            ? new System.Collections.Generic.Dictionary<string, string>(drop.m_itemData.m_customData)
            : new System.Collections.Generic.Dictionary<string, string>();
        // Versioned marker written into the prefab's item data.
        drop.m_itemData.m_customData["universalwand.item.v1"] = "1";
        WandRefundPolicy.StampCurrentRecipe(drop.m_itemData.m_customData);
        // Quality runs from 1 to 4. With 200 base and 50 per level, durability at quality 4 is 200
        // + 3 × 50 = 350.
        shared.m_maxQuality = 4;
        shared.m_useDurability = true;
        shared.m_destroyBroken = false;
        shared.m_canBeReparied = true;
        shared.m_maxDurability = 200f;
        shared.m_durabilityPerLevel = 50f;
        // One wand per slot.
        shared.m_maxStackSize = 1;
        shared.m_weight = 1f;
        if (!GUIManager.IsHeadless())
        {
            UniversalWandVisualFactory.ReplaceVisual(_customItem.ItemPrefab, _logWarning);
        }
        if (!ItemManager.Instance.AddItem(_customItem))
            throw new InvalidOperationException("Jotunn rejected Universal Wand item registration.");
        if (_logInfo != null) _logInfo("Registered Universal Wand and Galdr table recipe.");
    }

    /// <summary>
    /// The raw drop prefab name is passed here without GetPrefabName's "(Clone)" stripping.
    /// </summary>
    internal bool IsWand(ItemDrop.ItemData? item)
    {
        return item != null && WandItemIdentity.IsWand(item.m_dropPrefab != null ? item.m_dropPrefab.name : null, item.m_customData);
    }
}
