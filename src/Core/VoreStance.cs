using UnityEngine;

namespace Vorehalla.Core
{
	/// <summary>
	/// Where a held one stands in front of the one who carries them, and how they are brought there.
	///
	/// The measure is <b>the size of the body, not the tally of deeds</b>: the held one's own measured <b>arm reach</b> — upper arm and forearm around
	/// the elbow, from the upper arm bone to the hand — set against the <b>height of the shoulder above the carrier's belly</b>, which is measured from
	/// the pose rather than assumed. Nothing here depends on which way anyone faces.
	/// </summary>
	internal static class VoreStance
	{
		/// <summary>
		/// The held one's spot, straight ahead of the carrier.
		///
		/// Three distances are cut against each other and the largest is taken:
		/// - the gap has to contain the two bodies — two radii and a <see cref="Margin"/>.
		/// - the stretch of the belly by how much is carried, described in <see cref="VoreBellyStroke"/>, plus the held one's radius and the margin.
		/// - the belly stretch plus <c>VoreBellyStroke.Out</c> plus <c>Comfort</c> times the flat arm reach, which is what makes a large held one stand
		///   further off than a small one.
		/// </summary>
		public static Vector3 Spot(Character carrier, Character giver, float bulge)
		{
			if (carrier == null) return Vector3.zero;

			// Bulge is held to 0..Cap, so a stray value cannot push the spot arbitrarily far.
			float grow = Mathf.Clamp(bulge, 0f, VoreBellyStroke.Cap);
			float belly = VoreBellyStroke.Flat + VoreBellyStroke.Rate * grow;
			// Radius 0.5 stands in when there is no giver.
			float size = giver != null ? giver.GetRadius() : 0.5f;
			float gap = Bodies(carrier, giver);
			float room = belly + size + Mathf.Max(0f, Margin);
			// Example with the fallback arm: flat reach is about 0.538, times Comfort 0.85 is
			// about 0.457, added to belly plus Out.
			float pose = belly + VoreBellyStroke.Out + Flat(giver, carrier) * Comfort;

			// Distance runs along the carrier's forward from its position. Settle replaces the
			// height with the giver's own.
			float distance = Mathf.Max(Mathf.Max(gap, room), pose);
			return carrier.transform.position + carrier.transform.forward * distance;
		}

		/// <summary>
		/// The gap the two bodies between them need: one radius each and a margin — so the one being carried is never shoved into the one carrying them.
		/// </summary>
		private static float Bodies(Character carrier, Character giver)
		{
			float size = giver != null ? giver.GetRadius() : 0.5f;
			float carrierSize = carrier != null ? carrier.GetRadius() : 0.5f;
			return size + carrierSize + Mathf.Max(0f, Margin);
		}

		/// <summary>
		/// Flat reach of the held one's arm — upper arm and forearm, from the upper arm bone over the elbow to the hand — once the height of the upper arm
		/// above the carrier's belly is taken off.
		///
		/// A fixed reach is used when the bones cannot be found, so a held one whose pose is unavailable still stands off with a gap.
		/// </summary>
		private static float Flat(Character giver, Character carrier)
		{
			// Fallback reach when bones are missing, about 0.538 with Slack 0.93.
			float arm = 0.578f * Slack;
			float drop = 0f;

			Animator animator = giver != null ? giver.GetComponentInChildren<Animator>() : null;
			if (animator != null)
			{
				Transform upper = Bone(animator, HumanBodyBones.RightUpperArm);
				Transform lower = Bone(animator, HumanBodyBones.RightLowerArm);
				Transform hand = Bone(animator, HumanBodyBones.RightHand);

				if (upper != null && lower != null && hand != null)
				{
					// Only the right arm is measured.
					arm = (Vector3.Distance(upper.position, lower.position) + Vector3.Distance(lower.position, hand.position)) * Slack;
					// Height of the shoulder over a point BellyHeight above the carrier's feet. It
					// is squared below, so a shoulder under that point counts the same as one
					// above it.
					drop = upper.position.y - (carrier.transform.position.y + BellyHeight);
				}
			}

			// The 0.01 floor keeps the root real and at least 0.1 when the drop reaches the arm's
			// length. Example: arm 0.6, drop 0.36 gives 0.48.
			return Mathf.Sqrt(Mathf.Max(0.01f, arm * arm - drop * drop));
		}

