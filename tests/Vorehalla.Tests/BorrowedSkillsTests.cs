/*
 * Tests how much of a swallowed player's skill level the local player borrows. The amount lent is
 * the spread between the two levels, times the share, scaled by the stomach's pace and rounded
 * down to a whole level. WithGuest swallows a guest through console lines, runs the test body,
 * then restores skills, settings, health and position.
 */
using System;
using System.Text.RegularExpressions;
using UnityEngine;
using Vorehalla.Core;
using Xunit;

namespace Vorehalla.Tests
{
    public class BorrowedSkillsTests
    {
        const Skills.SkillType Swords = Skills.SkillType.Swords;

        static Skills.Skill Skill(Player p, Skills.SkillType type) => p.GetSkills().m_skillData[type];

        /// <summary>Another player, 10 Swords above the local player's 10, walked up to and swallowed as in the
        /// game (both with PvP on, a stomach grown big enough for a person); the test runs, then all is put back.</summary>
        static void WithGuest(float guestSwords, Action<Player, VoreStomach> test)
        {
            var me = Game.Me;
            var stomach = me.GetComponent<VoreStomach>();
            Vector3 at = me.transform.position;
            Quaternion facing = me.transform.rotation;
            float swallows = VoreSkill.Swallows, digested = VoreSkill.Digested;
            bool enabled = VoreBorrowedSkills.Enabled;
            float share = VoreBorrowedSkills.Share;
            // With the local level fixed at 10, the spread is the guest's level minus 10: 30 for
            // the 40 the tests pass.
            Skill(me, Swords).m_level = 10f;
            Game.Clear();
            try
            {
                Game.Type("vorehalla_skill swallows 32 digested 97", "vorehalla_creature Player");
                var guest = Player.GetAllPlayers().Find(p => p != me);
                Skill(guest, Swords).m_level = guestSwords;   // the other person's own progress
                string said = Game.Type("pvp on", "press W 0.75", "press V", "wait 1");
                // The console output serves as the failure message, so a failed swallow shows what
                // the commands said.
                Assert.True(stomach.Holds(guest), said);
                test(guest, stomach);
            }
            finally
            {
                Game.Type("vorehalla_release_all");
                Game.Clear();
                Game.Type("vorehalla_room remove", "pvp off");
                VoreBorrowedSkills.Enabled = enabled;
                // Console lines in the tests change Share and Enabled, so both are restored here.
                VoreBorrowedSkills.Share = share;
                stomach.Pace = float.MaxValue;   // back to following the skill
                VoreSkill.Set(swallows, digested);
                Skill(me, Swords).m_level = 0f;
                me.SetHealth(me.GetMaxHealth());
                me.TeleportTo(at, facing, false);
                Game.Type("wait 5");   // the respite after the stand-in's one-peer room mix-up
            }
        }

        [Fact]
        public void LentLevelFollowsTheSpreadTheShareAndThePace()
        {
            WithGuest(40f, (guest, stomach) =>
            {
                // Spread 30 at full pace and share 0.75: 22 more.
                string said = Game.Type("vorehalla_borrowed");
                Assert.Matches(new Regex(@"Swords\s+30 -> \+\s*22\b"), said);
                Assert.DoesNotContain("Axes", said);
                // 0.75 × 30 = 22.5 lent, cut to a whole 22, so the level is 10 + 22.
                Assert.Equal(32f, Game.Me.GetSkills().GetSkillLevel(Swords));

                Assert.Matches(new Regex(@"Swords\s+30 -> \+\s*15\b"), Game.Type("vorehalla_borrowed share 0.5"));
                // Share 0.5 lends 15 of the 30, and stays in force for the pace checks below.
                Assert.Equal(25f, Game.Me.GetSkills().GetSkillLevel(Swords));

                stomach.Pace = stomach.Ceiling / 2f;   // the pace slider halfway
                // Half pace turns the lent 15 into 7.5, which goes down to 7, giving 17.
                Assert.Equal(17f, Game.Me.GetSkills().GetSkillLevel(Swords));
                stomach.Pace = 0f;
                // At zero pace nothing is lent and only the player's own 10 is left.
                Assert.Equal(10f, Game.Me.GetSkills().GetSkillLevel(Swords));
            });
        }

        [Fact]
        public void ReleasingTheGuestWithdrawsIt()
        {
            WithGuest(40f, (guest, stomach) =>
            {
                Assert.Equal(32f, Game.Me.GetSkills().GetSkillLevel(Swords));
                Game.Type("press B");
                Assert.Contains("nobody to borrow from", Game.Type("vorehalla_borrowed"));
                // After release the level is back to the player's own 10.
                Assert.Equal(10f, Game.Me.GetSkills().GetSkillLevel(Swords));
            });
        }

        [Fact]
        public void OffLendsNothing()
        {
            WithGuest(40f, (guest, stomach) =>
            {
                string said = Game.Type("vorehalla_borrowed off");
                Assert.Contains("takes 0 of another's level", said);
                Assert.Equal(10f, Game.Me.GetSkills().GetSkillLevel(Swords));
                // Off clears the total lent as well as the bonus; on brings back the full 22 at
                // share 0.75.
                Assert.Equal(0f, VoreBorrowedSkills.Total);
                Game.Type("vorehalla_borrowed on");
                Assert.Equal(32f, Game.Me.GetSkills().GetSkillLevel(Swords));
            });
        }
    }
}
