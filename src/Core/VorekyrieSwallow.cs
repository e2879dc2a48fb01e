using Vorehalla.Data;
using UnityEngine;

namespace Vorehalla.Core
{
    /// <summary>
    /// The valkyrie hunts with her whole body: she rises to a hover above her prey,
    /// winds up in mid air and drops onto it. A shield turns the drop aside;
    /// otherwise a creature is swallowed outright, and a player is handed over to
    /// her stomach.
    /// </summary>
    internal sealed class VorekyrieSwallow : MonoBehaviour, IPredatorAttack
    {
        /// <summary>Distance over the ground within which she notices prey.</summary>
        public static float TriggerRange = 16f;

        /// <summary>Wider range while already hunting, so she doesn't forget.</summary>
        public static float AlertRange = 40f;

        /// <summary>Seconds outside the alert range before she forgets her quarry.</summary>
        public static float ForgetDelay = 15f;

        /// <summary>Past this she forgets her quarry at once.</summary>
        public static float ForgetRange = 300f;

        /// <summary>Height above the ground where she hovers (metres).</summary>
        public static float HoverHeight = 1.5f * Vorehalla.Dev.Vorekyrie.Scale;

        /// <summary>Radius around the prey at which her body counts as touching it.</summary>
        public static float HitRadius = 2.2f * Vorehalla.Dev.Vorekyrie.Scale;

        /// <summary>Seconds between dives.</summary>
        public static float Cooldown = 6f;

        /// <summary>A longer wait after a catch.</summary>
        public static float CooldownAfterCatch = 20f;

        /// <summary>Chance to lunge right away, when something is close enough to drop onto.</summary>
        public static float LungeChance = 0.5f;

        /// <summary>Stamina the victim loses when the shield turns the pounce away.</summary>
        public static float GuardDamage = 20f;

        /// <summary>Rising into the dive pose.</summary>
        public static float TimeRise = 0.5f;

        /// <summary>Waiting in the air before the drop.</summary>
        public static float TimeWind = 1.6f;

        /// <summary>Slowing down the last instant, after the wind-up.</summary>
        public static float TimeAim = 0.35f;

        /// <summary>The drop itself.</summary>
        public static float TimeDive = 0.32f;

        /// <summary>Rising back to the hover after the drop.</summary>
        public static float TimeRecover = 0.7f;

        /// <summary>How much she bobs while winding up.</summary>
        public static float Sway = 0.12f;

        /// <summary>How far she pitches forward while diving.</summary>
        public static float DivePitch = 25f;

        /// <summary>Turns the pounce on or off.</summary>
        public static bool Enabled = true;

        /// <summary>
        /// Console switch: while idle she keeps turning into the dive pose toward the
        /// nearest prey in range instead of attacking.
        /// </summary>
        public static bool ShowDive;

        /// <summary>True while any valkyrie is mid pounce.</summary>
        public static bool AnyBusy;

        /// <summary>
        /// Whoever was just caught is forgiven for this long, so she doesn't come
        /// straight back for them.
        /// </summary>
        public static float ImmuneSeconds = 8f;
        /// <summary>
        /// Static, so one forgiveness window is shared by every valkyrie. Zero means none is
        /// running.
        /// </summary>
        private static float _immuneUntil;

        /// <summary>True while she is forgiving whatever she has been pouncing.</summary>
        public static bool Immune
        {
            get
            {
                // The time check comes first, so the stomach-room test runs only while forgiveness
                // is still pending. Reaching the room floor clears the window early.
                if (Time.time >= _immuneUntil) return false;
                // Once the local player stands inside the stomach room the forgiveness ends.
                if (Player.m_localPlayer is { } rescued && VoreStomachRoom.IsInside(rescued.transform.position) && rescued.IsOnGround())
                {
                    _immuneUntil = 0f;
                    return false;
                }
                return true;
            }
        }

        /// <summary>Forgives the caught prey for <see cref="ImmuneSeconds"/>.</summary>
        public static void Shield() { _immuneUntil = Time.time + Mathf.Max(0.5f, ImmuneSeconds); }

