using UnityEngine;

namespace Vorehalla.Core;

// A charge that can be countered. He picks a prey and faces it, winds up (a stomp loop on the
// body's own bones), runs at the prey, nods when he reaches them, then strikes: a parry rewards
// the prey, a shield block takes blunt damage, anything else is swallowed. Afterwards he either
// waits on the spot facing the prey and charges again (HoldsAI), or lets go.
//
// Subclasses provide the tuning set and the voice cues; the charge machine itself is shared.
internal abstract class ChargeAttack : MonoBehaviour, IPredatorAttack, IVoreShown {
  /// <summary>
  /// One tuning instance per subclass. Editing its fields changes every charger of that kind at
  /// once.
  /// </summary>
  protected abstract ChargeTuning Set { get; }
  protected abstract string Title { get; }        // log label
  protected abstract VoreCue StompCue { get; }    // what he says going in
  protected abstract VoreCue NodCue { get; }      // what he says when the charge lands

  private enum Phase { Idle, Aiming, Running, Nodding, Waiting }
  private Phase _phase = Phase.Idle;
  private Character _prey;
  private float _timer;
  private float _wait;              // until he may pick a prey again
  private Character _self;
  private ZNetView _nview;
  private BaseAI _ai;
  private PredatorStomach _stomach;
  private VoreSync _sync;
  private bool _aiWas;              // whether the AI was on before the charge took it over
  private bool _holding;            // held in the wind-up pose

  /// <summary>
  /// True in any phase but Idle, and that includes a mirrored stomp or nod on a non-owner.
  /// </summary>
  public bool Busy => _phase != Phase.Idle;

  // Holds him in the wind-up, looking at the local player.
  public void Hold() {
    _holding = true;
    _phase = Phase.Aiming;
    _timer = 0f;
    var player = Player.m_localPlayer;
    if (_anim != null && player != null) _anim.m_lookAt = player.transform;
  }

  /// <summary>
  /// False without a valid net view, so a copy with no network object never runs the decision loop.
  /// </summary>
  private bool Owner => _nview != null && _nview.IsValid() && _nview.IsOwner();

  public bool Knows(VoreCue cue) => cue == StompCue || cue == NodCue;

  // The mirror part: a cue heard from the owner plays the stomp or the nod here, looking at the
  // prey, for as long as the gesture lasts. The run between them is not mirrored.
  private bool _mirror;
  /// <summary>
  /// A mirrored gesture lasts exactly one wind-up or one nod, since the run between them is not
  /// sent.
  /// </summary>
  private float MirrorFor => _phase == Phase.Nodding ? Set.Nod : Set.Aim;

  public void Show(VoreCue cue, Character prey) {
    if (!Knows(cue)) return;
    _prey = prey;
    _mirror = true;
    _timer = 0f;
    // Knows already filtered the cue, so any cue that is not the stomp is the nod.
    _phase = cue == StompCue ? Phase.Aiming : Phase.Nodding;
    if (_anim != null && prey != null) _anim.m_lookAt = prey.transform;
  }

  // === The body: the bones the stomp and the bow animate themselves =========================
  // Found by name among all children: the hoof chain (upper, lower, hand) and the neck chain
  // (neck, neck1, head).
  private Transform _hoofUpper, _hoofLower, _hoof, _neck, _neck1, _head;
  private CharacterAnimEvent _anim;  // m_lookAt = prey: he looks at them the whole time
  private void Awake() {
    _self = GetComponent<Character>(); _nview = GetComponent<ZNetView>(); _ai = GetComponent<BaseAI>(); _stomach = GetComponent<PredatorStomach>(); _sync = GetComponent<VoreSync>();
    var bones = GetComponentsInChildren<Transform>(true);     // own children, inactive ones too
    _anim = GetComponentInChildren<CharacterAnimEvent>(true);
    // Deep gives null when the name list is too short or a name is empty. Turn skips null bones,
    // so a missing lower bone just drops out of the pose.
    _hoofUpper = Deep(Set.Hoof, 0, bones); _hoofLower = Deep(Set.Hoof, 1, bones); _hoof = Deep(Set.Hoof, 2, bones);
    _neck = Deep(Set.Neck, 0, bones); _neck1 = Deep(Set.Neck, 1, bones); _head = Deep(Set.Neck, 2, bones);
    // Only the first bone of each chain is checked, because Stomp bails without _hoofUpper.
    if (_hoofUpper == null || _neck == null)
      VorehallaPlugin.Log.LogWarning(Title + ": charge bones not found (hoof '" + string.Join("/", Set.Hoof ?? new string[0]) + "', neck '" + string.Join("/", Set.Neck ?? new string[0]) + "') — no movements will play. Check names via model dump.");
  }

