using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Vorehalla.Core;

#region Grip attack — hand-held prey

/// <summary>What to change about one creature's hand-held special attack. A
/// subclass of <see cref="GrabAttack"/> supplies one of these.</summary>
internal sealed class GrabTuning
{
    /// <summary>The attack animation whose start turns into the grab.</summary>
    public string   Animation        = "punch";
    /// <summary>The clip shown instead of the attack. It is looked up in this
    /// creature's own controller first, then in the controllers of <see cref="Donor"/>.
    /// If neither has it, nothing is swapped and the vanilla attack stands.</summary>
    public string   Clip             = "Idle_oooh a piece of Candy";
    /// <summary>The prefab to borrow <see cref="Clip"/> from. Empty borrows nothing.</summary>
    public string   Donor            = "";
    /// <summary>The attack clip the gesture replaces. If the controller has no
    /// clip of this name, the clip playing when the attack shows is used.</summary>
    public string   Punch            = "Zombie Attack2";
    /// <summary>Where in the gesture, in seconds, the cross-fade lands.</summary>
    public float    From             = 2.6f;
    /// <summary>Cross-fade into the gesture, in seconds.</summary>
    public float    Fade             = 0.1f;
    /// <summary>Playback speed while the gesture is shown. It is put back to 1
    /// when the grab ends.</summary>
    public float    Speed            = 1f;
    /// <summary>How long the grab lasts, in seconds (at least 0.1).</summary>
    public float    Length           = 4f;
    /// <summary>Seconds after the start when the hit lands.</summary>
    public float    Hit              = 2.7f;
    /// <summary>Seconds after the hit when the carried prey is let go.</summary>
    public float    LetGo            = 0.2f;
    /// <summary>Seconds after the start before the creature's other attacks may begin.</summary>
    public float    Pause            = 3f;
    /// <summary>Take the nearest prey in front into the left hand and carry it
    /// there until it is let go.</summary>
    public bool     Carry            = true;
    /// <summary>Metres the carried prey's middle is lifted above the hand.</summary>
    public float    CarryUp          = 0f;
    /// <summary>How far along the line from the palm to the fingertip the prey
    /// is held, as a fraction of that line (0 at the palm, 1 at the tip).</summary>
    public float    CarryAlong       = 0.75f;
    /// <summary>Horizontal reach, in metres (at least 0.5), within which prey
    /// can be taken into the hand.</summary>
    public float    CarryRange       = 6f;
    /// <summary>A cone in front, in degrees (at least 5). Prey counts only
    /// within half of it on either side of where the creature is facing.</summary>
    public float    CarryAngle       = 80f;
    /// <summary>At the hit, swallow the carried prey instead of striking.</summary>
    public bool     SwallowCarried   = false;
    /// <summary>Keep the creature facing the way it faced when the grab began, for
    /// as long as the grab runs.</summary>
    public bool     Steady           = true;
    /// <summary>
    /// When false, Began ignores the attack and the vanilla attack plays. Show does not check this
    /// flag, so a direct call to Show still starts a grab.
    /// </summary>
    public bool     Enabled          = true;
}

/// <summary>Turns one of a creature's attacks into a grab. While the attack runs,
/// the attack clip is swapped for a gesture and the creature can keep facing one
/// way. The nearest prey in front is carried in the left hand, and at the hit
/// the creature strikes or swallows the carried prey.</summary>
internal abstract class GrabAttack : MonoBehaviour
{
    /// <summary>The humanoid's running attack. If one exists, the hit goes
    /// through the vanilla attack trigger.</summary>
    static readonly AccessTools.FieldRef<Humanoid, Attack> CurrentAttack = AccessTools.FieldRefAccess<Humanoid, Attack>("m_currentAttack");

    private Animator            _animator;
    private Humanoid            _humanoid;
    private PredatorStomach     _stomach;
    private ZNetView            _nview;
    private AnimationClip       _gesture;
    private AnimationClip       _punch;
    private bool                _swapped;
    private Quaternion          _facing;
    private Transform           _palm;
    private Transform           _fingertip;
    private Character           _carried;
    private float               _hitAt      = -1f;
    private float               _doneAt     = -1f;
    private float               _lookUntil  = -1f;
    private float               _letGoAt    = -1f;

