using UnityEngine;

namespace Vorehalla.Core
{
    /// <summary>
    /// A sea creature's roar: when the game picks the taunt attack, the creature rises by a few meters
    /// and its head and jaw bones are turned open over the roar's length, then everything is restored.
    /// The owner reports the moment; other clients show it on the cue.
    /// </summary>
    internal sealed class SeaTaunt : MonoBehaviour, IVoreShown
    {
        /// The taunt weapon's name.
        public const string Marker = "vorehalla_sea_taunt";

        /// <summary>
        /// Gates only the automatic start in Update; Force does not check it.
        /// </summary>
        public static bool Enabled = true;

        /// How long the roar takes to rise, open, hold and fall (seconds).
        public static float Rise = 0.8f;
        public static float Open = 0.4f;
        public static float Hold = 1.4f;
        public static float Fall = 1f;

        /// Degrees the head and the jaw are turned around the creature's sideways axis at full blend.
        public static float HeadLift = -30f;
        public static float JawDrop = 55f;

        /// Meters the swim depth is lowered by at the height of a roar, restored after.
        public static float Lift = 3.5f;

        /// <summary>
        /// -1 means no roar is playing; any value of 0 or more is the Time.time the roar began.
        /// </summary>
        private float _started = -1f;

        private Character _character;
        private Humanoid _humanoid;
        private ZNetView _nview;
        private VoreSync _sync;

        private Transform _head;
        private Transform _jaw;
        private Quaternion _headRest;
        private Quaternion _jawRest;

        private float _depthRest;

        /// True while the roar is being shown on this client.
        public bool Playing => _started >= 0f;

        /// <summary>
        /// At least 0.1 s, so a roar lasts a few frames even with all four phases at zero. With the
        /// defaults: 0.8 + 0.4 + 1.4 + 1 = 3.6 s.
        /// </summary>
        private static float Span()
            => Mathf.Max(0.1f, Rise + Open + Hold + Fall);

        /// <summary>
        /// With no network view, or an invalid one, this client counts as owner, so the roar still
        /// starts offline.
        /// </summary>
        private bool Owner
            => _nview == null || !_nview.IsValid() || _nview.IsOwner();

        private void Awake()
        {
            _character = GetComponent<Character>();
            _humanoid = GetComponent<Humanoid>();
            _nview = GetComponent<ZNetView>();
            _sync = GetComponent<VoreSync>();

            // Searches inactive children too; the first "Head" and the first "Jaw" in hierarchy
            // order are used.
            foreach (Transform bone in GetComponentsInChildren<Transform>(true))
            {
                if (_head == null && bone.name == "Head")
                {
                    _head = bone;
                }
                else if (_jaw == null && bone.name == "Jaw")
                {
                    _jaw = bone;
                }
                if (_head != null && _jaw != null)
                {
                    break;
                }
            }
            // Rest rotations are captured once, here. Every later turn is measured from them.
            if (_head != null)
            {
                _headRest = _head.localRotation;
            }
            if (_jaw != null)
            {
                _jawRest = _jaw.localRotation;
            }
            if (_head == null || _jaw == null)
            {
                VorehallaPlugin.Log.LogWarning("Roar: '" + name + "' has no head or jaw bones (head "
                    + (_head != null ? "present" : "missing") + ", jaw " + (_jaw != null ? "present" : "missing")
                    + ") — the roar will be heard but not seen.");
            }
        }

        /// The game chose the attack: play it and tell the other clients.
        private void Update()
        {
            // The Playing check keeps a single attack from restarting the roar every frame while
            // it lasts.
            if (Playing || !Enabled || !Owner)
            {
                return;
            }
            if (_humanoid == null || !_humanoid.InAttack())
            {
                return;
            }
            if (!IsOurs(_humanoid.m_currentAttack))
            {
                return;
            }

            Begin();
            // Only the owner reports the cue; other clients start the roar through Show.
            _sync?.Say(VoreCue.SeaTaunt);
        }

        /// <summary>Roars now, whatever the game has picked: the same moment, reported.</summary>
        public bool Force()
        {
            if (Playing || !Owner)
            {
                return false;
            }

            Begin();
            _sync?.Say(VoreCue.SeaTaunt);
            return true;
        }

        /// Whether the attack is played with the taunt weapon.
        public static bool IsOurs(Attack attack)
            => attack?.GetWeapon()?.m_shared != null && attack.GetWeapon().m_shared.m_name == Marker;

        private void Begin()
        {
            _started = Time.time;
            if (_character != null)
            {
                // Saved before LateUpdate lowers the depth, so End can put it back.
                _depthRest = _character.m_swimDepth;
            }
            VorehallaPlugin.Trace(string.Format("[roar] {0}: started, rise of {1:0.##} m — draft {2:0.##} -> ", name, Lift, _depthRest)
                + string.Format("{0:0.##} m.", Mathf.Max(0f, _depthRest - Lift)));
        }

        /// Only the taunt.
        public bool Knows(VoreCue cue) => cue == VoreCue.SeaTaunt;

        public void Show(VoreCue cue, Character prey)
        {
            if (cue != VoreCue.SeaTaunt || Playing)
            {
                return;
            }
            _started = Time.time;
            // Non-owners record the depth as well, because End writes it back on every client.
            _depthRest = _character != null ? _character.m_swimDepth : 0f;
        }

        /// Late, after the creature's own animation: the bone rotations written here are the ones drawn.
        private void LateUpdate()
        {
            if (!Playing)
            {
                return;
            }

            float age = Time.time - _started;
            if (age >= Span())
            {
                End();
                return;
            }

            // Eases 0→1 over Rise, holds 1 through Open and Hold, then eases back over Fall. With
            // the defaults, rise is 1 at 2.6 s and SmoothStep(1, 0, 0.5) = 0.5 at 3.1 s.
            float rise = age < Rise ? Mathf.SmoothStep(0f, 1f, age / Mathf.Max(0.01f, Rise))
                : (age < Span() - Fall ? 1f
                    : Mathf.SmoothStep(1f, 0f, (age - (Span() - Fall)) / Mathf.Max(0.01f, Fall)));
            // Stays shut while rising, opens over Open, then follows rise, so the jaw closes as
            // the creature falls.
            float open = age < Rise ? 0f
                : (age < Rise + Open ? Mathf.SmoothStep(0f, 1f, (age - Rise) / Mathf.Max(0.01f, Open)) : rise);

            if (Owner && _character != null)
            {
                // The target is floored at 0. A rest depth of 2 m with Lift 3.5 goes to 0, not
                // -1.5.
                _character.m_swimDepth = Mathf.Lerp(_depthRest, Mathf.Max(0f, _depthRest - Lift), rise);
            }

            // Per frame, from the rest rotations, so the turns never accumulate.
            Vector3 axis = transform.right;
            BonePose.Turn(_head, _headRest, axis, HeadLift * rise, 1f);
            BonePose.Turn(_jaw, _jawRest, axis, JawDrop * open, 1f);
        }

        private void End()
        {
            _started = -1f;
            if (_character != null)
            {
                _character.m_swimDepth = _depthRest;
            }
            VorehallaPlugin.Trace(string.Format("[roar] {0}: ended, draft restored to {1:0.##} m.", name, _depthRest));
        }

        /// Disabled while roaring: restore the depth.
        private void OnDisable()
        {
            // Only while playing, so disabling an idle creature never overwrites the depth with a
            // stale value.
            if (Playing)
            {
                End();
            }
        }
    }
}
