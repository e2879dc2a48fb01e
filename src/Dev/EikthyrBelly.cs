namespace Vorehalla.Dev;

/// <summary>Eikthyr is a stag: the Pelvis at the back, then the Spine, Neck, Head.
/// The anchor sits on the Spine with the Pelvis sharing the cradle, and the legs
/// are skipped. Pose is prone.</summary>
internal sealed class EikthyrBelly : CreatureBelly
{
    protected override string Title => "Eikthyr";
    protected override BellyTuning Set => Setup;

    public static readonly BellyTuning Setup = new()
    {
        Anchor = "Spine", Second = "Pelvis", SecondShare = 0.5f,
        Pose = "prone",
        Region = 1f, Lateral = 1f, Growth = 1f, Sag = 0f,
        Skip = "L Thigh, R Thigh, L Calf, R Calf, L HorseLink, R HorseLink, L Foot, R Foot, L UpperArm, R UpperArm, L Forearm, R Forearm, L Hand, R Hand",
    };
}