  // Runs the mirror clock and the pose of the current phase.
  public void Tick() {
    // While held, the owner's Aiming does not advance the timer, so Tick does it to keep the stomp
    // cycling.
    if (_holding) _timer += Time.deltaTime;
    if (_mirror) {
      _timer += Time.deltaTime;
      if (_timer >= MirrorFor) {
        _mirror = false;
        _phase = Phase.Idle;
        _timer = 0f;
        if (_anim != null) _anim.m_lookAt = null;
      }
    }
    // Running and Waiting have no pose of their own.
    switch (_phase) {
      case Phase.Aiming: Stomp(); break;
      case Phase.Nodding: Bow(); break;
    }
  }

  private void Stomp() {
    if (_hoofUpper == null) return;
    // One beat = a lift and a stamp: a half-sine repeated Stomps times over the wind-up.
    // Lower follows bent; the hand follows less.
    float beat = Mathf.Repeat(_timer / Mathf.Max(0.01f, Set.Aim) * Set.Stomps, 1f);
    float raw = Mathf.Sin(beat * Mathf.PI);            // 0..1..0: set down / top / set down
    float angle = Set.StompAngle * raw;
    Vector3 right = transform.right;
    // At 105 degrees: upper -105, lower 147, hand 63.
    Turn(_hoofUpper, right, -angle);                       // upper swings back as it rises
    Turn(_hoofLower, right, angle * 1.4f);
    Turn(_hoof, right, angle * 0.6f);
  }
  private void Bow() {
    // Nod: half a sine over the whole nod, shared out over neck, neck1 and head.
    float raw = Mathf.Sin(Mathf.Clamp01(_timer / Mathf.Max(0.01f, Set.Nod)) * Mathf.PI);
    float angle = Set.NodAngle * raw;
    Vector3 right = transform.right;
    Turn(_neck, right, angle * 0.4f);
    Turn(_neck1, right, angle * 0.3f);
    Turn(_head, right, angle * 0.3f);
  }
  private static void Turn(Transform bone, Vector3 axis, float angle) {
    if (bone == null || Mathf.Approximately(angle, 0f)) return;
    // Premultiplying turns the bone about the world axis given, which is the body's right. It is
    // added to whatever rotation the bone already has.
    bone.rotation = Quaternion.AngleAxis(angle, axis) * bone.rotation;
  }

  // === The decision loop (owner only) =======================================================
  private void Update() {
    if (!Owner || _self == null || _self.IsDead()) return;
    float dt = Time.deltaTime;
    // The wait counts down in every phase, not only while idle.
    if (_wait > 0f) _wait -= dt;
    if (_phase == Phase.Idle) {
      if (Set.Enabled && _wait <= 0f && !VoreParry.Stunned(_self)) Look();
      return;
    }
    // The prey is gone, dead or out of range: he drops the whole thing.
    if (_prey == null || _prey.IsDead() || Away() > Set.ForgetRange) { Release(); return; }
    switch (_phase) {
      case Phase.Aiming: Aiming(dt); break;
      case Phase.Running: Running(dt); break;
      case Phase.Nodding: Nodding(dt); break;
      case Phase.Waiting: Waiting(dt); break;
    }
  }

  // A chance to let the prey be: a missed roll waits MissedWait before looking again.
  private void Look() {
    if (_stomach == null) return;
    var prey = Choose();
    if (prey == null) return;
    // A Chance of 1 or more always begins. With 0.25, three rolls in four wait MissedWait; at 0 or
    // below every roll misses.
    if (Set.Chance < 1f && Random.value >= Mathf.Clamp01(Set.Chance)) _wait = Set.MissedWait;
    else Begin(prey);
  }

  // The nearest player in trigger range first; otherwise any edible creature in prey range.
  private Character Choose() {
    // Any player in trigger range wins over creatures, however close the creature is.
    var player = Nearest();
    if (player != null) return player;
    // Creatures are taken in list order, the first match, not the nearest.
    foreach (var c in Character.GetAllCharacters()) {
      if (c == null || c == _self || c.IsDead() || c.IsPlayer()) continue;
      if (Vector3.Distance(c.transform.position, transform.position) > Set.PreyRange) continue;
      if (Higher(c) > Set.MaxHeight) continue;
      if (_stomach.Friendly(c) || !_stomach.Edible(c, out _)) continue;
      return c;
    }
    return null;
  }

