/*
 * Tests VoreSync, the vore state each networked object carries. Covered are the debug listing, the
 * cue RPC that reaches only the parts that know a cue, the byte-array state that only the ZDO's
 * owner may write, and a guest's welcome and forget requests to a stomach. Another peer is
 * imitated with a fixed peer id: RPCs are invoked as if from it, and ZDO ownership is handed to it
 * and back. Ear is an IVoreShown part that counts what it is shown.
 */
using System.Linq;
using UnityEngine;
using Vorehalla.Core;
using Xunit;

namespace Vorehalla.Tests
{
    /// <summary>A part that records the cues it is shown.</summary>
    internal sealed class Ear : MonoBehaviour, IVoreShown
    {
        /// <summary>
        /// The only cue for which Knows answers true.
        /// </summary>
        public VoreCue Hears;
        public int Shown;
        public Character Prey;
        public bool Knows(VoreCue cue) => cue == Hears;
        /// <summary>
        /// Counts each showing and keeps the last prey, so tests can check both the count and who
        /// was targeted.
        /// </summary>
        public void Show(VoreCue cue, Character prey) { Shown++; Prey = prey; }
    }

    public class SyncTests
    {
        /// <summary>
        /// A peer id different from this session's, used to pose as another peer.
        /// </summary>
        const long OtherPeer = 4242;

        // A predator deer out of its charging range, so it starts nothing of its own.
        static GameObject Deer()
        {
            Game.Clear();
            // Instantiated directly rather than by command; one frame is then stepped so its
            // components start before use.
            var deer = Object.Instantiate(ZNetScene.instance.GetPrefab("VoreDeer"),
                Game.Me.transform.position + Vector3.forward * 40f, Quaternion.identity);
            Frames.Step();
            return deer;
        }

        /// <summary>
        /// The prey is named by this ZDO id in cue RPCs.
        /// </summary>
        static ZDOID Id(Component c) => c.GetComponent<ZNetView>().GetZDO().m_uid;

        [Fact]
        public void SyncListsMeAndTheNearbyPredators()
        {
            Game.Clear();
            // Health is saved here and put back in finally.
            var hp = Game.Me.GetHealth();   // the deer charges at once
            try
            {
                var said = Game.Type("vorehalla_deer", "vorehalla_sync");
                // The regex skips the player's name; this peer owns its own entry, with no state
                // flags.
                Assert.Matches(@"me: .+: owner, state none, bulge", said);
                Assert.Contains("nearby 1:", said);
                Assert.Contains("VoreDeer: owner, state none", said);
            }
            finally { Game.Clear(); Game.Me.SetHealth(hp); }
        }

        [Fact]
        public void SyncShowsMyBulgeAfterASwallow()
        {
            Game.Clear();
            var hp = Game.Me.GetHealth();   // the boar bites before it is swallowed
            try
            {
                var said = Game.Type("vorehalla_creature Boar", "press V", "wait 1", "vorehalla_sync");
                // After a swallow, the bulge prints as 0.1 up to 0.9-something.
                Assert.Matches(@"me: .+: owner, state none, bulge 0\.[1-9]", said);
                Assert.True(Game.Me.GetComponent<VoreSync>().Bulge > 0.1f);
            }
            finally { Game.Type("vorehalla_release_all", "wait 1"); Game.Clear(); Game.Me.SetHealth(hp); }
        }

        [Fact]
        public void CueFromAnotherPeerReachesOnlyThePartsThatKnowIt()
        {
            try
            {
                var deer = Deer();
                var knows = deer.AddComponent<Ear>();
                knows.Hears = VoreCue.DeerStomp;
                var other = deer.AddComponent<Ear>();
                other.Hears = VoreCue.SeaTaunt;
                var charge = deer.GetComponent<DeerCharge>();
                // It is not charging before the cue, so Busy afterwards can only come from the
                // cue.
                Assert.False(charge.Busy);

                // Sent as if from the other peer, with the player's ZDO id as the prey.
                deer.GetComponent<ZNetView>().InvokeRPCFrom(OtherPeer, VoreSync.CueRpc, (int)VoreCue.DeerStomp, Id(Game.Me));

                Assert.Equal(1, knows.Shown);
                Assert.Same(Game.Me, knows.Prey);
                // The ear for a different cue sees nothing.
                Assert.Equal(0, other.Shown);
                Assert.True(charge.Busy);   // the deer's own charge mirrors the stomp
            }
            finally { Game.Clear(); }
        }

        [Fact]
        public void OwnCueIsNotShownBackHere()
        {
            try
            {
                var deer = Deer();
                var ear = deer.AddComponent<Ear>();
                ear.Hears = VoreCue.DeerStomp;
                // Said by this peer, the cue is shown neither to the local ear nor to the charge.
                deer.GetComponent<VoreSync>().Say(VoreCue.DeerStomp, Game.Me);
                Assert.Equal(0, ear.Shown);
                Assert.False(deer.GetComponent<DeerCharge>().Busy);
            }
            finally { Game.Clear(); }
        }

        [Fact]
        public void OwnersStateIsReadElsewhereAndANonOwnersWriteIsIgnored()
        {
            try
            {
                var deer = Deer();
                var sync = deer.GetComponent<VoreSync>();
                var zdo = deer.GetComponent<ZNetView>().GetZDO();
                var centre = new Vector3(1f, 9000f, 2f);
                // All three values are written while this peer still owns the ZDO, so they are
                // stored.
                sync.Raise(VoreState.Holding, true);
                sync.Hold(Game.Me);
                sync.SetCentre(centre);

                // Another peer takes the deer over; its state arrives as a copy of the bytes.
                zdo.SetOwner(OtherPeer);
                zdo.Set(VoreSync.StateKey, (byte[])zdo.GetByteArray(VoreSync.StateKey).Clone());
                // Ownership is now elsewhere, yet the reads below still work from the ZDO alone.
                Assert.False(sync.Owner);
                Assert.True(sync.Has(VoreState.Holding));
                Assert.Same(Game.Me, sync.Held);
                Assert.True(sync.TryCentre(out var read));
                Assert.Equal(centre, read);
                Assert.Contains("remote, state Holding", sync.Describe());

                // As a non-owner, each write is dropped: flags, held prey and bulge stay as the
                // owner left them, with bulge still 0.
                sync.Raise(VoreState.Aiming, true);
                sync.Hold(null);
                sync.Bulge = 3f;
                Assert.False(sync.Has(VoreState.Aiming));
                Assert.Same(Game.Me, sync.Held);
                Assert.Equal(0f, sync.Bulge);

                // Back to this peer a frame later: the stomach sees it inherited, once.
                Frames.Step();
                // Taking ownership back for this session should raise the stomach's inheritance
                // message.
                zdo.SetOwner(ZDOMan.GetSessionID());
                var said = Game.Type("wait 0.1");
                // Counting matches rather than using Contains catches the message if it repeats on
                // later frames.
                Assert.Single(System.Text.RegularExpressions.Regex.Matches(said, "came under our ownership"));
            }
            finally { Game.Clear(); }
        }

        [Fact]
        public void GuestAsksReachTheOwnersStomach()
        {
            var sync = Game.Me.GetComponent<VoreSync>();
            var stomach = Game.Me.GetComponent<VoreStomach>();
            var guest = new ZDOID(OtherPeer, 1);
            // The guest is only an id with no object, so the stomach is checked by id through
            // HoldsId.
            sync.AskWelcome(guest);
            Assert.True(stomach.HoldsId(guest));
            sync.AskForget(guest);
            Assert.False(stomach.HoldsId(guest));
        }
    }
}
