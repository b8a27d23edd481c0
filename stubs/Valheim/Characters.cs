// Stand-in for the game (not available here): characters — damage (HitData, IDestructible), Character and
// Humanoid, the creature AI (BaseAI, MonsterAI) and static targets, interaction interfaces, synced animation.
using System;
using System.Collections.Generic;
using UnityEngine;

public enum DestructibleType
{
    None = 0,
    Default = 1,
    Tree = 2,
    Character = 4
}

/// <summary>Something that takes hits.</summary>
public interface IDestructible
{
    void Damage(HitData hit);
    DestructibleType GetDestructibleType();
}

/// <summary>Something that shows a hover text when looked at.</summary>
public interface Hoverable
{
    string GetHoverText();
}

/// <summary>Something that can be used (E) or have an item used on it.</summary>
public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

/// <summary>One hit: damage by type, where and from which direction, and who dealt it.</summary>
public class HitData
{
    public enum HitType
    {
        Undefined,
        EnemyHit
    }

    public enum DamageModifier
    {
        Normal,
        Resistant,
        Immune,
        Ignore,
        VeryResistant
    }

    [Serializable]
    public struct DamageModPair
    {
    }

    /// <summary>Resistances by damage type (nothing here is resistant: every one is Normal).</summary>
    [Serializable]
    public struct DamageModifiers
    {
        public DamageModifier m_slash;
    }

    /// <summary>Damage by type (the hits here deal only blunt and slash damage).</summary>
    [Serializable]
    public struct DamageTypes
    {
        public float m_blunt;
        public float m_slash;

        public float GetTotalDamage() => m_blunt + m_slash;
    }

    public DamageTypes m_damage;
    public int m_toolTier;
    public bool m_dodgeable;
    public bool m_blockable;
    public bool m_ranged;
    public float m_pushForce;
    public Vector3 m_point = Vector3.zero;
    public Vector3 m_dir = Vector3.zero;
    public HitType m_hitType;
    public Collider m_hitCollider;

    private Character m_attacker;

    public void SetAttacker(Character attacker) => m_attacker = attacker;
}

/// <summary>Drives the animation parameters of a character's animator.</summary>
public class ZSyncAnimation : MonoBehaviour
{
    private Animator m_animator;

    private void Awake()
    {
        m_animator = GetComponentInChildren<Animator>(true);
    }

    private Animator Target => m_animator != null ? m_animator : (m_animator = GetComponentInChildren<Animator>(true));

    public void SetTrigger(string name) => Target?.SetTrigger(name);
    public void SetBool(string name, bool value) => Target?.SetBool(name, value);
    public void SetInt(string name, int value) => Target?.SetInteger(name, value);
}

/// <summary>Footstep effects of a character (their effect lists are read by mods).</summary>
public class FootStep : MonoBehaviour
{
    [Flags]
    public enum GroundMaterial
    {
        None = 0,
        Default = 1,
        GenericGround = 128
    }

    [Flags]
    public enum MotionType
    {
        Jog = 1
    }

    [Serializable]
    public class StepEffect
    {
        public string m_name = "";
        public MotionType m_motionType = MotionType.Jog;
        public GroundMaterial m_material = GroundMaterial.Default;
        public GameObject[] m_effectPrefabs = new GameObject[0];
    }

    public List<StepEffect> m_effects = new List<StepEffect>();
}

/// <summary>A living thing: health, faction, movement, death.</summary>
public class Character : MonoBehaviour, IDestructible, Hoverable
{
    public enum Faction
    {
        Players,
        AnimalsVeg,
        ForestMonsters,
        Undead,
        Demon,
        MountainMonsters,
        SeaMonsters,
        PlainsMonsters,
        Boss,
        MistlandsMonsters,
        AshlandsMonsters = 13
    }

    private static readonly List<Character> s_characters = new List<Character>();

    public string m_name = "";
    public Faction m_faction = Faction.AnimalsVeg;
    public float m_health = 100f;
    public float m_runSpeed = 7f;
    public float m_speed = 4f;

