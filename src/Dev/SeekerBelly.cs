/*
 * Supplies the Seeker Soldier's fixed BellyTuning and title to CreatureBelly through the two
 * overrides.
 */
namespace Vorehalla.Dev
{
    /// <summary>SeekerSoldier.</summary>
    internal sealed class SeekerBelly : CreatureBelly
    {
        protected override string Title { get { return "Seeker Soldier"; } }
        protected override BellyTuning Set { get { return Setup; } }

        /// <summary>
        /// One static instance, returned by Set every time, so a change to its fields is seen by
        /// every SeekerBelly; fields not set keep BellyTuning's defaults.
        /// </summary>
        public static readonly BellyTuning Setup = new BellyTuning
        {
            Anchor      = "tail",
            BoneOnly    = true,
            BoneBelly   = 1f,
            BoneSide    = 1f,
            BoneAlong   = 1f,
            BoneGrowth  = 0.072f,
            BoneDrop    = 0f,
            BoneTilt    = 0f,
            BoneLean    = 0f,
            BoneAlone   = false,
        };
    }
}
