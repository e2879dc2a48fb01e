using System;
using System.Collections.Generic;
using System.Linq;
using Object = UnityEngine.Object;
using UnityEngine;

namespace Vorehalla.Core;

/// <summary>
/// Fenring, own fangs: his attack is one coin toss per swing — claws or bite — and the bite
/// animation is given to none of his attacks. Here the bite is split off into an animation of
/// its own, with its own item, and started on purpose. Other creatures may borrow his bite
/// clip in place of one of their own.
/// </summary>
internal static class FenringBite
{
	/// <summary>The claws after the split — one of two, both sides equal.</summary>
	public const string ClawAnimation = "attack_claw0";

	/// <summary>The fangs, split off out of the claws' toss.</summary>
	public const string BiteAnimation = "attack_claw1";

	/// <summary>The fangs' item — the clip event looks it up, so the name is the animation's.</summary>
	public const string BiteItem = "Fenring_attack_bite";

	/// <summary>
	/// Created once and reused for every prefab that is split. It stays inactive and survives scene
	/// loads, so the copied items under it never show in the world.
	/// </summary>
	private static GameObject _holder;

	private const string Donor = "Fenring";

	/// <summary>
	/// Split the fangs off the claws: not one coin toss between the two, but two swings —
	/// any of which, as its own animation, can land the strike.
	/// </summary>
	public static void Split(GameObject prefab)
	{
		var humanoid = prefab.GetComponent<Humanoid>();
		if (humanoid == null || humanoid.m_defaultItems == null)
		{
			VorehallaPlugin.Log.LogWarning("Fenring: no Humanoid or weapon list — fangs not split off.");
			return;
		}

		// Which weapon stood for the claws; without it there is nothing to build the copy from.
		GameObject claws = null;
		foreach (var item in humanoid.m_defaultItems)
		{
			var claw = Shared(item)?.m_attack;
			if (claw == null) continue;
			// Only an exact "attack_claw" qualifies, and the first such weapon wins.
			if (claw.m_attackAnimation != "attack_claw") continue;
			claws = item;
			break;
		}
		if (claws == null)
		{
			VorehallaPlugin.Log.LogWarning("Fenring: attack 'attack_claw' not found in weapons — fangs not split off.");
			return;
		}
		// This checks the animator's parameters, not its states. It runs before anything is
		// copied, so a bail-out here leaves the prefab untouched.
		if (!Has(prefab, BiteAnimation))
		{
			// The hit is wired to a clip, and without clip 'attack_claw1' it would land never.
			// No clip, no weapon: the creature stays as it was.
			VorehallaPlugin.Log.LogWarning($"{prefab.name}: animator has no state '{BiteAnimation}' — fangs NOT set up, " +
				"creature left as it was. The hit fires from a clip event, and without a clip it would land for nothing.");
			return;
		}

		if (_holder == null)
		{
			_holder = new GameObject("VH_FenringItems");
			_holder.SetActive(false);
			Object.DontDestroyOnLoad(_holder);
		}

		GameObject fangs = Object.Instantiate(claws, _holder.transform);
		fangs.name = BiteItem;

		var attack = Shared(fangs)?.m_attack;
		// Never null here: the loop only picked a weapon whose attack exists.
		var wasClaw = Shared(claws).m_attack;
		if (attack == null)
		{
			VorehallaPlugin.Log.LogWarning($"{prefab.name}: copy had no attack — fangs not set up.");
			Object.Destroy(fangs);
			return;
		}

		// The copy becomes the fangs, and claims the animation of its own.
		attack.m_attackAnimation = BiteAnimation;
		// Zero random animations, so the fangs always play exactly "attack_claw1".
		attack.m_attackRandomAnimations = 0;

		// And the claws leave the toss too, if there was one: they keep only their own animation.
		// No toss — nothing to split off of it: the claws stay as they are.
		bool split = wasClaw.m_attackRandomAnimations >= 2;
		if (split)
		{
			wasClaw.m_attackAnimation = ClawAnimation;
			wasClaw.m_attackRandomAnimations = 0;
		}

		// The fangs go last, and the array is replaced rather than resized.
		var list = new List<GameObject>(humanoid.m_defaultItems) { fangs };
		humanoid.m_defaultItems = list.ToArray();

		VorehallaPlugin.Log.LogInfo($"{prefab.name}: fangs '{BiteAnimation}' set up " +
			$"with item '{BiteItem}'; " +
			(split ? $"claws split off into '{ClawAnimation}' (had a coin toss between two)."
			       : $"claws left as they were ('{wasClaw.m_attackAnimation}', no toss existed)."));
	}

