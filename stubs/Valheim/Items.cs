// Stand-in for Valheim's item classes (assembly_valheim): ItemDrop with its ItemData and SharedData, attacks,
// Inventory, recipes and ObjectDB, with the game's behaviour on the plugin's paths (stacking, saving and
// loading through the overloads the plugin patches, dropping into the world, picking up).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// An item moves between three forms: ItemData objects, ZDO keys for drops in the world, and
/// ZPackage bytes for saves. ItemData.Save and Inventory.Load must write and read the fields in the
/// same order, or every later field is read at the wrong place. ObjectDB finds prefabs by the
/// stable hash of their names.
/// </summary>
public static class StringExtensionMethods
{
    // A stable (process-independent) hash of the name, as the game uses for prefabs and ZDO keys.
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int hash1 = 5381, hash2 = hash1;
            for (int i = 0; i < str.Length && str[i] != '\0'; i += 2)
            {
                hash1 = ((hash1 << 5) + hash1) ^ str[i];
                if (i == str.Length - 1 || str[i + 1] == '\0') break;
                hash2 = ((hash2 << 5) + hash2) ^ str[i + 1];
            }
            return hash1 + hash2 * 1566083941;
        }
    }
}

public struct Vector2i
{
    public int x;
    public int y;

    public Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }

    public override string ToString() => "(" + x + ", " + y + ")";
}

[Serializable]
public class EffectList
{
    public EffectData[] m_effectPrefabs = new EffectData[0];

    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
    }
}

public class ZSFX : MonoBehaviour
{
    public AudioClip[] m_audioClips = new AudioClip[0];
}

[Serializable]
public class Attack
{
    public GameObject m_attackProjectile;
    public float m_projectileVel = 10f;
    public float m_attackEitr;
    public float m_attackDuration = 0.8f;
    public EffectList m_triggerEffect = new EffectList();
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    [Serializable]
    public class ItemData
    {
        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public long m_crafterID;
        public string m_crafterName = "";
        public bool m_cheated;
        public bool m_equipped;
        public bool m_pickedUp;
        public Vector2i m_gridPos;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public SharedData m_shared = new SharedData();
        [NonSerialized] public GameObject m_dropPrefab;

        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        public float GetMaxDurability() => m_shared.m_maxDurability + Math.Max(0, m_quality - 1) * m_shared.m_durabilityPerLevel;

        public DamageTypes GetDamage() => m_shared.m_damages.Plus(m_shared.m_damagesPerLevel, Math.Max(0, m_quality - 1));

        // What the game writes for an item in a character save or network package.
        public void Save(ZPackage pkg)
        {
            // Unlike the game, which writes the prefab's name as a string (an empty string if it
            // has none), the stub writes the name's stable hash, or 0 when there is no drop
            // prefab. A character save from the real game therefore cannot be read by this Load.
            pkg.Write(m_dropPrefab != null ? Utils.GetPrefabName(m_dropPrefab).GetStableHashCode() : 0);
            pkg.Write(m_stack);
            pkg.Write(m_durability);
            pkg.Write(m_gridPos.x);
            pkg.Write(m_gridPos.y);
            pkg.Write(m_equipped);
            pkg.Write(m_quality);
            pkg.Write(m_variant);
            pkg.Write(m_crafterID);
            pkg.Write(m_crafterName);
            pkg.Write(m_customData.Count);
            foreach (KeyValuePair<string, string> pair in m_customData)
            {
                pkg.Write(pair.Key);
                pkg.Write(pair.Value);
            }
            pkg.Write(m_worldLevel);
            pkg.Write(m_pickedUp);
        }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_subtitle = "";
            public string m_dlc = "";
            public ItemType m_itemType = ItemType.Misc;
            public ItemType m_attachOverride;
            public Sprite[] m_icons = new Sprite[0];
            public string m_description = "";
            public int m_maxStackSize = 1;
            public bool m_autoStack = true;
            public int m_maxQuality = 1;
            public float m_scaleByQuality;
            public float m_weight = 1f;
            public float m_scaleWeightByQuality;
            public int m_value;
            public bool m_teleportable = true;
            public bool m_questItem;
            public float m_equipDuration = 1f;
            public int m_variants;
            public bool m_useDurability;
            public bool m_destroyBroken = true;
            public bool m_canBeReparied = true;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public bool m_useDurabilityDrain;
            public float m_durabilityDrain = 1f;
            public Skills.SkillType m_skillType = Skills.SkillType.None;
            public DamageTypes m_damages;
            public DamageTypes m_damagesPerLevel;
            public Attack m_attack = new Attack();
            public Attack m_secondaryAttack = new Attack();
            public EffectList m_triggerEffect = new EffectList();
        }

