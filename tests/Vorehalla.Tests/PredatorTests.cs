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
            var stomach = ZNetScene.instance.GetPrefab("Wolf").GetComponent<PredatorStomach>();
            Assert.IsType<WolfStomach>(stomach);
            Assert.Equal(typeof(WolfBelly), stomach.BellyKind);
            try
            {
                Assert.Contains("Vorehalla: Wolf frozen", Game.Type("vorehalla_wolf still"));
                Assert.Single(Object.FindObjectsByType<WolfStomach>(FindObjectsSortMode.None));
            }
            finally { Game.Clear(); }
        }

        [Fact]
        public void BellyCommandSizesALivingCreaturesBelly()
        {
            try
            {
                Game.Type("vorehalla_wolf still", "wait 0.5");
                string said = Game.Type("vorehalla_wolf_belly 8");
                Assert.Contains("Vorehalla: belly set up on 1", said);
                var wolf = Object.FindFirstObjectByType<WolfStomach>();
                var belly = wolf.GetComponent<WolfBelly>();
                Assert.True(belly.Ready);
                // Belly 8 is weight 500 on the shape (1.6 of belly is weight 100).
                var skin = wolf.GetComponentsInChildren<SkinnedMeshRenderer>()
                    .Single(r => r.sharedMesh.blendShapeCount > 0);
                Assert.Equal(500f, skin.GetBlendShapeWeight(0), 1);
                Assert.Contains("set 1 of 1", Game.Type("vorehalla_wolf_belly 8"));
            }
            finally { Game.Clear(); }
        }

        [Fact]
        public void BellyCommandWithoutTheCreatureOrASizeSaysSo()
        {
            Game.Clear();
            Assert.Contains("Vorehalla: no living Lox", Game.Type("vorehalla_lox_belly 8"));
            Assert.Contains("Vorehalla: need a size", Game.Type("vorehalla_lox_belly"));
            Assert.Contains("Vorehalla: didn't understand the number — big", Game.Type("vorehalla_lox_belly big"));
        }

        [Fact]
        public void MirrorAxisChangesWhatTheRigReads()
        {
            try
            {
                Game.Type("vorehalla_brute still");
                var mirror = Object.FindFirstObjectByType<BruteMirror>();
                Assert.Contains("axis X", mirror.Rig);
                Assert.Contains("axis y,", Game.Type("vorehalla_brute_mirror axis y"));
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
        public void StrokeReportPrintsAndLogsEachLine()
        {
            string said = Game.Type("vorehalla_stroke");
            Assert.Contains("\nVorehalla: stroking ", "\n" + said);
            Assert.Contains("[stroke] Vorehalla: stroking ", said);
            Assert.Contains("\n  stance: gap", said);
            Assert.Contains("[stroke]   stance: gap", said);
        }
    }
}
