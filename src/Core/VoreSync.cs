using System.Collections.Generic;
using UnityEngine;

namespace Vorehalla.Core
{
    /// <summary>
    /// The messenger of a player or a predator: the owner publishes its vore state on the
    /// object's ZDO for every peer to read, and sends one-shot cues to the other peers.
    /// </summary>
    internal sealed class VoreSync : MonoBehaviour
    {
        public const string StateKey = "VH_sync";
        public const string BulgeKey = "VH_bulge";
        public const string CueRpc = "VH_cue";
        public const string GuestRpc = "VH_guest";

        /// <summary>
        /// The list is filled in OnEnable and emptied in OnDisable, so For never finds a disabled
        /// messenger.
        /// </summary>
        static readonly List<VoreSync> _live = new List<VoreSync>();

        /// <summary>Every enabled messenger.</summary>
        public static IEnumerable<VoreSync> Live => _live;

        ZNetView _nview;
        bool _wasOwner, _inherited;
        // The last state read from (or written to) the ZDO, and the array it came from.
        byte[] _read;
        int _bits;
        ZDOID _held = ZDOID.None;
        bool _hasCentre;
        Vector3 _centre;

        /// <summary>The messenger of the object with this id, or null.</summary>
        public static VoreSync For(ZDOID id)
        {
            if (id == ZDOID.None) return null;
            foreach (var sync in _live)
                if (sync.Valid && sync._nview.GetZDO().m_uid == id) return sync;
            return null;
        }

        bool Valid => _nview != null && _nview.IsValid();

        /// <summary>This peer owns the object and publishes its state.</summary>
        public bool Owner => Valid && _nview.IsOwner();

        /// <summary>True once, right after this peer became the owner.</summary>
        public bool Inherited
        {
            // Reading clears the flag, so only the first caller after a handover sees true.
            get { var was = _inherited; _inherited = false; return was; }
        }

        /// <summary>The belly's bulge as the owner published it.</summary>
        public float Bulge
        {
            get => Valid ? _nview.GetZDO().GetFloat(BulgeKey, 0f) : 0f;
            set
            {
                // Changes under 0.001 are not written to the ZDO.
                if (!Owner || Mathf.Abs(Bulge - value) < 0.001f) return;
                _nview.GetZDO().Set(BulgeKey, value);
            }
        }

        /// <summary>The prey held right now, if it is in the scene.</summary>
        public Character Held
        {
            get
            {
                Read();
                var go = _held != ZDOID.None && ZNetScene.instance != null ? ZNetScene.instance.FindInstance(_held) : null;
                return go != null ? go.GetComponent<Character>() : null;
            }
        }

        void Awake()
        {
            _nview = GetComponent<ZNetView>();
            if (!Valid) return;
            // This is seeded with the ownership held at wake-up, so an object that starts out
            // owned never counts as inherited.
            _wasOwner = _nview.IsOwner();
            _nview.Register<int, ZDOID>(CueRpc, Heard);
            _nview.Register<ZDOID, int>(GuestRpc, Asked);
        }

        void OnEnable() => _live.Add(this);

        void OnDisable() => _live.Remove(this);

        void Update()
        {
            var owner = Owner;
            // The handover is noticed here, once per frame, so Inherited turns true in the Update
            // after ownership arrives.
            if (owner && !_wasOwner) _inherited = true;
            _wasOwner = owner;
        }

        /// <summary>Sets or clears a state bit (owner only).</summary>
        public void Raise(VoreState bit, bool on)
        {
            if (!Owner) return;
            Read();
            // Read first, so the write builds on the latest published state and keeps the fields
            // it does not change.
            Write(on ? _bits | (int)bit : _bits & ~(int)bit, _held, _hasCentre, _centre);
        }

        public bool Has(VoreState bit)
        {
            Read();
            return (_bits & (int)bit) != 0;
        }

        /// <summary>Publishes the prey held, null for none (owner only).</summary>
        public void Hold(Character prey)
        {
            if (!Owner) return;
            Read();
            Write(_bits, IdOf(prey), _hasCentre, _centre);
        }

        /// <summary>Publishes where this one's stomach room stands (owner only).</summary>
        public void SetCentre(Vector3 centre)
        {
            if (!Owner) return;
            Read();
            // Moves under 1 cm (a squared distance of 0.0001) are not published.
            if (_hasCentre && (centre - _centre).sqrMagnitude < 0.0001f) return;
            Write(_bits, _held, true, centre);
        }

        public bool TryCentre(out Vector3 centre)
        {
            Read();
            centre = _centre;
            return _hasCentre;
        }

