using System;
using System.Collections.Generic;
using Vorehalla.Dev;
using UnityEngine;

namespace Vorehalla.Core
{
    // When someone is behind his back, he sits down on them. He crouches, holds the pose and
    // rises again. Prey that is still behind him at the bottom of the crouch gets swallowed.
    //
    // The pose is written onto the pelvis, the spine and the legs after the animation has
    // written every bone. The CharacterAnimEvent.CustomLateUpdate patch calls Tick once per frame for this. The legs are
    // folded with a two-bone solve that uses each bone's own length, and the bend follows the
    // side the animation already bows them to.
    internal sealed class EikthyrSit : MonoBehaviour, IPredatorAttack, IVoreShown
    {
        // How close the prey has to be behind him
        public static float Range = 4f;
        // How far round from dead ahead the prey still counts as behind him
        public static float RearAngle = 110f;
        // Further above or below him than this and it is not who is bothering him
        public static float MaxHeight = 2f;
        /// <summary>
        /// Phase lengths in seconds, then the Cooldown between sits, which counts from the end of a
        /// move.
        /// </summary>
        public static float Crouch = 0.45f;
        public static float Hold = 0.4f;
        public static float Rise = 0.8f;
        public static float Cooldown = 12f;
        // Room kept between the pelvis and the ground below it
        public static float Clearance = 0.5f;
        // How far the pelvis sinks at most
        public static float Sink = 1f;
        // How far the pelvis is tilted back, in degrees
        public static float PelvisDrop = 35f;
        /// <summary>
        /// Seconds after Finish during which After keeps dropping root motion and checking speed.
        /// </summary>
        public static float Watch = 1.5f;
        // Faster than this after the sit, and he is put back where he sat
        public static float Fling = 20f;
        public static bool Enabled = true;

        /// <summary>
        /// Idle goes to Sitting, then Holding, then Rising, then back to Idle. Only Advance and
        /// Finish change the phase.
        /// </summary>
        private enum Phase { Idle, Sitting, Holding, Rising }
        private Phase _phase = Phase.Idle;
        private float _timer;
        private float _wait;
        /// <summary>
        /// Set from the start when only showing, so Land never takes anything in a show.
        /// </summary>
        private bool _took;
        // Showing only: the same pose with the same timing, taking nothing
        private bool _showing;
        // A borrowed move: only the pose. The AI, the foot IK and the body are left alone.
        private bool _mirror;

        private Character _self;
        private ZNetView _nview;
        private BaseAI _ai;
        private EikthyrStomach _stomach;
        private CharacterAnimEvent _anim;
        private Rigidbody _body;
        /// <summary>
        /// Recorded in Launch and put back in Finish, and only when not mirroring.
        /// </summary>
        private bool _aiWas, _ikWas, _kinematicWas;
        // Where he stands when it starts. The sit is on the spot.
        private Vector3 _stood;
        // How far he has been moved off that spot
        private float _drift;
        // After Finish, for a little while longer: whatever is going fast may carry on
        private float _watching;

        // One leg: thigh, calf and foot tip, with the pose recorded before the fold
        private sealed class Leg
        {
            public Transform Thigh, Calf, Tip;
            public Vector3 Pole, Plant;
            public Quaternion ThighRest, CalfRest;
        }
        /// <summary>
        /// Empty rather than null, so loops run without a null check when no legs were found.
        /// </summary>
        private Leg[] _legs = Array.Empty<Leg>();

        private Transform _pelvis;
        // The pelvis's direct child whose name says spine
        private Transform _spine;
        private Quaternion _pelvisRest, _spineRest;
        private Vector3 _pelvisRestPos, _spineRestPos;
        private float _sink;

        public bool Busy => _phase != Phase.Idle;
        /// <summary>
        /// Only the owner of the network object starts a sit and takes prey.
        /// </summary>
        private bool Owner => _nview != null && _nview.IsValid() && _nview.IsOwner();