    protected ZNetView m_nview;
    protected Rigidbody m_body;
    protected CapsuleCollider m_collider;
    protected ZSyncAnimation m_zanim;
    protected Vector3 m_moveDir;
    protected Vector3 m_lookDir = Vector3.forward;
    protected bool m_run;
    protected bool m_dead;
    protected float m_currentHealth = -1f;

    protected virtual void Awake()
    {
        s_characters.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_collider = GetComponent<CapsuleCollider>();
        m_zanim = GetComponent<ZSyncAnimation>();
        m_currentHealth = m_health;
        m_lookDir = transform.forward;
    }

    protected virtual void OnDestroy()
    {
        s_characters.Remove(this);
    }

    public static List<Character> GetAllCharacters() => s_characters;

    public virtual bool IsPlayer() => false;
    public bool IsDead() => m_dead;
    /// <summary>Nothing tames a creature here.</summary>
    public bool IsTamed() => false;
    public Faction GetFaction() => m_faction;
    public ZSyncAnimation GetZAnim() => m_zanim;
    public Vector3 GetMoveDir() => m_moveDir;
    public Vector3 GetLookDir() => m_lookDir;
    public void SetMoveDir(Vector3 dir) => m_moveDir = dir;

    public virtual void SetLookDir(Vector3 dir, float transitionTime = 0f)
    {
        if (dir.sqrMagnitude > 0.0001f)
        {
            m_lookDir = dir.normalized;
        }
    }

    /// <summary>On the ground: something solid just below the feet.</summary>
    public virtual bool IsOnGround()
    {
        int mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
        Vector3 origin = transform.position + Vector3.up * 0.3f;
        if (!Physics.Raycast(origin, Vector3.down, out RaycastHit hit, 0.5f, mask, QueryTriggerInteraction.Ignore))
        {
            return false;
        }
        return hit.collider == null || hit.collider.attachedRigidbody == null || hit.collider.attachedRigidbody != m_body;
    }

    /// <summary>Takes a hit: its damage comes off health; at zero the character dies.</summary>
    public virtual void Damage(HitData hit)
    {
        if (m_dead || hit == null)
        {
            return;
        }
        float total = hit.m_damage.GetTotalDamage();
        m_currentHealth -= total;
        if (m_body != null && hit.m_pushForce > 0f && !m_body.isKinematic)
        {
            m_body.AddForce(hit.m_dir * hit.m_pushForce, ForceMode.VelocityChange);
        }
        if (m_currentHealth <= 0f)
        {
            m_currentHealth = 0f;
            OnDeath();
        }
    }

    public DestructibleType GetDestructibleType() => DestructibleType.Character;

    protected virtual void OnDeath()
    {
        m_dead = true;
        Debug.Log((string.IsNullOrEmpty(m_name) ? name : m_name) + " died");
        if (!IsPlayer())
        {
            if (m_nview != null && ZNetScene.instance != null)
            {
                ZNetScene.instance.Destroy(gameObject);
            }
            else
            {
                Destroy(gameObject);
            }
        }
    }

    /// <summary>A message to this character's player; only players show it.</summary>
    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool localize = true)
    {
    }

    public virtual string GetHoverText() => Localization.instance != null ? Localization.instance.Localize(m_name) : m_name;

    protected virtual void FixedUpdate()
    {
        if (m_dead || m_body == null || m_body.isKinematic)
        {
            return;
        }
        UpdateMotion();
    }

    // Walks along the move direction and stands upright facing the look direction; gravity is left
    // to the physics step.
    protected virtual void UpdateMotion()
    {
        Vector3 flatLook = new Vector3(m_lookDir.x, 0f, m_lookDir.z);
        if (flatLook.sqrMagnitude > 0.0001f)
        {
            m_body.rotation = Quaternion.LookRotation(flatLook.normalized, Vector3.up);
        }
        m_body.angularVelocity = Vector3.zero;
        float speed = m_run ? m_runSpeed : m_speed;
        Vector3 move = new Vector3(m_moveDir.x, 0f, m_moveDir.z);
        if (move.sqrMagnitude > 1f)
        {
            move.Normalize();
        }
        Vector3 velocity = m_body.linearVelocity;
        m_body.linearVelocity = new Vector3(move.x * speed, velocity.y, move.z * speed);
    }
}

