using System;
using Object = UnityEngine.Object;
using UnityEngine;
using BepInEx.Configuration;
using Vorehalla.Dev;

namespace Vorehalla.Core;

/// <summary>What a Fenring kept in his ribs — swallowed with his own fangs.</summary>
/// <remarks>
/// The fangs are split off his claws when the prefab is prepared, and the swallow waits
/// for that bite animation.
/// </remarks>
internal sealed class FenringStomach : PredatorStomach
{
	public override string Title => "Fenring";

	/// <summary>
	/// If Split bailed out, the prefab has no attack on this animation and the swallow never
	/// starts.
	/// </summary>
	public override string SwallowAnimation => FenringBite.BiteAnimation;

	public override Type BellyKind => typeof(FenringBelly);

	public override void Prepare(GameObject prefab, ZNetScene scene)
	{
		// Runs once per prepared prefab, before any Fenring of it swallows.
		FenringBite.Split(prefab);
	}
}
