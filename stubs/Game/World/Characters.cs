// Stand-in for the game's characters (Character, Humanoid, Player, VisEquipment), their AI
// (BaseAI, MonsterAI) and HitData: only what src/ calls. Health lives in the ZDO; the owner
// applies hits, blocks, staggers and knockback.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    private static readonly int s_healthHash = "health".GetStableHashCode();
    private const float c_StaggerShare = 0.4f;  // stagger damage that staggers, as a share of max health
    private const float c_StaggerSeconds = 1f;
    private const float c_PushDecay = 5f;

    private static readonly List<Character> s_characters = new List<Character>();

    public string m_name = "";
    public float m_health = 100f;
    public GameObject m_visual;
    public ZNetView m_nview;
    protected Rigidbody m_body;
    protected ZNetScene m_netScene;   // the world this character lives in
    private float m_staggerDamage;
    private Vector3 m_pushForce;
    private float m_backstabTime = -99999f;
    private float m_staggerUntil = -1f;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_netScene = ZNetScene.instance;
        s_characters.Add(this);
        if (m_nview == null || !m_nview.IsValid())
            return;
        m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
        m_nview.Register<Vector3>("RPC_Stagger", RPC_Stagger);
        m_nview.Register<float, bool>("RPC_Heal", RPC_Heal);
    }

    protected virtual void OnDestroy() => s_characters.Remove(this);

    // The characters of the active world.
    public static List<Character> GetAllCharacters()
    {
        // Returns a new list of the active world's characters on each call, so callers can't
        // change the registry through it; the game's Character hands out its shared static list
        // instead.
        List<Character> list = new List<Character>();
        foreach (Character c in s_characters)
            if (c.m_netScene == ZNetScene.instance)
                list.Add(c);
        return list;
    }

    private void Update()
    {
        if (IsOwner())
            OwnerUpdate(Time.deltaTime);
    }

    protected virtual void OwnerUpdate(float dt)
    {
        if (m_pushForce == Vector3.zero)
            return;
        transform.position += m_pushForce * dt;
        m_pushForce *= Mathf.Max(0f, 1f - c_PushDecay * dt);
        if (m_pushForce.sqrMagnitude < 0.0001f)
            m_pushForce = Vector3.zero;
    }

    public ZDOID GetZDOID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;
    public bool IsOwner() => m_nview != null && m_nview.IsOwner();
    public virtual bool IsPlayer() => false;
    public bool IsTamed() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_tamed, false);
    public virtual bool IsBlocking() => false;
    public virtual bool InAttack() => false;
    public bool IsStaggering() => Time.time < m_staggerUntil;
    public bool IsKnockedBack() => m_pushForce != Vector3.zero;

    public float GetMaxHealth() => m_health;
    public float GetHealth() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(s_healthHash, m_health) : m_health;
    public bool IsDead() => GetHealth() <= 0f;

    public void SetHealth(float health)
    {
        if (IsOwner())
            m_nview.GetZDO().Set(s_healthHash, Mathf.Clamp(health, 0f, m_health));
    }

    // A hit on this character goes to its owner.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (m_nview != null && m_nview.IsValid())
            m_nview.InvokeRPC("RPC_Damage", hit);
    }

    // Only the owner applies a hit; one that reaches anyone else is dropped.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        if (!IsOwner() || IsDead())
            return;
        Character attacker = hit.GetAttacker();
        if (hit.m_blockable && IsBlocking() && this is Humanoid humanoid && humanoid.BlockAttack(hit, attacker))
            return;
        float damage = hit.m_damage.GetTotalDamage();
        SetHealth(GetHealth() - damage);
        BaseAI ai = GetComponent<BaseAI>();
        if (ai != null)
            ai.OnDamaged(damage, attacker);
        ApplyPushback(hit.m_dir, hit.m_pushForce);
        m_staggerDamage += damage;
        if (m_staggerDamage >= GetMaxHealth() * c_StaggerShare)
        {
            m_staggerDamage = 0f;
            m_nview.InvokeRPC(ZRoutedRpc.Everybody, "RPC_Stagger", hit.m_dir);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Stagger(long sender, Vector3 forceDirection)
    {
        if (!IsDead())
            m_staggerUntil = Time.time + c_StaggerSeconds;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Heal(long sender, float hp, bool showText)
    {
        // showText is ignored in this stub; the game's Character shows a heal number when it is
        // set.
        if (IsOwner() && !IsDead())
            SetHealth(GetHealth() + hp);
    }

    // Knockback: the owner slides the character along the flattened direction until it fades.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyPushback(Vector3 dir, float pushForce)
    {
        Vector3 flat = new Vector3(dir.x, 0f, dir.z);
        if (pushForce <= 0f || flat == Vector3.zero)
            return;
        float mass = m_body != null ? m_body.mass : 1f;
        m_pushForce = flat.normalized * (pushForce / mass);
    }
}

public class Humanoid : Character
{
    private const float c_ParryWindow = 0.25f;
    private const float c_AttackSeconds = 1f;

    public bool m_blocking;     // shield raised; the block timer runs while it is
    public ItemDrop.ItemData m_rightItem;
    private float m_blockTimer = -1f;
    private float m_timeSinceLastAttack = 99999f;
    protected Inventory m_inventory;

    protected override void Awake()
    {
        base.Awake();
        m_inventory = new Inventory();
        if (m_rightItem != null && !string.IsNullOrEmpty(m_rightItem.m_shared.m_name))
            m_inventory.AddItem(m_rightItem);
    }

    protected override void OwnerUpdate(float dt)
    {
        base.OwnerUpdate(dt);
        m_timeSinceLastAttack += dt;
        m_blockTimer = !m_blocking ? -1f : m_blockTimer < 0f ? 0f : m_blockTimer + dt;
    }

    public override bool IsBlocking() => m_blockTimer >= 0f;
    public override bool InAttack() => m_timeSinceLastAttack < c_AttackSeconds;
    public Inventory GetInventory() => m_inventory;
    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem;

    // A raised block stops the hit; raised less than the parry window ago it also staggers the attacker.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool BlockAttack(HitData hit, Character attacker)
    {
        // Any raised block here stops the whole hit at no cost. The game's Humanoid weighs the hit
        // against the shield's block power and spends stamina, so part of a hit can still get
        // through.
        if (!IsBlocking())
            return false;
        if (m_blockTimer < c_ParryWindow && attacker != null && attacker.m_nview != null && attacker.m_nview.IsValid())
            attacker.m_nview.InvokeRPC(ZRoutedRpc.Everybody, "RPC_Stagger", -hit.m_dir);
        return true;
    }
}

public class Player : Humanoid
{
    private const int c_MaxFoods = 3;
    private const float c_TeleportMoveSeconds = 0.5f;
    private const float c_TeleportMinSeconds = 2f;

    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();

    public float m_maxCarryWeight = 300f;
    public float m_autoPickupRange = 2f;
    public Vector3 m_teleportTargetPos;
    private Quaternion m_teleportTargetRot = Quaternion.identity;
    private bool m_teleporting;
    private float m_teleportTimer;
    private readonly List<string> m_foods = new List<string>();

    protected override void Awake()
    {
        base.Awake();
        s_players.Add(this);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
    }

    // The players of the active world.
    public static List<Player> GetAllPlayers()
    {
        // As with GetAllCharacters, this builds a filtered copy, where the game's Player returns
        // its shared static list.
        List<Player> list = new List<Player>();
        foreach (Player p in s_players)
            if (p.m_netScene == ZNetScene.instance)
                list.Add(p);
        return list;
    }

    public override bool IsPlayer() => true;
    public float GetMaxCarryWeight() => m_maxCarryWeight;

    public void ClearFood() => m_foods.Clear();
    public bool CanEat(string food) => m_foods.Count < c_MaxFoods && !m_foods.Contains(food);
    public void EatFood(string food)
    {
        if (CanEat(food))
            m_foods.Add(food);
    }

    // Moves the player after a short fade; the trip ends once the area around the target is loaded.
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        // distantTeleport is ignored, so every trip takes the same fade and load wait; the game's
        // Player handles near and distant teleports differently.
        if (m_teleporting)
            return false;
        m_teleporting = true;
        m_teleportTargetPos = pos;
        m_teleportTargetRot = rot;
        m_teleportTimer = 0f;
        return true;
    }

    public bool IsTeleporting() => m_teleporting;

    protected override void OwnerUpdate(float dt)
    {
        base.OwnerUpdate(dt);
        if (m_teleporting)
            UpdateTeleport(dt);
        if (this == m_localPlayer)
            AutoPickup(dt);
    }

    private void UpdateTeleport(float dt)
    {
        m_teleportTimer += dt;
        if (m_teleportTimer < c_TeleportMoveSeconds)
            return;
        if (transform.position != m_teleportTargetPos)
            transform.SetPositionAndRotation(m_teleportTargetPos, m_teleportTargetRot);
        if (m_teleportTimer >= c_TeleportMinSeconds && (ZoneSystem.instance == null || ZoneSystem.instance.IsActiveAreaLoaded()))
            m_teleporting = false;
    }

    // Claims the items in reach and takes the owned ones that fit.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void AutoPickup(float dt)
    {
        if (m_teleporting || ZNetScene.instance == null)
            return;
        Vector3 me = transform.position;
        foreach (ItemDrop drop in Object.FindObjectsOfType<ItemDrop>())
        {
            if (!drop.m_autoPickup || Vector3.Distance(drop.transform.position, me) > m_autoPickupRange)
                continue;
            ZNetView nv = drop.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid())
                continue;
            drop.RequestOwn();
            if (!nv.IsOwner())
                continue;
            ItemDrop.ItemData item = drop.m_itemData;
            if (!m_inventory.CanAddItem(item) || item.GetWeight() + m_inventory.GetTotalWeight() > GetMaxCarryWeight())
                continue;
            m_inventory.AddItem(item);
            ZNetScene.instance.Destroy(drop.gameObject);
        }
    }
}

