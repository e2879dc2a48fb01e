namespace Vorehalla.Dev;

/// <summary>The serpent's cradle has no named anchor: it is placed along the
/// bones alone, with the creature lying prone.</summary>
internal sealed class MistSerpentBelly : CreatureBelly
{
    protected override string Title => "Mist Serpent";
    protected override BellyTuning Set => Setup;

    /// <summary>
    /// Anchor stays empty and BoneOnly is set, so the cradle follows bones alone, with drop, tilt
    /// and lean all zero.
    /// </summary>
    public static readonly BellyTuning Setup = new()
    {
        Anchor = "",
        BoneOnly = true,
        BoneBelly = 1f,
        BoneSide = 1f,
        BoneAlong = 1f,
        BoneAlone = true,
        BoneDrop = 0f,
        BoneTilt = 0f,
        BoneLean = 0f,
        BoneGrowth = 0.12f,
        Pose = "prone",
    };
}
