using UnityEngine;
using System.Collections.Generic;

namespace Vorehalla.Core;

/// <summary>Gives Bonemass a spit: a copy of its punch weapon under its own name, played with the "aoe" animation from a
/// later point, with the hit struck from outside the animation.</summary>
internal sealed class BonemassSpit : MonoBehaviour
{
    /// <summary>The animation the spit plays.</summary>
    public const string Animation = "aoe";

    /// <summary>The attack whose weapon is copied.</summary>
    public const string Source = "punch";

    /// <summary>The shared-data name the copy is found by.</summary>
    public const string Marker = "vorehalla_bonemass_spit";

    /// <summary>Where in the animation, in seconds, the spit starts.</summary>
    public static float From = 2f;

    /// <summary>How long after the start the hit falls.</summary>
    public static float Hit = 3f;

    /// <summary>The crossfade into the rewound animation.</summary>
    public static float Fade = 0.05f;

    /// <summary>The one switch — off and Bonemass fights as before.</summary>
    public static bool Enabled = true;

    private Animator _animator;
    private Humanoid _humanoid;
    private ZNetView _nview;
    private int _wasState;
    private bool _rewind;
    private bool _striking;
    private float _strikeAt = -1f;
    private float _holdUntil = -1f;

    private static GameObject _holder;

    /// <summary>Adds a copy of the punch weapon, under the spit's name and animation, to the prefab's default items, once.</summary>
    public static void Split(GameObject prefab)
    {
        Humanoid humanoid = prefab.GetComponent<Humanoid>();
        if (humanoid == null || humanoid.m_defaultItems == null)
        {
            VorehallaPlugin.Log.LogWarning("Bonemass: no Humanoid or weapons — spit not set up.");
            return;
        }

        GameObject punchItem = null;
        foreach (GameObject item in humanoid.m_defaultItems)
        {
            Attack attack = Shared(item)?.m_attack;
            if (attack == null) continue;

            // A copy already on the prefab ends the set-up, so a second call adds nothing.
            if (Shared(item).m_name == Marker) return;

            if (attack.m_attackAnimation == Source) punchItem = item;
        }

        if (punchItem == null)
        {
            VorehallaPlugin.Log.LogWarning($"Bonemass: attack '{Source}' not found in weapons — spit not set up.");
            return;
        }

        // An inactive holder keeps the copies out of the world.
        if (_holder == null)
        {
            // One holder serves every prefab; it survives scene loads and is made only once.
            _holder = new GameObject("VH_BonemassItems");
            _holder.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(_holder);
        }

        GameObject copy = UnityEngine.Object.Instantiate(punchItem, _holder.transform);
        // Instantiate adds "(Clone)" to the name, so the punch's name is put back.
        copy.name = punchItem.name;

        ItemDrop.ItemData.SharedData shared = Shared(copy);
        if (shared?.m_attack == null)
        {
            VorehallaPlugin.Log.LogWarning("Bonemass: copy had no attack — spit not set up.");
            UnityEngine.Object.Destroy(copy);
            return;
        }

        // This name is what IsOurs and Began tell the copy by.
        shared.m_name = Marker;
        shared.m_attack.m_attackAnimation = Animation;
        // One animation only, no random pick.
        shared.m_attack.m_attackRandomAnimations = 0;

        // A new array with the copy last; the prefab's earlier items keep their order.
        List<GameObject> items = new(humanoid.m_defaultItems) {copy};
        humanoid.m_defaultItems = items.ToArray();

        VorehallaPlugin.Log.LogInfo($"Bonemass: spit set up — attack '{Source}' with animation '{Animation}', " +
            $"start at {From:0.##} s, hit after {Hit:0.##} s.");
    }

    /// <summary>True for the spit copy's attack.</summary>
    public static bool IsOurs(Attack attack)
    {
        // Both the animation and the marked name must match; the punch the copy came from does
        // not.
        if (attack == null || attack.m_attackAnimation != Animation) return false;

        ItemDrop.ItemData item = attack.GetWeapon();
        return item?.m_shared != null && item.m_shared.m_name == Marker;
    }

    /// <summary>The spit's attack began: remember the current state so the next one can be rewound, and hold for the
    /// length of the spit.</summary>
    public void Began(string animation)
    {
        if (!Enabled || animation != Animation) return;
        if (_animator == null || _humanoid == null) return;

        ItemDrop.ItemData item = _humanoid.GetCurrentWeapon();
        if (item?.m_shared == null || item.m_shared.m_name != Marker) return;

        // The spit's own state comes in a later frame, so the one now playing is noted to spot the
        // change.
        _wasState = _animator.GetCurrentAnimatorStateInfo(0).fullPathHash;
        _rewind = true;

        // With From 2 and Hit 3 the hold is 6 s: both parts plus a second.
        _holdUntil = Time.time + Mathf.Max(0.1f, From) + Mathf.Max(0.1f, Hit) + 1f;
    }

    /// <summary>Per frame: rewind the new state once, and strike when its time has come.</summary>
    public void Tick()
    {
        if (_animator == null) return;

        if (_rewind) Rewind();

        if (_strikeAt < 0f || Time.time < _strikeAt) return;

        // Cleared before striking, so each rewind gives one hit.
        _strikeAt = -1f;
        Strike();
    }

    /// <summary>Once the animator has left the old state, crossfades the new one to From and times the hit.</summary>
    private void Rewind()
    {
        AnimatorStateInfo now = _animator.GetCurrentAnimatorStateInfo(0);
        if (now.fullPathHash == _wasState) return; // still in the old state

        _rewind = false;
        // The new state starts From seconds in, not at its beginning.
        _animator.CrossFadeInFixedTime(now.fullPathHash, Mathf.Max(0f, Fade), 0, Mathf.Max(0f, From));

        // Hit counts from the rewind, not from the attack's start.
        _strikeAt = Time.time + Mathf.Max(0f, Hit);
    }

    /// <summary>Strikes the attack, on the owner only.</summary>
    private void Strike()
    {
        if (_humanoid == null) return;
        if (_nview != null && _nview.IsValid() && !_nview.IsOwner()) return;

        // Muting reads false while the trigger runs, and the finally clears the flag even if it
        // throws.
        _striking = true;
        try
        {
            _humanoid.OnAttackTrigger();
        }
        finally
        {
            _striking = false;
        }
    }

    /// <summary>True while a spit is under way and not striking.</summary>
    public bool Muting => !_striking && Time.time < _holdUntil;

    private void Awake()
    {
        _animator = GetComponentInChildren<Animator>();
        _humanoid = GetComponent<Humanoid>();
        _nview = GetComponent<ZNetView>();
    }

    private static ItemDrop.ItemData.SharedData Shared(GameObject item) =>
        item != null ? item.GetComponent<ItemDrop>()?.m_itemData?.m_shared : null;
}