        private void Awake()
        {
            _self = GetComponent<Character>();
            _nview = GetComponent<ZNetView>();
            _ai = GetComponent<BaseAI>();
            _stomach = GetComponent<EikthyrStomach>();
            _anim = GetComponentInChildren<CharacterAnimEvent>(true);
            _body = GetComponent<Rigidbody>();
            Transform[] bones = GetComponentsInChildren<Transform>(true);

            // Tries the exact name "Pelvis" first, then any name containing "pelvis", then any
            // containing "hips".
            _pelvis = Bone(bones, "Pelvis") ?? BoneLike(bones, "pelvis") ?? BoneLike(bones, "hips");
            if (_pelvis == null)
            {
                VorehallaPlugin.Log.LogWarning("Eikthyr, sit: pelvis not found — nothing to sit with.");
                // With no pelvis, _legs stays empty. Allowed then gives no sink, and the pose
                // writes nothing.
                return;
            }
            foreach (Transform c in _pelvis)
            {
                if (c.name.IndexOf("spine", StringComparison.OrdinalIgnoreCase) < 0) continue;
                _spine = c;
                break;
            }

            _legs = FindLegs();
            VorehallaPlugin.Log.LogInfo($"Eikthyr, sit: pelvis '{_pelvis.name}', front joint '{(_spine != null ? _spine.name : "none")}', " +
                $"legs — {(_legs.Length == 0 ? "not found" : string.Join("; ", Array.ConvertAll(_legs, leg => $"{leg.Thigh.name}/{leg.Calf.name}/{leg.Tip.name}")))}");
        }

