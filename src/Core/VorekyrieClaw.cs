using System.Collections.Generic;
using UnityEngine;

namespace Vorehalla.Core
{
    /// <summary>
    /// The Vorekyrie's claw attack: it takes aim at a prey, holds still for a
    /// moment, flies to a point out to the side of and above it, then strikes
    /// once with each leg, one after the other.
    ///
    /// The legs run l_leg0..2 / r_leg0..2, 0 out at the body and 2 at the
    /// paw, and the whole chain is curled.
    ///
    /// The pose is applied on top of the rotation the bones already hold.
    /// </summary>
    internal sealed class VorekyrieClaw : MonoBehaviour, IPredatorAttack, IVoreShown
    {
        /// <summary>True while the Vorekyrie's own strike is landing.</summary>
        public static bool Dealing = false;

        /// <summary>How far each bone coils, indexed from body to paw.</summary>
        public static float[] CurlAngles = new float[]{
            -60f,
             60f,
            -60f,
        };

        /// <summary>How far past rest each bone swings through on the strike,
        /// as a share of its coil, indexed like CurlAngles.</summary>
        public static float[] StrikeShares = new float[]{
            1.3f,
            1.3f,
            0f,
        };

        /// <summary>How long the swing through from the coil takes.</summary>
        public static float Snap = 0.18f;

        /// <summary>How sharply the leg comes through. 1 reads as a drag off the
        /// coil.</summary>
        public static float SnapEase = 4f;
        /// <summary>How long the leg takes to relax back to rest, after impact.</summary>
        public static float Hold = 0.35f;

        /// <summary>Where bone <paramref name="bone"/> sits on its own stroke
        /// after <paramref name="start"/> — coiling back, swinging through,
        /// and relaxing to rest — or 0 outside it.</summary>
        private float Angle(float start, int bone)
        {
            // Time since this leg's stroke began. Before its start it returns 0, so Paw leaves the
            // bone alone; that is how the right leg waits out Offset.
            float t = _swipe - start;
            if (t <= 0f) return 0f;
            float coil = Coil(bone);

            if (t < Curl) {
                // Max(0.01) keeps a zero Curl from dividing by zero.
                float q = t / Mathf.Max(0.01f, Curl);
                // Ease-out cubic: fast off rest, settling into the coil. At half of Curl it is
                // already at 87.5% of the coil.
                return coil * (1f - Mathf.Pow(1f - q, 3f));
            }

            // Past rest by Share of the coil, on the far side. Bone 0 with the defaults: -(-60) ×
            // 1.3 = 78°, so it swings from -60° to +78°. Bone 2 has share 0 and only returns to
            // rest.
            float through = -coil * Share(bone);
            float u = (t - Curl) / Mathf.Max(0.01f, Snap);
            // Ease-in power: with SnapEase 4, half the snap covers only 1/16 of the swing, then it
            // whips through. Values below 1 are held at 1, which is linear.
            if (u < 1f) return Mathf.Lerp(coil, through, Mathf.Pow(u, Mathf.Max(1f, SnapEase)));

            float w = (t - Curl - Snap) / Mathf.Max(0.01f, Hold);
            // A linear relax back to rest. Exactly 0 once done, so Paw skips the bone from then
            // on.
            return w >= 1f ? 0f : Mathf.Lerp(through, 0f, w);
        }

        private static float Coil(int bone)
        {
            // A null array or an index past its end gives 0 coil. That makes the whole stroke 0
            // for that bone, and it stays still.
            return CurlAngles == null || bone < 0 || bone >= CurlAngles.Length ? 0f : CurlAngles[bone];
        }

        private static float Share(int bone)
        {
            return StrikeShares == null || bone < 0 || bone >= StrikeShares.Length ? 0f : StrikeShares[bone];
        }

        /// <summary>Lets a prey it gave up on be taken again straight away.</summary>
        public void Forgive(Character who)
        {
            // A no-op for anyone but the one it last gave up on.
            if (who != null && who == _spurned) _spurnedUntil = 0f;
        }

        /// <summary>
        /// Without a valid network view it counts as its own owner.
        /// </summary>
        private bool Mine { get { return _nview == null || !_nview.IsValid() || _nview.IsOwner(); } }
        /// <summary>True from the moment it takes aim until the claws are back
        /// at rest.</summary>
        public bool Busy { get { return Mine ? _phase != Phase.Idle : (_sync != null && _sync.Has(VoreState.Stalking)); } }
        /// <summary>
        /// The posture reads this to decide when to poise.
        /// </summary>
        public bool Stalking { get { return Busy; } }

