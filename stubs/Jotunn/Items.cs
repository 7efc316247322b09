// Stand-in for Jotunn's item registration: ItemConfig and RequirementConfig, CustomItem cloning its base
// prefab from ObjectDB, and ItemManager raising OnVanillaItemsAvailable when the game's ObjectDB wakes,
// then adding the registered items and recipes to ObjectDB and ZNetScene and raising OnItemsRegistered.
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Configs
{
    public class RequirementConfig
    {
        public RequirementConfig(string item, int amount, int amountPerLevel, bool recover)
        {
            Item = item;
            Amount = amount;
            AmountPerLevel = amountPerLevel;
            Recover = recover;
        }

        public string Item { get; }
        public int Amount { get; }
        public int AmountPerLevel { get; }
        public bool Recover { get; }

        internal Piece.Requirement GetRequirement()
        {
            GameObject prefab = ObjectDB.instance.GetItemPrefab(Item)
                ?? throw new InvalidOperationException("Requirement item not found: " + Item);
            return new Piece.Requirement { m_resItem = prefab.GetComponent<ItemDrop>(), m_amount = Amount, m_amountPerLevel = AmountPerLevel, m_recover = Recover };
        }
    }

    public class ItemConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string CraftingStation { get; set; }
        public string RepairStation { get; set; }
        public int MinStationLevel { get; set; } = 1;
        public int Amount { get; set; } = 1;
        public RequirementConfig[] Requirements { get; set; } = new RequirementConfig[0];
        public Sprite Icon { get; set; }

        internal void Apply(GameObject prefab)
        {
            ItemDrop.ItemData.SharedData shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
            if (Name != null) shared.m_name = Name;
            if (Description != null) shared.m_description = Description;
            if (Icon != null) shared.m_icons = new[] { Icon };
        }

        internal Recipe GetRecipe(ItemDrop item)
        {
            return new Recipe
            {
                name = "Recipe_" + item.name,
                m_item = item,
                m_amount = Amount,
                m_craftingStation = Station(CraftingStation),
                m_repairStation = Station(RepairStation),
                m_minStationLevel = MinStationLevel,
                m_resources = Requirements.Select(requirement => requirement.GetRequirement()).ToArray()
            };
        }

        private static CraftingStation Station(string name)
            => string.IsNullOrEmpty(name) ? null : ZNetScene.instance?.GetPrefab(name)?.GetComponent<CraftingStation>();
    }
}

namespace Jotunn.Entities
{
    public class CustomItem
    {
        private static GameObject s_container;
        private readonly ItemConfig m_config;

        public CustomItem(string name, string basePrefabName, ItemConfig itemConfig)
        {
            GameObject basePrefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(basePrefabName) : null;
            if (basePrefab == null) throw new InvalidOperationException("Base prefab not found: " + basePrefabName);
            if (s_container == null)
            {
                s_container = new GameObject("JotunnPrefabs");
                s_container.SetActive(false);
            }
            ItemPrefab = UnityEngine.Object.Instantiate(basePrefab, s_container.transform, false);
            ItemPrefab.name = name;
            ItemDrop = ItemPrefab.GetComponent<ItemDrop>();
            m_config = itemConfig;
            itemConfig.Apply(ItemPrefab);
        }

        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }

        internal Recipe CreateRecipe() => m_config.GetRecipe(ItemDrop);
    }
}

namespace Jotunn.Managers
{
    public class ItemManager
    {
        public static ItemManager Instance { get; } = new ItemManager();
        private readonly List<CustomItem> m_items = new List<CustomItem>();

        static ItemManager()
        {
            new Harmony("com.jotunn.jotunn.items").Patch(AccessTools.Method(typeof(ObjectDB), "Awake"),
                postfix: new HarmonyMethod(typeof(ItemManager), nameof(RegisterCustomData)));
        }

        public static event Action OnVanillaItemsAvailable;
        public static event Action OnItemsRegistered;

        public bool AddItem(CustomItem customItem)
        {
            if (m_items.Any(item => item.ItemPrefab.name == customItem.ItemPrefab.name)) return false;
            m_items.Add(customItem);
            return true;
        }

        private static void RegisterCustomData(ObjectDB __instance)
        {
            // Each ObjectDB wake drops every item added before it, so only items added from
            // OnVanillaItemsAvailable handlers get registered here; Jotunn itself keeps added
            // items and registers them again on each ObjectDB wake.
            Instance.m_items.Clear();
            OnVanillaItemsAvailable?.Invoke();
            foreach (CustomItem item in Instance.m_items)
            {
                __instance.m_items.Add(item.ItemPrefab);
                __instance.m_recipes.Add(item.CreateRecipe());
                ZNetScene.instance?.m_prefabs.Add(item.ItemPrefab);
            }
            __instance.UpdateRegisters();
            OnItemsRegistered?.Invoke();
        }
    }
}
