using System;
using UnityEngine;
using Vorehalla.Core;
using Xunit;

namespace Vorehalla.Tests
{
    /// <summary>
    /// These cover the stomach room: entering it, its look, breaking out, and its holder's fate.
    /// </summary>
    public class RoomTests
    {
        static bool Inside => VoreStomachRoom.IsInside(Game.Me.transform.position);

        /// <summary>Spawns a predator, lets it swallow the local player, runs the test, then puts all back.</summary>
        internal static void SwallowedBy(string spawn, Action<string> test)
        {
            var me = Game.Me;
            Vector3 at = me.transform.position;
            Quaternion facing = me.transform.rotation;
            // EscapeShare is static, and the tests below change it, so it is saved here.
            float share = VoreStomachWalls.EscapeShare;
            Game.Clear();
            me.SetHealth(me.GetMaxHealth());
            Game.Type("wait 5");   // past any respite left from an earlier escape, or it is bitten instead
            try
            {
                string said = Game.Type(spawn);
                // Waits up to 20 s for the swallow.
                for (int i = 0; i < 40 && !Inside; i++) said += Game.Type("wait 0.5");
                Assert.True(Inside);
                test(said);
            }
            finally
            {
                Game.Clear();
                // Removes the room left behind, so the next test builds its own.
                Game.Type("vorehalla_room remove");
                VoreStomachWalls.EscapeShare = share;
                me.SetHealth(me.GetMaxHealth());
                me.TeleportTo(at, facing, false);
                Game.Type("wait 5");   // past the respite after this escape
            }
        }

        /// <summary>Hits the wall once and waits for the punch to land and end.</summary>
        static string Hit() => Game.Type("press Mouse0", "wait 1.5");

        [Fact]
        public void SwallowedPlayerStandsInTheRoomWithItsBoilingLiquid()
        {
            SwallowedBy("vorehalla_wolf", said =>
            {
                // Builds are logged with their colours; the fluid is transparent.
                Assert.Contains("Colours: walls", said);
                Assert.Contains("fluid 0.34 0.09 0.07 (transparent)", said);
                var walls = Array.Find(UnityEngine.Object.FindObjectsByType<VoreStomachWalls>(FindObjectsSortMode.None),
                    w => w.Owner == VoreStomachRoom.Predator);
                var fluid = walls.transform.parent.Find("Fluid");
                Assert.NotNull(fluid.GetComponent<MeshRenderer>());
                Game.Type("wait 3");
                // After 3 s there is at least one bubble, and never more than MaxBubbles.
                Assert.InRange(fluid.childCount, 1, VoreStomachWater.MaxBubbles);
            });
        }

        [Fact]
        public void WallGivesWayAtTheHoldersShareAndNotBefore()
        {
            // A Wolf gives no share of its own: 0.25 of its 80 is 20, four punches of 5.
            SwallowedBy("vorehalla_wolf", said =>
            {
                VoreStomachWalls.EscapeShare = 0.25f;   // as `vorehalla_vorekyrie_attack escape 0.25` sets it
                // Three punches make 15 of the 20 needed, and the player is still inside.
                for (int i = 0; i < 3; i++) { Hit(); Game.Type("wait 0.5"); }
                Assert.True(Inside);
                // The fourth punch reaches 20.
                Assert.Contains("broke free", Hit());
                Assert.False(Inside);
            });
        }

        [Fact]
        public void HoldersOwnShareOutweighsTheDefault()
        {
            // A Draugr lets go at 0.15 of its 100 whatever the default: three punches.
            SwallowedBy("vorehalla_draugr", said =>
            {
                VoreStomachWalls.EscapeShare = 0.5f;   // as `vorehalla_vorekyrie_attack escape 0.5` sets it
                // Two punches make 10 of 15. At the default of 0.5 it would take 50, so breaking
                // on the third shows the Draugr's own share wins.
                for (int i = 0; i < 2; i++) { Hit(); Game.Type("wait 0.5"); }
                Assert.True(Inside);
                Assert.Contains("broke free", Hit());
            });
        }

