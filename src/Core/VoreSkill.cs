using UnityEngine;

namespace Vorehalla.Core
{
	/// <summary>
	/// The dweller's own growth.
	///
	/// Two levels, because the two things they measure are not the same thing:
	/// how much a stomach can hold, and how quickly it digests what it holds.
	///
	/// The measure is *deeds, not days*: each level costs more than the last, and the level is worked out from the running tally of deeds.
	///
	/// Gullet  — capacity:   room for more and larger prey.
	/// Guts    — digestion:  speed limit of digestion.
	/// </summary>
	internal static class VoreSkill
	{
		/// <summary>Defaults: room grows 4 -> 40, prey 2 -> 35, speed limit 0.1 -> 20, each along the level from 0 to 100. The cost of each next level is determined by the curve, not set separately.</summary>
		public static float RoomCap = 40f;
		public static float PreyCap = 35f;
		public static float PaceCap = 20f;
		public static float RoomStart = 4f;
		public static float PreyStart = 2f;
		public static float PaceStart = 0.1f;
		/// <summary>A lowerable gate — the lower, the more deeds a level costs; limited to never hitting zero.</summary>
		public static float Gain = 0.5f;
		/// <summary>
		/// Guts gain is Gain divided by this. At the defaults, a guts level costs three times the
		/// deeds of a gullet level.
		/// </summary>
		public static float GutsSlower = 3f;
		public static float Curve = 0.5f;

		/// <summary>
		/// The floor stops Gain at zero from dividing by zero in Deeds.
		/// </summary>
		private static float GulletGain => Mathf.Max(0.0001f, Gain);
		/// <summary>
		/// GutsSlower is floored at 0.01 so the division never hits zero.
		/// </summary>
		private static float GutsGain => Mathf.Max(0.0001f, Gain / Mathf.Max(0.01f, GutsSlower));

		public static float Swallows { get; private set; }
		public static float Digested { get; private set; }
		public static int Gullet { get; private set; }
		public static int Guts { get; private set; }

		/// <summary>
		/// Example: at Gullet 50, Room = 4 + (40 - 4) * 0.5 = 22.
		/// </summary>
		public static float Room => Grown(RoomStart, RoomCap, Gullet);
		public static float Prey => Grown(PreyStart, PreyCap, Gullet);
		public static float Pace => Grown(PaceStart, PaceCap, Guts);

		/// <summary>Growth between the two ends, by how far the dweller has come — of the capacity, for room and prey; of the digestion, for speed.</summary>
		private static float Grown(float start, float cap, int level) =>
			Mathf.Lerp(start, Mathf.Max(start, cap), Mathf.Clamp01(level / (float)MaxLevel));

		public static void Swallowed()
		{
			// The level before the deed is kept so Cheer fires only on a real rise.
			int before = Gullet;
			Swallows++;
			Recount();
			if (Gullet > before)
			{
				Cheer(Gullet);

				VorehallaPlugin.Log.LogInfo($"Gullet grew to {Gullet}: prey up to {Prey:0.##}, holds {Room:0.##}.");
			}
		}

		public static void Ate()
		{
			int before = Guts;
			Digested++;
			Recount();
			if (Guts > before)
			{
				Cheer(Guts);

				VorehallaPlugin.Log.LogInfo($"Guts grew to {Guts}: speed limit {Pace:0.##} per second.");
			}
		}

		/// <summary>
		/// Takes over what the save held. The tally is kept, and the level is recomputed from it — which is what makes the diminishing return continuous
		/// rather than stepping from level to level.
		/// </summary>
		public static void Set(float swallows, float digested)
		{
			// Negative tallies from a save clamp to zero.
			Swallows = Mathf.Max(0f, swallows);
			Digested = Mathf.Max(0f, digested);
			Recount();
		}

		/// <summary>Starts the growth over from nothing.</summary>
		public static void Clear() => Set(0f, 0f);

		private static void Recount()
		{
			Gullet = Level(Swallows, GulletGain);
			Guts = Level(Digested, GutsGain);
		}

		/// <summary>Deeds a level has cost since the start, and what is left of the next one counting from the tally.</summary>
		public static float GulletDeeds(int level) => Deeds(level, GulletGain);
		public static float GutsDeeds(int level) => Deeds(level, GutsGain);
		public static float GulletLeft() => Left(Swallows, Gullet, GulletGain);
		public static float GutsLeft() => Left(Digested, Guts, GutsGain);

		/// <summary>
		/// The dweller levelled up: the stock level-up effect plays, and the new level is shown as a message — centred for the first level, in the
		/// corner after that.
		/// </summary>
		private static void Cheer(int level)
		{
			Player player = Player.m_localPlayer;
			if (player == null) return;

			// The stock level-up effect, with no skill of the game's own behind it.
			player.OnSkillLevelup(Skills.SkillType.None, level);

			// Level 1 shows centred; every later level shows in the corner.
			MessageHud.MessageType kind = level <= 1 ? MessageHud.MessageType.Center : MessageHud.MessageType.TopLeft;
			player.Message(kind, L.Get("vorehalla_skill_level", ("level", level.ToString())));
		}

		/// <summary>Cost of one level: the level plus one — to the power Curve, over two, plus a half. Never below one, never falling.</summary>
		public static float Step(int level) => Mathf.Pow(level + 1, Curve) * 0.5f + 0.5f;

		/// <summary>In deeds — raw deeds scaled by the gate — not raw deeds.</summary>
		public static float Deeds(int level, float gain)
		{
			float total = 0f;
			// Sums at most MaxLevel steps, however high the level asked for.
			for (int l = 0; l < level && l < MaxLevel; l++) total += Step(l);
			return total / Mathf.Max(0.0001f, gain);
		}

		public static int Level(float deeds, float gain)
		{
			// Example at Gain 0.5: 2 swallows give raw 1.0 = Step(0), so level 1 with nothing left
			// over. Level 2 needs about 1.207 more raw, i.e. about 2.41 more swallows.
			float raw = Mathf.Max(0f, deeds) * Mathf.Max(0.0001f, gain);
			int level = 0;
			while (level < MaxLevel)
			{
				float cost = Step(level);
				if (raw < cost) break;
				raw -= cost;
				level++;
			}
			return level;
		}

		/// <summary>Remaining deeds of the current level, at the current weighting.</summary>
		public static float Left(float deeds, int level, float gain) =>
			level >= MaxLevel ? 0f : Mathf.Max(0f, Deeds(level + 1, gain) - deeds);

		public const int MaxLevel = 100;
	}
}