        public enum ItemType
        {
            None = 0,
            Material = 1,
            Consumable = 2,
            OneHandedWeapon = 3,
            Bow = 4,
            Shield = 5,
            Helmet = 6,
            Chest = 7,
            Ammo = 9,
            Customization = 10,
            Legs = 11,
            Hands = 12,
            Trophy = 13,
            TwoHandedWeapon = 14,
            Torch = 15,
            Misc = 16,
            Shoulder = 17,
            Utility = 18,
            Tool = 19,
            AttachAtgeir = 20,
            Fish = 21,
            TwoHandedWeaponLeft = 22,
            AmmoNonEquipable = 23
        }
    }

    private void Awake()
    {
        m_itemData.m_dropPrefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject)) : null;
        ZNetView view = GetComponent<ZNetView>();
        if (view != null && view.IsValid() && view.GetZDO().GetBool("loaded")) Load();
    }

    // Reads this drop's item back from its ZDO (a drop that another peer or an earlier session wrote).
    public void Load()
    {
        ZNetView view = GetComponent<ZNetView>();
        if (view == null || !view.IsValid()) return;
        LoadFromZDO(m_itemData, view.GetZDO());
    }

    public static void LoadFromZDO(ItemData itemData, ZDO zdo)
    {
        itemData.m_durability = zdo.GetFloat("durability", itemData.m_durability);
        itemData.m_stack = zdo.GetInt("stack", itemData.m_stack);
        itemData.m_quality = zdo.GetInt("quality", itemData.m_quality);
        itemData.m_variant = zdo.GetInt("variant", itemData.m_variant);
        itemData.m_crafterID = zdo.GetLong("crafterID", itemData.m_crafterID);
        itemData.m_crafterName = zdo.GetString("crafterName", itemData.m_crafterName);
        itemData.m_worldLevel = zdo.GetInt("worldLevel", itemData.m_worldLevel);
        itemData.m_pickedUp = zdo.GetBool("pickedUp");
        int count = zdo.GetInt("dataCount", 0);
        itemData.m_customData = new Dictionary<string, string>();
        for (int i = 0; i < count; i++)
            itemData.m_customData[zdo.GetString("data_" + i)] = zdo.GetString("data__" + i);
    }

    public static void SaveToZDO(ItemData itemData, ZDO zdo, int slot)
    {
        string prefix = slot < 0 ? "" : slot + "_";
        zdo.Set(prefix + "durability", itemData.m_durability);
        zdo.Set(prefix + "stack", itemData.m_stack);
        zdo.Set(prefix + "quality", itemData.m_quality);
        zdo.Set(prefix + "variant", itemData.m_variant);
        zdo.Set(prefix + "crafterID", itemData.m_crafterID);
        zdo.Set(prefix + "crafterName", itemData.m_crafterName);
        zdo.Set(prefix + "worldLevel", itemData.m_worldLevel);
        zdo.Set(prefix + "pickedUp", itemData.m_pickedUp);
        zdo.Set(prefix + "dataCount", itemData.m_customData.Count);
        int i = 0;
        foreach (KeyValuePair<string, string> pair in itemData.m_customData)
        {
            zdo.Set(prefix + "data_" + i, pair.Key);
            zdo.Set(prefix + "data__" + i, pair.Value);
            i++;
        }
        zdo.Set(prefix + "loaded", true);
    }

    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        if (item.m_dropPrefab == null) return null;
        ItemData data = item.Clone();
        if (amount > 0) data.m_stack = amount;
        data.m_equipped = false;
        GameObject drop = UnityEngine.Object.Instantiate(item.m_dropPrefab, position, rotation);
        ItemDrop itemDrop = drop.GetComponent<ItemDrop>();
        itemDrop.m_itemData = data;
        ZNetView view = drop.GetComponent<ZNetView>();
        if (view != null && view.IsValid()) SaveToZDO(data, view.GetZDO(), -1);
        GameLog.Write("Dropped " + data.m_stack + " " + data.m_shared.m_name + " at " + position + ".");
        return itemDrop;
    }
}

