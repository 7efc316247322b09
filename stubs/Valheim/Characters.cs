// Stand-in for Valheim's characters and combat (assembly_valheim): Character, Humanoid with its attack,
// Player with inventory, eitr, skills and custom data, VisEquipment, the attack payloads (Projectile,
// SpawnAbility, Aoe), hits and damage, and the world pieces the plugin checks for.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public interface IDestructible
{
    void Damage(HitData hit);
}

public struct DamageTypes
{
    public float m_damage;
    public float m_blunt;
    public float m_slash;
    public float m_pierce;
    public float m_chop;
    public float m_pickaxe;
    public float m_fire;
    public float m_frost;
    public float m_lightning;
    public float m_poison;
    public float m_spirit;

    public float GetTotalDamage()
        => m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost + m_lightning + m_poison + m_spirit;

    public void Modify(float multiplier)
    {
        m_damage *= multiplier; m_blunt *= multiplier; m_slash *= multiplier; m_pierce *= multiplier;
        m_chop *= multiplier; m_pickaxe *= multiplier; m_fire *= multiplier; m_frost *= multiplier;
        m_lightning *= multiplier; m_poison *= multiplier; m_spirit *= multiplier;
    }

    internal DamageTypes Plus(DamageTypes perLevel, int levels)
    {
        DamageTypes sum = this;
        sum.m_damage += perLevel.m_damage * levels; sum.m_blunt += perLevel.m_blunt * levels;
        sum.m_slash += perLevel.m_slash * levels; sum.m_pierce += perLevel.m_pierce * levels;
        sum.m_chop += perLevel.m_chop * levels; sum.m_pickaxe += perLevel.m_pickaxe * levels;
        sum.m_fire += perLevel.m_fire * levels; sum.m_frost += perLevel.m_frost * levels;
        sum.m_lightning += perLevel.m_lightning * levels; sum.m_poison += perLevel.m_poison * levels;
        sum.m_spirit += perLevel.m_spirit * levels;
        return sum;
    }
}

public class HitData
{
    public DamageTypes m_damage;
    public Vector3 m_point;
    public Vector3 m_dir;
    public Collider m_hitCollider;
    public float m_pushForce;
    public float m_backstabBonus = 1f;
    public float m_staggerMultiplier = 1f;
    public bool m_dodgeable;
    public bool m_blockable;
    public bool m_ranged;
    public bool m_ignorePVP;
    public short m_toolTier;
    public int m_itemLevel;
    public byte m_itemWorldLevel;
    public float m_radius;
    public int m_statusEffectHash;
    public Skills.SkillType m_skill;
    public float m_skillLevel;
    public float m_skillRaiseAmount = 1f;
    public HitType m_hitType;
    public ZDOID m_attacker;

    public enum HitType : byte
    {
        Undefined, EnemyHit, PlayerHit, Fall, Drowning, Burning, Freezing, Poisoned, Water, Smoke, EdgeOfWorld,
        Impact, Cart, Tree, Self, Structural, Turret, Boat, Stalagtite, Catapult, CinderFire, AshlandsOcean
    }

    public void SetAttacker(Character attacker) => m_attacker = attacker != null ? attacker.GetZDOID() : ZDOID.None;
}

public class Skills
{
    private readonly Dictionary<SkillType, float> m_levels = new Dictionary<SkillType, float>();

    public enum SkillType
    {
        None = 0, Swords = 1, Knives = 2, Clubs = 3, Polearms = 4, Spears = 5, Blocking = 6, Axes = 7, Bows = 8,
        ElementalMagic = 9, BloodMagic = 10, Unarmed = 11, Pickaxes = 12, WoodCutting = 13, Crossbows = 14
    }

    public float GetSkillLevel(SkillType skill) => m_levels.TryGetValue(skill, out float level) ? level : 0f;

    public float GetSkillFactor(SkillType skill) => Mathf.Clamp01(GetSkillLevel(skill) / 100f);

