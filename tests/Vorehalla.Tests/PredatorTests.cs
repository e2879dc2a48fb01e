/*
 * Checks the creature predators. Registration must attach the right stomach and belly to a prefab,
 * and the belly commands must reshape a living creature's mesh or bones. Held prey must burn or be
 * digested, and the mirror, stop, spit and stroke commands must work. Spawning goes through
 * console commands via Game.Type. Cleanup uses Game.Clear or Game.Kept. Commands that change a
 * static setting, such as the mirror axis or the belly flip, are typed back to their defaults in
 * finally.
 */
using System.Linq;
using UnityEngine;
using Vorehalla.Core;
using Vorehalla.Dev;
using Xunit;

namespace Vorehalla.Tests
{
    public class PredatorTests
    {
        [Fact]
        public void RegisterGivesThePrefabItsStomachAndBellyKind()
        {
            Game.Start();
            // The stomach is read from the registered prefab, so every later spawn inherits it.
            var stomach = ZNetScene.instance.GetPrefab("Wolf").GetComponent<PredatorStomach>();
            Assert.IsType<WolfStomach>(stomach);
            // BellyKind names the belly component type that this stomach pairs with.
            Assert.Equal(typeof(WolfBelly), stomach.BellyKind);
            try
            {
                Assert.Contains("Vorehalla: Wolf frozen", Game.Type("vorehalla_wolf still"));
                // Exactly one is found because FindObjectsByType only sees scene objects, not the
                // prefab itself.
                Assert.Single(Object.FindObjectsByType<WolfStomach>(FindObjectsSortMode.None));
            }
            finally { Game.Clear(); }
        }

        [Fact]
        public void BellyCommandSizesALivingCreaturesBelly()
        {
            try
            {
                // The half-second wait lets the belly set itself up before it is sized.
                Game.Type("vorehalla_wolf still", "wait 0.5");
                string said = Game.Type("vorehalla_wolf_belly 8");
                Assert.Contains("Vorehalla: belly set up on 1", said);
                var wolf = Object.FindFirstObjectByType<WolfStomach>();
                var belly = wolf.GetComponent<WolfBelly>();
                Assert.True(belly.Ready);
                // Belly 8 is weight 500 on the shape (1.6 of belly is weight 100).
                var skin = wolf.GetComponentsInChildren<SkinnedMeshRenderer>()
                    .Single(r => r.sharedMesh.blendShapeCount > 0);
                // 8 ÷ 1.6 = 5, and 5 × 100 gives the 500 checked here to one decimal place.
                Assert.Equal(500f, skin.GetBlendShapeWeight(0), 1);
                // Run a second time, the command finds the same single creature and sets it again.
                Assert.Contains("set 1 of 1", Game.Type("vorehalla_wolf_belly 8"));
            }
            finally { Game.Clear(); }
        }

        [Fact]
        public void FlippedBellyOnBoneScaleDropsTowardTheBack()
        {
            try
            {
                Game.Type("vorehalla_seeker still", "wait 0.5");
                var seeker = Object.FindFirstObjectByType<SeekerStomach>();
                var tail = seeker.GetComponentsInChildren<Transform>().First(t => t.name == "tail");
                // With bdrop 0.1, the belly is driven by bone scale, and the tail's position here
                // is the reference.
                Game.Type("vorehalla_seeker_belly 8 bdrop 0.1", "wait 0.1");
                Assert.Equal("bone scale", seeker.GetComponent<SeekerBelly>().Method);
                var ahead = tail.position;
                // Only flip differs between the two commands, so any movement of the tail comes
                // from it.
                Game.Type("vorehalla_seeker_belly 8 flip 1", "wait 0.1");
                // 0.8 m toward the belly each time: ahead of the body, then behind it.
                Assert.Equal(-1.6f, Vector3.Dot(tail.position - ahead, seeker.transform.forward), 2);
            }
            finally { Game.Type("vorehalla_seeker_belly 0 flip 0 bdrop 0"); Game.Clear(); }
        }

        [Fact]
        public void FireStomachKeepsEveryoneInsideBurning() => Game.Kept(() =>
        {
            // Spawns two prey and the cultist; its stomach takes them with no key press.
            Game.Type("vorehalla_creature Boar", "vorehalla_creature Neck", "vorehalla_cultist");
            var cultist = Object.FindFirstObjectByType<CultistStomach>();
            var prey = Character.GetAllCharacters().Where(c => c.name.StartsWith("Boar") || c.name.StartsWith("Neck")).ToArray();
            // Polls up to 20 times, half a second apart, until both prey are held; the extra wait
            // gives the burning effect time to apply.
            for (int i = 0; i < 20 && !prey.All(cultist.Holds); i++) Game.Type("wait 0.5");
            Game.Type("wait 0.5");
            Assert.All(prey, p => Assert.NotNull(p.GetSEMan().GetStatusEffect(SEMan.s_statusEffectBurning)));
        });

