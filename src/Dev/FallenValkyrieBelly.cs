namespace Vorehalla.Dev;

/// <summary>Fallen Valkyrie, anchored to the spine1 bone like the Vorekyrie,
/// but on her own model, held upright.</summary>
internal sealed class FallenValkyrieBelly : CreatureBelly
{
    protected override string Title => "Fallen Valkyrie";
    protected override BellyTuning Set => Setup;

    public static readonly BellyTuning Setup = new()
    {
        Anchor = "spine1",
        Pose = "upright",
        Region = 2f,
        Lateral = 0.6f,
    };
}
