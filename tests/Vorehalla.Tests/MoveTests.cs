using System;
using System.Linq;
using UnityEngine;
using Vorehalla.Core;
using Xunit;

namespace Vorehalla.Tests
{
    /// <summary>The predators' own moves and the built predators, each started from its console command.</summary>
    public class MoveTests
    {
        /// <summary>
        /// Being swallowed is judged by position: standing in a stomach room.
        /// </summary>
        static bool Inside => VoreStomachRoom.IsInside(Game.Me.transform.position);

        /// <summary>Runs frames until <paramref name="done"/> or the seconds are out; returns what was printed.</summary>
        static string Until(Func<bool> done, float seconds)
        {
            string said = "";
            // Polls in 0.1 s steps, about 50 waits for 5 s, and stops at the first step where done
            // holds.
            for (float t = 0f; t < seconds && !done(); t += 0.1f) said += Game.Type("wait 0.1");
            return said;
        }

        /// <summary>The AI of <paramref name="prefab"/> picks the attack <paramref name="which"/> first while the test runs,
        /// as the attacks the plug-in favours are marked, so that a random other attack does not come first.</summary>
        static void Favouring(string prefab, Func<ItemDrop.ItemData.SharedData, bool> which, Action test)
        {
            // First throws if no default item matches. The flag sits on the item's shared data, so
            // it is cleared in finally.
            var item = ZNetScene.instance.GetPrefab(prefab).GetComponent<Humanoid>().m_defaultItems
                .Select(i => i.GetComponent<ItemDrop>().m_itemData.m_shared).First(which);
            item.m_aiPrioritized = true;
            try { test(); }
            finally { item.m_aiPrioritized = false; }
        }

        [Fact]
        public void TrollCarriesThePlayerInHandAndSwallowsIt() => Game.Kept(() => Favouring("Troll", s => s.m_attack.m_attackAnimation == "punch", () =>
        {
            var me = Game.Me;
            float ground = me.transform.position.y;
            string said = Game.Type("vorehalla_troll");
            var grab = UnityEngine.Object.FindFirstObjectByType<TrollGrab>();
            // Busy marks the grab under way. One more second lets the lift finish before the
            // height is read.
            said += Until(() => grab.Busy, 5f) + Game.Type("wait 1");
            Assert.False(Inside);
            Assert.InRange(me.transform.position.y - ground, 1.5f, 5f);   // held up in its hand
            // Held in the hand keeps the player within 4 m of the Troll, but not on top of it.
            Assert.InRange(Vector3.Distance(me.transform.position, grab.transform.position), 0.5f, 4f);
            said += Until(() => Inside, 5f);
            Assert.Contains("Troll: swallowed the player with a bite.", said);
        }));

        [Theory]
        [InlineData("vorehalla_bear", "Bear: swallowed the player with a bite.")]
        [InlineData("vorehalla_blob", "Blob: swallowed the player with a pounce.")]
        public void PredatorSwallowsWithItsMove(string spawn, string move) =>
            RoomTests.SwallowedBy(spawn, said => Assert.Contains(move, said));

        [Fact]
        public void BonemassSwallowsWithItsSpit() => Favouring("Bonemass", s => s.m_name == BonemassSpit.Marker, () =>
            RoomTests.SwallowedBy("vorehalla_bonemass", said => Assert.Contains("Bonemass: swallowed the player with a bite.", said)));

        [Fact]
        public void VorekyriePouncesFromTheAirAndSwallows()
        {
            // LungeChance is static and outlives the test, so it is read here and restored in
            // finally.
            float lunge = VorekyrieSwallow.LungeChance;
            VorekyrieSwallow.LungeChance = 1f;   // as `vorehalla_vorekyrie_attack lunge 1` sets it: at a player, always the pounce
            try
            {
                RoomTests.SwallowedBy("vorehalla_vorekyrie", said =>
                {
                    Assert.Contains("[valkyrie] pounce at Player(Clone)", said);
                    Assert.Contains("[valkyrie] pounce reached the player: guard None", said);
                    Assert.Contains("You are inside Vorekyrie", said);
                });
            }
            finally { VorekyrieSwallow.LungeChance = lunge; }
        }