  private Character Nearest() {
    Character best = null;
    // Starting at TriggerRange means only players strictly closer count. On a tie, the earlier one
    // stays.
    float bestDistance = Set.TriggerRange;
    foreach (var c in Character.GetAllCharacters()) {
      if (c == null || !c.IsPlayer() || c.IsDead()) continue;
      if (Unseen.Is(c)) continue;
      if (VoreStomachRoom.Swallowed(c.transform.position)) continue;   // already inside someone
      if (Higher(c) > Set.MaxHeight) continue;
      float distance = Vector3.Distance(c.transform.position, transform.position);
      if (distance >= bestDistance) continue;
      bestDistance = distance;
      best = c;
    }
    return best;
  }

  // Hit by something edible: that one becomes the prey, right away.
  public void Provoked(Character attacker) {
    if (!Owner || !Set.Enabled || attacker == null || attacker == _self || attacker.IsDead()) return;
    // Re-hitting by the current prey must not restart the wind-up.
    if (attacker == _prey) return;
    if (_stomach == null || !_stomach.Edible(attacker, out _)) return;
    VorehallaPlugin.Log.LogInfo(Title + ": got hit by " + attacker.name + " — takes it as target.");
    _wait = 0f;
    Begin(attacker);
  }

  private void Begin(Character prey) {
    // The AI state is saved only from Idle. Mid-charge the AI is already off, and saving then
    // would record false and keep it off after Release.
    bool fresh = _phase == Phase.Idle;   // mid-charge the AI is already switched off by us
    _prey = prey;
    _phase = Phase.Aiming;
    _timer = 0f;
    // An owner's own charge overrides any mirrored gesture in progress.
    _mirror = false;
    _sync?.Say(StompCue, prey);
    if (_ai != null) {
      if (fresh) _aiWas = _ai.enabled;
      _ai.enabled = false;
    }
    if (_anim != null) _anim.m_lookAt = prey.transform;
    VorehallaPlugin.Log.LogInfo(Title + ": braced for a charge at " + prey.name + ".");
  }

  private void Aiming(float dt) {
    if (_holding) return;
    _timer += dt;
    Face();
    if (_timer < Set.Aim) return;
    _phase = Phase.Running;
    _timer = 0f;
  }

  private void Running(float dt) {
    _timer += dt;
    Vector3 to = Flat(_prey.transform.position - transform.position);
    // The zero check avoids normalizing a zero vector when standing on the prey.
    if (to.sqrMagnitude > 0.0001f) _ai?.MoveTowards(to.normalized, true);
    // Reach is measured flat, so height is checked separately. A prey above or below never counts
    // as reached.
    if (Away() <= Set.Reach && Higher(_prey) <= Set.MaxHeight) {
      _ai?.StopMoving();
      _phase = Phase.Nodding;
      _timer = 0f;
      _sync?.Say(NodCue, _prey);
    } else if (_timer >= Set.Chase) {
      // The prey stayed out of reach through the whole chase: charge dead.
      VorehallaPlugin.Log.LogInfo(Title + ": didn't catch up in " + Set.Chase.ToString("0.#") + " s — charge cancelled.");
      _ai?.StopMoving(); Rest();
    }
  }

  private void Nodding(float dt) {
    _timer += dt;
    if (_timer < Set.Nod) return;
    // He rests whatever the strike did: parried, blocked, swallowed or out of range.
    Strike();
    Rest();
  }

  // After a charge: face the prey until the cooldown is up, then wind up again — or let go
  // if the prey went too far.
  private void Waiting(float dt) {
    _timer += dt;
    Face();
    if (_timer < Set.Cooldown) return;
    // With TriggerRange 15 he lets go beyond 22.5 m. ForgetRange is still checked every frame in
    // Update.
    if (Away() > Set.TriggerRange * 1.5f) Release();
    else {
      _phase = Phase.Aiming;
      _timer = 0f;
      _sync?.Say(StompCue, _prey);
    }
  }

  // Turns toward the prey once they are more than FreeLook degrees off his facing.
  private void Face() {
    Vector3 to = Flat(_prey.transform.position - transform.position);
    // The angle is unsigned, 0..180, so both sides turn alike.
    if (to.sqrMagnitude > 0.0001f && Vector3.Angle(transform.forward, to) > Set.FreeLook) _ai?.LookTowards(to.normalized);
  }

