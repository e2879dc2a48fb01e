using System.Collections.Generic;
using UnityEngine;

namespace Vorehalla.Core
{
    /// <summary>
    /// Belly stroking, posed after the animator: the hands circle over the belly — one's own,
    /// or the partner's for the giver of a pair — and the carrier of a pair folds its arms on
    /// the chest. The belly is an ellipsoid around a centre below the chest, sized by the
    /// bulge. Hips and shoulders are first turned back toward the front so the hands meet
    /// it square. The stroke key toggles it, or pairs with a willing player in reach.
    /// </summary>
    internal sealed class VoreBellyStroke : MonoBehaviour
    {
        public const string ToggleRpc = "VH_stroke";

        /// <summary>Whether stroking works at all; markers; cloth held still; arms moved; passes of the arms' reach each frame.</summary>
        public static bool Enabled = true;
        public static bool Show;
        public static bool Hush = true;
        public static bool Arms = true;
        public static int Passes = 4;

        /// <summary>The belly, in meters from its centre: forward and sideways when empty and per unit of bulge past Knee up to Cap, half-height, all times Swell; hand targets pushed Out along the surface.</summary>
        public static float Flat = 0.15f, Rate = 0.09f, FlatWide = 0.17f, WideRate = 0.04f, Tall = 0.2f;
        public static float Knee = 0f, Cap = 8f, Swell = 1f, Out = 0.02f;

        /// <summary>The belly centre from the chest bone; one circle per Period seconds, LoopSide by LoopUp wide.</summary>
        public static float CenterUp = -0.3f, CenterFwd = 0f, Period = 3f, LoopSide = 0.05f, LoopUp = 0.05f;

        /// <summary>Hands apart and below the centre; lifted by Lift when empty, halved at LiftFall of bulge.</summary>
        public static float Spread = 0.08f, Down = 0.05f, Lift = 0.1f, LiftFall = 1f;

        /// <summary>Straightening: shoulders by Square (at most Limit degrees, Lower of it on the lower back), hips by Stance; Bias turns the lower back, plus to the right.</summary>
        public static float Square = 1f, Limit = 30f, Lower = 0.3f, Stance = 0.5f, Bias = 0f;

        /// <summary>The carrier's hands on the chest, from the chest bone: forward below and above the fold at FoldKnee of bulge, up, apart.</summary>
        public static float FoldLow = 0.2f, FoldHigh = 0.3f, FoldKnee = 3f, FoldUpBase = -0.05f, FoldUpRate = 0.01f, FoldApart = 0.1f;

        /// <summary>Seconds for the hand targets to catch up; share of arm length reached; seconds to fade in and out; head tilts in degrees, plus is down.</summary>
        public static float Ease = 0.15f, Slack = 0.95f, Fade = 0.4f, HeadTilt = 20f, HeadTiltPair = 10f;

        Player _self;
        ZNetView _nview;
        VorePairStroke _pair;
        Animator _animator;
        Transform _hips, _legL, _legR, _spine, _chest, _head, _upperL, _lowerL, _handL, _upperR, _lowerR, _handR;
        Transform[] _blend;
        Quaternion[] _was, _posed;
        Vector3 _aimL, _aimR;
        Vector3 _front;
        bool _aimed;
        float _weight, _time;
        List<MagicaCloth2.MagicaCloth> _hushed;
        GameObject[] _marks;

        // Added after this component, so looked up when first needed.
        VorePairStroke Pair => _pair != null ? _pair : _pair = GetComponent<VorePairStroke>();

        /// <summary>This player offers or receives strokes.</summary>
        public bool Active { get; private set; }

        /// <summary>The turn of hips and shoulders as the animator left it, and what is left of it, in degrees.</summary>
        public float TurnedLow { get; private set; }
        public float LeftLow { get; private set; }
        public float Turned { get; private set; }
        public float Left { get; private set; }

        /// <summary>Where the belly centre and the hands were aimed, in the world.</summary>
        public Vector3 CentreMark { get; private set; }
        public Vector3 LeftMark { get; private set; }
        public Vector3 RightMark { get; private set; }

        void Awake()
        {
            _self = GetComponent<Player>();
            _nview = GetComponent<ZNetView>();
            // Without a valid view no handler is registered, and toggling stays local.
            if (_nview != null && _nview.IsValid())
                _nview.Register<bool>(ToggleRpc, (_, on) => SetActive(on));
        }

        public void SetActive(bool on)
        {
            // Repeating a state does nothing, so it is not traced twice.
            if (Active == on) return;
            Active = on;
            VorehallaPlugin.Trace($"[stroke] {name}: {(on ? "stroking" : "stopped")}.");
        }

