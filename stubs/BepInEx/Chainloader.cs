// Stand-in for BepInEx.Bootstrap.Chainloader: the registry of installed plugins, filled by the host.
using System.Collections.Generic;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>Installed plugins keyed by GUID. The test host adds entries; plugins register themselves on construction.</summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}