        // The thigh/calf/tip chains among the pelvis's children. The spine and the tail are
        // skipped.
        private Leg[] FindLegs()
        {
            List<Leg> legs = new List<Leg>();
            foreach (Transform root in _pelvis)
            {
                if (root == _spine) continue;
                if (root.name.IndexOf("tail", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                if (root.name.IndexOf("spine", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                // Thigh is a direct child of the pelvis, calf is its first child, and tip is the
                // deepest first child. Chains shorter than three bones are skipped.
                if (root.childCount == 0) continue;
                Transform calf = root.GetChild(0);
                Transform tip = calf;
                while (tip.childCount > 0) tip = tip.GetChild(0);
                if (tip == calf) continue;
                legs.Add(new Leg { Thigh = root, Calf = calf, Tip = tip });
            }
            return legs.ToArray();
        }

        private void Update()
        {
            if (!Owner || _self == null || _self.IsDead()) return;
            if (_wait > 0f) _wait -= Time.deltaTime;
            if (_phase != Phase.Idle) return;
            // Starts on anyone behind him. Whether someone is swallowed is decided again at the
            // bottom of the crouch.
            if (Enabled && _wait <= 0f && Behind(out _)) Begin();
        }

        private void Advance(float dt)
        {
            _timer += dt;
            switch (_phase)
            {
                case Phase.Sitting:
                    // The timer restarts at zero on each phase change, so any overshoot past a
                    // phase's length is dropped.
                    if (_timer < Crouch) break;
                    Land();
                    _phase = Phase.Holding;
                    _timer = 0f;
                    break;
                case Phase.Holding:
                    if (_timer < Hold) break;
                    _phase = Phase.Rising;
                    _timer = 0f;
                    break;
                case Phase.Rising:
                    if (_timer < Rise) break;
                    Finish();
                    break;
            }
        }

        private bool Behind(out Character prey)
        {
            prey = null;
            float best = float.MaxValue;
            foreach (Character ch in Character.GetAllCharacters())
            {
                // Only living players count. Hidden players and players already inside a stomach
                // room are skipped.
                if (ch == null || !ch.IsPlayer() || ch.IsDead()) continue;
                if (Unseen.Is(ch)) continue;
                if (VoreStomachRoom.Swallowed(ch.transform.position)) continue;
                Vector3 to = ch.transform.position - transform.position;
                // Height is checked before flattening, so Range is a horizontal distance.
                if (Mathf.Abs(to.y) > MaxHeight) continue;
                to.y = 0f;
                float dist = to.magnitude;
                if (dist > Range || dist < 0.01f) continue;
                // The angle runs 0..180 from his facing. With RearAngle 110, only the 140° arc
                // behind him counts, 70° each side of straight back.
                if (Vector3.Angle(transform.forward, to) < RearAngle) continue; // not behind him
                // The nearest qualifying player wins.
                if (dist >= best) continue;
                best = dist;
                prey = ch;
            }
            return prey != null;
        }

        private void Begin()
        {
            Launch(showing: false);
            // The cue lets other clients play the same pose through Show(cue, prey).
            GetComponent<VoreSync>()?.Say(VoreCue.EikthyrSit);
            VorehallaPlugin.Log.LogInfo("Eikthyr: someone stepped behind — sitting down.");
        }

        // Takes nothing, decides nothing: runs the same pose with the same timing
        public void Show() => Launch(showing: true);
        public bool Knows(VoreCue cue) => cue == VoreCue.EikthyrSit;
        public void Show(VoreCue cue, Character prey)
        {
            if (cue != VoreCue.EikthyrSit) return;
            Launch(showing: true, mirror: true);
        }

        private void Launch(bool showing, bool mirror = false)
        {
            // The rest pose is recorded before anything is written, and the sink is measured from
            // it.
            Remember();
            _sink = Allowed();
            _phase = Phase.Sitting;
            _timer = 0f;
            _took = showing;
            _showing = showing;
            _mirror = mirror;
            _stood = transform.position;
            _drift = 0f;
            // A mirrored move only poses. AI, foot IK and the body are left as they are, and
            // Finish leaves them alone too.
            if (_ai != null && !mirror)
            {
                _aiWas = _ai.enabled;
                _ai.StopMoving();
                _ai.enabled = false;
            }
            // The foot planting IK off for the move's duration
            if (_anim != null && !mirror)
            {
                _ikWas = _anim.m_footIK;
                _anim.m_footIK = false;
            }
            if (!mirror) Still();
        }

        // There is no moving while he sits: the root motion is dropped and the body is made
        // kinematic
        private void Still()
        {
            if (_self != null) _self.m_rootMotion = Vector3.zero;
            if (_body == null) return;
            _kinematicWas = _body.isKinematic;
            // Velocities can only be cleared on a non-kinematic body, so this happens before it is
            // made kinematic.
            if (!_body.isKinematic)
            {
                _body.linearVelocity = Vector3.zero;
                _body.angularVelocity = Vector3.zero;
            }
            _body.isKinematic = true;
        }

        // After the move: the root motion stays dropped for a while, and if he is going too fast
        // he is put back where he sat
        private void After(float dt)
        {
            if (_watching <= 0f) return;
            _watching -= dt;
            if (_self != null) _self.m_rootMotion = Vector3.zero;
            // No body, or a kinematic one, cannot be flung, so there is nothing to check.
            if (_body == null || _body.isKinematic) return;
            float speed = _body.linearVelocity.magnitude;
            float dist = Vector3.Distance(transform.position, _stood);
            if (speed < Fling) return;
            VorehallaPlugin.Log.LogWarning($"Eikthyr: after sitting, speed {speed:0.#} m/s over the limit {Fling:0.#}, " +
                $"flung {dist:0.#} m — cancelling and resetting.");
            // Transform and rigidbody are both reset, so they agree on where he stands.
            _body.linearVelocity = Vector3.zero;
            _body.angularVelocity = Vector3.zero;
            transform.position = _stood;
            _body.position = _stood;
        }

        // How far the body can sink: the configured sink, cut down if the ground is closer than
        // that
        private float Allowed()
        {
            // With no legs to fold there is no sink, because nothing could bend to meet the
            // lowered pelvis.
            if (_legs.Length == 0 || _pelvis == null) return 0f;
            float want = Sink;
            float ground;
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(_pelvis.position, out ground, 1000))
            {
                // Pelvis 1.8 m above ground with Clearance 0.5 gives fit 1.3, so the full Sink of
                // 1 is used. At 1.2 m the sink is 0.7, and below the clearance it is 0.
                float fit = _pelvis.position.y - ground - Clearance;
                want = Mathf.Min(want, Mathf.Max(0f, fit));
            }
            return want;
        }

        // At the bottom of the crouch, whoever is behind him goes in
        private void Land()
        {
            // Runs once per move, at the change from Sitting to Holding. Prey is searched again
            // here, so someone who stepped away is not taken.
            if (_took || _showing || _stomach == null) return;
            if (!Behind(out Character prey)) return;
            _took = _stomach.Take(prey, EikthyrStomach.SitMove);
            if (_took) VorehallaPlugin.Log.LogInfo("Eikthyr: sat down — prey inside.");
        }

        private void Finish()
        {
            _phase = Phase.Idle;
            _timer = 0f;
            _wait = Cooldown;
            _showing = false;
            // The bones go back first, then AI, IK and body are restored.
            Restore();
            if (!_mirror)
            {
                if (_anim != null) _anim.m_footIK = _ikWas;
                if (_self != null) _self.m_rootMotion = Vector3.zero;
                if (_body != null)
                {
                    _body.isKinematic = _kinematicWas;
                    _body.linearVelocity = Vector3.zero;
                    _body.angularVelocity = Vector3.zero;
                }
                if (_ai != null)
                {
                    _ai.enabled = _aiWas;
                    _ai.StopMoving();
                }
            }
            // Cleared only after the branch above has used it.
            _mirror = false;
            // The watch starts after every move, mirrored ones included.
            _watching = Watch;
            if (_drift > 0.5f)
                VorehallaPlugin.Log.LogWarning($"Eikthyr: dragged {_drift:0.#} m during the sit — held in place by force.");
        }

        private void OnDisable()
        {
            // Ends a move still playing, so AI, foot IK and a kinematic body are not left switched
            // off.
            if (_phase != Phase.Idle) Finish();
        }

        // Every transform written goes back to where it was recorded
        private void Restore()
        {
            if (_pelvis != null)
            {
                _pelvis.localPosition = _pelvisRestPos;
                _pelvis.localRotation = _pelvisRest;
            }
            if (_spine != null)
            {
                _spine.localPosition = _spineRestPos;
                _spine.localRotation = _spineRest;
            }
            foreach (Leg leg in _legs)
            {
                if (leg.Thigh != null) leg.Thigh.localRotation = leg.ThighRest;
                if (leg.Calf != null) leg.Calf.localRotation = leg.CalfRest;
            }
        }

        // From the CharacterAnimEvent.CustomLateUpdate patch, once per frame, after the animation
        public void Tick()
        {
            // A move still playing when he dies is ended
            if (_phase != Phase.Idle && _self != null && _self.IsDead()) { Finish(); return; }

            // After runs every frame, idle or not, so the watch continues past Finish.
            After(Time.deltaTime);
            // While idle, the rest pose is re-recorded each frame from what the animation wrote.
            if (_phase == Phase.Idle) { Remember(); return; }

            Advance(Time.deltaTime);
            // Advance may have just finished the move. Restore has run, so nothing more is written
            // this frame.
            if (_phase == Phase.Idle) return;

            Pin();
            if (_self != null) _self.m_rootMotion = Vector3.zero;
            float part = Part(out float weight);
            Vector3 right = transform.right;
            Vector3 down = -transform.up;
            // Positions are reset every frame because the pose is computed from rest values and
            // must not build up.
            if (_pelvis != null) _pelvis.localPosition = _pelvisRestPos;
            if (_spine != null) _spine.localPosition = _spineRestPos;
            // The spine is held at its recorded joint when it exists
            bool joined = _spine != null && _pelvis != null;
            Quaternion pelvisBasis = BonePose.Basis(_pelvis, _pelvisRest);
            Vector3 anchor = _pelvis != null && _pelvis.parent != null
                ? _pelvis.parent.TransformPoint(_pelvisRestPos) : _pelvisRestPos;
            // The spine's rest joint in world space. The pelvis turns about it, and the spine is
            // put back there afterwards.
            Vector3 joint = joined ? anchor + pelvisBasis * _spineRestPos : Vector3.zero;
            Quaternion reach = joined ? pelvisBasis * _spineRest : Quaternion.identity;
            Drop(right, down, part, weight, joint, joined);
            foreach (Leg leg in _legs) Fold(leg, weight);
            if (!joined) return;
            // Set last because moving the pelvis also carries the spine, its child.
            _spine.position = joint;
            _spine.rotation = reach;
        }

        // Put back where he was when it started, and the body told the same
        private void Pin()
        {
            if (_mirror) return;
            Vector3 off = transform.position - _stood;
            // Moves under about 1 cm are ignored. Larger ones raise the logged drift and are
            // undone.
            if (off.sqrMagnitude < 0.0001f) return;
            _drift = Mathf.Max(_drift, off.magnitude);
            transform.position = _stood;
            if (_body == null) return;
            _body.position = _stood;
            if (!_body.isKinematic) _body.linearVelocity = Vector3.zero;
        }

        // The pelvis tilted back about his own right axis and sunk along his own down axis,
        // around the spine joint when there is one. Full weight is written exactly, less is
        // blended with what the animation wrote.
        private void Drop(Vector3 axis, Vector3 down, float part, float weight, Vector3 joint, bool around)
        {
            if (_pelvis == null || weight <= 0.001f) return;
            // PelvisDrop 35 at part 0.5 tilts the pelvis by 17.5°.
            Quaternion turn = Quaternion.AngleAxis(PelvisDrop * part, axis);
            Quaternion current = BonePose.Basis(_pelvis, _pelvisRest);
            Vector3 anchor = _pelvis.parent != null ? _pelvis.parent.TransformPoint(_pelvisRestPos) : _pelvisRestPos;
            Quaternion bent = turn * current;
            // The anchor is swung about the joint, then sunk by _sink × part. A sink of 1 at part
            // 0.25 lowers it 0.25 m.
            Vector3 level = (around ? joint + turn * (anchor - joint) : anchor) + down * (_sink * part);
            _pelvis.rotation = weight >= 0.999f ? bent : Quaternion.Slerp(_pelvis.rotation, bent, weight);
            _pelvis.position = weight >= 0.999f ? level : Vector3.Lerp(_pelvis.position, level, weight);
        }

        // How far through the move, 0..1 by phase, and how much weight the pose has
        private float Part(out float weight)
        {
            switch (_phase)
            {
                case Phase.Sitting:
                    // The 0.01 floor prevents dividing by zero when Crouch is 0. Halfway through a
                    // 0.45 s crouch, down is 0.5 and part is 0.25.
                    float down = Mathf.Clamp01(_timer / Mathf.Max(0.01f, Crouch));
                    weight = 1f;
                    return down * down;  // sinking fastest near the end, not at a constant rate
                case Phase.Holding:
                    weight = 1f;
                    return 1f;
                default:
                    // Weight and part fall together from 1 to 0, so the pose blends back into the
                    // animation. Halfway through Rise, both are 0.5.
                    float up = 1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(_timer / Mathf.Max(0.01f, Rise)));
                    weight = up;
                    return up;
            }
        }

        // The rest pose, where each foot is, and the side each knee bows to
        private void Remember()
        {
            if (_pelvis != null)
            {
                _pelvisRest = _pelvis.localRotation;
                _pelvisRestPos = _pelvis.localPosition;
            }
            if (_spine != null)
            {
                _spineRest = _spine.localRotation;
                _spineRestPos = _spine.localPosition;
            }
            foreach (Leg leg in _legs)
            {
                leg.ThighRest = leg.Thigh.localRotation;
                leg.CalfRest = leg.Calf.localRotation;
                Vector3 joint = leg.Thigh.position;
                Vector3 knee = leg.Calf.position;
                Vector3 plant = leg.Tip.position;
                leg.Plant = plant;
                // The bend the animation already has, in his own terms so turning round costs
                // nothing
                Vector3 along = plant - joint;
                Vector3 was = knee - joint;
                // The knee's offset square to the hip-to-foot line is the side the leg bends to.
                // For a straight leg the raw offset is kept.
                Vector3 aside = along.sqrMagnitude > 1e-6f ? Vector3.ProjectOnPlane(was, along.normalized) : was;
                // Stored in his own frame. Forward is used when the offset is zero.
                leg.Pole = aside.sqrMagnitude > 1e-6f ? transform.InverseTransformDirection(aside.normalized) : Vector3.forward;
            }
        }

        // A two-bone solve off the leg's own lengths, aimed at where the foot was planted, bending
        // to the side recorded from the animation
        private void Fold(Leg leg, float weight)
        {
            if (leg.Thigh == null || leg.Calf == null || leg.Tip == null) return;
            if (weight <= 0.001f) return;
            float upper = Vector3.Distance(leg.Thigh.position, leg.Calf.position);
            float lower = Vector3.Distance(leg.Calf.position, leg.Tip.position);
            // A zero-length bone gives no direction to aim.
            if (upper < 0.001f || lower < 0.001f) return;
            Vector3 hip = leg.Thigh.position;
            Vector3 along = leg.Plant - hip;
            float reach = along.magnitude;
            if (reach < 0.0001f) return;  // nothing to aim at — leave the foot where it is
            Vector3 want = along / reach;
            // The reach, capped so the knee can always open back out
            float span = Mathf.Clamp(reach, Mathf.Abs(upper - lower) + 0.01f, upper + lower - 0.01f);
            // The bend at the hip, by the law of cosines
            float cos = Mathf.Clamp((upper * upper + span * span - lower * lower) / (2f * upper * span), -1f, 1f);
            // Upper 1, lower 1 and span 1.2 give cos 0.6, which is about 53.1° at the hip.
            float gap = Mathf.Acos(cos) * Mathf.Rad2Deg;
            Vector3 bow = transform.TransformDirection(leg.Pole);
            Vector3 toSide = Vector3.Cross(along / reach, bow);
            // When the bend side runs along the leg, his right axis is used as the turning axis.
            if (toSide.sqrMagnitude < 1e-6f) toSide = transform.right;
            Vector3 path = Quaternion.AngleAxis(gap, toSide.normalized) * (along / reach);
            Vector3 knee = hip + path * upper;
            // The foot sits at span along the line to the plant, so a plant out of reach is fallen
            // short of.
            Vector3 foot = hip + want * span;
            // The thigh goes first: turning it moves the calf and tip, and the calf's aim reads
            // those new positions.
            Aim(leg.Thigh, leg.Calf.position, knee, weight);
            Aim(leg.Calf, leg.Tip.position, foot, weight);
        }

        // Turns a whole bone (and its children) so that it runs where wanted; weight decides how
        // much of that
        private static void Aim(Transform bone, Vector3 now, Vector3 wanted, float weight)
        {
            Vector3 currentDir = now - bone.position;
            Vector3 wantedDir = wanted - bone.position;
            // A direction of near-zero length has no turn to compute, so the bone is left alone.
            if (currentDir.sqrMagnitude < 1e-6f || wantedDir.sqrMagnitude < 1e-6f) return;
            // The world-space turn is applied on top of the bone's current rotation.
            Quaternion turned = Quaternion.FromToRotation(currentDir, wantedDir) * bone.rotation;
            bone.rotation = weight >= 0.999f ? turned : Quaternion.Slerp(bone.rotation, turned, weight);
        }

        private static Transform Bone(Transform[] bones, string name)
        {
            // Exact, case-sensitive match on the name.
            foreach (Transform tr in bones) if (tr.name == name) return tr;
            return null;
        }

        // The first bone whose name holds the part, in any case
        private static Transform BoneLike(Transform[] bones, string part)
        {
            foreach (Transform tr in bones) if (tr.name.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0) return tr;
            return null;
        }
    }
}