/// <summary>A character with an inventory and equipment.</summary>
public class Humanoid : Character
{
    protected Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    protected ItemDrop.ItemData m_rightItem;
    protected ItemDrop.ItemData m_leftItem;
    protected ItemDrop.ItemData m_helmetItem;
    protected ItemDrop.ItemData m_chestItem;
    protected ItemDrop.ItemData m_legItem;
    protected ItemDrop.ItemData m_shoulderItem;
    protected ItemDrop.ItemData m_utilityItem;

    /// <summary>What the humanoid looks at (the target of interaction and of items used).</summary>
    protected GameObject m_hovering;

    public Inventory GetInventory() => m_inventory;

    public ItemDrop.ItemData GetRightItem() => m_rightItem;
    public GameObject GetHoverObject() => m_hovering;

    /// <summary>Equips an item into the slot of its type (tools and weapons in the right hand).</summary>
    public virtual bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || !item.IsEquipable())
        {
            return false;
        }
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.Helmet:
                Swap(ref m_helmetItem, item);
                break;
            case ItemDrop.ItemData.ItemType.Chest:
                Swap(ref m_chestItem, item);
                break;
            case ItemDrop.ItemData.ItemType.Legs:
                Swap(ref m_legItem, item);
                break;
            case ItemDrop.ItemData.ItemType.Shoulder:
                Swap(ref m_shoulderItem, item);
                break;
            case ItemDrop.ItemData.ItemType.Utility:
            case ItemDrop.ItemData.ItemType.Trinket:
                Swap(ref m_utilityItem, item);
                break;
            case ItemDrop.ItemData.ItemType.Shield:
                Swap(ref m_leftItem, item);
                break;
            default:
                Swap(ref m_rightItem, item);
                break;
        }
        return true;
    }

    private static void Swap(ref ItemDrop.ItemData slot, ItemDrop.ItemData item)
    {
        if (slot != null)
        {
            slot.m_equipped = false;
        }
        slot = item;
        item.m_equipped = true;
    }

    public virtual void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null)
        {
            return;
        }
        if (m_rightItem == item) m_rightItem = null;
        if (m_leftItem == item) m_leftItem = null;
        if (m_helmetItem == item) m_helmetItem = null;
        if (m_chestItem == item) m_chestItem = null;
        if (m_legItem == item) m_legItem = null;
        if (m_shoulderItem == item) m_shoulderItem = null;
        if (m_utilityItem == item) m_utilityItem = null;
        item.m_equipped = false;
    }

    /// <summary>Picks up a world item into the inventory.</summary>
    public bool Pickup(GameObject go)
    {
        ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
        if (drop == null)
        {
            return false;
        }
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        if (item.m_dropPrefab == null && ObjectDB.instance != null)
        {
            item.m_dropPrefab = ObjectDB.instance.GetItemPrefab(ZNetScene.PrefabNameOf(go));
        }
        if (!m_inventory.AddItem(item))
        {
            Message(MessageHud.MessageType.Center, "$msg_noroom");
            return false;
        }
        Message(MessageHud.MessageType.TopLeft, "$msg_added " + item.m_shared.m_name, item.m_stack, item.GetIcon());
        if (ZNetScene.instance != null && go.GetComponent<ZNetView>() != null)
        {
            ZNetScene.instance.Destroy(go);
        }
        else
        {
            Destroy(go);
        }
        return true;
    }

    /// <summary>Uses an item: on the hovered object when it accepts items, else equips or eats it.</summary>
    public void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        if (inventory == null)
        {
            inventory = m_inventory;
        }
        if (!inventory.ContainsItem(item))
        {
            return;
        }
        GameObject hover = m_hovering;
        Interactable target = hover != null ? hover.GetComponentInParent<Interactable>() : null;
        if (target != null && target.UseItem(this, item))
        {
            return;
        }
        if (item.IsEquipable())
        {
            if (item.m_equipped)
            {
                UnequipItem(item);
            }
            else
            {
                EquipItem(item);
            }
            return;
        }
        if (hover != null)
        {
            Message(MessageHud.MessageType.Center, "$msg_cantuseon");
        }
    }
}