		private static Transform Bone(Animator animator, HumanBodyBones bone)
		{
			if (animator.isHuman)
			{
				// GetBoneTransform indexes the rig by HumanBodyBones directly, regardless of what the model names its bones.
				// It can still come back empty when the avatar does not map that bone.
				try
				{
					Transform bound = animator.GetBoneTransform(bone);
					if (bound != null) return bound;
				}
				catch
				{
				}
			}

			// Otherwise the bone is looked up through the program's own helper.
			return Utils.GetBoneTransform(animator, bone);
		}

		/// <summary>
		/// Whether a spot is clear above and has solid ground close to its height.
		/// </summary>
		public static bool Free(Vector3 spot)
		{
			// Clearance above the spot, not just the ground height — a roof, a wall or an overhang blocks it too.
			if (Physics.CheckSphere(spot + Vector3.up * 0.9f, 0.25f, LayerMask.GetMask("static_solid", "piece")))
				return false;

			// Without a zone system any clear spot counts as standable.
			if (ZoneSystem.instance == null) return true;
			// Solid ground must lie within 1.5 of the spot's height.
			return ZoneSystem.instance.GetSolidHeight(spot, out float height, 1000)
				&& Mathf.Abs(height - spot.y) < 1.5f;
		}

		/// <summary>
		/// Slides the held one onto their spot in front of the carrier over <see cref="Slide"/> seconds, keeping their own height, and turns them to face
		/// the carrier. Within <see cref="Settled"/> of the spot, or within a degree of the facing, the position or the turn is set outright.
		/// </summary>
		public static void Settle(Player giver, Character carrier, float bulge, float dt)
		{
			if (giver == null || carrier == null) return;

			Vector3 feet = Spot(carrier, giver, bulge);
			// Keeping the giver's height makes the slide horizontal only.
			feet.y = giver.transform.position.y;
			// Closing a gap over a given time rather than by a fixed factor.
			float step = Slide > 0.01f ? dt / Slide : 1f;
			// Inside the dead band there is nothing to do — stopping there is what keeps the creature still once it has arrived.
			bool arrived = (giver.transform.position - feet).sqrMagnitude <= Settled * Settled;
			// Example: Slide 0.25 at 60 fps gives step of about 0.067, so each frame closes about
			// 6.7% of what is left.
			giver.transform.position = arrived ? feet : Vector3.Lerp(giver.transform.position, feet, Mathf.Clamp01(step));

			Vector3 toCarrier = carrier.transform.position - giver.transform.position;
			toCarrier.y = 0f;
			// When the carrier is straight above or on the giver there is no horizontal direction
			// to face, so the turn is skipped.
			if (toCarrier.sqrMagnitude < 0.0001f) return;

			Quaternion facing = Quaternion.LookRotation(toCarrier);
			// Settled once the error is too small to be worth easing.
			bool turned = Quaternion.Angle(giver.transform.rotation, facing) <= 1f;
			giver.transform.rotation = turned ? facing : Quaternion.Slerp(giver.transform.rotation, facing, Mathf.Clamp01(step));
		}

		/// <summary>
		/// Share of the measured arm reach that goes into the distance.
		/// </summary>
		public static float Comfort = 0.85f;

		/// <summary>
		/// Height above the carrier's position against which the held one's upper arm is measured — the carrier's belly.
		/// </summary>
		public static float BellyHeight = 1.05f;

		/// <summary>Slightly under one, because the arm stick is a chord and not held in a straight line.</summary>
		public static float Slack = 0.93f;

		/// <summary>A few centimetres left between the two bodies. With none at all the distance is demanded exactly, and an exact demand is never met by anything.</summary>
		public static float Margin = 0.06f;

		/// <summary>Seconds over which the held one is brought to the spot — never a hard cut.</summary>
		public static float Slide = 0.25f;

		/// <summary>Inside this distance the held one is set onto the spot rather than being slid any further. Small enough to be invisible; large enough that the position stops being eased every frame.</summary>
		public static float Settled = 0.02f;
	}
}