    /// <summary>
    /// The tunings are read through this property on every use rather than being copied once.
    /// </summary>
    protected abstract GrabTuning Set { get; }

    /// <summary>
    /// Used only as the prefix of log lines, so the messages can tell creatures apart.
    /// </summary>
    protected abstract string Title { get; }

    /// <summary>The clip the swap is made from, by name. It is looked up first
    /// in the creature's own controller, then in every controller under the prefab
    /// named in <see cref="GrabTuning.Donor"/>. Returns null when neither has it.</summary>
    private AnimationClip Gesture()
    {
        var own = Find(Set.Clip);
        if (own != null) return own;
        if (string.IsNullOrEmpty(Set.Donor)) return null;
        var scene = ZNetScene.instance;
        var donor = scene != null ? scene.GetPrefab(Set.Donor) : null;
        if (donor == null)
        {
            VorehallaPlugin.Log.LogWarning(Title + ", grab: donor '" + Set.Donor + "' not found in scene — gesture cannot be borrowed.");
            return null;
        }
        // Every controller under the donor, inactive ones included.
        var clip = donor.GetComponentsInChildren<Animator>(true)
            .Where(a => a != null && a.runtimeAnimatorController != null)
            .SelectMany(a => a.runtimeAnimatorController.animationClips)
            .FirstOrDefault(c => c != null && string.Equals(c.name, Set.Clip, StringComparison.OrdinalIgnoreCase));
        VorehallaPlugin.Log.LogInfo(clip != null
            ? Title + ", grab: gesture '" + Set.Clip + "' borrowed from '" + Set.Donor + "'."
            : Title + ", grab: '" + Set.Donor + "' has no clip '" + Set.Clip + "' either.");
        return clip;
    }

    /// <summary>The animator that actually plays the poses. This is the first
    /// active one with layers among this body's animators, and otherwise the
    /// first one there is.</summary>
    private Animator LiveAnimator()
    {
        // Inactive animators are included, so the fallback can return one that is disabled.
        var all = GetComponentsInChildren<Animator>(true);
        foreach (var a in all) if (a != null && a.isActiveAndEnabled && a.layerCount > 0) return a;
        return all.FirstOrDefault(one => one != null);
    }

    /// <summary>
    /// _doneAt is -1 while idle. Show always sets it at least 0.1 seconds ahead, and Tick puts it
    /// back to -1 at the end.
    /// </summary>
    public bool Busy => _doneAt > 0f;

    /// <summary>
    /// The checks run in the same order Resolve and Swap fill these fields, so the text names the
    /// first step that has not happened yet.
    /// </summary>
    public string Bones => _animator == null ? "no animator"
                         : _gesture  == null ? "controller has no clip '" + Set.Clip + "'"
                         : _punch    == null ? "gesture '" + _gesture.name + "' found, attack clip not yet identified"
                         : "'" + _punch.name + "' -> '" + _gesture.name + "'" + (_swapped ? ", swapped" : ", swap failed");

    private void Awake() => Resolve();

    private void OnDestroy() => Release();

    public void Resolve()
    {
        // The animator must be found before Gesture and Find run, because both read its
        // controller.
        _animator = LiveAnimator();
        _humanoid = GetComponent<Humanoid>();
        _stomach  = GetComponent<PredatorStomach>();
        _nview    = GetComponent<ZNetView>();
        _gesture  = Gesture();
        // With no gesture, the attack clip is never looked up. Show does not call Resolve again,
        // because the animator is already set.
        if (_gesture == null)
        {
            VorehallaPlugin.Log.LogWarning(Title + ", grab: controller has no clip '" + Set.Clip +
                                           "'. vorehalla_creature_anim will list them.");
            return;
        }

        var punch = Find(Set.Punch);
        if (punch != null) Install(punch);
        // else: resolved at the swap, from whatever clip the attack actually plays.
    }

