/*
 * Tests the belly bulge of the local player and of a second spawned player. They type console
 * lines through Game.Type, check the text it returns, and read VoreBelly, VoreStomach and VoreSync
 * directly. Lines such as "wait 5" let the bulge settle before a value is read. Each test that
 * changes a setting, a lock or a ZDO owner puts it back in a finally block.
 */
using System.Linq;
using UnityEngine;
using Vorehalla.Core;
using Xunit;

namespace Vorehalla.Tests
{
    public class BellyTests
    {
        static VoreBelly Belly => Game.Me.GetComponent<VoreBelly>();

        /// <summary>A second player, spawned from the console as a creature and handed back.</summary>
        static Player Other()
        {
            Game.Type("vorehalla_creature Player");
            // Single throws unless exactly one player other than Game.Me exists, so a second
            // player left over from an earlier test fails here.
            return Player.GetAllPlayers().Single(p => p != Game.Me);
        }

        [Fact]
        public void BulgeFollowsTheSwallowedVolumeAndTheSizeSetting()
        {
            Game.Start();
            var size = VorehallaPlugin.Instance.CfgBellySize;
            try
            {
                Game.Type("vorehalla_creature Boar", "press V", "wait 5");
                var volume = Game.Me.GetComponent<VoreStomach>().TotalVolume;
                Assert.True(volume > 0f);
                // At size 1 the bulge is the swallowed volume times 1.6 over 5, so a volume of 5
                // would give 1.6; it is checked to two decimals.
                Assert.Equal(volume * 1.6f / 5f, Belly.CurrentBulge, 2);
                Assert.Equal(volume * 1.6f / 5f, Game.Me.GetComponent<VoreSync>().Bulge, 3);
                Assert.Contains($"belly: bulge {Belly.CurrentBulge:0.##}, method — vertices", Game.Type("vorehalla_stomach"));

                size.Value = 2f;
                Game.Type("wait 5");
                // The size setting scales the bulge linearly, so 2 doubles the value asserted
                // earlier.
                Assert.Equal(volume * 2f * 1.6f / 5f, Belly.CurrentBulge, 2);

                Game.Type("vorehalla_release_all", "wait 0.2");
                Assert.True(Belly.CurrentBulge > 0.1f);   // eases down, no jump
                Game.Type("wait 5");
                Assert.Equal(0f, Belly.CurrentBulge);
            }
            finally
            {
                size.Value = 1f;
                Game.Type("vorehalla_release_all");
                Game.Clear();
            }
        }

        [Fact]
        public void TheLockWinsOverTheContents()
        {
            try
            {
                Assert.Contains("belly locked at bulge 1.5", Game.Type("vorehalla_belly 1.5", "wait 5"));
                Assert.Equal(0f, Game.Me.GetComponent<VoreStomach>().TotalVolume);
                // With nothing swallowed, the bulge still sits at the locked 1.5.
                Assert.Equal(1.5f, Belly.CurrentBulge);
                Assert.Contains("lock cleared", Game.Type("vorehalla_belly", "wait 5"));
                Assert.Equal(0f, Belly.CurrentBulge);
            }
            finally { Belly.DebugOverride = -1f; Game.Type("wait 5"); }
        }

        [Fact]
        public void WithoutMeshDeformTheSpineGrowsForwardAndItsChildrenKeepTheirSize()
        {
            Game.Start();
            var deform = VorehallaPlugin.Instance.CfgBellyMeshDeform;
            // With mesh deform off the belly scales bones instead, as the Method check confirms.
            deform.Value = false;
            try
            {
                var other = Other();
                var belly = other.GetComponent<VoreBelly>();
                belly.DebugOverride = 2f;
                Game.Type("wait 5");
                Assert.Equal("bone scale", belly.Method);
                var spine = other.GetComponentInChildren<Animator>().GetBoneTransform(HumanBodyBones.Spine);
                // forward 1 + 2 × 0.25, sideways a 2.5th of that growth, up untouched
                Assert.Equal(1.5f, spine.localScale.z, 3);
                Assert.Equal(1.2f, spine.localScale.x, 3);
                Assert.Equal(1f, spine.localScale.y, 3);
                var chest = spine.GetChild(0);
                // Each product of chest and spine scale is 1, so the chest undoes the spine's
                // stretch and keeps its world size.
                Assert.Equal(1f, chest.localScale.z * spine.localScale.z, 3);
                Assert.Equal(1f, chest.localScale.x * spine.localScale.x, 3);
            }
            finally { deform.Value = true; Game.Clear(); }
        }

        [Fact]
        public void ABellyOwnedElsewhereShowsWhatItsOwnerPublished()
        {
            var other = Other();
            var zdo = other.GetComponent<ZNetView>().GetZDO();
            var mine = zdo.GetOwner();
            try
            {
                // Any owner other than mine makes this a remote belly, which shows the published
                // 1.2 rather than its own empty stomach.
                zdo.SetOwner(mine + 1);
                zdo.Set(VoreSync.BulgeKey, 1.2f);
                Game.Type("wait 5");
                Assert.Equal(0f, other.GetComponent<VoreStomach>().TotalVolume);
                Assert.Equal(1.2f, other.GetComponent<VoreBelly>().CurrentBulge);
            }
            finally { zdo.SetOwner(mine); Game.Clear(); }
        }
    }
}
