/*
 * Smoke test: the plugin loaded, its patches applied without failure, a local player exists, and
 * the stomach command reports nothing inside.
 */
using Xunit;

namespace Vorehalla.Tests
{
    public class StartTests
    {
        [Fact]
        public void PluginLoadsAndPatchesThroughTheExampleStart()
        {
            Game.Start();
            Assert.Contains("Patches applied:", Game.StartLog);
            Assert.DoesNotContain("PATCHES FAILED", Game.StartLog);
            Assert.NotNull(Player.m_localPlayer);
            Assert.Contains("Vorehalla: inside 0", Game.Type("vorehalla_stomach"));
        }
    }
}
