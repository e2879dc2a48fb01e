/*
 * Runs the stomach of a swallowing predator: it tracks swallowed creatures (victims) and players
 * (guests) by network id, pins each victim at a spot in the stomach room, drains its health and
 * keeps poison, frost and fire on it. Only the peer that owns the predator's ZNetView changes the
 * lists; after each change it calls Grow to update the belly and Remember to write the lists into
 * the ZDO, and other peers re-read that ledger and show the synced bulge. Update picks one branch
 * per frame: mirror a remote owner, spill when dead, purge when badly hurt, or else hold and
 * digest. Releasing goes through Free, which pushes the local player out, and Empty, which drops
 * creatures beside the predator and clears the lists. The static _fled map gives a respite that
 * applies across all stomachs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Vorehalla.Dev;
using Vorehalla.Data;

namespace Vorehalla.Core;

/// <summary>
/// The behaviour every swallowing predator wears: it keeps who is inside,
/// digests them, shows the belly and lets them go again.
/// </summary>
abstract class PredatorStomach : MonoBehaviour, IVoreHost {
  /// <summary>
  /// Static defaults shared by every stomach; subclasses change their own values by overriding the
  /// virtual properties below.
  /// </summary>
  public static float DefaultSecondsPerHealthPoint = 1f;
  /// <summary>
  /// Multiplier in Bulge: with volume 3 and the default 1, the bulge is 3, capped at MaxBulge.
  /// </summary>
  public static float BulgePerVolume = 1f;
  public static float DefaultMaxBulge = 20f;
  /// <summary>
  /// Read through Fits with a strict less-than, so with the default a creature of volume exactly 20
  /// does not fit.
  /// </summary>
  public static float DefaultMaxPrey = 20f;
  public static float DefaultPurgeShare = 0.1f;
  public static float DefaultEscapeShare = 0.1f;

  /// <summary>How long, in seconds, one that just escaped is left alone.</summary>
  public static float Respite = 5f;

  /// <summary>
  /// Maps an id to the Time.time until which it may not be swallowed. Fled prunes it once it has
  /// more than 32 entries, and Fleeing removes expired entries as it meets them.
  /// </summary>
  static readonly Dictionary<ZDOID, float> _fled =
    new Dictionary<ZDOID, float>();

  /// <summary>
  /// How long it takes to digest one health point, in seconds.
  /// </summary>
  public virtual float SecondsPerHealthPoint =>
    DefaultSecondsPerHealthPoint;

  /// <summary>
  /// The most the belly may get before it looks ridiculous.
  /// </summary>
  public virtual float MaxBulge => DefaultMaxBulge;
  /// <summary>
  /// Size limit for a single creature, checked by Fits; unlike MaxLoad it ignores what is already
  /// inside.
  /// </summary>
  public virtual float MaxPrey => DefaultMaxPrey;
  /// <summary>
  /// Cap on total volume checked by HasRoom; float.MaxValue leaves the total uncapped unless a
  /// subclass lowers it.
  /// </summary>
  public virtual float MaxLoad => float.MaxValue;
  /// <summary>
  /// Adds the newcomer to Volume(), which counts only victims found in the scene and guests seen
  /// inside the room; a total exactly equal to MaxLoad still passes.
  /// </summary>
  public bool HasRoom(float volume) => Volume() + volume <= MaxLoad;
  /// <summary>
  /// No one is friendly by default; subclasses decide.
  /// </summary>
  public virtual bool Friendly(Character other) => false;
  /// <summary>
  /// Whether something this size will fit in it at all, whatever room it
  /// has left — see <see cref="MaxPrey"/>.
  /// </summary>
  public virtual bool Fits(float volume) => volume < MaxPrey;

  /// <summary>
  /// The share of its own health below which the stomach gives up what it holds.
  /// </summary>
  public virtual float PurgeShare => DefaultPurgeShare;
  /// <summary>
  /// Overridable share, defaulting to DefaultEscapeShare.
  /// </summary>
  public virtual float EscapeShare => DefaultEscapeShare;

  /// <summary>
  /// The attack animation that counts as its mouth. Null or empty means no
  /// attack of its own.
  /// </summary>
  public virtual string SwallowAnimation => null;

  public virtual bool SwallowHarmless => false;

  /// <summary>
  /// Empty hook that subclasses may override to work on the prefab and scene they are given.
  /// </summary>
  public virtual void Prepare(GameObject prefab, ZNetScene scene) { }
  public virtual Type[] OwnMoves => null;

  public virtual bool Digests => true;
  public virtual string Title => "Vorekyrie";
  public virtual bool Female => false;

  /// <summary>
  /// Component type that Grow adds when the object has no CreatureBelly yet and the bulge is above
  /// zero; null means none is added.
  /// </summary>
  public virtual Type BellyKind => null;

  public virtual string Group => null;

  /// <summary>
  /// Nullable faction, defaulting to Predators.Predator.
  /// </summary>
  public virtual Character.Faction? Faction => Predators.Predator;

  public virtual VoreStomachRoom.Style Style => new VoreStomachRoom.Style();

  /// <summary>Where what it holds came to, if anything's holder is it.</summary>
  public static PredatorStomach Holder(ZDOID victim) {
    // Checks every PredatorStomach in the scene and returns the first whose victim list has the
    // id; the guest list is not searched.
    if (victim == ZDOID.None) return null;
    foreach (PredatorStomach hold in
             UnityEngine.Object.FindObjectsByType<PredatorStomach>(FindObjectsSortMode.None))
      if (hold != null && hold._victims.Contains(victim)) return hold;
    return null;
  }

  /// <summary>
  /// The stomach of the predator with this id, if it is in the scene.
  /// </summary>
  public static PredatorStomach For(ZDOID id) {
    // Null when the id is None, the scene is absent or the object is not loaded there.
    if (id == ZDOID.None) return null;
    ZNetScene scene = ZNetScene.instance;
    GameObject go = scene != null ? scene.FindInstance(id) : null;
    return go != null ? go.GetComponent<PredatorStomach>() : null;
  }
  /// <summary>
  /// Counts every listed id, including victims whose objects are not loaded at the moment.
  /// </summary>
  public int Count => _victims.Count + _guests.Count;
  public Vector3 Centre => VoreStomachRoom.CentreFor(Self);

  /// <summary>
  /// Refreshes the cached _id while the view is valid and otherwise returns the last one seen, so
  /// Spill and OnDestroy still get this predator's id after its ZDO is gone.
  /// </summary>
  ZDOID Self {
    get {
      if (_nview != null && _nview.IsValid()) _id = _nview.GetZDO().m_uid;
      return _id;
    }
  }

  /// <summary>
  /// Gate for every change to the lists and for writing the ledger.
  /// </summary>
  bool Owner => _nview != null && _nview.IsValid() && _nview.IsOwner();

  ZDOID _id = ZDOID.None;  // last known — ZNetView's own id goes blank when a dead thing's object does

  /// <summary>
  /// Swallowed creatures in swallow order; Swallow and Reread both keep it free of duplicates and
  /// of ZDOID.None.
  /// </summary>
  readonly List<ZDOID> _victims = new List<ZDOID>();

  /// <summary>
  /// Where each one is kept inside — a swallow picks a spot and keeps it.
  /// </summary>
  readonly Dictionary<ZDOID, Vector3> _spots =
    new Dictionary<ZDOID, Vector3>();

  /// <summary>
  /// Players inside through this one.
  /// </summary>
  readonly List<ZDOID> _guests = new List<ZDOID>();
  /// <summary>
  /// How long each one has been seen to go without — only one missing for
  /// longer than <see cref="Patience"/> is taken as actually gone.
  /// </summary>
  readonly Dictionary<ZDOID, float> _unseen = new Dictionary<ZDOID, float>();
  /// <summary>
  /// Digested to nothing and dealt its final blow, but not yet seen dead.
  /// </summary>
  readonly HashSet<ZDOID> _finished = new HashSet<ZDOID>();
  /// <summary>
  /// Looked up in Awake and again lazily in Grow, Welcome and Forget in case it was missing then.
  /// </summary>
  VoreSync _sync;
  ZNetView _nview;
  Character _self;
  CreatureBelly _belly;
  /// <summary>
  /// ZDO key of a base64 package: victim count, then an id and a spot for each victim, then guest
  /// count, then the guest ids. Remember writes it and Reread parses it in that same order.
  /// </summary>
  const string Ledger = "VH_prey";
  const string PlayerPrefab = "Player";
  /// <summary>
  /// Radius of the random spot in the horizontal plane, so x and z land within 0.5 of the room
  /// centre.
  /// </summary>
  const float Spread = 0.5f;
  /// <summary>
  /// Non-owners re-parse the ledger at most this often.
  /// </summary>
  const float RereadEvery = 0.5f;

  /// <summary>
  /// How long a victim may be missing from the scene before it is dropped.
  /// </summary>
  const float Patience = 15f;

  readonly Dictionary<Character, float> _fireAt = new Dictionary<Character, float>();   // each victim's own fire clock
  /// <summary>
  /// Limits the "not ours" trace to once every 5 seconds.
  /// </summary>
  float _mineAt;
  /// <summary>
  /// Next time a dose is due; PoisonDue moves it forward through the ref.
  /// </summary>
  float _poisonAt;
  float _rereadAt;
  /// <summary>
  /// Makes Spill run only once for this object.
  /// </summary>
  bool _spilled;

  /// <summary>
  /// Whether the ailment's dose is due this stride: false while none is
  /// set, or while <paramref name="next"/> has not come round yet.  On due,
  /// it comes round again.
  /// </summary>
  public bool PoisonDue(ref float next) {
    // Frost counts as a dose too, so a stomach with only FrostDose still ticks. At Time.time 10
    // with PoisonEvery 3 this returns true and sets next to 13; a PoisonEvery below 0.2 is raised
    // to 0.2.
    if ((PoisonDose <= 0f && FrostDose <= 0f) || Time.time < next)
      return false;
    next = Time.time + Mathf.Max(0.2f, PoisonEvery);
    return true;
  }

  /// <summary>
  /// Hold calls this every frame for every victim, so the ailment and fire are refreshed each
  /// frame, while frost and poison land only when dose is true. Null or dead victims are skipped.
  /// </summary>
  public void Afflict(Character victim, bool dose) {
    if (victim == null || victim.IsDead()) return;
    SEMan sem = victim.GetSEMan(); if (sem == null) return;
    // The ailment name is hashed to its status effect id; the true argument asks for its time to
    // be reset, so it does not run out while held.
    if (!string.IsNullOrEmpty(Ailment))
      sem.AddStatusEffect(Ailment.GetStableHashCode(), true);
    Burn(victim, sem);
    if (!dose) return;
    // Frost is dealt as a real hit once per dose, straight up from the victim's centre.
    if (FrostDose > 0f) {
      HitData hit = new HitData();
      hit.m_damage.m_frost = FrostDose;
      hit.m_point = victim.GetCenterPoint();
      hit.m_dir = Vector3.up;
      victim.Damage(hit);
      VorehallaPlugin.Trace($"[{Title}] frost {FrostDose:0.#} on " +
        (victim.IsPlayer() ? "the player" : victim.name));
    }
    if (PoisonDose <= 0f) return;
    // The vanilla effect, not our own.
    SE_Poison poison =
      sem.GetStatusEffect(SEMan.s_statusEffectPoison) as SE_Poison
      ?? sem.AddStatusEffect(SEMan.s_statusEffectPoison) as SE_Poison;
    // Reuses the victim's existing poison effect, or adds one, and adds this dose's damage to it.
    poison?.AddDamage(PoisonDose);
  }

  /// <summary>
  /// What something held in this stomach is afflicted with while it is.
  /// </summary>
  public virtual string Ailment => null;

  /// <summary>How much it poisons everything inside, every <see cref="PoisonEvery"/> seconds.</summary>
  public virtual float PoisonDose => 0f;
  public virtual float PoisonEvery => 3f;

  /// <summary>
  /// How much cold everything inside takes on each dose.
  /// </summary>
  public virtual float FrostDose => 0f;

  /// <summary>
  /// Fire damage per second kept up on everything inside — none unless set
  /// above zero.
  /// </summary>
  public virtual float FirePerSecond => 0f;
  public virtual Color? FireTint => null;

  /// <summary>
  /// Keeps the vanilla burning effect topped up on a victim while it is held.
  /// </summary>
  /// <param name="victim">What to bring down while it is still held.</param>
  /// <param name="seman">Their effects, already found by the caller.</param>
  void Burn(Character victim, SEMan seman) {
    // No effect at all unless a positive fire rate is set.
    if (FirePerSecond <= 0f) return;
    SE_Burning burn = seman.GetStatusEffect(SEMan.s_statusEffectBurning)
                        as SE_Burning;
    // Hold it at full while inside, so nothing ticks down into the hole.
    if (burn != null) burn.ResetTime();
    // The timer reset above runs on every call, but from here on each victim is topped up and
    // repainted at most once per FireEvery.
    if (_fireAt.TryGetValue(victim, out float due) && Time.time < due) return;
    _fireAt[victim] = Time.time + FireEvery;
    // Recolours the burning effect when a tint is set.
    if (FireTint.HasValue) FirePaint.Paint(burn, FireTint.Value);
    // With no burning effect present, a 5 s life and a 1 s tick are assumed.
    float ttl = burn != null ? burn.m_ttl : 5f;
    float interval =
      burn != null ? Mathf.Max(0.01f, burn.m_damageInterval) : 1f;
    // With ttl 5 and interval 1 there are 5 ticks; at 2 fire per second the effect should hold
    // 2*1*5 = 10. If it holds 6, the deficit of 4 is dealt as a fire hit.
    int ticksLeft = Mathf.Max(1, (int)(ttl / interval));
    float owed = FirePerSecond * interval * ticksLeft;
    float held = burn != null ? burn.m_fireDamageLeft : 0f;
    float deficit = owed - held;
    // Nothing is dealt when the effect already holds what is owed.
    if (deficit <= 0f) return;
    HitData hit = new HitData();
    hit.m_damage.m_fire = deficit;
    hit.m_point = victim.GetCenterPoint();
    hit.m_dir = Vector3.up;
    victim.Damage(hit);
    VorehallaPlugin.Trace($"[{Title}] fire: topped up {deficit:0.##} (had " +
      $"{held:0.##} of {owed:0.##}), ticks {ticksLeft} of " +
      $"{interval:0.##} s — targeting {FirePerSecond:0.##} per second");
  }

  /// <summary>How often, in seconds, the fire is topped up and repainted.</summary>
  public virtual float FireEvery => 0.25f;

  // --- swallowing ---

  /// <summary>
  /// Whether this one takes <paramref name="attack"/> as its own mouth.
  /// </summary>
  public virtual bool IsSwallow(Attack attack) =>
    attack != null && !string.IsNullOrEmpty(SwallowAnimation) &&
    attack.m_attackAnimation == SwallowAnimation;

  /// <summary>
  /// Caches sibling components; any of them may be null here.
  /// </summary>
  void Awake() {
    _nview = GetComponent<ZNetView>();
    _self = GetComponent<Character>();
    _belly = GetComponent<CreatureBelly>();
    _sync = GetComponent<VoreSync>();
  }

  /// <summary>
  /// Caches the id first, then restores the lists from the ledger.
  /// </summary>
  protected virtual void Start() {
    Identify();
    Recall();
  }

  void Identify() {
    // Read only for Self's side effect of caching _id.
    ZDOID id = Self;
  }

  void Remember() {
    // Only the owner writes the ledger.
    if (!Owner || _nview == null || !_nview.IsValid()) return;
    ZPackage pkg = new ZPackage();
    pkg.Write(_victims.Count);
    foreach (ZDOID id in _victims) {
      pkg.Write(id);
      // A victim without a stored spot is saved at zero, the room centre.
      pkg.Write(_spots.TryGetValue(id, out Vector3 spot) ? spot : Vector3.zero);
    }
    pkg.Write(_guests.Count);
    foreach (ZDOID id in _guests) pkg.Write(id);
    _nview.GetZDO().Set(Ledger, pkg.GetBase64());
  }

  void Recall() {
    // Logs only when a ledger was actually parsed.
    if (!Reread()) return;
    VorehallaPlugin.Log.LogInfo($"{Title}: stomach still holds " +
      $"{_victims.Count} victims and {_guests.Count} guests from before.");
  }

  bool Reread() {
    if (_nview == null || !_nview.IsValid()) return false;
    string saved = _nview.GetZDO().GetString(Ledger, "");
    // An empty ledger clears victims and guests and reports that nothing was read.
    if (string.IsNullOrEmpty(saved)) {
      _victims.Clear();
      _guests.Clear();
      return false;
    }
    try {
      // The lists are cleared only after the first count reads cleanly; an exception after that
      // leaves whatever entries were read so far.
      ZPackage pkg = new ZPackage(saved);
      int victims = pkg.ReadInt();
      _victims.Clear();
      _guests.Clear();
      for (int i = 0; i < victims; i++) {
        ZDOID id = pkg.ReadZDOID();
        Vector3 spot = pkg.ReadVector3();
        // The spot is read even for skipped ids, so the stream stays aligned with what Remember
        // wrote.
        if (id == ZDOID.None || _victims.Contains(id)) continue;
        _victims.Add(id);
        _spots[id] = spot;
      }
      int guests = pkg.ReadInt();
      for (int i = 0; i < guests; i++) {
        ZDOID id = pkg.ReadZDOID();
        if (id != ZDOID.None && !_guests.Contains(id)) _guests.Add(id);
      }
      return true;
    } catch (Exception e) {
      VorehallaPlugin.Log.LogWarning(
        $"{Title}: failed to read victim list — {e.Message}");
      return false;
    }
  }

  /// <summary>
  /// Accepts only living non-player creatures whose prefab appears in both BonusTable and
  /// CreatureTable; info comes from CreatureTable.
  /// </summary>
  public static bool Prey(Character target, out CreatureInfo info) {
    info = null;
    if (target == null || target.IsDead() || target.IsPlayer()) return false;
    ZNetView nv = target.GetComponent<ZNetView>();
    if (nv == null || !nv.IsValid()) return false;
    int prefab = nv.GetZDO().GetPrefab();
    if (!BonusTable.TryGet(prefab, out CreatureBonus _)) return false;           // not editable
    return CreatureTable.TryGet(prefab, out info);                  // has bounds
  }

  /// <summary>
  /// Checks in order: is it prey, does its single size fit, is there room for it in the total.
  /// </summary>
  public bool Edible(Character target, out CreatureInfo info) {
    if (!Prey(target, out info)) return false;
    if (!Fits(info.Volume)) return false;
    return HasRoom(info.Volume);
  }

  public bool Swallow(Character target) {
    // A creature that just escaped is refused before any other check.
    if (Fleeing(target)) return false;
    if (!Owner || !Edible(target, out CreatureInfo info)) return false;
    ZNetView nv = target.GetComponent<ZNetView>();
    ZDOID id = nv.GetZDO().m_uid;
    if (_victims.Contains(id)) return false;
    // Makes this peer, which owns the predator, the victim's owner too before it is moved and
    // drained here.
    nv.ClaimOwnership();
    _victims.Add(id);
    // Picks a random spot within Spread; the victim keeps it until it is released.
    Vector2 spot = UnityEngine.Random.insideUnitCircle * Spread;
    _spots[id] = new Vector3(spot.x, 0f, spot.y);
    // Freezes the victim, updates the belly, then saves the ledger, which now includes the new
    // spot.
    Settle(target);
    Grow();
    Remember();
    VorehallaPlugin.Log.LogInfo($"{Title}: swallowed {info.Prefab}, " +
      $"volume {info.Volume:0.##}; inside {Count}, volume {Volume():0.##}, " +
      $"bulge {Bulge():0.##}.");
    return true;
  }

  /// <summary>Marks one as just escaped, so nothing swallows it again at once.</summary>
  public static void Fled(Character who) {
    // At Time.time 100 with Respite 5 the id is held off until 105; a negative Respite is treated
    // as 0.
    ZDOID id = Id(who);
    if (id == ZDOID.None) return;
    _fled[id] = Time.time + Mathf.Max(0f, Respite);
    // Once the map has more than 32 entries, every expired entry is removed.
    if (_fled.Count > 32) {
      List<ZDOID> stale = _fled.Where(p => p.Value < Time.time)
                               .Select(p => p.Key).ToList();
      foreach (ZDOID old in stale) _fled.Remove(old);
    }
  }

  public static bool Fleeing(Character who) {
    ZDOID id = Id(who);
    if (id == ZDOID.None || !_fled.TryGetValue(id, out float until))
      return false;
    // An expired entry is removed here, so the next lookup misses it.
    if (Time.time < until) return true;
    _fled.Remove(id);
    return false;
  }

  static ZDOID Id(Character who) {
    ZNetView nv = who != null ? who.GetComponent<ZNetView>() : null;
    return nv != null && nv.IsValid() ? nv.GetZDO().m_uid : ZDOID.None;
  }

  public bool Take(Character target) => Take(target, 0);

  /// <summary>
  /// Creatures go through Swallow; players become guests and are moved into the room. move picks
  /// the greeting text.
  /// </summary>
  public bool Take(Character target, int move) {
    if (target == null || target.IsDead()) return false;
    if (Fleeing(target)) {
      VorehallaPlugin.Trace(
        $"[{Title}] {target.name} just escaped — not swallowing");
      return false;
    }
    if (!target.IsPlayer()) return Swallow(target);
    // For players only the total room is checked, not Fits, and the check is skipped when
    // CreatureTable has no Player entry.
    if (CreatureTable.TryGet(PlayerPrefab.GetStableHashCode(),
                             out CreatureInfo player) &&
        !HasRoom(player.Volume)) {
      VorehallaPlugin.Trace(
        $"[{Title}] player doesn't fit: inside {Volume():0.##}");
      return false;
    }
    ZNetView nv = target.GetComponent<ZNetView>();
    if (nv == null || !nv.IsValid()) return false;
    // Registered as a guest first; on a non-owner this becomes a request through VoreSync.
    Welcome(nv.GetZDO().m_uid);
    // The local player is moved at once; any other player is moved by an RPC to the peer that owns
    // it, carrying this predator's id and the move.
    if (target == Player.m_localPlayer) {
      Arrived(Player.m_localPlayer, Self, move);
      return true;
    }
    nv.InvokeRPC(nv.GetZDO().GetOwner(), "VH_Swallowed", Self, move);
    return true;
  }

  /// <summary>
  /// Sets up the room for this predator before entering it. The greeting appears only when entering
  /// succeeds and the HUD exists.
  /// </summary>
  public static void Arrived(Player player, ZDOID predator, int move = 0) {
    if (player == null) return;
    VoreStomachRoom.Predator = predator;
    VoreStomachWalls.Forget();
    VoreBorrowedSkills.Offer(player, predator);
    if (!VoreStomachRoom.Enter(player, out string why)) {
      VorehallaPlugin.Log.LogWarning($"Stomach: failed to move inside — {why}");
      return;
    }
    VorehallaPlugin.Log.LogInfo("Stomach: prey is inside.");
    if (MessageHud.instance == null) return;
    IVoreHost host = VoreHost.For(predator);
    MessageHud.instance.ShowMessage(MessageHud.MessageType.Center,
      Greeting(predator, host, move), 0, null, false, true);
  }

  /// <summary>
  /// Tries three keys in order: the move-specific one (only when move is not 0), then the prefab
  /// one, then the gendered default. For a prefab named Wolf and move 2 the first key is
  /// vorehalla_greet_wolf_2.
  /// </summary>
  static string Greeting(ZDOID predator, IVoreHost host, int move) {
    string name = VoreHost.NameOf(predator, host);
    string prefab = PrefabNameOf(predator).ToLowerInvariant();
    if (!string.IsNullOrEmpty(prefab)) {
      string moveKey = $"vorehalla_greet_{prefab}_{move}";
      if (move != 0 && Has(moveKey)) return L.Get(moveKey, ("name", name));
      if (Has("vorehalla_greet_" + prefab))
        return L.Get("vorehalla_greet_" + prefab, ("name", name));
    }
    return L.Gendered("vorehalla_greet_default",
      host != null && host.Female, ("name", name));
  }

  /// <summary>
  /// A key counts as present if the current language, English or Russian has it.
  /// </summary>
  static bool Has(string key) =>
    TextTable.TryGet(key, L.Language, out string text) ||
    TextTable.TryGet(key, "English", out text) ||
    TextTable.TryGet(key, "Russian", out text);

  /// <summary>
  /// Returns an empty string when the object is not found, which makes Greeting skip the prefab
  /// keys.
  /// </summary>
  static string PrefabNameOf(ZDOID id) {
    ZNetScene scene = ZNetScene.instance;
    GameObject go = id != ZDOID.None && scene != null
      ? scene.FindInstance(id) : null;
    return go != null ? Utils.GetPrefabName(go) : "";
  }

  /// <summary>How far below its centre a victim's feet are.</summary>
  static float Underfoot(Character victim) {
    // Half the capsule height minus its centre offset, scaled: height 2, center.y 0.2 and scale
    // 1.5 give (1 − 0.2) × 1.5 = 1.2.
    CapsuleCollider col = victim != null ? victim.m_collider : null;
    if (col == null) return 0f;
    float scale = Mathf.Abs(victim.transform.lossyScale.y);
    return (col.height * 0.5f - col.center.y) * scale;
  }

  /// <summary>
  /// Turns off AI and every IPredatorAttack behaviour, inactive children included, then stops the
  /// body and makes it kinematic so physics no longer moves it.
  /// </summary>
  internal static void Settle(Character victim) {
    foreach (BaseAI ai in victim.GetComponentsInChildren<BaseAI>(true))
      ai.enabled = false;
    foreach (MonoBehaviour mb in
             victim.GetComponentsInChildren<MonoBehaviour>(true))
      if (mb is IPredatorAttack) mb.enabled = false;
    if (victim.m_body == null) return;
    victim.m_body.linearVelocity = Vector3.zero;
    victim.m_body.angularVelocity = Vector3.zero;
    victim.m_body.isKinematic = true;
  }

  /// <summary>
  /// Reverses Settle: AI and attacks back on, physics back on; velocities start from the zero
  /// Settle left.
  /// </summary>
  internal static void Loose(Character victim) {
    foreach (BaseAI ai in victim.GetComponentsInChildren<BaseAI>(true))
      ai.enabled = true;
    foreach (MonoBehaviour mb in
             victim.GetComponentsInChildren<MonoBehaviour>(true))
      if (mb is IPredatorAttack) mb.enabled = true;
    if (victim.m_body != null) victim.m_body.isKinematic = false;
  }

  public bool Holds(Character who) {
    ZNetView nv = who != null ? who.GetComponent<ZNetView>() : null;
    return nv != null && nv.IsValid() && HoldsId(nv.GetZDO().m_uid);
  }

  /// <summary>
  /// True for ids in either list; None is never held.
  /// </summary>
  public bool HoldsId(ZDOID id) =>
    id != ZDOID.None && (_victims.Contains(id) || _guests.Contains(id));

  public void Welcome(ZDOID player) {
    if (player == ZDOID.None) return;
    // Non-owners cannot change the list, so they ask the owner through VoreSync.
    if (!Owner) {
      VoreSync sync = _sync != null ? _sync : GetComponent<VoreSync>();
      sync?.AskWelcome(player);
      return;
    }
    if (_guests.Contains(player)) return;
    _guests.Add(player);
    Grow();
    Remember();
    Player local = Player.m_localPlayer;
    ZNetView localView = local != null ? local.GetComponent<ZNetView>() : null;
    // Health appears in the log only when the guest is the local player.
    bool mine = localView != null && localView.IsValid() &&
                localView.GetZDO().m_uid == player;
    VorehallaPlugin.Log.LogInfo($"{Title}: now also has a player inside" +
      (mine ? $" with {local.GetHealth():0.#} of {local.GetMaxHealth():0.#} hp" : "") +
      $"; total {Count}, bulge {Bulge():0.##}.");
  }

  /// <summary>
  /// Builds a log line naming each victim, marking those not loaded, and each guest.
  /// </summary>
  string Remains() {
    var parts = new List<string>();
    foreach (ZDOID id in _victims) {
      GameObject go = ZNetScene.instance != null
        ? ZNetScene.instance.FindInstance(id) : null;
      parts.Add($"beast {id}" +
        (go != null ? " (" + go.name + ")" : " (not in scene)"));
    }
    foreach (ZDOID id in _guests) parts.Add($"player {id}");
    return string.Join("; ", parts);
  }

  public void Forget(ZDOID player) {
    if (player == ZDOID.None) return;
    if (!Owner) {
      VoreSync sync = _sync != null ? _sync : GetComponent<VoreSync>();
      sync?.AskForget(player);
      return;
    }
    // Nothing happens, not even a save, when the player was not a guest.
    if (!_guests.Remove(player)) return;
    Grow();
    Remember();
    VorehallaPlugin.Log.LogInfo(
      $"{Title}: a player left {(Female ? "her" : "him")}, {Count} remain" +
      (Count > 0
        ? $" — beasts {_victims.Count}, players {_guests.Count}: {Remains()}"
        : "") + ".");
  }

  void Update() {
    Identify();
    // When ownership has just passed to this peer, the ledger is re-read so the new owner starts
    // from the last saved lists.
    if (_sync != null && _sync.Inherited) {
      Recall();
      VorehallaPlugin.Log.LogInfo($"{Title}: predator came under our " +
        $"ownership — victim list re-read, inside {Count}.");
    }
    // Non-owners only mirror: they re-read the ledger on a timer and show the synced bulge.
    if (!Owner) {
      if (Time.time > _rereadAt) {
        _rereadAt = Time.time + RereadEvery;
        Reread();
      }
      if (Count > 0 && Time.time > _mineAt) {
        _mineAt = Time.time + 5f;
        VorehallaPlugin.Trace($"[{Title}] inside {Count}, but predator is " +
          "NOT OURS — camera doesn't follow");
      }
      Grow();
    } else if (_self != null && _self.IsDead()) {
      Spill();
    } else if (Failing()) {
      if (Count > 0)
        VorehallaPlugin.Log.LogInfo($"{Title}: stomach is purging — health " +
          $"{_self.GetHealth():0.#} of {_self.GetMaxHealth():0.#} " +
          $"({_self.GetHealth() / Mathf.Max(1f, _self.GetMaxHealth()):P0}), " +
          $"threshold {PurgeShare:P0}.");
      Purge();
    } else {
      // Keeps the room with this predator while something is inside.
      if (Count > 0) VoreStomachRoom.Follow(Self, transform.position);
      Hold(Time.deltaTime);
      Grow();
    }
  }

  void Hold(float dt) {
    if (_victims.Count == 0) return;
    ZNetScene scene = ZNetScene.instance;
    if (scene == null) return;
    // Worked out once per frame, so every victim gets the same dose decision.
    bool dose = PoisonDue(ref _poisonAt);
    Vector3 centre = Centre;
    float floor = VoreStomachRoom.FloorLevel(Self, Style);
    // Health drained this frame: dt 0.02 with 1 second per point drains 0.02. Non-digesting
    // stomachs drain 0 but still hold and afflict.
    float drain = Digests
      ? dt / Mathf.Max(0.01f, SecondsPerHealthPoint) : 0f;
    bool changed = false;
    // Goes backwards so RemoveAt does not skip the next entry.
    for (int i = _victims.Count - 1; i >= 0; i--) {
      ZDOID id = _victims[i];
      GameObject go = scene.FindInstance(id);
      Character victim = go != null ? go.GetComponent<Character>() : null;
      Afflict(victim, dose);
      // Dead, or finished off and gone before it was seen dead.
      if (victim != null ? victim.IsDead() : _finished.Contains(id)) {
        // Removes the victim once it is seen dead, or once it was finished off and its object is
        // gone.
        _victims.RemoveAt(i);
        _spots.Remove(id);
        _unseen.Remove(id);
        _finished.Remove(id);
        changed = true;
        continue;
      }
      // Finished but not yet seen dead: it is neither moved nor drained again.
      if (_finished.Contains(id)) continue;
      // A missing victim is kept for up to Patience seconds of frames in which it is not found; at
      // 15 s in total it is dropped.
      if (victim == null) {
        _unseen.TryGetValue(id, out float missing);
        missing += dt;
        if (missing < Patience) {
          _unseen[id] = missing;
        } else {
          _victims.RemoveAt(i);
          _spots.Remove(id);
          _unseen.Remove(id);
          changed = true;
        }
        continue;
      }
      _unseen.Remove(id);
      // Settles it again if something made its body non-kinematic.
      if (victim.m_body != null && !victim.m_body.isKinematic) Settle(victim);
      if (!_spots.TryGetValue(id, out Vector3 spot)) spot = Vector3.zero;
      Vector3 at = centre + spot;
      // Height comes from the room floor plus Underfoot, not from the spot.
      at.y = floor + Underfoot(victim);
      victim.transform.position = at;
      if (victim.m_body != null) victim.m_body.position = at;
      float health = victim.GetHealth() - drain;
      // When the drain would take it to 0 or below, a hit of its health plus 10 is dealt instead
      // of setting the health, and it is marked finished. At 0.01 hp with a drain of 0.02, the hit
      // is 10.01.
      if (drain > 0f && health <= 0f) {
        HitData hit = new HitData();
        hit.m_damage.m_damage = victim.GetHealth() + 10f;
        hit.m_point = victim.GetCenterPoint();
        hit.m_dir = Vector3.up;
        victim.Damage(hit);
        _finished.Add(id);
        VorehallaPlugin.Trace($"[{Title}] " +
          victim.name.Replace("(Clone)", "") +
          " fully digested — finished off with real damage");
      } else {
        victim.SetHealth(health);
      }
    }
    // The ledger is written only when a victim was removed this frame.
    if (changed) Remember();
  }

  public void Died() {
    // Owners release everything; other peers only push out their own player.
    if (Owner) Spill(); else Free();
  }

  /// <summary>
  /// Frees the local player, empties the lists, releases any graves and retires the room.
  /// </summary>
  void Spill() {
    if (_spilled) return;
    _spilled = true;
    Free();
    Empty("died");
    int graves = VoreStomachRoom.Exhume(Self, transform.position);
    if (graves > 0)
      VorehallaPlugin.Log.LogInfo(
        $"{Title}: died — everyone released, graves too: {graves}.");
    VoreStomachRoom.Retire(Self);
  }

  void Free() {
    Player local = Player.m_localPlayer;
    // Acts only when the local player is inside this predator's room.
    if (local == null || VoreStomachRoom.Predator != Self ||
        !VoreStomachRoom.IsInside(local.transform.position)) return;
    if (!VoreStomachRoom.Escape(local, out string why))
      VorehallaPlugin.Log.LogWarning(
        $"{Title}: failed to push the player out — {why}");
  }

  void OnDestroy() {
    // No release while the scene is gone; otherwise logs why everyone is released, then frees the
    // local player.
    if (ZNetScene.instance == null) return;
    if (Count > 0) {
      Vector3 centre = VoreStomachRoom.CentreFor(Self);
      float distance = Vector2.Distance(new Vector2(centre.x, centre.z),
        new Vector2(transform.position.x, transform.position.z));
      VorehallaPlugin.Log.LogInfo($"{Title}: object destroyed — releasing " +
        $"everyone (inside {Count}, of them players {_guests.Count}); dead: " +
        (_self != null ? _self.IsDead().ToString() : "no object") + ", " +
        $"distance to own camera {distance:0.#} m against follow threshold " +
        $"{VoreStomachRoom.FollowWithin:0.#} m.");
    }
    Free();
  }

  bool Failing() {
    if (_self == null) return false;
    float max = _self.GetMaxHealth();
    // With max 200 and health 15 the share is 0.075, below the default 0.1. A max of 0 never
    // counts as failing.
    return max > 0f && _self.GetHealth() / max < PurgeShare;
  }

  void Purge() {
    // Frees the local player before emptying; an empty stomach does nothing.
    if (Count == 0) return;
    Free();
    Empty($"collapsed at {_self.GetHealth():0.#} of {_self.GetMaxHealth():0.#}");
  }

  /// <summary>
  /// Creatures found in the scene are dropped within 2 m of the predator and set loose; missing
  /// ones are only removed from the list. Guests are only removed from their list, since players
  /// are moved out through Free.
  /// </summary>
  void Empty(string why) {
    if (Count == 0) return;
    int released = Count;
    ZNetScene scene = ZNetScene.instance;
    Vector3 at = transform.position;
    foreach (ZDOID id in _victims) {
      GameObject go = scene != null ? scene.FindInstance(id) : null;
      Character victim = go != null ? go.GetComponent<Character>() : null;
      if (victim == null) continue;
      victim.transform.position = at + UnityEngine.Random.insideUnitSphere * 2f;
      Loose(victim);
    }
    _victims.Clear();
    _spots.Clear();
    _unseen.Clear();
    _guests.Clear();
    Grow();
    Remember();
    VorehallaPlugin.Log.LogInfo($"{Title}: {why}, released {released}.");
  }

  /// <summary>How much is inside, by the creatures' own volumes.</summary>
  public float Volume() {
    // Only loaded victims with a CreatureTable entry count. Guests count only while their position
    // is inside the room, or all of them when there is no scene.
    ZNetScene scene = ZNetScene.instance;
    float total = 0f;
    if (scene != null) {
      foreach (ZDOID id in _victims) {
        GameObject go = scene.FindInstance(id);
        ZNetView nv = go != null ? go.GetComponent<ZNetView>() : null;
        if (nv == null || !nv.IsValid()) continue;
        if (CreatureTable.TryGet(nv.GetZDO().GetPrefab(), out CreatureInfo info))
          total += info.Volume;
      }
    }
    if (CreatureTable.TryGet(PlayerPrefab.GetStableHashCode(),
                             out CreatureInfo player)) {
      if (scene == null) {
        total += player.Volume * _guests.Count;
      } else {
        foreach (ZDOID guest in _guests)
          if (Holding(scene, guest)) total += player.Volume;
      }
    }
    return total;
  }

  /// <summary>
  /// A guest counts while it is loaded, alive and positioned inside the stomach room.
  /// </summary>
  static bool Holding(ZNetScene scene, ZDOID guest) {
    if (guest == ZDOID.None) return false;
    GameObject go = scene.FindInstance(guest);
    if (go == null) return false;
    Character c = go.GetComponent<Character>();
    if (c == null || c.IsDead()) return false;
    return VoreStomachRoom.Swallowed(c.transform.position);
  }

  /// <summary>
  /// Volume 25 at the default rate gives 25, capped to 20.
  /// </summary>
  public float Bulge() => Mathf.Min(MaxBulge, Volume() * BulgePerVolume);

  /// <summary>
  /// Owners work out the bulge and publish it through VoreSync; others take the synced value. A
  /// belly component is added lazily once there is something to show.
  /// </summary>
  public void Grow() {
    if (_sync == null) _sync = GetComponent<VoreSync>();
    float bulge = Bulge();
    if (Owner) {
      if (_sync != null) _sync.Bulge = bulge;
    } else {
      bulge = _sync != null ? _sync.Bulge : 0f;
    }
    if (_belly == null) _belly = GetComponent<CreatureBelly>();
    if (_belly == null && BellyKind != null && bulge > 0f)
      _belly = (CreatureBelly)gameObject.AddComponent(BellyKind);
    _belly?.Aim(bulge);
  }

  /// <summary>
  /// The bulge as this peer shows it: computed on the owner, synced elsewhere.
  /// </summary>
  public float Shown =>
    Owner ? Bulge() : _sync != null ? _sync.Bulge : 0f;

  /// <summary>What is held inside, if anything.</summary>
  public string Describe() {
    // Lists each victim with its health, or "lost" when not loaded, then the guest count.
    ZNetScene scene = ZNetScene.instance;
    var parts = new List<string>();
    foreach (ZDOID id in _victims) {
      GameObject go = scene != null ? scene.FindInstance(id) : null;
      Character c = go != null ? go.GetComponent<Character>() : null;
      parts.Add(c == null
        ? "lost"
        : $"{c.name.Replace("(Clone)", "")} {c.GetHealth():0.#}hp");
    }
    if (_guests.Count > 0) parts.Add($"players {_guests.Count}");
    return parts.Count == 0
      ? "empty"
      : $"{string.Join(", ", parts)}; volume {Volume():0.##}, bulge {Bulge():0.##}";
  }
}