public class VisEquipment : MonoBehaviour
{
    private Humanoid m_humanoid;
    private string m_rightItem = "";
    private MonoUpdaters m_updaters;

    private void Awake() => m_humanoid = GetComponent<Humanoid>();

    private void OnEnable()
    {
        m_updaters = MonoUpdaters.instance;
        if (m_updaters != null)
            m_updaters.m_visEquipments.Add(this);
    }

    private void OnDisable()
    {
        if (m_updaters != null)
            m_updaters.m_visEquipments.Remove(this);
        m_updaters = null;
    }

    public void CustomLateUpdate() => UpdateVisuals();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateVisuals() => UpdateEquipmentVisuals();

    // Shows the item the character holds.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateEquipmentVisuals()
    {
        // Only the held item's name is kept; no model is attached, unlike the game's VisEquipment,
        // which creates the item's visual on the character.
        ItemDrop.ItemData weapon = m_humanoid != null ? m_humanoid.GetCurrentWeapon() : null;
        string name = weapon != null ? weapon.m_shared.m_name : "";
        if (name != m_rightItem)
            m_rightItem = name;
    }
}

public class BaseAI : MonoBehaviour
{
    private ZNetView m_nview;
    protected Character m_character;
    private float m_timeSinceHurt = 99999f;
    private string m_charging;
    private bool m_alerted;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_character = GetComponent<Character>();
    }

    // The owner runs the AI.
    private void Update()
    {
        if (m_nview == null || !m_nview.IsOwner())
            return;
        float dt = Time.deltaTime;
        m_timeSinceHurt += dt;
        UpdateAI(dt);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual bool UpdateAI(float dt) => m_character != null && !m_character.IsDead();

    public bool IsAlerted() => m_alerted;
    protected void SetAlerted(bool alert) => m_alerted = alert;

    public void OnDamaged(float damage, Character attacker)
    {
        m_timeSinceHurt = 0f;
        m_alerted = true;
    }

    // Players and tamed creatures on one side, wild creatures on the other.
    public static bool IsEnemy(Character a, Character b)
    {
        if (a == null || b == null || a == b)
            return false;
        return (a.IsPlayer() || a.IsTamed()) != (b.IsPlayer() || b.IsTamed());
    }
}

