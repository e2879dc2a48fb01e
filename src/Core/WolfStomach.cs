using System;
namespace Vorehalla.Core
{
    internal sealed class WolfStomach : PredatorStomach
    {
        public override string Title => "Wolf";

        public override string SwallowAnimation => "attack2";

        public override System.Type BellyKind => typeof(Vorehalla.Dev.WolfBelly);
    }
}
