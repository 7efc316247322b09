// Stand-in for BepInEx.PluginInfo (what the loader knows about one installed plugin).
namespace BepInEx
{
    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
        public BaseUnityPlugin Instance { get; set; }
        public string Location { get; set; }

        public override string ToString() => Metadata != null ? Metadata.ToString() : "(no metadata)";
    }
}
