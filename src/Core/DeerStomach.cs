using System;
using UnityEngine;

namespace Vorehalla.Core;

// The stag's guts: small meals only, digested slowly (one health point every two seconds).
internal sealed class DeerStomach : PredatorStomach {
  public override string Title => "Deer";
  /// <summary>
  /// Two seconds per health point.
  /// </summary>
  public override float SecondsPerHealthPoint => 2f;   // half a health point per second
  public override float MaxPrey => 5f;
  /// <summary>
  /// Inclusive: a meal of exactly MaxPrey still fits.
  /// </summary>
  public override bool Fits(float volume) => volume <= MaxPrey;
  public override float MaxLoad => 6f;
  public override string SwallowAnimation => null;      // no swallow clip of his own
  public override Type BellyKind => typeof(Vorehalla.Dev.DeerBelly);
  public override bool Friendly(Character other) => other != null    // deer and boars are one herd for him
    && Utils.GetPrefabName(other.gameObject) is "Deer" or "Boar";
  public override float EscapeShare => 0.2f;
  public override VoreStomachRoom.Style Style => new VoreStomachRoom.Style { Radius = 0.9f, Stretch = 1.2f, Water = true, WaterLevel = 0f };   // small bag with water at the bottom
}