public class MonsterAI : BaseAI
{
    private const float c_TargetInterval = 2f;

    public float m_viewRange = 20f;
    private Character m_targetCreature;
    private Vector3 m_lastKnownTargetPos;
    private bool m_beenAtLastPos;
    private float m_timeSinceAttacking;
    private float m_timeSinceSensedTargetCreature;
    private float m_updateTargetTimer;

    // Picks the nearest enemy in view and remembers where it was seen.
    protected override bool UpdateAI(float dt)
    {
        // This stub only picks and tracks a target; unlike the game's MonsterAI, it never moves
        // toward the target or attacks it.
        if (!base.UpdateAI(dt))
            return false;
        m_timeSinceAttacking += dt;
        m_timeSinceSensedTargetCreature += dt;
        m_updateTargetTimer -= dt;
        if (m_updateTargetTimer <= 0f)
        {
            m_updateTargetTimer = c_TargetInterval;
            m_targetCreature = FindEnemy();
        }
        if (m_targetCreature == null || m_targetCreature.IsDead())
        {
            m_targetCreature = null;
            return true;
        }
        Vector3 at = m_targetCreature.transform.position;
        if (Vector3.Distance(at, transform.position) <= m_viewRange)
        {
            m_lastKnownTargetPos = at;
            m_beenAtLastPos = false;
            m_timeSinceSensedTargetCreature = 0f;
            SetAlerted(true);
        }
        return true;
    }

