// Stand-in for Valheim's BaseAI and MonsterAI (not the real game): enemies by faction, sensing by range and
// view cone, and a monster that takes the nearest enemy it senses, picks a weapon each second, walks to it,
// turns to it and attacks it with its weapon's animation when in reach.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class BaseAI : MonoBehaviour
{
    static readonly List<BaseAI> s_instances = new List<BaseAI>();

    public float m_viewRange = 50f, m_viewAngle = 90f, m_hearRange = 20f;
    /// <summary>
    /// These wander and flee settings are never read here, so a creature with no target stands
    /// still instead of roaming about as the game's creatures do.
    /// </summary>
    public float m_randomMoveRange = 20f, m_randomMoveInterval = 5f, m_serpentTurnRadius = 20f, m_fleeRange = 25f;
    public float m_flyAltitudeMin = 3f, m_flyAltitudeMax = 10f;
    public EffectList m_idleSound = new EffectList();
    public EffectList m_alertedEffects = new EffectList();
    public bool m_passiveAggresive;
    public bool m_alerted, m_huntPlayer;
    public Character m_character;
    public ZNetView m_nview;

    public static List<BaseAI> BaseAIInstances => s_instances;

    public virtual void Awake()
    {
        s_instances.Add(this);
        m_character = GetComponent<Character>();
        m_nview = GetComponent<ZNetView>();
    }

    public void OnDisable() => StopMoving();

    public void OnDestroy() => s_instances.Remove(this);

    /// <summary>Enemies are of different factions, neither a plain animal; same group or both tamed are friends,
    /// and a tamed creature sides with the players.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsEnemy(Character a, Character b)
    {
        if (a == null || b == null || a == b) return false;
        if (!string.IsNullOrEmpty(a.GetGroup()) && a.GetGroup() == b.GetGroup()) return false;
        Character.Faction fa = a.IsTamed() ? Character.Faction.Players : a.GetFaction();
        Character.Faction fb = b.IsTamed() ? Character.Faction.Players : b.GetFaction();
        if (fa == fb || fa == Character.Faction.AnimalsVeg || fb == Character.Faction.AnimalsVeg) return false;
        return true;
    }

    /// <summary>Heard within the hearing range, seen within the view range and inside the view cone (all round
    /// once alerted).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool CanSenseTarget(Transform me, Vector3 eyePoint, float hearRange, float viewRange, float viewAngle,
        bool alerted, bool passiveAggresive, Character target, bool useRaycast, bool isEventCreature)
    {
        if (target == null) return false;
        Vector3 to = target.GetCenterPoint() - eyePoint;
        float distance = to.magnitude;
        if (distance <= hearRange) return true;
        if (distance > viewRange) return false;
        // No line of sight is tested: useRaycast, passiveAggresive and isEventCreature are
        // ignored, so walls never hide a target. In the game, a ray is cast against blocking
        // geometry before a target counts as seen.
        return alerted || Vector3.Angle(me.forward, to) <= viewAngle * 0.5f;
    }

    public bool CanSenseTarget(Character target) =>
        CanSenseTarget(transform, m_character.GetEyePoint(), m_hearRange, m_viewRange, m_viewAngle, m_alerted,
            m_passiveAggresive, target, false, false);

    public void MoveTowards(Vector3 dir, bool run)
    {
        if (m_character == null) return;
        m_character.SetMoveDir(dir);
        m_character.SetRun(run);
        if (dir.sqrMagnitude > 1e-6f) m_character.SetLookDir(dir);
    }

    public void LookTowards(Vector3 dir)
    {
        if (m_character != null) m_character.SetLookDir(dir);
    }

    public void StopMoving()
    {
        if (m_character != null) m_character.SetMoveDir(Vector3.zero);
    }

    public bool IsAlerted() => m_alerted;

    public void SetAlerted(bool alert)
    {
        if (alert && !m_alerted) m_alertedEffects.Create(transform.position, transform.rotation, transform);
        m_alerted = alert;
    }

    public bool HuntPlayer() => m_huntPlayer;
    public void SetHuntPlayer(bool hunt) => m_huntPlayer = hunt;
    public virtual Character GetTargetCreature() => null;
}

