using System;
using System.Collections.Generic;
using Vorehalla.Dev;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

// The Fuling Berserker. Its weapon attack 'attack' is split in two: the original item plays 'attack0',
// a copy of the item plays 'attack1'. One of them is the swallow, the other stays an ordinary swing.

namespace Vorehalla.Core;

internal class BruteStomach : PredatorStomach
{
	/// <summary>The original attack animation of the weapon.</summary>

	public const string BaseAnimation = "attack";

	/// <summary>The animation given to the original item.</summary>

	public const string FirstAnimation = "attack0";

	/// <summary>The animation given to the copy of the item.</summary>

	public const string SecondAnimation = "attack1";

	/// <summary>The animation that performs the swallow.</summary>

	public static string SwallowMove = FirstAnimation;

	/// <summary>How likely the swallow attack is chosen over the other one.</summary>

	public static float SwallowChance = 0.9f;

	// The copies are kept under an inactive holder that survives scene changes, and the copy is
	// remembered so that a prefab split again only gets the existing copy.

	private static GameObject _holder;

	private static GameObject _second;

	// == data ==

	public override string Title => "Fuling Berserker";

	/// <summary>
	/// SwallowMove can change at runtime. The other move is whichever of attack0 and attack1 it is
	/// not.
	/// </summary>
	public override string SwallowAnimation => SwallowMove;

	public override Type[] OwnMoves => new[] { typeof(BruteMirror), typeof(BruteGrab) };

	public override Type BellyKind => typeof(BruteBelly);

	public override float MaxBulge => 7f;

	public override float MaxPrey => 6f;

	public override Character.Faction? Faction => null;

	public override VoreStomachRoom.Style Style => new() { Radius = 1f, Stretch = 1.5f, WaterLevel = 0.2f };

	// == distribution ==

	/// <summary>
	/// Picks which of the two attacks the Berserker uses next: the swallow with SwallowChance, otherwise the other one.
	/// </summary>

	public static void Choose(Humanoid who) => AttackFavour.Toss(who, SwallowMove,
			SwallowMove == FirstAnimation ? SecondAnimation : FirstAnimation, SwallowChance);

	public override void Prepare(GameObject prefab, ZNetScene scene) => Split(prefab);

	private static void Split(GameObject prefab)
	{
		Humanoid who = prefab.GetComponent<Humanoid>();
		if (who == null || who.m_defaultItems == null)
		{
			VorehallaPlugin.Log.LogWarning("Fuling Berserker: no Humanoid or weapon list — attack not split.");
			return;
		}

		// The weapon with the original attack, or the one already split.

		GameObject item = null;
		bool alreadySplit = false;
		// The first item whose attack plays either the base animation or the already renamed
		// attack0 is used. Items without an attack are skipped.
		foreach (GameObject candidate in who.m_defaultItems)
		{
			Attack attack = Shared(candidate)?.m_attack;
			if (attack == null)
			{
				continue;
			}

			if (attack.m_attackAnimation == BaseAnimation)
			{
				item = candidate;
				break;
			}
			if (attack.m_attackAnimation == FirstAnimation)
			{
				item = candidate;
				alreadySplit = true;
				break;
			}
		}

		if (item == null)
		{
			VorehallaPlugin.Log.LogWarning($"Fuling Berserker: attack '{BaseAnimation}' not found in weapons — not split.");
			return;
		}

		// The original item already plays attack0, so only the remembered copy is appended, and at
		// most once.
		if (alreadySplit)
		{
			// Already split: only the copy has to be added to this list, if it isn't there yet.

			if (_second == null)
			{
				VorehallaPlugin.Log.LogWarning("Fuling Berserker: attack was split without us, no copy — there will be no second attack.");
				return;
			}

			foreach (GameObject ready in who.m_defaultItems)
			{
				if (ready == _second)
				{
					return;
				}
			}

			List<GameObject> again = new(who.m_defaultItems) { _second };
			who.m_defaultItems = again.ToArray();
			VorehallaPlugin.Log.LogInfo($"Fuling Berserker: club already split — '{prefab.name}' only got the copy '{SecondAnimation}'.");
			return;
		}

		// Created once. It is inactive, so the copies under it never run in the scene, and
		// DontDestroyOnLoad keeps it across scene loads.
		if (_holder == null)
		{
			_holder = new GameObject("VH_BruteItems");
			_holder.SetActive(false);
			UnityEngine.Object.DontDestroyOnLoad(_holder);
		}

		GameObject swing = UnityEngine.Object.Instantiate(item, _holder.transform);
		// Keeps the original's name instead of the "(Clone)" suffix that Instantiate adds.
		swing.name = item.name;
		// The copy is checked before the original is renamed, so a failed copy leaves the original
		// attack as it was.
		Attack copyAttack = Shared(swing)?.m_attack;
		Attack originalAttack = Shared(item).m_attack;
		if (copyAttack == null)
		{
			VorehallaPlugin.Log.LogWarning("Fuling Berserker: copy had no attack — not split.");
			UnityEngine.Object.Destroy(swing);
			return;
		}
		originalAttack.m_attackAnimation = FirstAnimation;
		// Both attacks get no random animations, so the two are told apart by their names alone.
		originalAttack.m_attackRandomAnimations = 0;
		copyAttack.m_attackAnimation = SecondAnimation;
		copyAttack.m_attackRandomAnimations = 0;

		List<GameObject> updated = new(who.m_defaultItems) { swing };
		who.m_defaultItems = updated.ToArray();
		// Static, so later prefabs that find the item already split reuse this one copy.
		_second = swing;
		VorehallaPlugin.Log.LogInfo($"Fuling Berserker: attack split — '{FirstAnimation}' on the original item, '{SecondAnimation}' " +
				$"on the copy. Swallow set to '{SwallowMove}'.");
	}

	/// <summary>
	/// Null when the item or any link down to the shared data is missing.
	/// </summary>
	private static ItemDrop.ItemData.SharedData Shared(GameObject item) => item != null ? item.GetComponent<ItemDrop>()?.m_itemData?.m_shared : null;
}
