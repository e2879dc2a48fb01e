/*
 * Gives the shared CreatureBelly lab its Asksvin tuning: anchored on Spine2 with Spine3 as the
 * second bone, a prone pose, no sag, and every front and back leg bone listed under Skip.
 */
using UnityEngine;

namespace Vorehalla.Dev;

// asksvin-belly lab target: two bones, Spine2 and Spine3, a half to each
internal sealed class AsksvinBelly : CreatureBelly
{
    protected override string Title => "Asksvin";
    protected override BellyTuning Set => Setup;

    /// <summary>
    /// Static and read-only, so Set hands the same tuning instance to every caller.
    /// </summary>
    public static readonly BellyTuning Setup = new BellyTuning
    {
        Anchor = "Spine2", Second = "Spine3", SecondShare = 0.5f,
        Pose = "prone", Region = 1.5f, Lateral = 1f, Growth = 1f,
        Sag = 0f,
        Skip = "L.FrontUpperLeg1, L.FrontUpperLeg2, L.FrontLowerLeg, L.FrontFoot, " +
               "L.FrontToe, R.FrontUpperLeg1, R.FrontUpperLeg2, R.FrontLowerLeg, " +
               "R.FrontFoot, R.FrontToe, L.BackUpperLeg, L.BackLowerLeg, " +
               "L.BackFoot, L.BackToe, R.BackUpperLeg, R.BackLowerLeg, R.BackFoot, R.BackToe",
    };
}
