// Stand-in for Valheim's Character (not the real game): health, level, faction, damage and death, a plain
// walk toward the direction the AI asks for, and the list of live characters.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    public enum Faction
    {
        Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters,
        Boss, MistlandsMonsters, Dverger, PlayerSpawned, TrainingDummy,
    }

    static readonly List<Character> s_characters = new List<Character>();

    public string m_name = "";
    public string m_group = "";
    public Faction m_faction = Faction.AnimalsVeg;
    public bool m_boss;
    public bool m_tamed;
    public bool m_flying;
    public bool m_staggerWhenBlocked = true;
    public float m_health = 10f;
    public float m_speed = 4f, m_walkSpeed = 1.6f, m_runSpeed = 7f, m_crouchSpeed = 2f, m_swimSpeed = 2f;
    public float m_acceleration = 1f, m_swimAcceleration = 0.05f;
    public float m_turnSpeed = 300f, m_runTurnSpeed = 300f, m_swimTurnSpeed = 100f, m_swimDepth = 2f;
    public float m_flySlowSpeed = 5f, m_flyFastSpeed = 12f, m_flyTurnSpeed = 12f;
    public float m_jumpForce = 8f;
    public float m_maxAirAltitude = -10000f;
    public HitData.DamageModifiers m_damageModifiers;
    public EffectList m_hitEffects = new EffectList();
    public EffectList m_deathEffects = new EffectList();
    public EffectList m_flyingContinuousEffect = new EffectList();
    public Transform m_eye;
    public System.Action<int> m_onLevelSet;

    public ZNetView m_nview;
    public Rigidbody m_body;
    public CapsuleCollider m_collider;
    public ZSyncAnimation m_zanim;
    public Animator m_animator;
    public BaseAI m_baseAI;
    public SEMan m_seman;
    public Vector3 m_currentVel;
    public Vector3 m_rootMotion;
    public Vector3 m_moveDir;
    public Vector3 m_lookDir;
    public bool m_run;
    public int m_level = 1;
    public float m_hp;
    public float m_maxHealth;
    public bool m_dead;
    public float m_staggerTimer;
    public bool m_airborne;
    public float m_jumpFrom;

    public static List<Character> GetAllCharacters() => s_characters;

    public static void GetCharactersInRange(Vector3 point, float radius, List<Character> characters)
    {
        foreach (Character c in s_characters)
            if (Vector3.Distance(c.transform.position, point) < radius) characters.Add(c);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Awake()
    {
        s_characters.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_collider = GetComponent<CapsuleCollider>();
        m_zanim = GetComponent<ZSyncAnimation>();
        m_animator = GetComponentInChildren<Animator>();
        m_baseAI = GetComponent<BaseAI>();
        m_seman = new SEMan(this, m_nview);
        m_lookDir = transform.forward;
        SetupMaxHealth();
    }

    public virtual void OnDestroy() => s_characters.Remove(this);

    public void FixedUpdate() => CustomFixedUpdate(Time.fixedDeltaTime);

    /// <summary>The owner's step: status effects, death, stagger and the walk.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void CustomFixedUpdate(float dt)
    {
        if (!IsOwner()) return;
        m_seman.Update(dt);
        CheckDeath();
        if (m_dead) return;
        if (m_staggerTimer > 0f) m_staggerTimer -= dt;
        UpdateMotion(dt);
    }

    void UpdateMotion(float dt)
    {
        Vector3 look = m_flying ? m_lookDir : new Vector3(m_lookDir.x, 0f, m_lookDir.z);
        if (look.sqrMagnitude > 1e-6f)
            transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(look),
                (m_run ? m_runTurnSpeed : m_turnSpeed) * dt);
        Vector3 move = m_flying ? m_moveDir : new Vector3(m_moveDir.x, 0f, m_moveDir.z);
        bool swimming = Swimming(transform.position);
        float speed = move.sqrMagnitude > 1e-6f && !IsStaggering() ? (m_flying ? (m_run ? m_flyFastSpeed : m_flySlowSpeed) : swimming ? m_swimSpeed : m_run ? m_runSpeed : m_speed) : 0f;
        m_currentVel = move.normalized * speed;
        if (m_zanim != null) m_zanim.SetFloat("forward_speed", speed);
        if (m_body != null && m_body.isKinematic) return;
        // In the air the body keeps its velocity, under gravity; on the ground it walks.
        Vector3 vel = m_airborne ? (m_body != null ? m_body.linearVelocity : Vector3.zero) + Physics.gravity * dt : m_currentVel;
        Vector3 pos = transform.position + vel * dt;
        if (m_airborne)
        {
            m_maxAirAltitude = Mathf.Max(m_maxAirAltitude, pos.y);
            if (pos.y <= m_jumpFrom && vel.y < 0f) { pos.y = m_jumpFrom; m_airborne = false; vel = m_currentVel; }
        }
        // A swimmer floats with its root its swim depth under the surface, and swimming out over land stands on it.
        if (swimming) pos.y = Swimming(pos) ? GetLiquidLevel() - m_swimDepth : Mathf.Max(pos.y, ZoneSystem.instance.GetGroundHeight(pos));
        transform.position = pos;
        if (m_body != null) m_body.linearVelocity = vel;
    }

    /// <summary>Whether a walker there swims, as in the game: over water deeper than its swim depth, and not above the
    /// land (the stand-in has no falling, so a walker keeps the land's height as it steps off the shore).</summary>
    bool Swimming(Vector3 at) => !m_flying && !m_airborne && ZoneSystem.instance != null && at.y <= WorldGenerator.LandHeight &&
        ZoneSystem.instance.GetGroundHeight(at) < GetLiquidLevel() - m_swimDepth;

    bool IsOwner() => m_nview == null || !m_nview.IsValid() || m_nview.IsOwner();

    public void SetMoveDir(Vector3 dir) => m_moveDir = dir;
    public void SetRun(bool run) => m_run = run;
    /// <summary>
    /// transitionTime is ignored and the look direction is replaced at once, without normalising
    /// it. The game eases the look toward the new direction over that time.
    /// </summary>
    public void SetLookDir(Vector3 dir, float transitionTime = 0f) => m_lookDir = dir;

    public virtual bool IsPlayer() => false;
    public bool IsDead() => m_dead;
    public bool IsTamed() => m_tamed;
    public bool IsOnGround() => !m_flying && !m_airborne;
    public bool IsStaggering() => m_staggerTimer > 0f;
    public virtual bool InAttack() => false;
    public Faction GetFaction() => m_faction;
    public string GetGroup() => m_group;
    public SEMan GetSEMan() => m_seman;
    public ZDOID GetZDOID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;

    public int GetLevel() => m_level;

    public void SetLevel(int level)
    {
        m_level = Mathf.Max(1, level);
        SetupMaxHealth();
        m_onLevelSet?.Invoke(m_level);
    }

    /// <summary>Max health is the base times the level; a fresh setup starts at full health.</summary>
    public void SetupMaxHealth()
    {
        SetMaxHealth(GetMaxHealthBase() * m_level);
        m_hp = m_maxHealth;
    }

    public float GetHealth() => m_hp;
    public void SetHealth(float health) => m_hp = Mathf.Min(health, GetMaxHealth());
    public float GetMaxHealthBase() => m_health;
    public float GetMaxHealth() => m_maxHealth;

    public void SetMaxHealth(float health)
    {
        m_maxHealth = health;
        if (m_hp > health) m_hp = health;
    }

    public float GetHealthPercentage() => m_maxHealth > 0f ? m_hp / m_maxHealth : 0f;

    public float GetRadius() => m_collider != null ? m_collider.radius : 0.5f;

    public Vector3 GetCenterPoint() =>
        m_collider != null ? m_collider.transform.TransformPoint(m_collider.center) : transform.position;

    public Vector3 GetEyePoint() => m_eye != null ? m_eye.position : GetCenterPoint();

    public float GetLiquidLevel() => ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : -10000f;

    /// <summary>The hit after this character's damage modifiers: fire and poison go to the burning and poison
    /// effects, which deal them over time; the rest is taken at once.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        // On a peer that does not own the character, the hit is dropped here. The game's Damage
        // sends it to the owner through a network call instead.
        if (m_dead || !IsOwner()) return;
        HitData.DamageTypes damage = hit.m_damage;
        m_damageModifiers.Apply(ref damage);
        if (damage.m_fire > 0f && m_seman.AddStatusEffect(SEMan.s_statusEffectBurning, true) is SE_Burning burning)
        {
            burning.AddFireDamage(damage.m_fire);
            damage.m_fire = 0f;
        }
        if (damage.m_poison > 0f && m_seman.AddStatusEffect(SEMan.s_statusEffectPoison, true) is SE_Poison poison)
        {
            poison.AddDamage(damage.m_poison);
            damage.m_poison = 0f;
        }
        m_hitEffects.Create(hit.m_point, Quaternion.identity, transform);
        ApplyDamage(damage.GetTotalDamage());
    }

    /// <summary>Takes health off; death follows at zero.</summary>
    public void ApplyDamage(float damage)
    {
        if (m_dead || damage <= 0f) return;
        m_hp -= damage;
        CheckDeath();
    }

    void CheckDeath()
    {
        if (m_dead || m_hp > 0f) return;
        m_hp = 0f;
        m_dead = true;
        OnDeath();
    }

    /// <summary>Death effects, the drops, and the body gone from the world.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void OnDeath()
    {
        m_deathEffects.Create(transform.position, transform.rotation, transform);
        CharacterDrop drop = GetComponent<CharacterDrop>();
        if (drop != null) drop.OnDeath();
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        else Destroy(gameObject);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void OnAttackTrigger() { }

    public void Stagger(Vector3 forceDirection)
    {
        m_staggerTimer = 1f;
        if (m_zanim != null) m_zanim.SetTrigger("stagger");
    }

    public void Jump(bool force = false)
    {
        if (!IsOnGround() && !force) return;
        m_airborne = true;
        m_jumpFrom = transform.position.y;
        if (m_body != null) m_body.linearVelocity = new Vector3(m_currentVel.x, m_jumpForce, m_currentVel.z);
        if (m_zanim != null) m_zanim.SetTrigger("jump");
    }

    public virtual void RaiseSkill(Skills.SkillType skill, float value = 1f) { }

    public virtual bool HaveStamina(float amount = 0f) => true;
}