	/// <summary>At spawn: toss between the fangs and the claws by the bite chance.</summary>
	public static void Choose(Humanoid who)
	{
		AttackFavour.Toss(who, BiteAnimation, ClawAnimation, BiteChance);
	}

	/// <summary>
	/// Replaces the target's clip whose name holds <paramref name="replace"/> with the bite clip
	/// taken off Fenring's own animator, through an override controller.
	/// </summary>
	public static bool Borrow(GameObject target, ZNetScene scene, string replace)
	{
		var animator = target.GetComponentInChildren<Animator>(true);
		if (animator == null || animator.runtimeAnimatorController == null)
		{
			VorehallaPlugin.Log.LogWarning($"{target.name}: no animator — bite cannot be borrowed.");
			return false;
		}

		// The donor is Fenring's own prefab.
		GameObject donorPrefab = scene != null ? scene.GetPrefab(Donor) : null;
		var donor = donorPrefab != null ? donorPrefab.GetComponentInChildren<Animator>(true) : null;
		if (donor == null || donor.runtimeAnimatorController == null)
		{
			VorehallaPlugin.Log.LogWarning($"{target.name}: '{Donor}' has no animator — bite cannot be borrowed.");
			return false;
		}
		// Pick matches only its last argument: here it takes the first donor clip whose name
		// contains "bite", case-insensitively.
		AnimationClip biteClip = Pick(donor.runtimeAnimatorController.animationClips, "укус", "bite");
		if (biteClip == null)
		{
			VorehallaPlugin.Log.LogWarning($"{target.name}: no bite found among '{Donor}' clips. " +
				$"What's there: {Names(donor.runtimeAnimatorController.animationClips)}");
			return false;
		}

		// Likewise, only replace is matched, as a substring of the target's clip names.
		AnimationClip clip = Pick(animator.runtimeAnimatorController.animationClips, "подменяемый", replace);
		if (clip == null)
		{
			VorehallaPlugin.Log.LogWarning($"{target.name}: has no clip '{replace}'. What's there: " +
				$"{Names(animator.runtimeAnimatorController.animationClips)}");
			return false;
		}

		var overrides = new AnimatorOverrideController(animator.runtimeAnimatorController);
		// A name of its own, so the override can be told apart from the original controller.
		overrides.name = target.name + "_vh";
		// Keyed by the original clip, so every state that plays it gets the bite instead.
		overrides[clip] = biteClip;
		animator.runtimeAnimatorController = overrides;

		// Both lengths are logged because the bite need not last as long as the clip it replaces.
		VorehallaPlugin.Log.LogInfo($"{target.name}: clip '{clip.name}' ({clip.length:0.##} s) replaced " +
			$"with bite '{biteClip.name}' ({biteClip.length:0.##} s) from '{Donor}'.");
		return true;
	}

	/// <summary>A clip by name — the bite's own, whichever hound supplies it.</summary>
	private static AnimationClip Pick(AnimationClip[] clips, string what, string part)
	{
		if (clips == null) return null;
		foreach (var c in clips)
			if (c != null && c.name.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0)
				return c;
		return null;
	}

	/// <summary>
	/// Distinct, because one clip can sit in several states and would otherwise be listed more than
	/// once.
	/// </summary>
	private static string Names(AnimationClip[] clips) => clips == null
		? "nothing"
		: string.Join(", ", clips.Where(c => c != null).Select(c => c.name).Distinct().ToArray());

	private static bool Has(GameObject prefab, string trigger)
	{
		var animator = prefab.GetComponentInChildren<Animator>(true);
		// Only parameters count: a state with no parameter of the same name reads as missing.
		if (animator == null || animator.parameters == null) return false;
		foreach (var p in animator.parameters)
			if (p.name == trigger) return true;
		return false;
	}

	private static ItemDrop.ItemData.SharedData Shared(GameObject item)
	{
		return item == null ? null : item.GetComponent<ItemDrop>()?.m_itemData?.m_shared;
	}

	/// <summary>Fenring's own split: what settles 'attack_claw0' or 'attack_claw1' at a swing.</summary>
	public static float BiteChance = 0.7f;
}
