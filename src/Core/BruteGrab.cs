/*
 * Runs the carry-and-swallow sequence of a grab. Catch starts a grab on the side that made it,
 * Show replays it from a cue, and Catchup rebuilds it for a client that joins while a grab is in
 * progress. After that, Tick is called every frame. It works out the phase as elapsed time over
 * Pause, keeps the animator almost stopped, bends the arm by the Share weight, tries the swallow
 * once at Gulp and moves the prey to the hand. Finish ends the grab when the phase reaches 1. The
 * methods share _began, _carried and _gulped, and _began being below zero means no grab is
 * running.
 */
using System;
using HarmonyLib;
using UnityEngine;

// The Fuling Berserker's grab. While the swallow attack plays, the animation is frozen. The arm is
// bent towards the mouth, the prey is carried in the hand and then sent to the stomach at the gulp
// moment. A shield can parry or block it at the mouth.

namespace Vorehalla.Core;

internal sealed class BruteGrab : MonoBehaviour, IVoreShown
{
	/// <summary>
	/// Animator speed used in place of zero; Swallow also uses it as a minimum squared length.
	/// </summary>
	private const float Still = 0.0001f;

	// == switch ==

	public static bool Enabled = true;

	// How many seconds the animation stays frozen while the prey is carried.

	public static float Pause = 3f;

	// Phases of the arm swing, as fractions of Pause: start of the rise, hand at the mouth,
	// start of the return, end of the return.

	public static float From = 0.05f, Peak = 0.4f, Hold = 0.75f, Back = 1f;

	// The phase at which the prey is swallowed.

	public static float Gulp = 0.45f;

	// == mouth ==
	//
	// Target offset from the mouth bone, in arm lengths: x sideways (mirrored by side), y forward, z up.

	public static Vector3 Mouth = new Vector3(0f, 0.1f, -0.04f);

	// == arms ==
	//
	// Direction the elbow bends towards: x sideways (mirrored by side), y forward, z up.

	public static Vector3 Elbow = new Vector3(0.9f, -0.2f, -0.35f);

	// Bone names; the arm bones get "." + Side appended.

	public static string Side = "l", Arm = "Upperarm", Fore = "Lowerarm",
						 Palm = "Hand", Mouthpiece = "Jaw";

	// Where the prey hangs: the hand position, moved along towards the fingertip and up.

	public static float CarryUp = 0f, CarryAlong = 0.6f;

	// Keep the body turned the way it faced when the grab started.

	public static bool Steady = true;

	private Animator _animator;
	private CharacterAnimEvent _frames;
	private Humanoid _humanoid;
	private PredatorStomach _stomach;
	private VoreSync _sync;
	private Transform _upper;
	private Transform _lower;
	private Transform _hand;
	private Transform _fingertip;
	private Transform _mouth;
	private Character _carried;
	/// <summary>
	/// Set true once the swallow has been attempted. Show and Catchup start with it true, so only
	/// Catch ever leads to Swallow.
	/// </summary>
	private bool _gulped;
	private Quaternion _facing;
	/// <summary>
	/// Side at the last Resolve; if Side changes, the next Catch, Show or Catchup finds the bones
	/// again.
	/// </summary>
	private string _built;
	/// <summary>
	/// Time.time when the grab began, or -1 when there is no grab; Busy reads this.
	/// </summary>
	private float _began = -1f;

	public bool Busy => _began >= 0f;

	public string Bones => Name(_upper, Arm) + " / " + Name(_lower, Fore) + " / " + Name(_hand, Palm) + " -> " +
			Name(_mouth, Mouthpiece) + ", tip " + Name(_fingertip, "finger");

	private void Awake() => Resolve();

	private void OnDestroy() => Release();

	public void Resolve()
	{
		_animator = GetComponentInChildren<Animator>();
		_frames = GetComponentInChildren<CharacterAnimEvent>();
		_sync = GetComponent<VoreSync>();
		_humanoid = GetComponent<Humanoid>();
		_stomach = GetComponent<PredatorStomach>();
		Transform root = _animator != null ? _animator.transform : transform;
		_upper = Find(root, Arm + "." + Side);
		_lower = Find(root, Fore + "." + Side);
		_hand = Find(root, Palm + "." + Side);
		// Falls back to the Head bone when no jaw bone exists.
		_mouth = Find(root, Mouthpiece) ?? Find(root, "Head");
		// The fingertip is the descendant of the hand that lies farthest from it.
		_fingertip = Tip(_hand);
		_built = Side;
		if (_upper == null || _lower == null || _hand == null || _mouth == null)
		{
			VorehallaPlugin.Log.LogWarning("Fuling Berserker, grab: not all bones found — " + Bones);
		}
	}

