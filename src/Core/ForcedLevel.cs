using System;
using Object = UnityEngine.Object;
using UnityEngine;

namespace Vorehalla.Core;

/// <summary>
/// Raises a creature to a set level at its owner's first Start, if it came out lower.
/// </summary>
internal sealed class ForcedLevel : MonoBehaviour
{
	/// <summary>The minimum level the creature is raised to.</summary>
	public int Level = 3;

	private void Start()
	{
		var character = GetComponent<Character>();
		var view = GetComponent<ZNetView>();
		// Only the owner of a valid view sets the level, so a single client writes it.
		if (character == null || view == null || !view.IsValid() || !view.IsOwner()) return;

		// It never lowers a level. Level 3 shows as two stars.
		if (character.GetLevel() < Level)
		{
			character.SetLevel(Level);
			VorehallaPlugin.Log.LogInfo(
				$"{character.m_name}: level raised to {Level} — that's {Level - 1} stars.");
		}
	}
}
