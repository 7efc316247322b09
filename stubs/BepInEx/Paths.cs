// Stand-in for BepInEx.Paths (well-known BepInEx folders), rooted in the current directory by default.
using System.IO;

namespace BepInEx
{
    public static class Paths
    {
        private static string _root;
        private static string _config;

        /// <summary>BepInEx folder; defaults to ./BepInEx under the current directory.</summary>
        public static string BepInExRootPath
        {
            get => _root ?? Path.Combine(Directory.GetCurrentDirectory(), "BepInEx");
            set => _root = value;
        }

        /// <summary>Config folder; defaults to BepInExRootPath/config unless set explicitly.</summary>
        public static string ConfigPath
        {
            get => _config ?? Path.Combine(BepInExRootPath, "config");
            set => _config = value;
        }
    }
}
