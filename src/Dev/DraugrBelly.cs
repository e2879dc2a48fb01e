namespace Vorehalla.Dev;

/// <summary>Draugr, an upright humanoid. No bone is named: the anchor is picked
/// from the mesh (vorehalla_draugr_bones lists the rig).</summary>
internal sealed class DraugrBelly : CreatureBelly
{
    protected override string Title => "Draugr";
    protected override BellyTuning Set => Setup;

    public static readonly BellyTuning Setup = new()
    {
        Pose = "upright",
        Region = 1.5f,
        Growth = 3f,
        Ball = 1f,
        Pitch = 15f,
        BulgeScale = 0.4f,
    };
}
