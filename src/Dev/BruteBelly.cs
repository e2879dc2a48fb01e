namespace Vorehalla.Dev;

/// <summary>
/// Fuling Berserker.
///
/// Spine1 is the front bone, Hip2 and Hip the ones behind it; the legs are
/// left out of the belly. Sag is given in degrees: 30 for the front bone,
/// 60 for the third.
/// </summary>
internal sealed class BruteBelly : CreatureBelly
{
    protected override string Title => "Fuling Berserker";

    /// <summary>
    /// Returns the shared static Setup, so editing it changes every instance.
    /// </summary>
    protected override BellyTuning Set => Setup;

    /// <summary>
    /// Sag values go through Slope and are stored as tangents: 30 degrees is about 0.577 and 60
    /// about 1.732. Hip2 is both Second, with a share of 0, and in Skip.
    /// </summary>
    public static readonly BellyTuning Setup = new BellyTuning
    {
        Anchor = "Spine1",
        Second = "Hip2",
        Third = "Hip",
        AnchorShare = 0.5f,
        SecondShare = 0f,
        ThirdShare = 0.7f,

        Sag = BellyTuning.Slope(30),
        SecondSag = 0f,
        ThirdSag = BellyTuning.Slope(60),
        UpperSag = 0f,

        EndTaper = 0.5f,
        Back = -0.15f,
        Pose = "upright",
        Region = 1.5f,
        Growth = 3f,
        Ball = 1f,
        Pitch = 15f,
        BulgeScale = 0.4f,

        Skip = "Hip2, uppoerleg.l, lowerleg.l, foot.l, footmid.l, footfront.l, " +
               "uppoerleg.r, lowerleg.r, foot.r, footmid.r, footfront.r",
    };
}
