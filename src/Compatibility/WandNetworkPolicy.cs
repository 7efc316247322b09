using Jotunn.Utils;
using UniversalWand.Core;

namespace UniversalWand.Compatibility;

internal static class WandNetworkPolicy
{
    // A spell that depends on another mod is usable in a local world, or when the server runs that mod.
    internal static bool Supports(SpellDefinition definition)
    {
        if (definition == null || string.IsNullOrEmpty(definition.DependencyId)) return true;
        if (ZNet.instance == null || ZNet.instance.IsServer()) return true;
        return ModCompatibility.IsModuleOnServer(definition.DependencyId);
    }
}
