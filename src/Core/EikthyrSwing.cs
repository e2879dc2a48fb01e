using System;
using UnityEngine;

namespace Vorehalla.Core;

/// <summary>Eikthyr takes a great swing: up over the head and down — and the creature follows.</summary>
/// <remarks>
/// Root motion is switched off in the animator, the body stands in place, so the whole swing is
/// in the mesh: the pose is taken from a bone and written back on top of the clip, in LateUpdate.
/// WHICH bone matters: rotating the spine turns the rest of the body in that same dome, and with
/// it the eye the vision casts from — you could paint the sky from a heading he didn't hold.
/// The raise turns at the neck and the head; the spine keeps his watch, and the look has the
/// last word.
/// </remarks>
internal sealed class EikthyrSwing : MonoBehaviour
{
	/// <summary>
	/// Degrees of pitch. The winding goes from 0 to -72 (head up), the slam from -72 to +68, and
	/// the recovery from +68 back to 0. That makes 140° between the top and the blow.
	/// </summary>
	public static float Lift = 72f;
	public static float Strike = 68f;
	public static float Wind = 0.45f;
	public static float Slam = 0.14f;
	public static float Recover = 0.5f;
	/// <summary>
	/// Zero by default, so the spine is left to the clip and keeps the heading the vision casts
	/// from.
	/// </summary>
	public static float SpineShare;
	public static float NeckShare = 0.6f;
	public static float HeadShare = 0.4f;
	public static float BlendIn = 0.12f;
	public static bool Enabled = true;

	public bool Busy => _phase != Phase.Idle;

	private Phase _phase = Phase.Idle;
	private float _timer;
	private Transform _spine;
	private Transform _neck;
	private Transform _head;
	private Quaternion _spineRest;
	private Quaternion _neckRest;
	private Quaternion _headRest;

	private void Awake()
	{
		// Eikthyr's rig: Hips at the bottom, then the spine, Neck, Head. The names are matched
		// loosely — a rename in a new version shouldn't leave the swing pulling a dead bone.
		var bones = GetComponentsInChildren<Transform>(true);

		// Exact names are tried first, in the order given. Failing that, the first bone whose name
		// merely contains "neck" is taken.
		_neck = Find(bones, "Neck", "Neck1", "neck_01") ?? Find(bones, "neck");
		_head = Find(bones, "Head", "Head1", "head_01") ?? Find(bones, "head");
		// The spine is never searched for by name: it is whatever bone holds the neck, and it is
		// null when there is no neck.
		_spine = _neck != null ? _neck.parent : null; // Spine ← Spine1

		VorehallaPlugin.Log.LogInfo($"Eikthyr, swing: spine '{(_spine != null ? _spine.name : "none")}', " +
			$"neck '{(_neck != null ? _neck.name : "none")}', head '{(_head != null ? _head.name : "none")}'.");
	}

	/// <summary>The owner says the move — onto that client and every other one.</summary>
	public void Began(string animation)
	{
		// The match is ordinal and case-sensitive against "attack1". A second call mid-swing
		// restarts the move from the winding.
		if (!Enabled || !string.Equals(animation, Animation, StringComparison.Ordinal)) return;
		Show();
	}

	/// <summary>
	/// Every client's own copy runs it — the move is deterministic, so starting it once is
	/// enough, and it keeps advancing even when the owner's clip isn't arriving this frame.
	/// </summary>
	public void Show()
	{
		// The rest pose is captured again at the start, so the turn is laid on the bones' current
		// rotations.
		Remember();
		_phase = Phase.Winding;
		_timer = 0f;
	}

	public const string Animation = "attack1";

	/// <summary>LateUpdate: the clip has already posed the body that is to be turned.</summary>
	public void Tick()
	{
		// While idle, the rest pose follows the clip every frame, so a swing always starts from a
		// fresh pose.
		if (_phase == Phase.Idle) { Remember(); return; } // remember the resting pose, every frame

		Advance(Time.deltaTime);
		// The move may end during this frame. Then nothing is turned, and the bones keep the
		// clip's pose.
		if (_phase == Phase.Idle) return;

		float pitch = Pitch(out float weight);
		Vector3 axle = transform.right;

		// Each bone takes its own share of the angle; a share of zero leaves that bone to the clip.
		// Only the neck and the head by default: see the note at the top.
		if (Mathf.Abs(SpineShare) > 0.001f)
			BonePose.Turn(_spine, _spineRest, axle, pitch * SpineShare, weight);
		if (Mathf.Abs(NeckShare) > 0.001f)
			BonePose.Turn(_neck, _neckRest, axle, pitch * NeckShare, weight);
		if (Mathf.Abs(HeadShare) > 0.001f)
			BonePose.Turn(_head, _headRest, axle, pitch * HeadShare, weight);
	}

	private void Advance(float dt)
	{
		_timer += dt;

		switch (_phase)
		{
			case Phase.Winding:
				// Every phase lasts at least 0.01 s, so a zero or negative setting cannot stall it
				// or divide by zero. Time past the end of a phase is dropped, not carried over.
				if (_timer >= Mathf.Max(0.01f, Wind)) { _phase = Phase.Slamming; _timer = 0f; }
				break;
			case Phase.Slamming:
				if (_timer >= Mathf.Max(0.01f, Slam)) { _phase = Phase.Recovering; _timer = 0f; }
				break;
			case Phase.Recovering:
				if (_timer >= Mathf.Max(0.01f, Recover)) { _phase = Phase.Idle; _timer = 0f; }
				break;
		}
	}

	/// <summary>The bow to add now: negative — head up; positive — down into the ground.</summary>
	private float Pitch(out float weight)
	{
		switch (_phase)
		{
			case Phase.Winding:
			{
				// Rising, in step with the clip (it already begins the move with the raise).
				weight = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(_timer / Mathf.Max(0.01f, Mathf.Min(BlendIn, Wind))));
				float k = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(_timer / Mathf.Max(0.01f, Wind)));
				return -Lift * k;
			}
			case Phase.Slamming:
			{
				// The blow itself: fast and hard, speeding up from the top.
				weight = 1f;
				float k = Mathf.Clamp01(_timer / Mathf.Max(0.01f, Slam));
				// Squaring k speeds the blow up toward the end. Halfway through, k² = 0.25, so the
				// pitch is -72 + 140·0.25 = -37°.
				return Mathf.Lerp(-Lift, Strike, k * k);
			}
			default:
			{
				// Coming back: from the blow to the clip's own pose, just so as not to stay low.
				float p = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(_timer / Mathf.Max(0.01f, Recover)));
				// The weight and the angle fall together, so at the end the bones are back on the
				// clip's own pose.
				weight = 1f - p;
				return Mathf.Lerp(Strike, 0f, p);
			}
		}
	}

	private void Remember()
	{
		if (_spine != null) _spineRest = _spine.localRotation;
		if (_neck != null) _neckRest = _neck.localRotation;
		if (_head != null) _headRest = _head.localRotation;
	}

	/// <summary>
	/// The order of the names wins over the order of the bones: a later name is only tried when no
	/// bone matches an earlier one.
	/// </summary>
	private static Transform Find(Transform[] bones, params string[] names)
	{
		foreach (string want in names)
			foreach (var t in bones)
				if (string.Equals(t.name, want, StringComparison.OrdinalIgnoreCase))
					return t;
		return null;
	}

	private static Transform Find(Transform[] bones, string part)
	{
		foreach (var t in bones)
			if (t.name.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0)
				return t;
		return null;
	}

	private enum Phase { Idle, Winding, Slamming, Recovering }
}
