// Stand-in for Valheim's items and combat (not the real game): item data, attacks that hit what is in front,
// hits with their damage types and modifiers, status effects that deal damage over time, effect lists,
// drops on death.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Items carry shared stats, damages and effect lists. Attack.OnAttackTrigger turns the weapon's
/// damages into a HitData for each character that passes its range, angle and side filters, then
/// hits once each other IDestructible an overlap sphere finds. SEMan clones status-effect templates
/// by name hash, ticks them on Update, and stops and removes those that are done; poison and
/// burning split their held damage into hits per interval. EffectList spawns the prefabs these use,
/// and CharacterDrop rolls drops and instantiates one object per unit.
/// </summary>
public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public void Awake()
    {
        if (m_itemData.m_dropPrefab == null && ObjectDB.instance != null)
            m_itemData.m_dropPrefab = ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject));
    }

    [System.Serializable]
    public class ItemData
    {
        public enum ItemType
        {
            None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo, Customization, Legs, Hands,
            Trophy, TwoHandedWeapon, Torch, Misc, Shoulder, Utility, Tool, Attach_Atgeir, Fish, TwoHandedWeaponLeft,
        }

        public int m_stack = 1;
        public bool m_equipped;
        /// <summary>Long ago at first, as in the game, whose clock has run since it started (the stand-in's starts with the world).</summary>
        public float m_lastAttackTime = -1000f;
        public GameObject m_dropPrefab;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public SharedData m_shared = new SharedData();

        /// <summary>A copy with its own custom data; the shared data stays shared.</summary>
        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        public bool IsWeapon() => m_shared.m_itemType == ItemType.OneHandedWeapon || m_shared.m_itemType == ItemType.TwoHandedWeapon
            || m_shared.m_itemType == ItemType.TwoHandedWeaponLeft || m_shared.m_itemType == ItemType.Bow
            || m_shared.m_itemType == ItemType.Torch || m_shared.m_itemType == ItemType.Tool;

        [System.Serializable]
        public class SharedData
        {
            public string m_name = "";
            public Sprite[] m_icons = new Sprite[0];
            public ItemType m_itemType = ItemType.Misc;
            public float m_weight = 1f;
            public float m_food, m_foodStamina, m_foodEitr, m_foodBurnTime;
            public float m_timedBlockBonus = 1.5f;
            public HitData.DamageTypes m_damages;
            public HitData.DamageTypes m_damagesPerLevel;
            public Attack m_attack = new Attack();
            public Attack m_secondaryAttack = new Attack();
            public bool m_aiPrioritized;
            public float m_aiAttackRange = 2f, m_aiAttackRangeMin, m_aiAttackInterval = 2f, m_aiAttackMaxAngle = 15f;
            public float m_aiMaxHealthPercentage = 1f;
            public EffectList m_triggerEffect = new EffectList();
            public EffectList m_startEffect = new EffectList();
            public EffectList m_blockEffect = new EffectList();
            public EffectList m_hitEffect = new EffectList();
        }
    }
}

[System.Serializable]
public class Attack
{
    public enum AttackType { Horizontal, Vertical, Projectile, None, Area, TriggerProjectile }

    public AttackType m_attackType = AttackType.Horizontal;
    public string m_attackAnimation = "";
    public int m_attackRandomAnimations;
    public float m_attackRange = 2f, m_attackHeight = 1f, m_attackOffset, m_attackRayWidth, m_attackAngle = 90f;
    public float m_attackPushForce = 10f;
    public Humanoid m_character;
    public ItemDrop.ItemData m_weapon;

    public Attack Clone() => (Attack)MemberwiseClone();

    public ItemDrop.ItemData GetWeapon() => m_weapon;

    /// <summary>Sets the animation's trigger (one of the numbered ones when there are several) and the start effect.</summary>
    public bool Start(Humanoid character, ItemDrop.ItemData weapon)
    {
        m_character = character;
        m_weapon = weapon;
        string trigger = m_attackRandomAnimations > 1 ? m_attackAnimation + Random.Range(0, m_attackRandomAnimations) : m_attackAnimation;
        if (character.m_zanim != null) character.m_zanim.SetTrigger(trigger);
        weapon.m_shared.m_startEffect.Create(character.transform.position, character.transform.rotation, character.transform);
        // Always true in this stub, which checks nothing before starting; the game's Attack.Start
        // can refuse and return false, as when the character lacks the stamina for the attack.
        return true;
    }

    /// <summary>The attack's hit at once, with no animation.</summary>
    public bool StartWithoutAnimation(Humanoid character, Rigidbody body, VisEquipment visEquipment, ItemDrop.ItemData weapon, float attackDrawPercentage)
    {
        m_character = character;
        m_weapon = weapon;
        // body, visEquipment and attackDrawPercentage are ignored in this stub, unlike the game,
        // where the draw percentage feeds into drawn bow attacks.
        OnAttackTrigger();
        return true;
    }