    /// <summary>
    /// Adds a flat 0.1 × factor straight to the level, capped at 100, so level 10 with factor 2
    /// becomes 10.2. Valheim instead accumulates the skill's increase step toward a next-level
    /// requirement and then raises the level one whole level at a time.
    /// </summary>
    public void RaiseSkill(SkillType skill, float factor = 1f)
    {
        float level = GetSkillLevel(skill);
        if (level >= 100f) return;
        m_levels[skill] = Math.Min(100f, level + 0.1f * factor);
    }

}

public class SEMan
{
    public SEMan(Character character)
    {
        m_character = character;
    }

    public Character m_character { get; }
}

public class BaseAI : MonoBehaviour
{
    public bool m_aggravatable;

    public bool IsAggravatable() => m_aggravatable;

    public static bool IsEnemy(Character a, Character b)
    {
        if (a == null || b == null || a == b) return false;
        if (a.IsTamed() && b.IsPlayer() || b.IsTamed() && a.IsPlayer()) return false;
        return a.m_faction != b.m_faction;
    }
}

public class Character : MonoBehaviour, IDestructible
{
    public string m_name = "";
    public Faction m_faction = Faction.ForestMonsters;
    public bool m_boss;
    public bool m_tamed;
    public bool m_attached;
    public float m_health = 100f;
    public float m_airControl = 0.1f;
    protected ZNetView m_nview;
    private SEMan m_seman;

    public enum Faction
    {
        Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss
    }

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_seman = new SEMan(this);
    }

    public SEMan GetSEMan() => m_seman;
    public virtual bool IsPlayer() => false;
    public bool IsDead() => m_health <= 0f;
    public bool IsTamed() => m_tamed;
    public bool IsAttached() => m_attached;
    public virtual bool IsPVPEnabled() => false;
    public virtual bool IsDodgeInvincible() => false;
    public float GetHealth() => m_health;
    public BaseAI GetBaseAI() => GetComponent<BaseAI>();
    public ZDOID GetZDOID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;
    public Vector3 GetCenterPoint() => transform.position + Vector3.up;
    public virtual Vector3 GetEyePoint() => transform.position + Vector3.up * 1.6f;

    /// <summary>
    /// Subtracts the raw total of all damage types straight from health and destroys the object at
    /// zero. Valheim's Damage is routed through the owner over the network and applies resistances,
    /// blocking and dodging before health changes, and a death runs the character's death handling
    /// rather than an immediate Destroy.
    /// </summary>
    public void Damage(HitData hit)
    {
        if (IsDead()) return;
        float amount = hit.m_damage.GetTotalDamage();
        m_health -= amount;
        GameLog.Write(m_name + " takes " + amount.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) +
            " damage (" + hit.m_hitType + "), health " + Math.Max(0f, m_health).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + ".");
        if (hit.m_pushForce > 0f && GetComponent<Rigidbody>() is Rigidbody body && !body.isKinematic)
            body.AddForce(hit.m_dir * hit.m_pushForce, ForceMode.VelocityChange);
        if (IsDead())
        {
            GameLog.Write(m_name + " dies.");
            Destroy(gameObject);
        }
    }
}

public class Humanoid : Character
{
    public ItemDrop.ItemData m_rightItem;
    public ItemDrop.ItemData m_hiddenRightItem;
    protected Inventory m_inventory = new Inventory("Inventory", 8, 4);
    protected VisEquipment m_visEquipment;
    private Attack m_currentAttack;
    private float m_attackTimer;

    protected override void Awake()
    {
        base.Awake();
        m_visEquipment = GetComponent<VisEquipment>();
    }

    public Inventory GetInventory() => m_inventory;
    public VisEquipment GetVisEquipment() => m_visEquipment;
    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem;
    public bool InAttack() => m_attackTimer > 0f;

