using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

// Mirrors the clip of the swallow attack, so that it is performed with the other, empty hand.

namespace Vorehalla.Core;

internal sealed class BruteMirror : MonoBehaviour
{
	public static bool Enabled = true;

	// The attack whose clip is mirrored.

	public static string Move = "attack0";

	// Which clip plays the attack: found by watching which clip newly appears in the animator
	// after the attack starts. If that fails, it can be set by hand:
	//     vorehalla_brute_mirror clip <name>

	public static string Clip;

	// How many seconds to look for the new clip after the attack starts.

	public static float Look = 0.5f;

	/// <summary>
	/// Static, so the rig report is logged once for all Berserkers, not once per creature.
	/// </summary>
	private static bool _told;

	// The last mirror applied: the clip, and where the weapon then was, in the creature's frame.

	public sealed class Applied
	{
		public string Strike;
		public float Forward;
		public float Lift;
		public string Weapon;
	}

	public static Applied Last;

	private readonly MirrorRig _rig = new();
	private Animator _animator;
	private readonly List<AnimatorClipInfo> _playing = new();
	private readonly HashSet<string> _was = new();
	private float _lookUntil = -1f;
	private Transform _weapon;

	public string Rig => _rig.Report();

	/// <summary>
	/// Re-resolves every live mirror in the scene and returns how many there were.
	/// </summary>
	public static int Rebuild()
	{
		int count = 0;
		foreach (BruteMirror mirror in UnityEngine.Object.FindObjectsByType<BruteMirror>(FindObjectsSortMode.None))
		{
			mirror.Resolve();
			count++;
		}
		return count;
	}

	private void Awake() => Resolve();

	public void Resolve()
	{
		_animator = GetComponentInChildren<Animator>();
		_weapon = Weapon(transform);
		if (_animator == null)
		{
			VorehallaPlugin.Log.LogWarning("Fuling Berserker, mirror: model has no animator.");
			return;
		}
		if (!_rig.Build(_animator))
		{
			VorehallaPlugin.Log.LogWarning("Fuling Berserker, mirror: build failed — " + _rig.Report());
			return;
		}
		if (_told)
		{
			return;
		}
		_told = true;
		VorehallaPlugin.Log.LogInfo("Fuling Berserker, mirror: " + _rig.Report());
	}

	public void Began(string animation)
	{
		if (!Enabled || !string.Equals(animation, Move, StringComparison.Ordinal))
		{
			return;
		}
		// Once the clip is known, whether recognised or set by hand, no new look is started.
		if (!string.IsNullOrEmpty(Clip))
		{
			return;
		}
		if (_animator == null)
		{
			Resolve();
		}
		if (_animator == null)
		{
			return;
		}

		// Records the clips already playing before the attack, so Recognise counts only clips that
		// appear after it.
		_was.Clear();
		_animator.GetCurrentAnimatorClipInfo(0, _playing);
		foreach (AnimatorClipInfo info in _playing)
		{
			if (info.clip != null)
			{
				_was.Add(info.clip.name);
			}
		}
		// Looks for at least 0.1 s, even when Look is zero or negative.
		_lookUntil = Time.time + Mathf.Max(0.1f, Look);
	}

	public void Tick()
	{
		if (_animator == null)
		{
			return;
		}
		bool looking = _lookUntil > 0f;
		if (looking)
		{
			Recognise();
		}
		// While the clip is still unknown, the mirror runs at full weight during the look window
		// and is off after it. Once the clip is known, the weight follows how much of that clip is
		// playing.
		float weight = string.IsNullOrEmpty(Clip) ? (looking ? 1f : 0f) : Weight();
		if (!_rig.Ready)
		{
			return;
		}
		// Applied with zero when disabled, so a rig that was mirrored last frame is put back.
		_rig.Apply(Enabled ? weight : 0f);
		if (!Enabled || weight <= 0f)
		{
			return;
		}
		// The weapon's position in the creature's own frame: z is forward and y is up.
		Vector3 at = _weapon != null ? transform.InverseTransformPoint(_weapon.position) : Vector3.zero;
		Last = new Applied { Strike = string.IsNullOrEmpty(Clip) ? Move : Clip, Forward = at.z, Lift = at.y, Weapon = _weapon != null ? _weapon.name : "" };
	}

	// The first bone under the model named like a weapon — the one the rig leaves as animated.
	private static Transform Weapon(Transform bone)
	{
		// Depth first, and the first match wins, including the starting bone itself.
		if (bone.name.IndexOf("Weapon", StringComparison.OrdinalIgnoreCase) >= 0)
		{
			return bone;
		}
		foreach (Transform child in bone)
		{
			Transform found = Weapon(child);
			if (found != null)
			{
				return found;
			}
		}
		return null;
	}

	private float Weight()
	{
		// During a transition the current and next weights of the clip are summed and capped. For
		// example, 0.7 + 0.6 gives 1.
		float weight = Count(false);
		if (_animator.IsInTransition(0))
		{
			weight += Count(true);
		}
		return Mathf.Clamp01(weight);
	}

	private float Count(bool next)
	{
		if (next)
		{
			_animator.GetNextAnimatorClipInfo(0, _playing);
		}
		else
		{
			_animator.GetCurrentAnimatorClipInfo(0, _playing);
		}
		float weight = 0f;
		foreach (AnimatorClipInfo info in _playing)
		{
			if (info.clip != null && info.clip.name == Clip)
			{
				weight += info.weight;
			}
		}
		return weight;
	}

	private void Recognise()
	{
		string best = null;
		float most = 0f;

		Scan(false);
		if (_animator.IsInTransition(0))
		{
			Scan(true);
		}

		if (best != null)
		{
			Clip = best;
			_lookUntil = -1f;
			VorehallaPlugin.Log.LogInfo("Fuling Berserker, mirror: attack '" + Move + "' plays clip '" + Clip + "' — mirroring it.");
			return;
		}
		// Nothing new yet, but the window is still open, so the look goes on next frame.
		if (Time.time <= _lookUntil)
		{
			return;
		}
		_lookUntil = -1f;
		VorehallaPlugin.Log.LogWarning("Fuling Berserker, mirror: after attack '" + Move + "' no new clip appeared in the animator — not identified. " +
				"Name can be set manually: vorehalla_brute_mirror clip <name>.");

		void Scan(bool next)
		{
			if (next)
			{
				_animator.GetNextAnimatorClipInfo(0, _playing);
			}
			else
			{
				_animator.GetCurrentAnimatorClipInfo(0, _playing);
			}
			foreach (AnimatorClipInfo info in _playing)
			{
				if (info.clip == null || _was.Contains(info.clip.name))
				{
					continue;
				}
				// The best weight starts at 0 and only a strictly greater weight replaces it. A
				// new clip with zero weight is never picked, and a tie keeps the first one seen.
				if (info.weight <= most)
				{
					continue;
				}
				most = info.weight;
				best = info.clip.name;
			}
		}
	}
}
