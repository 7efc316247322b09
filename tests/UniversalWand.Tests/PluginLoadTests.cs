/*
 * Boots the game and checks the plugin's startup results: each default setting must appear as
 * literal text in the config file, every type carrying a HarmonyPatch attribute must resolve to a
 * target method patched under the plugin's GUID, and the version line, item translation and
 * MagicTweaks warning must show in the log only when expected.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Xunit;

namespace UniversalWand.Tests
{
    public class PluginLoadTests : GameTest
    {
        [Fact]
        public void LoadingBindsEverySettingAppliesEveryPatchAndLogsTheVersion()
        {
            Boot();

            string config = File.ReadAllText(ConfigFile);
            // Each default is matched as exact text, so a renamed key or a changed default fails
            // here.
            foreach (string setting in new[]
            {
                "Custom Added Spells = Off", "Enable Alternate Casting = true", "Unlock All Spells = false", "Wand Appearance = SilverCore",
                "Staff of Protection Key = Keypad0", "Staff of Frost Key = Keypad1", "Staff of Embers Key = Keypad2",
                "Staff of Fracturing Key = Keypad3", "Dundr Key = Keypad4", "Staff of the Wild Key = Keypad5", "Reserved Numpad 6 Key = None",
                "Reserved Numpad 7 Key = None", "Dead Raiser Key = Keypad8", "Trollstav Key = Keypad9",
                "Extra Spells Key = KeypadEnter", "Custom Spells Key = KeypadPlus"
            })
                Assert.Contains(setting, config);
            foreach (System.Type patch in typeof(UniversalWandPlugin).Assembly.GetTypes().Where(t => t.GetCustomAttributes<HarmonyPatch>().Any()))
            {
                // A patch class may spread its target across several HarmonyPatch attributes, such
                // as the type on one and the method name on another, so they are merged into one
                // declaring type, name and argument list before lookup.
                HarmonyMethod info = HarmonyMethod.Merge(patch.GetCustomAttributes<HarmonyPatch>().Select(a => a.info).ToList());
                MethodBase target = AccessTools.Method(info.declaringType, info.methodName, info.argumentTypes);
                Assert.True(target != null, "No patch target for " + patch.Name);
                // Owners lists the Harmony ids that patched the target, and the plugin GUID must
                // be among them.
                Assert.Contains(UniversalWandPlugin.PluginGuid, Harmony.GetPatchInfo(target).Owners);
            }
            Assert.Contains("[Info   :Universal Wand] Universal Wand 0.7.2 initialized.", Output);
            Assert.Equal("Universal Wand", Jotunn.Managers.LocalizationManager.Instance.TryTranslate("$item_universalwand"));
            // Without MagicTweaks passed to Boot, no warning may appear.
            Assert.DoesNotContain("MagicTweaks is installed", Output);
        }

        [Fact]
        public void StartWarnsOnlyWhenMagicTweaksIsInstalled()
        {
            // Boot is given the name MagicTweaks here, and the warning must then be logged.
            Boot("MagicTweaks");

            Assert.Contains("[Warning:Universal Wand] MagicTweaks is installed.", Output);
        }
    }
}
