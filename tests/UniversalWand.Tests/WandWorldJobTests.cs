/*
 * Exercises the wand in a running world. Whether saved, dropped or seen over the network, the wand
 * is carried by the fireball staff prefab with a marker in its custom data, and the wand model is
 * shown in place of the carrier's. Further tests check the one-time refund for an old-recipe wand
 * through its ledger receipt and chat output, and that changing the appearance switches the
 * materials on every wand model.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace UniversalWand.Tests
{
    public class WandWorldJobTests : GameTest
    {
        /// <summary>
        /// Finds the single inventory item with the wand's name, whatever prefab carries it.
        /// </summary>
        private static ItemDrop.ItemData Wand() => Player.GetInventory().GetAllItems().Single(i => i.m_shared.m_name == "$item_universalwand");

        /// <summary>
        /// Sums the stack sizes of all inventory items whose drop prefab has the given name.
        /// </summary>
        private static int Count(string prefab) => Player.GetInventory().GetAllItems().Where(i => i.m_dropPrefab.name == prefab).Sum(i => i.m_stack);

        [Fact]
        public void TheWandTravelsAsTheCarrierAndLoadsBackAsTheWand()
        {
            Boot();
            ItemDrop.ItemData wand = CraftWand();
            World.Give("StaffIceShards", 1, 2);
            Player.EquipItem(wand);
            World.Frames(40);
            World.Press(KeyCode.Keypad1);
            var pkg = new ZPackage();
            wand.Save(pkg);
            pkg.SetPos(0);
            // The first int written for the saved item is the fireball staff's stable hash, not
            // the wand's.
            Assert.Equal("StaffFireball".GetStableHashCode(), pkg.ReadInt());

            World.SaveAndReload();

            // After reload, the item keeps the carrier prefab but has the wand's quality and
            // durability limits, its marker and the frost selection.
            ItemDrop.ItemData loaded = Wand();
            Assert.Equal("StaffFireball", loaded.m_dropPrefab.name);
            Assert.Equal((4, 200f), (loaded.m_shared.m_maxQuality, loaded.m_shared.m_maxDurability));
            Assert.Equal("1", loaded.m_customData["universalwand.item.v1"]);
            Assert.Equal("vanilla.frost", loaded.m_customData["universalwand.selected.v2"]);
        }

        [Fact]
        public void ASaveHoldingTheOldWandPrefabLoadsAsTheWand()
        {
            Boot();

            // A save that names the old wand prefab loads as the carrier with the marker.
            World.LoadOldSave("UniversalWand", 0L);

            ItemDrop.ItemData loaded = Wand();
            Assert.Equal("StaffFireball", loaded.m_dropPrefab.name);
            Assert.Equal("1", loaded.m_customData["universalwand.item.v1"]);
        }

        [Fact]
        public void ADroppedWandLiesAsTheCarrierWithTheWandModelAndPicksUpAsTheWand()
        {
            Boot();
            CraftWand();

            ItemDrop drop = World.Drop("Universal Wand");

            Assert.Equal("StaffFireball(Clone)", drop.name);
            Assert.Equal("StaffFireball".GetStableHashCode(), drop.GetComponent<ZNetView>().GetZDO().GetPrefab());
            Assert.NotNull(drop.transform.Find("attach/UniversalWandModel"));
            // The carrier's own model renderer is disabled, so only the wand model shows.
            Assert.False(drop.transform.Find("attach/model").GetComponent<MeshRenderer>().enabled);
            Assert.True(World.PickUp());
            Assert.Equal(4, Wand().m_shared.m_maxQuality);
        }

        [Fact]
        public void OthersSeeTheWandThroughTheSelectedStaffsHashInThePlayersZdo()
        {
            Boot();
            ItemDrop.ItemData wand = CraftWand();
            World.Give("StaffIceShards", 1, 2);
            Player.EquipItem(wand);
            World.Frames(40);

            ZDO zdo = Player.GetComponent<ZNetView>().GetZDO();
            int staff = "StaffIceShards".GetStableHashCode();
            // The vanilla right-item key and the mod's own key both hold the frost staff's hash,
            // and the mod's quality key holds 1.
            Assert.Equal((staff, staff, 1), (zdo.GetInt("RightItem"), zdo.GetInt("universalwand.right.v1"), zdo.GetInt("universalwand.right_quality.v1")));
            // A remote observer's copy of the player contains the wand model.
            Assert.Contains(World.Observe().GetComponentsInChildren<Transform>(), t => t.name == "UniversalWandModel");
        }

        [Fact]
        public void AnOldRecipeWandIsRefundedOnceWithAReceipt()
        {
            Boot();

            // Frames run both before and after a save and reload, yet the counts show one refund
            // of 20 YggdrasilWood, 30 Eitr, 5 BlackCore and 2 GemstoneRed, with one chat line.
            World.LoadOldSave("UniversalWand", World.LocalPlayerId);
            World.Frames(60);
            World.SaveAndReload();
            World.Frames(60);

            Assert.Equal((20, 30, 5, 2), (Count("YggdrasilWood"), Count("Eitr"), Count("BlackCore"), Count("GemstoneRed")));
            Assert.Single(Output.Split('\n'), line => line.StartsWith("[Chat] [Universal Wand] The wand now costs fewer materials"));
            Assert.Equal("complete", Player.m_customData["universalwand.oldrecipe.refund.v1"]);
            Assert.Contains("status=complete", File.ReadAllText(Path.Combine(ConfigDirectory, "UniversalWand", "recipe-refunds", "old-recipe-v1-1234567.receipt")));
        }

        [Fact]
        public void RefundMaterialsThatDoNotFitAreDropped()
        {
            Boot();
            World.LoadOldSave("UniversalWand", World.LocalPlayerId);
            // Giving 31 staffs leaves no room, so every refund stack lies on the ground with sizes
            // 2, 5, 20 and 30.
            for (int i = 0; i < 31; i++) World.Give("StaffShield");

            World.Frames(60);

            Assert.Equal(0, Count("Eitr"));
            Assert.Equal(new[] { 2, 5, 20, 30 }, Resources.FindObjectsOfTypeAll<ItemDrop>()
                .Where(d => d.gameObject.activeInHierarchy).Select(d => d.m_itemData.m_stack).OrderBy(n => n));
        }

        [Fact]
        public void AnExistingReceiptGivesNothingAndSaysSo()
        {
            Boot();
            string ledger = Path.Combine(ConfigDirectory, "UniversalWand", "recipe-refunds");
            Directory.CreateDirectory(ledger);
            // A receipt file that already exists for this player blocks the refund, and chat
            // reports the earlier claim.
            File.WriteAllText(Path.Combine(ledger, "old-recipe-v1-1234567.receipt"), "status=claimed\n");

            World.LoadOldSave("UniversalWand", World.LocalPlayerId);
            World.Frames(60);

            Assert.Equal(0, Count("Eitr"));
            Assert.Contains("[Chat] [Universal Wand] A previous material-refund claim already exists", Output);
        }

        [Fact]
        public void ChangingTheAppearanceSwitchesEveryWandModelAtOnce()
        {
            Boot();
            Player.EquipItem(CraftWand());
            World.Frames(2);

            // A single config change must switch at least two models at once, with every material
            // slot set to the wood material.
            World.SetConfig("Visuals", "Wand Appearance", "ClassicWood");

            MeshRenderer[] models = Resources.FindObjectsOfTypeAll<Transform>().Where(t => t.name == "UniversalWandModel")
                .Select(t => t.GetComponent<MeshRenderer>()).ToArray();
            Assert.True(models.Length >= 2);
            Assert.All(models, model => Assert.Equal(new[] { "UniversalWandWood", "UniversalWandWood", "UniversalWandWood" }, model.sharedMaterials.Select(m => m.name)));
        }
    }
}
