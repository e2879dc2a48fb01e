/*
 * Exercises the local player's swallowing and digestion from start to end. Each fact types console
 * commands through Game.Type, then checks the text that comes back, the stomach component and the
 * player's stats. Most facts go through With, which clears the scene, records the vore skill
 * counters and swallows one frozen creature with the V key. Its finally block puts back the skill,
 * the foods and an empty stomach, so each test starts from the same state whatever it asserts.
 * Tests that change other shared state, such as language, pvp, position or the stomach's pace,
 * undo it in their own finally blocks. The last facts only read Game.StartLog.
 */
using System;
using System.Linq;
using UnityEngine;
using Vorehalla.Core;
using Xunit;

namespace Vorehalla.Tests
{
    /// <summary>The local player's own stomach over time, on screen, across a relog and a death; the start's marks.</summary>
    public class PlayerTests
    {
        /// <summary>Swallows a frozen creature of that prefab, runs the test, then empties the stomach and puts back
        /// the vore skill and the foods.</summary>
        static void With(string prefab, Action<VoreStomach> test)
        {
            Game.Clear();
            // The counters are read before anything is swallowed, so the finally block can put
            // them back with VoreSkill.Set after a digestion has raised them.
            float swallows = VoreSkill.Swallows, digested = VoreSkill.Digested;
            // With no foods at the start, the max-health check in the digestion test only has to
            // account for the food that the digestion itself adds.
            Game.Me.m_foods.Clear();
            try
            {
                // With still, the creature spawns frozen, so it neither wanders off nor fights
                // before the swallow.
                Game.Type($"vorehalla_creature {prefab} still");
                Game.InReach(prefab);
                // V is the swallow key, and the 1.5 s wait lets the swallow finish before the test
                // reads the stomach.
                Game.Type("press V", "wait 1.5");
                test(Game.Me.GetComponent<VoreStomach>());
            }
            finally
            {
                // Empties the stomach even when the test threw, so the next test starts with a
                // Count of 0.
                Game.Type("vorehalla_release_all");
                VoreSkill.Set(swallows, digested);
                Game.Me.m_foods.Clear();
                // Forces a food update after the foods are cleared, so max health falls back to
                // its base.
                Game.Me.UpdateFood(0f, true);
                Game.Clear();
            }
        }

        /// <summary>
        /// Spawned copies carry a suffix after the prefab name, so a prefix match finds any copy of
        /// that creature that is back in the world.
        /// </summary>
        static bool Out(string prefab) => Character.GetAllCharacters().Any(c => c.name.StartsWith(prefab));

        [Fact]
        public void DigestionLeavesTheDropTheFoodAndALevel() => With("SeekerBrood", stomach =>
        {
            // One deed short of the top digestion level, whose pace digests the Brood's 40 health in about 2 s.
            string said = Game.Type("vorehalla_skill digested 2314", "wait 2.5");
            // Meat drops are matched by name prefix and destroyed before the asserts run, so a
            // failing assert does not leave them behind for the next test.
            var meat = UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Where(i => i.name.StartsWith("BugMeat")).ToList();
            meat.ForEach(i => ZNetScene.instance.Destroy(i.gameObject));
            // The list still holds the one drop found, even though its object was just destroyed.
            Assert.Single(meat);
            Assert.Equal(0, stomach.Count);
            Assert.Contains("[message] Vore skill: level 100", said);
            // The 10 points above base come from the food that digestion left behind; the finally
            // block in With clears it again.
            Assert.Equal(Game.Me.GetMaxHealthBase() + 10f, Game.Me.GetMaxHealth());   // its trophy's food stays
        });

        [Fact]
        public void LowHealthPurgesTheStomach() => With("Boar", stomach =>
        {
            // The 0.1 s wait is what lets the purge run on a later update and print its message.
            Game.Me.SetHealth(1f);
            Assert.Contains("[message] Hurt, you could not hold on: 1 slipped out.", Game.Type("wait 0.1"));
            Assert.Equal(0, stomach.Count);
            // The boar comes back into the world rather than being destroyed along with the purge.
            Assert.True(Out("Boar"));
        });

        [Fact]
        public void DeathEmptiesTheStomach() => With("Boar", stomach =>
        {
            // The asserts follow with no wait, so the stomach must empty during the death itself.
            Game.Me.ApplyDamage(1000f);
            Assert.Equal(0, stomach.Count);
            Assert.True(Out("Boar"));
            // No saved stomach is left in the profile, so a relog after death brings nothing back.
            Assert.False(Game.Me.m_customData.ContainsKey(VoreStomach.ProfileKey));
        });

        [Fact]
        public void StomachAndItsWeightOutlastARelog() => With("Boar", _ =>
        {
            try
            {
                // relog reloads the character; vorehalla_stomach then lists the contents and
                // screen dumps the HUD text.
                string said = Game.Type("relog", "vorehalla_stomach", "screen");
                Assert.Contains("Stomach restored from character file: 1 inside", said);
                Assert.Contains("1. Boar hp=", said);
                // The one boar's weight of 20 is shown against the capacity the HUD reports.
                Assert.Contains("[screen] weight 20/300", said);
            }
            finally { Game.Type("vorehalla_release_all", "relog"); }   // the character file empty again
        });