/// <summary>A fixed point creatures may target (buildings, vehicles).</summary>
public class StaticTarget : MonoBehaviour
{
    public bool m_primaryTarget;
    public bool m_randomTarget = true;

    private static readonly List<StaticTarget> s_targets = new List<StaticTarget>();

    // Latched on the first enable (inside the instantiation): a placement ghost is no target.
    private bool m_ghostChecked;
    private bool m_ghost;

    protected virtual void OnEnable()
    {
        if (!m_ghostChecked)
        {
            m_ghostChecked = true;
            m_ghost = ZNetView.m_forceDisableInit;
        }
        if (!m_ghost && !s_targets.Contains(this))
        {
            s_targets.Add(this);
        }
    }

    protected virtual void OnDisable()
    {
        s_targets.Remove(this);
    }

    public static List<StaticTarget> GetAllTargets() => s_targets;

    public virtual bool IsPriorityTarget() => m_primaryTarget;
    public virtual bool IsRandomTarget() => m_randomTarget;

    public Vector3 GetCenter()
    {
        Collider[] colliders = GetComponentsInChildren<Collider>();
        if (colliders.Length == 0)
        {
            return transform.position;
        }
        Bounds bounds = colliders[0].bounds;
        foreach (Collider c in colliders)
        {
            bounds.Encapsulate(c.bounds);
        }
        return bounds.center;
    }

    /// <summary>Stand-in only (for MonsterAI): the point of the target's solid colliders nearest to a point (its position when it has none).</summary>
    public Vector3 FindClosestPoint(Vector3 point)
    {
        Vector3 best = transform.position;
        float bestDistance = float.MaxValue;
        foreach (Collider c in GetComponentsInChildren<Collider>())
        {
            if (c.isTrigger)
            {
                continue;
            }
            Vector3 closest = c.ClosestPoint(point);
            float distance = (closest - point).sqrMagnitude;
            if (distance < bestDistance)
            {
                bestDistance = distance;
                best = closest;
            }
        }
        return best;
    }
}

/// <summary>Creature AI: senses, alertness and static-target search.</summary>
public class BaseAI : MonoBehaviour
{
    public float m_viewRange = 50f;

    protected Character m_character;
    protected ZNetView m_nview;
    protected bool m_alerted;

    protected virtual void Awake()
    {
        m_character = GetComponent<Character>();
        m_nview = GetComponent<ZNetView>();
    }

    public virtual Character GetTargetCreature() => null;
    /// <summary>No creature here turns hostile when hit (the game's passive ones do).</summary>
    public bool IsAggravatable() => false;
    /// <summary>Nothing here aggravates a creature (as hitting a passive one does in the game).</summary>
    public bool IsAggravated() => false;
    public bool IsAlerted() => m_alerted;

    /// <summary>Puts the creature on alert (it searches more eagerly).</summary>
    public void Alert()
    {
        if (m_character != null && m_character.IsDead())
        {
            return;
        }
        m_alerted = true;
    }

    /// <summary>The nearest static target in view range that counts as a priority target.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    protected StaticTarget FindClosestStaticPriorityTarget()
    {
        StaticTarget best = null;
        float bestDistance = float.MaxValue;
        foreach (StaticTarget target in StaticTarget.GetAllTargets().ToArray())
        {
            if (target == null || !target.IsPriorityTarget())
            {
                continue;
            }
            float distance = Vector3.Distance(transform.position, target.GetCenter());
            if (distance < m_viewRange && distance < bestDistance)
            {
                bestDistance = distance;
                best = target;
            }
        }
        return best;
    }

