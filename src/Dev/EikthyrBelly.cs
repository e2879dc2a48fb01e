namespace Vorehalla.Dev;

/// <summary>Eikthyr is a stag on the wolf's rig names: the anchor sits on Spine1 with
/// Spine2 sharing the cradle, and the legs are skipped. Pose is prone.</summary>
internal sealed class EikthyrBelly : CreatureBelly
{
    protected override string Title => "Eikthyr";
    protected override BellyTuning Set => Setup;

    public static readonly BellyTuning Setup = new()
    {
        Anchor = "Spine1", Second = "Spine2", SecondShare = 0.5f,
        Pose = "prone",
        Region = 2f, Lateral = 1f, Growth = 1f, Sag = 0f,   // a Lox-sized body: the wolf's region finds no skin
        Skip = "L Thigh, R Thigh, L Calf, R Calf, L HorseLink, R HorseLink, L Foot, R Foot, L UpperArm, R UpperArm, L Forearm, R Forearm, L Hand, R Hand",
    };
}
