/*
 * Defines an ordinary sea serpent's stomach: it swallows with its plain attack, belongs to the
 * sea_serpents group, takes prey of any volume, and has a long, turned room.
 */
namespace Vorehalla.Core
{
    /// <summary>
    /// An ordinary sea serpent's stomach.
    /// </summary>
    internal class SerpentStomach : PredatorStomach
    {
        public override string Title => "Serpent";

        /// The serpent's own attack.
        public override string SwallowAnimation => "attack";

        public override string Group => "sea_serpents";

        public override float MaxPrey => float.MaxValue;

        public override bool Fits(float volume) => true;

        public override VoreStomachRoom.Style Style => new VoreStomachRoom.Style
        {
            Turn = 90f,
            Radius = 1.5f,
            Stretch = 4f,
            WaterLevel = 0.2f,
            FloorDepth = 0.6f,
        };
    }
}
