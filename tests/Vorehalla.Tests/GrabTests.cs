/*
 * Checks the swallow gesture on the player and on creatures. Pressing V starts the gesture, and
 * the prey reaches the stomach only when the gesture ends. A second press during the gesture
 * starts nothing new. A Draugr's swing is paced to the gesture and its animator speed is given
 * back afterwards. The gesture length follows the configured scale for the player, but not for a
 * standalone creature.
 */
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Vorehalla;
using Vorehalla.Core;
using Xunit;

namespace Vorehalla.Tests
{
    public class GrabTests
    {
        [Fact]
        public void SwallowWaitsForTheGesture()
        {
            Game.Clear();
            var grab = Game.Me.GetComponent<VoreGrabAnimation>();
            var stomach = Game.Me.GetComponent<VoreStomach>();
            var hp = Game.Me.GetHealth();   // the boar bites before it is swallowed
            try
            {
                var said = Game.Type("vorehalla_creature Boar", "press V", "wait 0.3");
                Assert.Contains("[grab] Player(Clone): gesture started", said);
                Assert.True(grab.Playing);
                // At 0.3 s the gesture is still playing and the stomach is still empty.
                Assert.Equal(0, stomach.Count);

                said = Game.Type("wait 1");
                // One more second passes the end of the gesture, which is when the Boar is taken
                // in.
                Assert.Equal(1, stomach.Count);
                Assert.Contains("[grab] Player(Clone): gesture ended.", said);
                Assert.False(grab.Playing);
            }
            finally { Game.Type("vorehalla_release_all", "wait 1"); Game.Clear(); Game.Me.SetHealth(hp); }
        }

        [Fact]
        public void SecondPressWhileItPlaysStartsNoOther()
        {
            Game.Clear();
            var said = Game.Type("press V", "wait 0.7", "press V", "wait 2");   // after the grab moment, before the end
            // Each message appears once; the second press, which lands while the first gesture
            // plays, adds neither.
            Assert.Single(Regex.Matches(said, "gesture started"));
            Assert.Single(Regex.Matches(said, "Nothing in reach to swallow"));
        }

        [Fact]
        public void DraugrsSwingIsPacedToTheGestureAndThenGivenBack() =>
            RoomTests.SwallowedBy("vorehalla_draugr", said =>
            {
                Assert.Contains("matched to gesture 1.10 s", said);
                var animator = Object.FindFirstObjectByType<DraugrGrab>().GetComponentInChildren<Animator>();
                Game.Type("wait 2");
                // Once the swallow is over, the Draugr's animator runs at normal speed 1 again.
                Assert.Equal(1f, animator.speed);
            });

        [Fact]
        public void GestureLengthFollowsTheScaleExceptOnACreature()
        {
            Game.Clear();
            var scale = VorehallaPlugin.Instance.CfgGrabAnimScale;
            // A scale of 2 lengthens the player's gesture, so it is still playing at 1.5 s and has
            // ended by 2.5 s.
            scale.Value = 2f;
            try
            {
                var grab = Game.Me.GetComponent<VoreGrabAnimation>();
                Game.Type("vorehalla_anim", "wait 1.5");
                Assert.True(grab.Playing);
                Game.Type("wait 1");
                Assert.False(grab.Playing);

                Game.Type("vorehalla_draugr still", "wait 0.5");
                var draugr = Character.GetAllCharacters().First(c => c.name.StartsWith("Draugr"))
                    .GetComponent<VoreGrabAnimation>();
                // A creature's gesture is standalone and ignores the scale, so it is over within
                // 1.2 s.
                Assert.True(draugr.Standalone);
                draugr.PlayNetworked();
                Game.Type("wait 1.2");
                Assert.False(draugr.Playing);
            }
            finally { scale.Value = 1f; Game.Clear(); }
        }
    }
}