/// <summary>
/// The consume, flee, circle and wakeup settings are held but never read here, so this monster
/// never eats, flees, circles its target or sleeps as the game's monsters do.
/// </summary>
public class MonsterAI : BaseAI
{
    public Character m_targetCreature;
    public float m_timeSinceAttacking = 1000f, m_timeSinceSensedTargetCreature, m_updateWeaponTimer;
    public List<ItemDrop> m_consumeItems = new List<ItemDrop>();
    public float m_alertRange = 9999f, m_wakeupRange = 5f, m_maxNoiseWakeupRange = 30f;
    public float m_circleTargetDistance = 10f, m_circleTargetInterval = 10f, m_circleTargetDuration = 5f;
    public float m_consumeRange = 2f, m_consumeSearchRange = 5f, m_maxChaseDistance, m_fleeIfLowHealth;
    public float m_forgetTargetTime = 30f;
    public bool m_attackPlayerObjects = true, m_fleeIfHurtWhenTargetCantBeReached = true, m_fleeIfNotAlerted, m_fleeInLava = true;
    public bool m_despawnInDay;
    public EffectList m_wakeupEffects = new EffectList();
    public EffectList m_sleepEffects = new EffectList();

    public override Character GetTargetCreature() => m_targetCreature;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool DespawnInDay() => m_despawnInDay;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsEventCreature() =>
        m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_eventCreature, false);

    /// <summary>Keeps the target while it is sensed; otherwise takes the nearest enemy sensed within view range,
    /// and forgets a target not sensed for <see cref="m_forgetTargetTime"/> seconds.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateTarget(Humanoid humanoid, float dt, out bool canHearTarget, out bool canSeeTarget)
    {
        canHearTarget = canSeeTarget = false;
        if (m_targetCreature != null && (m_targetCreature.IsDead() || !CanSenseTarget(m_targetCreature)))
        {
            if (m_targetCreature.IsDead() || m_timeSinceSensedTargetCreature > m_forgetTargetTime) m_targetCreature = null;
        }
        else if (m_targetCreature == null)
        {
            float best = float.MaxValue;
            foreach (Character other in Character.GetAllCharacters())
            {
                if (other == m_character || other.IsDead() || !IsEnemy(m_character, other)) continue;
                float distance = Vector3.Distance(other.transform.position, transform.position);
                if (distance > m_viewRange || distance >= best || !CanSenseTarget(other)) continue;
                best = distance;
                m_targetCreature = other;
            }
        }
        if (m_targetCreature == null || !CanSenseTarget(m_targetCreature)) return;
        m_timeSinceSensedTargetCreature = 0f;
        float away = Vector3.Distance(m_targetCreature.GetCenterPoint(), m_character.GetEyePoint());
        canHearTarget = away <= m_hearRange;
        canSeeTarget = away <= m_viewRange;
    }

    /// <summary>The AI thinks in the physics step, as the game's does.</summary>
    public void FixedUpdate()
    {
        if (m_character == null || m_character.IsDead() || (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner())) return;
        // An event creature is destroyed on its first physics step here, while in the game such
        // creatures stay and fight through their raid.
        if ((DespawnInDay() && EnvMan.IsDay()) || IsEventCreature())
        {
            if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
            return;
        }
        float dt = Time.deltaTime;
        m_timeSinceAttacking += dt;
        m_timeSinceSensedTargetCreature += dt;
        Humanoid humanoid = m_character as Humanoid;
        UpdateTarget(humanoid, dt, out bool canHear, out bool canSee);
        if (m_targetCreature == null)
        {
            StopMoving();
            return;
        }
        SetAlerted(true);
        Vector3 to = m_targetCreature.transform.position - transform.position;
        if (!m_character.m_flying) to.y = 0f;
        LookTowards(to);
        if (humanoid == null || humanoid.InAttack()) { StopMoving(); return; }
        if ((m_updateWeaponTimer -= dt) <= 0f)
        {
            m_updateWeaponTimer = 1f;
            humanoid.EquipBestWeapon(m_targetCreature, null, null, null);
        }
        ItemDrop.ItemData weapon = humanoid.GetCurrentWeapon();
        if (weapon == null) return;
        float reach = to.magnitude - m_character.GetRadius() - m_targetCreature.GetRadius();
        if (reach > weapon.m_shared.m_aiAttackRange)
        {
            MoveTowards(to.normalized, true);
            return;
        }
        StopMoving();
        if (Time.time - weapon.m_lastAttackTime < weapon.m_shared.m_aiAttackInterval) return;
        if (Vector3.Angle(transform.forward, to) > weapon.m_shared.m_aiAttackMaxAngle) return;
        if (humanoid.StartAttack(m_targetCreature, false)) m_timeSinceAttacking = 0f;
    }
}
