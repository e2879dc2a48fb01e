/*
 * Supplies this creature's fixed BellyTuning to CreatureBelly, with Title returning "Vile".
 */
namespace Vorehalla.Dev
{
    /// <summary>Unbjorn.</summary>
    internal sealed class UnbjornBelly : CreatureBelly
    {
        protected override string Title { get { return "Vile"; } }
        protected override BellyTuning Set { get { return Setup; } }

        /// <summary>
        /// Single static instance returned by Set; unset fields keep BellyTuning's defaults.
        /// </summary>
        public static readonly BellyTuning Setup = new BellyTuning
        {
            Anchor      = "Abdomen",
            Pose        = "prone",
            Region      = 2f,
            Lateral     = 1f,
            Growth      = .3f,
            BoneGrowth  = .06f,
            BoneTilt    = 60f,
            TiltAtFull  = 20f,
        };
    }
}