        /// <summary>Turns stroking on or off here and on every other peer.</summary>
        public void ToggleNetworked()
        {
            // The negated state is sent to all peers, so every peer sets the same value rather
            // than flipping on its own.
            if (_nview != null && _nview.IsValid()) _nview.InvokeRPC(ZNetView.Everybody, ToggleRpc, !Active);
            else SetActive(!Active);
        }

        // The stroke key: ends a pair, pairs with a willing player ahead, or toggles one's own.
        void Update()
        {
            // Only the local player reads the key; other peers follow through the RPC.
            if (!Enabled || _self == null || _self != Player.m_localPlayer || !_self.TakeInput()) return;
            if (!ZInput.GetKeyDown(VorehallaPlugin.Instance.CfgStrokeKey.Value)) return;
            if (Pair != null && Pair.Role != VoreStrokeRole.None) { Pair.Stop(); return; }
            var partner = VorePairStroke.Offer(_self);
            if (Pair != null && partner != null) Pair.Begin(partner);
            else ToggleNetworked();
        }

        /// <summary>Fades the pose in or out and lays it over the animator's.</summary>
        public void Tick(float deltaTime)
        {
            // Step is deltaTime / Fade, so a full fade from 0 to 1 takes Fade seconds; at 0.4 and
            // 60 fps that is about 24 frames. A Fade below 0.01 snaps at once.
            _weight = Mathf.MoveTowards(_weight, Enabled && Active ? 1f : 0f, Fade > 0.01f ? deltaTime / Fade : 1f);
            // Without a weight or bones, the cloth is let go, the markers are removed and the aim
            // is cleared, so the next start snaps the hands instead of easing from stale targets.
            if (_weight <= 0f || !Find())
            {
                Quiet(false);
                Mark(false);
                _aimed = false;
                return;
            }
            _time += deltaTime;
            Quiet(Hush);
            Pose(deltaTime);
            Mark(Show);
        }

        bool Find()
        {
            if (_animator == null)
            {
                _animator = GetComponentInChildren<Animator>();
                if (_animator == null) return false;
                _hips = _animator.GetBoneTransform(HumanBodyBones.Hips);
                _legL = _animator.GetBoneTransform(HumanBodyBones.LeftUpperLeg);
                _legR = _animator.GetBoneTransform(HumanBodyBones.RightUpperLeg);
                _spine = _animator.GetBoneTransform(HumanBodyBones.Spine);
                _chest = _animator.GetBoneTransform(HumanBodyBones.Chest);
                _head = _animator.GetBoneTransform(HumanBodyBones.Head);
                _upperL = _animator.GetBoneTransform(HumanBodyBones.LeftUpperArm);
                _lowerL = _animator.GetBoneTransform(HumanBodyBones.LeftLowerArm);
                _handL = _animator.GetBoneTransform(HumanBodyBones.LeftHand);
                _upperR = _animator.GetBoneTransform(HumanBodyBones.RightUpperArm);
                _lowerR = _animator.GetBoneTransform(HumanBodyBones.RightLowerArm);
                _handR = _animator.GetBoneTransform(HumanBodyBones.RightHand);
                _blend = new[] { _hips, _spine, _chest, _head, _upperL, _lowerL, _upperR, _lowerR };
                _was = new Quaternion[_blend.Length];
                _posed = new Quaternion[_blend.Length];
            }
            // Only the chest and the arm bones are required. Hips, legs, spine and head may be
            // null, and every use of them checks first.
            return _chest != null && _upperL != null && _lowerL != null && _handL != null
                && _upperR != null && _lowerR != null && _handR != null;
        }

