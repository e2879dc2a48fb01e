/*
 * Supplies the wolf's settings to the shared CreatureBelly behaviour: the title "Wolf" and one
 * static BellyTuning anchored on Spine1, with Spine2 at half share, a prone pose and the leg and
 * arm bones listed for skipping.
 */
using HarmonyLib;
using UnityEngine;

namespace Vorehalla.Dev;

internal sealed class WolfBelly : CreatureBelly
{
    protected override string Title => "Wolf";
    protected override BellyTuning Set => Setup;

    public static readonly BellyTuning Setup = new()
    {
        Anchor = "Spine1", Second = "Spine2", SecondShare = 0.5f,
        Pose = "prone",
        Region = 1f, Lateral = 1f, Growth = 1f, Sag = 0f,
        Skip = "L Thigh, R Thigh, L Calf, R Calf, L HorseLink, R HorseLink, L Foot, R Foot, L UpperArm, R UpperArm, L Forearm, R Forearm, L Hand, R Hand",
    };
}