/// <summary>
/// Unlike the game's Inventory, no method here raises the change callback or updates a total weight
/// after items are added, split or removed.
/// </summary>
public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    private readonly int m_width;
    private readonly int m_height;

    public Inventory(string name, int width, int height)
    {
        m_name = name;
        m_width = width;
        m_height = height;
    }

    public string m_name { get; }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    public int CountItems(string name) => m_inventory.Where(i => i.m_shared.m_name == name).Sum(i => i.m_stack);

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        int amount = stack < 0 ? item.m_stack : stack;
        int free = (m_width * m_height - m_inventory.Count) * item.m_shared.m_maxStackSize;
        foreach (ItemDrop.ItemData other in m_inventory)
            if (Stacks(other, item)) free += other.m_shared.m_maxStackSize - other.m_stack;
        return free >= amount;
    }

    public bool AddItem(ItemDrop.ItemData item)
    {
        if (!CanAddItem(item)) return false;
        if (item.m_shared.m_maxStackSize > 1)
        {
            foreach (ItemDrop.ItemData other in m_inventory)
            {
                if (!Stacks(other, item)) continue;
                int moved = Math.Min(item.m_stack, other.m_shared.m_maxStackSize - other.m_stack);
                other.m_stack += moved;
                item.m_stack -= moved;
                if (item.m_stack == 0) return true;
            }
        }
        Vector2i slot = FindEmptySlot();
        return AddItem(item, slot);
    }

    public bool AddItem(ItemDrop.ItemData item, int amount, int x, int y, bool allowSwap)
    {
        if (GetItemAt(x, y) != null && !allowSwap) return false;
        ItemDrop.ItemData part = item.Clone();
        part.m_stack = Math.Min(amount, item.m_stack);
        item.m_stack -= part.m_stack;
        return AddItem(part, new Vector2i(x, y));
    }

    public bool AddItem(ItemDrop.ItemData item, Vector2i pos)
    {
        if (pos.x < 0 || pos.y < 0 || pos.x >= m_width || pos.y >= m_height || GetItemAt(pos.x, pos.y) != null) return false;
        item.m_gridPos = pos;
        m_inventory.Add(item);
        return true;
    }

    // Creates an item from its prefab (crafting, a console give, a quest reward).
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName,
        Vector2i position, bool pickedUp, bool equipped, bool silent)
    {
        GameObject prefab = ObjectDB.instance.GetItemPrefab(name);
        if (prefab == null) return null;
        ItemDrop.ItemData item = NewItem(prefab);
        item.m_stack = Math.Min(stack, item.m_shared.m_maxStackSize);
        item.m_quality = quality;
        item.m_variant = variant;
        item.m_crafterID = crafterID;
        item.m_crafterName = crafterName;
        item.m_pickedUp = pickedUp;
        item.m_durability = item.GetMaxDurability();
        bool added = position.x >= 0 ? AddItem(item, position) : AddItem(item);
        return added ? item : null;
    }

    // Recreates a saved item (character load).
    public ItemDrop.ItemData AddItem(int prefabHash, int stack, float durability, Vector2i pos, bool equipped, int quality, int variant,
        long crafterID, string crafterName, Dictionary<string, string> customData, int worldLevel, bool pickedUp, bool isNew, bool silent)
    {
        GameObject prefab = ObjectDB.instance.GetItemPrefab(prefabHash);
        if (prefab == null)
        {
            GameLog.Write("Failed to find item prefab " + prefabHash + "; the saved item is lost.");
            return null;
        }
        ItemDrop.ItemData item = NewItem(prefab);
        item.m_stack = stack;
        item.m_durability = durability;
        item.m_equipped = equipped;
        item.m_quality = quality;
        item.m_variant = variant;
        item.m_crafterID = crafterID;
        item.m_crafterName = crafterName;
        item.m_customData = customData ?? new Dictionary<string, string>();
        item.m_worldLevel = worldLevel;
        item.m_pickedUp = pickedUp;
        return AddItem(item, pos) ? item : null;
    }

    private static ItemDrop.ItemData NewItem(GameObject prefab)
    {
        GameObject instance = UnityEngine.Object.Instantiate(prefab, ObjectDB.instance.m_itemScratch.transform, false);
        ItemDrop.ItemData item = instance.GetComponent<ItemDrop>().m_itemData;
        item.m_dropPrefab = prefab;
        UnityEngine.Object.Destroy(instance);
        return item;
    }

    public bool RemoveItem(ItemDrop.ItemData item) => m_inventory.Remove(item);

    public void RemoveItem(string name, int amount)
    {
        foreach (ItemDrop.ItemData item in m_inventory.Where(i => i.m_shared.m_name == name).ToArray())
        {
            int taken = Math.Min(amount, item.m_stack);
            item.m_stack -= taken;
            amount -= taken;
            if (item.m_stack == 0) m_inventory.Remove(item);
            if (amount == 0) return;
        }
    }

    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.FirstOrDefault(i => i.m_gridPos.x == x && i.m_gridPos.y == y);

    public void Save(ZPackage pkg)
    {
        // The game's Inventory.Save first writes a format version that its Load reads and branches
        // on. This stub writes only the count, so its Load assumes exactly this layout.
        pkg.Write(m_inventory.Count);
        foreach (ItemDrop.ItemData item in m_inventory.ToArray()) item.Save(pkg);
    }

    public void Load(ZPackage pkg)
    {
        m_inventory.Clear();
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            int prefab = pkg.ReadInt();
            int stack = pkg.ReadInt();
            float durability = pkg.ReadSingle();
            var pos = new Vector2i(pkg.ReadInt(), pkg.ReadInt());
            bool equipped = pkg.ReadBool();
            int quality = pkg.ReadInt();
            int variant = pkg.ReadInt();
            long crafterID = pkg.ReadLong();
            string crafterName = pkg.ReadString();
            var data = new Dictionary<string, string>();
            int entries = pkg.ReadInt();
            for (int j = 0; j < entries; j++) data[pkg.ReadString()] = pkg.ReadString();
            int worldLevel = pkg.ReadInt();
            bool pickedUp = pkg.ReadBool();
            AddItem(prefab, stack, durability, pos, equipped, quality, variant, crafterID, crafterName, data, worldLevel, pickedUp, false, true);
        }
    }

    private static bool Stacks(ItemDrop.ItemData a, ItemDrop.ItemData b)
        => a.m_shared.m_name == b.m_shared.m_name && a.m_quality == b.m_quality && a.m_stack < a.m_shared.m_maxStackSize && a.m_shared.m_maxStackSize > 1;

    private Vector2i FindEmptySlot()
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        return new Vector2i(-1, -1);
    }
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
}

