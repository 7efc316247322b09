// Stand-in for BepInEx's plugin metadata attributes (BepInPlugin, BepInDependency).
using System;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = VersionText.Parse(Version);
        }

        public string GUID { get; }
        public string Name { get; }
        /// <summary>Parsed plugin version; null when the text is not a valid version.</summary>
        public Version Version { get; }

        public override string ToString() => Name + " " + Version + " (" + GUID + ")";
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = false)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2,
        }

        public BepInDependency(string DependencyGUID, string MinimumVersion)
        {
            this.DependencyGUID = DependencyGUID;
            Flags = DependencyFlags.HardDependency;
            this.MinimumVersion = VersionText.Parse(MinimumVersion) ?? new Version(0, 0);
        }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
            MinimumVersion = new Version(0, 0);
        }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        public Version MinimumVersion { get; }
    }

    internal static class VersionText
    {
        internal static Version Parse(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            text = text.Trim();
            if (Version.TryParse(text, out Version version)) return version;
            // "1" is not accepted by Version.TryParse; treat it as "1.0".
            if (Version.TryParse(text + ".0", out version)) return version;
            return null;
        }
    }
}