	/// <summary>
	/// Finds the bones again on every BruteGrab in the scene and returns how many there were.
	/// </summary>
	public static int Rebuild()
	{
		int count = 0;
		foreach (BruteGrab grab in UnityEngine.Object.FindObjectsByType<BruteGrab>(FindObjectsSortMode.None))
		{
			grab.Resolve();
			count++;
		}
		return count;
	}

	/// <summary>
	/// Returns false when disabled, when prey is null or dead, when no hand bone is found, or when
	/// a grab is already running.
	/// </summary>
	public bool Catch(Character prey)
	{
		if (!Enabled || prey == null || prey.IsDead())
		{
			return false;
		}
		if (_built != Side || _hand == null)
		{
			Resolve();
		}
		if (_hand == null || Busy)
		{
			return false;
		}

		// Claims the non-player prey's network object so this side can move it, then settles it
		// with PredatorStomach.Settle.
		if (!prey.IsPlayer())
		{
			ZNetView view = prey.GetComponent<ZNetView>();
			if (view != null && view.IsValid())
			{
				view.ClaimOwnership();
			}
			PredatorStomach.Settle(prey);
		}

		_carried = prey;
		_began = Time.time;
		_gulped = false;
		// Facing is captured so that Face can hold it while Steady is on.
		_facing = transform.rotation;
		Freeze();
		HoldAttacks();
		if (_sync != null)
		{
			_sync.Hold(prey);
			_sync.Say(VoreCue.BruteCatch, prey);
		}
		return true;
	}

	public bool Knows(VoreCue cue) => cue == VoreCue.BruteCatch;

	/// <summary>
	/// Visual replay only: no ownership claim, no Hold or Say, and _gulped starts true so this side
	/// never swallows.
	/// </summary>
	public void Show(VoreCue cue, Character prey)
	{
		if (!Enabled || cue != VoreCue.BruteCatch)
		{
			return;
		}
		if (_built != Side || _hand == null)
		{
			Resolve();
		}
		if (_hand == null)
		{
			return;
		}
		_carried = prey;
		_began = Time.time;
		_gulped = true;
		_facing = transform.rotation;
		Freeze();
	}

	public void Tick()
	{
		// Holding is raised on every tick, so the synced state follows Busy even after the grab
		// ends.
		_sync?.Raise(VoreState.Holding, Busy);
		if (_began < 0f)
		{
			Catchup();
			return;
		}

		// Pause is floored at 0.1 to avoid dividing by zero. With Pause 3, 1.35 s elapsed gives
		// phase 0.45, which equals Gulp.
		float phase = (Time.time - _began) / Mathf.Max(0.1f, Pause);
		if (phase >= 1f)
		{
			Finish();
			return;
		}

		// Freezes the animator again if something has restored its speed.
		if (_animator != null && _animator.speed > 0.01f)
		{
			_animator.speed = Still;
		}
		if (Steady)
		{
			Face();
		}
		Aim(Share(phase));
		if (!_gulped && phase >= Gulp)
		{
			Swallow();
		}
		Carry();
	}

	// A client that joins mid-grab picks the held prey up from the synced state.

	private void Catchup()
	{
		if (_sync == null || _sync.Owner || !_sync.Has(VoreState.Holding))
		{
			return;
		}
		Character held = _sync.Held;
		if (held == null || held.IsDead())
		{
			return;
		}
		if (_built != Side || _hand == null)
		{
			Resolve();
		}
		if (_hand == null)
		{
			return;
		}
		_carried = held;
		_gulped = true;
		_facing = transform.rotation;
		// Moves the start time back so the grab resumes at Peak with the arm already at the mouth;
		// with Pause 3 and Peak 0.4, that is 1.2 s back.
		_began = Time.time - Mathf.Max(0.1f, Pause) * Peak;
		Freeze();
		VorehallaPlugin.Trace("[brute] grab caught up: in hand " + held.name.Replace("(Clone)", ""));
	}

	/// <summary>
	/// The weight is 0 before From, rises smoothly to 1 at Peak, stays at 1 until Hold and falls
	/// back to 0 at Back. With the defaults, phase 0.225 gives 0.175/0.35 = 0.5, and Smooth(0.5) is
	/// 0.5.
	/// </summary>
	private static float Share(float phase)
	{
		if (phase < From || phase > Back)
		{
			return 0f;
		}
		if (phase < Peak)
		{
			return Smooth((phase - From) / Mathf.Max(0.001f, Peak - From));
		}
		if (phase < Hold)
		{
			return 1f;
		}
		return Smooth(1f - (phase - Hold) / Mathf.Max(0.001f, Back - Hold));
	}

