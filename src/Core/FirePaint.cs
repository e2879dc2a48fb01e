using System;
using BepInEx;
using HarmonyLib;
using Object = UnityEngine.Object;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Rendering;
using TMPro;
using BepInEx.Configuration;
using Vorehalla.Dev;

namespace Vorehalla.Core;

/// <summary>
/// Repaints a burning status effect's fire: the particles of its sprouts, their materials,
/// and the light of the fire near the player, too.
/// </summary>
internal static class FirePaint
{
	/// <summary>What can be redrawn on a material, if there is that property and it is coloured at all.</summary>
	private static readonly string[] Fields = { "_Color", "_TintColor", "_EmissionColor" };

	/// <summary>The previous report — the one already in the log is not repeated.</summary>
	private static int _last = -1;

	/// <summary>
	/// Every particle system and light under the effect's start sprouts takes the tint.
	/// </summary>
	public static void Paint(StatusEffect effect, Color tint)
	{
		var instances = effect != null ? effect.m_startEffectInstances : null;
		if (instances == null)
		{
			Report(0, "burning has no sprouts at all");
			return;
		}

		int painted = 0;
		foreach (var sprout in instances)
		{
			if (sprout == null) continue;

			// Everything that belongs to a sprout repaints — the sprout itself has no particle,
			// the inner, the outer and the flames do.
			foreach (var ps in sprout.GetComponentsInChildren<ParticleSystem>(true))
			{
				if (ps == null) continue;

				// Base colour — the particle's for a fade-in, the one under its own fade-out
				// once it has gone: a particle driven by ColorOverLifetime recoloured in the
				// renderer only would be covered by its original fade anyway.
				var main = ps.main;
				// A flat colour, alpha included. Any start gradient or random range is replaced.
				main.startColor = tint;

				var col = ps.colorOverLifetime;
				// Only the colour keys change. A disabled module is left as it was.
				if (col.enabled) col.color = Fade(col.color, tint);

				var renderer = ps.GetComponent<Renderer>();
				if (renderer != null)
				{
					// Reading renderer.material gives this renderer its own material instance; the
					// shared material is not touched.
					var mat = renderer.material;
					foreach (var field in Fields)
						if (mat.HasProperty(field)) mat.SetColor(field, tint);
				}
				// Counts particle systems only, not materials or lights.
				painted++;
			}

			// The light with the sprouts — it is the near halo of the fire, just as red as the flame.
			foreach (var light in sprout.GetComponentsInChildren<Light>(true))
				if (light != null) light.color = tint;
		}

		// Reported only when the count changes: the same set painted again leaves the log alone.
		Report(painted, null);
	}

	/// <summary>
	/// The particle's original fade-out in the new hue: its own alpha keys are kept, or 1→0
	/// if it has none.
	/// </summary>
	private static ParticleSystem.MinMaxGradient Fade(ParticleSystem.MinMaxGradient was, Color tint)
	{
		// gradient is null outside gradient modes. gradientMax is tried next, and a constant
		// colour falls back to a 1→0 fade.
		var source = was.gradient ?? was.gradientMax;
		var alphaKeys = source != null && source.alphaKeys != null && source.alphaKeys.Length > 0
			? source.alphaKeys
			: new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) };

		var gradient = new Gradient();
		// Both colour keys carry the tint, so the hue stays fixed over the particle's life and
		// only the alpha varies.
		gradient.SetKeys(
			new[] { new GradientColorKey(tint, 0f), new GradientColorKey(tint, 1f) },
			alphaKeys);
		return new ParticleSystem.MinMaxGradient(gradient);
	}

	private static void Report(int painted, string why)
	{
		// Deduplicated by count alone: a second zero is not logged again, even with a different
		// reason.
		if (painted == _last) return;
		_last = painted;
		VorehallaPlugin.Log.LogInfo(painted > 0
			? $"Stomach: fire repainted — particles {painted}."
			: $"Stomach: failed to repaint fire — {why ?? "no particles found in sprouts"}.");
	}
}
