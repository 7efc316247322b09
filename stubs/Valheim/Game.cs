// Stand-in for Valheim's game session and HUD (assembly_valheim): Game with the player profile and its save,
// Chat and MessageHud writing what they would show to standard output.
using System;
using UnityEngine;

/// <summary>
/// Game, Chat and MessageHud each set a static instance in Awake and clear it in OnDestroy only
/// while it still points at them.
/// </summary>
public static class GameLog
{
    public static void Write(string text) => Console.WriteLine("[Game] " + text);
}

public class PlayerProfile
{
    private readonly long m_playerID;
    private readonly string m_playerName;
    private byte[] m_playerData;

    public PlayerProfile(string name, long playerID, byte[] playerData = null)
    {
        m_playerName = name;
        m_playerID = playerID;
        m_playerData = playerData;
    }

    public long GetPlayerID() => m_playerID;
    public string GetName() => m_playerName;

    public void SavePlayerData(Player player)
    {
        var pkg = new ZPackage();
        player.Save(pkg);
        m_playerData = pkg.GetArray();
    }

    public void LoadPlayerData(Player player)
    {
        player.SetPlayerID(m_playerID, m_playerName);
        if (m_playerData != null) player.Load(new ZPackage(m_playerData));
    }
}

public class Game : MonoBehaviour
{
    public static Game instance { get; private set; }
    public static int m_worldLevel;
    private PlayerProfile m_playerProfile;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void SetPlayerProfile(PlayerProfile profile) => m_playerProfile = profile;
    public PlayerProfile GetPlayerProfile() => m_playerProfile;

    /// <summary>
    /// Both flags are ignored and nothing reaches disk: the stub only stores the player's bytes in
    /// memory, where the game also records the logout point and writes the profile file.
    /// </summary>
    public void SavePlayerProfile(bool setLogoutPoint, bool logout)
    {
        if (Player.m_localPlayer == null || m_playerProfile == null) return;
        m_playerProfile.SavePlayerData(Player.m_localPlayer);
        GameLog.Write("Saved character " + m_playerProfile.GetName() + ".");
    }
}

public class Chat : MonoBehaviour
{
    public static Chat instance { get; private set; }

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void AddString(string text) => Console.WriteLine("[Chat] " + text);
}

public class MessageHud : MonoBehaviour
{
    public static MessageHud instance { get; private set; }

    public enum MessageType
    {
        TopLeft = 1,
        Center = 2
    }

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool ignoreQueue = false, bool hideOnMenu = false)
        => Console.WriteLine("[HUD] " + text + (amount > 0 ? " x" + amount : ""));
}
