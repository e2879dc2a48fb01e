using System;
using UnityEngine;

namespace Vorehalla.Core;

// The cultist's guts: he doesn't digest, and he swallows with a borrowed claw swing
// (FenringBite.Borrow) instead of a bite.
internal sealed class CultistStomach : PredatorStomach {
  public override string Title => "Cultist";
  public override float FirePerSecond => 1f;
  /// <summary>
  /// He never digests: what he swallows stays in him.
  /// </summary>
  public override bool Digests => false;
  public const string ClawAnimation = "attack_claw";
  private const string ClawClip = "ClawAttackCultist";
  public override string SwallowAnimation => ClawAnimation;                  // his animator carries it: swings and eats by it
  public override Type BellyKind => typeof(Vorehalla.Dev.CultistBelly);
  /// <summary>
  /// The stock claw clip is copied onto his prefab so SwallowAnimation can trigger it by name.
  /// </summary>
  public override void Prepare(GameObject prefab, ZNetScene scene) => FenringBite.Borrow(prefab, scene, ClawClip);   // claw over bite
  public override VoreStomachRoom.Style Style => new VoreStomachRoom.Style { WaterTint = new Color(1f, 0.52f, 0.1f, 1f), WaterDepth = 0.5f };   // an orange pool at his feet
}
