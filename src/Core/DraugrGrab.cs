using UnityEngine;

namespace Vorehalla.Core;

// A draugr's swing made to match the grab: the instant an attack that counts as a swallow starts,
// the grab gesture plays, and its pace is set so the swing and the gesture end together.
internal sealed class DraugrGrab : MonoBehaviour {
  private Humanoid _humanoid;
  private ZNetView _nview;
  private PredatorStomach _stomach;
  private VoreGrabAnimation _grab;             // the grab gesture
  private AnimationPace _pace;                 // its playback speed
  private Animator _animator;

  public static bool Enabled = true;
  public static float Stretch = 1f;        // multiplier on the gesture's own length
  /// <summary>
  /// Unlike the charge, no valid net view counts as owner, so an offline draugr still plays the
  /// grab.
  /// </summary>
  private bool Owner => _nview == null || !_nview.IsValid() || _nview.IsOwner();
  private bool _played;                // the current swing's gesture already started
  private bool _paced;

  private void Awake() {
    _humanoid = GetComponent<Humanoid>();
    _nview = GetComponent<ZNetView>();
    _stomach = GetComponent<PredatorStomach>();
    _grab = GetComponent<VoreGrabAnimation>();
    _pace = GetComponent<AnimationPace>();
    _animator = GetComponentInChildren<Animator>();
    if (_grab == null) VorehallaPlugin.Log.LogWarning("Draugr grab: '" + name + "' has no grab animation — the swing stays a plain axe swing.");
    else _grab.Standalone = true;
  }

  private void Update() {
    if (!Enabled || _grab == null || _humanoid == null) return;
    if (!Owner) return;   // the owner plays it
    // The swing ended: restore the pace and re-arm for the next swing.
    if (!_humanoid.InAttack()) { if (_paced) Release(); _played = false; return; }   // ready for the next swing
    // Pacing is retried every frame until the clip length can be read.
    if (_played) { Pace(); return; }                                                 // gesture running, pacing may still be due
    if (_stomach == null || !_stomach.IsSwallow(_humanoid.m_currentAttack)) return;     // not a swallowing swing
    _played = true;
    _grab.PlayNetworked();   // shown on the other clients too, through the gesture's own RPC
    VorehallaPlugin.Trace("[draugr grab] " + name + ": gesture started.");
    Pace();
  }

  // Matches the gesture to the swing's length, once per swing, as soon as the swing's clip is current.
  private void Pace() {
    if (_paced || _pace == null || _animator == null) return;
    // During a transition the state info may still be the previous clip, giving the wrong length.
    if (_animator.IsInTransition(0)) return;   // the swing's own clip still fading in — its length next frame
    float swing = _animator.GetCurrentAnimatorStateInfo(0).length;
    float grab = VoreGrabAnimation.Length * Mathf.Max(.05f, Stretch);   // the gesture's length in seconds
    // A zero length would give an infinite or zero pace.
    if (swing <= .01f || grab <= .01f) return;
    _paced = true;
    // For example, a 1.2 s swing against a 0.8 s gesture gives 1.5.
    _pace.Striking = swing / grab;
    VorehallaPlugin.Trace($"[draugr grab] {name}: swing {swing:0.00} s matched to gesture {grab:0.00} s, " +
      $"pace x{_pace.Striking:0.00}.");
  }

  private void Release() {
    _paced = false;
    if (_pace != null) _pace.Striking = 1f;
  }

  /// <summary>
  /// Disabling mid-swing would otherwise leave Striking at the matched value.
  /// </summary>
  private void OnDisable() { if (_paced) Release(); }   // never leave the pace changed
}
