using UnityEngine;

namespace Vorehalla.Core;

// The Deep Terror's own guts: the serpent's bag, wider and darker, with its own water line and
// a floor set so the prey wades at a fixed depth. Machinery ruled by SerpentStomach.
internal sealed class DeepTerrorStomach : SerpentStomach {
  /// <summary>
  /// Statics shared by every Deep Terror; changes take effect the next time Style or the rates are
  /// read.
  /// </summary>
  public static float HealthPerSecond = 0.5f;   // HP per second in his belly
  public static float WiderThanSerpent = 0.5f;  // meters added to the serpent bag's radius
  public static float WaterLevel = 0.2f;        // the bag's water line, as a share of its height
  public static float Wading = 0.9f;            // how many meters up the bag the floor sits

  // The taunt's own attack never counts as a swallow (SeaTaunt.cs).
  public override bool IsSwallow(Attack attack) => base.IsSwallow(attack) && !SeaTaunt.IsOurs(attack);
  public override string Title => "Deep Terror";
  public override bool Female => true;
  /// <summary>
  /// At 0.5 HP per second this is 2 seconds. The Max keeps a zero rate from dividing by zero.
  /// </summary>
  public override float SecondsPerHealthPoint => 1f / Mathf.Max(0.001f, HealthPerSecond);
  public override float EscapeShare => 0.1f;
  public override VoreStomachRoom.Style Style {
    get {
      var s = base.Style;   // the serpent's bag: radius, stretch and turn shared
      s.Radius += WiderThanSerpent;
      s.Tint = new Color(0.09f, 0.011f, 0.011f, 1f);  // nearly black with a warm red cast
      s.WaterLevel = WaterLevel;
      // The floor at Wading meters over the water line, kept inside the bag.
      float halfHeight = VoreStomachRoom.HalfHeight(s.Radius, s.Stretch, s.Turn);
      // The floor share comes from meters over the half height, minus the water line. Example:
      // half height 1.5 m gives 0.9/1.5 - 0.2 = 0.4. The clamp keeps it inside 0.05..0.98.
      s.FloorDepth = Mathf.Clamp(Wading / Mathf.Max(0.01f, halfHeight) - s.WaterLevel, 0.05f, 0.98f);
      return s;
    }
  }
}
