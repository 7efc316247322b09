using System.Collections.Generic;

namespace UniversalWand.Core
{
    public static class WandItemIdentity
    {
        public const string PrefabName = "UniversalWand";
        public const string ItemKey = "universalwand.item.v1";

        // The wand prefab itself, or any item (the StaffFireball carrier) stamped as the wand.
        public static bool IsWand(string prefabName, IDictionary<string, string> customData)
        {
            if (prefabName == PrefabName) return true;
            return customData != null && customData.TryGetValue(ItemKey, out string marker) && marker == "1";
        }
    }
}