        [Fact]
        public void NewArrivalStartsTheTallyAtZero()
        {
            // 8 of the Wolf's 80 to get out: one punch before leaving and one after coming back is not enough.
            SwallowedBy("vorehalla_wolf", said =>
            {
                // Five of the 8 before leaving.
                Hit();
                Game.Type("wait 3", "vorehalla_room out");   // past its swallow's interval, or it bites with its other attack
                for (int i = 0; i < 40 && !Inside; i++) Game.Type("wait 0.5");
                Assert.True(Inside);
                // The tally starts again at zero, so 5 of 8 keeps the player inside.
                Hit();
                Game.Type("wait 0.5");
                Assert.True(Inside);
                // The second punch since coming back makes 10, past 8.
                Assert.Contains("broke free", Hit());
            });
        }

        [Fact]
        public void PredatorsDeathSpillsThePlayerAndAGoneHoldersWallGivesWayAtOnce()
        {
            SwallowedBy("vorehalla_wolf", said =>
            {
                ZDOID wolf = VoreStomachRoom.Predator;
                var body = ZNetScene.instance.FindInstance(wolf).GetComponent<Character>();
                var hit = new HitData();
                // Damage equal to its maximum health kills it from full.
                hit.m_damage.m_damage = body.GetMaxHealth();
                body.Damage(hit);
                Game.Type("wait 0.5");
                Assert.False(Inside);
                Assert.False(VoreStomachRoom.Exists);   // its room went with it
                // The swallow message of a peer whose predator is gone here: no body, no health to get through.
                Game.Me.GetComponent<ZNetView>().InvokeRPC("VH_Swallowed", wolf, 0);
                // The swallow message builds the room for the gone predator and puts the player in
                // it.
                Assert.True(Inside);
                // With no holder's health to wear down, one punch frees the player within about 2
                // s.
                string broke = Game.Type("press Mouse0");
                for (int i = 0; i < 10 && Inside; i++) broke += Game.Type("wait 0.2");
                Assert.Contains("broke free", broke);
            });
        }

        [Fact]
        public void SwallowedPlayerIsLeftAloneWarmInViewAndItsHolderStays()
        {
            var me = Game.Me;
            Vector3 at = me.transform.position;
            Quaternion facing = me.transform.rotation;
            var env = EnvMan.instance;
            string was = env.m_forceEnv;
            // Snow is forced so that warmth inside the room can be checked against it.
            env.SetForceEnvironment("Snow");
            // 40 m east of the start, clear of the rooms left above it (the player's own, for one).
            me.TeleportTo(new Vector3(40f, at.y, 0f), Quaternion.identity, false);
            try
            {
                SwallowedBy("vorehalla_wolf", said =>
                {
                    // Flagged as the game flags raiders and night spawns, the holder is still not despawned.
                    var wolf = ZNetScene.instance.FindInstance(VoreStomachRoom.Predator).GetComponent<MonsterAI>();
                    wolf.m_nview.GetZDO().Set(ZDOVars.s_eventCreature, true);
                    wolf.m_despawnInDay = true;
                    Game.Type("vorehalla_creature Greyling", "wait 1");   // a monster within earshot
                    Assert.True(Inside);
                    // No AI targets the swallowed player, not even the Greyling nearby.
                    Assert.DoesNotContain(BaseAI.BaseAIInstances, ai => ai.GetTargetCreature() == Game.Me);
                    Assert.False(EnvMan.IsCold() || EnvMan.IsFreezing());
                    Vector3 camera = GameCamera.instance.transform.position;
                    // The camera stays within the room's span around its centre.
                    Assert.InRange((camera - VoreStomachRoom.Center).magnitude, 0f, VoreStomachRoom.Here.Span);
                });
            }
            finally
            {
                env.SetForceEnvironment(was);
                me.TeleportTo(at, facing, false);
            }
        }

        [Fact]
        public void RoomBuiltAfterLeavingIsEnteredAndRemoved()
        {
            var me = Game.Me;
            Vector3 at = me.transform.position;
            Quaternion facing = me.transform.rotation;
            try
            {
                // Built after leaving: filed under the predator left (Host), where the room is looked up.
                Game.Type("vorehalla_gut", "vorehalla_gut out", "wait 1", "vorehalla_room radius 1", "vorehalla_room out", "wait 1");
                // The room built after leaving is found under Host and entered.
                Assert.Contains("Vorehalla: you were swallowed", Game.Type("vorehalla_room", "wait 1"));
                Assert.True(Inside);
                // Removing the room carries the player outside.
                Assert.Contains("you were carried outside", Game.Type("vorehalla_room remove", "wait 1"));
                Assert.False(Inside);
            }
            finally
            {
                me.TeleportTo(at, facing, false);
                Game.Type("wait 1");
            }
        }
    }
}
