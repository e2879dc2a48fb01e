using UnityEngine;

namespace Vorehalla.Dev;

/// <summary>
/// Swallow-and-hold attachment for the Vorekyrie, anchored to the spine1 bone
/// with the swallowed player held upright.
/// </summary>
internal sealed class VorekyrieBelly : CreatureBelly
{
    public static readonly BellyTuning Setup = new BellyTuning
    {
        Anchor = "spine1",
        Pose = "upright",
        Region = 2f,
        Lateral = 0.6f,
    };

    protected override string Title => "Vorekyrie";

    protected override Transform Model => transform.Find(Vorekyrie.LookName);

    protected override BellyTuning Set => Setup;
}