        /// <summary>
        /// Only ever extends the forgiveness, never shortens it: with 5 s left, Shield(2) keeps the
        /// 5 s, while Shield(9) moves the end to 9 s from now. Anything under 0.1 s is raised to
        /// 0.1 s.
        /// </summary>
        public static void Shield(float seconds) {
            _immuneUntil = Mathf.Max(_immuneUntil, Time.time + Mathf.Max(0.1f, seconds));
        }

        /// <summary>Speed during the drop, in metres per second.</summary>
        public float DiveSpeed { get; private set; }

        private enum Phase { Idle, Rise, Wind, Aim, Dive, Recover }

        // Who may act for a valkyrie is the owner, whoever the server is.
        private bool Mine => !_nview || !_nview.IsValid() || _nview.IsOwner();

        // State the owner has published, read by everyone else.
        private bool Told(VoreState bit) => _sync && _sync.Has(bit);

        /// <summary>Mid pounce.</summary>
        public bool Busy => Mine ? _phase != Phase.Idle : Told(VoreState.Aiming) || Told(VoreState.Diving);

        /// <summary>Posing before the drop.</summary>
        public bool Posing => Mine ? (_phase is Phase.Rise or Phase.Wind or Phase.Aim) : Told(VoreState.Aiming);

        /// <summary>Watching for prey.</summary>
        public bool Hunting {
            get => Mine ? _hunting : Told(VoreState.Hunting);
            private set => _hunting = value;
        }

        /// <summary>Falling onto the prey.</summary>
        public bool Diving => Mine ? _phase == Phase.Dive : Told(VoreState.Diving);

        private Character _self;
        private ZNetView _nview;
        private BaseAI _ai;
        private Rigidbody _body;
        private VorekyriePosture _posture;
        private PredatorStomach _stomach;
        private VorekyrieClaw _claw;
        private Phase _phase = Phase.Idle;
        private float _timer, _wait;
        private Character _prey, _quarry;
        private float _lost;
        private Vector3 _from;
        private Quaternion _fromRot;
        private Vector3 _hover;
        private Vector3 _strike;
        private bool _caught;
        private bool _aiWas, _kinematicWas;
        private Collider[] _colliders;
        private bool[] _collidersWere;
        private VoreSync _sync;
        private bool _hunting;
        private void Awake()
        {
            _self = GetComponent<Character>();
            _nview = GetComponent<ZNetView>();
            _ai = GetComponent<BaseAI>();
            _body = GetComponent<Rigidbody>();
            _posture = GetComponent<VorekyriePosture>();
            _stomach = GetComponent<PredatorStomach>();
            _claw = GetComponent<VorekyrieClaw>();
            _sync = GetComponent<VoreSync>();
        }

        // What the owner decided is published for everyone else.
        private void Publish()
        {
            if (!_sync) return;
            _sync.Raise(VoreState.Aiming, Posing);
            // Diving is raised for every busy phase after posing, so other clients see Recover as
            // diving too.
            _sync.Raise(VoreState.Diving, Busy && !Posing);
            _sync.Raise(VoreState.Hunting, _hunting);
        }

        private void Update()
        {
            // Handed over mid pounce: the new owner runs it, this copy lets go of what it took.
            if (_phase != Phase.Idle && !Mine) { Finish(); AnyBusy = false; }
            if (!_self || !_nview || !_nview.IsValid() || !_nview.IsOwner()) return;
            // Published every owner frame before anything else, so other clients read this state
            // through Busy, Posing, Hunting and Diving.
            Publish();
            if (_self.IsDead())
            {
                // Published again after going idle, so the dead state goes out in the same frame.
                Hunting = false; _phase = Phase.Idle; Publish();
                AnyBusy = false;
                Release();
                return;
            }

            if (_phase == Phase.Idle)
            {
                Notice();
                // Display: turn toward whoever is nearest instead of attacking.
                if (ShowDive) { Rehearse(); return; }
                _wait -= Time.deltaTime;
                // _wait keeps falling below zero while idle. Look runs on any frame once it has
                // run out and she is not stunned.
                if (_wait <= 0f && !VoreParry.Stunned(_self)) Look();
                return;
            }

            Advance(Time.deltaTime);
            // Static and shared: with several valkyries, whichever updates last in a frame decides
            // the value.
            AnyBusy = Busy;
        }

