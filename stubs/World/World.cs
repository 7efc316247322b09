// Stand-in for the running game: the small world that the host and the tests share. It loads plugins as
// BepInEx's chainloader does, builds ObjectDB and ZNetScene with the twelve source staffs, the recipe and
// refund materials, a Galdr table, an enemy and a log to aim at, and a local player in a local world that is
// its own server; and it carries out a player's actions (give, craft, equip, drop, pick up, keys, buttons,
// aim, place, frames, settings, save and reload).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Jotunn.Managers;
using UnityEngine;

public static class World
{
    public const long LocalPlayerId = 1234567L;
    public const string PlayerName = "Tester";
    private static readonly List<BaseUnityPlugin> s_plugins = new List<BaseUnityPlugin>();
    private static GameObject s_prefabs;
    private static PlayerProfile s_profile;
    private static bool s_inputHooked;
    private static VisEquipment s_observer;
    private static ZNet s_observerWorld;

    public static Player Player => Player.m_localPlayer;

    // Another installed mod: MagicTweaks is known by its GUID only; Staffs of Fracturing is loaded from its stand-in.
    public static void InstallMod(string name)
    {
        if (name == "MagicTweaks")
            Chainloader.PluginInfos["blacks7ar.MagicTweaks"] = new PluginInfo { Metadata = new BepInPlugin("blacks7ar.MagicTweaks", "MagicTweaks", "1.0.0") };
        else if (name == "StaffsOfFracturing")
            LoadPlugins(typeof(StaffsOfFracturingMod));
        else
            throw new ArgumentException("Unknown mod: " + name);
    }

