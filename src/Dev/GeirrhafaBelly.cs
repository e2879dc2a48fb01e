namespace Vorehalla.Dev;

/// <summary>Geirrhafa is a Fenring cultist, on the Cultist's rig: Spine1 in front, Hips and
/// Spine behind it; tail and legs are left out of the belly.</summary>
internal sealed class GeirrhafaBelly : CreatureBelly
{
    protected override string Title => "Geirrhafa";
    protected override BellyTuning Set => Setup;

    public static readonly BellyTuning Setup = new()
    {
        Anchor = "Spine1", Second = "Hips", Third = "Spine",
        AnchorShare = 0.5f, SecondShare = 0f, ThirdShare = 0.7f,
        Sag = BellyTuning.Slope(30), SecondSag = 0f, ThirdSag = BellyTuning.Slope(60), UpperSag = 0f,
        EndTaper = 0.5f,
        Pose = "upright", Ball = 1f, Pitch = 30f,
        Growth = 3f, BulgeScale = 0.4f,
        Region = 1.155f, Back = -0.1155f,
        Skip = "Hips, Tail1, Tail2, Tail3, Tail4, " +
               "RightUpLeg, Rightmidleg, RightLowLeg, RightFoot, RightToeBase, " +
               "LeftUpLeg, Leftmidleg, LeftLowLeg, LeftFoot, LeftToeBase",
    };
}
