using UnityEngine;

namespace Vorehalla.Core;

/// <summary>Aims the blob's own jump so it lands on its target.</summary>
internal sealed class BlobPounce : MonoBehaviour, IPredatorAttack
{
    /// <summary>How close a prey has to be before the blob hunts it.</summary>
    public static float Range = 14f;
    /// <summary>The fastest the blob jumps, m/s.</summary>
    public static float MaxSpeed = 14f;
    /// <summary>How many seconds of its ground speed the prey is led by.</summary>
    public static float Lead = 0.35f;
    /// <summary>How close counts as a touch: the blob's bounds are expanded by this on each side.</summary>
    public static float Touch = 0.3f;
    /// <summary>How long the hunt stays on after the last moment in the air.</summary>
    public static float Grace = 0.35f;
    /// <summary>How long the blob waits after a swallow before it reaches again.</summary>
    public static float Rest = 0.5f;
    /// <summary>The least gap between two aimed jumps, however short the attack interval.</summary>
    public static float MinGap = 4f;
    /// <summary>Lets the blob jump at a prey on its own while grounded, once the gap is over.</summary>
    public static bool Nudge = true;
    /// <summary>The one switch — off and the blob jumps as the prefab does.</summary>
    public static bool Enabled = true;

    private Character _self;
    private PredatorStomach _stomach;
    private BaseAI _ai;
    private ZNetView _nview;
    private Rigidbody _body;
    private bool _airborne;
    private bool _hunting;
    private float _huntUntil;
    private Vector3 _launch;
    private float _restUntil;
    private float _aimedAt = -99f;
    private float _every = -1f;

    private void Awake()
    {
        _self = GetComponent<Character>();
        _stomach = GetComponent<PredatorStomach>();
        _ai = GetComponent<BaseAI>();
        _nview = GetComponent<ZNetView>();
        _body = GetComponent<Rigidbody>();
    }

    private void FixedUpdate()
    {
        if (!Enabled || _self == null || _body == null || _self.IsDead()) return;
        // && binds before ||, so the owner test is one clause and a non-owner never steers the
        // body.
        if (_nview != null && _nview.IsValid() && !_nview.IsOwner() || VoreStomachRoom.Swallowed(transform.position) || VoreParry.Stunned(_self)) return;

        if (_self.IsOnGround())
        {
            _airborne = false;
            _launch = Vector3.zero;
            // The hunt ends only on the ground, once the grace after the last airborne frame has
            // passed.
            if (_hunting && Time.time > _huntUntil) _hunting = false;
            if (Nudge) Push();
        }
        else
        {
            if (!_airborne)
            {
                _airborne = true;
                // Only a jump that comes after the full gap is aimed.
                _hunting = Time.time - _aimedAt >= Gap();
                if (_hunting)
                {
                    _aimedAt = Time.time;
                    Aim();
                }
            }
            else if (_hunting) Keep();

            // Each airborne frame pushes the end of the hunt on, so it outlasts the landing by
            // Grace.
            _huntUntil = Time.time + Mathf.Max(0f, Grace);
        }

        if (_hunting && Time.time >= _restUntil) Reach();
    }

    /// <summary>Jumps on its own once the gap is over and a prey is in range.</summary>
    private void Push()
    {
        if (Time.time - _aimedAt < Gap()) return;
        if (Prey() == null) return;

        _self.Jump(false);
    }

    /// <summary>The time between two aimed jumps: at least MinGap, and no shorter than the longest attack interval.</summary>
    private float Gap() => Mathf.Max(MinGap, Every());

    /// <summary>The longest attack interval of the prefab's own items, measured once.</summary>
    private float Every()
    {
        // -1 means not yet measured; a prefab with no attacks measures 0, so MinGap alone sets the
        // gap.
        if (_every >= 0f) return _every;

        _every = 0f;
        Humanoid humanoid = _self as Humanoid;
        GameObject[] items = humanoid != null ? humanoid.m_defaultItems : null;
        if (items != null)
            foreach (GameObject item in items)
            {
                ItemDrop.ItemData.SharedData shared = item != null ? item.GetComponent<ItemDrop>()?.m_itemData?.m_shared : null;
                if (shared?.m_attack == null) continue;

                _every = Mathf.Max(_every, shared.m_aiAttackInterval);
            }

        return _every;
    }