	/// <summary>
	/// _began is cleared before Release so that Busy is false. The current state then jumps to 0.99
	/// normalized time at speed 1, so the frozen attack ends at once.
	/// </summary>
	private void Finish()
	{
		_began = -1f;
		Release();
		if (_animator == null)
		{
			return;
		}
		AnimatorStateInfo state = _animator.GetCurrentAnimatorStateInfo(0);
		_animator.Play(state.fullPathHash, 0, 0.99f);
		_animator.speed = 1f;
	}

	/// <summary>
	/// _gulped is set first so the attempt happens once per grab, even when it returns early.
	/// </summary>
	private void Swallow()
	{
		_gulped = true;
		Character prey = _carried;
		if (prey == null || _stomach == null)
		{
			return;
		}

		// Horizontal direction from the predator to the prey, or the predator's forward when the
		// two are almost at the same spot.
		Vector3 blow = prey.transform.position - transform.position;
		blow.y = 0f;
		blow = blow.sqrMagnitude > Still ? blow.normalized : transform.forward;
		Vector3 where = prey.transform.position;

		switch (VoreParry.Of(prey, blow))
		{
			case VoreParry.Guard.Parry:
				// Finish runs before Reward and Clang, so the prey has already been let go when
				// the parry or block takes effect.
				Finish();
				VoreParry.Reward(prey, _humanoid, blow, where);
				Shake(blow);
				VorehallaPlugin.Log.LogInfo("Fuling Berserker: swallow parried right at the mouth — prey dropped, it reeled back.");
				break;
			case VoreParry.Guard.Block:
				Finish();
				VoreParry.Clang(prey, where);
				VorehallaPlugin.Log.LogInfo("Fuling Berserker: swallow blocked with shield — prey dropped.");
				break;
			default:
				// If Take fails, the prey is dropped. On success, _carried is cleared so Carry
				// stops moving it.
				if (!_stomach.Take(prey))
				{
					Release();
				}
				else
				{
					_carried = null;
					VorehallaPlugin.Log.LogInfo("Fuling Berserker: " + (prey.IsPlayer() ? "the player" : prey.name) + " sent from hand to mouth.");
				}
				break;
		}
	}

	/// <summary>
	/// Decides whether this machine positions the prey. A player prey is moved only by that local
	/// player. Other prey are moved when the predator's own network view is missing, invalid or
	/// owned here.
	/// </summary>
	private bool Moves(Character prey)
	{
		if (prey == null)
		{
			return false;
		}
		if (prey.IsPlayer())
		{
			return prey == Player.m_localPlayer;
		}
		ZNetView view = GetComponent<ZNetView>();
		return view == null || !view.IsValid() || view.IsOwner();
	}

	/// <summary>
	/// Clears the held prey here and in sync. Non-player prey that the stomach does not hold are
	/// freed with PredatorStomach.Loose.
	/// </summary>
	private void Release()
	{
		Character prey = _carried;
		_carried = null;
		_sync?.Hold(null);
		if (prey == null || prey.IsPlayer())
		{
			return;
		}
		if (_stomach != null && _stomach.Holds(prey))
		{
			return;
		}
		PredatorStomach.Loose(prey);
	}

	private void Carry()
	{
		if (_carried == null || _hand == null)
		{
			return;
		}
		if (_carried.IsDead())
		{
			Release();
			return;
		}
		if (!Moves(_carried))
		{
			return;
		}

		// The prey goes CarryAlong of the way from hand to fingertip, then CarryUp minus half its
		// height upward; a 1.8-tall capsule hangs 0.9 lower.
		Vector3 along = _fingertip != null ? (_fingertip.position - _hand.position) * CarryAlong : Vector3.zero;
		Vector3 spot = _hand.position + along + Vector3.up * (CarryUp - HalfHeight(_carried));
		_carried.transform.position = spot;
		// The rigidbody is moved too and its velocity zeroed, so physics does not pull the prey
		// away from the hand.
		if (_carried.m_body != null)
		{
			_carried.m_body.position = spot;
			_carried.m_body.linearVelocity = Vector3.zero;
		}
		if (_carried.IsPlayer())
		{
			VorekyrieSwallow.Shield(1.2f);
		}
	}