        [Fact]
        public void HudShowsTheStomachWhileSomethingIsInside() => With("Boar", _ =>
        {
            string said = Game.Type("screen");
            // This is the same weight of 20 that the relog test reads.
            Assert.Contains("[screen] IN THE BELLY | Weight: 20", said);
            // Only the text up to the slash is checked, because the capacity is not fixed by this
            // test.
            Assert.Contains("[screen] Volume: 2 / ", said);
            Assert.Matches(@"\[screen\] Boar \| \d", said);
            // Half a second after the release, the title is gone, so the panel hides once the
            // stomach is empty.
            Assert.DoesNotContain("IN THE BELLY", Game.Type("vorehalla_release_all", "wait 0.5", "screen"));
        });

        [Fact]
        public void SkillsWindowShowsTheVoreRowsAndItsSliderSetsThePace()
        {
            var me = Game.Me;
            Vector3 at = me.transform.position;
            Quaternion facing = me.transform.rotation;
            // This test does not use With, so it saves the skill, the position and the facing
            // itself.
            float swallows = VoreSkill.Swallows, digested = VoreSkill.Digested;
            Game.Clear();
            try
            {
                // Sets the two counters that the pace row below reports, then spawns a second
                // player.
                Game.Type("vorehalla_skill swallows 32 digested 97", "vorehalla_creature Player");
                // Someone who never used a sword has no Swords skill in the game's table yet.
                Player.GetAllPlayers().Find(p => p != me).GetSkills().m_skillData.Remove(Skills.SkillType.Swords);
                // Gives the other player Swords 40 and turns pvp on. It then holds W for 0.75 s,
                // swallows with V, opens the skills window and dumps the screen.
                string said = Game.Type("skill Swords 40", "pvp on", "press W 0.75", "press V", "wait 1", "skills", "screen");
                // At the full pace of 1.89, the prey's Swords row reads level 0 with +30.
                Assert.Contains("[screen] Swords | 0 | +30", said);
                Assert.Contains("Digestion pace | Inside 5 of 7.6, prey up to 5.3 | Pace 1.89 (up to 1.9)", said);
                // The slider's top equals the skill's pace, so any slider value only slows
                // digestion.
                Assert.Contains("[screen] slider 1.89 (0 to 1.89)", said);
                // Sliding to 1 brings the shown gain from +30 to +15 and sets Pace to exactly 1,
                // while the ceiling stays at 1.9.
                said = Game.Type("slide 1", "screen");
                Assert.Contains("[screen] Swords | 0 | +15", said);
                Assert.Contains("| Pace 1.0 (up to 1.9)", said);
                Assert.Equal(1f, me.GetComponent<VoreStomach>().Pace);
            }
            finally
            {
                // Escape closes the skills window before the prey is released.
                Game.Type("press Escape", "vorehalla_release_all");
                Game.Clear();
                Game.Type("vorehalla_room remove", "pvp off");
                me.GetComponent<VoreStomach>().Pace = float.MaxValue;   // back to following the skill
                VoreSkill.Set(swallows, digested);
                me.TeleportTo(at, facing, false);
                Game.Type("wait 5");   // the respite after the stand-in's one-peer room mix-up
            }
        }

        [Fact]
        public void MainMenuCarriesTheMark()
        {
            // Game.Start is called first so that StartLog holds the start-up messages.
            Game.Start();
            Assert.Contains("Menu mark: 'Vorehalla 1.0' placed above logo 'logo'", Game.StartLog);
        }

        [Fact]
        public void AutoPickupLeavesTheSwallowKey()
        {
            Game.Start();
            Assert.Contains("Auto-pickup moved from V to Delete", Game.StartLog);
            // The binding is read from the game's input map itself, not only from the log line.
            Assert.Equal("<Keyboard>/delete", ZInput.instance.m_buttons["AutoPickup"].GetActionPath(true));
        }

        [Fact]
        public void RussianReachesTheGameAndRelabelsThePanels() => With("Boar", _ =>
        {
            try
            {
                // The skills window is open before the switch, so the screen dump shows its
                // relabelled row.
                string said = Game.Type("skills", "language Russian", "screen");
                Assert.Matches(@"Texts: \d+ words handed to the game for 'Russian'", said);
                // The mod's own token resolves through the game's localization, which shows that
                // the Russian texts reached the game.
                Assert.Equal("В ЖИВОТЕ", Localization.instance.Localize("$vorehalla_hud_title"));
                Assert.Contains("[screen] В ЖИВОТЕ |", said);
                Assert.Contains("| Скорость переваривания |", said);
            }
            finally { Game.Type("language English", "press Escape"); }
        });
    }
}
