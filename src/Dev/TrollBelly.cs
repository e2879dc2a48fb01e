/*
 * Supplies the Troll's fixed BellyTuning and title to CreatureBelly through the two overrides.
 */
namespace Vorehalla.Dev
{
    /// <summary>Troll.</summary>
    internal sealed class TrollBelly : CreatureBelly
    {
        protected override string Title { get { return "Troll"; } }
        protected override BellyTuning Set { get { return Setup; } }

        /// <summary>
        /// Single static instance returned by Set; unset fields keep BellyTuning's defaults.
        /// </summary>
        public static readonly BellyTuning Setup = new BellyTuning
        {
            Anchor      = "Spine1",
            Second      = "Spine0",
            SecondShare = .6f,
            Pose        = "upright",
            Backwards   = true,
            Region      = 3f,
            Growth      = .4f,
            SideGrowth  = 2f,
        };
    }
}
