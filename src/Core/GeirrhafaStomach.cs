using System;
using Object = UnityEngine.Object;
using UnityEngine;
using BepInEx.Configuration;
using Vorehalla.Dev;

namespace Vorehalla.Core;

/// <summary>What Geirrhafa kept in her belly.</summary>
/// <remarks>
/// Ice colours: cold comes through <see cref="FrostDose"/>, and she doesn't digest.
/// Her claw strike is given Fenring's bite clip to swallow with.
/// </remarks>
internal sealed class GeirrhafaStomach : PredatorStomach
{
	public override string Title => "Geirrhafa";

	public override bool Female => true;

	public override float FrostDose => 3f;

	public override bool Digests => false;

	/// <summary>Her claw strike — the one the "bite" is borrowed for.</summary>
	public const string ClawAnimation = "attack_claw";

	/// <summary>
	/// Matched as a substring of her clip names. The clip that contains it is the one swapped for
	/// Fenring's bite.
	/// </summary>
	private const string ClawClip = "ClawAttackCultist";

	/// <summary>
	/// The swallow keys on her unchanged attack name; only the clip playing under it is swapped.
	/// </summary>
	public override string SwallowAnimation => ClawAnimation;

	public override Type BellyKind => typeof(GeirrhafaBelly);

	/// <summary>
	/// Borrow's result is not used. When it fails she keeps her own claw clip, and the swallow
	/// still waits on "attack_claw".
	/// </summary>
	public override void Prepare(GameObject prefab, ZNetScene scene) => FenringBite.Borrow(prefab, scene, ClawClip);

	public override VoreStomachRoom.Style Style => new VoreStomachRoom.Style
	{
		Tint       = new Color(0.30f, 0.0f, 0.80f, 1f),
		WaterTint  = new Color(0.35f, 0.88f, 1.00f, 1f),
		WaterDepth = 0.5f,

		Ambient    = new Color(0.18f, 0.52f, 0.95f, 1f),
		Sun        = new Color(0.14f, 0.34f, 0.62f, 1f),
		LightColor = new Color(0.55f, 0.88f, 1.00f, 1f),
	};
}