public class Recipe : UnityEngine.Object
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public CraftingStation m_repairStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class Piece : MonoBehaviour
{
    public long m_creator;

    public bool IsCreator() => Player.m_localPlayer != null && m_creator == Player.m_localPlayer.GetPlayerID();

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;

        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance { get; private set; }

    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    internal GameObject m_itemScratch;
    private readonly Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    private void Awake()
    {
        instance = this;
        m_itemScratch = new GameObject("ItemScratch");
        m_itemScratch.SetActive(false);
        UpdateRegisters();
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (GameObject item in m_items) m_itemByHash[item.name.GetStableHashCode()] = item;
    }

    public GameObject GetItemPrefab(string name) => GetItemPrefab(name.GetStableHashCode());

    public GameObject GetItemPrefab(int hash)
    {
        if (!m_itemByHash.TryGetValue(hash, out GameObject prefab) && m_itemByHash.Count != m_items.Count)
        {
            UpdateRegisters();
            m_itemByHash.TryGetValue(hash, out prefab);
        }
        return prefab;
    }

    public Recipe GetRecipe(string itemName) => m_recipes.FirstOrDefault(r => r.m_item != null && r.m_item.name == itemName && r.m_enabled);
}

public static class Utils
{
    public static string GetPrefabName(GameObject gameObject) => GetPrefabName(gameObject.name);

    public static string GetPrefabName(string name)
    {
        int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return clone >= 0 ? name.Substring(0, clone) : name;
    }
}