    public virtual bool HaveEitr(float amount = 0f) => true;
    public virtual void UseEitr(float amount)
    {
    }

    /// <summary>
    /// Any inventory item goes into the right hand here; Valheim chooses the slot from the item's
    /// type.
    /// </summary>
    public bool EquipItem(ItemDrop.ItemData item)
    {
        if (item == null || !m_inventory.GetAllItems().Contains(item)) return false;
        UnequipItem(m_rightItem);
        m_rightItem = item;
        item.m_equipped = true;
        SetupVisEquipment();
        GameLog.Write("Equipped " + item.m_shared.m_name + ".");
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item)
    {
        if (item == null || item != m_rightItem) return;
        item.m_equipped = false;
        m_rightItem = null;
        SetupVisEquipment();
    }

    protected void SetupVisEquipment()
    {
        if (m_visEquipment == null) return;
        int hash = m_rightItem != null && m_rightItem.m_dropPrefab != null ? Utils.GetPrefabName(m_rightItem.m_dropPrefab).GetStableHashCode() : 0;
        int quality = m_rightItem != null ? m_rightItem.m_quality : 0;
        m_visEquipment.SetRightItem(hash, quality);
        m_visEquipment.SetRightItemVisual(hash, quality);
    }

    // Starts the equipped weapon's (secondary) attack: spends its eitr, keeps the character in the attack
    // for the attack's duration and sets up the attack's projectile, spawn ability or area effect.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (InAttack() || IsDead() || weapon == null) return false;
        Attack attack = secondaryAttack ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack;
        if (attack == null || attack.m_attackProjectile == null) return false;
        if (attack.m_attackEitr > 0f)
        {
            if (!HaveEitr(attack.m_attackEitr))
            {
                if (MessageHud.instance != null) MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, "$hud_eitrrequired");
                return false;
            }
            UseEitr(attack.m_attackEitr);
        }
        m_currentAttack = attack;
        m_attackTimer = attack.m_attackDuration;
        Vector3 direction = this is Player player ? player.GetLookDir() : transform.forward;
        Vector3 origin = GetEyePoint() + direction * 0.5f;
        // The payload appears at once. In Valheim the attack animation triggers the spawn, and
        // stamina, health and ammo costs also apply, none of which are checked here.
        GameObject payload = Instantiate(attack.m_attackProjectile, origin, Quaternion.LookRotation(direction));
        var hit = new HitData { m_damage = weapon.GetDamage(), m_skill = weapon.m_shared.m_skillType, m_itemLevel = weapon.m_quality, m_itemWorldLevel = (byte)weapon.m_worldLevel };
        hit.SetAttacker(this);
        Vector3 velocity = direction * attack.m_projectileVel;
        GameLog.Write(m_name + " attacks with " + weapon.m_shared.m_name + (secondaryAttack ? " (secondary)" : "") +
            ": " + Utils.GetPrefabName(payload) + " at quality " + weapon.m_quality + ".");
        payload.GetComponent<Projectile>()?.Setup(this, velocity, 0f, hit, weapon, null);
        payload.GetComponent<SpawnAbility>()?.Setup(this, velocity, 0f, hit, weapon, null);
        payload.GetComponent<Aoe>()?.Setup(this, velocity, 0f, hit, weapon, null);
        return true;
    }

    protected virtual void FixedUpdate()
    {
        if (m_attackTimer > 0f)
        {
            m_attackTimer -= Time.fixedDeltaTime;
            if (m_attackTimer <= 0f) m_currentAttack = null;
        }
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public float m_eitr = 100f;
    public float m_maxEitr = 100f;
    public bool m_pvp;
    public bool m_teleporting;
    public bool m_inCutscene;
    public bool m_inDodge;
    public bool m_staggering;
    private long m_playerID;
    private Vector3 m_lookDir = Vector3.forward;
    private readonly Skills m_skills = new Skills();

    protected override void Awake()
    {
        base.Awake();
        m_faction = Faction.Players;
    }

    public override bool IsPlayer() => true;
    public override bool IsPVPEnabled() => m_pvp;
    public long GetPlayerID() => m_playerID;
    public void SetPlayerID(long playerID, string name)
    {
        m_playerID = playerID;
        m_name = name;
    }

    public float GetSkillLevel(Skills.SkillType skill) => m_skills.GetSkillLevel(skill);
    public float GetSkillFactor(Skills.SkillType skill) => m_skills.GetSkillFactor(skill);
    public float GetRandomSkillFactor(Skills.SkillType skill) => Mathf.Lerp(0.4f, 1f, GetSkillFactor(skill)) * UnityEngine.Random.Range(0.9f, 1f);
    public void RaiseSkill(Skills.SkillType skill, float value = 1f) => m_skills.RaiseSkill(skill, value);

    public Vector3 GetLookDir() => m_lookDir;
    public void SetLookDir(Vector3 direction) => m_lookDir = direction.normalized;
    public override Vector3 GetEyePoint() => transform.position + Vector3.up * 1.6f;

    public bool IsTeleporting() => m_teleporting;
    public bool InCutscene() => m_inCutscene;
    public bool InDodge() => m_inDodge;
    public bool IsStaggering() => m_staggering;

    private bool TakeInput() => !IsDead() && !InCutscene() && !IsTeleporting();

    // The local player's attack input: a held Attack (or SecondaryAttack) button keeps starting attacks.
    private void Update()
    {
        if (this != m_localPlayer || !TakeInput()) return;
        if (ZInput.GetButton("Attack")) StartAttack(null, false);
        else if (ZInput.GetButton("SecondaryAttack")) StartAttack(null, true);
    }

    public float GetEitr() => m_eitr;
    public override bool HaveEitr(float amount = 0f) => m_eitr >= amount;
    public override void UseEitr(float amount) => m_eitr = Math.Max(0f, m_eitr - amount);

    public bool Pickup(ItemDrop drop)
    {
        if (drop == null || drop.m_itemData == null) return false;
        ItemDrop.ItemData item = drop.m_itemData;
        item.m_pickedUp = true;
        if (!m_inventory.AddItem(item)) return false;
        GameLog.Write("Picked up " + item.m_shared.m_name + ".");
        Destroy(drop.gameObject);
        return true;
    }

    // What the character's profile stores: inventory and custom data.
    public void Save(ZPackage pkg)
    {
        // Writes only the inventory, the custom data and the equipped item's index, with no
        // version field; Valheim's profile data is versioned and holds far more.
        m_inventory.Save(pkg);
        pkg.Write(m_customData.Count);
        foreach (KeyValuePair<string, string> pair in m_customData)
        {
            pkg.Write(pair.Key);
            pkg.Write(pair.Value);
        }
        pkg.Write(m_rightItem != null ? m_inventory.GetAllItems().IndexOf(m_rightItem) : -1);
    }

    public void Load(ZPackage pkg)
    {
        m_inventory.Load(pkg);
        m_customData = new Dictionary<string, string>();
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++) m_customData[pkg.ReadString()] = pkg.ReadString();
        int equipped = pkg.ReadInt();
        List<ItemDrop.ItemData> items = m_inventory.GetAllItems();
        if (equipped >= 0 && equipped < items.Count) EquipItem(items[equipped]);
    }
}