        /// <summary>Sends a one-shot cue to the other peers; it does not come back here.</summary>
        public void Say(VoreCue cue, Character prey = null)
        {
            if (!Valid) return;
            VorehallaPlugin.Trace($"[sync] {name} says {cue}{(prey != null ? " to " + prey.name : "")}.");
            // Everybody includes this peer too; Heard drops the copy by comparing the sender.
            _nview.InvokeRPC(ZNetView.Everybody, CueRpc, (int)cue, IdOf(prey));
        }

        /// <summary>Asks the owner to take a player in.</summary>
        public void AskWelcome(ZDOID who)
        {
            // This goes to whoever owns the object now. If ownership moves before it arrives,
            // Asked ignores it.
            if (Valid) _nview.InvokeRPC(_nview.GetZDO().GetOwner(), GuestRpc, who, 1);
        }

        /// <summary>Asks the owner to let a player go.</summary>
        public void AskForget(ZDOID who)
        {
            if (Valid) _nview.InvokeRPC(_nview.GetZDO().GetOwner(), GuestRpc, who, 0);
        }

        /// <summary>One line: who, owner or not, state bits, bulge, prey held, room centre.</summary>
        public string Describe()
        {
            Read();
            var player = GetComponent<Player>();
            var who = player != null ? player.GetPlayerName() : Utils.GetPrefabName(gameObject);
            if (!Valid) return who + ": not in the network";
            var held = Held;
            return $"{who}: {(Owner ? "owner" : "remote")}, state {(_bits == 0 ? "none" : ((VoreState)_bits).ToString())}, " +
                $"bulge {Bulge:0.##}, holds {(held != null ? held.name : _held == ZDOID.None ? "nobody" : _held.ToString())}, " +
                $"centre {(_hasCentre ? _centre.ToString() : "none")}";
        }

        void Heard(long sender, int cue, ZDOID prey)
        {
            if (sender == ZDOMan.GetSessionID())   // our own cue: the sender already plays it
            {
                VorehallaPlugin.Trace($"[sync] {name}: own {(VoreCue)cue} not shown again.");
                return;
            }
            var go = prey != ZDOID.None && ZNetScene.instance != null ? ZNetScene.instance.FindInstance(prey) : null;
            var who = go != null ? go.GetComponent<Character>() : null;
            // Every component that knows the cue shows it, not only the first one found.
            foreach (var part in GetComponents<MonoBehaviour>())
                if (part is IVoreShown shown && shown.Knows((VoreCue)cue))
                {
                    VorehallaPlugin.Trace($"[sync] {name}: {part.GetType().Name} shows {(VoreCue)cue} from peer {sender}.");
                    shown.Show((VoreCue)cue, who);
                }
        }

        void Asked(long sender, ZDOID who, int come)
        {
            if (!Owner) return;
            var predator = GetComponent<PredatorStomach>();
            var player = GetComponent<VoreStomach>();
            // The predator is checked first, so an object with both components only reaches
            // PredatorStomach.
            if (predator != null) { if (come != 0) predator.Welcome(who); else predator.Forget(who); }
            else if (player != null) { if (come != 0) player.Welcome(who); else player.Forget(who); }
        }

        static ZDOID IdOf(Character who)
        {
            var view = who != null ? who.GetComponent<ZNetView>() : null;
            return view != null && view.IsValid() ? view.GetZDO().m_uid : ZDOID.None;
        }

        void Read()
        {
            // A missing or empty value keeps the last state. An array that is the very object last
            // read or written is not parsed again.
            if (!Valid || !_nview.GetZDO().GetByteArray(StateKey, out var bytes) || bytes == null ||
                bytes.Length == 0 || ReferenceEquals(bytes, _read)) return;
            // The field order int, ZDOID, int, Vector3 must match Write exactly.
            var pkg = new ZPackage(bytes);
            _bits = pkg.ReadInt();
            _held = pkg.ReadZDOID();
            _hasCentre = pkg.ReadInt() != 0;
            _centre = pkg.ReadVector3();
            _read = bytes;
        }

        void Write(int bits, ZDOID held, bool hasCentre, Vector3 centre)
        {
            // Nothing is sent when every field is unchanged.
            if (bits == _bits && held == _held && hasCentre == _hasCentre && centre == _centre) return;
            _bits = bits; _held = held; _hasCentre = hasCentre; _centre = centre;
            var pkg = new ZPackage();
            pkg.Write(bits);
            pkg.Write(held);
            pkg.Write(hasCentre ? 1 : 0);
            pkg.Write(centre);
            // Keeping the written array as _read lets the next Read skip it, if the ZDO hands back
            // that same array.
            _read = pkg.GetArray();
            _nview.GetZDO().Set(StateKey, _read);
        }
    }
}
