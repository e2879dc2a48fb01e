using UnityEngine;
using Vorehalla.Core;
using Xunit;

namespace Vorehalla.Tests
{
    public class SpawnTests
    {
        [Fact]
        public void TunedVorekyrieEntryBringsHerToThePlains()
        {
            var me = Game.Me;
            Vector3 at = me.transform.position;
            Quaternion facing = me.transform.rotation;
            Game.Clear();
            try
            {
                // 3 km out between 45° and 90° from the east: the Plains all round.
                me.TeleportTo(new Vector3(1150f, at.y, 2770f), facing, true);
                string said = Game.Type("vorehalla_vorekyrie_spawns chance 100 interval 1", "wait 1.5");
                Assert.Contains("Vorekyrie spawn: appeared via record Vorekyrie_Plains", said);
                Assert.Contains(Character.GetAllCharacters(), c => Utils.GetPrefabName(c.gameObject) == "Vorekyrie");
            }
            finally
            {
                bool swallowed = VoreStomachRoom.IsInside(me.transform.position);   // if she was quick
                Game.Type("vorehalla_vorekyrie_spawns restore");
                Game.Clear();
                if (swallowed) Game.Type("vorehalla_room remove");
                me.TeleportTo(at, facing, false);
            }
        }
    }
}