        [Fact]
        public void VorekyrieClawsThePlayerTwice() => Game.Kept(() =>
        {
            var me = Game.Me;
            float lunge = VorekyrieSwallow.LungeChance, damage = VorekyrieClaw.DamageMax;
            // The foods are copied so that eating below does not outlast the test.
            var foods = me.m_foods.ToList();
            // As `vorehalla_vorekyrie_attack lunge 0 clawdamage 25` sets them: at a player, always the claws, 25 a blow.
            VorekyrieSwallow.LungeChance = 0f;
            VorekyrieClaw.DamageMax = 25f;
            foreach (string food in new[] { "BugMeat", "ChickenMeat" })   // 75 health, to outlive both blows
                me.EatFood(ZNetScene.instance.GetPrefab(food).GetComponent<ItemDrop>().m_itemData);
            // Full health after eating, so the first blow shows as health below max.
            me.SetHealth(me.GetMaxHealth());
            try
            {
                string said = Game.Type("vorehalla_vorekyrie");
                var claw = UnityEngine.Object.FindFirstObjectByType<VorekyrieClaw>();
                // First the claw starts, then up to 15 s for the first blow to land.
                said += Until(() => claw.Busy, 2f) + Until(() => me.GetHealth() < me.GetMaxHealth(), 15f);
                // A practice swing asked for between the two blows leaves the real one alone.
                Assert.Contains("it's already attacking", Game.Type("vorehalla_vorekyrie_attack swipe"));
                said += Until(() => !claw.Busy, 15f);
                Assert.Contains("[valkyrie] took aim at Player(Clone), waiting", said);
                // Split gives one more part than there are matches: exactly two blows of 25.
                Assert.Equal(2, said.Split("[valkyrie] claws: 25 damage").Length - 1);
                // 2 × 25 = 50 below max, so nothing else hurt the player.
                Assert.Equal(me.GetMaxHealth() - 50f, me.GetHealth());
                Assert.False(Inside);
                // After the claws its AI runs again and the Vorekyrie is not left frozen.
                Assert.True(claw.GetComponent<BaseAI>().enabled);
            }
            finally
            {
                VorekyrieSwallow.LungeChance = lunge;
                VorekyrieClaw.DamageMax = damage;
                me.m_foods = foods;
                // UpdateFood recomputes health and stamina from the restored foods.
                me.UpdateFood(0f, true);
            }
        });

        [Fact]
        public void EikthyrSitsOnWhoeverStepsBehindIt() => Game.Kept(() =>
        {
            // The sit command sets Crouch statically, so it is put back in finally.
            float crouch = EikthyrSit.Crouch;
            try
            {
                // Frozen, it lets the player walk past it; then it hunts again with the player behind it. A quick crouch,
                // as its body goes on turning to where its AI last looked while it sits.
                string said = Game.Type("vorehalla_eikthyr still", "wait 0.5", "vorehalla_eikthyr_sit crouch 0.1", "press W 2",
                    "vorehalla_eikthyr_stop go");
                said += Until(() => Inside, 3f);
                Assert.Contains("Eikthyr: someone stepped behind — sitting down.", said);
                Assert.Contains("Eikthyr: sat down — prey inside.", said);
            }
            finally { EikthyrSit.Crouch = crouch; }
        });

        /// <summary>A Moose that always charges, spawned in front of the player; its usual share put back after.</summary>
        static void MooseCharges(Action<Character, string> test) => Game.Kept(() =>
        {
            // The charge command sets this static chance to 1. The earlier value is read here
            // first.
            float chance = MooseCharge.Setup.Chance;
            try
            {
                string said = Game.Type("vorehalla_moose_attack chance 1", "vorehalla_moose");
                test(UnityEngine.Object.FindFirstObjectByType<MooseCharge>().GetComponent<Character>(), said);
            }
            finally { MooseCharge.Setup.Chance = chance; }
        });

        [Fact]
        public void MooseChargeIsTakenOnAHeldBlock() => MooseCharges((moose, said) =>
        {
            // A 4 s hold spans the brace and the strike.
            said += Game.Type("press Mouse1 4");
            Assert.Contains("Moose: braced for a charge at Player(Clone).", said);
            Assert.Contains("Moose: charge blocked with shield.", said);
            // A blocked charge costs exactly GuardDamage and no more.
            Assert.Equal(Game.Me.GetMaxHealth() - MooseCharge.Setup.GuardDamage, Game.Me.GetHealth());
            Assert.False(Inside);
        });

        [Fact]
        public void BlockStartedJustBeforeTheHitParriesAndStunsTheAttacker() => MooseCharges((moose, said) =>
        {
            // Polls every 20 ms for the nod, up to 400 steps (8 s), so the block can be timed
            // against it.
            for (int i = 0; i < 400 && !said.Contains("says MooseNod"); i++) said += Game.Type("wait 0.02");
            // The nod lasts 0.35 s before the strike; the block starts 0.2 s into it, inside the parry window.
            said += Game.Type("wait 0.2", "press Mouse1 0.5");
            Assert.Contains("Moose: charge parried.", said);
            Assert.True(VoreParry.Stunned(moose));
            // A parry costs no health at all.
            Assert.Equal(Game.Me.GetMaxHealth(), Game.Me.GetHealth());
            Assert.False(Inside);
        });

        [Theory]
        [InlineData("vorehalla_deepterror", "Deep Terror")]
        [InlineData("vorehalla_mistserpent", "Mist Serpent")]
        public void SeaPredatorSwallowsASwimmer(string spawn, string title)
        {
            var me = Game.Me;
            Vector3 at = me.transform.position;
            Quaternion facing = me.transform.rotation;
            // North, where `press W 19`, `press W 3` swims to: stepping off the shore at the land's height.
            Vector3 sea = at + Vector3.forward * 84f;
            sea.y = ZoneSystem.instance.GetGroundHeight(at);
            me.TeleportTo(sea, Quaternion.identity, false);
            try
            {
                RoomTests.SwallowedBy(spawn, said =>
                {
                    Assert.Contains($"Vorehalla: {title} spawned — water", said);
                    Assert.Contains($"{title}: swallowed the player with a bite.", said);
                });
            }
            finally { Game.Back(at, facing); }
        }
    }
}
