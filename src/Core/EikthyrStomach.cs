using System;
using UnityEngine;

namespace Vorehalla.Core
{
    // Eikthyr. He takes his prey by sitting on it (EikthyrSit) and has a stomach with water in
    // it.
    internal sealed class EikthyrStomach : PredatorStomach
    {
        public const int SitMove = 1;

        public override string Title => "Eikthyr";

        /// <summary>
        /// That is 1.5 health points digested per second.
        /// </summary>
        public override float SecondsPerHealthPoint => 2f / 3f;
        public override float MaxPrey => 20f;

        /// <summary>
        /// Uses &lt;= where the base uses &lt;, so prey of exactly 20 still fits.
        /// </summary>
        public override bool Fits(float volume) => volume <= MaxPrey;

        public override string SwallowAnimation => "attack1";

        public override Type[] OwnMoves => new[] { typeof(EikthyrSit), typeof(EikthyrSwing) };

        public override float EscapeShare => 0.15f;

        // No faction of his own
        public override Character.Faction? Faction => null;

        public override VoreStomachRoom.Style Style => new VoreStomachRoom.Style
        {
            Radius = 1.7f, Stretch = 0.8f, Turn = 90f,
            Water = true, WaterLevel = 0f
        };
    }
}
