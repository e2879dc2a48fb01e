/*
 * Describes the bear as a predator that swallows with "attack_bite", takes prey up to volume 20,
 * and uses its own belly type and a stomach room with water and a 90 degree turn.
 */
using System;
namespace Vorehalla.Core
{
    internal sealed class BearStomach : PredatorStomach
    {
        public override string Title => "Bear";

        public override float MaxPrey => 20f;

        public override string SwallowAnimation => "attack_bite";

        public override System.Type BellyKind => typeof(Vorehalla.Dev.BearBelly);

        public override VoreStomachRoom.Style Style => new VoreStomachRoom.Style
        {
            Radius  = 1.7f,
            Stretch = 0.8f,
            Water   = true,
            Turn    = 90f,
            WaterLevel = 0f,
        };
    }
}
