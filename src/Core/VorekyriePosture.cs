using System.Collections.Generic;
using UnityEngine;

namespace Vorehalla.Core
{
    /// <summary>How the Vorekyrie presents itself between hunts. Spine up, neck forward, wings pitched.</summary>
    internal sealed class VorekyriePosture : MonoBehaviour
    {
        /// <summary>
        /// Both stay 0 unless set, which adds nothing.
        /// </summary>
        public static float HeadBias;
        public static float WingPitch;

        private static readonly string[] SpineBones = { "spine0", "spine1", "spine2" };
        private static readonly string[] HeadBones = { "neck", "head" };
        private static readonly string[] LeftWing = { "l_arm0", "l_arm1" };
        private static readonly string[] RightWing = { "r_arm0", "r_arm1" };

        public static float SpineLift = 30f;      // degrees, up, when poised
        public static float IdleSpine = 20f;      // while standing and keeping still
        public static float IdleSpeed = 0.6f;     // below this the creature counts as standing still
        public static float NoseOffset = 50f;     // down from forward
        public static float Blend = 0.35f;

        // How far either way the target may be off the body's heading before the whole body turns.
        public static float FreeLook = 45f;

        /// <summary>How fast the body swings, in degrees per second, once the target has left its arc.</summary>
        public static float TurnSpeed = 110f;

        /// <summary>How far off the target the body may be while Square is set.</summary>
        public static float SquareTolerance = 4f;

        /// <summary>The fraction of the free arc the body turns back into before it stops turning.</summary>
        public static float TurnSettle = 0.6f;

        /// <summary>
        /// Static and shared by every instance, as are AddBelt's and Unfold's changes to it.
        /// </summary>
        public static List<string> BeltBones = new List<string>
        {
            "spine0.012", "spine0.013", "spine0.014", "spine0.015",
        };

        /// <summary>Fold the bones the belt hangs off, so the belt does not show.</summary>
        public static bool HideBelt = true;

        /// <summary>
        /// Over 0.5 poise reads as poised, checked before idle.
        /// </summary>
        public string State { get => _aim > 0.5f ? "poised" : _idle > 0.5f ? "idle" : "flying"; }
        public bool Wanted { get => _forced; set => _forced = value; }

        /// <summary>Adds a bone of the look to the folded belt, by name.</summary>
        public bool AddBelt(string name)
        {
            // Fails before Start has mapped the bones.
            if (_bones == null || !_bones.TryGetValue(name, out Transform b)) return false;
            if (!BeltBones.Contains(name)) BeltBones.Add(name);
            if (!_belt.Contains(b)) _belt.Add(b);
            return true;
        }

        public void Unfold()
        {
            // Back to unit scale. Emptying the static name list affects every instance, and Fold
            // then has nothing to fold.
            foreach (var b in _belt) if (b != null) b.localScale = Vector3.one;
            _belt.Clear();
            BeltBones.Clear();
        }

        private readonly List<Transform> _spine = new List<Transform>();
        private readonly List<Transform> _head = new List<Transform>();
        private readonly List<Transform> _left = new List<Transform>();
        private readonly List<Transform> _right = new List<Transform>();

        /// <summary>What the creature turns and looks towards, instead of the local player.</summary>
        public Transform Watch;

        /// <summary>Turn to face the target closely rather than anywhere within the free arc.</summary>
        public bool Square;

        private readonly List<Transform> _belt = new List<Transform>();
        private Character _self;
        private VorekyrieSwallow _swallow;
        private VorekyrieClaw _claw;
        private bool _ready;
        private float _idle;
        private float _aim;
        private bool _forced;
        private bool _turning;