        void Pose(float deltaTime)
        {
            // The animator's rotations are kept so the finished pose can be blended against them
            // by the fade weight.
            for (var i = 0; i < _blend.Length; i++) if (_blend[i] != null) _was[i] = _blend[i].rotation;

            // Whose belly: the partner's for the giver, else one's own.
            var role = Pair != null ? Pair.Role : VoreStrokeRole.None;
            // If the partner has gone, the giver strokes its own belly.
            Character owner = role == VoreStrokeRole.Giver && Pair.Other != null ? Pair.Other : _self;
            var ownerAnimator = owner == _self ? _animator : owner.GetComponentInChildren<Animator>();
            var chest = ownerAnimator != null ? ownerAnimator.GetBoneTransform(HumanBodyBones.Chest) : null;
            if (chest == null) chest = _chest;
            var belly = owner.GetComponent<VoreBelly>();
            // A negative bulge counts as empty.
            var bulge = belly != null ? Mathf.Max(0f, belly.CurrentBulge) : 0f;
            var frame = owner.transform;

            // Max(Knee, Cap) keeps the clamp's bounds in order when Cap is below Knee. With Knee
            // 0, Cap 8 and bulge 3, grow is 3, so deep is 0.15 + 0.09 × 3 = 0.42 and wide is 0.17
            // + 0.04 × 3 = 0.29.
            var grow = Mathf.Clamp(bulge, Knee, Mathf.Max(Knee, Cap)) - Knee;
            var deep = Mathf.Max(0.01f, (Flat + Rate * grow) * Swell);
            var wide = Mathf.Max(0.01f, (FlatWide + WideRate * grow) * Swell);
            var tall = Mathf.Max(0.01f, Tall * Swell);
            var centre = chest.position + frame.up * CenterUp + frame.forward * CenterFwd;

            Vector3 left, right;
            if (role == VoreStrokeRole.Carrier)
            {
                // The fold moves forward over the last unit of bulge before FoldKnee. With
                // FoldKnee 3, a bulge of 2 or less gives 0.2, 2.5 gives 0.25, and 3 or more gives
                // 0.3.
                var forward = Mathf.Lerp(FoldLow, FoldHigh, Mathf.InverseLerp(FoldKnee - 1f, FoldKnee, bulge));
                var at = chest.position + frame.forward * forward + frame.up * (FoldUpBase + FoldUpRate * bulge);
                left = at - frame.right * FoldApart;
                right = at + frame.right * FoldApart;
            }
            else
            {
                // Facing the carrier, the giver's left hand meets the carrier's right side.
                var side = role == VoreStrokeRole.Giver ? -1f : 1f;
                // Phase is in radians, one full turn per Period. A Period near zero holds the
                // hands still.
                var phase = Period > 0.01f ? _time / Period * 2f * Mathf.PI : 0f;
                // With Lift 0.1 and LiftFall 1, a bulge of 0 lifts 0.1, a bulge of 1 lifts 0.05
                // and a bulge of 3 lifts 0.025.
                var lift = Lift / (1f + bulge / Mathf.Max(0.01f, LiftFall));
                left = Surface(frame, centre, deep, wide, tall, -side, phase, lift);
                right = Surface(frame, centre, deep, wide, tall, side, phase, lift);
            }

            // Hand targets ease in the player's own frame, so walking does not drag them.
            var ease = Ease > 0.001f ? 1f - Mathf.Exp(-deltaTime / Ease) : 1f;
            left = transform.InverseTransformPoint(left);
            right = transform.InverseTransformPoint(right);
            // The first posed frame snaps to the targets, so the hands do not sweep in from the
            // player's origin.
            if (!_aimed) { _aimL = left; _aimR = right; _aimed = true; }
            _aimL = Vector3.Lerp(_aimL, left, ease);
            _aimR = Vector3.Lerp(_aimR, right, ease);
            CentreMark = centre;
            _front = centre + frame.forward * deep;
            LeftMark = transform.TransformPoint(_aimL);
            RightMark = transform.TransformPoint(_aimR);

            // Hips straightened by Stance, then the shoulders' own turn taken back by Square,
            // within Limit and partly on the lower back, which Bias turns besides.
            TurnedLow = Yaw(_legL, _legR);
            Turned = Yaw(_upperL, _upperR);
            if (_hips != null) Twist(_hips, -Stance * TurnedLow);
            // The shoulders are measured again after the hip twist, because twisting the hips
            // carries them along. Only their remaining turn is undone.
            var undo = Mathf.Clamp(-Square * Yaw(_upperL, _upperR), -Limit, Limit);
            if (_spine != null) Twist(_spine, undo * Lower + Bias);
            // Without a spine bone, the chest takes the whole undo, and Bias is not applied.
            Twist(_chest, _spine != null ? undo * (1f - Lower) : undo);
            // Each pass moves the hand closer to the target. If Arms is off or Passes is 0, the
            // arms stay as the animator left them.
            for (var pass = 0; Arms && pass < Passes; pass++)
            {
                Reach(_upperL, _lowerL, _handL, LeftMark);
                Reach(_upperR, _lowerR, _handR, RightMark);
            }
            // These are measured after posing, so they report what remains of the turn.
            LeftLow = Yaw(_legL, _legR);
            Left = Yaw(_upperL, _upperR);
            if (_head != null)
                _head.rotation = Quaternion.AngleAxis(role == VoreStrokeRole.Giver ? HeadTiltPair : HeadTilt, transform.right) * _head.rotation;

            // Laid over the animator's pose by the fade, parents first.
            for (var i = 0; i < _blend.Length; i++) if (_blend[i] != null) _posed[i] = _blend[i].rotation;
            // The posed rotations are all read before any blend is written. The blend runs parents
            // first, because setting a parent afterwards would carry the children already set.
            for (var i = 0; i < _blend.Length; i++)
                if (_blend[i] != null) _blend[i].rotation = Quaternion.Slerp(_was[i], _posed[i], _weight);
        }

