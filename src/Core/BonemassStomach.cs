using System;
using UnityEngine;

namespace Vorehalla.Core;

/// <summary>Bonemass: swallows with his spit.</summary>
internal sealed class BonemassStomach : PredatorStomach
{
    public override string Title => "Bonemass";

    /// <summary>The animation the swallow is called under.</summary>
    public override string SwallowAnimation => BonemassSpit.Animation;

    /// <summary>Only the spit copy's attack swallows.</summary>
    public override bool IsSwallow(Attack attack) => BonemassSpit.IsOurs(attack);

    public override Type[] OwnMoves => [typeof(BonemassSpit)];

    /// <summary>Sets up the spit on the prefab.</summary>
    public override void Prepare(GameObject prefab, ZNetScene scene) => BonemassSpit.Split(prefab);

    /// <summary>
    /// No faction of his own.
    /// </summary>
    public override Character.Faction? Faction => null;

    public override float SecondsPerHealthPoint => 1f;

    public override float PoisonDose => 5f;

    /// <summary>
    /// 0.05, far below the blobs' 0.3.
    /// </summary>
    public override float EscapeShare => 0.05f;

    public override float MaxPrey => 20f;

    public override VoreStomachRoom.Style Style => new()
    {
        Radius = 2f,
        Stretch = 0.6f,
        Water = true,
        WaterLevel = -0.2f,
        Material = "Bonemass",
        MaterialName = "mud",
        Tint = new Color(0.30f, 0.90f, 0.15f, 1f),
        WaterTint = new Color(0.16f, 0.45f, 0.07f, 1f)
    };
}