    /// <summary>The hit area starts <see cref="m_attackHeight"/> above the attacker and <see cref="m_attackOffset"/>
    /// ahead, and reaches <see cref="m_attackRange"/> (the rays' width more) within <see cref="m_attackAngle"/> of its
    /// facing. Hits every character whose body is in it: the player's attacks hit anyone but players, a creature's
    /// only its enemies. An attack of type None hits nothing.</summary>
    public void OnAttackTrigger()
    {
        if (m_character == null || m_weapon == null) return;
        Transform self = m_character.transform;
        Vector3 from = self.position + Vector3.up * m_attackHeight + self.forward * m_attackOffset;
        m_weapon.m_shared.m_triggerEffect.Create(from, self.rotation, self);
        if (m_attackType == AttackType.None) return;
        foreach (Character target in new List<Character>(Character.GetAllCharacters()))
        {
            if (target == m_character || target.IsDead()) continue;
            if (m_character.IsPlayer() ? target.IsPlayer() : !BaseAI.IsEnemy(m_character, target)) continue;
            Vector3 to = (target.m_collider != null ? target.m_collider.ClosestPoint(from) : target.transform.position) - from;
            if (to.magnitude > m_attackRange + m_attackRayWidth) continue;
            to.y = 0f;
            if (to.sqrMagnitude > 1e-6f && Vector3.Angle(self.forward, to) > m_attackAngle * 0.5f) continue;
            // Only the weapon's base damages go in; this stub scales them by neither item quality
            // (m_damagesPerLevel) nor skill, both of which the game's weapon damage includes.
            var hit = new HitData
            {
                m_damage = m_weapon.m_shared.m_damages,
                m_point = target.GetCenterPoint(),
                m_dir = to.normalized,
                m_pushForce = m_attackPushForce,
                m_blockable = true,
                m_hitType = m_character.IsPlayer() ? HitData.HitType.PlayerHit : HitData.HitType.EnemyHit,
            };
            hit.SetAttacker(m_character);
            target.Damage(hit);
            m_weapon.m_shared.m_hitEffect.Create(hit.m_point, Quaternion.identity);
        }
        // Other things in reach that take hits (walls, rocks), once each.
        var struck = new HashSet<IDestructible>();
        foreach (Collider collider in Physics.OverlapSphere(from, m_attackRange))
        {
            IDestructible thing = collider.GetComponentInParent<IDestructible>();
            if (thing == null || thing is Character || !struck.Add(thing)) continue;
            var hit = new HitData { m_damage = m_weapon.m_shared.m_damages, m_point = collider.bounds.center, m_dir = self.forward };
            hit.SetAttacker(m_character);
            thing.Damage(hit);
        }
    }
}

public class HitData
{
    public enum DamageModifier { Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak, SlightlyResistant, SlightlyWeak }

    public enum HitType
    {
        Undefined, EnemyHit, PlayerHit, Fall, Drowning, Burning, Freezing, Poisoned, Water, Smoke, EdgeOfWorld,
        Impact, Cart, Tree, Self, Structural, Turret, Boat, Stalagtite, Catapult, CinderFire, AshlandOcean,
    }

    [System.Serializable]
    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        public float GetTotalDamage() =>
            m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost + m_lightning + m_poison + m_spirit;

