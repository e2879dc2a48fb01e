namespace Vorehalla.Dev;

/// <summary>Lox is a four-legged animal with a horizontal back. Pose is prone.
/// The anchor sits on Spine1 with Spine2 sharing the cradle, and the legs are
/// skipped so that no cradle follows a limb.</summary>
internal sealed class LoxBelly : CreatureBelly
{
    protected override string Title => "Lox";
    protected override BellyTuning Set => Setup;

    public static readonly BellyTuning Setup = new()
    {
        Anchor = "Spine1",
        Second = "Spine2",
        SecondShare = 0.5f,
        Pose = "prone",
        Region = 2f,
        Lateral = 1f,
        Growth = 1f,
        Sag = 0f,
        Ball = 1f,
        Pitch = 20f,
        Skip = "L Thigh, R Thigh, L Calf, R Calf, L HorseLink, R HorseLink, L Foot, R Foot, " +
               "L UpperArm, R UpperArm, L Forearm, R Forearm, L Hand, R Hand",
    };
}
