using System;
using Object = UnityEngine.Object;
using UnityEngine;
using BepInEx.Configuration;
using Vorehalla.Dev;

namespace Vorehalla.Core;

/// <summary>A Fader wouldn't have one. A life without an end — let the fire babble on.</summary>
/// <remarks>
/// All in green: the pride and the Fader's own work would look like one colour, and mixing the
/// two in a single glow would only give mud. Like him, it burns and doesn't digest, and the room
/// lights up green.
/// </remarks>
internal sealed class FaderStomach : PredatorStomach
{
	/// <summary>
	/// Empty until Prepare finds a clip. It is static, so every Fader shares whatever the last
	/// Prepare found.
	/// </summary>
	public static string Bite = "";
	public static float BiteChance = 0.8f;

	/// <summary>
	/// Both words are clip-name fragments handed to BiteSearch.
	/// </summary>
	private static readonly string[] Words = { "bite", "укус" };

	public override string Title => "Fader";

	public override void Prepare(GameObject prefab, ZNetScene scene)
	{
		Bite = BiteSearch.Find(prefab, Words, Title);
	}

	public static void Choose(Humanoid who)
	{
		AttackFavour.Prefer(who, Bite, BiteChance);
	}

	public override string SwallowAnimation => Bite;

	public override Character.Faction? Faction => null;   // like a drake: any gourmand is fit food

	// No ceiling at all: the dead don't get heavier.
	public override float MaxPrey => float.MaxValue;

	/// <summary>
	/// No volume is ever refused, and with MaxLoad at float.MaxValue there is no total either.
	/// </summary>
	public override bool Fits(float volume) => true;
	public override float MaxLoad => float.MaxValue;

	// 5% of the burden, like a third-tier creature eating a second.
	public override float EscapeShare => 0.05f;
	public override float FirePerSecond => 3f;
	public override bool Digests => false;
	/// <summary>
	/// Components above 1 are allowed: Color is not clamped, so the green comes out brighter than
	/// full.
	/// </summary>
	public override Color? FireTint => new Color(0.10f, 1.40f, 0.15f, 1f);

	/// <summary>
	/// Fields not set here keep the Style's own defaults.
	/// </summary>
	public override VoreStomachRoom.Style Style => new VoreStomachRoom.Style
	{
		Radius     = 1.5f,   // a little wider than a drake's inner ring — this kind is bigger yet
		Stretch    = 1.5f,
		Turn       = 90f,
		WaterLevel = 0.2f,

		Tint       = new Color(0.06f, 0.06f, 0.06f, 1f),
		WaterTint  = new Color(0.2f, 1f, 0.25f, 1f),
		WaterDepth = 0.5f,

		Ambient    = new Color(0.10f, 0.35f, 0.10f, 1f),
		Sun        = new Color(0.06f, 0.20f, 0.06f, 1f),
		LightColor = new Color(0.45f, 1f, 0.4f),
	};
}