        public void Modify(float multiplier)
        {
            m_damage *= multiplier; m_blunt *= multiplier; m_slash *= multiplier; m_pierce *= multiplier;
            m_chop *= multiplier; m_pickaxe *= multiplier; m_fire *= multiplier; m_frost *= multiplier;
            m_lightning *= multiplier; m_poison *= multiplier; m_spirit *= multiplier;
        }
    }

    [System.Serializable]
    public struct DamageModifiers
    {
        public DamageModifier m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        /// <summary>Each damage type times its modifier's factor.</summary>
        public void Apply(ref DamageTypes d)
        {
            d.m_blunt *= Factor(m_blunt); d.m_slash *= Factor(m_slash); d.m_pierce *= Factor(m_pierce);
            d.m_chop *= Factor(m_chop); d.m_pickaxe *= Factor(m_pickaxe); d.m_fire *= Factor(m_fire);
            d.m_frost *= Factor(m_frost); d.m_lightning *= Factor(m_lightning); d.m_poison *= Factor(m_poison);
            d.m_spirit *= Factor(m_spirit);
        }

        public static float Factor(DamageModifier mod)
        {
            switch (mod)
            {
                case DamageModifier.Resistant: return 0.5f;
                case DamageModifier.VeryResistant: return 0.25f;
                case DamageModifier.SlightlyResistant: return 0.75f;
                case DamageModifier.Weak: return 1.5f;
                case DamageModifier.VeryWeak: return 2f;
                case DamageModifier.SlightlyWeak: return 1.25f;
                case DamageModifier.Immune: case DamageModifier.Ignore: return 0f;
                default: return 1f;
            }
        }
    }

    public DamageTypes m_damage;
    public Vector3 m_point, m_dir;
    public float m_pushForce;
    public bool m_blockable;
    public HitType m_hitType;
    public ZDOID m_attacker = ZDOID.None;
    public Character m_attackerCharacter;

    public float GetTotalDamage() => m_damage.GetTotalDamage();

    public void ApplyModifier(float multiplier) => m_damage.Modify(multiplier);

    public void SetAttacker(Character attacker)
    {
        m_attackerCharacter = attacker;
        m_attacker = attacker != null ? attacker.GetZDOID() : ZDOID.None;
    }

    /// <summary>The attacker by reference while it lives, else found by its ZDOID.</summary>
    public Character GetAttacker()
    {
        if (m_attackerCharacter != null) return m_attackerCharacter;
        GameObject go = m_attacker != ZDOID.None && ZNetScene.instance != null ? ZNetScene.instance.FindInstance(m_attacker) : null;
        return go != null ? go.GetComponent<Character>() : null;
    }
}

[System.Serializable]
public class StatusEffect
{
    public string m_name = "";
    public float m_ttl;
    public float m_time;
    public EffectList m_startEffects = new EffectList();
    public GameObject[] m_startEffectInstances = new GameObject[0];
    public Character m_character;

    public int NameHash() => m_name.GetStableHashCode();

    public StatusEffect Clone() => (StatusEffect)MemberwiseClone();

    public virtual void Setup(Character character)
    {
        m_character = character;
        m_startEffectInstances = m_startEffects.Create(character.GetCenterPoint(), character.transform.rotation, character.transform);
    }

    public virtual void UpdateStatusEffect(float dt) => m_time += dt;

    public virtual bool IsDone() => m_ttl > 0f && m_time > m_ttl;

    public void ResetTime() => m_time = 0f;

    public virtual void Stop()
    {
        foreach (GameObject instance in m_startEffectInstances)
            if (instance != null) Object.Destroy(instance);
    }
}

/// <summary>Damage held and dealt in equal parts every <see cref="m_damageInterval"/> over the time left.</summary>
[System.Serializable]
public class SE_Poison : StatusEffect
{
    public float m_damageInterval = 1f;
    public float m_damageLeft, m_damagePerHit, m_timer;

    public void AddDamage(float damage)
    {
        m_damageLeft += damage;
        m_time = 0f;
        m_damagePerHit = m_damageLeft / Mathf.Max(1f, m_ttl / m_damageInterval);
    }

    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        m_timer += dt;
        if (m_timer < m_damageInterval || m_damageLeft <= 0f) return;
        m_timer -= m_damageInterval;
        float hit = Mathf.Min(m_damagePerHit, m_damageLeft);
        m_damageLeft -= hit;
        m_character.ApplyDamage(hit);
    }
}

[System.Serializable]
public class SE_Burning : StatusEffect
{
    public float m_damageInterval = 1f;
    public float m_fireDamageLeft, m_fireDamagePerHit, m_timer;

    public void AddFireDamage(float damage)
    {
        m_fireDamageLeft += damage;
        m_fireDamagePerHit = m_fireDamageLeft / Mathf.Max(1f, (m_ttl - m_time) / m_damageInterval);
    }

    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        m_timer += dt;
        if (m_timer < m_damageInterval || m_fireDamageLeft <= 0f) return;
        m_timer -= m_damageInterval;
        float hit = Mathf.Min(m_fireDamagePerHit, m_fireDamageLeft);
        m_fireDamageLeft -= hit;
        m_character.ApplyDamage(hit);
    }
}

public class SEMan
{
    public static readonly int s_statusEffectPoison = "Poison".GetStableHashCode();
    public static readonly int s_statusEffectBurning = "Burning".GetStableHashCode();

    public Character m_character;
    public ZNetView m_nview;
    public List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public SEMan(Character character, ZNetView nview)
    {
        m_character = character;
        m_nview = nview;
    }