        private void Start()
        {
            _self = GetComponent<Character>();
            _swallow = GetComponent<VorekyrieSwallow>();
            _claw = GetComponent<VorekyrieClaw>();

            var look = transform.Find("VorekyrieLook");
            if (look == null) { VorehallaPlugin.Log.LogWarning("Vorekyrie posture: look not found."); return; }

            var bones = new Dictionary<string, Transform>();
            // The first transform found with a name wins.
            foreach (var t in look.GetComponentsInChildren<Transform>(true))
                if (!bones.ContainsKey(t.name)) bones[t.name] = t;

            Collect(bones, SpineBones, _spine);
            Collect(bones, HeadBones, _head);
            Collect(bones, LeftWing, _left);
            Collect(bones, RightWing, _right);
            _bones = bones;
            // Kept bones first, so AddBelt can reach the same map later.
            Collect(bones, BeltBones.ToArray(), _belt);
            VorehallaPlugin.Log.LogInfo(
                $"Vorekyrie: belt bones found {_belt.Count} of {BeltBones.Count} " +
                $"({string.Join(", ", BeltBones)}).");
            // Wings alone are not enough to pose.
            _ready = _spine.Count > 0 || _head.Count > 0;
            VorehallaPlugin.Log.LogInfo(_ready
                ? $"Vorekyrie posture: spine bones {_spine.Count}, neck and head {_head.Count}, " +
                  $"wings {_left.Count}+{_right.Count}."
                : "Vorekyrie posture: spine bones not found, no poise will happen.");
        }

        // Kept so that a bone of the look, the one the belt hangs off above all, can be
        // brought in after the fact.
        private Dictionary<string, Transform> _bones;

        private void Turn(float dt)
        {
            var swallow = GetComponent<VorekyrieSwallow>();
            // No turning while swallowing. Resetting _turning makes the next turn wait for the
            // full threshold again.
            if (swallow != null && swallow.Busy) { _turning = false; return; }

            var target = Watch != null ? Watch
                       : Player.m_localPlayer != null ? Player.m_localPlayer.transform : null;
            if (target == null) return;
            Vector3 toTarget = target.position - transform.position; toTarget.y = 0f;
            if (toTarget.sqrMagnitude < 0.0001f) return;

            Vector3 heading = transform.forward; heading.y = 0f;
            if (heading.sqrMagnitude < 0.0001f) return;

            // Unsigned, 0 to 180°.
            float off = Mathf.Abs(Vector3.SignedAngle(heading.normalized, toTarget.normalized, Vector3.up));
            // Two different amounts: how far off the target may get before a turn starts, and how
            // close to it the turn has to come before it stops.
            float enter = Square ? SquareTolerance : FreeLook;
            // With the defaults, a turn starts past 45° and stops within 27°. With Square it
            // starts past 4° and stops within 2°.
            float settle = Square ? SquareTolerance * 0.5f : FreeLook * Mathf.Clamp01(TurnSettle);

            // Enters and leaves by hysteresis, so it does not flicker across the arc on a wobbling
            // gaze and visibly restart its turn every frame.
            if (!_turning && off > enter) _turning = true;
            if (_turning && off <= settle) _turning = false;
            if (!_turning) return;

            var goal = Quaternion.LookRotation(toTarget.normalized, Vector3.up);
            // Scaled by _aim, so turning fades in and out with poise: 110°/s at full.
            transform.rotation = Quaternion.RotateTowards(transform.rotation, goal, TurnSpeed * dt * _aim);
            if (_self != null) _self.SetLookDir(toTarget.normalized, 0f);
        }

        private void Aim(float weight)
        {
            if (_head.Count == 0) return;
            Vector3 goal;
            // Poised, it looks at the target. Otherwise it looks 30 m straight ahead of the head,
            // level.
            if (_aim > 0.001f)
            {
                var target = Watch != null ? Watch
                           : Player.m_localPlayer != null ? Player.m_localPlayer.transform : null;
                if (target == null) return;
                // 1.2 m above the target's pivot.
                goal = target.position + Vector3.up * 1.2f;
            }
            else
            {
                Vector3 f = transform.forward; f.y = 0f;
                if (f.sqrMagnitude < 0.0001f) return;
                goal = _head[_head.Count - 1].position + f.normalized * 30f;
            }

            Vector3 nose;
            float lag;
            Transform head;
            int n;

            // Each bone turns its share of what is left towards the goal: the earlier bones a
            // fraction, the last one the whole remainder.
            for (n = 0; n < _head.Count; n++)
            {
                // With neck and head, the neck takes 1/2 and the head the rest. With three bones
                // it would be 1/3, 1/2, then 1.
                lag = n == _head.Count - 1 ? 1f : 1f / (_head.Count - n);
                nose = Nose(n);
                if (nose.sqrMagnitude < 0.000001f) continue;
                Vector3 toGoal = goal - _head[n].position;
                if (toGoal.sqrMagnitude < 0.000001f) continue;
                var want = Quaternion.FromToRotation(nose, toGoal.normalized);
                _head[n].rotation = Quaternion.Slerp(Quaternion.identity, want, lag * weight) * _head[n].rotation;
            }

            // The bias tilts only the last bone of the chain, about the body's own right, so the bend
            // is in the same direction whatever the head is facing.
            if (Mathf.Abs(HeadBias) < 0.01f || _aim <= 0.001f) return;
            head = _head[_head.Count - 1];
            head.rotation = Quaternion.AngleAxis(HeadBias * _aim, transform.right) * head.rotation;
        }