        public bool Knows(VoreCue cue) { return cue == VoreCue.KyrieClaw; }

        /// <summary>Shows the claws and nothing else — this creature stays where it
        /// is and nothing is hurt.</summary>
        public void Show(VoreCue cue, Character prey)
        {
            // Runs on clients that got the cue. Update does nothing here for non-owners, so
            // _showing hands the stroke's clock to Tick.
            if (!_ready || cue != VoreCue.KyrieClaw) return;
            _prey = prey;
            _harmless = true;
            _showing = true;
            if (_posture != null && prey != null) _posture.Watch = prey.transform;
            _phase = Phase.Swipe;
            _swipe = 0f;
            _leftDone = _rightDone = false;
        }

        /// <summary>Who the claws are on right now — null unless this creature has
        /// hold of them (<seealso cref="Busy"/>).</summary>
        public Character Target { get { return Busy ? _prey : null; } }
        /// <summary>
        /// These are computed once, when the class is first used, so a later change to the scale
        /// does not reach them.
        /// </summary>
        public static float Range = 4.5f * Dev.Vorekyrie.Scale;          // within this of the prey and it strikes
        public static float ApproachSpeed = 3.5f * Dev.Vorekyrie.Scale;
        public static float Wait = 3f;    // pause before starting down
        public static float Stall = 7f;   // give up if not there within this long

        /// <summary>How high above the prey's centre it hangs while the claws
        /// reach.</summary>
        public static float Hover = 2.2f * Dev.Vorekyrie.Scale;

        /// <summary>How far out to the side of the prey it aims.</summary>
        public static float Stand = 3f * Dev.Vorekyrie.Scale;
        public static float Descend = 0.75f * Dev.Vorekyrie.Scale;   // within this of the hover level and the claws reach
        public static float DamageMin = 25f;
        public static float DamageMax = 40f;

        /// <summary>How far apart the two legs start.</summary>
        public static float Offset = 0.5f;

        /// <summary>How long each leg coils back before it comes through.</summary>
        public static float Curl = 1f;

        /// <summary>How long a prey it gave up on is left alone.</summary>
        public static float SpurnFor = 12f;
        /// <summary>
        /// Idle → Ready (Wait) → Approach → Swipe → Idle. Show and Rehearse go straight to Swipe.
        /// </summary>
        private enum Phase { Idle, Ready, Approach, Swipe }
        private Character _self;
        private ZNetView _nview;
        private BaseAI _ai;
        private Rigidbody _body;
        private VorekyriePosture _posture;
        private bool _ready;

        // Claw attack -----------------------------------------------------
        private readonly List<Transform> _left = new List<Transform>();
        private readonly List<Transform> _right = new List<Transform>();
        private Phase _phase = Phase.Idle;
        private Vector3 _bearing = Vector3.forward;
        private Character _spurned;
        /// <summary>Until when the one it backed off from is left alone: see
        /// <seealso cref="SpurnFor"/> and <seealso cref="Forgive"/>.</summary>
        private float _spurnedUntil;

