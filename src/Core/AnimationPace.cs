/*
 * Scales a creature's Animator speed each LateUpdate by Pace, multiplied by Striking while the
 * character is attacking. It remembers the game's speed it scaled (_base) and the speed it wrote
 * (_mine), so owned objects are rescaled on top of the game's own speed.
 */
using System.Linq;
using UnityEngine;

namespace Vorehalla.Core
{
    internal sealed class AnimationPace : MonoBehaviour
    {
        private const float Frozen = 0.01f;

        public float Pace = 1f;
        public float Striking = 1f;

        private Animator _animator;
        private ZNetView _view;
        private Character _character;

        private float _base = 1f;
        private float _mine = -1f;
        private float _factor = -1f;

        private void Awake()
        {
            _animator = GetComponentInChildren<Animator>(true);
            _view = GetComponent<ZNetView>();
            _character = GetComponent<Character>();
        }

        private void LateUpdate()
        {
            if (_animator == null) return;
            // Back at the game's own pace, the speed it last set goes back to the base it scaled.
            if (Idle(Pace) && Idle(Striking)) { if (Mathf.Abs(_animator.speed - _mine) < 1e-4f) _animator.speed = _base; return; }
            if (_view != null && _view.IsValid() && !_view.IsOwner()) return;

            float speed = _animator.speed;
            // Animators at or near a standstill are left as they are, never scaled.
            if (speed < Frozen) return;

            // Example: Pace 0.5 and Striking 2 give 1 during an attack and 0.5 otherwise, with
            // 0.01 as the floor.
            float factor = Mathf.Max(Frozen, Pace * (Strike() ? Striking : 1f));

            // A speed differing from _mine was set by the game and becomes the new base; an
            // unchanged speed is only rewritten when the factor changed.
            if (Mathf.Abs(speed - _mine) > 1e-4f) _base = speed; else if (Mathf.Abs(factor - _factor) < 1e-4f) return; _factor = factor;
            _mine = _base * factor;
            _animator.speed = _mine;
        }

        private bool Strike() => !Idle(Striking) && _character != null && _character.InAttack();

        private static bool Idle(float value) => Mathf.Abs(value - 1f) < 1e-3f;
    }
}