  private void Strike() {
    if (_stomach == null || _prey == null) return;
    // The 1.5 slack (3.3 m at Reach 2.2) lets a prey that stepped back during the nod still be
    // hit.
    if (Away() > Set.Reach * 1.5f || Higher(_prey) > Set.MaxHeight) return;
    Vector3 dir = Flat(_prey.transform.position - transform.position).normalized;
    switch (VoreParry.Of(_prey, dir)) {
      case VoreParry.Guard.Parry:
        VoreParry.Reward(_prey, _self, dir, _prey.GetCenterPoint());
        VorehallaPlugin.Log.LogInfo(Title + ": charge parried.");
        break;
      case VoreParry.Guard.Block:
        var hit = new HitData();
        hit.m_damage.m_blunt = Set.GuardDamage;   // the shield eats the rest
        hit.m_point = _prey.GetCenterPoint();
        hit.m_dir = dir;
        hit.SetAttacker(_self);
        _prey.Damage(hit);
        VorehallaPlugin.Log.LogInfo(Title + ": charge blocked with shield.");
        break;
      default:
        // A creature no longer edible is left alone; a player is always tried.
        if (!_prey.IsPlayer() && !_stomach.Edible(_prey, out _)) return;
        if (_stomach.Take(_prey)) VorehallaPlugin.Log.LogInfo(Title + ": swallowed " + _prey.name + " with a charge.");
        break;
    }
  }

  // Done with the charge: wait on the spot (HoldsAI) or let go at once.
  private void Rest() {
    if (!Set.HoldsAI) { Release(); return; }
    _phase = Phase.Waiting;
    _timer = 0f;
  }

  private void Release() {
    _ai?.StopMoving();              // wherever the run left the agent
    _holding = false;
    _phase = Phase.Idle;
    _prey = null;
    _timer = 0f;
    // Every release, a cancelled chase included, waits a full Cooldown before looking again.
    _wait = Set.Cooldown;           // picking a new prey waits it out
    _mirror = false;
    if (_anim != null) _anim.m_lookAt = null;
    // Restores the state saved when the charge began from Idle.
    if (_ai != null) _ai.enabled = _aiWas;
  }

  /// <summary>
  /// A missing character reads as infinitely far or high, so every range test fails.
  /// </summary>
  private float Higher(Character who) => who == null ? float.MaxValue : Mathf.Abs(who.transform.position.y - transform.position.y);
  private float Away() => _prey == null ? float.MaxValue : Flat(_prey.transform.position - transform.position).magnitude;
  private static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0f, v.z);

  private static Transform Deep(string[] names, int index, Transform[] bones)
    => names == null || index >= names.Length ? null : Bone(names[index], bones);
  private static Transform Bone(string name, Transform[] bones) {
    if (string.IsNullOrEmpty(name)) return null;
    // The first transform with that name wins, so duplicate bone names pick the earliest in
    // hierarchy order.
    foreach (var bone in bones) if (bone.name == name) return bone;
    return null;
  }
}

// One charge's feel and its animation amounts. Each subclass has its own instance.
internal sealed class ChargeTuning {
  public bool Enabled = true;
  public float TriggerRange = 15f;   // players within this = windup
  public float PreyRange = 20f;      // other prey within this
  public float ForgetRange = 40f;    // abort if they leave
  public float MaxHeight = 2f;
  public float Reach = 2.2f;         // when to nod / strike
  public float Aim = 2f, Chase = 5f; // seconds: windup / chase
  public float RunSpeed = 7f;
  public float Nod = 0.35f;          // end-of-charge gesture, seconds
  public float Cooldown = 8f;
  public float FreeLook = 45f;       // degrees off the prey before he turns
  public float TurnSpeed = 120f;
  // Bone names of the stomping limb (3 deep) and the neck (3 up).
  public string[] Hoof = { "L UpperArm", "L Forearm", "L Hand" }, Neck = { "Neck", "Neck1", "Head" };
  public float StompAngle = 105f;    // degrees at the top of a stomp
  public float Stomps = 3f;          // stamps per windup
  public float NodAngle = 55f;       // nod depth at the end of the charge
  public float GuardDamage = 10f;    // blunt on a blocked charge
  public bool HoldsAI = true;        // whether he waits after the charge and charges again
  public float Chance = 1f;
  public float MissedWait = 3f;
}
