/*
 * Checks how spells from other mods reach the wand: through UniversalWandApi registration, through
 * the Staffs of Fracturing compatibility, and through WandNetworkPolicy limits on servers. Each
 * test boots the world, sometimes with the StaffsOfFracturing mod installed, and then inspects the
 * registry, the HUD or the console output.
 */
using System;
using System.Reflection;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;
using UniversalWand.Compatibility;
using UniversalWand.Core;
using UniversalWand.Patches;
using Xunit;

namespace UniversalWand.Tests
{
    public class OtherModJobTests : GameTest
    {
        /// <summary>
        /// Builds a spell on the StaffTempest item. Callers change the id or the slot to provoke
        /// rejection.
        /// </summary>
        private static SpellDefinition Tempest(string id = "othermod.tempest", int slot = -1)
            => new SpellDefinition(id, "StaffTempest", "Staff of the Tempest", slot, "deep_north", 44, 0.4f, 0.4f, 1f);

        [Fact]
        public void ASpellRegisteredThroughTheApiIsResolvedUnlockedSelectedAndCast()
        {
            // Clearing the API's static registry by reflection makes a registration before Boot
            // find none and return false.
            typeof(UniversalWandApi).GetField("_registry", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            Assert.False(UniversalWandApi.RegisterSpell(Tempest()));
            Boot();
            var staff = new CustomItem("StaffTempest", "StaffLightning", new ItemConfig { Name = "$item_stafftempest" });
            // The cloned staff is added to ObjectDB directly so the item the spell names exists in
            // the world.
            ObjectDB.instance.m_items.Add(staff.ItemPrefab);

            Assert.True(UniversalWandApi.RegisterSpell(Tempest()));
            // Registering the same spell with the id "Other Mod" throws ArgumentException, and a
            // second spell asking for slot 1 throws InvalidOperationException.
            Assert.Throws<ArgumentException>(() => UniversalWandApi.RegisterSpell(Tempest("Other Mod")));
            Assert.Throws<InvalidOperationException>(() => UniversalWandApi.RegisterSpell(Tempest("othermod.second", 1)));
            Player.EquipItem(CraftWand());
            World.Give("StaffTempest");
            World.Frames(40);
            // After 40 frames with the staff in the inventory, KeypadEnter selects Tempest. The
            // attack then fires the lightning projectile of the StaffLightning base.
            World.Press(KeyCode.KeypadEnter);
            World.Click("Attack");

            Assert.Contains("[HUD] Staff of the Tempest — Level 1", Output);
            Assert.Contains("[Game] Tester attacks with $item_universalwand: staff_lightning_projectile at quality 1.", Output);
        }

        [Fact]
        public void StaffsOfFracturingJoinTheFracturingGroupOnceAndItsKeyCyclesThem()
        {
            Boot("StaffsOfFracturing");
            // TryRegister runs again after boot, but the registration message must appear only
            // once. The group then holds four staffs: the vanilla staff plus the three mod staffs.
            new StaffsOfFracturingCompatibility().TryRegister(PatchContext.Registry, ObjectDB.instance, message => Console.WriteLine(message), null);
            Player.EquipItem(CraftWand());
            World.Give("StaffClusterbomb");
            World.Give("StaffFracturingFrost", 1, 2);
            World.Frames(40);

            // Two Keypad3 presses show both the Frost staff at Level 2, from the quality argument
            // to Give, and the vanilla staff at Level 1.
            World.Press(KeyCode.Keypad3);
            World.Press(KeyCode.Keypad3);

            Assert.Single(Output.Split('\n'), line => line.Contains("Registered Staffs of Fracturing spells: Staff of Frost Fracturing, Staff of Flame Fracturing, Staff of Storm Fracturing."));
            Assert.Equal(4, PatchContext.Registry.Group("fracturing").Count);
            Assert.Contains("[HUD] Staff of Frost Fracturing — Level 2", Output);
            Assert.Contains("[HUD] Staff of Fracturing — Level 1", Output);
        }

        [Fact]
        public void WithoutTheModTheFracturingGroupHoldsOnlyTheVanillaStaff()
        {
            Boot();

            Assert.Single(PatchContext.Registry.Group("fracturing"));
        }

        /// <summary>
        /// Supports allows a mod spell when no server is connected. It refuses that spell on a
        /// server that announces only the wand plugin, while still allowing vanilla spells. It
        /// allows the spell again on a server that announces the Staffs of Fracturing plugin GUID.
        /// </summary>
        [Fact]
        public void AModSpellIsUsableLocallyAndOnServersRunningThatModOnly()
        {
            Boot("StaffsOfFracturing");
            PatchContext.Registry.TryGet("fracturing.frost", out SpellDefinition modded);
            PatchContext.Registry.TryGet("vanilla.frost", out SpellDefinition vanilla);
            Assert.True(WandNetworkPolicy.Supports(modded));

            World.Connect(ZNet.instance, World.AddPeer(2), Player, UniversalWandPlugin.PluginGuid);
            Assert.False(WandNetworkPolicy.Supports(modded));
            Assert.True(WandNetworkPolicy.Supports(vanilla));
            // Clearing m_peers leaves the new connection as the only server.
            ZNet.instance.m_peers.Clear();
            World.Connect(ZNet.instance, World.AddPeer(3), Player, StaffsOfFracturingCompatibility.PluginGuid);
            Assert.True(WandNetworkPolicy.Supports(modded));
        }
    }
}