    private Character FindEnemy()
    {
        Character best = null;
        float bestDist = m_viewRange;
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c.IsDead() || !IsEnemy(m_character, c))
                continue;
            float d = Vector3.Distance(c.transform.position, transform.position);
            if (d <= bestDist)
            {
                bestDist = d;
                best = c;
            }
        }
        return best;
    }
}

public class HitData
{
    public enum DamageModifier
    {
        Normal,
        Resistant,
        Weak,
        Immune,
        Ignore,
        VeryResistant,
        VeryWeak
    }

    [System.Serializable]
    public struct DamageModifiers
    {
        public DamageModifier m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;
    }

    [System.Serializable]
    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce;

        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce;
    }

    public DamageTypes m_damage;
    public Vector3 m_point;
    public Vector3 m_dir;
    public ZDOID m_attacker = ZDOID.None;
    public float m_pushForce;
    public bool m_blockable = true;

    public Character GetAttacker()
    {
        GameObject go = ZNetScene.instance != null && !m_attacker.IsNone() ? ZNetScene.instance.FindInstance(m_attacker) : null;
        return go != null ? go.GetComponent<Character>() : null;
    }

    public void Serialize(ZPackage pkg)
    {
        pkg.Write(m_damage.m_damage);
        pkg.Write(m_damage.m_blunt);
        pkg.Write(m_damage.m_slash);
        pkg.Write(m_damage.m_pierce);
        pkg.Write(m_point);
        pkg.Write(m_dir);
        pkg.Write(m_attacker);
        pkg.Write(m_pushForce);
        pkg.Write(m_blockable);
    }

    public void Deserialize(ZPackage pkg)
    {
        m_damage.m_damage = pkg.ReadSingle();
        m_damage.m_blunt = pkg.ReadSingle();
        m_damage.m_slash = pkg.ReadSingle();
        m_damage.m_pierce = pkg.ReadSingle();
        m_point = pkg.ReadVector3();
        m_dir = pkg.ReadVector3();
        m_attacker = pkg.ReadZDOID();
        m_pushForce = pkg.ReadSingle();
        m_blockable = pkg.ReadBool();
    }
}
