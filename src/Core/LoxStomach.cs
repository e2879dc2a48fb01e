using System;
using Vorehalla.Data;

namespace Vorehalla.Core;

/// <summary>Lox's stomach. It has its own room shape with water, which sits
/// just below the room's origin.</summary>
internal sealed class LoxStomach : PredatorStomach
{
    public override string Title                => "Lox";
    public override System.Type BellyKind         => typeof(Vorehalla.Dev.LoxBelly);
    /// <summary>
    /// A new Style is built on every read, so changes to a returned one are not kept.
    /// </summary>
    public override VoreStomachRoom.Style Style => new()
    {
        Turn = 90f, Radius = 2.0f, Stretch = 0.6f, Water = true, WaterLevel = -0.2f
    };
    public override float     SecondsPerHealthPoint => 2f;
    public override float     MaxPrey               => 20f;
    public override string    SwallowAnimation      => "attack_bite";
}