        private Vector3 Nose(int index)
        {
            // With fewer than two bones there is no chain direction, so the body's forward is
            // used.
            if (_head.Count < 2) return transform.forward;
            Vector3 dir = index < _head.Count - 1
                ? (_head[index + 1].position - _head[index].position).normalized
                : (_head[index].position - _head[index - 1].position).normalized;
            // The bone direction is tipped by NoseOffset about the body's right.
            return Quaternion.AngleAxis(NoseOffset, transform.right) * dir;
        }

        private void Fold()
        {
            foreach (var b in _belt)
                if (b != null) b.localScale = Vector3.one * 0.0001f;
        }

        private static void Collect(Dictionary<string, Transform> bones, string[] names, List<Transform> into)
        {
            foreach (var n in names)
                if (bones.TryGetValue(n, out var b)) into.Add(b);
        }

        public void Tick(float dt)
        {
            if (!_ready) return;
            // Re-applied every tick while HideBelt is set.
            if (HideBelt) Fold();
            Choose(dt);
            float amount = _idle + _aim;
            if (amount <= 0.001f) return;

            // The body only turns while poised.
            if (_aim > 0.001f) Turn(dt);

            Vector3 axis = transform.right;
            // Per spine bone: 20° at full idle, 30° at full poise.
            float spineLift = IdleSpine * _idle + SpineLift * _aim;
            foreach (var b in _spine)
                b.rotation = Quaternion.AngleAxis(-spineLift, axis) * b.rotation;

            // The wings take back the whole spine's lift. Three bones at 30° put 90°, plus
            // WingPitch, on the first wing bone.
            float wings = spineLift * _spine.Count + WingPitch * amount;
            if (_left.Count > 0) _left[0].rotation = Quaternion.AngleAxis(wings, axis) * _left[0].rotation;
            if (_right.Count > 0) _right[0].rotation = Quaternion.AngleAxis(wings, axis) * _right[0].rotation;
            Aim(amount);
        }

        /// <summary>
        /// Blends towards poised while forced, stalking, posing, or hunting at a standstill, and towards
        /// idle while otherwise standing still. Both fade out while a swallow is busy and not posing.
        /// </summary>
        private void Choose(float dt)
        {
            // A full 0 → 1 change takes Blend seconds: 0.35 s with the defaults.
            float step = dt / Mathf.Max(0.01f, Blend);

            if (_swallow != null && _swallow.Busy && !_swallow.Posing)
            {
                _aim = Mathf.MoveTowards(_aim, 0f, step);
                _idle = Mathf.MoveTowards(_idle, 0f, step);
                return;
            }

            // A negative IdleSpeed is treated as 0.
            bool still = Speed() <= Mathf.Max(0f, IdleSpeed);
            bool poise = _forced ||
                (_claw != null && _claw.Stalking) ||
                (_swallow != null && (_swallow.Posing || (still && _swallow.Hunting)));
            bool canIdle = !poise && still;

            _aim = Mathf.MoveTowards(_aim, poise ? 1f : 0f, step);
            _idle = Mathf.MoveTowards(_idle, canIdle ? 1f : 0f, step);
        }

        private float Speed()
        {
            if (_self != null && _self.m_body != null) return _self.m_body.linearVelocity.magnitude;
            // Without a body it counts as standing still.
            return 0f;
        }
    }
}
