/*
 * Checks that a Vorekyrie spawn entry, tuned by console to chance 100 and interval 1, spawns her
 * near a player standing in the Plains. The spawn settings are restored inside Game.Kept.
 */
using UnityEngine;
using Xunit;

namespace Vorehalla.Tests
{
    public class SpawnTests
    {
        [Fact]
        public void TunedVorekyrieEntryBringsHerToThePlains() => Game.Kept(() =>
        {
            try
            {
                // 3 km out between 45° and 90° from the east: the Plains all round.
                Game.Me.TeleportTo(new Vector3(1150f, Game.Me.transform.position.y, 2770f), Game.Me.transform.rotation, true);
                string said = Game.Type("vorehalla_vorekyrie_spawns chance 100 interval 1", "wait 1.5");
                Assert.Contains("Vorekyrie spawn: appeared via record Vorekyrie_Plains", said);
                Assert.Contains(Character.GetAllCharacters(), c => Utils.GetPrefabName(c.gameObject) == "Vorekyrie");
            }
            finally { Game.Type("vorehalla_vorekyrie_spawns restore"); }
        });
    }
}
