/*
 * Defines a Thungr's stomach. It keeps the brute stomach's room and settings, but with black water
 * and its own speed.
 */
namespace Vorehalla.Core
{
    /// <summary>
    /// A Thungr's stomach: a brute's, with black water.
    /// </summary>
    internal sealed class ThungrStomach : BruteStomach
    {
        public override string Title => "Thungr";

        public override float SecondsPerHealthPoint => 0.5f;

        public override VoreStomachRoom.Style Style
        {
            get
            {
                // Starts from the brute room and changes only the water colour.
                VoreStomachRoom.Style style = base.Style;
                style.WaterTint = new UnityEngine.Color(0f, 0f, 0f, 1f);
                return style;
            }
        }
    }
}
