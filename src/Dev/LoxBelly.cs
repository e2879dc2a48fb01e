namespace Vorehalla.Dev;

/// <summary>Lox is a four-legged animal with a horizontal back. Pose is prone.
/// No bone is named: the anchor is picked from the mesh
/// (vorehalla_lox_bones lists the rig).</summary>
internal sealed class LoxBelly : CreatureBelly
{
    protected override string Title => "Lox";
    protected override BellyTuning Set => Setup;

    public static readonly BellyTuning Setup = new()
    {
        Pose = "prone",
        Region = 2f,
        Lateral = 1f,
        Growth = 1f,
        Sag = 0f,
        Ball = 1f,
        Pitch = 20f,
    };
}
