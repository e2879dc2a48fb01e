/*
 * Holds the stomach settings shared by the blob line, and three blob kinds built on them. The
 * abstract base sets capacity, escape share, the group name and the pounce and swell components,
 * and turns digesting off. Each kind then sets a title, poison and room look, and the tar kind
 * turns digesting back on at its own pace. BlobPounce and BlobSwell look up this stomach on their
 * own object: the first to test what is edible and to swallow it, the second to read the fill it
 * shows.
 */
using System;
using UnityEngine;

namespace Vorehalla.Core;

/// <summary>The shared base of the blob stomachs: no digesting, and the blob's own pounce and swell.</summary>
internal abstract class BlobStomach : PredatorStomach
{
    public override float MaxPrey => 20f;

    public override bool Digests => false;

    public override float EscapeShare => 0.3f;

    /// <summary>One switch for the whole line.</summary>
    public override string Group => "blobs";

    /// <summary>
    /// Both types fetch the stomach with GetComponent, so each one only works on the object that
    /// carries it.
    /// </summary>
    public override Type[] OwnMoves => [typeof(BlobPounce), typeof(BlobSwell)];

    public override Type BellyKind => null;
}

/// <summary>The green blob.</summary>
internal sealed class BlobGreenStomach : BlobStomach
{
    public override string Title => "Blob";

    public override float PoisonDose => 5f;

    /// <summary>
    /// Each read of this property builds a new Style, so a caller that changes the one it gets
    /// leaves later reads untouched.
    /// </summary>
    public override VoreStomachRoom.Style Style => new()
    {
        Radius = 1f,
        Stretch = 1f,
        Water = true,
        WaterLevel = 0.3f,
        Material = "Bonemass",
        MaterialName = "mud",
        Tint = new Color(0.30f, 0.90f, 0.15f, 1f),
        WaterTint = new Color(0.16f, 0.45f, 0.07f, 1f),
        Ambient = new Color(0.25f, 0.75f, 0.1f, 1f),
        Sun = new Color(0.1f, 0.3f, 0.05f, 1f),
        LightColor = new Color(0.55f, 1f, 0.3f, 1f)
    };
}

/// <summary>The elite blob: a bigger room, and a stronger poison that comes around quicker.</summary>
internal sealed class BlobEliteStomach : BlobStomach
{
    public override string Title => "Oozer";

    public override float PoisonDose => 9f;
    public override float PoisonEvery => 4f;

    public override VoreStomachRoom.Style Style => new()
    {
        Radius = 1.5f,
        Stretch = 1f,
        Water = true,
        WaterLevel = 0.2f,
        Material = "Bonemass",
        MaterialName = "mud",
        Tint = new Color(0.9f, 0.7f, 0f, 1f),
        WaterTint = new Color(0.55f, 0.45f, 0.05f, 1f),
        Ambient = new Color(0.8f, 0.8f, 0f, 1f),
        Sun = new Color(0.35f, 0.3f, 0.05f, 1f),
        LightColor = new Color(1f, 0.9f, 0.35f, 1f)
    };
}

/// <summary>The tar growth: a dark room that digests.</summary>
internal sealed class BlobTarStomach : BlobStomach
{
    public override string Title => "Growth";
    public override string Ailment => "Tared";

    public override bool Digests => true;

    /// <summary>
    /// Two thirds of a second per health point, so 180 points take 120 seconds.
    /// </summary>
    public override float SecondsPerHealthPoint => 120f / 180f;

    public override VoreStomachRoom.Style Style => new()
    {
        Radius = 1f,
        Stretch = 1.2f,
        Water = true,
        WaterLevel = 0.3f,
        Clear = false,
        LightIntensity = 0.4f,
        Tint = new Color(0.07f, 0.06f, 0.05f, 1f),
        WaterTint = new Color(0.04f, 0.035f, 0.03f, 1f),
        Ambient = new Color(0.1f, 0.09f, 0.07f, 1f),
        Sun = new Color(0.07f, 0.06f, 0.05f, 1f),
        LightColor = new Color(0.35f, 0.32f, 0.28f, 1f)
    };
}
