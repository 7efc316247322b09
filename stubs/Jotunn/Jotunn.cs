// Stand-in for Jotunn (the Valheim modding library): its GUID, the attributes and config helpers the plugin
// uses, localization, headless detection and mod compatibility with the server.
using System;
using System.Collections.Generic;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.Rendering;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Extensions
{
    // The plugin imports this namespace but calls none of its extensions.
    public static class ObjectExtension
    {
    }
}

namespace Jotunn.Configs
{
    public class ConfigurationManagerAttributes
    {
        public bool? IsAdminOnly { get; set; }
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel
    {
        NotEnforced,
        VersionCheckOnly,
        EveryoneMustHaveMod,
        ClientMustHaveMod,
        ServerMustHaveMod,
        OnlySyncWhenInstalled
    }

    public enum VersionStrictness
    {
        None,
        Major,
        Minor,
        Patch
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion)
        {
            EnforceModOnClients = enforceModOnClients;
            EnforceSameVersion = enforceSameVersion;
        }

        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }
    }

    public static class ModCompatibility
    {
        private static readonly Dictionary<long, HashSet<string>> s_serverModules = new Dictionary<long, HashSet<string>>();

        /// <summary>What a server announced in the connection handshake: the GUIDs of its plugins.</summary>
        public static void ReceiveServerModules(long serverUid, IEnumerable<string> guids)
            => s_serverModules[serverUid] = new HashSet<string>(guids);

        public static bool IsModuleOnServer(string guid)
        {
            ZNet net = ZNet.instance;
            if (net == null) return false;
            if (net.IsServer()) return Chainloader.PluginInfos.ContainsKey(guid);
            ZNetPeer server = net.GetServerPeer();
            return server != null && s_serverModules.TryGetValue(server.m_uid, out HashSet<string> modules) && modules.Contains(guid);
        }
    }
}

namespace Jotunn.Managers
{
    public class LocalizationManager
    {
        public static LocalizationManager Instance { get; } = new LocalizationManager();
        private readonly Dictionary<string, string> m_tokens = new Dictionary<string, string>();

        public void AddToken(string token, string value, bool forceReplace)
        {
            if (forceReplace || !m_tokens.ContainsKey(token)) m_tokens[token] = value;
        }

        public string TryTranslate(string word)
            => word != null && word.StartsWith("$") && m_tokens.TryGetValue(word.Substring(1), out string value) ? value : word;
    }

    public static class GUIManager
    {
        public static bool IsHeadless() => SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null;
    }
}