    /// <summary>A random static target within the distance that accepts random targeting.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    protected StaticTarget FindRandomStaticTarget(float maxDistance)
    {
        List<StaticTarget> candidates = new List<StaticTarget>();
        foreach (StaticTarget target in StaticTarget.GetAllTargets().ToArray())
        {
            if (target != null && target.IsRandomTarget()
                && Vector3.Distance(transform.position, target.GetCenter()) < maxDistance)
            {
                candidates.Add(target);
            }
        }
        return candidates.Count == 0 ? null : candidates[UnityEngine.Random.Range(0, candidates.Count)];
    }
}

/// <summary>A hostile creature: picks a target (creature or static), walks to it and attacks it.</summary>
public class MonsterAI : BaseAI
{
    public float m_attackRange = 2f;
    public float m_attackInterval = 2f;
    public float m_attackDamage = 10f;
    public float m_updateTargetInterval = 1f;

    protected Character m_targetCreature;
    protected StaticTarget m_targetStatic;

    private float m_updateTargetTimer;
    private float m_attackTimer;

    public override Character GetTargetCreature() => m_targetCreature;
    public StaticTarget GetStaticTarget() => m_targetStatic;

    private void Update()
    {
        if (m_character == null || m_character.IsDead() || (m_nview != null && !m_nview.IsOwner()))
        {
            return;
        }
        m_updateTargetTimer -= Time.deltaTime;
        if (m_updateTargetTimer <= 0f)
        {
            m_updateTargetTimer = m_updateTargetInterval;
            UpdateTarget();
        }
        UpdateAttack(Time.deltaTime);
    }

    // Creatures first: an enemy player in view range; otherwise a static target, the priority one
    // first (alerted creatures also look for random targets).
    private void UpdateTarget()
    {
        if (m_targetCreature != null && (m_targetCreature.IsDead() || Vector3.Distance(transform.position, m_targetCreature.transform.position) > m_viewRange))
        {
            m_targetCreature = null;
        }
        if (m_targetCreature == null && m_character.GetFaction() != Character.Faction.AnimalsVeg && !m_character.IsTamed())
        {
            Player player = Player.m_localPlayer;
            if (player != null && !player.IsDead() && Vector3.Distance(transform.position, player.transform.position) < m_viewRange * 0.5f)
            {
                m_targetCreature = player;
            }
        }
        if (m_targetCreature != null)
        {
            m_targetStatic = null;
            return;
        }
        if (m_targetStatic == null)
        {
            StaticTarget target = FindClosestStaticPriorityTarget();
            if (target == null && m_alerted)
            {
                target = FindRandomStaticTarget(m_viewRange);
            }
            m_targetStatic = target;
        }
    }

    private void UpdateAttack(float dt)
    {
        // A static target is approached to the nearest point of its colliders: a large one (a ship, an
        // aircraft) has its centre out of reach inside it.
        Vector3? goal = m_targetCreature != null ? m_targetCreature.transform.position
            : m_targetStatic != null ? m_targetStatic.FindClosestPoint(transform.position) : (Vector3?)null;
        if (!goal.HasValue)
        {
            m_character.SetMoveDir(Vector3.zero);
            return;
        }
        Vector3 delta = goal.Value - transform.position;
        delta.y = 0f;
        m_character.SetLookDir(delta);
        if (delta.magnitude > m_attackRange)
        {
            m_character.SetMoveDir(delta.normalized);
            return;
        }
        m_character.SetMoveDir(Vector3.zero);
        m_attackTimer -= dt;
        if (m_attackTimer > 0f)
        {
            return;
        }
        m_attackTimer = m_attackInterval;
        IDestructible victim = m_targetCreature != null ? (IDestructible)m_targetCreature
            : m_targetStatic.GetComponentInParent<IDestructible>();
        if (victim == null)
        {
            return;
        }
        HitData hit = new HitData();
        hit.m_damage.m_blunt = m_attackDamage;
        hit.m_point = goal.Value;
        hit.m_dir = delta.normalized;
        hit.m_hitType = HitData.HitType.EnemyHit;
        m_character.GetZAnim()?.SetTrigger("attack");
        victim.Damage(hit);
    }
}
