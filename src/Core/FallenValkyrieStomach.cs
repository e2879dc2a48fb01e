using System;
using Object = UnityEngine.Object;
using UnityEngine;
using BepInEx.Configuration;
using Vorehalla.Dev;

namespace Vorehalla.Core;

/// <summary>What a Fallen Valkyrie kept under her armour. A woman's stomach — one that never changes back.</summary>
/// <remarks>
/// Pink, as she is herself, with a belly of her own kind.
/// </remarks>
internal sealed class FallenValkyrieStomach : PredatorStomach
{
	/// <summary>
	/// One colour shared by the water and the ambient light, so the two always match.
	/// </summary>
	private static readonly Color Pink = new Color(1f, 0.15f, 0.6f, 1f);

	public override string Title => "Fallen Valkyrie";

	public override bool Female => true;

	/// <summary>
	/// A new array is built on every read.
	/// </summary>
	public override System.Type[] OwnMoves => new[] { typeof(VorekyrieSwallow) };

	public override Type BellyKind => typeof(FallenValkyrieBelly);

	/// <summary>
	/// No prey is too big for her, and no volume is refused.
	/// </summary>
	public override float MaxPrey => float.MaxValue;

	public override bool Fits(float volume) => true;

	// Same as for a whole-size human, and for the same reason: she is tall.
	public override float MaxBulge => 20f;
	/// <summary>
	/// One health point per half second, so 10 HP takes 5 s.
	/// </summary>
	public override float SecondsPerHealthPoint => 0.5f;

	public override VoreStomachRoom.Style Style => new VoreStomachRoom.Style
	{
		// Black with a pink glow — and a waterfall of her own colour for contrast.
		Tint       = new Color(0f, 0f, 0f, 1f),
		WaterTint  = Pink,
		Ambient    = Pink,
		WaterDepth = 0.5f,
	};
}