        [Fact]
        public void DigestedCreatureLeavesTheStomach() => Game.Kept(() =>
        {
            Game.Type("vorehalla_creature Neck", "vorehalla_wolf");
            var wolf = Object.FindFirstObjectByType<WolfStomach>();
            var neck = Character.GetAllCharacters().First(c => c.name.StartsWith("Neck"));
            // Waits up to 10 s for the swallow, then up to 30 s for digestion. The loop ends when
            // Unity's destroyed-object check makes neck compare equal to null.
            for (int i = 0; i < 20 && !wolf.Holds(neck); i++) Game.Type("wait 0.5");
            Assert.True(wolf.Holds(neck));
            for (int i = 0; i < 60 && neck != null; i++) Game.Type("wait 0.5");
            Game.Type("wait 1");
            // The wolf may also have swallowed the player in the meantime, so 1 is expected in
            // that case and 0 otherwise.
            Assert.Equal(wolf.Holds(Game.Me) ? 1 : 0, wolf.Count);
        });

        [Fact]
        public void BellyCommandWithoutTheCreatureOrASizeSaysSo()
        {
            // Clearing first guarantees there is no Lox, so the first command takes the
            // no-creature branch.
            Game.Clear();
            Assert.Contains("Vorehalla: no living Lox", Game.Type("vorehalla_lox_belly 8"));
            Assert.Contains("Vorehalla: need a size", Game.Type("vorehalla_lox_belly"));
            // A size that cannot be parsed is echoed back in the reply.
            Assert.Contains("Vorehalla: didn't understand the number — big", Game.Type("vorehalla_lox_belly big"));
        }

        [Fact]
        public void MirrorAxisChangesWhatTheRigReads()
        {
            try
            {
                Game.Type("vorehalla_brute still");
                var mirror = Object.FindFirstObjectByType<BruteMirror>();
                // Rig describes the mirror's set-up as text, and X is the axis that finally
                // restores.
                Assert.Contains("axis X", mirror.Rig);
                Assert.Contains("axis y,", Game.Type("vorehalla_brute_mirror axis y"));
                // The axis is static on MirrorRig, so it affects every mirror and must be typed
                // back in finally.
                Assert.Equal(MirrorRig.Side.Y, MirrorRig.Axis);
                Assert.Contains("axis Y", mirror.Rig);
            }
            finally
            {
                Game.Type("vorehalla_brute_mirror axis x");
                Game.Clear();
            }
        }

        [Fact]
        public void MirrorOnAndOffStandAlone()
        {
            try
            {
                Assert.Contains("mirror off,", Game.Type("vorehalla_brute_mirror off"));
                // on and an axis can come in one command, and the reply lists them in that order.
                Assert.Matches("mirror on, .*, axis y,", Game.Type("vorehalla_brute_mirror on axis y"));
            }
            finally { Game.Type("vorehalla_brute_mirror on axis x"); }
        }

        [Fact]
        public void StoppedPredatorTakesNobodyUntilItHuntsAgain() => Game.Kept(() =>
        {
            var me = Game.Me;
            // The bite under way when it stops still lands, as a plain bite.
            string said = Game.Type("vorehalla_lox", "wait 0.1", "vorehalla_lox_stop", "wait 3");
            Assert.DoesNotContain("swallowed the player", said);
            said = Game.Type("vorehalla_lox_stop go");
            // Makes up to ten one-second waits, reviving and healing the player each time so that
            // a plain hit cannot end the test.
            for (int i = 0; i < 10 && !said.Contains("swallowed the player"); i++)
            {
                me.m_dead = false;   // a stomp instead of the bite
                me.SetHealth(me.GetMaxHealth());
                said += Game.Type("wait 1");
            }
            Assert.Contains("Lox: swallowed the player with a bite.", said);
        });

        [Fact]
        public void SpitMutesTheStrikeOfItsOwnClip()
        {
            var me = Game.Me;
            Game.Clear();
            try
            {
                Game.Type("vorehalla_bonemass still");
                var bonemass = Object.FindFirstObjectByType<BonemassSpit>().GetComponent<Humanoid>();
                // Waits out any attack already running, so the spit below can start.
                for (int i = 0; i < 20 && bonemass.InAttack(); i++) Game.Type("wait 0.5");   // a punch under way when it froze
                me.m_dead = false;
                me.SetHealth(me.GetMaxHealth());
                // Equips the item whose shared name is BonemassSpit.Marker, so the next attack is
                // the spit.
                bonemass.EquipItem(bonemass.GetInventory().GetAllItems().First(i => i.m_shared.m_name == BonemassSpit.Marker), false);
                Assert.True(bonemass.StartAttack(me, false));
                Game.Type("wait 1");
                // Full health after a second shows that the strike in the clip dealt no damage.
                Assert.Equal(me.GetMaxHealth(), me.GetHealth());   // the clip's own strike is muted
            }
            finally { Game.Clear(); }
        }

        [Fact]
        public void StrokeReportPrintsAndLogsEachLine()
        {
            string said = Game.Type("vorehalla_stroke");
            // The added leading newline lets the check match a line at the very start of the
            // output.
            Assert.Contains("\nVorehalla: stroking ", "\n" + said);
            // Each line also comes back tagged [stroke], which is its logged copy.
            Assert.Contains("[stroke] Vorehalla: stroking ", said);
            Assert.Contains("\n  stance: gap", said);
            Assert.Contains("[stroke]   stance: gap", said);
        }
    }
}
