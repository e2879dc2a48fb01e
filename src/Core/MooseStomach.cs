using System;
using UnityEngine;
using Vorehalla.Dev;

namespace Vorehalla.Core
{
    // A moose: swallows with its charge rather than a bite animation.
    internal sealed class MooseStomach : PredatorStomach
    {
        public override string Title => "Moose";
        /// <summary>
        /// Half a second per health point, which is two health per second.
        /// </summary>
        public override float SecondsPerHealthPoint => 0.5f;
        public override string SwallowAnimation => null; // the charge has its own motion
        public override Type[] OwnMoves => new[] { typeof(MooseCharge) };
        public override Type BellyKind => typeof(MooseBelly);
    }
}
