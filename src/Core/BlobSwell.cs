using UnityEngine;

namespace Vorehalla.Core;

/// <summary>Swells the blob's model with the stomach's fill by scaling the animator's node.</summary>
internal sealed class BlobSwell : MonoBehaviour
{
    /// <summary>Growth of the model per unit of fill.</summary>
    public static float PerUnit = 0.05f;
    /// <summary>The largest swell, as a factor on the rest scale.</summary>
    public static float Max = 2f;
    /// <summary>Catch-up speed of the swell, per second.</summary>
    public static float Speed = 1.5f;

    private PredatorStomach _stomach;
    private Transform _model;
    private Vector3 _rest = Vector3.one;
    private float _now = 1f;

    private void Awake()
    {
        _stomach = GetComponent<PredatorStomach>();
        Animator animator = GetComponentInChildren<Animator>();
        _model = animator != null ? animator.transform : null;

        // A blob without a model has nothing to swell.
        if (_model == null) enabled = false;
    }

    private void LateUpdate()
    {
        if (_model == null) return;

        float shown = _stomach != null ? _stomach.Shown : 0f;
        // A fill of 10 at 0.05 per unit gives 1.5; a fill of 30 would give 2.5 and is held at Max,
        // 2.
        float want = Mathf.Clamp(1f + shown * PerUnit, 1f, Mathf.Max(1f, Max));

        // Empty and back at rest: the model's scale is taken as its rest.
        if (shown <= 0.001f && _now <= 1.001f)
        {
            _rest = _model.localScale;
            _now = 1f;
            return;
        }

        // Each frame closes deltaTime × Speed of the gap, and never less than 0.1 of it per
        // second.
        _now = Mathf.Lerp(_now, want, Mathf.Clamp01(Time.deltaTime * Mathf.Max(0.1f, Speed)));
        _model.localScale = _rest * _now;
    }
}