        /// <summary>Leg bone names by side, 0 out at the body to 2 at the
        /// paw.</summary>
        private static readonly string[] LeftLeg = new[]{
            "l_leg0", "l_leg1", "l_leg2",
        };
        private static readonly string[] RightLeg = new[]{
            "r_leg0", "r_leg1", "r_leg2",
        };
        private Character _prey;
        private float _timer;
        private float _swipe;
        private float _closest;
        private float _stalled;
        private bool _leftDone;
        private bool _rightDone;
        private bool _harmless;   // showing only — see Rehearse
        private bool _aiWas;
        private bool _kinematicWas;   // so letting go restores the rigidbody rather than assuming how it found it
        private VoreSync _sync;
        private bool _showing;        // true while Show() has the claws out on their own
        private void Start()
        {
            _self = GetComponent<Character>();
            _nview = GetComponent<ZNetView>();
            _ai = GetComponent<BaseAI>();
            _body = GetComponent<Rigidbody>();
            _posture = GetComponent<VorekyriePosture>();
            _sync = GetComponent<VoreSync>();

            Transform look = transform.Find("VorekyrieLook");
            if (look == null) return;
            Dictionary<string, Transform> bones = new Dictionary<string, Transform>();
            // The first transform found with a name wins; later duplicates are ignored.
            foreach (Transform t in look.GetComponentsInChildren<Transform>(true))
                if (bones.ContainsKey(t.name)) continue; else bones[t.name] = t;
            Collect(bones, LeftLeg, _left);
            Collect(bones, RightLeg, _right);
            // One leg is enough. A missing bone is simply left out, so the ones after it move down
            // a slot and take that slot's CurlAngles and StrikeShares.
            _ready = _left.Count > 0 || _right.Count > 0;
            VorehallaPlugin.Log.LogInfo(_ready
                ? $"Vorekyrie: claws ready, bones {_left.Count}+{_right.Count}."
                : "Vorekyrie: leg bones not found, claw attack will not work.");
        }
        private static void Collect(Dictionary<string, Transform> bones, string[] names, List<Transform> into)
        {
            foreach (string n in names)
                if (bones.TryGetValue(n, out Transform t)) into.Add(t);
        }
        public bool Begin(Character prey)
        {
            // Not while stunned.
            if (VoreParry.Stunned(_self)) return false;
            // The Busy check keeps a second Begin from overwriting a running attack.
            if (!_ready || Busy || prey == null) return false;
            // Not the one it just gave up on, until SpurnFor has passed.
            if (prey == _spurned && Time.time < _spurnedUntil) return false;
            _prey = prey;
            _timer = 0f;
            _stalled = 0f;
            // MaxValue so the first measured gap always replaces it.
            _closest = float.MaxValue;
            _harmless = false;

            // The AI is switched off while the attack moves the transform itself. Release hands
            // back whatever enabled state it had.
            if (_ai != null) { _aiWas = _ai.enabled; _ai.enabled = false; }
            // Kinematic while taken, so physics does not fight the direct moves in Approach.
            Grip(true);
            if (_posture != null)
            {
                _posture.Watch = prey.transform;
                _posture.Square = true;
            }
            _phase = Phase.Ready;
            VorehallaPlugin.Trace("[valkyrie] took aim at " + prey.name + ", waiting");
            return true;
        }

        /// <summary>Shows the claws against <paramref name="prey"/>, harmless, and
        /// tells the other clients to show them too.</summary>
        public bool Rehearse(Character prey)
        {
            if (!_ready) return false;
            if (_phase != Phase.Idle && !_harmless) return false;   // a real attack, swipe and all, is not cut into
            _prey = prey;
            _harmless = true;
            // Only recorded, not changed. Finish → Release then puts back exactly what was there.
            if (_ai != null) _aiWas = _ai.enabled;
            if (_body != null) _kinematicWas = _body.isKinematic;
            if (_posture != null && prey != null) _posture.Watch = prey.transform;
            _phase = Phase.Swipe;
            _swipe = 0f;
            _leftDone = _rightDone = false;
            // The other clients answer this with Show.
            _sync?.Say(VoreCue.KyrieClaw, prey);
            return true;
        }
        private void Update()
        {
            // Kept in step every frame. Non-owners read it through Busy.
            if (_sync != null) _sync.Raise(VoreState.Stalking, _phase != Phase.Idle);
            if (_phase == Phase.Idle) return;
            // Only the owner runs the attack.
            if (_nview == null || !_nview.IsValid() || !_nview.IsOwner()) return;
            // Either side dying ends the attack and hands back the AI and the rigidbody.
            if (_self == null || _self.IsDead() || _prey == null || _prey.IsDead()) { Finish(); return; }
            switch (_phase)
            {
                case Phase.Ready:    Ready(Time.deltaTime); break;
                case Phase.Approach: Approach(Time.deltaTime); break;
                default:             Swipe(Time.deltaTime); break;
            }
        }

        /// <summary>Hands the AI and the rigidbody back if destroyed mid-attack.</summary>
        private void OnDestroy() { Release(); }
        /// <summary>Holds still for <see cref="Wait"/>, then starts towards the
        /// prey.</summary>
        private void Ready(float dt)
        {
            _timer += dt;
            if (_timer < Wait) return;
            _timer = 0f;
            _bearing = Bearing();   // out to the side it is on, measured while it is still there
            // The gap at the start of the run in, so the log has a real closest figure even if it
            // never closes.
            _closest = Toward();
            _stalled = 0f;
            _phase = Phase.Approach;
        }

