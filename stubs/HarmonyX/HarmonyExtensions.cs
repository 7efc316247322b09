// Stand-in for HarmonyX's Harmony.UnpatchSelf: BepInEx ships HarmonyX, while the Lib.Harmony served here lacks
// that member. It removes every patch this Harmony instance applied.
namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
