using Vorehalla.Core;
using UnityEngine;

namespace Vorehalla.Dev;

/// <summary>
/// One creature's belly, as a set of settings.
/// </summary>
internal sealed class BellyTuning
{
    /// <summary>
    /// No default. BruteBelly sets Back to -0.15 and leaves Down at zero.
    /// </summary>
    public float Back;
    public float Down;

    /// <summary>Turns degrees into a slope, clamped to ±85 degrees.</summary>
    public static float Slope(float degrees) => Mathf.Tan(Mathf.Clamp(degrees, -85f, 85f) * Mathf.Deg2Rad);

    /// <summary>The bone pulled towards the front.</summary>
    public string Anchor = "";

    /// <summary>Which rest pose to grow it in, "upright", "prone" or "zup".</summary>
    public string Pose = "upright";

    /// <summary>Height of the belly's vertical range — how far up it reaches.</summary>
    public float Region = 1f;

    /// <summary>Width of the acceptance band.</summary>
    public float Lateral = 1f;

    /// <summary>Depth of the acceptance band, in front and behind.</summary>
    public float Along = 1f;

    /// <summary>Bones, comma-separated, whose vertices are left alone entirely.</summary>
    public string Skip = "";

    /// <summary>Whether a vertex also behind the anchor counts.</summary>
    public bool Backwards = false;

    /// <summary>Share of the shape the front bone itself carries.</summary>
    public float AnchorShare = 1f;

    /// <summary>The second bone, most often the pelvis.</summary>
    public string Second = "";

    /// <summary>
    /// Half by default, like ThirdShare. BruteBelly sets this to 0 and the third to 0.7.
    /// </summary>
    public float SecondShare = 0.5f;

    /// <summary>The third bone, most often a hip.</summary>
    public string Third = "";

    public float ThirdShare = 0.5f;

    /// <summary>How far the first bone's part sags.</summary>
    public float Sag = VoreBellyMesh.DefaultSag;

    /// <summary>The second bone's sag.</summary>
    public float SecondSag = 0f;

    /// <summary>The third bone's sag.</summary>
    public float ThirdSag = 0f;

    /// <summary>How far the stomach's top lags, easing the seam.</summary>
    public float UpperSag = VoreBellyMesh.DefaultUpperSag;

    public bool SagOn = true;

    /// <summary>How far the belly reaches between empty and full.</summary>
    public float Growth = 1f;

    /// <summary>Scales the whole deformation at full size.</summary>
    public float BulgeScale = 1f;

    /// <summary>How far the belly narrows towards its far end.</summary>
    public float EndTaper = 1f;

    /// <summary>Growth towards the sides.</summary>
    public float SideGrowth = 1f;

    /// <summary>Leans the belly up or down, degrees about the body's side axis.</summary>
    public float Pitch = 0f;

    /// <summary>How round the belly gets at full size.</summary>
    public float Ball = 0f;

    public float BoneGrowth = 0.06f;
    public bool BoneOnly = false;

    // Bone-layer pose, degrees about the body's side and forward axes.
    public float BoneTilt = 0f;
    public float BoneLean = 0f;
    /// <summary>
    /// BoneBelly, BoneSide and BoneAlong default to 1 and BoneDrop to 0. BruteBelly leaves every
    /// bone-layer value at its default.
    /// </summary>
    public float BoneBelly = 1f;
    // Whether the bone forms stand on their own.
    public bool BoneAlone = false;
    // How far the belly is lifted at full size.
    public float TiltAtFull = 20f;
    public float BoneSide = 1f;
    public float BoneAlong = 1f;
    public float BoneDrop = 0f;
}
