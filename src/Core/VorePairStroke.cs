using UnityEngine;

namespace Vorehalla.Core
{
    /// <summary>
    /// Two players paired for a belly stroke: the giver kneels by the carrier, and the
    /// carrier borrows the partner's digestion pace while the pair lasts.
    /// </summary>
    internal sealed class VorePairStroke : MonoBehaviour
    {
        /// <summary>
        /// Both peers look the handler up by this string, so a rename has to reach every peer at
        /// once.
        /// </summary>
        public const string PairRpc = "VH_pair";
        public const string BeatRpc = "VH_pairbeat";

        /// <summary>The other end, if it can still be found.</summary>
        public Character? Other
        {
            get
            {
                // ZDOID.None means unpaired. The partner is resolved by id on each read rather
                // than cached, so a despawned or unloaded partner reads as null.
                if (Partner == ZDOID.None || ZNetScene.instance == null)
                    return null;
                GameObject? found = ZNetScene.instance.FindInstance(Partner);
                return found != null ? found.GetComponent<Character>() : null;
            }
        }

        /// <summary>No heartbeat for this long ends the pair.</summary>
        public static float Watchdog = 2f;

        private Character?      _self;
        private ZNetView?       _nview;
        private VoreBellyStroke? _stroke;
        private Quaternion      _facing = Quaternion.identity;
        private float           _heard, _beat;

        public VoreStrokeRole Role { get; private set; }
        public ZDOID          Partner { get; private set; } = ZDOID.None;

        /// <summary>
        /// None while the view is missing or invalid. Begin refuses in that case.
        /// </summary>
        private ZDOID Me => _nview != null && _nview.IsValid() ? _nview.GetZDO().m_uid : ZDOID.None;

        private void Awake()
        {
            _self   = GetComponent<Character>();
            _nview  = GetComponent<ZNetView>();
            _stroke = GetComponent<VoreBellyStroke>();
            if (_nview != null && _nview.IsValid())
            {
                // The role travels as an int and is cast back on receipt. Every copy applies the
                // change through Take.
                _nview.Register<int, ZDOID>(PairRpc, (_, role, with) => Take((VoreStrokeRole)role, with));
                // Only the heard time changes here. The watchdog check in Update reads it.
                _nview.Register(BeatRpc, _ => _heard = Time.time);
            }
        }

        /// <summary>Applies a role and partner locally.</summary>
        private void Take(VoreStrokeRole role, ZDOID with)
        {
            // Facing is captured only on the step from free to paired. That heading is the one
            // Hold re-applies to the carrier for the whole pair.
            if (role != VoreStrokeRole.None && Role == VoreStrokeRole.None)
                _facing = transform.rotation;
            // Only the local giver can stop its own look-at and emote. Remote copies that receive
            // the end skip this branch.
            if (role == VoreStrokeRole.None && Role == VoreStrokeRole.Giver && _self is Player seated && seated == Player.m_localPlayer)
            {
                Watch(seated, null);                        // whichever side ended it, the giver stops looking and kneeling
                seated.StopEmote();
            }
            Role    = role;
            Partner = with;
            // Resetting the heard time gives a fresh pair a full Watchdog window before the first
            // heartbeat is due.
            _heard  = Time.time;
            if (_stroke != null)
                _stroke.SetActive(role != VoreStrokeRole.None);
        }

        private void Tell(VoreStrokeRole role, ZDOID with)
        {
            // The change is applied locally first, then broadcast. If the broadcast also reaches
            // this peer, Take sees the same role and partner again, and neither branch above fires
            // a second time.
            Take(role, with);
            if (_nview != null && _nview.IsValid())
                _nview.InvokeRPC(ZNetView.Everybody, PairRpc, (int)role, with);
        }

        /// <summary>Starts the pair with this side as giver — refused unless both sides are free.</summary>
        public void Begin(Character carrier)
        {
            // Refused silently unless both this side and the carrier are free.
            if (Role != VoreStrokeRole.None) return;
            var theirs = carrier != null ? carrier.GetComponent<VorePairStroke>() : null;
            var znv    = carrier != null ? carrier.GetComponent<ZNetView>() : null;
            if (theirs == null || znv == null || !znv.IsValid()) return;
            if (theirs.Role != VoreStrokeRole.None) return;
            // Without its own network id, this side could not tell the carrier who its partner is.
            if (Me == ZDOID.None) return;

            // Both roles are broadcast from this peer, giver first, each through its own copy's
            // Tell.
            Tell(VoreStrokeRole.Giver,   znv.GetZDO().m_uid);
            theirs.Tell(VoreStrokeRole.Carrier, Me);
            VorehallaPlugin.Log.LogInfo($"Stroke: {name} is petting {carrier!.name}.");
        }

