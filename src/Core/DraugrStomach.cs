using System;
using UnityEngine;

namespace Vorehalla.Core;

// A draugr's guts: his attack swing is the grab. His own moves (VoreGrabAnimation,
// AnimationPace, DraugrGrab) play the grab gesture and match it to the swing.
internal abstract class DraugrStomach : PredatorStomach {
  /// <summary>
  /// The plain attack animation is his swallow, so every swing is a grab.
  /// </summary>
  public override string SwallowAnimation => "attack";   // the swing is a grab
  /// <summary>
  /// DraugrGrab reads the other two in Awake; without VoreGrabAnimation it only warns and does
  /// nothing.
  /// </summary>
  public override Type[] OwnMoves => new[] { typeof(VoreGrabAnimation), typeof(AnimationPace), typeof(DraugrGrab) };
  public override float MaxPrey => 5f;
  public override bool Fits(float volume) => volume <= MaxPrey;
  public override float MaxLoad => 10f;
  public override float SecondsPerHealthPoint => 1f;   // one health point per second
  public override float EscapeShare => 0.15f;          // partial slip-out
  /// <summary>
  /// Null leaves the draugr's faction as it is.
  /// </summary>
  public override Nullable<Character.Faction> Faction => null;
  public override VoreStomachRoom.Style Style => new VoreStomachRoom.Style {
    Tint = new Color(.42f, .17f, .16f, 1f),
    WaterTint = new Color(.16f, .05f, .04f, 1f),
    Ambient = new Color(.45f, 0f, 0f, 1f), Sun = new Color(.16f, .05f, .05f, 1f),
  };
}