public class VisEquipment : MonoBehaviour
{
    public Transform m_rightHand;
    public Transform m_backTool;
    public bool m_isPlayer;
    public bool m_isArmorStand;
    public Player m_playerComponent;
    public ZNetView m_nViewOverride;
    private int m_rightItem;
    private int m_rightItemQuality;
    private int m_rightVisual;
    private int m_rightVisualQuality;
    private int m_rightBackItem;
    private int m_rightBackQuality;
    private int m_currentRightItemHash;
    private int m_currentBackHash;
    private GameObject m_rightItemInstance;
    private GameObject m_backItemInstance;

    private ZNetView View => m_nViewOverride != null ? m_nViewOverride : GetComponentInParent<ZNetView>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetRightItem(int itemHash, int quality)
    {
        m_rightItem = itemHash;
        m_rightItemQuality = quality;
        ZNetView view = View;
        if (view != null && view.IsValid() && view.IsOwner())
        {
            view.GetZDO().Set("RightItem", itemHash);
            view.GetZDO().Set("RightItemQuality", quality);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetRightItemVisual(int itemHash, int quality)
    {
        m_rightVisual = itemHash;
        m_rightVisualQuality = quality;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetRightBackItem(int itemHash, int quality)
    {
        m_rightBackItem = itemHash;
        m_rightBackQuality = quality;
        ZNetView view = View;
        if (view != null && view.IsValid() && view.IsOwner())
        {
            view.GetZDO().Set("RightBackItem", itemHash);
            view.GetZDO().Set("RightBackItemQuality", quality);
        }
    }

    private void LateUpdate() => UpdateEquipmentVisuals();

    // The owner draws what it set locally; every other copy draws what the owner's ZDO says.
    public void UpdateEquipmentVisuals()
    {
        ZNetView view = View;
        bool remote = view != null && view.IsValid() && !view.IsOwner();
        ZDO zdo = remote ? view.GetZDO() : null;
        int right = remote ? zdo.GetInt("RightItem") : m_rightVisual;
        int rightQuality = remote ? zdo.GetInt("RightItemQuality") : m_rightVisualQuality;
        int back = remote ? zdo.GetInt("RightBackItem") : m_rightBackItem;
        int backQuality = remote ? zdo.GetInt("RightBackItemQuality") : m_rightBackQuality;
        if (right != m_currentRightItemHash) SetRightHandEquipped(right, rightQuality);
        if (back != m_currentBackHash) SetBackEquipped(back, backQuality);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool SetRightHandEquipped(int hash, int quality)
    {
        if (m_currentRightItemHash == hash && m_rightItemInstance != null) return false;
        if (m_rightItemInstance != null) Destroy(m_rightItemInstance);
        m_currentRightItemHash = hash;
        m_rightItemInstance = AttachItem(hash, m_rightHand);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool SetBackEquipped(int rightItem, int rightQuality)
    {
        if (m_currentBackHash == rightItem && m_backItemInstance != null) return false;
        if (m_backItemInstance != null) Destroy(m_backItemInstance);
        m_currentBackHash = rightItem;
        m_backItemInstance = AttachItem(rightItem, m_backTool);
        return true;
    }

    public GameObject GetRightItemInstance() => m_rightItemInstance;

    // The game shows an item in the hand by copying its prefab's "attach" child.
    private GameObject AttachItem(int hash, Transform joint)
    {
        if (hash == 0 || joint == null || ObjectDB.instance == null) return null;
        GameObject prefab = ObjectDB.instance.GetItemPrefab(hash);
        Transform attach = prefab != null ? prefab.transform.Find("attach") : null;
        if (attach == null) return null;
        GameObject instance = Instantiate(attach.gameObject, joint, false);
        instance.SetActive(true);
        return instance;
    }
}

public class Projectile : MonoBehaviour
{
    public float m_ttl = 4f;
    public Character m_owner;
    public Vector3 m_vel;
    public HitData m_originalHitData;
    public ItemDrop.ItemData m_weapon;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_vel = velocity;
        m_originalHitData = hitData;
        m_weapon = item;
    }

    /// <summary>
    /// Only moves in a straight line and expires, so a projectile here never hits anything;
    /// Valheim's Projectile also applies gravity and detects and damages what it hits.
    /// </summary>
    private void Update()
    {
        transform.position += m_vel * Time.deltaTime;
        m_ttl -= Time.deltaTime;
        if (m_ttl <= 0f) Destroy(gameObject);
    }
}

public class SpawnAbility : MonoBehaviour
{
    public GameObject[] m_spawnPrefab = new GameObject[0];
    public Character m_owner;
    public HitData m_hitData;
    public ItemDrop.ItemData m_weapon;
    public float m_spawnDelay = 0.5f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_hitData = hitData;
        m_weapon = item;
    }

    /// <summary>
    /// After the delay, every prefab spawns at this object's own position and then the object is
    /// destroyed; Valheim's SpawnAbility also chooses targets and spawn points.
    /// </summary>
    private void Update()
    {
        m_spawnDelay -= Time.deltaTime;
        if (m_spawnDelay > 0f) return;
        foreach (GameObject prefab in m_spawnPrefab)
        {
            GameObject spawned = Instantiate(prefab, transform.position, transform.rotation);
            GameLog.Write(Utils.GetPrefabName(gameObject) + " spawns " + Utils.GetPrefabName(spawned) + ".");
        }
        Destroy(gameObject);
    }
}

public class Aoe : MonoBehaviour
{
    public float m_radius = 4f;
    public float m_ttl = 1f;
    public Character m_owner;
    public HitData m_hitData;
    public ItemDrop.ItemData m_itemData;
    private bool m_hit;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_hitData = hitData;
        m_itemData = item;
    }

    /// <summary>
    /// Hits once, on its first physics step, and only characters that IsEnemy counts as enemies;
    /// Valheim's Aoe also damages destructible objects and can repeat its hits on an interval.
    /// </summary>
    private void FixedUpdate()
    {
        if (!m_hit && m_hitData != null)
        {
            m_hit = true;
            foreach (Collider collider in Physics.OverlapSphere(transform.position, m_radius))
            {
                Character character = collider.GetComponentInParent<Character>();
                if (character != null && character != m_owner && BaseAI.IsEnemy(m_owner, character)) character.Damage(m_hitData);
            }
        }
        m_ttl -= Time.fixedDeltaTime;
        if (m_ttl <= 0f) Destroy(gameObject);
    }
}

public class TreeBase : MonoBehaviour, IDestructible
{
    public float m_health = 100f;

    /// <summary>
    /// Loses only chop damage and never falls, even below zero health; Valheim's tree checks the
    /// tool tier and breaks into logs when its health runs out.
    /// </summary>
    public void Damage(HitData hit)
    {
        m_health -= hit.m_damage.m_chop;
        GameLog.Write("Tree takes " + hit.m_damage.m_chop + " chop damage.");
    }
}

public class TreeLog : MonoBehaviour, IDestructible
{
    public float m_health = 60f;

    public void Damage(HitData hit)
    {
        m_health -= hit.m_damage.m_chop;
        GameLog.Write("Log takes " + hit.m_damage.m_chop + " chop damage, health " + Math.Max(0f, m_health) + ".");
        if (m_health <= 0f) Destroy(gameObject);
    }
}

public class Ship : MonoBehaviour
{
}

public class Vagon : MonoBehaviour
{
}

public class PrivateArea : MonoBehaviour
{
    private static readonly List<PrivateArea> s_allAreas = new List<PrivateArea>();
    public float m_radius = 32f;
    public long m_owner;
    public List<long> m_permitted = new List<long>();

    private void Awake() => s_allAreas.Add(this);
    private void OnDestroy() => s_allAreas.Remove(this);

    // Whether the local player may act at the point: false inside an active ward of someone who has not permitted them.
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        // The flash and wardCheck arguments are ignored here; in Valheim a true flash makes the
        // blocking ward's shield flash.
        long player = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
        return !s_allAreas.Any(area => area != null && area.isActiveAndEnabled
            && Vector3.Distance(area.transform.position, point) <= area.m_radius + radius
            && area.m_owner != player && !area.m_permitted.Contains(player));
    }
}
