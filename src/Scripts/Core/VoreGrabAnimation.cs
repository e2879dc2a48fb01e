using UnityEngine;

namespace Vorehalla.Core
{
    /// <summary>
    /// The grab gesture before a swallow: the right hand is brought up to the mouth and the
    /// head tips back, posed over the animation each frame, here and on the other peers.
    /// </summary>
    internal sealed class VoreGrabAnimation : MonoBehaviour
    {
        public const string PlayRpc = "VH_grab";
        /// <summary>The gesture's own length in seconds, before GrabAnimationScale.</summary>
        public const float Length = 1.1f;
        /// <summary>How far the head tips back at the height of the gesture, in degrees.</summary>
        const float HeadTilt = 12f;

        ZNetView _nview;
        Animator _animator;
        Transform _upper, _lower, _hand, _head;
        float _time;

        public bool Playing { get; private set; }

        /// <summary>Played by a creature, not a player's swallow: its own length, unscaled.</summary>
        public bool Standalone { get; set; }

        float Duration => Standalone ? Length : Length * VorehallaPlugin.Instance.CfgGrabAnimScale.Value;

        void Awake()
        {
            _nview = GetComponent<ZNetView>();
            if (_nview != null && _nview.IsValid())
                _nview.Register(PlayRpc, sender => { if (sender != ZDOMan.GetSessionID()) Play(); });
        }

        /// <summary>Starts the gesture here and on the other peers.</summary>
        public void PlayNetworked()
        {
            if (Playing) return;
            Play();
            if (_nview != null && _nview.IsValid()) _nview.InvokeRPC(ZNetView.Everybody, PlayRpc);
        }

        void Play()
        {
            if (Playing) return;
            Playing = true;
            _time = 0f;
            VorehallaPlugin.Trace($"[grab] {name}: gesture started, {Duration:0.##} s.");
        }

        /// <summary>Poses the arm and head after the animator; ends the gesture when its time is up.</summary>
        public void Tick(float deltaTime)
        {
            if (!Playing) return;
            _time += deltaTime;
            var duration = Duration;
            if (_time >= duration)
            {
                Playing = false;
                VorehallaPlugin.Trace($"[grab] {name}: gesture ended.");
                return;
            }
            if (_animator == null) Find();
            if (_upper == null || _lower == null || _hand == null || _head == null) return;

            var weight = Mathf.Sin(Mathf.PI * _time / duration);
            var mouth = _head.position + transform.forward * 0.12f - transform.up * 0.05f;
            Reach(mouth + transform.forward * 0.1f, weight);
            _head.rotation = Quaternion.AngleAxis(-HeadTilt * weight, transform.right) * _head.rotation;
        }

        void Find()
        {
            _animator = GetComponentInChildren<Animator>();
            if (_animator == null) return;
            _upper = _animator.GetBoneTransform(HumanBodyBones.RightUpperArm);
            _lower = _animator.GetBoneTransform(HumanBodyBones.RightLowerArm);
            _hand = _animator.GetBoneTransform(HumanBodyBones.RightHand);
            _head = _animator.GetBoneTransform(HumanBodyBones.Head);
        }

        // Two bones: the upper arm turns so the elbow bends down and out, then the forearm
        // points the hand at the target; both by the gesture's weight.
        void Reach(Vector3 target, float weight)
        {
            var shoulder = _upper.position;
            var a = (_lower.position - shoulder).magnitude;
            var b = (_hand.position - _lower.position).magnitude;
            var toTarget = target - shoulder;
            if (a < 0.001f || b < 0.001f || toTarget.sqrMagnitude < 0.000001f) return;

            var d = Mathf.Clamp(toTarget.magnitude, Mathf.Abs(a - b) + 0.001f, a + b - 0.001f);
            var cos = Mathf.Clamp((a * a + d * d - b * b) / (2f * a * d), -1f, 1f);
            var dir = toTarget.normalized;
            var hint = transform.right - transform.up;    // elbow down and out to the right
            var axis = Vector3.Cross(dir, hint);
            if (axis.sqrMagnitude < 0.000001f) axis = transform.right;
            var elbow = Quaternion.AngleAxis(Mathf.Acos(cos) * Mathf.Rad2Deg, axis.normalized) * dir * a;

            Turn(_upper, _lower.position - shoulder, elbow, weight);
            Turn(_lower, _hand.position - _lower.position, target - _lower.position, weight);
        }

        static void Turn(Transform bone, Vector3 from, Vector3 to, float weight)
        {
            var turn = Quaternion.Slerp(Quaternion.identity, Quaternion.FromToRotation(from, to), weight);
            bone.rotation = turn * bone.rotation;
        }
    }
}