        private void OnDestroy() { Release(); }

        /// <summary>
        /// Something hit her: she takes the attacker as her target and may pounce
        /// at once.
        /// </summary>
        public void Provoked(Character attacker)
        {
            if (!Enabled || attacker == null || attacker == _self || attacker.IsDead()) return;
            // The whole seizure runs on the valkyrie's owner: a hit landing somewhere
            // else must not start a second one.
            if (!_nview || !_nview.IsValid() || !_nview.IsOwner()) return;
            // && binds tighter than ||: she refuses if she is busy or if the claw is busy.
            if (Busy || _claw != null && _claw.Busy) return;
            if (attacker.GetComponent<VorekyrieSwallow>() != null) return;
            if (VoreStomachRoom.Swallowed(attacker.transform.position)) return;
            if (!attacker.IsPlayer() && !PredatorStomach.Prey(attacker, out _)) return;

            _claw?.Forgive(attacker);
            // Zeroing the wait lets Look run on her next idle frame.
            _wait = 0f;
            if (_ai is MonsterAI m) m.m_targetCreature = attacker;
            VorehallaPlugin.Trace($"[valkyrie] hit by {attacker.name} — taking them as target");
        }

        // ---------------------------------------------------------------- aggro

        private void Look()
        {
            if (!Enabled) return;
            if (_claw != null && _claw.Busy) return; // already mid lunge

            Character prey = Nearest(TriggerRange);
            if (prey == null) return;

            // Without a claw she dives only on a passing roll. A failed roll waits a full
            // Cooldown.
            if (_claw == null && Random.value >= LungeChance) { _wait = Cooldown; return; }

            if (prey.IsPlayer())
            {
                // Player: lunge first, dive second.
                if (_claw != null && Random.value >= LungeChance && _claw.Begin(prey)) _wait = Cooldown;
                else Begin(prey);
            }
            else
            {
                // Creature: dive first if edible, lunge only as fallback.
                if (_stomach != null && _stomach.Edible(prey, out _))
                    Begin(prey);
                else if (_claw != null && _claw.Begin(prey)) _wait = Cooldown;
            }
        }

        private Character Nearest(float range)
        {
            Character best = null;
            float bestDist = float.MaxValue;
            foreach (Character character in Character.GetAllCharacters())
            {
                if (character == null || character == _self || character.IsDead()) continue;
                if (Unseen.Is(character)) continue;
                if (character.GetComponent<VorekyrieSwallow>() != null) continue;
                if (VoreStomachRoom.Swallowed(character.transform.position)) continue; // already had

                // Players included: a dive catches them mid-air, handled in Catch().
                if (!character.IsPlayer() && !PredatorStomach.Prey(character, out _)) continue;

                float dist = Ground(character);
                if (dist > range) continue;
                // Closeness gets half to players so creatures must be much nearer to win.
                if (character.IsPlayer()) dist *= 0.5f;
                if (dist >= bestDist) continue;

                bestDist = dist;
                best = character;
            }
            return best;
        }

        // ---------------------------------------------------------------- hunt

