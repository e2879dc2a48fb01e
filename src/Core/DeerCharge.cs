using UnityEngine;

namespace Vorehalla.Core;

// The stag's charge: all of its logic lives in ChargeAttack (Core/ChargeAttack.cs); here is
// tuning and voice cues only.
internal sealed class DeerCharge : ChargeAttack {
  /// <summary>
  /// Static, so every stag shares this one tuning instance.
  /// </summary>
  public static readonly ChargeTuning Setup = new ChargeTuning();   // this charge's own numbers
  protected override ChargeTuning Set => Setup;
  protected override string Title => "Deer";
  protected override VoreCue StompCue => VoreCue.DeerStomp;
  protected override VoreCue NodCue => VoreCue.DeerNod;
}
