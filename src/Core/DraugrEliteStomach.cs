/*
 * Gives the elite draugr its own title, belly type and poison values, overriding those
 * DraugrStomach declares.
 */
using System;

namespace Vorehalla.Core
{
    // The elite draugr.
    internal sealed class DraugrEliteStomach : DraugrStomach
    {
        public override string Title => "Draugr Elite";
        public override Type BellyKind => typeof(Dev.DraugrEliteBelly);
        public override float PoisonDose => 5f;
        public override float PoisonEvery => 3f;
    }
}