        private void Notice()
        {
            if (!Enabled || _ai == null) return;

            // Once alerted she keeps to one target: whoever stays outside the alert
            // range for a while, or goes past the forget range, loses her.
            if (!Alive(_quarry) || Ground(_quarry) > ForgetRange) { _quarry = null; _lost = 0f; }
            else if (Ground(_quarry) > AlertRange)
            {
                // Time is counted only between AlertRange and ForgetRange, and resets as soon as
                // she is back inside AlertRange.
                _lost += Time.deltaTime;
                if (_lost >= ForgetDelay) { VorehallaPlugin.Trace($"[valkyrie] prey lost: {ForgetDelay:0.#} s outside the circle"); _quarry = null; _lost = 0f; }
            }
            else _lost = 0f;

            // What the claw is already locked onto keeps her; otherwise she notices
            // whoever is near.
            if (_claw?.Target is { } held && Alive(held)) { _quarry = held; _lost = 0; }
            if (_quarry == null) _quarry = Nearest(AlertRange);
            if (_quarry == null)
            {
                // The alert is dropped only if she herself was hunting, so an alert raised
                // elsewhere is left alone.
                if (Hunting && _ai.IsAlerted()) _ai.SetAlerted(false);
                if (_posture != null) _posture.Watch = null;
                Hunting = false;
                return;
            }

            // Aiming at prey inside the circle: keep her facing it but don't attack.
            if (_ai is MonsterAI m)
            {
                m.m_targetCreature = _quarry;
                m.m_timeSinceAttacking = 0f;
                m.m_timeSinceSensedTargetCreature = 0f;
            }
            if (!_ai.IsAlerted()) _ai.SetAlerted(true);
            if (!_ai.HuntPlayer()) _ai.SetHuntPlayer(true);
            if (_posture != null) _posture.Watch = _quarry.transform;
            Hunting = true;
        }

        // The distance that decides the prey, whatever her height above the ground.
        // A valkyrie in a tower is no closer to anyone below her.
        private float Ground(Character who)
        {
            if (who == null) return float.MaxValue;
            Vector3 flat = who.transform.position - transform.position;
            flat.y = 0f;
            return flat.magnitude;
        }

        /// <summary>
        /// Counts as alive only while dead is false and the prey is outside the stomach room.
        /// </summary>
        private static bool Alive(Character who) => who != null && !who.IsDead() && !VoreStomachRoom.Swallowed(who.transform.position);

        // ---------------------------------------------------------------- dive

        private void Rehearse()
        {
            Character prey = Nearest(AlertRange);
            if (prey == null) return;
            // Turn toward the prey the whole time, so the dive pose is something to watch.
            transform.rotation = Quaternion.Slerp(transform.rotation, Charging(prey.GetCenterPoint()),
                1f - Mathf.Exp(-6f * Time.deltaTime));
        }

        // Facing the target, pitched forward by DivePitch.
        private Quaternion Charging(Vector3 target)
        {
            Vector3 to = target - transform.position;
            // Keeps the current rotation when the target is within 1 cm, where no direction can be
            // taken.
            if (to.sqrMagnitude < 1e-4f) return transform.rotation;
            return Quaternion.LookRotation(to.normalized, Vector3.up)
                 * Quaternion.Euler(DivePitch, 0f, 0f);
        }

        public void Begin(Character prey)
        {
            if (Busy || prey == null) return;
            _prey = prey;

            if (_posture != null) _posture.Watch = prey.transform;
            _caught = false;
            _from = transform.position;
            _fromRot = transform.rotation;
            _hover = _from + Vector3.up * HoverHeight;

            // Every switch saves its previous state, and Release puts back exactly these values.
            if (_ai != null) { _aiWas = _ai.enabled; _ai.enabled = false; }
            if (_body != null) { _kinematicWas = _body.isKinematic; _body.isKinematic = true; }

            // Inactive children are included, and all of them are turned off, so her body does not
            // collide with the prey or ground on the scripted path.
            _colliders = GetComponentsInChildren<Collider>(true);
            _collidersWere = new bool[_colliders.Length];
            for (int i = 0; i < _colliders.Length; i++)
            {
                if (_colliders[i] == null) continue;
                _collidersWere[i] = _colliders[i].enabled;
                _colliders[i].enabled = false;
            }

            if (_posture != null) _posture.Wanted = true;

            _phase = Phase.Rise;
            _timer = 0f;
            VorehallaPlugin.Trace($"[valkyrie] pounce at {prey.name}");
        }

        private void Advance(float dt)
        {
            // Prey that vanished or died ends the pounce at once, and she is released wherever she
            // is.
            if (_prey == null || _prey.IsDead()) { Finish(); return; }
            _timer += dt;

            switch (_phase)
            {
                case Phase.Rise: Rise(); break;
                case Phase.Wind: Wind(); break;
                case Phase.Aim: Aim(); break;
                case Phase.Dive: Dive(); break;
                case Phase.Recover: Recover(); break;
            }
        }