        /// <summary>Either side may end it.</summary>
        public void Stop()
        {
            if (Role == VoreStrokeRole.None)
                return;
            // Borrowed pace is cleared before the role is dropped. Update would also clear it on
            // the next frame, once the role is no longer Carrier.
            Lend(0f);
            if (Role == VoreStrokeRole.Giver)
                Watch(_self, null);
            if (Role == VoreStrokeRole.Giver && _self is Player seated)
                seated.StopEmote();
            // The partner is looked up before Tell clears Partner; afterwards Other would return
            // null.
            Character? other = Other;
            VorePairStroke? their = other != null ? other.GetComponent<VorePairStroke>() : null;
            // Both ends are told from here, so the pair ends even if the partner's peer never runs
            // Stop itself.
            Tell(VoreStrokeRole.None, ZDOID.None);
            if (their != null)
                their.Tell(VoreStrokeRole.None, ZDOID.None);
        }

        // ---------- driving ----------

        /// <summary>Periodic proof of life, sent to every copy.</summary>
        public void Heartbeat()
        {
            _heard = Time.time;
            if (_nview != null && _nview.IsValid())
                _nview.InvokeRPC(ZNetView.Everybody, BeatRpc);
        }

        private void Update()
        {
            // Clearing this every frame for any non-carrier means a lent pace never outlives the
            // carrier role, however that role was lost.
            if (Role != VoreStrokeRole.Carrier) Lend(0f);
            if (Role == VoreStrokeRole.None) return;
            // Only the local player's copy drives the pair. Remote copies just apply RPCs, so two
            // peers never both run the watchdog for one character.
            if (_self == null || _self != Player.m_localPlayer) return;   // the local player drives its own side

            // Keep the partner's watchdog fed.
            if (Time.time - _beat > Watchdog * 0.25f)
            {
                // Beats go out every quarter watchdog, e.g. every 0.5 s at the default 2 s. About
                // three beats can be lost before the partner drops the pair.
                _beat = Time.time;
                Character? partner = Other;
                VorePairStroke? theirs = partner != null ? partner.GetComponent<VorePairStroke>() : null;
                if (theirs != null)
                    theirs.Heartbeat();
            }

            Character? other = Other;
            // A missing, dead or silent partner ends the pair from this side.
            if (other == null || other.IsDead() || Time.time - _heard > Watchdog)
            {
                VorehallaPlugin.Log.LogInfo(other == null
                    ? "Stroke: partner disappeared — pair dropped."
                    : "Stroke: partner went silent — pair dropped.");
                Stop();
                return;
            }

            // Reach falls back to 2.5 when the plugin instance is absent. It is the same
            // configured range Offer uses to pick a partner.
            float reach = VorehallaPlugin.Instance != null ? VorehallaPlugin.Instance.CfgSwallowRange.Value : 2.5f;
            if (Vector3.Distance(transform.position, other.transform.position) > reach)
            {
                Stop();                                     // too far to reach — the strokes end
                return;
            }

            Hold(other);
            // The carrier reads the giver's stomach pace every frame, so changes on the giver's
            // side follow through. Lend logs only real changes.
            if (Role == VoreStrokeRole.Carrier)
            {
                var stomach = other.GetComponent<VoreStomach>();
                Lend(stomach != null ? stomach.Pace : 0f);
            }
        }

        /// <summary>Points the character's look-at at a target, or clears it.</summary>
        private static void Watch(Character? who, Transform? what)
        {
            // The look-at lives on a CharacterAnimEvent in the children. Without one there is
            // nothing to set.
            var events = who != null ? who.GetComponentInChildren<CharacterAnimEvent>() : null;
            if (events != null) events.m_lookAt = what;
        }

