using UnityEngine;

namespace Vorehalla.Dev;

/// <summary>Moose is a four-legged animal with a chest and a horizontal back.
/// Pose is prone. The anchor sits on the spine, with two more spine bones
/// sharing the cradle, and the legs are skipped so that no cradle follows a
/// limb.</summary>
internal sealed class MooseBelly : CreatureBelly
{
    protected override string Title => "Moose";
    protected override BellyTuning Set => Setup;

    /// <summary>
    /// The anchor sits on spine.003. Spine.005 takes half of the cradle's weight and spine.002
    /// takes 0.4. Skip names every front and hind leg bone on both sides, so no limb bone moves the
    /// cradle.
    /// </summary>
    public static readonly BellyTuning Setup = new()
    {
        Anchor = "DEF-spine.003",
        Second = "DEF-spine.005",
        SecondShare = 0.5f,
        Third = "DEF-spine.002",
        ThirdShare = 0.4f,
        Pose = "prone",
        Region = 2f,
        Lateral = 1f,
        Growth = 1f,
        Sag = 0f,
        Ball = 1f,
        Pitch = 20f,
        Skip = "DEF-upper_arm.L, DEF-upper_arm.L.001, DEF-forearm.L, DEF-forearm.L.001, " +
               "DEF-forefoot.L, DEF-forefoot.L.001, DEF-f_toe.L, DEF-f_hoof.L, " +
               "DEF-upper_arm.R, DEF-upper_arm.R.001, DEF-forearm.R, DEF-forearm.R.001, " +
               "DEF-forefoot.R, DEF-forefoot.R.001, DEF-f_toe.R, DEF-f_hoof.R, " +
               "DEF-thigh.L, DEF-thigh.L.001, DEF-lower_leg.L, DEF-lower_leg.L.001, " +
               "DEF-hind_foot.L, DEF-hind_foot.L.001, DEF-r_toe.L, DEF-r_hoof.L, " +
               "DEF-thigh.R, DEF-thigh.R.001, DEF-lower_leg.R, DEF-lower_leg.R.001, " +
               "DEF-hind_foot.R, DEF-hind_foot.R.001, DEF-r_toe.R, DEF-r_hoof.R",
    };
}