        // Off the ground and up to the hover, turning onto the prey.
        private void Rise()
        {
            // The 0.01 s floor keeps a zero duration from dividing by zero and completes the phase
            // at once.
            float t = Mathf.Clamp01(_timer / Mathf.Max(0.01f, TimeRise));
            // Cubic ease-out: at half time (t = 0.5) she is already 1 − 0.5³ = 0.875 of the way
            // up.
            float ease = 1f - Mathf.Pow(1f - t, 3f);
            transform.position = Vector3.Lerp(_from, _hover, ease);
            transform.rotation = Quaternion.Slerp(_fromRot, Facing(transform.position), ease);
            if (t < 1f) return;
            _phase = Phase.Wind; _timer = 0f;
        }

        // Hovering and bobbing while she keeps turning onto the prey.
        private void Wind()
        {
            // At 3.4 rad/s one bob lasts about 1.85 s, so the default 1.6 s wind-up shows a little
            // less than one full swing of ±Sway.
            transform.position = _hover + Vector3.up * (Mathf.Sin(_timer * 3.4f) * Sway);
            // Frame-rate-independent smoothing: at 60 fps (dt ≈ 0.0167 s) each frame closes about
            // 9.5% of the remaining turn.
            transform.rotation = Quaternion.Slerp(transform.rotation, Facing(transform.position),
                1f - Mathf.Exp(-6f * Time.deltaTime));
            if (_timer < TimeWind) return;
            _phase = Phase.Aim; _timer = 0f;
            // The Aim phase turns from the rotation the wind-up ended on.
            _fromRot = transform.rotation;
        }

        // Holding still the last instant while she settles onto the prey.
        private void Aim()
        {
            float t = Mathf.Clamp01(_timer / Mathf.Max(0.01f, TimeAim));
            float ease = t * t;
            transform.position = _hover;
            transform.rotation = Quaternion.Slerp(_fromRot, Facing(_hover), ease);
            if (t < 1f) return;
            // From here the path runs to this fixed point. Reached measures against the prey's
            // current centre, so prey that moves more than HitRadius off it is not caught.
            _strike = _prey.GetCenterPoint();
            // The strike point is fixed now: from here it's not her aim that decides
            // whether the prey escapes.
            if (_posture != null) _posture.Wanted = false;
            _phase = Phase.Dive; _timer = 0f;
        }

        // The drop: from the hover straight onto where the prey was.
        private void Dive()
        {
            float t = Mathf.Clamp01(_timer / Mathf.Max(0.01f, TimeDive));
            // t² eases in, so the drop speeds up and is fastest on arrival.
            float ease = t * t;
            Vector3 before = transform.position;
            transform.position = Vector3.Lerp(_hover, _strike, ease);
            // Speed comes from this frame's displacement. It is 0 while the game is paused
            // (deltaTime 0).
            DiveSpeed = Time.deltaTime > 0f ? Vector3.Distance(transform.position, before) / Time.deltaTime : 0f;
            transform.rotation = Charging(_prey.GetCenterPoint());

            // _caught is set even when the pounce is blocked or the prey is fleeing, so each dive
            // gets only one try. Finish then keeps the cooldown Catch chose.
            if (!_caught && Reached()) Catch();
            if (t < 1f) return;
            _phase = Phase.Recover; _timer = 0f;
            _from = transform.position;
            _fromRot = transform.rotation;
        }

        // Rising back off the ground after the drop, levelling out.
        private void Recover()
        {
            float t = Mathf.Clamp01(_timer / Mathf.Max(0.01f, TimeRecover));
            // Smoothstep: starts and ends at zero speed.
            float ease = t * t * (3f - 2f * t);
            // The ground she drops onto may be a hedge top or a floor, so she rises
            // back to hover height above wherever she ended up.
            Vector3 up = _from + Vector3.up * HoverHeight;
            transform.position = Vector3.Lerp(_from, up, ease);
            transform.rotation = Quaternion.Slerp(_fromRot, Quaternion.LookRotation(Level(transform.forward), Vector3.up), ease);
            if (t < 1f) return;
            Finish();
        }

