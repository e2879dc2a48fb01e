/*
 * Tests the belly stroke that the H key toggles. Covered are the left hand moving and fading back
 * to its animated pose, the aim following the belly size and a setting word, and pairing with a
 * willing player in reach into giver and carrier roles. Positions are compared in local axes via
 * InverseTransformPoint, so the player's facing does not change the numbers. Each test turns the
 * stroke off in finally and waits a second so the fade can finish.
 */
using System.Linq;
using UnityEngine;
using Vorehalla.Core;
using Xunit;

namespace Vorehalla.Tests
{
    public class StrokeTests
    {
        /// <summary>
        /// Read fresh on each use from the local player.
        /// </summary>
        static VoreBellyStroke Stroke => Game.Me.GetComponent<VoreBellyStroke>();
        /// <summary>
        /// GetBoneTransform maps Unity's humanoid bones, so this only works on humanoid rigs.
        /// </summary>
        static Transform Bone(Character who, HumanBodyBones bone) => who.GetComponentInChildren<Animator>().GetBoneTransform(bone);

        /// <summary>How far ahead of the player the left hand is aimed.</summary>
        static float Reach => Game.Me.transform.InverseTransformPoint(Stroke.LeftMark).z;

        [Fact]
        public void TheKeyStartsAndStopsTheStroke()
        {
            var hand = Bone(Game.Me, HumanBodyBones.LeftHand);
            // The animated position before stroking is the reference for both the reach and the
            // fade back.
            var rest = hand.position;
            try
            {
                Game.Type("press H", "wait 1");
                Assert.True(Stroke.Active);
                var shown = Game.Type("vorehalla_stroke");
                Assert.Contains("currently stroking", shown);
                Assert.Contains("targets in character axes", shown);
                Assert.True(Vector3.Distance(hand.position, rest) > 0.1f);   // the arm reaches for the belly

                // A second press toggles the stroke off, and the second-long wait covers the fade.
                Game.Type("press H", "wait 1");
                Assert.False(Stroke.Active);
                Assert.Contains("currently not stroking", Game.Type("vorehalla_stroke"));
                Assert.True(Vector3.Distance(hand.position, rest) < 0.001f);  // faded back to the animator's pose
            }
            finally { if (Stroke.Active) Stroke.SetActive(false); Game.Type("wait 1"); }
        }

        [Fact]
        public void TheStrokeFollowsTheBulge()
        {
            try
            {
                Game.Type("press H", "wait 1");
                // The reach with the current belly is the baseline; a size-3 belly must push the
                // aim at least 0.15 m further forward.
                var empty = Reach;
                Game.Type("vorehalla_belly 3", "wait 3");
                Assert.True(Reach > empty + 0.15f, $"{empty} -> {Reach}");
            }
            finally { Stroke.SetActive(false); Game.Type("vorehalla_belly", "wait 5"); }
        }

        [Fact]
        public void ASettingWordChangesWhereTheStrokeAims()
        {
            try
            {
                Game.Type("press H", "wait 1");
                var centre = Stroke.CentreMark;
                // The default of -0.3, put back in finally, rises to -0.2, so CentreMark should go
                // up by 0.1.
                Assert.Contains("center: up -0.2", Game.Type("vorehalla_stroke up -0.2", "wait 0.1"));
                Assert.Equal(0.1f, Stroke.CentreMark.y - centre.y, 3);
            }
            finally { VoreBellyStroke.CenterUp = -0.3f; Stroke.SetActive(false); Game.Type("wait 1"); }
        }

        [Fact]
        public void TheKeyPairsWithAWillingPlayerInReachAndEndsThePair()
        {
            var me = Game.Me;
            var place = me.transform.position;
            var turn = me.transform.rotation;
            try
            {
                Game.Type("vorehalla_creature Player");
                var other = Player.GetAllPlayers().Single(p => p != me);
                // 1.5 m straight ahead puts the other player within reach of the key.
                other.transform.position = place + me.transform.forward * 1.5f;
                other.GetComponent<VoreBellyStroke>().SetActive(true);   // stroking their own: willing

                // With a willing player in reach, H starts a pair rather than a solo stroke.
                Game.Type("press H", "wait 1");
                var mine = me.GetComponent<VorePairStroke>();
                var theirs = other.GetComponent<VorePairStroke>();
                Assert.Equal(VoreStrokeRole.Giver, mine.Role);
                Assert.Equal(VoreStrokeRole.Carrier, theirs.Role);
                Assert.Contains("pair: role Giver", Game.Type("vorehalla_stroke"));
                // The giver aims at the carrier's belly; the carrier's hands fold on its chest.
                Assert.True(Vector3.Distance(Stroke.CentreMark, other.GetComponent<VoreBellyStroke>().CentreMark) < 0.01f);
                var chest = Bone(other, HumanBodyBones.Chest).position;
                var fold = other.transform.InverseTransformPoint(other.GetComponent<VoreBellyStroke>().LeftMark)
                         - other.transform.InverseTransformPoint(chest);
                // The carrier's left hand sits FoldLow forward of the chest and FoldApart to its
                // left, in the carrier's own axes.
                Assert.Equal(VoreBellyStroke.FoldLow, fold.z, 2);
                Assert.Equal(-VoreBellyStroke.FoldApart, fold.x, 2);

                // One press by the giver clears both roles and its stroke.
                Game.Type("press H");
                Assert.Equal(VoreStrokeRole.None, mine.Role);
                Assert.Equal(VoreStrokeRole.None, theirs.Role);
                Assert.False(Stroke.Active);

                // Paired again, and this time the carrier ends it: the giver gets up and looks away all the same.
                other.GetComponent<VoreBellyStroke>().SetActive(true);
                Game.Type("press H", "wait 1");
                Assert.True(me.InEmote());
                // The carrier stops; a tenth of a second later the giver has left its emote and
                // has no look-at target.
                theirs.Stop();
                Game.Type("wait 0.1");
                Assert.False(me.InEmote());
                Assert.Null(me.GetComponentInChildren<CharacterAnimEvent>().m_lookAt);
            }
            finally
            {
                // Stops the pair before the solo stroke so that neither side keeps a role.
                me.GetComponent<VorePairStroke>().Stop();
                Stroke.SetActive(false);
                Game.Clear();
                me.StopEmote();
                me.transform.position = place;
                me.transform.rotation = turn;
                Game.Type("wait 1");
            }
        }
    }
}
