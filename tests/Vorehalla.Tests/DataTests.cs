/*
 * Checks the embedded tables through the console. The start must log no text missing from the
 * assembly, and the text self-test must pass. A creature's volume row decides a swallow: a Troll
 * is refused and a Boar is taken.
 */
using Xunit;

namespace Vorehalla.Tests
{
    /// <summary>The embedded tables: texts, creature volumes.</summary>
    public class DataTests
    {
        [Fact]
        public void TextsResolveThroughThePluginStart()
        {
            Game.Start();
            Assert.DoesNotContain("is missing from the assembly", Game.StartLog);
            Assert.Contains("19 checks passed", Game.Type("vorehalla_texts selftest"));
        }

        [Fact]
        public void ACreatureRowsVolumeDecidesTheSwallow()
        {
            Game.Clear();
            Game.Type("vorehalla_creature Troll still");
            Game.InReach("Troll");
            Assert.Contains("Too big: it takes 60", Game.Type("press V", "wait 1.5"));
            Game.Clear();
            Game.Type("vorehalla_creature Boar still");
            Game.InReach("Boar");
            string said = Game.Type("press V", "wait 1.5", "vorehalla_stomach");
            Assert.Contains("Boar hp=", said);
            Assert.Contains("volume=2 weight=20", said);
            // Lets the Boar out so that later tests in the shared world start with an empty
            // stomach.
            Game.Type("vorehalla_release_all");
            Game.Clear();
        }
    }
}