        /// <summary>The head bone of the character's animator, if any.</summary>
        private static Transform? Head(Character? who)
        {
            Animator? animator = who != null ? who.GetComponentInChildren<Animator>() : null;
            if (animator == null)
                return null;
            if (animator.isHuman)
            {
                // A failure of GetBoneTransform is swallowed, and the helper below is tried
                // instead.
                try
                {
                    Transform? h = animator.GetBoneTransform(HumanBodyBones.Head);
                    if (h != null) return h;
                }
                catch { }
            }
            return Utils.GetBoneTransform(animator, HumanBodyBones.Head);
        }

        /// <summary>Sets the pace this character's stomach borrows, logging each real change.</summary>
        private void Lend(float pace)
        {
            var stomach = GetComponent<VoreStomach>();
            if (stomach == null) return;
            // Differences under 0.0001 are ignored, so the stomach is written and traced only on a
            // real change.
            if (Mathf.Abs(stomach.Lent - pace) < 0.0001f) return;
            stomach.Lent = pace;
            if (pace > 0f) VorehallaPlugin.Trace($"[stroke] {name}: borrowed {pace:0.##} digestion per second.");
        }

        /// <summary>Keeps the pair in place: the giver kneels at the carrier's spot, the
        /// carrier keeps facing the way it faced when the pair began.</summary>
        private void Hold(Character other)
        {
            if (Role == VoreStrokeRole.Giver && _self is Player petter)
            {
                var sync = other.GetComponent<VoreSync>();
                float bulge = sync != null ? sync.Bulge : 0f;

                // The kneeling spot is re-checked every frame; a spot that becomes blocked ends
                // the pair.
                if (!VoreStance.Free(VoreStance.Spot(other, petter, bulge)))
                {
                    VorehallaPlugin.Log.LogInfo("Stroke: nowhere to stand — pair dropped.");
                    Stop();
                    return;
                }

                // Kneel starts only when no emote is playing, so a running emote is not restarted
                // every frame.
                if (!petter.InEmote())
                    petter.StartEmote("kneel", false);
                VoreStance.Settle(petter, other, bulge, Time.deltaTime);
                Watch(petter, Head(other));              // the giver looks at the partner's head
            }
            else if (Role == VoreStrokeRole.Carrier && _self is Player stroked)
            {
                // Set every frame so turning input cannot rotate the carrier away while paired.
                stroked.transform.rotation = _facing;     // re-applied, whatever input said
            }
        }

        /// <summary>The nearest living player ahead that offers belly strokes and is still
        /// free, within swallow reach.</summary>
        public static Character? Offer(Player? me)
        {
            if (me == null) return null;
            float reach = VorehallaPlugin.Instance != null ? VorehallaPlugin.Instance.CfgSwallowRange.Value : 2.5f;
            // The cone starts 0.8 above the feet, the same origin FindTarget in VoreStomach uses.
            Vector3 eye = me.transform.position + Vector3.up * 0.8f;
            Vector3 fwd = me.transform.forward;

            Character? best = null;
            float bestDist = float.MaxValue;
            foreach (Player other in Player.GetAllPlayers())
            {
                if (other == null || other == me || other.IsDead()) continue;
                var willing = other.GetComponent<VoreBellyStroke>();
                if (willing == null || !willing.Active) continue;
                var taken = other.GetComponent<VorePairStroke>();
                // A player without a VorePairStroke counts as unavailable, not as free.
                if (taken == null || taken.Role != VoreStrokeRole.None) continue;

                // A wide cone straight ahead.
                Vector3 to  = other.transform.position - eye;
                float dist  = to.magnitude;
                // Near-zero distances are skipped because their normalized direction is not
                // usable.
                if (dist > reach || dist < 0.001f) continue;
                // A dot of 0.35 allows roughly 69.5 degrees either side of forward.
                if (Vector3.Dot(fwd, to.normalized) < 0.35f) continue;

                if (dist < bestDist) { bestDist = dist; best = other; }
            }
            return best;
        }

        private void OnDisable()
        {
            // Fields are reset without Stop, so no RPC is sent. The partner drops the pair through
            // its own watchdog or a missing Other.
            Role = VoreStrokeRole.None;
            Partner = ZDOID.None;
            Lend(0f);
            Watch(_self, null);
        }
    }
}