        /// <summary>Straight towards where it hangs; strikes once it is close
        /// enough and level, gives up after <see cref="Stall"/>.</summary>
        private void Approach(float dt)
        {
            // Moves the transform directly at ApproachSpeed per second, scaled. The rigidbody is
            // kinematic, so nothing pulls against it.
            transform.position = Vector3.MoveTowards(transform.position, Goal(), ApproachSpeed * dt);
            float gap = Toward();
            // Both the sideways distance and the height have to agree before
            // anything lands.
            if (Flat() <= Range && Mathf.Abs(transform.position.y - Level()) <= Descend)
            {
                _phase = Phase.Swipe;
                _swipe = 0f;
                _leftDone = _rightDone = false;
                _sync?.Say(VoreCue.KyrieClaw, _prey);
            }
            else
            {
                // Tracked only for the log line.
                if (gap < _closest) _closest = gap;
                _stalled += dt;
                // Counts all the time spent in Approach, not time without progress.
                if (_stalled < Stall) return;
                VorehallaPlugin.Log.LogInfo($"Vorekyrie: didn't reach it in {Stall:0.#} s (closest {_closest:0.#} m) — " + "attack cancelled, target released.");
                Abandon();
            }
        }

        /// <summary>Runs one stroke: each leg strikes once it has come through,
        /// and the attack ends when the last leg has relaxed.</summary>
        private void Swipe(float dt)
        {
            _swipe += dt;
            // The left leg lands when its snap ends: with the defaults, 1 + 0.18 = 1.18 s. Each
            // flag makes a leg strike once.
            if (!_leftDone && _swipe >= Curl + Snap) { Strike(); _leftDone = true; }
            // The right leg lands Offset later: 1.68 s with the defaults.
            if (!_rightDone && _swipe >= Offset + Curl + Snap) { Strike(); _rightDone = true; }
            // The stroke ends at 0.5 + 1 + 0.18 + 0.35 = 2.03 s with the defaults.
            if (_swipe < Offset + Curl + Snap + Hold) return;
            Finish();
        }

        /// <summary>The height it hovers at: <see cref="Hover"/> above the prey's
        /// centre.</summary>
        private float Level()
        {
            // Without a prey it falls back to its own height.
            return _prey == null ? transform.position.y : _prey.GetCenterPoint().y + Hover;
        }
        /// <summary>How far the prey is, sideways only.</summary>
        private float Flat()
        {
            // MaxValue so the range test can never pass without a prey.
            if (_prey == null) return float.MaxValue;
            Vector3 span = _prey.GetCenterPoint() - transform.position;
            span.y = 0f;
            return span.magnitude;
        }
        /// <summary>Where it hangs on its run in: out to its own side of the prey,
        /// above it.</summary>
        private Vector3 Goal()
        {
            if (_prey == null) return transform.position;
            // The bearing is fixed in Ready, but the point follows the prey as it moves.
            return _prey.GetCenterPoint() + _bearing * Stand + Vector3.up * Hover;
        }

        /// <summary>How far from <see cref="Goal"/> it is, so it can be watched to
        /// close instead of being assumed to.</summary>
        private float Toward()
        {
            return _prey == null ? float.MaxValue : Vector3.Distance(transform.position, Goal());
        }

        /// <summary>Out to the side of the prey it is on, or its facing when it
        /// stands right over it.</summary>
        private Vector3 Bearing()
        {
            Vector3 span = _prey != null ? transform.position - _prey.GetCenterPoint() : transform.forward;
            span.y = 0f;
            // Closer than 0.1 m sideways, the offset gives no usable side, so its facing is used
            // instead.
            if (span.sqrMagnitude < 0.01f)
            {
                span = transform.forward;
                span.y = 0f;
            }
            // A facing that is straight up or down falls back to world forward.
            return span.sqrMagnitude < 0.0001f ? Vector3.forward : span.normalized;
        }
        private void Finish()
        {
            _phase = Phase.Idle;
            _prey = null;
            _swipe = 0f;
            // Clearing _showing stops Tick's clock from running on into the next stroke.
            _showing = false;
            Release();
        }

