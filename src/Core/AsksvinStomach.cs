/*
 * Describes the Asksvin as a predator that swallows with its bite attack and accepts prey of
 * volume up to 10. It has float.MaxValue as its load cap and a 0.125 escape share, and it supplies
 * its belly type and its stomach room style.
 */
using System;

namespace Vorehalla.Core
{
    internal sealed class AsksvinStomach : PredatorStomach
    {
        /// <summary>Атака укусом.</summary>
        public const string BiteAnimation = "attack_bite";

        public override string Title => "Asksvin";

        public override string SwallowAnimation => BiteAnimation;

        public override float MaxPrey => 10f;

        public override bool Fits(float volume) => volume <= MaxPrey;

        public override float MaxLoad => float.MaxValue;

        public override float EscapeShare => 0.125f;

        public override Type BellyKind => typeof(Vorehalla.Dev.AsksvinBelly);

        public override VoreStomachRoom.Style Style => new VoreStomachRoom.Style
        {
            Radius  = 0.90f,
            Stretch = 1.2f,
            Water   = true,
            WaterLevel = 0f,
        };
    }
}
