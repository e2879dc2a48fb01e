// Stand-in for Valheim's Humanoid and Inventory (not the real game): a character with an inventory filled
// from its default items, items in hand, and attacks that play their animation, strike at its clip's hit event
// and last while it plays.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Humanoid : Character
{
    [System.Serializable]
    public class ItemSet
    {
        public GameObject[] m_items = new GameObject[0];
    }

    [System.Serializable]
    public class RandomItem
    {
        public GameObject m_prefab;
        public float m_chance = 0.5f;
    }

    /// <summary>Seconds an attack waits for its animation to show before it is given up.</summary>
    public const float AttackShowTime = 1f;

    public GameObject[] m_defaultItems = new GameObject[0];
    public GameObject[] m_randomWeapon = new GameObject[0];
    public GameObject[] m_randomShield = new GameObject[0];
    public ItemSet[] m_randomSets = new ItemSet[0];
    public RandomItem[] m_randomItems = new RandomItem[0];
    public ItemDrop m_unarmedWeapon;
    public EffectList m_perfectBlockEffect = new EffectList();
    public float m_blockTimer = -1f;
    public bool m_blocking;
    public Attack m_currentAttack;
    public Attack m_previousAttack;
    public float m_attackTimer;
    int m_attackFrom;   // the animator's state when the attack began
    bool m_attackShown; // the animator has played another since
    public Inventory m_inventory;
    public ItemDrop.ItemData m_rightItem;
    public ItemDrop.ItemData m_leftItem;

    public ItemDrop.ItemData RightItem => m_rightItem;
    public ItemDrop.ItemData LeftItem => m_leftItem;

    public override void Awake()
    {
        base.Awake();
        m_inventory = new Inventory("Inventory", null, 8, 4);
        GiveDefaultItems();
    }

    public void GiveDefaultItems()
    {
        foreach (GameObject prefab in m_defaultItems) GiveDefaultItem(prefab);
        if (m_randomWeapon.Length > 0) GiveDefaultItem(m_randomWeapon[Random.Range(0, m_randomWeapon.Length)]);
        if (m_randomShield.Length > 0) GiveDefaultItem(m_randomShield[Random.Range(0, m_randomShield.Length)]);
        if (m_randomSets.Length > 0)
            foreach (GameObject prefab in m_randomSets[Random.Range(0, m_randomSets.Length)].m_items) GiveDefaultItem(prefab);
        foreach (RandomItem item in m_randomItems)
            if (Random.value <= item.m_chance) GiveDefaultItem(item.m_prefab);
    }

    /// <summary>A copy of the prefab's item (sharing its shared data) put in the inventory; worn things are equipped.</summary>
    public ItemDrop.ItemData GiveDefaultItem(GameObject prefab)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null) return null;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        m_inventory.AddItem(item);
        if (!item.IsWeapon() && item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Consumable) EquipItem(item);
        return item;
    }

    public Inventory GetInventory() => m_inventory;

    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return false;
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield)
        {
            if (m_leftItem != null) m_leftItem.m_equipped = false;
            m_leftItem = item;
        }
        else if (item.IsWeapon())
        {
            if (m_rightItem != null) m_rightItem.m_equipped = false;
            m_rightItem = item;
        }
        item.m_equipped = true;
        return true;
    }

    public ItemDrop.ItemData GetCurrentWeapon()
    {
        if (m_rightItem != null && m_rightItem.IsWeapon()) return m_rightItem;
        if (m_leftItem != null && m_leftItem.IsWeapon()) return m_leftItem;
        return m_unarmedWeapon != null ? m_unarmedWeapon.m_itemData : null;
    }

    public ItemDrop.ItemData GetCurrentBlocker() => m_leftItem ?? GetCurrentWeapon();

    public bool IsBlocking() => m_blocking && !InAttack();

    public override bool InAttack() => m_currentAttack != null;

    /// <summary>Among the weapons whose AI interval has passed since their last attack, the target no nearer than
    /// their least range, equips one the AI is told to prefer, else one at random; a weapon kept for low health
    /// waits until health is that low. With none such, the weapon in hand stays.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EquipBestWeapon(Character targetCreature, StaticTarget targetStatic, Character hurtFriend, Character friend)
    {
        if (InAttack()) return;
        float distance = targetCreature != null ? Vector3.Distance(targetCreature.transform.position, transform.position) - targetCreature.GetRadius() : 0f;
        var weapons = new List<ItemDrop.ItemData>();
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems())
        {
            if (!item.IsWeapon() || GetHealthPercentage() > item.m_shared.m_aiMaxHealthPercentage) continue;
            if (Time.time - item.m_lastAttackTime < item.m_shared.m_aiAttackInterval || distance < item.m_shared.m_aiAttackRangeMin) continue;
            if (item.m_shared.m_aiPrioritized) { EquipItem(item); return; }
            weapons.Add(item);
        }
        if (weapons.Count > 0) EquipItem(weapons[Random.Range(0, weapons.Count)]);
    }

    /// <summary>Starts the current weapon's attack: its animation now; the clip's hit event strikes.</summary>
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        if (IsDead() || InAttack()) return false;
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        Attack source = weapon == null ? null : secondaryAttack ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack;
        if (source == null || string.IsNullOrEmpty(source.m_attackAnimation)) return false;
        Attack attack = source.Clone();
        m_currentAttack = attack;
        m_attackTimer = 0f;
        m_attackFrom = State();
        m_attackShown = false;
        attack.Start(this, weapon);
        weapon.m_lastAttackTime = Time.time;
        return true;
    }

    public override void CustomFixedUpdate(float dt)
    {
        base.CustomFixedUpdate(dt);
        m_blockTimer = m_blocking ? Mathf.Max(0f, m_blockTimer) + dt : -1f;
        if (m_currentAttack == null) return;
        m_attackTimer += dt;
        // The attack lasts while the animator plays another state than when it began, until that has played out.
        if (m_animator != null && (m_animator.IsInTransition(0) || State() != m_attackFrom)) m_attackShown = true;
        else if (m_attackShown || m_attackTimer >= AttackShowTime)
        {
            m_previousAttack = m_currentAttack;
            m_currentAttack = null;
        }
    }

    int State() => m_animator != null ? m_animator.GetCurrentAnimatorStateInfo(0).fullPathHash : 0;

    /// <summary>The running attack's hit; the game's own override, which does not call Character's.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnAttackTrigger()
    {
        if (m_currentAttack != null) m_currentAttack.OnAttackTrigger();
    }
}

public class Inventory
{
    public string m_name;
    public int m_width, m_height;
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_width = w;
        m_height = h;
    }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null || m_inventory.Count >= m_width * m_height) return false;
        m_inventory.Add(item);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetTotalWeight()
    {
        float weight = 0f;
        foreach (ItemDrop.ItemData item in m_inventory) weight += item.m_shared.m_weight * item.m_stack;
        return weight;
    }
}

/// <summary>Something the AI may attack that is not a character.</summary>
public class StaticTarget : MonoBehaviour
{
}
