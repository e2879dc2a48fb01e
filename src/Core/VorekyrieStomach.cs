using UnityEngine;

namespace Vorehalla.Core
{
    /// <summary>
    /// What the Vorekyrie's stomach looks like to anything that cares.
    /// </summary>
    internal sealed class VorekyrieStomach : PredatorStomach
    {
        public override bool Female => true;

        /// <summary>Higher levels digest faster.</summary>
        public override float SecondsPerHealthPoint
        {
            get
            {
                var c = GetComponent<Character>();
                int level = c != null ? c.GetLevel() : 1;
                float healthPerSecond = level >= 3 ? 1.5f : level >= 2 ? 1f : 0.5f;
                return 1f / healthPerSecond;
            }
        }
    }
}
