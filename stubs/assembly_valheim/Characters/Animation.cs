// Stand-in for Valheim's animation glue (not the real game): ZSyncAnimation passes triggers through the
// "SetTrigger" RPC to the Animator, CharacterAnimEvent runs after the animation each frame, VisEquipment
// picks the body mesh, AnimationEffect spawns an animation event's effect.
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZSyncAnimation : MonoBehaviour
{
    public Animator m_animator;
    public ZNetView m_nview;

    public void Awake()
    {
        m_animator = GetComponentInChildren<Animator>(true);
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null) m_nview.Register<string>("SetTrigger", RPC_SetTrigger);
    }

    /// <summary>Sent to every peer; without a network object the trigger is set here directly.</summary>
    public void SetTrigger(string name)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.InvokeRPC(ZNetView.Everybody, "SetTrigger", name);
        else RPC_SetTrigger(0L, name);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_SetTrigger(long sender, string name)
    {
        if (m_animator != null) m_animator.SetTrigger(name);
    }

    public void SetFloat(string name, float value)
    {
        if (m_animator != null) m_animator.SetFloat(name, value);
    }

    public void SetBool(string name, bool value)
    {
        if (m_animator != null) m_animator.SetBool(name, value);
    }
}

public class CharacterAnimEvent : MonoBehaviour
{
    public Character m_character;
    public Animator m_animator;
    public Transform m_lookAt;
    public bool m_footIK;
    public float m_pauseTimer;
    public float m_pausedSpeed = 1f;

    public void Awake()
    {
        m_character = GetComponentInParent<Character>();
        m_animator = GetComponent<Animator>();
    }

    public void LateUpdate() => CustomLateUpdate(Time.deltaTime);

    /// <summary>After the animation: counts down a freeze frame and then gives the animator its speed back.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CustomLateUpdate(float deltaTime)
    {
        if (m_pauseTimer <= 0f) return;
        m_pauseTimer -= deltaTime;
        if (m_pauseTimer <= 0f && m_animator != null) m_animator.speed = m_pausedSpeed;
    }

    /// <summary>Holds the animation still for <paramref name="delay"/> seconds.</summary>
    public void FreezeFrame(float delay)
    {
        if (m_animator == null || delay <= 0f) return;
        if (m_pauseTimer <= 0f) m_pausedSpeed = m_animator.speed;
        m_pauseTimer = delay;
        m_animator.speed = 0.0001f;
    }

    /// <summary>The attack's hit, as a clip event calls it.</summary>
    public void OnAttackTrigger()
    {
        if (m_character != null) m_character.OnAttackTrigger();
    }
}

public class VisEquipment : MonoBehaviour
{
    [System.Serializable]
    public class PlayerModel
    {
        public Mesh m_mesh;
        public Material m_baseMaterial;
    }

    public SkinnedMeshRenderer m_bodyModel;
    public PlayerModel[] m_models = new PlayerModel[0];
    public int m_modelIndex;

    public void Awake() => UpdateBaseModel();

    /// <summary>0 is the male body, 1 the female.</summary>
    public int GetModelIndex() => m_modelIndex;

    /// <summary>Puts the chosen model's mesh and material on the body.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateBaseModel()
    {
        if (m_bodyModel == null || m_models.Length == 0) return;
        PlayerModel model = m_models[Mathf.Clamp(m_modelIndex, 0, m_models.Length - 1)];
        m_bodyModel.sharedMesh = model.m_mesh;
        if (model.m_baseMaterial != null) m_bodyModel.sharedMaterial = model.m_baseMaterial;
    }
}

public class AnimationEffect : MonoBehaviour
{
    public Transform m_effectRoot;

    /// <summary>An animation event's effect: its prefab spawned at the child it names (or here).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Effect(AnimationEvent e)
    {
        GameObject prefab = e.objectReferenceParameter as GameObject;
        if (prefab == null) return;
        Transform root = m_effectRoot != null ? m_effectRoot : transform;
        Transform at = string.IsNullOrEmpty(e.stringParameter) ? root : Utils.FindChild(root, e.stringParameter);
        if (at == null) at = root;
        Instantiate(prefab, at.position, at.rotation);
    }
}
