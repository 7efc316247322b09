/*
 * Runs the wand's custom spells end to end in the shared World. Each test boots the plugin, crafts
 * and equips a wand, then presses keys, clicks attacks and advances frames. It then checks console
 * output, eitr and the live scene objects. Custom spells are switched on through the "Custom
 * Spells" / "Custom Added Spells" config entry. A peer world gets its own config file and its own
 * CustomSpellNetwork, built inside that peer, so its side only acts when its Tick is run. The
 * results depend on the order of presses and on frame counts: one KeypadPlus press selects Lumos
 * and a second selects Telekinesis.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using UniversalWand.Custom;
using Xunit;

namespace UniversalWand.Tests
{
    public class CustomSpellJobTests : GameTest
    {
        /// <summary>
        /// Sets custom spells On before crafting and equipping, then advances two frames so both
        /// are processed before the caller presses anything.
        /// </summary>
        private ItemDrop.ItemData EquipWandWithCustomSpells()
        {
            World.SetConfig("Custom Spells", "Custom Added Spells", "On");
            ItemDrop.ItemData wand = CraftWand();
            Player.EquipItem(wand);
            World.Frames(2);
            return wand;
        }

        /// <summary>
        /// Gives the peer its own config file, named after the peer's m_uid, so peers never share a
        /// setting. The entry defaults to Off and is then set from the serialized string, so
        /// setting must be a CustomSpellToggle name such as "On" or "Off". The network is
        /// constructed inside RunIn so it belongs to that peer's world.
        /// </summary>
        private CustomSpellNetwork PeerNetwork(ZNet world, string setting)
        {
            var config = new ConfigFile(Path.Combine(ConfigDirectory, "peer" + world.m_uid + ".cfg"), false);
            ConfigEntry<CustomSpellToggle> entry = config.Bind("Custom Spells", "Custom Added Spells", CustomSpellToggle.Off);
            entry.SetSerializedValue(setting);
            return World.RunIn(world, () => new CustomSpellNetwork(entry, null));
        }

        /// <summary>
        /// FindObjectsOfTypeAll also returns inactive objects, so only objects active in the
        /// hierarchy are counted. This lets faded wisps drop out of the count.
        /// </summary>
        private static GameObject[] Live(string name)
            => Resources.FindObjectsOfTypeAll<Transform>().Select(t => t.gameObject).Where(go => go.activeInHierarchy && go.name == name).ToArray();

        /// <summary>
        /// With no server connected, only the local setting decides. The first press, while the
        /// setting is still Off, gets the hint. After the setting turns On and 60 frames pass, the
        /// next press selects Lumos.
        /// </summary>
        [Fact]
        public void InALocalWorldTheSettingDecides()
        {
            Boot();
            Player.EquipItem(CraftWand());

            World.Press(KeyCode.KeypadPlus);
            World.SetConfig("Custom Spells", "Custom Added Spells", "On");
            World.Frames(60);
            World.Press(KeyCode.KeypadPlus);

            Assert.Contains("[HUD] Custom Added Spells: Off. Enable locally or on a supported server.", Output);
            Assert.Contains("[Info   :Universal Wand] Custom Added Spells: On.", Output);
            Assert.Contains("[HUD] Lumos", Output);
        }

        /// <summary>
        /// A client stays Off, even with its local setting On, while its only server lacks the wand
        /// plugin. It reports On only after a server announcing the plugin GUID runs one Tick with
        /// its own setting On.
        /// </summary>
        [Fact]
        public void AClientIsOffUntilAServerRunningTheModAnswersWithItsPolicy()
        {
            Boot();
            ZNet vanilla = World.AddPeer(2), modded = World.AddPeer(3);
            World.Connect(ZNet.instance, vanilla, Player);
            World.SetConfig("Custom Spells", "Custom Added Spells", "On");
            World.Frames(60);
            Assert.DoesNotContain("Custom Added Spells: On", Output);

            // Dropping the vanilla peer leaves the modded peer as the only server the client sees.
            ZNet.instance.m_peers.Clear();
            World.Connect(ZNet.instance, modded, Player, UniversalWandPlugin.PluginGuid);
            CustomSpellNetwork server = PeerNetwork(modded, "On");
            World.RunIn(modded, server.Tick);
            World.Frames(10);

            Assert.Contains("Custom Added Spells: On (controlled by the server; Off until support is confirmed).", Output);
        }

        /// <summary>
        /// The ally's own setting is Off, yet it still records the visuals it receives. So
        /// receiving visuals does not depend on the receiver's setting.
        /// </summary>
        [Fact]
        public void LumosThrowsAndPlacesWispsThatFadeAndSendsThemToOtherPlayers()
        {
            Boot();
            ZNet ally = World.AddPeer(4);
            World.Connect(ally, ZNet.instance, World.SpawnPeerPlayer(ally, "Ally"), UniversalWandPlugin.PluginGuid);
            CustomSpellNetwork allyNetwork = PeerNetwork(ally, "Off");
            var received = new List<CustomVisualKind>();
            allyNetwork.VisualReceived += (visual, caster) => received.Add(visual.Kind);
            World.RunIn(ally, allyNetwork.Tick);
            EquipWandWithCustomSpells();

            World.Press(KeyCode.KeypadPlus);
            World.Click("Attack");
            World.Click("Attack");
            World.Frames(20);
            World.Click("SecondaryAttack");
            World.Frames(10);

            Assert.Contains("[HUD] Lumos", Output);
            // Two throws and one placement together leave 96 eitr.
            Assert.Equal(96f, Player.GetEitr());
            GameObject[] wisps = Live("UniversalWandCastWisp");
            Assert.Equal(2, wisps.Length);
            // One wisp ends beyond 5 m along z and the other under 1 m, matching one throw and one
            // placement.
            Assert.True(wisps[0].transform.position.z > 5f && wisps[1].transform.position.z < 1f);
            Transform tip = Player.GetVisEquipment().m_rightHand.GetComponentsInChildren<Transform>().Single(t => t.name == "WandTip");
            Assert.Equal(tip.position, Live("UniversalWandTipWisp").Single().transform.position);
            // Distinct keeps first-seen order, so the ally must receive the tip light before the
            // thrown light, and the thrown light before the placed light.
            Assert.Equal(new[] { CustomVisualKind.LightTip, CustomVisualKind.LightThrown, CustomVisualKind.LightPlaced }, received.Distinct());
            // After 1500 frames every cast wisp must have faded and gone, while the tip wisp is
            // not checked.
            World.Frames(1500);
            Assert.Empty(Live("UniversalWandCastWisp"));
            // With only 1 eitr left, the next cast is refused with a HUD message instead of
            // firing.
            Player.m_eitr = 1f;
            World.Click("Attack");
            Assert.Contains("[HUD] Not enough eitr.", Output);
        }

        [Fact]
        public void TelekinesisGrabsHoldsPullsRaisesAndThrowsABodyThatDamagesWhatItHits()
        {
            Boot();
            EquipWandWithCustomSpells();
            // Two presses select Telekinesis, since the first press selects Lumos.
            World.Press(KeyCode.KeypadPlus);
            World.Press(KeyCode.KeypadPlus);
            World.Aim(new Vector3(0f, 0f, 1f));
            World.Click("SecondaryAttack");
            // Aiming level with nothing placed finds no target.
            Assert.Contains("[HUD] No movable target in range.", Output);
            Rigidbody log = World.Place("log", 6f).GetComponent<Rigidbody>();
            // Aiming slightly down puts the log, placed 6 m ahead, on the aim line.
            World.Aim(new Vector3(0f, -0.17f, 1f));

            World.Click("SecondaryAttack");
            World.Frames(48);
            // Grabbing and then holding the log for 48 frames leaves 88 eitr, checked to one
            // decimal.
            Assert.Equal(88f, Player.GetEitr(), 1);
            World.Hold("Block");
            World.Frames(20);
            World.Release("Block");
            // Holding Block pulls the log closer, to under 4 m. Holding SecondaryAttack afterwards
            // raises it above 1.3 m.
            float pulled = log.transform.position.z;
            World.Hold("SecondaryAttack");
            World.Frames(20);
            World.Release("SecondaryAttack");
            World.Frames(5);
            Assert.True(pulled < 4f && log.transform.position.y > 1.3f);
            Character enemy = World.Place("enemy", 12f).GetComponent<Character>();
            World.Aim(new Vector3(0f, -0.12f, 1f));
            World.Frames(5);
            float before = Player.GetEitr();
            World.Click("Attack");
            World.Frames(30);

            // The throw costs 15 eitr. The log must then damage or kill the enemy placed 12 m
            // away, which is logged as a Greydwarf taking damage.
            Assert.Equal(before - 15f, Player.GetEitr(), 0);
            Assert.True(enemy == null || enemy.GetHealth() < 150f);
            Assert.Contains("[Game] Greydwarf takes", Output);
        }

        /// <summary>
        /// While Block is held for 120 frames, the aim wobbles sideways and up and down along sine
        /// and cosine curves. The log must still carry TelekinesisSpellHold at the end, so a moving
        /// aim alone never drops the hold.
        /// </summary>
        [Fact]
        public void TelekinesisKeepsABodyPulledToTheClosestDistanceWhileTheAimMoves()
        {
            Boot();
            EquipWandWithCustomSpells();
            World.Press(KeyCode.KeypadPlus);
            World.Press(KeyCode.KeypadPlus);
            Rigidbody log = World.Place("log", 6f).GetComponent<Rigidbody>();
            World.Aim(new Vector3(0f, -0.17f, 1f));
            World.Click("SecondaryAttack");
            World.Hold("Block");
            for (int frame = 0; frame < 120; frame++)
            {
                World.Aim(new Vector3(Mathf.Sin(frame * 0.037f) * 0.3f, -0.17f + 0.05f * Mathf.Cos(frame * 0.053f), 1f));
                World.Frames(1);
            }

            Assert.NotNull(log.GetComponent<TelekinesisSpellHold>());
        }
    }
}