        // Close enough that her body is counted as touching the prey.
        private bool Reached()
        {
            return _prey != null &&
                Vector3.Distance(transform.position, _prey.GetCenterPoint()) <= HitRadius;
        }

        private void Catch()
        {
            _caught = true;

            // A shield turns the drop aside.
            Vector3 fall = _prey.GetCenterPoint() - transform.position;
            // Falls back to her facing when the two centres are within 1 cm (1e-4 squared) of each
            // other.
            Vector3 away = fall.sqrMagnitude > 1e-4f ? fall.normalized : transform.forward;
            VoreParry.Guard guard = VoreParry.Of(_prey, away);
            VorehallaPlugin.Trace($"[valkyrie] pounce reached {(_prey == Player.m_localPlayer ? "the player" : _prey.name)}: guard {guard}");
            if (guard != VoreParry.Guard.None)
            {
                _wait = Cooldown;
                // A parry is rewarded; a plain block costs stamina.
                if (guard == VoreParry.Guard.Parry) VoreParry.Reward(_prey, _self, away, _prey.GetCenterPoint());
                else VorekyrieClaw.Rake(_prey, _self, away, GuardDamage);
                VorehallaPlugin.Trace($"[valkyrie] pounce blocked with shield: {guard}");
                return;
            }

            // Prey that is just escaping is not caught again.
            if (PredatorStomach.Fleeing(_prey))
            {
                _wait = Cooldown;
                VorehallaPlugin.Trace("[valkyrie] prey just escaped — not catching again");
                return;
            }

            _wait = CooldownAfterCatch;

            // Protected from her while the transfer finishes.
            Shield();

            if (!_prey.IsPlayer())
            {
                _stomach?.Swallow(_prey);
                return;
            }

            // The player is welcomed into her stomach.
            ZDOID predator = _nview.GetZDO()?.m_uid ?? ZDOID.None;
            ZNetView preyView = _prey.GetComponent<ZNetView>();
            if (preyView != null && preyView.IsValid()) _stomach?.Welcome(preyView.GetZDO().m_uid);

            // Player: handled right here for the local player, otherwise sent to
            // whoever owns the player's network object.
            if (_prey == Player.m_localPlayer) Swallowed(Player.m_localPlayer, predator, 0);
            else
            {
                ZNetView target = _prey.GetComponent<ZNetView>();
                ZDO zdo = target != null && target.IsValid() ? target.GetZDO() : null;
                if (zdo == null) VorehallaPlugin.Log.LogWarning("Valkyrie: prey has no network object, transfer cancelled.");
                else target.InvokeRPC(zdo.GetOwner(), SwallowRpc, new object[] { predator, 0 });
            }
        }

        /// <summary>The handover, sent to whoever owns the player.</summary>
        public const string SwallowRpc = "VH_Swallowed";


        /// <summary>
        /// Static, so the RPC handler can run it without a valkyrie instance.
        /// </summary>
        public static void Swallowed(Player player, ZDOID predator, int move) =>
            PredatorStomach.Arrived(player, predator, move);

        private void Finish()
        {
            if (!_caught) _wait = Cooldown;
            _phase = Phase.Idle;
            _prey = null;
            if (_posture != null) _posture.Wanted = false;
            Release();
        }

        private void Release()
        {
            if (_ai != null) _ai.enabled = _aiWas;
            if (_body != null) _body.isKinematic = _kinematicWas;
            if (_colliders != null)
            {
                for (int i = 0; i < _colliders.Length; i++)
                    if (_colliders[i] != null) _colliders[i].enabled = _collidersWere[i];
                // Cleared so a second Release does not apply the saved collider states again.
                _colliders = null;
            }
        }

        private Quaternion Facing(Vector3 at)
        {
            Vector3 to = _prey.GetCenterPoint() - at;
            return to.sqrMagnitude < 1e-4f ? transform.rotation : Quaternion.LookRotation(to.normalized, Vector3.up);
        }

        private static Vector3 Level(Vector3 dir)
        {
            dir.y = 0f;
            // A straight up or down direction has no level part, so world forward is used.
            return dir.sqrMagnitude < 1e-4f ? Vector3.forward : dir.normalized;
        }
    }
}
