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
            // Read every tick, so a change of the scale takes effect mid-gesture.
            var duration = Duration;
            // Checked before posing, so the ending frame is left to the animator.
            if (_time >= duration)
            {
                Playing = false;
                VorehallaPlugin.Trace($"[grab] {name}: gesture ended.");
                return;
            }
            // Bones are looked up on the first posed tick, and again on each tick while no
            // animator is found.
            if (_animator == null) Find();
            if (_upper == null || _lower == null || _hand == null || _head == null) return;

            // The arm reaches the mouth with the elbow down and out to the right, laid over the animator's pose by the weight.
            var weight = Mathf.Sin(Mathf.PI * _time / duration);
            // The animator's pose is kept before Reach overwrites it, so it can be blended back.
            Quaternion upper = _upper.rotation, lower = _lower.rotation;
            var mouth = _head.position + transform.forward * 0.12f - transform.up * 0.05f;
            BonePose.Reach(_upper, _lower, _hand, mouth + transform.forward * 0.1f, transform.right - transform.up);
            // The weight sin(π·t/d) rises from 0 to 1 at half the duration and falls back to 0, so
            // the pose blends in and out. At t/d = 1/6 it lies halfway between.
            _upper.rotation = Quaternion.Slerp(upper, _upper.rotation, weight);
            _lower.rotation = Quaternion.Slerp(lower, _lower.rotation, weight);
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
    }
}
