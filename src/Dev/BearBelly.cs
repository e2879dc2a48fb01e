/*
 * Gives the shared CreatureBelly lab its bear tuning: anchored on Abdomen with no second bone, a
 * prone pose, and the upper and lower leg bones listed under Skip.
 */
using UnityEngine;

namespace Vorehalla.Dev;

// bear-belly lab target: one bone, Abdomen
internal sealed class BearBelly : CreatureBelly
{
    protected override string Title => "Bear";
    protected override BellyTuning Set => Setup;

    /// <summary>
    /// Unlike the asksvin tuning, this one sets BoneGrowth and leaves Sag at its default.
    /// </summary>
    public static readonly BellyTuning Setup = new BellyTuning
    {
        Anchor = "Abdomen", Skip = "Front_UpperLeg.R, Front_UpperLeg.L, Front_LowerLeg.R, " +
                                   "Front_LowerLeg.L, Back_UpperLeg.R, Back_UpperLeg.L, " +
                                   "Back_LowerLeg.R, Back_LowerLeg.L, ",
        Pose = "prone", Region = 2f, Lateral = 1f, Growth = 0.3f, BoneGrowth = 0.06f,
    };
}