    /// <summary>Install the gesture in place of the <paramref name="punch"/>
    /// clip. If a different punch was installed before, its own entry is
    /// restored first.</summary>
    private void Install(AnimationClip punch)
    {
        // An existing override controller is edited in place, so earlier overrides are kept.
        // Otherwise the current controller is wrapped in a new one.
        var overrides = (_animator.runtimeAnimatorController as AnimatorOverrideController)
                        ?? new AnimatorOverrideController(_animator.runtimeAnimatorController);
        // Only one attack clip is overridden at a time. An earlier punch is mapped back to itself
        // before the new one is replaced.
        if (_punch != null && _punch != punch) overrides[_punch] = _punch;
        overrides[punch] = _gesture;
        // The controller is assigned only when a new override controller was made.
        if (!ReferenceEquals(overrides, _animator.runtimeAnimatorController))
            _animator.runtimeAnimatorController = overrides;
        _punch   = punch;
        _swapped = true;
        VorehallaPlugin.Log.LogInfo(Title + ", grab: attack clip '" + punch.name +
                                    "' replaced with gesture '" + _gesture.name + "'.");
    }

    private AnimationClip Find(string name)
    {
        var controller = _animator != null ? _animator.runtimeAnimatorController : null;
        return controller == null ? null : controller.animationClips
            .FirstOrDefault(c => c != null && string.Equals(c.name, name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Called when an attack begins. If it is the attack these tunings
    /// are for, the grab starts and the creature's other attacks are held off.</summary>
    public void Began(string animation)
    {
        // The animation name is matched exactly and case-sensitively, unlike the clip lookups,
        // which ignore case.
        if (!Set.Enabled || !string.Equals(animation, Set.Animation, StringComparison.Ordinal)) return;
        Show();
        HoldOtherAttacks();
    }

    /// <summary>Start the grab now. The hit is scheduled after
    /// <see cref="GrabTuning.Hit"/> and the end after <see cref="GrabTuning.Length"/>.</summary>
    public void Show()
    {
        if (_animator == null) Resolve();
        if (_animator == null) return;
        // For example, a grab started at 10 s with Hit 2.7 and Length 4 hits at 12.7 s and ends at
        // 14 s.
        _hitAt   = Time.time + Mathf.Max(0f, Set.Hit);
        _doneAt  = Time.time + Mathf.Max(0.1f, Set.Length);
        // The heading is captured before TakeInHand, so Face holds the direction the creature had
        // when the attack began.
        _facing  = transform.rotation;
        if (Set.Carry) TakeInHand();
        // Opens the half-second window in which Tick keeps calling Swap until the attack state
        // shows.
        _lookUntil = Time.time + 0.5f;
    }

    /// <summary>Swap the attack for the gesture once it shows, hold the facing
    /// and the carried prey, land the hit, and restore the playback speed at
    /// the end.</summary>
    public void Tick()
    {
        if (_doneAt < 0f) return;

        // Look for the attack for at most half a second.
        if (_lookUntil > 0f)
        {
            Swap();
            // Swap clears _lookUntil when it succeeds, so it is checked again before the timeout
            // warning.
            if (_lookUntil > 0f && Time.time > _lookUntil)
            {
                _lookUntil = -1f;
                VorehallaPlugin.Log.LogWarning(Title + ", grab: attack never appeared in the animator — clip not identified.");
            }
        }

        if (Set.Steady) Face();
        Hold();

        // Setting _hitAt to -1 makes the hit fire once per grab.
        if (_hitAt > 0f && Time.time >= _hitAt)
        {
            _hitAt = -1f;
            Strike();
        }

        if (Time.time < _doneAt) return;
        _doneAt = -1f;
        // The speed is reset only when Speed differs from 1, which matches the only case where
        // Swap changed it.
        if (_animator != null && Mathf.Abs(Set.Speed - 1f) > 0.001f) _animator.speed = 1f;
    }

    /// <summary>Put the gesture in place of the attack the animator is playing,
    /// once the animator has reached it.</summary>
    private void Swap()
    {
        // No gesture to put in the attack's place: stop looking.
        if (_gesture == null) { _lookUntil = -1f; return; }

        // Wait for an actual state rather than a transition.
        if (_animator.IsInTransition(0)) return;
        // Until the humanoid reports that it is attacking, the current state may still be the
        // pre-attack pose.
        if (_humanoid != null && !_humanoid.InAttack()) return;

        var state = _animator.GetCurrentAnimatorStateInfo(0);
        if (!_swapped)
        {
            // The clip with the highest weight in the current state is taken as the attack.
            var playing = _animator.GetCurrentAnimatorClipInfo(0);
            if (playing.Length == 0) return;
            // When several clips blend in the state, the heaviest one is taken as the attack.
            var clip = playing.OrderByDescending(c => c.weight).First().clip;
            // If the gesture is already playing, there is nothing to install.
            if (clip == null || clip == _gesture) return;
            Install(clip);
        }
        // Cross-fade into the same state, which now plays the gesture.
        _animator.CrossFadeInFixedTime(state.fullPathHash, Mathf.Max(0f, Set.Fade), 0,
                                       Mathf.Max(0f, Set.From));
        // The speed is set once here and stays until Tick ends the grab.
        if (Mathf.Abs(Set.Speed - 1f) > 0.001f) _animator.speed = Set.Speed;
        _lookUntil = -1f;
    }

    /// <summary>Keep the creature at the heading it had when the grab began. The
    /// heading is set on both the transform and the body.</summary>
    private void Face()
    {
        transform.rotation = _facing;
        var body = _humanoid != null ? _humanoid.m_body : null;
        // The body's rotation is set as well as the transform's so the two agree.
        if (body != null) body.rotation = _facing;
    }

    /// <summary>Take the nearest prey in front into the left hand. A creature
    /// that is taken is claimed and settled. The let-go is scheduled
    /// <see cref="GrabTuning.LetGo"/> seconds after the hit.</summary>
    private void TakeInHand()
    {
        _carried = null;
        _letGoAt = -1f;
        var prey = PreyInFront();
        if (prey == null) return;
        _palm = Palm();
        if (_palm == null) return;
        _fingertip = Tip(_palm);
        // Only non-players are claimed and settled. A player is moved as it is, on its own client.
        if (!prey.IsPlayer())
        {
            var view = prey.GetComponent<ZNetView>();
            if (view != null && view.IsValid()) view.ClaimOwnership();
            PredatorStomach.Settle(prey);
        }
        _carried = prey;
        // The let-go is counted from the start of the grab. With Hit 2.7 and LetGo 0.2, the prey
        // is dropped 2.9 s after Show.
        _letGoAt = Time.time + Mathf.Max(0f, Set.Hit) + Mathf.Max(0f, Set.LetGo);
    }

    /// <summary>The prey to take. The local player is taken as soon as they are
    /// within range and in the cone. Otherwise, if this client owns the creature,
    /// the nearest edible creature is taken. Hidden and swallowed characters
    /// never count.</summary>
    private Character PreyInFront()
    {
        Character self = _humanoid;
        // Without a valid net view, this client is treated as the owner.
        var owner = _nview == null || !_nview.IsValid() || _nview.IsOwner();
        Character best = null;
        var bestDistance = float.MaxValue;
        foreach (var other in Character.GetAllCharacters())
        {
            if (other == null || other == self || other.IsDead()) continue;
            if (Unseen.Is(other)) continue;
            if (VoreStomachRoom.Swallowed(other.transform.position)) continue;

            var offset = other.transform.position - transform.position;
            // Height difference is ignored, so range and angle are measured in the horizontal
            // plane.
            offset.y = 0f;
            var distance = offset.magnitude;
            if (distance > Mathf.Max(0.5f, Set.CarryRange)) continue;
            // With CarryAngle 80, prey counts within 40° on either side of forward.
            if (Vector3.Angle(transform.forward, offset) > Mathf.Max(5f, Set.CarryAngle) * 0.5f) continue;

            if (other.IsPlayer())
            {
                // Other players are skipped. The local player is returned at once, even when a
                // creature is nearer.
                if (other != Player.m_localPlayer) continue;
                return other;
            }
            if (!owner) continue;
            if (_stomach == null || !_stomach.Edible(other, out _)) continue;
            // The comparison is strict, so at equal distance the creature listed first is kept.
            if (distance >= bestDistance) continue;
            bestDistance = distance;
            best = other;
        }
        return best;
    }

    /// <summary>The left hand bone. It is the first bone whose name says "hand"
    /// and "left" and that is neither an attach point nor a finger.</summary>
    private Transform Palm()
    {
        var root = _animator != null ? _animator.transform : transform;
        foreach (var bone in root.GetComponentsInChildren<Transform>(true))
        {
            var boneName = bone.name;
            bool Has(string word) => boneName.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0;
            // The matches are case-insensitive substrings, so a name such as "LeftHand" also
            // qualifies.
            if (!Has("hand") || !Has("left") || Has("attach")) continue;
            if (Has("thumb") || Has("index") || Has("middle") || Has("ring") || Has("pinky")) continue;
            return bone;
        }
        VorehallaPlugin.Log.LogWarning(Title + ", grab: left hand not found in skeleton — nothing to carry with.");
        return null;
    }

    /// <summary>The fingertip: the farthest "middle" bone under the palm, or
    /// the farthest bone of any kind if there is none.</summary>
    private static Transform Tip(Transform palm)
        => Farthest(palm, "middle") ?? Farthest(palm, null);

    private static Transform Farthest(Transform palm, string word)
    {
        Transform best = null;
        // Starting at 0 means a bone lying exactly on the palm is never picked. If every bone
        // does, the result is null.
        var bestDistance = 0f;
        foreach (var bone in palm.GetComponentsInChildren<Transform>(true))
        {
            if (bone == palm) continue;
            if (word != null && bone.name.IndexOf(word, StringComparison.OrdinalIgnoreCase) < 0) continue;
            var distance = Vector3.Distance(bone.position, palm.position);
            if (distance <= bestDistance) continue;
            bestDistance = distance;
            best = bone;
        }
        return best;
    }

    private static float HalfHeight(Character who)
    {
        var capsule = who.GetComponentInChildren<CapsuleCollider>();
        // Only the prey's own Y scale is applied. Without a capsule, a height of 1.8 m gives a
        // half height of 0.9 m.
        var height = capsule != null ? capsule.height * who.transform.localScale.y : 1.8f;
        return height * 0.5f;
    }

    /// <summary>Keep the carried prey at the hand. The prey is let go when the
    /// hand is gone, when the prey is dead, or when the let-go time is reached.</summary>
    private void Hold()
    {
        if (_carried == null) return;
        if (_palm == null || _carried.IsDead() || Time.time >= _letGoAt)
        {
            Release();
            return;
        }
        // With CarryAlong 0.75, the prey sits three quarters of the way from the palm to the tip.
        // With no tip, it sits at the palm.
        var along = _fingertip != null ? (_fingertip.position - _palm.position) * Set.CarryAlong : Vector3.zero;
        // The prey's origin is lowered by half its height, so its middle is at the hand. For
        // example, a 2 m capsule with CarryUp 0 puts the origin 1 m below the grip point.
        var at = _palm.position + along + Vector3.up * (Set.CarryUp - HalfHeight(_carried));
        _carried.transform.position = at;
        if (_carried.m_body != null)
        {
            _carried.m_body.position = at;
            // The velocity is zeroed each tick, so physics does not carry the prey away between
            // frames.
            _carried.m_body.linearVelocity = Vector3.zero;
        }
        // The shield lasts 1.2 s and is renewed on every tick while a player is carried.
        if (_carried.IsPlayer()) VorekyrieSwallow.Shield(1.2f);
    }

    /// <summary>Let the carried prey go. A player is simply dropped, and prey
    /// the stomach holds stays where it is. Any other prey is loosed.</summary>
    private void Release()
    {
        var held = _carried;
        // The field is cleared before loosing, so a second call, as from OnDestroy, finds nothing
        // to release.
        _carried = null;
        if (held == null || held.IsPlayer()) return;
        // Prey already in the stomach is not loosed again.
        if (_stomach != null && _stomach.Holds(held)) return;
        PredatorStomach.Loose(held);
    }

    /// <summary>The hit, on the owning client only. With
    /// <see cref="GrabTuning.SwallowCarried"/> the carried prey is swallowed.
    /// Otherwise the running attack is triggered, or, when there is none, the
    /// matching weapon's attack is started without animation.</summary>
    private void Strike()
    {
        if (_humanoid == null) return;
        // Only the owner lands the hit. Without a valid net view, the hit proceeds.
        if (_nview != null && _nview.IsValid() && !_nview.IsOwner()) return;
        if (Set.SwallowCarried && _carried != null)
        {
            SwallowInHand();
        }
        else if (CurrentAttack(_humanoid) != null)
        {
            _humanoid.OnAttackTrigger();
        }
        else
        {
            var weapon = Weapon();
            if (weapon == null) return;
            // The weapon's shared attack is cloned, so starting it does not alter the item's own
            // settings.
            var attack = weapon.m_shared.m_attack.Clone();
            attack.StartWithoutAnimation(_humanoid, GetComponent<Rigidbody>(), GetComponent<VisEquipment>(), weapon, 0f);
        }
    }

    /// <summary>Swallow the carried prey, unless the prey parries or blocks.</summary>
    private void SwallowInHand()
    {
        Character self = _humanoid;
        if (_stomach == null || _carried == null || self == null) return;

        var away = _carried.transform.position - transform.position;
        away.y = 0f;
        // When the prey sits right on the creature, forward is used as the direction instead of a
        // zero vector.
        away = away.sqrMagnitude > 1e-6f ? away.normalized : transform.forward;
        switch (VoreParry.Of(_carried, away))
        {
            case VoreParry.Guard.Parry:
                VoreParry.Reward(_carried, self, away, _carried.GetCenterPoint());
                VorehallaPlugin.Log.LogInfo(Title + ", grab: parried.");
                break;
            case VoreParry.Guard.Block:
                VorehallaPlugin.Log.LogInfo(Title + ", grab: blocked with shield — not swallowed.");
                break;
            default:
                // A player is swallowed without the edibility check. Other prey is checked again
                // here, so a creature that is no longer edible is simply left in the hand.
                if (!_carried.IsPlayer() && !_stomach.Edible(_carried, out _)) return;
                VorehallaPlugin.Log.LogInfo(_stomach.Take(_carried)
                    ? Title + ", grab: swallowed " + _carried.name + " from the hand."
                    : Title + ", grab: " + _carried.name + " in hand, but failed to swallow.");
                break;
        }
    }

    /// <summary>The creature's inventory item whose attack plays
    /// <see cref="GrabTuning.Animation"/>, if it has one.</summary>
    private ItemDrop.ItemData Weapon()
    {
        var inventory = _humanoid != null ? _humanoid.GetInventory() : null;
        if (inventory == null) return null;
        foreach (var item in inventory.GetAllItems())
        {
            var shared = item != null ? item.m_shared : null;
            if (shared?.m_attack != null && shared.m_attack.m_attackAnimation == Set.Animation) return item;
        }
        return null;
    }

    /// <summary>Hold off the creature's other attacks until at least
    /// <see cref="GrabTuning.Pause"/> seconds from now. Each item's
    /// <c>m_lastAttackTime</c> is pushed so that its AI interval ends no sooner.</summary>
    private void HoldOtherAttacks()
    {
        var inventory = _humanoid != null ? _humanoid.GetInventory() : null;
        if (inventory == null) return;
        foreach (var item in inventory.GetAllItems())
        {
            var shared = item != null ? item.m_shared : null;
            // The grab's own attack is left alone, so only the other attacks are delayed.
            if (shared?.m_attack == null || shared.m_attack.m_attackAnimation == Set.Animation) continue;
            // Example: last attack at 10, interval 2, now 11, Pause 3. Then free = max(12, 14) =
            // 14 and m_lastAttackTime becomes 12. An attack already due later than that is
            // unchanged.
            var free = Mathf.Max(item.m_lastAttackTime + shared.m_aiAttackInterval, Time.time + Mathf.Max(0f, Set.Pause));
            item.m_lastAttackTime = free - shared.m_aiAttackInterval;
        }
    }
}

#endregion