        /// <summary>A point on the belly's front, circling around its spot on one side, pushed out along the surface.</summary>
        static Vector3 Surface(Transform frame, Vector3 centre, float deep, float wide, float tall, float side, float phase, float lift)
        {
            var x = side * (Spread + LoopSide * Mathf.Cos(phase));
            var y = lift - Down + LoopUp * Mathf.Sin(phase);
            // This is the ellipsoid's forward depth at x and y. A point past the outline gives
            // zero instead of the square root of a negative.
            var z = deep * Mathf.Sqrt(Mathf.Max(0f, 1f - x * x / (wide * wide) - y * y / (tall * tall)));
            // This is the gradient of x²/w² + y²/h² + z²/d², so Out pushes the target along the
            // surface's outward normal.
            var normal = (frame.right * (x / (wide * wide)) + frame.up * (y / (tall * tall)) + frame.forward * (z / (deep * deep))).normalized;
            return centre + frame.right * x + frame.up * y + frame.forward * z + normal * Out;
        }

        /// <summary>How far the line from the left bone to the right one is turned from the body's side, seen from above; plus is to the right.</summary>
        float Yaw(Transform left, Transform right)
        {
            if (left == null || right == null) return 0f;
            // The bone line is flattened onto the player's horizontal plane, so leaning or bending
            // does not count as a turn.
            var across = Vector3.ProjectOnPlane(right.position - left.position, transform.up);
            return Vector3.SignedAngle(transform.right, across, transform.up);
        }

        void Twist(Transform bone, float degrees) =>
            bone.rotation = Quaternion.AngleAxis(degrees, transform.up) * bone.rotation;

        /// <summary>One pass of turning forearm then upper arm so the hand points at the target, kept within Slack of the arm's length.</summary>
        static void Reach(Transform upper, Transform lower, Transform hand, Vector3 target)
        {
            var shoulder = upper.position;
            var arm = ((lower.position - shoulder).magnitude + (hand.position - lower.position).magnitude) * Slack;
            var to = target - shoulder;
            // The target is pulled within Slack of the arm's length, so the arm is never asked to
            // straighten fully. With segments of 0.3 and 0.25, the reach is 0.5225.
            if (to.magnitude > arm) target = shoulder + to.normalized * arm;
            // The forearm turns first, then the upper arm. Passes are repeated because turning the
            // upper arm moves the hand off its aim again.
            lower.rotation = Quaternion.FromToRotation(hand.position - lower.position, target - lower.position) * lower.rotation;
            upper.rotation = Quaternion.FromToRotation(hand.position - shoulder, target - shoulder) * upper.rotation;
        }

        /// <summary>Holds the cloth simulation still during the pose, and lets it go after.</summary>
        void Quiet(bool on)
        {
            if (on && _hushed == null)
            {
                _hushed = new List<MagicaCloth2.MagicaCloth>();
                foreach (var cloth in GetComponentsInChildren<MagicaCloth2.MagicaCloth>())
                    if (cloth.enabled) { cloth.enabled = false; _hushed.Add(cloth); }
            }
            else if (!on && _hushed != null)
            {
                // A cloth may have been destroyed while held.
                foreach (var cloth in _hushed) if (cloth != null) cloth.enabled = true;
                _hushed = null;
            }
        }

        /// <summary>Small lights where the hands aim: red the belly centre, green the hands, yellow the belly's front.</summary>
        void Mark(bool on)
        {
            if (!on)
            {
                if (_marks != null) foreach (var mark in _marks) if (mark != null) Destroy(mark);
                _marks = null;
                return;
            }
            // The order matches the positions set below: the centre, the left hand, the right
            // hand, then the front.
            if (_marks == null) _marks = new[] { Lamp(new Color(1f, 0f, 0f)), Lamp(new Color(0f, 1f, 0f)), Lamp(new Color(0f, 1f, 0f)), Lamp(new Color(1f, 1f, 0f)) };
            _marks[0].transform.position = CentreMark;
            _marks[1].transform.position = LeftMark;
            _marks[2].transform.position = RightMark;
            _marks[3].transform.position = _front;
        }

        static GameObject Lamp(Color colour)
        {
            var lamp = new GameObject("VH_StrokeMark");
            var light = lamp.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = colour;
            light.range = 0.15f;
            light.intensity = 4f;
            return lamp;
        }

        /// <summary>
        /// This releases the cloth and markers even when Tick stops being called.
        /// </summary>
        void OnDisable()
        {
            Quiet(false);
            Mark(false);
        }
    }
}
