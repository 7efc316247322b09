/*
 * Drives the wand through a booted game. Staffs the player owns are recorded as spell progression
 * in the player's custom data, numpad and extra keys select spells and report them on the HUD, and
 * primary and secondary clicks cast the selected staff's own attack at its recorded level. Most
 * tests craft and equip the wand and then let frames pass, so that per-frame work such as
 * recording owned staffs and choosing a default selection has run before keys or clicks are sent.
 * Assertions read both custom-data keys and the captured log output.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace UniversalWand.Tests
{
    public class SpellJobTests : GameTest
    {
        /// <summary>
        /// Each staff is given at its quality before the wand is equipped, and then 40 frames run
        /// so the owned staffs are recorded and a default spell is stored on the equipped wand.
        /// </summary>
        private ItemDrop.ItemData EquipWand(params (string Staff, int Quality)[] staffs)
        {
            ItemDrop.ItemData wand = CraftWand();
            foreach (var (staff, quality) in staffs) World.Give(staff, 1, quality);
            Player.EquipItem(wand);
            World.Frames(40);
            return wand;
        }

        /// <summary>
        /// Single throws unless there is exactly one active instance, so each call also asserts
        /// that a cast spawned exactly one projectile or area effect.
        /// </summary>
        private static T Spawned<T>() where T : Component => Resources.FindObjectsOfTypeAll<T>().Single(c => c.gameObject.activeInHierarchy);

        [Fact]
        public void OwningAStaffRecordsItsSpellAtTheStaffsQuality()
        {
            Boot();
            // A legacy unlock entry seeded here must be folded into the v2 record and its key
            // removed.
            Player.m_customData["old.universalwand.unlocks.v1"] = "vanilla.embers";

            World.Give("StaffIceShards", 1, 2);
            World.Frames(40);

            // The v2 value is a version prefix followed by id=level pairs sorted by id: the legacy
            // embers unlock lands at level 1 and the quality-2 frost staff at level 2.
            Assert.Equal("2|vanilla.embers=1,vanilla.frost=2", Player.m_customData["universalwand.progression.v2"]);
            Assert.DoesNotContain("old.universalwand.unlocks.v1", Player.m_customData.Keys);
            Assert.Contains("Recorded Universal Wand progression: vanilla.frost level 2.", Output);
        }

        [Fact]
        public void AttackingWithASourceStaffRecordsItAtOnce()
        {
            Boot();
            ItemDrop.ItemData staff = World.Give("StaffLightning", 1, 3);
            Player.EquipItem(staff);

            // Attacking with the staff itself equipped records its spell at once, with no frames
            // run in between.
            Assert.True(Player.StartAttack(null, false));

            Assert.Equal("2|vanilla.dundr=3", Player.m_customData["universalwand.progression.v2"]);
        }

        [Fact]
        public void UnlockAllMakesEveryResolvedSpellLevelOneWithoutSavingProgression()
        {
            Boot();
            // With Unlock All on and no staffs owned, selecting Trollstav still reports level 1,
            // yet no progression key is written.
            World.SetConfig("Testing", "Unlock All Spells", "true");
            EquipWand();

            World.Press(KeyCode.Keypad9);

            Assert.Contains("[HUD] Trollstav — Level 1", Output);
            Assert.DoesNotContain("universalwand.progression.v2", Player.m_customData.Keys);
        }

        [Fact]
        public void NumpadKeysSelectUnlockedSpellsWithAFlashAtTheTip()
        {
            Boot();
            EquipWand(("StaffIceShards", 2));

            // Embers on Keypad2 is not owned, so that press shows only the not-unlocked message;
            // Keypad1 then selects frost at its owned quality of 2.
            World.Press(KeyCode.Keypad2);
            World.Press(KeyCode.Keypad1);

            Assert.Contains("[HUD] Not yet unlocked.", Output);
            Assert.Contains("[HUD] Staff of Frost — Level 2", Output);
            Transform tip = Player.GetVisEquipment().m_rightHand.GetComponentsInChildren<Transform>().Single(t => t.name == "WandTip");
            // The switch flash is placed exactly at the WandTip transform under the right hand.
            Assert.Equal(tip.position, GameObject.Find("UniversalWandSwitchFlash").transform.position);
        }

        [Fact]
        public void WithNothingSelectedTheWandPicksFrostElseTheFirstUnlockedSpell()
        {
            Boot();
            ItemDrop.ItemData wand = EquipWand(("StaffGreenRoots", 1));
            // With only the wild staff owned, equipping stores it as the selection.
            Assert.Equal("vanilla.wild", wand.m_customData["universalwand.selected.v2"]);

            World.Give("StaffIceShards");
            World.Frames(40);

            // Gaining frost later does not replace an existing selection. Only after the stored
            // key is removed does the next frame choose frost, which is preferred over the first
            // unlocked spell.
            Assert.Equal("vanilla.wild", wand.m_customData["universalwand.selected.v2"]);
            wand.m_customData.Remove("universalwand.selected.v2");
            World.Frames(1);
            Assert.Equal("vanilla.frost", wand.m_customData["universalwand.selected.v2"]);
        }

        [Fact]
        public void TheExtraSpellsKeyCyclesTheUnlockedDeepNorthStaffs()
        {
            Boot();
            EquipWand(("StaffOrbofAhri", 1), ("StaffThunderBlood", 1));

            // Each press moves to the next unlocked spell in the extra group and prints one HUD
            // line, so three presses alternate between the two owned staffs.
            World.Press(KeyCode.KeypadEnter);
            World.Press(KeyCode.KeypadEnter);
            World.Press(KeyCode.KeypadEnter);

            // Equipping already chose Echo Spike, the first unlocked spell.
            Assert.Equal(new[] { "Lightning Strike — Level 1", "Echo Spike — Level 1", "Lightning Strike — Level 1" },
                Output.Split('\n').Where(line => line.StartsWith("[HUD]")).Select(line => line.Substring(6).TrimEnd()));
        }

        [Fact]
        public void APressDuringAnAttackIsAppliedWhenTheAttackEnds()
        {
            Boot();
            ItemDrop.ItemData wand = EquipWand(("StaffIceShards", 1), ("StaffFireball", 1));
            Assert.True(Player.StartAttack(null, false));

            // A press made during an attack leaves the stored selection as frost until the attack
            // has ended; after 50 frames embers is stored.
            World.Press(KeyCode.Keypad2);
            Assert.Equal("vanilla.frost", wand.m_customData["universalwand.selected.v2"]);
            World.Frames(50);

            Assert.Equal("vanilla.embers", wand.m_customData["universalwand.selected.v2"]);
        }

        [Fact]
        public void AttackFiresTheSelectedStaffsOwnAttackAtItsLevelAndRestoresTheWand()
        {
            Boot();
            ItemDrop.ItemData wand = EquipWand(("StaffIceShards", 2), ("StaffShield", 3));

            World.Click("Attack");

            Projectile projectile = Spawned<Projectile>();
            Assert.Equal("staff_iceshard_projectile(Clone)", projectile.name);
            // The projectile carries a separate item at the frost staff's quality 2, not the wand
            // item itself.
            Assert.NotSame(wand, projectile.m_weapon);
            Assert.Equal(2, projectile.m_weapon.m_quality);
            Assert.Equal(95f, Player.GetEitr());
            World.Frames(50);
            // Once the attack ends, the wand is back at its own quality 1 while the projectile's
            // item stays at 2, so the borrowed quality is not written back onto the wand.
            Assert.Equal(1, wand.m_quality);
            Assert.Equal(2, projectile.m_weapon.m_quality);
        }

        [Fact]
        public void SecondaryCastsProtectionOrTrollstavForDeadRaiserOrTheNativeSecondary()
        {
            Boot();
            EquipWand(("StaffIceShards", 2), ("StaffShield", 3), ("StaffSkeleton", 1));

            // With alternate casting on and Dead Raiser not selected, secondary casts protection,
            // and its area effect carries the shield staff's quality 3.
            World.Click("SecondaryAttack");
            Assert.Equal(3, Spawned<Aoe>().m_itemData.m_quality);
            World.Frames(50);
            // Selecting Dead Raiser routes secondary to Trollstav, which is not owned, so only the
            // not-unlocked message appears.
            World.Press(KeyCode.Keypad8);
            World.Click("SecondaryAttack");
            Assert.Contains("[HUD] Not yet unlocked.", Output);
            World.Press(KeyCode.Keypad1);
            // With alternate casting off, secondary uses the selected frost staff's own secondary,
            // the ice nova at quality 2.
            World.SetConfig("Casting", "Enable Alternate Casting", "false");
            World.Click("SecondaryAttack");

            Assert.Equal("staff_ice_nova_aoe(Clone)", Spawned<Aoe>().name);
            Assert.Equal(2, Spawned<Aoe>().m_itemData.m_quality);
        }

        [Fact]
        public void WithNoSpellUnlockedAttackTellsThePlayer()
        {
            Boot();
            EquipWand();

            World.Click("Attack");

            Assert.Contains("[HUD] No spells unlocked.", Output);
            // An attack with nothing unlocked must leave no active projectile.
            Assert.DoesNotContain(Resources.FindObjectsOfTypeAll<Projectile>(), p => p.gameObject.activeInHierarchy);
        }

        [Fact]
        public void LegacySlotSettingsMoveToTheNamedKeysAndConflictsAreLogged()
        {
            // This legacy config has a Slot 1 entry and puts the extra key on Keypad8, which is
            // also Dead Raiser's default. On boot the slot moves to the frost key and the clash is
            // logged.
            File.WriteAllText(ConfigFile, "[Spell Selection]\n\nSlot 1 = Keypad7\nExtra Spells Key = Keypad8\n");

            Boot();

            string config = File.ReadAllText(ConfigFile);
            Assert.Contains("Staff of Frost Key = Keypad7", config);
            Assert.DoesNotContain("Slot 1", config);
            Assert.Contains("Universal Wand hotkey conflict: Keypad8.", Output);
        }
    }
}