	private void Aim(float weight)
	{
		if (weight <= 0.001f)
		{
			return;
		}
		if (_upper == null || _lower == null || _hand == null || _mouth == null)
		{
			return;
		}

		// The length of the arm chain; the Mouth offsets are scaled by it, so the target adapts to
		// the model's size.
		float reach = Vector3.Distance(_upper.position, _lower.position) + Vector3.Distance(_lower.position, _hand.position);
		if (reach < 0.01f)
		{
			return;
		}

		Transform body = transform;
		// The right arm mirrors x with +1, and any other Side value uses -1.
		float side = Side == "r" ? 1f : -1f;
		Vector3 target = _mouth.position + body.right * (Mouth.x * side * reach) + body.forward * (Mouth.y * reach) + Vector3.up * (Mouth.z * reach);
		Vector3 bend = (body.right * (Elbow.x * side) + body.forward * Elbow.y + Vector3.up * Elbow.z).normalized;

		// The rotations from before Reach are kept so the result can be blended toward them when
		// the weight is below 1.
		Quaternion upper = _upper.localRotation;
		Quaternion lower = _lower.localRotation;
		BonePose.Reach(_upper, _lower, _hand, target, bend);
		if (weight >= 0.999f)
		{
			return;
		}
		_upper.localRotation = Quaternion.Slerp(upper, _upper.localRotation, weight);
		_lower.localRotation = Quaternion.Slerp(lower, _lower.localRotation, weight);
	}

	/// <summary>
	/// Staggers the predator opposite to the blow unless it is already staggering.
	/// </summary>
	private void Shake(Vector3 blow)
	{
		Character brute = _humanoid;
		if (brute == null || brute.IsStaggering())
		{
			return;
		}
		brute.Stagger(-blow);
	}

	private void Freeze()
	{
		if (_frames != null)
		{
			_frames.FreezeFrame(Mathf.Max(0.1f, Pause));
		}
		if (_animator != null)
		{
			_animator.speed = Still;
		}
	}

	private void Face()
	{
		transform.rotation = _facing;
		Rigidbody body = _humanoid != null ? _humanoid.m_body : null;
		if (body != null)
		{
			body.rotation = _facing;
		}
	}

	// Keeps the AI from starting another attack while the prey is in hand.

	private void HoldAttacks()
	{
		Inventory inventory = _humanoid != null ? _humanoid.GetInventory() : null;
		if (inventory == null)
		{
			return;
		}
		foreach (ItemDrop.ItemData item in inventory.GetAllItems())
		{
			ItemDrop.ItemData.SharedData shared = item?.m_shared;
			if (shared?.m_attack == null)
			{
				continue;
			}
			// Moves the next allowed attack to at least Pause from now. With interval 4, last
			// attack at 10, time 12 and Pause 3, ready is max(14, 15) = 15, so the last attack
			// time is stored as 11.
			float ready = Mathf.Max(item.m_lastAttackTime + shared.m_aiAttackInterval, Time.time + Mathf.Max(0f, Pause));
			item.m_lastAttackTime = ready - shared.m_aiAttackInterval;
		}
	}

	private static float HalfHeight(Character who)
	{
		CapsuleCollider capsule = who.GetComponentInChildren<CapsuleCollider>();
		// Assumes a height of 1.8 when the prey has no capsule.
		float height = capsule != null ? capsule.height * who.transform.localScale.y : 1.8f;
		return height * 0.5f;
	}

	/// <summary>
	/// Includes inactive children and returns null for a hand with no descendants.
	/// </summary>
	private static Transform Tip(Transform palm)
	{
		if (palm == null)
		{
			return null;
		}
		Transform farthest = null;
		float most = 0f;
		foreach (Transform bone in palm.GetComponentsInChildren<Transform>(true))
		{
			if (bone == palm)
			{
				continue;
			}
			float distance = Vector3.Distance(bone.position, palm.position);
			if (distance <= most)
			{
				continue;
			}
			most = distance;
			farthest = bone;
		}
		return farthest;
	}

	/// <summary>
	/// Smoothstep on a value clamped to 0..1, so 0.25 maps to 0.15625.
	/// </summary>
	private static float Smooth(float t)
	{
		t = Mathf.Clamp01(t);
		return t * t * (3f - 2f * t);
	}

	/// <summary>
	/// Depth-first search that returns the first transform whose name matches exactly.
	/// </summary>
	private static Transform Find(Transform root, string name)
	{
		if (root == null || string.IsNullOrEmpty(name))
		{
			return null;
		}
		if (root.name == name)
		{
			return root;
		}
		for (int i = 0; i < root.childCount; i++)
		{
			Transform found = Find(root.GetChild(i), name);
			if (found != null)
			{
				return found;
			}
		}
		return null;
	}

	/// <summary>
	/// For the Bones report, a missing bone shows the expected name followed by "?".
	/// </summary>
	private static string Name(Transform bone, string wanted) => bone != null ? bone.name : wanted + "?";
}
