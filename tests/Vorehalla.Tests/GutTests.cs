/*
 * Checks the gut view, which keeps copies of swallowed creatures in the player's stomach room. A
 * shared setup turns copies on and swallows a Boar and a Neck. The tests read the copy count and
 * find each copy by its room id near the room centre. They also check that digesting the Boar
 * removes only its copy. Afterwards the setup leaves the view, releases the prey, and restores
 * skill counters, health and the drop setting.
 */
using System.Linq;
using UnityEngine;
using Vorehalla;
using Vorehalla.Core;
using Xunit;

namespace Vorehalla.Tests
{
    public class GutTests
    {
        // Swallows a Boar and a Neck with copies on; restores what the swallows and digestion change.
        static void WithTwoInside(System.Action<VoreGut, VoreStomach> test)
        {
            Game.Clear();
            var plugin = VorehallaPlugin.Instance;
            float swallows = VoreSkill.Swallows, digested = VoreSkill.Digested, hp = Game.Me.GetHealth();
            // With drops turned off, digesting the Boar leaves nothing behind in the shared world.
            plugin.CfgDropOnDigest.Value = false;
            try
            {
                Game.Type("vorehalla_gut on",
                    "vorehalla_creature Boar", "press V", "wait 2",
                    "vorehalla_creature Neck", "press V", "wait 2");
                test(Game.Me.GetComponent<VoreGut>(), Game.Me.GetComponent<VoreStomach>());
            }
            finally
            {
                // Out once the entry's pin is over (if the look inside did not end on its own).
                Game.Type("wait 1", "vorehalla_gut out", "vorehalla_gut off", "vorehalla_release_all", "wait 1");
                plugin.CfgDropOnDigest.Value = true;
                VoreSkill.Set(swallows, digested);
                Game.Clear();
                Game.Me.SetHealth(hp);   // bitten before the swallows
            }
        }

        [Fact]
        public void GutShowsTheSwallowedInMyRoomAndOffEmptiesIt() => WithTwoInside((gut, stomach) =>
        {
            var said = Game.Type("vorehalla_gut");
            Assert.Contains("Vorehalla: copies inside 2", said);
            Assert.Contains("You are inside", said);

            // Turning the gut off must empty the room of copies.
            said = Game.Type("vorehalla_gut off", "vorehalla_gut");
            Assert.Contains("Vorehalla: copies inside 0", said);
        });

        [Fact]
        public void SwallowAddsACopyAndDigestionRemovesThatCopy() => WithTwoInside((gut, stomach) =>
        {
            Assert.Equal(2, gut.Count);
            var boar = stomach.Contents.First(c => c.Prefab == "Boar");
            var neck = stomach.Contents.First(c => c.Prefab == "Neck");
            var copy = ZNetScene.instance.FindInstance(boar.RoomId);
            Assert.Equal("Boar", Utils.GetPrefabName(copy));
            // The copy must stand within 5 units of the centre of the player's own room.
            Assert.True(Vector3.Distance(copy.transform.position, VoreStomachRoom.CentreFor(gut.Mine)) < 5f);

            // Bringing health near zero lets the next 0.1 s of digestion finish the Boar.
            boar.Health = 0.001f;
            Assert.Contains("Fully digested: Boar", Game.Type("wait 0.1"));
            Assert.Equal(1, gut.Count);
            Assert.Null(ZNetScene.instance.FindInstance(boar.RoomId));
            // Only the digested creature's copy is removed; the Neck's copy stays.
            Assert.NotNull(ZNetScene.instance.FindInstance(neck.RoomId));
        });
    }
}