    /// <summary>The running effect of that name (its time reset if asked), else a new one from the host's list.</summary>
    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        StatusEffect running = GetStatusEffect(nameHash);
        if (running != null)
        {
            if (resetTime) running.ResetTime();
            return running;
        }
        StatusEffect template = StandInPrefabs.StatusEffects.Find(se => se.NameHash() == nameHash);
        if (template == null) return null;
        // itemLevel and skillLevel go unused in this stub, whereas the game passes them on to set
        // the new effect's level.
        StatusEffect effect = template.Clone();
        m_statusEffects.Add(effect);
        effect.Setup(m_character);
        return effect;
    }

    public StatusEffect GetStatusEffect(int nameHash) => m_statusEffects.Find(se => se.NameHash() == nameHash);

    public void Update(float dt)
    {
        foreach (StatusEffect effect in m_statusEffects.ToArray())
        {
            effect.UpdateStatusEffect(dt);
            if (!effect.IsDone()) continue;
            effect.Stop();
            m_statusEffects.Remove(effect);
        }
    }
}

[System.Serializable]
public class EffectList
{
    [System.Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public int m_variant = -1;
        public bool m_attach, m_follow, m_inheritParentRotation, m_inheritParentScale, m_multiplyParentVisualScale;
        public bool m_randomRotation, m_scale;
        public string m_childTransform = "";
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    /// <summary>An instance of each enabled prefab (of the variant, if one is given) at the spot, attached to the
    /// parent (or its named child) where the entry asks.</summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1)
    {
        var made = new List<GameObject>();
        foreach (EffectData effect in m_effectPrefabs)
        {
            if (effect == null || !effect.m_enabled || effect.m_prefab == null) continue;
            if (variant >= 0 && effect.m_variant >= 0 && effect.m_variant != variant) continue;
            Vector3 pos = basePos;
            Quaternion rot = effect.m_randomRotation ? Quaternion.Euler(0f, Random.Range(0f, 360f), 0f) : baseRot;
            Transform parent = baseParent;
            if (parent != null && !string.IsNullOrEmpty(effect.m_childTransform))
            {
                Transform child = Utils.FindChild(parent, effect.m_childTransform);
                if (child != null) { parent = child; pos = child.position; }
            }
            // m_follow, m_inheritParentRotation, m_inheritParentScale and
            // m_multiplyParentVisualScale are never read in this stub, while the game's EffectList
            // applies them to the spawned instance.
            GameObject go = Object.Instantiate(effect.m_prefab, pos, rot);
            if (effect.m_scale) go.transform.localScale *= scale;
            if (effect.m_attach && parent != null) go.transform.SetParent(parent, true);
            made.Add(go);
        }
        return made.ToArray();
    }
}

public class CharacterDrop : MonoBehaviour
{
    [System.Serializable]
    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1, m_amountMax = 1;
        public float m_chance = 1f;
        public bool m_onePerPlayer;
        public bool m_levelMultiplier = true;
        public bool m_dontScale;
    }

    public List<Drop> m_drops = new List<Drop>();
    public Character m_character;

    public void Awake() => m_character = GetComponent<Character>();

    /// <summary>Each drop that passes its chance, its amount scaled by the game and the level, or one per player.</summary>
    public List<KeyValuePair<GameObject, int>> GenerateDropList()
    {
        var list = new List<KeyValuePair<GameObject, int>>();
        int level = m_character != null ? m_character.GetLevel() : 1;
        foreach (Drop drop in m_drops)
        {
            if (drop.m_prefab == null || Random.value > drop.m_chance) continue;
            int amount = drop.m_dontScale || Game.instance == null
                ? Random.Range(drop.m_amountMin, drop.m_amountMax + 1)
                : Game.instance.ScaleDrops(drop.m_prefab, drop.m_amountMin, drop.m_amountMax);
            if (drop.m_levelMultiplier) amount *= level;
            if (drop.m_onePerPlayer) amount = ZNet.instance != null ? ZNet.instance.GetNrOfPlayers() : 1;
            if (amount > 0) list.Add(new KeyValuePair<GameObject, int>(drop.m_prefab, amount));
        }
        return list;
    }

    public void OnDeath()
    {
        Vector3 at = m_character != null ? m_character.GetCenterPoint() : transform.position;
        DropItems(GenerateDropList(), at, 0.5f);
    }

    /// <summary>One instance per item, scattered within <paramref name="dropArea"/> of the centre.</summary>
    public static void DropItems(List<KeyValuePair<GameObject, int>> drops, Vector3 centerPos, float dropArea)
    {
        foreach (KeyValuePair<GameObject, int> drop in drops)
            for (int i = 0; i < drop.Value; i++)
            {
                Vector2 spread = Random.insideUnitCircle * dropArea;
                Object.Instantiate(drop.Key, centerPos + new Vector3(spread.x, 0f, spread.y), Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));
            }
    }
}

public class Game : MonoBehaviour
{
    public static Game instance;

    public void Awake() => instance = this;

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>An amount between the two, both included (no world modifier scales it).</summary>
    public int ScaleDrops(GameObject drop, int amountMin, int amountMax) => Random.Range(amountMin, amountMax + 1);
}
