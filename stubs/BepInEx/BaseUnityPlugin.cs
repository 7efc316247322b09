// Stand-in for BepInEx.BaseUnityPlugin: plugin base class that wires up metadata, logger and config file.
using System;
using System.IO;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            Type type = GetType();
            var metadata = (BepInPlugin)Attribute.GetCustomAttribute(type, typeof(BepInPlugin), false);
            if (metadata == null)
                throw new InvalidOperationException("Plugin type " + type.FullName + " has no [BepInPlugin] attribute.");

            Logger = new ManualLogSource(metadata.Name);
            // Passes saveOnInit true, so a missing file is written at once; BepInEx builds a
            // plugin's config with saveOnInit false.
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), true);

            if (Chainloader.PluginInfos.TryGetValue(metadata.GUID, out PluginInfo info) && info != null)
            {
                if (info.Metadata == null) info.Metadata = metadata;
                if (info.Location == null) info.Location = type.Assembly.Location;
                info.Instance = this;
            }
            else
            {
                info = new PluginInfo { Metadata = metadata, Instance = this, Location = type.Assembly.Location };
                Chainloader.PluginInfos[metadata.GUID] = info;
            }
            Info = info;
        }

        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}