    /// <summary>The jump itself: the horizontal speed, picked once so the target is met when the blob comes down.</summary>
    private void Aim()
    {
        Character prey = Prey();
        if (prey == null) return;

        float vy = _body.linearVelocity.y;
        // A fall is no jump.
        if (vy <= 0.1f) return;

        float g = Mathf.Abs(Physics.gravity.y);
        if (g < 0.01f) return;

        Vector3 d = Where(prey) - transform.position;
        float disc = vy * vy - 2f * g * d.y;
        // The later root of d.y = vy·t − g·t²/2, when the blob comes down to the target's height.
        // With vy 10, g 20 and d.y 0, t = (10 + 10) / 20 = 1 s. A target above the apex has no
        // root, so the time to the apex is used.
        float t = disc >= 0f ? (vy + Mathf.Sqrt(disc)) / g : vy / g;
        // Too short a flight is left unaimed and _launch stays zero.
        if (t < 0.05f) return;

        Vector3 v = new Vector3(d.x, 0f, d.z) / t;
        // Past this speed the blob lands short of the target rather than jumping faster.
        if (v.magnitude > MaxSpeed) v = v.normalized * MaxSpeed;

        _launch = v;
        _body.linearVelocity = new Vector3(v.x, vy, v.z);
    }

    /// <summary>Holds the aimed horizontal speed through the flight.</summary>
    private void Keep()
    {
        // A zero launch means the aim gave up, and the flight is left as it is.
        if (_launch.sqrMagnitude < 0.0001f) return;

        Vector3 v = _body.linearVelocity;
        _body.linearVelocity = new Vector3(_launch.x, v.y, _launch.z);
    }

    /// <summary>Where the prey is expected to be, led by its ground speed.</summary>
    private Vector3 Where(Character prey)
    {
        Vector3 at = prey.transform.position;
        Rigidbody rb = prey.m_body;
        if (rb == null || Lead <= 0f) return at;

        Vector3 v = rb.linearVelocity;
        v.y = 0f;
        // A prey running 5 m/s with Lead 0.35 is aimed at 1.75 m ahead.
        return at + v * Lead;
    }

    /// <summary>The prey the jump aims at: the blob's own target once it is good, or the nearest one inside the range.</summary>
    private Character Prey()
    {
        Character one = _ai != null ? _ai.GetTargetCreature() : null;
        if (Good(one)) return one;

        Character nearest = null;
        // Starting at Range leaves only characters inside it.
        float near = Range;
        foreach (Character other in Character.GetAllCharacters())
        {
            if (!Good(other)) continue;

            float d = Vector3.Distance(other.transform.position, transform.position);
            if (d < near)
            {
                near = d;
                nearest = other;
            }
        }

        return nearest;
    }

    private bool Good(Character one)
    {
        if (one == null || one == _self || one.IsDead()) return false;
        if (Unseen.Is(one)) return false;
        if (Vector3.Distance(one.transform.position, transform.position) > Range) return false;
        if (VoreStomachRoom.Swallowed(one.transform.position)) return false;
        if (Predators.IsPredator(one)) return false;

        // Players are taken; otherwise what this stomach can eat.
        return one.IsPlayer() || _stomach != null && _stomach.Edible(one, out Data.CreatureInfo info);
    }

    /// <summary>Swallows the first good prey whose bounds touch the blob's.</summary>
    private void Reach()
    {
        // Without a collider, a one-metre box at the centre stands in for the bounds.
        Bounds mine = _self.m_collider != null ? _self.m_collider.bounds : new Bounds(_self.GetCenterPoint(), Vector3.one);
        // Bounds.Expand grows the whole size, so twice Touch widens each side by Touch.
        mine.Expand(Mathf.Max(0f, Touch) * 2f);

        foreach (Character one in Character.GetAllCharacters())
        {
            if (!Good(one)) continue;

            Bounds theirs = one.m_collider != null ? one.m_collider.bounds : new Bounds(one.GetCenterPoint(), Vector3.one);
            if (!mine.Intersects(theirs)) continue;

            Swallow(one);
            // At most one prey is swallowed per step.
            return;
        }
    }

    /// <summary>Takes the caught prey unless it parried or blocked; the blob rests after it.</summary>
    private void Swallow(Character prey)
    {
        // The rest starts even when the prey parries or blocks, or there is no stomach, and lasts
        // at least 0.1 s.
        _restUntil = Time.time + Mathf.Max(0.1f, Rest);
        if (_stomach == null) return;

        Vector3 push = prey.transform.position - transform.position;
        push.y = 0f;
        // A prey at the blob's own position is pushed along the blob's forward.
        push = push.sqrMagnitude > 0.0001f ? push.normalized : transform.forward;

        switch (VoreParry.Of(prey, push))
        {
            case VoreParry.Guard.Parry:
                VoreParry.Reward(prey, _self, push, prey.GetCenterPoint());
                VorehallaPlugin.Trace($"[{_stomach.Title}] pounce parried");
                break;
            case VoreParry.Guard.Block:
                VorehallaPlugin.Trace($"[{_stomach.Title}] pounce blocked with shield");
                break;
            default:
                if (_stomach.Take(prey))
                    VorehallaPlugin.Log.LogInfo($"{_stomach.Title}: swallowed {(prey.IsPlayer() ? "the player" : prey.name)} with a pounce.");
                break;
        }
    }
}