    /// <summary>Loads every [BepInPlugin] type of the assembly as the chainloader does: a component on the manager object.</summary>
    public static void LoadPlugins(Assembly assembly)
        => LoadPlugins(assembly.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract && t.GetCustomAttribute<BepInPlugin>() != null).ToArray());

    private static void LoadPlugins(params Type[] types)
    {
        // Unlike BepInEx's chainloader, this only adds each plugin type as a component on the
        // manager object: it does not register the plugin in Chainloader.PluginInfos or order
        // plugins by their dependencies, so a plugin loaded here cannot be found by its GUID
        // there.
        GameObject manager = GameObject.Find("BepInEx_Manager") ?? new GameObject("BepInEx_Manager");
        UnityEngine.Object.DontDestroyOnLoad(manager);
        foreach (Type type in types) s_plugins.Add((BaseUnityPlugin)manager.AddComponent(type));
    }

    /// <summary>Builds the world and spawns the local player, as entering a world does.</summary>
    public static void Start()
    {
        if (!s_inputHooked)
        {
            EngineLoop.FrameEnded += UnityInput.Simulated.EndFrame;
            s_inputHooked = true;
        }
        s_prefabs = new GameObject("Prefabs");
        s_prefabs.SetActive(false);
        var ground = new GameObject("Terrain") { layer = LayerMask.NameToLayer("terrain") };
        ground.AddComponent<SphereCollider>().radius = 1000f;
        ground.transform.position = new Vector3(0f, -1000f, 0f);

        List<GameObject> items = CreateItems();
        var scene = new GameObject("_ZNetScene").AddComponent<ZNetScene>();
        scene.m_prefabs.AddRange(s_prefabs.transform.Cast<Transform>().Select(t => t.gameObject));
        var net = new GameObject("_NetworkManager").AddComponent<ZNet>();
        NetworkManager.Instance.AddWorld(net);
        var objectDb = new GameObject("_GameMain");
        objectDb.SetActive(false);
        objectDb.AddComponent<ObjectDB>().m_items.AddRange(items);
        new GameObject("_Game").AddComponent<Game>().SetPlayerProfile(s_profile = new PlayerProfile(PlayerName, LocalPlayerId));
        new GameObject("Chat").AddComponent<Chat>();
        new GameObject("MessageHud").AddComponent<MessageHud>();
        objectDb.SetActive(true);
        SpawnPlayer();
    }

    /// <summary>Destroys the plugins and the world and forgets every static the game keeps (for the next test).</summary>
    public static void Shutdown()
    {
        foreach (BaseUnityPlugin plugin in s_plugins) UnityEngine.Object.DestroyImmediate(plugin);
        s_plugins.Clear();
        EngineLoop.Reset();
        Player.m_localPlayer = null;
        Chainloader.PluginInfos.Clear();
        NetworkManager.Instance.Reset();
        UnityInput.Simulated.Reset();
        ZInput.Reset();
    }

    public static void Frames(int count) => EngineLoop.Run(count);

    public static Player SpawnPlayer()
    {
        Player player = CreatePlayer("Player");
        Player.m_localPlayer = player;
        s_profile.LoadPlayerData(player);
        return player;
    }

    /// <summary>Another peer's world in this process: a ZNet that is not the current one.</summary>
    public static ZNet AddPeer(long uid)
    {
        ZNet current = ZNet.instance;
        ZNet world = new GameObject("_NetworkManager" + uid).AddComponent<ZNet>();
        world.m_uid = uid;
        ZNet.instance = current;
        NetworkManager.Instance.AddWorld(world);
        return world;
    }

    /// <summary>Connects a client to a server (the handshake tells the client which mods the server runs).</summary>
    public static void Connect(ZNet client, ZNet server, Player character, params string[] serverModules)
    {
        client.m_isServer = false;
        client.m_peers.Add(new ZNetPeer { m_uid = server.m_uid, m_server = true, m_playerName = "Server" });
        server.m_peers.Add(new ZNetPeer { m_uid = client.m_uid, m_characterID = character.GetZDOID(), m_refPos = character.transform.position, m_playerName = character.m_name });
        Jotunn.Utils.ModCompatibility.ReceiveServerModules(server.m_uid, serverModules);
        GameLog.Write("Connected to server " + server.m_uid + " running " + (serverModules.Length > 0 ? string.Join(", ", serverModules) : "no mods") + ".");
    }

    /// <summary>Runs code as the given peer does (its world current).</summary>
    public static T RunIn<T>(ZNet world, Func<T> action) => ZNet.RunAs(world, action);

    public static void RunIn(ZNet world, Action action) => ZNet.RunAs(world, () =>
    {
        action();
        return true;
    });

    /// <summary>Another player's character, owned by that player's world.</summary>
    public static Player SpawnPeerPlayer(ZNet world, string name) => RunIn(world, () =>
    {
        Player player = CreatePlayer("Player");
        player.SetPlayerID(world.m_uid, name);
        Player.m_localPlayer = player;
        return player;
    });

    private static Player CreatePlayer(string name)
    {
        var go = new GameObject(name) { layer = LayerMask.NameToLayer("character") };
        go.AddComponent<ZNetView>();
        Rigidbody body = go.AddComponent<Rigidbody>();
        body.isKinematic = true;
        go.AddComponent<SphereCollider>().center = Vector3.up;
        var hand = new GameObject("RightHand");
        hand.transform.SetParent(go.transform, false);
        hand.transform.localPosition = new Vector3(0.3f, 1.2f, 0.3f);
        var back = new GameObject("BackTool");
        back.transform.SetParent(go.transform, false);
        back.transform.localPosition = new Vector3(0f, 1.3f, -0.2f);
        VisEquipment equipment = go.AddComponent<VisEquipment>();
        equipment.m_rightHand = hand.transform;
        equipment.m_backTool = back.transform;
        equipment.m_isPlayer = true;
        Player player = go.AddComponent<Player>();
        equipment.m_playerComponent = player;
        return player;
    }

    public static void SaveAndReload()
    {
        Game.instance.SavePlayerProfile(true, true);
        UnityEngine.Object.DestroyImmediate(Player.gameObject);
        Player.m_localPlayer = null;
        Frames(1);
        SpawnPlayer();
        GameLog.Write("Loaded character " + PlayerName + ".");
        Frames(1);
    }

    /// <summary>Loads the character from a save an older version wrote: one item of the given prefab, made by the given crafter.</summary>
    public static void LoadOldSave(string prefab, long crafterId, int quality = 1)
    {
        var pkg = new ZPackage();
        pkg.Write(1);
        pkg.Write(prefab.GetStableHashCode());
        pkg.Write(1);
        pkg.Write(200f);
        pkg.Write(0);
        pkg.Write(0);
        pkg.Write(false);
        pkg.Write(quality);
        pkg.Write(0);
        pkg.Write(crafterId);
        pkg.Write(crafterId == LocalPlayerId ? PlayerName : "");
        pkg.Write(0);
        pkg.Write(0);
        pkg.Write(false);
        pkg.Write(0);
        pkg.Write(-1);
        UnityEngine.Object.DestroyImmediate(Player.gameObject);
        s_profile = new PlayerProfile(PlayerName, LocalPlayerId, pkg.GetArray());
        Game.instance.SetPlayerProfile(s_profile);
        SpawnPlayer();
        GameLog.Write("Loaded an older save of " + PlayerName + " holding " + prefab + ".");
    }

    /// <summary>What another player's client draws for the local player: a copy sharing its ZDO, updated in that client's world.</summary>
    public static GameObject Observe()
    {
        if (s_observer == null)
        {
            ZNet world = AddPeer(99);
            s_observer = RunIn(world, () => CreatePlayer("Player(Observed)")).GetComponent<VisEquipment>();
            s_observer.enabled = false;
            s_observer.GetComponent<ZNetView>().SetZDO(Player.GetComponent<ZNetView>().GetZDO());
            s_observerWorld = world;
        }
        RunIn(s_observerWorld, s_observer.UpdateEquipmentVisuals);
        return s_observer.GetRightItemInstance();
    }

    public static ItemDrop.ItemData Give(string prefab, int amount = 1, int quality = 1)
    {
        ItemDrop.ItemData item = Player.GetInventory().AddItem(prefab, amount, quality, 0, 0L, "", new Vector2i(-1, -1), true, false, false);
        GameLog.Write(item != null ? "Received " + amount + " " + prefab + "." : "Could not add " + prefab + ".");
        return item;
    }

    // Crafting at the Galdr table: the recipe's resources are taken and the item is made by this character.
    public static ItemDrop.ItemData Craft(string prefab, int quality = 1)
    {
        // No crafting station is looked for near the player, and neither the station level nor a
        // known recipe is checked, unlike Valheim, where a recipe with a station can only be
        // crafted while the player stands at that station.
        Recipe recipe = ObjectDB.instance.GetRecipe(prefab);
        if (recipe == null)
        {
            GameLog.Write("No recipe for " + prefab + ".");
            return null;
        }
        Inventory inventory = Player.GetInventory();
        foreach (Piece.Requirement requirement in recipe.m_resources)
        {
            int needed = requirement.GetAmount(quality);
            if (inventory.CountItems(requirement.m_resItem.m_itemData.m_shared.m_name) < needed)
            {
                GameLog.Write("Missing " + needed + " " + requirement.m_resItem.name + " to craft " + prefab + ".");
                return null;
            }
        }
        foreach (Piece.Requirement requirement in recipe.m_resources)
            inventory.RemoveItem(requirement.m_resItem.m_itemData.m_shared.m_name, requirement.GetAmount(quality));
        // A quality above 1 adds a new item at that quality here, using the resource amounts for
        // that quality; in Valheim such a craft upgrades an item the player already holds.
        ItemDrop.ItemData item = inventory.AddItem(prefab, recipe.m_amount, quality, 0, Player.GetPlayerID(), PlayerName, new Vector2i(-1, -1), false, false, false);
        GameLog.Write(item != null ? "Crafted " + prefab + " at " + (recipe.m_craftingStation != null ? recipe.m_craftingStation.m_name : "hand") + "." : "Crafting " + prefab + " failed.");
        return item;
    }

    /// <summary>The first inventory item whose prefab or name matches.</summary>
    public static ItemDrop.ItemData Find(string name)
        => Player.GetInventory().GetAllItems().FirstOrDefault(item => Describe(item).StartsWith(name, StringComparison.OrdinalIgnoreCase)
            || (item.m_dropPrefab != null && item.m_dropPrefab.name == name) || item.m_shared.m_name == name
            || string.Equals(item.m_shared.m_name, "$item_" + name, StringComparison.OrdinalIgnoreCase));

    public static bool Equip(string name)
    {
        ItemDrop.ItemData item = Find(name);
        return item != null && Player.EquipItem(item);
    }

    public static ItemDrop Drop(string name)
    {
        ItemDrop.ItemData item = Find(name);
        if (item == null) return null;
        Player.UnequipItem(item);
        Player.GetInventory().RemoveItem(item);
        return ItemDrop.DropItem(item, item.m_stack, Player.transform.position + Player.transform.forward + Vector3.up, Quaternion.identity);
    }

    public static bool PickUp()
    {
        ItemDrop nearest = Resources.FindObjectsOfTypeAll<ItemDrop>()
            .Where(drop => drop.gameObject.activeInHierarchy)
            .OrderBy(drop => Vector3.Distance(drop.transform.position, Player.transform.position))
            .FirstOrDefault();
        return nearest != null && Vector3.Distance(nearest.transform.position, Player.transform.position) < 5f && Player.Pickup(nearest);
    }

    /// <summary>A key pressed for one frame.</summary>
    public static void Press(KeyCode key)
    {
        UnityInput.Simulated.Press(key);
        Frames(1);
    }

    public static void Hold(string button) => ZInput.SetButton(button, true);
    public static void Release(string button) => ZInput.SetButton(button, false);

    /// <summary>A click: the button held for one frame, then released.</summary>
    public static void Click(string button)
    {
        Hold(button);
        Frames(1);
        Release(button);
        Frames(1);
    }

    public static void Aim(Vector3 direction) => Player.SetLookDir(direction);

    /// <summary>Puts a loose item, a log or an enemy on the ground along the aim, at the given distance.</summary>
    public static GameObject Place(string kind, float distance)
    {
        Vector3 flat = Player.GetLookDir();
        flat.y = 0f;
        Vector3 at = Player.transform.position + (flat.sqrMagnitude > 0.0001f ? flat.normalized : Vector3.forward) * distance;
        string prefab = kind == "log" ? "Beech_log" : kind == "enemy" ? "Greydwarf" : kind;
        GameObject source = ZNetScene.instance.GetPrefab(prefab);
        if (source == null) throw new ArgumentException("Unknown object: " + kind);
        GameObject placed = UnityEngine.Object.Instantiate(source, at + Vector3.up * source.GetComponent<SphereCollider>().radius, Quaternion.identity);
        GameLog.Write("Placed " + prefab + " at " + placed.transform.position + ".");
        return placed;
    }

    public static void SetConfig(string section, string key, string value)
    {
        foreach (BaseUnityPlugin plugin in s_plugins)
        {
            ConfigEntryBase entry = plugin.Config.ContainsKey(new ConfigDefinition(section, key)) ? plugin.Config[section, key] : null;
            if (entry == null) continue;
            entry.SetSerializedValue(value);
            GameLog.Write("Set [" + section + "] " + key + " = " + entry.GetSerializedValue() + ".");
            return;
        }
        GameLog.Write("No setting [" + section + "] " + key + ".");
    }

    public static string Describe(ItemDrop.ItemData item)
    {
        string prefab = item.m_dropPrefab != null ? item.m_dropPrefab.name : "?";
        string name = LocalizationManager.Instance.TryTranslate(item.m_shared.m_name);
        string data = string.Join(", ", item.m_customData.Select(pair => pair.Key + "=" + pair.Value));
        return name + " [" + prefab + "] x" + item.m_stack + " q" + item.m_quality + (item.m_equipped ? " (equipped)" : "") + (data.Length > 0 ? " {" + data + "}" : "");
    }

    public static string State()
    {
        var text = new StringBuilder();
        text.AppendLine("Eitr: " + Player.GetEitr().ToString("0.##", CultureInfo.InvariantCulture) + "/" + Player.m_maxEitr);
        ItemDrop.ItemData weapon = Player.GetCurrentWeapon();
        text.AppendLine("Weapon: " + (weapon != null ? Describe(weapon) : "none"));
        text.AppendLine("Character data: " + string.Join(", ", Player.m_customData.Select(pair => pair.Key + "=" + pair.Value)));
        text.AppendLine("Inventory:");
        foreach (ItemDrop.ItemData item in Player.GetInventory().GetAllItems()) text.AppendLine("  " + Describe(item));
        text.AppendLine("World objects:");
        foreach (Rigidbody body in Resources.FindObjectsOfTypeAll<Rigidbody>().Where(b => b.gameObject.activeInHierarchy && b.GetComponent<Player>() == null))
            text.AppendLine("  " + body.name + " at " + body.transform.position + (body.GetComponent<Character>() is Character c ? " health " + c.GetHealth() : ""));
        text.AppendLine("Scene objects:");
        foreach (GameObject go in Resources.FindObjectsOfTypeAll<Transform>().Select(t => t.gameObject)
            .Where(go => go.activeInHierarchy && go.name.StartsWith("UniversalWand", StringComparison.Ordinal)))
            text.AppendLine("  " + go.name + " at " + go.transform.position + (go.transform.parent != null ? " under " + go.transform.parent.name : "")
                + (go.GetComponent<MeshRenderer>() is MeshRenderer renderer ? " " + string.Join("/", renderer.sharedMaterials.Select(m => m != null ? m.name : "none")) : ""));
        return text.ToString();
    }

    private static List<GameObject> CreateItems()
    {
        var items = new List<GameObject>();
        foreach (string material in new[] { "RoundLog", "FineWood", "Silver", "BlackCore", "YggdrasilWood", "Eitr", "GemstoneRed" })
            items.Add(Item(material, ItemDrop.ItemData.ItemType.Material, 50));
        Staff(items, "StaffShield", Payload("staff_shield_aoe", typeof(Aoe)), 0f, 30f, null);
        Staff(items, "StaffIceShards", Payload("staff_iceshard_projectile", typeof(Projectile)), 20f, 5f,
            Payload("staff_ice_nova_aoe", typeof(Aoe)));
        Staff(items, "StaffFireball", Payload("staff_fireball_projectile", typeof(Projectile)), 60f, 25f, null);
        Staff(items, "StaffClusterbomb", Payload("staff_clusterbomb_projectile", typeof(Projectile)), 40f, 30f, null);
        Staff(items, "StaffLightning", Payload("staff_lightning_projectile", typeof(Projectile)), 15f, 8f, null);
        Staff(items, "StaffGreenRoots", Spawner("staff_greenroots_spawn", "TentaRoot"), 0f, 40f, null);
        Staff(items, "StaffSkeleton", Spawner("staff_skeleton_spawn", "Skeleton_Friendly"), 0f, 60f, null);
        Staff(items, "StaffRedTroll", Spawner("staff_redtroll_spawn", "Troll_Summoned"), 0f, 80f, null);
        Staff(items, "StaffOrbofAhri", Payload("staff_echospike_projectile", typeof(Projectile)), 45f, 20f, null);
        Staff(items, "StaffSpiritCaller", Spawner("staff_spiritcaller_spawn", "Spirit_Summoned"), 0f, 50f, null);
        Staff(items, "StaffFrostOrbs", Payload("staff_frostorbs_aoe", typeof(Aoe)), 35f, 35f, null);
        Staff(items, "StaffThunderBlood", Payload("staff_thunderblood_aoe", typeof(Aoe)), 90f, 60f, null);
        Prefab("piece_magetable").AddComponent<CraftingStation>().m_name = "$piece_magetable";
        Body(Prefab("Beech_log"), "Default", 0.6f, 10f).AddComponent<TreeLog>();
        GameObject enemy = Body(Prefab("Greydwarf"), "character", 0.6f, 2f);
        enemy.AddComponent<BaseAI>();
        Character greydwarf = enemy.AddComponent<Character>();
        greydwarf.m_name = "Greydwarf";
        greydwarf.m_health = 150f;
        return items;
    }

    private static GameObject Prefab(string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(s_prefabs.transform, false);
        return go;
    }

    private static GameObject Body(GameObject go, string layer, float radius, float mass)
    {
        go.layer = LayerMask.NameToLayer(layer);
        go.AddComponent<ZNetView>();
        go.AddComponent<Rigidbody>().mass = mass;
        go.AddComponent<SphereCollider>().radius = radius;
        return go;
    }

    private static GameObject Item(string name, ItemDrop.ItemData.ItemType type, int maxStack)
    {
        GameObject go = Body(Prefab(name), "item", 0.25f, 1f);
        var attach = new GameObject("attach");
        attach.transform.SetParent(go.transform, false);
        var model = new GameObject("model");
        model.transform.SetParent(attach.transform, false);
        model.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = name + "_mesh", vertices = new[] { new Vector3(0f, -0.6f, 0f), new Vector3(0.03f, 0.6f, 0.03f) } };
        model.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = name + "_mat" };
        ItemDrop drop = go.AddComponent<ItemDrop>();
        drop.m_itemData.m_shared = new ItemDrop.ItemData.SharedData
        {
            m_name = "$item_" + name.ToLowerInvariant(),
            m_itemType = type,
            m_maxStackSize = maxStack
        };
        return go;
    }

    private static void Staff(List<GameObject> items, string name, GameObject attack, float damage, float eitr, GameObject secondary)
    {
        GameObject go = Item(name, ItemDrop.ItemData.ItemType.TwoHandedWeapon, 1);
        ItemDrop.ItemData.SharedData shared = go.GetComponent<ItemDrop>().m_itemData.m_shared;
        shared.m_maxQuality = 4;
        shared.m_useDurability = true;
        shared.m_maxDurability = 200f;
        shared.m_skillType = Skills.SkillType.ElementalMagic;
        shared.m_damages = new DamageTypes { m_fire = damage };
        shared.m_damagesPerLevel = new DamageTypes { m_fire = damage * 0.25f };
        shared.m_attack = new Attack { m_attackProjectile = attack, m_attackEitr = eitr, m_projectileVel = 30f };
        shared.m_secondaryAttack = new Attack { m_attackProjectile = secondary, m_attackEitr = eitr * 2f };
        items.Add(go);
    }

    private static GameObject Payload(string name, Type component)
    {
        GameObject go = Prefab(name);
        go.AddComponent(component);
        return go;
    }

    private static GameObject Spawner(string name, string spawned)
    {
        GameObject go = Payload(name, typeof(SpawnAbility));
        go.GetComponent<SpawnAbility>().m_spawnPrefab = new[] { Prefab(spawned) };
        return go;
    }
}