        /// <summary>Gives up on a prey it couldn't reach and leaves it alone for
        /// <see cref="SpurnFor"/>.</summary>
        private void Abandon()
        {
            Character refused = _prey;
            // Left alone until now + SpurnFor: 12 s with the defaults.
            if (refused != null) { _spurned = refused; _spurnedUntil = Time.time + SpurnFor; }
            // Finish runs first and its Release re-enables the AI. The target is cleared after
            // that.
            Finish();

            // The AI keeps its target on its own, so drop it here too.
            if (_ai is MonsterAI mai && mai.m_targetCreature == refused)
                mai.m_targetCreature = null;
        }
        private void Release()
        {
            if (_ai != null) _ai.enabled = _aiWas;
            if (_posture != null) _posture.Square = false;
            Grip(false);
        }
        private void Grip(bool taken)
        {
            if (_body == null) return;
            // Captured only when taking hold, so letting go restores this value.
            if (taken) _kinematicWas = _body.isKinematic;
            // Velocities are only cleared on a body that physics still drives.
            if (!_body.isKinematic)
            {
                _body.linearVelocity = Vector3.zero;
                _body.angularVelocity = Vector3.zero;
            }
            // Kinematic while taken; afterwards, whatever it was before.
            _body.isKinematic = taken || _kinematicWas;
        }
        private void Strike()
        {
            if (_harmless) return;   // shown only, nothing tried
            if (_prey == null || _prey.IsDead()) return;
            Vector3 span = _prey.GetCenterPoint() - transform.position;
            // The strike reaches 1.3 × Range, measured in 3D to the prey's centre, while the
            // trigger was sideways only. With the defaults that is 5.85 × scale.
            if (span.magnitude > Range * 1.3f) { VorehallaPlugin.Trace("[valkyrie] claws missed: prey escaped"); return; }
            Vector3 blow = span.normalized;
            // A parry is checked before any damage and replaces it entirely.
            if (VoreParry.Of(_prey, blow) == VoreParry.Guard.Parry)
            {
                VoreParry.Reward(_prey, _self, blow, _prey.GetCenterPoint());
                VorehallaPlugin.Trace("[valkyrie] claws parried");
                return;
            }
            Rake(_prey, _self, blow);
        }

        /// <summary>One claw blow at a random damage between
        /// <see cref="DamageMin"/> and <see cref="DamageMax"/>.</summary>
        public static void Rake(Character prey, Character attacker, Vector3 blow)
        {
            // A float draw between 25 and 40 with the defaults.
            Rake(prey, attacker, blow, UnityEngine.Random.Range(DamageMin, DamageMax));
        }

        /// <summary>One claw blow at a damage of its own; <see cref="Dealing"/> is
        /// raised while it lands.</summary>
        public static void Rake(Character prey, Character attacker, Vector3 blow, float damage)
        {
            if (prey == null) return;
            HitData hit = new HitData();
            // Slash only; no other damage type is set.
            hit.m_damage.m_slash = damage;
            hit.m_point = prey.GetCenterPoint();
            hit.m_dir = blow;
            hit.m_pushForce = 15f;
            hit.SetAttacker(attacker);
            hit.m_blockable = true;
            // Raised only around Damage, so anything reacting during that call can tell this blow
            // apart.
            Dealing = true;
            prey.Damage(hit);
            Dealing = false;
            VorehallaPlugin.Trace($"[valkyrie] claws: {hit.m_damage.m_slash:0.#} damage");
        }
        public void Tick()
        {
            // A shown stroke runs on its own clock here.
            if (_showing)
            {
                _swipe += Time.deltaTime;
                // Ends a shown stroke at the same 2.03 s as Swipe does on the owner.
                if (_swipe >= Offset + Curl + Snap + Hold) { _showing = false; _phase = Phase.Idle; _prey = null; _swipe = 0f; }
            }
            // The pose is applied only while the stroke runs.
            if (!_ready || _phase != Phase.Swipe) return;
            // Both legs swing about one axis, the body's right, taken once per frame.
            Vector3 right = transform.right;
            Paw(_left, 0f, right);
            // The right leg runs Offset seconds behind the left.
            Paw(_right, Offset, right);
        }

        /// <summary>Turns each bone of a leg by its angle on the stroke, about the
        /// body's right axis, on top of the rotation it already holds.</summary>
        private void Paw(List<Transform> paw, float start, Vector3 right)
        {
            for (int i = 0; i < paw.Count; i++)
            {
                float angle = Angle(start, i);
                if (Mathf.Abs(angle) < 0.01f) continue;   // outside its own stroke
                // Multiplying on the left turns the bone about a world-space axis, on top of its
                // current rotation.
                paw[i].rotation = Quaternion.AngleAxis(angle, right) * paw[i].rotation;
            }
        }
    }
}
