/*
 * Exercises the developer console commands in the one shared world. The creature and prefab dumps
 * are checked against counts and bounds worked out in the test, and the attack listing is read for
 * the Troll. The Vorekyrie's palette and bone-cut tools are run and then undone. The predator deer
 * is checked for the components its prefab carries, for its charge swallow, and for passing over
 * its own kind. Tests that spawn creatures or change static settings clear the world and set those
 * values back in finally, because every test class shares one world.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Vorehalla.Core;
using Vorehalla.Dev;
using Xunit;

namespace Vorehalla.Tests
{
    /// <summary>The creature dump, the Vorekyrie's colours and the predator deer.</summary>
    public class DevTests
    {
        [Fact]
        public void DumpCountsTheScenesCreatures()
        {
            Game.Start();
            // Counts the scene prefabs that carry a Character, the same set the dump is expected
            // to cover; null entries are skipped so they are not counted.
            int creatures = ZNetScene.instance.m_prefabs.Count(p => p != null && p.GetComponent<Character>() != null);
            string said = Game.Type("vorehalla_dump");
            Assert.Contains($"Vorehalla: creatures dumped — {creatures}", said);
            string[] lines = said.Split('\n').Select(l => l.Trim()).ToArray();
            // The dump prints the file path on the line right after its summary, so the index of
            // that summary line plus one picks out the path.
            string file = lines[System.Array.FindIndex(lines, l => l.StartsWith("Vorehalla: creatures dumped")) + 1];
            string[] rows = File.ReadAllLines(file);
            // The file must hold one row more than there are creatures. The Troll row must carry
            // 600 as a whole field, the health the attack listing also reports.
            Assert.Equal(creatures + 1, rows.Length);
            Assert.Contains(rows, r => r.StartsWith("Troll;") && r.Contains(";600;"));
        }

        [Fact]
        public void PrefabDumpMeasuresATurnedRendererInThePrefabsSpace()
        {
            Game.Start();
            // A 2 x 1 x 1 box turned by 45 degrees: 2.12 both ways across, 1 high.
            var prefab = new GameObject("VH_TurnedBox");
            prefab.SetActive(false);
            var box = new GameObject("Box");
            box.transform.SetParent(prefab.transform, false);
            box.transform.localRotation = Quaternion.Euler(0f, 45f, 0f);
            // Only the mesh bounds matter here. Turned by 45 degrees, a 2 x 1 box spans 2·cos45 +
            // 1·sin45 ≈ 1.414 + 0.707 = 2.12 in both x and z. The dump therefore has to measure
            // the turned bounds in the prefab's space rather than the child's local bounds.
            box.AddComponent<MeshFilter>().sharedMesh = new Mesh { bounds = new Bounds(Vector3.zero, new Vector3(2f, 1f, 1f)) };
            box.AddComponent<MeshRenderer>();
            // Added to the scene's prefab list so the dump finds it; finally removes and destroys
            // it, so no later test meets it.
            ZNetScene.instance.m_prefabs.Add(prefab);
            try
            {
                Game.Type("vorehalla_prefabs");
                string file = Path.Combine(Path.GetDirectoryName(typeof(VorehallaPlugin).Assembly.Location), "dump", "prefabs.csv");
                string row = File.ReadAllLines(file).Single(r => r.StartsWith("VH_TurnedBox;"));
                // The middle field is the unturned height of 1, between the two widths of 2.12.
                Assert.Contains(";2.12;1;2.12;", row);
            }
            finally { ZNetScene.instance.m_prefabs.Remove(prefab); Object.Destroy(prefab); }
        }

        [Fact]
        public void AttacksListTheTrollsItems()
        {
            string said = Game.Type("vorehalla_attacks Troll");
            Assert.Contains("Troll: health 600, items 2", said);
            Assert.Contains("Troll_attack_throw (default): 'attack_throw', reach 16.66, AI range 0..15, interval 6 s, damage slash 50", said);
            // An unknown prefab name gives a message rather than an exception.
            Assert.Contains("prefab 'Nobody' not found", Game.Type("vorehalla_attacks Nobody"));
        }

        [Fact]
        public void PaintChangesPixelsAndRestoreBringsThemBack()
        {
            Game.Clear();
            try
            {
                Game.Type("vorehalla_vorekyrie still", "wait 0.1");
                var look = Object.FindFirstObjectByType<VorekyriePaint>().transform.Find(Vorekyrie.LookName);
                // The look can hold several skinned renderers; the one with the most vertices is
                // taken as the body whose material gets repainted.
                var skin = look.GetComponentsInChildren<SkinnedMeshRenderer>(true).OrderBy(r => r.sharedMesh.vertexCount).Last();
                // The Valkyrie prefab's texture is the unpainted reference. Painting must put a
                // new texture on the material and leave this one as it is.
                Texture original = ZNetScene.instance.GetPrefab("Valkyrie").GetComponentInChildren<SkinnedMeshRenderer>(true).sharedMaterial.mainTexture;
                Color[] before = TextureRead.Pixels(original, out _, out _);

                Assert.Matches(@"palette star, .* pixels repainted [1-9]", Game.Type("vorehalla_vorekyrie_paint palette star"));
                var painted = (Texture2D)skin.sharedMaterial.mainTexture;
                Assert.NotSame(original, painted);
                Color[] after = painted.GetPixels();
                Assert.Contains(Enumerable.Range(0, before.Length), i => after[i] != before[i]);
                // The golden tunic stays as it is; the red accent turns blue.
                for (int i = 0; i < before.Length; i++)
                {
                    Color.RGBToHSV(before[i], out float h, out float s, out float v);
                    // RGBToHSV gives hue in 0..1, so 0.05 is 18 degrees. Saturated pixels above
                    // that hue must come through unchanged.
                    if (s > 0.5f && h > 0.05f) Assert.Equal(before[i], after[i]);
                    if (s > 0.5f && h < 0.05f && after[i] != before[i])
                    {
                        Color.RGBToHSV(after[i], out float hue, out _, out _);
                        // Saturated near-red pixels that changed must now lie between 180 and 230
                        // degrees; a hue of 0.58, for example, gives 209.
                        Assert.InRange(hue * 360f, 180f, 230f);
                    }
                }

                Assert.Contains("Vorehalla: the original texture is back", Game.Type("vorehalla_vorekyrie_paint off"));
                // Restore must bring back the very same texture object, not an equal copy.
                Assert.Same(original, skin.sharedMaterial.mainTexture);
            }
            finally
            {
                Game.Type("vorehalla_vorekyrie_paint palette plain");
                // These switches are static, so they are set back on for any later test that
                // spawns a Vorekyrie.
                VorekyrieSwallow.Enabled = true;
                Game.Clear();
            }
        }

        [Fact]
        public void CutShareWorksOnTheBonesChosenBefore()
        {
            Game.Clear();
            // Bones and Share are static and outlive the test, so they are saved here and written
            // back in finally.
            var bones = VorekyrieTrim.Bones;
            float share = VorekyrieTrim.Share;
            try
            {
                Game.Type("vorehalla_vorekyrie still", "wait 0.5", "vorehalla_vorekyrie_cut spine0.005 spine0.006");
                // Changing only the share must keep the two bones picked by the earlier command,
                // and still remove triangles at threshold 0.4.
                Assert.Matches(@"weight threshold 0.4, triangles removed [1-9]", Game.Type("vorehalla_vorekyrie_cut share 0.4"));
                Assert.Equal(new[] { "spine0.005", "spine0.006" }, VorekyrieTrim.Bones);
            }
            finally
            {
                Game.Type("vorehalla_vorekyrie_cut restore");
                VorekyrieTrim.Bones = bones;
                VorekyrieTrim.Share = share;
                VorekyrieTrim.Enabled = true;
                VorekyrieSwallow.Enabled = true;
                Game.Clear();
            }
        }

        [Fact]
        public void PaintWithoutAVorekyrieSaysSo()
        {
            Game.Clear();
            // Right after Clear no Vorekyrie exists, so the command must report that instead of
            // painting.
            Assert.Contains("Vorehalla: no Vorekyrie nearby", Game.Type("vorehalla_vorekyrie_paint palette star"));
        }

        [Fact]
        public void VoreDeerCarriesItsStomachAndChargeAndSwallowsWithIt()
        {
            Game.Start();
            GameObject prefab = ZNetScene.instance.GetPrefab(Deer.PrefabName);
            // The components sit on the prefab itself, so every deer spawned from it has a
            // stomach, a charge and sync.
            Assert.NotNull(prefab.GetComponent<DeerStomach>());
            Assert.NotNull(prefab.GetComponent<DeerCharge>());
            Assert.NotNull(prefab.GetComponent<VoreSync>());
            // The player's spot and facing are kept so that finally can put the player back after
            // being swallowed.
            Vector3 at = Game.Me.transform.position;
            Quaternion facing = Game.Me.transform.rotation;
            Game.Clear();
            try
            {
                // Six seconds in one call gives the deer time to brace, charge and swallow.
                string said = Game.Type("vorehalla_deer", "wait 6");
                Assert.Contains("Vorehalla: Deer spawned", said);
                Assert.Contains("Deer: braced for a charge at Player(Clone).", said);
                Assert.Contains("Deer: swallowed Player(Clone) with a charge.", said);
                Assert.True(Object.FindFirstObjectByType<DeerStomach>().Holds(Game.Me));
            }
            finally
            {
                Game.Clear();
                // Removes the stomach room the player was placed in; health and position are then
                // restored.
                Game.Type("vorehalla_room remove");
                Game.Me.SetHealth(Game.Me.GetMaxHealth());
                Game.Me.TeleportTo(at, facing, false);
                Game.Type("wait 5");   // past the respite after the release
            }
        }

        [Fact]
        public void ChargePassesItsOwnHerdForOtherPrey()
        {
            Game.Clear();
            // TriggerRange is static; it is kept so finally can undo the 0 set below.
            float trigger = DeerCharge.Setup.TriggerRange;
            try
            {
                // With the trigger at 0, a still Deer and a still Neck stand near the new deer.
                // The charge must skip the Deer of its own herd and take the Neck.
                string said = Game.Type("vorehalla_deer_attack trigger 0", "vorehalla_creature Deer still",
                    "vorehalla_creature Neck still", "vorehalla_deer", "wait 5");
                Assert.DoesNotContain("swallowed Deer(Clone)", said);
                Assert.Contains("Deer: swallowed Neck(Clone) with a charge.", said);
            }
            finally
            {
                DeerCharge.Setup.TriggerRange = trigger;
                Game.Clear();
            }
        }

        /// <summary>
        /// Each biome entry is scaled from its own values: herd 1..1 becomes 1..4, chance 30
        /// becomes 45 (times 1.5), and local cap 2 becomes 4.
        /// </summary>
        [Fact]
        public void DeerSpawnScalesEachEntryFromItsOwnStock()
        {
            // The stand-in's Black Forest entry has its own stock: herd 1, chance 30, cap 2.
            Assert.Contains("BlackForest — herd 1..1 -> 1..4, chance 30 -> 45, local cap 2 -> 4", Game.Type("vorehalla_deer_spawns"));
        }
    }
}
